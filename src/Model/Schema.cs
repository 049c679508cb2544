/*
 * Declares two enums: the kinds a field takes and the object kinds.
 */
namespace UIScriptingForEWP.Model
{
    internal enum FieldKind { Text, Number, Bool, Prefab, Lines, Biomes, DataRef, Choice }

    internal enum ObjKind { Any, Unknown, Other, Creature, Player, Building, Pickable, TreeRock }
}
