using System;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

namespace UIScriptingForEWP.Skin
{
    /// <summary>
    /// Gives back the rectangle of the most recent layout control. Outside the Layout and Used
    /// events, when the current layout group has nothing drawn in it yet (its cursor is still at
    /// the start), Unity would log an error for GetLastRect; in that case a small dummy rectangle
    /// is returned instead and the caller is logged once.
    /// </summary>
    internal static class SafeRect
    {
        /// <summary>
        /// Reflection is looked up once, on the first call outside Layout and Used; s_init stays
        /// true even when the lookup fails, so a failed lookup is not retried.
        /// </summary>
        private static bool s_init;
        private static bool s_ok;
        private static PropertyInfo s_currentP;
        private static FieldInfo s_currentF;
        private static FieldInfo s_top;
        private static FieldInfo s_cursor;

        private static void Init()
        {
            s_init = true;
            try
            {
                Type t = typeof(GUILayoutUtility);
                const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic
                                       | BindingFlags.Static | BindingFlags.Instance;
                // Unity has exposed "current" as a property or as a field, so both are tried; only
                // one of s_currentP and s_currentF is used.
                s_currentP = t.GetProperty("current", any);
                s_currentF = s_currentP == null ? t.GetField("current", any) : null;
                Type layoutType = s_currentP != null ? s_currentP.PropertyType : s_currentF?.FieldType;
                s_top = layoutType?.GetField("topLevel", any);
                s_cursor = s_top?.FieldType.GetField("m_Cursor", any);
                // Everything hinges on m_Cursor: without it the cursor check is skipped and
                // GetLastRect is called directly.
                s_ok = s_cursor != null;
            }
            catch { s_ok = false; }
            if (!s_ok)
            {
                Plugin.Log.LogInfo("SafeRect: Unity's layout cursor not found; GetLastRect is called as is.");
            }
        }

        /// <summary>Rectangle of the last control, even when nothing has been drawn yet.</summary>
        public static Rect Last()
        {
            Event ev = Event.current;
            // During Layout the rects are not computed yet, and Used carries no drawing, so
            // Unity's own result is returned there without the cursor check.
            if (ev == null || ev.type == EventType.Layout || ev.type == EventType.Used)
            {
                return GUILayoutUtility.GetLastRect();
            }
            if (!s_init) { Init(); }
            if (s_ok)
            {
                try
                {
                    // Any reflection failure falls through to the plain GetLastRect call below, so
                    // this path can only add the dummy case, never lose a rectangle.
                    object layout = s_currentP != null ? s_currentP.GetValue(null, null) : s_currentF.GetValue(null);
                    object cur = layout == null ? null : s_top.GetValue(layout);
                    if (cur != null)
                    {
                        int cursor = (int)s_cursor.GetValue(cur);
                        // Still at the start marker, so nothing drawn in this group yet.
                        // GetLastRect would report the error; the caller still gets a usable rectangle.
                        if (cursor == 0)
                        {
                            NameCaller();
                            return Dummy;
                        }
                    }
                }
                catch { }
            }
            return GUILayoutUtility.GetLastRect();
        }

        private static readonly HashSet<string> s_named = new HashSet<string>();

        private static void NameCaller()
        {
            // Skips this frame and the one of Last, then walks on past any SafeRect frames to the
            // first outside caller.
            StackTrace st = new StackTrace(2, true);
            string who = "?";
            foreach (StackFrame f in st.GetFrames() ?? System.Array.Empty<StackFrame>())
            {
                System.Reflection.MethodBase m = f.GetMethod();
                if (m != null && m.DeclaringType != null && m.DeclaringType != typeof(SafeRect))
                {
                    who = m.DeclaringType.Name + "." + m.Name;
                    break;
                }
            }
            // Each caller is warned only once per session, because this runs every repaint and
            // would otherwise flood the log.
            if (s_named.Add(who))
            {
                Plugin.Log.LogWarning("SafeRect: GetLastRect right after a group began, skipped (Unity would log "
                    + "'You cannot call GetLast...'). Caller: " + who + "\n" + st);
            }
        }

        /// <summary>
        /// A 1 by 1 rectangle at the origin, so callers that divide or position by it get finite
        /// numbers.
        /// </summary>
        private static readonly Rect Dummy = new Rect(0, 0, 1, 1);

    }
}
