using System.Text.RegularExpressions;
using BepInEx.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EWPForDummies.Tests;

/// <summary>One stand-in host for the whole run, as the example starts it: the plug-ins loaded by
/// the chainloader, a world running as host, and the frame loop driven by typed commands.</summary>
internal static class Host
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ewpfd-tests-" + Environment.ProcessId);
    public static string Scripts => Path.Combine(Root, "config", "expand_world");
    public static readonly List<string> Log = new();
    static bool s_started;

    sealed class Tap : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add(e.ToString()); }
        public void Dispose() { }
    }

    /// <summary>Starts the host once; each later call begins a test with no script files.</summary>
    public static void Start()
    {
        if (s_started)
        {
            foreach (var f in Directory.GetFiles(Scripts, "*.yaml", SearchOption.AllDirectories)) File.Delete(f);
            return;
        }
        s_started = true;
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Path.Combine(Root, "config", "expand_world"));
        Logger.Listeners.Add(new Tap());
        BepInEx.Bootstrap.Chainloader.Start(Root, typeof(ExpandWorld.Prefab.EWP).Assembly, typeof(UIScriptingForEWP.Plugin).Assembly);
        StandIn.World.Start();
        StandIn.Engine.Frame();
    }

    public static string Run(params string[] lines) => string.Concat(lines.Select(StandIn.Engine.Command));
    public static string Screen() => Run("screen");

    /// <summary>The number of the first control (a button, a drag region or slider, or else a text field) on the screen whose text holds the given text.</summary>
    public static int Find(string text, string screen = null, bool exact = false, bool field = false)
    {
        foreach (Match m in Regex.Matches(screen ?? Screen(), field ? @"(\d+)-?\{([^}]*)\}" : @"(\d+)-?(?:\[([^\]\n]*)\]|<([^>\n]*)>)"))
        {
            string t = m.Groups[2].Value + m.Groups[3].Value;
            if (exact ? t.Trim() == text : t.Contains(text)) return int.Parse(m.Groups[1].Value);
        }
        throw new Xunit.Sdk.XunitException($"'{text}' is not on the screen:\n{StandIn.Screen.Render()}");
    }
    public static void Click(string text, bool exact = false) => Run("click " + Find(text, null, exact));
    /// <summary>Clicks the last button with that text: the one in a popup drawn over the window.</summary>
    public static void ClickLast(string text)
    {
        var screen = Screen();
        Run("click " + Regex.Matches(screen, @"(\d+)\[" + Regex.Escape(text) + @"\]").Last().Groups[1].Value);
    }
    /// <summary>Types into the first text field after the given text on the screen.</summary>
    public static void Type(string after, string text)
    {
        var screen = Screen();
        int at = screen.IndexOf(after, StringComparison.Ordinal);
        if (at < 0) throw new Xunit.Sdk.XunitException($"'{after}' is not on the screen:\n{screen}");
        var m = Regex.Match(screen.Substring(at + after.Length), @"(\d+)-?\{");
        Run($"type {m.Groups[1].Value} {text}");
    }

    /// <summary>Writes a server file and opens its report on the Check tab; gives the file's path.</summary>
    public static string ShowFile(string file, string yaml)
    {
        string path = Path.Combine(Scripts, file);
        File.WriteAllText(path, yaml);
        Open();
        Click("Check scripts");
        Click("Read files again");
        Click(Path.GetFileNameWithoutExtension(file).Replace("expand_prefabs_", "").Replace("expand_data_", "") + " ");
        return path;
    }

    /// <summary>The Write tab in one of its modes: Scripts, Data, Groups or Keys.</summary>
    public static void Write(string mode)
    {
        Open();
        Click("Write", true);
        Click(mode, true);
    }
    /// <summary>Opens a folded list row ("&gt;  name") and leaves an open one ("▼  name") as it is.</summary>
    public static void Expand(string name)
    {
        if (Screen().Contains("[>  " + name)) Click(">  " + name);
    }

    /// <summary>Opens a fresh window: the one a test before left is closed and replaced.</summary>
    public static void Open()
    {
        if (!s_started) Start();
        Close();
        var go = UIScriptingForEWP.Plugin.Instance.gameObject;
        UnityEngine.Object.Destroy(go.GetComponent<UIScriptingForEWP.Ui.UisWindow>());
        go.AddComponent<UIScriptingForEWP.Ui.UisWindow>();
        Run("key F12 ctrl");
        UIScriptingForEWP.Net.Rpc.RequestCheck();
    }
    public static void Close()
    {
        if (UIScriptingForEWP.Ui.UisWindow.IsOpen) Run("key F12 ctrl");
    }
}
