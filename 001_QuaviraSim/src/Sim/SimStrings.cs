namespace Quavira.Sim.Sim;

/// <summary>SimOrderDefense's names: keys of the shield-wall stats it reads and its phase event.</summary>
public static class SimStrings
{
    public const string SW = "sw", PITCH = "pitch", REAR_FRAC = "rear_frac", PHASE_ORDER_DEFENSE = "order_defense";

    /// <summary>
    /// Config, threat and event keys of the order defense. A stretch's slot, row, first and last
    /// column and side are the keys the map writes its sectors with.
    /// </summary>
    public static class KD
    {
        public static string row => ait.akl.bP();
        public static string grid_row => ait.akl.bJ();
        public static string c0 => ait.akl.bk();
        public static string c1 => ait.akl.bL();
        public static string sign => ait.akl.bl();
        public const string adjacency_radius = "adjacency_radius", bins = "bins", bow = "bow", bp = "bp";
        public const string bx = "bx", chorus = "chorus", chorus_radius = "chorus_radius", cx = "cx";
        public const string enabled = "enabled", gap = "gap", heavy = "heavy", heavy_radius = "heavy_radius";
        public const string hold_back = "hold_back", kind = "kind", leash = "leash";
        public const string local_radius = "local_radius", lock_radius = "lock_radius";
        public const string max_at_gap = "max_at_gap", max_walls = "max_walls", merge_radius = "merge_radius";
        public const string msg_cd = "msg_cd", order_defense = "order_defense", outpost = "outpost";
        public const string outpost_max = "outpost_max", pitch = "pitch", reach = "reach", siege = "siege";
        public const string thin_line = "thin_line", ticks = "ticks", wall = "wall";
        public const string wounded_floor = "wounded_floor", wounded_heal = "wounded_heal";
    }
}
