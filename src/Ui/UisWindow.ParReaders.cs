/*
 * Draws the parameter help for the script being edited, the confirmation screen for deleting an
 * entry or changing a saved key, and a one-line note on which scripts write and read a key.
 * Parameter chips par0, par1… show the trigger's slots with example values, user-edited values, or
 * values from the newest matching live trace line, and a "+ par" list or a typed '<' inserts a
 * token at the stored caret of the last clicked field. Layout-changing actions are queued with
 * Later and run by ParOnGui on the next Layout event, so a frame's Layout and Repaint passes see
 * the same controls. Example values, extra slots and trace mode are kept in shared fields and
 * reset whenever the trigger type changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;
using UIScriptingForEWP.Skin;

namespace UIScriptingForEWP.Ui
{
    internal sealed partial class UisWindow : MonoBehaviour
    {
        /// <summary>
        /// Compact mode prefixes the key and draws nothing when no script writes or reads it;
        /// otherwise each side lists at most four script names, so six writers show only the first
        /// four.
        /// </summary>
        void KeyUse(string shortKey, bool compact = false)
        {
            // TryGetValue leaves the list null for an unknown key, and that null is what selects
            // the "no script found" and "no script" wording below.
            List<string> sets; _keyWriters.TryGetValue(shortKey, out sets);
            List<string> reads; _keyReaders.TryGetValue(shortKey, out reads);
            if (compact && sets == null && reads == null) return;
            GUILayout.Label((compact ? shortKey + ": " : "")
                + Loc.F("datawin.key_use", "written by {0}; read by {1}.",
                    sets == null ? Loc.T("datawin.no_script_found", "no script found") : string.Join(", ", sets.Take(4)),
                    reads == null ? Loc.T("datawin.no_script", "no script") : string.Join(", ", reads.Take(4))), UisLook.HintLine);
        }

        // Delete / change-key confirmation, inside the window first screen
        void DrawConfirmOther()
        {
            // Any _confirmKind other than "data" or "keydel" gets the change-key wording, so
            // "keyset" falls through to the last branch.
            string title = _confirmKind == "data" ? Loc.T("datawin.confirm_delete_entry", "Delete this entry?")
                : _confirmKind == "keydel" ? Loc.T("datawin.confirm_delete_key", "Delete this saved key?")
                : Loc.T("datawin.confirm_change_key", "Change this saved key?");
            string body = _confirmKind == "data"
                ? Loc.F("datawin.confirm_delete_entry_text", "'{0}' is removed from {1}. Scripts that use it stop getting its values.", _edit?.Name, MyDataFile)
                : _confirmKind == "keydel"
                ? Loc.F("datawin.confirm_delete_key_text", "'{0}' is removed from EWP's saved keys. Scripts that check it see it as missing; key scripts may fire.", _confirmKey)
                : Loc.F("datawin.confirm_change_key_text", "'{0}' becomes '{1}'. Scripts that check it see the new value at once; key scripts may fire.", _confirmKey, _confirmValue);
            GUILayout.Label(title, UisSkin.Title);
            GUILayout.Label(body, UisSkin.Desc);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // Only "keyset" labels the action button "Change"; both delete kinds read "Delete".
            if (GUILayout.Button(_confirmKind == "keyset" ? Loc.T("datawin.btn_change", "Change") : Loc.T("datawin.btn_delete", "Delete"), UisLook.BtnGold, GUILayout.Height(S(30f))))
            {
                // The entry id comes from _editRef when present, else from _edit; after the delete
                // a check is requested and both references are cleared. With _edit null nothing is
                // deleted, but the screen still closes below.
                if (_confirmKind == "data" && _edit != null)
                {
                    Rpc.Delete(true, _editRef?.Id ?? _edit.Id);
                    Rpc.RequestCheck();
                    _edit = null; _editRef = null;
                }
                else if (_confirmKind == "keydel" || _confirmKind == "keyset")
                {
                    // Delete and change both go through SetKey with _confirmValue, and the pending
                    // local edit for the key is dropped so its field stops showing the old typed
                    // text.
                    Rpc.SetKey(_confirmKey, _confirmValue);
                    _keyEdits.Remove(_confirmKey);
                }
                // Resetting the kind to "script" together with clearing _confirmDelete hides this
                // screen after either button.
                _confirmDelete = false; _confirmKind = "script";
            }
            if (GUILayout.Button(Loc.T("datawin.btn_cancel", "Cancel"), UisLook.Btn, GUILayout.Height(S(30f)))) { _confirmDelete = false; _confirmKind = "script"; }
            GUILayout.EndHorizontal();
            // A 30-unit-high strip across the top is the drag handle; the 10000 width covers any
            // window width.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, S(30f)));
        }

        string ParType { get { return (_model?.Get("@type") ?? "").Trim().ToLowerInvariant(); } }
        string ParParam { get { return _model?.Get("@param") ?? ""; } }

        /// <summary>
        /// The bool from TryParseHtmlString is not checked; the colour it writes is returned either
        /// way.
        /// </summary>
        static Color Hex(string h) { Color c; ColorUtility.TryParseHtmlString(h, out c); return c; }

        // Defer an action past the current GUI event (never change the layout between its Layout and Repaint pass)
        void Later(Action a) { _parLater.Add(a); }

        /// <summary>
        /// Per-event housekeeping for the parameter UI, covering deferred actions, hover state,
        /// Escape on the popup and the trigger-type reset.
        /// </summary>
        void ParOnGui()
        {
            var e = Event.current;
            if (e.type == EventType.Layout && _parLater.Count > 0)
            {
                // The queue is copied and cleared before running, so an action that calls Later
                // lands in the next round instead of changing the list while it is being
                // enumerated.
                var run = _parLater.ToList(); _parLater.Clear();
                foreach (var a in run) a();
            }
            // hover lighting is read during the draw and decided once per frame (no flicker between Layout and Repaint)
            if (e.type == EventType.Repaint) { _parHoverPrev = _parHoverNow; _parHoverNow = null; }
            // Escape closes the popup on the next Layout, and Use consumes the key so no other
            // control reacts to it.
            if (_parPopup != null && e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                Later(() => _parPopup = null);
                e.Use();
            }
            // Old examples describe a different trigger's slots, so a type change clears them, the
            // extra slots and trace mode.
            if (_parExType != ParType) { _parExType = ParType; _parEx.Clear(); _parExtra = 0; _parUseTrace = false; }
        }

        /// <summary>
        /// Chip styles are cached per colour string, and the cache is emptied whenever the UI scale
        /// key changes, so textures and margins are rebuilt at the new size. The fill is the colour
        /// at 16% alpha with an opaque edge.
        /// </summary>
        GUIStyle ParChip(string hex)
        {
            if (_parChipScale != UisScale.Key) { _parChip.Clear(); _parChipScale = UisScale.Key; }
            GUIStyle style;
            if (_parChip.TryGetValue(hex, out style)) return style;
            var col = Hex(hex);
            var tex = UisSkin.RoundedTex(24, 24, 6, new Color(col.r, col.g, col.b, 0.16f), edge: col);
            style = new GUIStyle(UisLook.BtnSmall) { wordWrap = false };
            style.normal.background = style.hover.background = style.active.background = tex;
            style.normal.textColor = style.hover.textColor = style.active.textColor = col;
            style.margin = UisScale.R(0, 6, 2, 2);
            _parChip[hex] = style;
            return style;
        }

        static string TokenColor(ParToken t)
        {
            if (t.Unsupported) return RichColor;
            // Rest tokens and numbered tokens get their index colour; any other supported token
            // passes -1 to ColorOf.
            return ParamHelp.ColorOf(t.Rest || t.Index >= 0 ? t.Index : -1);
        }

        /// <summary>
        /// The hover key is the chip index as a string. The viewport check keeps chips scrolled out
        /// of sight from lighting up fields.
        /// </summary>
        void ParMarkHover(int i)
        {
            // last chip drawn wins; read only during Repaint, where the chip rect is final
            if (Event.current.type == EventType.Repaint && SafeRect.Last().Contains(Event.current.mousePosition) && UisScroll.MouseInViewport())
                _parHoverNow = i.ToString();
        }

        /// <summary>
        /// Searches the live trace from newest to oldest for a line containing " pars=[" and
        /// "script [&lt;prefab&gt; | &lt;type&gt;". From "… pars=[a][b c]" it takes "a][b c]",
        /// drops the last ']' and splits on "][" into {"a", "b c"}. The result, null included, is
        /// cached for half a second.
        /// </summary>
        string[] TraceArgs()
        {
            if (Time.realtimeSinceStartup - _traceArgsAt < 0.5f) return _traceArgs;   // cheap GUI loop: rescan the trace twice a second at most
            _traceArgsAt = Time.realtimeSinceStartup;
            // The cache is cleared before the model check, so a missing model caches null and is
            // not rescanned until the half second passes.
            _traceArgs = null;
            if (_model == null) return null;
            var want = "script [" + _model.Get("prefab") + " | " + (ParType.Length > 0 ? ParType : "create");
            // The list is locked for the whole scan, so a writer that also locks it cannot change
            // it mid-loop.
            lock (Rpc.TraceLines)
            {
                for (int i = Rpc.TraceLines.Count - 1; i >= 0; i--)
                {
                    var line = Rpc.TraceLines[i];
                    int p = line.IndexOf(" pars=[", StringComparison.Ordinal);
                    if (p >= 0 && line.IndexOf(want, StringComparison.Ordinal) >= 0)
                    {
                        var s = line.Substring(p + 7);
                        if (s.EndsWith("]")) s = s.Substring(0, s.Length - 1);
                        _traceArgs = s.Split(new[] { "][" }, StringSplitOptions.None);
                        break;
                    }
                }
            }
            return _traceArgs;
        }

        Expr.Ctx ParCtx()
        {
            // Trace values are used only in trace mode and only once a matching trace line exists;
            // otherwise ExampleArgs builds the arguments from the edited examples.
            var trace = _parUseTrace ? TraceArgs() : null;
            return new Expr.Ctx
            {
                Type = ParType,
                Param = ParParam,
                Prefab = (_model?.Get("prefab") ?? "").Split(',')[0].Trim(),
                Groups = Analyzer.GroupNames,
                Args = trace ?? ParamHelp.ExampleArgs(ParType, ParParam, _parEx),
                PadExample = trace == null && _parEx.Count == 0,
            };
        }

        Dictionary<int, string> ParExamples()
        {
            var trace = _parUseTrace ? TraceArgs() : null;
            // Without trace values the live _parEx dictionary itself is returned, not a copy.
            if (trace == null) return _parEx;
            var d = new Dictionary<int, string>();
            for (int i = 0; i < trace.Length; i++) d[i] = trace[i];
            return d;
        }

        /// <summary>
        /// MaxIndex below zero means no parameters and a finite value n gives n+1 chips.
        /// int.MaxValue marks an open-ended trigger, shown with at least 3 slots, or more if the
        /// filter has more words or a higher edited index, plus _parExtra. Example: filter "!spawn
        /// Wolf", no edits, no extras gives max(3, 2) = 3. The filter is split on single spaces, so
        /// "a  b" counts as 3 words.
        /// </summary>
        int ParShowCount(string type, string param)
        {
            int m = ParamHelp.MaxIndex(type, param);
            if (m < 0) return 0;
            if (m != int.MaxValue) return m + 1;
            int filter = param.Trim().Length == 0 ? 0 : param.Trim().Split(' ').Length;
            int edited = _parEx.Count > 0 ? _parEx.Keys.Max() + 1 : 0;
            return Math.Max(3, Math.Max(filter, edited)) + _parExtra;      // open filters get 3 extra slots to fill
        }

        /// <summary>
        /// Lays out a key-width label column and, beside it, the chips, a summary hint, the
        /// optional example editor, the link buttons and the optional explainer.
        /// </summary>
        void DrawParamBreakdown()
        {
            var type = ParType; var param = ParParam;
            int max = ParamHelp.MaxIndex(type, param);
            var ex = ParExamples();
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("params.label_parameters", "parameters"), UisLook.Key, GUILayout.Width(KeyW));
            GUILayout.BeginVertical();
            if (max < 0)
            {
                GUILayout.Label(Loc.F("params.no_parameters", "A '{0}' trigger has no parameters: <par>, <par0>, <par1>... stay empty in this script.", type.Length == 0 ? "create" : type), UisLook.HintLine);
            }
            else
            {
                int show = ParShowCount(type, param);
                GUILayout.BeginHorizontal();
                for (int i = 0; i < show; i++)
                {
                    var slot = ParamHelp.Slot(type, param, i);
                    var real = ParamHelp.Example(type, param, i, ex);
                    // A chip shows its known value in quotes; without one it shows the slot name
                    // in brackets.
                    GUILayout.Label(real != null ? String.Format("par{0} = '{1}'", i, real) : String.Format("par{0} = ({1})", i, slot[0]), ParChip(ParamHelp.ColorOf(i)), GUILayout.ExpandWidth(false));
                    ParMarkHover(i);
                    UisSkin.MarkHint(String.Format("par{0} = {1}.\n", i, slot[1]) + ParamHelp.Explain(new ParToken { Index = i, Name = "par" + i }, type, param, ex) + "\n" + Loc.T("params.tip_chip_hover", "Hover: every field that uses it lights up."));
                    // Chips wrap after every fourth one while more remain: with 6 chips a new row
                    // starts after par3, and no empty row follows par7 when there are exactly 8.
                    if ((i + 1) % 4 == 0 && i + 1 < show)
                    {
                        GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); GUILayout.BeginHorizontal();
                    }
                }
                // The trailing "..." marks an open-ended trigger whose parameters can go on past
                // the shown chips.
                if (max == int.MaxValue) GUILayout.Label("...", UisLook.Sub, GUILayout.ExpandWidth(false));
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                var items = new List<string>();
                for (int i = 0; i < show; i++) items.Add(String.Format("par{0} = {1}", i, ParamHelp.Slot(type, param, i)[0]));
                string line = string.Join("   ", items) + (max == int.MaxValue ? "   ..." : "");
                // The whole-parameter and rest examples in the hint come from the same example
                // arguments, rest being everything after the first.
                var eargs = ParamHelp.ExampleArgs(type, param, ex);
                UisSkin.MarkHint(line + "\n" + Loc.F("params.whole_and_rest", "<par> = the whole parameter ('{0}').   <rest_1> = everything from par1 on ('{1}').   <par_N> = same as <parN>, also for N above 9.   <par1=Boar> = Boar when par1 is empty.", string.Join(" ", eargs), string.Join(" ", eargs.Skip(1))));
                if (_parEditEx) DrawExampleEditor(type, param, show);
            }
            GUILayout.BeginHorizontal();
            // The toggle goes through Later, since flipping it mid-event would change which
            // controls Layout and Repaint see.
            if (GUILayout.Button(_parExplain ? Loc.T("params.btn_hide_what_are", "Hide: what are parameters?") : Loc.T("params.btn_what_are", "What are parameters?"), UisLook.Link, GUILayout.ExpandWidth(false))) Later(() => _parExplain = !_parExplain);
            if (max >= 0 && GUILayout.Button(_parEditEx ? Loc.T("params.btn_done_examples", "Done with the example values") : Loc.T("params.btn_change_examples", "Change the example values"), UisLook.Link, GUILayout.ExpandWidth(false))) Later(() => _parEditEx = !_parEditEx);
            UisSkin.MarkHint(Loc.T("params.tip_examples", "Example values only help you read the script here (chips, tooltips, Explain). They are not saved and EWP never sees them."));
            var tr = TraceArgs();
            // The trace switch also stays visible while trace mode is on, so it can be switched
            // back even when no trace line matches any more.
            if (tr != null || _parUseTrace)
            {
                if (GUILayout.Button(_parUseTrace ? Loc.T("params.btn_use_examples", "Use the example values") : Loc.T("params.btn_use_real", "Use the real values from the last test"), UisLook.Link, GUILayout.ExpandWidth(false))) Later(() => _parUseTrace = !_parUseTrace);
                UisSkin.MarkHint(Loc.F("params.tip_trace_saw", "The live trace saw this script run with: {0}", tr != null ? string.Join(" | ", tr) : Loc.T("params.nothing_yet", "(nothing yet)")));
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(S(30f));
            GUILayout.EndHorizontal();
            if (_parExplain) DrawParamExplainer();
        }

        // Change example values in place next to the chips
        void DrawExampleEditor(string type, string param, int show)
        {
            // One row per shown chip: the chip, an input field and the slot's description.
            GUILayout.BeginVertical(UisLook.Card);
            for (int i = 0; i < show; i++)
            {
                var slot = ParamHelp.Slot(type, param, i);
                GUILayout.BeginHorizontal();
                GUILayout.Label(String.Format("par{0}", i), ParChip(ParamHelp.ColorOf(i)), GUILayout.Width(S(52f)));
                // A slot shows the user's own value if present, else the trigger's default
                // example. Only a changed text is stored, so untouched slots keep following the
                // defaults, while a slot cleared to "" stays stored as an empty override.
                var shown = _parEx.TryGetValue(i, out var own) ? own : ParamHelp.Example(type, param, i, null) ?? "";
                var edited = GUILayout.TextField(shown, UisLook.Input, GUILayout.Width(S(160f)));
                if (edited != shown) _parEx[i] = edited;
                GUILayout.Label(slot[1], UisLook.Sub);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            // Only open-ended triggers get "+ one more part"; raising _parExtra adds a chip
            // through ParShowCount on the next Layout.
            if (ParamHelp.MaxIndex(type, param) == int.MaxValue && GUILayout.Button(Loc.T("params.btn_one_more_part", "+ one more part"), UisLook.BtnSmall, GUILayout.ExpandWidth(false))) Later(() => _parExtra++);
            // Reset empties the edited values and the extra slots together, so the chip count
            // falls back to the default.
            if (_parEx.Count > 0 && GUILayout.Button(Loc.T("params.btn_reset", "Reset"), UisLook.BtnSmall, GUILayout.ExpandWidth(false))) Later(() => { _parEx.Clear(); _parExtra = 0; });
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        void DrawParamExplainer()
        {
            // Static help text; the three sample chips use the colours of indices 0 to 2 to match
            // the real chips.
            GUILayout.BeginVertical(UisLook.Card);
            GUILayout.Label(Loc.T("params.btn_what_are", "What are parameters?"), UisLook.CardKey);
            GUILayout.Label(Loc.T("params.explain_intro", "The event that starts a script comes with a few words: its parameters. EWP splits them at each space and numbers them from 0: <par0> is the 1st word, <par1> the 2nd, and so on. Write a token like <par1> anywhere in a field (a filter, a spawn, a command, a log line, a data value, a condition...) and EWP puts that word there when the script runs."), UisLook.ListItem);
            GUILayout.Label(Loc.T("params.explain_example", "Example: a 'say' trigger, and a player types   !spawn Wolf 3"), UisLook.ListItem);
            GUILayout.BeginHorizontal();
            GUILayout.Label("par0 = !spawn", ParChip(ParamHelp.ColorOf(0)), GUILayout.ExpandWidth(false));
            GUILayout.Label("par1 = Wolf", ParChip(ParamHelp.ColorOf(1)), GUILayout.ExpandWidth(false));
            GUILayout.Label("par2 = 3", ParChip(ParamHelp.ColorOf(2)), GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Label(Loc.T("params.explain_example_spawn", "spawn prefab: <par1>   amount: <par2>   = spawns 3 Wolf."), UisLook.ListItem);
            GUILayout.Label(Loc.T("params.explain_par_rest", "<par> is all the words in one text (!spawn Wolf 3); <rest_1> is everything from par1 on (Wolf 3). A missing part is empty; <par3=Boar> gives Boar then."), UisLook.ListItem);
            GUILayout.Label(Loc.T("params.explain_nesting", "Tokens can sit inside tokens. EWP works from the INSIDE out: in <save_<par1>_<par2>> it first puts Wolf and 3 in, then runs <save_Wolf_3>. Math only works inside calc: <calcf_<par2>*1.5> = 4.5 (+ - * / ^ and brackets; calci / calcint give whole numbers). A token EWP doesn't know stays as written, and so does the token around it. Text around a token is simply kept: Wolf_<par2> = Wolf_3."), UisLook.HintLine);
            GUILayout.Label(Loc.T("params.explain_other_triggers", "Other triggers fill the parts with their own facts (state: name then values; change: key, new value, old value; time: unit, value, hour, day; config: section, key, value, prefab). The chips above show them for your trigger. create / destroy have none."), UisLook.HintLine);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Builds the insert-list entries. Each starts with the token followed by two spaces, which
        /// ParInsertButton relies on to cut the token out.
        /// </summary>
        List<string> ParItems()
        {
            var type = ParType; var param = ParParam;
            int max = ParamHelp.MaxIndex(type, param);
            var l = new List<string>();
            // A trigger without parameters gets only a single <par> entry saying it stays empty.
            if (max < 0) { l.Add("<par>  - " + Loc.T("params.item_par_empty", "empty: this trigger has no parameters")); return l; }
            // Open-ended triggers list one slot more than the chips show, so the next unused index
            // can be inserted.
            int n = max == int.MaxValue ? ParShowCount(type, param) + 1 : max + 1;
            var ex = ParExamples();
            for (int i = 0; i < n; i++)
            {
                var slot = ParamHelp.Slot(type, param, i);
                var real = ParamHelp.Example(type, param, i, ex);
                l.Add(String.Format("<par{0}>  - {1}", i, slot[1]) + (real != null ? " " + Loc.F("params.item_now", "(now '{0}')", real) : ""));
            }
            l.Add("<par>  - " + Loc.T("params.item_whole", "the whole parameter"));
            l.Add("<rest_1>  - " + Loc.T("params.item_rest", "everything from par1 on"));
            return l;
        }

        void ParInsertButton(string id)
        {
            // The id keeps each field's dropdown apart, and an open list is widened to 440 units
            // so the descriptions fit.
            GUILayout.BeginVertical(SearchDropdown.IsOpen("parins" + id) ? GUILayout.Width(S(440f)) : GUILayout.ExpandWidth(false));
            var pick = SearchDropdown.Draw("parins" + id, "", ParItems(), null, false, "+ par");
            GUILayout.EndVertical();
            UisSkin.MarkHint(_parKey != null ? Loc.F("params.tip_insert_now", "Insert a parameter (<par0>, <par1>...) at the text cursor of the field you clicked last (now: {0}). Tip: typing < in a field opens the same list.", _parKey) : Loc.T("params.tip_insert_click_first", "Insert a parameter (<par0>, <par1>...) at the text cursor of the field you clicked last (click into a field first). Tip: typing < in a field opens the same list."));
            if (!string.IsNullOrEmpty(pick))
            {
                // The text before the first space is the token, so "<par3>  - …" yields "<par3>".
                var tok = pick.Split(' ')[0];
                Later(() => ParInsert(tok, false));                    // a click on the list must not be eaten by the field redraw
            }
        }

        // replaceLt: the '<' TYPED into a field lands as the first typed character; remove it too
        void ParInsert(string token, bool replaceLt)
        {
            // Inserts the token into _parStore[_parKey] and closes the '<' popup; with no field
            // clicked yet it only shows a status message.
            _parPopup = null;
            if (_parStore == null || _parKey == null)
            {
                Status(Loc.T("params.status_click_field_first", "Click into a text field first, then pick the parameter."), false); return;
            }
            _parStore.TryGetValue(_parKey, out var v);
            v = v ?? "";
            int a, b;
            if (_parAtEnd)
            {
                a = b = v.Length;
                // In append mode a space is added unless the text is empty or already ends in a
                // space or comma: "Wolf" plus "<par1>" becomes "Wolf <par1>".
                if (v.Length > 0 && !v.EndsWith(" ") && !v.EndsWith(",")) token = " " + token;
                SearchDropdown.CloseAll();                             // the "pick a value" lists belong to the old cursor position
            }
            else
            {
                // The stored caret and selection are clamped to the current text, which may have
                // been shortened since they were stored. Example: "spawn Wolf" with caret 6 and
                // selection end 10 becomes "spawn <par1>", caret 12.
                a = Mathf.Clamp(Math.Min(_parCaret, _parSelect), 0, v.Length);
                b = Mathf.Clamp(Math.Max(_parCaret, _parSelect), 0, v.Length);
            }
            // When the popup was opened by typing '<', that '<' sits just before an empty
            // selection and is replaced too: "amount <" becomes "amount <par2>".
            if (replaceLt && a == b && a > 0 && v[a - 1] == '<') a--;
            v = v.Substring(0, a) + token + v.Substring(b);
            _parStore[_parKey] = v;
            _parCaret = _parSelect = a + token.Length;
            // Only cursor-mode inserts into a named field ask for refocus; ParBeforeField returns
            // the focus on the next Layout with the caret after the token.
            if (!_parAtEnd && _parName != null) { _parRefocus = _parName; _parRefocusCaret = a + token.Length; }
            // The owner of the edited dictionary is found by reference: the model's rule or
            // entries mark the script dirty and recheck it, the edited data entry marks the entry.
            // A store matching neither is changed without any dirty flag.
            if (_model != null && (object.ReferenceEquals(_parStore, _model.Rule) || _model.Entries.Any(en => object.ReferenceEquals(en.V, _parStore))))
            { _dirty = true; Recheck(); }
            else if (_edit != null && (object.ReferenceEquals(_parStore, _edit.Rule) || _edit.Entries.Any(en => object.ReferenceEquals(en.V, _parStore))))
            { _editDirty = true; RecheckEdit(); }
        }

        // A text field that remembers its caret world-wide (so a picked token lands at the cursor) and yellows when over budget
        string ParField(string id, string v, Dictionary<string, string> store, string key, bool multiline, params GUILayoutOption[] opts)
        {
            // The name gets set before the control is drawn, so SetNextControlName binds to this
            // field, and the condition-key flag is passed on afterwards.
            var name = ParPrefix + id;
            ParBeforeField(name);
            var st = multiline ? UisLook.InputMulti : UisLook.Input;
            var edited = multiline ? GUILayout.TextArea(v ?? "", st, opts) : GUILayout.TextField(v ?? "", st, opts);
            ParAfterField(name, edited, store, key, st, Expr.IsConditionKey(key));
            return edited;
        }

        void ParBeforeField(string name)
        {
            GUI.SetNextControlName(name);
            // Focus is restored only in a Layout event, so the field keeps it through the
            // following Repaint.
            if (_parRefocus == name && Event.current.type == EventType.Layout) GUI.FocusControl(name);   // back after an insert
            var ev = Event.current;
            // The typed '<' still reaches the text, which is why the deferred popup's insert calls
            // ParInsert with replaceLt.
            if (ev.type == EventType.KeyDown && ev.character == '<' && GUI.GetNameOfFocusedControl() == name)
                Later(() => _parPopup = name);                         // same as clicking +par, where it can still be deleted
        }

        TextEditor FocusedEditor(string name)
        {
            // A keyboardControl of 0 means no control has focus; without focus on this named field
            // there is no editor to return.
            if (GUI.GetNameOfFocusedControl() != name || GUIUtility.keyboardControl == 0) return null;
            return GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl) as TextEditor;
        }
    }
}
