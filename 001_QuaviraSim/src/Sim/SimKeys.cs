/*
 * Holds the string constants the wall walk looks up, so each rule key, stat, event and refusal
 * name is spelled in one place. Being const fields, their values are fixed at compile time and
 * copied into every caller that uses them.
 */
namespace Quavira.Sim.Sim;

/// <summary>
/// SimWallWalk's names, imported with using static: rules and def keys of the wall walk, the
/// classes it checks, its stat and event names and its refusal strings.
/// </summary>
public static class SimKeys
{
    /// <summary>
    /// Renaming a constant leaves lookups unchanged, while changing its text changes which data key
    /// is read.
    /// </summary>
    public const string BUILDING_EID = "eid", CLASS_LIGHT = "light", ECFG_BUILDING = "building";
    public const string ECFG_COUNT = "count", ECFG_KIND = "kind", ECFG_OWNER = "owner", ECFG_X = "x";
    public const string ECFG_Y = "y", FALL_FRAC = "fall_frac", KEY_WALK = "walk", K_EVERY = "every";
    public const string K_HEIGHT = "height", K_HP_FRAC = "hp_frac", K_INSET = "inset", K_LOOKOUT = "lookout";
    public const string K_LOOKOUT_PLACES = "lookout_places", K_PHASE = "phase", K_PLACES = "places";
    public const string K_ROW_OFFSETS = "row_offsets", K_SAG = "sag", K_SLOT_SPACING = "slot_spacing";
    public const string K_SPACING = "spacing", K_TOWER_ACCESS = "tower_access";
    public const string K_TOWER_ACCESS_EVERY = "tower_access_every";
    public const string K_TOWER_ACCESS_PHASE = "tower_access_phase", K_TOWER_PLACE = "tower_place";
    public const string K_WALL_BACK_HOPS = "wall_back_hops", K_WALL_CLIMB_SPEED = "wall_climb_speed";
    public const string K_WALL_WALK_CLASSES = "wall_walk_classes", K_WALL_WALK_HP_MULT = "wall_walk_hp_mult";
    /// <summary>
    /// STARTING_CLASSES holds "classes", so code that uses it reads the key "classes", not one
    /// spelled like the constant.
    /// </summary>
    public const string MIN = "min", STARTING_CLASSES = "classes", STAT_TUMBLED = "tumbled";
    /// <summary>
    /// STAT_WALL_TUMBLED and STAT_TUMBLED are two separate stat names.
    /// </summary>
    public const string STAT_WALL_TUMBLED = "wall_tumbled";
    public const string STR_NO_ACCESS_CONSTRUCTION = "no_access_construction";
    public const string STR_NO_ACCESS_DESTROYED = "no_access_destroyed", WALL = "wall";
    public const string WALL_TUMBLE = "wall_tumble", _ORDER = "_order";
}
