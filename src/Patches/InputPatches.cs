using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UIScriptingForEWP.Ui;

namespace UIScriptingForEWP.Patches
{
    /// <summary>While the window is open the player must stand still: no movement, no attacking, nothing.
    /// The prefixes stop Player.TakeInput and PlayerController.TakeInput.
    /// GetMouseScrollWheel reports 0 while the pointer is on the window so the wheel only scrolls our list.
    /// GetButton, GetButtonDown, GetButtonUp, GetKey, GetKeyDown, GetKeyUp report false while the window is open and not
    /// small, so a typed letter is not also used as a quick slot. Off in the minimized mode.</summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class PlayerTakeInputPatch
    {
        /// <summary>
        /// Returning false skips the game's method and TakeInput answers false, so no player input
        /// is taken while the window is open.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(ref bool __result)
        {
            if (!UisWindow.IsOpen) { return true; }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class PlayerControllerTakeInputPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref bool __result)
        {
            if (!UisWindow.IsOpen) { return true; }
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Only the wheel over the window is zeroed; with the pointer elsewhere the wheel still reaches
    /// the game.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class WheelOverWindowPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref float __result)
        {
            if (UisWindow.IsOpen && UisWindow.MouseOverWindow) { __result = 0f; }
        }
    }

    /// <summary>Keys typed into the window must not also play. Every public static, non-generic bool
    /// overload of the listed ZInput methods is patched. Whatever did not answer true is never touched.
    /// Off in the minimized mode.</summary>
    [HarmonyPatch]
    internal static class GameKeysPatch
    {
        /// <summary>
        /// Harmony patches every method this yields, so each bool overload of these six names gets
        /// the same postfix.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo m in typeof(ZInput).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                // Generic methods cannot be patched as they stand, and only bool results can be
                // forced to false by this postfix.
                if (m.ReturnType != typeof(bool) || m.IsGenericMethod) { continue; }
                string n = m.Name;
                if (n == "GetButton" || n == "GetButtonDown" || n == "GetButtonUp" || n == "GetKey" || n == "GetKeyDown" || n == "GetKeyUp")
                {
                    yield return m;
                }
            }
        }

        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            // Only a true is turned false, and only while the window is open and not shrunk, so
            // typing can't fire a game key.
            if (__result && UisWindow.IsOpen && !UisWindow.Shrunk) { __result = false; }
        }
    }

    /// <summary>The mouse would otherwise circle the character behind the window.</summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class GameCameraMouseCapturePatch
    {
        /// <summary>
        /// Skipping UpdateMouseCapture leaves the cursor free while the window is open.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix() { return !UisWindow.IsOpen; }
    }
}
