using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Splatform;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;
using UIScriptingForEWP.Skin;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UIScriptingForEWP.Ui
{
    internal sealed partial class UisWindow : MonoBehaviour
    {
        public static bool Shrunk { get { return s_shrunk; } }

        private void DoDelete()
        {
            _confirmDelete = false;
            if (_model != null)
            {
                // The server delete is sent only when the id is in _mine. A script that never
                // reached the server has nothing to remove there, so it is only dropped locally.
                if (_mine.Any(l => l.Id == _model.Id)) Rpc.Delete(false, _model.Id);
                else Status(Loc.T("window.status_never_saved_gone", "That script was never saved; it is gone."));
            }
            _model = null;
        }


        // Test the script open in the detail editor. Unsaved edits are
        // refused: the server runs the saved version.
        private void TestModel()
        {
            if (_model == null) return;
            string tp = _model.Get("@type");
            // Only the first comma-separated entry of "prefab" is tested. StartTest rejects an
            // empty name, "*", or a group name.
            string objName = _model.Get("prefab").Split(',')[0].Trim();
            // Refusal: the server would not run the unsaved edits.
            if (_dirty)
            {
                Status(Loc.T("window.status_save_before_test", "Save the script first, then test it (the server runs the saved version)."), true);
                return;
            }
            StartTest(objName, tp);
        }

        // Only create/destroy events can be started by the tool; a test that
        // could never run says so instead of silently starting and timing out.
        private void StartTest(string prefab, string type)
        {
            if (type != "create" && type != "destroy")
            {
                Status(Loc.T("window.status_test_wrong_event", "This script's event can't be started by the tool. Turn the live trace on (Check scripts) and do it in game."), true);
                return;
            }
            if (prefab.Length == 0 || prefab.Contains("*")
                || EwpSchema.PrefabGroups.Contains(prefab))
            {
                Status(Loc.T("window.status_test_needs_prefab", "Test needs one exact object in the script (not * or a group)."), true);
                return;
            }
            _testKey = "[" + prefab;
            // The tool's own press shows in the trace; trace it visibly so the
            // result is there (when the trace was already on, the panel shows).
            if (!_traceOn) _testTraceUntil = Time.realtimeSinceStartup + 15;
            // Another tab takes over for the duration; Undock restores it.
            _tabBeforeTest = _tab;
            _tab = 1;
            Dock(prefab);
            // If no trace files are known yet, a check is requested first, so the trace for this
            // test has somewhere to arrive.
            if (Rpc.Files.Count == 0) Rpc.RequestCheck();
            Rpc.Test(prefab, type);
        }

        // ----- the dock: the wide editor becomes a card ----------------------

        private void Dock(string what)
        {
            // The wide rect is saved only on the first dock. A second test while already docked
            // would otherwise overwrite it with the card's rect, and Undock would restore the
            // card.
            if (!_docked) _undockRect = _rect;
            _docked = true;
            s_shrunk = true;
            _dockWhat = what;
            _dockUntil = Time.realtimeSinceStartup + 15f;
            // A card, not a maze: the map no longer has to share the screen
            // with scripts nobody is testing.
            float w = Mathf.Min(S(440), Screen.width * 0.30f);
            // The card is at most 30% of the screen width. Its height is the screen height minus
            // S(160), but never below S(300).
            _rect = new Rect(S(8), S(60), w, Mathf.Max(S(300), Screen.height - S(160)));
        }

        private void Undock()
        {
            if (!_docked) return;
            _docked = false;
            s_shrunk = false;
            _rect = _undockRect;
            // The value -1 means no tab was saved. Resetting it keeps a later Undock from jumping
            // back to a stale tab.
            if (_tabBeforeTest >= 0) { _tab = _tabBeforeTest; _tabBeforeTest = -1; }
        }

        // The card: result, countdown, the tail of the trace, and how to put
        // it back.
        private void DrawDockedTest(float h)
        {
            // The card only closes during the Layout event. Closing it between Layout and Repaint
            // would change the control count within one frame, and IMGUI rejects that mismatch.
            if (Event.current.type == EventType.Layout && Time.realtimeSinceStartup > _dockUntil)
            { Undock(); return; }
            GUILayout.BeginVertical(Pad(10, 10, 6, 6));
            GUILayout.Label(Loc.F("window.dock_testing", "Testing {0}...", _dockWhat), UisSkin.Title);
            GUILayout.Label(Loc.F("window.dock_back_in", "Spawned next to you. Back in {0} s.", Mathf.CeilToInt(_dockUntil - Time.realtimeSinceStartup)), UisLook.HintLine);
            if (GUILayout.Button(Loc.T("window.btn_back_now", "Back now"), UisLook.Btn, GUILayout.ExpandWidth(false))) Undock();
            GUILayout.Space(S(6));
            List<string> lines;
            // Only the last 40 trace lines are copied, under the same lock that guards
            // Rpc.TraceLines, so the draw loop below never walks a list that another thread is
            // changing.
            lock (Rpc.TraceLines) lines = Rpc.TraceLines.Skip(Math.Max(0, Rpc.TraceLines.Count - 40)).ToList();
            if (lines.Count == 0) GUILayout.Label(Loc.T("window.dock_waiting", "Waiting for the script... If nothing shows in a few seconds, a condition stopped it."), UisSkin.Desc);
            _scrollPrev = UisScroll.Begin("main/dock", _scrollPrev, GUILayout.Height(Mathf.Max(S(80), h - S(110))));
            foreach (string ln in lines)
                GUILayout.Label(_testKey != null && ln.Contains(_testKey) ? "<color=#9CD08A>" + ln + "</color>" : ln, UisSkin.Desc);
            UisScroll.End("main/dock");
            GUILayout.EndVertical();
        }

        private void DrawConfirm(int id)
        {
            // Delete a script only after a second click, so a stray click
            // never erases anything.
            if (_confirmKind == "section") { DrawConfirmSection(); return; }
            if (_confirmKind != "script") { DrawConfirmOther(); return; }
            GUILayout.Label(Loc.T("window.confirm_delete_title", "Delete this script?"), UisSkin.Title);
            string cf;
            GUILayout.Label(Loc.F("window.confirm_delete_text_file", "'{0}' is removed from {1} on the server. This can't be undone.", _model?.Name,
                    Path.GetFileName(_model != null && Rpc.BlockFile.TryGetValue(_model.Id, out cf) ? cf : OwnRel(false))), UisSkin.Desc);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<color=#E8A0A0>" + Loc.T("window.btn_delete", "Delete") + "</color>", UisSkin.Button, GUILayout.Height(S(30)))) DoDelete();
            if (GUILayout.Button(Loc.T("window.btn_keep_it", "Keep it"), UisSkin.Button, GUILayout.Height(S(30)))) _confirmDelete = false;
            GUILayout.EndHorizontal();
            GUI.DragWindow(new Rect(0, 0, 10000, S(30)));
        }

        private void DrawTemplates(int id)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("window.templates_title", "New script: pick a starting point"), UisSkin.Title);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("x", UisSkin.ButtonSmall, GUILayout.Width(S(28))))
                _showTemplates = false;
            GUILayout.EndHorizontal();
            foreach (Template t in EwpSchema.Templates)
            {
                if (GUILayout.Button((string)t.Title, UisLook.Nav, GUILayout.Height(S(30))))
                {
                    // A template result counts as unsaved (_dirty). Testing it is therefore
                    // refused until it is saved.
                    _model = StartFrom(t); _dirty = true; _showTemplates = false;
                    Recheck();
                    Status(Loc.T("window.status_template_loaded_section", "New section from a template: pick its script above, edit, then Save script."));
                }
                UisSkin.MarkHint((string)t.Hint);
            }
            PopupGrip(ref _templateRect);
            GUI.DragWindow(new Rect(0, 0, 10000, S(30)));
        }

        // The object column's width.
        private static float CheckColW { get { return S(340); } }

        // One line that does not wrap: trims the END with "..." until the
        // line fits.
        private static string Fit(string text, GUIStyle style, float width)
        {
            // A null text comes back as "", never null. A width of zero or less means no layout
            // yet, so the text is returned uncut rather than trimmed to nothing.
            if (string.IsNullOrEmpty(text) || width <= 0) return text ?? "";
            if (style.CalcSize(new GUIContent(text)).x <= width) return text;
            // Binary search the largest fitting prefix.
            int n = 0, hi = text.Length;
            // Binary search over the kept prefix length n in [0, text.Length]. The mid rounds up
            // so that n = mid always advances; with floor rounding, n = mid could repeat forever
            // when hi = n + 1. The result is the longest prefix whose width with "..." fits. If
            // even "..." alone is too wide, n ends at 0 and only "..." is returned.
            while (n < hi)
            {
                int mid = (n + hi + 1) / 2;
                if (style.CalcSize(new GUIContent(text.Substring(0, mid) + "...")).x <= width) n = mid;
                else hi = mid - 1;
            }
            return text.Substring(0, n) + "...";
        }

        // The same for text that may take up to maxLines lines before it is cut.
        private static string FitLines(string text, GUIStyle style, float width, int maxLines)
        {
            if (string.IsNullOrEmpty(text) || width <= 0) return text ?? "";
            // The height of one line is measured on "Ag" (ascender and descender) at the same
            // width. The extra 1f absorbs rounding, so text exactly maxLines tall is not cut. For
            // example, with 18 px lines and maxLines 2, text up to 37 px tall passes untouched.
            float maxH = style.CalcHeight(new GUIContent("Ag"), width) * maxLines + 1f;
            if (style.CalcHeight(new GUIContent(text), width) <= maxH) return text;
            // The same round-up binary search as in Fit, but on wrapped height instead of width.
            int n = 0, hi = text.Length;
            while (n < hi)
            {
                int mid = (n + hi + 1) / 2;
                if (style.CalcHeight(new GUIContent(text.Substring(0, mid) + "..."), width) <= maxH) n = mid;
                else hi = mid - 1;
            }
            return text.Substring(0, n) + "...";
        }
    }
}
