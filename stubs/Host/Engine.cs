// Stand-in for Unity's player loop: runs frames (Update, coroutines, then OnGUI as a Layout pass,
// a pass for the pending input event and a Repaint pass), takes the typed commands of the text
// screen and prints what the last Repaint drew.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace StandIn
{
    public enum ItemKind { Window, Label, Button, Field, Slider, Drag }

    public static class Engine
    {
        /// <summary>
        /// Time here moves by this fixed step each frame, for Time.time and
        /// Time.realtimeSinceStartup alike, so after 20 frames both have grown by about 1 s however
        /// long the frames took, while in Unity both follow the real clock.
        /// </summary>
        public const float FrameTime = 0.05f;
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        public static Action<GameObject, GameObject> OnInstantiate;
        public static Action<GameObject> OnDestroyObject;
        /// <summary>The game's own per-frame work, before the components' Update.</summary>
        public static Action OnFrame;
        public static Vector2 Mouse;
        internal static int MouseWindow = -1;
        internal static readonly List<int> s_z = new List<int>();

        internal static void ToFront(int id) { s_z.Remove(id); s_z.Add(id); }

        public static void Call(object target, string method)
        {
            var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) when (e.InnerException is ExitGUIException) { }
            catch (TargetInvocationException e) { System.Console.Error.WriteLine($"{target.GetType().Name}.{method}: {e.InnerException}"); }
        }

        internal static void Step(MonoBehaviour owner, Coroutine c)
        {
            if (c.until > Time.time) return;
            if (!c.routine.MoveNext()) { owner.routines.Remove(c); return; }
            // Only a WaitForSeconds holds a coroutine back; any other yielded value, a nested
            // coroutine too, lets it go on at the next frame, while Unity waits for a nested
            // coroutine to finish first.
            if (c.routine.Current is WaitForSeconds w) c.until = Time.time + w.seconds;
        }

        static IEnumerable<MonoBehaviour> Live() => Objects.ToList()
            .Where(o => o != null && o.activeInHierarchy)
            .SelectMany(o => o.components.OfType<MonoBehaviour>().ToList()).Where(b => b != null && b.enabled);

        /// <summary>One frame, with an input event or none.</summary>
        public static void Frame(Event input = null)
        {
            Time.frameCount++; Time.time += FrameTime; Time.realtimeSinceStartup += FrameTime;
            OnFrame?.Invoke();
            foreach (var b in Live()) Call(b, "Update");
            foreach (var b in Live()) foreach (var c in b.routines.ToList()) Step(b, c);
            if (input != null)
            {
                if (input.rawType == EventType.MouseDown || input.rawType == EventType.ScrollWheel)
                {
                    MouseWindow = Enumerable.Reverse(s_z).Where(id => Screen.WindowRect(id).Contains(Mouse)).DefaultIfEmpty(-1).First();
                    if (input.rawType == EventType.MouseDown && MouseWindow >= 0) ToFront(MouseWindow);
                }
                Pass(new Event(EventType.Layout));
                Pass(input);
            }
            Pass(new Event(EventType.Layout));
            Pass(new Event(EventType.Repaint));
            s_z.RemoveAll(id => !Screen.HasWindow(id));
            Input.Down.Clear();
        }

        static void Pass(Event e)
        {
            e.mousePosition = Mouse;
            Event.current = e;
            GUIUtility.nextId = GUIUtility.nextFieldId = 0;
            if (e.type == EventType.Repaint) Screen.Begin();
            foreach (var b in Live())
            {
                if (b.GetType().GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) == null) continue;
                GUI.ResetClip(); e.mousePosition = Mouse;
                GUI.changed = false; GUI.enabled = true; GUI.color = Color.white;
                GUILayoutUtility.BeginPass(b);
                GUI.Windows.Clear();
                try { Call(b, "OnGUI"); RunWindows(b); }
                finally { GUILayoutUtility.EndPass(); }
            }
        }

        static void RunWindows(MonoBehaviour b)
        {
            GUILayoutUtility.EndPass(); GUI.ResetClip();
            try { for (int i = 0; i < GUI.Windows.Count; i++) GUI.Windows[i](); }
            catch (ExitGUIException) { }
            catch (Exception x) { System.Console.Error.WriteLine($"{b.GetType().Name}.OnGUI: {x}"); }
        }

        /// <summary>Runs one typed command; what it prints (the screen) is returned.</summary>
        public static string Command(string line)
        {
            var p = (line ?? "").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) { Frame(); return ""; }
            switch (p[0])
            {
                case "screen": Frame(); return Screen.Render();
                case "wait":
                    float until = Time.time + float.Parse(p[1], CultureInfo.InvariantCulture);
                    do Frame(); while (Time.time < until);
                    return "";
                case "key":
                    if (!Enum.TryParse(p[1], true, out KeyCode key)) return "unknown key " + p[1] + "\n";
                    var mods = p.Length > 2 ? p[2].Split(' ') : new string[0];
                    foreach (var m in mods) Input.Held.Add(m == "ctrl" ? KeyCode.LeftControl : m == "shift" ? KeyCode.LeftShift : KeyCode.LeftAlt);
                    Input.Down.Add(key);
                    Frame(new Event(EventType.KeyDown) { keyCode = key });
                    Input.Held.Clear();
                    return "";
                case "config":
                    // "config Section.Key value": a key may hold spaces, the value is the last word.
                    string rest = line.Trim().Substring(7).Trim();
                    int dot = rest.IndexOf('.'), sp = rest.LastIndexOf(' ');
                    if (dot < 0 || sp < dot || !BepInEx.Configuration.ConfigFile.Set(rest.Substring(0, dot), rest.Substring(dot + 1, sp - dot - 1), rest.Substring(sp + 1)))
                        return "no setting " + rest + "\n";
                    Frame();
                    return "";
                case "quit": return "";
            }
            Rect r = default;
            // "@x,y" names a point on the screen instead of a control.
            var at = p.Length > 1 && p[1].StartsWith("@") ? p[1].Substring(1).Split(',') : null;
            if (at != null) r = new Rect(float.Parse(at[0], CultureInfo.InvariantCulture), float.Parse(at[1], CultureInfo.InvariantCulture), 0, 0);
            else if (p.Length < 2 || !int.TryParse(p[1], out int n) || !Screen.Controls.TryGetValue(n, out r))
                return "no control " + (p.Length > 1 ? p[1] : "") + " on the last screen\n";
            // The mouse moves there first, and frames run, as a hand moves before it clicks: a hint
            // drawn for the old place is gone by then, as it lags a frame in Unity.
            Mouse = r.center;
            Frame(); Frame();
            switch (p[0])
            {
                case "click":
                case "rclick":
                    int button = p[0] == "click" ? 0 : 1;
                    Input.Mouse[button] = true;
                    Frame(new Event(EventType.MouseDown) { button = button });
                    Input.Mouse[button] = false;
                    Frame(new Event(EventType.MouseUp) { button = button });
                    return "";
                case "type":
                    // As in Unity, each character comes as a KeyDown of its own; the first focuses
                    // the field under the mouse, as a click does, and the focused field gets the
                    // text typed so far.
                    string text = (p.Length > 2 ? p[2] : "").Replace("\\n", "\n");
                    if (text.Length == 0) Frame(new Event(EventType.KeyDown) { typed = "", focus = true });
                    for (int i = 0; i < text.Length; i++) Frame(new Event(EventType.KeyDown) { typed = text.Substring(0, i + 1), character = text[i], focus = i == 0 });
                    return "";
                case "drag":
                    var d = (p.Length > 2 ? p[2] : "0 0").Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    Input.Mouse[0] = true;
                    Frame(new Event(EventType.MouseDown));
                    Mouse += new Vector2(d[0], d[1]);
                    // The whole drag comes as a single MouseDrag event, with the pointer jumping
                    // by the full offset at once, while Unity sends a MouseDrag for each move of
                    // the pointer.
                    Frame(new Event(EventType.MouseDrag) { delta = new Vector2(d[0], d[1]) });
                    Input.Mouse[0] = false;
                    Frame(new Event(EventType.MouseUp));
                    return "";
                case "scroll":
                    Frame(new Event(EventType.ScrollWheel) { delta = new Vector2(0, 3 * float.Parse(p[2], CultureInfo.InvariantCulture)) });
                    return "";
            }
            return "unknown command " + p[0] + "\n";
        }
    }

    /// <summary>What the last Repaint drew, as text lines in draw order, window by window.</summary>
    public static class Screen
    {
        sealed class Item { public ItemKind kind; public string text; public Rect rect; public int window; public bool enabled; }
        static List<Item> s_next = new List<Item>();
        static readonly Dictionary<int, (string title, Rect rect)> s_nextWin = new Dictionary<int, (string, Rect)>();
        static readonly Stack<int> s_win = new Stack<int>();
        /// <summary>The numbered controls of the last screen printed: their visible rects.</summary>
        public static readonly Dictionary<int, Rect> Controls = new Dictionary<int, Rect>();

        internal static void Begin()
        {
            s_next = new List<Item>();
            s_nextWin.Clear();
            s_win.Clear();
        }
        // Where the window was at the last Repaint.
        internal static Rect WindowRect(int id) => s_nextWin.TryGetValue(id, out var w) ? w.rect : default;
        internal static bool HasWindow(int id) => s_nextWin.ContainsKey(id);
        internal static void Window(int id, string title, Rect r)
        {
            if (Event.current?.type == EventType.Repaint) { s_nextWin[id] = (title, r); if (!Engine.s_z.Contains(id)) Engine.ToFront(id); }
            s_win.Push(id);
        }
        internal static void EndWindow() { if (s_win.Count > 0) s_win.Pop(); }
        internal static void Add(ItemKind kind, string text, Rect local, int id, bool enabled = true)
        {
            var screen = new Rect(local.position + GUI.Origin, local.size);
            var vis = GUI.Intersect(screen, GUI.Clip);
            if (vis.width < 1 || vis.height < 1) return;
            s_next.Add(new Item { kind = kind, text = text, rect = vis, window = s_win.Count > 0 ? s_win.Peek() : -1, enabled = enabled });
        }

        /// <summary>The screen as text: a header per window (back to front), then rows top to bottom.</summary>
        public static string Render()
        {
            var items = s_next;
            var z = Engine.s_z;
            Controls.Clear();
            var sb = new StringBuilder();
            int n = 0;
            foreach (var w in new[] { -1 }.Concat(z))
            {
                var mine = items.Where(i => i.window == w).OrderBy(i => Math.Round(i.rect.y)).ThenBy(i => i.rect.x).ToList();
                if (w >= 0)
                {
                    if (!s_nextWin.TryGetValue(w, out var win)) continue;
                    sb.Append("== window ").Append(w).Append(string.IsNullOrEmpty(win.title) ? "" : " " + win.title)
                        .Append(FormattableString.Invariant($" at {win.rect.x:0},{win.rect.y:0} {win.rect.width:0}x{win.rect.height:0} ==\n"));
                }
                float rowY = float.MinValue;
                var row = new StringBuilder();
                foreach (var i in mine)
                {
                    if (i.rect.y > rowY + 6 && row.Length > 0) { sb.Append(row.ToString().TrimEnd()).Append('\n'); row.Clear(); }
                    if (row.Length == 0) rowY = i.rect.y;
                    string t = i.text.Replace("\n", " / ");
                    if (i.kind == ItemKind.Label) row.Append(t);
                    else
                    {
                        Controls[++n] = i.rect;
                        string body = i.kind == ItemKind.Field ? "{" + t + "}" : i.kind == ItemKind.Slider || i.kind == ItemKind.Drag ? "<" + t + ">" : "[" + (t.Length == 0 ? "_" : t) + "]";
                        row.Append(n).Append(i.enabled ? "" : "-").Append(body);
                    }
                    row.Append("  ");
                }
                if (row.Length > 0) sb.Append(row.ToString().TrimEnd()).Append('\n');
            }
            return sb.ToString();
        }
    }
}
