namespace Quavira.Sim.Sim;

using ait;
using Quavira.Sim.Godot;

/// Heroes (talking units). Hosts the leave-the-wall step-off + the nobles'
/// own-wall walk-in.
public partial class SimHeroes {
	public void _hs_step_off(SimUnit u, SimBuilding cur, GdDict st, Vec2 exit) {
		cur.garrison.erase(u.id);
		w.wallwalk.unclaim(u);
		u.garrison_id = 0;
		u.wall_exit = false;
		u.wall_path.clear();
		// Reset altitude and both positions to the exit so the hero lands on the ground without
		// interpolating from the wall.
		u.altitude = 0.0;
		u.pos = exit;
		u.prev_pos = exit;
		u.clear_path();
		u.order = 0;
		u.goal = exit;
		u.leash_origin = exit;
		st.erase(ait.akl.TA());
		st.erase(ait.akl.Ta());
		w.emit_slot(u.owner, new GdDict { [ait.akl.cX()] = ait.akl.TU(), [ait.akl.F()] = u.id, [ait.akl.db()] = cur.id, [ait.akl.Tu()] = false });
	}

	/// Hero walk-in onto each step of their current wall (the same ~1 m chain
	/// as the creep walk, with no creep-mover clearance — the garrison test
	/// above stops it before the garrisoned stair). wall_walkable_for: own
	/// wall, ally in town/city, tower door station; plain castles/keeps stay
	/// through-only.
	public bool _hs_walk_in(SimUnit u, Vec2 dir) {
		// Heroes already garrisoned or standing on a wall cannot walk in again.
		if (u.garrison_id != 0 || u.altitude > 0.0 || !w.wallwalk.can_walk(u)) return false;
		// Probe one step ahead, just past the hero's edge: with radius 0.5 the probe lands 1.1 m
		// along dir.
		Vec2 fp = u.pos + dir * (u.radius + 0.6);
		Vec2i c = w.nav.to_cell(fp);
		if (!w.nav.in_bounds(c) || !w.nav.blocked_cell(w.nav_team(u), c)) return false;
		SimBuilding nxt = w.entities.get(w.nav.occupant(c), null) as SimBuilding;
		// The neighbour must be a building the hero may walk, and either a wall stair or a tower
		// with access, reachable from the current position.
		if (nxt == null || !hs_walkable(u, nxt) || !(nxt.wall_stair || (nxt.is_eid && SimWallWalk.tower_access(nxt))) || !w.wallwalk.can_enter_from(nxt, u.pos)) return false;
		hs_climb(u, nxt);
		return true;
	}

	/// Per-step state for _hs_move (the Sim mirror of the HERO_ST leaf frames)
	/// — mutated in place by the leaf.
	public struct HsStep { public double sta; public double mh; public double mk; public double mult; public bool guard; public Vec2 dir; }
}
