/*
 * Routes one player command, a GdDict whose E.t entry names the action, to the code for that
 * action and returns a result string. Many cases forward to private helpers or to subsystems
 * reached through SimWorld. The rest act inline on the ids in the command, resolved through
 * _own_units or _own_building. Cases that act on several targets count successes and return E.ok
 * if any succeeded; otherwise they return the last failure seen or a preset default. A tag with no
 * case returns E.unknown.
 */
using Quavira.Sim.Godot;
using System.Collections.Generic;

namespace Quavira.Sim.Sim;

/// <summary>Dispatch for the player-issued half of the command stream.</summary>
public partial class SimCommands
{
    /// <summary>
    /// Each case reads only the keys it needs. Keys read through the indexer are required, while
    /// keys read with get or has are optional and fall back to a default, such as slot 1, an empty
    /// id list or building 0.
    /// </summary>
    public static string _dispatch(SimWorld w, SimPlayer p, GdDict c)
    {
        string tag = G.S(c[E.t]);
        switch (tag)
        {
            case E.move: return _move(w, p, c);
            case E.patrol: return _patrol(w, p, c);
            case E.attack: return _attack(w, p, c);
            case E.gather: return _gather(w, p, c);
            case E.stop:
                // The same id list is used twice. First every resolved unit is stopped, then every
                // id is tried again as a building. This lets one stop command halt units and clear
                // building priority together.
                foreach (var u in _own_units(w, p, G.A(c[E.ids])))
                    w.ai.order_stop(u);
                var done = G.A(c[E.ids]);
                for (int _iter1 = 0; _iter1 < done.Count; _iter1++)
                {
                    var id = done[_iter1];
                    var b = _own_building(w, p, G.I(id));
                    // Only a resolved building with a nonzero prio_id gets set_prio(b, 0). Ids
                    // that do not resolve to a building come back null and are skipped.
                    if (b != null && b.prio_id != 0) w.bsys.set_prio(b, 0);
                }
                return E.ok;
            case E.stance:
                foreach (var u in _own_units(w, p, G.A(c[E.ids])))
                {
                    // Stance becomes 1 when the m entry matches E.guard, and 0 otherwise. A unit
                    // switched to guard while it is patrolling is also stopped.
                    u.stance = G.veq(c[E.m], E.guard) ? 1L : 0L;
                    if (u.stance == 1L && SimUnitAI.patrolling(u)) w.ai.order_stop(u);
                }
                return E.ok;
            case E.build: return _build(w, p, c);
            case E.wall: return _wall(w, p, c);
            case E.train: return _train(w, p, c);
            case E.cancel: return _cancel(w, p, c);
            case E.age_up: return _age(w, p);
            case E.crown: return _crown(w, p);
            // Surrender and forfeit always report E.ok, whatever the vote or forfeit does.
            case E.surrender: w.surrender_vote(p.slot); return E.ok;
            case E.trade: return w.trade.ship(p, G.I(c[E.pid]), G.D(c[E.n]));
            case E.set_trade: return w.trade.set_target(p, G.I(c[E.src]), G.I(c[E.dst]));
            // The kings and prog subsystems can be null on a world. In that case these commands
            // return E.none instead of calling through.
            case E.king_rally: return w.kings != null ? w.kings.rally(p, G.I(c[E.tgt])) : E.none;
            case E.summon: return w.prog != null ? w.prog.summon(p, G.S(c[E.kind]), G.I(c[E.at])) : E.none;
            case E.answer: return w.fun.answer(p, G.I(c[E.tgt]), G.B(c[E.flag]));
            case E.cheat: return w.fun.cheat(p);
            case E.forfeit: w.forfeit(p.slot, E.quit); return E.ok;
            case E.detonate:
                {
                    var bb = _own_building(w, p, G.I(c[E.b]));
                    // Detonate rejects a building that does not resolve, one whose def sets
                    // E.explodes, and one marked is_eid.
                    if (bb == null || G.B(bb.def.get(E.explodes, false)) || bb.is_eid) return E.bad;
                    // An unfinished site is refunded before it is killed. A completed building is
                    // killed with no refund.
                    if (!bb.built) _refund_site(w, p, bb, false);
                    w.kill(bb, -1, true);
                    return E.ok;
                }
            case E.set_value:
                {
                    var tw = _own_building(w, p, G.I(c[E.src]));
                    // Only buildings whose def holds a non-empty dock_gold array accept this
                    // command.
                    if (tw == null || G.An(tw.def.get("dock_gold", GdArray.Empty)).is_empty()) return E.bad;
                    var ws = w.map.world_size();
                    // The rally point is clamped half a unit inside the world bounds. For example,
                    // with a world 64 wide, x = 70 becomes 63.5 and x = -3 becomes 0.5.
                    tw.rally = new Vec2(G.clampf(G.F(c[E.x]), 0.5, ws.x - 0.5), G.clampf(G.F(c[E.z]), 0.5, ws.y - 0.5));
                    // The occupant of the rally cell is negated. Only a positive result that is
                    // also a key in w.nodes makes rally_res take that node's E.res. Any other case
                    // falls back to E.ok, and the queue is then re-emitted.
                    long occ = -w.nav.occupant(w.nav.to_cell(tw.rally));
                    tw.rally_res = occ > 0 && w.nodes.has(occ) ? G.S(G.D(w.nodes[occ])[E.res]) : E.ok;
                    w.bsys.emit_queue(tw);
                    return E.ok;
                }
            case E.prio:
                {
                    SimBuilding pb = w.entities.get(G.I(c[E.b]), null) as SimBuilding;
                    // The target can be the player's own building or one owned by another in-range
                    // slot that is not an enemy team. Anything else is cleared to null and
                    // rejected below.
                    if (pb != null && (pb.owner != p.slot && (pb.owner < 0 || pb.owner >= w.players.Count || w.is_enemy(p.team, pb.team)))) pb = null;
                    if (pb == null || !pb.alive || !pb.built) return E.bad;
                    // A building at full hp with no sap returns E.full_hp before any worker is
                    // ordered.
                    if (pb.hp >= pb.max_hp && pb.sap <= 0) return E.full_hp;
                    long prioed = 0;
                    var pus = _own_units(w, p, G.A(c[E.ids]));
                    for (int _iter2 = 0; _iter2 < pus.Count; _iter2++)
                    {
                        var u = pus[_iter2];
                        if (!u.is_worker) continue;
                        // Each worker first goes through _defer with a kind 5 order that carries
                        // the building's position and id. Only when _defer returns false is repair
                        // ordered at once. A worker counts as prioritised either way.
                        if (!_defer(w, u, c, new GdDict { [E.kind] = 5L, [E.pos] = pb.pos, [E.b] = pb.id })) w.ai.order_repair(u, pb);
                        prioed++;
                    }
                    return prioed > 0 ? E.ok : E.no_worker;
                }
            case E.barter: return w.trade.trade(p, G.S(c[E.sell]), G.S(c[E.@out]));
            case E.use_ability: return _ability(w, p);
            case E.staff: return w.houses.command(p, c);
            // The command's slot is 1-based, and the hero system takes a 0-based index. A missing
            // slot gives 1, which becomes index 0.
            case E.hero_ability: return w.versus.heroes.use_ability(p, G.I(c.get(E.slot, 1L)) - 1);
            case E.rider: return w.versus.heroes.use_rider(p, G.I(c.get(E.slot, 1L)) - 1);
            // The revive slot comes from m when that key is present, and otherwise defaults to the
            // player's own slot.
            case E.revive: return w.versus.heroes.order_revive(p, _own_units(w, p, G.A(c[E.ids])), c.has(E.m) ? G.I(c[E.m]) : p.slot);
            case E.hero_command:
                // Here the ids key is optional. A missing key passes an empty unit list to the
                // handler.
                return SimDeepHorror.command(w, p, c, _own_units(w, p, G.A(c.get(E.ids, new GdArray()))));
            case E.levy: return w.versus.comeback.levy(p);
            case E.give_wall: return w.wall_order.donate(p, G.A(c[E.ids]));
            case E.dismiss: return _dismiss(w, p, c);
            case E.favor: return w.renown.favor(p, G.S(c[E.kind]), new Vec2(G.F(c.get(E.x, -1.0)), G.F(c.get(E.z, -1.0))));
            case E.hire: return w.companies.command(p, G.S(c[E.m]), G.I(c[E.kind]));
            case E.choose_oath: return w.oath_host.choose(p, G.S(c[E.kind]));
            // A missing kind entry defaults to E.ok.
            case E.alliance: return w.versus.diplomacy.command(p, G.S(c[E.m]), G.I(c[E.pid]), G.S(c.get(E.kind, E.ok)));
            case E.accept_proposal: return w.pact_accept(p.slot);
            case E.garrison: return _garrison(w, p, c);
            case E.ungarrison: return _ungarrison(w, p, c);
            case E.research: return _research(w, p, c);
            case E.upgrade: return _upgrade(w, p, c);
            case E.build_wall_gate: return _wall_gate(w, p, c);
            case E.build_wall_tower: return _wall_tower(w, p, c);
            case E.build_wall_face: return _wall_face(w, p, c);
            // The building lookup is passed straight through, so SimTowerTiers.start receives null
            // when the id does not resolve.
            case E.build_keep_tier: return SimTowerTiers.start(w, p, _own_building(w, p, G.I(c[E.b])));
            case E.hold:
                {
                    var hs = w.entities.get(G.I(c[E.b]), null) as SimBuilding;
                    // Hold only applies to a living, unfinished site. It returns E.no_worker when
                    // _assign_builders reports zero builders assigned.
                    if (hs == null || !hs.alive || hs.built || hs.owner != p.slot && (hs.owner >= w.players.Count || w.is_enemy(p.team, hs.team))) return E.bad;
                    return _assign_builders(w, p, c, new GdArray { hs }, false) > 0 ? E.ok : E.no_worker;
                }
            case E.convoy: return w.logistics.command(p, G.A(c[E.ids]), G.S(c[E.m]), G.I(c.get(E.b, 0L)));
            case E.loot: return _loot(w, p, c);
            // Each resolved building's lit state is set from whether m equals E.light. For
            // example, with three ids where two return E.ok and one returns another code, the
            // result is E.ok. If all three fail, the result is the last failure. If none resolve,
            // it stays E.bad.
            case E.flank:
                {
                    var fres = E.bad;
                    long fhit = 0;
                    foreach (var fid in G.A(c[E.ids]))
                    {
                        var fu = _own_building(w, p, G.I(fid));
                        if (fu == null) continue;
                        var fr = w.air.set_lit(fu, G.veq(c[E.m], E.light));
                        if (fr == E.ok) fhit++; else fres = fr;
                    }
                    return fhit > 0 ? E.ok : fres;
                }
            // set_hay and set_on, further down, return a count, and zero maps to E.no_unit.
            case E.load_catapult: return w.catapult.set_hay(new GdArray(_own_units(w, p, G.A(c[E.ids]))), G.B(c[E.on])) > 0 ? E.ok : E.no_unit;
            case E.hold_gate:
                {
                    var gres = E.no_unit;
                    long ghit = 0;
                    foreach (var gu in _own_units(w, p, G.A(c[E.ids])))
                    {
                        var gr = w.eid_gates.hold(gu, G.B(c[E.on]));
                        if (gr == E.ok) ghit++; else gres = gr;
                    }
                    return ghit > 0 ? E.ok : gres;
                }
            case E.fire: return w.fire_arrows.set_on(new GdArray(_own_units(w, p, G.A(c[E.ids]))), G.B(c[E.on])) > 0 ? E.ok : E.no_unit;
            case E.chain:
                {
                    var cres = E.bad;
                    long chit = 0;
                    foreach (var cid in G.A(c[E.ids]))
                    {
                        var cb = _own_building(w, p, G.I(cid));
                        if (cb == null) continue;
                        var cr = w.air.set_chain_mode(cb, G.B(c[E.on]));
                        if (cr == E.ok) chit++; else cres = cr;
                    }
                    return chit > 0 ? E.ok : cres;
                }
            // Feed stops at the first unit whose order succeeds. If none succeeds, it returns the
            // result of the last unit tried, or E.no_unit when the list is empty.
            case E.feed:
                {
                    var feres = E.no_unit;
                    foreach (var fe in _own_units(w, p, G.A(c[E.ids])))
                    {
                        feres = w.air.lair.order_feed(fe);
                        if (feres == E.ok) return E.ok;
                    }
                    return feres;
                }
            case E.kite:
                {
                    var ktgt = w.entities.get(G.I(c[E.tgt]), null) as SimEntity;
                    // The kite target must exist, be alive, be on an enemy team and be visible to
                    // the player's team. Only units with a non-empty rope_def try the request.
                    if (ktgt == null || !ktgt.alive || !w.is_enemy(p.team, ktgt.team) || !w.visible_to_team(p.team, ktgt)) return E.no_target;
                    long kn2 = 0;
                    foreach (var k in _own_units(w, p, G.A(c[E.ids])))
                        if (!k.rope_def.is_empty() && w.rope.request(k, ktgt)) kn2++;
                    return kn2 > 0 ? E.ok : E.no_unit;
                }
            case E.fire_line:
                {
                    var flres = E.no_unit;
                    long fln = 0;
                    foreach (var u in _own_units(w, p, G.A(c[E.ids])))
                    {
                        // Fire line and sweep share one shape: the same point and direction go to
                        // every unit, and the outcomes are tallied as in the other multi-target
                        // cases.
                        var r = w.air.order_fire_line(u, new Vec2(G.F(c[E.x]), G.F(c[E.z])), G.F(c[E.dir]));
                        if (r == E.ok) fln++; else flres = r;
                    }
                    return fln > 0 ? E.ok : flres;
                }
            case E.sweep:
                {
                    var swres = E.no_unit;
                    long swn = 0;
                    foreach (var u in _own_units(w, p, G.A(c[E.ids])))
                    {
                        var r = w.air.order_sweep(u, new Vec2(G.F(c[E.x]), G.F(c[E.z])), G.F(c[E.dir]));
                        if (r == E.ok) swn++; else swres = r;
                    }
                    return swn > 0 ? E.ok : swres;
                }
            case E.steer:
                {
                    var units = _own_units(w, p, G.A(c[E.ids]));
                    if (units.Count == 0) return E.no_unit;
                    // Steering acts on the first resolved unit only. If that unit is a hero, hero
                    // steering takes over completely.
                    if (w.versus.heroes.is_hero(units[0])) return w.versus.heroes.order_hero_steer(p, units[0], c);
                    var hheld = w.versus.heroes.steered_hero(p.slot);
                    // When on is true or absent, any hero this player is already steering is
                    // dropped before a normal unit is steered.
                    if (hheld != null && G.B(c.get(E.on, true))) w.versus.heroes.hero_steer_drop(hheld, true);
                    return w.air.order_steer(units[0], c);
                }
            case E.land:
                {
                    // The landing direction is null unless the command carries x, in which case x
                    // and z form the point.
                    object toward = c.has(E.x) ? (object)new Vec2(G.F(c[E.x]), G.F(c[E.z])) : null;
                    string lres = E.no_unit;
                    long land = 0;
                    foreach (var u in _own_units(w, p, G.A(c[E.ids])))
                    {
                        var r = w.air.lair.order_land(u, G.B(c[E.on]), toward);
                        if (r == E.ok) land++; else lres = r;
                    }
                    return land > 0 ? E.ok : lres;
                }
            case E.deposit: return _deposit(w, p, c);
            case E.bell:
                // Without an on entry, the bell toggles from the player's current bell_on.
                w.shelter.ring(p, c.has(E.on) ? G.B(c[E.on]) : !p.bell_on);
                return E.ok;
            case E.shelter:
                {
                    SimBuilding target = null;
                    if (c.has(E.b))
                    {
                        target = _own_building(w, p, G.I(c[E.b]));
                        // A shelter target is optional. When b is given, it must pass is_shelter,
                        // or the command returns E.not_shelter.
                        if (!SimShelter.is_shelter(target)) return E.not_shelter;
                    }
                    var sheltering = new List<SimUnit>();
                    foreach (var u in _own_units(w, p, G.A(c[E.ids])))
                        if (SimShelter.allowed(u, target?.def ?? new GdDict { [ait.akl.FM()] = new GdDict { [E.st] = new GdArray { "shelter" } } }))
                            sheltering.append(u);
                    if (sheltering.is_empty()) return E.no_unit;
                    // Units that pass the check are ordered as a group. If order_group reports
                    // zero placed, the result is E.full.
                    return w.shelter.order_group(sheltering, target) > 0 ? E.ok : E.full;
                }
            case E.shield_wall:
                {
                    long sn = 0;
                    var swl = new List<SimUnit>();
                    foreach (var u in _own_units(w, p, G.A(c[E.ids])))
                        if (SimCombat.can_shield_wall(u))
                        {
                            // Every eligible unit gets the new setting. Only those whose
                            // shield_wall is true afterwards are collected for a formation.
                            w.combat.set_shield_wall(u, G.B(c[E.on]));
                            sn++;
                            if (u.shield_wall) swl.append(u);
                        }
                    if (sn == 0) return E.no_infantry;
                    // A formation is formed only when turning on with at least two units in the
                    // wall, and when the command supplies x, dir or face, or sets shape true.
                    if (G.B(c[E.on]) && swl.size() >= 2 && (c.has(E.x) || c.has(E.dir) || c.has(E.face) || G.B(c.get(E.shape, false))))
                        w.combat.line.form(swl, c);
                    return E.ok;
                }
            case E.tip: return _fill(w, p, c);
            case E.clear_snow: return _clear_snow(w, p, c);
            case E.pour_pitch:
                {
                    var pb2 = _own_building(w, p, G.I(c[E.b]));
                    if (pb2 == null) return E.bad;
                    // The pitch result comes straight from the siege system once the building
                    // resolves.
                    return w.siege.pour_pitch(pb2);
                }
            case E.deploy:
                {
                    long n = 0;
                    var du = _own_units(w, p, G.A(c[E.ids]));
                    for (int _i3 = 0; _i3 < du.Count; _i3++)
                    {
                        var u = du[_i3];
                        // Only units with a non-empty deploy_def are ordered. Matching m against
                        // E.pack_up selects packing up over deploying.
                        if (!u.deploy_def.is_empty()) { w.ai.order_deploy(u, G.veq(c[E.m], E.pack_up)); n++; }
                    }
                    return n > 0 ? E.ok : E.no_unit;
                }
            default:
                // Any tag not matched above lands here and changes nothing.
                return E.unknown;
        }
    }
}
