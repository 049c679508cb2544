/*
 * Checks Expand World Prefabs script files and produces one ScriptReport per script, each holding
 * Notes with a severity, a message, a suggested change and sometimes an edit the editor can apply.
 * AnalyzeFile checks and parses the text, pairs each parsed list item with the raw block TopBlocks
 * cuts from the same text, skips data entries, and hands each script map to AnalyzeScript.
 * Shadowing then compares scripts that share object, trigger and parameter. AnalyzeScript runs its
 * numbered checks in order, then Efficiency for server cost and Summarize for a one-line
 * description read from the Legacy-upgraded map. PrefabKnown, NameSource, DataNames, GroupNames
 * and KeysWritten are static state the caller fills beforehand, and while DataNames or KeysWritten
 * is empty the data-name and saved-key checks are skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;


namespace UIScriptingForEWP.Model
{
    /// <summary>
    /// Checks EWP scripts and writes notes about mistakes and about
    /// what they cost the server, each with a suggested fix.
    /// </summary>
    internal static class Analyzer
    {
        // Suggests a close name for a misspelled object or value group.
        private static string NameFix(string bad)
        {
            // Candidates are the names NameSource supplies, the value groups in GroupNames and the
            // schema's prefab groups; EwpYaml.Closest returns null when none is near enough, which
            // switches the hint to the spelling-or-mod message.
            var pool = NameSource().Concat(GroupNames).Concat(EwpSchema.PrefabGroups);
            string got = EwpYaml.Closest(bad, pool);
            return got == null ? Loc.T("analyzer.fix_spelling_or_mod", "Check the spelling, or install the mod that adds it.")
                               : Loc.F("analyzer.fix_did_you_mean", "Did you mean '{0}'?", got);
        }

        /// <summary>
        /// These lead phrases open the cost notes written by Efficiency; each getter calls Loc.T on
        /// every read instead of keeping the text.
        /// </summary>
        public static string LeadHeavy   { get { return Loc.T("analyzer.lead_heavy", "Heavy on the server:"); } }
        public static string LeadABit   { get { return Loc.T("analyzer.lead_a_bit_heavy", "A bit heavy:"); } }
        public static string LeadSmall  { get { return Loc.T("analyzer.lead_small_cost", "Small cost:"); } }
        public static string LeadGood   { get { return Loc.T("analyzer.lead_good_to_know", "Good to know:"); } }
        /// <summary>
        /// The same four leads, heaviest first; a new array is built on every read.
        /// </summary>
        public static string[] PlainLeads { get { return new[] { LeadHeavy, LeadABit, LeadSmall, LeadGood }; } }

        /// <summary>
        /// Keys a script reads. 'keys' and 'bannedKeys' are the whole
        /// list (comma separated); the <key_x>/<load_x> count everywhere
        /// else in the text or strings.
        /// </summary>
        public static IEnumerable<string> SavedKeysRead(Dictionary<string, object> map)
        {
            // Only these two settings hold whole key lists. Their text is split on commas and
            // newlines, and each part keeps its first space-separated word, so 'gold = 5' gives
            // 'gold' and an empty part yields nothing.
            foreach (string k in new[] { "keys", "bannedKeys" })
            {
                object v;
                if (!map.TryGetValue(k, out v)) { continue; }
                foreach (string part in EwpYaml.AsText(v).Split(new[] { ',', '\n' }))
                {
                    // 'key = value' lists an exact value to compare.
                    string key = part.Trim().Split(new[] { ' ' })[0].Trim();
                    // Lower-cased so it lines up with the lower-cased keys SavedKeysWritten
                    // returns.
                    if (key.Length > 0) { yield return key.ToLowerInvariant(); }
                }
            }
            // The pattern runs over AllText of the whole map, keys included, so a tag in any
            // setting counts. The lazy name stops before an optional '=...' part: '<key_gold=5>'
            // yields 'gold' and '<load_a/b>' yields 'a/b'.
            foreach (Match m in Regex.Matches(AllText(map), @"<(?:key|load)_([A-Za-z0-9_\-/]+?)(?:=[^>]*)?>"))
            {
                // Group 1 is the name alone, without the key_ or load_ prefix.
                yield return m.Groups[1].Value.ToLowerInvariant();
            }
        }

        /// <summary>Keys a script writes: &lt;save++_x&gt;, &lt;save--_x&gt;, &lt;save_x_log&gt; and &lt;clear_x&gt;.</summary>
        public static IEnumerable<string> SavedKeysWritten(string text)
        {
            // As in the read pattern, '_' is allowed in the name, so '<save++_a_b>' yields 'a_b'.
            foreach (Match m in Regex.Matches(text ?? "", @"<(?:save\+\+|save--|clear)_([A-Za-z0-9_\-/]+)>"))
            {
                // 'save++', 'save--' and 'clear' must be followed by '_' and the name, and the tag
                // must end right after the name.
                yield return m.Groups[1].Value.ToLowerInvariant();
            }
            // Here '_' is left out of the name, so the name ends at the first underscore and the
            // rest up to '>' is skipped: '<save_gold_log>' yields 'gold'. The '<save++_x>' forms
            // do not match, because 'save' must be followed directly by '_'.
            foreach (Match m in Regex.Matches(text ?? "", @"<save_([A-Za-z0-9\-/]+)_[^>]*>")) // <save_x_log>
            {
                yield return m.Groups[1].Value.ToLowerInvariant();
            }
        }

        /// <summary>Depth-first leaves of a parsed YAML value, paths like 'spawn[0].repeat' or 'effect'.</summary>
        public static IEnumerable<KeyValuePair<string, string>> Leaves(object o, string path)
        {
            // A null value yields no leaf, so an empty setting never reaches the expression
            // checks.
            if (o == null) { yield break; }
            string s = o as string;
            // A string is a leaf as it stands, under the path built by the callers above.
            if (s != null) { yield return new KeyValuePair<string, string>(path, s); yield break; }
            var d = o as IDictionary;
            if (d != null)
            {
                foreach (DictionaryEntry e in d)
                {
                    // At the top level the key alone is the path; deeper keys are joined with a
                    // dot, so {spawn: [{repeat: "3"}]} from path "" gives ('spawn[0].repeat',
                    // '3').
                    foreach (var kv in Leaves(e.Value, path.Length == 0 ? Convert.ToString(e.Key) : path + "." + e.Key))
                    {
                        yield return kv;
                    }
                }
                yield break;
            }
            var l = o as IList;
            if (l != null)
            {
                int i = 0;
                foreach (object item in l)
                {
                    // The list index is appended in brackets and counted by hand because the IList
                    // is only enumerated here.
                    foreach (var kv in Leaves(item, path + "[" + i + "]")) { yield return kv; }
                    i++;
                }
                yield break;
            }
            // Any other scalar, such as a number or bool, becomes its Convert.ToString text.
            yield return new KeyValuePair<string, string>(path, Convert.ToString(o));
        }

        /// <summary>One big string of a parsed value (keys and values), used to look for <x_y> anywhere.</summary>
        public static string AllText(object o)
        {
            // A string is returned unchanged; a dictionary gives one 'key value' line per entry,
            // recursing into the value, so key names are searched too.
            string s = o as string;
            if (s != null) { return s; }
            var d = o as IDictionary;
            if (d != null)
            {
                var b = new StringBuilder();
                foreach (DictionaryEntry e in d) { b.Append(e.Key).Append(' ').Append(AllText(e.Value)).Append('\n'); }
                return b.ToString();
            }
            var l = o as IList;
            // A list becomes its items' text joined by newlines.
            if (l != null) { return string.Join("\n", l.Cast<object>().Select(AllText).ToArray()); }
            // Any other value uses Convert.ToString, which gives an empty string for null.
            return Convert.ToString(o);
        }

        /// <summary>One script body in isolation: the script editor, for instance.</summary>
        public static FileReport AnalyzeFile(string fileName, string text)
        {
            // A null text is read as empty, and the report names the file even when nothing
            // parses.
            var r = new FileReport { File = fileName };
            text = text ?? "";
            // StructureCheck runs on the raw text before parsing. Its message wins over the
            // parser's when both are set, but a parse that still yields a root goes on to
            // analysis.
            string danger = EwpYaml.StructureCheck(text);
            string parseError;
            object root = EwpYaml.ParseGeneric(text, out parseError);
            if (parseError != null || danger != null) { r.ParseError = danger ?? parseError; }
            // Without a parsed root the report carries only ParseError and no scripts.
            if (root == null) { return r; }

            // Blocks are paired with parsed items by position: the nth top-level '- ' belongs to
            // the nth list item. idx counts every item, data entries included, so the pairing
            // holds, while n counts only the scripts kept and becomes their Index.
            var blocks = TopBlocks(text);
            int idx = 0, n = 0;
            foreach (object o in EwpYaml.AsList(root))
            {
                var map = EwpYaml.AsMap(o);
                Tuple<int, string, string> block = idx < blocks.Count ? blocks[idx] : null;
                idx++;

                // A block that starts with a data key and has no prefab or
                // trigger is a data entry, not a script.
                var firstKey = map.Keys.FirstOrDefault() ?? "";
                // The first key is whichever AsMap enumerates first. A data key there with no
                // prefab, type or types marks a data entry, which is skipped without any report.
                bool starts = ((IEnumerable<string>)new[] { "config", "name", "value", "valueGroup" })
                              .Any(k => k.Equals(firstKey, StringComparison.OrdinalIgnoreCase));
                bool looksLikeScript = map.ContainsKey("prefab") || map.ContainsKey("type") || map.ContainsKey("types");
                if (starts && !looksLikeScript)
                {
                    continue;
                }

                ScriptReport s = AnalyzeScript(map);
                if (starts)
                {
                    // A script that has a trigger or prefab but still starts with a data key gets
                    // a severity 2 note inserted at position 0, so it heads the list.
                    s.Notes.Insert(0, new Note(2,
                        Loc.F("analyzer.starts_with_data_key", "This script starts with '{0}:', so EWP reads the whole block as a data entry and the script never runs.", firstKey),
                        Loc.F("analyzer.fix_move_data_key", "Move the '{0}:' line below 'prefab:' (or delete it: EWP ignores '{0}' on a script).", firstKey),
                        null, null));
                }
                else if (map.Keys.Any(k => k.Equals("name", StringComparison.OrdinalIgnoreCase)))
                {
                    // Severity 0; this covers a 'name' key in any casing when the script does not
                    // start with a data key.
                    s.Notes.Add(new Note(0,
                        Loc.T("analyzer.name_on_script", "'name:' on a script does nothing (EWP ignores it here)."),
                        Loc.T("analyzer.fix_name_comment", "Nothing to change; a # comment above the script is the usual way to name it."),
                        null, null));
                }
                // Position data comes from the paired raw block and is set here because
                // AnalyzeScript sees only the map.
                s.Index = n++;
                s.Line = block == null ? 0 : block.Item1;
                s.Text = block == null ? "" : block.Item2;
                s.Name = block == null ? null : block.Item3;
                r.Scripts.Add(s);
            }
            // Shadowing needs every script of the file, so it runs once they are all collected and
            // adds notes to them in place.
            Shadowing(r.Scripts);
            return r;
        }

        /// <summary>
        /// One entry per top-level '- ' in order: its 1-based line, its
        /// text and its name (the '# UIS: Name' before it, or a plain
        /// comment above the script).
        /// </summary>
        private static List<Tuple<int, string, string>> TopBlocks(string text)
        {
            // Walks the lines once with a small state machine. start is the current block's
            // 1-based line (-1 before the first block), cur its lines, gap the blank and comment
            // lines seen after its content and not yet placed, pending the lines that will open
            // the next block, and headerName the name they carry.
            var blocks = new List<Tuple<int, string, string>>();
            // Carriage returns are dropped so CRLF and LF files split into the same lines.
            string[] lines = text.Replace("\r", "").Split(new[] { '\n' });
            int start = -1;       // line of the current '- '
            var cur = new List<string>();
            string name = null;
            string headerName = null;                  // name in force for the next block
            var pending = new List<string>();
            var gap = new List<string>();              // blank lines and plain comments between blocks

            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i];
                // Inside a block, blank lines and plain comments wait in gap, because whether they
                // belong to this block or the next is known only when the next real line arrives;
                // BlockTag and DataTag lines never wait there.
                if (start >= 0 && !t.StartsWith("- ") && t != "-"
                     && (t.StartsWith("#") || t.Trim().Length == 0)
                     && !(t.StartsWith(YamlWriter.BlockTag) || t.StartsWith(YamlWriter.DataTag)))
                {
                    gap.Add(t);
                    continue;
                }
                // On the next real line the gap is placed. If that line opens a block or is a tag
                // line, the gap is cut at its first comment: blank lines before it stay with the
                // current block, and everything from the comment on moves to pending. A gap of '',
                // '# Wolves', '' gives '' to the current block and the other two to the next.
                if (start >= 0 && gap.Count > 0)
                {
                    if (t.StartsWith("- ") || t == "-" || t.StartsWith(YamlWriter.BlockTag) || t.StartsWith(YamlWriter.DataTag))
                    {
                        // From the first comment on, the gap goes with
                        // the next block.
                        int firstComment = gap.FindIndex(x => x.StartsWith("#"));
                        if (firstComment < 0)
                        {
                            cur.AddRange(gap);
                        }
                        else
                        {
                            cur.AddRange(gap.Take(firstComment));
                            pending.AddRange(gap.Skip(firstComment));
                        }
                    }
                    else
                    {
                        // Any other line continues the current block, so the whole gap, comments
                        // included, stays inside it.
                        cur.AddRange(gap);
                    }
                    gap.Clear();
                }
                if (t.StartsWith("- ") || t == "-")
                {
                    // A new '- ' closes the previous block under the name chosen when it opened.
                    if (start >= 0) { blocks.Add(Tuple.Create(start, string.Join("\n", cur), name)); }
                    // A name from a BlockTag line takes precedence; only without one is a plain
                    // comment above the block used.
                    if (headerName == null) { headerName = CommentName(pending); }
                    if (start < 0 && pending.Count > 0)
                    {
                        // Above the first block, only the comments right
                        // above it travel with it.
                        bool uisLines = pending.Any(x => x.StartsWith(YamlWriter.BlockTag) || x.StartsWith(YamlWriter.DataTag));
                        if (!uisLines)
                        {
                            // j walks back over the trailing run of comment lines and everything
                            // before it is removed, so pending of '# file notes', '', '# Wolf
                            // spawn' keeps only '# Wolf spawn'. When tag lines are present, all of
                            // pending stays.
                            int j = pending.Count;
                            while (j > 0 && pending[j - 1].StartsWith("#")) { j--; }
                            pending.RemoveRange(0, j);
                        }
                    }
                    // start is 1-based, hence i + 1; the block's text begins with the pending
                    // header lines, then the '- ' line itself.
                    start = i + 1;
                    cur = new List<string>(pending) { t };
                    name = headerName;
                    pending.Clear();
                    headerName = null;
                    continue;
                }
                if (t.StartsWith("#") && (start < 0 || t.StartsWith(YamlWriter.BlockTag) || t.StartsWith(YamlWriter.DataTag)))
                {
                    // '# UIS:' and '# UISDATA:' lines travel with the next
                    // block; '# UIS:' also names it.
                    pending.Add(t);
                    if (t.StartsWith(YamlWriter.BlockTag))
                    {
                        // The name is what follows the tag. When the rest has a space that is not
                        // its first character, everything up to that space is dropped, so a rest
                        // of 'abc Wolf pack' gives 'Wolf pack' and a rest of 'Wolves' gives
                        // 'Wolves'.
                        string rest = t.Substring(YamlWriter.BlockTag.Length);
                        int cut = rest.IndexOf(' ');
                        headerName = cut > 0 ? rest.Substring(cut + 1) : rest;
                    }
                    continue;
                }
                // Other lines join the open block. Before the first block, blank lines are kept
                // only once a comment has started pending, and any other text there is dropped.
                if (start >= 0) { cur.Add(t); }
                else if (pending.Count > 0 && t.Trim().Length == 0) { pending.Add(t); }
            }
            if (start >= 0)
            {
                cur.AddRange(gap); // trailing comments/blank lines belong to the last block
                blocks.Add(Tuple.Create(start, string.Join("\n", cur), name));
            }
            return blocks;
        }

        /// <summary>
        /// The first plain comment among the comment lines just above
        /// the '- ', skipping '# UIS:' and '# UISDATA:' lines.
        /// </summary>
        internal static string CommentName(List<string> header)
        {
            // Returns null unless the last header line is a comment, so a blank line between the
            // comments and the '- ' means no name.
            if (header == null || header.Count == 0 || !header[header.Count - 1].StartsWith("#"))
            {
                return null;
            }
            int first = header.Count - 1;
            // first moves back to the start of the unbroken comment run that ends at the last
            // line.
            while (first > 0 && header[first - 1].StartsWith("#")) { first--; }
            for (int i = first; i < header.Count; i++)
            {
                string c = header[i];
                if (c.StartsWith(YamlWriter.BlockTag) || c.StartsWith(YamlWriter.DataTag)) { continue; }
                // Strips the '#' marks, spaces and '-', '=', '*' decoration, so '# --- Wolf spawns
                // ---' gives 'Wolf spawns'; a line of decoration alone becomes empty and the next
                // comment is tried. Names over 60 characters are cut to 60.
                string clean = c.TrimStart('#').Trim().Trim('-', '=', '*', ' ');
                if (clean.Length > 0) { return clean.Length <= 60 ? clean : clean.Substring(0, 60); }
            }
            return null;
        }

        /// <summary>
        /// Turns null into an empty string.
        /// </summary>
        private static string t0(string t) { return t ?? ""; }

        /// <summary>
        /// Holds the script map and, from step 14 on, the map returned by Legacy.Upgrade. Both
        /// readers give "" for a missing key and EwpYaml.AsText otherwise; up is null until
        /// assigned, so UpgradedValue only works after that.
        /// </summary>
        private sealed class ScriptValues
        {
            public Dictionary<string, object> map;
            public Dictionary<string, object> up;
            internal string Value(string k) { object v; return map.TryGetValue(k, out v) ? EwpYaml.AsText(v) : ""; }
            internal string UpgradedValue(string k) { object v; return up.TryGetValue(k, out v) ? EwpYaml.AsText(v) : ""; }
        }

        /// <summary>Analyze one YAML script block (a parsed dictionary).</summary>
        public static ScriptReport AnalyzeScript(Dictionary<string, object> map)
        {
            // Each numbered step below appends to r.Notes, so notes appear in step order, apart
            // from one AnalyzeFile may insert at the front later.
            ScriptValues m = new ScriptValues();
            m.map = map;
            var r = new ScriptReport { Map = m.map };
            string typ = m.Value("type");
            object o;
            // With no 'type', the first entry of 'types' stands in for the trigger.
            if (typ.Length == 0 && m.map.TryGetValue("types", out o))
            {
                typ = EwpYaml.AsList(o).Select(EwpYaml.AsText).FirstOrDefault() ?? "";
            }
            // The trigger is split at its first comma: 'time, Minute' gives Type 'time' and Param
            // 'Minute'. Type is trimmed and lower-cased, while Param keeps its case, which the
            // time-unit check relies on.
            int comma = typ.IndexOf(',');
            r.Type = (comma >= 0 ? typ.Substring(0, comma) : typ).Trim().ToLowerInvariant();
            r.Param = comma >= 0 ? typ.Substring(comma + 1).Trim() : "";
            r.Prefab = m.Value("prefab").Trim();

            var notes = r.Notes;
            // Global triggers are not tied to one object: they skip the no-object note and get the
            // note about 'remove'.
            bool global = EwpSchema.IsGlobalTrigger(r.Type);

            // 1. Unknown settings
            var keys = EwpYaml.Keys;
            foreach (string k in m.map.Keys)
            {
                // Any top-level key outside the schema's 'rule' set gets a severity 2 note. Where,
                // From and To locate the key and, when Closest finds a near name, describe the
                // rename the editor can apply.
                if (!keys["rule"].Contains(k))
                {
                    string good = EwpYaml.Closest(k, keys["rule"]);
                    notes.Add(new Note(2,
                        Loc.F("analyzer.unknown_setting", "'{0}' is not a setting Expand World Prefabs knows, so it is ignored.", k),
                        good != null ? Loc.F("analyzer.fix_rename_to", "Rename it to '{0}'.", good) : Loc.T("analyzer.fix_delete_it", "Delete it."),
                        null, null) { Where = k + ":", From = good != null ? k + ":" : null, To = good != null ? good + ":" : null });
                }
            }

            // Unknown parts of an entry, in every list that has parts
            foreach (string listName in new[] { "spawn", "swap", "poke", "objects", "bannedObjects", "exec", "terrain" })
            {
                object lv;
                if (!m.map.TryGetValue(listName, out lv)) { continue; }
                // 'swap' entries take the settings of 'spawn', and 'bannedObjects' those of
                // 'objects'; a list with no entry in EwpYaml.Keys is not checked.
                string setsFor = listName == "swap" ? "spawn" : listName == "bannedObjects" ? "objects" : listName;
                foreach (object item in EwpYaml.AsList(lv))
                {
                    var sub = EwpYaml.AsMap(item);
                    foreach (string sk in sub.Keys)
                    {
                        HashSet<string> legal;
                        if (keys.TryGetValue(setsFor, out legal) && !legal.Contains(sk))
                        {
                            string good = EwpYaml.Closest(sk, legal);
                            notes.Add(new Note(2,
                                Loc.F("analyzer.unknown_setting_in", "In '{0}': '{1}' is not a known setting and is ignored.", listName, sk),
                                good != null ? Loc.F("analyzer.fix_rename_to", "Rename it to '{0}'.", good) : Loc.T("analyzer.fix_delete_it", "Delete it."),
                                null, null) { Where = sk + ":", From = good != null ? sk + ":" : null, To = good != null ? good + ":" : null });
                        }
                    }
                }
            }

            // A spawn, swap or poke list with one-line text entries:
            // EWP cannot read the file.
            foreach (string listName in new[] { "spawn", "swap", "poke" })
            {
                object lv;
                // A plain string value is left to the one-line check below; only a list that holds
                // any string item is reported here.
                if (!m.map.TryGetValue(listName, out lv) || lv is string) { continue; }
                if (EwpYaml.AsList(lv).Any(x => x is string))
                {
                    notes.Add(new Note(2,
                        Loc.F("analyzer.list_needs_settings", "EWP cannot read this file at all: a '{0}:' list needs every item written as settings (prefab: ...), not as one line of text.", listName),
                        listName == "poke" ? Loc.T("analyzer.fix_poke_as_settings", "Write each poke as settings (- prefab: ...).") : Loc.F("analyzer.fix_use_plural_list", "Put one-line entries under '{0}s:' instead, or write each item as settings (- prefab: ...).", listName),
                        null, null));
                }
            }

            // 1b. One-line entries with an empty field: EWP skips empty
            // fields, so the values after it move one place to the left.
            foreach (string listName in new[] { "objects", "bannedObjects", "spawns", "swaps", "pokes", "spawn", "swap" })
            {
                object lv;
                if (!m.map.TryGetValue(listName, out lv)) { continue; }
                // A single string value is checked as a one-item list.
                var items = lv is string single ? (IEnumerable<object>)new[] { (object)single } : EwpYaml.AsList(lv);
                foreach (string item in items.OfType<string>())
                {
                    var fields = item.Split(',');
                    // Only fields after the first are checked: 'Wolf,,3' has an empty second field
                    // and is reported, while ',Wolf' is not. The break keeps it to one note per
                    // list.
                    if (fields.Skip(1).Any(f => f.Trim().Length == 0))
                    {
                        notes.Add(new Note(Sev.Warn,
                            Loc.F("analyzer.empty_field", "'{0}': the one-line entry '{1}' has an empty field. EWP skips empty fields, so the values after it move one place to the left.", listName, item),
                            Loc.T("analyzer.fix_fill_empty_field", "Fill in the empty field, or write the entry as settings."),
                            null, null));
                        break;
                    }
                }
            }

            // 2. Trigger and prefab basics
            if (r.Type.Length == 0)
            {
                notes.Add(new Note(Sev.Warn,
                    Loc.T("analyzer.no_trigger", "No trigger is set, so this script runs when the object appears (create)."),
                    Loc.T("analyzer.fix_pick_trigger", "Pick a trigger."), null, null));
            }
            else if (!((r.Type == "damage" || r.Type == "repair") && Legacy.Older(Net.Rpc.ServerEwpVersion, "1.46")))
            {
                // Damage and repair on a server older than 1.46 skip this whole check; on newer
                // servers they fail it, because RealTypes does not list them.
                string since;
                // A type fails when RealTypes lacks it, or when TriggerSince lists it and the
                // server is older, so 'realtime' on a 1.49 server is reported as needing 1.50.
                if (!((IEnumerable<string>)RealTypes).Contains(r.Type)
                    || (TriggerSince.TryGetValue(r.Type, out since) && Legacy.Older(Net.Rpc.ServerEwpVersion, since)))
                {
                    bool real = ((IEnumerable<string>)RealTypes).Contains(r.Type);
                    string what = real
                        ? Loc.F("analyzer.trigger_needs_ewp", "'{0}' needs EWP {1} or newer; this server runs {2}.", r.Type, TriggerSince[r.Type], Net.Rpc.ServerEwpVersion)
                        : Loc.F("analyzer.not_a_trigger", "'{0}' is not a trigger.", r.Type);
                    // The second half of the message depends on whether a parameter follows the
                    // comma.
                    string tail = " " + (string.IsNullOrEmpty(r.Param)
                        ? Loc.T("analyzer.runs_on_create_instead", "EWP quietly runs this script on 'create' instead.")
                        : Loc.T("analyzer.never_runs_with_param", "With words after the comma, EWP logs an error and the script never runs."));
                    // For damage and repair the note carries an '@fix-type' edit that replaces the
                    // type with 'state, damage' or 'state, repair'.
                    if (!real && (r.Type == "damage" || r.Type == "repair"))
                    {
                        notes.Add(new Note(2, what + tail,
                            Loc.F("analyzer.fix_use_state_trigger", "Use 'state, {0}': {1}.", r.Type, r.Type == "damage" ? (string)PrefabKind.Damage : (string)PrefabKind.Repair),
                            "@fix-type", "state, " + r.Type) { Where = "type:", From = r.Type, To = "state, " + r.Type });
                    }
                    else
                    {
                        notes.Add(new Note(2, what + tail,
                            real ? Loc.T("analyzer.fix_update_ewp", "Update Expand World Prefabs on the server, or pick another trigger.")
                                 : Loc.T("analyzer.fix_pick_trigger_from_list", "Pick a trigger from the list."),
                            null, null));
                    }
                }
            }
            if (r.Type == "command")
            {
                notes.Add(new Note(Sev.Warn,
                    Loc.T("analyzer.command_is_old", "'command' is an old trigger."),
                    Loc.T("analyzer.fix_use_say_admins", "Use 'say' with 'Only for admins' on."),
                    null, null));
            }
            // Only scripts that have a trigger get this note, since an empty trigger was already
            // reported.
            if (!global && r.Prefab.Length == 0 && r.Type.Length > 0)
            {
                notes.Add(new Note(Sev.Warn,
                    Loc.T("analyzer.no_object", "No object is picked, so the script watches nothing."),
                    Loc.T("analyzer.fix_pick_object", "Pick an object (or * for all)."),
                    null, null));
            }
            // SplitNames drops wildcards and <..> values, so only literal names reach PrefabKnown.
            foreach (string name in SplitNames(r.Prefab))
            {
                if (!PrefabKnown(name))
                {
                    notes.Add(new Note(Sev.Warn,
                        Loc.F("analyzer.unknown_object", "'{0}' is not an object or value group in this game.", name),
                        NameFix(name), null, null));
                }
            }

            // 3. Saved keys read but never written anywhere
            foreach (string key in SavedKeysRead(m.map))
            {
                // Skipped entirely while KeysWritten is empty, and for keys that hold '*' or '<'.
                if (KeysWritten.Count > 0 && !KeysWritten.Contains(key) && !key.Contains("*") && !key.Contains("<"))
                {
                    notes.Add(new Note(Sev.Warn,
                        Loc.F("analyzer.key_never_saved", "This script checks the saved key '{0}', but no script ever saves it (no <save_{0}_...>) and it is not in ewp_data.yaml.", key),
                        Loc.T("analyzer.fix_spelling_or_saver", "Check the spelling, or add a script that saves it."),
                        null, null));
                }
            }

            // 3b. Objects and data names in spawn and swap entries.
            foreach (string listName in new[] { "spawn", "swap" })
            {
                object lv;
                if (!m.map.TryGetValue(listName, out lv)) { continue; }
                foreach (object item in EwpYaml.AsList(lv))
                {
                    var sub = EwpYaml.AsMap(item);
                    object prefab;
                    // A map entry names its object under 'prefab'; a one-line entry names it in
                    // its first comma field.
                    string pref = sub.TryGetValue("prefab", out prefab) ? EwpYaml.AsText(prefab) : (item as string ?? "").Split(',')[0].Trim();
                    foreach (string name in SplitNames(pref))
                    {
                        if (!PrefabKnown(name))
                        {
                            notes.Add(new Note(Sev.Warn,
                                Loc.F("analyzer.unknown_object_in", "{0}: '{1}' is not an object or value group in this game.", listName, name),
                                NameFix(name), null, null));
                        }
                    }
                    object data;
                    if (sub.TryGetValue("data", out data)) { CheckDataName(EwpYaml.AsText(data), notes); }
                }
            }
            // The script's own 'data' is checked the same way as each entry's.
            CheckDataName(m.Value("data"), notes);

            // 4. Min/max ranges
            foreach (string axis in new[] { "Distance", "Altitude", "X", "Y", "Z", "TerrainHeight" })
            {
                float a, b;
                // Both bounds must parse as invariant-culture numbers, or no note is made.
                if (Num(m.Value("min" + axis), out a) && Num(m.Value("max" + axis), out b))
                {
                    // A distance below 1 is a fraction of 10000 m.
                    double A = (axis == "Distance" && a < 1f) ? a * 10000f : a;
                    double B = (axis == "Distance" && b < 1f) ? b * 10000f : b;
                    // minDistance 0.5 against maxDistance 3000 compares 5000 with 3000 and is
                    // reported; the message still shows the values as written.
                    if (A > B)
                    {
                        notes.Add(new Note(2,
                            Loc.F("analyzer.min_bigger_than_max", "min{0} ({1}) is bigger than max{0} ({2}), so the script can never run.", axis, a, b),
                            Loc.T("analyzer.fix_swap_values", "Swap the two values."),
                            null, null));
                    }
                    else if (A == B)
                    {
                        // Equal bounds are reported too, because the value must be above the
                        // minimum.
                        notes.Add(new Note(2,
                            Loc.F("analyzer.min_equals_max", "min{0} and max{0} are the same ({1}), so the script can never run (it needs more than the minimum and at most the maximum).", axis, a),
                            Loc.T("analyzer.fix_bigger_max", "Make the maximum bigger."),
                            null, null));
                    }
                }
            }

            // 5. Biome and time-of-day sanity
            foreach (string biomeName in SplitNames(m.Value("biomes")).Concat(SplitNames(m.Value("bannedBiomes"))))
            {
                // Names from biomes and bannedBiomes are compared with the vanilla list ignoring
                // case; a miss is only Sev.Warn, since a world mod may add biomes.
                if (!((IEnumerable<string>)EwpSchema.Biomes).Contains(biomeName, StringComparer.OrdinalIgnoreCase))
                {
                    notes.Add(new Note(Sev.Warn,
                        Loc.F("analyzer.not_vanilla_biome", "'{0}' is not a vanilla biome.", biomeName),
                        Loc.T("analyzer.fix_biome_mod_or_spelling", "Fine if a world mod adds it (check ewp_biomes); otherwise fix the spelling."),
                        null, null));
                }
            }
            // Only the exact text 'true' in both settings counts.
            if (m.Value("day") == "true" && m.Value("night") == "true")
            {
                notes.Add(new Note(2,
                    Loc.T("analyzer.day_and_night", "Both 'only by day' and 'only at night' are on, so it never runs."),
                    Loc.T("analyzer.fix_turn_one_off", "Turn one off."),
                    null, null));
            }

            // 6. chance
            float chance;
            if (Num(m.Value("chance"), out chance))
            {
                // Severity depends on the side: a chance of 0 or below gets 2, above 1 gets 1, so
                // 1.5 gives severity 1 and 0 gives 2. A value that does not parse adds nothing.
                if (chance <= 0f || chance > 1f)
                {
                    notes.Add(new Note(chance <= 0f ? 2 : 1,
                        Loc.F("analyzer.chance_out_of_range", "Chance {0} is outside 0 to 1.", chance),
                        chance <= 0f ? Loc.T("analyzer.fix_chance_zero", "0 means never: use 0.5 for half the time.") : Loc.T("analyzer.fix_chance_one", "1 already means always."),
                        null, null));
                }
            }

            // 7. time needs a unit, written in lower case
            if (t0(r.Type) == "time" || t0(r.Type) == "realtime")
            {
                // The unit is the first word of the parameter; 'time' accepts tick and 'realtime'
                // accepts second, and the other three units are shared.
                string unit = r.Param.Trim().Split(new[] { ' ' })[0];
                var units = r.Type == "realtime" ? new[] { "second", "minute", "hour", "day" } : new[] { "tick", "minute", "hour", "day" };
                if (unit.Length == 0)
                {
                    notes.Add(new Note(2,
                        Loc.T("analyzer.no_time_unit", "No time unit: this script never starts by itself, and if another time script has a unit, this one runs on EVERY one of its events."),
                        Loc.F("analyzer.fix_pick_unit", "Pick a unit: {0}.", string.Join(", ", units)),
                        null, null));
                }
                else if (!((IEnumerable<string>)units).Contains(unit) && ((IEnumerable<string>)units).Contains(unit.ToLowerInvariant()))
                {
                    // A known unit in the wrong case gets an '@param' edit that lower-cases only
                    // the unit, so Param 'Minute 5' becomes 'minute 5'.
                    notes.Add(new Note(2,
                        Loc.F("analyzer.unit_lower_case", "Time units must be written in lower case: '{0}' never starts.", unit),
                        Loc.F("analyzer.fix_write_as", "Write '{0}'.", unit.ToLowerInvariant()),
                        "@param", unit.ToLowerInvariant() + r.Param.Substring(unit.Length)) { Where = "type:", From = unit, To = unit.ToLowerInvariant() });
                }
                else if (!((IEnumerable<string>)units).Contains(unit))
                {
                    notes.Add(new Note(2,
                        Loc.F("analyzer.not_a_time_unit", "'{0}' is not a time unit, so this script never runs.", unit),
                        Loc.F("analyzer.fix_pick_unit", "Pick a unit: {0}.", string.Join(", ", units)),
                        null, null));
                }
            }

            // 8. change needs the name of the watched value
            if (r.Type == "change" && r.Param.Length == 0)
            {
                notes.Add(new Note(2,
                    Loc.T("analyzer.change_needs_name", "'change' needs the name of the saved value to watch. Without it the script never runs."),
                    Loc.T("analyzer.fix_add_value_name", "Add the value name after the comma, e.g. 'change, health'."),
                    null, null));
            }

            // 9. destroy cannot act on the object that is gone
            if (r.Type == "destroy")
            {
                if (m.map.ContainsKey("data") || m.map.ContainsKey("remove"))
                {
                    notes.Add(new Note(Sev.Warn,
                        Loc.T("analyzer.destroy_data_remove", "On 'destroy' the object is already gone, so 'data' and 'remove' do nothing here."),
                        Loc.T("analyzer.fix_delete_or_spawn", "Delete them, or spawn a new object with that data."),
                        null, null));
                }
            }
            if (global && m.map.ContainsKey("remove"))
            {
                notes.Add(new Note(Sev.Warn,
                    Loc.F("analyzer.remove_on_global", "'remove' does nothing on a '{0}' script: it is not about one object.", r.Type),
                    Loc.T("analyzer.fix_delete_it", "Delete it."),
                    null, null));
            }

            // 10. Renames and legacy spellings
            r.Legacy = Legacy.Detect(m.map);
            string serverVer = Net.Rpc.ServerEwpVersion;
            // Legacy.Detect lists outdated spellings; damagetype and commandtype are left out here
            // because the trigger checks above already report them.
            foreach (Legacy.Rule rule in r.Legacy.Where(x => x.Id != "damagetype" && x.Id != "commandtype"))
            {
                if (rule.Id == "amount")
                {
                    // Only flagged on a server of EWP 1.61 or newer.
                    if (!Legacy.Older(serverVer, "1.61"))
                    {
                        string blocker;
                        // CanFix says whether the editor's automatic change applies; when it does
                        // not, blocker holds the reason shown in the message.
                        bool can = Legacy.CanFix(rule, m.map, null, serverVer, out blocker);
                        string fix = can ? Loc.T("analyzer.fix_pokecount_or_fix_it", "Write <pokecount> instead (or press 'Fix it').")
                                         : Loc.F("analyzer.fix_pokecount_not_auto", "Write <pokecount> instead. Not fixed automatically: {0}, so check what you want it to count.", blocker);
                        notes.Add(new Note(2, rule.Text, fix, null, null) { Where = "<amount>", From = "<amount>", To = "<pokecount>" });
                    }
                }
                else
                {
                    // Every other legacy rule becomes a severity 0 note.
                    notes.Add(new Note(0, rule.Text, Loc.T("analyzer.fix_nothing", "Nothing to change."), null, null));
                }
            }

            // 11. Help for the trigger's parameter.
            if (r.Type.Length == 0 || ((IEnumerable<string>)RealTypes).Contains(r.Type))
            {
                // Unknown types were already reported, so parameter help runs only for known or
                // empty triggers.
                notes.AddRange(ParamHelp.Check(r.Type, r.Param, m.map));
            }

            // 12. Expressions: values with <x_y> and condition keys are
            // checked, each note once; nested or math ones are collected.
            var seen = new HashSet<string>();
            // seen removes repeats by message text across all leaves, so one mistake in several
            // values gives one note.
            foreach (var kv in Leaves(m.map, ""))
            {
                // Trigger keys are skipped; steps 2 and 7 cover them.
                if (kv.Key == "type" || kv.Key.StartsWith("types")) { continue; }
                // A value without '<' is checked only when its key is a condition key.
                if (kv.Value.IndexOf('<') < 0 && !Expr.IsConditionKey(kv.Key)) { continue; }
                foreach (Note note in Expr.Check(kv.Key, kv.Value, GroupNames)){ if (seen.Add(note.What)) { notes.Add(note); } }
                // Values with nesting or math are kept in r.Exprs together with their path.
                if (Expr.HasNestingOrMath(kv.Value, Expr.IsConditionKey(kv.Key))) { r.Exprs.Add(kv); }
            }

            // 13. Cost-awareness pass.
            Efficiency(r, m.Value, m.map, notes);

            // 14. What the script does, in one sentence.
            m.up = Legacy.Upgrade(m.map);
            // Efficiency reads the map as written through m.Value, while Summarize reads
            // Legacy.Upgrade's result through m.UpgradedValue, so up must be set before this call.
            r.Summary = Summarize(r, m.UpgradedValue, m.up);
            return r;
        }

        private static void CheckDataName(string v, List<Note> notes)
        {
            // Empty values, comma lists, <..> expressions and multi-line values are not single
            // names and are skipped, as is every value while DataNames is empty.
            v = (v ?? "").Trim();
            bool clean = v.Length > 0 && !v.Contains(",") && !v.Contains("<") && !v.Contains("\n");
            if (!clean || DataNames.Count == 0) { return; }
            // A long base64 value is an object's own data, not a name.
            if (v.Length >= 12 && v.Length % 4 == 0 && IsBase64(v)) { return; }
            // Names are case-sensitive in EWP, so a name that differs only in case is flagged.
            if (!DataNames.Contains(v))
            {
                notes.Add(new Note(Sev.Warn,
                    Loc.F("analyzer.data_entry_missing", "Data entry '{0}' was not found (names are case-sensitive; a value group can't be used here). EWP will log 'Data entry not found'.", v),
                    Loc.T("analyzer.fix_pick_or_new_data", "Pick one from the list or make it with 'New data preset...'."),
                    null, null));
            }
        }

        /// <summary>
        /// The character pass rejects anything other than letters, digits, '+', '/' and '=';
        /// Convert.FromBase64String then decides, and any exception counts as not base64.
        /// </summary>
        private static bool IsBase64(string v)
        {
            foreach (char c in v)
            {
                if (!(char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '='))
                {
                    return false;
                }
            }
            try { Convert.FromBase64String(v); return true; } catch { return false; }
        }

        /// <summary>
        /// '*' is shown as 'anything' in messages; other names appear as written.
        /// </summary>
        private static string Thing(string p) { return p == "*" ? Loc.T("analyzer.thing_anything", "anything") : p; }

        /// <summary>
        /// Sentence-start name of the section searched; anything other than objects or
        /// bannedObjects is taken as poke.
        /// </summary>
        private static string SearchName(string sec)
        {
            return sec == "objects" ? Loc.T("analyzer.search_nearby", "The 'nearby objects' check")
                 : sec == "bannedObjects" ? Loc.T("analyzer.search_no_nearby", "The 'no nearby objects' check")
                 : Loc.T("analyzer.search_poke", "The poke");
        }

        /// <summary>
        /// The same names in lower case for use mid-sentence.
        /// </summary>
        private static string SearchNameMid(string sec)
        {
            return sec == "objects" ? Loc.T("analyzer.search_nearby_mid", "the 'nearby objects' check")
                 : sec == "bannedObjects" ? Loc.T("analyzer.search_no_nearby_mid", "the 'no nearby objects' check")
                 : Loc.T("analyzer.search_poke_mid", "the poke");
        }

        private static void Efficiency(ScriptReport r, Func<string, string> Get, Dictionary<string, object> map, List<Note> notes)
        {
            // Get reads settings as text. param is lower-cased for the prefix tests, while
            // unitWord keeps the first word as written, which for 'change' is the watched value's
            // name.
            string type = r.Type;
            string param = r.Param.ToLowerInvariant();
            bool all = r.Prefab == "*";
            string unitWord = r.Param.Trim().Split(new[] { ' ' })[0];

            // 'change' watches one saved value; with '*' that is every
            // object that saves it.
            if (type == "change" && unitWord.Length > 0)
            {
                // With '*' this is a severity 2 note, otherwise Sev.Warn; both point to
                // PrefabKind.Events for the object.
                if (all)
                {
                    notes.Add(new Note(2,
                        LeadHeavy + " " + Loc.F("analyzer.heavy_any_saves", "this runs every time ANY object saves '{0}'.", unitWord),
                        Loc.F("analyzer.fix_exact_thing_or_event", "Pick the exact thing it should watch instead of 'anything', or use an event that fits it: {0}.", PrefabKind.Events(r.Prefab)),
                        null, null));
                }
                else
                {
                    notes.Add(new Note(Sev.Warn, LeadABit + " " + Loc.F("analyzer.abit_checks_on_change", "this checks the {0} every time that saved value changes, which can be often.", Thing(r.Prefab)),
                        Loc.F("analyzer.fix_use_event", "If one fits, use an event instead: {0}.", PrefabKind.Events(r.Prefab)),
                        null, null));
                }
            }

            bool anyGone = (type == "create" || type == "destroy") && all;
            // 'filters' wins over 'filter'. Create or destroy on '*' with filters gets only a
            // severity 0 note; without filters it falls to the next branch and gets the warning.
            string filters = Get("filters"); if (filters.Length == 0) { filters = Get("filter"); }
            if (anyGone && filters.Trim().Length > 0)
            {
                notes.Add(new Note(0,
                    Loc.F("analyzer.tip_any_filtered", "Runs a quick check each time ANY object {0} ('*'); your filters then keep only the matching ones (here: {1}). Fine for a few rules; listing the exact prefabs is cheaper.", type == "create" ? Loc.T("analyzer.word_appears", "appears") : Loc.T("analyzer.word_is_destroyed", "is destroyed"), filters.Replace("\n", "; ").Trim()),
                    Loc.T("analyzer.fix_list_prefabs", "If you know which objects get this data, write them in 'prefab' instead of '*'."),
                    null, null));
            }
            else if (type == "create" || type == "destroy")
            {
                // A prefab of exactly 'ZSyncTransform' is treated like '*'.
                if (all || r.Prefab == "ZSyncTransform")
                {
                    notes.Add(new Note(Sev.Warn, LeadABit + " " + (type == "create" ? Loc.F("analyzer.abit_covers_appears", "'{0}' also covers every arrow, dropped item and effect, so this runs each time any of them appears.", Thing(r.Prefab)) : Loc.F("analyzer.abit_covers_disappears", "'{0}' also covers every arrow, dropped item and effect, so this runs each time any of them disappears.", Thing(r.Prefab))),
                        Loc.T("analyzer.fix_exact_thing", "Pick the exact thing it should watch."), null, null));
                }
            }

            if (type == "state" || type == "clientstate")
            {
                // Step and action states get a severity 2 note whose suggestion sets 'chance' to
                // 0.1.
                if (param.StartsWith("step") || param.StartsWith("action"))
                {
                    notes.Add(new Note(2, LeadHeavy + " " + Loc.T("analyzer.heavy_steps", "footsteps and animations happen many times a second for every character."),
                        Loc.T("analyzer.fix_other_event_or_chance", "Use another event, or let it run only some of the time ('Use suggestion' sets a 10% chance)."),
                        "chance", "0.1"));
                }
            }

            // A tick timer gets an '@param' edit to 'minute', with Where, From and To marking the
            // 'tick' to replace.
            if (type == "time" && param.StartsWith("tick"))
            {
                notes.Add(new Note(2,
                    LeadHeavy + " " + Loc.T("analyzer.heavy_tick", "this runs on every network update, many times a second."),
                    Loc.T("analyzer.fix_once_a_minute_ingame", "Run it once every in-game minute (1.25 s) or slower."),
                    "@param", "minute") { Where = "type:", From = "tick", To = "minute" });
            }
            // Severity 0; only the cost of a per-second timer is mentioned.
            if (type == "realtime" && param.StartsWith("second"))
            {
                notes.Add(new Note(0,
                    LeadSmall + " " + Loc.T("analyzer.small_every_second", "this runs every real second."),
                    Loc.T("analyzer.fix_once_a_minute", "Run it once a minute if that's often enough."),
                    null, null));
            }

            // Search radius, poke limit and repeat count of nearby-object checks.
            foreach (string sec in new[] { "objects", "bannedObjects", "poke" })
            {
                object v;
                if (!map.TryGetValue(sec, out v)) { continue; }
                foreach (object item in EwpYaml.AsList(v))
                {
                    var sub = EwpYaml.AsMap(item);
                    float dist;
                    object dv;
                    // A radius over 1000 m gets a severity 1 note and over 10000 m a severity 2
                    // one, so 5000 reads 'A bit heavy' and 20000 'Heavy'. A distance that does not
                    // parse is ignored.
                    if (sub.TryGetValue("maxDistance", out dv) && Num(EwpYaml.AsText(dv), out dist) && dist > 1000f)
                    {
                        notes.Add(new Note(dist > 10000f ? 2 : 1,
                            dist > 10000f ? LeadHeavy + " " + Loc.F("analyzer.heavy_radius_world", "{0} looks {1} m around, which is the whole world.", SearchName(sec), dist) : LeadABit + " " + Loc.F("analyzer.abit_radius", "{0} looks {1} m around.", SearchName(sec), dist),
                            Loc.T("analyzer.fix_small_radius", "Keep the search radius small (under 100 m)."), null, null));
                    }
                    // A poke entry that names a prefab but has no limit gets a severity 0 note.
                    if (sec == "poke" && sub.ContainsKey("prefab") && !sub.ContainsKey("limit"))
                    {
                        notes.Add(new Note(0,
                            LeadSmall + " " + Loc.T("analyzer.small_poke_every_match", "the poke reaches every match in range."),
                            Loc.T("analyzer.fix_poke_at_most", "Set 'Poke at most'. (A poke target only works without 'Objects to poke'.)"), null, null));
                    }
                    object rep;
                    float rv;
                    // More than 10 repeats gets a Sev.Warn note.
                    if (sub.TryGetValue("repeat", out rep) && Num(EwpYaml.AsText(rep), out rv) && rv > 10f)
                    {
                        notes.Add(new Note(Sev.Warn,
                            LeadABit + " " + Loc.F("analyzer.abit_repeats", "{0} repeats {1} times every time this runs.", SearchNameMid(sec), rv),
                            Loc.T("analyzer.fix_low_repeats", "Keep repeats low."), null, null));
                    }
                }
            }
            // A ';' in either limit setting is taken as a maximum being set.
            if (Get("objectsLimit").Contains(";") || Get("bannedObjectsLimit").Contains(";"))
            {
                notes.Add(new Note(Sev.Warn,
                    LeadABit + " " + Loc.T("analyzer.abit_objects_max", "a maximum on how many objects are nearby makes it look through everything around."),
                    Loc.T("analyzer.fix_minimum_only", "Use only a minimum, e.g. 1."), null, null));
            }
            if (Get("commands").Length > 0 || Get("command").Length > 0)
            {
                notes.Add(new Note(0, LeadSmall + " " + Loc.T("analyzer.small_commands", "console commands are slower than the built-in actions."),
                    Loc.T("analyzer.fix_builtin_actions", "Use spawn, data or poke where they can do the job."), null, null));
            }
            // A data value containing '.m_' counts as a component change unless injectData is set.
            if (Get("data").Contains(".m_") && Get("injectData").Length == 0)
            {
                notes.Add(new Note(Sev.Warn,
                    LeadABit + " " + Loc.T("analyzer.abit_component_respawn", "changing a component value makes the object vanish and come back."),
                    Loc.T("analyzer.fix_without_respawning", "If that isn't needed, use plain data with 'without respawning' on."), null, null));
            }
            // Every 'say' script gets this severity 0 note.
            if (type == "say")
            {
                notes.Add(new Note(0, LeadGood + " " + Loc.T("analyzer.good_server_entry", "while any chat-command script exists, EWP adds a 'Server' entry to every player's player list."),
                    Loc.T("analyzer.fix_expected", "Expected."), null, null));
            }
            // 'log' on change or create, or on tick or step parameters, gets a note about how fast
            // the log grows.
            if (map.ContainsKey("log") && (type == "change" || type == "create" || param.StartsWith("tick") || param.StartsWith("step")))
            {
                notes.Add(new Note(0,
                    LeadSmall + " " + Loc.T("analyzer.small_log_often", "writing a log line on something that happens this often fills the log fast."),
                    Loc.T("analyzer.fix_remove_log", "Remove the log once the script works."), null, null));
            }

            // 'clientstate' only fires on objects the server owns (EWP 1.60 and newer).
            if (type == "clientstate" && !Legacy.Older(Net.Rpc.ServerEwpVersion, "1.60"))
            {
                notes.Add(new Note(Sev.Warn,
                    Loc.T("analyzer.clientstate_server_owned", "Only fires on objects the server owns. Setting the owner on this same script is too late."),
                    Loc.F("analyzer.fix_owner_script", "Make sure another script (trigger 'create', object '{0}') sets owner to server.", Thing(r.Prefab)), null, null));
            }
        }

        // Scripts for the same object, trigger and parameter: weights pick
        // only one, and a fallback never runs when another always does.
        private static void Shadowing(List<ScriptReport> scripts)
        {
            // Scripts are grouped by the exact text of prefab, trigger and parameter joined with
            // '|'; the trigger is lower-cased, the other two compare as written.
            foreach (var group in scripts.GroupBy(s => s.Prefab + "|" + s.Type + "|" + s.Param))
            {
                var same = group.ToList();
                if (same.Count < 2) { continue; }
                // With two or more weighted scripts in a group, each of them gets the same
                // severity 0 note with their count.
                var weighted = same.Where(s => s.Map.ContainsKey("weight")).ToList();
                if (weighted.Count > 1)
                {
                    foreach (ScriptReport w in weighted)
                    {
                        w.Notes.Add(new Note(0,
                            Loc.F("analyzer.weights_one_runs", "{0} scripts for the same object + trigger have a weight: only ONE of them runs each time.", weighted.Count),
                            Loc.T("analyzer.fix_use_chance", "Fine if that's the plan; use chance instead to let each roll on its own."),
                            null, null));
                    }
                }
                // plain holds the scripts with no 'fallback' key at all.
                var plain = same.Where(s => !s.Map.ContainsKey("fallback")).ToList();
                // Fallbacks are the scripts whose 'fallback' text is exactly 'true'.
                var fallbacks = same.Where(s => { object v; return EwpYaml.AsText(s.Map.TryGetValue("fallback", out v) ? v : null) == "true"; });
                foreach (ScriptReport fb in fallbacks)
                {
                    // Another script counts as always running when each of its keys is prefab,
                    // type, a key starting with 'spawn', swap, commands, remove or data, so it has
                    // no condition; each fallback in that group then gets a warning.
                    bool otherAlwaysRuns = plain.Any(other => other.Map.Keys.All(k => k == "prefab" || k == "type" || k.StartsWith("spawn") || k == "swap" || k == "commands" || k == "remove" || k == "data"));
                    if (otherAlwaysRuns)
                    {
                        fb.Notes.Add(new Note(Sev.Warn,
                            Loc.T("analyzer.fallback_never", "A script for the same object + trigger always runs, so this fallback never does."),
                            Loc.T("analyzer.fix_fallback", "Add a condition to the other script, or remove 'Only if nothing else matched'."),
                            null, null));
                    }
                }
            }
        }

        // One sentence: when it runs, under which conditions, and what it does.
        private static string Summarize(ScriptReport r, Func<string, string> Get, Dictionary<string, object> map)
        {
            // A schema trigger whose fixed parameter equals Param, ignoring case, is preferred,
            // then one that takes a free parameter; with neither, a generic sentence names the
            // type and prefab.
            TriggerChoice trigger = EwpSchema.Triggers.FirstOrDefault(x => x.Type == r.Type && x.FixedParam != null && string.Equals(x.FixedParam, r.Param, StringComparison.OrdinalIgnoreCase))
                                 ?? EwpSchema.Triggers.FirstOrDefault(x => x.Type == r.Type && x.FixedParam == null);
            string when = trigger != null ? EwpSchema.Sentence(trigger, r.Prefab)
                                          : Loc.F("analyzer.sum_when_happens", "When '{0}' happens to {1}", r.Type, r.Prefab);
            // A matched fixed parameter is not repeated; a free one is appended in brackets.
            if (trigger != null && trigger.FixedParam == null && r.Param.Length > 0)
            {
                when = when + " (" + r.Param + ")";
            }

            var actions = new List<string>();
            foreach (string sec in new[] { "spawn", "swap" })
            {
                object lv;
                if (!map.TryGetValue(sec, out lv)) { continue; }
                foreach (object item in EwpYaml.AsList(lv))
                {
                    var sub = EwpYaml.AsMap(item);
                    object p;
                    // A one-line entry gives its first comma field as the object.
                    string what = sub.TryGetValue("prefab", out p) ? EwpYaml.AsText(p) : EwpYaml.AsText(item).Split(',')[0];
                    object rep;
                    float times;
                    // A repeat of n is shown as n + 1 copies, so repeat 2 gives ' x3'; zero,
                    // negative or unparsable values show nothing.
                    string count = sub.TryGetValue("repeat", out rep) && Num(EwpYaml.AsText(rep), out times) && times > 0f ? string.Format(" x{0}", times + 1f) : "";
                    object pos;
                    string at = sub.TryGetValue("pos", out pos) ? " " + Loc.F("analyzer.sum_at_pos", "at {0}", EwpYaml.AsText(pos)) : "";
                    actions.Add(sec == "spawn" ? Loc.F("analyzer.sum_spawn", "spawn {0}", what + count + at)
                                               : Loc.F("analyzer.sum_replace_with", "replace it with {0}", what + count + at));
                }
            }
            // 'remove' is left out for global triggers, in line with the note AnalyzeScript adds
            // for them.
            if (Get("remove") == "true" && !EwpSchema.IsGlobalTrigger(r.Type)) { actions.Add(Loc.T("analyzer.sum_remove_it", "remove it")); }
            if (Get("drops").Length > 0) { actions.Add(Loc.T("analyzer.sum_drop_loot", "drop loot")); }
            if (Get("data").Length > 0) { actions.Add(Loc.F("analyzer.sum_set_data", "set data {0}", Get("data"))); }
            if (Get("commands").Length > 0 || Get("command").Length > 0) { actions.Add(Loc.T("analyzer.sum_run_commands", "run commands")); }
            if (map.ContainsKey("exec")) { actions.Add(Loc.T("analyzer.sum_run_functions", "run functions")); }
            if (map.ContainsKey("poke")) { actions.Add(Loc.T("analyzer.sum_poke_nearby", "poke nearby objects")); }
            if (map.ContainsKey("terrain")) { actions.Add(Loc.T("analyzer.sum_change_ground", "change the ground")); }
            if (Get("cancel") == "true") { actions.Add(Loc.T("analyzer.sum_cancel_event", "cancel the event")); }
            if (Get("attach").Length > 0) { actions.Add(Loc.T("analyzer.sum_attach_it", "attach it")); }
            if (map.ContainsKey("log")) { actions.Add(Loc.T("analyzer.sum_write_log", "write a log line")); }
            if (map.ContainsKey("objectRpc") || map.ContainsKey("clientRpc")) { actions.Add(Loc.T("analyzer.sum_send_rpc", "send an RPC")); }

            // Conditions are read from the upgraded map, like the actions above.
            var conditions = new List<string>();
            if (Get("biomes").Length > 0) { conditions.Add(Loc.F("analyzer.sum_in_biomes", "in {0}", Get("biomes"))); }
            if (Get("night") == "true") { conditions.Add(Loc.T("analyzer.sum_at_night", "at night")); }
            if (Get("day") == "true") { conditions.Add(Loc.T("analyzer.sum_by_day", "by day")); }
            if (Get("chance").Length > 0) { conditions.Add(Loc.F("analyzer.sum_chance", "chance {0}", Get("chance"))); }
            if (map.ContainsKey("objects")) { conditions.Add(Loc.T("analyzer.sum_objects_nearby", "with objects nearby")); }
            if (Get("condition").Length > 0 || map.ContainsKey("filters") || map.ContainsKey("filter"))
            {
                conditions.Add(Loc.T("analyzer.sum_checks_pass", "if its checks pass"));
            }

            // Conditions go in brackets after the trigger sentence and actions after a colon. For
            // an unmatched trigger 'x' on Wolf with night on and one Boar spawn repeated once, the
            // English text is "When 'x' happens to Wolf (at night): spawn Boar x2."
            string head = when + (conditions.Count > 0 ? " (" + string.Join(", ", conditions) + ")" : "");
            return Loc.F("analyzer.sum_line", "{0}: {1}.", head,
                actions.Count > 0 ? string.Join(", ", actions) : Loc.T("analyzer.sum_nothing_happens", "nothing happens (no action)"));
        }

        // Comma-separated names, without quotes, wildcards or <x_y> values.
        private static IEnumerable<string> SplitNames(string s)
        {
            // '"Wolf", Boar*, <key_x>, ' yields only 'Wolf'; empty parts are dropped too.
            return (s ?? "").Split(',')
                .Select(x => x.Trim().Trim('"'))
                .Where(x => x.Length > 0 && !x.Contains("*") && !x.Contains("<"));
        }

        /// <summary>
        /// Triggers the analyzer accepts; damage and repair are absent, so from EWP 1.46 on they
        /// get the 'state' suggestion.
        /// </summary>
        private static readonly string[] RealTypes = {
            "create", "destroy", "state", "clientstate", "change", "say", "command",
            "poke", "globalkey", "key", "event", "time", "realtime", "config", "custom"
        };

        /// <summary>
        /// Replaceable check for object names in prefab, spawn and swap; DefaultPrefabKnown is the
        /// default.
        /// </summary>
        public static Func<string, bool> PrefabKnown = DefaultPrefabKnown;
        /// <summary>
        /// DataNames compares by exact case, as EWP does. GroupNames and KeysWritten compare
        /// without case, which matters for keys because read keys are lower-cased.
        /// </summary>
        public static HashSet<string> DataNames = new HashSet<string>(StringComparer.Ordinal);
        public static HashSet<string> GroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static HashSet<string> KeysWritten = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Supplies extra candidate names for NameFix; empty unless the caller replaces it.
        /// </summary>
        public static Func<IEnumerable<string>> NameSource = delegate { return Enumerable.Empty<string>(); };

        // Triggers and the EWP version that added them.
        private static readonly Dictionary<string, string> TriggerSince = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "realtime", "1.50" }, { "custom", "1.52" }, { "clientstate", "1.60" }, { "config", "1.63" }
        };

        // Default: value groups and generated names, then the game's
        // prefabs and types. Without a loaded game every name counts.
        private static bool DefaultPrefabKnown(string name)
        {
            // Value groups match without case, whether from the schema or from GroupNames.
            if (((IEnumerable<string>)EwpSchema.PrefabGroups).Contains(name, StringComparer.OrdinalIgnoreCase) || GroupNames.Contains(name))
            {
                return true;
            }
            // Names with these prefixes pass as generated names; the prefix test is
            // case-sensitive.
            if (name.StartsWith("material_") || name.StartsWith("itemtype_"))
            {
                return true;
            }
            // With no ZNetScene instance, every remaining name counts as known.
            if (ZNetScene.instance == null) { return true; }
            if (ZNetScene.instance.GetPrefab(name) != null) { return true; }
            // Last, a type of that full name in ZNetView's assembly; passing false makes GetType
            // return null instead of throwing.
            return typeof(ZNetView).Assembly.GetType(name, false) != null;
        }

        /// <summary>
        /// Trimmed and parsed with the invariant culture, so '0.5' parses and '0,5' does not; null
        /// text gives false.
        /// </summary>
        private static bool Num(string s, out float v)
        {
            return float.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }
}
