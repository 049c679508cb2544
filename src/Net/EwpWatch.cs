/*
 * Connects this mod to Expand World Prefabs at run time through reflection and Harmony, so nothing
 * here links against it directly. SavedKeys reads EWP's saved keys live from its static
 * dictionary, or from ewp_data.yaml when that fails, and writes only through EWP's own SetValue.
 * It also remembers which player name sits behind each peer host name. EwpLogTap collects EWP's
 * warnings and errors into one shared list capped at 150 lines, from the live log and once from
 * LogOutput.log. Trace patches EWP's script-run methods and queues one line per run while any peer
 * watches; Flush then sends the queue to each watcher at most once a second.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UIScriptingForEWP.Net;

/// <summary>
/// EWP's saved keys (Service.DataStorage).
/// Read by reflection - no hard dependency on EWP.
/// </summary>
internal static class SavedKeys
{
    static bool s_looked;
    static System.Reflection.MethodInfo s_set;
    static System.Reflection.FieldInfo s_db;

    static void Look()
    {
        // The flag is set before the try, so a failed lookup or a missing EWP is not retried on
        // every call.
        if (s_looked) return;
        s_looked = true;
        try
        {
            System.Type t = System.AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "ExpandWorldPrefabs")
                ?.GetType("Service.DataStorage", false);
            // Only a public static SetValue(string, string) counts; without it s_set stays null,
            // CanEdit is false and Set refuses.
            s_set = t?.GetMethod("SetValue", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                null, new[] { typeof(string), typeof(string) }, null);
            s_db = t?.GetField("Database", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("EWP saved keys API not found: " + e.Message); }
    }

    /// <summary>
    /// A readable Database alone does not make keys editable; only the found setter does.
    /// </summary>
    public static bool CanEdit { get { Look(); return s_set != null; } }

    /// <summary>The saved keys, live (EWP's dictionary) or, failing that, read off the file.</summary>
    public static List<KeyValuePair<string, string>> Read(out bool live)
    {
        Look();
        live = false;
        try
        {
            // A field that is missing or is not an IDictionary gives null here, and the keys are
            // then read from the file.
            var db = s_db?.GetValue(null) as System.Collections.IDictionary;
            if (db != null)
            {
                live = true;
                var l = new List<KeyValuePair<string, string>>();
                foreach (System.Collections.DictionaryEntry e in db)
                    l.Add(new KeyValuePair<string, string>(
                        System.Convert.ToString(e.Key), System.Convert.ToString(e.Value)));
                // Both sources are sorted by key, so the list looks the same whichever one
                // answered.
                return l.OrderBy(k => k.Key).ToList();
            }
        }
        catch { /* fall through to the file */ }

        var file = new List<KeyValuePair<string, string>>();
        try
        {
            string path = System.IO.Path.Combine(FileStore.Dir, "ewp_data.yaml");
            if (System.IO.File.Exists(path))
                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    // The split is at the last ": ", e.g. "a": "b" gives key a and value b once
                    // the quotes are trimmed.
                    int cut = raw.LastIndexOf(": ", System.StringComparison.Ordinal);
                    // A line with no ": " at all, one where it comes first (cut 0) and a # comment
                    // line are all skipped.
                    if (cut <= 0 || raw.TrimStart().StartsWith("#")) continue;
                    file.Add(new KeyValuePair<string, string>(
                        raw.Substring(0, cut).Trim().Trim('"', '\''), raw.Substring(cut + 2).Trim().Trim('"', '\'')));
                }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Reading ewp_data.yaml failed: " + e.Message); }
        return file.OrderBy(k => k.Key).ToList();
    }

    /// <summary>Returns null on success, a reason otherwise. "*" wildcards are refused.</summary>
    public static string Set(string key, string value)
    {
        Look();
        key = (key ?? "").Trim();
        // A blank key or one with "*" is refused before EWP is called.
        if (key.Length == 0 || key.Contains("*"))
            return "Not changed: pick one exact key.";
        if (s_set == null)
            return "Not changed: this EWP version has no safe way to edit saved keys (the file is rewritten "
                 + "from memory).";
        // Invoke wraps the setter's exception, so the inner message is the one reported; a null
        // return means success.
        try { s_set.Invoke(null, new object[] { key, value ?? "" }); return null; }
        catch (System.Exception e) { return "Not changed: " + (e.InnerException ?? e).Message; }
    }

    // ----- who is behind an id -----
    // Peer host names mapped to player names, also under the part after the first '_';
    // a name learned once stays.
    static readonly Dictionary<string, string> Names =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

    public static void TrackPeers()
    {
        if (ZNet.instance == null) return;
        foreach (ZNetPeer p in ZNet.instance.GetPeers())
        {
            try
            {
                string uid = p != null ? p.m_socket?.GetHostName() : null;
                if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(p.m_playerName)) continue;
                Names[uid] = p.m_playerName;
                // A host name like "x_123" is also stored under "123"; the check us > 0 skips
                // names that begin with '_'.
                int us = uid.IndexOf('_');
                if (us > 0) Names[uid.Substring(us + 1)] = p.m_playerName;
            }
            catch { /* odd peers exist during joins */ }
        }
    }

    /// <summary>
    /// A null or unknown id gives an empty string, never null.
    /// </summary>
    public static string NameOf(string id) => Names.TryGetValue(id ?? "", out string n) ? n : "";
}

/// <summary>
/// EWP's errors and warnings: the live ones from its log source, plus the ones it logged
/// before this listener existed, read from BepInEx's LogOutput.log. [Info] lines are left out.
/// </summary>
internal sealed class EwpLogTap : BepInEx.Logging.ILogListener
{
    public static readonly List<string> Lines = new List<string>();
    static EwpLogTap s_tap;
    static bool s_backfilled;

    public static void Install()
    {
        // Repeated calls register the listener only once.
        if (s_tap != null) return;
        s_tap = new EwpLogTap();
        BepInEx.Logging.Logger.Listeners.Add(s_tap);
    }

    public void LogEvent(object sender, BepInEx.Logging.LogEventArgs e)
    {
        try
        {
            if (e?.Source == null || e.Source.SourceName != "Expand World Prefabs") return;
            // Error-class only: [Info] lines would drown the handful that matter.
            if ((e.Level & (BepInEx.Logging.LogLevel.Error | BepInEx.Logging.LogLevel.Fatal
                          | BepInEx.Logging.LogLevel.Warning)) == 0) return;
            lock (Lines)
            {
                // Each line starts with a 9-character "HH:mm:ss " stamp, which BackfillOnce strips
                // off when it compares lines.
                Lines.Add($"{System.DateTime.Now:HH:mm:ss} {(e.Level == BepInEx.Logging.LogLevel.Warning ? "warning" : "error")}: {e.Data}");
                // Only the newest 150 lines are kept, so the oldest go first.
                if (Lines.Count > 150) Lines.RemoveRange(0, Lines.Count - 150);
            }
        }
        catch { }
    }

    /// <summary>ILogListener: nothing to release.</summary>
    public void Dispose() { }

    /// <summary>
    /// A matching log line reads like "[Warning:Expand World Prefabs] text": the level sits between
    /// '[' and this tag, and the message follows it.
    /// </summary>
    const string TagErr = ":Expand World Prefabs]";

    /// <summary>
    /// BepInEx's LogOutput.log holds lines EWP logged BEFORE this listener existed (its
    /// plugin loads first). Read them once; the live listener covers the rest.
    /// </summary>
    public static void BackfillOnce()
    {
        if (s_backfilled) return;
        // Also set before the try, so the log file is read at most once, even when reading fails.
        s_backfilled = true;
        try
        {
            string path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log");
            if (!System.IO.File.Exists(path)) return;
            string text;
            // The shared read and write access lets the log be read while BepInEx still has it
            // open for writing.
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open,
                                                     System.IO.FileAccess.Read,
                                                     System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
            using (var sr = new System.IO.StreamReader(fs)) text = sr.ReadToEnd();

            var found = new List<string>();
            // Carriage returns are removed first, so CRLF and LF files split the same way.
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                int at = raw.IndexOf(TagErr, System.StringComparison.Ordinal);
                if (at < 0 || !raw.StartsWith("[")) continue;
                string level = raw.Substring(1, at - 1).Trim().ToLowerInvariant();
                if (level != "error" && level != "warning" && level != "fatal") continue;  // never [Info]
                // Fatal is shown as "error", the same wording the live listener uses.
                found.Add((level == "warning" ? "warning" : "error") + ": " + raw.Substring(at + TagErr.Length).Trim());
            }
            lock (Lines)
            {
                // "12:00:01 error: x" becomes "error: x" for the comparison, so a line already
                // caught live is not added again.
                var have = new HashSet<string>(Lines.Select(l => l.Length > 9 ? l.Substring(9) : l));
                var fresh = found.Where(f => !have.Contains(f)).Select(f => "(log) " + f).ToList();
                // Back-filled lines are older and go at the front with a "(log) " mark; repeats
                // inside the file itself are all kept.
                Lines.InsertRange(0, fresh);
                // Trimming from the front drops back-filled lines before any live ones.
                if (Lines.Count > 150) Lines.RemoveRange(0, Lines.Count - 150);
            }
            if (Plugin.ClickDebug != null && Plugin.ClickDebug.Value)
                Plugin.Log.LogInfo($"EWP log back-fill: {found.Count} lines from {path}.");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("EWP log back-fill failed: " + e.Message); }
    }
}

/// <summary>
/// Traces the scripts EWP runs (its Manager's Handle/HandleGlobal) to the peers that
/// watch them: the rule, what it ran on, where, and its parameters.
/// </summary>
internal static class Trace
{
    public static bool Available { get; private set; }
    static readonly HashSet<long> Watchers = new HashSet<long>();
    static readonly List<string> Pending = new List<string>();
    /// <summary>
    /// Maps each peer to the Time.time after which its test watch ends.
    /// </summary>
    static readonly Dictionary<long, float> TestUntil = new Dictionary<long, float>();
    static float s_nextFlush;

    public static void Install(HarmonyLib.Harmony h)
    {
        try
        {
            System.Reflection.Assembly ewp = System.AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "ExpandWorldPrefabs");
            System.Type manager = ewp?.GetType("ExpandWorld.Prefab.Manager", false);
            System.Type ruleT = ewp?.GetType("ExpandWorld.Prefab.Rule", false);
            if (manager == null || ruleT == null)
            {
                Plugin.Log.LogInfo("Trace unavailable: EWP Manager/Rule not found.");
                return;
            }
            // These fields may be null; Postfix then uses empty text or no arguments instead of
            // failing.
            s_prefabs = ruleT.GetField("Prefabs");
            s_type    = ruleT.GetField("Type");
            s_args    = ruleT.GetField("Args");

            var pre = new HarmonyLib.HarmonyMethod(typeof(Trace).GetMethod(
                        nameof(Postfix), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
            int n = 0;
            // declared-only: inherited members are not patched
            const System.Reflection.BindingFlags bf = System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.DeclaredOnly;
            foreach (var m in manager.GetMethods(bf))
            {
                var pars = m.GetParameters();
                // Postfix relies on this shape: argument 0 is the rule, and argument 2 may be a
                // ZDO or a Vector3.
                if ((m.Name != "Handle" && m.Name != "HandleGlobal") || pars.Length < 3 || pars[0].ParameterType != ruleT) continue;
                h.Patch(m, postfix: pre);
                n++;
            }
            Available = n > 0;
            Plugin.Log.LogInfo(Available ? $"Trace ready ({n} EWP methods)." : "Trace unavailable: EWP's script-run method was not found.");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Trace unavailable: " + e.Message); }
    }

    public static void Watch(long peer, bool on)
    {
        lock (Watchers) { if (on) Watchers.Add(peer); else Watchers.Remove(peer); }
    }

    public static void WatchForTest(long peer)
    {
        Watch(peer, true);
        // Every call pushes the deadline 15 seconds past now; Flush clears the watch after that.
        TestUntil[peer] = Time.time + 15f;      // a test run reads the result without staying on
    }

    /// <summary>
    /// The per-call parameters: the string[] field of the call's second argument whose name
    /// holds "args", or its only string[] field. Looked up once per type.
    /// </summary>
    static readonly Dictionary<System.Type, System.Reflection.FieldInfo> s_fnArgs =
        new Dictionary<System.Type, System.Reflection.FieldInfo>();

    static string[] FnArgs(object f)
    {
        if (f == null) return null;
        System.Type t = f.GetType();
        // A type is searched once, and a null result is cached too, so a type without a match is
        // not searched again.
        if (!s_fnArgs.TryGetValue(t, out System.Reflection.FieldInfo fld))
        {
            // this level first, then up
            for (System.Type c = t; c != null && fld == null; c = c.BaseType)
            {
                var strArrs = c.GetFields(System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.DeclaredOnly)
                    .Where(q => q.FieldType == typeof(string[])).ToList();
                // A string[] field whose name holds "args" (any case) wins; otherwise a level with
                // exactly one string[] field gives that one; otherwise the search moves to the
                // base type.
                fld = strArrs.FirstOrDefault(q => q.Name.IndexOf("args", System.StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? (strArrs.Count == 1 ? strArrs[0] : null);
            }
            s_fnArgs[t] = fld;
        }
        return fld?.GetValue(f) as string[];
    }

    static System.Reflection.FieldInfo s_prefabs, s_type, s_args;
    static void Postfix(object[] __args)
    {
        // With nobody watching, each EWP run returns here before any reflection is done.
        if (Watchers.Count == 0) return;
        try
        {
            object rule = __args[0];
            string prefab = s_prefabs?.GetValue(rule) as string ?? "";
            string type = s_type?.GetValue(rule)?.ToString().ToLowerInvariant() ?? "";
            string[] fnArgs = s_args?.GetValue(rule) as string[];
            // A Type of "X" with Args {"a","b"} gives "x, a b"; with no Args it gives just "x".
            string call = type + ((fnArgs != null && fnArgs.Length > 0) ? (", " + string.Join(" ", fnArgs)) : "");
            string where = "";
            string pos = "";
            if (__args.Length > 2 && __args[2] is ZDO zdo)
            {
                where = ZNetScene.instance?.GetPrefab(zdo.GetPrefab())?.name ?? zdo.GetPrefab().ToString();
                Vector3 p = zdo.GetPosition();
                // The position is written x, z, y, the two ground axes first and then the height,
                // rounded to whole units.
                pos = $"{p.x:0},{p.z:0},{p.y:0}";
            }
            else if (__args.Length > 2 && __args[2] is Vector3 v)
                pos = $"{v.x:0},{v.z:0},{v.y:0}";

            string line = $"{System.DateTime.Now:HH:mm:ss} ran: script [{prefab} | {call}]" +
                          (where.Length > 0 ? " on " + where : "") + (pos.Length > 0 ? " at " + pos : "");
            var args = __args.Length > 1 ? FnArgs(__args[1]) : null;
            // The call's own parameters are appended as "[a][b]".
            if (args != null && args.Length > 0) line += " pars=[" + string.Join("][", args) + "]";
            // At most 400 lines wait between flushes; any more runs in that time are dropped.
            lock (Pending) { if (Pending.Count < 400) Pending.Add(line); }
        }
        catch { }
    }

    /// <summary>Sends the pending lines to the watchers, at most once a second.</summary>
    public static void Flush()
    {
        // Calls within a second of the last flush return at once, before the expiry check and the
        // sending.
        if (Time.time < s_nextFlush) return;
        s_nextFlush = Time.time + 1f;
        // The loop runs over a copy so entries can be removed; an expired test watch ends unless
        // the peer is in Rpc.TraceOn.
        foreach (var kv in TestUntil.ToList())
            if (Time.time > kv.Value) { TestUntil.Remove(kv.Key); if (!Rpc.TraceOn.Contains(kv.Key)) Watch(kv.Key, false); }
        List<string> lines;
        // The queue is copied and cleared under the lock so Postfix can keep adding lines during
        // the sending; an empty queue sends nothing.
        lock (Pending) { if (Pending.Count == 0) return; lines = new List<string>(Pending); Pending.Clear(); }
        long[] peers;
        // The watcher set is copied under its lock so Watch can change it while lines are being
        // sent.
        lock (Watchers) peers = Watchers.ToArray();
        foreach (long p in peers) Rpc.SendTrace(p, lines);
    }
}
