namespace Quavira.Sim.Sim;

/// <summary>
/// SimShieldLine's config, stat and event names. A formation hint is the player's command, so
/// its position, facing and front width are the fields the command carries them under.
/// </summary>
internal static class KEYS
{
    public static string SL_owner => ait.akl.bx();
    public static string SL_pos_y => ait.akl.gn();
    public static string SL_facing => ait.akl.dc();
    public static string SL_front_space => ait.akl.cx();
    public const string cover_range = "cover_range", cover_width = "cover_width", damage = "damage";
    public const string pos_x = "pos_x", pos_y = "pos_y", projectile = "projectile", SL_allyMult = "ally_mult";
    public const string SL_back_rank = "back_rank", SL_bounce = "bounce", SL_breakMass = "break_mass";
    public const string SL_class_bounce = "class_bounce", SL_cluster = "cluster", SL_cover = "cover";
    public const string SL_cover_hit_mult = "cover_hit_mult", SL_ev_bounced = "ev_bounced";
    public const string SL_ev_contact = "ev_contact", SL_ev_kind = "ev_kind", SL_ev_shoved = "ev_shoved";
    public const string SL_ev_unit = "ev_unit", SL_event_sec = "event_sec";
    public const string SL_kick = "kick", SL_line = "line", SL_link = "link", SL_max_front = "max_front";
    public const string SL_min_speed = "min_speed", SL_overlayEvery = "overlay_every", SL_pad = "pad";
    public const string SL_pathCost = "path_cost", SL_search_r = "search_r", SL_shove_mult = "shove_mult";
    public const string SL_shove_s = "shove_s", SL_slow_mult = "slow_mult", SL_slow_s = "slow_s";
    public const string SL_space = "space", SL_stat_bounced = "stat_bounced", SL_stat_contact = "stat_contact";
    public const string SL_stat_shoved = "stat_shoved", SL_stone_closed_mult = "stone_closed_mult";
    public const string SL_stone_front_mult = "stone_front_mult";
}

/// <summary>Unit activity SimShieldLine checks.</summary>
public static class ACTIVITY
{
    // Fighting in place: the activity SimUnitAI sets while a target is in range.
    public const long DONE = 2L;
}
