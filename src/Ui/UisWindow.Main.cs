/*
 * Draws the main window of the script tool with Unity's immediate-mode GUI: a header with tabs,
 * opacity and close, a content area for the current tab, and a footer with the status line and
 * action buttons. DrawMain runs once per GUI event, lays out header, footer and content in that
 * order, and calls DrawFooter and DrawMine or the check and docked pages. StructKey and
 * LayoutGuard keep every event pass drawing the same control structure as the Layout pass before
 * it. The ClickDebug methods log button and window rects and each mouse press when click debugging
 * is on.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Splatform;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;
using UIScriptingForEWP.Skin;
using UnityEngine;

namespace UIScriptingForEWP.Ui
{
    internal sealed partial class UisWindow : MonoBehaviour
    {
        /// <summary>
        /// Logs the window, grip and button rects on a Repaint pass, but only when the size or the
        /// tab button names differ from what was last logged, so a still window writes one line and
        /// not one per frame.
        /// </summary>
        private void ClickDebugAfter()
        {
            if (!ClickDebug) return;
            var c = Event.current;
            // Button names are only rebuilt on Repaint; on other events the last logged names
            // stand in, so the comparison below cannot see a change.
            string names = c.type == EventType.Repaint
                ? string.Join(",", _tabBtns.Select(b => b.Key).ToArray())
                : _loggedNames;
            if (c.type == EventType.Repaint && _footBtns.Count > 0 && (_loggedSize.x != _rect.width || _loggedSize.y != _rect.height || names != _loggedNames))
            {
                _loggedSize = new Vector2(_rect.width, _rect.height);
                _loggedNames = names;
                // The grip rect is computed here only for the log line, placed Grip plus S(8f) in
                // from the bottom-right corner.
                Rect grip = new Rect(_rect.width - Grip - S(8f), _rect.height - Grip - S(8f), Grip, Grip);
                Plugin.Log.LogInfo(string.Format("[click] window {0}, scale {1:0.###}, grip {2}; footer: ", _rect, UisScale.Value, grip)
                    + string.Join("; ", _footBtns.Concat(_tabBtns).Select(b => b.Key + " " + b.Value.ToString()).ToArray()));
            }
        }
        /// <summary>
        /// Logs one pending mouse press once the event has been consumed or is still a MouseDown,
        /// naming the footer button under it if any.
        /// </summary>
        private void ClickDebugEnd()
        {
            // A negative x in _clickDown means no press is waiting to be logged.
            if (!ClickDebug || _clickDown.x < 0f) return;
            Event c = Event.current;
            if (c.type != EventType.Used && c.type != EventType.MouseDown) return;
            // The pending press is cleared before logging so the same press is reported only once.
            Vector2 pos = _clickDown; _clickDown = new Vector2(-1f, -1f);
            string over = _footBtns.Where(b => b.Value.Contains(pos)).Select(b => b.Key).FirstOrDefault()
                ?? "(no footer button)";
            Plugin.Log.LogInfo(string.Format("[click] MouseDown at {0} (window-local), used={1}, hotControl={2}, keyboardControl={3}, over={4}, resizing={5}.",
                pos, c.type == EventType.Used, GUIUtility.hotControl, GUIUtility.keyboardControl, over, _resizing));
        }

        /// <summary>The tab and pages against what was last drawn. When they differ — a flag changed on another path — the in-flight pass throws out through GUIUtility.ExitGUI and the next pass draws with them, instead of emitting a control vector that does not match its own structure.</summary>
        private string StructKey()
        {
            // The hash of _edit changes the key when a different edit object is loaded, even if
            // every flag stays the same.
            return _tab + "|" + _leftMode + "|" + (_model?.Id ?? "-") + "|" + InPlaceActive + "|" + (_edit != null ? _edit.GetHashCode() : 0)
                + "|" + _docked + "|" + _newScript + "|" + SaveRowData + "|" + SaveStripOpen(true) + "|" + SaveStripOpen(false) + "|" + TwoRowFooter + "|" + _confirmDelete + "|" + _showTemplates + "|" + (_upgrade != null) + "|" + (_data != null) + "|" + (_ctxSec != null) + "|" + (_ctxNote != null)
                + "|" + PreviewSide + "|" + ThreeCol;
        }
        /// <summary>
        /// On Layout it records the key only if none is held yet. On later events a different key
        /// clears it and aborts the pass, so the next Layout records a fresh key.
        /// </summary>
        private void LayoutGuard()
        {
            Event ev = Event.current;
            if (ev == null) return;
            if (ev.type == EventType.Layout) { if (_layoutKey == null) _layoutKey = StructKey(); return; }
            // GUIUtility.ExitGUI throws to end the current GUI pass at once. The key is cleared
            // first so the following Layout starts clean and does not abort again.
            if (_layoutKey != null && StructKey() != _layoutKey) { _layoutKey = null; GUIUtility.ExitGUI(); }
        }
        private void DrawMain(int id)
        {
            // Layout always takes a fresh key here, so the guard calls later in this pass only
            // compare against it.
            if (Event.current.type == EventType.Layout) _layoutKey = StructKey(); else LayoutGuard();
            ClickDebugBefore();
            // The window's screen origin is sampled only on Repaint.
            if (Event.current.type == EventType.Repaint) _winOrigin = GUIUtility.GUIToScreenPoint(Vector2.zero);
            // A press outside the open field dropdown closes it, unless the dropdown opened on
            // this same event. The test runs in screen space because the dropdown area is kept in
            // screen coordinates.
            if (SearchDropdown.OpenFieldList && Event.current.type == EventType.MouseDown
                && !SearchDropdown.JustOpened
                && !SearchDropdown.AreaContains(GUIUtility.GUIToScreenPoint(Event.current.mousePosition)))
            { SearchDropdown.CloseAll(); }
            bool popupNow = PopupOpen;
            // Closes the field dropdown on the first pass in which a popup becomes open, not on
            // every pass while it stays open.
            if (popupNow && !_wasPopup && SearchDropdown.OpenFieldList) SearchDropdown.CloseAll();
            _wasPopup = popupNow;
            // Diagnostic: every closed dropdown's skin rect at the close
            SearchDropdown.ClosedRectHook = ClickDebug ? (Action<string>)(ddId => DbgRect("Tab DD " + ddId)) : null;
            UisSkin.ResetTooltip();
            UisSkin.SuppressTips = _overPopup;
            UisScroll.Pick("main");
            GUILayout.BeginHorizontal(Pad(14, 14, 10, 10), GUILayout.Height(S(50f)));
            GUILayout.Label("EWP for Dummies", UisLook.Title);
            GUILayout.FlexibleSpace();
            // _tabBtns is emptied only on Repaint, so the entries gathered after this point belong
            // to the same Repaint pass that ClickDebugAfter reads.
            if (Event.current.type == EventType.Repaint) _tabBtns.Clear();
            // Clicking the tab that is already active does nothing; switching to Write clears the
            // status.
            if (GUILayout.Button(Loc.T("window.tab_write", "Write"), _tab == 0 ? UisLook.TabOn : UisLook.Tab) && _tab != 0) { _tab = 0; Status("", false); }
            TabRect("Tab Write", 0f);
            GUILayout.Space(S(12f));
            // Switching to the check tab sets a waiting status and asks the server for a fresh
            // check of its files.
            if (GUILayout.Button(Loc.T("window.tab_check_scripts", "Check scripts"), _tab == 1 ? UisLook.TabOn : UisLook.Tab) && _tab != 1)
            { _tab = 1; Status(Loc.T("window.status_reading_files", "Reading the server files..."), false); Rpc.RequestCheck(); }
            TabRect("Tab Check scripts", 0f);
            GUILayout.Space(S(12f));
            GUILayout.Label(Loc.T("window.opacity", "Opacity"), UisLook.Sub);
            // The slider range keeps the window at least 0.4 opaque.
            Plugin.Opacity.Value = UisKit.Slider(Plugin.Opacity.Value, 0.4f, 1f, "", S(120f));
            if (GUILayout.Button("\u00d7", UisLook.Close, GUILayout.Width(S(28f)))) Close();
            GUILayout.EndHorizontal();
            UisLook.HLine();
            // Content starts below the header height plus the one-pixel line drawn by HLine.
            float top = S(50f) + 1f;
            // The save row (file name + Save to script) moved to the footer, one level with the page buttons. The page box then gets the whole height between the line and the footer.
            float footH = FooterH;
            Rect footArea = new Rect(0f, _rect.height - footH, _rect.width, footH);
            // Guards sit before and after the footer because its buttons can change tab, mode or
            // popup flags mid-pass. A change there aborts the pass before the content is drawn
            // with a structure that no longer matches Layout.
            LayoutGuard();
            GUILayout.BeginArea(footArea);
            DrawFooter();
            GUILayout.EndArea();
            LayoutGuard();
            // When the write tab's save popup is open it covers the footer; the covered part must take no mouse event. The test is each mouse event's own position.
            Event evt = Event.current;
            // The popup only counts as open on the Write tab with the save row shown, and the
            // dropdown id depends on whether data or a script is being saved.
            bool savePopOpen = _tab == 0 && SaveRow && SearchDropdown.IsOpen(SaveRowData ? "savedata" : "savefile");
            Rect savePop = savePopOpen ? SavePopupRect(footArea) : default(Rect);
            // A press outside the popup closes it, except a press on the save button. The button's
            // rect is stored relative to the footer, so it is shifted by the footer's origin
            // first.
            if (savePopOpen && evt.type == EventType.MouseDown && !savePop.Contains(evt.mousePosition))
            {
                Rect saveBtn = new Rect(footArea.x + _saveBtnRect.x, footArea.y + _saveBtnRect.y, _saveBtnRect.width, _saveBtnRect.height);
                if (!saveBtn.Contains(evt.mousePosition)) { SearchDropdown.CloseAll(); savePopOpen = false; }
            }
            // Mouse and scroll events over the footer, or over the open save popup, must not reach
            // the content drawn below. Their type is switched to Ignore for the content area and
            // restored afterwards.
            bool mouseOverPopup = (evt.isMouse || evt.type == EventType.ScrollWheel)
                && (footArea.Contains(evt.mousePosition) || (savePopOpen && savePop.Contains(evt.mousePosition)));
            EventType outerType = evt.type;
            if (mouseOverPopup) evt.type = EventType.Ignore;
            // The content area is never shorter than S(100f), even if header and footer leave less
            // room.
            float contH = Mathf.Max(S(100f), _rect.height - top - footH);
            GUILayout.BeginArea(new Rect(0f, top, _rect.width, contH));
            float banner = 0f;
            if (NoAdmin)
            {
                GUILayout.Label(Loc.T("window.banner_not_admin", "<color=#F0A898>You are not an admin on this server: you can look, but not save.</color>"), StatusLine, GUILayout.Height(S(26f)));
                // Each banner's height, including the label's vertical margins, is taken from the
                // height passed to the page. With both banners shown, the page loses two rows.
                banner = S(26f) + StatusLine.margin.vertical;
            }
            if (Rpc.ServerEwpOlder)
            {
                GUILayout.Label(Loc.F("window.banner_older_ewp", "<color=#F0D080>This server runs Expand World Prefabs {0}; this tool is made for {1}. Things only the newer version has are marked, and the tool won't write them.</color>", Rpc.ServerEwpVersion, Plugin.TargetEwp), StatusLine, GUILayout.Height(S(26f)));
                banner += S(26f) + StatusLine.margin.vertical;
            }
            if (_docked)
            {
                DrawDockedTest(contH - banner);
            }
            else if (_tab == 0) DrawMine(contH - banner); else DrawCheck(contH - banner);
            GUILayout.EndArea();
            if (mouseOverPopup && evt.type == EventType.Ignore) evt.type = outerType; // Restored for the popup's own interactions (the test above uses mouse position, not events).
            // The popup is drawn after the content area so it lies on top of it. The id comes from
            // _edit for data saves and from _model otherwise.
            if (savePopOpen) DrawSavePopup(savePop, SaveRowData, SaveRowData ? _edit.Id : _model.Id);
            DrawPending();
            // While any popup is open, the window is dimmed by a black texture at 0.38 alpha,
            // built once and kept in DimTex.
            if (PopupOpen && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(0f, 0f, _rect.width, _rect.height), DimTex ?? (DimTex = UisLook.Solid(new Color(0f, 0f, 0f, 0.38f))));
            UisSkin.SuppressTips = false;
            ClickDebugAfter();
            HandleResizeGrip();
            // Only the top strip, S(46f) high, drags the window. Its right S(480f) is left out,
            // where the header's tabs, slider and close button sit after the flexible space.
            GUI.DragWindow(new Rect(0f, 0f, _rect.width - S(480f), S(46f)));
            ClickDebugEnd();
        }

        /// <summary>
        /// One footer row is the button height for a sample text, at least S(30f), plus the
        /// button's vertical margins.
        /// </summary>
        private float FooterRowH { get { return Mathf.Max(S(30f), UisLook.Btn.CalcHeight(new GUIContent("Ag"), 100f)) + UisLook.Btn.margin.vertical; } }
        /// <summary>
        /// Windows narrower than S(1150f) put the footer buttons on a second row.
        /// </summary>
        private bool TwoRowFooter { get { return _rect.width < S(1150f); } }
        /// <summary>
        /// Sum of line, top padding, rows and bottom padding. For two rows it is 1 + S(10) + row +
        /// row + S(6) + S(10) + 2; for one row the second row and S(6f) drop out.
        /// </summary>
        private float FooterH { get { return 1f + S(10f) + FooterRowH + (TwoRowFooter ? FooterRowH + S(6f) : 0f) + S(10f) + 2f; } }
        /// <summary>Bottom strip: the status, the save row and the tab's action buttons. A narrow window puts the buttons on a second line.</summary>
        private void DrawFooter()
        {
            UisLook.HLine();
            // Footer button rects are rebuilt on each Repaint, for the click log.
            if (Event.current.type == EventType.Repaint) _footBtns.Clear();
            float fh = FooterRowH;
            // The right padding leaves room for the resize grip, which ClickDebugAfter places Grip
            // + S(8f) in from the right edge.
            GUIStyle fpad = new GUIStyle(GUIStyle.none) { padding = new RectOffset((int)S(14f), (int)(Grip + S(8f) + S(12f)), (int)S(10f), (int)S(10f)) };
            GUILayout.BeginHorizontal(fpad);
            string shown = _status.Length > 0 ? _status : Loc.T("window.status_ready", "Ready");
            // The status width is its text width plus 2, clamped between S(60f) and a cap. In a
            // 1000-wide window the cap is the larger of S(120f) and 450, or 200 when the Write tab
            // shows the save row.
            GUILayout.Label(_statusError ? "<color=#F0A898>" + shown + "</color>" : shown, StatusLine,
                GUILayout.Width(Mathf.Clamp(StatusLine.CalcSize(new GUIContent(shown)).x + 2f, S(60f), Mathf.Max(S(120f), _rect.width * (_tab == 0 && SaveRow ? 0.2f : 0.45f)))),
                GUILayout.MinHeight(S(30f)));
            // Hint with the whole text when the line is cut off
            UisSkin.MarkHint(StatusLine.CalcSize(new GUIContent(shown)).x > SafeRect.Last().width + 1f ? shown : null);
            // Data saves go in the footer only while their strip below the page is closed.
            // DrawMine shows that strip in the opposite case, so the two never show together.
            if (_tab == 0 && SaveRowData && !SaveStripOpen(SaveRowData))
            {
                GUILayout.Space(S(16f));
                DrawSaveToFooter(SaveRowData, SaveRowData ? _edit.Id : _model.Id);
            }
            // In a narrow window the first row is closed and a second one opened with the same
            // side padding and S(6f) on top.
            if (TwoRowFooter)
            {
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(new GUIStyle(fpad) { padding = new RectOffset(fpad.padding.left, fpad.padding.right, (int)S(6f), 0) });
            }
            GUILayout.FlexibleSpace();
            if (_tab == 0 && (_leftMode == 1 || _leftMode == 2))
            {
                DrawDataFooter();
            }
            else if (_tab == 0 && _leftMode == 3)
            {
                if (FootBtn(Loc.T("window.btn_refresh_keys", "Refresh keys"), UisLook.Btn, 64f, "Refresh keys")) Rpc.RequestKeys();
            }
            else if (_tab == 0)
            {
                if (FootBtn(Loc.T("window.btn_new", "New"), UisLook.Btn, 64f, "New")) _showTemplates = true;
                UisSkin.MarkHint(Loc.T("window.tip_new_section", "Start a new section from a template."));
                // Test and Remove are greyed out until a section is picked. Save also waits while
                // GuideWaiting holds for the model.
                GUI.enabled = _model != null;
                if (FootBtn(Loc.T("window.btn_test_section", "Test this section"), UisLook.Btn, 64f, "Test this script")) TestModel();
                UisSkin.MarkHint(_model == null ? Loc.T("window.tip_pick_section_first", "Pick a section first.") : Loc.T("window.tip_test_section", "Spawns this section's object next to you and shows the live trace (for sections that run on create or destroy)."));
                GUI.enabled = _model != null;
                if (AdminBtn(Loc.T("window.btn_remove_section", "Remove section"), UisLook.Btn, 64f, "Delete"))
                {
                    // For an in-place section, the checked file is found by name and its script by
                    // position. The report index is zero-based, so an _inPlace.Index of 3 matches
                    // the script with Index 2.
                    Checked ddOf = InPlaceActive ? _checked.FirstOrDefault(c => c.File.Name == _inPlace.File) : null;
                    ScriptReport ddSec = ddOf != null ? ddOf.Report.Scripts.FirstOrDefault(s => s.Index + 1 == _inPlace.Index) : null;
                    // A known server section goes through the delete confirmation, and so does a
                    // section of the user's own scripts; a section never saved is just dropped,
                    // since there is nothing on the server to remove.
                    if (ddOf != null && ddSec != null) { _rmFile = ddOf; _rmSec = ddSec; _confirmKind = "section"; _confirmDelete = true; _confirmRect = default(Rect); }
                    else if (_mine.Any(l => l.Id == _model.Id)) { _confirmKind = "script"; _confirmDelete = true; _confirmRect = default(Rect); }
                    else { _model = null; _inPlace = null; Status(Loc.T("window.status_section_dropped", "The new section was not saved; it is gone."), false); }
                }
                if (!NoAdmin) UisSkin.MarkHint(_model == null ? Loc.T("window.tip_pick_section_first", "Pick a section first.") : Loc.T("window.tip_remove_section", "Removes this section from its script. The rest of the script stays. Asks first."));
                GUI.enabled = _model != null && !GuideWaiting(_model);
                string saveLbl = Loc.T("window.btn_save_script", "Save script") + (_dirty ? " *" : "");
                if (AdminBtn(saveLbl, UisLook.BtnGold, 130f, "Save script" + (_dirty ? " *" : ""))) OnSave();
                if (!NoAdmin) UisSkin.MarkHint(_model == null ? Loc.T("window.tip_pick_section_first", "Pick a section first.")
                    : InPlaceActive ? Loc.T("window.tip_save_in_place", "Writes this script back over the original in its server file. The whole file is checked first: nothing is written if EWP couldn't load it.")
                    : Loc.T("window.tip_save_script", "Saves the script (the whole yaml file) on the server; only this section's lines change. The file is checked first: nothing is written if EWP couldn't load it.") + (_dirty ? "" : " " + Loc.T("window.tip_save_nothing_changed", "(Nothing changed since the last save.)")));
                // GUI.enabled is global state, so it is restored before any later control is
                // drawn.
                GUI.enabled = true;
            }
            else
            {
                if (FootBtn(Loc.T("window.btn_read_files_again", "Read files again"), UisLook.Btn, 64f, "Read files again")) Rpc.RequestCheck();
                // The button's label and style follow the current trace state. Turning it off also
                // zeroes _testTraceUntil before the server is told.
                bool shown4 = TraceShownOn;
                if (FootBtn(shown4 ? Loc.T("window.btn_trace_on", "Live trace: ON") : Loc.T("window.btn_trace_off", "Live trace: OFF"), shown4 ? UisLook.BtnGold : UisLook.Btn, 64f, shown4 ? "Live trace: ON" : "Live trace: OFF"))
                {
                    if (shown4) { _traceOn = false; _testTraceUntil = 0f; Rpc.SetTrace(false); }
                    else { _traceOn = true; Rpc.SetTrace(true); }
                }
                if (FootBtn(Loc.T("window.btn_clear_trace", "Clear trace"), UisLook.Btn, 64f, "Clear trace"))
                    lock (Rpc.TraceLines) { Rpc.TraceLines.Clear(); }
            }
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Draws the Write tab: a left column with search, mode tabs and the list for the mode, a
        /// one-pixel divider, an optional preview column on either side, and the right page with an
        /// optional save strip under it.
        /// </summary>
        private void DrawMine(float h)
        {
            GUILayout.BeginHorizontal(GUILayout.Height(h));
            GUILayout.BeginVertical(Pad(10, 10, 10, 10), GUILayout.Width(LeftW));
            _search = GUILayout.TextField(_search ?? "", UisLook.Input);
            // The placeholder is drawn over the empty search field's own rect, only on Repaint.
            if (_search.Length == 0 && Event.current.type == EventType.Repaint) GUI.Label(SafeRect.Last(), _leftMode == 0 ? Loc.T("window.find_script_section", "Find a script or section") : Loc.T("window.find", "Find"), UisLook.Placeholder);
            DrawLeftModeTabs();
            _scrollL = UisScroll.Begin("main/l", _scrollL, GUIStyle.none, GUIStyle.none);
            if (_leftMode == 1 || _leftMode == 2)
                DrawLeftData(_leftMode == 2);
            else if (_leftMode == 3)
                DrawLeftKeys();
            else
            {
                DrawLeftScripts(h);
                GUILayout.Space(S(8f));
                bool startOpen = FileSection("sec/start", Loc.T("window.section_start_from", "Start from"), EwpSchema.Templates.Count, false);
                DbgRect("Tab Sec Start from");
                if (startOpen)
                {
                    // The template list is at least S(140f) tall, or 30 percent of the column when
                    // that is more.
                    _scrollStart = UisScroll.Begin("main/lstart", _scrollStart, GUILayout.Height(Mathf.Max(S(140f), h * 0.3f)));
                    int di = 0;
                    foreach (Template t in EwpSchema.Templates)
                    {
                        if (GUILayout.Button(t.Title, UisLook.Nav))
                        { _model = StartFrom(t); _dirty = true; Recheck(); Status(Loc.T("window.status_template_loaded_section", "New section from a template: pick its script above, edit, then Save script."), false); }
                        DbgRect("Tab Tpl " + (di++));
                        UisSkin.MarkHint(t.Title + "\n" + t.Hint);
                    }
                    UisScroll.End("main/lstart");
                }
            }
            UisScroll.End("main/l");
            GUILayout.EndVertical();
            // Checks again after the left column, whose buttons can switch mode or section within
            // this pass.
            LayoutGuard();
            Rect div = GUILayoutUtility.GetRect(1f, h, GUILayout.Width(S(1f)), GUILayout.ExpandHeight(true));
            if (Event.current.type == EventType.Repaint) GUI.DrawTexture(div, UisLook.LineSolid ?? (UisLook.LineSolid = UisLook.Solid(UisLook.Line)));
            if (PreviewSide == "Left" && _leftMode == 0 && _model != null) DrawPreviewColumn(h, true);

            GUILayout.BeginVertical(Pad(16, 10, 10, 0));
            // The save row stays out of the page scroll: it belongs to the script being edited and must stay on screen, in a box of its own below the scrolled page.
            bool saveData = SaveRowData;
            // The save strip's height is reserved under the page scroll, so the page is h minus
            // S(10f) minus that height, but never under S(60f).
            bool saveRowDown = SaveRow && SaveStripOpen(saveData);
            float saveH = saveRowDown ? SaveRowH(saveData) : 0f;
            _scrollR = UisScroll.Begin("main/r", _scrollR, GUILayout.Height(Mathf.Max(S(60f), h - S(10f) - saveH)), GUILayout.ExpandHeight(false));
            if (_leftMode == 1 || _leftMode == 2)
                DrawRightData();
            else if (_leftMode == 3)
                DrawRightKeys();
            else if (_model == null)
            {
                GUILayout.Label(Loc.T("window.pick_section", "Pick a section on the left, or start from a template."), UisLook.Sub);
            }
            else
            {
                // GUI.changed is reset so that only edits made inside DrawEditor mark the script
                // dirty and trigger a recheck.
                GUI.changed = false;
                DrawEditor();
                if (GUI.changed) { _dirty = true; Recheck(); }
            }
            // Blank space at the end of the page so the last fields can scroll clear of the bottom
            // edge.
            GUILayout.Space(S(56f));
            UisScroll.End("main/r");
            if (saveRowDown)
            {
                GUILayout.BeginVertical(GUILayout.Height(saveH), GUILayout.ExpandHeight(false));
                UisLook.HLine();
                DrawSaveTo(saveData, saveData ? _edit.Id : _model.Id);
                GUILayout.EndVertical();
            }
            GUILayout.EndVertical();
            if (PreviewSide == "Right" && _leftMode == 0 && _model != null) DrawPreviewColumn(h, false);
            GUILayout.EndHorizontal();
        }
    }
}
