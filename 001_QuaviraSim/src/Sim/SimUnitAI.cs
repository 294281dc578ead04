/*
 * Runs the per-tick behaviour of simulated units and turns player commands into unit orders.
 * update first rebuilds the shared and per-team spatial hashes. It then passes each living unit to
 * one handler: knockback, rope, garrison, air, or the ground order switch keyed by u.order. After
 * that it resolves overlaps between units and derives velocities from how far each unit moved. The
 * public order_* methods call reset_order to release what the unit held before, then set an order
 * code and its target fields. Queued orders are GdDicts that _pop_queue starts once a unit falls
 * back to order 0. Walking goes through follow, _plan and _step_toward, and the scratch arrays are
 * reused by every call that fills them.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim {
public class SimUnitAI {
	/// queue / patrol cap
	public const long MAX_PATROL_POINTS = 16L;
	/// <summary>
	/// Search radius around an attacked unit in _patrol_help.
	/// </summary>
	public const double PATROL_HELP_R = 12d;
	/// <summary>
	/// Side length of one separation grid cell; _sep_w and _sep_h are the world size divided by it,
	/// rounded up.
	/// </summary>
	public const double SEP_CELL = 2d;
	/// <summary>
	/// In order_group_move, a shared corridor path is planned when the group centroid must travel
	/// at least this far.
	/// </summary>
	public const double DIRECT_STEER_RANGE = 24d;
	public const double GATE_WAIT_S = 6d;
	/// <summary>
	/// Extra distance allowed beyond attack reach before _unreachable declares a target out of
	/// reach.
	/// </summary>
	public const double UNREACH_MARGIN = 1.5;
	/// <summary>
	/// Radius within which _call_help recruits same-owner attack-movers.
	/// </summary>
	public const double HELP_RADIUS = 8d;
	/// <summary>
	/// Largest edge gap at which _breach still picks an enemy gate.
	/// </summary>
	public const double BREACH_GATE_R = 12d;
	/// <summary>
	/// Largest edge gap at which _breach still picks an enemy wall; smaller than the gate limit.
	/// </summary>
	public const double BREACH_WALL_R = 6d;
	/// <summary>
	/// Arrival tolerance for builders, for the step back in _update_attack, and the padding of the
	/// ring in _return_jammed.
	/// </summary>
	public const double BUILD_REACH = 0.3;
	/// <summary>
	/// Extra slack a settled repairer gets before it walks again, so it does not switch between
	/// walking and working.
	/// </summary>
	public const double WORK_SLACK = 0.6;
	/// <summary>
	/// Seconds that _give_up_unreachable stops a unit from retrying a target it could not reach.
	/// </summary>
	public const double UNREACH_MEMORY_S = 8d;
	public const double UNREACH_RADIUS = 10d;

	/// <summary>
	/// Width and height of the separation grid in cells; for example a world 101 units wide gives
	/// ceil(101/2) = 51 columns.
	/// </summary>
	public long _sep_w = 0L;
	public long _sep_h = 0L;
	/// <summary>
	/// Ticks between target scans; a unit scans when (tick + id) is divisible by this, which
	/// spreads the scans of different units over different ticks.
	/// </summary>
	public long _scan_interval = 0L;
	/// <summary>
	/// Multiplied by a unit's vision to get its auto-acquire radius.
	/// </summary>
	public double _aggro_ratio = 0.0d;
	/// <summary>
	/// Largest distance from leash_origin at which an auto-targeting unit still chases its target.
	/// </summary>
	public double _leash = 0.0d;
	/// <summary>
	/// Arrival tolerance for move and attack-move orders.
	/// </summary>
	public double _arrive = 0.0d;
	/// <summary>
	/// Edge gap at which gathering, work, building, repair and deposits can act.
	/// </summary>
	public double _interact = 0.0d;
	/// <summary>
	/// Minimum ticks before an attacker replaces a path whose goal has moved.
	/// </summary>
	public long _repath_interval = 0L;
	/// <summary>
	/// Speed multiplier on rubble cells, read from a nested rules dict and 1 when the rule is
	/// absent.
	/// </summary>
	public double _rubble_mult = 0.0d;
	/// <summary>
	/// Edge gap at which a unit can climb onto a wall node it is walking to.
	/// </summary>
	public double _garrison_enter = 0.0d;
	public double _garrison_search = 0.0d;

	/// <summary>
	/// Number of ground units with patrol points, counted in the last update; on_attacked skips the
	/// patrol-help search when it is zero.
	/// </summary>
	public long _patrol_n = 0L;
	/// <summary>
	/// Collects helpers in _patrol_help before any of them is retargeted.
	/// </summary>
	public List<SimUnit> _patrol_tmp_u = new List<SimUnit>();

	/// Units with a larger radius are separated as giants.
	public const double GIANT_R = 1.5;
	/// <summary>
	/// Owning world; every handler reads and writes units, maps and subsystems through it.
	/// </summary>
	public SimWorld w = null;

	/// <summary>
	/// Scratch lists reused by _breach and _siege_target (_tmp), by help calls and
	/// _stand_point/_taken (_help_tmp), and by _on_other_site (_site_tmp); each fill clears the
	/// list first.
	/// </summary>
	public GdArray _tmp = new GdArray();
	public GdArray _help_tmp = new GdArray();
	public GdArray _site_tmp = new GdArray();
	/// <summary>
	/// Separation buffers: _sep_head holds the first unit index of each grid cell, _sep_next links
	/// units that share a cell, and the other lists are per-unit copies indexed like w.units;
	/// _sep_cell of -1 marks a unit left out of the grid pass.
	/// </summary>
	public List<int> _sep_head = new List<int>();
	public List<int> _sep_next = new List<int>();
	public List<int> _sep_cell = new List<int>();
	/// <summary>
	/// Indices of units whose radius exceeds GIANT_R; they are resolved pairwise after the grid
	/// pass.
	/// </summary>
	public List<int> _sep_giants = new List<int>();
	public List<Vec2> _sep_pos = new List<Vec2>();
	public List<float> _sep_rad = new List<float>();
	public List<int> _sep_flag = new List<int>();
	public List<Vec2> _sep_dir = new List<Vec2>();
	public List<byte> _sep_wall = new List<byte>();
	/// <summary>
	/// Unit classes allowed to garrison, defaulting to a one-element list when the rules omit them.
	/// </summary>
	public GdArray _garrison_classes = new GdArray();
	/// <summary>
	/// Copied into each unit's ice_force by reset_order; while set, order_group_move also skips the
	/// ice weight lookup for corridor paths.
	/// </summary>
	public bool force_ice = false;

	/// <summary>
	/// Caches the rule values once per world. Indexed reads such as w.rules[...] expect the key to
	/// exist, while .get(...) reads fall back to the defaults shown.
	/// </summary>
	public SimUnitAI(SimWorld world) {
		w = world;
		_scan_interval = G.I(w.rules[(object)ait.akl.Gq()]);
		_aggro_ratio = G.F(w.rules[(object)ait.akl.GR()]);
		_leash = G.F(w.rules[(object)ait.akl.Gr()]);
		_arrive = G.F(w.rules[(object)ait.akl.KM()]);
		_interact = G.F(w.rules[(object)ait.akl.jB()]);
		_repath_interval = G.I(w.rules[(object)ait.akl.Yf()]);
		_rubble_mult = G.F(((GdDict)w.rules.get((object)ait.akl.YG(), GdDict.Empty)).get((object)ait.akl.HO(), 1d));
		GdDict g = (GdDict)w.rules.get((object)ait.akl.km(), new GdDict());
		_garrison_enter = G.F(g.get((object)ait.akl.Yg(), 1.6));
		_garrison_search = G.F(g.get((object)ait.akl.hd(), 12d));
		_garrison_classes = (GdArray)g.get((object)ait.akl.Bc(), GdArray.Of(new object[]{ait.akl.FG()}));
		_sep_w = G.ceili(w.map.world_size().x / SEP_CELL);
		_sep_h = G.ceili(w.map.world_size().y / SEP_CELL);
	}

	/// <summary>
	/// One simulation tick of ground AI in three timed phases: hash rebuild, per-unit logic, then
	/// separation and velocity. The durations go into w.profile.
	/// </summary>
	public void update() {
		long _t0u = G.ticks_usec();
		// Per-team hashes are cleared here and refilled in the same loop as the global hash.
		foreach (object _k in w.team_hash.keys()) ((SpatialHash)w.team_hash[_k]).clear();
		SpatialHash hh = w.unit_hash;
		hh.clear();
		double bs = hh.bs;
		long bw = hh.bw;
		long bh = hh.bh;
		GdArray bk = hh.buckets;
		GdDict th = w.team_hash;
		// Bucket index is row * bw + column. Coordinates are clamped, so units off the map land in
		// edge buckets; for example bs = 4 and pos (10, 5) with bw = 32 give row 1, column 2,
		// bucket 34.
		for (int _i = 0; _i < w.units.Count; _i++) {
			SimUnit u = w.units[_i];
			// Dead, airborne and sheltered units are left out of both hashes, so hash queries this
			// tick never return them.
			if (!u.alive || u.airborne() || u.shelter_id != 0L) continue;
			long b = G.clampi(G.I(u.pos.y / bs), 0L, bh - 1L) * bw + G.clampi(G.I(u.pos.x / bs), 0L, bw - 1L);
			SpatialHash g = (SpatialHash)th[u.team];
			GdArray a = (GdArray)g.buckets[(int)b];
			// A bucket is added to _used only when it receives its first unit this tick, so each
			// bucket appears there once.
			if (a.Count == 0) g._used.Add((int)b);
			a.Add(u);
			GdArray aa = (GdArray)bk[(int)b];
			if (aa.Count == 0) hh._used.Add((int)b);
			aa.Add(u);
		}
		long _t1u = G.ticks_usec();
		long patrollers = 0L;
		double wsp = G.F(w.season_def().get((object)ait.akl.HO(), 1d));
		long mw = w.map.width;
		int idx = 0;
		// Count is read again on every iteration, so units appended during the loop are processed
		// in the same tick.
		while (idx < w.units.Count) {
			SimUnit u = w.units[idx];
			if (!u.alive) {idx++; continue;}
			// prev_pos is taken before any movement so the velocity pass can include this tick's
			// walking and separation pushes.
			u.prev_pos = u.pos;
			// Cooldown ticks down before the shelter check, so sheltered units still recover.
			u.cooldown = G.maxf(u.cooldown - w.dt, 0.0d);
			if (u.shelter_id != 0L) {idx++; continue;}
			// Handler priority: knockback first, then a busy rope, garrison, air, and only then
			// ground logic; the first match handles the whole tick.
			if (u.kb_until > w.tick) {
				w.knockback.update_unit(u);
			} else if (!u.rope_def.is_empty() && w.rope.busy(u)) {
				w.rope.update_unit(u);
			} else if (u.garrison_id != 0L) {
				_update_garrisoned(u);
			} else if (u.is_air) {
				w.air.update_unit(u);
				// Air units never reach the ground switch, so their queue is popped here.
				if (u.order == 0L && !u.order_queue.is_empty() && u.alive) _pop_queue(u);
			} else {
				// Pounce, wraith and oath handlers return true when they have taken the unit's
				// tick, and the order switch is skipped.
				if (!u.pounce_def.is_empty() && w.pounce.update_unit(u)) {idx++; continue;}
				if (u.wraith && w.wraith.update_unit(u)) {idx++; continue;}
				if (u.oath_ghost && w.oath_host.update_unit(u)) {idx++; continue;}
				Vec2i cp = w.nav.to_cell(u.pos);
				// Row-major cell index into the per-cell map arrays used below.
				long ci = cp.y * mw + cp.x;
				// Owners 254, 253 and 252 have their own think routines; other owners index
				// w.players and get auto-acquire.
				if (u.owner == 254L) {
					// For owner 254, speed_buff is rebuilt from chorus_speed, then optional
					// support and hero multipliers.
					u.speed_buff = w.winter.chorus_speed;
					if (w.winter.support != null && !w.winter.support.aura.is_empty()) u.speed_buff *= w.winter.support.speed_mult(u);
					if (!w.versus.heroes._slow_sources.is_empty()) u.speed_buff *= w.versus.heroes.winter_speed_mult(u);
					if (u.fear_until > w.tick) SimOathHost.flee(w, u);
					else if (u.oath_ward) w.oath_host.ward_think(u);
					else if (u.chain_def.is_empty() || !w.air.update_chain_unit(u)) w.winter.think(u);
					else u.order = 0L;
				} else if (u.owner == 253L) {
					u.speed_buff = 1.0d;
					if (u.deep) w.deep.think(u);
					else w.world_events.think(u);
					if (!u.alive) {idx++; continue;}
				} else if (u.owner == 252L) {
					if (u.deep) w.deep.think(u); else if (u.def.has((object)ait.akl.YH())) u.speed_buff = 1.0d; else w.wall_order.think(u);
				} else {
					SimPlayer p = w.players[(int)u.owner];
					// Player speed is a product of factors; for example a buff of 1.2, season 0.8
					// and frost 0.7 give 0.672.
					u.speed_buff = p.buffs.is_empty() ? 1.0d : p.buff_mult(u.classes, ait.akl.bc(), w.tick);
					u.speed_buff *= wsp;
					if (w.versus.effects.has(u.owner)) u.speed_buff *= w.versus.speed_mult(u);
					if (w.houses != null && w.houses.any(HouseHook.Speed)) u.speed_buff *= w.houses.speed_mult(u);
					if (w.frost.mask[(int)ci] == 1) u.speed_buff *= G.F(w.frost.cfg.get((object)ait.akl.HZ(), 0.7));
					if (w.oath_host.moor_on) u.speed_buff *= w.oath_host.moor_mult(u);
					// Staggered scan: with interval 10, unit id 3 scans on ticks 7, 17, 27 and so
					// on.
					if ((w.tick + u.id) % _scan_interval == 0L) _auto_acquire(u);
					if (!u.chain_def.is_empty()) w.air.update_chain_unit(u);
				}
				// Terrain multipliers from rubble, snow and steep relief apply to every ground
				// owner after the owner-specific speed.
				if (w.rubble[(int)ci] != 0) u.speed_buff *= _rubble_mult;
				if (w.snow.enabled && w.snow.depth[(int)ci] != 0) u.speed_buff *= w.snow.speed_mult(u, w.snow.depth[(int)ci]);
				if (w.relief.enabled && w.relief.steep[(int)ci] != 0) u.speed_buff *= w.relief.speed_mult(u);
				// NavGrid.WATER in nav.occ marks a water cell. When the ice handler takes the unit
				// there, its order is not run this tick.
				if (w.nav.occ[(int)ci] == NavGrid.WATER && w.ice.on_water(u, ci)) {idx++; continue;}
				// Stake and earthwork cells can kill the unit, so aliveness is checked before the
				// order runs.
				if (w.nav.stake_team[(int)ci] >= 0) {
					SimStakes.on_unit(w, u, ci);
					if (!u.alive) {idx++; continue;}
				}
				if (w.nav.earth_kind[(int)ci] != 0) {
					SimEarthworks.on_unit(w, u, ci);
					if (!u.alive) {idx++; continue;}
				}
				if (u.loot_carry) u.speed_buff *= w.logistics.loot_speed_mult();
				if (!w.versus.heroes.carriers.is_empty()) u.speed_buff *= w.versus.heroes.carry_speed_mult(u);
				if (u.shield_wall) u.speed_buff *= w.combat.shield_speed_mult();
				else if (u.rush_until > w.tick && w.combat.rushing(u)) u.speed_buff *= w.combat.rush_mult(u);
				if (u.hs_mult != 1.0d) u.speed_buff *= u.hs_mult;
				if (!u.deploy_def.is_empty()) _deploy_tick(u);
				// An idle unit holding a slot may be sent back to the slot with a move order,
				// which the switch then runs in this tick.
				if (u.sw_hold && u.order == 0L) _hold_slot(u);
				// Order codes: 0 idle, 1 move, 2 attack-move, 3 attack, 4 gather, 5 repair, 6 walk
				// to garrison, 7 work, 8 build, 9 cart, 10 loot, 11 shelter walk, 12 earthwork
				// filling, 13 snow clearing.
				switch (u.order) {
					case 0:
						u.activity = 0L;
						break;
					case 1:
					case 2:
						u.activity = 1L;
						// A move ends when follow reports arrival or give-up, or when the unit
						// stands at the end of a partial path.
						if (follow(u, u.goal, _arrive) || _at_partial_end(u)) {
							// A patrolling attack-mover heads for its next waypoint instead of
							// stopping.
							if (u.order == 2L && patrolling(u)) {
								_patrol_advance(u);
								break;
							}
							// An attack-move that ended on a partial path more than _arrive + 2
							// from its goal tries _breach; with _arrive = 1, that means over 3
							// units short.
							bool _sal = u.order == 2L && u.path_partial && u.pos.distance_to(u.goal) > _arrive + 2.0d;
							u.order = 0L;
							u.group_speed = 0.0d;
							if (u.face_on_arrival) {
								u.facing = u.end_facing;
								u.face_on_arrival = false;
							}
							if (u.sw_hold) u.facing = u.sw_facing;
							// leash_origin becomes the arrival spot, so later auto-targets leash
							// from where the unit stands.
							u.leash_origin = u.pos;
							if (_sal) _breach(u);
						}
						break;
					case 3:
						_update_attack(u);
						break;
					case 4:
						_update_gather(u);
						break;
					case 5:
						_update_repair(u);
						break;
					case 6:
						_update_garrison_walk(u);
						break;
					case 7:
						_update_work(u);
						break;
					case 8:
						_update_build(u);
						break;
					case 9:
						w.logistics.update_cart(u);
						break;
					case 10:
						w.logistics.update_looter(u);
						break;
					case 11:
						w.shelter.update_walk(u);
						break;
					case 12:
						SimEarthworks.update_filler(w, u, _interact);
						break;
					case 13:
						w.snow.update_clearer(u, _interact);
						break;
					default:
						break;
				}
				// After the order has run, an idle unit starts its next queued order in the same
				// tick.
				if (u.order == 0L && !u.order_queue.is_empty() && u.alive) _pop_queue(u);
				if (u.patrol_pts.Count != 0) patrollers++;
			}
			idx++;
		}
		_patrol_n = patrollers;
		long _t2u = G.ticks_usec();
		// The line hooks run around _separate: prepare comes before the pushes and enforce after
		// them.
		w.combat.line.prepare();
		_separate();
		w.combat.line.enforce();
		// Velocity is displacement over dt; moving 0.5 units in a 0.05 s tick gives 10 units per
		// second.
		for (int _u2 = 0; _u2 < w.units.Count; _u2++) {
			SimUnit u = w.units[_u2];
			if (u.alive) u.vel = (u.pos - u.prev_pos) / w.dt;
		}
		long _t3u = G.ticks_usec();
		w.profile[(object)ait.akl.Yh()] = _t1u - _t0u;
		w.profile[(object)ait.akl.YI()] = _t2u - _t1u;
		w.profile[(object)ait.akl.Yi()] = _t3u - _t2u;
	}

	/// <summary>
	/// Releases everything the old order held in other systems (farm and work slots, gate hold,
	/// shelter, wall claim, siege ladder) and clears target and path fields. u.order is not changed
	/// here, so every caller sets it afterwards.
	/// </summary>
	public void reset_order(SimUnit u) {
		w.release_farm(u);
		w.release_work(u);
		if (u.gate_hold != 0L) w.eid_gates.release_hold(u);
		// A sheltered unit is made to exit; one only heading to a shelter just releases its claim.
		if (u.shelter_id != 0L) w.shelter.exit(u, false, 0L);
		else if (u.shelter_target != 0L) w.shelter.release(u);
		u.shelter_bell = false;
		u.shelter_prev = new GdDict();
		// A garrisoned unit starts leaving the wall; otherwise any wall claim it held is dropped.
		if (u.garrison_id != 0L) w.wallwalk.begin_exit(u);
		else w.wallwalk.unclaim(u);
		u.garrison_target = 0L;
		u.target_id = 0L;
		u.auto_target = false;
		u.group_speed = 0.0d;
		u.face_on_arrival = false;
		u.sw_hold = false;
		u.returning = false;
		u.deposit_only = false;
		u.gather_node = 0L;
		u.repair_id = 0L;
		u.build_id = 0L;
		u.build_queue.clear();
		u.loot_id = 0L;
		u.loot_t = 0.0d;
		u.fill_id = 0L;
		// This check reads u.order before the caller overwrites it, so a snow clearer can drop its
		// job.
		if (u.order == 13L) { w.snow.drop(u); }
		if (!u.ladder_def.is_empty() || u.climb_ladder != 0L) w.siege.on_reset(u);
		u.stuck_ticks = 0L;
		u.ice_force = force_ice;
		// Patrol points are cleared on every new order; order_patrol sets them again after this
		// call.
		patrol_clear(u);
		u.clear_path();
	}

	/// <summary>
	/// Move or attack-move (order 2). unreach_until is cleared so earlier unreachable memory no
	/// longer applies, and leash_origin is the goal, so auto-target leash is measured from the
	/// destination.
	/// </summary>
	public void order_move(SimUnit u, Vec2 goal, bool attack_move = false, double group_speed = 0.0) {
		reset_order(u);
		u.unreach_until = 0L;
		u.order = attack_move ? 2L : 1L;
		u.goal = goal;
		u.group_speed = group_speed;
		u.leash_origin = goal;
	}

	/// <summary>
	/// goals is parallel to units by index. For groups of four or more that travel at least
	/// DIRECT_STEER_RANGE, or whose centroid line is not wide-clear, it plans one corridor from the
	/// start centroid to the goal centroid. Units near the start centroid then get paths derived
	/// from that corridor.
	/// </summary>
	public void order_group_move(GdArray units, GdArray goals, bool attack_move, double group_speed, double end_facing = double.NaN) {
		if (units.Count == 0) return;
		Vec2 sum_from = Vec2.ZERO;
		Vec2 sum_goal = Vec2.ZERO;
		long count = units.Count;
		for (long i = 0L; i < count; i++) {
			sum_from += ((SimUnit)units[(int)i]).pos;
			sum_goal += (Vec2)goals[(int)i];
		}
		sum_from /= (double)units.Count;
		sum_goal /= (double)units.Count;
		long team = w.nav_team((SimEntity)units[0]);
		List<Vec2> corridor = new List<Vec2>();
		// Example: five units centred at (10, 10) sent to a centroid at (40, 10) are 30 apart,
		// which is at least 24, so a corridor is planned.
		if (units.Count >= 4 && (sum_from.distance_to(sum_goal) >= DIRECT_STEER_RANGE || !w.nav.wide_line_clear(team, sum_from, sum_goal))) {
			long need = 0L;
			if ((w.ice.enabled || w.snow.enabled) && !force_ice) {
				// The corridor uses the heaviest ice weight in the group, so every member can take
				// it.
				for (int _i = 0; _i < units.Count; _i++) need = G.maxi(need, w.ice.weight_of((SimUnit)units[_i]));
			}
			corridor = w.nav.find_path(team, sum_from, sum_goal, false, need);
			// A partial corridor is discarded, and all units fall back to their own planning in
			// follow.
			if (w.nav.last_partial) corridor = new List<Vec2>();
		}
		count = units.Count;
		for (long i = 0L; i < count; i++) {
			SimUnit u = (SimUnit)units[(int)i];
			order_move(u, (Vec2)goals[(int)i], attack_move, group_speed);
			if (!G.is_nan(end_facing)) {
				u.end_facing = end_facing;
				u.face_on_arrival = true;
			}
			// Only units within 14 of the start centroid, and not alley-blocked, take the shared
			// corridor; if SimFormation returns no path, the unit keeps the plain move order.
			if (corridor.Count >= 2 && u.pos.distance_to(sum_from) < 14.0d && !u.alley_block) {
				List<Vec2> path = SimFormation.unit_path(w.nav, team, corridor, u.pos, (Vec2)goals[(int)i], sum_goal);
				if (path.is_empty()) continue;
				u.path = path;
				u.path_i = 0L;
				u.path_goal = (Vec2)goals[(int)i];
				// Setting path_goal and last_repath_tick stops follow from replanning at once,
				// since path_goal equals the goal.
				u.last_repath_tick = w.tick;
			}
		}
	}

	/// <summary>
	/// A garrisoned unit whose attack has the az key, and which is not exiting, only switches
	/// target and stays on the wall.
	/// </summary>
	public void order_attack(SimUnit u, SimEntity target) {
		if (u.garrison_id != 0L && !u.wall_exit && u.attack.has((object)ait.akl.az())) {
			u.target_id = target.id;
			return;
		}
		reset_order(u);
		u.unreach_until = 0L;
		u.order = 3L;
		u.target_id = target.id;
		// resume_order 0 means that losing this manual target leaves the unit idle rather than
		// resuming an earlier order.
		u.resume_order = 0L;
		u.leash_origin = u.pos;
	}

	/// <summary>
	/// Returns false and leaves the unit's orders untouched when node_reach_target gives an empty
	/// node.
	/// </summary>
	public bool order_gather_node(SimUnit u, GdDict node) {
		node = w.node_reach_target(node, w.nav_team(u), u.pos);
		if (node.is_empty()) return false;
		reset_order(u);
		u.order = 4L;
		u.gather_node = G.I(node[(object)ait.akl.F()]);
		u.gather_res = G.S(node[(object)ait.akl.Et()]);
		// A unit carrying a different resource first returns it; for example a unit with 5 of one
		// resource told to gather another starts with returning = true.
		u.returning = u.carry > 0.0d && u.carry_res != u.gather_res;
		return true;
	}

	public void order_gather_farm(SimUnit u, SimBuilding farm) {
		reset_order(u);
		u.order = 4L;
		u.gather_building = farm.id;
		u.gather_res = G.S(G.D(farm.def[(object)ait.akl.MW()])[(object)ait.akl.Ek()]);
		// Registers the unit in the farm's gatherers list; the farm capacity checks elsewhere
		// count this list.
		farm.gatherers.append(u.id);
		u.returning = u.carry > 0.0d && u.carry_res != u.gather_res;
	}

	/// <summary>
	/// True for the building's own owner, or when both owner values are valid player slots and the
	/// teams are not enemies.
	/// </summary>
	public bool may_build(SimUnit u, SimBuilding b) {
		return b.owner == u.owner || (b.owner >= 0L && b.owner < w.players.Count && u.owner < w.players.Count && !w.is_enemy(u.team, b.team));
	}

	public void order_build(SimUnit u, SimBuilding b, bool queue = false) {
		// Queueing only extends an ongoing build; duplicate ids and the current site are not
		// appended. Without an active build, the call starts a fresh order, and reset_order
		// empties build_queue.
		if (queue && u.order == 8L && u.build_id != 0L) {
			if (u.build_id != b.id && !u.build_queue.has(b.id)) u.build_queue.append(b.id);
			return;
		}
		reset_order(u);
		u.order = 8L;
		u.build_id = b.id;
	}

	public void order_deposit(SimUnit u, SimBuilding b) {
		// While gathering the resource it carries, the unit only redirects its return leg and
		// keeps its gather order.
		if (u.order == 4L && !u.deposit_only && u.gather_res == u.carry_res) {
			u.returning = true;
			u.dropoff_id = b.id;
			u.clear_path();
			return;
		}
		reset_order(u);
		// Otherwise it gets a deposit-only gather order, which the gather handler ends as idle
		// after a successful deposit.
		u.order = 4L;
		u.gather_res = u.carry_res;
		u.gather_building = 0L;
		u.returning = true;
		u.deposit_only = true;
		u.dropoff_id = b.id;
	}

	public void order_repair(SimUnit u, SimBuilding b) {
		reset_order(u);
		u.order = 5L;
		u.repair_id = b.id;
	}

	public void order_stop(SimUnit u) {
		// Garrisoned units only lose their target; only a unit marked wall_exit becomes idle and
		// settles.
		if (u.garrison_id != 0L) {
			u.target_id = 0L;
			if (u.wall_exit) {
				u.order = 0L;
				w.wallwalk.settle(u);
			}
			return;
		}
		reset_order(u);
		u.order = 0L;
		u.leash_origin = u.pos;
	}

	public void order_garrison(SimUnit u, SimBuilding b) {
		// Already on this building and holding a slot there, so there is nothing to do.
		if (u.garrison_id == b.id && u.wall_slot == b.id) return;
		w.wallwalk.order_onto(new List<SimUnit>{u}, b);
	}

	public void order_work(SimUnit u, SimBuilding b) {
		reset_order(u);
		u.order = 7L;
		u.work_building = b.id;
		b.staff.append(u.id);
		u.returning = false;
	}

	/// <summary>
	/// Unpacking keeps an attack order running and only starts the deploy timer; packing always
	/// makes the unit idle and starts the pack timer.
	/// </summary>
	public void order_deploy(SimUnit u, bool unpack) {
		if (u.deploy_def.is_empty()) return;
		if (unpack) {
			if (u.order != 3L) {
				reset_order(u);
				u.order = 0L;
			}
			_ready_to_fire(u);
		} else {
			reset_order(u);
			u.order = 0L;
			_can_move(u);
		}
	}

	/// <summary>
	/// Reports whether the unit has player-given work: any queued entry makes it busy; patrolling,
	/// idle, work, cart and auto-targets with no order to resume count as free; gathering counts
	/// only when deposit-only; other orders count as busy.
	/// </summary>
	public bool queue_busy(SimUnit u) {
		if (!u.order_queue.is_empty()) return true;
		if (patrolling(u)) return false;
		if (u.garrison_id != 0L && (u.wall_exit || !u.wall_path.is_empty())) return true;
		switch (u.order) {
			case 0: return false;
			case 3: return !u.auto_target || u.resume_order != 0L;
			case 4: return u.deposit_only;
			case 7:
			case 9: return false;
			default: return true;
		}
	}

	/// <summary>
	/// The queue cap is MAX_PATROL_POINTS (16); a full queue rejects the entry. order_queue_dirty
	/// marks the unit's queue as changed for readers of that dict.
	/// </summary>
	public bool enqueue(SimUnit u, GdDict e) {
		if (u.order_queue.Count >= MAX_PATROL_POINTS) return false;
		u.order_queue.append(e);
		w.order_queue_dirty[u.id] = true;
		return true;
	}

	public void clear_queue(SimUnit u) {
		if (!u.order_queue.is_empty()) {
			u.order_queue.clear();
			w.order_queue_dirty[u.id] = true;
		}
	}

	/// <summary>
	/// Where the unit will stand after its known orders: the last queued point, else the move goal,
	/// else its position.
	/// </summary>
	public Vec2 planned_pos(SimUnit u) {
		if (!u.order_queue.is_empty()) return (Vec2)u.order_queue.back()[(object)ait.akl.NO()];
		if (u.order == 1L || u.order == 2L) return u.goal;
		return u.pos;
	}

	/// <summary>
	/// Entries whose start fails are dropped, and the next one is tried until one starts or the
	/// queue is empty.
	/// </summary>
	public void _pop_queue(SimUnit u) {
		while (!u.order_queue.is_empty()) {
			GdDict e = u.order_queue.pop_front();
			w.order_queue_dirty[u.id] = true;
			if (_start_queued(u, e)) return;
		}
	}

	/// <summary>
	/// Starts one queue entry by kind and returns false when its target is gone or invalid, so
	/// _pop_queue moves on.
	/// </summary>
	public bool _start_queued(SimUnit u, GdDict e) {
		long kind = G.I(e[(object)ait.akl.Fd()]);
		switch (kind) {
			case 0:
			case 1: {
				order_move(u, (Vec2)e[(object)ait.akl.NO()], kind == 1L, G.F(e.get((object)ait.akl.nQ(), 0d)));
				double facing = G.F(e.get((object)ait.akl.nq(), double.NaN));
				if (!G.is_nan(facing)) {
					u.end_facing = facing;
					u.face_on_arrival = true;
				}
				return true;
			}
			case 10: {
				if (!can_patrol(u)) return false;
				List<Vec2> pts = new List<Vec2>{u.pos, (Vec2)e[(object)ait.akl.NO()]};
				while (!u.order_queue.is_empty() && G.I(u.order_queue[0][(object)ait.akl.Fd()]) == 10L && pts.Count < MAX_PATROL_POINTS) pts.Add((Vec2)u.order_queue.pop_front()[(object)ait.akl.NO()]);
				order_patrol(u, pts, G.B(e.get((object)ait.akl.ms(), false)), G.F(e.get((object)ait.akl.nQ(), 0d)));
				return true;
			}
			case 2: {
				SimEntity t = w.entities.get(G.I(e[(object)ait.akl.F()]), null) as SimEntity;
				if (t == null || !t.alive || !w.is_enemy(u.team, t.team) || !w.visible_to_team(u.team, t)) return false;
				// Ladder units and units that can sap this target take the siege path; ladder
				// units also need a valid ladder target.
				if (!u.ladder_def.is_empty() || SimSiegeWorks.can_sap(w, u, t)) {
					if (u.ladder_def.is_empty() || w.siege.ladder_target(u.team, t)) {
						order_attack(u, t);
						return true;
					}
					return false;
				}
				if (!SimAir.can_hit(u.attack, t) || !SimWorld.can_damage(u.attack, t)) return false;
				order_attack(u, t);
				return true;
			}
			case 3: {
				if (e.has((object)ait.akl.db())) {
					SimBuilding farm = w.entities.get(G.I(e[(object)ait.akl.db()]), null) as SimBuilding;
					if (farm == null || !farm.alive || !farm.built || farm.owner != u.owner || !farm.def.has((object)ait.akl.MW())) return false;
					// Farm and work entries fail when the building already has its gatherer or
					// staff limit, which defaults to 1.
					if (farm.gatherers.Count >= G.I(G.D(farm.def[(object)ait.akl.MW()]).get((object)ait.akl.nV(), 1L))) return false;
					order_gather_farm(u, farm);
					return true;
				}
				GdDict node = (GdDict)w.nodes.get(G.I(e[(object)ait.akl.mt()]), new GdDict());
				// If the stored node is gone, the nearest node of the same resource near the
				// stored point is used instead.
				if (node.is_empty()) node = w.find_nearest_node(G.S(e[(object)ait.akl.Et()]), (Vec2)e[(object)ait.akl.NO()], G.F(w.rules[(object)ait.akl.jh()]), -1L, default(Vec2), 0L);
				if (node.is_empty()) return false;
				return order_gather_node(u, node);
			}
			case 8: {
				SimBuilding wb = w.entities.get(G.I(e[(object)ait.akl.db()]), null) as SimBuilding;
				if (wb == null || !wb.alive || !wb.built || wb.owner != u.owner || !wb.def.has((object)ait.akl.Bn())) return false;
				if (wb.staff.Count >= G.I(G.D(wb.def[(object)ait.akl.Bn()]).get((object)ait.akl.jN(), 1L))) return false;
				order_work(u, wb);
				return true;
			}
			case 4: {
				// The first valid site starts the build order and later valid sites are queued
				// onto it; the result is false when no site was valid.
				bool first = true;
				GdArray ids = G.A(e[(object)ait.akl.mU()]);
				for (int i = 0; i < ids.Count; i++) {
					SimBuilding site = w.entities.get(G.I(ids[i]), null) as SimBuilding;
					if (site == null || !site.alive || site.built || !may_build(u, site)) continue;
					order_build(u, site, !first);
					first = false;
				}
				return !first;
			}
			case 5: {
				SimBuilding rb = w.entities.get(G.I(e[(object)ait.akl.db()]), null) as SimBuilding;
				if (rb == null || !rb.alive || !rb.built || !may_build(u, rb)) return false;
				// Full-health buildings with no sap are skipped.
				if (rb.hp >= rb.max_hp && rb.sap <= 0d) return false;
				order_repair(u, rb);
				return true;
			}
			case 6: {
				SimBuilding node = w.entities.get(G.I(e[(object)ait.akl.db()]), null) as SimBuilding;
				if (!SimWallWalk.is_node(node) || node.owner != u.owner || !w.wallwalk.can_walk(u)) return false;
				return w.wallwalk.order_onto(new List<SimUnit>{u}, node) > 0L;
			}
			case 9: {
				SimBuilding db = w.entities.get(G.I(e[(object)ait.akl.db()]), null) as SimBuilding;
				if (db == null || !db.alive || !db.built || db.owner != u.owner || u.carry <= 0d || u.loot_carry) return false;
				if (!((GdArray)db.def.get((object)ait.akl.NS(), GdArray.Empty)).Has(u.carry_res)) return false;
				order_deposit(u, db);
				return true;
			}
			case 7: {
				long loot = G.I(e[(object)ait.akl.Na()]);
				// Loot fails when the loot entry is gone, the unit has no loot capacity, or it is
				// garrisoned.
				if (!w.logistics.loot.has(loot) || w.logistics.loot_capacity(u) <= 0d || u.garrison_id != 0L) return false;
				w.logistics.order_loot(u, loot);
				return true;
			}
			default:
				return false;
		}
	}

	/// <summary>
	/// Flat list of triples [kind, x, y] with coordinates snapped to 0.1 (12.345 becomes 12.3):
	/// first the current target, then queued entries, then the patrol route.
	/// </summary>
	public GdArray queue_view(SimUnit u) {
		GdArray cur = _current_target(u);
		GdArray @out = GdArray.Of(new object[]{cur[0], G.snappedf(((Vec2)cur[1]).x, 0.1), G.snappedf(((Vec2)cur[1]).y, 0.1)});
		for (int i = 0; i < u.order_queue.Count; i++) {
			GdDict e = u.order_queue[i];
			Vec2 p = (Vec2)e[(object)ait.akl.NO()];
			@out.AppendArray(GdArray.Of(new object[]{G.I(e[(object)ait.akl.Fd()]), G.snappedf(p.x, 0.1), G.snappedf(p.y, 0.1)}));
		}
		if (patrolling(u)) _patrol_view(u, @out);
		return @out;
	}

	/// <summary>
	/// Maps the running order to a queue kind and position, for example order 3 to kind 2 and order
	/// 8 to kind 4. It returns kind -1 at the unit's own position when no target can be found.
	/// </summary>
	public GdArray _current_target(SimUnit u) {
		long id = 0L;
		long kind = -1L;
		switch (u.order) {
			case 1:
				return GdArray.Of(new object[]{0L, u.goal});
			case 2:
				return GdArray.Of(new object[]{patrolling(u) ? 10L : 1L, u.goal});
			case 3:
				id = u.target_id;
				kind = 2L;
				break;
			case 4:
				if (u.deposit_only) {
					id = u.dropoff_id;
					kind = 9L;
				} else {
					if (u.gather_building != 0L) id = u.gather_building;
					else if (w.nodes.has(u.gather_node)) return GdArray.Of(new object[]{3L, G.D(w.nodes[u.gather_node])[(object)ait.akl.bu()]});
					kind = 3L;
				}
				break;
			case 5:
				id = u.repair_id;
				kind = 5L;
				break;
			case 6:
				id = u.wall_slot != 0L ? u.wall_slot : u.garrison_target;
				kind = 6L;
				break;
			case 7:
				id = u.work_building;
				kind = 8L;
				break;
			case 8:
				id = u.build_id;
				kind = 4L;
				break;
			case 10: {
				GdDict loot = (GdDict)w.logistics.loot.get(u.loot_id, new GdDict());
				if (!loot.is_empty()) return GdArray.Of(new object[]{7L, loot[(object)ait.akl.bu()]});
				break;
			}
		}
		SimEntity t = id != 0L ? w.entities.get(id, null) as SimEntity : null;
		if (kind < 0L || t == null) return GdArray.Of(new object[]{-1L, u.pos});
		return GdArray.Of(new object[]{kind, t.pos});
	}

	/// <summary>
	/// Workers and owner 254 can never garrison; otherwise the unit needs at least one of the given
	/// classes.
	/// </summary>
	public static bool can_garrison(SimUnit u, GdArray classes) {
		if (u.is_worker || u.owner == 254L) return false;
		for (int i = 0; i < classes.Count; i++) {
			if (u.classes.Has(classes[i])) return true;
		}
		return false;
	}

	public GdArray garrison_classes() {
		return _garrison_classes;
	}

	/// <summary>
	/// Reacts to damage. Patrol help is tried first, before any of the victim's own filters. The
	/// victim itself fights back only when idle or attack-moving and when none of the exclusions
	/// apply.
	/// </summary>
	public void on_attacked(SimUnit u, long attacker_id) {
		if (u.owner == 253L) { w.world_events.on_attacked(u, attacker_id); return; }
		if (_patrol_n > 0L && u.owner < w.players.Count) {
			if (w.entities.get(attacker_id, null) is SimEntity ne && ne.alive && w.is_enemy(u.team, ne.team)) _patrol_help(u, ne);
		}
		if (u.is_worker) return;
		if (u.owner == 254L) return;
		if (!(u.order == 0L || u.order == 2L)) return;
		if (u.garrison_id != 0L) return;
		if (u.classes.Has(ait.akl.Es())) return;
		if (u.classes.Has(ait.akl.ET())) return;
		if (!u.ladder_def.is_empty()) return;
		if (u.gate_hold != 0L) return;
		if (w.entities.get(attacker_id, null) is not SimEntity a || !a.alive) return;
		if (u.buildings_only && a is not SimBuilding) return;
		if (w.versus != null && u.classes.Has(ait.akl.Er()) && w.versus.heroes.tp_manual(u)) return;
		if (!SimAir.can_hit(u.attack, a)) return;
		if (!w.visible_to_team(u.team, a) || _known_unreachable(u, a)) return;
		// A patroller ignores attackers more than the patrol leash from its route.
		if (patrolling(u) && patrol_off2(u, a.pos) > _patrol_leash() * _patrol_leash()) return;
		// Read before _set_auto_target changes the order to 3; only attack-movers call for help.
		bool _help = u.order == 2L;
		_set_auto_target(u, a);
		if (_help) _call_help(u, a);
	}

	/// <summary>
	/// Recruits same-owner attack-movers within HELP_RADIUS onto the attacker. The squared-distance
	/// test keeps only units inside the circle, and each helper must be able to hit the attacker
	/// and not remember it as unreachable.
	/// </summary>
	public void _call_help(SimUnit u, SimEntity a) {
		_help_tmp.Clear();
		w.unit_hash.query(u.pos, HELP_RADIUS, _help_tmp);
		for (int _i = 0; _i < _help_tmp.Count; _i++) {
			SimUnit o = _help_tmp[_i] as SimUnit;
			if (o == null || (object)o == (object)u || !o.alive || o.owner != u.owner) continue;
			if (o.order != 2L) continue;
			if (o.is_worker || o.garrison_id != 0L) continue;
			if (o.buildings_only || !o.deploy_def.is_empty() || !o.ladder_def.is_empty()) continue;
			if (o.classes.Has(ait.akl.Es()) || o.classes.Has(ait.akl.ET()) || o.classes.Has(ait.akl.sb())) continue;
			if (o.pos.distance_squared_to(u.pos) > HELP_RADIUS * HELP_RADIUS) continue;
			if (!SimAir.can_hit(o.attack, a)) continue;
			if (_known_unreachable(o, a)) continue;
			_set_auto_target(o, a);
		}
	}

	/// <summary>
	/// Unlike _call_help, this accepts any patrolling attack-mover of the victim's team within
	/// PATROL_HELP_R, provided the attacker is visible to it and inside its own patrol leash.
	/// </summary>
	public void _patrol_help(SimUnit victim, SimEntity a) {
		_patrol_tmp_u.Clear();
		_help_tmp.Clear();
		w.unit_hash.query(victim.pos, PATROL_HELP_R, _help_tmp);
		for (int _i = 0; _i < _help_tmp.Count; _i++) {
			SimUnit o = _help_tmp[_i] as SimUnit;
			if (o == null || (object)o == (object)victim || !o.alive || o.team != victim.team) continue;
			if (!patrolling(o) || o.order != 2L) continue;
			if (o.pos.distance_squared_to(victim.pos) > PATROL_HELP_R * PATROL_HELP_R) continue;
			if (o.classes.Has(ait.akl.ET())) continue;
			if (o.classes.Has(ait.akl.sb())) continue;
			if (o.classes.Has(ait.akl.Es())) continue;
			if (!SimAir.can_hit(o.attack, a)) continue;
			if (!SimWorld.can_damage(o.attack, a)) continue;
			if (_known_unreachable(o, a)) continue;
			if (!w.visible_to_team(o.team, a)) continue;
			double leash = _patrol_leash();
			if (patrol_off2(o, a.pos) > leash * leash) continue;
			_patrol_tmp_u.Add(o);
		}
		for (int _i = 0; _i < _patrol_tmp_u.Count; _i++) _set_auto_target(_patrol_tmp_u[_i], a);
		_patrol_tmp_u.Clear();
	}

	public void _patrol_view(SimUnit u, GdArray @out) {
		long npts = u.patrol_pts.Count;
		// Steps in one full cycle: n for a closed loop of three or more points, otherwise 2(n -
		// 1); a ping-pong over 3 points takes 4 steps, for example 1 to 2 to 1 to 0 to 1.
		long n = (npts >= 3 && !u.patrol_pp) ? npts : 2L * (npts - 1L);
		long i = u.patrol_i;
		long dir = u.patrol_dir;
		for (long s = 0L; s < n; s++) {
			i = _patrol_next(u, i, ref dir);
			Vec2 p = u.patrol_pts[(int)i];
			@out.AppendArray(GdArray.Of(new object[]{10L, G.snappedf(p.x, 0.1), G.snappedf(p.y, 0.1)}));
		}
	}

	/// <summary>
	/// After an attack-move stalls, picks the best enemy wall or gate nearby and targets it. Its
	/// score is the gap, with 6 taken off for gates: a gate at gap 10 scores 4 and beats a wall at
	/// gap 5.
	/// </summary>
	public void _breach(SimUnit u) {
		if (u.is_worker || u.attack.is_empty() || G.S(u.attack.get((object)ait.akl.Bh(), ait.akl.BI())) == ait.akl.LC() || !u.ladder_def.is_empty() || u.classes.Has(ait.akl.Es())) return;
		if (u.classes.Has(ait.akl.ET())) return;
		_tmp.Clear();
		w.bhash.query(u.pos, 18d, _tmp);
		SimBuilding bb = null;
		double best = double.PositiveInfinity;
		for (int i = 0; i < _tmp.Count; i++) {
			SimBuilding b = _tmp[i] as SimBuilding;
			if (b == null || !b.alive || !w.is_enemy(u.team, b.team) || b.mounted || b.gate_broken || !(b.is_wall || b.is_gate) || !SimWorld.can_damage(u.attack, b) || _known_unreachable(u, b)) continue;
			double gap = b.edge_distance(u.pos) - u.radius;
			double score = b.is_gate ? gap - 6d : gap;
			if ((b.is_gate ? gap > BREACH_GATE_R : gap > BREACH_WALL_R) || score >= best || !w.visible_to_team(u.team, b)) continue;
			bb = b;
			best = score;
		}
		if (bb == null) return;
		// Order is set to 2 before retargeting, so _set_auto_target stores 2 as resume_order and
		// the unit goes back to attack-moving afterwards.
		u.order = 2L;
		_set_auto_target(u, bb);
	}

	/// <summary>
	/// Moves the unit one tick toward goal. It returns true on arrival within arrive, when
	/// SimFormation reports no progress, or after more than 8 stuck ticks that are not to be
	/// retried; otherwise false.
	/// </summary>
	public bool follow(SimUnit u, Vec2 goal, double arrive = 0.0) {
		if (u.pos.distance_to(goal) <= arrive) return true;
		if (!u.deploy_def.is_empty() && !_can_move(u)) return false;
		SimBuilding gate_build = null;
		if (u.gate_via != 0L) {
			gate_build = _gate_via(u, goal);
			if (gate_build != null && _gate_wait(u, gate_build)) return false;
		}
		if (SimFormation.no_progress(w, u, goal)) return true;
		// Replans only when the stored path goal is more than 1.5 away from this goal (2.25 is 1.5
		// squared) and no request is pending.
		if (!u.path_pending && u.path_goal.distance_squared_to(goal) > 2.25d) _plan(u, goal);
		double step = u.current_speed(w.tick) * w.dt;
		Vec2 next_goal = goal;
		// Once the path runs out while a gate is in use, the unit heads for the gate's inner
		// point.
		if (gate_build != null && u.gate_via != 0L && u.path_i >= u.path.Count) next_goal = w.eid_gates.inner_point(gate_build, 2.0d);
		else if (!u.path_pending && u.path_i < u.path.Count) {
			next_goal = u.path[(int)u.path_i];
			// Intermediate waypoints are passed early: with radius 0.5 the threshold is max(step,
			// 0.75), which keeps units from circling corners; only the last waypoint needs a full
			// step.
			double advance = u.path_i >= u.path.Count - 1 ? step : G.maxf(step, G.minf(u.radius, GIANT_R) * GIANT_R);
			if (u.pos.distance_to(next_goal) <= advance) u.path_i += 1;
		}
		Vec2 from = u.pos;
		_step_toward(u, next_goal, step);
		// Movement below 0.01 counts as stuck; pending path requests do not count.
		if (from.distance_squared_to(u.pos) < 0.0001d && !u.path_pending) {
			u.stuck_ticks += 1;
			if (u.stuck_ticks > 8L) {
				u.stuck_ticks = 0L;
				// After 8 stuck ticks, SimFormation decides whether to clear the path and retry or
				// to report arrival.
				if (SimFormation.keeps_trying(w, u, u.pos.distance_to(goal))) {
					u.clear_path();
					return false;
				}
				return true;
			}
		} else u.stuck_ticks = 0L;
		return false;
	}

	/// <summary>
	/// Keeps using the gate while it exists and the unit has not passed it; otherwise it forgets
	/// the gate and requests a fresh path.
	/// </summary>
	public SimBuilding _gate_via(SimUnit u, Vec2 goal) {
		if (w.entities.get(u.gate_via, null) is SimBuilding g && g.alive && !w.eid_gates.passed(g, u.pos)) return g;
		u.gate_via = 0L;
		if (!u.path_pending) w.request_path(u, goal);
		return null;
	}

	/// <summary>
	/// Holds the unit while the gate is barred and it is within 3 units of the outer point. It
	/// shares stuck_ticks with follow, and after 6 seconds of ticks (120 at 20 ticks per second) it
	/// stops using the gate.
	/// </summary>
	public bool _gate_wait(SimUnit u, SimBuilding g) {
		if (!w.eid_gates.is_barred(g) || u.pos.distance_squared_to(w.eid_gates.outer_point(g, 2.0d)) > 9.0d) return false;
		u.stuck_ticks += 1;
		if (u.stuck_ticks > G.I(6.0d * w.tick_rate)) {
			u.stuck_ticks = 0L;
			u.gate_via = 0L;
			return false;
		}
		return true;
	}

	/// <summary>
	/// Goals under 24 units away (576 is 24 squared) with a wide clear line get a one-point path at
	/// once; others go through w.request_path.
	/// </summary>
	public void _plan(SimUnit u, Vec2 goal) {
		long team = w.nav_team(u);
		if (u.pos.distance_squared_to(goal) < 576.0d && w.nav.wide_line_clear(team, u.pos, goal)) {
			u.path = new List<Vec2>{goal};
			u.path_partial = false;
			u.gate_via = 0L;
			u.path_i = 0L;
			u.path_goal = goal;
			u.last_repath_tick = w.tick;
		} else w.request_path(u, goal);
	}

	/// <summary>
	/// Moves up to step toward target. If the full step is refused, it first tries lining up for an
	/// alley lane, then slides along x only, then y only.
	/// </summary>
	public void _step_toward(SimUnit u, Vec2 target, double step) {
		Vec2 d = target - u.pos;
		double dist = d.length();
		if (dist < 0.0001d) return;
		Vec2 np = dist <= step ? target : u.pos + (d / dist) * step;
		u.facing = DetMath.angle(d);
		long team = w.nav_team(u);
		// A step must pass the nav check, ditches, the lane rule for wide units and ice.
		if (w.nav.can_step(team, u.pos, np) && (!u.ditch_block || !SimEarthworks.ditch_blocks(w, u, np)) && !_wide_in_lane(u, team, np) && w.ice.step_ok(u, np)) u.pos = np;
		else {
			if (_line_up_for_lane(u, team, np, step)) return;
			Vec2 a = new Vec2(np.x, u.pos.y);
			Vec2 b = new Vec2(u.pos.x, np.y);
			if (!_blocked(u, team, a)) u.pos = a;
			else if (!_blocked(u, team, b)) u.pos = b;
		}
	}

	/// <summary>
	/// Also applies alley_step_ok, which the direct-step test does not check.
	/// </summary>
	public bool _blocked(SimUnit u, long team, Vec2 p) { return w.nav.blocked(team, p) || !w.nav.alley_step_ok(team, u.pos, p) || _wide_in_lane(u, team, p) || (u.ditch_block && SimEarthworks.ditch_blocks(w, u, p)) || !w.ice.step_ok(u, p); }

	/// <summary>
	/// When the unit is in or next to an alley lane, moves only along the axes the snap changed;
	/// for example np (5.3, 8) snapping to (5.5, 8) aims at (5.5, pos.y).
	/// </summary>
	public bool _line_up_for_lane(SimUnit u, long team, Vec2 np, double step) {
		if (!(u.alley_block || w.nav.alley_lane_at(team, u.pos)) || !w.nav.alley_lane_at(team, np)) return false;
		Vec2 sn = w.nav.alley_snap(team, np);
		Vec2 aim = new Vec2(sn.x != np.x ? sn.x : u.pos.x, sn.y != np.y ? sn.y : u.pos.y);
		Vec2 s = u.pos.move_toward(aim, step);
		if (s == u.pos || !w.nav.can_step(team, u.pos, s)) return false;
		u.pos = s;
		return true;
	}

	/// <summary>
	/// Alley-blocked units may move within a lane but not enter one from outside.
	/// </summary>
	public bool _wide_in_lane(SimUnit u, long team, Vec2 p) {
		return u.alley_block && w.nav.alley_lane_at(team, p) && !w.nav.alley_lane_at(team, u.pos);
	}

	/// <summary>
	/// Pushes overlapping small ground units apart. Units are inserted at the head of their cell
	/// list in increasing index order, so every list runs in descending index order, and `oi &gt;
	/// _i` visits each pair once. Pushes add up in _sep_pos and are applied only if the nav checks
	/// allow them.
	/// </summary>
	public void _separate() {
		List<SimUnit> units = w.units;
		long n = units.Count;
		long gridw = _sep_w;
		long gridh = _sep_h;
		// The head array is resized only when the grid size changes, but is refilled with -1 on
		// every call.
		if (_sep_head.Count != gridw * gridh) _sep_head.resize(gridw * gridh); _sep_head.fill(-1);
		_sep_next.resize(n);
		_sep_pos.resize(n);
		_sep_rad.resize(n);
		_sep_cell.resize(n);
		_sep_flag.resize(n);
		_sep_dir.resize(n);
		_sep_wall.resize(n);
		bool _sw = !w.combat.line.planted.is_empty();
		_sep_giants.Clear();
		for (int _i = 0; _i < n; _i++) {
			SimUnit u = units[_i];
			// Garrisoned, airborne, sheltered, climbing, landing and held units are left out of
			// separation.
			if (!u.alive || u.garrison_id != 0L || u.is_air || u.shelter_id != 0L || u.climb_t > 0.0d || u.kb_land > w.tick || u.held_until > w.tick) { _sep_cell[_i] = -1; continue; }
			if (u.radius > GIANT_R) { _sep_cell[_i] = -1; _sep_giants.Add(_i); continue; }
			Vec2 p = u.pos;
			_sep_pos[_i] = p;
			_sep_rad[_i] = (float)u.radius;
			_sep_flag[_i] = (int)SimFormation.sep_flags(u);
			_sep_dir[_i] = DetMath.dir(u.facing);
			_sep_wall[_i] = (byte)(u.sw_planted ? 1 : 0);
			long cell = G.clampi(G.I(p.y / SEP_CELL), 0L, gridh - 1L) * gridw + G.clampi(G.I(p.x / SEP_CELL), 0L, gridw - 1L);
			_sep_cell[_i] = (int)cell;
			_sep_next[_i] = _sep_head[(int)cell];
			_sep_head[(int)cell] = _i;
		}
		for (int _i = 0; _i < n; _i++) {
			long cell = _sep_cell[_i];
			if (cell < 0) continue;
			long cx = cell % gridw;
			long cy = cell / gridw;
			long y2 = G.mini(cy + 2L, gridh);
			for (long yy = G.maxi(cy - 1L, 0L); yy < y2; yy++) {
				long x2 = G.mini(cx + 2L, gridw);
				for (long xx = G.maxi(cx - 1L, 0L); xx < x2; xx++) {
					long oi = _sep_head[(int)(yy * gridw + xx)];
					// Stops at the first index not above _i, because the rest of a descending list
					// is lower.
					while (oi > _i) {
						Vec2 away = _sep_pos[(int)oi] - _sep_pos[_i];
						double min_sep = (double)_sep_rad[_i] + (double)_sep_rad[(int)oi];
						double overlap = away.length_squared();
						if (overlap < min_sep * min_sep && SimFormation.sep_collide(_sep_flag[_i], _sep_flag[(int)oi])) {
							double dist = G.sqrt(overlap);
							// Units at the same spot are pushed along an angle from id % 628 times
							// 0.01 radians, so the same pair always moves the same way.
							Vec2 n2 = dist > 0.0001 ? away / dist : DetMath.dir(G.F(units[_i].id % 628L) * 0.01d);
							double amt = min_sep - dist;
							// share is the part of the overlap moved by unit _i; a negative share
							// from the line hook skips the pair.
							double share = SimFormation.sep_share(_sep_flag[_i], _sep_flag[(int)oi]);
							if (_sw && (_sep_wall[_i] | _sep_wall[(int)oi]) != 0) share = w.combat.line.pair_share(units[_i], units[(int)oi], share);
							if (share < 0.0d) { oi = _sep_next[(int)oi]; continue; }
							_sep_pos[_i] -= n2 * (amt * share);
							_sep_pos[(int)oi] += n2 * (amt * (1.0d - share));
							// Two units with flag 4 facing more than 120 degrees apart (dot below
							// -0.5) also step sideways, each along its own left-hand normal, by
							// half the overlap.
							if ((_sep_flag[_i] & _sep_flag[(int)oi] & 4L) != 0L && _sep_dir[_i].dot(_sep_dir[(int)oi]) < -0.5d) {
								Vec2 t1 = new Vec2(-_sep_dir[_i].y, _sep_dir[_i].x);
								Vec2 t2 = new Vec2(-_sep_dir[(int)oi].y, _sep_dir[(int)oi].x);
								_sep_pos[_i] += t1 * (amt * 0.5d);
								_sep_pos[(int)oi] += t2 * (amt * 0.5d);
							}
						}
						oi = _sep_next[(int)oi];
					}
				}
			}
		}
		for (int _i = 0; _i < n; _i++) {
			if (_sep_cell[_i] < 0) continue;
			SimUnit u = units[_i];
			Vec2 np = _sep_pos[_i];
			if (np == u.pos) continue;
			// A unit keeps its old position if the nav check refuses its summed push.
			if (!w.nav.can_step(w.nav_team(u), u.pos, np) || (u.ditch_block && SimEarthworks.ditch_blocks(w, u, np)) || _wide_in_lane(u, w.nav_team(u), np) || !w.ice.step_ok(u, np)) continue;
			u.pos = np;
		}
		if (_sep_giants.Count > 0) _separate_giants();
	}

	/// <summary>
	/// Each giant checks every grid unit within reach cells and every later giant. It uses live
	/// positions after the grid pass; radius 3 gives reach ceil((3 + 1.5 + 1) / 2) = 3 cells.
	/// </summary>
	public void _separate_giants() {
		List<SimUnit> units = w.units;
		for (int _a = 0; _a < _sep_giants.Count; _a++) {
			SimUnit g = units[_sep_giants[_a]];
			long fg = SimFormation.sep_flags(g);
			long reach = G.I(G.ceil((g.radius + GIANT_R + 1.0d) / SEP_CELL));
			long gx = G.clampi(G.I(g.pos.x / SEP_CELL), 0L, _sep_w - 1L);
			long gy = G.clampi(G.I(g.pos.y / SEP_CELL), 0L, _sep_h - 1L);
			for (long yy = G.maxi(gy - reach, 0L); yy <= G.mini(gy + reach, _sep_h - 1L); yy++) {
				for (long xx = G.maxi(gx - reach, 0L); xx <= G.mini(gx + reach, _sep_w - 1L); xx++) {
					for (long oi = _sep_head[(int)(yy * _sep_w + xx)]; oi >= 0L; oi = _sep_next[(int)oi]) _giant_pair(g, fg, units[(int)oi]);
				}
			}
			for (int _b = _a + 1; _b < _sep_giants.Count; _b++) _giant_pair(g, fg, units[_sep_giants[_b]]);
		}
	}

	/// <summary>
	/// Splits the overlap by mass so the heavier body moves less; with giant mass 4, other mass 1
	/// and overlap 1, the other moves 0.8 and the giant 0.2. Masses are floored at 0.1 so the sum
	/// is never zero.
	/// </summary>
	public void _giant_pair(SimUnit g, long fg, SimUnit v) {
		Vec2 away = v.pos - g.pos;
		double min_sep = g.radius + v.radius;
		double overlap = away.length_squared();
		if (overlap >= min_sep * min_sep || !SimFormation.sep_collide(fg, SimFormation.sep_flags(v))) return;
		double dist = G.sqrt(overlap);
		Vec2 n = dist > 0.0001 ? away / dist : DetMath.dir(G.F(v.id % 628L) * 0.01d);
		double amt = min_sep - dist;
		double mm = G.maxf(v.mass, 0.1d);
		double gm = G.maxf(g.mass, 0.1d);
		_sep_shove(v, v.pos + n * (amt * gm / (gm + mm)));
		_sep_shove(g, g.pos - n * (amt * mm / (gm + mm)));
	}

	/// <summary>
	/// Each side of a pair is checked alone, so one may move while the other stays put.
	/// </summary>
	public void _sep_shove(SimUnit u, Vec2 np) {
		long team = w.nav_team(u);
		if (np != u.pos && w.nav.can_step(team, u.pos, np) && (!u.ditch_block || !SimEarthworks.ditch_blocks(w, u, np)) && !_wide_in_lane(u, team, np) && w.ice.step_ok(u, np)) u.pos = np;
	}

	/// <summary>
	/// More than 1 unit from the slot, it reissues a move once per second, staggered by id; within
	/// 1 it faces the slot and creeps at 0.4 of base speed; within 0.05 it stays still.
	/// </summary>
	public void _hold_slot(SimUnit u) {
		double d2 = u.pos.distance_squared_to(u.sw_slot);
		if (d2 > 1.0d) {
			if ((w.tick + u.id) % w.tick_rate == 0L) {
				u.order = 1L;
				u.goal = u.sw_slot;
				u.end_facing = u.sw_facing;
				u.face_on_arrival = true;
				u.clear_path();
			}
			return;
		}
		u.facing = u.sw_facing;
		if (d2 <= 0.0025d) return;
		Vec2 s = u.pos.move_toward(u.sw_slot, 0.4d * u.base_speed * w.dt);
		if (w.nav.can_step(w.nav_team(u), u.pos, s)) u.pos = s;
	}

	/// <summary>
	/// Picks a target for idle or attack-moving units. Attacks with the jF key use catapult
	/// acquisition and siege-type attacks use _siege_target; the rest search by radius.
	/// </summary>
	public void _auto_acquire(SimUnit u) {
		if (u.is_worker || u.classes.Has(ait.akl.Es()) || u.classes.Has(ait.akl.ET()) || u.classes.Has(ait.akl.sb()) || !u.ladder_def.is_empty() || w.tick < u.acquire_after) return;
		if (u.order != 0L && u.order != 2L) return;
		if (u.gate_hold != 0L) return;
		if (w.versus != null && u.classes.Has(ait.akl.Er()) && w.versus.heroes.tp_manual(u)) return;
		if (u.attack.has((object)ait.akl.jF())) {
			SimEntity tgt = w.catapult.acquire(u);
			if (tgt != null) _set_auto_target(u, tgt);
			return;
		}
		if (G.S(u.attack.get((object)ait.akl.YF(), ait.akl.f())) == ait.akl.aE()) {
			SimEntity sb = _siege_target(u);
			if (sb != null) _set_auto_target(u, sb);
			return;
		}
		// Radius is vision times _aggro_ratio, for example 10 * 0.8 = 8; stance 1 or slot-holding
		// narrows it to attack range plus radius.
		double acq_r = u.vision * _aggro_ratio;
		if (u.stance == 1L || u.sw_hold) acq_r = G.F(u.attack[(object)ait.akl.bE()]) + u.radius;
		if (u.garrison_id != 0L) {
			SimEntity hp = _host_prio(u);
			if (hp != null) {
				_set_auto_target(u, hp);
				return;
			}
		}
		SimEntity t = w.find_nearest_enemy(u, acq_r, u.buildings_only, u.buildings_only, u.attack.has((object)ait.akl.az()), false);
		if (t == null) return;
		// A found target is rejected if remembered as unreachable, behind a closed wall, or
		// outside the patrol leash.
		if (_known_unreachable(u, t) || _across_closed_wall(u, t) || (patrolling(u) && !_patrol_accepts(u, t))) return;
		_set_auto_target(u, t);
	}

	/// <summary>
	/// The host building's priority target, accepted only if the unit's attack has the az key and
	/// every range, hit, damage and visibility check passes.
	/// </summary>
	public SimEntity _host_prio(SimUnit u) {
		SimBuilding host = w.entities.get(u.garrison_id, null) as SimBuilding;
		if (host == null || host.prio_id == 0L || !u.attack.has((object)ait.akl.az())) return null;
		SimEntity t = w.bsys.prio_target(host);
		if (t == null || t.edge_distance(u.pos) - u.radius > G.F(u.attack.get((object)ait.akl.bE(), 0d))) return null;
		if (!SimAir.can_hit(u.attack, t)) return null;
		if (!SimWorld.can_damage(u.attack, t)) return null;
		if (u.buildings_only && t is not SimBuilding) return null;
		if (!w.visible_to_team(u.team, t)) return null;
		return t;
	}

	/// <summary>
	/// True when the target lies on the other side of the wall row from the unit, is out of attack
	/// reach, and the nav cell of nav team 254 on the nearer wall row at the target's column is
	/// blocked.
	/// </summary>
	public bool _across_closed_wall(SimUnit u, SimEntity t) {
		if (u.owner >= w.players.Count || w.map.eidwall_row < 0L) return false;
		Vec2i a = w.nav.to_cell(u.pos);
		Vec2i b = w.nav.to_cell(t.pos);
		if (w.map.beyond_wall(a) == w.map.beyond_wall(b)) return false;
		if (t.edge_distance(u.pos) - u.radius <= G.F(u.attack.get((object)ait.akl.bE(), 1d))) return false;
		long wr = w.map.eidwall_row;
		// Uses south_row instead when the target's row is closer to it.
		if (w.map.south_row >= 0L && G.absi(b.y - w.map.south_row) < G.absi(b.y - wr)) wr = w.map.south_row;
		return w.nav.blocked_cell(254L, new Vec2i(b.x, wr));
	}

	/// <summary>
	/// Partial-path arrival within 1.5 units, for player units only.
	/// </summary>
	public bool _at_partial_end(SimUnit u) {
		return u.path_partial && !u.path_pending && u.owner < w.players.Count && u.path_goal.distance_squared_to(u.goal) <= 2.25 && u.pos.distance_squared_to(u.path_end) <= 2.25;
	}

	/// <summary>
	/// Example: reach 5 and a path end 7 from the target's edge, and 7 &gt; 5 + 1.5, so the target
	/// is unreachable. It only applies to a finished partial path whose goal lies within 3 of this
	/// goal.
	/// </summary>
	public bool _unreachable(SimUnit u, SimEntity t, Vec2 goal, double reach) {
		if (u.path_pending || !u.path_partial || u.owner >= w.players.Count || u.path_goal.distance_squared_to(goal) > 9.0d) return false;
		return t.edge_distance(u.path_end) - u.radius > reach + UNREACH_MARGIN;
	}

	/// <summary>
	/// Remembered as unreachable while the memory is active, the target is within 10 of the
	/// remembered spot, and it is still out of attack range.
	/// </summary>
	public bool _known_unreachable(SimUnit u, SimEntity t) {
		return w.tick < u.unreach_until && t.pos.distance_squared_to(u.unreach_pos) < 100.0d && t.edge_distance(u.pos) - u.radius > G.F(u.attack.get((object)ait.akl.bE(), 1d));
	}

	/// <summary>
	/// Records the target spot for UNREACH_MEMORY_S seconds. Auto-targets are dropped; manual
	/// attackers walk to their path end, or go idle if within 1.5 of it.
	/// </summary>
	public void _give_up_unreachable(SimUnit u, SimEntity t) {
		u.unreach_pos = t.pos;
		u.unreach_until = w.tick + G.I(UNREACH_MEMORY_S * w.tick_rate);
		if (u.auto_target) {
			_drop_target(u);
			return;
		}
		Vec2 end = u.path_end;
		u.target_id = 0L;
		u.clear_path();
		u.leash_origin = end;
		if (u.pos.distance_squared_to(end) <= 2.25) {
			u.order = 0L;
			u.activity = 0L;
		}
		else {
			u.order = 1L;
			u.goal = end;
			u.activity = 1L;
		}
	}

	/// <summary>
	/// Nearest visible enemy building whose edge lies between the splash radius and attack range,
	/// skipping earthworks; otherwise the nearest enemy in range that is not inside the splash
	/// radius.
	/// </summary>
	public SimEntity _siege_target(SimUnit u) {
		double rng = G.F(u.attack[(object)ait.akl.bE()]) + u.radius;
		double aoe = G.F(u.attack.get((object)ait.akl.ge(), 0d));
		_tmp.Clear();
		w.bhash.query(u.pos, rng + 6.0d, _tmp);
		SimEntity best = null;
		double bd = double.PositiveInfinity;
		for (int i = 0; i < _tmp.Count; i++) {
			SimBuilding b = _tmp[i] as SimBuilding;
			if (!b.alive || !w.is_enemy(u.team, b.team) || b.earth_kind != 0L) continue;
			double g = b.edge_distance(u.pos);
			if (g > rng || g < aoe || g >= bd || !w.visible_to_team(u.team, b)) continue;
			best = b;
			bd = g;
		}
		if (best != null) return best;
		SimEntity a = w.find_nearest_enemy(u, rng, false, false, true, false);
		if (a != null && a.edge_distance(u.pos) >= aoe && w.visible_to_team(u.team, a)) return a;
		return null;
	}

	/// <summary>
	/// Saves the current order so _drop_target can resume it; leash_origin moves only when the unit
	/// was idle or attack-moving.
	/// </summary>
	public void _set_auto_target(SimUnit u, SimEntity t) {
		u.resume_order = u.order;
		if (u.order == 0L || u.order == 2L) u.leash_origin = u.pos;
		u.order = 3L;
		u.target_id = t.id;
		u.auto_target = true;
		u.clear_path();
	}

	/// <summary>
	/// After an auto-target, the unit resumes attack-moving, or with stance 0 walks back to
	/// leash_origin when more than 2 away; otherwise it goes idle.
	/// </summary>
	public void _drop_target(SimUnit u) {
		bool was_auto = u.auto_target;
		u.target_id = 0L;
		u.auto_target = false;
		u.clear_path();
		if (was_auto && u.resume_order == 2L) u.order = 2L;
		else if (was_auto && u.stance == 0L && u.pos.distance_to(u.leash_origin) > 2d) {
			u.order = 1L;
			u.goal = u.leash_origin;
		} else u.order = 0L;
	}

	/// <summary>
	/// Runs one tick of an attack: drop invalid targets, fire when the gap lies within [min range,
	/// range], step back when too close, otherwise chase.
	/// </summary>
	public void _update_attack(SimUnit u) {
		if (!u.ladder_def.is_empty()) {
			w.siege.update_ladder(u);
			return;
		}
		SimEntity t = w.entities.get(u.target_id, null) as SimEntity;
		if (t == null || !t.alive || !w.visible_to_team(u.team, t)) {
			_drop_target(u);
			return;
		}
		if (!u.sap_def.is_empty() && t is SimBuilding _sb && SimSiegeWorks.can_sap(w, u, t)) {
			w.siege.update_sapper(u, _sb);
			return;
		}
		if ((t is SimUnit && ((SimUnit)t).garrison_id != 0L) || (t is SimBuilding && ((SimBuilding)t).mounted && !u.is_air)) {
			if (!u.attack.has((object)ait.akl.az())) {
				_drop_target(u);
				return;
			}
		}
		if (!SimAir.can_hit(u.attack, t)) { _drop_target(u); return; }
		// Auto-targets are dropped once the unit strays too far: past the patrol leash for
		// patrollers, past _leash from leash_origin for others.
		if (u.auto_target && u.owner != 254L && (patrolling(u) ? _patrol_leash_broken(u) : u.pos.distance_to(u.leash_origin) > _leash)) {
			_drop_target(u);
			return;
		}
		double gap = t.edge_distance(u.pos) - u.radius;
		double near = SimAir.min_range(u.attack, t);
		double rng = SimAir.attack_range(u.attack, t);
		if (w.winter.range_mult != 1.0d && u.owner < w.players.Count && u.attack.has((object)ait.akl.az())) rng *= w.winter.range_mult;
		if (w.relief.enabled && u.attack.has((object)ait.akl.az()) && !u.is_air && !(t is SimUnit && ((SimUnit)t).is_air)) rng *= w.relief.range_mult(u.pos, t.pos);
		if (gap <= rng && gap >= near) {
			u.facing = u.sw_hold ? u.sw_facing : (double)DetMath.angle(t.pos - u.pos);
			if (!u.deploy_def.is_empty() && !_ready_to_fire(u)) {
				u.activity = 0L;
			} else {
				u.activity = 2L;
				if (u.rush_until > w.tick) w.combat.rush_contact(u);
				if (u.cooldown <= 0.0d) _fire(u, t);
			}
			return;
		}
		// Auto-targets give up when too close; manual attackers back off to near - gap + 2, for
		// example near 3 and gap 1 give a point 4 units away.
		if (gap < near) {
			if (u.auto_target) { _drop_target(u); return; }
			Vec2 d = u.pos.distance_squared_to(t.pos) > 0.01d ? (u.pos - t.pos).normalized() : Vec2.DOWN;
			u.activity = 1L;
			follow(u, u.pos + d * (near - gap + 2.0d), BUILD_REACH);
			return;
		}
		if (!u.deploy_def.is_empty() && u.auto_target) { _drop_target(u); return; }
		if ((u.stance == 1L || (u.sw_hold && u.auto_target)) && u.owner != 254L) { _drop_target(u); return; }
		Vec2 goal = t is SimBuilding _gb ? _gb.closest_point(u.pos) : t.pos;
		if (_unreachable(u, t, goal, rng)) { _give_up_unreachable(u, t); return; }
		u.activity = 1L;
		if (!u.rush_def.is_empty()) w.combat.rush_chase(u, t, gap, rng);
		// Keeps the old path goal while the repath interval has not elapsed, so a moving target
		// does not force a new path every tick.
		if (u.path_goal.distance_squared_to(goal) > 2.25 && w.tick - u.last_repath_tick < _repath_interval && !u.path.is_empty()) goal = u.path_goal;
		// Arriving beside a ditch drops the target and blocks auto-acquire for 10 seconds.
		if (follow(u, goal, 0d) && u.ditch_block && SimEarthworks.near_ditch(w, u)) {
			_drop_target(u);
			u.acquire_after = w.tick + 10L * w.tick_rate;
		}
	}

	/// <summary>
	/// Starts the cooldown first, so a muted garrison shot still uses up its cooldown.
	/// </summary>
	public void _fire(SimUnit u, SimEntity t) {
		u.cooldown = G.F(u.attack[(object)ait.akl.gq()]);
		if (u.garrison_id != 0L && w.winter != null && w.winter.mid != null && !w.winter.mid.muted.is_empty() && w.winter.mid.is_muted(u.garrison_id)) return;
		if (u.owner == 254L && w.winter.support != null && !w.winter.support.rage.is_empty()) u.cooldown /= w.winter.support.rate_mult(u);
		GdDict w2 = u.attack;
		bool charging = false;
		bool rushing = false;
		u.vet_fight_tick = w.tick;
		if (w2.has((object)ait.akl.az()) && (u.rank > 0L || u.vet_quick)) w.combat.after_shot(u);
		if (u.owner < w.players.Count) {
			SimPlayer p = w.players[(int)u.owner];
			double boost = 1.0d;
			if (!p.buffs.is_empty()) boost *= p.buff_mult(u.classes, ait.akl.be(), w.tick);
			if (!p.techs.is_empty()) boost *= p.tech_value(u.classes, ait.akl.be(), w.data.techs, ait.akl.f());
			boost *= w.versus.damage_mult(u);
			boost *= w.versus.heroes.target_mult(u, t);
			if (w.versus.heroes.stealth_any) w.versus.heroes.on_attack(u);
			boost *= w.winter.army_damage;
			if (u.rank > 0L || u.wavering || u.shield_wall || u.vet_aura_until > w.tick) boost *= w.combat.attack_mult(u);
			if (!u.charge_def.is_empty() && !w2.has((object)ait.akl.az()) && w.combat.try_charge(u, t)) {
				boost *= w.combat.charge_mult(u);
				charging = true;
			}
			if (u.rush_hit_until >= w.tick && !w2.has((object)ait.akl.az())) {
				double hm = w.combat.rush_hit(u, t);
				boost *= hm;
				rushing = hm != 1.0d;
			}
			// Damage is scaled on a shallow copy, so u.attack itself keeps its base damage.
			if (boost != 1.0d) {
				w2 = w2.duplicate(false);
				w2[(object)ait.akl.be()] = G.F(w2[(object)ait.akl.be()]) * boost;
			}
			if (!u.deploy_def.is_empty()) p.stats[(object)ait.akl.Gi()] = G.vadd(p.stats[(object)ait.akl.Gi()], 1L);
		} else {
			double boost2 = 1.0d;
			bool vet2 = u.rank > 0L || u.vet_aura_until > w.tick;
			if (vet2) boost2 *= w.combat.attack_mult(u);
			if (u.rush_hit_until >= w.tick && !w2.has((object)ait.akl.az())) {
				double hm2 = w.combat.rush_hit(u, t);
				boost2 *= hm2;
				rushing = hm2 != 1.0d;
			}
			// Non-player units with rank or an aura always get a copy, even at boost 1.
			if (vet2 || boost2 != 1.0d) {
				w2 = w2.duplicate(false);
				w2[(object)ait.akl.be()] = G.F(w2[(object)ait.akl.be()]) * boost2;
			}
		}
		// The order of checks decides the shot: catapult, then mortar or burst, then projectile
		// for az attacks, else direct damage with one follow-up effect.
		if (w2.has((object)ait.akl.gD())) w2 = w.air.aa_shot(u, w2);
		if (w2.has((object)ait.akl.jF())) {
			w.catapult.fire(u, t, w2);
		} else if ((w2.has((object)ait.akl.LL()) || w2.has((object)ait.akl.Ll())) && w.winter.support != null) {
			if (w2.has((object)ait.akl.Ll())) w.winter.support.burst(u); else w.winter.support.fire_mortar(u, t, w2);
		} else {
			if (u.def.has((object)ait.akl.aZ()) && w.houses?.of(u.owner) is SimHouseSkarre _hs && _hs.try_jug(u, t)) return;
			if (w2.has((object)ait.akl.az())) {
				if (w.fire_arrows.armed(u)) w2 = w.fire_arrows.shot(w2, t);
				w.spawn_projectile(u, t, w2, u.bonus);
			} else {
				w.deal_damage(t, w2, u.bonus, u.owner, u.id, null);
				if (w2.has((object)ait.akl.lW())) SimLegend.strike(w, u, t, w2);
				else if (u.rank >= w.combat._ability_rank) w.combat.cleave(u, t, w2);
				else if (w2.has((object)ait.akl.HT()) && t is SimUnit) w.knockback.knock((SimUnit)t, u.pos, 1.0d, w.knockback.tier(w2[(object)ait.akl.HT()]), u.owner, u.id);
				if (charging) w.combat.charge_impact(u, t as SimUnit);
				else if (rushing) w.combat.impact(u, t as SimUnit, w.combat.rush);
				if (u.owner == 254L && u.def.has((object)ait.akl.Yb()) && w.winter != null && w.winter.pale != null) w.winter.pale.on_swing(u);
				if (t is SimBuilding && u.def.has((object)ait.akl.La()) && w.winter != null && w.winter.adapt != null) w.winter.adapt.quake(u, (SimBuilding)t);
			}
		}
	}

	/// <summary>
	/// Counts down only in states 1 and 3: state 1 ends in 2 and state 3 ends in 0.
	/// </summary>
	public void _deploy_tick(SimUnit u) {
		if (u.deploy_state != 1L && u.deploy_state != 3L) return;
		u.deploy_t -= w.dt;
		if (u.deploy_t <= 0.0d) { u.deploy_t = 0.0d; u.deploy_state = u.deploy_state == 1L ? 2L : 0L; }
	}

	/// <summary>
	/// True only in state 0. From 2 it starts the full pack timer; from 1 it reverses mid-way, with
	/// time equal to deploy_frac times the pack duration.
	/// </summary>
	public bool _can_move(SimUnit u) {
		switch (u.deploy_state) {
			case 0L: return true;
			case 2L: u.deploy_state = 3L; u.deploy_t = G.F(u.deploy_def.get((object)ait.akl.YJ(), 5.0d)); break;
			case 1L: {
				double f = u.deploy_frac();
				u.deploy_state = 3L;
				u.deploy_t = f * G.F(u.deploy_def.get((object)ait.akl.YJ(), 5.0d));
				break;
			}
		}
		return false;
	}

	public bool deploy_ready(SimUnit u) { return _ready_to_fire(u); }

	/// <summary>
	/// True only in state 2. From 0 it starts the full unpack timer; from 3 it reverses with (1 -
	/// frac) of it, so frac 0.25 and 6 s give 4.5 s.
	/// </summary>
	public bool _ready_to_fire(SimUnit u) {
		switch (u.deploy_state) {
			case 2L: return true;
			case 0L: u.deploy_state = 1L; u.deploy_t = G.F(u.deploy_def.get((object)ait.akl.Yj(), 6.0d)); break;
			case 3L: {
				double f2 = u.deploy_frac();
				u.deploy_state = 1L;
				u.deploy_t = (1.0d - f2) * G.F(u.deploy_def.get((object)ait.akl.Yj(), 6.0d));
				break;
			}
		}
		return false;
	}

	/// <summary>
	/// Walks to the target wall node and climbs when within _garrison_enter. If the node is
	/// unusable it falls back to the claimed slot; if it arrives but cannot enter, it goes idle and
	/// unclaims.
	/// </summary>
	public void _update_garrison_walk(SimUnit u) {
		if (u.climb_ladder != 0L) { w.siege.update_climber(u); return; }
		if (u.climb_wall != 0L) { SimClimb.update_climber(w, u); return; }
		SimBuilding node = w.entities.get(u.garrison_target, null) as SimBuilding;
		if (!SimWallWalk.is_node(node) || !w.wallwalk.may_use(u, node)) {
			SimBuilding slot = w.entities.get(u.wall_slot, null) as SimBuilding;
			u.garrison_target = 0L;
			u.order = 0L;
			if (SimWallWalk.is_node(slot) && w.wallwalk.may_use(u, slot)) w.wallwalk.order_onto(new List<SimUnit>{u}, slot);
			else w.wallwalk.unclaim(u);
			return;
		}
		double ng = node.edge_distance(u.pos) - u.radius;
		if (ng <= _garrison_enter && w.wallwalk.can_enter_from(node, u.pos)) {
			w.wallwalk.climb(u, node);
			return;
		}
		u.activity = 1L;
		Vec2 ap = w.wallwalk.approach_point(u, node);
		if (follow(u, ap, 0d) && (node.edge_distance(u.pos) - u.radius > _garrison_enter || !w.wallwalk.can_enter_from(node, u.pos))) {
			u.garrison_target = 0L;
			u.order = 0L;
			w.wallwalk.unclaim(u);
		}
	}

	public void enter_garrison(SimUnit u, SimBuilding b) { w.wallwalk.place(u, b); }

	public void leave_garrison(SimUnit u) {
		// If the host no longer exists, the garrison link is just cleared.
		if (w.entities.get(u.garrison_id, null) == null) { u.garrison_id = 0L; return; }
		w.wallwalk.begin_exit(u);
	}

	/// <summary>
	/// Per-tick logic for a unit on a wall. Hero steering, climbers and wall walking take priority;
	/// an idle unit starts its queue; the rest shoot from the wall.
	/// </summary>
	public void _update_garrisoned(SimUnit u) {
		SimBuilding host = w.entities.get(u.garrison_id, null) as SimBuilding;
		if (host == null || !host.alive) {
			u.garrison_id = 0L;
			return;
		}
		u.activity = 0L;
		u.speed_buff = 1d;
		if (w.versus != null && !w.versus.heroes.steer_st.is_empty() && w.versus.heroes.hero_steered(u)) {
			w.versus.heroes.hs_wall_tick(u, host);
			return;
		}
		if (!u.climb_def.is_empty()) {
			SimClimb.update_on_wall(w, u, host);
			return;
		}
		bool busy = w.wallwalk.update_unit(u);
		if (!busy && u.garrison_id != 0L && u.order == 0L && !u.order_queue.is_empty()) {
			_pop_queue(u);
			return;
		}
		if (busy || u.garrison_id == 0L) return;
		if (!u.rope_def.is_empty() && w.rope.update_wall(u, w.entities.get(u.garrison_id, null) as SimBuilding)) return;
		if (!u.attack.has((object)ait.akl.az())) {
			w.siege.wall_melee(u);
			return;
		}
		host = w.entities.get(u.garrison_id, null) as SimBuilding;
		if (host.iced_until > w.tick && w.wraith.holds(host)) return;
		// Range is attack range plus the host's garrison bonus plus the unit's radius.
		double range = G.F(u.attack[(object)ait.akl.bE()]) + G.F(((GdDict)host.def.get((object)ait.akl.km(), GdDict.Empty)).get((object)ait.akl.kN(), 0d)) + u.radius;
		SimEntity t = w.entities.get(u.target_id, null) as SimEntity;
		if (t == null || !t.alive || !w.is_enemy(u.team, t.team) || t.edge_distance(u.pos) > range || !w.visible_to_team(u.team, t)) {
			u.target_id = 0L;
			// A new target is searched only on scan ticks and must be a visible unit.
			if ((w.tick + u.id) % _scan_interval != 0L) return;
			if (w.versus != null && u.classes.Has(ait.akl.Er()) && w.versus.heroes.tp_manual(u)) return;
			t = w.find_nearest_enemy(u, range, false, false, true, false);
			if (t == null || t is not SimUnit || !w.visible_to_team(u.team, t)) return;
			u.target_id = t.id;
		}
		u.activity = 2L;
		u.facing = DetMath.angle(t.pos - u.pos);
		if (u.cooldown <= 0d) _fire(u, t);
	}

	/// <summary>
	/// Walks to the work building and stands at it. It gives up when follow stops more than
	/// _interact + 1 away, and sets activity 3 or 8 from the building's work kind.
	/// </summary>
	public void _update_work(SimUnit u) {
		SimBuilding b = w.entities.get(u.work_building, null) as SimBuilding;
		if (b == null || !b.alive || !b.built) {
			w.release_work(u);
			u.order = 0L;
			return;
		}
		if (b.edge_distance(u.pos) - u.radius > _interact) {
			u.activity = 1L;
			if (follow(u, b.closest_point(u.pos), 0d) && b.edge_distance(u.pos) - u.radius > _interact + 1d) {
				w.release_work(u);
				u.order = 0L;
			}
			return;
		}
		u.facing = DetMath.angle(b.pos - u.pos);
		string kind = G.S(((GdDict)b.def.get((object)ait.akl.Bn(), GdDict.Empty)).get((object)ait.akl.YK(), ait.akl.Yk()));
		u.activity = kind == ait.akl.MW() ? 3L : 8L;
	}

	/// <summary>
	/// Runs one tick of building. It walks to a free stand point and counts this unit in
	/// b.builders_seen while in reach; finished or invalid sites pass control to _next_build.
	/// </summary>
	public void _update_build(SimUnit u) {
		SimBuilding b = w.entities.get(u.build_id, null) as SimBuilding;
		if (b == null || !b.alive || b.built || !may_build(u, b)) {
			_next_build(u, b != null && b.alive && b.built && b.owner == u.owner ? b : null);
			return;
		}
		SimBuilding site = work_site(b);
		long team = w.nav_team(u);
		// Every 8 ticks, a unit standing inside a blocked cell is moved to the nearest open cell
		// within 6, and its path is reset.
		if ((w.tick + u.id) % 8L == 0L && w.nav.blocked(team, u.pos) && !u.is_air) {
			Vec2i open = w.nav.nearest_open(team, w.nav.to_cell(u.pos), 6L);
			if (open.x >= 0L) {
				u.pos = w.nav.cell_center(open);
				u.prev_pos = u.pos;
				u.clear_path();
			}
		}
		double gap = site.edge_distance(u.pos) - u.radius;
		// A unit already working stays put while within _interact, and re-checks for other sites
		// only every 8 ticks.
		bool working = u.activity == 8L && gap <= _interact;
		bool on_other = (!working || (w.tick + u.id) % 8L == 0L) && _on_other_site(u, b, u.pos);
		if (on_other || (!working && gap > BUILD_REACH)) {
			u.activity = 1L;
			Vec2 cp = site.closest_point(u.pos);
			Vec2 dest;
			if (!on_other && !_on_other_site(u, b, cp) && !w.nav.blocked(w.nav_team(u), cp + (cp - site.pos).normalized() * (u.radius + 0.15))) dest = cp;
			else dest = _stand_point(u, site, b, false, false);
			bool arrived = follow(u, dest, 0d);
			gap = site.edge_distance(u.pos) - u.radius;
			if ((gap > BUILD_REACH || _on_other_site(u, b, u.pos)) && !arrived) return;
			if (gap > _interact || _on_other_site(u, b, u.pos)) {
				// Gives up the site when a finished partial path leaves it more than _interact + 1
				// away.
				if (gap > _interact + 1d && u.path_partial && !u.path_pending) _next_build(u, null);
				return;
			}
		}
		Vec2 h = site.closest_point(u.pos) - u.pos;
		u.facing = h.length_squared() > 0.0001 ? (double)DetMath.angle(h) : (double)DetMath.angle(b.pos - u.pos);
		u.activity = 8L;
		b.builders_seen++;
	}

	/// <summary>
	/// True when p lies inside another living, unfinished site of the same owner or team, grown by
	/// the unit's radius.
	/// </summary>
	public bool _on_other_site(SimUnit u, SimBuilding b, Vec2 p) {
		_site_tmp.Clear();
		w.bhash.query(p, u.radius + 7d, _site_tmp);
		for (int i = 0; i < _site_tmp.Count; i++) {
			SimBuilding o = _site_tmp[i] as SimBuilding;
			if (o != null && (object)o != (object)b && o.alive && !o.built && (o.owner == u.owner || o.team == u.team) && o.rect.grow(u.radius).has_point(p)) return true;
		}
		return false;
	}

	/// <summary>
	/// Samples points about 0.5 apart around the site's rect, grown first by radius + 0.15 and then
	/// by radius + _interact - 0.1. It returns the nearest free sample of the first ring that has
	/// one, else the closest edge point.
	/// </summary>
	public Vec2 _stand_point(SimUnit u, SimBuilding at, SimBuilding b, bool avoid_units = false, bool reach = false) {
		Vec2 best = at.closest_point(u.pos);
		long team = w.nav_team(u);
		// With reach set, samples must also be nav-connected to the open cell nearest the unit.
		Vec2i from = reach ? w.nav.nearest_open(team, w.nav.to_cell(u.pos), 4L) : Vec2i.ZERO;
		if (avoid_units) {
			_help_tmp.Clear();
			w.unit_hash.query(at.pos, at.rect.size.length() * 0.5 + _interact + 2d, _help_tmp);
		}
		double[] pads = new double[]{0.15, _interact - 0.1};
		for (int pi = 0; pi < pads.Length; pi++) {
			Rect2 r = at.rect.grow(u.radius + pads[pi]);
			double bd = double.PositiveInfinity;
			long nx = G.maxi(1L, G.ceili(r.size.x / 0.5));
			long ny = G.maxi(1L, G.ceili(r.size.y / 0.5));
			for (long side = 0L; side < 4L; side++) {
				long steps = side < 2L ? nx : ny;
				for (long s = 0L; s <= steps; s++) {
					double f = G.F(s) / G.F(steps);
					Vec2 p;
					if (side == 0L) p = new Vec2(r.position.x + r.size.x * f, r.position.y);
					else if (side == 1L) p = new Vec2(r.position.x + r.size.x * f, r.end.y);
					else if (side == 2L) p = new Vec2(r.position.x, r.position.y + r.size.y * f);
					else p = new Vec2(r.end.x, r.position.y + r.size.y * f);
					double d2 = p.distance_squared_to(u.pos);
					if (d2 >= bd || w.nav.blocked(team, p) || _on_other_site(u, b, p) || (avoid_units && _taken(u, p))) continue;
					if (reach && from.x >= 0L && !w.nav.connected(team, from, w.nav.to_cell(p))) continue;
					bd = d2;
					best = p;
				}
			}
			if (bd < double.PositiveInfinity) return best;
		}
		return best;
	}

	/// <summary>
	/// Reads _help_tmp as filled by _stand_point with avoid_units.
	/// </summary>
	public bool _taken(SimUnit u, Vec2 p) {
		long flags = SimFormation.sep_flags(u);
		for (int i = 0; i < _help_tmp.Count; i++) {
			SimUnit o = _help_tmp[i] as SimUnit;
			if (o == null || (object)o == (object)u || !o.alive || o.is_air || o.garrison_id != 0L || o.shelter_id != 0L) continue;
			double d = u.radius + o.radius;
			if (o.pos.distance_squared_to(p) < d * d && SimFormation.sep_collide(flags, SimFormation.sep_flags(o))) return true;
		}
		return false;
	}

	/// <summary>
	/// A mounted building is worked on from the building underneath it, if that one is alive.
	/// </summary>
	public SimBuilding work_site(SimBuilding b) {
		if (b.mounted) {
			SimBuilding under = w.entities.get(w.nav.occupant(b.cell), null) as SimBuilding;
			if (under != null && under.alive && (object)under != (object)b) return under;
		}
		return b;
	}

	/// <summary>
	/// Takes the next valid queued site. When none is left, the unit goes idle and, if it finished
	/// its own building and has nothing queued, _after_build picks follow-up work.
	/// </summary>
	public void _next_build(SimUnit u, SimBuilding finished) {
		while (!u.build_queue.is_empty()) {
			SimBuilding b = w.entities.get(u.build_queue.pop_front(), null) as SimBuilding;
			if (b != null && b.alive && !b.built && may_build(u, b)) {
				u.build_id = b.id;
				u.clear_path();
				return;
			}
		}
		u.build_id = 0L;
		u.order = 0L;
		u.clear_path();
		if (finished != null && u.order_queue.is_empty()) _after_build(u, finished);
	}

	/// <summary>
	/// Follow-up order of preference: staff or farm this building, then the nearest open one of the
	/// same type, then gather a resource the building accepts, then the nearest unfinished site of
	/// the same owner.
	/// </summary>
	public void _after_build(SimUnit u, SimBuilding b) {
		if (b.def.has((object)ait.akl.MW()) && b.gatherers.Count < G.I(G.D(b.def[(object)ait.akl.MW()]).get((object)ait.akl.nV(), 1L))) {
			order_gather_farm(u, b);
			return;
		}
		if (b.def.has((object)ait.akl.Bn()) && b.staff.Count < G.I(G.D(b.def[(object)ait.akl.Bn()]).get((object)ait.akl.jN(), 1L))) {
			order_work(u, b);
			return;
		}
		if (b.def.has((object)ait.akl.MW()) || b.def.has((object)ait.akl.Bn())) {
			SimBuilding near = null;
			double nd = G.F(((GdDict)w.rules.get((object)ait.akl.jb(), GdDict.Empty)).get((object)ait.akl.YL(), 30d));
			for (int i = 0; i < w.buildings.Count; i++) {
				SimBuilding o = w.buildings[i];
				if (!o.alive || !o.built || o.owner != u.owner || o.type_key != b.type_key) continue;
				bool open = o.def.has((object)ait.akl.MW())
					? o.gatherers.Count < G.I(G.D(o.def[(object)ait.akl.MW()]).get((object)ait.akl.nV(), 1L))
					: o.staff.Count < G.I(G.D(o.def[(object)ait.akl.Bn()]).get((object)ait.akl.jN(), 1L));
				if (!open) continue;
				double d = o.edge_distance(u.pos);
				if (d < nd) {
					near = o;
					nd = d;
				}
			}
			if (near != null) {
				if (near.def.has((object)ait.akl.MW())) order_gather_farm(u, near); else order_work(u, near);
				return;
			}
		}
		GdArray accepts = (GdArray)b.def.get((object)ait.akl.NS(), new GdArray());
		if (!accepts.is_empty() && !G.B(b.def.get((object)ait.akl.Ct(), false))) {
			GdDict best = new GdDict();
			double bd = G.F(w.rules[(object)ait.akl.jh()]);
			foreach (object k in w.nodes.keys()) {
				GdDict node = (GdDict)w.nodes[k];
				if (!accepts.Has(node[(object)ait.akl.Et()]) || G.F(node[(object)ait.akl.CJ()]) <= 0d) continue;
				double d = ((Vec2)node[(object)ait.akl.bu()]).distance_to(b.pos);
				if (d < bd) {
					best = node;
					bd = d;
				}
			}
			if (!best.is_empty() && order_gather_node(u, best)) return;
		}
		double search = G.F(((GdDict)w.rules.get((object)ait.akl.jb(), GdDict.Empty)).get((object)ait.akl.YL(), 30d));
		SimBuilding site = null;
		double sd = search;
		for (int i = 0; i < w.buildings.Count; i++) {
			SimBuilding o = w.buildings[i];
			if (o.alive && !o.built && o.owner == u.owner) {
				double d = o.edge_distance(u.pos);
				if (d < sd) {
					site = o;
					sd = d;
				}
			}
		}
		if (site != null) order_build(u, site, false);
	}

	/// <summary>
	/// Walks to a stand point and repairs while in reach. Sapped buildings get countermining
	/// instead, repair pauses after recent damage, and the heal is paid for in proportion.
	/// </summary>
	public void _update_repair(SimUnit u) {
		SimBuilding b = w.entities.get(u.repair_id, null) as SimBuilding;
		if (b == null || !b.alive || !b.built || (b.hp >= b.max_hp && b.sap <= 0d) || !may_build(u, b)) {
			u.order = 0L;
			u.repair_id = 0L;
			return;
		}
		SimBuilding site = work_site(b);
		double gap = site.edge_distance(u.pos) - u.radius;
		bool settled = u.activity == 8L || u.activity == 0L;
		// A settled repairer gets WORK_SLACK extra before walking again.
		if (gap > _interact + (settled ? WORK_SLACK : 0d)) {
			u.activity = 1L;
			if (site.edge_distance(u.goal) - u.radius > _interact || w.nav.blocked(w.nav_team(u), u.goal)) u.goal = _stand_point(u, site, b, false, true);
			bool arrived = follow(u, u.goal, 0d);
			gap = site.edge_distance(u.pos) - u.radius;
			if (gap > _interact) {
				if (arrived) {
					if (u.path_partial && !u.path_pending && site.edge_distance(u.path_end) - u.radius > _interact + 1d) {
						u.order = 0L;
						u.repair_id = 0L;
						return;
					}
					u.goal = _stand_point(u, site, b, true, true);
					u.clear_path();
				}
				return;
			}
		}
		u.facing = DetMath.angle(b.pos - u.pos);
		if (b.sap > 0d) {
			w.siege.countermine(u, b);
			return;
		}
		GdDict rr = G.D(w.rules[(object)ait.akl.mB()]);
		if (w.tick - b.last_damage_tick < G.I(G.F(rr[(object)ait.akl.nc()]) * w.tick_rate)) {
			u.activity = 0L;
			return;
		}
		SimPlayer p = w.players[(int)u.owner];
		double heal = G.minf(G.F(rr[(object)ait.akl.Yl()]) * w.dt, b.max_hp - b.hp);
		// Cost is the share of max hp healed times the cost factor; 10 hp of 1000 with factor 0.5
		// gives 0.005, so a base cost of 200 becomes 1.
		double frac = heal / b.max_hp * G.F(rr[(object)ait.akl.YM()]);
		GdDict cost = new GdDict();
		GdDict base_cost = G.D(b.def[(object)ait.akl.bd()]);
		foreach (object k in base_cost.keys()) cost[k] = G.F(base_cost[k]) * frac;
		if (!p.can_afford(cost)) {
			u.activity = 0L;
			return;
		}
		p.pay(cost);
		b.hp += heal;
		if (w.renown != null && w.renown.enabled) w.renown.on_repair(p, b, heal);
		u.activity = 8L;
	}

	/// <summary>
	/// Called when the walk to a dropoff ends outside reach. It deposits if within 3.1 with a clear
	/// line; otherwise it switches to a nearer accepting dropoff when more than 8 away, or moves to
	/// a new point on the ring around the dropoff.
	/// </summary>
	public void _return_jammed(SimUnit u, SimBuilding drop, SimPlayer p) {
		double gap = drop.edge_distance(u.pos) - u.radius;
		Vec2 cp = drop.closest_point(u.pos);
		Vec2 probe = cp + (u.pos - cp).normalized() * G.minf(0.5, u.pos.distance_to(cp));
		if (gap <= 3.1 && w.nav.line_clear(w.nav_team(u), u.pos, probe)) {
			if (w.logistics.deposit(u, drop, p)) {
				u.returning = false;
				u.unreach_until = 0L;
				if (u.deposit_only) {
					u.deposit_only = false;
					u.order = 0L;
				}
			}
			u.clear_path();
			return;
		}
		if (gap > 8d) {
			SimBuilding alt = null;
			double ad = G.F(w.rules[(object)ait.akl.Ym()]);
			string res = u.carry_res != ait.akl.f() ? u.carry_res : u.gather_res;
			for (int i = 0; i < w.buildings.Count; i++) {
				SimBuilding o = w.buildings[i];
				if ((object)o == (object)drop || !o.alive || !o.built || o.owner != p.slot || !G.An(o.def.get((object)ait.akl.NS(), GdArray.Empty)).has(res) || !w.logistics.accepts(o)) continue;
				double d = o.edge_distance(u.pos);
				if (d < ad) {
					ad = d;
					alt = o;
				}
			}
			if (alt != null) {
				u.dropoff_id = alt.id;
				u.unreach_until = 0L;
				u.clear_path();
				return;
			}
		}
		Vec2 from = w.tick < u.unreach_until && u.unreach_pos == drop.pos ? u.goal : u.pos;
		double ang = DetMath.angle(from - drop.pos);
		// Even ids turn one way and odd ids the other, each trying 90, 135, 180 degrees and so on
		// up to 360 from the approach angle.
		double turn = u.id % 2L == 0L ? 1.5707963267948966 : -1.5707963267948966;
		Rect2 ring = drop.rect.grow(u.radius + BUILD_REACH);
		long team = w.nav_team(u);
		for (int k = 1; k <= 7; k++) {
			Vec2 far = drop.pos + DetMath.dir(ang + turn * (1d + (k - 1) * 0.5)) * 50d;
			Vec2 c = new Vec2(G.clampf(far.x, ring.position.x, ring.end.x), G.clampf(far.y, ring.position.y, ring.end.y));
			if (w.nav.blocked(team, c) || c.distance_squared_to(from) < 1d) continue;
			u.goal = c;
			break;
		}
		u.unreach_pos = drop.pos;
		u.unreach_until = w.tick + G.I(UNREACH_RADIUS * w.tick_rate);
		u.clear_path();
		u.progress_goal = new Vec2(-1e+06, -1e+06);
	}

	/// <summary>
	/// Runs one tick of gathering. A full or returning unit walks to a dropoff that accepts its
	/// resource; otherwise it walks to the farm or node and mines at a rate clamped by capacity and
	/// node amount.
	/// </summary>
	public void _update_gather(SimUnit u) {
		SimPlayer p = w.players[(int)u.owner];
		double cap = G.F(G.D(w.data.resources[(object)u.gather_res])[(object)ait.akl.sC()]) * w.logistics.tech_mult(p, ait.akl.sC(), u.gather_res);
		if (u.returning || (u.carry >= cap - 0.001 && u.carry_res == u.gather_res)) {
			u.returning = true;
			u.activity = 4L;
			SimBuilding drop = w.entities.get(u.dropoff_id, null) as SimBuilding;
			if (drop == null || !drop.alive || u.carry_res == ait.akl.f() || !((GdArray)drop.def.get((object)ait.akl.NS(), GdArray.Empty)).Has(u.carry_res)) {
				drop = w.find_dropoff(p, u.carry_res != ait.akl.f() ? u.carry_res : u.gather_res, u.pos);
				if (drop == null) {
					u.order = 0L;
					return;
				}
				u.dropoff_id = drop.id;
			}
			if (drop.edge_distance(u.pos) - u.radius <= _interact) {
				if (w.logistics.deposit(u, drop, p)) {
					u.returning = false;
					u.unreach_until = 0L;
					if (u.deposit_only) {
						u.deposit_only = false;
						u.order = 0L;
					}
				}
				u.clear_path();
			} else if (follow(u, w.tick < u.unreach_until && u.unreach_pos == drop.pos ? u.goal : SimFormation.access_point(drop, u), 0d)) _return_jammed(u, drop, p);
			return;
		}
		Vec2 at = default(Vec2);
		double gap = 0d;
		GdDict node = new GdDict();
		SimBuilding farm = null;
		double yield_mult = 1d;
		if (u.gather_building != 0L) {
			farm = w.entities.get(u.gather_building, null) as SimBuilding;
			if (farm == null || !farm.alive || !farm.built) {
				w.release_farm(u);
				u.order = 0L;
				return;
			}
			at = farm.pos;
			gap = farm.edge_distance(u.pos) - u.radius;
			// Inside the farm rect the gap is 0; a non-blocking farm also requires standing at
			// least 0.6 inside.
			if (farm.rect.has_point(u.pos)) gap = 0d;
			if (!farm.blocking && !farm.rect.grow(-0.6).has_point(u.pos)) gap = _interact + 1d;
			yield_mult = G.F(G.D(farm.def[(object)ait.akl.MW()]).get((object)ait.akl.IN(), 1d)) * SimFarms.yield_mult(w, farm);
		} else {
			node = (GdDict)w.nodes.get(u.gather_node, new GdDict());
			if (node.is_empty()) {
				node = w.find_nearest_node(u.gather_res, u.pos, G.F(w.rules[(object)ait.akl.jh()]), w.nav_team(u), u.pos, u.gather_skip);
				// If the search that skips the failed node finds nothing, the search is repeated
				// without the skip.
				if (node.is_empty() && u.gather_skip != 0L) node = w.find_nearest_node(u.gather_res, u.pos, G.F(w.rules[(object)ait.akl.jh()]), w.nav_team(u), u.pos, 0L);
				u.gather_skip = 0L;
				if (node.is_empty()) {
					if (u.carry > 0d) u.returning = true; else u.order = 0L;
					return;
				}
				u.gather_node = G.I(node[(object)ait.akl.F()]);
				u.clear_path();
			}
			at = (Vec2)node[(object)ait.akl.bu()];
			gap = w.node_edge_distance(node, u.pos) - u.radius;
		}
		if (gap > _interact) {
			u.activity = 1L;
			// A node that cannot be reached is skipped in the next search.
			if (follow(u, farm != null ? at : SimFormation.node_access(w, node, u), 0d) && farm == null) {
				u.gather_skip = u.gather_node;
				u.gather_node = 0L;
			}
			return;
		}
		u.activity = 3L;
		u.facing = DetMath.angle(at - u.pos);
		// Switching resource discards what is carried.
		if (u.carry_res != u.gather_res) {
			u.carry = 0d;
			u.carry_res = u.gather_res;
		}
		double rate = G.F(G.D(w.data.resources[(object)u.gather_res])[(object)ait.akl.YN()]) * yield_mult;
		rate *= G.F(G.D(p.defs[(object)ait.akl.BS()]).get((object)u.gather_res, 1d));
		rate *= w.logistics.gather_mult(p, u.gather_res);
		if (p.starving) rate *= G.F(G.D(w.rules[(object)ait.akl.Uj()])[(object)ait.akl.Yn()]);
		double got = G.minf(rate * w.dt, cap - u.carry);
		if (!node.is_empty()) {
			got = G.minf(got, G.F(node[(object)ait.akl.CJ()]));
			node[(object)ait.akl.CJ()] = G.F(node[(object)ait.akl.CJ()]) - got;
			w.node_changed[G.I(node[(object)ait.akl.F()])] = true;
			if (w.deep.open) w.deep.on_mined(node, got);
			// A node at or below 0.001 left is depleted and forgotten.
			if (G.F(node[(object)ait.akl.CJ()]) <= 0.001) {
				w.deplete_node(node);
				u.gather_node = 0L;
			}
		}
		u.carry += got;
		if (u.carry >= cap - 0.001) {
			u.returning = true;
			u.clear_path();
		}
	}

	public static bool can_patrol(SimUnit u) {
		return u.alive && !u.is_worker && !u.is_air && u.ladder_def.is_empty() && !u.passive;
	}

	/// <summary>
	/// Patrol needs at least two points; order 2 together with points means the unit is patrolling.
	/// </summary>
	public static bool patrolling(SimUnit u) { return u.patrol_pts.Count >= 2; }

	/// <summary>
	/// Starts heading to pts[1] as an attack-move; pts[0] is the start point.
	/// </summary>
	public void order_patrol(SimUnit u, List<Vec2> pts, bool pp, double group_speed) {
		order_move(u, pts[1], true, group_speed);
		patrol_begin(u, pts, pp);
	}

	public void patrol_begin(SimUnit u, List<Vec2> pts, bool pp) {
		u.patrol_pts = pts;
		u.patrol_i = 1L;
		u.patrol_dir = 1L;
		u.patrol_pp = pp;
		w.order_queue_dirty[u.id] = true;
	}

	public bool patrol_append(SimUnit u, Vec2 p) {
		if (u.patrol_pts.Count >= MAX_PATROL_POINTS) return false;
		u.patrol_pts.Add(p);
		w.order_queue_dirty[u.id] = true;
		return true;
	}

	public void patrol_clear(SimUnit u) {
		if (u.patrol_pts.Count == 0) return;
		u.patrol_pts = new List<Vec2>();
		u.patrol_i = 0L;
		u.patrol_dir = 1L;
		u.patrol_pp = false;
		w.order_queue_dirty[u.id] = true;
	}

	/// <summary>
	/// Closed loops of three or more points wrap; otherwise the route reverses at its ends, so with
	/// 3 points, i = 2 and dir 1 the next index is 1 and dir becomes -1.
	/// </summary>
	public static long _patrol_next(SimUnit u, long i, ref long dir) {
		long n = u.patrol_pts.Count;
		if (n >= 3L && !u.patrol_pp) return (i + 1L) % n;
		if (i + dir < 0L || i + dir >= n) dir = -dir;
		return i + dir;
	}

	public void _patrol_advance(SimUnit u) {
		long dir = u.patrol_dir;
		u.patrol_i = _patrol_next(u, u.patrol_i, ref dir);
		u.patrol_dir = dir;
		u.goal = u.patrol_pts[(int)u.patrol_i];
		u.leash_origin = u.goal;
		u.stuck_ticks = 0L;
		u.clear_path();
		w.order_queue_dirty[u.id] = true;
	}

	/// <summary>
	/// Squared distance from p to the nearest route segment, including the wrap segment of a closed
	/// loop; points (0,0),(10,0) and p (5,3) give 9.
	/// </summary>
	public static double patrol_off2(SimUnit u, Vec2 p) {
		List<Vec2> pts = u.patrol_pts;
		long n = pts.Count;
		double best = double.PositiveInfinity;
		long segs = (n >= 3L && !u.patrol_pp) ? n : n - 1L;
		for (int i = 0; i < segs; i++) {
			Vec2 a = pts[i];
			Vec2 b = pts[(int)((i + 1) % n)];
			Vec2 ab = b - a;
			double len2 = ab.length_squared();
			double t = len2 > 0d ? G.clampf((p - a).dot(ab) / len2, 0d, 1d) : 0d;
			double d2 = p.distance_squared_to(a + ab * t);
			if (d2 < best) best = d2;
		}
		return best;
	}

	/// <summary>
	/// Patrol leash from rules, 22 when absent.
	/// </summary>
	public double _patrol_leash() { return G.F(w.rules.get((object)ait.akl.Ye(), 22d)); }

	/// <summary>
	/// Buildings are accepted only by units with the Bi class, a jF attack or a siege-type attack;
	/// any target must lie within the leash of the route.
	/// </summary>
	public bool _patrol_accepts(SimUnit u, SimEntity t) {
		if (t is SimBuilding && !u.classes.Has(ait.akl.Bi())
				&& !u.attack.has((object)ait.akl.jF())
				&& G.S(u.attack.get((object)ait.akl.YF(), ait.akl.f())) != ait.akl.aE()) return false;
		double l = _patrol_leash();
		return patrol_off2(u, t.pos) <= l * l;
	}

	public bool _patrol_leash_broken(SimUnit u) {
		double l = _patrol_leash();
		return patrol_off2(u, u.pos) > l * l;
	}

}
}
