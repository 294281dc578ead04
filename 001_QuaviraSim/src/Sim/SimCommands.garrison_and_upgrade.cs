/*
 * Handles player commands: each takes the world, the issuing player and a command dictionary, and
 * returns E.ok or a reason string read from the world. The unit commands (deposit, fill, snow
 * clearing, garrison, ungarrison) narrow the listed ids to the player's units, skip ineligible
 * ones and hand the rest to world subsystems; _defer can take a unit's order first. Research and
 * upgrades run every check before charging the player with can_afford and pay, then start, queue
 * or place the work. Wall conversion picks the footprint position covering the most matching
 * walls, removes them, places one site that inherits banked progress, and moves builders onto it.
 * Building replacement always removes the old building before placing the new one in the same
 * cell.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim
{
    /// <summary>
    /// Player-command handlers: deposit, garrison, ungarrison, research, upgrade.
    /// </summary>
    public partial class SimCommands
    {
        /// <summary>
        /// Cap on the number of cells in a snow-clearing line; a longer line is refused with w.INU
        /// before any unit gets an order.
        /// </summary>
        public const long MAX_WALL_CELLS = 64;
        /// <summary>
        /// Ceiling on the progress a converted site inherits from unfinished segments, so some
        /// building work always remains; banked 300 over a cost of 200 gives 1.5, clamped to 0.95.
        /// </summary>
        public const double WALL_CONVERT_MAX_PROGRESS = 0.95;

        /// <summary>
        /// Sends the selected workers to unload at one of the player's buildings. The building must
        /// be built and list at least one drop_res entry, or the result is w.INK.
        /// </summary>
        public static string _deposit(SimWorld w, SimPlayer p, GdDict c)
        {
            var b = _own_building(w, p, I(c[E.b]));
            if (b == null || !b.built
                || An(b.def.get("drop_res", GdArray.Empty)).is_empty()) return w.INK;
            // sent counts workers that got any order, deferred or direct; no_route counts carriers
            // whose resource this building does not take. Together they choose the return value.
            long sent = 0, no_route = 0;
            var gnus = _own_units(w, p, A(c["unit_ids"]));
            for (int _gi = 0; _gi < gnus.Count; _gi++)
            {
                var u = gnus[_gi];
                // Non-workers and garrisoned units are skipped before deferral, so they never
                // count as sent.
                if (!u.is_worker || u.garrison_id != 0) continue;
                // _defer gets the first chance with order type 9; when it accepts, the unit counts
                // as sent without any check on what it carries.
                if (_defer(w, u, c, new GdDict {
                    { "type", 9L }, { "target", b.pos }, { E.b, b.id }})) { sent++; continue; }
                // only workers carrying a plain resource are sent; the camp must take it
                if (u.carry <= 0 || u.carry_res == E.none || u.loot_carry) continue;
                // Example: drop_res is [wood] and the worker carries stone, so no_route grows and
                // no order is given.
                if (!A(b.def["drop_res"]).has(u.carry_res)) { no_route++; continue; }
                w.ai.order_deposit(u, b);
                sent++;
            }
            // If nothing was sent, w.INO means at least one carrier had a resource the building
            // would not take; w.INJ means no worker had anything to deliver.
            if (sent > 0) return E.ok;
            return no_route > 0 ? w.INO : w.INJ;
        }

        public static string _fill(SimWorld w, SimPlayer p, GdDict c)
        {
            // The target is looked up among all entities, not only the player's own buildings, so
            // any live earthwork the team can see qualifies; anything else returns w.INF.
            var trg = w.entities.get(I(c[E.b]), null) as SimEntity;
            if (!(trg is SimBuilding) || !SimEarthworks.is_earthwork((SimBuilding)trg) || !trg.alive
                || !w.visible_to_team(p.team, trg)) return w.INF;
            long sent = 0;
            var gnus = _own_units(w, p, A(c["unit_ids"]));
            for (int _gi = 0; _gi < gnus.Count; _gi++)
            {
                var u = gnus[_gi];
                if (u.is_worker && u.garrison_id == 0) { SimEarthworks.order_fill(w, u, (SimBuilding)(object)trg); sent++; }
            }
            return sent > 0 ? E.ok : w.IV;
        }

        public static string _clear_snow(SimWorld w, SimPlayer p, GdDict c)
        {
            // Refused with w.INS when the snow system is disabled, before any cell is computed.
            if (!w.snow.enabled) return w.INS;
            var line = NavGrid.line_cells(
                new Vec2i(I(c["ax"]), I(c["ay"])),
                new Vec2i(I(c["bx"]), I(c["by"])));
            // The length check runs on the raw line before bounds filtering, so cells that lie off
            // the map still count against the limit.
            if (line.Count > MAX_WALL_CELLS) return w.INU;
            var cells = new GdArray();
            // Cells are stored as row-major flat indices y * width + x; on a map 100 wide, cell
            // (5,3) becomes 305. Out-of-bounds cells are dropped.
            for (int _gi = 0; _gi < line.Count; _gi++) { var cl = line[_gi]; if (w.nav.in_bounds(cl)) cells.append(cl.y * w.nav.w + cl.x); }
            if (cells.is_empty()) return w.INY;
            long sent = 0;
            var gnus = _own_units(w, p, A(c["unit_ids"]));
            for (int _gi = 0; _gi < gnus.Count; _gi++)
            {
                var u = gnus[_gi];
                // Every eligible worker gets the same cells array.
                if (u.is_worker && u.garrison_id == 0) { w.snow.order_clear(u, cells); sent++; }
            }
            return sent > 0 ? E.ok : w.IV;
        }

        public static string _garrison(SimWorld w, SimPlayer p, GdDict c)
        {
            // Three target cases: the player's own building, an allied building (same team by
            // owner_team, owner not 254) treated like an own one, or a visible enemy building
            // reached by ladder.
            var b = _own_building(w, p, I(c[E.b]));
            if (b == null)
            {
                var ent = w.entities.get(I(c[E.b]), null) as SimEntity;
                if (ent is SimBuilding && ent.alive && ent.owner != 254
                    && w.owner_team(ent.owner) == w.owner_team(p.slot)) b = (SimBuilding)ent;
                else if (ent is SimBuilding && ent.alive && w.is_enemy(p.team, ent.team)
                         && w.visible_to_team(p.team, ent))
                {
                    // The enemy path needs a raised ladder for this team on that building, else
                    // w.INV. It succeeds when order_climb reports at least one unit.
                    var ld = w.siege.raised_ladder_on((SimBuilding)ent, p.team);
                    if (ld == null) return w.INV;
                    return w.siege.order_climb(_own_units(w, p, A(c["unit_ids"])), ld) > 0 ? E.ok : w.IO;
                }
            }
            // The building must have positive garrison capacity and be a wall-walk node; both
            // failures return w.INV.
            if (b == null || b.garrison_capacity() <= 0) return w.INV;
            // Walls stop being garrisons here: enter via the nearest tower or gate.
            if (!SimWallWalk.is_node(b)) return w.INV;
            var members = new List<SimUnit>();
            long deferred = 0;
            var cnus = _own_units(w, p, A(c["unit_ids"]));
            for (int _gi = 0; _gi < cnus.Count; _gi++)
            {
                var u = cnus[_gi];
                // Units that cannot walk the wall are dropped silently and count neither as
                // deferred nor as members.
                if (!w.wallwalk.can_walk(u)) continue;
                if (_defer(w, u, c, new GdDict {
                    { "type", 6L }, { "target", b.pos }, { E.b, b.id }})) deferred++;
                else members.Add(u);
            }
            // If every eligible unit was deferred the command still succeeds; with no eligible
            // unit at all it returns w.IO.
            if (members.is_empty()) return deferred > 0 ? E.ok : w.IO;
            if (w.wallwalk.order_onto(members, b) > 0 || deferred > 0) return E.ok;
            // When no unit was placed, the reason is w.IO if the building has access, otherwise
            // whatever no_access_reason gives.
            return w.wallwalk.has_access(b) ? w.IO : w.wallwalk.no_access_reason(b);
        }

        /// <summary>
        /// Two modes: with a building id it empties that building's shelter and garrison; without
        /// one it releases the listed units themselves.
        /// </summary>
        public static string _ungarrison(SimWorld w, SimPlayer p, GdDict c)
        {
            var members = new List<SimUnit>();
            long sheltered = 0;
            if (c.has(E.b))
            {
                var b = _own_building(w, p, I(c[E.b]));
                if (b == null) return w.INK;
                // shelter.empty is called only when the building has sheltered units, and its
                // return value is added to the success count.
                sheltered = b.sheltered.is_empty() ? 0 : w.shelter.empty(b, p.slot);
                var sm = b.garrison.duplicate(false);
                for (int _gi = 0; _gi < sm.Count; _gi++)
                {
                    var sid = sm[_gi];
                    var u = w.entities.get(sid, null) as SimUnit;
                    // Only garrisoned units owned by this player are collected, so other players'
                    // units stay inside the building.
                    if (u != null && u.owner == p.slot) members.Add(u);
                }
            }
            else
            {
                // Garrisoned members come from _own_units; the raw id list is then scanned again
                // for units sitting in a building's shelter.
                members = _own_units(w, p, A(c["unit_ids"]));
                var bells = A(c["unit_ids"]);
                for (int _bi = 0; _bi < bells.Count; _bi++)
                {
                    var u = w.entities.get(bells[_bi], null) as SimUnit;
                    if (u != null && u.alive && u.owner == p.slot && u.shelter_id != 0
                        && w.entities.get(u.shelter_id, null) is SimBuilding)
                    { w.shelter.exit(u, u.shelter_bell, sheltered); sheltered++; }
                }
            }
            long n = 0;
            for (int _gi = 0; _gi < members.Count; _gi++)
            {
                var u = members[_gi];
                if (u.garrison_id != 0) { w.ai.leave_garrison(u); n++; }
            }
            // Success when anything left a garrison or a shelter; otherwise w.INW.
            return n + sheltered > 0 ? E.ok : w.INW;
        }

        /// <summary>
        /// Each check returns its own reason, and the cost is paid only after all of them pass, so
        /// a refused request never charges the player.
        /// </summary>
        public static string _research(SimWorld w, SimPlayer p, GdDict c)
        {
            var b = _own_building(w, p, I(c[E.b]));
            if (b == null || !b.built) return w.INK;
            var tech = S(c["tech"]);
            // The tech must be offered by this building and also exist in the world's tech data;
            // otherwise w.IS.
            if (!An(b.def.get("techs", GdArray.Empty)).has(tech) || !w.data.techs.has(tech)) return w.IS;
            var t = D(w.data.techs[tech]);
            // Locked techs are allowed only in co-op games; the refusal is the literal string
            // "locked".
            if (B(t.get("locked", false)) && !w.is_coop()) return "locked";
            if (t.has("house") && S(t["house"]) != p.house) return w.IX;
            // A tech without an age entry counts as age 1.
            if (I(t.get("age", 1L)) > p.age) return w.INB;
            if (p.techs.has(tech)) return w.INC;
            // Can't restart any tech whose line is already underway — finish that one first.
            var line = An(t.get("supersedes", GdArray.Empty));
            // For every tech this one supersedes: already owning it, or any live building of the
            // player having it in its research chain, returns w.INL.
            for (int _li = 0; _li < line.Count; _li++)
            {
                var sid = S(line[_li]);
                if (p.techs.has(sid)) return w.INL;
                for (int _b2 = 0; _b2 < w.buildings.Count; _b2++) { var ob = w.buildings[_b2]; if (ob.alive && ob.owner == p.slot && SimBuildings.in_research_chain(ob, sid)) return w.INL; }
            }
            // Each "after" prerequisite must be owned or be in this building's own research chain;
            // a prerequisite queued in another building does not count and returns w.INE.
            var blockers = An(t.get("after", new GdArray()));
            for (int _bi = 0; _bi < blockers.Count; _bi++)
            {
                var a = S(blockers[_bi]);
                if (!p.techs.has(a) && !SimBuildings.in_research_chain(b, a)) return w.INE;
            }
            if (b.research_age > 0) return w.ary_ok_or_in();
            // The same tech already in any live building's chain returns w.ary_ok_or_in() instead
            // of a second copy.
            for (int _b = 0; _b < w.buildings.Count; _b++)
            {
                var ob = w.buildings[_b];
                if (ob.alive && ob.owner == p.slot && SimBuildings.in_research_chain(ob, tech)) return w.ary_ok_or_in();
            }
            // With research running, queue size + 1 must stay below research_queue_max (default
            // 5): a queue of 3 is accepted, a queue of 4 is refused, so at most four wait behind
            // the active one.
            if (b.research_tech != E.none
                && b.research_queue.size() + 1 >= I(w.rules.get("research_queue_max", 5L)))
                return w.INI;
            var cost = Dn(t.get("cost", new GdDict()));
            // A house hook may replace the cost before affordability is checked.
            if (w.houses != null && w.houses.any(HouseHook.TechCost)) cost = w.houses.tech_cost(p, tech, cost);
            if (!p.can_afford(cost)) return w.INH;
            p.pay(cost);
            // Payment happens up front; a queued entry keeps the cost paid so it travels with the
            // queue.
            if (b.research_tech != E.none) b.research_queue.append(new GdDict {
                { "tech", tech }, { "cost", cost } });
            else w.bsys.start_research(b, tech, cost);
            w.bsys.emit_queue(b);
            return E.ok;
        }

        /// <summary>
        /// A "bids" key switches to the selection-wide path; otherwise one building is checked,
        /// paid for, replaced and handed to builders.
        /// </summary>
        public static string _upgrade(SimWorld w, SimPlayer p, GdDict c)
        {
            if (c.has("bids"))
                return _upgrade_line(w, p, c);
            var b = _own_building(w, p, I(c[E.b]));
            GdDict ucost; var bad = _upgrade_check(w, p, b, out ucost);
            if (bad != E.ok) return bad;
            if (!p.can_afford(ucost)) return w.INH;
            p.pay(ucost);
            _assign_builders(w, p, c, new GdArray { _upgrade_place(w, p, b) }, false);
            return E.ok;
        }

        /// <summary>Why can't this building upgrade right now?  E.ok if it can.</summary>
        public static string _upgrade_check(SimWorld w, SimPlayer p, SimBuilding b, out GdDict ucost)
        {
            // ucost stays an empty dictionary on every failure path.
            ucost = new GdDict();
            if (b == null || !b.built) return w.INK;
            var nxt = S(b.def.get("upgrades_to", E.none));
            if (nxt == E.none) return w.IU;
            if (SimTowerTiers.upgrading(b)) return w.ary_ok_or_in(); // busy becoming the other kind
            var ndef = p.building_def(nxt);
            var bad = _check_unlocked(p, ndef);
            if (bad != E.ok) return bad;
            // Upgrading is refused with w.IN for a cooldown after the last damage:
            // research_cancel.cooldown (default 5.0) times w.tick_rate; at a tick rate of 20 that
            // is 100 ticks.
            if (w.tick - b.last_damage_tick < I(F(Dn(w.rules.get("research_cancel", GdDict.Empty)).get("cooldown", 5.0)) * w.tick_rate))
                return w.IN;
            // upgrade_cost on the current def wins; otherwise the target def's cost is charged.
            ucost = D(b.def.get("upgrade_cost", ndef["cost"]));
            return E.ok;
        }

        /// <summary>Replace a built building with its upgrade target.  Banking is the caller's job.
        /// Shared by the single and selection-wide paths so every upgrade behaves identically.</summary>
        public static SimBuilding _upgrade_place(SimWorld w, SimPlayer p, SimBuilding b)
        {
            var nxt = S(b.def["upgrades_to"]);
            var ndef = p.building_def(nxt);
            // Cell, hp and rotation are captured before the old building leaves the world.
            var cell = b.cell;
            var hp = b.hp;
            var rot = b.rot;
            w.remove_building(b);
            var face = b.face;
            // Facing counts as automatic when the old building said so or never had a facing
            // (negative).
            bool auto_face = b.face_auto || face < 0;
            // A wall run with no facing takes one from its wall front, quantised.
            if (face < 0 && SimWallWalk.is_run(b)) face = WallFront.quantize(w.wallwalk._front_of(b));
            // Rotation carries over only when the new def is rotatable; otherwise 0.
            var nb = w.place_building(p.slot, nxt, cell, false, false, false, rotatable(ndef) ? rot : 0L);
            if (SimWallWalk.is_run(nb)) { nb.face = face; nb.face_auto = auto_face; }
            // Old hp carries over but never below the new building's starting hp or above its max:
            // with start 100 and max 500, old hp 300 stays 300 and old hp 50 becomes 100.
            nb.hp = clampf(hp, nb.hp, nb.max_hp);
            nb.self_build = true;
            // The old def's upgrade_time_mult scales build time, floored at 0.1 (default 1.0).
            nb.build_time_mult = maxf(F(b.def.get("upgrade_time_mult", 1.0)), 0.1);
            return nb;
        }

        /// <summary>Upgrade every selected building that qualifies, as one order.</summary>
        public static string _upgrade_line(SimWorld w, SimPlayer p, GdDict c)
        {
            var chosen = new List<SimBuilding>();
            var first_bad = E.ok;
            foreach (var bid in A(c["bids"]))
            {
                var b = _own_building(w, p, I(bid));
                // Foreign ids and duplicates are skipped; the first failure reason is kept for the
                // reply when nothing qualifies.
                if (b == null || chosen.Contains(b)) continue;
                GdDict _x;
                var bad = _upgrade_check(w, p, b, out _x);
                if (bad != E.ok) { if (first_bad == E.ok) first_bad = bad; continue; }
                chosen.Add(b);
            }
            if (chosen.Count == 0) return first_bad != E.ok ? first_bad : w.INK;
            var ordered = new List<SimBuilding>(chosen);
            // ordered lists the chosen buildings by descending total current cost and sets the
            // order in which neighbours join a group.
            ordered.Sort((a, b) => _cost_sum(D(b.def["cost"])).CompareTo(_cost_sum(D(a.def["cost"]))));
            // Group touching buildings into runs and upgrade run by run; stop
            // where the bank does.
            var runs = new List<SimBuilding>();
            // assigned ensures each building enters runs exactly once.
            var assigned = new HashSet<long>();
            foreach (var seed in chosen)
            {
                // Seeds go in selection order; a seed already taken into an earlier group is
                // skipped.
                if (!assigned.Add(seed.id)) continue;
                var grp = new List<SimBuilding> { seed };
                // grp grows while it is walked, so this is a breadth-first flood over touching
                // buildings, and runs receives each one as it is visited.
                for (int _gi = 0; _gi < grp.Count; _gi++)
                {
                    var m = grp[_gi];
                    runs.Add(m);
                    foreach (var o in ordered)
                        if (!assigned.Contains(o.id) && _footprints_touch(m, o))
                        { assigned.Add(o.id); grp.Add(o); }
                }
            }
            var replacements = new GdArray();
            foreach (var b in runs)
            {
                GdDict uc;
                // The check runs again here only for its cost output; its result is ignored.
                _upgrade_check(w, p, b, out uc);
                // Payment stops at the first building the player cannot afford; later buildings
                // are not tried, even cheaper ones.
                if (!p.can_afford(uc)) break; // the run is as far as the bank reaches
                p.pay(uc);
                replacements.append(_upgrade_place(w, p, b));
            }
            if (replacements.is_empty()) return w.INH;
            // A partial result sends the player a bank_out event with the done and total counts.
            if (replacements.size() < runs.Count)
                w.emit_slot(p.slot, new GdDict { { "kind", "bank_out" }, { "done", replacements.size() }, { "of", (long)runs.Count } });
            _assign_builders(w, p, c, replacements, false);
            return E.ok;
        }

        /// <summary>
        /// Adds every resource amount with equal weight: {wood: 50, stone: 30} gives 80.
        /// </summary>
        static double _cost_sum(GdDict cost)
        {
            double s = 0;
            foreach (var k in cost.keys()) s += F(cost[k]);
            return s;
        }

        /// <summary>8-connected: walls share diagonal cells.</summary>
        public static bool _footprints_touch(SimBuilding a, SimBuilding b)
        {
            // Each axis gets the number of cells between the footprints plus one: a at x 0 with
            // width 2 ends at 1, so b at x 2 gives 1 (touching) and b at x 3 gives 2 (apart).
            // Overlap gives 0 or less.
            long dx = Math.Max(b.cell.x - (a.cell.x + a.size.x - 1), a.cell.x - (b.cell.x + b.size.x - 1));
            long dy = Math.Max(b.cell.y - (a.cell.y + a.size.y - 1), a.cell.y - (b.cell.y + b.size.y - 1));
            // Both gaps at most 1 also accepts corner contact.
            return dx <= 1 && dy <= 1;
        }

        /// <summary>Rebuild a selected wall run as gates.</summary>
        public static string _wall_gate(SimWorld w, SimPlayer p, GdDict c)
        {
            var wall = _own_building(w, p, I(c[E.b]));
            if (wall == null) return w.INK;
            // The gate def for this wall comes from gate_for_wall, and w.INN is the reply when no
            // placement fits.
            return _wall_convert(w, p, c, gate_for_wall(p, wall.type_key), w.INN);
        }

        /// <summary>
        /// Returns the first gate def, in key order, whose gate_wall matches and which has
        /// gate_default. If gates exist but none match, the result is E.none; if no def is a gate
        /// at all, it is the literal "is_gate".
        /// </summary>
        public static string gate_for_wall(SimPlayer p, string wall_key)
        {
            var defs_d = D(p.defs["buildings"]);
            var any_gate = false;
            foreach (var key in defs_d.keys())
            {
                var d = D(defs_d[key]);
                if (!B(d.get("is_gate", false)) || !d.has("gate_wall")) continue;
                any_gate = true;
                if (S(d["gate_wall"]) == wall_key && B(d.get("gate_default", false)))
                    return S(key);
            }
            return any_gate ? E.none : "is_gate";
        }

        /// <summary>Every wall under the rectangle, or why not.</summary>
        public static List<SimBuilding> _gate_insert(SimWorld w, SimPlayer p, Vec2i cell, Vec2i size, string wall_key, out string err)
        {
            var walls = new List<SimBuilding>();
            var fog = (FogGrid)w.fogs[p.team];
            var has_other = false;
            err = E.ok;
            // Scanning stops at the first out-of-bounds cell (w.INOT), unexplored cell (w.ING) or
            // occupied cell that is not one of the player's plain walls (w.INY), and returns an
            // empty list.
            for (long dx = 0; dx < size.x; dx++)
            {
                for (long dy = 0; dy < size.y; dy++)
                {
                    var sq = cell + new Vec2i(dx, dy);
                    if (!w.nav.in_bounds(sq)) { err = w.INOT; return new List<SimBuilding>(); }
                    if (!fog.is_explored(w.nav.cell_center(sq))) { err = w.ING; return new List<SimBuilding>(); }
                    if (w.nav.is_free(sq)) continue;
                    var b = w.entities.get(w.nav.occupant(sq), null) as SimBuilding;
                    if (b == null || !b.alive || b.owner != p.slot || !b.is_wall || b.is_gate || b.is_eid) { err = w.INY; return new List<SimBuilding>(); }
                    // A wall of another type is only noted here; matching walls are added once,
                    // even when they span several cells.
                    if (b.type_key != wall_key) has_other = true;
                    else if (!walls.has(b)) walls.append(b);
                }
            }
            // After a full scan the reasons rank as: too close to a wall (w.INP), mixed wall types
            // (w.INQ), then fewer than two walls (w.INR). Any error gives an empty list.
            if (w.map.too_close_to_wall(cell, size, false, true)) err = w.INP;
            else if (has_other) err = w.INQ;           // mixed wall types in range
            else if (walls.Count < 2) err = w.INR;
            return err == E.ok ? walls : new List<SimBuilding>();
        }

        /// <summary>Rebuild a selected wall run as towers.</summary>
        public static string _wall_tower(SimWorld w, SimPlayer p, GdDict c)
        {
            var b = _own_building(w, p, I(c[E.b]));
            if (b == null) return w.INK;
            // A wall type missing from WALL_TOWER gives E.none, which _wall_convert rejects with
            // w.INK.
            return _wall_convert(w, p, c, S(WALL_TOWER.get(b.type_key, E.none)), w.INM);
        }

        /// <summary>Convert the wall run around the given wall to the target kind.</summary>
        public static string _wall_convert(SimWorld w, SimPlayer p, GdDict c, string key, string no_room)
        {
            var b = _own_building(w, p, I(c[E.b]));
            if (b == null || key == E.none || !b.is_wall || b.is_gate || b.is_eid) return w.INK;
            var def = p.building_def(key);
            var bad = _check_unlocked(p, def);
            if (bad != E.ok) return bad;
            var size = new Vec2i(I(A(def["size"])[0]), I(A(def["size"])[1]));
            List<SimBuilding> best = new List<SimBuilding>();
            var best_cell = new Vec2i((long)-1, (long)-1);
            var gate_kind = def.has("gate_wall");
            var gate_err = E.ok;
            // Every footprint offset that keeps b's cell inside the footprint is tried; the one
            // covering the most walls wins, with ties going to the smallest y, then the smallest
            // x.
            for (long dy = 0; dy < size.y; dy++)
                for (long dx = 0; dx < size.x; dx++)
                {
                    var cell = b.cell - new Vec2i(dx, dy);
                    List<SimBuilding> walls;
                    if (gate_kind)
                    {
                        string g;
                        walls = _gate_insert(w, p, cell, size, S(def["gate_wall"]), out g);
                        // Gate errors: w.INQ always overwrites, w.INR is kept only if nothing is
                        // recorded yet, and other reasons are not recorded. They are used only
                        // when no placement works.
                        if (g == w.INQ || (g == w.INR && gate_err == E.ok)) gate_err = g;
                    }
                    else walls = _tower_insert(w, p, cell, size);
                    // A placement that does not include the selected wall is ignored; the first
                    // one that does always beats the empty starting best.
                    if (!walls.has(b)) continue;
                    if (walls.size() > best.size() || (walls.size() == best.size()
                        && (cell.y < best_cell.y || (cell.y == best_cell.y && cell.x < best_cell.x))))
                    { best = walls; best_cell = cell; }
                }
            // With no placement, the recorded gate error wins over the caller's no_room reason.
            if (best.is_empty()) return gate_err != E.ok ? gate_err : no_room;
            return _convert_at(w, p, c, key, def, best_cell, best);
        }

        /// <summary>Bank what the run stands for, rebuild it as `key`, queue on it.</summary>
        public static string _convert_at(SimWorld w, SimPlayer p, GdDict c,
            string key, GdDict def, Vec2i best_cell, List<SimBuilding> best)
        {
            // The full cost of the new building is charged before any segment is removed;
            // unaffordable means w.INH and no change.
            var cost = build_cost(w, p, D(def["cost"]));
            if (!p.can_afford(cost)) return w.INH;
            p.pay(cost);
            var any_built = false;
            var all_open = true;
            double banked = 0;
            var old_ids = new List<long>();
            for (int _bi = 0; _bi < best.Count; _bi++)
            {
                var ob = best[_bi];
                if (ob.built) any_built = true;
                else { _refund_site(w, p, ob, true); banked += ob.progress * _cost_sum(D(ob.def["cost"])); }
                // The new site is placed open only if every replaced segment was open.
                if (!ob.site_open) all_open = false;
                old_ids.Add(ob.id);
                w.remove_building(ob);
            }
            var site = w.place_building(p.slot, key, best_cell, false, false, all_open, 0L);
            // If any replaced segment was already built, the new site builds itself.
            site.self_build = any_built;
            if (banked > 0)
            {
                // Progress is the banked value over the new cost total (floored at 0.1), capped at
                // 0.95: 30 banked against 120 gives 0.25, and hp rises by 0.9 * max_hp * 0.25.
                site.progress = minf(banked / maxf(_cost_sum(D(def["cost"])), 0.1), (double)WALL_CONVERT_MAX_PROGRESS);
                site.hp = minf(site.hp + site.max_hp * 0.9 * site.progress, (double)site.max_hp);
            }
            // Builders are moved onto the site before the selected units are assigned, so both
            // reach the same site.
            _retarget_builders(w, old_ids, site);
            _assign_builders(w, p, c, new GdArray { site }, false);
            return E.ok;
        }

        /// <summary>Builders working on, or queued for, a removed segment
        /// retarget the new site.</summary>
        public static void _retarget_builders(SimWorld w, List<long> old_ids, SimBuilding site)
        {
            for (int _ui = 0; _ui < w.units.Count; _ui++)
            {
                var u = w.units[_ui];
                // Only live workers owned by the site's owner are touched.
                if (!u.alive || u.owner != site.owner || !u.is_worker) continue;
                // A worker building a removed segment switches to the site and drops its current
                // path.
                if (old_ids.Contains(u.build_id)) { u.build_id = site.id; u.clear_path(); }
                if (u.build_queue.Count > 0)
                {
                    var nq = new List<long>();
                    for (int _j = 0; _j < u.build_queue.Count; _j++)
                    {
                        var bqv = u.build_queue[_j];
                        var nid = old_ids.Contains(bqv) ? site.id : bqv;
                        // Removed ids become the site id, kept once and dropped if the worker
                        // already builds the site: while building the site, [old1, x, old2]
                        // becomes [x]; otherwise it becomes [site, x].
                        if (nid != site.id || (u.build_id != site.id && !nq.Contains(nid))) nq.Add(nid);
                    }
                    u.build_queue = nq;
                }
                for (int _k = 0; _k < u.order_queue.Count; _k++)
                {
                    var oo = u.order_queue[_k];
                    if (!oo.has("proj_buildings")) continue;
                    var ob = A(oo["proj_buildings"]);
                    // Queued orders holding proj_buildings have removed ids replaced in place.
                    for (int _m = 0; _m < ob.Count; _m++) if (old_ids.Contains(I(ob[_m]))) ob[_m] = site.id;
                }
            }
        }
    }
}
