namespace Quavira.Sim.Sim;

/// <summary>
/// Names SimCommands._dispatch and SimState use: the player command kinds (case labels, so
/// const), the command fields, the result codes and the per-player achievement keys.
/// </summary>
public static class E
{
    // Command kinds, matched against the command's kind field.
    public const string move = "move", patrol = "patrol", attack = "attack", gather = "gather", stop = "stop";
    public const string stance = "stance", build = "build", wall = "wall", train = "train", cancel = "cancel";
    public const string age_up = "age_up", crown = "crown", surrender = "surrender", trade = "trade";
    public const string set_trade = "set_trade", king_rally = "king_rally", summon = "summon", answer = "answer";
    public const string cheat = "cheat", forfeit = "forfeit", detonate = "detonate", set_value = "set_value";
    public const string prio = "prio", barter = "barter", use_ability = "use_ability", staff = "staff";
    public const string hero_ability = "hero_ability", rider = "rider", revive = "revive", hero_command = "hero_command";
    public const string levy = "levy", give_wall = "give_wall", dismiss = "dismiss", favor = "favor", hire = "hire";
    public const string choose_oath = "choose_oath", alliance = "alliance", accept_proposal = "accept_proposal";
    public const string garrison = "garrison", ungarrison = "ungarrison", research = "research", upgrade = "upgrade";
    public const string build_wall_gate = "build_wall_gate", build_wall_tower = "build_wall_tower";
    public const string build_wall_face = "build_wall_face", build_keep_tier = "build_keep_tier", hold = "hold";
    public const string convoy = "convoy", loot = "loot", flank = "flank", load_catapult = "load_catapult";
    public const string hold_gate = "hold_gate", fire = "fire", chain = "chain", feed = "feed", kite = "kite";
    public const string fire_line = "fire_line", sweep = "sweep", steer = "steer", land = "land", deposit = "deposit";
    public const string bell = "bell", shelter = "shelter", shield_wall = "shield_wall", tip = "tip";
    public const string clear_snow = "clear_snow", pour_pitch = "pour_pitch", deploy = "deploy";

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
