using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

/// <summary>
/// The winter: seasons on the winter timeline, the choir's songs (waves) with their announcements
/// and verses, the wall sectors the choir attacks, and the thinking of its ground units (owner
/// 254). In co-op it also owns the Pale King, the mid-bosses and the choir's adaptation; the
/// support (banners, horns, wards) is driven by unit defs and always present.
/// </summary>
public class SimWinter
{
	public const long CHORUS = 254L;
	/// Sector id of the shared front; it lies past any player slot.
	public const long FRONT = 1000L;
	public const long BREACH_EVERY = 10L;
	public const long KNELL_EVERY = 10L;
	/// A marching unit that has not moved 2 units for this many seconds breaks the nearest wall.
	public const double STUCK_S = 5.0;
	public const double BREAK_R = 18.0;

	/// Spread pattern for units spawned around one point (heralds, split children).
	public static readonly List<Vec2> SPLIT_OFFSETS = new List<Vec2> {
		new Vec2(1.0, 0.0), new Vec2(-1.0, 0.0), new Vec2(0.0, 1.0), new Vec2(0.0, -1.0),
		new Vec2(0.7, 0.7), new Vec2(-0.7, 0.7), new Vec2(0.7, -0.7), new Vec2(-0.7, -0.7) };

	public SimWorld w = null;
	public bool enabled = false;
	public GdDict cfg = new GdDict();            // winter.json
	public GdDict diff = new GdDict();           // the difficulty row
	public GdDict coop_cfg = new GdDict();
	public double time_scale = 1.0;              // winter speed: higher runs the timeline faster
	public GdArray seasons = new GdArray();
	public long season_index = 0;
	public GdArray waves = new GdArray();
	public long next_wave = 0;
	public GdDict announced = new GdDict();      // wave -> true
	public long announce_ticks = 0;
	public GdDict active_verses = new GdDict();  // verse key -> end tick
	public GdDict front = new GdDict();
	public GdDict sector_breached = new GdDict(); // sector -> bool
	public GdDict sector_side = new GdDict();    // sector -> -1 north wall, 1 south wall
	public GdDict _open_mask = new GdDict();     // sector -> List<byte>, 1 per open wall cell
	public bool breach_dirty = true;
	public double wall_y = 0.0;
	public double south_y = 0.0;
	public double range_mult = 1.0;
	public double tower_rate = 1.0;
	public double army_damage = 1.0;
	public double chorus_speed = 1.0;
	public double unit_mult = 1.0;
	public double unit_scale = 1.0;
	public long max_chorus = 0;
	public long dissolve_ticks = 0;
	public long retarget = 20;
	public long muster_ticks = 0;
	public GdArray boss_keys = new GdArray();
	public GdArray strength_exempt = new GdArray();
	public GdDict knells = new GdDict();         // knell building id -> true, once rewarded
	public GdArray _knell_pts = new GdArray();   // [pos, radius] of standing knells
	public GdArray _scratch = new GdArray();
	public SimPaleKing pale = null;
	public SimMidBosses mid = null;
	public SimChoirSupport support = null;
	public SimChoirAdapt adapt = null;

	/// Reads everything other constructors need (seasons, waves, front, enabled, the owned
	/// subsystems), so it must run after the map exists and before SimIce, SimWorldEvents,
	/// SimWallOrder, SimVersus and SimDawnRide are built.
	public SimWinter(SimWorld world)
	{
		w = world;
		cfg = w.data.winter;
		GdDict rows = G.Dn(cfg.get("difficulty", null));
		diff = G.Dn(rows.get(difficulty(), rows.get(ait.akl.Fv(), null)));
		seasons = G.An(cfg.get(ait.akl.lm(), null));
		// The front stands in for every sector, so it carries the front's sector id as its slot.
		if (!w.map.front.is_empty()) { front = w.map.front.duplicate(); front[ait.akl.bP()] = FRONT; }
		bool coop = w.is_coop();
		// Co-op songs are generated from the co-op config; other modes play the listed waves.
		if (coop) coop_cfg = G.Dn(cfg.get(ait.akl.cb(), null));
		else waves = G.An(cfg.get("waves", null)).Duplicate(true);
		enabled = (w.map.winter_spawns.Count > 0 || !front.is_empty()) && (coop ? !coop_cfg.is_empty() : !waves.is_empty());
		unit_mult = G.F(diff.get("unit_mult", 1.0));
		unit_scale = G.F(diff.get("unit_scale", 1.0));
		max_chorus = G.I(diff.get("max_chorus", 0L));
		dissolve_ticks = G.I(G.F(diff.get("dissolve_s", 0.0)) * w.tick_rate);
		retarget = G.maxi(G.I(G.F(cfg.get("retarget_s", 1.0)) * w.tick_rate), 1L);
		muster_ticks = G.I(G.F(cfg.get("muster_s", 2.0)) * w.tick_rate);
		announce_ticks = at_tick(G.F(cfg.get("announce_s", 30.0)));
		support = new SimChoirSupport(w);
		if (coop)
		{
			pale = new SimPaleKing(w, coop_cfg);
			mid = new SimMidBosses(w, coop_cfg);
			adapt = new SimChoirAdapt(w, this, G.Dn(coop_cfg.get(ait.akl.ku(), null)));
		}
		_boss_keys();
	}

	public void setup()
	{
		// The lines sit on the inner face of each wall: below the north wall, above the south one.
		wall_y = w.map.eidwall_row >= 0 ? (w.map.eidwall_row + 1) * w.cs : 0.0;
		south_y = w.map.south_row >= 0 ? w.map.south_row * w.cs : 0.0;
		for (int i = 0; i < w.map.sectors.Count; i++)
			sector_side[G.I(w.map.sectors[i][ait.akl.bP()])] = G.I(w.map.sectors[i].get(ait.akl.bl(), -1L));
		if (!front.is_empty()) sector_side[FRONT] = G.I(front.get(ait.akl.bl(), -1L));
		_plan();
		_breaches(false);
		_weather();
	}

	public string difficulty() => w.is_coop() ? w.coop_difficulty : w.choir_difficulty;

	/// Seconds on the winter timeline to ticks; also used for winter durations.
	public long at_tick(double seconds) => G.roundi(seconds * w.tick_rate / time_scale);

	public GdDict season_def() => season_index < seasons.Count ? G.D(seasons[(int)season_index]) : new GdDict();

	public void update()
	{
		_seasons();
		if (breach_dirty || w.tick % BREACH_EVERY == 0L) _breaches(true);
		if (w.tick % KNELL_EVERY == 0L) _knells();
		if (enabled) _waves();
		_weather();
		if (pale != null) pale.update();
		if (mid != null) mid.update();
		support.update();
		if (adapt != null) adapt.update();
	}

	// ------------------------------------------------------------ seasons and weather

	public void _seasons()
	{
		long si = season_index;
		while (si + 1 < seasons.Count && w.tick >= at_tick(G.F(G.D(seasons[(int)(si + 1)]).get(ait.akl.JS(), 0.0)))) si++;
		if (si == season_index) return;
		season_index = si;
		GdDict s = season_def();
		w.emit_public(new GdDict { { ait.akl.cX(), "season" }, { "index", si }, { "season", G.S(s.get("name", "")) }, { "season_color", G.S(s.get("color", "")) } });
	}

	/// Expires verses, then sets the weather multipliers from the season and the verses still
	/// sounding.
	public void _weather()
	{
		if (!active_verses.is_empty())
		{
			GdArray gone = new GdArray();
			foreach (object k in active_verses.keys()) if (G.I(active_verses[k]) <= w.tick) gone.append(k);
			foreach (object k in gone) active_verses.erase(k);
			if (!gone.is_empty()) w.emit_public(new GdDict { { "type", "versus_end" }, { "slots", gone } });
		}
		GdDict s = season_def();
		range_mult = G.F(s.get("range_mult", 1.0));
		tower_rate = G.F(s.get("tower_rate", 1.0));
		army_damage = G.F(s.get("army_damage", 1.0));
		chorus_speed = G.F(diff.get("chorus_speed", 1.0)) * G.F(s.get("chorus_speed", 1.0));
		if (active_verses.is_empty()) return;
		GdDict vdefs = G.Dn(cfg.get("verses", null));
		foreach (object k in active_verses.keys())
		{
			GdDict v = G.Dn(vdefs.get(k, null));
			range_mult *= G.F(v.get("range_mult", 1.0));
			tower_rate *= G.F(v.get("tower_rate", 1.0));
			army_damage *= G.F(v.get("army_damage", 1.0));
			chorus_speed *= G.F(v.get("chorus_speed", 1.0));
		}
	}

	// ------------------------------------------------------------ songs

	/// Co-op songs are generated one ahead of the next, so waves[next_wave] always exists.
	public void _plan()
	{
		if (!enabled || coop_cfg.is_empty()) return;
		while (waves.Count <= next_wave + 1)
		{
			long k = waves.Count;
			GdDict wv = coop_wave(coop_cfg, w.coop_difficulty, w.players.Count, k, w.match_seed, w.coop_short_watch);
			if (pale != null) pale.decorate(wv, k);
			waves.append(wv);
		}
	}

	public void _waves()
	{
		// The lead is read fresh because the winter speed is set after setup.
		announce_ticks = at_tick(G.F(cfg.get("announce_s", 30.0)));
		while (enabled && next_wave < waves.Count)
		{
			long k = next_wave;
			GdDict wv = G.D(waves[(int)k]);
			long at = at_tick(G.F(wv.get(ait.akl.hS(), 0.0)));
			if (!announced.has(k) && w.tick >= at - announce_ticks)
			{
				announced[k] = true;
				w.emit_public(announce_msg(k));
				w.oath.on_announce(k);
			}
			if (w.tick < at) break;
			_send(k, wv);
			_plan();
		}
	}

	public GdDict announce_msg(long k)
	{
		GdDict wv = G.D(waves[(int)k]);
		GdDict m = wv.duplicate(false);
		m[ait.akl.cX()] = "wave_announce";
		m[ait.akl.Dp()] = k;
		m[ait.akl.hr()] = at_tick(G.F(wv.get(ait.akl.hS(), 0.0)));
		return m;
	}

	/// The song lands: ground units per live sector (or at the front), the wave's flyers,
	/// the King and a mid-boss in co-op, its verses, then the hooks of the other systems.
	public void _send(long k, GdDict wv)
	{
		next_wave = k + 1;
		double wrath = w.oath_host.wrath_mult(k);
		double power = G.F(wv.get(ait.akl.xb(), 1.0)) * wrath;
		wv[ait.akl.xb()] = power;
		GdDict units = G.Dn(wv.get(ait.akl.aS(), null));
		if (adapt != null) adapt.update(true);
		long spawned = 0;
		GdArray pts = _spawn_points();
		double scale = unit_scale * wrath * (front.is_empty() ? 1.0 : front_mult(front, w.players.Count));
		for (int i = 0; i < pts.Count; i++)
		{
			GdDict sp = G.D(pts[i]);
			long sector = G.I(sp[ait.akl.bV()]);
			GdDict mix = adapt != null ? adapt.units_for(units, sector, k) : units;
			spawned += _spawn_group(mix, w.map.cell_center((Vec2i)sp[ait.akl.bM()]), G.F(sp.get(ait.akl.bl(), -1L)), sector, scale);
		}
		w.air.spawn_wave(wv);
		if (pale != null) pale.on_song(k, wv);
		if (mid != null)
		{
			GdDict mb = SimMidBosses.song_boss(coop_cfg, w.coop_difficulty, k);
			if (!mb.is_empty()) mid.spawn(mb, power);
		}
		GdArray vs = G.An(wv.get("verses", null));
		if (!vs.is_empty())
		{
			GdDict vdefs = G.Dn(cfg.get("verses", null));
			long until = 0;
			foreach (object v in vs)
			{
				long end = w.tick + G.maxi(at_tick(G.F(G.Dn(vdefs.get(v, null)).get("seconds", 60.0))), 1L);
				active_verses[v] = G.maxi(G.I(active_verses.get(v, 0L)), end);
				until = G.maxi(until, end);
			}
			w.emit_public(new GdDict { { "type", "versus_start" }, { "slots", vs.Duplicate(false) }, { "until", until } });
		}
		w.emit_public(new GdDict { { ait.akl.cX(), "wave" }, { ait.akl.Dp(), k }, { ait.akl.af(), spawned } });
		w.oath.on_wave(k);
		w.fun.on_wave(k);
		// A song the King sings in calls every company to the wall.
		if (wv.has(ait.akl.Xs())) w.companies.on_great_song();
	}

	/// The front if the map has one, else the spawn of every sector that still has a warden.
	public GdArray _spawn_points()
	{
		GdArray out_ = new GdArray();
		if (!front.is_empty())
		{
			out_.append(new GdDict { { ait.akl.bM(), front[ait.akl.bM()] }, { ait.akl.bl(), G.I(front.get(ait.akl.bl(), -1L)) }, { ait.akl.bV(), FRONT } });
			return out_;
		}
		foreach (GdDict sp in w.map.winter_spawns)
		{
			long s = G.I(sp[ait.akl.bV()]);
			if (s < w.players.Count && sector_warden(s) >= 0L) out_.append(sp);
		}
		return out_;
	}

	/// Spawns one sector's share in key order. Swarm and raptor kinds go to their flyers; ground
	/// units stand in rows of six stepping away from the wall along side.
	public long _spawn_group(GdDict units, Vec2 at, double side, long sector, double scale)
	{
		GdArray keys = units.keys();
		keys.sort();
		Vec2 size = w.map.world_size();
		long alive = chorus_alive();
		long n = 0, spawned = 0;
		foreach (object ko in keys)
		{
			string key = G.S(ko);
			if (G.I(units[ko]) <= 0 || !w.data.units.has(key)) continue;
			GdDict d = G.D(w.data.units[key]);
			// Scaling never drops a listed kind below one unit; exempt kinds are not scaled.
			long count = G.maxi(G.roundi(G.I(units[ko]) * (strength_exempt.has(key) ? 1.0 : scale)), 1L);
			for (long i = 0; i < count; i++)
			{
				if (max_chorus > 0 && alive >= max_chorus) return spawned;
				if (d.has(ait.akl.gp())) w.air.spawn_swarm(key, at, side, sector);
				else if (d.has(ait.akl.gQ()) && w.raptors != null) w.raptors.spawn(key, at, side, sector);
				else
				{
					Vec2 p = at + new Vec2((n % 6 - 2.5) * 1.6, side * (n / 6) * 1.6);
					p = new Vec2(G.clampf(p.x, 0.6, size.x - 0.6), G.clampf(p.y, 0.6, size.y - 0.6));
					SimUnit u = w.spawn_unit(CHORUS, key, p);
					u.winter_sector = sector;
					u.winter_wait = w.tick + muster_ticks;
					_strengthen(u);
					n++;
				}
				alive++;
				spawned++;
			}
		}
		return spawned;
	}

	/// The difficulty's strength scales hp and damage of every kind not exempt from it.
	public void _strengthen(SimUnit u)
	{
		if (G.is_equal_approx(unit_mult, 1.0) || strength_exempt.has(u.type_key)) return;
		u.max_hp = G.roundf(u.max_hp * unit_mult);
		u.hp = u.max_hp;
		if (!u.attack.has(ait.akl.be())) return;
		// The attack is copied so the shared def is not scaled.
		u.attack = u.attack.duplicate(false);
		u.attack[ait.akl.be()] = G.F(u.attack[ait.akl.be()]) * unit_mult;
	}

	/// Song k of a co-op run. It lands where the Pale King expects it, (first + k * gap) times the
	/// difficulty's time multiplier. Its army is bought from a gold budget that grows per song
	/// (faster under Short Watch, which reaches the final song sooner), split over the mix by
	/// weight; a seeded jitter of up to 10% either way keeps songs apart.
	public static GdDict coop_wave(GdDict c, string difficulty, long players, long k, long seed, bool short_watch)
	{
		GdDict wv = new GdDict { { ait.akl.hS(), (G.F(c.get(ait.akl.Xx(), 240L)) + k * G.F(c.get(ait.akl.JT(), 150.0))) * coop_time_mult(c, difficulty) } };
		GdDict army = G.Dn(c.get(ait.akl.ks(), null));
		GdDict costs = G.Dn(army.get(ait.akl.HV(), null));
		GdDict mix = G.Dn(army.get("mix", null));
		GdDict pk = G.Dn(c.get(ait.akl.PW(), null));
		GdDict tbl = G.Dn(pk.get(difficulty, pk.get(ait.akl.Fv(), null)));
		double ke = k;
		if (short_watch && G.I(tbl.get(ait.akl.Xn(), 0L)) > 0L) ke = k * G.F(tbl.get(ait.akl.XN(), tbl[ait.akl.Xn()])) / G.F(tbl[ait.akl.Xn()]);
		double gold = G.F(army.get("gold", 400.0)) * (1.0 + G.F(army.get("growth", 0.2)) * ke)
			* G.F(G.Dn(army.get("difficulty", null)).get(difficulty, 1.0))
			* G.F(G.Dn(army.get("party", null)).get(G.str(players), 1.0));
		gold *= 0.9 + (_mix(seed ^ (k * 7919L + 104729L)) % 201L) / 1000.0;
		GdArray kinds = mix.keys();
		kinds.sort();
		double total = 0.0;
		foreach (object u in kinds) total += G.F(mix[u]);
		GdDict units = new GdDict();
		foreach (object u in kinds)
		{
			long n = G.floori(gold * G.F(mix[u]) / G.maxf(total, 0.001) / G.maxf(G.F(costs.get(u, 50.0)), 1.0));
			if (n > 0) units[u] = n;
		}
		wv[ait.akl.aS()] = units;
		// Flyers join from song "from" on, every "every" songs, one of each weighted kind; the
		// air budget decides how many fly.
		GdDict dc = G.Dn(c.get(ait.akl.hk(), null));
		long from = G.I(dc.get("from", 3L)), every = G.maxi(G.I(dc.get("every", 2L)), 1L);
		if (!dc.is_empty() && k >= from && (k - from) % every == 0)
		{
			GdDict dr = new GdDict();
			foreach (object kind in G.Dn(dc.get(ait.akl.HV(), null)).keys()) dr[kind] = 1L;
			wv[ait.akl.hk()] = dr;
		}
		return wv;
	}

	public static double coop_time_mult(GdDict c, string difficulty) => G.F(G.Dn(c.get("time_mult", null)).get(difficulty, 1.0));

	/// A front gathers every sector's share: base times (1 + per player beyond the first).
	public static double front_mult(GdDict front, long players)
		=> G.F(front.get(ait.akl.bN(), 1.0)) * (1.0 + G.F(front.get(ait.akl.bn(), 1.0)) * G.maxi(players - 1, 0L));

	public static long _mix(long v) => SimAir._mix32(v);

	/// The same ids always fall in the share, whatever the tick.
	public static bool share_pick(long id, long salt, double share) => _mix(id ^ (salt * 0x9E3779B1L)) % 10000L < share * 10000.0;

	public void on_king_victory()
	{
		// The choir is broken: no more songs, and its verses fall silent.
		enabled = false;
		active_verses.clear();
		w.emit_public(new GdDict { { ait.akl.cX(), "winter_end" }, { ait.akl.Dp(), next_wave } });
	}

	public long revenant_every() => G.maxi(G.I(diff.get("revenant_every", cfg.get(ait.akl.Rf(), 5L))), 1L);

	// ------------------------------------------------------------ sectors and the wall

	public GdDict _sector(long slot) => slot == FRONT ? front : w.map.sector_of(slot);

	/// The player holding a sector: its own slot while standing, else the nearest standing ally
	/// by slot, -1 when none (and for the front, which has no single warden).
	public long sector_warden(long sector)
	{
		if (sector < 0 || sector >= w.players.Count) return -1L;
		SimPlayer p = w.players[(int)sector];
		if (!p.defeated) return sector;
		long best = -1L;
		foreach (SimPlayer q in w.players)
			if (!q.defeated && q.team == p.team && (best < 0 || G.absi(q.slot - sector) < G.absi(best - sector))) best = q.slot;
		return best;
	}

	/// Whether p lies on the choir's side of the sector's wall.
	public bool beyond_wall(long sector, Vec2 p)
	{
		GdDict s = _sector(sector);
		Vec2i c = w.nav.to_cell(p);
		if (s.is_empty()) return w.map.beyond_wall(c);
		long row = G.I(s[ait.akl.bJ()]);
		return G.I(s.get(ait.akl.bl(), -1L)) > 0 ? c.y > row : c.y < row;
	}

	/// The wall pieces standing in a sector (for the front: those within its span).
	public GdArray _wall_candidates(long slot)
	{
		GdArray out_ = new GdArray();
		GdDict s = _sector(slot);
		if (s.is_empty()) return out_;
		long x0 = G.mini(G.I(s[ait.akl.bk()]), G.I(s[ait.akl.bL()])), x1 = G.maxi(G.I(s[ait.akl.bk()]), G.I(s[ait.akl.bL()]));
		foreach (SimBuilding b in w.buildings)
			if (b.alive && b.is_eid && (slot == FRONT ? b.cell.x >= x0 && b.cell.x <= x1 : b.sector_slot == slot)) out_.append(b);
		return out_;
	}

	/// Marks every wall-row cell of each sector the choir can pass; a sector with one is breached.
	public void _breaches(bool announce)
	{
		breach_dirty = false;
		GdArray slots = new GdArray();
		foreach (GdDict s in w.map.sectors) slots.append(G.I(s[ait.akl.bP()]));
		if (!front.is_empty()) slots.append(FRONT);
		foreach (object so in slots)
		{
			long slot = G.I(so);
			GdDict s = _sector(slot);
			long row = G.I(s[ait.akl.bJ()]), x0 = G.I(s[ait.akl.bk()]);
			long n = G.absi(G.I(s[ait.akl.bL()]) - x0) + 1;
			List<byte> mask = new List<byte>();
			bool open = false;
			for (long i = 0; i < n; i++)
			{
				bool o = !w.nav.blocked_cell(CHORUS, new Vec2i(x0 + i, row));
				mask.append((byte)(o ? 1 : 0));
				open = open || o;
			}
			_open_mask[slot] = mask;
			if (G.B(sector_breached.get(slot, false)) == open) continue;
			sector_breached[slot] = open;
			if (announce) w.emit_public(new GdDict { { ait.akl.cX(), "breach" }, { ait.akl.bV(), slot }, { "open", open } });
		}
	}

	// ------------------------------------------------------------ knells

	/// Standing player knells shelter their ground from the choir's raising and horns. Each
	/// finished knell earns its owner renown once.
	public void _knells()
	{
		_knell_pts.clear();
		foreach (SimBuilding b in w.buildings)
		{
			if (!b.alive || !b.built || b.owner < 0 || b.owner >= w.players.Count || !b.def.has("knell")) continue;
			_knell_pts.append(GdArray.Of(b.pos, G.F(G.Dn(b.def["knell"]).get("radius", 16.0))));
			if (knells.has(b.id)) continue;
			knells[b.id] = true;
			w.renown.on_knell(b.owner);
		}
	}

	public bool knell_protects(Vec2 p)
	{
		foreach (object o in _knell_pts)
		{
			GdArray k = G.A(o);
			if (p.distance_to((Vec2)k[0]) <= G.F(k[1])) return true;
		}
		return false;
	}

	// ------------------------------------------------------------ the choir's dead and bosses

	public long chorus_alive()
	{
		long n = 0;
		foreach (SimUnit u in w.units) if (u.alive && u.owner == CHORUS) n++;
		return n;
	}

	/// A kind with unit data, no boss, and room under the chorus cap.
	public bool may_rise(string key) => w.data.units.has(key) && !boss_keys.has(key) && (max_chorus <= 0 || chorus_alive() < max_chorus);

	/// Drops the corpses in the circle and stops the raise casts begun there; returns how many.
	public long cancel_raises(Vec2 at, double r)
	{
		if (pale == null) return 0L;
		long n = 0;
		GdArray left = new GdArray();
		foreach (object c in pale.corpses)
		{
			if (((Vec2)G.A(c)[0]).distance_to(at) <= r) n++;
			else left.append(c);
		}
		pale.corpses = left;
		GdArray ids = pale.casting.keys();
		ids.sort();
		foreach (object id in ids)
		{
			SimUnit caster = w.entities.get(id, null) as SimUnit;
			if (caster == null || caster.pos.distance_to(at) > r) continue;
			pale.casting.erase(id);
			n++;
		}
		return n;
	}

	/// Boss kinds: the King and his mount, each co-op song boss, and kinds marked as front bosses.
	/// They are also exempt from the difficulty's strength, as are any listed kinds.
	public void _boss_keys()
	{
		if (pale != null && pale.enabled())
		{
			boss_keys.append(G.S(pale.cfg.get(ait.akl.en(), ait.akl.Xl())));
			boss_keys.append(G.S(pale.cfg.get(ait.akl.XR(), ait.akl.Xr())));
		}
		GdDict songs = G.Dn(G.Dn(coop_cfg.get("bosses", null)).get("songs", null));
		foreach (object k in songs.keys()) boss_keys.append(G.S(G.D(songs[k]).get("unit", k)));
		foreach (object k in w.data.units.keys())
			if (G.S(G.Dn(w.data.units[k]).get("winter_front", "")) == "boss" && !boss_keys.has(k)) boss_keys.append(k);
		strength_exempt = boss_keys.Duplicate(false);
		foreach (object k in G.An(cfg.get("strength_exempt", null))) if (!strength_exempt.has(k)) strength_exempt.append(k);
	}

	// ------------------------------------------------------------ the choir's units

	/// Per tick for every ground choir unit. Climbers and ward singers go first; a unit bound to
	/// a target (a wall it breaks, a lure) keeps it while it stands; otherwise targets are chosen
	/// on staggered ticks, and an idle unit marches on its warden's keep.
	public void think(SimUnit u)
	{
		if (!u.climb_def.is_empty() && SimClimb.think(w, u)) return;
		if (support.ward.think(u, retarget)) return;
		_progress(u);
		SimEntity cur = w.entities.get(u.target_id, null) as SimEntity;
		bool busy = u.order == SimUnit.Order.ATTACK && cur != null && cur.alive;
		if (u.winter_breaking != 0L)
		{
			SimEntity b = w.entities.get(u.winter_breaking, null) as SimEntity;
			if (b != null && b.alive && !(b is SimBuilding gb && gb.gate_broken))
			{
				if (!busy || cur != b) _set_target(u, b);
				return;
			}
			u.winter_breaking = 0L;
		}
		SimEntity t = (w.tick + u.id) % retarget == 0L ? _pick(u) : null;
		if (t != null) { if (!busy || cur != t) _set_target(u, t); }
		else if (!busy) _march(u);
	}

	public SimEntity _pick(SimUnit u)
	{
		if (adapt != null)
		{
			SimEntity s = adapt.switch_target(u);
			if (s != null) { u.winter_breaking = s.id; return s; }
			if (u.def.has(ait.akl.kY())) { s = adapt.tower_target(u); if (s != null) return s; }
		}
		if (u.attack.has(ait.akl.LL()) || u.attack.has(ait.akl.Ll()))
		{
			SimEntity c = support.crowd_target(u, u.vision);
			if (c != null) return c;
		}
		return w.find_nearest_enemy(u, u.vision, u.buildings_only, true, u.attack.has(ait.akl.az()), false);
	}

	public void _set_target(SimUnit u, SimEntity t)
	{
		u.winter_wait = 0L;
		w.ai._set_auto_target(u, t);
	}

	/// Attack-moves on the warden's keep, or the nearest standing keep, once mustered.
	public void _march(SimUnit u)
	{
		if (w.tick < u.winter_wait) return;
		SimEntity keep = w.air._fallback_keep(u);
		if (keep == null) return;
		if (u.order == SimUnit.Order.ATTACK_MOVE && u.goal.distance_squared_to(keep.pos) < 16.0) return;
		w.ai.order_move(u, keep.pos, true, 0.0);
	}

	/// A walking unit that makes no headway is held up by the wall: it breaks the nearest piece.
	public void _progress(SimUnit u)
	{
		if (u.pos.distance_squared_to(u.winter_prog_pos) > 4.0) { u.winter_prog_pos = u.pos; u.winter_prog_tick = w.tick; return; }
		if (u.activity != 1L || w.tick - u.winter_prog_tick < G.I(STUCK_S * w.tick_rate)) return;
		u.winter_prog_tick = w.tick;
		SimBuilding b = _wall_near(u);
		if (b != null) u.winter_breaking = b.id;
	}

	/// Nearest enemy building the unit can damage within BREAK_R; gates count 6 closer.
	public SimBuilding _wall_near(SimUnit u)
	{
		_scratch.clear();
		w.bhash.query(u.pos, BREAK_R + 6.0, _scratch);
		SimBuilding best = null;
		double bd = double.PositiveInfinity;
		foreach (object o in _scratch)
		{
			SimBuilding b = o as SimBuilding;
			if (b == null || !b.alive || b.gate_broken || !w.is_enemy(u.team, b.team) || !SimWorld.can_damage(u.attack, b)) continue;
			double g = b.edge_distance(u.pos);
			if (g > BREAK_R) continue;
			double s = b.is_gate ? g - 6.0 : g;
			if (s < bd || (s == bd && b.id < best.id)) { best = b; bd = s; }
		}
		return best;
	}

	public void hash_into(List<double> f)
	{
		f.Add(next_wave);
		f.Add(season_index);
		f.Add(announced.size());
		f.Add(enabled ? 1.0 : 0.0);
		foreach (object k in active_verses.keys()) f.Add(G.F(active_verses[k]));
		foreach (object k in sector_breached.keys()) f.Add(G.B(sector_breached[k]) ? G.F(k) : -1.0);
		if (pale != null) pale.hash_into(f);
		if (mid != null) mid.hash_into(f);
		support.hash_into(f);
		if (adapt != null) adapt.hash_into(f);
	}
}
