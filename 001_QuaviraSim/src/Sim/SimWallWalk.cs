/*
 * Lets ground units climb onto, walk along and leave chains of touching walkable buildings.
 * Buildings whose definition has a walk section, that are alive and built, share a team and have
 * the same eid_side value form a graph. bfs over neighbors gives hop counts, parent links and
 * visit order, which path_between, settle, order_onto and _exit_path use to pick slots and routes.
 * A unit's claimed slot is stored both on the unit (wall_slot, wall_slot_i) and in the building's
 * wall_slots array, and claim/unclaim keep the two in step. update_unit moves a garrisoned unit
 * each tick along wall_path, changing altitude, switching garrison membership and calling descend
 * when it leaves.
 */
using Quavira.Sim.Godot;
using System.Collections.Generic;
using static Quavira.Sim.Sim.SimKeys;

namespace Quavira.Sim.Sim {

public class SimWallWalk {
	private const long OWNER_NEUTRAL = 252;
	private const long OWNER_NATURE = 254;
	private const long ORDER_WALL_GARRISON = 6;
	private const long ACT_WALK = 1;
	/// <summary>
	/// Cell limits passed to the nav searches in descend.
	/// </summary>
	private const long GATE_STEP_CELLS = 4;
	private const long GATE_SNAP = 8;
	/// <summary>
	/// GARRISON_MARGIN grows a building rect; GARRISON_EPSILON, GARRISON_READY and SETTLE_EPSILON
	/// are compared with squared distances, ALT_EPSILON with an altitude difference and
	/// STEP_EPSILON with a plain length.
	/// </summary>
	private const double GARRISON_MARGIN = 0.05;
	private const double GARRISON_EPSILON = 0.01;
	private const double GARRISON_READY = 0.6;
	private const double SETTLE_EPSILON = 0.0025;
	private const double ALT_EPSILON = 0.3;
	private const double STEP_EPSILON = 0.0001;

	/// <summary>
	/// The eight cells around a single cell, scanned by frame to find wall neighbours.
	/// </summary>
	public static readonly List<Vec2i> RING_1 = new List<Vec2i>{
		new Vec2i(-1, -1), new Vec2i(0, -1), new Vec2i(1, -1), new Vec2i(-1, 0),
		new Vec2i(1, 0), new Vec2i(-1, 1), new Vec2i(0, 1), new Vec2i(1, 1),
	};

	public SimWorld w = null;
	/// <summary>
	/// Defaults that the constructor replaces when the rules supply values.
	/// </summary>
	public GdArray walk_classes = new GdArray{ CLASS_LIGHT };
	public double climb_speed = 5.0;
	public double walk_mult = 1.0;
	public double fall_frac = 0.3;
	public long back_hops = 2;
	public List<SimBuilding> _nb = new List<SimBuilding>();
	/// <summary>
	/// Per-cell front directions cached by _front_of. _fronts_tick limits the check to once per
	/// tick, and _fronts_sig holds the building count and last building id seen at the last
	/// rebuild.
	/// </summary>
	public GdDict _fronts = new GdDict{};
	public Vec2i _fronts_sig = new Vec2i(-1, -1);
	public long _fronts_tick = -1;

	public SimWallWalk(SimWorld world) {
		w = world;
		// A missing walk section or missing key leaves the field default in place.
		GdDict sp_defaults = G.Dn(w.rules.get(KEY_WALK, new GdDict{}));
		walk_classes = G.A(sp_defaults.get(K_WALL_WALK_CLASSES, walk_classes));
		climb_speed = G.F(sp_defaults.get(K_WALL_CLIMB_SPEED, climb_speed));
		walk_mult = G.F(sp_defaults.get(K_WALL_WALK_HP_MULT, walk_mult));
		fall_frac = G.F(sp_defaults.get(FALL_FRAC, fall_frac));
		back_hops = G.I(sp_defaults.get(K_WALL_BACK_HOPS, back_hops));
	}

	/// <summary>
	/// Null, dead, unfinished or non-walk buildings are never part of the graph.
	/// </summary>
	public static bool is_node(SimBuilding b) {
		return ((((b != null) && b.alive) && b.built) && b.def.has(KEY_WALK));
	}

	/// <summary>
	/// Target altitude for units standing on b; 4.0 when the walk section lacks a height.
	/// </summary>
	public static double height(SimBuilding b) {
		return G.F(G.Dn(b.def.get(KEY_WALK, new GdDict{})).get(K_HEIGHT, 4.0));
	}

	/// <summary>
	/// Scans the one-cell ring around the footprint, skipping cells inside it. A 2x1 building
	/// checks the 4x3 block minus its 2 own cells, so 10 cells. seen stops a large neighbour that
	/// touches several ring cells from being added twice. Only walk nodes of the same team and the
	/// same eid_side are kept.
	/// </summary>
	public List<SimBuilding> neighbors(SimBuilding b) {
		List<SimBuilding> out_ = new List<SimBuilding>();
		GdDict seen = new GdDict{};
		for (long dx = -1; dx < (b.size.x + 1); dx = dx + 1) {
			for (long dy = -1; dy < (b.size.y + 1); dy = dy + 1) {
				if ((((dx >= 0) && (dx < b.size.x)) && ((dy >= 0) && (dy < b.size.y)))) {
					continue;
				} else {
				}
				// Out-of-bounds cells count as occupant 0, so they are skipped like empty ones.
				long o = w.nav.in_bounds(b.cell + new Vec2i(dx, dy)) ? w.nav.occupant(b.cell + new Vec2i(dx, dy)) : 0;
				if (!((o > 0) && (o != b.id)) || seen.has(o)) {
					continue;
				} else {
					seen[o] = true;
					SimEntity e = (SimEntity)(w.entities.get(o, null));
					SimBuilding nb = (object)e as SimBuilding;
					if ((nb != null) && is_node(nb)) {
						if ((w.owner_team(nb.owner) == w.owner_team(b.owner)) && (eid_side(nb) == eid_side(b))) {
							out_.append(nb);
						} else {
						}
					} else {
					}
				}
			}
		}

		// Ascending id order makes bfs visit neighbours in the same order on every run.
		out_.sort_custom((SimBuilding x, SimBuilding y) => x.id < y.id);
		return out_;
	}

	/// <summary>
	/// Eid buildings and lifts only link with each other, which keeps those chains apart from
	/// ordinary walls in neighbors.
	/// </summary>
	public static bool eid_side(SimBuilding b) {
		return (b.is_eid || SimEidGates.is_lift(b));
	}

	public static bool is_access(SimBuilding b) {
		if (b.wall_stair) {
			return true;
		} else {
		}
		return tower_access(b);
	}

	/// <summary>
	/// Three rules, checked in order. If the walk section has an HP-fraction entry, only hp
	/// decides: max_hp 200 with MIN 0.5 needs hp of at least 100. Otherwise the explicit
	/// tower-access flag grants access. Otherwise access repeats along x by every and phase, with
	/// phase defaulting to every / 2 and every &lt;= 0 turning it off.
	/// </summary>
	public static bool tower_access(SimBuilding b) {
		GdDict ws = G.Dn(b.def.get(KEY_WALK, new GdDict{}));
		if (ws.has(K_HP_FRAC)) {
			return (b.hp >= (b.max_hp * G.F(G.D(ws[K_HP_FRAC]).get(MIN, 0.5))));
		} else {
		}
		if (G.B(ws.get(K_TOWER_ACCESS, false))) {
			return true;
		} else {
		}
		long every = G.I(ws.get(K_TOWER_ACCESS_EVERY, 0L));
		return ((every > 0) && (G.posmod(b.cell.x, every) == G.I(ws.get(K_TOWER_ACCESS_PHASE, every / 2))));
	}

	/// <summary>
	/// Number of lookout places a definition grants at column cell_x. It is 0 unless a lookout
	/// section exists and the column matches the tower-access period and phase. If the lookout has
	/// its own positive every, the column must match that period and phase too. The lookout phase
	/// falls back to the tower-access phase, then to every / 2.
	/// </summary>
	public static long lookout_places_g(GdDict g, long cell_x) {
		if (!(g.has(K_LOOKOUT))) {
			return 0;
		} else {
		}
		long every = G.I(g.get(K_TOWER_ACCESS_EVERY, 0L));
		if ((every <= 0) || (G.posmod(cell_x, every) != G.I(g.get(K_TOWER_ACCESS_PHASE, every / 2)))) {
			return 0;
		} else {
		}
		GdDict lk = G.D(g[K_LOOKOUT]);
		long lk_every = G.I(lk.get(K_EVERY, every));
		if ((lk_every > 0) && (G.posmod(cell_x, lk_every) != G.I(lk.get(K_PHASE, g.get(K_TOWER_ACCESS_PHASE, every / 2))))) {
			return 0;
		} else {
		}
		return G.I(lk.get(K_PLACES, 0L));
	}

	/// <summary>
	/// bfs order starts with b itself, so b being an access point is enough.
	/// </summary>
	public bool has_access(SimBuilding b) {
		List<SimBuilding> order = (List<SimBuilding>)(bfs(b, 0)[_ORDER]);
		{
			int count = order.Count;
			int i = 0;
			while ((i < count)) {
				SimBuilding n = order[i];
				if (is_access(n)) {
					return true;
				} else {
				}
				i = i + 1;
			}
		}

		return false;
	}

	/// <summary>
	/// Walks every node reachable from b and its surrounding ring. If a live, unfinished, same-team
	/// building with the tower-access flag touches any of them, the construction reason is
	/// returned; otherwise the destroyed reason.
	/// </summary>
	public string no_access_reason(SimBuilding b) {
		List<SimBuilding> order = (List<SimBuilding>)(bfs(b, 0)[_ORDER]);
		{
			int i = 0;
			while ((i < order.Count)) {
				SimBuilding n = order[i];
				for (long dx = -1; dx < (n.size.x + 1); dx = dx + 1) {
					for (long dy = -1; dy < (n.size.y + 1); dy = dy + 1) {
						Vec2i c = (n.cell + new Vec2i(dx, dy));
						if (!(w.nav.in_bounds(c))) {
							continue;
						} else {
						}
						SimEntity e = (SimEntity)(w.entities.get(w.nav.occupant(c), null));
						SimBuilding cs = (object)e as SimBuilding;
						if ((((cs != null) && cs.alive) && (!cs.built)) && G.B(G.Dn(cs.def.get(KEY_WALK, new GdDict{})).get(K_TOWER_ACCESS, false))) {
							if (w.owner_team(cs.owner) == w.owner_team(b.owner)) {
								return STR_NO_ACCESS_CONSTRUCTION;
							} else {
							}
						} else {
						}
					}

				}

				i = i + 1;
			}
		}

		return STR_NO_ACCESS_DESTROYED;
	}

	/// <summary>
	/// Breadth-first search from src. The result maps each reached id to [hop count, parent id] and
	/// holds the visit order under _ORDER. src gets [0, 0], so parent 0 ends a chain. neighbors
	/// only yields ids above zero, so stop 0 explores the whole component.
	/// </summary>
	public GdDict bfs(SimBuilding src, long stop = 0) {
		GdDict dist = new GdDict{{ src.id, new GdArray{ 0L, 0L } }};
		List<SimBuilding> order = new List<SimBuilding>{ src };
		long qi = 0;
		while ((qi < order.size())) {
			SimBuilding cur = order[(int)qi];
			qi = qi + 1;
			// Halting here leaves cur's neighbours unexpanded. path_between only needs cur's own
			// entry, not the nodes beyond it.
			if (cur.id == stop) {
				break;
			} else {
			}
			// Hop count for the next layer: a node at hop 2 gives its new neighbours hop 3.
			long d = (G.I(G.A(dist[cur.id])[0]) + 1);
			List<SimBuilding> nbs = neighbors(cur);
			{
				int count = nbs.Count;
				int j = 0;
				while ((j < count)) {
					SimBuilding nb = nbs[j];
					// The first discovery wins, so each node keeps its shortest hop count and the
					// parent that reached it first.
					if (!(dist.has(nb.id))) {
						dist[nb.id] = new GdArray{ d, cur.id };
						order.append(nb);
					} else {
					}

					j = j + 1;
				}
			}

		}

		dist[_ORDER] = order;
		return dist;
	}

	/// <summary>
	/// Searches from to and halts on reaching from, so following parent links from from leads
	/// toward to. The result lists the ids after from, up to and including to: for chain A-B-C,
	/// path_between(A, C) is [B, C]. Equal buildings or an unreachable target give an empty list.
	/// </summary>
	public List<long> path_between(SimBuilding from, SimBuilding to) {
		List<long> path = new List<long>{};
		if (from == to) {
			return path;
		} else {
		}
		GdDict dist = bfs(to, from.id);
		if (!(dist.has(from.id))) {
			return path;
		} else {
		}
		// The walk ends when it reaches to, whose parent entry is 0.
		long cur = G.I(G.A(dist[from.id])[1]);
		while ((cur != 0)) {
			path.append(cur);
			cur = G.I(G.A(dist[cur])[1]);
		}

		return path;
	}

	/// <summary>
	/// Same team always may; an OWNER_NEUTRAL unit may also use any building whose owner is a
	/// player index.
	/// </summary>
	public bool may_use(SimUnit u, SimBuilding b) {
		if (w.owner_team(b.owner) == w.owner_team(u.owner)) {
			return true;
		} else {
		}
		return (((u.owner == OWNER_NEUTRAL) && (b.owner >= 0)) && (b.owner < w.players.size()));
	}

	/// <summary>
	/// Workers, air units, carts, deep units, OWNER_NATURE units and units with a deploy definition
	/// never walk. Any other unit walks if it carries one of walk_classes.
	/// </summary>
	public bool can_walk(SimUnit u) {
		if ((!u.is_worker) && (!u.is_air) && (!u.is_cart) && (!u.deep) && (u.owner != OWNER_NATURE) && u.deploy_def.is_empty()) {
			{
				int count = walk_classes.Count;
				int i = 0;
				while ((i < count)) {
					object c = walk_classes[i];
					if (u.classes.has(c)) {
						return true;
					} else {
					}
					i = i + 1;
				}
			}

		} else {
		}
		return false;
	}

	/// <summary>
	/// An empty STARTING_CLASSES list in the walk section lets every unit stand; otherwise the unit
	/// needs one listed class.
	/// </summary>
	public bool can_stand(SimUnit u, SimBuilding b) {
		GdArray sc = G.A(G.Dn(b.def.get(KEY_WALK, new GdDict{})).get(STARTING_CLASSES, new GdArray{}));
		if (sc.is_empty()) {
			return true;
		} else {
		}
		{
			int count = sc.Count;
			int i = 0;
			while ((i < count)) {
				object c = sc[i];
				if (u.classes.has(c)) {
					return true;
				} else {
				}
				i = i + 1;
			}
		}

		return false;
	}

	/// <summary>
	/// Returns a free slot index or -1. Indices from the lookout-place count up to cap are tried
	/// first, and only when eid_cut is 0. Indices below that count are tried next, and these stay
	/// open under a cut of 2. Example: cap 6, 2 lookout places, indices 2-5 full, so an empty index
	/// 0 or 1 is returned.
	/// </summary>
	public long free_slot(SimBuilding b) {
		long cap = b.garrison_capacity();
		// Capacity can change, so the array is resized before the loops and claim index into it.
		if ((long)(b.wall_slots.size()) != cap) {
			b.wall_slots.resize(cap);
		} else {
		}
		// Lifts never offer slots.
		if (SimEidGates.is_lift(b)) {
			return -1;
		}
		long cut = eid_cut(b);
		// A cut with its 1 bit set closes every slot on the building.
		if ((cut & 1) != 0) {
			return -1;
		}
		long lookout = G.I(G.Dn(b.def.get(KEY_WALK, new GdDict{})).get(K_LOOKOUT_PLACES, 0L));
		long stop = cap;
		{
			long i = lookout;
			while ((i < stop)) {
				if ((cut == 0) && (b.wall_slots[(int)i] == 0)) {
					return i;
				} else {
				}
				i = i + 1;
			}
		}

		stop = G.mini(lookout, cap);
		{
			long i = 0L;
			while ((i < stop)) {
				if ((b.wall_slots[(int)i] == 0)) {
					return i;
				} else {
				}
				i = i + 1;
			}
		}

		return -1;
	}

	/// <summary>
	/// Mask for a BUILDING_EID building built from its left and right sides; other types give 0. A
	/// gap in the cell right beside b ORs in 3. If instead the cell two away is a gap and the cell
	/// beside holds a BUILDING_EID building, 2 is ORed in. Example: an eid building at cell.x-1 and
	/// a gap at cell.x-2 gives 2.
	/// </summary>
	public long eid_cut(SimBuilding b) {
		if ((b.type_key != BUILDING_EID)) {
			return 0;
		} else {
		}
		long cut = 0;
		{
			int k = 0;
			long[] dirs = new long[]{ -1, 1 };
			while ((k < 2)) {
				long dx = dirs[k];
				Vec2i c = (b.cell + new Vec2i(dx, 0));
				if (_eid_gap(c)) {
					cut = cut | 3;
					k = k + 1;
					continue;
				} else {
				}
				if (_eid_gap(c + new Vec2i(dx, 0))) {
					SimBuilding esc = w.entities.get(w.nav.occupant(c), null) as SimBuilding;
					if ((esc != null) && (esc.type_key == BUILDING_EID)) {
						cut = cut | 2;
					} else {
					}
				} else {
				}
				k = k + 1;
			}
		}

		return cut;
	}

	/// <summary>
	/// Out-of-bounds cells are never gaps. An in-bounds cell is a gap when it is empty, holds a
	/// non-building, holds a dead building, or holds a building without is_eid.
	/// </summary>
	public bool _eid_gap(Vec2i c) {
		if (!(w.nav.in_bounds(c))) {
			return false;
		} else {
		}
		SimBuilding esc = w.entities.get(w.nav.occupant(c), null) as SimBuilding;
		return (((esc == null) || (!(esc.alive))) || (!(esc.is_eid)));
	}

	/// <summary>
	/// Takes a building that is gone and rechecks the BUILDING_EID buildings anchored two or one
	/// cells left of it or just past its right edge. For each one that is now cut, it frees the
	/// slots the cut closes. Units already on the wall resettle, and they descend if that leaves
	/// them on the same building with no slot. Units only on their way there under
	/// ORDER_WALL_GARRISON lose that order.
	/// </summary>
	public void on_eid_breach(SimBuilding gone) {
		foreach (long x in new long[]{ -2, -1, gone.size.x, gone.size.x + 1 }) {
			Vec2i c = (gone.cell + new Vec2i(x, 0));
			if (!(w.nav.in_bounds(c))) {
				continue;
			} else {
			}
			SimBuilding esc = w.entities.get(w.nav.occupant(c), null) as SimBuilding;
			// Requiring the anchor cell to equal c handles each building only from its origin
			// cell.
			if (((esc == null) || (!(esc.alive)) || (esc.type_key != BUILDING_EID)) || (esc.cell != c)) {
				continue;
			} else {
			}
			long cut = eid_cut(esc);
			if ((cut == 0)) {
				continue;
			} else {
			}
			long lookout = G.I(G.Dn(esc.def.get(KEY_WALK, new GdDict{})).get(K_LOOKOUT_PLACES, 0L));
			List<SimUnit> pushed = new List<SimUnit>{};
			long cap = (long)(esc.wall_slots.size());
			{
				long i = 0L;
				while ((i < cap)) {
					long id = esc.wall_slots[(int)i];
					// Under a cut of 2, places below the lookout count keep their holders; a cut
					// with the 1 bit set clears every slot.
					if ((id == 0) || (((cut & 1) == 0) && (i < lookout))) {
						i = i + 1;
						continue;
					} else {
					}
					esc.wall_slots[(int)i] = 0L;
					SimUnit u = (SimUnit)(w.entities.get(id, null));
					// The unit's side is only reset if it still points at this building; a stale
					// array entry is just zeroed.
					if (((u != null) && u.alive) && u.wall_slot == esc.id) {
						u.wall_slot = 0L;
						u.wall_slot_i = -1L;
						// Units standing in some garrison are collected to resettle; units still
						// walking toward the building drop their garrison order.
						if ((u.garrison_id != 0)) {
							pushed.append(u);
						} else if ((u.order == ORDER_WALL_GARRISON)) {
							u.order = 0L;
							u.garrison_target = 0L;
						} else {
						}
					} else {
					}
					i = i + 1;
				}
			}

			// On a full cut, idle garrison members with no slot, no path and no exit in progress
			// are also moved on.
			if ((cut & 1) != 0) {
				{
					int i = 0;
					while ((i < esc.garrison.Count)) {
						SimUnit u = (SimUnit)(w.entities.get(esc.garrison[i], null));
						if (((u != null) && u.alive) && (u.wall_slot == 0) && u.wall_path.is_empty() && (!(u.wall_exit)) && (!(pushed.Contains(u)))) {
							pushed.append(u);
						} else {
						}
						i = i + 1;
					}
				}

			} else {
			}
			// settle searches from the unit's current building. If no slot turns up and the unit
			// is still on esc, descend puts it on the ground.
			foreach (SimUnit u in pushed) {
				settle(u);
				if ((u.wall_slot == 0) && (u.garrison_id == esc.id)) {
					descend(u, esc);
				} else {
				}
			}
		}

	}

	/// <summary>
	/// Unclaiming first ensures a unit never holds two slots; i must already be a valid index, such
	/// as one from free_slot.
	/// </summary>
	public void claim(SimUnit u, SimBuilding b, long i) {
		unclaim(u);
		b.wall_slots[(int)i] = u.id;
		u.wall_slot = b.id;
		u.wall_slot_i = i;
	}

	/// <summary>
	/// The building entry is cleared only if it still names this unit, so a slot already given to
	/// another unit is left alone. The unit's own fields are reset either way.
	/// </summary>
	public void unclaim(SimUnit u) {
		if ((u.wall_slot != 0)) {
			SimBuilding b = (SimBuilding)(w.entities.get(u.wall_slot, null));
			if (((b != null) && (u.wall_slot_i >= 0)) && (u.wall_slot_i < b.wall_slots.size()) && (b.wall_slots[(int)u.wall_slot_i] == u.id)) {
				b.wall_slots[(int)u.wall_slot_i] = 0L;
			} else {
			}
		} else {
		}
		u.wall_slot = 0L;
		u.wall_slot_i = -1L;
	}

	/// <summary>
	/// Units without a slot on b stand at b's centre.
	/// </summary>
	public Vec2 slot_pos(SimUnit u, SimBuilding b) {
		return ((u.wall_slot == b.id) && (u.wall_slot_i >= 0)) ? slot_point(b, u.wall_slot_i) : b.pos;
	}

	/// <summary>
	/// With two or more row offsets, the lookout places split into two rows of the count halved by
	/// integer division, so 4 places give 2 per row.
	/// </summary>
	public static long row_places(SimBuilding b) {
		GdDict ws = G.Dn(b.def.get(KEY_WALK, new GdDict{}));
		long ln = G.I(ws.get(K_LOOKOUT_PLACES, 0L));
		return (G.A(ws.get(K_ROW_OFFSETS, new GdArray{})).size() >= 2) ? G.maxi(ln / 2, 1) : ln;
	}

	/// <summary>
	/// With 4 lookout places and 2 per row, indices 0-1 are row 0 and 2-3 are row 1. Indices from
	/// the lookout count upward, and all indices on buildings with fewer than two row offsets, are
	/// row 0.
	/// </summary>
	public static long slot_row(SimBuilding b, long i) {
		GdDict ws = G.Dn(b.def.get(KEY_WALK, new GdDict{}));
		if ((((long)(G.A(ws.get(K_ROW_OFFSETS, new GdArray{})).size()) >= 2) && (i < G.I(ws.get(K_LOOKOUT_PLACES, 0L))))) {
			return G.mini((long)((double)(i) / (double)(row_places(b))), 1);
		} else {
			return 0;
		}
	}

	/// <summary>
	/// Returns two unit vectors: u runs along the wall and v points along d, either away from the
	/// owner's home or along a cached front. Eid buildings use fixed axes, with v toward +y only on
	/// the map's south row. For other buildings, each orthogonal wall neighbour adds its direction
	/// in doubled-angle form (x²-y², 2xy)/len², and so does each diagonal one not already joined by
	/// an orthogonal neighbour. Opposite neighbours therefore add up instead of cancelling, and
	/// halving the summed angle gives the wall axis. Neighbours at (1,0) and (-1,0) each add (1,0),
	/// so u = (1,0).
	/// </summary>
	public List<Vec2> frame(SimBuilding b) {
		if ((b.is_eid)) {
			double face = ((((w.map.south_row >= 0) && (b.cell.y == w.map.south_row))) ? 1.0 : -1.0);
			return new List<Vec2>{ new Vec2(1.0, 0.0), new Vec2(0.0, face) };
		} else {
		}
		Vec2 home = (w.map.world_size() * 0.5);
		if ((((b.owner >= 0) && (b.owner < w.players.size())))) {
			SimEntity keep = (SimEntity)(w.entities.get(w.players[(int)((long)(b.owner))].keep_id, null));
			if (((keep != null) && keep.alive)) {
				home = keep.pos;
			} else {
			}
		} else {
		}
		Vec2 d = (b.pos - home);
		// A building exactly at home falls back to (0,-1).
		d = (d.length_squared() > 0.0001) ? d.normalized() : new Vec2(0.0, -1.0);
		Vec2 sum = new Vec2(0.0, 0.0);
		foreach (Vec2i r in RING_1) {
			if (!(_wall_cell(b, (b.cell + r)))) {
				continue;
			} else {
			}
			if ((r.x != 0) && (r.y != 0) && (_wall_cell(b, (b.cell + new Vec2i(r.x, 0))) || _wall_cell(b, (b.cell + new Vec2i(0, r.y))))) {
				continue;
			} else {
			}
			double d2 = G.F((r.x * r.x) + (r.y * r.y));
			sum = (sum + (new Vec2(G.F((r.x * r.x) - (r.y * r.y)), G.F(2 * r.x * r.y)) / d2));
		}

		// A cached front for this cell replaces the away-from-home direction.
		Vec2 pref = _front_of(b);
		if ((pref != Vec2.ZERO)) {
			d = pref;
		} else {
		}
		Vec2 u = Vec2.ZERO;
		// Balancing neighbours cancel: an L corner with (1,0) adding (1,0) and (0,1) adding (-1,0)
		// sums to zero, so u falls back to perpendicular to d.
		if (sum.length_squared() > 0.0001) {
			double half = (DetMath.atan2(sum.y, sum.x) * 0.5);
			u = new Vec2(DetMath.cos(half), DetMath.sin(half));
		} else {
			u = d.orthogonal();
		}
		Vec2 v = u.orthogonal();
		// Flipping v keeps it on the same side as d.
		if (v.dot(d) < 0.0) {
			v = -v;
		} else {
		}
		List<Vec2> ret = new List<Vec2>{ u, v };
		return ret;
	}

	/// <summary>
	/// The signature check runs at most once per tick. A rebuild happens when the building count or
	/// the last building's id changes. Changes that keep both, such as a new face, only show after
	/// invalidate_fronts.
	/// </summary>
	public Vec2 _front_of(SimBuilding b) {
		if ((w.tick != _fronts_tick)) {
			_fronts_tick = w.tick;
			Vec2i sig = new Vec2i((long)(w.buildings.size()), w.buildings.is_empty() ? 0L : w.buildings.back().id);
			if ((sig != _fronts_sig)) {
				_fronts_sig = sig;
				_rebuild_fronts();
			} else {
			}
		} else {
		}
		// Cells without a computed front give Vec2.ZERO, which frame treats as no preference.
		return (Vec2)(_fronts.get(b.cell, Vec2.ZERO));
	}

	/// <summary>
	/// Gathers wall cells for all owners at once, then merges each owner's WallFront.fronts_pref
	/// result. Owners are processed in sorted order, so the outcome does not depend on dictionary
	/// key order.
	/// </summary>
	public void _rebuild_fronts() {
		_fronts.clear();
		GdDict cells = new GdDict{};
		GdDict solid = new GdDict{};
		GdDict pref = new GdDict{};
		collect_walls(w, -1, cells, solid, pref);
		GdArray owners = cells.keys();
		owners.sort();
		{
			int count = owners.Count;
			int i = 0;
			while ((i < count)) {
				long o = G.I(owners[i]);
				_fronts.merge(WallFront.fronts_pref(G.D(cells[o]), G.D(solid[o]), home_of(w, o) / w.cs, G.D(pref[o])), false);
				i = i + 1;
			}
		}

	}

	/// <summary>
	/// Resetting both the signature and the tick makes the next _front_of call rebuild.
	/// </summary>
	public void invalidate_fronts() {
		_fronts_sig = new Vec2i(-1, -1);
		_fronts_tick = -1;
	}

	public static bool is_run(SimBuilding b) {
		return b.is_wall && (b.size == Vec2i.ONE) && (!(b.is_eid));
	}

	/// <summary>
	/// Fills three dictionaries keyed by owner. solid marks every footprint cell of live,
	/// unmounted, non-eid, player-owned walls, gates, and buildings listing WALL among
	/// STARTING_CLASSES. cells marks only single-cell walls. pref holds a front direction for
	/// single-cell walls with a face. An owner below 0 collects every owner.
	/// </summary>
	public static void collect_walls(SimWorld w, long owner, GdDict cells, GdDict solid, GdDict pref) {
		{
			int count = w.buildings.Count;
			int idx = 0;
			while ((idx < count)) {
				SimBuilding b = w.buildings[idx];
				if (!(((((b.alive && ((!(b.mounted)))) && ((!(b.is_eid)))) && (b.owner >= 0)) && (((owner < 0) || ((b.owner == owner))))))) {
					idx = idx + 1;
					continue;
				} else {
				}
				bool run = b.is_wall && (b.size == Vec2i.ONE);
				if ((!run) && (!b.is_gate) && (!G.An(b.def.get(STARTING_CLASSES, new GdArray{})).has(WALL))) {
					idx = idx + 1;
					continue;
				} else {
				}
				if ((!(solid.has(b.owner)))) {
					solid[b.owner] = new GdDict{};
					cells[b.owner] = new GdDict{};
					pref[b.owner] = new GdDict{};
				} else {
				}
				long sz = (long)(b.size.x);
				{
					long dx = 0L;
					while ((dx < sz)) {
						{
							long dy = 0L;
							while ((dy < b.size.y)) {
								G.D(solid[b.owner])[b.cell + new Vec2i(dx, dy)] = true;
								dy = dy + 1;
							}
						}

						dx = dx + 1;
					}
				}

				if (run) {
					G.D(cells[b.owner])[b.cell] = true;
					if ((b.face >= 0)) {
						G.D(pref[b.owner])[b.cell] = WallFront.dir((long)(b.face));
					} else {
					}
				} else {
				}
				idx = idx + 1;
			}
		}

	}

	/// <summary>
	/// The map centre, unless o is a player index with a live keep.
	/// </summary>
	public static Vec2 home_of(SimWorld w, long o) {
		Vec2 home = (w.map.world_size() * 0.5);
		if ((((o >= 0) && (o < w.players.size())))) {
			SimEntity keep = (SimEntity)(w.entities.get(w.players[(int)((long)(o))].keep_id, null));
			if (((keep != null) && keep.alive)) {
				home = keep.pos;
			} else {
			}
		} else {
		}
		return home;
	}

	/// <summary>
	/// True when c holds another live built walk node that is a wall and is either single-cell or
	/// an eid building that is not an eid gate. b's own cells and out-of-bounds cells give false.
	/// </summary>
	public bool _wall_cell(SimBuilding b, Vec2i c) {
		if (!(w.nav.in_bounds(c))) {
			return false;
		} else {
		}
		long o = w.nav.occupant(c);
		if ((o == b.id)) {
			return false;
		} else {
		}
		SimBuilding nb = w.entities.get(o, null) as SimBuilding;
		return (nb != null) && nb.is_wall && ((nb.size == Vec2i.ONE) || (nb.is_eid && (!nb.eid_gate))) && is_node(nb);
	}

	/// <summary>
	/// Buildings with fewer than two row offsets use their own garrison_slot_pos. Otherwise indices
	/// from the lookout-place count upward, when a lookout section exists, spread along u around
	/// the lookout group's centre. Lower indices fill rows from slot_row, centred along u and
	/// pushed along v by that row's offset.
	/// </summary>
	public Vec2 slot_point(SimBuilding b, long i) {
		GdDict ws = G.Dn(b.def.get(KEY_WALK, new GdDict{}));
		GdArray row_offs = G.A(ws.get(K_ROW_OFFSETS, new GdArray{}));
		if ((row_offs.size() < 2)) {
			return b.garrison_slot_pos(i);
		} else {
		}
		long lookout = G.I(ws.get(K_LOOKOUT_PLACES, 0L));
		if ((((i >= lookout) && (ws.has(K_LOOKOUT))))) {
			GdDict il = G.D(ws[K_LOOKOUT]);
			List<Vec2> frm = frame(b);
			// With 3 places and spacing 1, the three indices sit at -1, 0 and 1 across; inward is
			// the inset minus sag times that distance, so the outer places move by sag.
			double across = ((G.F(i - lookout) - (G.F(G.I(il.get(K_PLACES, 1L)) - 1) * 0.5)) * G.F(il.get(K_SPACING, 1.0)));
			double inward = (G.F(il.get(K_INSET, 0.0)) - G.absf(across) * G.F(il.get(K_SAG, 0.0)));
			return b.pos + (frm[0] * across) + (frm[1] * inward);
		} else {
		}
		long rp = row_places(b);
		long row = slot_row(b, i);
		long col = (i - (row * rp));
		List<Vec2> fr = frame(b);
		double spacing = G.F(ws.get(K_SLOT_SPACING, 1.0));
		// With 3 places per row and spacing 1, columns 0, 1 and 2 sit at -1, 0 and 1 along u.
		double along = ((G.F(col) - (G.F(rp - 1) * 0.5)) * spacing);
		double inward_row = G.F(row_offs[(int)row]);
		// With one place per row, rows 0 and 1 sit side by side at -0.45 and 0.45 along u. Their
		// inward offset is the tower place when tower access holds, or the first row offset on a
		// mounted building.
		if ((rp == 1) && ws.has(K_TOWER_PLACE) && tower_access(b)) {
			along = ((G.F(row) - 0.5) * 0.9);
			inward_row = G.F(ws[K_TOWER_PLACE]);
		} else if ((rp == 1) && _mounted(b)) {
			along = ((G.F(row) - 0.5) * 0.9);
			inward_row = G.F(row_offs[0]);
		} else {
		}
		return b.pos + (fr[0] * along) + (fr[1] * inward_row);
	}

	/// <summary>
	/// True when any footprint cell is a key of w.mounts.
	/// </summary>
	public bool _mounted(SimBuilding b) {
		if (w.mounts.is_empty()) {
			return false;
		} else {
		}
		for (long dx = 0; dx < b.size.x; dx = dx + 1) {
			for (long dy = 0; dy < b.size.y; dy = dy + 1) {
				if (w.mounts.has(b.cell + new Vec2i(dx, dy))) {
					return true;
				} else {
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Gives each unit able to walk a free slot on the graph reachable from target and returns how
	/// many got one. All old claims are dropped first, then units go nearest-first with id breaking
	/// ties, so closer units take better slots. Units already garrisoned inside the graph walk
	/// there directly. Others need an access building: they leave any other garrison and are sent
	/// toward the best stair.
	/// </summary>
	public long order_onto(List<SimUnit> units, SimBuilding target) {
		if (is_node(target) == false) {
			return 0;
		} else {
		}
		GdDict tree = bfs(target, 0);
		List<SimBuilding> order = (List<SimBuilding>)(tree[_ORDER]);
		List<SimBuilding> stairs = new List<SimBuilding>{};
		{
			int i = 0;
			while ((i < order.Count)) {
				SimBuilding b = order[i];
				if (is_access(b)) {
					stairs.append(b);
				} else {
				}
				i = i + 1;
			}
		}

		// A usable lift target is the only entrance used.
		if (SimEidGates.is_lift(target) && is_access(target)) {
			stairs = new List<SimBuilding>{ target };
		} else {
		}
		List<SimUnit> queue = units.duplicate();
		queue.sort_custom((SimUnit a, SimUnit b) => {
			double da = a.pos.distance_squared_to(target.pos);
			double db = b.pos.distance_squared_to(target.pos);
			return (da != db) ? (da < db) : (a.id < b.id);
		});
		foreach (SimUnit u in queue) {
			unclaim(u);
		}

		long n = 0L;
		// free0 skips the front of bfs order whose nodes had no free slot when checked; those
		// nodes are not checked again.
		int free0 = 0;
		int qi = 0;
		while ((qi < queue.Count)) {
			SimUnit u = queue[qi];
			if (can_walk(u) == false) {
				qi++;
				continue;
			} else {
			}
			bool inside = u.garrison_id != 0 && tree.has(u.garrison_id);
			if (!inside && stairs.is_empty()) {
				qi++;
				continue;
			} else {
			}
			if (inside == false) {
				if ((u.garrison_id != 0)) {
					begin_exit(u);
				} else {
				}
				if (u.garrison_id == 0) {
					w.ai.reset_order(u);
				} else {
				}
			} else {
			}
			while (((free0 < order.Count) && (free_slot(order[free0]) < 0))) {
				free0 = free0 + 1;
			}

			SimBuilding dest = null;
			long slot = -1L;
			long bestKey = 2147483647;
			int hi = order.Count;
			for (int oi0 = free0; oi0 < hi; oi0 = oi0 + 1) {
				SimBuilding o = order[oi0];
				long d = G.I(G.A(tree[o.id])[0]);
				if (((d * 2) >= bestKey)) {
					break;
				} else {
				}
				if (can_stand(u, o) == false) {
					continue;
				} else {
				}
				long s = free_slot(o);
				if ((s < 0)) {
					continue;
				} else {
				}
				long row = SimWallWalk.slot_row(o, s);
				// Fewer hops and the front row win: key = 2*(d + back_hops*row) + row. With
				// back_hops 2, a back-row slot one hop away scores 7 and loses to a front slot
				// three hops away, which scores 6. bfs order never lowers d and every key is at
				// least 2d, so the loop stops once 2d reaches the best key.
				long key = ((d + (back_hops * row)) * 2) + row;
				if ((key < bestKey)) {
					bestKey = key;
					dest = o;
					slot = s;
				}
			}

			// Units already on the wall resettle; outside units are left unclaimed.
			if ((dest == null)) {
				if (inside) settle(u);
			} else {
				claim(u, dest, slot);
				n = n + 1;
				if (inside) {
					_walk_to_slot(u);
				} else {
					_go_to_stair(u, stairs, tree);
				}
			}

			qi++;
		}

		return n;
	}

	/// <summary>
	/// Picks the stair with the smallest straight distance from the unit plus hops times w.cs.
	/// Example: a stair 10 away at 2 hops with cs 16 scores 42. With no stair, the claim is
	/// released.
	/// </summary>
	public void _go_to_stair(SimUnit u, List<SimBuilding> stairs, GdDict tree) {
		SimBuilding best = null;
		double bestD = double.PositiveInfinity;
		{
			int count = stairs.Count;
			int i = 0;
			while ((i < count)) {
				SimBuilding st = stairs[i];
				double d = (u.pos.distance_to(st.pos) + (G.F(G.A(tree[st.id])[0]) * w.cs));
				if ((d < bestD)) {
					best = st;
					bestD = d;
				} else {
				}
				i = i + 1;
			}
		}

		if ((best == null)) {
			unclaim(u);
		} else {
			u.order = ORDER_WALL_GARRISON;
			u.garrison_target = best.id;
		}
	}

	/// <summary>
	/// Clears ground orders and targeting, then routes from the current building to the claimed
	/// one. The route is empty if either building is missing.
	/// </summary>
	public void _walk_to_slot(SimUnit u) {
		SimBuilding cur = (SimBuilding)(w.entities.get(u.garrison_id, null));
		SimBuilding dest = (SimBuilding)(w.entities.get(u.wall_slot, null));
		u.wall_exit = false;
		u.order = 0L;
		u.garrison_target = 0L;
		u.target_id = 0L;
		u.auto_target = false;
		u.wall_path = ((cur != null) && (dest != null)) ? path_between(cur, dest) : new List<long>{};
	}

	/// <summary>
	/// Chooses the centre of the nearest ring cell around b that the unit's nav team can enter. On
	/// a wall row, cells beyond the wall are excluded, and the fallback is the inner foot instead
	/// of b's closest point.
	/// </summary>
	public Vec2 approach_point(SimUnit u, SimBuilding b) {
		long team = (long)(w.nav_team(u));
		Vec2 p = b.closest_point(u.pos);
		double best = double.PositiveInfinity;
		bool gate = w.map.is_wall_row(b.cell.y);
		if (gate) {
			p = inner_foot(b);
		} else {
		}
		{
			long i = -1L;
			long lx = b.size.x + 1;
			while ((i < lx)) {
				{
					long j = -1L;
					long ly = b.size.y + 1;
					while ((j < ly)) {
						if ((((i >= 0) && (i < b.size.x)) && ((j >= 0) && (j < b.size.y)))) {
							j++;
							continue;
						} else {
						}
						Vec2i c = (b.cell + new Vec2i(i, j));
						if (((!(w.nav.in_bounds(c))) || w.nav.blocked_cell(team, c)) || ((gate) && (w.map.beyond_wall(c)))) {
							j++;
							continue;
						} else {
						}
						Vec2 q = w.nav.cell_center(c);
						double dd = u.pos.distance_squared_to(q);
						if ((dd < best)) {
							best = dd;
							p = q;
						} else {
						}
						j++;
					}
				}

				i++;
			}
		}

		return p;
	}

	/// <summary>
	/// Centre of the cell just past b at its middle column (size.x &gt;&gt; 1, so 3 gives 1). It
	/// lies below b in larger y, unless b sits on the map's south row, in which case it lies just
	/// above.
	/// </summary>
	public Vec2 inner_foot(SimBuilding b) {
		long side = (((((w.map.south_row < 0) || (b.cell.y != w.map.south_row))) ? 1 : -1));
		long fy = (side > 0) ? b.cell.y + b.size.y : b.cell.y - 1;
		return w.nav.cell_center(new Vec2i(b.cell.x + (b.size.x >> 1), fy));
	}

	/// <summary>
	/// Off wall rows any point works; on a wall row, p must not be beyond the wall.
	/// </summary>
	public bool can_enter_from(SimBuilding b, Vec2 p) {
		return (!(w.map.is_wall_row(b.cell.y))) || (!(w.map.beyond_wall(w.nav.to_cell(p))));
	}

	/// <summary>
	/// Drops farm work, orders and targets, snaps the unit to the stair and adds it to the stair's
	/// garrison. Altitude starts at 0 and update_unit raises it. A claimed slot on a live node
	/// becomes the route target; otherwise settle picks one.
	/// </summary>
	public void climb(SimUnit u, SimBuilding stair) {
		w.release_farm(u);
		u.order = 0L;
		u.garrison_target = 0L;
		u.garrison_id = stair.id;
		u.target_id = 0L;
		u.auto_target = false;
		u.altitude = 0.0;
		u.clear_path();
		u.pos = stair.pos;
		u.prev_pos = u.pos;
		stair.garrison.append(u.id);
		SimBuilding goal = (SimBuilding)(w.entities.get(u.wall_slot, null));
		if (((goal == null) || !((SimWallWalk.is_node(goal))))) {
			settle(u);
		} else {
			u.wall_path = path_between(stair, goal);
		}
	}

	/// <summary>
	/// Puts the unit straight onto b at full height, without walking. It leaves any old garrison,
	/// resets orders, joins b and claims a free slot if one exists; with none, it stands at b's
	/// centre.
	/// </summary>
	public void place(SimUnit u, SimBuilding b) {
		SimBuilding old = (SimBuilding)(w.entities.get(u.garrison_id, null));
		if ((old != null)) {
			old.garrison.erase(u.id);
		} else {
		}
		u.garrison_id = 0L;
		u.wall_exit = false;
		w.ai.reset_order(u);
		u.order = 0L;
		u.garrison_id = b.id;
		b.garrison.append(u.id);
		long i = (long)(free_slot(b));
		if ((i >= 0)) {
			claim(u, b, i);
		} else {
		}
		u.pos = slot_pos(u, b);
		u.prev_pos = u.pos;
		u.altitude = SimWallWalk.height(b);
		u.wall_path.clear();
	}

	/// <summary>
	/// Claims the first free slot the unit may stand on in bfs order from its current building,
	/// which is the nearest by hops, and routes there. With no slot anywhere, the unit keeps no
	/// claim and an empty path. A unit in no garrison is left as it is, apart from wall_exit.
	/// </summary>
	public void settle(SimUnit u) {
		u.wall_exit = false;
		SimBuilding cur = (SimBuilding)(w.entities.get(u.garrison_id, null));
		if ((cur == null)) {
			return;
		} else {
		}
		unclaim(u);
		GdDict tree = bfs(cur, 0);
		List<SimBuilding> order = (List<SimBuilding>)(tree[_ORDER]);
		{
			int count = order.Count;
			int i = 0;
			while ((i < count)) {
				SimBuilding b = order[i];
				if (can_stand(u, b) == false) {
					i++;
					continue;
				} else {
				}
				long s = free_slot(b);
				if ((s < 0)) {
					i++;
					continue;
				} else {
				}
				claim(u, b, s);
				u.wall_path = path_between(cur, b);
				return;
			}
		}

		u.wall_path.clear();
	}

	public void begin_exit(SimUnit u) {
		unclaim(u);
		u.wall_exit = true;
		u.wall_path.clear();
		SimBuilding cur = (SimBuilding)(w.entities.get(u.garrison_id, null));
		// A building that is an access point, but neither a stair nor a lift while eid_gates is
		// set, is left at once. Stairs and lifts are left through update_unit instead.
		if ((cur != null) && is_access(cur) && cur.wall_stair == false && (w.eid_gates == null || SimEidGates.is_lift(cur) == false)) {
			descend(u, cur);
		} else {
		}
	}

	/// <summary>
	/// Removes the unit from b and lands it on the ground near b. It steps toward its order goal,
	/// or the ORDER_WALL_GARRISON target, else its player's keep, else home_pos for OWNER_NEUTRAL,
	/// else b itself. A blocked result falls back to the nearest open cell.
	/// </summary>
	public void descend(SimUnit u, SimBuilding b) {
		b.garrison.erase(u.id);
		unclaim(u);
		u.garrison_id = 0L;
		u.wall_exit = false;
		u.wall_path.clear();
		u.altitude = 0.0;
		long team = (long)(w.nav_team(u));
		Vec2i target = w.nav.to_cell(b.pos);
		if ((u.order != 0)) {
			target = w.nav.to_cell(u.goal);
			if ((u.order == ORDER_WALL_GARRISON)) {
				SimEntity tt = (SimEntity)(w.entities.get(u.garrison_target, null));
				if ((tt != null)) {
					target = w.nav.to_cell(tt.pos);
				} else {
				}
			} else {
			}
		} else if ((u.owner < w.players.size())) {
			SimEntity keep = (SimEntity)(w.entities.get(w.players[(int)((long)(u.owner))].keep_id, null));
			if ((keep != null)) {
				target = w.nav.to_cell(keep.pos);
			} else {
			}
		} else if ((u.owner == OWNER_NEUTRAL)) {
			target = w.nav.to_cell(u.home_pos);
		} else {
		}
		Vec2i dest = w.nav.nearest_open_toward(team, w.nav.to_cell(b.pos), target, GATE_STEP_CELLS);
		if (w.nav.blocked_cell(team, dest)) {
			dest = w.nav.nearest_open(team, w.nav.to_cell(b.pos), GATE_SNAP);
		} else {
		}
		// On a wall row, a landing spot beyond or on the wall is replaced by a search outward from
		// the inner foot, falling back to the foot cell itself.
		if (w.map.is_wall_row(b.cell.y) && (w.map.beyond_wall(dest) || w.map.is_wall_row(dest.y))) {
			Vec2i foot = w.nav.to_cell(inner_foot(b));
			// The aim point is four times the foot's offset from b beyond the foot: b at row 10
			// with the foot at row 11 aims at row 15.
			dest = w.nav.nearest_open_toward(team, foot, foot + ((foot - w.nav.to_cell(b.pos)) * 4), GATE_STEP_CELLS);
			if (w.nav.blocked_cell(team, dest) || w.map.beyond_wall(dest)) {
				dest = foot;
			} else {
			}
		} else {
		}
		u.pos = w.nav.cell_center(dest);
		u.prev_pos = u.pos;
		u.clear_path();
		if ((u.order == 0)) {
			u.goal = u.pos;
			u.leash_origin = u.pos;
		} else {
		}
	}

	/// <summary>
	/// Empties a lost building. Every live garrisoned unit descends, keeping its order unless fall
	/// is set. Then every slot holder is released: those garrisoned elsewhere resettle, and walkers
	/// lose ORDER_WALL_GARRISON. With fall, descended units take max_hp × fall_frac damage, so 100
	/// × 0.3 = 30, and die at hp 0 or below.
	/// </summary>
	public void on_building_lost(SimBuilding b, bool fall, long killer) {
		if (b.garrison.is_empty() && (!(b.wall_slots.any((long v) => v != 0)))) {
			return;
		} else {
		}
		List<SimUnit> fallen = new List<SimUnit>{};
		// A copy is iterated because descend erases from b.garrison.
		foreach (long id in b.garrison.duplicate()) {
			SimUnit u = (SimUnit)(w.entities.get(id, null));
			if ((u == null) || !u.alive) {
				continue;
			} else {
			}
			long o = u.order;
			// With order cleared, descend aims for the keep or home_pos and sets the goal to the
			// landing spot; the order is restored afterwards only when there is no fall.
			u.order = 0L;
			descend(u, b);
			u.target_id = 0L;
			u.auto_target = false;
			if ((o != 0) && (!fall)) {
				u.order = o;
			} else {
			}
			if (fall) {
				fallen.append(u);
			} else {
			}
		}

		b.garrison.clear();
		long cap = (long)(b.wall_slots.size());
		{
			long i = 0L;
			while ((i < cap)) {
				long id = b.wall_slots[(int)i];
				b.wall_slots[(int)i] = 0L;
				SimUnit u = (SimUnit)(w.entities.get(id, null));
				if (((u != null) && u.alive) && u.wall_slot == b.id) {
					u.wall_slot = 0L;
					u.wall_slot_i = -1L;
					if ((u.garrison_id != 0)) {
						settle(u);
					} else if ((u.order == ORDER_WALL_GARRISON)) {
						u.order = 0L;
						u.garrison_target = 0L;
					} else {
					}
				} else {
				}
				i = i + 1;
			}
		}

		foreach (SimUnit u in fallen) {
			double dmg = (u.max_hp * fall_frac);
			u.hp = (u.hp - dmg);
			if ((u.owner < w.players.size())) {
				GdDict S = w.players[(int)((long)(u.owner))].stats;
				// Damage is tallied under a separate stat when killer is OWNER_NATURE.
				string k = (killer == OWNER_NATURE) ? STAT_WALL_TUMBLED : STAT_TUMBLED;
				S[k] = G.vadd(S[k], dmg);
			} else {
			}
			if ((u.hp <= 0)) {
				w.kill(u, killer, true);
			} else {
			}
		}

		if ((!(fallen.is_empty()))) {
			w.emit_public(new GdDict{{ ECFG_KIND, WALL_TUMBLE }, { ECFG_BUILDING, b.id }, { ECFG_OWNER, b.owner }, { ECFG_COUNT, (long)(fallen.size()) }, { ECFG_X, b.pos.x }, { ECFG_Y, b.pos.y }});
		} else {
		}
	}

	/// <summary>
	/// Advances one garrisoned unit by one tick. Returns true while busy, false once it is at its
	/// slot and height. A missing or dead building resets the unit to the ground. Altitude moves
	/// toward the building's height by climb_speed × dt, or toward 0 when riding a stair down, and
	/// lifts are handled by eid_gates.lift_ride. Exiting units descend at access points or follow
	/// an exit path; the rest walk wall_path hop by hop, then to their slot.
	/// </summary>
	public bool update_unit(SimUnit u) {
		SimBuilding cur = (SimBuilding)(w.entities.get(u.garrison_id, null));
		if (((cur == null) || (!(cur.alive)))) {
			u.garrison_id = 0L;
			u.altitude = 0.0;
			return true;
		} else {
		}
		double goal_alt = SimWallWalk.height(cur);
		bool lift = (w.eid_gates != null) && SimEidGates.is_lift(cur);
		if (lift) {
			if (w.eid_gates.lift_ride(cur, u)) {
				return true;
			} else {
			}
		} else {
			// While riding a stair down, the unit only loses altitude. At 0 it falls through to
			// the exit branch, which descends because the stair is an access point.
			bool ride = u.wall_exit && cur.wall_stair && u.wall_path.is_empty() && may_use(u, cur);
			u.altitude = G.move_toward(u.altitude, (ride ? 0.0 : goal_alt), (climb_speed * w.dt));
			if (ride && (u.altitude > 0.0)) {
				u.activity = ACT_WALK;
				return true;
			} else {
			}
		}
		if (u.wall_exit) {
			bool lift_ok = lift && may_use(u, cur) && w.eid_gates.working(cur);
			if (lift_ok && u.wall_path.is_empty()) {
				return true;
			} else {
			}
			// Without a working lift it may use, an access building, or a building the unit may
			// not use, ends the walk here.
			if ((!lift_ok) && (is_access(cur) || (!may_use(u, cur)))) {
				descend(u, cur);
				return true;
			} else {
			}
			if (u.wall_path.is_empty()) {
				u.wall_path = _exit_path(u, cur);
				if (u.wall_path.is_empty()) {
					descend(u, cur);
					return true;
				} else {
				}
			} else {
			}
		} else {
		}
		if (u.wall_path.is_empty()) {
			Vec2 goal = slot_pos(u, cur);
			// SETTLE_EPSILON is squared, so the unit stops within 0.05 of its slot.
			if (u.pos.distance_squared_to(goal) > SETTLE_EPSILON) {
				_step(u, goal, (u.base_speed * walk_mult) * w.dt);
				u.activity = ACT_WALK;
				return true;
			} else {
			}
			return (G.absf(u.altitude - goal_alt) > ALT_EPSILON);
		} else {
		}
		// While still climbing, the unit drifts to its building's centre at half speed instead of
		// moving on.
		if ((G.absf(u.altitude - goal_alt) > ALT_EPSILON)) {
			_step(u, cur.pos, (u.base_speed * 0.5) * w.dt);
			u.activity = ACT_WALK;
			return true;
		} else {
		}
		SimBuilding nb = (SimBuilding)(w.entities.get(u.wall_path[0], null));
		// If the next hop has gone or changed hands, a new route is planned.
		if (!SimWallWalk.is_node(nb) || !may_use(u, nb)) {
			_replan(u, cur);
			return true;
		} else {
		}
		bool last = u.wall_path.size() == 1;
		Vec2 seg_goal = last ? slot_pos(u, nb) : nb.pos;
		_step(u, seg_goal, (u.base_speed * walk_mult) * w.dt);
		u.activity = ACT_WALK;
		// Membership switches once the unit enters nb's rect grown by 0.05, before it reaches the
		// centre.
		if ((((nb.id != u.garrison_id) && nb.rect.grow(GARRISON_MARGIN).has_point(u.pos)))) {
			cur.garrison.erase(u.id);
			nb.garrison.append(u.id);
			u.garrison_id = nb.id;
		} else {
		}
		// A hop completes within 0.1 of its goal, or for an intermediate hop within about 0.77
		// once membership has switched, so units cut corners.
		if ((u.pos.distance_squared_to(seg_goal) < GARRISON_EPSILON) || ((!last) && (u.garrison_id == nb.id) && (u.pos.distance_squared_to(seg_goal) < GARRISON_READY))) {
			if (u.garrison_id != nb.id) {
				cur.garrison.erase(u.id);
				nb.garrison.append(u.id);
				u.garrison_id = nb.id;
			} else {
			}
			u.wall_path.RemoveAt(0);
		} else {
		}
		return true;
	}

	/// <summary>
	/// Moves at most step toward to and lands exactly on it when in reach. Near-zero distances
	/// return before dividing by dist.
	/// </summary>
	public void _step(SimUnit u, Vec2 to, double step) {
		Vec2 dir = to - u.pos;
		double dist = dir.length();
		if (dist < STEP_EPSILON) {
			return;
		} else {
		}
		u.facing = DetMath.angle(dir);
		u.pos = ((dist <= step) ? to : (u.pos + (dir / (double)(dist) * step)));
	}

	/// <summary>
	/// Picks the access building, other than cur, with the smallest hops × w.cs plus distance to
	/// the unit's goal, and returns the route to it. The goal is the order goal, the
	/// ORDER_WALL_GARRISON target, or the unit's own position. Empty when there is none.
	/// </summary>
	public List<long> _exit_path(SimUnit u, SimBuilding cur) {
		GdDict tree = bfs(cur, 0);
		Vec2 goal = ((u.order != 0) ? u.goal : u.pos);
		if ((u.order == ORDER_WALL_GARRISON)) {
			SimEntity t = (SimEntity)(w.entities.get(u.garrison_target, null));
			if ((t != null)) {
				goal = t.pos;
			} else {
			}
		} else {
		}
		SimBuilding best = null;
		double bestD = double.PositiveInfinity;
		List<SimBuilding> order = (List<SimBuilding>)(tree[_ORDER]);
		{
			int count = order.Count;
			int i = 0;
			while ((i < count)) {
				SimBuilding b = order[i];
				if ((b == cur) || (SimWallWalk.is_access(b) == false)) {
					i = i + 1;
					continue;
				} else {
				}
				double d = (G.F(G.A(tree[b.id])[0]) * w.cs) + b.pos.distance_to(goal);
				if ((d < bestD)) {
					best = b;
					bestD = d;
				} else {
				}
				i = i + 1;
			}
		}

		return (best != null) ? path_between(cur, best) : new List<long>{};
	}

	/// <summary>
	/// Exiting units get a fresh exit path. Others retry the route to their claimed building; if
	/// none exists and they are not already on it, settle picks a new slot.
	/// </summary>
	public void _replan(SimUnit u, SimBuilding cur) {
		if (u.wall_exit) {
			u.wall_path = _exit_path(u, cur);
		} else {
			SimBuilding dest = (SimBuilding)(w.entities.get(u.wall_slot, null));
			u.wall_path = SimWallWalk.is_node(dest) ? path_between(cur, dest) : new List<long>{};
			if (u.wall_path.is_empty() && ((dest == null) || (dest != cur))) {
				settle(u);
			} else {
			}
		}
	}
}

}
