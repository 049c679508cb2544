using System.Collections.Generic;

namespace UIScriptingForEWP.Model;

/// <summary>One thing the analysis noticed about a script.</summary>
internal sealed class Note
{
    /// <summary>
    /// Higher or lower meaning depends on the analysis that sets it; it is not checked here.
    /// </summary>
    public int Severity;
    public string What;
    public string Fix;
    // an offer to act on the finding - shown as a button, never applied by the analysis itself
    public string ApplyKey, ApplyValue;
    // for dropped lines: where it sat and what it read
    public string Where, From, To;

    public Note(int sev, string what, string fix, string applyKey = null, string applyValue = null)
    { Severity = sev; What = what; Fix = fix; ApplyKey = applyKey; ApplyValue = applyValue; }
}

/// <summary>Note severities: 0 a tip, 1 worth a check, 2 and above a problem.</summary>
internal static class Sev
{
    public const int Warn = 1;
}

internal sealed class ScriptReport
{
    /// <summary>
    /// Zero-based order of the script within its file, separate from Line.
    /// </summary>
    public int Index;                    // position in the file
    public int Line;                     // line in the yaml
    public string Summary;
    public string Prefab, Type, Param, Name;
    public Dictionary<string, object> Map;   // the parsed pairs, for the detail view
    public string Text;                  // the script's field lines, shown as written
    public List<Note> Notes = new();
    public List<PokeLinks.Link> Pokes = new();      // how this script's rules interact with others
    public List<PokeLinks.Link> PokedBy = new();
    public List<Legacy.Rule> Legacy = new();        // legacy names in use and their later forms
    public List<KeyValuePair<string, string>> Exprs = new();
}

internal sealed class FileReport
{
    public string File;
    /// <summary>
    /// When set, Scripts may be empty.
    /// </summary>
    public string ParseError;            // set when the whole file could not be read
    public List<ScriptReport> Scripts = new();
}
