namespace Quavira.Sim.Sim;

/// <summary>Results of the commands in SimCommands.train_and_cancel.cs; OK is the success result, akl.f().</summary>
public static class UiText
{
    public static class T
    {
        public const string ALREADY_LIVING = "already_living", ALREADY_OWN_ONE = "already_own_one";
        public const string BAD_COMMAND = "bad_command", BAD_JOB = "bad_job", BAD_TARGET = "bad_target";
        public const string CANT_BUILD = "cant_build", CROWN_CHANGING = "crown_changing";
        public const string CROWN_OFF = "crown_off", NEED_HIGHER_TOWER = "need_higher_tower";
        public const string NO_CROWN = "no_crown", NOT_AFFORD = "not_afford";
        public const string NOT_HOME_CASTLE = "not_home_castle", NOTHING_TO_CANCEL = "nothing_to_cancel";
        public static string OK => ait.akl.f();
        public const string QUEUE_FULL = "queue_full", TOO_EARLY = "too_early", W_WAIT = "w_wait";
    }
}

/// <summary>
/// SimComeback's rules sections, site and unit-def keys and values: the def fields a unit takes
/// over when it changes type are the ones SimLair reads. OK (akl.f()) is the success result and the
/// empty carry.
/// </summary>
public static class SimData
{
    public const string CFG_COMEBACK = "comeback", CFG_CRATER = "crater", CFG_LAST_STAND = "last_stand";
    public const string CR_POST = "post", KEY_POS = "pos", DEFAULT_UNIT = "soldier";
    public const string RAID_KEY_TARGET = "target_class", TRG_ALL = "ground", TRG_BUILDINGS = "building";
    public const string U_ATTACK = "attack", U_BONUS = "bonus", U_CLASSES = "classes", U_MAX_HP = "max_hp";
    public const string U_SPEED = "speed", U_VISION = "vision";
    public static string OK => ait.akl.f();
}

/// <summary>Kinds of SimTrade's route and supply messages.</summary>
public static class SimPackets
{
    public static class T
    {
        public const string SIM_ROUTE_FALLBACK = "sim_route_fallback", SIM_ROUTE_KILLED = "sim_route_killed";
        public const string SIM_ROUTE_SET = "sim_route_set", SIM_ROUTE_TRIP = "sim_route_trip";
        public const string SIM_SUPPLY_ARRIVED = "sim_supply_arrived";
        public const string SIM_SUPPLY_INTERCEPTED = "sim_supply_intercepted";
        public const string SIM_SUPPLY_KILLED = "sim_supply_killed", SIM_SUPPLY_SENT = "sim_supply_sent";
        public const string SIM_SUPPLY_TURNED = "sim_supply_turned";
    }
}

/// <summary>
/// SimFormation's rules and node keys. A resource node's world position and cell are the keys
/// SimWorld stores nodes under; the line formation is the command's phalanx.
/// </summary>
public static class Ail
{
    public static string POS => ait.akl.bu();
    public static string CELL => ait.akl.bM();
    public const string FORMATION_LINE = "phalanx", FORMATION_GAP = "formation_gap", FORMATION_COLUMN_GAP = "formation_column_gap";
    public const string LINE_MIN = "line_min";
}

/// <summary>The rules section of the formations.</summary>
public static class Rif
{
    public const string RULE_FORMATION = "formation";
}

/// <summary>Unit classes SimFormation ranks first.</summary>
public static class Cls
{
    public const string Big = "big", Steam = "steam";
}

/// <summary>Unit classes SimKnockback treats as heavy or immune.</summary>
public static class Classes
{
    public const string WARG = "warg", IMMUNE = "immune", GOLEM = "golem", NEKROLORD = "nekrolord", SPIRIT_CORRUPTER = "spirit_corrupter";
}

/// <summary>The def category of units.</summary>
public static class SimEnt
{
    public const string UNIT = "unit";
}

/// <summary>SimPounce's default knockback tier.</summary>
public static class SimConst
{
    public const string KB = "kb";
}

/// <summary>Unit activities SimEarthworks sets: moving, and working as the builders do.</summary>
public static class Anim
{
    public const long RUN = 1L, BUILD = 8L;
}
