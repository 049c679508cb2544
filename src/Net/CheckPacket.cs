using System;
using System.Collections.Generic;

namespace UIScriptingForEWP.Net
{
    /// <summary>The body of the answer to the expand check, written and read in the same order.</summary>
    internal static class CheckPacket
    {
        /// <summary>One yaml file, exactly as it stands on the server.</summary>
        public sealed class File
        {
            public string Name;
            public string Text;
            public bool Mine;
        }

        /// <summary>Writes the whole check body onto <paramref name="w"/>, in the order the client reads it.</summary>
        public static void Write(ZPackage w, IList<File> files, IList<string> log, bool traceAvailable)
        {
            // The counts go before their items so Read can size its lists; the field order here
            // must match Read exactly.
            w.Write(files.Count);
            foreach (File f in files)
            {
                // Null strings are written as "", so after a round trip the reader never sees
                // null, only "".
                w.Write(f.Name ?? "");
                w.Write(f.Text ?? "");
                w.Write(f.Mine);
            }
            w.Write(log.Count);
            foreach (string line in log) { w.Write(line ?? ""); }
            w.Write(traceAvailable);
        }

        /// <summary>Reads the body written by <see cref="Write"/>, in the same order.</summary>
        public static void Read(ZPackage p, out List<File> files, out List<string> log, out bool traceAvailable)
        {
            // A count that does not match what was written shifts every later read, so both sides
            // must carry the same layout.
            int count = p.ReadInt();
            files = new List<File>(count);
            for (int i = 0; i < count; i++)
            {
                files.Add(new File
                {
                    Name = p.ReadString(),
                    Text = p.ReadString(),
                    Mine = p.ReadBool()
                });
            }
            int loglines = p.ReadInt();
            log = new List<string>(loglines);
            for (int i = 0; i < loglines; i++) { log.Add(p.ReadString()); }
            traceAvailable = p.ReadBool();
        }
    }
}
