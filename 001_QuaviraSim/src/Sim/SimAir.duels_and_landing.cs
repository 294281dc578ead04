/*
 * Runs a unit's air combat and landing: melee passes and a phased ranged attack for flyers,
 * anti-air and chain-tower targeting and firing for buildings, projectile hits that can force a
 * flyer down, and the search for a free landing cell. Nearly all per-unit state sits in the u.air
 * dictionary next to flight_phase and phase_t. Phase 1 counts down before the attack, phase 2 is
 * the active attack, and phase 3 is a descent. _dogfight starts phase 1 and _air_breath_tick
 * advances phases 1 and 2. ground and land_softly put a unit into phase 3, and lift_off moves
 * phase 3 to phase 5.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim {

public partial class SimAir {

    // ---- dogfight ---------------------------------------------------------

    public void _dogfight(SimUnit u, SimUnit t) {
        // c is the attack's sub-dictionary under that key, or an empty dictionary when there is
        // none, and an empty c disables the ranged branch below.
        var a = D(u.def[ait.akl.gd()]); var c = G.Dn(u.attack.get(ait.akl.gt(), new GdDict()));
        double speed = _speed(u); u.air[ait.akl.hZ()] = t.id;
        var gap = t.pos - u.pos; double dist = gap.length();
        // off is the absolute bearing error, wrapped to [-π, π], so facing 350° with the target at
        // 10° gives 20°, not 340°.
        double off = absf(wrapf(DetMath.angle(gap) - u.facing, -Math.PI, Math.PI));
        // While the phased attack is underway the unit trails the target at 40% speed and skips
        // melee entirely.
        if (u.flight_phase == 1 || u.flight_phase == 2) {
            u.activity = 2;
            _fly(u, t.pos, speed * 0.4, true); _climb(u, t.altitude);
            _air_breath_tick(u, t); return;
        }
        u.activity = 1; _climb(u, t.altitude); _fly(u, t.pos, speed, true);
        // Engagement distance is measured edge to edge: the base value (default 2.5) plus both
        // radii.
        double eng = F(a.get(ait.akl.bE(), 2.5)) + u.radius + t.radius;
        // Ranged start window: distance between max(eng, half of c's range) and 90% of that range,
        // facing within 20°, and no cooldown. With range 10 and eng 3 the window is 5 to 9.
        if (!c.is_empty() && F(a.get(ait.akl.hz(), 0.0)) > 0 && u.cooldown <= 0
            && dist >= maxf(eng, F(c.get(ait.akl.gx(), 10.0)) * 0.5)
            && dist <= F(c.get(ait.akl.gx(), 10.0)) * 0.9 && off <= deg_to_rad(20)) {
            // Phase 1 lasts half of c's value, so the default 1.2 gives 0.6 s.
            u.flight_phase = 1; u.phase_t = F(c.get(ait.akl.gX(), 1.2)) * 0.5;
            // The stored target id is what _air_breath_left later looks up each tick.
            u.air[ait.akl.gR()] = t.id; u.air[ait.akl.HS()] = w.tick;
            w.emit_public(new GdDict { { ait.akl.cX(), ait.akl.IA() }, { ait.akl.F(), u.id }, { ait.akl.Ia(), t.id } });
        } else if (dist <= eng && absf(u.altitude - t.altitude) <= 4
            && w.tick >= I(u.air.get(ait.akl.IB(), 0L))) {
            // Next melee tick is now + max(seconds × tick_rate, 1). For example, 2.0 s at 20
            // ticks/s gives 40 ticks, and the max keeps the gap at least one tick.
            u.air[ait.akl.IB()] = w.tick + maxi(I(F(a.get(ait.akl.gq(), 2.0)) * w.tick_rate), 1);
            u.activity = 2; u.air[ait.akl.HS()] = w.tick;
            w.deal_damage(t, a, u.bonus, u.owner, u.id);
        }
    }

    public void _air_breath_tick(SimUnit u, SimUnit t) {
        var c = G.Dn(u.attack.get(ait.akl.gt(), new GdDict()));
        // phase_t counts down in both phases. In phase 1 it is the delay, and in phase 2 the
        // remaining attack time.
        u.phase_t -= w.dt;
        if (u.flight_phase == 1) {
            if (u.phase_t <= 0) {
                u.flight_phase = 2; u.phase_t = F(c.get(ait.akl.gA(), 2.0));
                // Starting the pulse timer at 0 makes the first pulse fire on the first phase-2
                // tick, since 0 - dt ≤ 0.
                u.air[ait.akl.gu()] = 0.0;
            }
            return;
        }
        // Target behind: the flame stops at once, half recharge.
        if (t != null && t.alive && absf(wrapf(DetMath.angle(t.pos - u.pos) - u.facing, -Math.PI, Math.PI)) > Math.PI / 2) {
            u.phase_t = 0;
            // Half the attack's cooldown value applies, so the default 8 gives 4.
            breath_cd(u, F(u.attack.get(ait.akl.gq(), 8.0)) * 0.5);
            // Removing the target key makes the next _air_breath_left call return false.
            u.flight_phase = 0; u.air.Remove(ait.akl.gR());
            return;
        }
        // The pulse timer drops by dt each tick and fires a damage pulse when it reaches zero.
        u.air[ait.akl.gu()] = F(u.air.get(ait.akl.gu(), 0.0)) - w.dt;
        if (F(u.air[ait.akl.gu()]) <= 0) {
            // Adding the interval instead of resetting keeps pulses evenly spaced when dt
            // overshoots. With the default interval, -0.02 becomes 0.48.
            u.air[ait.akl.gu()] = F(u.air[ait.akl.gu()]) + F(c.get(ait.akl.gw(), 0.5));
            u.air[ait.akl.HS()] = w.tick;
            if (t != null && t.alive && t.airborne() && w.is_enemy(u.team, t.team)) {
                var gap = t.pos - u.pos;
                // The hit cone (35°) is wider than the 20° cone needed to start. Range is measured
                // to the target's edge.
                if (gap.length() - t.radius <= F(c.get(ait.akl.gx(), 10.0))
                    && absf(wrapf(DetMath.angle(gap) - u.facing, -Math.PI, Math.PI)) <= deg_to_rad(35)) {
                    var hit = u.attack.duplicate();
                    // The damage dictionary takes one field from the def's sub-dictionary (default
                    // 0.5) before damage is dealt.
                    hit[ait.akl.BH()] = F(D(u.def[ait.akl.gd()]).get(ait.akl.hz(), 0.5));
                    w.deal_damage(t, hit, u.bonus, u.owner, u.id);
                }
            }
        }
        // Running the full duration ends in the full cooldown, not the halved one.
        if (u.phase_t <= 0) {
            u.flight_phase = 0;
            breath_cd(u, F(u.attack.get(ait.akl.gq(), 8.0)));
            u.air.Remove(ait.akl.gR());
        }
    }

    public bool _air_breath_left(SimUnit u) {
        // Returns false and clears the target key unless a target was recorded and the unit is in
        // phase 1 or 2.
        if (!u.air.ContainsKey(ait.akl.gR()) || (u.flight_phase != 1 && u.flight_phase != 2)) {
            u.air.Remove(ait.akl.gR()); return false;
        }
        // During the attack the unit flies straight ahead along its facing and climbs toward its
        // ceiling (default 12) instead of steering at the target.
        u.activity = 2; _fly(u, u.pos + DetMath.dir(u.facing) * 10.0, _speed(u), false);
        _climb(u, _fl(u, ait.akl.gB(), 12.0));
        // If the target entity is gone the lookup yields null. _air_breath_tick then skips the
        // behind check and damage but still runs down phase_t.
        var te = w.entities.get(I(u.air[ait.akl.gR()]), null) as SimEntity;
        _air_breath_tick(u, te as SimUnit);
        return true;
    }

    // ---- air defence ------------------------------------------------------

    public void update_aa(SimBuilding b) {
        // half is the building's half width, which is added to ranges so reach counts from the
        // footprint edge.
        b.cooldown = maxf(b.cooldown - w.dt, 0); GdDict a = b.attack; double half = b.rect.size.x * 0.5;
        // A priority target replaces the current one only when it passes _aa_valid.
        if (b.prio_id != 0) {
            var pt = w.bsys.prio_target(b);
            if (pt != null && pt.id != b.target_id && _aa_valid(b, pt, half)) b.target_id = pt.id;
        }
        SimEntity t = w.entities.TryGetValue(b.target_id, out var _t1) ? _t1 as SimEntity : null;
        if (!_aa_valid(b, t, half)) {
            b.target_id = 0;
            // Scans for a new target are staggered by building id. With _scan_interval 5, id 3
            // scans on ticks 2, 7, 12 and so on.
            if ((w.tick + b.id) % _scan_interval != 0) return;
            t = w.find_nearest_enemy(b, F(a[ait.akl.bE()]) + half, false, false, true, false);
            if (!_aa_valid(b, t, half)) return;
            b.target_id = t.id;
        }
        // The target is kept while cooling down or suppressed. Only firing waits.
        if (b.cooldown > 0 || w.bsys.suppressed(b)) return;
        b.cooldown = F(a[ait.akl.gq()]);
        var eff = a;
        // The tech multiplier applies only for a valid owner index with techs. When k is 1, the
        // shared attack dictionary is passed unchanged.
        if (b.owner < w.players.Count && !w.players[(int)b.owner].techs.is_empty()) {
            double k = w.players[(int)b.owner].tech_value(b.classes, ait.akl.be(), w.data.techs, ait.akl.f());
            if (k != 1.0) { eff = a.duplicate(); eff[ait.akl.be()] = F(a[ait.akl.be()]) * k; }
        }
        w.spawn_projectile(b, t, aa_shot(b, eff), b.bonus);
    }

    public bool _aa_valid(SimBuilding b, SimEntity t, double half) {
        // Valid means an alive, visible enemy unit whose edge distance lies within [min_range,
        // attack_range + half].
        if (!(t != null && t.alive && t is SimUnit && w.is_enemy(b.team, t.team)) || !w.visible_to_team(b.team, t)) return false;
        double gap = t.edge_distance(b.pos);
        return gap <= attack_range(b.attack, t) + half && gap >= min_range(b.attack, t);
    }

    /** Every harpoon_every-th shot of an owner with the tech becomes a harpoon. */
    public GdDict aa_shot(SimEntity src, GdDict atk) {
        // Buildings count shots in aa_shots, and units count them in u.air. n is the shot count
        // including this shot.
        long n = 0;
        if (src is SimBuilding sb) { sb.aa_shots++; n = sb.aa_shots; }
        else if (src is SimUnit us) { n = I(us.air.get(ait.akl.Ib(), 0L)) + 1; us.air[ait.akl.Ib()] = n; }
        // With the tech, shots numbered n % harpoon_every == 0 become harpoons. For example, every
        // 4 gives shots 4, 8, 12.
        if (src.owner < w.players.Count && w.players[(int)src.owner].techs.ContainsKey(ait.akl.Gy())
            && n % harpoon_every == 0) {
            // The harpoon flag is set on the duplicate, not on atk.
            var h = atk.duplicate(); h[ait.akl.IC()] = true; return h;
        }
        return atk;
    }

    // ---- projectile hook --------------------------------------------------

    public void on_projectile_hit(SimUnit u, SimProjectile pr) {
        if (B(pr.attack.get(ait.akl.gD(), false))) {
            // Records the tick of the latest flagged hit from each source id, then stores the
            // dictionary back on the unit.
            var bm = Dn(u.air.get(ait.akl.gb(), new GdDict()));
            bm[pr.source_id] = w.tick; u.air[ait.akl.gb()] = bm;
        }
        bool hi = u.airborne() || u.low_pass;
        // A harpoon grounds without any roll, provided the unit is high, past its immunity tick
        // and lacks both def keys.
        if (B(pr.attack.get(ait.akl.IC(), false)) && hi && w.tick >= u.harpoon_immune_until
            && !u.def.ContainsKey(ait.akl.gp()) && !u.def.ContainsKey(ait.akl.gQ())) {
            ground(u, pr.source_id);
        } else if (pr.attack.ContainsKey(ait.akl.Ic()) && hi && w.tick >= u.harpoon_immune_until
            && chainable(u) && chain_roll(pr.source_id, I(pr.attack[ait.akl.Ic()]), u.id) < F(pr.attack.get(ait.akl.ID(), 0.2))
                * (u.low_pass ? F(Dn(cfg.get(ait.akl.Hg(), GdDict.Empty)).get(ait.akl.Id(), 2.0)) : 1.0)) {
            // Chained grounding passes hold (default 10) and immunity (default 8) from the attack.
            ground(u, pr.source_id, F(pr.attack.get(ait.akl.gj(), 10.0)), F(pr.attack.get(ait.akl.IE(), 8.0)), true);
        }
    }

    // ---- landing ----------------------------------------------------------

    public void land_softly(SimUnit u, Vec2 spot, double land_s) {
        // Clears any landing wait and stores spot, duration and a starting altitude of at least
        // 0.5, then enters phase 3.
        u.air.Remove(ait.akl.Ie()); u.air[ait.akl.gi()] = true; u.air[ait.akl.gJ()] = spot;
        u.air[ait.akl.gh()] = land_s; u.air[ait.akl.gI()] = maxf(u.altitude, 0.5);
        u.flight_phase = 3; u.phase_t = land_s; u.air[ait.akl.gY()] = false;
    }

    public double land_radius(SimUnit u) {
        // Uses a per-type radius from config, falling back to 1.5 × the unit radius.
        return F(Dn(Dn(cfg.get(ait.akl.IF(), GdDict.Empty)).get(ait.akl.CE(), GdDict.Empty))
            .get(u.type_key, u.radius * 1.5));
    }

    /// <summary>
    /// Returns a Vec2 or null. The target is tried first, then square rings of growing cell radius,
    /// returning the nearest passing cell of the first ring that has one.
    /// </summary>
    public object find_landing(SimUnit u, Vec2 target, long search_r = -1, SimBuilding anchor = null,
                               double max_edge = double.PositiveInfinity) {
        var land = Dn(cfg.get(ait.akl.IF(), new GdDict()));
        var nav = w.nav; long team = w.nav_team(u); double lr = land_radius(u);
        var c0 = nav.to_cell(target);
        // rr is the footprint radius in cells, ceil(lr / cs) with a minimum of 1; lr 3 with cs 2
        // gives 2. budget caps land_ok calls and starts one below the config value.
        long rr = maxi(ceili(lr / nav.cs), 1), budget = I(land.get(ait.akl.If(), 200L)) - 1;
        // With an anchor, every spot must lie within max_edge of the anchor's edge.
        if ((anchor == null || anchor.edge_distance(target) <= max_edge) && land_ok(u, nav, team, c0, target, rr, lr))
            return target;
        long sr = search_r >= 0 ? search_r : I(land.get(ait.akl.IG(), 10L));
        for (long r = 1; r < sr + 1; r++) {
            var best = new Vec2i(-1, -1); double bd = double.PositiveInfinity;
            for (long dy = -r; dy < r + 1; dy++)
                for (long dx = -r; dx < r + 1; dx++) {
                    // Only the ring's perimeter cells are visited, since inner cells were covered
                    // by smaller rings.
                    if (absi(dx) != r && absi(dy) != r) continue;
                    var c = c0 + new Vec2i(dx, dy);
                    if (!nav.in_bounds(c)) continue;
                    var p = nav.cell_center(c); double d2 = p.distance_squared_to(target);
                    // Cells no closer than the current best are skipped without spending budget.
                    if (d2 >= bd || budget <= 0) continue;
                    if (anchor != null && anchor.edge_distance(p) > max_edge) continue;
                    budget--;
                    if (land_ok(u, nav, team, c, p, rr, lr)) { best = c; bd = d2; }
                }
            if (best.x >= 0) return nav.cell_center(best);
            // Once the budget is spent, later rings are never tried.
            if (budget <= 0) return null;
        }
        return null;
    }

    /// <summary>
    /// Fails if any footprint cell is out of bounds, occupied, blocked for the team, has nonzero
    /// earth_kind or slope above the limit (default 80). It also fails when more than maxs (default
    /// 2) ground units overlap the spot.
    /// </summary>
    public bool land_ok(SimUnit u, NavGrid nav, long team, Vec2i c, Vec2 p, long rr, double lr) {
        var land = Dn(cfg.get(ait.akl.IF(), new GdDict()));
        long max_slope = I(land.get(ait.akl.Ig(), 80L));
        for (long dy = -rr; dy < rr + 1; dy++)
            for (long dx = -rr; dx < rr + 1; dx++) {
                // The rr² + rr bound rounds the disc outward. For rr 1, diagonals (2 ≤ 2) are
                // included.
                if (dx * dx + dy * dy > rr * rr + rr) continue;
                var cc = c + new Vec2i(dx, dy);
                if (!nav.in_bounds(cc) || nav.occupant(cc) != 0 || nav.blocked_cell(team, cc)
                    || nav.earth_kind[(int)(cc.y * nav.w + cc.x)] != 0) return false;
                if (w.map.slope_at(cc) > max_slope) return false;
            }
        long maxs = I(land.get(ait.akl.IH(), 2L));
        var nearby = new GdArray();
        // Every team's hash is queried into the same array.
        foreach (var key in w.team_hash.keys()) (w.team_hash[key] as SpatialHash).query(p, lr + 2, nearby);
        long obstacles = 0;
        for (int i = 0; i < nearby.Count; i++)
            if (nearby[i] is SimUnit oth && oth != u && oth.alive && !oth.is_air && oth.pos.distance_to(p) <= lr + oth.radius)
                if (++obstacles > maxs) return false;
        return true;
    }

    public void land_wait(SimUnit u) {
        // The slot event fires only when no wait is pending, so repeated calls during a wait do
        // not re-emit.
        if (!u.air.ContainsKey(ait.akl.Ie()) && u.owner >= 0 && u.owner < w.players.Count)
            w.emit_slot(u.owner, new GdDict { { ait.akl.cX(), ait.akl.Ih() }, { ait.akl.F(), u.id },
                { ait.akl.bx(), u.pos.x }, { ait.akl.gn(), u.pos.y } });
        // The wait ends max(seconds × tick_rate, 1) ticks from now, with a default of 1.5 s.
        u.air[ait.akl.Ie()] = w.tick + maxi(I(F(Dn(cfg.get(ait.akl.IF(), GdDict.Empty)).get(ait.akl.II(), 1.5)) * w.tick_rate), 1);
    }
    public bool land_waiting(SimUnit u) => w.tick < I(u.air.get(ait.akl.Ie(), 0L));

    public void lift_off(SimUnit u) {
        foreach (var k in new[] { ait.akl.gk(), ait.akl.gL(), ait.akl.Ii(), ait.akl.IJ(), ait.akl.Ij(), ait.akl.Ie() }) u.air.Remove(k);
        // Only units in a soft landing continue past this point.
        if (!u.air.ContainsKey(ait.akl.gi())) return;
        if (u.flight_phase == 3) {
            double ceil = _fl(u, ait.akl.gB(), 12.0);
            u.flight_phase = 5;
            // The climb-back time scales with the remaining height. With default 2.0, altitude 3
            // and ceiling 12, phase_t is 2.0 × 0.75 = 1.5.
            u.phase_t = _fl(u, ait.akl.gM(), 2.0) * clampf(1 - u.altitude / maxf(ceil, 0.01), 0, 1);
        } else if (u.flight_phase == 4) u.phase_t = 0;
    }
    public static long soft_act(SimUnit u) {
        // The first key present wins.
        if (u.air.ContainsKey(ait.akl.gk())) return 3;
        if (u.air.ContainsKey(ait.akl.gL())) return 8;
        return 0;
    }

    public void ground(SimUnit u, long by, double? hold_s = null, double? immune_s = null, bool chained = false) {
        // A value of -1 means no value was given.
        double hold = hold_s.GetValueOrDefault(-1), immune = immune_s.GetValueOrDefault(-1);
        foreach (var k in new[] { ait.akl.gi(), ait.akl.gJ(), ait.akl.gh(), ait.akl.gI(), ait.akl.gk(),
            ait.akl.gL(), ait.akl.Ii(), ait.akl.IJ(), ait.akl.Ij(), ait.akl.gj(), ait.akl.gO(),
            ait.akl.gl(), ait.akl.gR(), ait.akl.Ie() }) u.air.Remove(k);
        if (u.air.ContainsKey(ait.akl.HL())) _sweep_drop(u);
        // The upgrade applies to chained grounding or when no hold was given. It scales hold
        // (given or default 6) by 0.5 and immunity (given or default 20) by 1.5, so a chained 10/8
        // becomes 5/12.
        if (chained || hold < 0) {
            var up = dragon_upgrade(u, ait.akl.IK(), ait.akl.Ik());
            if (!up.is_empty()) {
                hold = (hold > 0 ? hold : _fl(u, ait.akl.gK(), 6.0)) * F(up.get(ait.akl.IL(), 0.5));
                immune = (immune >= 0 ? immune : _fl(u, ait.akl.go(), 20.0)) * F(up.get(ait.akl.Il(), 1.5));
            }
        }
        // Without an upgrade and with no explicit values, neither key is stored.
        if (hold > 0) u.air[ait.akl.gj()] = hold;
        if (immune >= 0) u.air[ait.akl.gO()] = immune;
        if (chained) u.air[ait.akl.gl()] = by;
        // Descent time defaults to 1.0.
        u.flight_phase = 3; u.phase_t = _fl(u, ait.akl.gh(), 1.0);
        u.air[ait.akl.gY()] = false;
        var ev = new GdDict { { ait.akl.cX(), ait.akl.IM() }, { ait.akl.F(), u.id }, { ait.akl.gN(), by }, { ait.akl.bx(), u.pos.x }, { ait.akl.gn(), u.pos.y } };
        if (chained) { ev[ait.akl.Ic()] = true; ev[ait.akl.Im()] = hold; }
        w.emit_public(ev);
    }

    // ---- chain lightning --------------------------------------------------

    public static bool chainable(SimUnit u)
        => u.classes.has<object>(ait.akl.ES()) && !u.classes.has<object>(ait.akl.gc()) && !u.def.ContainsKey(ait.akl.gp());

    /** Deterministic hash of match seed, source, shot and target, normalized to [0,1).
     *  All arithmetic mod 2^32. */
    public double chain_roll(long src_id, long shot, long target_id) {
        // Each input is masked to 32 bits, XOR-folded into the hash and remixed. The result
        // depends only on seed and arguments, so every simulation rolls the same value.
        long h = _mix32(w.match_seed & 0xffffffffL);
        h = _mix32(h ^ (src_id & 0xffffffffL));
        h = _mix32(h ^ (shot & 0xffffffffL));
        h = _mix32(h ^ (target_id & 0xffffffffL));
        return F(h) / 4294967296.0;
    }

    public static long _mix32(long v) {
        long a = v & 0xffffffffL;
        // a stays below 2^32 and the constant below 2^27, so the product fits in a long before the
        // mask.
        a = ((a >> 16) ^ a) * 0x045d9f3bL & 0xffffffffL;
        a = ((a >> 16) ^ a) * 0x045d9f3bL & 0xffffffffL;
        return ((a >> 16) ^ a) & 0xffffffffL;
    }

    public static double chain_cooldown(GdDict def) {
        var atk = Dn(def.get(ait.akl.aY(), new GdDict()));
        // An explicit value is used as is. Otherwise the base (default 2.0) is divided by the
        // rate, floored at 0.05, so 2.0 / 0.4 gives 5.0.
        if (atk.ContainsKey(ait.akl.gq())) return F(atk[ait.akl.gq()]);
        return F(Dn(def.get(ait.akl.ax(), GdDict.Empty)).get(ait.akl.gq(), 2.0))
            / maxf(F(atk.get(ait.akl.IN(), 0.4)), 0.05);
    }

    public string set_chain_mode(SimBuilding b, bool on) {
        if (!b.def.ContainsKey(ait.akl.aY())) return ait.akl.In();
        if (!b.built) return ait.akl.IO();
        // Setting the current mode again returns the same result as a successful switch.
        if (b.chain_mode == on) return ait.akl.f();
        b.chain_mode = on; b.target_id = 0;
        // Switching clears the target and imposes at least the config delay (default 2.0).
        b.cooldown = maxf(b.cooldown, F(D(b.def[ait.akl.aY()]).get(ait.akl.Io(), 2.0)));
        return ait.akl.f();
    }

    public void update_chain(SimBuilding b) {
        b.cooldown = maxf(b.cooldown - w.dt, 0);
        var atk = D(b.def[ait.akl.aY()]);
        // Reach is the config range scaled by range_mult, plus half the building width.
        double range = F(atk.get(ait.akl.gE(), 24.0)) * w.winter.range_mult + b.rect.size.x * 0.5;
        if (b.prio_id != 0) {
            var pt = w.bsys.prio_target(b);
            if (pt != null && pt.id != b.target_id && _chain_valid(b, pt, range)) b.target_id = pt.id;
        }
        SimUnit t = w.entities.TryGetValue(b.target_id, out var _c1) ? _c1 as SimUnit : null;
        if (!_chain_valid(b, t, range)) {
            b.target_id = 0;
            if ((w.tick + b.id) % _scan_interval != 0) return;
            t = _chain_target(b, range);
            if (t == null) return;
            b.target_id = t.id;
        }
        if (b.cooldown > 0 || w.bsys.suppressed(b)) return;
        // A lower tower_rate lengthens the cooldown, floored at 0.05. For example, 5 / 0.5 gives
        // 10.
        b.cooldown = chain_cooldown(b.def) / maxf(w.winter.tower_rate, 0.05);
        b.aa_shots++;
        // The shot number goes under the key on_projectile_hit reads, so each shot rolls
        // independently per target.
        var shot = atk.duplicate(); shot[ait.akl.Ic()] = b.aa_shots;
        chain_launch(b, t, shot, Dn(atk.get(ait.akl.BJ(), new GdDict())), range);
    }

    /** Flyers and low passes must be chainable; ground units only while pouncing. */
    public bool _chain_valid(SimEntity b, SimEntity t, double reach) {
        if (!(t != null && t.alive && t is SimUnit)) return false;
        var u = t as SimUnit;
        // High targets must be chainable. Ground targets qualify only with pounce data and when
        // w.pounce.chain_target accepts them.
        if (u.airborne() || u.low_pass) return chainable(u) && w.is_enemy(b.team, u.team)
            && u.edge_distance(b.pos) <= reach && w.visible_to_team(b.team, u);
        return !u.pounce_def.is_empty() && w.pounce.chain_target(u) && w.is_enemy(b.team, u.team)
            && u.edge_distance(b.pos) <= reach && w.visible_to_team(b.team, u);
    }

    /** Nearest valid target among air units and pouncers (lowest edge distance,
     *  immune targets get a distance penalty, ties -> lowest id). */
    public SimUnit _chain_target(SimEntity b, double reach) {
        SimUnit best = null; double bd = double.PositiveInfinity;
        for (int i = 0; i < air_units.Count; i++) {
            var u = air_units[i];
            if (!_chain_valid(b, u, reach)) continue;
            // Immune targets get +1000, so they win only when nothing else is valid. Ties go to
            // the lowest id.
            double eff = u.edge_distance(b.pos) + (w.tick < u.harpoon_immune_until ? 1000.0 : 0.0);
            if (eff < bd || (eff == bd && best != null && u.id < best.id)) { best = u; bd = eff; }
        }
        for (int i = 0; i < w.pounce.lions.Count; i++) {
            var u = w.pounce.lions[i];
            if (!_chain_valid(b, u, reach)) continue;
            // Pouncers use held_immune instead of harpoon immunity.
            double eff = u.edge_distance(b.pos) + (w.tick < u.held_immune ? 1000.0 : 0.0);
            if (eff < bd || (eff == bd && best != null && u.id < best.id)) { best = u; bd = eff; }
        }
        return best;
    }
}
}
