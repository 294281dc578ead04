/*
 * Runs a co-op boss event. Once the winter's wave count reaches min_song, resource nodes are
 * grouped into veins. Mining them and losing keeps near them raises unrest, and at full unrest a
 * demon spawns at the loudest vein after a warning delay. update() advances the event each tick
 * and think() steers the demon. command(), oath() and chain_cmd() take player orders to drop the
 * bridge it crosses, sacrifice a hero on that bridge, or chain it until it sinks. Outcomes go out
 * as w.emit_public events and are summed up by result(), score_bonus() and hash_into().
 */
using Quavira.Sim.Godot;
using System.Collections.Generic;
using System;

namespace Quavira.Sim.Sim;

/// <summary>
/// One instance per world keeps all event state in the public fields below. Timers hold absolute
/// tick numbers compared against w.tick, and several of them use -1 for none. Several methods share
/// the scratch list _tmp, so each query result must be used before the next call refills it.
/// </summary>
public class SimDeepHorror
{
    /// <summary>
    /// A building can be lured to only while it is alive, lit, not mounted, held by a player slot
    /// (owner below the player count) and its def has a Heat entry. Every condition is rechecked on
    /// each call, so a fire that goes out stops being a target.
    /// </summary>
    public bool _fire_ok(SimBuilding b) { return b != null && b.alive && b.lit && !b.mounted && b.owner < w.players.Count && b.def.has(SK.Heat()); }
    public SimBuilding _lure_fire(SimUnit u, GdDict lc) {
        // Reach defaults to 40. The current fire is kept while it is valid and within 1.5 × reach,
        // so with reach 40 the demon stays committed until the fire is more than 60 away; only
        // then does it search again.
        double rad = G.F(lc.get(SK.Reach(), 40.0)); SimBuilding f = fire_id != 0 ? w.entities.get(fire_id, null) as SimBuilding : null;
        if (_fire_ok(f) && f.pos.distance_to(u.pos) <= rad * 1.5) return f; SimBuilding best = null; double bd = double.PositiveInfinity;
        for (long bi = 0; bi < w.buildings.Count; bi++) {
            SimBuilding b = w.buildings[(int)bi];
            if (!_fire_ok(b)) { continue; }
            // Only fires within plain reach are candidates. The nearest wins, and equal distances
            // go to the lower id, so the same state always yields the same choice.
            double d = b.pos.distance_to(u.pos); if (d > rad) { continue; } if (d < bd || (d == bd && b.id < best.id)) { bd = d; best = b; } }
        return best; }
    /// <summary>
    /// Returns the closest eligible enemy unit whose edge (centre distance minus its radius) lies
    /// within r, or null. The hash query pads r by 2 so units whose centres lie just outside still
    /// get measured.
    /// </summary>
    public SimUnit _nearest_foe(SimUnit u, double r, bool chorus_only) {
        // _tmp is cleared and refilled here, so any earlier result held in it is lost.
        _tmp.clear(); w.unit_hash.query(u.pos, r + 2.0, _tmp); SimUnit best = null; double bd = double.PositiveInfinity;
        for (long i = 0; i < _tmp.Count; i++) {
            SimUnit v = _tmp[(int)i] as SimUnit;
            if (!_victim(v) || v.passive || v.garrison_id != 0 || !w.is_enemy(u.team, v.team)) { continue; }
            // chorus_only keeps only units with owner 254.
            if (chorus_only && v.owner != 254) { continue; }
            double d = v.pos.distance_to(u.pos) - v.radius; if (d > r) { continue; } if (d < bd || (d == bd && v.id < best.id)) { bd = d; best = v; } }
        return best; }
    /// <summary>
    /// Steers the demon toward fires instead of keeps. Returning false hands control back to the
    /// keep march in think(). It returns false when the Lure config is empty, when it is marked
    /// Methodical, or when no fire is in reach.
    /// </summary>
    public bool _lure_think(SimUnit u) {
        GdDict cfg = _c(SK.Lure());
        if (cfg.is_empty() || G.B(cfg.get(SK.Methodical(), false))) { return false; }
        SimBuilding f = _lure_fire(u, cfg);
        // Losing a fire clears the devour state, replans the keep route from here and restarts the
        // stuck sampler from the current spot.
        if (f == null) { if (fire_id != 0) { fire_id = 0; devour_until = -1; _plan_route(u); stuck_pos = u.pos; stuck_check = w.tick + _ticks(G.F(_c(SK.Layout()).get(SK.Stuck(), 6.0))); } return false; }
        // A newly chosen fire resets the devour timer and is announced with a Grow event, once per
        // switch.
        if (f.id != fire_id) { fire_id = f.id; devour_until = -1; w.emit_public(new GdDict { { SK.cmd(), SK.Grow() }, { SK.id(), u.id }, { SK.target(), f.id }, { SK.player(), f.owner }, { SK.x(), f.pos.x }, { SK.y(), f.pos.y } }); }
        // keep and foe are edge ranges padded by the demon's radius: with defaults, 18 and 4 plus
        // radius.
        double keep = G.F(ucfg.get(SK.KeepRange(), 18.0)) + u.radius; double foe = G.F(cfg.get(SK.FoeRange(), 4.0)) + u.radius;
        SimUnit tkv = w.entities.get(u.target_id, null) as SimUnit;
        // An ongoing attack continues while the target stays close: owner-254 targets within keep,
        // others within foe + 2. This leaves a 2-unit margin over the range used to pick such
        // foes.
        if (u.order == UnitOrder.Attack && tkv != null && tkv.alive && tkv.edge_distance(u.pos) <= (tkv.owner == 254 ? keep : foe + 2.0)) { return true; }
        // Owner-254 units within the chase range (default 11) come first; only if there are none
        // is any foe within the shorter foe range taken.
        SimUnit cru = _nearest_foe(u, G.F(ucfg.get(SK.Chase(), 11.0)) + u.radius, true) ?? _nearest_foe(u, foe, false);
        if (cru != null) { devour_until = -1; w.ai.order_attack(u, cru); return true; }
        // rr is the arrival gap: the demon's radius plus Arrive (2.5), measured to the fire's
        // edge.
        double rr = u.radius + G.F(cfg.get(SK.Arrive(), 2.5)); double ed = f.edge_distance(u.pos);
        if (ed <= rr) {
            // The devour deadline is set only on the first tick in range. For example, DevourTime
            // 4 s at a tick rate of 20 puts it 80 ticks ahead, and it keeps counting while the
            // demon stays in reach.
            if (devour_until < 0) { devour_until = w.tick + _ticks(G.F(cfg.get(SK.DevourTime(), 4.0))); }
            // The demon stands still and faces the fire on each pass while it waits.
            u.order = UnitOrder.None; u.clear_path(); u.facing = DetMath.angle(f.pos - u.pos);
            if (w.tick >= devour_until) { _devour(u, f); }
            return true;
        }
        // Leaving arrival range throws away any partial devour progress.
        devour_until = -1;
        // Every Stuck seconds (default 6) the position is sampled. Having moved less than 1 unit
        // since the last sample counts as stuck, and the demon then attacks the nearest enemy
        // within its radius + 8.
        if (w.tick >= stuck_check) {
            bool st = u.pos.distance_to(stuck_pos) < 1.0;
            stuck_pos = u.pos; stuck_check = w.tick + _ticks(G.F(_c(SK.Layout()).get(SK.Stuck(), 6.0)));
            SimEntity blk = st ? w.find_nearest_enemy(u, u.radius + 8.0, true, true, true) : null;
            if (blk != null) { w.ai.order_attack(u, blk); return true; }
        }
        // The move order is reissued only when the demon is not moving, or when its goal is more
        // than 0.5 from the fire, so it does not re-path on every think.
        if (u.order != UnitOrder.Move || u.goal.distance_to(f.pos) > 0.5) { w.ai.order_move(u, f.pos, false, 0.0); }
        return true;
    }
    /// <summary>
    /// Consumes the fire. Owner, id and position are copied before w.kill so the event still
    /// carries them after the building is removed. The kill is credited to owner 253, and devoured
    /// totals the fires taken.
    /// </summary>
    public void _devour(SimUnit u, SimBuilding b) {
        devoured++; fire_id = 0; devour_until = -1; long bo = b.owner; long bid = b.id; Vec2 bp = b.pos;
        w.kill(b, 253, true);
        w.emit_public(new GdDict { { SK.cmd(), SK.FireTaken() }, { SK.id(), u.id }, { SK.target(), bid }, { SK.player(), bo }, { SK.n(), devoured }, { SK.x(), bp.x }, { SK.y(), bp.y } });
    }
    /// <summary>
    /// Player command that sends the listed units to ring the demon. Returns an empty string on
    /// success, otherwise a reason key: dead, NoDeep when chaining is unconfigured or Methodical,
    /// ChainSpent once a chain was used or is in place, Claimed while an oath runs, or Nobody when
    /// no unit qualifies.
    /// </summary>
    public string chain_cmd(SimPlayer p, List<SimUnit> us)
    {
        SimUnit du = demon();
        if (du == null || slain) { return SK.dead(); }
        GdDict c = _c(SK.Chain());
        if (c.is_empty() || G.B(c.get(SK.Methodical(), false))) { return SK.NoDeep(); }
        if (chain_used || chained) { return SK.ChainSpent(); }
        if (oath_slot >= 0) { return SK.Claimed(); }
        double sr = G.F(c.get(SK.Radius(), 8.0));
        int sent = 0;
        foreach (SimUnit v in us) {
            // Dead units, garrisoned units and those with no chain work are skipped.
            if (!v.alive || v.garrison_id != 0 || _chain_work(v, c) <= 0.0) { continue; }
            // crew maps each unit id to the goal just ordered; _chain_tick later uses it to tell
            // whether the unit still follows this order.
            w.ai.order_move(v, _crew_spot(du, v, sr, c), false, 0.0); crew[v.id] = v.goal; sent++; }
        return sent > 0 ? "" : SK.Nobody();
    }
    /// <summary>
    /// A unit counts as a cart only when a non-empty Cover table exists and its type_key equals
    /// Cover.Key (default cart).
    /// </summary>
    public bool _is_cart(SimUnit v, GdDict cc) { GdDict cov = G.Dn(cc.get(SK.Cover(), new GdDict())); return !cov.is_empty() && v.type_key == G.S(cov.get(SK.Key(), SK.cart())); }
    /// <summary>
    /// Work a unit adds to chain progress per counted second. Carts use Cover.Work (default 0.009).
    /// Other units take the largest Work entry among their classes, so a unit matching 0.01 and
    /// 0.02 gives 0.02. Zero means the unit cannot chain.
    /// </summary>
    public double _chain_work(SimUnit v, GdDict cc)
    {
        if (_is_cart(v, cc)) { return G.F(G.Dn(cc.get(SK.Cover(), new GdDict())).get(SK.Work(), 0.009)); }
        // Inside this method w names the work table, not the world.
        GdDict w = G.Dn(cc.get(SK.Work(), new GdDict())); double bb = 0.0;
        foreach (object k in w.keys()) { if (v.classes.Has(k)) { bb = Math.Max(bb, G.F(w[k])); } }
        return bb;
    }
    /// <summary>
    /// Speed multiplier while crews hold the demon. It blends linearly from ChainSlow (falling back
    /// to Slow, then 0.75) toward SealSlow as chain_p rises. With 0.75 and SealSlow 0.25 at chain_p
    /// 0.5 the result is 0.5; without SealSlow it stays constant.
    /// </summary>
    public double chain_slow(GdDict cc) { double sl = G.F(cc.get(SK.ChainSlow(), cc.get(SK.Slow(), 0.75))); double sf = G.F(cc.get(SK.SealSlow(), sl)); return sl + (sf - sl) * G.clampf(chain_p, 0.0, 1.0); }
    /// <summary>
    /// Where crew member v should stand around demon u. Carts go outward along the demon-to-cart
    /// line, Spot (15) beyond both radii, so each keeps its side. Other units take a fixed bearing
    /// derived from their id, half the ring radius past the demon's edge, which spreads a crew over
    /// different angles.
    /// </summary>
    public Vec2 _crew_spot(SimUnit u, SimUnit v, double r, GdDict cc)
    {
        Vec2 ws = w.map.world_size(); Vec2 sp;
        // A cart on top of the demon has no usable direction, so it borrows the id bearing.
        if (_is_cart(v, cc)) { Vec2 f = v.pos - u.pos; Vec2 ax = f.length() > 0.01 ? f.normalized() : DetMath.dir(v.id * 2.39996);
            sp = u.pos + ax * (u.radius + v.radius + G.F(G.Dn(cc.get(SK.Cover(), new GdDict())).get(SK.Spot(), 15.0))); }
        else { sp = u.pos + DetMath.dir(v.id * 2.39996) * (u.radius + r * 0.5); }
        // The spot is clamped to stay one unit inside the map on every side.
        return new Vec2(G.clampf(sp.x, 1.0, ws.x - 1.0), G.clampf(sp.y, 1.0, ws.y - 1.0));
    }
    /// <summary>
    /// A crew member stays enrolled while idle, while moving to within 0.75 of its recorded goal,
    /// or while attacking the demon or auto-targeting. Any other order means the player sent it
    /// elsewhere, and _chain_tick drops it.
    /// </summary>
    public bool _crew_order_ok(SimUnit v, SimUnit u, Vec2 goal)
    {
        if (v.order == UnitOrder.None) { return true; }
        if (v.order == UnitOrder.Move) { return v.goal.distance_to(goal) <= 0.75; }
        if (v.order == UnitOrder.Attack) { return v.target_id == u.id || v.auto_target; }
        return false;
    }
    /// <summary>
    /// Keeps a cart at its hitch distance and reports whether it counts toward holding. ed is the
    /// gap between the demon's edge and the cart's edge, and the cart counts while ed is at most
    /// Spot + Hitch (15 + 3 = 18 by default).
    /// </summary>
    public bool _cart_tick(SimUnit u, SimUnit v, object id, GdDict cc)
    {
        GdDict cv = G.Dn(cc.get(SK.Cover(), new GdDict()));
        double sr = G.F(cv.get(SK.Spot(), 15.0)); double reach = sr + G.F(cv.get(SK.Hitch(), 3.0)); double ed = u.edge_distance(v.pos) - v.radius;
        // Keeps v.acquire_after at least one second plus one tick ahead, renewed on every call.
        v.acquire_after = Math.Max(v.acquire_after, w.tick + w.tick_rate + 1);
        // hk is the tolerance band around Spot; cr is true when the cart is attacking the demon
        // itself.
        double hk = G.F(cv.get(SK.Hark(), 1.0)); bool cr = v.order == UnitOrder.Attack && v.target_id == u.id;
        // at_pt tells whether the cart is already moving to a goal whose gap matches Spot within
        // hk, so a correct move order is not replaced.
        bool at_pt = false; if (v.order == UnitOrder.Move) { double deven = v.goal.distance_to(u.pos) - u.radius - v.radius; at_pt = G.absf(deven - sr) <= hk; }
        // A cart that is attacking the demon, or is off its spot by more than hk without already
        // heading to a good spot, is sent to a fresh crew spot. With defaults, a gap of 16.5 is
        // 1.5 off Spot 15, so the cart is repositioned, yet it still counts since 16.5 ≤ 18.
        if (cr || G.absf(ed - sr) > hk) { if (cr || !at_pt) { w.ai.order_move(v, _crew_spot(u, v, G.F(cc.get(SK.Radius(), 8.0)), cc), false, 0.0); crew[id] = v.goal; } }
        else if (v.order == UnitOrder.Move) { w.ai.order_stop(v); crew[id] = v.goal; }
        return ed <= reach;
    }
    /// <summary>
    /// Once per second (when w.tick is a multiple of tick_rate) this tallies the crew, decides
    /// whether they hold the demon, and advances or drains chain_p; at 1.0 it seals the chain
    /// through _chain. After sealing it hands every tick to _chained_tick instead.
    /// </summary>
    public void _chain_tick(SimUnit u)
    {
        if (chained) { _chained_tick(u); return; }
        if (chain_used || w.tick % w.tick_rate != 0) { return; }
        // With no crew and no progress there is nothing to report, so hold and the roster are
        // cleared and no event is sent.
        if (crew.is_empty() && chain_p <= 0.0) { chain_hold = false; if (!chain_ids.is_empty()) { chain_ids.clear(); } return; }
        GdDict cc = _c(SK.Chain()); double sr = G.F(cc.get(SK.Radius(), 8.0)); long cap = G.I(cc.get(SK.Cap(), 12L));
        double speed = G.F(G.Dn(cc.get(SK.Cover(), new GdDict())).get(SK.Speed(), 1.0));
        // Near the bridge deck (within Oath.Near cells, default 2) fewer units are needed:
        // NeedNear 3 instead of Need 6, and never below 1.
        bool nd = near_deck(u.pos, G.I(_c(SK.Oath()).get(SK.Near(), 2L)));
        long need = Math.Max(G.I(nd ? cc.get(SK.NeedNear(), 3L) : cc.get(SK.Need(), 6L)), 1L);
        // found and given are parallel lists holding each counted member's owner and work. stale
        // collects ids to erase after the loop, because crew is being iterated.
        long n = 0; long np = 0; double weight = 0.0; List<long> found = new(); List<double> given = new(); List<object> stale = new();
        GdArray roll = new();
        foreach (object sid in crew.keys()) {
            SimUnit v = w.entities.get(sid, null) as SimUnit; Vec2 goal = (Vec2)crew[sid]; double gv = v != null ? _chain_work(v, cc) : 0.0;
            // Members that died, garrisoned, left player ownership, lost their chain work or took
            // another order are dropped.
            if (v == null || !v.alive || v.garrison_id != 0 || v.owner >= w.players.Count || gv <= 0.0 || !_crew_order_ok(v, u, goal)) { stale.Add(sid); continue; }
            bool cart = _is_cart(v, cc); bool ok;
            // Non-carts count once their gap to the demon's edge is within the ring radius (8),
            // and they are stopped there. Farther ones are re-sent only if idle, or if their
            // recorded goal lies more than radius + half the ring + 2 from the demon, which
            // follows a moving demon.
            if (cart) { ok = _cart_tick(u, v, sid, cc); }
            else if (u.edge_distance(v.pos) - v.radius <= sr) { ok = true; if (v.order == UnitOrder.Move) { w.ai.order_stop(v); crew[sid] = v.goal; } }
            else { ok = false; if (v.order == UnitOrder.None || (v.order == UnitOrder.Move && goal.distance_to(u.pos) > u.radius + sr * 0.5 + 2.0)) { w.ai.order_move(v, _crew_spot(u, v, sr, cc), false, 0.0); crew[sid] = v.goal; } }
            // At most Cap (12) members count, though extra ones stay enrolled. Carts weigh speed
            // (Cover.Speed, default 1) and others weigh 1; n counts members and np counts carts.
            if (ok && n < cap) { n++; if (cart) { np++; weight += speed; } else { weight += 1.0; } found.Add(v.owner); given.Add(gv); roll.append(v.id); }
        }
        foreach (object k in stale) { crew.erase(k); }
        // Holding needs a total weight of at least need. The small epsilon lets a floating sum
        // such as 5.9999 still pass.
        bool was = chain_hold; chain_w = weight; chain_hold = weight >= need - 1e-9;
        // et is the member count shown to players. When every counted member is a cart it is
        // ceil(need / speed), so need 6 with speed 1.5 asks for 4 carts; otherwise it is need.
        long et = n > 0 && np == n && speed > 0.0 ? (long)Math.Ceiling(need / speed - 1e-9) : need;
        // While held, every counted member's work is added, times AgainstMul (1.5) near the deck.
        // Without a hold, progress drains by Lose (0.02) per second, down to 0.
        if (chain_hold) {
            double ag = nd ? G.F(cc.get(SK.AgainstMul(), 1.5)) : 1.0;
            // Progress is capped at 1, while chain_by keeps adding up per owner without a cap and
            // later picks chain_slot.
            for (int i = 0; i < given.Count; i++) { chain_p = Math.Min(chain_p + given[i] * ag, 1.0); chain_by[found[i]] = G.F(chain_by.get(found[i], 0.0)) + given[i] * ag; }
            // ChainClosed is announced only on the tick the hold begins.
            if (!was) { w.emit_public(new GdDict { { SK.cmd(), SK.ChainClosed() }, { SK.id(), u.id }, { SK.n(), n }, { SK.need(), et }, { SK.x(), u.pos.x }, { SK.y(), u.pos.y } }); }
        } else { chain_p = Math.Max(chain_p - G.F(cc.get(SK.Lose(), 0.02)), 0.0); }
        // foot is true when the counted roster differs from the last one sent, either in size or
        // in the order of ids.
        bool foot = roll.Count != chain_ids.Count; for (int i = 0; !foot && i < roll.Count; i++) { foot = G.I(roll[i]) != G.I(chain_ids[i]); }
        if (foot) { chain_ids = roll; }
        // sent is progress in tenths. ChainCharge goes out when it changes, when hold starts or
        // stops, or when the roster changes.
        long sent = G.I(chain_p * 10.0);
        if (sent != _chain_sent || was != chain_hold || foot) { _chain_sent = sent; w.emit_public(new GdDict { { SK.cmd(), SK.ChainCharge() }, { SK.id(), u.id }, { SK.pct(), G.roundi(chain_p * 100.0) }, { SK.n(), n }, { SK.need(), et }, { SK.Hold(), chain_hold }, { SK.slow(), chain_hold ? chain_slow(cc) : 1.0 }, { SK.ids(), chain_ids.duplicate() }, { SK.x(), u.pos.x }, { SK.y(), u.pos.y } }); }
        // Reaching full progress seals at once, in the same pass.
        if (chain_p >= 1.0) { _chain(u, cc); }
    }
    /// <summary>
    /// Seals the chain. chain_slot becomes the owner with the largest contribution, and the first
    /// one met wins ties because the comparison is strict. Crew still walking under their crew
    /// order are stopped, and lure, rage and whip state are cleared. The demon passes to owner 252
    /// with no orders, and a zone is built around it for _chained_think.
    /// </summary>
    public void _chain(SimUnit u, GdDict cc)
    {
        chain_p = 1.0; chained = true; chain_used = true; chain_hold = false; chain_slot = -1; double best = -1.0;
        foreach (object pid in chain_by.keys()) { if (G.F(chain_by[pid]) > best) { best = G.F(chain_by[pid]); chain_slot = G.I(pid); } }
        GdArray cks = crew.keys(); for (int i = 0; i < cks.Count; i++) { SimUnit f = w.entities.get(cks[i], null) as SimUnit; if (f != null && f.alive && f.order == UnitOrder.Move && _crew_order_ok(f, u, (Vec2)crew[cks[i]])) { w.ai.order_stop(f); } }
        crew.clear(); chain_ids.clear(); whip.clear();
        fire_id = 0; devour_until = -1; rage_until = -1;
        w.change_owner(u, 252); u.order = UnitOrder.None; u.target_id = 0; u.clear_path();
        // Ring and Outer come from the Chain config, falling back to the winter Host.PaleKing
        // values and then to 14 and 45. The zone is written into zone_n and zone_c.
        GdDict wk = G.Dn(G.Dn(w.data.winter.get(SK.Host(), new GdDict())).get(SK.PaleKing(), new GdDict())); SimOathHost.build_zone(w, G.F(cc.get(SK.Ring(), wk.get(SK.Ring(), 14.0))), G.F(cc.get(SK.Outer(), wk.get(SK.Outer(), 45.0))), zone_n, zone_c);
        // chain_wave remembers the wave at sealing so _chained_tick can count each later wave as a
        // rise; without winter it is -1 and no rises occur.
        chain_wave = w.winter != null ? w.winter.next_wave : -1; chain_rises = 0; chain_last_rise = -1;
        // At the latest, the chain sinks the demon at chain_end, which is Song seconds (default
        // 900) after sealing.
        chain_end = w.tick + _ticks(G.F(cc.get(SK.Song(), 900.0)));
        w.emit_public(new GdDict { { SK.cmd(), SK.ChainSeal() }, { SK.id(), u.id }, { SK.player(), chain_slot }, { SK.Start(), G.I(cc.get(SK.Start(), 2L)) }, { SK.step(), G.I(cc.get(SK.Step(), 20L)) }, { SK.x(), u.pos.x }, { SK.y(), u.pos.y } });
    }
    /// <summary>
    /// Roll for the k-th rise, taken from the match seed so the same seed and k always give the
    /// same result.
    /// </summary>
    public long chain_roll(long k) { return chain_roll_seed(w.match_seed, k); }
    /// <summary>
    /// The seed is mixed with a value that depends on k, then reduced modulo 100 for comparison
    /// with a percent threshold.
    /// </summary>
    public static long chain_roll_seed(long seed, long k) { return (long)(SimWinter._mix(seed ^ (805405L + k * 7919L)) % 100L); }
    /// <summary>
    /// While chained, each wave the winter advances past chain_wave is a rise that may break the
    /// chain. The demon sinks after enough quiet time or at chain_end.
    /// </summary>
    public void _chained_tick(SimUnit u)
    {
        GdDict cc = _c(SK.Chain());
        SimWinter sw = w.winter;
        if (sw != null && chain_wave >= 0 && sw.next_wave > chain_wave) {
            chain_wave = sw.next_wave; chain_rises++;
            // The break threshold grows by Step per rise: with Step 20, the first rise breaks on
            // rolls below 20, the second below 40 and the third below 60.
            long thr = G.I(cc.get(SK.Step(), 20L)) * chain_rises;
            if (chain_roll(chain_rises) < thr) { _break(u, cc); return; }
            long need = Math.Max(G.I(cc.get(SK.Start(), 2L)), 1L);
            // chain_last_rise is set only once, on the rise that reaches Start (default 2), so the
            // quiet timer counts from there and not from the latest rise.
            if (chain_rises >= need && chain_last_rise < 0) { chain_last_rise = w.tick; }
            // next_pct gives the next rise's break threshold while rises are still below Start,
            // and 0 afterwards.
            w.emit_public(new GdDict { { SK.cmd(), SK.Rise() }, { SK.id(), u.id }, { SK.v(), chain_rises }, { SK.Start(), need }, { SK.next_pct(), chain_rises < need ? G.I(cc.get(SK.Step(), 20L)) * (chain_rises + 1) : 0L }, { SK.x(), u.pos.x }, { SK.y(), u.pos.y } });
        }
        bool @sealed = w.tick >= chain_end;
        // After the Start-th rise the demon also sinks once Quiet seconds (150) pass. It can sink
        // sooner, after Interior seconds (20), when no chorus is left; that count is checked only
        // every 10 ticks.
        if (!@sealed && chain_last_rise >= 0) { long qt = w.tick - chain_last_rise; @sealed = qt >= _ticks(G.F(cc.get(SK.Quiet(), 150.0))) || (qt >= _ticks(G.F(cc.get(SK.Interior(), 20.0))) && w.tick % 10 == 0 && w.oath_host._chorus_left() == 0); }
        if (@sealed) { _sink(u); }
    }
    /// <summary>
    /// Ends a chain early. The zone is dropped, the demon returns to owner 253 on team 251, and it
    /// enrages for Rage seconds (30). chain_used stays true, so chain_cmd refuses another attempt.
    /// </summary>
    public void _break(SimUnit u, GdDict cc)
    {
        chained = false; chain_broke = true; zone_n.Clear(); zone_c.Clear();
        w.change_owner(u, 253);
        u.team = 251;
        u.order = UnitOrder.None; u.target_id = 0; u.clear_path();
        rage_until = w.tick + _ticks(G.F(cc.get(SK.Rage(), 30.0)));
        // Whip and scream become ready at once instead of waiting out their timers.
        whip_next = Math.Min(whip_next, w.tick); scream_next = Math.Min(scream_next, w.tick);
        // The keep route is replanned from where the demon now stands, and the stuck sampler
        // restarts there.
        _plan_route(u); stuck_pos = u.pos; stuck_check = w.tick + _ticks(G.F(_c(SK.Layout()).get(SK.Stuck(), 6.0)));
        w.emit_public(new GdDict { { SK.cmd(), SK.ChainBreak() }, { SK.id(), u.id }, { SK.v(), chain_rises }, { SK.x(), u.pos.x }, { SK.y(), u.pos.y } });
    }
    /// <summary>
    /// _slain prefers _by and _by_slot when they are set, so setting them around this kill credits
    /// the chain and chain_slot. w.dismissing is raised only for the kill, and both fields are
    /// reset afterwards.
    /// </summary>
    public void _sink(SimUnit u)
    {
        w.emit_public(new GdDict { { SK.cmd(), SK.ChainSink() }, { SK.id(), u.id }, { SK.x(), u.pos.x }, { SK.y(), u.pos.y } });
        _by = SK.Chain(); _by_slot = chain_slot; w.dismissing = true; w.kill(u, -1, false); w.dismissing = false; _by = ""; _by_slot = -1;
    }
    /// <summary>
    /// AI for a chained demon, which fights owner-254 units inside its zone and otherwise holds the
    /// front.
    /// </summary>
    public void _chained_think(SimUnit u)
    {
        GdDict cc = _c(SK.Chain());
        SimUnit tk = w.entities.get(u.target_id, null) as SimUnit;
        // A current attack on an owner-254 unit inside the zone is kept. The only exception is
        // once every 40 ticks, offset by the demon's id, when it re-evaluates.
        if (u.order == UnitOrder.Attack && tk != null && tk.alive && tk.owner == 254 && SimOathHost.zone_has(zone_n, zone_c, tk.pos) && (w.tick + u.id) % 40 != 0) { return; }
        // Collects the chorus into the reusable _chorus list, then compacts it in place to the
        // units inside the zone. wi is the write index, and the tail past it is removed.
        SimOathHost.collect_chorus(w, _chorus); { int wi = 0; for (int ci = 0; ci < _chorus.Count; ci++) { if (SimOathHost.zone_has(zone_n, zone_c, _chorus[ci].pos)) { _chorus[wi++] = _chorus[ci]; } } _chorus.RemoveRange(wi, _chorus.Count - wi); }
        // Targets are picked within Aggro (40) of the demon, and _chorus is cleared straight after
        // so it holds no stale units.
        SimUnit tgt = SimOathHost.chorus_target(w, _chorus, u.pos, G.F(cc.get(SK.Aggro(), 40.0)));
        _chorus.Clear();
        if (tgt != null) { if (u.order != UnitOrder.Attack || u.target_id != tgt.id) { w.ai.order_attack(u, tgt); } return; }
        // With nothing to fight, the demon heads for the front point clamped into the zone, and it
        // stops within 3 units of that point.
        Vec2 tgtp = SimOathHost.zone_clamp(zone_n, zone_c, w.oath_host.front_point(u.pos, u.id));
        if (u.pos.distance_to(tgtp) <= 3.0) { if (u.order != UnitOrder.None) { u.order = UnitOrder.None; u.clear_path(); } }
        else if (u.order != UnitOrder.Move || u.goal.distance_to(tgtp) > 0.5) { w.ai.order_move(u, tgtp, false, 0.0); }
    }
    public bool in_chain_zone(Vec2 p) { return SimOathHost.zone_has(zone_n, zone_c, p); }
    /// <summary>
    /// World this event belongs to, set in the constructor.
    /// </summary>
    public SimWorld w = null;
    /// <summary>
    /// Deep section of the winter data; _c reads sub-tables from it.
    /// </summary>
    public GdDict cfg = new();
    /// <summary>
    /// Difficulty overrides read here: Hp, Dmg, UnrestMul, MinSong and LureCap.
    /// </summary>
    public GdDict dcfg = new();
    /// <summary>
    /// Deep section of the demon's unit definition; _u reads sub-tables from it.
    /// </summary>
    public GdDict ucfg = new();
    /// <summary>
    /// enabled means the event is configured and running; open means the veins have been opened.
    /// </summary>
    public bool enabled = false;
    public bool open = false;
    /// <summary>
    /// Winter wave number at which the veins open, replaced from the difficulty table.
    /// </summary>
    public long min_song = 4L;
    /// <summary>
    /// Each vein is a dictionary with its centre (at), its node ids, its own unrest and the asset
    /// of its first node.
    /// </summary>
    public List<GdDict> veins = new();
    /// <summary>
    /// Maps node id to its index in veins; only nodes that belong to a vein are present.
    /// </summary>
    public GdDict vein_of = new();
    public double unrest = 0.0;
    /// <summary>
    /// Unrest cap, which is also the eruption threshold.
    /// </summary>
    public double max_unrest = 1000.0;
    /// <summary>
    /// Number of Warn thresholds already passed, which also serves as the index of the next one.
    /// </summary>
    public long warned = 0L;
    /// <summary>
    /// Last integer unrest percent announced.
    /// </summary>
    public long sent_pct = 0L;
    public long next_tremor = 0L;
    /// <summary>
    /// Tick of the pending eruption, or -1.
    /// </summary>
    public long erupt_at = -1L;
    /// <summary>
    /// Index of the vein chosen to erupt, or -1; _slain also refills this vein.
    /// </summary>
    public long erupt_vein = -1L;
    public bool awakened = false;
    public long demon_id = 0L;
    public bool slain = false;
    public string slain_by = "";
    public long slain_slot = -1L;
    /// <summary>
    /// Details of the player whose hero was given in an oath; empty otherwise.
    /// </summary>
    public GdDict sacrificed = new();
    /// <summary>
    /// Waypoints toward goal_keep: optionally the two bridge ends, then the keep. route_i indexes
    /// the current one.
    /// </summary>
    public List<Vec2> route = new();
    public long route_i = 0L;
    /// <summary>
    /// Id of the keep being marched on, or 0 if none.
    /// </summary>
    public long goal_keep = 0L;
    public Vec2 stuck_pos = Vec2.ZERO;
    public long stuck_check = 0L;
    /// <summary>
    /// Bridge components cached by bridges(); null until first use.
    /// </summary>
    public List<GdDict> comps = null;
    /// <summary>
    /// Index into comps of the bridge the demon is routed over, chosen once, or -1.
    /// </summary>
    public long bridge_ix = -1L;
    /// <summary>
    /// Set of the chosen bridge's cells, held as keys.
    /// </summary>
    public GdDict deck = new();
    /// <summary>
    /// Bridge preparation progress from 0 to 1; prep_by holds each owner's share.
    /// </summary>
    public double prep = 0.0;
    public GdDict prep_by = new();
    /// <summary>
    /// True once the deck has collapsed; routing and deck tests ignore the bridge after that.
    /// </summary>
    public bool fallen = false;
    public long _prep_sent = 0L;
    /// <summary>
    /// Slot of the player whose oath is in progress, or -1; oath_hero and oath_until hold the hero
    /// and the tick the oath resolves.
    /// </summary>
    public long oath_slot = -1L;
    public long oath_hero = 0L;
    public long oath_until = 0L;
    public long whip_next = 0L;
    /// <summary>
    /// Pending whip between tell and strike, holding the Land tick and the axis; empty when none is
    /// pending.
    /// </summary>
    public GdDict whip = new();
    public long scream_next = 0L;
    /// <summary>
    /// Cinder points, each an array of position and expiry tick, oldest first.
    /// </summary>
    public GdArray trail = new();
    public long trail_next = 0L;
    /// <summary>
    /// Position of the last cinder; INF means none has been dropped yet.
    /// </summary>
    public Vec2 trail_last = Vec2.INF;
    public long lure_next = 0L;
    /// <summary>
    /// Id of the building currently lured to, or 0.
    /// </summary>
    public long fire_id = 0L;
    public long devour_until = -1L;
    public long devoured = 0L;
    /// <summary>
    /// Crew enrolled for the chain, mapping unit id to the goal last ordered.
    /// </summary>
    public GdDict crew = new();
    /// <summary>
    /// Chain progress from 0 to 1; chain_by maps each owner to its accumulated contribution.
    /// </summary>
    public double chain_p = 0.0;
    public GdDict chain_by = new();
    public bool chain_hold = false;
    /// <summary>
    /// Last progress, in tenths, sent in ChainCharge.
    /// </summary>
    public long _chain_sent = 0L;
    public double chain_w = 0.0;
    /// <summary>
    /// Ids of the counted crew as last sent, in counting order.
    /// </summary>
    public GdArray chain_ids = new();
    /// <summary>
    /// chain_used is set once a chain has sealed; chained is true while the seal holds; chain_broke
    /// records that a sealed chain broke.
    /// </summary>
    public bool chain_used = false;
    public bool chained = false;
    public bool chain_broke = false;
    /// <summary>
    /// Owner credited with the chain, or -1.
    /// </summary>
    public long chain_slot = -1L;
    public long chain_wave = -1L;
    public long chain_rises = 0L;
    public long chain_last_rise = -1L;
    public long chain_end = -1L;
    public long rage_until = -1L;
    /// <summary>
    /// Zone built at sealing by SimOathHost.build_zone, and read through zone_has and zone_clamp.
    /// </summary>
    public List<Vec2> zone_n = new();
    public List<double> zone_c = new();
    /// <summary>
    /// Reusable buffer for chorus units in _chained_think, cleared after each use.
    /// </summary>
    public List<SimUnit> _chorus = new();
    public long whips = 0L;
    public long screams = 0L;
    public long lured = 0L;
    /// <summary>
    /// Shared query buffer. _in_line reads whatever the caller last put here, so _whip_tick and
    /// _whip_strike fill it with units right before calling it.
    /// </summary>
    public GdArray _tmp = new();
    /// <summary>
    /// Cause and player slot credited when the demon dies during a collapse, a sink or an oath;
    /// reset to empty and -1 after each such kill.
    /// </summary>
    public string _by = "";
    public long _by_slot = -1L;
    /// <summary>
    /// Finale mode set by kb_awaken. The demon ignores keeps and routes and goes for kings, using
    /// kb_aggro and kb_leash as its ranges.
    /// </summary>
    public bool kb_finale = false;
    public double kb_aggro = 30.0;
    public double kb_leash = 40.0;
    /// <summary>
    /// enabled stays false unless the game is co-op, the Deep config is non-empty, OpenPeak is not
    /// false and the configured unit key exists. While enabled is false, update() does nothing.
    /// </summary>
    public SimDeepHorror(SimWorld world)
    {
        w = world;
        cfg = G.Dn(w.data.winter.get(SK.Deep(), new GdDict()));
        if (!(w.is_coop() && !cfg.is_empty()) || !G.B(cfg.get(SK.OpenPeak(), true))) { return; }
        // Difficulty settings are looked up by coop_difficulty, falling back to the Normal entry
        // and then to an empty table.
        GdDict dif = G.Dn(cfg.get(SK.Difficulty(), new GdDict())); dcfg = G.Dn(dif.get(w.coop_difficulty, dif.get(SK.Normal(), new GdDict())));
        min_song = G.I(dcfg.get(SK.MinSong(), 4L));
        string key = G.S(cfg.get(SK.Key(), SK.Deep())); if (!w.data.units.has(key)) { return; }
        ucfg = G.Dn(G.D(w.data.units[key]).get(SK.Deep(), new GdDict()));
        max_unrest = G.F(_c(SK.Unrest()).get(SK.Max(), 1000.0));
        enabled = true;
    }
    /// <summary>
    /// _c and _u return a sub-table of cfg or ucfg, or an empty table when it is absent, so callers
    /// can chain get with defaults.
    /// </summary>
    public GdDict _c(string k) { return G.Dn(cfg.get(k, new GdDict())); }
    public GdDict _u(string k) { return G.Dn(ucfg.get(k, new GdDict())); }
    /// <summary>
    /// Converts seconds to whole ticks; at a tick rate of 20, 2.5 s becomes 50 ticks.
    /// </summary>
    public long _ticks(double s) { return G.I(s * w.tick_rate); }
    /// <summary>
    /// The demon unit, or null if none was spawned, it is gone, or it is dead.
    /// </summary>
    public SimUnit demon()
    { SimUnit du = demon_id != 0 ? w.entities.get(demon_id, null) as SimUnit : null; return du != null && du.alive ? du : null; }
    /// <summary>
    /// Groups resource nodes into at most Max (4) veins and makes those nodes richer. Returns false
    /// when no vein forms, which makes update() switch the event off.
    /// </summary>
    public bool open_veins()
    {
        // Only kinds listed in Kinds take part. Merge is the cell distance for joining a group,
        // measured on each axis separately.
        GdDict c = _c(SK.Veins()); GdArray rk = G.An(c.get(SK.Kinds(), new GdArray { SK.Gold(), SK.Scrap(), SK.Crystal() })); long r = G.I(c.get(SK.Merge(), 4L));
        List<GdDict> cl = new();
        // With deep vein cells on the map, each cell seeds one group, and a node joins the first
        // group whose seed is within Merge on both axes. With Merge 4, a node at (10,10) joins a
        // seed at (13,7). Nodes near no seed are left out.
        if (w.map.deep_veins.Count > 0) {
            foreach (Vec2i cell in w.map.deep_veins) { cl.Add(new GdDict { { SK.pt(), cell }, { SK.nodes(), new GdArray() } }); }
            foreach (GdDict nv in w.map.nodes) {
                // Nodes no longer present in w.nodes are skipped.
                long nid = G.I(nv[SK.id()]); if (!w.nodes.has(nid) || !rk.Has(G.S(nv[SK.kind()]))) { continue; }
                Vec2i cell = (Vec2i)nv[SK.pt()];
                for (int i = 0; i < cl.Count; i++) { Vec2i c0 = (Vec2i)cl[i][SK.pt()]; if (Math.Abs(cell.x - c0.x) <= r && Math.Abs(cell.y - c0.y) <= r) { G.A(cl[i][SK.nodes()]).append(nid); break; } }
            }
        } else if (G.B(c.get(SK.GroupByRock(), true)) && w.map.height_cm.Length > 0) {
            // Without deep cells, and only if GroupByRock allows it and a height map exists, nodes
            // marked with a rock are grouped by kind. A node joins the first same-kind group
            // holding any member within Merge, otherwise it starts a new group, so groups can grow
            // in chains.
            foreach (GdDict nv in w.map.nodes) { long nid = G.I(nv[SK.id()]); if (!nv.has(SK.rock()) || !w.nodes.has(nid) || !rk.Has(G.S(nv[SK.kind()]))) { continue; }
                Vec2i cell = (Vec2i)nv[SK.pt()]; GdDict found = null;
                for (int i = 0; i < cl.Count && found == null; i++) { if (G.S(cl[i][SK.kind()]) != G.S(nv[SK.kind()])) { continue; } GdArray nds = G.A(cl[i][SK.nodes()]);
                    for (int j = 0; j < nds.Count; j++) { Vec2i c0 = (Vec2i)G.D(w.nodes[nds[j]])[SK.pt()]; if (Math.Abs(cell.x - c0.x) <= r && Math.Abs(cell.y - c0.y) <= r) { found = cl[i]; break; } } }
                if (found == null) { cl.Add(found = new GdDict { { SK.pt(), cell }, { SK.kind(), G.S(nv[SK.kind()]) }, { SK.nodes(), new GdArray() } }); }
                G.A(found[SK.nodes()]).append(nid); } }
        // Spread (2.5) multiplies each vein node's remaining cash.
        long want = G.I(c.get(SK.Max(), 4L)); double spread = G.F(c.get(SK.Spread(), 2.5)); GdArray dirty = new();
        // Empty groups are skipped, and once Max veins exist the remaining groups are ignored, in
        // group order.
        foreach (GdDict cl0 in cl) { GdArray nd = G.A(cl0[SK.nodes()]); if (nd.Count == 0 || veins.Count >= want) { continue; }
            Vec2 pos = Vec2.ZERO;
            // The vein's position is the mean of its nodes' positions, and node_changed marks each
            // boosted node.
            for (int i = 0; i < nd.Count; i++) { GdDict nv = G.D(w.nodes[nd[i]]); pos += (Vec2)nv[SK.pos()]; nv[SK.CashLeft()] = G.F(nv[SK.CashLeft()]) * spread; w.node_changed[G.I(nd[i])] = true; vein_of[nd[i]] = (long)veins.Count; }
            // The vein takes the Asset of its first node.
            pos /= (double)nd.Count; veins.Add(new GdDict { { SK.at(), pos }, { SK.nodes(), nd }, { SK.Unrest(), 0.0 }, { SK.Asset(), G.S(G.D(w.nodes[nd[0]])[SK.Asset()]) } });
            dirty.append(new GdDict { { SK.x(), pos.x }, { SK.y(), pos.y }, { SK.Asset(), G.S(G.D(w.nodes[nd[0]])[SK.Asset()]) }, { SK.n(), (long)nd.Count } }); }
        if (veins.Count == 0) { return false; }
        w.emit_public(new GdDict { { SK.cmd(), SK.VeinOpened() }, { SK.Veins(), dirty }, { SK.Max(), max_unrest } }); return true;
    }
    /// <summary>
    /// Mining a vein node adds unrest while the veins are open, before awakening and before an
    /// eruption is scheduled. The amount is scaled by the per-asset Mul (default 0.5) and the
    /// difficulty UnrestMul: mining 20 at 0.5 with UnrestMul 1.2 adds 12.
    /// </summary>
    public void on_mined(GdDict node, double amount)
    {
        if (!(open && !awakened) || erupt_at >= 0) { return; }
        object vi = vein_of.get(node[SK.id()], null); if (vi == null) { return; }
        double add = amount * G.F(G.Dn(_c(SK.Unrest()).get(SK.Mul(), new GdDict())).get(G.S(node[SK.Asset()]), 0.5)) * G.F(dcfg.get(SK.UnrestMul(), 1.0));
        // The global total is capped at max_unrest, but the vein's own tally is not; that tally is
        // only used to pick the loudest vein.
        unrest = Math.Min(unrest + add, max_unrest); GdDict vz = veins[(int)G.I(vi)]; vz[SK.Unrest()] = G.F(vz[SK.Unrest()]) + add;
    }
    /// <summary>
    /// Passes the demon's death to _slain. Otherwise, before awakening, a destroyed player keep
    /// within KeepRad (48) of a vein adds KeepAdd (300) unrest.
    /// </summary>
    public void on_killed(SimEntity e, long killer_owner)
    {
        if (e.id == demon_id && demon_id != 0) { _slain(e as SimUnit, killer_owner); return; }
        if (awakened || erupt_at >= 0) { return; }
        if (!(e is SimBuilding) || e.owner >= w.players.Count || !G.B(e.def.get(SK.Keep(), false))) { return; }
        GdDict c = _c(SK.Unrest());
        double rad = G.F(c.get(SK.KeepRad(), 48.0));
        // Only the first vein in range gets its share and the event, because the method returns
        // right after.
        for (long i = 0; i < veins.Count; i++) { if (((Vec2)veins[(int)i][SK.at()]).distance_to(e.pos) <= rad) {
            double add = G.F(c.get(SK.KeepAdd(), 300.0)); unrest = Math.Min(unrest + add, max_unrest); veins[(int)i][SK.Unrest()] = G.F(veins[(int)i][SK.Unrest()]) + add;
            w.emit_public(new GdDict { { SK.cmd(), SK.UnrestStep() }, { SK.unrest(), G.roundi(unrest) }, { SK.warned(), warned }, { SK.reason(), SK.Keep() }, { SK.x(), e.pos.x }, { SK.y(), e.pos.y } }); return; } }
    }
    /// <summary>
    /// Per-tick driver. Before opening it waits for the winter wave to reach min_song. Opening
    /// happens once, and a map with no veins switches the event off for good. The first tremor
    /// comes at least 30 s after opening.
    /// </summary>
    public void update()
    {
        if (!enabled) { return; }
        if (!open) {
            if (w.winter == null || w.winter.next_wave < min_song) { return; } open = true;
            if (!open_veins()) { enabled = false; open = false; return; } next_tremor = w.tick + _ticks(30.0);
        }
        // Before awakening, only unrest advances.
        if (!awakened) { _unrest_tick(); return; }
        // With no living demon the trail still ticks with a null unit, so existing cinders keep
        // burning until they expire.
        SimUnit du = demon(); if (du == null) { _trail_tick(null); return; }
        // The demon is fetched again after the oath and chain steps, since either can kill it, and
        // the remaining steps run only for a living demon.
        _oath_tick(du); du = demon(); if (du == null) { return; }
        _chain_tick(du); du = demon(); if (du == null) { return; }
        _whip_tick(du); _scream_tick(du); _trail_tick(du); _lure_tick(du); _bridge_tick(du);
    }
    /// <summary>
    /// Issues warnings and tremors from the unrest level, and finally schedules the eruption.
    /// </summary>
    public void _unrest_tick()
    {
        GdDict c = _c(SK.Unrest());
        // Once an eruption is scheduled nothing else runs here, and the demon awakens when its
        // tick arrives.
        if (erupt_at >= 0) { if (w.tick >= erupt_at) { awaken(); } return; }
        long pct = G.I(unrest * 100 / max_unrest);
        GdArray wp = G.An(c.get(SK.Warn(), new GdArray { 500L, 800L, 950L }));
        // Warn holds absolute unrest levels (500, 800 and 950 by default). At most one is passed
        // per call, so a jump past several is announced over successive ticks.
        bool fire = warned < wp.Count && unrest >= G.F(wp[(int)warned]); if (fire) { warned++; }
        // UnrestStep goes out when the integer percent changes or a warning fires.
        if (pct != sent_pct || fire) { sent_pct = pct; w.emit_public(new GdDict { { SK.cmd(), SK.UnrestStep() }, { SK.unrest(), G.roundi(unrest) }, { SK.warned(), warned }, { SK.Warn(), fire } }); }
        double th = G.F(c.get(SK.TremorAt(), 250.0));
        if (unrest >= th && w.tick >= next_tremor) {
            GdArray iv = G.An(c.get(SK.Interval(), new GdArray { 60.0, 12.0 }));
            // Tremor spacing shrinks linearly from Interval[0] (60 s) at TremorAt to Interval[1]
            // (12 s) at the cap. With 250 and 1000, unrest 625 gives f = 0.5 and 36 s. The Max
            // with 1 keeps the divisor positive when TremorAt is at or above the cap.
            double f = G.clampf((unrest - th) / Math.Max(max_unrest - th, 1.0), 0.0, 1.0);
            next_tremor = w.tick + _ticks(G.F(iv[0]) + (G.F(iv[1]) - G.F(iv[0])) * f);
            Vec2 lp = (Vec2)veins[(int)_loudest()][SK.at()];
            w.emit_public(new GdDict { { SK.cmd(), SK.UnrestTremor() }, { SK.unrest(), G.roundi(unrest) }, { SK.x(), lp.x }, { SK.y(), lp.y } }); }
        // At the cap, the loudest vein is picked and the eruption is set Lead (8) seconds ahead.
        // erupt_at then short-circuits later calls, so EruptWarn is sent once.
        if (unrest >= max_unrest) { erupt_vein = _loudest(); erupt_at = w.tick + _ticks(G.F(c.get(SK.Lead(), 8.0)));
            Vec2 ep = (Vec2)veins[(int)erupt_vein][SK.at()];
            w.emit_public(new GdDict { { SK.cmd(), SK.EruptWarn() }, { SK.x(), ep.x }, { SK.y(), ep.y }, { SK.when(), erupt_at } }); }
    }
    /// <summary>
    /// Index of the vein with the highest own unrest, with ties going to the lower index. Here w is
    /// a local index, not the world.
    /// </summary>
    public long _loudest() { long w = 0L; for (long i = 1; i < veins.Count; i++) { if (G.F(veins[(int)i][SK.Unrest()]) > G.F(veins[(int)w][SK.Unrest()])) { w = i; } } return w; }
    /// <summary>
    /// Spawns the demon once; later calls just return the current demon. The spawn point is at when
    /// given, else the eruption vein, else the map centre.
    /// </summary>
    public SimUnit awaken(Vec2? at = null)
    {
        if (awakened) { return demon(); }
        if (erupt_vein < 0 && veins.Count > 0) { erupt_vein = _loudest(); }
        Vec2 p = at != null ? (Vec2)at : (erupt_vein >= 0 ? (Vec2)veins[(int)erupt_vein][SK.at()] : w.map.world_size() * 0.5);
        // Unrest is pinned to the cap once the demon is awake.
        awakened = true; erupt_at = -1; unrest = max_unrest;
        SimUnit du = w.spawn_unit(253, G.S(cfg.get(SK.Key(), SK.Deep())), p); demon_id = du.id;
        // First whip after Whip.Delay (5 s), first scream after Terror.Delay (12 s), first lure
        // after Roar.Every (8 s).
        long t = w.tick; whip_next = t + _ticks(G.F(_u(SK.Whip()).get(SK.Delay(), 5.0)));
        scream_next = t + _ticks(G.F(_u(SK.Terror()).get(SK.Delay(), 12.0))); lure_next = t + _ticks(G.F(_c(SK.Roar()).get(SK.Every(), 8.0)));
        stuck_pos = du.pos; stuck_check = t + _ticks(G.F(_c(SK.Layout()).get(SK.Stuck(), 6.0)));
        // Finale mode skips keep routing, because _kb_think steers instead.
        if (!kb_finale) { _plan_route(du); }
        GdDict ev = new GdDict { { SK.cmd(), SK.Awaken() }, { SK.id(), du.id }, { SK.x(), du.pos.x }, { SK.y(), du.pos.y }, { SK.Bridge(), bridge_ix >= 0 } };
        if (kb_finale) { ev[SK.kb()] = true; }
        // With a chosen bridge, the event carries both end points and the deck cells.
        if (bridge_ix >= 0) { GdDict bv = comps[(int)bridge_ix]; ev[SK.ax()] = ((Vec2)bv[SK.gone()]).x; ev[SK.ay()] = ((Vec2)bv[SK.gone()]).y; ev[SK.dx()] = ((Vec2)bv[SK.south()]).x; ev[SK.dy()] = ((Vec2)bv[SK.south()]).y; ev[SK.deck()] = _deck_cells(); }
        w.emit_public(ev);
        return du;
    }
    /// <summary>
    /// Alternative spawn for the kings finale that bypasses veins and unrest. A key override is
    /// written into a copy of cfg, so the winter data it came from is left as it was. An unknown
    /// unit key returns null without spawning.
    /// </summary>
    public SimUnit kb_awaken(Vec2 at, string key, double hp_mult, double dmg_mult, double aggro, double leash)
    {
        if (awakened) { return demon(); }
        if (key != "") { cfg = cfg.duplicate(); cfg[SK.Key()] = key; }
        string k = G.S(cfg.get(SK.Key(), SK.Deep())); if (!w.data.units.has(k)) { return null; }
        ucfg = G.Dn(G.D(w.data.units[k]).get(SK.Deep(), new GdDict()));
        // dcfg is replaced outright with only Hp and Dmg multipliers and a lure cap of 0, so
        // _lure_tick takes no units.
        dcfg = new GdDict { { SK.Hp(), hp_mult }, { SK.Dmg(), dmg_mult }, { SK.LureCap(), 0L } };
        enabled = true; open = true; kb_finale = true; kb_aggro = aggro; kb_leash = leash;
        return awaken(_open_point(at));
    }
    /// <summary>
    /// Finale AI. It holds an attack within kb_leash, else attacks the nearest enemy within
    /// kb_aggro, else walks to the nearer living king.
    /// </summary>
    public void _kb_think(SimUnit u)
    {
        SimEntity tk = w.entities.get(u.target_id, null) as SimEntity;
        if (u.order == UnitOrder.Attack && tk != null && tk.alive && tk.edge_distance(u.pos) <= kb_leash + u.radius) { return; }
        SimEntity foe = w.find_nearest_enemy(u, kb_aggro + u.radius, false, false, true);
        // Here the stuck test only counts while a move order is active, unlike in think().
        if (foe == null && w.tick >= stuck_check) { bool st = u.pos.distance_to(stuck_pos) < 1.0 && u.order == UnitOrder.Move;
            stuck_pos = u.pos; stuck_check = w.tick + _ticks(G.F(_c(SK.Layout()).get(SK.Stuck(), 6.0))); if (st) { foe = w.find_nearest_enemy(u, u.radius + 8.0, true, true, true); } }
        if (foe != null) { if (u.order != UnitOrder.Attack || u.target_id != foe.id) { w.ai.order_attack(u, foe); } return; }
        SimUnit goal = null; KingsBattle kings = w.kings;
        // Both king slots, 0 and 1, are checked, and the closer living king becomes the goal by
        // squared distance.
        for (long s = 0; kings != null && s < 2; s++) { SimUnit kg = kings.king_unit(s); if (kg != null && kg.alive && (goal == null || kg.pos.distance_squared_to(u.pos) < goal.pos.distance_squared_to(u.pos))) { goal = kg; } }
        if (goal == null) { u.order = UnitOrder.None; return; }
        // The move is refreshed only when the king has moved more than 3 from the current goal.
        if (u.order != UnitOrder.Move || u.goal.distance_to(goal.pos) > 3.0) { w.ai.order_move(u, goal.pos, false, 0.0); }
    }
    /// <summary>
    /// Prepares a spawned demon: marks it deep, puts it on team 251, creates that team's spatial
    /// hash on first use, and applies the difficulty multipliers.
    /// </summary>
    public void register(SimUnit u)
    {
        u.deep = true;
        if (!w.team_hash.has(251L)) { w.team_hash[251L] = new SpatialHash(w.map.world_size(), 8.0); } u.team = 251;
        if (ucfg.is_empty()) { ucfg = G.Dn(u.def.get(SK.Deep(), new GdDict())); }
        // The hp multiplier also refills hp, so the demon starts at full scaled health.
        double hv = G.F(dcfg.get(SK.Hp(), 1.0)); u.max_hp *= hv; u.hp = u.max_hp;
        double dv = G.F(dcfg.get(SK.Dmg(), 1.0));
        // Damage scaling works on a deep copy of the attack dictionary, so only this unit's damage
        // changes.
        if (dv != 1.0) { u.attack = u.attack.duplicate(true); u.attack[SK.damage()] = G.F(u.attack[SK.damage()]) * dv; }
    }
    /// <summary>
    /// Finds the connected bridge areas once and caches them in comps. Each component records its
    /// cells, its centre, two open end points, and whether any cell is a deep bridge.
    /// </summary>
    public List<GdDict> bridges()
    {
        if (comps != null) { return comps; }
        comps = new();
        HashSet<Vec2i> seen = new();
        foreach (object kk in w.map.bridges.keys()) {
            Vec2i a0 = (Vec2i)kk; if (seen.Contains(a0)) { continue; }
            List<Vec2i> groups = new(); List<Vec2i> queue = new() { a0 }; seen.Add(a0);
            for (int qi = 0; qi < queue.Count; qi++) { Vec2i cur = queue[qi]; groups.Add(cur);
                Vec2i[] four = { new Vec2i(1, 0), new Vec2i(-1, 0), new Vec2i(0, 1), new Vec2i(0, -1) };
                // Breadth-first flood over the four side neighbours; seen makes each cell join
                // exactly one component.
                for (int di = 0; di < 4; di++) { Vec2i n = cur + four[di]; if (seen.Contains(n) || !w.map.bridges.has(n)) { continue; } seen.Add(n); queue.Add(n); } }
            long a1 = Int64.MaxValue; long a2 = Int64.MinValue; long b1 = Int64.MaxValue; long b2 = Int64.MinValue; bool deep = false;
            foreach (Vec2i gv in groups) { a1 = Math.Min(a1, gv.x); a2 = Math.Max(a2, gv.x); b1 = Math.Min(b1, gv.y); b2 = Math.Max(b2, gv.y); deep = deep || w.map.deep_bridges.has(gv); }
            // Cell indices are low corners, hence the +1: cells x 10..12 and y 5..20 give a centre
            // at (11.5, 13) in cells.
            double cs0 = w.cs; Vec2 mid = new Vec2((a1 + a2 + 1) * 0.5 * cs0, (b1 + b2 + 1) * 0.5 * cs0);
            // A component taller than wide, or square, counts as north-south.
            bool ns = (b2 - b1) >= (a2 - a1);
            // The ends sit 1.5 cells beyond each edge. The top edge is row b1 and the bottom edge
            // is row b2 + 1, so b1 - 1.5 and b2 + 2.5 are symmetric; in the example they are rows
            // 3.5 and 22.5.
            Vec2 outa = ns ? new Vec2(mid.x, (b1 - 1.5) * cs0) : new Vec2((a1 - 1.5) * cs0, mid.y);
            Vec2 south = ns ? new Vec2(mid.x, (b2 + 2.5) * cs0) : new Vec2((a2 + 2.5) * cs0, mid.y);
            GdArray cells = new(); foreach (Vec2i gv in groups) { cells.append(gv); }
            // Both ends are moved to open ground if they fall on a blocked cell.
            comps.Add(new GdDict { { SK.cells(), cells }, { SK.at(), mid }, { SK.gone(), _open_point(outa) }, { SK.south(), _open_point(south) }, { SK.deep(), deep } }); }
        return comps;
    }
    /// <summary>
    /// Returns p when owner 254 can walk there. Otherwise it returns the centre of the nearest open
    /// cell, searched from p's cell with a limit of 6.
    /// </summary>
    public Vec2 _open_point(Vec2 p)
    { Vec2i c = w.nav.to_cell(p); if (!w.nav.blocked(254, p)) { return p; } Vec2i o = w.nav.nearest_open(254, c, 6); return w.nav.cell_center(o); }
    /// <summary>
    /// Nearest living keep owned by a player slot; on equal distance the earlier building in the
    /// list wins.
    /// </summary>
    public SimBuilding _next_keep(Vec2 from)
    {
        SimBuilding best = null; double bd = double.PositiveInfinity;
        for (int i = 0; i < w.buildings.Count; i++) { SimBuilding b = w.buildings[i];
            if (!b.alive || b.owner >= w.players.Count || !G.B(b.def.get(SK.Keep(), false))) { continue; }
            double d = b.pos.distance_to(from); if (d < bd) { bd = d; best = b; } }
        return best;
    }
    /// <summary>
    /// Builds the route toward the nearest keep, possibly across a bridge. A bridge is chosen only
    /// on the first call that finds an eligible one, and its cells become the deck. Later calls
    /// reuse it until it falls.
    /// </summary>
    public void _plan_route(SimUnit u)
    {
        route.Clear(); route_i = 0;
        SimBuilding gb = _next_keep(u.pos); goal_keep = gb != null ? gb.id : 0; if (gb == null) { return; }
        Vec2 s = u.pos; Vec2 g = gb.pos; double direct = s.distance_to(g);
        GdDict layout = _c(SK.Layout());
        double bestscore = Double.PositiveInfinity; long bestix = -1;
        List<GdDict> comps = bridges();
        for (int bi = 0; bi < comps.Count && !fallen; bi++) {
            GdDict comp = comps[bi]; Vec2 a = (Vec2)comp[SK.gone()]; Vec2 b = (Vec2)comp[SK.south()];
            // The ends are swapped so that a is the one nearer the start.
            if (a.distance_to(s) > b.distance_to(s)) { Vec2 t = b; b = a; a = t; }
            double via = s.distance_to(a) + a.distance_to(b) + b.distance_to(g);
            // A bridge is eligible when the path through its ends is within a factor of the direct
            // distance: Detour for deep bridges, Pass otherwise, both defaulting to 1.5 here.
            double limit = direct * G.F(layout.get(G.B(comp[SK.deep()]) ? SK.Detour() : SK.Pass(), 1.5));
            // Subtracting 1000 makes any eligible deep bridge outrank any eligible plain one,
            // unless the routes differ by more than 1000.
            double score = via - (G.B(comp[SK.deep()]) ? 1000.0 : 0.0);
            if (via <= limit && score < bestscore) { bestscore = score; bestix = bi; } }
        if (bestix >= 0 && bridge_ix < 0) {
            bridge_ix = bestix;
            deck.clear(); foreach (object c in G.A(comps[(int)bestix][SK.cells()])) { deck[c] = true; } }
        if (bridge_ix >= 0 && !fallen) { GdDict comp0 = comps[(int)bridge_ix]; Vec2 a0 = (Vec2)comp0[SK.gone()]; Vec2 b0 = (Vec2)comp0[SK.south()];
            if (a0.distance_to(s) > b0.distance_to(s)) { Vec2 t0 = b0; b0 = a0; a0 = t0; }
            // Once chosen, the bridge is used whenever the detour stays within Detour (default 3
            // here) times direct, plus 1. With direct 100 a bridge path up to 301 is taken,
            // although with defaults first selection allowed only 150.
            if (s.distance_to(a0) + a0.distance_to(b0) + b0.distance_to(g) <= direct * G.F(layout.get(SK.Detour(), 3.0)) + 1.0) { route.Add(a0); route.Add(b0); } }
        // The keep itself is always the last waypoint.
        route.Add(g);
    }
    /// <summary>
    /// Deck cells flattened into x, y pairs for events.
    /// </summary>
    public GdArray _deck_cells()
    {
        GdArray rows = new();
        foreach (object ck in deck.keys()) { Vec2i c = (Vec2i)ck; rows.append(c.x); rows.append(c.y); }
        return rows;
    }
    public bool on_deck(SimUnit u) { return !fallen && deck.has(w.nav.to_cell(u.pos)); }
    /// <summary>
    /// True when any deck cell lies in the square of side 2m + 1 cells centred on p's cell, for
    /// example 5 × 5 for m = 2; false after the collapse.
    /// </summary>
    public bool near_deck(Vec2 p, long m)
    {
        if (fallen || deck.is_empty()) { return false; }
        Vec2i c = w.nav.to_cell(p);
        for (long dy = -m; dy <= m; dy++) { for (long dx = -m; dx <= m; dx++) { if (deck.has(c + new Vec2i(dx, dy))) { return true; } } }
        return false;
    }
    /// <summary>
    /// Demon AI. It runs every tick to set the speed multiplier, but decides orders only every 8
    /// ticks, offset by unit id. The order of the checks sets priority: oath freeze, chain, finale,
    /// lure, then the keep march.
    /// </summary>
    public void think(SimUnit u)
    {
        // speed_buff is reset each tick so slows and rage do not carry over.
        u.speed_buff = 1.0;
        // During an oath the demon takes no orders.
        if (oath_slot >= 0) { u.order = UnitOrder.None; return; }
        GdDict c = _c(SK.Chain());
        // Crew hold slows the demon, but only before sealing; otherwise rage speeds it up by
        // RageSpeed (1.3).
        if (chain_hold && !chained) { u.speed_buff = chain_slow(c); }
        else if (w.tick < rage_until) { u.speed_buff = G.F(c.get(SK.RageSpeed(), 1.3)); }
        if ((w.tick + u.id) % 8 != 0) { return; }
        if (chained) { _chained_think(u); return; }
        if (kb_finale) { _kb_think(u); return; }
        // Lure logic is skipped while the demon is enraged.
        if (w.tick >= rage_until && _lure_think(u)) { return; }
        double keep = G.F(ucfg.get(SK.KeepRange(), 18.0)) + u.radius;
        SimEntity ke0 = w.entities.get(u.target_id, null) as SimEntity;
        // An attack in progress continues while its target is within KeepRange (18) of the demon's
        // edge.
        if (u.order == UnitOrder.Attack && ke0 != null && ke0.alive && ke0.edge_distance(u.pos) <= keep) { return; }
        SimEntity foe = w.find_nearest_enemy(u, G.F(ucfg.get(SK.Chase(), 11.0)) + u.radius, false, false, true);
        // The stuck test runs only when no foe is in chase range. After Stuck seconds spent moving
        // less than 1 unit, the demon attacks whatever blocks it within radius + 8.
        if (foe == null && w.tick >= stuck_check) {
            bool st = u.pos.distance_to(stuck_pos) < 1.0;
            stuck_pos = u.pos; stuck_check = w.tick + _ticks(G.F(_c(SK.Layout()).get(SK.Stuck(), 6.0)));
            if (st) { foe = w.find_nearest_enemy(u, u.radius + 8.0, true, true, true); }
        }
        if (foe != null) { if (u.order != UnitOrder.Attack || u.target_id != foe.id) { w.ai.order_attack(u, foe); } return; }
        SimBuilding kb = goal_keep != 0 ? w.entities.get(goal_keep, null) as SimBuilding : null;
        // If the goal keep is gone, the route becomes a straight line to the next keep, dropping
        // any bridge waypoints. With no keep left, the demon idles.
        if (kb == null || !kb.alive) {
            SimBuilding nxt = _next_keep(u.pos);
            if (nxt == null) { u.order = UnitOrder.None; return; }
            goal_keep = nxt.id; route.Clear(); route_i = 0; route.Add(nxt.pos);
        }
        double r = G.F(_c(SK.Layout()).get(SK.Hop(), 4.0));
        // Waypoints within Hop (4) are passed, but the index never moves past the last one.
        while (route_i < route.Count - 1 && u.pos.distance_to(route[(int)route_i]) <= r) { route_i++; }
        if (route.Count == 0) { return; }
        Vec2 goal = route[(int)route_i];
        // On the last leg the demon attacks the keep once within its radius + 3 of the keep's
        // edge. kb still names the keep from the start of this think, so after a switch the attack
        // begins on a later pass.
        if (route_i == route.Count - 1 && kb != null && kb.alive && kb.edge_distance(u.pos) <= u.radius + 3.0) { w.ai.order_attack(u, kb); }
        else if (u.order != UnitOrder.Move || u.goal.distance_to(goal) > 0.5) { w.ai.order_move(u, goal, false, 0.0); }
    }
    /// <summary>
    /// Units the demon's targeting and area effects can hit: alive, not deep, on the ground, not
    /// air and not sheltered.
    /// </summary>
    public bool _victim(SimUnit v) { return v != null && v.alive && !v.deep && !v.airborne() && !v.is_air && v.shelter_id == 0; }
    /// <summary>
    /// The whip works in two phases: aim and announce a tell, then strike when the land tick
    /// arrives and start the Cooldown (9 s).
    /// </summary>
    public void _whip_tick(SimUnit u)
    {
        GdDict wc = _u(SK.Whip());
        if (!whip.is_empty()) {
            // While a tell is pending nothing else happens; the axis is read before whip is
            // cleared.
            if (w.tick < G.I(whip[SK.Land()])) { return; } Vec2 ax = (Vec2)whip[SK.axis()]; whip.clear();
            _whip_strike(u, ax, wc); whip_next = w.tick + _ticks(G.F(wc.get(SK.Cooldown(), 9.0))); return; }
        if (w.tick < whip_next) { return; }
        double len = G.F(wc.get(SK.Len(), 13.0));
        // Candidates are enemies up to Len (13) away, and this same _tmp result is what _in_line
        // counts.
        _tmp.clear(); w.unit_hash.query(u.pos, len + 1.0, _tmp);
        long best = 0L; Vec2 bax = Vec2.ZERO; long bid = Int64.MaxValue;
        for (long i = 0; i < _tmp.Count; i++) { SimUnit v = _tmp[(int)i] as SimUnit; if (!_victim(v) || !w.is_enemy(u.team, v.team)) { continue; }
            // Units closer than 0.5 give no stable direction and are skipped.
            Vec2 dv = v.pos - u.pos; if (dv.length() < 0.5 || dv.length() > len) { continue; }
            Vec2 ax = dv.normalized(); long hits = _in_line(u, ax, G.F(wc.get(SK.Width(), 3.2)), len, null);
            // Each candidate direction is scored by how many victims a line that way would hit.
            // The most hits win, and ties go to the lower aiming id.
            if (hits > best || (hits == best && hits > 0 && v.id < bid)) { best = hits; bax = ax; bid = v.id; } }
        // Fewer than Min (3) possible hits retries after 1 s instead of a full cooldown.
        if (best < G.I(wc.get(SK.Min(), 3L))) { whip_next = w.tick + _ticks(1.0); return; }
        long land = w.tick + _ticks(G.F(wc.get(SK.Windup(), 1.1)));
        // Facing is set at the tell, along the axis the strike will use.
        whip[SK.Land()] = land; whip[SK.axis()] = bax; u.facing = DetMath.angle(bax);
        w.emit_public(new GdDict { { SK.cmd(), SK.WhipTell() }, { SK.id(), u.id }, { SK.x(), u.pos.x }, { SK.y(), u.pos.y }, { SK.dir_x(), bax.x }, { SK.dir_y(), bax.y }, { SK.Len(), len }, { SK.width(), G.F(wc.get(SK.Width(), 3.2)) }, { SK.Land(), land } });
    }
    /// <summary>
    /// Counts enemy victims in _tmp inside a strip of length len and the given width along d from
    /// u, each widened by the victim's radius: with width 3.2, a radius-0.5 unit counts up to 2.1
    /// off the axis. When hits is given, matches are added to it.
    /// </summary>
    public long _in_line(SimUnit u, Vec2 d, double width, double len, List<SimUnit> hits)
    {
        long n = 0L; Vec2 perp = d.orthogonal();
        for (long i = 0; i < _tmp.Count; i++) { SimUnit v = _tmp[(int)i] as SimUnit; if (!_victim(v) || !w.is_enemy(u.team, v.team)) { continue; }
            Vec2 dv = v.pos - u.pos; double a = dv.dot(d); double cr = Math.Abs(dv.dot(perp));
            if (a >= 0.0 && a <= len + v.radius && cr <= width * 0.5 + v.radius) { n++; hits?.Add(v); } }
        return n;
    }
    /// <summary>
    /// Resolves a whip along d. Units take fire damage and knockback, and buildings take fire
    /// damage and are ignited. Both damages scale with the difficulty Dmg multiplier.
    /// </summary>
    public void _whip_strike(SimUnit u, Vec2 d, GdDict wc)
    {
        double len = G.F(wc.get(SK.Len(), 13.0)); double width = G.F(wc.get(SK.Width(), 3.2));
        double m = G.F(dcfg.get(SK.Dmg(), 1.0));
        // The query is centred on the strip's midpoint, with a radius of half its length plus a
        // margin, so the whole strip is covered.
        _tmp.clear(); w.unit_hash.query(u.pos + d * (len * 0.5), len * 0.5 + width + 2.0, _tmp);
        List<SimUnit> hits = new(); _in_line(u, d, width, len, hits);
        // Sorting by id fixes the order in which damage is applied.
        hits.Sort((a, b) => a.id.CompareTo(b.id));
        GdDict dmgu = new GdDict { { SK.kind(), SK.Fire() }, { SK.damage(), G.F(wc.get(SK.damage(), 70.0)) * m }, { SK.splash(), 0.0 } };
        GdDict kb0 = w.knockback.tier(G.S(wc.get(SK.Force(), SK.whip())));
        // Only survivors are knocked back, away from the demon.
        foreach (SimUnit v in hits) { w.deal_damage(v, dmgu, new GdDict(), u.owner, u.id, u.pos); if (v.alive) { w.knockback.knock(v, u.pos, 1.0, kb0, u.owner, u.id); } }
        _tmp.clear(); w.bhash.query(u.pos + d * (len * 0.5), len * 0.5 + width + 4.0, _tmp);
        GdDict dmgb = new GdDict { { SK.kind(), SK.Fire() }, { SK.damage(), G.F(wc.get(SK.DmgBldg(), 120.0)) * m }, { SK.splash(), 0.0 } };
        Vec2 perp = d.orthogonal(); List<SimBuilding> bl = new();
        for (long i = 0; i < _tmp.Count; i++) { SimBuilding b = _tmp[(int)i] as SimBuilding; if (b == null || !b.alive || !w.is_enemy(u.team, b.team)) { continue; }
            // A building's reach is half its larger footprint side in world units. The strip is
            // widened by that reach, including a little behind the demon.
            Vec2 dv = b.pos - u.pos; double re = Math.Max(b.size.x, b.size.y) * w.cs * 0.5;
            if (dv.dot(d) >= -re && dv.dot(d) <= len + re && Math.Abs(dv.dot(perp)) <= width * 0.5 + re) { bl.Add(b); } }
        bl.Sort((a, b) => a.id.CompareTo(b.id));
        // Surviving buildings are set burning with BldgBurn for BldgTime seconds.
        foreach (SimBuilding b in bl) { w.deal_damage(b, dmgb, new GdDict(), u.owner, u.id, u.pos); if (b.alive) { w.versus.heroes.ignite_building(b, G.F(wc.get(SK.BldgBurn(), 14.0)), G.F(wc.get(SK.BldgTime(), 8.0)), u.owner); } }
        whips++;
        w.emit_public(new GdDict { { SK.cmd(), SK.WhipStrike() }, { SK.id(), u.id }, { SK.n(), (long)hits.Count }, { SK.x(), u.pos.x }, { SK.y(), u.pos.y }, { SK.dir_x(), d.x }, { SK.dir_y(), d.y }, { SK.Len(), len } });
    }
    /// <summary>
    /// The scream checks its Reach (15) and fires only with at least Min (4) enemy victims;
    /// otherwise it retries in 1 s.
    /// </summary>
    public void _scream_tick(SimUnit u)
    {
        if (w.tick < scream_next) { return; }
        GdDict tc = _u(SK.Terror());
        double rad = G.F(tc.get(SK.Reach(), 15.0));
        _tmp.clear(); w.unit_hash.query(u.pos, rad + 1.0, _tmp);
        List<SimUnit> found = new(); long foes = 0L;
        // Unchained, every victim in range is affected, enemy or not; chained, only enemies are.
        for (long i = 0; i < _tmp.Count; i++) { SimUnit v = _tmp[(int)i] as SimUnit; if (!_victim(v) || v.pos.distance_to(u.pos) > rad || (chained && !w.is_enemy(u.team, v.team))) { continue; } found.Add(v);
            if (w.is_enemy(u.team, v.team)) { foes++; } }
        if (foes < G.I(tc.get(SK.Min(), 4L))) { scream_next = w.tick + _ticks(1.0); return; }
        found.Sort((a, b) => a.id.CompareTo(b.id));
        long stun = _ticks(G.F(tc.get(SK.Stun(), 6.0)));
        // Player-owned units that are not workers or heroes waver for Stun seconds, keeping any
        // later end already set. Every affected unit is staggered.
        foreach (SimUnit v in found) { if (v.owner < w.players.Count && !v.is_worker && !w.versus.heroes.is_hero(v)) { v.wavering = true; v.waver_until = Math.Max(v.waver_until, w.tick + stun); }
            w.knockback.stagger(v, G.F(tc.get(SK.StaggerTime(), 3.0)), G.F(tc.get(SK.Slow(), 0.5))); }
        screams++; scream_next = w.tick + _ticks(G.F(tc.get(SK.Cooldown(), 20.0)));
        w.emit_public(new GdDict { { SK.cmd(), SK.Scream() }, { SK.id(), u.id }, { SK.x(), u.pos.x }, { SK.y(), u.pos.y }, { SK.Reach(), rad }, { SK.n(), (long)found.Count } });
    }
    /// <summary>
    /// Leaves a line of burning cinders behind the demon and burns whatever stands on them.
    /// </summary>
    public void _trail_tick(SimUnit u)
    {
        GdDict tc = _u(SK.Trail());
        // A cinder is dropped every Every seconds, but only if the demon has moved at least 1.2
        // since the last one.
        if (u != null && w.tick >= trail_next) { trail_next = w.tick + _ticks(G.F(tc.get(SK.Every(), 1.0))); if (trail_last.Equals(Vec2.INF) || u.pos.distance_to(trail_last) >= 1.2) {
            trail_last = u.pos; long expire = w.tick + _ticks(G.F(tc.get(SK.Life(), 18.0)));
            trail.append(GdArray.Of(u.pos, expire));
            // Beyond Max (48) cinders, the oldest are removed.
            while (trail.Count > G.I(tc.get(SK.Max(), 48L))) { trail.RemoveAt(0); }
            w.emit_public(new GdDict { { SK.cmd(), SK.Cinder() }, { SK.x(), u.pos.x }, { SK.y(), u.pos.y }, { SK.until(), expire } }); } }
        // Burning and expiry run once per second.
        if (trail.Count == 0 || w.tick % w.tick_rate != 0) { return; }
        double rad = G.F(tc.get(SK.Reach(), 2.2));
        // Expired points are removed walking backwards so the remaining indices stay valid.
        for (int i = trail.Count - 1; i >= 0; i--) { if (w.tick >= G.I(G.A(trail[i])[1])) { trail.RemoveAt(i); } }
        long owner = 253L;
        for (int i = 0; i < trail.Count; i++) { Vec2 pt0 = (Vec2)G.A(trail[i])[0]; _tmp.clear();
            // While chained, cinders no longer burn buildings and ignite only owner-254 units.
            if (!chained) { w.bhash.query(pt0, rad + 4.0, _tmp);
            for (int j = 0; j < _tmp.Count; j++) { SimBuilding b = _tmp[j] as SimBuilding; if (b != null && b.alive && b.owner < w.players.Count && b.edge_distance(pt0) <= rad) {
                w.versus.heroes.ignite_building(b, G.F(tc.get(SK.BldgFlame(), 10.0)), G.F(tc.get(SK.BldgFlameTime(), 6.0)), owner); } } _tmp.clear(); }
            w.unit_hash.query(pt0, rad + 1.0, _tmp);
            for (int j = 0; j < _tmp.Count; j++) { SimUnit v = _tmp[j] as SimUnit; if (_victim(v) && v.pos.distance_to(pt0) <= rad && (!chained || v.owner == 254)) { w.versus.heroes.ignite(v, G.F(tc.get(SK.UnitBurn(), 2.0)), G.F(tc.get(SK.UnitBurnTime(), 6.0)), owner); } } }
    }
    /// <summary>
    /// Every Roar.Every seconds, draws owner-254 units toward the demon, up to LureCap units per
    /// demon.
    /// </summary>
    public void _lure_tick(SimUnit u)
    {
        if (w.tick < lure_next || w.winter == null) { return; }
        GdDict lc = _c(SK.Roar()); lure_next = w.tick + _ticks(G.F(lc.get(SK.Every(), 8.0)));
        long cap = G.I(dcfg.get(SK.LureCap(), 10L)); double rad = G.F(lc.get(SK.Reach(), 70.0));
        // Without a spatial hash for owner 254 there is nothing to lure.
        SpatialHash sh = w.team_hash.get(254L, null) as SpatialHash; if (sh == null) { return; }
        _tmp.clear(); sh.query(u.pos, rad + 1.0, _tmp);
        List<SimUnit> ws = new(); long here = 0L;
        for (long i = 0; i < _tmp.Count; i++) { SimUnit v = _tmp[(int)i] as SimUnit; if (v == null || !v.alive || v.owner != 254 || v.is_air || v.pos.distance_to(u.pos) > rad) { continue; }
            // Units already lured to this demon count against the cap: with cap 10 and 7 already
            // coming, 3 more are taken.
            if (v.winter_breaking == u.id) { here++; continue; }
            // Boss units, units whose def is Unlurable, garrisoned units and climbing units are
            // left alone.
            if (w.winter.boss_keys.has(v.type_key) || v.def.has(SK.Unlurable()) || v.garrison_id != 0 || v.climb_t > 0.0) { continue; } ws.Add(v); }
        // Nearest first, ties broken by id, so the same state always picks the same units.
        ws.Sort((a, b) => { double da = a.pos.distance_squared_to(u.pos); double db = b.pos.distance_squared_to(u.pos); return da != db ? da.CompareTo(db) : a.id.CompareTo(b.id); }); long n = 0L;
        foreach (SimUnit v in ws) { if (here + n >= cap) { break; } v.winter_breaking = u.id; w.winter._set_target(v, u); n++; }
        if (n > 0) { lured += n; w.emit_public(new GdDict { { SK.cmd(), SK.Lured() }, { SK.n(), n }, { SK.x(), u.pos.x }, { SK.y(), u.pos.y } }); }
    }
    /// <summary>
    /// Lets player units prepare the chosen bridge, and collapses it under the demon once it is
    /// ready.
    /// </summary>
    public void _bridge_tick(SimUnit u)
    {
        if (!(bridge_ix >= 0 && !fallen) || chained) { return; }
        // A ready bridge falls as soon as the demon is on its deck, credited to the owner with the
        // largest share.
        if (prep >= 1.0 && on_deck(u)) {
            long by = -1; double bb = -1.0;
            foreach (object pk in prep_by.keys()) { if (G.F(prep_by[pk]) > bb) { bb = G.F(prep_by[pk]); by = G.I(pk); } }
            collapse(SK.Bridge(), by); return; }
        // Preparation is counted once per second and stops at 1.
        if (prep >= 1.0 || w.tick % w.tick_rate != 0) { return; }
        GdDict c = _c(SK.Bridge()); GdDict cov = G.Dn(c.get(SK.Work(), new GdDict()));
        double rad = G.F(c.get(SK.Radius(), 6.0)); long cap = G.I(c.get(SK.Cap(), 6L));
        GdDict cmp = bridges()[(int)bridge_ix]; long n = 0L;
        foreach (string ends in new string[] { SK.gone(), SK.south() }) {
            Vec2 at = (Vec2)cmp[ends]; _tmp.clear(); w.unit_hash.query(at, rad + 1.0, _tmp);
            List<SimUnit> near = new();
            // Only idle, ungarrisoned player units within Radius (6) of an end do work; any
            // explicit order stops them counting.
            for (long i = 0; i < _tmp.Count; i++) { SimUnit v = _tmp[(int)i] as SimUnit; if (v != null && v.alive && v.owner < w.players.Count && v.garrison_id == 0 && v.order == UnitOrder.None && v.pos.distance_to(at) <= rad) { near.Add(v); } }
            near.Sort((a, b) => a.id.CompareTo(b.id));
            // Each unit adds its best class value from Bridge.Work. Units with none are skipped
            // without using up the cap, and Cap (6) limits workers across both ends together.
            foreach (SimUnit v in near) { if (n >= cap) { break; } double s = 0.0; foreach (object k in cov.keys()) { if (v.classes.Has(k)) { s = Math.Max(s, G.F(cov[k])); } } if (s <= 0.0) { continue; } prep = Math.Min(prep + s, 1.0); prep_by[v.owner] = G.F(prep_by.get(v.owner, 0.0)) + s; n++; } }
        long sent = G.I(prep * 10.0);
        // A Prep event goes out when progress crosses a tenth.
        if (sent != _prep_sent) { _prep_sent = sent; w.emit_public(new GdDict { { SK.cmd(), SK.Prep() }, { SK.pct(), G.roundi(prep * 100.0) }, { SK.x(), ((Vec2)cmp[SK.at()]).x }, { SK.y(), ((Vec2)cmp[SK.at()]).y } }); }
    }
    /// <summary>
    /// Drops the bridge deck once. Every living ground unit on its cells dies, plus the demon for
    /// an oath collapse, wherever it stands. _by and _by_slot are set meanwhile, so a demon death
    /// here is credited to by and slot.
    /// </summary>
    public void collapse(string by, long slot)
    {
        if (bridge_ix < 0 || fallen) { return; } fallen = true; _by = by; _by_slot = slot;
        // Victims are gathered before the cells are restored and the event is sent.
        List<Vec2i> cells = new(); foreach (object c in deck.keys()) { cells.Add((Vec2i)c); }
        List<SimUnit> victims = new();
        for (int i = 0; i < w.units.Count; i++) { SimUnit v = w.units[i]; if (!v.alive || v.is_air || v.airborne() || !deck.has(w.nav.to_cell(v.pos))) { continue; } victims.Add(v); }
        if (by == SK.Oath()) { SimUnit du = demon(); if (du != null && !victims.Contains(du)) { victims.Add(du); } }
        foreach (Vec2i cl in cells) { w.ice.restore_cell(cl); }
        GdDict cmp = bridges()[(int)bridge_ix];
        w.emit_public(new GdDict { { SK.cmd(), SK.DeckDown() }, { SK.cells(), _deck_cells() }, { SK.how(), by }, { SK.player(), slot }, { SK.x(), ((Vec2)cmp[SK.at()]).x }, { SK.y(), ((Vec2)cmp[SK.at()]).y } });
        // Each victim is checked as alive again before being killed. Only the demon is credited to
        // slot, and only when slot is 0 or more; every other kill is credited to -1.
        foreach (SimUnit v in victims) { if (v.alive) { w.kill(v, v.id == demon_id && slot >= 0 ? slot : -1, true); } }
        _by = ""; _by_slot = -1;
    }
    /// <summary>
    /// Entry point for player demon commands. Oath and Chain go to their handlers. Any other action
    /// sends the given units that have a Bridge.Work class to the nearer end of the chosen bridge.
    /// Returns an empty string on success or a reason key.
    /// </summary>
    public static string command(SimWorld w, SimPlayer p, GdDict c, List<SimUnit> us)
    {
        SimDeepHorror dh = w.deep;
        if (dh == null || !dh.enabled || !dh.awakened) { return SK.dead(); }
        if (G.S(c[SK.action()]) == SK.Oath()) { return dh.oath(p); }
        if (G.S(c[SK.action()]) == SK.Chain()) { return dh.chain_cmd(p, us); }
        if (dh.bridge_ix < 0 || dh.fallen) { return SK.Free(); }
        GdDict cc = G.Dn(dh._c(SK.Bridge()).get(SK.Work(), new GdDict()));
        GdDict cmp = dh.bridges()[(int)dh.bridge_ix];
        long n = 0L;
        foreach (SimUnit v in us) { bool sp = false; foreach (object k in cc.keys()) { sp = sp || v.classes.Has(k); }
            if (!sp || v.garrison_id != 0) { continue; }
            Vec2 a = (Vec2)cmp[SK.gone()]; Vec2 b = (Vec2)cmp[SK.south()];
            w.ai.order_move(v, v.pos.distance_to(a) <= v.pos.distance_to(b) ? a : b, false, 0.0); n++; }
        return n > 0 ? "" : SK.Nobody();
    }
    /// <summary>
    /// Starts a hero oath. The hero must stand within Oath.Near cells of the deck, and the demon
    /// must be near the deck and within Range (10) plus its radius of the hero. The reason keys
    /// report each failed check in order.
    /// </summary>
    public string oath(SimPlayer p)
    {
        if (!awakened || slain) { return SK.dead(); }
        SimUnit du = demon(); if (du == null) { return SK.dead(); }
        if (bridge_ix < 0 || fallen) { return SK.Free(); }
        if (oath_slot >= 0) { return SK.Claimed(); }
        if (chained) { return SK.Sealed(); }
        SimUnit h = w.versus.heroes.hero_of(p.slot);
        if (h == null) { return SK.NoHero(); }
        GdDict oc = _c(SK.Oath()); long near = G.I(oc.get(SK.Near(), 2L));
        if (!near_deck(h.pos, near)) { return SK.AtSpan(); }
        if (!near_deck(du.pos, near) || h.pos.distance_to(du.pos) > G.F(oc.get(SK.Range(), 10.0)) + du.radius) { return SK.TooFar(); }
        oath_slot = p.slot; oath_hero = h.id;
        oath_until = w.tick + _ticks(G.F(oc.get(SK.HoldTime(), 2.5)));
        // Both units stay frozen until one tick past oath_until, the tick on which _oath_tick
        // resolves.
        du.frozen_until = oath_until + 1; h.frozen_until = oath_until + 1;
        du.order = UnitOrder.None; du.clear_path(); h.facing = DetMath.angle(du.pos - h.pos);
        w.emit_public(new GdDict { { SK.cmd(), SK.OathBegin() }, { SK.player(), p.slot }, { SK.hero(), h.id }, { SK.hero_key(), w.versus.heroes.hero_key(p.slot) }, { SK.id(), du.id }, { SK.x(), h.pos.x }, { SK.y(), h.pos.y }, { SK.until(), oath_until } });
        return "";
    }
    /// <summary>
    /// Resolves an oath when its hold ends. If the hero dies first, the oath is cancelled and the
    /// demon is unfrozen.
    /// </summary>
    public void _oath_tick(SimUnit u)
    {
        if (oath_slot < 0) { return; }
        SimUnit h = w.entities.get(oath_hero, null) as SimUnit;
        if (h == null || !h.alive) { oath_slot = -1; u.frozen_until = w.tick; return; }
        if (w.tick < oath_until) { return; }
        // The sacrifice is recorded before the collapse so that _slain can report it.
        long sac = oath_slot; sacrificed = new GdDict { { SK.player(), sac }, { SK.hero(), w.versus.heroes.hero_key(sac) }, { SK.name(), w.players[(int)sac].display_name } };
        // As an oath, the collapse kills everything on the deck plus the demon. The hero and the
        // demon are then killed directly if they survived.
        collapse(SK.Oath(), sac); oath_slot = -1;
        if (h.alive) { w.kill(h, -1, true); }
        SimUnit du = demon();
        if (du != null) { _by = SK.Oath(); _by_slot = sac; w.kill(du, sac, true); _by = ""; _by_slot = -1; }
    }
    /// <summary>
    /// Multiplier for damage the demon takes, read from its own def's Deep.taken table. The first
    /// matching source decides: hero (steed if steered), pale, flame, bond class (0.5), fire as
    /// SimPaleKing.is_fire decides (0.1), otherwise Normal (0.3).
    /// </summary>
    public double taken_mult(SimUnit tu, GdDict atk, long attacker_id, long src_owner)
    {
        GdDict t = G.Dn(G.Dn(tu.def.get(SK.Deep(), new GdDict())).get(SK.taken(), new GdDict()));
        SimEntity attr = attacker_id != 0 ? w.entities.get(attacker_id, null) as SimEntity : null;
        SimUnit au = attr as SimUnit;
        if (au != null && w.versus != null && w.versus.heroes.is_hero(au)) { return G.F(t.get(w.versus.heroes.hero_steered(au) ? SK.steed() : SK.hero(), 1.0)); }
        if (G.S(atk.get(SK.kind(), "")) == SK.pale() || (attr != null && (attr.classes.Has(SK.pale()) || attr.def.has(SK.pale())))) { return G.F(t.get(SK.pale(), 1.0)); }
        if (G.B(atk.get(SK.flame(), false)) || (attr != null && G.B(attr.def.get(SK.flame(), false)))) { return G.F(t.get(SK.flame(), 1.0)); }
        if (attr != null && attr.classes.Has(SK.bond())) { return G.F(t.get(SK.bond(), 0.5)); }
        if (SimPaleKing.is_fire(w, w.winter != null ? w.winter.pale : null, atk, attacker_id, src_owner)) { return G.F(t.get(SK.Fire(), 0.1)); }
        return G.F(t.get(SK.Normal(), 0.3));
    }
    /// <summary>
    /// Handles the demon's death once. The cause is _by if set, else Chain while chained, else
    /// Arms. The slot likewise prefers _by_slot, then chain_slot, then the killer if it is a player
    /// slot, else -1.
    /// </summary>
    public void _slain(SimUnit u, long killer_owner)
    {
        if (slain) { return; } slain = true;
        slain_by = _by != "" ? _by : (chained ? SK.Chain() : SK.Arms());
        slain_slot = _by_slot >= 0 ? _by_slot : (chained ? chain_slot : (killer_owner >= 0 && killer_owner < w.players.Count ? killer_owner : -1L));
        // Oath, chain, crew and whip state are cleared so no pending effect outlives the demon.
        oath_slot = -1; chained = false; crew.clear(); chain_ids.clear(); whip.clear();
        GdDict sw = _c(SK.Swoon());
        GdDict stock = G.Dn(sw.get(SK.Asset(), new GdDict()));
        double pay = reward_mult();
        // Undefeated players receive prestige and stock scaled by reward_mult, except in the
        // finale; after a chain kill, 400 prestige becomes 240.
        for (int i = 0; i < w.players.Count && !kb_finale; i++) { SimPlayer pl = w.players[i]; if (pl.defeated) { continue; }
            pl.prestige += G.F(sw.get(SK.Prestige(), 400.0)) * pay;
            foreach (object stk in stock.keys()) { pl.add_stock(G.S(stk), G.F(stock[stk]) * pay); }
            pl.stats[SK.Slain()] = 1L; pl.achv(SK.slayer(), 1L); }
        if (slain_by == SK.Oath() && slain_slot >= 0 && slain_slot < w.players.Count) { w.players[(int)slain_slot].achv(SK.oath_slayer(), 1L); }
        double wage = G.F(sw.get(SK.VeinReward(), 1500.0)); GdDict vein = erupt_vein >= 0 && erupt_vein < veins.Count ? veins[(int)erupt_vein] : null;
        // Each node of the erupted vein that is still present gets VeinReward (1500) added to its
        // remaining cash.
        if (vein != null) { GdArray nd = G.A(vein[SK.nodes()]); for (int i = 0; i < nd.Count; i++) { if (!w.nodes.has(nd[i])) { continue; } GdDict nv = G.D(w.nodes[nd[i]]); nv[SK.CashLeft()] = G.F(nv[SK.CashLeft()]) + wage; w.node_changed[G.I(nd[i])] = true; } }
        GdDict ev = new GdDict { { SK.cmd(), SK.Slain() }, { SK.how(), slain_by }, { SK.player(), slain_slot }, { SK.x(), u.pos.x }, { SK.y(), u.pos.y } };
        if (!sacrificed.is_empty()) { ev[SK.hero()] = sacrificed[SK.player()]; ev[SK.hero_key()] = sacrificed[SK.hero()]; }
        if (vein != null) { ev[SK.vein_x()] = ((Vec2)vein[SK.at()]).x; ev[SK.vein_y()] = ((Vec2)vein[SK.at()]).y; }
        w.emit_public(ev);
    }
    /// <summary>
    /// Summary of the event outcome; chain_broke is included only if a chain was sealed.
    /// </summary>
    public GdDict result()
    {
        GdDict d = new GdDict { { SK.awakened(), awakened }, { SK.killed(), slain }, { SK.how(), slain_by }, { SK.player(), slain_slot }, { SK.fallen(), fallen } };
        if (!sacrificed.is_empty()) { d[SK.sacrificed()] = sacrificed.duplicate(); }
        if (chain_used) { d[SK.chain_broke()] = chain_broke; }
        return d;
    }
    public double reward_mult() { return slain_by == SK.Chain() ? G.F(_c(SK.Chain()).get(SK.Reward(), 0.6)) : 1.0; }
    /// <summary>
    /// Score bonus once the demon is slain: Score (2500) times reward_mult, which gives 1500 after
    /// a chain kill.
    /// </summary>
    public double score_bonus() { return slain ? G.F(_c(SK.Swoon()).get(SK.Score(), 2500.0)) * reward_mult() : 0.0; }
    /// <summary>
    /// Appends the event state to f as numbers, and nothing before the veins open. The negative
    /// constants separate sections. The chain and fire section is added only once any of its values
    /// leaves its starting value, so a run that never touched them gives the shorter list.
    /// </summary>
    public void hash_into(List<double> f)
    {
        if (!open) { return; }
        f.append(-77); f.append(unrest); f.append(erupt_at); f.append(demon_id); f.append(slain ? 1 : 0); f.append(prep); f.append(fallen ? 1 : 0);
        f.append(oath_slot); f.append(whip_next); f.append(scream_next); f.append(trail.Count); f.append(lured);
        if (!chain_used && chain_p <= 0.0 && devoured == 0 && fire_id == 0) { return; }
        f.append(-78); f.append(chain_p); f.append(chained ? 1 : chain_broke ? 2 : 0); f.append(chain_rises); f.append(devoured); f.append(fire_id);
    }
}
