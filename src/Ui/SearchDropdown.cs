/*
 * An IMGUI searchable dropdown; at most one list is open at a time, and s_open holds its id. Draw
 * runs for every GUI event of every dropdown. It handles keys first, then draws either a closed
 * button or a query field over a filtered, scrollable list, and returns the value that may have
 * changed. The query, highlight, scroll and focus state are static and shared, so they belong to
 * whichever list is open. Screen rects from the last Repaint feed AreaContains, which the wheel
 * handling uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;
using UIScriptingForEWP.Skin;
using UnityEngine;

namespace UIScriptingForEWP.Ui
{
    /// <summary>"Type to filter" list: a text box plus the matching entries under it. Enter
    /// takes the highlighted entry, which also works when the arrows moved it.</summary>
    internal static class SearchDropdown
    {
        /// <summary>True while any list is open.</summary>
        public static bool AnyOpen { get { return s_open != null; } }

        /// <summary>Closes any open list.</summary>
        public static void CloseAll() { s_open = null; }

        /// <summary>True while a list other than the save file/data ones is open.</summary>
        public static bool OpenFieldList
        {
            // The ids "savefile" and "savedata" are left out, so those lists do not count as field
            // lists.
            get { return s_open != null && s_open != "savefile" && s_open != "savedata"; }
        }

        /// <summary>True in the frame the list opened and the next one.</summary>
        public static bool JustOpened { get { return Time.frameCount - s_openFrame <= 1; } }
        /// <summary>
        /// Starts at -10, so JustOpened is false until some list has really opened.
        /// </summary>
        private static int s_openFrame = -10;

        /// <summary>
        /// Visible rows at most; beyond that a scrollbar and a match count appear.
        /// </summary>
        private const int MaxRows = 12;
        /// <summary>
        /// Id of the one open list, or null when all are closed.
        /// </summary>
        private static string s_open;
        private static string s_query = "";
        /// <summary>
        /// Index into the filtered list, not into the items passed to Draw.
        /// </summary>
        private static int s_highlight;
        /// <summary>Screen rect (top-left GUI pixels) of last frame's open list plus field.</summary>
        public static bool AreaContains(Vector2 screen)
        {
            // The bounds are inclusive and come from the last Repaint of an open list.
            return screen.x >= s_areaMin.x && screen.x <= s_areaMax.x
                && screen.y >= s_areaMin.y && screen.y <= s_areaMax.y;
        }

        public static bool IsOpen(string id)
        {
            return s_open == id;
        }

        /// <summary>Called with the dropdown's id each time a closed dropdown is drawn.</summary>
        internal static Action<string> ClosedRectHook;
        /// <summary>
        /// The field bounds hold the query field only; the area bounds hold the union of field and
        /// list.
        /// </summary>
        private static Vector2 s_areaMin, s_areaMax, s_fieldMin, s_fieldMax;
        /// <summary>
        /// Focus is deferred to a Repaint of the open list, because the named text field must
        /// already exist when it is focused.
        /// </summary>
        private static string s_focusNext;
        private static Vector2 s_scroll;
        /// <summary>
        /// One-shot flag: the next list drawn scrolls the highlighted row into view, then clears
        /// it.
        /// </summary>
        private static bool s_scrollTo;

        /// <summary>
        /// Label drawn above the list of the next Draw call while it is open; that call clears it.
        /// </summary>
        public static string NextHeader;

        /// <summary>Opens the dropdown with this id from outside, with an empty query.</summary>
        public static void Open(string id)
        {
            s_open = id;
            s_query = "";
            s_highlight = 0;
            s_openFrame = Time.frameCount;
            // Focus is cleared now, and the field's name is queued so Draw focuses the field on
            // its next Repaint.
            GUI.FocusControl(null);
            s_focusNext = "uisdd_" + id;
        }

        private static float FieldH
        {
            // Uses the taller of the input and dropdown styles, so a field keeps the same height
            // whether it is open or closed.
            get { return Mathf.Max(UisLook.Input.CalcHeight(new GUIContent("Ag"), 100), UisLook.Dropdown.CalcHeight(new GUIContent("Ag"), 100)); }
        }

        private static GUILayoutOption[] WithHeight(GUILayoutOption[] opts)
        {
            // Null options are treated as empty, and the shared height is appended after the
            // caller's options.
            return (opts ?? new GUILayoutOption[0]).Concat(new[] { GUILayout.Height(FieldH) }).ToArray();
        }

        public static string Draw(string id, string value, IList<string> items, Func<string, string> display = null, bool freeText = true,
            string button = null, params GUILayoutOption[] opts)
        {
            // Same prefix as in Open, so s_focusNext matches this field's control name.
            string iid = "uisdd_" + id;
            bool open = s_open == id;
            Event ev = Event.current;
            // A typed character in the opening frame or the two after it (frame difference 0, 1 or
            // 2) is swallowed.
            if (open && ev.type == EventType.KeyDown && ev.character != 0 && Time.frameCount - s_openFrame < 3)
            {
                ev.Use(); // residue of the key that opened it: a hotkey landing as a letter at the caret
            }

            if (open && ev.type == EventType.KeyDown)
            {
                List<string> filtered = Filter(items, s_query);
                if (ev.keyCode == KeyCode.DownArrow)
                {
                    // With no matches this gives -1, which highlights no row; Enter clamps it.
                    s_highlight = Math.Min(s_highlight + 1, filtered.Count - 1);
                    s_scrollTo = true;
                    ev.Use();
                }
                else if (ev.keyCode == KeyCode.UpArrow)
                {
                    s_highlight = Math.Max(0, s_highlight - 1);
                    s_scrollTo = true;
                    ev.Use();
                }
                else if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                {
                    if (filtered.Count > 0)
                    {
                        // The clamp guards against a highlight left from an earlier, longer match
                        // list.
                        value = filtered[Mathf.Clamp(s_highlight, 0, filtered.Count - 1)];
                    }
                    else if (freeText)
                    {
                        // With no match and free text off, the value stays as it was.
                        value = s_query;
                    }
                    Close();
                    ev.Use();
                    GUI.changed = true;
                    // Returns before any layout call, so the list is not drawn for this key event.
                    return value;
                }
                else if (ev.keyCode == KeyCode.Escape)
                {
                    Close();
                    ev.Use();
                    return value;
                }
            }

            // Size of the square close button, scaled with the UI.
            float side = UisScale.S(22);
            GUILayout.BeginHorizontal();
            if (open)
            {
                Rect row = GUILayoutUtility.GetRect(new GUIContent(s_query ?? ""), UisLook.Input, WithHeight(opts));
                if (Event.current.type == EventType.Repaint)
                {
                    // Screen positions are recorded only on Repaint, when the rect holds final
                    // layout values.
                    s_fieldMin = GUIUtility.GUIToScreenPoint(row.min);
                    s_fieldMax = GUIUtility.GUIToScreenPoint(row.max);
                }
                // Drawn before the text field, so a click in that corner reaches the button before
                // the field.
                if (GUI.Button(new Rect(row.xMax - side - UisScale.S(4), row.y + (row.height - side) / 2, side, side), "×", UisLook.Icon))
                {
                    Close();
                }
                GUI.SetNextControlName(iid);
                // Works on a copy, so the wider padding does not change the shared Input style.
                GUIStyle fieldStyle = new GUIStyle(UisLook.Input);
                fieldStyle.padding.right += (int)(side + UisScale.S(6)); // typing stops where the close button starts, never behind it
                string q = GUI.TextField(row, s_query ?? "", fieldStyle);
                // A new query moves the highlight back to the first match and scrolls to the top.
                if (q != s_query)
                {
                    s_query = q;
                    s_highlight = 0;
                    s_scroll = Vector2.zero;
                    if (freeText)
                    {
                        value = q; // the free text is what Save/overwrite uses
                    }
                }
                // When the query is empty, the current value or a hint stands in its place, drawn
                // only on Repaint.
                if (string.IsNullOrEmpty(s_query) && ev.type == EventType.Repaint)
                {
                    Rect r = row;
                    string shown = display != null ? display(value) : value;
                    GUI.Label(r, string.IsNullOrEmpty(shown) ? Loc.T("dropdown.type_to_search", "type to search") : shown, UisLook.Placeholder);
                }
            }
            else
            {
                string shown = display != null ? display(value) : value;
                // A given button label draws a compact button; otherwise the value itself is the
                // button, in dropdown style and shared height.
                bool clicked = button != null
                    ? GUILayout.Button(button, UisLook.Btn, GUILayout.ExpandWidth(false))
                    : GUILayout.Button(string.IsNullOrEmpty(shown) ? "<color=#c4b8a2>" + Loc.T("dropdown.click_to_pick", "click to pick...") + "</color>" : shown, UisLook.Dropdown, WithHeight(opts));
                if (button == null && Event.current.type == EventType.Repaint)
                {
                    Rect r = SafeRect.Last();
                    // A down arrow at the right edge of the button just laid out.
                    GUI.Label(new Rect(r.xMax - UisScale.S(20), r.y, UisScale.S(16), r.height), "▼", UisLook.Sub);
                }
                ClosedRectHook?.Invoke(id);
                if (clicked)
                {
                    s_open = id;
                    // Free-text lists start with the current value as the query, so the list is
                    // already narrowed to it; other lists start empty and show everything.
                    s_query = freeText ? (value ?? "") : "";
                    s_highlight = 0;
                    s_openFrame = Time.frameCount;
                    s_scroll = Vector2.zero;
                    List<string> filtered = Filter(items, s_query);
                    // Finds the entry equal to the value or carrying it before a "  - " note; a
                    // value "Wolf" matches "Wolf  - tame".
                    int start = string.IsNullOrEmpty(value) ? -1 : filtered.FindIndex(x => x == value || (x ?? "").StartsWith(value + "  - "));
                    if (start >= 0)
                    {
                        s_highlight = start;
                        s_scrollTo = true;
                    }
                    GUI.FocusControl(null);
                    s_focusNext = iid;
                }
            }
            GUILayout.EndHorizontal();
            // The queued focus is applied only after the field has been laid out in this pass.
            if (open && s_focusNext == iid && ev.type == EventType.Repaint)
            {
                GUI.FocusControl(iid);
                s_focusNext = null;
            }

            // The header is taken and cleared on every Draw, even when closed, so it never carries
            // over to another list.
            string header = NextHeader;
            NextHeader = null;
            if (open)
            {
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical();
                if (!string.IsNullOrEmpty(header))
                {
                    GUILayout.Label(header, UisLook.Sub);
                }
                List<string> filtered = Filter(items, s_query);
                float rowH = UisLook.Nav.CalcHeight(new GUIContent("Ag"), 100) + UisLook.Nav.margin.vertical;
                // Between 1 and MaxRows rows high; 30 matches give 12 rows, and none gives 1.
                float listH = Math.Min(MaxRows, Math.Max(1, filtered.Count)) * rowH;
                if (s_scrollTo)
                {
                    // Example: rowH 24, highlight 15, 12 rows (listH 288), scroll 0; the row
                    // bottom 384 passes 288, so scroll becomes 96.
                    float top = s_highlight * rowH;
                    if (top < s_scroll.y) { s_scroll.y = top; }
                    else if (top + rowH > s_scroll.y + listH) { s_scroll.y = top + rowH - listH; }
                    s_scrollTo = false;
                }
                Event wheel = Event.current;
                if (wheel.type == EventType.ScrollWheel && AreaContains(GUIUtility.GUIToScreenPoint(wheel.mousePosition)))
                {
                    // The division and multiplication by 3 cancel, so one notch moves delta.y rows
                    // times the speed setting, clamped to the content height minus listH.
                    s_scroll.y = Mathf.Clamp(s_scroll.y + wheel.delta.y / 3f * rowH * 3f * Mathf.Max(0.1f, Plugin.ScrollSpeed?.Value ?? 1f),
                        0f, Mathf.Max(0f, filtered.Count * rowH - listH)); // mouse wheel speed = the other lists
                    wheel.Use();
                }
                // The vertical bar is forced on only when the matches exceed MaxRows.
                s_scroll = GUILayout.BeginScrollView(s_scroll, false, filtered.Count > MaxRows, GUIStyle.none, GUI.skin.verticalScrollbar,
                    GUILayout.Height(listH));
                // only the visible rows are drawn
                Rect content = GUILayoutUtility.GetRect(10, filtered.Count * rowH, GUILayout.ExpandWidth(true));
                // The content rect keeps the full height for the scrollbar, but only rows near the
                // scroll position are drawn; scroll 100 at rowH 24 draws from row 4 to row 18.
                int firstRow = Math.Max(0, (int)(s_scroll.y / rowH));
                int lastRow = Math.Min(filtered.Count, firstRow + MaxRows + 2);
                for (int i = firstRow; i < lastRow; i++)
                {
                    Rect at = new Rect(content.x, content.y + i * rowH, content.width, rowH - UisLook.Nav.margin.vertical);
                    // Entries starting with "----" are drawn as plain labels and cannot be
                    // clicked.
                    if (filtered[i].StartsWith("----"))
                    {
                        GUI.Label(at, filtered[i], UisLook.Sub); // separator, not a pick
                        continue;
                    }
                    // the note after "  - " is shown grey; the picked value stays the whole entry
                    string full = filtered[i];
                    string row = full;
                    string note = null;
                    // split > 0 means an entry that starts with the separator keeps no note.
                    int split = full.IndexOf("  - ", StringComparison.Ordinal);
                    if (split > 0)
                    {
                        note = full.Substring(split + 4).Trim();
                        row = full.Substring(0, split).TrimEnd() + "   <color=#9c907e>" + note + "</color>";
                    }
                    bool pick = GUI.Button(at, row, i == s_highlight ? UisLook.NavRowSel : UisLook.NavRow);
                    if (note != null)
                    {
                        // The note text is also registered as a hover hint over the row.
                        UisSkin.MarkHintRect(at, note);
                    }
                    if (pick)
                    {
                        // A click returns the whole entry, including any note.
                        value = filtered[i];
                        Close();
                        GUI.changed = true;
                    }
                }
                GUILayout.EndScrollView();
                if (Event.current.type == EventType.Repaint)
                {
                    // The area reaches 28 scaled pixels below the list, covering the count or
                    // no-match line.
                    Rect r = SafeRect.Last(); // the list's own rect plus the line under it
                    Vector2 lo = GUIUtility.GUIToScreenPoint(r.min);
                    Vector2 hi = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax + UisScale.S(28)));
                    s_areaMin = new Vector2(Mathf.Min(s_fieldMin.x, lo.x), Mathf.Min(s_fieldMin.y, lo.y));
                    s_areaMax = new Vector2(Mathf.Max(s_fieldMax.x, hi.x), Mathf.Max(s_fieldMax.y, hi.y));
                }
                if (filtered.Count > MaxRows)
                {
                    GUILayout.Label(Loc.F("dropdown.matches_scroll", "{0} matches: scroll, or type to narrow it down.", filtered.Count), UisLook.Sub);
                }
                if (filtered.Count == 0)
                {
                    GUILayout.Label(freeText ? Loc.T("dropdown.no_match_free_text", "No match: Enter keeps what you typed.") : Loc.T("dropdown.no_match", "No match."), UisLook.Sub);
                }
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            }
            return value;
        }

        /// <summary>
        /// Highlight and scroll are left as they are; opening through Draw or Open resets the
        /// highlight.
        /// </summary>
        private static void Close()
        {
            s_open = null;
            s_query = "";
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Case-insensitive match with prefix matches first, then substring matches, each kept in
        /// item order; "bo" over Robot, Boar, Bone gives Boar, Bone, Robot. Null items match as
        /// empty text.
        /// </summary>
        private static List<string> Filter(IList<string> items, string q)
        {
            if (items == null)
            {
                return new List<string>();
            }
            if (string.IsNullOrEmpty(q))
            {
                // An empty query returns a new list of all items.
                return items.ToList();
            }
            string low = q.ToLowerInvariant();
            List<string> starts = new List<string>();
            List<string> contains = new List<string>();
            foreach (string item in items)
            {
                string l = (item ?? "").ToLowerInvariant();
                if (l.StartsWith(low))
                {
                    starts.Add(item);
                }
                else if (l.Contains(low))
                {
                    contains.Add(item);
                }
            }

            starts.AddRange(contains);
            return starts;
        }
    }
}
