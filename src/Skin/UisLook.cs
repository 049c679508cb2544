/*
 * Holds the shared colour palette and builds every GUIStyle and small texture that the IMGUI
 * screens draw with. Callers run Ensure before drawing: it fills the public style fields once,
 * then rebuilds them whenever UisScale.Key changes, so font sizes and paddings follow the current
 * scale. St and Box are the two builders behind almost every style: St sets font size and text
 * colour, and Box adds a nine-sliced background and padding. Outline, HLine and TrashButton are
 * layout-time helpers that rely on the textures and the Icon style that Ensure has already
 * created.
 */
using UnityEngine;

namespace UIScriptingForEWP.Skin
{
    internal static class UisLook
    {
        /// <summary>
        /// Palette parsed once, when the class is first used. The styles below read these colours,
        /// so changing one here recolours every style that uses it on the next rebuild.
        /// </summary>
        public static readonly Color Bg          = Hex("#1b1815");
        public static readonly Color Gold        = Hex("#e3a84e");
        public static readonly Color Text        = Hex("#efe4d0");
        public static readonly Color Hint        = Hex("#c4b8a2"); // readable secondary text
        public static readonly Color InputBg     = Hex("#120f0d");
        public static readonly Color Line        = Hex("#3a3129");
        public static readonly Color Border      = Hex("#6b5636");
        public static readonly Color InputBorder = Hex("#4a3d30");
        public static readonly Color NavOn       = Hex("#3e3226");
        public static readonly Color Soft        = Hex("#d8cbb4"); // softer cream
        public static readonly Color Code        = Hex("#cfc2a8");
        public static readonly Color OkBorder    = Hex("#4d6a2a");
        public static readonly Color OkBg        = Hex("#18200f");
        public static readonly Color OkText      = Hex("#c6dca0");
        public static readonly Color WarnBorder  = Hex("#8a6a22");
        public static readonly Color WarnBg      = Hex("#241c0c");
        public static readonly Color WarnText    = Hex("#ecd08a");
        public static readonly Color BadBorder   = Hex("#7a3a30");
        public static readonly Color BadBg       = Hex("#241210");
        public static readonly Color BadText     = Hex("#f0a898");
        public static readonly Color HintText    = Hex("#d6cbb6");  // softer, readable help copy

        /// <summary>
        /// Styles for the popup, the multiline field, the placeholder text and the non-wrapping nav
        /// rows. They stay null until Ensure has run once.
        /// </summary>
        public static GUIStyle NavRow, NavRowSel, PopupWindow, InputMulti, Placeholder;

        /// <summary>
        /// Every style here is replaced with a new instance on each rebuild, so callers should read
        /// the field at draw time rather than keep a reference to an old style.
        /// </summary>
        public static GUIStyle Window, Title, Tab, TabOn, Close, Input, Dropdown, Nav, NavSel,
                               Sub, Group, Label, Key, HintLine,
                               StepNum, StepTitle, StepSub, StepBody, Card, CardDashed, CardKey,
                               Btn, BtnGold, BtnSmall, Link, Seg, SegOn, Icon, Ok, Warn, Bad,
                               CodeBox, Status, ListItem;
        /// <summary>
        /// TrashTex, GripTex and LineTex are built once by Ensure, and LineSolid is built lazily by
        /// HLine. None of them are recreated when the scale changes.
        /// </summary>
        public static Texture2D TrashTex, GripTex, LineTex, LineSolid;

        /// <summary>
        /// Monospace font shared by Key, CardKey and CodeBox. It is owned here and destroyed before
        /// each replacement.
        /// </summary>
        private static Font s_mono;
        private static int s_scaleKey = -1;          // rebuild on size change
        private static Texture2D s_winTex;           // cached

        /// <summary>
        /// Cheap to call every frame: after the first build it returns at once unless the scale key
        /// has changed.
        /// </summary>
        public static void Ensure()
        {
            // Window doubles as the "already built" marker, because it is assigned early in the
            // build.
            if (Window != null && UisScale.Key == s_scaleKey) return;
            s_scaleKey = UisScale.Key;
            // The window texture has no scale-dependent size, so it is built once and reused
            // across rebuilds.
            if (s_winTex == null)
                s_winTex = UisSkin.RoundedTex(40, 40, 10,
                    new Color(Bg.r, Bg.g, Bg.b, 1f), Border, 1);

            // The 12-pixel border nine-slices the 40x40 texture, so its radius-10 corners stay
            // unstretched at any window size. Zero padding leaves the layout inside the window to
            // the caller.
            Window = new GUIStyle(GUI.skin.window)
                { border = new RectOffset(12, 12, 12, 12), padding = new RectOffset(0, 0, 0, 0) };
            Window.normal.background = Window.onNormal.background = s_winTex;

            // The font size follows the scale, so the font is recreated on each rebuild and the
            // old one destroyed. If neither OS font can be created, s_mono becomes null and Key,
            // CardKey and CodeBox fall back to the skin's default font.
            if (s_mono != null) Object.Destroy(s_mono);
            try { s_mono = Font.CreateDynamicFontFromOSFont(new[] { "Consolas", "Courier New" }, UisScale.I(13f)); }
            catch { s_mono = null; }

            // Small rounded textures shared by several styles below. Box gives them an 8-pixel
            // nine-slice border, so a 24x24 texture stretches to any control size and keeps its
            // corners.
            var inputBg  = UisSkin.RoundedTex(24, 24, 6, InputBg,       InputBorder, 1); // fields, bounded
            var fillSel  = UisSkin.RoundedTex(24, 24, 6, NavOn,         null,        0); // selected nav fill
            var fillBtn  = UisSkin.RoundedTex(24, 24, 6, Bg,            Line,        1); // tab/segment, bounded
            var fillBtnH = UisSkin.RoundedTex(24, 24, 6, NavOn,         Gold,        1); // selected tab/segment
            var fillNav  = UisSkin.RoundedTex(24, 24, 8, new Color(0, 0, 0, 0), Line, 1); // empty card, bounded
            var fillClz  = UisSkin.RoundedTex(24, 24, 6, new Color(0, 0, 0, 0), Border, 1); // button, bounded
            var fillNavH = UisSkin.RoundedTex(24, 24, 6, NavOn,         Border,      1); // button hover, bounded
            var fillSelB = UisSkin.RoundedTex(24, 24, 6, new Color(0, 0, 0, 0), Gold, 1); // gold button, bounded
            var pill     = UisSkin.RoundedTex(22, 22, 11, Gold);                          // step badge
            var fillInB  = UisSkin.RoundedTex(24, 24, 6, InputBg);                        // code box, bounded by scroll
            var fillTile = UisSkin.RoundedTex(24, 24, 6, new Color(.2f, .17f, .13f, 1), new Color(Gold.r, Gold.g, Gold.b, .35f), 1); // hover: bounded
            var fillTileH= UisSkin.RoundedTex(24, 24, 6, new Color(.13f, .11f, .08f, 1), Gold, 1);  // press: bounded
            var fieldHov = UisSkin.RoundedTex(24, 24, 6, InputBg, Gold, 1); // focused input, bounded

            // Font sizes are given in unscaled points, and St converts them through UisScale.I.
            Title = St(GUI.skin.label, 17, Gold, FontStyle.Bold);

            // Tab and TabOn are the plain and selected variants of one control. Callers pick one
            // per tab, which is why TabOn has no hover or press overrides.
            Tab = Box(GUI.skin.button, fillBtn, 14, Hint, UisScale.R(12, 12, 5, 5));
            Tab.alignment = TextAnchor.MiddleCenter;
            Tab.hover.textColor = Text;
            Tab.hover.background = fillTile;
            Tab.active.background = fillTileH;
            Tab.active.textColor = Gold;
            TabOn = Box(GUI.skin.button, fillBtnH, 14, Text, UisScale.R(12, 12, 5, 5));
            TabOn.alignment = TextAnchor.MiddleCenter;
            // Close has no resting background, so only the glyph shows until the pointer is over
            // it.
            Close = St(GUI.skin.button, 17, Soft, FontStyle.Normal);
            Close.normal.background = null;
            Close.hover.background = fillSel;
            Close.alignment = TextAnchor.MiddleCenter;

            Input = Box(GUI.skin.textField, inputBg, 14, Text, UisScale.R(9, 9, 6, 6));
            Input.hover.background = inputBg;
            // Focus and press swap to the gold-bordered field texture. Hover keeps the plain field
            // texture that Box already set.
            Input.focused.background = Input.active.background = fieldHov;
            Input.active.textColor = Input.hover.textColor = Input.focused.textColor = Text;
            // Rich text is off so that typed angle brackets show as literal text.
            Input.richText = false;

            // Popup panel style (combo dropdown) — same bounded look as the main window.
            PopupWindow = new GUIStyle(UisSkin.Window);
            {
                // A 2-pixel gold border sets the popup apart from the main window, which uses a
                // 1-pixel border.
                var pbg = UisSkin.RoundedTex(48, 48, 10, new Color(Bg.r, Bg.g, Bg.b, 1f), Gold, 2);
                PopupWindow.normal.background = PopupWindow.onNormal.background =
                PopupWindow.focused.background = PopupWindow.onFocused.background = pbg;
            }
            // Matches the main window's nine-slice border, so the popup corners scale the same
            // way.
            PopupWindow.border = new RectOffset(12, 12, 12, 12);

            // Multiline field: no wrapping, top-left aligned
            InputMulti = new GUIStyle(Input) { alignment = TextAnchor.UpperLeft,
                fixedHeight = 0, wordWrap = false, stretchHeight = false };

            // Placeholder: same metrics as the input, no background, clipped hint text
            Placeholder = new GUIStyle(Input) { clipping = TextClipping.Clip };
            // With every background cleared, the placeholder can be drawn over an Input field with
            // the same padding and font, and its hint text lines up with where typed text would
            // appear.
            Placeholder.normal.background = Placeholder.hover.background =
                Placeholder.focused.background = Placeholder.active.background = null;
            Placeholder.hover.textColor = Placeholder.focused.textColor = Placeholder.active.textColor =
                HintText;
            Placeholder.normal.textColor = HintText;
            // The extra right padding (24 against 9) keeps the label clear of space at the right
            // edge, which a drawn arrow can use.
            Dropdown = Box(GUI.skin.button, inputBg, 14, Text, UisScale.R(9, 24, 6, 6));
            Dropdown.alignment = TextAnchor.MiddleLeft;

            // Nav has no resting background, so unselected rows blend into the panel, while NavSel
            // is filled to mark the current row.
            Nav = Box(GUI.skin.button, null, 14, Text, UisScale.R(9, 9, 6, 6));
            Nav.alignment = TextAnchor.MiddleLeft;
            Nav.hover.background = fillTile;
            Nav.active.background = fillTileH;
            Nav.active.textColor = Gold;
            Nav.wordWrap = true;
            NavSel = Box(GUI.skin.button, fillSel, 14, Text, UisScale.R(9, 9, 6, 6));
            NavSel.alignment = TextAnchor.MiddleLeft;
            NavSel.wordWrap = true;
            NavSel.active.background = fillTileH;
            NavSel.active.textColor = Gold;

            // The row variants turn off wrapping and clip instead, so long names stay on one line.
            // Rich text stays on for markup inside the row label.
            NavRow = new GUIStyle(Nav) { wordWrap = false, clipping = TextClipping.Clip, richText = true };
            NavRowSel = new GUIStyle(NavSel) { wordWrap = false, clipping = TextClipping.Clip, richText = true };
            Sub = St(GUI.skin.label, 12.5f, Hint);
            Sub.padding = UisScale.R(0, 0, 2, 2);
            Group = St(GUI.skin.label, 12.5f, Hint);

            Label = St(GUI.skin.label, 14, Text);
            Label.alignment = TextAnchor.MiddleLeft;
            Key = St(GUI.skin.label, 14, Soft);
            // If font creation failed, s_mono is null here and the style keeps the skin's default
            // font.
            Key.font = s_mono;
            Key.alignment = TextAnchor.MiddleLeft;
            HintLine = St(GUI.skin.label, 12.5f, HintText);
            HintLine.wordWrap = true;
            HintLine.padding = UisScale.R(0, 0, 0, 4);

            // The step badge uses the pill texture with zero padding, so the centred number sits
            // in the middle of the round badge. Text is drawn in the background colour so that it
            // contrasts with the gold.
            StepNum = Box(GUI.skin.label, pill, 12.5f, Bg, new RectOffset(0, 0, 0, 0));
            StepNum.alignment = TextAnchor.MiddleCenter;
            StepNum.fontStyle = FontStyle.Bold;
            StepTitle = St(GUI.skin.label, 15, Gold, FontStyle.Bold);
            StepSub = St(GUI.skin.label, 12.5f, Hint);
            // Built once and never rebuilt, because a one-pixel texture does not depend on the
            // scale.
            if (LineTex == null) LineTex = Solid(InputBorder);
            // Starting from GUIStyle.none leaves no background. The left margin and padding indent
            // step content under its badge.
            StepBody = new GUIStyle(GUIStyle.none) { margin = UisScale.R(10, 0, 2, 4), padding = UisScale.R(20, 0, 2, 4) };

            // Card uses the box skin with a transparent fill and a line-coloured border. The top
            // and bottom margins separate stacked cards.
            Card = Box(GUI.skin.box, fillNav, 14, Text, UisScale.R(10, 10, 7, 7), TextAnchor.UpperLeft);
            Card.margin = UisScale.R(0, 0, 7, 7);
            // A new dashed texture is created on every rebuild, so the earlier one is destroyed.
            if (CardDashed != null) Object.Destroy(CardDashed.normal.background);
            CardDashed = Box(GUI.skin.button, DashedTex(), 14, Hint, UisScale.R(10, 10, 7, 7));
            CardDashed.alignment = TextAnchor.MiddleLeft;
            CardDashed.hover.textColor = Text;
            CardKey = St(GUI.skin.label, 14, Gold);
            CardKey.font = s_mono;

            // Btn, BtnGold and BtnSmall share their hover and press textures, so they differ only
            // in resting border, text colour and size.
            Btn = Box(GUI.skin.button, fillClz, 14, Text, UisScale.R(12, 12, 5, 5));
            Btn.alignment = TextAnchor.MiddleCenter;
            Btn.hover.background = fillNavH;
            Btn.active.background = fillTileH;
            Btn.active.textColor = Gold;
            BtnGold = Box(GUI.skin.button, fillSelB, 14, Gold,
                UisScale.R(12, 12, 5, 5));
            BtnGold.alignment = TextAnchor.MiddleCenter;
            BtnGold.hover.background = fillNavH;
            BtnGold.active.background = fillTileH;
            // When pressed, the gold button turns its text light, the reverse of Btn, whose text
            // turns gold.
            BtnGold.active.textColor = Text;
            BtnSmall = Box(GUI.skin.button, fillClz, 12.5f, Text, UisScale.R(10, 10, 4, 4));
            BtnSmall.alignment = TextAnchor.MiddleCenter;
            BtnSmall.hover.background = fillNavH;
            BtnSmall.active.background = fillTileH;
            BtnSmall.active.textColor = Gold;
            Link = St(GUI.skin.label, 12.5f, Gold);
            Link.hover.textColor = Text;
            Link.padding = UisScale.R(0, 0, 0, 4);

            // Seg and SegOn mirror Tab and TabOn at a slightly smaller size with less vertical
            // padding.
            Seg = Box(GUI.skin.button, fillBtn, 13, Hint, UisScale.R(12, 12, 4, 4));
            Seg.alignment = TextAnchor.MiddleCenter;
            Seg.hover.textColor = Text;
            Seg.hover.background = fillTile;
            Seg.active.background = fillTileH;
            Seg.active.textColor = Gold;
            // A fixed, unscaled vertical margin of 2.
            Seg.margin = new RectOffset(0, 0, 2, 2);
            SegOn = Box(GUI.skin.button, fillBtnH, 13, Text, UisScale.R(12, 12, 4, 4));
            SegOn.alignment = TextAnchor.MiddleCenter;
            SegOn.margin = new RectOffset(0, 0, 2, 2);

            // Icon has no resting background and little padding, so it fits small square hit areas
            // such as the one in TrashButton.
            Icon = St(GUI.skin.button, 13, Hint);
            Icon.normal.background = null;
            Icon.hover.background = fillTile;
            Icon.active.background = fillTileH;
            Icon.active.textColor = Gold;
            Icon.alignment = TextAnchor.MiddleCenter;
            Icon.padding = UisScale.R(2, 2, 2, 2);

            // Ok, Warn and Bad differ only in colours, and Note builds each one.
            Ok = Note(OkBg, OkBorder, OkText);
            Warn = Note(WarnBg, WarnBorder, WarnText);
            Bad = Note(BadBg, BadBorder, BadText);

            CodeBox = Box(GUI.skin.textArea, fillInB, 13, Code, UisScale.R(10, 10, 8, 8));
            CodeBox.alignment = TextAnchor.UpperLeft;
            CodeBox.font = s_mono;
            CodeBox.wordWrap = false;
            CodeBox.richText = false;
            // Pinning every interactive state to the same fill and text colour keeps the code box
            // from changing look when it is hovered or focused.
            CodeBox.active.background = CodeBox.focused.background = CodeBox.hover.background = fillInB;
            CodeBox.focused.textColor = CodeBox.hover.textColor = Code;

            Status = St(GUI.skin.label, 12.5f, Hint);
            Status.wordWrap = true;
            ListItem = St(GUI.skin.label, 13, Text);
            ListItem.wordWrap = true;
            // The two glyph textures are built together, so checking TrashTex alone tells whether
            // GripTex exists too.
            if (TrashTex == null) { TrashTex = Trash(); GripTex = Grip(); }
        }

        /// <summary>
        /// Makes a wrapping message box with its own rounded texture. A new texture is made on each
        /// call, so the three notes each get a fresh one on every rebuild.
        /// </summary>
        private static GUIStyle Note(Color bg, Color border, Color text)
        {
            var s = Box(GUI.skin.box, UisSkin.RoundedTex(24, 24, 8, bg, border, 1), 14, text,
                UisScale.R(10, 10, 7, 7), TextAnchor.MiddleLeft);
            s.wordWrap = true;
            s.margin = UisScale.R(0, 0, 4, 4);
            return s;
        }

        /// <summary>
        /// Copies the base style and sets the scaled font size and style. Rich text is turned on
        /// and wrapping off by default, and callers change these when they need to.
        /// </summary>
        private static GUIStyle St(GUIStyle b, float size, Color c, FontStyle fs = FontStyle.Normal)
        {
            var s = new GUIStyle(b) { fontSize = UisScale.I(size), fontStyle = fs, richText = true, wordWrap = false };
            // The same text colour in all four states makes a label look the same whether hovered,
            // pressed or focused. Callers override single states afterwards.
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = c;
            return s;
        }

        /// <summary>
        /// The onNormal background is set as well, so toggle-style controls keep the same fill when
        /// on. The focused background is left to the base style unless a caller sets it.
        /// </summary>
        private static GUIStyle Box(GUIStyle b, Texture2D tex, float size, Color c, RectOffset pad, TextAnchor a = TextAnchor.MiddleLeft)
        {
            var s = St(b, size, c);
            s.normal.background = s.hover.background = s.active.background = s.onNormal.background = tex;
            // A fixed 8-pixel nine-slice border, unscaled, is used for every Box texture no matter
            // which corner radius that texture was built with.
            s.border = new RectOffset(8, 8, 8, 8);
            s.padding = pad;
            s.alignment = a;
            return s;
        }

        /// <summary>
        /// A 1x1 texture of one colour, stretched by DrawTexture to any size. HideAndDontSave keeps
        /// it out of the scene and across scene loads.
        /// </summary>
        public static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c); t.Apply(); return t;
        }

        private static Texture2D DashedTex()
        {
            // Repeat wrap mode lets the pattern tile if the texture is sampled beyond its edge.
            var t = new Texture2D(24, 24, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Repeat;
            for (int y = 0; y < 24; y++)
                for (int x = 0; x < 24; x++)
                {
                    // Only the outer one-pixel frame of the 24x24 tile can be drawn. All other
                    // pixels are transparent.
                    bool edge = x == 0 || y == 0 || x == 23 || y == 23;
                    // Leaves out a 3x3 block at each corner, so the dashed frame is open at the
                    // corners.
                    bool corner = (x < 3 || x > 20) && (y < 3 || y > 20);
                    // x+y is split into runs of 3 that alternate on and off. On the top row, for
                    // example, x=6..8 gives run 2 (even), which is drawn, while x=3..5 gives run
                    // 1, which is skipped.
                    bool dash = ((x + y) / 3) % 2 == 0;
                    t.SetPixel(x, y, (edge && !corner && dash) ? Line : new Color(0, 0, 0, 0));
                }
            t.Apply();
            return t;
        }

        private static Texture2D Trash()
        {
            return Glyph(new[]
            {
                "...####...",
                "##########",
                "..........",
                ".########.",
                ".#.#..#.#.",
                ".#.#..#.#.",
                ".#.#..#.#.",
                ".#.#..#.#.",
                ".#.#..#.#.",
                ".#.#..#.#.",
                ".########.",
                "..........",
            }, Hint);
        }

        private static Texture2D Grip()
        {
            return Glyph(new[]
            {
                "............##",
                "............##",
                "............##",
                "............##",
                "............##",
                "............##",
                "............##",
                "............##",
                "............##",
                "............##",
                "............##",
                "............##",
                "##############",
                "##############",
            }, Border);
        }

        /// <summary>
        /// Turns rows of characters into a texture: '#' becomes the given colour and any other
        /// character is transparent. The width comes from the first row, so every row needs the
        /// same length.
        /// </summary>
        private static Texture2D Glyph(string[] px, Color c)
        {
            int h = px.Length, w = px[0].Length;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            // Point filtering keeps the pixel edges hard when the small glyph is drawn larger than
            // its size.
            t.filterMode = FilterMode.Point;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    t.SetPixel(x, h - 1 - y, px[y][x] == '#' ? c : new Color(0, 0, 0, 0));
            t.Apply();
            return t;
        }

        /// <summary>
        /// The parse result is ignored, so the colour depends entirely on each string passing
        /// ColorUtility's HTML parser.
        /// </summary>
        private static Color Hex(string h)
        {
            ColorUtility.TryParseHtmlString(h, out Color c);
            return c;
        }

        /// <summary>
        /// Draws a one-pixel frame by tinting the white texture with GUI.color. It is meant to run
        /// while a repaint event is being handled.
        /// </summary>
        public static void Outline(Rect r, Color c)
        {
            // GUI.color tints everything drawn after it, so the caller's colour is saved and
            // restored.
            var old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 1, r.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y, 1, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - 1, r.y, 1, r.height), Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>Hairline subtle divider.</summary>
        public static void HLine()
        {
            // Reserves a one-pixel-high row that stretches across the layout width. This happens
            // on every event so that layout and repaint see the same rects.
            var r = GUILayoutUtility.GetRect(1, 1, GUILayout.ExpandWidth(true));
            // Drawing only on Repaint avoids useless work during layout and input events.
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(r, LineSolid ?? (LineSolid = Solid(Line)));
        }

        /// <summary>
        /// Returns true on the frame the icon button is clicked. Ensure must have run first,
        /// because this reads the Icon style and TrashTex.
        /// </summary>
        public static bool TrashButton()
        {
            float sz = UisScale.S(20f);
            // The hit area is narrower than it is tall (20 against 28 at scale 1), which gives the
            // icon vertical room in a row.
            var r = GUILayoutUtility.GetRect(sz, sz, GUILayout.Width(sz), GUILayout.Height(UisScale.S(28f)));
            bool clicked = GUI.Button(r, GUIContent.none, Icon);
            // The glyph is drawn only during repaint, centred at a scaled 10x12 on top of the
            // button background that Icon draws.
            if (Event.current.type == EventType.Repaint)
            {
                float w = UisScale.S(10f), h = UisScale.S(12f);
                GUI.DrawTexture(new Rect(r.center.x - w / 2, r.center.y - h / 2, w, h), TrashTex);
            }
            return clicked;
        }
    }
}
