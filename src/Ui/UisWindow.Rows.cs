using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;
using UIScriptingForEWP.Skin;
using UnityEngine;

namespace UIScriptingForEWP.Ui
{
    /// <summary>
    /// The editor window.  It is split into partial-class parts that all draw
    /// into the same window.
    /// </summary>
    internal sealed partial class UisWindow : MonoBehaviour
    {
        /// What Save to can do next to the file it points at.
        private static string SaveToHint(string home)
        {
            return home == null ? Loc.T("window.tip_save_to_new", "A new one is ADDED at the end of the chosen file; nothing else in that file changes. The whole file is checked with EWP's parser first.") : Loc.F("window.tip_save_to_existing", "This one lives in {0}. Saving replaces only its own block there; pick another file to move it.", home);
        }
        /// A file name for the dropdown: never a folder in the outside world.  The
        /// item that search-creates a file gets its pretty name.
        private static string SaveFileDisplay(string v)
        {
            // Everything up to the last '/' is cut, so a path shows as its file name only.
            return v == NewFileItem ? Loc.T("window.new_file_item", NewFileItem) : v.Substring(v.LastIndexOf('/') + 1);
        }
        /// Where Save puts this block: the typed new file name, the dropdown choice,
        /// or '' for the file the block already lives in.  New files are world
        /// paths (expand_world/expand_prefabs_name.yaml or expand_data_name.yaml);
        /// null means the typed name is not a valid file name, so Save refuses
        /// instead of writing somewhere odd.
        private string SaveTarget(bool data, string id)
        {
            int i = data ? 1 : 0;
            // The typed name and the dropdown choice only count for the script they were set for.
            // For any other script, '' sends the block back to its own file, so a choice never
            // carries over to the next script opened.
            if (_saveFor[i] != id) return "";
            if (_newMode[i])
            {
                string name = (_newName[i] ?? "").Trim();
                // Only letters, digits, '_' and '-' pass, 1 to 48 of them, so no slash, dot or
                // space can steer the path out of expand_world. For example "boss_spawns" gives
                // expand_world/expand_prefabs_boss_spawns.yaml.
                if (!Regex.IsMatch(name, "^[A-Za-z0-9_-]{1,48}$")) return null;
                return "expand_world/" + (data ? "expand_data_" : "expand_prefabs_") + name + ".yaml";
            }
            string home = id != null && Net.Rpc.BlockFile.TryGetValue(id, out var of) ? of : null;
            // Choosing the file the block already lives in counts the same as choosing nothing.
            // Both give '', which means replace in place rather than add a second copy.
            if (_saveTo[i] == null || _saveTo[i] == home) return "";
            return _saveTo[i];
        }
        private static GUIStyle Pad(int l, int r, int t, int b)
        {
            return new GUIStyle(GUIStyle.none) { padding = UisScale.R(l, r, t, b) };
        }
        private static string AdvancedDivider { get { return Loc.T("window.advanced_divider", "---- Advanced ----"); } }
        /// Note texts that already start with their own lead get no label.
        private static IEnumerable<string> PlainLeads
        {
            get { return Analyzer.PlainLeads.Concat(new[] { "Heavy on the server:", "A bit heavy:", "Small cost:", "Good to know:", "Won't fire yet:" }); }
        }
        private static string NoteLabel(Note n, bool bold = false)
        {
            // Notes whose text already opens with one of these leads show no label, so the lead is
            // never said twice.
            if (PlainLeads.Any(l => n.What.StartsWith(l))) return "";
            string word = n.Severity >= 2 ? Loc.T("window.label_problem", "Problem") : n.Severity == Sev.Warn ? Loc.T("window.label_check", "Check") : Loc.T("window.label_tip", "Tip");
            return bold ? "<b>" + word + ":</b> " : word + ": ";
        }
        /// When a script with this trigger runs, in plain words.
        private static string FastText(ScriptModel m, TriggerChoice t)
        {
            string prefab = m.Get("prefab");
            string what = string.IsNullOrEmpty(prefab) || prefab == "*" ? Loc.T("window.fast_anything", "anything") : Loc.F("window.fast_a_prefab", "a {0}", prefab);
            string param = (m.Get("@param") ?? "").Trim();
            // Only the first word of the value names the period. An empty value reads as "day".
            string first = param.Split(' ')[0];
            string creature = PrefabKind.Of(prefab) == ObjKind.Creature ? " " + Loc.T("window.fast_creature_never", "A creature never sends it: use Destroy (it dies) instead.") : "";
            string every = first.Length > 0 ? first : "day";
            switch (t.Id)
            {
                case "create": return Loc.F("window.fast_create", "this only runs on Create ({0} appears).", what);
                case "destroy": return Loc.F("window.fast_destroy", "this only runs on Destroy ({0} dies or is removed).", what);
                case "hit": return Loc.F("window.fast_hit", "this only runs on State: damage ({0} is hit; only building pieces, trees and rocks send it).", what) + creature;
                case "repair": return Loc.F("window.fast_repair", "this only runs on State: repair ({0} building piece is repaired to full health).", what) + creature;
                case "pdeath": return Loc.T("window.fast_pdeath", "this only runs on State: death (a player dies).");
                case "pjoin": return Loc.T("window.fast_pjoin", "this only runs on State: join (a player first spawns after connecting).");
                case "pleave": return Loc.T("window.fast_pleave", "this only runs on State: leave (a player disconnects).");
                case "prespawn": return Loc.T("window.fast_prespawn", "this only runs on State: respawn (a player respawns).");
                case "picked": return Loc.F("window.fast_picked", "this only runs on State: picked ({0} is picked; pickables only).", what);
                case "tamed": return Loc.F("window.fast_tamed", "this only runs on State: saddle ({0} gets a saddle).", what);
                case "state": return Loc.F("window.fast_state", "this only runs on {0}.", PrefabKind.StateText("state", param));
                case "say": return Loc.F("window.fast_say", "this only runs on Say (a player says {0} in chat).", param.Length > 0 ? "'" + param + "'" : Loc.T("window.fast_the_chat_command", "the chat command"));
                case "change": return Loc.F("window.fast_change", "this only runs on Change (that saved value on {0} changes).", what);
                case "poke": return Loc.F("window.fast_poke", "this only runs on Poke (another script pokes {0}).", what);
                case "globalkey": return Loc.T("window.fast_globalkey", "this only runs on GlobalKey (a world key is set, like a boss kill).");
                case "key": return Loc.T("window.fast_key", "this only runs on Key (one of your saved keys changes).");
                case "event": return Loc.T("window.fast_event", "this only runs on Event (a raid starts).");
                case "time": return Loc.F("window.fast_time", "this runs on Time: {0} (once every in-game {0}).", every);
                case "realtime": return Loc.F("window.fast_realtime", "this runs on RealTime: {0} (once every real {0}).", every);
                case "clientstate": return Loc.F("window.fast_clientstate", "this only runs on {0} on {1} the server owns.", PrefabKind.StateText("clientstate", param), what);
                case "config": return Loc.T("window.fast_config", "this only runs on Config (one of your EWP settings changes).");
                default: return Loc.T("window.fast_default", "this only runs when that happens.");
            }
        }
        /// The built yaml without its own data marker lines, or a note while the
        /// guide still waits for the basics.
        private string PreviewText()
        {
            if (GuideWaiting(_model)) return Loc.T("window.guide_preview_waiting", "Nothing to save yet: pick the object and when the script runs.");
            // The marker lines are dropped from the preview only, and the built yaml keeps them.
            return string.Join("\n", (_builtYaml ?? "").Split('\n').Where(l => !l.StartsWith(YamlWriter.DataTag))).TrimEnd();
        }
        private static bool CardStart(string title, string hint, Action<int> move)
        {
            GUILayout.BeginVertical(UisLook.Card);
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, UisLook.CardKey, GUILayout.ExpandWidth(false));
            if (!string.IsNullOrEmpty(hint)) { GUILayout.Space(S(8)); GUILayout.Label(hint, UisLook.Sub, GUILayout.ExpandWidth(false)); }
            GUILayout.FlexibleSpace();
            if (move != null)
            {
                if (GUILayout.Button("▲", UisLook.Icon, GUILayout.Width(S(18)))) move(-1);
                if (GUILayout.Button("▼", UisLook.Icon, GUILayout.Width(S(18)))) move(1);
            }
            else GUILayout.Label(Loc.T("window.order_fixed_by_ewp", "order fixed by EWP"), UisLook.Sub, GUILayout.ExpandWidth(false));
            // The trash is drawn last, so it stays on the far right after the move buttons or the
            // fixed-order note.
            bool delete = UisLook.TrashButton();
            GUILayout.EndHorizontal();
            return delete;
        }
        /// The shape of a row on the page: a muted fixed-width key label at the
        /// left and the value editing beside it.
        private static void RowStart(string label)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, UisLook.Key, GUILayout.Width(KeyW));
            GUILayout.BeginVertical();
        }
        private static void RowEnd(string hint, string tip)
        {
            // The hint and the tip go to the help panel together.
            GUILayout.EndVertical();
            GUILayout.Space(S(30));
            GUILayout.EndHorizontal();
            // With no tip only the hint is shown, so there is no trailing empty line.
            if (!string.IsNullOrEmpty(tip) || !string.IsNullOrEmpty(hint)) UisSkin.MarkHint(string.IsNullOrEmpty(tip) ? hint : hint + "\n" + tip);
        }
        private static string TextRow(string label, string value, string hint, string tip)
        { RowStart(label); value = GUILayout.TextField(value ?? "", UisLook.Input); RowEnd(hint, tip); return value; }
        private static bool BoolRow(string label, bool on, string hint)
        { RowStart(label); on = UisKit.Pill(on); RowEnd(hint, ""); return on; }
        /// One script row: a field's current value, editable, with its hint and tip
        /// under it and a trash on the right.  Returns true when the trash was hit.
        private bool FieldRow(FieldDef f, Dictionary<string, string> store, bool removable, string scope = "rule")
        {
            if (f == null) return false;
            string v = store.TryGetValue(f.Key, out var cur) ? cur ?? "" : "";
            string before = v;
            // Each row has its own dropdown state: keyed by the script, the
            // section and the EWP key, so one open picker never leaks into
            // another row and switching scripts never shows the last one.
            string sk = scope + "." + f.Key;
            GUILayout.BeginHorizontal();
            GUILayout.Label(f.Key, UisLook.Key, GUILayout.Width(KeyW));
            switch (f.Kind)
            {
                case FieldKind.Bool:
                    GUILayout.BeginVertical();
                    v = SearchDropdown.Draw(sk, v, BoolItems, null, false);
                    GUILayout.EndVertical();
                    break;
                case FieldKind.Prefab:
                    GUILayout.BeginVertical();
                    v = SearchDropdown.Draw(sk, v, PrefabsAndGroups(false), null, true);
                    // Picking a group adds GroupTag to the item text. It is stripped here and
                    // GUI.changed is raised, so only the bare group name is ever stored.
                    if (v.EndsWith(GroupTag)) { v = v.Substring(0, v.Length - GroupTag.Length); GUI.changed = true; }
                    GUILayout.EndVertical();
                    ParDropdownField(sk, v, store, f.Key);
                    break;
                case FieldKind.Lines:
                    // One normal text field, Enter adds a line.  Up to a dozen lines the
                    // box grows with what is in it, only past that it keeps a box with
                    // its own scroll.
                    GUIStyle box = UisLook.InputMulti;
                    // At least two rows are kept, so an empty or one-line value still shows a box
                    // two lines high. Seven lines grow the box to 7 * lineHeight + pad, and past
                    // 12 it stays at 12 lines and scrolls.
                    int rows = Mathf.Max(2, (v ?? "").Split('\n').Length);
                    float lh = box.lineHeight, pad = box.padding.vertical + S(4);
                    float want = rows * lh + pad;
                    if (rows <= 12)
                    {
                        v = ParField(sk, v, store, f.Key, true, GUILayout.Height(want));
                    }
                    else
                    {
                        // The scroll position is kept per row key, because IMGUI keeps none of its
                        // own from one frame to the next.
                        if (!_lineScroll.TryGetValue(sk, out var ls)) ls = Vector2.zero;
                        ls = GUILayout.BeginScrollView(ls, false, true, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(12 * lh + pad));
                        v = ParField(sk, v, store, f.Key, true, GUILayout.Height(want));
                        GUILayout.EndScrollView();
                        _lineScroll[sk] = ls;
                    }
                    break;
                case FieldKind.Choice:
                    GUILayout.BeginVertical();
                    v = SearchDropdown.Draw(sk, v, f.Options, null, true);
                    GUILayout.EndVertical();
                    break;
                case FieldKind.DataRef:
                    // The saved data presets that fit the object this row belongs
                    // to; expert lists all of them.
                    GUILayout.BeginVertical();
                    var names = new List<string> { NewDataItem };
                    // The block's own prefab is used only when this store is an entry and not the
                    // rule itself. A rule row, or an entry with no prefab, falls back to the
                    // script's object.
                    string target = store.TryGetValue("prefab", out var bp) && !ReferenceEquals(store, _model?.Rule) ? bp : _model?.Get("prefab");
                    // In normal mode the current value stays in the list even when it no longer
                    // fits the object, so the picker still shows what is saved.
                    names.AddRange(_expert ? Net.Rpc.DataNames : Net.Rpc.DataNames.Where(n => n == v || DataFits(n, target)));
                    if (Net.Rpc.DataNames.Count == 0) SearchDropdown.NextHeader = Loc.T("window.no_saved_data", "No saved data yet");
                    string picked = SearchDropdown.Draw(sk, v, names, x => x == NewDataItem ? Loc.T("window.new_data_item", NewDataItem) : x, true);
                    if (picked == NewDataItem)
                    {
                        // The new preset name is written straight into the store from the
                        // callback, since the editor closes later, long after this row has been
                        // drawn.
                        OpenDataEditor(null, name => { store[f.Key] = name; _dirty = true; Recheck(); }, target);
                    }
                    else v = picked;
                    // A preset of your own can be opened for editing from here.
                    var mine = _myData.FirstOrDefault(d => d.Model != null && d.Model.Name == v);
                    if (mine != null && GUILayout.Button(Loc.T("window.btn_edit_data_preset", "Edit this data preset"), UisLook.BtnSmall, GUILayout.ExpandWidth(false)))
                        OpenDataEditor(mine.Model.Clone(), name => { store[f.Key] = name; _dirty = true; Recheck(); }, null);
                    GUILayout.EndVertical();
                    break;
                case FieldKind.Biomes:
                    // Chips: click a biome to toggle it (the same comma list stored
                    // the same way), and a 'type a mod biome' switch opens the text
                    // for names this game does not ship.
                    GUILayout.BeginVertical();
                    // Blank items are dropped, so "Meadows, ,Swamp" or an empty value never makes
                    // an empty chip. Matching ignores case, so "meadows" lights up the Meadows
                    // chip and a click removes every case variant of it.
                    var chosen = v.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                    GUILayout.BeginHorizontal();
                    int col = 0;
                    bool chip = false;
                    foreach (string b in EwpSchema.Biomes)
                    {
                        bool on = chosen.Contains(b, StringComparer.OrdinalIgnoreCase);
                        if (GUILayout.Button(b, on ? UisSkin.NavSel : UisSkin.NavItem, GUILayout.Height(S(22)))) { chip = true; if (on) chosen.RemoveAll(s => s.Equals(b, StringComparison.OrdinalIgnoreCase)); else chosen.Add(b); }
                        // The chips wrap to a new line after every fifth biome.
                        if (++col % 5 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                    }
                    GUILayout.EndHorizontal();
                    // The text keeps what was typed, separators included, until a chip is clicked.
                    if (_biomeText.Contains(sk))
                    {
                        v = GUILayout.TextField(chip ? string.Join(", ", chosen) : v, UisLook.Input);
                    }
                    else
                    {
                        // Without the text switch the value is rebuilt from the chips on every
                        // frame. A typed mod biome only survives once the switch is on for this
                        // row.
                        v = string.Join(", ", chosen);
                        if (GUILayout.Button(Loc.T("window.link_type_mod_biome", "type a mod biome"), UisLook.Link, GUILayout.ExpandWidth(false))) _biomeText.Add(sk);
                    }
                    GUILayout.EndVertical();
                    break;
                default:
                    v = ParField(sk, v, store, f.Key, false);
                    break;
            }
            GUILayout.Space(S(6));
            bool del = false;
            if (removable) del = UisLook.TrashButton(); else GUILayout.Space(S(24));
            GUILayout.EndHorizontal();
            // The help always names EWP's own key, the word the built file uses.
            string act = f.Label + (string.IsNullOrEmpty(f.Hint) ? "" : ": " + f.Hint) + (string.IsNullOrEmpty(f.Tip) ? "" : "\n" + f.Tip)
                + (f.Kind == FieldKind.Prefab ? GroupExpansion(v) : "")
                + "\n" + Loc.F("window.tip_field_ewp_key", "(EWP key: {0})", f.Key);
            // The hint is marked both before and after HintLine, so the row and the tinted line
            // under it show the same help.
            UisSkin.MarkHint(act);
            HintLine(f.Label);
            UisSkin.MarkHint(act);
            // Fields other than switches, biomes and data presets get their extra
            // line right below the row.
            if (f.Kind != FieldKind.Bool && f.Kind != FieldKind.Biomes && f.Kind != FieldKind.DataRef)
            {
                // This gets the value from before this frame's edit, not the new one.
                ParUnderField(sk, before, f.Key);
            }
            // A deleted row is never written back, so the trash can drop the key without it coming
            // back at once. An unchanged value leaves the store and GUI.changed alone.
            if (!del && (!store.TryGetValue(f.Key, out var prev) || prev != v)) { store[f.Key] = v; GUI.changed = true; }
            return del;
        }
        private static float KeyW { get { return S(120); } }
        /// A tinted second line under a row, indented past the key column.
        private static void HintLine(string hint)
        {
            if (string.IsNullOrEmpty(hint)) return;
            GUILayout.BeginHorizontal();
            GUILayout.Space(KeyW + 10f);
            GUILayout.Label(hint, UisLook.HintLine);
            GUILayout.EndHorizontal();
        }
        private static List<string> Prefabs()
        {
            // The list is only cached once it holds more than the groups, meaning the scene's
            // prefabs were found. Until ZNetScene exists it is rebuilt on every call, so prefabs
            // still appear after the world loads.
            if (s_prefabs != null && s_prefabs.Count > EwpSchema.PrefabGroups.Length) return s_prefabs;
            var list = new List<string>(EwpSchema.PrefabGroups);
            // Null prefabs are skipped and names are de-duplicated and sorted without case, after
            // the groups, which always come first.
            if (ZNetScene.instance != null) list.AddRange(ZNetScene.instance.m_prefabs.Where(p => p != null).Select(p => p.name).Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            s_prefabs = list;
            return list;
        }
        // ------------------------------------------------------------------ save

        /// Problems found here, checked when Save is pressed: a missing object,
        /// trigger value, spawn, poke target, RPC name or nearby object, a word
        /// where a number belongs, a bad chance or a bad log file name.  Null
        /// when fine.
        private string LocalProblems()
        {
            ScriptModel m = _model;
            if (!m.IsGlobal && m.Get("prefab").Trim().Length == 0) return Loc.T("window.problem_no_prefab", "Pick which object the script watches (the 'Object' row).");
            TriggerChoice t = EwpSchema.Trigger(m.Get("@choice"));
            // The poke and event triggers may leave their value blank.
            if (t.ParamLabel != null && t.FixedParam == null && m.Get("@param").Trim().Length == 0 && t.Id != "poke" && t.Id != "event")
                return Loc.F("window.problem_no_param", "Fill in '{0}' under the trigger.", t.ParamLabel);
            foreach (ScriptEntry x in m.Entries)
            {
                if ((x.Kind == "spawn" || x.Kind == "swap") && x.Get("prefab").Trim().Length == 0) return Loc.F("window.problem_no_spawn", "{0}: pick what to spawn.", EwpSchema.EntryTitle(x.Kind));
                // A poke needs something to poke: objects, a target id, itself or
                // the connected objects.
                if (x.Kind == "poke" && x.Get("prefab").Trim().Length == 0 && x.Get("target").Trim().Length == 0 && x.Get("self") != "true" && x.Get("connected") != "true") return Loc.T("window.problem_no_poke_target", "Poke: pick the objects to poke, or a target id.");
                if ((x.Kind == "objectRpc" || x.Kind == "clientRpc") && x.Get("name").Trim().Length == 0) return Loc.T("window.problem_no_rpc_name", "RPC: fill in the RPC name.");
                if ((x.Kind == "objects" || x.Kind == "bannedObjects") && x.Get("prefab").Trim().Length == 0) return Loc.T("window.problem_no_nearby_object", "Nearby object: pick which object.");
                foreach (var kv in x.V)
                    if (IsNumber(x.Kind, kv.Key) && kv.Value.Trim().Length > 0 && !Num(kv.Value) && !kv.Value.Contains("<"))
                        return Loc.F("window.problem_entry_not_number", "{0}: '{1}' must be a number (now '{2}').", EwpSchema.EntryTitle(x.Kind), EwpSchema.EntryField(x.Kind, kv.Key)?.Label, kv.Value);
            }
            foreach (var kv in m.Rule)
            {
                FieldDef f = EwpSchema.RuleField(kv.Key);
                if (f != null && f.Kind == FieldKind.Number && kv.Value.Trim().Length > 0 && !Num(kv.Value) && !kv.Value.Contains("<")) return Loc.F("window.problem_not_number", "'{0}' must be a number (now '{1}').", f.Label, kv.Value);
            }
            // The range only applies when the chance is a number: 0.5 passes, while 0 and 1.5
            // fail. A chance that is not a number has already been reported by the loop above.
            if (m.Rule.TryGetValue("chance", out var ch) && Num(ch) && (F(ch) <= 0 || F(ch) > 1)) return Loc.T("window.problem_chance_range", "Chance must be above 0 and at most 1 (0.5 = half the time).");
            // Comma-separated names are allowed, each 1 to 64 lower-case letters, digits, '_' or
            // '-', with no spaces: "a,b-2" passes and "A b" fails.
            if (m.Rule.TryGetValue("logFile", out var lf) && lf.Trim().Length > 0 && !Regex.IsMatch(lf.Trim(), @"^[a-z0-9_-]{1,64}(,[a-z0-9_-]{1,64})*$")) return Loc.T("window.problem_log_file_name", "Log file name: use only lower-case letters, numbers, - and _.");
            return null;
        }
        private static bool IsNumber(string kind, string key)
        {
            FieldDef f = EwpSchema.EntryField(kind, key);
            return f != null && f.Kind == FieldKind.Number;
        }
        private static bool Num(string s)
        {
            // The invariant culture makes "0.5" read the same on every machine, whatever the
            // player's locale sets as the decimal sign.
            return float.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }
        private static float F(string s)
        {
            // Text that is not a number reads as 0, so callers check Num first when 0 would mean
            // something.
            return float.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0;
        }
        private void OnSave()
        {
            // Every failure is reported instead of thrown.
            Plugin.Log.LogInfo($"Save pressed: script '{_model?.Name}' ({_model?.Id}), server={ZNet.instance != null && ZNet.instance.IsServer()}.");
            try { OnSaveInner(); }
            catch (Exception e) { Plugin.Log.LogWarning("Save failed: " + e); Status(Loc.F("window.status_not_saved_colon", "Not saved: {0}", e.Message), true); }
        }
        private void OnSaveInner()
        {
            string problem = LocalProblems();
            // Local problems stop the save before anything is built or sent.
            if (problem != null) { Status(Loc.F("window.status_not_saved_colon", "Not saved: {0}", problem), true); return; }
            SaveSection();
        }
        /// Builds one block in the right format, in the style of the file it goes
        /// to: the chosen target, the file the block already lives in, or your own
        /// file for a new block.
        private static string BuildFor(bool data, ScriptModel m, string target)
        {
            // The file picks the style: an explicit target first, then the file the block already
            // lives in, then your own file. A block with no Id, or one not yet seen in any file,
            // always takes the own-file style.
            string rel = !string.IsNullOrEmpty(target) ? target : (m.Id != null && Net.Rpc.BlockFile.TryGetValue(m.Id, out var of) ? of : OwnRel(data));
            // Lists inside this block follow the file's own indent style.
            var existing = Net.Rpc.Files.FirstOrDefault(f => string.Equals(f.Name, rel, StringComparison.OrdinalIgnoreCase));
            try
            {
                // IndentLists is a static switch on YamlWriter, so it is set just for this one
                // build and always put back to false in the finally, even when a build throws.
                // Without the reset the next block built for a file with flat lists would copy
                // this file's indent style.
                YamlWriter.IndentLists = existing != null && YamlWriter.DetectIndentedLists(existing.Text);
                return data ? DataTools.BuildBlock(m) : YamlWriter.BuildBlock(m);
            }
            finally { YamlWriter.IndentLists = false; }
        }
    }
}
