using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
	/// King: a personal aura. Gaia units inside it get healed, unless the king is
	/// paused by fire or heavy hits.
	public class SimKingAura
	{
		public const long MAX_IDS = 24L;
		public SimWorld w = null;
		public long every = 0L;
		public GdDict pause_until = new GdDict();  // unit_id: sim tick

		// just the ticking cadence: the shortest aura interval of any unit type.
		public SimKingAura(SimWorld world)
		{
			w = world;
			GdArray ids = w.data.units.keys();
			// Iteration order is fixed so that the result never depends on dictionary order.
			ids.sort();  // port: real Dictionaries are unordered - sort for faithful replay hashes
			foreach (object uid in ids)
			{
				GdDict u = G.Dn(G.D(w.data.units[uid]).get("aura", new GdDict()));
				if (u.is_empty())
					continue;
				// The interval is converted to ticks with a minimum of 1. The smallest interval of
				// any aura type becomes the shared cadence, and every stays 0 if no type has an
				// aura.
				long ev = G.maxi(G.I(G.F(u.get("interval", 1d)) * w.tick_rate), 1L);
				every = every == 0 ? ev : G.mini(every, ev);
			}
		}

		public void on_hit(SimUnit u, GdDict atk, bool fire)
		{
			GdDict k = G.Dn(u.def.get("aura", new GdDict()));
			double sec = 0d;
			// flame - immediate or from the burn it gets - pauses
			if (fire)
				sec = G.F(k.get("pause_on_damage", 0d));
			// and so does siege, or a hit at or above the shift threshold
			if (G.S(atk.get("type", "")) == "siege" || G.F(atk.get("attack", 0d)) >= G.F(k.get("shift_above_armour", 1e9)))
				sec = G.maxf(sec, G.F(k.get("pause_on_shift", 0d)));
			if (sec <= 0d)
				return;
			long until = w.tick + G.I(sec * w.tick_rate);
			// A pause is only ever extended, so a short pause never cuts a longer pending one
			// short.
			if (until > G.I(pause_until.get(u.id, 0L)))
				pause_until[u.id] = until;
		}

		public bool paused(SimUnit u)
		{
			// A king also counts as paused while it is burning, even without a recorded pause.
			return G.I(pause_until.get(u.id, 0L)) > w.tick || u.burn_until > w.tick;
		}

		public void update()
		{
			if (every <= 0 || w.tick % every != 0)
				return;
			List<SimUnit> kings = new List<SimUnit>();
			foreach (SimUnit u in w.units)
			{
				if (u.alive && u.owner == 254L && u.def.has("aura"))  // gaia
					kings.Add(u);
			}
			if (kings.Count == 0)
			{
				// With no kings alive, the stored pauses are dropped so they stop growing the
				// hash.
				pause_until.clear();
				return;
			}
			// dt is the pulse period in seconds, so heal rates stay per second whatever the
			// cadence. An every of 10 at a tick rate of 20 gives dt = 0.5.
			double dt = (double)every / (double)w.tick_rate;
			foreach (SimUnit k in kings)
				_pulse(k, G.D(k.def["aura"]), dt);
		}

		// one pulse: heal the king and the other gaia units around it, and tell
		// everyone. A paused king only says that it is paused.
		public void _pulse(SimUnit king, GdDict cfg, double dt)
		{
			double radius = G.F(cfg.get("radius", 18d));
			GdDict msg = new GdDict { { "type", "king" }, { "id", king.id }, { "x", king.pos.x }, { "y", king.pos.y }, { "radius", radius } };
			if (paused(king))
			{
				msg["paused"] = true;
				w.emit_public(msg);
				return;
			}
			GdArray healed = new GdArray();
			if (king.hp < king.max_hp)
				king.hp = G.minf(king.max_hp, king.hp + king.max_hp * G.F(cfg.get("heal_self", 0d)) * dt);
			double heal = G.F(cfg.get("heal", 0d)) * dt;
			double r2 = radius * radius;
			foreach (SimUnit u in w.units)
			{
				// The king heals itself separately above, so it is excluded here; units already at
				// full health are skipped.
				if (!(u.alive && u.owner == 254L && u != king) || u.hp >= u.max_hp)
					continue;
				if (G.B(u.def.get("mái", false)) || u.pos.distance_squared_to(king.pos) > r2)
					continue;
				// Healing is a fraction of max hp per second, capped at max hp.
				u.hp = G.minf(u.max_hp, u.hp + u.max_hp * heal);
				// Every unit in range is healed, but the message lists at most MAX_IDS ids.
				if (healed.size() < MAX_IDS)
					healed.append(u.id);
			}
			msg["healed"] = healed;
			w.emit_public(msg);
		}

		// only those still paused - an aura that has run out costs the hash nothing
		public void hash_into(List<double> f)
		{
			if (pause_until.is_empty())
				return;
			GdArray ids = pause_until.keys();
			ids.sort();  // port: real Dictionaries are unordered - sort for faithful replay hashes
			foreach (object uid in ids)
			{
				// Expired entries stay in the dictionary and are only skipped here.
				if (G.I(pause_until[uid]) > w.tick)
				{
					f.append(G.F(uid));
					f.append(G.F(pause_until[uid]));
				}
			}
		}
	}
}
