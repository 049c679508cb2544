using System;
using System.Collections.Generic;
using System.Linq;

namespace UIScriptingForEWP.Model
{
    // Text operations on the sections of a script file: each section is its comment
    // lines, then its rule, then blank lines and trailing comments.
    internal static class SectionOps
    {
        private static string Norm(string s) { return (s ?? "").Replace("\r", ""); }

        // One section cut at its first rule line and at its end: the head is the lines
        // before the rule, the tail is the trailing blank lines and comment lines.
        public static void Split(string text, out List<string> head, out string rule, out string tail)
        {
            List<string> lines = Norm(text).Split('\n').ToList();
            // A rule line starts with "- " or is a lone "-"; with none the whole section yields
            // empty parts.
            int r = lines.FindIndex(l => l.StartsWith("- ") || l == "-");
            if (r < 0) { head = new List<string>(); rule = ""; tail = ""; return; }
            int a = lines.Count - 1;
            while (a > r && (lines[a].Trim().Length == 0 || lines[a].TrimStart().StartsWith("#"))) a--;
            head = lines.Take(r).ToList();
            rule = string.Join("\n", lines.Skip(r).Take(a - r + 1));
            // The tail keeps its leading newline so it can be appended straight after the rule.
            tail = a < lines.Count - 1 ? ("\n" + string.Join("\n", lines.Skip(a + 1))).TrimEnd('\n') : "";
        }

        // The head with its name line replaced, the other comment lines kept
        public static string WithName(string before, string name, string rule)
        {
            List<string> head;
            string oldRule, tail;
            Split(before, out head, out oldRule, out tail);
            // Lines starting "# UIS:" or "# UISDATA:" are dropped from the head.
            head = head.Where(l => !l.StartsWith(YamlWriter.BlockTag) && !l.StartsWith(YamlWriter.DataTag)).ToList();
            int name0 = head.Count;
            while (name0 > 0 && head[name0 - 1].StartsWith("#")) name0--;
            string nameLine = "# " + (name ?? "").Replace("\n", " ").Trim();
            if (name0 < head.Count) head[name0] = nameLine;
            else head.Add(nameLine);
            return string.Join("\n", head) + "\n" + Norm(rule).TrimEnd('\n') + tail;
        }

        // Where each section's text starts, going down the file; null if one is gone
        public static List<int> Offsets(string text, IList<string> sections)
        {
            text = Norm(text);
            List<int> at = new List<int>();
            int from = 0;
            foreach (string s in sections)
            {
                string n = Norm(s);
                // Each search starts after the previous match, so equal sections are found in file
                // order; an empty section counts as not found.
                int i = n.Length == 0 ? -1 : text.IndexOf(n, from, StringComparison.Ordinal);
                if (i < 0) return null;
                at.Add(i);
                from = i + n.Length;
            }
            return at;
        }

        // The file text with one operation done on one section:
        // rm - the section removed, with the blank lines after it
        // dup - a copy named copyName placed directly under the original
        // up / down - swapped with the section above or below
        // Null when the sections aren't found in the file or the move can't be done.
        public static string Apply(string fileText, IList<string> sections, int i, string op, string copyName = null)
        {
            string text = Norm(fileText);
            List<int> at = Offsets(text, sections);
            if (at == null || i < 0 || i >= sections.Count) return null;
            string s = Norm(sections[i]);
            if (op == "rm")
            {
                int end = at[i] + s.Length;
                while (end < text.Length && text[end] == '\n' && (end + 1 >= text.Length || text[end + 1] == '\n')) end++;
                return text.Substring(0, at[i]) + text.Substring(end);
            }
            if (op == "dup")
            {
                int at1 = at[i] + s.Length;
                string _r, _t;
                List<string> _h;
                Split(s, out _h, out _r, out _t);
                // The copy is placed after the original with one blank line before it and one
                // after it; a section ending in a newline already holds the line break before.
                return text.Substring(0, at1) + (s.EndsWith("\n") ? "\n" : "\n\n") + WithName(s, copyName ?? "copy", _r) + "\n" + text.Substring(at1);
            }
            int dir = op == "up" ? i - 1 : op == "down" ? i + 1 : -1;
            if (dir < 0 || dir >= sections.Count) return null;
            int x = Math.Min(i, dir), y = Math.Max(i, dir);
            string a = Norm(sections[x]), b = Norm(sections[y]);
            // The text between the two sections stays in place, so only the section bodies change
            // places.
            string between = text.Substring(at[x] + a.Length, at[y] - at[x] - a.Length);
            return text.Substring(0, at[x]) + b + between + a + text.Substring(at[y] + b.Length);
        }
    }
}
