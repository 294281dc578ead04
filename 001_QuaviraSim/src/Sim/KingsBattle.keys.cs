/*
 * Sorts the names KingsBattle reads and writes into seven static classes. KC holds config keys,
 * call kinds, lane names and formats; NT holds message types and fields; KT holds result codes; AT
 * holds the dragon's air and lair record fields; FL holds the flight phases; BK holds unit and
 * stat names; and KG holds the key separator. Nearly all members are const strings. KC.K_SIZE,
 * KC.K_KEEP_BUILDING, BK.damage and the first four members of AT are properties that call ait.akl
 * on each read, and FL copies SimAir.Phase numbers. Two KC members are printf-style patterns and
 * one is a prefix, which turn numbers and ids into keys.
 */
namespace Quavira.Sim.Sim;

/// <summary>KingsBattle's config keys, call kinds, lane names and formats.</summary>
public static class KC
{
    // The building def's size and the rules key naming the keep, as the map reads them.
    public static string K_SIZE => ait.akl.by();
    public static string K_KEEP_BUILDING => ait.akl.CG();
    // by_pilots reads the table under a key plus K_BY_PILOTS, so the *_BY_PILOTS names hold the
    // base key of their table.
    public const string CALL_CAPTAIN = "captain", CALL_GATE = "gate", CALL_KINDS = "kinds", CALL_PUSH = "push";
    public const string FAIL_BREACH = "breach", K_A_PRODUCTION = "a_production";
    public const string K_AA_LOITER_MULT = "aa_loiter_mult", K_AA_LOITER_R = "aa_loiter_r";
    public const string K_AA_LOW_ALT = "aa_low_alt", K_AA_LOW_MULT = "aa_low_mult", K_AA_WINDOW = "aa_window";
    /// <summary>
    /// K_ACC_KEY is a printf-style pattern: two integers and a string joined by colons, the same
    /// character as KG.S. For example, 3, 1 and "gate" give "3:1:gate". It has no {0} holes, so
    /// .NET string.Format would return it unchanged; filling it needs a formatter that understands
    /// %d and %s.
    /// </summary>
    public const string K_ACC_KEY = "%d:%d:%s", K_ANTI_AIR = "anti_air", K_AWAKEN_HP = "awaken_hp";
    /// <summary>
    /// K_B_MULT_BY_PILOTS is only the base of its table. Appending K_BY_PILOTS makes the key that
    /// is read: "b_mult" + "_by_pilots" = "b_mult_by_pilots". K_B_MULT_EA, by contrast, is a
    /// complete key in its own right.
    /// </summary>
    public const string K_B_MULT_BY_PILOTS = "b_mult", K_B_MULT_EA = "b_mult_ea", K_BOSS = "boss";
    public const string K_BOSS_GUARDS = "boss_guards", K_BOSS_HP = "boss_hp", K_BREACH_FRAC = "breach_frac";
    /// <summary>
    /// K_BY_PILOTS begins with an underscore so the joined key keeps a separator. Without it, the
    /// b_mult example would read "b_multby_pilots".
    /// </summary>
    public const string K_BREATH_COST = "breath_cost", K_BY_HP = "by_hp", K_BY_PILOTS = "_by_pilots";
    /// <summary>
    /// With the suffix this becomes "call_boost_mult_by_pilots". K_CALL_BOOST_MULT_PLAYER on the
    /// next line is a separate full name, not a base, and its text does not end in _by_pilots.
    /// </summary>
    public const string K_CALL_BOOST_MULT_BY_PILOTS = "call_boost_mult";
    public const string K_CALL_BOOST_MULT_PLAYER = "call_boost_mult_player", K_CALL_CHECK = "call_check";
    /// <summary>
    /// Same pattern: "call_dmg_mult" plus the suffix gives "call_dmg_mult_by_pilots", which stays
    /// apart from "call_dmg_mult_player".
    /// </summary>
    public const string K_CALL_DMG_MULT_BY_PILOTS = "call_dmg_mult";
    public const string K_CALL_DMG_MULT_PLAYER = "call_dmg_mult_player", K_CALL_EVERY = "call_every";
    public const string K_CALL_FIRST = "call_first", K_CALL_LANE = "call_lane", K_CALL_TIME = "call_time";
    public const string K_CALLS = "calls", K_CALLS_MAX = "calls_max", K_CASTLE = "castle";
    /// <summary>
    /// K_CASTLE_A and K_CASTLE_B end in _a and _b, the same side suffixes used by NT's keep_a,
    /// king_b and lost_a.
    /// </summary>
    public const string K_CASTLE_A = "castle_a", K_CASTLE_B = "castle_b", K_CASTLES = "castles";
    public const string K_CELL = "cell", K_CHAIN = "chain", K_CHAIN_TOWER = "chain_tower";
    public const string K_CLIENT_STATE = "client_state", K_COOLDOWN = "cooldown", K_CORNER = "corner";
    /// <summary>
    /// K_CORNER_DEFAULT holds the same text as K_CORNER. Likewise, K_DRAGON_DEFAULT,
    /// K_GATE_DEFAULT, K_KING_DEFAULT and K_WALL_DEFAULT match K_DRAGON, K_GATE, K_KING and K_WALL.
    /// Each pair is two constants, so changing a key leaves its *_DEFAULT where it was.
    /// </summary>
    public const string K_CORNER_DEFAULT = "corner", K_COUNT = "count", K_DEFENDERS = "defenders";
    public const string K_DMG_MULT = "dmg_mult", K_DRAGON = "dragon", K_DRAGON_DEFAULT = "dragon";
    public const string K_ENABLED = "enabled", K_ENGAGE_R = "engage_r", K_FAIL_MORALE = "fail_morale";
    public const string K_FAIL_MORALE_EA = "fail_morale_ea", K_FAIL_SECS = "fail_secs", K_FINALE = "finale";
    public const string K_FINALE_AT = "finale_at", K_FINALE_DURATION = "finale_duration";
    public const string K_FINALE_WARN_SEC = "finale_warn_sec", K_FLOOR = "floor";
    public const string K_FRONT_QUANTILE = "front_quantile", K_FRONT_SAMPLE = "front_sample";
    public const string K_FRONT_SMOOTH = "front_smooth", K_FRONT_TOLERANCE = "front_tolerance";
    public const string K_GATE = "gate", K_GATE_DAMAGE = "gate_damage", K_GATE_DEFAULT = "gate";
    public const string K_GATE_FLANK = "gate_flank", K_GUARD_R = "guard_r", K_GUARD_TAKEN = "guard_taken";
    public const string K_GUARDS = "guards", K_HALF_SIZE = "half_size", K_HELP_R = "help_r", K_HERO = "hero";
    /// <summary>
    /// K_HERO_DEFS is the plural "heroes" while K_HERO is "hero", so the two name different fields.
    /// </summary>
    public const string K_HERO_DEFS = "heroes", K_HERO_ID = "hero_id", K_HERO_KING_MULT = "hero_king_mult";
    public const string K_HERO_RAMP_MIN = "hero_ramp_min", K_HERO_TAKEN = "hero_taken";
    public const string K_HISTORY_EVERY = "history_every", K_HOUSE = "house", K_HP_MULT = "hp_mult";
    public const string K_INNER = "inner", K_KEEP = "keep", K_KEEP_HP = "keep_hp", K_KEY = "key";
    public const string K_KING = "king", K_KING_ADVANCE_R = "king_advance_r";
    public const string K_KING_ATTACK_MIN = "king_attack_min", K_KING_ATTACK_MIN_EA = "king_attack_min_ea";
    public const string K_KING_BUFF = "king_buff", K_KING_DEFAULT = "king", K_LANES = "lanes";
    public const string K_LEVEL_STEP = "level_step", K_LOSS_SCALE = "loss_scale", K_LOSSES = "losses";
    public const string K_LOW_FRONT = "low_front", K_MAP_CASTLES = "map_castles", K_MAX_PILOTS = "max_pilots";
    public const string K_MODE = "mode", K_MORALE = "morale", K_MORALE_MAX = "morale_max";
    public const string K_MORALE_MIN = "morale_min", K_MORALE_SECS = "morale_secs";
    public const string K_MORALE_WIN = "morale_win", K_MULT = "mult", K_NAME = "name", K_NEST_R = "nest_r";
    public const string K_OFFSET = "offset", K_OTHER = "other", K_PILOT_KIND = "pilot_kind";
    public const string K_PLAYER_ID = "player_id", K_POINTS = "points", K_PREBUILT = "prebuilt";
    public const string K_PROGRESS = "progress", K_PROGRESSION = "progression", K_RADIUS = "radius";
    public const string K_RALLY_COOLDOWN = "rally_cooldown", K_RALLY_OFFSET = "rally_offset", K_RAM = "ram";
    public const string K_RAM_CALL_R = "ram_call_r", K_RATION_R = "ration_r", K_REINFORCE = "reinforce";
    public const string K_RESPAWN = "respawn", K_REST_FLIGHT = "rest_flight", K_REST_ROOST = "rest_roost";
    public const string K_RETRY_SEC = "retry_sec", K_REVIVE_HP = "revive_hp", K_ROOST = "roost";
    public const string K_ROOST_HEAL = "roost_heal", K_ROTATION = "rotation", K_SIDE = "side";
    public const string K_SIEGE_GOAL_D = "siege_goal_d", K_SIEGE_LEAD = "siege_lead", K_SLOT = "slot";
    public const string K_SPAWNS = "spawns", K_STAGE_FROM = "stage_from", K_STAGES = "stages";
    public const string K_STAMINA = "stamina", K_STATE_EVERY = "state_every", K_STONE = "stone";
    public const string K_STRUCT_HP = "struct_hp", K_SWOOP_COST = "swoop_cost", K_TEAM = "team";
    public const string K_TIME_LIMIT_MIN = "time_limit_min", K_TOTAL_UNIT_MAX = "total_unit_max";
    public const string K_TOWER = "tower", K_TOWER_CALL_R = "tower_call_r", K_UNIT = "unit", K_UNITS = "units";
    public const string K_WALL = "wall", K_WALL_DEFAULT = "wall", K_WALLS_LOST = "walls_lost";
    public const string K_WAVE_EVERY = "wave_every", K_WAVE_FIRST = "wave_first", K_WEIGHTS = "weights";
    /// <summary>
    /// LANE_KEY_FMT is printf-style like K_ACC_KEY, so lane 2 gives "lane_2". KING_ID_PREFIX is a
    /// prefix: followed by "a", it reads "king_a".
    /// </summary>
    public const string KING_ID_PREFIX = "king_", LANE_KEY_FMT = "lane_%d", LANE_LEFT = "left";
    public const string LANE_MID = "mid", LANE_RIGHT = "right";
}

/// <summary>KingsBattle's message types (KB_*) and message fields.</summary>
public static class NT
{
    /// <summary>
    /// Side pairs end in _a and _b: alive_a/alive_b, keep_a/keep_b, king_a/king_b, lost_a/lost_b,
    /// spawned_a/spawned_b and strength_a/strength_b.
    /// </summary>
    public const string alive_a = "alive_a", alive_b = "alive_b", answered = "answered", at = "at";
    public const string boss_hp = "boss_hp", boss_killed = "boss_killed", breaths = "breaths", calls = "calls";
    public const string calls_answered = "calls_answered", calls_failed = "calls_failed";
    /// <summary>
    /// class_ has a trailing underscore because class is a C# keyword; its text is plain "class".
    /// </summary>
    public const string calls_held = "calls_held", calls_total = "calls_total", class_ = "class";
    public const string deaths = "deaths", defenses = "defenses", dropped = "dropped", finale = "finale";
    public const string finale_state = "finale_state", from_x = "from_x", from_y = "from_y", front = "front";
    public const string front_pos = "front_pos", hero = "hero", history = "history", house = "house";
    public const string id = "id", KB_CALL = "kb_call", KB_CALL_END = "kb_call_end", KB_DEAD = "kb_dead";
    public const string KB_DOWN = "kb_down", KB_DRAGON = "kb_dragon", KB_FINALE = "kb_finale";
    public const string KB_FINALE_WARN = "kb_finale_warn", KB_HERO = "kb_hero", KB_HERO_DOWN = "kb_hero_down";
    public const string KB_KING = "kb_king", KB_MORALE = "kb_morale", KB_RALLY = "kb_rally";
    public const string KB_STAMINA = "kb_stamina", KB_STATE = "kb_state", KB_WAVE = "kb_wave";
    public const string keep_a = "keep_a", keep_a_hp = "keep_a_hp", keep_b = "keep_b", keep_b_hp = "keep_b_hp";
    public const string kills = "kills", kind = "kind", king_a = "king_a", king_a_hp = "king_a_hp";
    public const string king_b = "king_b", king_b_hp = "king_b_hp", king_b_pos = "king_b_pos";
    public const string kings_out = "kings_out", lane = "lane", lane_keys = "lane_keys", lanes = "lanes";
    public const string level = "level", lost_a = "lost_a", lost_b = "lost_b", max = "max", morale = "morale";
    public const string n = "n", name = "name", next_wave = "next_wave", on = "on", outcome = "outcome";
    public const string over = "over", peak_units = "peak_units", phase = "phase", pilot_kind = "pilot_kind";
    public const string pilots = "pilots", rallies = "rallies", rally = "rally", ready = "ready";
    public const string reason = "reason", roost = "roost", secs = "secs", side = "side", slot = "slot";
    public const string spawned_a = "spawned_a", spawned_b = "spawned_b", stamina = "stamina";
    public const string strength = "strength", strength_a = "strength_a", strength_b = "strength_b";
    public const string sweeps = "sweeps", target = "target", until = "until", value = "value";
    public const string winner = "winner", x = "x", y = "y";
}

/// <summary>KingsBattle's result and finish reasons, default names and the default boss.</summary>
public static class KT
{
    /// <summary>
    /// The members fall into ERR_*, KO_* and RALLY_* groups by prefix, plus DUST and the two
    /// KING_*_NAME entries. Every value is the lowercase form of its member name.
    /// </summary>
    public const string DUST = "dust", ERR_LANE = "err_lane", ERR_NO_KEEP = "err_no_keep";
    public const string ERR_NO_KEEPS = "err_no_keeps", ERR_UNIT = "err_unit", KING_A_NAME = "king_a_name";
    public const string KING_B_NAME = "king_b_name", KO_FINALE_KING = "ko_finale_king";
    public const string KO_FINALE_LOST = "ko_finale_lost", KO_FINALE_TIME = "ko_finale_time";
    public const string KO_KEEP = "ko_keep", KO_KEEP_LOST = "ko_keep_lost", KO_KING = "ko_king";
    public const string KO_KING_LOST = "ko_king_lost", KO_T_FRONT = "ko_t_front", KO_T_SURV = "ko_t_surv";
    /// <summary>
    /// KT.RALLY_COOLDOWN has the same text as KC.K_RALLY_COOLDOWN, "rally_cooldown"; one is a
    /// result code and the other a config key.
    /// </summary>
    public const string RALLY_COOLDOWN = "rally_cooldown", RALLY_GARRISONED = "rally_garrisoned";
    public const string RALLY_NO_TARGET = "rally_no_target", RALLY_NOT_HERO = "rally_not_hero";
}

/// <summary>Fields of a dragon's air record and lair record, under the keys SimAir and the lair use.</summary>
public static class AT
{
    /// <summary>
    /// These are properties, not consts: each read calls ait.akl, so unlike the const SW_CLOSE
    /// below, these keys cannot be case labels.
    /// </summary>
    public static string next_pass => ait.akl.hH();
    public static string next_sweep => ait.akl.Hi();
    public static string swoop => ait.akl.HJ();
    public static string food => ait.akl.VZ();
    // The swoop value of a close sweep.
    public const long SW_CLOSE = 2L;
}

/// <summary>Flight phases KingsBattle charges stamina for.</summary>
public static class FL
{
    /// <summary>
    /// Both copy SimAir.Phase constants at compile time. A stoop is charged as WINDUP and a pass as
    /// BREATH, so the two numbers follow SimAir whenever it is rebuilt.
    /// </summary>
    public const long PH_STOOP = SimAir.Phase.WINDUP, PH_PASS = SimAir.Phase.BREATH;
}

/// <summary>KingsBattle's unit, class, attack and stat names.</summary>
public static class BK
{
    /// <summary>
    /// Plain const names; the damage key below them instead calls ait.akl on each read.
    /// </summary>
    public const string archer = "archer", climb = "climb", damage_dealt = "damage_dealt", defense = "defense";
    // The attack's damage, under the key the world's damage and the other modes' boosts read.
    public static string damage => ait.akl.be();
}

/// <summary>Separator of KingsBattle's side and lane keys.</summary>
public static class KG
{
    /// <summary>
    /// The same colon that K_ACC_KEY places between its fields.
    /// </summary>
    public const string S = ":";
}
