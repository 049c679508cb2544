// Stand-in for BepInEx, the mod loader: plug-in attributes and metadata, paths, the plain
// [Section] / Key = value settings file, log sources and listeners, and a chainloader that loads
// plug-ins as BepInEx does (each on its own GameObject, dependencies first).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = Path.GetFullPath("run/BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Sets the folder, starts the console and LogOutput.log, and loads the plug-ins found in the assemblies.</summary>
        public static void Start(string root, params Assembly[] assemblies)
        {
            Paths.BepInExRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(Paths.ConfigPath);
            if (!Logging.Logger.Listeners.Any(l => l is DiskLogListener))
            {
                Logging.Logger.Listeners.Add(new ConsoleLogListener());
                Logging.Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
            }
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            var left = types.ToList();
            while (left.Count > 0)
            {
                // Dependencies first: a plug-in loads once each of its hard dependencies has.
                var t = left.FirstOrDefault(x => x.GetCustomAttributes<BepInDependency>()
                    .All(d => PluginInfos.ContainsKey(d.DependencyGUID) || !types.Any(o => o.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID)));
                if (t == null) break;
                left.Remove(t);
                var meta = t.GetCustomAttribute<BepInPlugin>();
                var missing = t.GetCustomAttributes<BepInDependency>().FirstOrDefault(d =>
                    d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null) { Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has a missing dependency: {missing.DependencyGUID}"); continue; }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                // Each plug-in gets a GameObject of its own, named after it. BepInEx 5 instead
                // adds every plug-in as a component of one shared manager object that is kept
                // across scene loads.
                var go = new GameObject(meta.Name);
                info.Instance = (BaseUnityPlugin)go.AddComponent(t);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }
    public interface ILogSource { string SourceName { get; } }
    public interface ILogListener : IDisposable { void LogEvent(object sender, LogEventArgs e); }
    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }
    public static class Logger { public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>(); }
    public sealed class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            foreach (var l in Logger.Listeners.ToList()) l.LogEvent(this, e);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
    internal sealed class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) { if (e.Level != LogLevel.Debug) System.Console.Error.WriteLine(e); }
        public void Dispose() { }
    }
    internal sealed class DiskLogListener : ILogListener
    {
        readonly string path;
        public DiskLogListener(string path) { this.path = path; File.WriteAllText(path, ""); }
        public void LogEvent(object sender, LogEventArgs e) => File.AppendAllText(path, e + Environment.NewLine);
        public void Dispose() { }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { internal abstract object Clamp(object v); }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T min, T max) { this.min = min; this.max = max; }
        internal override object Clamp(object v) => ((T)v).CompareTo(min) < 0 ? min : ((T)v).CompareTo(max) > 0 ? max : v;
    }
    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] values;
        public AcceptableValueList(params T[] values) { this.values = values; }
        internal override object Clamp(object v) => values.Contains((T)v) ? v : values[0];
    }
    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; Tags = tags; }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public KeyboardShortcut(KeyCode main, params KeyCode[] modifiers) { MainKey = main; Modifiers = modifiers ?? new KeyCode[0]; }
        /// <summary>
        /// In this stub, holding extra modifier keys does not stop a match. BepInEx's check fails
        /// when a modifier key that is not part of the shortcut is held down.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));
        internal static KeyboardShortcut Parse(string s)
        {
            var keys = s.Split('+').Select(k => Enum.TryParse(k.Trim(), true, out KeyCode c) ? c : KeyCode.None).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File;
        internal string Serialized()
        {
            var v = BoxedValue;
            return v is float f ? f.ToString(CultureInfo.InvariantCulture) : v is bool b ? (b ? "true" : "false") : v?.ToString() ?? "";
        }
        internal void SetSerialized(string s, Type t)
        {
            s = s.Trim();
            try
            {
                BoxedValue = t == typeof(KeyboardShortcut) ? KeyboardShortcut.Parse(s)
                    : t == typeof(string) ? s
                    : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
        }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                File?.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        static readonly List<ConfigFile> s_all = new List<ConfigFile>();
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        public ConfigFile(string path)
        {
            this.path = path;
            s_all.Add(this);
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var l = raw.Trim();
                if (l.StartsWith("[") && l.EndsWith("]")) section = l.Substring(1, l.Length - 2);
                else if (!l.StartsWith("#") && l.Contains('='))
                    read[(section, l.Substring(0, l.IndexOf('=')).Trim())] = l.Substring(l.IndexOf('=') + 1);
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// Binding a section and key that are already bound adds a second entry here, and Save then
        /// writes it twice. BepInEx returns the existing entry instead.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = description };
            e.Value = defaultValue;
            if (read.TryGetValue((section, key), out var s)) e.SetSerialized(s, typeof(T));
            e.File = this;
            entries.Add(e);
            Save();
            return e;
        }
        /// <summary>
        /// Only each entry's description and value are written. BepInEx also writes a file header
        /// and, for each setting, comment lines giving its type and default value.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var sb = new System.Text.StringBuilder();
            foreach (var g in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(g.Key).Append("]\n\n");
                foreach (var e in g)
                    sb.Append("## ").Append(e.Description?.Description ?? "").Append('\n').Append(e.Key).Append(" = ").Append(e.Serialized()).Append("\n\n");
            }
            System.IO.File.WriteAllText(path, sb.ToString());
        }
        /// <summary>A setting changed at run time, as the configuration manager would do.</summary>
        public static bool Set(string section, string key, string value)
        {
            var e = s_all.SelectMany(f => f.entries).FirstOrDefault(x => x.Section == section && x.Key == key);
            e?.SetSerialized(value, e.BoxedValue?.GetType() ?? typeof(string));
            return e != null;
        }
    }
}
