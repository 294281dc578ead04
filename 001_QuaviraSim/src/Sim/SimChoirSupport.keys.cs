namespace Quavira.Sim.Godot;

/// <summary>
/// SimChoirSupport's def, config, hit and event names. It sits in the namespace SimChoirSupport
/// imports, since a type A in Quavira.Sim.Sim would hide the A aliases and the using-static A()
/// of the other sim files. AREA is the radius of a fire zone.
/// </summary>
public static class A
{
    public const string ANY_SIDE = "any_side", AREA = "radius", ARMOR = "armor", BANNER = "banner";
    public const string BUILDING = "building", BUILDING_COUNT = "building_count", BURST = "burst";
    public const string CD_0 = "cd_0", CD_1 = "cd_1", COOLDOWN = "cooldown", DAMAGE = "damage";
    public const string DEADZONE = "deadzone", DEBUFFED = "debuffed", DOUSED = "doused", DURATION = "duration";
    public const string ELEMENT = "element", FALLOFF = "falloff", FIRE = "fire", FIRE_RING = "fire_ring";
    public const string FREEZE = "freeze", FRONTLINE = "frontline", FUSE = "fuse", HEART_BELOW = "heart_below";
    public const string HEAT = "heat", HITS = "hits", HORN = "horn", HP = "hp", ICE = "ice", IDS = "ids";
    public const string KNOCK = "knock", MAX = "max", MINERS = "miners", MORTAR = "mortar", NEXUS = "nexus";
    public const string NONE = "none", O = "o", POS = "pos", RADIUS = "radius", RANGE = "range", RATE = "rate";
    public const string RESYNC = "resync", SHIELD_TIME = "shield_time", SLOW = "slow", SLOW_MULT = "slow_mult";
    public const string SLOW_SPEED = "slow_speed", SLOW_TIME = "slow_time", SPARED = "spared", SPEED = "speed";
    public const string SPLASH = "splash", T = "t", THAWED = "thawed", UNTIL = "until", WARD = "ward";
    public const string WEAVE = "weave", X = "x", Y = "y";
}
