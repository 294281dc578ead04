/*
 * Turns player gather, build and wall orders into world changes, and returns either the ok result
 * ait.akl.f() or a reason key. Gathering takes the player's listed units and sends them to a
 * resource node, or spreads them over a clicked staffed or farm building and its same-type
 * neighbours found by _spread_targets. Building runs a fixed chain of checks and pays the cost
 * only after every check passes. The special paths are gates converting wall pieces, mounts onto a
 * host, and towers replacing wall pieces. Walls rasterise a line into cells, keep the placeable
 * and reachable ones, pay per piece, and may then turn enclosing runs outward through _ring_out.
 * Each unit is first offered to _defer; when it accepts, the unit counts as ordered and no AI
 * order is issued.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

/// Building and gathering orders, and the placement checks they share.
public partial class SimCommands
{
    // --- gather -----------------------------------------------------------

    /// Gather order. With a node id the idle units go to that node (or the
    /// nearest one of its type); with a building the idle units spread over
    /// the clicked building and its same-type neighbours, capped per building.
    public static string _gather(SimWorld w, SimPlayer p, GdDict c)
    {
        // The units are the player's own ones listed under the command's ait.akl.kj() entry, minus
        // any whose combat_stance equals ait.akl.eG(); that stance test is the only filter applied
        // here.
        List<SimUnit> idle = _own_units(w, p, G.A(c[ait.akl.kj()])).filter(u => u.combat_stance != ait.akl.eG());
        if (idle.is_empty())
        {
            return ait.akl.MQ();
        }
        if (c.has(ait.akl.mt()))
        {
            long nid = G.I(c[ait.akl.mt()]);
            // Node ids are 1-based, so the valid range is 1..nodes.Count and the map entry is
            // nodes[nid - 1]; for example nid 1 reads nodes[0], while 0 or Count+1 is rejected.
            if (nid <= 0 || nid > w.map.nodes.Count)
            {
                return ait.akl.nU();
            }
            FogGrid fog = (FogGrid)w.fogs[p.team];
            Vec2 cpos = w.map.cell_center((Vec2i)w.map.nodes[(int)(nid - 1)][ait.akl.bM()]);
            // An unexplored node gives the same reason as an invalid id.
            if (!_node_explored(w, fog, cpos))
            {
                return ait.akl.nU();
            }
            // When the live node dict has no entry for this id, node stays empty, and each unit
            // then searches for the nearest node of the same type instead.
            GdDict node = G.Dn(w.nodes.@get(nid, new GdDict()));
            string nty = G.S(G.D(w.data.nodes[w.map.nodes[(int)(nid - 1)][ait.akl.Bh()]])[ait.akl.Ek()]);
            long cmds = 0;
            for (int i = 0; i < idle.Count; i++)
            {
                SimUnit u = idle[i];
                // The search runs per unit, with that unit's nav team and position, so units in
                // one order may end up at different nodes.
                GdDict t = node.is_empty() ? w.find_nearest_node(nty, cpos, G.F(w.rules[ait.akl.jh()]), w.nav_team(u), u.pos, 0) : node;
                if (t.is_empty())
                {
                    continue;
                }
                // The deferred payload carries kind 3 plus the target's position, id and string
                // field; a deferred unit is counted like an ordered one.
                if (_defer(w, u, c, new GdDict { { ait.akl.Fd(), 3L }, { ait.akl.NO(), t[ait.akl.bu()] }, { ait.akl.mt(), G.I(t[ait.akl.F()]) }, { ait.akl.Et(), G.S(t[ait.akl.Et()]) } }))
                {
                    cmds++;
                    continue;
                }
                if (w.ai.order_gather_node(u, t)) cmds++;
            }
            // The order succeeds if at least one unit was deferred or accepted by
            // order_gather_node.
            return cmds > 0 ? ait.akl.f() : ait.akl.nU();
        }
        SimBuilding bld = _own_building(w, p, G.I(c[ait.akl.eN()]));
        // The staffed branch is tested first, so a def with both the staff entry and the farm
        // entry is handled as staffed.
        if (bld != null && bld.built && bld.def.has(ait.akl.Bn()))
        {
            // Staffed buildings: fill the clicked one and its neighbours up to
            // each one's staff cap.
            long cmds = 0;
            List<SimUnit> rem = idle.duplicate();
            List<SimBuilding> targets = _spread_targets(w, p, bld);
            for (int ti = 0; ti < targets.Count; ti++)
            {
                SimBuilding tgt = targets[ti];
                // Free slots are the cap (default 1) minus the current staff; for example, cap 3
                // with 1 staff leaves 2 slots.
                long capn = G.I(G.D(tgt.def[ait.akl.Bn()]).@get(ait.akl.jN(), 1L)) - tgt.staff.size();
                List<SimUnit> left = new List<SimUnit>();
                for (int i = 0; i < rem.Count; i++)
                {
                    SimUnit u = rem[i];
                    // A unit already working at tgt is not added to left, so it is neither counted
                    // nor offered to later buildings.
                    if (u.work_building == tgt.id)
                    {
                        continue;  // already working there
                    }
                    if (capn <= 0)
                    {
                        left.append(u);
                        continue;
                    }
                    // Deferred or ordered, the unit uses up a slot in the local capn count. That
                    // count is what limits this batch, not a fresh staff size.
                    if (!_defer(w, u, c, new GdDict { { ait.akl.Fd(), 8L }, { ait.akl.NO(), tgt.pos }, { ait.akl.db(), tgt.id } })) w.ai.order_work(u, tgt);
                    cmds++;
                    capn--;
                }
                // Only the units turned away by the cap move on to the next, farther building.
                rem = left;
                if (rem.is_empty())
                {
                    break;
                }
            }
            return cmds > 0 ? ait.akl.f() : ait.akl.nu();
        }
        if (bld == null || !bld.built || !bld.def.has(ait.akl.MW()))
        {
            return ait.akl.Mp();
        }
        long n = 0;
        List<SimUnit> remaining = idle.duplicate();
        List<SimBuilding> bldTargets = _spread_targets(w, p, bld);
        for (int bi = 0; bi < bldTargets.Count; bi++)
        {
            SimBuilding farm = bldTargets[bi];
            // Each farm's cap defaults to 1 when its def does not set one.
            long cap = G.I(G.D(farm.def[ait.akl.MW()]).@get(ait.akl.nV(), 1L));
            long free = 0;
            List<SimUnit> left = new List<SimUnit>();
            for (int i = 0; i < remaining.Count; i++)
            {
                if (farm.gatherers.has(remaining[i].id))
                {
                    continue;  // already gathering there
                }
                // Occupancy is the current gatherers plus the units deferred here. For example,
                // cap 4 with 2 gatherers admits two more deferred units and carries the rest
                // forward.
                if (farm.gatherers.size() + free >= cap)
                {
                    left.append(remaining[i]);  // capped: keep for the next farm
                    continue;
                }
                if (_defer(w, remaining[i], c, new GdDict { { ait.akl.Fd(), 3L }, { ait.akl.NO(), farm.pos }, { ait.akl.db(), farm.id } })) free++;
                else w.ai.order_gather_farm(remaining[i], farm);
                n++;
            }
            remaining = left;
            if (remaining.is_empty())
            {
                break;
            }
        }
        return n > 0 ? ait.akl.f() : ait.akl.nv();
    }

    /// The clicked building plus the other finished own buildings of the same
    /// type within 48px of it.
    public static List<SimBuilding> _spread_targets(SimWorld w, SimPlayer p, SimBuilding first)
    {
        // 2304 is 48 squared, so the radius test compares squared distances without a square root.
        List<SimBuilding> near = new List<SimBuilding>();
        for (int i = 0; i < w.buildings.Count; i++)
        {
            SimBuilding b = w.buildings[i];
            if (b.alive && b.built && b.owner == p.slot && b.type_key == first.type_key && b.id != first.id && b.pos.distance_squared_to(first.pos) <= 2304)
            {
                near.append(b);
            }
        }
        // Neighbours are sorted nearest-first; the clicked building always leads the result and is
        // filled before them.
        near.sort_custom((a, b) => a.pos.distance_squared_to(first.pos) < b.pos.distance_squared_to(first.pos));
        List<SimBuilding> result = new List<SimBuilding> { first };
        result.append_array(near);
        return result;
    }

    /// `""` when unlocked, else the reason.
    public static string _check_unlocked(SimPlayer p, GdDict def)
    {
        // An empty def, such as an unknown type, is reported before any age test.
        if (def.is_empty())
        {
            return ait.akl.Mu();
        }
        // The required age defaults to 1; the type is locked while the player's age is below it.
        if (G.I(def.@get(ait.akl.EV(), 1L)) > p.age)
        {
            return ait.akl.Nx();
        }
        return ait.akl.f();
    }

    /// Checks every footprint cell in turn (in bounds, explored, free, not
    /// too steep unless `slope_ok`), then the border clearance.
    public static string _placement_ok(SimWorld w, SimPlayer p, Vec2i cell, Vec2i size, bool wall = false, bool dock = false, bool slope_ok = false)
    {
        FogGrid fog = (FogGrid)w.fogs[p.team];
        // Cells are checked column by column, and the first failing cell's reason is returned. The
        // bounds test comes first so the later tests never see an out-of-range cell.
        for (long sx = size.x, x = 0; x < sx; x++)
        {
            for (long sy = size.y, y = 0; y < sy; y++)
            {
                Vec2i t = cell + new Vec2i(x, y);
                if (!w.nav.in_bounds(t))
                {
                    return ait.akl.ng();
                }
                if (!fog.is_explored(w.nav.cell_center(t)))
                {
                    return ait.akl.nH();
                }
                if (!w.nav.is_free(t))
                {
                    return ait.akl.Nu();
                }
                // Steepness is tested only when relief is enabled, and never when slope_ok is set.
                if (!slope_ok && w.relief.enabled && w.relief.build_steep(t))
                {
                    return ait.akl.nW();
                }
            }
        }
        // The border clearance is tested only once every footprint cell has passed.
        if (w.map.too_close_to_wall(cell, size, wall, dock))
        {
            return ait.akl.nh();
        }
        return ait.akl.f();
    }

    /// Whether a building may be placed rotated.
    public static bool rotatable(GdDict def)
    {
        // Walls and gates, defs with the ait.akl.BL() flag, defs carrying either listed entry, and
        // defs labelled ait.akl.bi() all stay unrotated.
        if (is_wall_kind(def) || G.B(def.@get(ait.akl.BL(), false)) || def.has(ait.akl.nw()) || def.has(ait.akl.nX()))
        {
            return false;
        }
        return !G.An(def.@get(ait.akl.Bc(), GdArray.Empty)).has(ait.akl.bi());
    }

    /// The footprint a rotation implies - odd turns swap the axes.
    public static Vec2i rot_size(GdDict def, long rot)
    {
        // The size array is [x, y]. Odd turns swap it, so 3x2 at rot 1 becomes 2x3 and at rot 2
        // stays 3x2; a negative odd rot yields -1 under C# remainder and keeps the size.
        Vec2i s = new Vec2i(G.I(G.A(def[ait.akl.by()])[0]), G.I(G.A(def[ait.akl.by()])[1]));
        return rot % 2 == 1 ? new Vec2i(s.y, s.x) : s;
    }

    /// Whether the building's labels mark it as a defence.
    public static bool is_defence(GdDict def)
    {
        GdArray lbl = G.An(def.@get(ait.akl.Bc(), new GdArray()));
        return lbl.has(ait.akl.BK()) || lbl.has(ait.akl.Bl());
    }

    /// Resource-bound buildings need a node of a listed type within the
    /// rule's radius, read from the current node dict.
    public static bool _near_node_ok(SimWorld w, GdDict def, Vec2i cell, Vec2i size)
    {
        GdDict rule = G.Dn(def.@get(ait.akl.nx(), new GdDict()));
        if (rule.is_empty())
        {
            return true;
        }
        // The footprint centre in pixels is (cell + size/2) * cs; for example, cell (4,6) and size
        // (2,2) give (5,7) * cs.
        Vec2 center = (new Vec2(cell) + new Vec2(size) * 0.5) * w.cs;
        // Without a radius in the rule, 10 is used.
        double rd = G.F(rule.@get(ait.akl.CE(), 10d));
        GdArray types = G.An(rule.@get(ait.akl.EY(), new GdArray()));
        // Only entries currently in w.nodes count, so a node missing from that dict cannot satisfy
        // the rule.
        foreach (object i in w.nodes.keys())
        {
            GdDict nd = G.D(w.nodes[i]);
            if (types.has(nd[ait.akl.Bh()]) && ((Vec2)nd[ait.akl.bu()]).distance_to(center) <= rd)
            {
                return true;
            }
        }
        return false;
    }

    /// Buildings with a keep rule need an own qualifying building within the
    /// rule's radius.
    public static bool _near_keep_ok(SimWorld w, SimPlayer p, GdDict def, Vec2i cell, Vec2i size)
    {
        GdDict rule = G.Dn(def.@get(ait.akl.nY(), new GdDict()));
        if (rule.is_empty())
        {
            return true;
        }
        Vec2 center = (new Vec2(cell) + new Vec2(size) * 0.5) * w.cs;
        // Without a radius in the rule, the keep radius defaults to 28.
        double rd = G.F(rule.@get(ait.akl.CE(), 28d));
        for (int i = 0; i < w.buildings.Count; i++)
        {
            SimBuilding k = w.buildings[i];
            // A qualifying building must be alive, owned, and flagged by ait.akl.Ct() in its def;
            // unfinished sites also qualify because built is not tested.
            if (k.alive && k.owner == p.slot && G.B(k.def.@get(ait.akl.Ct(), false)) && k.pos.distance_to(center) <= rd)
            {
                return true;
            }
        }
        return false;
    }

    // --- build / wall -----------------------------------------------------

    /// Walls and gates.
    static bool is_wall_kind(GdDict b)
    {
        return G.B(b.@get(ait.akl.BK(), false)) || G.B(b.@get(ait.akl.Bk(), false));
    }

    /// <summary>
    /// Runs the build checks in order and returns the first failing reason. Cost is paid only after
    /// all of them pass, and the new building is then handed to builders.
    /// </summary>
    public static string _build(SimWorld w, SimPlayer p, GdDict c)
    {
        GdDict def = p.building_def(G.S(c[ait.akl.db()]));
        string a = _check_unlocked(p, def);
        if (a != ait.akl.f())
        {
            return a;
        }
        // Walls and gates are refused here; they go through _wall instead.
        if (!G.B(def.@get(ait.akl.BZ(), false)) || is_wall_kind(def))
        {
            return ait.akl.ny();
        }
        Vec2i cell = new Vec2i(G.I(c[ait.akl.mu()]), G.I(c[ait.akl.mV()]));
        // The command's rotation is used only for rotatable defs; every other def is placed at
        // rotation 0.
        long rot = rotatable(def) ? G.I(c.@get(ait.akl.mv(), 0L)) : 0;
        Vec2i size = rot_size(def, rot);
        // The gate path skips the rest of this method's checks; _convert_at does the conversion
        // once _gate_insert finds the wall pieces.
        if (def.has(ait.akl.nG()))
        {
            // A gate click on a wall run converts pieces in place.
            List<SimBuilding> gateline = _gate_insert(w, p, cell, size, G.S(def[ait.akl.nG()]), out a);
            if (a != ait.akl.f())
            {
                return a;
            }
            return _convert_at(w, p, c, G.S(c[ait.akl.db()]), def, cell, gateline);
        }
        // Defences pass dock = true to the border test; slope_ok stays false here.
        a = _placement_ok(w, p, cell, size, false, is_defence(def));
        // A blocked footprint on a mountable def is retried as a mount onto the host building
        // under the clicked cell.
        if (a == ait.akl.Nu() && def.has(ait.akl.nw()))
        {
            return _mount(w, p, c, def, cell);
        }
        List<SimBuilding> tower_line = new List<SimBuilding>();
        // A blocked or steep footprint for a def labelled ait.akl.Bl() may replace own wall
        // pieces. A non-empty line clears the error, while an empty line keeps it.
        if ((a == ait.akl.Nu() || a == ait.akl.nW()) && G.An(def.@get(ait.akl.Bc(), GdArray.Empty)).has(ait.akl.Bl()))
        {
            tower_line = _tower_insert(w, p, cell, size);
            if (!tower_line.is_empty())
            {
                a = ait.akl.f();
                rot = 0;  // tower cells are upright
            }
        }
        // A house hook receives the current reason and may return it or a different one.
        if (w.houses != null && w.houses.any(HouseHook.Place))
        {
            a = w.houses.place_check(p, G.S(c[ait.akl.db()]), def, cell, size, a);
        }
        if (a != ait.akl.f())
        {
            return a;
        }
        // With this flag, any live own building of the type, site or finished, blocks another.
        if (G.B(def.@get(ait.akl.nZ(), false)))
        {
            for (int i = 0; i < w.buildings.Count; i++)
            {
                SimBuilding k = w.buildings[i];
                if (k.alive && k.owner == p.slot && k.type_key == G.S(c[ait.akl.db()]))
                {
                    return ait.akl.nz();
                }
            }
        }
        // A positive cap limits how many of this type may exist; checked
        // before the proximity gates so the reason is the cap.
        if (G.I(def.@get(ait.akl.OA(), 0L)) > 0 && count_own(w, p, G.S(c[ait.akl.db()])) >= G.I(def[ait.akl.OA()]))
        {
            return ait.akl.OA();
        }
        if (!_near_keep_ok(w, p, def, cell, size))
        {
            return ait.akl.nY();
        }
        if (!_near_node_ok(w, def, cell, size))
        {
            return ait.akl.Oa();
        }
        GdDict cost = build_cost(w, p, G.D(def[ait.akl.bd()]));
        if (!p.can_afford(cost))
        {
            return ait.akl.aP();
        }
        // Payment happens before the replaced pieces are removed and the new building is placed.
        p.pay(cost);
        // Replaced wall pieces that were still sites give back their cost.
        foreach (SimBuilding ws in tower_line)
        {
            if (!ws.built)
            {
                // Only unbuilt sites are refunded, but every replaced piece is removed.
                _refund_site(w, p, ws, false);
            }
            w.remove_building(ws);
        }
        // The sixth argument is true only when no wall pieces were replaced.
        SimBuilding b = w.place_building(p.slot, G.S(c[ait.akl.db()]), cell, false, false, tower_line.is_empty(), rot);
        _assign_builders(w, p, c, GdArray.Of(b), false);
        return ait.akl.f();
    }

    /// The player's own live buildings of a type.
    public static long count_own(SimWorld w, SimPlayer p, string key)
    {
        // Sites count as well as finished buildings, since built is not tested.
        long n = 0;
        for (int i = 0; i < w.buildings.Count; i++)
        {
            SimBuilding b = w.buildings[i];
            if (b.alive && b.owner == p.slot && b.type_key == key)
            {
                n++;
            }
        }
        return n;
    }

    /// The first gate the mount order fails, or `""`.
    public static string mount_error(SimWorld w, SimPlayer p, GdDict def, Vec2i cell)
    {
        // A def with no host list, or a cell out of bounds, reports the same reason as a blocked
        // cell.
        GdArray hosts = G.An(G.Dn(def.@get(ait.akl.nw(), GdDict.Empty)).@get(ait.akl.ib(), new GdArray()));
        if (hosts.is_empty() || !w.nav.in_bounds(cell))
        {
            return ait.akl.Nu();
        }
        FogGrid fog = (FogGrid)w.fogs[p.team];
        if (!fog.is_explored(w.nav.cell_center(cell)))
        {
            return ait.akl.nH();
        }
        // A cell that is empty or holds a non-building gives null here and is refused.
        SimBuilding e = w.entities.@get(w.nav.occupant(cell), null) as SimBuilding;
        if (e == null || !e.alive || !hosts.has(e.type_key))
        {
            return ait.akl.Nu();
        }
        // After the host type matches, the remaining tests run in order: ownership, then finished,
        // then no existing mount.
        if (e.owner != p.slot)
        {
            return ait.akl.OB();
        }
        if (!e.built)
        {
            return ait.akl.Ob();
        }
        if (w.mount_of(e) != null)
        {
            return ait.akl.OC();
        }
        return ait.akl.f();
    }

    /// Places a structure onto an own, finished host building (born a site).
    public static string _mount(SimWorld w, SimPlayer p, GdDict c, GdDict def, Vec2i cell)
    {
        string why = mount_error(w, p, def, cell);
        if (why != ait.akl.f())
        {
            return why;
        }
        GdDict cost = build_cost(w, p, G.D(def[ait.akl.bd()]));
        if (!p.can_afford(cost))
        {
            return ait.akl.aP();
        }
        p.pay(cost);
        // Unlike _build, the fifth argument is true and the sixth false for a mount.
        SimBuilding b = w.place_building(p.slot, G.S(c[ait.akl.db()]), cell, false, true, false);
        _assign_builders(w, p, c, GdArray.Of(b), false);
        return ait.akl.f();
    }

    /// The own wall pieces (not gates, not eids) under the clicked footprint
    /// that a tower would replace. Empty if any cell is out of bounds,
    /// unexplored or blocked by something else, or the border is too close.
    public static List<SimBuilding> _tower_insert(SimWorld w, SimPlayer p, Vec2i cell, Vec2i size)
    {
        // A piece is added once even when it covers several footprint cells.
        List<SimBuilding> line = new List<SimBuilding>();
        FogGrid fog = (FogGrid)w.fogs[p.team];
        for (long tx = size.x, oi = 0; oi < tx; oi++)
        {
            for (long ty = size.y, gi = 0; gi < ty; gi++)
            {
                Vec2i t1 = cell + new Vec2i(oi, gi);
                if (!w.nav.in_bounds(t1) || !fog.is_explored(w.nav.cell_center(t1)))
                {
                    return new List<SimBuilding>();
                }
                // Free cells are skipped. A footprint that is entirely free returns an empty line,
                // which _build treats as no tower insertion.
                if (w.nav.is_free(t1))
                {
                    continue;  // nothing to replace here
                }
                object hit = w.entities.@get(w.nav.occupant(t1), null);
                if (!(hit is SimBuilding b && b.owner == p.slot && b.is_wall && !b.is_gate && !b.is_eid))
                {
                    return new List<SimBuilding>();
                }
                if (!line.has(b))
                {
                    line.append(b);
                }
            }
        }
        // The border test here uses wall = false and dock = true, as a defence placement does.
        if (w.map.too_close_to_wall(cell, size, false, true))
        {
            return new List<SimBuilding>();
        }
        return line;
    }

    /// <summary>
    /// Places a straight run of wall or gate pieces between the command's two end cells, charging
    /// only for the pieces that are actually placed.
    /// </summary>
    public static string _wall(SimWorld w, SimPlayer p, GdDict c)
    {
        GdDict def = p.building_def(G.S(c[ait.akl.db()]));
        string a = _check_unlocked(p, def);
        if (a != ait.akl.f())
        {
            return a;
        }
        if (!G.B(def.@get(ait.akl.BZ(), false)) || !is_wall_kind(def))
        {
            return ait.akl.Oc();
        }
        List<Vec2i> line = NavGrid.line_cells(
            new Vec2i(G.I(c[ait.akl.mW()]), G.I(c[ait.akl.mw()])),
            new Vec2i(G.I(c[ait.akl.mX()]), G.I(c[ait.akl.mx()])));
        // The length cap is checked before any per-cell work or bridge handling.
        if (line.size() > MAX_WALL_CELLS)
        {
            return ait.akl.NU();
        }
        if (def.has(ait.akl.OD()))
        {
            return _bridge(w, p, c, def, line);
        }
        List<Vec2i> wcells = new List<Vec2i>();
        // The ait.akl.BK() flag is passed both as the wall argument and as slope_ok in the
        // per-cell checks.
        bool wstrict = G.B(def.@get(ait.akl.BK(), false));
        bool skipped = false;
        for (int i = 0; i < line.Count; i++)
        {
            // Cells too close to the border are dropped silently, and skipped remembers this for
            // the reason given if nothing remains.
            if (w.map.too_close_to_wall(line[i], Vec2i.ONE, wstrict, true))
            {
                skipped = true;  // too close to the border: skip this cell
                continue;
            }
            // Occupied cells (reason Nu) are dropped from the line; any other reason fails the
            // whole order.
            string e = _placement_ok(w, p, line[i], Vec2i.ONE, wstrict, true, wstrict);
            if (e == ait.akl.f())
            {
                wcells.append(line[i]);
            }
            else if (e != ait.akl.Nu())
            {
                return e;  // a rule blocked the line: the whole order says why
            }
        }
        bool hinge = false;
        // The reachability filter is on unless the def sets ait.akl.Od() false.
        if (G.B(def.@get(ait.akl.Od(), true)) && !wcells.is_empty())
        {
            // The mask runs parallel to wcells; a zero entry drops that cell and records hinge.
            byte[] reach = reachable_mask(w, p, wcells);
            List<Vec2i> fwd = new List<Vec2i>();
            for (int i = 0; i < wcells.Count; i++)
            {
                if (reach[i] != 0)
                {
                    fwd.append(wcells[i]);
                }
                else
                {
                    hinge = true;
                }
            }
            wcells = fwd;
        }
        if (wcells.is_empty())
        {
            // With no cells left, the border reason wins over the reachability reason, which wins
            // over the blocked reason.
            return skipped ? ait.akl.nh() : (hinge ? ait.akl.OE() : ait.akl.Nu());
        }
        // Spend the cost of the pieces that actually stand.
        GdDict acost = new GdDict();
        GdDict wcost = build_cost(w, p, G.D(def[ait.akl.bd()]));
        foreach (object k in wcost.keys())
        {
            // Each cost entry is multiplied by the piece count; for example, 5 per piece over 12
            // pieces gives 60.
            acost[k] = G.F(wcost[k]) * wcells.Count;
        }
        if (!p.can_afford(acost))
        {
            return ait.akl.aP();
        }
        // Only ait.akl.BK()-flagged walls get a facing; the others use -1.
        long abase = wstrict ? line_face(w, p, c) : (long)-1;
        p.pay(acost);
        GdArray wlist = new GdArray();
        for (int i = 0; i < wcells.Count; i++)
        {
            SimBuilding wb = w.place_building(p.slot, G.S(c[ait.akl.db()]), wcells[i], false, false, true);
            // Run pieces face the way the line was pointed.
            if (SimWallWalk.is_run(wb))
            {
                wb.face = abase;
                // The face counts as automatic unless the command carries the ait.akl.mY() key.
                wb.face_auto = !c.has(ait.akl.mY());
            }
            wlist.append(wb);
        }
        // Outward turning runs only for flagged walls that received a facing.
        if (wstrict && abase >= 0)
        {
            _ring_out(w, p, wcells);
        }
        _assign_builders(w, p, c, wlist, false);
        return ait.akl.f();
    }

    /// After a wall line lands and encloses an area, the automatically faced
    /// run pieces of the enclosing lines are turned outward; manually faced
    /// pieces keep their direction and guide the others.
    public static void _ring_out(SimWorld w, SimPlayer p, List<Vec2i> line)
    {
        GdDict walls = new GdDict();
        GdDict runs = new GdDict();
        GdDict pronged = new GdDict();
        // The collected dicts are keyed by player slot; a player without walls stops here.
        SimWallWalk.collect_walls(w, p.slot, walls, runs, pronged);
        if (!walls.has(p.slot))
        {
            return;
        }
        GdDict g = G.D(walls[p.slot]);
        GdDict n = G.D(runs[p.slot]);
        GdDict ph = WallFront.enclosed(g, n);
        bool hit = false;
        // The rest runs only if at least one new cell is among the enclosed cells.
        foreach (Vec2i v in line)
        {
            hit = hit || ph.has(v);
        }
        if (!hit)
        {
            return;
        }
        // Flood labels group run cells into connected lines, and the labels of the new enclosed
        // cells pick which lines to re-aim. Unlabelled cells map to -1.
        GdDict fl = G.D(WallFront._floods(n)[ait.akl.Oe()]);
        HashSet<long> lines = new HashSet<long>();
        foreach (Vec2i v in line)
        {
            if (ph.has(v))
            {
                lines.Add(G.I(fl.@get(v, (long)-1)));
            }
        }
        List<SimBuilding> aims = new List<SimBuilding>();
        GdDict manual = new GdDict();
        for (int i = 0; i < w.buildings.Count; i++)
        {
            SimBuilding b = w.buildings[i];
            if (!(b.alive && b.owner == p.slot && !b.mounted && SimWallWalk.is_run(b)) || !g.has(b.cell))
            {
                continue;
            }
            // Manually faced runs are never re-aimed; their directions are passed as guides for
            // the others.
            if (b.face >= 0 && !b.face_auto)
            {
                manual[b.cell] = WallFront.dir(b.face);
            }
            else if (lines.Contains(G.I(fl.@get(b.cell, (long)-1))))
            {
                aims.append(b);
            }
        }
        if (aims.size() == 0)
        {
            return;
        }
        // The home position is divided by cs, so it is given in cell units like the wall grids.
        GdDict fro = WallFront.fronts_pref(g, n, SimWallWalk.home_of(w, p.slot) / w.cs, manual);
        foreach (SimBuilding b in aims)
        {
            long dq = WallFront.quantize((Vec2)fro.@get(b.cell, Vec2.ZERO));
            // A negative quantized direction leaves that piece's face unchanged.
            if (dq >= 0)
            {
                b.face = dq;
                b.face_auto = true;
            }
        }
        // Cached fronts are cleared after the faces change so the next use recomputes them.
        w.wallwalk.invalidate_fronts();
    }
}
