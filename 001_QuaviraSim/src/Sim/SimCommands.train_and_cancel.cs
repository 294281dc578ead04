using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

/// Command handlers for one player: each checks its preconditions, applies the command and returns an error key, or OK.
public partial class SimCommands
{
    public static readonly List<string> TYPES = new List<string> {
        "advance_age", "auto_repair", "auto_raid", "position", "attack_move",
        "build", "crown", "cancel", "cancel_recruit", "company_action", "deep_action",
        "convert_order", "disband_unit", "retreat", "convert",
        "disengage", "revert_faction", "study", "sell", "toggle_gate",
        "kill", "garrison", "ungarrison", "patrol", "hold", "sortie", "escort",
        "lift", "burrow", "stop", "move", "disguise", "transform", "refocus", "repair",
        "repair_watch", "rally", "recruit", "retrain", "set_orders", "set_beacon", "thorp_job", "relic", "relic_verb", "converter",
        "cart_mode", "siege", "slam", "let_walk", "payload", "payload_answer", "wall_line_goal", "bridge_order",
        "deploy", "triggers", "ping", "diplo", "lobby", "build_at", "march",
        "oath", "edict", "regroup", "follow", "aim", "line_face", "wall_face",
    };

    public static readonly List<string> QUEUE_REPLACING = new List<string> {
        "position", "attack_move", "march", "build", "sell", "move", "patrol", "repair", "disguise",
        "bridge_order", "wall_line_goal", "triggers", "aim", "kill",
        "toggle_gate", "follow", "repair_watch", "ungarrison", "lift", "burrow", "deploy",
    };

    public static readonly List<string> QUEUE_FLAG_TYPES = new List<string> {
        "position", "attack_move", "build", "repair", "wall_line_goal", "move", "patrol",
        "march",
    };

    public static readonly List<string> STEER_ACTIONS = new List<string> { "let_walk", "disengage", "kill", "toggle_gate", "regroup", "haul", "build_setup", "cancel_line" };

    public static readonly List<string> STEER_FREE = new List<string> {
        "lift", "deploy", "siege", "payload", "hold", "stop", "escort", "ping", "retreat", "convert", "relic", "abandon"
    };

    public static readonly List<string> FORMATIONS = new List<string> { "loose", "anchor", "phalanx" };

    public static readonly List<string> STANCES = new List<string> { "active", "defensive" };

    public static readonly List<string> DEPLOY_MODES = new List<string> { "deploy", "pack" };

    public static readonly List<string> CART_MODES = new List<string> { "active", "defensive", "on_track" };

    public static readonly List<string> BEACON_MODES = new List<string> { "released", "grouped" };

    public static readonly List<string> DIPLO_ACTIONS = new List<string> { "propose", "answer", "break_truce", "revise" };

    public static readonly List<string> DIPLO_KINDS = new List<string> { "truce", "alliance" };

    public static readonly List<string> COMPANY_ACTIONS = new List<string> { "rewrite", "withdraw" };

    public static readonly List<string> DEEP_ACTIONS = new List<string> { "relic", "study", "converter" };

    public static readonly List<string> OATH_CHOICES = new List<string> { "still", "realised" };

    public static readonly Godot.GdDict WALL_TOWER = new Godot.GdDict { { "upgrades_to", "wall_fighting_platform" }, { "spawns_equipment", "wall_fighting_platform" } };

    /// The facing a wall line from cell a to cell b gets: the command's own "face" when it carries one, otherwise the
    /// front worked out from the player's walls and home.
    public static long line_face(SimWorld w, SimPlayer p, Godot.GdDict c)
    {
        // The four cell coordinates are read as integers, so a line runs from cell a to cell b.
        // When a equals b it is treated as a single stone.
        var a = new Vec2i(G.I(c[(object)"ax"]), G.I(c[(object)"ay"]));
        var b = new Vec2i(G.I(c[(object)"bx"]), G.I(c[(object)"by"]));
        var flags = new Godot.GdDict();
        var links = new Godot.GdDict();
        var blocked = new Godot.GdDict();
        // collect_walls fills these dictionaries fresh on each call. The writes to mine, front and
        // held below only shape this one query and never touch the world.
        SimWallWalk.collect_walls(w, p.slot, flags, links, blocked);
        var mine = flags.has(p.slot) ? G.D(flags[p.slot]) : new Godot.GdDict();
        var front = links.has(p.slot) ? G.D(links[p.slot]) : new Godot.GdDict();
        var held = blocked.has(p.slot) ? G.D(blocked[p.slot]) : new Godot.GdDict();
        // Dividing by w.cs turns the home position into cell units, so it can be compared with
        // cell coordinates.
        var home = SimWallWalk.home_of(w, p.slot) / w.cs;
        if (a == b)
        {
            // A single cell: treat it as a wall of the player's own and take its preferred front.
            if (G.D(c).has("face")) return WallFront.face_of(a, b, G.I(c["face"]));
            mine[a] = true;
            front[a] = true;
            held.erase(a);
            var fronts = WallFront.fronts_pref(mine, front, home, held);
            // If fronts_pref gives no front for the cell, the fallback points from home to the
            // cell's centre. That centre is the cell plus half a cell on each axis.
            return WallFront.quantize((Vec2)fronts.get(a, new Vec2(a) + new Vec2(0.5, 0.5) - home));
        }
        var face = G.D(c).has("face") ? G.I(c["face"]) : WallFront.default_fs(mine, front, held, home, a, b);
        return WallFront.face_of(a, b, face);
    }

    /// wall_face: reverses the facings of the wall run one owned run stone belongs to, or of the run stones cmd.cells names.
    public static string _wall_face(SimWorld w, SimPlayer p, Godot.GdDict c)
    {
        var b = _own_building(w, p, G.I(c["id"]));
        var picks = new List<SimBuilding>();
        if (G.D(c).has("cells"))
        {
            foreach (var x in G.A(c["cells"]))
            {
                var s = _own_building(w, p, G.I(x));
                // A stone listed twice in cells is picked once, so it is not flipped twice.
                if (s != null && SimWallWalk.is_run(s) && !picks.Contains(s)) picks.Add(s);
            }
        }
        else if (b != null && SimWallWalk.is_run(b)) picks = wall_stretch(w, p, b);
        if (picks.Count == 0) return UiText.T.BAD_TARGET;
        var front = new List<Vec2>();
        // An explicit face (0 or more) wins over the computed front. Stones still on auto take the
        // front the wall walk works out.
        foreach (var f in picks) front.Add(f.face >= 0 ? WallFront.dir(f.face) : w.wallwalk._front_of(f));
        for (int i = 0; i < picks.Count; i++)
        {
            var f = front[i];
            // No front known: the stone turns away from the player's home instead.
            if (f == Vec2.ZERO) f = picks[i].pos - SimWallWalk.home_of(w, p.slot);
            // Negating the front reverses the stone, so it now faces the other side.
            long fs = WallFront.quantize(-f);
            // quantize can return a negative value, and any negative result is stored as facing 6.
            // That keeps face at 0 or more, which later code reads as an explicit facing.
            picks[i].face = fs < 0 ? 6 : fs;
            picks[i].face_auto = false;    // explicit: an autowall's geometry recompute must not put it back
        }
        // Facings changed, so cached fronts are dropped and neighbouring stones see the new ones.
        w.wallwalk.invalidate_fronts();
        return UiText.T.OK;
    }

    /// The run wall_face flips: the owner's unmounted run stones connected through the eight neighbours, facings within
    /// a dot product of 0.5 of the seed's, at most 512 stones.
    public static List<SimBuilding> wall_stretch(SimWorld w, SimPlayer p, SimBuilding seed)
    {
        var air = new Dictionary<Vec2i, SimBuilding>();
        for (int i = 0; i < w.buildings.Count; i++)
        {
            var b = w.buildings[i];
            // Only live, unmounted run stones owned by the player can join the stretch. They are
            // keyed by cell for the neighbour lookup.
            if (b.alive && b.owner == p.slot && SimWallWalk.is_run(b) && !b.mounted) air[b.cell] = b;
        }
        var seedF = seed.face >= 0 ? WallFront.dir(seed.face) : w.wallwalk._front_of(seed);
        var order = new List<SimBuilding> { seed };
        var seen = new HashSet<long> { seed.id };
        // The cap is checked only before each expansion, and one expansion can add up to eight
        // stones.
        for (int i = 0; i < order.Count && order.Count < 512; i++)
        {
            var b = order[i];
            var near = new List<SimBuilding>();
            foreach (var n in WallFront.N8)
                if (air.TryGetValue(b.cell + n, out var k) && !seen.Contains(k.id)) near.Add(k);
            // Neighbours are taken in id order, so the same walls always give the same stretch
            // whatever order N8 lists them in.
            near.Sort((x, y) => x.id.CompareTo(y.id));
            foreach (var k in near)
            {
                var kf = k.face >= 0 ? WallFront.dir(k.face) : w.wallwalk._front_of(k);
                // A neighbour is skipped only when both it and the seed have a known front and the
                // two differ by more than about 60 degrees. When either front is unknown, the
                // neighbour always joins.
                if (seedF != Vec2.ZERO && kf != Vec2.ZERO && kf.dot(seedF) < 0.5) continue;
                seen.Add(k.id);
                order.Add(k);
            }
        }
        return order;
    }

    /// bridge_order's reach: which cells around the line are passable for the player — unexplored and free cells are,
    /// blocked ones are not, buildings only when they don't block or are closed own-team gates or eid gates.
    public static byte[] reachable_mask(SimWorld w, SimPlayer p, List<Vec2i> cells)
    {
        var box = WallReach.window(cells);
        long minx = box[0], miny = box[1], winW = box[2], winH = box[3];
        byte[] seed = new byte[winW * winH];
        var fog = (FogGrid)w.fogs[p.team];
        for (long yy = 0; yy < winH; yy++)
            for (long xx = 0; xx < winW; xx++)
            {
                var c = new Vec2i(minx + xx, miny + yy);
                if (!w.nav.in_bounds(c)) continue;
                bool on;
                long o = w.nav.occupant(c);
                // Unexplored cells count as passable, so the mask never reveals what fog hides.
                if (!fog.is_explored(w.nav.cell_center(c))) on = true;
                else if (o == 0) on = true;
                else if (o < 0) on = false;
                else
                {
                    var x = w.entities.get(o, null) as SimBuilding;
                    // A blocking building lets the player through only when its site is closed and
                    // it is an own-team gate or an eid gate.
                    on = x == null || !x.blocking || (!x.site_open && (x.is_gate && x.team == p.team || x.eid_gate));
                }
                // The seed grid is row-major, with index yy * winW + xx inside the window.
                seed[yy * winW + xx] = on ? (byte)1 : (byte)0;
            }
        return WallReach.mask(minx, miny, winW, winH, seed, cells);
    }

    /// bridge_order: both ends of the line must be usable; every cell must be explored, and only the free ones are built
    /// and paid for.
    public static string _bridge(SimWorld w, SimPlayer p, Godot.GdDict c, Godot.GdDict def, List<Vec2i> cells)
    {
        // Only the two end cells need to be in bounds and open to the team; the inner cells are
        // checked in the loop below.
        foreach (var end in new[] { cells[0], cells[cells.Count - 1] })
            if (!(w.nav.in_bounds(end) && w.nav.occupant(end) != NavGrid.WATER) || w.nav.blocked_cell(p.team, end))
                return UiText.T.BAD_TARGET;
        var fog = (FogGrid)w.fogs[p.team];
        var todo = new List<Vec2i>();
        for (int i = 0; i < cells.Count; i++)
        {
            var cell = cells[i];
            // Any unexplored cell aborts the order before anything is charged.
            if (!fog.is_explored(w.nav.cell_center(cell))) return UiText.T.W_WAIT;
            // Only cells whose occupant equals this marker get a new building. Other cells on the
            // line are skipped and not charged.
            if (w.nav.occupant(cell) == NavGrid.WATER) todo.append(cell);
        }
        if (todo.is_empty()) return UiText.T.OK;    // nothing new: nothing charges
        var cost = new Godot.GdDict();
        var built = build_cost(w, p, G.D(def[(object)"cost"]));
        // The price is per cell: the hero-scaled cost times the number of free cells. For example,
        // 10 wood per piece over 7 free cells charges 70.
        foreach (object k in built.keys()) cost[k] = G.F(built[k]) * todo.size();
        if (!p.can_afford(cost)) return UiText.T.NOT_AFFORD;
        // The whole line is paid up front. Placement below does not refund cells if a placement
        // fails.
        p.pay(cost);
        var uids = new Godot.GdArray();
        for (int i = 0; i < todo.Count; i++) uids.append(w.place_building(p.slot, G.S(c[(object)"kind"]), todo[i], false, false, false, 0));
        // The new sites are handed to the builders named in the command.
        _assign_builders(w, p, c, uids, true);
        return UiText.T.OK;
    }

    /// train: a store's hire goes to the rope; otherwise the building must train the unit, the unit must be unlocked, and
    /// egg, trainer and unique limits apply before as many as fit the queue cap and the purse are queued.
    public static string _train(SimWorld w, SimPlayer p, Godot.GdDict c)
    {
        var order = _order_store(w, G.I(c["id"]));
        // Store buildings are checked first. They belong to a separate owner, so _own_building
        // would reject them.
        if (order != null) return w.rope.hire(p, order, G.S(c["unit"]), G.I(c["n"]));
        var b = _own_building(w, p, G.I(c["id"]));
        if (b == null || !b.built) return UiText.T.BAD_TARGET;
        string key = G.S(c["unit"]);
        if (!G.An(b.def.get("trains", Godot.GdArray.Empty)).has(key)) return UiText.T.CANT_BUILD;
        var def = p.unit_def(key);
        string gate_unlocked = _check_unlocked(p, def);
        if (gate_unlocked != UiText.T.OK) return gate_unlocked;
        var cost = G.D(def["cost"]);
        long n = G.I(c["n"]);
        if (G.B(def.get("ascension_egg", false)))
        {
            string egg = w.air.lair.can_lay(p);
            if (egg != UiText.T.OK) return egg;
            // An egg has its own price and is always trained one at a time, whatever n was asked
            // for.
            cost = w.air.lair.egg_cost(p, cost);
            n = 1;
        }
        if (def.has("trainer"))
        {
            string deny_trainer = SimLegend.can_train(w, p, key, def, _owned(w, p, key));
            if (deny_trainer != UiText.T.OK) return deny_trainer;
        }
        if (def.has("unique"))
        {
            // _owned counts queued entries too, so queued units use up the unique limit just like
            // living ones.
            long left = G.I(def["unique"]) - _owned(w, p, key);
            if (left <= 0) return def.has("succeeds") ? UiText.T.ALREADY_LIVING : UiText.T.ALREADY_OWN_ONE;
            // The count is clamped to what is left. For example, unique 2 with one already owned
            // turns n = 5 into 1.
            n = G.mini(n, left);
        }
        long done = 0;
        // Each unit is paid separately, so a partial order queues as many as fit. For example, 5
        // asked with money for 3 queues 3 and returns OK.
        for (long j = 0; j < n; j++)
        {
            if (b.queue.size() >= G.I(w.rules["pending_build_cap"])) break;
            if (!p.can_afford(cost)) break;
            p.pay(cost);
            double ts = G.F(def["train_time"]);
            b.queue.append(new Godot.GdDict { { "unit", key }, { "build_time", ts }, { "left", ts }, { "cost", cost } });
            done++;
        }
        // When nothing was queued, a full queue is reported before missing money.
        if (done == 0) return b.queue.size() >= G.I(w.rules["pending_build_cap"]) ? UiText.T.QUEUE_FULL : UiText.T.NOT_AFFORD;
        w.bsys.emit_queue(b);
        return UiText.T.OK;
    }

    /// How many of `key` the player owns: live units plus the entries already queued in the player's live buildings.
    public static long _owned(SimWorld w, SimPlayer p, string key)
    {
        long c = 0;
        for (int i = 0; i < w.units.Count; i++) { var u = w.units[i]; if (u.alive && u.owner == p.slot && u.type_key == key) c++; }
        for (int i = 0; i < w.buildings.Count; i++)
        {
            var b = w.buildings[i];
            if (!b.alive || b.owner != p.slot) continue;
            for (int j = 0; j < b.queue.Count; j++) if (G.S(G.D(b.queue[j])["unit"]) == key) c++;
        }
        return c;
    }

    /// The live store building stored under id, or null.
    public static SimBuilding _order_store(SimWorld w, long id)
    {
        var e = w.entities.get(id, null) as SimEntity;
        // Only a live building owned by slot 252 with a store entry counts as a store.
        if (e == null || !e.alive || !(e is SimBuilding) || e.owner != 252 || !e.def.has("store")) return null;
        return (SimBuilding)e;
    }

    /// cancel: a store's hire goes to the rope; "i" with "kind" drops one research entry, "i" alone one queue entry (or,
    /// with "item", every entry of that unit); "kind" alone cancels a tier, the running tech or the age raise; otherwise
    /// a tier, the last queue entry, the last research entry, the running tech or the age raise, in that order.
    public static string _cancel(SimWorld w, SimPlayer p, Godot.GdDict c)
    {
        var order = _order_store(w, G.I(c["id"]));
        // A missing "i" cancels hire index 0.
        if (order != null) return w.rope.cancel_hire(p, order, G.I(c.get("i", 0)));
        var b = _own_building(w, p, G.I(c["id"]));
        if (b == null) return UiText.T.BAD_TARGET;
        if (c.has("i") && G.B(c.get("kind", false)))
        {
            long i = G.I(c["i"]);
            // Out-of-range indices are refused before anything is refunded or removed.
            if (i < 0 || i >= b.research_queue.Count) return UiText.T.BAD_JOB;
            p.refund(G.D(G.D(b.research_queue[(int)i])["cost"]));
            b.research_queue.remove_at(i);
            // Removing an entry may free the research slot, so the next research is started here.
            w.bsys.next_research(b);
        }
        else if (c.has("i"))
        {
            long i = G.I(c["i"]);
            if (i < 0 || i >= b.queue.Count) return UiText.T.BAD_JOB;
            if (G.B(c.get("item", false)))
            {
                // Every queue entry of the same unit goes in one click.
                string ikey = G.S(G.D(b.queue[(int)i])["unit"]);
                // Walking backwards keeps the indices still to be visited valid while entries are
                // removed.
                for (long j = b.queue.size() - 1; j > -1; j--)
                {
                    if (G.S(G.D(b.queue[(int)j])["unit"]) != ikey) continue;
                    p.refund(G.D(G.D(b.queue[(int)j])["cost"]));
                    b.queue.remove_at(j);
                }
            }
            else
            {
                p.refund(G.D(G.D(b.queue[(int)i])["cost"]));
                b.queue.remove_at(i);
            }
        }
        else if (G.B(c.get("kind", false)))
        {
            // A tier cancel takes priority. If it succeeds, the handler returns at once and
            // emit_queue below is not reached.
            if (SimTowerTiers.cancel(w, p, b)) return UiText.T.OK;
            if (b.research_tech != "")
            {
                p.refund(b.research_cost);
                b.research_tech = "";
                b.research_remaining = 0.0;
                w.bsys.next_research(b);
            }
            else if (b.research_age > 0)
            {
                p.refund(b.research_cost);
                b.research_age = 0;
            }
            else
            {
                return UiText.T.NOTHING_TO_CANCEL;
            }
        }
        else
        {
            // Outside the explicit branches the order is fixed: tier, newest queue entry, newest
            // research entry, running tech, then the age raise.
            if (SimTowerTiers.cancel(w, p, b))
            {
                return UiText.T.OK;
            }
            if (!b.queue.is_empty())
            {
                // pop_back removes the newest entry, so the last thing queued is the first to be
                // refunded.
                var it = G.D(b.queue.pop_back());
                p.refund(G.D(it["cost"]));
            }
            else if (!b.research_queue.is_empty())
            {
                var it = G.D(b.research_queue.pop_back());
                p.refund(G.D(it["cost"]));
            }
            else if (b.research_tech != "")
            {
                p.refund(b.research_cost);
                b.research_tech = "";
                b.research_remaining = 0.0;
            }
            else if (b.research_age > 0)
            {
                p.refund(b.research_cost);
                b.research_age = 0;
            }
            else
            {
                return UiText.T.NOTHING_TO_CANCEL;
            }
        }
        // This is reached only after something was actually cancelled. Error returns above leave
        // the queue untouched and do not re-emit it.
        w.bsys.emit_queue(b);
        return UiText.T.OK;
    }

    /// age: the keep starts researching the next age if it is idle, enough buildings are completed for the age's
    /// required height and the cost is paid.
    public static string _age(SimWorld w, SimPlayer p)
    {
        var b = _own_building(w, p, p.keep_id);
        if (b == null || !b.built) return UiText.T.BAD_TARGET;
        // Only an idle keep may start an age; a running tech also blocks it.
        if (b.research_age > 0 || b.research_tech != "") return UiText.T.NOTHING_TO_CANCEL;
        var ad = w.data.age_def(p.age + 1);
        if (ad.is_empty()) return UiText.T.BAD_COMMAND;
        // The height check counts completed buildings. A missing requires or age_height entry
        // means 0, so the check passes.
        if (w.completed_buildings(p.slot) < G.I(G.Dn(ad.get("requires", Godot.GdDict.Empty)).get("age_height", 0L))) return UiText.T.NEED_HIGHER_TOWER;
        var cost = G.Dn(ad.get("cost", new Godot.GdDict()));
        if (!p.can_afford(cost)) return UiText.T.NOT_AFFORD;
        p.pay(cost);
        b.research_age = p.age + 1;
        // research_total keeps the full duration and research_remaining counts down from it.
        b.research_total = G.F(ad["seconds"]);
        b.research_remaining = b.research_total;
        // The paid cost is stored so that a later cancel refunds exactly what was paid.
        b.research_cost = cost;
        w.bsys.emit_queue(b);
        return UiText.T.OK;
    }

    /// The cost scaled by the player's hero multiplier, each amount rounded; unchanged when the multiplier is 1.
    public static Godot.GdDict build_cost(SimWorld w, SimPlayer p, Godot.GdDict cost)
    {
        // Without versus data the multiplier is 1, and the cost dictionary is returned as it is,
        // not copied.
        double m = w.versus != null ? w.versus.heroes.herrin_mult(p.slot, "boar") : 1.0;
        if (m == 1.0) return cost;
        var built = new Godot.GdDict();
        // Each amount is rounded. For example, 100 at a multiplier of 0.85 becomes 85.
        foreach (object k in cost.keys()) built[k] = G.roundf(G.F(cost[k]) * m);
        return built;
    }

    /// crown: refused in co-op or with crown victory off, before the minimum age, without the crown site, or while a
    /// crown is already running; otherwise the keep-scaled cost is paid and the crown starts.
    public static string _crown(SimWorld w, SimPlayer p)
    {
        if (w.is_coop()) return UiText.T.NO_CROWN;
        if (!w.crown_victory) return UiText.T.CROWN_OFF;
        var crown = G.D(w.rules["crown"]);
        if (p.age < G.I(crown["min_age"])) return UiText.T.TOO_EARLY;
        var site = w.site(G.S(crown["site"]));
        // The crown site must exist and be held by the player's team.
        if (site.is_empty() || G.I(site[ait.akl.Ep()]) != p.team) return UiText.T.NOT_HOME_CASTLE;
        if (!w.match_rules.crown.is_empty()) return UiText.T.CROWN_CHANGING;
        var cost = new Godot.GdDict();
        foreach (object k in G.D(crown["cost"]).keys())
            cost[k] = G.roundf(G.F(G.D(crown["cost"])[k]) * G.F(G.D(p.defs["keep"]).get("claim_cost_mult", 1.0)));
        if (!p.can_afford(cost)) return UiText.T.NOT_AFFORD;
        p.pay(cost);
        w.match_rules.start_crown(p.team);
        return UiText.T.OK;
    }

    /// Refunds a building site's cost: in full before any progress, the unbuilt part when absorbed, otherwise the rules'
    /// refund rate of the unbuilt part; the owner is told what came back.
    public static void _refund_site(SimWorld w, SimPlayer p, SimBuilding b, bool absorb = false)
    {
        // For example, with a cost of 200 and progress 0.4: unbuilt parts give 1.0 (200), absorb
        // gives 0.6 (120), and the default rate of 0.75 gives 0.45 (90).
        double frac = b.progress <= 0.0 ? 1.0 : absorb ? 1.0 - b.progress : G.F(w.rules.get("refund_mult", 0.75)) * (1.0 - b.progress);
        var refund = new Godot.GdDict();
        var full = G.Dn(b.def.get("cost", new Godot.GdDict()));
        foreach (object k in full.keys())
        {
            // Amounts are floored, so refunds never exceed the share. Amounts that come to zero
            // are left out of the refund and the message.
            double q = G.floorf(G.F(full[k]) * frac);
            if (q > 0) refund[k] = q;
        }
        p.refund(refund);
        w.emit_slot(p.slot, new Godot.GdDict { { "type", "resources_returned" }, { "id", b.id }, { "x", b.pos.x }, { "y", b.pos.y }, { "resources", refund } });
    }
}
