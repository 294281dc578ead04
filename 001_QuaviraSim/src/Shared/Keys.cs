namespace Quavira.Sim.Shared;

/// Field names of the balance data, the match setup and the decoded snapshot, and the separators
/// of a resource signature.
public static class Keys
{
    // Snapshot fields a client reads; ENTITIES, FX and STATE also name the delta codec's result
    // (snap_keys), so a decoded frame is read under the names it was written with.
    public const string T = "tick", RES = "res", POP = "pop", POP_CAP = "pop_cap", AGE = "age", FLAGS = "flags",
        SITES = "sites", REMOVED_CELLS = "removed_cells", REMOVED = "removed", ENTITIES = "dyn_state", FX = "baseline",
        IDS = "ids", TYPES = "types", OWNERS = "owners", POSITIONS = "pos", FACING = "facing",
        HP_FRAC = "hp", STATE = "state", CEF = "extra";
    public const string ERROR = snap_keys.error, OVERRUN = snap_keys.snap_base_missing,
        ROWS = snap_keys.sn_rows, ROW_COUNT = snap_keys.sn_n;

    // Entity and def fields.
    public const string OWNER = "owner", IS_BUILDING = "is_building", RESOURCES = "resources", CARRY_CAP = "carry_cap",
        CARRY_TYPE = "carry_type", FOOD = "food", MEAT = "meat", FISH = "fish", BERRY = "berry", HONEY = "honey",
        PROFILE = "profile", SOLDIER = "soldier";

    // Resource setup. The fields MapData, the sim and StartResources read through the string table
    // are named by the same table here, so a value is read under the name it was written with.
    public static readonly string COUNT = ait.akl.Ci(), AMOUNT = ait.akl.CJ(), DENSITY = ait.akl.Cj(),
        RESOURCE = ait.akl.Ek(), IS_NEUTRAL = ait.akl.EM();
    public const string NIL = "", MAPRES = "map_resources", AMOUNT_SEP = "x", ENTRY_SEP = ",",
        NEAR_EMPTY = "near_empty", POOR = "poor", RICH = "rich", EXTREME = "extreme";
}

/// Fields of the delta codec's state wrapper and result, and its error codes.
public static class snap_keys
{
    public const string sn_tick = "tick", sn_rows = "rows", sn_n = "n", sn_index = "index",
        rows = Keys.STATE, end = "end", baseline = "baseline", error = "error",
        snap_base_missing = "snap_base_missing", snap_root_malformed = "snap_root_malformed";
}
