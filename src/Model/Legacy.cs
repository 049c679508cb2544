using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UIScriptingForEWP.Model
{
    /// <summary>
    /// Recognises the older ways of writing a script and explains them. It
    /// rewrites the few that can be changed safely, and it turns a script
    /// written the OLD way into the NEW way.
    /// </summary>
    internal static class Legacy
    {
        /// <summary>Every migration this page knows about, in the order the page lists it.</summary>
        public static readonly List<Rule> Table = new List<Rule>
        {
            new Rule("amount", Loc.S("legacy.amount.old", "The poke count token <amount>"), Loc.S("legacy.amount.now", "Today it is <pokecount>; '<amount>' is left as plain text."), "1.61", true),
            new Rule("damagetype", new LocStr(null, "'type: damage' / 'type: repair'"), Loc.S("legacy.damagetype.now", "They are not triggers any more: today this script runs on 'create'. The fix is 'type: state, damage' / 'type: state, repair'."), "1.46", true),
            new Rule("commandtype", new LocStr(null, "'type: command'"), Loc.S("legacy.commandtype.now", "'type: say' with 'admin: true'"), null, false),
            new Rule("objectsline", Loc.S("legacy.objectsline.old", "nearby objects as one line '- id, distance, filter, weight, height'"), Loc.S("legacy.objectsline.now", "a list of settings (prefab, maxDistance, filter, weight, maxHeight)"), null, false),
            new Rule("pokes", Loc.S("legacy.pokes.old", "'pokes:' one-line list with pokeLimit / pokeParameter / pokeDelay"), Loc.S("legacy.pokes.now", "'poke:' entries (note: not the same thing: old 'pokes' are one shared search and are not counted by <pokecount>)"), null, false),
            new Rule("spawnsline", Loc.S("legacy.spawnsline.old", "spawns / swaps as short one-line text ('id, x,z,y, rot, data, delay')"), Loc.S("legacy.spawnsline.now", "'spawn:' / 'swap:' lists with prefab, pos, rot, data and delay"), null, false),
            new Rule("spawnDelay", Loc.S("legacy.spawndelay.old", "'spawnDelay' / rule-level 'delay'"), Loc.S("legacy.spawndelay.now", "'delay' on each spawn and swap"), null, false),
            new Rule("pokeparameter", Loc.S("legacy.pokeparameter.old", "poke 'parameter' (space-separated, math allowed)"), Loc.S("legacy.pokeparameter.now", "'pars' (comma list, no math: not the same, so keep 'parameter' if it works)"), null, false),
            new Rule("objectdata", Loc.S("legacy.objectdata.old", "nearby-object 'data' as a filter"), new LocStr(null, "'filter'"), null, false)
        };

        /// <summary>The rule with that id.</summary>
        public static Rule Get(string id)
        {
            // First throws when no rule has this id, so callers must pass an id that appears in
            // Table.
            return Table.First(r => r.Id == id);
        }

        // ---------------------------------------------------------------
        // DETECTION
        // ---------------------------------------------------------------

        /// <summary>The rules that show up in this script, in the order they are found.</summary>
        public static List<Rule> Detect(Dictionary<string, object> map)
        {
            var found = new List<Rule>();
            // Each rule is recorded once, in the order it is first found, however many of the
            // checks below report it.
            Action<string> add = id =>
            {
                var r = Get(id);
                if (!found.Contains(r)) found.Add(r);
            };

            // 1) <amount> is used anywhere (spawn data, pokes, argument text).
            if (AnyString(map, s => BareAmount.IsMatch(s)))
                add("amount");

            // 2) the damage/repair trigger forms and the old command type.
            string type = TypeName(map);
            if (type == "damage" || type == "repair")
                add("damagetype");
            if (type == "command")
                add("commandtype");

            // 3) old-style 'objects' one-liner and 'data' used as a filter.
            foreach (string listKey in new[] { "objects", "bannedObjects" })
            {
                object v;
                if (!map.TryGetValue(listKey, out v)) continue;
                // A plain string, alone or as an entry in the list, is the old one-line form. A
                // mapping entry is the new form.
                if (v is string || EwpYaml.AsList(v).Any(x => x is string))
                    add("objectsline");
                if (EwpYaml.AsList(v).Any(x =>
                    {
                        object data;
                        return EwpYaml.AsMap(x).TryGetValue("data", out data) && data is string;
                    }))
                    add("objectdata");
            }
            // 4) old-style 'pokes' and its settings.
            if (map.ContainsKey("pokes") || map.ContainsKey("pokeLimit")
                || map.ContainsKey("pokeParameter") || map.ContainsKey("pokeDelay"))
                add("pokes");
            // 5) 'spawns:' / 'swaps:' one-liners.
            if ((map.ContainsKey("spawns")) || (map.ContainsKey("swaps"))
                || (map.ContainsKey("spawn") && map["spawn"] is string)
                || (map.ContainsKey("swap") && map["swap"] is string))
                add("spawnsline");
            // 6) settings written with the old 'Delay' words (spawnDelay,
            //    delay at top level).
            if (map.ContainsKey("spawnDelay") || map.ContainsKey("delay"))
                add("spawnDelay");

            // 7) poke parameters joined by spaces still read today, so leaving
            //    them is not an error and the rule is only a warning.
            object pokeRaw;
            if (map.TryGetValue("poke", out pokeRaw))
            {
                bool stillWorks = EwpYaml.AsList(pokeRaw).Any(x => EwpYaml.AsMap(x).ContainsKey("parameter"));
                if (stillWorks)
                    add("pokeparameter");
            }
            // If nothing old is found, the list is empty rather than null.
            return found;
        }

        // ---------------------------------------------------------------
        // VERSIONS
        // ---------------------------------------------------------------

        /// <summary>Whether a version is older than another; false for an unknown version.</summary>
        public static bool Older(string ver, string than)
        {
            // With an empty or null server version, nothing counts as older, so the version checks
            // in CanFix let a fix through.
            if (string.IsNullOrEmpty(ver)) return false;
            try
            {
                // Any failure while building a Version counts as "not older" rather than an error.
                return Norm(ver) < Norm(than);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>A version text as four numbers; the leading digits of each part, missing parts 0.</summary>
        public static Version Norm(string v)
        {
            List<int> parts = (v ?? "").Trim().Split('.')
                .Select(x =>
                {
                    int n;
                    return int.TryParse(new string(x.TakeWhile(char.IsDigit).ToArray()), out n) ? n : 0;
                })
                .ToList();
            while (parts.Count < 4) parts.Add(0);
            return new Version(parts[0], parts[1], parts[2], parts[3]);
        }

        // ---------------------------------------------------------------
        // FIXING
        // ---------------------------------------------------------------

        /// <summary>
        /// Whether the page may rewrite this rule in this script for a server
        /// running the given EWP version; if not, why.
        /// </summary>
        public static bool CanFix(Rule r, Dictionary<string, object> map, string text,
                                   string serverEwp, out string why)
        {
            why = null;
            if (!r.Fix)
            {
                why = Loc.T("legacy.why_still_works", "still works, nothing to change");
                return false;
            }
            // The version checks come first, so the player learns about a server too old for the
            // fix before any problem in the script itself.
            if (r.Id == "amount")
            {
                if (Older(serverEwp, "1.48"))
                {
                    why = Loc.T("legacy.why_no_amount_token", "this server's EWP has neither <amount> nor <pokecount>");
                    return false;
                }
                if (Older(serverEwp, "1.61"))
                {
                    why = Loc.F("legacy.why_amount_still_works", "<amount> still works on this server's EWP {0}", serverEwp);
                    return false;
                }
                object pokeRaw;
                List<object> pokes = map.TryGetValue("poke", out pokeRaw)
                    ? EwpYaml.AsList(pokeRaw).ToList()
                    : new List<object>();
                // The old 'pokes:' are one shared search that <pokecount> does not count, so
                // swapping the token would change what the script counts.
                if (map.ContainsKey("pokes"))
                {
                    why = Loc.T("legacy.why_old_pokes", "the script also uses old-style 'pokes:', which <pokecount> does not count");
                    return false;
                }
                // <pokecount> adds up every poke. It gives the same number as <amount> only when
                // there is exactly one poke.
                if (pokes.Count != 1)
                {
                    why = pokes.Count == 0
                        ? Loc.T("legacy.why_no_poke", "the script has no 'poke:' entry to count")
                        : Loc.T("legacy.why_several_pokes", "with several pokes <pokecount> adds them all up, which <amount> never did");
                    return false;
                }
                var poke = EwpYaml.AsMap(pokes[0]);
                if (!poke.ContainsKey("prefab"))
                {
                    why = Loc.T("legacy.why_poke_no_prefab", "the poke has no 'prefab'");
                    return false;
                }
                if (poke.ContainsKey("repeat"))
                {
                    why = Loc.T("legacy.why_poke_repeats", "the poke repeats, and <pokecount> adds every repeat up");
                    return false;
                }
                // A null text skips this check. Otherwise the exact, case-sensitive token must
                // appear, because ApplyFixes replaces only that spelling.
                if (text != null && text.IndexOf("<amount>", StringComparison.Ordinal) < 0)
                {
                    why = Loc.T("legacy.why_not_exact", "the token is not written exactly as <amount>");
                    return false;
                }
                return true;
            }
            if (r.Id == "damagetype")
            {
                if (Older(serverEwp, "1.46"))
                {
                    why = Loc.F("legacy.why_damage_still_triggers", "'damage' / 'repair' are still real triggers on this server's EWP {0}", serverEwp);
                    return false;
                }
                if (map.ContainsKey("types"))
                {
                    why = Loc.T("legacy.why_types_wins", "the script also has 'types:', which wins over 'type:'");
                    return false;
                }
                object typeRaw;
                string typeText = map.TryGetValue("type", out typeRaw) ? EwpYaml.AsText(typeRaw) : "";
                // Something like 'damage, x' would gain a 'state, ' prefix and then read
                // differently, so only a single word is fixed.
                if (typeText.IndexOf(',') >= 0)
                {
                    why = Loc.T("legacy.why_type_extra_words", "the type has extra words after the comma ('state, damage, x' would read differently)");
                    return false;
                }
                // Exactly one matching line is required, so the rewrite touches one known line and
                // nothing else.
                if (text != null && DamageTypeLine.Matches(text).Count != 1)
                {
                    why = Loc.T("legacy.why_type_not_one_line", "the 'type:' line is not written as one plain line");
                    return false;
                }
                return true;
            }
            why = Loc.T("legacy.why_no_fix", "no fix for this");
            return false;
        }

        /// <summary>The rules on this script the page really can change, in order.</summary>
        public static List<Rule> Fixable(List<Rule> found, Dictionary<string, object> map,
                                          string text, string serverEwp)
        {
            // The reason from CanFix is not needed here; only the yes or no decides.
            return found.Where(r => CanFix(r, map, text, serverEwp, out _)).ToList();
        }

        // ---------------------------------------------------------------
        // CHANGING THE TEXT (pure, works on the text the editor holds)
        // ---------------------------------------------------------------

        /// <summary>
        /// Apply the fixable rules to a script's text and return the new text,
        /// or null if a rule changed nothing. Comments, key order and the way
        /// the rest of the key is written are left as they are. Only the exact
        /// words each rule names are replaced.
        /// </summary>
        public static string ApplyFixes(string text, IEnumerable<Rule> fixes)
        {
            // A null text is treated as empty.
            string t = text ?? "";
            foreach (Rule r in fixes)
            {
                string before = t;
                if (r.Id == "amount")
                    // Only the bare token, never '<amount=...>'.
                    t = t.Replace("<amount>", "<pokecount>");
                else if (r.Id == "damagetype")
                    t = DamageTypeLine.Replace(t, m => m.Groups["pre"].Value + m.Groups["q"].Value + "state, "
                        + m.Groups["t"].Value + m.Groups["q"].Value + m.Groups["post"].Value);
                // One rule that changes nothing makes the whole result null, even if earlier rules
                // did change the text. The caller then saves nothing.
                if (t == before)
                    return null; // changed nothing: never save the same text again
            }
            return t;
        }

        // ---------------------------------------------------------------
        // OLD WAY TO NEW WAY
        // ---------------------------------------------------------------

        /// <summary>
        /// Return the script written the NEW way, leaving every setting's VALUE
        /// exactly as it was. Only the shape changes:
        ///   - the top-level 'name' is dropped
        ///   - 'spawns:' / 'swaps:' become 'spawn:' / 'swap:', each one
        ///     line becoming {prefab, pos, rot, snap, delay, ...}
        ///   - 'objects:' / 'bannedObjects:' lines become
        ///     {prefab, minDistance/maxDistance, filter, weight,
        ///     minHeight/maxHeight, condition}
        ///   - a rule's 'delay' is copied onto every spawn/swap that does not
        ///     already have a 'delay' of its own
        ///   - mappings already written the new way are passed through unchanged
        /// </summary>
        public static Dictionary<string, object> Upgrade(Dictionary<string, object> src)
        {
            // Working on a copy leaves the caller's map untouched. The cast requires the source to
            // be a mapping.
            var m = (Dictionary<string, object>)DeepCopy(src);

            m.Remove("name");
            // A missing or non-numeric value counts as 0, and the larger value wins. For example,
            // delay 2 and spawnDelay 3 give 3.
            float ruleDelay = Math.Max(F(m, "delay"), F(m, "spawnDelay"));
            // This is tracked apart from the value, so an explicit delay of 0 is still copied onto
            // every spawn and swap.
            bool hadRuleDelay = m.ContainsKey("delay") || m.ContainsKey("spawnDelay");
            m.Remove("delay"); m.Remove("spawnDelay");

            foreach (var pair in new[] { (single: "spawn", plural: "spawns"),
                                         (single: "swap",  plural: "swaps") })
            {
                // A script may give the single or the plural form, as a list
                // or as one line of text; the single form wins.
                var lines = new List<object>();
                object raw;
                if (m.TryGetValue(pair.single, out raw))
                    lines.AddRange(raw is string one ? (IEnumerable<object>)new[] { one } : EwpYaml.AsList(raw));
                else if (m.TryGetValue(pair.plural, out raw))
                    lines.AddRange(raw is string many ? (IEnumerable<object>)new[] { many } : EwpYaml.AsList(raw));
                // The plural key is always removed, even when the single form was the one used, so
                // the two forms never both remain.
                m.Remove(pair.plural);
                // With neither form present, no empty 'spawn:' or 'swap:' key is added.
                if (lines.Count == 0) continue;

                var converted = new List<object>();
                foreach (object x in lines)
                {
                    var many = x as string != null ? SpawnFromLine((string)x) : EwpYaml.AsMap(x);
                    if (hadRuleDelay && !many.ContainsKey("delay"))
                        many["delay"] = ruleDelay.ToString(CultureInfo.InvariantCulture);
                    converted.Add(many);
                }
                m[pair.single] = converted;
            }

            foreach (string listKey in new[] { "objects", "bannedObjects" })
            {
                object raw;
                if (!m.TryGetValue(listKey, out raw)) continue;
                // 'objects' accepts the old one-line text or a mapping per entry.
                m[listKey] = (raw is string one ? new[] { one } : EwpYaml.AsList(raw)).Select<object, object>(ObjectToFields).ToList();
            }
            object pokeRaw;
            if (m.TryGetValue("poke", out pokeRaw))
                m["poke"] = EwpYaml.AsList(pokeRaw).Select<object, object>(x => EwpYaml.AsMap(x)).ToList();
            return m;
        }

        // A 'nearby objects' entry as the old one-liner ('prefab, distance,
        // filter, weight, height, condition', written as one string) or
        // already a mapping, into the named fields. A 'data' key from that old
        // format becomes the filter, unless a filter is already given.
        private static Dictionary<string, object> ObjectToFields(object x)
        {
            var r = x as string != null ? ObjectFromLine((string)x) : EwpYaml.AsMap(x);
            object data;
            // 'data' becomes the filter only when it is text and no kind of filter is already
            // given. Otherwise both keys stay as written.
            if (r.TryGetValue("data", out data) && data is string
                && !r.ContainsKey("filter") && !r.ContainsKey("filters")
                && !r.ContainsKey("bannedFilter") && !r.ContainsKey("bannedFilters"))
            {
                r["filter"] = data;
                r.Remove("data");
            }
            return r;
        }

        /// <summary>
        /// One old-format nearby-objects entry as named fields, e.g.
        /// 'Raven, 0; 5, sleeping' -> {prefab: Raven, minDistance: 0,
        /// maxDistance: 5, filter: sleeping}. A distance that is not a range
        /// sets only the max.
        /// </summary>
        public static Dictionary<string, object> ObjectFromLine(string line)
        {
            // Empty fields are dropped before positions are read, so 'Raven,,sleeping' reads
            // 'sleeping' as the distance.
            var f = Split(line);
            var r = new Dictionary<string, object> { ["prefab"] = f.Count > 0 ? f[0] : "" };
            if (f.Count > 1) Range(f[1], r, "minDistance", "maxDistance");
            if (f.Count > 2 && f[2].Length > 0) r["filter"] = f[2];
            if (f.Count > 3 && f[3].Length > 0) r["weight"] = f[3];
            if (f.Count > 4) Range(f[4], r, "minHeight", "maxHeight");
            if (f.Count > 5 && f[5].Length > 0) r["condition"] = f[5];
            return r;
        }

        // 'x' or 'x;y' into the max key alone, or a min and a max when the
        // two values differ.
        private static void Range(string s, Dictionary<string, object> r, string minKey, string maxKey)
        {
            if (string.IsNullOrEmpty(s)) return;
            string[] two = s.Split(';');
            // For example, "0;5" gives min 0 and max 5, "5;5" gives max 5 alone, and "3" gives max
            // 3. The two sides are compared before trimming.
            if (two.Length > 1 && two[0] != two[1])
            {
                r[minKey] = two[0].Trim();
                r[maxKey] = two[1].Trim();
            }
            else r[maxKey] = two[two.Length - 1].Trim();
        }

        /// <summary>
        /// One old-format spawn line as named settings, e.g.
        /// 'Wood, 6.8, 54.6, 0, true, 3' -> {prefab, pos, triggerRules, delay}.
        ///   three numbers -> the position; a second group of three is the
        ///                    rotation
        ///   a, b, snap    -> the position 'a,b,0' with 'snap': true
        ///   other number  -> the delay
        ///   true, false   -> triggerRules
        ///   anything else -> data
        /// </summary>
        public static Dictionary<string, object> SpawnFromLine(string line)
        {
            var f = Split(line);
            var r = new Dictionary<string, object> { ["prefab"] = f.Count > 0 ? f[0] : "" };
            bool hasPos = false;
            for (int i = 1; i < f.Count; i++)
            {
                string t = f[i];
                if (t.Equals("true", StringComparison.OrdinalIgnoreCase) || t.Equals("false", StringComparison.OrdinalIgnoreCase))
                    r["triggerRules"] = t;
                else if (IsNum(t))
                {
                    // Fewer than three values remain from here on, so this number cannot start a
                    // position and is taken as the delay.
                    if (f.Count <= i + 2) r["delay"] = t; // the lone delay number
                    else if (IsNum(f[i + 1]))
                    {
                        // Once pos is taken the next three numbers are a
                        // rotation, not another position
                        string joined = t + "," + f[i + 1] + "," + f[i + 2];
                        // Once a position is set, the next group of three numbers is the rotation.
                        // A later triple overwrites an earlier rotation.
                        if (hasPos) r["rot"] = joined;
                        else
                        {
                            // A third value of 'snap' marks a snapped position.
                            if (f[i + 2] == "snap") { r["snap"] = "true"; joined = t + "," + f[i + 1] + ",0"; }
                            r["pos"] = joined;
                            hasPos = true;
                        }
                        // This skips the two values just used, on top of the loop's own step.
                        i += 2;
                    }
                    else r["delay"] = t; // the lone delay number
                }
                else r["data"] = t; // the data variant
            }
            return r;
        }

        // ---------------------------------------------------------------
        // plain helpers
        // ---------------------------------------------------------------

        // A comma list, trimmed, without empty entries.
        private static List<string> Split(string line)
        {
            // A null line gives an empty list, so the prefab falls back to "".
            return (line ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        private static bool IsNum(string s)
        {
            float n;
            // The invariant culture means "1,5" is never read as one number; here the comma
            // already splits the fields.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n);
        }

        // A number setting, 0 if missing or not a number.
        private static float F(Dictionary<string, object> m, string k)
        {
            object raw;
            float n;
            if (!m.TryGetValue(k, out raw)
                || !float.TryParse(EwpYaml.AsText(raw), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                return 0f;
            return n;
        }

        // The first word of 'type:', lower case.
        private static string TypeName(Dictionary<string, object> map)
        {
            object raw;
            string t = map.TryGetValue("type", out raw) ? EwpYaml.AsText(raw) : "";
            int comma = t.IndexOf(',');
            // For example, "State, Damage" gives "state". An empty or missing type gives "".
            return (comma >= 0 ? t.Substring(0, comma) : t).Trim().ToLowerInvariant();
        }

        private static readonly Regex BareAmount =
            new Regex(@"<amount>", RegexOptions.IgnoreCase);
        // A plain 'type: damage' / 'type: repair' line, with an optional
        // quote and comment.
        private static readonly Regex DamageTypeLine = new Regex(
            @"^(?<pre>[ \t]*(?:-[ \t]+)?type:[ \t]*)(?<q>[""']?)(?<t>damage|repair)\k<q>(?<post>[ \t]*(?:#.*)?)$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        // Whether any string at any depth satisfies the predicate
        private static bool AnyString(object o, Func<string, bool> pred)
        {
            var s = o as string;
            if (s != null) return pred(s);
            var d = o as IDictionary;
            if (d != null)
            {
                // Only values are searched, never keys. Any non-string leaf, such as a number,
                // never matches.
                foreach (DictionaryEntry e in d) if (AnyString(e.Value, pred)) return true;
                return false;
            }
            var l = o as IList;
            if (l != null) foreach (object x in l) if (AnyString(x, pred)) return true;
            return false;
        }

        // A copy of the tree with every string passed through f; mappings
        // become Dictionary<string, object>, lists List<object>.
        private static object MapStrings(object o, Func<string, string> f)
        {
            var s = o as string;
            if (s != null) return f(s);
            var d = o as IDictionary;
            if (d != null)
            {
                var copy = new Dictionary<string, object>();
                // Keys become strings, so a mapping with non-string keys still copies into
                // Dictionary<string, object>.
                foreach (DictionaryEntry e in d) copy[Convert.ToString(e.Key)] = MapStrings(e.Value, f);
                return copy;
            }
            var l = o as IList;
            if (l != null) return l.Cast<object>().Select(x => MapStrings(x, f)).ToList();
            return o;
        }

        private static object DeepCopy(object o)
        {
            return MapStrings(o, s => s);
        }

        /// <summary>One older way of writing a script and what replaced it.</summary>
        internal sealed class Rule
        {
            public string Id;
            public string Since;
            public LocStr Old;
            public LocStr Now;

            /// <summary>Whether the page may rewrite it (see <see cref="CanFix"/>).</summary>
            public bool Fix;

            public Rule(string id, LocStr old, LocStr now, string since, bool fix = false)
            {
                Id = id;
                Old = old;
                Now = now;
                Since = since;
                Fix = fix;
            }

            public string Text
            {
                get
                {
                    // A rule that cannot be fixed still reads with the same meaning, so its text
                    // says nothing needs to change.
                    if (!Fix) return Loc.F("legacy.text_older", "Older way of writing: {0}. EWP {1} still reads it with the same meaning, so nothing needs to change (newer scripts write {2}).", Old, Plugin.TargetEwp, Now);
                    if (Since == null) return Loc.F("legacy.text_fix", "{0} no longer works. {1}", Old, Now);
                    return Loc.F("legacy.text_fix_since", "{0} no longer works (since EWP {1}). {2}", Old, Since, Now);
                }
            }
        }
    }
}
