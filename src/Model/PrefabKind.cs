/*
 * Sorts prefab names into ObjKind groups and decides which triggers, State and ClientState
 * parameters and actions the script builder offers for a given prefab and trigger. Of splits a
 * comma list and passes each name to the replaceable Resolve delegate. By default that delegate
 * tries group names first, then the ZNetScene prefab's components; Offline guesses from the name
 * alone. The Fits methods combine that kind with the component set from DataTools.Components, and
 * when that set is null they offer the choice. Events and StateText turn kinds and state keys into
 * localized help text from the tables below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UIScriptingForEWP.Model
{
    // What an object is, from its prefab(s), and which triggers, states and actions
    // fit it. The builders filter by it so a box only offers what applies.
    internal static class PrefabKind
    {
        // resolved through the ZNetScene once it is populated; until then a prefab is
        // unknown, which the offering code treats as "offer everything"
        public static Func<string, ObjKind> Resolve = DefaultResolve;

        // the plain meanings, so every place that says one of them says it the same way
        public static readonly LocStr Destroy = Loc.S("prefabkind.destroy", "Destroy (it dies or is removed)");

        /// <summary>
        /// Damage, Repair, Picked and Death are used with Destroy in the default branch of Events,
        /// either cast to string or formatted through Loc.F.
        /// </summary>
        public static readonly LocStr Damage = Loc.S("prefabkind.damage", "State: damage (a building piece, tree or rock is hit; never creatures)");

        public static readonly LocStr Repair = Loc.S("prefabkind.repair", "State: repair (a building piece is repaired to full health)");

        public static readonly LocStr Picked = Loc.S("prefabkind.picked", "State: picked (a pickable is picked)");

        public static readonly LocStr Death = Loc.S("prefabkind.death", "State: death (a player dies)");

        // which component a State sender needs - a fixed sender fires on every object,
        // so one that names its component has to be hidden where it isn't there
        private static readonly Dictionary<string, string[]> StateNeeds = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "damage", new[] { "WearNTear", "TreeBase", "MineRock5", "MineRock" } },
            { "repair", new[] { "WearNTear" } }, { "picked", new[] { "Pickable" } }, { "unpicked", new[] { "Pickable" } },
            { "pick", new[] { "Pickable" } }, { "saddle", new[] { "Tameable" } }, { "unsaddle", new[] { "Tameable" } },
            { "unsummon", new[] { "Tameable" } }, { "wakeup", new[] { "MonsterAI" } }, { "death", new[] { "Player" } },
            { "join", new[] { "Player" } }, { "leave", new[] { "Player" } }, { "respawn", new[] { "Player" } },
            { "flash", new[] { "PrivateArea" } }, { "trap", new[] { "Trap" } }, { "grow", new[] { "TreeBase" } },
            { "shoot", new[] { "Catapult" } }, { "loaded", new[] { "Catapult" } }, { "targeting", new[] { "Turret" } },
            { "fragments", new[] { "Destructible" } }, { "eat", new[] { "Feast" } }, { "piece", new[] { "ItemDrop" } },
            { "lock", new[] { "Catapult" } }, { "release", new[] { "Catapult" } }, { "freezeframe", new[] { "Character" } },
            { "resetcloth", new[] { "Character" } }, { "target", new[] { "Character" } },
            { "material", new[] { "MaterialVariation" } }, { "music", new[] { "MusicVolume" } },
            { "effects", new[] { "SapCollector" } }, { "hit", new[] { "ShieldGenerator" } }, { "step", new[] { "FootStep" } },
            { "action", new[] { "ZSyncAnimation" } }, { "pose", new[] { "ArmorStand" } }, { "item", new[] { "ItemStand", "ArmorStand", "CookingStation" } },
            { "start", new[] { "Incinerator" } }, { "end", new[] { "Incinerator" } }, { "door forward", new[] { "Door" } }, { "door backward", new[] { "Door" } },
            { "fuel", new[] { "Fireplace", "Smelter" } }
        };

        /// <summary>
        /// Same shape as StateNeeds but keyed by the first word of a ClientState parameter, and
        /// compared case-insensitively. A key can need different components here than in
        /// StateNeeds: damage here also accepts Character, so creatures qualify.
        /// </summary>
        private static readonly Dictionary<string, string[]> ClientStateNeeds = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "addsaddle", new[] { "Tameable" } }, { "removesaddle", new[] { "Tameable" } }, { "command", new[] { "Tameable" } }, { "name", new[] { "Tameable" } },
            { "alert", new[] { "MonsterAI", "AnimalAI" } }, { "aggravated", new[] { "MonsterAI", "AnimalAI" } }, { "sleep", new[] { "MonsterAI" } },
            { "hit", new[] { "MineRock", "MineRock5", "Projectile" } },
            { "targeted", new[] { "Player" } }, { "dodge", new[] { "Player" } }, { "stamina", new[] { "Player" } },
            { "adrenaline", new[] { "Character" } }, { "noise", new[] { "Character" } }, { "heal", new[] { "Character" } }, { "stagger", new[] { "Character" } },
            { "tamed", new[] { "Character" } }, { "untamed", new[] { "Character" } }, { "statuseffect", new[] { "Character" } },
            { "ammo", new[] { "Turret" } }, { "fuel", new[] { "CookingStation", "Fireplace", "ShieldGenerator", "Smelter" } },
            { "item", new[] { "CookingStation", "Fermenter" } }, { "ore", new[] { "Smelter" } }, { "empty", new[] { "Smelter" } }, { "attack", new[] { "ShieldGenerator" } },
            { "clearsupport", new[] { "WearNTear" } }, { "remove", new[] { "WearNTear" } },
            { "repair", new[] { "WearNTear" } }, { "damage", new[] { "Character", "Destructible", "TreeBase", "TreeLog", "WearNTear" } },
            { "drain", new[] { "ResourceRoot" } }, { "extract", new[] { "Beehive", "SapCollector" } }, { "pick", new[] { "Pickable", "PickableItem" } },
            { "donecooking", new[] { "CookingStation" } }, { "tag", new[] { "TeleportWorld" } }, { "tap", new[] { "Fermenter" } }, { "toggle", new[] { "Fireplace" } },
            { "ward_permitted", new[] { "PrivateArea" } }, { "ward_toggle", new[] { "PrivateArea" } },
            { "trigger", new[] { "TriggerSpawner" } }, { "door", new[] { "Door" } }, { "played", new[] { "MusicLocation" } }
        };

        // the only actions a world-wide trigger can use
        private static readonly HashSet<string> GlobalActions = new HashSet<string>
        {
            "log", "exec", "commands", "clientRpc", "poke"
        };

        // components that give an object drops
        private static readonly string[] DropComps = { "DropOnDestroyed", "CharacterDrop", "Ragdoll", "Piece", "TreeBase", "TreeLog" };

        /// <summary>
        /// Returns one kind only when every listed name resolves to the same kind. For example
        /// "Wolf, Boar" gives Creature when both resolve to Creature, while "Wolf, piece_wall"
        /// gives Any.
        /// </summary>
        public static ObjKind Of(string prefab)
        {
            // Splits on commas, then trims spaces and surrounding double quotes and drops empty
            // pieces, so a null or blank prefab ends with no names.
            List<string> names = (prefab ?? "")
                .Split(',').Select(x => x.Trim().Trim('"')).Where(x => x.Length > 0).ToList();
            // A wildcard or a name containing "<" can't be resolved to one prefab, so the whole
            // list counts as Any, as does an empty list.
            if (names.Count == 0 || names.Any(x => x.Contains("*") || x.Contains("<"))) return ObjKind.Any;
            // Distinct lets repeated kinds count once; a mix such as Creature and Unknown still
            // leaves two kinds and gives Any.
            List<ObjKind> kinds = names.Select(p => Resolve(p)).Distinct().ToList();
            return kinds.Count == 1 ? kinds[0] : ObjKind.Any;
        }

        // whether a box built with this trigger applies to tracked objects matching this
        // prefab (local), or to the whole world (global)
        public static bool TriggerFits(TriggerChoice t, string prefab, bool worldWide)
        {
            // A global trigger fits only a world-wide box, and a local trigger never fits one.
            if (t.Global) return worldWide;
            if (worldWide) return false;
            // A State trigger with a fixed parameter is judged by components when the prefab's
            // components are known; otherwise it falls through to the kind checks.
            if (t.Type == "state" && t.FixedParam != null && DataTools.Components(prefab) != null)
                return StateFits(t.FixedParam, prefab);
            ObjKind kind = Of(prefab);
            switch (t.Id)
            {
                // Any and Unknown pass in each case here, so mixed or not-yet-resolved prefabs
                // still get these triggers; only a definite other kind, including Other, hides
                // them.
                case "hit":    return kind == ObjKind.Building || kind == ObjKind.TreeRock || kind == ObjKind.Any || kind == ObjKind.Unknown;
                case "repair": return kind == ObjKind.Building || kind == ObjKind.Any || kind == ObjKind.Unknown;
                case "picked": return kind == ObjKind.Pickable || kind == ObjKind.Any || kind == ObjKind.Unknown;
                case "tamed":  return kind == ObjKind.Creature || kind == ObjKind.Any || kind == ObjKind.Unknown;
                default:
                    // Triggers tied to the Player prefab fit only player, mixed or unresolved
                    // prefabs.
                    if (t.FixedPrefab == "Player") return kind == ObjKind.Player || kind == ObjKind.Any || kind == ObjKind.Unknown;
                    return true; // destroy, damage and the client states work on anything
            }
        }

        // whether a State on an object with this prefab exists there at all; states
        // that are not listed are always offered
        public static bool StateFits(string state, string prefab)
        {
            string[] need;
            // The whole trimmed state is the key, not its first word, which is how two-word keys
            // such as "door forward" can match. A state missing from the table is offered.
            if (!StateNeeds.TryGetValue((state ?? "").Trim(), out need)) return true;
            HashSet<string> comps = DataTools.Components(prefab);
            // The state fits when the prefab has at least one of the listed components; for
            // example damage fits a prefab with TreeBase even without WearNTear.
            return comps == null || need.Any(comps.Contains);
        }

        public static bool ClientStateFits(string state, string prefab)
        {
            // Only the first word is looked up, so "fuel Wood" is checked as fuel against
            // CookingStation, Fireplace, ShieldGenerator and Smelter.
            string id = (state ?? "").Trim().Split(' ')[0];
            string[] need;
            if (!ClientStateNeeds.TryGetValue(id, out need)) return true;
            HashSet<string> comps = DataTools.Components(prefab);
            return comps == null || need.Any(comps.Contains);
        }

        // whether an action can do anything to a given object, from its trigger and
        // its components; on an event from a fixed prefab the object is that prefab
        public static bool ActionFits(string actionId, string prefab, TriggerChoice trig, string param)
        {
            // Without a trigger the trigger-based rules are skipped and only the component checks
            // below apply.
            if (trig != null)
            {
                // A world-wide trigger has no object, so only the actions in GlobalActions are
                // allowed.
                if (trig.Global) return GlobalActions.Contains(actionId);
                // The state for the cancel rule below is the fixed parameter if there is one, else
                // the given parameter, reduced to its first word in lower case; for example "Join
                // 2" becomes join.
                string state = (trig.FixedParam ?? param ?? "").Trim().Split(' ')[0].ToLowerInvariant();
                // cancel applies to a ClientState, a say, or a State the server can
                // stop (join, leave and respawn can't be)
                if (actionId == "cancel" && trig.Type != "clientstate" && trig.Type != "say"
                    && (trig.Type != "state" || state == "join" || state == "leave" || state == "respawn"))
                    return false;
                // an object that is gone has no drops left, no owner and no items
                if (trig.Type == "destroy" && (actionId == "remove" || actionId == "data" || actionId == "owner" || actionId == "attach" || actionId == "items" || actionId == "drops"))
                    return false;
                // a player can't be swapped or removed
                if ((actionId == "swap" || actionId == "remove") && Of(trig.FixedPrefab ?? prefab) == ObjKind.Player)
                    return false;
            }
            // Drops need one of the DropComps components; unknown components still offer it. A
            // destroy trigger has already rejected drops above.
            if (actionId == "drops")
            {
                HashSet<string> comps = DataTools.Components(prefab);
                return comps == null || DropComps.Any(comps.Contains);
            }
            // Every other action goes to the two-argument overload, which only restricts items.
            return ActionFits(actionId, prefab);
        }

        /// <summary>
        /// Judges an action by the prefab's components alone: only items is limited, to prefabs
        /// with a Container.
        /// </summary>
        public static bool ActionFits(string actionId, string prefab)
        {
            if (actionId != "items") return true;
            HashSet<string> comps = DataTools.Components(prefab);
            return comps == null || comps.Contains("Container"); // data, owner, attach and so on work on anything
        }

        /// <summary>
        /// Gives help text naming the events that suit the prefab's kind; Other, Unknown and Any
        /// all get the full list.
        /// </summary>
        public static string Events(string prefab)
        {
            switch (Of(prefab))
            {
                case ObjKind.Creature: return Loc.T("prefabkind.destroy", "Destroy (it dies or is removed)");
                case ObjKind.Player:   return Loc.T("prefabkind.events_player", "State: death (the player dies), State: join / leave / respawn");
                case ObjKind.Building: return Loc.T("prefabkind.events_building", "State: damage (the building piece is hit) or State: repair (it is repaired to full health)");
                case ObjKind.Pickable: return Loc.T("prefabkind.events_pickable", "State: picked (it's picked)");
                case ObjKind.TreeRock: return Loc.T("prefabkind.events_treerock", "State: damage (the tree or rock is hit)");
                // Joins five descriptions with "; ": Destroy and Picked formatted into short
                // hints, Damage, Repair and Death as they stand.
                default: return string.Join("; ", new string[] { Loc.F("prefabkind.events_destroy_any", "{0}: any object", Destroy), (string)Damage, (string)Repair, Loc.F("prefabkind.events_picked_berries", "{0}: berries, plants", Picked), (string)Death });
            }
        }

        /// <summary>
        /// Maps a group name to a kind. Player must match exactly, the other groups ignore case,
        /// and the first matching check wins, so a name in two lists takes the earlier kind.
        /// </summary>
        private static ObjKind Group(string n)
        {
            if (n == "Player") return ObjKind.Player;
            if (CreatureGroups.Contains(n, StringComparer.OrdinalIgnoreCase)) return ObjKind.Creature;
            if (BuildingGroups.Contains(n, StringComparer.OrdinalIgnoreCase)) return ObjKind.Building;
            if (n.Equals("Pickable", StringComparison.OrdinalIgnoreCase)) return ObjKind.Pickable;
            if (TreeRockGroups.Contains(n, StringComparer.OrdinalIgnoreCase)) return ObjKind.TreeRock;
            return ObjKind.Unknown;
        }

        /// <summary>
        /// Groups are tried first, so a group name never needs the scene. Unknown means the name
        /// couldn't be looked up yet, or isn't a prefab in the scene.
        /// </summary>
        private static ObjKind DefaultResolve(string name)
        {
            ObjKind grouped = Group(name);
            if (grouped != ObjKind.Unknown) return grouped;
            if (ZNetScene.instance == null) return ObjKind.Unknown;
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) return ObjKind.Unknown;
            // Components are checked in this order and the first hit wins, so a prefab with both
            // Player and Character is a Player, and one with WearNTear and Pickable is a Building.
            if (prefab.GetComponent<Player>() != null) return ObjKind.Player;
            if (prefab.GetComponent<Character>() != null || prefab.GetComponent<MonsterAI>() != null) return ObjKind.Creature;
            if (prefab.GetComponent<WearNTear>() != null) return ObjKind.Building;
            if (prefab.GetComponent<Pickable>() != null) return ObjKind.Pickable;
            if (prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<MineRock>() != null
                || prefab.GetComponent<MineRock5>() != null || prefab.GetComponent<Destructible>() != null)
                return ObjKind.TreeRock;
            // A found prefab with none of these components is Other, not Unknown, so TriggerFits
            // hides hit, repair, picked and tamed for it.
            return ObjKind.Other;
        }

        // a guess from the name, used until the game world is loaded
        public static ObjKind Offline(string name)
        {
            // Works like DefaultResolve without the scene: groups first, then prefix tests on the
            // lowercased name in a fixed order.
            ObjKind grouped = Group(name);
            if (grouped != ObjKind.Unknown) return grouped;
            string n = name.ToLowerInvariant();
            // For example "Greydwarf_Elite" lowercases to greydwarf_elite and starts with
            // greydwarf, giving Creature before any later test runs.
            if (new[] { "boar", "greyling", "greydwarf", "troll", "wolf", "deer", "neck", "skeleton", "draugr", "lox",
                        "eikthyr", "serpent", "deathsquito", "fuling", "goblin", "seeker", "hen", "chicken", "asksvin" }.Any(n.StartsWith))
                return ObjKind.Creature;
            if (n.StartsWith("pickable_") || n.StartsWith("raspberry") || n.StartsWith("blueberry")
                || n.StartsWith("cloudberry") || n.StartsWith("mushroom"))
                return ObjKind.Pickable;
            // Contains("tree") matches anywhere in the name, so for example "piece_tree_x" becomes
            // TreeRock before the building prefixes are tested.
            if (n.StartsWith("rock") || n.StartsWith("minerock") || n.Contains("tree") || n.StartsWith("beech")
                || n.StartsWith("pine") || n.StartsWith("birch") || n.StartsWith("oak") || n.StartsWith("fir"))
                return ObjKind.TreeRock;
            // For example "piece_workbench" matches none of the earlier tests and becomes
            // Building.
            if (n.StartsWith("wood_") || n.StartsWith("stone_") || n.StartsWith("piece_")
                || n.StartsWith("iron_") || n.StartsWith("darkwood_"))
                return ObjKind.Building;
            // A name that fits no group or prefix stays Unknown, which the Fits methods treat as
            // offering everything.
            return ObjKind.Unknown;
        }

        /// <summary>
        /// Builds the display label for a State or ClientState choice, with a meaning added when
        /// the first word of the parameter is known. For example type state with param "picked"
        /// gives "State: picked (a pickable (berries, plants) is picked)"; an empty param gives
        /// "State: (pick one)" and no meaning.
        /// </summary>
        public static string StateText(string type, string param)
        {
            string p = (param ?? "").Trim();
            string key = p.Split(' ')[0];
            // Any type other than "clientstate" is labeled as State and uses StateMeaning.
            bool client = type == "clientstate";
            var meaning = client ? ClientStateMeaning : StateMeaning;
            string head = (client ? "ClientState: " : "State: ") + (p.Length > 0 ? p : Loc.T("prefabkind.pick_one", "(pick one)"));
            LocStr m;
            return meaning.TryGetValue(key, out m) ? head + " (" + (string)m + ")" : head;
        }

        /// <summary>
        /// Meanings for State keys, looked up case-insensitively by the first word of the parameter
        /// in StateText.
        /// </summary>
        public static readonly Dictionary<string, LocStr> StateMeaning = new Dictionary<string, LocStr>(StringComparer.OrdinalIgnoreCase)
        {
            { "damage", Loc.S("prefabkind.state_damage", "a building piece, tree or rock is hit; never creatures") },
            { "repair", Loc.S("prefabkind.state_repair", "a building piece is repaired to full health") },
            { "death", Loc.S("prefabkind.state_death", "a player dies") },
            { "join", Loc.S("prefabkind.state_join", "a player joins (first spawn after connecting)") },
            { "leave", Loc.S("prefabkind.state_leave", "a player disconnects") },
            { "respawn", Loc.S("prefabkind.state_respawn", "a player respawns") },
            { "picked", Loc.S("prefabkind.state_picked", "a pickable (berries, plants) is picked") },
            { "unpicked", Loc.S("prefabkind.state_unpicked", "a picked pickable grows back") },
            { "wakeup", Loc.S("prefabkind.state_wakeup", "a sleeping monster wakes up") },
            { "saddle", Loc.S("prefabkind.state_saddle", "a tamed creature gets a saddle") },
            { "unsaddle", Loc.S("prefabkind.state_unsaddle", "a tamed creature loses its saddle") },
            { "unsummon", Loc.S("prefabkind.state_unsummon", "a summoned creature is unsummoned") },
            { "grow", Loc.S("prefabkind.state_grow", "a tree plays its grow effect (a sapling grew)") },
            { "fragments", Loc.S("prefabkind.state_fragments", "a destructible breaks into fragments") },
            { "eat", Loc.S("prefabkind.state_eat", "someone eats from a feast") },
            { "start", Loc.S("prefabkind.state_start", "the obliterator lever is pulled") },
            { "end", Loc.S("prefabkind.state_end", "the obliterator lever returns") },
            { "piece", Loc.S("prefabkind.state_piece", "a dropped item becomes part of a piece") },
            { "item", Loc.S("prefabkind.state_item", "an item stand, armor stand or cooking station slot changes item") },
            { "pose", Loc.S("prefabkind.state_pose", "an armor stand changes pose") },
            { "lock", Loc.S("prefabkind.state_lock", "a catapult's legs lock") },
            { "release", Loc.S("prefabkind.state_release", "a catapult's legs release") },
            { "loaded", Loc.S("prefabkind.state_loaded", "a catapult is loaded") },
            { "shoot", Loc.S("prefabkind.state_shoot", "a catapult shoots") },
            { "freezeframe", Loc.S("prefabkind.state_freezeframe", "a character's hit freeze-frame plays") },
            { "resetcloth", Loc.S("prefabkind.state_resetcloth", "a character's cloth resets") },
            { "target", Loc.S("prefabkind.state_target", "a turret targets it") },
            { "targeting", Loc.S("prefabkind.state_targeting", "a turret picks a target") },
            { "material", Loc.S("prefabkind.state_material", "an object's material variant changes") },
            { "music", Loc.S("prefabkind.state_music", "a music area starts playing") },
            { "flash", Loc.S("prefabkind.state_flash", "a ward flashes its shield") },
            { "effects", Loc.S("prefabkind.state_effects", "a sap extractor updates its effects") },
            { "hit", Loc.S("prefabkind.state_hit", "a shield generator's dome is hit") },
            { "trap", Loc.S("prefabkind.state_trap", "a trap changes state") },
            { "step", Loc.S("prefabkind.state_step", "a footstep (many times a second)") },
            { "action", Loc.S("prefabkind.state_action", "an animation trigger plays (many times a second)") }
        };

        /// <summary>
        /// Only these five ClientState keys have a meaning, so any other ClientState label shows
        /// just its parameter.
        /// </summary>
        public static readonly Dictionary<string, LocStr> ClientStateMeaning = new Dictionary<string, LocStr>(StringComparer.OrdinalIgnoreCase)
        {
            { "damage", Loc.S("prefabkind.clientstate_damage", "it takes damage (creatures too)") },
            { "repair", Loc.S("prefabkind.clientstate_repair", "a player repairs it with the hammer") },
            { "pick", Loc.S("prefabkind.clientstate_pick", "a player picks it") },
            { "door", Loc.S("prefabkind.clientstate_door", "a player uses a door") },
            { "fuel", Loc.S("prefabkind.clientstate_fuel", "fuel is added") }
        };

        /// <summary>
        /// Group names mix lowercase category words with component names; Group compares them
        /// ignoring case.
        /// </summary>
        private static readonly string[] CreatureGroups = { "creature", "Character", "Humanoid", "Tameable", "MonsterAI", "BaseAI", "AnimalAI" };
        private static readonly string[] BuildingGroups = { "structure", "Piece", "WearNTear" };
        private static readonly string[] TreeRockGroups = { "Destructible", "MineRock", "MineRock5", "TreeBase", "TreeLog" };
    }
}
