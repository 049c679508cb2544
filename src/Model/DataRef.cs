/*
 * Plain record of one data reference: name, file, id, line, flags, a string-keyed object map and a
 * linked ScriptModel.
 */
using System.Collections.Generic;

namespace UIScriptingForEWP.Model
{
    internal sealed class DataRef
    {
        public string Name;

        public string File;

        public string Id;

        public bool Mine;
        public bool Group;

        public int Line;

        public Dictionary<string, object> Map;

        public ScriptModel Model;

        public string FirstKey;
        public bool NotData;
    }
}
