/*
 * Models earthwork buildings: traps, ditches and ramparts. on_place stores a building's kind and
 * hidden flag. on_complete stamps kind, team and an hp cap onto every nav cell of the footprint.
 * Units then act through that grid: on_unit scales speed or sets off a trap, ditch_blocks and
 * near_ditch test for ditch cells, and on_rampart and cover give cover to units on their own
 * team's rampart. A hidden trap stays unseen by a team until reveal sets that team's bit in
 * seen_bits. A fill order walks a unit to an earthwork and wears its hp down until it is
 * destroyed.
 */
using static ait.akl;
using System.Collections.Generic;
using System.Linq;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim
{
	/// <summary>Entrenching tools: ditches, ramparts and traps.</summary>
	public class SimEarthworks
	{
		public static class Kind { public const long NONE = 0L; public const long DITCH = 1L; public const long RAMPART = 2L; public const long TRAP = 3L; }
		/// <summary>
		/// Maps the earthwork type name to a kind; kind_of falls back to 1 (ditch) for names
		/// missing here.
		/// </summary>
		public static readonly GdDict KINDS = new GdDict { { Qw(), Kind.DITCH }, { la(), Kind.RAMPART } };

		public static long kind_of(GdDict def)
		{
			// The trap section is checked first, so a definition that has both sections is a trap.
			if (def.has(Qv())) return Kind.TRAP;
			// A missing type field defaults to the ditch name.
			if (def.has(QW())) return I(KINDS.get(S(D(def[QW()]).get(bq(), Qw())), 1L));
			return Kind.NONE;
		}

		public static bool is_earthwork(SimBuilding b) { return b != null && (b.earth_kind == Kind.DITCH || b.earth_kind == Kind.RAMPART); }

		public static GdArray block_classes(GameData data)
		{
			GdArray out_ = new GdArray();
			foreach (object bt in data.buildings.keys())
			{
				// Gathers each distinct class name from every building's earthwork block list, in
				// first-seen order.
				GdArray bl = An(Dn(D(data.buildings[bt]).get(QW(), GdDict.Empty)).get(QX(), new GdArray()));
				for (int i = 0; i < bl.Count; i++) { object c = bl[i]; if (!out_.has(c)) out_.append(c); }
			}
			return out_;
		}

		public static void on_place(SimBuilding b)
		{
			b.earth_kind = kind_of(b.def);
			// A building is hidden only when its trap section sets the flag.
			b.hidden = B(Dn(b.def.get(Qv(), GdDict.Empty)).get(Qx(), false));
		}

		public static void on_complete(SimWorld w, SimBuilding b)
		{
			double hp_cap = 0.0;
			// Traps stamp an hp cap of 0; ditches and ramparts read theirs, default 1.0.
			if (b.earth_kind != Kind.TRAP) hp_cap = F(D(b.def[QW()]).get(QY(), 1.0));
			long sx = b.size.x;
			for (long dx = 0L; dx < sx; dx++)
			{
				long sy = b.size.y;
				// Each cell from b.cell across size.x by size.y gets the same kind, team and cap.
				for (long dy = 0L; dy < sy; dy++) w.nav.set_earthwork(b.cell + new Vec2i(dx, dy), w.nav_team(b), b.earth_kind, hp_cap);
			}
		}

		// A unit entering the footprint: a trap triggers, other earthworks scale
		// its speed by their ally or enemy multiplier.
		public static void on_unit(SimWorld w, SimUnit u, long ci)
		{
			SimBuilding b = w.entities.get((long)w.nav.occ[(int)ci], null) as SimBuilding;
			// Nothing happens unless the cell's occupant is a living, finished building.
			if (!(b != null && b.alive) || !b.built) return;
			bool en = w.is_enemy(b.team, u.team);
			if (b.earth_kind == Kind.TRAP) { _trap(w, u, b, en); return; }
			GdDict earth = D(b.def[(object)QW()]);
			// The multiplier compounds into speed_buff, e.g. 0.5 for an enemy halves the unit's
			// speed.
			u.speed_buff *= F(earth.get((object)(en ? QZ() : Qy()), 1.0));
		}

		public static void _trap(SimWorld w, SimUnit u, SimBuilding b, bool enemy)
		{
			// A house hook can take over the trap step entirely.
			if (w.houses != null && w.houses.any(HouseHook.TrapStep) && w.houses.trap_step(u, b, enemy)) return;
			GdDict traps = D(b.def[(object)Qv()]);
			if (!enemy)
			{
				u.speed_buff *= F(traps.get((object)Qy(), 1.0));
				return;
			}
			// The enemy slow (default 0.5) is scaled by the unit's class multiplier.
			u.speed_buff *= F(traps.get((object)QZ(), 0.5)) * SimStakes._class_mult(Dn(traps.get((object)Qz(), new GdDict())), u.classes);
			reveal(w, b, u.team);
			// Slow and reveal happen on every step; damage waits until trap_next.
			if (w.tick < u.trap_next) return;  // still rearming: only the slow above
			// Rearm time is at least one tick: 1.5 s at 20 ticks/s gives 30.
			u.trap_next = w.tick + maxi(1L, I(F(traps.get((object)JT(), 1.5)) * w.tick_rate));
			double dmg = F(traps.get((object)be(), 6.0)) * SimStakes._class_mult(Dn(traps.get((object)qA(), new GdDict())), u.classes);
			double own = F(traps.get((object)qa(), 5.0)) * SimStakes._class_mult(Dn(traps.get((object)qB(), new GdDict())), u.classes);
			w.deal_damage(u, new GdDict { { Bh(), LC() }, { be(), dmg } }, new GdDict(), b.owner, 0L);
			// The trap also wears itself down (default 5 hp), and its destruction is credited to
			// the unit's owner.
			b.hp -= own;
			b.last_damage_tick = w.tick;
			if (b.hp <= 0.0) w.kill(b, u.owner, true);
		}

		// Reveals a hidden trap to `team` once, notifying that team and the owner.
		public static void reveal(SimWorld w, SimBuilding b, long team)
		{
			// Only hidden buildings are revealed, and only to teams that have a bit.
			if (!b.hidden || !w.team_bit.has(team)) return;
			long bit = 1L << (int)I(w.team_bit[team]);
			// A trap already seen by this team sends no repeat events.
			if ((b.seen_bits & bit) != 0L) return;
			b.seen_bits |= bit;
			w.emit_team(team, new GdDict { { cX(), Qv() }, { bx(), b.pos.x }, { gn(), b.pos.y }, { qb(), false } });
			// The owner gets the same event with the flag set to true; the revealed team's copy
			// has it false.
			w.emit_team(b.team, new GdDict { { cX(), Qv() }, { bx(), b.pos.x }, { gn(), b.pos.y }, { qb(), true } });
		}

		// Whether `team` sees this building: unhidden ones, its own and the neutral
		// team always; others only once it was revealed to them.
		public static bool seen_by(SimWorld w, SimBuilding b, long team)
		{
			// Team 254 is treated as seeing every building.
			if (!b.hidden || team == b.team || team == 254L) return true;
			return w.team_bit.has(team) && (b.seen_bits & (1L << (int)I(w.team_bit[team]))) != 0L;
		}

		// A ditch cell blocks a move when the unit's centre or one of its radial
		// extremes would enter it from another cell.
		public static bool ditch_blocks(SimWorld w, SimUnit u, Vec2 p)
		{
			NavGrid grid = w.nav;
			double r = u.radius;
			// Samples the centre and the four points one radius away along the axes.
			List<Vec2> samples = new() { Vec2.ZERO, new(r, 0), new(-r, 0), new(0, r), new(0, -r) };
			for (int si = 0; si < samples.Count; si++) { Vec2 s = samples[si];
				Vec2i c = grid.to_cell(p + s);
				if (grid.earth_kind[(int)(c.y * grid.w + c.x)] != Kind.DITCH) continue;
				// A sample that is already in that cell is not entering it, so a unit inside a
				// ditch can still move within it.
				if (grid.to_cell(u.pos + s) == c) continue;
				return true;
			}
			return false;
		}

		// True when the unit's cell or one of its eight neighbours is a ditch.
		public static bool near_ditch(SimWorld w, SimUnit u)
		{
			NavGrid grid = w.nav;
			Vec2i o = grid.to_cell(u.pos);
			// Scans the 3×3 block around the unit's cell and skips cells out of bounds.
			for (long dx = -1L; dx < 2L; dx++) { long dy = -1L;
			while (dy < 2L) {
				Vec2i c = o + new Vec2i(dx, dy);
				if (grid.in_bounds(c) && grid.earth_kind[(int)(c.y * grid.w + c.x)] == Kind.DITCH) return true;
			dy += 1L; } }
			return false;
		}

		public static bool on_rampart(SimWorld w, SimUnit u)
		{
			Vec2i c = w.nav.to_cell(u.pos);
			if (!w.nav.in_bounds(c)) return false;
			long i = c.y * w.nav.w + c.x;
			return w.nav.earth_kind[(int)i] == Kind.RAMPART && w.nav.earth_team[(int)i] == w.nav_team(u);
		}

		// Cover against `dtype` for a unit standing on its own team's rampart.
		public static double cover(SimWorld w, SimUnit u, string dtype)
		{
			// Damage of this type gets no cover.
			if (dtype == f()) return 0.0;
			Vec2i c = w.nav.to_cell(u.pos);
			long i = c.y * w.nav.w + c.x;
			if (w.nav.earth_kind[(int)i] != Kind.RAMPART || w.nav.earth_team[(int)i] != w.nav_team(u)) return 0.0;
			SimBuilding b = w.entities.get((long)w.nav.occ[(int)i], null) as SimBuilding;
			if (b == null) return 0.0;
			// Cover comes from the rampart's per-damage-type table and defaults to 0.
			return F(Dn(D(b.def[(object)QW()]).get(qC(), GdDict.Empty)).get(dtype, 0.0));
		}

		// Orders the unit to fill in an earthwork; update_filler does the work.
		public static void order_fill(SimWorld w, SimUnit u, SimBuilding b)
		{
			// Any current order is reset before switching to filling.
			w.ai.reset_order(u);
			u.order = SimWorld.Order.FILL;
			u.fill_id = b.id;
		}

		public static void update_filler(SimWorld w, SimUnit u, double interact)
		{
			SimBuilding b = w.entities.get(u.fill_id, null) as SimBuilding;
			// The order ends if the target is gone or is not a ditch or rampart; traps can't be
			// filled.
			if (b == null || !b.alive || !is_earthwork(b)) { u.fill_id = 0L; u.order = SimWorld.Order.NONE; return; }
			if (b.edge_distance(u.pos) - u.radius > interact) {
				u.activity = Anim.RUN;
				// When follow returns true while the unit is still more than one unit past reach,
				// the order is dropped.
				if (w.ai.follow(u, b.closest_point(u.pos), 0.0) && b.edge_distance(u.pos) - u.radius > interact + 1.0) {
					u.fill_id = 0L; u.order = SimWorld.Order.NONE;
				}
				return;
			}
			// Facing is set only off-centre, so no angle is taken of a zero vector.
			if (u.pos.distance_squared_to(b.pos) > 0.0001) u.facing = DetMath.angle(b.pos - u.pos);
			u.activity = Anim.BUILD;
			double fill = maxf(F(D(b.def[(object)QW()]).get(qc(), 10.0)), 0.1);
			// hp drops max_hp/fill per second (200 hp with fill 10 gives 20 hp/s), so an earthwork
			// at full hp is gone in fill seconds.
			b.hp -= b.max_hp / fill * w.dt;
			b.last_damage_tick = w.tick;
			// Only an enemy's earthwork credits the kill to the filler's owner; one's own is
			// removed with owner -1.
			if (b.hp <= 0.0) { bool enemy = w.is_enemy(u.team, b.team); w.kill(b, enemy ? u.owner : -1L, enemy); u.fill_id = 0L; u.order = SimWorld.Order.NONE; }
		}
	}
}
