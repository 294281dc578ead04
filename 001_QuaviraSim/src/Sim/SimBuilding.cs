/*
 * Holds the mutable state of a placed building, including construction, research, production,
 * garrison, fire and tier fields. The methods derive garrison capacity and per-slot positions from
 * the nested definition dictionary, rotate definition offsets by quarter turns, and measure
 * distance to the building's rectangle.
 */
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
using static G;

public class SimBuilding : SimEntity {
	public Vec2i cell;
	public Vec2i size;
	public long rot = 0;
	public long face = -1;
	public bool face_auto = false;
	public bool built = false;
	public double progress = 0.0;
	public GdArray queue = new GdArray();
	public long research_age = 0;
	public double research_remaining = 0.0;
	public double research_total = 0.0;
	public GdDict research_cost = new GdDict();
	public double cooldown = 0.0;
	public long target_id = 0;
	public long prio_id = 0;
	public GdDict attack = new GdDict();
	public GdDict bonus = new GdDict();
	public Rect2 rect;
	public List<long> gatherers = new List<long>();
	public bool is_wall = false;
	public bool is_gate = false;
	public bool is_eid = false;
	public bool eid_gate = false;
	public bool wall_stair = false;
	public bool gate_broken = false;
	public bool blocking = true;
	public bool is_stakes = false;
	public bool is_bridge = false;
	public long earth_kind = 0;
	public bool hidden = false;
	public long seen_bits = 0;
	public double sap = 0.0;
	public long sap_team = -1;
	/// <summary>
	/// Starts far in the past so tick comparisons treat it as long ago.
	/// </summary>
	public long sap_tick = -100000;
	public long sap_mark = 0;
	public long pitch_ready = 0;
	public long sector_slot = -1;
	public Vec2 rally = new Vec2(-1, -1);
	public string rally_res = ait.akl.f();
	public long last_damage_tick = -100000;
	public List<Vec2> fog_probe = new List<Vec2>();
	public string research_tech = ait.akl.f();
	public GdArray research_queue = new GdArray();
	public List<long> garrison = new List<long>();
	public List<long> wall_slots = new List<long>();
	public List<long> sheltered = new List<long>();
	public List<long> shelter_claims = new List<long>();
	public List<long> staff = new List<long>();
	public double prod_progress = 0.0;
	public bool prod_active = false;
	public string prod_status = ait.akl.f();
	public long prod_present = 0;
	public long builders_seen = 0;
	public long builders = 0;
	public long unattended_ticks = 0;
	public bool site_open = false;
	public bool self_build = false;
	public double build_time_mult = 1.0;
	public long iced_until = 0;
	public bool lit = false;
	public bool mounted = false;
	public long doused_until = 0;
	public long aa_shots = 0;
	public bool chain_mode = false;
	public double fort_chain_cd = 0.0;
	public double fort_bolt_cd = 0.0;
	public double roof_cd = 0.0;
	public long burn_until = 0;
	public double burn_dps = 0.0;
	public long burn_owner = -1;
	public long tier = 0;
	public double tier_total = 0.0;
	public double tier_remaining = 0.0;
	public GdDict tier_cost = new GdDict();

	/// <summary>
	/// Stays 0 until built; otherwise it is the base count from the nested definition plus the
	/// lookout places SimWallWalk reports for this definition at column cell.x.
	/// </summary>
	public long garrison_capacity() {
		if (!built) return 0;
		var def = Dn(this.def.get(ait.akl.km(), new GdDict()));
		return I(def.get(ait.akl.tG(), 0)) + SimWallWalk.lookout_places_g(def, cell.x);
	}

	/// <summary>
	/// Explicit per-slot offsets in the definition win and are rotated by rot. Without them, a
	/// single slot returns pos, and larger counts spread over a two-column grid inside the middle
	/// half of rect. For q = 3 and i = 2: rows = 2, tx = 0.25, ty = 0.75, giving 0.375 of the width
	/// and 0.625 of the height.
	/// </summary>
	public Vec2 garrison_slot_pos(long i) {
		var def = Dn(this.def.get(ait.akl.km(), GdDict.Empty));
		var offs = A(def.get(ait.akl.LY(), GdArray.Empty));
		if (i >= 0 && i < offs.Count) return pos + turn_offset(A(offs[(int)i]), rot);
		long q = maxi(I(def.get(ait.akl.tG(), 1)), 1);
		if (q == 1) return pos;
		long cols = 2;
		long rows = ceili(F(q) / cols);
		// i / cols is integer division before conversion, so it yields the row index.
		double tx = (F(i % cols) + 0.5) / cols, ty = (F(i / cols) + 0.5) / rows;
		return rect.position + new Vec2(lerpf(0.25, 0.75, tx) * rect.size.x, lerpf(0.25, 0.75, ty) * rect.size.y);
	}

	public static Vec2 turn_offset(GdArray o, long rot) {
		double x = F(o[0]), y = F(o[1]);
		// Masking with 3 keeps quarter turns modulo 4; (2,1) at rot 1 becomes (-1,2).
		switch (rot & 3) {
			case 1: return new Vec2(-y, x);
			case 2: return new Vec2(-x, -y);
			case 3: return new Vec2(y, -x);
			default: return new Vec2(x, y);
		}
	}

	/// <summary>
	/// Clamping p into rect gives the nearest rect point, so points inside return 0.
	/// </summary>
	public override double edge_distance(Vec2 p) {
		double cx = clampf(p.x, rect.position.x, rect.end.x);
		double cy = clampf(p.y, rect.position.y, rect.end.y);
		return p.distance_to(new Vec2(cx, cy));
	}

	/// <summary>
	/// The same clamp as edge_distance, returning the point instead of the distance.
	/// </summary>
	public Vec2 closest_point(Vec2 p) {
		return new Vec2(clampf(p.x, rect.position.x, rect.end.x), clampf(p.y, rect.position.y, rect.end.y));
	}
}
}
