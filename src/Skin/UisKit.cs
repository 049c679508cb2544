using UnityEngine;

namespace UIScriptingForEWP.Skin
{
    /// <summary>The kit's layout-claiming entry points for tab code.
    /// Drawing mechanics live in the sibling widget classes.</summary>
    internal static class UisKit
    {
        /// <summary>Pill switch claiming a layout row: returns the new state.</summary>
        public static bool Pill(bool on, params GUILayoutOption[] options)
            => UisWidgets.PillSwitchLayout(on, options);

        /// <summary>Slim slider claiming its width as a column: returns the new value.</summary>
        public static float Slider(float v, float min, float max, string valueText, float width)
            => UisWidgets.SlimSliderLayout(v, min, max, valueText, width);
    }
}
