/*
 * Runs leaping pounces and projectile-caused holds for the registered units. Each tick,
 * update_unit counts down the unit's cooldown. It then steps an active flight, keeps a valid hold,
 * or picks a target and launches a leap. Flights sit in `flights`, keyed by unit id, until _land
 * removes them and deals area damage and knockback at the landing spot. Holds start in
 * on_projectile_hit and end in _release, which opens a grace window before the unit can be held
 * again.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

public class SimPounce {
	public SimWorld w = null;
	public List<SimUnit> lions = new List<SimUnit>();
	public GdDict flights = new GdDict();
	/// <summary>
	/// Running totals of leaps launched, enemies hit on landing and holds applied, written out by
	/// hash_into.
	/// </summary>
	public long leaps = 0, hits = 0, holds = 0;
	/// <summary>
	/// Scratch buffer shared by the spatial queries in _target and _land, and cleared before each
	/// use.
	/// </summary>
	public GdArray _tmp = new GdArray();

	public SimPounce(SimWorld world) {
		w = world;
	}

	public void register(SimUnit u) {
		lions.append(u);
	}

	/// True if the unit is mid-leap or held.
	public bool pinned(SimUnit u) {
		return flights.has(u.id) || u.held_until > w.tick;
	}

	/// True if `u` can be held: alive, not airborne in a leap, not already held.
	public bool chain_target(SimUnit u) {
		return u.alive && !flights.has(u.id) && u.held_until <= w.tick;
	}

	/// <summary>
	/// Returns true when the unit spent this tick flying, held or launching, and false otherwise.
	/// </summary>
	public bool update_unit(SimUnit u) {
		GdDict pd = u.pounce_def;
		if (u.pounce_cd > 0.0)
			u.pounce_cd = G.maxf(u.pounce_cd - w.dt, 0.0);
		if (flights.has(u.id)) {
			_fly(u, G.D(flights[u.id]));
			return true;
		}
		// An expired hold, or one whose holder is no longer valid, is released here. The unit then
		// falls through, so it may pounce on this same tick.
		if (u.held_by != 0) {
			if (u.held_until > w.tick && _holder_ok(u)) {
				u.activity = 3L;
				return true;
			}
			_release(u);
		}
		// With a cooldown setting of 5, the cadence check below lets unit 3 search only on ticks
		// where tick+3 is a multiple of 5, such as 12 or 17, which spreads units' searches across
		// ticks.
		if (u.pounce_cd > 0.0 || u.garrison_id != 0 || u.climb_t > 0.0
				|| u.shelter_id != 0)
			return false;
		// Cadence check before any spatial query.
		if ((w.tick + u.id) % G.maxi(G.I(pd.get("cooldown", 5L)), 1L) != 0)
			return false;
		GdDict t = _target(u);
		if (t.is_empty())
			return false;
		_leap(u, (SimUnit)t["unit"], (Vec2)t["to"]);
		return true;
	}

	/// <summary>
	/// Drops dead units from the roster and discards any flight entry they still had.
	/// </summary>
	public void update() {
		if (lions.is_empty())
			return;
		List<SimUnit> keep = new List<SimUnit>();
		for (int i = 0; i < lions.Count; i++) {
			SimUnit u = lions[i];
			if (u.alive)
				keep.append(u);
			else
				flights.erase(u.id);
		}
		if (keep.Count != lions.Count)
			lions = keep; // amortized prune; copy only on death
	}

	// ── Targeting ─────────────────────────────────────────────────

	public bool _victim(object e, long team) {
		SimUnit u = e as SimUnit;
		return u != null && u.alive && !u.is_air && u.shelter_id == 0
			&& u.garrison_id == 0 && u.climb_t <= 0.0 && w.is_enemy(team, u.team)
			&& !u.def.has("fixed");
	}

	/// <summary>
	/// Returns {"unit", "to"} for the best victim and landing point, or an empty dict. The query
	/// radius is padded by cluster_r so that neighbours of edge candidates are counted.
	/// </summary>
	public GdDict _target(SimUnit u) {
		GdDict pd = u.pounce_def;
		double mind = G.F(pd.get("range_min", 4.0));
		double maxd = G.F(pd.get("range", 9.0));
		double cluster_r = G.F(pd.get("radius", 2.6));
		double thr = G.F(pd.get("threshold", 2.0));
		double iso = G.F(pd.get("isolated_weight", 1.5));
		double miss_back = G.F(pd.get("miss_back", 0.8));
		// Query every enemy team's hash.
		_tmp.clear();
		foreach (object tk in w.team_hash.keys()) {
			if (w.is_enemy(u.team, G.I(tk)))
				(w.team_hash[tk] as SpatialHash).query(u.pos, maxd + cluster_r + 1.0, _tmp);
		}
		if (_tmp.is_empty())
			return new GdDict();
		GdArray cands = new GdArray();
		for (int i = 0; i < _tmp.Count; i++) {
			object e = _tmp[i];
			if (_victim(e, u.team))
				cands.append(e);
		}
		// Sorting by id fixes the order. Only a strictly higher score replaces the best, so ties
		// go to the lower id.
		cands.sort_custom(new Func<object, object, bool>((a, c) =>
			((SimEntity)a).id < ((SimEntity)c).id));
		long nav_team = w.nav_team(u);
		GdDict best = new GdDict();
		double best_v = double.NegativeInfinity;
		for (int i = 0; i < cands.Count; i++) {
			SimUnit c = (SimUnit)cands[i];
			float d = c.pos.distance_to(u.pos);
			if (d < mind || d > maxd)
				continue;
			// Every candidate within cluster_r of c, c included, adds 1, or isolated_weight if its
			// attack has "slow". For example, c plus one slow neighbour gives 2.5, which passes
			// threshold 2. At distance 6 the score becomes 2.44, so nearer clusters win close
			// ties.
			double wgt = 0.0;
			for (int j = 0; j < cands.Count; j++) {
				SimUnit d2 = (SimUnit)cands[j];
				if (d2.pos.distance_to(c.pos) <= cluster_r)
					wgt += d2.attack.has("slow") ? iso : 1.0;
			}
			if (wgt < thr)
				continue;
			wgt -= d * 0.01;
			if (wgt <= best_v)
				continue;
			// Lands miss_back short of the victim on the pouncer's side, 0.8 by default.
			Vec2 dir = (c.pos - u.pos) / d;
			Vec2 land = c.pos - dir * miss_back;
			// Landing spot and leap path must be free for the unit's nav team.
			if (!w.knockback._free(nav_team, land) || !w.knockback._line_free(nav_team, u.pos, land))
				continue;
			best = new GdDict {
				["unit"] = c,
				["to"] = land,
			};
			best_v = wgt;
		}
		return best;
	}

	// Ballistic arc from u.pos to b with the configured peak height.
	public void _leap(SimUnit u, SimUnit v, Vec2 b) {
		GdDict pd = u.pounce_def;
		double peak = G.F(pd.get("peak", 1.6));
		double grav = w.knockback.gravity;
		// With grav 20 and peak 1.6, vz is 8 and airtime 2*vz/grav is 0.8 s, or 24 ticks at 30
		// ticks per second. The tick count is at least 2.
		double vz = G.sqrt(2.0 * grav * peak);
		long n = G.maxi(G.roundi(2.0 * vz / grav * G.F(w.tick_rate)), 2L);
		double T = G.F(n) * w.dt;
		// h0 equals 2*vz/T, the gravity that makes vz*T - h0*T²/2 zero. The arc _fly draws
		// therefore touches ground exactly on the rounded due tick.
		double h0 = 2.0 * vz * T / (T * T);
		long due = w.tick + n;
		u.kb_land = due;
		u.altitude = 0.0;
		u.clear_path();
		u.facing = DetMath.angle(b - u.pos);
		u.pounce_cd = G.F(pd.get("cooldown", 12.0));
		u.activity = 1L;
		flights[u.id] = new GdDict {
			["from"] = u.pos,
			["to"] = b,
			["tick0"] = w.tick,
			["due"] = due,
			["vz"] = vz,
			["g"] = h0,
			["lead"] = v.id,
		};
		leaps++;
		w.emit_public(new GdDict {
			["e"] = "pounce", ["id"] = u.id,
			["fx"] = u.pos.x, ["fy"] = u.pos.y, ["tx"] = b.x, ["ty"] = b.y,
			["ox"] = 0.0, ["vz"] = vz, ["g"] = h0,
			["tick0"] = w.tick, ["due"] = due, ["hit"] = due + 3L, ["src"] = 0L,
		});
	}

	/// <summary>
	/// Position moves linearly by the fraction of ticks elapsed, so tick0 100, due 124, tick 112
	/// places the unit halfway. Altitude never drops below zero, and from the due tick on the unit
	/// lands.
	/// </summary>
	public void _fly(SimUnit u, GdDict f) {
		long t0 = G.I(f["tick0"]);
		long due = G.I(f["due"]);
		u.activity = 1L;
		if (w.tick < due) {
			long k = w.tick - t0;
			u.pos = ((Vec2)f["from"]).lerp((Vec2)f["to"], G.F(k) / G.F(due - t0));
			double td = G.F(k) * w.dt;
			u.altitude = G.maxf(G.F(f["vz"]) * td - 0.5 * G.F(f["g"]) * td * td, 0.0);
			return;
		}
		_land(u, f);
	}

	public void _land(SimUnit u, GdDict f) {
		flights.erase(u.id);
		GdDict pd = u.pounce_def;
		Vec2 at = (Vec2)f["to"];
		u.pos = at;
		u.altitude = 0.0;
		u.clear_path();
		// A unit with order 0 takes the landing spot as its goal and leash origin.
		if (u.order == 0L) {
			u.goal = u.pos;
			u.leash_origin = u.pos;
		}
		double r = G.F(pd.get("radius", 2.6));
		double falloff = G.F(pd.get("falloff", 0.5));
		GdDict dmg = G.Dn(pd.get("damage", new GdDict()));
		GdDict kb = w.knockback.tier(pd.get("knock", SimConst.KB));
		// Snapshot victims before dealing damage.
		_tmp.clear();
		foreach (object tk in w.team_hash.keys()) {
			if (w.is_enemy(u.team, G.I(tk)))
				(w.team_hash[tk] as SpatialHash).query(at, r + 2.0, _tmp);
		}
		GdArray victims = new GdArray(_tmp);
		victims.sort_custom(new Func<object, object, bool>((a, c) =>
			((SimEntity)a).id < ((SimEntity)c).id));
		long hit = 0;
		for (int i = 0; i < victims.Count; i++) {
			object e = victims[i];
			if (!_victim(e, u.team))
				continue;
			SimUnit v = (SimUnit)e;
			// Distance to the edge of the victim's body.
			double adist = G.maxf(v.pos.distance_to(at) - v.radius, 0.0);
			if (adist > r)
				continue;
			w.deal_damage(v, dmg, G.Dn(pd.get("damage_bonus", new GdDict())),
				u.owner, u.id, at);
			hit++;
			if (!v.alive)
				continue;
			// Knockback strength runs from 1 at the impact point down to falloff at distance r.
			// With r 2.6, falloff 0.5 and adist 1.3, strength is 0.75. The 0.001 floor avoids
			// division by zero, and only units that survived the damage are knocked.
			double fall = 1.0 - G.clampf(adist / G.maxf(r, 0.001), 0.0, 1.0);
			w.knockback.knock(v, at, falloff + (1.0 - falloff) * fall, kb, u.owner, u.id);
		}
		hits += hit;
		// Follow up on the leap's target after landing.
		SimEntity tgt = w.entities.get(G.I(f["lead"]), null) as SimEntity;
		// The leap's victim becomes the attack target if it is still alive, unless the unit's
		// order is 3.
		if (tgt != null && tgt.alive && u.order != 3L)
			u.target_id = tgt.id;
		u.cooldown = 0.0;
		w.emit_public(new GdDict {
			["e"] = "pounce_land", ["id"] = u.id,
			["x"] = at.x, ["y"] = at.y, ["r"] = r, ["n"] = hit,
		});
	}

	// ── Holds from projectile hits ────────────────────────────────

	public void on_projectile_hit(SimUnit u, SimProjectile pr) {
		// Ice always holds, and predator attacks roll against a chance. That chance is read from
		// the unit's predator settings, then the attack, then defaults to 0.2. The unit is held
		// only when the roll is below the chance.
		bool ice = G.B(pr.attack.get("ice", false));
		if (!ice && !pr.attack.has("predator"))
			return;
		if (!chain_target(u) || w.tick < u.held_immune)
			return;
		GdDict hd = G.Dn(u.pounce_def.get("predator", new GdDict()));
		if (!ice) {
			double chance = G.F(hd.get("chance",
				pr.attack.get("chance", 0.2)));
			if (w.air.chain_roll(pr.source_id, G.I(pr.attack["predator"]), u.id) >= chance)
				return;
		}
		hold(u, pr.source_id, ice
			? G.F(hd.get("magic_secs", 5.0))
			: G.F(hd.get("stun_secs", 8.0)));
	}

	// Pin `u` in place for `secs`, held by `by`.
	public void hold(SimUnit u, long by, double secs) {
		// At 30 ticks per second, 8 seconds holds until tick + 240, and a hold never lasts less
		// than one tick.
		u.held_until = w.tick + G.maxi(G.roundi(secs * G.F(w.tick_rate)), 1L);
		u.held_by = by;
		u.clear_path();
		u.activity = 3L;
		holds++;
		w.emit_public(new GdDict {
			["e"] = "hold", ["id"] = u.id, ["by"] = by,
			["x"] = u.pos.x, ["y"] = u.pos.y, ["until"] = u.held_until,
		});
	}

	/// <summary>
	/// A unit holder must also pass SimAir.chain_anchored, while any other living entity keeps the
	/// hold.
	/// </summary>
	public bool _holder_ok(SimUnit u) {
		SimEntity h = w.entities.get(u.held_by, null) as SimEntity;
		return h != null && h.alive && (!(h is SimUnit) || SimAir.chain_anchored(h as SimUnit));
	}

	/// <summary>
	/// The grace period in seconds becomes ticks: 6 s at 30 ticks per second blocks new holds for
	/// 180 ticks.
	/// </summary>
	public void _release(SimUnit u) {
		w.emit_public(new GdDict { ["e"] = "release", ["id"] = u.id, ["by"] = u.held_by });
		u.held_immune = w.tick + G.roundi(G.F(
			G.Dn(u.pounce_def.get("predator", GdDict.Empty)).get("grace", 6.0)) * G.F(w.tick_rate));
		u.held_until = 0;
		u.held_by = 0;
	}

	// ── State hash ────────────────────────────────────────────────

	public void hash_into(List<double> f) {
		// Adds nothing until pounce units exist or a leap or hold has happened, and skips dead
		// units.
		if (lions.is_empty() && leaps == 0 && holds == 0)
			return;
		f.append(leaps);
		f.append(hits);
		f.append(holds);
		f.append(flights.size());
		for (int i = 0; i < lions.Count; i++) {
			SimUnit u = lions[i];
			if (!u.alive)
				continue;
			f.append(u.id);
			f.append(u.pounce_cd);
			f.append(u.held_until);
			f.append(u.held_by);
			f.append(u.held_immune);
		}
	}
}
