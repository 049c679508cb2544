using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace UIScriptingForEWP.Model
{
    /// <summary>
    /// Every text the plugin shows, in the player's chosen language.
    ///
    /// One language file per language in lang/ under the config folder,
    /// copied there from the plugin's embedded resources. Settings holds the
    /// player's choice; 'Auto' asks the game's language setting. A missing,
    /// empty or broken file falls back to English.
    /// </summary>
    internal static class Loc
    {
        /// <summary>Every language the page is translated into.</summary>
        public static readonly string[] Languages =
            { "en", "fr", "es", "pt", "vi" };

        /// <summary>The language in use: Settings field, else the game's.</summary>
        public static string Current { get; private set; } = "en";

        /// <summary>The texts in the active language, key to text.</summary>
        private static Dictionary<string, string> s_text = new Dictionary<string, string>();

        /// <summary>Where the language files are kept.</summary>
        public static string Dir => Path.Combine(BepInEx.Paths.ConfigPath, "EWPForDummies", "lang");

        /// <summary>The text for an id in the active language, else the English one.</summary>
        public static string T(string id, string en)
        {
            string text;
            // An empty translation counts as missing, so a blank line in a language file shows
            // English, not nothing.
            if (id == null || !s_text.TryGetValue(id, out text) || text.Length <= 0) return en;
            return text;
        }

        /// <summary>
        /// <see cref="T"/> with its placeholders filled in; a translation with
        /// broken placeholders falls back to the English one.
        /// </summary>
        public static string F(string id, string en, params object[] args)
        {
            string text = T(id, en);
            try
            {
                // Placeholders are checked only when formatting. A translation with a bad or
                // out-of-range placeholder is tried again with the English text, and in the end
                // the raw English is returned.
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                try
                {
                    return string.Format(en, args);
                }
                catch (FormatException)
                {
                    return en;
                }
            }
        }

        /// <summary>A text that is looked up when it is shown.</summary>
        public static LocStr S(string id, string en)
        {
            return new LocStr(id, en);
        }

        /// <summary>
        /// Called with the 'Language' Settings field's value.
        /// Never throws: a missing or broken file falls back to English.
        /// </summary>
        public static void Init(string setting)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                foreach (string lang in Languages)
                    TopUp(lang); // a newer bundled file still reaches an existing install

                Current = (setting == null || setting.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                    ? FromGame()
                    : setting.Trim().ToLowerInvariant();
                // An unknown language code, from Settings or the game, falls back to English
                // instead of a missing file.
                if (!Languages.Contains(Current)) Current = "en";

                // Only the active language is loaded. A missing file gives an empty map, so T
                // falls back to English for every id.
                s_text = Read(Path.Combine(Dir, Current + ".cfg"));
                Plugin.Log.LogInfo($@"Language: {Current} ({s_text.Count} texts from {Current}.cfg).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Language files could not be read; using English. " + ex.Message);
                // Any failure above, including one from a single language's top-up, leaves English
                // in use.
                s_text = new Dictionary<string, string>();
                Current = "en";
            }
        }

        /// <summary>The language the game is using, from its saved language
        /// setting, else English.</summary>
        public static string FromGame()
        {
            string pref = "";
            // If the game setting cannot be read, the empty text matches nothing below and the
            // result is English.
            try { pref = PlayerPrefs.GetString("language", "English"); } catch { }
            pref = pref.ToLowerInvariant();
            // Prefix matching lets variants that start with a known language name map to that
            // language.
            if (pref.StartsWith("french")) return "fr";
            if (pref.StartsWith("spanish")) return "es";
            if (pref.StartsWith("portuguese")) return "pt";
            if (pref.StartsWith("vietnamese")) return "vi";
            return "en";
        }

        // ---------------------------------------------------------------
        // files
        // ---------------------------------------------------------------

        /// <summary>The text of a bundled language file, from the assembly's
        /// own embedded resources; null if there is none.</summary>
        private static string Embedded(string lang)
        {
            // Resource names carry a namespace prefix, so look for the name's end.
            var asm = Assembly.GetExecutingAssembly();
            string res = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(".lang." + lang + ".cfg", StringComparison.OrdinalIgnoreCase));
            if (res == null) return null;
            using (Stream s = asm.GetManifestResourceStream(res))
            using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
        }

        /// <summary>Copy the bundled file for one language into lang/ if the
        /// player does not have it, else APPEND any key the bundled file has
        /// that the player's file lacks, so their own changes stay.</summary>
        private static void TopUp(string lang)
        {
            string bundled = Embedded(lang);
            if (bundled == null) return; // no bundled file for this language
            string dest = Path.Combine(Dir, lang + ".cfg");
            if (!File.Exists(dest))
            {
                // UTF-8 is written without a byte order mark.
                File.WriteAllText(dest, bundled, new UTF8Encoding(false));
                return;
            }

            // Only keys are compared, so a translation the player edited is never overwritten.
            var existing = Read(dest); // comments and section order are left alone
            var missing = new StringBuilder();
            foreach (var e in Entries(bundled))
                if (!existing.ContainsKey(e.Id))
                {
                    // Entries always builds its ids as section + "." + key, so the first dot
                    // splits the id back into section and key.
                    string id = e.Id.Substring(0, e.Id.IndexOf('.'));
                    string key = e.Id.Substring(e.Id.IndexOf('.') + 1);
                    // Each missing key gets its own section header, so the appended line lands in
                    // the right section when the file is read back.
                    missing.Append("\n[").Append(id).Append("]\n# NEW in ")
                           .Append("0.2.0").Append('\n');
                    foreach (string c in e.Comments) missing.Append(c).Append('\n');
                    missing.Append(key).Append(" = ").Append(e.Raw).Append('\n');
                }

            if (missing.Length > 0)
                File.AppendAllText(dest, missing.ToString(), new UTF8Encoding(false));
        }

        /// <summary>File text to key to text ('# comments', '[section]',
        /// 'id = value'); a written '\n' becomes a line break.</summary>
        public static Dictionary<string, string> Read(string path)
        {
            var map = new Dictionary<string, string>();
            if (!File.Exists(path)) return map;
            foreach (Entry e in Entries(File.ReadAllText(path, Encoding.UTF8)))
                map[e.Id] = e.Raw.Replace("\\n", "\n");
            return map;
        }

        /// <summary>File text to entries: '# comments', '[section]', 'id = value'.</summary>
        private static IEnumerable<Entry> Entries(string text)
        {
            string sec = "";
            var comments = new List<string>();
            foreach (string line in text.Replace("\r", "").Split('\n'))
            {
                string t = line.Trim();
                // A blank line drops the comments gathered so far, so only comments directly above
                // an entry belong to it.
                if (t.Length == 0) { comments.Clear(); continue; }
                if (t.StartsWith("#")) { comments.Add(t); continue; }
                if (t.StartsWith("[") && t.EndsWith("]"))
                {
                    sec = t.Substring(1, t.Length - 2).Trim();
                    comments.Clear();
                    continue;
                }
                int eq = t.IndexOf('=');
                // A line without '=', with an empty key, or before any section is skipped.
                if (eq <= 0 || sec.Length == 0) { comments.Clear(); continue; }
                yield return new Entry { Id = sec + "." + t.Substring(0, eq).Trim(),
                                         Raw = t.Substring(eq + 1).Trim(),
                                         Comments = new List<string>(comments) };
                comments.Clear();
            }
        }

        private sealed class Entry
        {
            public string Id;
            public string Raw;
            public List<string> Comments = new List<string>();
        }
    }
}
