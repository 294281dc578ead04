/*
 * Handles a staked building's area effect on units that stand on one of its cells, and marks its
 * footprint as staked in the nav grid once built. on_unit finds the building from the nav
 * occupancy of the unit's cell, and _class_mult folds per-class tables into one multiplier.
 */
using Quavira.Sim.Godot;
using static ait.akl;
using G = global::Quavira.Sim.Godot.G;


namespace Quavira.Sim.Sim;

public class SimStakes {
	// ============================================================
	// Per-tick aura
	// ============================================================

	public static void on_unit(SimWorld w, SimUnit u, long ci) {
		var b = w.entities.get((long) w.nav.occ[(int) ci], null) as SimBuilding;
		if (b == null || !b.alive || !b.built) return;
		var eff = Quavira.Sim.Godot.G.Dn(b.def.get(aAk(), new GdDict()));
		// Units that are not enemies only get the speed multiplier (default 0.8) and take no
		// damage.
		if (!w.is_enemy(b.team, u.team)) { u.speed_buff *= Quavira.Sim.Godot.G.F(eff.get(Qy(), 0.8)); return; }
		// A unit whose def sets this flag destroys the building outright, credited to the unit's
		// owner.
		if (Quavira.Sim.Godot.G.B(u.def.get(aAL(), false))) { w.kill(b, u.owner, true); return; }
		u.speed_buff *= Quavira.Sim.Godot.G.F(eff.get(QZ(), 0.4));
		if (w.tick < u.stake_next) return;
		// Next hit is the interval times tick_rate, at least one tick: 1.0 s at 20 ticks/s waits
		// 20 ticks.
		u.stake_next = w.tick + Quavira.Sim.Godot.G.maxi(1L, Quavira.Sim.Godot.G.I(Quavira.Sim.Godot.G.F(eff.get(JT(), 1.0)) * w.tick_rate));
		double cm = _class_mult(Quavira.Sim.Godot.G.Dn(eff.get(qA(), new GdDict())), u.classes);
		double dmg = Quavira.Sim.Godot.G.F(eff.get(qa(), 6.0)) * _class_mult(Quavira.Sim.Godot.G.Dn(eff.get(qB(), new GdDict())), u.classes);
		w.deal_damage(u, new GdDict { {Bh(), LC()}, {be(), Quavira.Sim.Godot.G.F(eff.get(be(), 10.0)) * cm} }, new GdDict(), b.owner);
		// Each hit also costs the building hp.
		b.hp -= dmg; b.last_damage_tick = w.tick;
		if (b.hp <= 0) w.kill(b, u.owner, true);
	}

	public static double _class_mult(GdDict table, GdArray classes) {
		double m = 1.0;
		// Classes missing from the table count as 1, so no classes gives 1.0; {a:0.5, b:2} with
		// classes [a, b] gives 1.0.
		for (long ci = 0; ci < classes.Count; ci++) { object c = classes[(int) ci]; if (table.has(c)) m *= Quavira.Sim.Godot.G.F(table[c]); }
		return m;
	}

	// ---- completion -> nav cost + footprint ----

	public static void on_complete(SimWorld w, SimBuilding b) {
		var eff = Quavira.Sim.Godot.G.Dn(b.def.get(aAk(), new GdDict()));
		// The stake cost is world-wide, so the last building completed sets it; a missing key
		// keeps the current value.
		w.nav.stake_cost = Quavira.Sim.Godot.G.F(eff.get(QY(), w.nav.stake_cost));
		long szx = b.size.x; for (long dx = 0; dx < szx; dx++) {
			long szy = b.size.y; for (long dy = 0; dy < szy; dy++) w.nav.set_stakes(b.cell + new Vec2i(dx, dy), w.nav_team(b));
		}
	}
}
