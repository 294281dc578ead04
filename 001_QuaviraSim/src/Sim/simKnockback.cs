using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

/*
 * Forced displacement: a unit struck by a knockback effect, or caught in an area blast,
 * flies along the impact vector on a ballistic arc to a free cell. It takes fall damage
 * when the drop is above a safe height, and it stays down (stunned) for a while after
 * landing. A garrisoned unit can be thrown off its wall. Weight scales the distance,
 * heavy classes fly a shorter way and immune classes never fly. A unit that cannot be
 * thrown where it stands can still be toppled.
 *
 * While airborne, the unit's position interpolates from takeoff to the landing spot, and
 * its altitude follows the arc.
 *
 * Included in the state hash.
 */

public class SimKnockback
{
	public SimWorld w = null;

	public double gravity = 14.0;
	public double safe_m = 2.5;
	public double fall_per_m = 0.05;
	public double fall_max = 0.7;
	public double down_s = 1.0;
	public double down_per_m = 0.06;
	public double min_m = 1.0;
	public double max_search_m = 6.0;
	public double heavy_mult = 0.5;
	public GdArray heavy_classes = new() { (object)Classes.WARG };
	public GdArray immune_classes = new() { (object)Classes.IMMUNE, (object)Classes.GOLEM, (object)Classes.NEKROLORD, (object)Classes.SPIRIT_CORRUPTER };
	public GdDict tiers = new GdDict();
	public GdDict flights = new GdDict();
	public long launches = 0;
	public long landings = 0;
	public long wall_throws = 0; // launches off a wall (garrison men thrown down), see fling(wall_ok)
	public long topples = 0; // immovable units knocked down (topple, below)
	public GdArray _tmp = new GdArray();

	public SimKnockback(SimWorld world)
	{
		w = world;
		GdDict rules = G.Dn(w.rules.get((object)"knockback", new GdDict()));
		gravity = G.F(rules.get((object)"gravity", gravity));
		safe_m = G.F(rules.get((object)"fall_safe_m", safe_m));
		fall_per_m = G.F(rules.get((object)"fall_damage_per_m", fall_per_m));
		fall_max = G.F(rules.get((object)"fall_max_fraction", fall_max));
		down_s = G.F(rules.get((object)"down_base_s", down_s));
		down_per_m = G.F(rules.get((object)"down_per_m", down_per_m));
		min_m = G.F(rules.get((object)"min_distance_m", min_m));
		max_search_m = G.F(rules.get((object)"max_search_m", max_search_m));
		heavy_mult = G.F(rules.get((object)"heavy_distance_mult", heavy_mult));
		heavy_classes = G.A(rules.get((object)"heavy_classes", heavy_classes));
		immune_classes = G.A(rules.get((object)"immune_classes", immune_classes));
		tiers = G.D(rules.get((object)"tiers", new GdDict()));
	}

	// ---- queries ----

	public double weight(SimUnit v)
	{
		// 0 = cannot be thrown: air units, carts, units with an impetus, ladder carriers
		// and immune-class targets.
		if (v.is_air || v.is_cart || v.def.has((object)"impetus") || !v.ladder_def.is_empty())
			return 0.0;
		foreach (object c in immune_classes)
			if (v.classes.has(c))
				return 0.0;
		// Lighter units fly farther: weight is the inverse of mass, and a mass below 1 is treated
		// as 1, so weight is never above 1.
		double weight = 1.0 / G.maxf(v.mass, 1.0);
		// heavy classes are thrown a shorter distance
		foreach (object c in heavy_classes)
			if (v.classes.has(c))
			{
				weight *= heavy_mult;
				break;
			}
		return weight;
	}

	public GdDict tier(object k)
	{
		if (k is GdDict d)
			return d;
		if (k is string s && tiers.has((object)s))
			return (GdDict)tiers[(object)s];
		return new GdDict();
	}

	public bool flying(SimUnit v)
	{
		return w.tick < v.kb_land;
	}

	public bool down(SimUnit v)
	{
		return w.tick < v.kb_until;
	}

	// ---- throws ----

	/// <summary>
	/// Throws `v` `dist` m away from `from` on a ballistic arc lifted by `lift` m. The arc
	/// starts at 0 (or at the wall-top altitude for a garrison man) and ends on the ground
	/// at the landing spot. The body interpolates over that flight; on landing the unit
	/// takes its fall damage and down time.
	/// </summary>
	public bool fling(SimUnit v, Vec2 from, double dist, double lift, long killer, long src_id = 0, bool wall_ok = true)
	{
		// not while sheltered, climbing or already in the air
		if (!(v.alive && v.shelter_id == 0 && !(v.climb_t > 0.0)) || flights.has(v.id))
			return false;
		if (v.sw_planted && w.combat.vet_unmovable(v))
			return false;
		// pounce is a held grapple: a pounced unit is pinned, not airborne
		if (!v.pounce_def.is_empty() && w.pounce.pinned(v))
			return false;
		// a unit held by a rope is never thrown
		if (!v.rope_def.is_empty() && w.rope.busy(v))
			return false;
		// a unit carried by a raptor is never thrown
		if (w.raptors != null && w.raptors.carried.has(v.id))
			return false;
		double weight = this.weight(v);
		if (weight <= 0.0)
			return false;
		bool wall = v.garrison_id != 0;
		if (wall && !wall_ok)
			return false;
		// Distance scales with weight: a throw of 4 m on a mass-2 unit gives 2 m; anything shorter
		// than min_m is not a throw at all.
		double d = dist * weight;
		if (d < min_m)
			return false;
		Vec2 dir = v.pos - from;
		// A zero-length push direction (thrown from its own spot) falls back to a fixed direction
		// derived from the unit id, so replays pick the same direction on every machine.
		dir = dir.length_squared() > 0.0001 ? dir.normalized() : DetMath.dir(G.F(v.id % 628) * 0.01);
		long team = w.nav_team(v);
		Vec2 land = this._landing(team, v.pos, dir, d, wall);
		if (land.x < 0.0)
			return false;
		double alt0 = wall ? v.altitude : 0.0;
		long wall_id = 0;
		if (wall)
		{
			wall_id = v.garrison_id;
			// Must come after the landing search, which still treats the unit as on the wall, and
			// before altitude is set, so a failed search leaves the man garrisoned.
			this._off_wall(v); // leaves the wall the instant it is launched
		}
		// flight time under gravity: rise to the apex, then fall to the ground
		double fly = G.maxf(lift * weight, 0.0);
		double up = G.sqrt(2.0 * this.gravity * fly);
		// Time to land from the apex plus the rise time: with gravity 14, lift 1 m and alt0 0, up
		// is about 5.29 m/s and secs is about 0.76. A wall throw starts at alt0 above ground, so
		// the fall leg is longer than the rise.
		double secs = (up + G.sqrt(up * up + 2.0 * this.gravity * alt0)) / this.gravity;
		// At least two ticks of flight, so that update_unit sees one airborne tick before landing
		// and t1 - t0 is never zero in its lerp.
		long ticks = G.maxi(G.roundi(secs * G.F(w.tick_rate)), 2L);
		double dt = G.F(ticks) * w.dt;
		// fixed vertical accel for the rounded flight time: landing hits the ground exactly
		double e = 2.0 * (alt0 + up * dt) / (dt * dt);
		double apex = alt0 + fly;
		long due = w.tick + ticks;
		v.kb_land = due;
		// Down time grows with the apex: with down_s 1.0, down_per_m 0.06 and a 5 m apex that is
		// 1.3 s after landing.
		v.kb_until = due + G.maxi(G.roundi((down_s + down_per_m * apex) * G.F(w.tick_rate)), 1L);
		v.altitude = alt0;
		v.clear_path();
		flights[(object)v.id] = (object)new GdDict() {
			{ "from", v.pos }, { "land", land }, { "t0", w.tick }, { "t1", due },
			{ "alt0", alt0 }, { "up", up }, { "e", e }, { "apex", apex }, { "killer", killer },
			{ "src", src_id }
		};
		launches++;
		if (wall)
			wall_throws++;
		w.emit_public(new GdDict() {
			{ "type", "knockback" }, { "id", v.id }, { "sx", v.pos.x }, { "sy", v.pos.y },
			{ "bx", land.x }, { "by", land.y }, { "alt0", alt0 }, { "up", up },
			{ "e", e }, { "t0", w.tick }, { "t1", due },
			{ "stun_until", v.kb_until }, { "wall", wall_id }
		});
		return true;
	}

	/// <summary>
	/// Plain drop to the ground from the unit's current altitude, where it stands (or on
	/// the nearest open cell if that spot is blocked). `fall_mult` scales the fall damage,
	/// `fall_cap` caps it; `src_id` is the source of the drop.
	/// </summary>
	public bool drop(SimUnit v, long killer, long src_id, double fall_mult, double fall_cap)
	{
		if (!v.alive || flights.has(v.id))
			return false;
		long team = w.nav_team(v);
		Vec2 land = v.pos;
		if (!this._free(team, land))
			land = w.nav.cell_center(w.nav.nearest_open(team, w.nav.to_cell(v.pos), 3L));
		double alt0 = G.maxf(v.altitude, 0.0);
		// Fall time from rest, sqrt(2h/g); with h 0 the two-tick minimum still applies and e
		// becomes 0.
		long tk = G.maxi(G.roundi(G.sqrt(2.0 * alt0 / this.gravity) * G.F(w.tick_rate)), 2L);
		double secs = G.F(tk) * w.dt;
		double e = 2.0 * alt0 / (secs * secs);
		long due = w.tick + tk;
		v.kb_land = due;
		v.kb_until = due + G.maxi(G.roundi((down_s + down_per_m * alt0) * G.F(w.tick_rate)), 1L);
		v.clear_path();
		flights[(object)v.id] = (object)new GdDict() {
			{ "from", v.pos }, { "land", land }, { "t0", w.tick }, { "t1", due },
			{ "alt0", alt0 }, { "up", 0.0 }, { "e", e }, { "apex", alt0 }, { "killer", killer },
			{ "src", src_id }, { "fall_mult", fall_mult }, { "fall_cap", fall_cap }
		};
		launches++;
		w.emit_public(new GdDict() {
			{ "type", "knockback" }, { "id", v.id }, { "sx", v.pos.x }, { "sy", v.pos.y },
			{ "bx", land.x }, { "by", land.y }, { "alt0", alt0 }, { "up", 0.0 },
			{ "e", e }, { "t0", w.tick }, { "t1", due },
			{ "stun_until", v.kb_until }, { "wall", 0L }
		});
		return true;
	}

	/// <summary>
	/// Drops `v` from height `h0` (m), drifting at least 0.5 m along `dir`, and records
	/// the flight. `fpm` / `fmax` replace the fall damage per metre and its cap.
	/// </summary>
	public void drop_from(SimUnit v, double h0, Vec2 dir, double drift, long killer, long src_id, double fpm, double fmax)
	{
		// Cleared first so an earlier stun or flight end does not linger if this unit was already
		// knocked.
		v.kb_land = 0;
		v.kb_until = 0;
		h0 = G.maxf(h0, 0.0);
		long team = w.nav_team(v);
		// Passing on_wall true lets the drop land past walls from its start, and the drift is
		// never under 0.5 m.
		Vec2 land = this._landing(team, v.pos, dir, G.maxf(drift, 0.5), true);
		if (land.x < 0.0)
			land = v.pos;
		double secs = G.sqrt(2.0 * h0 / this.gravity);
		long ticks = G.maxi(G.roundi(secs * G.F(w.tick_rate)), 2L);
		double dt = G.F(ticks) * w.dt;
		double alt0 = h0;
		double e = 2.0 * h0 / (dt * dt);
		long due = w.tick + ticks;
		v.kb_land = due;
		v.kb_until = due + G.maxi(G.roundi((down_s + down_per_m * h0) * G.F(w.tick_rate)), 1L);
		v.altitude = h0;
		v.clear_path();
		flights[(object)v.id] = (object)new GdDict() {
			{ "from", v.pos }, { "land", land }, { "t0", w.tick }, { "t1", due },
			{ "alt0", alt0 }, { "up", 0.0 }, { "e", e }, { "apex", h0 }, { "killer", killer },
			{ "src", src_id }, { "fall_per_m", fpm }, { "fall_max", fmax }
		};
		launches++;
		w.emit_public(new GdDict() {
			{ "type", "knockback" }, { "id", v.id }, { "sx", v.pos.x }, { "sy", v.pos.y },
			{ "bx", land.x }, { "by", land.y }, { "alt0", alt0 }, { "up", 0.0 },
			{ "e", e }, { "t0", w.tick }, { "t1", due },
			{ "stun_until", v.kb_until }, { "wall", 0L }
		});
	}

	// ---- area blasts ----

	/// <summary>
	/// Knockback area: every living unit of an enemy team whose edge is within `r` of
	/// `center` is hit with s = 1 - distance / r, i.e. thrown `dist` * s along the ray
	/// from `center`, with `lift` * s m of lift. Returns the count launched.
	/// </summary>
	public long blast(Vec2 center, double r, double dist, double lift, long killer, long src_id, long team, double min_s = 0.0, double wall_min_s = 0.0, double stagger_s = 0.0)
	{
		// gather from every enemy team, then handle in ascending id order
		this._tmp.clear();
		foreach (object key in w.team_hash.keys())
		{
			if (w.is_enemy(team, G.I(key)))
				(w.team_hash[key] as SpatialHash).query(center, r + 2.0, this._tmp);
		}
		GdArray hits = new GdArray((IEnumerable<object>)this._tmp);
		// Hits are handled in id order so every peer applies the same throws in the same sequence,
		// whatever order the spatial hash returned.
		hits.sort_custom<object>((a, b) => ((SimEntity)a).id < ((SimEntity)b).id);
		long launched = 0;
		for (int i = 0; i < hits.Count; i++)
		{
			if (!(hits[i] is SimUnit v) || !v.alive || v.shelter_id != 0 || v.airborne())
				continue;
			// The hash holds entities of each enemy team, but a unit's team can differ from its
			// hash bucket, so the team is checked again.
			if (!w.is_enemy(team, v.team))
				continue;
			double dist3 = G.maxf(v.pos.distance_to(center) - v.radius, 0.0);
			if (dist3 > r)
				continue;
			// Strength falls linearly from 1 at the centre to 0 at the edge; a unit 1 m inside a 4
			// m blast gets 0.75.
			if (this.hit(v, center, 1.0 - G.clampf(dist3 / G.maxf(r, 0.001), 0.0, 1.0), dist, lift, killer, src_id, min_s, wall_min_s, stagger_s))
				launched++;
		}
		return launched;
	}

	/// <summary>
	/// Knockback on one target with strength `s`: `min_s` (or `wall_min_s` for a garrison
	/// man) gates the throw itself, and the optional stagger slows whoever is left
	/// standing. Returns whether the victim was thrown.
	/// </summary>
	public bool hit(SimUnit v, Vec2 center, double s, double dist, double lift, long killer, long src_id, double min_s, double wall_min_s, double stagger_s)
	{
		if (!v.alive)
			return false;
		double need = v.garrison_id != 0 ? wall_min_s : min_s;
		// A garrison man needs the stricter wall_min_s before he can be thrown off.
		if (s >= need && fling(v, center, dist * s, lift * s, killer, src_id))
			return true;
		// Wall defenders are never staggered.
		if (stagger_s > 0.0 && v.garrison_id == 0)
			this.stagger(v, stagger_s, 0.4); // slowed to 40% speed
		return false;
	}

	/// <summary>
	/// Knockback from an effect template `k` (dist, lift, min_s, wall_min_s, stagger):
	/// moves `v` away from `from` with strength `s`, as in hit.
	/// </summary>
	public bool knock(SimUnit v, Vec2 from, double s, GdDict k, long killer = -1, long src_id = 0)
	{
		if (k.is_empty() || v == null || !v.alive || v.is_air)
			return false;
		return this.hit(v, from, s, G.F(k.get((object)"dist", 2.0)), G.F(k.get((object)"lift", 1.0)), killer, src_id, G.F(k.get((object)"min_s", 0.0)), G.F(k.get((object)"wall_min_s", 2.0)), G.F(k.get((object)"stagger", 0.0)));
	}

	// ---- topple ----

	/// <summary>
	/// Knocks `v` down where it stands without a flight: it lies stunned for `secs`.
	/// Not while already down, garrisoned, sheltered, climbing, flying or pinned.
	/// </summary>
	public bool topple(SimUnit v, double secs)
	{
		if (!(v.alive && v.shelter_id == 0 && v.garrison_id == 0 && !(v.climb_t > 0.0)) || flights.has(v.id))
			return false;
		if (this.down(v))
			return false;
		if (v.sw_planted && w.combat.vet_unmovable(v))
			return false;
		if (!v.pounce_def.is_empty() && w.pounce.pinned(v))
			return false;
		if (this.weight(v) <= 0.0)
			return false;
		// kb_land equals the current tick, so flying() is already false and only down() holds.
		v.kb_land = w.tick;
		v.kb_until = w.tick + G.maxi(G.roundi(secs * G.F(w.tick_rate)), 1L);
		v.clear_path();
		this.topples++;
		w.emit_public(new GdDict() {
			{ "type", "knockback" }, { "id", v.id }, { "sx", v.pos.x }, { "sy", v.pos.y },
			{ "bx", v.pos.x }, { "by", v.pos.y }, { "alt0", 0.0 }, { "up", 0.0 },
			{ "e", gravity }, { "t0", w.tick }, { "t1", w.tick },
			{ "stun_until", v.kb_until }, { "wall", 0L }
		});
		return true;
	}

	// ---- stun ----

	/// <summary>
	/// Slows `v` to `mult` of its speed for `secs`, unless a longer slow is already running.
	/// </summary>
	public void stagger(SimUnit v, double secs, double mult)
	{
		long until = w.tick + G.I(secs * w.tick_rate);
		// A shorter stagger never cuts short a longer running one, nor changes its multiplier.
		if (until > v.slow_until)
		{
			v.slow_until = until;
			v.slow_mult = mult;
		}
	}

	// ---- landing search ----

	/// <summary>
	/// Landing spot: the full throw along `dir`, then alternately shorter and longer in
	/// 0.5 m steps until it is a free cell inside the map. A unit never lands walled off
	/// from where it started, unless it is thrown from a wall.
	/// </summary>
	public Vec2 _landing(long team, Vec2 start, Vec2 dir, double d, bool on_wall)
	{
		Vec2 size = w.map.world_size();
		long steps = G.I(this.max_search_m / 0.5) * 2L;
		for (long i = 0L; i <= steps; i++)
		{
			// Search order for i = 0, 1, 2, 3, 4: d, d - 0.5, d + 0.5, d - 1.0, d + 1.0, so the
			// nearest lengths to the full throw are tried first; with max_search_m 6 that is 25
			// tries.
			double L = d + G.F(i + 1L >> 1) * 0.5 * (i % 2L == 0L ? 1.0 : -1.0);
			if (L < 0.5)
				continue;
			Vec2 spot = start + dir * L;
			// Keeps the landing 0.6 m inside the map edge, so a clamped spot can sit off the throw
			// line.
			spot = new Vec2(G.clampf(spot.x, 0.6, size.x - 0.6), G.clampf(spot.y, 0.6, size.y - 0.6));
			if (!this._free(team, spot))
				continue;
			if (!on_wall && !this._line_free(team, start, spot))
				continue;
			return spot;
		}
		// no free spot along the throw: land on the nearest open cell instead
		Vec2i oc = this.w.nav.nearest_open(team, this.w.nav.to_cell(start + dir * d), 3L);
		Vec2 oc_spot = this.w.nav.cell_center(oc);
		if (_free(team, oc_spot) && (on_wall || _line_free(team, start, oc_spot)))
			return oc_spot;
		// Negative coordinates mark "no landing"; callers test land.x < 0.
		return new Vec2(-1f, -1f);
	}

	/// <summary>Passable for `team` and the cell is not marked as occupied.</summary>
	public bool _free(long team, Vec2 p)
	{
		if (w.nav.blocked(team, p))
			return false;
		Vec2i c = w.nav.to_cell(p);
		// Cells holding this sentinel in the occupancy grid count as taken.
		return w.nav.occ[(int)(c.y * w.nav.w + c.x)] != NavGrid.WATER;
	}

	/// <summary>Every cell from `a` to `b` passable for a unit of `team`.</summary>
	public bool _line_free(long team, Vec2 a, Vec2 b)
	{
		List<Vec2i> line = NavGrid.line_cells(w.nav.to_cell(a), w.nav.to_cell(b));
		for (int i = 0; i < line.Count; i++)
		{
			if (w.nav.blocked_cell(team, line[i]))
				return false;
		}
		return true;
	}

	/// <summary>Remove a man from his wall the instant he is launched.</summary>
	public void _off_wall(SimUnit v)
	{
		if (w.entities.get((object)v.garrison_id, null) is SimBuilding g)
			g.garrison.erase(v.id);
		w.wallwalk.unclaim(v);
		v.garrison_id = 0;
		v.garrison_target = 0;
		v.wall_exit = false;
		v.wall_path.clear();
		v.order = 0;
		v.target_id = 0;
		v.auto_target = false;
	}

	// ---- per-tick integration ----

	/// <summary>Move one unit along its flight parabola; land it if its time is up.</summary>
	public void update_unit(SimUnit u)
	{
		// Airborne units do nothing else this tick.
		u.activity = 0L;
		GdDict f = G.D(this.flights.get((object)u.id, new GdDict()));
		if (f.is_empty())
			return;
		long t0 = G.I(f[(object)"t0"]);
		long t1 = G.I(f[(object)"t1"]);
		if (w.tick < t1)
		{
			long e = w.tick - t0;
			u.pos = ((Vec2)f[(object)"from"]).lerp((Vec2)f[(object)"land"], G.F(e) / G.F(t1 - t0));
			double elapsed = G.F(e) * w.dt;
			// Clamped at 0 because tick rounding can push the formula slightly below ground.
			u.altitude = G.maxf(G.F(f[(object)"alt0"]) + G.F(f[(object)"up"]) * elapsed - 0.5 * G.F(f[(object)"e"]) * elapsed * elapsed, 0.0);
		}
		else
			this._land(u, f);
	}

	/// <summary>Landing: drop the flight state and pay the fall damage.</summary>
	public void _land(SimUnit u, GdDict f)
	{
		this.flights.erase((object)u.id);
		this.landings++;
		u.pos = (Vec2)f[(object)"land"];
		u.altitude = 0.0;
		u.clear_path();
		// A unit with no order takes its landing spot as its new goal and leash centre, so it does
		// not walk back to where it was thrown from.
		if (u.order == 0)
		{
			u.goal = u.pos;
			u.leash_origin = u.pos;
		}
		// Damage fraction of max hp: (apex - safe_m) * per-metre * multiplier, clamped to the cap.
		// With apex 6, safe 2.5, 0.05 per m: 0.175. Per-flight values from drop and drop_from
		// override the defaults.
		double drop = G.clampf((G.F(f[(object)"apex"]) - this.safe_m) * G.F(f.get((object)"fall_per_m", this.fall_per_m)) * G.F(f.get((object)"fall_mult", 1.0)), 0.0, G.F(f.get((object)"fall_cap", f.get((object)"fall_max", this.fall_max))));
		if (drop <= 0.0)
			return;
		double dmg = u.max_hp * drop;
		long killer = G.I(f[(object)"killer"]);
		u.hp -= dmg;
		// fall damage stat of the faller's owner
		if (u.owner < w.players.size())
		{
			GdDict pstats = w.players[(int)u.owner].stats;
			// This killer value is booked as friendly fall damage.
			string key = killer == 254L ? "friendly_fall_damage" : "fall_damage";
			pstats[(object)key] = G.vadd(pstats[(object)key], dmg);
		}
		if (u.hp <= 0.0)
			w.kill(u, killer, true);
	}

	/// <summary>Drop stale flight entries for units that died aloft.</summary>
	public void update()
	{
		if (this.flights.is_empty())
			return;
		// Erasing while iterating relies on keys() returning a separate collection.
		foreach (object key in this.flights.keys())
		{
			if (!(this.w.entities.get(key, null) is SimEntity v) || !v.alive)
				this.flights.erase(key);
		}
	}

	public void hash_into(List<double> f)
	{
		// nothing to hash until something was thrown or toppled
		if (this.launches == 0L && this.flights.is_empty() && this.topples == 0L)
			return;
		f.append((double)this.launches);
		f.append((double)this.landings);
		f.append((double)this.wall_throws);
		f.append((double)this.flights.size());
		// Only id and landing tick go into the hash per flight; positions follow from them.
		foreach (object key in this.flights.keys())
		{
			f.append(G.I(key));
			f.append(G.I(G.D(this.flights[key])[(object)"t1"]));
		}
		if (this.topples > 0L)
			f.append((double)this.topples);
	}
}
