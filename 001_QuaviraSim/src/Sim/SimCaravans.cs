/*
 * Runs neutral trade convoys from one record per live caravan in `active`, keyed by unit id.
 * `update` releases convoy k once its departure tick passes, and `_depart` spawns it at the first
 * cell of a route. `think` then steers it cell by cell, dwelling at bounty cells. When a dwell
 * ends, `_market_stop` pays the site's team and any single escorting team. `_advance` moves the
 * route index and despawns the caravan at the route's end, while `on_killed` drops part of its
 * recorded cargo. `hash_into` and every payout walk lists in insertion or player order, so results
 * repeat identically.
 */
namespace Quavira.Sim.Sim;

using Quavira.Sim.Godot;

// SPEC_NEUTRAL_AI.md §3 — caravans. Deterministic neutral trader convoys that travel the map's
// `caravan_routes` (a route is a sequence of cells), dwell at each bounty stop, and pay the market's
// team a gold bounty there. Escort detection at each stop: non-worker/cart player units within the
// escort radius; a single escorting team gets the escort gold. All state is deterministic;
// order/insertion iteration only.
public class SimCaravans {
    public SimWorld w = null;
    public GdDict cfg = new();
    public bool enabled = false;

    public string unit_key = Const.UNIT_PACK_ANIMAL;
    public long next_k = 0;                       // convoys scheduled so far
    public long next_tick = -1;                   // tick of the next scheduled dispatch
    /// <summary>
    /// Field `i` is the index of the route cell being approached; it starts at 1 because the
    /// caravan spawns on cell 0.
    /// </summary>
    public GdDict active = new();              // unit id -> {k, route_key, route, bounty, i, timer,
                                                               //  carry, moved, moved_tick}
    public GdArray _tmp = new();                  // reused query buffer

    public SimCaravans(SimWorld world, GdDict c) {
        w = world; cfg = c;
        unit_key = G.S(cfg.get(Str.caravan_unit_key, Const.UNIT_PACK_ANIMAL));
        enabled = !cfg.is_empty() && !w.map.caravan_routes.is_empty() && w.data.units.has(unit_key);
    }

    /// <summary>
    /// The first departure plus k intervals is passed through `w.winter.at_tick` and clamped to at
    /// least tick 1; with default 240 s values, k = 2 uses 240 + 2·240 = 720.
    /// </summary>
    public long departure_tick(long k) => G.maxi(w.winter.at_tick(G.F(cfg.get(Str.first_departure_s, 240L))
            + k * G.F(cfg.get(Str.departure_interval_s, 240L))), 1);

    // Dispatch scheduler.
    public void update() {
        if (!enabled) return;
        // Recomputed from `next_k` on every call, so only the counter carries schedule state.
        next_tick = departure_tick(next_k);
        if (w.tick < next_tick) return;
        // When `max_active` convoys are already live, convoy k is skipped rather than delayed,
        // because `next_k` still advances.
        if (active.size() < G.I(cfg.get(Str.max_active, 2L))) _depart(next_k);
        next_k += 1;
    }

    public void _depart(long k) {
        List<GdDict> routes = w.map.caravan_routes;
        // Routes are used round-robin; with 3 routes, k = 0..2 run forward, k = 3..5 reversed, k =
        // 6..8 forward again.
        GdDict sched = routes[(int)(k % routes.Count)];
        // A copy is taken so reversing it leaves the map's route unchanged.
        GdArray keys = G.A(sched[Str.keys]).Duplicate(false);
        GdDict bounty = new();
        bool rev = (k / routes.Count) % 2 == 1;
        // Bounty indices are remapped before the reverse; on a 5-cell route, a bounty at index 1
        // moves to index 3.
        foreach (object ix in G.D(sched[Str.bounty]).keys()) bounty[rev ? keys.Count - 1 - G.I(ix) : G.I(ix)] = G.D(sched[Str.bounty])[ix];
        if (rev) keys.reverse();                   // ping-pong convoys alternate direction
        SimUnit u = w.spawn_unit(253, unit_key, w.map.cell_center((Vec2i)keys[0]));
        u.neutral = 2; u.passive = true; u.reveal = true;
        GdDict tcfg = G.D(cfg.get(Str.carry, new GdDict { { Str.gold, 200L } }));
        // Only the first resource in the carry config is placed on the unit, capped at 255, while
        // the record keeps the full config for loot.
        if (!tcfg.is_empty()) { u.carry_res = G.S(tcfg.keys()[0]); u.carry = G.minf(G.F(tcfg[u.carry_res]), 255.0); }
        // An infinite `moved` makes the first distance sample count as progress.
        active[u.id] = new GdDict {
            { Str.k, k }, { Str.route_key, G.S(sched[Str.camp_id]) }, { Str.route, keys },
            { Str.bounty, bounty }, { Str.i, 1L }, { Str.timer, 0.0 }, { Str.carry, tcfg.duplicate(false) },
            { Str.moved, double.PositiveInfinity }, { Str.moved_tick, w.tick },
        };
        GdArray route_keys = new();
        long nd = keys.Count;
        // Lists bounty site keys in the order this convoy will reach them.
        for (long i = 0; i < nd; i++) if (bounty.has(i)) route_keys.append(G.S(bounty[i]));
        w.emit_public(new GdDict { { Str.type, "caravan_depart" }, { Str.id, u.id }, { Str.route_key, G.S(sched[Str.camp_id]) },
            { Str.x, u.pos.x }, { Str.y, u.pos.y }, { Str.destination_keys, route_keys } });
    }

    // Caravan think: dwell at a bounty stop, otherwise move towards the next route cell; a caravan that
    // makes no progress for `stuck_s` skips to the following cell (§3.3).
    public void think(SimUnit u) {
        GdDict a = G.D(active.get(u.id, new GdDict()));
        // A caravan with no record is removed.
        if (a.is_empty()) { _despawn(u); return; }
        GdArray keys = G.A(a[Str.route]);
        if (G.F(a[Str.timer]) > 0) {
            u.activity = 0;
            u.order = 0;                                          // dwell: stay put at the stop
            a[Str.timer] = G.F(a[Str.timer]) - w.dt;
            // When the dwell timer runs out, the site at the current index is paid, then the
            // caravan moves on.
            if (G.F(a[Str.timer]) <= 0) { _market_stop(u, a, G.S(G.D(a[Str.bounty])[G.I(a[Str.i])])); _advance(u, a); }
            return;
        }
        long i = G.I(a[Str.i]);
        Vec2 dest = w.map.cell_center((Vec2i)keys[(int)i]);
        double arr_r = G.F(cfg.get(Str.arrive_radius, 1.5));
        double d = u.pos.distance_to(dest);
        if (d <= arr_r) {
            // Only bounty cells start a dwell; any other reached cell advances at once.
            if (G.D(a[Str.bounty]).has(i)) { a[Str.timer] = G.F(cfg.get(Str.dwell_s, 6.0)); u.clear_path(); }
            else _advance(u, a);
            return;
        }
        // Progress must beat the best distance by more than 0.5. Without that, after stuck_s ×
        // tick_rate ticks the cell is skipped; the default 25 s at 20 ticks per second is 500
        // ticks.
        if (d < G.F(a[Str.moved]) - 0.5) { a[Str.moved] = d; a[Str.moved_tick] = w.tick; }
        else if (w.tick - G.I(a[Str.moved_tick]) > G.I(G.F(cfg.get(Str.stuck_s, 25.0)) * w.tick_rate)) { _advance(u, a); return; }
        // The move order is reissued only when it changes, so the path is not cleared every think.
        if (u.order != 1 || u.goal != dest) {
            u.order = 1;
            u.goal = dest;
            u.clear_path();
        }
    }

    public void _advance(SimUnit u, GdDict a) {
        a[Str.i] = G.I(a[Str.i]) + 1;
        a[Str.moved] = double.PositiveInfinity; a[Str.moved_tick] = w.tick;
        u.clear_path();
        // Passing the last index ends the trip.
        if (G.I(a[Str.i]) >= G.A(a[Str.route]).Count) {
            w.emit_public(new GdDict { { Str.type, "caravan_end" }, { Str.id, u.id }, { Str.x, u.pos.x }, { Str.y, u.pos.y } });
            _despawn(u);
        }
    }

    public void _market_stop(SimUnit u, GdDict _c, string site_key) {
        GdDict site = w.site(site_key);
        // A missing site or one without a team gives -1, so no market payment is made.
        long t_market = !site.is_empty() ? G.I(site.get(Str.team, -1L)) : -1;
        double bgold = G.F(cfg.get(Str.bounty_gold, 40L));
        // Only team values from 0 to 252 are paid; 253 is the owner value used when spawning
        // caravans. The market payment does not depend on escorts.
        if (t_market >= 0 && t_market < 253 && bgold > 0) { _pay_team(t_market, bgold); w.emit_team(t_market, new GdDict { { Str.type, "caravan_paid" }, { Str.site, site_key }, { Str.gold, G.I(bgold) }, { Str.x, u.pos.x }, { Str.y, u.pos.y } }); }
        GdArray escort_teams = this.escort_teams(u);
        // Two or more qualifying teams cancel each other and nobody gets escort gold.
        if (escort_teams.Count == 1) {                                        // a single escorting team earns the escort gold (§3.4)
            double bgold_e = G.F(cfg.get(Str.escort_gold, 60L));
            _pay_team(G.I(escort_teams[0]), bgold_e);
            w.emit_team(G.I(escort_teams[0]), new GdDict { { Str.type, "caravan_escort_paid" }, { Str.site, site_key }, { Str.gold, G.I(bgold_e) }, { Str.x, u.pos.x }, { Str.y, u.pos.y } });
        }
        w.emit_public(new GdDict { { Str.type, "caravan_stop" }, { Str.id, u.id }, { Str.site, site_key }, { Str.team, t_market }, { Str.teams, escort_teams } });
    }

    // Teams with at least escort_min_units escorting player units within escort_radius, sorted (§3.4).
    public GdArray escort_teams(SimUnit u) {
        double er = G.F(cfg.get(Str.escort_radius, 10.0));
        long minu = G.I(cfg.get(Str.escort_min_units, 2L));
        _tmp.clear();
        w.unit_hash.query(u.pos, er, _tmp);
        GdDict teams = new();
        for (int k = 0; k < _tmp.Count; k++) {
            SimUnit o = _tmp[k] as SimUnit;
            // Units outside the exact radius are dropped because the hash query may return
            // candidates beyond it.
            if (!o.alive || o.owner >= w.players.Count || o.is_worker || o.is_cart || o.pos.distance_to(u.pos) > er) continue;
            teams[o.team] = G.I(teams.get(o.team, 0L)) + 1;
        }
        GdArray ok = new();
        foreach (object t in teams.keys()) if (G.I(teams[t]) >= minu) ok.append(G.I(t));
        // Sorting fixes the order for the emitted event and the choice of `escort_teams[0]`.
        ok.sort();
        return ok;
    }

    public void _pay_team(long team, double gold) {
        // Recipients gathered in deterministic (world.players) order (§0.2)
        List<SimPlayer> recs = new();
        // Gold is split evenly among the team's undefeated players; 60 gold across 3 players gives
        // 20 each, and a team with none pays nobody.
        for (int i = 0; i < w.players.Count; i++) { SimPlayer p = w.players[i]; if (p.team == team && !p.defeated) recs.Add(p); }
        for (int i = 0; i < recs.Count; i++) {
            SimPlayer p = recs[i];
            p.res[Str.gold] = G.F(p.res.get(Str.gold, 0.0)) + gold / recs.Count;
            p.stats[Str.caravan_gold] = G.F(p.stats.get(Str.caravan_gold, 0.0)) + gold / recs.Count;
        }
    }

    public void _despawn(SimUnit u) {
        // Removes the unit from both the caravan records and the world's entity table.
        active.erase(u.id); u.carry = 0; u.alive = false; u.hp = 0; w.entities.erase(u.id);
    }

    // death → part of the cargo dropped as loot in place + prestige penalty for the killer (§3.5/§3.6)
    public void on_killed(SimUnit u, long killer_owner) {
        // The record is removed before the empty check, so a repeated kill call finds nothing to
        // drop.
        GdDict a = G.D(active.get(u.id, new GdDict())); active.erase(u.id); u.carry = 0;
        if (a.is_empty()) return;
        GdDict inv = G.D(a[Str.carry]);
        double kf = G.F(cfg.get(Str.loot_keep_frac, 0.75));
        GdDict loot = new();
        foreach (object ri in inv.keys()) {
            // The 0.0001 keeps products like 149.99999 from flooring down; 200 gold × 0.75 drops
            // 150.
            long k = G.floori(G.F(inv[ri]) * kf + 0.0001);
            if (k > 0) { w.logistics.spawn_loot(G.S(ri), k, u.pos, 253); loot[ri] = k; }
        }
        long killer = -1;
        if (killer_owner >= 0 && killer_owner < w.players.Count) {
            killer = killer_owner; SimPlayer p = w.players[(int)killer_owner];
            // The raid penalty never takes prestige below zero.
            p.prestige = G.maxf(p.prestige - G.F(cfg.get(Str.kill_prestige_penalty, 15L)), 0);
            p.stats[Str.caravans_raided] = G.I(p.stats.get(Str.caravans_raided, 0L)) + 1;
        }
        w.emit_public(new GdDict { { Str.type, "caravan_raided" }, { Str.id, u.id }, { Str.by_player, killer },
            { Str.x, u.pos.x }, { Str.y, u.pos.y }, { Str.dropped, loot } });
    }

    public void hash_into(List<double> f) {
        f.append(next_k);
        // Hashes follow the insertion order of `active`.
        foreach (long id in active.keys()) { f.append(G.F(id)); f.append(G.F(G.D(active[id])[Str.i])); f.append(G.F(G.D(active[id])[Str.timer])); }
    }
}
