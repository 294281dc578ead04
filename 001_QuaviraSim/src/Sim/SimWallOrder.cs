/*
 * Runs a garrison company owned by Cn.GarrisonS.T that holds a wall. The constructor picks the
 * stretches (the winter front, or each map sector whose spawn index is below the player count).
 * spawn_start fills them from the composition config, and adopt, recruit_at, donate and the
 * outpost tick add more units, all through _post. posts maps each member id to its stretch slot
 * and fraction along it, while _count keeps the per-slot headcount that spreads new fractions and
 * is checked against cap. Every _interval ticks, update drops members that died or changed owner,
 * re-lays gate posts, recomputes breach gaps, then runs the defence, sorties, outposts and wall
 * walkers in that order; think is each member's own attack-or-return step on a staggered tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

/// <summary>
/// The garrison company on the front line: every unit is posted to a stretch
/// of the inner wall and walks to its post there, standing with a short
/// leash and fighting what comes inside its reach; where the wall is down
/// its post moves to the inner edge of the breach, so the fighting goes to
/// them.
/// </summary>
public class SimWallOrder
{
    public SimWorld w = null;
    public GdDict cfg = new GdDict();
    public bool enabled = false;
    /// <summary>
    /// Stretch dictionaries read through the Cn.SpawnN.T, X0N, X1N, YN and optional OriginN keys;
    /// filled once in the constructor and never changed afterwards.
    /// </summary>
    public GdArray stretches = new GdArray();
    /// <summary>
    /// Member id to [slot, frac]. Being a key here is what is_member tests, so a unit out on a
    /// sortie still counts.
    /// </summary>
    public GdDict posts = new GdDict();
    /// <summary>
    /// Slot to a point on the inner side of the first cell of that stretch's wall row that the
    /// Cn.HazeS.T team can pass; set only while the sector reads as breached.
    /// </summary>
    public GdDict gaps = new GdDict();
    /// <summary>
    /// Slot to the number of posted members: raised by _post, lowered by update, and read by
    /// _next_frac and by the cap checks.
    /// </summary>
    public GdDict _count = new GdDict();
    /// <summary>
    /// Multiplies composition, cap and resupply counts: G.maxi of the player count and 1 on a
    /// winter front, otherwise 1.
    /// </summary>
    public long scale = 1L;
    /// <summary>
    /// update acts only on ticks that are a multiple of this; think staggers members across the
    /// same period by id.
    /// </summary>
    public long _interval = 5L;
    /// <summary>
    /// Scratch buffer shared by every spatial-hash query here; each user clears it first, so its
    /// contents do not survive another query.
    /// </summary>
    public GdArray _tmp = new GdArray();

    public bool walk_on = false;
    public GdArray _walk_classes = new GdArray { "mtn" };
    public long _walk_spacing = 2L;
    public Double _walk_share = 0.5;
    public long _walk_retry = 80L;
    public long _walk_retry_max = 1200L;
    public Double _walk_retreat_hp = 0.4;
    /// <summary>
    /// Per walker, the earliest tick of its next climb or gap shift.
    /// </summary>
    public GdDict _walk_next = new GdDict();
    /// <summary>
    /// Per walker, how many climbs in a row ended without reaching the wall; drives the backoff in
    /// _walk_tick.
    /// </summary>
    public GdDict _walk_fails = new GdDict();
    /// <summary>
    /// Set when _send_up managed to issue a climb. If the unit is still off the wall on its next
    /// pass, that climb is counted as failed.
    /// </summary>
    public GdDict _walk_sent = new GdDict();
    public long kills = 0L;

    public bool sortie_on = false;
    public GdDict sortie_cfg = new GdDict();
    /// <summary>
    /// Slot to the live sally record (gate, members, phase, start tick, strength, hit set); at most
    /// one per slot.
    /// </summary>
    public GdDict sorties = new GdDict();
    /// <summary>
    /// Member id to its slot while on a sally; think and the walk tick skip these units.
    /// </summary>
    public GdDict sortie_of = new GdDict();
    /// <summary>
    /// Slot to the earliest tick a new sally check may run; _end_sortie also writes the cooldown
    /// here.
    /// </summary>
    public GdDict _sortie_next = new GdDict();
    public long _sortie_check = 60L;
    public long sorties_sent = 0L;
    public long sorties_home = 0L;
    public long recruits = 0L;

    public SimOrderDefense defense = null;

    public bool gate_post_on = false;
    public GdDict gp_cfg = new GdDict();
    /// <summary>
    /// Slot to the roster-and-gates key last laid out, so the layout is redone only when that key
    /// changes.
    /// </summary>
    public GdDict _gp_key = new GdDict();
    /// <summary>
    /// Unit id to the facing angle of a gate poster; spawn_start and think apply it.
    /// </summary>
    public GdDict _face = new GdDict();

    public SimWallOrder(SimWorld world)
    {
        w = world;
        // All settings are read before the enabled check below, so defense, walk and sortie fields
        // exist even on a disabled company.
        cfg = G.Dn(w.rules.get(Cn.FieldsN.T, new GdDict()));
        enabled = w.order_enabled && G.B(cfg.get(Cn.EnabledN.T, false)) && w.map.eidwall_row >= 0L;
        _interval = G.maxi(G.I(cfg.get(Cn.IntervalN.T, 5L)), 1L);
        GdDict walk = G.Dn(cfg.get(Cn.WalkN.T, new GdDict()));
        walk_on = G.B(walk.get(Cn.EnabledN.T, false));
        _walk_classes = G.A(walk.get(Cn.ClassesN.T, _walk_classes));
        _walk_spacing = G.maxi(G.I(walk.get(Cn.SpacingN.T, 2L)), 1L);
        _walk_share = G.F(walk.get(Cn.ShareN.T, 0.5));
        // Seconds to ticks, never below _interval: e.g. 4 s at a tick_rate of 20 gives 80 ticks.
        _walk_retry = G.maxi(G.I(G.F(walk.get(Cn.RetryN.T, 4d)) * w.tick_rate), _interval);
        _walk_retreat_hp = G.F(walk.get(Cn.RetreatN.T, 0.4));
        // The backoff ceiling is never below the base retry, so the doubling in _walk_tick cannot
        // undercut it.
        _walk_retry_max = G.maxi(G.I(G.F(walk.get(Cn.RetryMaxN.T, 60d)) * w.tick_rate), _walk_retry);
        sortie_cfg = G.Dn(cfg.get(Cn.SortieN.T, new GdDict()));
        // Sorties need gates to go out through; without any, sortie_on stays false whatever the
        // config says.
        sortie_on = G.B(sortie_cfg.get(Cn.EnabledN.T, false)) && w.eid_gates != null && !w.eid_gates.gates.is_empty();
        _sortie_check = G.maxi(G.I(G.F(sortie_cfg.get(Cn.CheckEveryN.T, 3d)) * w.tick_rate), _interval);
        defense = new SimOrderDefense(this);
        gp_cfg = G.Dn(cfg.get(Cn.GatePostsN.T, new GdDict()));
        gate_post_on = G.B(gp_cfg.get(Cn.EnabledN.T, false));
        if (!enabled)
            return;
        // A winter front is one stretch shared by all players, hence the company is scaled by the
        // player count.
        if (w.winter != null && !w.winter.front.is_empty())
        {
            stretches.append(w.winter.front);
            scale = G.maxi(w.players.size(), 1L);
        }
        else
        {
            for (long i = 0L, _end0 = w.map.sectors.Count; i < _end0; i++)
            {
                GdDict s = w.map.sectors[(int)i];
                if (G.I(s[Cn.SpawnN.T]) < w.players.size())
                    stretches.append(s);
            }
        }
        // Seed every slot to zero so units_at and _next_frac start from the first fraction.
        for (long i = 0L, _end1 = stretches.Count; i < _end1; i++)
        {
            GdDict st = G.D(stretches[(int)i]);
            _count[G.I(st[Cn.SpawnN.T])] = 0L;
        }
    }
    /// <summary>
    /// Spawns comp[kind]*scale units per kind on each stretch. Kinds are sorted so the spawn order
    /// is identical on every run; e.g. comp {a:2, b:1} with scale 3 gives 6 of a then 3 of b per
    /// stretch.
    /// </summary>
    public void spawn_start()
    {
        if (!enabled)
            return;
        GdDict comp = G.Dn(cfg.get(Cn.ComposN.T, new GdDict()));
        GdArray kinds = comp.keys();
        kinds.sort();
        for (long i = 0L, _end0 = stretches.Count; i < _end0; i++)
        {
            GdDict s = G.D(stretches[(int)i]);
            for (long k = 0L, _end1 = kinds.Count; k < _end1; k++)
            {
                object key = kinds[(int)k];
                long n = G.I(comp[key]) * scale;
                for (long j = 0L, _end2 = n; j < _end2; j++)
                {
                    // The fraction is taken before _post bumps the count, so each spawn gets the
                    // next spot in the sequence.
                    double frac = _next_frac(G.I(s[Cn.SpawnN.T]));
                    SimUnit u = w.spawn_unit(Cn.GarrisonS.T, G.S(key), post_pos(s, frac));
                    _post(u, s, frac);
                }
            }
        }
        // Gate posts are laid after every stretch is filled, so each layout sees the whole roster.
        for (long i = 0L, _end2 = stretches.Count; i < _end2; i++)
            _layout_gate_posts(G.D(stretches[(int)i]));
        // Gate posters are placed straight on their new home with their stored facing instead of
        // walking there; order_stop cancels the move _post may have issued.
        foreach (object fid in _face.keys())
        {
            SimUnit u = w.entities[fid] as SimUnit;
            u.pos = u.home_pos;
            u.prev_pos = u.pos;
            w.ai.order_stop(u);
            u.goal = u.pos;
            u.facing = G.F(_face[fid]);
        }
    }
    public long cap()
    {
        // Per-slot limit for adopt and donate; e.g. a configured cap of 10 with scale 3 allows 30.
        return G.I(cfg.get(Cn.CapN.T, 10L)) * scale;
    }
    public double _next_frac(long slot)
    {
        // Spreads posts without tracking taken spots: counts 0, 1, 2 give 0.5, then 1.118034
        // wrapped to 0.118034, then 1.736068 wrapped to 0.736068.
        return G.fposmod(0.5d + G.F(_count.get(slot, 0L)) * 0.618034d, 1d);
    }
    public GdDict stretch(long slot)
    {
        for (long i = 0L, _end0 = stretches.Count; i < _end0; i++)
        {
            GdDict s = G.D(stretches[(int)i]);
            if (G.I(s[Cn.SpawnN.T]) == slot)
                return s;
        }
        // An empty dict means no stretch has this slot.
        return new GdDict();
    }
    public Vec2 post_pos(GdDict s, Double frac)
    {
        // The spot runs from the centre of cell x0 to the centre of cell x1; e.g. x0=10, x1=19,
        // cs=2 gives a=20, b=40, and frac 0.5 lands at x=30.
        Double a = G.F(G.I(s[Cn.X0N.T])) * w.cs;
        Double b = G.F(G.I(s[Cn.X1N.T]) + 1L) * w.cs;
        Double x = G.lerpf(a + w.cs * 0.5d, b - w.cs * 0.5d, frac);
        return new Vec2(x, _inner_y(s));
    }
    public Double _inner_y(GdDict s)
    {
        Double g = G.F(cfg.get(Cn.GapN.T, 4d));
        // One gap width off the wall row on the side that origin picks: origin>0 gives y*cs-gap,
        // otherwise (y+1)*cs+gap; e.g. y=30, cs=2, gap 4 gives 56 or 66.
        return G.I(s.get(Cn.OriginN.T, -1L)) > 0L ? G.F(G.I(s[Cn.YN.T])) * w.cs - g : G.F(G.I(s[Cn.YN.T]) + 1L) * w.cs + g;
    }
    public void _post(SimUnit u, GdDict s, Double frac)
    {
        // Registers the unit in posts and _count, then makes the post its home and leash origin
        // and holds it there.
        long slot = G.I(s[Cn.SpawnN.T]);
        posts[u.id] = new GdArray { slot, frac };
        _count[slot] = G.I(_count.get(slot, 0L)) + 1L;
        // think reads this slot to find the unit's gap and reach.
        u.winter_sector = slot;
        u.home_pos = post_pos(s, frac);
        u.leash_origin = u.home_pos;
        u.reveal = true;
        u.stance = Cn.OrderS.HOLD;
        // Only units farther than 1 from the post are sent walking; a unit spawned on its spot
        // stays put.
        if (u.pos.distance_to(u.home_pos) > 1d)
            w.ai.order_move(u, u.home_pos, false, 0d);
    }
    public Vec2 post_of(SimUnit u)
    {
        // Where a unit stands — its stretch's gap if that one is open, its
        // own post otherwise.
        GdArray post = G.An(posts.get(u.id, new GdArray()));
        // With a gap open, members fan out around it by their frac, up to ±4; e.g. frac 0.736
        // stands about 1.9 to the right of the gap.
        return post.is_empty() ? u.home_pos : gaps.has(G.I(post[0])) ? (Vec2)gaps[G.I(post[0])] + new Vec2((G.F(post[1]) - 0.5d) * 8d, 0d) : u.home_pos;
    }
    public GdDict nearest_stretch(Vec2 p)
    {
        // Returns an empty dict when there are no stretches; on a tie the earlier stretch wins,
        // because only a strictly smaller distance replaces it.
        GdDict best = new GdDict();
        Double bestd = Double.PositiveInfinity;
        for (long i = 0L, _end0 = stretches.Count; i < _end0; i++)
        {
            GdDict s = G.D(stretches[(int)i]);
            Double d = wall_distance(s, p);
            if (d < bestd)
            {
                bestd = d;
                best = s;
            }
        }
        return best;
    }
    public Double wall_distance(GdDict s, Vec2 p)
    {
        // Distance from p to the row's centre line with x clamped to the stretch's extent, so
        // within the extent it is just the vertical offset.
        Double a = G.F(G.I(s[Cn.X0N.T])) * w.cs;
        Double b = G.F(G.I(s[Cn.X1N.T]) + 1L) * w.cs;
        Double y = (G.F(G.I(s[Cn.YN.T])) + 0.5d) * w.cs;
        return p.distance_to(new Vec2(G.clampf(p.x, a, b), y));
    }
    public bool is_member(SimUnit u)
    {
        // A sortie is part of the company, not absent from it.
        return posts.has(u.id);
    }
    public long units_at(long slot)
    {
        return G.I(_count.get(slot, 0L));
    }
    public bool adopt(SimUnit u, bool ignore_cap = false)
    {
        // Takes over an existing unit on its nearest stretch; ignore_cap skips the per-slot limit.
        if (!enabled || !u.alive)
            return false;
        GdDict s = nearest_stretch(u.pos);
        if (s.is_empty())
            return false;
        if (!ignore_cap && !(units_at(G.I(s[Cn.SpawnN.T])) < cap()))
            return false;
        // Ownership changes before _post, so update does not drop the new member on its next pass.
        w.change_owner(u, Cn.GarrisonS.T);
        _post(u, s, _next_frac(G.I(s[Cn.SpawnN.T])));
        return true;
    }
    public SimUnit recruit_at(GdDict s, string key)
    {
        // Unlike adopt there is no cap check: the caller decides whether the slot has room.
        if (!enabled || s.is_empty())
            return null;
        double frac = _next_frac(G.I(s[Cn.SpawnN.T]));
        SimUnit u = w.spawn_unit(Cn.GarrisonS.T, key, post_pos(s, frac));
        _post(u, s, frac);
        return u;
    }
    public string donate(SimPlayer p, GdArray ids)
    {
        // The lord hands his own troops to the ring; returns the ok tag on
        // success else an error tag. The config is their law.
        if (!enabled)
            return Cn.SchemaS.U;
        GdDict c = G.Dn(cfg.get(Cn.DonateN.T, new GdDict()));
        GdArray ex = G.A(c.get(Cn.ExcludeN.T, new GdArray()));
        Double reach = G.F(c.get(Cn.ReachN.T, 24d));
        long n = 0L;
        long r = 0L;
        // Cn.Q.N stays the result when every id is skipped silently (not owned, dead or not
        // donatable).
        string refused = Cn.Q.N;
        Vec2 at = new Vec2(-1f, -1f);
        for (long j = 0L, _end0 = ids.Count; j < _end0; j++)
        {
            object fid = ids[(int)j];
            SimUnit u = w.entities.get(fid, null) as SimUnit;
            if (u == null || !u.alive || !(u.owner == p.slot))
                continue;
            if (!can_donate(u, ex))
                continue;
            if (u.garrison_id != 0L || u.shelter_id != 0L)
            {
                // Garrisoned or sheltered units set this tag only if nothing else was refused yet;
                // any later refusal overwrites it.
                refused = refused == Cn.Q.N ? Cn.DonateS.U : refused;
                continue;
            }
            GdDict s = nearest_stretch(u.pos);
            // Too far from the wall, or standing beyond it: refused.
            if (s.is_empty() || wall_distance(s, u.pos) > reach || w.winter.beyond_wall(G.I(s[Cn.SpawnN.T]), u.pos))
            {
                refused = Cn.DonateS.U;
                continue;
            }
            if (!(units_at(G.I(s[Cn.SpawnN.T])) < cap()))
            {
                refused = Cn.DonateS.O;
                continue;
            }
            // Cost is read before adopt so the prestige sum uses the unit's own definition.
            long worth = G.I(u.def.get(Cn.CostN.T, 1L));
            // at keeps the position of the last unit adopted, for the public event.
            if (adopt(u)) { n++; r += worth; at = u.pos; }
        }
        if (n == 0L)
            return refused;
        // Prestige is the rate times the summed cost; e.g. rate 3 with two units of cost 2 gives
        // 12.
        p.prestige += G.F(c.get(Cn.DonatePrestigeN.T, 3L)) * r;
        p.stats[Cn.DonateS.E] = G.I(p.stats.get(Cn.DonateS.E, 0L)) + n;
        w.emit_public(new GdDict { { Cn.TypeN.T, Cn.DonateS.D }, { Cn.SpawnN.T, p.slot }, { Cn.CountN.T, n }, { Cn.XN.T, at.x }, { Cn.PosYN.T, at.y } });
        return Cn.Q.OK;
    }
    public bool can_donate(SimUnit u, GdArray excluded__opt = null)
    {
        // What may stand in line.
        GdArray excluded = excluded__opt ?? new GdArray();
        // Workers, carts, air units and anything whose def has an archetype never join.
        if (u.is_worker || u.is_cart || u.is_air || u.def.has(Cn.ArchetypeN.T))
            return false;
        // An empty list falls back to the configured exclusions, so passing an empty array does
        // not disable them.
        if (excluded.is_empty())
            excluded = G.A(G.Dn(cfg.get(Cn.DonateN.T, GdDict.Empty)).get(Cn.ExcludeN.T, new GdArray()));
        for (long i = 0L, _end0 = excluded.Count; i < _end0; i++)
        {
            object c = excluded[(int)i];
            if (u.classes.has(c))
                return false;
        }
        // Units already held by the comeback levy or by a company stay where they are.
        if (w.versus.comeback.levy_units.has(u.id) || w.companies.unit_company(u.id) >= 0L)
            return false;
        return true;
    }
    public void update()
    {
        // Drop the dead, and any post whose unit left the company.
        if (!enabled || w.tick % _interval != 0L)
            return;
        if (posts.size() > 0L)
        {
            foreach (object fid in posts.keys())
            {
                SimEntity u = w.entities.get(fid, null) as SimEntity;
                if (u == null || !u.alive || u.owner != Cn.GarrisonS.T)
                {
                    // The slot is read from the post before it is erased, so the headcount drops
                    // on the right slot, never below zero.
                    long slot = G.I(G.A(posts[fid])[0]);
                    _count[slot] = G.maxi(G.I(_count.get(slot, 0L)) - 1L, 0L);
                    posts.erase(fid);
                    _walk_next.erase(fid);
                    _walk_fails.erase(fid);
                    _walk_sent.erase(fid);
                    _face.erase(fid);
                }
            }
        }
        // _layout_gate_posts returns early when its key is unchanged, so calling it every pass is
        // cheap.
        if (gate_post_on)
            for (long i = 0L, _end0 = stretches.Count; i < _end0; i++)
                _layout_gate_posts(G.D(stretches[(int)i]));
        // Gaps are refreshed before the defence, sorties and walkers, which all read them on this
        // pass.
        _update_gaps();
        defense.update();
        if (sortie_on)
            for (long i = 0L, _end1 = stretches.Count; i < _end1; i++)
                _sortie_tick(G.D(stretches[(int)i]));
        _outpost_tick();
        // Units out on a sally are left to _run_sortie.
        if (walk_on)
            foreach (object fid in posts.keys())
                if (!sortie_of.has(fid))
                    _walk_tick(w.entities[fid] as SimUnit);
    }
    /// <summary>
    /// Walkers: garrison attackers of one of the walk classes that may take
    /// the wall walk. They stand on a node of their stretch's wall and come
    /// back down when hurt.
    /// </summary>
    public bool walker(SimUnit u)
    {
        // Needs a named attack and wall-walk permission first, then any one of the configured walk
        // classes.
        if (!u.attack.has(Cn.NameN.T) || !w.wallwalk.can_walk(u))
            return false;
        for (long i = 0L, _end0 = _walk_classes.Count; i < _end0; i++)
        {
            object c = _walk_classes[(int)i];
            if (u.classes.has(c))
                return true;
        }
        return false;
    }
    /// <summary>
    /// For a walker on the wall it fights, retreats or edges toward the gap; off the wall it tries
    /// to climb, with the wait doubling after each climb that did not take.
    /// </summary>
    public void _walk_tick(SimUnit u)
    {
        if (!walker(u))
            return;
        GdArray post = G.An(posts[u.id]);
        long slot = G.I(post[0]);
        GdDict s = stretch(slot);
        //  Sortied posts belong to their march (_run_sortie).
        bool retreat = u.hp < u.max_hp * _walk_retreat_hp;
        // A nonzero garrison_id means the unit is standing on a wall node.
        if (u.garrison_id != 0L)
        {
            // On the wall: retreat when hurt away from a breach, otherwise
            // fight, or walk toward the gap.
            if (u.wall_slot != 0L)
                _walk_fails.erase(u.id);
            //  Earned on the wall, not merely sent.
            if (u.wall_exit)
                return;
            // A hurt walker comes down to its home, unless its stretch is breached, in which case
            // it stays and fights.
            if (retreat && !gaps.has(slot))
            {
                w.ai.order_move(u, u.home_pos, false, 0d);
                return;
            }
            // Targets are picked only when the unit is not already walking along the wall.
            if (u.wall_path.is_empty())
                _pick_target(u);
            if (u.target_id == 0L && u.wall_path.is_empty())
            {
                //  No marching orders: face the line, and reach the gap in turn.
                u.facing = DetMath.angle(new Vec2(0d, G.I(s.get(Cn.OriginN.T, -1L)) > 0L ? 1d : -1d));
                // Gap shifts share the _walk_next clock with climbing, so a unit does not shift on
                // every pass.
                if (gaps.has(slot) && !(w.tick < G.I(_walk_next.get(u.id, 0L))))
                {
                    //  The same clock as stepping up.
                    _walk_next[u.id] = w.tick + _walk_retry;
                    _shift_to_gap(u, s, (Vec2)gaps[slot]);
                }
            }
            return;
        }
        // Off the wall: no climb while the unit is at a gate, attacking, hurt, or while its
        // stretch is breached.
        if (u.order == Cn.OrderS.GATE || u.order == Cn.OrderS.ATTACK || gaps.has(slot) || retreat)
            return;
        if (_walk_sent.has(u.id))
        {
            _walk_sent.erase(u.id);
            //  The last march did not take — longer before the next try.
            long fails = G.I(_walk_fails.get(u.id, 0L)) + 1L;
            _walk_fails[u.id] = fails;
            // Backoff from a base of 80 with a ceiling of 1200: one failure waits 160, two 320,
            // three 640, four would be 1280 and is cut to 1200; the shift stops growing after 8.
            _walk_next[u.id] = w.tick + G.mini(_walk_retry << (int)G.mini(fails, 8L), _walk_retry_max);
        }
        if (w.tick < G.I(_walk_next.get(u.id, 0L)))
            return;
        // Stamped before the attempt, so a climb that could not even be ordered also waits the
        // base retry.
        _walk_next[u.id] = w.tick + _walk_retry;
        if (_send_up(u, s, G.F(post[1])))
            _walk_sent[u.id] = true;
    }
    /// <summary>Walk to the free node nearest the post's spot across the span,
    /// each candidate tried in turn until one takes the orders (three tries
    /// at most).</summary>
    public bool _send_up(SimUnit u, GdDict s, Double frac)
    {
        long x0 = G.I(s[Cn.X0N.T]);
        long x1 = G.I(s[Cn.X1N.T]);
        long y = G.I(s[Cn.YN.T]);
        // The cell under the post's spot; e.g. x0=10, x1=19, frac 0.3 gives 10 plus round(2.7),
        // which is 13.
        long want = x0 + G.roundi(frac * G.F(x1 - x0));
        long tries = 0L;
        // Offsets for k = 0..4 are 0, +1, -1, +2, -2; a span of 2*(x1-x0)+1 still reaches every
        // cell when want sits at one end.
        long span = 2L * (x1 - x0) + 1L;
        for (long k = 0L, _end0 = span; k < _end0; k++)
        {
            long x = want + ((k + 1L) >> 1) * (k % 2L == 1L ? 1 : -1);
            if (x < x0 || x > x1)
                continue;
            //  Every node of the span, outward from the post's spot.
            SimBuilding node = walk_node(u, new Vec2i(x, y));
            if (node == null)
                continue;
            if (w.wallwalk.order_onto(new List<SimUnit> { u }, node) > 0L)
                return true;
            // Only nodes that exist but refused the order count toward the three tries; cells that
            // yield no node are skipped free.
            tries++;
            if (tries >= 3L)
                break;
        }
        return false;
    }
    public void _pick_target(SimUnit u)
    {
        // Only a unit standing on a wall node picks targets this way.
        SimBuilding g = w.entities.get(u.garrison_id, null) as SimBuilding;
        if (g == null)
            return;
        SimUnit cur = w.entities.get(u.target_id, null) as SimUnit;
        if (cur != null && cur.alive && cur.attack.has(Cn.NameN.T))
            //  Keep fighting, wherever it walks along the row.
            return;
        // Reach is weapon range plus the node's arrow bonus plus the unit's radius.
        Double reach = G.F(u.attack.get(Cn.RangeN.T, 1d)) + G.F(G.Dn(g.def.get(Cn.VisionN.T, GdDict.Empty)).get(Cn.ArrowN.T, 0d)) + u.radius;
        _tmp.clear();
        (w.team_hash[Cn.HazeS.T] as SpatialHash).query(u.pos, reach + 1d, _tmp);
        SimUnit best = null;
        Double bd = Double.PositiveInfinity;
        for (long i = 0L, _end0 = _tmp.Count; i < _end0; i++)
        {
            SimUnit v = _tmp[(int)i] as SimUnit;
            if (!v.alive || !(v.owner == Cn.HazeS.T) || !v.attack.has(Cn.NameN.T) || !SimAir.can_hit(u.attack, v))
                continue;
            if (v.edge_distance(u.pos) > reach)
                continue;
            double d = v.pos.distance_squared_to(u.pos);
            // Equal distances go to the lower id, so the pick does not depend on query order.
            if (d < bd || d == bd && best != null && v.id < best.id)
            {
                best = v;
                bd = d;
            }
        }
        // With nothing in reach, target_id is left as it was.
        if (best != null)
            u.target_id = best.id;
    }
    public void _shift_to_gap(SimUnit u, GdDict s, Vec2 gap)
    {
        //  The nearest wall node (on a stretch span) in march for the breach.
        SimBuilding g = w.entities.get(u.garrison_id, null) as SimBuilding;
        if (g == null)
            return;
        // Unlike _pick_target, the radius is not added here; e.g. range 6 with arrow bonus 2 gives
        // 8, and a unit within 6 of the gap stays.
        Double reach = G.F(u.attack.get(Cn.RangeN.T, 1d)) + G.F(G.Dn(g.def.get(Cn.VisionN.T, GdDict.Empty)).get(Cn.ArrowN.T, 0d));
        if (u.pos.distance_to(gap) <= reach * 0.75d)
            return;
        //  Already within firing reach of the breach.
        GdDict hops = w.wallwalk.bfs(g, 0L);
        //  Every walk step is between nodes of our own wall.
        long x0 = G.I(s[Cn.X0N.T]);
        long x1 = G.I(s[Cn.X1N.T]);
        long y = G.I(s[Cn.YN.T]);
        // The gap's cell, shifted by this unit's frac offset in cells, then clamped to the span.
        long want = G.clampi(w.nav.to_cell(gap).x + G.roundi((G.F(G.A(posts[u.id])[1]) - 0.5d) * 8d / w.cs), x0, x1);
        long span = 2L * (x1 - x0) + 1L;
        //  The cell under the breach, then outward.
        for (long k = 0L, _end0 = span; k < _end0; k++)
        {
            long x = want + ((k + 1L) >> 1) * (k % 2L == 1L ? 1 : -1);
            if (x < x0 || x > x1)
                continue;
            SimBuilding node = walk_node(u, new Vec2i(x, y));
            if (node == null || !hops.has(node.id))
                continue;
            // The unit moves only if the node is more than 4 closer to the gap; the first
            // reachable node ends the search either way.
            if (node.pos.distance_to(gap) + 4d < u.pos.distance_to(gap))
                w.wallwalk.order_onto(new List<SimUnit> { u }, node);
            return;
        }
        //  Nothing reachable along the span: the wall holds the line where it stands.
    }
    /// <summary>The requestable wall node at cell c, or null.</summary>
    public SimBuilding walk_node(SimUnit u, Vec2i c)
    {
        if (!w.nav.in_bounds(c))
            return null;
        //  Beyond the map's edge there is no wall cell at all.
        SimBuilding node = w.entities.get(w.nav.occupant(c), null) as SimBuilding;
        // Must be a wall node the unit may use and stand on.
        if (!(SimWallWalk.is_node(node) && w.wallwalk.may_use(u, node)) || !w.wallwalk.can_stand(u, node))
            return null;
        if (w.wallwalk.free_slot(node) < 0L)
            //  No free slot on it.
            return null;
        long cap = node.garrison_capacity();
        // The company may fill at most its share of a node's capacity, never less than one place;
        // e.g. capacity 4 with share 0.5 allows 2.
        if (!(order_places(node) < G.maxi(1L, G.I(G.F(cap) * _walk_share))))
            //  This company's share of the node is taken.
            return null;
        // Spacing is checked only on nodes with a single row place; with spacing 2 the loop checks
        // just the two adjacent cells.
        if (!(SimWallWalk.row_places(node) > 1L))
        {
            //  Spacing along the span: no other node of ours held nearby.
            for (long d = 1L, _end0 = _walk_spacing; d < _end0; d++)
            {
                foreach (long dx in new long[] { -d, d })
                {
                    Vec2i oc = c + new Vec2i(dx, 0L);
                    if (!w.nav.in_bounds(oc))
                        continue;
                    SimBuilding other = w.entities.get(w.nav.occupant(oc), null) as SimBuilding;
                    if (other != null && other != node && SimWallWalk.is_node(other) && order_places(other) > 0L)
                        return null;
                }
            }
        }
        return node;
    }
    /// <summary>Walk-posts held on a node right now (our standing orders).</summary>
    public long order_places(SimBuilding b)
    {
        // Counts the occupied slots whose unit is owned by Cn.GarrisonS.T.
        long n = 0L;
        for (long i = 0L, _end0 = b.wall_slots.Count; i < _end0; i++)
        {
            long fid = b.wall_slots[(int)i];
            if (fid != 0L)
            {
                SimEntity u = (SimEntity)w.entities.get(fid, null);
                if (u != null && u.owner == Cn.GarrisonS.T)
                    n++;
            }
        }
        return n;
    }
    public void _update_gaps()
    {
        for (long i = 0L, _end0 = stretches.Count; i < _end0; i++)
        {
            GdDict s = G.D(stretches[(int)i]);
            long slot = G.I(s[Cn.SpawnN.T]);
            // An unbreached sector loses its gap entry.
            if (!G.B(w.winter.sector_breached.get(slot, false)))
            {
                gaps.erase(slot);
                continue;
            }
            long y = G.I(s[Cn.YN.T]);
            long x0 = G.I(s[Cn.X0N.T]);
            long x1 = G.I(s[Cn.X1N.T]) + 1L;
            // Scans from x0; the first cell the hazard team can pass becomes the gap. If none is
            // open, the previous entry stays.
            for (long x = x0; x < x1; x++)
            {
                if (!w.nav.blocked_cell(Cn.HazeS.T, new Vec2i(x, y)))
                {
                    gaps[slot] = new Vec2((x + 0.5d) * w.cs, _inner_y(s));
                    break;
                }
            }
        }
    }
    public void think(SimUnit u)
    {
        // round-robin the cadence like the other units, so a stretch's guard does not all plan on one tick
        u.speed_buff = 1d;
        // e.g. interval 5 and unit id 12 thinks on ticks 3, 8, 13 and so on.
        if ((w.tick + u.id) % _interval != 0L || sortie_of.has(u.id))
            return;
        // The defence gets first claim on the unit; if it acts, nothing below runs.
        if (defense.think(u))
            return;
        // A unit on gate orders keeps them unless its stretch has a gap.
        if (u.order == Cn.OrderS.GATE && !gaps.has(u.winter_sector))
            return;
        Vec2 post = post_of(u);
        long slot = u.winter_sector;
        bool breached = gaps.has(slot);
        // A breach widens the zone the unit guards around its post.
        Double reach = breached ? G.F(cfg.get(Cn.BreachReachN.T, 30d)) : G.F(cfg.get(Cn.PostReachN.T, 16d));
        if (u.order == Cn.OrderS.ATTACK)
        {
            SimEntity cur = (SimEntity)w.entities.get(u.target_id, null);
            // An existing attack is kept while the target lives and stands within reach plus 2 of
            // the post, a margin over the reach used to pick it.
            if (cur != null && cur.alive && cur.pos.distance_to(post) <= reach + 2d)
                return;
        }
        SimUnit hostile = _threat(u, post, reach, breached);
        if (hostile != null)
        {
            // The attack is reissued only when the target or order changes, so a live chase is not
            // restarted.
            if (!(hostile.id == u.target_id && u.order == Cn.OrderS.ATTACK))
            {
                w.ai.reset_order(u);
                u.order = Cn.OrderS.ATTACK;
                u.target_id = hostile.id;
                u.auto_target = false;
                // The leash ties the chase to the post, which may be the gap.
                u.leash_origin = post;
            }
        }
        else
        {
            if (u.order == Cn.OrderS.ATTACK)
                w.ai.order_stop(u);
            // Gate facing applies only while the stretch holds; with a gap open the unit simply
            // goes to its spot there.
            object face = breached ? null : _face.get(u.id, null);
            // Hold thresholds: a drifted holder farther than 1.5 walks back, a mover whose goal is
            // off by more than 1 is redirected.
            if (u.order == Cn.OrderS.HOLD && u.pos.distance_to(post) > 1.5d)
                _move_to_post(u, post, face);
            else if (u.order == Cn.OrderS.MOVE && u.goal.distance_to(post) > 1d)
                _move_to_post(u, post, face);
            else if (u.order == Cn.OrderS.HOLD && face != null)
                u.facing = G.F(face);
        }
    }
    public void _move_to_post(SimUnit u, Vec2 post, object face)
    {
        // The facing is applied on arrival, after the walk.
        w.ai.order_move(u, post, false, 0d);
        if (face != null)
        {
            u.end_facing = G.F(face);
            u.face_on_arrival = true;
        }
    }
    public bool gate_poster(SimUnit u)
    {
        // Only unarmed ground units that are not workers stand at gates.
        return u != null && !u.attack.has(Cn.NameN.T) && !u.is_air && !u.is_worker;
    }
    //  The list is a pure function of the sector and its roster; the posts
    //  are laid out again only when that key moves.
    public void _layout_gate_posts(GdDict s)
    {
        if (!gate_post_on)
            return;
        long slot = G.I(s[Cn.SpawnN.T]);
        List<SimUnit> ids = new List<SimUnit>();
        foreach (object fid in posts.keys())
            if (G.I(G.A(posts[fid])[0]) == slot)
            {
                SimUnit u = w.entities.get(fid, null) as SimUnit;
                if (u != null && u.alive && gate_poster(u))
                    ids.append(u);
            }
        List<SimBuilding> gts = w.eid_gates != null ? w.eid_gates.gates_of(s) : new List<SimBuilding>();
        // Key: the sorted member ids, a -1 separator, then gate ids in gates_of order.
        GdArray key = new GdArray();
        for (long i = 0L, _end0 = ids.Count; i < _end0; i++)
            key.append(ids[(int)i].id);
        key.sort();
        key.append(-1L);
        for (long i = 0L, _end1 = gts.Count; i < _end1; i++)
            key.append(gts[(int)i].id);
        if (G.veq(_gp_key.get(slot, new GdArray()), key))
            return;
        _gp_key[slot] = key;
        // Shield-wall capable units go first, then lower ids, so they take the first slot on each
        // gate.
        ids.sort_custom((SimUnit b, SimUnit c) => { bool dw = SimCombat.can_shield_wall(b); bool ew = SimCombat.can_shield_wall(c); return dw != ew ? dw : b.id < c.id; });
        long gn = G.maxi(gts.size(), 1L);
        List<long> made = new List<long>();
        made.resize(gn);
        made.fill(0L);
        //  How many answered this gate so far, for its slot pattern.
        long side = G.I(s.get(Cn.OriginN.T, -1L));
        Double mid = (G.F(G.I(s[Cn.X0N.T])) + G.F(G.I(s[Cn.X1N.T]) + 1L)) * 0.5d * w.cs;
        long n = ids.Count;
        for (long i = 0L, _end2 = n; i < _end2; i++)
        {
            SimUnit u = ids[(int)i];
            // Units go round-robin across gates; e.g. 5 units and 2 gates give k=0,1,2 on the
            // first gate and k=0,1 on the second.
            long gi = i % gn;
            long k = made[(int)gi];
            made[(int)gi] = k + 1L;
            Double cx = mid;
            long gside = side;
            // Without gates, every unit forms around the stretch's middle, on the stretch's own
            // side.
            if (!gts.is_empty())
            {
                cx = gts[(int)gi].pos.x;
                gside = w.eid_gates.side_of(gts[(int)gi]);
            }
            Vec2 p = _gate_slot(cx, G.I(s[Cn.YN.T]), gside, k);
            long team = w.nav_team(u);
            // A blocked slot moves to the nearest open cell within 4.
            if (w.nav.blocked(team, p))
                p = w.nav.cell_center(w.nav.nearest_open(team, w.nav.to_cell(p), 4L));
            u.home_pos = p;
            u.leash_origin = p;
            // The unit faces along the gate's side on the y axis.
            _face[u.id] = (double)DetMath.angle(new Vec2(0d, G.F(gside)));
        }
    }
    public Vec2 _gate_slot(Double cx, long row, long side, long k)
    {
        // With per=2, each ring has 4 spots; e.g. centre 3 and pitch 1.7 place k=0..3 at cx-3,
        // cx+3, cx-4.7, cx+4.7, and k=4 starts ring 1 at cx-3.
        long per = G.maxi(G.I(gp_cfg.get(Cn.RowN.T, 2L)), 1L);
        long ring = k / (2L * per);
        long pos = k % (2L * per);
        Double sgn = pos % 2L == 0L ? -1d : 1d;
        Double x = cx + sgn * (G.F(gp_cfg.get(Cn.CenterN.T, 3d)) + G.F(pos / 2L) * G.F(gp_cfg.get(Cn.PitchN.T, 1.7d)));
        Double off = G.F(gp_cfg.get(Cn.OutN.T, 6d)) + G.F(ring) * G.F(gp_cfg.get(Cn.RingN.T, 1.8d));
        // y is the row centre pushed out by half a cell plus the offset; e.g. row 30, cs 2, side
        // 1, out 6 gives 61-7=54, and ring 1 adds 1.8 more.
        return new Vec2(x, (G.F(row) + 0.5d) * w.cs - G.F(side) * (w.cs * 0.5d + off));
    }
    public SimUnit _threat(SimUnit u, Vec2 post, Double reach, bool breached)
    {
        _tmp.clear();
        (w.team_hash[Cn.HazeS.T] as SpatialHash).query(post, reach + 1d, _tmp);
        bool walker = u.attack.has(Cn.NameN.T);
        Double shield = G.F(u.attack.get(Cn.RangeN.T, 1d)) + u.radius;
        SimUnit best = null;
        Double bestd = Double.PositiveInfinity;
        for (long i = 0L, _end0 = _tmp.Count; i < _end0; i++)
        {
            SimUnit v = _tmp[(int)i] as SimUnit;
            if (!(v.alive && v.owner == Cn.HazeS.T) || v.pos.distance_to(post) > reach)
                continue;
            if (!SimAir.can_hit(u.attack, v))
                continue;
            // While the wall holds, targets beyond it are skipped, except for an armed member when
            // the target's edge is within its range plus radius of the post.
            if (!breached && w.winter.beyond_wall(u.winter_sector, v.pos) && (!walker || v.edge_distance(post) > shield))
                continue;
            double d = v.pos.distance_squared_to(u.pos);
            //  Beyond the wall only an attacker can reach, and only what stands close to its post.
            if (d < bestd || d == bestd && best != null && v.id < best.id)
            {
                best = v;
                bestd = d;
            }
        }
        return best;
    }
    public void _outpost_tick()
    {
        // An empty outposts config turns the whole tick off.
        GdDict c = G.Dn(cfg.get(Cn.OutpostsN.T, new GdDict()));
        if (c.is_empty())
            return;
        long every = G.maxi(G.I(G.F(c.get(Cn.EveryN.T, 120d)) * w.tick_rate), _interval);
        Double reach = G.F(c.get(Cn.HealReachN.T, 12d));
        // Heal per pass is gain times dt times interval, one second's worth of gain per second of
        // time; e.g. gain 1, dt 0.05, interval 5 gives 0.25.
        Double add = G.F(c.get(Cn.GainN.T, 1d)) * w.dt * _interval;
        long settle = G.I(G.F(c.get(Cn.SettleN.T, 5d)) * w.tick_rate);
        GdDict done = new GdDict();
        for (long i = 0L, _end0 = w.buildings.Count; i < _end0; i++)
        {
            SimBuilding b = w.buildings[(int)i];
            if (!(b.alive && b.owner == Cn.GarrisonS.T) || !b.def.has(Cn.OutpostN.T))
                continue;
            long iv = every;
            // Renown scales the period per stretch, never below _interval.
            if (w.renown != null && w.renown.enabled)
            {
                GdDict rst = nearest_stretch(b.pos);
                if (!rst.is_empty())
                    iv = G.maxi(G.I(G.F(every) * w.renown.recruit_mult(G.I(rst[Cn.SpawnN.T]))), _interval);
            }
            // Passes come every _interval ticks, and a window of _interval ticks holds exactly one
            // pass, so this fires once per period, staggered by building id.
            if (b.type_key == Cn.AnlangS.T && (w.tick + b.id) % iv < _interval)
            {
                GdDict s = nearest_stretch(b.pos);
                // Resupply only tops a slot up to the resupply count times scale.
                if (!s.is_empty() && units_at(G.I(s[Cn.SpawnN.T])) < G.I(c.get(Cn.ResupplyN.T, 6L)) * scale)
                {
                    SimUnit u = w.spawn_unit(Cn.GarrisonS.T, G.S(c.get(Cn.ResupplyTypeN.T, Cn.GarrisonT.KIND)), w.find_spawn_point(b, Cn.GarrisonS.T, b.id));
                    _post(u, s, _next_frac(G.I(s[Cn.SpawnN.T])));
                    recruits++;
                }
            }
            _tmp.clear();
            (w.team_hash[Cn.GarrisonS.T] as SpatialHash).query(b.pos, reach + 2d, _tmp);
            for (long j = 0L, _end1 = _tmp.Count; j < _end1; j++)
            {
                SimUnit u = _tmp[(int)j] as SimUnit;
                // Heals only members off the wall, hurt, not hit within the settle time, and
                // inside reach of this outpost.
                if (!(u.alive && u.owner == Cn.GarrisonS.T) || u.garrison_id != 0L || !(u.hp < u.max_hp) || !(w.tick - u.last_hit_tick >= settle) || done.has(u.id) || !(b.edge_distance(u.pos) <= reach))
                    continue;
                // A unit in reach of several outposts heals only once per pass.
                done[u.id] = true;
                u.hp = G.minf(u.hp + add, u.max_hp);
            }
        }
    }
    public bool _quiet()
    {
        // The next wave is announced, or the last one just arrived.
        SimWinter wt = w.winter;
        if (wt == null || !wt.enabled)
            return false;
        // An announced next wave counts as quiet unless the config turns that off.
        if (G.B(sortie_cfg.get(Cn.IfUnannouncedN.T, true)) && wt.next_wave < wt.waves.Count && wt.announced.has(wt.next_wave))
            return true;
        if (wt.next_wave > 0L && !(wt.next_wave > wt.waves.Count))
        {
            GdDict wv = G.D(wt.waves[(int)(wt.next_wave - 1L)]);
            // The last wave, if it carries the flag, stays quiet for the configured seconds after
            // it arrives.
            if (G.B(wv.get(Cn.CarryN.T, false)) && w.tick - wt.at_tick(G.F(wv[Cn.TN.T])) < G.I(G.F(sortie_cfg.get(Cn.IfArrivedWithinN.T, 180d)) * w.tick_rate))
                return true;
        }
        return false;
    }
    public List<SimUnit> _choir_out(SimBuilding g, Double r)
    {
        List<SimUnit> out_ = new List<SimUnit>();
        _tmp.clear();
        (w.team_hash[Cn.HazeS.T] as SpatialHash).query(g.pos, r + 1d, _tmp);
        for (long i = 0L, _end0 = _tmp.Count; i < _end0; i++)
        {
            SimUnit u = _tmp[(int)i] as SimUnit;
            // Hazard ground units within r of the gate and outside it, sorted by id so order is
            // stable.
            if (u.alive && u.owner == Cn.HazeS.T && !u.is_air && u.pos.distance_to(g.pos) <= r && w.eid_gates.outside(g, u.pos))
                out_.append(u);
        }
        out_.sort_custom((SimUnit b, SimUnit c) => b.id < c.id);
        return out_;
    }
    public void _sortie_tick(GdDict s)
    {
        long slot = G.I(s[Cn.SpawnN.T]);
        // A live sally runs its march instead of a new check.
        if (sorties.has(slot))
        {
            _run_sortie(s, G.D(sorties[slot]));
            return;
        }
        if (w.tick < G.I(_sortie_next.get(slot, 0L)))
            return;
        _sortie_next[slot] = w.tick + _sortie_check;
        // No sally while the stretch is breached, the defence holds it, or things are quiet.
        if (gaps.has(slot) || defense.holds_breach(slot) || _quiet())
            return;
        //  No sally while the stretch is breached.
        Double reach = G.F(sortie_cfg.get(Cn.ChoirReachN.T, 46d));
        SimBuilding gate = null;
        long gbest = 0L;
        List<SimBuilding> gts = w.eid_gates.gates_of(s);
        // Barred gates and gates with any hazard right at them are skipped; of the rest, the one
        // with the most outside wins, ties keeping the first.
        for (long j = 0L, _end0 = gts.Count; j < _end0; j++)
        {
            SimBuilding g = gts[(int)j];
            if (w.eid_gates.is_barred(g))
                continue;
            List<SimUnit> out_ = _choir_out(g, reach);
            if (out_.is_empty())
                continue;
            bool standoff = false;
            for (long k = 0L, _end1 = out_.Count; k < _end1; k++)
            {
                SimUnit v = out_[(int)k];
                if (g.edge_distance(v.pos) <= w.eid_gates._bar_r)
                {
                    standoff = true;
                    break;
                }
            }
            if (standoff)
                continue;
            if (out_.size() > gbest)
            {
                gate = g;
                gbest = out_.size();
            }
        }
        if (gate == null)
            return;
        List<SimUnit> ids = new List<SimUnit>();
        foreach (object fid in posts.keys())
        {
            if (!(G.I(G.A(posts[fid])[0]) == slot))
                continue;
            SimUnit u = w.entities.get(fid, null) as SimUnit;
            // Candidates are members off the wall, not on gate orders, and at 60% hp or more.
            if (u == null || !u.alive || u.garrison_id != 0L || u.order == Cn.OrderS.GATE || u.hp < u.max_hp * 0.6)
                continue;
            ids.append(u);
        }
        // Members without a named attack come first, then those nearer the gate, then lower ids.
        ids.sort_custom((SimUnit b, SimUnit c) => { bool ba = b.attack.has(Cn.NameN.T); bool ca = c.attack.has(Cn.NameN.T); return ba != ca ? !ba : b.pos.distance_squared_to(gate.pos) is var db && c.pos.distance_squared_to(gate.pos) is var dc && db != dc ? db < dc : b.id < c.id; });
        long total = units_at(slot);
        long ex = w.renown != null ? w.renown.sortie_extra(slot) : 0L;
        // e.g. 10 members at fraction 0.6 gives 6, inside the 2..8 bounds; 3 members gives 1,
        // raised to 2.
        long n = G.clampi(G.I(G.floor(G.F(total) * G.F(sortie_cfg.get(Cn.FractionN.T, 0.6d)))) + ex, G.I(sortie_cfg.get(Cn.MinN.T, 2L)), G.I(sortie_cfg.get(Cn.MaxN.T, 8L)) + ex);
        // Leaves the configured number behind; 3 members leaving 2 cuts n to 1, below the minimum,
        // so no sally.
        n = G.mini(n, G.mini(ids.size(), total - G.I(sortie_cfg.get(Cn.LeaveN.T, 2L))));
        if (n < G.I(sortie_cfg.get(Cn.MinN.T, 2L)) || G.F(gbest) > G.F(sortie_cfg.get(Cn.MaxStandingN.T, 2d)) * n)
            //  Too few to spare, or too many outside for the sally.
            return;
        GdArray chosen = new GdArray();
        Double sum = 0d;
        Double heal = w.renown != null ? w.renown.sortie_heal(slot) : 0d;
        for (long k = 0L, _end2 = n; k < _end2; k++)
        {
            SimUnit u = ids[(int)k];
            if (heal > 0d)
                u.hp = G.minf(u.hp + u.max_hp * heal, u.max_hp);
            chosen.append(u.id);
            // The summed hp becomes the strength later compared against.
            sum += u.hp;
            sortie_of[u.id] = slot;
            u.target_id = 0L;
        }
        sorties[slot] = new GdDict { { Cn.GateN.T, gate.id }, { Cn.MemberN.T, chosen }, { Cn.PhaseN.T, 0L }, { Cn.HomeAtN.T, w.tick }, { Cn.StrengthN.T, sum }, { Cn.HitN.T, new GdDict() } };
        sorties_sent++;
        // Holds the gate for four check periods; _run_sortie renews this every pass.
        w.eid_gates.holds[gate.id] = w.tick + _sortie_check * 4L;
        // Orders the chosen onto the enemies outside right away.
        _lead_out(G.D(sorties[slot]), gate);
        w.emit_public(new GdDict { { Cn.TypeN.T, Cn.SortieS.T }, { Cn.SpawnN.T, slot }, { Cn.CountN.T, n }, { Cn.XN.T, gate.pos.x }, { Cn.PosYN.T, gate.pos.y } });
    }
    public bool _lead_out(GdDict so, SimBuilding gate)
    {
        Double r = G.F(sortie_cfg.get(Cn.LeadReachN.T, 48d));
        List<SimUnit> out_ = _choir_out(gate, r);
        if (out_.is_empty())
            return false;
        // Members in the hit set are heading home and get no new target.
        GdDict hits = G.D(so[Cn.HitN.T]);
        GdArray ids = G.A(so[Cn.MemberN.T]);
        for (long i = 0L, _end0 = ids.Count; i < _end0; i++)
        {
            object fid = ids[(int)i];
            SimUnit u = w.entities.get(fid, null) as SimUnit;
            if (u == null || !u.alive || hits.has(fid))
                continue;
            SimUnit cur = w.entities.get(u.target_id, null) as SimUnit;
            // A member already attacking a live target still outside keeps it.
            if (u.order == Cn.OrderS.ATTACK && cur != null && cur.alive && out_.has(cur))
                continue;
            SimUnit best = null;
            Double bestd = Double.PositiveInfinity;
            for (long j = 0L, _end1 = out_.Count; j < _end1; j++)
            {
                SimUnit v = out_[(int)j];
                if (!SimAir.can_hit(u.attack, v))
                    continue;
                double d = v.pos.distance_squared_to(u.pos);
                if (d < bestd)
                {
                    best = v;
                    bestd = d;
                }
            }
            if (best == null)
                continue;
            w.ai.reset_order(u);
            u.order = Cn.OrderS.ATTACK;
            u.target_id = best.id;
            u.auto_target = false;
            // The leash sits just outside the gate, so the chase stays near it.
            u.leash_origin = w.eid_gates.outer_point(gate, 4d);
        }
        // True while anything stands outside, even if no member could be given a target.
        return true;
    }
    public void _run_sortie(GdDict s, GdDict so)
    {
        long slot = G.I(s[Cn.SpawnN.T]);
        SimBuilding gate = w.entities.get(G.I(so[Cn.GateN.T]), null) as SimBuilding;
        GdArray ids = new GdArray();
        Double standing = 0d;
        Vec2 c = Vec2.ZERO;
        long nout = 0L;
        GdArray all = G.A(so[Cn.MemberN.T]);
        for (long i = 0L, _end0 = all.Count; i < _end0; i++)
        {
            object fid = all[(int)i];
            SimUnit u = w.entities.get(fid, null) as SimUnit;
            // Dead or lost members leave the sally record.
            if (u == null || !u.alive || !(u.owner == Cn.GarrisonS.T))
            {
                sortie_of.erase(fid);
                continue;
            }
            ids.append(fid);
            standing += u.hp;
            if (gate != null && w.eid_gates.outside(gate, u.pos))
            {
                c += u.pos;
                nout++;
            }
        }
        so[Cn.MemberN.T] = ids;
        // With nobody left, or the gate gone, the sally ends where it stands.
        if (ids.is_empty() || gate == null || !gate.alive)
        {
            //  Nobody left, or no gate to come home through.
            _end_sortie(slot, so);
            return;
        }
        w.eid_gates.holds[gate.id] = w.tick + _sortie_check * 4L;
        GdDict hits = G.D(so[Cn.HitN.T]);
        Vec2 nd;
        if (G.I(so[Cn.PhaseN.T]) == 0L)
        {
            for (long i = 0L, _end1 = ids.Count; i < _end1; i++)
            {
                object fid = ids[(int)i];
                SimUnit u = w.entities.get(fid, null) as SimUnit;
                // In phase 0, members below the engage hp share are marked to head home.
                if (u.hp < u.max_hp * G.F(sortie_cfg.get(Cn.EngageHpN.T, 0.35d)))
                    hits[fid] = true;
            }
            // Turns home when every member is marked, the time limit passes, the summed hp falls
            // below the retreat share of the strength (e.g. 500 at 0.5 means below 250), a gap
            // opens, the defence holds the breach, or it is quiet.
            bool all_out = !(hits.size() < ids.size() && w.tick - G.I(so[Cn.HomeAtN.T]) <= G.I(G.F(sortie_cfg.get(Cn.MaxS.T, 75d)) * w.tick_rate) && !(standing < G.F(so[Cn.StrengthN.T]) * G.F(sortie_cfg.get(Cn.RetreatN.T, 0.5d))) && !gaps.has(slot) && !defense.holds_breach(slot)) || _quiet();
            if (!all_out && nout > 0L)
            {
                c /= G.F(nout);
                _tmp.clear();
                (w.team_hash[Cn.HazeS.T] as SpatialHash).query(c, 15d, _tmp);
                long near = 0L;
                for (long i = 0L, _end2 = _tmp.Count; i < _end2; i++)
                {
                    SimUnit v = _tmp[(int)i] as SimUnit;
                    if (v.alive && v.owner == Cn.HazeS.T && !v.is_air && v.pos.distance_to(c) <= 14d)
                        near++;
                }
                //  Too many enemies around the band outside: turn home.
                all_out = G.F(near) > G.F(sortie_cfg.get(Cn.MusterN.T, 2.5d)) * ids.size();
            }
            // Nothing left outside to fight also sends the band home.
            if (!all_out)
                all_out = !_lead_out(so, gate);
            if (all_out)
                so[Cn.PhaseN.T] = 1L;
        }
        //  Returning: every member walks to the inner point of the gate.
        nd = w.eid_gates.inner_point(gate, 3d);
        GdArray keepdd = new GdArray();
        for (long i = 0L, _end3 = ids.Count; i < _end3; i++)
        {
            object fid = ids[(int)i];
            SimUnit u = w.entities.get(fid, null) as SimUnit;
            // In phase 0, unmarked members stay out fighting.
            if (G.I(so[Cn.PhaseN.T]) == 0L && !hits.has(fid))
            {
                keepdd.append(fid);
                continue;
            }
            // Inside the gate and within 3.5 of its inner point counts as home.
            if (!w.eid_gates.outside(gate, u.pos) && u.pos.distance_to(nd) <= 3.5d)
            {
                //  Home: back to the post.
                sortie_of.erase(fid);
                hits.erase(fid);
                w.ai.reset_order(u);
                w.ai.order_move(u, post_of(u), false, 0d);
                continue;
            }
            keepdd.append(fid);
            // The move is issued only when it is not already under way, so it is not reset each
            // pass.
            if (!(u.order == Cn.OrderS.MOVE && u.goal.distance_to(nd) <= 0.5d))
            {
                w.ai.reset_order(u);
                u.target_id = 0L;
                w.ai.order_move(u, nd, false, 0d);
            }
        }
        so[Cn.MemberN.T] = keepdd;
        if (keepdd.is_empty())
        {
            //  Every member ended: the sally is over and the company reposts.
            sorties_home++;
            _end_sortie(slot, so);
        }
    }
    public void _end_sortie(long slot, GdDict so)
    {
        // Members still on the march are released and sent back to their posts.
        GdArray rest = G.A(so[Cn.MemberN.T]);
        for (long i = 0L, _end0 = rest.Count; i < _end0; i++)
        {
            object fid = rest[(int)i];
            sortie_of.erase(fid);
            SimUnit u = w.entities.get(fid, null) as SimUnit;
            if (u != null && u.alive)
            {
                w.ai.reset_order(u);
                w.ai.order_move(u, post_of(u), false, 0d);
            }
        }
        w.eid_gates.holds.erase(G.I(so[Cn.GateN.T]));
        sorties.erase(slot);
        // The cooldown blocks a new sally check on this slot.
        _sortie_next[slot] = w.tick + G.I(G.F(sortie_cfg.get(Cn.CooldownN.T, 30d)) * w.tick_rate);
    }
    /// <summary>The resync messages for a fresh peer (none: derived on the far side).</summary>
    public GdArray resync_msgs()
    {
        return new GdArray();
    }
    /// <summary>state_hash gather: the stations (the defence's too).</summary>
    public void hash_into(List<double> f)
    {
        // Folds counts, gap slots, walk timers, counters, gate posters' homes, the defence, and
        // each sally's phase, hit count and members into f.
        f.append(posts.size());
        for (long i = 0L, _end0 = gaps.size(); i < _end0; i++)
            f.append(G.I(gaps.keys()[(int)i]));
        f.append(kills);
        for (long i = 0L, _end1 = _walk_next.size(); i < _end1; i++)
        {
            object fid = _walk_next.keys()[(int)i];
            // One value per walker mixes its id, next tick, failure count and sent flag.
            f.append(G.I(fid) * 7L + G.I(_walk_next[fid]) + G.I(_walk_fails.get(fid, 0L)) * 3L + (_walk_sent.has(fid) ? 1 : 0));
        }
        // Packs the three counters into one value by scaling them apart.
        f.append(sorties_sent * 1000L + sorties_home + recruits * 1000000L);
        for (long i = 0L, _end2 = _face.size(); i < _end2; i++)
        {
            object fid = _face.keys()[(int)i];
            SimUnit u = w.entities.get(fid, null) as SimUnit;
            // Gate posters enter through their home position.
            if (u != null)
                f.append(G.I(fid) + u.home_pos.x + u.home_pos.y);
        }
        defense.hash_into(f);
        for (long i = 0L, _end3 = sorties.size(); i < _end3; i++)
        {
            object sid = sorties.keys()[(int)i];
            GdDict so = G.D(sorties[sid]);
            // Each sally adds slot, phase and hit-set size, then its member ids.
            f.append(G.I(sid) * 10L + G.I(so[Cn.PhaseN.T]) + G.D(so[Cn.HitN.T]).size() * 1000);
            GdArray m = G.A(so[Cn.MemberN.T]);
            for (long j = 0L, _end4 = m.Count; j < _end4; j++)
                f.append(G.I(m[(int)j]));
        }
    }
}
