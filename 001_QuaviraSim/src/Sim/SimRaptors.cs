/*
 * Runs the behaviour of raptor air units, which circle near a base, dive at ground units and
 * either strike them or lift them and drop them some distance away. think is the per-tick entry:
 * while carrying it hands control to _carry_tick, otherwise it picks targets through _target,
 * which scores candidates with can_grab and guards. _grab links bird and victim in the carries and
 * carried dictionaries and freezes the victim with the HOLD timers. release and on_killed undo
 * that link through _forget, after which the victim's drop is handled by the knockback system.
 */
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

public class SimRaptors
{
    public const long HOLD = 0x40000000L;   // "no timer", Int64-safe sentinel

    public SimWorld w = null;

    /// <summary>
    /// Maps bird id to the id of the unit it holds, and carried maps it back; the two are always
    /// written and erased together.
    /// </summary>
    public GdDict carries = new GdDict();

    public GdDict carried = new GdDict();

    public long grabs = 0L;

    public long drops = 0L;

    public long early_drops = 0L;

    /// <summary>
    /// Scratch buffer reused by every spatial query in guards, so it is cleared before each query.
    /// </summary>
    public GdArray _tmp = new GdArray();


    public SimRaptors(SimWorld world)
    {
        w = world;
    }

    public static bool is_raptor(SimUnit u) { return u.def.has(ait.akl.gQ()); }

    public long alive_count()
    {
        long n = 0L;
        for (int u_i = 0; u_i < w.air.air_units.Count; u_i++) { SimUnit u = w.air.air_units[u_i]; if (u.alive && u.def.has(ait.akl.gQ())) n++; }
        return n;
    }

    public SimUnit spawn(string key, Vec2 @base, double side, long sector)
    {
        GdDict def = D(w.data.units[key]);
        Vec2 ws = w.map.world_size();
        long i = alive_count();
        // The x offset cycles through -7, 0 and 7 as the live raptor count grows, spreading birds
        // that share a base; side sets which way the y offset goes.
        Vec2 p = @base + new Vec2(F(i % 3L - 1L) * 7.0, side * F(Dn(def.get(ait.akl.gC(), GdDict.Empty)).get(ait.akl.hM(), 30.0)));
        p = new Vec2(clampf(p.x, 2.0, ws.x - 2.0), clampf(p.y, 2.0, ws.y - 2.0));
        SimUnit u = w.spawn_unit(254L, key, p);
        u.pos = p; u.prev_pos = p; u.goal = p;
        u.winter_sector = sector;
        double wm = w.winter != null ? w.winter.unit_mult : 1.0;
        // The winter multiplier scales hp and attack damage only when it differs from 1 and the
        // unit key is not exempt; attack is duplicated first so the change does not reach the
        // dictionary shared with other units.
        if (!is_equal_approx(wm, 1.0) && !w.winter.strength_exempt.has(key))
        {
            u.max_hp = roundf(u.max_hp * wm); u.hp = u.max_hp;
            u.attack = u.attack.duplicate(false); u.attack[ait.akl.be()] = F(u.attack[ait.akl.be()]) * wm;
        }
        u.facing = side < 0.0 ? (PI / 2.0) : (-PI / 2.0);
        u.air[ait.akl.gS()] = p;
        // Sets the tick after which think switches the bird into flight phase 6 and stops hunting;
        // the default is 150 seconds.
        u.air[ait.akl.gs()] = w.tick + I(SimAir._fl(u, ait.akl.gT(), 150.0) * w.tick_rate);
        w.emit_public(new GdDict { { ait.akl.cX(), ait.akl.YX() }, { ait.akl.F(), u.id }, { ait.akl.bV(), sector }, { ait.akl.bQ(), key }, { ait.akl.bx(), p.x }, { ait.akl.gn(), p.y } });
        return u;
    }

    public bool can_grab(SimUnit v, GdDict g)
    {
        if (!v.alive || v.owner >= w.players.size() || v.is_air || v.is_cart || v.shelter_id != (long)0) return false;
        if (v.climb_t > 0.0) return false;  // mid-wall
        if (!v.ladder_def.is_empty() || !v.pounce_def.is_empty() || v.def.has(ait.akl.Li()) || v.kb_until > w.tick) return false;
        // rope-held climbers are up; the strongbird does not fish people off ropes
        if (!v.rope_def.is_empty() && w.rope.busy(v)) return false;
        return A(g.get(ait.akl.Yx(), GdArray.Of(new object[] { ait.akl.Hv() }))).has(S(v.def.get(ait.akl.HV(), ait.akl.f())));
    }

    public void think(SimUnit u)
    {
        GdDict g = D(u.def[ait.akl.gQ()]);
        if (carries.has(u.id)) { _carry_tick(u, g); return; }
        if (w.tick >= I(u.air.get(ait.akl.gs(), HOLD))) { u.air[ait.akl.gP()] = true; u.flight_phase = (long)6; return; }
        // Retargeting is staggered by unit id so each bird re-scans once every 10 ticks instead of
        // all birds on the same tick.
        if ((w.tick + u.id) % 10L == 0L || !u.air.has(ait.akl.hC())) _target(u, g);
        SimUnit t = w.entities.get(I(u.air.get(ait.akl.hc(), 0L)), null) as SimUnit;
        bool cur = B(u.air.get(ait.akl.gQ(), false));
        // A target that died, took shelter, is being knocked back or can no longer be grabbed
        // while marked as a grab forces an immediate re-scan.
        if (t != null && (!t.alive || t.shelter_id != (long)0 || t.kb_until > w.tick || (cur && !can_grab(t, g)))) { _target(u, g); t = w.entities.get(I(u.air.get(ait.akl.hc(), 0L)), null) as SimUnit; cur = B(u.air.get(ait.akl.gQ(), false)); }
        Vec2 pt = (Vec2)u.air.get(ait.akl.hC(), u.pos);
        if (t != null) pt = t.pos;
        u.activity = 1L;
        w.air._fly(u, pt, w.air._speed(u), true);
        double dh = F(g.get(ait.akl.YY(), 1.6));
        // Within the approach range the bird sinks to the target's altitude plus the hover offset;
        // otherwise it climbs toward its cruise height.
        if (t != null && u.pos.distance_to(pt) < F(g.get(ait.akl.Yy(), 9.0))) _sink(u, t.altitude + dh);
        else w.air._climb(u, SimAir._fl(u, ait.akl.gB(), 9.0));
        if (t == null || u.cooldown > 0.0 || t.edge_distance(u.pos) > F(u.attack.get(ait.akl.bE(), 1.4)) + u.radius) return;
        // A grab requires the grab flag, an elapsed re-dock cooldown, altitude no more than 1 unit
        // above the hover height and can_grab still holding; otherwise the bird makes a normal
        // strike.
        if (cur && w.tick >= I(u.air.get(ait.akl.YZ(), 0L)) && u.altitude <= t.altitude + dh + 1.0 && can_grab(t, g))
        {
            _grab(u, t, g);
        }
        else
        {
            if (t.kb_until > w.tick) return;
            u.cooldown = F(u.attack.get(ait.akl.gq(), 1.6)); u.activity = 2L;
            w.deal_damage(t, u.attack, u.bonus, u.owner, u.id);
        }
    }

    public void _sink(SimUnit u, double target)
    {
        double m = w.air._climb_mps * w.dt;
        // Moves altitude toward target by at most one climb step and never overshoots it.
        u.altitude = u.altitude < target ? minf(u.altitude + m, target) : maxf(u.altitude - m, target);
    }

    public void _target(SimUnit u, GdDict g)
    {
        double r = F(g.get(ait.akl.hd(), 60.0));
        // Whether grabbing is allowed is checked once per scan; before the re-dock tick every
        // candidate scores as a plain strike.
        bool port = w.tick >= I(u.air.get(ait.akl.YZ(), 0L));
        SimUnit best = null; double bw = double.NegativeInfinity; bool bg = false;
        for (int u_i = 0; u_i < w.units.Count; u_i++)
        {
            SimUnit v = w.units[u_i];
            if (!v.alive || v.owner >= w.players.size() || v.is_air || v.shelter_id != (long)0 || v.kb_until > w.tick) continue;
            double d = v.pos.distance_to(u.pos);
            if (d > r) continue;
            double s = 100.0 - d; bool gd = port && can_grab(v, g);
            // Example with defaults: a grabbable worker 20 units away with 2 guards scores 300 -
            // 20 + 60 - 2 * 25 = 290, against 80 for a non-grab target at the same distance.
            if (gd) { s = F(g.get(ait.akl.Yz(), 300.0)) - d; if (v.is_worker) s += F(g.get(ait.akl.yA(), 60.0)); if (v.classes.has(ait.akl.FG())) s += F(g.get(ait.akl.ya(), 40.0)); if (v.garrison_id != (long)0) s += F(g.get(ait.akl.yB(), 30.0)); s -= F(g.get(ait.akl.yb(), 25.0)) * F(guards(v, F(g.get(ait.akl.uo(), 10.0)))); }
            // Equal scores go to the lower unit id, so the choice does not depend on the order of
            // the unit list.
            if (best == null || s > bw || (s == bw && v.id < best.id)) { best = v; bw = s; bg = gd; }
        }
        if (best != null) { u.air[ait.akl.hC()] = best.pos; u.air[ait.akl.hc()] = best.id; u.air[ait.akl.gQ()] = bg; }
        else { SimEntity keep = w.air._fallback_keep(u); u.air[ait.akl.hC()] = keep != null ? (object)keep.pos : u.air.get(ait.akl.gS(), u.pos); u.air[ait.akl.hc()] = 0L; u.air[ait.akl.gQ()] = false; }
    }

    public long guards(SimUnit v, double r)
    {
        long g = 0L;
        _tmp.clear(); (w.team_hash[v.team] as SpatialHash).query(v.pos, r, _tmp);
        // Counts armed units of v's team within r, excluding v itself.
        for (int i = 0; i < _tmp.Count; i++) { SimUnit e = _tmp[i] as SimUnit; if (e != null && e != v && e.alive && F(e.attack.get(ait.akl.BH(), 0.0)) > 0.0 && e.pos.distance_to(v.pos) <= r) g++; }
        for (int i = 0; i < w.air.air_units.Count; i++) { SimUnit e = w.air.air_units[i]; if (e.alive && e.team == v.team && SimAir.is_falcon(e) && e.pos.distance_to(v.pos) <= r) g++; }
        // Buildings are searched 8 units wider and measured by edge distance, so a large building
        // counts when its wall is near.
        _tmp.clear(); w.bhash.query(v.pos, r + 8.0, _tmp);
        for (int i = 0; i < _tmp.Count; i++) { SimBuilding e = _tmp[i] as SimBuilding; if (e != null && e.alive && e.built && e.team == v.team && F(e.attack.get(ait.akl.BH(), 0.0)) > 0.0 && e.edge_distance(v.pos) <= r + 8.0) g++; }
        return g;
    }

    public void _grab(SimUnit u, SimUnit t, GdDict g)
    {
        u.cooldown = F(u.attack.get(ait.akl.gq(), 1.6)); u.activity = 2L;
        w.deal_damage(t, u.attack, u.bonus, u.owner, u.id);
        // A victim killed by the grab strike is not carried, but the re-dock cooldown is still
        // set.
        if (!t.alive) { u.air[ait.akl.YZ()] = w.tick + I(F(g.get(ait.akl.yC(), 16.0)) * w.tick_rate); return; }
        long was = t.garrison_id;
        if (was != (long)0) w.knockback._off_wall(t);
        // HOLD on both knockback timers keeps the victim out of normal movement and out of every
        // grab and target check for the whole carry.
        t.clear_path(); t.kb_land = HOLD; t.kb_until = HOLD;
        t.activity = 0L;
        Vec2 h = (Vec2)u.air.get(ait.akl.gS(), u.pos);
        Vec2 dx = h - t.pos;
        // If the bird's spawn point is almost on the victim, the bird's facing gives the carry
        // direction instead.
        dx = dx.length_squared() > 0.0001 ? dx.normalized() : DetMath.dir(u.facing);
        Vec2 ws = w.map.world_size();
        Vec2 dp = t.pos + dx * F(g.get(ait.akl.yc(), 12.0));
        u.air[ait.akl.yD()] = new Vec2(clampf(dp.x, 1.0, ws.x - 1.0), clampf(dp.y, 1.0, ws.y - 1.0));
        // The bird's hp at grab time is kept so _carry_tick can measure damage taken during the
        // carry.
        u.air[ait.akl.yd()] = u.hp;
        u.air[ait.akl.yE()] = w.tick + I(F(g.get(ait.akl.ye(), 6.0)) * w.tick_rate);
        carries[u.id] = t.id; carried[t.id] = u.id;
        grabs++;
        w.emit_public(new GdDict { { ait.akl.cX(), ait.akl.yF() }, { ait.akl.hx(), u.id }, { ait.akl.kj(), t.id }, { ait.akl.bx(), t.pos.x }, { ait.akl.gn(), t.pos.y }, { ait.akl.eq(), t.altitude }, { ait.akl.BK(), was } });
    }

    public void _carry_tick(SimUnit u, GdDict g)
    {
        SimUnit t = w.entities.get(I(carries[u.id]), null) as SimUnit;
        if (t == null || !t.alive) { _forget(u.id); return; }
        Vec2 d = (Vec2)u.air.get(ait.akl.yD(), u.pos);
        u.activity = 1L;
        w.air._fly(u, d, w.air._speed(u) * F(g.get(ait.akl.sA(), 0.6)), true);  // carrying is heavy: 0.6x speed
        w.air._climb(u, F(g.get(ait.akl.yf(), 12.0)));
        // The victim is pinned under the bird each tick; its altitude is floored at 0.
        t.pos = u.pos; t.altitude = maxf(u.altitude - F(g.get(ait.akl.yG(), 1.6)), 0.0); t.facing = u.facing;
        // Example: with max hp 100 and the default 0.2, a bird grabbed at 80 hp drops its victim
        // early once it is down to 60.
        if (F(u.air.get(ait.akl.yd(), u.hp)) - u.hp >= u.max_hp * F(g.get(ait.akl.yg(), 0.2))) release(u, true);   // hurt en route: emergency dump
        else if (u.pos.distance_to(d) <= 1.0 || w.tick >= I(u.air.get(ait.akl.yE(), 0L))) release(u, false);      // arrived / stable limit
    }

    public void release(SimUnit u, bool early)
    {
        if (!carries.has(u.id)) return;
        SimUnit t = w.entities.get(I(carries[u.id]), null) as SimUnit;
        // The link is removed before anything else, so release runs at most once per carry; the
        // re-dock cooldown applies even if the victim is gone.
        _forget(u.id);
        GdDict g = D(u.def[ait.akl.gQ()]);
        u.air[ait.akl.YZ()] = w.tick + I(F(g.get(ait.akl.yC(), 16.0)) * w.tick_rate);   // re-dock cooldown
        if (t == null || !t.alive) return;
        double alt = t.altitude;
        // Drops are counted only for a victim still alive at release.
        drops++; if (early) early_drops++;
        w.emit_public(new GdDict { { ait.akl.cX(), ait.akl.yH() }, { ait.akl.hx(), u.id }, { ait.akl.kj(), t.id }, { ait.akl.bx(), t.pos.x }, { ait.akl.gn(), t.pos.y }, { ait.akl.eq(), alt }, { ait.akl.yh(), early } });
        w.knockback.drop_from(t, alt, DetMath.dir(u.facing), F(g.get(ait.akl.yI(), 1.0)), 254L, u.id, F(g.get(ait.akl.Vi(), 0.12)), F(g.get(ait.akl.VJ(), 1.0)));
    }

    public void _forget(long bird_id)
    {
        // Reads carries[bird_id] before erasing it, so it must only be called for a bird that is
        // currently carrying.
        carried.erase(I(carries[bird_id]));
        carries.erase(bird_id);
    }

    public void on_killed(SimEntity e)   // world death hook
    {
        if (carries.is_empty()) return;
        // A dying bird drops its victim as an early release; a dying victim just unlinks and puts
        // its bird on the re-dock cooldown, with no drop event.
        if (carries.has(e.id)) { release(e as SimUnit, true); }
        else if (carried.has(e.id)) { long bird = I(carried[e.id]); _forget(bird); SimUnit raptor = w.entities.get(bird, null) as SimUnit; if (raptor != null) raptor.air[ait.akl.YZ()] = w.tick + I(F(D(raptor.def[ait.akl.gQ()]).get(ait.akl.yC(), 16.0)) * w.tick_rate); }
    }

    public void hash_into(List<double> f)
    {
        // Nothing is added until the first grab, so the hash of a match without grabs does not
        // depend on raptor state.
        if (grabs == 0L && carries.is_empty()) return;
        f.append(grabs); f.append(drops); f.append(early_drops); f.append(carries.size());
        foreach (object k in carries.keys()) { f.append(I(k)); f.append(I(carries[k])); }
    }
}
