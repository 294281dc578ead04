namespace Quavira.Sim.Sim;

using Quavira.Sim.Godot;

// SPEC_NEUTRAL_AI.md §2 — deterministic neutral camps. The world generator seeds camps with a `manned`
// attribute; at round start this system materialises them as neutral units with visible guard
// units. No war, no raids — combat only when a player unit comes within range. When guards die the
// camp "rests" for a duration and then refills deterministically. Update is every 10 ticks; all index
// iteration, no hash-map randomness in logic (§0.4, §20.1).
public class SimCamps {
    public SimWorld w = null;
    public GdDict cfg = new();
    public GdDict kinds = new();
    public List<GdDict> camps = new();                       // one per seeded camp of a known kind
    public long _scan = 4;
    public GdArray _tmp = new();                              // reused query buffer

    public SimCamps(SimWorld world, GdDict c) {
        // The scan period is clamped to at least 1 so the modulo in think never divides by zero.
        w = world; cfg = c; kinds = G.D(cfg.get(Str.camp_kinds, new GdDict()));
        _scan = G.maxi(G.I(cfg.get(Str.camp_scan_period, 4L)), 1);
        // With no config, no camps are created at all, even where the map seeds them.
        if (cfg.is_empty()) return;
        foreach (GdDict seed in w.map.camps) {
            GdDict kind = G.D(kinds.get(G.S(seed[Str.kind]), new GdDict()));
            if (kind.is_empty()) continue;                    // unknown kind id → no camp there
            GdDict camp = new() {
                { Str.camp_id, G.S(seed[Str.camp_id]) }, { Str.kind, G.S(seed[Str.kind]) },
                { Str.kind_def, kind }, { Str.manned, seed[Str.manned] },
                { Str.pos, world.map.cell_center((Vec2i)seed[Str.manned]) },
                { Str.units, new GdArray() }, { Str.alerted, false },
                { Str.respawn_tick, -1L }, { Str.killed_by, -1L },
            };
            camps.Add(camp);
            // Guards are manned right away, so every camp of a known kind starts alerted if its
            // kind lists any spawnable unit.
            _man(camps.Count - 1);
        }
    }

    // Spawn the camp's guard units on a radius-2.6 ring around the camp; each guard is anchored at its
    // spawn point (home_pos).
    public void _man(long i) {
        GdDict camp = camps[(int)i]; GdDict kind = G.D(camp[Str.kind_def]);
        GdArray guards = G.A(camp[Str.units]);
        // Clearing first makes re-manning replace the guard list instead of appending to a stale
        // one.
        guards.clear();
        GdDict net = G.D(kind.get(Str.net, GdDict.Empty)); GdArray keys = net.keys();
        long total = 0;
        // The total counts every listed unit, including kinds the data lacks, so skipped kinds
        // leave gaps in the ring rather than closing it up.
        foreach (object ku in keys) total += G.I(G.D(kind[Str.net])[ku]);
        long n = 0;
        foreach (object ku in keys) {
            string kid = G.S(ku);
            if (!w.data.units.has(kid)) continue;
            long cnt = G.I(G.D(kind[Str.net])[ku]);
            for (long t = 0; t < cnt; t++) {
                // Angles are spread evenly by spawn index; for example 4 guards sit at 0, 90, 180
                // and 270 degrees. Clamping the total to 1 avoids dividing by zero.
                double ang = 6.283185307179586 * G.F(n) / G.maxf(G.F(total), 1);
                Vec2 pos = (Vec2)camp[Str.pos] + new Vec2(DetMath.cos(ang), DetMath.sin(ang)) * 2.6;
                SimUnit u = w.spawn_unit(253, kid, pos);
                u.neutral = 1; u.camp_i = i; u.home_pos = u.pos; u.facing = ang;
                guards.append(u.id);
                n += 1;
            }
        }
        // A camp whose kinds all fail to spawn stays un-alerted, and since respawn_tick is reset
        // to -1 it is never considered for respawn.
        camp[Str.alerted] = !guards.is_empty();
        camp[Str.respawn_tick] = -1L;
    }

    public void update() {
        if (w.tick % 10 != 0) return;                         // main-loop cadence (§0.4)
        long n = camps.Count;
        for (long i = 0; i < n; i++) {
            GdDict camp = camps[(int)i];
            // Only a cleared camp with a started timer that has come due is processed; alerted
            // camps and camps with a respawn_tick of -1 are skipped.
            if (G.B(camp[Str.alerted]) || G.I(camp[Str.respawn_tick]) < 0 || w.tick < G.I(camp[Str.respawn_tick])) continue;
            if (_players_near((Vec2)camp[Str.pos], G.F(G.D(camp[Str.kind_def]).get(Str.aggro_range, 16.0)))) {
                // Refilling under players is postponed by 10 seconds of ticks, and this repeats
                // for as long as players stay within aggro range.
                camp[Str.respawn_tick] = w.tick + 10 * w.tick_rate; continue;     // postpone while players are near
            }
            _man(i);
            w.emit_public(new GdDict { { Str.type, "camp_respawn" }, { Str.camp_id, camp[Str.camp_id] },
                { Str.x, ((Vec2)camp[Str.pos]).x }, { Str.y, ((Vec2)camp[Str.pos]).y } });
        }
    }

    public bool _players_near(Vec2 pos, double r) {
        _tmp.clear();
        w.unit_hash.query(pos, r, _tmp);
        for (int k = 0; k < _tmp.Count; k++) {
            SimEntity e = (SimEntity)_tmp[k];
            // An owner below the player count marks a player unit; the exact distance check trims
            // the hash query's coarser result.
            if (e.alive && e.owner < w.players.Count && e.pos.distance_to(pos) <= r) return true;
        }
        return false;
    }

    // Guard think: keep the assigned target while it is still valid, else head home; every `_scan`
    // ticks look for a threat; an idle guard that is home regenerates. (§2.4/§20.1.)
    public void think(SimUnit u) {
        if (u.camp_i < 0 || u.camp_i >= camps.Count) return;
        GdDict camp = camps[(int)u.camp_i]; GdDict def = G.D(camp[Str.kind_def]);
        Vec2 home = (Vec2)camp[Str.pos];
        double aggro = G.F(def.get(Str.aggro_range, 16.0));
        SimEntity tgt = (w.entities.get(u.target_id, null) as SimEntity);
        // Order 3 is the engaged state set by _engage.
        if (u.order == 3) {
            // Valid while the target is alive and close to home, and we haven't chased far from home.
            if (tgt != null && tgt.alive && tgt.pos.distance_to(home) <= aggro
                    && u.pos.distance_to(home) <= aggro + 2.0) return;
            _go_home(u);
        }
        // Adding the unit id staggers the scans so that guards of one camp do not all search on
        // the same tick.
        if ((w.tick + u.id) % _scan == 0) {
            // The arguments go in as leash first, then aggro, which are the opposite names from
            // the parameters of _threat.
            SimEntity e = _threat(u, home, G.F(def.get(Str.leash_radius, 9.0)), aggro);
            if (e != null) { _engage(u, e); return; }
        }
        if (u.order == 0) {
            if (u.pos.distance_to(u.home_pos) > 0.8) _go_home(u);
            else if (u.hp < u.max_hp) u.hp = G.minf(u.hp + G.F(def.get(Str.guard_regen, 0.0)) * w.dt, u.max_hp);
        }
    }

    // Nearest player unit within `aggro` of the guard that is also within `leash` of the camp.
    public SimEntity _threat(SimUnit u, Vec2 home, double aggro, double leash) {
        SimEntity best = w.find_nearest_enemy(u, aggro, false, false, u.attack.has(Str.air_evasion), false);
        if (best == null || !(best is SimUnit bu && bu.owner < w.players.Count) || best.pos.distance_to(home) > leash) return null;
        return best;
    }

    public void _engage(SimUnit u, SimEntity e) {
        // Re-engaging the same target is skipped so its path is not cleared on every scan.
        if (u.order == 3 && u.target_id == e.id) return;
        u.order = 3; u.target_id = e.id; u.auto_target = false; u.clear_path();
    }

    public void _go_home(SimUnit u) { u.order = 1; u.target_id = 0; u.goal = u.home_pos; u.clear_path(); }

    // Attacked: defend back if the ground attacker is within the camp's aggro range (+6). (§2.3)
    public void on_attacked(SimUnit u, long attacker_id) {
        if (u.camp_i < 0 || u.order == 3) return;
        SimEntity a = w.entities.get(attacker_id, null) as SimEntity;
        // Airborne attackers never provoke a guard's counterattack.
        if (a == null || !a.alive || !(a is SimUnit au && au.owner < w.players.Count) || au.airborne()) return;
        GdDict camp = camps[(int)u.camp_i];
        if (a.pos.distance_to((Vec2)camp[Str.pos]) <= G.F(G.D(camp[Str.kind_def]).get(Str.aggro_range, 16.0)) + 6.0) _engage(u, a);
    }

    // A guard died: remove from the camp list; when the whole camp is empty, start the respawn timer
    // (winter-scaled, deterministic) and emit camp_cleared. (§2.6/§2.7)
    public void on_killed(SimUnit u, long killer_owner) {
        if (u.camp_i < 0 || u.camp_i >= camps.Count) return;
        GdDict camp = camps[(int)u.camp_i]; GdArray arr = G.A(camp[Str.units]);
        arr.erase(u.id);
        // The alerted check makes the clear run once, so a later guard death cannot restart the
        // timer or pay the reward twice.
        if (!arr.is_empty() || !G.B(camp[Str.alerted])) return;
        camp[Str.alerted] = false;
        // The respawn delay is clamped to at least one tick, so a timer that has started is never
        // negative.
        camp[Str.respawn_tick] = w.tick + G.maxi(w.winter.at_tick(G.F(G.D(camp[Str.kind_def]).get(Str.respawn_s, 600L))), 1);
        GdDict kd = G.D(camp[Str.kind_def]);
        // Killers that are not players, such as neutrals or the environment, map to -1, and then
        // there is no reward.
        long ko = killer_owner >= 0 && killer_owner < w.players.Count ? killer_owner : -1;
        camp[Str.killed_by] = ko;
        GdDict givenLoot = G.D(kd.get(Str.loot, new GdDict()));
        if (ko >= 0) {
            // Clear reward goes to the killing player (§2.5).
            SimPlayer kp = w.players[(int)ko];
            foreach (object k in givenLoot.keys()) kp.add_stock(G.S(k), G.F(givenLoot[k]));
            kp.prestige += G.F(kd.get(Str.prestige, 0.0));
            kp.stats[Str.camps_cleared] = G.I(kp.stats.get(Str.camps_cleared, 0L)) + 1;
        }
        w.emit_public(new GdDict {
            { Str.type, "camp_cleared" }, { Str.camp_id, camp[Str.camp_id] }, { Str.kind, camp[Str.kind] },
            { Str.by_player, ko }, { Str.by_team, ko >= 0 ? w.players[(int)ko].team : -1 },
            { Str.x, ((Vec2)camp[Str.pos]).x }, { Str.y, ((Vec2)camp[Str.pos]).y },
            { Str.loot, ko >= 0 ? givenLoot : new GdDict() }, { Str.respawn_tick, camp[Str.respawn_tick] },
        });
    }

    public GdArray state() {
        GdArray @out = new();
        for (int i = 0; i < camps.Count; i++) { GdDict c = camps[i]; @out.append(GdArray.Of(c[Str.camp_id], G.B(c[Str.alerted]), G.I(c[Str.respawn_tick]))); }
        return @out;
    }

    public void hash_into(List<double> f) {
        for (int i = 0; i < camps.Count; i++) { GdDict c = camps[i];
            // Each camp adds two values in list order; the order must stay stable for the hash to
            // be deterministic.
            f.append(G.F(G.A(c[Str.units]).Count)); f.append(G.F(c[Str.respawn_tick])); }
    }
}
