// Stand-in for Valheim (the game and its server, global namespace) and Splatform: a world running
// as host with a local player, routed RPCs delivered in the process, a real ZPackage, a prefab
// scene with a handful of prefabs, ZDOs for spawned objects, items, and an admin list.
// StandIn.World starts and leaves it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public interface ISocket { string GetHostName(); }

public sealed class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }
    public void Write(int v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public int ReadInt() => reader.ReadInt32();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public int GetPos() => (int)stream.Position;
    public void SetPos(int p) => stream.Position = p;
    public int Size() => (int)stream.Length;
    public byte[] GetArray() => stream.ToArray();
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; internal set; }
    public const long Everybody = 0L;
    readonly Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();
    /// <summary>Calls sent to remote peers, in order.</summary>
    public readonly List<(long target, string method, object[] args)> Sent = new List<(long, string, object[])>();
    public void Register<T>(string name, Action<long, T> f) => handlers[name] = (s, a) => f(s, (T)a[0]);
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        if (target == ZNet.GetUID() || target == Everybody) Receive(ZNet.GetUID(), name, args);
        if (target != ZNet.GetUID()) Sent.Add((target, name, args));
    }
    /// <summary>A call arriving from a peer; packages are copied as the network would.</summary>
    public void Receive(long sender, string name, params object[] args)
    {
        if (handlers.TryGetValue(name, out var h))
            h(sender, args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray());
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public string m_playerName;
    public Vector3 m_refPos;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; internal set; }
    internal static long s_uid;
    public bool server = true;
    public readonly List<ZNetPeer> Peers = new List<ZNetPeer>();
    public readonly List<string> Admins = new List<string>();
    public static long GetUID() => s_uid;
    public bool IsServer() => server;
    public List<ZNetPeer> GetPeers() => Peers;
    public ZNetPeer GetPeer(long uid) => Peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => server ? null : Peers.FirstOrDefault();
    public List<string> GetAdminList() => Admins;
    public bool IsAdmin(string hostName) => Admins.Contains(hostName);
}

public struct ZDOID
{
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID z && z == this;
    public override int GetHashCode() => (UserID, ID).GetHashCode();
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    internal Vector3 position; internal int prefab; internal long owner;
    public Vector3 GetPosition() => position;
    public int GetPrefab() => prefab;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => owner = uid;
}

public class ZDOMan
{
    public static ZDOMan instance { get; internal set; }
    readonly Dictionary<ZDOID, ZDO> zdos = new Dictionary<ZDOID, ZDO>();
    uint next;
    public static long GetSessionID() => ZNet.s_uid;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var z = new ZDO { m_uid = new ZDOID(GetSessionID(), ++next), position = position, prefab = prefab, owner = GetSessionID() };
        zdos[z.m_uid] = z;
        return z;
    }
    public ZDO GetZDO(ZDOID id) => zdos.TryGetValue(id, out var z) ? z : null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyZDO(ZDO zdo) => zdos.Remove(zdo.m_uid);
}

public class ZNetView : MonoBehaviour
{
    internal ZDO zdo;
    public ZDO GetZDO() => zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; internal set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => StandIn.World.Hash(p.name) == hash);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; internal set; }
    public List<GameObject> m_items = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, AttachAtgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }
    }
}
public class Piece : MonoBehaviour
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
    public Requirement[] m_resources = new Requirement[0];
}
public class WearNTear : MonoBehaviour { public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient } }
public class Character : MonoBehaviour { }
public class Humanoid : Character { }
public class BaseAI : MonoBehaviour { }
public class MonsterAI : BaseAI { }
public class Pickable : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Destructible : MonoBehaviour { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>How far the player walked by keys: the game's use of its input.</summary>
    public float Walked;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Console.IsVisible() && !(Chat.instance?.HasFocus() ?? false);
    internal void GameUpdate() { if (TakeInput() && ZInput.GetButton("Forward")) Walked += 1f; }
}
public class PlayerController : MonoBehaviour
{
    public bool Moved;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;
    internal void GameUpdate() => Moved = TakeInput() && ZInput.GetKey(KeyCode.A);
}
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; internal set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture() { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
    internal void GameUpdate() => UpdateMouseCapture();
}

public static class ZInput
{
    /// <summary>
    /// Only Forward and Jump are bound. Any other button name maps to KeyCode.None, so it never
    /// reads as pressed.
    /// </summary>
    static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode> { ["Forward"] = KeyCode.W, ["Jump"] = KeyCode.Space };
    static KeyCode Of(string name) => Buttons.TryGetValue(name, out var k) ? k : KeyCode.None;
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButton(string name) => Input.GetKey(Of(name));
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonDown(string name) => Input.GetKeyDown(Of(name));
    /// <summary>
    /// Button and key release queries always return false here, so a release is never reported,
    /// unlike the game's input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonUp(string name) => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyUp(KeyCode key, bool logWarning = true) => false;
    public static float Wheel;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetMouseScrollWheel() => Wheel;
}

public class Terminal : MonoBehaviour { }
public class Console : Terminal { public static bool visible; public static bool IsVisible() => visible; }
public class Chat : Terminal { public static Chat instance { get; internal set; } public bool focus; public bool HasFocus() => focus; }
public class TextInput : MonoBehaviour { public static bool visible; public static bool IsVisible() => visible; }

public class UserInfo
{
    public PlatformUserID UserId;
    /// <summary>
    /// The platform is always "Steam", and the user ID is the session uid as text.
    /// </summary>
    public static UserInfo GetLocalUser() => new UserInfo { UserId = new PlatformUserID("Steam", ZNet.s_uid.ToString()) };
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_platform, m_userID;
        public PlatformUserID(string platform, string id) { m_platform = platform; m_userID = id; }
        public bool IsValid => !string.IsNullOrEmpty(m_userID);
        public override string ToString() => m_platform + "_" + m_userID;
    }
}

namespace StandIn
{
    /// <summary>Starts a world as host with a local player, and leaves it.</summary>
    public static class World
    {
        static GameObject s_root;
        public static int Hash(string s) { unchecked { int h = 5381; foreach (char c in s) h = h * 33 ^ c; return h; } }

        /// <summary>A world of our own (host), or a join to the server peer with uid 1.</summary>
        public static void Start(bool host = true)
        {
            ZNet.s_uid = 1001;
            s_root = new GameObject("_NetScene");
            ZNet.instance = s_root.AddComponent<ZNet>();
            ZNet.instance.server = host;
            if (!host) ZNet.instance.Peers.Add(new ZNetPeer { m_uid = 1, m_playerName = "Server" });
            ZRoutedRpc.instance = new ZRoutedRpc();
            ZDOMan.instance = new ZDOMan();
            ZNetScene.instance = s_root.AddComponent<ZNetScene>();
            ObjectDB.instance = s_root.AddComponent<ObjectDB>();
            GameCamera.instance = s_root.AddComponent<GameCamera>();
            Chat.instance = s_root.AddComponent<Chat>();
            var wood = Prefab("Wood", typeof(ItemDrop));
            var stone = Prefab("Stone", typeof(ItemDrop));
            ObjectDB.instance.m_items.AddRange(new[] { wood, stone });
            var wall = Prefab("wood_wall", typeof(Piece), typeof(WearNTear));
            wall.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>() } };
            Prefab("Boar", typeof(Character), typeof(MonsterAI));
            Prefab("Beech1", typeof(TreeBase));
            Prefab("Pickable_Mushroom", typeof(Pickable));
            Prefab("Player", typeof(Player));
            foreach (var p in ZNetScene.instance.m_prefabs) p.SetActive(false);

            var me = new GameObject("Player(Clone)", typeof(Player), typeof(PlayerController));
            me.transform.position = new Vector3(10, 30, 20);
            Player.m_localPlayer = me.GetComponent<Player>();

            Engine.OnInstantiate = (copy, prefab) =>
            {
                var view = copy.GetComponent<ZNetView>();
                if (view != null) view.zdo = ZDOMan.instance.CreateNewZDO(copy.transform.position, Hash(prefab.name));
            };
            Engine.OnDestroyObject = go => { var z = go.GetComponent<ZNetView>()?.zdo; if (z != null && ZDOMan.instance?.GetZDO(z.m_uid) != null) ZDOMan.instance.DestroyZDO(z); };
            Engine.OnFrame = () =>
            {
                if (Player.m_localPlayer == null) return;
                Player.m_localPlayer.GameUpdate();
                Player.m_localPlayer.GetComponent<PlayerController>()?.GameUpdate();
                GameCamera.instance?.GameUpdate();
            };
        }

        static GameObject Prefab(string name, params Type[] parts)
        {
            var go = new GameObject(name, new[] { typeof(ZNetView) }.Concat(parts).ToArray());
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }

        /// <summary>Logout: the player and the network session go away.</summary>
        public static void Leave()
        {
            if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            Player.m_localPlayer = null;
            if (s_root != null) UnityEngine.Object.Destroy(s_root);
            ZNet.instance = null; ZRoutedRpc.instance = null; ZDOMan.instance = null; ZNetScene.instance = null;
        }
    }
}
