/*
 * Heals wounded allies around priest units in periodic pulses. update runs every `every` ticks,
 * lets each eligible priest call bless, and throttles the heal_aura event. bless heals the
 * most-hurt nearby allies, including riders reached through _mounted_riders. _got records the
 * healing each unit received in the current pulse, so `cap` bounds that healing across all
 * priests.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

public class SimPriests {
	public SimWorld w = null;
	public long every = 10L;
	public double cap = 3.0;
	public long calm = 30L;
	public long fx_every = 3L;
	public GdArray exclude = new GdArray();
	public bool disabled = false;
	public GdArray _tmp = new GdArray();
	public GdDict _got = new GdDict();

	public SimPriests(SimWorld world) {
		// Rules given in seconds become ticks and per-pulse amounts, replacing the field defaults.
		// At 30 ticks per second with interval 1: every is 30, cap is 3 per pulse, calm is 90
		// ticks and fx_every is 3 pulses.
		w = world;
		GdDict pl = G.Dn(G.Dn(w.rules.get("priests", GdDict.Empty)).get("priest", new GdDict()));
		double sec = G.F(pl.get("interval", 1.0));
		every = G.maxi(G.I(G.round(sec * w.tick_rate)), 1L);
		double every_s = G.F(every) / G.F(w.tick_rate);
		cap = G.F(pl.get("cap", 3.0)) * every_s;
		calm = G.I(G.F(pl.get("calm", 3.0)) * w.tick_rate);
		fx_every = G.maxi(G.I(G.round(G.F(pl.get("fx_every", 3.0)) / every_s)), 1L);
		exclude = G.A(pl.get("exclude_classes", GdArray.Of(new object[] { "holy", "dragon", "demon" })));
	}

	public void update() {
		if (disabled || w.tick % every != 0L)
			return;
		// Per-pulse totals reset here, so the cap applies to each pulse separately.
		_got.clear();
		double every_s = G.F(every) / G.F(w.tick_rate);
		for (int i = 0; i < w.units.Count; i++) {
			SimUnit u = w.units[i];
			if (!u.alive || !u.def.has("priest") || u.owner >= w.players.size())
				continue;
			// Priests that are sheltered or were hit within the last calm ticks skip the pulse.
			if (u.shelter_id != 0 || w.tick - u.last_hit_tick < calm)
				continue;
			GdDict pr = G.D(u.def["priest"]);
			List<SimUnit> bls = bless(u,
				G.F(pr.get("radius", 7.0)),
				G.F(pr.get("heal_s", 1.5)) * every_s,
				G.I(pr.get("max_targets", 3L)));
			// Effects are emitted only on every fx_every-th pulse, offset by priest id so priests
			// spread their emits across pulses.
			if (bls.is_empty() || (w.tick / every + u.id) % fx_every != 0L)
				continue;
			GdArray fxT = new GdArray();
			for (int k = 0; k < bls.Count; k++) {
				SimUnit t = bls[k];
				fxT.append(GdArray.Of(new object[] { G.snappedf(t.pos.x, 0.1), G.snappedf(t.pos.y, 0.1) }));
			}
			w.emit_public(new GdDict {
				["e"] = "heal_aura", ["kind"] = "priest",
				["team"] = u.owner, ["x"] = u.pos.x, ["y"] = u.pos.y,
				["r"] = G.F(pr.get("radius", 7.0)), ["id"] = u.id, ["tgt"] = fxT,
			});
		}
	}

	/// <summary>
	/// Candidates come from the priest's own team hash, with 1 unit of padding, then an exact
	/// squared-distance test. They are healed in order of lowest hp fraction, ties by lower id, up
	/// to max_targets.
	/// </summary>
	public List<SimUnit> bless(SimUnit u, double r, double amount, long max_targets) {
		List<SimUnit> got = new List<SimUnit>();
		SpatialHash h = w.team_hash.get(u.team, null) as SpatialHash;
		if (h == null || amount <= 0.0 || !(max_targets > 0))
			return got;
		_tmp.clear();
		h.query(u.pos, r + 1.0, _tmp);
		List<SimUnit> cands = new List<SimUnit>();
		double r2 = r * r;
		for (int i = 0; i < _tmp.Count; i++) {
			SimUnit v = _tmp[i] as SimUnit;
			if (v == u || !v.alive || v.hp >= v.max_hp || v.is_cart || v.is_air
					|| v.shelter_id != 0)
				continue;
			if (v.owner >= w.players.size() || v.pos.distance_squared_to(u.pos) > r2)
				continue;
			if (G.F(_got.get(v.id, 0.0)) >= cap || _excluded(v))
				continue;
			cands.append(v);
		}
		_mounted_riders(u, r2, cands);
		cands.sort_custom(new Func<SimUnit, SimUnit, bool>((a, b) => {
			double ra = a.hp / a.max_hp;
			double rb = b.hp / b.max_hp;
			return ra != rb ? ra < rb : a.id < b.id;
		}));
		for (int i = 0; i < cands.Count; i++) {
			SimUnit v = cands[i];
			if (got.size() >= max_targets)
				break;
			double already = G.F(_got.get(v.id, 0.0));
			// With amount 1.5, 2 already received this pulse, cap 3 and 5 hp missing, the target
			// gets 1.
			double give = G.minf(G.minf(amount, cap - already), v.max_hp - v.hp);
			if (give <= 0.0)
				continue;
			v.hp += give;
			_got[v.id] = already + give;
			got.append(v);
			SimPlayer pl = w.players[(int)u.owner];
			pl.stats["healing_dealt"] = G.F(pl.stats.get("healing_dealt", 0.0)) + give;
		}
		return got;
	}

	/// Mounted riders are invisible to the ground hash: reach them through
	/// their dragon's position.
	public void _mounted_riders(SimUnit u, double r2, List<SimUnit> cands) {
		// Riders are in range when their dragon is, and they face the same cap and exclusion
		// checks.
		if (w.versus == null)
			return;
		SimHeroes heroes = w.versus.heroes;
		if (heroes.riders.is_empty())
			return;
		foreach (object rk in heroes.riders.keys()) {
			long did = G.I(rk);
			SimUnit dr = heroes.mounted_dragon(did);
			if (dr == null)
				continue;
			SimUnit v = heroes.rider_of(did);
			if (v == null || v == u || v.team != u.team
					|| v.hp >= v.max_hp || v.owner >= w.players.size())
				continue;
			if (dr.pos.distance_squared_to(u.pos) > r2
					|| G.F(_got.get(v.id, 0.0)) >= cap || _excluded(v))
				continue;
			cands.append(v);
		}
	}

	/// <summary>
	/// True when any class in exclude appears in the unit's classes.
	/// </summary>
	public bool _excluded(SimUnit v) {
		for (int i = 0; i < exclude.Count; i++) {
			object c = exclude[i];
			if (v.classes.Has(c))
				return true;
		}
		return false;
	}
}
