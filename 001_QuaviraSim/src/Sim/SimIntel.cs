using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
	/// The intel system: enemy players' border track readouts, and military scouting
	/// of enemy keeps.
	public class SimIntel
	{
		public SimWorld w = null;

		// Track readouts
		//
		// Once per interval, every player who actually reads track readouts gets the
		// enemy's moving border forces as a direction and a headcount - not as units,
		// so fog is untouched.

		public GdDict tcfg = new GdDict();      // winter: track_readouts - from_season, cell, interval
		public GdDict scfg = new GdDict();      // rules: scouting - settings + report blur
		/// <summary>
		/// Stays at 999 unless a season id matches from_season, so a missing or unknown season
		/// means no season-based reading at all.
		/// </summary>
		public long _from_season = 999L;        // first season track readouts exist at all
		public double _cell = 12d;              // track grid cell, world units
		public long _interval = 20L;
		public long _scout_interval = 10L;
		public GdDict scouting = new GdDict();      // unit_id: {target, time}
		public GdDict report_ready = new GdDict();  // owner * 256 + target: sim tick

		public SimIntel(SimWorld world)
		{
			w = world;
			tcfg = (GdDict)w.data.winter.get("track_readouts", new GdDict());
			scfg = (GdDict)((GdDict)w.rules.get("scouting", GdDict.Empty)).get("settings", new GdDict());
			// Cell size is floored at 2 world units and both intervals at 1 tick, so the modulo
			// checks in update never divide by zero.
			_cell = G.maxf(G.F(tcfg.get("cell", 12d)), 2d);
			_interval = G.maxi(G.I(tcfg.get("interval", 20L)), 1L);
			_scout_interval = G.maxi(G.I(scfg.get("interval", 10L)), 1L);
			string from = G.S(tcfg.get("from_season", "spring"));
			GdArray seasons = (GdArray)w.data.winter.get("seasons", new GdArray());
			for (long i = 0; i < seasons.Count; i++)
			{
				// No break: if two seasons share the id, the later index wins.
				if (G.S(((GdDict)seasons[(int)i]).get(ait.akl.bQ(), "")) == from)
					_from_season = i;
			}
		}

		public void update()
		{
			// An empty track_readouts config disables track readouts entirely; scouting still runs
			// on its own interval.
			if (!tcfg.is_empty() && w.tick % _interval == 0)
				_tracks();
			if (w.tick % _scout_interval == 0)
				_scouts();
		}

		// who reads them: their own spring, or an active long-ear hero.
		public bool reads_tracks(long team)
		{
			// Once the season threshold is reached, every team reads tracks regardless of heroes.
			if (w.winter != null && w.winter.season_index >= _from_season)
				return true;
			foreach (SimPlayer other in w.players)
			{
				if (other.team == team && !other.defeated && w.versus != null && w.versus.heroes.active(other.slot, "long_ear"))
					return true;
			}
			return false;
		}

		// grid = {team: {cell_index: [count, sum_vx, sum_vy]}}, border forces only
		public GdDict track_cells()
		{
			GdDict grid = new GdDict();
			double speed = G.F(tcfg.get("min_speed", 0.8));
			long per_row = G.ceili(w.map.world_size().x / _cell);
			foreach (SimUnit u in w.units)
			{
				// Only ground combat units out in the open count; workers, air, carts, garrisoned
				// units and units whose owner is not a player slot are left out.
				if (!u.alive || u.owner >= w.players.Count || u.is_worker || u.is_air || u.is_cart || u.garrison_id != 0)
					continue;
				if (u.vel.length_squared() < speed * speed)
					continue;
				// Row-major cell index. With a world width of 100 and a cell of 12, per_row is 9,
				// so a unit at (30, 40) lands in cell 3*9+2 = 29.
				long cell = G.I(u.pos.y / _cell) * per_row + G.I(u.pos.x / _cell);
				if (!grid.has(u.team))
					grid[u.team] = new GdDict();
				GdDict g = (GdDict)grid[u.team];
				if (!g.has(cell))
					g[cell] = new GdArray { 0L, 0d, 0d };
				GdArray e = (GdArray)g[cell];
				e[0] = G.I(e[0]) + 1L;
				e[1] = G.F(e[1]) + u.vel.x;
				e[2] = G.F(e[2]) + u.vel.y;
			}
			return grid;
		}

		public void _tracks()
		{
			// who reads them first, so sightings are not even computed for nobody.
			List<long> readers = new List<long>();
			foreach (long team in w.living_teams())
			{
				if (reads_tracks(team))
					readers.append(team);
			}
			if (readers.is_empty())
				return;
			// Cells with fewer movers than this are dropped, so small patrols never show up.
			long min_count = G.I(tcfg.get("min_count", 5L));
			GdDict grid = track_cells();
			long per_row = G.ceili(w.map.world_size().x / _cell);
			GdDict reports = new GdDict();  // reader: [events]
			foreach (object teamKey in grid.keys())
			{
				long team = G.I(teamKey);
				GdDict cells = (GdDict)grid[teamKey];
				foreach (object cell in cells.keys())
				{
					GdArray e = (GdArray)cells[cell];
					if (G.I(e[0]) < min_count)
						continue;
					// A report gives the cell centre, not the units' real positions. Cell 29 with
					// per_row 9 and cell 12 gives (30, 42).
					Vec2 pos = new Vec2((G.I(cell) % per_row + 0.5) * _cell, (G.I(cell) / per_row + 0.5) * _cell);
					// Heading comes from the summed velocity, in degrees halved. A net movement
					// straight along +y (90 degrees) is reported as 45.
					long heading = G.roundi(G.rad_to_deg(DetMath.angle(new Vec2(G.F(e[1]), G.F(e[2])))) / 2d);
					// Headcount is bucketed: 5-9 gives 1, 10-19 gives 2, 20 or more gives 3.
					long strength = G.I(e[0]) < 10 ? 1L : (G.I(e[0]) < 20 ? 2L : 3L);
					foreach (long reader in readers)
					{
						if (team == reader || w.versus.diplomacy.shares_vision(reader, team))
							continue;  // allies show everything to each other already
						FogGrid field = w.fogs.get(reader, null) as FogGrid;
						// A reader without a fog grid gets nothing, and neither does a reader who
						// can already see the cell centre.
						if (field == null || field.is_visible(pos))
							continue;  // they can see it - no help needed
						if (!reports.has(reader))
							reports[reader] = new GdArray();
						((GdArray)reports[reader]).append(new GdArray { G.roundi(pos.x), G.roundi(pos.y), heading, strength });
					}
				}
			}
			foreach (object reader in reports.keys())
				w.emit_team(G.I(reader), new GdDict { { "type", "tracked" }, { "track", reports[reader] }, { "ttl", G.I(tcfg.get("ttl", 30L)) } });
		}

		// Scouting
		//
		// Units with a scout entry only. A scouting one keeps hanging around the nearest
		// enemy keep, out to the identify radius: this is what makes it identify whose
		// keep it stands at rather than just spending time at some keep.

		public void _scouts()
		{
			foreach (SimUnit u in w.units)
			{
				if (!u.alive || u.owner >= w.players.Count || !u.def.has("scout") || u.garrison_id != 0)
					continue;
				GdDict sc = (GdDict)u.def["scout"];
				long target = _keep_in_reach(u, G.F(sc.get("identify_radius", 32d)));
				if (target < 0)
				{
					scouting.erase(u.id);  // nothing in reach - forget it
					continue;
				}
				// A missing entry or a change of keep restarts the timer at 0, so time spent at
				// one keep never counts toward another.
				GdDict st = (GdDict)scouting.get(u.id, new GdDict());
				if (st.is_empty() || G.I(st["target"]) != target)
				{
					st = new GdDict { { "target", target }, { "time", 0L } };
					scouting[u.id] = st;
				}
				// Time is counted in ticks, one scout interval per call, and compared with the
				// configured seconds times the tick rate.
				st["time"] = G.I(st["time"]) + _scout_interval;
				if (G.I(st["time"]) < G.I(G.F(sc.get("time", 30d)) * w.tick_rate))
					continue;  // not long enough at this keep yet
				// identified - one report per pair each report_cooldown, and the scout
				// itself stays out there to keep reporting.
				st["time"] = 0L;
				// The key packs owner and target into one number, assuming slots stay under 256.
				long key = u.owner * 256L + target;
				if (w.tick < G.I(report_ready.get(key, 0L)))
					continue;
				report_ready[key] = w.tick + G.I(G.F(scfg.get("report_cooldown", 120d)) * w.tick_rate);
				w.emit_slot(u.owner, report(target));
				w.emit_slot(target, new GdDict { { "type", "scouted" }, { "scout", u.owner }, { "x", u.pos.x }, { "y", u.pos.y } });
			}
		}

		// the slot whose keep is the nearest enemy keep within radius, ties to the
		// later slot; -1 if none
		public long _keep_in_reach(SimUnit u, double radius)
		{
			long best = -1;
			// The comparison is <=, so an equal distance goes to the later player in the list.
			double dist = radius;
			foreach (SimPlayer player in w.players)
			{
				if (player.defeated || !w.is_enemy(u.team, player.team))
					continue;
				SimBuilding keep = w.entities.get(player.keep_id, null) as SimBuilding;
				if (keep == null || !keep.alive)
					continue;
				double d = keep.edge_distance(u.pos);
				if (d <= dist)
				{
					dist = d;
					best = player.slot;
				}
			}
			return best;
		}

		// what an identified keep gives away: rounded stocks, army size with error
		// on it, workers, buildings, age, hero and where the keep is - not where
		// their forces are.
		public GdDict report(long target)
		{
			SimPlayer p = w.players[(int)target];
			double step = G.maxf(G.F(scfg.get("stock_round", 100L)), 1d);
			GdDict res = new GdDict();
			foreach (string k in new string[] { "food", "timber", "ore", "gold" })
				res[k] = G.roundi(G.snappedf(G.F(p.res.get(k, 0d)), step));
			long army = w.army_pop(target);
			double err = G.F(scfg.get("pop_error", 0.2));
			long workers = 0;
			foreach (SimUnit u in w.units)
			{
				if (u.alive && u.owner == target && u.is_worker)  // a count, order never matters
					workers++;
			}
			SimEntity keep = w.entities.get(p.keep_id, null) as SimEntity;
			GdDict hero = w.versus.heroes.status(target);
			return new GdDict {
				{ "type", "intel" }, { "team", target }, { "age", p.age }, { "res", res },
				{ "army_min", G.floori(army * (1d - err)) }, { "army_max", G.ceili(army * (1d + err)) },
				{ "workers", G.roundi(G.snappedf(workers, 5d)) },
				{ "buildings", w.completed_buildings(target) },
				{ "hero", G.I(hero.get("id", 0L)) != 0 ? G.I(hero.get("slot", 0L)) : 0L },
				{ "hero_title", G.S(hero.get("title", "")) },
				{ "x", keep != null ? keep.pos.x : -1d },
				{ "y", keep != null ? keep.pos.y : -1d } };
		}

		public void on_killed(SimEntity e)
		{
			scouting.erase(e.id);
		}
	}
}
