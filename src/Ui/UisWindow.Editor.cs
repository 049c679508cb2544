/*
 * Draws the script editor as up to five numbered steps (prefab, trigger, filters, roll, actions)
 * with Unity's immediate-mode GUI, editing the current model's Rule dictionary and Entries in
 * place on every GUI pass. StepsOpen decides how many steps are visible, and each later step is
 * gated on that count. The trigger definition looked up from EwpSchema is shared by all steps and
 * decides which prefab, filter and action options appear. The world-wide choice is kept in
 * _worldWide, keyed by model id. Every edit sets GUI.changed. After the steps come raw imported
 * settings, the server-cost line, warning notes, poke links and, when docked below, the text
 * preview.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Skin;

namespace UIScriptingForEWP.Ui
{
    internal sealed partial class UisWindow : MonoBehaviour
    {
        #region DrawEditor
        void DrawEditor()
        {
            var m = _model;
            DrawScriptHeader(m);

            // The trigger comes from "@choice". An empty choice falls back to "create", so an
            // editor with no trigger picked yet still has a definition to steer the prefab step.
            var trig = EwpSchema.Trigger(m.Get("@choice").Length > 0 ? m.Get("@choice") : "create");
            // The number of steps to show. Steps 2 to 5 below are each drawn only when this count
            // reaches their number.
            int open = StepsOpen(m, trig);
            // The world-wide flag feeds both the prefab step and the trigger filter in step 2.
            bool ww = WorldWide(m, trig);

            // 1 — the prefab
            StepBegin(1, Loc.T("window.step_prefab", "Prefab"), Loc.T("window.step_prefab_sub", "which object the script watches"),
                "Prefab");
            // Three cases leave no prefab to edit: a global trigger type, a type with a fixed
            // prefab, or a script the user marked world-wide. Only the last branch draws the
            // prefab editor.
            if (trig.Global)
                GUILayout.Label(Loc.T("window.prefab_world_wide", "This type is world-wide: it has no prefab."),
                    UisSkin.Desc);
            else if (trig.FixedPrefab != null)
                GUILayout.Label(Loc.F("window.prefab_fixed", "prefab: {0} (set by the type below).", trig.FixedPrefab),
                    UisSkin.Desc);
            else if (ww)
            {
                // Begin and End calls must pair up on every GUI pass. The button is drawn between
                // them rather than returning early, so the horizontal group always closes.
                GUILayout.BeginHorizontal();
                GUILayout.Label(Loc.T("window.guide_world_wide", "No object: a world-wide script (a timer, a world key, an event...)."), UisSkin.Desc);
                if (GUILayout.Button(Loc.T("window.guide_btn_pick_object", "Pick an object instead"), UisLook.BtnSmall, GUILayout.ExpandWidth(false)))
                {
                    // Taking the id out of _worldWide makes WorldWide report false on the next
                    // pass, so the prefab picker comes back.
                    _worldWide.Remove(m.Id);
                    GUI.changed = true;
                }

                GUILayout.EndHorizontal();
            }
            else
            {
                // The world-wide shortcut is offered only in guided mode, and only while the
                // prefab is blank after trimming spaces.
                if (Guided(m) && m.Get("prefab").Trim().Length == 0)
                {
                    if (GUILayout.Button(Loc.T("window.guide_btn_no_object", "No object: a world-wide script"), UisLook.BtnSmall, GUILayout.ExpandWidth(false)))
                    {
                        _worldWide.Add(m.Id);
                        GUI.changed = true;
                    }

                    UisSkin.MarkHint(Loc.T("window.tip_guide_no_object", "For scripts that run on a timer, a world key, a raid or a setting, not on one object."));
                }

                RowStart("prefab");
                // The formatter only changes how entries are shown. Picking "*" still stores "*"
                // in the rule; the label just adds a cost warning.
                m.Rule["prefab"] = SearchDropdown.Draw("prefab", m.Get("prefab"), Prefabs(),
                    v => v == "*" ? Loc.T("window.prefab_any_item", "* (any object: costly)") : v, true);
                RowEnd(
                    Loc.T("window.hint_prefab", "Pick the object. * = any object. Groups: creature, structure, Tameable, Piece... Comma list allowed."),
                    Loc.F("window.tip_ewp_key", "EWP key: {0}", "prefab"));
                // excludePrefab gets a row only once the key exists. A true result from FieldRow
                // is treated as a request to drop the key.
                if (m.Rule.ContainsKey("excludePrefab"))
                {
                    if (FieldRow(EwpSchema.RuleField("excludePrefab"), m.Rule, true))
                    {
                        m.Rule.Remove("excludePrefab");
                        GUI.changed = true;
                    }
                }
                else if (GUILayout.Button(Loc.T("window.btn_add_exclude_prefab", "+ excludePrefab (skip some objects)"),
                    UisLook.BtnSmall, GUILayout.ExpandWidth(false)))
                {
                    // Storing an empty string is enough to make the key exist, so its row shows
                    // from the next pass on.
                    m.Rule["excludePrefab"] = "";
                    GUI.changed = true;
                }
            }

            // 2 — the trigger
            if (open >= 2)
            {
                StepBegin(2, Loc.T("window.step_trigger", "Trigger (type:)"), Loc.T("window.step_trigger_sub", "the event that starts it"),
                    "Trigger (type:)");
                // Experts see every trigger. Otherwise only triggers that fit the prefab and
                // world-wide state are listed, plus the current trigger, so its label is always in
                // the list.
                var choices = EwpSchema.Triggers.Where(t => _expert || t.Id == trig.Id
                                                                    || PrefabKind.TriggerFits(t, m.Get("prefab"), ww))
                    .ToList();
                var labels = choices.Select(TriggerItem).ToList();
                // Pending means no trigger has been chosen yet. The dropdown then shows blank, and
                // any pick is applied even if it equals the fallback trigger.
                bool pending = m.Get("@choice").Length == 0;
                RowStart("type");
                // Item labels have the form "name   - description". The display text keeps only
                // the part before the separator.
                string pick = SearchDropdown.Draw("trigger",
                    pending ? "" : TriggerItem(trig), labels,
                    v => (v ?? "").Split(new[] { "   - " }, StringSplitOptions.None)[0]);
                // Once a trigger is set, the hint shows the description half of its item label,
                // which is the text after the separator.
                RowEnd(pending ? Loc.T("window.guide_pick_trigger", "Pick when the script runs. Only the events that can happen to this object are listed.") : TriggerItem(trig).Split(new[] { "   - " }, StringSplitOptions.None)[1],
                       Loc.T("window.tip_trigger_type", "EWP key: type. damage / repair are state events, not types of their own."));
                // The pick is matched back to its trigger by exact label text. With no match the
                // index is -1 and nothing changes.
                int pi = labels.IndexOf(pick);
                if (pi >= 0 && (pending || choices[pi].Id != trig.Id))
                {
                    // ApplyTrigger rewrites the model for the new trigger id. trig is replaced as
                    // well, so the rest of this pass already draws for the new trigger.
                    EwpSchema.ApplyTrigger(m, choices[pi].Id);
                    trig = choices[pi];
                    GUI.changed = true;
                }

                // In guided mode the parameter row stays hidden until a trigger has been chosen.
                if (!Guided(m) || m.Get("@choice").Length != 0)
                {
                    if (trig.FixedParam == null && trig.ParamLabel != null)
                    {
                        RowStart(Loc.T("window.row_type_parameter", "type parameter"));
                        // For state and clientstate triggers, non-experts see only the states that
                        // fit the prefab. The value already set is kept in the list so it doesn't
                        // vanish from its own dropdown.
                        var states = (trig.Type == "state" || trig.Type == "clientstate") && !_expert
                            ? trig.ParamOptions.Where(o => o == m.Get("@param") ||
                                                           (trig.Type == "clientstate"
                                                               ? PrefabKind.ClientStateFits(o, m.Get("prefab"))
                                                               : PrefabKind.StateFits(o, m.Get("prefab")))).ToArray()
                            : trig.ParamOptions;
                        // A trigger with no preset options gets a free text field; otherwise the
                        // parameter is picked from the filtered list.
                        m.Rule["@param"] = trig.ParamOptions.Length == 0
                            ? ParField("param", m.Get("@param"), m.Rule, "@param", false)
                            : SearchDropdown.Draw("param", m.Get("@param"), states, null, true);
                        RowEnd(trig.ParamLabel + ": " + trig.ParamHint,
                            Loc.F("window.tip_type_parameter", "Written as 'type: {0}, <parameter>'.", trig.Type));
                    }
                }

                // The remove toggle, the parameter breakdown and the suggestions follow the same
                // guided-mode gate as the parameter row.
                if (!Guided(m) || m.Get("@choice").Length != 0)
                {
                    // The remove toggle is stored as "true" or as an empty string. key, globalkey
                    // and event triggers each get their own hint about what it reverses.
                    if (trig.Type == "globalkey" || trig.Type == "key")
                        m.Rule["remove"] = BoolRow("remove", m.Get("remove") == "true",
                            Loc.T("window.hint_key_remove", "On = runs when the key is removed instead of set.")) ? "true" : "";
                    else if (trig.Type == "event")
                        m.Rule["remove"] = BoolRow("remove", m.Get("remove") == "true",
                            Loc.T("window.hint_event_remove", "On = runs when the event ends instead of when it starts.")) ? "true" : "";

                    DrawParamBreakdown();
                    foreach (var s in trig.Suggest)
                    {
                        string cur = m.Get(s.Key);
                        // An empty suggested value means "false". It counts as already applied
                        // when the current value isn't "true". For example, a suggestion with an
                        // empty value against a current "" counts as the same, so no Use button is
                        // drawn.
                        bool same = s.Value.Length == 0 ? cur != "true" : cur == s.Value;
                        GUILayout.BeginHorizontal();
                        GUILayout.Label(Loc.F("window.suggested_setting", "<color=#e3a84e>Suggested:</color> {0}: {1}. {2}", s.Key, s.Value.Length == 0 ? "false" : s.Value, s.Reason), UisLook.HintLine);
                        if (!same && GUILayout.Button(Loc.T("window.btn_use", "Use"), UisLook.BtnSmall, GUILayout.ExpandWidth(false)))
                        {
                            m.Set(s.Key, s.Value);
                            GUI.changed = true;
                        }

                        GUILayout.EndHorizontal();
                    }
                }
            }

            // 3 — the filters
            if (open >= 3)
            {
                StepBegin(3, Loc.T("window.step_filters", "Filters"), Loc.T("window.step_filters_sub", "checked next, all must pass"), "Filters");
                // ToList takes a snapshot of the keys first, because the loop may remove keys from
                // m.Rule. Removing while still enumerating the lazy query over the dictionary
                // would throw.
                foreach (var k in EwpSchema.ConditionKeys.Where(k => k != "excludePrefab" && m.Rule.ContainsKey(k)).ToList())
                {
                    var f = EwpSchema.RuleField(k);
                    // Unknown keys are skipped, and so are object-only fields when the trigger is
                    // global.
                    if (f == null || (f.ObjOnly && trig.Global))
                        continue;
                    if (FieldRow(f, m.Rule, true))
                    {
                        m.Rule.Remove(k);
                        GUI.changed = true;
                    }
                }

                // Nearby-object conditions are stored as entries, not rule keys, so they are drawn
                // separately after the rule filters.
                DrawEntries("objects", "bannedObjects");

                // Addable filters are the condition keys not yet in the rule, except
                // excludePrefab, which has its own button in step 1. Global triggers are further
                // limited to GlobalFilterKeys.
                var addable = EwpSchema.ConditionKeys
                    .Where(k => k != "excludePrefab" && !m.Rule.ContainsKey(k))
                    .Select(EwpSchema.RuleField)
                    .Where(f => f != null && (trig.Global ? EwpSchema.GlobalFilterKeys.Contains(f.Key) : true))
                    .ToList();
                // List order: common filters in CommonFilters order, then the rest sorted
                // case-insensitively, then a divider and the advanced filters.
                var labels = new List<string>();
                foreach (var k in CommonFilters)
                {
                    var f = addable.FirstOrDefault(x => x.Key == k);
                    if (f != null) labels.Add(f.Key + "  - " + f.Label);
                }

                var rest = addable.Where(f => !CommonFilters.Contains(f.Key) && !AdvancedFilters.Contains(f.Key))
                    .Select(f => f.Key + "  - " + f.Label).ToList();
                if (!trig.Global)
                {
                    // objects and bannedObjects are not schema condition keys, so their labels are
                    // added by hand, and only for triggers that have an object.
                    rest.Add("objects  - " + Loc.T("window.filter_objects", "needs an object nearby"));
                    rest.Add("bannedObjects  - " + Loc.T("window.filter_banned_objects", "must NOT have an object nearby"));
                }

                labels.AddRange(rest.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

                var advLabels = AdvancedFilters.Select(k => addable.FirstOrDefault(x => x.Key == k))
                    .Where(f => f != null).Select(f => f.Key + "  - " + f.Label).ToList();
                if (advLabels.Count > 0)
                {
                    labels.Add(AdvancedDivider);
                    labels.AddRange(advLabels);
                }

                string add = SearchDropdown.Draw("addcond", "", labels, null, false, Loc.T("window.btn_add_filter", "+ Add filter"));
                UisSkin.MarkHint(Loc.T("window.tip_add_filter", "No filters = runs every time. Cheap filters (biomes, data) are best."));
                // Choosing the divider line is treated as no choice.
                if (add == AdvancedDivider)
                    add = null;
                if (!string.IsNullOrEmpty(add))
                {
                    // The key is the text before the first space, since labels read "key  -
                    // label". For example, "objects  - needs an object nearby" gives "objects".
                    string key = add.Split(' ')[0];
                    if (key == "objects" || key == "bannedObjects")
                        AddEntry(key, D("prefab", "Boar", "maxDistance", "10"));
                    else
                    {
                        var f = addable.FirstOrDefault(x => x.Key == key);
                        if (f != null)
                            m.Rule[f.Key] = (f.Key == "filters" || f.Key == "bannedFilters") && !_expert &&
                                       !DataTools.KeysFor(m.Get("prefab")).Any(c => c.Key == "level") ? "" : f.Default;
                    }

                    GUI.changed = true;
                }
            }

            // 4 — the roll
            if (open >= 4)
            {
                StepBegin(4, Loc.T("window.step_roll", "Roll"), Loc.T("window.step_roll_sub", "the chance or weight pick"), "Roll");
                // chance and weight act as one three-way choice. The buttons below keep at most
                // one of the two keys, and having neither means "every time".
                bool isChance = m.Rule.ContainsKey("chance");
                bool isWeight = m.Rule.ContainsKey("weight");
                // Siblings are other scripts of the user's with the same prefab, @type and @param.
                // They decide whether weight or chance is suggested.
                bool siblings = _mine.Any(o => o.Model != null && o.Id != m.Id && o.Model.Get("prefab") == m.Get("prefab") &&
                                               o.Model.Get("@type") == m.Get("@type") && o.Model.Get("@param") == m.Get("@param"));

                GUILayout.BeginHorizontal();
                GUILayout.Label(Loc.T("window.roll_key", "roll"), UisLook.Key, GUILayout.Width(KeyW));
                if (GUILayout.Button(Loc.T("window.roll_every_time", "every time"), !isChance && !isWeight ? UisLook.SegOn : UisLook.Seg, GUILayout.ExpandWidth(false)))
                {
                    m.Rule.Remove("chance");
                    m.Rule.Remove("weight");
                    GUI.changed = true;
                }

                if (GUILayout.Button("chance", isChance ? UisLook.SegOn : UisLook.Seg, GUILayout.ExpandWidth(false)))
                {
                    m.Rule.Remove("weight");
                    // The starting value 0.5 is written only when switching in. Clicking the
                    // active segment keeps the current chance; weight works the same way with 1.
                    if (!isChance) m.Rule["chance"] = "0.5";
                    GUI.changed = true;
                }

                if (GUILayout.Button("weight", isWeight ? UisLook.SegOn : UisLook.Seg, GUILayout.ExpandWidth(false)))
                {
                    m.Rule.Remove("chance");
                    if (!isWeight) m.Rule["weight"] = "1";
                    GUI.changed = true;
                }

                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                UisSkin.MarkHint(Loc.T("window.hint_roll", "chance = this script rolls on its own. weight = all scripts for the same prefab + type share ONE pick, so only one runs."));
                if (m.Rule.ContainsKey("chance")) FieldRow(EwpSchema.RuleField("chance"), m.Rule, false);
                if (m.Rule.ContainsKey("weight")) FieldRow(EwpSchema.RuleField("weight"), m.Rule, false);

                // The suggestion is weight when siblings exist and chance otherwise. It shows
                // whenever that mode isn't active, including the "every time" state.
                string suggest = siblings ? "weight" : "chance";
                if (suggest == "weight" ? !isWeight : !isChance)
                {
                    GUILayout.BeginHorizontal();
                    // The indent lines the suggestion up with the value column after the key
                    // label.
                    GUILayout.Space(KeyW + S(10));
                    GUILayout.BeginVertical();
                    GUILayout.Label(siblings
                        ? Loc.F("window.roll_suggest_siblings", "<color=#F0B44C>Suggestion:</color> {0} may fit better, because you have other scripts for the same prefab + type and probably want one at a time.", suggest)
                        : Loc.F("window.roll_suggest_only", "<color=#F0B44C>Suggestion:</color> {0} may fit better, because this is your only script for this prefab + type.", suggest), UisLook.HintLine);
                    if (GUILayout.Button(Loc.F("window.btn_switch_to", "Switch to {0}", suggest), UisLook.BtnSmall, GUILayout.ExpandWidth(false)))
                    {
                        if (suggest == "weight")
                        {
                            m.Rule.Remove("chance");
                            m.Rule["weight"] = "1";
                        }
                        else
                        {
                            m.Rule.Remove("weight");
                            m.Rule["chance"] = "0.5";
                        }

                        GUI.changed = true;
                    }

                    GUILayout.EndVertical();
                    GUILayout.Space(S(24));
                    GUILayout.EndHorizontal();
                }

                // fallback works like excludePrefab: its row shows only once the key exists, and a
                // true result from FieldRow removes it again.
                if (m.Rule.ContainsKey("fallback"))
                {
                    if (FieldRow(EwpSchema.RuleField("fallback"), m.Rule, true))
                    {
                        m.Rule.Remove("fallback");
                        GUI.changed = true;
                    }
                }
                else if (GUILayout.Button(Loc.T("window.btn_add_fallback", "+ fallback (only if no other script ran)"),
                    UisLook.BtnSmall, GUILayout.ExpandWidth(false)))
                {
                    m.Rule["fallback"] = "true";
                    GUI.changed = true;
                }
            }

            // 5 — the actions
            if (open >= 5)
            {
                StepBegin(5, Loc.T("window.step_actions", "Actions"), Loc.T("window.step_actions_sub", "EWP runs them in a fixed order"),
                    "Actions", Loc.T("window.tip_actions_order", "EWP always runs actions in this fixed order: log, exec, commands, RPCs, spawn / swap, poke, terrain, drops, then remove, or data / items / owner / attach / connect. (If data needs a respawn, the new copy is made right after spawn / swap.)\nThe arrows reorder items of the same kind (e.g. two spawns), which EWP keeps in order."));
                // Action groups are drawn in ExecOrder. An id there may name a group directly or
                // one of a group's rule keys.
                foreach (var id in ExecOrder)
                {
                    var g = EwpSchema.Actions.FirstOrDefault(x => x.Id == id) ??
                            EwpSchema.Actions.FirstOrDefault(x => x.RuleKeys.Contains(id));
                    if (g == null || (g.ObjOnly && trig.Global))
                        continue;
                    // Groups backed by entries draw their entries and skip the rule-key card
                    // below.
                    if (g.EntryKind != null)
                    {
                        DrawEntries(g.EntryKind);
                        continue;
                    }

                    // A rule-key card is drawn only when at least one of its keys is present. The
                    // remove group is skipped for global triggers.
                    if (!g.RuleKeys.Any(k => m.Rule.ContainsKey(k)))
                        continue;
                    if (trig.Global && g.Id == "remove")
                        continue;

                    // A true result from CardStart drops every key of the group. Both branches
                    // call EndVertical, so the vertical group is closed whether or not the card
                    // was removed.
                    if (CardStart(string.Join(" + ", g.RuleKeys.Where(k => m.Rule.ContainsKey(k))), g.Title, null))
                    {
                        foreach (var k in g.RuleKeys)
                            m.Rule.Remove(k);
                        GUI.changed = true;
                        GUILayout.EndVertical();
                    }
                    else
                    {
                        foreach (var k in g.RuleKeys.Where(k => m.Rule.ContainsKey(k)).ToList())
                        {
                            // The third argument is true only for groups with more than one key. A
                            // true result then removes just that one key, leaving the rest of the
                            // card.
                            if (FieldRow(EwpSchema.RuleField(k), m.Rule, g.RuleKeys.Length > 1))
                            {
                                m.Rule.Remove(k);
                                GUI.changed = true;
                            }
                        }

                        // Keys of the group that are still missing appear as "+ key" buttons. Each
                        // fills in its schema default when clicked.
                        foreach (var k in g.RuleKeys.Where(k => !m.Rule.ContainsKey(k)).ToList())
                        {
                            if (GUILayout.Button("+ " + k, UisLook.BtnSmall, GUILayout.ExpandWidth(false)))
                            {
                                m.Rule[k] = EwpSchema.RuleField(k).Default;
                                GUI.changed = true;
                            }
                        }

                        GUILayout.EndVertical();
                    }
                }

                // Entry-backed groups can always be added again. Rule-key groups are listed only
                // when none of their keys are present yet. Non-experts also see only actions that
                // fit the prefab, trigger and parameter.
                var actions = EwpSchema.Actions.Where(g => !(g.ObjOnly && trig.Global)
                                                           && (_expert || PrefabKind.ActionFits(g.Id, m.Get("prefab"), trig, m.Get("@param")))
                                                           && (g.EntryKind != null || !g.RuleKeys.Any(k => m.Rule.ContainsKey(k)))).ToList();
                string act = SearchDropdown.Draw("addact", "", actions.Select(g => ActionItem(g)).ToList(), null, false, Loc.T("window.btn_add_action", "+ Add action"));
                UisSkin.MarkHint(Loc.T("window.tip_add_action", "Each action comes with its usual settings filled in; remove what you don't need."));

                // The dropdown returns a label, so the chosen group is found by comparing labels.
                var chosen = actions.FirstOrDefault(g => ActionItem(g) == act);
                if (chosen != null)
                {
                    // Entry groups add a new entry holding the defaults. Rule groups copy each
                    // default into the rule, replacing any value already under that key.
                    if (chosen.EntryKind != null)
                        AddEntry(chosen.EntryKind, chosen.Defaults);
                    else
                        foreach (var kv in chosen.Defaults)
                            m.Rule[kv.Key] = kv.Value;
                    GUI.changed = true;
                }

                // Object and bannedObjects entries are filters, not actions, so they don't count
                // when deciding whether the script does anything.
                if (!m.Entries.Any(e => e.Kind != "objects" && e.Kind != "bannedObjects") &&
                    !EwpSchema.ActionRuleKeys.Any(k => m.Rule.ContainsKey(k)))
                    GUILayout.Label(Loc.T("window.no_action_yet", "No action yet: the script does nothing. Add one above."), UisLook.HintLine);

                // triggerRules is handled like fallback. Its add button is offered only when the
                // trigger isn't global.
                if (m.Rule.ContainsKey("triggerRules"))
                {
                    if (FieldRow(EwpSchema.RuleField("triggerRules"), m.Rule, true))
                    {
                        m.Rule.Remove("triggerRules");
                        GUI.changed = true;
                    }
                }
                else if (!trig.Global && GUILayout.Button(Loc.T("window.btn_add_trigger_rules", "+ triggerRules (its spawns can start other scripts)"),
                    UisLook.BtnSmall, GUILayout.ExpandWidth(false)))
                {
                    m.Rule["triggerRules"] = "true";
                    GUI.changed = true;
                }
            }

            // The guide footer is drawn before StepClose, inside the step area, and receives the
            // open-step count.
            GuideFooter(m, open);
            StepClose();

            // preview + the other settings it can't hold in this view
            var unknown = m.Rule.Where(x => x.Key.StartsWith(Importer.RawPrefix)).Select(x => x.Value)
                .Concat(m.Entries.SelectMany(e => e.V.Where(x => x.Key.StartsWith(Importer.RawPrefix)).Select(x => e.Kind + ":  " + x.Value))).ToList();
            // Raw settings are rule values whose key starts with Importer.RawPrefix, plus raw
            // entry values labelled "kind:  value". They are shown read-only.
            if (unknown.Count > 0)
            {
                GUILayout.Space(S(8));
                GUILayout.Label(Loc.T("window.other_settings", "Other settings (kept exactly as written; change them with Edit in text)"), UisLook.Sub);
                GUILayout.Label(string.Join("\n", unknown), UisLook.CodeBox);
            }

            GUILayout.Space(S(8));
            // While the guide is still waiting, the cost line and the warnings are both held back.
            if (!GuideWaiting(m))
            {
                // The green "light" line appears only when no note reaches Warn. Any
                // lower-severity notes are appended to it on the same line.
                if (!_notes.Any(n => n.Severity >= Sev.Warn))
                    GUILayout.Label(Loc.F("window.light_on_server", "Light on the server: {0}", FastText(m, trig)) +
                                    (_notes.Count > 0 ? "  " + string.Join("  ", _notes.Select(n => NoteLabel(n, false) + n.What + " " + n.Fix)) : ""), UisLook.Ok);
            }

            if (!GuideWaiting(m))
            {
                // Notes at Warn or above are each drawn as their own block.
                foreach (var n in _notes.Where(n => n.Severity >= Sev.Warn).ToList())
                    DrawNote(n, true);
            }

            DrawEditorPokeLinks(m);
            // The preview is drawn here only when it is docked below the editor.
            if (PreviewSide == "Below")
            {
                GUILayout.BeginHorizontal();
                PreviewHeader(Loc.T("window.preview", "Preview"), UisLook.Sub);
                GUILayout.FlexibleSpace();
                DockButtons();
                GUILayout.EndHorizontal();
                GUILayout.TextArea(PreviewText(), UisLook.CodeBox);
            }
        }
        #endregion
    }
}
