using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UIScriptingForEWP.Net
{
    /// <summary>
    /// The files EWP reads at startup. This tool has one file it writes itself and adds or removes
    /// only the block it is about. Reading means collecting every expand file, so a script held
    /// somewhere else is found too. Removal always cuts out the block and writes the rest back.
    /// </summary>
    internal static class FileStore
    {
        public const string ScriptName = "expand_prefabs_EWPForDummies.yaml";
        public const string DataName = "expand_data_EWPForDummies.yaml";
        // The names the earlier build wrote.
        public const string OldScriptName = "expand_prefabs_UIScripting.yaml";
        public const string OldDataName = "expand_data_UIScripting.yaml";

        /// <summary>
        /// Resolved on each use, so a change to BepInEx's config path is picked up.
        /// </summary>
        public static string Dir { get { return Path.Combine(BepInEx.Paths.ConfigPath, "expand_world"); } }
        public static string ScriptFile { get { return Path.Combine(Dir, ScriptName); } }
        public static string DataFile { get { return Path.Combine(Dir, DataName); } }

        /// <summary>The file names the two tools claim for themselves.</summary>
        public static bool IsOwnName(string pathOrName)
        {
            // Backslashes are left as they are, so both separators work on Windows; the match
            // ignores case.
            string n = Path.GetFileName((pathOrName ?? "").Replace('/', Path.DirectorySeparatorChar));
            return n.Equals(ScriptName, StringComparison.OrdinalIgnoreCase)
                || n.Equals(DataName, StringComparison.OrdinalIgnoreCase)
                || n.Equals(OldScriptName, StringComparison.OrdinalIgnoreCase)
                || n.Equals(OldDataName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when the given path is one of the four files, directly inside <see cref="Dir"/>.</summary>
        public static bool IsOwnFile(string full)
        {
            try
            {
                // The name check alone would also match a copy in a subfolder; the directory
                // comparison limits it to the top of Dir.
                return IsOwnName(full)
                    && string.Equals(Path.GetDirectoryName(Path.GetFullPath(full)),
                                     Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string Header(bool data, string path = null)
        {
            return "# " + Path.GetFileName(path ?? (data ? DataFile : ScriptFile)) + "\n"
                 + "# Made with EWP for Dummies. Edit it in game (" + OpenKeyText() + ") so the tool can keep reading it.\n"
                 + "# Each block starts with '# UIS:<id> <name>'.\n\n";
        }

        /// <summary>The open key as written for people, for example "F8" or "Ctrl+G".</summary>
        public static string OpenKeyText()
        {
            try
            {
                BepInEx.Configuration.KeyboardShortcut k = Plugin.Hotkey.Value;
                List<string> parts = k.Modifiers.Select(m => m.ToString()
                        .Replace("Left", "").Replace("Right", "").Replace("Control", "Ctrl")).ToList();
                parts.Add(k.MainKey.ToString());
                return string.Join("+", parts);
            }
            catch { return "the open key"; }
        }

        /// <summary>Reads the whole file, or "" when it does not exist or cannot be read.</summary>
        public static string Read(bool data)
        {
            lock (Io)
            {
                try
                {
                    string f = data ? DataFile : ScriptFile;
                    return File.Exists(f) ? File.ReadAllText(f) : "";
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Read failed: " + e.Message);
                    return "";
                }
            }
        }

        // A block starts with its marker and ends at the next block or at the end of the file.
        // Everything before the first marker is the header and is kept as it is.
        public static List<KeyValuePair<string, string>> Blocks(string text, out string header)
        {
            List<KeyValuePair<string, string>> blocks = new List<KeyValuePair<string, string>>();
            StringBuilder head = new StringBuilder();
            string curId = null;
            StringBuilder cur = new StringBuilder();
            // "\r" is removed so CRLF files split into the same lines as LF files.
            foreach (string line in (text ?? "").Replace("\r", "").Split('\n'))
            {
                if (line.StartsWith(YamlBlocks.BlockTag))
                {
                    // Each block is closed with exactly one trailing newline, however many blank
                    // lines followed it.
                    if (curId != null) { blocks.Add(new KeyValuePair<string, string>(curId, cur.ToString().TrimEnd('\n') + "\n")); }
                    string rest = line.Substring(YamlBlocks.BlockTag.Length);
                    int sp = rest.IndexOf(' ');
                    // An id is the text after "# UIS:" up to the first space; a marker without a
                    // name makes the whole rest the id.
                    curId = sp > 0 ? rest.Substring(0, sp) : rest;
                    cur = new StringBuilder();
                }
                if (curId == null) { head.Append(line).Append('\n'); }
                else { cur.Append(line).Append('\n'); }
            }
            if (curId != null) { blocks.Add(new KeyValuePair<string, string>(curId, cur.ToString().TrimEnd('\n') + "\n")); }
            header = head.ToString().TrimEnd('\n');
            // A non-empty header always ends with one blank line, so a header and its first block
            // join as "header\n\n# UIS:...".
            header = header.Length > 0 ? header + "\n\n" : "";
            return blocks;
        }

        /// <summary>The expand files there are: expand_prefabs, expand_prefabs_mine,
        ///    expand_prefabs_anything. The file with our fixed name always comes first.</summary>
        public static List<string> Eligible(bool data)
        {
            // Our own file stays first even when it does not exist yet, so on duplicate ids Change
            // and ReadAllBlocks take it first.
            var list = new List<string> { Path.GetFullPath(data ? DataFile : ScriptFile) };
            try
            {
                if (Directory.Exists(Dir))
                {
                    foreach (string f in Directory.GetFiles(Dir, (data ? "expand_data" : "expand_prefabs") + "*.yaml", SearchOption.AllDirectories).OrderBy(f => f))
                    {
                        string full = Path.GetFullPath(f);
                        // Our own file also matches the pattern; the check keeps it from being
                        // listed twice.
                        if (!list.Any(r => string.Equals(r, full, StringComparison.OrdinalIgnoreCase))) { list.Add(full); }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Listing EWP files failed: " + e.Message); }
            return list;
        }

        /// <summary>Resolves the save-to box to a yaml path that may be written under config\data.</summary>
        private static string DataDirTarget(string rel, out string error)
        {
            error = null;
            string root = Path.GetFullPath(Path.Combine(BepInEx.Paths.ConfigPath, "data")).TrimEnd(Path.DirectorySeparatorChar);
            string start = root + Path.DirectorySeparatorChar;
            string full;
            try { full = Path.GetFullPath(Path.Combine(BepInEx.Paths.ConfigPath, rel.Replace('/', Path.DirectorySeparatorChar))); }
            catch { error = "That file name isn't valid."; return null; }
            // The trailing separator in start keeps a sibling such as "config\dataX" or the data
            // folder itself from passing.
            if (!full.StartsWith(start, StringComparison.OrdinalIgnoreCase) || !full.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase))
            {
                error = "Only yaml files in config\\data can be changed.";
                return null;
            }
            return full;
        }

        /// <summary>Resolves the save-to box to a path under config\expand_world and checks its
        ///    name. An empty box means the file EWP already reads, as before.</summary>
        public static string Target(bool data, string rel, out string error)
        {
            error = null;
            // Only an empty box falls back to the default file; anything else must pass the checks
            // below.
            if (string.IsNullOrWhiteSpace(rel)) { return Path.GetFullPath(data ? DataFile : ScriptFile); }
            string full, root, start, name, prefix;
            try { full = Path.GetFullPath(Path.Combine(BepInEx.Paths.ConfigPath, rel.Replace('/', Path.DirectorySeparatorChar))); }
            catch { error = "That file name isn't valid."; return null; }
            root = Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar);
            start = root + Path.DirectorySeparatorChar;
            name = Path.GetFileName(full);
            prefix = data ? "expand_data" : "expand_prefabs";
            // Stops "..\" in the box from reaching outside expand_world; subfolders inside it are
            // allowed.
            if (!full.StartsWith(start, StringComparison.OrdinalIgnoreCase))
            {
                error = "Files can only be saved inside config\\" + "expand_world" + ".";
                return null;
            }
            // Example: "expand_prefabs_my-caves.yaml" passes, "expand_prefabs.yml" and
            // "expand_prefabs_a b.yaml" fail; the suffix is 1 to 48 characters.
            if (!Regex.IsMatch(name, "^" + prefix + "(_[A-Za-z0-9_-]{1,48})?\\.yaml$"))
            {
                error = "The file name must look like " + prefix + "_<name>.yaml (letters, numbers, - and _).";
                return null;
            }
            return full;
        }

        /// <summary>Puts the block into one of EWP's files, or takes it out when block is null. The
        ///    block is removed from the file it is already in first, so a changed script does not end
        ///    up in two places. <paramref name="targetRel"/> names a file to save into: null keeps the
        ///    file EWP already reads, and anything else is under config\expand_world.</summary>
        public static string Change(bool data, string id, string block, string targetRel = null)
        {
            // The id goes into marker lines and is looked up by text, so only this short, plain
            // character set is accepted.
            if (string.IsNullOrEmpty(id) || !Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,32}$"))
            {
                return "That script has a broken id. Make a new one.";
            }
            if (block != null && !block.StartsWith(YamlBlocks.BlockTag + id))
            {
                return "The script text is damaged. Try saving again.";
            }
            // One lock over all file work, so two requests cannot read the same file and overwrite
            // each other's change.
            lock (Io)
            {
                string restore = null;
                try
                {
                    Directory.CreateDirectory(Dir);
                    string own = Target(data, targetRel, out string wrong);
                    if (own == null) { return "Not saved. " + wrong; }
                    // Where the block is now, by its id alone.
                    string wroteTo = null;
                    string wroteText = null;
                    foreach (string f in Eligible(data))
                    {
                        if (!File.Exists(f)) { continue; }
                        string text = File.ReadAllText(f);
                        // The first file holding the id wins, in Eligible's order; later copies
                        // with the same id are left alone.
                        if (YamlBlocks.Find(text, id) != null) { wroteTo = f; wroteText = text; break; }
                    }
                    string what = data ? "data preset" : "script";
                    if (block == null)
                    {
                        if (wroteTo == null) { return "That script is not in any file any more."; }
                        string without = YamlBlocks.Remove(wroteText, id);
                        // Every write is checked for loading first, so a file EWP reads is never
                        // replaced with one that fails the check.
                        string problem = Model.EwpYaml.Check(without, data);
                        if (problem != null)
                        {
                            return "Not deleted: " + Path.GetFileName(wroteTo) + " would not load afterwards. " + problem;
                        }
                        restore = wroteTo;
                        WriteAtomic(wroteTo, without);
                        Plugin.Log.LogInfo("Deleted " + what + " " + id + " from " + wroteTo + ".");
                        return null;
                    }
                    // With an empty box, or the box naming the file it is already in, the block is
                    // replaced where it stands.
                    if (wroteTo != null && (string.IsNullOrWhiteSpace(targetRel) || string.Equals(wroteTo, own, StringComparison.OrdinalIgnoreCase)))
                    {
                        // It is already there: replace that block in place, wherever it sits in the file.
                        string replaced = YamlBlocks.Replace(wroteText, id, block);
                        string problem = Model.EwpYaml.Check(replaced, data);
                        if (problem != null)
                        {
                            return "Not saved: " + Path.GetFileName(wroteTo) + " would not load with this change. " + problem;
                        }
                        restore = wroteTo;
                        WriteAtomic(wroteTo, replaced);
                        Plugin.Log.LogInfo("Saved " + what + " " + id + " in " + wroteTo + " (replaced its block).");
                        return null;
                    }
                    // A new file or a different one was asked for: append there, and take it out of wherever
                    // it is now without asking, because a script is meant to live in one place.
                    string newText = YamlBlocks.Append(File.Exists(own) ? File.ReadAllText(own) : Header(data, own), block);
                    string newProblem = Model.EwpYaml.Check(newText, data);
                    if (newProblem != null)
                    {
                        return "Not saved: " + Path.GetFileName(own) + " would not load with this script added. " + newProblem;
                    }
                    string oldWithout = null;
                    if (wroteTo != null)
                    {
                        oldWithout = YamlBlocks.Remove(wroteText, id);
                        // Both results are checked before either write, so a move that would break
                        // the old file writes nothing.
                        string oldProblem = Model.EwpYaml.Check(oldWithout, data);
                        if (oldProblem != null)
                        {
                            return "Not moved: " + Path.GetFileName(wroteTo) + " would not load without it. " + oldProblem;
                        }
                    }
                    // The new copy is written before the old one is removed, so a failure in
                    // between leaves two copies rather than none.
                    restore = own; WriteAtomic(own, newText);
                    if (wroteTo != null) { restore = wroteTo; WriteAtomic(wroteTo, oldWithout); }
                    Plugin.Log.LogInfo("Saved " + what + " " + id + ": appended to " + own
                        + (wroteTo != null ? " (moved from " + wroteTo + ")." : "."));
                    return null;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Write failed (" + (restore ?? Dir) + "): " + e);
                    return "Could not write the file on the server: " + e.Message;
                }
            }
        }

        /// <summary>Writes a new copy of a script back where it was read from. The old script is
        ///    found by its exact text, which must occur exactly once; the result must pass the EWP
        ///    check. If the file or its text changed since it was read, the answer is a plain
        ///    "not upgraded", never a guess about which copy was meant.</summary>
        public static string ReplaceInPlace(string rel, string oldText, string block)
        {
            lock (Io)
            {
                try
                {
                    // The choice of data or script rules comes from the path: anything under data/
                    // or any expand_data file counts as data.
                    bool data = (rel ?? "").Replace('\\', '/').StartsWith("data/")
                        || Path.GetFileName(rel ?? "").StartsWith("expand_data");
                    string full = (rel ?? "").Replace('\\', '/').StartsWith("data/") ? DataDirTarget(rel, out string wrong) : Target(data, rel, out wrong);
                    if (full == null) { return "Not saved. " + wrong; }
                    if (!File.Exists(full)) { return "Not upgraded: " + Path.GetFileName(full) + " is not on the server any more."; }
                    string whole = File.ReadAllText(full);
                    bool crlf = whole.Contains("\r\n");
                    string norm = whole.Replace("\r", "");
                    // Trailing newlines and spaces are dropped, so a copy read with a different
                    // ending still matches.
                    string want = (oldText ?? "").Replace("\r", "").TrimEnd('\n', ' ');
                    if (want.Length == 0) { return "Not upgraded: the old script text is empty."; }
                    int at = norm.IndexOf(want, StringComparison.Ordinal);
                    if (at < 0) { return "Not upgraded: that script changed in " + Path.GetFileName(full) + " since it was read. Press 'Read files again'."; }
                    // Searching again after the first match finds a second copy; more than one is
                    // refused instead of guessing.
                    if (norm.IndexOf(want, at + want.Length, StringComparison.Ordinal) >= 0)
                    {
                        return "Not upgraded: that exact script is in " + Path.GetFileName(full) + " more than once, so it is not clear which one to replace.";
                    }
                    // Line number of the match, counted from 1, only for the log.
                    int line = norm.Substring(0, at).Count(ch => ch == '\n') + 1;
                    string next = norm.Substring(0, at) + block.Replace("\r", "").TrimEnd('\n') + norm.Substring(at + want.Length);
                    string problem = Model.EwpYaml.Check(next, data);
                    if (problem != null)
                    {
                        return "Not saved: " + Path.GetFileName(full) + " would not load with this change. " + problem;
                    }
                    // Keep what the file had before: which line ending it uses and whether it
                    // carried a BOM.
                    byte[] lead = new byte[3];
                    bool bom;
                    // The encoding is read from the raw first three bytes, because ReadAllText has
                    // already removed any BOM from the text.
                    using (FileStream s = File.OpenRead(full)) { s.Read(lead, 0, 3); }
                    bom = lead[0] == 0xEF && lead[1] == 0xBB && lead[2] == 0xBF;
                    // Text was handled with "\n" only; a file that had any CRLF is written back
                    // with CRLF throughout.
                    WriteAtomic(full, crlf ? next.Replace("\n", "\r\n") : next, bom);
                    Plugin.Log.LogInfo("Saved " + (data ? "a data entry" : "a script") + " in place: " + full + ", line " + line + ".");
                    return null;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Upgrade write failed (" + rel + "): " + e);
                    return "Could not write the file on the server: " + e.Message;
                }
            }
        }

        /// <summary>Writes one of the EWP files whole. The file must still hold exactly the text
        ///    the caller read, or the save is refused. Only files under config\expand_world and
        ///    yaml files under config\data are reachable, the same as for ReplaceInPlace.
        ///    Returns null on success, otherwise what the editor should tell the user.</summary>
        public static string WriteWhole(bool data, string rel, string expectedOld, string next)
        {
            // The comparison ignores CR and trailing newlines or spaces, so only a real edit
            // counts as a change on disk.
            string norm(string s) { return (s ?? "").Replace("\r", "").TrimEnd('\n', ' '); }
            lock (Io)
            {
                try
                {
                    string rel2 = (rel ?? "").Replace('\\', '/');
                    string full = rel2.StartsWith("data/") ? DataDirTarget(rel2, out string wrong) : Target(data, rel2, out wrong);
                    // An empty path would resolve to the default file through Target; WriteWhole
                    // needs a named file.
                    if (full == null || string.IsNullOrWhiteSpace(rel2)) { return "Not saved. " + (wrong ?? "No file was chosen."); }
                    bool existed = File.Exists(full);
                    string onDisk = existed ? File.ReadAllText(full) : "";
                    if (!existed)
                    {
                        // A missing file is created only when the caller also read it as empty.
                        if ((expectedOld ?? "").Length > 0)
                        {
                            return "Not saved: " + Path.GetFileName(full) + " is not on the server any more. Press 'Read files again'.";
                        }
                    }
                    if (existed && norm(onDisk) != norm(expectedOld))
                    {
                        return "Not saved: " + Path.GetFileName(full) + " changed on the server since it was read. Press 'Read files again'.";
                    }
                    // Saved text always ends with exactly one newline.
                    string text = (next ?? "").Replace("\r", "").TrimEnd('\n') + "\n";
                    // Files under data/ are checked as data even when the caller passed false.
                    string problem = Model.EwpYaml.Check(text, data || rel2.StartsWith("data/"));
                    if (problem != null)
                    {
                        return "Not saved: " + Path.GetFileName(full) + " would not load with this change. " + problem;
                    }
                    bool crlf = onDisk.Contains("\r\n");
                    bool bom = false;
                    if (existed)
                    {
                        byte[] lead = new byte[3];
                        using (FileStream s = File.OpenRead(full)) { s.Read(lead, 0, 3); }
                        bom = lead[0] == 0xEF && lead[1] == 0xBB && lead[2] == 0xBF;
                    } else { Directory.CreateDirectory(Path.GetDirectoryName(full)); }
                    WriteAtomic(full, crlf ? text.Replace("\n", "\r\n") : text, bom);
                    Plugin.Log.LogInfo((existed ? "Saved " : "Created ") + full + ".");
                    return null;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Write failed (" + rel + "): " + e);
                    return "Could not write the file on the server: " + e.Message;
                }
            }
        }

        public static string ReadAllBlocks(bool data, List<KeyValuePair<string, string>> where)
        {
            StringBuilder all = new System.Text.StringBuilder();
            foreach (string f in Eligible(data))
            {
                if (!File.Exists(f)) { continue; }
                string text;
                try { text = File.ReadAllText(f); }
                catch (Exception e) { Plugin.Log.LogWarning("Read failed: " + e.Message); continue; }
                foreach (var b in YamlBlocks.Extract(text))
                {
                    // The first file holding an id wins; a later duplicate is neither listed nor
                    // returned.
                    if (where.Any(w => w.Key == b.Id)) { continue; }
                    where.Add(new KeyValuePair<string, string>(b.Id, Relative(f)));
                    all.Append(b.Text.Replace("\r", "").TrimEnd('\n')).Append('\n');
                }
            }
            return all.ToString();
        }

        private static readonly System.Text.RegularExpressions.Regex NameLine
            = new System.Text.RegularExpressions.Regex(@"^-\s+name:\s*[""']?([^""'#\r\n]+?)[""']?\s*(#.*)?$", System.Text.RegularExpressions.RegexOptions.Multiline);
        private static readonly System.Text.RegularExpressions.Regex GroupLine
            = new System.Text.RegularExpressions.Regex(@"^-\s+(?:valueGroup|value):\s*[""']?([^""',#\r\n]+)", System.Text.RegularExpressions.RegexOptions.Multiline);

        /// <summary>Every expand file and every yaml file under config\data, sorted, for listings and searches.</summary>
        public static List<string> AllFiles()
        {
            var list = new List<string>();
            try
            {
                if (Directory.Exists(Dir))
                {
                    list.AddRange(Directory.GetFiles(Dir, "expand_prefabs*.yaml", SearchOption.AllDirectories));
                    list.AddRange(Directory.GetFiles(Dir, "expand_data*.yaml", SearchOption.AllDirectories));
                }
                string opt = Path.Combine(BepInEx.Paths.ConfigPath, "data");
                if (Directory.Exists(opt)) { list.AddRange(Directory.GetFiles(opt, "*.yaml", SearchOption.AllDirectories)); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Listing EWP files failed: " + e.Message); }
            // A file matched by both expand patterns appears only once, and ordinal order keeps
            // listings stable.
            return list.Distinct().OrderBy(f => f).ToList();
        }

        /// <summary>The path relative to the config folder, or the file name when it is outside it.</summary>
        public static string Relative(string full)
        {
            string start = BepInEx.Paths.ConfigPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // The comparison is case-sensitive; a differently cased path counts as outside and
            // falls back to its file name.
            if (!full.StartsWith(start)) { return Path.GetFileName(full); }
            return full.Substring(start.Length).Replace('\\', '/');
        }

        public static string SafeRead(string path, int cap = 300000)
        {
            try
            {
                string t = File.ReadAllText(path);
                // Longer files are cut at cap characters, 300000 by default, with a marker line,
                // so the view stays small; read errors come back as a comment line.
                return t.Length > cap ? t.Substring(0, cap) + "\n# (cut: file too big to show)" : t;
            }
            catch (Exception e) { return "# could not read: " + e.Message; }
        }

        /// <summary>Every entry name and group name in all files, sorted.</summary>
        public static List<string> DataNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in AllFiles())
            {
                string text = SafeRead(f);
                foreach (Match m in NameLine.Matches(text)) { names.Add(m.Groups[1].Value.Trim()); }
                foreach (Match m in GroupLine.Matches(text)) { names.Add(m.Groups[1].Value.Trim()); }
            }
            return names.OrderBy(n => n).ToList();
        }

        /// <summary>Writes the text to a temporary file first and then puts it in place, so the
        ///    file is never seen half-written.</summary>
        private static void WriteAtomic(string path, string text, bool bom = false)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(bom));
            // File.Replace swaps into an existing file in one step; a new file has nothing to
            // replace, so it is moved into place.
            if (File.Exists(path)) { File.Replace(tmp, path, null); }
            else { File.Move(tmp, path); }
        }

        private static readonly object Io = new object();
    }
}
