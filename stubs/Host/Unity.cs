// Stand-in for Unity's engine (UnityEngine): objects, components, math types, time, input,
// textures and the frame loop in StandIn.Engine. Only what the plug-in calls, doing plain real work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, W = 119, Z = 122, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an == bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// Unlike Unity, which copies the original along with its field values and active state and
        /// accepts any Object, this stub does less. It builds a new, always active GameObject with
        /// fresh components of the same types, ignores rotation, and throws for anything but a
        /// GameObject.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original is GameObject g)
            {
                var copy = new GameObject(g.name + "(Clone)");
                copy.transform.position = position;
                foreach (var c in g.components.Where(c => !(c is Transform))) copy.AddComponent(c.GetType());
                copy.Prefab = g;
                StandIn.Engine.OnInstantiate?.Invoke(copy, g);
                return copy as T;
            }
            throw new NotSupportedException("Instantiate: only GameObjects");
        }
        /// <summary>
        /// Destruction happens at once here, while Unity defers it to the end of the frame.
        /// Components are removed and get OnDestroy before the object itself is marked destroyed.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject g) { StandIn.Engine.OnDestroyObject?.Invoke(g); foreach (var c in g.components.ToList()) Destroy(c); }
            if (o is Component comp) { comp.gameObject.components.Remove(comp); StandIn.Engine.Call(comp, "OnDestroy"); }
            o.destroyed = true;
        }
        /// <summary>
        /// Does nothing in this stub.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }
    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public sealed class Coroutine : YieldInstruction { internal IEnumerator routine; internal float until; }
    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine };
            routines.Add(c);
            StandIn.Engine.Step(this, c);
            return c;
        }
    }
    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = Vector3.forward;
        public Transform parent { get; private set; }
        /// <summary>
        /// Only the parent reference is stored. Unlike Unity, worldPositionStays is ignored, and no
        /// child list or position change follows.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) { parent = p; }
    }
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; }
    }
    public sealed class Canvas : Behaviour { public RenderMode renderMode { get; set; } public int sortingOrder { get; set; } }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal GameObject Prefab;
        bool active = true;
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            AddComponent(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in types) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
            StandIn.Engine.Objects.Add(this);
        }
        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed;
        public void SetActive(bool on) => active = on;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            StandIn.Engine.Call(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Unlike Unity, only this object's own components are returned. Children are not searched
        /// and includeInactive is ignored.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> into) { into.Clear(); into.AddRange(components.OfType<T>()); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }
    public struct Quaternion { public static Quaternion identity => default; }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }
    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = default;
            if (string.IsNullOrEmpty(s) || s[0] != '#' || (s.Length != 7 && s.Length != 9)) return false;
            if (!uint.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (s.Length == 7) v = (v << 8) | 0xFF;
            c = new Color((v >> 24 & 255) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; }
        public Rect(Vector2 pos, Vector2 size) : this(pos.x, pos.y, size.x, size.y) { }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public Vector2 min => new Vector2(x, y);
        public Vector2 max => new Vector2(xMax, yMax);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object o) => o is Rect r && r == this;
        public override int GetHashCode() => (x, y, width, height).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }
    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int l, int r, int t, int b) { left = l; right = r; top = t; bottom = b; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
    public static class Mathf
    {
        /// <summary>
        /// Uses a fixed absolute tolerance of 1e-5, while Unity scales its tolerance with the size
        /// of the values.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-5f;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }
    public static class Random
    {
        /// <summary>
        /// Uses a fixed seed of 1, so the sequence repeats every run, unlike Unity's time-based
        /// seed.
        /// </summary>
        static readonly System.Random s_rng = new System.Random(1);
        public static int Range(int min, int max) => s_rng.Next(min, max);
    }
    public static class Time
    {
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }
    public static class Screen { public static int width { get; set; } = 1920; public static int height { get; set; } = 1080; }
    /// <summary>
    /// Starts Locked, while Unity starts with CursorLockMode.None.
    /// </summary>
    public static class Cursor { public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked; public static bool visible { get; set; } }
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        internal static readonly bool[] Mouse = new bool[3];
        public static bool GetKey(KeyCode k) => Held.Contains(k) || Down.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetMouseButton(int b) => Mouse[b];
    }
    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory, with no setter or saving to disk, unlike Unity's stored
        /// preferences.
        /// </summary>
        internal static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public static string GetString(string key, string def) => Values.TryGetValue(key, out var v) ? v : def;
    }
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }
    public sealed class Texture2D : Texture
    {
        readonly Color[] pixels;
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, true) { }
        public Texture2D(int w, int h, TextureFormat format, bool mipChain) { width = w; height = h; pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Always clamps the coordinates whatever wrapMode says, while Unity wraps them when the
        /// mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Does nothing here, since no GPU copy is uploaded.
        /// </summary>
        public void Apply() { }
        static Texture2D s_white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null) { s_white = new Texture2D(4, 4); for (int i = 0; i < 16; i++) s_white.pixels[i] = Color.white; }
                return s_white;
            }
        }
    }
    public sealed class Font : Object
    {
        public int fontSize { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => new Font { name = names[0], fontSize = size };
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class BaseRaycaster : UIBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour { public Color color { get; set; } public bool raycastTarget { get; set; } = true; }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class GraphicRaycaster : EventSystems.BaseRaycaster { }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
