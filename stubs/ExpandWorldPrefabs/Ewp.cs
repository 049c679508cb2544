// Stand-in for the mod Expand World Prefabs (EWP): a BepInEx plug-in that reads the rules of
// config/expand_world/expand_prefabs*.yaml (again when a file changes) and runs each rule whose
// prefab and type fit when the world creates or destroys an object; its saved keys are kept in
// config/expand_world/ewp_data.yaml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ExpandWorld.Prefab
{
    [BepInPlugin("expand_world_prefabs", "Expand World Prefabs", "1.65.0")]
    public class EWP : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static string Dir => Path.Combine(Paths.ConfigPath, "expand_world");
        readonly Dictionary<string, DateTime> seen = new Dictionary<string, DateTime>();
        float nextScan;

        void Awake()
        {
            Log = Logger;
            Directory.CreateDirectory(Dir);
            new Harmony("expand_world_prefabs").PatchAll(typeof(EWP).Assembly);
            Service.DataStorage.Load();
            Reload();
        }

        void Update()
        {
            if (UnityEngine.Time.time < nextScan) return;
            nextScan = UnityEngine.Time.time + 1f;
            Reload();
        }

        /// <summary>Reads the rule files again when one was added, changed or removed.</summary>
        void Reload()
        {
            var files = Directory.GetFiles(Dir, "expand_prefabs*.yaml", SearchOption.AllDirectories).OrderBy(f => f).ToList();
            var stamps = files.ToDictionary(f => f, File.GetLastWriteTimeUtc);
            if (stamps.Count == seen.Count && stamps.All(kv => seen.TryGetValue(kv.Key, out var t) && t == kv.Value)) return;
            seen.Clear();
            foreach (var kv in stamps) seen[kv.Key] = kv.Value;
            var rules = new List<Rule>();
            // A key EWP doesn't know is skipped; a broken layout still fails the file.
            var reader = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance)
                .WithTypeConverter(new FlexibleYamlConverter()).IgnoreUnmatchedProperties().Build();
            foreach (var f in files)
            {
                try
                {
                    var yaml = reader.Deserialize<List<RuleYaml>>(Service.FilterShorthand.Normalize(File.ReadAllText(f))) ?? new List<RuleYaml>();
                    rules.AddRange(yaml.Select(Rule.From));
                }
                catch (YamlException e) { Log.LogError($"{Path.GetFileName(f)}: {e.Message}"); }
            }
            Manager.Rules = rules;
            Log.LogInfo($"Reloaded {rules.Count} rules from {files.Count} files.");
        }
    }

    public class Rule
    {
        public string Prefabs;
        public string Type;
        public string[] Args;

        internal static Rule From(RuleYaml y)
        {
            var type = (y.type ?? "").Split(',').Select(s => s.Trim()).ToArray();
            return new Rule { Prefabs = y.prefab ?? "", Type = type[0].ToLowerInvariant(), Args = type.Skip(1).ToArray() };
        }

        internal bool Fits(string prefab, string type) => Type == type &&
            (Prefabs.Length == 0 ? type == "create" : Prefabs.Split(',').Select(p => p.Trim()).Any(p => p == "*"
                || string.Equals(p, prefab, StringComparison.OrdinalIgnoreCase)
                || (p.EndsWith("*") && prefab.StartsWith(p.TrimEnd('*'), StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>What a rule runs with: the prefab it ran on and the rule's type parameters.</summary>
    public class Parameters
    {
        public readonly string Prefab;
        public readonly string[] args;
        public Parameters(string prefab, string[] args) { Prefab = prefab; this.args = args; }
    }

    public static class Manager
    {
        internal static List<Rule> Rules = new List<Rule>();
        public static int Runs;

        /// <summary>Runs one rule on an object.</summary>
        public static void Handle(Rule rule, Parameters parameters, ZDO zdo)
        {
            Runs++;
            EWP.Log?.LogDebug($"{rule.Type} {rule.Prefabs} ran on {parameters.Prefab}.");
        }

        internal static void Run(string type, ZDO zdo)
        {
            var prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab())?.name;
            if (prefab == null) return;
            foreach (var r in Rules.Where(r => r.Fits(prefab, type)).ToList())
                Handle(r, new Parameters(prefab, r.Args), zdo);
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateNewZDO))]
    static class CreatePatch
    {
        static void Postfix(ZDO __result) => Manager.Run("create", __result);
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.DestroyZDO))]
    static class DestroyPatch
    {
        static void Prefix(ZDO zdo) => Manager.Run("destroy", zdo);
    }

    /// <summary>A text field also takes a list, read as its items joined by commas; a spawn, swap or
    /// objects list also takes one-line text ('id, ...'), as one entry or as an entry of the list.</summary>
    public class FlexibleYamlConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type) => type == typeof(string) || type == typeof(List<SpawnYaml>) || type == typeof(List<ObjectYaml>);

        public object ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
        {
            if (type != typeof(string))
            {
                var entry = type.GetGenericArguments()[0];
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                if (parser.TryConsume<Scalar>(out var line)) list.Add(FromLine(entry, line.Value));
                else
                {
                    parser.Consume<SequenceStart>();
                    while (!parser.TryConsume<SequenceEnd>(out _))
                        list.Add(parser.TryConsume<Scalar>(out var one) ? FromLine(entry, one.Value) : rootDeserializer(entry));
                }
                return list;
            }
            if (parser.TryConsume<Scalar>(out var scalar)) return scalar.Value;
            parser.Consume<SequenceStart>();
            var items = new List<string>();
            while (!parser.TryConsume<SequenceEnd>(out _)) items.Add(parser.Consume<Scalar>().Value);
            return string.Join(", ", items);
        }

        // The stand-in runs no actions, so of a one-line entry only its prefab is kept.
        static object FromLine(Type entry, string line)
        {
            var e = Activator.CreateInstance(entry);
            entry.GetField("prefab").SetValue(e, line.Split(',')[0].Trim());
            return e;
        }

        public void WriteYaml(IEmitter emitter, object value, Type type, ObjectSerializer serializer)
            => emitter.Emit(new Scalar(value?.ToString() ?? ""));
    }
}

namespace Service
{
    public static class FilterShorthand
    {
        /// <summary>Line ends and tabs as YamlDotNet wants them, so a file saved on any system reads the same.</summary>
        public static string Normalize(string text) => (text ?? "").Replace("\r\n", "\n").Replace("\t", "  ");
    }

    /// <summary>EWP's saved keys, kept in ewp_data.yaml.</summary>
    public static class DataStorage
    {
        static Dictionary<string, string> Database = new Dictionary<string, string>();
        static string FilePath => Path.Combine(ExpandWorld.Prefab.EWP.Dir, "ewp_data.yaml");

        internal static void Load()
        {
            Database = File.Exists(FilePath)
                ? new Deserializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        /// <summary>An empty value removes the key.</summary>
        public static void SetValue(string key, string value)
        {
            if (string.IsNullOrEmpty(value)) Database.Remove(key);
            else Database[key] = value;
            File.WriteAllText(FilePath, new Serializer().Serialize(Database));
        }
    }
}
