/*
 * Provides the data-editing side of the script editor window: name lists for the pickers, the My
 * data footer with its two save paths, the popup for a new data entry, and the saved-keys view.
 * Each save path runs the same gate: a blocking note (severity 2 or more) stops it, then
 * EwpYaml.Check must return null before Rpc.Save sends the body. Items and PrefabCase fill static
 * caches that are reused once they are non-empty. Key edits wait in _keyEdits until confirmed. Key
 * sets, key deletes and data deletes are not done here; they only arm the shared confirm fields
 * (_confirmKind, _confirmKey, _confirmValue, _confirmDelete).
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
    /// <summary>
    /// The script editor window. A partial of UisWindow: more parts in UisWindow*.cs.
    /// </summary>
    internal sealed partial class UisWindow : MonoBehaviour
    {
        /// <summary>
        /// The Prefab columns on the right: the other scripts save names, and lists take one
        /// name. A list also takes a whole <group template: <bronze,copper>.
        /// </summary>
        List<string> PrefabsAndGroups(bool groupRefs)
        {
            var list = new List<string>();
            // Groups come first, then Prefabs(). A group named bronze appears as "<bronze>" when
            // groupRefs is true, and otherwise as "bronze" with GroupTag appended. Entries marked
            // NotData are skipped.
            list.AddRange(_dataIndex.Where(x => x.Group && !x.NotData).Select(x => groupRefs ? "<" + x.Name + ">" : x.Name + GroupTag));
            list.AddRange(Prefabs());
            return list;
        }

        /// <summary>The names inside a script-made group, if the Data box points at one: <bronze> gives 'iron, copper, tin'.</summary>
        string GroupExpansion(string v)
        {
            // Whitespace is trimmed before the angle brackets, so " <bronze> " and "bronze" look
            // up the same group, and the name match below ignores case.
            var name = (v ?? "").Trim().Trim('<', '>');
            var g = _dataIndex.FirstOrDefault(x => x.Group && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            // Returns an empty string when no group matches, so the caller can append the result
            // unconditionally.
            if (g == null) return "";
            // Each group entry contributes its "value" field as one name.
            var names = DataTools.FromMap(g.Map).Entries.Select(e => e.Get("value")).ToList();
            // At most 8 names are listed. With 11 names, the text shows the first 8 and then "(+3
            // more)". The leading two spaces in the return value set the text apart from whatever
            // it is appended to.
            var more = names.Count > 8 ? " " + Loc.F("datawin.group_more", "(+{0} more)", names.Count - 8) : "";
            return "  " + Loc.F("datawin.group_expansion", "Group '{0}' = {1}{2}.", g.Name, string.Join(", ", names.Take(8)), more);
        }

        /// <summary>The item names: every prefab with an ItemDrop plus the ObjectDB items, sorted. Kept once filled.</summary>
        static List<string> Items()
        {
            // The cache counts as filled only when it is non-empty. A result built before ObjectDB
            // or ZNetScene has anything is therefore rebuilt on the next call.
            if (s_items != null && s_items.Count > 0) return s_items;
            var dbItems = ObjectDB.instance != null
                ? ObjectDB.instance.m_items.Where(p => p != null).Select(p => p.name)
                : Enumerable.Empty<string>();
            // Without ZNetScene, only the ObjectDB names are used. With it, prefabs that have an
            // ItemDrop are joined to the ObjectDB names, and Distinct drops names found in both
            // before sorting.
            s_items = ZNetScene.instance == null
                ? dbItems.Distinct().OrderBy(n => n).ToList()
                : ZNetScene.instance.m_prefabs.Where(p => p != null && p.GetComponent<ItemDrop>() != null).Select(p => p.name).Concat(dbItems).Distinct().OrderBy(n => n).ToList();
            return s_items;
        }

        /// <summary>Every real game prefab name, keyed case-insensitively, value is the prefab's own case.</summary>
        static Dictionary<string, string> PrefabCase()
        {
            // The cache has the same non-empty rule as Items, so an empty map built before
            // ZNetScene exists is rebuilt on the next call.
            if (s_prefabCase != null && s_prefabCase.Count > 0) return s_prefabCase;
            s_prefabCase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (ZNetScene.instance != null)
                foreach (var p in ZNetScene.instance.m_prefabs)
                    if (p != null && !s_prefabCase.ContainsKey(p.name)) s_prefabCase[p.name] = p.name;
            return s_prefabCase;
        }

        /// <summary>The bar at the bottom of My data: New, then either in-place or file editing.</summary>
        void DrawDataFooter()
        {
            bool group = _leftMode == 2;
            // In group mode (_leftMode 2), New opens a group named my_group instead of a plain
            // entry named my_data.
            if (FootBtn(Loc.T("datawin.btn_new", "New"), UisLook.Btn, 64f, "New")) OpenNew(group ? DataTools.NewGroup("my_group") : new ScriptModel { Name = "my_data" });
            // Every button after New is greyed out while no entry is open.
            GUI.enabled = _edit != null;
            if (EditInPlace)
            {
                if (FootBtn(Loc.T("datawin.btn_copy_into_my_data", "Copy into my data"), UisLook.Btn, 64f, "Copy into my data"))
                {
                    // A copy no longer points at the original file, and its name gets a '_copy'
                    // suffix so the two entries don't share a name.
                    var lost = DataTools.NotCopied(_editRef.Map);
                    // Dropping _editRef detaches the copy from its source file. The "_copy" suffix
                    // and the dirty flag leave it waiting for a Save under its own name.
                    _editRef = null;
                    _edit.Name = _edit.Name + "_copy";
                    _editDirty = true;
                    RecheckEdit();
                    Status(lost.Count == 0
                        ? Loc.T("datawin.status_copied", "Copied under a new name (the same name in two files makes EWP use only one). Rename it if you like, then Save.")
                        : Loc.F("datawin.status_copied_without", "Copied, without {0} (not data settings, EWP ignores them). Rename it if you like, then Save.", string.Join(", ", lost.Select(x => "'" + x + "'"))));
                }
                GUI.enabled = _edit != null;
                if (AdminBtn(_editDirty ? Loc.T("datawin.btn_save_in_place_dirty", "Save in place *") : Loc.T("datawin.btn_save_in_place", "Save in place"), UisLook.BtnGold, 150f, _editDirty ? "Save in place *" : "Save in place"))
                {
                    SaveDataInPlace();
                }
            }
            else
            {
                // Delete is enabled only for an open entry whose source is marked Mine.
                GUI.enabled = _edit != null && _editRef != null && _editRef.Mine;
                if (AdminBtn(Loc.T("datawin.btn_delete", "Delete"), UisLook.Btn, 64f, "Delete"))
                {
                    // Nothing is deleted here: the button only arms the confirm state with kind
                    // "data", and _confirmRect is reset to default.
                    _confirmKind = "data";
                    _confirmDelete = true;
                    _confirmRect = default;
                }
                GUI.enabled = _edit != null;
                if (AdminBtn(_editDirty ? Loc.T("datawin.btn_save_dirty", "Save *") : Loc.T("datawin.btn_save", "Save"), UisLook.BtnGold, 90f, _editDirty ? "Save *" : "Save")) SaveEdit();
            }
            // Restores the enabled state so GUI drawn after the footer is not greyed out.
            GUI.enabled = true;
        }

        /// <summary>
        /// Writes the entry back into the yaml file it came from, through the server: the
        /// old lines of the entry are replaced by the new ones.
        /// </summary>
        void SaveDataInPlace()
        {
            // RecheckEdit refreshes _editNotes first, so the blocking-note check below judges the
            // current edit.
            RecheckEdit();
            var bad = _editNotes.FirstOrDefault(n => n.Severity >= 2);
            if (bad != null) { Status(Loc.F("datawin.status_not_saved_note", "Not saved: {0} {1}", bad.What, bad.Fix), true); return; }
            // _editBefore holds the entry's old lines. Without them the server has nothing to
            // replace.
            if (_editBefore == null) { Status(Loc.T("datawin.status_lines_not_found", "Not saved: that entry's lines were not found in the file. Press 'Read files again'."), true); return; }
            // Settings the editor cannot rebuild would be lost when the old lines are overwritten,
            // so the in-place save refuses instead of dropping them.
            var kept = DataTools.NotCopied(_editRef.Map);
            if (kept.Count > 0) { Status(Loc.F("datawin.status_cant_keep", "Not saved in place: the editor can't keep {0}. Use right-click > Apply fix on Check scripts to edit it as text.", string.Join(", ", kept.Select(x => "'" + x + "'"))), true); return; }
            // Comments around the entry's old lines are carried over into the new body.
            var body = KeepOuterComments(_editBefore, DataTools.BuildBody(_edit));
            var err = EwpYaml.Check(body, true);
            if (err != null) { Status(Loc.F("datawin.status_not_saved_check", "Not saved. {0}", err), true); return; }
            Status(Loc.F("datawin.status_saving_in_place", "Saving '{0}' in place in {1}...", _edit.Name, _editRef.File));
            // The in-place call passes false with an empty id, plus the file and the old lines to
            // replace. SaveEdit instead passes true with the entry id and no old lines.
            Rpc.Save(false, "", body, _editRef.File, _editBefore);
            BeginPending(Loc.F("datawin.pending_updating", "Updating {0} on the server...", Path.GetFileName(_editRef.File)));
            // The old-lines text becomes the new body, with CRs removed and trailing newlines
            // trimmed, so a second in-place save replaces these lines. For example, "a\r\nb\r\n"
            // becomes "a\nb". This is set right after sending, without waiting for the server.
            _editBefore = body.Replace("\r", "").TrimEnd('\n');
            _editDirty = false;
            Rpc.RequestCheck();
        }

        /// <summary>
        /// Saves the open entry into the My data file. SaveTarget returns null for a file name it
        /// rejects, and BuildFor builds the body for the chosen file.
        /// </summary>
        void SaveEdit()
        {
            RecheckEdit();
            var bad = _editNotes.FirstOrDefault(n => n.Severity >= 2);
            if (bad != null) { Status(Loc.F("datawin.status_not_saved_note", "Not saved: {0} {1}", bad.What, bad.Fix), true); return; }
            var file = SaveTarget(true, _edit.Id);
            if (file == null) { Status(Loc.T("datawin.status_bad_file_name", "Not saved: the new file name may only use letters, numbers, - and _."), true); return; }
            var body = BuildFor(true, _edit, file);
            var err = EwpYaml.Check(body, true);
            if (err != null) { Status(Loc.F("datawin.status_not_saved_check", "Not saved. {0}", err), true); return; }
            Status(Loc.F("datawin.status_saving_into", "Saving '{0}' into {1}...", _edit.Name, MyDataFile));
            Rpc.Save(true, _edit.Id, body, file, "");
            Rpc.RequestCheck();
            _editDirty = false;
            // The name is added locally so pickers can offer it at once. The Contains check keeps
            // the list free of duplicates.
            if (!Rpc.DataNames.Contains(_edit.Name)) Rpc.DataNames.Add(_edit.Name);
        }

        /// <summary>
        /// Opens the new-data popup. A missing model gets a name with a random suffix from 100 to
        /// 998, since the int overload of Random.Range excludes its maximum. forPrefab is stored in
        /// _dataFor, keyed by the model object, for the template filter in DrawData. A new entry
        /// starts with an int level of 2 in expert mode, or when the prefab's keys include level.
        /// onSaved later receives the trimmed name.
        /// </summary>
        void OpenDataEditor(ScriptModel existing, Action<string> onSaved, string forPrefab = null)
        {
            _data = existing ?? new ScriptModel { Name = "my_data_" + UnityEngine.Random.Range(100, 999) };
            if (!string.IsNullOrEmpty(forPrefab)) _dataFor[_data] = forPrefab.Trim();
            if (existing == null && (_expert || DataTools.KeysFor(forPrefab ?? "").Any(c => c.Key == "level")))
                _data.Entries.Add(DataTools.V("int", "level", "2"));
            _dataTarget = onSaved;
            _dataRect = default;
            SearchDropdown.CloseAll();
        }

        void DrawData(int id)
        {
            UisScroll.Pick("data");
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("datawin.popup_title", "New data entry"), UisSkin.Title);
            GUILayout.FlexibleSpace();
            // The close button clears _data, and the return just below stops drawing the rest of
            // the popup in the same frame.
            if (GUILayout.Button("×", UisLook.Close, GUILayout.Width(S(24f)))) _data = null;
            GUILayout.EndHorizontal();
            if (_data == null) return;

            GUILayout.BeginHorizontal();
            foreach (var t in DataTools.DataTemplates)
            {
                // Outside expert mode, only the templates that fit the entry's prefab are offered.
                if (!_expert && _dataFor.TryGetValue(_data, out var forPrefab) && !TemplateFits(t.Value(), forPrefab)) continue;
                if (GUILayout.Button((string)t.Key, UisLook.Btn))
                {
                    // A template replaces the entry, but keeps its id and its prefab.
                    var keepId = _data.Id;
                    var prefab = _dataFor.TryGetValue(_data, out var p) ? p : null;
                    // t.Value() is called again to get a fresh model. Copying the old id onto it
                    // means a save passes the same id to Rpc.Save.
                    _data = t.Value();
                    _data.Id = keepId;
                    // _dataFor is keyed by the model object, so the new model needs its own entry,
                    // or the prefab filter would stop applying to it.
                    if (prefab != null) _dataFor[_data] = prefab;
                }
            }
            GUILayout.EndHorizontal();

            _scrollData = UisScroll.Begin("data/body", _scrollData, GUILayout.Height(_dataRect.height - 150f));
            DrawDataBody(_data, "pop");
            // Entries that are Mine and share this entry's id are excluded, so the entry is not
            // checked against its own saved copy.
            var pop = DataTools.Validate(_data, _dataIndex.Where(x => !x.Mine || x.Id != _data.Id), null);
            foreach (var n in pop) DrawNote(n, false);
            GUILayout.Label(Loc.T("datawin.preview", "Preview"), UisLook.Sub);
            GUILayout.TextArea(DataTools.BuildBody(_data).TrimEnd(), UisLook.CodeBox);
            UisScroll.End("data/body");

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(Loc.T("datawin.btn_cancel", "Cancel"), UisLook.Btn)) _data = null;
            if (GUILayout.Button(Loc.T("datawin.btn_save_data_entry", "Save data entry"), UisLook.BtnGold))
            {
                // A blocking note takes precedence over the YAML check. The save goes ahead only
                // when err stays null.
                var bad = pop.FirstOrDefault(n => n.Severity >= 2);
                var body = BuildFor(true, _data, "");
                var err = bad != null ? bad.What + " " + bad.Fix : EwpYaml.Check(body, true);
                if (err != null) Status(Loc.F("datawin.status_entry_not_saved", "Data entry not saved. {0}", err), true);
                else
                {
                    Status(Loc.F("datawin.status_saving_entry", "Saving data entry '{0}'...", _data.Name));
                    // An empty file name and empty old lines are passed here, unlike SaveEdit,
                    // which passes the file chosen by SaveTarget.
                    Rpc.Save(true, _data.Id, body, "", "");
                    // The callback and the local name list both receive the trimmed name, which
                    // may differ from the stored one by surrounding spaces.
                    _dataTarget?.Invoke(_data.Name.Trim());
                    if (!Rpc.DataNames.Contains(_data.Name.Trim())) Rpc.DataNames.Add(_data.Name.Trim());
                    _data = null;
                }
            }
            GUILayout.EndHorizontal();
            // PopupGrip can resize _dataRect by ref. The drag strip covers the top 30 scaled
            // pixels and any width.
            PopupGrip(ref _dataRect);
            GUI.DragWindow(new Rect(0, 0, 10000, S(30f)));
        }

        void DrawLeftKeys()
        {
            GUILayout.Label(Loc.T("datawin.keys_title", "EWP saved keys"), UisLook.Sub);
            if (GUILayout.Button(Loc.T("datawin.btn_refresh_from_server", "Refresh from the server"), UisLook.Nav)) Rpc.RequestKeys();
            // Players are counted by distinct Player strings, so world keys with an empty Player
            // count as one player as well.
            GUILayout.Label(Loc.F("datawin.keys_count", "{0} keys, {1} players.", Rpc.Keys.Count, Rpc.Keys.Select(k => k.Player).Distinct().Count()), UisLook.Sub);
            GUILayout.Label(Loc.T("datawin.group_by", "Group by"), UisLook.Sub);
            if (GUILayout.Button(Loc.T("datawin.by_player", "player"), _keysGroupBy == 0 ? UisLook.NavSel : UisLook.Nav)) _keysGroupBy = 0;
            if (GUILayout.Button(Loc.T("datawin.by_key", "key"), _keysGroupBy == 1 ? UisLook.NavSel : UisLook.Nav)) _keysGroupBy = 1;
            GUILayout.Label(Loc.T("datawin.sort_by", "Sort by"), UisLook.Sub);
            if (GUILayout.Button(Loc.T("datawin.by_key_name", "key name"), !_keysSortValue ? UisLook.NavSel : UisLook.Nav)) _keysSortValue = false;
            if (GUILayout.Button(Loc.T("datawin.by_value", "value"), _keysSortValue ? UisLook.NavSel : UisLook.Nav)) _keysSortValue = true;
        }

        void DrawRightKeys()
        {
            GUILayout.Label(Loc.T("datawin.keys_help", "Keys your scripts saved (with <save_...>, <save++_...>). Scripts can check them with keys / bannedKeys, or read them with <key_...>. Most are per player: 'playerId/key'. EWP keeps them in memory and writes ewp_data.yaml itself every few seconds."), UisLook.HintLine);
            GUILayout.Label(Rpc.KeysEditable
                ? Loc.F("datawin.keys_source", "Source: {0}. Changes go through EWP's own SetValue, like a script would (key scripts fire).", Rpc.KeysSource)
                : Loc.T("datawin.keys_view_only", "View only: this EWP version has no safe way to change keys, and editing the file would be overwritten from EWP's memory."), UisLook.HintLine);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("datawin.search", "search"), UisLook.Key, GUILayout.Width(KeyW));
            // A null filter becomes an empty string, so the Length check in the query below cannot
            // fail.
            _keysFilter = GUILayout.TextField(_keysFilter ?? "", UisLook.Input);
            GUILayout.EndHorizontal();
            // The filter searches key, value and player name joined with spaces, ignoring case, so
            // a search can also match across the boundary between two of them.
            var keys = Rpc.Keys.Where(k => _keysFilter.Length == 0 || (k.Key + " " + k.Value + " " + k.PlayerName).IndexOf(_keysFilter, StringComparison.OrdinalIgnoreCase) >= 0);
            keys = _keysSortValue
                ? keys.OrderBy(k => k.Value)
                : keys.OrderBy(k => k.Short);
            var keyList = keys.ToList();
            if (keyList.Count == 0) GUILayout.Label(Rpc.Keys.Count == 0 ? Loc.T("datawin.no_saved_keys", "No saved keys (or not read yet: press Refresh).") : Loc.T("datawin.no_match", "Nothing matches the search."), UisLook.Sub);
            // Sorting happens before grouping. GroupBy keeps the order in which groups first
            // appear, so both the groups and the rows within each group follow the chosen sort.
            // Keys with an empty Player are grouped under "(world)".
            foreach (var g in keyList.GroupBy(k => _keysGroupBy == 0 ? (k.Player.Length == 0 ? Loc.T("datawin.world", "(world)") : k.Player) : k.Short))
            {
                var first = g.First();
                // With a player name, the title shows the name followed by the id in a muted
                // colour. Without a name, it shows only the id or "(world)".
                var title = _keysGroupBy == 0
                    ? (first.PlayerName.Length > 0 ? first.PlayerName + "  <color=#c4b8a2>" + g.Key + "</color>" : g.Key)
                    : g.Key;
                GUILayout.BeginVertical(UisLook.Card);
                GUILayout.Label(title, UisLook.CardKey);
                if (_keysGroupBy == 1) KeyUse(g.Key, false);
                foreach (var k in g)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(_keysGroupBy == 0 ? k.Short : (k.PlayerName.Length > 0 ? k.PlayerName : (k.Player.Length > 0 ? k.Player : Loc.T("datawin.world", "(world)"))), UisLook.Key, GUILayout.Width(S(220f)));
                    // A pending edit is shown instead of the server value until it is set or
                    // reverted.
                    var cur = _keyEdits.TryGetValue(k.Key, out var ce) ? ce : k.Value;
                    GUI.enabled = Rpc.KeysEditable;
                    var now = GUILayout.TextField(cur, UisLook.Input);
                    // Typing the server value back removes the pending edit, which also hides the
                    // Set button.
                    if (now != k.Value) _keyEdits[k.Key] = now; else _keyEdits.Remove(k.Key);
                    // Set does not write the value: it arms the confirm state with kind "keyset",
                    // the key and the typed value.
                    if (_keyEdits.ContainsKey(k.Key) && GUILayout.Button(Loc.T("datawin.btn_set", "Set"), UisLook.BtnGold, WFit(Loc.T("datawin.btn_set", "Set"), UisLook.BtnGold, 50f)))
                    {
                        _confirmKind = "keyset";
                        _confirmKey = k.Key;
                        _confirmValue = now;
                        _confirmDelete = true;
                        _confirmRect = default;
                    }
                    // The trash button also checks KeysEditable itself. It arms a "keydel"
                    // confirmation with an empty value.
                    if (UisLook.TrashButton() && Rpc.KeysEditable) { _confirmKind = "keydel"; _confirmKey = k.Key; _confirmValue = ""; _confirmDelete = true; _confirmRect = default; }
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                }
                if (_keysGroupBy == 0)
                    foreach (var used in g.Select(x => x.Short).Distinct().Take(6)) KeyUse(used, true);
                GUILayout.EndVertical();
            }
        }
    }
}
