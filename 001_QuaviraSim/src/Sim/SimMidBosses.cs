/*
 * Runs mid-boss encounters: a static schedule maps note numbers to boss songs, spawn places
 * empowered boss units, and update advances each ability's timers once per tick. Each ability
 * keeps its own dictionary keyed by unit id (mothers, cocoons, bells, callers, twins) or a list of
 * pending records (revives, slides, walls). Entries are added when a unit is registered or acts,
 * and dropped when their unit is found dead or the record fires. The factor dictionary stores each
 * boss's hp and damage multipliers so the units it produces later inherit them. on_killed must be
 * told of deaths to break cocoons and start twin revivals; resync_msgs rebuilds public events from
 * current state, and hash_into appends a numeric summary to a list.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

public class SimMidBosses
{
	/// <summary>
	/// Owning world; every timer here is measured in its ticks.
	/// </summary>
	public SimWorld w = null;
	public GdDict cfg = new GdDict();
	/// <summary>
	/// Health multiplier for spawned bosses, read from settings by co-op difficulty in the
	/// constructor.
	/// </summary>
	public double hp_mult = 1.0;
	/// <summary>
	/// Unit id to [hp factor, damage factor] as passed to _empower; cocoons and twin revivals read
	/// it to scale what they create.
	/// </summary>
	public GdDict factor = new GdDict();
	/// <summary>
	/// Mother unit id to the tick of its next cocoon attempt.
	/// </summary>
	public GdDict mothers = new GdDict();
	/// <summary>
	/// Cocoon unit id to [hatch tick, mother id].
	/// </summary>
	public GdDict cocoons = new GdDict();
	/// <summary>
	/// Bell unit id to [next toll tick, warning already sent].
	/// </summary>
	public GdDict bells = new GdDict();
	/// <summary>
	/// Building id to the tick until which it stays silenced; the latest expiry wins when tolls
	/// overlap.
	/// </summary>
	public GdDict silenced = new GdDict();
	/// <summary>
	/// Id to expiry tick, read by is_muted and pruned with silenced.
	/// </summary>
	public GdDict muted = new GdDict();
	/// <summary>
	/// Symmetric map: each twin's id points to its partner's id.
	/// </summary>
	public GdDict twins = new GdDict();
	/// <summary>
	/// Pending revivals as [tick, position, surviving twin id, sector, dead unit id, hp factor,
	/// damage factor].
	/// </summary>
	public GdArray revives = new GdArray();
	/// <summary>
	/// Caller unit id to the tick of its next slide attempt.
	/// </summary>
	public GdDict callers = new GdDict();
	/// <summary>
	/// Slide records waiting for their warn tick before they hit.
	/// </summary>
	public GdArray slides = new GdArray();
	/// <summary>
	/// Active snow walls, each melting as its "t" climbs toward "hp".
	/// </summary>
	public GdArray walls = new GdArray();
	/// <summary>
	/// Next slide id, taken and then incremented by call_slide.
	/// </summary>
	public long _next_slide = 1;
	/// <summary>
	/// Reused result buffer for the spatial queries in toll and _houses_in; each use clears it
	/// first.
	/// </summary>
	public GdArray _scratch = new GdArray();
	/// <summary>
	/// Unit id to the last tick a block event was emitted, used to throttle those events.
	/// </summary>
	public GdDict _block_tick = new GdDict();

	public SimMidBosses(SimWorld world, GdDict c)
	{
		this.w = world;
		this.cfg = c;
		// If settings or the difficulty entry is missing, the multiplier is 1.0.
		this.hp_mult = G.F(G.Dn(this.cfg.get("settings", GdDict.Empty)).get(w.coop_difficulty, 1.0));
	}
	/// <summary>
	/// Builds a note-to-song map up to note upto: each song listed for this difficulty (or with no
	/// difficulty list) claims notes from its first appearance at its period, nudging to a nearby
	/// free note on conflicts.
	/// </summary>
	public static GdDict schedule(GdDict c, string difficulty, long upto)
	{
		GdDict all = G.Dn(c.get("bosses", new GdDict()));
		var songs = G.Dn(all.get("songs", new GdDict()));
		GdArray ids = new GdArray();
		foreach (var k in songs.keys())
		{
			GdArray d = G.An(G.D(songs[k]).get("difficulties", new GdArray()));
			if (d.is_empty() || d.Has(difficulty)) ids.append(G.S(k));
		}
		// Sorts by first_appearance descending, with song key ascending on ties, so songs that
		// appear later claim their notes first and earlier songs get shifted around them.
		ids.sort_custom((object a, object b) =>
		{
			long fa = G.I(G.D(songs[a]).get("first_appearance", 1L));
			long fb = G.I(G.D(songs[b]).get("first_appearance", 1L));
			return fa > fb || fa == fb && Variant.StrLess(G.S(a), G.S(b));
		});
		long front_period = G.I(G.Dn(c.get("winter_front", GdDict.Empty)).get("period_notes", 0L));
		long curfew_period = G.I(G.Dn(c.get("curfew", GdDict.Empty)).get("period_notes", 0L));
		var by = new GdDict();
		// Offsets tried in order of distance: the note itself, then one below, one above, two
		// below, and so on up to four.
		var offsets = new long[] { 0L, -1L, 1L, -2L, 2L, -3L, 3L, -4L, 4L};
		for (long i = 0; i < (long)ids.Count; i++)
		{
			var sid = ids[(int)i];
			long f = G.maxi(G.I(G.D(songs[sid]).get("first_appearance", 1L)), 1L);
			long p = G.maxi(G.I(G.D(songs[sid]).get("period_notes", 10L)), 1L);
			// Goes four notes past upto so a note just beyond the limit can still shift down into
			// range; e.g. first 3, period 5, upto 10 visits notes 3, 8 and 13, and 13 can land on
			// 10 only if 13, 12, 14 and 11 are all rejected.
			for (long note = f; note <= upto + 4L; note += p)
			{
				foreach (long o in offsets)
				{
					long n = note + o;
					// A candidate is rejected if it is before the song's first appearance, already
					// taken, or a multiple of the winter front or curfew period (a period of 0
					// disables that check); if all nine offsets fail, the note is dropped.
					if (n < f || by.has(n) || front_period > 0L && n % front_period == 0L || curfew_period > 0L && n % curfew_period == 0L) continue;
					by[n] = sid;
					break;
				}
			}
		}
		// Removes candidates that landed past upto; they were only kept to block other songs from
		// those notes.
		foreach (var key in by.keys()) if (G.I(key) > upto) by.erase(key);
		return by;
	}
	/// <summary>
	/// Returns the boss for zero-based slot k, or an empty dictionary when no song is scheduled
	/// there.
	/// </summary>
	public static GdDict song_boss(GdDict c, string difficulty, long k)
	{
		GdDict d = G.Dn(c.get("bosses", new GdDict()));
		if (G.Dn(d.get("songs", GdDict.Empty)).is_empty()) return new GdDict();
		// Schedule notes are one-based, so slot k is looked up as note k+1.
		long n = k + 1L;
		var sid = G.S(schedule(c, difficulty, n).get(n, ""));
		if (sid == "") return new GdDict();
		GdDict sd = G.D(G.D(d["songs"])[sid]);
		long span = G.maxi(G.I(d.get("max_extra_notes", 0L)), 0L);
		// Adds one extra batch per max_extra_notes notes since the song first appeared; e.g. span
		// 5, first 3, n 14 gives extra (14-3)/5 = 2, so every 2 becomes 6 while mult stays 2.
		long extra = span > 0L ? (n - G.I(sd.get("first_appearance", n))) / span : 0L;
		long every = G.maxi(G.I(sd.get("every", 1L)), 1L);
		return new GdDict{
			{ "boss", sid },
			{ "unit", G.S(sd.get("unit", sid)) },
			{ "every", every * (1L + G.maxi(extra, 0L)) },
			{ "mult", every }
		};
	}
	/// <summary>
	/// Returns the song's display name, falling back to the key itself.
	/// </summary>
	public static string boss_name(GdDict c, string key)
	{
		return G.S(G.Dn(G.Dn(G.Dn(c.get("bosses", GdDict.Empty)).get("songs", new GdDict())).get(key, GdDict.Empty)).get("name", key));
	}
	/// <summary>
	/// Spawns a scheduled boss group: with an active winter front, one group is placed at the
	/// front; otherwise one group per winter spawn whose sector belongs to a player with a warden.
	/// Does nothing for an unknown unit.
	/// </summary>
	public void spawn(GdDict mb, double power)
	{
		var key = G.S(mb.get("unit", ""));
		if (!w.data.units.has(key)) return;
		var ws = w.winter;
		GdArray ring = new GdArray();
		long n = G.I(mb.get("every", 1L));
		// Scales the front group by front_mult but keeps the total a multiple of mult; e.g. every
		// 6, mult 2, multiplier 1.4: 6/2 = 3, 3*1.4 = 4.2 rounds to 4, so 8 units.
		if (!ws.front.is_empty())
		{
			double tm = SimWinter.front_mult(ws.front, w.players.size());
			long per = G.maxi(G.I(mb.get("mult", 1L)), 1L);
			long count = G.maxi(1L, G.roundi(G.F(n / per) * tm));
			var fc = w.map.cell_center((Vec2i)ws.front[ait.akl.bM()]);
			var fd = G.F(ws.front[ait.akl.bl()]);
			// Each ring entry is [position, y factor, sector, unit count].
			ring.append(GdArray.Of(new object[] { fc, fd, 1000L, count * per }));
		}
		else
			for (long i = 0; i < (long)w.map.winter_spawns.Count; i++)
			{
				GdDict sd = w.map.winter_spawns[(int)i];
				long s = G.I(sd["sector"]);
				// Skips spawns in sectors with no player slot or whose sector_warden is negative.
				if (s >= w.players.size() || ws.sector_warden(s) < 0L) continue;
				ring.append(GdArray.Of(new object[] { w.map.cell_center((Vec2i)sd[ait.akl.bM()]), G.F(sd.get(ait.akl.bl(), -1.0)), s, n }));
			}
		var world = w.map.world_size();
		long spawned = 0L;
		// Remaining slots under max_alive; with no positive limit the cap is effectively
		// unlimited.
		var soul_cap = G.I(cfg.get("max_alive", 0L)) > 0L ? G.I(cfg.get("max_alive", 0L)) - alive_bosses() : 1073741824L;
		for (long i = 0; i < (long)ring.Count; i++)
		{
			var p = G.A(ring[(int)i]);
			SimUnit paired_with = null;
			for (long x = 0; x < G.I(p[3]); x++)
			{
				// Stops when slots run out, and also when only one slot remains for a twin unit
				// with no partner waiting, so a twin is never spawned without room for its pair.
				if (soul_cap <= 0L || paired_with == null && soul_cap < 2L && G.D(w.data.units[key]).has("twin")) break;
				soul_cap -= 1L;
				// Spreads the group in a row 3.2 apart centered on the point; e.g. 3 units sit at
				// -3.2, 0 and +3.2 in x, shifted in y by four times the entry's y factor.
				var at = (Vec2)p[0] + new Vec2((G.F(x) - (G.I(p[3]) - 1L) * 0.5) * 3.2, G.F(p[1]) * 4.0);
				// Clamps 0.6 inside the world bounds.
				at = new Vec2(G.clampf(at.x, 0.6, world.x - 0.6), G.clampf(at.y, 0.6, world.y - 0.6));
				var u = w.spawn_unit(254L, key, at);
				u.winter_sector = G.I(p[2]);
				_empower(u, power * hp_mult, power);
				_register(u);
				// Twins are paired in spawn order: first and second, third and fourth, and so on.
				if (u.def.has("twin"))
				{
					if (paired_with == null) paired_with = u;
					else
					{
						_pair(paired_with, u);
						paired_with = null;
					}
				}
				spawned += 1L;
			}
		}
		// Announced only if at least one unit was actually spawned; "every" carries the real
		// count.
		if (spawned > 0L) w.emit_public(new GdDict { { "t", "boss" }, { "boss", G.S(mb.get("boss", key)) }, { "unit", key }, { "every", spawned } });
	}
	/// <summary>
	/// Counts live units owned by 254 whose definition marks winter_front as "boss"; spawn uses it
	/// against max_alive.
	/// </summary>
	public long alive_bosses()
	{
		long n = 0L;
		for (long i = 0; i < (long)w.units.Count; i++)
		{
			SimUnit u = w.units[(int)i];
			if (u.alive && u.owner == 254L && G.S(u.def.get("winter_front", "")) == "boss") n += 1L;
		}
		return n;
	}
	/// <summary>
	/// Records the factors, then scales hp from the definition's base value (refilling current hp)
	/// and scales the attack damage, each only when its factor differs from 1.
	/// </summary>
	public void _empower(SimUnit u, double hpf, double dmgf)
	{
		factor[u.id] = GdArray.Of(new object[] { hpf, dmgf });
		if (!G.is_equal_approx(hpf, 1.0))
		{
			u.max_hp = G.roundf(G.F(u.def["hp"]) * hpf);
			u.hp = u.max_hp;
		}
		if (!G.is_equal_approx(dmgf, 1.0) && u.attack.has("dmg"))
		{
			// The attack dictionary is duplicated before the damage is scaled, so the write goes
			// to the duplicate rather than the dictionary the unit held before.
			u.attack = u.attack.duplicate(false);
			u.attack["dmg"] = G.F(u.attack["dmg"]) * dmgf;
		}
	}
	/// <summary>
	/// Starts the first timer for each ability the definition declares; a unit can have several.
	/// </summary>
	public void _register(SimUnit u)
	{
		if (u.def.has("mother"))
			mothers[u.id] = w.tick + _ticks(G.F(G.D(u.def["mother"]).get("period", 12.0)));
		if (u.def.has("spellbells"))
			bells[u.id] = GdArray.Of(new object[] { w.tick + _ticks(G.F(G.D(u.def["spellbells"]).get("period", 14.0))), false });
		if (u.def.has("caller"))
			callers[u.id] = w.tick + _ticks(G.F(G.D(u.def["caller"]).get("first_period", 8.0)));
	}
	/// <summary>
	/// Links two units as twins in both directions and announces the pair.
	/// </summary>
	public void _pair(SimUnit a, SimUnit b)
	{
		twins[a.id] = b.id;
		twins[b.id] = a.id;
		w.emit_public(new GdDict{ { "t", "twin" }, { "a", a.id }, { "b", b.id } });
	}
	/// <summary>
	/// Converts seconds to ticks through the winter's at_tick, with a floor of 1 so a timer
	/// re-armed this tick can never fire again in the same tick.
	/// </summary>
	public long _ticks(double s) => G.maxi(w.winter.at_tick(s), 1L);
	public void update()
	{
		if (!mothers.is_empty()) _update_mothers();
		if (!cocoons.is_empty()) _update_cocoons();
		if (!bells.is_empty()) _update_bells();
		if (!revives.is_empty()) _update_revives();
		if (!callers.is_empty()) _update_callers();
		if (!slides.is_empty()) _update_slides();
		// Walls are advanced every 10 ticks, so each call receives 10 ticks' worth of seconds.
		if (!walls.is_empty() && w.tick % 10L == 0L) _update_walls(10.0 / w.tick_rate);
		// Expired silence and mute entries are pruned only every 50 ticks; is_silenced and
		// is_muted compare against the tick, so a stale entry does no harm in between.
		if (!silenced.is_empty() && w.tick % 50L == 0L)
		{
			foreach (var k in silenced.keys())
			{
				if (G.I(silenced[k]) <= w.tick) silenced.erase(k);
			}
			foreach (var k in muted.keys())
			{
				if (G.I(muted[k]) <= w.tick) muted.erase(k);
			}
		}
	}
	/// <summary>
	/// Returns the entity with this id only if it exists, is alive and is a unit; otherwise null.
	/// </summary>
	public SimUnit _alive_unit(long id)
	{
		SimEntity e = w.entities.get(id, null) as SimEntity;
		return e == null || !e.alive || !(e is SimUnit) ? null : e as SimUnit;
	}
	/// <summary>
	/// For each due mother, re-arms its timer, then lays a cocoon behind it unless its own cocoon
	/// cap or the global chorus cap is reached.
	/// </summary>
	public void _update_mothers()
	{
		foreach (var k in mothers.keys())
		{
			var key = G.I(k);
			var u = _alive_unit(key);
			if (u == null) { mothers.erase(key); continue; }
			if (w.tick < G.I(mothers[key])) continue;
			var cfgd = G.D(u.def["mother"]);
			// The timer is re-armed before the cap checks, so a capped mother waits a full period
			// before trying again.
			mothers[key] = w.tick + _ticks(G.F(cfgd.get("period", 12.0)));
			long mine = 0L;
			// Counts this mother's cocoons by the mother id stored in each cocoon entry.
			foreach (var c in cocoons.keys()) if (G.I(G.A(cocoons[c])[1]) == key) mine += 1L;
			if (mine >= G.I(cfgd.get("max_alive", 4L))) continue;
			if (w.winter.max_chorus > 0L && w.winter.chorus_alive() >= w.winter.max_chorus) continue;
			// Places the cocoon just behind the mother, opposite its facing, one unit past its
			// radius.
			var at = u.pos - DetMath.dir(u.facing) * (u.radius + 1.0);
			var child = w.spawn_unit(254L, G.S(cfgd.get("unit", "chorus_mother")), at);
			child.winter_sector = u.winter_sector;
			// The cocoon inherits the mother's hp factor but not its damage factor.
			var t = G.A(factor.get(key, GdArray.Of(new object[] { 1.0, 1.0 })));
			_empower(child, G.F(t[0]), 1.0);
			long ready = w.tick + _ticks(G.F(cfgd.get("cocoon", 15.0)));
			cocoons[child.id] = GdArray.Of(new object[] { ready, key });
			w.emit_public(new GdDict { { "t", "cocoon" }, { "id", child.id }, { "x", child.pos.x }, { "y", child.pos.y }, { "at", ready } });
		}
	}
	/// <summary>
	/// Hatches each due cocoon: kills it and spawns its brood at its position with the mother's
	/// factors.
	/// </summary>
	public void _update_cocoons()
	{
		var keys = cocoons.keys();
		// Sorted ids give a fixed hatch order, and so a fixed spawn order for the new units.
		keys.sort();
		foreach (var k in keys)
		{
			var key = G.I(k);
			var u = _alive_unit(key);
			if (u == null) { cocoons.erase(key); continue; }
			if (w.tick < G.I(G.A(cocoons[key])[0])) continue;
			var mother = G.I(G.A(cocoons[key])[1]);
			// The entry and its factor are removed before the kill, so on_killed, if reached for
			// this unit, finds no cocoon and does not report it as broken.
			cocoons.erase(key);
			GdDict cfgd = G.Dn(G.Dn(w.data.units.get("chorus_cocoon", GdDict.Empty)).get("mother", new GdDict()));
			var md = w.entities.get(mother, null) as SimEntity;
			// Prefers the mother's own settings whenever its entity still exists, alive or not;
			// otherwise uses the chorus_cocoon definition's mother block.
			if (md != null) cfgd = G.D(md.def.get("mother", cfgd));
			var f = G.A(factor.get(key, GdArray.Of(new object[] { 1.0, 1.0 })));
			// Brood factors come from the mother's entry, or the cocoon's own entry if the mother
			// has none.
			var bf = G.A(factor.get(mother, f));
			Vec2 at = u.pos;
			long sec = u.winter_sector;
			factor.erase(key);
			w.kill(u, -1L, false);
			long n = G.I(cfgd.get("count", 2L));
			for (long j = 0; j < n; j++)
			{
				// Brood positions cycle through SPLIT_OFFSETS scaled by 1.2, wrapping when count
				// exceeds the offset list.
				var kid = w.spawn_unit(254L, G.S(cfgd.get("unit", "chorus_reaver")), at + SimWinter.SPLIT_OFFSETS[(int)(j % (long)SimWinter.SPLIT_OFFSETS.Count)] * 1.2);
				kid.winter_sector = sec;
				_empower(kid, G.F(bf[0]), G.F(bf[1]));
				// The brood's factor entries are erased right after empowering, so units from a
				// split keep no factor record.
				factor.erase(kid.id);
			}
			w.emit_public(new GdDict { { "t", "split" }, { "id", key }, { "x", at.x }, { "y", at.y }, { "every", n } });
		}
	}
	/// <summary>
	/// Sends a single warning signal seconds before each toll, then tolls and re-arms with a fresh
	/// warning flag.
	/// </summary>
	public void _update_bells()
	{
		foreach (var k in bells.keys())
		{
			var key = G.I(k);
			var u = _alive_unit(key);
			if (u == null) { bells.erase(key); continue; }
			var cfgd = G.D(u.def["spellbells"]);
			// The state array is modified in place, so setting the warning flag persists without
			// reassigning the entry.
			var s = G.A(bells[key]);
			var at = G.I(s[0]);
			double rad = G.F(cfgd.get("radius", 24.0));
			if (!G.B(s[1]) && w.tick >= at - _ticks(G.F(cfgd.get("signal", 2.5))))
			{
				s[1] = true;
				w.emit_public(new GdDict { { "t", "toll" }, { "id", key }, { "x", u.pos.x }, { "y", u.pos.y }, { "r", rad }, { "at", at } });
			}
			if (w.tick < at) continue;
			bells[key] = GdArray.Of(new object[] { w.tick + _ticks(G.F(cfgd.get("period", 14.0))), false });
			toll(u);
		}
	}
	/// <summary>
	/// Silences every qualifying player beacon within radius r of the bell; beacons under knell
	/// protection are only counted as safe. Returns the ids silenced.
	/// </summary>
	public GdArray toll(SimUnit u)
	{
		var cfgd = G.Dn(u.def.get("spellbells", new GdDict()));
		double r = G.F(cfgd.get("radius", 24.0));
		long until = w.tick + _ticks(G.F(cfgd.get("mute", 6.0)));
		_scratch.clear();
		// Queries 8 beyond r because the edge distance is checked afterwards, so larger buildings
		// whose centers lie outside r can still be caught.
		w.bhash.query(u.pos, r + 8.0, _scratch);
		// Sorting by id keeps the silence order and the event's id list deterministic.
		_scratch.sort_custom((object a, object b) => ((SimEntity)a).id < ((SimEntity)b).id);
		GdArray muted = new GdArray();
		long safe = 0L;
		foreach (var o in _scratch)
		{
			var b = o as SimBuilding;
			// Only live, finished beacons owned by a player slot are affected.
			if (!b.alive || !b.built || b.owner >= w.players.size() || !b.def.has("beacon")) continue;
			if (b.edge_distance(u.pos) > r) continue;
			if (w.winter.knell_protects(b.pos)) { safe += 1L; continue; }
			// Keeps the later expiry when a building is already silenced.
			silenced[b.id] = G.maxi(G.I(silenced.get(b.id, 0L)), until);
			muted.append(b.id);
		}
		w.emit_public(new GdDict { { "t", "spellbells" }, { "id", u.id }, { "x", u.pos.x }, { "y", u.pos.y }, { "r", r }, { "until", until }, { "b", muted }, { "safe", safe } });
		return muted;
	}
	public bool is_muted(long id) => G.I(muted.get(id, 0L)) > w.tick;
	/// <summary>
	/// Checks emptiness first to skip the lookup in the common case with no silences.
	/// </summary>
	public bool is_silenced(SimBuilding b) => !silenced.is_empty() && G.I(silenced.get(b.id, 0L)) > w.tick;
	/// <summary>
	/// Fires due revivals: spawns a lich core where the twin died and pairs it with the surviving
	/// twin, which becomes its new partner.
	/// </summary>
	public void _update_revives()
	{
		int i = 0;
		while (i < revives.size())
		{
			var r = G.A(revives[i]);
			// Removing an entry leaves i unchanged, because the next entry shifts into slot i.
			if (w.tick < G.I(r[0])) { i += 1; continue; }
			revives.remove_at(i);
			var warden = _alive_unit(G.I(r[2]));
			var at = (Vec2)r[1];
			// If the surviving twin has died since, the revival is dropped.
			if (warden == null) continue;
			var core = w.spawn_unit(254L, "chorus_lich_core", at);
			core.winter_sector = G.I(r[3]);
			_empower(core, G.F(r[5]), G.F(r[6]));
			_pair(core, warden);
			w.emit_public(new GdDict { { "t", "revive" }, { "id", core.id }, { "warden", G.I(r[4]) }, { "twin", warden.id }, { "x", at.x }, { "y", at.y } });
		}
	}
	/// <summary>
	/// When a due caller finds no slide target, it retries in 2 seconds instead of waiting its full
	/// period.
	/// </summary>
	public void _update_callers()
	{
		foreach (var k in callers.keys())
		{
			var key = G.I(k);
			var u = _alive_unit(key);
			if (u == null) { callers.erase(key); continue; }
			if (w.tick < G.I(callers[key])) continue;
			var cfgd = G.D(u.def["caller"]);
			if (call_slide(u).is_empty()) callers[key] = w.tick + _ticks(2.0);
			else callers[key] = w.tick + _ticks(G.F(cfgd.get("period", 22.0)));
		}
	}
	/// <summary>
	/// Creates a pending slide toward the caller's chosen target and announces it with its hit
	/// tick; returns empty when no target qualifies.
	/// </summary>
	public GdDict call_slide(SimUnit u)
	{
		var cfgd = G.Dn(u.def.get("caller", new GdDict()));
		var st = slide_target(u);
		if (st.is_empty()) return new GdDict();
		var s = new GdDict {
			{ "id", _next_slide },
			{ "warn", w.tick + _ticks(G.F(cfgd.get("signal", 3.0))) },
			{ "center", st["center"] },
			{ "dir", st["dir"] },
			{ "vel", G.F(st["vel"]) },
			{ "depth", G.F(cfgd.get("depth", 6.0)) },
			{ "from", u.id },
			{ "sector", u.winter_sector },
			{ "cfg", cfgd }
		};
		_next_slide += 1L;
		slides.append(s);
		var c = (Vec2)s["center"];
		var d = (Vec2)s["dir"];
		w.emit_public(new GdDict { { "t", "call" }, { "id", s["id"] }, { "from", u.id }, { "x", c.x }, { "y", c.y }, { "dx", d.x }, { "dy", d.y }, { "vel", s["vel"] }, { "depth", s["depth"] }, { "at", s["warn"] } });
		return s;
	}
	/// <summary>
	/// Picks where a slide lands on the line from the caller to the nearest eligible keep: prefers
	/// points not beyond the wall, then the narrowest open run across the line, then the closest
	/// point. Returns center, direction and length.
	/// </summary>
	public GdDict slide_target(SimUnit u)
	{
		var cfgd = G.Dn(u.def.get("caller", new GdDict()));
		var keep = _target_keep(u);
		if (keep == null) return new GdDict();
		var gap = u.pos.distance_to(keep.pos);
		// Also requires an enemy within the caller's warn range, or no slide is called.
		if (w.find_nearest_enemy(u, G.F(cfgd.get("warn", 60.0)), false, true, true, false) == null) return new GdDict();
		// Unit direction from the caller to the keep; the distance floor avoids a division by zero
		// when both share a position.
		var center = (keep.pos - u.pos) / G.maxf(gap, 0.001);
		var normal = new Vec2(-center.y, center.x);
		long team = w.players[(int)keep.owner].team;
		double ts = w.cs;
		// Cells probed on each side: half the width in cells, rounded up, plus 2; e.g. width 18,
		// cell size 2 gives ceil(4.5) + 2 = 7.
		long need = G.I(G.ceil(G.F(cfgd.get("width", 18.0)) * 0.5 / ts)) + 2L;
		var best = new GdDict();
		GdArray score = new GdArray();
		// Samples every 4 units from 8 out to 6 short of the keep, but no further than 48.
		for (double t = 8.0; t <= G.minf(gap - 6.0, 48.0); t += 4.0)
		{
			var p = u.pos + center * t;
			var cell = w.nav.to_cell(p);
			if (!w.nav.in_bounds(cell) || w.nav.blocked_cell(team, cell) || w.map.is_wall_row(cell.y)) continue;
			long a = _free_run(team, p, -normal, need);
			long b = _free_run(team, p, normal, need);
			// Open width across the line in cells, counting the sampled cell itself.
			long wfree = a + b + 1L;
			long behind = w.winter.beyond_wall(u.winter_sector, p) ? 1 : 0;
			var s = GdArray.Of(new object[] { behind, wfree, t });
			// Lexicographic comparison of [behind, width, distance]; only a strictly smaller score
			// replaces the best, so the first of equal candidates wins.
			if (score.is_empty() || G.I(s[0]) < G.I(score[0]) || G.I(s[0]) == G.I(score[0]) && (G.I(s[1]) < G.I(score[1]) || G.I(s[1]) == G.I(score[1]) && G.F(s[2]) < G.F(score[2])))
			{
				score = s;
				// Shifts the center to the middle of the open run; e.g. a 2 and b 4 with cell size
				// 2 moves it (4-2)*0.5*2 = 2 along the normal, and the length becomes min(7*2, 18)
				// = 14.
				Vec2 lat = p + normal * (G.F(b - a) * 0.5 * ts);
				best = new GdDict { { "center", lat }, { "dir", center }, { "vel", G.minf(G.F(wfree) * ts, G.F(cfgd.get("width", 18.0))) } };
			}
		}
		// If the best point is beyond the wall and no enemy ground units would be caught there, no
		// slide is called.
		if (!best.is_empty() && G.I(score[0]) == 1L && !_houses_in((Vec2)best["center"], center, G.F(best["vel"]), G.F(cfgd.get("depth", 6.0)))) return new GdDict();
		return best;
	}
	/// <summary>
	/// Reports whether any live ground unit owned by a player slot, on a team hostile to 254 (other
	/// than 254 and 252), lies inside the slide rectangle.
	/// </summary>
	public bool _houses_in(Vec2 c, Vec2 d, double length, double depth)
	{
		_scratch.clear();
		foreach (var k in w.team_hash.keys())
		{
			var t = G.I(k);
			if (t != 254L && t != 252L && w.is_enemy(254L, t)) (w.team_hash[k] as SpatialHash).query(c, length * 0.5 + depth + 2.0, _scratch);
		}
		foreach (var o in _scratch)
		{
			SimUnit ot = o as SimUnit;
			if (ot == null || !ot.alive || ot.is_air || ot.owner >= w.players.size()) continue;
			if (_in_slide(ot.pos, c, d, length, depth, ot.radius)) return true;
		}
		return false;
	}
	/// <summary>
	/// Counts consecutive open cells stepping from c along dir, stopping at the first out-of-bounds
	/// or blocked cell, up to max_n.
	/// </summary>
	public long _free_run(long team, Vec2 c, Vec2 dir, long max_n)
	{
		long n = 0L;
		for (long k = 1L; k < max_n + 1L; k++)
		{
			var cl = w.nav.to_cell(c + dir * (G.F(k) * w.cs));
			if (!w.nav.in_bounds(cl) || w.nav.blocked_cell(team, cl)) break;
			n += 1L;
		}
		return n;
	}
	/// <summary>
	/// Returns the nearest live keep of an undefeated player; unless the sector is 1000, it is
	/// limited to the sector's warden slot when that is non-negative.
	/// </summary>
	public SimBuilding _target_keep(SimUnit u)
	{
		long sec = u.winter_sector != 1000L ? w.winter.sector_warden(u.winter_sector) : -1L;
		SimBuilding best = null;
		double bestd = double.PositiveInfinity;
		for (long i = 0; i < (long)w.players.Count; i++)
		{
			SimPlayer p = w.players[(int)i];
			if (p.defeated || sec >= 0L && p.slot != sec) continue;
			var k = w.entities.get(p.keep_id, null) as SimEntity;
			if (k == null || !k.alive) continue;
			var d = k.pos.distance_squared_to(u.pos);
			if (d < bestd)
			{
				best = k as SimBuilding;
				bestd = d;
			}
		}
		return best;
	}
	/// <summary>
	/// Applies each slide once its warn tick is reached, removing it first; i only advances past
	/// slides that are still waiting.
	/// </summary>
	public void _update_slides()
	{
		int i = 0;
		while (i < slides.size())
		{
			var s = G.D(slides[i]);
			if (w.tick < G.I(s["warn"]))
			{
				i += 1;
				continue;
			}
			slides.remove_at(i);
			_impact(s);
		}
	}
	/// <summary>
	/// Tests p against a rectangle centered on c: length runs across d and depth along d, each
	/// half-extent grown by pad; e.g. d (1,0), length 14, depth 6, pad 0.5 accepts p (3,6) since 6
	/// &lt;= 7.5 and 3 &lt;= 3.5.
	/// </summary>
	public static bool _in_slide(Vec2 p, Vec2 c, Vec2 d, double length, double depth, double pad)
	{
		var off = p - c;
		var s = off.dot(new Vec2(-d.y, d.x));
		var f = off.dot(d);
		return G.absf(s) <= length * 0.5 + pad && G.absf(f) <= depth * 0.5 + pad;
	}
	/// <summary>
	/// Resolves a slide: picks wall cells, damages and stuns ground player units in the rectangle,
	/// fills the wall with snow, moves units out of blocked cells, applies knockback, starts the
	/// wall's melt timer and announces it.
	/// </summary>
	public void _impact(GdDict s)
	{
		var cfgd = G.D(s["cfg"]);
		Vec2 c = (Vec2)s["center"];
		Vec2 nrm = (Vec2)s["dir"];
		double len = G.F(s["vel"]);
		double depth = G.F(s["depth"]);
		Vec2 sideways = new Vec2(-nrm.y, nrm.x);
		GdArray wall = GdArray.Typed(VType.Vector2i, null);
		GdDict seen = new GdDict();
		// Samples the length every half cell, with two rows straddling the center line a quarter
		// cell on each side.
		long steps = G.I(G.ceil(len / (w.cs * 0.5)));
		double[] rows = { -0.5, 0.5};
		for (long i = 0; i < (steps + 1); i++)
		{
			Vec2 at = c + sideways * (-len * 0.5 + G.F(i) * len / G.maxf(G.F(steps), 1.0));
			foreach (var o in rows)
			{
				var cl = w.nav.to_cell(at + nrm * (o * w.cs));
				// Every touched cell enters seen before the checks, so the relocation pass later
				// covers blocked cells too.
				if (seen.has(cl)) continue;
				seen[cl] = true;
				// Only in-bounds, unoccupied cells off wall rows become wall.
				if (!w.nav.in_bounds(cl) || w.nav.occupant(cl) != 0L || w.map.is_wall_row(cl.y)) continue;
				wall.append(cl);
			}
		}
		var from = _alive_unit(G.I(s["from"]));
		GdDict hit = new GdDict{
			{ "src", "slide" },
			{ "dmg", G.F(cfgd.get("dmg", 60.0)) },
			{ "klb", 0.0 }
		};
		long stun = _ticks(G.F(cfgd.get("stun", 3.0)));
		List<SimUnit> ridden = new List<SimUnit>();
		// Victims are gathered before any damage, so the set is fixed by the positions at impact.
		for (long i = 0; i < w.units.Count; i++)
		{
			SimUnit u = w.units[(int)i];
			if (!u.alive || u.owner >= w.players.size() || u.is_air || u.garrison_id != 0L || u.shelter_id != 0L) continue;
			if (!_in_slide(u.pos, c, nrm, len, depth, u.radius)) continue;
			ridden.append(u);
		}
		for (int i = 0; i < ridden.Count; i++)
		{
			SimUnit u = ridden[i];
			w.deal_damage(u, hit, new GdDict(), 254L, from != null ? from.id : 0L);
			if (u.alive)
			{
				// Extends the stun without shortening a longer freeze already in place.
				u.frozen_until = G.maxi(u.frozen_until, w.tick + stun);
				u.clear_path();
			}
		}
		for (int i = 0; i < wall.Count; i++)
		{
			Vec2i cl = (Vec2i)wall[i];
			w.set_rubble(cl, 4L);
			w.nav.set_cell(cl, NavGrid.SNOW, true, 254L, -1L);
		}
		// Any unit, of any owner, now standing on a touched cell that is blocked for its nav team
		// is moved to the nearest open cell within 8.
		for (long i = 0; i < w.units.Count; i++)
		{
			SimUnit u = w.units[(int)i];
			if (!u.alive || u.is_air || u.garrison_id != 0L || u.shelter_id != 0L) continue;
			var tile = w.nav.to_cell(u.pos);
			if (!seen.has(tile) || !w.nav.blocked_cell(w.nav_team(u), tile)) continue;
			u.pos = w.nav.cell_center(w.nav.nearest_open(w.nav_team(u), tile, 8L));
			// Setting prev_pos too makes the move a jump rather than a movement step.
			u.prev_pos = u.pos;
			u.clear_path();
		}
		var shove = w.knockback.tier(cfgd.get("knock", ""));
		// The push source sits one unit behind each victim along the slide direction, so victims
		// are pushed along that direction.
		if (!shove.is_empty()) for (int i = 0; i < ridden.Count; i++) { var u = ridden[i]; w.knockback.knock(u, u.pos - nrm, 1.0, shove, 254L, from != null ? from.id : 0L); }
		GdArray cells = new GdArray();
		// Flattens wall cells to x, y pairs for the event payload.
		for (int i = 0; i < (int)wall.Count; i++) { Vec2i cl = (Vec2i)(wall[i]); cells.append(cl.x); cells.append(cl.y); }
		// Melt starts at 0 and the wall lasts until "t" reaches wall_life seconds; _update_walls
		// can speed that up.
		walls.append(new GdDict {
			{ "id", G.I(s["id"]) },
			{ "cells", wall },
			{ "t", 0.0 },
			{ "hp", G.F(cfgd.get("wall_life", 30.0)) },
			{ "center", c },
			{ "radius", G.F(cfgd.get("melt_radius", 14.0)) },
			{ "melt_mult", G.F(cfgd.get("melt_mult", 2.5)) }
		});
		w.emit_public(new GdDict {
			{ "t", "slide" },
			{ "id", G.I(s["id"]) },
			{ "x", c.x },
			{ "y", c.y },
			{ "dx", nrm.x },
			{ "dy", nrm.y },
			{ "vel", len },
			{ "depth", depth },
			{ "units", (long)ridden.Count },
			{ "cells", cells },
			{ "until", w.tick + _ticks(G.F(cfgd.get("wall_life", 30.0))) }
		});
	}
	/// <summary>
	/// Advances each wall's melt by dt, multiplied by melt_mult when any lit player building stands
	/// within its radius; e.g. 20 ticks per second gives dt 0.5, and with 2.5 a 30-second wall
	/// melts in 24 calls instead of 60.
	/// </summary>
	public void _update_walls(double dt)
	{
		int i = 0;
		while (i < walls.size())
		{
			var wl = G.D(walls[i]);
			double boost = 1.0;
			double br = G.F(wl["radius"]);
			foreach (var j in w.buildings)
			{
				if (j.alive && j.lit && j.owner < w.players.size() && j.pos.distance_to((Vec2)wl["center"]) <= br) { boost = G.F(wl["melt_mult"]); break; }
			}
			// One lit building is enough; more do not stack the boost.
			wl["t"] = G.F(wl["t"]) + dt * boost;
			if (G.F(wl["t"]) < G.F(wl["hp"]))
			{
				i += 1;
				continue;
			}
			walls.remove_at(i);
			melt(wl);
		}
	}
	/// <summary>
	/// Clears only cells still holding snow and rubble of type 4, leaving cells changed since the
	/// impact alone.
	/// </summary>
	public void melt(GdDict wl)
	{
		GdArray cells = G.A(wl["cells"]);
		foreach (var k in cells)
		{
			Vec2i c = (Vec2i)k;
			if (w.nav.occupant(c) == NavGrid.SNOW) w.nav.clear_cell(c);
			if (w.rubble_at(c) == 4L) w.clear_rubble(c);
		}
		w.emit_public(new GdDict { { "t", "melt" }, { "id", G.I(wl["id"]) } });
	}
	/// <summary>
	/// Returns the damage multiplier for a shielded unit: 1 outside its frontal arc, "factor" for
	/// hits with a source position, "splash" for hits without one.
	/// </summary>
	public double shield_mult(SimUnit u, Vec2 from, long attacker_id)
	{
		var cfgd = G.Dn(u.def.get("shield", new GdDict()));
		// Vec2.INF marks a hit with no source position, so the attacker's position is used
		// instead; with no attacker the hit is unshielded.
		bool a = from != Vec2.INF;
		if (!a)
		{
			var at = attacker_id != 0L ? w.entities.get(attacker_id, null) as SimEntity : null;
			if (at == null) return 1.0;
			from = at.pos;
		}
		Vec2 off = from - u.pos;
		if (off.length_squared() < 0.0001) return 1.0;
		// Inside the arc when the angle from facing is at most arc degrees; e.g. the default 60
		// needs a dot product of at least cos 60 = 0.5.
		bool ok = DetMath.dir(u.facing).dot(off.normalized()) >= DetMath.cos(G.deg_to_rad(G.F(cfgd.get("arc", 60.0))));
		if (!ok) return 1.0;
		if (a)
		{
			// Block events are emitted at most once every 5 ticks per unit.
			if (w.tick - G.I(_block_tick.get(u.id, -100L)) >= 5L)
			{
				_block_tick[u.id] = w.tick;
				w.emit_public(new GdDict { { "t", "block" }, { "id", u.id }, { "x", u.pos.x }, { "y", u.pos.y } });
			}
			return G.F(cfgd.get("factor", 0.1));
		}
		return G.F(cfgd.get("splash", 0.5));
	}
	/// <summary>
	/// Handles a death: a cocoon breaks without hatching, a twin schedules or denies a revival, and
	/// any other unit just has its tracking removed.
	/// </summary>
	public void on_killed(SimUnit u, bool count_stats)
	{
		if (cocoons.has(u.id))
		{
			cocoons.erase(u.id);
			factor.erase(u.id);
			w.emit_public(new GdDict { { "t", "cocoon_broken" }, { "id", u.id }, { "x", u.pos.x }, { "y", u.pos.y } });
			return;
		}
		if (twins.has(u.id))
		{
			var other = G.I(twins[u.id]);
			twins.erase(u.id);
			var o = _alive_unit(other);
			var f = G.A(factor.get(u.id, GdArray.Of(new object[] { 1.0, 1.0 })));
			factor.erase(u.id);
			// A revival is scheduled only if the partner is still alive, stats are counted and the
			// houses system does not keep the unit down.
			if (o != null & count_stats && (w.houses == null || !w.houses.stays_down(u)))
			{
				long at = w.tick + _ticks(G.F(G.Dn(u.def.get("twin", GdDict.Empty)).get("revive", 10.0)));
				revives.append(GdArray.Of(new object[] { at, u.pos, other, u.winter_sector, u.id, G.F(f[0]), G.F(f[1]) }));
				w.emit_public(new GdDict { { "t", "revive_begin" }, { "id", u.id }, { "twin", other }, { "x", u.pos.x }, { "y", u.pos.y }, { "at", at } });
			}
			else
			{
				// Otherwise clears the surviving-twin id in any pending revival that relied on
				// this unit, so it fails when due and resync_msgs skips it.
				for (long z = 0; z < (long)revives.size(); z++)
				{
					var r = G.A(revives[(int)z]);
					if (G.I(r[2]) == u.id) r[2] = 0L;
				}
				w.emit_public(new GdDict { { "t", "revive_denied" }, { "id", u.id }, { "x", u.pos.x }, { "y", u.pos.y } });
			}
			return;
		}
		factor.erase(u.id);
		_block_tick.erase(u.id);
	}
	/// <summary>
	/// Rebuilds public events for the current state, each flagged as a resync, so a client can
	/// recreate pairs, pending revivals, cocoons, silences, pending slides and walls.
	/// </summary>
	public GdArray resync_msgs()
	{
		GdArray out_ = new GdArray();
		var keys = twins.keys();
		keys.sort();
		foreach (var k in keys)
		{
			// Each pair is listed once, from the side with the smaller id.
			if (G.I(k) < G.I(twins[k])) out_.append(new GdDict { { "t", "twin" }, { "a", G.I(k) }, { "b", G.I(twins[k]) }, { "resync", true } });
		}
		for (long i = 0; i < revives.Count; i++)
		{
			var r = G.A(revives[(int)i]);
			if (G.I(r[2]) != 0L)
			{
				var at = (Vec2)r[1];
				out_.append(new GdDict { { "t", "revive_begin" }, { "id", G.I(r[4]) }, { "twin", G.I(r[2]) }, { "x", at.x }, { "y", at.y }, { "at", G.I(r[0]) }, { "resync", true } });
			}
		}
		foreach (var k in cocoons.keys())
		{
			var u = _alive_unit(G.I(k));
			if (u != null) out_.append(new GdDict { { "t", "cocoon" }, { "id", u.id }, { "x", u.pos.x }, { "y", u.pos.y }, { "at", G.I(G.A(cocoons[k])[0]) }, { "resync", true } });
		}
		GdArray ids = new GdArray();
		long until = 0L;
		foreach (var k in silenced.keys())
		{
			if (G.I(silenced[k]) > w.tick)
			{
				ids.append(G.I(k));
				until = G.maxi(until, G.I(silenced[k]));
			}
		}
		// All active silences are merged into one event with the latest expiry, no bell id and a
		// position of -1.
		if (!ids.is_empty()) out_.append(new GdDict { { "t", "spellbells" }, { "id", 0L }, { "x", -1.0 }, { "y", -1.0 }, { "r", 0.0 }, { "until", until }, { "b", ids }, { "safe", 0L }, { "resync", true } });
		for (long i = 0; i < (long)slides.Count; i++)
		{
			var s = G.D(slides[(int)i]);
			var c = (Vec2)s["center"];
			var d = (Vec2)s["dir"];
			out_.append(new GdDict { { "t", "call" }, { "id", s["id"] }, { "from", s["from"] }, { "x", c.x }, { "y", c.y }, { "dx", d.x }, { "dy", d.y }, { "vel", s["vel"] }, { "depth", s["depth"] }, { "at", s["warn"] }, { "resync", true } });
		}
		for (long i = 0; i < walls.Count; i++)
		{
			var wl = G.D(walls[(int)i]);
			GdArray cells = new GdArray();
			GdArray src = G.A(wl["cells"]);
			for (long j = 0; j < (long)src.Count; j++) { Vec2i c = (Vec2i)(src[(int)j]); cells.append(c.x); cells.append(c.y); }
			out_.append(new GdDict { { "t", "slide" }, { "id", wl["id"] }, { "cells", cells }, { "resync", true } });
		}
		return out_;
	}
	/// <summary>
	/// Appends counts and timers to f; appends nothing at all while every collection is empty.
	/// </summary>
	public void hash_into(List<double> f)
	{
		if (mothers.is_empty() && cocoons.is_empty() && bells.is_empty() && twins.is_empty() && revives.is_empty() && callers.is_empty() && slides.is_empty() && walls.is_empty() && silenced.is_empty() && muted.is_empty()) return;
		f.append(cocoons.size());
		f.append(silenced.size());
		// The muted count is appended only when non-empty.
		if (!muted.is_empty()) f.append(muted.size());
		f.append((long)(revives.size()));
		f.append((long)(slides.size()));
		f.append((long)(walls.size()));
		foreach (var k in bells.keys()) f.append(G.F(G.A(bells[k])[0]));
		foreach (var k in callers.keys()) f.append(G.F(callers[k]));
		for (long i = 0; i < (long)walls.Count; i++) f.append(G.F(G.D(walls[(int)i])["t"]));
	}
}
