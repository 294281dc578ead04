/*
 * Carries out player commands that order units and buildings: putting builders on sites, casting a
 * house ability, dismissing units, looting piles, moving, patrolling and attacking. Each command
 * first narrows the requested ids with ownership and state filters (_own_units, _own_building,
 * _allied_building). It then hands each unit an order record through _defer, or issues the order
 * directly through w.ai, w.logistics or w.bsys. The string-returning commands return an akl result
 * code, with akl.f() on their success paths. Queued move and patrol orders overwrite each unit's
 * pos with its expected end point while formation slots are assigned, then restore it before
 * anything else happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ait;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

public partial class SimCommands
{
    /// <summary>
    /// Returns 0 without ordering anyone when the id list under akl.kj() is missing or there are no
    /// sites. Otherwise it returns how many of the player's units have the akl.bd() key in their
    /// def, counting both deferred and directly ordered ones.
    /// </summary>
    public static long _assign_builders(SimWorld w, SimPlayer p, GdDict c, GdArray sites, bool in_order = false)
    {
        if (!c.has(akl.kj()) || sites.is_empty())
        {
            return 0;
        }
        var workers = _own_units(w, p, G.A(c[akl.kj()])).filter(u => u.def.has(akl.bd()));
        long workerCount = workers.size();
        for (long wi = 0; wi < workerCount; wi++)
        {
            var u = workers[(int)wi];
            // Group orders fan out, so a crew spreads across the sites. An ordered
            // queue keeps the whole crew on the same start, in line.
            long first = (sites.size() > 1 && !in_order) ? wi * sites.size() / workers.size() : 0;
            // ids lists every site once, starting at first and wrapping with modulo; with 3
            // workers and 2 sites, first is 0*2/3=0, 1*2/3=0 and 2*2/3=1, so the third worker
            // starts on the second site.
            var ids = GdArray.Typed(VType.Int, null);
            long nSites = sites.size();
            for (long k = 0; k < nSites; k++)
                ids.append(((SimBuilding)sites[(int)((first + k) % sites.size())]).id);
            // The deferred record carries the position of this worker's first site and its whole
            // rotated id list; when _defer takes it, no direct build orders are given.
            if (_defer(w, u, c, new GdDict { [akl.Fd()] = 4L, [akl.NO()] = ((SimBuilding)w.entities[ids[0]]).pos, [akl.mU()] = ids }))
            {
                continue;
            }
            long nOrdered = sites.size();
            for (long k = 0; k < nOrdered; k++)
            {
                var st = (SimBuilding)sites[(int)((first + k) % sites.size())];
                // The last argument is false only for the first site of the rotation and true for
                // every later one.
                w.ai.order_build(u, st, k > 0);
            }
        }
        // Counts every matching worker, including those whose order was deferred.
        return workers.size();
    }

    // Cast your house's ability. The cooldown scales with your slot's renown;
    // summoned units spawn at your keep.
    public static string _ability(SimWorld w, SimPlayer p)
    {
        // A house without an entry, or an entry without an ability dict, yields an empty dict and
        // the akl.nj() result.
        var a = G.Dn(G.Dn(w.data.houses.get(p.house, GdDict.Empty)).get(akl.NM(), new GdDict()));
        if (a.is_empty()) return akl.nj();
        // The cooldown is checked before cost, so a player on cooldown is never charged.
        if (w.tick < p.ability_ready_tick) return akl.gq();
        var cost = G.Dn(a.get(akl.bd(), new GdDict()));
        if (!p.can_afford(cost)) return akl.aP();
        p.pay(cost);
        // Cooldown length is the ability's seconds value times the slot's renown multiplier times
        // tick_rate, converted with G.I; 30 seconds at multiplier 1.0 and 20 ticks per second puts
        // the ready tick 600 ticks ahead.
        p.ability_ready_tick = w.tick
            + G.I(G.F(a[akl.ga()]) * w.renown.cooldown_mult(p.slot) * w.tick_rate);
        if (a.has(akl.nK()))
        {
            var b = G.D(a[akl.nK()]);
            // Any earlier self-buff is filtered out before the new one is appended, so recasting
            // replaces the buff rather than stacking it; the two numeric fields default to 1.0 and
            // 0.0, and the expiry tick comes from the buff's duration times tick_rate.
            p.buffs = (GdArray)p.buffs.filter(x => G.S(G.D(x).get("pat", "")) != SimPlayer.PAT_SELF_BUFF);
            p.buffs.append(new GdDict {
                ["pat"] = SimPlayer.PAT_SELF_BUFF, [akl.Bb()] = b[akl.Bb()], [akl.BV()] = b[akl.BV()],
                [akl.Bv()] = G.F(b.get(akl.Bv(), 1.0)),
                [akl.BW()] = G.F(b.get(akl.BW(), 0.0)),
                [akl.fY()] = w.tick + G.I(G.F(b[akl.gA()]) * w.tick_rate) });
        }
        // Timed abilities without a buff record when they run out.
        if (a.has(akl.gA()) && !a.has(akl.nK()))
        {
            // The per-slot dict is created on first use; its entries are keyed by the ability's
            // kind string and hold an end tick.
            if (!w.versus.heroes.house_until.has(p.slot))
                w.versus.heroes.house_until[p.slot] = new GdDict();
            G.D(w.versus.heroes.house_until[p.slot])[G.S(a[akl.bQ()])]
                = w.tick + G.I(G.F(a[akl.gA()]) * w.tick_rate);
        }
        // Three kinds have extra effects here; any other kind only pays, sets the cooldown and
        // emits the event below.
        string kind = G.S(a[akl.bQ()]);
        if (kind == akl.nk())
        {
            for (int i = 0; i < w.buildings.Count; i++)
            {
                var bld = w.buildings[i];
                if (bld.alive && bld.owner == p.slot && !bld.built
                    && (bld.type_key == akl.nM() || bld.type_key == akl.BL() || bld.type_key == akl.nm()))
                {
                    // Only alive, unbuilt buildings of this player with one of three type keys are
                    // finished, by filling hp before calling on_building_complete.
                    bld.hp = bld.max_hp;
                    w.on_building_complete(bld, true);
                }
            }
        }
        else if (kind == akl.nL())
        {
            // Without a live keep nothing is spawned, but cost and cooldown above still apply and
            // the event is still emitted.
            if (w.entities.get(p.keep_id, null) is SimBuilding keep)
            {
                // n runs across all unit types so that each spawn asks find_spawn_point for a
                // different index.
                long n = 0;
                foreach (var key in G.Dn(a.get(akl.FJ(), GdDict.Empty)).keys())
                {
                    long cnt = G.I(G.D(a[akl.FJ()])[key]);
                    for (long i = 0; i < cnt; i++)
                    {
                        w.spawn_unit(p.slot, G.S(key), w.find_spawn_point(keep, p.team, n));
                        n++;
                    }
                }
            }
        }
        else if (kind == akl.nl())
        {
            if (w.entities.get(p.keep_id, null) is SimBuilding keep2)
            {
                // Spawned units are registered with add_temp until hold; the duration defaults to
                // 90 seconds when the ability has none.
                long hold = w.tick + G.I(G.F(a.get(akl.gA(), 90.0)) * w.tick_rate);
                long n = 0;
                foreach (var key in G.Dn(a.get(akl.nN(), GdDict.Empty)).keys())
                {
                    long cnt = G.I(G.D(a[akl.nN()])[key]);
                    for (long i = 0; i < cnt; i++)
                    {
                        var v = w.spawn_unit(p.slot, G.S(key), w.find_spawn_point(keep2, p.team, n));
                        w.versus.heroes.add_temp(v, hold);
                        n++;
                    }
                }
            }
        }
        w.emit_public(new GdDict { [akl.cX()] = akl.NM(), [akl.bP()] = p.slot, [akl.bQ()] = a[akl.bQ()], [akl.l()] = a[akl.l()], [akl.nn()] = p.ability_ready_tick });
        return akl.f();
    }

    /// <summary>
    /// Keeps the order of ids and skips missing or dead entities; a unit passes only if it belongs
    /// to the slot, is not a cart, has shelter_id 0 and is not uncontrolled. A repeated id adds the
    /// unit again.
    /// </summary>
    public static List<SimUnit> _own_units(SimWorld w, SimPlayer p, GdArray ids)
    {
        var out_units = new List<SimUnit>();
        for (int i = 0; i < ids.Count; i++)
        {
            if (w.entities.get(ids[i], null) is not SimEntity e || !e.alive) continue;
            if (e is SimUnit u && e.owner == p.slot && !u.is_cart && u.shelter_id == 0L && !w.versus.heroes.uncontrolled(u))
                out_units.Add(u);
        }
        return out_units;
    }

    // Disbands the chosen units; protected ones are counted and kept.
    public static string _dismiss(SimWorld w, SimPlayer p, GdDict c)
    {
        // Ids that are missing, dead, not units or owned by another slot are skipped without being
        // counted as protected.
        var units = new List<SimUnit>();
        long protectedCount = 0;
        GdArray unitIds = G.A(c[akl.kj()]);
        for (int i = 0; i < unitIds.Count; i++)
        {
            if (!(w.entities.get(unitIds[i], null) is SimEntity e && e.alive && e is SimUnit u && e.owner == p.slot)) continue;
            // Protected means the def fails dismissable_def, the unit is a trade cart or on a
            // trade route, or it is uncontrolled.
            if (!dismissable_def(u.def) || w.trade.carts.has(u.id) || w.trade.routes.has(u.id) || w.versus.heroes.uncontrolled(u))
            {
                protectedCount++;
                continue;
            }
            units.Add(u);
        }
        // akl.nO() is returned only when at least one match was protected and none could be
        // dismissed.
        if (units.is_empty()) return protectedCount > 0 ? akl.nO() : akl.No();
        var xs = new GdArray();
        var ids = new GdArray();
        for (int i = 0; i < units.Count; i++)
        {
            var u = units[i];
            // xs is a flat list of coordinate pairs: units at (3,4) and (7,1) give [3,4,7,1],
            // lined up with ids.
            xs.append(u.pos.x);
            xs.append(u.pos.y);
            ids.append(u.id);
            // Logistics hears of the dismissal before the kill, and the dismissing flag is raised
            // only for the duration of w.kill so that call can tell a dismissal from other deaths.
            w.logistics.on_dismissed(u);
            w.dismissing = true;
            w.kill(u, -1, false);
            w.dismissing = false;
        }
        // The stats counter starts at 0 when absent and grows by the number of units dismissed.
        p.stats[akl.no()] = G.I(p.stats.get(akl.no(), 0L)) + units.Count;
        w.emit_slot(p.slot, new GdDict { [akl.cX()] = akl.no(), [akl.af()] = (long)units.Count, [akl.nP()] = protectedCount, [akl.Ki()] = xs, [akl.Ex()] = ids });
        return akl.f();
    }

    /// <summary>
    /// A def is dismissable only if it has none of the five listed keys and its akl.Bc() array does
    /// not contain akl.gf(); a missing array counts as empty.
    /// </summary>
    public static bool dismissable_def(GdDict def) =>
        !(def.has(akl.Er()) || def.has(akl.mO()) || def.has(akl.Kf()))
        && !def.has(akl.np())
        && !G.A(def.get(akl.Bc(), GdArray.Empty)).has(akl.gf());

    public static string _loot(SimWorld w, SimPlayer p, GdDict c)
    {
        // The pile is looked up by the id under akl.Na(); an unknown id gives an empty dict, which
        // returns akl.NP().
        var pile = G.Dn(w.logistics.loot.get(G.I(c[akl.Na()]), new GdDict()));
        // Hoard piles skip the fog visibility check that other piles must pass for the player's
        // team.
        bool hoard = !pile.is_empty() && SimLogistics.is_hoard(pile);
        if (pile.is_empty() || (!hoard && !((FogGrid)w.fogs[p.team]).is_visible((Vec2)pile[akl.bu()])))
            return akl.NP();
        // A hoard with a positive count under akl.NA() goes straight to send_plunder, and its
        // result is returned without touching the selected units.
        if (hoard && G.I(c.get(akl.NA(), 0L)) > 0)
            return w.logistics.send_plunder(p, G.I(c[akl.Na()]), G.I(c[akl.NA()]));
        long ok = 0;
        var units = _own_units(w, p, G.A(c[akl.kj()]));
        for (int i = 0; i < units.Count; i++)
        {
            var u = units[i];
            // Units with no carrying capacity for this pile are skipped and not counted.
            if (w.logistics.pile_capacity(u, pile) <= 0.0) continue;
            // Garrisoned units join only when the same flag _move reads as its queue flag is set.
            if (u.garrison_id != 0 && !G.B(c.get(akl.jX(), false)))
                continue;
            if (!_defer(
                    w,
                    u,
                    c,
                    new GdDict
                    {
                        [akl.Fd()] = 7L,
                        [akl.NO()] = pile[akl.bu()],
                        [akl.Na()] = G.I(c[akl.Na()]),
                    }))
            {
                // A garrisoned unit that was not deferred gets no direct loot order yet still
                // counts toward ok.
                if (u.garrison_id != 0) continue;
                w.logistics.order_loot(u, G.I(c[akl.Na()]));
            }
            ok++;
        }
        return ok > 0 ? akl.f() : akl.No();
    }

    /// <summary>
    /// Requires a live building on the player's team whose owner index falls within the players
    /// array, so owners outside that range are refused.
    /// </summary>
    public static SimBuilding _allied_building(SimWorld w, SimPlayer p, long id)
    {
        return w.entities.get(id, null) is SimEntity e && e.alive && e is SimBuilding b
            && e.owner < w.players.size() && e.team == p.team ? b : null;
    }

    public static SimBuilding _own_building(SimWorld w, SimPlayer p, long id)
    {
        return w.entities.get(id, null) is SimEntity e && e.alive && e is SimBuilding b && e.owner == p.slot
            ? b
            : null;
    }

    public static string _move(SimWorld w, SimPlayer p, GdDict c)
    {
        var units = _own_units(w, p, G.A(c[akl.kj()]));
        if (units.is_empty()) return akl.No();
        var size = w.map.world_size();
        // The target is clamped half a unit inside the map; on a 100-wide map x stays within [0.5,
        // 99.5].
        var pos = new Vec2(
            G.clampf(G.F(c[akl.bx()]), 0.5, size.x - 0.5),
            G.clampf(G.F(c[akl.gn()]), 0.5, size.y - 0.5));
        // The presence of the akl.cx() key selects assign_spec, which takes the akl.dc() and
        // akl.cx() values instead of the formation string.
        bool spec = c.has(akl.cx());
        bool queue = G.B(c.get(akl.jX(), false));

        // A queued order is laid out from where each unit will be; remember where they stand.
        var judgePos = new List<Vec2>();
        if (queue)
        {
            for (int i = 0; i < units.Count; i++)
            {
                var u = units[i];
                judgePos.Add(u.pos);
                u.pos = w.ai.planned_pos(u);
            }
        }
        var assigned = spec
            ? SimFormation.assign_spec(
                units,
                pos,
                G.F(c[akl.dc()]),
                G.F(c[akl.cx()]),
                w.rules)
            : SimFormation.assign(
                units,
                pos,
                G.S(c[akl.Mg()]),
                w.rules);
        if (queue)
        {
            // Put each unit back where it stands.
            for (long i = units.size(); i-- > 0;) units[(int)i].pos = judgePos[(int)i];
        }

        // A non-queued order that the combat line takes via move_line returns success here and
        // skips the group move below.
        if (!queue && w.combat.line.move_line(units, pos, c)) return akl.f();

        // assign returns a three-part array: the units in slot order, their positions, and a value
        // passed through to the AI and deferred records.
        var men = G.Al(assigned[0]);
        var posns = G.Al(assigned[1]);
        double speed = 0.0;
        // Unless the formation string equals akl.mR() without a spec, the group moves at its
        // slowest base_speed; speeds 3, 5 and 4 give 3, otherwise speed stays 0.
        if (!G.veq(c[akl.Mg()], akl.mR()) || spec)
        {
            speed = double.PositiveInfinity;
            for (int i = 0; i < men.Count; i++) speed = G.minf(speed, ((SimUnit)men[i]).base_speed);
        }
        // Formation positions can fall outside the map, so each is clamped again with the same
        // half-unit margin.
        long nPos = posns.size();
        for (long i = 0; i < nPos; i++)
        {
            var pt = (Vec2)posns[(int)i];
            posns[(int)i] = new Vec2(
                G.clampf(pt.x, 0.5, size.x - 0.5),
                G.clampf(pt.y, 0.5, size.y - 0.5));
        }

        if (queue)
        {
            // The deferred kind is 1 or 0 depending on the akl.mr() flag, which is also passed to
            // order_group_move.
            long req = G.B(c[akl.mr()]) ? 1 : 0;
            var qm = new GdArray();
            var qp = new GdArray();
            long nMen = men.size();
            for (long i = 0; i < nMen; i++)
            {
                var u = (SimUnit)men[(int)i];
                if (_defer(
                        w,
                        u,
                        c,
                        new GdDict
                        {
                            [akl.Fd()] = req,
                            [akl.NO()] = posns[(int)i],
                            [akl.nQ()] = speed,
                            [akl.nq()] = G.F(assigned[2]),
                        }))
                    continue;
                qm.append(u);
                qp.append(posns[(int)i]);
            }
            // After a queued order only the units not taken by _defer remain; if all were
            // deferred, the command still succeeds.
            men = qm;
            posns = qp;
            if (men.is_empty()) return akl.f();
        }

        // force_ice is raised only for the duration of this one call and reset right after it.
        w.ai.force_ice = G.B(c.get(akl.mS(), false));
        w.ai.order_group_move(men, posns, G.B(c[akl.mr()]), speed, G.F(assigned[2]));
        w.ai.force_ice = false;

        // Units are joined only when they share a real speed and there are at least two.
        if (speed > 0 && men.size() > 1) SimFormation.join(men, speed);
        return akl.f();
    }

    public static string _patrol(SimWorld w, SimPlayer p, GdDict c)
    {
        var own = _own_units(w, p, G.A(c[akl.kj()]));
        var units = new List<SimUnit>();
        // Units that SimUnitAI.can_patrol rejects are dropped before formation assignment.
        for (int i = 0; i < own.Count; i++) if (SimUnitAI.can_patrol(own[i])) units.Add(own[i]);
        if (units.Count == 0) return akl.No();
        var size = w.map.world_size();
        var pos = new Vec2(
            G.clampf(G.F(c[akl.bx()]), 0.5, size.x - 0.5),
            G.clampf(G.F(c[akl.gn()]), 0.5, size.y - 0.5));
        bool queue = G.B(c.get(akl.jX(), false));
        bool pingPong = G.B(c.get(akl.ms(), false));
        var heres = new List<Vec2>();
        if (queue)
        {
            // A queued patrol runs from where the line will end up; match it there.
            for (int i = 0; i < units.Count; i++)
            {
                heres.Add(units[i].pos);
                // A unit already patrolling is measured from its last patrol point, any other unit
                // from its planned position.
                units[i].pos = SimUnitAI.patrolling(units[i])
                    ? units[i].patrol_pts[units[i].patrol_pts.Count - 1]
                    : w.ai.planned_pos(units[i]);
            }
        }
        var assigned = SimFormation.assign(units, pos, G.S(c[akl.Mg()]), w.rules);
        if (queue)
        {
            for (int i = 0; i < units.Count; i++) units[i].pos = heres[i];
        }
        var men = G.Al(assigned[0]);
        var posns = G.Al(assigned[1]);
        double speed = 0.0;
        if (!G.veq(c[akl.Mg()], akl.mR()))
        {
            speed = double.PositiveInfinity;
            for (int i = 0; i < men.Count; i++) speed = G.minf(speed, ((SimUnit)men[i]).base_speed);
        }
        var qm = new GdArray();
        var qp = new GdArray();
        for (long i = 0; i < men.size(); i++)
        {
            var u = (SimUnit)men[(int)i];
            var pt = (Vec2)posns[(int)i];
            pt = new Vec2(G.clampf(pt.x, 0.5, size.x - 0.5), G.clampf(pt.y, 0.5, size.y - 0.5));
            // A second click extends a queued patrol instead of replacing it
            if (queue && SimUnitAI.patrolling(u))
            {
                w.ai.patrol_append(u, pt);
                continue;
            }
            // Only queued orders are offered to _defer; patrol points use the same half-unit clamp
            // as moves.
            if (queue && _defer(
                    w,
                    u,
                    c,
                    new GdDict
                    {
                        [akl.Fd()] = 10L,
                        [akl.NO()] = pt,
                        [akl.nQ()] = speed,
                        [akl.ms()] = pingPong,
                    }))
                continue;
            qm.append(u);
            qp.append(pt);
        }
        men = qm;
        posns = qp;
        if (men.is_empty()) return akl.f();
        // Each patrol runs between where the unit stands and its point
        var itin = new List<Vec2>();
        for (int i = 0; i < men.Count; i++) itin.Add(((SimUnit)men[i]).pos);
        w.ai.order_group_move(men, posns, true, speed, G.F(assigned[2]));
        for (int i = 0; i < men.Count; i++)
        {
            var u = (SimUnit)men[i];
            // A patrol starts only for units whose order field equals 2 after the group move.
            if (u.order == 2) w.ai.patrol_begin(
                u, new List<Vec2>{itin[i], (Vec2)posns[i]}, pingPong);
        }
        if (speed > 0 && men.Count > 1) SimFormation.join(men, speed);
        return akl.f();
    }

    public static string _attack(SimWorld w, SimPlayer p, GdDict c)
    {
        // A gate, or a building whose def has the akl.hG() key, returns akl.nR() before any check
        // of team or visibility.
        if (w.entities.get(c[akl.mT()], null) is SimEntity proof
            && proof.alive && proof is SimBuilding proofBuilding
            && (proofBuilding.eid_gate || proof.def.has(akl.hG())))
            return akl.nR();
        // The target must be alive, not a projectile, and on a team that is an enemy of the
        // player's.
        if (!(w.entities.get(c[akl.mT()], null) is SimEntity t && t.alive && !(t is SimProjectile)
              && w.is_enemy(p.team, t.team)))
            return akl.NP();
        // Fog: you cannot order what your side cannot see
        if (!w.visible_to_team(p.team, t)) return akl.NP();
        if (t is SimBuilding tb && SimEarthworks.is_earthwork(tb))
            return akl.nr();
        if (t is SimBuilding tg && tg.eid_gate)
            return akl.nR();
        // The same id list is read as buildings and as units; own buildings with an attack get the
        // target as priority, and priosSkip becomes akl.nS() if any of them refuses it.
        long priosOn = 0;
        string priosSkip = akl.f();
        var bldIds = G.A(c[akl.kj()]);
        for (int i = 0; i < bldIds.Count; i++)
        {
            SimBuilding b = _own_building(w, p, G.I(bldIds[i]));
            if (b == null || b.attack.is_empty()) continue;
            if (!w.bsys.prio_allowed(b, t))
            {
                priosSkip = akl.nS();
                continue;
            }
            w.bsys.set_prio(b, t.id);
            priosOn++;
        }
        long armed = 0;
        long refusedRange = 0;
        long refusedNature = 0;
        long refusedMounted = 0;
        var units = _own_units(w, p, G.A(c[akl.kj()]));
        for (int i = 0; i < units.Count; i++)
        {
            var u = units[i];
            // A garrisoned unit with a rope def counts as armed once w.rope.request accepts, and
            // skips every later check.
            if (!u.rope_def.is_empty() && u.garrison_id != 0
                && w.rope.request(u, t))
            {
                armed++;
                continue;
            }
            // Ladder carriers only go for targets their ladders can reach
            if (!u.ladder_def.is_empty())
            {
                // Ladder carriers never reach the ordinary checks below; they count only when the
                // target passes ladder_target.
                if (w.siege.ladder_target(p.team, t))
                {
                    if (!_defer(w, u, c, new GdDict
                        {
                            [akl.Fd()] = 2L,
                            [akl.NO()] = t.pos,
                            [akl.F()] = t.id,
                        }))
                        w.ai.order_attack(u, t);
                    armed++;
                }
                continue;
            }
            if (SimSiegeWorks.can_sap(w, u, t))
            {
                if (!_defer(w, u, c, new GdDict
                    {
                        [akl.Fd()] = 2L,
                        [akl.NO()] = t.pos,
                        [akl.F()] = t.id,
                    }))
                    w.ai.order_attack(u, t);
                armed++;
                continue;
            }
            // Units that attack buildings only, and those with the akl.aS() attack kind facing a
            // building, are skipped without adding to any refusal count.
            if (u.buildings_only && !(t is SimBuilding)) continue;
            // A garrisoned unit or a mounted building needs an attack that reaches it
            bool boarded = (t is SimUnit bu && bu.garrison_id != 0)
                || (t is SimBuilding bb && bb.mounted && !u.is_air);
            if (boarded && !u.attack.has(akl.az()))
            {
                refusedMounted++;
                continue;
            }
            if (G.S(u.attack.get(akl.jl(), akl.jM())) == akl.aS() && t is SimBuilding)
                continue;
            // The can_hit test feeds refusedNature and the can_damage test feeds refusedRange, and
            // can_duel overrides either refusal.
            if (!SimAir.can_hit(u.attack, t) && !SimAir.can_duel(u, t))
            {
                refusedNature++;
                continue;
            }
            if (!SimWorld.can_damage(u.attack, t) && !SimAir.can_duel(u, t))
            {
                refusedRange++;
                continue;
            }
            if (!_defer(w, u, c, new GdDict
                {
                    [akl.Fd()] = 2L,
                    [akl.NO()] = t.pos,
                    [akl.F()] = t.id,
                }))
                w.ai.order_attack(u, t);
            armed++;
        }
        // With no unit armed, a building priority counts as success; after that the refusals
        // decide in a fixed order, so two units refused in the can_damage test and one refused as
        // mounted return akl.ns().
        if (armed == 0 && priosOn > 0) return akl.f();
        if (armed == 0 && refusedRange > 0) return akl.ns();
        if (armed == 0 && refusedNature > 0) return akl.nT();
        if (armed == 0 && refusedMounted > 0) return akl.nt();
        if (armed == 0 && priosSkip != akl.f()) return priosSkip;
        return armed > 0 ? akl.f() : akl.No();
    }

    /// True when the cell at pos or one of its neighbours is explored.
    public static bool _node_explored(SimWorld w, FogGrid fog, Vec2 pos)
    {
        // Probes the 3×3 block of cells around pos; with cell_size 2 at (5,5) it tests x and y
        // among 3, 5 and 7.
        double cs = w.map.cell_size;
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
                if (fog.is_explored(pos + new Vec2(dx * cs, dy * cs))) return true;
        return false;
    }
}
