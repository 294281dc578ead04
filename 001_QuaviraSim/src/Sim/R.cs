/*
 * Holds SimRopeJump's names in one flat class. The underscore-led consts name config, def, record,
 * stat and event fields; the KEY_* consts are short record fields; and the lowercase methods
 * return refusal strings. _EMPTY is the only member that reads the string table.
 */
namespace Quavira.Sim.Sim;

/// <summary>
/// SimRopeJump's config, def, record, stat and event names, and its refusal strings (the methods).
/// _EMPTY is akl.f(): no tech needed, and the success result.
/// </summary>
public static class R
{
    public const string _AGE = "age", _AIR_TIME = "air_time", _ALONG = "along", _ARRIVE = "arrive";
    public const string _BID = "bid", _BY = "by", _BY_TYPE = "by_type", _CLIMB_TIME = "climb_time";
    public const string _COOLDOWN = "cooldown", _COST = "cost", _CUT_DMG = "cut_dmg", _CUT_HOLD = "cut_hold";
    public const string _CUT_R_AIR = "cut_r_air", _CUT_R_ROPE = "cut_r_rope", _CUT_STUN = "cut_stun";
    public const string _DESCEND_AT = "descend_at", _DESCEND_TIME = "descend_time", _EV = "ev";
    public static string _EMPTY => ait.akl.f();
    /// <summary>
    /// The _EV_ prefix appears only in the member names; the text has none, so _EV_ROPE_CUT is just
    /// "rope_cut". _EV itself is the "ev" field.
    /// </summary>
    public const string _EV_HIRE_QUEUE = "hire_queue", _EV_ROPE_CUT = "rope_cut", _EV_ROPE_JUMP = "rope_jump";
    public const string _EV_ROPE_LAND = "rope_land", _EV_ROPE_PULL = "rope_pull";
    public const string _EV_ROPE_STRIKE = "rope_strike", _FINISHED = "finished", _FROM_ALT = "from_alt";
    public const string _FROM_X = "from_x", _FROM_Y = "from_y", _FROM_Z = "from_z", _H = "h";
    public const string _HEAD_AT = "head_at", _HIRES = "hires", _HIT = "hit", _JUMP_CLASS_W = "jump_class_w";
    public const string _JUMP_HI = "jump_hi", _JUMP_LO = "jump_lo", _KU = "ku", _LAND = "land";
    public const string _LAND_AT = "land_at", _LAND_OFF = "land_off", _LAND_X = "land_x", _LAND_Y = "land_y";
    public const string _LOCK_TIME = "lock_time", _N = "n", _PT = "pt", _QUEUE = "queue", _REACH = "reach";
    public const string _REACH_ROOM = "reach_room", _ROPE_QUEUE_CAP = "rope_queue_cap";
    public const string _RQ_WINDOW = "rq_window", _RUN = "run", _SCAN_EVERY = "scan_every", _SLOT = "slot";
    public const string _SLOTS = "slots", _SRC = "src", _STRIKE_R = "strike_r", _T0 = "t0";
    public const string _TAG_LATCH = "tag_latch", _TARGET = "target", _TECH = "tech", _TIME = "time";
    public const string _TOTAL = "total", _UID = "uid", _UNITS_TRAINED = "units_trained", _WALL = "wall";
    /// <summary>
    /// KEY_X and KEY_Y hold "x" and "y", the same text as A.X, A.Y, NT.x and NT.y.
    /// </summary>
    public const string KEY_CL = "cl", KEY_CU = "cu", KEY_DA = "da", KEY_DC = "dc", KEY_X = "x", KEY_Y = "y";
    /// <summary>
    /// Refusals are methods that return literals, so they read as calls such as R._full(). _age and
    /// _full give the same text as R._AGE and E.full.
    /// </summary>
    public static string _age() => "age";
    public static string _broke() => "broke";
    public static string _full() => "full";
    public static string _nokey() => "nokey";
    public static string _noqueue() => "noqueue";
    public static string _tech() => "tech";
    public static string _unbuilt() => "unbuilt";
    public static string _unhired() => "unhired";
}
