/*
 * Connects each player slot to an optional house-specific mechanic and routes simulation events
 * and value adjustments through it. The constructor builds one entry per player, in player order.
 * It also ORs every mechanic's declared hooks into a mask, so broadcast calls can exit early when
 * no house uses a hook. Per-owner lookups return a mechanic only if it declares the requested
 * hook. Otherwise callers fall back to neutral values: 1.0 multipliers, 0.0 stealth, or the
 * unchanged input. The class also keeps timed reveal pings, which update() expires by tick, and a
 * static auto-build routine that houses can call.
 */
using Quavira.Sim.Godot;
using K = ait.akl; namespace Quavira.Sim.Sim {
/// <summary>Host of the per-slot SimHouseMechanic instances.</summary>
public class SimHouses {
	/// <summary>
	/// When set, this replaces create() for the current thread only, because the field is
	/// thread-static.
	/// </summary>
	[System.ThreadStatic] public static System.Func<string, SimHouseMechanic> factory_override = null;
	public SimWorld w = null;
	/// <summary>
	/// A null entry is still added for houses without a mechanic, so position i always matches
	/// w.players[i]. of() uses the owner value as this index.
	/// </summary>
	public System.Collections.Generic.List<SimHouseMechanic> by_slot = new System.Collections.Generic.List<SimHouseMechanic>();
	/// <summary>
	/// Holds the union of the hooks of every non-null mechanic. It is only ever ORed into and never
	/// cleared.
	/// </summary>
	public long mask = 0;
	// Timed map-wide reveal pings.
	public GdArray reveals = new GdArray();
	public long silenced_id = 0; // unit kept down this tick

	public SimHouses(SimWorld world) {
		w = world;
		for (int i = 0; i < w.players.Count; i++) {
			SimHouseMechanic m = factory_override != null ? factory_override(w.players[i].house) : create(w.players[i].house);
			if (m != null) {
				m.w = w; m.slot = w.players[i].slot;
				mask |= (long)m.hooks;
			}
			by_slot.Add(m);
		}
	}

	public static SimHouseMechanic create(string house) {
		switch (house) {
			case var _ when house == K.Uc(): return new SimHouseVarrow();
			case var _ when house == K.UD(): return new SimHouseCalder();
			case var _ when house == K.Ud(): return new SimHouseMyrrow();
			case var _ when house == K.UE(): return new SimHouseThornwick();
			case var _ when house == K.Ue(): return new SimHouseEbrecht();
			case var _ when house == K.UF(): return new SimHouseSkarre();
			case var _ when house == K.Uf(): return new SimHouseHollin();
			case var _ when house == K.UG(): return new SimHouseAske();
			case var _ when house == K.Ug(): return new SimHouseEllender();
		}
		return null; // unknown house: vanilla mechanics
	}

	public bool any(HouseHook h) { return (mask & (long)h) != 0; }

	/// <summary>slot owner's mechanic iff it declares the hook (negative/out-of-range owner → none).</summary>
	public SimHouseMechanic of(long owner, HouseHook h) {
		if (owner < 0 || owner >= by_slot.Count) return null;
		SimHouseMechanic m = by_slot[(int)owner];
		return m != null && (m.hooks & h) != 0 ? m : null;
	}

	/// <summary>The owner's mechanic regardless of its hooks.</summary>
	public SimHouseMechanic of(long owner) {
		if (owner < 0 || owner >= by_slot.Count) return null;
		return by_slot[(int)owner];
	}

	public void setup() {
		for (int i = 0; i < by_slot.Count; i++) if (by_slot[i] != null) by_slot[i].setup();
	}

	public void update() {
		for (int i = reveals.Count - 1; i >= 0; i--)
			if (G.I(G.D(reveals[i])[K.hY()]) <= w.tick) reveals.RemoveAt(i);
		if (!any(HouseHook.Update)) return;
		for (int o = 0; o < by_slot.Count; o++) {
			SimHouseMechanic m = by_slot[o];
			// Mechanics of defeated players are skipped here, whereas on_killed still notifies
			// them.
			if (m != null && (m.hooks & HouseHook.Update) != 0 && !w.players[o].defeated) m.update();
		}
	}

	public void on_spawn(SimUnit u) {
		if (any(HouseHook.Spawn)) { var m = of(u.owner, HouseHook.Spawn); if (m != null) m.on_spawn(u); }
	}

	/// <summary>Notifies every mechanic that declares the Killed hook.</summary>
	public void on_killed(SimEntity e, long killer_owner) {
		if (!any(HouseHook.Killed)) return;
		// Unlike the per-owner hooks, every mechanic with Killed is notified, whatever the
		// killer's or victim's owner.
		for (int o = 0; o < by_slot.Count; o++) {
			SimHouseMechanic m = by_slot[o];
			if (m != null && (m.hooks & HouseHook.Killed) != 0) m.on_killed(e, killer_owner);
		}
	}

	public void on_building_complete(SimBuilding b) {
		if (any(HouseHook.BuildingDone)) { var m = of(b.owner, HouseHook.BuildingDone); if (m != null) m.on_building_complete(b); }
	}

	public void on_tech(long owner, string key) {
		if (any(HouseHook.Tech)) { var m = of(owner, HouseHook.Tech); if (m != null) m.on_tech(key); }
	}

	/// <summary>Damage adjusted by the attacker's house first, then the victim's house.</summary>
	public double damage(SimEntity target, GdDict atk, long attacker_id, long src_owner, double amount) {
		SimHouseMechanic m = of(src_owner, HouseHook.DamageOut);
		// Order matters because the second adjustment sees the first one's result. For example, an
		// attacker house halving 100 gives 50, and the victim house then scales 50, not 100.
		if (m != null) amount = m.outgoing_damage(target, atk, attacker_id, amount);
		m = of(target.owner, HouseHook.DamageIn);
		if (m != null) amount = m.incoming_damage(target, atk, attacker_id, src_owner, amount);
		return amount;
	}

	public double speed_mult(SimUnit u) {
		var m = of(u.owner, HouseHook.Speed);
		return m != null ? m.speed_mult(u) : 1.0;
	}

	public double stealth_near(SimUnit u) {
		var m = of(u.owner, HouseHook.Stealth);
		return m != null ? m.stealth_near(u) : 0.0;
	}

	/// <summary>Routes a house command to the player's mechanic.</summary>
	public string command(SimPlayer p, GdDict c) {
		var m = of(p.slot, HouseHook.Command);
		return m != null ? m.command(c) : K.Ub();
	}

	/// <summary>Building placement hook; passes err through when the house has none.</summary>
	public string place_check(SimPlayer p, string key, GdDict def, Vec2i cell, Vec2i size, string err) {
		var m = of(p.slot, HouseHook.Place);
		return m != null ? m.place_check(key, def, cell, size, err) : err;
	}

	public double build_rate_mult(SimBuilding b) {
		var m = of(b.owner, HouseHook.BuildRate);
		return m != null ? m.build_rate_mult(b) : 1.0;
	}

	public GdDict tech_cost(SimPlayer p, string key, GdDict cost) {
		var m = of(p.slot, HouseHook.TechCost);
		return m != null ? m.tech_cost(key, cost) : cost;
	}

	public void add_reveal(long team, Vec2 pos, double r, double seconds) {
		// The expiry is stored in ticks. For example, 3 seconds at a tick rate of 20 from tick 100
		// expires at tick 160.
		reveals.append(new GdDict { {K.bp(),team},{K.bx(),pos.x},{K.gn(),pos.y},{K.hx(),r},{K.hY(),w.tick + G.I(seconds*w.tick_rate)} });
	}

	/// <summary>Is u inside any live reveal ping of an enemy team.</summary>
	public bool revealed(SimUnit u) {
		for (int i = 0; i < reveals.Count; i++) {
			var pg = G.D(reveals[i]);
			// Pings that have already expired still count as dead here, even before update()
			// removes them. Pings from non-enemy teams are ignored.
			if (G.I(pg[K.hY()]) <= w.tick || !w.is_enemy(G.I(pg[K.bp()]), u.team)) continue;
			double dx = u.pos.x - G.F(pg[K.bx()]), dy = u.pos.y - G.F(pg[K.gn()]), r = G.F(pg[K.hx()]);
			// Distances are compared squared, and the boundary is inclusive. With r=5, an offset
			// of (3,4) gives 25<=25, so the unit counts as revealed.
			if (dx * dx + dy * dy <= r * r) return true;
		}
		return false;
	}

	/// <summary>
	/// A silenced_id of 0 means that no unit is held down.
	/// </summary>
	public bool stays_down(SimUnit u) { return silenced_id != 0 && u.id == silenced_id; }

	/// <summary>Places the next due auto-build entry around the keep using up to two nearest workers.</summary>
	public static string c_auto_build(SimHouseMechanic m, double grace_s) {
		SimWorld w = m.w; SimPlayer p = m.p;
		var keep = w.entities.get(p.keep_id, null) as SimBuilding;
		if (keep == null || !keep.alive) return K.f();
		var plist = G.An(G.Dn(G.Dn(w.data.houses.get(m.house, GdDict.Empty)).get(K.fj(), GdDict.Empty)).get(K.UH(), GdArray.Empty));
		for (int li = 0; li < plist.Count; li++) {
			GdDict t = G.D(plist[li]);
			string key = G.S(t.get(K.bQ(), K.f()));
			if (!w.data.buildings.has(key) || p.age < G.I(t.get(K.EV(), 1L))) continue;
			// The entry's time plus the grace period is converted to ticks. The entry becomes due
			// once w.tick reaches that value.
			if (w.tick < G.I((G.F(t.get(K.Uh(), 0.0)) + grace_s) * w.tick_rate)) continue;
			// Entries are skipped once the player owns the entry's count of that building, which
			// defaults to 1.
			if (SimCommands.count_own(w, p, key) >= G.I(t.get(K.cj(), 1L))) continue;
			var d = p.building_def(key);
			if (!p.can_afford(G.D(d[K.bd()]))) continue;
			var need = SimCommands.rot_size(d, 0);
			string hint = G.S(t.get(K.dT(), K.f()));
			// For the two listed hint values, the search ring is fixed at 4..70. Otherwise the
			// entry gives the range, defaulting to 10..28.
			bool margin = hint == K.UI() || hint == K.mj();
			double r_lo = margin ? 4 : G.F(t.get(K.Ui(), 10.0));
			double r_hi = margin ? 70 : G.F(t.get(K.UJ(), 28.0));
			for (double r = r_lo; r <= r_hi; r += 2.0) {
				// Larger rings get more samples, with at least 8. For example, r=10 gives 8 and
				// r=28 gives 22.
				long n = G.maxi(8L, G.I(r * 0.8));
				for (long s = 0; s < n; s++) {
					double u = 4.0 * s / n;
					// As u runs from 0 to 4, (ax, ay) walks the perimeter of the square from
					// (-1,-1) to (1,-1) to (1,1) to (-1,1) and back. With n=8 and s=1, u=0.5 gives
					// the offset (0, -r).
					double ax = u < 1 ? -1 + 2*u : u < 2 ? 1 : u < 3 ? 1 - 2*(u-2) : -1;
					double ay = u < 1 ? -1 : u < 2 ? -1 + 2*(u-1) : u < 3 ? 1 : 1 - 2*(u-3);
					var want = keep.pos + new Vec2(ax*r, ay*r);
					// Subtracting half the footprint centres the building on the sampled point. A
					// 3x2 footprint shifts by (1,1).
					var cell = w.nav.to_cell(want) - new Vec2i(need.x/2, need.y/2);
					string err = SimCommands._placement_ok(w, p, cell, need, false, false, false);
					// The mechanic's own place_check is called directly, not through the
					// hook-filtered lookup, and only after the base placement check passes.
					if (err == K.f()) err = m.place_check(key, d, cell, need, err);
					if (err != K.f() || !SimCommands._near_node_ok(w, d, cell, need)) continue;
					var builders = new GdArray(); var taken = new System.Collections.Generic.List<long>();
					// Each of the two passes picks the nearest untaken worker to the target. On
					// equal distances the earlier unit in w.units wins.
					for (int k = 0; k < 2; k++) {
						SimUnit pick = null;
						for (int i = 0; i < w.units.Count; i++) {
							var cand = w.units[i];
							if (!cand.alive || cand.owner != p.slot || !cand.is_worker || taken.Contains(cand.id)) continue;
							if (pick == null || cand.pos.distance_squared_to(want) < pick.pos.distance_squared_to(want)) pick = cand;
						}
						if (pick == null) break;
						taken.Add(pick.id); builders.append(pick.id);
					}
					if (builders.Count == 0) return K.f();
					GdDict c = SimCommands.canonicalize(new GdDict { {K.Ia(),K.Mx()},{K.db(),key},{K.mu(),cell.x},{K.mV(),cell.y},{K.kj(),builders} }, 200L);
					// The first spot that passes every check ends the search, whether or not apply
					// then succeeds. The key is returned only when apply returns K.f().
					return SimCommands.apply(w, p.slot, c) == K.f() ? key : K.f();
				}
			}
		}
		return K.f();
	}

	public bool trap_step(SimUnit u, SimBuilding b, bool enemy) {
		var m = of(b.owner, HouseHook.TrapStep);
		return m != null && m.trap_step(u, b, enemy);
	}
}
}
