using System;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;

namespace Quavira.Sim.Sim;

/// Farm yield/rent/aura/season formulas.
public class SimFarms {
	// building keys of the yielding food fields
	public static readonly GdArray FIELDS = new GdArray{"field_dun", "field_processed", "harvester"};
	/// <summary>
	/// Keyed by the GameData instance, so each loaded data set computes its largest aura reach
	/// once; a new instance gets its own entry.
	/// </summary>
	public static GdDict _reach_cache = new GdDict();

	/// <summary>
	/// Largest aura reach over every building def, used as the one search radius for the spatial
	/// query; 0 when no def has an aura.
	/// </summary>
	public static double max_reach(GameData data, double cell_size) {
		// The lock guards the shared static cache against concurrent callers.
		lock (_reach_cache) {
			if (_reach_cache.has(data)) return G.F(_reach_cache[data]);
			double r = 0.0;
			foreach (object k in data.buildings.keys()) {
				GdDict d = G.D(data.buildings[k]);
				if (d.has("aura")) r = G.maxf(r, aura_reach(d, cell_size));
			}
			_reach_cache[data] = r;
			return r;
		}
	}

	// aura reach in world px: radius + half the building's larger side, so the whole footprint falls under it
	public static double aura_reach(GdDict def, double cell_size) {
		GdDict a = G.D(def.get("aura", new GdDict()));
		if (a.is_empty()) return 0.0;
		GdArray s = G.A(def.get("size", new GdArray { 1L, 1L }));
		return G.F(a.get("radius", 0.0)) + G.maxi(G.I(s[0]), G.I(s[1])) * cell_size * 0.5;
	}

	// season multiplier scaled by the tech's reduction factor: base 0.5 + k 0.5 -> half the loss (0.75),
	// k 0.25 -> a quarter of it (0.875). positive seasons are not reduced
	public static double season_mult(double m, double k) { return m < 1.0 ? 1.0 - (1.0 - m) * k : m; }

	// highest aura strength reaching pos from a list of [pos, reach, strength] — the strongest aura wins
	public static double aura_from(Vec2 pos, GdArray sources) {
		// Starts at 1.0, so a source weaker than 1.0 never lowers the result and no source in
		// reach leaves 1.0.
		double m = 1.0;
		for (int i = 0; i < sources.Count; i++) {
			GdArray ar = G.A(sources[i]);
			// The 0.001 slack keeps a position exactly on the edge inside despite float rounding.
			if (pos.distance_to((Vec2)ar[0]) <= G.F(ar[1]) + 0.001) m = G.maxf(m, G.F(ar[2]));
		}
		return m;
	}

	// true for yielding food fields
	public static bool is_field(string key) { return FIELDS.has(key); }

	/// <summary>
	/// Best aura yield multiplier from live, built aura buildings of the same owner; the strongest
	/// wins, auras never stack.
	/// </summary>
	public static double aura_mult(SimWorld w, SimBuilding b) {
		double reach = max_reach(w.data, w.cs);
		// With no aura anywhere in the data or no building hash there is nothing to query, so the
		// yield is left unchanged.
		if (reach <= 0.0 || w.bhash == null) return 1.0;
		GdArray near = new GdArray();
		w.bhash.query(b.pos, reach, near);
		double best = 1.0;
		for (int i = 0; i < near.Count; i++) {
			SimBuilding o = near[i] as SimBuilding;
			if (o == null || !o.alive || !o.built || o.owner != b.owner || !o.def.has("aura")) continue;
			// The hash query uses the largest reach of any def, so each hit is rechecked against
			// its own reach.
			if (b.pos.distance_to(o.pos) <= aura_reach(o.def, w.cs) + 0.001)
				best = G.maxf(best, G.F(G.D(o.def["aura"]).get("yield", 1.0)));
		}
		return best;
	}

	/// <summary>
	/// Worked example: season 0.5, season tech factor 0.5 -&gt; 0.75; then player yield mod 1.2 and
	/// tech mod 1.0 -&gt; 0.9; aura 1.5 -&gt; 1.35.
	/// </summary>
	public static double yield_mult(SimWorld w, SimBuilding b) {
		double m = G.F(w.season_def().get("yield", 1.0));
		// Owners outside the player list skip the player and tech terms and keep the raw season
		// value.
		if (b.owner >= 0 && b.owner < w.players.Count) {
			SimPlayer p = w.players[(int)b.owner];
			m = season_mult(m, w.logistics.tech_mult(p, "season_technology", ""));
			m *= p.mod("yield") * w.logistics.tech_mult(p, "tech_yield_mod", "");
		}
		m *= aura_mult(w, b); // aura buildings of the same owner nearby raise the yield
		// Frost config without a "yield" entry gives 0, so a frozen field yields nothing.
		if (w.frost.is_frozen(b.pos)) m *= G.F(w.frost.cfg.get("yield", 0.0)); // frozen fields yield the frost multiplier
		return m;
	}

	// rent per minute per worked field, summed over every tech the player has with a "rent" entry
	public static long rent_per_min(SimWorld w, SimPlayer p) {
		long r = 0;
		foreach (object k in p.techs.keys()) {
			GdDict rp = G.Dn(G.D(w.data.techs.get(k, GdDict.Empty)).get("rent", null));
			if (!rp.is_empty()) r += G.I(rp.get("amount", 0L));
		}
		return r;
	}

	// a field is worked when a villager is walking to / standing at it (order 4 = GATHER)
	public static bool is_worked(SimWorld w, SimBuilding b) {
		// Gatherer ids alone are not trusted; each one is checked below for a live unit really on
		// a gather order for this building.
		if (!b.alive || !b.built || b.gatherers.Count == 0 || !b.def.has("field") || !is_field(b.type_key)) return false;
		if (w.frost != null && w.frost.is_frozen(b.pos)) return false; // no rent on a frozen field
		for (int i = 0; i < b.gatherers.Count; i++) {
			SimUnit u = w.entities.get(b.gatherers[i], null) as SimUnit;
			if (u != null && u.alive && u.order == 4 && u.gather_building == b.id) return true;
		}
		return false;
	}

	// field rent: every worked field earns the player's per-minute rent, accumulated per tick and credited as food
	public static void rent_update(SimWorld w) {
		int n = w.players.Count;
		long[] rate = null; // per-player rent per minute (null = nobody earns rent, skip the whole sweep)
		for (int i = 0; i < n; i++) {
			SimPlayer p = w.players[i];
			if (p.techs.is_empty()) continue;
			long r = rent_per_min(w, p);
			if (r > 0) { if (rate == null) rate = new long[n]; rate[i] = r; }
		}
		// No player earns rent, so the building sweep is skipped.
		if (rate == null) return;
		long[] workers = new long[n];
		for (int i = 0; i < w.buildings.Count; i++) { // on the building list so the dict iteration order can't leak in
			SimBuilding b = w.buildings[i];
			if (b.owner >= 0 && b.owner < n && rate[(int)b.owner] > 0 && is_worked(w, b)) workers[(int)b.owner]++;
		}
		for (int i = 0; i < n; i++) {
			if (workers[i] == 0) continue;
			SimPlayer p = w.players[i];
			// rent_acc holds rent-minutes times ticks; dividing by 60 credits whole food and
			// carries the remainder. Example: 3 fields at rent 5 add 15 per call, so food is paid
			// every 4th call (60) with no loss.
			p.rent_acc += workers[i] * rate[i];
			long pay = p.rent_acc / 60;
			if (pay <= 0) continue;
			p.rent_acc -= pay * 60;
			p.res["food"] = G.F(p.res.get("food", 0.0)) + pay;
		}
	}
}
