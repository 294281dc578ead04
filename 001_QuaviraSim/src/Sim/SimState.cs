/*
 * Holds each player's mutable match state and the helpers the tick code uses to read and change
 * it: resources and goods, housing, buffs, techs, per-player unit definitions and stat counters.
 * SimAchievements only observes game events and bumps counters under a lazily created "achv"
 * dictionary inside stats. Tech results are memoised in _tech_cache, and add_tech is what clears
 * that cache.
 */
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

public class SimPlayer
{
    public long slot;
    public long team;
    public long hoard_from = -1;              // SimAchievements: second (tick / tick_rate) gold last rose to >= HOARD_GOLD (-1 = below)
    public string user_id = "", display_name = "", house = "", hero = "";
    public GdDict res = new();          // key -> double
    public long pop = 0;
    public long pop_cap = 0;
    public long housing = 0;
    public long eliminated_tick = -1;
    public long placement = 0;
    public long age = 1;
    public GdDict defs = new();     // { "BUILD_DEFS": {…}, "UNIT_DEFS": {…} } — mutable copies
    public long keep_id = 0;
    public bool defeated = false;
    public bool surrendered = false;
    public bool ai_takeover = false;
    public string ai_level = "";
    public bool starving = false;
    public double hunger_s = 0;
    public double prestige = 0;
    public long rent_acc = 0;
    /// <summary>
    /// The "achv" sub-dictionary is not created here; achv_stats adds it on first use.
    /// </summary>
    public GdDict stats = new()        // end-of-match per-player stats
    {
        { "by_type",    new GdDict() },
        { "units_lost", 0L }, { "units_killed",  0L },
        { "buildings_lost", 0L }, { "buildings_razed", 0L },
        { "stat_5", 0L }, { "stat_6", 0L }, { "stat_7", 0L }, { "stat_8", 0L }, { "stat_9", 0L },
        { "gold_looted", 0d }, { "gold_lost", 0d }, { "food_wasted", 0d },
        { "supply_fed", 0d },  { "supply_starved", 0d }, { "legion_hp_pct", 0d },
        { "stat_16", 0d }, { "stat_17", 0d },
        { "peak_resources", new GdDict() }, { "peak_tech", 0L },
        { "envoys", 0L },
        { "buffs_given", new GdDict() }, { "me_buffs_lost", new GdDict() }, { "me_buffs_received", new GdDict() },
        { "stuns_dealt", new GdArray() },
        // Counters the tick code adds to through the indexer, so they must exist from the start.
        { ait.akl.fZ(), 0L }, { ait.akl.GI(), 0L }, { ait.akl.Gi(), 0L }, { R._UNITS_TRAINED, 0L },
        { ai.ss.army_peak, 0L }, { ai.ss.armory_uses, 0L }, { ai.ss.garrison_pop_cur, 0L },
        { ai.ss.troop_psec, 0d }, { ai.ss.garrison_psec, 0d }, { ai.ss.border_psec, 0d },
        { ait.akl.GK(), new GdDict() }, { ait.akl.Gh(), new GdDict() }, { ait.akl.Gk(), new GdArray() },
        { ai.ss.stock, new GdDict() }, { "delivered", new GdDict() }, { "arrived", new GdDict() }, { "carried", new GdDict() },
    };
    public GdArray buffs = new();
    /// <summary>Tag of a player's self-cast ability buff (one held at a time).</summary>
    public const string PAT_SELF_BUFF = "self_buff";
    public long ability_ready_tick = 0;
    public GdArray timeline = new();
    public long last_alert_tick = -100000;
    public Godot.Vec2 last_alert_pos = new Godot.Vec2(-1000, -1000);
    public GdDict goods = new();
    public GdDict techs = new();
    public bool bell_on = false;
    /// <summary>
    /// Only add_tech clears this cache, so writing to techs directly leaves stale results.
    /// </summary>
    public GdDict _tech_cache = new();
    public GdDict unit_ready = new();
    public GdDict mods = new();

    /// <summary>
    /// Creates the "achv" dictionary on first call, so callers can index into it without checking.
    /// </summary>
    public GdDict achv_stats() { if (!stats.has("achv")) stats["achv"] = new GdDict(); return D(stats["achv"]); }
    public void achv(string key, long n = 1) { var a = achv_stats(); a[key] = I(a.get(key, 0L)) + n; }
    /// <summary>
    /// The first value for a key is stored whatever it is; after that, only a larger value replaces
    /// it.
    /// </summary>
    public void achv_max(string key, long v) { var a = achv_stats(); if (!a.has(key) || v > I(a[key])) a[key] = v; }
    public double mod(string key) { return F(mods.get(key, 1.0)); }         // targeted upgrade multiplier

    /// <summary>
    /// Housing never drops below 0, and the cap is the smaller of housing and limit. For example,
    /// housing 20 with limit 15 gives pop_cap 15, and housing 10 with delta -15 gives 0.
    /// </summary>
    public void add_housing(long delta, long limit)
    {
        housing = maxi(housing + delta, 0);
        pop_cap = mini(housing, limit);
    }

    /// <summary>
    /// Multiplies the mult of every buff that is still active (expires strictly after tick),
    /// matches the stat and whose class entry appears in classes. With no match the result is 1,
    /// and buffs of 1.2 and 1.5 give 1.8.
    /// </summary>
    public double buff_mult(GdArray classes, string stat, long tick)
    {
        double m = 1;
        for (int i = 0; i < buffs.Count; i++) { var bb = D(buffs[i]); if (I(bb["expires"]) > tick && S(bb["stat"]) == stat && classes.has(bb[ait.akl.Bb()])) m *= F(bb["mult"]); }
        return m;
    }
    /// <summary>
    /// Works like buff_mult, but sums the optional "add" values, so a buff without "add"
    /// contributes 0.
    /// </summary>
    public double buff_add(GdArray classes, string stat, long tick)
    {
        double a = 0;
        for (int i = 0; i < buffs.Count; i++) { var bb = D(buffs[i]); if (I(bb["expires"]) > tick && S(bb["stat"]) == stat && classes.has(bb[ait.akl.Bb()])) a += F(bb.get("add", 0.0)); }
        return a;
    }

    // tech lookup: sum (additive stat) or product (multiplier effects) of
    // every completed tech's matching effects, cached per stat, damage type
    // and class set.
    public double tech_value(GdArray classes, string stat, GdDict all_techs, string dtype = "")
    {
        // For example, "armor|pierce|infantry|ranged". Class order is part of the key, so the same
        // classes listed in a different order are cached separately.
        string ck = stat + "|" + dtype + "|" + "|".join(classes);
        if (_tech_cache.has(ck)) return F(_tech_cache[ck]);
        // E.MULTI takes the additive path starting from 0; every other stat starts at 1 and is
        // multiplied.
        double r = stat == E.MULTI ? 0 : 1;
        foreach (object k in techs.keys())
        {
            // A tech key that is missing from all_techs contributes nothing.
            GdArray effs = An(Dn(all_techs.get(k, GdDict.Empty)).get("effects", new GdArray()));
            for (int i = 0; i < effs.Count; i++)
            {
                var eff = D(effs[i]);
                if (S(eff.get("stat", "")) != stat) continue;
                if (!effect_applies(eff, classes)) continue;
                // An effect without damage_types applies to every dtype, and an empty dtype skips
                // this filter entirely.
                if (dtype != "" && eff.has("damage_types") && !A(eff["damage_types"]).has(dtype)) continue;
                if (stat == E.MULTI) r += F(eff.get("add", 0.0));
                else r *= F(eff.get("mult", 1.0));
            }
        }
        _tech_cache[ck] = r;
        return r;
    }

    // Checks an effect's classes/excludes against this player's entity classes.
    public static bool effect_applies(GdDict eff, GdArray classes)
    {
        // The effect needs at least one listed class among classes and none of its excludes; an
        // empty classes list never applies.
        bool matched = false;
        GdArray names = An(eff.get("classes", new GdArray()));
        for (int i = 0; i < names.Count; i++) if (classes.has(names[i])) matched = true;
        GdArray excl = An(eff.get("excludes", new GdArray()));
        for (int i = 0; i < excl.Count; i++) if (classes.has(excl[i])) return false;
        return matched;
    }
    public void add_tech(string key) { techs[key] = true; _tech_cache.clear(); }

    /// <summary>
    /// A key present in res always takes precedence over goods; if the key is in neither, the
    /// result is 0.
    /// </summary>
    public double stock(string key) { return res.has(key) ? F(res[key]) : F(goods.get(key, 0.0)); }
    public void add_stock(string key, double amount)
    {
        // A key that is not in res is created in goods.
        if (res.has(key)) res[key] = F(res[key]) + amount; else goods[key] = F(goods.get(key, 0.0)) + amount;
    }

    public GdDict unit_def(string key) { return D(D(defs[E.UNIT_DEFS]).get(key, new GdDict())); }
    /// <summary>
    /// Returns false only when neither this player's definitions nor all_units contain the key.
    /// Otherwise it stores a Duplicate(true) copy, so later unit_def calls find it.
    /// </summary>
    public bool ensure_unit_def(GdDict all_units, string key)
    {
        if (!unit_def(key).is_empty()) return true;
        if (!all_units.has(key)) return false;
        D(defs[E.UNIT_DEFS])[key] = D(all_units[key]).Duplicate(true);
        return true;
    }
    public GdDict building_def(string key) { return D(D(defs[E.BUILD_DEFS]).get(key, new GdDict())); }

    public bool can_afford(GdDict cost)
    {
        // Missing resources count as 0, and there is a 0.0001 tolerance: 9.99995 against a cost of
        // 10 still passes.
        foreach (object key in cost.keys()) if (F(res.get(key, 0.0)) + 0.0001 < F(cost[key])) return false;
        return true;
    }
    /// <summary>
    /// Pay does not check funds and can drive res negative, so call can_afford first; refund adds
    /// the same amounts back.
    /// </summary>
    public void pay(GdDict cost) { foreach (object key in cost.keys()) res[key] = F(res.get(key, 0.0)) - F(cost[key]); }
    public void refund(GdDict cost) { foreach (object key in cost.keys()) res[key] = F(res.get(key, 0.0)) + F(cost[key]); }
}

// Detection-only achievements (don't change outcomes; they only bump the
// per-player achievement counters).
public static class SimAchievements
{
    public const double HOARD_GOLD = 500;

    /// <summary>
    /// A player index is valid if it falls within players.
    /// </summary>
    static bool ok(SimWorld w, long s) { return s >= 0 && s < w.players.Count; }

    public static void on_unit_killed(SimWorld w, SimUnit u, long killer_owner, long attacker_id)
    {
        // Skips self-kills, invalid killers and an attacker_id of 0.
        if (!(ok(w, killer_owner) && u.owner != killer_owner) || attacker_id == 0) return;
        var p = w.players[(int)killer_owner];
        // Teammate kills are ignored; a victim whose owner is out of range still counts.
        if (ok(w, u.owner) && w.players[(int)u.owner].team == p.team) return;
        if (!(w.entities.get(attacker_id, null) is SimUnit a) || a.owner != killer_owner) return;
        // A steered drone kill is counted instead of a hero kill. The boss check below is
        // independent and can count as well.
        if (a.air != null && SimAir.steered(a)) p.achv(E.DRONE_KILLED, 1);
        else if (w.versus != null && w.versus.heroes.hero_steered(a)) p.achv(E.HERO_KILLED, 1);
        if (B(a.def.get(E.BOSS_ALLY, false)) && is_boss(w, u)) p.achv(E.BOSS_KILLED, 1);
    }
    public static bool is_boss(SimWorld w, SimUnit u)
    {
        // Any non-empty special definition marks a boss, as does being on winter's strength_exempt
        // list.
        return S(u.def.get(E.SPECIAL, "")) != "" || (w.winter != null && w.winter.strength_exempt.has(u.type_key));
    }

    public static void on_rank(SimWorld w, SimUnit u, long old, long r)
    {
        // Only rank increases are counted.
        if (r <= old || !ok(w, u.owner)) return;
        var p = w.players[(int)u.owner];
        p.achv_max(E.ELITE_RANK, r);
        // Counts a crossing of rank 3 once: going from 2 to 4 counts, but 3 to 5 does not.
        if (old < 3 && r >= 3) p.achv(E.ELITES_MADE, 1);
    }

    public static void on_building_complete(SimWorld w, SimBuilding b, SimPlayer p)
    {
        if (b.is_wall) p.achv(E.WALLS_BUILT, 1);
    }

    public static void on_eid_lost(SimWorld w)
    {
        for (int i = 0; i < w.players.Count; i++) w.players[i].achv(E.EIDS_LOST, 1);
    }

    // gold hoarder: second at which gold last rose to >= HOARD_GOLD (-1 while below).
    public static void tick(SimWorld w)
    {
        // Converts the tick to whole seconds, and maxi guards against a tick_rate of 0. For
        // example, tick 610 at rate 30 gives 20.
        long epoch = w.tick / maxi(w.tick_rate, 1);
        for (int i = 0; i < w.players.Count; i++)
        {
            var p = w.players[i]; p.achv_stats();
            bool has = F(p.res.get(E.RES_GOLD, 0.0)) >= HOARD_GOLD;
            // Only transitions are recorded, so staying at or above HOARD_GOLD keeps the first
            // second. Dropping below resets both copies to -1.
            if (has && p.hoard_from < 0) { p.hoard_from = epoch; p.achv_stats()[E.HOARD_FROM] = epoch; }
            else if (!has && p.hoard_from >= 0) { p.hoard_from = -1; p.achv_stats()[E.HOARD_FROM] = (long)-1; }
        }
    }
}
