// Stand-in for Unity's immediate-mode GUI (IMGUI) as a text screen: GUILayout gets rects from a
// simple deterministic two-pass flow layout (the Layout pass records, later passes read back),
// GUI.Window and scroll views clip and offset, Event.current carries the input, and a Repaint pass
// records what is drawn so StandIn.Screen can print it as text lines with numbered controls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType { get; internal set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public bool isMouse => rawType == EventType.MouseDown || rawType == EventType.MouseUp || rawType == EventType.MouseDrag;
        internal string typed;
        internal bool focus;
        public Event() { }
        public Event(EventType t) { type = rawType = t; }
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
        public EventType GetTypeForControl(int id) => type;
    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text ?? ""; }
        public static GUIContent none => new GUIContent();
    }

    public sealed class GUIStyleState { public Color textColor { get; set; } public Texture2D background { get; set; } }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }
        public bool stretchHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public float fixedHeight { get; set; }
        public float fixedWidth { get; set; }
        public int fontSize { get; set; }
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            if (o == null) return;
            normal = Copy(o.normal); hover = Copy(o.hover); active = Copy(o.active); focused = Copy(o.focused);
            onNormal = Copy(o.onNormal); onFocused = Copy(o.onFocused);
            border = Copy(o.border); margin = Copy(o.margin); padding = Copy(o.padding);
            alignment = o.alignment; clipping = o.clipping; richText = o.richText; wordWrap = o.wordWrap;
            stretchHeight = o.stretchHeight; stretchWidth = o.stretchWidth; fixedHeight = o.fixedHeight; fixedWidth = o.fixedWidth;
            fontSize = o.fontSize; font = o.font; fontStyle = o.fontStyle;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
        static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        public static GUIStyle none => new GUIStyle();

        // A fixed character width: half the font size, so text measures the same on every run.
        internal float CharW => Size * 0.5f;
        /// <summary>
        /// A fontSize of 0 stands for a default size, taken here as 14; lineHeight then gives 14 ×
        /// 1.3 = 18.2, rounded to 18, while Unity reads both the size and the line height from the
        /// font.
        /// </summary>
        internal int Size => fontSize > 0 ? fontSize : 14;
        public float lineHeight => Mathf.Round(Size * 1.3f);
        // Unity's rich text knows a few tags; any other <text> is shown as written.
        internal static string Plain(string s, bool rich) => rich ? Regex.Replace(s ?? "", "</?(b|i|color|size)(=[^<>]*)?>", "") : s ?? "";
        public Vector2 CalcSize(GUIContent c)
        {
            var lines = Plain(c?.text, richText).Split('\n');
            float w = lines.Max(l => l.Length) * CharW + padding.horizontal;
            float h = (c == null || c.text.Length == 0 ? 1 : lines.Length) * lineHeight + padding.vertical;
            return new Vector2(fixedWidth > 0 ? fixedWidth : w, fixedHeight > 0 ? fixedHeight : h);
        }
        public float CalcHeight(GUIContent c, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            int n = 0;
            // Wrapping counts characters, not words: a label 100 wide with padding 2 + 2 and CharW
            // 7 fits (100 - 4) / 7 = 13 characters a line, so a 30-character line takes (30 + 12)
            // / 13 = 3 lines, while Unity breaks at spaces by glyph widths.
            int per = Math.Max(1, (int)((width - padding.horizontal) / CharW));
            foreach (var l in Plain(c?.text, richText).Split('\n'))
                n += wordWrap ? Math.Max(1, (l.Length + per - 1) / per) : 1;
            return n * lineHeight + padding.vertical;
        }
        public Vector2 GetCursorPixelPosition(Rect r, GUIContent c, int index)
        {
            // The position counts only newlines and ignores word wrap and rich-text tags, so in
            // wrapped text it can lie past the right edge, while Unity's follows the wrapped
            // lines.
            string t = (c?.text ?? "").Substring(0, Mathf.Clamp(index, 0, c?.text?.Length ?? 0));
            int line = t.Count(ch => ch == '\n');
            int col = t.Length - (t.LastIndexOf('\n') + 1);
            return new Vector2(r.x + padding.left + col * CharW, r.y + padding.top + line * lineHeight);
        }
    }

    public class ScriptableObject : Object { }
    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button { get; set; } = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), alignment = TextAnchor.MiddleCenter };
        public GUIStyle label { get; set; } = new GUIStyle { padding = new RectOffset(2, 2, 2, 2), wordWrap = true };
        public GUIStyle textArea { get; set; } = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), wordWrap = true };
        public GUIStyle textField { get; set; } = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle window { get; set; } = new GUIStyle { padding = new RectOffset(8, 8, 20, 8) };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal enum K { Width, Height, MinWidth, MaxWidth, MinHeight, ExpandWidth, ExpandHeight }
        internal readonly K kind; internal readonly float value;
        internal GUILayoutOption(K k, float v) { kind = k; value = v; }
    }

    public class TextEditor { public int cursorIndex { get; set; } public int selectIndex { get; set; } public Vector2 scrollOffset { get; set; } }
    public sealed class ExitGUIException : Exception { }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        internal static int nextId, nextFieldId;
        static readonly Dictionary<(Type, int), object> s_state = new Dictionary<(Type, int), object>();
        // As in Unity, ids count per kind of control, so a text field keeps its id, and the
        // keyboard focus, when a button before it comes or goes.
        public static int GetControlID(FocusType f) => f == FocusType.Keyboard ? (1 << 20) + ++nextFieldId : ++nextId;
        /// <summary>
        /// Unlike Unity's GetControlID, which only hands out an id, this overload also records a
        /// slider item at r during Repaint, so it shows on the text screen with a number.
        /// </summary>
        public static int GetControlID(FocusType f, Rect r)
        {
            int id = ++nextId;
            if (Event.current?.type == EventType.Repaint) StandIn.Screen.Add(StandIn.ItemKind.Slider, "slider", r, id);
            return id;
        }
        public static object GetStateObject(Type t, int id)
        {
            if (!s_state.TryGetValue((t, id), out var o)) s_state[(t, id)] = o = Activator.CreateInstance(t);
            return o;
        }
        public static void ExitGUI() => throw new ExitGUIException();
        public static Vector2 GUIToScreenPoint(Vector2 p) => p + GUI.Origin;
        public static Rect GUIToScreenRect(Rect r) => new Rect(r.position + GUI.Origin, r.size);
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool changed { get; set; }
        public static bool enabled { get; set; } = true;

        // The clip stack: the origin of the current coordinates on screen and the visible rect.
        internal static Vector2 Origin;
        internal static Rect Clip = new Rect(0, 0, 1e6f, 1e6f);
        static readonly Stack<(Vector2, Rect)> s_clips = new Stack<(Vector2, Rect)>();
        internal static void PushClip(Rect r, Vector2 scroll)
        {
            s_clips.Push((Origin, Clip));
            var screen = new Rect(r.position + Origin, r.size);
            Clip = Intersect(Clip, screen);
            Origin = screen.position - scroll;
            Relocate();
        }
        internal static void PopClip()
        {
            if (s_clips.Count == 0) return;
            (Origin, Clip) = s_clips.Pop();
            Relocate();
        }
        internal static void ResetClip() { s_clips.Clear(); Origin = Vector2.zero; Clip = new Rect(0, 0, 1e6f, 1e6f); }
        static void Relocate() { var e = Event.current; if (e != null) e.mousePosition = StandIn.Engine.Mouse - Origin; }
        internal static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0, Math.Min(a.xMax, b.xMax) - x), Math.Max(0, Math.Min(a.yMax, b.yMax) - y));
        }
        static bool MouseIn(Rect r) => r.Contains(Event.current.mousePosition) && Clip.Contains(StandIn.Engine.Mouse);

        static string s_nextName, s_focusName;
        public static void SetNextControlName(string n) => s_nextName = n;
        public static string GetNameOfFocusedControl() => s_focusName ?? "";
        public static void FocusControl(string n) { s_focusName = n; if (string.IsNullOrEmpty(n)) GUIUtility.keyboardControl = 0; }

        internal static int s_dragWin = -1;
        static int s_curWin = -1;
        // As in Unity, a window's function runs after the component's OnGUI, not inside GUI.Window,
        // so a rect the function changes is the one the next frame passes in.
        internal static readonly List<Action> Windows = new List<Action>();
        public static Rect Window(int id, Rect r, WindowFunction func, string title, GUIStyle style)
        {
            var e = Event.current;
            if (s_dragWin == id && e.type == EventType.MouseDrag) { r.x += e.delta.x; r.y += e.delta.y; e.Use(); }
            if (s_dragWin == id && e.type == EventType.MouseUp) s_dragWin = -1;
            Windows.Add(() => DoWindow(id, r, func, title, style));
            return r;
        }
        static void DoWindow(int id, Rect r, WindowFunction func, string title, GUIStyle style)
        {
            var e = Event.current;
            StandIn.Screen.Window(id, title, r);
            var saved = e.type;
            // Only the front window under the pointer takes a mouse event, as in Unity.
            bool ignore = e.isMouse || e.rawType == EventType.ScrollWheel ? StandIn.Engine.MouseWindow != id : false;
            if (ignore && (saved != EventType.Repaint && saved != EventType.Layout)) e.type = EventType.Ignore;
            int prevWin = s_curWin; s_curWin = id;
            PushClip(r, Vector2.zero);
            GUILayoutUtility.BeginRoot(new Rect(0, 0, r.width, r.height), style ?? GUIStyle.none);
            try { func(id); }
            finally
            {
                GUILayoutUtility.EndRoot();
                PopClip();
                s_curWin = prevWin;
                if (e.type == EventType.Ignore) e.type = saved;
                StandIn.Screen.EndWindow();
            }
        }
        public static void BringWindowToFront(int id) => StandIn.Engine.ToFront(id);
        public static void DragWindow(Rect r)
        {
            var e = Event.current;
            if (e.type == EventType.MouseDown && MouseIn(r)) { s_dragWin = s_curWin; e.Use(); }
            // This records a drag item at r that can be picked by number on the text screen;
            // Unity's DragWindow draws nothing.
            if (e.type == EventType.Repaint) StandIn.Screen.Add(StandIn.ItemKind.Drag, "drag", r, 0);
        }

        static Rect s_hotRect;
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);
        public static bool Button(Rect r, GUIContent c, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    // A button takes the left mouse button only; a right click is left to the code around it.
                    if (enabled && e.button == 0 && MouseIn(r)) { GUIUtility.hotControl = id; s_hotRect = GUIUtility.GUIToScreenRect(r); e.Use(); }
                    break;
                case EventType.MouseUp:
                    // Known by its place too, as control ids can shift when a press changed what
                    // is drawn before the button.
                    if (GUIUtility.hotControl == id || (GUIUtility.hotControl != 0 && GUIUtility.GUIToScreenRect(r) == s_hotRect))
                    {
                        GUIUtility.hotControl = 0; e.Use();
                        if (MouseIn(r)) { changed = true; return true; }
                    }
                    break;
                case EventType.Repaint:
                    StandIn.Screen.Add(StandIn.ItemKind.Button, GUIStyle.Plain(c?.text, style?.richText ?? false), r, id, enabled);
                    break;
            }
            return false;
        }
        public static void Label(Rect r, string text, GUIStyle style) => Label(r, new GUIContent(text), style);
        public static void Label(Rect r, GUIContent c, GUIStyle style)
        {
            if (Event.current.type == EventType.Repaint && !string.IsNullOrEmpty(c?.text))
                StandIn.Screen.Add(StandIn.ItemKind.Label, GUIStyle.Plain(c.text, style?.richText ?? true), r, 0);
        }
        /// <summary>
        /// The style argument is ignored here, so its padding and font size play no part, while
        /// Unity draws the field with it.
        /// </summary>
        public static string TextField(Rect r, string text, GUIStyle style) => Field(r, text, false);
        internal static string Field(Rect r, string text, bool multi)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            string name = s_nextName; s_nextName = null;
            var e = Event.current;
            if (e.type == EventType.MouseDown && enabled && MouseIn(r)) { GUIUtility.keyboardControl = id; s_focusName = name; e.Use(); }
            // Keys go to the field with keyboard focus; a 'type' focuses the field under the mouse first.
            else if (e.type == EventType.KeyDown && e.typed != null && enabled && (e.focus ? MouseIn(r) : GUIUtility.keyboardControl == id))
            {
                GUIUtility.keyboardControl = id; s_focusName = name;
                // The field takes the whole text typed so far as its new value, with the cursor at
                // the end, while Unity inserts each typed character at the cursor.
                text = multi ? e.typed : e.typed.Replace("\n", "");
                var te = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
                te.cursorIndex = te.selectIndex = text.Length;
                changed = true; e.Use();
            }
            else if (e.type == EventType.Repaint) StandIn.Screen.Add(StandIn.ItemKind.Field, text ?? "", r, id, enabled);
            return text ?? "";
        }
        /// <summary>
        /// Both overloads draw nothing and add no item to the text screen, unlike Unity's
        /// DrawTexture.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend, float aspect, Color c, float border, float radius) { }
    }

    public static class GUILayout
    {
        static GUILayoutOption O(GUILayoutOption.K k, float v) => new GUILayoutOption(k, v);
        public static GUILayoutOption Width(float w) => O(GUILayoutOption.K.Width, w);
        public static GUILayoutOption Height(float h) => O(GUILayoutOption.K.Height, h);
        public static GUILayoutOption MinWidth(float w) => O(GUILayoutOption.K.MinWidth, w);
        public static GUILayoutOption MaxWidth(float w) => O(GUILayoutOption.K.MaxWidth, w);
        public static GUILayoutOption MinHeight(float h) => O(GUILayoutOption.K.MinHeight, h);
        public static GUILayoutOption ExpandWidth(bool on) => O(GUILayoutOption.K.ExpandWidth, on ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool on) => O(GUILayoutOption.K.ExpandHeight, on ? 1 : 0);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o)
        {
            var c = new GUIContent(text);
            GUI.Label(GUILayoutUtility.GetRect(c, style, o), c, style);
        }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] o)
        {
            var c = new GUIContent(text);
            return GUI.Button(GUILayoutUtility.GetRect(c, style, o), c, style);
        }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] o)
            => GUI.Field(GUILayoutUtility.GetRect(new GUIContent(text), style, o), text, false);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] o)
            => GUI.Field(GUILayoutUtility.GetRect(new GUIContent(text), style, o), text, true);
        /// <summary>
        /// The space is px wide and px tall whatever the group's direction, so in a horizontal
        /// group it also makes the row at least px tall, while Unity's space only takes px along
        /// the group's direction.
        /// </summary>
        public static void Space(float px) => GUILayoutUtility.Leaf(null, null, px, px, new GUILayoutOption[0], space: true);
        public static void FlexibleSpace() => GUILayoutUtility.Leaf(null, null, 0, 0, new GUILayoutOption[0], flexible: true);
        public static void BeginHorizontal(params GUILayoutOption[] o) => GUILayoutUtility.BeginGroup(true, GUIStyle.none, o);
        public static void BeginHorizontal(GUIStyle s, params GUILayoutOption[] o) => GUILayoutUtility.BeginGroup(true, s, o);
        public static void BeginVertical(params GUILayoutOption[] o) => GUILayoutUtility.BeginGroup(false, GUIStyle.none, o);
        public static void BeginVertical(GUIStyle s, params GUILayoutOption[] o) => GUILayoutUtility.BeginGroup(false, s, o);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();
        public static void EndVertical() => GUILayoutUtility.EndGroup();
        public static void BeginArea(Rect r)
        {
            GUI.PushClip(r, Vector2.zero);
            GUILayoutUtility.BeginRoot(new Rect(0, 0, r.width, r.height), GUIStyle.none);
        }
        public static void EndArea() { GUILayoutUtility.EndRoot(); GUI.PopClip(); }
        /// <summary>
        /// The two bool flags and the two scrollbar styles are ignored, and no scrollbars are
        /// drawn, unlike Unity's scroll view.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 pos, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v, params GUILayoutOption[] o)
            => GUILayoutUtility.BeginScroll(pos, o);
        public static void EndScrollView() => GUILayoutUtility.EndScroll();
    }

    public static class GUILayoutUtility
    {
        internal class Entry
        {
            public float w, h, minW;
            public bool expandW = true, expandH, fixedW, fixedH, wrap;
            public GUIContent content; public GUIStyle style;
            public Rect rect;
        }
        internal sealed class Group : Entry
        {
            public bool horizontal, scroll;
            public RectOffset pad = new RectOffset();
            public readonly List<Entry> items = new List<Entry>();
            public Group content;      // a scroll view's inner group
            public int m_Cursor;
            public Vector2 pos;
        }

        static bool Layout => Event.current == null || Event.current.type == EventType.Layout;
        // Unity's names for the group being filled and how far it is, which callers read by reflection.
        internal sealed class LayoutCache { public Group topLevel; }
        internal static LayoutCache current => new LayoutCache { topLevel = s_stack.Count > 0 ? s_stack.Peek() : null };
        // Each root (window, area, the top level) in the order it began this pass.
        internal static readonly Dictionary<object, List<Group>> Roots = new Dictionary<object, List<Group>>();
        internal static object Owner;
        static int s_rootIndex;
        static readonly Stack<Group> s_stack = new Stack<Group>();
        static Rect s_last = new Rect(0, 0, 1, 1);
        /// <summary>
        /// Items are kept apart by this fixed gap alone; the styles' margins are never read, while
        /// Unity's layout spaces items by their margins.
        /// </summary>
        const float Gap = 4f;

        internal static void BeginPass(object owner)
        {
            Owner = owner; s_rootIndex = 0; s_stack.Clear();
            if (Layout) Roots[owner] = new List<Group>();
        }
        internal static void EndPass() { while (s_stack.Count > 0) EndRoot(); }
        static List<Group> MyRoots => Roots.TryGetValue(Owner ?? "", out var l) ? l : Roots[Owner ?? ""] = new List<Group>();

        internal static void BeginRoot(Rect r, GUIStyle style)
        {
            Group g;
            if (Layout) { g = new Group { rect = r, pad = style.padding }; MyRoots.Add(g); }
            else { var roots = MyRoots; g = s_rootIndex < roots.Count ? roots[s_rootIndex] : new Group { rect = r }; g.m_Cursor = 0; }
            s_rootIndex++;
            s_stack.Push(g);
        }
        internal static void EndRoot()
        {
            if (s_stack.Count == 0) return;
            var g = s_stack.Pop();
            // Unwinds groups left open by an early return, down to this root.
            while (s_stack.Count > 0 && !MyRoots.Contains(g)) g = s_stack.Pop();
            if (Layout) { Natural(g); Place(g, g.rect.x, g.rect.y, g.rect.width, g.rect.height); }
        }
        static Group Top
        {
            get
            {
                if (s_stack.Count == 0) BeginRoot(new Rect(0, 0, Screen.width, Screen.height), GUIStyle.none);
                return s_stack.Peek();
            }
        }

        static T Next<T>(Func<T> make) where T : Entry
        {
            var g = Top;
            if (Layout) { var e = make(); g.items.Add(e); return e; }
            // When the entry at the cursor is missing or of another kind, as when a control shows
            // only in a later pass, a fresh entry with a zero rect is given and the cursor still
            // moves on, while Unity reports an error for such a mismatch.
            if (g.m_Cursor < g.items.Count && g.items[g.m_Cursor] is T t) { g.m_Cursor++; return t; }
            g.m_Cursor++;
            return make();
        }

        static void Apply(Entry e, GUILayoutOption[] opts)
        {
            foreach (var o in opts ?? new GUILayoutOption[0])
                switch (o.kind)
                {
                    case GUILayoutOption.K.Width: e.w = e.minW = o.value; e.fixedW = true; e.expandW = false; break;
                    case GUILayoutOption.K.Height: e.h = o.value; e.fixedH = true; e.expandH = false; break;
                    case GUILayoutOption.K.MinWidth: e.w = Math.Max(e.w, o.value); e.minW = Math.Max(e.minW, o.value); break;
                    case GUILayoutOption.K.MaxWidth: e.w = Math.Min(e.w, o.value); e.minW = Math.Min(e.minW, o.value); e.expandW = false; break;
                    case GUILayoutOption.K.MinHeight: e.h = Math.Max(e.h, o.value); break;
                    case GUILayoutOption.K.ExpandWidth: e.expandW = o.value > 0; break;
                    case GUILayoutOption.K.ExpandHeight: e.expandH = o.value > 0; break;
                }
        }

        internal static Rect Leaf(GUIContent c, GUIStyle s, float w, float h, GUILayoutOption[] o, bool space = false, bool flexible = false)
        {
            var e = Next(() =>
            {
                // The style's stretchWidth, stretchHeight, fixedWidth and fixedHeight are never
                // read here, so every leaf expands in width unless an option says otherwise, while
                // Unity's layout follows those style settings.
                var n = new Entry { w = w, h = h, content = c, style = s, wrap = s != null && s.wordWrap && c != null };
                n.minW = n.wrap ? Math.Min(w, 60f) : w;
                // A space claims only its size; a flexible space takes what is left.
                if (space || flexible) n.expandW = n.expandH = flexible;
                Apply(n, o);
                return n;
            });
            return s_last = Layout ? new Rect(0, 0, 1, 1) : e.rect;
        }
        public static Rect GetRect(GUIContent c, GUIStyle s, params GUILayoutOption[] o)
        {
            var size = s.CalcSize(c);
            return Leaf(c, s, size.x, size.y, o);
        }
        public static Rect GetRect(float w, float h, params GUILayoutOption[] o) => Leaf(null, null, w, h, o);
        public static Rect GetLastRect() => s_last;

        internal static void BeginGroup(bool horizontal, GUIStyle s, GUILayoutOption[] o)
        {
            var g = Next(() => { var n = new Group { horizontal = horizontal, pad = s.padding }; Apply(n, o); return n; });
            g.m_Cursor = 0;
            s_stack.Push(g);
        }
        internal static void EndGroup()
        {
            if (s_stack.Count > 1) { var g = s_stack.Pop(); s_last = Layout ? new Rect(0, 0, 1, 1) : g.rect; }
        }
        internal static Vector2 BeginScroll(Vector2 pos, GUILayoutOption[] o)
        {
            var g = Next(() =>
            {
                var n = new Group { scroll = true, expandH = true, content = new Group() };
                Apply(n, o);
                return n;
            });
            if (!Layout)
            {
                pos.y = Mathf.Clamp(pos.y, 0, Math.Max(0, g.content.h - g.rect.height));
                // The horizontal position is always reset to 0, so content is never scrolled
                // sideways, unlike Unity's scroll view.
                pos.x = 0;
            }
            g.pos = pos;
            g.content.m_Cursor = 0;
            GUI.PushClip(g.rect, pos);
            s_stack.Push(g.content);
            return pos;
        }
        internal static void EndScroll()
        {
            if (s_stack.Count > 1) s_stack.Pop();
            GUI.PopClip();
            var g = s_stack.Count > 0 && s_stack.Peek().m_Cursor > 0 ? s_stack.Peek().items.ElementAtOrDefault(s_stack.Peek().m_Cursor - 1) : null;
            s_last = g != null && !Layout ? g.rect : new Rect(0, 0, 1, 1);
        }

        // Bottom-up: natural and least widths, and heights that don't depend on width.
        static void Natural(Entry e)
        {
            if (!(e is Group g)) return;
            var inner = g.scroll ? g.content : g;
            foreach (var c in inner.items) Natural(c);
            var its = inner.items;
            float pw = inner.pad.horizontal;
            float nat = its.Count == 0 ? 0 : inner.horizontal ? its.Sum(i => i.w) + Gap * (its.Count - 1) : its.Max(i => i.w);
            float least = its.Count == 0 ? 0 : inner.horizontal ? its.Sum(i => i.minW) + Gap * (its.Count - 1) : its.Max(i => i.minW);
            if (g.scroll) { inner.w = nat + pw; if (!g.fixedW) { g.w = Math.Max(g.w, Math.Min(nat + pw, 200)); g.minW = Math.Max(g.minW, 40); } }
            else if (!g.fixedW) { g.w = Math.Max(g.w, nat + pw); g.minW = Math.Max(g.minW, least + pw); }
            if (its.Any(i => i.expandH) && !g.fixedH) g.expandH = true;
        }

        // Top-down: widths, then heights from widths, then places.
        static void Place(Group g, float x, float y, float w, float hAvail)
        {
            g.rect = new Rect(x, y, w, g.rect.height);
            Widths(g, w);
            float h = Height(g);
            Position(g, x, y, w, Math.Max(h, hAvail));
        }
        static void Widths(Entry e, float w)
        {
            e.rect.width = w;
            if (!(e is Group g)) return;
            var inner = g.scroll ? g.content : g;
            float avail = w - inner.pad.horizontal;
            var its = inner.items;
            if (!inner.horizontal)
            {
                foreach (var c in its) Widths(c, c.fixedW ? c.w : c.expandW ? avail : Math.Min(c.w, avail));
                return;
            }
            var widths = its.Select(c => c.w).ToArray();
            float extra = avail - widths.Sum() - Gap * Math.Max(0, its.Count - 1);
            var grow = Enumerable.Range(0, its.Count).Where(i => its[i].expandW && !its[i].fixedW).ToList();
            if (extra > 0 && grow.Count > 0) foreach (int i in grow) widths[i] += extra / grow.Count;
            else if (extra < 0)
            {
                // Too narrow: shrink what can shrink, down to its least width.
                float slack = Enumerable.Range(0, its.Count).Sum(i => its[i].fixedW ? 0 : widths[i] - its[i].minW);
                if (slack > 0)
                    for (int i = 0; i < its.Count; i++)
                        if (!its[i].fixedW) widths[i] -= (widths[i] - its[i].minW) * Math.Min(1f, -extra / slack);
            }
            for (int i = 0; i < its.Count; i++) Widths(its[i], Math.Max(0, widths[i]));
        }
        static float Height(Entry e)
        {
            if (!(e is Group g))
            {
                if (!e.fixedH && e.wrap) e.h = Math.Max(e.h, e.style.CalcHeight(e.content, e.rect.width));
                return e.rect.height = e.h;
            }
            var inner = g.scroll ? g.content : g;
            var its = inner.items;
            float sum = its.Count == 0 ? 0 : inner.horizontal ? its.Max(Height) : its.Sum(Height) + Gap * (its.Count - 1);
            sum += inner.pad.vertical;
            if (g.scroll) { inner.h = sum; return g.rect.height = g.fixedH ? g.h : Math.Max(g.h, Math.Min(sum, 120)); }
            return g.rect.height = g.fixedH ? g.h : Math.Max(g.h, sum);
        }
        static void Position(Entry e, float x, float y, float w, float h)
        {
            e.rect = new Rect(x, y, w, h);
            if (!(e is Group g)) return;
            var inner = g.scroll ? g.content : g;
            if (g.scroll) { inner.rect = new Rect(0, 0, w, Math.Max(inner.h, h)); x = 0; y = 0; h = inner.rect.height; }
            var its = inner.items;
            float cx = x + inner.pad.left, cy = y + inner.pad.top;
            float ih = h - inner.pad.vertical;
            if (inner.horizontal)
                foreach (var c in its) { Position(c, cx, cy, c.rect.width, c.expandH ? ih : c.rect.height); cx += c.rect.width + Gap; }
            else
            {
                float used = its.Sum(c => c.rect.height) + Gap * Math.Max(0, its.Count - 1);
                var grow = its.Where(c => c.expandH && !c.fixedH).ToList();
                float extra = grow.Count > 0 ? Math.Max(0, ih - used) / grow.Count : 0;
                foreach (var c in its)
                {
                    float ch = c.rect.height + (grow.Contains(c) ? extra : 0);
                    Position(c, cx, cy, c.rect.width, ch);
                    cy += ch + Gap;
                }
            }
        }
    }
}
