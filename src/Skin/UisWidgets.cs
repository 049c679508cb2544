/*
 * Draws the kit's two row widgets, a pill switch and a slim slider, as rounded tinted textures in
 * Unity IMGUI, with every size passed through UisScale. Each widget has a rect form and a layout
 * form; the layout form claims a rect with GUILayoutUtility.GetRect and forwards to the rect form.
 * Both widgets share lazily built label styles, paint only on Repaint, and return the new value
 * while setting GUI.changed. The slider tracks a drag by taking hotControl on a left click and
 * releasing it on mouse up.
 */
using UnityEngine;

namespace UIScriptingForEWP.Skin
{
    /// <summary>The two kit widgets every tab uses, drawn as rounded textures:
    /// slim sliders and pill switches, no box around a row. Changes are reported
    /// through GUI.changed.</summary>
    internal static class UisWidgets
    {
        private const float LabelSize = 14f;                 // body S
        private static float ValueW => UisScale.S(52f);       // right-aligned readout column

        private static GUIStyle s_label, s_value;
        private static int s_key = -1;

        private static void Styles()
        {
            // The cached styles are rebuilt only when UisScale.Key differs from the key they were
            // built for, so font sizes follow a scale change.
            if (s_label != null && s_key == UisScale.Key) return;
            s_key = UisScale.Key;
            s_label = new GUIStyle(GUI.skin.label)
            { // S, bold, left
                fontStyle = FontStyle.Bold, fontSize = UisScale.I(LabelSize),
                alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow
            };
            s_value = new GUIStyle(GUI.skin.label)
            { // bold, right-aligned
                fontStyle = FontStyle.Bold, fontSize = UisScale.I(16f),
                alignment = TextAnchor.MiddleRight, wordWrap = false, clipping = TextClipping.Overflow
            };
        }

        private static void Round(Rect r, Color c, float radius, float border = 0f)
        {
            // Layout and input passes run the same widget code but paint nothing. A border of 0
            // fills the rect, while a nonzero border draws only a ring of that width.
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true,
                0f, c, border, radius);
        }

        /// <summary>Pill switch + ON/OFF word at its right.</summary>
        public static bool PillSwitch(Rect r, bool on, string onLabel = "ON", string offLabel = "OFF")
        {
            Styles();
            float tw = UisScale.S(UisTokens.SwitchWidth), th = UisScale.S(UisTokens.SwitchHeight), kd = UisScale.S(UisTokens.SwitchKnob);
            float gap = UisScale.S(UisTokens.S8);
            var trk = new Rect(r.x, r.y + (r.height - th) * 0.5f, tw, th);
            // The fill goes down first and the ring is drawn over it in the same shape. A radius
            // of half the height makes the ends fully round.
            Round(trk, on ? UisTokens.WithAlpha(UisTokens.Gold, 0.25f) : UisTokens.Well, th * 0.5f, 0f);
            Round(trk, on ? UisTokens.Gold : UisTokens.TextFaint, th * 0.5f, 1f);
            // The inset centres the knob vertically and keeps the same gap from the track ends.
            // Unscaled, (20-14)/2 = 3, so the ON knob starts at x+36-3-14 = x+19.
            float pad = (th - kd) * 0.5f;
            Round(new Rect(on ? trk.xMax - pad - kd : trk.x + pad, trk.y + pad, kd, kd),
                on ? UisTokens.Gold : UisTokens.TextFaint, kd * 0.5f, 0f);
            s_label.normal.textColor = on ? UisTokens.Text : UisTokens.TextMuted;
            GUI.Label(new Rect(trk.xMax + gap, r.y, Mathf.Max(0f, r.width - tw - gap), r.height),
                on ? onLabel : offLabel, s_label);

            // The invisible button covers the whole rect, label included, so a click anywhere on
            // the row flips the state.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none))
            {
                GUI.changed = true; return !on;
            }
            return on;
        }

        /// <summary>Layout-sized pill switch: claims a small natural control width.</summary>
        public static bool PillSwitchLayout(bool on, params GUILayoutOption[] options)
        {
            var r = GUILayoutUtility.GetRect(UisScale.S(84f), UisScale.S(26f), options);
            return PillSwitch(r, on, "ON", "OFF");
        }

        /// <summary>Slim recessed slider: gold fill up to the thumb, value readout at the
        /// right end of the rect. Returns the new value; sets GUI.changed when it moves.</summary>
        public static float SlimSlider(Rect r, float v, float min, float max, string valueText)
        {
            Styles();
            int id = GUIUtility.GetControlID(FocusType.Passive, r);
            var e = Event.current;
            // The track gets what is left after the readout column and a 12 gap. For a 200-wide
            // rect at scale 1 this is 200-52-12 = 136. The floor of 1 keeps FromX from dividing by
            // zero.
            float trackW = Mathf.Max(1f, r.width - ValueW - UisScale.S(UisTokens.S12));
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // Only a left click on the track part starts a drag; clicks on the readout are
                    // ignored.
                    if (e.button == 0 && new Rect(r.x, r.y, trackW, r.height).Contains(e.mousePosition))
                    { GUIUtility.hotControl = id; v = FromX(e.mousePosition.x, r.x, trackW, min, max); GUI.changed = true; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    { v = FromX(e.mousePosition.x, r.x, trackW, min, max); GUI.changed = true; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
            }
            float th = UisScale.S(UisTokens.SliderTrack), kd = UisScale.S(UisTokens.SliderKnob);
            float cy = r.y + r.height * 0.5f;
            // When max is not above min, t is 0, so there is no division by zero.
            float t = max > min ? Mathf.Clamp01((v - min) / (max - min)) : 0f;
            Round(new Rect(r.x, cy - th * 0.5f, trackW, th), UisTokens.Hairline, th * 0.5f, 0f);
            // The fill is never narrower than the track height, so a round cap still shows at t =
            // 0.
            Round(new Rect(r.x, cy - th * 0.5f, Mathf.Max(th, trackW * t), th), UisTokens.Gold, th * 0.5f, 0f);
            // The knob is centred on the fill end but clamped so it stays inside the track.
            Round(new Rect(r.x + Mathf.Clamp(trackW * t - kd * 0.5f, 0f, trackW - kd), cy - kd * 0.5f, kd, kd), UisTokens.Text, kd * 0.5f, 0f);
            s_value.normal.textColor = UisTokens.Text;
            GUI.Label(new Rect(r.xMax - ValueW, r.y, ValueW, r.height), valueText ?? "", s_value);
            return v;
        }

        /// <summary>Layout-claimed slim slider.</summary>
        public static float SlimSliderLayout(float v, float min, float max, string valueText, float width)
            => SlimSlider(GUILayoutUtility.GetRect(width, UisScale.S(26f), GUILayout.Width(width)),
                v, min, max, valueText);

        /// <summary>
        /// Maps the pointer x to a clamped value. With x0 = 10 and trackW = 136, a pointer at 78
        /// gives 0.5, which yields 1 for the range 0 to 2.
        /// </summary>
        private static float FromX(float mx, float x0, float trackW, float min, float max)
            => min + (max - min) * Mathf.Clamp01((mx - x0) / trackW);
    }
}
