using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
	/// <summary>Gates that bar themselves against nearby enemies, break and mend, plus lift cages
	/// that carry a tower's garrison up and down the wall.</summary>
	public class SimEidGates
	{
		// ---- GATES ----

		public SimWorld w;
		public Godot.GdDict cfg;
		public List<SimBuilding> gates = new List<SimBuilding>();
		public List<SimBuilding> lifts = new List<SimBuilding>();
		public Godot.GdDict state = new Godot.GdDict();
		public Godot.GdDict holds = new Godot.GdDict();   // tick at which a hold wears off
		public long _interval = 10;
		public double _bar_r = 16.0, _ret_r = 40.0, _open_r = 5.0, _shut_r = 8.0;
		public double _broken_hp = 0.25, _mend_hp = 0.6;
		public long broken_count = 0;
		public Godot.GdArray _tmp = new Godot.GdArray();

		/// <summary>
		/// Reads tuning from the rules dict, falling back to the field defaults. Gates and lifts
		/// are collected once here, so buildings placed later never join either list.
		/// </summary>
		public SimEidGates(SimWorld world)
		{
			w = world;
			cfg = Godot.G.Dn(w.rules.get(ait.akl.FO(), new Godot.GdDict()));
			// Clamped to at least 1 so the tick modulo in update never divides by zero.
			_interval = Godot.G.maxi(Godot.G.I(cfg.get(ait.akl.qD(), (long)10)), 1);
			_bar_r = Godot.G.F(cfg.get(ait.akl.qd(), _bar_r));
			_ret_r = Godot.G.F(cfg.get(ait.akl.qE(), _ret_r));
			_open_r = Godot.G.F(cfg.get(ait.akl.qe(), _open_r));
			_shut_r = Godot.G.F(cfg.get(ait.akl.qF(), _shut_r));
			_broken_hp = Godot.G.F(cfg.get(ait.akl.qf(), _broken_hp));
			_mend_hp = Godot.G.F(cfg.get(ait.akl.qG(), _mend_hp));
			// Hold tuning lives in its own sub-dict; _leaf_m comes from it and sets where the
			// leaves sit relative to the gate's centre.
			_hold = Godot.G.Dn(cfg.get(ait.akl.Im(), new Godot.GdDict()));
			_leaf_m = Godot.G.F(_hold.get(ait.akl.qg(), _leaf_m));
			for (int i = 0; i < w.buildings.Count; i++)
			{
				SimBuilding b = w.buildings[i];
				if (b.alive && b.eid_gate) { gates.Add(b); state[b.id] = (long)0; }
			}
			// Sorted by id so iteration order, nav updates, events and the hash stay deterministic
			// whatever order the buildings list has.
			gates.sort_custom((SimBuilding a, SimBuilding q) => a.id < q.id);
			for (int i = 0; i < w.buildings.Count; i++)
			{
				SimBuilding b = w.buildings[i];
				// Every lift starts with its cage at the bottom, not moving, empty, and with no
				// boarding deadline (0 means unset).
				if (b.alive && is_lift(b)) { lifts.Add(b); cage[b.id] = new Godot.GdDict { [ait.akl.qH()] = 0.0, [ait.akl.qh()] = (long)0, [ait.akl.qI()] = new Godot.GdArray(), [ait.akl.qi()] = (long)0 }; }
			}
			lifts.sort_custom((SimBuilding a, SimBuilding b) => a.id < b.id);
		}

		public static bool is_lift(SimBuilding b)
		{
			return b != null && Godot.G.Dn(b.def.get(ait.akl.km(), Godot.GdDict.Empty)).has(ait.akl.qJ());
		}

		public Godot.GdDict _lift_cfg(SimBuilding b)
		{
			return Godot.G.D(Godot.G.D(b.def[ait.akl.km()])[ait.akl.qJ()]);
		}

		/// <summary>A lift runs only while its building is healthy enough.</summary>
		public bool working(SimBuilding b)
		{
			return b.alive && b.hp >= b.max_hp * Godot.G.F(_lift_cfg(b).get(ait.akl.qj(), 0.5));
		}

		public double cage_alt(SimBuilding b)
		{
			return Godot.G.F(Godot.G.Dn(cage.get(b.id, Godot.GdDict.Empty)).get(ait.akl.qH(), 0.0));
		}

		/// <summary>Moves a garrisoned unit with the lift. True when the lift handles the unit this tick.</summary>
		public bool lift_ride(SimBuilding b, SimUnit u)
		{
			Godot.GdDict c = Godot.G.Dn(cage.get(b.id, new Godot.GdDict()));
			if (c.is_empty()) return false;
			double top = SimWallWalk.height(b);
			// A rider is pinned to the cage's altitude and the lift's position and kept idle while
			// it travels.
			if (Godot.G.A(c[ait.akl.qI()]).has(u.id))
			{
				u.altitude = Godot.G.F(c[ait.akl.qH()]);
				u.pos = b.pos;
				u.activity = 0;
				return true;
			}
			// Below the top, a working lift keeps the unit on the ground at its base to wait for
			// the cage; a failing lift sends it down the wall instead.
			if (u.altitude < top - 0.3)
			{
				if (!working(b)) { w.wallwalk.descend(u, b); return true; }
				u.altitude = 0.0;
				u.pos = b.pos;
				return true;
			}
			// Units up top that want to leave with no path left are claimed only while the lift
			// works, so they wait for the cage.
			return u.wall_exit && u.wall_path.is_empty() && working(b);
		}

		public void _lift_tick(SimBuilding b)
		{
			Godot.GdDict c = Godot.G.D(cage[b.id]);
			Godot.GdDict lc = _lift_cfg(b);
			double top = SimWallWalk.height(b);
			Godot.GdArray riders = Godot.G.A(c[ait.akl.qI()]);
			// Drop riders that died or left the garrison.
			for (long i = riders.size() - 1; i >= 0; i--)
			{
				SimUnit u = w.entities.get(riders[(int)i], null) as SimUnit;
				if (u == null || !u.alive || u.garrison_id != b.id) riders.remove_at(i);
			}
			long dir = Godot.G.I(c[ait.akl.qh()]);
			if (dir != 0)
			{
				// Altitude moves by speed times dt and is clamped to the range 0 to top; with a
				// speed of 2.4 and a dt of 0.1 it moves 0.24 per tick.
				double alt = Godot.G.clampf(Godot.G.F(c[ait.akl.qH()]) + Godot.G.F(dir) * Godot.G.F(lc.get(ait.akl.qK(), 2.4)) * w.dt, 0.0, top);
				c[ait.akl.qH()] = alt;
				for (int i = 0; i < riders.Count; i++) (w.entities[riders[i]] as SimUnit).altitude = alt;
				// On arrival the cage stops and counts a trip. Riders brought down leave through
				// the wall walk; riders brought up simply stay at the top.
				if ((dir > 0 && alt >= top) || (dir < 0 && alt <= 0.0))
				{
					c[ait.akl.qh()] = (long)0;
					lift_trips++;
					if (dir < 0) for (int i = 0; i < riders.Count; i++) w.wallwalk.descend(w.entities[riders[i]] as SimUnit, b);
					riders.clear();
				}
				// A moving cage takes no new boarders until it arrives.
				return;
			}
			if (!working(b)) return;
			// A cage that is not fully at the top counts as at the bottom for boarding.
			bool at_top = Godot.G.F(c[ait.akl.qH()]) >= top;
			List<long> board = new List<long>();
			bool waiting = false;
			for (int i = 0; i < b.garrison.Count; i++)
			{
				long id = b.garrison[i];
				SimUnit u = w.entities.get(id, null) as SimUnit;
				if (u == null || !u.alive) continue;
				bool up = u.altitude >= top - 0.3;
				bool leaving = up && u.wall_exit && u.wall_path.is_empty();
				// At the top the cage takes those heading down; at the bottom, those still on the ground.
				if (at_top ? leaving : !up) board.Add(id);
				else if (at_top ? !up : leaving) waiting = true;
			}
			if (!board.is_empty())
			{
				// The first boarder starts a wait of about one second (in ticks) so others can
				// join before departure.
				if (Godot.G.I(c[ait.akl.qi()]) == 0) c[ait.akl.qi()] = w.tick + Godot.G.I(Godot.G.F(lc.get(ait.akl.qk(), 1.0)) * w.tick_rate);
				if (w.tick < Godot.G.I(c[ait.akl.qi()])) return;
				// Sorted ids make the choice of who boards deterministic when more units wait than
				// fit.
				board.sort();
				// Takes at most the capacity (default 4); the others stay for a later trip.
				List<long> load = board.slice(0, Godot.G.I(lc.get(ait.akl.qL(), (long)4)));
				for (int i = 0; i < load.Count; i++) riders.Add(load[i]);
				c[ait.akl.qi()] = (long)0;
				c[ait.akl.qh()] = at_top ? (long)-1 : (long)1;
			}
			else if (waiting)
			{
				c[ait.akl.qh()] = at_top ? (long)-1 : (long)1;
				c[ait.akl.qi()] = (long)0;
			}
		}

		/// <summary>+1 for gates on the south row, -1 otherwise: the direction of the outer side.</summary>
		public long side_of(SimBuilding b)
		{
			// With no south row (a negative value) every gate faces the -y direction.
			return w.map.south_row >= 0 && b.cell.y == w.map.south_row ? 1 : -1;
		}

		/// <summary>On the gate's outer side, past its footprint?</summary>
		public bool outside(SimBuilding b, Vec2 p)
		{
			double o = side_of(b);
			return o > 0 ? p.y > Godot.G.F(b.cell.y + b.size.y) * w.cs : p.y < Godot.G.F(b.cell.y) * w.cs;
		}

		public Vec2 inner_point(SimBuilding b, double depth)
		{
			double s = Godot.G.F(side_of(b));
			return new Vec2(b.pos.x, b.pos.y - s * (Godot.G.F(b.size.y) * w.cs * 0.5 + depth));
		}

		public Vec2 outer_point(SimBuilding b, double depth)
		{
			double s = Godot.G.F(side_of(b));
			return new Vec2(b.pos.x, b.pos.y + s * (Godot.G.F(b.size.y) * w.cs * 0.5 + depth));
		}

		public Godot.GdDict cage = new Godot.GdDict();   // lift id -> {up, dir, units, t}
		public long lift_trips = 0;

		public bool broken_at(Vec2i c)
		{
			for (int i = 0; i < gates.Count; i++)
			{
				SimBuilding b = gates[i];
				if (b.alive && b.gate_broken && c.y >= b.cell.y && c.y < b.cell.y + b.size.y && c.x >= b.cell.x && c.x < b.cell.x + b.size.x) return true;
			}
			return false;
		}

		public Vec2 hold_point(SimBuilding b, double depth)
		{
			// Puts the mark at _leaf_m minus depth from the centre on the outer side; with _leaf_m
			// 3.5 and depth 0.7 that is 2.8.
			return new Vec2(b.pos.x, b.pos.y + Godot.G.F(side_of(b)) * (_leaf_m - depth));
		}

		/// <summary>Standing past the leaves on the outer side?</summary>
		public bool beyond_leaves(SimBuilding b, Vec2 p)
		{
			// The 0.5 margin counts a unit as beyond the leaves slightly before it reaches the
			// leaf line.
			return Godot.G.F(side_of(b)) * (p.y - b.pos.y) > _leaf_m - 0.5;
		}

		/// <summary>Footprint row the closed leaves bar.</summary>
		public long leaf_row(SimBuilding b)
		{
			// Row index counted from the inner side, clamped to the footprint. With size.y 3, cs 4
			// and _leaf_m 3.5: floor((6 - 3.5) / 4) = 0.
			long m = Godot.G.clampi(Godot.G.I(Math.Floor((Godot.G.F(b.size.y) * w.cs * 0.5 - _leaf_m) / w.cs)), 0, b.size.y - 1);
			return side_of(b) > 0 ? b.size.y - 1 - m : m;
		}

		/// <summary>Has the unit got past the gate to its inner side?</summary>
		public bool passed(SimBuilding b, Vec2 p)
		{
			return side_of(b) > 0 ? p.y < Godot.G.F(b.cell.y) * w.cs - 0.5 : p.y > Godot.G.F(b.cell.y + b.size.y) * w.cs + 0.5;
		}

		public bool is_barred(SimBuilding b)
		{
			return Godot.G.I(state.get(b.id, (long)0)) == BARRED;
		}

		public long gate_state(SimBuilding b)
		{
			return Godot.G.I(state.get(b.id, (long)0));
		}

		/// <summary>Live gates on a segment's row within its column span.</summary>
		public List<SimBuilding> gates_of(Godot.GdDict s)
		{
			var g = new List<SimBuilding>();
			for (int i = 0; i < gates.Count; i++)
			{
				SimBuilding c = gates[i];
				if (c.alive && w.map.line_row(c.cell.y) == Godot.G.I(s[ait.akl.bJ()]) &&
					c.cell.x + 1 >= Godot.G.I(s[ait.akl.bk()]) && c.cell.x <= Godot.G.I(s[ait.akl.bL()])) g.Add(c);
			}
			return g;
		}

		public SimBuilding nearest(Vec2 p)
		{
			SimBuilding best = null;
			double bd = double.PositiveInfinity;
			for (int i = 0; i < gates.Count; i++)
			{
				SimBuilding b = gates[i];
				if (!b.alive) continue;
				double d = b.pos.distance_squared_to(p);
				if (d < bd) { best = b; bd = d; }
			}
			return best;
		}

		public void update()
		{
			for (int i = 0; i < lifts.Count; i++)
			{
				SimBuilding b = lifts[i];
				if (b.alive) _lift_tick(b);
			}
			// Lifts and braces update every tick; gate states are reconsidered only every
			// _interval ticks.
			if (!braces.is_empty()) _brace_tick();
			if (gates.is_empty() || w.tick % _interval != 0) return;
			for (int i = 0; i < gates.Count; i++)
			{
				SimBuilding b = gates[i];
				// Dead gates lose their state and hold entries but stay in the list, so later
				// ticks keep skipping them.
				if (!b.alive) { state.erase(b.id); holds.erase(b.id); continue; }
				if (b.gate_broken)
				{
					// A broken gate mends only after its hp has recovered past the mend fraction
					// and no enemy stands in it.
					if (b.hp >= b.max_hp * _mend_hp && !_chorus_in(b)) _mend(b);
					continue;
				}
				long ns = _state_now(b), was = Godot.G.I(state.get(b.id, (long)0));
				if (ns != was)
				{
					// Only crossing the bar changes the nav: the leaves bar their row of the footprint.
					if ((ns == BARRED) != (was == BARRED))
					{
						long row = leaf_row(b);
						for (long x = 0; x < b.size.x; x++) w.nav.set_barred(b.cell + new Vec2i(x, row), ns == BARRED);
						w.emit_public(new Godot.GdDict { [ait.akl.cX()] = ait.akl.nX(), [ait.akl.db()] = b.id, [ait.akl.ql()] = ns == BARRED, [ait.akl.bx()] = b.pos.x, [ait.akl.gn()] = b.pos.y });
					}
					state[b.id] = ns;
				}
			}
		}

		public Godot.GdDict braces = new Godot.GdDict();   // gate id -> braced unit id
		public Godot.GdDict _hold = new Godot.GdDict();
		public double _leaf_m = 3.5;

		public long _state_now(SimBuilding b)
		{
			bool any_e = false, in_e = false, near_f = false, on_f = false;
			_tmp.clear();
			// The query radius covers the larger of the two ranges, plus a cell of slack for units
			// measured by edge distance.
			w.unit_hash.query(b.pos, Godot.G.maxf(_ret_r, _bar_r) + 1.0, _tmp);
			for (int i = 0; i < _tmp.Count; i++)
			{
				SimUnit u = _tmp[i] as SimUnit;
				if (!u.alive || u.is_air || u.garrison_id != 0 || u.shelter_id != 0) continue;
				double d = b.edge_distance(u.pos);
				// Owner 254 marks the enemy side; those units only drive the bar and shut checks.
				if (u.owner == 254) { if (d <= _bar_r) any_e = true; if (d <= _shut_r) in_e = true; continue; }
				// The gate's own braced holder does not count as a friend asking for the gate to
				// open.
				if (u.gate_braced && u.gate_hold == b.id) continue;
				if (d <= _ret_r && beyond_leaves(b, u.pos)) near_f = true;
				if (d <= _open_r) on_f = true;
			}
			// A hold lasts up to and including its stored tick; an absent entry (0) never holds.
			bool held = Godot.G.I(holds.get(b.id, (long)0)) >= w.tick;
			// Bars when an enemy is close, no friend waits beyond the leaves, and nobody has marked it
			// held. Opens for a friend at the gate unless an enemy is right at it and it isn't held.
			// Broken gates are excluded by the caller.
			if (any_e && !near_f && !held) return BARRED;
			return (on_f && (held || !in_e)) ? OPEN : CLOSED;
		}

		public static bool breaches(Godot.GdDict atk)
		{
			return Godot.G.B(atk.get(ait.akl.qM(), false));
		}

		/// <summary>Damage a gate actually takes: it breaks at the broken threshold instead of
		/// dying, and once broken only breaching attacks still hurt it.</summary>
		public double gate_damage(SimBuilding b, double amount, Godot.GdDict atk)
		{
			bool breach = breaches(atk);
			if (b.gate_broken) return breach ? amount : 0.0;
			// Normal damage stops at the floor of _broken_hp times max hp: the gate breaks there
			// and keeps that hp instead of dying.
			double floor = b.max_hp * _broken_hp, left = b.hp - amount;
			if (left > floor) return amount;
			if (breach)
			{
				// A breaching hit that would leave hp at or below zero does not break the gate
				// here; the full amount passes through.
				if (left > 0.0) _break(b);
				return amount;
			}
			_break(b);
			return Godot.G.maxf(b.hp - floor, 0.0);
		}

		public void _break(SimBuilding b)
		{
			b.gate_broken = true;
			broken_count++;
			// Every footprint cell is made passable so units can walk through the break.
			for (long x = 0; x < b.size.x; x++)
				for (long y = 0; y < b.size.y; y++) w.nav.set_cell(b.cell + new Vec2i(x, y), b.id, false, -1, -1);
			state[b.id] = BROKEN;
			if (w.winter != null) w.winter.breach_dirty = true;
			w.emit_public(new Godot.GdDict { [ait.akl.cX()] = ait.akl.qm(), [ait.akl.db()] = b.id, [ait.akl.bx()] = b.pos.x, [ait.akl.gn()] = b.pos.y });
		}

		public void _mend(SimBuilding b)
		{
			b.gate_broken = false;
			// Mending reapplies the building's normal cell marks; the gate comes back closed, and
			// the next update sets its real state.
			w._mark_cells(b);
			state[b.id] = CLOSED;
			if (w.winter != null) w.winter.breach_dirty = true;
			w.emit_public(new Godot.GdDict { [ait.akl.cX()] = ait.akl.qN(), [ait.akl.db()] = b.id, [ait.akl.bx()] = b.pos.x, [ait.akl.gn()] = b.pos.y });
		}

		/// <summary>Any enemy ground unit standing in or right around the gate?</summary>
		public bool _chorus_in(SimBuilding b)
		{
			_tmp.clear();
			w.unit_hash.query(b.pos, Godot.G.F(b.size.x) * w.cs, _tmp);
			Godot.Rect2 r = b.rect.grow(1.0);
			for (int i = 0; i < _tmp.Count; i++)
			{
				SimUnit u = _tmp[i] as SimUnit;
				if (u.alive && !u.is_air && u.owner == 254 && r.has_point(u.pos)) return true;
			}
			return false;
		}

		public bool _hold_ally(SimBuilding b, SimUnit u)
		{
			// Gates owned by 252 accept holders from any team.
			if (b.owner == 252) return true;
			return b.owner < w.players.Count && w.players[(int)b.owner].team == u.team;
		}

		/// <summary>Hold order: the unit takes up a mark at the nearest allied gate in reach, or
		/// gives it up. Returns the reply line.</summary>
		public string hold(SimUnit u, bool on)
		{
			if (!Godot.G.B(u.def.get(ait.akl.qn(), false))) return ait.akl.No();
			if (!on)
			{
				if (u.gate_hold == 0) return ait.akl.qO();
				w.ai.order_stop(u);
				return ait.akl.f();
			}
			if (u.garrison_id != 0 || u.is_air || u.kb_until > w.tick) return ait.akl.PG();
			// Nearest unbroken allied gate in reach whose mark is free or already ours.
			SimBuilding best = null;
			double bd = double.PositiveInfinity, hr = Godot.G.F(_hold.get(ait.akl.Mh(), 14.0));
			for (int i = 0; i < gates.Count; i++)
			{
				SimBuilding b = gates[i];
				if (!b.alive || b.gate_broken) continue;
				if (!_hold_ally(b, u)) continue;
				long bb = Godot.G.I(braces.get(b.id, (long)0));
				// A mark is taken only if it is free or already held by this unit.
				if (bb != 0 && bb != u.id) continue;
				double d = b.edge_distance(u.pos);
				if (d > hr) continue;
				if (d < bd) { best = b; bd = d; }
			}
			if (best == null) return ait.akl.qo();
			w.ai.order_move(u, hold_point(best, Godot.G.F(_hold.get(ait.akl.kn(), 0.7))), false);
			u.gate_hold = best.id;
			u.gate_braced = false;
			braces[best.id] = u.id;
			return ait.akl.f();
		}

		/// <summary>Give the mark back and clear the unit's hold.</summary>
		public void release_hold(SimUnit u)
		{
			// The mark is cleared only if it still points to this unit, so a unit releasing late
			// cannot drop another holder's mark.
			if (Godot.G.I(braces.get(u.gate_hold, (long)0)) == u.id) braces.erase(u.gate_hold);
			u.gate_hold = 0; u.gate_braced = false;
		}

		/// <summary>Multiplier while a unit is braced at the gate. Without one: 1.</summary>
		public double hold_mult(SimBuilding b)
		{
			long v = Godot.G.I(braces.get(b.id, (long)0));
			if (v == 0) return 1.0;
			SimUnit u = w.entities.get(v, null) as SimUnit;
			if (u == null || !u.alive || !u.gate_braced) return 1.0;
			return Godot.G.F(_hold.get(ait.akl.Bd(), 0.7));
		}

		/// <summary>Keep holders on their mark: brace on arrival, face outward and drift back to the
		/// spot. Death, knockback, freezing, garrisoning, a new order or straying give the mark up.</summary>
		public void _brace_tick()
		{
			double depth = Godot.G.F(_hold.get(ait.akl.kn(), 0.7));
			// Erasing inside this loop relies on keys() returning a separate collection.
			foreach (object bid in braces.keys())
			{
				SimUnit u = w.entities.get(Godot.G.I(braces[bid]), null) as SimUnit;
				if (u == null || !u.alive || u.gate_hold != Godot.G.I(bid)) { braces.erase(bid); continue; }
				SimBuilding b = w.entities.get(Godot.G.I(bid), null) as SimBuilding;
				if (b == null || !b.alive || b.gate_broken || u.kb_until > w.tick || w.tick < u.frozen_until || u.garrison_id != 0 || u.shelter_id != 0) { release_hold(u); continue; }
				Vec2 here = hold_point(b, depth);
				double d = u.pos.distance_to(here);
				if (!u.gate_braced)
				{
					// On the way to the mark the unit keeps it while it still has an order; when
					// it stops, it braces if close enough or gives the mark up.
					if (u.order != 0) continue;
					if (d <= Godot.G.F(_hold.get(ait.akl.qP(), 0.8))) u.gate_braced = true;
					else release_hold(u);
					continue;
				}
				if (u.order != 0 || d > Godot.G.F(_hold.get(ait.akl.qp(), 2.5))) { release_hold(u); continue; }
				u.facing = Godot.G.F(side_of(b)) * Math.PI * 0.5;
				u.activity = 0;
				// Drifts back at 0.4 of base speed, and only if the nav allows the step.
				if (d > 0.05) { Vec2 q = u.pos.move_toward(here, 0.4 * u.base_speed * w.dt); if (w.nav.can_step(w.nav_team(u), u.pos, q)) u.pos = q; }
			}
		}

		/// <summary>Gate states, holds, lift cages and braces into the state hash.</summary>
		public void hash_into(List<double> f)
		{
			// id*4 plus a state of 0 to 3 keeps each gate/state pair distinct.
			for (int i = 0; i < gates.Count; i++) { SimBuilding b = gates[i]; f.Add(b.id * 4 + Godot.G.I(state.get(b.id, (long)0))); }
			foreach (object hid in holds.keys()) f.Add(Godot.G.I(hid) + Godot.G.I(holds[hid]));
			for (int i = 0; i < lifts.Count; i++)
			{
				SimBuilding b = lifts[i];
				Godot.GdDict c = Godot.G.D(cage[b.id]);
				// Altitude, direction, rider count and deadline are packed into one number; the
				// different scales keep the fields from overlapping in typical use.
				f.Add(Godot.G.F(c[ait.akl.qH()]) + Godot.G.I(c[ait.akl.qh()]) * 100 + Godot.G.A(c[ait.akl.qI()]).Count * 1000 + Godot.G.I(c[ait.akl.qi()]));
			}
			f.Add(lift_trips);
			foreach (object bid in braces.keys()) { SimUnit u = w.entities.get(Godot.G.I(braces[bid]), null) as SimUnit; f.Add(Godot.G.I(bid) * 4 + Godot.G.I(braces[bid]) * 2 + (u != null && u.gate_braced ? 1 : 0)); }
		}

		public const long CLOSED = 0;
		public const long OPEN = 1;
		public const long BARRED = 2;
		public const long BROKEN = 3;
		public const double VIA_DEPTH = 2.0;
	}
}
