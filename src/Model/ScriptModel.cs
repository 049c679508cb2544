/*
 * Holds one script for the builder: an id, a name, rule lines by key and an ordered list of
 * entries, each entry a kind with string values by key. Encode writes it all as base64 over UTF-8
 * tab-separated lines, and Decode reads that back. Clone relies on that round trip for a deep
 * copy. Get and Set treat an empty value as absent.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UIScriptingForEWP.Model
{
    // One entry of a script: its kind and its values by key.
    internal sealed class ScriptEntry
    {
        public string Kind;
        /// <summary>
        /// Values by key; Set never stores an empty value here.
        /// </summary>
        public Dictionary<string, string> V = new Dictionary<string, string>();

        /// <summary>
        /// A missing key or a stored null both read as an empty string.
        /// </summary>
        public string Get(string key) { string v; return V.TryGetValue(key, out v) ? (v ?? "") : ""; }

        /// <summary>
        /// Null or empty removes the key, so setting "" clears a value and no empty value ever gets
        /// stored.
        /// </summary>
        public void Set(string key, string value)
        {
            if (string.IsNullOrEmpty(value)) V.Remove(key);
            else V[key] = value;
        }
    }

    // The whole script as the builder sees it: its rule lines by key (@type and the
    // rest) and its entries in order.
    internal sealed class ScriptModel
    {
        /// <summary>
        /// The first 8 of the 32 hex digits of a new GUID in "N" format.
        /// </summary>
        public string Id = NewId();
        public string Name = "New script";
        public Dictionary<string, string> Rule = new Dictionary<string, string>();
        public List<ScriptEntry> Entries = new List<ScriptEntry>();

        public static string NewId() { return Guid.NewGuid().ToString("N").Substring(0, 8); }

        public string Get(string key) { string v; return Rule.TryGetValue(key, out v) ? (v ?? "") : ""; }

        public void Set(string key, string value)
        {
            if (string.IsNullOrEmpty(value)) Rule.Remove(key);
            else Rule[key] = value;
        }

        public string Trigger { get { return Get("@type").Trim().ToLowerInvariant(); } }
        public bool IsGlobal { get { return EwpSchema.IsGlobalTrigger(Trigger); } }

        /// <summary>
        /// The copy keeps the same Id; if decoding fails, a fresh model with a new Id is returned.
        /// </summary>
        public ScriptModel Clone() { return Decode(Encode()) ?? new ScriptModel(); }

        // one line per piece of the script, escaped so a value can't start a new one;
        // entries keep their order through their index
        public string Encode()
        {
            // Each line is kind, index, key and value separated by tabs; meta and rule lines use
            // index -1.
            StringBuilder sb = new StringBuilder();
            Line(sb, "meta", -1, "id", Id);
            Line(sb, "meta", -1, "name", Name);
            foreach (KeyValuePair<string, string> kv in Rule) Line(sb, "rule", -1, kv.Key, kv.Value);
            for (int e = 0; e < Entries.Count; e++)
            {
                // A header line with an empty key and value, so an entry with no values still
                // comes back from Decode.
                Line(sb, Entries[e].Kind, e, "", "");
                foreach (KeyValuePair<string, string> kv in Entries[e].V)
                    Line(sb, Entries[e].Kind, e, kv.Key, kv.Value);
            }
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// EscapeDataString turns tab and newline into %09 and %0A, so a value like "a\tb" is
        /// written as a%09b and can't break a field or a line.
        /// </summary>
        private static void Line(StringBuilder sb, string kind, int index, string key, string value)
        {
            sb.Append(Uri.EscapeDataString(kind)).Append('\t').Append(index).Append('\t')
              .Append(Uri.EscapeDataString(key ?? "")).Append('\t')
              .Append(Uri.EscapeDataString(value ?? "")).Append('\n');
        }

        /// <summary>
        /// Returns null on bad base64 or any other exception. Name starts empty, so text without a
        /// name line decodes to an empty name.
        /// </summary>
        public static ScriptModel Decode(string b64)
        {
            try
            {
                string text = Encoding.UTF8.GetString(System.Convert.FromBase64String(b64.Trim()));
                ScriptModel m = new ScriptModel();
                m.Name = "";
                SortedDictionary<int, ScriptEntry> entries = new SortedDictionary<int, ScriptEntry>();
                foreach (string raw in text.Split('\n'))
                {
                    if (raw.Length == 0) continue;
                    string[] p = raw.Split('\t');
                    // Lines without exactly four tab-separated fields are skipped.
                    if (p.Length != 4) continue;
                    string kind = Uri.UnescapeDataString(p[0]), key = Uri.UnescapeDataString(p[2]), val = Uri.UnescapeDataString(p[3]);
                    int index;
                    // An index that doesn't parse is read as 0.
                    int.TryParse(p[1], out index);
                    if (kind == "meta") { if (key == "id") m.Id = val; else if (key == "name") m.Name = val; continue; }
                    if (kind == "rule") { m.Rule[key] = val; continue; }
                    ScriptEntry e;
                    // Entries are grouped by index in a SortedDictionary, so they come back in
                    // index order. The first line seen for an index sets its Kind.
                    if (!entries.TryGetValue(index, out e)) { e = new ScriptEntry { Kind = kind }; entries[index] = e; }
                    // An empty key marks the header line, which only creates the entry.
                    if (key.Length > 0) e.V[key] = val;
                }
                foreach (KeyValuePair<int, ScriptEntry> kv in entries) m.Entries.Add(kv.Value);
                return m;
            }
            catch { return null; }
        }
    }
}
