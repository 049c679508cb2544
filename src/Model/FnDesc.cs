/*
 * Keeps the fixed help text for EWP's functions and turns a function name into one readable
 * sentence. WithValue describes the <name_X> forms and Plain the bare <name> forms. Several names,
 * among them time, pos, par, zdo and pokecount, appear in both tables with different meanings, so
 * the caller's withValue flag decides which text is used. Since and PlainSince hold the EWP
 * version that each of the two forms of a name needs; a name with no entry there carries no
 * version. Every table is a static dictionary built once, keyed case-sensitively by the lowercase
 * names written here.
 */
using System.Collections.Generic;

namespace UIScriptingForEWP.Model
{
    // Plain descriptions of every function EWP provides, written in the narrator's voice rather than the code's.
    internal static class FnDesc
    {
        /// <summary>
        /// Tries three cases in a fixed order and returns the first match: WithValue when withValue
        /// is true, otherwise Plain and then the numbered parN pattern. Each description goes
        /// through Loc.F with a key and a fallback format, so the final wording depends on Loc.
        /// Matching is exact and case-sensitive, so "Lower" finds nothing. A null name throws,
        /// because Dictionary.TryGetValue rejects a null key.
        /// </summary>
        public static string Line(string name, bool withValue)
        {
            // With a value, the WithValue description follows the name, which is written as
            // <name_X>. The LocStr is converted to string before formatting. With the fallback
            // format, Line("lower", true) gives "<lower_X> turns X into lowercase." A name missing
            // from WithValue, such as "par3" with withValue true, fails the next two checks as
            // well, because both require withValue to be false, so it returns null.
            if (withValue && WithValue.TryGetValue(name, out LocStr d1)) return Loc.F("fn.line_with_value", "<{0}_X> {1}.", name, (string)d1);
            // Without a value, the Plain description is phrased as what the name is: Line("day",
            // false) gives "<day> is the world day number." Shared names resolve by form.
            // Line("time", false) uses the plain text about seconds since the world started, while
            // Line("time", true) uses the WithValue text about a date format. Plain holds "par"
            // but no four-letter parN key, so numbered names always reach the next check.
            if (!withValue && Plain.TryGetValue(name, out LocStr d2)) return Loc.F("fn.line_plain", "<{0}> is {1}.", name, (string)d2);
            // Covers the numbered plain parameter names, such as par0 to par9, without listing
            // each one: the name must be exactly four characters, start with par and end in a
            // digit. For "par2" the character '2' fills {1}, giving "<par2> is part 2 of the
            // parameter (counting from 0)...". "par12" fails the length test and "parx" fails the
            // digit test, so both return null.
            if (!withValue && name.Length == 4 && name.StartsWith("par") && char.IsDigit(name[3])) return Loc.F("fn.line_par_digit", "<{0}> is part {1} of the parameter (counting from 0); the default when that part is missing or empty.", name, name[3]);
            // Null marks a name, or a name in the requested form, that has no description. A
            // caller can tell it apart from a real line, because no fallback text is made here.
            return null;
        }

        // Takes a value: <name_X>.
        public static readonly Dictionary<string, LocStr> WithValue = new Dictionary<string, LocStr>
        {
            { "lower", Loc.S("fn.lower", "turns X into lowercase") },
            { "upper", Loc.S("fn.upper", "turns X into UPPERCASE") },
            { "trim", Loc.S("fn.trim", "removes the spaces at both ends of X") },
            { "len", Loc.S("fn.len", "gives the number of characters in X") },
            { "left", Loc.S("fn.left", "gives the first characters of a text (left_text_count; the count is 1 when left out, 0 or less gives nothing)") },
            { "right", Loc.S("fn.right", "gives the last characters of a text (right_text_count; the count is 1 when left out)") },
            { "mid", Loc.S("fn.mid", "gives count characters of a text from position start on, counting from 0 (mid_text_start_count)") },
            { "proper", Loc.S("fn.proper", "starts every word of X with a capital letter and makes the rest of each word lowercase") },
            { "search", Loc.S("fn.search", "gives where a piece is first found in a text, counting from 0, ignoring case (search_piece_text or search_piece_text_start); the default when it is not found") },
            { "findupper", Loc.S("fn.findupper", "keeps only the capital letters of X") },
            { "findlower", Loc.S("fn.findlower", "keeps only the small letters of X") },
            { "hashof", Loc.S("fn.hashof", "turns X into its Valheim hash number (a number stays itself)") },
            { "textof", Loc.S("fn.textof", "turns hash number X back into its text when EWP has hashed that text since the server started, otherwise gives the number") },
            { "par", Loc.S("fn.par", "gives part X of the parameter, counting from 0; the default when that part is missing or empty") },
            { "rest", Loc.S("fn.rest", "gives every part of the parameter from part X on, joined with spaces; the default when X is past the end") },
            { "calcf", Loc.S("fn.calcf", "works out the math in X with decimals (+ - * / ^, brackets); dividing by 0 gives Infinity") },
            { "calcfloat", Loc.S("fn.calcfloat", "works out the math in X with decimals (+ - * / ^, brackets); dividing by 0 gives Infinity") },
            { "calci", Loc.S("fn.calci", "works out the math in X in whole numbers (/ drops the decimals; a decimal point fails); results past about 2.1 billion wrap around") },
            { "calcint", Loc.S("fn.calcint", "works out the math in X in whole numbers (/ drops the decimals; a decimal point fails); results past about 2.1 billion wrap around") },
            { "calclong", Loc.S("fn.calclong", "works out the math in X in whole (big) numbers") },
            { "add", Loc.S("fn.add", "adds the numbers in X (add_a_b_...); a part that is not a number counts as 0; vectors x,z,y also work") },
            { "sub", Loc.S("fn.sub", "subtracts the other numbers in X from the first (sub_a_b_...); a part that is not a number counts as 0; vectors also work") },
            { "mul", Loc.S("fn.mul", "multiplies the numbers in X (mul_a_b_...); a part that is not a number counts as 1; vectors are multiplied per axis") },
            { "div", Loc.S("fn.div", "divides the first number in X by the others (div_a_b_...); dividing by 0 gives the default") },
            { "mod", Loc.S("fn.mod", "gives the remainder after dividing (mod_a_b); it keeps the sign of a; dividing by 0 gives the default") },
            { "min", Loc.S("fn.min", "gives the smallest number in X (parts that are not numbers are skipped)") },
            { "max", Loc.S("fn.max", "gives the largest number in X (parts that are not numbers are skipped)") },
            { "addlong", Loc.S("fn.addlong", "adds big whole numbers (split by _)") },
            { "sublong", Loc.S("fn.sublong", "subtracts big whole numbers (split by _)") },
            { "mullong", Loc.S("fn.mullong", "multiplies big whole numbers (split by _)") },
            { "divlong", Loc.S("fn.divlong", "divides big whole numbers (split by _); dividing by 0 gives the default") },
            { "modlong", Loc.S("fn.modlong", "gives the remainder of big whole numbers (split by _); dividing by 0 gives the default") },
            { "abs", Loc.S("fn.abs", "gives X without its minus sign") },
            { "round", Loc.S("fn.round", "rounds X to the nearest whole number (an exact .5 goes to the even number)") },
            { "ceil", Loc.S("fn.ceil", "rounds X up") },
            { "floor", Loc.S("fn.floor", "rounds X down") },
            { "sqrt", Loc.S("fn.sqrt", "gives the square root of X (NaN for a negative X)") },
            { "pow", Loc.S("fn.pow", "raises a number to a power (pow_base_power)") },
            { "log", Loc.S("fn.log", "gives the natural logarithm of X, or log_value_base") },
            { "exp", Loc.S("fn.exp", "gives e to the power X") },
            { "sin", Loc.S("fn.sin", "gives the sine of angle X in radians (or write 30deg)") },
            { "cos", Loc.S("fn.cos", "gives the cosine of angle X in radians (or write 30deg)") },
            { "tan", Loc.S("fn.tan", "gives the tangent of angle X in radians (or write 30deg)") },
            { "asin", Loc.S("fn.asin", "gives the angle in radians whose sine is X") },
            { "acos", Loc.S("fn.acos", "gives the angle in radians whose cosine is X") },
            { "atan", Loc.S("fn.atan", "gives the angle in radians whose tangent is X, or atan_y_x for the angle of y over x") },
            { "rad2deg", Loc.S("fn.rad2deg", "turns radians into degrees") },
            { "deg2rad", Loc.S("fn.deg2rad", "turns degrees into radians") },
            { "rad2vec", Loc.S("fn.rad2vec", "turns an angle in radians into a direction x,z,y") },
            { "deg2vec", Loc.S("fn.deg2vec", "turns an angle in degrees into a direction x,z,y") },
            { "vec2deg", Loc.S("fn.vec2deg", "turns a direction into an angle in degrees (vec2deg_x_z)") },
            { "vec2rad", Loc.S("fn.vec2rad", "turns a direction into an angle in radians (vec2rad_x_z)") },
            { "angle", Loc.S("fn.angle", "gives the angle in degrees (0-180) between two directions (angle_a_b)") },
            { "distance", Loc.S("fn.distance", "gives the distance between two points (distance_a_b)") },
            { "dot", Loc.S("fn.dot", "gives the dot product of two directions (dot_a_b)") },
            { "cross", Loc.S("fn.cross", "gives the cross product of two directions (cross_a_b)") },
            { "normalize", Loc.S("fn.normalize", "makes direction X length 1") },
            { "magnitude", Loc.S("fn.magnitude", "gives the length of X") },
            { "sqrmagnitude", Loc.S("fn.sqrmagnitude", "gives the length of X squared") },
            { "project", Loc.S("fn.project", "projects one direction onto another (project_v_onto)") },
            { "reflect", Loc.S("fn.reflect", "reflects a direction off a surface (reflect_direction_normal)") },
            { "lerp", Loc.S("fn.lerp", "gives a point between two points (lerp_a_b_t; t is not limited to 0-1)") },
            { "vecx", Loc.S("fn.vecx", "gives the x part (1st number) of X") },
            { "vecy", Loc.S("fn.vecy", "gives the height part of X, which is the 3rd number because vectors are x,z,y") },
            { "vecz", Loc.S("fn.vecz", "gives the z part of X, which is the 2nd number") },
            { "iter", Loc.S("fn.iter", "applies function OP to TEMPLATE for every i from..to (iter_OP_from_to_TEMPLATE; iter_add_1_3_par_i = par1+par2+par3; write the template without < >)") },
            { "iter2", Loc.S("fn.iter2", "like iter, for every i and j pair (iter2_OP_iFrom_iTo_jFrom_jTo_TEMPLATE)") },
            { "randf", Loc.S("fn.randf", "gives a random decimal from min to max (randf_min_max)") },
            { "randomfloat", Loc.S("fn.randomfloat", "gives a random decimal from min to max (randomfloat_min_max)") },
            { "randi", Loc.S("fn.randi", "gives a random whole number from min up to max-1 (randi_min_max: the max is never picked, so <randi_1_7> gives 1 to 6; write <randi_1_8> for 1 to 7)") },
            { "randomint", Loc.S("fn.randomint", "gives a random whole number from min up to max-1 (randomint_min_max: the max is never picked, so <randomint_1_7> gives 1 to 6; write <randomint_1_8> for 1 to 7)") },
            { "random", Loc.S("fn.random", "gives a random number between min and max (random_min_max): a decimal if either has a '.', otherwise a whole number up to max-1") },
            { "eq", Loc.S("fn.eq", "is true when the two values are equal: as numbers when both are numbers, otherwise as text ignoring case (eq_a_b)") },
            { "ne", Loc.S("fn.ne", "is true when the two values are not equal (ne_a_b)") },
            { "gt", Loc.S("fn.gt", "is true when the first number is bigger (gt_a_b); the default when either is not a number") },
            { "ge", Loc.S("fn.ge", "is true when the first number is bigger or equal (ge_a_b); the default when either is not a number") },
            { "lt", Loc.S("fn.lt", "is true when the first number is smaller (lt_a_b); the default when either is not a number") },
            { "le", Loc.S("fn.le", "is true when the first number is smaller or equal (le_a_b); the default when either is not a number") },
            { "even", Loc.S("fn.even", "is true when whole number X is even; the default for anything else") },
            { "odd", Loc.S("fn.odd", "is true when whole number X is odd; the default for anything else") },
            { "rank", Loc.S("fn.rank", "gives how many of the other numbers are bigger than the first (rank_value_a_b...; 0 = biggest)") },
            { "small", Loc.S("fn.small", "gives the N-th smallest of the numbers (small_N_a_b...; N below 1 gives the smallest, N past the end the largest)") },
            { "large", Loc.S("fn.large", "gives the N-th largest of the numbers (large_N_a_b...; limited like small)") },
            { "load", Loc.S("fn.load", "gives the saved value of key X (ignores case); the default when it is missing") },
            { "key", Loc.S("fn.key", "same as load: gives the saved value of key X") },
            { "save", Loc.S("fn.save", "saves a value into a key and gives it back (save_key_value; a * in the key sets every existing match)") },
            { "save++", Loc.S("fn.save_plus_plus", "adds 1 to saved key X and gives the new number (a missing key starts at 0)") },
            { "save--", Loc.S("fn.save_minus_minus", "takes 1 from saved key X and gives the new number (a missing key starts at 0)") },
            { "clear", Loc.S("fn.clear", "removes saved key X (a * removes every match) and gives nothing") },
            { "globalkey", Loc.S("fn.globalkey", "gives the value of world key X; the default when the key is not set") },
            { "config", Loc.S("fn.config", "gives the value of a config entry declared in EWP's config yaml (config_Section_Key); empty when unknown, the default is not used (EWP 1.63+)") },
            { "saveconfig", Loc.S("fn.saveconfig", "sets a declared config entry and gives the new value (saveconfig_Section_Key_value) (EWP 1.63+)") },
            { "modconfig", Loc.S("fn.modconfig", "gives another mod's setting (modconfig_GUID_Section_Key; the GUID must match upper/lower case) (EWP 1.63+)") },
            { "savemodconfig", Loc.S("fn.savemodconfig", "changes another mod's setting (savemodconfig_GUID_Section_Key_value); only when \"Allow modifying mod configs\" is on in EWP (EWP 1.63+)") },
            { "string", Loc.S("fn.string", "gives the object's text data X (or the prefab's own Component.field value)") },
            { "float", Loc.S("fn.float", "gives the object's decimal data X") },
            { "int", Loc.S("fn.int", "gives the object's whole-number data X") },
            { "long", Loc.S("fn.long", "gives the object's big-number data X") },
            { "bool", Loc.S("fn.bool", "gives true or false from the object's data X (a number above 0 = true)") },
            { "hash", Loc.S("fn.hash", "turns the object's hash data X into the prefab or location name it points to") },
            { "vec", Loc.S("fn.vec", "gives the object's vector data X as x,z,y") },
            { "quat", Loc.S("fn.quat", "gives the object's rotation data X as y,x,z angles") },
            { "byte", Loc.S("fn.byte", "gives the object's raw data X as Base64 text") },
            { "zdo", Loc.S("fn.zdo", "gives the object id stored in data X") },
            { "amount", Loc.S("fn.amount", "gives how many of item X the container holds (a name, Trophy* or * for all), or amount_x_y = the stack size in slot x,y") },
            { "quality", Loc.S("fn.quality", "gives the quality of the item in container slot x,y (quality_x_y)") },
            { "durability", Loc.S("fn.durability", "gives the durability of the item in container slot x,y (durability_x_y)") },
            { "item", Loc.S("fn.item", "gives the item name in container slot x,y (item_x_y), or with a name, how many the container holds") },
            { "pos", Loc.S("fn.pos", "gives the world position of offset X (x,z,y, or distance,angle like 5,30deg) from the object, turned with the object") },
            { "pdata", Loc.S("fn.pdata", "gives the controlling player's server-synced data X (empty when missing, the default is not used)") },
            { "objectcount", Loc.S("fn.objectcount", "counts the rule's 'objects:' matches by slot number, prefab name, value group or wildcard (objectcount_X) (EWP 1.61+)") },
            { "pokecount", Loc.S("fn.pokecount", "counts this rule's poke targets by slot number, prefab name, value group or wildcard (pokecount_X); the default before any poke has run (EWP 1.64+)") },
            { "time", Loc.S("fn.time", "gives the game time as a date and time in format X (day 0 = 2000-01-01; a one-letter format needs EWP 1.65+)") },
            { "realtime", Loc.S("fn.realtime", "gives the real-world time in format X, with an optional hour offset (realtime_FORMAT_offset)") },
        };

        // Takes no value: <name>.
        public static readonly Dictionary<string, LocStr> Plain = new Dictionary<string, LocStr>
        {
            { "prefab", Loc.S("fn.plain_prefab", "the object's prefab name") },
            { "safeprefab", Loc.S("fn.plain_safeprefab", "the prefab name with every _ turned into -") },
            { "par", Loc.S("fn.plain_par", "the whole parameter, all parts joined with spaces (a default is not used)") },
            { "day", Loc.S("fn.plain_day", "the world day number") },
            { "ticks", Loc.S("fn.plain_ticks", "the game time in ticks (10,000,000 per second)") },
            { "x", Loc.S("fn.plain_x", "the object's x position") },
            { "y", Loc.S("fn.plain_y", "the object's height") },
            { "z", Loc.S("fn.plain_z", "the object's z position") },
            { "snap", Loc.S("fn.plain_snap", "the world-generator ground height at the object's x,z (terrain edits are not counted)") },
            { "time", Loc.S("fn.plain_time", "the game time in seconds since the world started") },
            { "realtime", Loc.S("fn.plain_realtime", "the real-world time as Unix seconds (UTC)") },
            { "pokecount", Loc.S("fn.plain_pokecount", "how many targets this rule's pokes reached so far; only when the trigger's parameter has 0 or 1 parts, otherwise it stays as written (EWP 1.61+; older EWP calls it <amount>)") },
            { "zdo", Loc.S("fn.plain_zdo", "the object's id (user:id)") },
            { "pos", Loc.S("fn.plain_pos", "the object's position as x,z,y") },
            { "i", Loc.S("fn.plain_i", "the object's zone x number (64 m zones)") },
            { "j", Loc.S("fn.plain_j", "the object's zone z number (64 m zones)") },
            { "a", Loc.S("fn.plain_a", "the object's facing (Y rotation) in degrees") },
            { "rad", Loc.S("fn.plain_rad", "the object's facing (Y rotation) in radians") },
            { "deg", Loc.S("fn.plain_deg", "the object's facing (Y rotation) in degrees (same as a)") },
            { "rot", Loc.S("fn.plain_rot", "the object's rotation as y,x,z (Y first)") },
            { "owner", Loc.S("fn.plain_owner", "the owner client's id (a long number)") },
            { "connected", Loc.S("fn.plain_connected", "the id of the object this one is connected to, or 0:0") },
            { "biome", Loc.S("fn.plain_biome", "the biome name at the object") },
            { "altbiome", Loc.S("fn.plain_altbiome", "the alternative biome name(s) at the object (sorted, joined with \", \"), or the plain biome when there is none") },
            { "joints", Loc.S("fn.plain_joints", "the names of every child part of the prefab, joined with \", \"") },
            { "pid", Loc.S("fn.plain_pid", "the platform user id (Steam id) of the client that controls the object; \"Server\" when hosting locally, else empty") },
            { "cid", Loc.S("fn.plain_cid", "the in-game player ID number of the client that controls the object; empty when unknown") },
            { "platform", Loc.S("fn.plain_platform", "the platform of the client that controls the object; \"Server\" when hosting locally") },
            { "pname", Loc.S("fn.plain_pname", "the player name of the client that controls the object") },
            { "pchar", Loc.S("fn.plain_pchar", "the controlling client's character object id (user:id); EWP marks it as old") },
            { "pvisible", Loc.S("fn.plain_pvisible", "True or False (capital letter): whether the controlling player shares their map position") },
            { "objectcount", Loc.S("fn.plain_objectcount", "how many objects the rule's 'objects:' filter matched in total (EWP 1.61+)") },
        };

        // EWP version a function or a plain <name> needs.
        public static readonly Dictionary<string, string> Since = new Dictionary<string, string>
        {
            { "time", "1.50" }, { "realtime", "1.50" },
            { "rad2deg", "1.54" }, { "deg2rad", "1.54" }, { "rad2vec", "1.54" }, { "deg2vec", "1.54" }, { "vec2deg", "1.54" }, { "vec2rad", "1.54" },
            { "angle", "1.54" }, { "distance", "1.54" }, { "dot", "1.54" }, { "cross", "1.54" }, { "normalize", "1.54" }, { "magnitude", "1.54" }, { "sqrmagnitude", "1.54" },
            { "project", "1.54" }, { "reflect", "1.54" }, { "lerp", "1.54" }, { "vecx", "1.54" }, { "vecy", "1.54" }, { "vecz", "1.54" }, { "iter", "1.54" }, { "iter2", "1.54" },
            { "globalkey", "1.57" },
            { "random", "1.58" },
            { "objectcount", "1.61" },
            { "config", "1.63" }, { "saveconfig", "1.63" }, { "modconfig", "1.63" }, { "savemodconfig", "1.63" },
            { "pokecount", "1.64" },
        };

        /// <summary>
        /// Holds the minimum EWP version for the plain &lt;name&gt; forms. It is kept apart from
        /// Since because the two forms of one name can differ: pokecount needs 1.64 with a value
        /// but 1.61 plain, and plain time has no entry here even though time with a value needs
        /// 1.50. Versions are stored as text such as "1.54".
        /// </summary>
        public static readonly Dictionary<string, string> PlainSince = new Dictionary<string, string>
        {
            { "realtime", "1.50" }, { "pvisible", "1.50" }, { "cid", "1.51" },
            { "rad", "1.54" }, { "deg", "1.54" }, { "connected", "1.54" }, { "joints", "1.54" },
            { "altbiome", "1.60" },
            { "pokecount", "1.61" }, { "objectcount", "1.61" },
        };
    }
}
