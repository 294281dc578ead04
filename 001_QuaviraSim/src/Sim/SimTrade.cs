/*
 * Runs inter-player trade in the simulation. Each player has a market where one lot of a resource
 * is sold for or bought with gold; prices drift with each trade and recover toward a base. One-off
 * convoys of cart units carry goods to another player's store, and standing routes keep carts
 * shuttling between a market building and a merchant post for gold. trade, ship and set_target
 * return an empty string on success or a reason key. update recovers prices, maintains routes and
 * pushes market messages, while update_cart and on_killed handle each cart's step and death.
 * Prices sit in the price array by player slot, and convoy and route state sit in carts and routes
 * by unit id; hash_into feeds all of it out.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
    /// <summary>
    /// res/sim/sim_trade.gd — inter-player trade: per-player market, transport losses, cart goods.
    /// </summary>
    public class SimTrade
    {
        /// <summary>
        /// World whose rules, players, buildings, entities, sites and tick clock every method
        /// reads.
        /// </summary>
        public SimWorld w = null;
        /// <summary>
        /// The rules' "market" section: per-resource prices (base, lot), spread, floor, ceiling,
        /// margins, recovery rate and index interval.
        /// </summary>
        public GdDict mcfg = new GdDict();
        /// <summary>
        /// The rules' "supply" section: cart unit, allowed goods, per-cart capacity, limits,
        /// cooldown, losses and timing for convoys.
        /// </summary>
        public GdDict scfg = new GdDict();
        /// <summary>
        /// Empty means convoys and routes are off: ship refuses with invalid_target and
        /// routes_update returns at once.
        /// </summary>
        public string unit_key = "";
        /// <summary>
        /// One dictionary per player slot, from resource name to current mid price; the index
        /// matches w.players because the constructor fills it slot by slot.
        /// </summary>
        public GdArray price = new GdArray();
        /// <summary>
        /// Convoy state by cart unit id: owner and dest slots, carry, target store id "to", back
        /// flag, best distance so far, "since" tick of last progress, and hold timer.
        /// </summary>
        public GdDict carts = new GdDict();
        /// <summary>
        /// Player slot to the tick of its last successful ship, for the send cooldown.
        /// </summary>
        public GdDict last_send = new GdDict();
        /// <summary>
        /// Per slot, true when a price moved by a trade; set by _move_price, cleared in update
        /// after a market message goes out.
        /// </summary>
        public GdArray _dirty = new GdArray();
        /// <summary>
        /// Per slot, the last sent price signature, so the periodic check in update only re-sends
        /// when rounded gold values change.
        /// </summary>
        public GdArray _sig = new GdArray();
        /// <summary>
        /// Standing-route cart state by unit id: market_id, post (a site index), back flag, gold
        /// paid per trip, hold, best and since.
        /// </summary>
        public GdDict routes = new GdDict();
        /// <summary>
        /// Market building id to the tick before which routes_update won't replace its route carts;
        /// set when a route cart is killed.
        /// </summary>
        public GdDict route_due = new GdDict();
        /// <summary>
        /// Market building id to a manually chosen merchant-post site index; with no entry the
        /// nearest post is used.
        /// </summary>
        public GdDict route_target = new GdDict();

        /// <summary>
        /// Builds one price table per player, each resource starting at its "base" (100 when
        /// missing), with dirty set so the first update sends every slot a market message.
        /// </summary>
        public SimTrade(SimWorld world)
        {
            w = world;
            mcfg = G.D(GdDictExtensions.get(w.rules, "market", new GdDict()));
            scfg = G.D(GdDictExtensions.get(w.rules, "supply", new GdDict()));
            // cart kind unit (optional — with none, no carts; the market still trades).
            unit_key = G.S(GdDictExtensions.get(scfg, "cart_unit", ""));
            // A configured cart_unit missing from the unit data is blanked, which turns carts off
            // instead of spawning an unknown unit.
            if (!GdDictExtensions.has(w.data.units, unit_key)) unit_key = "";
            var prices = G.D(GdDictExtensions.get(mcfg, "prices", new GdDict()));
            for (int slot = 0; slot < w.players.Count; slot++)
            {
                var m = new GdDict();
                foreach (var r in prices.keys()) m[G.S(r)] = G.F(GdDictExtensions.get(G.D(prices[r]), "base", 100L));
                price.append(m);
                _dirty.append(true);
                _sig.append("");
            }
        }

        /// <summary>
        /// A resource is tradeable only when it has an entry under the market "prices" config.
        /// </summary>
        public bool tradeable(string res) => GdDictExtensions.has(G.D(GdDictExtensions.get(mcfg, "prices", GdDict.Empty)), res);
        /// <summary>
        /// Indexes the slot's table directly, so the good must be present; trade checks tradeable
        /// first.
        /// </summary>
        public double price_of(long slot, string good) => G.F(G.D(price[(int)slot])[good]);
        public long lot(string res) => G.I(GdDictExtensions.get(G.D(GdDictExtensions.get(G.D(GdDictExtensions.get(mcfg, "prices", GdDict.Empty)), res, new GdDict())), "lot", 100L));
        public double @base(string res) => G.F(GdDictExtensions.get(G.D(GdDictExtensions.get(G.D(GdDictExtensions.get(mcfg, "prices", GdDict.Empty)), res, new GdDict())), "base", 100L));
        /// <summary>
        /// Gold paid for selling one lot: mid × sell_margin × tech rate, plus 0.0001 against float
        /// error before G.floori. With mid 100, default margin 0.75 and rate 1.0 the value is
        /// 75.0001.
        /// </summary>
        public static long sell_gold(GdDict cfg, double mid, double rate) => G.floori(mid * G.F(GdDictExtensions.get(cfg, "sell_margin", 0.75)) * rate + 0.0001);
        /// <summary>
        /// Gold charged for buying one lot: mid × buy_margin ÷ rate, with rate held at 0.01 or more
        /// so it never divides by zero, minus 0.0001 before G.ceili. With mid 100, default 1.75 and
        /// rate 1.0 the value is 174.9999; with the defaults, buying costs more than selling
        /// returns.
        /// </summary>
        public static long buy_gold(GdDict cfg, double mid, double rate) => G.ceili(mid * G.F(GdDictExtensions.get(cfg, "buy_margin", 1.75)) / G.maxf(rate, 0.01) - 0.0001);

        // ---- the market ----

        public bool has_market(SimPlayer p)
        {
            // True as soon as any alive, built building of this player has market set in its def.
            for (int i = 0; i < w.buildings.Count; i++)
            {
                var b = w.buildings[i];
                if (b.alive && b.built && b.owner == p.slot && G.B(GdDictExtensions.get(b.def, "market", false))) return true;
            }
            return false;
        }

        /// <summary>
        /// Swaps one lot of a resource against gold at the player's own prices; exactly one side
        /// must be gold. Returns "" on success or a reason key, changing nothing on refusal.
        /// </summary>
        public string trade(SimPlayer p, string give, string take)
        {
            if (!has_market(p)) return "build_place_error_reason_no_market"; // you trade at YOUR market
            // Rejects swapping a good for itself and barter between two non-gold goods.
            if (give == take || (give != "gold" && take != "gold")) return "market_refused";
            string res = give == "gold" ? take : give;
            if (!tradeable(res)) return "market_refused";
            // The player's market_rate tech multiplier raises sell proceeds and lowers buy cost.
            double rate = G.F(GdDictExtensions.get(G.D(p.defs["tech_rates"]), "market_rate", 1.0));
            double lot_ = lot(res);
            // Each lot moves the price by spread × base: base 100 with the default 0.03 gives 3.0
            // per trade, down on a sell and up on a buy.
            double spread = @base(res) * G.F(GdDictExtensions.get(mcfg, "spread", 0.03));
            // The market stats block is made on first use and written back, so later trades add to
            // the same dictionaries.
            var stats = G.D(GdDictExtensions.get(p.stats, "market", new GdDict {
                { "sold", new GdDict() }, { "bought", new GdDict() },
                { "gold_earned", 0.0 }, { "gold_spent", 0.0 } }));
            p.stats["market"] = stats;
            if (take == "gold")  // SELL
            {
                // Selling needs a full lot in stock, with a 0.0001 tolerance for float error.
                if (G.F(GdDictExtensions.get(p.res, res, 0.0)) + 0.0001 < lot_) return "not_enough_gold";
                // Gold is priced before _move_price runs, so a trade never pays the price it
                // itself causes.
                long gold = sell_gold(mcfg, price_of(p.slot, res), rate);
                p.res[res] = G.F(p.res[res]) - lot_;
                p.res["gold"] = G.F(p.res["gold"]) + gold;
                _move_price(p.slot, res, -spread);
                G.D(stats["sold"])[res] = G.F(GdDictExtensions.get(G.D(stats["sold"]), res, 0.0)) + lot_;
                stats["gold_earned"] = G.F(stats["gold_earned"]) + gold;
            }
            else                 // BUY
            {
                // Buying also uses the pre-move price; the gold check follows because the cost
                // depends on it.
                long gold = buy_gold(mcfg, price_of(p.slot, res), rate);
                if (G.F(GdDictExtensions.get(p.res, "gold", 0.0)) + 0.0001 < gold) return "not_enough_gold";
                p.res["gold"] = G.F(p.res["gold"]) - gold;
                p.res[res] = G.F(GdDictExtensions.get(p.res, res, 0.0)) + lot_;
                _move_price(p.slot, res, spread);
                G.D(stats["bought"])[res] = G.F(GdDictExtensions.get(G.D(stats["bought"]), res, 0.0)) + lot_;
                stats["gold_spent"] = G.F(stats["gold_spent"]) + gold;
            }
            return "";
        }

        /// <summary>
        /// Shifts one price and clamps it to [floor × base, ceiling × base]; defaults 0.35 and 3.0
        /// give 35 to 300 for base 100. It marks the slot dirty so update sends a message.
        /// </summary>
        public void _move_price(long slot, string good, double delta)
        {
            double b = @base(good);
            var prices = G.D(price[(int)slot]);
            prices[good] = G.clampf(G.F(prices[good]) + delta, b * G.F(GdDictExtensions.get(mcfg, "floor", 0.35)), b * G.F(GdDictExtensions.get(mcfg, "ceiling", 3.0)));
            _dirty[(int)slot] = true;
        }

        /// <summary>
        /// Moves every price toward its base by base × recover_per_min / 60 × dt per call, stopping
        /// at the base. With the default 0.05, dt 0.1 and base 100 the step is about 0.0083, which
        /// is 5 gold per simulated minute. No dirty flag is set, so this drift reaches clients only
        /// through the periodic signature check in update.
        /// </summary>
        public void _recover()
        {
            double f = G.F(GdDictExtensions.get(mcfg, "recover_per_min", 0.05)) / 60.0 * w.dt;
            for (int slot = 0; slot < price.Count; slot++)
            {
                var prices = G.D(price[slot]);
                foreach (var r in prices.keys())
                {
                    double b = @base(G.S(r));
                    double g = G.F(prices[r]);
                    if (g < b) prices[r] = G.minf(g + b * f, b);
                    else if (g > b) prices[r] = G.maxf(g - b * f, b);
                }
            }
        }

        public GdDict market_msg(long slot)
        {
            var prices = new GdDict();
            var pc = G.D(price[(int)slot]);
            // Prices go out snapped to 0.01.
            foreach (var r in pc.keys()) prices[r] = G.snappedf(G.F(pc[r]), 0.01);
            return new GdDict { { "kind", "market" }, { "prices", prices } };
        }

        // ---- convoys ----

        public bool may_ship(SimPlayer p, SimPlayer q)
        {
            // No shipping to oneself or between defeated players.
            if (p.slot == q.slot || p.defeated || q.defeated) return false;
            // consent: the same team, or peace between the two teams.
            return q.team == p.team || (w.versus != null && w.versus.diplomacy.peace(p.team, q.team));
        }

        /// <summary>
        /// Counts only convoy carts; route carts live in routes and don't count toward max_active.
        /// </summary>
        public long active_carts(long slot)
        {
            long n = 0;
            foreach (var cid in carts.keys()) if (G.I(G.D(carts[cid])["owner"]) == slot) n++;
            return n;
        }

        /// <summary>
        /// Sends goods to another player's store in carts. Every check runs before any stock is
        /// taken: carts on, valid target, consent, allowed and known goods, minimum total, enough
        /// stock, cooldown, losses, cart limit, store and source. A refusal returns a reason key
        /// and changes nothing.
        /// </summary>
        public string ship(SimPlayer p, long to, GdDict goods)
        {
            if (unit_key == "") return "invalid_target";
            if (to < 0 || to >= w.players.Count || to == p.slot) return "invalid_target";
            var dest = w.players[(int)to];
            if (!may_ship(p, dest)) return "market_refused";
            var allowed = G.A(GdDictExtensions.get(scfg, "goods", new GdArray()));
            long total = 0;
            foreach (var r in goods.keys())
            {
                // Every requested good must be in the supply "goods" list and already be a key in
                // the sender's resources.
                if (!allowed.Has(r) || !GdDictExtensions.has(p.res, r)) return "market_refused";
                total += G.I(goods[r]);
            }
            // The requested total, before losses, must reach min_per_cart (default 10).
            if (total < G.I(GdDictExtensions.get(scfg, "min_per_cart", 10L))) return "not_enough_resources";
            foreach (var r in goods.keys())
                if (G.F(p.res[r]) + 0.0001 < G.F(goods[r])) return "not_enough_gold";
            // Cooldown in ticks: send_cooldown_s × tick_rate, e.g. 5 s at 20 ticks per second is
            // 100 ticks since the last send.
            long send_cap = G.I(G.F(GdDictExtensions.get(scfg, "send_cooldown_s", 5L)) * w.tick_rate);
            if (last_send.has(p.slot) && w.tick - G.I(last_send[p.slot]) < send_cap)
                return "cooldown";
            long per_cart = G.maxi(G.I(GdDictExtensions.get(scfg, "per_cart", 400L)), 1);
            // The fraction lost in transit is losses_per_step times the sender's inflation_pct
            // multiplier from the heroes system, clamped to 0..1.
            double cost = G.clampf(G.F(GdDictExtensions.get(scfg, "losses_per_step", 0.10)) * w.versus.heroes.herrin_mult(p.slot, "inflation_pct"), 0.0, 1.0);
            var arrive = new GdDict();
            long arrive_total = 0;
            // Walking the allowed list, not goods, fixes the order of resources in arrive and so
            // how the cargo slices into carts.
            foreach (var r in allowed)
            {
                if (!goods.has(r) || G.I(goods[r]) <= 0) continue;
                // E.g. 250 wood at loss 0.10: 250 × 0.9 + 0.0001 = 225.0001 goes to G.floori, so
                // 225 arrive and the 25 difference is reported as lost.
                long a = G.floori(G.F(goods[r]) * (1.0 - cost) + 0.0001);
                if (a > 0) { arrive[r] = a; arrive_total += a; }
            }
            if (arrive_total <= 0) return "not_enough_resources";
            // one cart per started `per_cart` of cargo
            long n = G.ceili((double)arrive_total / (double)per_cart);
            // The limit counts carts already on the road, so a send that would exceed max_active
            // (default 3) is refused whole.
            if (active_carts(p.slot) + n > G.I(GdDictExtensions.get(scfg, "max_active", 3L)))
                return "max_supply_carts_reached";
            // The store is the destination's store nearest to the sender's keep, or to the origin
            // if the keep isn't in entities.
            var store = _pick_store(dest, GdDictExtensions.has(w.entities, p.keep_id) ? ((SimEntity)w.entities[p.keep_id]).pos : Vec2.ZERO);
            if (store == null) return "invalid_target";
            var src = _source(p, store.pos);
            if (src == null) return "keep_missing";
            // The sender's "delivered" stat counts the full amount sent, losses included; arrived
            // amounts are counted on delivery.
            var send = G.D(p.stats["delivered"]);
            var lost = new GdDict();
            foreach (var r in goods.keys())
            {
                double g = G.I(goods[r]);
                if (g <= 0.0) continue;
                p.res[r] = G.F(p.res[r]) - g;
                send[r] = G.F(GdDictExtensions.get(send, r, 0.0)) + g;
                long lo_ = G.I(g) - G.I(GdDictExtensions.get(arrive, r, 0L));
                if (lo_ > 0) lost[r] = lo_;
            }
            // the cargo splits into the carts: full `per_cart` slices, the rest in the last one
            var list = GdArray.Of(new object[] { new GdDict() });
            long room = per_cart;
            foreach (var r in arrive.keys())
            {
                long left = G.I(arrive[r]);
                while (left > 0)
                {
                    if (room <= 0) { list.append(new GdDict()); room = per_cart; }
                    long a = G.mini(left, room);
                    var last = G.D(list[list.Count - 1]);
                    last[r] = G.I(GdDictExtensions.get(last, r, 0L)) + a;
                    left -= a; room -= a;
                }
            }
            var out_ = new GdArray();
            long m = list.Count;
            for (long i = 0; i < m; i++)
            {
                // The cart index is passed so find_spawn_point can place each cart at its own spot
                // near the source.
                var unit = w.spawn_unit(p.slot, unit_key, w.find_spawn_point(src, p.team, i));
                unit.is_cart = true;
                unit.order = SimUnit.T.SIMPLE;
                var load = G.D(list[(int)i]);
                // An infinite best makes the first step count as progress; a negative hold means
                // the stop timer hasn't started.
                var cart = new GdDict {
                    { "owner", p.slot }, { "dest", to }, { "carry", new GdDict() }, { "to", store.id },
                    { "back", false }, { "best", double.PositiveInfinity }, { "since", w.tick }, { "hold", -1.0 } };
                foreach (var r in load.keys()) G.D(cart["carry"])[r] = G.F(load[r]);
                carts[unit.id] = cart;
                _show_cargo(unit, cart);
                out_.append(unit.id);
            }
            // The cooldown starts only after a send succeeds.
            last_send[p.slot] = w.tick;
            // Both teams are told what will arrive, what was lost and which units carry which
            // slice.
            var msg = new GdDict {
                { "kind", SimPackets.T.SIM_SUPPLY_SENT }, { "owner", p.slot }, { "dest", to },
                { "goods", arrive }, { "lost", lost }, { "units", out_ }, { "cargo", list },
                { "x", src.pos.x }, { "y", src.pos.y } };
            _emit_both(p, dest, msg);
            return "";
        }

        /// Where the carts set out: the player's nearest built market, else the keep.
        public SimBuilding _source(SimPlayer p, Vec2 toward)
        {
            SimBuilding best = null;
            double bd = double.PositiveInfinity;
            for (int i = 0; i < w.buildings.Count; i++)
            {
                var b = w.buildings[i];
                if (!b.alive || !b.built || b.owner != p.slot || !G.B(GdDictExtensions.get(b.def, "market", false))) continue;
                double d = b.pos.distance_to(toward);
                if (d < bd) { best = b; bd = d; }
            }
            if (best != null) return best;
            var keep = GdDictExtensions.get(w.entities, p.keep_id, null) as SimBuilding;
            return (keep != null && keep.alive) ? keep : null;
        }

        /// <summary>
        /// A store is an alive, built building of q whose def has a non-empty "store" list and no
        /// "no_store" key; the nearest by edge distance wins, or null when there is none.
        /// </summary>
        public SimBuilding _pick_store(SimPlayer q, Vec2 from)
        {
            SimBuilding best = null;
            double bd = double.PositiveInfinity;
            for (int i = 0; i < w.buildings.Count; i++)
            {
                var b = w.buildings[i];
                if (!b.alive || !b.built || b.owner != q.slot || b.def.has("no_store") || G.A(GdDictExtensions.get(b.def, "store", GdArray.Empty)).Count == 0) continue;
                double d = b.edge_distance(from);
                if (d < bd) { best = b; bd = d; }
            }
            return best;
        }

        /// Map marker = the dominant cargo; the load's size, capped at 255.
        public void _show_cargo(SimUnit u, GdDict c)
        {
            string dom = "";
            double total = 0.0;
            var carry = G.D(c["carry"]);
            foreach (var r in carry.keys())
            {
                total += G.F(carry[r]);
                if (dom == "" || G.F(carry[r]) > G.F(carry[dom])) dom = G.S(r);
            }
            u.carry_res = dom;
            u.carry = G.minf(total, 255.0);
        }

        public void _emit_both(SimPlayer p, SimPlayer q, GdDict msg)
        {
            w.emit_team(p.team, msg);
            // Each team gets the message once, even when sender and receiver share a team.
            if (q.team != p.team) w.emit_team(q.team, msg);
        }

        // ---- a cart's step ----

        public bool update_cart(SimUnit u)
        {
            if (routes.has(u.id)) return update_route_cart(u);
            var c = G.D(GdDictExtensions.get(carts, u.id, new GdDict()));
            if (c.is_empty()) return false;
            var q = w.players[(int)G.I(c["owner"])];
            var dest = w.players[(int)G.I(c["dest"])];
            if (!G.B(c["back"]) && !may_ship(q, dest)) _turn_back(u, c, q, dest); // relations changed in flight
            // The cart heads for a store of the receiver, or of its owner once it has turned back.
            var sp = G.B(c["back"]) ? q : dest;
            var store = GdDictExtensions.get(w.entities, G.I(c["to"]), null) as SimBuilding;
            // If the target store died, was never built or changed hands, the nearest one is
            // picked again. With none, an outbound cart turns back and a returning cart is
            // despawned without crediting its cargo.
            if (store == null || !store.alive || !store.built || store.owner != sp.slot)
            {
                store = _pick_store(sp, u.pos);
                if (store == null) { if (!G.B(c["back"])) _turn_back(u, c, q, dest); else _despawn(u); return true; }
                // A new target resets progress tracking so the stuck timer starts again.
                c["to"] = store.id; c["best"] = double.PositiveInfinity; c["since"] = w.tick;
                u.clear_path();
            }
            // Arrival means within building_radius + 0.6 of the store's edge, counting the cart's
            // own radius.
            if (store.edge_distance(u.pos) - u.radius <= G.F(w.rules["building_radius"]) + 0.6)
            {
                u.activity = SimUnit.T.MELEE; // the stop moment
                // The stop starts at stop_s (default 2 s) on the first arrival tick and counts
                // down by dt; delivery happens when it reaches zero, e.g. after 20 ticks at dt
                // 0.1.
                if (G.F(c["hold"]) < 0.0) { c["hold"] = G.F(GdDictExtensions.get(scfg, "stop_s", 2.0)); u.clear_path(); }
                c["hold"] = G.F(c["hold"]) - w.dt;
                if (G.F(c["hold"]) <= 0.0) _deliver(u, c, sp, store);
                return true;
            }
            u.activity = SimUnit.T.WALK;
            double d = store.edge_distance(u.pos);
            // Only gains of more than 0.5 count as progress. After stuck_s (default 20 s ×
            // tick_rate) without progress, a cart delivers if it is returning or within stuck_dist
            // of any of the target player's buildings; otherwise it turns back.
            if (d < G.F(c["best"]) - 0.5) { c["best"] = d; c["since"] = w.tick; }
            else if (w.tick - G.I(c["since"]) > G.I(G.F(GdDictExtensions.get(scfg, "stuck_s", 20.0)) * w.tick_rate))
            {
                if (_near_building_of(sp.slot, u.pos, G.F(GdDictExtensions.get(scfg, "stuck_dist", 14.0))) || G.B(c["back"])) _deliver(u, c, sp, store);
                else _turn_back(u, c, q, dest);
                return true;
            }
            // The cart steers to the closest point of the store, not its centre.
            w.ai.follow(u, store.closest_point(u.pos), 0.0);
            return true;
        }

        public bool _near_building_of(long slot, Vec2 pos, double r)
        {
            for (int i = 0; i < w.buildings.Count; i++)
            {
                var b = w.buildings[i];
                if (b.alive && b.built && b.owner == slot && b.edge_distance(pos) <= r) return true;
            }
            return false;
        }

        /// <summary>
        /// Marks the cart as returning and clears its progress and hold so the trip home starts
        /// fresh; both teams are told what it still carries.
        /// </summary>
        public void _turn_back(SimUnit u, GdDict c, SimPlayer p, SimPlayer q)
        {
            c["back"] = true; c["to"] = 0L; c["best"] = double.PositiveInfinity;
            c["since"] = w.tick; c["hold"] = -1.0;
            u.clear_path();
            _emit_both(p, q, new GdDict { { "kind", SimPackets.T.SIM_SUPPLY_TURNED }, { "unit", u.id }, { "owner", p.slot },
                { "dest", q.slot }, { "carry", _int_cargo(c) }, { "x", u.pos.x }, { "y", u.pos.y } });
        }

        public void _deliver(SimUnit u, GdDict c, SimPlayer dest, SimBuilding store)
        {
            // The cargo goes to the passed-in player, who is the owner when the cart is returning;
            // the arrived stat and message use the slots stored in the cart.
            var sender = w.players[(int)G.I(c["owner"])];
            var p = w.players[(int)G.I(c["dest"])];
            var carry = G.D(c["carry"]);
            foreach (var r in carry.keys()) dest.add_stock(G.S(r), G.F(carry[r]));
            // a cart that turned back doesn't count as arrived.
            if (!G.B(c["back"]))
            {
                var arr = G.D(p.stats["arrived"]);
                foreach (var r in carry.keys()) arr[r] = G.F(GdDictExtensions.get(arr, r, 0.0)) + G.F(carry[r]);
            }
            _emit_both(sender, p, new GdDict { { "kind", SimPackets.T.SIM_SUPPLY_ARRIVED }, { "unit", u.id }, { "owner", sender.slot },
                { "dest", p.slot }, { "carry", _int_cargo(c) }, { "back", G.B(c["back"]) },
                { "x", store.pos.x }, { "y", store.pos.y } });
            _despawn(u);
        }

        /// <summary>
        /// Whole-number copy of the cart's cargo for messages.
        /// </summary>
        public static GdDict _int_cargo(GdDict c)
        {
            var d = new GdDict();
            var carry = G.D(c["carry"]);
            foreach (var r in carry.keys()) d[r] = G.I(carry[r]);
            return d;
        }

        /// <summary>
        /// Drops the cart from carts and entities and marks it dead; nothing is credited here.
        /// </summary>
        public void _despawn(SimUnit u)
        {
            carts.erase(u.id);
            u.carry = 0.0;
            u.carry_res = "";
            u.alive = false;
            u.hp = 0.0;
            w.entities.erase(u.id);
        }

        // ---- a cart that dies: part of the cargo drops as loot at the spot ----
        public void on_killed(SimEntity e, long killer_owner)
        {
            // Route carts are handled first and, when they match, stop here.
            if (route_killed(e, killer_owner)) return; // a standing-route cart dying: the route's own rule
            if (!carts.has(e.id)) return;
            var c = G.D(carts[e.id]);
            carts.erase(e.id);
            // Share of each good dropped as loot (default 0.75): 400 wood gives 300.0001 to
            // G.floori, so 300 loot owned by the sender; the rest is gone.
            double kp = G.F(GdDictExtensions.get(scfg, "killed_loss_pct", 0.75));
            var carry = G.D(c["carry"]);
            var loss = new GdDict();
            foreach (var r in carry.keys())
            {
                long lo_ = G.floori(G.F(carry[r]) * kp + 0.0001);
                if (lo_ > 0) { w.logistics.spawn_loot(G.S(r), lo_, e.pos, G.I(c["owner"])); loss[r] = lo_; }
            }
            var sender = w.players[(int)G.I(c["owner"])];
            var cip = w.players[(int)G.I(c["dest"])];
            sender.stats["killed"] = G.I(GdDictExtensions.get(sender.stats, "killed", 0L)) + 1L;
            var msg = new GdDict { { "kind", SimPackets.T.SIM_SUPPLY_KILLED }, { "unit", e.id }, { "owner", sender.slot },
                { "dest", cip.slot }, { "lost", loss }, { "killer", killer_owner }, { "x", e.pos.x }, { "y", e.pos.y } };
            _emit_both(sender, cip, msg);
            // Out-of-range killers such as -1 skip the interception part.
            if (killer_owner >= 0 && killer_owner < w.players.Count)
            {
                var kp2 = w.players[(int)killer_owner];
                // Only a third team counts as intercepting; kills by either side's own team don't.
                if (kp2.team != sender.team && kp2.team != cip.team)
                {
                    kp2.stats["intercepted"] = G.I(GdDictExtensions.get(kp2.stats, "intercepted", 0L)) + 1L;
                    w.emit_slot(killer_owner, new GdDict { { "kind", SimPackets.T.SIM_SUPPLY_INTERCEPTED }, { "unit", e.id }, { "owner", sender.slot },
                        { "lost", loss }, { "x", e.pos.x }, { "y", e.pos.y } });
                }
            }
        }

        // ---- recovery ----

        public void update()
        {
            // Prices recover and routes update before messages, so messages reflect this tick's
            // state.
            _recover();
            routes_update();
            // A slot with a trade since the last message is always sent at once. Other slots are
            // checked every index_interval ticks (default 20, at least 1) and sent only if their
            // signature changed; e.g. at tick 40 with interval 20 every slot is checked.
            long iv = G.maxi(G.I(GdDictExtensions.get(mcfg, "index_interval", 20L)), 1);
            bool tick = w.tick % iv == 0;
            long n = price.Count;
            for (long slot = 0; slot < n; slot++)
            {
                if (!G.B(_dirty[(int)slot]) && !tick) continue;
                string sig = _price_sig(slot);
                if (G.B(_dirty[(int)slot]) || sig != G.S(_sig[(int)slot]))
                {
                    _sig[(int)slot] = sig;
                    w.emit_slot(slot, market_msg(slot));
                }
                _dirty[(int)slot] = false;
            }
        }

        /// <summary>
        /// Concatenates sell and buy gold at rate 1.0 per resource, so drift that leaves the
        /// rounded gold values unchanged produces the same string and no message.
        /// </summary>
        public string _price_sig(long slot)
        {
            string s = "";
            var pc = G.D(price[(int)slot]);
            foreach (var r in pc.keys())
                s += G.fmt("%d/%d;", new object[] { sell_gold(mcfg, G.F(pc[r]), 1.0), buy_gold(mcfg, G.F(pc[r]), 1.0) });
            return s;
        }

        /// Resync: the market and the routes for `slot`.
        public GdArray resync_msgs(long slot)
        {
            // An out-of-range slot gets an empty list.
            if (slot < 0 || !(slot < price.Count)) return new GdArray();
            var msgs = GdArray.Of(new object[] { market_msg(slot) });
            msgs.AddRange(route_resync(slot));
            return msgs;
        }

        /// <summary>
        /// Appends route state, then every price by slot, then each convoy cart's id, dest, back
        /// flag and cargo; the resulting list depends on this order.
        /// </summary>
        public void hash_into(List<double> f) { route_hash(f); 
            for (int slot = 0; slot < price.Count; slot++)
            {
                var pc = G.D(price[slot]);
                foreach (var r in pc.keys()) f.Add(G.F(pc[r]));
            }
            foreach (var cid in carts.keys())
            {
                var c = G.D(carts[cid]);
                f.Add(G.F(cid)); f.Add(G.F(c["dest"])); f.Add(G.B(c["back"]) ? 1.0 : 0.0);
                var carry = G.D(c["carry"]);
                foreach (var r in carry.keys()) f.Add(G.F(carry[r]));
            }
        }
        // ---- supply routes (the standing order) ----
        public GdDict rcfg => G.Dn(GdDictExtensions.get(w.rules, "routes", GdDict.Empty));
        /// <summary>
        /// Site index of the merchant_post nearest to the position, by centre distance, or -1 when
        /// the map has none.
        /// </summary>
        public long route_post(Vec2 from)
        {
            long best = -1;
            double bd = double.PositiveInfinity;
            for (int i = 0; i < w.sites.Count; i++)
            {
                if (G.S(w.sites[i]["kind"]) != "merchant_post") continue;
                double d = ((Vec2)w.sites[i]["pos"]).distance_to(from);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }
        public bool post_ok(long post, long team)
        {
            // A post is valid only if the index is in range and the site is a merchant_post.
            if (post < 0 || post >= w.sites.Count || G.S(w.sites[(int)post]["kind"]) != "merchant_post") return false;
            // The value stored under ait.akl.Ep() is compared as a team: a missing value (-1) or a
            // non-enemy team accepts the post.
            long ot = G.I(GdDictExtensions.get(w.sites[(int)post], ait.akl.Ep(), -1L));
            return ot < 0 || !w.is_enemy(team, ot);
        }
        public long market_post(SimBuilding b)
        {
            // A manual choice is used while it is still valid for the market's team; otherwise the
            // nearest post is used.
            if (route_target.has(b.id) && post_ok(G.I(route_target[b.id]), b.team)) return G.I(route_target[b.id]);
            return route_post(b.pos);
        }
        /// <summary>
        /// A negative post clears the manual choice, and any other post must pass post_ok. Outbound
        /// carts are then redirected and the owner gets the new route state.
        /// </summary>
        public string set_target(SimPlayer p, long at, long post)
        {
            var b = SimCommands._own_building(w, p, at);
            if (b == null || !_route_market(b)) return "invalid_target";
            if (post < 0) route_target.erase(b.id);
            else
            {
                if (!post_ok(post, b.team)) return "invalid_target";
                route_target[b.id] = post;
            }
            _route_retarget(b);
            w.emit_slot(b.owner, route_msg(b));
            return "";
        }
        /// <summary>
        /// Only outbound carts not already heading to the post are redirected; returning carts
        /// finish the trip home and take the current post when _route_turn runs.
        /// </summary>
        public void _route_retarget(SimBuilding b)
        {
            long post = market_post(b);
            if (post < 0) return;
            foreach (var id in routes.keys())
            {
                var c = G.D(routes[id]);
                if (G.I(c["market_id"]) != b.id || G.B(c["back"])) continue;
                if (G.I(c["post"]) == post) continue;
                _route_set_post(c, b, post);
                c["hold"] = -1.0;
                if (GdDictExtensions.get(w.entities, id, null) is SimUnit u) u.clear_path();
            }
        }
        public void _route_set_post(GdDict c, SimBuilding b, long post)
        {
            c["post"] = post;
            // The trip's pay is recomputed from the new market-to-post distance.
            c["gold"] = route_gold(rcfg, b.pos.distance_to((Vec2)w.sites[(int)post]["pos"]));
            c["best"] = double.PositiveInfinity;
            c["since"] = w.tick;
        }
        public void _route_fallback(SimBuilding b, string why)
        {
            // Needs an entry in route_target for this market; both callers check that first.
            long lost = G.I(route_target[b.id]);
            route_target.erase(b.id);
            _route_retarget(b);
            w.emit_slot(b.owner, new GdDict { { "kind", SimPackets.T.SIM_ROUTE_FALLBACK }, { "market_id", b.id }, { "post", w.sites[(int)lost]["id"] }, { "reason", why },
                { "x", b.pos.x }, { "y", b.pos.y } });
            w.emit_slot(b.owner, route_msg(b));
        }
        /// <summary>
        /// Pay per trip: d × gold_per_tile + 0.5 passed to G.floori, with min_gold as the lower
        /// bound. E.g. d 100 at 0.025 gives 3.0, so 3, above the default minimum of 2.
        /// </summary>
        public static long route_gold(GdDict cfg, double d) { return G.maxi(G.floori(G.maxf(d, 0.0) * G.F(GdDictExtensions.get(cfg, "gold_per_tile", 0.025)) + 0.5), G.I(GdDictExtensions.get(cfg, "min_gold", 2L))); }
        /// <summary>
        /// Estimated gold per minute for one cart. The cycle is out and back at the cart unit's
        /// move_speed scaled by walk_factor, plus two stops. E.g. d 100, factor 1.15, speed 3.2,
        /// stop 3: 230 / 3.2 + 6 = 77.875 s, and 3 gold gives about 2.31 per minute.
        /// </summary>
        public double route_gpm(double d, long gold)
        {
            var cfg = rcfg;
            double sp = G.F(GdDictExtensions.get(G.D(GdDictExtensions.get(w.data.units, unit_key, new GdDict())), "move_speed", 3.2));
            double cyc = 2.0 * d * G.F(GdDictExtensions.get(cfg, "walk_factor", 1.15)) / G.maxf(sp, 0.1) + 2.0 * G.F(GdDictExtensions.get(cfg, "stop_s", 3.0));
            return gold * 60.0 / G.maxf(cyc, 1.0);
        }
        public bool _route_market(SimBuilding b) => b.alive && b.built && b.owner >= 0 && b.owner < w.players.Count && G.B(GdDictExtensions.get(b.def, "market", false));
        public void routes_update()
        {
            var cfg = rcfg;
            // Runs only every interval ticks (default 10) and only when routes are configured and
            // carts are on.
            if (cfg.is_empty() || unit_key == "" || w.tick % G.maxi(G.I(GdDictExtensions.get(cfg, "interval", 10L)), 1) != 0) return;
            long want = G.I(GdDictExtensions.get(cfg, "max_per_market", 2L));
            var have = new GdDict();
            // Counts live route carts per market.
            foreach (var id in routes.keys()) { long m = G.I(G.D(routes[id])["market_id"]); have[m] = G.I(GdDictExtensions.get(have, m, 0L)) + 1L; }
            if (!route_target.is_empty())
            {
                var stale = new GdArray();
                foreach (var m in route_target.keys())
                {
                    var b = GdDictExtensions.get(w.entities, m, null) as SimBuilding;
                    if (b == null || !_route_market(b)) stale.append(m); // demolished: nothing to reach
                    else if (!post_ok(G.I(route_target[m]), b.team)) _route_fallback(b, "route_retarget_reason_dead");
                }
                foreach (var m in stale) route_target.erase(m);
            }
            for (int i = 0; i < w.buildings.Count; i++)
            {
                var b = w.buildings[i];
                if (!_route_market(b) || w.players[(int)b.owner].defeated) continue;
                long cur = G.I(GdDictExtensions.get(have, b.id, 0L));
                // Markets already at max_per_market (default 2) or still in a respawn delay are
                // skipped.
                if (cur >= want || w.tick < G.I(GdDictExtensions.get(route_due, b.id, 0L))) continue;
                long post = market_post(b);
                if (post < 0) continue;
                // Spawns exactly the missing carts, and the index k spreads them over spawn
                // points.
                for (long k = cur; k < want; k++) _route_spawn(b, post, k);
                // Clears the respawn delay once the carts are back.
                route_due.erase(b.id);
                w.emit_slot(b.owner, route_msg(b));
            }
        }
        public void _route_spawn(SimBuilding b, long post, long index)
        {
            var dest = (Vec2)w.sites[(int)post]["pos"];
            var u = w.spawn_unit(b.owner, unit_key, w.find_spawn_point(b, b.team, index));
            u.is_cart = true;
            u.order = SimUnit.T.SIMPLE;
            routes[u.id] = new GdDict { { "market_id", b.id }, { "post", post }, { "back", false },
                { "gold", route_gold(rcfg, b.pos.distance_to(dest)) }, { "hold", -1.0 }, { "best", double.PositiveInfinity }, { "since", w.tick } };
            // New carts start outbound carrying a parcel.
            _route_cargo(u, false);
        }
        public static void _route_cargo(SimUnit u, bool back)
        { u.carry_res = back ? "gold" : "parcel"; u.carry = back ? 60.0 : 120.0; }
        public GdDict route_msg(SimBuilding b)
        {
            var ids = new GdArray();
            foreach (var u in routes.keys()) if (G.I(G.D(routes[u])["market_id"]) == b.id) ids.append(u);
            // A post is shown only when the market has carts or a manual choice; otherwise the
            // message carries -1 and zeroed numbers.
            long post = (ids.is_empty() && !route_target.has(b.id)) ? -1L : market_post(b);
            var m = new GdDict { { "kind", SimPackets.T.SIM_ROUTE_SET }, { "market_id", b.id }, { "units", ids }, { "gold", 0L }, { "gpm", 0.0 },
                { "post", "" }, { "post_pos", post }, { "manual", route_target.has(b.id) }, { "dist", 0L } };
            if (post >= 0)
            {
                double d = b.pos.distance_to((Vec2)w.sites[(int)post]["pos"]);
                long pay = route_gold(rcfg, d);
                m["gold"] = pay;
                m["dist"] = G.floori(d + 0.5);
                // Per-cart rate times the number of carts, rounded to one decimal: 2.31 × 2 = 4.62
                // gives 46.7 before G.floori, so 4.6.
                m["gpm"] = G.floori(route_gpm(d, pay) * ids.Count * 10.0 + 0.5) / 10.0;
                m["post"] = w.sites[(int)post]["id"];
            }
            return m;
        }
        public bool update_route_cart(SimUnit u)
        {
            var c = G.D(routes[u.id]);
            var cfg = rcfg;
            var m = GdDictExtensions.get(w.entities, G.I(c["market_id"]), null) as SimBuilding;
            // A cart whose market is gone, no longer a market, or now owned by someone else is
            // removed at once.
            if (!(m != null && _route_market(m)) || m.owner != u.owner) { _route_drop(u, m); return true; }
            bool back = G.B(c["back"]);
            var pp = (Vec2)w.sites[(int)G.I(c["post"])]["pos"];
            // Outbound carts arrive within arrive_dist (default 4) of the post; returning carts
            // arrive within building_radius + 0.6 of the market's edge.
            bool at_home = back ? m.edge_distance(u.pos) - u.radius <= G.F(w.rules["building_radius"]) + 0.6
                                : u.pos.distance_to(pp) <= G.F(GdDictExtensions.get(cfg, "arrive_dist", 4.0));
            if (at_home)
            {
                u.activity = SimUnit.T.MELEE;
                if (G.F(c["hold"]) < 0.0) { c["hold"] = G.F(GdDictExtensions.get(cfg, "stop_s", 3.0)); u.clear_path(); }
                c["hold"] = G.F(c["hold"]) - w.dt;
                // After the stop (default 3 s), a returning cart pays and heads out again, and an
                // outbound cart turns for home.
                if (G.F(c["hold"]) <= 0.0) { if (back) _route_pay(u, c, m); _route_turn(u, c, !back, m); }
                return true;
            }
            u.activity = SimUnit.T.WALK;
            double d = back ? m.edge_distance(u.pos) : u.pos.distance_to(pp);
            if (d < G.F(c["best"]) - 0.5) { c["best"] = d; c["since"] = w.tick; }
            else if (w.tick - G.I(c["since"]) > G.I(G.F(GdDictExtensions.get(cfg, "stuck_s", 20.0)) * w.tick_rate))
            {
                // stuck on the way to the chosen post: drop the choice and fall back.
                long post = G.I(c["post"]);
                // Only outbound carts stuck on a manual choice drop it.
                if (!back && route_target.has(m.id) && G.I(route_target[m.id]) == post)
                {
                    _route_fallback(m, "route_retarget_reason_stuck");
                    // The fallback may already have given this cart a new post; otherwise it turns
                    // around.
                    if (G.I(c["post"]) != post) return true; // retargeted: head for the new post
                }
                _route_turn(u, c, !back, m);
                return true;
            }
            w.ai.follow(u, back ? ((Vec2)m.closest_point(u.pos)) : pp, 0.0);
            return true;
        }
        public void _route_turn(SimUnit u, GdDict c, bool back, SimBuilding m)
        {
            // Heading out again picks up the current post, and its pay if the post changed.
            if (!back) { long post = market_post(m); if (post >= 0 && post != G.I(c["post"])) _route_set_post(c, m, post); }
            c["back"] = back;
            c["hold"] = -1.0; c["best"] = double.PositiveInfinity; c["since"] = w.tick;
            u.clear_path();
            _route_cargo(u, back);
        }
        /// <summary>
        /// Pays the gold fixed when the post was set, not the current distance.
        /// </summary>
        public void _route_pay(SimUnit u, GdDict c, SimBuilding m)
        {
            var p = w.players[(int)m.owner];
            long pay = G.I(c["gold"]);
            p.add_stock("gold", pay);
            p.stats["route_gold"] = G.I(GdDictExtensions.get(p.stats, "route_gold", 0L)) + pay;
            w.emit_slot(p.slot, new GdDict { { "kind", SimPackets.T.SIM_ROUTE_TRIP }, { "market_id", m.id }, { "unit", u.id }, { "amount", pay },
                { "x", m.pos.x }, { "y", m.pos.y } });
        }
        /// <summary>
        /// Removes the cart with no respawn delay, so the next routes_update may replace it if the
        /// market is still valid.
        /// </summary>
        public void _route_drop(SimUnit u, SimBuilding m)
        {
            routes.erase(u.id);
            u.carry = 0.0;
            u.carry_res = "";
            u.alive = false;
            u.hp = 0.0;
            w.entities.erase(u.id);
            if (m != null) route_due.erase(m.id);
            if (m != null && m.alive && m.owner >= 0 && m.owner < w.players.Count) w.emit_slot(m.owner, route_msg(m));
        }
        /// <summary>
        /// Returns true for route carts so on_killed skips convoy handling. It also sets a respawn
        /// delay of respawn_s (default 60 s × tick_rate) for the cart's market.
        /// </summary>
        public bool route_killed(SimEntity e, long killer_owner)
        {
            if (!routes.has(e.id)) return false;
            var c = G.D(routes[e.id]);
            routes.erase(e.id);
            long mid = G.I(c["market_id"]);
            route_due[mid] = w.tick + G.I(G.F(GdDictExtensions.get(rcfg, "respawn_s", 60.0)) * w.tick_rate);
            var m = GdDictExtensions.get(w.entities, mid, null) as SimBuilding;
            // Only the market's owner, and only while it still owns the market, is told.
            if (m != null && m.alive && m.owner == e.owner)
            {
                w.emit_slot(m.owner, new GdDict { { "kind", SimPackets.T.SIM_ROUTE_KILLED }, { "market_id", mid }, { "unit", e.id }, { "killer", killer_owner },
                    { "respawn", G.I(G.F(GdDictExtensions.get(rcfg, "respawn_s", 60.0))) }, { "x", e.pos.x }, { "y", e.pos.y } });
                w.emit_slot(m.owner, route_msg(m));
            }
            return true;
        }
        public GdArray route_resync(long slot)
        {
            var msgs = new GdArray();
            for (int i = 0; i < w.buildings.Count; i++)
                if (w.buildings[i].owner == slot && _route_market(w.buildings[i])) msgs.append(route_msg(w.buildings[i]));
            return msgs;
        }
        /// <summary>
        /// Appends each route cart's id, market, direction and hold, then the respawn delays and
        /// manual targets.
        /// </summary>
        public void route_hash(List<double> f)
        {
            foreach (var id in routes.keys())
            {
                var c = G.D(routes[id]);
                f.Add(G.F(id)); f.Add(G.F(c["market_id"])); f.Add(G.B(c["back"]) ? 1.0 : 0.0); f.Add(G.F(c["hold"]));
            }
            foreach (var m in route_due.keys()) { f.Add(G.F(m)); f.Add(G.F(route_due[m])); }
            foreach (var m in route_target.keys()) { f.Add(G.F(m)); f.Add(G.F(route_target[m])); }
        }
    }
}
