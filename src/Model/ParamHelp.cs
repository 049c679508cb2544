/*
 * Finds the parameter tokens written in a script's fields and explains them against the script's
 * trigger type and parameter text. Find scans text with one regular expression and returns
 * ParToken records. MaxIndex and Slot describe how many parts a trigger type gives and what each
 * part means. Now, Example and ExampleArgs pick a value to show for each part. Explain builds one
 * hover sentence for a token, and Check turns every token in a script map into warning notes. All
 * methods are static and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UIScriptingForEWP.Net;

namespace UIScriptingForEWP.Model
{
    /// <summary>The <c>parN</c> / <c>restN</c> tokens in the fields of a script.</summary>
    internal static class ParamHelp
    {
        /// <summary>
        /// Colours handed out by ColorOf, which cycles through them by index, so par10 reuses the
        /// first entry.
        /// </summary>
        public static readonly string[] Palette = new[]
        {
            "#6fbff0", "#8fdc7a", "#f2a94e", "#d996ee", "#f28282", "#e8dc68", "#62d9c6", "#a9b4ff",
            "#ff9fcb", "#c9a27a",
        };

        /// <summary>
        /// Returned by MaxIndex for triggers whose part count is open-ended; ExampleArgs checks for
        /// it to decide how many parts to show.
        /// </summary>
        public const int Unlimited = int.MaxValue;

        /// <summary>
        /// Group 1 is par or rest, group 2 an optional underscore, group 3 the digits, and group 4
        /// an optional =default up to the next angle bracket. The digits may be empty, so
        /// "&lt;par&gt;", "&lt;par_&gt;" and "&lt;rest&gt;" also match here and Find sorts them
        /// out.
        /// </summary>
        private static readonly Regex Rx = new Regex(@"<(par|rest)(_?)(\d*)(=[^<>]*)?>", RegexOptions.Compiled);

        /// <summary><c>&lt;pokecount=...&gt;</c> without a part suffix.</summary>
        private static readonly Regex PokeCountBare = new Regex(@"<pokecount(=[^<>]*)?>", RegexOptions.Compiled);

        /// <summary>The colour of <c>par{i}</c> in the panel (a negative index is
        ///   <see cref="WholeColor"/>).</summary>
        public static string ColorOf(int index)
        {
            // Example: index 12 gives 12 % 10 = 2, the third palette colour; -1 gives WholeColor.
            return index >= 0 ? Palette[index % Palette.Length] : WholeColor;
        }

        /// <summary>The colour of <c>&lt;par&gt;</c>, the whole parameter.</summary>
        public const string WholeColor = "#efe4d0";

        /// <summary>
        /// Returns the tokens in text order with their start, length and raw text, so callers can
        /// mark them in place. Null or empty text gives an empty list.
        /// </summary>
        public static List<ParToken> Find(string text)
        {
            var found = new List<ParToken>();
            if (string.IsNullOrEmpty(text)) return found;
            foreach (Match m in Rx.Matches(text))
            {
                string which = m.Groups[1].Value;
                string sep = m.Groups[2].Value;
                string num = m.Groups[3].Value;
                // Group 4 includes the '=', so Substring(1) drops it. "<par=>" therefore gives an
                // empty default rather than null, while a token with no '=' gives null.
                string def = m.Groups[4].Success && m.Groups[4].Length > 0 ? m.Groups[4].Value.Substring(1) : null;
                var t = new ParToken { Start = m.Index, Length = m.Length, Raw = m.Value, Default = def };

                if (which == "par")
                {
                    // A bare <par> stands for the whole parameter; its Index stays at ParToken's
                    // default.
                    if (num.Length == 0)
                    {
                        if (sep.Length > 0) continue; // "<par_>" is not a token
                        t.Name = "par";
                    }
                    else
                    {
                        // Only the first six digits are parsed, so a long run of digits cannot
                        // overflow int. Example: "<par_3>" gives Index 3 and Name par3.
                        t.Index = int.Parse(num.Length > 6 ? num.Substring(0, 6) : num);
                        t.Name = "par" + t.Index;
                        // Without the underscore only a single digit counts: "<par3>" is
                        // supported, while "<par12>" and "<par03>" are flagged but still returned.
                        if (sep.Length == 0 && (t.Index > 9 || num.Length > 1)) t.Unsupported = true; // "<par12>" is literal
                    }
                }
                else // rest
                {
                    // A "<rest>" or "<rest_>" with no number is dropped entirely.
                    if (num.Length == 0) continue;
                    t.Rest = true;
                    t.Index = int.Parse(num.Length > 6 ? num.Substring(0, 6) : num);
                    t.Name = "rest" + t.Index;
                    // Rest tokens need the underscore form: "<rest2>" is flagged, "<rest_2>" is
                    // not.
                    if (sep.Length == 0) t.Unsupported = true;
                }
                found.Add(t);
            }
            return found;
        }

        /// <summary>
        /// Returns the first space-separated word of the parameter, lower-cased. Null or blank
        /// gives an empty string, which MaxIndex and Slot treat like minute.
        /// </summary>
        private static string Unit(string param)
        {
            string[] w = (param ?? "").Trim().Split(' ');
            return w[0].ToLowerInvariant();
        }

        /// <summary>The number of parameters of the trigger: <c>-1</c> is none, <see cref="Unlimited"/> is many,
        ///   <c>0..4</c> is the index of the last one.</summary>
        public static int MaxIndex(string type, string param)
        {
            switch ((type ?? "").Trim().ToLowerInvariant())
            {
                case "say": case "command": case "poke": case "custom": return Unlimited;

                case "state": return 4;
                case "clientstate": return 2;

                case "change": return 2;

                case "event": case "globalkey": return 0;

                case "key": return 1;

                case "config": return 3;

                // The part count depends on the unit word. Day, tick or second give par0..par1
                // (unit, value), and hour gives par0..par2 (unit, hour, day). Any other word,
                // including an empty one, counts as minute with par0..par3 (unit, minute, hour,
                // day). This is the same order Slot describes.
                case "time": case "realtime":
                {
                    switch (Unit(param))
                    {
                        case "day": case "tick": case "second": return 1;
                        case "hour": return 2;
                        default: return 3;   // "minute"
                    }
                }

                default: return -1; // no parameters
            }
        }

        /// <summary>
        /// The 11..13 check comes first, so 11, 12 and 13 get "th" instead of "st", "nd" and "rd".
        /// Traced: 21 gives 21st, 102 gives 102nd, 112 gives 112th.
        /// </summary>
        public static string Ord(int n)
        {
            if (n % 100 >= 11 && n % 100 <= 13) return Loc.F("paramhelp.ord_th", "{0}th", n);
            return (n % 10) switch { 1 => Loc.F("paramhelp.ord_st", "{0}st", n), 2 => Loc.F("paramhelp.ord_nd", "{0}nd", n), 3 => Loc.F("paramhelp.ord_rd", "{0}rd", n), _ => Loc.F("paramhelp.ord_th", "{0}th", n) };
        }

        /// <summary>What <c>par{i}</c> / <c>rest{i}</c> means for the trigger. Returns
        ///   <c>{short name, what it is, how it looks when filled in}</c>.</summary>
        public static string[] Slot(string type, string param, int i)
        {
            // Parts are zero-based. Every branch returns a three-item array from S: a label, a
            // description and a placeholder sample. An empty placeholder or "..." means there is
            // no useful sample.
            string unit = Unit(param);
            switch ((type ?? "").Trim().ToLowerInvariant())
            {
                case "say": case "command":
                    if (i == 0) return S(Loc.T("paramhelp.say_command_word_label", "command word"), Loc.T("paramhelp.say_command_word", "the command word (the first word of the chat message)"), "!spawn");
                    return S(Loc.F("paramhelp.say_word_after_label", "{0} word after it", Ord(i)), Loc.F("paramhelp.say_word_after", "the {0} word typed after the command", Ord(i)),
                             i == 1 ? "Wolf" : i == 2 ? "3" : "...");

                case "state": case "clientstate":
                    if (i == 0) return S(Loc.T("paramhelp.state_name_label", "state name"), Loc.T("paramhelp.state_name", "the state name"), "damage");
                    return S(Loc.F("paramhelp.state_value_label", "{0} value", Ord(i)), Loc.F("paramhelp.state_value", "the {0} value the state sends (depends on the state)", Ord(i)), "...");

                case "change":
                    if (i == 0) return S(Loc.T("paramhelp.change_key_label", "key"), Loc.T("paramhelp.change_key", "the data key that changed"), "health");
                    if (i == 1) return S(Loc.T("paramhelp.change_new_label", "new value"), Loc.T("paramhelp.change_new", "the new value (the text <none> when it was removed)"), "120");
                    return S(Loc.T("paramhelp.change_old_label", "old value"), Loc.T("paramhelp.change_old", "the old (previous) value (the text <none> when there was none)"), "200");

                case "poke": // whitespace-split parameter, else the comma-split pars
                    // Every poke part shares one text and only part 0 gets a concrete sample. The
                    // pars item number is i + 1 because that list is counted from one in the
                    // wording.
                    return S(Loc.F("paramhelp.poke_part_label", "poke part {0}", i), Loc.F("paramhelp.poke_part", "part {0} of the poke's parameter (its 'parameter:' text split on spaces, or item {1} of its 'pars:' list)", i, i + 1), i == 0 ? "Wolf" : "...");
                case "globalkey":
                    return S(Loc.T("paramhelp.key_name_label", "key name"), Loc.T("paramhelp.globalkey_name", "the world key name"), "defeated_eikthyr");
                case "key":
                    if (i == 0) return S(Loc.T("paramhelp.key_name_label", "key name"), Loc.T("paramhelp.key_name", "the saved key name"), "mykey");
                    return S(Loc.T("paramhelp.change_new_label", "new value"), Loc.T("paramhelp.key_new", "its new value (empty when removed)"), "1");
                case "event":
                    return S(Loc.T("paramhelp.event_name_label", "event name"), Loc.T("paramhelp.event_name", "the event name"), "army_eikthyr");

                case "time": case "realtime":
                {
                    // The unit placeholder echoes the unit actually written in the parameter,
                    // falling back to hour when it is blank.
                    if (i == 0) return S(Loc.T("paramhelp.time_unit_label", "unit"), type == "time"
                        ? Loc.T("paramhelp.time_unit", "the unit (day / hour / minute / tick)")
                        : Loc.T("paramhelp.realtime_unit", "the unit (day / hour / minute / second)"), unit.Length > 0 ? unit : "hour");

                    string day = type == "time" ? Loc.T("paramhelp.time_day", "the day number") : Loc.T("paramhelp.realtime_day", "the day of the year");
                    string dayLabel = Loc.T("paramhelp.time_day_label", "day");
                    string hourLabel = Loc.T("paramhelp.time_hour_label", "hour");
                    string hour = Loc.T("paramhelp.time_hour", "the hour (0-23)");
                    if (i == 1)
                    {
                        // Part 1 is the finest field for the unit; for minute and any unrecognised
                        // unit it is the minute.
                        return unit switch { "day" => S(dayLabel, day, "42"), "hour" => S(hourLabel, hour, "6"), "tick" => S(Loc.T("paramhelp.time_ticks_label", "ticks"), Loc.T("paramhelp.time_ticks", "the tick count"), "..."), "second" => S(Loc.T("paramhelp.time_seconds_label", "seconds"), Loc.T("paramhelp.time_seconds", "the unix time in seconds"), "..."), _ => S(Loc.T("paramhelp.time_minute_label", "minute"), Loc.T("paramhelp.time_minute", "the minute (0-59)"), "30") };
                    }
                    // Part 2 is the day after an hour unit and the hour after a minute unit; part
                    // 3 and beyond are described as the day.
                    if (i == 2) return unit == "hour" ? S(dayLabel, day, "42") : S(hourLabel, hour, "6");
                    return S(dayLabel, day, "42");
                }

                case "config":
                    // Index 3 and anything higher fall to the prefab slot, whose empty placeholder
                    // makes Example return null.
                    return i switch { 0 => S(Loc.T("paramhelp.config_section_label", "section"), Loc.T("paramhelp.config_section", "the config section"), "MySection"),
                                       1 => S(Loc.T("paramhelp.change_key_label", "key"), Loc.T("paramhelp.config_key", "the config key"), "MyKey"),
                                       2 => S(Loc.T("paramhelp.config_value_label", "value"), Loc.T("paramhelp.config_value", "the new value"), "true"),
                                       _ => S(Loc.T("paramhelp.config_prefab_label", "prefab"), Loc.T("paramhelp.config_prefab", "the prefab tied to the setting (empty if none)"), "") };

                case "custom":
                    return S(Loc.F("paramhelp.custom_value_label", "value {0}", i + 1), Loc.F("paramhelp.custom_value", "value {0} sent by the mod", i + 1), "...");

                // Types with no case here, including create, describe no parameter at all.
                default: return S(Loc.T("paramhelp.none_label", "nothing"), Loc.T("paramhelp.none", "nothing: this trigger has no parameters"), "");
            }
        }

        private static string[] S(string a, string b, string c) => new[] { a, b, c };

        /// <summary>The value that is filled in <b>on this object</b> right now, or <c>null</c> for a wildcard,
        ///   a list or a missing part.</summary>
        public static string Now(string type, string param, int i)
        {
            // Splits on single spaces after trimming, so a run of spaces leaves empty words, which
            // give null below.
            string[] words = (param ?? "").Trim().Length == 0 ? new string[0] : (param ?? "").Trim().Split(' ');
            // A negative index asks for the whole parameter: the trimmed words rejoined, or null
            // when the parameter is blank.
            if (i < 0) return words.Length == 0 ? null : string.Join(" ", words);
            if (i >= words.Length) return null;
            string w = words[i];
            // Words containing *, ; or , are patterns or lists rather than one value, so they give
            // null. Example: param "Wolf * 3" gives "Wolf" for 0, null for 1 and "3" for 2.
            return w.Length == 0 || w.Contains("*") || w.Contains(";") || w.Contains(",") ? null : w;
        }

        /// <summary>The example value for part <paramref name="i"/>, or <c>null</c> out of range.</summary>
        public static string Example(string type, string param, int i,
            IDictionary<int, string> mine)
        {
            // Order of preference: an index past MaxIndex gives null; otherwise a non-null value
            // in mine wins, then the value written on the object, then Slot's placeholder unless
            // it is empty or "...".
            if (i > MaxIndex(type, param)) return null;
            if (mine != null && mine.TryGetValue(i, out string user) && user != null) return user;
            string now = Now(type, param, i);
            if (now != null) return now;
            string placeholder = Slot(type, param, i)[2];
            return placeholder.Length > 0 && placeholder != "..." ? placeholder : null;
        }

        /// <summary>
        /// Builds one example per part, with empty text where a part has none, then drops trailing
        /// empties so the list ends at the last known part.
        /// </summary>
        public static string[] ExampleArgs(string type, string param,
            IDictionary<int, string> mine)
        {
            int max = MaxIndex(type, param);
            if (max < 0) return new string[0];
            // For open-ended triggers the count is the largest of 3, the parameter's word count
            // and the highest key in mine plus one. Example: say with param "!spawn Wolf" and mine
            // {5: "x"} gives max(3, 2, 6) = 6. A blank param still splits into one word.
            int count = max == Unlimited
                ? Math.Max(3, Math.Max((param ?? "").Trim().Split(' ').Length, mine != null && mine.Count > 0 ? mine.Keys.Max() + 1 : 0))
                : max + 1;
            var list = new List<string>();
            for (int i = 0; i < count; i++) list.Add(Example(type, param, i, mine) ?? "");
            while (list.Count > 0 && list[list.Count - 1].Length == 0) list.RemoveAt(list.Count - 1);
            return list.ToArray();
        }

        /// <summary>One sentence for the hover text: what this token is, and whether this object fills it in.</summary>
        public static string Explain(ParToken t, string type, string param,
            IDictionary<int, string> mine = null)
        {
            // An empty type is explained as create, which MaxIndex has no case for, so it counts
            // as having no parameters.
            string tp = string.IsNullOrEmpty(type) ? "create" : type;
            // Unsupported tokens get only the message pointing to the underscore form, whatever
            // the trigger.
            if (t.Unsupported)
                return t.Rest
                    ? Loc.F("paramhelp.unsupported_rest", "{0}: EWP does not read this, it stays as plain text. Write <rest_{1}>.", t.Raw, t.Index)
                    : Loc.F("paramhelp.unsupported_par", "{0}: EWP does not read this, it stays as plain text. Write <par_{1}>.", t.Raw, t.Index);

            int max = MaxIndex(tp, param);
            // A negative Index marks the bare <par> token. Its sentence adds all example parts
            // joined with spaces, and nothing more when there are none.
            if (t.Index < 0)
            {
                string[] all = ExampleArgs(tp, param, mine);
                return Loc.F("paramhelp.whole_par", "<par>: the whole parameter, all parts joined with spaces. For '{0}': {1}.", tp, max < 0 ? Loc.T("paramhelp.whole_par_none", "always empty (no parameters)") : Loc.T("paramhelp.whole_par_all", "every part in one text")) + (all.Length > 0 ? " " + Loc.F("paramhelp.right_now", "Right now: '{0}'", string.Join(" ", all)) : "");
            }
            if (t.Rest)
            {
                string[] all = ExampleArgs(tp, param, mine);
                // Example: rest_1 with examples ["!spawn", "Wolf", "3"] gives "Wolf 3". An index
                // at or past the end of the list gives null, so no Right now text is added.
                string tail = t.Index < all.Length ? string.Join(" ", all.Skip(t.Index)) : null;
                return Loc.F("paramhelp.rest", "rest_{0}: everything from par{0} on, joined with spaces. For '{1}': from {2} to the end.", t.Index, tp, Slot(tp, param, t.Index)[1])
                    + (t.Index > max ? " " + Loc.F("paramhelp.rest_no_part", "This trigger has no part {0}, so it is empty.", t.Index)
                                     : tail != null ? " " + Loc.F("paramhelp.right_now", "Right now: '{0}'", tail) : "");
            }

            string[] slot = Slot(tp, param, t.Index);
            // The head uses Ord(Index + 1) because par0 is the first word.
            string head = Loc.F("paramhelp.par_head", "par{0}: parameter {0} = the {1} word of the trigger's parameter.", t.Index, Ord(t.Index + 1)) + " ";
            // Past the last part the token is empty, so its default, if any, is what ends up in
            // the text.
            if (t.Index > max)
                return head + (max < 0 ? Loc.F("paramhelp.par_past_none", "A '{0}' trigger has no parameters, so it is empty", tp) : Loc.F("paramhelp.par_past_max", "A '{0}' trigger only gives par0 to par{1}, so it is empty", tp, max))
                              + (t.Default != null ? " " + Loc.F("paramhelp.uses_default", "(uses its default '{0}').", t.Default) : ".");
            // A null example means nothing is known before the trigger fires, not that the part is
            // empty.
            string example = Example(tp, param, t.Index, mine);
            return head + Loc.F("paramhelp.par_for", "For '{0}': {1}.", tp, slot[1]) + " "
                   + (example != null ? Loc.F("paramhelp.right_now", "Right now: '{0}'", example) : Loc.T("paramhelp.right_now_unknown", "Right now: only known when it happens."))
                   + (t.Default != null ? " " + Loc.F("paramhelp.empty_default", "Empty = its default '{0}'.", t.Default) : "");
        }

        /// <summary>The problems of the tokens in the whole object.</summary>
        public static List<Note> Check(string type, string param, Dictionary<string, object> map)
        {
            var notes = new List<Note>();
            // The type is lower-cased here; MaxIndex also trims it.
            string tp = string.IsNullOrEmpty(type) ? "create" : type.ToLowerInvariant();
            int max = MaxIndex(tp, param);
            // For time triggers the unit is added to the wording because the part count depends on
            // it.
            string about = (tp == "time" || tp == "realtime") ? tp + ", " + Unit(param) : tp;
            var sb = new StringBuilder();
            // Collects the text of every field except type and types, with a newline after each,
            // and scans it as one text.
            foreach (var kv in map)
                if (kv.Key != "type" && kv.Key != "types") sb.Append(Analyzer.AllText(kv.Value)).Append('\n');
            var seen = new HashSet<string>();
            foreach (var t in Find(sb.ToString()))
            {
                // Each distinct raw token is checked once, so a token used in several fields gives
                // one note.
                if (!seen.Add(t.Raw)) continue;
                if (t.Unsupported)
                    notes.Add(new Note(Sev.Warn, Loc.F("paramhelp.unsupported_note", "'{0}' is not something EWP reads, so it stays as plain text.", t.Raw),
                        t.Rest ? Loc.F("paramhelp.fix_rest", "Write <rest_{0}> (everything from part {0} on).", t.Index) : Loc.F("paramhelp.fix_par", "Write <par_{0}> (only par0 to par9 have the short form).", t.Index)));
                else if (max < 0 || (t.Index >= 0 && t.Index > max))
                {
                    // Reached for any supported token when the trigger has no parameters, or for a
                    // numbered token past max. A bare <par> has a negative Index and is named
                    // plain par.
                    string which = t.Index < 0 ? "par" : t.Name;
                    string because = max < 0 ? Loc.F("paramhelp.why_no_params", "a '{0}' trigger has no parameters", about) : Loc.F("paramhelp.why_only_gives", "a '{0}' trigger only gives par0 to par{1}", about, max);
                    notes.Add(new Note(Sev.Warn, Loc.F("paramhelp.used_but_empty", "{0} is used, but {1}, so it will be empty", which, because)
                        + (t.Default != null ? " " + Loc.F("paramhelp.it_uses_default", "(it uses its default '{0}').", t.Default) : "."),
                        max < 0 ? Loc.T("paramhelp.fix_use_trigger_with_params", "Use a trigger that has parameters (say, poke, state, change...), or remove it.") : Loc.F("paramhelp.fix_use_range", "Use par0 to par{0}, or remove it.", max)));
                }
            }
            string sVer = Rpc.ServerEwpVersion;
            // Only these trigger types are checked for a bare <pokecount>, and only when
            // Legacy.Older does not report the server version as older than 1.61. The suggested
            // fix then depends on whether the version is older than 1.64.
            bool agreed = tp == "change" || tp == "config" || tp == "key" || tp == "time" || tp == "realtime";
            if (agreed && !Legacy.Older(sVer, "1.61") && PokeCountBare.IsMatch(sb.ToString()))
                notes.Add(new Note(Sev.Warn, Loc.F("paramhelp.pokecount_bare", "<pokecount> only works when the trigger's parameter has 0 or 1 parts, and a '{0}' trigger always sends 2 or more, so EWP leaves it as plain text.", about),
                    Legacy.Older(sVer, "1.64") ? Loc.T("paramhelp.fix_pokecount_other_trigger", "Count the pokes in a script with a create, poke or say trigger instead.") : Loc.T("paramhelp.fix_pokecount_star", "Write <pokecount_*> (it counts every poke target, whatever the parameter)." )));
            return notes;
        }
    }
}
