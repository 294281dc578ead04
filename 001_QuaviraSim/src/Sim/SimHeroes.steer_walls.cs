using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
namespace Quavira.Sim.Sim {
public partial class SimHeroes {

	// A free shot: once the weapon is ready, a projectile flies toward `at`,
	// held to the weapon's range and the map, with the player's damage
	// multipliers applied.
	public string _hs_free_shot(SimPlayer p, SimUnit u, GdDict st, Vec2 at) {
		if (u.cooldown > COOL_EPS) {
			return "";
		}
		Vec2 d = at - u.pos;
		// With no aim offset the shot goes along the steering facing at full range.
		if (d.length_squared() < 0.0001) {
			d = DetMath.dir(G.F(st["facing"]));
		}
		double range = G.F(u.attack.get("range", 10.0));
		// The shot lands at the aim point but never beyond weapon range; a near-zero offset uses
		// full range.
		Vec2 aim = u.pos + d.normalized() * G.minf(d.length() < 0.01 ? range : d.length(), range);
		Vec2 ws = w.map.world_size();
		// The aim is kept at least one unit inside the map edges.
		aim = new Vec2(G.clampf(aim.x, 1.0, ws.x - 1.0), G.clampf(aim.y, 1.0, ws.y - 1.0));
		u.cooldown = G.F(u.attack.get("cooldown", 1.5));
		GdDict attack = u.attack;
		double mult = 1.0;
		if (!p.buffs.is_empty()) {
			mult *= p.buff_mult(u.classes, "damage", w.tick);
		}
		if (!p.techs.is_empty()) {
			mult *= p.tech_value(u.classes, "damage", w.data.techs, "");
		}
		mult *= w.versus.damage_mult(u);
		// The attack data is copied only when a multiplier applies, so the unit's own attack
		// dictionary is never scaled.
		if (mult != 1.0) {
			attack = attack.duplicate(false);
			attack["damage"] = G.F(attack["damage"]) * mult;
		}
		w.spawn_free_projectile(u, aim, attack, u.bonus);
		// Order 3 is stopped after the shot.
		if (u.order == 3) {
			w.ai.order_stop(u);
		}
		st["firing"] = false;
		u.facing = DetMath.angle(aim - u.pos);
		st["rot"] = w.tick + G.I(G.F(hero_steer_cfg().get("hold", 0.6)) * w.tick_rate);
		st["prev"] = w.tick;
		_hs_slow(st, G.F(hero_steer_cfg().get("firing_keep", 0.7)), G.F(hero_steer_cfg().get("firing_cap", 0.4)));
		return "";
	}

	// Casts ability `idx` (counted from 1) toward `at`, held to the steering
	// range. A cast that went through slows a hero that is still steered.
	public string _hs_ability(SimPlayer p, SimUnit u, long idx, Vec2 at) {
		double rng = G.F(hero_steer_cfg().get("ability_range", 30.0));
		Vec2 d = at - u.pos;
		// The cast point is pulled back onto the steering range along the same direction, so
		// aiming at 50 with range 30 casts at 30.
		if (d.length() > rng) {
			at = u.pos + d.normalized() * rng;
		}
		if (d.length_squared() > 0.0001) {
			u.facing = DetMath.angle(d);
		}
		((GdDict)steer_st[u.id])["rot"] = w.tick + G.I(G.F(hero_steer_cfg().get("hold", 0.6)) * w.tick_rate);
		// The cast aim is set only for the duration of use_ability and reset to INF afterwards, so
		// _steer_aim reports nothing outside a cast.
		cast_aim = at;
		string err = use_ability(p, idx - 1);
		cast_aim = Vec2.INF;
		if (err == "" && u.alive && hero_steered(u)) {
			GdDict cfg = hero_steer_cfg();
			_hs_slow((GdDict)steer_st[u.id],
				G.F(ability(p.slot, idx - 1).get("steer_firing_cap", cfg.get("ability_firing_cap", 0.5))),
				G.F(cfg.get("ability_firing_keep", 0.5)));
		}
		return err;
	}

	// The aim of the cast in progress, when it lies within `radius` of `pos`.
	public Vec2 _steer_aim(Vec2 pos, double radius) {
		return cast_aim != Vec2.INF && cast_aim.distance_to(pos) <= radius ? cast_aim : Vec2.INF;
	}

	// Folds every hero's steering state into `f`, so clients can compare it.
	public void hero_steer_hash(List<double> f) {
		if (steer_st.is_empty()) {
			return;
		}
		// Every client must walk the keys in the same order for the hashes to match.
		foreach (object k in steer_st.keys()) {
			GdDict s = (GdDict)steer_st[k];
			SteerCore.hash(f, G.I(k), s);
			// Firing is folded as 0, 1 or 2 so an aimed shot (aid) and a plain strike hash
			// differently.
			f.append(G.B(s.get("firing", false)) ? (G.B(s.get("aid", false)) ? 2.0 : 1.0) : 0.0);
			f.append(G.I(s.get("rot", 0L)));
			f.append(G.I(s.get("patrol_stack_t", 0L)));
			f.append(G.F(s.get("hold", 1.0)));
			f.append(G.F(s.get("slow_factor", 0.0)));
			f.append(G.F(s.get("slow_ttl", 0.0)));
			f.append(G.I(s.get("climb_node", 0L)));
			f.append(G.I(s.get("climb_try", 0L)));
			f.append(G.I(s.get("prev", 0L)));
			// Exit and climb-hold fields are appended only when present, so their presence itself
			// changes the hash length.
			if (s.has("exit_x")) {
				f.append(G.F(s["exit_x"]));
				f.append(G.F(s["exit_y"]));
			}
			if (s.has("climb_hold")) {
				f.append(G.I(s["climb_hold"]));
				f.append(G.F(s["climb_tx"]));
			}
		}
	}

	/// <summary>
	/// A node is walkable only if it is a wall-walk node, not a lift, and the wall-walk rules let
	/// this unit use it.
	/// </summary>
	public bool hs_walkable(SimUnit u, SimBuilding n) {
		return SimWallWalk.is_node(n) && !SimEidGates.is_lift(n) && w.wallwalk.may_use(u, n);
	}

	// The standable band along `n`'s walking frame: its field ends plus half a
	// cell each way, widened to the access lines on an access tower. `fr` is
	// the frame axis the band runs along. False when the wall has no field,
	// which reads as the whole rect.
	public bool _hs_band(SimBuilding n, out double lo, out double hi, out Vec2 fr) {
		lo = 0.0;
		hi = 0.0;
		fr = Vec2.ZERO;
		GdDict wk = G.Dn(n.def.get("wall", GdDict.Empty));
		GdArray ends = G.A(wk.get("field", GdArray.Empty));
		if (ends.size() < 2) {
			return false;
		}
		// The band is the field ends widened by half a cell each side; with ends 3 and 7 it runs
		// from 2.5 to 7.5 along the frame axis.
		lo = G.minf(G.F(ends[0]), G.F(ends[1])) - 0.5;
		hi = G.maxf(G.F(ends[0]), G.F(ends[1])) + 0.5;
		if (wk.has("access_lines") && SimWallWalk.tower_access(n)) {
			lo = G.minf(lo, G.F(wk["access_lines"]) - 0.5);
			hi = G.maxf(hi, G.F(wk["access_lines"]) + 0.5);
		}
		fr = w.wallwalk.frame(n)[1];
		return true;
	}

	// Whether `p` stands on `n`: inside its rect and, where it has a band,
	// inside the band.
	public bool hs_on_node(SimBuilding n, Vec2 p) {
		// The rect is grown by 0.01 so a point lying on the rect border still counts as on the
		// node.
		if (!n.rect.grow(0.01).has_point(p)) {
			return false;
		}
		if (!_hs_band(n, out double lo, out double hi, out Vec2 fr)) {
			return true;
		}
		float t = (p - n.pos).dot(fr);
		return t >= lo && t <= hi;
	}

	// Middle of a node's band, or its position when it has none.
	public Vec2 _hs_walk_mid(SimBuilding n) {
		return _hs_band(n, out double lo, out double hi, out Vec2 fr) ? n.pos + fr * ((lo + hi) * 0.5) : n.pos;
	}

	// Where a walker moving through p may stand on `n`: inside the wall rect
	// (inset a little), and clamped into its band the way hs_on_node sees it.
	public Vec2 hs_walk_point(SimBuilding n, Vec2 p) {
		// Insetting by 0.3 keeps the walk target off the rect border.
		Rect2 r = n.rect.grow(-0.3);
		Vec2 o = new Vec2(
			G.clampf(p.x, r.position.x, r.end.x),
			G.clampf(p.y, r.position.y, r.end.y)
		);
		if (_hs_band(n, out double lo, out double hi, out Vec2 fr)) {
			float t = (o - n.pos).dot(fr);
			// The point is slid only along the frame axis, to 0.1 inside the band, then clamped
			// back into the inset rect in case that slide left it.
			o += fr * (G.clampf(t, lo + 0.1, hi - 0.1) - t);
			o = new Vec2(
				G.clampf(o.x, r.position.x, r.end.x),
				G.clampf(o.y, r.position.y, r.end.y)
			);
		}
		return o;
	}

	// The connected run to range over: `cur` and its walkable neighbours. The
	// set is re-read each tick, so a section raised (or lost) under it
	// widens or shortens the same watch.
	public List<SimBuilding> _hs_walk_set(SimUnit u, SimBuilding cur) {
		List<SimBuilding> set = new List<SimBuilding> { cur };
		List<SimBuilding> nbs = w.wallwalk.neighbors(cur);
		for (int i = 0; i < nbs.Count; i++) {
			if (hs_walkable(u, nbs[i])) {
				set.Add(nbs[i]);
			}
		}
		return set;
	}

	// The node of `set` whose standing lines hold `p` now.
	public SimBuilding _hs_node_at(List<SimBuilding> @set, Vec2 p) {
		for (int i = 0; i < @set.Count; i++) {
			if (hs_on_node(@set[i], p)) {
				return @set[i];
			}
		}
		// Off every line: the first node keeps the unit while `p` is within
		// half a cell of a hop from it to a neighbour.
		Vec2 old = _hs_walk_mid(set[0]);
		for (int i = 1; i < set.Count; i++) {
			Vec2 hop = _hs_walk_mid(set[i]) - old;
			float hl = hop.length_squared();
			// A hop shorter than 0.01 is treated as a point at the first node's middle, which
			// keeps the division away from near-zero lengths.
			double t = hl > 0.0001 ? G.clampf((p - old).dot(hop) / hl, 0.0, 1.0) : 0.0;
			if (p.distance_squared_to(old + hop * t) <= 0.25) {
				return set[0];
			}
		}
		return null;
	}

	public void hs_wall_tick(SimUnit u, SimBuilding cur) {
		GdDict st = (GdDict)steer_st[u.id];
		// A hero on the wall gives up any claimed slot and path each tick, since it is driven
		// directly rather than by wall-walk orders.
		if (u.wall_slot != 0) {
			w.wallwalk.unclaim(u);
		}
		u.wall_path.clear();
		u.wall_exit = false;
		double top = SimWallWalk.height(cur);
		double climb = w.wallwalk.climb_speed * w.dt;
		// An exit in progress takes priority: the hero sinks toward the ground while stepping to
		// the wall edge nearest the exit, and leaves only once altitude reaches zero.
		if (st.has("exit_x")) {
			Vec2 ex = new Vec2(G.F(st["exit_x"]), G.F(st["exit_y"]));
			u.altitude = G.move_toward(u.altitude, 0.0, climb);
			w.wallwalk._step(u, cur.closest_point(ex), u.base_speed * 0.5 * w.dt);
			u.activity = 1;
			if (u.altitude <= 0.0) {
				_hs_step_off(u, cur, st, ex);
			}
			return;
		}
		// Until within 0.3 of the wall height the hero only climbs and drifts onto a standable
		// point; it neither steers nor fires.
		if (u.altitude < top - 0.3) {
			u.altitude = G.move_toward(u.altitude, top, climb);
			w.wallwalk._step(u, hs_walk_point(cur, u.pos), u.base_speed * 0.5 * w.dt);
			u.activity = 1;
			return;
		}
		u.altitude = G.move_toward(u.altitude, top, climb);
		List<SimBuilding> @set = _hs_walk_set(u, cur);
		// Off every node of the run, the hero is pulled back toward a standable point on its
		// current node before steering resumes.
		if (_hs_node_at(@set, u.pos) == null) {
			w.wallwalk._step(u, hs_walk_point(cur, u.pos), u.base_speed * 0.5 * w.dt);
			u.activity = 1;
			return;
		}
		HsStep step = _hs_step(u, st, w.tick);
		bool firing = G.B(st.get("firing", false));
		Vec2 dir = step.dir;
		// While firing, the hero stands still only if the sector recorded at aim time (F * 3 +
		// row) is still the current one; moving to another sector lets steering move it again.
		if (firing && G.I(st.get("hold_pos", -99L)) == G.I(st["F"]) * 3 + G.I(st["row"])) {
			dir = Vec2.ZERO;
		}
		if (dir != Vec2.ZERO) {
			Vec2 v = dir * (u.base_speed * w.wallwalk.walk_mult * step.mult * w.dt);
			Vec2 to = _hs_wall_move(@set, u.pos, v);
			if (to != u.pos) {
				u.pos = to;
				u.facing = DetMath.angle(dir);
				u.activity = 1;
				SimBuilding now = _hs_node_at(@set, to);
				// Crossing onto another node moves the hero's garrison entry there, so later ticks
				// and strikes use the node it stands on.
				if (now != null && now != cur) {
					cur.garrison.erase(u.id);
					now.garrison.append(u.id);
					u.garrison_id = now.id;
					cur = now;
				}
			}
		}
		if (firing) {
			SimEntity stt = w.entities.get(u.target_id, null) as SimEntity;
			// A target that can no longer be struck from here ends the firing state and clears the
			// target.
			if (!_hs_wall_hits(u, cur, stt)) {
				u.target_id = 0;
				st["firing"] = false;
				st.erase("aid");
			} else {
				u.activity = 2;
				if (stt.pos.distance_squared_to(u.pos) > 0.0001) {
					u.facing = DetMath.angle(stt.pos - u.pos);
				}
				if (u.cooldown <= 0.0) {
					w.ai._fire(u, stt);
				}
			}
		}
	}

	// Moves `p` by `d` on the walking lines of `set`: the whole step if it
	// lands on a node, else its larger then its smaller axis part, else its
	// share along a hop from the first node toward a neighbour. When nothing
	// fits the walker stays put.
	public Vec2 _hs_wall_move(List<SimBuilding> @set, Vec2 p, Vec2 d) {
		if (_hs_node_at(@set, p + d) != null) {
			return p + d;
		}
		Vec2 dx = new Vec2(d.x, 0.0);
		Vec2 dy = new Vec2(0.0, d.y);
		// The larger axis is tried first so a diagonal push into a wall slides along its dominant
		// direction.
		Vec2 first = G.absf(d.x) >= G.absf(d.y) ? dx : dy;
		Vec2 other = G.absf(d.x) >= G.absf(d.y) ? dy : dx;
		if (first.length_squared() > 1e-8 && _hs_node_at(@set, p + first) != null) {
			return p + first;
		}
		if (other.length_squared() > 1e-8 && _hs_node_at(@set, p + other) != null) {
			return p + other;
		}
		Vec2 old = _hs_walk_mid(@set[0]);
		for (int i = 1; i < @set.Count; i++) {
			Vec2 hop = _hs_walk_mid(@set[i]) - old;
			if (hop.length_squared() < 0.0001) {
				continue;
			}
			Vec2 h = hop.normalized();
			// Only forward motion along the hop is used; a step pointing away from the neighbour
			// gives no hop move.
			float mv = d.dot(h);
			if (mv > 0.0 && _hs_node_at(@set, p + h * mv) != null) {
				return p + h * mv;
			}
		}
		return p;
	}

	// Whether the rider on `cur` can strike `t`: a live, visible enemy in
	// reach, where an arced attack also counts the wall's edge. Without arcs
	// only a raised siege engine is in reach.
	public bool _hs_wall_hits(SimUnit u, SimBuilding cur, SimEntity t) {
		if (t == null || !t.alive || !w.is_enemy(u.team, t.team) || !w.visible_to_team(u.team, t)) {
			return false;
		}
		if (u.attack.has("arcs")) {
			return t.edge_distance(u.pos) <= G.F(u.attack["range"]) + G.F(G.Dn(cur.def.get("wall", GdDict.Empty)).get("edge", 0.0)) + u.radius;
		}
		// Without arcs only a raised siege unit counts, with the raised gap added to reach.
		return t is SimUnit su && SimSiegeWorks._elevated(su) && su.pos.distance_to(u.pos) - su.radius <= G.F(u.attack.get("range", 1.0)) + u.radius + G.F(w.siege.cfg.get("raised_gap", 1.4));
	}

	// A swing while on the walls: the named target if it can be struck, else
	// the nearest enemy that can, inside the arc around the facing. With none,
	// the plain swing runs.
	public string _hs_wall_strike(SimUnit u, GdDict st, long tg) {
		SimBuilding cur = w.entities.get(u.garrison_id, null) as SimBuilding;
		if (cur == null) {
			return "";
		}
		SimEntity t = tg != 0 ? w.entities.get(tg, null) as SimEntity : null;
		if (!_hs_wall_hits(u, cur, t)) {
			t = null;
			GdDict cfg = hero_steer_cfg();
			double facing = G.F(st["facing"]);
			double arc = G.deg_to_rad(G.F(cfg.get("wall_arc", 60.0)));
			double bd = 1e18;
			double reach = G.F(u.attack.get("range", 1.0)) + u.radius + G.F(w.siege.cfg.get("raised_gap", 1.4)) + G.F(cfg.get("wall_pick_pad", 1.5));
			List<SimUnit> near = _enemy_units(u.owner, u.pos, reach);
			for (int i = 0; i < near.Count; i++) {
				Vec2 d = near[i].pos - u.pos;
				if (!_hs_wall_hits(u, cur, near[i])) {
					continue;
				}
				// A target exactly on top of the hero passes the arc check since it has no
				// direction.
				if (d.length_squared() > 0.0001 && G.absf(G.wrapf(DetMath.angle(d) - facing, -Math.PI, Math.PI)) > arc) {
					continue;
				}
				float dd = d.length_squared();
				if (dd < bd) {
					bd = dd;
					t = near[i];
				}
			}
		}
		if (t == null) {
			return _hs_swing(u, st);
		}
		_hs_wall_aim(u, st, t, false);
		return "";
	}

	// A shot while on the walls: the named target, else the enemy nearest
	// `at` within the snap radius. What the wall cannot strike gets a free
	// shot toward it (or toward `at`).
	public string _hs_wall_shoot(SimPlayer p, SimUnit u, GdDict st, long tg, Vec2 at) {
		SimBuilding cur = w.entities.get(u.garrison_id, null) as SimBuilding;
		if (cur == null) {
			return "";
		}
		SimEntity t = tg != 0 ? w.entities.get(tg, null) as SimEntity : null;
		if (t == null) {
			double bd = 1e18;
			List<SimUnit> near = _enemy_units(p.slot, at, G.F(hero_steer_cfg().get("shot_snap", 2.5)));
			for (int i = 0; i < near.Count; i++) {
				float dd = near[i].pos.distance_squared_to(at);
				if (dd < bd) {
					bd = dd;
					t = near[i];
				}
			}
		}
		if (!_hs_wall_hits(u, cur, t)) {
			// A target the wall cannot strike still gets a free shot at its position if alive,
			// otherwise at the given point.
			return _hs_free_shot(p, u, st, t != null && t.alive ? t.pos : at);
		}
		_hs_wall_aim(u, st, t, true);
		return "";
	}

	// Locks the rider onto `t`: faces it, holds the current sector and marks
	// the steering state as firing.
	public void _hs_wall_aim(SimUnit u, GdDict st, SimEntity t, bool hold) {
		u.target_id = t.id;
		u.auto_target = false;
		if (t.pos.distance_squared_to(u.pos) > 0.0001) {
			u.facing = DetMath.angle(t.pos - u.pos);
		}
		st["rot"] = w.tick + G.I(G.F(hero_steer_cfg().get("hold", 0.6)) * w.tick_rate);
		st["firing"] = true;
		st["hold_pos"] = G.I(st["F"]) * 3 + G.I(st["row"]);
		if (hold) {
			st["aid"] = true;
		} else {
			st.erase("aid");
		}
	}

	// On a wall: pick the exit point toward the facing and start stepping off.
	// On the ground: climb the nearest node in reach, or say why not.
	public string _hs_climb_action(SimUnit u, GdDict st) {
		if (u.garrison_id != 0) {
			SimBuilding cur = w.entities.get(u.garrison_id, null) as SimBuilding;
			if (cur == null || st.has("exit_x")) {
				return "";
			}
			Vec2 exit = hs_exit_point(u, cur, G.F(st["facing"]));
			if (exit == Vec2.INF) {
				return "no_node";
			}
			st["exit_x"] = exit.x;
			st["exit_y"] = exit.y;
			u.target_id = 0;
			st["firing"] = false;
			st.erase("aid");
			return "";
		}
		string why = "";
		SimBuilding b = hs_climb_target(u, ref why);
		if (b == null) {
			return why;
		}
		hs_climb(u, b);
		return "";
	}

	// The node to climb from `u`'s feet: within `climb_reach` of the feet,
	// walkable by the team and enterable from where the feet are, nearest
	// first. `why` names the reason when nothing fits.
	public SimBuilding hs_climb_target(SimUnit u, ref string why) {
		why = "";
		if (!w.wallwalk.can_walk(u)) {
			why = "climb_ground_only";
			return null;
		}
		double reach = G.F(hero_steer_cfg().get("climb_reach", 1.6));
		// The cell search radius covers reach plus radius, rounded up, plus one cell; with reach
		// 1.6, radius 0.4 and cell size 1 it scans 3 cells each way.
		long r = G.I(G.ceilf((reach + u.radius) / w.cs)) + 1;
		Vec2i c = w.nav.to_cell(u.pos);
		SimBuilding best = null;
		double bd = 1e18;
		for (long dy = -r; dy <= r; dy++) {
			for (long dx = -r; dx <= r; dx++) {
				Vec2i q = c + new Vec2i(dx, dy);
				if (!w.nav.in_bounds(q)) {
					continue;
				}
				SimBuilding cand = w.entities.get(w.nav.occupant(q), null) as SimBuilding;
				if (cand == null || !SimWallWalk.is_node(cand) || SimEidGates.is_lift(cand)) {
					continue;
				}
				double ed = cand.edge_distance(u.pos) - u.radius;
				if (ed > reach) {
					continue;
				}
				if (!w.wallwalk.may_use(u, cand)) {
					// A node in reach the team may not walk names the refusal,
					// unless a walkable one was already found.
					if (best == null) {
						// A refused node only supplies the reason while nothing usable is found; a
						// later usable node clears it.
						why = "ability_use_denied";
					}
					continue;
				}
				if (!w.wallwalk.can_enter_from(cand, u.pos)) {
					continue;
				}
				// Equal distances fall to the lower id, so every client picks the same node.
				if (ed < bd || (ed == bd && cand.id < best.id)) {
					bd = ed;
					best = cand;
				}
			}
		}
		if (best != null) {
			why = "";
		}
		return best;
	}

	// Puts `u` on `b` at ground level, clears its orders and tells the owner.
	public void hs_climb(SimUnit u, SimBuilding b) {
		w.ai.order_stop(u);
		u.clear_path();
		u.target_id = 0;
		u.auto_target = false;
		u.order = 0;
		u.garrison_target = 0;
		u.garrison_id = b.id;
		b.garrison.Add(u.id);
		u.altitude = 0.0;
		u.wall_exit = false;
		u.wall_path.clear();
		u.hs_mult = 1.0;
		GdDict st = (GdDict)steer_st.get(u.id, GdDict.Empty);
		if (st.has("facing")) {
			st["firing"] = false;
			st.erase("aid");
		}
		// The climb is reported to the owner as an activated ability event with the node id.
		w.emit_slot(u.owner, new GdDict { { "type", "ability" }, { "unit", u.id }, { "ability", b.id }, { "activated", true } });
	}

	// The open cell just outside `cur` toward the facing: a wall row exits at
	// its inner foot, or the nearest open cell beyond it; any other node at
	// the nearest open cell toward where the facing points. No open cell
	// means the wall is closed there. The point returned is the node's edge
	// nearest that cell, kept within half a cell of it.
	public Vec2 hs_exit_point(SimUnit u, SimBuilding cur, double h) {
		long team = w.nav_team(u);
		Rect2 fp = cur.rect.grow(-0.1);
		Vec2 feet = u.pos + DetMath.dir(h) * (w.cs * 4.0);
		Vec2i inside = w.nav.to_cell(new Vec2(G.clampf(feet.x, fp.position.x, fp.end.x), G.clampf(feet.y, fp.position.y, fp.end.y)));
		Vec2i exit;
		if (w.map.is_wall_row(cur.cell.y)) {
			Vec2i inner = w.nav.to_cell(w.wallwalk.inner_foot(cur));
			// A blocked inner foot is replaced by the nearest open cell searched outward, away
			// from the wall's centre, up to four times that offset.
			exit = w.nav.blocked_cell(team, inner) ? w.nav.nearest_open_toward(team, inner, inner + (inner - w.nav.to_cell(cur.pos)) * 4, 3) : inner;
			// An exit that is blocked, beyond the wall or on a wall row means the wall cannot be
			// left there.
			if (w.nav.blocked_cell(team, exit) || w.map.beyond_wall(exit) || w.map.is_wall_row(exit.y)) {
				return Vec2.INF;
			}
		} else {
			Vec2i target = w.nav.to_cell(u.pos + DetMath.dir(h) * (w.cs * 4.0));
			exit = w.nav.nearest_open_toward(team, inside, target, 3);
			if (w.nav.blocked_cell(team, exit)) {
				return Vec2.INF;
			}
		}
		Vec2 edge_at = w.nav.cell_center(exit);
		// The returned point stays within half a cell, less the unit radius and 0.05, of the exit
		// cell centre, and never negative.
		double gap = G.maxf(w.cs * 0.5 - u.radius - 0.05, 0.0);
		Vec2 raw = cur.closest_point(edge_at);
		return new Vec2(G.clampf(raw.x, edge_at.x - gap, edge_at.x + gap), G.clampf(raw.y, edge_at.y - gap, edge_at.y + gap));
	}
}
}
