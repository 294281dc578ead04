using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

// A shot in flight: travels from origin toward aim over `travel` seconds.
public class SimProjectile : SimEntity {
	public Vec2 origin;
	public Vec2 aim;
	/// <summary>
	/// Fraction of the flight done, clamped to 0–1; a zero travel gives infinity or NaN before the
	/// clamp.
	/// </summary>
	public double progress() {
		return G.clampf(elapsed / travel, 0.0, 1.0);
	}

	public long target_id = 0;
	public double travel = 0.1;
	public double elapsed = 0.0;
	public GdDict attack = new GdDict();
	public GdDict bonus = new GdDict();
	public long source_owner = 0;
	public long source_team = 0;
	public string source_type = "";
	public long source_id = 0;

	public SimProjectile() {
	}
}
