namespace Quavira.Sim.Sim;

/// <summary>The keys and values of the hero steer in SimHeroes.steer.cs.</summary>
public partial class SimHeroes
{
    // The steer state SteerCore writes: heading, the two move axes and the ready tick.
    public static string hs_ok => ait.akl.hy();
    public static string hs_im => ait.akl.im();
    public static string hs_ij => ait.akl.ij();
    public static string hs_up => ait.akl.ic();
    // What order_hero_steer stores: the saved stance and the held buttons.
    public const string hs_mx = "stance", hs_sw = "shoot";
    // The steer message order_hero_steer sends on start: its kind field and kind, unit and flag.
    public const string cm = "cmd", cmd_steer = "hero_steered", F = "u", t = "on";
    // The order SimCommands._attack reads: target and unit ids; its result on success.
    public static string ak_target => ait.akl.mT();
    public static string ak_ids => ait.akl.kj();
    public static string res_ok => ait.akl.f();
    // Attack fields and attack modes.
    public const string ak_range = "range", ak_cooldown = "cooldown", ak_mode = "mode", ak_ar = "ar";
    public const string am_single = "single", am_entity = "entity", am_per = "per";
    // The right-button mode that guards.
    public const string hs_gd = "guard";
    // Steer state, config keys and refusals.
    public const string hs_ak = "hs_ak", hs_am = "hs_am", hs_bh = "hs_bh", hs_bi = "hs_bi", hs_bk = "hs_bk";
    public const string hs_bl = "hs_bl", hs_bm = "hs_bm", hs_bn = "hs_bn", hs_bs = "hs_bs", hs_bz = "hs_bz";
    public const string hs_cd = "hs_cd", hs_cm = "hs_cm", hs_cool = "hs_cool", hs_cs = "hs_cs";
    public const string hs_dc = "hs_dc", hs_dd = "hs_dd", hs_far = "hs_far", hs_ff = "hs_ff";
    public const string hs_fp = "hs_fp", hs_g1 = "hs_g1", hs_gf = "hs_gf", hs_gj = "hs_gj", hs_gm = "hs_gm";
    public const string hs_gp = "hs_gp", hs_gs = "hs_gs", hs_hs = "hs_hs", hs_ik = "hs_ik", hs_kd = "hs_kd";
    public const string hs_kf = "hs_kf", hs_km = "hs_km", hs_kr = "hs_kr", hs_mh = "hs_mh", hs_mo = "hs_mo";
    public const string hs_ms = "hs_ms", hs_mw = "hs_mw", hs_nav = "hs_nav", hs_noar = "hs_noar";
    public const string hs_rc = "hs_rc", hs_rs = "hs_rs", hs_sb = "hs_sb", hs_sc = "hs_sc", hs_sh = "hs_sh";
    public const string hs_sk = "hs_sk", hs_src = "hs_src", hs_sy = "hs_sy", hs_sz = "hs_sz";
    public const string hs_tt = "hs_tt";
}
