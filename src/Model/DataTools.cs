/*
 * Parses, writes and checks data entries and value groups for a YAML scripting format of prefab
 * data. FromMap turns one parsed block into a ScriptModel of typed rows, item rows and rule
 * settings. BuildBody and BuildBlock write a model back as text, and Validate and CheckMap turn a
 * model or block into Notes about names, types, duplicates and version-gated options. Index and
 * ValueNames scan raw file texts for top-level entries; CheckMap searches the public AllRefs list,
 * which callers fill, to tell a block apart from other definitions. Public delegate fields such as
 * ComponentsOf, ItemKnown, PrefabKnown, ObjectExists and ObjectCase start with permissive defaults
 * and can be replaced, while s_comps, s_components and s_buildItems cache what the loaded scene
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UIScriptingForEWP.Model
{
    /// <summary>
    /// Every member is static, so the caches and the replaceable delegates are shared by all
    /// callers of this class.
    /// </summary>
    internal static class DataTools
    {
        // data value keys and lists
        public static readonly string[] ListKeys =
            { "ints", "floats", "strings", "longs", "bools", "hashes", "vecs", "quats", "bytes" };
        /// <summary>
        /// Top-level settings that FromMap copies as text into ScriptModel.Rule and BuildBody
        /// writes back, in this order, after the data lists; CheckMap also counts them as known
        /// settings.
        /// </summary>
        public static readonly string[] RuleKeys =
            { "containerSize", "itemAmount", "position", "rotation", "connection", "persistent", "distant", "priority" };
        /// <summary>
        /// Attributes that WriteItem writes first, in this order, for each item row; any other
        /// plain key of the row follows them.
        /// </summary>
        private static readonly string[] ItemKeys =
            { "prefab", "stack", "quality", "variant", "durability", "pos", "chance", "crafterName", "crafterID",
              "worldLevel", "equipped", "pickedUp", "cheated" };

        // The common keys the game reads (Character/Tameable/Sign/Container classes).
        // A key the game doesn't read stays usable.
        public static readonly List<CommonKey> CommonKeys = new List<CommonKey>
        {
            new CommonKey("health", "float",
                Loc.S("data.key_health", "current health of a creature or building piece"), "500"),
            new CommonKey("max_health", "float",
                Loc.S("data.key_max_health", "maximum health of a creature. Keep it 0.1 apart from health (e.g. 500 / 500.1) or the health bar glitches"), "500.1"),
            new CommonKey("level", "int",
                Loc.S("data.key_level", "creature level: 1 = no star, 2 = one star, 3 = two stars"), "2"),
            new CommonKey("tamed", "bool",
                Loc.S("data.key_tamed", "the creature is tamed"), "true"),
            new CommonKey("TamedName", "string",
                Loc.S("data.key_tamedname", "name given to a tamed creature"), "Buddy"),
            new CommonKey("HaveSaddle", "bool",
                Loc.S("data.key_havesaddle", "a tamed creature wears a saddle"), "true"),
            new CommonKey("lovePoints", "int",
                Loc.S("data.key_lovepoints", "breeding progress of a tamed creature"), "0"),
            new CommonKey("sleeping", "bool",
                Loc.S("data.key_sleeping", "the creature is asleep until disturbed"), "true"),
            new CommonKey("text", "string",
                Loc.S("data.key_text", "text on a sign"), "Welcome"),
            new CommonKey("author", "string",
                Loc.S("data.key_author", "who wrote the sign text"), "Server"),
            new CommonKey("item", "string",
                Loc.S("data.key_item", "item shown on an item stand or armor stand slot"), "SwordIron"),
            new CommonKey("variant", "int",
                Loc.S("data.key_variant", "item style / variant (item stands, shields)"), "0"),
            new CommonKey("quality", "int",
                Loc.S("data.key_quality", "item quality / upgrade level"), "1"),
            new CommonKey("stack", "int",
                Loc.S("data.key_stack", "item amount of a dropped item"), "1"),
            new CommonKey("durability", "float",
                Loc.S("data.key_durability", "item durability of a dropped item"), "100"),
            new CommonKey("crafterName", "string",
                Loc.S("data.key_craftername", "crafter name shown on an item"), "Server"),
            new CommonKey("crafterID", "long",
                Loc.S("data.key_crafterid", "crafter player id of an item"), "0"),
            new CommonKey("creator", "long",
                Loc.S("data.key_creator", "player id who built the piece (0 = nobody: anyone can remove it)"), "0"),
            new CommonKey("owner", "long",
                Loc.S("data.key_owner", "owner id (beds, wards)"), "0"),
            new CommonKey("ownerName", "string",
                Loc.S("data.key_ownername", "owner name (beds, wards)"), "Server"),
            new CommonKey("fuel", "float",
                Loc.S("data.key_fuel", "fuel in a fireplace, smelter or kiln"), "10"),
            new CommonKey("addedDefaultItems", "bool",
                Loc.S("data.key_addeddefaultitems", "true = the chest won't add its own default loot"), "true"),
            new CommonKey("spawntime", "long",
                Loc.S("data.key_spawntime", "when the object was spawned (ticks)"), "0"),
            new CommonKey("enabled", "bool",
                Loc.S("data.key_enabled", "on/off state of lights and some pieces"), "true"),
            new CommonKey("relRot", "quat",
                Loc.S("data.key_relrot", "rotation relative to the attached object (y,x,z)"), "0,0,0")
        };

        // Which components each common key needs; a key without an entry is offered for every prefab
        private static readonly Dictionary<string, string[]> KeyNeeds =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "health", new[] { "Character", "WearNTear", "Destructible", "TreeBase", "MineRock5" } },
            { "max_health", new[] { "Character" } },
            { "level", new[] { "Character" } },
            { "sleeping", new[] { "MonsterAI" } },
            { "tamed", new[] { "Tameable" } },
            { "TamedName", new[] { "Tameable" } },
            { "HaveSaddle", new[] { "Tameable" } },
            { "lovePoints", new[] { "Procreation" } },
            { "text", new[] { "Sign" } },
            { "author", new[] { "Sign" } },
            { "item", new[] { "ItemStand", "ArmorStand" } },
            { "variant", new[] { "ItemStand", "ArmorStand", "ItemDrop" } },
            { "quality", new[] { "ItemDrop" } },
            { "stack", new[] { "ItemDrop" } },
            { "durability", new[] { "ItemDrop" } },
            { "crafterName", new[] { "ItemDrop" } },
            { "crafterID", new[] { "ItemDrop" } },
            { "creator", new[] { "Piece" } },
            { "owner", new[] { "Bed", "PrivateArea" } },
            { "ownerName", new[] { "Bed", "PrivateArea" } },
            { "fuel", new[] { "Fireplace", "Smelter", "CookingStation" } },
            { "addedDefaultItems", new[] { "Container" } },
            { "enabled", new[] { "Piece" } }
        };

        // Components of the current game's prefabs (cached per prefab; unknown prefabs are cached as null).
        // The component names let a key be left out of the list when it would do nothing on that prefab
        private static readonly Dictionary<string, HashSet<string>> s_comps =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Used by Components and so by KeysFor; it defaults to InGameComponents and, being a
        /// public field, can be swapped for another lookup. A null result means the prefab's keys
        /// are not restricted.
        /// </summary>
        public static Func<string, HashSet<string>> ComponentsOf = InGameComponents;

        // Copy-paste starting points, each one becomes a new named entry
        public static readonly List<KeyValuePair<LocStr, Func<ScriptModel>>> DataTemplates = new List
            <KeyValuePair<LocStr, Func<ScriptModel>>>
        {
            T(Loc.S("data.tpl_tamed_creature", "Tamed creature"), "tamed_creature", new[]
            {
                V("bool", "tamed", "true"), V("string", "TamedName", "Buddy")
            }),
            T(Loc.S("data.tpl_creature_level", "Creature level / stars"), "two_stars", new[]
            {
                V("int", "level", "3")
            }),
            T(Loc.S("data.tpl_sign_text", "Sign text"), "sign_welcome", new[]
            {
                V("string", "text", "Welcome to the server!"), V("string", "author", "Server")
            }),
            T(Loc.S("data.tpl_chest_contents", "Chest contents"), "chest_loot", new[]
            {
                V("bool", "addedDefaultItems", "true"), I("Wood", "20"), I("Stone", "20"), I("Coins", "50")
            }),
            T(Loc.S("data.tpl_custom_health", "Custom health"), "tough_creature", new[]
            {
                V("float", "health", "1000"), V("float", "max_health", "1000.1")
            }),
            T(Loc.S("data.tpl_item_stand", "Item stand item"), "stand_sword", new[]
            {
                V("string", "item", "SwordIron"), V("int", "variant", "0"), V("int", "quality", "1")
            })
        };
        /// <summary>
        /// Each factory builds a fresh group through NewGroup with one gv row per listed name, so a
        /// model made from a template shares no rows with models made earlier.
        /// </summary>
        public static readonly List<KeyValuePair<LocStr, Func<ScriptModel>>> GroupTemplates = new List
            <KeyValuePair<LocStr, Func<ScriptModel>>>
        {
            G(Loc.S("data.tpl_all_bosses", "All boss prefabs"), "bosses",
                "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader"),
            G(Loc.S("data.tpl_all_trees", "All trees"), "trees",
                "Beech1", "Birch1", "Birch2", "Oak1", "FirTree", "Pinetree_01", "SwampTree1",
                "YggaShoot1", "YggaShoot2", "YggaShoot3", "AshlandsTree1"),
            G(Loc.S("data.tpl_ores", "Ores"), "ores",
                "rock4_copper", "MineRock_Tin", "mudpile", "mudpile2", "silvervein",
                "MineRock_Obsidian", "giant_ribs", "MineRock_Meteorite")
        };

        // Object-name knowledge, replaced once the game's objects are known
        public static Func<string, bool> ItemKnown = _ => true;
        /// <summary>
        /// Validate checks group values against this; the default accepts every name, so no 'not an
        /// object' note appears until it is replaced.
        /// </summary>
        public static Func<string, bool> PrefabKnown = _ => true;
        /// <summary>
        /// With the default false, no group is reported as hidden by an object of the same name.
        /// </summary>
        public static Func<string, bool> ObjectExists = _ => false;
        /// <summary>
        /// Expected to return the correctly cased name or null; the default null means case hints
        /// never appear and the plain 'not found' text is used instead.
        /// </summary>
        public static Func<string, string> ObjectCase = _ => null;
        /// <summary>
        /// The index CheckMap searches, both to find the block being checked and to find other
        /// entries with the same name.
        /// </summary>
        public static List<DataRef> AllRefs = new List<DataRef>();
        /// <summary>
        /// Both sets stay null until LoadBuiltIns runs with a loaded scene; BuiltInGroupIssue reads
        /// null as 'cannot check yet'.
        /// </summary>
        private static HashSet<string> s_components; // prefab component names of the game (pieces)
        private static HashSet<string> s_buildItems; // item names used as build costs

        /// <summary>
        /// Attaches the KeyNeeds entry to each CommonKey before any member runs; keys with no entry
        /// get null Needs, which KeysFor treats as fitting every prefab.
        /// </summary>
        static DataTools()
        {
            foreach (var c in CommonKeys) c.Needs = KeyNeeds.TryGetValue(c.Key, out var n) ? n : null;
        }

        // The common keys that do something on a prefab; key-less entries and prefab-less data stay unrestricted
        public static List<CommonKey> KeysFor(string prefab)
        {
            // When components are known, a key stays if it has no Needs or if any needed component
            // name is in the set: 'tamed' needs Tameable, so a prefab without it loses that key
            // while 'spawntime' stays. The unrestricted branch returns a new list, so callers can
            // change it without touching CommonKeys.
            var comps = Components(prefab);
            return comps == null
                ? new List<CommonKey>(CommonKeys)
                : CommonKeys.Where(c => c.Needs == null || c.Needs.Any(comps.Contains)).ToList();
        }

        /// <summary>
        /// Pass-through to the replaceable ComponentsOf delegate.
        /// </summary>
        public static HashSet<string> Components(string prefab) => ComponentsOf(prefab);

        // Components the running game reports on a prefab, cached. Null when the game is not loaded (the
        // common keys then stay unrestricted): multi-name specs, wildcards and functions have no picks
        private static HashSet<string> InGameComponents(string prefab)
        {
            // Trims spaces and then double quotes, so '"Wolf"' is looked up as Wolf.
            var name = (prefab ?? "").Trim().Trim('"');
            // A comma list, a wildcard or a '<...>' function names no single prefab, and without a
            // scene there is nothing to ask; none of these results is cached, so a call after the
            // scene loads gets a real answer.
            if (name.Length == 0 || name.Contains(",") || name.Contains("*") || name.Contains("<")
                || ZNetScene.instance == null)
                return null;
            // A cache hit may be null, meaning the scene had no prefab of that name.
            if (s_comps.TryGetValue(name, out var cached)) return cached;

            var go = ZNetScene.instance.GetPrefab(name);
            HashSet<string> set = null;
            // Inactive children are included (the true argument), and each component adds its
            // whole class chain, so a subclass of Character also satisfies keys that need
            // Character.
            if (go != null)
                set = new HashSet<string>(go.GetComponentsInChildren<Component>(true)
                    .Where(x => x != null).SelectMany(x => TypeChain(x.GetType())), StringComparer.Ordinal);
            // Null is cached too, so an unknown name asks the scene only once.
            s_comps[name] = set;
            return set;
        }

        // A type and its base classes by name, stopping at the Unity plumbing every component has
        private static IEnumerable<string> TypeChain(Type t)
        {
            // For a class B deriving from A deriving from MonoBehaviour this yields 'B' then 'A';
            // the stop types and object never appear, so every component does not match every key.
            while (t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                   && t != typeof(object))
            { yield return t.Name; t = t.BaseType; }
        }

        /// <summary>
        /// Matches ignoring case so Validate can find the intended key even when a row's casing
        /// differs, then compare exact casing; the first match in CommonKeys wins.
        /// </summary>
        public static CommonKey Common(string key)
            => CommonKeys.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Help text per value type, as used by the editing form; any other type, including null,
        /// falls through to an empty string.
        /// </summary>
        public static string TypeHint(string type)
        {
            switch (type)
            {
                case "int": return Loc.T("data.type_int", "Whole number. Range '2;5' or list '1,2,3' picks one at random.");
                case "long": return Loc.T("data.type_long", "Large whole number (player ids, ticks).");
                case "float": return Loc.T("data.type_float", "Number with decimals, e.g. 2.5. Range '1;3' allowed.");
                case "bool": return Loc.T("data.type_bool", "true or false (any case). Any other text is read as false. A list 'true,false' picks one at random.");
                case "string": return Loc.T("data.type_string", "Text. Functions like <pname> are filled in. A comma makes a random choice; to keep commas, put the whole text in double quotes, e.g. \"Hi, welcome\".");
                case "hash": return Loc.T("data.type_hash", "A name stored as its hash (e.g. a prefab name).");
                case "vec": return Loc.T("data.type_vec", "Position x,z,y. Missing numbers are 0, so '0,0' is fine. Or 'distance, 90deg' (and a height). A longer list picks one position at random.");
                case "quat": return Loc.T("data.type_quat", "Rotation y,x,z in degrees. Missing numbers are 0, so '90' just turns it. A longer list picks one at random.");
                case "bytes": return Loc.T("data.type_bytes", "Raw data in base64 (advanced).");
            }
            return "";
        }

        /// <summary>
        /// Builds a data-entry template: the rows are created once, and each call of the returned
        /// factory adds copies made with Copy, so created models never share row dictionaries with
        /// the template or with each other.
        /// </summary>
        private static KeyValuePair<LocStr, Func<ScriptModel>> T(LocStr title, string name, params ScriptEntry[] rows)
            => new KeyValuePair<LocStr, Func<ScriptModel>>(title, () =>
            {
                var m = new ScriptModel { Name = name };
                foreach (var r in rows) m.Entries.Add(Copy(r));
                return m;
            });

        /// <summary>
        /// Group template builder; blank values are kept as rows here, and BuildBody leaves them
        /// out when writing.
        /// </summary>
        private static KeyValuePair<LocStr, Func<ScriptModel>> G(LocStr title, string name, params string[] values)
            => new KeyValuePair<LocStr, Func<ScriptModel>>(title, () =>
            {
                var m = NewGroup(name);
                foreach (var v in values) m.Entries.Add(new ScriptEntry { Kind = "gv", V = { ["value"] = v } });
                return m;
            });

        /// <summary>
        /// A typed value row of kind 'dv'; FromMap makes one per list entry and the templates use
        /// it for their rows.
        /// </summary>
        public static ScriptEntry V(string type, string key, string value)
            => new ScriptEntry { Kind = "dv", V = { ["type"] = type, ["key"] = key, ["value"] = value } };

        /// <summary>
        /// An item row for the 'items:' list with only prefab and stack set; WriteItem writes them
        /// in ItemKeys order.
        /// </summary>
        public static ScriptEntry I(string prefab, string stack)
            => new ScriptEntry { Kind = "item", V = { ["prefab"] = prefab, ["stack"] = stack } };

        /// <summary>
        /// Copies the kind and every V pair into a new dictionary; the values are strings, so
        /// nothing mutable is shared with the source.
        /// </summary>
        private static ScriptEntry Copy(ScriptEntry e)
            => new ScriptEntry { Kind = e.Kind, V = new Dictionary<string, string>(e.V) };

        public static ScriptModel NewGroup(string name)
            => new ScriptModel { Name = name, Rule = { ["@group"] = "1" } };

        public static bool IsGroup(ScriptModel m) => m != null && m.Get("@group") == "1";

        // Parsing (generic maps; the raw text stays the source of truth)

        public static ScriptModel FromMap(Dictionary<string, object> map)
        {
            // Value groups: "valueGroup:" + "values:" list, or the old inline "value: name, a, b"
            if (map.TryGetValue("valueGroup", out var vg))
            {
                // The valueGroup text names the group; with no 'values' key the group comes back
                // with no rows.
                var m = NewGroup(EwpYaml.AsText(vg));
                if (map.TryGetValue("values", out var vs))
                {
                    // A plain string under values is split on commas, so 'a, b' gives the rows 'a'
                    // and 'b'; any other form goes through EwpYaml.AsList.
                    var items = vs is string
                        ? ((string)vs).Split(',').Select(x => (object)x.Trim())
                        : EwpYaml.AsList(vs);
                    foreach (var x in items)
                        m.Entries.Add(new ScriptEntry { Kind = "gv", V = { ["value"] = EwpYaml.AsText(x) } });
                }
                // Returns before the data lists are read, so a block holding both valueGroup and
                // name is read only as a group.
                return m;
            }
            // The old inline form, "value:" with no "name:". The first comma ends the name and
            // each later one starts a row: "bosses, Eikthyr, gd_king" gives the group "bosses"
            // with the rows "Eikthyr" and "gd_king".
            if (!map.ContainsKey("name") && map.TryGetValue("value", out var ov))
            {
                var text = EwpYaml.AsText(ov);
                // EWP reads the first comma: everything after it is the value list
                var comma = text.IndexOf(',');
                // With no comma the whole text is the name and the group stays empty.
                var m = NewGroup((comma >= 0 ? text.Substring(0, comma) : text).Trim());
                if (comma >= 0)
                    foreach (var x in text.Substring(comma + 1).Split(','))
                        m.Entries.Add(new ScriptEntry { Kind = "gv", V = { ["value"] = x.Trim() } });
                return m;
            }
            // A data entry; a missing name gives an empty name, which Validate reports.
            var s = new ScriptModel();
            s.Name = map.TryGetValue("name", out var nm) ? EwpYaml.AsText(nm) : "";
            foreach (var lk in ListKeys)
            {
                if (!map.TryGetValue(lk, out var li)) continue;
                foreach (var it in EwpYaml.AsList(li))
                {
                    string text = EwpYaml.AsText(it);
                    // Each row splits at its first comma only: 'text, Hi, all' becomes key 'text'
                    // and value 'Hi, all', and a row with no comma gets an empty value. The row
                    // type comes from the list name through Singular, e.g. 'hashes' gives 'hash'.
                    var comma = text.IndexOf(',');
                    s.Entries.Add(V(Singular(lk),
                        comma >= 0 ? text.Substring(0, comma).Trim() : text.Trim(),
                        comma >= 0 ? text.Substring(comma + 1).Trim() : ""));
                }
            }
            // Each 'items:' entry becomes an 'item' row. A scalar under 'item:' is skipped: only a
            // map there becomes the single 'item1' row.
            if (map.TryGetValue("items", out var its))
                foreach (var it in EwpYaml.AsList(its)) s.Entries.Add(ItemFromMap(it, "item"));
            // "item:" with prefab/stack under it (a map)
            if (map.TryGetValue("item", out var one) && one is System.Collections.IDictionary)
                s.Entries.Add(ItemFromMap(one, "item1"));
            // Rule settings are kept as text whatever their YAML form; keys outside the known
            // lists are not copied, and NotCopied lists them.
            foreach (var rk in RuleKeys)
                if (map.TryGetValue(rk, out var rv)) s.Rule[rk] = EwpYaml.AsText(rv);
            return s;
        }

        /// <summary>
        /// Flattens one level of nesting: 'pos:' holding 'x: 1' becomes the key 'pos.x', which
        /// WriteItem turns back into a nested block. Deeper levels are not split further.
        /// </summary>
        private static ScriptEntry ItemFromMap(object it, string kind)
        {
            var e = new ScriptEntry { Kind = kind };
            foreach (var kv in EwpYaml.AsMap(it))
            {
                if (kv.Value is System.Collections.IDictionary d) // nested item attributes become dotted keys
                    foreach (var kv2 in EwpYaml.AsMap(d))
                        e.V[kv.Key + "." + kv2.Key] = EwpYaml.AsText(kv2.Value);
                else e.V[kv.Key] = EwpYaml.AsText(kv.Value);
            }
            return e;
        }

        // The settings of a data entry that this form doesn't model, so saving would drop them
        public static List<string> NotCopied(Dictionary<string, object> map)
        {
            // The known set mirrors the keys FromMap reads, so every key this returns would be
            // lost on a round trip through the model. A null map gives an empty list.
            var known = new HashSet<string>(ListKeys.Concat(RuleKeys)
                .Concat(new[] { "name", "valueGroup", "values", "value", "items", "item" }), StringComparer.Ordinal);
            return map == null ? new List<string>() : map.Keys.Where(k => !known.Contains(k)).ToList();
        }

        /// <summary>
        /// Inverse of Plural for the ListKeys names it is called with: 'hashes' and 'bytes' are
        /// special, the rest drop the last letter, e.g. 'vecs' gives 'vec'.
        /// </summary>
        private static string Singular(string listKey)
        {
            switch (listKey)
            {
                case "hashes": return "hash";
                case "bytes": return "bytes";
                default: return listKey.Substring(0, listKey.Length - 1);
            }
        }

        /// <summary>
        /// Names the list each type is written under, e.g. 'quat' gives 'quats' and 'hash' gives
        /// 'hashes'.
        /// </summary>
        public static string Plural(string type)
        {
            switch (type)
            {
                case "hash": return "hashes";
                case "bytes": return "bytes";
                default: return type + "s";
            }
        }

        // Building text

        public static string BuildBody(ScriptModel d)
        {
            var sb = new StringBuilder();
            // A group is written as valueGroup plus a values list; blank values are dropped, and
            // nothing else of the model is written.
            if (IsGroup(d))
            {
                sb.AppendLine("- valueGroup: " + YamlWriter.Q(d.Name.Trim()));
                sb.AppendLine("  values:");
                // YamlWriter.IndentLists chooses whether list items sit two spaces deeper than
                // 'values:' or level with it.
                foreach (var g in d.Entries.Where(e => e.Kind == "gv" && e.Get("value").Trim().Length > 0))
                    sb.AppendLine((YamlWriter.IndentLists ? "    - " : "  - ") + YamlWriter.Q(g.Get("value").Trim()));
                return sb.ToString();
            }
            // The name line comes first, which is the first-key rule Index uses to tell data
            // blocks from others.
            sb.AppendLine("- name: " + YamlWriter.Q(d.Name.Trim()));
            // Types go in EwpSchema.DataTypes order with 'bytes' added at the end; a dv row whose
            // type is in neither list is not written.
            foreach (var type in EwpSchema.DataTypes.Concat(new[] { "bytes" }))
            {
                // Key first then value, the order the EWP docs show
                var rows = d.Entries.Where(e => e.Kind == "dv" && e.Get("type") == type
                    && e.Get("key").Trim().Length > 0).ToList();
                // A type with no keyed rows gets no list header at all.
                if (rows.Count == 0) continue;
                sb.AppendLine("  " + Plural(type) + ":");
                string ind = YamlWriter.IndentLists ? "  " : ""; // entry keeps the block, items step inside it
                // Each row is written back as one 'key, value' text through YamlWriter.Q, the same
                // form FromMap splits at its first comma; for key level and value 3 the text is
                // 'level, 3'.
                foreach (var r in rows)
                    sb.AppendLine("  " + ind + "- " + YamlWriter.Q(r.Get("key").Trim() + ", " + r.Get("value").Trim()));
            }
            // Item rows without a prefab are dropped.
            var items = d.Entries.Where(e => e.Kind == "item" && e.Get("prefab").Trim().Length > 0).ToList();
            if (items.Count > 0)
            {
                sb.AppendLine("  items:");
                string ind = YamlWriter.IndentLists ? "  " : "";
                // The first prefix opens each list item with '- ' and the rest prefix aligns its
                // later attributes under it.
                foreach (var it in items) WriteItem(sb, it, "  " + ind + "- ", "    " + ind);
            }
            // Only the first non-empty item1 row is written, as a map under 'item:' without a
            // dash.
            var single = d.Entries.FirstOrDefault(e => e.Kind == "item1" && e.V.Count > 0);
            if (single != null)
            { sb.AppendLine("  item:"); WriteItem(sb, single, "    ", "    "); }
            // Rule settings come last, in RuleKeys order, with blank ones skipped.
            foreach (var rk in RuleKeys)
                if (d.Get(rk).Trim().Length > 0)
                    sb.AppendLine("  " + rk + ": " + YamlWriter.Q(d.Get(rk).Trim()));
            return sb.ToString();
        }

        // An item row of the model: the known attributes first, then anything else it holds,
        // with nested groups (dotted keys, e.g. pos) written one level deeper
        private static void WriteItem(StringBuilder sb, ScriptEntry it, string first, string rest)
        {
            // Line uses the first prefix for whichever attribute is written first, so the dash
            // always lands on the first non-empty line of the item.
            bool isFirst = true;
            void Line(string text) { sb.AppendLine((isFirst ? first : rest) + text); isFirst = false; }
            // Known keys come in ItemKeys order, then the row's other plain keys in their own
            // order; dotted keys wait for the nested pass below.
            foreach (var k in ItemKeys.Concat(it.V.Keys.Where(k => !k.Contains(".") && !ItemKeys.Contains(k)).ToList()))
            {
                // Blank values write no line.
                var v = it.Get(k).Trim();
                if (v.Length > 0) Line(k + ": " + YamlWriter.Q(v));
            }
            // Dotted keys group by the text before the first dot: 'pos.x' and 'pos.y' give one
            // 'pos:' line with 'x' and 'y' beneath it, two spaces deeper than the rest prefix. A
            // null value is written as empty text.
            foreach (var g in it.V.Where(kv => kv.Key.Contains(".")).GroupBy(kv => kv.Key.Substring(0, kv.Key.IndexOf('.'))).ToList())
            {
                Line(g.Key + ":");
                foreach (var kv in g)
                    sb.AppendLine(rest + "  " + YamlWriter.Q(kv.Key.Substring(g.Key.Length + 1)) + ": " + YamlWriter.Q(kv.Value ?? ""));
            }
        }

        /// <summary>The "# UIS:" header (id and name), the "# UISDATA:" line with the encoded model, then the body</summary>
        public static string BuildBlock(ScriptModel d)
        {
            var sb = new StringBuilder();
            // Newlines in the name become spaces so the header stays on one line; a null name
            // gives an empty header name.
            sb.Append(YamlWriter.BlockTag).Append(d.Id).Append(' ').AppendLine((d.Name ?? "").Replace("\n", " ").Trim());
            // The encoded model follows DataTag on a single line, before the readable body.
            sb.Append(YamlWriter.DataTag).AppendLine(d.Encode());
            sb.Append(BuildBody(d));
            return sb.ToString();
        }

        // The Expand World Prefabs version the server runs: guards for options that came later
        private static string Ewp => Net.Rpc.ServerEwpVersion;
        /// <summary>
        /// Passes the server's version and the threshold to Legacy.Older; every version gate in
        /// this class goes through this helper.
        /// </summary>
        private static bool EwpOlder(string than) => Legacy.Older(Ewp, than);

        // Validation for a data entry
        public static List<Note> Validate(ScriptModel d, IEnumerable<DataRef> others, string ownFile = null)
        {
            var notes = new List<Note>();
            // Null others counts as none, and null refs or blocks flagged NotData are not counted
            // as entries.
            var refs = (others ?? Enumerable.Empty<DataRef>()).Where(o => o != null && !o.NotData).ToList();
            string name = (d.Name ?? "").Trim();
            // An empty name and a name with spaces or commas are checked for groups and data
            // entries alike, before the two branches split.
            if (name.Length == 0)
                notes.Add(new Note(2, Loc.T("data.no_name", "The entry has no name, so no script can use it."), Loc.T("data.fix_type_name", "Type a name, e.g. tamed_wolf.")));
            else if (name.Contains(" ") || name.Contains(","))
                notes.Add(new Note(Sev.Warn, Loc.T("data.name_spaces", "Names with spaces or commas are hard to use in scripts."), Loc.T("data.fix_name_chars", "Use letters, numbers and _ only.")));

            if (IsGroup(d))
            {
                // Group names are compared ignoring case, while data entries below must match
                // exactly.
                var sameNameGroups = refs.Where(o => o.Group
                    && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (name.Length > 0 && sameNameGroups.Count > 0)
                    notes.Add(new Note(Sev.Warn, Loc.F("data.group_also_in", "Group '{0}' is also defined in {1}. EWP joins both lists into one group (the server logs 'Duplicate value group entry').", name, Files(sameNameGroups)),
                        Loc.T("data.fix_group_join", "Fine if you meant to add to it; otherwise rename one of them.")));
                if (name.Length > 0 && ObjectExists(name))
                    notes.Add(new Note(Sev.Warn, Loc.F("data.group_named_like_object", "Group '{0}' has the same name as an object, so in prefab fields the object wins and the group is ignored there.", name),
                        Loc.F("data.fix_rename_group", "Rename the group, e.g. {0}_group.", name)));
                // Blank values are left out of every group check.
                var gvals = d.Entries.Where(e => e.Kind == "gv").Select(e => e.Get("value").Trim())
                    .Where(v => v.Length > 0).ToList();
                if (gvals.Count == 0)
                    notes.Add(new Note(2, Loc.T("data.group_empty", "The group is empty."), Loc.T("data.fix_add_value", "Add at least one value.")));
                // A repeated value counts more often when EWP picks one at random
                foreach (var dup in gvals.GroupBy(v => v, StringComparer.Ordinal).Where(x => x.Count() > 1))
                    notes.Add(new Note(0, Loc.F("data.group_dup_value", "'{0}' is in the group {1} times, so it is picked more often when one value is picked at random. In a prefab field the copies count once.", dup.Key, dup.Count()),
                        Loc.T("data.fix_fine_if_intended", "Fine if intended.")));
                // Each value is checked as a '<name>' reference, then as a wildcard, then as an
                // object name; only the first matching form applies.
                foreach (var v in gvals)
                {
                    if (v.StartsWith("<") && v.EndsWith(">"))
                    {
                        // Strips the angle brackets, so '<bosses>' is checked as 'bosses'.
                        var gn = v.Substring(1, v.Length - 2);
                        // EWP keeps an unknown <name> as plain text; built-in group names are never read as data entries
                        var issue = BuiltInGroupIssue(gn);
                        // BuiltInGroupIssue gives '' for a usable built-in name, a message for a
                        // known problem, or null when nothing is known. A note appears unless the
                        // name is a scripted group or a usable built-in; a null issue falls back
                        // to the 'missing group' text.
                        if (!Analyzer.GroupNames.Contains(gn) && issue != "")
                            notes.Add(new Note(Sev.Warn, issue ?? Loc.F("data.group_ref_missing", "'{0}' points to a group that doesn't exist, so it stays as that text.", v),
                                Loc.T("data.fix_check_group_name", "Check the group name.")));
                    }
                    else if (v.Contains("*"))
                        // Wildcards inside a group used as an object list are read as plain text
                        notes.Add(new Note(Sev.Warn, Loc.F("data.group_wildcard", "'{0}': wildcards don't work inside a group used as an object list (they are read as plain text there).", v),
                            Loc.T("data.fix_list_objects", "List the objects by name, or put the wildcard straight into the prefab field.")));
                    else if (!PrefabKnown(v))
                    {
                        // A case-corrected name gives a warning naming the spelling the game uses;
                        // otherwise the value may simply not be an object, so the note stays mild.
                        string fix = ObjectCase(v);
                        if (fix != null) notes.Add(new Note(Sev.Warn, Loc.F("data.object_case", "'{0}': object names are case-sensitive; the game calls it '{1}'.", v, fix), Loc.F("data.fix_write", "Write {0}.", fix)));
                        else notes.Add(new Note(0, Loc.F("data.not_an_object", "'{0}' is not an object in this game.", v), Loc.T("data.fix_non_object_values", "Fine for non-object values (biomes, text); otherwise check the spelling.")));
                    }
                }
                // Groups stop here: the checks below are for data entries only.
                return notes;
            }

            // Other data entries with exactly the same name (ordinal compare), groups excluded.
            var same = refs.Where(o => !o.Group && string.Equals(o.Name, name, StringComparison.Ordinal)).ToList();
            if (name.Length > 0 && same.Count > 0)
            {
                // EWP builds the data table one file at a time: the last copy read wins
                string winner = (ownFile != null) ? LastLoaded(same.Select(t => t.File).Concat(new[] { ownFile })) : null;
                // ownFile is added to the candidates so the current block takes part in the
                // load-order ranking by LastLoaded; without it the note cannot name the file that
                // wins.
                notes.Add(new Note(Sev.Warn, winner != null ? Loc.F("data.dup_entry_last_file", "'{0}' is also a data entry in {1}. Both load: the server logs 'Duplicate data entry' and only one is used (the copy in {2}, which loads last).", name, Files(same), winner) :
                    Loc.F("data.dup_entry", "'{0}' is also a data entry in {1}. Both load: the server logs 'Duplicate data entry' and only one is used (the one loaded last).", name, Files(same)),
                    Loc.T("data.fix_rename_one", "Rename one of them if they are meant to be different.")));
            }

            // Duplicates below are grouped by Family plus key, so a bool 'tamed' and an int
            // 'tamed' fall into the same 'int|tamed' group and get the shared-list note, while a
            // string 'tamed' does not.
            var rows = d.Entries.Where(e => e.Kind == "dv").ToList();
            // One key list: two rows with the same key (even different types, e.g. tamed bool and an int with the
            // same name) leave only the last one
            foreach (var dup in rows.Where(r => r.Get("key").Trim().Length > 0)
                .GroupBy(r => Family(r.Get("type")) + "|" + r.Get("key").Trim(), StringComparer.Ordinal)
                .Where(g => g.Count() > 1))
                notes.Add(new Note(2, dup.Select(r => r.Get("type")).Distinct().Count() > 1
                        ? Loc.F("data.dup_key_shared", "The key '{0}' is set twice (int, bool and hash keys share one list). Only the last one is used.", dup.First().Get("key").Trim()) :
                           Loc.F("data.dup_key", "The key '{0}' is set twice. Only the last one is used.", dup.First().Get("key").Trim()),
                    Loc.T("data.fix_remove_row", "Remove one of the rows.")));
            foreach (var r in rows)
            {
                // Key and value are trimmed for the checks; the type is compared as stored.
                string type = r.Get("type"), key = r.Get("key").Trim(), val = r.Get("value").Trim();
                // A row without a key gets its note and skips every other check.
                if (key.Length == 0)
                { notes.Add(new Note(2, Loc.T("data.row_no_key", "A value row has no key."), Loc.T("data.fix_pick_key", "Pick a key from the list or type one."))); continue; }
                // The case-insensitive match finds the intended common key, and the exact-case
                // compare then decides between the casing note and the type note.
                var ck = Common(key);
                // Wrong capitalization: EWP reads Dictionary<string, ...>, so the key is not found
                if (ck != null && ck.Key != key)
                    notes.Add(new Note(Sev.Warn, Loc.F("data.wrong_key_case", "Keys are case-sensitive: the game uses '{0}', not '{1}'.", ck.Key, key), Loc.F("data.fix_write", "Write {0}.", ck.Key)));
                else if (ck != null && Family(ck.Type) != Family(type))
                    notes.Add(new Note(2, Loc.F("data.wrong_key_type", "'{0}' is a {1} in the game, but this row says {2}. The game won't read it.", key, ck.Type, type), Loc.F("data.fix_change_type", "Change the type to {0}.", ck.Type)));
                // Values holding '<' contain functions filled in later, so their format cannot be
                // checked now; the item check below is skipped for them too.
                if (!val.Contains("<"))
                {
                    switch (type)
                    {
                        // Ranges and lists are split by AllParts, so '2;5' and '1,2,3' pass with
                        // each part parsing as long; an empty value passes because no part is
                        // left.
                        case "int": case "long":
                            if (!AllParts(val, s => long.TryParse(s, out _)))
                                notes.Add(new Note(2, Loc.F("data.needs_whole_number", "'{0}' needs a whole number (now '{1}').", key, val), Loc.T("data.fix_whole_number", "e.g. 3, or a range 2;5.")));
                            break;
                        case "float":
                            // Parsed with the invariant culture: '2.5' passes, and '2,5' also
                            // passes, as a list of 2 and 5.
                            if (!AllParts(val, s => float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)))
                                notes.Add(new Note(2, Loc.F("data.needs_number", "'{0}' needs a number (now '{1}').", key, val), Loc.T("data.fix_number_dot", "e.g. 2.5 (use a dot).")));
                            break;
                        case "bool":
                            // EWP parses bools with TryParse: anything else is read as false
                            var badBool = val.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0 && !bool.TryParse(s, out _)).ToList();
                            if (badBool.Count > 0)
                                notes.Add(new Note(Sev.Warn, Loc.F("data.read_as_false", "'{0}': '{1}' is read as false. Only true or false (any case) count.", key, badBool[0]), Loc.T("data.fix_true_false", "Write true or false.")));
                            break;
                        case "vec": case "quat":
                            // EWP reads these with float.TryParse: unparsable parts become 0
                            var parts = val.Split(',').Select(s => s.Trim()).ToList();
                            string badPart = null;
                            string angleWith = null;
                            // The loop stops at the first bad part. Only positions 1, 4, 7 and so
                            // on (pi % 3 == 1) may hold an angle: in '1.5,45deg,2' the part
                            // '45deg' is at position 1 and is kept in angleWith, while '45deg' at
                            // position 0 is a bad part.
                            for (int pi = 0; pi < parts.Count && badPart == null; pi++)
                            {
                                if (parts[pi].Length == 0) continue;
                                if (float.TryParse(parts[pi], System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out _)) continue;
                                // The second part of each x,z,y group may be an angle, e.g. "75deg" or
                                // "1.5,45deg,2" (needs EWP 1.63)
                                if (type == "vec" && pi % 3 == 1 && IsAngle(parts[pi])) angleWith = angleWith ?? parts[pi];
                                else badPart = parts[pi];
                            }
                            // A bad part outranks the version note, and the version note names the
                            // first angle part found.
                            if (badPart != null)
                                notes.Add(new Note(Sev.Warn, Loc.F("data.not_a_number_zero", "'{0}': '{1}' is not a number, so it is read as 0.", key, badPart),
                                    type == "vec" ? Loc.T("data.fix_write_vec", "Write x,z,y, e.g. 0,0,1 (or distance, 90deg).") : Loc.T("data.fix_write_quat", "Write y,x,z degrees, e.g. 90,0,0.")));
                            else if (angleWith != null && EwpOlder("1.63"))
                                notes.Add(new Note(Sev.Warn, Loc.F("data.angle_needs_163", "'{0}': the 'distance, {1}' form needs Expand World Prefabs 1.63+ (this server runs {2}).", key, angleWith, Ewp),
                                    Loc.T("data.fix_xzy_numbers", "Write x,z,y numbers instead.")));
                            break;
                    }
                    // Only string rows with the exact key 'item' are checked against ItemKnown.
                    if (key == "item" && type == "string" && val.Length > 0 && !ItemKnown(val))
                        notes.Add(new Note(Sev.Warn, Loc.F("data.not_an_item", "'{0}' is not an item in this game.", val), Loc.T("data.fix_pick_item_list", "Pick an item from the list.")));
                }
            }
            foreach (var it in d.Entries.Where(e => e.Kind == "item"))
            {
                string prow = it.Get("prefab").Trim();
                // An item row without a prefab gets its note; a name with '<' or '*' is not
                // checked against the item list.
                if (prow.Length == 0)
                { notes.Add(new Note(2, Loc.T("data.item_row_empty", "An item row has no item."), Loc.T("data.fix_pick_item", "Pick an item.")));
                }
                else if (!prow.Contains("<") && !prow.Contains("*") && !Analyzer.GroupNames.Contains(prow)
                    && BuiltInGroupIssue(prow) != "" && !ItemKnown(prow))
                {
                    // Reached only for a plain name that is neither a scripted group nor a usable
                    // built-in group and that ItemKnown rejects; a null issue from
                    // BuiltInGroupIssue also counts as not usable.
                    string fix = ObjectCase(prow);
                    notes.Add(fix != null
                        ? new Note(Sev.Warn, Loc.F("data.item_case", "'{0}': item names are case-sensitive; the game calls it '{1}'.", prow, fix), Loc.F("data.fix_write", "Write {0}.", fix))
                        : new Note(Sev.Warn, Loc.F("data.not_an_item", "'{0}' is not an item in this game.", prow), Loc.T("data.fix_pick_item_chest", "Pick an item from the list (only items can go in a chest).")));
                }
                string stack = it.Get("stack").Trim();
                if (stack.Length > 0 && !stack.Contains("<"))
                {
                    // The amount may be a range or list, so '5;10' passes when each part is an
                    // int; values with '<' were skipped above.
                    bool ok = AllParts(stack, s => int.TryParse(s, out _));
                    if (!ok)
                        notes.Add(new Note(2, Loc.F("data.item_amount_whole", "Item '{0}': amount must be a whole number (now '{1}').", prow, stack), Loc.T("data.fix_amount", "e.g. 10, or 5;10.")));
                }
            }
            // A single number warns, e.g. '4'; '4,2' and values holding '<' do not.
            string sz = d.Get("containerSize").Trim();
            // A single number: warn that no rows are given
            if (sz.Length > 0 && !sz.Contains("<") && !sz.Contains(","))
                notes.Add(new Note(Sev.Warn, Loc.F("data.container_one_number", "containerSize '{0}' has one number; with no rows given no items are placed.", sz), Loc.T("data.fix_container_size", "Write columns,rows, e.g. 4,2, or leave it out to use the chest's own size.")));

            // item: exists only since Expand World Prefabs 1.63
            if (d.Entries.Any(e => e.Kind == "item1") && EwpOlder("1.63"))
                notes.Add(new Note(Sev.Warn, Loc.F("data.single_item_needs_163", "The single 'item:' setting needs Expand World Prefabs 1.63+ (this server runs {0}).", Ewp), Loc.T("data.fix_items_list", "Use an 'items:' list instead.")));
            // 'Sets nothing' needs no dv rows, no item or item1 rows, and only '@' rule keys; a dv
            // row with a blank key still counts as a row here.
            if (rows.Count == 0 && !d.Entries.Any(e => e.Kind == "item" || e.Kind == "item1")
                && d.Rule.Keys.All(k => k.StartsWith("@")))
                notes.Add(new Note(Sev.Warn, Loc.T("data.sets_nothing", "The entry sets nothing."), Loc.T("data.fix_add_value_or_item", "Add a value or an item.")));
            return notes;
        }

        /// <summary>
        /// Splits on both ';' and ',', trims and drops blanks, so '5;10' checks '5' and '10'. All
        /// over an empty list is true, so '' and ';' pass.
        /// </summary>
        private static bool AllParts(string v, Func<string, bool> ok)
        {
            var parts = v.Split(new[] { ';', ',' }).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            return parts.All(ok);
        }

        // bool and hash entries share the int key list
        private static string Family(string type)
            => type == "bool" || type == "hash" ? "int" : (type ?? "");

        // An angle part of a vec ("75deg" or "1.5rad"): EWP only reads it in the y slot and needs 1.63+
        private static bool IsAngle(string s)
        {
            // At least four characters so something precedes the unit, which matches ignoring
            // case: '1.5rad' checks '1.5' and passes, while 'deg' alone fails.
            if (s.Length < 4 || !(s.EndsWith("deg", StringComparison.OrdinalIgnoreCase) || s.EndsWith("rad", StringComparison.OrdinalIgnoreCase)))
                return false;
            return float.TryParse(s.Substring(0, s.Length - 3).Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// Lists up to three distinct 'file (line N)' labels; a ref with no line shows only the
        /// file.
        /// </summary>
        private static string Files(List<DataRef> refs)
        {
            var shown = string.Join(", ", refs.Select(r => r.Line > 0 ? Loc.F("data.file_at_line", "{0} (line {1})", r.File, r.Line) : r.File).Distinct().Take(3));
            // The extra count uses refs, not distinct labels: five refs give the first three
            // labels and '2 more'.
            return refs.Count > 3 ? Loc.F("data.files_and_more", "{0} and {1} more", shown, refs.Count - 3) : shown;
        }

        /// <summary>The definition EWP keeps when several define the same name: the last one loaded.
        /// Load order: the "data" folder first, then other files, then expand_prefabs* files last;
        /// shallower paths come before deeper ones, then the names decide</summary>
        private static string LastLoaded(IEnumerable<string> files)
            => files.Where(f => !string.IsNullOrEmpty(f))
                .OrderBy(f => LoadRank(f)).ThenBy(f => f.Count(ch => ch == '/'))
                .ThenBy(f => f, StringComparer.OrdinalIgnoreCase).LastOrDefault();

        /// <summary>
        /// Backslashes become slashes first. Paths under 'data/' rank 0, files named
        /// expand_prefabs* rank 2 and all others 1; LastLoaded then sorts by rank, slash count and
        /// name ignoring case and takes the last, so of 'data/a.yaml' and 'expand_prefabs.yaml' the
        /// second wins.
        /// </summary>
        private static int LoadRank(string f)
        {
            var s = (f ?? "").Replace('\\', '/');
            var file = s.Substring(s.LastIndexOf('/') + 1);
            if (s.StartsWith("data/", StringComparison.OrdinalIgnoreCase)) return 0;
            return file.StartsWith("expand_prefabs", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        }

        // Built-in groups (see EwpSchema.PrefabGroups): a scripted entry with the same name is never seen in
        // prefab fields, and a <name> reference to one is never read as a data entry. The game's prefabs add
        // groups by component type name and by build-cost material
        private static void LoadBuiltIns()
        {
            // Runs once: after the sets are filled, later calls return at once; with no scene it
            // returns and tries again on the next call.
            if (s_components != null || ZNetScene.instance == null) return;
            // Both sets ignore case, unlike the ordinal per-prefab cache used for keys.
            var comps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var mats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<Component>();
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                // One list is reused for every prefab; a prefab whose lookup throws is skipped
                // rather than stopping the scan.
                try { go.GetComponentsInChildren(list); } catch { continue; }
                foreach (var c in list)
                {
                    if (c == null) continue;
                    // Only the exact class name is added here, not its base classes as TypeChain
                    // gives.
                    comps.Add(c.GetType().Name);
                    // Build-cost materials are the names of the required items' game objects on
                    // each Piece.
                    if (c is Piece p && p.m_resources != null)
                        foreach (var req in p.m_resources)
                            if (req != null && req.m_resItem != null) mats.Add(req.m_resItem.gameObject.name);
                }
            }
            s_components = comps;
            s_buildItems = mats;
        }

        /// <summary>Why a possible group name is not usable in a prefab field: "" when it is (or cannot be checked
        /// without the game), null when nothing is known</summary>
        public static string BuiltInGroupIssue(string name)
        {
            // Empty or null input means nothing is known, so null.
            name = (name ?? "").Trim();
            if (name.Length == 0) return null;
            // "creature" and "structure" are reserved names EWP always knows
            if (name.Equals("creature", StringComparison.OrdinalIgnoreCase)
                || name.Equals("structure", StringComparison.OrdinalIgnoreCase))
                return "";
            // The schema list is matched ignoring case, and '*' is kept out of that match.
            if (name != "*" && EwpSchema.PrefabGroups.Contains(name, StringComparer.OrdinalIgnoreCase)) return "";
            // The game-defined groups come from the running game's prefabs (components and materials); when the
            // game is not loaded, the name is accepted rather than falsely flagged
            LoadBuiltIns();
            // 'material_' is 9 characters, so 'material_Wood' checks 'Wood': a WearNTear material
            // type name passes at once; otherwise an unloaded game passes, an unused material
            // gives a message, and a used one passes only when the server is not older than the
            // gate.
            if (name.StartsWith("material_", StringComparison.OrdinalIgnoreCase))
            {
                var m = name.Substring(9);
                if (Enum.GetNames(typeof(WearNTear.MaterialType)).Contains(m, StringComparer.OrdinalIgnoreCase)) return "";
                if (s_buildItems == null) return "";
                if (!s_buildItems.Contains(m)) return Loc.F("data.material_unused", "'{0}': no building uses '{1}' as a material, so this group is empty.", name, m);
                return EwpOlder("1.63")
                    ? Loc.F("data.material_needs_163", "'{0}': build-cost material groups need Expand World Prefabs 1.63+ (this server runs {1}).", name, Ewp)
                    : "";
            }
            // 'itemtype_' is also 9 characters; the rest must name an ItemDrop item type, matched
            // ignoring case, or the group would be empty.
            if (name.StartsWith("itemtype_", StringComparison.OrdinalIgnoreCase))
            {
                if (Enum.GetNames(typeof(ItemDrop.ItemData.ItemType)).Contains(name.Substring(9), StringComparer.OrdinalIgnoreCase)) return "";
                return Loc.F("data.not_item_type", "'{0}': '{1}' is not an item type, so this group is empty.", name, name.Substring(9));
            }
            // Plain names: null without the component list, '' when some prefab has a component of
            // that class name, null otherwise.
            if (s_components == null) return null;
            return s_components.Contains(name) ? "" : null;
        }

        /// <summary>Checks over a whole data block: unknown settings (a near miss usually means a typo), object
        /// settings, version guards, then the entry's own validation. otherNames limit which indexed entries count
        /// as others when this block is not indexed. Every check is a judgment call, never an error.</summary>
        public static List<Note> CheckMap(Dictionary<string, object> map, IEnumerable<string> otherNames)
        {
            // Notes from this block's own settings come first, then LegacyData, then Validate on
            // the model built from the same map.
            var notes = new List<Note>();
            // Which indexed entry this block is: its own DataRef wins even when another block holds the same name
            var self = AllRefs.FirstOrDefault(r => ReferenceEquals(r.Map, map));
            // An indexed block compares against every other indexed ref; an unindexed one excludes
            // refs of the same map and, when otherNames is given, keeps only refs with those
            // names.
            var others = self != null
                ? AllRefs.Where(r => !ReferenceEquals(r, self))
                : AllRefs.Where(r => !ReferenceEquals(r.Map, map) && (otherNames == null || otherNames.Contains(r.Name)));
            // The NotData note is gated the same way Index sets the flag, so it only appears on
            // servers new enough to read blocks this way.
            if (self != null && self.NotData && !EwpOlder("1.57"))
                notes.Add(new Note(Sev.Warn, Loc.F("data.read_as_script", "EWP reads this block as a script, not as data, because its first setting is '{0}'.", self.FirstKey),
                    Loc.T("data.fix_name_to_top", "Move the 'name:' line to the top of the block.")));
            // Before 1.57 data in expand_prefabs* files and in subfolders is not read
            if (self != null && EwpOlder("1.57"))
            {
                // The path is normalized to slashes; more than one slash counts as a subfolder for
                // the older servers.
                var sf = (self.File ?? "").Replace('\\', '/');
                if (sf.Substring(sf.LastIndexOf('/') + 1).StartsWith("expand_prefabs", StringComparison.OrdinalIgnoreCase))
                    notes.Add(new Note(Sev.Warn, Loc.F("data.prefabs_file_needs_157", "Data in expand_prefabs files needs Expand World Prefabs 1.57+ (this server runs {0}), so this entry is not loaded.", Ewp),
                        Loc.T("data.fix_move_to_data_file", "Move it to an expand_data file.")));
                else if (sf.Count(ch => ch == '/') > 1)
                    notes.Add(new Note(Sev.Warn, Loc.F("data.subfolder_needs_157", "Files in subfolders are read by Expand World Prefabs 1.57+ only (this server runs {0}), so this entry is not loaded.", Ewp),
                        Loc.T("data.fix_move_up", "Move the file up to the main folder.")));
            }
            // Known keys are the schema's data keys plus the rule keys, the item forms and name;
            // group keys are skipped in the loop below.
            var known = new HashSet<string>(EwpYaml.Keys["data"], StringComparer.Ordinal);
            foreach (var k in RuleKeys.Concat(new[] { "item", "items", "name" })) known.Add(k);
            foreach (var key in map.Keys)
            {
                if (known.Contains(key) || key == "valueGroup" || key == "values" || key == "value") continue;
                // EwpYaml.Closest suggests a near known key, so a typo gets a rename hint instead
                // of a delete hint.
                string close = EwpYaml.Closest(key, known);
                notes.Add(new Note(2, Loc.F("data.not_a_data_setting", "'{0}' is not a data setting, so it is ignored.", key),
                    close != null ? Loc.F("data.fix_rename_to", "Rename it to '{0}'.", close) : Loc.T("data.fix_delete_it", "Delete it.")));
            }
            // persistent/distant/priority apply to object entries the mod spawns or finds in the world
            var objOnly = new[] { "persistent", "distant", "priority" }.Where(map.ContainsKey).ToList();
            if (objOnly.Count > 0)
                notes.Add(new Note(0, Loc.F("data.object_settings", "Object settings: {0}.", string.Join("; ", objOnly.Select(k =>
                    k == "persistent" ? Loc.T("data.persistent_explained", "persistent = saved with the world")
                    : k == "distant" ? Loc.T("data.distant_explained", "distant = always sent to players, even far away")
                    : Loc.T("data.priority_explained", "priority = Default, Prioritized, Solid or Terrain (any case)")))),
                    Loc.T("data.fix_nothing", "Nothing to change.")));
            // Only true/false are read; other text keeps its default
            foreach (var key in new[] { "persistent", "distant" })
                if (map.TryGetValue(key, out var bv))
                {
                    // Only the first bad part is named; blank parts and parts with '<' are
                    // skipped.
                    var bad = EwpYaml.AsText(bv).Split(',').Select(s => s.Trim())
                        .FirstOrDefault(s => s.Length > 0 && !s.Contains("<") && !bool.TryParse(s, out _));
                    if (bad != null)
                        notes.Add(new Note(Sev.Warn, Loc.F("data.read_as_false", "'{0}': '{1}' is read as false. Only true or false (any case) count.", key, bad), Loc.T("data.fix_true_false", "Write true or false.")));
                }
            if (map.TryGetValue("priority", out var pv))
            {
                var bad = EwpYaml.AsText(pv).Trim();
                // Enum.TryParse ignores case here, so 'solid' passes as well as 'Solid'.
                if (bad.Length > 0 && !Enum.TryParse<ZDO.ObjectType>(bad, true, out _))
                    notes.Add(new Note(Sev.Warn, Loc.F("data.not_a_priority", "'priority: {0}' is not a priority, so it is ignored.", bad), Loc.T("data.fix_priority_values", "Use Default, Prioritized, Solid or Terrain.")));
            }
            // EWP reads single "item:" values since 1.63
            if (map.ContainsKey("item") && EwpOlder("1.63"))
                notes.Add(new Note(Sev.Warn, Loc.F("data.item_needs_163", "'item:' needs Expand World Prefabs 1.63+ (this server runs {0}).", Ewp), Loc.T("data.fix_items_list", "Use an 'items:' list instead.")));
            // Validate gets self's file, so duplicate-name notes can name the copy that loads
            // last.
            notes.AddRange(LegacyData(map));
            notes.AddRange(Validate(FromMap(map), others, self?.File));
            return notes;
        }

        /// <summary>Older forms that still work but can be simplified: chest contents stored as coded text
        /// under "strings"</summary>
        public static List<Note> LegacyData(Dictionary<string, object> map)
        {
            var notes = new List<Note>();
            // Only for servers not older than the gate, and only when a 'strings' list exists.
            if (EwpOlder("1.63") || !map.TryGetValue("strings", out var sv)) return notes;
            // A row counts as coded when it starts 'items,' and has text after it: 'items, abc'
            // counts, 'items,' alone does not; Substring(6) skips 'items,'.
            bool coded = EwpYaml.AsList(sv).Any(x => EwpYaml.AsText(x).Trim().StartsWith("items,", StringComparison.OrdinalIgnoreCase)
                && EwpYaml.AsText(x).Trim().Substring(6).Trim().Length > 0);
            if (coded)
                notes.Add(new Note(0, Loc.T("data.older_coded_items", "Older form: chest contents stored as coded text ('strings: - items, <code>'). It still works."), Loc.T("data.fix_coded_items", "For an exact copy, move the same code to 'bytes: - items, <code>'. To edit by hand, use an 'items:' list, which rolls the items each spawn.")));
            return notes;
        }

        // File index: top-level entries of the files that have any
        public static List<DataRef> Index(IEnumerable<KeyValuePair<string, string>> files, Func<string, bool> isMine)
        {
            // Files that fail to parse are skipped without a note.
            var list = new List<DataRef>();
            foreach (var f in files)
            {
                string err;
                var doc = EwpYaml.ParseGeneric(f.Value, out err);
                if (doc == null) continue;
                // Map each top-level entry to the dash line that opened it, for "open file at line"
                var lines = f.Value.Replace("\r", "").Split('\n');
                var dashes = new List<int>();
                // Lines starting '- ' at column 0 are taken as top-level entry starts, numbered
                // from 1; the n-th entry is paired with the n-th such line, and entries beyond
                // them get 0.
                for (int i = 0; i < lines.Length; i++) if (lines[i].StartsWith("- ")) dashes.Add(i + 1);
                int gi = 0;
                foreach (var it in EwpYaml.AsList(doc))
                {
                    var map = EwpYaml.AsMap(it);
                    int at = gi < dashes.Count ? dashes[gi] : 0; gi++;
                    // The key from the source line keeps the written order; when no line is known,
                    // the map's first key is used.
                    string first = at > 0 ? FirstKey(lines[at - 1]) : null;
                    if (first == null) first = map.Keys.FirstOrDefault();
                    // A block counts as not data when its first key is anything but name,
                    // valueGroup or value (ignoring case); the flag is stored only for servers not
                    // older than the gate.
                    bool notData = first != null && !first.Equals("name", StringComparison.OrdinalIgnoreCase)
                        && !first.Equals("valueGroup", StringComparison.OrdinalIgnoreCase)
                        && !first.Equals("value", StringComparison.OrdinalIgnoreCase);
                    // Entries with neither name nor valueGroup, such as inline 'value:' groups,
                    // are not indexed.
                    if (map.TryGetValue("name", out var n))
                        list.Add(new DataRef { Name = EwpYaml.AsText(n), File = f.Key, Mine = isMine(f.Key), Map = map,
                            Line = at, FirstKey = first, NotData = notData && !EwpOlder("1.57") });
                    else if (map.TryGetValue("valueGroup", out var g))
                        list.Add(new DataRef { Name = EwpYaml.AsText(g), File = f.Key, Mine = isMine(f.Key), Map = map,
                            Line = at, Group = true, FirstKey = first, NotData = notData && !EwpOlder("1.57") });
                }
            }
            return list;
        }

        private static string FirstKey(string line)
        {
            // Drops a trailing comment after '#' and the list dash: '- name: wolf # x' gives
            // 'name', and a quoted key loses its quotes. A blank line, a nested dash or no key
            // before a colon gives null.
            var s = (line ?? "").Split('#')[0].Trim();
            if (s.StartsWith("- ")) s = s.Substring(2).TrimStart();
            var colon = s.IndexOf(':');
            if (s.Length == 0 || s.StartsWith("-") || colon <= 0) return null;
            return s.Substring(0, colon).Trim().Trim('"', '\'');
        }

        /// <summary>Names EWP registers from "value:" list entries (the text before the first comma of each
        /// entry). Entries with "name" or "valueGroup" are skipped</summary>
        public static List<string> ValueNames(IEnumerable<KeyValuePair<string, string>> files)
        {
            var names = new List<string>();
            foreach (var f in files)
            {
                // A plain text search skips parsing files that cannot hold a 'value:' entry.
                if ((f.Value ?? "").IndexOf("value:", StringComparison.Ordinal) < 0) continue;
                string err;
                var doc = EwpYaml.ParseGeneric(f.Value, out err);
                if (doc == null) continue;
                foreach (var it in EwpYaml.AsList(doc))
                {
                    var map = EwpYaml.AsMap(it);
                    // Only the inline form is counted: entries with name or valueGroup are skipped
                    // even when they hold 'value'.
                    if (!map.TryGetValue("value", out var v) || map.ContainsKey("name") || map.ContainsKey("valueGroup")) continue;
                    var text = EwpYaml.AsText(v);
                    int comma = text.IndexOf(',');
                    // The text before the first comma is the name, so 'bosses, Eikthyr' registers
                    // 'bosses'; an empty name is not added.
                    var n = (comma >= 0 ? text.Substring(0, comma) : text).Trim();
                    if (n.Length > 0) names.Add(n);
                }
            }
            return names;
        }

        // "Used by" scanning support for the data page (whole-text word matching)
        public static bool Mentions(string text, string name, bool group)
        {
            // An empty text or name never matches.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(name)) return false;
            string pat = Regex.Escape(name);
            // Data names must follow the start, whitespace, ':', ',' or a quote and end at
            // whitespace, ',', a quote or the end. Group names also allow '<' or '-' before them,
            // or a '<pokecount_' / '<objectcount_' prefix, and '>' after, so '<bosses>' and
            // '<objectcount_bosses>' match. Case is ignored, and for groups Multiline lets ^ and $
            // match at each line.
            string pre = group ? @"(^|[\s,:<\-""]|<(?:pokecount|objectcount)_)" : @"(^|[\s:,""])";
            string post = group ? @"([\s,>""]|$)" : @"([\s,""]|$)";
            return Regex.IsMatch(text, pre + pat + post,
                RegexOptions.IgnoreCase | (group ? RegexOptions.Multiline : RegexOptions.None));
        }

        public static List<string> UsedBy(string name, IEnumerable<KeyValuePair<string, ScriptReport>> scripts, bool group)
        {
            var list = new List<string>();
            // An empty name gives an empty list; otherwise the result holds the keys of the
            // scripts whose Analyzer.AllText text mentions the name.
            if (string.IsNullOrEmpty(name)) return list;
            foreach (var kv in scripts)
                if (Mentions(Analyzer.AllText(kv.Value.Map), name, group)) list.Add(kv.Key);
            return list;
        }
    }
}
