using System.Collections.Generic;

namespace UIScriptingForEWP.Net;

/// <summary>
/// UIScripter's tagged blocks in an EWP yaml file. A block starts at a top-level line
/// carrying the tag and runs to the next top-level line: the tag, any # of our own
/// continuation comments, and EWP's part (- pk: ... plus its indented fields) - how the
/// file was READ decides that part, never what we expect there. Everything outside a
/// block is someone else's: never parsed, never touched. Blocks are written in the
/// file's own newlines - LF or CRLF, decided by what was already there.
/// </summary>
internal static class YamlBlocks
{
    /// <summary>
    /// A block header line must begin with this exactly, at column 0.
    /// </summary>
    public const string BlockTag = "# UIS:";
    public const string DataTag = "# UISDATA:";

    public sealed class Block
    {
        public string Id, Name, Text;   // Text = the whole block incl. its preamble, EOLs as the file had them
        /// <summary>
        /// End is exclusive, so Substring(Start, End - Start) is the block's text.
        /// </summary>
        public int Start, End;          // [Start, End) in the host string
    }

    public static List<Block> Extract(string text)
    {
        var blocks = new List<Block>();
        text = text ?? "";
        int p = 0;
        while (p < text.Length)
        {
            int next = NextLine(text, p);
            string header = Line(text, p, next);
            // Only top-level lines are checked; an indented "# UIS:" is not a header.
            if (!header.StartsWith(BlockTag)) { p = next; continue; }
            var blk = new Block { Start = p };
            string rest = header.Substring(BlockTag.Length);
            int sp = rest.IndexOf(' ');
            // The id is the first word after the tag; "# UIS:abc My name" gives id "abc" and name
            // "My name".
            blk.Id = (sp > 0 ? rest.Substring(0, sp) : rest).Trim();
            blk.Name = sp > 0 ? rest.Substring(sp + 1).Trim() : "";

            int q = next;
            while (true)                                       // our own continuation comments, if any
            {
                int ln = NextLine(text, q);
                if (!Line(text, q, ln).StartsWith(DataTag)) break;
                q = ln;
            }
            // Only a "- " line straight after the header and its data lines counts as EWP's part;
            // anything else ends the block there.
            if (q < text.Length && Line(text, q, NextLine(text, q)).StartsWith("- "))
            {
                q = NextLine(text, q);                         // past EWP's "- pk:" line
                while (q < text.Length)                        // its indented continuation
                {
                    int ln = NextLine(text, q);
                    string l = Line(text, q, ln);
                    // A blank line ends the block, so blank lines never belong to it.
                    if (l.Length == 0 || (l[0] != ' ' && l[0] != '\t')) break;
                    q = ln;
                }
            }
            blk.End = q;
            blk.Text = text.Substring(blk.Start, blk.End - blk.Start);
            blocks.Add(blk);
            // Scanning resumes after the block, so a tagged line inside one is never taken as a
            // new header.
            p = q;
        }
        return blocks;
    }

    /// <summary>
    /// With a duplicated id the first block wins.
    /// </summary>
    public static Block Find(string text, string id) => Extract(text).Find(b => b.Id == id);

    /// <summary>The file with a block appended (blank-line separated), in the file's own newlines.</summary>
    public static string Append(string old, string block)
    {
        old = old ?? "";
        string nl = NewLine(old);
        string tail = Norm(block, nl);
        if (old.Length == 0) return tail;
        // Ensures exactly one blank line between old content and the block: none added if one
        // already exists, two newlines if the file lacked a final one.
        string sep = old.EndsWith("\n")
            ? (old.EndsWith(nl + nl) ? "" : nl)
            : nl + nl;
        return old + sep + tail;
    }

    /// <summary>The file with that id's block swapped for a fresh one, or null if the id is not there.</summary>
    public static string Replace(string old, string id, string block)
    {
        Block b = Find(old, id);
        if (b == null) return null;
        string tail = Norm(block, NewLine(old));
        // Keeps the file without a final newline when the replaced block had none.
        if (!b.Text.EndsWith("\n")) tail = tail.TrimEnd('\r', '\n');   // the block was the file's last line
        return old.Substring(0, b.Start) + tail + old.Substring(b.End);
    }

    /// <summary>The file without that id's block, or null if the id is not there.</summary>
    public static string Remove(string old, string id)
    {
        Block b = Find(old, id);
        return b == null ? null : old.Substring(0, b.Start) + old.Substring(b.End);
    }

    // the file's own newline: CRLF if it has any, else LF
    static string NewLine(string text) => (text ?? "").Contains("\r\n") ? "\r\n" : "\n";

    /// <summary>
    /// Strips CR first so a mixed-ending block ends in one style, with a single trailing newline.
    /// </summary>
    static string Norm(string block, string nl) =>
        (block ?? "").Replace("\r", "").TrimEnd('\n').Replace("\n", nl) + nl;

    static int NextLine(string t, int pos)
    {
        int i = t.IndexOf('\n', pos);
        // The last line without '\n' ends at the text's end.
        return i < 0 ? t.Length : i + 1;
    }

    static string Line(string t, int s, int e) => t.Substring(s, e - s).TrimEnd('\r', '\n');
}
