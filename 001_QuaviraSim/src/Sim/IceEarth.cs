/*
 * Runs two tick-driven systems for the units of team 254. SimIceCracks wears down buildings. Every
 * interval ticks it walks all buildings and counts team-254 ground units and friendly defenders
 * near each one. It keeps two dictionaries keyed by building id, one for crack level and one for
 * HP taken, and cracks or closes each building accordingly. SimIceShield schedules casts for
 * registered singers and places wards on the nearest eligible team-254 units. Its absorb method
 * takes damage out of a ward before it reaches the unit. Singers touched by a change are marked
 * dirty, and their ward state is broadcast in batches. Both classes append their counters and
 * dictionary contents to a list of doubles through hash_into.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

// Ice cracks: a standing candidate structure pressed by enough ice-team ground units loses hit
// points at a rate that ramps up over ramp_s, never below floor_pct of its max. A friendly ground
// defender nearby closes the crack at close_mult and slowly restores what was taken. Inert when
// cfg.enabled is false.
public class SimIceCracks
{
    public SimWorld w = null;
    public GdDict cfg = new GdDict();
    public bool enabled = false;
    // options
    public long interval = 20;
    public double pressure_r = 12.0;
    public long min_chorus = 2;
    public double guard_r = 15.0;
    public double ramp_s = 20.0;
    public double dps_pct = 0.006;
    public double floor_pct = 0.3;
    public double heal_pct = 0.012;
    public double close_mult = 2.0;
    public GdArray classes = new GdArray();
    public GdDict level = new GdDict();     // [bid] -> seconds cracked (0..ramp)
    public GdDict lost = new GdDict();      // [bid] -> frost HP taken, not yet re-welded
    public double total_lost = 0.0;
    public double total_healed = 0.0;
    /// <summary>
    /// Counts buildings that moved from uncracked to cracked. While it is zero, hash_into adds
    /// nothing.
    /// </summary>
    public long started = 0;
    public GdArray _tmp = new GdArray();

    public SimIceCracks(SimWorld world, GdDict c)
    {
        w = world;
        cfg = c;
        // An empty config disables the system, even though "enabled" itself defaults to true.
        enabled = !c.is_empty() && B(c.get("enabled", true));
        // Converts seconds to ticks. For example, 1.0 s at a tick rate of 20 gives 20. The value
        // is clamped to at least 1, so the modulo in update never divides by zero.
        interval = maxi(I(F(c.get("interval_s", 1.0)) * w.tick_rate), 1);
        pressure_r = F(c.get("pressure_radius", 12.0));
        min_chorus = I(c.get("min_chorus", 2L));
        guard_r = F(c.get("guard_radius", 15.0));
        // Kept at 0.1 or more because _crack divides by it.
        ramp_s = maxf(F(c.get("ramp_s", 20.0)), 0.1);
        dps_pct = F(c.get("dps_pct", 0.006));
        floor_pct = F(c.get("floor_pct", 0.3));
        heal_pct = F(c.get("heal_pct", 0.012));
        close_mult = F(c.get("close_mult", 2.0));
        classes = An(c.get("classes", new GdArray { "fort", "factory" }));
    }

    public bool candidate(SimBuilding b)
    {
        // Only finished, living, non-eid buildings whose owner index is below the player count
        // qualify.
        if (!(b.alive && b.built && !b.is_eid && b.owner < w.players.Count)) return false;
        if (b.earth_kind != 0) return false;
        for (int i = 0; i < classes.Count; i++)
            if (b.classes.has(classes[i])) return true;
        return false;
    }

    public bool cracked(SimBuilding b)
    {
        return !level.is_empty() && F(level.get(b.id, 0.0)) > 0.0;
    }

    // walk the standing structures once per interval: a guarded cracked structure closes,
    // an unguarded one pressed by at least min_chorus ice-team ground units cracks further
    public void update()
    {
        if (!enabled || w.tick % interval != 0) return;
        // Seconds elapsed since the last pass: interval ticks times the per-tick w.dt.
        double dt = interval * w.dt;
        var h = w.team_hash.get(254L, null) as SpatialHash;
        if (h == null) return;
        for (int i = 0; i < w.buildings.Count; i++) {
            SimBuilding b = w.buildings[i];
            if (!candidate(b)) continue;
            bool has = level.has(b.id);
            // Half the longer side of the rect is added to the query radii. This way a circle
            // around the centre still reaches every unit that passes the edge-distance test.
            double reach = maxf(b.rect.size.x, b.rect.size.y) * 0.5;
            long ch = _count_chorus(h, b, reach);
            // Skips buildings that are neither pressed enough nor already cracked. A cracked
            // building with too few pressers and no guard keeps its level and loses nothing.
            if (ch < min_chorus && !has) continue;
            bool gd = _guarded(b, reach);
            // A guard takes priority over pressure. A guarded building that is not cracked is left
            // untouched.
            if (gd) { if (has) _close(b, dt); }
            else if (ch >= min_chorus) _crack(b, dt, has);
        }
    }

    /// <summary>
    /// Stops counting at min_chorus, so the result never exceeds it. Callers only compare it
    /// against min_chorus.
    /// </summary>
    public long _count_chorus(SpatialHash wh, SimBuilding b, double reach)
    {
        // _tmp is scratch space shared with _guarded. Each query clears it first, so the two calls
        // must not overlap.
        _tmp.clear();
        wh.query(b.pos, pressure_r + reach + 1.0, _tmp);
        long n = 0;
        for (int i = 0; i < _tmp.Count; i++) {
            var u = _tmp[i] as SimUnit;
            if (u == null || !u.alive || u.is_air) continue;
            // The query uses a loose radius with one unit of slack. The exact filter is the
            // distance from the building's edge.
            if (b.edge_distance(u.pos) > pressure_r) continue;
            n++;
            if (n >= min_chorus) return n;
        }
        return n;
    }

    public bool _guarded(SimBuilding b, double reach)
    {
        // Defenders are looked up in the building's own team hash.
        SpatialHash wh = w.team_hash.get(b.team, null) as SpatialHash;
        if (wh == null) return false;
        _tmp.clear();
        wh.query(b.pos, guard_r + reach + 1.0, _tmp);
        for (int i = 0; i < _tmp.Count; i++) {
            var u = _tmp[i] as SimUnit;
            // Workers, air units, garrisoned or sheltered units, and non-player owners never count
            // as guards.
            if (u == null || !u.alive || u.is_worker || u.is_air) continue;
            if (u.garrison_id != 0 || u.shelter_id != 0) continue;
            if (u.owner >= w.players.Count) continue;
            if (b.edge_distance(u.pos) <= guard_r) return true;
        }
        return false;
    }

    public void _crack(SimBuilding b, double dt, bool has)
    {
        // The level grows by dt and is capped at ramp_s, so damage ramps linearly and then holds.
        double lv = minf(F(level.get(b.id, 0.0)) + dt, ramp_s);
        level[b.id] = lv;
        if (!has) {
            started++;
            w.emit_team(b.team, new GdDict { { "type", "ice_crack" }, { "building", b.id },
                { "owner", b.owner }, { "x", b.pos.x }, { "y", b.pos.y } });
        }
        // Worked example with max_hp 1000, dt 1, level 10 and ramp 20: 0.006·1000·1·0.5 = 3 HP.
        // The second term stops HP at the floor of 300. At hp 301 only 1 is taken.
        double dps = minf(dps_pct * b.max_hp * dt * lv / ramp_s,
            b.hp - floor_pct * b.max_hp);
        // At or below the floor nothing is taken and last_damage_tick is not touched.
        if (dps <= 0.0) return;
        b.hp -= dps;
        b.last_damage_tick = w.tick;
        lost[b.id] = F(lost.get(b.id, 0.0)) + dps;
        total_lost += dps;
    }

    public void _close(SimBuilding b, double dt)
    {
        // Indexes the level directly because update only calls this method when an entry exists.
        // The level falls close_mult times faster than it rose.
        double lv = maxf(F(level[b.id]) - dt * close_mult, 0.0);
        double l = F(lost.get(b.id, 0.0));
        // Healing is limited three ways: by the rate, by the HP still owed, and by the missing HP.
        // For example, with max_hp 1000 and dt 1, at most 12 HP is restored per pass.
        double heal = minf(minf(heal_pct * b.max_hp * dt, l), b.max_hp - b.hp);
        if (heal > 0.0) {
            b.hp += heal;
            l -= heal;
            total_healed += heal;
        }
        // The entry is dropped once the level reaches zero and either everything is repaid or HP
        // is full. In the full-HP case any unpaid remainder is discarded.
        if (lv <= 0.0 && (l <= 0.0 || b.hp >= b.max_hp)) {
            level.erase(b.id);
            lost.erase(b.id);
        } else {
            level[b.id] = lv;
            lost[b.id] = l;
        }
    }

    public void on_killed(SimEntity e)
    {
        // Clears crack state when a building dies, so a recycled id never inherits a crack.
        if (level.is_empty() || !(e is SimBuilding)) return;
        level.erase(e.id);
        lost.erase(e.id);
    }

    public void hash_into(List<double> f)
    {
        // Keys are written in dictionary iteration order, so that order must match across peers
        // for the values to agree.
        if (started == 0) return;
        f.append(started);
        f.append(total_lost);
        f.append(total_healed);
        f.append(level.size());
        foreach (object k in level.keys()) {
            f.append(I(k));
            f.append(F(level[k]));
            f.append(F(lost.get(k, 0.0)));
        }
    }
}

// Ice shields: a singer periodically lays hit-point wards over nearby ice-team ground units.
// A ward soaks damage first (fire_mult more from fire), and ward casts, breaks, losses and
// hit-point shares are reported to all players.
public class SimIceShield
{
    public SimWorld w = null;
    /// <summary>
    /// Slot 1 counts this singer's casts. A value of zero marks the first cast, which may fill up
    /// to the full cap.
    /// </summary>
    public GdDict singers = new GdDict();   // [id] -> [next_sing_tick, casts]
    public GdDict wards = new GdDict();     // [id] -> [absorb, max, singer_id]
    public GdDict _dirty = new GdDict();    // [singer_id] -> true
    /// <summary>
    /// Filled by think. It is reported on the ticks when think does not re-evaluate.
    /// </summary>
    public GdDict _holding = new GdDict();  // [id] -> true: parked near its wards
    public GdArray _tmp = new GdArray();
    public long casts = 0;
    public long breaks = 0;
    public long falls = 0;
    public double absorbed = 0.0;

    public SimIceShield(SimWorld world) { w = world; }

    /// <summary>
    /// Converts seconds to ticks, never fewer than one.
    /// </summary>
    public long _ticks(double s) { return maxi(I(s * w.tick_rate), 1); }

    public static GdDict cfg(SimUnit u) { return Dn(u.def.get("ice_shield", GdDict.Empty)); }

    public void register(SimUnit u)
    {
        // The first cast is scheduled first_sec after registration.
        if (u.def.has("ice_shield"))
            singers[u.id] = new GdArray { w.tick + _ticks(F(cfg(u).get("first_sec", 2.0))), 0L };
    }

    public bool active() { return !wards.is_empty(); }

    public SimUnit _alive(long id)
    {
        var e = w.entities.get(id, null) as SimEntity;
        // Returns null for missing, dead or non-unit entities.
        return e != null && e.alive && e is SimUnit ? e as SimUnit : null;
    }

    public void update()
    {
        foreach (object k in singers.keys()) {
            SimUnit u = _alive(I(k));
            if (u == null) { drop(I(k), u); continue; }
            GdArray st = A(singers[k]);
            if (w.tick < I(st[0])) continue;
            GdDict c = cfg(u);
            long n = cast(u);
            // After a cast that placed wards, the next try waits interval_sec. After a cast that
            // placed none, it waits only retry_sec.
            st[0] = w.tick + _ticks(n > 0 ? F(c.get("interval_sec", 8.0)) : F(c.get("retry_sec", 1.0)));
        }
        // Every 25 ticks, wards on units that are gone are purged.
        if (!wards.is_empty() && w.tick % 25 == 0)
            foreach (object k in wards.keys()) {
                if (_alive(I(k)) != null) continue;
                _dirty[I(A(wards[k])[2])] = true;    // only a standing owner is told
                wards.erase(k);
            }
        // Dirty singers are flushed at most once every 10 ticks, which batches many absorb calls
        // into one message per singer.
        if (!_dirty.is_empty() && w.tick % 10 == 0) _sync();
    }

    /// <summary>
    /// Scans every ward, so the cost grows with the total number of wards.
    /// </summary>
    public GdArray wards_of(long singer)
    {
        var ids = new GdArray();
        foreach (object k in wards.keys())
            if (I(A(wards[k])[2]) == singer) ids.append(I(k));
        return ids;
    }

    public long cast(SimUnit u)
    {
        GdDict c = cfg(u);
        GdArray st = A(singers[u.id]);
        long s = wards_of(u.id).size();
        long cap = I(c.get("max_wards", 10L));
        // The first cast fills up to the cap, and later casts add at most recast_wards. For
        // example, with cap 10, 4 live wards and recast_wards 3: min(6, 3) = 3.
        long n = mini(cap - s, I(st[1]) == 0 ? cap : I(c.get("recast_wards", 3L)));
        if (n <= 0) return 0;
        double radius = F(c.get("radius", 12.0));
        var h = w.team_hash.get(254L, null) as SpatialHash;
        if (h == null) return 0;
        _tmp.clear();
        h.query(u.pos, radius + 1.0, _tmp);
        var cand = new GdArray();
        for (int i = 0; i < _tmp.Count; i++) {
            var v = _tmp[i] as SimUnit;
            // Targets must be team-254 ground units that are not yet warded, are not bosses or
            // singers, and have a positive range.
            if (v == null || !v.alive || v == u || v.owner != 254L) continue;
            if (v.is_air || wards.has(v.id)) continue;
            if (v.def.has("map_boss") || v.def.has("ice_shield") || w.winter.boss_keys.has(v.type_key)) continue;
            if (F(v.def.get("range", 1.0)) <= 0.0) continue;
            // The target's own radius is added, so large units at the edge still count.
            double r = radius + v.radius;
            if (v.pos.distance_squared_to(u.pos) > r * r) continue;
            cand.append(v);
        }
        if (cand.is_empty()) return 0;
        var cp = u.pos;
        // Sorts nearest first and breaks ties by id, so equal distances order the same way every
        // run.
        cand.sort_custom((x, y) => {
            var ua = (SimUnit)x; var ub = (SimUnit)y;
            float da = ua.pos.distance_squared_to(cp), db = ub.pos.distance_squared_to(cp);
            return da == db ? ua.id < ub.id : da < db;
        });
        n = mini(n, cand.size());
        double p = F(c.get("hp_pct", 0.35));
        double lo = F(c.get("floor_hp", 20.0)), hi = F(c.get("ceil_hp", 250.0));
        var ids = new GdArray();
        var hps = new GdArray();
        for (long i = 0; i < n; i++) {
            var v = (SimUnit)cand[(int)i];
            // For example, max_hp 400 at 0.35 gives 140. A max_hp of 40 gives 14, which is raised
            // to the floor of 20.
            double a = roundf(clampf(v.max_hp * p, lo, hi));
            wards[v.id] = new GdArray { a, a, u.id };
            ids.append(v.id);
            // New wards are reported at 100 percent.
            hps.append(100L);
        }
        st[1] = I(st[1]) + 1;
        casts++;
        w.emit_public(new GdDict { { "type", "ice_shield" }, { "id", u.id },
            { "x", u.pos.x }, { "y", u.pos.y }, { "ids", ids }, { "hp", hps } });
        return n;
    }

    /// <summary>
    /// Returns the damage left after the ward: 0 while the ward holds, or the overflow once it
    /// breaks.
    /// </summary>
    public double absorb(SimUnit u, double m, GdDict atk, long attacker_id, long src_owner)
    {
        object g = wards.get(u.id, null);
        if (g == null || m <= 0.0) return m;
        GdArray gg = A(g);
        long sg = I(gg[2]);
        SimUnit s = _alive(sg);
        double mul = 1.0;
        // The fire multiplier applies only while the singer that owns the ward is alive.
        if (s != null && SimPaleKing.is_fire(w, w.winter.pale, atk, attacker_id, src_owner))
            mul = F(cfg(s).get("fire_mult", 1.5));
        double soak = m * mul;
        _dirty[sg] = true;
        // For example, ward 100, m 50, mul 1.5: soak is 75, the ward drops to 25, and 0 is
        // returned. With m 80 instead, soak is 120, the ward breaks, and (120 − 100)/1.5 ≈ 13.3
        // passes through.
        if (soak < F(gg[0])) {
            gg[0] = F(gg[0]) - soak;
            absorbed += m;
            return 0.0;
        }
        // Divides by mul to convert the overflow back to raw damage, so the multiplier only speeds
        // up the break.
        double rest = (soak - F(gg[0])) / mul;
        absorbed += m - rest;
        wards.erase(u.id);
        breaks++;
        w.emit_public(new GdDict { { "type", "ice_broken" }, { "id", u.id }, { "singer", sg },
            { "x", u.pos.x }, { "y", u.pos.y } });
        return rest;
    }

    public double ward_of(SimUnit u)
    {
        object g = wards.get(u.id, null);
        return g != null ? F(A(g)[0]) : 0.0;
    }

    public void on_killed(SimUnit u)
    {
        // When a singer dies, all its wards go with it. When a warded unit dies, only its singer
        // is marked for resync.
        if (singers.has(u.id)) drop(u.id, u);
        else if (wards.has(u.id)) { _dirty[I(A(wards[u.id])[2])] = true; wards.erase(u.id); }
    }

    public void drop(long id, SimUnit u)
    {
        singers.erase(id);
        _holding.erase(id);
        _dirty.erase(id);
        GdArray gone = wards_of(id);
        for (int i = 0; i < gone.Count; i++) wards.erase(gone[i]);
        // Falls back to an entity lookup for the position. If nothing is found, it reports -1
        // coordinates.
        if (u == null) u = w.entities.get(id, null) as SimUnit;
        falls++;
        w.emit_public(new GdDict { { "type", "ice_fall" }, { "id", id },
            { "x", u != null ? u.pos.x : -1.0 }, { "y", u != null ? u.pos.y : -1.0 },
            { "ids", gone } });
    }

    public void _sync()
    {
        foreach (object k in _dirty.keys()) {
            // Singers that were dropped after being marked are skipped.
            if (!singers.has(k)) continue;
            var ids = new GdArray();
            var hps = new GdArray();
            foreach (object wk in wards.keys()) {
                GdArray gg = A(wards[wk]);
                if (I(gg[2]) != I(k)) continue;
                ids.append(I(wk));
                // Percent is rounded up and clamped to 1..100, with the divisor at least 1. For
                // example, 25 of 140 gives 17.9, reported as 18.
                hps.append(clampi(I(ceilf(F(gg[0]) / maxf(F(gg[1]), 1.0) * 100.0)), 1, 100));
            }
            w.emit_public(new GdDict { { "type", "ice_shield_sync" }, { "id", I(k) },
                { "ids", ids }, { "hp", hps } });
        }
        _dirty.clear();
    }

    public bool think(SimUnit u, long retarget)
    {
        // Re-evaluates only on ticks staggered by unit id. Between those ticks it returns the
        // previous holding state.
        if ((w.tick + u.id) % maxi(retarget, 1) != 0) return _holding.has(u.id);
        _holding.erase(u.id);
        if (!singers.has(u.id)) return false;
        double gr = F(cfg(u).get("guard_r", 7.0));
        // Any enemy within vision plus guard_r releases the singer back to normal behaviour.
        if (w.find_nearest_enemy(u, u.vision + gr, false, true, true, false) != null) return false;
        GdArray hs = wards_of(u.id);
        if (hs.is_empty()) return false;
        var cen = Vec2.ZERO;
        double n = 0;
        for (int i = 0; i < hs.Count; i++) {
            SimUnit v = _alive(I(hs[i]));
            if (v == null) continue;
            cen += v.pos;
            n += 1;
        }
        if (n == 0) return false;
        // The centroid of the living warded units. The check above guarantees the divisor is
        // nonzero.
        Vec2 mid = cen / n;
        // The offset is applied along y by the sector's side times guard_r. With no side entry it
        // defaults to −guard_r.
        double side = F(w.winter.sector_side.get(u.winter_sector, -1L));
        var hold = mid + new Vec2(0, side * gr);
        Vec2 ws = w.map.world_size();
        // Keeps the point 0.6 inside the map bounds.
        hold = new Vec2(clampf(hold.x, 0.6, ws.x - 0.6), clampf(hold.y, 0.6, ws.y - 0.6));
        _holding[u.id] = true;
        u.target_id = 0;
        // Within 2 units (squared distance 4) the singer stays put.
        if (u.pos.distance_squared_to(hold) < 4.0) return true;
        // The move is reissued only when the order or the goal has changed by more than 2 units,
        // so the path is not cleared every evaluation.
        if (u.order != 1 || u.goal.distance_squared_to(hold) > 4.0) {
            u.order = 1;
            u.goal = hold;
            u.clear_path();
        }
        return true;
    }

    /// <summary>
    /// Builds one ice_shield message per singer that has wards. Positions are reported as -1 and
    /// the crack_only flag is set.
    /// </summary>
    public GdArray resync_msgs()
    {
        var msgs = new GdArray();
        foreach (object k in singers.keys()) {
            var ids = new GdArray();
            var hps = new GdArray();
            foreach (object wk in wards.keys()) {
                GdArray gg = A(wards[wk]);
                if (I(gg[2]) != I(k)) continue;
                ids.append(I(wk));
                hps.append(clampi(I(ceilf(F(gg[0]) / maxf(F(gg[1]), 1.0) * 100.0)), 1, 100));
            }
            if (ids.is_empty()) continue;
            msgs.append(new GdDict { { "type", "ice_shield" }, { "id", I(k) },
                { "x", -1.0 }, { "y", -1.0 }, { "ids", ids }, { "hp", hps },
                { "crack_only", true } });
        }
        return msgs;
    }

    public void hash_into(List<double> f)
    {
        if (singers.is_empty() && wards.is_empty() && casts == 0) return;
        f.append(singers.size());
        f.append(wards.size());
        f.append(casts);
        f.append(breaks);
        f.append(falls);
        f.append(absorbed);
        foreach (object k in singers.keys()) {
            f.append(F(k));
            f.append(F(A(singers[k])[0]));
            f.append(F(A(singers[k])[1]));
        }
        foreach (object k in wards.keys()) {
            GdArray gg = A(wards[k]);
            f.append(F(k));
            f.append(F(gg[0]));
            f.append(F(gg[2]));
        }
    }
}
