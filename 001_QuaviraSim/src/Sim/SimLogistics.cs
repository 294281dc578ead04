/*
 * Runs the economy's hauling: outpost stock moved by carts in a four-state cycle, dropped loot
 * piles that units carry to stores, and hoard piles made from a player's stock that rival
 * plunderers raid. update is the per-tick driver: it rebuilds lost carts whose cooldown has
 * passed, drains piles, broadcasts hoard rows and sends outpost status on an interval. update_cart
 * and update_looter advance one unit per call. All records live in dictionaries keyed by entity id
 * (outposts, carts, loot, plunder, _loot_at), which on_building_complete, on_killed and
 * on_dismissed create and clear as entities appear and go. Outpost stock and cart ids, pile
 * amounts and plunder homes are folded into the state hash.
 */
namespace Quavira.Sim.Sim;
using static Quavira.Sim.Godot.G;
using System.Collections.Generic;
using Quavira.Sim.Godot;

// ---------------------------------------------------------------- outposts
//
// Outposts are resource sites with their own stock. Each outpost owns a cart
// that loads from that stock, drives to the nearest main store of the
// resource, unloads into the owner's stockpile and drives back. A lost cart
// is rebuilt after a cooldown for `cart_cost`. Carts fight back when a tech
// grants them an attack.
//
// Loot piles are dropped resources that units carry home. Hoards are piles a
// player's stock is turned into; enemy plunderers can be sent to raid them.

public class SimLogistics {
    /// <summary>
    /// Re-reads the "hoard" section of the logistics config on each access; an empty section makes
    /// open_hoard do nothing.
    /// </summary>
    public GdDict hcfg => D(cfg.get("hoard", new GdDict()));
/// <summary>
/// The value under "hoard" is the slot of the player whose stock made the pile, which is how own
/// and enemy hoards are told apart.
/// </summary>
public static bool is_hoard(GdDict pile) => pile.has("hoard");
    /// <summary>
    /// Turns a player's stock of each configured resource into hoard piles placed around that
    /// player's main stores, then announces the spoils publicly.
    /// </summary>
    public void open_hoard(SimPlayer p) {
        GdDict home = hcfg; if (home.is_empty() || w.finished) return;
        bool contest = false;
        // A hoard is only made while at least one other undefeated player remains to contest it.
        for (int j = 0; j < w.players.Count; j++) if (w.players[j].slot != p.slot && !w.players[j].defeated) contest = true;
        if (!contest) return;
        // carry_frac is the share of stock that goes into piles; max_denom is the smallest amount
        // worth piling, used both per pile and per resource.
        double frac = F(home.get("carry_frac", 1.0)); long denom = I(home.get("max_denom", 10L)); GdArray resources = G.A(home.get("resources", new GdArray()));
        var stored = new GdDict(); Vec2 sum = Vec2.ZERO; long made = 0;
        for (int i = 0; i < resources.Count; i++) {
            // The small epsilon keeps a product such as 0.5 × 200 that lands just under 100 from
            // flooring to 99.
            string res = S(resources[i]); double avail = p.stock(res); long total = floori(avail * frac + 0.0001); if (total <= 0) continue;
            var mains = new List<SimBuilding>();
            for (int bi = 0; bi < w.buildings.Count; bi++) { var b = w.buildings[bi]; if (b.alive && b.built && b.owner == p.slot && is_main_store(b, res)) mains.Add(b); }
            // The total is split evenly over the player's main stores of this resource; with none,
            // count is 1 and the pile goes to the start position.
            long count = maxi(mains.Count, 1); long per = total / count;
            // Shares smaller than max_denom collapse into one pile: total 25 over 3 stores with
            // max_denom 10 gives per 8, so a single pile of 25 is made.
            if (per < denom) { count = 1; per = total; }
            // A resource whose total is below max_denom is skipped and its stock stays with the
            // player.
            if (total < denom) continue;
            // The whole available stock is withdrawn while only total is placed in piles, so with
            // carry_frac below 1 the remainder is not returned.
            p.add_stock(res, -avail); stored[res] = total;
            for (long k = 0; k < count; k++) {
                // The first pile takes the rounding remainder: total 25 over 2 stores gives per
                // 12, so piles of 13 and 12.
                long amt = k == 0 ? total - per * (count - 1) : per;
                // Indexing mains by k stays in range because count is either mains.Count or 1.
                Vec2 anchor = mains.Count > 0 ? mains[(int)k].pos : _start_pos(p);
                // Piles sit just outside the store: half its width plus main_radius, or 2 plus
                // main_radius around a start position.
                double radius = (mains.Count > 0 ? mains[(int)k].rect.size.x * 0.5 : 2.0) + F(home.get("main_radius", 1.8));
                // The direction depends on the resource index i, so different resources' piles
                // around the same store land at different angles.
                Vec2 pos = anchor + new Vec2(DetMath.cos(i * 1.047 + 0.4), DetMath.sin(i * 1.047 + 0.4)) * radius;
                // keep the pile inside the map
                Vec2 ws = w.map.world_size(); pos = new Vec2(clampf(pos.x, 1.0, ws.x - 1.0), clampf(pos.y, 1.0, ws.y - 1.0));
                // "initial" is kept beside "amount" because hoard decay and the hoard broadcast
                // both use the starting size.
                long id = w._new_id(); loot[id] = new GdDict { {"id",id}, {"res",res}, {"amount",(double)amt}, {"pos",pos}, {"t",w.tick}, {"owner",p.slot}, {"hoard",p.slot}, {"initial",(double)amt} };
                sum += pos; made++;
            }
        }
        // The spoils event carries the average pile position; resetting _hoard_sig makes
        // _emit_hoards treat the next step as a change and rebroadcast.
        if (made == 0) return; sum /= (double)made; _hoard_sig = -1;
        w.emit_public(new GdDict { {"t","spoils"}, {"owner",p.slot}, {"stored",stored}, {"x",sum.x}, {"y",sum.y} });
    }
    /// <summary>
    /// Uses the centre of the player's start cell when the map defines one, otherwise the middle of
    /// the world.
    /// </summary>
    public Vec2 _start_pos(SimPlayer p) { return w.map.starts.has(p.slot) ? w.map.cell_center((Vec2i)w.map.starts[p.slot]) : w.map.world_size() * 0.5; }
/// <summary>
/// How much a unit can lift from a hoard pile in one grab; zero means it cannot take from hoards.
/// </summary>
public double hoard_capacity(SimUnit u) {
        // Owner 254 and slots outside the player list get nothing.
        if (u.owner == 254 || u.owner < 0 || u.owner >= w.players.Count) return 0.0;
        if (u.is_cart) {
            // Outpost carts and trade carts are excluded; other carts, such as plunderers spawned
            // by send_plunder, get the cart capacity scaled by the owner's carry research.
            if (carts.has(u.id) || w.trade.carts.has(u.id)) return 0.0;
            return F(hcfg.get("cart_capacity", 100.0)) * tech_mult(w.players[(int)u.owner], "carry", "");
        }
        // Workers get unit_capacity; every other unit gets zero.
        return u.is_worker ? F(hcfg.get("unit_capacity", 15.0)) : 0.0;
    }
    /// <summary>
    /// Ordinary loot piles and hoards use separate capacity rules.
    /// </summary>
    public double pile_capacity(SimUnit u, GdDict pile) { return is_hoard(pile) ? hoard_capacity(u) : loot_capacity(u); }
    /// <summary>
    /// Only live units owned by the slot count, so dead entries still left in plunder do not take
    /// up the cap.
    /// </summary>
    public long active_plunder(long slot) {
        long n = 0; foreach (var id in plunder.keys()) if (w.entities.get(id, null) is SimUnit u && u.alive && u.owner == slot) n++;
        return n;
    }
    /// Pay for plunderers that set out from a home structure to loot an enemy hoard pile.
    public string send_plunder(SimPlayer p, long pile_id, long n) {
        GdDict home = hcfg; GdDict pile = Dn(loot.get(pile_id, new GdDict()));
        // Rejects missing piles, ordinary loot piles and the player's own hoard.
        if (pile.is_empty() || !is_hoard(pile) || I(pile["hoard"]) == p.slot) return "bad_target";
        string unit = S(home.get("unit", "cart"));
        if (!w.data.units.has(unit)) return "bad_target";
        // The request is cut to the cap minus plunderers already out: cap 6 with 4 active turns a
        // request of 5 into 2.
        long remaining = I(home.get("plunder_scout_cap", 6L)) - active_plunder(p.slot); n = mini(n, remaining);
        if (n <= 0) return "plunder_war_band_cap";
        // Prefer structures marked as plunder homes; otherwise the keep or a
        // main store of the pile's resource, whichever is nearest.
        Vec2 goal = (Vec2)pile["pos"]; SimBuilding origin = null; double best = double.PositiveInfinity;
        // The second pass runs only when the first found no plunder_home structure; in each pass
        // the structure nearest the pile wins.
        for (int pass = 0; pass < 2 && origin == null; pass++) for (int i = 0; i < w.buildings.Count; i++) { var b = w.buildings[i];
            if (!b.alive || !b.built || b.owner != p.slot) continue;
            bool ok = pass == 0 ? B(b.def.get("plunder_home", false)) : b.id == p.keep_id || is_main_store(b, S(pile["res"])); double d = b.pos.distance_to(goal);
            if (ok && d < best) { origin = b; best = d; }
        }
        if (origin == null) return "no_structure";
        GdDict cost = D(home.get("unit_cost", new GdDict())); long made = 0;
        // Spawning stops at the first unaffordable unit. Each plunderer is flagged as a cart so
        // hoard_capacity gives it cart capacity, remembers its origin in plunder, and is ordered
        // straight at the pile; i spreads the spawn points.
        for (long i = 0; i < n && p.can_afford(cost); i++) { p.pay(cost); SimUnit u = w.spawn_unit(p.slot, unit, w.find_spawn_point(origin, p.team, i)); u.is_cart = true; plunder[u.id] = origin.id; order_loot(u, pile_id); made++; }
        // Reached only when not even one plunderer could be paid for, so nothing was spent.
        if (made == 0) return "insufficient_resources";
        w.emit_slot(p.slot, new GdDict { {"t","cache_plunder"}, {"n",made}, {"pile",pile_id}, {"x",origin.pos.x}, {"y",origin.pos.y} });
        return "";
    }
    /// Point a looter at the nearest enemy hoard pile within reach of its last pickup.
    public bool _hoard_retarget(SimUnit u) {
        if (!_loot_at.has(u.id) && !plunder.has(u.id)) return false;
        double radius = F(hcfg.get("retarget_radius", 25.0));
        // The search is centred on the last hoard pickup when one is known, otherwise on the unit
        // itself.
        Vec2 center = _loot_at.has(u.id) ? (Vec2)_loot_at[u.id] : u.pos;
        long best = 0; double best_d = radius;
        // Candidates are hoards of other players within retarget_radius that this unit can carry
        // from; the nearest wins.
        foreach (var id in loot.keys()) { GdDict pile = D(loot[id]); if (!is_hoard(pile) || I(pile["hoard"]) == u.owner || pile_capacity(u, pile) <= 0.0) continue;
            double dist = ((Vec2)pile["pos"]).distance_to(center); if (dist < best_d) { best = I(id); best_d = dist; } }
        // Id 0 stands for nothing found; the stored pickup point is dropped so the unit stops
        // searching.
        if (best == 0) { _loot_at.erase(u.id); return false; }
        u.loot_id = best; u.loot_t = 0.0; return true;
    }
    /// Walk a plunderer back to its home structure (or the keep) and remove it there.
    public bool _plunder_home(SimUnit u) {
        if (!plunder.has(u.id)) return false;
        SimBuilding omen = w.entities.get(I(plunder[u.id]), null) as SimBuilding;
        // If the origin structure is gone or changed hands, the owner's keep is used instead.
        if (omen == null || !omen.alive || omen.owner != u.owner) omen = w.entities.get(w.players[(int)u.owner].keep_id, null) as SimBuilding;
        // With no home left, or once within reach of it, the plunderer is removed outright along
        // with its plunder and pickup entries.
        if (omen == null || !omen.alive || omen.edge_distance(u.pos) - u.radius <= _interact + 0.5) { plunder.erase(u.id); _loot_at.erase(u.id); _despawn(u); return true; }
        u.activity = 1; w.ai.follow(u, omen.closest_point(u.pos)); return true;
    }
    /// <summary>
    /// Hoards keep their full amount for grace_seconds, then lose decay_rate of their initial size
    /// per minute: initial 200 at 0.01 drains 2 per minute. Ids below 0.5 go into gone for the
    /// caller to erase.
    /// </summary>
    public void _decay_hoard(GdDict l, GdArray gone, object id) {
        GdDict home = hcfg;
        if (w.tick - I(l["t"]) <= I(F(home.get("grace_seconds", 60.0)) * w.tick_rate)) return;
        l["amount"] = F(l["amount"]) - F(l["initial"]) * F(home.get("decay_rate", 0.01)) / 60.0 * w.dt;
        if (F(l["amount"]) < 0.5) gone.append(id);
    }
    /// <summary>
    /// Broadcasts every hoard pile at most once per emit step, skipping steps where nothing changed
    /// except for a periodic resend.
    /// </summary>
    public void _emit_hoards() { // exact, batched hoard presence; rebroadcast only on material change
        // emit_seconds 2 at 20 ticks per second gives a step of 40 ticks; the step is at least 1.
        long step = maxi(I(F(hcfg.get("emit_seconds", 2.0)) * w.tick_rate), 1); if (w.tick % step != 0) return;
        GdArray rows = new GdArray(); long sig = 0;
        foreach (var id in loot.keys()) { GdDict l = D(loot[id]); if (!is_hoard(l)) continue;
            // Each row is id, hoard owner, resource, rounded amount, rounded initial size and
            // position.
            long amount = roundi(F(l["amount"])); Vec2 p = (Vec2)l["pos"]; rows.append(GdArray.Of(I(id), I(l["hoard"]), S(l["res"]), amount, roundi(F(l["initial"])), p.x, p.y));
            // The signature folds ids and rounded amounts, so a pile changing by less than half a
            // unit does not trigger a resend.
            sig = sig * 31 + I(id) * 7 + amount; }
        // Nothing goes out while there are no hoards and an empty list was already sent; an
        // unchanged list is still resent every fifth step.
        if (rows.is_empty() && _hoard_sig == 0) return; if (sig == _hoard_sig && w.tick % (step * 5) != 0) return;
        // After the last hoard disappears one empty list is sent, then the signature becomes 0 so
        // later empty steps stay quiet.
        _hoard_sig = rows.is_empty() ? 0 : sig; w.emit_public(new GdDict { {"t","hoard"}, {"rows",rows} });
    }

// ------------------------------ state
public Quavira.Sim.Godot.GdDict plunder = new Quavira.Sim.Godot.GdDict();
/// <summary>
/// Maps a unit id to the position of its last hoard pickup, the centre used by _hoard_retarget.
/// </summary>
public GdDict _loot_at = new Quavira.Sim.Godot.GdDict();
public SimWorld w = null;
public Quavira.Sim.Godot.GdDict cfg = new Quavira.Sim.Godot.GdDict();
/// <summary>
/// Unit type spawned as an outpost cart; an empty key means no carts are spawned.
/// </summary>
public string cart_key = "";
/// <summary>
/// Building id to record: stock, cart id (0 when none), refresh tick (-1 when no rebuild is
/// pending), parked flag, switch (preferred store id) and status (the last sent message shape).
/// </summary>
public Quavira.Sim.Godot.GdDict outposts = new Quavira.Sim.Godot.GdDict();
/// <summary>
/// Cart unit id to state: home outpost, Cart state, unload timer, idle seconds, destination store
/// and trip count. Trade carts have no entry here.
/// </summary>
public Quavira.Sim.Godot.GdDict carts = new Quavira.Sim.Godot.GdDict();
/// <summary>
/// Pile id to record: resource, amount, position, tick of creation or last top-up, owner, and for
/// hoards the "hoard" slot and "initial" amount.
/// </summary>
public Quavira.Sim.Godot.GdDict loot = new Quavira.Sim.Godot.GdDict();
/// <summary>
/// Indexed by the Cart state values, so both must keep the same order.
/// </summary>
public static readonly List<string> CART_STATE_NAMES = new List<string>{"load","drive","unload","back"};
public static class Cart { public const long LOAD=0, DRIVE=1, UNLOAD=2, BACK=3; }
/// <summary>
/// Type id written into snapshot rows for every pile.
/// </summary>
public long loot_type_id = -1;
/// <summary>
/// Signature of the last hoard broadcast; 0 after an empty one.
/// </summary>
public long _hoard_sig = 0;
    /// <summary>
    /// Config values read once in the constructor.
    /// </summary>
    public double _interact, _loaded_mult, _loot_speed;
    public long _status_interval, _refresh_interval;
    // Tech stat multipliers, memoised per player: multipliers change only when
    // research completes, so the per-cart/per-structure/per-status value is a
    // cached lookup.
    public Quavira.Sim.Godot.GdDict _tech_cache = new Quavira.Sim.Godot.GdDict();
    /// <summary>
    /// Reads the logistics rules once; changes to them after construction are only seen by code
    /// that reads cfg directly.
    /// </summary>
    public SimLogistics(SimWorld world) {
        w = world;
        cfg = D(w.rules.get("logistics", new GdDict()));
        _interact = F(w.rules["interact_range"]);
        _loaded_mult = F(cfg.get("loaded_move_mult", 1.0));
        _loot_speed = F(cfg.get("loot_speed_mult", 1.0));
        _status_interval = maxi(I(cfg.get("status_ticks", 10L)), 1);
        // Status goes out every status_ticks and is forced on ticks divisible by both intervals:
        // 10 and 100 force every 100 ticks, while a refresh value that is not a multiple of the
        // status value forces less often.
        _refresh_interval = maxi(I(cfg.get("refresh_ticks", 100L)), _status_interval);
        loot_type_id = w.data.type_id("hoard_loot");
        // The first unit definition flagged "cart" in the unit table's iteration order becomes the
        // cart type.
        foreach (var ukey in w.data.units.keys())
            if (B(D(w.data.units[ukey]).get("cart", false))) {
                cart_key = S(ukey); break;
            }
    }

    // ------------------------------ outposts

    public static bool is_outpost(SimBuilding b) { return b.def.has("logistics"); }
    /// <summary>
    /// A main store is a non-outpost building that lists the resource among its provisions.
    /// </summary>
    public static bool is_main_store(SimBuilding b, string res) {
        return !b.def.has("logistics") && G.A(b.def.get("resource_provision", GdArray.Empty)).Has(res);
    }
    /// <summary>
    /// Outposts handle the first resource they provide; "" when they provide none.
    /// </summary>
    public static string outpost_res(SimBuilding b) {
        GdArray prov = G.A(b.def.get("resource_provision", new GdArray()));
        return prov.is_empty() ? "" : S(prov[0]);
    }
        /// Combined economy multiplier from the player's research: the product
        /// of mult over every completed tech's grants matching stat/resource.
    public double tech_mult(SimPlayer p, string stat, string res="") {
        // Players without research skip the cache entirely.
        if (p.techs.is_empty()) return 1.0;
        GdDict rec = D(_tech_cache.get(p.slot, new GdDict()));
        if (I(rec.get("n", -1L)) != p.techs.size()) {   // new research completed
            rec = new GdDict { {"n",(long)p.techs.size()}, {"mults",new GdDict()} }; _tech_cache[p.slot] = rec;
        }
        // Each stat and resource pair is cached separately, with "" as the resource for unscoped
        // lookups.
        string key = stat + "|" + res;
        GdDict mults = D(rec["mults"]);
        if (mults.has(key)) return F(mults[key]);
        double m = 1.0;
        foreach (var tid in p.techs.keys()) {
            GdArray gs = G.A(D(w.data.techs.get(tid, GdDict.Empty)).get("grants", new GdArray()));
            for (int i = 0; i < gs.Count; i++) { GdDict g = D(gs[i]);
                if (S(g.get("stat", "")) != stat) continue;
                // With a resource given, grants without a "res" key match too and grants for other
                // resources are skipped; with "" every grant of the stat counts. Two matching
                // grants of 1.2 and 1.5 give 1.8.
                if (res != "" && S(g.get("res", res)) != res) continue;
                m *= F(g.get("mult", 1.0));
            }
        }
        mults[key] = m; return m;
    }
    /// <summary>
    /// Takes the first non-empty cart_attack among the player's techs in iteration order; several
    /// escort techs are not combined.
    /// </summary>
    public GdDict cart_attack(SimPlayer p) { // an escort tech grants carts an attack
        foreach (var tid in p.techs.keys()) {
            GdDict atk = D(D(w.data.techs.get(tid, GdDict.Empty)).get("cart_attack", new GdDict()));
            if (!atk.is_empty()) return atk;
        }
        return new GdDict();
    }
    public double gather_mult(SimPlayer p, string res) { return tech_mult(p, "gather_mult", res); }
    /// <summary>
    /// Defaults to 300, scaled by the owner's logistics_capacity research.
    /// </summary>
    public double capacity(SimBuilding b) {                            // the outpost's scaled stock cap
        return F(D(b.def["logistics"]).get("capacity", 300L)) * tech_mult(w.players[(int)b.owner], "logistics_capacity");
    }
    /// <summary>
    /// Defaults to 100 per trip, scaled by the owner's carry research.
    /// </summary>
    public double cart_capacity(SimBuilding b) {
        return F(D(b.def["logistics"]).get("carry", 100L)) * tech_mult(w.players[(int)b.owner], "carry");
    }

    /// <summary>
    /// Outposts without a record read as empty.
    /// </summary>
    public double stock_of(SimBuilding b) {
        return F(D(outposts.get(b.id, GdDict.Empty)).get("stock", 0.0));
    }
    /// <summary>
    /// An outpost accepts cargo only while it has a record and stock is more than 0.5 below
    /// capacity: cap 300 with stock 299.6 refuses.
    /// </summary>
    public bool accepts(SimBuilding b) { // room for more than 0.5
        if (!is_outpost(b)) return true;
        GdDict rec = D(outposts.get(b.id, new GdDict()));
        return !rec.is_empty() && F(rec["stock"]) < capacity(b) - 0.5;
    }

    // ----------------------------- loot piles

    public double loot_capacity(SimUnit u) {
        // Carts and owner 254 cannot take from ordinary piles.
        if (u.is_cart || u.owner == 254) return 0.0;
        // A value on the unit's own definition overrides the per-class table.
        if (u.def.has("loot_capacity")) return F(u.def["loot_capacity"]);
        // the class with the highest cap wins
        GdDict caps = D(cfg.get("loot_capacity", new GdDict()));
        double c = 0.0;
        for (int i = 0; i < u.classes.Count; i++) { object k = u.classes[i];
            c = maxf(c, F(caps.get(k, 0.0))); }
        return c;
    }
    public double loot_speed_mult() { return _loot_speed; }
    // --------------------------- snapshot rows & sync

    public long fill_bits(SimBuilding b) {
        // stock level 0..7 (0 empty, 7 full), shifted into the control bits
        GdDict rec = D(outposts.get(b.id, new GdDict()));
        if (rec.is_empty()) return 0;
        // Level is the stock fraction scaled to 7 and rounded up, with capacity floored at 1:
        // stock 100 of 300 gives 2.33, level 3, returned as 48. Any positive stock shows at least
        // level 1.
        long level = clampi(ceili(F(rec["stock"]) / maxf(capacity(b), 1.0) * 7.0), 0L, 7L);
        return level << 4;
    }

    // ------------------------------ tick

    public void update() {
        // Rebuilds run before decay and broadcasts, so a cart respawned this tick already appears
        // in the status sent this tick.
        _rebuild_carts();
        _decay_loot();
        _emit_hoards();
        if (w.tick % _status_interval == 0) _emit_status(w.tick % _refresh_interval == 0);
    }

    /// A finished outpost gets its record and its first cart.
    public void on_building_complete(SimBuilding b) {
        // One record per building; the owner must be a real player slot because spawning indexes
        // the player list.
        if (is_outpost(b) && !outposts.has(b.id) && b.owner < w.players.Count) {
            outposts[b.id] = new GdDict { {"stock",0.0}, {"cart",0L}, {"refresh",-1L},
                {"parked",false}, {"switch",0L}, {"status",""} };
            _spawn_cart(b);
        }
    }

    public SimUnit _spawn_cart(SimBuilding b) {
        if (cart_key == "") return null;
        SimPlayer p = w.players[(int)b.owner];
        // The outpost id is passed as the spawn-point index.
        SimUnit u = w.spawn_unit(b.owner, cart_key, w.find_spawn_point(b, p.team, b.id));
        u.is_cart = true; u.order = 9;
        carts[u.id] = new GdDict {
            {"home",b.id}, {"state",Cart.LOAD}, {"unload",0.0}, {"idle",0.0},
            {"dest",0L}, {"trips",0L}
        };
        GdDict rec = D(outposts[b.id]);
        // Clearing refresh marks that no rebuild is pending for this outpost.
        rec["cart"] = u.id; rec["refresh"] = -1L;
        return u;
    }

    public void _rebuild_carts() {
        foreach (var id in outposts.keys()) { GdDict rec = D(outposts[id]);
            // Skipped while the outpost has a cart, no rebuild is pending or the cooldown tick is
            // still ahead.
            if (I(rec["cart"]) != 0 || I(rec["refresh"]) < 0 || w.tick < I(rec["refresh"])) continue;
            SimBuilding b = w.entities.get(id, null) as SimBuilding;
            if (b == null || !b.alive) continue;
            SimPlayer p = w.players[(int)b.owner];
            GdDict cost = D(cfg.get("cart_cost", new GdDict()));
            // A defeated or unaffordable owner keeps the pending rebuild, so it is retried each
            // tick until the cost can be paid.
            if (p.defeated || !p.can_afford(cost)) continue;
            p.pay(cost); _spawn_cart(b);
            w.emit_slot(b.owner, new GdDict { {"t","new_cart"}, {"home",b.id}, {"x",b.pos.x}, {"y",b.pos.y} });
        }
    }

    public void _decay_loot() {
        if (loot.is_empty()) return;
        // Grace is converted to ticks and the drain to an amount per tick.
        long grace = I(F(cfg.get("loot_grace_sec", 150.0)) * w.tick_rate);
        double drain = F(cfg.get("loot_decay_per_sec", 0.5)) * w.dt;
        GdArray gone = new GdArray();
        foreach (var id in loot.keys()) { GdDict l = D(loot[id]);
            // Hoards use their own grace and decay rule.
            if (is_hoard(l)) { _decay_hoard(l, gone, id); continue; }
            if (w.tick - I(l["t"]) <= grace) continue;
            l["amount"] = F(l["amount"]) - drain;
            if (F(l["amount"]) < 0.5) gone.append(id);
        }
        // Piles are erased after the loop rather than while iterating the dictionary.
        for (int i = 0; i < gone.Count; i++) loot.erase(gone[i]);
    }

    // ------------------------------ carts
    /// One cart's day: where the tick updater puts it (or lets the
    /// trader run it; a parked one halts here).
    public void update_cart(SimUnit u) {
        GdDict rec = D(carts.get(u.id, new GdDict()));
        if (rec.is_empty()) { // trader property: its own state machine
            if (w.trade.update_cart(u)) return;
            // When the trader does not handle the unit it just stands idle.
            u.activity = 0; return;
        }
        SimPlayer p = w.players[(int)u.owner];
        SimBuilding b = w.entities.get(I(rec["home"]), null) as SimBuilding;
        GdDict orec = D(outposts.get(I(rec["home"]), new GdDict()));
        bool gone = b == null || !b.alive || orec.is_empty();
        // Multiplies into the unit's speed_buff: cart_speed research, times loaded_move_mult while
        // carrying.
        u.speed_buff *= tech_mult(p, "cart_speed") * (u.carry > 0 ? _loaded_mult : 1.0);
        // Defence runs before the parked check, so parked carts still fire.
        _cart_defend(u, p);
        if (gone) { // the source site fell: wind up at once, hauling or not
            // An empty cart with no home is removed at once; a loaded one drives its cargo to a
            // store first and is removed on the first call after unloading.
            if (u.carry <= 0.001) { _despawn(u); return; }
            // A cart already unloading finishes its timer instead of restarting the drive.
            if (I(rec["state"]) != Cart.UNLOAD) rec["state"] = Cart.DRIVE;
        } else if (B(orec["parked"])) {
            u.activity = 0; return;
        }
        long st = I(rec["state"]);
        switch (st) {
            case Cart.LOAD: _cart_load(u, rec, orec, b); break;
            case Cart.DRIVE: _cart_drive(u, rec, orec, b); break;
            // The unload timer counts down in seconds; the hand-over happens on the tick it
            // reaches zero.
            case Cart.UNLOAD: u.activity = 0; rec["unload"] = F(rec["unload"]) - w.dt;
                if (F(rec["unload"]) <= 0.0) _cart_unload(u, rec, p); break;
            case Cart.BACK:
                // Arriving home resets the idle clock that _cart_load uses to decide when to leave
                // with a partial load.
                if (_near(u, b)) { rec["state"] = Cart.LOAD; rec["idle"] = 0.0; u.clear_path(); }
                else { u.activity = 1; w.ai.follow(u, b.closest_point(u.pos)); }
                break;
        }
    }

    /// <summary>
    /// Contact test shared by cart states: edge distance minus the cart's radius within interact
    /// range plus a 0.6 margin.
    /// </summary>
    public bool _near(SimUnit u, SimBuilding b) { return b.edge_distance(u.pos) - u.radius <= _interact + 0.6; }

    /// Loading: fill from the site's stock, then head for a store once full
    /// (or after idling long enough with a minimum load).
    public void _cart_load(SimUnit u, GdDict c, GdDict rec, SimBuilding home) {
        // A cart away from home walks back before it can load.
        if (!_near(u, home)) { u.activity = 1; w.ai.follow(u, home.closest_point(u.pos)); return; }
        double cap = cart_capacity(home); string res = outpost_res(home);
        // An empty cart takes on the outpost's resource.
        if (u.carry <= 0.001) { u.carry = 0.0; u.carry_res = res; }
        double @ref = maxf(F(cfg.get("load_ref_rate", 3.0)), 0.1);
        // The fill rate is capacity / load_ref_rate per second, limited by stock and free room:
        // capacity 100, rate 3 and 0.05 s ticks load about 1.67 per tick.
        double loaded = minf(minf(F(rec["stock"]), cap - u.carry), cap / @ref * w.dt);
        u.activity = 0;                                       // idle pose until the fill actually ticks
        if (loaded > 0.0) {
            rec["stock"] = F(rec["stock"]) - loaded; u.carry += loaded; u.activity = 3;
        }
        // Idle time counts every tick spent loading at home, not only ticks without stock.
        c["idle"] = F(c["idle"]) + w.dt;
        // A cart leaves full, or after refresh_idle_sec with at least min_load; with no store
        // available it keeps waiting.
        if (u.carry >= cap - 0.001 || (F(c["idle"]) >= F(cfg.get("refresh_idle_sec", 20.0)) && u.carry >= F(cfg.get("min_load", 25L)))) {
            SimBuilding drop = _pick_store(home.pos, res, u.owner, I(rec["switch"]));
            if (drop != null) { c["state"] = Cart.DRIVE; c["dest"] = drop.id; u.clear_path(); }
        }
    }

    /// Driving: to the chosen drop, near enough to unload on contact.
    public void _cart_drive(SimUnit u, GdDict c, GdDict rec, SimBuilding home) {
        // The destination is re-checked every tick, since the store may have been destroyed,
        // captured or changed.
        SimBuilding drop = w.entities.get(I(c["dest"]), null) as SimBuilding;
        if (drop == null || !drop.alive || !drop.built || drop.owner != u.owner || !is_main_store(drop, u.carry_res)) {
            // A new store is searched from the outpost if it still stands, otherwise from the
            // cart's position.
            Vec2 from = home != null && home.alive ? home.pos : u.pos;
            drop = _pick_store(from, u.carry_res, u.owner, I(rec.get("switch", 0L)));
            if (drop == null) { u.activity = 0; return; }
            c["dest"] = drop.id; u.clear_path();
        }
        // Contact starts the unload timer of unload_sec.
        if (_near(u, drop)) { c["state"] = Cart.UNLOAD; c["unload"] = F(cfg.get("unload_sec", 3.0)); u.clear_path(); }
        else { u.activity = 4; w.ai.follow(u, drop.closest_point(u.pos)); }
    }

    /// Unloading: hand over the cargo and start the next run.
    public void _cart_unload(SimUnit u, GdDict c, SimPlayer p) {
        // Cargo goes to the owner's stockpile and is added to the per-resource "carried" stat.
        if (u.carry_res != "" && u.carry > 0.0) {
            p.add_stock(u.carry_res, u.carry);
            GdDict d = D(p.stats.get("carried", new GdDict()));
            d[u.carry_res] = F(d.get(u.carry_res, 0.0)) + u.carry; p.stats["carried"] = d;
        } u.carry = 0.0; u.carry_res = "";
        // The trip counts as done at hand-over, before the drive back.
        c["state"] = Cart.BACK; c["trips"] = I(c["trips"]) + 1; u.clear_path();
    }

    /// The nearest main store for a resource, with the rules'
    /// preferred target first (the re-command case).
    public SimBuilding _pick_store(Vec2 from, string res, long owner, long target) {
        // A switch target from command is used only while it is alive, built, owned and stores
        // this resource; otherwise the nearest such store by edge distance is chosen, or null.
        if (target != 0) { SimBuilding t = w.entities.get(target, null) as SimBuilding;
            if (t != null && t.alive && t.built && t.owner == owner && is_main_store(t, res)) return t; }
        SimBuilding best = null; double bd = double.PositiveInfinity;
        for (int i = 0; i < w.buildings.Count; i++) { var b = w.buildings[i];
            if (!b.alive || !b.built || b.owner != owner || !is_main_store(b, res)) continue;
            double d = b.edge_distance(from);
            if (d < bd) { best = b; bd = d; }
        }
        return best;
    }

    public void _cart_defend(SimUnit u, SimPlayer p) {
        // Carts attack only once their cooldown is spent and the owner has an escort tech.
        if (u.cooldown > 0.0 || p.techs.is_empty()) return;
        GdDict atk = cart_attack(p);
        if (atk.is_empty()) return;
        SimEntity t = w.find_nearest_enemy(u, F(atk.get("range", 6.0)), false, false, true, false);
        // Only visible units are shot at; other entities are ignored.
        if (!(t is SimUnit) || !w.visible_to_team(u.team, t)) return;
        u.cooldown = F(atk.get("cooldown", 2.0));
        w.deal_damage(t, atk, new GdDict(), u.owner, u.id, null);
    }

    /// <summary>
    /// Removes the cart record and the entity without a death, so no on_killed handling or loot
    /// drop follows.
    /// </summary>
    public void _despawn(SimUnit u) {                 // removes the unit outright, leaving no trace
        carts.erase(u.id); u.alive = false; u.hp = 0.0; w.entities.erase(u.id);
    }

    /// `ids` holds cart ids and outpost ids. `mode` is "parked" | "drive" | "dest".
    public string command(SimPlayer p, GdArray ids, string mode, long store_id) {
        GdArray rows = new GdArray();
        for (int i = 0; i < ids.Count; i++) {
            object id = ids[i];
            SimEntity e = w.entities.get(id, null) as SimEntity;
            if (e == null || !e.alive || e.owner != p.slot) continue;
            long home = 0;
            // A selected cart stands for its home outpost, so selecting a cart and its outpost
            // changes one record once.
            if (e is SimUnit && carts.has(e.id)) home = I(D(carts[e.id])["home"]);
            else if (e is SimBuilding && outposts.has(e.id)) home = (long)e.id;
            if (home != 0 && outposts.has(home) && !rows.Has(outposts[home])) rows.append(outposts[home]);
        }
        if (rows.is_empty()) return "no cart";
        // Any own, finished non-outpost with provisions passes here; whether it stores the
        // outpost's resource is only checked when _pick_store uses it. A store id of 0 clears the
        // preference.
        if (mode == "dest" && store_id != 0) { // the target must be an own, finished main store
            SimBuilding t = w.entities.get(store_id, null) as SimBuilding;
            if (t == null || !t.alive || !t.built || t.owner != p.slot || t.def.has("logistics") || G.A(t.def.get("resource_provision", GdArray.Empty)).is_empty()) return "bad target";
        }
        for (int i = 0; i < rows.Count; i++) { GdDict rec = D(rows[i]);
            switch (mode) {
                case "parked": rec["parked"] = true; break;
                case "drive": rec["parked"] = false; break;
                case "dest": rec["switch"] = store_id; break;
            }
            // Clearing the last sent shape makes the next status pass send this outpost's message.
            rec["status"] = ""; // re-commanded: the next status message goes out
        }
        return "";
    }

    // ------------------------------ loot piles

    public void spawn_loot(string res, double amount, Vec2 pos, long owner) {
        // Drops whole units of a resource at pos, topping up nearby piles before making new ones;
        // fractions are floored away.
        long total = floori(amount + 0.0001);
        if (total <= 0 || res == "") return;
        long stack_cap = maxi(I(cfg.get("stack_cap", 250L)), 1);
        double merge = F(cfg.get("merge_radius", 2.0));
        // top up a nearby pile of the same resource first
        foreach (var id in loot.keys()) { GdDict l = D(loot[id]);
            // Only ordinary piles of the same resource within merge_radius and below stack_cap are
            // topped up.
            if (!is_hoard(l) && veq(l["res"], res) && ((Vec2)l["pos"]).distance_to(pos) <= merge && I(l["amount"]) < stack_cap) {
                long add = mini(total, stack_cap - I(l["amount"]));
                // Topping up restarts the pile's decay grace.
                l["amount"] = F(l["amount"]) + add; l["t"] = w.tick;
                total -= add;
                if (total <= 0) return;
            }
        }
        long n = 0;
        Vec2 ws = w.map.world_size();
        while (total > 0) {
            long amt = mini(total, stack_cap);
            // The first new pile sits at pos and later ones are spread 1.4 away at angles that
            // change with n. 600 with stack_cap 250 and nothing to merge makes piles of 250, 250
            // and 100.
            Vec2 off = n == 0 ? Vec2.ZERO : new Vec2(DetMath.cos(n * 2.4), DetMath.sin(n * 2.4)) * 1.4;
            Vec2 p2 = pos + off; p2 = new Vec2(clampf(p2.x, 1.0, ws.x - 1.0), clampf(p2.y, 1.0, ws.y - 1.0));
            long id2 = w._new_id();
            loot[id2] = new GdDict { {"id",id2}, {"res",res}, {"amount",(double)amt}, {"pos",p2}, {"t",w.tick}, {"owner",owner} };
            total -= amt; n++;
        }
    }

    // ------------------------------ looters

    public void order_loot(SimUnit u, long pile_id) {
        // Clears the unit's current AI order before the loot order is set.
        w.ai.reset_order(u);
        u.order = 10; u.loot_id = pile_id; u.loot_t = 0.0;
    }

    /// <summary>
    /// Looters shuttle between a pile and a store, taking one grab per trip.
    /// </summary>
    public void update_looter(SimUnit u) {
        SimPlayer p = w.players[(int)u.owner];
        if (u.returning) { _return_load(u, p); return; }
        GdDict pile = D(loot.get(u.loot_id, new GdDict()));
        // Only an empty-handed unit whose pile is gone looks for another hoard.
        if (pile.is_empty() && u.carry <= 0.001 && _hoard_retarget(u)) pile = D(loot.get(u.loot_id, new GdDict()));
        if (pile.is_empty()) {                        // already looted away: carry what we've got home
            u.loot_id = 0;
            // loot_carry marks cargo picked from piles, so only such cargo is carried home here.
            if (u.carry > 0.001 && u.loot_carry) { u.returning = true; u.clear_path(); }
            else { if (_plunder_home(u)) return; u.order = 0; u.activity = 0; }
            return;
        }
        double cap = pile_capacity(u, pile);
        if (cap <= 0.0) { u.order = 0; u.loot_id = 0; return; } // can't carry anything
        // A unit holding another resource, or already full, delivers first.
        if (u.carry > 0.001 && (u.carry_res != S(pile["res"]) || u.carry >= cap - 0.001)) {
            u.returning = true; u.clear_path(); return;
        }
        Vec2 goal = (Vec2)pile["pos"];
        double dist = u.pos.distance_to(goal) - u.radius;
        if (dist > _interact) {
            u.activity = 1; u.loot_t = 0.0;
            // If follow returns true while the unit is still more than one unit beyond interact
            // range, the order is dropped as unreachable.
            if (w.ai.follow(u, goal, 0.3) && u.pos.distance_to(goal) - u.radius > _interact + 1.0) { // unreachable: idle out
                u.order = 0; u.loot_id = 0;
            }
            return;
        }
        u.activity = 3; u.facing = DetMath.angle(goal - u.pos);
        u.loot_t += w.dt;
        // Each grab takes loot_time seconds of standing at the pile.
        if (u.loot_t < F(cfg.get("loot_time", 1.5))) return;
        u.loot_t = 0.0;
        if (u.carry <= 0.001) { u.carry = 0.0; u.carry_res = S(pile["res"]); }
        // One grab takes as much as fits, limited by what the pile holds.
        double take = minf(F(pile["amount"]), cap - u.carry);
        pile["amount"] = F(pile["amount"]) - take;
        u.carry += take;
        u.loot_carry = true; // one deposit credits 'looted' (vs resource seizure counted as 'carried')
        // Remembering the hoard position lets the unit seek a nearby hoard after delivering.
        if (is_hoard(pile)) _loot_at[u.id] = (Vec2)pile["pos"];
        // A pile under 0.5 is removed at once so no one walks to a near-empty pile.
        if (F(pile["amount"]) < 0.5) loot.erase(u.loot_id);
        u.returning = true; u.clear_path();
    }

    public void _return_load(SimUnit u, SimPlayer p) {
        // Loot prefers the already-chosen drop; if that no longer accepts this
        // cargo, a normal dropoff is searched, and for loot any main store of
        // the resource as a last resort.
        u.activity = 4;
        // Nothing to deliver: the unit stops returning and its loot flag is cleared.
        if (u.carry <= 0.001 || u.carry_res == "") { u.returning = false; u.carry = 0.0; u.loot_carry = false; return; }
        SimBuilding drop = w.entities.get(u.dropoff_id, null) as SimBuilding;
        // The remembered drop stays valid only while it is alive, built, owned, stores this
        // resource and, for outposts, has room.
        bool valid = drop != null && drop.alive && drop.built && drop.owner == u.owner && G.A(drop.def.get("resource_provision", GdArray.Empty)).Has(u.carry_res) && accepts(drop);
        if (!valid) {
            drop = w.find_dropoff(p, u.carry_res, u.pos);
            // Only loot falls back to any main store when the regular dropoff search finds
            // nothing.
            if (drop == null && u.loot_carry) drop = _any_store(p, u.carry_res, u.pos);
            if (drop == null) { u.activity = 0; return; }
            u.dropoff_id = drop.id;
        }
        if (drop.edge_distance(u.pos) - u.radius <= _interact) {
            // A partial deposit leaves returning set, so the next call searches for another drop.
            if (deposit(u, drop, p)) u.returning = false;        // carrying the rest? keep returning
            u.clear_path();
        } else w.ai.follow(u, drop.pos);
    }

    /// <summary>
    /// Nearest live, built main store of the player for this resource, by edge distance.
    /// </summary>
    public SimBuilding _any_store(SimPlayer p, string res, Vec2 from) {
        SimBuilding best = null; double bd = double.PositiveInfinity;
        for (int i = 0; i < w.buildings.Count; i++) { var b = w.buildings[i];
            if (!b.alive || !b.built || b.owner != p.slot || !is_main_store(b, res)) continue;
            double d = b.edge_distance(from);
            if (d < bd) { best = b; bd = d; }
        }
        return best;
    }

    /// Hand over the carry — to the stockpile via a store, or into an
    /// outpost's stock up to its capacity. Returns true when the hold is empty.
    public bool deposit(SimUnit u, SimBuilding drop, SimPlayer p) {
        // Empty holds count as delivered and clear the loot flag.
        if (u.carry_res == "" || u.carry <= 0.0) { u.carry = 0.0; u.loot_carry = false; return true; }
        string res = u.carry_res; double amt = u.carry;
        if (is_outpost(drop)) {
            GdDict rec = D(outposts.get(drop.id, new GdDict()));
            // An outpost without a record takes nothing, so the unit keeps its cargo.
            if (rec.is_empty()) { amt = 0.0; }   // outpost was orphaned
            else {
                // Outposts take only up to free room: cap 300, stock 280 and carry 50 deposit 20
                // and leave 30.
                amt = minf(amt, maxf(capacity(drop) - F(rec["stock"]), 0.0));
                rec["stock"] = F(rec["stock"]) + amt;
            }
        } else { p.add_stock(res, amt); }
        if (amt > 0.0) {
            // Loot credits the "looted" stat and emits an event; other cargo adds to "carried".
            if (u.loot_carry) {
                p.stats["looted"] = F(p.stats.get("looted", 0.0)) + amt;
                w.emit_slot(p.slot, new GdDict { {"t","looted"}, {"res",res}, {"n",roundi(amt)},
                    {"x",drop.pos.x}, {"y",drop.pos.y}, {"logistics",is_outpost(drop)} });
            } else {
                GdDict d = D(p.stats["carried"]);
                d[res] = F(d.get(res, 0.0)) + amt;
            }
        }
        u.carry -= amt;
        if (u.carry <= 0.001) { u.carry = 0.0; u.loot_carry = false; u.dropoff_id = 0; return true; }
        // The drop was full, so it is forgotten and the unit idles until a later pass picks
        // another.
        u.dropoff_id = 0; u.activity = 0; // drop full: next store or outpost on a later pass
        return false;
    }

    // ------------------------------ deaths & ending

    public void on_killed(SimEntity e, long killer_owner) {
        // Cleans up logistics state for a killed cart, looter or outpost, dropping part of what it
        // held as loot.
        if (e is SimUnit) {
            SimUnit u = e as SimUnit;
            if (carts.has(u.id)) { // a destroyed cart: stop feeding the outpost
                GdDict c = D(carts[u.id]); carts.erase(u.id);
                GdDict rec = D(outposts.get(I(c["home"]), new GdDict()));
                // The rebuild is started only when this cart is still the outpost's registered
                // cart.
                if (!rec.is_empty() && I(rec["cart"]) == u.id) {
                    rec["cart"] = (long)0;
                    // Rebuild cooldown until this tick; after that the tick
                    // check in _rebuild_carts pays and re-spawns the cart.
                    rec["refresh"] = w.tick + I(F(cfg.get("rebuild_sec", 25.0)) * w.tick_rate);
                    rec["status"] = ""; // the outpost's next message shows the countdown
                }
                // A killed cart drops cart_drop_on_kill of its load, floored: 100 carried at 0.75
                // drops 75.
                long dropped = floori(u.carry * F(cfg.get("cart_drop_on_kill", 0.75)) + 0.0001);
                if (dropped > 0) spawn_loot(u.carry_res, dropped, u.pos, u.owner);
                if (u.owner < w.players.Count) { SimPlayer vp = w.players[(int)u.owner];
                    vp.stats["carts_lost"] = I(vp.stats.get("carts_lost", 0L)) + 1;
                    w.emit_slot(u.owner, new GdDict { {"t","cart_lost"}, {"x",u.pos.x}, {"y",u.pos.y}, {"res",u.carry_res}, {"n",dropped} });
                } if (killer_owner >= 0 && killer_owner < w.players.Count && killer_owner != u.owner) {
                    SimPlayer kp = w.players[(int)killer_owner];
                    kp.stats["carts_killed"] = I(kp.stats.get("carts_killed", 0L)) + 1;
                    if (dropped > 0) w.emit_slot(killer_owner, new GdDict { {"t","cart_captured"}, {"x",u.pos.x}, {"y",u.pos.y}, {"res",u.carry_res}, {"n",dropped} });
                }
            } else if (u.loot_carry && u.carry > 0.0) {
                // Looters drop their whole load.
                spawn_loot(u.carry_res, u.carry, u.pos, u.owner);    // loot dies with the looter
            } plunder.erase(u.id); _loot_at.erase(u.id);
            u.carry = 0.0; u.loot_carry = false;
        } else if (e is SimBuilding && outposts.has(e.id)) {
            SimBuilding b = e as SimBuilding; GdDict rec = D(outposts[b.id]);
            outposts.erase(b.id);
            // part of the stock drops as loot beside the ruin
            long total = floori(F(rec["stock"]) * F(cfg.get("outpost_loot_frac", 0.5)) + 0.0001);
            if (total > 0) spawn_loot(outpost_res(b), total, b.pos + new Vec2(0.0, b.rect.size.y * 0.5 + 1.0), b.owner);
        }
    }

    /// <summary>
    /// A dismissed cart starts the same rebuild as a killed one but drops nothing and records no
    /// loss; its cargo is discarded.
    /// </summary>
    public void on_dismissed(SimUnit u) {
        if (carts.has(u.id)) {
            GdDict c = D(carts[u.id]); carts.erase(u.id);
            GdDict rec = D(outposts.get(I(c["home"]), new GdDict()));
            if (!rec.is_empty() && I(rec["cart"]) == u.id) {
                rec["cart"] = (long)0; rec["refresh"] = w.tick + I(F(cfg.get("rebuild_sec", 25.0)) * w.tick_rate);
                rec["status"] = ""; // the next cart will show in the outpost's status
            }
        } plunder.erase(u.id); _loot_at.erase(u.id);
        u.carry = 0.0; u.loot_carry = false;
    }

    // ------------------------------ status messages → each outpost's owner

    /// What the client needs to draw an outpost panel, as plain data.
    public GdDict status_msg(SimBuilding b, GdDict rec) {
        GdDict m = new GdDict { {"t","outpost"}, {"home",b.id}, {"stock",I(F(rec["stock"]))},
            {"cap",I(capacity(b))}, {"cart",I(rec["cart"])}, {"parked",B(rec["parked"])},
            {"switch",I(rec["switch"])}, {"cap_cart",I(cart_capacity(b))} };
        GdDict c = D(carts.get(I(rec["cart"]), new GdDict()));
        if (!c.is_empty()) { // cart on duty
            m["state"] = CART_STATE_NAMES[(int)I(c["state"])]; m["dest"] = I(c["dest"]); m["trips"] = I(c["trips"]); }
        else if (I(rec["refresh"]) >= 0) { // rebuilding: the tick the next cart is due
            // refresh_in holds the absolute tick the rebuild is due, not a count of remaining
            // ticks.
            m["refresh_in"] = I(rec["refresh"]); m["cart_cost"] = cfg.get("cart_cost", new GdDict()); }
        return m;
    }

    /// <summary>
    /// Builds a string form of a message for change detection; wrapping strings in a marker keeps a
    /// string apart from a number with the same text.
    /// </summary>
    static string _shape(object v) {
        if (v is GdDict) { System.Text.StringBuilder s = new System.Text.StringBuilder("{"); var d=(GdDict)v; foreach (KeyValuePair<object,object> kv in d) s.Append(_shape(kv.Key)).Append(':').Append(_shape(kv.Value)).Append(','); return s.Append('}').ToString(); }
        if (v is GdArray) { System.Text.StringBuilder s = new System.Text.StringBuilder("["); var a=(GdArray)v; for (int i=0;i<a.Count;i++) s.Append(_shape(a[i])).Append(','); return s.Append(']').ToString(); }
        var x = v as string; if (x != null) return "\u0001"+x+"\u0001"; return str(v);
    }
    /// <summary>
    /// Sends an outpost's status to its owner when its shape differs from the last sent one, or on
    /// every outpost when forced.
    /// </summary>
    public void _emit_status(bool force) {
        foreach (var id in outposts.keys()) {
            SimBuilding b = w.entities.get(id, null) as SimBuilding;
            // Outposts whose building entity is no longer in the world are skipped.
            if (b == null) continue;
            GdDict rec = D(outposts[id]);
            GdDict m = status_msg(b, rec);
            string shape = _shape(m); // send only on change (plus the periodic refresh)
            if (!force && shape == S(rec["status"])) continue;
            rec["status"] = shape;
            w.emit_slot(b.owner, m);
        }
    }

    // ------------------------------ batched sync plumbing (Sim boundary)

    /// Stream loot piles and return the updated row count.
    public long write_rows(List<byte> buf, long n, GdDict index, long team, FogGrid fog) {
        // Appends one row per pile visible through the team's fog, at offsets 14 apart, and
        // records each pile's offset in index.
        foreach (var id in loot.keys()) {
            GdDict l = D(loot[id]); Vec2 p = (Vec2)l["pos"];
            if (!fog.is_visible(p)) continue; // fog hides loot like anything else
            long ri = w.data.resource_keys.find(S(l["res"]), 0L);
            // The resource index plus one goes into the control bits: index 2 gives 48.
            long cb = (ri + 1) << 4;
            // Owner is capped at 255 and amount clamped to 1..255, so piles above 255 show as 255.
            Quavira.Sim.Shared.Protocol.write_row(buf, n * 14, I(id), loot_type_id, mini(I(l["owner"]), 255), p, 0.0, 1.0, cb, clampi(roundi(F(l["amount"])), 1L, 255L));
            index[I(id)] = n * 14; n++;
        }
        return n;
    }

    /// State hash
    public void hash_into(List<double> f) {
        // fold in behaviour state too
        foreach (var ok in outposts.keys()) { f.Add(F(ok)); f.Add(F(D(outposts[ok])["stock"])); f.Add(F(D(outposts[ok])["cart"])); }
        foreach (var lk in loot.keys()) { f.Add(F(lk)); f.Add(F(D(loot[lk])["amount"])); }
        foreach (var pk in plunder.keys()) { f.Add(F(pk)); f.Add(F(plunder[pk])); }
    }

    /// Debug overview: one line per outpost with its cart, nearby workers
    /// and the distance to its store.
    public string debug_summary() {
        // Workers counted are the owner's live workers within 25 units of the outpost; ret counts
        // those whose dropoff is this outpost.
        List<string> rows = new List<string>();
        foreach (var ok in outposts.keys()) {
            SimBuilding b = w.entities.get(ok, null) as SimBuilding;
            if (b == null) continue;
            GdDict rec = D(outposts[ok]);
            GdDict c = D(carts.get(I(rec["cart"]), new GdDict()));
            SimUnit cu = w.entities.get(I(rec["cart"]), null) as SimUnit;
            SimBuilding drop = _pick_store(b.pos, outpost_res(b), b.owner, I(rec["switch"]));
            long workers = 0, returning = 0;
            for (int i = 0; i < w.units.Count; i++) { var u = w.units[i];
                if (u.alive && u.owner == b.owner && Quavira.Sim.Godot.G.B(u.def.get("is_worker", false)) && u.pos.distance_to(b.pos) < 25.0) {
                    workers++; if (u.dropoff_id == b.id) returning++; }
            }
            // dstore is the distance from the outpost to the store it would pick now, or -1 when
            // there is none.
            rows.Add(fmt("  outpost o%d %s built=%s ret=%d/%d stock=%.0f cart=%s carry=%.0f trips=%d dstore=%.1f", new object[]{b.owner,b.type_key,str(b.built),returning,workers,F(rec["stock"]),c.is_empty() ? "-" : CART_STATE_NAMES[(int)I(c["state"])],cu!=null?cu.carry:0.0,I(c.get("trips",0L)),drop!=null?drop.edge_distance(b.pos):-1.0}));
        }
        return string.Join("\n", rows);
    }
}
