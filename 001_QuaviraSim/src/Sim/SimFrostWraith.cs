/*
 * Drives wraith units that glide toward the nearest enemy tower, climb over blocking buildings on
 * the way, and latch onto the tower's edge to keep it iced. update_unit runs each wraith once per
 * tick: it keeps holding a latched tower, or else picks or keeps a heading and glides toward it,
 * and climbs down when no tower is in range. latched can map many wraiths to one tower, but frozen
 * records a single freezer per tower. update removes dead wraiths and passes their freeze to
 * another latched wraith, or thaws the tower.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;
using static ait.akl;
using G = Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

// vars: latched targets by unit id; frozen targets by building id; current wraith heading.
public class SimFrostWraith
{
    // Keys: the wraith's stats block and its fields, the tower classes, the blocker's visual height,
    // and the freeze / thaw events.
    const string r_stats = "stats", r_towers = "towers", r_swarmer_targets = "swarmer_targets", r_visual = "visual";
    const string k_fz_btake = "fz_btake", k_fz_range = "fz_range", k_fz_choke_penalty = "fz_choke_penalty", k_fz_climb = "fz_climb",
        k_fz_glide_penalty = "fz_glide_penalty", k_fz_hold = "fz_hold", k_sh = "sh";
    const string k_ev = "ev", k_fr_freeze = "fr_freeze", k_fr_thaw = "fr_thaw", k_dst = "dst", k_u = "u", k_o = "o", k_x = "x", k_y = "y";
    public SimWorld w = null;
    public List<SimUnit> wraiths = new List<SimUnit>();
    public GdDict latched = new GdDict(); // unit_id -> tower_id
    public GdDict frozen = new GdDict(); // tower_id -> unit_id
    public GdDict heading = new GdDict(); // unit_id -> tower_id
    public long freezes = 0;
    public long thaws = 0;
    /// <summary>
    /// _pick rebuilds this list at most once per tick, and the -1 in _towers_tick forces the first
    /// build.
    /// </summary>
    public List<SimBuilding> _towers = new List<SimBuilding>();
    public long _towers_tick = -1;
    public GdArray _tmp = new GdArray();

    public SimFrostWraith(SimWorld world)
    {
        w = world;
    }

    public void register(SimUnit u)
    {
        u.wraith = true;
        wraiths.append(u);
    }

    /// <summary>
    /// Reads key k from the unit def's stats entry, and d is the fallback.
    /// </summary>
    public static double _cfg(SimUnit u, string k, double d)
    {
        return G.F(G.Dn(u.def.get(r_stats, GdDict.Empty)).get(k, d));
    }

    /// <summary>
    /// A tower must be alive, built, not is_eid, owned by an index inside the player list, have a
    /// non-empty attack and carry one of the two classes.
    /// </summary>
    public bool is_tower(SimBuilding b)
    {
        return b.alive && b.built && !b.is_eid && b.owner < w.players.Count &&
               !b.attack.is_empty() && (b.classes.has(r_towers) || b.classes.has(r_swarmer_targets));
    }

    /// <summary>
    /// Both checks must pass, so the ice lapses within two ticks once _hold stops refreshing
    /// iced_until.
    /// </summary>
    public bool holds(SimBuilding b)
    {
        return b.iced_until > w.tick && frozen.has(b.id);
    }

    /// <summary>
    /// Only damage to a latched wraith from a building is scaled; with the default 0.20, a 50-point
    /// hit becomes 10.
    /// </summary>
    public double taken_mult(SimUnit u, long attacker_id)
    {
        if (!latched.has(u.id) || attacker_id == 0L) return 1.0;
        object a = w.entities.get(attacker_id, null);
        return a is SimBuilding ? _cfg(u, k_fz_btake, 0.20) : 1.0;
    }

    /// <summary>
    /// Returns true when wraith logic has handled the unit this tick, and false only from
    /// _climb_down once the unit is grounded on an open cell.
    /// </summary>
    public bool update_unit(SimUnit u)
    {
        SimWinter wt = w.winter;
        if (wt.dissolve_ticks > 0L && w.tick - u.spawn_tick >= wt.dissolve_ticks)
        {
            w.kill(u, -1L, true);
            return true;
        }
        u.speed_buff = wt.chorus_speed;
        if (wt.support != null && !wt.support.aura.is_empty()) u.speed_buff *= wt.support.speed_mult(u);
        if (latched.has(u.id))
        {
            SimBuilding t0 = w.entities.get(latched[u.id], null) as SimBuilding;
            // The latch holds while the tower lives, is hostile and its edge stays within radius +
            // 1.5; otherwise the wraith releases and picks a heading in the same tick.
            if (t0 != null && t0.alive && w.is_enemy(u.team, t0.team) &&
                t0.edge_distance(u.pos) <= u.radius + 1.5)
            {
                _hold(u, t0);
                return true;
            }
            _release(u);
        }
        SimBuilding t = w.entities.get(heading.get(u.id, 0L), null) as SimBuilding;
        // The tick + id term staggers retargeting: with retarget 10, a unit with id 3 picks again
        // at ticks 7, 17, 27, even while its heading is still valid.
        if (t == null || !is_tower(t) || !w.is_enemy(u.team, t.team) || (w.tick + u.id) % wt.retarget == 0L)
        {
            t = _pick(u);
            if (t == null) heading.erase(u.id);
            else heading[u.id] = t.id;
        }
        if (t == null) return _climb_down(u);
        _glide(u, t);
        return true;
    }

    /// <summary>
    /// The score is edge distance, plus a penalty when another wraith froze the tower: tower A at
    /// 40 frozen by another wraith scores 70 with the default 30, so tower B at 60 wins. A tie
    /// keeps the earlier tower, and the result is null when no tower is in range.
    /// </summary>
    public SimBuilding _pick(SimUnit u)
    {
        if (_towers_tick != w.tick)
        {
            _towers_tick = w.tick;
            _towers.Clear();
            for (int i = 0; i < w.buildings.Count; i++)
            {
                SimBuilding b = w.buildings[i];
                if (is_tower(b)) _towers.Add(b);
            }
        }
        double range = _cfg(u, k_fz_range, 90.0);
        double penalty = _cfg(u, k_fz_choke_penalty, 30.0);
        SimBuilding best = null;
        double score = double.PositiveInfinity;
        for (int i = 0; i < _towers.Count; i++)
        {
            SimBuilding t = _towers[i];
            if (!t.alive || !w.is_enemy(u.team, t.team)) continue;
            double d = t.edge_distance(u.pos);
            if (d > range) continue;
            if (frozen.has(t.id) && G.I(frozen[t.id]) != u.id) d += penalty;
            if (d < score) { best = t; score = d; }
        }
        return best;
    }

    // Local top surface at/under XY. exclude: the building being settled on.
    public double height_at(Vec2 p, long exclude = 0L)
    {
        _tmp.Clear();
        w.bhash.query(p, 8.0, _tmp);
        double h = 0.0;
        for (int i = 0; i < _tmp.Count; i++)
        {
            SimBuilding t = (SimBuilding)_tmp[i];
            if (!(t.alive && t.id != exclude && t.blocking && !t.is_bridge && t.earth_kind == 0L)) continue;
            if (!t.rect.has_point(p)) continue;
            // The visual block's sh comes first, then the def's own sh, then 4.0.
            double sh = G.F(G.Dn(t.def.get(r_visual, GdDict.Empty)).get(k_sh, t.def.get(k_sh, 4.0)));
            if (!t.built) sh *= G.maxf(t.progress, 0.3);
            h = G.maxf(h, sh);
        }
        return h;
    }

    // Closest top surface first, then settle onto that surface.
    public void _glide(SimUnit u, SimBuilding t)
    {
        u.order = 0L;
        u.target_id = 0L;
        u.clear_path();
        u.activity = 1L;
        Vec2 cp = t.closest_point(u.pos);
        Vec2 to = cp - u.pos;
        double dist = to.length();
        double land = u.radius + 0.3;
        // Within radius + 0.3 of the tower's closest point the wraith latches and holds this same
        // tick.
        if (dist <= land)
        {
            _latch(u, t);
            _hold(u, t);
            return;
        }
        Vec2 dir = to / dist;
        u.facing = DetMath.angle(dir);
        double rate = _cfg(u, k_fz_climb, 2.5) * w.dt;
        double spd = u.current_speed(w.tick) * w.dt;
        // Looks one step plus the radius ahead, capped at the distance and ignoring the target; a
        // higher surface makes the wraith climb by at most rate and stay in place this tick.
        double ahead = height_at(u.pos + dir * G.minf(spd + u.radius, dist), t.id);
        if (ahead > u.altitude + 0.05)
        {
            u.altitude = G.minf(ahead, u.altitude + rate);
            return;
        }
        if (height_at(u.pos, t.id) > 0.05) spd *= _cfg(u, k_fz_glide_penalty, 0.5);
        // The step is capped at dist minus half the landing ring: with radius 1, land 1.3, dist 5
        // and step 10, it moves 4.35, leaving 0.65, so it lands on the next tick.
        u.pos += dir * G.minf(spd, G.maxf(dist - land * 0.5, 0.0));
        double here = height_at(u.pos, t.id);
        if (u.altitude > here) u.altitude = G.maxf(here, u.altitude - rate * 2.0);
    }

    /// <summary>
    /// On a blocked cell the altitude is not lowered; the wraith first slides toward the nearest
    /// open cell at the glide-penalised speed.
    /// </summary>
    public bool _climb_down(SimUnit u)
    {
        long team = w.nav_team(u);
        if (u.altitude <= 0.05 && !w.nav.blocked(team, u.pos))
        {
            u.altitude = 0.0;
            return false;
        }
        u.activity = 1L;
        u.order = 0L;
        u.clear_path();
        double rate = _cfg(u, k_fz_climb, 2.5) * w.dt;
        if (w.nav.blocked(team, u.pos))
        {
            // Standing on a blocked cell: move toward the nearest open cell.
            Vec2i cell = w.nav.nearest_open(team, w.nav.to_cell(u.pos), 10L);
            Vec2 to = w.nav.cell_center(cell) - u.pos;
            double dist = to.length();
            double spd = u.current_speed(w.tick) * w.dt * _cfg(u, k_fz_glide_penalty, 0.5);
            if (dist > 0.001)
            {
                u.facing = DetMath.angle(to);
                u.pos += to * (G.minf(spd, dist) / dist);
            }
            return true;
        }
        u.altitude = G.maxf(0.0, u.altitude - rate * 2.0);
        return true;
    }

    // Latch onto the tower and freeze it unless another wraith already holds it.
    public void _latch(SimUnit u, SimBuilding t)
    {
        latched[u.id] = t.id;
        if (!frozen.has(t.id))
        {
            frozen[t.id] = u.id;
            freezes++;
            w.emit_public(new GdDict { [k_ev] = k_fr_freeze, [k_dst] = t.id, [k_u] = u.id, [k_o] = t.owner, [k_x] = t.pos.x, [k_y] = t.pos.y });
        }
    }

    public void _hold(SimUnit u, SimBuilding t)
    {
        u.order = 0L;
        u.target_id = 0L;
        u.activity = 2L;
        Vec2 cp = t.closest_point(u.pos);
        Vec2 off = u.pos - cp;
        double d = off.length();
        // Pulls the wraith in to at most radius + 0.3 from the edge, and a closer wraith stays
        // where it is.
        if (d > 0.001) u.pos = cp + off * (G.minf(d, u.radius + 0.3) / d);
        u.facing = DetMath.angle(t.pos - u.pos);
        // The surface height at the tower centre includes the tower itself; a wraith above rise
        // sinks toward it, and a lower one jumps straight to it.
        double rise = G.minf(_cfg(u, k_fz_hold, 2.2), height_at(t.pos, 0L) * 0.5);
        u.altitude = u.altitude > rise
            ? G.maxf(rise, u.altitude - _cfg(u, k_fz_climb, 2.5) * 2.0 * w.dt)
            : rise;
        // Takes back a tower whose freezer let go, with no freeze event; only the freezer pushes
        // iced_until to at least two ticks ahead.
        if (!frozen.has(t.id)) frozen[t.id] = u.id;
        if (G.I(frozen[t.id]) == u.id) t.iced_until = G.maxi(t.iced_until, w.tick + 2L);
    }

    public void _release(SimUnit u)
    {
        long tid = G.I(latched.get(u.id, 0L));
        latched.erase(u.id);
        // Only the freezing wraith thaws the tower; another wraith still latched there takes it
        // back on its next _hold.
        if (tid != 0L && frozen.has(tid) && G.I(frozen[tid]) == u.id) _thaw(tid);
    }

    public void _thaw(long tid)
    {
        frozen.erase(tid);
        // The counter rises even for a dead tower, but the event goes out only for a living one.
        thaws++;
        SimBuilding t = w.entities.get(tid, null) as SimBuilding;
        if (t != null && t.alive) w.emit_public(new GdDict { [k_ev] = k_fr_thaw, [k_dst] = tid, [k_x] = t.pos.x, [k_y] = t.pos.y });
    }

    public void update()
    {
        // The first scan avoids building a new list on ticks with no deaths.
        if (wraiths.Count == 0) return;
        bool dead = false;
        for (int i = 0; i < wraiths.Count; i++)
        {
            if (!wraiths[i].alive) dead = true;
        }
        if (!dead) return;
        List<SimUnit> alive = new List<SimUnit>();
        for (int i = 0; i < wraiths.Count; i++)
        {
            SimUnit u = wraiths[i];
            if (u.alive)
            {
                alive.Add(u);
                continue;
            }
            heading.erase(u.id);
            long tid = G.I(latched.get(u.id, 0L));
            latched.erase(u.id);
            if (!(tid != 0L && frozen.has(tid) && G.I(frozen[tid]) == u.id)) continue;
            // The freeze passes to the first living wraith in list order latched to the same
            // tower, with no new event; if there is none, the tower thaws.
            long heir = 0L;
            for (int j = 0; j < wraiths.Count; j++)
            {
                SimUnit o = wraiths[j];
                if (o.alive && G.I(latched.get(o.id, 0L)) == tid) { heir = o.id; break; }
            }
            if (heir != 0L) frozen[tid] = heir;
            else _thaw(tid);
        }
        wraiths = alive;
    }

    public void hash_into(List<double> f)
    {
        // Nothing is appended while there has been no freeze and no latch; after that come the
        // counters, the latch count and each unit/tower pair in key order.
        if (freezes == 0L && latched.is_empty()) return;
        f.append((double)freezes);
        f.append((double)thaws);
        f.append(latched.size());
        foreach (object uid in latched.keys())
        {
            f.append(G.I(uid));
            f.append(G.I(latched[uid]));
        }
    }
}
