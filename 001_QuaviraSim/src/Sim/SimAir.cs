/*
 * Manages flying units for the simulation world. The constructor reads tuning values from the
 * world rules, the air config and the winter difficulty data, creates a lair helper, and registers
 * every living unit that has the "air" class and is not already registered. Per-unit work runs
 * through _update_unit, a state machine on flight_phase covering lift, landing, mooring, retreat
 * and circling; in the default phase it hands off to a thinker chosen by class, owner or def keys.
 * update runs periodic world passes and reports profiling time, adding the microseconds
 * update_unit collected in _usec and then clearing them. _fly, _climb and clear_altitude share the
 * movement and obstacle-clearance math, using _tops, the flight tuning fields and the reused _near
 * buffer.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

public partial class SimAir {
	public const long SCHEDULE_SONGS = 40;

	public const long DODGE_HIT = 0;
	public const long DODGE_GRAZE = 1;
	public const long DODGE_FULL = 2;

	const long PHASE_AIR = 0;
	const long PHASE_CIRCLE = 1;
	const long PHASE_BREATH = 2;
	const long PHASE_LIFT = 3;
	const long PHASE_LAND = 4;
	const long PHASE_MOORED = 5;
	const long PHASE_RETREAT = 6;
	const long PHASE_CIRCLE_WAIT = 7;
	const long CHOIR_OWNER = 254;
	const long MARK_SHEPHERD = 1;

	public SimWorld w;
	public GdDict cfg = new GdDict();
	public List<SimUnit> air_units = new List<SimUnit>();
	public SimLair lair = null;
	public double hp_mult = 1.0;
	public long dragon_cap = 4;
	public double pop_scale = 1.0;
	public GdDict memory = new GdDict();
	public long harpoon_every = 4;
	public GdDict _crowd = new GdDict();
	public long _crowd_tick = -100000;
	public long _think_interval = 20;
	public long _scan_interval = 4;
	public double _aggro = 0.85;
	public double _leash = 32.0;
	/// <summary>
	/// Microseconds spent in update_unit since the last update; update adds this into the "air"
	/// profile entry and then resets it.
	/// </summary>
	public long _usec = 0;
	public GdDict _tops = new GdDict();
	public double _look_s = 3.0;
	public double _margin = 3.5;
	public double _climb_mps = 6.0;
	public double _ramp_mps = 4.0;
	public double _side_m = 2.5;
	public double _reach_radii = 3.5;
	public long _retaliate_ticks = 30;
	/// <summary>
	/// Scratch list for building queries, cleared at the start of every clear_altitude call and
	/// reused to avoid allocating.
	/// </summary>
	public GdArray _near = new GdArray();
	public GdDict bells = new GdDict();
	public GdDict _bell_ready = new GdDict();
	public double _bell_r = 26.0;
	public long _bell_ticks = 200;
	public long _bell_cd = 600;
	public List<ChainWind> winds = new List<ChainWind>();
	public long[] dodge_count = new long[] { 0, 0, 0 };

	public SimAir (SimWorld world) {
		w = world;
		cfg = G.Dn(w.rules.get("air", new GdDict()));
		_think_interval = G.maxi(G.I(cfg.get("think_interval", 20L)), 1L);
		_scan_interval = G.maxi(G.I(w.rules.get("scan_interval", 4L)), 1L);
		_aggro = G.F(w.rules.get("aggro_radius", 0.85));
		// The configured leash is doubled, so a rule value of 16 gives 32.
		_leash = G.F(w.rules.get("leash", 16.0)) * 2.0;
		GdDict flight = G.Dn(cfg.get("flight", new GdDict()));
		_tops = G.Dn(flight.get("tops", new GdDict()));
		_look_s = G.F(flight.get("look_s", 3.0));
		_margin = G.F(flight.get("margin", 3.5));
		_climb_mps = G.maxf(G.F(flight.get("climb_mps", 6.0)), 0.1);
		// The ramp rate is kept between 0.1 and the climb rate, so ramp 10 with climb 6 becomes 6.
		_ramp_mps = G.clampf(G.F(flight.get("ramp_mps", 4.0)), 0.1, _climb_mps);
		_side_m = G.F(flight.get("side_m", 2.5));
		_reach_radii = G.F(flight.get("reach_radii", 3.5));
		GdDict winter = w.data.winter;
		GdDict dragon = G.Dn(winter.get("chorus_dragon", new GdDict()));
		// Co-op games look up the difficulty by coop_difficulty, other games by choir_difficulty;
		// a missing key falls back to the "normal" entry.
		GdDict chc = G.Dn(dragon.get(w.is_coop() ? w.coop_difficulty : w.choir_difficulty, dragon.get("normal", new GdDict())));
		hp_mult = G.F(chc.get("hp_mult", 1.0));
		dragon_cap = G.I(chc.get("cap", 4L));
		// In co-op the coop chorus cap overrides the difficulty cap and falls back to it when
		// absent.
		if (w.is_coop()) dragon_cap = G.I(G.Dn(G.Dn(winter.get("coop", GdDict.Empty)).get("chorus", new GdDict())).get("cap", dragon_cap));
		// The population ratio is clamped to 0.25..1 and then floored at 0.5, so the result lies
		// in 0.5..1; pop_limit 100 with max_pop 400 gives 0.25, then 0.5.
		pop_scale = G.maxf(G.clampf(G.F(w.pop_limit) / G.maxf(G.F(w.rules["max_pop"]), 1.0), 0.25, 1.0), 0.5);
		harpoon_every = G.maxi(G.I(G.Dn(w.data.techs.get("falcon_harpoons", GdDict.Empty)).get("every", 4L)), 1L);
		GdDict dodge = G.Dn(cfg.get("dodge", new GdDict()));
		_bell_r = G.F(dodge.get("bell_r", 26.0));
		// Seconds become ticks: 20 s at a tick rate of 20 gives 400 ticks.
		_bell_ticks = G.I(G.F(dodge.get("bell_ticks_s", 20.0)) * w.tick_rate);
		_bell_cd = G.I(G.F(dodge.get("bell_cd_s", 60.0)) * w.tick_rate);
		lair = new SimLair(w);
		for (int i = 0; i < w.units.Count; i++) {
			SimUnit u = w.units[i];
			if (u.alive && u.classes.has("air") && !air_units.has(u))
				register(u);
		}
	}

	/// <summary>
	/// Safe to call again for the same unit: the list add is guarded, but phase and altitude are
	/// reset to cruising flight on every call.
	/// </summary>
	public void register (SimUnit u) {
		u.is_air = true;
		if (!air_units.has(u))
			air_units.append(u);
		u.flight_phase = PHASE_AIR;
		u.altitude = _fl(u, "cruise", 12.0);
		if (u.air.is_empty())
			u.air = new GdDict {{ "watch", new GdDict() }};
		if (is_falcon(u))
			u.goal = falcon_home(u);
	}

	public static double _fl (SimUnit u, string key, double dflt) => G.F(G.Dn(u.def.get("flight", GdDict.Empty)).get(key, dflt));
	public static long wire_phase (SimUnit u) => u.flight_phase == PHASE_CIRCLE_WAIT ? PHASE_AIR : u.flight_phase;
	public static bool is_flying (SimEntity e) => e is SimUnit su && su.airborne();
	/// <summary>
	/// Ground targets can always be hit; falcons need a ranged attack without antiair_splash, and
	/// other fliers need any positive ranged value.
	/// </summary>
	public static bool can_hit (GdDict atk, SimEntity t) {
		if (!is_flying(t)) return true;
		if (is_falcon(t)) return falcon_reach(atk);
		return G.F(atk.get("ranged", 0.0)) > 0.0;
	}
	public static bool is_falcon (SimEntity e) => e is SimUnit fu && fu.classes.has("drone");
	public static bool falcon_reach (GdDict atk) => G.F(atk.get("ranged", 0.0)) > 0.0 && !G.B(atk.get("antiair_splash", false));
	public static bool can_duel (SimUnit u, SimEntity t) => t is SimUnit tu && t.alive && u.is_air && u.airborne() && tu.airborne()
		&& !G.Dn(u.def.get("duel", GdDict.Empty)).is_empty() && !is_falcon(t);
	public static double attack_range (GdDict atk, SimEntity t) {
		if (is_flying(t) && atk.has("range_air"))
			return G.F(atk["range_air"]);
		return G.F(atk.get("range", 0.0));
	}
	/// <summary>
	/// Minimum range applies only to ground targets, so fliers can be hit at point blank.
	/// </summary>
	public static double min_range (GdDict atk, SimEntity t) => is_flying(t) ? 0.0 : G.F(atk.get("min_range", 0.0));

	/// <summary>
	/// Returns the difference from normal armor, not an absolute value, and only while grounded:
	/// armor 2 with landing armor 5 gives +3.
	/// </summary>
	public double armor_shift (SimUnit u, string dtype) {
		if (u.airborne()) return 0.0;
		GdDict lat = G.Dn(G.Dn(u.def.get("flight", GdDict.Empty)).get("armor_landing", new GdDict()));
		if (!lat.has(dtype)) return 0.0;
		return G.F(lat[dtype]) - G.F(G.Dn(u.def.get("armor", GdDict.Empty)).get(dtype, 0.0));
	}

	/// <summary>
	/// Returns an empty dict for an out-of-range owner, a non-dragon unit or a tech the owner
	/// lacks.
	/// </summary>
	public GdDict dragon_upgrade (SimUnit u, string tech, string field) {
		if (u.owner < 0 || u.owner >= w.players.Count || !u.classes.has("dragon")
		|| !w.players[(int)u.owner].techs.has(tech))
			return new GdDict();
		return G.Dn(G.Dn(w.data.techs.get(tech, GdDict.Empty)).get(field, new GdDict()));
	}

	/// <summary>
	/// A choir unit counts as ice if it carries the shepherd mark, if its type is listed in the
	/// "counts" array, or if winter support shields or wards it.
	/// </summary>
	public bool is_choir_ice (SimUnit v, GdDict wh) {
		if (v.owner != CHOIR_OWNER) return false;
		if (v.mark == MARK_SHEPHERD || G.An(wh.get("counts", new GdArray())).has(v.type_key)) return true;
		return w.winter != null && w.winter.support != null
			&& (w.winter.support.shields.has(v.id) || w.winter.support.ward.wards.has(v.id));
	}

	/// <summary>
	/// Distance ties go to the lower id; the visibility check comes last so it runs only for units
	/// that could improve the result.
	/// </summary>
	public SimUnit nearest_airborne_enemy (SimEntity src, double radius) {
		SimUnit best = null;
		double bd = double.PositiveInfinity;
		GdDict atk = src is SimUnit su ? su.attack : src is SimBuilding sb ? sb.attack : new GdDict();
		bool falcon_ok = falcon_reach(atk);
		for (int i = 0; i < air_units.Count; i++) {
			SimUnit o = air_units[i];
			if (!o.alive || !o.airborne() || !w.is_enemy(src.team, o.team)) continue;
			if (!falcon_ok && is_falcon(o)) continue;
			double d = o.edge_distance(src.pos);
			if (d > radius || d > bd || (d == bd && best != null && o.id > best.id)) continue;
			if (!w.visible_to_team(src.team, o)) continue;
			best = o;
			bd = d;
		}
		return best;
	}

	/// <summary>
	/// Mutates the player's unit and building defs in place, so applying the same effect twice
	/// compounds it.
	/// </summary>
	public static void apply_tech_effect (SimPlayer p, GdDict eff) {
		string stat = G.S(eff.get("stat", "hp"));
		foreach (string cat in new string[] { "units", "buildings" }) {
			GdDict defs = G.D(p.defs[cat]);
			foreach (object k in defs.keys()) {
				GdDict df = G.D(defs[k]);
				if (!df.has("attack") || !SimPlayer.effect_applies(eff, G.An(df.get("classes", new GdArray()))))
					continue;
				if (stat == "ranged") {
					GdDict a = G.D(df["attack"]);
					double v = G.F(a.get("ranged", 0.0));
					// The minimum is applied before factor and add: ranged 0, min 1, factor 2, add
					// 0.5 gives 2.5.
					if (eff.has("min")) v = G.maxf(v, G.F(eff["min"]));
					v = v * G.F(eff.get("factor", 1.0)) + G.F(eff.get("add", 0.0));
					a["ranged"] = v;
				} else if (stat == "bypass") {
					if (!df.has("bypass")) df["bypass"] = new GdDict();
					string key = G.S(eff.get("from", "hp"));
					// The existing bypass value is floored at 1 before being multiplied.
					G.D(df["bypass"])[key] = G.maxf(G.F(G.D(df["bypass"]).get(key, 1.0)), 1.0)
						* G.F(eff.get("factor", 1.0));
				}
			}
		}
	}

	public void update () {
		long t0 = G.ticks_usec();
		// Beacon fuel runs every 10 ticks and burning every 5; dodge and lair updates run every
		// tick.
		if (w.tick % 10L == 0L) _beacon_fuel();
		if (w.tick % 5L == 0L) _burn();
		dodge_update();
		lair.update();
		w.profile["air"] = _usec + G.ticks_usec() - t0; _usec = 0;
	}

	public void update_unit (SimUnit u) { long t0 = G.ticks_usec(); _update_unit(u); _usec += G.ticks_usec() - t0; }
	public void _update_unit (SimUnit u) {
		switch (u.flight_phase) {
			// phase_t counts down, so e falls from 1 to 0 and altitude drops linearly: with lift_s
			// 1 and cruise 12, half a second in gives altitude 6.
			case PHASE_LIFT: {
				u.activity = soft_act(u);
				u.phase_t -= w.dt;
				double dur = G.F(u.air.get("lift_s", _fl(u, "lift_s", 1.0)));
				double e = G.clampf(u.phase_t / G.maxf(dur, 0.01), 0.0, 1.0);
				u.altitude = G.F(u.air.get("lift_cruise", _fl(u, "cruise", 12.0))) * e;
				if (u.air.has("liftoff")) {
					Vec2 lp = (Vec2)u.air["liftoff_pos"];
					Vec2 lo = u.pos - lp;
					// When the unit sits on the liftoff point, the reversed facing replaces a
					// near-zero offset that could not be normalized.
					if (lo.length_squared() < 0.04) lo = DetMath.dir(u.facing + Math.PI);
					_fly(u, lp + DetMath.rotated(lo.normalized(), 0.8) * 7.0 * e, _speed(u) * (0.25 + 0.45 * e), true);
					// On the final tick the unit snaps onto the liftoff position.
					u.pos = u.pos.lerp(lp, u.phase_t <= w.dt ? 1.0 : (1.0 - e) * 0.25);
				}
				if (u.phase_t <= 0.0) { u.flight_phase = PHASE_LAND; u.phase_t = G.F(u.air.get("lift_land_s", _fl(u, "land_s", 6.0))); u.altitude = 0.0; }
				break;
			}
			case PHASE_LAND:
				if (u.air.has("liftoff")) {
					u.activity = soft_act(u);
					// During a liftoff, landing is held open while ground_at or flight_path exists
					// by keeping at least two ticks left; otherwise it ends at once.
					if (u.air.has("ground_at") || u.air.has("flight_path")) { u.phase_t = G.maxf(u.phase_t, w.dt * 2.0); break; }
					u.phase_t = 0.0;
				}
				u.phase_t -= w.dt;
				if (!u.air.has("liftoff")) _claw(u);
				if (u.air.has("run_id")) {
					SimEntity runner = w.entities.get(G.I(u.air["run_id"]), null) as SimEntity;
					// A missing or dead runner, or a runner whose chain is no longer anchored,
					// ends the landing early.
					if (runner == null || !runner.alive || runner is SimUnit run && !chain_anchored(run)) u.phase_t = 0.0;
				}
				if (u.phase_t <= 0.0) {
					u.flight_phase = PHASE_MOORED;
					u.phase_t = _fl(u, "moored_s", 2.0);
					if (u.air.has("run_id"))
						w.emit_public(new GdDict { {"type", "chain_hit"}, {"chain_id", u.id}, {"target_id", G.I(u.air["run_id"])}, {"x", u.pos.x}, {"y", u.pos.y} });
				}
				break;
			case PHASE_MOORED:
				u.activity = 1L;
				u.phase_t -= w.dt;
				// Altitude rises from 0 back to cruise as the moored timer runs out.
				u.altitude = _fl(u, "cruise", 12.0) * (1.0 - G.clampf(u.phase_t / G.maxf(_fl(u, "moored_s", 2.0), 0.01), 0.0, 1.0));
				if (u.phase_t <= 0.0) {
					// Harpoon immunity is granted only when the mooring did not come from a
					// liftoff sequence.
					if (!u.air.has("liftoff"))
						u.harpoon_immune_until = w.tick + G.I(G.F(u.air.get("liftoff_immunity_s", _fl(u, "immunity_s", 20.0))) * w.tick_rate);
					// Liftoff keys are cleared so the next sequence starts clean.
					foreach (string k in new string[] { "liftoff", "liftoff_pos", "lift_s", "lift_cruise", "lift_land_s", "liftoff_immunity_s", "run_id" })
						u.air.erase(k);
					u.flight_phase = G.B(u.air.get("then_death", false)) ? PHASE_RETREAT : PHASE_AIR;
				}
				break;
			case PHASE_RETREAT:
				_retreat_tick(u);
				break;
			case PHASE_CIRCLE_WAIT:
				_circle_tick(u);
				break;
			// Check order matters: falcons first, then choir swarm hunters, raptors, other choir
			// units, and finally player units.
			default:
				if (is_falcon(u))
					_think_falcon(u);
				else if (u.owner == CHOIR_OWNER && u.def.has("falcon_hunt"))
					_think_swarm(u);
				else if (u.def.has("raptor"))
					w.raptors.think(u);
				else if (u.owner == CHOIR_OWNER)
					_think_choir(u);
				else
					_think_player(u);
				break;
		}
	}

	public double _speed (SimUnit u) {
		double base_val = u.base_speed;
		if (w.tick < u.slow_until)
			base_val *= u.slow_mult;
		return base_val;
	}

	public void _fly (SimUnit u, Vec2 point, double speed, bool turn = true) {
		// Only player dragons are steered away from bells; a deflected target forces a turn and
		// breaks circling or breath back to cruising, with a breath cooldown of at least half of
		// prep_s.
		if (!bells.is_empty() && u.owner < w.players.Count && u.classes.has("dragon")) {
			Vec2 sp = _bell_shy(u, point);
			if (sp != point) {
				point = sp; turn = true;
				if (u.flight_phase == PHASE_CIRCLE || u.flight_phase == PHASE_BREATH) {
					u.flight_phase = PHASE_AIR;
					breath_cd(u, G.maxf(u.cooldown, G.F(u.attack.get("prep_s", 8.0)) * 0.5));
					u.air.erase("breath_prev");
				}
			}
		}
		if (turn) {
			Vec2 to_point = point - u.pos;
			if (to_point.length_squared() > 0.0001) {
				// Turning is capped at turn_dps times dt per tick, such as 4.5 degrees at 90 dps
				// and dt 0.05, and movement follows facing rather than heading straight at the
				// point.
				double diff = G.wrapf(DetMath.angle(to_point) - u.facing, -Math.PI, Math.PI);
				double mx = G.deg_to_rad(_fl(u, "turn_dps", 90.0)) * w.dt;
				u.facing = G.wrapf(u.facing + G.clampf(diff, -mx, mx), -Math.PI, Math.PI);
			}
		}
		u.pos += DetMath.dir(u.facing) * speed * w.dt;
		Vec2 ws = w.map.world_size();
		// Positions are kept one unit inside the map edges.
		u.pos = new Vec2(G.clampf(u.pos.x, 1.0, ws.x - 1.0), G.clampf(u.pos.y, 1.0, ws.y - 1.0));
	}

	public void _climb (SimUnit u, double target) {
		// The target is raised to the clearance height, and altitude moves at most climb_mps times
		// dt per tick in either direction.
		target = G.maxf(target, clear_altitude(u));
		double step = _climb_mps * w.dt;
		u.altitude = u.altitude < target ? G.minf(u.altitude + step, target) : G.maxf(u.altitude - step, target);
	}

	/// <summary>
	/// Looks ahead speed times look_s along facing and returns the highest altitude needed to clear
	/// building tops plus margin. Farther buildings need less height now because the unit can still
	/// ramp up before reaching them: top 10, margin 3.5, reach 3.5, along 9.5 and speed 6 give 13.5
	/// - 6/6*4 = 9.5.
	/// </summary>
	public double clear_altitude (SimUnit u) {
		if (_tops.is_empty()) return 0.0;
		double spd = G.maxf(_speed(u), 0.1);
		double run = spd * _look_s;
		Vec2 f = DetMath.dir(u.facing);
		Vec2 o = u.pos;
		double corridor = u.radius + _side_m;
		double reach = u.radius * _reach_radii;
		_near.Clear();
		w.bhash.query(o + f * (run - reach) * 0.5, (run + reach) * 0.5 + corridor + 4.0, _near);
		double need = 0.0;
		for (int i = 0; i < _near.Count; i++) {
			SimBuilding b = _near[i] as SimBuilding;
			if (!b.alive) continue;
			double top = G.F(_tops.get(b.type_key, 0.0));
			// Buildings with no listed top, or that cannot raise the current need, are skipped.
			if (top <= 0.0 || top + _margin <= need) continue;
			Vec2 c = b.closest_point(o + f * G.clampf((b.pos - o).dot(f), -reach, run));
			double along = (c - o).dot(f);
			if (along < -reach) continue;
			// Buildings are ignored only when they lie outside the corridor both sideways and by
			// edge distance.
			if (G.absf((c - o).cross(f)) > corridor && b.edge_distance(o) > corridor) continue;
			double need2 = top + _margin - G.maxf(along - reach, 0.0) / spd * _ramp_mps;
			need = G.maxf(need, need2);
		}
		return need;
	}

	/// <summary>
	/// Orbits circle_at about 15 m out, aiming 0.5 rad ahead of the current bearing; when the timer
	/// ends the unit returns to cruising and its next think is delayed by circle_idle_s.
	/// </summary>
	public void _circle_tick (SimUnit u) {
		Vec2 c = (Vec2)u.air.get("circle_at", u.pos);
		Vec2 o = u.pos - c;
		// Within 1 m of the centre a fixed direction replaces the unusable offset.
		if (o.length_squared() < 1.0) o = Vec2.RIGHT;
		_fly(u, c + DetMath.rotated(o.normalized(), 0.5) * 15.0, _speed(u), true);
		_climb(u, _fl(u, "cruise", 12.0));
		u.activity = 1L;
		u.phase_t -= w.dt;
		if (u.phase_t <= 0.0) {
			u.flight_phase = PHASE_AIR;
			u.air["think_at"] = w.tick + G.I(_fl(u, "circle_idle_s", 120.0) * w.tick_rate);
		}
	}
}
