/*
 * Runs scripted air attacks for flying units. A breath attack loiters, commits to the mark,
 * cruises to a computed segment, and then deals damage in timed pulses. A fire-line order checks a
 * target line, runs the unit in behind it and then hands off to the same cruise and breath phases.
 * A sweep order runs in the same way, then flies a low pass that damages and shoves enemies in a
 * lane. Progress is kept on the unit in flight_phase, phase_t and keys of u.air, which the order
 * methods, the tick methods and _run_in share. Orders return an empty string when accepted and set
 * an expiry tick that their tick method checks; the drop helpers erase those keys so a lapsed
 * order cannot resume.
 */
using Quavira.Sim.Godot;
using A = Quavira.Sim.Godot.G;
using Det = Quavira.Sim.Godot.DetMath;

namespace Quavira.Sim.Sim
{
	public partial class SimAir
	{
		// ===== AIR ATTACK (dragon fire-breath) =====
		public void _attack_run(SimUnit u, Vec2 aim, bool breathe)
		{
			// With no air_attack entry this is an empty dictionary, and the default branch then
			// only glides toward the aim.
			var a = A.Dn(u.attack.get("air_attack", new GdDict()));
			double s = _speed(u);
			double altf = (double)_fl(u, "move_altitude", 12.0);
			switch (u.flight_phase)
			{
				// phase_t was set to exitX when the run was armed, so this cruise lasts exitX
				// seconds and covers about s × exitX, which is the gap to seg_start. For example,
				// s = 10 and exitX = 1.2 give 12 units in 1.2 s.
				case 1: // cruise to the mark (no fire)
					u.activity = 2L;
					_fly(u, aim, s, false);
					_climb(u, (double)_fl(u, "attack_altitude", altf));
					u.phase_t -= w.dt;
					if (u.phase_t <= 0)
					{
						u.flight_phase = 2;
						u.phase_t = A.F(a.get("burst_time", 2.0));
						// Starting the accumulator at zero makes the first pulse fire on the first
						// tick of phase 2.
						u.air["bullets_left"] = 0.0;
						if (a.has("trail_per_sec"))
							w.catapult.spawn_trail(u, (Vec2)u.air.get("seg_start", u.pos), (Vec2)u.air.get("seg_end", u.pos), a);
					}
					break;
				case 2: // breathing along the segment — barrels of fire, then a pause
					u.activity = 2L;
					_fly(u, aim, s, false);
					_climb(u, (double)_fl(u, "attack_altitude", altf));
					// The period is added back rather than reset, so any overshoot carries over.
					// With dt 0.1, bullet_period 0.5 and burst_time 2.0, pulses land on ticks 1,
					// 6, 11 and 16, about four in all.
					u.air["bullets_left"] = A.F(u.air.get("bullets_left", 0.0)) - w.dt;
					if (A.F(u.air["bullets_left"]) <= 0)
					{
						_breath_damage(u);
						u.air["bullets_left"] = A.F(u.air["bullets_left"]) + A.F(a.get("bullet_period", 0.5));
					}
					u.phase_t -= w.dt;
					if (u.phase_t <= 0)
					{
						// Phase 0 returns the unit to loitering, and the cooldown stops it from
						// re-arming at once.
						u.flight_phase = 0;
						breath_cd(u, A.F(u.attack.get("cooldown", 9.0)));
					}
					break;
				default: // glide to station above the target
					_climb(u, altf);
					u.activity = 1L;
					if (a.is_empty()) { _fly(u, aim, s, true); break; }
					double exitX = A.F(a.get("exit_extra_x", 1.2)), half = A.F(a.get("segment_half_length", 16.0));
					// For example, s = 10, exitX = 1.2 and half = 16 give approach = 12 + 8 = 20.
					double approach = s * exitX + half * 0.5; // arc + segment half: what must stay clear ahead
					var to = aim - u.pos;
					double dist = to.length();
					bool committed = A.B(u.air.get("breath_run", false));
					// Hysteresis: it commits below 0.8 × approach (16 in the example) and releases
					// only at 1.6 × (32), so it does not flicker near one threshold.
					if (committed && dist >= approach * 1.6) committed = false;
					else if (!committed && breathe && dist < approach * 0.8) committed = true;
					u.air["breath_run"] = committed;
					if (committed) _fly(u, aim, s, false);
					else { // loitering; breathes the instant its mark is on the muzzle
						_fly(u, aim, s, true);
						if (!breathe || u.cooldown > 0) break;
						// === engage zone: between 0.8 and 1.25 × approach ===
						double onT = A.absf(A.wrapf(Det.angle(to) - u.facing, -System.Math.PI, System.Math.PI));
						// The run is armed only when the distance is in [16, 25] for the example
						// above and the nose is within 15° of the mark.
						if (dist >= approach * 0.8 && dist <= approach * 1.25 && onT <= A.deg_to_rad(15))
						{
							var aim_dir = Det.dir(u.facing);
							// The segment begins where the unit will be after cruising exitX
							// seconds along its facing. It is segment_half_length long.
							var seg_start = u.pos + aim_dir * (s * exitX);
							u.air["seg_start"] = seg_start;
							u.air["seg_end"] = seg_start + aim_dir * half;
							u.flight_phase = 1;
							u.phase_t = exitX;
						}
					}
					break;
			}
		}
		public void breath_cd(SimUnit u, double secs)
		{
			u.cooldown = secs;
			// The owner bound check guards the slot index, so unowned units still get a cooldown
			// but no message.
			if (u.owner >= 0 && u.owner < w.players.Count)
				w.emit_slot(u.owner, new GdDict { { "type", "air_cd" }, { "id", u.id }, { "ready", w.tick + A.ceili(secs / w.dt) + 1 } });
		}

		// ===== FIRE LINE (bomber: a trail laid down a target line) =====
		public string order_fire_line(SimUnit u, Vec2 a, double ang)
		{
			var an = A.Dn(u.attack.get("air_attack", new GdDict()));
			// Only units with the air_unit class that are airborne and whose attack has
			// trail_per_sec can take a fire line.
			bool bomber = u.classes.has("air_unit") && u.is_air && an.has("trail_per_sec");
			if (!bomber) return "Игрушка не бомбардирует.";
			long ph = u.flight_phase;
			// Phases 3 to 5 reject the order unless u.air has a homecoming key.
			if (!u.air.has("homecoming") && (ph == 3 || ph == 4 || ph == 5)) return "Уже возвращается на аэродром.";
			if (u.cooldown > 0 || ph == 1 || ph == 2) return "Перезаряжается.";
			var ad = A.Dn(cfg.get("fire_line", new GdDict()));
			if (u.pos.distance_to(a) > A.F(ad.get("max_give_range", 80.0))) return "За пределом атаки.";
			var d = Det.dir(ang);
			var b = a + d * A.F(an.get("segment_half_length", 16.0));
			var ws = w.map.world_size();
			// Both endpoints must lie at least one unit inside the map.
			foreach (var e in new[] { a, b }) if (e.x < 1 || e.y < 1 || e.x > ws.x - 1 || e.y > ws.y - 1) return "Линия выходит за карту.";
			// The line is sampled about every 2 units, and the N + 1 samples include both ends. A
			// 16-unit line gives N = 8 and nine samples.
			long N = A.maxi(A.ceili(a.distance_to(b) / 2.0), 1L);
			bool land_found = false;
			for (long i = 0; i < N + 1; i++)
			{
				var c = w.nav.to_cell(a.lerp(b, (double)i / (double)N));
				// A cell counts as land if it is not water or if its ice is frozen.
				if (!w.map.is_water(c) || w.ice.frozen(c)) { land_found = true; break; }
			}
			if (!land_found) return "Линия нигде не пересекает сушу.";
			w.ai.reset_order(u);
			_sweep_drop(u);
			// goal = a is the marker that _fire_line_tick uses to tell whether this order still
			// stands.
			u.order = OrderState.Attack; u.goal = a; u.leash_origin = a; u.air.erase("breath_run");
			u.air["line_start"] = a;
			u.air["line_end"] = b;
			u.air["run_state"] = 0L;
			// The expiry is in ticks: order_timeout seconds × tick_rate.
			u.air["fire_expire"] = w.tick + A.I(A.F(ad.get("order_timeout", 30.0)) * w.tick_rate);
			return "";
		}
		public void _fire_line_drop(SimUnit u)
		{
			u.air.erase("line_start"); u.air.erase("line_end"); u.air.erase("run_state"); u.air.erase("fire_expire");
		}
		public bool _fire_line_tick(SimUnit u) // true while the channel is held
		{
			var a = (Vec2)u.air["line_start"]; var b = (Vec2)u.air["line_end"];
			// The order lapses once the goal or order is changed elsewhere or the expiry tick
			// passes.
			if ((u.order != OrderState.Attack || u.goal != a) || w.tick > A.I(u.air["fire_expire"]))
			{
				// The order is cleared only if it is still this one, so an order given later is
				// not overwritten.
				if (u.order == OrderState.Attack && u.goal == a) { u.order = OrderState.None; u.goal = u.pos; }
				_fire_line_drop(u); return false;
			}
			var an = A.Dn(u.attack.get("air_attack", new GdDict()));
			var ad = A.Dn(cfg.get("fire_line", new GdDict()));
			var aim_dir = (b - a).normalized();
			double exitX = A.F(an.get("exit_extra_x", 1.2));
			// The lead equals s × exitX, so the phase-1 cruise from the run-in start covers
			// exactly that lead and reaches a as breathing begins.
			if (_run_in(u, a, b, _speed(u) * exitX, "run_state", A.F(ad.get("run_in_side_m", 1.5)), A.F(ad.get("run_in_align_deg", 12.0))))
			{
				u.facing = Det.angle(aim_dir);
				u.air["seg_start"] = a; u.air["seg_end"] = b;
				u.air["breath_run"] = false;
				u.flight_phase = 1; u.phase_t = exitX;
				u.goal = b;
				// Erasing the line keys ends this tick method's channel; from here on the flight
				// phases drive the unit.
				_fire_line_drop(u);
			}
			return true;
		}

		// ===== RUN-IN (line up behind a start point, then align with the line) =====
		public bool _run_in(SimUnit u, Vec2 a, Vec2 b, double lead, string key, double side_m, double align_deg)
		{
			var dir = (b - a).normalized();
			double s = _speed(u);
			var start = a - dir * lead;
			// The turn radius is speed over turn rate in rad/s. With s = 10 and 90°/s it is about
			// 6.37, and capture is max(9.55, 5) = 9.55.
			double turnR = s / A.maxf(A.deg_to_rad((double)_fl(u, "turn_rate", 90.0)), 0.01);
			double capture = A.maxf(1.5 * turnR, 5.0);
			var ws = w.map.world_size();
			// The room is measured backward from start along -dir, up to one unit short of the map
			// edge. It stays infinite on an axis the line barely moves along.
			double room = double.PositiveInfinity; // free run behind the start point before the map edge
			if (dir.x > 0.0001) room = A.minf(room, (start.x - 1.0) / dir.x);
			else if (dir.x < -0.0001) room = A.minf(room, (ws.x - 1.0 - start.x) / -dir.x);
			if (dir.y > 0.0001) room = A.minf(room, (start.y - 1.0) / dir.y);
			else if (dir.y < -0.0001) room = A.minf(room, (ws.y - 1.0 - start.y) / -dir.y);
			// The lineup distance is capture + 4 × turnR (about 35 in the example) but is shrunk
			// to fit the room, with a floor of 2.
			double reach = A.minf(capture + 4.0 * turnR, A.maxf(room - 3.0, 2.0));
			double along = (u.pos - start).dot(dir);
			double side = A.absf(dir.cross(u.pos - start));
			long state = A.I(u.air[key]);
			// State 1 starts once the unit is at least reach behind start and within reach
			// sideways. It falls back to 0 if the unit overshoots start by more than 2 plus one
			// tick of travel, or drifts wide.
			if (state == 0 && along <= -reach && side <= reach) state = 1;
			else if (state == 1 && (along > 2.0 + s * w.dt || side > reach)) state = 0;
			u.air[key] = state;
			_climb(u, (double)_fl(u, "move_altitude", 12.0));
			u.activity = 1L;
			if (state == 0)
			{
				// back off behind the start point
				_fly(u, start - dir * A.minf(reach + 2.0 * turnR + 4.0, A.maxf(room - 1.0, 0.0)), s, true);
				return false;
			}
			// The unit aims capture ahead of its own projection on the line, which pulls it onto
			// the line as it advances.
			_fly(u, start + dir * (along + capture), s, true);
			along = (u.pos - start).dot(dir);
			// Success requires being at start within one tick of travel, within side_m of the line
			// and heading within align_deg of it.
			return along >= -s * w.dt
				&& A.absf(dir.cross(u.pos - start)) <= side_m
				&& A.absf(A.wrapf(Det.angle(dir) - u.facing, -System.Math.PI, System.Math.PI)) <= A.deg_to_rad(align_deg);
		}

		// ===== SWEEP (bomber, order-gated) =====
		public GdDict sweep_cfg(SimUnit u)
		{
			// This is the per-type entry under sweep.types keyed by type_key; it is empty when the
			// type has none.
			return A.Dn(A.Dn(A.Dn(cfg.get("sweep", GdDict.Empty)).get("types", GdDict.Empty)).get(u.type_key, new GdDict()));
		}
		public string order_sweep(SimUnit u, Vec2 a, double ang)
		{
			var sc = sweep_cfg(u);
			if (!(u.classes.has("air_unit") && u.is_air) || sc.is_empty()) return "Игрушка не делает заход.";
			long ph = u.flight_phase;
			if (!u.air.has("homecoming") && (ph == 3 || ph == 4 || ph == 5)) return "Самолёт возвращается на базу.";
			// The order is rejected before the sweep_ready tick, during a pass (sweep_phase 2) or
			// during breath phases 1 and 2.
			if (w.tick < A.I(u.air.get("sweep_ready", 0L)) || A.I(u.air.get("sweep_phase", 0L)) == 2 || ph == 1 || ph == 2) return "Заход ещё не готов.";
			var ad = A.Dn(cfg.get("sweep", new GdDict()));
			if (u.pos.distance_to(a) > A.F(ad.get("max_give_range", 80.0))) return "Слишком далеко для захода.";
			var b = a + Det.dir(ang) * A.F(sc.get("segment_half_length", 16.0));
			var ws = w.map.world_size();
			foreach (var e in new[] { a, b }) if (e.x < 1 || e.y < 1 || e.x > ws.x - 1 || e.y > ws.y - 1) return "Заход выходит за карту.";
			w.ai.reset_order(u);
			// Taking a sweep drops any pending fire line; order_fire_line drops a sweep in the
			// same way.
			_fire_line_drop(u);
			u.order = OrderState.Attack; u.goal = a; u.leash_origin = a; u.air.erase("breath_run");
			u.air["sweep_a"] = a;
			u.air["sweep_b"] = b;
			u.air["sweep_phase"] = 0L;
			u.air["sweep_expire"] = w.tick + A.I(A.F(ad.get("order_timeout", 30.0)) * w.tick_rate);
			return "";
		}
		public void _sweep_drop(SimUnit u)
		{
			foreach (var k in new[] { "sweep_a", "sweep_b", "sweep_phase", "sweep_expire", "streak_bombs", "pass_descend" })
				u.air.erase(k);
			u.low_pass = false;
		}
		public bool _sweep_tick(SimUnit u) // false once the run-in is abandoned
		{
			var a = (Vec2)u.air["sweep_a"]; var b = (Vec2)u.air["sweep_b"];
			var ad = A.Dn(cfg.get("sweep", new GdDict()));
			var sc = sweep_cfg(u);
			long ph = A.I(u.air["sweep_phase"]);
			// === RUN-IN (phases 0 and 1) ===
			if (ph < 2)
			{
				// The run-in is abandoned if the type lost its sweep config, the order or goal
				// changed, or the expiry passed.
				if (!(!sc.is_empty() && u.order == OrderState.Attack && u.goal == a) || w.tick > A.I(u.air["sweep_expire"]))
				{
					if (u.order == OrderState.Attack && u.goal == a) { u.order = OrderState.None; u.goal = u.pos; }
					_sweep_drop(u); return false;
				}
				// The floor of 0.1 keeps the divisions by exitX below finite.
				double exitX = A.maxf(A.F(ad.get("start_side_margin", 1.2)), 0.1);
				double lead = _speed(u) * A.F(ad.get("attack_run_speed_mult", 1.35)) * exitX;
				// sweep_phase serves as _run_in's state (0 or 1) until the lineup holds, then
				// becomes 2.
				if (!_run_in(u, a, b, lead, "sweep_phase", A.F(ad.get("run_in_side_m", 2.0)), A.F(ad.get("run_in_align_deg", 14.0)))) return true;
				// HELD: turn to the line, arm the pass
				u.facing = Det.angle((b - a).normalized());
				u.air["sweep_phase"] = 2L;
				u.air["streak_bombs"] = new GdDict();
				// This descent rate reaches pass_alt in exitX seconds, with at least 1 per second.
				// Altitude 12, pass_alt 1.8 and exitX 1.2 give 8.5/s.
				u.air["pass_descend"] = A.maxf((u.altitude - A.F(ad.get("pass_alt", 1.8))) / exitX, 1.0);
				// The pass time is (lead + L) at pass speed lead / exitX, doubled as margin. For
				// lead 16.2, L 16 and speed 13.5 this is about 4.8 s. The end_tick in the public
				// event uses the undoubled time.
				u.air["sweep_expire"] = w.tick + A.ceili((lead + a.distance_to(b)) * 2.0 / A.maxf(lead / exitX, 0.5) / w.dt) + 1;
				w.emit_public(new GdDict { { "type", "sweep_start" }, { "id", u.id }, { "ax", a.x }, { "ay", a.y }, { "bx", b.x }, { "by", b.y }, { "release_run", A.F(sc.get("lane_width", 4.0)) }, { "start_tick", w.tick }, { "end_tick", w.tick + A.ceili((lead + a.distance_to(b)) / A.maxf(lead / exitX, 0.5) / w.dt) } });
				return true;
			}
			// === THE PASS (phase 2) ===
			var d = (b - a).normalized();
			double L = a.distance_to(b);
			// The position before this tick's move, so hits cover the whole stretch flown this
			// tick.
			var entry = u.pos;
			u.activity = 2L;
			_fly(u, u.pos + d * 10.0, _speed(u) * A.F(ad.get("attack_run_speed_mult", 1.35)), false);
			double progForDone = (u.pos - a).dot(d);
			// Altitude is adjusted only before the end of the line. Below the floor the unit
			// climbs at _climb_mps but no higher than the floor.
			if (progForDone < L)
			{
				// descend to the pass altitude, but never below the terrain clearance
				double floorAlt = A.maxf(A.F(ad.get("pass_alt", 1.8)), clear_altitude(u));
				if (u.altitude > floorAlt) u.altitude = A.maxf(u.altitude - A.F(u.air.get("pass_descend", 4.0)) * w.dt, floorAlt);
				else u.altitude = A.minf(u.altitude + _climb_mps * w.dt, floorAlt);
			}
			// Damage applies only on the line itself (0 ≤ progress < L) and at or below
			// pass_dmg_alt.
			u.low_pass = (progForDone >= 0 && progForDone < L) && u.altitude <= A.F(ad.get("pass_dmg_alt", 3.2));
			if (u.low_pass) { u.air["low_pass_record"] = w.tick; _sweep_hits(u, entry, u.pos, sc, ad); }
			// Reaching the end of the line or the expiry closes the pass and starts the
			// shove_duration cooldown.
			if (progForDone >= L || w.tick > A.I(u.air["sweep_expire"]))
			{
				u.air["sweep_ready"] = w.tick + A.I(A.F(sc.get("shove_duration", 30.0)) * w.tick_rate);
				if (u.owner >= 0 && u.owner < w.players.Count)
					w.emit_slot(u.owner, new GdDict { { "type", "sweep_shove" }, { "id", u.id }, { "ready", A.I(u.air["sweep_ready"]) } });
				// send the plane on past the end of the line
				if (u.order == OrderState.Attack && u.goal == a)
				{
					var ws = w.map.world_size();
					// The goal moves 12 units past b and is clamped 2 units inside the map.
					var spot = b + d * 12.0;
					u.goal = new Vec2(A.clampf(spot.x, 2, ws.x - 2), A.clampf(spot.y, 2, ws.y - 2));
					u.leash_origin = u.goal;
				}
				_sweep_drop(u);
			}
			return true;
		}
		public void _sweep_hits(SimUnit u, Vec2 from, Vec2 to, GdDict sc, GdDict gc) // per-tick swept collision along the pass
		{
			double lane = A.F(sc.get("lane_width", 4.0)) * 0.5;
			// The query half-size covers half the segment, the half lane and a 2-unit margin.
			var mid = (from + to) * 0.5; double halfLen = from.distance_to(to) * 0.5 + lane + 2.0;
			var cand = new GdArray();
			foreach (var k in w.team_hash.keys())
			{
				if (!w.is_enemy(u.team, A.I(k))) continue;
				(w.team_hash[k] as SpatialHash).query(mid, halfLen, cand);
			}
			if (cand.is_empty()) return;
			// Sorting by id gives a processing order that does not depend on hash query order.
			cand.sort_custom(new System.Func<object, object, bool>((a1, b1) => ((SimUnit)a1).id < ((SimUnit)b1).id));
			// streak_bombs is reset when the pass is armed, so each unit is hit at most once per
			// pass.
			GdDict knocked = A.D(u.air["streak_bombs"]);
			var dv = Det.dir(u.facing); double segLen = from.distance_to(to);
			var dmg = new GdDict { { "channel", "overflow" }, { "amount", A.F(sc.get("amount", 10.0)) }, { "support_share", 0.0 } };
			var toppleCfg = w.knockback.tier(sc.get("topple", ""));
			var kb = A.Dn(gc.get("knockback", new GdDict()));
			for (int i = 0; i < cand.Count; i++)
			{
				var v = cand[i] as SimUnit;
				// Air, sheltered and garrisoned units are skipped.
				if (v == null || v == u || !v.alive || knocked.has(v.id) || v.is_air || v.shelter_id != 0 || v.garrison_id != 0) continue;
				if (!w.is_enemy(u.team, v.team)) continue;
				if (seg_dist(v.pos, from, to) > lane + v.radius) continue;
				knocked[v.id] = true;
				w.deal_damage(v, dmg, u.bonus, u.owner, u.id);
				if (!v.alive) continue;
				double push = A.F(kb.get(weight_class(v), 1.0));
				// The shove point lies on the flight path, half a lane behind the victim's clamped
				// projection.
				var shoveCenter = from + dv * (A.clampf((v.pos - from).dot(dv), 0, segLen) - lane);
				// If knock returns false and push is positive, the victim is toppled with
				// max(fall_strength × push, down_min).
				if (!w.knockback.knock(v, shoveCenter, push, toppleCfg, u.owner, u.id) && push > 0)
					w.knockback.topple(v, A.maxf(A.F(gc.get("fall_strength", 1.6)) * push, A.F(gc.get("down_min", 0.5))));
			}
		}
		/// <summary>
		/// The light class overrides the def's weight_class, which defaults to standard. The result
		/// keys the knockback table.
		/// </summary>
		public static string weight_class(SimUnit v) { if (v.classes.has("light")) return "light"; return A.S(v.def.get("weight_class", "standard")); }
		/// <summary>
		/// Overflow attacks, the default channel, also get flamer_low_mult. The defaults give 1.25
		/// × 1.4 = 1.75.
		/// </summary>
		public double low_pass_mult(GdDict atk) { var n = A.Dn(cfg.get("sweep", new GdDict())); double m = A.F(n.get("pass_mult", 1.25)); if (A.S(atk.get("channel", "overflow")) == "overflow") m *= A.F(n.get("flamer_low_mult", 1.4)); return m; }
	}
}
