namespace Quavira.Sim.Sim;

/// <summary>
/// Names SimCommands._dispatch and SimState use: the player command kinds (case labels, so
/// const), the command fields, the result codes and the per-player achievement keys.
/// </summary>
public static class E
{
    // Command kinds: the wire names of SimCommands.TYPES (cheat has none), matched against the
    // command's kind field.
    public const string move = "move", patrol = "patrol", attack = "attack_move", gather = "thorp_job", stop = "stop";
    public const string stance = "set_orders", build = "build", wall = "wall_line_goal", train = "recruit", cancel = "cancel";
    public const string age_up = "advance_age", crown = "crown", surrender = "retreat", trade = "payload";
    public const string set_trade = "cancel_recruit", king_rally = "regroup", summon = "let_walk", answer = "payload_answer";
    public const string cheat = "cheat", forfeit = "lobby", detonate = "kill", set_value = "rally";
    public const string prio = "repair", barter = "sell", use_ability = "refocus", staff = "edict";
    public const string hero_ability = "relic", rider = "slam", revive = "retrain", hero_command = "deep_action";
    public const string levy = "sortie", give_wall = "convert_order", dismiss = "disband_unit", favor = "relic_verb", hire = "company_action";
    public const string choose_oath = "oath", alliance = "diplo", accept_proposal = "revert_faction";
    public const string garrison = "garrison", ungarrison = "ungarrison", research = "study", upgrade = "transform";
    public const string build_wall_gate = "convert", build_wall_tower = "converter";
    public const string build_wall_face = "wall_face", build_keep_tier = "build_at", hold = "hold";
    public const string convoy = "cart_mode", loot = "auto_raid", flank = "set_beacon", load_catapult = "siege";
    public const string hold_gate = "toggle_gate", fire = "triggers", chain = "auto_repair", feed = "disengage", kite = "follow";
    public const string fire_line = "aim", sweep = "position", steer = "escort", land = "lift", deposit = "march";
    public const string bell = "ping", shelter = "burrow", shield_wall = "line_face", tip = "repair_watch";
    public const string clear_snow = "bridge_order", pour_pitch = "disguise", deploy = "deploy";

    // Command fields. The kind, unit ids, coordinates, building, target and facing are the keys
    // SimCommands.canonicalize writes and SimCommands.apply reads; a queued entry carries its
    // kind, point and building under the keys SimUnitAI._start_queued reads.
    public static string t => ait.akl.Ia();
    public static string ids => ait.akl.kj();
    public static string x => ait.akl.bx();
    public static string z => ait.akl.gn();
    public static string b => ait.akl.db();
    public static string tgt => ait.akl.mT();
    public static string kind => ait.akl.Fd();
    public static string pos => ait.akl.NO();
    public static string face => ait.akl.dc();
    public const string m = "m", on = "on", at = "at", pid = "pid", n = "n", src = "src", dst = "dst", flag = "flag";
    public const string slot = "slot", sell = "sell", @out = "out", dir = "dir", shape = "shape";
    // Mode values compared with the m field.
    public const string guard = "guard", light = "light", pack_up = "pack_up";

    // Results: success is akl.f(), the code SimCommands.apply compares with; none is also the empty
    // value of carry_res and research_tech.
    public static string ok => ait.akl.f();
    public static string none => ait.akl.f();
    public const string unknown = "unknown", bad = "bad", full = "full", full_hp = "full_hp";
    public const string no_unit = "no_unit", no_worker = "no_worker", no_target = "no_target";
    public const string no_infantry = "no_infantry", not_shelter = "not_shelter", quit = "quit";

    // Def, node and shelter keys: the node's resource type and the shelter's allowed classes are
    // the keys SimWorld and SimShelter read.
    public static string res => ait.akl.Et();
    public static string st => ait.akl.Bc();
    public const string explodes = "explodes", SPECIAL = "special", BOSS_ALLY = "boss_ally", MULTI = "multi";
    // The player's def sections, as GameData.build_player_defs names them, and the gold resource.
    public const string UNIT_DEFS = "units", BUILD_DEFS = "buildings", RES_GOLD = "gold";
    // Achievement counters.
    public const string DRONE_KILLED = "drone_killed", HERO_KILLED = "hero_killed", BOSS_KILLED = "boss_killed";
    public const string ELITE_RANK = "elite_rank", ELITES_MADE = "elites_made", WALLS_BUILT = "walls_built";
    public const string EIDS_LOST = "eids_lost", HOARD_FROM = "hoard_from";
}
