using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UIScriptingForEWP.Skin
{
    /// <summary>ONE scroll convention: mouse wheel only, vertical. Wheel events are
    /// routed explicitly to the viewport containing the pointer (smallest nested wins)
    /// and consumed there; they are left alone while the pointer is over an open
    /// search dropdown, which handles its own wheel events.</summary>
    internal static class UisScroll
    {
        public const float PxPerNotch = 120f;
        private static readonly List<string> s_stack = new List<string>();
        private static readonly Dictionary<string, Rect> s_screen = new Dictionary<string, Rect>();
        private static readonly HashSet<string> s_seen = new HashSet<string>();
        private static string s_target;

        /// <summary>Call at the body start each frame: on a wheel event, resolve the
        /// viewport under the pointer from the last recorded rects.</summary>
        public static void Pick(string window)
        {
            // The nesting stack is reset on every event, so Pick must run before any Begin in the
            // window body.
            var e = Event.current; s_stack.Clear();
            // A view that the last Repaint did not draw (another tab, a closed list) is dropped,
            // so it can't keep taking the wheel.
            if (e.type == EventType.Repaint)
                foreach (var id in s_screen.Keys.Where(k => k.StartsWith(window + "/")).ToList())
                    if (!s_seen.Remove(id)) s_screen.Remove(id);
            if (e.type != EventType.ScrollWheel) return;
            s_target = null;
            float best = float.MaxValue;
            // s_target is already null here, so no scroll view consumes this wheel event.
            if (Ui.SearchDropdown.AnyOpen && Ui.SearchDropdown.AreaContains(GUIUtility.GUIToScreenPoint(e.mousePosition))) return; // the open dropdown handles its own wheel
            // Only ids prefixed with "window/" take part. The smallest containing rect wins, so an
            // inner view beats its parent. The rects come from the last Repaint, so a view that
            // has not been drawn yet cannot be picked. Screen rects, because each view's own rect
            // is in the coordinates of the area it sits in, not of this window.
            Vector2 m = GUIUtility.GUIToScreenPoint(e.mousePosition);
            foreach (var kv in s_screen)
                if (kv.Key.StartsWith(window + "/") && kv.Value.Contains(m) && kv.Value.width * kv.Value.height < best)
                { best = kv.Value.width * kv.Value.height; s_target = kv.Key; }
        }

        public static Vector2 Begin(string id, Vector2 pos, params GUILayoutOption[] opts)
            => Begin(id, pos, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, opts);

        public static Vector2 Begin(string id, Vector2 pos, GUIStyle h, GUIStyle v, params GUILayoutOption[] opts)
        {
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && s_target == id)
            {
                // vertical-only: e.delta.y counts 3 per wheel notch.
                pos.y = Mathf.Max(0, pos.y + e.delta.y / 3f * PxPerNotch * Mathf.Max(0.1f, Plugin.ScrollSpeed?.Value ?? 1f));
                e.Use();
                // Clearing the target stops the same id from consuming a second time within this
                // event.
                s_target = null; // one scroll view per wheel notch
            }
            s_stack.Add(id);
            return GUILayout.BeginScrollView(pos, false, false, h, v, opts);
        }

        public static void End(string id)
        {
            GUILayout.EndScrollView();
            if (s_stack.Count > 0) s_stack.RemoveAt(s_stack.Count - 1);
            // Rects are stored only on Repaint, in screen coordinates, so Pick and MouseInViewport
            // compare points across nested clip groups.
            if (Event.current.type == EventType.Repaint)
            {
                s_screen[id] = GUIUtility.GUIToScreenRect(SafeRect.Last());
                s_seen.Add(id);
            }
        }

        /// <summary>True while the pointer is inside every scroll viewport we are
        /// currently nested in: with none open it is always true.</summary>
        public static bool MouseInViewport()
        {
            if (s_stack.Count == 0) return true;
            var m = GUIUtility.GUIToScreenPoint(Event.current.mousePosition);
            foreach (var id in s_stack)
                if (s_screen.TryGetValue(id, out var r) && !r.Contains(m)) return false;
            return true;
        }
    }
}
