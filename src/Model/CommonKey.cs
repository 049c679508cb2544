/*
 * Holds one key's name, type name, default text and localized hint, and joins them into a single
 * display line.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UIScriptingForEWP.Model
{
    internal sealed class CommonKey
    {
        public string Key;
        public string Type;
        public string Default;

        public LocStr Hint;
        /// <summary>
        /// The constructor leaves Needs null.
        /// </summary>
        public string[] Needs;

        public CommonKey(string key, string type, LocStr hint, string def)
        {
            Key = key;
            Type = type;
            Hint = hint;
            Default = def;
        }

        /// <summary>
        /// Two spaces follow Key, then Hint is rendered through string interpolation.
        /// </summary>
        public string Item => $"{Key}  - ({Type}) {Hint}";
    }
}
