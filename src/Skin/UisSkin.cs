using UnityEngine;

namespace UIScriptingForEWP.Skin
{
    /// <summary>
    /// The skin's styles that UisLook does not hold, the rounded textures every style is built
    /// from, and the hover hints. Where UisLook has the same look, the style here is UisLook's,
    /// so there is one source for each.
    /// </summary>
    internal static class UisSkin
    {
        public static GUIStyle Desc, Tip, SectionBar, Field;
        public static GUIStyle Title => UisLook.Title;
        public static GUIStyle Label => UisLook.Label;
        public static GUIStyle Window => UisLook.Window;
        public static GUIStyle NavSel => UisLook.NavSel;
        public static GUIStyle NavItem => UisLook.Nav;
        public static GUIStyle Button => UisLook.Btn;
        public static GUIStyle ButtonSmall => UisLook.BtnSmall;

        private static int s_scaleKey = -1;
        private static float s_size = -1f;

        /// <summary>Builds the styles at the current UI scale times size; inside OnGUI only.</summary>
        public static void Ensure(float size)
        {
            if (Desc != null && UisScale.Key == s_scaleKey && size == s_size) return;
            s_scaleKey = UisScale.Key;
            s_size = size;
            Desc = new GUIStyle(GUI.skin.label) { fontSize = UisScale.I(12.5f * size), wordWrap = true, richText = true,
                padding = UisScale.R(0, 0, 2, 4) };
            Desc.normal.textColor = UisLook.HintText;
            SectionBar = new GUIStyle(GUI.skin.label) { fontSize = UisScale.I(14f * size), fontStyle = FontStyle.Bold,
                richText = true, wordWrap = false, padding = UisScale.R(0, 0, 6, 4) };
            SectionBar.normal.textColor = UisLook.Gold;
            // Rounded like the fields, so a block of lines reads as one input.
            Field = new GUIStyle(GUI.skin.box) { border = new RectOffset(8, 8, 8, 8), padding = UisScale.R(9, 9, 6, 6) };
            Field.normal.background = RoundedTex(24, 24, 6, UisLook.InputBg, UisLook.InputBorder, 1);
            Tip = new GUIStyle(GUI.skin.box) { fontSize = UisScale.I(12.5f * size), wordWrap = true, richText = true,
                alignment = TextAnchor.UpperLeft, border = new RectOffset(8, 8, 8, 8), padding = UisScale.R(8, 8, 5, 5) };
            Tip.normal.textColor = UisLook.Text;
            Tip.normal.background = RoundedTex(24, 24, 6, UisLook.Bg, UisLook.Border, 1);
        }

        /// <summary>
        /// A w x h texture filled with fill, its corners rounded to radius (outside them it is
        /// transparent), with an edge of edgeWidth pixels in edge where one is given.
        /// </summary>
        public static Texture2D RoundedTex(int w, int h, int radius, Color fill, Color? edge = null, int edgeWidth = 0)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            var clear = new Color(0, 0, 0, 0);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Distance inward from the outer boundary; in a corner it is measured from the
                    // corner circle's centre.
                    float cx = Mathf.Clamp(x + 0.5f, radius, w - radius), cy = Mathf.Clamp(y + 0.5f, radius, h - radius);
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                    bool corner = dx != 0f && dy != 0f;
                    float inside = corner ? radius - Mathf.Sqrt(dx * dx + dy * dy)
                        : Mathf.Min(Mathf.Min(x + 0.5f, w - x - 0.5f), Mathf.Min(y + 0.5f, h - y - 0.5f));
                    if (inside < 0f) t.SetPixel(x, y, clear);
                    else t.SetPixel(x, y, edge.HasValue && inside < edgeWidth ? edge.Value : fill);
                }
            t.Apply();
            return t;
        }

        // ---- hover hints ----

        /// <summary>While true (a popup covers the window) nothing is marked.</summary>
        public static bool SuppressTips;
        private static string s_tip;
        private static Vector2 s_tipAt;

        /// <summary>
        /// A new Repaint drops the last hint; other passes keep it, so the hint window is drawn
        /// the same in every pass of a frame.
        /// </summary>
        public static void ResetTooltip()
        {
            if (Event.current.type == EventType.Repaint) s_tip = null;
        }

        /// <summary>The hint of the control just drawn, shown while the mouse is over it.</summary>
        public static void MarkHint(string text) => MarkHintRect(SafeRect.Last(), text);

        public static void MarkHintRect(Rect r, string text)
        {
            var e = Event.current;
            if (SuppressTips || string.IsNullOrEmpty(text) || e.type != EventType.Repaint) return;
            if (!r.Contains(e.mousePosition) || !UisScroll.MouseInViewport()) return;
            // Later marks win: a control drawn inside a marked row is the one under the mouse.
            s_tip = text;
            s_tipAt = GUIUtility.GUIToScreenPoint(e.mousePosition);
        }

        /// <summary>Whether a hint is to be shown, and where: beside the mouse, kept on screen.</summary>
        public static bool PendingTooltip(GUIStyle style, out Rect rect, out GUIContent content)
        {
            rect = default(Rect);
            content = null;
            if (s_tip == null) return false;
            content = new GUIContent(s_tip);
            float w = Mathf.Min(UisScale.S(360f), style.CalcSize(content).x);
            float h = style.CalcHeight(content, w);
            float x = s_tipAt.x + UisScale.S(14f), y = s_tipAt.y + UisScale.S(18f);
            // Past the right or bottom edge it flips to the other side of the mouse.
            if (x + w > Screen.width) x = Mathf.Max(0f, s_tipAt.x - w - UisScale.S(6f));
            if (y + h > Screen.height) y = Mathf.Max(0f, s_tipAt.y - h - UisScale.S(6f));
            rect = new Rect(x, y, w, h);
            return true;
        }
    }
}
