using System.Collections.Generic;
using Quavira.Sim.Godot;
using Quavira.Sim.Scenario;
using S = Quavira.Sim.Scenario.S;
using GA = Quavira.Sim.Godot.GdArray;
using static Quavira.Sim.Godot.G;
namespace Quavira.Sim.Sim
{
public static class SimClimb
{
	// ------------------------------------------------------------------------
	// config / eligibility
	// ------------------------------------------------------------------------
	public static double _cfg(SimUnit u, string k, double d)
	{
		return F(u.climb_def.get(k, d));
	}

	// A unit may climb b if it is a wall node, the wall's garrison table has no
	// entry for the key, and the team pair is hostile. Allied walls are not scalable.
	public static bool can_climb(SimWorld w, SimUnit u, SimBuilding b)
	{
		return b != null
			&& SimWallWalk.is_node(b)
			&& A(D(b.def[CatB.wall_garrison]).get(u.cls, GA.Empty)).is_empty()
			&& w.is_enemy(u.team, b.team);
	}

	// ------------------------------------------------------------------------
	// goals / state machine
	// ------------------------------------------------------------------------
	public static bool think(SimWorld w, SimUnit u)
	{
		// A climb already under way: keep it while the garrison order still
		// points at that wall, otherwise drop it.
		if (u.climb_wall != 0)
		{
			// The climb is kept only while the garrison order still names this wall. Any other
			// order drops it, and abort is called with fall=true, so a unit partway up takes
			// damage.
			if (u.order == 6 /* garrison */ && u.garrison_target == u.climb_wall) return true;
			abort(w, u, true); // a unit already on the face falls
			if (!u.alive) return true;
		}
		if (w.tick < u.climb_ready) return false;
		// Adding the unit id spreads the wall scans of different units over different ticks. Each
		// unit scans once every retarget ticks.
		if ((w.tick + u.id) % w.winter.retarget != 0) return false; // staggered wall scan
		SimBuilding best = _pick_wall(w, u);
		if (best == null) return false;
		u.order = 6; // garrison
		u.garrison_target = best.id;
		u.target_id = 0; u.auto_target = false; u.winter_breaking = 0;
		u.climb_wall = best.id; u.climb_t = 0.0;
		u.clear_path();
		return true;
	}

	// Nearest climbable edge of any defender garrisoned inside an enemy wall.
	public static SimBuilding _pick_wall(SimWorld w, SimUnit u)
	{
		double R = _cfg(u, "wall_scale_range", 14.0);
		GA near = new GA();
		foreach (object team in w.team_hash.keys())
		{
			// The query uses R + 1 because it matches on unit position, while the later filter
			// measures distance to the wall's edge.
			if (w.is_enemy(u.team, I(team))) (w.team_hash[team] as SpatialHash).query(u.pos, R + 1.0, near);
		}
		SimBuilding best = null;
		double bd = double.PositiveInfinity;
		for (int i = 0; i < near.Count; i++)
		{
			SimUnit e = near[i] as SimUnit;
			if (!e.alive || e.garrison_id == 0) continue;
			SimBuilding host = w.entities.get(e.garrison_id, null) as SimBuilding;
			if (!can_climb(w, u, host)) continue;
			double d = host.edge_distance(u.pos);
			if (d > R) continue;
			// On equal distance the lower building id wins, so the choice does not depend on the
			// order the query returns units. best is never null here, since bd is infinite until a
			// wall is picked.
			if (d < bd || (d == bd && host.id < best.id)) { best = host; bd = d; }
		}
		return best;
	}

	public static void update_climber(SimWorld w, SimUnit u)
	{
		SimBuilding b = w.entities.get(u.climb_wall, null) as SimBuilding;
		if (!can_climb(w, u, b)) { abort(w, u, true); return; } // wall fell / scrubbed
		if (u.climb_t <= 0.0)
		{
			// Approaching: close to the wall before starting the climb.
			double arrive = _cfg(u, "arrive", 0.6);
			// Distance is measured from the unit's rim, not its centre, so larger units stop
			// farther from the wall.
			if (b.edge_distance(u.pos) - u.radius > arrive)
			{
				u.activity = 1; // walk
				// Stopping is treated as having no route only when the unit is still more than
				// arrive + 0.5 from the wall after follow.
				if (w.ai.follow(u, b.closest_point(u.pos), 0.0) && b.edge_distance(u.pos) - u.radius > arrive + 0.5)
				{
					abort(w, u, false); // no route to the wall
				}
				return;
			}
			// climb_from is fixed once, here, and stays the anchor for the climb path, for the
			// fall position in abort and for the side chosen in climb_down.
			u.climb_from = u.pos;
			u.clear_path();
		}
		Vec2 face = b.closest_point(u.climb_from);
		Vec2 top = face.lerp(b.pos, 0.5);
		double T = Godot.G.maxf(_cfg(u, "climb_time", 3.0), 0.1);
		u.climb_t += w.dt;
		// Climb progress is a fraction of climb_time, floored at 0.1 s so a zero or negative
		// config cannot divide by zero. Example: T=3.0 and climb_t=2.55 give t=0.85, the end of
		// the ascent.
		double t = Godot.G.clampf(u.climb_t / T, 0.0, 1.0);
		double h = SimWallWalk.height(b);
		// ascend to the face, then move inward onto the crest
		double ha = Godot.G.minf(t / 0.85, 1.0);
		u.altitude = h * ha;
		if (t < 0.85) u.pos = u.climb_from.lerp(face, ha);
		else          u.pos = face.lerp(top, (t - 0.85) / 0.15);
		// Face the wall while travelling toward it.
		if (face.distance_squared_to(u.climb_from) > 0.0001) u.facing = DetMath.angle(face - u.climb_from);
		u.activity = 8; // climb
		if (t < 1.0) return;
		// Arrived: garrisoned on the wall.
		u.climb_wall = 0; u.climb_t = 0.0; u.order = 0; u.garrison_target = 0;
		u.target_id = 0; u.auto_target = false;
		u.garrison_id = b.id; b.garrison.append(u.id);
		// Drop any queued wall-walk legs.
		u.wall_path.clear(); u.wall_exit = false;
		u.pos = top; u.altitude = h; u.goal = u.pos; u.leash_origin = u.pos;
		// A new occupant's climb_down countdown starts now, and is reset to now on every tick the
		// unit shoots.
		u.climb_idle = w.tick; // a fresh occupant gets its climb_down countdown
	}

	// Give up the climb. A unit already on the face drops back to where it
	// started and, when falling, takes fall damage.
	public static void abort(SimWorld w, SimUnit u, bool fall)
	{
		// Read before climb_t is reset, because it decides whether the unit is put back at
		// climb_from and can take fall damage.
		bool mid = u.climb_t > 0.0;
		u.climb_wall = 0; u.climb_t = 0.0; u.order = 0; u.garrison_target = 0;
		// retry is in seconds and the cooldown in ticks. For example, 15 s at 20 ticks per second
		// gives 300 ticks before think will pick a wall again.
		u.climb_ready = w.tick + I(_cfg(u, "retry", 15.0) * w.tick_rate);
		if (!mid) return;
		u.altitude = 0.0;
		u.pos = u.climb_from; u.prev_pos = u.pos; u.goal = u.pos;
		if (fall)
		{
			// Damage is a fraction of max_hp, not of current hp. At the default 0.35, a unit with
			// 35% or less left dies from the fall.
			u.hp -= u.max_hp * _cfg(u, "fall_damage", 0.35);
			if (u.hp <= 0) w.kill(u, -1, true);
		}
	}

	// ------------------------------------------------------------------------
	// wall-top occupant: walk along the wall, shoot, climb down
	// ------------------------------------------------------------------------
	public static void update_on_wall(SimWorld w, SimUnit u, SimBuilding cur)
	{
		// Units past their dissolve time are removed.
		if (w.winter.dissolve_ticks > 0 && w.tick - u.spawn_tick >= w.winter.dissolve_ticks)
			{ w.kill(u, -1, true); return; }
		u.altitude = SimWallWalk.height(cur);
		long hunt_rate = w.siege._scan;
		double arc = F(u.attack.get(SimUnit.AK_RANGE, 1.0)) + u.radius
			+ F(w.siege.cfg.get(S.OR_MANG_WALL_BONUS, 1.4));

		SimUnit tgt = w.entities.get(u.target_id, null) as SimUnit;
		bool routed = tgt != null && tgt.alive && tgt.garrison_id != 0 && w.is_enemy(u.team, tgt.team);
		if (!routed)
		{
			u.target_id = 0; u.wall_path.clear();
			if ((w.tick + u.id) % hunt_rate != 0) return;
			tgt = _hunt(w, u, cur);
			if (tgt == null)
			{
				if (w.tick - u.climb_idle >= I(_cfg(u, "climb_down_idle", 12.0) * w.tick_rate))
					climb_down(w, u, cur);
				return;
			}
			u.target_id = tgt.id;
		}

		if (tgt.pos.distance_to(u.pos) - tgt.radius <= arc)
		{
			// Shooting: stand still and face the target.
			u.climb_idle = w.tick;
			u.wall_path.clear();
			u.activity = 2; // shoot
			if (tgt.pos.distance_squared_to(u.pos) > 0.0001) u.facing = DetMath.angle(tgt.pos - u.pos);
			if (u.cooldown <= 0.0) w.ai._fire(u, tgt);
			return;
		}

		// Idling: count the patience out, then climb down from where we stand.
		if (w.tick - u.climb_idle >= I(_cfg(u, "climb_down_idle", 12.0) * w.tick_rate))
		{
			climb_down(w, u, cur); return;
		}

		// Walk along the wall toward the host the target is garrisoned in.
		SimBuilding th = w.entities.get(tgt.garrison_id, null) as SimBuilding;
		if ((w.tick + u.id) % hunt_rate == 0 || (u.wall_path.is_empty() && th != cur))
		{
			u.wall_path = th != null ? w.wallwalk.path_between(cur, th) : new System.Collections.Generic.List<long>();
			if (th != cur && u.wall_path.is_empty()) { u.target_id = 0; return; }
		}
		// Step toward the next node, or the target itself on the last leg.
		Vec2 aim = tgt.pos; SimBuilding nxt = null;
		if (!u.wall_path.is_empty())
		{
			nxt = w.entities.get(u.wall_path[0], null) as SimBuilding;
			if (nxt == null || !SimWallWalk.is_node(nxt))
			{ u.target_id = 0; u.wall_path.Clear(); return; }
			// On the last leg the unit aims straight at the target instead of the centre of the
			// final node.
			if (u.wall_path.size() > 1) aim = nxt.pos; // intermediate nodes only
		}
		w.wallwalk._step(u, aim, u.base_speed * w.wallwalk.walk_mult * w.dt);
		u.activity = 1; // walk
		// The grown rectangle gives a 0.05 margin, so the unit moves over to the next node as soon
		// as it reaches that node's edge, keeping garrison lists and garrison_id in step.
		if (nxt != null && nxt.rect.grow(0.05).has_point(u.pos))
		{
			cur.garrison.erase(u.id); nxt.garrison.append(u.id);
			u.garrison_id = nxt.id; u.wall_path.remove_at(0);
			u.altitude = SimWallWalk.height(nxt);
		}
	}

	// Nearest enemy defender garrisoned in a host reachable along the walls.
	public static SimUnit _hunt(SimWorld w, SimUnit u, SimBuilding cur)
	{
		double R = _cfg(u, "wall_hunt_range", 12.0);
		GA near = new GA();
		foreach (object team in w.team_hash.keys())
		{
			if (w.is_enemy(u.team, I(team))) (w.team_hash[team] as SpatialHash).query(u.pos, R + 1.0, near);
		}
		Godot.GdDict reach = new Godot.GdDict();
		SimUnit best = null;
		double bd = double.PositiveInfinity;
		for (int i = 0; i < near.Count; i++)
		{
			SimUnit e = near[i] as SimUnit;
			if (!e.alive || e.garrison_id == 0) continue;
			double d = e.pos.distance_to(u.pos) - e.radius;
			// Units farther than the current best, or tied with it and with a higher id, are
			// skipped before the flood fill, which keeps the nearest and lowest-id defender.
			if (d > R || (d > bd || (d == bd && e.id > best.id))) continue;
			// reachable hosts: flood fill from here, lazily
			if (reach.is_empty()) reach = w.wallwalk.bfs(cur, 0);
			if (!reach.has(e.garrison_id)) continue;
			best = e;
			bd = d;
		}
		return best;
	}

	// Leave the wall onto an open cell on the side opposite the climb's start,
	// or near the start if none is found there.
	public static void climb_down(SimWorld w, SimUnit u, SimBuilding cur)
	{
		cur.garrison.erase(u.id); u.garrison_id = 0;
		u.wall_path.clear();
		u.target_id = 0;
		u.altitude = 0.0;
		long ti = w.nav_team(u);
		// cur.pos * 2 - climb_from mirrors the start point through the wall's centre, so the
		// search looks for an open cell on the far side.
		Vec2i near = w.nav.nearest_open_toward(ti, w.nav.to_cell(cur.pos), w.nav.to_cell(cur.pos * 2.0 - u.climb_from), 6);
		if (w.nav.blocked_cell(ti, near)) near = w.nav.nearest_open(ti, w.nav.to_cell(u.climb_from), 8);
		u.pos = w.nav.cell_center(near);
		u.prev_pos = u.pos;
		u.clear_path();
		u.order = 0; u.goal = u.pos; u.leash_origin = u.pos;
		u.winter_wait = 0;
		u.climb_ready = w.tick + I(_cfg(u, "retry", 15.0) * w.tick_rate);
	}
}
}
