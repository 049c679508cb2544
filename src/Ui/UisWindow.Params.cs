using System;
using System.Collections.Generic;
using System.Linq;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Skin;
using UnityEngine;

namespace UIScriptingForEWP.Ui
{
    // The <blue> readers, in place: tinted tokens inside a field, chips for the values under it
    // (plus Explain), and buttons to insert a parameter once the cursor is in a field.
    // The preview window: drag it to dock it (Left / Right / Below) or let it float anywhere.
    internal sealed partial class UisWindow
    {
        // ===== the field under the cursor =====

        // Call right after the TextField drawn for <c>key</c>. Remembers which field has focus, the
        // caret spot and how the text currently draws, then in repaint draws the <blue> readers.
        private void ParAfterField(string name, string v, Dictionary<string, string> store, string key, GUIStyle style, bool condition)
        {
            Event e = Event.current;
            v = v ?? "";
            Rect r = SafeRect.Last();

            TextEditor te = FocusedEditor(name);
            if (te != null)
            {
                if (_parRefocus == name)
                {
                    // Put the caret back where it was before the field lost focus, clamped in case
                    // the text got shorter. The refocus request clears only at Repaint, so the
                    // layout pass and the repaint pass both restore it.
                    te.cursorIndex = te.selectIndex = Mathf.Clamp(_parRefocusCaret, 0, v.Length);
                    if (e.type == EventType.Repaint)
                        _parRefocus = null;
                }
                // These remember which field the insert buttons write into and where the caret is.
                // They are set only while this field has focus, so the last focused field keeps
                // them.
                _parStore = store;
                _parKey = key;
                _parName = name;
                // Insert at the caret rather than appending. The dropdown path sets this to true
                // instead.
                _parAtEnd = false;
                _parCaret = te.cursorIndex;
                _parSelect = te.selectIndex;
            }

            // Everything below draws, so it runs only in Repaint. The focus bookkeeping above runs
            // on every event.
            if (e.type != EventType.Repaint)
                return;

            GUIContent content = new GUIContent(v);
            Vector2 scroll = te != null ? te.scrollOffset : Vector2.zero;
            if (te != null)
            {
                // Work out the popup's left offset from the field's edge, allowing for the scroll.
                // It is clamped so a popup S(300) wide still fits inside the field.
                Vector2 cp = style.GetCursorPixelPosition(r, content, Mathf.Clamp(te.cursorIndex, 0, v.Length));
                _parCaretX[name] = Mathf.Clamp(cp.x - scroll.x - r.x, 0f, Mathf.Max(0f, r.width - S(300f)));
            }

            // Close the insert popup once the character before the caret is no longer '<'. With
            // the caret at 0 there is no such character, so the popup closes too. The close is
            // deferred with Later so the layout stays the same for the rest of this frame.
            if (_parPopup == name && (te == null || te.cursorIndex == 0 || te.cursorIndex > v.Length || v[te.cursorIndex - 1] != '<'))
                Later(() => { if (_parPopup == name) _parPopup = null; });

            // With no '<' there can be no token, so parsing is skipped.
            if (v.IndexOf('<') < 0)
                return;

            List<ExprNode> flat = Expr.Flat(Expr.Parse(v, condition)).ToList();
            if (flat.Count == 0)
                return;
            // Parameter readers are keyed by start index so each parsed token can look up a reader
            // that begins at the same spot.
            Dictionary<int, ParToken> pars = ParamHelp.Find(v).ToDictionary(p => p.Start, p => p);
            int hoverIdx = -1;
            // The hovered parameter comes from the previous frame, stored as text; if it doesn't
            // parse, hoverIdx stays -1 and nothing counts as hovered.
            if (_parHoverPrev != null)
                int.TryParse(_parHoverPrev, out hoverIdx);

            Color save = GUI.color;
            ExprNode hoverTok = null;
            List<Rect> hoverSegs = null;
            bool underHover = false;
            foreach (ExprNode t in flat)
            {
                List<Rect> segs = Segs(style, r, content, t.Start, t.End, scroll);
                if (segs.Count == 0) continue; // scrolled out of view

                // Only a token that reads a blue value is blue; spaces, commas and plain
                // arguments keep the window's gold/red rule. A token we have no description
                // for is red, so a typo of a parameter name stands out against the blue ones.
                ParToken read = null;
                pars.TryGetValue(t.Start, out read);
                // A reader counts only if it spans exactly this token. A reader that merely starts
                // here, inside a longer nested token, doesn't tint it.
                if (read != null && read.Length != t.End - t.Start)
                    read = null;
                string color = read != null ? TokenColor(read) : TokenKindColor(t);

                bool cur = read != null && hoverIdx >= 0 && read.Covers(hoverIdx);
                underHover |= cur;
                Color col = Hex(color);
                foreach (Rect seg in segs)
                {
                    // Fill alpha grows with nesting depth, so inner tokens look deeper. For
                    // example, depth 2 not hovered is 0.12 + 0.18 = 0.30. It is capped at 0.6.
                    GUI.color = new Color(col.r, col.g, col.b, Mathf.Min(0.6f, (cur ? 0.38f : 0.12f) + 0.09f * t.Depth));
                    GUI.DrawTexture(seg, Texture2D.whiteTexture);
                    GUI.color = col;
                    // The underline rises 2 px for each nesting level, up to 3 levels, so stacked
                    // tokens stay apart. A hovered token gets a 2 px line.
                    GUI.DrawTexture(new Rect(seg.x, seg.yMax - 1f - Mathf.Min(t.Depth, 3) * 2f, seg.width, cur ? 2f : 1f), Texture2D.whiteTexture);
                    // Where tokens overlap, the deepest one under the mouse wins because ties go
                    // to the later and deeper one. Hover counts only inside the scroll viewport.
                    if (seg.Contains(e.mousePosition) && UisScroll.MouseInViewport() && (hoverTok == null || t.Depth >= hoverTok.Depth))
                    { hoverTok = t; hoverSegs = segs; }
                }
            }
            GUI.color = save;

            if (hoverTok != null)
            {
                var gold = new Color(1f, 0.93f, 0.6f, 1f);
                // Box the opening '<'. The closing character is boxed only when the token is
                // closed, since otherwise there is none.
                foreach (Rect b in Segs(style, r, content, hoverTok.Start, hoverTok.Start + 1, scroll))
                    UisLook.Outline(b, gold);
                if (hoverTok.Closed)
                    foreach (Rect b in Segs(style, r, content, hoverTok.End - 1, hoverTok.End, scroll))
                        UisLook.Outline(b, gold);
                foreach (Rect seg in hoverSegs)
                    UisLook.Outline(new Rect(seg.x - 1, seg.y - 1, seg.width + 2, seg.height + 2), new Color(gold.r, gold.g, gold.b, 0.45f));

                string th = TokenHint(hoverTok, v, condition, pars);
                // Every visible segment carries the same hint, so a token that wraps across lines
                // shows it from either line.
                UisSkin.MarkHintRect(hoverSegs[0], th);
                foreach (Rect seg in hoverSegs.Skip(1))
                    UisSkin.MarkHintRect(seg, th);
            }

            if (underHover)
                ParOutline(r, hoverIdx);
        }

        /// <summary>
        /// Gives the screen rects covering characters a to b. That is one rect if both ends sit on
        /// the same line, else two: the first line's tail and the last line's head. Lines in
        /// between are not covered. Each rect is at least 2 px wide, so a zero-width span still
        /// shows.
        /// </summary>
        private static List<Rect> Segs(GUIStyle style, Rect r, GUIContent content, int a, int b, Vector2 scroll)
        {
            var segs = new List<Rect>();
            float lh = style.lineHeight;
            Vector2 p1 = style.GetCursorPixelPosition(r, content, a) - scroll;
            Vector2 p2 = style.GetCursorPixelPosition(r, content, b) - scroll;
            float left = r.x + style.padding.left;
            float right = r.xMax - style.padding.right;

            if (Mathf.Abs(p1.y - p2.y) < 1f)
                segs.Add(new Rect(p1.x, p1.y, Mathf.Max(2f, p2.x - p1.x), lh));
            else
            {
                segs.Add(new Rect(p1.x, p1.y, Mathf.Max(2f, right - p1.x), lh));
                segs.Add(new Rect(left, p2.y, Mathf.Max(2f, p2.x - left), lh));
            }
            // Drop any rect that falls outside the field's padded area, allowing a pixel or two. A
            // token scrolled out of view therefore returns an empty list.
            segs.RemoveAll(x => x.x < left - 1f || x.xMax > right + 2f || x.y < r.y - 1f || x.yMax > r.yMax + 1f);
            return segs;
        }

        // Without a reader, a token is judged on its own words: rich text is muted, a word EWP
        // never knew is red, anything else is gold. A token that is never closed is red too.
        private static string TokenKindColor(ExprNode t)
        {
            if (!t.Closed)
                return UnknownColor;
            switch (Expr.Classify(t, Analyzer.GroupNames, out _))
            {
                case Expr.Kind.RichText: return RichColor;
                case Expr.Kind.Unknown:  return UnknownColor;
                default:                 return FnColor;
            }
        }

        // One hint for the token under the cursor: what it is and what it amounts to, with the
        // math worked out (so 3*2 says 6), or the same for the '<' it leaves open. Only a token that
        // reads a blue value is described as one; everything else is EWP text and math.
        private string TokenHint(ExprNode t, string v, bool condition, Dictionary<int, ParToken> pars)
        {
            // Same exact-span rule as the tinting, so the hint always matches the colour.
            if (pars.TryGetValue(t.Start, out ParToken p) && p.Length == t.End - t.Start)
                return ParamHelp.Explain(p, ParType, ParParam, ParExamples());

            if (!t.Closed)
                return Loc.F("params.hint_not_closed", "'{0}': this '<' is never closed, so EWP keeps the rest as plain text. Add the missing '>'.", t.Raw);

            // Check the token on its own: only an issue found at its own start is reported, not
            // one from something nested inside it. The last such issue wins.
            var issue = Expr.Issues(t.Raw, Analyzer.GroupNames, false).LastOrDefault(i => i.Token != null && i.Token.Start == 0);
            if (issue != null)
                return issue.What + "\n" + issue.Fix;

            var notes = new List<string>();
            string value = Expr.Explain(t.Raw, ParCtx(), notes, false);
            string head = t.Dynamic
                ? Loc.F("params.hint_nested", "{0}: nested, EWP works from the inside out:", t.Raw) + "\n"
                : t.Raw + ": ";
            string inside = t.Depth > 0 ? "\n" + Loc.T("params.hint_inside_token", "(inside another token: its result becomes part of that one)") : "";
            return head + string.Join("\n", notes) + "\n" + Loc.F("params.hint_right_now", "Right now: '{0}'", value) + inside;
        }

        // A double box around the field in the colour of the hovered parameter.
        private void ParOutline(Rect r, int i)
        {
            if (Event.current.type != EventType.Repaint || i < 0)
                return;
            Color c = Hex(ParamHelp.ColorOf(i));
            UisLook.Outline(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), c);
            UisLook.Outline(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), c);
        }

        // ===== the strip / dropdown =====

        private void ParDropdownField(string ddId, string v, Dictionary<string, string> store, string key)
        {
            // While the dropdown is open, the parameter buttons append to its value.
            if (SearchDropdown.IsOpen(ddId))
            {
                // The field name is null because a dropdown has no TextEditor caret, so inserts
                // append to the end.
                _parStore = store;
                _parKey = key;
                _parName = null;
                _parAtEnd = true;
            }

            // Outline the field when the parameter hovered in the previous frame is in its value.
            int hover = -1;
            // Find runs only when something was hovered last frame, and only during Repaint.
            if (Event.current.type == EventType.Repaint && _parHoverPrev != null && int.TryParse(_parHoverPrev, out hover)
             && ParamHelp.Find(v).Any(t => t.Covers(hover)))
                ParOutline(SafeRect.Last(), hover);
        }

        // The strip under a field holding a value: a chip for each distinct value (up to 8) with its
        // explanation as a tip, a toggle for the step by step explanation, and, while the insert
        // popup is open for this field, the parameter list at the caret. A negative indent starts
        // the strip past the key column.
        private void ParUnderField(string id, string v, string key, float indent = -1f)
        {
            string name = ParPrefix + id;
            v = v ?? "";
            bool cond = Expr.IsConditionKey(key);
            if (indent < 0f) indent = KeyW + 10f;

            if (Expr.HasTokens(v, cond))
            {
                // Keep one chip per distinct raw text, the first occurrence, so a parameter
                // repeated in the value shows once.
                List<ParToken> toks = ParamHelp.Find(v).GroupBy(t => t.Raw).Select(g => g.First()).ToList();
                bool open = _parExplainOpen.Contains(name);

                GUILayout.BeginHorizontal();
                GUILayout.Space(indent);
                Dictionary<int, string> others = ParExamples();
                foreach (ParToken t in toks.Take(8))
                {
                    GUILayout.Label(t.Raw, ParChip(TokenColor(t)), GUILayout.ExpandWidth(false));
                    // Hovering a chip highlights fields that use the same parameter. This applies
                    // only to chips for a supported, indexed, non-rest parameter.
                    if (!t.Unsupported && !t.Rest && t.Index >= 0) ParMarkHover(t.Index);
                    UisSkin.MarkHint(ParamHelp.Explain(t, ParType, ParParam, others));
                }
                if (GUILayout.Button(open ? Loc.T("params.btn_hide_explanation", "Hide the explanation") : Loc.T("params.btn_explain_value", "Explain this value"), UisLook.Link, GUILayout.ExpandWidth(false)))
                    Later(() => { if (!_parExplainOpen.Remove(name)) _parExplainOpen.Add(name); });
                UisSkin.MarkHint(Loc.T("params.tip_explain_value", "Shows step by step how EWP reads this value, innermost token first, with the example values from step 2 (or the real ones from a test)."));
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                if (open)
                    DrawExplain(v, ParCtx(), cond, indent, _parUseTrace && TraceArgs() != null);
            }

            if (_parPopup == name)
            {
                GUILayout.BeginHorizontal();
                float px = _parCaretX.TryGetValue(name, out float cx) ? cx : 0f;
                GUILayout.Space(indent + px);
                GUILayout.BeginVertical(UisLook.Card, GUILayout.MaxWidth(S(460)));
                GUILayout.Label(Loc.T("params.insert_here", "Insert a parameter here (Esc closes):"), UisLook.Sub);
                foreach (string it in ParItems())
                    if (GUILayout.Button(it, UisLook.Nav))
                    {
                        // Only the text before the first space is inserted; anything after it is
                        // label text.
                        string tok = it.Split(' ')[0];
                        Later(() => ParInsert(tok, true));
                    }
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }

        // The breakdown of how EWP reads a value: the steps, innermost first, the result and up to
        // six problems with their fixes.
        private void DrawExplain(string v, Expr.Ctx ctx, bool cond, float indent, bool real)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(indent);
            GUILayout.BeginVertical(UisLook.Card);
            var notes = new List<string>();
            string r = Expr.Explain(v, ctx, notes, cond);
            GUILayout.Label(real ? Loc.T("params.reads_real", "How EWP reads it, innermost first (real values from the last test):")
                : ctx.Args.Length != 0 ? Loc.F("params.reads_example", "How EWP reads it, innermost first (example parameters: {0}):", string.Join(" | ", ctx.Args))
                : Loc.T("params.reads_plain", "How EWP reads it, innermost first:"), UisLook.Sub);
            int i = 0;
            // At most 40 steps are listed; the rest are summed up as a count.
            foreach (string n in notes.Take(40))
                GUILayout.Label((++i) + ". " + n, UisLook.ListItem);
            if (notes.Count > 40)
                GUILayout.Label(Loc.F("params.more_steps", "... {0} more steps", notes.Count - 40), UisLook.Sub);
            GUILayout.Label(Loc.F("params.result", "Result: '{0}'", r), UisLook.CardKey);
            foreach (var issue in Expr.Issues(v, ctx.Groups, cond).Take(6))
                GUILayout.Label("<color=#F08080>" + Loc.T("params.problem_label", "Problem:") + "</color> " + issue.What + "  <i>" + Loc.F("params.fix_label", "Fix: {0}", issue.Fix) + "</i>", UisLook.ListItem);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        // In a Check, the values with nesting or math behind a toggle, each with its breakdown,
        // read with the example parameters of the reported type.
        private void DrawCheckExplain(ScriptReport s, string fileKey)
        {
            if (s.Exprs.Count == 0)
                return;
            // The key is the file plus the report index, so each report's toggle is kept apart.
            string key = fileKey + "#" + s.Index;
            bool open = _checkExplain.Contains(key);
            if (GUILayout.Button((open ? "▼ " : "> ") + Loc.F("params.btn_explain_nested", "Explain {0} value(s) with nesting or math", s.Exprs.Count), UisLook.Link, GUILayout.ExpandWidth(false)))
                Later(() => { if (!_checkExplain.Remove(key)) _checkExplain.Add(key); });
            if (!open)
                return;
            // Only the first prefab in a comma list is used, with spaces and quotes trimmed off. A
            // null prefab becomes empty.
            Expr.Ctx ctx = new Expr.Ctx { Type = s.Type, Param = s.Param, Prefab = (s.Prefab ?? "").Split(',')[0].Trim().Trim('"'), Groups = Analyzer.GroupNames };
            ctx.Args = ParamHelp.ExampleArgs(s.Type, s.Param, null);
            foreach (var kv in s.Exprs.Take(20))
            {
                GUILayout.Label(kv.Key + ":  " + kv.Value, UisLook.ListItem);
                DrawExplain(kv.Value, ctx, Expr.IsConditionKey(kv.Key), S(16), false);
            }
            if (s.Exprs.Count > 20)
                GUILayout.Label(Loc.F("params.and_more", "... and {0} more.", s.Exprs.Count - 20), UisLook.Sub);
        }

        // ===== the preview's place =====

        private bool PreviewFloating { get { return (Plugin.PreviewPlace?.Value ?? "Auto") == "Floating"; } }

        // Floating is a plugin setting (PreviewPlace = "Floating"), not a panel state of its own.
        // The floating preview shows only while the window is open, undocked, on the first tab
        // and the first left mode, with a script loaded.
        private bool PreviewFloatShown { get { return PreviewFloating && IsOpen && !_docked && _tab == 0 && _leftMode == 0 && _model != null; } }

        // The "Preview" title that starts the drag.
        private void PreviewHeader(string title, GUIStyle style)
        {
            GUILayout.Label(title, style, GUILayout.ExpandWidth(false));
            Rect l = SafeRect.Last();
            if (Event.current.type == EventType.Repaint && l.Contains(Event.current.mousePosition))
                UisSkin.MarkHint(Loc.T("window.tip_preview_drag", "Drag me: drop on the window's left, right or bottom edge to dock the preview there, anywhere else to let it float."));
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && l.Contains(e.mousePosition))
            {
                _pvDrag = true;
                _pvZone = null;
                // The grab offset is taken from the floating rect if already floating, else from
                // the header's screen spot. This way the dropped window keeps its position
                // relative to the mouse.
                _pvGrab = GUIUtility.GUIToScreenPoint(e.mousePosition) - (PreviewFloating ? _pvRect.position : GUIUtility.GUIToScreenPoint(l.position));
                e.Use();
            }
        }

        /// <summary>
        /// The zones start S(50) below the window's top and stop above the footer. The side zones
        /// are 18% of the width, at least S(80).
        /// </summary>
        private Rect ZoneLeft { get { return new Rect(_rect.x, _rect.y + S(50), Mathf.Max(S(80), _rect.width * 0.18f), _rect.height - S(50) - FooterH); } }
        private Rect ZoneRight { get { float w = Mathf.Max(S(80), _rect.width * 0.18f); return new Rect(_rect.xMax - w, _rect.y + S(50), w, _rect.height - S(50) - FooterH); } }
        /// <summary>
        /// The bottom zone sits between the side zones, from 18% to 82% of the width, so the three
        /// never overlap.
        /// </summary>
        private Rect ZoneBelow { get { float h = Mathf.Max(S(70), _rect.height * 0.22f); return new Rect(_rect.x + _rect.width * 0.18f, _rect.yMax - FooterH - h, _rect.width * 0.64f, h); } }

        // Follow the mouse while dragging; on release, dock to the zone under it or keep it
        // floating at the drop point.
        private void PreviewDragEvents()
        {
            if (!_pvDrag)
                return;
            Event e = Event.current;
            Vector2 m = e.mousePosition;
            _pvZone = ZoneLeft.Contains(m) ? "Left" : ZoneRight.Contains(m) ? "Right"
                : ZoneBelow.Contains(m) ? "Below" : null;
            // rawType is used so the release still counts when it lands outside this control or
            // over another window.
            if (e.rawType == EventType.MouseUp)
            {
                _pvDrag = false;
                if (_pvZone != null)
                    Plugin.PreviewPlace.Value = _pvZone;
                else
                {
                    // A width under 1 means no floating rect has been set yet, so the default size
                    // is taken before moving it.
                    if (_pvRect.width < 1)
                        _pvRect = DefaultFloatRect();
                    _pvRect.position = m - _pvGrab;
                    Plugin.PreviewPlace.Value = "Floating";
                    SaveFloatRect();
                }
                Plugin.Log.LogInfo("Preview: " + (Plugin.PreviewPlace.Value == "Floating" ? "floating" : "docked " + Plugin.PreviewPlace.Value) + ".");
                _pvZone = null;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag)
                e.Use();
        }

        // The drop zones along the window's edges while dragging, and the drag ghost
        // following the mouse inside a full screen window.
        private void DrawPreviewGhost()
        {
            if (!_pvDrag)
                return;
            Rect covering = new Rect(0, 0, Screen.width, Screen.height);
            // A full screen window brought to front, so the zones and ghost draw above every other
            // window.
            GUI.Window(PreviewGhostId, covering, id =>
            {
                if (Event.current.type != EventType.Repaint)
                    return;
                Color tint = new Color(0.89f, 0.66f, 0.31f, 0.18f);
                foreach (string z in new[] { "Left", "Right", "Below" })
                {
                    Rect r = z == "Left" ? ZoneLeft : z == "Right" ? ZoneRight : ZoneBelow;
                    Color c = z == _pvZone ? new Color(0.89f, 0.66f, 0.31f, 0.45f) : tint;
                    Color save = GUI.color;
                    GUI.color = c;
                    GUI.DrawTexture(r, Texture2D.whiteTexture);
                    GUI.color = save;
                    UisLook.Outline(r, new Color(0.89f, 0.66f, 0.31f, z == _pvZone ? 1f : 0.5f));
                }
                if (_pvZone == null)
                {
                    Vector2 size = _pvRect.width > 1 ? _pvRect.size : DefaultFloatRect().size;
                    UisLook.Outline(new Rect(Event.current.mousePosition - _pvGrab, size), new Color(0.89f, 0.66f, 0.31f, 0.9f));
                }
            }, "", GUIStyle.none);
            GUI.BringWindowToFront(PreviewGhostId);
        }

        // Default floating rect: the saved position and size if any, else beside the main
        // window's right edge at the preview's width and 520 high, clamped onto the screen.
        private Rect DefaultFloatRect()
        {
            float x = Plugin.PvFloatX?.Value ?? -1f, y = Plugin.PvFloatY?.Value ?? -1f;
            float w = Plugin.PvFloatW?.Value ?? -1f, h = Plugin.PvFloatH?.Value ?? -1f;
            // The saved width is at scale 1, so the preview width is divided by the scale here and
            // S() scales it back.
            if (w <= 0f) w = PreviewW / UisScale.Value;
            if (h <= 0f) h = 520f;
            Rect r = new Rect(x, y, S(w), S(h));
            // A negative X or Y means no position was saved, so the rect goes beside the window's
            // right edge.
            if (x < 0f || y < 0f)
                r.position = new Vector2(_rect.xMax + S(8), _rect.y);
            return ClampOnScreen(r);
        }

        private static Rect ClampOnScreen(Rect r)
        {
            // The clamps need the screen to be larger than S(280) by S(200); below that, the
            // minimum wins and the rect may run off screen.
            r.width = Mathf.Clamp(r.width, S(260), Screen.width - S(20));
            r.height = Mathf.Clamp(r.height, S(180), Screen.height - S(20));
            r.x = Mathf.Clamp(r.x, 0, Screen.width - r.width);
            r.y = Mathf.Clamp(r.y, 0, Screen.height - r.height);
            return r;
        }

        // Save the floating rect; sizes are stored at scale 1× so they don't change across scale changes.
        private void SaveFloatRect()
        {
            _pvRect = ClampOnScreen(_pvRect);
            // The position is stored in screen pixels, but the size is stored at scale 1.
            Plugin.PvFloatX.Value = _pvRect.x;
            Plugin.PvFloatY.Value = _pvRect.y;
            Plugin.PvFloatW.Value = Mathf.Round(_pvRect.width / UisScale.Value);
            Plugin.PvFloatH.Value = Mathf.Round(_pvRect.height / UisScale.Value);
        }
    }
}
