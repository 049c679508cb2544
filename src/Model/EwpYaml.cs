/*
 * Checks YAML text meant for Expand World Prefabs and turns any problem into a plain, localized
 * sentence. Check first runs StructureCheck, then calls Look, which uses reflection once to find
 * the Expand World Prefabs (EWP) and YamlDotNet assemblies and build two deserializers: a strict
 * one for rule and data types and a plain one. Any deserializer exception goes to Plain, which
 * draws on YamlLine, LineText, SectionOf, Keys and Closest to add a line number, the line's text
 * and a spelling suggestion. ParseGeneric returns untyped lists and maps, which AsList, AsMap and
 * AsText read back. All reflected state lives in static fields filled on first use and never
 * refreshed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UIScriptingForEWP.Model
{
    /// <summary>
    /// Checks and plainly explains the YAML of Expand World Prefabs through its own Deserializer.
    /// Without EWP there is only the structure check.
    /// </summary>
    internal static class EwpYaml
    {
        /// <summary>
        /// Set before the try so Look runs only once; after a failed lookup the remaining fields
        /// just stay null.
        /// </summary>
        private static bool s_looked;
        private static Assembly s_asm;
        private static Type s_ruleType, s_dataType;
        private static MethodInfo s_normalize;
        /// <summary>
        /// s_strict is built with camel-case naming and EWP's converter, s_generic with neither; a
        /// non-null s_strict is what marks the typed check as ready.
        /// </summary>
        private static object s_strict, s_generic;
        private static MethodInfo s_deserTyped, s_deserGeneric;
        private static Dictionary<string, HashSet<string>> s_keys;
        /// <summary>
        /// Reading this property triggers the one-time reflection lookup.
        /// </summary>
        public static bool Available { get { Look(); return s_strict != null; } }

        private static void Look()
        {
            if (s_looked) return;
            s_looked = true;
            try
            {
                // GetName can throw for some assemblies, so a failure counts as no match rather
                // than ending the search.
                s_asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
                    { try { return a.GetName().Name == "ExpandWorldPrefabs"; } catch { return false; } });
                // Returning here leaves s_strict null, so Check reports only StructureCheck
                // results from then on.
                if (s_asm == null) { Plugin.Log.LogWarning("Expand World Prefabs assembly not found: yaml is only checked for structure."); return; }
                s_ruleType = FindType("ExpandWorld.Prefab.RuleYaml", "RuleYaml");
                s_dataType = FindType("Data.DataYaml", "DataYaml");
                var fs = FindType("Service.FilterShorthand", "FilterShorthand");
                // Looks only for a static Normalize(string); when it is absent, rule text is
                // deserialized as written.
                s_normalize = fs?.GetMethod("Normalize",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(string) }, null);
                var convType = FindType("ExpandWorld.Prefab.FlexibleYamlConverter", "FlexibleYamlConverter");
                // The YamlDotNet assembly is taken from the converter's interface first, so the
                // builder and IYamlTypeConverter types match the ones the converter implements. If
                // that fails, the code checks whether YamlDotNet is inside the EWP assembly, then
                // looks for any loaded YamlDotNet.
                Assembly yw = convType?.GetInterfaces().FirstOrDefault(i => i.Name == "IYamlTypeConverter")?.Assembly;
                if (yw == null) yw = s_asm.GetType("YamlDotNet.Serialization.DeserializerBuilder", false) != null ? s_asm :
                    AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
                        { try { return a.GetName().Name == "YamlDotNet"; } catch { return false; } });
                if (yw == null) { Plugin.Log.LogWarning("YamlDotNet not found: structure check only."); return; }
                var dbType = yw.GetType("YamlDotNet.Serialization.DeserializerBuilder");
                var cc = yw.GetType("YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention");
                var nc = yw.GetType("YamlDotNet.Serialization.INamingConvention");
                var ytc = yw.GetType("YamlDotNet.Serialization.IYamlTypeConverter");
                var deserIf = yw.GetType("YamlDotNet.Serialization.IDeserializer");
                if (dbType == null || deserIf == null) { Plugin.Log.LogWarning("YamlDotNet types not found: structure check only."); return; }
                // Instance is read as a static field first and, failing that, as a static
                // property.
                object naming = cc?.GetField("Instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null)
                                ?? cc?.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null, null);
                object b1 = Activator.CreateInstance(dbType);
                // Call returns whatever the builder method returns, and b1 is replaced with it, so
                // later calls go to that result.
                if (naming != null) b1 = Call(b1, "WithNamingConvention", nc, naming);
                // Passing true to CreateInstance lets the converter be created through a
                // non-public parameterless constructor.
                if (convType != null && ytc != null) b1 = Call(b1, "WithTypeConverter", ytc, Activator.CreateInstance(convType, true));
                s_strict = b1.GetType().GetMethod("Build", Type.EmptyTypes).Invoke(b1, null);
                object b2 = Activator.CreateInstance(dbType);
                s_generic = b2.GetType().GetMethod("Build", Type.EmptyTypes).Invoke(b2, null);
                // Picks the non-generic Deserialize(TextReader, Type) for the typed check; the
                // next line picks Deserialize(TextReader) for untyped parsing.
                s_deserTyped = deserIf.GetMethods().FirstOrDefault(m => m.Name == "Deserialize" && !m.IsGenericMethod && Sig(m, typeof(TextReader), typeof(Type)));
                s_deserGeneric = deserIf.GetMethods().FirstOrDefault(m => m.Name == "Deserialize" && !m.IsGenericMethod && Sig(m, typeof(TextReader)));
                Plugin.Log.LogInfo($"EWP yaml check ready (rules {s_ruleType != null}, data {s_dataType != null}, normalize {s_normalize != null}).");
            }
            catch (Exception ex)
            {
                // s_strict is cleared because the exception may come after it was built, for
                // example while looking up the Deserialize methods.
                Plugin.Log.LogWarning($"EWP yaml check unavailable: {ex.Message}");
                s_strict = null;
            }
        }

        /// <summary>
        /// True only when the parameter types match t exactly and in the same order.
        /// </summary>
        private static bool Sig(MethodInfo m, params Type[] t)
        {
            var p = m.GetParameters();
            return p.Length == t.Length && p.Select(x => x.ParameterType).SequenceEqual(t);
        }

        /// <summary>
        /// Prefers a one-argument overload whose parameter is exactly paramType, then falls back to
        /// any one-argument overload with that name. First throws if none exists, and Look's catch
        /// handles that.
        /// </summary>
        private static object Call(object builder, string name, Type paramType, object arg)
        {
            var ms = builder.GetType().GetMethods();
            var m = ms.FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 1 &&
                (paramType == null || x.GetParameters()[0].ParameterType == paramType))
                 ?? ms.First(x => x.Name == name && x.GetParameters().Length == 1);
            return m.Invoke(builder, new[] { arg });
        }

        /// <summary>
        /// Needs s_asm to be set. The simple-name search still returns types that did load when
        /// some types in the assembly fail to load.
        /// </summary>
        private static Type FindType(string full, string simple)
        {
            Type t = s_asm.GetType(full, false);
            if (t != null) return t;
            try { return s_asm.GetTypes().FirstOrDefault(x => x.Name == simple); }
            catch (ReflectionTypeLoadException e) { return e.Types.FirstOrDefault(x => x != null && x.Name == simple); }
        }

        /// <summary>
        /// Returns null when the text passes, or when the typed check cannot run; otherwise returns
        /// a message. data selects DataYaml over RuleYaml as the target type.
        /// </summary>
        public static string Check(string text, bool data)
        {
            string structure = StructureCheck(text);
            if (structure != null) return structure;
            Look();
            Type exact = data ? s_dataType : s_ruleType;
            // A missing deserializer or target type counts as passing, so only the structure check
            // applies.
            if (s_strict == null || s_deserTyped == null || exact == null) return null;
            try
            {
                // Only rule text is passed through Normalize; data text is deserialized unchanged.
                string norm = data || s_normalize == null ? text : (string)s_normalize.Invoke(null, new object[] { text });
                // The file is read as List<RuleYaml> or List<DataYaml>. The result is thrown away,
                // because only whether an exception occurs matters here.
                s_deserTyped.Invoke(s_strict, new object[] { new StringReader(norm), typeof(List<>).MakeGenericType(exact) });
                return null;
            }
            catch (Exception ex) { return Plain(ex, text); }
        }

        /// <summary>Parses with Expand World Prefabs' own, naming-unaware Deserializer into plain
        /// lists and maps. Null when EWP or YamlDotNet cannot be used.</summary>
        public static object ParseGeneric(string text, out string error)
        {
            error = null;
            Look();
            if (s_generic == null || s_deserGeneric == null)
            {
                error = Loc.T("misc.yaml_ewp_not_loaded", "Expand World Prefabs is not loaded, so files can't be read in detail.");
                return null;
            }
            // The result is whatever the plain deserializer builds, usually nested lists and
            // dictionaries, which AsList, AsMap and AsText unwrap.
            try { return s_deserGeneric.Invoke(s_generic, new object[] { new StringReader(text) }); }
            catch (Exception ex) { error = Plain(ex, text); return null; }
        }

        /// <summary>Field names EWP's strict Deserializer accepts per shape, used for the unknown
        /// setting warnings (rules, the parts of a rule, file data).</summary>
        public static Dictionary<string, HashSet<string>> Keys
        {
            get
            {
                // Built once and cached. Look runs first so the reflected types are known.
                if (s_keys != null) return s_keys;
                Look();
                s_keys = new Dictionary<string, HashSet<string>>();
                // The literal names are fallbacks only; AddKeys uses them just when the reflected
                // type has no public instance fields.
                AddKeys("rule", s_ruleType, EwpSchema.RuleFields.Select(f => f.Key)
                    .Concat(new[] { "prefab", "type", "types", "spawn", "swap", "poke", "objects", "bannedObjects",
                                    "exec", "terrain", "objectRpc", "clientRpc", "filter", "bannedFilter",
                                    "command", "separate", "terrainHeight" }));
                AddKeys("spawn", s_asm != null ? FindType("ExpandWorld.Prefab.SpawnYaml", "SpawnYaml") : null,
                    EwpSchema.EntryFields["spawn"].Select(f => f.Key).Concat(new[] { "position", "rotation" }));
                AddKeys("poke", s_asm != null ? FindType("ExpandWorld.Prefab.PokeYaml", "PokeYaml") : null,
                    EwpSchema.EntryFields["poke"].Select(f => f.Key));
                AddKeys("objects", s_asm != null ? FindType("ExpandWorld.Prefab.ObjectYaml", "ObjectYaml") : null,
                    EwpSchema.EntryFields["objects"].Select(f => f.Key));
                AddKeys("exec", s_asm != null ? FindType("ExpandWorld.Prefab.ExecYaml", "ExecYaml") : null,
                    EwpSchema.EntryFields["exec"].Select(f => f.Key));
                AddKeys("terrain", s_asm != null ? FindType("ExpandWorld.Prefab.TerrainYaml", "TerrainYaml") : null,
                    EwpSchema.EntryFields["terrain"].Select(f => f.Key).Concat(new[] { "position" }));
                AddKeys("data", s_dataType, new[] { "name", "ints", "floats", "strings", "longs", "bools", "hashes",
                    "vecs", "quats", "bytes", "items", "item", "position", "rotation", "containerSize", "itemAmount" });
                // filter and bannedFilter are added to the poke, objects and rule sets whichever
                // source filled those sets.
                foreach (string k in new[] { "filter", "bannedFilter" })
                { s_keys["poke"].Add(k); s_keys["objects"].Add(k); s_keys["rule"].Add(k); }
                return s_keys;
            }
        }

        internal static void AddKeys(string k, Type t, IEnumerable<string> fallback)
        {
            // Ordinal comparison, so matching is case-sensitive.
            var s = new HashSet<string>(StringComparer.Ordinal);
            if (t != null)
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    s.Add(f.Name);
            // The fallback applies when t is null or has no public instance fields.
            if (s.Count == 0)
                foreach (string x in fallback) s.Add(x);
            s_keys[k] = s;
        }

        /// <summary>Turns an EWP deserialization error into a plain sentence with the line number
        /// and the text of that line, for the popup, the list preview and the editor.</summary>
        private static string Plain(Exception ex, string text)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            // The outer exception's line is used if it has one; otherwise the first inner
            // exception that reports a line supplies it.
            long line = YamlLine(ex);
            string msg = ex.Message ?? "";
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                if (YamlLine(inner) > 0 && line <= 0) line = YamlLine(inner);
                // An outer message shorter than 3 characters is replaced by an inner exception's
                // non-empty message.
                if (!string.IsNullOrEmpty(inner.Message) && msg.Length < 3) msg = inner.Message;
            }
            string lineText = line > 0 ? Loc.F("misc.yaml_at_line", "Line {0}", line) : Loc.T("misc.yaml_at_file", "The file");
            string near = line > 0 ? LineText(text, line) : "";
            // Example: "Property 'prefabs' not found on type 'ExpandWorld.Prefab.RuleYaml'" gives
            // bad = "prefabs" and section = "rule", and Closest suggests "prefab" at distance 1.
            var unknown = System.Text.RegularExpressions.Regex.Match(
                (msg + " " + ex.InnerException?.Message),
                "Property '([^']+)' not found on type '([^']+)'");
            if (unknown.Success)
            {
                string bad = unknown.Groups[1].Value;
                string section = SectionOf(unknown.Groups[2].Value);
                HashSet<string> set;
                // When the section has no key set, the rule keys are used for the suggestion.
                string guess = Closest(bad, Keys.TryGetValue(section, out set) ? set : Keys["rule"]);
                return Loc.F("misc.yaml_unknown_setting", "{0}: '{1}' is not a setting Expand World Prefabs knows{2}.", lineText, bad, near)
                    + (guess != null ? " " + Loc.F("misc.yaml_did_you_mean", "Did you mean '{0}'?", guess) + " " : " ")
                    + Loc.T("misc.yaml_fix_rename_or_delete", "Fix: rename it or delete the line.");
            }
            // The checks run in order and the first match wins, so a message mentioning an alias
            // is never reported as a layout error.
            if (msg.Contains("alias") || msg.Contains("anchor"))
                return Loc.F("misc.yaml_alias", "{0}: a value starts with * or &{1}. Fix: put it in quotes, like prefab: \"*\".", lineText, near);
            if (msg.Contains("Mapping values are not allowed") || msg.Contains("mapping values"))
                return Loc.F("misc.yaml_mapping_value", "{0}: a value contains ': '{1}. Fix: put the whole value in quotes.", lineText, near);
            if (msg.Contains("did not find expected") || msg.Contains("While parsing") || msg.Contains("While scanning"))
                return Loc.F("misc.yaml_layout_broken", "{0}: the layout is broken{1} (indent or a missing '-'). Fix: line it up with the lines above it.", lineText, near);
            if (msg.Contains("Exception during deserialization") || msg.Contains("Failed to"))
                return Loc.F("misc.yaml_wrong_form", "{0}: a value has the wrong form{1}. Fix: check that numbers are numbers and lists are lists. ({2})", lineText, near, msg);
            // Messages that match no known pattern are shown as they are, after the line label.
            return lineText + ": " + msg + near;
        }

        /// <summary>
        /// Matches on the end of the type name; any name not matched here, including RuleYaml, maps
        /// to "rule".
        /// </summary>
        private static string SectionOf(string typeName)
        {
            if (typeName.EndsWith("SpawnYaml")) return "spawn";
            if (typeName.EndsWith("PokeYaml")) return "poke";
            if (typeName.EndsWith("ObjectYaml")) return "objects";
            if (typeName.EndsWith("ExecYaml")) return "exec";
            if (typeName.EndsWith("TerrainYaml")) return "terrain";
            if (typeName.EndsWith("DataYaml")) return "data";
            return "rule";
        }

        /// <summary>
        /// Reads the Line value of the exception's Start mark through reflection, as YamlDotNet
        /// exceptions provide it. Returns -1 when that is missing or fails.
        /// </summary>
        private static long YamlLine(Exception ex)
        {
            try
            {
                object mark = ex.GetType().GetProperty("Start")?.GetValue(ex, null);
                var p = mark?.GetType().GetProperty("Line");
                if (p != null) return Convert.ToInt64(p.GetValue(mark, null));
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// line is 1-based. The result starts with a space so it can be appended straight into a
        /// message; out-of-range lines give an empty string.
        /// </summary>
        private static string LineText(string text, long line)
        {
            string[] lines = text.Split('\n');
            if (line < 1 || line > lines.Length) return "";
            string l = lines[line - 1].TrimEnd('\r').Trim();
            // Lines longer than 70 characters are cut to 70 and get "..." appended.
            if (l.Length > 70) l = l.Substring(0, 70) + "...";
            return " (\"" + l + "\")";
        }

        /// <summary>The key closest to a wrong one, for 'did you mean ...'.</summary>
        public static string Closest(string bad, IEnumerable<string> keys)
        {
            string best = null;
            // Starting at 4 means only keys within 3 edits are suggested; on a tie the first key
            // seen wins, and null means no key is close enough.
            int bestD = 4;
            foreach (string k in keys)
            {
                int d = Distance(bad.ToLowerInvariant(), k.ToLowerInvariant());
                if (d < bestD) { bestD = d; best = k; }
            }
            return best;
        }

        /// <summary>
        /// Levenshtein edit distance, where each insertion, deletion or substitution costs 1. For
        /// example, "spwan" and "spawn" are 2 apart, because a swap of two letters counts as two
        /// substitutions.
        /// </summary>
        private static int Distance(string a, string b)
        {
            int[,] d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return d[a.Length, b.Length];
        }

        /// <summary>Catches the mistakes YAML parsers stay silent about (tab indenting, a plain * start
        /// without quotes), with the line number and what to do instead.</summary>
        public static string StructureCheck(string text)
        {
            // null counts as empty text. The first problem found is returned, with its 1-based
            // line number.
            string[] lines = (text ?? "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string l = lines[i].TrimEnd('\r');
                // The tab test comes before the comment skip, so a tab inside a comment or a value
                // is also reported.
                if (l.Contains("\t"))
                    return Loc.F("misc.yaml_tab", "Line {0}: has a TAB character. Fix: use spaces for indenting.", i + 1);
                string el = l.TrimStart();
                if (el.StartsWith("#") || el.Length == 0) continue;
                // Matches an optional "- ", a key made of letters, digits, underscores or quotes,
                // a colon, whitespace, then * followed by an optional alias name in group 2.
                var m = System.Text.RegularExpressions.Regex.Match(el, @"^(- )?[A-Za-z0-9_""]+:\s+\*([A-Za-z0-9_\-]*)");
                // Example: "prefab: *" has an empty group 2 and is reported. "prefab: *base"
                // passes only if "&base" appears somewhere in the text.
                if (m.Success && (m.Groups[2].Value.Length == 0 || !text.Contains("&" + m.Groups[2].Value)))
                    return Loc.F("misc.yaml_star_unquoted", "Line {0}: a value starts with * without quotes (\"{1}\"). Fix: write it as \"*\".", i + 1, el);
            }
            return null;
        }

        public static IEnumerable<object> AsList(object o)
        {
            var list = o as IList;
            // Anything that is not an IList yields an empty sequence instead of null.
            return list == null ? Enumerable.Empty<object>() : list.Cast<object>();
        }

        public static Dictionary<string, object> AsMap(object o)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            var dict = o as IDictionary;
            // Keys are converted with Convert.ToString, so two keys that become the same string
            // end with the later value.
            if (dict != null) foreach (DictionaryEntry e in dict) result[Convert.ToString(e.Key)] = e.Value;
            return result;
        }

        public static string AsText(object o)
        {
            // Works recursively: list items are joined with newlines, maps become "key: value"
            // pairs joined with ", ", and any other value uses Convert.ToString.
            if (o == null) return "";
            string s = o as string;
            if (s != null) return s;
            var list = o as IList;
            if (list != null) return string.Join("\n", list.Cast<object>().Select(AsText));
            if (o is IDictionary) return string.Join(", ", AsMap(o).Select(kv => kv.Key + ": " + AsText(kv.Value)));
            return Convert.ToString(o);
        }
    }
}
