/*
 * Runs three siege effects: ladders raised against enemy wall nodes, pitch poured from buildings
 * that sets enemies burning, and sapping that wears a building down until it collapses. Ladder
 * units walk to a wall and raise a ladder in update_ladder, units sent by order_climb go up one at
 * a time in update_climber and join the wall's garrison, and _update_ladders pushes a ladder off
 * when only enemy wall defenders stand near its foot. update() runs the per-tick upkeep for each
 * non-empty list and then clears the digger counts that update_sapper fills. hash_into folds this
 * state into a list of doubles, so its output depends on list order.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ait;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

/// <summary>
/// SiegeWorks.cs — siege mechanics: raised assault ladders, poured pitch, and
/// sapping that collapses a building.
/// </summary>
public class SimSiegeWorks
{
	/// <summary>
	/// World that owns every entity, event and team check used here.
	/// </summary>
	public SimWorld w = null;
	/// <summary>
	/// Siege settings read once, in the constructor, from the world rules.
	/// </summary>
	public GdDict cfg = new();
	/// <summary>
	/// Units whose ladder is currently raised, meaning ladder_wall is non-zero.
	/// </summary>
	public List<SimUnit> ladders = new();
	/// <summary>
	/// Units hit by pitch whose burn timer may still be running.
	/// </summary>
	public List<SimUnit> burning = new();
	public List<SimBuilding> sapped = new();
	/// <summary>
	/// Building id mapped to how many sappers have dug it since the last update(); this enforces
	/// the per-building digger cap.
	/// </summary>
	public GdDict _diggers = new();
	/// <summary>
	/// Scratch buffer for spatial queries, cleared before each use and shared by several methods.
	/// </summary>
	public GdArray _tmp = new();
	/// <summary>
	/// Period in ticks between wall-target rescans.
	/// </summary>
	public long _scan = 5L;

	public SimSiegeWorks(SimWorld world)
	{
		w = world;
		cfg = Dn(w.rules.get(akl.zs(), new GdDict()));
		// Clamped to at least 1 so the modulo in wall_melee never divides by zero.
		_scan = maxi(I(w.rules.get(akl.Gq(), 5L)), 1L);
	}

	public void update()
	{
		if(!ladders.is_empty())
			_update_ladders();
		if(!burning.is_empty())
			_update_burning();
		if(!sapped.is_empty())
			_update_sap();
		_diggers.clear();
	}

	/// <summary>
	/// Appends each raised ladder's id and push timer and each sapped building's id and progress,
	/// but only the count of burning units.
	/// </summary>
	public void hash_into(List<double> f)
	{
		for(int kI = 0; kI < ladders.Count; kI++)
		{
			var l = ladders[kI];
			f.append(l.id);
			f.append(l.ladder_push);
		}
		for(int kI = 0; kI < sapped.Count; kI++)
		{
			var b = sapped[kI];
			f.append(b.id);
			f.append(b.sap);
		}
		f.append(burning.size());
	}

	public bool ladder_target(long team, SimEntity b)
	{
		if(!(b is SimBuilding))
			return false;
		var bl = b as SimBuilding;
		// Valid only for a wall-walk node whose def lists nothing under that key and whose team is
		// hostile to the given team.
		return SimWallWalk.is_node(bl) && A(D(bl.def[akl.km()]).get(akl.Bc(), GdArray.Empty)).is_empty() && w.is_enemy(team, bl.team);
	}

	public void update_ladder(SimUnit u)
	{
		// A dead or invalid target lowers any ladder with no killer credited (-1) and drops the
		// order.
		var b = (SimEntity)w.entities.get(u.target_id, null);
		if((b == null || !b.alive) || !ladder_target(u.team, b))
		{
			lower(u, -1L);
			u.target_id = 0L;
			u.order = 0L;
			u.activity = 0L;
			return;
		}
		var bl = b as SimBuilding;
		var p = bl.closest_point(u.pos);
		// Facing is skipped when the unit is on the point, since the direction vector would be
		// zero.
		if(u.pos.distance_squared_to(p) > 0.0001)
			u.facing = DetMath.angle(p - u.pos);
		// Already raised on this wall, so the unit just idles.
		if(u.ladder_wall == bl.id)
		{
			u.activity = 0L;
			return;
		}
		var reach = F(u.ladder_def.get(akl.Lr(), 1.2));
		// Out of reach, so the raise timer resets and the unit walks in; if follow reports true
		// while the unit is still more than 0.5 past reach, the order is dropped.
		if(bl.edge_distance(u.pos) - u.radius > reach)
		{
			u.ladder_t = 0.0;
			u.activity = 1L;
			if(w.ai.follow(u, p, 0.0) && bl.edge_distance(u.pos) - u.radius > reach + 0.5)
			{
				u.target_id = 0L;
				u.order = 0L;
			}
			return;
		}
		// In reach, so the raise timer accumulates; with dt 0.05 and the default 4.0 the ladder
		// goes up after roughly 80 ticks.
		u.activity = 8L;
		u.ladder_t += w.dt;
		if(u.ladder_t >= F(u.ladder_def.get(akl.zT(), 4.0)))
		{
			u.ladder_wall = bl.id;
			u.ladder_push = 0.0;
			ladders.append(u);
			// Both sides are told: the wall's team gets the position, and the raiser's team also
			// gets the ladder and wall ids.
			w.emit_team((long)bl.team, new GdDict
			{
				{ akl.cX(), akl.VH() },
				{ akl.bx(), p.x },
				{ akl.gn(), p.y },
				{ akl.Ep(), bl.owner }
			});
			w.emit_team((long)u.team, new GdDict
			{
				{ akl.cX(), akl.VH() },
				{ akl.bx(), p.x },
				{ akl.gn(), p.y },
				{ akl.Ep(), u.owner },
				{ akl.F(), u.id },
				{ akl.db(), bl.id }
			});
		}
	}

	/// <summary>
	/// Always resets the raise timer, but does the rest only if a ladder is up. A climber caught
	/// mid-climb falls and takes damage credited to killer.
	/// </summary>
	public void lower(SimUnit u, long killer)
	{
		u.ladder_t = 0.0;
		if(u.ladder_wall == 0L)
			return;
		u.ladder_wall = 0L;
		u.ladder_push = 0.0;
		ladders.erase(u);
		var climber = w.entities.get(u.ladder_climber, null) as SimUnit;
		u.ladder_climber = 0L;
		if(climber != null && climber.alive && climber.climb_ladder == u.id)
		{
			// Read before _drop_climber, which resets climb_t.
			var was_mid = climber.climb_t > 0.0;
			_drop_climber(climber);
			if(was_mid)
				_fall(climber, F(u.ladder_def.get(akl.Ls(), 0.3)), killer);
		}
	}

	/// <summary>
	/// Returns the first live raised ladder of that team on b, in list order, or null.
	/// </summary>
	public SimUnit raised_ladder_on(SimBuilding b, long team)
	{
		for(int kI = 0; kI < ladders.Count; kI++)
		{
			var l = ladders[kI];
			if(l.alive && l.ladder_wall == b.id && l.team == team)
				return l;
		}
		return null;
	}

	/// <summary>
	/// Skips garrisoned units and units that cannot wall-walk, and returns how many were ordered;
	/// update_climber checks later whether the ladder is still up.
	/// </summary>
	public long order_climb(List<SimUnit> units, SimUnit ladder)
	{
		long n = 0L;
		for(int kIdx = 0; kIdx < units.Count; kIdx++)
		{
			var u = units[kIdx];
			if(u.garrison_id != 0L || !w.wallwalk.can_walk(u))
				continue;
			w.ai.reset_order(u);
			u.order = 6L;
			u.garrison_target = ladder.ladder_wall;
			u.climb_ladder = ladder.id;
			u.climb_t = 0.0;
			n++;
		}
		return n;
	}

	public void update_climber(SimUnit u)
	{
		var l = w.entities.get(u.climb_ladder, null) as SimUnit;
		var b = w.entities.get(u.garrison_target, null) as SimBuilding;
		// Abort if the ladder is gone or lowered, now stands on a different wall, or the wall is
		// no longer a node.
		if((l == null || !l.alive || l.ladder_wall == 0L || b == null || l.ladder_wall != b.id) || !SimWallWalk.is_node(b))
		{
			_drop_climber(u);
			u.order = 0L;
			u.garrison_target = 0L;
			return;
		}
		// Floor of 0.1 keeps the division below away from zero.
		var dur = maxf(F(l.ladder_def.get(akl.LS(), 2.5)), 0.1);
		// Only one climber at a time: walk to the ladder, wait while another unit holds it, then
		// claim it.
		if(l.ladder_climber != u.id)
		{
			var d0 = l.radius + u.radius + 0.5;
			if(u.pos.distance_to(l.pos) > d0)
			{
				u.activity = 1L;
				w.ai.follow(u, l.pos, d0 - 0.1);
				return;
			}
			if(l.ladder_climber != 0L)
			{
				u.activity = 0L;
				return;
			}
			l.ladder_climber = u.id;
			u.clear_path();
		}
		var foot = b.closest_point(l.pos);
		u.climb_t += w.dt;
		// Progress fraction; with dur 2.5 and climb_t 1.25, f is 0.5, so the unit sits at half
		// wall height, halfway from the ladder to the wall foot.
		var f = clampf(u.climb_t / dur, 0.0, 1.0);
		u.altitude = SimWallWalk.height(b) * f;
		u.pos = l.pos.lerp(foot, f);
		u.prev_pos = u.pos;
		u.facing = foot.distance_squared_to(l.pos) > 0.0001 ? (double)DetMath.angle(foot - l.pos) : u.facing;
		u.activity = 1L;
		if(f < 1.0)
			return;
		// On arrival the climb state is cleared and the unit joins the garrison at full height,
		// halfway between the foot and the wall centre, with goal and leash reset there.
		l.ladder_climber = 0L;
		u.climb_ladder = 0L;
		u.climb_t = 0.0;
		u.order = 0L;
		u.garrison_target = 0L;
		u.target_id = 0L;
		u.auto_target = false;
		u.garrison_id = b.id;
		b.garrison.append(u.id);
		u.wall_path.clear();
		u.wall_exit = false;
		u.pos = foot.lerp(b.pos, 0.5);
		u.prev_pos = u.pos;
		u.altitude = SimWallWalk.height(b);
		u.goal = u.pos;
		u.leash_origin = u.pos;
	}

	/// <summary>
	/// Releases the ladder only if this unit holds it; a unit that was mid-climb drops back to the
	/// ground at the ladder.
	/// </summary>
	public void _drop_climber(SimUnit u)
	{
		var l = w.entities.get(u.climb_ladder, null) as SimUnit;
		if(l != null && l.ladder_climber == u.id)
			l.ladder_climber = 0L;
		if(u.climb_t > 0.0)
		{
			u.altitude = 0.0;
			if(l != null)
			{
				u.pos = l.pos;
				u.prev_pos = u.pos;
			}
		}
		u.climb_ladder = 0L;
		u.climb_t = 0.0;
	}

	/// <summary>
	/// A unit with a ladder def lowers its ladder, and a climber lets go.
	/// </summary>
	public void on_reset(SimUnit u)
	{
		if(!u.ladder_def.is_empty())
			lower(u, -1L);
		if(u.climb_ladder != 0L)
			_drop_climber(u);
	}

	/// <summary>
	/// Damage is a fraction of max_hp, so 100 max hp at 0.3 costs 30. It is recorded in the owner's
	/// stats under a key chosen by killer, only when owner indexes an existing player.
	/// </summary>
	public void _fall(SimUnit u, double frac, long killer)
	{
		var d = u.max_hp * frac;
		u.hp -= d;
		if(u.owner < w.players.size())
		{
			var s = w.players[(int)(long)u.owner].stats;
			var k = killer == 254L ? akl.GE() : akl.Ge();
			s[k] = vadd(s[k], d);
		}
		if(u.hp <= 0.0)
			w.kill(u, killer, true);
	}

	public void _update_ladders()
	{
		// Iterates a copy because lower() erases from ladders.
		var scan = ladders.duplicate();
		for(int kI = 0; kI < scan.Count; kI++)
		{
			var l = scan[kI];
			var b = w.entities.get(l.ladder_wall, null) as SimBuilding;
			if(!l.alive || b == null || !SimWallWalk.is_node(b))
			{
				lower(l, -1L);
				if(l.alive)
				{
					l.target_id = 0L;
					l.order = 0L;
				}
				continue;
			}
			// Clears a stale claim held by a dead climber or one now on another ladder.
			if(l.ladder_climber != 0L)
			{
				var cl = w.entities.get(l.ladder_climber, null) as SimUnit;
				if(!(cl != null && cl.alive) || cl.climb_ladder != l.id)
					l.ladder_climber = 0L;
			}
			var foot = b.closest_point(l.pos);
			var reach = F(l.ladder_def.get(akl.St(), 4.0));
			_tmp.clear();
			// Counts only garrisoned units within reach of the foot: the ladder's own team counts
			// as def, hostile teams as att.
			w.unit_hash.query(foot, reach, _tmp);
			long att = 0L;
			long def = 0L;
			for(int kI2 = 0; kI2 < _tmp.Count; kI2++)
			{
				var o = _tmp[kI2] as SimUnit;
				if(!(o.alive && o.garrison_id != 0L) || o.pos.distance_to(foot) > reach)
					continue;
				if(o.team == l.team)
					def++;
				else if(w.is_enemy(o.team, l.team))
					att++;
			}
			// The push builds only while enemies are present and no friends are; otherwise it
			// decays at the same rate, floored at 0.
			if(att > 0L && def == 0L)
			{
				l.ladder_push += w.dt;
				if(l.ladder_push >= F(l.ladder_def.get(akl.zt(), 4.0)))
					_push_off(l, b);
			}
			else
				l.ladder_push = maxf(l.ladder_push - w.dt, 0.0);
		}
	}

	/// <summary>
	/// Passing the wall owner to lower() credits that owner if a climber falls. The ladder unit
	/// then loses a fraction of its max_hp.
	/// </summary>
	public void _push_off(SimUnit l, SimBuilding wall)
	{
		w.emit_public(new GdDict
		{
			{ akl.cX(), akl.zU() },
			{ akl.bx(), l.pos.x },
			{ akl.gn(), l.pos.y },
			{ akl.Ep(), l.owner }
		});
		lower(l, wall.owner);
		l.order = 0L;
		l.target_id = 0L;
		l.activity = 0L;
		var d = l.max_hp * F(l.ladder_def.get(akl.zu(), 0.5));
		l.hp -= d;
		if(l.hp <= 0.0)
			w.kill(l, wall.owner, true);
	}

	/// <summary>
	/// Keeps the current target while it is alive, elevated, hostile and in reach. Otherwise it
	/// drops it and rescans only when (tick + id) % _scan is 0, which staggers units across ticks.
	/// </summary>
	public void wall_melee(SimUnit u)
	{
		var reach = F(u.attack.get(akl.bE(), 1.0)) + u.radius + F(cfg.get(akl.LT(), 1.4));
		var cur = w.entities.get(u.target_id, null) as SimUnit;
		if(!(cur != null && cur.alive && _elevated(cur) && w.is_enemy(u.team, cur.team)) || cur.pos.distance_to(u.pos) - cur.radius > reach)
		{
			u.target_id = 0L;
			if((w.tick + u.id) % _scan != 0L)
				return;
			cur = _wall_enemy(u, reach);
			if(cur == null)
				return;
			u.target_id = cur.id;
		}
		u.activity = 2L;
		if(cur.pos.distance_squared_to(u.pos) > 0.0001)
			u.facing = DetMath.angle(cur.pos - u.pos);
		if(u.cooldown <= 0.0)
			w.ai._fire(u, cur);
	}

	/// <summary>
	/// Elevated means garrisoned, or part way up a ladder or wall.
	/// </summary>
	public static bool _elevated(SimUnit t) => t.garrison_id != 0L || (t.climb_ladder != 0L || t.climb_wall != 0L) && t.climb_t > 0.0;

	/// <summary>
	/// Queries each hostile team's hash with 1.0 of margin, then picks the smallest edge distance
	/// within reach, with ties going to the lower id.
	/// </summary>
	public SimUnit _wall_enemy(SimUnit u, double reach)
	{
		_tmp.clear();
		foreach(var e in w.team_hash.keys())
		{
			if(w.is_enemy(u.team, I(e)))
				(w.team_hash[e] as SpatialHash).query(u.pos, reach + 1.0, _tmp);
		}
		SimUnit best = null;
		var bd = double.PositiveInfinity;
		for(int kI2 = 0; kI2 < _tmp.Count; kI2++)
		{
			var t = _tmp[kI2] as SimUnit;
			if(!t.alive || !_elevated(t))
				continue;
			var d = t.pos.distance_to(u.pos) - t.radius;
			if((d > reach) || ((!(d < bd)) && !((d == bd) && (t.id < best.id))))
				continue;
			best = t;
			bd = d;
		}
		return best;
	}

	/// <summary>
	/// Needs a sap def, a live, built, hostile building with earth_kind 0, and at least one of its
	/// classes listed in the def.
	/// </summary>
	public static bool can_sap(SimWorld w, SimUnit u, SimEntity b)
	{
		if(u.sap_def.is_empty() || !(b is SimBuilding) || !b.alive || !w.is_enemy(u.team, b.team))
			return false;
		var bl = b as SimBuilding;
		if(!bl.built || bl.earth_kind != 0L)
			return false;
		var ok = A(u.sap_def.get(akl.Bc(), new GdArray()));
		for(int kI = 0; kI < ok.Count; kI++)
		{
			var c = ok[kI];
			if(bl.classes.has(c))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Walks in like a ladder unit. Sappers beyond the per-building cap (default 4) idle, and a new
	/// team starts progress from zero.
	/// </summary>
	public void update_sapper(SimUnit u, SimBuilding b)
	{
		var reach = F(u.sap_def.get(akl.Lr(), 1.0));
		if(b.edge_distance(u.pos) - u.radius > reach)
		{
			u.activity = 1L;
			if(w.ai.follow(u, b.closest_point(u.pos), 0.0) && b.edge_distance(u.pos) - u.radius > reach + 0.5)
			{
				u.target_id = 0L;
				u.order = 0L;
			}
			return;
		}
		var p = b.closest_point(u.pos);
		if(p.distance_squared_to(u.pos) > 0.0001)
			u.facing = DetMath.angle(p - u.pos);
		var here = I(_diggers.get(b.id, 0L));
		if(here >= I(u.sap_def.get(akl.zV(), 4L)))
		{
			u.activity = 0L;
			return;
		}
		_diggers[b.id] = here + 1L;
		u.activity = 8L;
		if(b.sap_team != u.team)
		{
			b.sap = 0.0;
			b.sap_mark = 0L;
			b.sap_team = (long)u.team;
		}
		// Progress is normalised by max_hp: the default 18 on a 360-hp building adds 0.05 per
		// second per digger, so a lone digger needs 20 seconds.
		b.sap += F(u.sap_def.get(akl.Yu(), 18.0)) / maxf(b.max_hp, 1.0) * w.dt;
		b.sap_tick = w.tick;
		if(!sapped.has(b))
			sapped.append(b);
		// Emits a progress event each time sap crosses a multiple of q (default 0.25, floor 0.05).
		var q = maxf(F(cfg.get(akl.zv(), 0.25)), 0.05);
		var mark = I(b.sap / q);
		if(mark > b.sap_mark)
		{
			b.sap_mark = mark;
			w.emit_team((long)b.team, new GdDict
			{
				{ akl.cX(), akl.zW() },
				{ akl.db(), b.id },
				{ akl.bx(), b.pos.x },
				{ akl.gn(), b.pos.y },
				{ akl.NO(), snappedf(minf(b.sap, 1.0), 0.01) }
			});
		}
		if(b.sap >= 1.0)
		{
			w.emit_public(new GdDict
			{
				{ akl.cX(), akl.zw() },
				{ akl.db(), b.id },
				{ akl.bx(), b.pos.x },
				{ akl.gn(), b.pos.y },
				{ akl.Ep(), b.owner }
			});
			// Sap state is cleared before the kill, which is credited to the sapper's owner.
			_clear_sap(b, false);
			w.kill(b, u.owner, true);
		}
	}

	/// <summary>
	/// Any number of units can counter-dig, and progress at or below zero clears the sap with a
	/// notice.
	/// </summary>
	public void countermine(SimUnit u, SimBuilding b)
	{
		u.activity = 8L;
		b.sap -= F(cfg.get(akl.zX(), 15.0)) / maxf(b.max_hp, 1.0) * w.dt;
		if(b.sap <= 0.0)
			_clear_sap(b, true);
	}

	public void _clear_sap(SimBuilding b, bool tell)
	{
		// Whether a team held the sap, which decides, together with tell and the building being
		// alive, if a zero-progress event is sent.
		var was = b.sap_team >= 0L;
		b.sap = 0.0;
		b.sap_team = -1L;
		b.sap_mark = 0L;
		sapped.erase(b);
		if(tell && was && b.alive)
			w.emit_team((long)b.team, new GdDict
			{
				{ akl.cX(), akl.zW() },
				{ akl.db(), b.id },
				{ akl.bx(), b.pos.x },
				{ akl.gn(), b.pos.y },
				{ akl.NO(), 0.0 }
			});
	}

	public void _update_sap()
	{
		// Progress untouched for more than two seconds' worth of ticks decays each tick; dead
		// buildings are simply dropped.
		var stale = w.tick_rate * 2L;
		var rate = F(cfg.get(akl.zx(), 0.005)) * w.dt;
		var sc = sapped.duplicate();
		for(int kI = 0; kI < sc.Count; kI++)
		{
			var b = sc[kI];
			if(!b.alive)
				sapped.erase(b);
			else if(w.tick - b.sap_tick > stale)
			{
				b.sap -= rate;
				if(b.sap <= 0.0)
					_clear_sap(b, true);
			}
		}
	}

	/// <summary>
	/// Returns akl.f() after pouring, or another akl code when there is no pitch def or the
	/// building is unbuilt, a required tech is missing, or the cooldown is still running.
	/// </summary>
	public string pour_pitch(SimBuilding b)
	{
		var pit = Dn(b.def.get(akl.mM(), new GdDict()));
		if(pit.is_empty() || !b.built)
			return akl.zY();
		var need = S(pit.get(akl.jj(), akl.f()));
		if(need != akl.f() && !w.players[(int)(long)b.owner].techs.has(need))
			return akl.Nz();
		if(w.tick < b.pitch_ready)
			return akl.gq();
		// The cooldown in seconds becomes ticks: 60 at a tick_rate of 20 is 1200 ticks.
		b.pitch_ready = w.tick + I(F(pit.get(akl.ga(), 60.0)) * w.tick_rate);
		var range = F(pit.get(akl.CE(), 4.0));
		_tmp.clear();
		// The radius is padded by 0.75 of the longer side plus 1, so the edge-distance filter
		// below sees units all around a large building.
		w.unit_hash.query(b.pos, range + maxf(b.rect.size.x, b.rect.size.y) * 0.75 + 1.0, _tmp);
		var e = new List<SimUnit>();
		for(int kI = 0; kI < _tmp.Count; kI++)
		{
			var t = _tmp[kI] as SimUnit;
			if(t.alive && t.garrison_id == 0L && !t.airborne() && w.is_enemy(b.team, t.team) && b.edge_distance(t.pos) - t.radius <= range)
				e.append(t);
		}
		var dmg = F(pit.get(akl.be(), 40.0));
		var burn_until = w.tick + I(F(pit.get(akl.gV(), 5.0)) * w.tick_rate);
		var slow = F(pit.get(akl.PO(), 1.0));
		for(int kI2 = 0; kI2 < e.Count; kI2++)
		{
			var v = e[kI2];
			var cmul = SimStakes._class_mult(Dn(pit.get(akl.qA(), new GdDict())), v.classes);
			w.deal_damage(v, new GdDict
			{
				{ akl.Bh(), akl.It() },
				{ akl.be(), dmg * cmul }
			}, new GdDict(), (long)b.owner, (long)b.id);
			if(!v.alive)
				continue;
			// The later burn end is kept and burn_dps is overwritten. An expired slow is replaced,
			// while an active one keeps the stronger, smaller multiplier.
			v.burn_until = maxi(v.burn_until, burn_until);
			v.burn_dps = F(pit.get(akl.hA(), 5.0)) * cmul;
			v.burn_owner = (long)b.owner;
			v.slow_mult = w.tick >= v.slow_until ? slow : minf(v.slow_mult, slow);
			v.slow_until = maxi(v.slow_until, burn_until);
			if(!burning.has(v))
				burning.append(v);
		}
		w.emit_public(new GdDict
		{
			{ akl.cX(), akl.mM() },
			{ akl.db(), b.id },
			{ akl.Ep(), b.owner },
			{ akl.bx(), b.pos.x },
			{ akl.gn(), b.pos.y },
			{ akl.hx(), range },
			{ akl.gZ(), b.pitch_ready },
			{ akl.af(), (long)e.Count }
		});
		return akl.f();
	}

	/// <summary>
	/// Drops dead units and expired burns; the rest take burn_dps once every tick_rate ticks,
	/// staggered by id.
	/// </summary>
	public void _update_burning()
	{
		var scan = burning.duplicate();
		for(int kI = 0; kI < scan.Count; kI++)
		{
			var u = scan[kI];
			if(!u.alive || !(w.tick < u.burn_until))
			{
				burning.erase(u);
				continue;
			}
			if((w.tick + u.id) % w.tick_rate == 0L)
				w.deal_damage(u, new GdDict
				{
					{ akl.Bh(), akl.It() },
					{ akl.be(), u.burn_dps }
				}, new GdDict(), u.burn_owner, 0L);
		}
	}
}
