using Quavira.Sim.Godot;
using System.Collections.Generic;

namespace Quavira.Sim.Sim;

/// <summary>
/// Rope jump. The rope tower hires climb-capable units; a unit standing on its
/// wall slot picks an enemy ground unit below, slides down toward a locked
/// landing spot, strikes it and climbs back. Enemy climbers (or enemy air units)
/// near the rope can CUT it.
///
/// Deterministic: tick-counted stages, no Node, no wall clock, no RNG; candidate
/// order is by entity id.
/// </summary>
public class SimRopeJump
{
    /// <summary>A unit cut loose above this altitude is dropped with knockback
    /// damage and stun; at or below it simply lands.</summary>
    public const double CUT_FALL_MIN = 0.3;

    public SimWorld w = null;

    /// <summary>Rope-capable units registered with the system.</summary>
    public List<SimUnit> jumpers = new();

    /// <summary>unit_id → flight dict. A unit is "jumping" iff it is a key here.</summary>
    public GdDict flights = new();

    /// <summary>Rope-tower hire queues. One row per queued climber: hiring slot,
    /// rope building id, unit key, time left, total time and the cost paid.
    /// Cancel refunds the cost in full.</summary>
    public GdArray musters = new();

    // Counters, included in the state hash.
    public long jumps, strikes, cuts, hired;

    public GdArray _tmp = new();

    public SimRopeJump(SimWorld world)
    {
        w = world;
    }

    public void register(SimUnit u) => jumpers.append(u);

    public bool busy(SimUnit u) => flights.has(u.id);

    /// <summary>Queue climber hires at a finished rope tower (cost deducted each,
    /// not refunded on spawn). n more; capped by the queue cap and what the gold
    /// covers. "" or why-not.</summary>
    public string hire(SimPlayer p, SimBuilding b, string key, long n)
    {
        if (!b.alive || !b.built) return R._unbuilt();
        if (!G.An(b.def.get(R._HIRES, new GdArray())).has(key)) return R._unhired();
        GdDict d = p.unit_def(key);
        if (d.is_empty()) return R._nokey();
        if (G.I(d.get(R._AGE, 1L)) > p.age) return R._age();
        string need = G.S(d.get(R._TECH, R._EMPTY));
        if (need != R._EMPTY && !p.techs.has(need)) return R._tech();
        GdDict cost = G.D(d[R._COST]);
        long cap = G.I(w.rules[R._ROPE_QUEUE_CAP]);
        long queued = _queued(p.slot, b.id);
        long added = 0L;
        for (long i = 0; i < n; i++)
        {
            // Stops at the first hire that fails the cap or the gold check. Earlier hires in this
            // call stay paid and queued. A zero or negative n adds nothing.
            if (queued + added >= cap || !p.can_afford(cost)) break;
            p.pay(cost);
            double t = G.F(d[R._CLIMB_TIME]);
            musters.append(new GdDict { { R._SLOT, p.slot }, { R._BID, b.id }, { R._KU, key }, { R._TIME, t }, { R._TOTAL, t }, { R._COST, cost } });
            added++;
        }
        // When nothing was added, "full" is reported only if the queue was already at the cap
        // before this call; otherwise the cause is gold.
        if (added == 0L) return queued >= cap ? R._full() : R._broke();
        _emit_queue(p.slot, b);
        return R._EMPTY;
    }

    /// <summary>Cancel the i-th queued climber of this building (queue order),
    /// refunding its full cost.</summary>
    public string cancel_hire(SimPlayer p, SimBuilding b, long i)
    {
        long k = 0L;
        int ms = musters.Count;
        for (int j = 0; j < ms; j++)
        {
            GdDict m = G.D(musters[j]);
            // i counts only this player's rows for this building, in queue order. A missing index
            // returns the noqueue reason.
            if (G.I(m[R._SLOT]) != p.slot || G.I(m[R._BID]) != b.id) continue;
            if (k == i)
            {
                p.refund(G.D(m[R._COST]));
                musters.remove_at(j);
                _emit_queue(p.slot, b);
                return R._EMPTY;
            }
            k++;
        }
        return R._noqueue();
    }

    public long _queued(long o, long bid)
    {
        long c = 0L;
        for (int i = 0; i < musters.Count; i++)
        {
            GdDict m = G.D(musters[i]);
            if (G.I(m[R._SLOT]) == o && G.I(m[R._BID]) == bid) c++;
        }
        return c;
    }

    /// <summary>Event for the owner's tower queue readout: tick the head finishes.</summary>
    public void _emit_queue(long o, SimBuilding b)
    {
        var ids = new GdArray();
        long head = 0L;
        for (int i = 0; i < musters.Count; i++)
        {
            GdDict m = G.D(musters[i]);
            if (G.I(m[R._SLOT]) != o || G.I(m[R._BID]) != b.id) continue;
            // The head-finish tick uses the time left on the first matching row, rounded up to
            // whole ticks.
            if (ids.is_empty()) head = w.tick + G.ceili(G.F(m[R._TIME]) * G.F(w.tick_rate));
            ids.append(m[R._KU]);
        }
        GdDict e = new GdDict { { R._EV, R._EV_HIRE_QUEUE }, { R._BID, b.id }, { R._QUEUE, ids }, { R._AGE, 0L } };
        if (!ids.is_empty()) e[R._HEAD_AT] = head;
        w.emit_slot(o, e);
    }

    public void _update_musters()
    {
        var need = new GdDict();
        var done = new GdArray();
        for (int i = 0; i < musters.Count; i++)
        {
            GdDict m = G.D(musters[i]);
            // Packs building and slot into one key, so only the head row of each (building, owner)
            // queue advances per tick. Slots must stay below 256, or keys from different buildings
            // could collide.
            long key = G.I(m[R._BID]) * 256L + G.I(m[R._SLOT]);
            if (need.has(key)) continue;
            need[key] = true;
            SimBuilding b = w.entities.get(G.I(m[R._BID]), null) as SimBuilding;
            long o = G.I(m[R._SLOT]);
            // Rows whose building is gone, or whose owner slot is out of range, are removed
            // without a refund.
            if (b == null || !b.alive || o >= w.players.Count)
            {
                m[R._FINISHED] = true;
                done.append(m);
                continue;
            }
            SimPlayer p = w.players[(int)o];
            // Starving owners and iced buildings pause only their head row. Rows behind it still
            // get skipped by the need check.
            if (p.starving || b.iced_until > w.tick) continue;
            m[R._TIME] = G.F(m[R._TIME]) - w.dt;
            // Leftover time below zero is dropped, not carried over to the next row.
            if (G.F(m[R._TIME]) > 0.0) continue;
            m[R._TIME] = 0.0;
            m[R._FINISHED] = true;
            done.append(m);
            SimUnit u = w.spawn_unit(o, G.S(m[R._KU]), w.find_spawn_point(b, p.team, w.tick));
            p.stats[R._UNITS_TRAINED] = G.vadd(p.stats[R._UNITS_TRAINED], 1L);
            GdDict by = G.D(p.stats[R._BY_TYPE]);
            by[u.type_key] = G.I(by.get(u.type_key, 0L)) + 1L;
            hired++;
            SimBuilding rw = _wall_for(u, b.pos);
            if (rw != null) w.wallwalk.order_onto(new List<SimUnit> { u }, rw);
        }
        if (done.is_empty()) return;
        var keep = new GdArray();
        for (int j = 0; j < musters.Count; j++)
        {
            GdDict m = G.D(musters[j]);
            if (!m.has(R._FINISHED)) keep.append(m);
        }
        musters = keep;
        // Queue events go out after musters has been replaced, so _emit_queue sees the queue
        // without the finished rows.
        for (int d = 0; d < done.Count; d++)
        {
            GdDict m = G.D(done[d]);
            SimBuilding b = w.entities.get(G.I(m[R._BID]), null) as SimBuilding;
            if (b != null && b.alive) _emit_queue(G.I(m[R._SLOT]), b);
        }
    }

    /// <summary>The nearest usable, uncut wall node the climber can board from its
    /// spawn; ties keep the earlier building.</summary>
    public SimBuilding _wall_for(SimUnit u, Vec2 from)
    {
        SimBuilding best = null;
        double bd = double.PositiveInfinity;
        for (int i = 0; i < w.buildings.Count; i++)
        {
            SimBuilding c = w.buildings[i];
            if (c.type_key != R._WALL || !SimWallWalk.is_node(c)) continue;
            if (!w.wallwalk.may_use(u, c)) continue;
            if (w.wallwalk.eid_cut(c) != 0L) continue;
            double dd = c.pos.distance_to(from);
            if (dd < bd) { bd = dd; best = c; }
        }
        return best;
    }

    /// <summary>Player order: aim the next jump at one specific enemy ground unit.
    /// The request expires after the configured window.</summary>
    public bool request(SimUnit u, SimEntity t)
    {
        SimUnit foe = t as SimUnit;
        if (foe == null || !foe.alive || foe.is_air || !w.is_enemy(u.team, foe.team)) return false;
        u.rope_req = foe.id;
        u.rope_req_until = w.tick + G.roundi(G.F(u.rope_def.get(R._RQ_WINDOW, 8.0)) * G.F(w.tick_rate));
        return true;
    }

    /// <summary>Advance the hire queues, drop dead jumpers and tick rope cooldowns.</summary>
    public void update()
    {
        if (!musters.is_empty()) _update_musters();
        if (jumpers.is_empty()) return;
        var keep = new List<SimUnit>();
        for (int i = 0; i < jumpers.Count; i++)
        {
            SimUnit u = jumpers[i];
            if (!u.alive) { flights.erase(u.id); continue; }
            keep.append(u);
            if (u.rope_cd > 0.0) u.rope_cd = G.maxf(u.rope_cd - w.dt, 0.0);
        }
        if (keep.Count != jumpers.Count) jumpers = keep;
    }

    public bool _victim(object e, long team)
    {
        SimUnit u = e as SimUnit;
        return u != null && u.alive && !u.is_air && u.shelter_id == 0L && u.garrison_id == 0L && u.climb_t <= 0.0
            && w.is_enemy(team, u.team) && !u.def.has(R._TAG_LATCH) && w.visible_to_team(team, u);
    }

    /// <summary>
    /// Half the building extent projected onto the normal. Example: a 2x1 building, a normal of
    /// (0,1) and a cs of 1 give 0.5.
    /// </summary>
    public double _face(SimBuilding b, Vec2 n) => ((G.absf(n.x) * G.F(b.size.x)) + (G.absf(n.y) * G.F(b.size.y))) * w.cs * 0.5;

    /// <summary>One wall unit's jump decision; true iff it jumped.</summary>
    public bool update_wall(SimUnit u, SimBuilding b)
    {
        // Only a unit standing idle in its own wall slot, with no cooldown, exit or pending path,
        // may jump.
        if (u.rope_cd > 0.0 || u.wall_slot != b.id || u.wall_slot_i < 0L || u.wall_exit || !u.wall_path.is_empty()) return false;
        if (u.order != 0L) return false;
        GdDict p = G.Dn(b.def.get(R._SLOTS, new GdDict()));
        // The wall needs at least two run entries and must be uncut.
        if (G.An(p.get(R._RUN, new GdArray())).size() < 2 || w.wallwalk.eid_cut(b) != 0L) return false;
        GdDict d = u.rope_def;
        // A live player request bypasses the scan throttle and the enemy-climber check at the
        // landing spot. An expired request is cleared here.
        bool sol = u.rope_req != 0L && w.tick < u.rope_req_until;
        if (!sol)
        {
            u.rope_req = 0L;
            // Staggers scans by unit id so units on one wall scan on different ticks. The max with
            // 1 keeps the modulo from dividing by zero.
            if (((w.tick + u.id) % G.maxi(G.I(d.get(R._SCAN_EVERY, 5L)), 1L)) != 0L) return false;
        }
        var fr = w.wallwalk.frame(b);
        Vec2 pt = w.wallwalk.slot_point(b, u.wall_slot_i);
        // The unit must be within 0.2 of its slot point.
        if (u.pos.distance_squared_to(pt) > 0.04) return false;
        double face = _face(b, fr[1]);
        double lo = G.F(d.get(R._JUMP_LO, 3.0));
        double hi = G.F(d.get(R._JUMP_HI, 8.0));
        double r = G.F(d.get(R._REACH, 5.0));
        double off = G.F(d.get(R._LAND_OFF, 0.9));
        long team = w.nav_team(u);
        GdDict weights = G.Dn(d.get(R._JUMP_CLASS_W, new GdDict()));
        double room = G.F(d.get(R._REACH_ROOM, 4.0));
        SimUnit best = null;
        Vec2 bland = Vec2.ZERO;
        double bscore = double.NegativeInfinity;
        _tmp.clear();
        if (sol)
        {
            SimEntity req = w.entities.get(u.rope_req, null) as SimEntity;
            if (req == null || !req.alive)
            {
                u.rope_req = 0L;
                return false;
            }
            _tmp.append(req);
        }
        else
        {
            foreach (object tk in w.team_hash.keys())
            {
                if (w.is_enemy(u.team, G.I(tk)))
                    (w.team_hash[tk] as SpatialHash).query(pt + (fr[1] * (hi * 0.5)), (hi * 0.5) + r + 2.0, _tmp);
            }
        }
        var items = new GdArray();
        for (int i = 0; i < _tmp.Count; i++)
        {
            object v = _tmp[i];
            if (_victim(v, u.team)) items.append(v);
        }
        // Sorting by id makes both the scoring order and tie handling deterministic. On equal
        // scores the lower id is kept, because the comparison is strict.
        items.sort_custom((x, y) => ((SimEntity)x).id < ((SimEntity)y).id);
        for (int i = 0; i < items.Count; i++)
        {
            SimUnit vic = (SimUnit)items[i];
            double proj = (vic.pos - pt).dot(fr[1]);
            if (proj < lo || proj > hi || G.absf((vic.pos - pt).dot(fr[0])) > r) continue;
            double w0 = 100.0;
            foreach (object ch in weights.keys())
            {
                // Only the first matching key in the weight dict counts, so dict key order decides
                // which class weight applies.
                if (vic.classes.has(ch)) { w0 = 100.0 * G.F(weights[ch]); break; }
            }
            // The class weight dominates and distance only breaks closeness. Example: a weight of
            // 1.5 scores 150 minus the distance.
            double score = w0 - vic.pos.distance_to(pt);
            if (score <= bscore) continue;
            Vec2 land = _landing(team, vic, fr[0], fr[1], b.pos, face, off);
            // A negative x is the no-spot sentinel from _landing.
            if (land.x < 0.0) continue;
            if (!sol && _climber_near(u, land, room)) continue;
            best = vic;
            bland = land;
            bscore = score;
        }
        if (best == null) return false;
        u.rope_req = 0L;
        _jump(u, b, pt, bland, best, fr, face);
        return true;
    }

    /// <summary>Locked spot for reaching the victim: behind it along the wall
    /// normal first, then to either side along the wall. A spot less than 0.5 past
    /// the wall face or not free is refused. (-1,-1) = no usable spot, try the
    /// next target.</summary>
    public Vec2 _landing(long team, SimUnit v, Vec2 along, Vec2 n, Vec2 bp, double face, double off)
    {
        double rad = v.radius + off;
        for (long k = 0L; k < 3L; k++)
        {
            Vec2 s = k == 0L ? n : k == 1L ? along : -along;
            Vec2 L = v.pos - (s * rad);
            // Tries the spot behind the victim, then the spot to each side along the wall. A spot
            // must lie at least 0.5 past the wall face along the normal, measured from the
            // building centre.
            if ((L - bp).dot(n) - face >= 0.5 && w.knockback._free(team, L)) return L;
        }
        return new Vec2(-1f, -1f);
    }

    /// <summary>Is an enemy climber within r of p?</summary>
    public bool _climber_near(SimUnit u, Vec2 p, double r)
    {
        var cand = new GdArray();
        foreach (object tk in w.team_hash.keys())
        {
            if (w.is_enemy(u.team, G.I(tk)))
                (w.team_hash[tk] as SpatialHash).query(p, r, cand);
        }
        for (int i = 0; i < cand.Count; i++)
        {
            SimUnit o = cand[i] as SimUnit;
            if (o == null || !o.alive || o.climb_def.is_empty() || o.pos.distance_to(p) > r) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rounded to whole ticks with a minimum of 1, so stage ticks always strictly increase. This
    /// keeps the lerp divisors in update_unit nonzero.
    /// </summary>
    public long _ticks(double secs) => G.maxi(G.roundi(secs * G.F(w.tick_rate)), 1L);

    /// <summary>Begin a jump: the unit leaves the wall garrison, starts its rope
    /// cooldown and records the flight timeline (descent, hang, climb back).</summary>
    public void _jump(SimUnit u, SimBuilding b, Vec2 a, Vec2 l, SimUnit v, List<Vec2> fr, double face)
    {
        GdDict d = u.rope_def;
        double H = SimWallWalk.height(b);
        long dt = w.tick + _ticks(G.F(d.get(R._DESCEND_TIME, 0.8)));
        long at = dt + _ticks(G.F(d.get(R._LOCK_TIME, 1.5)));
        long lt = at + _ticks(G.F(d.get(R._AIR_TIME, 2.2)));
        // Leaving the garrison makes the unit visible to cut checks as a non-garrisoned flyer.
        // _arrive re-adds it.
        b.garrison.erase(u.id);
        u.garrison_id = 0L;
        u.altitude = H;
        u.kb_land = dt;
        u.clear_path();
        u.target_id = 0L;
        u.auto_target = false;
        u.facing = DetMath.angle(l - a);
        u.rope_cd = G.F(d.get(R._COOLDOWN, 18.0));
        u.activity = 1L;
        flights[u.id] = new GdDict { { R._BID, b.id }, { R._PT, a }, { R._LAND, l }, { R._FROM_ALT, H },
            { R._T0, w.tick }, { R._DESCEND_AT, dt }, { R._ARRIVE, at }, { R._LAND_AT, lt }, { R._TARGET, v.id },
            { R.KEY_CU, 0.0 }, { R._BY, 0L }, { R._ALONG, fr[0] }, { R._N, fr[1] }, { R._SRC, b.pos }, { R._H, face } };
        jumps++;
        w.emit_public(new GdDict { { R._EV, R._EV_ROPE_JUMP }, { R._UID, u.id }, { R._BID, b.id },
            { R._FROM_X, a.x }, { R._FROM_Y, a.y }, { R._FROM_Z, H }, { R._LAND_X, l.x }, { R._LAND_Y, l.y },
            { R._T0, w.tick }, { R._DESCEND_AT, dt }, { R._ARRIVE, at }, { R._LAND_AT, lt } });
    }

    /// <summary>One jumping unit: descend toward the (homed) spot, strike on the
    /// descent tick, hang until the arrive tick (or earlier when hurried), climb
    /// back up and rejoin the wall. Every stage is a test against a recorded tick;
    /// the rope is checked for cuts on each flying tick.</summary>
    public void update_unit(SimUnit u)
    {
        GdDict f = G.D(flights[u.id]);
        SimBuilding b = w.entities.get(G.I(f[R._BID]), null) as SimBuilding;
        // A missing, non-node or cut wall ends the flight as a cut with no cutter, id 0.
        if (b == null || !SimWallWalk.is_node(b) || w.wallwalk.eid_cut(b) != 0L)
        {
            _cut(u, f, 0L);
            return;
        }
        long dt = G.I(f[R._DESCEND_AT]), at = G.I(f[R._ARRIVE]), lt = G.I(f[R._LAND_AT]);
        Vec2 pt = (Vec2)f[R._PT];
        Vec2 land = (Vec2)f[R._LAND];
        double H = G.F(f[R._FROM_ALT]);
        if (w.tick < dt)
        {
            land = _home(u, f);
            // Descent progress runs from 0 at launch to 1 on the descent tick. Example: launched
            // at tick 100 with descent at tick 110, tick 105 gives s = 0.5, so the unit is halfway
            // across and at 0.75 of the wall height (altitude falls with s squared).
            double s = G.F(w.tick - G.I(f[R._T0])) / G.F(dt - G.I(f[R._T0]));
            u.pos = pt.lerp(land, s);
            u.altitude = H * (1.0 - (s * s));
            u.activity = 1L;
        }
        else if (w.tick == dt) _strike(u, f);
        else if (w.tick < at && !_hurry(u, f)) u.activity = w.tick < dt + 4L ? 2L : 0L;
        else if (w.tick < G.I(f[R._LAND_AT]))
        {
            // Re-read because _hurry may have just rewritten both ticks in the flight dict; the
            // values cached at the top would then be stale.
            at = G.I(f[R._ARRIVE]);
            lt = G.I(f[R._LAND_AT]);
            // The pull event and kb_land are set only on the exact arrive tick. When hurried, the
            // arrive tick is the current tick, so the event still fires once.
            if (w.tick == at)
            {
                u.kb_land = lt;
                w.emit_public(new GdDict { { R._EV, R._EV_ROPE_PULL }, { R._UID, u.id }, { R._ARRIVE, at }, { R._LAND_AT, lt } });
            }
            // Climb progress from 0 at the arrive tick to 1 at the land tick; the altitude rises
            // linearly back to the wall height.
            double s = G.F(w.tick - at) / G.F(lt - at);
            u.pos = land.lerp(pt, s);
            u.altitude = H * s;
            u.facing = DetMath.angle(land - pt);
            u.activity = 1L;
        }
        else
        {
            _arrive(u, f, b);
            return;
        }
        // Every flying tick except the final arrival checks for a cut, including the strike tick
        // and the hang ticks.
        _check_cut(u, f);
    }

    /// <summary>Start the climb back early once an enemy climber is near, no
    /// sooner than 4 ticks after the strike.</summary>
    public bool _hurry(SimUnit u, GdDict f)
    {
        // The 4-tick guard matches the strike-animation window above.
        if (w.tick < G.I(f[R._DESCEND_AT]) + 4L || !_climber_near(u, u.pos, G.F(u.rope_def.get(R._REACH_ROOM, 4.0)))) return false;
        f[R._ARRIVE] = w.tick;
        f[R._LAND_AT] = w.tick + _ticks(G.F(u.rope_def.get(R._AIR_TIME, 2.2)));
        return true;
    }

    /// <summary>Where this frame's spot is: last frame's choice, unless the victim
    /// is still a valid target and a landing spot can be found at its current
    /// position, in which case that spot is locked in instead.</summary>
    public Vec2 _home(SimUnit u, GdDict f)
    {
        Vec2 prev = (Vec2)f[R._LAND];
        SimUnit v = w.entities.get(G.I(f[R._TARGET]), null) as SimUnit;
        // The target position is tracked only while the victim still passes _victim. Otherwise the
        // last locked spot stays.
        if (v == null || !_victim(v, u.team)) return prev;
        Vec2 s = _landing(w.nav_team(u), v, (Vec2)f[R._ALONG], (Vec2)f[R._N], (Vec2)f[R._SRC], G.F(f[R._H]), G.F(u.rope_def.get(R._LAND_OFF, 0.9)));
        if (s.x < 0.0) return prev;
        f[R._LAND] = s;
        return s;
    }

    public void _strike(SimUnit u, GdDict f)
    {
        GdDict d = u.rope_def;
        Vec2 land = (Vec2)f[R._LAND];
        u.pos = land;
        u.altitude = 0.0;
        SimUnit v = w.entities.get(G.I(f[R._TARGET]), null) as SimUnit;
        // The strike checks the victim where it stands now, so it misses if the victim moved
        // beyond the strike radius plus its own radius.
        bool hit = v != null && v.alive && v.garrison_id == 0L && !v.is_air
            && v.pos.distance_to(land) <= G.F(d.get(R._STRIKE_R, 1.6)) + v.radius;
        if (hit)
        {
            u.facing = DetMath.angle(v.pos - land);
            w.deal_damage(v, G.Dn(d.get(R.KEY_DA, new GdDict())), G.Dn(d.get(R.KEY_DC, new GdDict())), u.owner, u.id, land);
            strikes++;
        }
        u.activity = 2L;
        w.emit_public(new GdDict { { R._EV, R._EV_ROPE_STRIKE }, { R._UID, u.id }, { R._TARGET, G.I(f[R._TARGET]) }, { R.KEY_X, land.x }, { R.KEY_Y, land.y }, { R._HIT, hit ? 1L : 0L } });
    }

    public void _arrive(SimUnit u, GdDict f, SimBuilding b)
    {
        flights.erase(u.id);
        u.pos = (Vec2)f[R._PT];
        u.altitude = G.F(f[R._FROM_ALT]);
        u.garrison_id = b.id;
        b.garrison.append(u.id);
        u.wall_path.clear();
        u.wall_exit = false;
        w.emit_public(new GdDict { { R._EV, R._EV_ROPE_LAND }, { R._UID, u.id } });
        // The unit reclaims its slot only if it still belongs to this wall. Otherwise it exits
        // toward a pending order or settles.
        if (u.wall_slot == b.id)
        {
            u.order = 0L;
            u.target_id = 0L;
            u.auto_target = false;
        }
        else if (u.order != 0L) w.wallwalk.begin_exit(u);
        else w.wallwalk.settle(u);
    }

    /// <summary>Distance from p to segment a-c.</summary>
    public static double seg_dist(Vec2 p, Vec2 a, Vec2 c)
    {
        Vec2 d = c - a;
        double l2 = d.length_squared();
        // A near-zero segment length falls back to point distance and avoids a divide by almost
        // zero.
        if (l2 < 0.0001) return p.distance_to(a);
        double t = G.clampf((p - a).dot(d) / l2, 0.0, 1.0);
        return p.distance_to(a + (d * t));
    }

    /// <summary>Enemy climbers near the rope are checked first (lowest id wins);
    /// enemy air units only if no climber is found. The contact must be held for
    /// the configured time before the rope is cut.</summary>
    public void _check_cut(SimUnit u, GdDict f)
    {
        if (!u.alive || !flights.has(u.id)) return;
        GdDict c = G.Dn(u.rope_def.get(R.KEY_CU, new GdDict()));
        double cr = G.F(c.get(R._CUT_R_ROPE, 2.5));
        double ca = G.F(c.get(R._CUT_R_AIR, 4.0));
        double cel = G.F(c.get(R.KEY_CL, 3.0));
        Vec2 a = (Vec2)f[R._PT];
        long by = 0L;
        _tmp.clear();
        Vec2 mid = (a + u.pos) * 0.5;
        double rad = (a.distance_to(u.pos) * 0.5) + cr + 1.0;
        foreach (object tk in w.team_hash.keys())
        {
            if (w.is_enemy(u.team, G.I(tk)))
                (w.team_hash[tk] as SpatialHash).query(mid, rad, _tmp);
        }
        for (int i = 0; i < _tmp.Count; i++)
        {
            SimUnit o = _tmp[i] as SimUnit;
            if (o == null || !o.alive || o.climb_def.is_empty() || !w.is_enemy(u.team, o.team)) continue;
            // A climber that is on the ground and not garrisoned can only cut while the jumper is
            // at or below this ceiling altitude. Climbers that are climbing or garrisoned can cut
            // at any height.
            if (o.climb_t <= 0.0 && o.garrison_id == 0L && u.altitude > cel) continue;
            // Among all climbers near the rope segment, the lowest id is chosen, so the result
            // does not depend on the spatial hash order.
            if (seg_dist(o.pos, a, u.pos) <= cr && (by == 0L || o.id < by)) by = o.id;
        }
        if (by == 0L)
        {
            // Air units are considered only when no climber qualifies, and the first in air_units
            // list order wins.
            for (int i = 0; i < w.air.air_units.Count; i++)
            {
                SimUnit o = w.air.air_units[i];
                if (o.alive && w.is_enemy(u.team, o.team) && seg_dist(o.pos, a, u.pos) <= ca)
                {
                    by = o.id;
                    break;
                }
            }
        }
        long init = by;
        if (init == 0L) return;
        f[R.KEY_CU] = G.F(f[R.KEY_CU]) + w.dt;
        f[R._BY] = init;
        // The small epsilon lets accumulated dt steps reach the hold time despite float drift.
        // Example: five steps of 0.1 against a 0.5 hold. The hold counter is never reset when
        // contact breaks, so contact time adds up over the flight.
        if (G.F(f[R.KEY_CU]) + 0.0001 >= G.F(c.get(R._CUT_HOLD, 0.5))) _cut(u, f, init);
    }

    /// <summary>Cut the rope: end the flight and release the unit from the wall.
    /// Above CUT_FALL_MIN the unit is dropped with knockback damage and stun;
    /// otherwise it simply lands.</summary>
    public void _cut(SimUnit u, GdDict f, long by)
    {
        flights.erase(u.id);
        cuts++;
        GdDict d = G.Dn(u.rope_def.get(R.KEY_CU, new GdDict()));
        // The altitude is read before any reset, because it decides between falling and landing.
        double H = u.altitude;
        w.wallwalk.unclaim(u);
        u.wall_path.clear();
        u.wall_exit = false;
        u.order = 0L;
        u.goal = u.pos;
        u.leash_origin = u.pos;
        u.kb_land = 0L;
        w.emit_public(new GdDict { { R._EV, R._EV_ROPE_CUT }, { R._UID, u.id }, { R._BY, by }, { R.KEY_X, u.pos.x }, { R.KEY_Y, u.pos.y }, { R._FROM_ALT, H } });
        if (H > CUT_FALL_MIN)
        {
            SimEntity sv = w.entities.get(by, null) as SimEntity;
            // 254 marks a drop with no living cutter entity as its owner.
            long bt = (sv != null) ? sv.owner : 254L;
            w.knockback.drop(u, bt, by, G.F(d.get(R._CUT_DMG, 2.0)), G.F(d.get(R._CUT_STUN, 1.0)));
        }
        else u.altitude = 0.0;
    }

    public void hash_into(List<double> f)
    {
        // Adds nothing until the system has been used at all, so hashes are unchanged in matches
        // without rope towers.
        if (jumpers.is_empty() && jumps == 0L && musters.is_empty() && hired == 0L) return;
        f.append(jumps);
        f.append(strikes);
        f.append(cuts);
        f.append(hired);
        f.append(flights.size());
        f.append(musters.size());
        for (int i = 0; i < musters.Count; i++)
        {
            GdDict m = G.D(musters[i]);
            f.append(G.I(m[R._SLOT]));
            f.append(G.I(m[R._BID]));
            f.append(G.F(m[R._TIME]));
        }
        for (int i = 0; i < jumpers.Count; i++)
        {
            SimUnit u = jumpers[i];
            if (!u.alive) continue;
            f.append(u.id);
            f.append(u.rope_cd);
            f.append(u.rope_req);
        }
    }
}
