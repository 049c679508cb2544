/*
 * Turns a ScriptModel into YAML text. BuildBlock writes two marker comment lines, holding the id
 * and name and then the encoded model, ahead of the rule. BuildRule collects bare lines in a fixed
 * order: prefab, type, schema fields, raw importer lines, then entry lists grouped by kind. It
 * then makes them one sequence item. Emit formats a single field, and Q quotes scalars that YAML
 * would misread. The static IndentLists flag is shared state that every list written reads, so set
 * it, for example from DetectIndentedLists, before building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UIScriptingForEWP.Model
{
    /// <summary>
    /// Turns a model into the YAML EWP reads.
    /// </summary>
    internal static class YamlWriter
    {
        public const string BlockTag = "# UIS:";
        public const string DataTag = "# UISDATA:";
        /// <summary>Write list items indented two spaces under their key.</summary>
        public static bool IndentLists;
        /// <summary>
        /// Extra indent placed before each list item's "- ".
        /// </summary>
        static string LP { get { return IndentLists ? "  " : ""; } }

        /// <summary>Looks at an existing file and reports whether its rules use the
        /// indented list form.</summary>
        public static bool DetectIndentedLists(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            int top = 0, deeper = 0;
            // Removing CR first makes CRLF files split the same as LF files.
            string[] all = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < all.Length - 1; i++)
            {
                string t = all[i], ts = t.TrimStart();
                // Skips blanks, comments, lines that are not keys, and keys written on a list-item
                // line.
                if (ts.Length == 0 || ts[0] == '#' || !ts.EndsWith(":") || ts.StartsWith("- ")) continue;
                int j = i + 1;
                while (j < all.Length && (all[j].Trim().Length == 0 || all[j].TrimStart().StartsWith("#"))) j++;
                if (j >= all.Length) break;
                string nx = all[j], nxt = nx.TrimStart();
                // Only keys whose value is a block list count.
                if (!nxt.StartsWith("- ") && nxt != "-") continue;
                int keyIndent = t.Length - ts.Length, itemIndent = nx.Length - nxt.Length;
                // For "  drops:" at indent 2, an item "  - x" counts as top and "    - x" counts
                // as deeper; a smaller indent counts as neither.
                if (itemIndent == keyIndent) top++; else if (itemIndent > keyIndent) deeper++;
            }
            // Reports the indented form only if every counted list was indented; a mix, or no
            // lists, gives false.
            return deeper > 0 && top == 0;
        }

        public static string BuildBlock(ScriptModel m)
        {
            StringBuilder s = new StringBuilder();
            // The name is flattened so that the marker stays a single comment line.
            s.Append(BlockTag).Append(m.Id).Append(' ').AppendLine(OneLine(m.Name));
            s.Append(DataTag).AppendLine(m.Encode());
            s.Append(BuildRule(m));
            return s.ToString();
        }

        /// <summary>The rule as a YAML seq item, without the UIS markers.</summary>
        public static string BuildRule(ScriptModel m)
        {
            List<string> lines = new List<string>();
            string obj = m.Get("prefab").Trim();
            // Global rules get no prefab line; an empty prefab is written as "*".
            if (!m.IsGlobal) lines.Add("prefab: " + Q(obj.Length == 0 ? "*" : obj));
            string t = m.Get("@type");
            if (t.Length == 0) t = "create";
            string param = m.Get("@param").Trim();
            // Type "time" with param "minute" gives "type: time, minute", which Q leaves unquoted.
            lines.Add("type: " + Q(param.Length > 0 ? t + ", " + param : t));

            foreach (FieldDef f in EwpSchema.RuleFields)
            {
                string v = m.Get(f.Key);
                // Comma lists are cleaned before the emptiness test, so a list that cleans to
                // nothing is dropped.
                if (EwpSchema.CommaLists.Contains(f.Key)) v = EwpSchema.CleanList(v);
                if (v.Trim().Length == 0 || (f.ObjOnly && m.IsGlobal)) continue;
                Emit(lines, f, v, "");
            }
            foreach (KeyValuePair<string, string> kv in m.Rule.Where(x => x.Key.StartsWith(Importer.RawPrefix)))
                lines.AddRange((kv.Value ?? "").Replace("\r", "").Split('\n'));

            // Entries are grouped by kind in the order EntryFields yields its keys, not in the
            // order they appear in m.Entries.
            foreach (string kind in EwpSchema.EntryFields.Keys)
            {
                List<ScriptEntry> entries = m.Entries.Where(e => e.Kind == kind).ToList();
                if (entries.Count == 0) continue;
                List<FieldDef> defs = EwpSchema.EntryFields[kind];
                List<string> block = new List<string>();
                foreach (ScriptEntry e in entries)
                {
                    List<string> el = new List<string>();
                    foreach (FieldDef f in defs)
                    {
                        string v = e.Get(f.Key);
                        if (v.Trim().Length == 0) continue;
                        Emit(el, f, v, "");
                    }
                    foreach (KeyValuePair<string, string> kv in e.V.Where(x => x.Key.StartsWith(Importer.RawPrefix)))
                        el.AddRange((kv.Value ?? "").Replace("\r", "").Split('\n'));
                    // An entry with no non-empty fields and no raw lines is dropped; if all
                    // entries of a kind drop, the kind's key is omitted.
                    if (el.Count == 0) continue;
                    block.Add("- " + el[0]);
                    // Continuation lines get two spaces so that they line up under the text after
                    // "- ".
                    for (int i = 1; i < el.Count; i++) block.Add("  " + el[i]);
                }
                if (block.Count == 0) continue;
                lines.Add(kind + ":");
                foreach (string ln in block) lines.Add(LP + ln);
            }

            StringBuilder o = new StringBuilder();
            // A rule for Boar with one spawn of Neck becomes "- prefab: Boar", then "  spawn:" and
            // "  - prefab: Neck", then "    pos: 0,0,0" with IndentLists off.
            for (int i = 0; i < lines.Count; i++) o.Append(i == 0 ? "- " : "  ").AppendLine(lines[i]);
            return o.ToString();
        }

        private static void Emit(List<string> lines, FieldDef f, string v, string indent)
        {
            switch (f.Kind)
            {
                case FieldKind.Lines:
                    // Each non-blank line becomes one trimmed item; if every line is blank, not
                    // even the key is written.
                    List<string> items = v.Replace("\r", "").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                    if (items.Count == 0) return;
                    lines.Add(indent + f.Key + ":");
                    foreach (string it in items) lines.Add(indent + LP + "- " + Q(it));
                    break;
                case FieldKind.Bool:
                    string b = v.Trim().ToLowerInvariant();
                    // "True" is written as true; any other text goes through Q.
                    lines.Add(indent + f.Key + ": " + (b == "true" || b == "false" ? b : Q(v.Trim())));
                    break;
                default:
                    lines.Add(indent + f.Key + ": " + Q(v.Trim()));
                    break;
            }
        }

        public static string Q(string v)
        {
            if (v == null || v.Length == 0) return "\"\"";
            const string reserved = "*&!%@`[{]}|>'\"#?,";
            char f = v[0];
            // A reserved indicator at the start, or a leading "-" that reads as a list item,
            // forces quoting.
            bool unsafeStart = reserved.IndexOf(f) >= 0 || (f == '-' && (v.Length == 1 || v[1] == ' '));
            // For example "a: b" would parse as a mapping and " #" would start a comment, so both
            // are quoted.
            bool unsafeBody = v.Contains(": ") || v.Contains(" #") || v.EndsWith(":") || v != v.Trim()
                || v.Contains("\n") || v.Contains("\t");
            if (!unsafeStart && !unsafeBody) return v;
            // Backslashes are escaped before quotes so added escapes are not doubled; a newline and
            // a tab are written as YAML's double-quoted form does.
            return "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
        }

        /// <summary>
        /// CR and LF become spaces, and null gives an empty string.
        /// </summary>
        private static string OneLine(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }
    }
}
