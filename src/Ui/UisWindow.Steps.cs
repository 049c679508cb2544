/*
 * Builds part of a Unity IMGUI window: the guided step-by-step flow, the preview column and its
 * dock buttons, note rows, entry cards, collapsible file sections, step headers and the "save to
 * file" picker. The guide state is a set of guided model ids plus a per-model "next step" number.
 * StepsOpen turns that state into how many steps are open, and GuideFooter advances it. Step
 * headers rely on the _stepOpen flag, so StepBegin and StepClose must bracket every step body. The
 * save picker keeps its state in two-slot arrays, where slot 0 is the script and slot 1 is the
 * data. The slot is reset whenever the edited id changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;
using UIScriptingForEWP.Skin;
using UnityEngine;

namespace UIScriptingForEWP.Ui
{
    internal sealed partial class UisWindow : MonoBehaviour
    {
        /// <summary>
        /// True only when the window is wider than tall and at least S(1080f) wide. A 1200×1300
        /// window fails even when wide enough.
        /// </summary>
        bool ThreeCol => _rect.width > _rect.height && _rect.width >= S(1080f);

        /// <summary>
        /// Builds the model from the template. For guided templates it also records the model id,
        /// which is what later makes Guided() return true for this model.
        /// </summary>
        ScriptModel StartFrom(Template t)
        {
            ScriptModel m = t.Build();
            if (t.Guided)
            {
                _guided.Add(m.Id);
            }
            return m;
        }

        /// <summary>
        /// A model is guided only when it is non-null, expert mode is off and its id was registered
        /// by StartFrom.
        /// </summary>
        bool Guided(ScriptModel m) => m != null && !_expert && _guided.Contains(m.Id);

        /// <summary>
        /// True while a guided model has fewer than three steps open, meaning the object or trigger
        /// is still unchosen. DrawPreviewColumn then shows the preview as a hint line instead of a
        /// code box.
        /// </summary>
        bool GuideWaiting(ScriptModel m)
        {
            if (!Guided(m))
            {
                return false;
            }
            // An empty @choice is treated as the "create" trigger, so the global and fixed-prefab
            // checks in StepsOpen still have a trigger to read.
            TriggerChoice trig = EwpSchema.Trigger(m.Get("@choice").Length > 0 ? m.Get("@choice") : "create");
            return StepsOpen(m, trig) < 3;
        }

        /// <summary>
        /// Passes when the prefab has no known component set or no non-group data entry has this
        /// name. Otherwise it tests the data against the prefab. Own data with a loaded model uses
        /// that model, and any other data is rebuilt from its map.
        /// </summary>
        bool DataFits(string dataName, string prefab)
        {
            if (DataTools.Components(prefab) == null)
            {
                return true;
            }
            DataRef r = _dataIndex.FirstOrDefault(x => !x.Group && x.Name == dataName);
            if (r == null)
            {
                return true;
            }
            return TemplateFits(r.Mine && r.Model != null ? r.Model : DataTools.FromMap(r.Map), prefab);
        }

        /// <summary>
        /// Rejects data that has "item" entries when the prefab lacks "Container". It also rejects
        /// data where any "dv" entry's common key lists Needs and none of them is on the prefab.
        /// Unknown keys and null Needs pass. Example: Needs {A,B} against components {B} passes.
        /// </summary>
        static bool TemplateFits(ScriptModel dm, string prefab)
        {
            HashSet<string> comps = DataTools.Components(prefab);
            if (comps == null || dm == null)
            {
                return true;
            }
            if (dm.Entries.Any(e => e.Kind == "item") && !comps.Contains("Container"))
            {
                return false;
            }
            return dm.Entries.Where(e => e.Kind == "dv").All(e =>
            {
                CommonKey d = DataTools.Common(e.Get("key"));
                return d == null || d.Needs == null || d.Needs.Any(comps.Contains);
            });
        }

        /// <summary>
        /// A trigger counts as world-wide on its own, or because the model id was marked in
        /// _worldWide.
        /// </summary>
        bool WorldWide(ScriptModel m, TriggerChoice trig)
        {
            return trig.Global || (m != null && _worldWide.Contains(m.Id));
        }

        /// <summary>
        /// Returns how many of the five steps are shown. Unguided models show all five. Otherwise 1
        /// is returned until an object is named, and 2 until a trigger is chosen. After that it is
        /// 3, or the number stored by GuideFooter's Next button clamped to 3..5, so a stored 7
        /// gives 5 and a stored 1 gives 3.
        /// </summary>
        int StepsOpen(ScriptModel m, TriggerChoice trig)
        {
            if (!Guided(m))
            {
                return 5;
            }
            // An object counts as named when the trigger is world-wide, the trigger fixes the
            // prefab, or a non-blank prefab was typed.
            bool named = WorldWide(m, trig) || trig.FixedPrefab != null || m.Get("prefab").Trim().Length > 0;
            if (!named)
            {
                return 1;
            }
            if (m.Get("@choice").Length == 0)
            {
                return 2;
            }
            if (_guideNext.TryGetValue(m.Id, out int s))
            {
                return Math.Min(5, Math.Max(3, s));
            }
            return 3;
        }

        /// <summary>
        /// Draws nothing for unguided models or once all five steps are open. At 1 or 2 it shows
        /// what to pick next. At 3 or 4 it shows a Next button, whose stored value StepsOpen reads
        /// on the following pass.
        /// </summary>
        void GuideFooter(ScriptModel m, int open)
        {
            if (!Guided(m) || open >= 5)
            {
                return;
            }
            GUILayout.Space(S(6f));
            if (open == 1)
            {
                GUILayout.Label(Loc.T("window.guide_next_trigger", "Next: pick when the script runs. First pick the object above."), UisLook.HintLine);
            }
            else if (open == 2)
            {
                GUILayout.Label(Loc.T("window.guide_next_filters", "Next: filters. First pick when the script runs above."), UisLook.HintLine);
            }
            else if (GUILayout.Button(open == 3 ? Loc.T("window.guide_btn_next_roll", "Next: Roll ▸") : Loc.T("window.guide_btn_next_actions", "Next: Actions ▸"), UisLook.BtnGold, GUILayout.ExpandWidth(false)))
            {
                _guideNext[m.Id] = open + 1;
                // Marks the GUI as changed so code that checks GUI.changed after this call reacts
                // to the step advance.
                GUI.changed = true;
            }
            // The hint saying Filters and Roll are optional is attached from step 3 on, when the
            // Next button is shown.
            if (open >= 3)
            {
                UisSkin.MarkHint(Loc.T("window.tip_guide_next", "Filters and Roll are optional: leave them empty and go on if you don't need them."));
            }
        }

        /// <summary>
        /// Maps the configured preview place to where it is actually drawn. "Floating" is always
        /// kept, and "Below" stays "Below". "Right" or "Left" fall back to "Below" when the window
        /// is narrower than S(1080f). "Auto" or any other value uses ThreeCol.
        /// </summary>
        string PreviewSide
        {
            get
            {
                // A missing config entry behaves as "Auto".
                string w = Plugin.PreviewPlace?.Value ?? "Auto";
                if (w == "Floating")
                {
                    return "Floating";
                }
                bool cols = _rect.width >= S(1080f);
                if (w == "Right" || w == "Left")
                {
                    return cols ? w : "Below";
                }
                if (w == "Below")
                {
                    return "Below";
                }
                return ThreeCol ? "Right" : "Below";
            }
        }

        /// <summary>
        /// Shows the dock choices only when the dock-buttons option exists and is on. A click
        /// writes the stored value straight into PreviewPlace. "Floating" is not offered here, so
        /// while it is set no button is highlighted.
        /// </summary>
        void DockButtons()
        {
            if (Plugin.PreviewDockButtons == null || !Plugin.PreviewDockButtons.Value)
            {
                return;
            }
            string cur = Plugin.PreviewPlace.Value;
            // Each pair holds the stored config value followed by its localized label.
            string[][] opts = new string[][]
            {
                new string[] { "Left", Loc.T("window.dock_left", "Left") },
                new string[] { "Below", Loc.T("window.dock_below", "Below") },
                new string[] { "Right", Loc.T("window.dock_right", "Right") },
                new string[] { "Auto", Loc.T("window.dock_auto", "Auto") },
            };
            foreach (string[] o in opts)
            {
                if (GUILayout.Button(o[1], cur == o[0] ? UisLook.SegOn : UisLook.Seg, new GUILayoutOption[]
                {
                    GUILayout.Height(S(22f)),
                    WFit(o[1], UisLook.SegOn, 44f)
                }))
                {
                    Plugin.PreviewPlace.Value = o[0];
                }
                UisSkin.MarkHint(Loc.T("window.tip_dock", "Where the preview sits. Auto = on the right when the window is wider than tall, otherwise under the recipe."));
            }
        }

        static float PreviewW => S(420f);

        /// <summary>
        /// The separator goes on the side facing the recipe: before the column when docked right,
        /// after it when docked left. The scroll area is h minus S(70f) tall, but never less than
        /// S(80f).
        /// </summary>
        void DrawPreviewColumn(float h, bool left)
        {
            if (!left)
            {
                Sep(h);
            }
            GUILayout.BeginVertical(Pad(12, 12, 10, 10), GUILayout.Width(PreviewW));
            GUILayout.BeginHorizontal();
            PreviewHeader(Loc.T("window.preview_col_title", "Preview"), UisSkin.Title);
            GUILayout.FlexibleSpace();
            DockButtons();
            GUILayout.EndHorizontal();
            GUILayout.Label(Loc.T("window.preview_col_hint", "What Save writes, exactly."), UisLook.HintLine);
            _scrollPv = UisScroll.Begin("main/pv", _scrollPv, GUILayout.Height(Mathf.Max(S(80f), h - S(70f))));
            if (GuideWaiting(_model))
            {
                GUILayout.Label(PreviewText(), UisLook.HintLine);
            }
            else
            {
                GUILayout.TextArea(PreviewText(), UisLook.CodeBox, GUILayout.ExpandHeight(true));
            }
            UisScroll.End("main/pv");
            GUILayout.EndVertical();
            if (left)
            {
                Sep(h);
            }
        }

        /// <summary>
        /// Reserves a thin full-height rect and paints it only during Repaint, since layout passes
        /// only measure. The line texture is created on first use and cached in UisLook.LineSolid.
        /// </summary>
        static void Sep(float h)
        {
            Rect r = GUILayoutUtility.GetRect(1f, h, new GUILayoutOption[]
            {
                GUILayout.Width(S(1f)),
                GUILayout.ExpandHeight(true)
            });
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(r, UisLook.LineSolid ?? (UisLook.LineSolid = UisLook.Solid(UisLook.Line)));
            }
        }

        /// <summary>
        /// Builds a list label as "Type, FixedParam   - sentence", leaving out the param part when
        /// FixedParam is null. The sentence is lowercased at its start, and "a object" becomes "an
        /// object".
        /// </summary>
        static string TriggerItem(TriggerChoice t)
        {
            return t.Type + (t.FixedParam != null ? ", " + t.FixedParam : "") + "   - "
                + EwpSchema.Sentence(t, "object").Replace("When a object", "when an object").Replace("When ", "when ");
        }

        /// <summary>
        /// Labels an action group by its entry kind, or by its rule keys joined with " + " when it
        /// has no entry kind.
        /// </summary>
        static string ActionItem(ActionGroup g)
        {
            return (g.EntryKind ?? string.Join(" + ", g.RuleKeys)) + "  - " + (string)g.Title;
        }

        /// <summary>
        /// The right-click menu is only possible when _noteCtx is set. A right mouse-down inside
        /// the note's rect stores the note, the target and a screen-space popup rect, then consumes
        /// the event so other controls ignore it.
        /// </summary>
        void DrawNote(Note n, bool canApply)
        {
            DrawNoteBody(n, canApply);
            if (_noteCtx == null)
            {
                return;
            }
            Event e = Event.current;
            Rect r = SafeRect.Last();
            if (e.type == EventType.MouseDown && e.button == 1 && r.Contains(e.mousePosition))
            {
                _ctxNote = n;
                _ctxFor = _noteCtx;
                // The popup rect is stored in screen coordinates so it can be placed independently
                // of the current GUI group.
                Vector2 g = GUIUtility.GUIToScreenPoint(e.mousePosition);
                _ctxRect = new Rect(g.x, g.y, S(170f), S(46f));
                e.Use();
            }
        }

        void DrawNoteBody(Note n, bool canApply)
        {
            // Severity 2 and above gets the bad style, Sev.Warn gets the warn style, and anything
            // else gets the ok style.
            GUILayout.BeginHorizontal(n.Severity >= 2 ? UisLook.Bad : n.Severity == Sev.Warn ? UisLook.Warn : UisLook.Ok);
            GUILayout.Label(Loc.F("window.note_line", "{0}{1}  <i>Fix: {2}</i>", NoteLabel(n, true), n.What, n.Fix), UisLook.ListItem);
            if (canApply && n.ApplyKey != null && GUILayout.Button(Loc.T("window.btn_use_suggestion", "Use suggestion"), UisLook.Btn, WFit(Loc.T("window.btn_use_suggestion", "Use suggestion"), UisLook.Btn, 120f)))
            {
                // Applying a suggestion has three shapes: "@param" sets the param, "@fix-type"
                // sets both type and param, and any other key is written into the rule dictionary.
                // Every shape marks the window dirty and runs Recheck.
                if (n.ApplyKey == "@param")
                {
                    _model.Set("@param", n.ApplyValue);
                }
                else if (n.ApplyKey == "@fix-type")
                {
                    // "Foo, Bar" gives @type "Foo" and @param "Bar". Plain "Foo" clears @param.
                    // Text after a second comma is dropped.
                    string[] pp = n.ApplyValue.Split(',');
                    _model.Set("@type", pp[0].Trim());
                    _model.Set("@param", pp.Length > 1 ? pp[1].Trim() : "");
                }
                else
                {
                    _model.Rule[n.ApplyKey] = n.ApplyValue;
                }
                _dirty = true;
                Recheck();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Loops over a snapshot list, so removing or swapping entries inside the loop doesn't
        /// break enumeration. The 1-based number counts all entries of the requested kinds, but it
        /// is shown only when the entry's own kind appears twice or more. With kinds a,b and
        /// entries a,b,a the cards read "a #1", "b" and "a #3".
        /// </summary>
        void DrawEntries(params string[] kinds)
        {
            foreach (ScriptEntry e in _model.Entries.Where(entry => kinds.Contains(entry.Kind)).ToList())
            {
                int i = _model.Entries.Where(entry => kinds.Contains(entry.Kind)).ToList().IndexOf(e) + 1;
                List<ScriptEntry> same = _model.Entries.Where(entry => entry.Kind == e.Kind).ToList();
                // No reorder callback is passed when an entry is alone of its kind. The callback
                // walks from the entry's current index in steps of d until it meets another entry
                // of the same kind, then swaps the two. Example: in [a1,b,a2], moving a1 with d=+1
                // skips b and gives [a2,b,a1].
                Action<int> move = same.Count < 2 ? null : delegate(int d)
                {
                    int at = _model.Entries.IndexOf(e);
                    for (int k = d; at + k >= 0 && at + k < _model.Entries.Count; k += d)
                    {
                        if (_model.Entries[at + k].Kind == e.Kind)
                        {
                            _model.Entries[at] = _model.Entries[at + k];
                            _model.Entries[at + k] = e;
                            break;
                        }
                    }
                    GUI.changed = true;
                };
                // Both branches finish with EndVertical, so the vertical group opened with the
                // card is closed whether the card was removed or drawn.
                if (CardStart(e.Kind + (same.Count > 1 ? " #" + i : ""), EwpSchema.EntryTitle(e.Kind), move))
                {
                    _model.Entries.Remove(e);
                    GUI.changed = true;
                    GUILayout.EndVertical();
                }
                else
                {
                    // Shows fields that are set or required, so required fields appear even when
                    // missing. When FieldRow reports removal, the key is deleted. The entry's hash
                    // code keeps control ids distinct between cards.
                    foreach (FieldDef f in EwpSchema.EntryFields[e.Kind].Where(x => e.V.ContainsKey(x.Key) || x.Required).ToList())
                    {
                        if (FieldRow(f, e.V, true, e.GetHashCode().ToString()))
                        {
                            e.V.Remove(f.Key);
                            GUI.changed = true;
                        }
                    }
                    // Offers only optional fields that are unset, listed by pretty name. A pick is
                    // matched back by that name and gets the field's default value.
                    List<FieldDef> add = EwpSchema.EntryFields[e.Kind].Where(x => !e.V.ContainsKey(x.Key) && !x.Required).ToList();
                    if (add.Count > 0)
                    {
                        string a = SearchDropdown.Draw("adde" + e.GetHashCode(), "", add.Select(x => EwpSchema.Pretty(x.Key)).ToList(), null, false, Loc.T("window.btn_add_argument", "+ Add argument"));
                        FieldDef pick = add.FirstOrDefault(x => EwpSchema.Pretty(x.Key) == a);
                        if (pick != null)
                        {
                            e.V[pick.Key] = pick.Default;
                            GUI.changed = true;
                        }
                    }
                    GUILayout.EndVertical();
                }
            }
        }

        /// <summary>
        /// Appends a new entry of the kind with a copy of the given defaults.
        /// </summary>
        void AddEntry(string kind, Dictionary<string, string> defaults)
        {
            ScriptEntry e = new ScriptEntry { Kind = kind };
            foreach (var kv in defaults)
            {
                e.V[kv.Key] = kv.Value;
            }
            _model.Entries.Add(e);
        }

        /// <summary>
        /// Pairs up alternating key/value arguments. A trailing odd key is ignored and a repeated
        /// key keeps its last value, so D("a","1","b") gives {a:1}.
        /// </summary>
        static Dictionary<string, string> D(params string[] kv)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                d[kv[i]] = kv[i + 1];
            }
            return d;
        }

        /// <summary>
        /// A section is open when forced or when its key is in _openSections. The title is trimmed
        /// one character at a time, never below four characters, until arrow, title, ellipsis and
        /// count fit LeftW minus S(24f). A trimmed title is offered in full as a hint.
        /// </summary>
        bool FileSection(string key, string title, int count, bool forceOpen)
        {
            bool open = forceOpen || _openSections.Contains(key);
            string arrow = open ? "▼  " : ">  ";
            string tail = string.Format("  ({0})", count);
            string shown = title ?? "";
            float avail = LeftW - S(24f);
            bool cut = false;
            while (shown.Length > 4 && UisLook.Sub.CalcSize(new GUIContent(arrow + shown + (cut ? "…" : "") + tail)).x > avail)
            {
                shown = shown.Substring(0, shown.Length - 1);
                cut = true;
            }
            if (GUILayout.Button(arrow + shown + (cut ? "…" : "") + string.Format("  <color=#c4b8a2>({0})</color>", count), UisLook.Sub))
            {
                if (_openSections.Contains(key))
                {
                    _openSections.Remove(key);
                }
                else
                {
                    _openSections.Add(key);
                }
                // The key is still toggled in the set, but a forced section reports open
                // regardless.
                open = !open || forceOpen;
            }
            if (cut)
            {
                UisSkin.MarkHint(title);
            }
            return open;
        }

        /// <summary>
        /// Closes any previous step first, so consecutive StepBegin calls need no StepClose in
        /// between. The caller must still call StepClose after the last step to end its body group.
        /// </summary>
        void StepBegin(int n, string title, string sub, string key = null, string tip = null)
        {
            StepClose();
            GUILayout.Space(S(12f));
            GUILayout.BeginHorizontal();
            GUILayout.Label(n.ToString(), UisLook.StepNum, GUILayout.Width(S(22f)), GUILayout.Height(S(22f)));
            GUILayout.Space(S(6f));
            GUILayout.Label(title, UisLook.StepTitle, GUILayout.ExpandWidth(false));
            GUILayout.Space(S(4f));
            GUILayout.Label(sub, UisLook.StepSub, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            // The insert button's id combines the step number with the key, or with the title when
            // no key is given.
            ParInsertButton(n.ToString() + (key ?? title));
            GUILayout.Space(S(30f));
            GUILayout.EndHorizontal();
            if (tip != null)
            {
                UisSkin.MarkHint(tip);
            }
            GUILayout.BeginVertical(UisLook.StepBody);
            _stepOpen = true;
        }

        /// <summary>
        /// Does nothing when no step is open, so a second call closes nothing more. During Repaint
        /// it draws a one-pixel line down the left edge of the body just closed.
        /// </summary>
        void StepClose()
        {
            if (!_stepOpen)
            {
                return;
            }
            _stepOpen = false;
            GUILayout.EndVertical();
            if (Event.current.type == EventType.Repaint)
            {
                Rect b = SafeRect.Last();
                GUI.DrawTexture(new Rect(b.x, b.y, 1f, b.height), UisLook.LineTex);
            }
        }

        /// <summary>
        /// The default target is MyDataFile for data and FileStore.ScriptName for scripts, both
        /// under expand_world/.
        /// </summary>
        static string OwnRel(bool data)
        {
            return "expand_world/" + (data ? MyDataFile : FileStore.ScriptName);
        }

        // The strip in the page, with its new-file name field, opens once "new file" is picked.
        bool SaveStripOpen(bool data) => _newMode[data ? 1 : 0];

        /// <summary>
        /// Data editing shows a save row only in left modes 1 and 2, with an item being edited that
        /// is not read-only.
        /// </summary>
        bool SaveRowData => (_leftMode == 1 || _leftMode == 2) && _edit != null && !EditReadOnly;

        bool SaveRow => (_leftMode == 0 && _model != null) || SaveRowData;

        /// <summary>
        /// When the edited id changes, this slot's chosen file, new-file mode and name are reset.
        /// The shown target is the explicit choice first, then the file the block came from in
        /// Rpc.BlockFile, then the default file.
        /// </summary>
        void DrawSaveToFooter(bool data, string id)
        {
            int oi = data ? 1 : 0;
            if (_saveFor[oi] != id)
            {
                _saveFor[oi] = id;
                _saveTo[oi] = null;
                _newMode[oi] = false;
                _newName[oi] = "";
            }
            string block = id != null && Rpc.BlockFile.TryGetValue(id, out string bf) ? bf : null;
            string here = _saveTo[oi] ?? block ?? OwnRel(data);
            GUILayout.Label(Loc.T("window.save_to_file", "Save to file"), UisLook.Key, new GUILayoutOption[]
            {
                GUILayout.ExpandWidth(false),
                GUILayout.MinHeight(S(30f))
            });
            // Only the file name is shown. Without a '/', LastIndexOf gives -1 and the whole path
            // is kept.
            string fn = here.Substring(here.LastIndexOf('/') + 1);
            // The button width is the text width plus S(12f), clamped to S(160f)..S(420f).
            float fw = Mathf.Clamp(UisLook.Dropdown.CalcSize(new GUIContent(fn)).x + S(12f), S(160f), S(420f));
            if (GUILayout.Button(fn, UisLook.Dropdown, new GUILayoutOption[]
            {
                GUILayout.Width(fw),
                GUILayout.MinHeight(S(30f))
            }))
            {
                string key = data ? "savedata" : "savefile";
                if (SearchDropdown.IsOpen(key))
                {
                    SearchDropdown.CloseAll();
                }
                else
                {
                    SearchDropdown.Open(key);
                }
            }
            // The button rect is captured only during Repaint. SavePopupRect later uses it to
            // anchor the popup.
            if (Event.current.type == EventType.Repaint)
            {
                Rect b = SafeRect.Last();
                _saveBtnRect = b;
                GUI.Label(new Rect(b.xMax - S(20f), b.y, S(16f), b.height), "▼", UisLook.Sub);
            }
            if (!SearchDropdown.IsOpen(data ? "savedata" : "savefile"))
            {
                UisSkin.MarkHint(SaveToHint(block));
            }
            GUILayout.Space(S(12f));
        }

        /// <summary>
        /// Height allows one row per file plus the new-file item, capped at 12 rows of S(34f), so 3
        /// files give 4 rows. The popup sits S(4f) above the button and is clamped horizontally
        /// inside the window. Its top is held at S(52f) or lower, which can shrink the height.
        /// </summary>
        Rect SavePopupRect(Rect footRect)
        {
            float ph = S(16f) + S(36f) + Mathf.Min(SaveFiles(SaveRowData).Count + 1, 12) * S(34f) + S(8f);
            float pw = Mathf.Max(_saveBtnRect.width + S(160f), S(460f));
            float px = Mathf.Clamp(footRect.x + _saveBtnRect.x, S(8f), _rect.width - pw - S(8f));
            float bottom = footRect.y + _saveBtnRect.y - S(4f);
            float py = Mathf.Max(S(52f), bottom - ph);
            return new Rect(px, py, pw, bottom - py);
        }

        void DrawSavePopup(Rect r, bool data, string id)
        {
            int oi = data ? 1 : 0;
            string block = id != null && Rpc.BlockFile.TryGetValue(id, out string bf) ? bf : null;
            string here = _saveTo[oi] ?? block ?? OwnRel(data);
            if (Event.current.type == EventType.Repaint)
            {
                // The border is made by filling the whole rect with the line colour and then
                // painting a background inset by one pixel. That background texture is cached in
                // s_popBg.
                GUI.DrawTexture(r, UisLook.LineSolid ?? (UisLook.LineSolid = UisLook.Solid(UisLook.Line)));
                GUI.DrawTexture(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), s_popBg ?? (s_popBg = UisLook.Solid(new Color(0.11f, 0.095f, 0.08f, 0.99f))));
            }
            GUILayout.BeginArea(new Rect(r.x + S(8f), r.y + S(8f), r.width - S(16f), r.height - S(16f)));
            List<string> items = SaveFiles(data);
            items.Add(NewFileItem);
            string pick = SearchDropdown.Draw(data ? "savedata" : "savefile", here, items, SaveFileDisplay, false, null);
            // Choosing the new-file item only turns on new-file mode and keeps the earlier
            // _saveTo. Choosing a real file turns that mode off.
            if (pick != here)
            {
                if (pick == NewFileItem)
                {
                    _newMode[oi] = true;
                }
                else
                {
                    _newMode[oi] = false;
                    _saveTo[oi] = pick;
                }
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// The base height is S(46f) plus one. An open dropdown adds up to 12 rows of S(34f) plus
        /// S(40f), matching the row cap in SavePopupRect.
        /// </summary>
        float SaveRowH(bool data)
        {
            float h = S(46f) + 1f;
            if (SearchDropdown.IsOpen(data ? "savedata" : "savefile"))
            {
                h += Mathf.Min(SaveFiles(data).Count + 1, 12) * S(34f) + S(40f);
            }
            return h;
        }

        /// <summary>
        /// The default file always comes first. Then come server files under expand_world/ whose
        /// name starts with the prefix and ends in ".yaml", then any prefixed files that blocks
        /// were loaded from. Paths already listed are skipped.
        /// </summary>
        List<string> SaveFiles(bool data)
        {
            string head = data ? "expand_data" : "expand_prefabs";
            List<string> outs = new List<string> { OwnRel(data) };
            foreach (string f in Rpc.Files.Select(x => x.Name))
            {
                if (f.StartsWith("expand_world/") && Path.GetFileName(f).StartsWith(head) && f.EndsWith(".yaml") && !outs.Contains(f))
                {
                    outs.Add(f);
                }
            }
            foreach (var kv in Rpc.BlockFile)
            {
                if (!outs.Contains(kv.Value) && Path.GetFileName(kv.Value).StartsWith(head))
                {
                    outs.Add(kv.Value);
                }
            }
            return outs;
        }

        /// <summary>
        /// This is the inline form of the footer picker and uses the same per-id reset. Here the
        /// current value is the new-file item while that mode is on, so picking it again doesn't
        /// count as a change.
        /// </summary>
        void DrawSaveTo(bool data, string id)
        {
            int oi = data ? 1 : 0;
            if (_saveFor[oi] != id)
            {
                _saveFor[oi] = id;
                _saveTo[oi] = null;
                _newMode[oi] = false;
                _newName[oi] = "";
            }
            string block = id != null && Rpc.BlockFile.TryGetValue(id, out string bf) ? bf : null;
            string here = _newMode[oi] ? NewFileItem : (_saveTo[oi] ?? block ?? OwnRel(data));
            GUILayout.BeginHorizontal(GUILayout.MinHeight(S(36f)));
            GUILayout.Label(Loc.T("window.save_to_file", "Save to file"), UisLook.Key, GUILayout.Width(KeyW));
            GUILayout.BeginVertical();
            List<string> items = SaveFiles(data);
            items.Add(NewFileItem);
            string pick = SearchDropdown.Draw(data ? "savedata" : "savefile", here, items, SaveFileDisplay, false, null);
            if (pick != here)
            {
                if (pick == NewFileItem)
                {
                    _newMode[oi] = true;
                }
                else
                {
                    _newMode[oi] = false;
                    _saveTo[oi] = pick;
                }
            }
            GUILayout.EndVertical();
            if (_newMode[oi])
            {
                // The text field holds only the middle of the name. The prefix and ".yaml" are
                // fixed labels around it.
                GUILayout.Label(data ? "expand_data_" : "expand_prefabs_", UisLook.Key, GUILayout.ExpandWidth(false));
                _newName[oi] = GUILayout.TextField(_newName[oi] ?? "", UisLook.Input, GUILayout.Width(S(180f)));
                GUILayout.Label(".yaml", UisLook.Key, GUILayout.ExpandWidth(false));
            }
            GUILayout.Space(S(30f));
            GUILayout.EndHorizontal();
            UisSkin.MarkHint(SaveToHint(block));
        }
    }
}
