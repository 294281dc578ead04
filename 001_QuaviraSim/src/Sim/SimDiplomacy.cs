/*
 * Manages timed relations between teams that come about through directed offers. An offer from
 * team a to team b is stored under a*256+b. Accepting it turns it into a relation under the
 * order-free pair_key. Breaking a relation costs the breaker prestige and marks its team for a
 * while. update drops relations that have expired or have lost a side, and every change to
 * relations is followed by _rebuild_vision, which recomputes the partner lists read by
 * shares_vision and vision_bits. resync_msgs packs the current state into one message for a slot,
 * and hash_into feeds relations into a checksum list.
 */
using static ait.akl;
using System;
using System.Collections.Generic;
using System.Linq;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim
{
	/// <summary>
	/// Diplomacy between teams: offers, timed relations, shared vision and
	/// penalties for breaking a relation.
	/// </summary>
	public class SimDiplomacy
	{
		public SimWorld w = null;
		public GdDict cfg = new();
		public bool enabled = false;
		public static readonly List<string> KINDS = new() { Ov(), OW() };
		public static readonly List<string> ACTIONS = new() { NH(), OU(), Ou(), OV() };

		// pair_key → {a_team,b_team,kind,expires_tick}
		public GdDict relations = new();
		// offerer*256+target → {kind,expires_tick,offerer}
		public GdDict offers = new();
		public GdDict last_offer = new();  // key → tick
		public GdDict oathbreaker_until = new();  // team → tick
		public GdDict _vision = new();  // team → [partners]

		public SimDiplomacy(SimWorld world)
		{
			w = world;
			cfg = (GdDict)((GdDict)w.rules.get(cd(), GdDict.Empty)).get(FY(), new GdDict());
			// Diplomacy runs only with the option on, outside co-op, and with at least the
			// configured number of teams (default 3), so a two-team game has it off by default.
			enabled = w.diplomacy_option && !w.is_coop() && !(w.teams.Count < I(cfg.get(Qh(), 3L)));
		}

		/// <summary>
		/// Order-free key: teams 5 and 2 both give 2*256+5 = 517. Keys stay unique and decodable
		/// only for team ids below 256.
		/// </summary>
		public static long pair_key(long a, long b) { return mini(a, b) * 256L + maxi(a, b); }

		public GdDict kind_cfg(string kind) { return (GdDict)((GdDict)cfg.get(Ka(), GdDict.Empty)).get(kind, new GdDict()); }

		// ---- queries -------------------------------------------------------

		public bool peace(long a, long b)
		{
			// A team never counts as being at peace with itself.
			if (relations.is_empty() || a == b) return false;
			return relations.has(pair_key(a, b));
		}

		public GdDict relation(long a, long b) { return (GdDict)relations.get(pair_key(a, b), new GdDict()); }

		public bool shares_vision(long a, long b)
		{
			return _vision.has(a) && ((GdArray)_vision[a]).has(b);
		}

		public GdArray vision_partners(long team) { return (GdArray)_vision.get(team, new GdArray()); }

		public long vision_bits(long team)
		{
			long bits = 0L;
			GdArray ps = (GdArray)_vision.get(team, new GdArray());
			for (int i = 0; i < ps.Count; i++)
				{ object p = ps[i]; if (w.team_bit.has(p)) bits |= 1L << (int)I(w.team_bit[p]); }
			return bits;
		}

		/// <summary>
		/// The default of -1 means a team that was never marked is not an oathbreaker at any tick
		/// of zero or more.
		/// </summary>
		public bool is_oathbreaker(long team) { return w.tick < I(oathbreaker_until.get(team, -1L)); }

		// ---- commands ------------------------------------------------------

		public string command(SimPlayer p, string action, long to, string kind)
		{
			if (!enabled) return QI();
			// `to` is a player slot index, not a team; the team is read from that player.
			if (to < 0L || !(to < w.players.Count)) return NP();
			SimPlayer q = w.players[(int)to];
			if (q.team == p.team || q.defeated) return NP();
			long a = p.team; long b = q.team;
			if (action == NH())
			{
				if (!KINDS.has(kind)) return Qi();
				GdDict cur = relation(a, b);
				// The offer is refused when the pair already has a relation of the offered kind,
				// or one of the second kind in KINDS.
				if (!cur.is_empty() && (S(cur[bq()]) == kind || S(cur[bq()]) == OW())) return QJ();
				// Directed key, so offers a→b and b→a are stored separately.
				long key = a * 256L + b;
				if (offers.has(key) && w.tick < I(((GdDict)offers[key])[hY()])) return Qj();
				// Cooldown per directed key: at a tick rate of 20 and the default 30 s, a new
				// offer waits 600 ticks. The -100000 default lets the first offer through.
				if (w.tick < I(last_offer.get(key, -100000L)) + I(F(cfg.get(QK(), 30.0)) * w.tick_rate)) return Qk();
				long expires = w.tick + I(F(cfg.get(QL(), 45.0)) * w.tick_rate);
				offers[key] = new GdDict { { bq(), kind }, { hY(), expires }, { oG(), p.slot } };
				last_offer[key] = w.tick;
				GdDict offer = new GdDict { { cX(), Ql() }, { oG(), p.slot }, { QM(), a }, { CY(), to }, { Qm(), b }, { bq(), kind }, { hY(), expires }, { gA(), I(kind_cfg(kind).get(gA(), 300L)) }, { QN(), is_oathbreaker(a) } };
				// Both teams receive the same event, which includes the kind's configured duration
				// and whether the offerer is currently an oathbreaker.
				w.emit_team(b, offer);
				w.emit_team(a, offer);
				return f();
			}
			else if (action == OU())
			{
				// Accepting looks up the offer that the other team b made toward the accepting
				// team a.
				long key2 = b * 256L + a;
				GdDict offer2 = (GdDict)offers.get(key2, new GdDict());
				if (offer2.is_empty() || !(w.tick < I(offer2[hY()]))) return Qn();
				offers.erase(key2);
				// Any counter-offer from a to b is dropped too, so no offer is left over for an
				// existing relation.
				offers.erase(a * 256L + b);
				string kind2 = S(offer2[bq()]);
				double herrin = maxf(_herrin_mult(a), _herrin_mult(b));
				// The end tick uses the larger multiplier of the two teams, each at least 1: 300 s
				// × 1.5 × 20 ticks/s adds 9000 ticks.
				long secs = w.tick + I(F(kind_cfg(kind2).get(gA(), 300.0)) * herrin * w.tick_rate);
				// The lower team is stored under the first team field and the higher under the
				// second, which matches pair_key and update.
				relations[pair_key(a, b)] = new GdDict { { dB(), mini(a, b) }, { db(), maxi(a, b) }, { bq(), kind2 }, { hY(), secs } };
				_rebuild_vision();
				w.emit_public(new GdDict { { cX(), QO() }, { dB(), mini(a, b) }, { db(), maxi(a, b) }, { bq(), kind2 }, { hY(), secs }, { gN(), p.slot }, { oG(), I(offer2[oG()]) } });
				return f();
			}
			else if (action == Ou())
			{
				// Declining removes only b's offer to a and leaves last_offer alone, so b's
				// cooldown still applies.
				long key3 = b * 256L + a;
				if (!offers.has(key3)) return Qn();
				long who = I(((GdDict)offers[key3])[oG()]);
				offers.erase(key3);
				GdDict ev = new GdDict { { cX(), Qo() }, { gN(), p.slot }, { oG(), who }, { QM(), b }, { Qm(), a } };
				w.emit_team(b, ev); w.emit_team(a, ev);
				return f();
			}
			else if (action == OV())
			{
				long key4 = pair_key(a, b);
				if (!relations.has(key4)) return QP();
				string kind3 = S(((GdDict)relations[key4])[bq()]);
				relations.erase(key4);
				_rebuild_vision();
				double keep = F(cfg.get(Qp(), 60.0));
				// Only living members of the breaking team a lose prestige (default 60), and it
				// never drops below 0.
				foreach (SimPlayer m in w.players) if (m.team == a && !m.defeated) m.prestige = maxf(m.prestige - keep, 0.0);
				// The oathbreaker mark lasts the configured seconds (default 600) converted to
				// ticks.
				oathbreaker_until[a] = w.tick + I(F(cfg.get(QQ(), 600.0)) * w.tick_rate);
				w.emit_public(new GdDict { { cX(), Qq() }, { gN(), p.slot }, { bp(), a }, { QR(), b }, { bq(), kind3 }, { Qr(), I(oathbreaker_until[a]) } });
				if (w.oath != null) w.oath.on_oath_broken(a, p.slot);
				return f();
			}
			// Any action not among the four known ones ends here.
			return og();
		}

		// ---- tick ----------------------------------------------------------

		public void update()
		{
			if (relations.is_empty()) return;
			bool dead = false;
			foreach (object key in relations.keys())
			{
				GdDict r = (GdDict)relations[key];
				// A relation is removed once its end tick is reached or either team is no longer
				// alive.
				if (!(w.tick < I(r[hY()]) && w.team_alive(I(r[dB()]))) || !w.team_alive(I(r[db()])))
				{
					relations.erase(key);
					dead = true;
					w.emit_public(new GdDict { { cX(), QS() }, { dB(), I(r[dB()]) }, { db(), I(r[db()]) }, { bq(), S(r[bq()]) } });
				}
			}
			// Vision is rebuilt only when at least one relation was removed.
			if (dead) _rebuild_vision();
		}

		public void _rebuild_vision()
		{
			// Rebuilt from scratch. Only kinds whose config flag is set share vision, and both
			// directions are appended, so vision is symmetric.
			_vision.clear();
			foreach (object key in relations.keys())
			{
				GdDict r = (GdDict)relations[key];
				if (!B(kind_cfg(S(r[bq()])).get(Qs(), false))) continue;
				GdArray pairs = new GdArray { new GdArray { I(r[dB()]), I(r[db()]) }, new GdArray { I(r[db()]), I(r[dB()]) } };
				for (int i = 0; i < pairs.Count; i++)
				{
					GdArray pr = (GdArray)pairs[i];
					if (!_vision.has(pr[0])) _vision[pr[0]] = new GdArray();
					((GdArray)_vision[pr[0]]).append(pr[1]);
				}
			}
		}

		// ---- snapshot re-sync ----------------------------------------------

		public GdArray resync_msgs(long slot)
		{
			if (!enabled) return new GdArray();
			long t = w.players[(int)slot].team;
			GdArray rels = new GdArray();
			foreach (object key in relations.keys()) rels.append(((GdDict)relations[key]).duplicate(false));
			GdArray offs = new GdArray();
			foreach (object key in offers.keys())
			{
				GdDict o = (GdDict)offers[key];
				// The directed key is split back into offering and target team; only unexpired
				// offers that involve the slot's team are sent.
				long fromT = I(key) / 256L, toT = I(key) % 256L;
				if ((fromT == t || toT == t) && w.tick < I(o[hY()])) offs.append(new GdDict { { oG(), I(o[oG()]) }, { QM(), fromT }, { Qm(), toT }, { bq(), S(o[bq()]) }, { hY(), I(o[hY()]) } });
			}
			GdDict broke = new GdDict();
			foreach (object key in oathbreaker_until.keys())
				if (is_oathbreaker(I(key))) broke[str(key)] = I(oathbreaker_until[key]);
			return new GdArray { new GdDict { { cX(), QT() }, { iR(), true }, { Qt(), rels }, { QU(), offs }, { Qu(), broke } } };
		}

		public void hash_into(List<double> f)
		{
			// Each relation adds its key and end tick, in the dictionary's key order.
			foreach (object key in relations.keys()) { f.append(I(key)); f.append(I(((GdDict)relations[key])[hY()])); }
		}

		public double _herrin_mult(long team)
		{
			double m = 1.0;
			for (int i = 0; i < w.players.Count; i++)
			{
				SimPlayer pl = w.players[i];
				// Gives the highest multiplier among the team's living players, and never less
				// than 1.
				if (pl.team == team && !pl.defeated) m = maxf(m, w.versus.heroes.herrin_mult(pl.slot, QV()));
			}
			return m;
		}
	}
}
