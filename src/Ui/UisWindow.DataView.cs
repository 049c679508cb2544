/*
 * Draws the right-hand editor for the selected data entry or value group and edits that model
 * directly while it draws. DrawRightData shows help when nothing is selected. Otherwise it clears
 * GUI.changed, lets DrawDataBody draw and change the entry, and then marks the edit dirty and
 * calls RecheckEdit if anything changed. After that it lists _editNotes, the scripts that use the
 * entry, and a text preview. DrawDataBody keeps a per-entry "for object" choice in _dataFor, which
 * is never saved; it filters the offered keys and drops item rows and keys that the object can't
 * use. _itemsFor records which entry has its container block opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

using UIScriptingForEWP.Model;
using UIScriptingForEWP.Skin;

namespace UIScriptingForEWP.Ui
{
    sealed partial class UisWindow : MonoBehaviour
    {
        void DrawRightData()
        {
            // With nothing selected, the help text depends on the left list: mode 2 shows the
            // group help, any other mode shows the data entry help.
            var d = _edit;
            if (d == null)
            {
                GUILayout.Label(_leftMode == 2 ? GroupHelp : DataHelp, UisLook.HintLine);
                return;
            }
            var group = DataTools.IsGroup(d);
            bool readOnly = EditReadOnly;
            // GUI.changed is cleared here so that, after DrawDataBody, it reflects only this
            // entry's edits in this pass. DrawDataBody also sets it by hand whenever it adds,
            // removes or rewrites rows.
            GUI.changed = false;
            if (EditInPlace)
            {
                // The warning names the source file and line from _editRef, and MyDataFile as the
                // place where a copy would go.
                GUILayout.Label(
                    "<color=#e3a84e>" + Loc.T("datawin.server_entry_label", "Server entry:") + "</color> " + Loc.F("datawin.server_entry_text", "this entry is in {0} (line {1}). 'Save in place' writes it back over its own lines there; 'Copy into my data' makes a copy under a new name in {2}.", _editRef.File, _editRef.Line, MyDataFile), UisLook.Warn);
            }
            // Controls are disabled while the entry is read-only, and the dirty check below also
            // tests readOnly. A read-only entry is never marked dirty, even if a control reports a
            // change.
            GUI.enabled = !readOnly;
            DrawDataBody(d, "edit");
            GUI.enabled = true;
            if (GUI.changed && !readOnly) { _editDirty = true; RecheckEdit(); }
            GUILayout.Space(S(6));
            // The OK line shows whenever no note is an error (severity 2 and above); warnings alone
            // still leave it shown.
            if (!_editNotes.Any(n => n.Severity >= 2))
            {
                GUILayout.Label("<color=#e3a84e><b>" + Loc.T("datawin.ok_label", "OK:") + "</b></color> " + Loc.T("datawin.no_problems", "No problems found."), UisLook.Ok);
            }
            foreach (var n in _editNotes) DrawNote(n, false);

            // Used-by also lists my own entries.
            var used = DataTools.UsedBy(d.Name, _allScripts, group);
            // Only entries whose Used text names this entry are added, and a name already matched
            // by prefix in the list is not added twice.
            foreach (var mine in _mine.Where(m => DataTools.Mentions(m.Used, d.Name, group)))
                if (!used.Any(u => u.StartsWith(mine.Name))) used.Add(Loc.F("datawin.used_by_mine", "{0} (mine)", mine.Name));
            GUILayout.Label(Loc.T("datawin.used_by", "Used by"), UisLook.Sub);
            // An empty list gets a different explanation for groups and for entries. Otherwise the
            // names are shown one per line, capped at 20, so with 25 users only the first 20
            // appear.
            GUILayout.Label(used.Count == 0
                ? (group ? Loc.T("datawin.group_unused", "No file we read uses this group (other mods' files are not checked). Type its name in a prefab field (or <name> in a value) to use it.") : Loc.T("datawin.entry_unused", "No file we read uses this entry (other mods' files are not checked). Pick it in a script's 'data' field."))
                : string.Join("\n", used.Take(20).ToArray()), UisLook.ListItem);

            GUILayout.Label(Loc.T("datawin.preview", "Preview"), UisLook.Sub);
            // The preview is rebuilt from the model on every pass and trailing whitespace is
            // trimmed. The TextArea's return value is discarded, so typing here never changes the
            // entry.
            GUILayout.TextArea(DataTools.BuildBody(d).TrimEnd(), UisLook.CodeBox);
        }

        /// <summary>
        /// MyDataFile fills {0}. GroupHelp has no placeholder, so it uses Loc.T rather than Loc.F.
        /// </summary>
        static string DataHelp { get { return Loc.F("datawin.help_data", "A data entry is a named set of values that a script puts on an object: a creature's level, a sign's text, a chest's items... Scripts use it by name in a 'data' field (the name is case-sensitive). Filters, add/remove items and Expand World Data locations, vegetation, drops, spawns and blueprints can use it too. Saved in {0}, which both Expand World Prefabs and Expand World Data load.", MyDataFile); } }
        static string GroupHelp { get { return Loc.T("datawin.help_group", "A value group is a named list, e.g. 'bosses' = Eikthyr, gd_king, Bonemass. Write the group name in a prefab field (prefab: bosses) and the script works for every object in it (object names are case-sensitive, group names are not). Inside a value, <bosses> picks one at random; in a condition it means any of them. Listing a value twice makes it more likely to be picked (in a prefab field the copies count once). A group named like a real object is ignored in prefab fields. Built-in groups: creature, structure, component names (Tameable, Piece), material_Wood, itemtype_Consumable. material_<build item> (e.g. material_Bronze): Expand World Prefabs 1.63+ only."); } }

        /// <summary>
        /// Edit one data entry: a value group (a named list you then use like an object)
        /// or a data entry (the named values a script puts on an object).
        /// </summary>
        void DrawDataBody(ScriptModel d, string scope)
        {
            var group = DataTools.IsGroup(d);
            RowStart(group ? "valueGroup" : "name");
            // A null name is shown as empty, and the typed text is written straight into d.Name,
            // so the rename takes effect while typing.
            d.Name = GUILayout.TextField(d.Name ?? "", UisLook.Input);
            RowEnd(group ? Loc.T("datawin.hint_group_name", "The group's name. Scripts use it as a prefab name, or <name> inside values.") : Loc.T("datawin.hint_entry_name", "The entry's name. Scripts pick it in their 'data' field."), Loc.T("datawin.tip_unique_name", "Must be unique across all data files."));

            if (group)
            {
                StepBegin(1, "values", Loc.T("datawin.step_the_list", "the list"));
                // Only "gv" rows are listed. The loop runs over a copy because the trash button
                // removes e from d.Entries inside it.
                foreach (var e in d.Entries.Where(x => x.Kind == "gv").ToList())
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("-", UisLook.Key, GUILayout.Width(S(20)));
                    GUILayout.BeginVertical();
                    // The control id joins scope, a row tag and the row's hash code so each row
                    // keeps its own dropdown state. The same id goes to ParDropdownField.
                    e.V["value"] = SearchDropdown.Draw(scope + "gv" + e.GetHashCode(), e.Get("value"), PrefabsAndGroups(true));
                    GUILayout.EndVertical();
                    ParDropdownField(scope + "gv" + e.GetHashCode(), e.Get("value"), e.V, "value");
                    if (UisLook.TrashButton()) { d.Entries.Remove(e); GUI.changed = true; }
                    GUILayout.EndHorizontal();
                }
                if (GUILayout.Button(Loc.T("datawin.btn_add_value", "+ Add value"), UisLook.Btn, GUILayout.ExpandWidth(false)))
                { d.Entries.Add(new ScriptEntry { Kind = "gv", V = { { "value", "" } } }); GUI.changed = true; }
                HintLine(Loc.T("datawin.hint_group_values", "Objects, or any text. <other_group> includes another group."));
                StepClose();
                // Groups stop here: they have no object choice, no keys and no container block.
                return;
            }

            // The object (or group) the entry is for. Only a helper for the window:
            // it is never written to the file.
            if (!_dataFor.ContainsKey(d))
            {
                // Start from what other files do with this entry, so opening an existing
                // one shows the little key that actually fits it.
                var users = DataTools.UsedBy(d.Name, _allScripts, false);
                // Picks the first prefab, among scripts that use this entry, that is one plain
                // name. For example, "*_chest, Chest" is skipped for its '*' and ',', while "
                // piece_chest_wood " becomes "piece_chest_wood". The result, or "" when nothing
                // fits, is stored so the search runs once per entry.
                _dataFor[d] = _allScripts
                    .Where(s => users.Contains(s.Key))
                    .Select(s => (s.Value.Prefab ?? "").Trim())
                    .FirstOrDefault(p => p.Length > 0 && !p.Contains("*") && !p.Contains(",") && !p.Contains("<")) ?? "";
            }
            RowStart(Loc.T("datawin.row_for_object", "for object"));
            // The old value is kept so the pruning below runs only when the user changed the
            // object in this pass, and never in expert mode.
            var nameBefore = _dataFor[d];
            _dataFor[d] = SearchDropdown.Draw(scope + "for", _dataFor[d], Prefabs());
            if (_dataFor[d] != nameBefore && !_expert)
            {
                // A null component list skips both prunings, so unknown objects keep all their
                // rows.
                var parts = DataTools.Components(_dataFor[d]);
                // Drop chest contents that no longer fit, and say so.
                if (parts != null && !parts.Contains("Container")
                    && (d.Entries.Any(x => x.Kind == "item") || d.Rule.ContainsKey("containerSize") || d.Rule.ContainsKey("itemAmount")))
                {
                    // Item rows and both container options go together, and the item block is
                    // closed if it was open for this entry.
                    d.Entries.RemoveAll(x => x.Kind == "item");
                    d.Rule.Remove("containerSize");
                    d.Rule.Remove("itemAmount");
                    if (_itemsFor == d) _itemsFor = null;
                    GUI.changed = true;
                }
                // The same goes for keys this object can't have.
                if (parts != null && d.Entries.RemoveAll(
                        x => x.Kind == "dv" && DataTools.Common(x.Get("key")) is var c
                             && c != null && c.Needs != null && !c.Needs.Any(parts.Contains)) > 0)
                    GUI.changed = true;
            }
            RowEnd(Loc.T("datawin.hint_for_object", "Optional: the object this entry is for. The value list then only shows what that object has."),
                Loc.T("datawin.tip_for_object", "Only a helper for this window: it is not written to the file. 'Show everything' on the Write tab lists every value."));
            // Expert mode offers every common key. Otherwise only the keys for the chosen object
            // are offered; the smaller count is what the "does nothing" warning checks.
            var keys = _expert ? DataTools.CommonKeys : DataTools.KeysFor(_dataFor[d]);

            StepBegin(1, "values", Loc.T("datawin.step_put_on_object", "put on the object"));
            // A copy again, because rows can be removed inside the loop.
            foreach (var e in d.Entries.Where(x => x.Kind == "dv").ToList())
            {
                var common = DataTools.Common(e.Get("key"));
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.Width(KeyW));
                if (common != null)
                {
                    // A known key forces its fixed type on every pass, overwriting any other type
                    // read from the file, and counts as a change.
                    if (e.Get("type") != common.Type) { e.V["type"] = common.Type; GUI.changed = true; }
                    // The fixed type is a label sized to one input line so it lines up with the
                    // editable fields.
                    GUILayout.Label(common.Type, UisLook.Input, GUILayout.Height(UisLook.Input.CalcHeight(new GUIContent("Ag"), 100)));
                    UisSkin.MarkHint(Loc.F("datawin.tip_type_fixed", "'{0}' is always {1}. Pick 'custom value...' for a key of your own.", common.Key, common.Type));
                }
                else
                {
                    // Custom keys choose from EwpSchema.DataTypes plus "bytes".
                    e.V["type"] = SearchDropdown.Draw(scope + "t" + e.GetHashCode(), e.Get("type"), EwpSchema.DataTypes.Concat(new[] { "bytes" }).ToList(), null, false);
                }
                GUILayout.EndVertical();
                GUILayout.BeginVertical(GUILayout.Width(S(170)));
                var keyId = scope + "k" + e.GetHashCode();
                // The list shows each common key's Item text, so a pick returns Item, not Key. The
                // lookup below maps it back.
                var key = SearchDropdown.Draw(keyId, e.Get("key"), keys.Select(c => c.Item).ToList(), v => v);
                if (key != e.Get("key"))
                {
                    var c = DataTools.CommonKeys.FirstOrDefault(x => x.Item == key);
                    if (c != null)
                    {
                        // The stored key is c.Key, and the type follows it. A value is filled only
                        // when empty, so a typed value survives a key change.
                        e.V["key"] = c.Key; e.V["type"] = c.Type;
                        if (e.Get("value").Length == 0) e.V["value"] = c.Default;   // fill an empty value; keep anything already typed
                    }
                    else e.V["key"] = key;   // a custom key keeps the type that's set
                    GUI.changed = true;
                }
                GUILayout.EndVertical();
                GUILayout.BeginVertical();
                var valType = e.Get("type");
                var valId = scope + "v" + e.GetHashCode();
                var valBefore = e.Get("value");
                // The order of checks decides the editor. A bool row gets the true/false list even
                // if its key is "item". Items go to the item list, string/int/float rows can take
                // group references, and any other type gets a plain parameter field.
                if (valType == "bool")
                    e.V["value"] = SearchDropdown.Draw(valId, e.Get("value"), BoolItems, null, false);
                else if (e.Get("key") == "item")   // a dropped/item/given item: a prefab name or a group
                    e.V["value"] = SearchDropdown.Draw(valId, e.Get("value"), Items(), null, true);
                else if (valType == "string" || valType == "int" || valType == "float")  // can hold a prefab/material_<Mat> name or <group>
                    e.V["value"] = SearchDropdown.Draw(valId, e.Get("value"), GroupRefs());
                else
                    e.V["value"] = ParField(valId, e.Get("value"), e.V, "value", false);
                GUILayout.EndVertical();
                // Bool rows skip the parameter dropdown because their value comes from the fixed
                // list.
                if (valType != "bool") ParDropdownField(valId, e.Get("value"), e.V, "value");
                if (UisLook.TrashButton()) { d.Entries.Remove(e); GUI.changed = true; }
                GUILayout.EndHorizontal();
                // The hint joins the key's description, a type hint and any group expansion, then
                // a sample line in the form "<plural type>: - key, value".
                UisSkin.MarkHint((common != null ? common.Key + ": " + common.Hint + ". " : "")
                    + DataTools.TypeHint(valType) + GroupExpansion(e.Get("value")) + "\n"
                    + DataTools.Plural(valType) + ": - " + e.Get("key") + ", " + e.Get("value"));
                // The warning appears only when filtering is active (fewer keys than the full
                // list) and the key needs components that are not in the filtered list. In expert
                // mode the counts match, so it never shows.
                if (common != null && common.Needs != null && keys.Count < DataTools.CommonKeys.Count && !keys.Contains(common))
                    GUILayout.Label("<color=#e0604e>" + Loc.F("datawin.fit_value", "'{0}' does nothing on {1}.", common.Key, _dataFor[d]) + "</color>", UisLook.HintLine);
                // Receives the value as it was before this pass's edit.
                ParUnderField(valId, valBefore, "value");
            }
            var addLabel = Loc.T("datawin.custom_value", "custom value...");
            // The picker is drawn with an empty current value on every pass, so a non-empty result
            // means something was picked just now. "custom value..." matches no common key and
            // adds an empty int row.
            var add = SearchDropdown.Draw(scope + "addv", "", new[] { addLabel }.Concat(keys.Select(c => c.Item)).ToList(), null, false, Loc.T("datawin.btn_add_value", "+ Add value"));
            if (!string.IsNullOrEmpty(add))
            {
                var c = DataTools.CommonKeys.FirstOrDefault(x => x.Item == add);
                d.Entries.Add(c != null ? DataTools.V(c.Type, c.Key, c.Default) : DataTools.V("int", "", ""));
                GUI.changed = true;
            }
            UisSkin.MarkHint(Loc.T("datawin.tip_add_value", "Pick a common key (its type fills itself) or 'custom value...'."));
            StepClose();

            // Chests and containers want their contents included, but creatures and signs
            // do not. Show the item block when it is already in use, or when this object
            // is (or may be) a container.
            var fits = _expert || !_dataFor.TryGetValue(d, out var forName) ? null : DataTools.Components(forName);
            bool hasItems = d.Entries.Any(x => x.Kind == "item") || d.Rule.ContainsKey("containerSize") || d.Rule.ContainsKey("itemAmount");
            // With no contents and a known object that is not a container, the block is hidden
            // entirely.
            if (!hasItems && fits != null && !fits.Contains("Container")) return;
            // With no contents, the block opens only after this button sets _itemsFor. Only one
            // entry can have it open at a time.
            if (!hasItems && _itemsFor != d)
            {
                if (GUILayout.Button(Loc.T("datawin.btn_container_contents", "+ chest / container contents"), UisLook.Btn, GUILayout.ExpandWidth(false))) _itemsFor = d;
                UisSkin.MarkHint(Loc.T("datawin.tip_container_contents", "Only for chests and other containers (items, containerSize, itemAmount). Creatures, signs and the like ignore them."));
                return;
            }
            StepBegin(2, "items", Loc.T("datawin.step_container_only", "chest / container contents only (creatures ignore these)"));
            // Contents already present on a non-container are kept but flagged, with a button that
            // clears them and closes the block.
            if (fits != null && !fits.Contains("Container"))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("<color=#e0604e>" + Loc.F("datawin.fit_items", "{0} has no inventory: the container contents do nothing.", _dataFor[d]) + "</color>", UisLook.HintLine);
                if (GUILayout.Button(Loc.T("datawin.btn_remove_contents", "Remove contents"), UisLook.BtnSmall, GUILayout.ExpandWidth(false)))
                {
                    d.Entries.RemoveAll(x => x.Kind == "item");
                    d.Rule.Remove("containerSize");
                    d.Rule.Remove("itemAmount");
                    _itemsFor = null;
                    GUI.changed = true;
                }
                GUILayout.EndHorizontal();
            }
            // Copied first so the trash button can remove rows while looping.
            foreach (var it in d.Entries.Where(x => x.Kind == "item").ToList())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("prefab", UisLook.Key, GUILayout.Width(S(50)));
                GUILayout.BeginVertical();
                it.V["prefab"] = SearchDropdown.Draw(scope + "ip" + it.GetHashCode(), it.Get("prefab"), Items(), null, true);
                GUILayout.EndVertical();
                GUILayout.Label("stack", UisLook.Key, GUILayout.Width(S(44)));
                // Stack and quality go through ParField, so they can hold more than a plain number
                // (the hint allows a 5;10 range).
                it.V["stack"] = ParField(scope + "is" + it.GetHashCode(), it.Get("stack"), it.V, "stack", false, GUILayout.Width(S(60)));
                GUILayout.Label("quality", UisLook.Key, GUILayout.Width(S(56)));
                it.V["quality"] = ParField(scope + "iq" + it.GetHashCode(), it.Get("quality"), it.V, "quality", false, GUILayout.Width(S(40)));
                if (UisLook.TrashButton()) { d.Entries.Remove(it); GUI.changed = true; }
                GUILayout.EndHorizontal();
            }
            if (GUILayout.Button(Loc.T("datawin.btn_add_item", "+ Add item"), UisLook.Btn, GUILayout.ExpandWidth(false)))
            { d.Entries.Add(DataTools.I("Wood", "10")); GUI.changed = true; }
            UisSkin.MarkHint(Loc.T("datawin.hint_items", "stack = amount (a range 5;10 is allowed), quality = upgrade level. Add the value row 'bools: addedDefaultItems, true' so the chest doesn't add its own loot."));
            // Each option shows either its edit row or an add button. The defaults are "4,2" for
            // containerSize and "3" for itemAmount.
            foreach (var opt in new[] { "containerSize", "itemAmount" })
            {
                if (d.Rule.ContainsKey(opt))
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(opt, UisLook.Key, GUILayout.Width(KeyW));
                    // The value is read through d.Get and written back into d.Rule under the same
                    // name.
                    d.Rule[opt] = ParField(scope + "r" + opt, d.Get(opt), d.Rule, opt, false);
                    if (UisLook.TrashButton()) { d.Rule.Remove(opt); GUI.changed = true; }
                    GUILayout.EndHorizontal();
                    UisSkin.MarkHint(opt == "containerSize" ? Loc.T("datawin.hint_container_size", "Grid used to place the items, as columns,rows (e.g. 4,2). It does not change the chest's size. Leave it out to use the chest's own size (old Expand World Data before 1.74.2 then uses 4,2, so set it for big chests there).") : Loc.T("datawin.hint_item_amount", "How many of the listed items to put in (random pick by chance). Items with a fixed pos are always added."));
                }
                else if (GUILayout.Button("+ " + opt, UisLook.Btn, GUILayout.ExpandWidth(false)))
                { d.Rule[opt] = opt == "containerSize" ? "4,2" : "3"; GUI.changed = true; }
            }
            StepClose();
        }

        /// <summary>Group names to leave open in a value, as "&lt;name&gt;".</summary>
        List<string> GroupRefs()
        {
            // Only groups not flagged NotData are offered, each wrapped in angle brackets: a group
            // "bosses" becomes "<bosses>".
            return _dataIndex.Where(x => x.Group && !x.NotData).Select(x => "<" + x.Name + ">").ToList();
        }
    }
}
