/*
 * Advances each steered hero's per-unit state dictionary in steer_st once per update.
 * hero_steer_update computes a step with _hs_step and hands a second step to _hs_apply, which
 * writes it onto the hero's own orders, speed multiplier and guard flag. The strike, shoot, swing
 * and dodge entry points write tick deadlines (hs_sy, hs_kd, hs_sk, hs_bi) and the hs_sz/hs_sb
 * attack flags into the same dictionary, and later steps read them. hero_steer_drop clears the
 * steering keys but keeps the entry while hs_up is present or stamina in hs_rs is below 1.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;
using static ait.akl;

namespace Quavira.Sim.Sim;

public partial class SimHeroes {
  // =========================================================================
  // == hero-steer state: guard (RMB) and charge (LMB) share one stamina pool
  // == (only one stance is ever active). computed in _hs_step; applied to
  // == the hero's own orders in _hs_apply, so it persists with the live unit.
  // =========================================================================
  public void hero_steer_drop(SimUnit u, bool cooldown) {
    // A unit without an entry gets an empty dictionary, so the early return below skips every
    // reset and the client message.
    GdDict bag = steer_st.@get(u.id, GdDict.Empty).AsGdDict();
    if (bag.is_empty()) return;
    // hs_rs, hs_up and hs_mx are not in this list, so stamina and cooldown outlive the drop; hs_mx
    // is used up further down.
    foreach (var k in new[]{hs_ok, hs_im, hs_ij, hs_sw, hs_src, hs_sz, hs_sb,
                            hs_sc, hs_sy, hs_mh, hs_km, hs_kd, hs_ik, hs_bh,
                            hs_bk, hs_bi, hs_bl}) bag.erase(k);
    if (u.alive && u.garrison_id != 0) {   // a walling settles itself, not "stop"
      u.target_id = 0;
      w.wallwalk.settle(u);
    }
    // multiplier/guard cleanup runs live-or-dead
    u.hs_mult = 1.0;
    u.hs_guard = false;
    if (cooldown) SteerCore.set_ready(bag, w, hero_steer_cfg());
    // Restores the stance saved under hs_mx once; erasing the key stops a second drop from
    // applying it again.
    if (bag.has(hs_mx)) { u.stance = bag[hs_mx].AsInt(); bag.erase(hs_mx); }
    if (u.alive && u.order == OrderType.MOVE) w.ai.order_stop(u);  // leftover walk
    // The entry stays only while hs_up is set or stamina is below 1, so hero_steer_update's
    // recovery branch can keep refilling it.
    if (!bag.has(hs_up) && bag.@get(hs_rs, 1.0).AsDouble() >= 1.0)
      steer_st.erase(u.id);
    // bag is still held here after the erase, so the off message still reports its hs_up and hs_rs
    // values. It is sent only when owner is a valid slot index.
    if (u.owner >= 0 && u.owner < w.players.Count)
      w.emit_slot(u.owner, new GdDict{
        {cm, cmd_steer}, {F, u.id}, {t, false},
        {hs_cd, bag.@get(hs_up, 0).AsInt()},
        {hs_rs, bag.@get(hs_rs, 1.0).AsDouble()}});
  }

  public void hero_steer_update() {
    if (steer_st.is_empty()) return;
    var ids = steer_st.keys();
    for (int k = 0; k < ids.Count; k++) {
      long sid = ids[k].AsLong();
      GdDict st = (GdDict)steer_st[sid];
      SimUnit u = w.entities.@get(sid, null) as SimUnit;
      // A missing or dead unit loses its entry. The client hears about it only if the entry still
      // had hs_ok, and then with hs_cd 0.
      if (u == null || !u.alive) {
        // only a steering unit emits the drop
        steer_st.erase(sid);
        if (u != null && st.has(hs_ok) && u.owner >= 0 && u.owner < w.players.Count)
          w.emit_slot(u.owner,
              new GdDict{{cm, cmd_steer}, {F, sid}, {t, false}, {hs_cd, 0L}});
        continue;
      }
      // Refill example: with hs_rc 12 and dt 0.05, each tick adds about 0.0042, so going from 0 to
      // 1 takes 240 ticks. The Max(…, 0.1) keeps the divisor positive.
      if (!st.has(hs_ok)) {                        // stamina recovery while not steering
        double r = System.Math.Min(st.@get(hs_rs, 1.0).AsDouble() + w.dt
                    / System.Math.Max(hero_steer_cfg().@get(hs_rc, 12.0).AsDouble(),
                                      0.1), 1.0);
        st[hs_rs] = r;
        // An idle entry goes away only once SteerCore.cooling is false and stamina is full.
        if (!SteerCore.cooling(st, w) && r >= 1.0) steer_st.erase(sid);
        continue;
      }
      if (SteerCore.timed_out(st, w)) {            // timeout
        hero_steer_drop(u, true);
        continue;
      }
      // a mounted dragon, or a unit that isn't the owner's hero, drops the state
      if (mounted_dragon(u.owner) != null || hero_of(u.owner) != u) {
        hero_steer_drop(u, false);
        continue;
      }
      // The step at this tick is saved to stamina, held yaw and mask. A second step at tick+1,
      // computed from that saved state, drives the orders; its own stamina is not stored.
      HsStep s = _hs_step(u, st, w.tick);
      st[hs_rs] = s.sta;
      st[hs_mh] = s.mh;
      st[hs_km] = s.mk;
      _hs_apply(u, st, _hs_step(u, st, w.tick + 1));
    }
  }

  // one steer tick: stamina, held yaw, ride-curve mask, speed factor, guard
  // and direction; hero_steer_update stores the advanced state.
  public HsStep _hs_step(SimUnit u, GdDict st, long tk) {
    var cfg = hero_steer_cfg();
    long mv = st[hs_im].AsInt(), dv = st[hs_ij].AsInt();   // axes in {-1,0,+1}
    double h = st[hs_ok].AsDouble();
    // bt is a bitmask: bit 1 allows charge and bit 2 allows guard.
    long bt = st.@get(hs_sw, 0).AsInt();
    HsStep x = new HsStep{sta = st.@get(hs_rs, 1.0).AsDouble(), mh = st.@get(hs_mh, u.facing).AsDouble(),
      mk = st.@get(hs_km, 0.0).AsDouble(), mult = 1.0, dir = Vec2.ZERO};
    Vec2 md = SteerCore.move_dir(h, mv, dv);
    // dodge dash in progress
    if (tk < st.@get(hs_kd, 0).AsInt()) {
      x.mh = st[hs_ik].AsDouble(); x.dir = Quavira.Sim.Godot.DetMath.dir(x.mh);
      x.mult = cfg.@get(hs_ff, 2.4).AsDouble(); x.mk = 1.0; return x;
    }
    // Guard wins over charge. Charge also needs move input and no backward axis (dv >= 0).
    bool guard = (bt & 2) != 0 && hero_rmb(u) == hs_gd;
    bool ch = (bt & 1) != 0 && !guard && md != Vec2.ZERO && dv >= 0;
    if (hs_rider(u)) {
      GdDict rc = cfg.@get(hs_mo, GdDict.Empty).AsGdDict();
      // Pure backward input flips the direction by π without turning the held yaw. Mask 0 drops
      // the speed to the floor factor.
      if (md != Vec2.ZERO && dv < 0 && mv == 0) {           // retreat = flip in place
        x.dir = Quavira.Sim.Godot.DetMath.dir(Quavira.Sim.Godot.G.wrapf(x.mh + System.Math.PI, -System.Math.PI, System.Math.PI)); x.mk = 0.0;
      } else if (md != Vec2.ZERO) {                          // yaw toward move_dir, rate by mask
        // Turn cap per tick, for example 150°/s with dt 0.05 gives 7.5°. The wrapped error is
        // clamped to ±cap, so the yaw takes the short way round.
        double mx = Quavira.Sim.Godot.G.deg_to_rad(rc.@get(hs_tt, 150.0).AsDouble()) * w.dt;
        double err = Quavira.Sim.Godot.G.clampf(Quavira.Sim.Godot.G.wrapf(Quavira.Sim.Godot.DetMath.angle(md) - x.mh, -System.Math.PI, System.Math.PI), -mx, mx);
        x.mh = Quavira.Sim.Godot.G.wrapf(x.mh + err, -System.Math.PI, System.Math.PI); x.dir = Quavira.Sim.Godot.DetMath.dir(x.mh);
        // The mask rises to 1 over hs_kr seconds of moving; hs_kf (106) makes it fall to 0 when
        // idle.
        x.mk = Quavira.Sim.Godot.G.minf(x.mk + w.dt / System.Math.Max(rc.@get(hs_kr, 0.8).AsDouble(), 0.05), 1.0);
      } else {                                               // idle: mask bleeds
        x.mk = Quavira.Sim.Godot.G.maxf(x.mk - w.dt / System.Math.Max(rc.@get(hs_kf, 0.6).AsDouble(), 0.05), 0.0);
        // Once the mask reaches 0, the held yaw snaps to facing, so the next turn starts from
        // where the unit looks.
        if (x.mk > 0) x.dir = Quavira.Sim.Godot.DetMath.dir(x.mh);
        else x.mh = u.facing;                                // full bleed → hero follows facing
      }
      // Speed factor = floor + (1 − floor) × mask. With floor 0.35 and mask 0.5 that gives 0.675;
      // with mask 1 it gives 1.0.
      double fl = rc.@get(hs_ms, 0.35).AsDouble();
      x.mult = fl + (1.0 - fl) * x.mk;
    } else {
      x.dir = md;
    }
    // Guard scales speed by hs_gm and drains a full bar in hs_gs seconds; charge does the same
    // with hs_cm and hs_cs. If guard or charge is held at 0 stamina, none of the three branches
    // runs, so stamina stays at 0.
    if (guard && x.sta > 0) { x.guard = true;
      x.mult *= cfg.@get(hs_gm, 0.5).AsDouble();
      x.sta = Quavira.Sim.Godot.G.maxf(x.sta - w.dt / System.Math.Max(cfg.@get(hs_gs, 8.0).AsDouble(), 0.1), 0.0); }
    else if (ch && x.sta > 0) { x.mult *= cfg.@get(hs_cm, 1.25).AsDouble();
      x.sta = Quavira.Sim.Godot.G.maxf(x.sta - w.dt / System.Math.Max(cfg.@get(hs_cs, 5.0).AsDouble(), 0.1), 0.0); }
    else if (!ch && !guard)
      x.sta = Quavira.Sim.Godot.G.minf(x.sta + w.dt / System.Math.Max(cfg.@get(hs_rc, 12.0).AsDouble(), 0.1), 1.0);
    // hs_bi and hs_bl come from _hs_slow; the slow stacks on top of the guard or charge factor.
    if (tk < st.@get(hs_bi, 0).AsInt()) x.mult *= st[hs_bl].AsDouble();   // _hs_blow_now slow
    return x;
  }

  // drive the hero's own orders + hold-move facing
  public void _hs_apply(SimUnit u, GdDict st, HsStep r) {
    var cfg = hero_steer_cfg();
    long mv = st[hs_im].AsInt(), dv = st[hs_ij].AsInt();
    double h = st[hs_ok].AsDouble();
    // atk starts from hs_sz, which the strike and shoot paths set.
    bool atk = st.@get(hs_sz, false).AsBool();
    u.hs_mult = r.mult;
    u.hs_guard = r.guard;
    bool garr = u.garrison_id != 0;
    if (r.guard) {   // guard drops a hold-fire attack
      if (garr) u.target_id = 0; else if (u.order == OrderType.ATTACK) w.ai.order_stop(u);
      atk = false; st[hs_sz] = false;
      // Raising cooldown to at least 2·dt on every guarded tick keeps it from reaching zero for as
      // long as guard lasts.
      u.cooldown = Quavira.Sim.Godot.G.maxf(u.cooldown, 2.0 * w.dt);  // can't block while recovering
    }
    // The flag is cleared once the attack order, or on a wall the target, is gone.
    if (atk && (garr ? u.target_id == 0 : u.order != OrderType.ATTACK)) { atk = false; st[hs_sz] = false; }
    if (!atk) st.erase(hs_sc);
    Vec2 dir = r.dir;
    if (garr) {   // walling is target-driven
      // hs_sb holds mv·3+dv from strike time, a distinct value from −4 to 4 (mv 1, dv −1 → 2).
      // Input equal to it keeps the attack; other input cancels it. −99 matches no input.
      if (dir != Vec2.ZERO && !(atk && st.@get(hs_sb, -99L).AsInt() == mv * 3 + dv)) { if (atk) u.target_id = 0; st[hs_sz] = false; st.erase(hs_sc); }
      u.stance = (int)SimEnums.Stance.STAND;
      // Turning in place toward h waits until the hs_sy tick has passed and no target is held.
      if (dir == Vec2.ZERO && u.target_id == 0 && w.tick >= st.@get(hs_sy, 0).AsInt()) _hs_turn(u, cfg, h);
      return;
    }
    // When _hs_walk_in returns true, this tick's orders are left untouched.
    if (dir != Vec2.ZERO && _hs_walk_in(u, dir)) return;   // executing a queued step
    if (dir != Vec2.ZERO && !(atk && st.@get(hs_sb, -99L).AsInt() == mv * 3 + dv)) {
      // Look-ahead distance = base_speed × max(mult, 0.3) × hs_bz, at least hs_gj. Base 6 and mult
      // 1 give 3.6; mult 0.2 gives 1.08, raised to 2.0.
      double spd = System.Math.Max(u.base_speed * System.Math.Max(r.mult, 0.3) * cfg.@get(hs_bz, 0.6).AsDouble(), cfg.@get(hs_gj, 2.0).AsDouble());
      Vec2 ws = w.map.world_size();
      Vec2 goal = u.pos + dir * spd;
      // The goal is clamped to one unit inside the map bounds.
      goal = new Vec2(Quavira.Sim.Godot.G.clampf(goal.x, 1, ws.x - 1), Quavira.Sim.Godot.G.clampf(goal.y, 1, ws.y - 1));
      // gs is 0 unless the input moves backward; then it is hs_bs times base speed.
      double gs = dv < 0 ? u.base_speed * cfg.@get(hs_bs, 0.75).AsDouble() : 0.0;
      if (u.order != OrderType.MOVE) { w.ai.order_move(u, goal, false, gs); }
      else { u.goal = goal; u.leash_origin = goal; u.group_speed = gs; }        // already moving → refresh goal only
      // If no path is pending and a wide line to the goal is clear, a one-point path to the goal
      // is written directly.
      if (!u.path_pending && u.path.Count <= 1 && w.nav.wide_line_clear(w.nav_team(u), u.pos, goal)) { u.path = new List<Vec2>{goal}; u.path_i = 0; u.path_partial = false; u.gate_via = 0; u.path_goal = goal; }
      if (atk) st[hs_sz] = false;   // a move ends an authoritative attack
      atk = false;
      st.erase(hs_sc);
    } else if (dir == Vec2.ZERO && u.order == OrderType.MOVE) w.ai.order_stop(u);
    // AGGRESSIVE only for a melee hold; a shot marks hs_sc, which keeps STAND.
    u.stance = (atk && !(st.@get(hs_sc, false).AsBool())) ? (int)SimEnums.Stance.AGGRESSIVE : (int)SimEnums.Stance.STAND;
    if (u.order == OrderType.STOP && u.target_id == 0 && w.tick >= st.@get(hs_sy, 0).AsInt()) _hs_turn(u, cfg, h);
  }

  public void _hs_turn(SimUnit u, GdDict sc, double h) {
    // A rider uses the nested hs_mo rate (150°/s); other units use hs_tt (540°/s), which gives 27°
    // per tick at dt 0.05.
    double rate = hs_rider(u) ? sc.@get(hs_mo, GdDict.Empty).AsGdDict().@get(hs_tt, 150.0).AsDouble()
                              : sc.@get(hs_tt, 540.0).AsDouble();
    double mx = Quavira.Sim.Godot.G.deg_to_rad(rate) * w.dt;
    u.facing = Quavira.Sim.Godot.G.wrapf(u.facing + Quavira.Sim.Godot.G.clampf(Quavira.Sim.Godot.G.wrapf(h - u.facing, -System.Math.PI, System.Math.PI), -mx, mx), -System.Math.PI, System.Math.PI);
  }

  public string _hs_dodge(SimUnit u, GdDict st) {
    var cfg = hero_steer_cfg();
    // Returns hs_cool before the hs_sk tick and changes nothing.
    if (w.tick < st.@get(hs_sk, 0).AsInt()) return hs_cool;
    Vec2 dv = SteerCore.move_dir(st[hs_ok].AsDouble(), st[hs_im].AsInt(), st[hs_ij].AsInt());
    // With no move input the dash goes opposite the heading.
    st[hs_ik] = dv == Vec2.ZERO ? Quavira.Sim.Godot.G.wrapf(st[hs_ok].AsDouble() + System.Math.PI, -System.Math.PI, System.Math.PI) : Quavira.Sim.Godot.DetMath.angle(dv);
    // The dash lasts at least one tick: 0.4 s × tick_rate 20 gives 8 ticks. The cooldown on the
    // next line counts from the dodge's start.
    st[hs_kd] = w.tick + System.Math.Max((long)(cfg.@get(hs_dd, 0.4).AsDouble() * w.tick_rate), 1);
    st[hs_sk] = w.tick + (long)(cfg.@get(hs_dc, 3.0).AsDouble() * w.tick_rate);
    st[hs_sz] = false; st.erase(hs_sc);
    if (u.order == OrderType.ATTACK) w.ai.order_stop(u);
    return res_ok;
  }

  // incoming-damage factor for a guarding hero hit from the front
  public double _hs_guard_mult(SimUnit tu, long attacker_id) {
    if (!tu.hs_guard || attacker_id == 0) return 1.0;
    var e = w.entities.@get(attacker_id, null) as SimEntity;
    GdDict st = (GdDict)steer_st.@get(tu.id, GdDict.Empty);
    if (e == null || !st.has(hs_ok)) return 1.0;
    var cfg = hero_steer_cfg();
    // A non-unit attacker is treated as am_entity, which the next check rejects, so its damage is
    // not reduced.
    string at = e is SimUnit eu ? Quavira.Sim.Godot.G.S(eu.attack.@get(ak_mode, am_single)) : am_entity;
    if (at != am_single && at != am_per) return 1.0;
    Vec2 away = e.pos - tu.pos;
    // A hit counts as frontal when the dot product is at least cos(half the cone); 120° gives cos
    // 60° = 0.5. An attacker at the hero's own position counts as frontal.
    if (away.length_squared() > 0.0001 && Quavira.Sim.Godot.DetMath.dir(st[hs_ok].AsDouble()).dot(away.normalized())
        < Quavira.Sim.Godot.DetMath.cos(Quavira.Sim.Godot.G.deg_to_rad(cfg.@get(hs_gf, 120.0).AsDouble()) * 0.5)) return 1.0;
    return cfg.@get(at == am_single ? hs_g1 : hs_gp, 0.5).AsDouble();
  }

  public string _hs_strike(SimPlayer p, SimUnit u, GdDict st, long tg) {
    if (u.garrison_id != 0) return _hs_wall_strike(u, st, tg);
    var cfg = hero_steer_cfg();
    SimEntity pick = null;
    if (tg != 0) {
      pick = w.entities.@get(tg, null) as SimEntity;
      // The hs_ak distance check applies only to a live target.
      if (pick != null && pick.alive && pick.pos.distance_to(u.pos) > cfg.@get(hs_ak, 40.0).AsDouble()) return hs_far;
      string ar = SimCommands._attack(w, p, new GdDict{{ak_target, tg}, {ak_ids, new GdArray{u.id}}});
      if (ar != res_ok) return ar;
      if (u.order != OrderType.ATTACK) return hs_nav;
    } else {
      double facing = st[hs_ok].AsDouble();
      // Reach = attack range + own radius + hs_am. Candidates must also lie within ±hs_fp of the
      // heading.
      double reach = u.attack.@get(ak_range, 1.0).AsDouble() + u.radius + cfg.@get(hs_am, 1.5).AsDouble();
      double free_cone = Quavira.Sim.Godot.G.deg_to_rad(cfg.@get(hs_fp, 60.0).AsDouble());
      SimUnit best = null; double bd = 1e18;
      foreach (var e in _enemy_units(p.slot, u.pos, reach)) {
        Vec2 to = e.pos - u.pos;
        // Enemies at the hero's own position skip the cone test.
        if (to.length_squared() > 0.0001 && System.Math.Abs(Quavira.Sim.Godot.G.wrapf(Quavira.Sim.Godot.DetMath.angle(to) - facing, -System.Math.PI, System.Math.PI)) > free_cone) continue;
        float d2 = to.length_squared();
        if (d2 < bd) { bd = d2; best = e; }
      }
      // With no candidate, the strike becomes a swing at empty air.
      if (best == null) return _hs_swing(u, st);
      w.ai.order_attack(u, best); pick = best;
    }
    if (pick.pos.distance_squared_to(u.pos) > 0.0001) u.facing = Quavira.Sim.Godot.DetMath.angle(pick.pos - u.pos);
    st[hs_sy] = w.tick + (long)(cfg.@get(hs_sh, 0.6).AsDouble() * w.tick_rate);
    // Records the strike-time input so _hs_apply can tell holding still apart from moving away.
    st[hs_sz] = true; st[hs_sb] = st[hs_im].AsInt() * 3 + st[hs_ij].AsInt();
    st.erase(hs_sc); u.stance = (int)SimEnums.Stance.AGGRESSIVE;
    _hs_blow_now(u, st, pick);
    return res_ok;
  }

  public bool _hs_blow_now(SimUnit u, GdDict st, SimEntity t) {
    // Fires only when cooldown is spent and the edge distance, minus the hero's radius, lies
    // between min_range and attack_range.
    if (u.cooldown > COOL_EPS || t == null || !t.alive) return false;
    double d = t.edge_distance(u.pos) - u.radius;
    if (d > SimAir.attack_range(u.attack, t) || d < SimAir.min_range(u.attack, t)) return false;
    w.ai._fire(u, t);
    // Setting hs_sb to −99 after a blow means any later move input cancels the hold.
    u.activity = (int)SimEnums.Activity.ATTACK; st[hs_sb] = -99L;
    GdDict cfg = hero_steer_cfg(); _hs_slow(st, cfg.@get(hs_bm, 0.7).AsDouble(), cfg.@get(hs_mw, 0.4).AsDouble());
    return true;
  }
  public void _hs_slow(GdDict st, double mult, double secs) {
    // At least one tick: 0.4 s at tick_rate 20 gives 8 ticks.
    st[hs_bi] = w.tick + System.Math.Max((long)(secs * w.tick_rate), 1);
    st[hs_bl] = mult;
  }

  public string _hs_shoot(SimPlayer p, SimUnit u, GdDict st, long tg, Vec2 at) {
    if (!u.attack.has(ak_ar)) return hs_noar;
    if (u.garrison_id != 0) return _hs_wall_shoot(p, u, st, tg, at);
    var cfg = hero_steer_cfg();
    SimEntity pick = null;
    if (tg != 0) {
      pick = w.entities.@get(tg, null) as SimEntity;
      // An explicit target must be alive, an enemy and visible to the team.
      if (!(pick != null && pick.alive && w.is_enemy(p.team, pick.team) && w.visible_to_team(p.team, pick))) return hs_nav;
    } else {
      double bd = 1e18;
      // Without a target, picks the enemy nearest the aim point within hs_bn.
      foreach (var e in _enemy_units(p.slot, at, cfg.@get(hs_bn, 2.5).AsDouble())) {
        float d2 = e.pos.distance_squared_to(at);
        if (d2 < bd) { bd = d2; pick = e; }
      }
      if (pick == null) return _hs_free_shot(p, u, st, at);
    }
    // A target out of range still gets a free shot at its position.
    if (pick.edge_distance(u.pos) - u.radius > SimAir.attack_range(u.attack, pick)) return _hs_free_shot(p, u, st, pick.pos);
    w.ai.order_attack(u, pick);
    if (u.order != OrderType.ATTACK) return hs_nav;
    if (pick.pos.distance_squared_to(u.pos) > 0.0001) u.facing = Quavira.Sim.Godot.DetMath.angle(pick.pos - u.pos);
    st[hs_sy] = w.tick + (long)(cfg.@get(hs_sh, 0.6).AsDouble() * w.tick_rate);
    // hs_sc marks a ranged hold, which keeps the stance at STAND.
    st[hs_sz] = true; st[hs_sc] = true; st[hs_sb] = st[hs_im].AsInt() * 3 + st[hs_ij].AsInt();
    _hs_blow_now(u, st, pick);
    u.stance = (int)SimEnums.Stance.STAND;
    return res_ok;
  }

  // a swing at nothing: cooldown and recovery slow only
  public string _hs_swing(SimUnit u, GdDict st) {
    // A swing during cooldown is accepted but does nothing.
    if (u.cooldown > COOL_EPS) return res_ok;
    u.cooldown = u.attack.@get(ak_cooldown, 1.5).AsDouble();
    u.facing = st[hs_ok].AsDouble();
    st[hs_sy] = w.tick + (long)(hero_steer_cfg().@get(hs_sh, 0.6).AsDouble() * w.tick_rate);
    // hs_hs records the tick of the swing.
    st[hs_hs] = w.tick;
    _hs_slow(st, hero_steer_cfg().@get(hs_bm, 0.7).AsDouble(), hero_steer_cfg().@get(hs_mw, 0.4).AsDouble());
    if (u.order == OrderType.ATTACK) w.ai.order_stop(u);
    st[hs_sz] = false;
    return res_ok;
  }
}
