/*
 * Runs dragon air units: breath damage along a segment, claw strikes with optional splash and
 * knockback, dives, target scoring, retreat home, and wave spawning over winter spawn sectors.
 * _think_choir is the per-unit step. It starts a retreat on low health or once a stored tick is
 * reached. Otherwise it calls choose_target from time to time, which writes a target position,
 * target id and flag into u.air, and then dogfights, breathes or makes an attack run. Crowd cells
 * are cached in _crowd and rebuilt by _ensure_crowds, and spawning caps waves either by live
 * dragon count or, in coop, by a weighted load budget.
 */
using Quavira.Sim.Godot;
using System;

namespace Quavira.Sim.Sim;

/// <summary>
/// Dragons: target choice, breath and claw attacks, dives, retreat and wave spawning over the winter spawn sectors.
/// </summary>
public partial class SimAir
{
    /// <summary>
    /// Damages what lies along the segment between the two positions stored in u.air, within half
    /// the breath width. A circle query around the midpoint gathers candidates, and exact distance
    /// checks then filter them. Units may be frozen and then slowed. Enemy structures take the
    /// attack, are doused if lit and, unless their def has a non-empty entry for one key, can be
    /// iced or set burning.
    /// </summary>
    public void _breath_damage(SimUnit u)
    {
        GdDict breath = G.Dn(u.attack.get(ait.akl.gt(), new GdDict()));
        Vec2 from = (Vec2)u.air.get(ait.akl.gv(), u.pos);
        Vec2 to = (Vec2)u.air.get(ait.akl.gW(), u.pos);
        // With the default width 4 the half width is 2.
        double half_width = G.F(breath.get(ait.akl.i(), 4d)) * 0.5;
        u.air[ait.akl.HS()] = w.tick;
        Vec2 mid = (from + to) * 0.5;
        // Example: endpoints 10 apart and width 4 give reach 5 + 2 + 3 = 10, a circle covering the
        // whole segment plus a margin for unit radii.
        double reach = from.distance_to(to) * 0.5 + half_width + 3d;

        var hits = new GdArray();
        foreach (object team in w.team_hash.keys())
        {
            // Only teams hostile to u are queried, and all results collect in one array.
            if (w.is_enemy(u.team, G.I(team))) (w.team_hash[team] as SpatialHash).query(mid, reach, hits);
        }
        // Sorting by id fixes the damage order regardless of the order the spatial hash returns.
        hits.sort_custom((x, y) => (x as SimUnit).id < (y as SimUnit).id);

        // Durations are seconds scaled by tick_rate, e.g. 1.5 s at 20 ticks per second is 30
        // ticks. Zero means no freeze and so no slow either.
        long freeze = G.I(G.F(breath.get(ait.akl.HX(), 0d)) * w.tick_rate);
        long slow = G.I(G.F(breath.get(ait.akl.Hx(), 0d)) * w.tick_rate);
        GdDict upgrade = dragon_upgrade(u, ait.akl.HY(), ait.akl.Hy());
        GdDict boosted = u.attack;
        if (!upgrade.is_empty())
        {
            // The shallow duplicate keeps u.attack unchanged while one field is multiplied by the
            // upgrade factor, 1.2 by default.
            boosted = u.attack.duplicate(false);
            boosted[ait.akl.be()] = G.F(u.attack.get(ait.akl.be(), 0d)) * G.F(upgrade.get(ait.akl.Bd(), 1.2));
        }

        for (int n = 0; n < hits.Count; n++)
        {
            SimUnit s = hits[n] as SimUnit;
            // A unit is hit when its centre lies within half the width plus its own radius of the
            // segment.
            if (!s.alive || seg_dist(s.pos, from, to) > half_width + s.radius) continue;
            // Units get the boosted attack only when is_choir_ice accepts them for this upgrade,
            // and the base attack otherwise.
            w.deal_damage(s, !upgrade.is_empty() && is_choir_ice(s, upgrade) ? boosted : u.attack, u.bonus, u.owner, u.id, null);
            if (s.alive && freeze > 0L)
            {
                // Only survivors are affected. The slow starts when the freeze ends and runs for
                // the slow duration, with multiplier 0.6 by default.
                s.frozen_until = w.tick + freeze;
                s.slow_until = s.frozen_until + slow;
                s.slow_mult = G.F(breath.get(ait.akl.HZ(), 0.6));
            }
        }

        var structures = new GdArray();
        // Buildings get a wider query margin than units. _seg_rect_dist then measures against the
        // real building edges.
        w.bhash.query(mid, reach + 6d, structures);
        structures.sort_custom((x, y) => (x as SimBuilding).id < (y as SimBuilding).id);
        for (int n = 0; n < structures.Count; n++)
        {
            SimBuilding b = structures[n] as SimBuilding;
            if (!(b.alive && w.is_enemy(u.team, b.team)) || _seg_rect_dist(from, to, b) > half_width) continue;
            // Structures always take boosted, which is the same object as u.attack when there is
            // no upgrade.
            w.deal_damage(b, boosted, u.bonus, u.owner, u.id, null);
            if (!b.alive) continue;
            if (b.lit) douse(b, true);
            // Buildings whose def has a non-empty entry under this key still take damage and
            // dousing, but skip ice and burn.
            if (!G.Dn(b.def.get(ait.akl.BD(), GdDict.Empty)).is_empty()) continue;
            // maxi keeps an existing longer ice time instead of shortening it.
            if (breath.has(ait.akl.Hz())) b.iced_until = G.maxi(b.iced_until, w.tick + G.I(G.F(breath[ait.akl.Hz()]) * w.tick_rate));
            if (breath.has(ait.akl.gV()))
            {
                b.burn_until = w.tick + G.I(G.F(breath[ait.akl.gV()]) * w.tick_rate);
                b.burn_dps = G.F(breath.get(ait.akl.hA(), 5d));
                b.burn_owner = u.owner;
            }
        }
    }

    /// <summary>
    /// Projects p onto line ab and clamps the parameter to [0,1] so the nearest point stays on the
    /// segment. A segment with squared length below 0.0001 is treated as the point a. Example:
    /// a=(0,0), b=(10,0), p=(12,3) gives t=1.2, clamped to 1, so the distance to (10,0) is about
    /// 3.61.
    /// </summary>
    public static double seg_dist(Vec2 p, Vec2 a, Vec2 b)
    {
        Vec2 ab = b - a;
        double len_sq = ab.length_squared();
        if (len_sq < 0.0001) return p.distance_to(a);
        double t = G.clampf((p - a).dot(ab) / len_sq, 0d, 1d);
        return p.distance_to(a + ab * t);
    }

    /// <summary>
    /// Approximates segment-to-building distance by sampling points about one unit apart, both
    /// endpoints included, and keeping the smallest edge_distance. Example: length 3.2 gives 4
    /// steps, sampled at t=0, 0.25, 0.5, 0.75 and 1. A zero-length segment still takes one step and
    /// samples a twice.
    /// </summary>
    public double _seg_rect_dist(Vec2 a, Vec2 b, SimBuilding bd)
    {
        double best = double.PositiveInfinity;
        long steps = G.maxi(G.ceili(a.distance_to(b)), 1L);
        for (long n = 0L; n < steps + 1L; n++) best = G.minf(best, bd.edge_distance(a.lerp(b, G.F(n) / steps)));
        return best;
    }

    public void _claw(SimUnit u)
    {
        // Reset before any early return so it does not carry over the previous tick's value.
        u.activity = 0L;
        GdDict claw = G.Dn(u.def.get(ait.akl.ha(), new GdDict()));
        if (claw.is_empty() || u.cooldown > 0d) return;
        // Reach is measured from the dragon's edge: claw range (default 2) plus its own radius.
        double reach = G.F(claw.get(ait.akl.bE(), 2d)) + u.radius;
        SimEntity target = w.find_nearest_enemy(u, reach, false, true, true, false);
        // The cooldown is only spent once a damageable target has been found.
        if (target == null || !SimWorld.can_damage(claw, target)) return;
        u.cooldown = G.F(claw.get(ait.akl.gq(), 2.5));
        u.activity = 2L;
        u.air[ait.akl.HS()] = w.tick;
        // A building is aimed at its closest point, so both the facing and the splash centre lie
        // on its edge.
        Vec2 at = target is SimBuilding bld ? bld.closest_point(u.pos) : target.pos;
        u.facing = DetMath.angle(at - u.pos);
        double splash = G.F(claw.get(ait.akl.hB(), 0d));
        if (splash <= 0d)
        {
            w.deal_damage(target, claw, u.bonus, u.owner, u.id, null);
        }
        else
        {
            var near = new GdArray();
            foreach (object team in w.team_hash.keys())
            {
                if (w.is_enemy(u.team, G.I(team))) (w.team_hash[team] as SpatialHash).query(at, splash + 1d, near);
            }
            // Buildings join the same list as units, and the shared sort by id orders them
            // together.
            w.bhash.query(at, splash + 6d, near);
            near.sort_custom((x, y) => (x as SimEntity).id < (y as SimEntity).id);
            GdDict knock = w.knockback.tier(claw.get(ait.akl.HT(), ait.akl.f()));
            for (int n = 0; n < near.Count; n++)
            {
                SimEntity q = near[n] as SimEntity;
                if (q.alive && w.is_enemy(u.team, q.team) && q.edge_distance(at) <= splash)
                {
                    w.deal_damage(q, claw, u.bonus, u.owner, u.id, null);
                    // Only units are knocked back. Strength falls from 1 at the impact point to 0
                    // at the splash edge, e.g. splash 4 and edge distance 1 give 0.75.
                    if (q is SimUnit s && !knock.is_empty()) w.knockback.knock(s, u.pos, 1d - G.clampf(q.edge_distance(at) / splash, 0d, 1d), knock, u.owner, u.id);
                }
            }
        }
    }

    /// <summary>
    /// Climbs toward a configured altitude (default 6) and flies at the aim point every call. It
    /// strikes only when the cooldown has run out and the target edge is within attack range plus
    /// the dragon's radius, then sets the cooldown (default 1.8).
    /// </summary>
    public void _dive(SimUnit u, SimEntity t)
    {
        Vec2 aim = t is SimBuilding bld ? bld.closest_point(u.pos) : t.pos;
        _climb(u, _fl(u, ait.akl.gB(), 6d));
        _fly(u, aim, _speed(u), true);
        u.activity = 1L;
        if (u.cooldown <= 0d && t.edge_distance(u.pos) <= G.F(u.attack.get(ait.akl.bE(), 2d)) + u.radius)
        {
            u.cooldown = G.F(u.attack.get(ait.akl.gq(), 1.8));
            u.activity = 2L;
            u.air[ait.akl.HS()] = w.tick;
            w.deal_damage(t, u.attack, u.bonus, u.owner, u.id, null);
        }
    }

    public void _think_choir(SimUnit u)
    {
        // Retreat can start only from flight phase 0, when hp falls to a fraction of max (default
        // 0.25) or the tick reaches the value stored in u.air.
        if (u.flight_phase == 0L && (u.hp <= u.max_hp * _fl(u, ait.akl.hb(), 0.25) || w.tick >= G.I(u.air.get(ait.akl.gs(), 1073741824L))))
        {
            start_retreat(u);
        }
        else
        {
            // Adding id staggers rethinking across dragons: with interval 10, id 3 rethinks on
            // ticks 7, 17 and so on. A missing target position forces an immediate choice.
            if ((w.tick + u.id) % _think_interval == 0L || !u.air.has(ait.akl.hC())) choose_target(u);
            long target_id = G.I(u.air.get(ait.akl.hc(), 0L));
            if (target_id != 0L)
            {
                SimEntity t = w.entities.get(target_id, null) as SimEntity;
                if (t != null && t.alive)
                {
                    // A duel-capable enemy hands the whole tick to _dogfight.
                    if (can_duel(u, t) && w.is_enemy(u.team, t.team))
                    {
                        _dogfight(u, t as SimUnit);
                        return;
                    }
                    // Refreshed every tick so a moving target is tracked. Buildings use their
                    // closest point only in phase 0.
                    u.air[ait.akl.hC()] = t is SimBuilding bld && u.flight_phase == 0L ? bld.closest_point(u.pos) : t.pos;
                }
            }
            // When _air_breath_left returns true it has handled this tick and no attack run
            // follows.
            if (_air_breath_left(u)) return;
            _attack_run(u, (Vec2)u.air.get(ait.akl.hC(), u.pos), G.B(u.air.get(ait.akl.hD(), false)));
        }
    }

    /// <summary>
    /// Collects options of the form [score, tie key, position, target id] and keeps the highest
    /// score, breaking ties by the smaller key. Base scores are 100 for lit buildings with a
    /// certain def entry, 85 for a recent duel foe, 80 for remembered sightings, 70 for airborne
    /// enemies, 60 plus 2 per member for crowds, and 40 or 20 for other buildings. Each loses 0.1
    /// per unit of distance, so a lit building at 50 (95) beats an economy building at 10 (39).
    /// </summary>
    public void choose_target(SimUnit u)
    {
        double radius = G.F(cfg.get(ait.akl.hd(), 40d));
        double best_score = double.NegativeInfinity;
        long best_key = 1073741824L;
        Vec2 best_pos = u.pos;
        long best_id = 0L;
        var options = new GdArray();

        for (int n = 0; n < w.buildings.Count; n++)
        {
            SimBuilding b = w.buildings[n];
            if (b.alive && b.lit && b.def.has(ait.akl.hE()))
            {
                double dist = b.pos.distance_to(u.pos);
                // Lit buildings ignore the search radius and use their own range from the def
                // instead (default 60).
                if (dist <= G.F(G.D(b.def[ait.akl.hE()]).get(ait.akl.he(), 60d))) options.append(GdArray.Of(new object[] { 100d - dist * 0.1, b.id, b.pos, b.id }));
            }
        }

        GdDict seen = G.Dn(u.air.get(ait.akl.gb(), new GdDict()));
        // Sightings older than this many ticks (default 10 seconds) are ignored.
        long forget = G.I(G.F(cfg.get(ait.akl.hF(), 10d)) * w.tick_rate);
        foreach (object key in seen.keys())
        {
            SimEntity e = w.entities.get(key, null) as SimEntity;
            if (e != null && e.alive && w.tick - G.I(seen[key]) <= forget) options.append(GdArray.Of(new object[] { 80d - e.pos.distance_to(u.pos) * 0.1, e.id, e.pos, e.id }));
        }

        _ensure_crowds();
        long min_crowd = G.I(cfg.get(ait.akl.hf(), 5L));
        foreach (object cell in _crowd.keys())
        {
            GdArray crowd = G.A(_crowd[cell]);
            if (G.I(crowd[0]) < min_crowd) continue;
            // Mean position of the cell: summed positions divided by the member count.
            Vec2 centre = (Vec2)crowd[1] / G.F(crowd[0]);
            double dist = centre.distance_to(u.pos);
            // Target id 0 means _think_choir tracks no entity and keeps flying to the stored
            // centre.
            if (dist <= radius) options.append(GdArray.Of(new object[] { 60d + 2d * G.I(crowd[0]) - dist * 0.1, 536870912L + G.I(cell), centre, 0L }));
        }

        var nearby = new GdArray();
        w.bhash.query(u.pos, radius + 6d, nearby);
        for (int n = 0; n < nearby.Count; n++)
        {
            SimBuilding b = nearby[n] as SimBuilding;
            // Skips dead buildings, those whose owner index is not below the player count, walls,
            // and buildings whose def has either of two entries.
            if (!(b.alive && b.owner < w.players.Count && !b.is_wall && !b.def.has(ait.akl.hG())) || !G.Dn(b.def.get(ait.akl.BD(), GdDict.Empty)).is_empty()) continue;
            double dist = b.edge_distance(u.pos);
            if (dist > radius) continue;
            double base_score = ECONOMY_TYPES.has(b.type_key) ? 40d : 20d;
            options.append(GdArray.Of(new object[] { base_score - dist * 0.1, b.id, b.pos, b.id }));
        }

        // Only dragons whose def has a non-empty entry under this key consider air foes.
        if (!G.Dn(u.def.get(ait.akl.gd(), GdDict.Empty)).is_empty())
        {
            SimEntity foe = w.entities.get(G.I(u.air.get(ait.akl.hg(), 0L)), null) as SimEntity;
            // The default of -100000 makes a missing last-seen tick count as stale.
            if (foe != null && can_duel(u, foe) && w.is_enemy(u.team, foe.team) && w.tick - G.I(u.air.get(ait.akl.hH(), -100000L)) <= forget) options.append(GdArray.Of(new object[] { 85d - foe.pos.distance_to(u.pos) * 0.1, foe.id, foe.pos, foe.id }));
            for (int n = 0; n < air_units.Count; n++)
            {
                SimUnit other = air_units[n];
                if (other.alive && !ReferenceEquals(other, u) && other.airborne() && !is_falcon(other) && w.is_enemy(u.team, other.team) && other.pos.distance_to(u.pos) <= radius) options.append(GdArray.Of(new object[] { 70d - other.pos.distance_to(u.pos) * 0.1, other.id, other.pos, other.id }));
            }
        }

        for (int n = 0; n < options.Count; n++)
        {
            GdArray option = G.A(options[n]);
            double score = G.F(option[0]);
            if (score > best_score || score == best_score && G.I(option[1]) < best_key)
            {
                best_score = score;
                best_key = G.I(option[1]);
                best_pos = (Vec2)option[2];
                best_id = G.I(option[3]);
            }
        }

        // With no options, the target falls back to a keep or the stored home position, with id 0
        // and the flag false.
        if (!options.is_empty())
        {
            u.air[ait.akl.hC()] = best_pos;
            u.air[ait.akl.hc()] = best_id;
            u.air[ait.akl.hD()] = true;
        }
        else
        {
            SimEntity keep = _fallback_keep(u);
            u.air[ait.akl.hC()] = keep != null ? (object)keep.pos : u.air.get(ait.akl.gS(), u.pos);
            u.air[ait.akl.hc()] = 0L;
            u.air[ait.akl.hD()] = false;
        }
    }

    /// <summary>
    /// Prefers the live keep of the dragon's sector warden. Failing that it picks the nearest live
    /// keep of an undefeated player, or null if there is none.
    /// </summary>
    public SimEntity _fallback_keep(SimUnit u)
    {
        long warden = u.winter_sector >= 0L ? w.winter.sector_warden(u.winter_sector) : -1L;
        if (warden >= 0L)
        {
            SimEntity own = w.entities.get(w.players[(int)warden].keep_id, null) as SimEntity;
            if (own != null && own.alive) return own;
        }
        SimEntity nearest = null;
        double nearest_dist = double.PositiveInfinity;
        for (int n = 0; n < w.players.Count; n++)
        {
            SimPlayer p = w.players[n];
            SimEntity keep = w.entities.get(p.keep_id, null) as SimEntity;
            if (keep != null && keep.alive && !p.defeated && keep.pos.distance_to(u.pos) < nearest_dist)
            {
                nearest = keep;
                nearest_dist = keep.pos.distance_to(u.pos);
            }
        }
        return nearest;
    }

    public void _ensure_crowds()
    {
        // Rebuilds at most once per configured tick interval (default 20). Between rebuilds
        // callers see the cached cells.
        if (w.tick - _crowd_tick < G.I(cfg.get(ait.akl.hh(), 20L))) return;
        _crowd_tick = w.tick;
        _crowd.clear();
        double cell_size = G.F(cfg.get(ait.akl.hI(), 8d));
        for (int n = 0; n < w.units.Count; n++)
        {
            SimUnit e = w.units[n];
            // Counts only live ground units owned by a player and not sheltered.
            if (!(e.alive && e.owner < w.players.Count && !e.airborne()) || e.shelter_id != 0L) continue;
            // Key is row times 4096 plus column: cell size 8 and pos (16, 32) give 4*4096 + 2 =
            // 16386.
            long cell = G.I(e.pos.y / cell_size) * 4096L + G.I(e.pos.x / cell_size);
            GdArray crowd = G.An(_crowd.get(cell, new GdArray()));
            if (crowd.is_empty())
            {
                // Each cell entry holds [member count, sum of positions].
                crowd = GdArray.Of(new object[] { 0L, Vec2.ZERO });
                _crowd[cell] = crowd;
            }
            crowd[0] = G.I(crowd[0]) + 1L;
            crowd[1] = (Vec2)crowd[1] + e.pos;
        }
    }

    public void start_retreat(SimUnit u)
    {
        u.air[ait.akl.gP()] = true;
        u.flight_phase = 6L;
        // The health fraction is snapped to 0.01, e.g. 0.237 becomes 0.24.
        w.emit_public(new GdDict
        {
            { ait.akl.cX(), ait.akl.hi() },
            { ait.akl.F(), u.id },
            { ait.akl.bQ(), u.type_key },
            { ait.akl.bC(), G.snappedf(u.hp / u.max_hp, 0.01) },
        });
    }

    /// <summary>
    /// Flies home higher (default 12) and faster (default 1.3 times speed). Within 4 units it may
    /// store its health fraction in memory under a key built from sector and type, and then is
    /// removed through kill.
    /// </summary>
    public void _retreat_tick(SimUnit u)
    {
        Vec2 home = (Vec2)u.air.get(ait.akl.gS(), u.pos);
        u.activity = 1L;
        _climb(u, _fl(u, ait.akl.gB(), 12d));
        _fly(u, home, _speed(u) * _fl(u, ait.akl.hJ(), 1.3), true);
        if (u.pos.distance_to(home) <= 4d)
        {
            // Skipped when the dragon has no sector or its def has either of two entries.
            if (u.winter_sector >= 0L && !u.def.has(ait.akl.gp()) && !u.def.has(ait.akl.gQ())) memory[G.fmt(ait.akl.hj(), new object[] { u.winter_sector, u.type_key })] = u.hp / u.max_hp;
            u.air[ait.akl.hK()] = true;
            w.kill(u, -1L, false);
        }
    }

    /// <summary>
    /// Groups spawns by the team of each sector's warden, skipping sectors at or above the player
    /// count and sectors without a warden. Teams are sorted, and each gets dragon_cap divided by
    /// the team count, at least 1. Picks are spread over the team's spawns sorted by sector: 6
    /// spawns taking 3 use indices 1, 3 and 5.
    /// </summary>
    public GdArray pick_sectors()
    {
        var by_team = new GdDict();
        for (int n = 0; n < w.map.winter_spawns.Count; n++)
        {
            GdDict spawn = w.map.winter_spawns[n];
            long sector = G.I(spawn[ait.akl.bV()]);
            if (sector >= w.players.Count) continue;
            long warden = w.winter.sector_warden(sector);
            if (warden < 0L) continue;
            long team = w.players[(int)warden].team;
            if (!by_team.has(team)) by_team[team] = new GdArray();
            G.A(by_team[team]).append(spawn);
        }

        var picked = new GdArray();
        if (by_team.is_empty()) return picked;
        GdArray teams = by_team.keys();
        teams.sort();
        long per_team = G.maxi(1L, dragon_cap / teams.Count);
        for (int n = 0; n < teams.Count; n++)
        {
            GdArray spawns = G.A(by_team[teams[n]]);
            spawns.sort_custom((x, y) => G.I(G.D(x)[ait.akl.bV()]) < G.I(G.D(y)[ait.akl.bV()]));
            long count = spawns.Count;
            long take = G.mini(per_team, count);
            for (long m = 0L; m < take; m++) picked.append(spawns[(int)G.I((m + 0.5) * count / take)]);
        }
        return picked;
    }

    public long choir_dragons_alive()
    {
        long alive = 0L;
        for (int n = 0; n < air_units.Count; n++)
        {
            SimUnit d = air_units[n];
            // Counts live air units with owner 254.
            if (d.alive && d.owner == 254L) alive++;
        }
        return alive;
    }

    public double choir_dragon_load(GdDict weights)
    {
        double load = 0d;
        for (int n = 0; n < air_units.Count; n++)
        {
            SimUnit d = air_units[n];
            // Sums per-type weights (default 1) for live owner-254 air units whose classes have
            // this key.
            if (d.alive && d.owner == 254L && d.classes.has(ait.akl.ES())) load += G.F(weights.get(d.type_key, 1d));
        }
        return load;
    }

    /// <summary>
    /// Without coop settings, each picked sector spawns the configured count of each kind. Once
    /// live dragons reach the cap (default 12), the whole wave stops.
    /// </summary>
    public void spawn_wave(GdDict wv)
    {
        GdDict dragons = G.Dn(wv.get(ait.akl.hk(), new GdDict()));
        if (dragons.is_empty()) return;
        // Coop weights apply only when is_coop holds and the winter data provides them.
        GdDict coop = w.is_coop() ? G.Dn(G.Dn(w.data.winter.get(ait.akl.cb(), GdDict.Empty)).get(ait.akl.hk(), new GdDict())) : new GdDict();
        if (!coop.is_empty())
        {
            _spawn_wave_weighted(dragons, coop);
        }
        else
        {
            long cap = G.I(cfg.get(ait.akl.hL(), 12L));
            GdArray sectors = pick_sectors();
            for (int n = 0; n < sectors.Count; n++)
            {
                GdDict sector = G.D(sectors[n]);
                foreach (object kind in dragons.keys())
                {
                    long count = G.I(dragons[kind]);
                    for (long m = 0L; m < count; m++)
                    {
                        if (choir_dragons_alive() >= cap) return;
                        spawn_choir(G.S(kind), sector);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Spends a load budget chosen by coop difficulty (default 6), starting from the load of
    /// dragons already alive. Kinds are ordered with always-spawn kinds first, then by higher
    /// weight, then by ordinal name.
    /// </summary>
    public void _spawn_wave_weighted(GdDict dragons, GdDict cd)
    {
        GdDict weights = G.Dn(cd.get(ait.akl.HV(), new GdDict()));
        double budget = G.F(G.Dn(cd.get(ait.akl.hl(), GdDict.Empty)).get(w.coop_difficulty, 6L));
        GdDict always = G.Dn(G.Dn(G.Dn(w.data.winter.get(ait.akl.cb(), GdDict.Empty)).get(ait.akl.Gx(), new GdDict())).get(ait.akl.aS(), new GdDict()));
        GdArray kinds = dragons.keys();
        kinds.sort_custom((x, y) =>
        {
            bool x_always = always.has(x);
            bool y_always = always.has(y);
            if (x_always != y_always) return x_always;
            double x_weight = G.F(weights.get(x, 1d));
            double y_weight = G.F(weights.get(y, 1d));
            if (x_weight != y_weight) return x_weight > y_weight;
            return string.CompareOrdinal(G.S(x), G.S(y)) < 0;
        });
        GdArray sectors = pick_sectors();
        double load = choir_dragon_load(weights);
        for (int n = 0; n < kinds.Count; n++)
        {
            object kind = kinds[n];
            double weight = G.F(weights.get(kind, 1d));
            for (int s = 0; s < sectors.Count; s++)
            {
                GdDict sector = G.D(sectors[s]);
                long count = G.I(dragons[kind]);
                for (long m = 0L; m < count; m++)
                {
                    // Always-spawn kinds ignore the budget but still add to the load. Others are
                    // skipped, not stopped, so lighter kinds later can still fit. Example: budget
                    // 6, load 4, weight 1.5 spawns to 5.5, and the next one (7) is skipped. The
                    // 0.001 absorbs rounding.
                    if (!always.has(kind) && load + weight > budget + 0.001) continue;
                    spawn_choir(G.S(kind), sector);
                    load += weight;
                }
            }
        }
    }
}
