using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UIScriptingForEWP.Model;
using UnityEngine;

namespace UIScriptingForEWP.Net
{
    // Requests from a client to the server and the server's answers. Only the
    // host and the server's admins get real answers; the admin question itself
    // is answered for anyone.
    internal static class Rpc
    {
        public const string SaveName = "EWPFD_Save";
        public const string DeleteName = "EWPFD_Delete";
        public const string RequestName = "EWPFD_Request";
        public const string FileName = "EWPFD_File";

        // Key values stored on the server (ewp_data.yaml - EWP's own saved keys), so the
        // client can show what the running server really has rather than guess.
        public static List<SavedKey> Keys = new List<SavedKey>();

        // Where the shown key values came from: EWP's own memory or the file on disk.
        public static string KeysSource = "";

        // One saved key as the server reports it.
        public sealed class SavedKey
        {
            public string Key;          // the full key, as stored
            public string Value;
            public string Player;       // empty for a global key (the part before '/' in the file)
            public string PlayerName;   // who the server believes owns the id, from EWP
            public string Short;        // the part after '/'
        }

        // Whether the running EWP lets the saved values be edited from outside.
        public static bool KeysEditable;

        private const int OpMine = 1;
        private const int OpCheck = 2;
        private const int OpTraceOn = 3;
        private const int OpTraceOff = 4;
        private const int OpTest = 5;
        private const int OpTrace = 6;
        private const int OpKeys = 7;
        private const int OpKeySet = 8;
        private const int OpMessage = 9;
        private const int OpAmIAdmin = 10;
        private const int OpWriteFile = 11;

        // Peers that asked the server for the live trace.
        public static readonly HashSet<long> TraceOn = new HashSet<long>();

        private static ZRoutedRpc s_registeredOn;
        // Bumped whenever the server's answer changes what the window should
        // show (the window skips an unchanged tick rather than refill its lists).
        public static int Version;
        public static int MineReplies, MineBeforeSave;
        public static Action<bool, string> OnMessage;

        public static void RequestKeys() => Send(RequestName, P(w => { w.Write(OpKeys); }));
        public static void SetKey(string key, string value) =>
            Send(RequestName, P(w => { w.Write(OpKeySet); w.Write(key ?? ""); w.Write(value ?? ""); }));

        public static void EnsureRegistered()
        {
            var r = ZRoutedRpc.instance;
            // Registration is kept per ZRoutedRpc instance, so joining a new world, which brings a
            // new instance, registers again and resets the admin answer below. Calling this again
            // for the same instance does nothing.
            if (r == null || r == s_registeredOn) return;
            s_registeredOn = r;
            r.Register<ZPackage>(SaveName, (sender, pkg) => Guard(sender, () => ServerSave(sender, pkg)));
            r.Register<ZPackage>(DeleteName, (sender, pkg) => Guard(sender, () => ServerDelete(sender, pkg)));
            r.Register<ZPackage>(RequestName, (sender, pkg) =>
            {
                // The admin question is answered for anyone, admin or not.
                if (IsServer && PeekOp(pkg) == OpAmIAdmin) { ServerAmIAdmin(sender); return; }
                Guard(sender, () => ServerRequest(sender, pkg));
            });
            // A new world means the previous server's admin answer and EWP version no longer
            // apply, so TickAdminAsk asks again.
            AmIAdminAsked = false;
            AmIAdminAnswered = false;
            ServerIsAdmin = false; ServerEwpSaysVersion = null;
            // Answers arrive on this name both on clients and, through Reply, on the host itself.
            // They are not guarded, because they only update what this client shows.
            r.Register<ZPackage>(FileName, (sender, pkg) => ClientFile(pkg));
            Plugin.Log.LogInfo("RPCs registered.");
        }

        // Whether the server has answered the question at all yet.
        public static bool AdminAnswered => AmIAdminAnswered;

        // Whether this player may use the tool: the host, a player the server said
        // is an admin, or one on the admin list the client received.
        public static bool IsLocalAdmin()
        {
            var z = ZNet.instance;
            if (z == null) return false;
            if (z.IsServer()) return true;
            if (AmIAdminAnswered && ServerIsAdmin) return true;
            return AdminListContains();
        }
        // Whether the local user is on the admin list known to the client.
        static bool AdminListContains()
        {
            try
            {
                var list = ZNet.instance.GetAdminList();
                if (list == null || list.Count == 0) return false;
                var local = UserInfo.GetLocalUser();
                if (local == null) return false;
                var id = local.UserId;
                if (!id.IsValid) return false;
                // The admin list may hold the user id in either of its two printed forms, so both
                // are tried.
                return list.Contains(id.ToString())
                    || list.Contains(id.m_userID.ToString());
            }
            catch { return false; }
        }

        // Asks the server once per world whether this player is an admin.
        public static void TickAdminAsk()
        {
            if (AmIAdminAsked || ZRoutedRpc.instance == null || ZNet.instance == null
                || Player.m_localPlayer == null) return;
            // The host answers for itself.
            if (ZNet.instance.IsServer()) { AmIAdminAsked = true; return; }
            EnsureRegistered();
            // EnsureRegistered may have just reset AmIAdminAsked, so the flag is checked again
            // before it is set for this world.
            if (AmIAdminAsked) return;
            AmIAdminAsked = true;
            if (Plugin.ClickDebug != null && Plugin.ClickDebug.Value)
                Plugin.Log.LogInfo("Asking the server: am I admin?");
            var pkg = P(w => w.Write(OpAmIAdmin));
            // Writing left the read position at the end; the receiver reads from the start.
            pkg.SetPos(0);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId, RequestName, pkg);
        }
        static bool AmIAdminAsked, AmIAdminAnswered, ServerIsAdmin;
        // What the server said about its own EWP when asked.
        static string ServerEwpSaysVersion;

        // The opcode of a request, without consuming it (the package is still whole when
        // the same handler goes on to read it).
        static int PeekOp(ZPackage p)
        {
            // Moves the read position past the opcode, and SetPos(0) puts it back.
            var op = p.ReadInt();
            p.SetPos(0);
            return op;
        }
        static void ServerAmIAdmin(long sender)
        {
            var yes = IsAdmin(sender);
            if (Plugin.ClickDebug != null && Plugin.ClickDebug.Value)
                Plugin.Log.LogInfo($"AmIAdmin from {sender}: {yes}.");
            Reply(sender, P(w => { w.Write(OpAmIAdmin); w.Write(yes);
                w.Write(LocalEwpVersion() ?? ""); }));
        }
        static string LocalEwpVersion()
        {
            try
            {
                // Empty when EWP is not loaded, null when the lookup throws. Callers treat both as
                // "unknown".
                return BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                    "expand_world_prefabs", out var i) ? i.Metadata.Version.ToString() : "";
            }
            catch { return null; }
        }
        // The EWP the server is running: its own value on the server, the server's answer
        // on a client (null until answered).
        public static string ServerEwpVersion => IsServer ? LocalEwpVersion() : ServerEwpSaysVersion;
        // True when the running server's EWP is older than 1.65.0.
        public static bool ServerEwpOlder
        {
            get
            {
                var v = ServerEwpVersion;
                // An unknown version, null or empty, never counts as older.
                return !string.IsNullOrEmpty(v) && Legacy.Older(v, Plugin.TargetEwp);
            }
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
        private static long ServerId => ZNet.instance?.GetServerPeer()?.m_uid ?? 0;
        private static long LocalId => ZNet.GetUID();

        // ----- sending a request --------------------------------------------

        // Saves a block on the server; with replaceOld set, that text in file is replaced in place.
        public static void Save(bool data, string id, string block,
            string file = "", string replaceOld = "")
        {
            // Snapshot of the reply counter before the request. A caller can tell the save has
            // been answered once MineReplies goes past it.
            MineBeforeSave = MineReplies;
            Send(SaveName, P(w => { w.Write(data); w.Write(id); w.Write(block);
                w.Write(file ?? ""); w.Write(replaceOld ?? ""); }));
        }

        public static void Delete(bool data, string id)
            => Send(DeleteName, P(w => { w.Write(data); w.Write(id); }));

        public static void RequestMine()   => Send(RequestName, P(w => w.Write(OpMine)));
        public static void RequestCheck()  => Send(RequestName, P(w => w.Write(OpCheck)));
        // Replaces a whole file on the server.
        public static void WriteFile(bool data, string rel, string old, string next)
        {
            // Same snapshot as in Save, because the answer also comes back as an OpMine reply.
            MineBeforeSave = MineReplies;
            Send(RequestName, P(w => { w.Write(OpWriteFile); w.Write(data);
                w.Write(rel ?? ""); w.Write(old ?? ""); w.Write(next ?? ""); }));
        }
        public static void SetTrace(bool on) => Send(RequestName, P(w => w.Write(on ? OpTraceOn : OpTraceOff)));
        public static void Test(string prefab, string trigger) =>
            Send(RequestName, P(w => { w.Write(OpTest); w.Write(prefab ?? ""); w.Write(trigger ?? ""); }));

        // Build a package from whatever the caller wants to put in it.
        private static ZPackage P(Action<ZPackage> fill)
        {
            var p = new ZPackage();
            fill(p);
            return p;
        }

        // A request that goes unanswered within a few seconds means the server
        // is not running this tool, or dropped us (bad config). Without this the
        // window just spins forever with no explanation.
        private static string s_pending;
        private static float s_pendingSince;
        public static void CheckTimeout()
        {
            // Warns once per request: s_pending is cleared here, so later ticks stay quiet until
            // the next Send. For example, a request sent at 10.0 s is reported at the first tick
            // at or after 15.0 s.
            if (s_pending == null || Time.realtimeSinceStartup - s_pendingSince < 5f) return;
            var what = s_pending; s_pending = null;
            Plugin.Log.LogWarning($"No answer to {what} within 5 s (server={IsServer}).");
            OnMessage?.Invoke(false, Loc.F("net.no_answer",
                "The server didn't answer. Check that {0} is installed on the server and that you are an admin there.",
                "EWP for Dummies"));
        }

        private static void Send(string name, ZPackage pkg)
        {
            // Only the latest request is tracked. A newer Send replaces the older one, and any
            // answer clears it.
            s_pending = name; s_pendingSince = Time.realtimeSinceStartup;
            if (Plugin.ClickDebug != null && Plugin.ClickDebug.Value)
                Plugin.Log.LogInfo($"Request {name} ({pkg.Size()} bytes), server={IsServer}.");
            if (ZRoutedRpc.instance == null)
            {
                Plugin.Log.LogWarning(name + ": no ZRoutedRpc (not in a world).");
                OnMessage?.Invoke(false, Loc.T("net.not_in_world", "Not connected to a world."));
                return;
            }
            EnsureRegistered();
            // The package is read back from the start, either locally by Dispatch or by the
            // server.
            pkg.SetPos(0);
            // The host is its own server: no admin-list check applies to itself.
            if (IsServer)
            {
                // On the host the request skips Guard and runs directly. Its answer comes back
                // through Reply to LocalId, which calls ClientFile without touching the network.
                try { Dispatch(name, LocalId, pkg); }
                catch (Exception ex)
                {
                    // A failure that throws here produces no answer, so the pending request is
                    // cleared to stop the timeout message from following the error.
                    s_pending = null;
                    Plugin.Log.LogWarning($"{name} failed on the host: {ex}");
                    OnMessage?.Invoke(false, Loc.F("net.request_failed", "The request failed: {0}", ex.Message));
                }
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId, name, pkg);
        }

        private static void Dispatch(string name, long sender, ZPackage p)
        {
            // Every name other than Save and Delete, including the file-answer name, is handled as
            // a request here.
            if (name == SaveName) ServerSave(sender, p);
            else if (name == DeleteName) ServerDelete(sender, p);
            else ServerRequest(sender, p);
        }

        // Only the host itself and admins listed on this server get a real
        // answer; everyone else is answered with a plain refusal.
        private static void Guard(long sender, Action act)
        {
            // On a client this handler drops the call without answering, so the sender's timeout
            // message is what tells them.
            if (!IsServer) { Plugin.Log.LogWarning("RPC ignored: this is not the server."); return; }
            if (!IsAdmin(sender))
            {
                Plugin.Log.LogWarning($"RPC from {sender} refused: not an admin.");
                Reply(sender, P(w => { w.Write(OpMessage); w.Write(false);
                    w.Write("Only admins can use EWP for Dummies on this server."); }));
                return;
            }
            try { act(); }
            catch (Exception ex)
            {
                Plugin.Log.LogError("RPC failed: " + ex);
                Reply(sender, P(w => { w.Write(OpMessage); w.Write(false);
                    w.Write("The server hit an error: " + ex.Message); }));
            }
        }

        private static bool IsAdmin(long sender)
        {
            // The host's own uid is always admin. This is how host requests that go through Guard
            // pass.
            if (sender == ZNet.GetUID()) return true;
            var peer = ZNet.instance.GetPeer(sender);
            // A peer with no socket, or one that has left, is treated as not an admin.
            if (peer?.m_socket == null) return false;
            var host = peer.m_socket.GetHostName();
            // The admin list is matched against the peer's host name, and a failed lookup counts
            // as not an admin.
            try { return ZNet.instance.IsAdmin(host); }
            catch { return false; }
        }

        private static void Reply(long target, ZPackage pkg)
        {
            pkg.SetPos(0);
            // A reply to ourselves is read in place, because routing it through the network to
            // LocalId is not needed.
            if (target == LocalId) ClientFile(pkg);
            else ZRoutedRpc.instance.InvokeRoutedRPC(target, FileName, pkg);
        }

        // ----- server side ---------------------------------------------------

        // A script save with a file and old text replaces that text in place;
        // everything else goes through FileStore.Change.
        private static void ServerSave(long sender, ZPackage p)
        {
            var data = p.ReadBool(); var id = p.ReadString(); var block = p.ReadString();
            var file = ""; var replaceOld = "";
            // The last two fields are optional. A package that ends early reads them as empty,
            // which makes the save a plain FileStore.Change.
            try { file = p.ReadString(); } catch { }
            try { replaceOld = p.ReadString(); } catch { }
            // Replacing in place applies only to scripts that come with old text. Data presets,
            // and scripts without old text, always go through Change.
            var err = !data && replaceOld.Length > 0 ? FileStore.ReplaceInPlace(file, replaceOld, block)
                                                     : FileStore.Change(data, id, block, file);
            // The same condition as above, so this message is only sent for a successful in-place
            // replacement. A failed one falls through to the shared error path.
            if (!data && replaceOld.Length > 0 && err == null)
            {
                SendMine(sender, true, "Saved in place in " + Path.GetFileName(file) + ".");
                return;
            }
            if (err != null) Plugin.Log.LogWarning($"Save {(data ? "data" : "script")} {id} failed: {err}");
            SendMine(sender, err == null, err ?? (data
                ? "Data preset saved on the server."
                : "Saved on the server; EWP reloads it."));
        }

        private static void ServerDelete(long sender, ZPackage p)
        {
            var data = p.ReadBool(); var id = p.ReadString();
            // A null block asks Change to delete.
            var err = FileStore.Change(data, id, null, null);
            SendMine(sender, err == null, err ?? "Deleted on the server.");
        }

        private static void ServerRequest(long sender, ZPackage p)
        {
            var op = p.ReadInt();
            switch (op)
            {
                case OpAmIAdmin: ServerAmIAdmin(sender); break;
                case OpMine: SendMine(sender, true, ""); break;
                case OpCheck: SendCheck(sender); break;
                case OpWriteFile:
                {
                    var d = p.ReadBool(); var rel = p.ReadString();
                    var o = p.ReadString(); var n = p.ReadString();
                    var err = FileStore.WriteWhole(d, rel, o, n);
                    if (err != null) Plugin.Log.LogWarning($"Write {rel} failed: {err}");
                    SendMine(sender, err == null, err ?? "Saved " + Path.GetFileName(rel)
                        + " on the server; EWP reloads it.");
                    // Sent even when the write failed, so the window always shows what is on disk
                    // now.
                    SendCheck(sender);  // the window's readback was the old file; send the new one
                    break;
                }
                case OpTraceOn:
                case OpTraceOff:
                    // Remember who wants the feed; Trace.Watch decides what gets captured.
                    {
                        var on = op == OpTraceOn;
                        if (on) TraceOn.Add(sender); else TraceOn.Remove(sender);
                        Trace.Watch(sender, on);
                        // Confirm the switch to whoever asked.
                        Reply(sender, P(w => { w.Write(OpMessage);
                            // The ok flag is Trace.Available, so switching the trace on an EWP
                            // without it is reported as a failure. The client also matches the
                            // "Trace unavailable" prefix.
                            w.Write(Trace.Available); w.Write(!Trace.Available ? "Trace unavailable: this EWP version hides its script runner."
                                : on ? "Live trace ON." : "Live trace OFF."); }));
                        break;
                    }
                // Both strings are read in argument order, prefab first and then trigger, matching
                // how Test writes them.
                case OpTest: ServerTest(sender, p.ReadString(), p.ReadString()); break;
                case OpKeys: SendKeys(sender, null); break;
                case OpKeySet:
                    {
                        var key = p.ReadString(); var value = p.ReadString();
                        var err = SavedKeys.Set(key, value);
                        // An empty value deletes the key, so the message reports a deletion. When
                        // an error comes back, it becomes the message instead.
                        SendKeys(sender, err ?? (value.Length == 0 ? $"Deleted saved key '{key}'."
                            : $"Saved key '{key}' = {value}."));
                        break;
                    }
            }
        }

        // The server's scripts and data presets, the data preset names and which
        // file holds each block.
        private static void SendMine(long target, bool ok, string msg)
        {
            var names = FileStore.DataNames();
            var where = new List<KeyValuePair<string, string>>();
            // Both calls add to the same list, so it maps blocks from scripts and from data
            // presets alike.
            var scripts = FileStore.ReadAllBlocks(false, where);
            var datas = FileStore.ReadAllBlocks(true, where);
            Reply(target, P(w =>
            {
                w.Write(OpMine); w.Write(ok); w.Write(msg ?? "");
                w.Write(scripts); w.Write(datas);
                w.Write(names.Count);
                foreach (var n in names) w.Write(n);
                w.Write(where.Count);
                foreach (var kv in where) { w.Write(kv.Key); w.Write(kv.Value); }
            }));
        }

        private static void SendCheck(long target)
        {
            var files = FileStore.AllFiles();
            // The log lines may be filled from another thread, so they are copied under the lock
            // before being packed.
            EwpLogTap.BackfillOnce();
            List<string> log;
            lock (EwpLogTap.Lines) log = new List<string>(EwpLogTap.Lines);
            // Everything the server can see, so setting a mod up by hand starts
            // from what is really installed rather than from an empty list.
            var packed = files.Select(f => new CheckPacket.File { Name = FileStore.Relative(f), Text = FileStore.SafeRead(f, 300000), Mine = FileStore.IsOwnFile(f) }).ToList();
            if (Plugin.ClickDebug != null && Plugin.ClickDebug.Value)
                Plugin.Log.LogInfo($"Check: root {Path.GetFullPath(FileStore.Dir)} (exists {Directory.Exists(FileStore.Dir)}), data dir {Path.Combine(Paths.ConfigPath, "data")}, {files.Count} files, {log.Count} EWP log lines.");
            Reply(target, P(w => { w.Write(OpCheck); CheckPacket.Write(w, packed, log, Trace.Available); }));
        }
        private static void SendKeys(long target, string msg)
        {
            var all = SavedKeys.Read(out var live);
            Reply(target, P(w =>
            {
                w.Write(OpKeys);
                // A message starting with "Not " is sent as a failure, and every other message or
                // no message counts as success. Callers must keep that prefix for errors that
                // should show as failures.
                w.Write(msg == null || !msg.StartsWith("Not "));
                w.Write(msg ?? "");
                w.Write(SavedKeys.CanEdit);
                w.Write(live ? "live (EWP's memory)" : "ewp_data.yaml (file)");
                w.Write(all.Count);
                foreach (var kv in all)
                {
                    w.Write(kv.Key);
                    w.Write(kv.Value);
                    // The owner's name for a key with an id part before '/'.
                    var i = kv.Key.IndexOf('/');
                    // An owner name is looked up only when there is an id before '/'. A key
                    // starting with '/', or with no '/', gets an empty name, matching how the
                    // client splits it.
                    w.Write(i > 0 ? SavedKeys.NameOf(kv.Key.Substring(0, i)) : "");
                }
            }));
        }
        public static void SendTrace(long target, List<string> lines)
        {
            Reply(target, P(w =>
            {
                w.Write(OpTrace);
                // The count is written first, and the client reads exactly that many lines.
                w.Write(lines.Count);
                foreach (var l in lines) w.Write(l);
            }));
        }

        // Spawns the object a script watches for right beside the admin who asked, and
        // remembers it was them, so the trace comes back to them.
        static void ServerTest(long sender, string prefab, string trigger)
        {
            void Msg(bool ok, string m) => Reply(sender, P(w => { w.Write(OpMessage); w.Write(ok); w.Write(m); }));
            trigger = (trigger ?? "").ToLowerInvariant();
            // Only spawning ('create') and removing ('destroy') can be started from a bare prefab.
            if (trigger != "create" && trigger != "destroy")
            {
                Msg(false, "This script's event can't be started by the tool. Do it in game (hit, pick, chat...) with the live trace on.");
                return;
            }
            var template = ZNetScene.instance?.GetPrefab(prefab);
            // Only prefabs with a ZNetView are spawned, so the object gets a ZDO that scripts can
            // see and that DestroyLater can find.
            if (template == null || template.GetComponent<ZNetView>() == null)
            {
                Msg(false, "'" + prefab + "' can't be spawned for a test. Pick one exact object in the script.");
                return;
            }
            Vector3 at;
            if (sender == LocalId && Player.m_localPlayer != null)
                at = Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 3f;
            else
            {
                var peer = ZNet.instance.GetPeer(sender);
                if (peer == null) { Msg(false, "Can't find your position."); return; }
                // A remote peer only reports a reference position, so the spawn is 3 m along world
                // forward (+Z), not the way the player faces.
                at = peer.m_refPos + Vector3.forward * 3f;
            }
            // Set before Instantiate, so the creation itself is already traced back to this
            // sender.
            Trace.WatchForTest(sender);
            var obj = UnityEngine.Object.Instantiate(template, at, Quaternion.identity);
            // Grab the uid now, so the object can still be found through its ZDO later.
            var view = obj.GetComponent<ZNetView>();
            var zdoTag = view != null ? view.GetZDO() : null;
            var uidTag = zdoTag != null ? zdoTag.m_uid : ZDOID.None;
            // Remove it again after two seconds, long enough to trace.
            if (trigger == "destroy")
                Plugin.Instance.StartCoroutine(DestroyLater(obj, uidTag));
            Msg(true, trigger == "destroy"
                ? "Test: spawned " + prefab + " next to you; it is removed in 2 s. Watch the trace below."
                : "Test: spawned " + prefab + " next to you. Watch the trace below.");
        }
        static System.Collections.IEnumerator DestroyLater(GameObject obj, ZDOID uid)
        {
            yield return new UnityEngine.WaitForSeconds(2f);
            // The object is looked up again by uid, because the GameObject may already be gone or
            // unloaded while its ZDO still exists.
            var zdo = uid != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(uid) : null;
            if (zdo != null)
            {
                // Take ownership first so the removal goes through.
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
            // Destroy also covers an object that never had a ZDO. The null check skips an object
            // Unity has already destroyed.
            if (obj != null) UnityEngine.Object.Destroy(obj);
        }

        // The frame in which a save's answer came, for the read that follows it.
        static int s_answeredFrame = -1;

        // The answering half: any answer clears the pending request and updates what
        // the client shows.
        private static void ClientFile(ZPackage p)
        {
            // Any answer clears the pending request before parsing, including a refusal or an
            // answer that can't be read.
            s_pending = null;
            try
            {
                var op = p.ReadInt();
                if (Plugin.ClickDebug != null && Plugin.ClickDebug.Value)
                    Plugin.Log.LogInfo($"Reply op {op} ({p.Size()} bytes).");
                switch (op)
                {
                    case OpMine:
                    {
                        var ok = p.ReadBool(); var msg = p.ReadString();
                        // Read order must match SendMine exactly: ok, msg, scripts, datas, name
                        // count and names, then location count and pairs.
                        ScriptsText = p.ReadString(); DataText = p.ReadString();
                        var n = p.ReadInt();
                        var names = new List<string>();
                        for (int i = 0; i < n; i++) names.Add(p.ReadString());
                        DataNames = names;
                        var m = p.ReadInt();
                        var where = new Dictionary<string, string>();
                        // When a block name is repeated, the later file wins.
                        for (int i = 0; i < m; i++) { var bn = p.ReadString(); where[bn] = p.ReadString(); }
                        BlockFile = where;
                        // MineReplies moving past MineBeforeSave is what tells a caller its save
                        // or write was answered.
                        MineReplies++; Version++;
                        if (msg.Length > 0) { s_answeredFrame = Time.frameCount; OnMessage?.Invoke(ok, msg); }
                        break;
                    }
                    case OpCheck:
                    {
                        List<CheckPacket.File> packed; List<string> log; bool traceAvail;
                        CheckPacket.Read(p, out packed, out log, out traceAvail);
                        // Replaces the file list and the log as a whole. Nothing from the previous
                        // answer is kept.
                        var files = packed.Select(f => new RemoteFile { Name = f.Name, Text = f.Text, Mine = f.Mine }).ToList();
                        TraceAvailable = traceAvail;
                        Files = files; EwpLog = log; Version++;
                        // The read that follows a save, answered in the same frame, leaves the
                        // save's answer on the status line.
                        if (s_answeredFrame != Time.frameCount)
                            OnMessage?.Invoke(true, Loc.F("net.read_files", "Read {0} files from the server.", files.Count));
                        break;
                    }
                    case OpTrace:
                    {
                        var n = p.ReadInt();
                        lock (TraceLines)
                        {
                            for (int i = 0; i < n; i++) TraceLines.Add(p.ReadString());
                            // Only the newest 300 lines are kept. For example, 290 held plus 20
                            // arriving gives 310, and the 10 oldest are dropped.
                            if (TraceLines.Count > 300) TraceLines.RemoveRange(0, TraceLines.Count - 300);
                        }
                        Version++;
                        break;
                    }
                    case OpKeys:
                    {
                        var ok = p.ReadBool(); var msg = p.ReadString();
                        KeysEditable = p.ReadBool(); KeysSource = p.ReadString();
                        var n = p.ReadInt();
                        var list = new List<SavedKey>();
                        for (int i = 0; i < n; i++)
                        {
                            // Read order must match SendKeys: key, value, owner name.
                            var k = new SavedKey { Key = p.ReadString(), Value = p.ReadString(), PlayerName = p.ReadString() };
                            var i2 = k.Key.IndexOf('/');
                            // The same split as the server uses: an id is recognised only when '/'
                            // is past the first character. Otherwise the whole key is Short and
                            // Player is empty.
                            k.Player = i2 > 0 ? k.Key.Substring(0, i2) : "";
                            k.Short = i2 > 0 ? k.Key.Substring(i2 + 1) : k.Key;
                            list.Add(k);
                        }
                        Keys = list; Version++;
                        if (msg.Length > 0) OnMessage?.Invoke(ok, msg);
                        break;
                    }
                    case OpAmIAdmin:
                        ServerIsAdmin = p.ReadBool(); AmIAdminAnswered = true;
                        // The version may be missing from a shorter answer, and it then stays
                        // null, which means unknown.
                        ServerEwpSaysVersion = p.GetPos() < p.Size() ? p.ReadString() : null;
                        Version++;
                        if (Plugin.ClickDebug != null && Plugin.ClickDebug.Value)
                            Plugin.Log.LogInfo("Server says admin=" + ServerIsAdmin + ".");
                        break;
                    case OpMessage:
                    {
                        var ok = p.ReadBool(); var msg = p.ReadString();
                        // The server's EWP hides its script runner: no trace lines will come.
                        if (msg.StartsWith("Trace unavailable"))
                            TraceAvailable = false;
                        OnMessage?.Invoke(ok, msg);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't read the server's answer: " + e);
                OnMessage?.Invoke(false, Loc.F("net.bad_answer", "Couldn't read the server's answer: {0}", e.Message));
            }
        }

        // Which server file holds each block, by block name.
        public static Dictionary<string, string> BlockFile = new Dictionary<string, string>();
        public static string ScriptsText = "", DataText = "";
        public static List<string> DataNames = new List<string>();
        public static List<RemoteFile> Files = new List<RemoteFile>();
        public static List<string> EwpLog = new List<string>();
        /// <summary>
        /// Lock this list when touching it, as the trace handler above does.
        /// </summary>
        public static readonly List<string> TraceLines = new List<string>();
        // False when the server's EWP can't provide the live trace - the
        // client hides that tab rather than open an always-empty log.
        public static bool TraceAvailable = true;
    }
}
