/*
 * Runs the in-game script editor window as a Unity MonoBehaviour: Update watches the open hotkey,
 * keeps the cursor free while open, rebuilds the lists when Rpc.Version changes and refreshes the
 * click blocker, while OnGUI draws the main window and then each active popup on top of it. Open
 * restores the saved window rect and asks Rpc for the player's scripts, the keys and, once, the
 * server file check; Close saves the rect back at 1.0 scale and turns tracing off. Rebuild parses
 * Rpc's script and data text into listed blocks, checks every server file and adds unused-group
 * notes. Awake routes every Rpc message into the status line and the admin flag.
 */
using System.Collections.Generic;
using System.Linq;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;
using UIScriptingForEWP.Skin;
using UnityEngine;

namespace UIScriptingForEWP.Ui
{
    // The whole window. One OnGUI draws it and its popups.
    internal sealed partial class UisWindow : MonoBehaviour
    {
        /// <summary>
        /// Set only by Open and Close; while it is false Update only watches the hotkey and OnGUI
        /// draws nothing.
        /// </summary>
        public static bool IsOpen { get; private set; }
        /// <summary>
        /// Window IDs for GUI.Window; each popup needs a distinct one because GUI.Window and
        /// GUI.BringWindowToFront identify a window by its ID.
        /// </summary>
        private const int MainId = 21984;
        private const int ConfirmId = 21985;
        private const int DataId = 21986;
        private const int TemplateId = 21987;
        private const int ContextId = 21988;
        private const int TooltipId = 21989;
        const string MyDataFile = FileStore.DataName; // EWP's own key file only; copied entries keep their source file

        /// <summary>
        /// Set in Awake, so it points at the most recently woken window.
        /// </summary>
        static UisWindow s_inst;

        /// <summary>
        /// Main window rect in current-scale screen pixels; Clamp keeps it on screen after every
        /// OnGUI pass.
        /// </summary>
        Rect _rect;
        /// <summary>
        /// Popup rects use a width below 1 to mean "not placed yet", and OnGUI then positions them
        /// relative to the main window; a scale change resets them to that state.
        /// </summary>
        Rect _confirmRect;
        Rect _dataRect;
        Rect _templateRect;
        bool _resizing;
        int _tab;
        bool _statusError;
        Vector2 _scrollL;
        Vector2 _scrollR;
        Vector2 _scrollPrev;
        Vector2 _scrollCL;
        Vector2 _scrollCR;
        ScriptModel _model;
        bool _dirty;
        bool _showTemplates;
        bool _confirmDelete;
        /// <summary>
        /// Non-null while the data popup is shown; it also decides whether _dataRect joins the
        /// mouse-over checks and the click blocker.
        /// </summary>
        ScriptModel _data;
        System.Action<string> _dataTarget;
        Vector2 _scrollData;
        int _checkSel;
        bool _traceOn;
        /// <summary>
        /// Realtime deadline that keeps TraceShownOn true for a while even when _traceOn is off.
        /// </summary>
        float _testTraceUntil;
        string _testKey;
        static List<string> s_prefabs;
        /// <summary>
        /// Makes the "Update alive" click-debug line appear once per instance instead of every
        /// frame.
        /// </summary>
        bool _aliveLogged;
        Vector2 _loggedSize;
        static GUIStyle s_statusLine;
        /// <summary>
        /// Subtracted from screen points in DbgRect to turn them into window-relative positions.
        /// </summary>
        Vector2 _winOrigin;
        bool _wasPopup;
        string _layoutKey;
        bool _expert;
        Vector2 _scrollPv;
        const bool WordsBoxEnabled = false;
        bool _stepOpen;
        const string NewFileItem = "New file...";
        Rect _saveBtnRect;
        static Texture2D s_popBg;
        const string NewDataItem = "New data preset...";
        /// <summary>
        /// While docked, Clamp allows a minimum width of S(300) instead of MinW; Close undocks
        /// first so the full size is what gets saved.
        /// </summary>
        bool _docked;
        Rect _undockRect;
        float _dockUntil;
        string _dockWhat;
        /// <summary>
        /// Static, so it survives across instances; Open resets it.
        /// </summary>
        static bool s_shrunk;
        NoteCtx _noteCtx;
        /// <summary>
        /// Non-null while the note context menu is shown; a click outside it or Esc clears it in
        /// OnGUI.
        /// </summary>
        Note _ctxNote;
        NoteCtx _ctxFor;
        Rect _ctxRect;
        InPlace _inPlace;
        bool _overPopup;
        static Texture2D DimTex;
        Vector2 _scrollFiles;
        Vector2 _scrollStart;
        UpgradeView _upgrade;
        Vector2 _scrollUp;
        string _plKey;
        static Texture2D HlTex;
        /// <summary>
        /// Rebuild drops this text once Rpc.MineReplies no longer equals the reply count stored in
        /// _pendingMine.
        /// </summary>
        string _pendingText;
        float _pendingAt;
        int _pendingMine;
        static Texture2D PendingBg;
        static Texture2D HlBar;
        bool _resizingPop;
        /// <summary>
        /// Static and recomputed every OnGUI; unlike _overPopup it includes the main window and
        /// leaves out the two context menus.
        /// </summary>
        public static bool MouseOverWindow;
        int _leftMode;
        // Data library second screen (inside the window)
        DataRef _editRef;
        ScriptModel _edit;
        bool _editDirty;
        int _keysGroupBy;
        bool _keysSortValue;
        string _confirmKey;
        string _confirmValue;
        string _editBefore;
        object _itemsFor;
        const string GroupTag = "  [group]";
        static List<string> s_items;
        static Dictionary<string, string> s_prefabCase;
        // Parameter help (guide section 19)
        const string ParPrefix = "uispar_";
        // field under the mouse: the explainer lights every field that uses it
        string _parHoverNow;
        string _parHoverPrev;
        bool _parExplain;
        bool _parEditEx;
        bool _parUseTrace;
        string _parExType;
        int _parExtra;
        Dictionary<string, string> _parStore;                     // the map of the last field the user clicked
        string _parKey;
        string _parName;
        int _parCaret;
        int _parSelect;
        bool _parAtEnd;                                           // caret left at the end: inserts go at the end
        string _parRefocus;                                       // field to focus again after a click-insert
        int _parRefocusCaret;
        string _parPopup;
        const string FnColor = "#d8c08a";
        const string UnknownColor = "#f28282";
        const string RichColor = "#9c907e";
        string[] _traceArgs;                                      // cached per spot: real values once EWP has run the script
        const int PreviewWinId = 21990;
        const int PreviewGhostId = 21991;
        bool _pvDrag;
        Vector2 _pvGrab;
        string _pvZone;
        Rect _pvRect;
        bool _pvResizing;
        string _scriptFile;
        bool _newScript;
        Checked _ctxSecFile;
        ScriptReport _ctxSec;
        Rect _ctxSecRect;
        Checked _rmFile;
        ScriptReport _rmSec;

        /// <summary>
        /// Converts a size given at 1.0 scale into current-scale pixels through UisScale.S, so all
        /// layout sizes follow the UI scale.
        /// </summary>
        static float S(float px) => UisScale.S(px);
        static float MinW => S(720f);
        static float MinH => S(520f);
        static float Grip => S(18f);
        static float LeftW => S(260f);

        /// <summary>
        /// Fits the text plus S(4) padding but never narrower than S(minW); if S leaves values
        /// unchanged, minW 64 with text 100 wide gives 104, and text 40 wide gives 64.
        /// </summary>
        static GUILayoutOption WFit(string text, GUIStyle style, float minW) =>
            GUILayout.Width(Mathf.Max(S(minW), style.CalcSize(new GUIContent(text)).x + S(4f)));

        /// <summary>
        /// Lets a one-off test show trace output until _testTraceUntil without switching _traceOn
        /// itself on.
        /// </summary>
        bool TraceShownOn => _traceOn || Time.realtimeSinceStartup < _testTraceUntil;

        /// <summary>
        /// Rpc.OnMessage is assigned rather than added to, so only the last woken window receives
        /// messages.
        /// </summary>
        void Awake()
        {
            s_inst = this;
            Rpc.OnMessage = (ok, msg) =>
            {
                // A failed reply whose text contains "Only admins" (case ignored) marks the player
                // as not admin, any successful reply clears the mark, and other failures leave it
                // unchanged; every message then goes to the status line, flagged as an error when
                // not ok.
                if (!ok && msg != null &&
                    msg.IndexOf("Only admins", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    _notAdmin = true;
                else if (ok)
                    _notAdmin = false;
                Status(msg, !ok);
            };
        }
        bool _notAdmin;
        // True only once we know the player isn't an admin: "no answer
        // yet" must not read as "no".
        bool NoAdmin => _notAdmin ||
            (Rpc.AdminAnswered && !Rpc.IsLocalAdmin());
        static string NoAdminHint =>
            Loc.T("window.tip_no_admin",
                  "Only server admins can save or delete. You can look around.");

        // A footer button that is disabled for non-admins, with a hover
        // hint saying why.
        bool AdminBtn(string text, GUIStyle style, float minW = 64f, string log = null)
        {
            bool noAdmin = NoAdmin;
            bool wasEnabled = GUI.enabled;
            // GUI.enabled is saved and restored so the disabled state does not spill into the
            // controls drawn after this button.
            if (noAdmin) GUI.enabled = false;
            bool pressed = FootBtn(text, style, minW, log);
            GUI.enabled = wasEnabled;
            // The hover test uses the rect of the button just drawn, so the hint shows only while
            // the disabled button itself is under the mouse.
            if (noAdmin && SafeRect.Last().Contains(Event.current.mousePosition))
                UisSkin.MarkHint(NoAdminHint);
            // A press still counts as false for non-admins, even if the button reported one.
            return pressed && !noAdmin;
        }

        /// <summary>
        /// Closed, it only reacts to the hotkey; open, the hotkey or a missing player or ZNet
        /// closes it, otherwise it frees the cursor, rebuilds on a new Rpc.Version, checks Rpc
        /// timeouts and refreshes the click blocker.
        /// </summary>
        void Update()
        {
            if (!_aliveLogged && ClickDebug)
            {
                _aliveLogged = true;
                Plugin.Log.LogInfo($"UisWindow Update alive (enabled={enabled}, active={gameObject.activeInHierarchy}, go={gameObject.name}).");
            }
            if (!IsOpen)
            {
                if (Plugin.Hotkey.Value.IsDown())
                {
                    string v = CanOpenReason();
                    if (ClickDebug) Plugin.Log.LogInfo(
                        $"Open key IsDown fired; CanOpen={v == null}"
                        + (v == null ? "" : $" ({v})"));
                    if (v == null) Open();
                }
                return;
            }
            // The open key closes it again.
            if (Plugin.Hotkey.Value.IsDown()) { Close(); return; }
            if (Player.m_localPlayer == null || ZNet.instance == null) { Close(); return; }
            // Forced on every open frame, so any cursor lock or hide set elsewhere is undone while
            // the window is up.
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;

            // _seenVersion is updated before the rebuild runs, so a rebuild that throws is not
            // retried every frame; it waits for the next version change.
            if (Rpc.Version != _seenVersion)
            {
                _seenVersion = Rpc.Version;
                try { Rebuild(); }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Rebuilding the lists failed: " + e);
                    Status(Loc.F("window.status_read_failed",
                        "Couldn't read the server files: {0}", e.Message), true);
                }
            }
            Rpc.CheckTimeout();
            UpdateClickBlocker();
        }
        // Cover is rebuilt every frame we're open: the window and every
        // popup that is showing.
        void UpdateClickBlocker()
        {
            _blockRects.Clear();
            if (IsOpen)
            {
                _blockRects.Add(_rect);
                if (PreviewFloatShown && _pvRect.width > 1f)
                    _blockRects.Add(_pvRect);
                if (_confirmDelete && _confirmRect.width > 1f) _blockRects.Add(_confirmRect);
                if (_data != null && _dataRect.width > 1f) _blockRects.Add(_dataRect);
                // The upgrade view and the template list share _templateRect, so either one
                // showing covers that rect.
                if (_upgrade != null || _showTemplates)
                    if (_templateRect.width > 1f) _blockRects.Add(_templateRect);
                if (_ctxNote != null) _blockRects.Add(_ctxRect);
                if (_ctxSec != null) _blockRects.Add(_ctxSecRect);
            }
            // The blocker gets the fresh list each frame; Close passes null instead.
            ClickBlocker.Cover(_blockRects);
        }

        // -------- open / close --------

        // Why the window can't open right now, or null if it can.
        static string CanOpenReason()
        {
            // The first failing check wins; the returned text is only written to the click-debug
            // log.
            if (ZNet.instance == null) return "no ZNet";
            if (Player.m_localPlayer == null) return "no player";
            if (Console.IsVisible()) return "console visible";
            if (Chat.instance != null && Chat.instance.HasFocus()) return "chat focus";
            if (TextInput.IsVisible()) return "text input";
            return null;
        }

        void Open()
        {
            UisScale.Update();
            // Saved sizes are kept at 1.0 scale, so they go through S; 0 or less means the 1560 by
            // 900 default. The Max keeps the upper bound at least the minimum on small screens, so
            // the clamp range never inverts. At scale 1 on a 1280 wide screen: Clamp(1560, 720,
            // 1240) gives 1240.
            float w = Mathf.Clamp(
                S(Plugin.WinW.Value > 0 ? Plugin.WinW.Value : 1560), MinW,
                Mathf.Max(MinW, Screen.width - S(40)));
            float h = Mathf.Clamp(
                S(Plugin.WinH.Value > 0 ? Plugin.WinH.Value : 900), MinH,
                Mathf.Max(MinH, Screen.height - S(40)));
            // A negative saved position means "centre on screen"; Clamp below then pulls any saved
            // position back onto the screen.
            float x = Plugin.WinX.Value >= 0 ? Plugin.WinX.Value : (Screen.width - w) / 2f;
            float y = Plugin.WinY.Value >= 0 ? Plugin.WinY.Value : (Screen.height - h) / 2f;
            _rect = new Rect(x, y, w, h);
            Clamp();
            IsOpen = true;
            s_shrunk = false;        // a fresh open is never "coming back small"
            Plugin.Log.LogInfo("Window open: game keys are blocked until it closes (Ctrl+F12 / Esc / x close it).");
            if (ClickDebug) Plugin.Log.LogInfo("Window opened.");
            Status(Loc.T("window.status_reading_scripts",
                         "Reading your scripts from the server..."));
            Rpc.RequestMine();
            // The saved keys count as written in the Check tab's notes, so they are read with the rest.
            Rpc.RequestKeys();
            // Check the server files once, if that hasn't happened yet.
            if (Rpc.Files.Count == 0) Rpc.RequestCheck();
        }

        void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            _pvDrag = false;  // the scene would eat the mouse-up outside the window
            ClickBlocker.Cover(null);
            Plugin.Log.LogInfo("Window closed: game keys are free again.");
            SearchDropdown.CloseAll();
            if (_docked) Undock();    // coming back restores the full size
            // Position is saved in raw screen pixels, while size is divided by the scale; at scale
            // 1.2 a width of 1872 saves as 1560.
            Plugin.WinX.Value = _rect.x;
            Plugin.WinY.Value = _rect.y;
            // The saved size is 1.0-scale.
            Plugin.WinW.Value = Mathf.Round(_rect.width / UisScale.Value);
            Plugin.WinH.Value = Mathf.Round(_rect.height / UisScale.Value);
            // The local flag and Rpc.SetTrace are reset together so they stay in step.
            if (_traceOn) { _traceOn = false; Rpc.SetTrace(false); }
        }

        /// <summary>
        /// The Max on each upper bound keeps the range valid on screens smaller than the minimum:
        /// with a 1280 wide screen and width 1300, the width becomes 1280 and x is pinned to 0.
        /// </summary>
        void Clamp()
        {
            // Docked, the window may be narrower than usual.
            float mw = _docked ? S(300) : MinW;
            _rect.width = Mathf.Clamp(_rect.width, mw, Mathf.Max(mw, Screen.width));
            _rect.height = Mathf.Clamp(_rect.height, MinH, Mathf.Max(MinH, Screen.height));
            _rect.x = Mathf.Clamp(_rect.x, 0, Mathf.Max(0, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0, Mathf.Max(0, Screen.height - _rect.height));
        }

        /// <summary>
        /// A null message becomes empty text; errors are also written to the log as warnings.
        /// </summary>
        void Status(string msg, bool error = false)
        {
            _status = msg ?? "";
            _statusError = error;
            if (error) Plugin.Log.LogWarning("Status: " + _status);
        }

        /// <summary>
        /// Order matters: stale pending text is dropped first, then scripts and data are parsed,
        /// files are checked, link reports built, unused-group notes added and problems counted,
        /// and only then is the editor rechecked.
        /// </summary>
        void Rebuild()
        {
            if (_pendingText != null && Rpc.MineReplies != _pendingMine)
                _pendingText = null;
            _mine = ParseBlocks(Rpc.ScriptsText);
            _myData = ParseBlocks(Rpc.DataText);
            RebuildData();
            _checked = Rpc.Files.Select(CheckFile).ToList();
            PokeLinks.Build(_checked.Select(FileReportOf));
            // A group is reported only when a checked file holds it and no checked script and no
            // other data entry mentions it; holders not among the checked files are skipped.
            foreach (DataRef g in _dataIndex.Where(IsGroupRef))
            {
                Checked holder = _checked.FirstOrDefault(c => HoldsRef(c, g));
                if (holder == null) continue;
                if (_checked.Any(c => UsesGroup(c, g)) || _dataIndex.Any(r => MentionsGroup(r, g)))
                    continue;
                // The note is built with severity 0, so it shows as a tip and IsProblem does not
                // count it.
                holder.DataNotes.Add(new KeyValuePair<string, Note>(
                    $"group '{g.Name}' (line {g.Line})",
                    new Note(0,
                        Loc.F("window.note_group_unused",
                            "No file we read uses group '{0}' (other mods' files are not checked).", g.Name),
                        Loc.F("window.fix_group_unused",
                            "Use it in a prefab field, or as <{0}> in a value.", g.Name),
                        null, null)));
            }
            // Counted after the group notes are added, so every data note of warning level or
            // above is included.
            foreach (Checked c in _checked)
                c.Problems += c.DataNotes.Count(IsProblem);
            RebuildKeyUse();
            // Auto-selects the first script only when nothing is open, so a rebuild never replaces
            // the script being edited.
            if (_model == null && _mine.Count > 0) Select(_mine[0]);
            Recheck();
            RecheckEdit();
        }

        // Keyed by the short name, as OpenLink finds a link's file again.
        static KeyValuePair<string, FileReport> FileReportOf(Checked c) => new KeyValuePair<string, FileReport>(ShortFile(c.File.Name), c.Report);
        static bool IsGroupRef(DataRef r) => r.Group;
        /// <summary>
        /// Matches on the full file name, while FileReportOf keys reports by the short name.
        /// </summary>
        static bool HoldsRef(Checked c, DataRef r) => r.File == c.File.Name;
        // In a prefab field or as <name> in a value: DataTools.Mentions knows both forms.
        static bool UsesGroup(Checked c, DataRef g) =>
            c.Report != null && c.Report.Scripts.Any(s => DataTools.Mentions(Analyzer.AllText(s.Map), g.Name, true));
        // The group's own entry names itself, so it is left out.
        static bool MentionsGroup(DataRef r, DataRef g) =>
            !ReferenceEquals(r, g) && DataTools.Mentions(Analyzer.AllText(r.Map), g.Name, true);
        // As with script notes, severity 1 and above counts; tips are shown but not counted.
        static bool IsProblem(KeyValuePair<string, Note> n) => n.Value.Severity >= Sev.Warn;

        /// <summary>
        /// The head line loses the block tag, then everything up to its first space; the rest is
        /// the name, or the whole head if there is no space, so a head "abc My script" yields "My
        /// script". Blocks with no data line get a null Model, which Select rejects as hand-edited.
        /// </summary>
        static List<Listed> ParseBlocks(string text)
        {
            var list = new List<Listed>();
            foreach (KeyValuePair<string, string> block in FileStore.Blocks(text, out _))
            {
                string[] lines = block.Value.Split('\n');
                string head = lines[0].Substring(YamlWriter.BlockTag.Length);
                int space = head.IndexOf(' ');
                string name = space > 0 ? head.Substring(space + 1) : head;
                string dataLine = lines.FirstOrDefault(l => l.StartsWith(YamlWriter.DataTag));
                ScriptModel model = dataLine != null
                    ? ScriptModel.Decode(dataLine.Substring(YamlWriter.DataTag.Length))
                    : null;
                // The block key becomes the model's Id as well, so the decoded model and its list
                // entry share one identity.
                if (model != null) model.Id = block.Key;
                list.Add(new Listed { Id = block.Key, Name = name, Model = model });
            }
            return list;
        }

        void Select(Listed l)
        {
            if (l.Model == null)
            {
                Status(Loc.F("window.status_hand_edited",
                    "'{0}' was edited by hand and can't be opened here. Use 'Check scripts' to read it.", l.Name), true);
                return;
            }
            // Works on a clone, so edits in the editor do not change the entry held in _mine.
            _model = l.Model.Clone();
            _dirty = false;
            Recheck();
        }

        void Recheck()
        {
            if (_model == null)
            {
                _notes.Clear();
                _builtYaml = "";
                return;
            }
            // In in-place mode the comments around the original text are kept around the rebuilt
            // rule; otherwise a full block is built.
            _builtYaml = InPlaceActive
                ? KeepOuterComments(_inPlace.Before, YamlWriter.BuildRule(_model))
                : YamlWriter.BuildBlock(_model);
            // Notes come from parsing the rule text back generically and analysing its first item;
            // if the parse yields nothing, the notes list is empty.
            object first = EwpYaml.AsList(EwpYaml.ParseGeneric(YamlWriter.BuildRule(_model), out _)).FirstOrDefault();
            _notes = first != null
                ? Analyzer.AnalyzeScript(EwpYaml.AsMap(first)).Notes
                : new List<Note>();
        }

        void OnGUI()
        {
            if (!IsOpen) return;
            ParOnGui();
            // When the scale changes, the popup rects are reset so they are placed again at the
            // new size, and the main rect is clamped to the new limits.
            if (UisScale.Update())
            {
                _templateRect = _dataRect = _confirmRect = default(Rect);
                Clamp();
            }
            UisSkin.Ensure(1f);
            UisLook.Ensure();
            Vector2 mouse = Event.current.mousePosition;
            MouseOverWindow = _rect.Contains(mouse)
                || (PreviewFloatShown && _pvRect.Contains(mouse))
                || (_data != null && _dataRect.Contains(mouse))
                || ((_upgrade != null || _showTemplates) && _templateRect.Contains(mouse))
                || (_confirmDelete && _confirmRect.Contains(mouse));
            Color oldColor = GUI.color;
            // The opacity setting tints only the main window and the floating preview; the colour
            // is set back to white before the popups are drawn.
            GUI.color = new Color(1f, 1f, 1f, Plugin.Opacity.Value);
            // Recomputed every pass from the popups currently shown, so a popup that has closed
            // stops counting at once.
            _overPopup = (_confirmDelete && _confirmRect.Contains(mouse))
                || (_data != null && _dataRect.Contains(mouse))
                || ((_upgrade != null || _showTemplates) && _templateRect.Contains(mouse))
                || (_ctxNote != null && _ctxRect.Contains(mouse))
                || (_ctxSec != null && _ctxSecRect.Contains(mouse))
                || (PreviewFloatShown && _pvRect.Contains(mouse));
            PreviewDragEvents();
            _rect = GUI.Window(MainId, _rect, DrawMain, "", UisLook.Window);
            DrawPreviewFloat();
            GUI.color = Color.white;
            if (_confirmDelete)
            {
                if (_confirmRect.width < 1f)
                    _confirmRect = new Rect(_rect.x + _rect.width / 2f - S(200f), _rect.y + S(120f), S(400f), S(170f));
                _confirmRect = GUI.Window(ConfirmId, _confirmRect, DrawConfirm, "", UisLook.PopupWindow);
                GUI.BringWindowToFront(ConfirmId);
            }
            if (_data != null)
            {
                // At most 680 by 560 scaled, and shrunk to fit inside the main window's margins.
                if (_dataRect.width < 1f)
                    _dataRect = new Rect(_rect.x + S(80f), _rect.y + S(60f),
                        Mathf.Min(S(680f), _rect.width - S(100f)),
                        Mathf.Min(S(560f), _rect.height - S(80f)));
                _dataRect = GUI.Window(DataId, _dataRect, DrawData, "", UisLook.PopupWindow);
                GUI.BringWindowToFront(DataId);
            }
            if (_upgrade != null)
            {
                // The upgrade view and the template list share TemplateId and _templateRect, so
                // showing the upgrade view turns the template list off.
                _showTemplates = false;
                if (_templateRect.width < 1f)
                    _templateRect = new Rect(_rect.x + S(30f), _rect.y + S(50f),
                        Mathf.Max(S(420f), _rect.width - S(60f)),
                        Mathf.Min(S(620f), _rect.height - S(100f)));
                _templateRect = GUI.Window(TemplateId, _templateRect, DrawUpgrade, "", UisLook.PopupWindow);
                GUI.BringWindowToFront(TemplateId);
            }
            if (_ctxSec != null)
            {
                Event e = Event.current;
                // A click outside closes the menu without using the event, so the click still
                // reaches whatever lies under it; Esc is used so the window-close check below does
                // not also fire.
                if (e.type == EventType.MouseDown && !_ctxSecRect.Contains(e.mousePosition))
                    _ctxSec = null;
                else if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
                {
                    _ctxSec = null;
                    e.Use();
                }
                else
                {
                    _ctxSecRect = GUI.Window(22004, _ctxSecRect, DrawSectionMenu, "", UisLook.PopupWindow);
                    GUI.BringWindowToFront(22004);
                }
            }
            if (_ctxNote != null)
            {
                Event e = Event.current;
                if (e.type == EventType.MouseDown && !_ctxRect.Contains(e.mousePosition))
                    _ctxNote = null;
                else if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
                {
                    _ctxNote = null;
                    e.Use();
                }
                else
                {
                    _ctxRect = GUI.Window(ContextId, _ctxRect, DrawNoteMenu, "", UisLook.PopupWindow);
                    GUI.BringWindowToFront(ContextId);
                }
            }
            if (_showTemplates)
            {
                if (_templateRect.width < 1f)
                    _templateRect = new Rect(_rect.x + S(60f), _rect.y + S(60f), S(560f),
                        Mathf.Min(S(520f), _rect.height - S(80f)));
                _templateRect = GUI.Window(TemplateId, _templateRect, DrawTemplates, "", UisLook.PopupWindow);
                GUI.BringWindowToFront(TemplateId);
            }
            GUI.color = oldColor;
            // Runs after the windows are drawn, so a drag that pushed the window off screen is
            // pulled back the same frame.
            Clamp();
            Event ev = Event.current;
            // Esc closes the whole window only when no dropdown, popup or section menu is left to
            // take it first.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape
                && !SearchDropdown.AnyOpen && !PopupOpen && _ctxSec == null)
            {
                ev.Use();
                Close();
                return;
            }
            DrawPreviewGhost();
            // The tooltip gets its own window, drawn last and brought to front, so it stays above
            // every popup.
            if (UisSkin.PendingTooltip(UisSkin.Tip, out Rect tipRect, out GUIContent tipContent))
            {
                GUI.Window(TooltipId, tipRect,
                    id => GUI.Label(new Rect(0f, 0f, tipRect.width, tipRect.height), tipContent, UisSkin.Tip),
                    "", GUIStyle.none);
                GUI.BringWindowToFront(TooltipId);
            }
        }

        /// <summary>
        /// Cached and rebuilt whenever UisScale.Key changes, so the single-line, clipped copy of
        /// UisLook.Status follows the current scale.
        /// </summary>
        static GUIStyle StatusLine
        {
            get
            {
                if (s_statusLine == null || s_statusKey != UisScale.Key)
                {
                    s_statusKey = UisScale.Key;
                    s_statusLine = new GUIStyle(UisLook.Status)
                    {
                        wordWrap = false,
                        clipping = TextClipping.Clip,
                        alignment = TextAnchor.MiddleLeft
                    };
                }
                return s_statusLine;
            }
        }

        /// <summary>
        /// A missing config entry reads as off.
        /// </summary>
        static bool ClickDebug => Plugin.ClickDebug != null && Plugin.ClickDebug.Value;

        /// <summary>
        /// The minimum width is at least the label's measured width, so the label is never cut
        /// short.
        /// </summary>
        bool FootBtn(string text, GUIStyle style, float minW = 64f, string log = null)
        {
            string name = log ?? text;
            float textW = style.CalcSize(new GUIContent(text)).x;
            bool pressed = GUILayout.Button(text, style,
                GUILayout.MinHeight(S(30f)),
                GUILayout.MinWidth(Mathf.Max(S(minW), textW)),
                GUILayout.ExpandWidth(false));
            if (ClickDebug)
            {
                Rect r = SafeRect.Last();
                if (Event.current.type == EventType.Repaint)
                {
                    // Recorded only on Repaint; the rect's y is moved down by the window height
                    // less FooterH before it is stored.
                    _footBtns.Add(new KeyValuePair<string, Rect>(name,
                        new Rect(r.x, r.y + _rect.height - FooterH, r.width, r.height)));
                    UisLook.Outline(r, new Color(0.2f, 1f, 0.4f, 0.9f));
                }
                if (pressed) Plugin.Log.LogInfo($"[click] '{name}' pressed (rect {r}).");
            }
            return pressed;
        }

        /// <summary>
        /// Records the last drawn rect, shifted by dy, for click debugging; only on Repaint, so
        /// each button is recorded once per frame.
        /// </summary>
        void TabRect(string logName, float dy = 0f)
        {
            if (ClickDebug && Event.current.type == EventType.Repaint)
            {
                Rect r = SafeRect.Last();
                r.y += dy;
                _tabBtns.Add(new KeyValuePair<string, Rect>(logName, r));
            }
        }

        static float TopH => S(50f) + 1f;

        void DbgRect(string logName)
        {
            if (!ClickDebug || Event.current.type != EventType.Repaint) return;
            Rect r = SafeRect.Last();
            // The rect is turned into screen space and then offset by _winOrigin, giving a
            // position relative to the window.
            Vector2 p = GUIUtility.GUIToScreenPoint(r.position) - _winOrigin;
            _tabBtns.Add(new KeyValuePair<string, Rect>(logName, new Rect(p.x, p.y, r.width, r.height)));
        }

        /// <summary>
        /// Remembers where the mouse went down, for later click-debug logging.
        /// </summary>
        void ClickDebugBefore()
        {
            if (!ClickDebug) return;
            Event e = Event.current;
            if (e.type == EventType.MouseDown) _clickDown = e.mousePosition;
        }
    }
}
