/*
 * Builds and draws the window's left-hand data list and the corner resize grip. RebuildData turns
 * the server files into _dataIndex and hands name sets and prefab lookups to Analyzer and
 * DataTools. RebuildKeyUse maps short saved-key names to the scripts in _checked that write or
 * read them. DrawLeftModeTabs and DrawLeftData draw the mode tabs and the entries, and a click
 * calls OpenRef or OpenNew. Those set _edit, _editRef and _editDirty, then call RecheckEdit, which
 * refills _editNotes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;
using UIScriptingForEWP.Skin;
using UnityEngine;

namespace UIScriptingForEWP.Ui;

internal sealed partial class UisWindow : MonoBehaviour
{
	/// <summary>
	/// Draws the grip at the bottom-right of r and, while a press that began on it is held, resizes
	/// r from the mouse; the caller keeps resizing between frames.
	/// </summary>
	private void ResizeGrip(ref Rect r, ref bool resizing, float minW, float minH)
	{
		Rect gripRect = new Rect(r.width - Grip - S(8f), r.height - Grip - S(8f), Grip, Grip);
		Event evt = Event.current;
		if (evt.type == EventType.Repaint)
		{
			GUI.DrawTexture(new Rect(gripRect.x + S(2f), gripRect.y + S(2f), S(14f), S(14f)), UisLook.GripTex);
		}
		int controlID = GUIUtility.GetControlID(FocusType.Passive);
		// If the button was released where this control got no MouseUp, polling Input ends the
		// drag so the grip does not stay stuck.
		if (resizing && !Input.GetMouseButton(0))
		{
			resizing = false;
			if (GUIUtility.hotControl == controlID)
			{
				GUIUtility.hotControl = 0;
			}
		}
		switch (evt.GetTypeForControl(controlID))
		{
		case EventType.MouseDown:
			if (evt.button == 0 && gripRect.Contains(evt.mousePosition))
			{
				resizing = true;
				GUIUtility.hotControl = controlID;
				evt.Use();
			}
			break;
		case EventType.MouseDrag:
			if (resizing && GUIUtility.hotControl == controlID)
			{
				// Mouse position is in the same local space as gripRect, so the added half-grip
				// and padding keep the grip under the cursor; size is clamped between the minimum
				// and the screen edge, e.g. r.x 100 on a 1920-wide screen allows at most 1820.
				r.width = Mathf.Clamp(evt.mousePosition.x + Grip / 2f + S(8f), minW, Screen.width - r.x);
				r.height = Mathf.Clamp(evt.mousePosition.y + Grip / 2f + S(8f), minH, Screen.height - r.y);
				evt.Use();
			}
			break;
		case EventType.MouseUp:
			if (GUIUtility.hotControl == controlID)
			{
				GUIUtility.hotControl = 0;
				evt.Use();
			}
			resizing = false;
			break;
		}
	}

	private void RebuildData()
	{
		List<KeyValuePair<string, string>> files = Rpc.Files.Select(f => new KeyValuePair<string, string>(f.Name, f.Text)).ToList();
		// If no server file ends with MyDataFile, the locally held data text is added under
		// expand_world/ so its entries are still indexed.
		if (!files.Any(f => f.Key.EndsWith(MyDataFile)) && Rpc.DataText.Length != 0)
		{
			files.Add(new KeyValuePair<string, string>("expand_world/" + MyDataFile, Rpc.DataText));
		}
		_dataIndex = DataTools.Index(files, n => FileStore.IsOwnName(n) || Rpc.BlockFile.ContainsValue(n));
		foreach (DataRef item in _dataIndex.Where(d => d.Mine))
		{
			// Own entries are matched to the listed models by case-insensitive name and group flag
			// to keep their Id and Model; one with no match from a file that is not an own name
			// stops counting as mine.
			Listed listed = _myData.FirstOrDefault(m => m.Model != null && string.Equals(m.Model.Name, item.Name, StringComparison.OrdinalIgnoreCase) && DataTools.IsGroup(m.Model) == item.Group);
			if (listed != null)
			{
				item.Id = listed.Id;
				item.Model = listed.Model;
			}
			else if (!FileStore.IsOwnName(item.File))
			{
				item.Mine = false;
			}
		}
		// The open entry is pointed at in the new index, by name or else by line, so it is never
		// taken for a second copy of itself.
		DataRef was = _editRef;
		if (was != null) _editRef = _dataIndex.FirstOrDefault(d => d.File == was.File && d.Group == was.Group && d.Name == was.Name)
			?? _dataIndex.FirstOrDefault(d => d.File == was.File && d.Group == was.Group && d.Line == was.Line) ?? was;
		DataTools.AllRefs = _dataIndex;
		Analyzer.GroupNames = new HashSet<string>(_dataIndex.Where(d => d.Group && !d.NotData).Select(d => d.Name).Concat(DataTools.ValueNames(files)), StringComparer.OrdinalIgnoreCase);
		HashSet<string> dataNames = new HashSet<string>(StringComparer.Ordinal);
		foreach (DataRef entry in _dataIndex.Where(d => !d.Group && !d.NotData))
		{
			dataNames.Add(entry.Name);
		}
		foreach (string n in Rpc.DataNames)
		{
			// A name from Rpc.DataNames is only added when the index has no entry of that name in
			// any case and it is not a group name.
			if (!_dataIndex.Any(d => string.Equals(d.Name, n, StringComparison.OrdinalIgnoreCase)) && !Analyzer.GroupNames.Contains(n))
			{
				dataNames.Add(n);
			}
		}
		Analyzer.DataNames = dataNames;
		HashSet<string> keysWritten = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// The scripts text is scanned as an extra file so keys written by own scripts count too.
		foreach (KeyValuePair<string, string> file in files.Concat(new[]
		{
			new KeyValuePair<string, string>("mine", Rpc.ScriptsText)
		}))
		{
			foreach (string written in Analyzer.SavedKeysWritten(file.Value))
			{
				keysWritten.Add(written);
				// Both forms are stored, e.g. "a/b/c" adds "a/b/c" and "c", so lookups by short
				// name match.
				keysWritten.Add(Short(written));
			}
		}
		foreach (Rpc.SavedKey key in Rpc.Keys)
		{
			keysWritten.Add(key.Key);
			keysWritten.Add(key.Short);
		}
		Analyzer.KeysWritten = keysWritten;
		// With no ZNetScene loaded, the prefab and item checks accept any name, while ObjectExists
		// reports false.
		DataTools.PrefabKnown = n => ZNetScene.instance == null || ZNetScene.instance.GetPrefab(n) != null;
		DataTools.ItemKnown = n => ZNetScene.instance == null || ZNetScene.instance.GetPrefab(n)?.GetComponent<ItemDrop>() != null;
		DataTools.ObjectExists = n => ZNetScene.instance != null && ZNetScene.instance.GetPrefab(n) != null;
		DataTools.ObjectCase = n =>
		{
			// Returns the stored spelling only when it differs from n, otherwise null; a null n is
			// looked up as "".
			return PrefabCase().TryGetValue(n ?? "", out string value) && value != n ? value : null;
		};
		Analyzer.NameSource = () => Prefabs();
	}

	private void RebuildKeyUse()
	{
		// Each script is labelled by its name, or "script N" counting from 1, followed by its file
		// name in brackets.
		_allScripts = _checked.Where(c => c.Report != null).SelectMany(c => c.Report.Scripts.Select(s => new KeyValuePair<string, ScriptReport>((s.Name ?? Loc.F("datawin.script_n", "script {0}", s.Index + 1)) + " (" + c.File.Name + ")", s))).ToList();
		_keyWriters = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		_keyReaders = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		foreach (KeyValuePair<string, ScriptReport> script in _allScripts)
		{
			foreach (string written in Analyzer.SavedKeysWritten(Analyzer.AllText(script.Value.Map)).Select(Short).Distinct())
			{
				Add(_keyWriters, written, script.Key);
			}
			foreach (string read in Analyzer.SavedKeysRead(script.Value.Map).Select(Short).Distinct())
			{
				Add(_keyReaders, read, script.Key);
			}
		}
	}

	/// <summary>
	/// Appends v under k once, creating the list on first use.
	/// </summary>
	private static void Add(Dictionary<string, List<string>> d, string k, string v)
	{
		if (!d.TryGetValue(k, out List<string> list))
		{
			d[k] = list = new List<string>();
		}
		if (!list.Contains(v))
		{
			list.Add(v);
		}
	}

	private static string Short(string key)
	{
		// Returns the text after the last slash, e.g. "x/y" gives "y"; null gives "".
		int slash = (key ?? "").LastIndexOf('/');
		return (slash >= 0) ? key.Substring(slash + 1) : (key ?? "");
	}

	private void DrawLeftModeTabs()
	{
		string[] labels = new[]
		{
			Loc.T("datawin.mode_scripts", "Scripts"),
			Loc.T("datawin.mode_data", "Data"),
			Loc.T("datawin.mode_groups", "Groups"),
			Loc.T("datawin.mode_keys", "Keys")
		};
		// When all labels with margins are wider than the left pane less padding, they wrap two
		// per row; otherwise all share one row.
		int perRow = ((labels.Sum(x => UisLook.SegOn.CalcSize(new GUIContent(x)).x + UisLook.SegOn.margin.horizontal) > LeftW - S(20f)) ? 2 : labels.Length);
		GUILayout.BeginVertical();
		for (int i = 0; i < labels.Length; i++)
		{
			if (i % perRow == 0)
			{
				GUILayout.BeginHorizontal();
			}
			if (GUILayout.Button(labels[i], (_leftMode == i) ? UisLook.SegOn : UisLook.Seg, GUILayout.Height(S(26f)), GUILayout.MinWidth(1f)))
			{
				_leftMode = i;
				// The data, group and key modes need the server file list, so it is requested when
				// still empty.
				if (i > 0 && Rpc.Files.Count == 0)
				{
					Rpc.RequestCheck();
				}
				if (i == 3)
				{
					Rpc.RequestKeys();
				}
			}
			TabRect("Tab Left " + new[] { "Scripts", "Data", "Groups", "Keys" }[i], TopH);
			// A row is closed at its last slot or after the last label, so every BeginHorizontal
			// is paired.
			if (i % perRow == perRow - 1 || i == labels.Length - 1)
			{
				GUILayout.EndHorizontal();
			}
		}
		GUILayout.EndVertical();
		UisSkin.MarkHint(Loc.T("datawin.tip_modes", "Scripts = your EWP scripts. Data = data entries (values put on objects). Groups = value groups (named lists). Keys = EWP's saved keys (ewp_data.yaml)."));
	}

	private void DrawLeftData(bool groups)
	{
		// Keeps entries of the chosen kind whose name contains the search text, ignoring case; an
		// empty search keeps all.
		List<DataRef> list = _dataIndex.Where(d => d.Group == groups && (_search.Length == 0 || d.Name.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
		GUILayout.Label(groups ? Loc.T("datawin.value_groups", "Value groups") : Loc.T("datawin.data_entries", "Data entries"), UisLook.Sub);
		if (list.Count == 0)
		{
			GUILayout.Label((Rpc.Files.Count == 0) ? Loc.T("datawin.reading_files", "Reading the server files...") : Loc.T("datawin.none_found", "None found."), UisLook.Sub);
		}
		// Own entries form a "mine" section sorted first; the rest are grouped by short file name
		// in alphabetical order.
		foreach (IGrouping<string, DataRef> section in from g in list.GroupBy(d => d.Mine ? "mine" : ShortFile(d.File))
			orderby g.Key != "mine", g.Key
			select g)
		{
			// A section is forced open while searching or when it holds the entry being edited; a
			// closed section draws no buttons.
			if (!FileSection((groups ? "groups/" : "data/") + section.Key, (section.Key == "mine") ? Loc.T("datawin.section_mine", "mine") : section.Key, section.Count(), _search.Length > 0 || section.Any(d => _editRef == d)))
			{
				continue;
			}
			foreach (DataRef entry in section.OrderBy(d => d.Name))
			{
				if (GUILayout.Button(entry.Name, (_editRef == entry) ? UisLook.NavSel : UisLook.Nav))
				{
					OpenRef(entry);
				}
			}
		}
		GUILayout.Space(S(8f));
		GUILayout.Label(Loc.T("datawin.start_from", "Start from"), UisLook.Sub);
		if (GUILayout.Button(groups ? Loc.T("datawin.empty_group", "Empty group") : Loc.T("datawin.empty_data_entry", "Empty data entry"), UisLook.Nav))
		{
			OpenNew(groups ? DataTools.NewGroup("my_group") : new ScriptModel
			{
				Name = "my_data"
			});
		}
		int row = 0;
		foreach (KeyValuePair<LocStr, Func<ScriptModel>> template in groups ? DataTools.GroupTemplates : DataTools.DataTemplates)
		{
			if (GUILayout.Button(template.Key, UisLook.Nav))
			{
				OpenNew(template.Value());
			}
			DbgRect((groups ? "Tab GTpl " : "Tab DTpl ") + row++);
		}
	}

	private void OpenRef(DataRef d)
	{
		_editRef = d;
		// Own entries with a model are edited on a clone; entries from other files are rebuilt
		// from their map and get a fresh Id.
		_edit = ((d.Mine && d.Model != null) ? d.Model.Clone() : DataTools.FromMap(d.Map));
		if (!d.Mine)
		{
			_edit.Id = ScriptModel.NewId();
		}
		RemoteFile remoteFile = (d.Mine ? null : Rpc.Files.FirstOrDefault(f => string.Equals(f.Name, d.File, StringComparison.OrdinalIgnoreCase)));
		// _editBefore holds the block at the entry's line in the server file text, or null for own
		// entries or an unfound file.
		_editBefore = ((remoteFile == null) ? null : BlockAtLine(remoteFile.Text, d.Line));
		_editDirty = false;
		RecheckEdit();
	}

	private void OpenNew(ScriptModel m)
	{
		_editRef = null;
		_edit = m;
		// New entries start dirty so RecheckEdit validates them in full.
		_editDirty = true;
		RecheckEdit();
		Status(Loc.T("datawin.status_new_entry", "New entry. Change what you like, then Save."), error: false);
	}

	private void RecheckEdit()
	{
		if (_edit == null)
		{
			_editNotes.Clear();
			return;
		}
		// An unchanged entry from another file is checked only by its raw map.
		if (_editRef != null && !_editRef.Mine && !_editDirty)
		{
			_editNotes = DataTools.CheckMap(_editRef.Map, null);
			return;
		}
		// Leaves out the entry itself, the own entry sharing its Id and the entry at the same file
		// and line, so the edit is never reported as a duplicate of itself.
		IEnumerable<DataRef> others = _dataIndex.Where(x => x != _editRef && (!x.Mine || x.Id != _edit.Id) && (_editRef == null || x.File != _editRef.File || x.Line != _editRef.Line));
		_editNotes = DataTools.Validate(_edit, others, _editRef?.File);
		_editNotes.AddRange(FitNotes(_edit));
	}

	private List<Note> FitNotes(ScriptModel d)
	{
		List<Note> list = new List<Note>();
		// No fit notes in expert mode, for null input, or when no target object is known for this
		// entry.
		if (d == null || _expert || !_dataFor.TryGetValue(d, out var value))
		{
			return list;
		}
		HashSet<string> components = DataTools.Components(value);
		if (components == null)
		{
			return list;
		}
		foreach (ScriptEntry item in d.Entries.Where(x => x.Kind == "dv"))
		{
			CommonKey commonKey = DataTools.Common(item.Get("key"));
			// Warns for each "dv" value whose known key needs components the target object has
			// none of.
			if (commonKey != null && commonKey.Needs != null && !commonKey.Needs.Any(components.Contains))
			{
				list.Add(new Note(Sev.Warn, Loc.F("datawin.fit_value", "'{0}' does nothing on {1}.", commonKey.Key, value), Loc.T("datawin.fit_value_fix", "Remove that value, or pick the object it is meant for.")));
			}
		}
		// Items, containerSize or itemAmount on an object without a Container component draw one
		// warning.
		if (!components.Contains("Container") && (d.Entries.Any(x => x.Kind == "item") || d.Rule.ContainsKey("containerSize") || d.Rule.ContainsKey("itemAmount")))
		{
			list.Add(new Note(Sev.Warn, Loc.F("datawin.fit_items", "{0} has no inventory: the container contents do nothing.", value), Loc.T("datawin.fit_items_fix", "Remove them (button above the items), or pick a chest.")));
		}
		return list;
	}

	private bool EditReadOnly => false;

	/// <summary>
	/// True while an entry from another file, not an own one, is open.
	/// </summary>
	private bool EditInPlace => _editRef != null && !_editRef.Mine;
}
