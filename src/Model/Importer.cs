/*
 * Converts one rule map, already read from YAML into dictionaries and lists, into a ScriptModel
 * for the Designer. FromMap first settles the trigger from type or types, then walks every other
 * key once. Known fields become rule columns, entry lists become ScriptEntry rows, and anything
 * the forms cannot hold is rewritten by RawYaml into a "~"-prefixed column, so it survives as YAML
 * text. Entry items that give no fields are not kept but described in the dropped list, which
 * FromMap creates fresh on each call. Emit and Scalar are the recursive writer behind RawYaml.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UIScriptingForEWP.Model
{
    // Loads one rule map of a script into the Designer model.
    internal static class Importer
    {
        // Rule-level shape the Designer has no form for (watch:, pokes:, reference ...). It becomes a raw
        // column, kept as YAML text.
        public const string RawPrefix = "~";

        public static ScriptModel FromMap(Dictionary<string, object> map, string name, out List<string> dropped)
        {
            dropped = new List<string>();
            ScriptModel m = new ScriptModel { Name = string.IsNullOrEmpty(name) ? "Imported script" : name };

            // The trigger comes from type: or the first of types:; further types are kept as a raw column.
            string tval;
            // The trigger text comes from type, else the first item of types, else create. An
            // empty types list gives "".
            if (map.TryGetValue("type", out object tv)) tval = EwpYaml.AsText(tv); else if (map.TryGetValue("types", out object ttv)) tval = EwpYaml.AsList(ttv).Select(EwpYaml.AsText).FirstOrDefault() ?? ""; else tval = "create";
            int tc = tval.IndexOf(',');
            // Only the first comma splits the text: "state, damage" gives type "state" and param
            // "damage". Only the type is lowercased; the param keeps its case.
            string type = (tc >= 0 ? tval.Substring(0, tc) : tval).Trim().ToLowerInvariant();
            string param = tc >= 0 ? tval.Substring(tc + 1).Trim() : "";
            // The short forms damage and repair become the state trigger with that word as its
            // parameter. Any parameter written after them is replaced.
            if (type == "damage" || type == "repair") { param = type; type = "state"; }
            // A choice whose fixed parameter matches exactly wins first, then a choice of that
            // type with a free parameter, then create.
            TriggerChoice ch =
                EwpSchema.Triggers.FirstOrDefault(t => t.Type == type && t.FixedParam != null && t.FixedParam == param)
                ?? EwpSchema.Triggers.FirstOrDefault(t => t.Type == type && t.FixedParam == null)
                ?? EwpSchema.Trigger("create");
            m.Set("@choice", ch.Id);
            // @type keeps the type as written even when the choice fell back to create, so an
            // unknown trigger type is not lost. Only an empty type becomes create.
            m.Set("@type", type.Length > 0 ? type : "create");
            m.Set("@param", param);
            if (map.TryGetValue("prefab", out object pv)) m.Set("prefab", EwpYaml.AsText(pv));

            foreach (KeyValuePair<string, object> pair in map)
            {
                string key = pair.Key;
                // These keys were handled above. Extra types are saved after the loop.
                if (key == "prefab" || key == "type" || key == "types") continue;
                // Singular spellings are mapped to the schema's plural names. Raw columns still
                // use the key as written, so a raw filter value is stored under ~filter.
                if (key == "command") key = "commands";
                if (key == "filter") key = "filters";
                if (key == "bannedFilter") key = "bannedFilters";
                FieldDef fd = EwpSchema.RuleField(key);
                // A known single-value field that holds a map or a list cannot fit in one cell, so
                // it is kept raw.
                if (fd != null && fd.Kind != FieldKind.Lines && (pair.Value is IDictionary || pair.Value is IList))
                {
                    m.Rule[RawPrefix + pair.Key] = RawYaml(pair.Key, pair.Value);
                    continue;
                }
                if (fd != null)
                {
                    // A Lines field takes one line per list item, or a single string as it is.
                    string val = fd.Kind == FieldKind.Lines
                        ? string.Join("\n", pair.Value is string s1 ? new[] { s1 } : EwpYaml.AsList(pair.Value).Select(EwpYaml.AsText))
                        : EwpYaml.AsText(pair.Value);
                    // A multi-line value in a single-line field is joined with commas.
                    if (fd.Kind != FieldKind.Lines && val.Contains("\n"))
                        val = string.Join(", ", val.Replace("\r", "").Split('\n', ',').Select(x => x.Trim()).Where(x => x.Length > 0));
                    if (EwpSchema.CommaLists.Contains(key)) val = EwpSchema.CleanList(val);
                    m.Set(key, val);
                    continue;
                }
                if (EwpSchema.EntryFields.ContainsKey(key))
                {
                    // Only a list without bare strings becomes rows; anything else is kept raw.
                    if (!(pair.Value is IList) || EwpYaml.AsList(pair.Value).Any(x => x is string))
                    {
                        m.Rule[RawPrefix + pair.Key] = RawYaml(pair.Key, pair.Value);
                        continue;
                    }
                }
                // After the check above, the value here is a list that holds no bare strings.
                if (EwpSchema.EntryFields.ContainsKey(key))
                {
                    // Every map becomes one row; a key without a column, or a nested value, is kept raw in the row.
                    List<object> items = pair.Value is string s2 ? new List<object> { s2 } : EwpYaml.AsList(pair.Value).ToList();
                    foreach (object item in items)
                    {
                        Dictionary<string, object> fields = EwpYaml.AsMap(item);
                        // An item that yields no fields is described in dropped by its text and is
                        // not imported.
                        if (fields.Count == 0)
                        {
                            dropped.Add(Loc.F("misc.dropped_one_line", "{0}: one-line form '{1}'", key, EwpYaml.AsText(item)));
                            continue;
                        }
                        ScriptEntry entry = new ScriptEntry { Kind = key };
                        foreach (KeyValuePair<string, object> field in fields)
                        {
                            // position becomes the pos column, except in poke, objects and
                            // bannedObjects entries, which keep position. rotation always becomes
                            // rot.
                            string col = field.Key == "position" && key != "poke" && key != "objects" && key != "bannedObjects" ? "pos" : field.Key == "rotation" ? "rot" : field.Key;
                            // A scalar for a column this entry kind knows is stored as text. An
                            // unknown field or a nested value is kept raw under its original name.
                            if (EwpSchema.EntryField(key, col) != null && !(field.Value is IDictionary) && !(field.Value is IList)) entry.Set(col, EwpYaml.AsText(field.Value));
                            else entry.Set(RawPrefix + field.Key, RawYaml(field.Key, field.Value));
                        }
                        m.Entries.Add(entry);
                    }
                    continue;
                }
                // Not a rule the Designer has a form for: kept raw.
                m.Rule[RawPrefix + pair.Key] = RawYaml(pair.Key, pair.Value);
            }
            // With more than one types item, the whole list is kept raw so the types past the
            // first are not lost. The first still drives the trigger above.
            if (map.TryGetValue("types", out object types) && EwpYaml.AsList(types).Count() > 1) m.Rule[RawPrefix + "types"] = RawYaml("types", types);
            return m;
        }

        // A raw block for the ~key column.
        public static string RawYaml(string key, object v)
        {
            // The key starts with no indent, so the result is one complete top-level YAML entry.
            List<string> lines = new List<string>();
            Emit(lines, "", key, v);
            return string.Join("\n", lines);
        }

        private static void Emit(List<string> lines, string ind, string key, object v)
        {
            // key is null for an item nested directly in a list; in that case no key header is
            // written.
            string head = key == null ? "" : key + ":";
            // A map writes its key line, then each of its entries two spaces deeper.
            if (v is IDictionary map)
            {
                lines.Add(ind + head);
                foreach (DictionaryEntry de in map) Emit(lines, ind + "  ", Convert.ToString(de.Key), de.Value);
            }
            else if (v is IList list)
            {
                lines.Add(ind + head);
                foreach (object li in list)
                {
                    // A nested item is written without indent first. Its first line then gets the
                    // "- " marker and every later line two spaces, so a map item {a, b} gives
                    // lines starting "- a:" and "  b:".
                    if (li is IDictionary || li is IList)
                    {
                        List<string> sub = new List<string>();
                        if (li is IDictionary m) foreach (DictionaryEntry de in m) Emit(sub, "", Convert.ToString(de.Key), de.Value);
                        else Emit(sub, "", null, li);
                        for (int i = 0; i < sub.Count; i++) lines.Add(ind + (i == 0 ? "- " : "  ") + sub[i]);
                    }
                    else lines.Add(ind + "- " + Scalar(li));
                }
            }
            else
            {
                string t = EwpYaml.AsText(v) ?? "";
                // Text with line breaks becomes a literal block: "key: |", then each line indented
                // two spaces. Carriage returns and trailing newlines are removed first.
                if (t.Contains("\n"))
                {
                    lines.Add(ind + head + " |");
                    foreach (string tl in t.Replace("\r", "").TrimEnd('\n').Split('\n')) lines.Add(ind + "  " + tl);
                }
                else lines.Add(ind + (key == null ? "" : head + " ") + Scalar(v));
            }
        }

        /// <summary>
        /// Every scalar goes through YamlWriter.Q, with a null value treated as empty text.
        /// </summary>
        private static string Scalar(object v) { return YamlWriter.Q(EwpYaml.AsText(v) ?? ""); }
    }
}
