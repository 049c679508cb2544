/*
 * Holds the fixed catalogue the editor builds EWP scripts from: trigger choices, whole-script rule
 * fields, per-entry field lists, simple-mode action groups and starter templates. BuildTriggers
 * fills Triggers. ApplyTrigger copies a chosen trigger's type, parameter, prefab and non-empty
 * suggestions into a ScriptModel, and the templates build models through M and E, which call
 * ApplyTrigger first. Trigger, RuleField and EntryField look rows up by exact key, while CleanList
 * and Pretty tidy list text and split camelCase keys into words. Static fields initialize top to
 * bottom, so arrays that later initializers read are declared above them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UIScriptingForEWP.Model
{
    /// <summary>
    /// What EWP understands. Mirrors EWP's own enums (YamlScriptData.Type, Trigger, RpcTarget),
    /// the valid top-level keys and the vanilla PrefabGroup list. Kept here rather than read from
    /// the game so the editor shows useful choices even though EWP stores them as plain strings.
    /// </summary>
    internal static class EwpSchema
    {
        /// <summary>
        /// Lower-case type names that IsGlobalTrigger matches after lower-casing its input. Six of
        /// them equal the Type of the choices BuildTriggers marks global: globalkey, key, event,
        /// time, realtime and config. Because the input is lowered before an exact comparison, any
        /// entry added here must itself be lower case, or it can never match.
        /// </summary>
        public static readonly string[] GlobalTypes = { "globalkey", "key", "event", "time", "realtime", "config", "custom" };

        /// <summary>
        /// Biome names in the game's own mixed casing. The biomes and bannedBiomes rows in
        /// RuleFields pass 'Meadows' and 'Ocean', both from this list, as their def values. Their
        /// hint says mod biomes can be typed in, so this list is not the full set of values a
        /// script may hold.
        /// </summary>
        public static readonly string[] Biomes = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };

        /// <summary>
        /// Group names with the '*' wildcard first, the same string Sentence turns into its
        /// any-object wording. Casing is mixed as written ('creature', 'structure' next to
        /// 'Tameable', 'Piece'), and nothing in this file normalizes it.
        /// </summary>
        public static readonly string[] PrefabGroups = { "*", "creature", "structure", "Tameable", "Piece", "Humanoid", "Character", "ItemDrop", "Pickable", "Destructible", "MineRock5", "TreeBase", "WearNTear", "Container", "ZSyncTransform" };

        /// <summary>Server-side trigger:state values (vanilla EWP.StateTrigger).</summary>
        public static readonly string[] States = { "damage", "repair", "death", "join", "leave", "respawn", "picked", "unpicked", "wakeup", "saddle", "unsaddle", "unsummon", "grow", "fragments", "eat", "start", "end", "piece", "item", "pose", "lock", "release", "loaded", "shoot", "freezeframe", "resetcloth", "target", "material", "music", "flash", "effects", "hit", "trap", "targeting", "step", "action" };

        /// <summary>ClientState:state values seen or used in EWP sample scripts (EWP_scripts.md / yaml) and the
        /// permission tree ("door forward" / "door backward"). Free text in the UI still allows anything.</summary>
        public static readonly string[] ClientStates = { "damage", "repair", "remove", "pick", "door forward", "door backward", "fuel", "item", "ore", "empty", "extract", "donecooking", "tap", "toggle", "ammo", "attack", "hit", "drain", "heal", "stagger", "tamed", "untamed", "adrenaline", "noise", "statuseffect", "alert", "aggravated", "sleep", "addsaddle", "removesaddle", "command", "name", "targeted", "dodge", "stamina", "ward_toggle", "ward_permitted", "tag", "trigger", "played", "clearsupport" };

        /// <summary>
        /// Built with StringComparer.Ordinal, so membership is case-sensitive and 'MinDistance' is
        /// not found. Every key in it also appears in ConditionKeys and as a RuleFields row. It
        /// leaves out the biome, area-box, location, event and data keys such as biomes, minX or
        /// filters.
        /// </summary>
        public static readonly HashSet<string> GlobalFilterKeys = new HashSet<string>(
            StringComparer.Ordinal) { "condition", "day", "night", "minDistance", "maxDistance", "minY", "maxY",
                "minAltitude", "maxAltitude", "globalKeys", "bannedGlobalKeys", "keys", "bannedKeys" };

        /// <summary>
        /// Lower-case data type names. The filters rows expect lines of the form 'int, key, value',
        /// and the first word of such a line is one of these.
        /// </summary>
        public static readonly string[] DataTypes = { "int", "float", "string", "long", "bool", "hash", "vec", "quat" };

        // ---------------------------------------------------------------- Triggers (the top list)

        public static readonly List<TriggerChoice> Triggers = BuildTriggers();

        /// <summary>
        /// Null-safe: null becomes the empty string, which matches no entry, so it returns false.
        /// ToLowerInvariant lets 'Event' or 'REALTIME' match. For example, IsGlobalTrigger("Event")
        /// lowers to 'event' and returns true, while 'state' or 'clientstate' returns false.
        /// Contains here is the LINQ extension over the array, with default string equality.
        /// </summary>
        public static bool IsGlobalTrigger(string type) => GlobalTypes.Contains((type ?? "").ToLowerInvariant());

        /// <summary>
        /// Builds the trigger list in display order. The first entry, 'create', is what Trigger
        /// returns for any unknown id, so it must stay first to keep that fallback. It runs from
        /// the Triggers field initializer, which sits below States and ClientStates; static
        /// initializers run in textual order, so the ParamOptions arrays assigned here are already
        /// filled. Moving Triggers above those arrays would assign null instead.
        /// </summary>
        static List<TriggerChoice> BuildTriggers()
        {
            // Captured by the local Add below. Choices land here in the order Add is called, and
            // that order is the list order the rest of the file sees.
            var l = new List<TriggerChoice>();
            // Records a choice and also returns it, so a call can chain Suggest.Add or keep a
            // variable to set ParamLabelLoc, ParamHintLoc and ParamOptions afterwards. fixedParam
            // and fixedPrefab are later written into the model by ApplyTrigger. global marks the
            // choices whose prefab ApplyTrigger clears.
            TriggerChoice Add(string id, LocStr sentence, string type, string fixedParam = null, string fixedPrefab = null, bool global = false)
            {
                // Copies each argument into a new choice. The parameter label, hint, options and
                // suggestions are added by the caller afterwards, only where that choice needs
                // them.
                var t = new TriggerChoice { Id = id, Sentence = sentence, Type = type, FixedParam = fixedParam, FixedPrefab = fixedPrefab, Global = global };
                l.Add(t); return t;
            }

            // This suggestion carries an empty Value, and ApplyTrigger writes only suggestions
            // with a non-empty Value. Choosing 'create' therefore changes no triggerRules value in
            // the model.
            Add("create", Loc.S("schema.trigger.create.sentence", "When a {P} appears (spawned, placed or dropped)"),
                "create").Suggest.Add(new Suggestion("triggerRules", "", Loc.S("schema.trigger.create.suggest_triggerrules", "Leave 'trigger other scripts' off so your own spawns don't loop back into this script.")));
            // No fixed parameter or prefab and no ParamOptions assigned here, so ApplyTrigger
            // clears @param when switching to it and leaves the prefab the user typed.
            Add("destroy", Loc.S("schema.trigger.destroy.sentence", "When a {P} dies or is removed (any object)"), "destroy");
            // Several choices share Type 'state' and differ only in FixedParam; this one is state
            // with 'damage'. ApplyTrigger writes that fixed value into @param, so the user never
            // picks it. Its cancel suggestion has an empty Value and sets nothing.
            Add("hit", Loc.S("schema.trigger.hit.sentence", "When a {P} is hit (building pieces, trees and rocks only; never creatures)"),
                "state", "damage").Suggest.Add(new Suggestion("cancel", "", Loc.S("schema.trigger.hit.suggest_cancel", "Leave 'cancel' off: it cannot undo the hit, it only skips the server's own handling of it.")));
            // Same pattern as hit: Type 'state' with the parameter fixed to 'repair'.
            Add("repair", Loc.S("schema.trigger.repair.sentence", "When a {P} is repaired to full health (building pieces only)"),
                "state", "repair");
            // The four player choices fix both the state parameter and the prefab 'Player'.
            // Selecting 'pdeath' yields @type=state, @param=death and prefab=Player. M skips the
            // caller's prefab for these because FixedPrefab is set.
            Add("pdeath", Loc.S("schema.trigger.pdeath.sentence", "When a player dies"), "state", "death", "Player");
            Add("pjoin", Loc.S("schema.trigger.pjoin.sentence", "When a player joins (first spawn after connecting)"), "state", "join", "Player");
            Add("pleave", Loc.S("schema.trigger.pleave.sentence", "When a player disconnects"), "state", "leave", "Player");
            Add("prespawn", Loc.S("schema.trigger.prespawn.sentence", "When a player respawns"), "state", "respawn", "Player");
            Add("picked", Loc.S("schema.trigger.picked.sentence", "When a {P} is picked (pickables only: berries, plants)"),
                "state", "picked");
            // The id 'tamed' stores the state parameter 'saddle', so the choice id and the stored
            // @param differ. Code that reads @param sees 'saddle', not 'tamed'.
            Add("tamed", Loc.S("schema.trigger.tamed.sentence", "When a {P} gets a saddle (tamed creatures)"), "state", "saddle");

            // Generic state choice. With no FixedParam, ApplyTrigger falls to ParamOptions and
            // stores States[0], 'damage', when switching here or when the stored value is not in
            // States.
            var stateChoice = Add("state", Loc.S("schema.trigger.state.sentence", "When a {P} does something (pick what)"), "state");
            stateChoice.ParamLabelLoc = Loc.S("schema.trigger.state.param_label", "What it does");
            stateChoice.ParamHintLoc = Loc.S("schema.trigger.state.param_hint", "Pick the event. damage = a building piece, tree or rock is hit (never creatures; a creature dying is the Destroy trigger). death / join / leave / respawn = players only. 'step' and 'action' happen many times a second: avoid them.");
            // Assigns the States array itself, not a copy, so the choice and the public field
            // share one array.
            stateChoice.ParamOptions = States;

            // Chat-command choice: Type 'say' with prefab fixed to Player. The parameter is free
            // text with no options, so a switch here clears @param.
            var sayChoice = Add("say", Loc.S("schema.trigger.say.sentence", "When a player types a chat command"), "say", null, "Player");
            sayChoice.ParamLabelLoc = Loc.S("schema.trigger.say.param_label", "Chat command");
            sayChoice.ParamHintLoc = Loc.S("schema.trigger.say.param_hint", "The words that start the message, e.g. !home. Words after it become <par1>, <par2>...");
            // Unlike the create and hit suggestions, these two carry 'true' as Value. ApplyTrigger
            // therefore sets admin=true and cancel=true every time 'say' is applied, overwriting
            // whatever the model held for those keys.
            sayChoice.Suggest.Add(new Suggestion("admin", "true", Loc.S("schema.trigger.say.suggest_admin", "Only admins can use the command. Turn off to let everyone use it.")));
            sayChoice.Suggest.Add(new Suggestion("cancel", "true", Loc.S("schema.trigger.say.suggest_cancel", "Hides the command from chat so other players don't see it.")));

            // Type 'change' with a free-text parameter naming the data key to watch. A switch here
            // clears @param.
            var changeChoice = Add("change", Loc.S("schema.trigger.change.sentence", "When a saved value on a {P} changes"), "change");
            changeChoice.ParamLabelLoc = Loc.S("schema.trigger.change.param_label", "Value name");
            changeChoice.ParamHintLoc = Loc.S("schema.trigger.change.param_hint", "The data key to watch, e.g. health. Can be costly: use an exact object, never 'everything'.");

            // Per its hint, an empty parameter is valid for poke. ApplyTrigger leaves @param empty
            // after a switch, which matches that default.
            var pokeChoice = Add("poke", Loc.S("schema.trigger.poke.sentence", "When another script pokes a {P}"), "poke");
            pokeChoice.ParamLabelLoc = Loc.S("schema.trigger.poke.param_label", "Expected values (optional)");
            pokeChoice.ParamHintLoc = Loc.S("schema.trigger.poke.param_hint", "Leave empty to react to any poke. Values from the poker arrive as <par0>, <par1>...");

            // First global choice (last Add argument true): ApplyTrigger stores an empty prefab
            // for it. Its boss-key options make defeated_eikthyr the default @param after a
            // switch.
            var gkChoice = Add("globalkey", Loc.S("schema.trigger.globalkey.sentence", "When a world key is set (boss killed...)"), "globalkey", null, null, true);
            gkChoice.ParamLabelLoc = Loc.S("schema.trigger.globalkey.param_label", "World key");
            gkChoice.ParamHintLoc = Loc.S("schema.trigger.globalkey.param_hint", "e.g. defeated_eikthyr. Turn on 'fire on removal' to react when it is removed instead.");
            gkChoice.ParamOptions = new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

            // Global choice with a free-text parameter naming a saved key, so a switch clears
            // @param.
            var keyChoice = Add("key", Loc.S("schema.trigger.key.sentence", "When one of your saved keys changes"), "key", null, null, true);
            keyChoice.ParamLabelLoc = Loc.S("schema.trigger.key.param_label", "Saved key");
            keyChoice.ParamHintLoc = Loc.S("schema.trigger.key.param_hint", "A key written with <save_...> by another script.");

            // Global choice. The first option, 'army_eikthyr', becomes @param after a switch, even
            // though the hint says an empty value means any event.
            var eventChoice = Add("event", Loc.S("schema.trigger.event.sentence", "When a raid / random event starts (or ends, with 'fire on removal')"), "event", null, null, true);
            eventChoice.ParamLabelLoc = Loc.S("schema.trigger.event.param_label", "Event");
            eventChoice.ParamHintLoc = Loc.S("schema.trigger.event.param_hint", "The event name, e.g. army_eikthyr. Leave empty for any event.");
            eventChoice.ParamOptions = new[] { "army_eikthyr", "army_theelder", "army_bonemass", "army_moder", "army_goblin", "foresttrolls", "blobs", "skeletons", "surtlings", "wolves", "bats" };

            // The time options mix plain units with a unit plus value ('hour 6') and a range form
            // ('hour 0;23'). Re-applying 'time' keeps any of these six. A value typed outside the
            // list, such as 'hour 7', resets to 'day'.
            var timeChoice = Add("time", Loc.S("schema.trigger.time.sentence", "Every in-game day / hour / minute"), "time", null, null, true);
            timeChoice.ParamLabelLoc = Loc.S("schema.trigger.time.param_label", "How often");
            timeChoice.ParamHintLoc = Loc.S("schema.trigger.time.param_hint", "day = about 30 min, hour = 75 s, minute = 1.25 s. Add a value to pick one, e.g. 'hour 6'.");
            timeChoice.ParamOptions = new[] { "day", "hour", "minute", "hour 6", "hour 0;23", "tick" };

            // Real-clock counterpart of time. Its first option, 'day', is the default after a
            // switch.
            var rtChoice = Add("realtime", Loc.S("schema.trigger.realtime.sentence", "Every real-world day / hour / minute / second"), "realtime", null, null, true);
            rtChoice.ParamLabelLoc = Loc.S("schema.trigger.realtime.param_label", "How often");
            rtChoice.ParamHintLoc = Loc.S("schema.trigger.realtime.param_hint", "Server clock. 'second' runs every second: keep the script light.");
            rtChoice.ParamOptions = new[] { "day", "hour", "minute", "second" };

            // Not marked global, so the prefab is kept. ParamOptions is the ClientStates array,
            // whose first entry, 'damage', becomes the default @param. Entries such as 'door
            // forward' contain a space, and the exact Contains test in ApplyTrigger keeps that
            // space significant.
            var csChoice = Add("clientstate", Loc.S("schema.trigger.clientstate.sentence", "When a server-owned {P} reports a player action"), "clientstate");
            csChoice.ParamLabelLoc = Loc.S("schema.trigger.clientstate.param_label", "Action");
            csChoice.ParamHintLoc = Loc.S("schema.trigger.clientstate.param_hint", "Only seen on objects the server ALREADY owns: set owner: server in a separate 'create' script for the same object. damage = it takes damage (creatures too), repair = hammer repair, pick = a player picks it, door = a door is used, fuel = fuel is added.");
            csChoice.ParamOptions = ClientStates;

            // Last choice, global, with a free-text 'section key' parameter. Its Type 'config' is
            // also in GlobalTypes.
            var cfgChoice = Add("config", Loc.S("schema.trigger.config.sentence", "When one of your EWP settings changes"), "config", null, null, true);
            cfgChoice.ParamLabelLoc = Loc.S("schema.trigger.config.param_label", "Section and key");
            cfgChoice.ParamHintLoc = Loc.S("schema.trigger.config.param_hint", "e.g. 'MySection MyKey'. Wildcards * are allowed.");
            // Returns 21 choices, with 'create' at index 0.
            return l;
        }

        public static TriggerChoice Trigger(string id) =>
            Triggers.FirstOrDefault(t => t.Id == id) ?? Triggers[0];

        /// <summary>The plain-words sentence for the current trigger and target object.</summary>
        public static string Sentence(TriggerChoice t, string prefab)
        {
            // Chooses the name that goes into the sentence: null or '' gives the no-object text,
            // '*' gives the any-object text, and any other prefab is used as written.
            var name = string.IsNullOrEmpty(prefab) ? Loc.T("schema.sentence_no_object", "(object)") : (prefab == "*" ? Loc.T("schema.sentence_any_object", "any object") : prefab);
            string s = t.Sentence;
            // For '*' or no prefab the article goes too, so 'When a {P} dies' becomes 'When {P}
            // dies'. Only the exact text 'a {P}' is touched, so 'When another script pokes a {P}'
            // also loses its 'a'.
            if (prefab == "*" || string.IsNullOrEmpty(prefab)) s = s.Replace("a {P}", "{P}");
            // Replaces every {P}. For the create sentence, prefab 'Boar' gives 'When a Boar
            // appears (spawned, placed or dropped)', while '*' drops the 'a' and puts the
            // any-object name in its place. Sentences without {P}, such as the player ones, come
            // back unchanged.
            return s.Replace("{P}", name);
        }

        // ---------------------------------------------------------------- Rule fields (whole script)

        public static readonly List<FieldDef> RuleFields = new List<FieldDef>
        {
            F("condition", FieldKind.Text, Loc.S("schema.rule.condition.label", "Custom check"), Loc.S("schema.rule.condition.hint", "A check using EWP functions, e.g. <int_level> > 2."), Loc.S("schema.rule.condition.tip", "Functions with and / or / not / in / = / != / > / <. Write one = (== does not work). 'in' means 'is part of'. * wildcards with = and != need EWP 1.65. Checked after the biome, time, area and key checks, before nearby objects, locations and data."), ""),
            F("biomes", FieldKind.Biomes, Loc.S("schema.rule.biomes.label", "Only in biomes"), Loc.S("schema.rule.biomes.hint", "Click biomes to allow. Mod biomes can be typed in."), Loc.S("schema.rule.biomes.tip", "Base or alternate biome names (EWD). ewp_biomes lists them."), "Meadows", true),
            F("bannedBiomes", FieldKind.Biomes, Loc.S("schema.rule.bannedbiomes.label", "Never in biomes"), Loc.S("schema.rule.bannedbiomes.hint", "Click biomes where it must NOT run."), Loc.S("schema.rule.bannedbiomes.tip", "Same names as 'Only in biomes'."), "Ocean", true),
            F("day", FieldKind.Bool, Loc.S("schema.rule.day.label", "Only by day"), Loc.S("schema.rule.day.hint", "On = runs only during the day."), Loc.S("schema.rule.day.tip", "Unset = any time."), "true"),
            F("night", FieldKind.Bool, Loc.S("schema.rule.night.label", "Only at night"), Loc.S("schema.rule.night.hint", "On = runs only at night."), Loc.S("schema.rule.night.tip", "Unset = any time."), "true"),
            F("minDistance", FieldKind.Number, Loc.S("schema.rule.mindistance.label", "At least this far from the world centre (m)"), Loc.S("schema.rule.mindistance.hint", "Distance from the middle of the map."), Loc.S("schema.rule.mindistance.tip", "0 = the centre. The world edge is about 10000."), "0", true),
            F("maxDistance", FieldKind.Number, Loc.S("schema.rule.maxdistance.label", "At most this far from the world centre (m)"), Loc.S("schema.rule.maxdistance.hint", "Distance from the middle of the map."), Loc.S("schema.rule.maxdistance.tip", "The world edge is about 10000."), "5000", true),
            F("minAltitude", FieldKind.Number, Loc.S("schema.rule.minaltitude.label", "Lowest height above sea (m)"), Loc.S("schema.rule.minaltitude.hint", "Height above the water line."), Loc.S("schema.rule.minaltitude.tip", "Altitude = y - 30."), "0", true),
            F("maxAltitude", FieldKind.Number, Loc.S("schema.rule.maxaltitude.label", "Highest height above sea (m)"), Loc.S("schema.rule.maxaltitude.hint", "Height above the water line."), Loc.S("schema.rule.maxaltitude.tip", "Altitude = y - 30."), "100", true),
            F("minY", FieldKind.Number, Loc.S("schema.rule.miny.label", "Lowest y"), Loc.S("schema.rule.miny.hint", "Raw world height."), NoText, "0", true),
            F("maxY", FieldKind.Number, Loc.S("schema.rule.maxy.label", "Highest y"), Loc.S("schema.rule.maxy.hint", "Raw world height."), NoText, "1000", true),
            F("minX", FieldKind.Number, Loc.S("schema.rule.minx.label", "Lowest x"), Loc.S("schema.rule.minx.hint", "Area box, west edge."), NoText, "0", true),
            F("maxX", FieldKind.Number, Loc.S("schema.rule.maxx.label", "Highest x"), Loc.S("schema.rule.maxx.hint", "Area box, east edge."), NoText, "0", true),
            F("minZ", FieldKind.Number, Loc.S("schema.rule.minz.label", "Lowest z"), Loc.S("schema.rule.minz.hint", "Area box, south edge."), NoText, "0", true),
            F("maxZ", FieldKind.Number, Loc.S("schema.rule.maxz.label", "Highest z"), Loc.S("schema.rule.maxz.hint", "Area box, north edge."), NoText, "0", true),
            F("minTerrainHeight", FieldKind.Number, Loc.S("schema.rule.minterrainheight.label", "Lowest original ground height"), Loc.S("schema.rule.minterrainheight.hint", "The ground height before anyone dug or raised it."), NoText, "0", true),
            F("maxTerrainHeight", FieldKind.Number, Loc.S("schema.rule.maxterrainheight.label", "Highest original ground height"), Loc.S("schema.rule.maxterrainheight.hint", "The ground height before anyone dug or raised it."), NoText, "100", true),
            F("paint", FieldKind.Choice, Loc.S("schema.rule.paint.label", "Ground paint is"), Loc.S("schema.rule.paint.hint", "Exact ground paint under the object."), Loc.S("schema.rule.paint.tip", "Or r,g,b,a."), "cultivated", true, "cultivated", "dirt", "grass", "grass_dark", "patches", "paved", "paved_dark", "paved_dirt", "paved_moss"),
            F("environments", FieldKind.Text, Loc.S("schema.rule.environments.label", "Only in weather"), Loc.S("schema.rule.environments.hint", "Comma list of weather names, e.g. Rain, ThunderStorm."), Loc.S("schema.rule.environments.tip", "Environment names from the game."), "Rain"),
            F("bannedEnvironments", FieldKind.Text, Loc.S("schema.rule.bannedenvironments.label", "Never in weather"), Loc.S("schema.rule.bannedenvironments.hint", "Comma list of weather names."), NoText, "Rain"),
            F("globalKeys", FieldKind.Text, Loc.S("schema.rule.globalkeys.label", "Only when world keys are set"), Loc.S("schema.rule.globalkeys.hint", "Comma list, e.g. defeated_eikthyr."), Loc.S("schema.rule.globalkeys.tip", "Lower case."), "defeated_eikthyr"),
            F("bannedGlobalKeys", FieldKind.Text, Loc.S("schema.rule.bannedglobalkeys.label", "Only when world keys are NOT set"), Loc.S("schema.rule.bannedglobalkeys.hint", "Comma list."), Loc.S("schema.rule.bannedglobalkeys.tip", "Lower case."), "defeated_eikthyr"),
            F("keys", FieldKind.Text, Loc.S("schema.rule.keys.label", "Only when saved keys match"), Loc.S("schema.rule.keys.hint", "'key value' or 'key min;max'. Comma list."), Loc.S("schema.rule.keys.tip", "Keys saved with <save_...>."), ""),
            F("bannedKeys", FieldKind.Text, Loc.S("schema.rule.bannedkeys.label", "Only when saved keys do NOT match"), Loc.S("schema.rule.bannedkeys.hint", "'key value' or 'key min;max'."), NoText, ""),
            F("locations", FieldKind.Text, Loc.S("schema.rule.locations.label", "Only near locations"), Loc.S("schema.rule.locations.hint", "Comma list of location ids. * wildcards need EWP 1.65."), Loc.S("schema.rule.locations.tip", "e.g. StartTemple, Crypt*."), "StartTemple", true),
            F("bannedLocations", FieldKind.Text, Loc.S("schema.rule.bannedlocations.label", "Never near locations"), Loc.S("schema.rule.bannedlocations.hint", "Comma list of location ids."), NoText, "StartTemple", true),
            F("locationDistance", FieldKind.Number, Loc.S("schema.rule.locationdistance.label", "Location search radius (m)"), Loc.S("schema.rule.locationdistance.hint", "0 = the location's own size."), NoText, "0", true),
            F("events", FieldKind.Text, Loc.S("schema.rule.events.label", "Only during raids"), Loc.S("schema.rule.events.hint", "Comma list of event names active nearby."), NoText, "army_eikthyr", true),
            F("eventDistance", FieldKind.Number, Loc.S("schema.rule.eventdistance.label", "Raid search radius (m)"), Loc.S("schema.rule.eventdistance.hint", "Default 100."), NoText, "100", true),
            F("playerEvents", FieldKind.Text, Loc.S("schema.rule.playerevents.label", "Only if the player can get raids"), Loc.S("schema.rule.playerevents.hint", "Comma list of events possible for that player's progress."), NoText, "", true),
            F("groups", FieldKind.Text, Loc.S("schema.rule.groups.label", "Only for player groups"), Loc.S("schema.rule.groups.hint", "Comma list. Needs Server Devcommands groups."), NoText, "", true),
            F("bannedGroups", FieldKind.Text, Loc.S("schema.rule.bannedgroups.label", "Not for player groups"), Loc.S("schema.rule.bannedgroups.hint", "Comma list. Needs Server Devcommands groups."), NoText, "", true),
            F("admin", FieldKind.Bool, Loc.S("schema.rule.admin.label", "Only for admins"), Loc.S("schema.rule.admin.hint", "On = the owner must be an admin."), NoText, "true", true),
            F("filters", FieldKind.Lines, Loc.S("schema.rule.filters.label", "Its data must match"), Loc.S("schema.rule.filters.hint", "One per line: a data name, or 'int, key, value'."), Loc.S("schema.rule.filters.tip", "Types: bool float hash int quat string vec. Value can be a range 2;3."), "int, level, 2;3", true),
            F("bannedFilters", FieldKind.Lines, Loc.S("schema.rule.bannedfilters.label", "Its data must NOT match"), Loc.S("schema.rule.bannedfilters.hint", "One per line: a data name, or 'int, key, value'."), NoText, "int, level, 3", true),
            F("filterLimit", FieldKind.Number, Loc.S("schema.rule.filterlimit.label", "How many data checks must match"), Loc.S("schema.rule.filterlimit.hint", "Empty = all of them."), NoText, "1", true),
            F("objectsLimit", FieldKind.Text, Loc.S("schema.rule.objectslimit.label", "How many nearby-object checks must match"), Loc.S("schema.rule.objectslimit.hint", "'2' = at least two. 'min;max' scans the whole area (slow)."), NoText, "1", true),
            F("excludePrefab", FieldKind.Prefab, Loc.S("schema.rule.excludeprefab.label", "But not these objects"), Loc.S("schema.rule.excludeprefab.hint", "Objects to skip even if they match above."), Loc.S("schema.rule.excludeprefab.tip", "Comma list, wildcards allowed."), "", true),
            F("chance", FieldKind.Number, Loc.S("schema.rule.chance.label", "Chance (0 to 1)"), Loc.S("schema.rule.chance.hint", "This script rolls on its own: 0.25 = one time in four."), Loc.S("schema.rule.chance.tip", "Independent of any other script."), "0.5"),
            F("weight", FieldKind.Number, Loc.S("schema.rule.weight.label", "Weight"), Loc.S("schema.rule.weight.hint", "Scripts with weight on the same object + trigger share ONE pick: higher = picked more often."), Loc.S("schema.rule.weight.tip", "Probability = weight / sum of weights."), "1"),
            F("fallback", FieldKind.Bool, Loc.S("schema.rule.fallback.label", "Only if nothing else matched"), Loc.S("schema.rule.fallback.hint", "On = runs only when no other script ran."), NoText, "true"),
            F("remove", FieldKind.Bool, Loc.S("schema.rule.remove.label", "Remove the object"), Loc.S("schema.rule.remove.hint", "On = the object is deleted."), Loc.S("schema.rule.remove.tip", "On world-key / saved-key / event triggers this means 'fire on removal' (key removed, event ended) instead."), "true"),
            F("removeDelay", FieldKind.Number, Loc.S("schema.rule.removedelay.label", "Remove after (seconds)"), Loc.S("schema.rule.removedelay.hint", "Wait before removing it."), NoText, "0", true),
            F("drops", FieldKind.Text, Loc.S("schema.rule.drops.label", "Drop its loot"), Loc.S("schema.rule.drops.hint", "true = its normal drops; or a data name with items."), Loc.S("schema.rule.drops.tip", "Not for 'destroyed' triggers."), "true", true),
            F("data", FieldKind.DataRef, Loc.S("schema.rule.data.label", "Set data on it"), Loc.S("schema.rule.data.hint", "Pick a saved data preset or make a new one."), Loc.S("schema.rule.data.tip", "Component fields (like Humanoid.m_health) respawn the object."), "", true),
            F("injectData", FieldKind.Bool, Loc.S("schema.rule.injectdata.label", "Set data without respawning"), Loc.S("schema.rule.injectdata.hint", "On = never respawn the object for data. Off = ALWAYS respawn it. Leave it unset to let EWP decide."), Loc.S("schema.rule.injectdata.tip", "Use On for plain values; component fields need a respawn."), "true", true),
            F("owner", FieldKind.Text, Loc.S("schema.rule.owner.label", "New owner"), Loc.S("schema.rule.owner.hint", "'server' (EWP 1.60+), <owner> or a player id. Only applied when the object is not respawned: if this script also sets data that needs a respawn, set 'without respawning' On."), NoText, "server", true),
            F("attach", FieldKind.Text, Loc.S("schema.rule.attach.label", "Attach to"), Loc.S("schema.rule.attach.hint", "An object id like <zdo> or <par1>. 0 = detach."), Loc.S("schema.rule.attach.tip", "Fixed in EWP 1.65."), "<par1>", true),
            F("connect", FieldKind.Text, Loc.S("schema.rule.connect.label", "Connect to"), Loc.S("schema.rule.connect.hint", "An object id like <zdo>."), NoText, "<zdo>", true),
            F("addItems", FieldKind.Text, Loc.S("schema.rule.additems.label", "Add items to container"), Loc.S("schema.rule.additems.hint", "'ItemId, amount' or a data name with items."), NoText, "Wood, 10", true),
            F("removeItems", FieldKind.Text, Loc.S("schema.rule.removeitems.label", "Remove items from container"), Loc.S("schema.rule.removeitems.hint", "'ItemId, amount' or a data name with items."), NoText, "Wood, 10", true),
            F("cancel", FieldKind.Bool, Loc.S("schema.rule.cancel.label", "Cancel what happened"), Loc.S("schema.rule.cancel.hint", "On = blocks the chat message, or the player action on a server-owned object (clientstate)."), Loc.S("schema.rule.cancel.tip", "It cannot undo a hit or repair; there it only skips the server's own handling."), "true", true),
            F("commands", FieldKind.Lines, Loc.S("schema.rule.commands.label", "Console commands"), Loc.S("schema.rule.commands.hint", "One command per line. Functions like <x> are filled in."), Loc.S("schema.rule.commands.tip", "Slower than the built-in actions; use those where they can do the job."), "broadcast center Hello"),
            F("log", FieldKind.Lines, Loc.S("schema.rule.log.label", "Log lines"), Loc.S("schema.rule.log.hint", "One line per record, e.g. <pname> died at <pos>."), Loc.S("schema.rule.log.tip", "Written to the BepInEx log or logs/<file>.txt."), "<prefab> at <pos>"),
            F("logFile", FieldKind.Text, Loc.S("schema.rule.logfile.label", "Log file name"), Loc.S("schema.rule.logfile.hint", "Letters, numbers, - and _ only."), Loc.S("schema.rule.logfile.tip", "Saved to expand_world/logs/<name>.txt."), "my_log"),
            F("triggerRules", FieldKind.Bool, Loc.S("schema.rule.triggerrules.label", "Trigger other scripts"), Loc.S("schema.rule.triggerrules.hint", "On = objects this script spawns or removes can start other scripts."), Loc.S("schema.rule.triggerrules.tip", "Off avoids loops."), "true"),
        };

        // ---------------------------------------------------------------- Actions (the simple picker)

        static List<FieldDef> SpawnFields() => new List<FieldDef>
        {
            Req(F("prefab", FieldKind.Prefab, Loc.S("schema.spawn.prefab.label", "What to spawn"), Loc.S("schema.spawn.prefab.hint", "Pick an object. <prefab> = the same kind."), Loc.S("schema.spawn.prefab.tip", "Value groups pick a random one."), "Boar")),
            F("pos", FieldKind.Text, Loc.S("schema.spawn.pos.label", "Offset"), Loc.S("schema.spawn.pos.hint", "x,z,y from the object (y = up)."), Loc.S("schema.spawn.pos.tip", "Or 'distance, 45deg, y'."), "0,0,0"),
            F("rot", FieldKind.Text, Loc.S("schema.spawn.rot.label", "Rotation"), Loc.S("schema.spawn.rot.hint", "y,x,z degrees."), NoText, "0,0,0"),
            F("snap", FieldKind.Bool, Loc.S("schema.spawn.snap.label", "Snap to ground"), Loc.S("schema.spawn.snap.hint", "On = placed on the ground."), NoText, "true"),
            F("data", FieldKind.DataRef, Loc.S("schema.spawn.data.label", "Data preset"), Loc.S("schema.spawn.data.hint", "Pick saved data or make a new preset."), NoText, ""),
            F("delay", FieldKind.Number, Loc.S("schema.spawn.delay.label", "Delay (s)"), Loc.S("schema.spawn.delay.hint", "Wait before spawning."), NoText, "0"),
            F("repeat", FieldKind.Number, Loc.S("schema.spawn.repeat.label", "Extra copies"), Loc.S("schema.spawn.repeat.hint", "How many more times (amount - 1). Keep low."), NoText, "0"),
            F("repeatInterval", FieldKind.Number, Loc.S("schema.spawn.repeatinterval.label", "Time between copies (s)"), NoText, NoText, "1"),
            F("repeatChance", FieldKind.Number, Loc.S("schema.spawn.repeatchance.label", "Chance per copy"), NoText, NoText, "1"),
            F("chance", FieldKind.Number, Loc.S("schema.spawn.chance.label", "Chance (0 to 1)"), NoText, NoText, "1"),
            F("weight", FieldKind.Number, Loc.S("schema.spawn.weight.label", "Weight"), Loc.S("schema.spawn.weight.hint", "Several weighted spawns: one is picked."), NoText, "1"),
            F("removeDelay", FieldKind.Number, Loc.S("schema.spawn.removedelay.label", "Remove after (s)"), Loc.S("schema.spawn.removedelay.hint", "The spawned object disappears after this."), NoText, "60"),
            F("owner", FieldKind.Text, Loc.S("schema.spawn.owner.label", "Owner"), Loc.S("schema.spawn.owner.hint", "'server', <owner> or a player id."), NoText, "<owner>"),
            F("attach", FieldKind.Text, Loc.S("schema.spawn.attach.label", "Attach to"), Loc.S("schema.spawn.attach.hint", "<zdo> = the triggering object."), NoText, "<zdo>"),
            F("connect", FieldKind.Text, Loc.S("schema.spawn.connect.label", "Connect to"), Loc.S("schema.spawn.connect.hint", "<zdo> = the triggering object."), NoText, "<zdo>"),
            F("triggerRules", FieldKind.Bool, Loc.S("schema.spawn.triggerrules.label", "Trigger other scripts"), Loc.S("schema.spawn.triggerrules.hint", "Off avoids loops."), NoText, "false"),
            F("condition", FieldKind.Text, Loc.S("schema.spawn.condition.label", "Only if"), Loc.S("schema.spawn.condition.hint", "Function check."), NoText, ""),
        };

        /// <summary>
        /// Fields for a nearby-object check, with only 'prefab' wrapped in Req. A method builds the
        /// list rather than a shared field, so 'objects' and 'bannedObjects' in EntryFields each
        /// get their own list and FieldDef instances. SpawnFields and RpcFields do the same for
        /// spawn/swap and objectRpc/clientRpc, so setting a flag on one kind's row leaves the
        /// other's untouched.
        /// </summary>
        static List<FieldDef> ObjectFields() => new List<FieldDef>
        {
            Req(F("prefab", FieldKind.Prefab, Loc.S("schema.objects.prefab.label", "Object"), Loc.S("schema.objects.prefab.hint", "Which object to look for nearby."), NoText, "Boar")),
            F("maxDistance", FieldKind.Number, Loc.S("schema.objects.maxdistance.label", "Within (m)"), Loc.S("schema.objects.maxdistance.hint", "Search radius. Default 100. Keep it small."), Loc.S("schema.objects.maxdistance.tip", "Over 10000 scans the whole world."), "10"),
            F("minDistance", FieldKind.Number, Loc.S("schema.objects.mindistance.label", "But not closer than (m)"), NoText, NoText, "0"),
            F("minHeight", FieldKind.Number, Loc.S("schema.objects.minheight.label", "Smallest height difference (m)"), Loc.S("schema.objects.minheight.hint", "Up or down, counted the same."), NoText, "0"),
            F("maxHeight", FieldKind.Number, Loc.S("schema.objects.maxheight.label", "Biggest height difference (m)"), Loc.S("schema.objects.maxheight.hint", "Up or down, counted the same."), NoText, "5"),
            F("offset", FieldKind.Text, Loc.S("schema.objects.offset.label", "Search offset"), Loc.S("schema.objects.offset.hint", "x,z,y from the object."), NoText, "0,0,0"),
            F("excludePrefab", FieldKind.Prefab, Loc.S("schema.objects.excludeprefab.label", "But not these"), NoText, NoText, ""),
            F("self", FieldKind.Bool, Loc.S("schema.objects.self.label", "Can be itself"), NoText, NoText, "true"),
            F("condition", FieldKind.Text, Loc.S("schema.objects.condition.label", "Only if"), NoText, NoText, ""),
            F("filter", FieldKind.Text, Loc.S("schema.objects.filter.label", "Its data must match"), Loc.S("schema.objects.filter.hint", "Data name or 'int, key, value'."), NoText, ""),
            F("bannedFilter", FieldKind.Text, Loc.S("schema.objects.bannedfilter.label", "Its data must NOT match"), NoText, NoText, ""),
            F("weight", FieldKind.Number, Loc.S("schema.objects.weight.label", "Counts as"), Loc.S("schema.objects.weight.hint", "How much this match counts toward the limit."), NoText, "1"),
            F("data", FieldKind.Text, Loc.S("schema.objects.data.label", "Its data must match (older way)"), Loc.S("schema.objects.data.hint", "A data name the object must match. Same as 'Its data must match'."), NoText, ""),
            F("position", FieldKind.Text, Loc.S("schema.objects.position.label", "Search from position"), Loc.S("schema.objects.position.hint", "x,z,y in the world."), NoText, "0,0,0"),
            F("filterLimit", FieldKind.Number, Loc.S("schema.objects.filterlimit.label", "How many data checks must match"), Loc.S("schema.objects.filterlimit.hint", "Empty = all of them."), NoText, "1"),
        };

        /// <summary>
        /// RPC entry fields: a required name, then a target with options owner, all and &lt;zdo&gt;
        /// and def 'owner', then eight positional values keyed '1' to '8'. Pretty leaves those
        /// digit keys unchanged, because its pattern splits only before a capital letter.
        /// </summary>
        static List<FieldDef> RpcFields() => new List<FieldDef>
        {
            Req(F("name", FieldKind.Text, Loc.S("schema.rpc.name.label", "RPC name"), Loc.S("schema.rpc.name.hint", "Exact name from EWP docs/RPCs.md."), NoText, "SetTrigger")),
            F("target", FieldKind.Choice, Loc.S("schema.rpc.target.label", "Send to"), Loc.S("schema.rpc.target.hint", "owner, all or an object id."), NoText, "owner", "owner", "all", "<zdo>"),
            F("1", FieldKind.Text, Loc.S("schema.rpc.1.label", "Value 1"), Loc.S("schema.rpc.1.hint", "First RPC value, e.g. string:jump."), NoText, ""),
            F("2", FieldKind.Text, Loc.S("schema.rpc.2.label", "Value 2"), NoText, NoText, ""),
            F("3", FieldKind.Text, Loc.S("schema.rpc.3.label", "Value 3"), NoText, NoText, ""),
            F("4", FieldKind.Text, Loc.S("schema.rpc.4.label", "Value 4"), NoText, NoText, ""),
            F("5", FieldKind.Text, Loc.S("schema.rpc.5.label", "Value 5"), NoText, NoText, ""),
            F("6", FieldKind.Text, Loc.S("schema.rpc.6.label", "Value 6"), NoText, NoText, ""),
            F("7", FieldKind.Text, Loc.S("schema.rpc.7.label", "Value 7"), NoText, NoText, ""),
            F("8", FieldKind.Text, Loc.S("schema.rpc.8.label", "Value 8"), NoText, NoText, ""),
            F("source", FieldKind.Text, Loc.S("schema.rpc.source.label", "Source"), NoText, NoText, ""),
            F("packaged", FieldKind.Bool, Loc.S("schema.rpc.packaged.label", "Packaged"), NoText, NoText, "true"),
            F("delay", FieldKind.Number, Loc.S("schema.rpc.delay.label", "Delay (s)"), NoText, NoText, "0"),
            F("chance", FieldKind.Number, Loc.S("schema.rpc.chance.label", "Chance"), NoText, NoText, "1"),
        };

        /// <summary>
        /// Maps an entry Kind to the fields it can hold. EntryField and each action group's
        /// EntryKind use these keys, and EntryTitle covers the same nine. Dictionary lookup is
        /// case-sensitive, so 'objectrpc' finds nothing. The poke, exec and terrain lists are
        /// written inline; the others come from the builder methods.
        /// </summary>
        public static readonly Dictionary<string, List<FieldDef>> EntryFields = new Dictionary<string, List<FieldDef>>
        {
            ["spawn"] = SpawnFields(),
            ["swap"] = SpawnFields(),
            ["poke"] = new List<FieldDef>
            {
                F("prefab", FieldKind.Prefab, Loc.S("schema.poke.prefab.label", "Objects to poke"), Loc.S("schema.poke.prefab.hint", "Which nearby objects get poked."), Loc.S("schema.poke.prefab.tip", "Or use 'Target id' instead."), "*"),
                F("target", FieldKind.Text, Loc.S("schema.poke.target.label", "Target id"), Loc.S("schema.poke.target.hint", "Poke one exact object, e.g. <zdo>. Faster than searching."), Loc.S("schema.poke.target.tip", "Can't be used with 'Objects to poke'."), "<zdo>"),
                F("self", FieldKind.Bool, Loc.S("schema.poke.self.label", "Include itself"), Loc.S("schema.poke.self.hint", "On = the object itself can be poked."), NoText, "true"),
                F("connected", FieldKind.Bool, Loc.S("schema.poke.connected.label", "Poke the connected object"), Loc.S("schema.poke.connected.hint", "Uses the object's connection instead of a search."), NoText, "true"),
                F("excludePrefab", FieldKind.Prefab, Loc.S("schema.poke.excludeprefab.label", "But not these"), Loc.S("schema.poke.excludeprefab.hint", "Objects to skip."), NoText, ""),
                F("pars", FieldKind.Text, Loc.S("schema.poke.pars.label", "Values to send"), Loc.S("schema.poke.pars.hint", "Comma list; they arrive as <par0>, <par1>..."), NoText, "<pname>"),
                F("parameter", FieldKind.Text, Loc.S("schema.poke.parameter.label", "Values to send (space list)"), Loc.S("schema.poke.parameter.hint", "Older way: split on spaces, math worked out (unless 'Work out math' is off). Not the same as 'Values to send'."), NoText, ""),
                F("data", FieldKind.Text, Loc.S("schema.poke.data.label", "Target data must match (older way)"), Loc.S("schema.poke.data.hint", "A data name the poked object must match. Same as 'Target data must match'."), NoText, ""),
                F("weight", FieldKind.Number, Loc.S("schema.poke.weight.label", "Weight"), Loc.S("schema.poke.weight.hint", "Pokes with a weight share one random pick."), NoText, "1"),
                F("repeatChance", FieldKind.Number, Loc.S("schema.poke.repeatchance.label", "Repeat chance"), NoText, NoText, "1"),
                F("filterLimit", FieldKind.Number, Loc.S("schema.poke.filterlimit.label", "How many data checks must match"), Loc.S("schema.poke.filterlimit.hint", "Empty = all of them."), NoText, "1"),
                F("evaluate", FieldKind.Bool, Loc.S("schema.poke.evaluate.label", "Work out math in values"), Loc.S("schema.poke.evaluate.hint", "On by default. Off = send 'parameter' as plain text ('pars' is never worked out)."), NoText, "true"),
                F("maxDistance", FieldKind.Number, Loc.S("schema.poke.maxdistance.label", "Search radius (m)"), Loc.S("schema.poke.maxdistance.hint", "Keep it small. Default 100. Over 10000 scans the whole world."), NoText, "20"),
                F("minDistance", FieldKind.Number, Loc.S("schema.poke.mindistance.label", "Skip closer than (m)"), NoText, NoText, "0"),
                F("minHeight", FieldKind.Number, Loc.S("schema.poke.minheight.label", "Smallest height difference (m)"), Loc.S("schema.poke.minheight.hint", "Up or down, counted the same."), NoText, "0"),
                F("maxHeight", FieldKind.Number, Loc.S("schema.poke.maxheight.label", "Biggest height difference (m)"), Loc.S("schema.poke.maxheight.hint", "Up or down, counted the same."), NoText, "5"),
                F("position", FieldKind.Text, Loc.S("schema.poke.position.label", "Search from position"), Loc.S("schema.poke.position.hint", "x,z,y in the world."), NoText, "0,0,0"),
                F("offset", FieldKind.Text, Loc.S("schema.poke.offset.label", "Search offset"), Loc.S("schema.poke.offset.hint", "x,z,y from the object."), NoText, "0,0,0"),
                F("limit", FieldKind.Number, Loc.S("schema.poke.limit.label", "Poke at most"), Loc.S("schema.poke.limit.hint", "How many objects to poke."), NoText, "1"),
                F("random", FieldKind.Bool, Loc.S("schema.poke.random.label", "Pick randomly"), Loc.S("schema.poke.random.hint", "Off = the closest ones."), NoText, "true"),
                F("condition", FieldKind.Text, Loc.S("schema.poke.condition.label", "Custom check"), Loc.S("schema.poke.condition.hint", "Function check per target."), NoText, ""),
                F("filter", FieldKind.Text, Loc.S("schema.poke.filter.label", "Target data must match"), Loc.S("schema.poke.filter.hint", "Data name or 'int, key, value'."), NoText, ""),
                F("bannedFilter", FieldKind.Text, Loc.S("schema.poke.bannedfilter.label", "Target data must NOT match"), NoText, NoText, ""),
                F("delay", FieldKind.Number, Loc.S("schema.poke.delay.label", "Delay (s)"), Loc.S("schema.poke.delay.hint", "Wait before poking."), NoText, "0"),
                F("chance", FieldKind.Number, Loc.S("schema.poke.chance.label", "Chance (0 to 1)"), NoText, NoText, "1"),
                F("repeat", FieldKind.Number, Loc.S("schema.poke.repeat.label", "Repeat times"), Loc.S("schema.poke.repeat.hint", "Keep low."), NoText, "0"),
                F("repeatInterval", FieldKind.Number, Loc.S("schema.poke.repeatinterval.label", "Repeat every (s)"), NoText, NoText, "1"),
            },
            ["objects"] = ObjectFields(),
            ["bannedObjects"] = ObjectFields(),
            ["exec"] = new List<FieldDef>
            {
                F("command", FieldKind.Text, Loc.S("schema.exec.command.label", "Console command"), Loc.S("schema.exec.command.hint", "A command, functions are filled in."), NoText, "say Hello"),
                F("function", FieldKind.Text, Loc.S("schema.exec.function.label", "Function"), Loc.S("schema.exec.function.hint", "A function like <save_kills_1>."), Loc.S("schema.exec.function.tip", "Text starting with < is a function."), "<save++_kills>"),
                F("condition", FieldKind.Text, Loc.S("schema.exec.condition.label", "Only if"), Loc.S("schema.exec.condition.hint", "Function check."), NoText, ""),
                F("chance", FieldKind.Number, Loc.S("schema.exec.chance.label", "Chance (0 to 1)"), NoText, NoText, "1"),
                F("weight", FieldKind.Number, Loc.S("schema.exec.weight.label", "Weight"), NoText, NoText, "1"),
                F("delay", FieldKind.Number, Loc.S("schema.exec.delay.label", "Delay (s)"), NoText, NoText, "0"),
                F("repeat", FieldKind.Number, Loc.S("schema.exec.repeat.label", "Repeat times"), NoText, NoText, "0"),
                F("repeatInterval", FieldKind.Number, Loc.S("schema.exec.repeatinterval.label", "Repeat every (s)"), NoText, NoText, "1"),
                F("repeatChance", FieldKind.Number, Loc.S("schema.exec.repeatchance.label", "Repeat chance"), NoText, NoText, "1"),
            },
            ["terrain"] = new List<FieldDef>
            {
                F("pos", FieldKind.Text, Loc.S("schema.terrain.pos.label", "Offset"), Loc.S("schema.terrain.pos.hint", "x,z,y from the object."), Loc.S("schema.terrain.pos.tip", "Only works in explored areas."), "0,0,0"),
                F("square", FieldKind.Bool, Loc.S("schema.terrain.square.label", "Square shape"), Loc.S("schema.terrain.square.hint", "Off = round."), NoText, "true"),
                F("levelRadius", FieldKind.Number, Loc.S("schema.terrain.levelradius.label", "Flatten radius (m)"), NoText, NoText, "4"),
                F("levelOffset", FieldKind.Number, Loc.S("schema.terrain.leveloffset.label", "Flatten height offset"), NoText, NoText, "0"),
                F("raiseRadius", FieldKind.Number, Loc.S("schema.terrain.raiseradius.label", "Raise radius (m)"), NoText, NoText, "4"),
                F("raisePower", FieldKind.Number, Loc.S("schema.terrain.raisepower.label", "Raise amount"), NoText, NoText, "1"),
                F("raiseDelta", FieldKind.Number, Loc.S("schema.terrain.raisedelta.label", "Raise delta"), NoText, NoText, "1"),
                F("smoothRadius", FieldKind.Number, Loc.S("schema.terrain.smoothradius.label", "Smooth radius (m)"), NoText, NoText, "4"),
                F("smoothPower", FieldKind.Number, Loc.S("schema.terrain.smoothpower.label", "Smooth power"), NoText, NoText, "1"),
                F("paintRadius", FieldKind.Number, Loc.S("schema.terrain.paintradius.label", "Paint radius (m)"), NoText, NoText, "4"),
                F("paint", FieldKind.Choice, Loc.S("schema.terrain.paint.label", "Paint"), NoText, NoText, "Dirt", "ClearVegetation", "Cultivate", "Dirt", "Paved", "Reset", "DeepSnow"),
                F("paintHeightCheck", FieldKind.Bool, Loc.S("schema.terrain.paintheightcheck.label", "Paint only low ground"), NoText, NoText, "true"),
                F("resetRadius", FieldKind.Number, Loc.S("schema.terrain.resetradius.label", "Reset radius (m)"), Loc.S("schema.terrain.resetradius.hint", "Undo terrain edits."), NoText, "4"),
                F("delay", FieldKind.Number, Loc.S("schema.terrain.delay.label", "Delay (s)"), NoText, NoText, "0"),
            },
            ["objectRpc"] = RpcFields(),
            ["clientRpc"] = RpcFields(),
        };

        /// <summary>
        /// Rule keys whose values are comma-separated lists, held in an ordinal and therefore
        /// case-sensitive set. For text in that form, CleanList below gives the tidy shape. For
        /// example, " Rain ,\n ThunderStorm,," splits on newlines and commas, trims each piece,
        /// drops the empty ones, and returns "Rain, ThunderStorm"; null returns "".
        /// </summary>
        public static readonly HashSet<string> CommaLists = new HashSet<string>(StringComparer.Ordinal)
        {
            "keys", "bannedKeys", "globalKeys", "bannedGlobalKeys", "locations", "bannedLocations", "events", "playerEvents",
            "bannedPlayerEvents", "groups", "bannedGroups", "environments", "bannedEnvironments"
        };

        /// <summary>
        /// The same keys, in the same order, as the RuleFields rows from condition through
        /// excludePrefab. chance, weight, fallback and the action rows after them are left out, and
        /// a condition row added to RuleFields appears here only if also added by hand. Each
        /// RuleFields row is built by F: a true after the default picks the overload that sets
        /// ObjOnly, and strings after that become options, as with paint.
        /// </summary>
        public static readonly string[] ConditionKeys = { "condition", "biomes", "bannedBiomes", "day", "night", "minDistance", "maxDistance", "minAltitude", "maxAltitude", "minY", "maxY", "minX", "maxX", "minZ", "maxZ", "minTerrainHeight", "maxTerrainHeight", "paint", "environments", "bannedEnvironments", "globalKeys", "bannedGlobalKeys", "keys", "bannedKeys", "locations", "bannedLocations", "locationDistance", "events", "eventDistance", "playerEvents", "groups", "bannedGroups", "admin", "filters", "bannedFilters", "filterLimit", "objectsLimit", "excludePrefab" };

        /// <summary>
        /// Simple-mode action picker. A group either names an EntryKind, meaning a new entry whose
        /// fields come from EntryFields[EntryKind], or lists RuleKeys, meaning whole-script
        /// RuleFields rows. ObjOnly is set on the groups that act on the object itself: swap,
        /// remove, drops, data, attach, items, owner, cancel and objectRpc. Defaults are built by D
        /// from key/value pairs.
        /// </summary>
        public static readonly List<ActionGroup> Actions = new List<ActionGroup>
        {
            new ActionGroup
            {
                // Each Defaults key of an EntryKind group is a field key in its EntryFields list;
                // spawn's prefab, pos, rot, delay and repeat are all SpawnFields rows. Each
                // RuleKeys name in the groups below is a key of a RuleFields row.
                Id = "spawn", Title = Loc.S("schema.action.spawn.title", "Spawn something"), Hint = Loc.S("schema.action.spawn.hint", "Creates an object next to it."),
                EntryKind = "spawn", Defaults = D("prefab", "Boar", "pos", "0,0,0", "rot", "0,0,0", "delay", "0", "repeat", "0"),
            },
            new ActionGroup
            {
                Id = "swap", Title = Loc.S("schema.action.swap.title", "Replace it with something"), Hint = Loc.S("schema.action.swap.hint", "Removes it and spawns another object with its data."),
                EntryKind = "swap", ObjOnly = true, Defaults = D("prefab", "Boar", "delay", "0"),
            },
            new ActionGroup
            {
                Id = "remove", Title = Loc.S("schema.action.remove.title", "Remove it"), Hint = Loc.S("schema.action.remove.hint", "Deletes the object."),
                RuleKeys = new[] { "remove", "removeDelay" }, ObjOnly = true, Defaults = D("remove", "true", "removeDelay", "0"),
            },
            new ActionGroup
            {
                Id = "drops", Title = Loc.S("schema.action.drops.title", "Drop its loot"), Hint = Loc.S("schema.action.drops.hint", "Spawns its normal drops."),
                RuleKeys = new[] { "drops" }, ObjOnly = true, Defaults = D("drops", "true"),
            },
            new ActionGroup
            {
                Id = "data", Title = Loc.S("schema.action.data.title", "Change its data"), Hint = Loc.S("schema.action.data.hint", "Applies a data preset to it."),
                RuleKeys = new[] { "data", "injectData" }, ObjOnly = true, Defaults = D("data", "", "injectData", "true"),
            },
            new ActionGroup
            {
                Id = "commands", Title = Loc.S("schema.action.commands.title", "Run console commands"), Hint = Loc.S("schema.action.commands.hint", "Runs commands on the server."),
                RuleKeys = new[] { "commands" }, Defaults = D("commands", "broadcast center <pname> did it!"),
            },
            new ActionGroup
            {
                Id = "exec", Title = Loc.S("schema.action.exec.title", "Run a function or command (advanced)"), Hint = Loc.S("schema.action.exec.hint", "Save counters, delays, repeats."),
                EntryKind = "exec", Defaults = D("command", "say Hello", "delay", "0"),
            },
            new ActionGroup
            {
                Id = "poke", Title = Loc.S("schema.action.poke.title", "Poke other objects"), Hint = Loc.S("schema.action.poke.hint", "Starts 'poked' scripts on nearby objects."),
                EntryKind = "poke", Defaults = D("prefab", "Boar", "maxDistance", "20", "limit", "1"),
            },
            new ActionGroup
            {
                Id = "attach", Title = Loc.S("schema.action.attach.title", "Attach it to something"), Hint = Loc.S("schema.action.attach.hint", "Sticks it to another object."),
                RuleKeys = new[] { "attach" }, ObjOnly = true, Defaults = D("attach", "<par1>"),
            },
            new ActionGroup
            {
                Id = "terrain", Title = Loc.S("schema.action.terrain.title", "Change the ground"), Hint = Loc.S("schema.action.terrain.hint", "Flatten, raise or paint."),
                EntryKind = "terrain", Defaults = D("pos", "0,0,0", "levelRadius", "4"),
            },
            new ActionGroup
            {
                Id = "items", Title = Loc.S("schema.action.items.title", "Add / remove container items"), Hint = Loc.S("schema.action.items.hint", "Changes what is inside a chest."),
                RuleKeys = new[] { "addItems", "removeItems" }, ObjOnly = true, Defaults = D("addItems", "Wood, 10"),
            },
            new ActionGroup
            {
                Id = "owner", Title = Loc.S("schema.action.owner.title", "Change owner"), Hint = Loc.S("schema.action.owner.hint", "Makes the server or a player own it."),
                RuleKeys = new[] { "owner", "injectData" }, ObjOnly = true, Defaults = D("owner", "server", "injectData", "true"),
            },
            new ActionGroup
            {
                Id = "cancel", Title = Loc.S("schema.action.cancel.title", "Cancel what happened"), Hint = Loc.S("schema.action.cancel.hint", "Blocks the hit, repair or chat message."),
                RuleKeys = new[] { "cancel" }, ObjOnly = true, Defaults = D("cancel", "true"),
            },
            new ActionGroup
            {
                Id = "log", Title = Loc.S("schema.action.log.title", "Write a log line"), Hint = Loc.S("schema.action.log.hint", "Records what happened."),
                RuleKeys = new[] { "log", "logFile" }, Defaults = D("log", "<prefab> at <pos>"),
            },
            new ActionGroup
            {
                Id = "objectRpc", Title = Loc.S("schema.action.objectrpc.title", "Send an object RPC (advanced)"), Hint = Loc.S("schema.action.objectrpc.hint", "Plays an effect/action on the object."),
                EntryKind = "objectRpc", ObjOnly = true, Defaults = D("name", "", "target", "all"),
            },
            new ActionGroup
            {
                Id = "clientRpc", Title = Loc.S("schema.action.clientrpc.title", "Send a client RPC (advanced)"), Hint = Loc.S("schema.action.clientrpc.hint", "Sends a message to players."),
                EntryKind = "clientRpc", Defaults = D("name", "", "target", "all"),
            },
        };

        /// <summary>
        /// Flattens all groups' RuleKeys into one array and drops repeats: injectData is listed by
        /// both the data and the owner groups but appears once. It must stay below Actions, since
        /// static field initializers run in textual order and Actions would still be null above it.
        /// </summary>
        public static readonly string[] ActionRuleKeys = Actions.SelectMany(a => a.RuleKeys).Distinct().ToArray();

        // ------ helpers

        static LocStr NoText => new LocStr(null, "");
        /// <summary>
        /// Row builder without ObjOnly; arguments after def become the option list. Calls that pass
        /// only a def, such as the rule row for day with "true", land here, and params then
        /// supplies a zero-length options array.
        /// </summary>
        static FieldDef F(string key, FieldKind kind, LocStr label, LocStr hint, LocStr tip, string def = "", params string[] options)
            => new FieldDef(key, kind, label, hint, tip, def, options);
        /// <summary>
        /// Chosen when a bool follows def; it sets ObjOnly after construction. For example, the
        /// rule row paint passes 'cultivated', true, then nine paint names as options, so its
        /// default is also the first option.
        /// </summary>
        static FieldDef F(string key, FieldKind kind, LocStr label, LocStr hint, LocStr tip, string def, bool objOnly, params string[] options)
            => new FieldDef(key, kind, label, hint, tip, def, options) { ObjOnly = objOnly };
        /// <summary>A field the save check insists on: its row stays shown.</summary>
        static FieldDef Req(FieldDef f) { f.Required = true; return f; }

        /// <summary>
        /// Exact-key search over RuleFields that returns the first match, or null for a key with no
        /// row, such as 'minx' in the wrong case. Pretty, below, turns such keys into words with a
        /// lookbehind that inserts a space before a capital that follows a lower-case letter or
        /// digit: 'bannedGlobalKeys' gives 'banned global keys', and 'minY' gives 'min y'.
        /// </summary>
        public static FieldDef RuleField(string key) => RuleFields.FirstOrDefault(f => f.Key == key);

        /// <summary>EWP keeps what is typed in a list box exactly as written, spaces included
        /// (YamlScriptParser.FillModel). Tidy a pasted list up so spaces, indentation and blank lines
        /// around the commas do not fail an exact string test in the game.</summary>
        public static string CleanList(string v) =>
            string.Join(", ", (v ?? "").Replace("\r", "").Split(new[] { '\n', ',' })
                .Select(x => x.Trim()).Where(x => x.Length > 0));

        /// <summary>A key as words for a list: "repeatChance" gives "repeat chance".</summary>
        public static string Pretty(string key) =>
            System.Text.RegularExpressions.Regex.Replace(key ?? "", "(?<=[a-z0-9])([A-Z])", " $1").ToLowerInvariant();

        /// <summary>Field by key, for the simple-mode drawers.</summary>
        public static FieldDef EntryField(string kind, string key)
        {
            // An unknown kind, including one that differs only in case, returns null before any
            // field search. A null kind throws from TryGetValue, since Dictionary keys cannot be
            // null.
            if (!EntryFields.TryGetValue(kind, out var fs)) return null;
            // First field with that exact key in the kind's list, or null.
            return fs.FirstOrDefault(f => f.Key == key);
        }

        /// <summary>
        /// Turns alternating key and value arguments into a dictionary.
        /// D("prefab","Boar","delay","0") gives {prefab: Boar, delay: 0}.
        /// </summary>
        static Dictionary<string, string> D(params string[] kv)
        {
            var d = new Dictionary<string, string>();
            // The i + 1 test drops an odd trailing key, so D("a","1","b") keeps only a. Indexer
            // assignment makes a repeated key keep its last value instead of throwing as Add
            // would.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>
        /// Heading text for an entry kind; the nine cases are exactly the EntryFields keys.
        /// </summary>
        public static string EntryTitle(string kind)
        {
            switch (kind)
            {
                case "spawn": return Loc.T("schema.entrytitle.spawn", "Spawn");
                case "swap": return Loc.T("schema.entrytitle.swap", "Replace with");
                case "poke": return Loc.T("schema.entrytitle.poke", "Poke");
                case "objects": return Loc.T("schema.entrytitle.objects", "Needs nearby");
                case "bannedObjects": return Loc.T("schema.entrytitle.bannedobjects", "Must NOT have nearby");
                case "exec": return Loc.T("schema.entrytitle.exec", "Run");
                case "terrain": return Loc.T("schema.entrytitle.terrain", "Change the ground");
                case "objectRpc": return Loc.T("schema.entrytitle.objectrpc", "Object RPC");
                case "clientRpc": return Loc.T("schema.entrytitle.clientrpc", "Client RPC");
            }
            // An unknown kind falls through and is returned as the raw kind string. A null kind
            // matches no case and returns null.
            return kind;
        }

        /// <summary>
        /// Builds one entry from a kind and alternating key/value pairs, writing them into the
        /// entry's V in argument order.
        /// </summary>
        static ScriptEntry E(string kind, params string[] kv)
        {
            // A null kind yields no entry, and M then adds nothing.
            if (kind == null) return null;
            var e = new ScriptEntry { Kind = kind };
            // Same pairing as D: an odd trailing key is ignored.
            for (int i = 0; i + 1 < kv.Length; i += 2) e.V[kv[i]] = kv[i + 1];
            return e;
        }

        /// <summary>
        /// Assembles a template model in a fixed order: name, then the trigger defaults through
        /// ApplyTrigger, then the prefab, then at most one entry.
        /// </summary>
        static ScriptModel M(string name, string trigger, string prefab, ScriptEntry entry)
        {
            var m = new ScriptModel { Name = name };
            // Runs before the prefab write, so @choice, @type, @param and any non-empty
            // suggestions are in place first. The caller's prefab then lands after ApplyTrigger
            // has set or cleared it.
            ApplyTrigger(m, trigger);
            // Repeats the lookup ApplyTrigger just did. For the player choices and 'say',
            // FixedPrefab is 'Player', so the prefab argument is ignored. M("Area message",
            // "pjoin", "Player", null) keeps the Player that ApplyTrigger set.
            if (Trigger(trigger).FixedPrefab == null) m.Set("prefab", prefab);
            if (entry != null) m.Entries.Add(entry);
            return m;
        }

        /// <summary>Select a trigger and pre-fill everything that trigger expects, so new users never
        /// stare at an empty dropdown. Choosing the same trigger again keeps a still valid value;
        /// a real switch resets it.</summary>
        public static void ApplyTrigger(ScriptModel m, string id)
        {
            // An unknown id resolves to the create choice, so from here on t.Id, not id, is what
            // gets stored.
            var t = Trigger(id);
            // Read before @choice is overwritten. This flag separates a real switch from
            // re-selecting the same choice.
            bool changed = m.Get("@choice") != t.Id;
            m.Set("@choice", t.Id);
            m.Set("@type", t.Type);
            // A FixedParam always wins. Otherwise a trigger with options takes its first option on
            // a switch, or when the stored value is not one of them; failing both, a switch clears
            // the value. For example, switching from create to time stores 'day', re-applying time
            // with 'hour 6' keeps it, and switching to say stores ''.
            if (t.FixedParam != null) m.Set("@param", t.FixedParam);
            else if (t.ParamOptions.Length > 0 && (changed || !t.ParamOptions.Contains(m.Get("@param")))) m.Set("@param", t.ParamOptions[0]);
            else if (changed) m.Set("@param", "");
            // Fixed-prefab choices, the player ones and say, overwrite whatever prefab was typed.
            if (t.FixedPrefab != null) m.Set("prefab", t.FixedPrefab);
            // Global choices store an empty prefab. No choice here is both global and
            // fixed-prefab, so this line and the one above never both fire.
            if (t.Global) m.Set("prefab", "");
            // Writes only suggestions with a non-empty Value, each overwriting the model's current
            // value for its key. For 'say' that sets admin and cancel to true on every apply, even
            // when re-selecting it. Nothing here clears values a previous trigger's suggestions
            // had set.
            foreach (var s in t.Suggest) if (!string.IsNullOrEmpty(s.Value)) m.Set(s.Key, s.Value);
        }

        // ---------------------------------------------------------------- Templates

        public static readonly List<Template> Templates = new List<Template>
        {
            new Template
            {
                // Each template's Build is a lambda, so every call makes a fresh ScriptModel and
                // edits to one built script never reach the next. All of them go through M, so
                // trigger defaults are applied the same way as when a user picks that trigger.
                Title = Loc.S("schema.template.spawn_on_death.title", "Spawn something when X dies"), Hint = Loc.S("schema.template.spawn_on_death.hint", "e.g. a Greyling appears when a Boar is killed."),
                Build = () => M("Spawn on death", "destroy", "Boar",
                    E("spawn", "prefab", "Greyling", "pos", "0,0,0", "delay", "1")),
            },
            new Template
            {
                Title = Loc.S("schema.template.replace_prefab.title", "Replace a prefab"), Hint = Loc.S("schema.template.replace_prefab.hint", "Every new Boar becomes a Wolf."),
                Build = () => M("Replace a prefab", "create", "Boar", E("swap", "prefab", "Wolf")),
            },
            new Template
            {
                Title = Loc.S("schema.template.join_message.title", "Run a command when a player joins near the world centre"), Hint = Loc.S("schema.template.join_message.hint", "State: join (a player first spawns after connecting), only within 200 m of the world centre."),
                Build = () =>
                {
                    // pjoin fixes the prefab to Player, so the 'Player' argument does not decide
                    // it. The rule values are set after M, because M itself adds only an entry.
                    var m = M("Area message", "pjoin", "Player", null);
                    // maxDistance is the RuleFields key measured from the world centre, which
                    // gives the 200 m limit the hint describes.
                    m.Set("maxDistance", "200");
                    m.Set("commands", "broadcast center Welcome, <pname>!");
                    return m;
                },
            },
            new Template
            {
                Title = Loc.S("schema.template.extra_loot.title", "Drop extra loot"), Hint = Loc.S("schema.template.extra_loot.hint", "A dead Troll drops extra loot."),
                Build = () => M("Extra loot", "destroy", "Troll",
                    E("spawn", "prefab", "TrophyFrostTroll", "pos", "0,0,1", "chance", "0.25")),
            },
            new Template
            {
                Title = Loc.S("schema.template.change_on_spawn.title", "Change a creature when it spawns"), Hint = Loc.S("schema.template.change_on_spawn.hint", "New Boars get a data preset (e.g. a star level)."),
                Build = () =>
                {
                    // No entry is passed here: the change goes through the whole-script data and
                    // injectData rule keys instead of an action entry.
                    var m = M("Change on spawn", "create", "Boar", null);
                    m.Set("data", "int, level, 2");
                    // injectData 'true' is the same value the 'Change its data' action group puts
                    // in its Defaults.
                    m.Set("injectData", "true");
                    return m;
                },
            },
            new Template
            {
                Title = Loc.S("schema.template.empty.title", "Empty script"), Hint = Loc.S("schema.template.empty.hint", "Start from nothing."),
                Build = () => { var m = M("New script", "create", "", null); m.Set("@choice", ""); return m; },
                Guided = true,
            },
        };
    }
}
