/*
 * Links scripts that send pokes to the poke scripts that receive them, comparing target prefabs
 * and parameter parts as wildcard patterns. PokersOf reads a script's poke entries into Poker
 * records through Make. Matches decides whether a Poker reaches a receiving prefab and parameter,
 * and AddLink records each result once per script. Build refreshes the Pokes and PokedBy lists of
 * every script report in place. PokedBy and Pokes answer the same question for a single prefab and
 * parameter, or for a single poke, and return new lists instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UIScriptingForEWP.Net;

namespace UIScriptingForEWP.Model
{
    /// <summary>The poke links between the scripts:
    ///   <list type="bullet">
    ///     <item><term>Poked by</term><description>every poke, of any trigger, that sends to what the script reacts to.
    ///       Both are wildcard patterns: every part of the receiving parameter has to match the poke's part at
    ///       the same place. A part the poke builds at run time (<c>&lt;par&gt;</c>, <c>&lt;varName&gt;</c>)
    ///       is beyond a static scan, so it matches then but as "maybe".</description></item>
    ///     <item><term>Pokes</term><description>the poke scripts that this script sends to.</description></item>
    ///   </list>.</summary>
    internal static class PokeLinks
    {
        /// <summary>
        /// One entry in a link list: the file and script at the other end, plus the display text
        /// with any maybe suffix.
        /// </summary>
        internal sealed class Link { public string File; public string Text; public ScriptReport Script; }

        /// <summary>
        /// One poke as a script sends it: its target prefab names and argument parts after
        /// splitting. Dynamic is set when any of them contains '&lt;'. File and Script are null
        /// when the poke does not come from a scanned script.
        /// </summary>
        internal sealed class Poker
        {
            public string File;
            public ScriptReport Script;
            public string[] Prefabs;
            public string[] Args;
            public bool Dynamic;
        }

        public static string Label(string file, ScriptReport s)
        {
            // The script number is shown one-based from the zero-based Index.
            return Loc.F("misc.poke_link_label", "{0} Script {1} (line {2})", file, s.Index + 1, s.Line);
        }

        private static void AddLink(List<Link> to, string file, ScriptReport s, string suffix)
        {
            // Links are unique per script object, so the first match wins and its maybe suffix
            // stays even if a later poke matches for certain.
            if (to.Any(l => l.Script == s)) return;
            to.Add(new Link { File = file, Script = s, Text = Label(file, s) + suffix });
        }

        public static void Build(IEnumerable<KeyValuePair<string, FileReport>> files)
        {
            // Flattens every file into (file name, script) pairs, so each script can be both a
            // sender and a receiver.
            var all = files.SelectMany(f => f.Value.Scripts.Select(s => new KeyValuePair<string, ScriptReport>(f.Key, s))).ToList();
            // Both link lists are cleared first, so calling Build again does not duplicate
            // entries.
            foreach (var kv in all) { kv.Value.Pokes.Clear(); kv.Value.PokedBy.Clear(); }
            var pokers = all.SelectMany(kv => PokersOf(kv.Key, kv.Value)).ToList();
            foreach (var kv in all.Where(kv => kv.Value.Type == "poke"))
                foreach (var p in pokers)
                {
                    // Each poke-type script is tested against every poker, including pokers from
                    // its own script, and a match is recorded in both directions.
                    if (!Matches(kv.Value.Prefab, kv.Value.Param, p, out bool maybe)) continue;
                    string tag = maybe ? " " + Loc.T("misc.poke_maybe_long", "(maybe: its values are worked out when it runs)") : "";
                    AddLink(p.Script.Pokes, kv.Key, kv.Value, tag);
                    AddLink(kv.Value.PokedBy, p.File, p.Script, tag);
                }
        }

        /// <summary>The scripts whose pokes reach this prefab + parameter.</summary>
        public static List<Link> PokedBy(string prefab, string param, IEnumerable<KeyValuePair<string, FileReport>> files)
        {
            var to = new List<Link>();
            foreach (var f in files)
                foreach (var s in f.Value.Scripts)
                    foreach (var p in PokersOf(f.Key, s))
                        if (Matches(prefab, param, p, out bool maybe))
                        {
                            string tag = maybe ? " " + Loc.T("misc.poke_maybe", "(maybe)") : "";
                            AddLink(to, f.Key, s, tag);
                        }
            return to;
        }

        /// <summary>The poke scripts that this script pokes.</summary>
        public static List<Link> Pokes(string ownPrefab, string pokePrefab, bool self, string parameter, string pars,
            IEnumerable<KeyValuePair<string, FileReport>> files)
        {
            // Builds a Poker from the given values with no file or script attached; it is only
            // used for matching.
            var p = Make(null, null, ownPrefab, pokePrefab, self, parameter, pars);
            var to = new List<Link>();
            foreach (var f in files)
                foreach (var s in f.Value.Scripts.Where(x => x.Type == "poke"))
                    if (Matches(s.Prefab, s.Param, p, out bool maybe))
                    {
                        string tag = maybe ? " " + Loc.T("misc.poke_maybe", "(maybe)") : "";
                        AddLink(to, f.Key, s, tag);
                    }
            return to;
        }

        private static IEnumerable<Poker> PokersOf(string file, ScriptReport s)
        {
            var map = s.Map;
            if (map == null) yield break;
            // The poke list holds maps with prefab, self, parameter and pars. Self is true only
            // for the text "true", in any case.
            if (map.TryGetValue("poke", out object poke))
                foreach (object e in EwpYaml.AsList(poke))
                {
                    var f = EwpYaml.AsMap(e);
                    string Get(string k) => f.TryGetValue(k, out object v) ? EwpYaml.AsText(v) : null;
                    yield return Make(file, s, s.Prefab, Get("prefab"), (Get("self") ?? "").Trim().Equals("true", StringComparison.OrdinalIgnoreCase), Get("parameter"), Get("pars"));
                }
            if (map.TryGetValue("pokes", out object pokes))
            {
                // In the pokes form every entry shares pokeParameter. A text entry targets the
                // part before its first comma: "Wolf, 5" targets Wolf.
                string par = map.TryGetValue("pokeParameter", out object pp) ? EwpYaml.AsText(pp) : null;
                foreach (object e in EwpYaml.AsList(pokes))
                    yield return Make(file, s, s.Prefab, e is string t ? t.Split(',')[0].Trim() : (EwpYaml.AsMap(e).TryGetValue("prefab", out object v) ? EwpYaml.AsText(v) : null), false, par, null);
            }
        }

        private static Poker Make(string file, ScriptReport s, string ownPrefab, string pokePrefab, bool self, string parameter, string pars)
        {
            var names = new List<string>();
            // Targets come from the poke's own prefab list; the sender's own prefab is added when
            // self is set or no target is given.
            if (!string.IsNullOrWhiteSpace(pokePrefab)) names.AddRange(Split(pokePrefab, ','));
            if (self || string.IsNullOrWhiteSpace(pokePrefab)) names.AddRange(Split(ownPrefab, ','));
            // A parameter text takes precedence over pars; the first is split on spaces, the
            // second on commas. Example: parameter "Wolf 3" gives ["Wolf", "3"].
            string[] args = parameter != null ? Split(parameter, ' ') : pars != null ? Split(pars, ',') : new string[0];
            return new Poker
            {
                File = file, Script = s, Prefabs = names.ToArray(), Args = args,
                Dynamic = args.Any(a => a.Contains("<")) || names.Any(n => n.Contains("<")),
            };
        }

        private static string[] Split(string s, char c)
        {
            // Trims spaces and surrounding quote characters and drops empty items: "'Wolf', Boar"
            // gives ["Wolf", "Boar"].
            return (s ?? "").Split(c).Select(x => x.Trim().Trim('"', '\'')).Where(x => x.Length > 0).ToArray();
        }

        /// <summary>Every part of the receiving parameter has to match the poke's part at the same place, so the
        ///   poke may send more parts than the receiving one reads.</summary>
        private static bool Matches(string recvPrefab, string recvParam, Poker p, out bool maybe)
        {
            // The maybe flag follows Dynamic for the whole poker, whichever part matched.
            maybe = p.Dynamic;
            string[] rp = Split(recvPrefab, ',');
            // An empty receiving prefab list accepts any target. Otherwise one receiving name must
            // be *, or meet a target that is *, contains '<', or matches it as a pattern in either
            // direction.
            if (rp.Length > 0 && !rp.Any(r => r == "*" || p.Prefabs.Any(n => n == "*" || n.Contains("<") || Wild(r, n) || Wild(n, r)))) return false;
            string[] recv = Split(recvParam, ' ');
            if (recv.Length == 0) return true;       // no parameter: any poke matches
            // Receiving parts are compared from the start, so a poke with fewer parts than the
            // receiver never matches.
            if (recv.Length > p.Args.Length) return false;
            for (int i = 0; i < recv.Length; i++)
                if (!p.Args[i].Contains("<") && !recv[i].Split(',').Any(w => Wild(w.Trim(), p.Args[i]))) return false;
            return true;
        }

        /// <summary>Glob match: <c>*</c> = any text, case-insensitive.</summary>
        private static bool Wild(string wild, string str)
        {
            if (wild == "*") return true;
            // Stars at both ends check containment, a leading star checks the end and a trailing
            // star checks the start. Example: "*olf" matches "Wolf".
            bool lead = wild.StartsWith("*"), trail = wild.EndsWith("*");
            string core = wild.Trim('*');
            if (lead && trail) return str.IndexOf(core, StringComparison.OrdinalIgnoreCase) >= 0;
            if (lead) return str.EndsWith(core, StringComparison.OrdinalIgnoreCase);
            if (trail) return str.StartsWith(core, StringComparison.OrdinalIgnoreCase);
            // A single inner star splits the pattern into a prefix and a suffix; with no star the
            // comparison is exact, ignoring case.
            int mid = wild.IndexOf('*');
            // The prefix and suffix may not overlap, so "ab*ba" needs at least "abba".
            if (mid > 0) return str.Length >= wild.Length - 1 && str.StartsWith(wild.Substring(0, mid), StringComparison.OrdinalIgnoreCase) && str.EndsWith(wild.Substring(mid + 1), StringComparison.OrdinalIgnoreCase);
            return string.Equals(wild, str, StringComparison.OrdinalIgnoreCase);
        }
    }
}
