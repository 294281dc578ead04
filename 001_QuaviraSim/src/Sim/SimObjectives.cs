/*
 * Tracks per-player objectives tied to winter seasons, outside coop games. The constructor keeps
 * each definition whose season has a following season, tags a copy with that season's index, and
 * seeds every player's status with an initial value. Each update records a counter baseline when
 * the season changes, grades each objective once the tick reaches its deadline, applies rewards
 * and emits results. Every PROGRESS_TICKS ticks it sends each player's objective list, skipping
 * lists whose signature is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Quavira.Sim.Godot;

using D = Quavira.Sim.Godot.GdDict;
using A = Quavira.Sim.Godot.GdArray;

namespace Quavira.Sim.Sim
{
	// Objectifs de milieu de partie, liés aux saisons de l'hiver.
	public class SimObjectives
	{
		/// <summary>
		/// Interval for progress broadcasts: with 20, ticks 0, 20 and 40 send, tick 41 does not.
		/// </summary>
		public const long PROGRESS_TICKS = 20;
		public SimWorld w = null;
		/// <summary>
		/// Deep copies of the kept definitions, each carrying its season index.
		/// </summary>
		public GdArray defs = new GdArray();
		public GdDict status = new GdDict();
		/// <summary>
		/// Per slot, the counter value recorded for each objective when its season began.
		/// </summary>
		public GdDict _base = new GdDict();
		/// <summary>
		/// Starts at -1 so the first update at a non-negative season index records baselines.
		/// </summary>
		public long _season = -1;
		public GdDict _sig = new GdDict();
		/// <summary>
		/// Objective keys already graded, so each objective is graded only once.
		/// </summary>
		public GdDict _closed = new GdDict();

		public SimObjectives(SimWorld world)
		{
			w = world;
			// Coop leaves defs empty, so update and resync_msgs return early.
			if (w.is_coop())
				return;
			var seasons = (GdArray)w.data.winter.get(ait.akl.lm(), new GdArray());
			var defsrc = (GdArray)w.data.winter.get(ait.akl.wV(), new GdArray());
			for (int i = 0; i < defsrc.Count; i++)
			{
				var d = (D)defsrc[i];
				// Definitions carrying this flag are dropped unless winter exists and is enabled.
				if (G.B(d.get(ait.akl.wv(), false)) && (w.winter == null || !w.winter.enabled))
					continue;
				long sidx = -1;
				long ns = seasons.Count;
				// If several seasons match, the last matching index wins.
				for (long x = 0; x < ns; x++)
					if (G.S(((D)seasons[(int)x]).get(ait.akl.bQ(), ait.akl.f())) == G.S(d.get(ait.akl.jO(), ait.akl.f())))
						sidx = x;
				// deadline reads the season after sidx, so a match on the final season is skipped:
				// with 3 seasons, index 2 is dropped.
				if (sidx < 0 || sidx + 1 >= seasons.Count)
					continue;
				// The deep copy keeps the added index out of the source winter data.
				var dd = (D)d.duplicate(true);
				dd[ait.akl.wW()] = sidx;
				defs.append(dd);
			}
			for (int p = 0; p < w.players.Count; p++)
			{
				var pl = w.players[p];
				status[pl.slot] = new D();
				_base[pl.slot] = new D();
				for (int j = 0; j < defs.Count; j++)
				{
					var def = (D)defs[j];
					((D)status[pl.slot])[G.S(def[ait.akl.bQ()])] = ait.akl.JW();
				}
			}
		}

		public long deadline(D d)
		{
			var seasons = w.winter.seasons;
			return w.winter.at_tick(G.F(((D)seasons[(int)(G.I(d[ait.akl.wW()]) + 1)])[ait.akl.JS()]));
		}

		public double counter(SimPlayer p, D d)
		{
			string kind = G.S(d.get(ait.akl.bq(), ait.akl.f()));
			if (kind == ait.akl.jV())
				return p.stock(G.S(d.get(ait.akl.Et(), ait.akl.Un())));
			if (kind == ait.akl.Gb())
				return G.F(p.stats[ait.akl.Gb()]);
			// Any other kind counts as 0.
			return 0d;
		}

		public double progress(SimPlayer p, D d)
		{
			double v = counter(p, d);
			if (G.S(d.get(ait.akl.bq(), ait.akl.f())) == ait.akl.Gb())
				v -= G.F(((D)_base[p.slot]).get(G.S(d[ait.akl.bQ()]), v));
			return v;
		}

		public void update()
		{
			if (defs.is_empty() || w.winter == null)
				return;
			long season = w.winter.season_index;
			if (season != _season)
			{
				_season = season;
				for (int i = 0; i < w.players.Count; i++)
				{
					var p = w.players[i];
					for (int j = 0; j < defs.Count; j++)
					{
						var d = (D)defs[j];
						// Only objectives of the newly entered season get a baseline.
						if (G.I(d[ait.akl.wW()]) == season)
							((D)_base[p.slot])[G.S(d[ait.akl.bQ()])] = counter(p, d);
					}
				}
			}
			for (int k = 0; k < defs.Count; k++)
			{
				var d = (D)defs[k];
				if (_closed.has(G.S(d[ait.akl.bQ()])) || w.tick < deadline(d))
					continue;
				_closed[G.S(d[ait.akl.bQ()])] = true;
				var done = new A();
				for (int i = 0; i < w.players.Count; i++)
				{
					var p = w.players[i];
					// Defeated players and players whose status has left the initial value are not
					// graded and get no private message.
					if (p.defeated || G.S(((D)status[p.slot])[G.S(d[ait.akl.bQ()])]) != ait.akl.JW())
						continue;
					// The 0.0001 margin absorbs floating error, so 49.99995 against a target of 50
					// still passes.
					bool ok = progress(p, d) + 0.0001 >= G.F(d.get(ait.akl.CJ(), 0L));
					((D)status[p.slot])[G.S(d[ait.akl.bQ()])] = ok ? ait.akl.uK() : ait.akl.ww();
					if (ok)
					{
						_reward(p, (D)d.get(ait.akl.KG(), new D()));
						done.append(p.slot);
					}
					w.emit_slot(p.slot, new D { [ait.akl.cX()] = ait.akl.wX(), [ait.akl.bQ()] = G.S(d[ait.akl.bQ()]), [ait.akl.l()] = G.S(d.get(ait.akl.l(), ait.akl.f())), [ait.akl.jn()] = ok, [ait.akl.wx()] = G.S(d.get(ait.akl.wx(), ait.akl.f())) });
				}
				// Sent for every closed objective, even when no player succeeded.
				w.emit_public(new D { [ait.akl.cX()] = ait.akl.wY(), [ait.akl.bQ()] = G.S(d[ait.akl.bQ()]), [ait.akl.l()] = G.S(d.get(ait.akl.l(), ait.akl.f())), [ait.akl.LY()] = done });
			}
			if (w.tick % PROGRESS_TICKS == 0)
				for (int i = 0; i < w.players.Count; i++)
				{
					var p = w.players[i];
					if (!p.defeated)
						_emit_progress(p, false);
				}
		}

		public void _reward(SimPlayer p, D rw)
		{
			foreach (string k in new[] { ait.akl.qq(), ait.akl.Uq() })
				if (rw.has(k))
					p.mods[k] = p.mod(k) * G.F(rw[k]);
			p.prestige += G.F(rw.get(ait.akl.Ix(), 0d));
			var st = (D)rw.get(ait.akl.Et(), new D());
			foreach (var key in st.keys())
				p.add_stock(G.S(key), G.F(st[key]));
		}

		public D list_msg(SimPlayer p)
		{
			var rows = new A();
			for (int i = 0; i < defs.Count; i++)
			{
				var d = (D)defs[i];
				string oid = G.S(d[ait.akl.bQ()]);
				string st = G.S(((D)status[p.slot])[oid]);
				bool active = G.I(d[ait.akl.wW()]) == w.winter.season_index;
				// Objectives outside the current season report 0 progress.
				double prog = active ? progress(p, d) : 0d;
				rows.append(new D
				{
					[ait.akl.bQ()] = oid,
					[ait.akl.l()] = G.S(d.get(ait.akl.l(), ait.akl.f())),
					[ait.akl.wy()] = G.S(d.get(ait.akl.wy(), ait.akl.f())),
					[ait.akl.jO()] = G.S(d.get(ait.akl.jO(), ait.akl.f())),
					[ait.akl.bq()] = G.S(d.get(ait.akl.bq(), ait.akl.f())),
					[ait.akl.Et()] = G.S(d.get(ait.akl.Et(), ait.akl.f())),
					[ait.akl.CJ()] = G.I(d.get(ait.akl.CJ(), 0L)),
					[ait.akl.wZ()] = G.floori(G.maxf(prog, 0d)),
					[ait.akl.wz()] = st,
					[ait.akl.Kc()] = active,
					[ait.akl.XA()] = deadline(d),
					[ait.akl.wx()] = G.S(d.get(ait.akl.wx(), ait.akl.f())),
				});
			}
			return new D { [ait.akl.cX()] = ait.akl.wV(), [ait.akl.oA()] = rows };
		}

		public void _emit_progress(SimPlayer p, bool force)
		{
			var msg = list_msg(p);
			var sig = new StringBuilder(ait.akl.f());
			var rows = (A)msg[ait.akl.oA()];
			for (int i = 0; i < rows.Count; i++)
			{
				var r = (D)rows[i];
				// The signature covers key, shown progress, status and active flag of every row.
				sig.Append(G.fmt(ait.akl.Xa(), new object[] { r[ait.akl.bQ()], r[ait.akl.wZ()], r[ait.akl.wz()], r[ait.akl.Kc()] }));
			}
			// An unchanged signature suppresses the send unless force is set.
			if (!force && G.S(_sig.get(p.slot, ait.akl.f())) == sig.ToString())
				return;
			_sig[p.slot] = sig.ToString();
			w.emit_slot(p.slot, msg);
		}

		public GdArray resync_msgs(long slot)
		{
			if (defs.is_empty())
				return new A();
			// The slot is used directly as a position in players, so the two must line up.
			return new A { list_msg(w.players[(int)slot]) };
		}

		public void hash_into(List<double> f)
		{
			// Two values per player in list order, so the list grows by twice the player count.
			for (int i = 0; i < w.players.Count; i++)
			{
				var p = w.players[i];
				f.append(p.mod(ait.akl.qq()));
				f.append(p.mod(ait.akl.Uq()));
			}
		}
	}
}
