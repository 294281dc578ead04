namespace Quavira.Sim.Sim;

/// <summary>
/// Names of the world events SimCamps and SimCaravans run: config, record, stat and event keys.
/// The map's camp seeds and caravan routes come with an id, kind and cell, and with route points
/// and stops, under the keys the map writes them with.
/// </summary>
public static class Str
{
    public static string camp_id => ait.akl.bQ();
    public static string kind => ait.akl.bq();
    public static string manned => ait.akl.bM();
    public static string keys => ait.akl.aC();
    public static string bounty => ait.akl.bz();
    public const string aggro_range = "aggro_range", air_evasion = "air_evasion", alerted = "alerted";
    public const string arrive_radius = "arrive_radius", bounty_gold = "bounty_gold", by_player = "by_player";
    public const string by_team = "by_team", camp_kinds = "camp_kinds", camp_scan_period = "camp_scan_period";
    public const string camps_cleared = "camps_cleared", caravan_gold = "caravan_gold";
    public const string caravan_unit_key = "caravan_unit_key", caravans_raided = "caravans_raided";
    public const string carry = "carry", departure_interval_s = "departure_interval_s";
    public const string destination_keys = "destination_keys", dropped = "dropped", dwell_s = "dwell_s";
    public const string escort_gold = "escort_gold", escort_min_units = "escort_min_units";
    public const string escort_radius = "escort_radius", first_departure_s = "first_departure_s";
    public const string gold = "gold", guard_regen = "guard_regen", i = "i", id = "id", k = "k";
    public const string kill_prestige_penalty = "kill_prestige_penalty", killed_by = "killed_by";
    public const string kind_def = "kind_def", leash_radius = "leash_radius", loot = "loot";
    public const string loot_keep_frac = "loot_keep_frac", max_active = "max_active", moved = "moved";
    public const string moved_tick = "moved_tick", net = "net", pos = "pos", prestige = "prestige";
    public const string respawn_s = "respawn_s", respawn_tick = "respawn_tick", route = "route";
    public const string route_key = "route_key", site = "site", stuck_s = "stuck_s", team = "team";
    public const string teams = "teams", timer = "timer", type = "type", units = "units", x = "x", y = "y";
}

/// <summary>The caravans' default unit.</summary>
public static class Const
{
    public const string UNIT_PACK_ANIMAL = "pack_animal";
}
