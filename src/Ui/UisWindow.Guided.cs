/*
 * Draws the left-hand list of expand_prefabs script files and their sections, the header above the
 * section writer, the floating preview window and the right-click section menu, and saves sections
 * to the server. The server's file reports in _checked feed the list. Clicking a section opens it
 * in the writer, and the new-script and new-section buttons start a fresh draft _model from a
 * template. SaveSection sends one of two writes. With _inPlace set, it replaces that one section's
 * text. Otherwise it appends to the target file and then sets _inPlace, so the next Save edits the
 * new section instead of appending again. The context menu and the removal confirm both go through
 * EditSections, which rewrites the whole file. _model, _inPlace, _scriptFile, _newScript and
 * _dirty are shared by all of these.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UIScriptingForEWP.Skin;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;

namespace UIScriptingForEWP.Ui
{
    // Script files, their sections, saving and the floating preview.
    internal sealed partial class UisWindow
    {
        // --- the floating preview ---------------------------------------------

        void DrawPreviewFloat()
        {
            if (!PreviewFloatShown) return;
            // A width under 1 means no position has been set yet, for example the zero
            // default(Rect), so the window gets its default placement.
            if (_pvRect.width < 1f) _pvRect = DefaultFloatRect();
            // GUI.Window returns the rect after any dragging, and assigning it back keeps the
            // window where the user left it.
            _pvRect = GUI.Window(PreviewWinId, _pvRect, id =>
            {
                UisScroll.Pick("pvf");
                GUILayout.BeginVertical(Pad(12, 12, 10, 10));
                GUILayout.BeginHorizontal();
                PreviewHeader(Loc.T("window.preview_col_title", "Preview"), UisSkin.Title);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Label(Loc.T("window.preview_col_hint", "What Save writes, exactly."), UisLook.HintLine);
                // Begin and End use the same key "pvf/pv" and must stay paired around the preview
                // content.
                _scrollPv = UisScroll.Begin("pvf/pv", _scrollPv, new[] { GUILayout.ExpandHeight(true) });
                // While the guide is still waiting, the preview text is shown as a plain hint line
                // instead of an editable code box.
                if (GuideWaiting(_model))
                    GUILayout.Label(PreviewText(), UisLook.HintLine);
                else
                    GUILayout.TextArea(PreviewText(), UisLook.CodeBox, GUILayout.ExpandHeight(true));
                UisScroll.End("pvf/pv");
                GUILayout.EndVertical();
                // The rect and resize flag are captured before the grip runs, so the code can tell
                // whether this frame ended a resize or changed the size.
                var before = _pvRect;
                bool wasResizing = _pvResizing;
                // Keeps the window at least 260 by 180, scaled by S.
                ResizeGrip(ref _pvRect, ref _pvResizing, S(260f), S(180f));
                // The rect is saved once, when a resize ends or the size changed without a resize
                // in progress, not on every frame of a drag.
                if (!_pvResizing && (wasResizing || before != _pvRect)) SaveFloatRect();
            }, "", UisLook.PopupWindow);
        }

        // --- the script list --------------------------------------------------

        List<Checked> ScriptFiles()
        {
            // Keeps only files whose name starts with expand_prefabs, ignoring case. The window's
            // own file sorts first (key 0 before 1), then the rest alphabetically ignoring case,
            // so "expand_prefabs_B.yaml" lands after "expand_prefabs_a.yaml".
            return _checked
                .Where(c => Path.GetFileName(c.File.Name).StartsWith("expand_prefabs", StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => FileStore.IsOwnName(c.File.Name) ? 0 : 1)
                .ThenBy(c => c.File.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        /// <summary>
        /// Named sections show their name. Unnamed ones are labelled from the zero-based Index plus
        /// one, with "*" for an empty prefab and "create" for an empty type, so Index 2 with
        /// neither gives "Section 3 (*, create)".
        /// </summary>
        static string SectionLabel(ScriptReport sc)
        {
            if (string.IsNullOrEmpty(sc.Name))
                return Loc.F("window.section_item", "Section {0} ({1}, {2})", new object[] { sc.Index + 1, string.IsNullOrEmpty(sc.Prefab) ? "*" : sc.Prefab, sc.Type.Length > 0 ? sc.Type : "create" });
            return sc.Name;
        }
        static string AutoName(ScriptModel m)
        {
            var prefab = m.Get("prefab").Trim();
            var choice = m.Get("@choice");
            var trigger = EwpSchema.Trigger(choice.Length > 0 ? choice : "create");
            var what = prefab.Length > 0 ? prefab : trigger.FixedPrefab ?? (trigger.Global ? Loc.T("window.auto_world_wide", "World") : "*");
            return what + " - " + trigger.Type;
        }
        /// <summary>
        /// Empty or whitespace names, "New script" and the localized "New section" all count as
        /// unnamed, so Save replaces them with AutoName and the header shows the placeholder.
        /// </summary>
        static bool IsDefaultName(string n)
        {
            return string.IsNullOrWhiteSpace(n) || n == "New script" || n == Loc.T("window.new_section_name", "New section");
        }
        void DrawLeftScripts(float h)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("window.scripts", "Scripts"), UisLook.Sub);
            GUILayout.FlexibleSpace();
            // Starts a draft for a brand-new script; the null file keeps the current target until
            // the user names the new file.
            if (AdminBtn(Loc.T("window.btn_new_script", "+ New script"), UisLook.BtnSmall, 40f, "New script")) StartNewSection(null, true);
            GUILayout.EndHorizontal();
            if (!NoAdmin) UisSkin.MarkHint(Loc.T("window.tip_new_script", "A new script is a new yaml file. Name it, write its first section, then Save."));
            // With no file reports yet, the only thing offered is a button that asks the server to
            // read its files; nothing else of the list is drawn.
            if (_checked.Count == 0)
            {
                if (GUILayout.Button(Loc.T("window.btn_read_server_files", "Read server files..."), UisLook.Nav)) Rpc.RequestCheck();
                return;
            }
            // A file is kept when the search is empty, or when its name, any section label or any
            // section prefab contains the search text, ignoring case.
            var files = ScriptFiles().Where(cf => _search.Length == 0
                || cf.File.Name.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0
                || cf.Report.Scripts.Any(sc => SectionLabel(sc).IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0
                    || (sc.Prefab ?? "").IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // The list is at least 200 scaled units tall, or 60% of the available height when that
            // is larger.
            _scrollFiles = UisScroll.Begin("main/lfiles", _scrollFiles, new[] { GUILayout.Height(Mathf.Max(S(200f), h * 0.6f)) });
            foreach (var cf in files)
            {
                // && binds tighter than ||. The current file is the one holding the section open
                // in place, or, when nothing is open in place, the target file of a draft model.
                var current = InPlaceActive && _inPlace.File == cf.File.Name || !InPlaceActive && _model != null && _scriptFile == cf.File.Name;
                // FileSection reports whether the file is expanded. The current file and every
                // file during a search are forced open; a collapsed file skips its sections.
                if (!FileSection("scr/" + cf.File.Name, ShortFile(cf.File.Name), cf.Report.Scripts.Count, current || _search.Length > 0)) continue;
                foreach (var sc in cf.Report.Scripts)
                {
                    // Inside a matching file, a section is hidden only if neither its label, its
                    // prefab nor the file name matches. A file-name match therefore shows all of
                    // that file's sections.
                    if (_search.Length > 0
                        && SectionLabel(sc).IndexOf(_search, StringComparison.OrdinalIgnoreCase) < 0
                        && (sc.Prefab ?? "").IndexOf(_search, StringComparison.OrdinalIgnoreCase) < 0
                        && cf.File.Name.IndexOf(_search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // _inPlace.Index is one-based while sc.Index is zero-based, hence the +1.
                    var open = InPlaceActive && _inPlace.File == cf.File.Name && _inPlace.Index == sc.Index + 1;
                    if (GUILayout.Button(SectionLabel(sc) + (open && _dirty ? " *" : ""), open ? UisLook.NavSel : UisLook.Nav)) OpenInWriter(cf, sc);
                    // SafeRect.Last gives the rect of the section button just drawn, which is used
                    // for the right-click hit test below.
                    var r = SafeRect.Last();
                    var ev = Event.current;
                    // Right-click opens the section menu.
                    if (ev.type == EventType.MouseDown && ev.button == 1 && r.Contains(ev.mousePosition))
                    {
                        // Stores the file, the section and a screen-space menu rect for
                        // DrawSectionMenu. Use() consumes the click so no other control reacts to
                        // it.
                        _ctxSecFile = cf;
                        _ctxSec = sc;
                        var at = GUIUtility.GUIToScreenPoint(ev.mousePosition);
                        _ctxSecRect = new Rect(at.x, at.y, S(190f), S(150f));
                        ev.Use();
                    }
                    UisSkin.MarkHint(SectionLabel(sc) + "\n" + sc.Summary + "\n" + Loc.T("window.tip_section_right_click", "Right-click: remove, duplicate or move this section."));
                }
                // Each file gets its own new-section button, which targets that file directly.
                if (AdminBtn(Loc.T("window.btn_new_section", "+ New section"), UisLook.BtnSmall, 40f, "New section " + ShortFile(cf.File.Name)))
                    StartNewSection(cf.File.Name, false);
            }
            UisScroll.End("main/lfiles");
        }
        void StartNewSection(string file, bool newScript)
        {
            // Uses the first guided template, or the last template when none is guided.
            var template = EwpSchema.Templates.FirstOrDefault(x => x.Guided) ?? EwpSchema.Templates.Last();
            _model = StartFrom(template);
            // Clearing the name makes the header show the placeholder and Save fall back to
            // AutoName.
            _model.Name = "";
            // Dropping _inPlace makes the next Save append a new section instead of replacing one.
            _inPlace = null;
            _newScript = newScript;
            if (newScript) _newScriptName = "";
            // The target is the given file, else the current target, else the window's own file.
            _scriptFile = file ?? _scriptFile ?? OwnRel(false);
            _dirty = true;
            Recheck();
            Status(newScript
                ? Loc.T("window.status_new_script", "New script: give it a name above, write its first section, then Save.")
                : Loc.F("window.status_new_section", "New section for {0}: write it, then Save.", new object[] { ShortFile(_scriptFile) }), false);
        }

        // --- the header -------------------------------------------------------

        void DrawScriptHeader(ScriptModel m)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("window.label_script", "Script"), UisLook.Label, GUILayout.Width(S(120f)));
            // The header has three modes: a section open in place shows its fixed file, a new
            // script shows a name field between the fixed prefix and ".yaml", and otherwise a
            // dropdown picks the target file.
            if (InPlaceActive)
            {
                GUILayout.Label(ShortFile(_inPlace.File), UisSkin.Desc, GUILayout.ExpandWidth(false));
                if (GUILayout.Button(Loc.T("window.btn_edit_script_text", "Edit script in text"), UisLook.BtnSmall, GUILayout.ExpandWidth(false))) OpenScriptText(_inPlace.File, 0);
                UisSkin.MarkHint(Loc.T("window.tip_edit_script_text", "The whole yaml as text. Save writes the file; it is checked first."));
                GUILayout.FlexibleSpace();
            }
            else if (_newScript)
            {
                GUILayout.Label("expand_prefabs_", UisSkin.Desc, GUILayout.ExpandWidth(false));
                _newScriptName = GUILayout.TextField(_newScriptName ?? "", UisLook.Input, GUILayout.Width(S(240f)));
                GUILayout.Label(".yaml", UisSkin.Desc, GUILayout.ExpandWidth(false));
                if (GUILayout.Button(Loc.T("window.btn_pick_existing_script", "Pick an existing script"), UisLook.BtnSmall, GUILayout.ExpandWidth(false)))
                {
                    _newScript = false;
                    // GUI.changed is set so that switching modes counts as a change in this
                    // frame's change check.
                    GUI.changed = true;
                }
            }
            else
            {
                var names = ScriptFiles().Select(c => c.File.Name).ToList();
                // The window's own file is always offered, inserted at the top if no report lists
                // it.
                if (!names.Contains(OwnRel(false))) names.Insert(0, OwnRel(false));
                names.Add("\u0001new");
                var cur = _scriptFile ?? OwnRel(false);
                var picked = SearchDropdown.Draw("scriptfile", cur, names,
                    v => v == "\u0001new" ? Loc.T("window.new_script_item", "New script...") : ShortFile(v), false, null);
                if (picked == "\u0001new")
                {
                    _newScript = true;
                    _newScriptName = "";
                    GUI.changed = true;
                }
                else if (picked != cur)
                {
                    _scriptFile = picked;
                    GUI.changed = true;
                }
            }
            GUILayout.Space(S(10f));
            if (GUILayout.Button(_expert ? Loc.T("window.btn_guided", "Guided") : Loc.T("window.btn_show_everything", "Show everything"), _expert ? UisLook.SegOn : UisLook.Seg, GUILayout.ExpandWidth(false)))
                _expert = !_expert;
            UisSkin.MarkHint(Loc.T("window.tip_show_everything", "Guided: a new script opens one step at a time, and lists only show what fits the object. Show everything: every step and every option."));
            GUILayout.Space(S(20f));
            GUILayout.EndHorizontal();
            UisSkin.MarkHint(Loc.T("window.tip_script_file", "The script is the whole yaml file. Save writes the file; only this section's lines change."));

            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("window.label_section_name", "Section name"), UisLook.Label, GUILayout.Width(S(120f)));
            // A default name is shown as an empty field. On Repaint, AutoName is drawn over that
            // same field as a placeholder.
            m.Name = GUILayout.TextField(IsDefaultName(m.Name) ? "" : m.Name, UisLook.Input);
            if (IsDefaultName(m.Name) && Event.current.type == EventType.Repaint)
                GUI.Label(SafeRect.Last(), AutoName(m), UisLook.Placeholder);
            GUILayout.Space(S(20f));
            GUILayout.EndHorizontal();
            UisSkin.MarkHint(Loc.T("window.tip_section_name", "Written as the # comment above the section, the way scripters name sections. Empty = the object and trigger."));
        }

        // --- saving -----------------------------------------------------------

        string NewSectionTarget()
        {
            // For an existing script, the target is the chosen file, or the window's own file when
            // none is chosen.
            if (!_newScript) return _scriptFile ?? OwnRel(false);
            var name = (_newScriptName ?? "").Trim();
            // The name must be 1 to 48 letters, digits, "_" or "-". "wolves" gives
            // "expand_world/expand_prefabs_wolves.yaml", while "my wolves" fails on the space and
            // returns null after setting the status.
            if (!Regex.IsMatch(name, "^[A-Za-z0-9_-]{1,48}$"))
            {
                Status(Loc.T("window.status_bad_script_name", "Not saved: name the new script first (letters, numbers, - and _)."), true);
                return null;
            }
            return "expand_world/expand_prefabs_" + name + ".yaml";
        }
        static string SectionText(string before, string name, string rule)
        {
            return SectionOps.WithName(before, name, rule);
        }
        static string FileTextOf(string rel)
        {
            // Looks the file up by name, ignoring case, among the files read from the server; null
            // means the file was not read or is not there.
            return Rpc.Files.FirstOrDefault(f => string.Equals(f.Name, rel, StringComparison.OrdinalIgnoreCase))?.Text;
        }
        static string Norm(string s)
        {
            // Strips carriage returns so text is joined and compared with "\n" line ends only.
            return (s ?? "").Replace("\r", "");
        }
        void SaveSection()
        {
            // An unnamed section is saved under its AutoName, so the file always gets a section
            // name.
            var name = IsDefaultName(_model.Name) ? AutoName(_model) : _model.Name.Trim();
            if (InPlaceActive)
            {
                // The section text is rebuilt from the previously saved text _inPlace.Before and
                // checked on its own before anything is sent.
                var text = SectionText(_inPlace.Before, name, BuildRuleFor(_model, _inPlace.File));
                var err = EwpYaml.Check(text, false);
                if (err != null)
                {
                    Status(Loc.F("window.status_not_saved_dot", "Not saved. {0}", new object[] { err }), true);
                    return;
                }
                Status(Loc.F("window.status_saving_script", "Saving {0}...", new object[] { ShortFile(_inPlace.File) }), false);
                // Rpc.Save receives both the new text and the previous section text.
                Rpc.Save(false, "", text, _inPlace.File, _inPlace.Before);
                BeginPending(Loc.F("window.pending_updating", "Updating {0} on the server...", new object[] { ShortFile(_inPlace.File) }));
                // Before becomes the text just sent, without CR and trailing newlines, so the next
                // Save replaces this version of the section.
                _inPlace.Before = text.Replace("\r", "").TrimEnd('\n');
                // Requests fresh file reports so the list shows the updated section.
                Rpc.RequestCheck();
                _dirty = false;
                return;
            }
            var target = NewSectionTarget();
            if (target == null) return;
            var old = FileTextOf(target);
            // Refuses to append to a file that was not read while other files are known, unless
            // this is a new script or the window's own file. With no files known at all, the
            // append goes ahead.
            if (old == null && !_newScript && Rpc.Files.Count > 0 && target != OwnRel(false))
            {
                Status(Loc.T("window.status_script_not_read", "Not saved: that script was not read yet. Press 'Read files again'."), true);
                return;
            }
            // A new script may not take the name of a file that already exists.
            if (old != null && _newScript)
            {
                Status(Loc.F("window.status_script_exists", "Not saved: a script called {0} already exists. Pick it from the list or choose another name.", new object[] { ShortFile(target) }), true);
                return;
            }
            var section = SectionText("", name, BuildRuleFor(_model, target));
            // A new file starts with a two-line comment header and a blank line. An existing file
            // has its trailing newlines trimmed and one blank line added. Either way the section
            // follows, ending in a single "\n".
            var whole = (old == null
                ? "# " + Path.GetFileName(target) + "\n# Made with EWP for Dummies.\n\n"
                : Norm(old).TrimEnd('\n') + "\n\n") + section + "\n";
            // The whole resulting file is checked before anything is written.
            var problem = EwpYaml.Check(whole, false);
            if (problem != null)
            {
                Status(Loc.F("window.status_not_saved_dot", "Not saved. {0}", new object[] { problem }), true);
                return;
            }
            Status(Loc.F("window.status_saving_script", "Saving {0}...", new object[] { ShortFile(target) }), false);
            // The old text, or "" for a new file, is sent along with the new content.
            Rpc.WriteFile(false, target, old ?? "", whole);
            BeginPending(Loc.F("window.pending_updating", "Updating {0} on the server...", new object[] { ShortFile(target) }));
            // The count is taken from the report before this save. The section was appended last,
            // so its one-based index is count + 1; with 3 sections it becomes Index 4.
            var count = _checked.FirstOrDefault(c => c.File.Name == target)?.Report.Scripts.Count ?? 0;
            _inPlace = new InPlace
            {
                ModelId = _model.Id,
                File = target,
                Before = section.Replace("\r", "").TrimEnd('\n'),
                Index = count + 1,
                Line = 0
            };
            // From here on the draft behaves as a section open in place in its file, so the next
            // Save replaces it.
            _newScript = false;
            _scriptFile = target;
            _dirty = false;
        }
        static string BuildRuleFor(ScriptModel m, string rel)
        {
            var text = FileTextOf(rel);
            try
            {
                // Match the list indentation the file already uses.
                YamlWriter.IndentLists = text != null && YamlWriter.DetectIndentedLists(text);
                return YamlWriter.BuildRule(m);
            }
            finally
            {
                // Reset in finally so other builds start unindented even if BuildRule throws.
                YamlWriter.IndentLists = false;
            }
        }
        void OpenScriptText(string rel, int line)
        {
            var text = FileTextOf(rel);
            if (text == null)
            {
                Status(Loc.T("window.status_script_not_read", "Not saved: that script was not read yet. Press 'Read files again'."), true);
                return;
            }
            // Text carrying this marker was cut short, so it cannot be edited as a whole file
            // here.
            if (text.Contains("# (cut: file too big to show)"))
            {
                Status(Loc.T("window.status_script_too_big", "That script is too big to edit here; edit it on the server."), true);
                return;
            }
            // Opens the whole file as an editable view whose Before and After both start as the
            // current text.
            _upgrade = new UpgradeView
            {
                Before = text,
                After = text,
                File = rel,
                Line = line,
                Index = 0,
                Edit = true,
                Title = Loc.F("window.edit_script_text_title", "Edit {0}", new object[] { ShortFile(rel) }),
                Why = line > 0
                    ? Loc.F("window.edit_script_text_why_line", "The whole script. The section you picked starts on line {0}. Save writes the file; it is checked first.", new object[] { line })
                    : Loc.T("window.edit_script_text_why", "The whole script. Save writes the file; it is checked first.")
            };
            // Resets the view's stored rect to the zero default.
            _templateRect = default(Rect);
        }

        // --- the section menu -------------------------------------------------

        void DrawSectionMenu(int id)
        {
            var cf = _ctxSecFile;
            var sc = _ctxSec;
            // If the menu lost its file or section, it closes itself.
            if (cf == null || sc == null)
            {
                _ctxSec = null;
                return;
            }
            var count = cf.Report.Scripts.Count;
            // Every menu action is disabled without admin rights.
            GUI.enabled = !NoAdmin;
            if (GUILayout.Button(Loc.T("window.ctx_remove_section", "Remove section..."), UisLook.Btn))
            {
                _rmFile = cf;
                _rmSec = sc;
                _ctxSec = null;
                _confirmKind = "section";
                _confirmDelete = true;
                _confirmRect = default(Rect);
            }
            if (GUILayout.Button(Loc.T("window.ctx_duplicate_section", "Duplicate"), UisLook.Btn))
            {
                _ctxSec = null;
                EditSections(cf, sc, "dup");
            }
            // Move up is disabled for the first section (Index 0), and Move down for the last.
            // With 3 sections, Index 2 cannot move down.
            GUI.enabled = !NoAdmin && sc.Index > 0;
            if (GUILayout.Button(Loc.T("window.ctx_move_up", "Move up"), UisLook.Btn))
            {
                _ctxSec = null;
                EditSections(cf, sc, "up");
            }
            GUI.enabled = !NoAdmin && sc.Index < count - 1;
            if (GUILayout.Button(Loc.T("window.ctx_move_down", "Move down"), UisLook.Btn))
            {
                _ctxSec = null;
                EditSections(cf, sc, "down");
            }
            // Restores GUI.enabled so controls drawn afterwards are not greyed out.
            GUI.enabled = true;
        }
        void EditSections(Checked cf, ScriptReport sc, string op)
        {
            var sections = cf.Report.Scripts;
            // The copy is named after the source plus a suffix, for example "Section 2 (*, create)
            // (copy)".
            var copyName = (string.IsNullOrEmpty(sc.Name) ? SectionLabel(sc) : sc.Name) + " " + Loc.T("window.copy_suffix", "(copy)");
            // SectionOps.Apply works on the whole file text and the list of section texts from the
            // report. It returns null when those sections cannot be found exactly in the file.
            var text = SectionOps.Apply(cf.File.Text, sections.Select(s => s.Text).ToList(), sc.Index, op, copyName);
            if (text == null)
            {
                Status(Loc.T("window.status_sections_not_found", "Not changed: the sections were not found exactly in the file. Press 'Read files again'."), true);
                return;
            }
            var err = EwpYaml.Check(text, false);
            if (err != null)
            {
                Status(Loc.F("window.status_not_saved_dot", "Not saved. {0}", new object[] { err }), true);
                return;
            }
            Status(op == "rm"
                ? Loc.F("window.status_section_removed", "Removing '{0}' from {1}...", new object[] { SectionLabel(sc), ShortFile(cf.File.Name) })
                : op == "dup"
                    ? Loc.F("window.status_section_duplicated", "Duplicating '{0}' in {1}...", new object[] { SectionLabel(sc), ShortFile(cf.File.Name) })
                    : Loc.F("window.status_section_moved", "Moving '{0}' in {1}...", new object[] { SectionLabel(sc), ShortFile(cf.File.Name) }), false);
            // The file's current text is sent as the old content together with the rewritten text.
            Rpc.WriteFile(false, cf.File.Name, cf.File.Text, text);
            BeginPending(Loc.F("window.pending_updating", "Updating {0} on the server...", new object[] { ShortFile(cf.File.Name) }));
            // A section open in place in this file is closed, because its stored text and index
            // may no longer match the rewritten file.
            if (InPlaceActive && _inPlace.File == cf.File.Name)
            {
                _inPlace = null;
                _model = null;
            }
        }
        void DrawConfirmSection()
        {
            GUILayout.Label(Loc.T("window.confirm_remove_section_title", "Remove this section?"), UisSkin.Title);
            GUILayout.Label(Loc.F("window.confirm_remove_section_text", "'{0}' is removed from {1} on the server. The rest of the script stays. This can't be undone.",
                new object[] { _rmSec != null ? SectionLabel(_rmSec) : "", _rmFile != null ? ShortFile(_rmFile.File.Name) : "" }), UisSkin.Desc);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // The Remove label is tinted red with a rich-text color tag.
            if (GUILayout.Button("<color=#E8A0A0>" + Loc.T("window.btn_remove", "Remove") + "</color>", UisSkin.Button, GUILayout.Height(S(30f))))
            {
                _confirmDelete = false;
                // Both answers reset the confirm kind to "script".
                _confirmKind = "script";
                if (_rmFile != null && _rmSec != null) EditSections(_rmFile, _rmSec, "rm");
                _rmFile = null;
                _rmSec = null;
            }
            if (GUILayout.Button(Loc.T("window.btn_keep_it", "Keep it"), UisSkin.Button, GUILayout.Height(S(30f))))
            {
                _confirmDelete = false;
                _confirmKind = "script";
            }
            GUILayout.EndHorizontal();
            // The window can be dragged by a strip across its top, 30 scaled units high.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, S(30f)));
        }
    }
}
