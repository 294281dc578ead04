/*
 * Runs a per-player food upkeep and hunger model inside the deterministic simulation. On every
 * ration interval, `_rations` totals the upkeep of each player's living units and charges it
 * through `consume`. It then advances or reduces `hunger_s` and sets the starving flag. On every
 * check period, `_consequences` reads that flag and `hunger_s` to make units desert, lose hit
 * points or rise again. Deserters are respawned by `desert` under owner 253, and `think`,
 * `_engage` and `on_attacked` then steer them. All randomness comes from `roll`, so the results
 * depend only on the seed, the tick and the unit id.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using A = ait.akl;

namespace Quavira.Sim.Sim;

/// Rationen, Hunger und Fahnenflucht — die Versorgungs-Schicht.
/// Jede lebende Einheit kostet pro Sekunde Verpflegung; was der Spieler im Topf hat, wird
/// alle Rationsintervalle bedient — reicht der Topf nicht, füllt sich die Lücke aus den
/// eingelagerten Vorräten ("Not"-Faktor). Reicht beides nicht, hungern die Einheiten:
/// jede Prüfperiode desertieren Soldaten als neutrale Wanderer, und nach der Hungergrenze
/// verliert jede Einheit einen Anteil ihrer Trefferpunkte; wer daran stirbt, kann als
/// Wiedergänger auferstehen.
/// Die Verpflegung wird erst ab der eingestellten Jahreszeit fällig.
///
/// Determiniert: nur Sim-Ticks, die Fahnenflucht per Mischer-Wurf.
public class SimHunger {
	/// <summary>
	/// Written into the respawned unit's `neutral` field by `desert`.
	/// </summary>
	public const long DESERTER = 3L;     // neutral-Kennung der Deserteure

	public SimWorld w = null;
	/// <summary>
	/// `rat` and `hun` are sub-dictionaries of `w.rules`; an empty `rat` switches the whole layer
	/// off.
	/// </summary>
	public GdDict rat = new GdDict();
	public GdDict hun = new GdDict();
	public bool enabled = true;
	/// <summary>
	/// Tick counts derived from second-based rules; for example, a rule of 5 s at tick_rate 20
	/// gives an `_interval` of 100 ticks, never less than 1.
	/// </summary>
	public long _interval = 50L;
	public long _check = 100L;
	/// <summary>
	/// Used directly as a tick count, not multiplied by tick_rate.
	/// </summary>
	public long _scan = 10L;
	public long _from_index = 1L;
	public GdArray _tmp = new GdArray();

	public SimHunger(SimWorld world) {
		w = world;
		GdDict r = G.D(w.rules.get(A.Uj(), new GdDict()));
		rat = G.D(r.get(A.UK(), new GdDict()));
		hun = G.D(r.get(A.FN(), new GdDict()));
		// The max with 1 keeps the modulo in `update` from dividing by zero when a rule is 0.
		_interval = G.maxi(G.I(G.F(rat.get(A.JT(), 5L)) * w.tick_rate), 1L);
		_check = G.maxi(G.I(G.F(hun.get(A.Rk(), 10L)) * w.tick_rate), 1L);
		_scan = G.maxi(G.I(hun.get(A.Uk(), 10L)), 1L);
		// aus welcher Jahreszeit an die Versorgung fällig wird; davor kostet sie nichts
		_from_index = season_index_of(G.A(w.data.winter.get(A.lm(), new GdArray())), G.S(rat.get(A.JR(), A.UL())));
		if (rat.is_empty()) {
			enabled = false;       // ohne Rationsdefinition kein Hunger
		}
	}

	/// Index der Jahreszeit (winter.seasons), Fallback = Anzahl der Jahreszeiten
	public static long season_index_of(GdArray seasons, string key) {
		// A key that is not found returns the season count, so it sorts after every listed season.
		long n = seasons.Count;
		for (long i = 0L; i < n; i += 1L) {
			if (G.S(G.D(seasons[(int)(i)]).get(A.bQ(), A.f())) == key) {
				return i;
			}
		}

		return n;
	}

	/// Verpflegungs-Bedarf/Sek je Einheit: Wert des exakten Einheiten-Typs, sonst der
	/// Wert der ersten passenden Einheiten-Klasse, sonst der Default.
	public static double ration_per_s(GdDict rules, string key, GdDict def) {
		// Lookup order is the exact unit type, then the unit's classes, then the global default of
		// 0.05.
		GdDict r = G.D(rules.get(A.Uj(), GdDict.Empty));
		GdDict rr = G.D(r.get(A.UK(), new GdDict()));
		GdDict bk = G.D(rr.get(A.Ul(), new GdDict()));
		if (bk.has(key)) {
			return G.F(bk[key]);
		}

		GdArray classes = G.A(def.get(A.Bc(), new GdArray()));
		GdDict cls = G.D(rr.get(A.UM(), new GdDict()));
		// Iterates in dictionary key order, so a unit in several listed classes gets the rate of
		// the first such key.
		foreach (object ckey in cls.keys()) {
			if (classes.Has(ckey)) {
				return G.F(cls[ckey]);
			}
		}

		return G.F(rr.get(A.Um(), 0.05));
	}

	/// Bedarfs-Multiplikator der Jahreszeit (0 = keine Versorgung); Jahreszeiten vor
	/// der Start-Jahreszeit der Rationen kosten nichts
	public static double season_mult(GdDict rules, GdArray seasons, string season_key) {
		GdDict r = G.D(rules.get(A.Uj(), GdDict.Empty));
		GdDict rr = G.D(r.get(A.UK(), new GdDict()));
		if (rr.is_empty()) {
			return 0.0;
		}

		long from = season_index_of(seasons, G.S(rr.get(A.JR(), A.UL())));
		long idx = season_index_of(seasons, season_key);
		// An unknown current season also yields 0, because its index equals the count.
		if (idx >= seasons.Count || idx < from) {
			return 0.0;
		}

		return G.F(G.D(rr.get(A.UN(), GdDict.Empty)).get(season_key, 1.0));
	}

	/// deterministischer Mischer-Wurf pro (seed, tick, id) — für die Fahnenflucht
	public static double roll(long seed, long tick, long id) {
		// Mixes the seed, tick and id with multiplies, XORs and shifts. Masking with 16777215
		// keeps 24 non-negative bits, so the result lies in [0, 1) even when k is negative.
		long k = seed * 73856093L ^ tick * 19349663L ^ id * 83492791L;
		k = (k ^ k >> 13) * 1274126177L;
		k = k ^ k >> 16;
		return (double)(k & 16777215L) / 16777216.0;
	}

	/// Topf bedienen, Lücke aus Vorräten ("Not" = Multiplikator); false = kann nicht mehr
	public bool consume(SimPlayer p, double need) {
		if (need <= 0.0) {
			return true;
		}

		// Example: need 10, primary resource 4, factor 2, fallback 5. The first resource is
		// emptied, leaving miss 6. pay is 10, which is at least 6, so the fallback drops to 5 - 3
		// = 2 and the stat grows by 3.
		double pot = G.F(p.res.get(A.Un(), 0.0));
		if (pot >= need) {
			p.res[A.Un()] = pot - need;
			return true;
		}

		p.res[A.Un()] = 0.0;
		double miss = need - pot;
		// Each fallback unit covers `factor` units of need; the floor of 0.01 prevents division by
		// zero.
		double factor = G.maxf(G.F(rat.get(A.UO(), 2.0)), 0.01);
		double have = G.F(p.res.get(A.Uo(), 0.0));
		double pay = have * factor;
		if (pay >= miss) {
			p.res[A.Uo()] = have - miss / factor;
			p.stats[A.UP()] = G.F(p.stats.get(A.UP(), 0.0)) + miss / factor;
			return true;
		}

		// On failure, whatever fallback remained is still counted as spent.
		if (have > 0.0) {
			p.stats[A.UP()] = G.F(p.stats.get(A.UP(), 0.0)) + have;
		}

		p.res[A.Uo()] = 0.0;
		return false;
	}

	public void set_starving(SimPlayer p, bool v) {
		// An event is emitted only on a real change, so repeated calls cost nothing.
		if (p.starving == v) {
			return;
		}
		p.starving = v;
		w.emit_slot(p.slot, new GdDict {
			{A.cX(), A.Up()}, {A.UQ(), v},
			});
	}

	public bool active() {
		return enabled && w.rule_on(A.FN()) && w.winter != null && w.winter.season_index >= _from_index;
	}

	public double current_mult() {
		// Duplicates the per-unit math in `_rations`, but as a per-second figure for display.
		GdArray seasons = G.A(w.data.winter.get(A.lm(), new GdArray()));
		string key = G.S(w.season_def().get(A.bQ(), A.f()));
		return season_mult(w.rules, seasons, key);
	}

	/// aktueller Verpflegungs-Bedarf/Sek des Spielers
	public double need_per_s(SimPlayer p) {
		double mult = current_mult();
		if (mult <= 0.0) {
			return 0.0;
		}

		double sum = 0.0;
		for (int i = 0; i < w.units.Count; i++) {
			SimUnit u = w.units[i];
			if (u.alive && u.owner == p.slot) {
				sum += ration_per_s(w.rules, u.type_key, u.def);
			}
		}

		return sum * mult * p.mod(A.Uq()) * w.logistics.tech_mult(p, A.UK(), A.f());
	}

	public void update() {
		if (!active()) {
			return;
		}

		// Rations run before consequences in the same tick, so `_consequences` sees the starving
		// flag set by this tick's rations.
		if (w.tick % _interval == 0L) {
			_rations();
		}

		if (w.tick % _check == 0L) {
			for (int i = 0; i < w.players.Count; i++) {
				SimPlayer p = w.players[i];
				if (!p.defeated && p.starving) {
					_consequences(p);
				}
			}
		}
	}

	/// Rationen aller Spieler für ein Intervall bedienen, Hungerzeit fortschreiben
	public void _rations() {
		// Example: at `_interval` 100 and dt 0.05, span is 5 s. If fed with recover 2, `hunger_s`
		// falls by 10 s but not below 0; if unfed, it rises by 5 s.
		double span = _interval * w.dt;
		double recover = G.F(hun.get(A.UR(), 2.0));
		GdDict per_owner = new GdDict();
		double mult = current_mult();
		for (int i = 0; i < w.units.Count; i++) {
			SimUnit u = w.units[i];
			// Units whose owner is not a player index are skipped.
			if (u.alive && u.owner < w.players.Count) {
				per_owner[u.owner] = G.F(per_owner.get(u.owner, 0.0)) + ration_per_s(w.rules, u.type_key, u.def);
			}
		}

		for (int i = 0; i < w.players.Count; i++) {
			SimPlayer p = w.players[i];
			if (p.defeated) {
				continue;
			}

			double need = G.F(per_owner.get(p.slot, 0.0)) * mult * p.mod(A.Uq()) * w.logistics.tech_mult(p, A.UK(), A.f()) * span;
			double before = p.hunger_s;
			bool fed = consume(p, need);
			p.stats[A.Ur()] = G.F(p.stats.get(A.Ur(), 0.0)) + need;
			if (fed) {
				p.hunger_s = G.maxf(p.hunger_s - span * recover, 0.0);
			} else {
				p.hunger_s += span;
				p.stats[A.US()] = G.F(p.stats.get(A.US(), 0.0)) + span;
			}

			set_starving(p, !fed);
			// A message is also sent on the tick hunger reaches 0, so clients see it clear.
			if (p.hunger_s > 0.0 || before > 0.0) {
				w.emit_slot(p.slot, hunger_msg(p));
			}
		}
	}

	public GdDict hunger_msg(SimPlayer p) {
		return new GdDict {
			{A.cX(), A.FN()},
			{A.eq(), G.snappedf(p.hunger_s, 0.1)},
			{A.Up(), p.starving},
			{A.Us(), G.F(hun.get(A.UT(), 30L))},
			{A.Ut(), G.F(hun.get(A.UU(), 60L))},
			{A.jU(), G.snappedf(need_per_s(p) * 60.0, 0.1)},
			};
	}

	/// <summary>
	/// Returns at most one message, and only for a valid slot while the layer is active and hunger
	/// is positive.
	/// </summary>
	public GdArray resync_msgs(long slot) {
		if (slot < 0L || slot >= w.players.Count || !active()) {
			return new GdArray();
		}

		SimPlayer p = w.players[(int)slot];
		if (p.hunger_s > 0.0) {
			return GdArray.Of(new object[] { hunger_msg(p) });
		}

		return new GdArray();
	}

	/// Folgen des Hungers: Fahnenflucht ab der ersten Grenze, Trefferpunkt-Schwund ab der zweiten
	public void _consequences(SimPlayer p) {
		GdArray deserters = new GdArray();
		long died = 0L;
		long risen = 0L;
		// Stays at (-1, -1) only when no events are emitted, because every desertion or death
		// overwrites it.
		Vec2 last_pos = new Vec2(-1f, -1f);
		if (p.hunger_s >= G.F(hun.get(A.UT(), 30L))) {
			long max_desert = G.I(hun.get(A.Uu(), 3L));
			double chance = G.F(hun.get(A.UV(), 0.06));
			GdArray by_rank = G.A(hun.get(A.Uv(), GdArray.Of(new object[] { 1.0, 0.6, 0.3, 0.0 })));
			for (int i = 0; i < w.units.Count; i++) {
				SimUnit u = w.units[i];
				// Desertion is capped at `max_desert` units per check, taken in `w.units` order.
				if (deserters.Count >= max_desert) {
					break;
				}

				if (!u.alive || u.owner != p.slot || !can_desert(u)) {
					continue;
				}

				double k = chance;
				if (!by_rank.is_empty()) {
					// Rank is clamped into the table. Example: with chance 0.06 and rank 1, k is
					// 0.06 × 0.6 = 0.036, doubled to 0.072 when wavering. A rank of 3 or higher
					// uses the last entry, 0.0, and never deserts.
					k = chance * G.F(by_rank[(int)G.clampi(u.rank, 0L, by_rank.Count - 1)]);
				}

				if (u.wavering) {
					k *= G.F(hun.get(A.UW(), 2.0));
				}

				if (roll(w.match_seed, w.tick, u.id) < k) {
					deserters.append(u);
				}
			}
		}

		// Deserters are collected first so the scan over `w.units` stays separate from the kills
		// and spawns that `desert` performs.
		for (int i = 0; i < deserters.Count; i++) {
			SimUnit u = (SimUnit)deserters[i];
			last_pos = u.pos;
			desert(u);
		}

		if (p.hunger_s >= G.F(hun.get(A.UU(), 60L))) {
			// Scales with the check period; for example, 0.01 × 100 ticks × dt 0.05 removes 5 % of
			// max hp per check.
			double loss = G.F(hun.get(A.Uw(), 0.01)) * _check * w.dt;
			double rise_chance = G.F(hun.get(A.UX(), 0.3));
			for (int i = 0; i < w.units.Count; i++) {
				SimUnit u = w.units[i];
				if (!u.alive || u.owner != p.slot || u.is_cart) {
					continue;
				}

				double dmg = u.max_hp * loss;
				// Only the hp actually lost is counted, so overkill on a dying unit is excluded.
				p.stats[A.Ux()] = G.F(p.stats.get(A.Ux(), 0.0)) + G.minf(dmg, u.hp);
				if (u.hp > dmg) {
					u.hp -= dmg;
					continue;
				}

				Vec2 at = u.pos;
				long revenants_before = w._revenants.Count;
				w.kill(u, -1L, true);
				died += 1L;
				last_pos = at;
				// A revenant is added only if `kill` did not already add one. Seed + 1 gives a
				// roll that differs from the desertion roll for the same tick and id.
				if (w._revenants.Count == revenants_before && roll(w.match_seed + 1L, w.tick, u.id) < rise_chance && !w.combat.never_rises(u)) {
					w._revenants.append(GdArray.Of(new object[] { at, p.slot, w.revenant_unit(u, A.UY()), u.rank }));
					risen += 1L;
				}
			}

			p.stats[A.Uy()] = G.I(p.stats.get(A.Uy(), 0L)) + died;
			p.stats[A.UZ()] = G.I(p.stats.get(A.UZ(), 0L)) + risen;
		}

		if (!deserters.is_empty()) {
			p.stats[A.Uz()] = G.I(p.stats.get(A.Uz(), 0L)) + deserters.Count;
			w.emit_slot(p.slot, new GdDict {
				{A.cX(), A.Uz()}, {A.af(), (long)deserters.Count}, {A.bx(), last_pos.x}, {A.gn(), last_pos.y},
				});
		}

		if (died > 0L) {
			w.emit_slot(p.slot, new GdDict {
				{A.cX(), A.Uy()}, {A.af(), died}, {A.uA(), risen}, {A.bx(), last_pos.x}, {A.gn(), last_pos.y},
				});
		}
	}

	public static bool can_desert(SimUnit u) {
		// Units in a garrison or shelter, and owners of 253 or above, cannot desert.
		return SimCombat.is_soldier(u) && !SimCombat.is_leader(u) && !u.classes.Has(A.Bi())
			&& u.garrison_id == 0L && u.shelter_id == 0L && u.owner < 253L;
	}

	/// Einheit läuft über: wird durch einen neutralen Wanderer gleichen Typs ersetzt
	public SimUnit desert(SimUnit u) {
		string key = u.type_key;
		Vec2 pos = u.pos;
		// State is captured before `kill`. Hit points carry over as a fraction, for example 30/60
		// gives half of the new unit's max_hp, never below 1.
		double hp_frac = u.hp / G.maxf(u.max_hp, 0.01);
		double facing = u.facing;
		long rank = u.rank;
		double xp = u.xp;
		long owner = u.owner;
		w.kill(u, -1L, false);
		SimUnit d = w.spawn_unit(253L, key, pos);
		d.hp = G.maxf(d.max_hp * hp_frac, 1.0);
		d.facing = facing;
		d.rank = rank;
		d.xp = xp;
		d.neutral = DESERTER;
		d.home_pos = d.pos;
		w.emit_public(new GdDict {
			{A.cX(), A.ua()}, {A.oG(), owner}, {A.kj(), d.id}, {A.Bh(), key}, {A.bx(), pos.x}, {A.gn(), pos.y},
			});
		return d;
	}

	/// Verhalten der Deserteure: Feinde in Sicht angreifen, sonst das nächste Gebäude
	public void think(SimUnit u) {
		// Adding the id spreads the scans of different deserters across ticks.
		if ((w.tick + u.id) % _scan != 0L) {
			return;
		}

		SimEntity cur = u.order == 3L ? w.entities.get(u.target_id, null) as SimEntity : null;
		if (cur != null && cur.alive && cur is SimUnit) {
			return;
		}

		// Only enemies owned by a player index are engaged; other finds fall through to buildings.
		SimEntity enemy = w.find_nearest_enemy(u, u.vision * 0.85, false, false, u.attack.has(A.az()), false);
		if (enemy is SimUnit eu && eu.owner < w.players.Count) {
			_engage(u, enemy, true);
			return;
		}

		// A live non-unit target is kept unless a player unit came into sight.
		if (cur != null && cur.alive) {
			return;
		}

		// Searches within the `hun` radius (default 60) first, then at any distance.
		SimBuilding b = _target_building(u, G.F(hun.get(A.uB(), 60.0)));
		if (b == null) {
			b = _target_building(u, double.PositiveInfinity);
		}

		if (b != null) {
			_engage(u, b, false);
		}
	}

	public void _engage(SimUnit u, SimEntity t, bool auto) {
		// Re-engaging the same target returns early, so the path and leash origin are not reset.
		if (u.order == 3L && u.target_id == t.id) {
			return;
		}

		u.order = 3L;
		u.target_id = t.id;
		u.auto_target = auto;
		u.leash_origin = u.pos;
		u.resume_order = 0L;
		u.clear_path();
	}

	/// nächstes angreifbares Spieler-Gebäude innerhalb von radius (null = keins)
	public SimBuilding _target_building(SimUnit u, double radius) {
		SimBuilding best = null;
		double best_d = radius;
		for (int i = 0; i < w.buildings.Count; i++) {
			SimBuilding b = w.buildings[i];
			if (!b.alive || b.owner >= w.players.Count || b.is_wall || b.is_gate || b.is_stakes || b.is_eid) {
				continue;
			}

			if (b.classes.Has(A.BC())) {
				continue;
			}

			double d = b.edge_distance(u.pos);
			// The strict less-than keeps the earlier building on ties; `radius` serves as the
			// initial bound.
			if (d < best_d) {
				best_d = d;
				best = b;
			}
		}

		return best;
	}

	public void on_attacked(SimUnit u, long attacker_id) {
		SimEntity att = w.entities.get(attacker_id, null) as SimEntity;
		// Airborne attackers and attackers owned by non-players are ignored.
		if (att == null || !att.alive || !(att is SimUnit au) || att.owner >= w.players.Count || au.airborne()) {
			return;
		}

		// A deserter that is already chasing a live unit keeps that target rather than switching
		// to its attacker.
		if (u.order == 3L) {
			SimEntity cur = w.entities.get(u.target_id, null) as SimEntity;
			if (cur != null && cur.alive && cur is SimUnit) {
				return;
			}
		}

		_engage(u, att, true);
	}

	public void hash_into(List<double> f) {
		// Appends two values per player in player-list order, with starving encoded as 1.0 or 0.0.
		for (int i = 0; i < w.players.Count; i++) {
			SimPlayer p = w.players[i];
			f.Add(p.hunger_s);
			f.Add(p.starving ? 1.0 : 0.0);
		}
	}
}
