/*
 * Plain data holders for catalog entries: field definitions, trigger choices with suggested
 * values, action groups with rule keys and defaults, and templates that create a ScriptModel
 * through a delegate.
 */
using System;
using System.Collections.Generic;

namespace UIScriptingForEWP.Model
{
    internal sealed class FieldDef
    {
        public string Key;
        public LocStr Label, Hint, Tip;
        public FieldKind Kind;
        public string[] Options;
        public bool ObjOnly;
        // shown on every entry of its kind, never offered by "+ Add argument"
        public bool Required;
        public string Default = "";

        public FieldDef(string key, FieldKind kind, LocStr label, LocStr hint, LocStr tip,
                        string def = "", params string[] options)
        {
            Key = key; Kind = kind; Label = label; Hint = hint; Tip = tip;
            // With no options passed, params gives Options an empty array rather than null.
            Default = def; Options = options;
        }
    }

    internal sealed class TriggerChoice
    {
        public string Id, Type, FixedParam, FixedPrefab;
        public LocStr Sentence;
        public LocStr ParamLabelLoc, ParamHintLoc;
        /// <summary>
        /// ParamLabel and ParamHint return null when the English text is null, and otherwise return
        /// the LocStr cast to string.
        /// </summary>
        public string ParamLabel => ParamLabelLoc.En != null ? (string)ParamLabelLoc : null;
        public string ParamHint => ParamHintLoc.En != null ? (string)ParamHintLoc : null;
        public string[] ParamOptions = Array.Empty<string>();
        public List<Suggestion> Suggest = new List<Suggestion>();
        public bool Global;
    }

    internal sealed class Suggestion
    {
        public string Key, Value;
        public LocStr Reason;
        public Suggestion(string key, string value, LocStr reason) { Key = key; Value = value; Reason = reason; }
    }

    internal sealed class ActionGroup
    {
        public string Id, EntryKind;
        public LocStr Title, Hint;
        public bool ObjOnly;
        public string[] RuleKeys = Array.Empty<string>();
        public Dictionary<string, string> Defaults = new Dictionary<string, string>();
    }

    internal sealed class Template
    {
        public LocStr Title, Hint;
        /// <summary>
        /// Build is a factory delegate, so a template holds no ScriptModel itself; each model comes
        /// from calling it.
        /// </summary>
        public Func<ScriptModel> Build;
        public bool Guided;
    }
}
