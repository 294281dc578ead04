/*
 * Hero rider abilities: per-slot rider records in `riders` track the hero unit, the mounted dragon
 * id, a pending mount target, two cooldown stamps, a vocation name and a cached HP code. use_rider
 * checks cooldown and requirements, dispatches to the mount toggle or the dive, then stamps the
 * cooldown and emits messages. Mounting swaps the dragon's def for a boosted deep copy while
 * keeping its HP ratio, and dismounting restores the owner's unit def the same way. Damage and
 * healing on a mounted dragon carry over to the rider, and a death on either side dismounts. Hero
 * steering keeps per-unit state in steer_st and applies one step after each input.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
	/// <summary>Hero abilities and dragon-rider mounts.</summary>
	public partial class SimHeroes
	{
		// ------------------------------------------------------- hero abilities ------

		public string use_rider(SimPlayer p, long idx = 0)
		{
			SimUnit rd = rider_of(p.slot);
			// A slot without a rider unit gets an empty result, which callers treat as success
			// with nothing done.
			if (rd == null) return "";
			GdDict R = (GdDict)riders[p.slot];
			GdDict a = rider_ability(p.slot, idx);
			if (a.is_empty()) return "bad_ability";
			string key = G.S(a.get("key", ""));
			// Each ability index has its own cooldown slot in R["stamp"]; the array holds two
			// entries, so idx must be 0 or 1.
			if (w.tick < G.I(((GdArray)R["stamp"])[(int)idx])) return "cooldown";
			// Abilities flagged needs_mount fail unless the hero is currently on a dragon.
			if (G.B(a.get("needs_mount", false)) && mounted_dragon(p.slot) == null) return "need_mount";
			string err;
			switch (key)
			{
				case "mount": err = _mount_toggle(p.slot, R, rd, a); break;
				case "dive": err = _dive(p.slot, a); break;
				// Unknown keys return before the cooldown stamp is written.
				default: return "bad_ability";
			}
			// A failed ability leaves its cooldown untouched.
			if (err != "") return err;
			((GdArray)R["stamp"])[(int)idx] = w.tick + G.I(G.F(a.get("cd", 60.0)) * w.renown.cooldown_mult(p.slot) * w.tick_rate);
			// This is read after the ability runs, so a mount that just happened places the effect
			// at the dragon, and a dismount places it at the hero.
			SimUnit m0 = mounted_dragon(p.slot);
			Vec2 afx = m0 != null ? m0.pos : rd.pos;
			w.emit_public(new GdDict { ["cmd"] = "rider_ability", ["owner"] = p.slot, ["key"] = key,
				["name"] = G.S(a.get("name", "")), ["dragon"] = rd.type_key, ["x"] = afx.x, ["y"] = afx.y });
			w.emit_slot(p.slot, rider_msg(p.slot));
			return "";
		}

		public string _dive(long slot, GdDict ab)
		{
			SimUnit m = mounted_dragon(slot);
			// Picks the densest enemy spot within range of the mounted dragon; the caller has
			// already ensured a mount exists.
			Vec2 c = _densest(slot, m.pos, G.F(ab.get("range", 18.0)), G.F(ab.get("aoe", 4.0)));
			// Vec2.INF marks that no target was found.
			if (c == Vec2.INF) return "no_target";
			// The dragon drops to at most altitude 3 for the dive; a lower altitude is kept.
			m.altitude = G.minf(m.altitude, 3.0);
			var ts = _enemy_units(slot, c, G.F(ab.get("aoe", 4.0)));
			for (int i = 0; i < ts.Count; i++)
			{
				SimUnit t = ts[i];
				// Every enemy in the aoe takes pierce damage with no armor penetration and is then
				// knocked back from the centre.
				w.deal_damage(t, new GdDict { ["type"] = "pierce", ["damage"] = G.F(ab.get("damage", 60.0)), ["armor_pen"] = 0.0 }, new GdDict(), slot, m.id);
				_knock(t, c, G.F(ab.get("knock", 2.0)), G.F(ab.get("knock_stun", 1.5)), slot, m.id);
			}
			_fx(slot, "dive", c, G.F(ab.get("aoe", 4.0)), m.id);
			return "";
		}

		// ------------------------------------------- hero-mounted dragon ------------

		public string _mount_toggle(long slot, GdDict r, SimUnit u, GdDict ab)
		{
			// A nonzero mounted id means the hero is already riding, so the toggle dismounts onto
			// the ground.
			if (G.I(r["mounted"]) != 0)
			{
				_dismount(slot, true);
				return "";
			}
			SimUnit d = w.air.lair.dragon_of(slot);
			if (d == null) return "no_dragon";
			GdDict info = (GdDict)w.air.lair.info.get(d.id, new GdDict());
			// Only a dragon at the last lair stage can be mounted; earlier stages get the
			// dragon_mature error.
			if (G.I(info.get("stage", 0L)) < w.air.lair.stages.Count - 1) return "dragon_mature";
			if (rage.has(d.id)) return "dragon_enraged";
			// Within mount_reach, 8 by default, mounting happens at once; otherwise the request is
			// stored and the hero walks to the dragon, and _try_pending_mount finishes it later.
			if (d.pos.distance_to(u.pos) <= G.F(ab.get("mount_reach", 8.0))) _mount(slot, r, u, d, ab);
			else
			{
				r["pending_mount"] = d.id;
				w.ai.clear_queue(u);
				w.ai.order_move(u, d.pos, false, 0.0);
			}
			return "";
		}

		public void _try_pending_mount(long slot, GdDict r, SimUnit u)
		{
			// Mount when the (flying) dragon is close enough; drop the request once the hero
			// gave up moving or the dragon is gone.
			SimUnit d = w.entities.get(G.I(r["pending_mount"]), null) as SimUnit;
			GdDict ab = _rider_ability_key(slot, "mount");
			// The request is dropped if the dragon is gone or dead, or if the hero has switched to
			// an order other than 0 or 1.
			if (d == null || !d.alive || (u.order != 1L && u.order != 0L))
			{
				r["pending_mount"] = 0L;
				return;
			}
			if (d.pos.distance_to(u.pos) <= G.F(ab.get("mount_reach", 8.0)))
			{
				r["pending_mount"] = 0L;
				_mount(slot, r, u, d, ab);
			}
			else if (u.order == 0L || (w.tick + u.id) % 10 == 0L)
			{
				// The move is reissued when the hero is idle or every tenth tick, staggered by
				// unit id; an idle hero whose goal is already within 1 of the dragon gives up
				// instead of retrying.
				if (u.order == 0L && u.goal.distance_to(d.pos) < 1.0) r["pending_mount"] = 0L;
				else w.ai.order_move(u, d.pos, false, 0.0);
			}
		}

		public void _mount(long slot, GdDict r, SimUnit u, SimUnit d, GdDict ab)
		{
			// The hero is stripped of orders and garrison and parked at the dragon, with
			// shelter_id linking it to its mount.
			w.ai.clear_queue(u);
			w.ai.reset_order(u);
			w.release_garrison(u);
			u.shelter_id = d.id;
			u.order = 0L;
			u.target_id = 0L;
			u.pos = d.pos;
			r["mounted"] = d.id;
			// The HP ratio is captured before max_hp changes: a dragon at 300 of 600 keeps 0.5 of
			// its new maximum.
			double ratio = d.hp / G.maxf(d.max_hp, 1.0);
			// A deep copy is taken so that the nested attack and mover dicts edited below belong
			// only to this dragon.
			GdDict nd = d.def.duplicate(true);
			nd["armor"] = G.roundf(G.F(nd["armor"]) * G.F(ab.get("armor_mult", 1.25)));
			var rider_atk = (GdDict)((GdDict)nd.get("attack", GdDict.Empty)).get("projectile", new GdDict());
			if (!rider_atk.is_empty())
			{
				(((GdDict)nd["attack"])["damage"]) = G.F(((GdDict)nd["attack"])["damage"]) * G.F(ab.get("attack_mult", 1.35));
				// The projectile rate is scaled by slow_mult and 1.4: 1.2 × 0.5 × 1.4 gives 0.84.
				rider_atk["rate"] = G.F(rider_atk.get("rate", 1.2)) * G.F(ab.get("slow_mult", 0.5)) * 1.4;
			}
			var mover = (GdDict)nd.get("mover", new GdDict());
			mover["speed"] = G.F(mover.get("speed", 80.0)) * G.F(ab.get("speed_mult", 1.5));
			foreach (string mk in new[] { "gground", "gair", "gwater" })
			{
				// Only the movement keys present in the mover are scaled by slow_mult.
				if (mover.has(mk)) mover[mk] = G.F(mover[mk]) * G.F(ab.get("slow_mult", 0.5));
			}
			nd["is_stronghold"] = true;
			d.def = nd;
			d.attack = (GdDict)nd["attack"];
			// The new maximum is taken from the boosted armor value: armor 40 × 1.25 gives 50, so
			// a dragon at ratio 0.5 ends at 25 HP.
			d.max_hp = G.F(nd["armor"]);
			d.hp = G.maxf(1.0, ratio * d.max_hp);
			w.emit_public(new GdDict { ["cmd"] = "rider_mounted", ["owner"] = slot,
				["dragon"] = d.id, ["by"] = u.id, ["name"] = G.S(r["vocation"]), ["visual"] = true });
			// Resetting the cached code makes the following _rider_hp_sync emit the rider's HP.
			r["pending_steer"] = -1L;
			_rider_hp_sync(slot, r, u, d);
			w.emit_slot(slot, rider_msg(slot));
		}

		public GdDict rider_hp_msg(long slot, SimUnit u, SimUnit d) => new GdDict {
			["cmd"] = "rider_mounted", ["owner"] = slot, ["dragon"] = d.id, ["by"] = u.id, ["name"] = u.type_key,
			["hp"] = G.I(G.ceilf(u.hp)), ["max_hp"] = G.I(G.roundf(u.max_hp)), };

		public void _rider_hp_sync(long slot, GdDict r, SimUnit u, SimUnit d)
		{
			// Packs HP and max HP into one number: 37.2 of 120 becomes 38 × 100000 + 120 =
			// 3800120, and an unchanged code sends nothing.
			long code = G.I(G.ceilf(u.hp)) * 100000L + G.I(G.roundf(u.max_hp));
			if (code == G.I(r.get("pending_steer", -1L))) return;
			r["pending_steer"] = code;
			w.emit_public(rider_hp_msg(slot, u, d));
		}

		public void _dismount(long slot, bool on_ground)
		{
			GdDict r = _rider_rec(slot);
			long did = G.I(r.get("mounted", 0L));
			if (did == 0) return;
			r["mounted"] = 0L;
			SimUnit u = w.entities.get(G.I(r["unit"]), null) as SimUnit;
			SimUnit d = w.entities.get(did, null) as SimUnit;
			if (d != null && d.alive)
			{
				double ratio = d.hp / G.maxf(d.max_hp, 1.0);
				// The owner's unit def is restored, with HP rescaled to the same ratio as before.
				d.def = w.players[(int)d.owner].unit_def(d.type_key);
				d.attack = (GdDict)d.def["attack"];
				d.max_hp = G.F(d.def["armor"]);
				d.hp = G.maxf(1.0, ratio * d.max_hp);
				if (SimAir.steered(d)) w.air.steer_drop(d, false);  // removes the steer state
			}
			if (u != null)
			{
				u.shelter_id = 0L;
				if (on_ground && d != null)
				{
					// The hero lands on the nearest open cell within 10 cells of the dragon's
					// cell.
					Vec2i c = w.nav.nearest_open(w.nav_team(u), w.nav.to_cell(d.pos), 10L);
					u.pos = w.nav.cell_center(c);
				}
				// Previous position, goal and leash origin are all set to the landing spot, and
				// the hero is left with no order.
				u.prev_pos = u.pos; u.goal = u.pos; u.leash_origin = u.pos;
				u.order = (int)OrderType.None;
			}
			w.emit_public(new GdDict { ["cmd"] = "rider_mounted", ["owner"] = slot, ["dragon"] = did,
				["by"] = G.I(r["unit"]), ["name"] = G.S(r["vocation"]), ["visual"] = false });
			w.emit_slot(slot, rider_msg(slot));
		}

		public void on_mount_hit(SimUnit d, double amount, long src_owner)
		{
			// Damage hitting the dragon also damages its rider by a fraction (their own HP).
			foreach (object k in riders.keys())
			{
				long slot = G.I(k);
				var r = (GdDict)riders[k];
				// Only the record mounted on this dragon is affected; the loop returns after the
				// first match.
				if (G.I(r.get("mounted", 0L)) != d.id) continue;
				SimUnit u = rider_of(slot);
				if (u == null) return;
				// The rider takes a share of the hit: 100 damage with the default share 0.15
				// removes 15 HP, which can kill the rider.
				u.hp -= amount * G.F(_rider_ability_key(slot, "mount").get("rider_dmg_share", 0.15));
				u.last_hit_tick = w.tick;
				if (u.hp <= 0.0) w.kill(u, src_owner, true);
				return;
			}
		}

		/// <summary>Healing the mount restores the rider via the mount's HP ratio.</summary>
		public void share_mount_heal(SimUnit d, double gain)
		{
			if (d == null || gain <= 0.0 || !is_mounted_dragon(d)) return;
			foreach (object k in riders.keys())
			{
				var r = (GdDict)riders[k];
				if (G.I(r.get("mounted", 0L)) != d.id) continue;
				SimUnit u = rider_of(G.I(k));
				if (u != null && u.hp < u.max_hp)
					u.hp = G.minf(u.max_hp, u.hp + u.max_hp * gain / G.maxf(d.max_hp, 1.0));
				return;
			}
		}

		public void _rider_on_killed(SimUnit u, long killer_owner, bool count_stats)
		{
			if (riders.is_empty()) return;
			// When a rider dies mounted, its body is moved to the dragon and the dragon turns
			// aggressive for `rage` seconds, converted to ticks, which blocks remounting while it
			// lasts.
			if (is_rider(u))
			{
				long slot = u.owner;
				var r = (GdDict)riders[slot];
				SimUnit d = mounted_dragon(slot);
				if (d != null)
				{
					u.pos = d.pos;
					_dismount(slot, false);
					GdDict ab = _rider_ability_key(slot, "mount");
					rage[d.id] = w.tick + G.I(G.F(ab.get("rage", 12.0)) * w.tick_rate);
					d.order = (int)OrderType.AttackMove;
					d.goal = d.pos;
					d.stance = (int)Stance.Aggressive;
					w.emit_public(new GdDict { ["cmd"] = "enraged", ["type"] = "dragon",
						["owner"] = slot, ["x"] = d.pos.x, ["y"] = d.pos.y,
						["soak_mult"] = 0.0, ["u"] = d.id });
				}
				r["unit"] = 0L; r["pending_mount"] = 0L;
				w.emit_slot(slot, rider_msg(slot));
			}
			else
			{
				// Any other dead unit is checked as a mount: its rider is dismounted and killed at
				// its spot, and pending requests aimed at it are cleared.
				foreach (object k in riders.keys())
				{
					long slot = G.I(k);
					var r = (GdDict)riders[k];
					if (G.I(r.get("mounted", 0L)) == u.id)
					{
						SimUnit h = rider_of(slot);
						_dismount(slot, false);
						if (h != null) { h.pos = u.pos; w.kill(h, killer_owner, count_stats); }
					}
					if (G.I(r.get("pending_mount", 0L)) == u.id) r["pending_mount"] = 0L;
				}
			}
		}

		public GdDict rider_msg(long slot)
		{
			GdDict r = _rider_rec(slot);
			// A slot without a record still gets a well-formed message with zeroed fields and two
			// zero cooldowns.
			if (r.is_empty())
				return new GdDict { ["cmd"] = "rider", ["owner"] = slot, ["u"] = 0L, ["name"] = "",
					["mounted"] = 0L, ["cd"] = new GdArray { 0L, 0L } };
			return new GdDict { ["cmd"] = "rider", ["owner"] = slot, ["u"] = G.I(r["unit"]),
				["name"] = G.S(r["vocation"]), ["mounted"] = G.I(r["mounted"]),
				["pending"] = G.I(r["pending_mount"]), ["cd"] = ((GdArray)r["stamp"]).Duplicate(false) };
		}

		public void _rider_resync(long slot, GdArray @out)
		{
			// The requesting slot gets its own record, then a mount message and an HP message for
			// every mounted rider in all slots.
			if (riders.has(slot)) @out.append<object>(rider_msg(slot));
			foreach (object k in riders.keys())
			{
				var r = (GdDict)riders[k];
				if (G.I(r.get("mounted", 0L)) == 0L) continue;
				@out.append<object>(new GdDict { ["cmd"] = "rider_mounted", ["owner"] = k,
					["dragon"] = G.I(r["mounted"]), ["by"] = G.I(r["unit"]), ["name"] = G.S(r["vocation"]), ["visual"] = true });
				SimUnit h = rider_of(G.I(k));
				SimUnit d = mounted_dragon(G.I(k));
				if (h != null && d != null) @out.append<object>(rider_hp_msg(G.I(k), h, d));
			}
		}

		public void _rider_hash(List<double> f)
		{
			foreach (object k in riders.keys())
			{
				var r = (GdDict)riders[k];
				// Five values per record are written in key order: slot, unit, mount id and both
				// cooldown stamps.
				f.append<double>(G.F(k));
				f.append<double>(G.I(r["unit"]));
				f.append<double>(G.I(r["mounted"]));
				f.append<double>(G.I(((GdArray)r["stamp"])[0]));
				f.append<double>(G.I(((GdArray)r["stamp"])[1]));
			}
		}

		// ------------------------------------------------------------ steering ------

		public GdDict hero_steer_cfg() => G.Dn(w.rules.get("hero_steered", GdDict.Empty));

		/// <summary>
		/// Manual mode applies only while some hero is steered and the rules enable mount_rmb.
		/// </summary>
		public bool tp_manual(SimUnit u) => !steer_st.is_empty() && hero_steered(u)
			&& G.B(hero_steer_cfg().get("mount_rmb", false));

		/// <summary>
		/// A hero counts as steered only once its steer state holds a direction.
		/// </summary>
		public bool hero_steered(SimUnit u) => u != null && ((GdDict)steer_st.get(u.id, new GdDict())).has("dir");

		public string hero_rmb(SimUnit u) => G.S(G.Dn(hero_steer_cfg().get("right_btn", new GdDict()))
			.get(hero_key(u.owner), ""));

		public static bool hs_rider(SimUnit u) => u.classes.Has("human");

		public SimUnit steered_hero(long slot)
		{
			if (steer_st.is_empty()) return null;
			SimUnit h = hero_of(slot);
			return h != null && hero_steered(h) ? h : null;
		}

		public string order_hero_steer(SimPlayer p, SimUnit u, GdDict c)
		{
			// Only the player's own hero can be steered, and steering is refused while the hero is
			// mounted.
			if (hero_of(p.slot) != u) return "not_a_hero";
			GdDict cfg = hero_steer_cfg();
			if (!G.B(c.get("on", true)))
			{
				if (hero_steered(u)) hero_steer_drop(u, true);
				return "";
			}
			if (mounted_dragon(p.slot) != null) return "mounted";
			if (!steer_st.has(u.id)) steer_st[u.id] = new GdDict();
			GdDict st = (GdDict)steer_st[u.id];
			// On the first activation the hero's stance, facing and elevation are recorded, any
			// air unit the player steers is released, and the hero is stopped and set to Hold.
			if (!st.has("dir"))
			{
				if (SteerCore.cooling(st, w)) return "cooling_down";
				SimUnit fly = w.air.steering_of(p.slot);  // the player steers one air unit at a time
				if (fly != null) w.air.steer_drop(fly, true);
				w.ai.order_stop(u);
				w.ai.clear_queue(u);
				st["stance"] = u.stance; st["move_lock"] = false; st["facing"] = u.facing; st["elev"] = 0.0;
				if (!st.has("min_elev")) st["min_elev"] = 1.0;
				u.stance = (int)Stance.Hold;
				w.emit_slot(u.owner, new GdDict { ["cmd"] = "hero_steered",
					["u"] = u.id, ["on"] = true, ["min_elev"] = G.F(st["min_elev"]), });
			}
			// Input is taken on every call, including the first, before the requested action runs.
			SteerCore.take_input(st, c, w, cfg);
			st["shoot"] = G.I(c.get("attack", 0L));
			string act = "";
			switch (G.S(c.get("action", "")))
			{
				case "strike": act = _hs_strike(p, u, st, G.I(c.get("strike", 0L))); break;
				case "ability":
					act = _hs_ability(p, u, G.I(c["slot"]), new Vec2(G.F(c["x"]), G.F(c["y"])));
					break;
				case "shoot": act = _hs_shoot(p, u, st, G.I(c.get("strike", 0L)), new Vec2(G.F(c["x"]), G.F(c["y"]))); break;
				case "dodge": act = _hs_dodge(u, st); break;
				case "climb": act = _hs_climb_action(u, st); break;
				case "glide":
				case "hover":
					act = "gliding"; break;
			}
			// The action may have killed the hero or ended steering, so the step is applied only
			// if both still hold.
			if (u.alive && hero_steered(u)) _hs_apply(u, st, _hs_step(u, st, w.tick));
			return act;
		}
	}
}
