using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;
public partial class SimAir
{
		// the chain gun: keep a valid target in reach (or rescan on the unit's cadence), wait
		// for the cooldown and, where it deploys, for its deployment; then face the target and
		// launch a numbered round. One shot at a time per unit.
		public bool update_chain_unit(SimUnit u)
		{
			GdDict atk = u.chain_def;
			double cd = G.F(u.air.get("chain_cd", 0.0));
			if (cd > 0.0) {
				cd = G.maxf(cd - w.dt, 0.0);
				u.air["chain_cd"] = cd;
			}
			double reach = G.F(atk.get("radius", 20.0));
			// player-owned guns get the winter range multiplier; every gun adds its own radius
			if (u.owner < w.players.Count) reach *= w.winter.range_mult;
			reach += u.radius;
			SimEntity t = w.entities.get(G.I(u.air.get("chain_target", 0L))) as SimEntity;
			if (!_chain_valid(u, t, reach)) {
				t = null;
				u.air.erase("chain_target");
				// rescans are phase-spread by the unit id
				if ((((w.tick + u.id) % (_scan_interval)) == 0)) {
					t = _chain_target(u, reach);
					if (t != null) u.air["chain_target"] = (object)t.id;
				}
			}
			// With no target the result reports whether some live flyer is still chained to this
			// unit, so a tethered flyer keeps the gun counted as busy.
			if (t == null) return holds_chained(u);
			// a deployable gun waits: under AI control until the AI calls it ready, under an
			// explicit order until it is anchored
			if (!(GdDictExtensions.is_empty(u.deploy_def))) {
				if (u.order == 0) {
					if (!w.ai.deploy_ready(u)) return true;
				} else if (u.deploy_state != 2) {
					return true;
				}
			}
			// The cooldown was already counted down above, so a gun whose cooldown just reached
			// zero this tick fires in the same tick.
			if (((cd > 0.0))) return holds_chained(u);
			u.facing = DetMath.angle(t.pos - u.pos);
			u.air["chain_cd"] = chain_cooldown(u.def);
			// The round count only ever grows and is hashed for sync, so every peer must fire on
			// exactly the same ticks.
			long round = G.I(u.air.get("chain_round", 0L)) + 1;
			u.air["chain_round"] = round;
			// A shallow copy, so adding the round number doesn't write into the shared chain
			// definition; nested values are still shared with it.
			GdDict tethered = GdDictExtensions.duplicate(atk, false);
			tethered["round"] = (object)round;
			chain_launch(u, t, tethered, G.Dn(atk.get("chain_speed", new GdDict())), reach);
			return true;
		}
	public bool holds_chained(SimUnit u)
	{
		for (int i = 0; i < air_units.Count; i++) {
			SimUnit h = air_units[i];
			if (((h.alive && (G.I(h.air.get("chained_src_unit", 0L))) == u.id))) return true;
		}
		return false;
	}
	public static bool chain_anchored(SimUnit u)
	{
		return GdDictExtensions.is_empty(u.deploy_def) || u.deploy_state == 2;
	}
		// a player's light/douse command on a beacon: lighting is refused while the beacon is
		// still doused or its light cost can't be afforded
		public string set_lit(SimBuilding b, bool on)
		{
			GdDict rules = G.Dn(b.def.get("beacon_def", new GdDict()));
			if (GdDictExtensions.is_empty(rules) || (!(b.built))) return ait.akl.IQ();
			if ((on)) {
				// Lighting is refused until the tick passes doused_until, which only a dragon
				// douse sets.
				if (w.tick < b.doused_until) return ait.akl.Iq();
				if ((!(w.players[(int)b.owner].can_afford(G.Dn(rules.get("light_cost", new GdDict()))))))
					return ait.akl.aP();
				b.lit = true;
				// Light vision falls back to the plain vision range, so a beacon without
				// light_vision lit and unlit sees equally far.
				b.vision = G.F(rules.get("light_vision", (object)(b.def["vision_range"])));
			} else douse(b, false);
			return ait.akl.f();
		}
		// put a lit beacon out and restore its plain vision. Only a dragon dousing starts the
		// pause before it can be relit.
		public void douse(SimBuilding b, bool by_dragon)
		{
			b.lit = false;
			b.vision = G.F(b.def["vision_range"]);
			// The pause is in seconds and becomes ticks through the tick rate; the 30 s default at
			// 20 ticks per second is 600 ticks.
			if ((by_dragon)) b.doused_until = (w.tick + G.I(G.F(G.Dn(b.def.get("beacon_def", GdDict.Empty)).get("doused_recharge", 30.0)) * w.tick_rate));
		}
		// every lit beacon pays its light cost on its own cadence; one that can't be paid for
		// goes out and its owner is told
		public void _beacon_fuel()
		{
			for (int i = 0; i < w.buildings.Count; i++) {
				SimBuilding b = w.buildings[i];
				if (((!(b.alive) || !(b.lit)))) { } else {
					var rules = G.Dn(b.def.get("beacon_def", new GdDict()));
					// Floored at 10 ticks, so a zero or tiny interval can't make the modulo below
					// fire every tick or divide by zero; at 4 s and 20 ticks per second that is
					// every 80 ticks.
					long every = G.maxi(G.I(G.F(rules.get("fuel_cost_interval", (object)4d)) * w.tick_rate), 10L);
					// phase-spread off the building id
					if ((((w.tick + b.id * 10L) % (every)) != 0)) { } else
					{
						SimPlayer pl = w.players[(int)b.owner];
						var cost = G.Dn(rules.get("light_cost", new GdDict()));
						// Under free fuel the beacon stays lit and nothing is charged on that
						// tick.
						if (((w.renown != null && w.renown.free_fuel(b.owner)))) { } else
						{
							if ((pl.can_afford(cost))) pl.pay(cost);
							else {
								douse(b, false);
								w.emit_slot(b.owner, new GdDict {{"type", (object)ait.akl.IT()}, {"id", (object)b.id}, {"x", (object)b.pos.x}, {"y", (object)b.pos.y}});
							}
						}
					}
				}
				}
		}
		// burning buildings take fire damage each tick
		public void _burn()
		{
			for (int i = 0; i < w.buildings.Count; i++) {
				SimBuilding b = w.buildings[i];
				// Run every fifth tick, each call deals five ticks' worth of the burn rate with no
				// pierce, credited to the burner; the full burn_dps per second holds at any tick rate.
				if ((b.alive && b.burn_until > w.tick)) { w.deal_damage(b, new GdDict {{"kind", (object)ait.akl.It()}, {"amount", (object)(b.burn_dps * 5.0 * w.dt)}, {"pierce", (object)0.0}}, new GdDict(), b.burn_owner); }
			}
		}
		// a building's overlay-affecting state (iced or cracked, beacon lit/doused, chain mode,
		// gate state, lift cage altitude) packed into bits
		public long building_bits(SimBuilding b)
		{
			long bits = 0L;
			int lit_bit = 4;
			// Bit 7 is shared by iced and cracked, so the overlay can't tell them apart.
			if (((b.iced_until > w.tick) || w.cracks.cracked(b))) bits = (bits | (128L));
			if ((b.def.has("beacon_def"))) {
				// Bits 4 and up hold one field whose meaning depends on the kind of building: lit
				// is 1 and doused 2 for a beacon, and chain mode also writes 1 there.
				if ((b.lit)) bits = (bits | ((1L << lit_bit)));
				else if ((b.doused_until > w.tick)) bits = (bits | ((2L << lit_bit)));
			} else if ((b.chain_mode)) bits = (bits | ((1L << lit_bit)));
			else if ((b.eid_gate && w.eid_gates != null))
				bits = (bits | ((w.eid_gates.gate_state(b) << lit_bit)));
			else if (((SimEidGates.is_lift(b) && w.eid_gates != null))) {
				// the cage's altitude as a fraction of the wall height, in seven steps
				bits = (bits | ((G.clampi(G.roundi(w.eid_gates.cage_alt(b) / G.maxf(SimWallWalk.height(b), 0.1d) * 7.0), 0L, 7L) << lit_bit)));
			}
			return bits;
		}
		// kill bookkeeping for air units: stats, loot, bounties and the kill messages
		public void on_killed(SimEntity e, long killer_owner, long attacker_id, bool count_stats)
		{
			if ((count_stats)) {
				lair.on_any_kill(e, killer_owner, attacker_id);
				// a kill by owner 254 of a player's entity adds the victim's cost value to its
				// owner's value_killed stat when the attacker has the class
				if (killer_owner == 254L && (e.owner < w.players.Count)) {
					var atk = w.entities.get(attacker_id) as SimEntity;
					if ((((atk != null && atk.has_class(ait.akl.ES()))))) {
						GdDict st = w.players[(int)e.owner].stats;
						st["value_killed"] = (object)(G.F(st.get("value_killed", (object)0d)) + SimWorld._cost_value(e.def));
					}
				}
			}
			if ((is_falcon(e))) {
				air_units.erase(e as SimUnit);
				if (((count_stats && (e.owner < w.players.Count)))) w.emit_slot(e.owner, new GdDict {{"type", (object)ait.akl.Iu()}, {"id", (object)e.id}, {"x", (object)e.pos.x}, {"y", (object)e.pos.y}});
			} else if ((((((e is SimUnit) && (e as SimUnit).is_air)) && ((e.has_class(ait.akl.gp()) || e.has_class(ait.akl.IV())))))) {
				air_units.erase(e as SimUnit);
			} else {
				// Anything that isn't a falcon, an air unit of either listed class, or a unit of
				// the ES class leaves on_killed here untouched by air bookkeeping.
				if (!((e is SimUnit) && (e.has_class(ait.akl.ES())))) return;

				SimUnit u = e as SimUnit;
				air_units.erase(u);
				if ((!(u.owner == 254L))) {
					lair.on_dragon_killed(u, killer_owner);
					if ((count_stats)) w.emit_public(new GdDict {{"type", (object)ait.akl.Iv()}, {"id", (object)u.id}, {"unit_type", u.type_key}, {"owner", (object)u.owner}, {"killer", (object)killer_owner}, {"x", (object)u.pos.x}, {"y", (object)u.pos.y}});
				} else {
					// an unowned unit: unless it was dying as a scout, its scouted memory is
					// cleared, and a player killer collects its drops, prestige, windfall count
					// and bounty
					if (((G.B(u.air.get("scout_dying", false)) || !(count_stats)))) return;
					memory.erase(G.fmt("scouted_%d_%s", u.winter_sector, u.type_key));
					// The unit is already out of air_units and its memory cleared, so an
					// environment kill still tidies up but pays nothing.
					if ((killer_owner < 0 || !(killer_owner < w.players.Count))) return; // environment killer
					GdDict dropped = G.Dn(u.def.get("storm_drops", new GdDict()));
					foreach (object raw_key in GdDictExtensions.keys(dropped)) w.logistics.spawn_loot(G.S(raw_key), G.F(dropped[raw_key]), u.pos, 254L);
					SimPlayer killer = w.players[(int)killer_owner];
					double mult = ((w.pact_active() && GdDictExtensions.has(w.pact_teams, killer.team))) ? (G.F(G.Dn(w.data.winter.get("pact_light", GdDict.Empty)).get("windfall_mult", 1.0))) : (1.0);
					// Prestige comes only from the windfall above 1, so a unit with the default
					// windfall of 1.0 gives none, though the windfall count still goes up.
					killer.prestige = (killer.prestige + (G.F(G.D(w.rules[(object)ait.akl.Ix()])["kill_prestige"]) * (G.F(u.def.get("windfall", 1.0)) - 1.0) * mult));
					killer.stats["windfalls"] = (object)((((G.I(killer.stats.get("windfalls", (object)0)) + 1))));
					long gold = G.I(u.def.get("bounty_gold", 0L));
					if (gold > 0L) {
						killer.add_stock("gold", gold);
						// The message carries the new gold total, not the bounty added.
						w.emit_slot(killer_owner, new GdDict {{"type", (object)"gold"}, {"value", (object)(G.I(killer.stock("gold")))}});
					}
					w.emit_public(new GdDict {{"type", (object)ait.akl.Iv()}, {"id", (object)u.id}, {"unit_type", u.type_key}, {"owner", (object)u.owner}, {"killer", (object)killer_owner}, {"x", (object)u.pos.x}, {"y", (object)u.pos.y}});
				}
			}
		}
		// the air state that goes into the sync hash: flyers' ids/phases/altitudes/facings,
		// memory and bells, chain-mode buildings, chained flyers, breath state and chain rounds
		public void hash_into(List<double> f)
		{
			for (int i = 0; i < air_units.Count; i++) {
				SimUnit u = air_units[i];
				if (((u.alive))) { f.Add(u.id); f.Add(u.flight_phase); f.Add(u.altitude); f.Add(u.facing); }
			}
			// Memory and bells are fed in key order, so every peer has to build those dictionaries
			// in the same order for the hashes to match.
			foreach (object k in GdDictExtensions.keys(memory)) f.Add(G.F(memory[k]));
			foreach (object k in GdDictExtensions.keys(bells)) f.Add(G.I(bells[k]));
			for (int i = 0; i < w.buildings.Count; i++) {
				SimBuilding b = w.buildings[i];
				if (b.alive && b.def.has(ait.akl.aY()) && (b.chain_mode || b.aa_shots > 0)) {
					f.Add(b.id);
					f.Add(b.chain_mode ? 1.0 : 0.0);
					f.Add(b.aa_shots);
				}
			}
			for (int i = 0; i < air_units.Count; i++) {
				SimUnit u = air_units[i];
				if (u.alive && u.air.has("chained_src_unit")) {
					f.Add(u.id);
					f.Add(G.I(u.air["chained_src_unit"]));
					f.Add(u.harpoon_immune_until);
				}
			}
			for (int i = 0; i < air_units.Count; i++) {
				SimUnit u = air_units[i];
				if (((u.alive && (u.air.has(ait.akl.HL()) || u.air.has("breath_warn")))))
				{ f.Add(u.id); f.Add(G.I(u.air.get(ait.akl.HJ(), -1L))); f.Add(G.I(u.air.get("breath_warn", 0L))); f.Add(u.low_pass ? 1.0 : 0.0); }
			}
			// every chain gun that has fired: its round count and cooldown
			for (int i = 0; i < w.units.Count; i++) {
				SimUnit u = w.units[i];
				if (u.alive && !GdDictExtensions.is_empty(u.chain_def) && u.air.has("chain_round")) {
					f.Add(u.id);
					f.Add(G.I(u.air["chain_round"]));
					f.Add(G.F(u.air.get("chain_cd", 0.0)));
				}
			}
			_steer_hash(f);
			_dodge_hash(f);
			_sprint_hash(f);
			lair.hash_into(f);
		}
		// --- player steering of a ridden flyer ---------------------------------------------
		public GdDict steer_cfg() => G.Dn(cfg.get("steer", GdDict.Empty));
		public static bool steered(SimUnit u) => u.air.has("steer_heading");
		public SimUnit steering_of(long slot)
		{
			for (int i = 0; i < air_units.Count; i++) {
				SimUnit u = air_units[i];
				if (u.alive && u.owner == slot && u.air.has("steer_heading")) return u;
			}
			return null;
		}
		public string order_steer(SimUnit u, GdDict c)
		{
			if (!(((u.classes.Contains(ait.akl.gf()) && u.is_air) && air_units.Contains(u)))) return ait.akl.iB();
			GdDict scfg = steer_cfg();
			if ((!(G.B(c.get("on", (object)true))))) {
				if ((steered(u))) steer_drop(u, true);
				return ait.akl.f();
			}
			if ((!(steer_rider(u)))) {
				if ((steered(u))) steer_drop(u, false);
				return ait.akl.iC();
			}
			if ((!(steered(u)))) {
				// steer_cd is an absolute tick set by steer_drop.
				if (w.tick < G.I(u.air.get("steer_cd", 0L))) return ait.akl.iD();
				GdDict lin = G.Dn(lair.info.get(u.id, GdDict.Empty));
				// a flyer whose lair is settling can't be taken over
				if ((G.B(lin.get("settling", (object)false)))) return ait.akl.iE();
				// one steered flyer per slot: the one steered before is handed back
				SimUnit prev = steering_of(u.owner);
				// The earlier flyer is dropped with a cooldown, so it can't be taken back at once.
				if ((prev != null)) steer_drop(prev, true);
				// taking over a flyer starts from a blank slate
				w.ai.reset_order(u);
				_fire_line_drop(u);
				if (u.air.has(ait.akl.HL()) && (G.I(u.air.get(ait.akl.HJ(), 0L)) < 2))
					_sweep_drop(u);
				if ((u.air.has("drop_anchor"))) lift_off(u);
				u.air.erase("drop_phase");
				u.order = 0;
				u.goal = u.pos;
				u.leash_origin = u.pos;
				// Boost starts full on every takeover.
				u.air[ait.akl.ie()] = 1.0;
				w.emit_slot(u.owner, new GdDict {{"type", (object)ait.akl.iF()}, {"id", (object)u.id}, {"on", (object)true}});
			}
			SteerCore.take_input(u.air, c, w, scfg);
			if (((c.has("dash") || u.air.has("steer_dash"))))
				u.air["steer_dash"] = G.I(c.get("dash", (object)0L));
			// A roll only wins over the other actions when the command carries no act.
			string roll = (c.has(ait.akl.ig())) ? (order_roll(u, G.I(c[(object)ait.akl.ig()]))) : (ait.akl.f());
			bool favouring = w.crown != null && w.crown.riderless(u);
			if (((favouring && CrownWar.has_extra(c)))) {
				string extra = w.crown.steer_extra(u, c);
				if (((G.S(c.get("act", ait.akl.f())) == ait.akl.iH() || (extra != ait.akl.f() && !c.has("act")))))
					return (extra != ait.akl.f()) ? (extra) : (roll);
			}
			if ((roll != ait.akl.f() && !(c.has("act")))) return roll;
			string act = G.S(c.get("act", ait.akl.f()));
			if (act == ait.akl.It()) {
				// A riderless crown flyer refuses to fire from this path.
				if ((favouring)) return ait.akl.ih();
				return steer_fire(u, new Vec2(G.F(c["x"]), G.F(c["y"])));
			}
			if (act == ait.akl.Hg()) return steer_sweep(u);
			return ait.akl.f();
		}
		public bool steer_rider(SimUnit u) => w.versus.heroes.is_mounted_dragon(u) || (w.kings != null && w.kings.riderless(u)) || (w.crown != null && w.crown.riderless(u));
		// ending a steer: clear the steering state and any boost; a cooldown applies unless the
		// flyer is riderless under the kings or the crown
		public void steer_drop(SimUnit u, bool cooldown)
		{
			foreach (var k in STEER_KEYS) u.air.erase(k);
			if ((u.air.has("boost_left"))) { u.air["boost_left"] = 0.0; u.air["boost_active"] = false; u.air.erase("steer_dash"); }
			// The cooldown is stored as an absolute tick; the default of 8 s at 20 ticks per
			// second is 160 ticks.
			if (cooldown && !(w.kings != null && w.kings.riderless(u)) && !(w.crown != null && w.crown.riderless(u))) u.air["steer_cd"] = (w.tick + G.I(G.F(steer_cfg().get("cooldown", 8.0)) * w.tick_rate));
			// without an order the flyer holds where it is
			if (u.order == 0) {
				u.goal = u.pos;
				u.leash_origin = u.pos;
			}
			if ((((u.owner >= 0 && (u.owner < w.players.Count)))))
				w.emit_slot((long)u.owner, new GdDict {{"type", (object)ait.akl.iF()}, {"id", (object)u.id}, {"on", (object)false}, {"cd", (object)G.I(u.air.get("steer_cd", 0L))}});
		}
		// the per-tick effect of steering: boost, turn towards the wanted heading, fly ahead,
		// climb or descend within the limits, and run the breath phases while airborne
		public bool _steer_tick(SimUnit u)
		{
			if (SteerCore.timed_out(u.air, w)) { steer_drop(u, true); return false; }
			if ((!(steer_rider(u)))) { steer_drop(u, false); return false; }
			// During an overhaul the flyer stays steered but does not move.
			if ((u.air.has("overhaul"))) return false;
			GdDict scfg = steer_cfg();
			bool airborne = (u.flight_phase == 1 || u.flight_phase == 2);
			double boost = G.F(u.air.get(ait.akl.ie(), 1.0));
			double ease_mult = 1.0;
			long dash = G.I(u.air[ait.akl.ij()]);
			if ((dash > 0)) {
				// a dash speeds the run while boost remains, and drains it
				if (boost > 0.0) {
					ease_mult = G.F(scfg.get("dash_mult", (object)1.25));
					// Drain and recovery are the seconds needed to go from full to empty and back,
					// floored at 0.1 s; the defaults mean 5 s of dash and 15 s to refill.
					boost = G.maxf(boost - w.dt / G.maxf(G.F(scfg.get("dash_drain", (object)5.0)), 0.1), 0.0);
				}
			} else {
				boost = G.minf(boost + w.dt / G.maxf(G.F(scfg.get("recovery", (object)15.0)), 0.1), 1.0);
				// A negative dash value marks a starved flyer and slows it to 0.6 while boost
				// still refills.
				if ((dash < 0)) ease_mult = G.F(scfg.get("starved_penalty", (object)0.6));
			}
			u.air[ait.akl.ie()] = boost;
			double steer_want = G.F(u.air["steer_heading"]);
			// The heading error is wrapped to -π..π so the flyer turns the short way round.
			double steer_diff = G.wrapf(steer_want - u.facing, -Math.PI, Math.PI);
			var sprint = sprint_tick(u, ease_mult, airborne);
			ease_mult = sprint.Item1; double turn_mult = sprint.Item2;
			// Turning per tick is capped at the turn rate; airborne it is 0.35 of that, so 90°/s
			// becomes about 31.5°/s.
			double steer_cap = G.deg_to_rad(_fl(u, ait.akl.gr(), 90.0)) * (((airborne) ? (G.F(scfg.get("airborne_turn_mult", 0.35))) : (1.0))) * turn_mult * w.dt;
			u.facing = G.wrapf(u.facing + G.clampf(steer_diff, -steer_cap, steer_cap), -Math.PI, Math.PI);
			// The flyer always aims at a point 20 units ahead, so steering never ends in arrival.
			_fly(u, u.pos + DetMath.dir(u.facing) * 20.0, _speed(u) * ease_mult, false);
			double alt_ceil = _fl(u, ait.akl.gB(), 12.0) * G.F(scfg.get("ceiling_mult", 1.5));
			// The floor is capped at the ceiling so the clamp below can't get a floor higher than
			// its ceiling.
			double alt_floor = G.minf(G.F(scfg.get("alt_floor", 4.0)), alt_ceil);
			double alt_want = G.clampf(u.altitude + G.I(u.air["steer_loft"]) * _climb_mps * w.dt, alt_floor, alt_ceil);
			_climb(u, alt_want);
			u.activity = (((airborne) ? (2) : (1)));
			if ((airborne)) _steer_breath_phase(u);
			return true;
		}
		// the breath phases of a steered flyer: the approach ends in the breath run (with its
		// trail where the attack has one), which deals damage on its interval and ends in the
		// breath cooldown
		public void _steer_breath_phase(SimUnit u)
		{
			GdDict arrive = G.Dn(u.attack.get(ait.akl.gt(), new GdDict()));
			u.phase_t -= w.dt;
			if ((u.flight_phase == 1)) {
				if ((u.phase_t <= 0.0)) {
					u.flight_phase = 2;
					u.phase_t = G.F(arrive.get(ait.akl.gA(), (object)2.0));
					u.air["cruise_elapsed"] = 0.0;
					if ((arrive.has(ait.akl.gV())))
						w.catapult.spawn_trail(u, (Vec2)(u.air.get(ait.akl.gv(), u.pos)), (Vec2)(u.air.get(ait.akl.gW(), u.pos)), arrive);
				}
			} else {
				u.air["cruise_elapsed"] = G.F(u.air.get("cruise_elapsed", 0.0)) - w.dt;
				if (G.F(u.air["cruise_elapsed"]) <= 0.0) {
					_breath_damage(u);
					// The interval is added to the leftover rather than overwriting it, so any
					// overshoot carries into the next damage tick.
					u.air["cruise_elapsed"] = (G.F(u.air["cruise_elapsed"]) + G.F(arrive.get("cruise_interval", (object)0.5)));
				}
				if ((u.phase_t <= 0.0)) {
					u.flight_phase = 0;
					breath_cd(u, G.F(u.attack.get(ait.akl.gq(), (object)9.0)));
				}
			}
		}
}
