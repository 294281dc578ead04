/*
 * Tracks one dragon per player slot from egg to final growth stage. The constructor picks the
 * first building definition, in sorted key order, that has a "lair" section, and reads its stage
 * list and tuning sections. Per-dragon state lives in info, keyed by unit id: on_hatched creates
 * an entry and on_dragon_killed removes it, recording the death and the egg cooldown. update()
 * runs every tick and drives meals, hunger decay, resting and perching, growth polling, healing
 * and honor tracking. XP arrives from kills and from meal bites, and add_xp hands off to
 * _try_grow, gate and grow; client messages go out through w.emit_slot and w.emit_public.
 */
using Quavira.Sim.Godot;
using System.Collections.Generic;
using System.Linq;

namespace Quavira.Sim.Sim {
// Lair: egg, hatching, growth stages, xp, hunger and meals, perching, rest healing and battle honor.
public class SimLair {
    /// <summary>
    /// Hunger levels stored in a record's "act". They are ordered so a larger value means hungrier,
    /// which is why _hunger_state treats act &gt; prev as getting worse.
    /// </summary>
    const long ACT_FULL = 0L, ACT_PECKISH = 1L, ACT_STARVING = 2L;
    /// <summary>
    /// Values compared against u.flight_phase. PHASE_FLY means airborne, PHASE_PERCH means settled,
    /// and PHASE_LAND and PHASE_CLIMB are transitions that order_land reports as "busy".
    /// </summary>
    const long PHASE_FLY = 0L, PHASE_LAND = 3L, PHASE_PERCH = 4L, PHASE_CLIMB = 5L;
    /// <summary>
    /// Order codes compared with u.order. ORDER_NONE means the unit is idle, which is the condition
    /// meals, perching and resting wait for.
    /// </summary>
    const long ORDER_NONE = 0L, ORDER_MOVE = 1L, ORDER_ROAM = 3L;

    public SimWorld w;
    public GdDict cfg = new();
    public string lair_key = "";
    public GdArray stages = new();
    /// <summary>
    /// on_hatched adds an entry and on_dragon_killed erases it, so every key here is a dragon the
    /// lair system manages. The hon_* honor keys are added later by the honor code, and update()
    /// merges in defaults if last_fed is missing.
    /// </summary>
    public GdDict info = new();             // ug_id -> {xp,stage,born,fed,was_fed,eaten,last_fed,hungry,bite,act,cat,tick}
    /// <summary>
    /// Incremented in on_dragon_killed and read by egg_cost. Nothing here ever resets it, so egg
    /// prices keep rising with each death.
    /// </summary>
    public GdDict deaths = new();           // slot -> count
    /// <summary>
    /// The tick at which can_lay stops answering "cooldown". A missing slot reads as 0, meaning no
    /// cooldown.
    /// </summary>
    public GdDict ready_tick = new();       // slot -> tick
    /// <summary>
    /// Period of the update "beat", in ticks. Hunger decay, healing and honor sampling run only on
    /// the beat and multiply their per-second rates by _heal_every * dt to cover the whole period.
    /// </summary>
    public long _heal_every = 10;
    public GdDict hc = new();               // hunger
    public GdDict fc = new();               // feed_curve
    public GdDict pc = new();               // perch
    /// <summary>
    /// When this is empty, _add_kill and the per-beat _battle_tick call do nothing, so honor is
    /// only tracked when the lair config defines it.
    /// </summary>
    public GdDict oc = new();               // honor_curve (optional)

    /// <summary>
    /// Keys are sorted so the chosen lair definition is deterministic when several buildings have a
    /// "lair" section; the loop stops at the first match. If none matches, cfg stays empty and
    /// every later lookup falls back to its default.
    /// </summary>
    public SimLair(SimWorld world) { w = world;
        var ks = w.data.buildings.keys(); ks.sort();
        for (int i = 0; i < ks.Count; i++) { var k = ks[i];
            if (G.D(w.data.buildings[k]).has("lair"))
            { lair_key = G.S(k); cfg = G.D(G.D(w.data.buildings[k])["lair"]); break; } }
        // G.An/G.Dn with empty defaults turn missing sections into empty collections. An empty
        // stages array makes max_xp 0 and stops gate from allowing any growth.
        stages = G.An(GdDictExtensions.get(cfg, "stages", new GdArray()));
        hc = G.Dn(GdDictExtensions.get(cfg, "hunger", new GdDict()));
        fc = G.Dn(GdDictExtensions.get(cfg, "feed_curve", new GdDict()));
        pc = G.Dn(GdDictExtensions.get(cfg, "perch", new GdDict()));
        oc = G.Dn(GdDictExtensions.get(cfg, "honor_curve", new GdDict()));
        // Clamped to at least 1 because update computes w.tick % _heal_every.
        _heal_every = G.maxi(w.tick_rate, 1L); }

    /// <summary>
    /// Linear search for the stage whose "key" matches, returning its index or -1. on_hatched
    /// clamps -1 to stage 0.
    /// </summary>
    public long stage_of_key(string key) { var n = stages.Count; for (long i = 0; i < n; i++) if (G.S(G.D(stages[(int)i])["key"]) == key) return i; return -1L; }

    /** slot's dragon, or null. */
    public SimUnit? dragon_of(long slot) { foreach (var id in info.keys()) { var u = GdDictExtensions.get(w.entities, id, (object?)null) as SimUnit; if (u != null && u.alive && u.owner == slot) return u; } return null; }

    /** slot's built lair. */
    public SimBuilding? lair_of(long slot) { for (int i = 0; i < w.buildings.Count; i++) { var b = w.buildings[i]; if (b.alive && b.built && b.owner == slot && b.def.has("lair")) return b; } return null; }

    /// <summary>
    /// Unlike lair_of, this does not require the lair to be built: any live owned lair with a
    /// non-empty production queue counts as an egg in progress.
    /// </summary>
    public bool egg_queued(long slot) { for (int i = 0; i < w.buildings.Count; i++) { var b = w.buildings[i]; if (b.alive && b.owner == slot && b.def.has("lair") && !b.queue.is_empty()) return true; } return false; }

    /// <summary>
    /// An empty string means laying is allowed. "taken" wins over "cooldown"; for example, with
    /// ready_tick 3600 and tick 3599 the answer is "cooldown", and at tick 3600 it is "".
    /// </summary>
    public string can_lay(SimPlayer p) { if (dragon_of(p.slot) != null || egg_queued(p.slot)) return "taken"; if (w.tick < G.I(GdDictExtensions.get(ready_tick, p.slot, (object?)0L))) return "cooldown"; return ""; }

    /** Each death makes the next egg cost more. */
    public GdDict egg_cost(SimPlayer p, GdDict @base) { var f = 1.0 + G.F(GdDictExtensions.get(G.Dn(GdDictExtensions.get(cfg, "egg", GdDict.Empty)), "cost_per_death_frac", 0.5)) * G.I(GdDictExtensions.get(deaths, p.slot, (object?)0L)); var o = new GdDict(); foreach (var k in @base.keys()) o[k] = G.roundf(G.F(@base[k]) * f); return o; }

    /// <summary>
    /// Called per tick for a queued egg item. true lets production continue; false stalls it
    /// because the periodic hatch_cost could not be paid. Incubation is billed in 60-second windows
    /// counted down in item["tick_rem"].
    /// </summary>
    public bool incubate(SimBuilding b, GdDict item) {
        var eg = G.Dn(GdDictExtensions.get(cfg, "egg", new GdDict())); var p = w.players[(int)b.owner];
        // A catalyst is spent on every call while hatch_rem is still positive and stock lasts. For
        // example, hatch_rem 200 with catalyze_s 90 and three catalysts goes 110, 20, 0 over three
        // ticks; the clamp keeps it from going negative.
        if (G.F(item["hatch_rem"]) > 0 && p.stock("catalyst") >= 1) { p.add_stock("catalyst", -1d); item["hatch_rem"] = G.maxf(G.F(item["hatch_rem"]) - G.F(GdDictExtensions.get(eg, "catalyze_s", 90d)), 0d); w.emit_slot(b.owner, new GdDict { { "cmd", "egg_state" }, { "ub", b.id }, { "hatch_rem", G.snappedf(G.F(item["hatch_rem"]), 0.1) } }); }
        // Items start with a 60-second window, so the first charge falls after one minute of
        // incubation rather than at the start.
        item["tick_rem"] = G.F(GdDictExtensions.get(item, "tick_rem", 60d)) - w.dt;
        // The window still running, or hatching already finished, means nothing is owed this tick.
        if (G.F(item["tick_rem"]) > 0 || G.F(item["hatch_rem"]) <= 0) return true;
        var hcost = G.Dn(GdDictExtensions.get(eg, "hatch_cost", new GdDict()));
        // tick_rem is pinned to 0 so payment is retried on every following call. The "cant" flag
        // makes the egg_state notice go out once per shortage instead of every tick.
        if (!p.can_afford(hcost)) { item["tick_rem"] = 0d; if (!G.B(GdDictExtensions.get(item, "cant", false))) { item["cant"] = true; w.emit_slot(b.owner, new GdDict { { "cmd", "egg_state" }, { "ub", b.id } }); } return false; }
        // Paying re-arms the 60-second window and clears the shortage flag, so a later shortage
        // notifies again.
        p.pay(hcost); item["tick_rem"] = 60d; item["cant"] = false; return true;
    }

    /// <summary>
    /// Builds a fresh dragon record. "eaten" far in the past keeps the satiation heal modifier from
    /// applying at birth, and "cat" -1 cannot equal any ceil(last_fed/5) bucket.
    /// </summary>
    public GdDict new_record(long stage, long born) {
        var l = G.F(GdDictExtensions.get(hc, "low", 50d));
        // Same thresholds as _hunger_state, so the initial level agrees with last_fed. For
        // example, low 50 with peckish 60 gives ACT_PECKISH; with the default peckish 0, only low
        // ≤ 0 changes the level, to ACT_STARVING.
        var hung = l <= 0 ? ACT_STARVING : l < G.F(GdDictExtensions.get(hc, "peckish", 0d)) ? ACT_PECKISH : ACT_FULL;
        return new GdDict { { "xp", 0d }, { "stage", stage }, { "born", born }, { "fed", 0d }, { "was_fed", false }, { "eaten", -100000L }, { "last_fed", l }, { "hungry", false }, { "bite", 0d }, { "act", hung }, { "cat", -1L }, { "tick", 0L } }; }

    /// <summary>
    /// The stage comes from the hatched unit's type, falling back to 0 for types not in the stage
    /// list.
    /// </summary>
    public void on_hatched(SimUnit u, SimBuilding b) { info[u.id] = new_record(G.maxi(stage_of_key(u.type_key), 0L), w.tick); _hunger_state(u, G.D(info[u.id]));
        // last_dive is set far in the past so the retreat timers in _wants_rest, heal and
        // _battle_tick treat the newborn as not recently in a fight.
        u.air["last_dive"] = -100000L; w.emit_slot(u.owner, new GdDict { { "cmd", "ug_first" }, { "id", u.id }, { "ub", b.id }, { "name", dragon_name(u.owner) } }); _emit_xp(u); }

    /// <summary>
    /// Reads the name from the owning player's house "egg_start" section; an empty string if it is
    /// missing.
    /// </summary>
    public string dragon_name(long slot) { var h = G.Dn(GdDictExtensions.get(w.data.houses, w.players[(int)slot].house, GdDict.Empty)); return G.S(GdDictExtensions.get(G.Dn(GdDictExtensions.get(h, "egg_start", new GdDict())), "name", "")); }

    /// <summary>
    /// The last stage's xp threshold, used as the XP cap in add_xp; 0 when there are no stages.
    /// </summary>
    public double max_xp() => !stages.is_empty() ? G.F(G.D(stages[stages.Count - 1])["xp"]) : 0d;

    /// <summary>
    /// Units without a record and non-positive amounts are ignored. In versus mode the hero
    /// multiplier applies before capping at max_xp. grow emits its own XP message, so _emit_xp here
    /// runs only when no stage was gained.
    /// </summary>
    public void add_xp(SimUnit u, double amount) { var rec = G.Dn(GdDictExtensions.get(info, u.id, new GdDict())); if (rec.is_empty() || amount <= 0) return; if (w.versus != null) amount *= w.versus.heroes.dragon_xp_mult(u.owner); rec["xp"] = G.minf(G.F(rec["xp"]) + amount, max_xp()); if (!_try_grow(u)) _emit_xp(u); }

    /// <summary>
    /// The first matching rule wins. A def kill_xp is used as is. A dragon gives enemy_stage_xp ×
    /// (stage+1), for example 150 × 3 = 450 at stage index 2. Owner 254 gives max_hp ×
    /// barb_hp_frac; other units give cost value × 0.1; buildings give cost value × 0.05, and
    /// is_eid buildings return 0 before the floor. Anything else is raised to min_xp, so a building
    /// worth 60 yields 3, which becomes 5.
    /// </summary>
    public double xp_for(SimEntity e) { var c = G.Dn(GdDictExtensions.get(cfg, "xp", new GdDict())); double v = 0; if (e.def.has("kill_xp")) v = G.F(e.def["kill_xp"]); else if (e is SimUnit && info.has(e.id)) v = G.F(GdDictExtensions.get(c, "enemy_stage_xp", 150d)) * (G.I(G.D(info[e.id])["stage"]) + 1); else if (e is SimUnit && e.owner == 254) v = e.max_hp * G.F(GdDictExtensions.get(c, "barb_hp_frac", 0.1)); else if (e is SimUnit) v = SimWorld._cost_value(e.def) * G.F(GdDictExtensions.get(c, "enemy_value_xp_frac", 0.1)); else if (e is SimBuilding) { if (((SimBuilding)e).is_eid) return 0; v = SimWorld._cost_value(e.def) * G.F(GdDictExtensions.get(c, "structure_value_xp_frac", 0.05)); } return G.maxf(v, G.F(GdDictExtensions.get(c, "min_xp", 5d))); }

    /// <summary>
    /// Gives a share_frac cut of the victim's XP to dragons hostile to the victim within radius.
    /// The radius is squared to match distance_squared_to. Nothing happens when share_frac ≤ 0 or
    /// the victim is not a unit.
    /// </summary>
    public void _battle_xp(SimEntity e, SimCombat cb) { var c = G.Dn(GdDictExtensions.get(cfg, "battle_xp", new GdDict())); double frac = G.F(GdDictExtensions.get(c, "share_frac", 0d)); if (frac <= 0 || !(e is SimUnit)) return; var r = DetMath.sq(G.F(GdDictExtensions.get(c, "radius", 30d))); double val = -1;
        // Dragons already listed in cb.share_ids are skipped because on_any_kill credits them from
        // the kill share list. Skipping them avoids double credit. xp_for is computed at most once
        // per kill.
        foreach (var hid in info.keys()) { if (G.I(hid) == e.id) continue; bool skip = false; var n = cb.share_n; for (long q = 0; q < n; q++) if (cb.share_ids[(int)q] == G.I(hid)) { skip = true; break; } if (skip) continue; var hu = GdDictExtensions.get(w.entities, hid, (object?)null) as SimUnit; if (!(hu != null && hu.alive && w.is_enemy(hu.team, e.team)) || hu.pos.distance_squared_to(e.pos) > r) continue; if (val < 0) val = xp_for(e); add_xp(hu, val * frac); } }

    /// <summary>
    /// kill_shares must run first: it fills share_n, share_ids and share_w, which both _battle_xp
    /// and the loop below read.
    /// </summary>
    public void on_any_kill(SimEntity e, long killer_owner, long attacker_id) { if (info.is_empty()) return; var sh = w.combat; sh.kill_shares(e, attacker_id);
        // Each credited dragon gets xp_for(victim) × its share weight, plus one kill of honor. The
        // victim's own record and dragons not hostile to it are skipped.
        double val = -1; _battle_xp(e, sh); var n = sh.share_n; for (long q = 0; q < n; q++) { var id = sh.share_ids[(int)q]; if (!info.has(id) || id == e.id) continue; var u = GdDictExtensions.get(w.entities, id, (object?)null) as SimUnit; if (!(u != null && u.alive) || !w.is_enemy(u.team, e.team)) continue; if (val < 0) val = xp_for(e); add_xp(u, val * sh.share_w[(int)q]); _add_kill(u);
            // The gold bonus needs the dragon itself to be the attacker, its owner to be the
            // killer, a positive house kill_value_gold_mult, and a victim from another slot. For
            // example, cost value 300 × 0.1 gives floor(30) = 30 gold.
            if (id == attacker_id && killer_owner == u.owner) { double mult = G.F(GdDictExtensions.get(G.Dn(GdDictExtensions.get(G.Dn(GdDictExtensions.get(w.data.houses, w.players[(int)u.owner].house, GdDict.Empty)), "egg_start", new GdDict())), "kill_value_gold_mult", 0d)); if (mult > 0 && e.owner != u.owner) { double g = G.floorf(SimWorld._cost_value(e.def) * mult); if (g > 0) w.players[(int)u.owner].res["gold"] = G.F(GdDictExtensions.get(w.players[(int)u.owner].res, "gold", 0d)) + g; } } } }

    /// <summary>
    /// The slot's cooldown ends cooldown_s seconds after death, converted to ticks; 360 s at a
    /// tick_rate of 10 is 3600 ticks later. The death count also raises the next egg_cost.
    /// </summary>
    public void on_dragon_killed(SimUnit u, long _killer_owner) { if (!info.has(u.id)) return; info.erase(u.id); deaths[u.owner] = G.I(GdDictExtensions.get(deaths, u.owner, (object?)0L)) + 1; ready_tick[u.owner] = w.tick + G.I(G.F(GdDictExtensions.get(G.Dn(GdDictExtensions.get(cfg, "egg", GdDict.Empty)), "cooldown_s", 360d)) * w.tick_rate); w.emit_slot(u.owner, new GdDict { { "cmd", "dragon_dead" }, { "id", u.id }, { "ready", ready_tick[u.owner] }, { "deaths", deaths[u.owner] } }); }

    /// <summary>
    /// A dragon that is eating ("hungry" true) cannot grow until the meal ends. The result tells
    /// add_xp whether a grow message already went out.
    /// </summary>
    public bool _try_grow(SimUnit u) { var rec = G.Dn(GdDictExtensions.get(info, u.id, new GdDict())); var g = false; if (G.B(GdDictExtensions.get(rec, "hungry", false))) return false;
        // The loop can advance several stages in one call when XP and the other gates allow it. It
        // stops at the first non-empty gate reason or at the final stage.
        while (!rec.is_empty() && G.I(rec["stage"]) + 1 < stages.Count) { if (gate(u) != "") break; grow(u, G.I(rec["stage"]) + 1); g = true; } return g; }

    /// <summary>
    /// Returns the first thing blocking the next stage, in a fixed order: "no" (no record or final
    /// stage), "xp", "hunger", "age", "ripen"; an empty string means growth may proceed.
    /// </summary>
    public string gate(SimUnit u) { var rec = G.Dn(GdDictExtensions.get(info, u.id, new GdDict())); if (rec.is_empty() || G.I(rec["stage"]) + 1 >= stages.Count) return "no"; var s = G.D(stages[(int)(G.I(rec["stage"]) + 1)]);
        // The 0.0001 tolerance lets 499.99995 XP pass a 500 threshold. "age" compares the owning
        // player's age with the stage's "age"; "ripen" compares ticks since birth with min_age_s ×
        // tick_rate.
        if (G.F(rec["xp"]) + 0.0001 < G.F(s["xp"])) return "xp"; if (G.F(GdDictExtensions.get(rec, "last_fed", 100d)) < G.F(GdDictExtensions.get(hc, "peckish", 0d))) return "hunger"; if (w.players[(int)u.owner].age < G.I(GdDictExtensions.get(s, "age", 1L))) return "age"; if (w.tick - G.I(rec["born"]) < G.I(G.F(GdDictExtensions.get(s, "min_age_s", 0d)) * w.tick_rate)) return "ripen"; return ""; }

    /// <summary>
    /// Swaps the unit to the next stage's definition, fetched through the owning player's unit_def.
    /// </summary>
    public void grow(SimUnit u, long idx) { var key = G.S(G.D(stages[(int)idx])["key"]); var d = w.players[(int)u.owner].unit_def(key);
        // The health fraction carries over. For example, 30/60 hp becoming a 120 max gives 60 hp,
        // and at least 1 hp is kept.
        double f = u.hp / G.maxf(u.max_hp, 1d);
        u.type_key = key; u.type_id = w.data.type_id(key); u.def = d; u.max_hp = G.F(d["max_hp"]); u.hp = G.maxf(1d, f * u.max_hp);
        u.vision = G.F(d["vision"]); u.classes = G.A(d["classes"]); u.radius = G.F(d["radius"]);
        // base_speed is rebuilt from the new def, so the starving slowdown has to be reapplied
        // here.
        u.base_speed = G.F(d["speed"]) * (G.I(GdDictExtensions.get(G.D(info[u.id]), "act", 0L)) == ACT_STARVING ? G.F(GdDictExtensions.get(hc, "starve_spd", 1d)) : 1d);
        u.attack = G.D(d["attack"]); u.bonus = G.D(d["bonus"]);
        u.buildings_only = G.S(GdDictExtensions.get(u.attack, "target_class", "ground")) == "building";
        // A ground stage growing into a flying class joins the air system in a climb from altitude
        // 0. Orders other than move and roam are dropped, so it hovers in place.
        if (!u.is_air && u.classes.has("flying")) { u.clear_path(); w.air.register(u); u.flight_phase = PHASE_CLIMB; u.phase_t = G.F(GdDictExtensions.get(G.Dn(GdDictExtensions.get(d, "flight", GdDict.Empty)), "climb_time_s", 2d)); u.altitude = 0d; if (u.order != ORDER_MOVE && u.order != ORDER_ROAM) { u.order = ORDER_NONE; u.goal = u.pos; } }
        // "fed" resets so the meal XP factor starts over at full strength for the new stage.
        var rec = G.D(info[u.id]); rec["stage"] = idx; rec["fed"] = 0d;
        // Stage numbers sent to clients are 1-based.
        w.emit_slot(u.owner, new GdDict { { "cmd", "grow" }, { "id", u.id }, { "stage", idx + 1 }, { "type", key }, { "name", G.S(GdDictExtensions.get(d, "name", key)) } }); _emit_xp(u); }

    /// <summary>
    /// Returns an error code or "". A dragon already eating gets "" with no effect.
    /// </summary>
    public string order_feed(SimUnit u) { var rec = G.Dn(GdDictExtensions.get(info, u.id, new GdDict())); if (rec.is_empty()) return "noDragon"; var b = lair_of(u.owner); if (b == null) return "noLair"; if (G.B(GdDictExtensions.get(rec, "hungry", false))) return ""; var near = G.F(GdDictExtensions.get(hc, "sat_thresh", 85d));
        // "full" applies only without a catalyst; with one, _start_meal tops the bar to 100
        // instantly whatever the level.
        if (G.F(GdDictExtensions.get(rec, "last_fed", 0d)) >= near && w.players[(int)u.owner].stock("catalyst") < 1) return "full";
        // was_fed tells update() to start the meal once the move finishes (order becomes
        // ORDER_NONE) within feed radius of the lair edge.
        if (u.air.has("on_ground")) w.air.lift_off(u); w.ai.order_move(u, landing_spot(b, u), false, 0d); rec["was_fed"] = true; return ""; }

    /** Lair edge nearest the dragon, nudged outward. */
    public Vec2 landing_spot(SimBuilding b, SimUnit u) { var ep = b.closest_point(u.pos); var away = u.pos - b.pos; if (away.length_squared() < 0.01) away = Vec2.RIGHT; return ep + away.normalized() * (u.radius + 1d); }

    /** A lair without production always counts as kept. */
    public bool has_keeper(long slot) { var b = lair_of(slot); if (b == null || !b.def.has("produces")) return true; return b.prod_present > 0; }

    /// <summary>
    /// XP a full meal would give at the current decay, before any no-keeper penalty; 0 without a
    /// record.
    /// </summary>
    public double next_feed_xp(SimUnit u) { var rec = G.Dn(GdDictExtensions.get(info, u.id, new GdDict())); if (rec.is_empty()) return 0; return G.roundf(G.F(GdDictExtensions.get(fc, "xp", 100d)) * _meal_factor(rec)); }

    /// <summary>
    /// decay^fed, floored. For example, decay 0.8 and fed 2 give 0.64, while fed 20 gives about
    /// 0.0115, raised to the 0.1 floor.
    /// </summary>
    public double _meal_factor(GdDict rec) => G.maxf(DetMath.powf(G.F(GdDictExtensions.get(fc, "recent_meal_decay", 0.8)), G.F(rec["fed"])), G.F(GdDictExtensions.get(fc, "recent_meal_floor", 0.1)));
    /// <summary>
    /// The config value is per minute, hence /60. An array gives one rate per stage, clamped to its
    /// last entry; for example, [6,12] at stage index 3 gives 12/60 = 0.2 per second.
    /// </summary>
    public double hunger_per_s(GdDict rec) { var hc_ = GdDictExtensions.get(hc, "hunger_speed", 0d); var ha = hc_ as GdArray; if (ha != null) return !ha.is_empty() ? G.F(ha[(int)G.clampi(G.I(rec["stage"]), 0L, ha.Count - 1)]) / 60d : 0d; return G.F(hc_) / 60d; }

    /// <summary>
    /// With a catalyst the meal resolves at once: the bar is set to 100, "bite" holds catalyze_gain
    /// for the meal_end report, the meal ends, and the XP is granted after the message.
    /// </summary>
    public void _start_meal(SimUnit u, GdDict rec) { var pp = w.players[(int)u.owner]; rec["bite"] = 0d; if (pp.stock("catalyst") >= 1) { pp.add_stock("catalyst", -1d); var cat = G.F(GdDictExtensions.get(fc, "catalyze_gain", 250d)); rec["last_fed"] = 100d; rec["eaten"] = w.tick; rec["bite"] = cat; _hunger_state(u, rec); _end_meal(u, rec, "sat_thresh"); add_xp(u, cat); return; }
        // Otherwise the dragon enters the eating state with the bite counter reset. A dragon
        // already perched on the ground eats in place; other flying dragons are sent to land near
        // the lair.
        rec["hungry"] = true; rec["tick"] = 0L; u.air["hungry"] = true; if (u.is_air) { if (u.air.has("on_ground") && u.flight_phase == PHASE_PERCH) u.air.erase("on_ground"); else { u.air.erase("on_ground"); _meal_land(u); } } _emit_xp(u); }

    /// <summary>
    /// The landing search radius is the feed radius minus 1, so the chosen spot stays inside the
    /// distance update() checks. With no spot the dragon waits, and update() calls this again while
    /// it is still in flight.
    /// </summary>
    public void _meal_land(SimUnit u) { var b = lair_of(u.owner); var spot = b != null ? w.air.find_landing(u, u.pos, -1L, b, G.F(GdDictExtensions.get(fc, "radius", 14d)) - 1d) : null; if (spot == null) { w.air.land_wait(u); return; } w.air.land_softly(u, (Vec2)spot, G.F(GdDictExtensions.get(fc, "land_time_s", 3d))); }

    /// <summary>
    /// Runs once per second of eating. Each bite fills at most 1/eat_time_s of the bar and never
    /// past 100; for example, eat_time_s 20 with last_fed 98 gives frac min(0.05, 0.02) = 0.02.
    /// </summary>
    public void _bite(SimUnit u, GdDict rec) { var tick_s = G.maxf(G.F(GdDictExtensions.get(fc, "eat_time_s", 20d)), 1d); double rem = 100d - G.F(rec["last_fed"]); if (rem <= 0.01) { _end_meal(u, rec, "sat_thresh"); return; } double frac = G.minf(1d / tick_s, rem / 100d);
        // The configured feed cost is for a full bar, so each resource is scaled by frac.
        var cost = new GdDict(); var pc = G.Dn(GdDictExtensions.get(fc, "cost", new GdDict())); foreach (var k in pc.keys()) cost[k] = G.F(pc[k]) * frac;
        var pp = w.players[(int)u.owner];
        // An unaffordable bite reports food_out and ends the meal with reason "sick".
        if (!pp.can_afford(cost)) { w.emit_slot(u.owner, new GdDict { { "cmd", "food_out" }, { "id", u.id }, { "level", G.I(rec["act"]) }, { "last_fed", G.roundi(G.F(rec["last_fed"])) }, { "sick", false } }); _end_meal(u, rec, "sick"); return; }
        pp.pay(cost);
        // no_keeper_xp_frac scales bite XP when has_keeper is false for the slot.
        double xp = G.F(GdDictExtensions.get(fc, "xp", 100d)) * _meal_factor(rec) * frac; if (!has_keeper(u.owner)) xp *= G.F(GdDictExtensions.get(G.Dn(GdDictExtensions.get(cfg, "keeper", GdDict.Empty)), "no_keeper_xp_frac", 1d));
        // "fed" grows by frac, so one full bar adds 1.0 to the decay exponent. The meal ends once
        // the bar reaches 99.99, which absorbs rounding.
        rec["fed"] = G.F(rec["fed"]) + frac; rec["last_fed"] = G.minf(G.F(rec["last_fed"]) + frac * 100, 100); rec["eaten"] = w.tick; rec["bite"] = G.F(rec["bite"]) + xp; _hunger_state(u, rec); add_xp(u, xp); if (G.F(rec["last_fed"]) >= 99.99) _end_meal(u, rec, "sat_thresh"); }

    /// <summary>
    /// A full meal ending while perched and wanting rest leaves the dragon on the ground to heal.
    /// Any other end makes an airborne dragon lift off.
    /// </summary>
    public void _end_meal(SimUnit u, GdDict rec, string why) { rec["hungry"] = false; if (u.is_air && why == "sat_thresh" && _wants_rest(u, rec) && u.flight_phase == PHASE_PERCH) { u.air.erase("hungry"); u.air["on_ground"] = true; } else if (u.is_air) w.air.lift_off(u); else u.air.erase("hungry");
        w.emit_slot(u.owner, new GdDict { { "cmd", "meal_end" }, { "id", u.id }, { "xp", G.roundi(G.F(rec["bite"])) }, { "keeper", has_keeper(u.owner) }, { "last_fed", G.roundi(G.F(rec["last_fed"])) }, { "why", why } }); _emit_xp(u); }

    /// <summary>
    /// Maps last_fed to a level with the same thresholds as new_record and returns early when
    /// unchanged, so speed changes and warnings happen only on transitions.
    /// </summary>
    public void _hunger_state(SimUnit u, GdDict rec) { var lf = G.F(rec["last_fed"]); var act = lf <= 0 ? ACT_STARVING : lf < G.F(GdDictExtensions.get(hc, "peckish", 0d)) ? ACT_PECKISH : ACT_FULL; long prev = G.I(rec["act"]); if (act == prev) return; rec["act"] = act;
        // Speed is recomputed only when crossing into or out of starving, the one level that
        // changes it.
        if ((act == ACT_STARVING) != (prev == ACT_STARVING)) u.base_speed = G.F(u.def["speed"]) * (act == ACT_STARVING ? G.F(GdDictExtensions.get(hc, "starve_spd", 1d)) : 1d);
        // The warning fires only when the dragon gets hungrier and is not already eating.
        if (act > prev && !G.B(rec["hungry"])) w.emit_slot(u.owner, new GdDict { { "cmd", "food_out" }, { "id", u.id }, { "level", act }, { "last_fed", G.roundi(lf) }, { "sick", true } }); _emit_xp(u); }

    /** Starving attack multiplier. */
    public double attack_mult(long attacker_id) { var rec = G.Dn(GdDictExtensions.get(info, attacker_id, new GdDict())); if (rec.is_empty() || G.I(GdDictExtensions.get(rec, "act", 0L)) < ACT_STARVING) return 1d; return G.F(GdDictExtensions.get(hc, "starve_atk", 1d)); }

    /// <summary>
    /// cr is the feed radius from the lair edge. beat is true once every _heal_every ticks.
    /// </summary>
    public void update() { if (info.is_empty()) return; double cr = G.F(GdDictExtensions.get(fc, "radius", 14d)); bool beat = w.tick % _heal_every == 0;
        foreach (var id in info.keys()) { var u = GdDictExtensions.get(w.entities, id, (object?)null) as SimUnit; if (u == null || !u.alive) continue; var rec = G.D(info[id]);
            // merge with overwrite false fills in only missing keys, keeping existing xp, stage
            // and born.
            if (!rec.has("last_fed")) GdDictExtensions.merge(rec, new_record(G.I(GdDictExtensions.get(rec, "stage", 0L)), G.I(GdDictExtensions.get(rec, "born", 0L))), false);
            // A pending feed order is dropped if the lair is gone or the order became something
            // other than move. A move still in progress keeps waiting, and on arrival the meal
            // starts only within cr.
            if (G.B(rec["was_fed"])) { var lair = lair_of(u.owner);
                if (lair == null || (u.order != ORDER_MOVE && u.order != ORDER_NONE)) rec["was_fed"] = false;
                else if (u.order == ORDER_NONE) { rec["was_fed"] = false; if (lair.edge_distance(u.pos) <= cr) _start_meal(u, rec); } }
            // Automatic feeding happens on a beat for an idle, unsteered, perched flying dragon
            // below sat_thresh near its lair. It only runs when no catalyst is in stock, so
            // catalysts are not spent automatically.
            if (beat && !G.B(rec["hungry"]) && u.order == ORDER_NONE && !SimAir.steered(u) && u.is_air && u.flight_phase == PHASE_PERCH && G.F(GdDictExtensions.get(rec, "last_fed", 0d)) < G.F(GdDictExtensions.get(hc, "sat_thresh", 85d)) && w.players[(int)u.owner].stock("catalyst") < 1) { var lair = lair_of(u.owner); if (lair != null && lair.edge_distance(u.pos) <= cr) _start_meal(u, rec); }
            // True when the dragon dove this tick or the previous one; it also serves as the
            // "hurt" signal for _rest.
            bool by_air = w.tick - G.I(GdDictExtensions.get(u.air, "last_dive", -100000L)) <= 1;
            // Eating ends as "stolen" when the dragon leaves the feed radius, gets an order, or
            // dives while airborne. Otherwise a flying dragon is landed first, and grounded or
            // perched ones bite every tick_rate ticks. When not eating, each beat subtracts rate ×
            // perch multiplier × _heal_every × dt: 0.2/s × 0.5 × 10 × 0.1 = 0.1 per beat. An XP
            // message is sent when the 5-point bucket changes.
            if (G.B(rec["hungry"])) { var lair = lair_of(u.owner); if (!(lair != null && u.order == ORDER_NONE && lair.edge_distance(u.pos) <= cr) || (by_air && u.is_air)) _end_meal(u, rec, "stolen");
                else if (u.is_air && !u.air.has("six") && u.flight_phase == PHASE_FLY) { if (!w.air.land_waiting(u)) _meal_land(u); }
                else if (!u.is_air || u.flight_phase == PHASE_PERCH) { rec["tick"] = G.I(rec["tick"]) + 1; if (G.I(rec["tick"]) % G.maxi(w.tick_rate, 1L) == 0) _bite(u, rec); } }
            else if (beat) { double per = perched(u) ? G.F(GdDictExtensions.get(pc, "hunger_mult", 1d)) : 1d; rec["last_fed"] = G.maxf(G.F(rec["last_fed"]) - hunger_per_s(rec) * per * _heal_every * w.dt, 0d); _hunger_state(u, rec); if (G.I(G.ceilf(G.F(rec["last_fed"]) / 5d)) != G.I(rec["cat"])) _emit_xp(u); }
            // Rest and perch handling applies only to airborne dragons that are not eating.
            if (u.is_air && !G.B(rec["hungry"])) _rest(u, rec, by_air, beat);
            // Growth is polled every 10 ticks, staggered by id. This catches the age and ripen
            // gates, which open with time rather than with XP.
            if ((w.tick + G.I(id)) % 10 == 0) _try_grow(u);
            // Healing and honor sampling run only on the beat, matching the _heal_every scaling
            // inside them.
            if (beat) { heal(u, rec); if (!oc.is_empty()) _battle_tick(u, rec); } } }

    /** Kill honor. */
    public void _add_kill(SimUnit u) { var rec = G.Dn(GdDictExtensions.get(info, u.id, new GdDict())); if (rec.is_empty() || oc.is_empty()) return; rec["hon_kills"] = G.I(GdDictExtensions.get(rec, "hon_kills", 0L)) + 1; _emit_honor(u, rec); }

    /** Tracks the health dip during a fight; a deep enough dip counts as a knock. */
    public void _battle_tick(SimUnit u, GdDict rec) { long st = G.maxi(G.I(GdDictExtensions.get(u.air, "last_dive", -100000L)), G.I(GdDictExtensions.get(u.air, "slot_last_sold", -100000L))); double hf = u.hp / G.maxf(u.max_hp, 1d);
        // Within retreat_s of the last dive or slot_last_sold, this records the lowest health
        // fraction and the peak. The first sample opens the window by setting hon_tmin and
        // starting hon_min at the current fraction.
        if (w.tick - st < G.I(G.F(GdDictExtensions.get(oc, "retreat_s", 20d)) * w.tick_rate)) { if (G.I(GdDictExtensions.get(rec, "hon_tmin", -1L)) < 0) { rec["hon_tmin"] = w.tick; rec["hon_max"] = G.maxf(G.F(GdDictExtensions.get(rec, "hon_max", hf)), hf); rec["hon_min"] = hf; } else { rec["hon_max"] = G.maxf(G.F(rec["hon_max"]), hf); rec["hon_min"] = G.minf(G.F(rec["hon_min"]), hf); } return; }
        // Outside a window, hon_max tracks current health, so a fight's peak starts from pre-fight
        // health. Closing a window resets hon_tmin to -1.
        if (G.I(GdDictExtensions.get(rec, "hon_tmin", -1L)) < 0) { rec["hon_max"] = hf; return; } double dip = G.F(rec["hon_max"]) - G.F(rec["hon_min"]); rec["hon_tmin"] = -1L;
        // For example, peak 0.9 and low 0.5 give a dip of 0.4, which meets the default 0.25 and
        // counts one knock.
        if (dip >= G.F(GdDictExtensions.get(oc, "dip_frac", 0.25))) { rec["hon_knocks"] = G.I(GdDictExtensions.get(rec, "hon_knocks", 0L)) + 1; _emit_honor(u, rec); } }

    /// <summary>
    /// The honor message: "k" carries the kill count and "ub" the knock count.
    /// </summary>
    public GdDict honor_msg(SimUnit u, GdDict rec) => new GdDict { { "cmd", "honor" }, { "id", u.id }, { "k", G.I(GdDictExtensions.get(rec, "hon_kills", 0L)) }, { "ub", G.I(GdDictExtensions.get(rec, "hon_knocks", 0L)) } };

    /// <summary>
    /// Honor goes to all players, not just the owner.
    /// </summary>
    public void _emit_honor(SimUnit u, GdDict rec) { w.emit_public(honor_msg(u, rec)); }

    /// <summary>
    /// Any researched tech whose data has an "honor" entry is announced publicly with the
    /// researching slot.
    /// </summary>
    public static void on_tech(SimWorld w, SimPlayer p, string key) { if (G.Dn(GdDictExtensions.get(w.data.techs, key, GdDict.Empty)).has("honor")) w.emit_public(new GdDict { { "cmd", "honor" }, { "tech", p.slot }, { "keys", new GdArray { key } } }); }

    /// <summary>
    /// Rebuilds all public honor state as silent messages: per player, the honor techs sorted for a
    /// stable order, then each living dragon with at least one kill or knock.
    /// </summary>
    public GdArray public_resync_msgs() { var out_ = new GdArray();
        for (int i = 0; i < w.players.Count; i++) { var p = w.players[i]; var ks = new GdArray();
            foreach (var k in p.techs.keys()) if (G.Dn(GdDictExtensions.get(w.data.techs, G.S(k), GdDict.Empty)).has("honor")) ks.Add(G.S(k));
            if (!ks.is_empty()) { ks.sort(); out_.Add(new GdDict { { "cmd", "honor" }, { "tech", p.slot }, { "keys", ks }, { "silent", true } }); } }
        foreach (var id in info.keys()) { var u = GdDictExtensions.get(w.entities, id, (object?)null) as SimUnit; var rec = G.D(info[id]);
            if (u != null && u.alive && (G.I(GdDictExtensions.get(rec, "hon_kills", 0L)) > 0 || G.I(GdDictExtensions.get(rec, "hon_knocks", 0L)) > 0)) { var m = honor_msg(u, rec); m["silent"] = true; out_.Add(m); } }
        return out_; }

    /// <summary>
    /// hurt is by_air (a dive this or the previous tick); second is the update beat. The checks run
    /// in priority order: pending perch move, active perch, resting on ground, then deciding to
    /// land.
    /// </summary>
    public void _rest(SimUnit u, GdDict rec, bool hurt, bool second) {
        // If _perch_pending resolved or cancelled the move, perch_near is gone and the later
        // checks run in the same tick.
        if (u.air.has("perch_near")) { _perch_pending(u); if (u.air.has("perch_near")) return; }
        if (u.air.has("perch")) { _perch_tick(u, hurt); return; }
        // A resting dragon lifts off when it dives, gets an order, reaches full health, or
        // starves.
        if (u.air.has("on_ground")) { if (!(!hurt && u.order == ORDER_NONE && !(u.hp >= u.max_hp)) || G.I(rec["act"]) == ACT_STARVING) w.air.lift_off(u); return; }
        // Landing to rest is considered only on the beat, for an idle unsteered flying dragon with
        // no pending feed order.
        if (!(second && !G.B(rec["was_fed"]) && u.flight_phase == PHASE_FLY && u.order == ORDER_NONE) || SimAir.steered(u)) return;
        if (!_wants_rest(u, rec)) return;
        // The dragon's goal must lie within the rest radius of the lair edge, and the dragon must
        // be within 12 units of that goal.
        var b = lair_of(u.owner); if (!(b != null && !(b.edge_distance(u.goal) > G.F(GdDictExtensions.get(G.Dn(GdDictExtensions.get(cfg, "rest", GdDict.Empty)), "radius", 12d)))) || u.pos.distance_to(u.goal) > 12) return;
        // A goal farther from the lair edge than the dragon's radius is used as is; otherwise the
        // dragon lands at the lair edge nearest it.
        Vec2 spot = b.edge_distance(u.goal) > u.radius ? u.goal : landing_spot(b, u);
        var land = w.air.find_landing(u, spot, -1L, b, G.F(GdDictExtensions.get(G.Dn(GdDictExtensions.get(cfg, "rest", GdDict.Empty)), "radius", 12d)));
        if (land == null) return; u.air["on_ground"] = true; w.air.land_softly(u, (Vec2)land, G.F(GdDictExtensions.get(fc, "land_time_s", 3d)));
    }

    /// <summary>
    /// Rest is wanted only when hurt, not starving, and retreat_s has passed since both the last
    /// dive and slot_last_sold; 5 s at a tick_rate of 10 is 50 ticks.
    /// </summary>
    public bool _wants_rest(SimUnit u, GdDict rec) { if (u.hp >= u.max_hp || G.I(rec["act"]) == ACT_STARVING) return false; long td = G.I(G.F(GdDictExtensions.get(G.Dn(GdDictExtensions.get(cfg, "rest", GdDict.Empty)), "retreat_s", 5d)) * w.tick_rate);
        return w.tick - G.I(GdDictExtensions.get(u.air, "last_dive", -100000L)) >= td && w.tick - G.I(GdDictExtensions.get(u.air, "slot_last_sold", -100000L)) >= td; }

    /** Rest heal at the lair or while perched. */
    public double heal(SimUnit u, GdDict rec) { var rest = G.Dn(GdDictExtensions.get(cfg, "rest", new GdDict())); if (rest.is_empty() || u.hp >= u.max_hp || u.order == ORDER_ROAM) return 0; if (G.I(GdDictExtensions.get(rec, "act", 0L)) == ACT_STARVING && !G.B(GdDictExtensions.get(rec, "hungry", false))) return 0;
        // Same retreat delay as _wants_rest; healing waits until the dragon has been out of the
        // fight that long.
        long td_ = G.I(G.F(GdDictExtensions.get(rest, "retreat_s", 5d)) * w.tick_rate); if (w.tick - G.I(GdDictExtensions.get(u.air, "last_dive", -100000L)) < td_ || w.tick - G.I(GdDictExtensions.get(u.air, "slot_last_sold", -100000L)) < td_) return 0;
        var lair = lair_of(u.owner); double mult = 0;
        // Inside the rest radius the lair rate applies, scaled by sat_frac within satiate_s of the
        // last meal; away from the lair only a perched dragon heals.
        if (lair != null && lair.edge_distance(u.pos) <= G.F(GdDictExtensions.get(rest, "radius", 12d))) { mult = G.F(GdDictExtensions.get(rest, "heal_frac_per_s", 0.01)); if (w.tick - G.I(GdDictExtensions.get(rec, "eaten", -100000L)) < G.I(G.F(GdDictExtensions.get(rest, "satiate_s", 15d)) * w.tick_rate)) mult *= G.F(GdDictExtensions.get(rest, "sat_frac", 1d)); }
        else if (perched(u)) mult = G.F(GdDictExtensions.get(pc, "heal_frac_per_s", 0d));
        // For example, max_hp 500 × 0.01 × 10 × 0.1 gives 5 hp per beat, capped at the missing hp.
        // The amount healed is returned and shared with the mount in versus mode.
        if (mult <= 0) return 0; double h = G.minf(u.max_hp * mult * _heal_every * w.dt, u.max_hp - u.hp); u.hp += h; if (w.versus != null) w.versus.heroes.share_mount_heal(u, h); return h; }

    /// <summary>
    /// on false lifts a grounded or approaching dragon off. on true requires flight and ignores the
    /// request while eating.
    /// </summary>
    public string order_land(SimUnit u, bool on, object at = null) { var rec = G.Dn(GdDictExtensions.get(info, u.id, new GdDict())); if (rec.is_empty()) return "noDragon"; if (!on) { if (u.air.has("on_ground") || u.air.has("perch_near")) w.air.lift_off(u); return ""; } if (!u.is_air) return "notFlying"; if (G.B(GdDictExtensions.get(rec, "hungry", false))) return "";
        // Landing, perched or climbing dragons answer "busy" unless "six" is set.
        long ph = u.flight_phase; if (!u.air.has("six") && (ph == PHASE_LAND || ph == PHASE_PERCH || ph == PHASE_CLIMB)) return "busy";
        Vec2 pt = at is Vec2 av ? av : u.pos; var spot = perch_spot(u, pt); if (spot == null) return "noRoom";
        rec["was_fed"] = false; bool airborne_fly = u.air.has("six") && ph == PHASE_PERCH;
        // A "six" dragon in the perch phase within 2 units of the spot is marked perched at once,
        // without a landing move.
        if (airborne_fly && u.pos.distance_to((Vec2)spot) <= 2) { foreach (var k in new[] { "hungry", "perch_until", "perch_near" }) u.air.erase(k); u.air["on_ground"] = true; u.air["perch"] = true; w.ai.reset_order(u); u.order = ORDER_NONE; u.goal = u.pos; return ""; }
        // Within settle_r of the spot, the dragon lands straight there.
        if (!airborne_fly && u.pos.distance_to((Vec2)spot) <= G.F(GdDictExtensions.get(pc, "settle_r", 12d))) { _settle(u, (Vec2)spot); return ""; }
        if (u.air.has("on_ground")) w.air.lift_off(u);
        // Farther away it flies to the spot; perch_near makes _rest call _perch_pending each tick
        // until it settles or cancels.
        w.ai.order_move(u, (Vec2)spot, false, 0d); u.air["perch_near"] = spot; return ""; }

    /// <summary>
    /// The perch flag and the perch flight phase must both hold.
    /// </summary>
    public bool perched(SimUnit u) { var ok = u.air.has("perch") && u.flight_phase == PHASE_PERCH; return ok; }

    /// <summary>
    /// A grid_r cell search with no lair restriction and no distance limit.
    /// </summary>
    public object? perch_spot(SimUnit u, Vec2 target) => w.air.find_landing(u, target, G.I(GdDictExtensions.get(pc, "grid_r", 8L)), null, double.PositiveInfinity);
    /// <summary>
    /// Every cell of the (2rr+1)² square around c must be in bounds, unoccupied, not blocked for
    /// the team, and have earth_kind 0; rr 1 checks 9 cells.
    /// </summary>
    public static bool _perch_free(NavGrid nav, long team, Vec2i c, long rr) { for (long dy = -rr; dy < rr + 1; dy++) for (long dx = -rr; dx < rr + 1; dx++) { var cc = c + new Vec2i(dx, dy); if (!(nav.in_bounds(cc) && nav.occupant(cc) == 0 && !nav.blocked_cell(team, cc)) || nav.earth_kind[(int)(cc.y * nav.w + cc.x)] != 0) return false; } return true; }

    /// <summary>
    /// Clears the order and the perch-related air flags before landing, then marks the dragon
    /// perched. The landing time comes from the perch config, falling back to the feed config, then
    /// 3 s.
    /// </summary>
    public void _settle(SimUnit u, Vec2 spot) { w.ai.reset_order(u); u.order = ORDER_NONE; u.goal = spot; foreach (var k in new[] { "patrol_goal", "hungry", "perch_until", "perch_near" }) u.air.erase(k);
        u.air["on_ground"] = true; u.air["perch"] = true; w.air.land_softly(u, spot, G.F(GdDictExtensions.get(pc, "land_time_s", GdDictExtensions.get(fc, "land_time_s", 3d))));
    }

    /// <summary>
    /// Once the move ends, the perch is abandoned if the dragon is not flying or ended beyond
    /// settle_r. It then waits while a landing is pending, re-searches near the spot, and settles
    /// or queues a wait.
    /// </summary>
    public void _perch_pending(SimUnit u) { var spot = (Vec2)u.air["perch_near"]; if (u.order == ORDER_NONE) { if (u.flight_phase != PHASE_FLY || u.pos.distance_to(spot) > G.F(GdDictExtensions.get(pc, "settle_r", 12d))) { u.air.erase("perch_near"); u.air.erase("six"); return; }
            if (w.air.land_waiting(u)) return; var p = perch_spot(u, spot); if (p == null) { w.air.land_wait(u); return; } u.air.erase("perch_near"); _settle(u, (Vec2)p); }
        else if (u.order != ORDER_MOVE || u.goal.distance_to(spot) > 0.5) { u.air.erase("perch_near"); u.air.erase("six"); } }

    /// <summary>
    /// Any order other than auto-targeted roam lifts the dragon off. Being hit or roaming starts
    /// one perch_s timer and emits a hop, and the dragon lifts off when that timer expires.
    /// </summary>
    public void _perch_tick(SimUnit u, bool hurt) { bool roam = u.order == ORDER_ROAM && u.auto_target; if (u.order != ORDER_NONE && !roam) { w.air.lift_off(u); return; }
        if ((hurt || roam) && !u.air.has("perch_until")) { u.air["perch_until"] = w.tick + G.I(G.F(GdDictExtensions.get(pc, "perch_s", 1d)) * w.tick_rate);
            w.emit_slot(u.owner, new GdDict { { "cmd", "perch_hop" }, { "id", u.id }, { "x", u.pos.x }, { "y", u.pos.y } }); }
        if (u.air.has("perch_until") && w.tick >= G.I(u.air["perch_until"])) w.air.lift_off(u); }

    public void _emit_xp(SimUnit u) { w.emit_slot(u.owner, xp_msg(u)); }
    /// <summary>
    /// "need" is -1 at the final stage, and "when" is the tick at which the next stage's min_age_s
    /// is met.
    /// </summary>
    public GdDict xp_msg(SimUnit u) { var rec = G.Dn(GdDictExtensions.get(info, u.id, new GdDict())); long st_ = G.I(GdDictExtensions.get(rec, "stage", 0L)); double need = st_ + 1 < stages.Count ? G.F(G.D(stages[(int)(st_ + 1)])["xp"]) : -1;
        long when = st_ + 1 < stages.Count ? G.I(GdDictExtensions.get(rec, "born", 0L)) + G.I(G.F(GdDictExtensions.get(G.D(stages[(int)(st_ + 1)]), "min_age_s", 0d)) * w.tick_rate) : 0L;
        // Updating "cat" here is what update() compares against; for example, last_fed 42.3 gives
        // bucket 9.
        if (!rec.is_empty()) rec["cat"] = G.I(G.ceilf(G.F(GdDictExtensions.get(rec, "last_fed", 0d)) / 5d));
        return new GdDict { { "cmd", "dragon_xp" }, { "id", u.id }, { "stage", st_ + 1 }, { "stages", (long)stages.Count }, { "xp", G.roundi(G.F(GdDictExtensions.get(rec, "xp", 0d))) }, { "need", G.roundi(need) }, { "gate", gate(u) }, { "last_fed", G.roundi(G.F(GdDictExtensions.get(rec, "last_fed", 0d))) }, { "hungry", G.B(GdDictExtensions.get(rec, "hungry", false)) }, { "bite", next_feed_xp(u) }, { "when", when } }; }

    /// <summary>
    /// Just the owner's dragon XP state, empty when the slot has no dragon.
    /// </summary>
    public GdArray resync_msgs(long slot) { var m = new GdArray(); var u = dragon_of(slot); if (u != null) m.Add(xp_msg(u)); return m; }

    /// <summary>
    /// The egg cost uses the first stage unit's cost, raised per death by egg_cost.
    /// </summary>
    public GdDict status(long slot) { var p = w.players[(int)slot]; var b = lair_of(slot); var u = dragon_of(slot); var d0 = !stages.is_empty() ? p.unit_def(G.S(G.D(stages[0])["key"])) : new GdDict();
        // can_lay reports "noLair" without a built lair and runs the full check otherwise.
        var s = new GdDict { { "lair", b != null ? b.id : 0L }, { "egg", egg_queued(slot) }, { "can_lay", b != null ? can_lay(p) : "noLair" }, { "egg_cost", egg_cost(p, G.Dn(GdDictExtensions.get(d0, "cost", new GdDict()))) }, { "ready", G.I(GdDictExtensions.get(ready_tick, slot, (object?)0L)) }, { "deaths", G.I(GdDictExtensions.get(deaths, slot, (object?)0L)) }, { "id", 0L }, { "keeper", has_keeper(slot) } };
        // Stage is reported 1-based.
        if (u != null) { var rec = G.D(info[u.id]); s["id"] = u.id; s["stage"] = G.I(rec["stage"]) + 1; s["xp"] = G.F(rec["xp"]);
            // "next" is the next stage's XP threshold, or -1 at the final stage.
            s["gate"] = gate(u); s["next"] = G.I(rec["stage"]) + 1 < stages.Count ? G.F(G.D(stages[(int)(G.I(rec["stage"]) + 1)])["xp"]) : -1d;
            // can_feed is true when below sat_thresh and not already eating.
            s["can_feed"] = G.F(GdDictExtensions.get(rec, "last_fed", 0d)) < G.F(GdDictExtensions.get(hc, "sat_thresh", 85d)) && !G.B(GdDictExtensions.get(rec, "hungry", false)); s["next_bite"] = next_feed_xp(u); s["last_fed"] = G.F(GdDictExtensions.get(rec, "last_fed", 0d)); s["hunger"] = G.I(GdDictExtensions.get(rec, "act", 0L)); s["hungry"] = G.B(GdDictExtensions.get(rec, "hungry", false)); s["tune"] = G.Dn(GdDictExtensions.get(G.Dn(GdDictExtensions.get(cfg, "feed_curve", GdDict.Empty)), "cost", new GdDict()));
            // The "max_hp" entry carries hp divided by max_hp, a 0–1 fraction.
            s["max_hp"] = u.hp / u.max_hp; s["perched"] = u.air.has("perch"); } return s; }

    /// <summary>
    /// Appends each record's fields in a fixed order. Flags are packed as hungry + act×2 + tick×8,
    /// so hungry true, act 1 and tick 3 give 1 + 2 + 24 = 27.
    /// </summary>
    public void hash_into(System.Collections.Generic.List<double> f) {
        foreach (var id0 in info.keys()) { var rec = G.D(info[id0]); f.Add(G.F(id0)); f.Add(G.F(rec["xp"])); f.Add(G.I(rec["stage"])); f.Add(G.F(rec["fed"])); f.Add(G.F(GdDictExtensions.get(rec, "last_fed", 0d))); f.Add(G.F(G.I(GdDictExtensions.get(rec, "hungry", false))) + G.I(GdDictExtensions.get(rec, "act", 0L)) * 2d + G.I(GdDictExtensions.get(rec, "tick", 0L)) * 8d);
            // Honor fields are added only once any honor state exists, with kills + knocks×65536
            // in one number.
            if (G.I(GdDictExtensions.get(rec, "hon_kills", 0L)) > 0 || G.I(GdDictExtensions.get(rec, "hon_knocks", 0L)) > 0 || G.I(GdDictExtensions.get(rec, "hon_tmin", -1L)) >= 0) { f.Add(G.I(GdDictExtensions.get(rec, "hon_kills", 0L)) + G.I(GdDictExtensions.get(rec, "hon_knocks", 0L)) * 65536d); f.Add(G.I(GdDictExtensions.get(rec, "hon_tmin", -1L))); f.Add(G.F(GdDictExtensions.get(rec, "hon_max", 0d))); f.Add(G.F(GdDictExtensions.get(rec, "hon_min", 0d))); }
            var u = GdDictExtensions.get(w.entities, id0, (object?)null) as SimUnit;
            // Perch state is added only while perched or moving to perch; a missing perch_near
            // reads as (-1,-1).
            if (u != null && (u.air.has("perch") || u.air.has("perch_near"))) { var pn = (Vec2)GdDictExtensions.get(u.air, "perch_near", new Vec2(-1f, -1f)); f.Add(1d + G.F(G.I(u.air.has("perch"))) * 2d); f.Add(G.I(GdDictExtensions.get(u.air, "perch_until", -1L))); f.Add(pn.x); f.Add(pn.y); } } }
}
}
