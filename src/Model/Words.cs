/*
 * Reads a free-text sentence with keyword checks and regexes, and fills a ScriptModel from it. It
 * picks a trigger type and applies it first, because the trigger's choice then decides whether the
 * first recognized prefab name becomes the rule's prefab. The next name becomes the object of a
 * swap or spawn entry. A removal flag and a chance taken from a percentage are set last. Prefab
 * matching ignores case, but each stored name keeps the casing it has in the caller's list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UIScriptingForEWP.Model
{
    /// <summary>
    /// Light sentence reading.
    /// </summary>
    internal static class Words
    {
        public static void Apply(ScriptModel m, string text, IList<string> prefabs)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // The added spaces let keys such as " dies" match at the very start of the text, and
            // let " spawns " match at its end.
            string low = " " + text.ToLowerInvariant() + " ";
            List<string> tokens = Regex.Matches(text, @"[A-Za-z0-9_]+").Cast<Match>()
                .Select(x => x.Value).ToList();
            HashSet<string> known = new HashSet<string>(prefabs, StringComparer.OrdinalIgnoreCase);
            // Only tokens longer than two characters count. A name written twice appears twice
            // here, so "Boar ... Boar" yields Boar as both the prefab and the object.
            List<string> names = tokens.Where(x => known.Contains(x) && x.Length > 2)
                .Select(x => prefabs.First(p => p.Equals(x, StringComparison.OrdinalIgnoreCase))).ToList();

            string wantType = null;
            // The first matching branch wins, so "a boar is hit and dies" gives destroy, because
            // that check comes before hit.
            if (low.Contains("player") && (low.Contains(" dies") || low.Contains(" death"))) wantType = "pdeath";
            else if (low.Contains("player") && low.Contains("join")) wantType = "pjoin";
            else if (low.Contains(" dies") || low.Contains(" killed") || low.Contains(" destroyed") || low.Contains(" death")) wantType = "destroy";
            else if (low.Contains(" hit") || low.Contains(" damaged")) wantType = "hit";
            else if (low.Contains(" repaired")) wantType = "repair";
            else if (low.Contains(" picked")) wantType = "picked";
            else if (low.Contains(" appears") || low.Contains(" spawns ") || low.Contains(" placed") || low.Contains(" created")) wantType = "create";
            else if (low.Contains("every minute")) wantType = "time";
            else if (low.Contains("every hour")) wantType = "time";
            if (wantType != null) EwpSchema.ApplyTrigger(m, wantType);
            if (wantType == "time") m.Set("@param", low.Contains("every minute") ? "minute" : "hour");

            // The choice is read after ApplyTrigger so that the trigger set just above is the one
            // used; if no keyword matched, the model's existing choice stays.
            TriggerChoice trigChoice = EwpSchema.Trigger(m.Get("@choice"));
            int pi = 0;
            // When the trigger is global or fixes its own prefab, the first name is not used as
            // the prefab and becomes the object instead.
            if (!trigChoice.Global && trigChoice.FixedPrefab == null && names.Count > 0) m.Set("prefab", names[pi++]);
            string objName = names.Count > pi ? names[pi] : null;

            // Takes the first number followed by whitespace and a letter, e.g. "3 boars".
            Match count = Regex.Match(low, @"\b(\d+)\s+[a-z_]");
            Match pct = Regex.Match(low, @"(\d+)\s*%");

            // Swap words are tested before spawn words, so a sentence with both adds only a swap.
            if (objName != null && (low.Contains("replace") || low.Contains("becomes") || low.Contains("turn into") || low.Contains("swap")))
                m.Entries.Add(new ScriptEntry { Kind = "swap", V = { ["prefab"] = objName } });
            else if (objName != null && (low.Contains("spawn") || low.Contains("drop") || low.Contains("summon") || low.Contains("create")))
            {
                ScriptEntry e = new ScriptEntry { Kind = "spawn", V = { ["prefab"] = objName, ["pos"] = "0,0,0" } };
                int c;
                // For "spawn 3 Neck", c is 3 and repeat is set to "2"; a count of 0 or 1 adds no
                // repeat.
                if (count.Success && int.TryParse(count.Groups[1].Value, out c) && c > 1) e.V["repeat"] = (c - 1).ToString();
                m.Entries.Add(e);
            }
            // The leading space makes "remove it" match only at the start of a word.
            if (low.Contains(" remove it") || low.Contains(" delete it")) m.Set("remove", "true");
            int p;
            // Only values from 1 to 99 are used: 25% gives "0.25" and 50% gives "0.5", always with
            // a dot as the decimal separator.
            if (pct.Success && int.TryParse(pct.Groups[1].Value, out p) && p > 0 && p < 100)
                m.Set("chance", (p / 100f).ToString("0.##", CultureInfo.InvariantCulture));
        }
    }
}
