/*
 * Draws the check tab with Unity's immediate-mode GUI. A left column lists each checked EWP file
 * with a problem count or an ok badge, followed by the last 30 lines of EWP's own error log. A
 * right pane shows the selected file's data notes and one card per script section, with action
 * buttons, plus an optional live trace strip below it. The selection lives in _checkSel between
 * frames, and _noteCtx is set only around DrawNote calls so each note can offer a fix for its own
 * file and line. OpenUpgrade builds fixed text for one script and opens the upgrade view only when
 * the fixes actually change something.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;
using UIScriptingForEWP.Skin;
using UnityEngine;
using System.Linq;

namespace UIScriptingForEWP.Ui
{
    internal sealed partial class UisWindow : MonoBehaviour
    {
        /// <summary>
        /// h is the height of both scroll areas. The right one gives up traceH of it when the trace
        /// strip is shown.
        /// </summary>
        private void DrawCheck(float h)
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(CheckColW));
            _scrollCL = UisScroll.Begin("main/cl", _scrollCL, GUILayout.Height(h));
            // The reading message only replaces the list. The error section below is still drawn
            // when no files are checked.
            if (_checked.Count == 0)
            {
                GUILayout.Label(Loc.T("window.check_reading", "Reading every EWP file from the server... "
                    + "(if nothing shows, press 'Read files again')."), UisSkin.Desc);
            }
            // Reserves S(28) of the column so buttons and labels stay inside it, and every width
            // below is measured against colW.
            var colW = CheckColW - S(28);
            var badgeOk = Loc.T("window.badge_ok", "ok");
            var badgeMine = Loc.T("window.badge_mine", "(mine)");
            for (var i = 0; i < _checked.Count; i++)
            {
                var item = _checked[i];
                var status = item.Problems > 0
                    ? $" <color=#F08080>({item.Problems})</color>"
                    : " <color=#9CD08A>" + badgeOk + "</color>";
                var st = i == _checkSel ? UisSkin.NavSel : UisSkin.NavItem;
                // A plain-text copy of the badges without color tags, used only to measure how
                // much width the badges take. For example, with colW 300, badgeW 60 and S(4) of 4,
                // the name is trimmed to fit 236.
                var badge = (item.File.Mine ? " " + badgeMine : "")
                    + (item.Problems > 0 ? $" ({item.Problems})" : " " + badgeOk);
                var badgeW = st.CalcSize(new GUIContent(badge)).x;
                var shown = ShortFile(item.File.Name);
                var fit = Fit(shown, st, colW - badgeW - S(4));
                if (GUILayout.Button(fit
                    + (item.File.Mine ? " <color=#F0B44C>" + badgeMine + "</color>" : "")
                    + status, st, GUILayout.Height(S(26)), GUILayout.MaxWidth(colW)))
                {
                    _checkSel = i;
                }
                // Only a shortened name registers the full name as a hint.
                if (fit != shown) UisSkin.MarkHint(item.File.Name);
            }
            GUILayout.Space(S(8));
            GUILayout.Label(Loc.T("window.ewp_errors", "EWP's own errors"), UisSkin.SectionBar);
            if (Net.Rpc.EwpLog.Count == 0)
            {
                GUILayout.Label(Loc.T("window.ewp_errors_none", "None since the server started."), UisSkin.Desc);
            }
            // Keeps only the newest 30 lines. With 45 lines it skips 15 and shows the last 30;
            // with 10 lines it skips none.
            foreach (var line in Net.Rpc.EwpLog.Skip(Math.Max(0, Net.Rpc.EwpLog.Count - 30)))
            {
                // A null line is drawn as empty text, but the hint is given the original line.
                var clean = line ?? "";
                // Each log line is cut to at most three wrapped lines of the column width.
                var shown = FitLines(clean, UisSkin.Desc, colW, 3);
                GUILayout.Label("<color=#F08080>" + shown + "</color>", UisSkin.Desc, GUILayout.MaxWidth(colW));
                if (shown != clean) UisSkin.MarkHint(line);
            }
            UisScroll.End("main/cl");
            GUILayout.EndVertical();

            GUILayout.BeginVertical();
            // The trace strip appears when the toggle is on or trace lines already exist.
            // Otherwise traceH is 0 and the right scroll area gets the full h.
            var shownTrace = TraceShownOn || Net.Rpc.TraceLines.Count > 0;
            var traceH = shownTrace ? S(170) : 0;
            _scrollCR = UisScroll.Begin("main/cr", _scrollCR, GUILayout.Height(h - traceH));
            // Guards against a selection left over from a longer list. The right pane stays empty
            // until the index fits again.
            if (_checkSel < _checked.Count)
            {
                var c = _checked[_checkSel];
                GUILayout.BeginHorizontal();
                var suffix = "  " + (c.File.Mine
                    ? Loc.T("window.file_made_with_tool", "(made with this tool)")
                    : Loc.T("window.file_server_edit_in_place", "(server file: edit in place)"));
                // Title width is the window minus the left column, minus the suffix width, minus a
                // reserve. The reserve is S(60) for own files and S(300) for server files, which
                // leaves room for the copy button beside the title.
                var nameW = _rect.width - CheckColW - S(c.File.Mine ? 60 : 300)
                    - UisSkin.Title.CalcSize(new GUIContent(suffix)).x;
                var shown = Fit(c.File.Name, UisSkin.Title, nameW);
                GUILayout.Label(shown + suffix, UisSkin.Title);
                if (shown != c.File.Name) UisSkin.MarkHint(c.File.Name);
                GUILayout.FlexibleSpace();
                if (!c.File.Mine && c.Report.Scripts.Count > 0
                    && GUILayout.Button(Loc.T("window.btn_copy_whole_file", "Copy whole file into my scripts"), UisLook.Btn))
                {
                    ImportFile(c);
                }
                GUILayout.EndHorizontal();
                foreach (var kv in c.DataNotes)
                {
                    // Pulls N out of "(line N)" in the note key. A key without it gives 0, which
                    // hides the writer button and drops the fix context for that note.
                    var lm = System.Text.RegularExpressions.Regex.Match(kv.Key, @"\(line (\d+)\)");
                    var l = lm.Success ? int.Parse(lm.Groups[1].Value) : 0;
                    GUILayout.BeginHorizontal();
                    // Only keys of exactly the form "group 'x' (line n)" or "data 'x' (line n)"
                    // get a localized heading; any other key is shown raw.
                    var shortKey = System.Text.RegularExpressions.Regex.Match(kv.Key, @"^(group|data) '(.*)' \(line (\d+)\)$");
                    GUILayout.Label(shortKey.Success
                        ? Loc.F("window.data_note_heading", "{0} '{1}' (line {2})", shortKey.Groups[1].Value == "group" ? Loc.T("window.kind_group", "group") : Loc.T("window.kind_data", "data"), shortKey.Groups[2].Value, shortKey.Groups[3].Value)
                        : kv.Key, UisLook.CardKey);
                    GUILayout.FlexibleSpace();
                    // Finds the data index entry in the same file at the same line. A group opens
                    // the writer in left mode 2, plain data in mode 1.
                    var giving = l > 0 ? _dataIndex.FirstOrDefault(x => x.File == c.File.Name && x.Line == l) : null;
                    if (giving != null && !giving.Mine
                        && GUILayout.Button(Loc.T("window.btn_edit_in_writer", "Edit in writer"), UisSkin.ButtonSmall, WFit(Loc.T("window.btn_edit_in_writer", "Edit in writer"), UisSkin.ButtonSmall, 120)))
                    {
                        _tab = 0;
                        _leftMode = giving.Group ? 2 : 1;
                        OpenRef(giving);
                    }
                    GUILayout.EndHorizontal();
                    // A fix context exists only for server files with a known line, and carries
                    // the text block found at that line.
                    _noteCtx = l > 0 && !c.File.Mine
                        ? new NoteCtx { File = c.File.Name, Line = l, Index = 0, Text = BlockAtLine(c.File.Text, l), Title = Loc.F("window.apply_fix_data_title", "Apply fix: {0} in {1}", kv.Key, Path.GetFileName(c.File.Name)) }
                        : null;
                    DrawNote(kv.Value, false);
                    _noteCtx = null;
                }

                var srvEwp = Net.Rpc.ServerEwpVersion;
                // Counts scripts with at least one rule fixable for the server's EWP version,
                // which is always 0 for the user's own files. Advisory scripts are those with any
                // legacy rule not marked as a fix, counted for every file.
                var fixableScripts = c.File.Mine ? 0
                    : c.Report.Scripts.Count(x => Legacy.Fixable(x.Legacy, x.Map, x.Text, srvEwp).Count > 0);
                var advisoryScripts = c.Report.Scripts.Count(x => x.Legacy.Any(r => !r.Fix));
                if (fixableScripts > 0)
                {
                    GUILayout.Label(Loc.F("window.check_fixable", "{0} script(s) here use something that no longer works. 'Fix it' changes only those lines in this file (after a confirm).", fixableScripts), UisLook.HintLine);
                }
                if (advisoryScripts > 0)
                {
                    GUILayout.Label(Loc.F("window.check_older_ok", "{0} script(s) here use an older way of writing that still works. Nothing needs to change.", advisoryScripts), UisLook.HintLine);
                }

                if (c.Report.ParseError != null)
                {
                    GUILayout.Label(Loc.F("window.check_parse_error", "<color=#F08080>Problem:</color> {0} EWP may skip the whole file until this is fixed.", c.Report.ParseError), UisSkin.Desc);
                }
                // Files with neither scripts nor a parse error are told apart only by "data"
                // appearing in the name.
                if (c.Report.Scripts.Count == 0 && c.Report.ParseError == null)
                {
                    GUILayout.Label(c.File.Name.Contains("data")
                        ? Loc.T("window.check_data_ok", "Data file: no problems found.")
                        : Loc.T("window.check_no_scripts", "No scripts in this file."), UisSkin.Desc);
                }

                foreach (var s in c.Report.Scripts)
                {
                    GUILayout.Space(S(4));
                    GUILayout.BeginVertical(UisSkin.Field);
                    GUILayout.BeginHorizontal();
                    // s.Index is zero-based, so it is shown plus one.
                    GUILayout.Label(Loc.F("window.check_section_title", "Section {0}{1}  <color=#8A7A60>line {2}</color>", s.Index + 1, s.Name != null ? " '" + s.Name + "'" : "", s.Line), UisSkin.Title);
                    GUILayout.FlexibleSpace();
                    // Uses the same Fixable test as fixableScripts, so Fix it appears on exactly
                    // the scripts that were counted.
                    if (!c.File.Mine && Legacy.Fixable(s.Legacy, s.Map, s.Text, srvEwp).Count > 0
                        && GUILayout.Button(Loc.T("window.btn_fix_it", "Fix it"), UisLook.BtnGold, WFit(Loc.T("window.btn_fix_it", "Fix it"), UisLook.BtnGold, 120)))
                    {
                        OpenUpgrade(s, c.File.Name);
                    }
                    if (GUILayout.Button(Loc.T("window.btn_edit_in_text", "Edit in text"), UisSkin.ButtonSmall, WFit(Loc.T("window.btn_edit_in_text", "Edit in text"), UisSkin.ButtonSmall, 110)))
                    {
                        OpenScriptText(c.File.Name, s.Line);
                    }
                    if (GUILayout.Button(Loc.T("window.btn_edit_in_writer", "Edit in writer"), UisSkin.ButtonSmall, WFit(Loc.T("window.btn_edit_in_writer", "Edit in writer"), UisSkin.ButtonSmall, 120)))
                    {
                        OpenInWriter(c, s);
                    }
                    if (!c.File.Mine && GUILayout.Button(Loc.T("window.btn_copy_into_my_scripts", "Copy into my scripts"), UisSkin.ButtonSmall, WFit(Loc.T("window.btn_copy_into_my_scripts", "Copy into my scripts"), UisSkin.ButtonSmall, 150)))
                    {
                        // Upgrades the section's map before importing it. Anything the importer
                        // cannot represent comes back in drop, and the title falls back to "file
                        // #n" when the section has no name.
                        _model = Importer.FromMap(Legacy.Upgrade(s.Map), (s.Name ?? $"{c.File.Name} #{s.Index + 1}") + " (copy)", out var drop);
                        // A fresh Id makes the copy a separate script, so any in-place session
                        // tied to the previous model's Id stops matching.
                        _model.Id = ScriptModel.NewId();
                        _dirty = true;
                        _tab = 0;
                        // A new section of the user's own scripts, in the script pane.
                        _leftMode = 0; _scriptFile = OwnRel(false); _newScript = false;
                        // Runs the check again after the copy, so the list and reports reflect it.
                        Recheck();
                        // The flag passed to Status is true only when parts were left out, and the
                        // message names at most six of them.
                        Status(drop.Count == 0
                            ? Loc.T("window.status_copied", "Copied. Careful: if you Save it, the original stays too and BOTH run (double effect). Edit the original in its own file instead if you only want to change it.")
                            : Loc.F("window.status_copied_dropped", "Copied, but these parts can't be edited here and were left out: {0}", string.Join(", ", drop.Take(6))), drop.Count > 0);
                    }
                    if (s.Type == "create" || s.Type == "destroy")
                    {
                        if (GUILayout.Button(Loc.T("window.btn_test_section", "Test this section"), UisSkin.ButtonSmall, WFit(Loc.T("window.btn_test_section", "Test this section"), UisSkin.ButtonSmall, 120)))
                            StartTest(s.Prefab.Split(',')[0].Trim().Trim('"'), s.Type);
                    }
                    GUILayout.EndHorizontal();

                    GUILayout.Label(s.Summary, UisSkin.Label);
                    DrawPokeLinks(s.Type == "poke", s.PokedBy, s.Pokes);
                    if (s.Notes.Count == 0)
                        GUILayout.Label(Loc.T("window.no_problems", "<color=#9CD08A>No problems found.</color>"), UisSkin.Desc);
                    // Script notes get a one-based Index and the script's own text, while data
                    // notes use Index 0 and the block at their line.
                    _noteCtx = c.File.Mine ? null : new NoteCtx { File = c.File.Name, Text = s.Text, Line = s.Line, Index = s.Index + 1, Title = Loc.F("window.apply_fix_script_title", "Apply fix: Script {0} in {1} (line {2})", s.Index + 1, Path.GetFileName(c.File.Name), s.Line) };
                    foreach (var n in s.Notes) DrawNote(n, false);
                    _noteCtx = null;

                    DrawCheckExplain(s, c.File.Name);

                    GUILayout.EndVertical();
                }
            }
            UisScroll.End("main/cr");
            if (traceH > 0)
            {
                GUILayout.Label(Net.Rpc.TraceAvailable ? Loc.T("window.trace_title", "Live trace: scripts that ran (newest last)") : Loc.T("window.trace_unavailable", "Live trace unavailable on this EWP version"), UisSkin.SectionBar);
                _scrollPrev = UisScroll.Begin("main/trace", _scrollPrev, GUILayout.Height(traceH - S(30)));
                List<string> shownT;
                // Copies the newest 80 lines under a lock on the shared list, so the drawing loop
                // works on a snapshot.
                lock (Net.Rpc.TraceLines) shownT = Net.Rpc.TraceLines.Skip(Math.Max(0, Net.Rpc.TraceLines.Count - 80)).ToList();
                if (shownT.Count == 0) GUILayout.Label(_testKey != null ? Loc.T("window.trace_waiting_test", "Waiting for the test... nothing ran yet. If nothing shows in a few seconds, a condition stopped the script.") : Loc.T("window.trace_nothing_yet", "Nothing ran yet."), UisSkin.Desc);
                foreach (var l in shownT)
                {
                    // While a test runs, lines containing its key are drawn in green.
                    GUILayout.Label(_testKey != null && l.Contains(_testKey) ? "<color=#9CD08A>" + l + "</color>" : l, UisSkin.Desc);
                }
                UisScroll.End("main/trace");
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// True while any modal view is up: delete confirm, data editor, upgrade view, templates or
        /// a note context menu.
        /// </summary>
        private bool PopupOpen => _confirmDelete || _data != null || _upgrade != null
            || _showTemplates || _ctxNote != null;

        /// <summary>
        /// Holds only when an in-place session exists and belongs to the model currently being
        /// edited.
        /// </summary>
        private bool InPlaceActive => _inPlace != null && _model != null && _inPlace.ModelId == _model.Id;

        private void OpenUpgrade(ScriptReport s, string file)
        {
            // Recomputes the rules here rather than reusing the counts from drawing, using the
            // current server version.
            var rules = Legacy.Fixable(s.Legacy, s.Map, s.Text, Rpc.ServerEwpVersion);
            var fixedText = rules.Count > 0 ? Legacy.ApplyFixes(s.Text, rules) : null;
            // No rules, or fixes that leave the text unchanged, end with a status message and open
            // no view.
            if (fixedText == null || fixedText == s.Text)
            {
                Status(Loc.F("window.status_not_fixed", "Not fixed: Script {0} could not be changed line by line. Edit it by hand.", s.Index + 1), true);
                return;
            }
            _upgrade = new UpgradeView
            {
                Before = s.Text,
                After = fixedText,
                File = file,
                Line = s.Line,
                Index = s.Index + 1,
                Why = string.Join("\n", rules.Select(r => "- " + r.Text)) + "\n" + Loc.T("window.fix_why_tail", "This changes what the script does today, back to what it was written for."),
            };
            _templateRect = default(Rect);
        }
    }
}
