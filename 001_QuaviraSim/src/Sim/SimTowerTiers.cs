/*
 * Runs tier upgrades for buildings whose def lists tiers: start checks and pays for the next tier
 * and sets a countdown, update counts it down and applies the tier when it ends, and cancel
 * refunds the paid cost. A positive tier_total means an upgrade is running. The lookup helpers
 * read per-tier modifiers with neutral defaults, and the tier is also packed into a state value
 * and written into the state hash.
 */
using Quavira.Sim.Godot;
using static ait.akl;
using G = global::Quavira.Sim.Godot.G;


namespace Quavira.Sim.Sim;

// ============================================================
// Tower tier upgrades. A tier-capable building carries b.tier plus a
// running upgrade job; advancing a tier costs resources and takes time.
// Wire encoding: bits 4..6 of the state hold the tier.
// ============================================================

public class SimTowerTiers {
	public static GdArray tiers(GdDict def) { return G.An(def.get(Vm(), new GdArray())); }
	public static bool has_tiers(GdDict def) { return !tiers(def).is_empty(); }
	/// <summary>
	/// Tiers are 1-based, so tier 1 reads ts[0]; tier 0 or a tier past the list gives an empty
	/// dict, and the getters below fall back to their neutral defaults.
	/// </summary>
	public static GdDict tier_def(GdDict def, long tier) { GdArray ts = tiers(def); return tier >= 1 && tier <= ts.size() ? G.D(ts[(int)(tier - 1)]) : new GdDict(); }
	public static long max_tier(GdDict def) { return tiers(def).size(); }
	public static double hp_mult(GdDict def, long tier) { return G.F(tier_def(def, tier).get(Fe(), 1.0)); }
	public static double armor_add(GdDict def, long tier, string dtype, bool choir) {
		GdDict t = tier_def(def, tier);
		if (t.is_empty()) return 0;
		double a = G.F(G.Dn(t.get(Rc(), GdDict.Empty)).get(dtype, 0.0));
		if (choir) a += G.F(t.get(aAl(), 0.0));
		return a;
	}
	public static long shelter_add(GdDict def, long tier) { return G.I(tier_def(def, tier).get(aAM(), 0L)); }
	public static double damage_mult(GdDict def, long tier) { return G.F(tier_def(def, tier).get(Bd(), 1.0)); }
	public static double range_add(GdDict def, long tier) { return G.F(tier_def(def, tier).get(kN(), 0.0)); }
	/// <summary>
	/// The tier is capped at 7 to fit three bits: tier 3 gives 3&lt;&lt;4 = 48, and tier_of(48)
	/// reads 3 back.
	/// </summary>
	public static long wire_bits(SimBuilding b) { return b.tier <= 0 ? 0 : (G.mini(b.tier, 7) << 4); }
	public static long tier_of(GdDict def, long state) { return has_tiers(def) ? ((state >> 4) & 7) : 0; }

	public static bool upgrading(SimBuilding b) { return b.tier_total > 0; }

	public static string start(SimWorld w, SimPlayer p, SimBuilding b) {
		if (b == null || !b.built) return Mp();
		if (!has_tiers(b.def)) return nC();
		if (upgrading(b) || b.research_tech != f() || b.research_age > 0) return nA();     // one operation at a time
		GdDict t = tier_def(b.def, b.tier + 1);
		if (t.is_empty()) return aAm();
		if (G.I(t.get(EV(), 1L)) > p.age) return Nx();
		// Refused while the building was damaged more recently than the rules' delay, default 5 s
		// times tick_rate.
		if (w.tick - b.last_damage_tick < G.I(G.F(G.Dn(w.rules.get(mc(), GdDict.Empty)).get(nc(), 5.0)) * w.tick_rate)) return nD();
		GdDict cost = G.Dn(t.get(bd(), new GdDict()));
		if (!p.can_afford(cost)) return aP();
		// Payment comes before the timer is set, and the cost is kept in tier_cost so cancel
		// refunds exactly that amount.
		p.pay(cost);
		// The 0.1 floor keeps tier_total positive so upgrading() is true.
		b.tier_total = G.maxf(G.F(t.get(ve(), 30.0)), 0.1); b.tier_remaining = b.tier_total; b.tier_cost = cost;
		w.bsys.emit_queue(b); return f();
	}

	public static bool cancel(SimWorld w, SimPlayer p, SimBuilding b) {
		if (!upgrading(b)) return false;
		p.refund(b.tier_cost); _clear(b); w.bsys.emit_queue(b); return true;
	}

	public static void update(SimWorld w, SimBuilding b) {
		b.tier_remaining -= w.dt;
		if (b.tier_remaining > 0) return;
		// Clearing first means the building no longer counts as upgrading when the new tier is
		// applied and the events are sent.
		_clear(b);
		apply_tier(w, b, b.tier + 1);
		GdDict td = tier_def(b.def, b.tier);
		w.emit_slot(b.owner, new GdDict { {cX(), aAN()}, {db(), b.id}, {Bh(), b.type_key}, {jY(), b.tier}, {l(), G.S(td.get(l(), f()))} });
		w.bsys.emit_queue(b);
	}

	public static void apply_tier(SimWorld _w, SimBuilding b, long tier) {
		b.tier = G.clampi(tier, 0, max_tier(b.def));
		double new_max = G.F(b.def[bC()]) * hp_mult(b.def, b.tier);     // proportional re-scale of the base hp
		// Keeps the hp fraction: base 400 with mult 1.5 turns 200/400 hp into 300/600.
		if (b.max_hp > 0 && new_max != b.max_hp) { b.hp *= new_max / b.max_hp; b.max_hp = new_max; }
	}

	// ---- hooks ----

	public static double fire_mult(SimWorld w, SimBuilding b) {
		if (!upgrading(b)) return 1.0;
		// The multiplier from rules, default 0.75, is clamped to 0.05..1.
		return G.clampf(G.F(G.Dn(w.rules.get(mc(), GdDict.Empty)).get(aAn(), 0.75)), 0.05, 1.0);
	}

	public static double progress(SimBuilding b) { return b.tier_total > 0 ? 1.0 - b.tier_remaining / b.tier_total : 0.0; }

	public static void _clear(SimBuilding b) { b.tier_total = 0; b.tier_remaining = 0; b.tier_cost = new GdDict(); }

	// ---- state_hash ----
	public static void hash_into(SimWorld w, System.Collections.Generic.List<double> f) {
		// Only buildings with a tier or a running upgrade add their id, tier and remaining time,
		// in list order.
		for (long i = 0; i < w.buildings.Count; i++) { var b = w.buildings[(int) i]; if (!b.alive || (b.tier <= 0 && b.tier_total <= 0)) continue;
			f.append(b.id); f.append(b.tier); f.append(b.tier_remaining); }
	}
}
