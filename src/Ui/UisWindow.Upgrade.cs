/*
 * Draws the window's script-fixing popup, the poke-link rows, and the centered notice shown while
 * a save waits on the server. It also imports a read file's scripts as new rules. `_upgrade` holds
 * the popup state: `OpenApplyFix` fills it from a note, `DrawUpgrade` reads and edits it on each
 * GUI pass, and Cancel or a save sets it back to null. Every save calls `Rpc.Save` and then
 * `Rpc.RequestCheck`, and may start the notice through `BeginPending`; `DrawPending` gives up on
 * that notice after 20 seconds. The static text helpers split a script into the comment lines
 * before it, its '-' rule, and the blank or comment lines after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;
using UIScriptingForEWP.Skin;
using UnityEngine;

namespace UIScriptingForEWP.Ui
{
    internal sealed partial class UisWindow : MonoBehaviour
    {
        #region Replace an old line

        /// <summary>
        /// Works in two modes. With Edit set, the user types into After, which is checked as it
        /// changes. Otherwise Before and After are shown side by side for a confirm. When Title is
        /// null, the heading falls back to a script label or a plain "Fix it".
        /// </summary>
        private void DrawUpgrade(int id)
        {
            // The local keeps the rest of this pass working on the same view after Cancel or a
            // save sets `_upgrade` to null.
            var u = _upgrade;
            if (u == null) { return; }
            GUILayout.Label(u.Title ?? (u.Edit ? Loc.F("window.edit_script_title", "Edit Script {0} in {1} (line {2})", u.Index, Path.GetFileName(u.File), u.Line)
                : Loc.T("window.btn_fix_it", "Fix it")), UisSkin.Title);
            GUILayout.Label(u.Why, UisLook.HintLine);
            if (u.Edit)
            {
                UisScroll.Pick("up");
                _scrollUp = UisScroll.Begin("up/body", _scrollUp, GUILayout.ExpandHeight(true));
                u.After = GUILayout.TextArea(u.After ?? "", UisLook.CodeBox, GUILayout.Width(_templateRect.width - S(50f)), GUILayout.ExpandHeight(true));
                // Highlight bars are drawn only on Repaint, over the rect of the text area just
                // laid out. Each is placed by line index times line height. For example, with
                // padding.top 4 and lineHeight 16, the third line (i = 2) gets a bar at r.y + 4 +
                // 32. The bar texture is made once and kept in `HlTex`.
                if (!string.IsNullOrEmpty(u.Hl) && Event.current.type == EventType.Repaint)
                {
                    var r = SafeRect.Last();
                    GUIStyle s = UisLook.CodeBox; float lh = s.lineHeight;
                    string[] ls = (u.After ?? "").Replace("\r", "").Split('\n');
                    for (int i = 0; i < ls.Length; i++)
                        if (ls[i].IndexOf(u.Hl, StringComparison.Ordinal) >= 0)
                            GUI.DrawTexture(new Rect(r.x + S(4f), r.y + s.padding.top + i * lh, r.width - S(8f), lh), HlTex ?? (HlTex = UisLook.Solid(new Color(0.89f, 0.66f, 0.31f, 0.22f))));
                }
                UisScroll.End("up/body");
                // The check runs again only when the text differs from the text last checked, not
                // on every GUI pass. Text equal to Before counts as no problem.
                if (u.CheckedText != u.After) { u.CheckedText = u.After; u.CheckResult = u.After == u.Before ? null : EwpYaml.Check(u.After, false); }
                string p = u.CheckResult;
                if (p != null) { GUILayout.Label(Loc.F("window.edit_problem", "<color=#F0A898>Problem:</color> {0}", p), UisLook.HintLine); }
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                // Replaces only the first SugFrom on the first line that contains it and also
                // contains Hl, or on any line when Hl is null, then stops. For example, "  prefab:
                // foo" with From "foo" and To "bar" becomes "  prefab: bar". Lines are joined
                // again with "\n" only.
                if (u.SugFrom != null && u.SugTo != null && GUILayout.Button(Loc.F("window.btn_use_suggestion_from_to", "Use suggestion: {0} -> {1}", u.SugFrom, u.SugTo), UisLook.Btn))
                {
                    var ls = (u.After ?? "").Replace("\r", "").Split('\n');
                    for (int i = 0; i < ls.Length; i++)
                        if ((u.Hl == null || ls[i].IndexOf(u.Hl, StringComparison.Ordinal) >= 0) && ls[i].IndexOf(u.SugFrom, StringComparison.Ordinal) >= 0)
                        { int at = ls[i].IndexOf(u.SugFrom, StringComparison.Ordinal); ls[i] = ls[i].Substring(0, at) + u.SugTo + ls[i].Substring(at + u.SugFrom.Length); break; }
                    u.After = string.Join("\n", ls);
                }
                if (GUILayout.Button(Loc.T("window.btn_cancel", "Cancel"), UisLook.Btn)) { _upgrade = null; }
                // Save stays disabled without admin rights, when nothing changed, when the check
                // reports a problem, or when the text is blank. `GUI.enabled` is set back to true
                // after the buttons.
                GUI.enabled = !NoAdmin && u.After != u.Before && p == null && (u.After ?? "").Trim().Length > 0;
                if (GUILayout.Button(Loc.T("window.btn_save_in_place", "Save in place"), UisLook.BtnGold))
                {
                    // A whole file has Index 0, so it is named by the file alone.
                    Status(u.Index == 0 ? Loc.F("window.status_saving_script", "Saving {0}...", Path.GetFileName(u.File))
                        : Loc.F("window.status_saving_script_line", "Saving Script {0} in {1} (line {2})...", u.Index, Path.GetFileName(u.File), u.Line), false);
                    // Before goes along with the new text and file, and a fresh check is asked for
                    // straight after. The popup then closes while the pending notice waits for the
                    // reply.
                    Rpc.Save(false, "", u.After, u.File, u.Before); Rpc.RequestCheck();
                    BeginPending(Loc.F("window.pending_updating", "Updating {0} on the server...", Path.GetFileName(u.File)));
                    _upgrade = null;
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                PopupGrip(ref _templateRect);
                // The drag area is the top 30 scaled pixels. The huge width just covers any window
                // width.
                GUI.DragWindow(new Rect(0f, 0f, 10000f, S(30f)));
                // Ends the pass here so the confirm layout below is not drawn as well.
                return;
            }
            GUILayout.Label(Loc.F("window.fix_confirm", "<color=#F0B44C>Change Script {0} in {1} (line {2}) as shown?</color> Only the changed lines are written; everything else in the file stays as it is. There is no undo.", u.Index, Path.GetFileName(u.File), u.Line), UisLook.HintLine);
            UisScroll.Pick("up");
            _scrollUp = UisScroll.Begin("up/body", _scrollUp, GUILayout.ExpandHeight(true));
            GUILayout.BeginHorizontal();
            // Each column gets half of what is left after a 70-pixel scaled margin. For example, a
            // width of 900 with S(70) = 70 gives w = 415.
            float w = (_templateRect.width - S(70f)) / 2f;
            GUILayout.BeginVertical(GUILayout.Width(w)); GUILayout.Label(Loc.T("window.before", "Before"), UisLook.Sub); GUILayout.TextArea(u.Before ?? "", UisLook.CodeBox, GUILayout.Width(w)); GUILayout.EndVertical();
            GUILayout.BeginVertical(GUILayout.Width(w)); GUILayout.Label(Loc.T("window.after", "After"), UisLook.Sub); GUILayout.TextArea(u.After ?? "", UisLook.CodeBox, GUILayout.Width(w)); GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            UisScroll.End("up/body");
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(Loc.T("window.btn_cancel", "Cancel"), UisLook.Btn)) { _upgrade = null; }
            if (GUILayout.Button(Loc.T("window.btn_replace_it", "Replace it"), UisLook.BtnGold))
            {
                // In confirm mode the check runs only when the button is pressed. A failing check
                // shows the problem as an error status, and the popup still closes.
                string p = EwpYaml.Check(u.After, false);
                if (p != null) { Status(Loc.F("window.status_fix_not_saved", "Fix not saved. {0}", p), true); }
                else { Status(Loc.F("window.status_fixing_script", "Fixing Script {0} in {1} (line {2})...", u.Index, Path.GetFileName(u.File), u.Line), false); Rpc.Save(false, "", u.After, u.File, u.Before); Rpc.RequestCheck(); BeginPending(Loc.F("window.pending_updating", "Updating {0} on the server...", Path.GetFileName(u.File))); }
                _upgrade = null;
            }
            GUILayout.EndHorizontal();
            PopupGrip(ref _templateRect);
            GUI.DragWindow(new Rect(0f, 0f, 10000f, S(30f)));
        }
        #endregion

        #region Poke links

        /// <summary>
        /// The "Poked by" row appears only for a receiver, and an empty list there shows a warning
        /// instead. The "Pokes" row appears only when there is at least one link.
        /// </summary>
        void DrawPokeLinks(bool receiver, List<PokeLinks.Link> pokedBy, List<PokeLinks.Link> pokes)
        {
            if (receiver)
            {
                if (pokedBy.Count == 0) { GUILayout.Label(Loc.T("window.poked_by_none", "<color=#F0B44C>Poked by:</color> no script we read pokes this object with these words, so it may never run."), UisLook.HintLine); }
                else LinkRow(Loc.T("window.poked_by", "Poked by:"), pokedBy);
            }
            if (pokes.Count > 0) { LinkRow(Loc.T("window.pokes", "Pokes:"), pokes); }
        }

        void LinkRow(string head, List<PokeLinks.Link> links)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("<color=#9CD08A>" + head + "</color>", UisLook.HintLine, GUILayout.ExpandWidth(false));
            GUILayout.BeginVertical();
            // Shows at most 12 link buttons and counts the rest. For example, 15 links give 12
            // buttons and "and 3 more".
            foreach (var l in links.Take(12)) if (GUILayout.Button(l.Text, UisSkin.ButtonSmall, GUILayout.ExpandWidth(false))) OpenLink(l);
            if (links.Count > 12) GUILayout.Label(Loc.F("window.links_more", "and {0} more", links.Count - 12), UisLook.HintLine);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        void OpenLink(PokeLinks.Link l)
        {
            // Finds the link again in the files read now, by short file name and script index. If
            // either is missing, the user is asked to read the files again. A script from the
            // user's own file that matches a `_mine` row by name is selected on tab 0; every other
            // script opens in the writer.
            var file = _checked.FirstOrDefault(x => ShortFile(x.File.Name) == l.File);
            var sc = file == null ? null : file.Report.Scripts.FirstOrDefault(x => x.Index == l.Script.Index);
            if (file == null || sc == null) { Status(Loc.T("window.status_link_gone", "That script is not in the files read any more. Press 'Read files again'."), true); return; }
            if (file.File.Mine)
            {
                var row = _mine.FirstOrDefault(x => x.Name == sc.Name);
                if (row != null) { _tab = 0; Select(row); return; }
            }
            OpenInWriter(file, sc);
        }

        void DrawEditorPokeLinks(ScriptModel m)
        {
            string type = m.Get("@type") ?? "";
            string prefab = m.Get("prefab") ?? "", param = m.Get("@param") ?? "";
            var mine = m.Entries.Where(e => e.Kind == "poke").ToList();
            if (type != "poke" && mine.Count == 0) return;
            // The links are recomputed only when this key changes. The key covers the type,
            // prefab, param, the number of files read, and each poke entry's prefab, self,
            // parameter and pars.
            string key = type + "|" + prefab + "|" + param + "|" + _checked.Count + "|" + string.Join("|", mine.Select(e => e.Get("prefab") + "/" + e.Get("self") + "/" + e.Get("parameter") + "/" + e.Get("pars")));
            if (key != _plKey)
            {
                _plKey = key;
                var files = _checked.Select(x => new KeyValuePair<string, FileReport>(ShortFile(x.File.Name), x.Report)).ToList();
                _plBy = type == "poke" ? PokeLinks.PokedBy(prefab, param, files) : new List<PokeLinks.Link>();
                // Self counts only when it is exactly "true". Parameter and pars are passed as
                // null when the key is absent, so an absent key stays distinct from an empty
                // value. Grouping by Script keeps the first link found for each target script.
                _plPokes = mine.SelectMany(e => PokeLinks.Pokes(prefab, e.Get("prefab"), (e.Get("self") ?? "") == "true", e.V.ContainsKey("parameter") ? e.Get("parameter") : null, e.V.ContainsKey("pars") ? e.Get("pars") : null, files))
                    .GroupBy(x => x.Script).Select(g => g.First()).ToList();
            }
            DrawPokeLinks(type == "poke", _plBy, _plPokes);
        }

        // Opens a script the open file already had, on the Write tab, with Save in place pointing at it.
        void OpenInWriter(UisWindow.Checked c, ScriptReport s)
        {
            // The map goes through `Legacy.Upgrade` before import. If the writer would lose any
            // setting, nothing opens, and the status names up to six of the lost settings.
            var model = Importer.FromMap(Legacy.Upgrade(s.Map), s.Name ?? "", out List<string> lost);
            if (lost.Count > 0)
            {
                Status(Loc.F("window.status_writer_cant_hold", "Edit in writer can't hold every setting of this script ({0}). Use Edit in text on Check scripts: it keeps everything.", string.Join(", ", lost.Take(6))), true);
                return;
            }
            model.Id = ScriptModel.NewId();
            _model = model;
            // Index is stored one higher than the report's index, so the first script is 1; Before
            // is the script's text as read.
            _inPlace = new UisWindow.InPlace { ModelId = model.Id, File = c.File.Name, Before = s.Text, Index = s.Index + 1, Line = s.Line };
            _dirty = false;
            _tab = 0;
            // The script pane, even when the Write tab was left on data, groups or keys.
            _leftMode = 0;
            _scriptFile = c.File.Name;
            _newScript = false;
            Recheck();
            // The status is shown as an error only when the script has comments inside its rule,
            // which the writer drops.
            bool comments = InnerComments(s.Text);
            Status(Loc.F("window.status_editing_section", "Editing '{0}' in {1}. Save writes the script; only this section changes.", SectionLabel(s), ShortFile(c.File.Name))
                + (comments ? " " + Loc.T("window.status_inner_comments", "The writer does not keep comments INSIDE the script; use Edit in text to keep them.") : ""), comments);
        }
        #endregion

        #region Pending notice

        void BeginPending(string text)
        {
            // `Rpc.MineBeforeSave` is captured when the notice starts.
            _pendingText = text; _pendingAt = Time.realtimeSinceStartup; _pendingMine = Rpc.MineBeforeSave;
        }

        void DrawPending()
        {
            if (_pendingText == null) return;
            float age = Time.realtimeSinceStartup - _pendingAt;
            // After 20 seconds with no reply, the notice is cleared and replaced by a warning
            // status.
            if (age > 20f) { _pendingText = null; Status(Loc.T("window.status_no_answer", "No answer from the server yet. Press 'Read files again' to see if it was saved."), true); return; }
            // The box is centered, and its width is the smaller of 460 scaled pixels or the window
            // width minus 40.
            float w = Mathf.Min(S(460f), _rect.width - S(40f)), h = S(78f);
            var r = new Rect((_rect.width - w) / 2f, (_rect.height - h) / 2f, w, h);
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(r, PendingBg ?? (PendingBg = UisLook.Solid(new Color(0.07f, 0.06f, 0.05f, 0.94f))));
                var bar = new Rect(r.x + S(20f), r.yMax - S(22f), r.width - S(40f), S(6f));
                GUI.DrawTexture(bar, UisLook.LineSolid ?? (UisLook.LineSolid = UisLook.Solid(UisLook.Line)));
                // A segment 30% of the bar's width slides across it, taking about 1.67 seconds per
                // pass, and is clipped to the bar. For example, with a bar of 400, seg is 120; at
                // age 0.5, x = 0.3 × 520 − 120 = 36, so the segment is drawn from bar.x + 36 to
                // bar.x + 156.
                float seg = bar.width * 0.3f, x = (age * 0.6f % 1f) * (bar.width + seg) - seg;
                float fa = Mathf.Max(bar.x, bar.x + x), fb = Mathf.Min(bar.xMax, bar.x + x + seg);
                if (fb > fa) GUI.DrawTexture(new Rect(fa, bar.y, fb - fa, bar.height), HlBar ?? (HlBar = UisLook.Solid(UisLook.Gold)));
            }
            GUI.Label(new Rect(r.x, r.y + S(12f), r.width, S(30f)), _pendingText, UisSkin.Title);
        }
        #endregion

        #region Apply fix from a note, Import from a file

        private void DrawNoteMenu(int id)
        {
            // The note and its context are copied before `_ctxNote` is cleared, which closes this
            // menu.
            if (GUILayout.Button(Loc.T("window.btn_apply_fix", "Apply fix..."), UisLook.Btn)) { var n = _ctxNote; var ctx = _ctxFor; _ctxNote = null; OpenApplyFix(n, ctx); }
        }

        void OpenApplyFix(Note n, NoteCtx c)
        {
            if (n == null || c == null || string.IsNullOrEmpty(c.Text)) return;
            // The highlight text is the note's Where if set, else the first group that Quoted
            // captures in What, else null.
            string hl = n.Where ?? (Quoted.Match(n.What ?? "") is var m && m.Success ? m.Groups[1].Value : null);
            _upgrade = new UpgradeView
            {
                Before = c.Text, After = c.Text, File = c.File, Line = c.Line, Index = c.Index, Edit = true, Title = c.Title,
                Hl = hl, SugFrom = n.From, SugTo = n.To,
                Why = Loc.F("window.note_line", "{0}{1}  <i>Fix: {2}</i>", NoteLabel(n, true), n.What, n.Fix)
            };
            _templateRect = default;
        }

        /// <summary>
        /// The rule runs from the first line starting with "- " to its last line, leaving out
        /// trailing blank and comment lines. Any line in that range that is a comment, or contains
        /// " #", counts. For example, "# a\n- x: 1 # y\n# b" gives true because of its middle line.
        /// </summary>
        static bool InnerComments(string text)
        {
            string[] lines = (text ?? "").Replace("\r", "").Split('\n');
            int start = Array.FindIndex(lines, l => l.StartsWith("- "));
            if (start < 0) return false;
            int last = lines.Length - 1;
            while (last > start && (lines[last].Trim().Length == 0 || lines[last].TrimStart().StartsWith("#"))) last--;
            for (int i = start; i <= last; i++) if (lines[i].TrimStart().StartsWith("#") || lines[i].Contains(" #")) return true;
            return false;
        }

        // The writer rewrites the script as one '-' rule, so outer comments are put back around it.
        static string KeepOuterComments(string before, string rule)
        {
            // With no "- " line, the rule is returned with nothing around it.
            string[] lines = (before ?? "").Replace("\r", "").Split('\n');
            int start = Array.FindIndex(lines, l => l.StartsWith("- "));
            if (start < 0) return rule;
            int last = lines.Length - 1;
            while (last > start && (lines[last].Trim().Length == 0 || lines[last].TrimStart().StartsWith("#"))) last--;
            // For example, "# a\n- x: 1\n\n# b" gives the head "# a\n" and the tail "\n\n# b"
            // around the rule.
            string head = start > 0 ? string.Join("\n", lines, 0, start) + "\n" : "";
            string tail = last < lines.Length - 1 ? "\n" + string.Join("\n", lines, last + 1, lines.Length - last - 1) : "";
            return head + rule.Replace("\r", "").TrimEnd('\n') + tail;
        }

        static string BlockAtLine(string text, int line)
        {
            string[] lines = (text ?? "").Replace("\r", "").Split('\n');
            int i = line - 1; if (i < 0 || i >= lines.Length) return null;
            int e = i + 1;
            while (e < lines.Length && !lines[e].StartsWith("- ")) { if (lines[e] == "-") break; e++; }
            while (e > i + 1 && lines[e - 1].Trim().Length == 0) e--;
            return string.Join("\n", lines, i, e - i);
        }

        void ImportFile(Checked c)
        {
            int done = 0, bad = 0, already = 0;
            // The keys of the user's own rules. Add fails for a rule already there, including a
            // repeat of a rule earlier in this same file.
            var have = new HashSet<string>(_mine.Where(l => l.Model != null).Select(l => RuleKey(l.Model)));
            foreach (ScriptReport s in c.Report.Scripts)
            {
                // Unnamed scripts first get "file #n". When they have a prefab, that name is then
                // replaced with "prefab | type (where)", where type defaults to "create" and where
                // is the file name without extension or its "expand_prefabs_" prefix. For example,
                // "expand_prefabs_foo.yaml" gives "(foo)", and a bare "expand_prefabs" gives
                // "(main)".
                ScriptModel m = Importer.FromMap(Legacy.Upgrade(s.Map), s.Name ?? string.Format("{0} #{1}", c.File.Name, s.Index + 1), out List<string> _);
                if (!have.Add(RuleKey(m))) { already++; continue; } // you already have this rule in another file
                m.Id = ScriptModel.NewId();
                if (string.IsNullOrEmpty(s.Name))
                {
                    string pre = m.Get("prefab") ?? "", ty = m.Get("@type") ?? "";
                    string where = Path.GetFileNameWithoutExtension(c.File.Name).Replace("expand_prefabs_", "").Replace("expand_prefabs", "main");
                    if (pre.Length > 0) m.Name = pre + " | " + (ty.Length > 0 ? ty : "create") + " (" + where + ")";
                }
                string yaml = BuildFor(false, m, "");
                // A script whose built YAML fails the check is counted as bad and is not saved.
                if (EwpYaml.Check(yaml, false) != null) { bad++; continue; }
                Rpc.Save(false, m.Id, yaml, "", "");   // new id, no file or line: goes to files of your own, not back into this one
                done++;
            }
            // The status is shown as an error only when at least one script could not be
            // converted.
            Status(Loc.F("window.status_importing", "Importing {0} script(s) from {1}", done, c.File.Name)
                + (already > 0 ? "; " + Loc.F("window.status_import_skipped", "{0} skipped (you already have them)", already) : "")
                + (bad > 0 ? "; " + Loc.F("window.status_import_bad", "{0} could not be converted (see Check scripts).", bad) : "."), bad > 0);
        }

        // "MMSG/missing_items/mmsg_missing_o3001", "build_first", "official/o3010" (and the same under data/) to something readable.
        static string ShortFile(string rel)
        {
            // "data/" is tested first, so "data/expand_data_x.yaml" gives "data: expand_data_x".
            // Outside data, "expand_prefabs_abc" gives "abc", and a bare "expand_prefabs" gives
            // "expand_prefabs (main)".
            string f = Path.GetFileNameWithoutExtension(rel ?? "");
            if (rel != null && rel.StartsWith("data/")) return "data: " + f;
            foreach (string p in new[] { "expand_prefabs_", "expand_data_" })
                if (f.StartsWith(p) && f.Length > p.Length) return f.Substring(p.Length);
            return f == "expand_prefabs" || f == "expand_data" ? f + " (main)" : f;
        }

        // A rule in itself: its lines, with spaces and blank lines taken out, so two files that differ only that way compare equal.
        static string RuleKey(ScriptModel m) => Regex.Replace(YamlWriter.BuildRule(m) ?? "", @"\s+", "");
        #endregion

        /// <summary>
        /// The main window uses MinW and MinH as its minimum size. Popups share one resize flag and
        /// have a minimum of 420 by 260 scaled pixels.
        /// </summary>
        private void HandleResizeGrip() { ResizeGrip(ref _rect, ref _resizing, MinW, MinH); }
        private void PopupGrip(ref Rect r) { ResizeGrip(ref r, ref _resizingPop, S(420f), S(260f)); }
    }
}
