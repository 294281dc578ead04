/*
 * Holds the air system's fixed key tables and phase codes, plus a hashing step over air units.
 * _sprint_hash appends a fixed run of numbers for each qualifying air unit to a shared list, so
 * the result depends on both the unit values and the order of air_units.
 */
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
using static G;

public partial class SimAir {
	public static readonly GdArray ECONOMY_TYPES = new GdArray{ait.akl.Jl(), ait.akl.JM(), ait.akl.Jm(), ait.akl.JN(), ait.akl.Jn(), ait.akl.JO(), ait.akl.Jo(), ait.akl.BU(), ait.akl.JP(), ait.akl.Jp(), ait.akl.JQ(), ait.akl.Jq()};
	public static readonly string[] STEER_KEYS = [ait.akl.hy(), ait.akl.im(), ait.akl.ij(), ait.akl.iQ(), ait.akl.ie()];
	public static readonly string[] ROLL_KEYS = [ait.akl.Jc(), ait.akl.JD(), ait.akl.iZ()];
	// SimAir.Phase
	public static class Phase { public const long CRUISE = 0, WINDUP = 1, BREATH = 2, LANDING = 3, GROUNDED = 4, TAKEOFF = 5, RETREAT = 6, CIRCLE = 7; }
	/// <summary>
	/// Per-shot record with source and target ids, the ticks at which the shot locks, fires and
	/// lands, attack and bonus dictionaries, and a reach distance.
	/// </summary>
	public sealed class ChainWind { public long src, target, shot, lock_tick, fire_tick, impact_tick; public GdDict atk = new(); public GdDict bonus = new(); public double reach; }

	/// <summary>
	/// Skips dead units and units whose air dictionary lacks the first key; the others each add
	/// five numbers: id, that key's value, a flag as 1 or 0, a double defaulting to 0.0 and an
	/// integer defaulting to 0.
	/// </summary>
	public void _sprint_hash(List<double> f) {
		for (int i = 0; i < air_units.Count; i++) { var a = air_units[i]; if (!a.alive || !a.air.has(ait.akl.iI())) continue; f.append(a.id); f.append(F(a.air[ait.akl.iI()])); f.append(B(a.air.get(ait.akl.ii(), false)) ? 1L : 0L); f.append(F(a.air.get(ait.akl.Je(), 0.0))); f.append(I(a.air.get(ait.akl.JH(), 0L))); }
	}
}
}
