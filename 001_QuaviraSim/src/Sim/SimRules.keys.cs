// SimRules' names, by what they key: rules sections (r), their fields (rs), season and site-help
// fields (rk), site, crown and message fields (k), player stats (ss), message kinds (p), player
// def sections (u), resources (kg), the hero multiplier (hx) and the defeat reasons (GameRules).
namespace Quavira.Sim.Sim.ai
{
    public static class r
    {
        public const string CAPTURE = "capture", CROWN = "crown", DOUBLE_NIGHT = "double_night", MATCH_LEN = "match_len";
        public const string POP = "pop", PRESTIGE = "prestige", SITE_HELP = "site_help", TIMELINE = "timeline", TIME = "time";
        public const string LN_ON = "on", LN_WARN = "warn";
    }

    public static class rs
    {
        public const string FOOD = "food", HOLD = "hold", LEAD = "lead", SITE = "site", T_NIGHT = "t_night", T_WARN = "t_warn";
        public const string UPKEEP = "upkeep";
    }

    public static class rk
    {
        public const string FOOD_MULT = "food_mult", SAVE = "save", TIME = "time";
    }

    /// <summary>
    /// A site's id, kind, position, holding team, capturing team and charge are the keys the map
    /// and SimWorld store sites under (and SnapshotBuilder reads).
    /// </summary>
    public static class k
    {
        public static string id => ait.akl.F();
        public static string kind => ait.akl.bq();
        public static string at => ait.akl.bu();
        public static string defender => ait.akl.Ep();
        public static string attacker => ait.akl.ZY();
        public static string value => ait.akl.wZ();
        public const string radius = "radius", owner = "owner", due = "due", m = "m", n = "n", p = "p", ln = "ln";
        public const string site = "site", territory = "territory", site_defence = "site_defence", capture_slow = "capture_slow";
    }

    public static class ss
    {
        public const string army_peak = "army_peak", armory_uses = "armory_uses", border_psec = "border_psec";
        public const string garrison_pop_cur = "garrison_pop_cur", garrison_psec = "garrison_psec", house_value = "house_value";
        public const string stock = "stock", troop_psec = "troop_psec";
    }

    public static class p
    {
        public const string crown = "crown", crown_lost = "crown_lost", sc = "sc", site = "site", st = "st";
    }

    public static class u
    {
        public const string BUFF = "pop_budget";
    }

    public static class kg
    {
        public const string reserve = "reserve";
    }

    public static class hx
    {
        public const string KEEP_RESERVE = "keep_reserve";
    }

    public static class GameRules
    {
        public const string DEFEAT_ALL = "defeat_all", DEFEAT_KEEP = "defeat_keep";
    }
}
