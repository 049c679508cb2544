using UnityEngine;

namespace UIScriptingForEWP.Skin
{
    /// <summary>Shared size and color tokens for the settings skin.</summary>
    internal static class UisTokens
    {
        public const float ValueSize = 17f;

        private static Color Hex(string h)
        {
            ColorUtility.TryParseHtmlString(h, out Color c);
            return c;
        }

        // Pill switch: 36x20 track, 14px knob, tinted-fill + ring track, solid knob,
        // ON/OFF label beside it.
        public const float SwitchWidth = 36f, SwitchHeight = 20f, SwitchKnob = 14f;

        // Slim recessed slider track and knob.
        public const float SliderTrack = 6f, SliderKnob = 14f;
        public const float S8 = 8f, S12 = 12f;

        /// <summary>
        /// Palette colors are parsed once, when the class is first used, not on every draw.
        /// </summary>
        public static readonly Color Well = Hex("#1B140D");
        public static readonly Color Hairline = Hex("#4A3824");
        public static readonly Color Gold = Hex("#F0B44C");
        public static readonly Color Text = Hex("#EFE2C4");
        public static readonly Color TextMuted = Hex("#B3A181");
        public static readonly Color TextFaint = Hex("#8A7A60");

        /// <summary>
        /// Color is a struct, so this returns a tinted copy and the caller's value is unchanged.
        /// </summary>
        public static Color WithAlpha(Color c, float a) { c.a = a; return c; }
    }
}
