using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;

namespace Quavira.Sim.Sim;

/// Fire arrows: eligible units standing within reach of a warm building light their arrows for a while.
/// A flagged arrow that hits an enemy unit or building sets it burning.
public class SimFireArrows {
	public SimWorld w = null;
	public GdDict cfg = new GdDict();                 // Rules["fire_arrows"]
	public double radius = 10.0;                      // cfg radius (px) — default source reach
	public GdDict lit_until = new GdDict();           // unit id -> last tick its arrows stay lit
	public GdDict off = new GdDict();                 // unit ids the player switched off
	public long shots = 0;                            // lifetime arrows carrying the flag
	public long hits = 0;                             // lifetime flagged arrows that connected

	public GdDict _eligible = new GdDict();                  // unit type key -> cached eligibility
	public List<SimBuilding> _sources = new List<SimBuilding>(); // warm-capable buildings, rebuilt on a tick-throttled schedule
	public long _sources_tick = -1000000, _bcount = -1, _scan = 5, _linger = 60, _linger_tech = 150;
	public GdArray _tmp = new GdArray();                     // reused query buffer
	public GdDict _warm = new GdDict();                      // owner team -> [[pos, reach], ...] for this tick's scan

	/// <summary>
	/// Linger times are converted from seconds to ticks here, e.g. 6 s at 20 ticks/s gives 120
	/// ticks.
	/// </summary>
	public SimFireArrows(SimWorld world) {
		w = world;
		cfg = G.Dn(w.rules.get("fire_arrows", new GdDict()));
		radius = G.F(cfg.get("radius", 10.0));
		// Clamped to at least 1 so the tick modulo in update never divides by zero.
		_scan = G.maxi(G.I(cfg.get("scan_rate_ticks", 5L)), 1L);
		_linger = G.I(G.F(cfg.get("linger_seconds", 6.0)) * w.tick_rate);
		_linger_tech = G.I(G.F(cfg.get("tech_linger_seconds", 15.0)) * w.tick_rate);
	}

	public bool enabled() { return !cfg.is_empty(); }

	// units of an allowed population type with the archer class and none of the excluded classes
	public static bool eligible_def(GdDict def, GdDict c) {
		if (c.is_empty() || def.is_empty() || G.S(def.get("category", "")) != SimEnt.UNIT) return false;
		if (!G.B(def.get("fire_arrows", true))) return false;
		GdDict pop = G.Dn(def.get("population", new GdDict()));
		if (!G.An(c.get("type_keys", new GdArray { "all", "archer" })).has(G.S(pop.get("type", "")))) return false;
		GdArray classes = G.An(def.get("classes", new GdArray()));
		if (!classes.has(GameData.TRIGGER_ARCHER)) return false;
		GdArray banned = G.An(c.get("excluded_classes", new GdArray()));
		for (int i = 0; i < banned.Count; i++) if (classes.has(banned[i])) return false;
		return true;
	}

	public bool eligible(SimUnit u) {
		// Eligibility is cached per type key on the first unit seen, assuming every unit of a type
		// shares its def.
		if (!_eligible.has(u.type_key)) _eligible[u.type_key] = eligible_def(u.def, cfg);
		return G.B(_eligible[u.type_key]);
	}

	// a source's reach, or -1 if it isn't warm, alive, built or lit. a dict warmth can require an age and a tech
	// and set its own radius; plain warmth uses the default reach
	public static double source_radius(SimBuilding b, long owner_age, double default_r, GdDict techs = null) {
		if (techs == null) techs = new GdDict();
		object warmth = b.def.get("warmth", false);
		// A tier def with its own warmth replaces the base def's warmth.
		if (b.tier > 0 && SimTowerTiers.tier_def(b.def, b.tier).has("warmth")) warmth = SimTowerTiers.tier_def(b.def, b.tier)["warmth"];
		// Warmth absent or false means not a source; any non-bool value, such as a dict, counts as
		// warm.
		if (!(warmth != null && (!(warmth is bool) || G.B(warmth)) && b.alive && b.built)) return -1.0;
		if (b.def.has("beacon") && !b.lit) return -1.0;
		if (warmth is GdDict) {
			GdDict wd = (GdDict)warmth;
			if (owner_age < G.I(wd.get("age_enabled", 1L))) return -1.0;      // not lit in this age yet
			if (wd.has("minimum_technology") && !techs.has(G.S(wd["minimum_technology"]))) return -1.0; // needs the tech
			return G.F(wd.get("radius", default_r));                        // this source's own reach
		}
		return default_r;
	}

	public double radius_of(SimBuilding b) {
		// Owners outside the player list use age 1 and no techs, so dict warmth needing a later
		// age or a tech stays off.
		if (b.owner >= w.players.Count) return source_radius(b, 1L, radius, null);
		return source_radius(b, w.players[(int)b.owner].age, radius, w.players[(int)b.owner].techs);
	}

	// warm reach of a source beyond its footprint: cfg stack_rate, or the dict warmth's own torch_amount
	public double warmth_of(SimBuilding b) {
		object warmth = b.def.get("warmth", false);
		if (b.tier > 0 && SimTowerTiers.tier_def(b.def, b.tier).has("warmth")) warmth = SimTowerTiers.tier_def(b.def, b.tier)["warmth"];
		double a = G.F(cfg.get("stack_rate", 8.0));
		return warmth is GdDict ? G.F(((GdDict)warmth).get("torch_amount", a)) : a;
	}

	public bool warm(SimUnit u) {
		if (_warm.is_empty()) return false;  // no warm sources this scan
		GdArray s = G.An(_warm.get(u.team, new GdArray()));
		for (int i = 0; i < s.Count; i++) {
			GdArray ps = G.A(s[i]);
			double r = G.F(ps[1]);
			if (((Vec2)ps[0]).distance_squared_to(u.pos) <= r * r) return true; // inside the source's warm reach
		}
		return false;
	}

	// a unit's arrows carry the flag while its lit window runs and the player hasn't switched it off
	public bool armed(SimUnit u) {
		// The empty check skips the dict lookup while nobody has ever been lit.
		return !lit_until.is_empty() && G.I(lit_until.get(u.id, -1L)) >= w.tick && !off.has(u.id);
	}

	// every scan tick: rebuild the source list when due, then light eligible units within reach of a warm source
	public void update() {
		if (cfg.is_empty() || w.tick % _scan != 0) return;
		// A change in building count forces a rebuild, so new or removed sources are picked up
		// before the 50-tick refresh.
		if (w.tick - _sources_tick >= 50 || w.buildings.Count != _bcount) { // rebuild on a throttled schedule or when the building count changes
			_sources_tick = w.tick;
			_bcount = w.buildings.Count;
			_sources.Clear();
			for (int i = 0; i < w.buildings.Count; i++) {
				SimBuilding c = w.buildings[i];
				// Tiered buildings are kept even without base warmth, because a tier may add it;
				// radius_of filters them each scan.
				if (c.alive && (c.def.has("warmth") || SimTowerTiers.has_tiers(c.def))) _sources.Add(c);
			}
			// Pruning runs only on source rebuilds, so expired rows linger at most one rebuild
			// period.
			_prune();
		}
		_warm.clear(); // rebuilt every scan
		for (int i = 0; i < _sources.Count; i++) {
			SimBuilding s = _sources[i];
			if (s.owner >= w.players.Count) continue;
			double r = radius_of(s);
			if (r < 0) continue;
			long team = w.players[(int)s.owner].team;
			if (!_warm.has(team)) _warm[team] = new GdArray();
			// This per-team list feeds warm(); its reach is warmth_of plus half the larger side,
			// separate from the lighting radius r used below.
			G.A(_warm[team]).Add(new GdArray { s.pos, warmth_of(s) + G.maxf(s.rect.size.x, s.rect.size.y) * 0.5 }); // warm reach plus half the footprint's larger side
			SpatialHash tile = w.team_hash.get(team, null) as SpatialHash;
			if (tile == null) continue;
			_tmp.Clear();
			// Query padded by half the footprint diagonal plus 1 px so that units within r of the
			// edge are not cut off; the exact edge test follows.
			tile.query(s.pos, r + s.rect.size.length() * 0.5 + 1.0, _tmp);
			for (int j = 0; j < _tmp.Count; j++) {
				SimUnit u = _tmp[j] as SimUnit;
				if (u == null || !u.alive || u.owner >= w.players.Count || !eligible(u)) continue;
				if (s.edge_distance(u.pos) > r) continue;
				long until = w.tick + (w.players[(int)u.owner].techs.has("fire_arrows") ? _linger_tech : _linger); // the tech lets the flame linger longer
				// Only ever extends the window, so a shorter linger cannot cut a longer one
				// already granted.
				if (until > G.I(lit_until.get(u.id, -1L))) lit_until[u.id] = until;
			}
		}
	}

	// drop expired lit_until rows and off rows of dead units so the dicts don't keep growing the whole match
	public void _prune() {
		GdArray dead = new GdArray();
		foreach (object k in lit_until.keys()) if (G.I(lit_until[k]) < w.tick) dead.Add(k);
		for (int i = 0; i < dead.Count; i++) lit_until.erase(dead[i]);
		dead.Clear();
		foreach (object k in off.keys()) {
			SimEntity e = w.entities.get(k, null) as SimEntity;
			if (e == null || !e.alive) dead.Add(k);
		}
		for (int i = 0; i < dead.Count; i++) off.erase(dead[i]);
	}

	// flagged copy of an attack: damage scaled by cfg for unit or building targets
	public GdDict shot(GdDict atk, SimEntity t) {
		// The shallow copy keeps the caller's attack dict unchanged while dmg and fx are
		// overwritten.
		GdDict a = atk.duplicate(false);
		bool unit = t != null && t.classes.has(GameData.TRIGGER_UNIT);
		a["dmg"] = G.F(a.get("dmg", 0.0)) * G.F(cfg.get(unit ? "stack_characters" : "stack_buildings", 1.0));
		a["fx"] = true;
		shots++;
		return a;
	}

	// a flagged arrow connected: an enemy unit or building catches fire for burn_seconds
	public void on_hit(SimProjectile pr, SimEntity t) {
		if (t == null || !t.alive || pr.source_owner < 0) return;
		if (pr.source_owner >= w.players.Count) return;
		// Only enemies burn; allied or own targets hit by a flagged arrow are ignored and not
		// counted as hits.
		if (!w.is_enemy(w.players[(int)pr.source_owner].team, t.team)) return;
		hits++;
		double sec = burn_seconds();
		if (t is SimUnit su) {
			double f = G.F(cfg.get("unit_burn_modifier", 1.5));
			// Units with the unit class get stack_characters on top of the burn modifier, e.g. 1.5
			// * 2.0 = 3.0.
			if (su.classes.has(GameData.TRIGGER_UNIT)) f *= G.F(cfg.get("stack_characters", 1.0));
			w.versus.heroes.ignite(t as SimUnit, sec, f, pr.source_owner);
		} else if (t is SimBuilding) {
			w.versus.heroes.ignite_building(t as SimBuilding, sec, G.F(cfg.get("stack_buildings", 1.0)), pr.source_owner);
		}
	}

	public double burn_seconds() {
		double sec = G.F(cfg.get("burn_seconds", 4.0));
		if (w.winter != null && w.winter.active_verses.has("snow")) sec *= G.F(cfg.get("extension_in_winter", 1.0)); // snow lengthens every burn
		return sec;
	}

	// the player's on/off switch for the given units; returns how many of them are eligible
	public long set_on(GdArray units, bool on) {
		long n = 0;
		GdArray ids = new GdArray();
		for (int i = 0; i < units.Count; i++) {
			// The cast throws if the array holds anything but SimUnit.
			SimUnit u = (SimUnit)units[i];
			if (!eligible(u)) continue;
			n++;
			ids.Add(u.id);
			if (on) off.erase(u.id); else off[u.id] = true;
		}
		// The command goes out under the owner of the first unit, listing only the eligible ids.
		if (n > 0) w.emit_slot(((SimUnit)units[0]).owner, new GdDict {
			["cmd"] = "fire_arrows", ["type_keys"] = ids, ["w"] = on,
		});
		return n;
	}

	// feeds the fire-arrow state into the tick hash
	public void hash_into(List<double> f) {
		// With no state the hash adds nothing, so matches that never use fire arrows hash the same
		// as before.
		if (lit_until.is_empty() && off.is_empty() && shots == 0) return;   // nothing to hash before first use
		double s = 0.0;
		// Mixing the scaled id with the tick makes the sum depend on which unit holds which
		// window, not just the totals.
		foreach (object k in lit_until.keys()) s += G.F(k) * 0.001 + G.F(lit_until[k]);
		f.Add(lit_until.size());
		f.Add(s);
		f.Add(off.size());
		f.Add(shots);
		f.Add(hits);
	}
}
