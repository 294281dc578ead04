/*
 * Runs the per-tick support effects for units owned by side 254: banner auras, horn blasts that
 * grant rage or slow foes, weave shields, ice bursts, mortar targeting and impact, and fire
 * dousing. register() records each unit's first cooldown tick. update() then drains queued bursts,
 * rebuilds auras when flagged or on the heartbeat, fires due horns and weavers, runs the
 * ice-shield helper and sweeps expired rage and shield entries. taken() is the damage path that
 * applies aura armour, then the ward, then any weave shield. on_killed() queues a burst for a
 * bursting unit that died without bursting, and the next update() fires it. The scratch array _tmp
 * is shared by every spatial query, and each query clears it first.
 */
using Quavira.Sim.Godot;
using System.Collections.Generic;

namespace Quavira.Sim.Sim;

public class SimChoirSupport
{
	/// <summary>
	/// Heartbeat period in ticks: auras are rebuilt whenever w.tick is a multiple of this, even if
	/// no banner changed.
	/// </summary>
	public const long AURA_SCAN = 10L;
	/// <summary>
	/// Rage and shield entries are swept once every this many ticks. Between sweeps, readers test
	/// the end tick themselves.
	/// </summary>
	public const long CLEAN_EVERY = 50L;
	/// <summary>
	/// Caps the candidate ring in crowd_target, so its pairwise count costs at most 24 × 24 = 576
	/// distance checks.
	/// </summary>
	public const long MAX_CROWD = 24L;

	public SimWorld w = null;
	// aura banners (id = true; the declared config IS the value) | horns (id -> cd end) |
	// weavers (id -> cd end) | aura (unit id -> [armor, speed]) | rage (id -> [end,rate])
	// | shields (target id -> [hp, end, heat])
	public GdDict banners = new GdDict();
	public GdDict horns = new GdDict();
	public GdDict weavers = new GdDict();
	public GdDict aura = new GdDict();
	public GdDict rage = new GdDict();
	public GdDict shields = new GdDict();
	public GdDict _burst_done = new GdDict();     // bursters that burst BEFORE dying (aliveness skips)
	public GdArray _pending = new GdArray();      // [origin, src, cfg] — burst queued on the sim side
	/// <summary>
	/// Set when a banner appears or falls, and cleared once update() rebuilds the auras.
	/// </summary>
	public bool _aura_dirty = false;
	/// <summary>
	/// Running counters. Together with the dictionaries they feed hash_into and the dousing total.
	/// </summary>
	public long bursts = 0;
	public long mortar_shots = 0;
	public long horn_blasts = 0;
	public long weaves = 0;
	public double absorbed = 0.0;                 // shield hp burned
	public long doused = 0;                       // fires put out
	/// <summary>
	/// Shared query buffer. Callers that sort or keep results copy it into a new array first,
	/// because the next query clears it.
	/// </summary>
	public GdArray _tmp = new GdArray();
	public SimIceShield ward = null;

	public SimChoirSupport(SimWorld world)
	{
		w = world;
		ward = new SimIceShield(world);
	}

	/// <summary>
	/// Both multipliers fall back to 1.0 for units with no aura entry. Entries change only when
	/// _update_auras rebuilds the table.
	/// </summary>
	public double armor_mult(SimUnit u) { return aura.has(u.id) ? G.F(G.A(aura[u.id])[0]) : 1.0; }
	public double speed_mult(SimUnit u) { return aura.has(u.id) ? G.F(G.A(aura[u.id])[1]) : 1.0; }
	public double rate_mult(SimUnit u) {
		// An entry whose end tick has passed already reads as 1.0, even before the CLEAN_EVERY
		// sweep removes it.
		if (!rage.has(u.id) || G.I(G.A(rage[u.id])[0]) <= w.tick) return 1.0;
		return G.F(G.A(rage[u.id])[1]);
	}

	// ---------- wire ----------
	public long _ticks(double s) { return G.maxi(G.I(s * w.tick_rate), 1L); }
	/// <summary>
	/// _ticks turns seconds into ticks, truncating and never returning less than 1. At a tick rate
	/// of 20, a horn CD_0 of 6 s schedules its first blast 120 ticks after registration.
	/// </summary>
	public void register(SimUnit u)
	{
		if (u.def.has(A.BANNER)) { banners[u.id] = true; _aura_dirty = true; }
		if (u.def.has(A.HORN)) horns[u.id] = w.tick + _ticks(G.F(G.get(G.D(u.def[A.HORN]), A.CD_0, 6.0)));
		if (u.def.has(A.WEAVE)) weavers[u.id] = w.tick + _ticks(G.F(G.get(G.D(u.def[A.WEAVE]), A.CD_0, 4.0)));
		if (u.def.has(A.WARD)) ward.register(u);
	}

	// ---------- per-tick upkeep ----------
	public void update()
	{
		// The queue is swapped for a fresh array before processing. Any burst appended while the
		// loop runs lands in the new array and fires on a later update, not in this loop.
		if (!_pending.is_empty())
		{
			GdArray p = _pending; _pending = new GdArray();
			for (int i = 0; i < p.Count; i++)
			{
				GdArray e = G.A(p[i]);
				// Queued bursts pass any_side = true, so they also hit units owned by 254 as well
				// as enemies.
				_burst_at((Vec2)e[0], G.I(e[1]), G.D(e[2]), true);
			}
		}
		// Re-scan only when a banner it cares about changed — or on the heartbeat,
		// because the new treekin simply steps INTO an old banner's radius and inherits
		// the bonus, no event involved (that drift is the whole reason the heart stays).
		if ((!banners.is_empty() || !aura.is_empty())
			&& (_aura_dirty || w.tick % AURA_SCAN == 0)) { _aura_dirty = false; _update_auras(); }
		// Each helper runs only when its table holds something, so an idle world does no support
		// work.
		if (!horns.is_empty()) _update_horns();
		if (!weavers.is_empty()) _update_weavers();
		if (!ward.singers.is_empty() || !ward.wards.is_empty()) ward.update();
		if (w.tick % CLEAN_EVERY == 0)
		{
			// Rage is dropped once its end tick is no longer in the future.
			foreach (object k in rage.keys()) { if (!(G.I(G.A(rage[k])[0]) > w.tick)) rage.erase(k); }
			foreach (object k in shields.keys())
			{
				// A shield is dropped when it has expired or when its holder is no longer a live
				// unit.
				if (G.I(G.A(shields[k])[1]) <= w.tick || _alive_unit(G.I(k)) == null) shields.erase(k);
			}
		}
	}

	/// <summary>
	/// Returns null for a missing id, a dead entity or a non-unit entity. Callers use that null to
	/// prune their tables.
	/// </summary>
	public SimUnit _alive_unit(long id)
	{
		SimEntity e = w.entities.get(id, null) as SimEntity;
		return (e != null && e.alive && e is SimUnit) ? e as SimUnit : null;
	}

	// True while any aura, shield, rage or ward effect is live.
	public bool active() {
		return !(aura.is_empty() && shields.is_empty() && rage.is_empty()) || ward.active();
	}

	// ---------- Ironbark Banner ----------
	public void _update_auras()
	{
		// The table is rebuilt from scratch, so a unit that has walked out of every radius loses
		// its bonus on this scan.
		aura.clear();
		// Only the spatial hash of side 254 is searched. If it is missing, dead banners are still
		// pruned but no unit gets an aura.
		SpatialHash hash = w.team_hash.get(254L, null) as SpatialHash;
		GdArray drop = new GdArray();
		foreach (object k in banners.keys())
		{
			SimUnit b = _alive_unit(G.I(k));
			// Dead banners are gathered first and erased after the loop, so banners is not
			// modified while its keys are walked.
			if (b == null) { drop.append(k); continue; }
			if (hash == null) continue;
			GdDict bd = G.D(b.def[A.BANNER]);
			double r = G.F(G.get(bd, A.RADIUS, 12.0));
			double arm = G.F(G.get(bd, A.ARMOR, 0.8));
			double spd = G.F(G.get(bd, A.SPEED, 1.1));
			_tmp.clear();
			// The query uses a one-unit margin. The exact test below measures centre distance only
			// and ignores the unit's radius.
			hash.query(b.pos, r + 1.0, _tmp);
			for (int i = 0; i < _tmp.Count; i++)
			{
				SimUnit u = _tmp[i] as SimUnit;
				if (u == null || !u.alive || u == b || u.owner != 254L || u.is_air) continue;
				if (u.pos.distance_to(b.pos) > r) continue;
				// Overlapping banners combine to the lowest armour and the highest speed. With
				// banners giving 0.8/1.1 and 0.7/1.05, the unit ends up with 0.7/1.1.
				if (aura.has(u.id))
				{
					GdArray a = G.A(aura[u.id]);
					a[0] = G.minf(G.F(a[0]), arm);
					a[1] = G.maxf(G.F(a[1]), spd);
				}
				else aura[u.id] = new GdArray { arm, spd };
			}
		}
		for (int i = 0; i < drop.Count; i++) banners.erase(drop[i]);
	}
	/// <summary>
	/// The slow multiplier is replaced only if the old slow has ended or the new one is stronger,
	/// meaning lower. The end tick and the attack cooldown are only ever extended. An active 0.5
	/// slow therefore survives a new 0.6 slow, but takes the later end tick.
	/// </summary>
	public void _falter(SimUnit v, double s, double speed) {
		long until = w.tick + _ticks(s);
		if (w.tick >= v.slow_until || speed < v.slow_mult) v.slow_mult = speed;
		v.slow_until = G.maxi(v.slow_until, until);
		v.cooldown = G.maxf(v.cooldown, s);
	}
	public void _update_horns()
	{
		// The loop walks the key array taken before it starts, so erasing a dead horn unit
		// mid-loop is fine.
		GdArray ks = horns.keys();
		for (int i = 0; i < ks.Count; i++)
		{
			long id = G.I(ks[i]);
			SimUnit u = _alive_unit(id);
			if (u == null) { horns.erase(id); continue; }
			if (w.tick < G.I(horns[id])) continue;
			GdDict cfg = G.D(u.def[A.HORN]);
			// With no enemy inside the horn radius, the unit retries after CD_1 (1 s by default)
			// instead of waiting out the full cooldown.
			if (w.find_nearest_enemy(u, G.F(G.get(cfg, A.RADIUS, 15.0)), false, true, true, false) == null)
			{
				horns[id] = w.tick + _ticks(G.F(G.get(cfg, A.CD_1, 1.0)));   // nobody close: barely off the clock
				continue;
			}
			// The full cooldown is set before blast() runs.
			horns[id] = w.tick + _ticks(G.F(G.get(cfg, A.COOLDOWN, 20.0)));
			blast(u);
		}
	}
	// ---------- Hornblow ----------
	public GdArray blast(SimUnit u)
	{
		// The HORN config falls back to an empty dictionary, so blast() also works for a unit
		// without one, using every default.
		GdDict bd = G.Dn(G.get(u.def, A.HORN, new GdDict()));
		double r = G.F(G.get(bd, A.RADIUS, 15.0));
		long until = w.tick + _ticks(G.F(G.get(bd, A.DURATION, 8.0)));
		double rate = G.F(G.get(bd, A.RATE, 1.3));
		double slow = G.F(G.get(bd, A.SLOW, 1.5));
		double slowk = G.F(G.get(bd, A.SLOW_MULT, 0.5));
		horn_blasts++;
		long caught = 0L; long faltered = 0L; long spared = 0L;
		_tmp.clear();
		w.unit_hash.query(u.pos, r + 1.0, _tmp);
		// The results are copied and sorted by id, so rage and slows are applied in id order
		// regardless of hash bucket order.
		GdArray found = new GdArray(_tmp);
		found.sort_custom((object a, object b) => ((SimEntity)a).id < ((SimEntity)b).id);
		for (int i = 0; i < found.Count; i++)
		{
			SimUnit v = found[i] as SimUnit;
			if (v == null || !v.alive || v.is_air || v.shelter_id != 0) continue;
			// Reach counts the victim's radius, so a large unit is caught when its edge enters the
			// radius.
			if (v.pos.distance_to(u.pos) > r + v.radius) continue;
			if (v.owner == 254L)
			{
				// A fresh rage entry is made if none exists or the old one has expired. Otherwise
				// the end tick is extended and the higher rate is kept.
				object e = rage.get(v.id, null);
				if (e == null || !(G.I(G.A(e)[0]) > w.tick)) rage[v.id] = new GdArray { until, rate };
				else
				{
					G.A(e)[0] = G.maxi(G.I(G.A(e)[0]), until);
					G.A(e)[1] = G.maxf(G.F(G.A(e)[1]), rate);
				}
				caught++;
			}
			else if (w.is_enemy(254L, v.team))
			{
				// Enemies standing where knell_protects holds are counted as spared and take no
				// slow.
				if (w.winter.knell_protects(v.pos))
				{
					spared++;
					continue;
				}
				_falter(v, slow, slowk);
				faltered++;
			}
		}
		w.emit_public(new GdDict {
			{ A.T, A.HORN }, { A.O, u.id }, { A.X, u.pos.x }, { A.Y, u.pos.y }, { A.AREA, r },
			{ A.UNTIL, until }, { A.HITS, caught }, { A.DEBUFFED, faltered }, { A.SPARED, spared } });
		// Returns the allies raged, the foes slowed and the foes spared, the same counts sent in
		// the event.
		return new GdArray { caught, faltered, spared };
	}

	// ---------- Weave Shelter ----------
	public void _update_weavers()
	{
		GdArray ks = weavers.keys();
		for (int i = 0; i < ks.Count; i++)
		{
			long id = G.I(ks[i]);
			SimUnit u = _alive_unit(id);
			if (u == null) { weavers.erase(id); continue; }
			if (w.tick < G.I(weavers[id])) continue;
			GdDict cfg = G.D(u.def[A.WEAVE]);
			// A weave that shields nobody retries after CD_1. A successful weave waits the full
			// cooldown, 12 s by default.
			if (weave(u).is_empty()) weavers[id] = w.tick + _ticks(G.F(G.get(cfg, A.CD_1, 1.0)));
			else weavers[id] = w.tick + _ticks(G.F(G.get(cfg, A.COOLDOWN, 12.0)));
		}
	}
	public GdArray weave(SimUnit u)
	{
		GdDict sd = G.Dn(G.get(u.def, A.WEAVE, new GdDict()));
		double r = G.F(G.get(sd, A.RANGE, 10.0));
		// HEART_BELOW serves two purposes. It is the hp given to each new shield, and any ally
		// already holding a live shield with at least that much hp is skipped.
		double best = G.F(G.get(sd, A.HEART_BELOW, 60.0));
		SpatialHash hash = w.team_hash.get(254L, null) as SpatialHash;
		if (hash == null) return new GdArray();
		_tmp.clear();
		hash.query(u.pos, r + 1.0, _tmp);
		GdArray cand = new GdArray();
		for (int i = 0; i < _tmp.Count; i++)
		{
			SimUnit a = _tmp[i] as SimUnit;
			if (a == null || !a.alive || a == u || a.owner != 254L || a.is_air) continue;
			if (a.def.has(A.NEXUS)) continue;   // a whole town is not a treant: the heart answers a lost ALLY, never the rooted city
			if (a.pos.distance_to(u.pos) > r + a.radius) continue;
			object e = shields.get(a.id, null);
			// Live shields below the threshold still qualify, so they can be topped back up.
			if (e != null && G.I(G.A(e)[1]) > w.tick && G.F(G.A(e)[0]) >= best) continue;
			cand.append(a);
		}
		if (cand.is_empty()) return new GdArray();
		// Candidates are ranked with FRONTLINE units first, then by larger max_hp, then by lower
		// id as a stable tie-break.
		cand.sort_custom((object a, object b) => {
			SimUnit x = (SimUnit)a; SimUnit y = (SimUnit)b;
			bool xf = x.classes.Has(A.FRONTLINE); bool yf = y.classes.Has(A.FRONTLINE);
			if (xf != yf) return xf;
			if (x.max_hp != y.max_hp) return x.max_hp > y.max_hp;
			return x.id < y.id;
		});
		// At most MAX allies are shielded (5 by default). The rest of the ranked list is ignored.
		long n = G.mini(cand.size(), G.I(G.get(sd, A.MAX, 5L)));
		long until = w.tick + _ticks(G.F(G.get(sd, A.SHIELD_TIME, 10.0)));
		double heat = G.F(G.get(sd, A.HEAT, 2.0));
		GdArray shielded = new GdArray();
		for (long i = 0; i < n; i++)
		{
			SimUnit t = (SimUnit)cand[(int)i];
			object e = shields.get(t.id, null);
			if (e == null || !(G.I(G.A(e)[1]) > w.tick)) shields[t.id] = new GdArray { best, until, heat };
			else
			{
				// a fresher weave never drops a standing one
				G.A(e)[0] = G.maxf(G.F(G.A(e)[0]), best);
				G.A(e)[1] = G.maxi(G.I(G.A(e)[1]), until);
				// Heat is always overwritten with the newest weave's value, while hp and end tick
				// keep the larger of old and new.
				G.A(e)[2] = heat;
			}
			shielded.append(t.id);
		}
		weaves++;
		w.emit_public(new GdDict {
			{ A.T, "weave" }, { A.O, u.id }, { A.X, u.pos.x }, { A.Y, u.pos.y },
			{ A.IDS, shielded }, { A.UNTIL, until }, { A.HP, best } });
		// Returns the shielded ids. An empty result means no weave happened and the counter did
		// not move.
		return shielded;
	}

	// ---- damage seam: the armour scales the blow first, THEN wards and shields soak it ----
	public double taken(SimUnit u, double amount, GdDict atk, long attacker_id, long src_owner)
	{
		double a = amount;
		// Aura armour scales the blow first, so the ward and the shield see the reduced amount.
		if (!aura.is_empty()) a *= armor_mult(u);
		if (!ward.wards.is_empty())
		{
			a = ward.absorb(u, a, atk, attacker_id, src_owner);
			// Damage fully soaked by the ward skips the shield entirely.
			if (a <= 0.0) return 0.0;
		}
		if (shields.is_empty() || !shields.has(u.id)) return a;
		GdArray s = G.A(shields[u.id]);
		// An expired shield is removed lazily here, on the first hit after it lapses.
		if (!(G.I(s[1]) > w.tick)) { shields.erase(u.id); return a; }
		// Fire, as judged by SimPaleKing.is_fire, costs the shield heat times the damage. Any
		// other damage costs 1.0 times the damage.
		double heat = SimPaleKing.is_fire(w, w.winter.pale, atk, attacker_id, src_owner) ? G.F(s[2]) : 1.0;
		double cost = a * heat;
		// For a = 20 with heat 2, the cost is 40, which is under 50. The shield keeps 10 hp and
		// the unit takes nothing.
		if (cost < G.F(s[0])) { s[0] = G.F(s[0]) - cost; absorbed += a; return 0.0; }
		// Spill is converted back into damage units. For a = 30, heat 2 and 50 hp left, the cost
		// is 60, the spill is (60 − 50) / 2 = 5, and 25 is counted as absorbed.
		double spill = (cost - G.F(s[0])) / heat;
		absorbed += a - spill;
		shields.erase(u.id);
		w.emit_public(new GdDict { { A.T, "weave_break" }, { A.O, u.id }, { A.X, u.pos.x }, { A.Y, u.pos.y } });
		return spill;
	}
	public double shield_of(SimUnit u)
	{
		object e = shields.get(u.id, null);
		// An expired shield reads as 0, even before the sweep or taken() removes it.
		if (e == null || !(G.I(G.A(e)[1]) > w.tick)) return 0.0;
		return G.F(G.A(e)[0]);
	}

	// Picks the enemy in reach with the most others packed around it (nearest first on ties).
	public SimUnit crowd_target(SimUnit u, double reach)
	{
		GdDict ad = u.attack;
		GdDict cf = G.Dn(ad.get(A.MORTAR, new GdDict()));
		// A MORTAR config marks the attacker as a mortar. Its crowd padding then comes from
		// SPLASH, and otherwise from the BURST radius, which defaults to 4.
		bool cone = !cf.is_empty();
		double cpad = cone ? G.F(G.get(cf, A.SPLASH, 0.0)) : G.F(G.get(G.Dn(ad.get(A.BURST, GdDict.Empty)), A.RADIUS, 4.0));
		double minr = G.F(G.get(ad, A.DEADZONE, 0.0));
		_tmp.clear();
		// Results from every enemy team's hash accumulate in _tmp, since it is cleared only once
		// before the loop.
		foreach (object team in w.team_hash.keys())
		{
			if (!w.is_enemy(254L, G.I(team))) continue;
			(w.team_hash[team] as SpatialHash).query(u.pos, reach + 1.0, _tmp);
		}
		GdArray ring = new GdArray();
		for (int i = 0; i < _tmp.Count; i++)
		{
			SimUnit v = _tmp[i] as SimUnit;
			if (v == null || !v.alive || v.airborne() || v.shelter_id != 0 || v.passive) continue;
			if (!w.is_enemy(254L, v.team)) continue;
			// Garrisoned enemies can be chosen only by a mortar.
			if (v.garrison_id != 0 && !cone) continue;
			double d = v.edge_distance(u.pos);
			// Edge distance must lie between the deadzone and the reach, so targets too close to
			// the mortar are excluded.
			if (d > reach || d < minr) continue;
			ring.append(v);
		}
		if (ring.is_empty()) return null;
		// The ring is sorted nearest first, with ties broken by id, so the trim keeps the closest
		// MAX_CROWD units.
		ring.sort_custom((object a, object b) => {
			SimEntity x = (SimEntity)a; SimEntity y = (SimEntity)b;
			double dx = x.pos.distance_squared_to(u.pos); double dy = y.pos.distance_squared_to(u.pos);
			return dx < dy || (dx == dy && x.id < y.id);
		});
		if (ring.size() > MAX_CROWD) ring.resize(MAX_CROWD);
		SimUnit best = null;
		long best_n = -1;
		double rr = cpad * cpad;
		for (int i = 0; i < ring.Count; i++)
		{
			SimUnit fi = (SimUnit)ring[i];
			long n = 0;
			for (int j = 0; j < ring.Count; j++)
			{
				SimUnit fj = (SimUnit)ring[j];
				// The count includes fi itself at distance zero, so every candidate scores at
				// least 1.
				if (fj.pos.distance_squared_to(fi.pos) <= rr) n++;
			}
			if (n > best_n) { best = fi; best_n = n; }   // strict > keeps the nearest-sorted earliest
		}
		return best;
	}
	/// <summary>
	/// spawn_projectile is expected to append to w.projectiles, and back() reads that new
	/// projectile.
	/// </summary>
	public void fire_mortar(SimUnit u, SimEntity t, GdDict atk)
	{
		w.spawn_projectile(u, t, atk, u.bonus);
		SimProjectile pr = w.projectiles.back() as SimProjectile;   // spawn_projectile on the same tick
		mortar_shots++;
		// The fuse is the impact tick rounded up. A 1.2 s travel at 20 ticks per second gives a
		// fuse of w.tick + 24.
		long fuse = w.tick + G.ceili(pr.travel * w.tick_rate);
		w.emit_public(new GdDict {
			{ A.T, "mortar_fire" }, { A.O, u.id }, { A.X, pr.aim.x }, { A.Y, pr.aim.y },
			{ A.AREA, G.F(G.get(G.D(atk[A.MORTAR]), A.SPLASH, 3.0)) }, { A.FUSE, fuse } });
	}
	public void mortar_impact(SimProjectile pr)
	{
		// Own splash: damage falls off with distance from the aim point.
		GdDict atk = pr.attack;
		GdDict cfg = G.D(atk[A.MORTAR]);
		double r = G.F(G.get(cfg, A.SPLASH, 3.0));
		double falloff = G.F(G.get(cfg, A.FALLOFF, 0.4));
		double blast = G.F(G.get(atk, A.DAMAGE, 0.0));
		long until = w.tick + _ticks(G.F(G.get(cfg, A.SLOW_TIME, 3.0)));
		double speed = G.F(G.get(cfg, A.SLOW_SPEED, 0.6));
		GdDict knock = w.knockback.tier(G.get(cfg, A.KNOCK, A.NONE));
		// This is a shallow copy without FIRE and MORTAR. Erasing those top-level keys leaves the
		// projectile's own attack dictionary unchanged.
		GdDict hit = atk.duplicate(false);
		hit.erase(A.FIRE); hit.erase(A.MORTAR);
		_tmp.clear();
		foreach (object team in w.team_hash.keys())
		{
			if (w.is_enemy(254L, G.I(team))) (w.team_hash[team] as SpatialHash).query(pr.aim, r + 2.0, _tmp);
		}
		GdArray found = new GdArray(_tmp);
		found.sort_custom((object a, object b) => ((SimEntity)a).id < ((SimEntity)b).id);
		long n = 0;
		for (int i = 0; i < found.Count; i++)
		{
			SimUnit v = found[i] as SimUnit;
			if (v == null || !v.alive || v.shelter_id != 0 || v.airborne()) continue;
			if (!w.is_enemy(254L, v.team)) continue;
			// The distance is measured to the victim's edge and clamped at zero, so a unit
			// overlapping the aim point takes the full blast.
			double d = G.maxf(v.pos.distance_to(pr.aim) - v.radius, 0.0);
			if (d > r) continue;
			hit[A.DAMAGE] = blast * SimCatapult.falloff(d, r, falloff);
			w.deal_damage(v, hit, pr.bonus, pr.source_owner, pr.source_id, pr.origin);
			n++;
			// Knockback strength is 1 at the aim point and falls linearly to 0 at the splash edge.
			// With d = 1.5 and r = 3 it is 0.5. The 0.01 floor avoids dividing by zero.
			if (!knock.is_empty() && v.alive) w.knockback.knock(v, pr.aim, 1.0 - G.clampf(d / G.maxf(r, 0.01), 0.0, 1.0), knock, pr.source_owner, pr.source_id);
			if (v.alive)
			{
				// This applies the same strongest-slow rule as _falter, but without touching the
				// attack cooldown.
				if (w.tick >= v.slow_until || speed < v.slow_mult) v.slow_mult = speed;
				v.slow_until = G.maxi(v.slow_until, until);
			}
		}
		// Only the projectile's target building is checked, and it takes the undiminished blast
		// when its edge is inside the splash.
		SimEntity struck = w.entities.get(pr.target_id, null) as SimEntity;
		if (struck != null && struck.alive && struck is SimBuilding && ((SimBuilding)struck).edge_distance(pr.aim) <= r)
		{
			hit[A.DAMAGE] = blast;   // buildings take the full blast (damage_splash parity)
			w.deal_damage(struck, hit, pr.bonus, pr.source_owner, pr.source_id, pr.origin);
		}
		w.emit_public(new GdDict {
			{ A.T, "mortar_impact" }, { A.X, pr.aim.x }, { A.Y, pr.aim.y }, { A.AREA, r }, { A.HITS, n } });
	}

	// ---------- Ice Burst ----------
	public void burst(SimUnit u)
	{
		// The unit is marked before bursting, so the on_killed call caused by the kill below does
		// not queue a second burst.
		_burst_done[u.id] = true;
		_burst_at(u.pos, u.id, G.D(u.attack[A.BURST]), false);
		// The burst itself may already have killed the unit, so kill is called only if it is still
		// alive.
		if (u.alive) w.kill(u, -1L, true);
	}

	// ---------- death (Unit.kill calls this) ----------
	public void on_killed(SimUnit u)
	{
		if (u.attack.has(A.BURST))
		{
			// A unit that burst on purpose just clears its mark. Any other death queues the burst
			// for the next update().
			if (_burst_done.has(u.id)) _burst_done.erase(u.id);
			else _pending.append(new GdArray { u.pos, u.id, u.attack[A.BURST] });
		}
		if (banners.has(u.id))
		{
			banners.erase(u.id);
			// The banner is erased before _banner_fall, which then flags the auras for rebuilding.
			_banner_fall(u);
		}
		// These erases do nothing for ids that are not present.
		horns.erase(u.id);
		weavers.erase(u.id);
		if (!ward.singers.is_empty() || !ward.wards.is_empty()) ward.on_killed(u);
		// rage / shields / aura entries for the dead are harmless — the
		// per-tick scan and the CLEAN_EVERY sweep find them dead or expired and drop them.
	}
	/// <summary>
	/// Every unit currently in the aura table and within this banner's radius is slowed, even one
	/// whose bonus came from a different banner.
	/// </summary>
	public void _banner_fall(SimUnit b)   // losing a banner rattles the units it was covering
	{
		GdDict bd = G.Dn(G.get(b.def, A.BANNER, new GdDict()));
		double slow = G.F(G.get(bd, A.SLOW, 2.0));
		double speed = G.F(G.get(bd, A.SLOW_MULT, 0.4));
		double r = G.F(G.get(bd, A.RADIUS, 12.0));
		long hit = 0L;
		GdArray ks = aura.keys();
		for (int i = 0; i < ks.Count; i++)
		{
			SimUnit v = _alive_unit(G.I(ks[i]));
			if (v == null || !(v.pos.distance_to(b.pos) <= r)) continue;
			_falter(v, slow, speed);
			hit++;
		}
		_aura_dirty = true;   // and the aura is gone either way
		w.emit_public(new GdDict {
			{ A.T, "banner_fall" }, { A.O, b.id }, { A.X, b.pos.x }, { A.Y, b.pos.y }, { A.AREA, r }, { A.HITS, hit } });
	}

	public void _burst_at(Vec2 pos, long src, GdDict bd, bool any_side)
	{
		bursts++;
		double r = G.F(G.get(bd, A.RADIUS, 4.0));
		double fall = G.F(G.get(bd, A.FALLOFF, 0.5));
		double full = G.F(G.get(bd, A.DAMAGE, 70.0));
		GdDict knock = w.knockback.tier(G.get(bd, A.KNOCK, A.NONE));
		long until = w.tick + _ticks(G.F(G.get(bd, A.FREEZE, 1.5)));
		// One hit dictionary is reused for every victim, with only DAMAGE rewritten per target.
		GdDict hit = new GdDict { { A.ELEMENT, A.ICE }, { A.DAMAGE, full } };
		_tmp.clear();
		w.unit_hash.query(pos, r + 2.0, _tmp);
		GdArray found = new GdArray(_tmp);
		found.sort_custom((object a, object b) => ((SimEntity)a).id < ((SimEntity)b).id);
		long n = 0;
		for (int i = 0; i < found.Count; i++)
		{
			SimUnit v = found[i] as SimUnit;
			if (v == null || !v.alive || v.id == src || v.shelter_id != 0 || v.airborne()) continue;   // treants ward; wings out-climb
			// Enemies of 254 are always hit. Units owned by 254 are hit only when any_side is
			// true, as for queued death bursts.
			if (!w.is_enemy(254L, v.team) && !(any_side && v.owner == 254L)) continue;
			double d = G.maxf(v.pos.distance_to(pos) - v.radius, 0.0);
			if (d > r) continue;
			double dmg = full * SimCatapult.falloff(d, r, fall);
			hit[A.DAMAGE] = dmg;
			// Damage is credited to owner 254 with the bursting unit's id as source, even after
			// that unit has died.
			w.deal_damage(v, hit, new GdDict(), 254L, src, pos);
			n++;
			if (!v.alive) continue;   // lethal loses the stun and the fling alike
			// Freeze only ever lengthens, so a shorter burst cannot cut an existing freeze short.
			v.frozen_until = G.maxi(v.frozen_until, until);
			w.knockback.knock(v, pos, 1.0 - G.clampf(d / G.maxf(r, 0.01), 0.0, 1.0), knock, 254L, src);
		}
		// Structures: enemy buildings whose edge lies within the radius take flat damage,
		// nearest first, up to a cap.
		GdArray fb = new GdArray();
		// A wide margin is used here because building distance is measured to the edge, not the
		// centre.
		w.bhash.query(pos, r + 6.0, fb);
		GdArray fbs = new GdArray();
		for (int i = 0; i < fb.Count; i++)
		{
			SimBuilding b = fb[i] as SimBuilding;
			if (b == null || !b.alive || !w.is_enemy(254L, b.team)) continue;
			double d = b.edge_distance(pos);
			// Entries hold [edge distance, id, building] so they can be sorted nearest first, then
			// by id.
			if (d <= r) fbs.append(new GdArray { d, b.id, b });
		}
		fbs.sort_custom((object a, object b) => {
			GdArray x = (GdArray)a; GdArray y = (GdArray)b;
			return G.F(x[0]) < G.F(y[0]) || (G.F(x[0]) == G.F(y[0]) && G.I(x[1]) < G.I(y[1]));
		});
		GdDict bhit = new GdDict { { A.ELEMENT, A.ICE }, { A.DAMAGE, G.F(G.get(bd, A.BUILDING, 140.0)) } };
		// At most BUILDING_COUNT structures (3 by default) take the flat building damage.
		long bcap = G.mini(fbs.size(), G.I(G.get(bd, A.BUILDING_COUNT, 3L)));
		for (long i = 0; i < bcap; i++) w.deal_damage((SimEntity)G.A(fbs[(int)i])[2], bhit, new GdDict(), 254L, src, pos);
		GdDict doused = douse_fires(pos, r);
		GdDict ev = new GdDict {
			{ A.T, "ice_burst" }, { A.O, src }, { A.X, pos.x }, { A.Y, pos.y }, { A.AREA, r },
			{ A.ANY_SIDE, any_side }, { A.HITS, n } };
		// The miners, thawed and doused id lists from douse_fires are folded into the burst event.
		ev.merge(doused, false);
		w.emit_public(ev);
	}

	// Puts out fire zones, burning units and burning buildings within r of pos;
	// returns the ids it touched.
	public GdDict douse_fires(Vec2 pos, double r)
	{
		// Collects the ids of catapult and hero fire zones that overlap the circle, meaning their
		// centre lies within r plus the zone's own area.
		GdArray miners = new GdArray();
		if (w.catapult != null)
			foreach (object k in w.catapult.zones.keys())
			{
				GdDict zz = G.D(w.catapult.zones[k]);
				if (((Vec2)zz[A.POS]).distance_to(pos) <= r + G.F(zz[A.AREA])) { w.catapult.zones.erase(k); miners.append(G.I(k)); }
			}
		SimHeroes heroes = w.versus != null ? w.versus.heroes : null;
		if (heroes != null)
			foreach (object k in heroes.fire_zones.keys())
			{
				GdDict zz = G.D(heroes.fire_zones[k]);
				if (((Vec2)zz[A.POS]).distance_to(pos) <= r + G.F(zz[A.AREA])) { heroes.fire_zones.erase(k); miners.append(G.I(k)); }
			}
		GdArray thawed = new GdArray();
		_tmp.clear();
		w.unit_hash.query(pos, r + 2.0, _tmp);   // flood + tree slop
		GdArray us = new GdArray(_tmp);
		us.sort_custom((object a, object b) => ((SimEntity)a).id < ((SimEntity)b).id);
		for (int i = 0; i < us.Count; i++)
		{
			SimUnit v = us[i] as SimUnit;
			if (v == null || !v.alive || v.pos.distance_to(pos) > r + v.radius) continue;
			bool hit = false;
			if (heroes != null && heroes.burning.has(v.id)) { heroes.burning.erase(v.id); hit = true; }
			// burn_until is set to the current tick rather than removed, which ends the burn on
			// the next check.
			if (v.burn_until > w.tick)
			{
				v.burn_until = w.tick;
				hit = true;
			}
			if (hit) thawed.append(v.id);
		}
		GdArray found = new GdArray();
		w.bhash.query(pos, r + 6.0, found);
		GdArray doused = new GdArray();
		for (int i = 0; i < found.Count; i++)
		{
			SimBuilding b = found[i] as SimBuilding;
			if (b == null || !b.alive || b.edge_distance(pos) > r) continue;
			bool hit = false;
			if (b.burn_until > w.tick)
			{
				b.burn_until = w.tick;   // see the unit loop: let the live-step retire the slot
				hit = true;
			}
			// A lit building with a FIRE_RING is handed to w.air.douse and counts as doused.
			if (b.lit && b.def.has(A.FIRE_RING)) { w.air.douse(b, false); hit = true; }
			if (hit) doused.append(b.id);
		}
		doused.sort();
		// a doused building resets the Pale's lit clock
		if (!doused.is_empty() && w.winter.pale != null) w.winter.pale._lit_tick = -100000L;
		// The lifetime total adds zones removed, units thawed and buildings doused.
		this.doused += miners.size() + thawed.size() + doused.size();
		return new GdDict { { A.MINERS, miners }, { A.THAWED, thawed }, { A.DOUSED, doused } };
	}

	// ---------- faithfulness ----------
	public GdArray resync_msgs()
	{
		// One message is built per live shield, with owner 0 and the RESYNC flag. Each reports the
		// current hp and end tick, not the original weave.
		GdArray msgs = new GdArray();
		GdArray ids = shields.keys();
		for (int i = 0; i < ids.Count; i++)
		{
			GdArray s = G.A(shields[ids[i]]);
			SimUnit u = _alive_unit(G.I(ids[i]));
			if (u == null || !(G.I(s[1]) > w.tick)) continue;
			msgs.append(new GdDict {
				{ A.T, "weave" }, { A.O, 0L }, { A.X, u.pos.x }, { A.Y, u.pos.y },
				{ A.IDS, new GdArray { u.id } }, { A.UNTIL, G.I(s[1]) }, { A.HP, G.F(s[0]) }, { A.RESYNC, true } });
		}
		// Ward messages follow the weave messages.
		msgs.AppendArray(ward.resync_msgs());
		return msgs;
	}
	/// <summary>
	/// The ward always hashes first. The early return then leaves an untouched support state
	/// contributing nothing further.
	/// </summary>
	public void hash_into(List<double> f)
	{
		ward.hash_into(f);
		if (banners.is_empty() && horns.is_empty() && weavers.is_empty() && aura.is_empty()
			&& rage.is_empty() && shields.is_empty() && _pending.is_empty()
			&& bursts == 0 && mortar_shots == 0) return;
		f.Add(banners.size()); f.Add(aura.size()); f.Add(rage.size()); f.Add(shields.size());
		f.Add(bursts); f.Add(mortar_shots); f.Add(horn_blasts); f.Add(weaves);
		f.Add(absorbed); f.Add(doused);
		// Cooldown ticks and shield entries are added in dictionary key order, so that order
		// shapes the resulting hash.
		foreach (object k in horns.keys()) f.Add(G.F(horns[k]));
		foreach (object k in weavers.keys()) f.Add(G.F(weavers[k]));
		foreach (object k in shields.keys()) { f.Add(G.F(k)); f.Add(G.F(G.A(shields[k])[0])); f.Add(G.F(G.A(shields[k])[1])); }
	}
}
