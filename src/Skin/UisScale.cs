using UnityEngine;
using UnityEngine.UI;

namespace UIScriptingForEWP.Skin;

internal static class UisScale
{
    public static int Key { get; private set; } = -1;
    public static float Value { get; private set; } = 1f;

    /// <summary>recomputed when the screen or the user's scale changed; false when it did not, which is
    /// the whole reason this is cheap enough to ask each frame</summary>
    public static bool Update()
    {
        // The user's scale is read as 1 when the setting is absent and held to 0.5 to 3.
        float f = Mathf.Clamp(Plugin.UiScale != null ? Plugin.UiScale.Value : 1f, 0.5f, 3f);
        // Screen height is measured against 1080 and held to 0.75 to 2.5; a 2160 screen at user
        // scale 1.5 gives 2 * 1.5 = 3.
        float v = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.5f) * f;
        // bucketed by thousandths rather than compared as floats
        int k = Mathf.RoundToInt(v * 1000f);
        if (k == Key) return false;
        Key = k;
        Value = v;
        return true;
    }

    public static float S(float px)                 => Mathf.Round(px * Value);
    /// <summary>
    /// Never returns below 1, so a small size still renders at least one pixel.
    /// </summary>
    public static int   I(float px)                 => Mathf.Max(1, Mathf.RoundToInt(px * Value));
    public static RectOffset R(int l, int r, int t, int b) => new RectOffset(
        Mathf.RoundToInt(l * Value), Mathf.RoundToInt(r * Value),
        Mathf.RoundToInt(t * Value), Mathf.RoundToInt(b * Value));
}
