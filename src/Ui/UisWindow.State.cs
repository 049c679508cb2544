/*
 * Holds the working state of the script window: text inputs, cached lists of scripts and data
 * entries, open and collapsed section ids, button rectangles recorded while drawing, and key
 * lookups, plus fixed name lists. CheckFile turns one fetched file into a Checked record. Data
 * files get only a YAML parse check, and all other files go through the full analyzer. Any
 * exception becomes a parse error on the report instead of leaving the method. It then checks each
 * data entry indexed for that file against the names of every other indexed entry. The nested
 * classes are plain holders with no behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;
using UnityEngine;

namespace UIScriptingForEWP.Ui;

internal sealed partial class UisWindow : MonoBehaviour
{
    private string _status = "";
    private string _search = "";
    private int _seenVersion = -1;
    private List<Listed> _mine = new List<Listed>();
    private List<Listed> _myData = new List<Listed>();
    /// <summary>
    /// Holds ids of collapsed sections, so "words" and "prev" start out closed.
    /// </summary>
    private readonly HashSet<string> _collapsed = new HashSet<string> { "words", "prev" };
    private List<Note> _notes = new List<Note>();
    private string _builtYaml = "";
    private List<Checked> _checked = new List<Checked>();
    private readonly List<Rect> _blockRects = new List<Rect>();
    private readonly List<KeyValuePair<string, Rect>> _footBtns = new List<KeyValuePair<string, Rect>>();
    private Vector2 _clickDown = new Vector2(-1f, -1f);
    private readonly List<KeyValuePair<string, Rect>> _tabBtns = new List<KeyValuePair<string, Rect>>();
    private string _loggedNames = "";
    private readonly HashSet<string> _guided = new HashSet<string>();
    private readonly HashSet<string> _worldWide = new HashSet<string>();
    private readonly Dictionary<string, int> _guideNext = new Dictionary<string, int>();
    private string _words = "";
    private readonly HashSet<string> _openSections = new HashSet<string>();
    private readonly string[] _saveTo = new string[2];
    private readonly string[] _saveFor = new string[2];
    private readonly string[] _newName = { "", "" };
    private readonly bool[] _newMode = new bool[2];
    private readonly HashSet<string> _biomeText = new HashSet<string>();
    private int _tabBeforeTest = -1;
    private readonly Dictionary<string, Vector2> _lineScroll = new Dictionary<string, Vector2>();
    private List<PokeLinks.Link> _plBy = new List<PokeLinks.Link>();
    private List<PokeLinks.Link> _plPokes = new List<PokeLinks.Link>();
    private List<DataRef> _dataIndex = new List<DataRef>();
    private List<Note> _editNotes = new List<Note>();
    private string _keysFilter = "";
    private string _confirmKind = "script";
    private readonly Dictionary<string, string> _keyEdits = new Dictionary<string, string>();
    private Dictionary<string, List<string>> _keyWriters = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);  // who sets() each key (rebuilt when a file is saved)
    private Dictionary<string, List<string>> _keyReaders = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);  // who reads each key
    private List<KeyValuePair<string, ScriptReport>> _allScripts = new List<KeyValuePair<string, ScriptReport>>();
    private readonly Dictionary<ScriptModel, string> _dataFor = new Dictionary<ScriptModel, string>();
    private readonly Dictionary<int, string> _parEx = new Dictionary<int, string>();
    private readonly HashSet<string> _parExplainOpen = new HashSet<string>();
    private readonly HashSet<string> _checkExplain = new HashSet<string>();
    private readonly Dictionary<string, float> _parCaretX = new Dictionary<string, float>();
    private readonly List<Action> _parLater = new List<Action>();     // mouse presses: run next frame
    private readonly Dictionary<string, GUIStyle> _parChip = new Dictionary<string, GUIStyle>();
    private int _parChipScale = -1;
    private float _traceArgsAt = -10f;
    private string _newScriptName = "";

    private static int s_statusKey = -1;

    private static readonly string[] ExecOrder =
    { "log", "exec", "commands", "objectRpc", "clientRpc", "cancel", "owner", "remove", "data", "attach", "items", "spawn", "swap", "poke", "terrain", "drops" };

    private static readonly string[] CommonFilters =
    { "biomes", "day", "night", "minDistance", "maxDistance", "minAltitude", "maxAltitude", "environments", "globalKeys" };

    private static readonly string[] AdvancedFilters =
    { "condition", "minX", "maxX", "minY", "maxY", "minZ", "maxZ" };

    private static readonly string[] BoolItems = { "true", "false" };

    /// <summary>
    /// Captures text between single quotes, at least one character long with no quote inside; for
    /// example "key 'foo' unset" yields foo.
    /// </summary>
    private static readonly Regex Quoted = new Regex("'([^']+)'");

    private Checked CheckFile(RemoteFile f)
    {
        // A name containing "expand_data" anywhere, or starting with "data/", counts as data. Both
        // "data/x.yaml" and "my_expand_data.yaml" skip the analyzer.
        bool isData = f.Name.Contains("expand_data") || f.Name.StartsWith("data/");
        FileReport report;
        try
        {
            if (!isData)
            {
                report = Analyzer.AnalyzeFile(f.Name, f.Text);
            }
            else
            {
                report = new FileReport();
                report.File = f.Name;
                // The check's result becomes the report's parse error.
                report.ParseError = EwpYaml.Check(f.Text, true);
            }
        }
        catch (Exception e)
        {
            // The log gets the whole exception, while the report shown to the user carries only
            // its message.
            Plugin.Log.LogWarning(string.Format("Checking {0} failed: {1}", f.Name, e));
            report = new FileReport();
            report.File = f.Name;
            report.ParseError = Loc.F("window.checker_failed", "The checker failed on this file: {0}", new object[] { e.Message });
        }

        Checked result = new Checked
        {
            File = f,
            Report = report,
            Problems = (report.ParseError != null ? 1 : 0) + report.Scripts.Sum(s => s.Notes.Count(n => n.Severity >= Sev.Warn))
        };

        // Only entries whose File matches this file exactly are checked, but each one is compared
        // against entries from every file.
        foreach (DataRef d in _dataIndex.Where(x => x.File == f.Name))
        {
            // Excludes only this exact entry by reference, so another entry with the same name
            // still appears in the list. Two entries both named x each see the other's x.
            IEnumerable<string> others = _dataIndex.Where(o => !ReferenceEquals(o, d)).Select(o => o.Name);
            foreach (Note note in DataTools.CheckMap(d.Map, others))
            {
                result.DataNotes.Add(new KeyValuePair<string, Note>(
                    string.Format("{0} '{1}' (line {2})", d.Group ? "group" : "data", d.Name, d.Line), note));
            }
        }
        return result;
    }

    /// <summary>
    /// Forwards to DbgRect with a "Tab DD " prefix on the id.
    /// </summary>
    private void DbgTabDropdown(string ddId)
    {
        DbgRect("Tab DD " + ddId);
    }

    private sealed class Listed
    {
        public string Id;
        public string Name;
        public ScriptModel Model;
        public string Used;
    }

    /// <summary>
    /// Result of CheckFile for one file: the file, its report, the warning count and the per-entry
    /// data notes.
    /// </summary>
    private sealed class Checked
    {
        public RemoteFile File;
        public FileReport Report;
        public int Problems;
        /// <summary>
        /// Pairs a readable entry label with a note. It starts empty, so it is never null on a new
        /// instance.
        /// </summary>
        public List<KeyValuePair<string, Note>> DataNotes = new List<KeyValuePair<string, Note>>();
    }

    private sealed class UpgradeView
    {
        public string Before;
        public string After;
        public string Why;
        public string File;
        public string CheckedText;
        public string CheckResult;
        public string Title;
        public string Hl;
        public string SugFrom;
        public string SugTo;
        public int Line;
        public int Index;
        public bool Edit;
    }

    private sealed class NoteCtx
    {
        public string File;
        public string Text;
        public string Title;
        public int Line;
        public int Index;
    }

    private sealed class InPlace
    {
        public string ModelId;
        public string File;
        public string Before;
        public int Index;
        public int Line;
    }
}
