/*
 * Runs one house's trap-digging mechanic in the simulation, plus bonuses tied to its huts. A
 * player command or the automatic caster picks a worker and calls start_dig, which only queues a
 * record in digs; update then drives each record through _dig_step until it fails or pays its
 * cost, sets a per-worker cooldown in ready and places a trap building whose id goes into traps,
 * capped by _limit_traps. When a unit steps on a trap, trap_step damages and holds it, or slows it
 * and nearby enemies, then removes the trap. Hut positions cached in huts by _scan_huts feed
 * stealth_near and speed_mult.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
    public class SimHouseAske : SimHouseMechanic
    {
        // workers dig traps; a trap holds or damages what steps on it
        public GdArray digs = new GdArray();
        /// <summary>
        /// Ids of placed traps, oldest first; _limit_traps relies on this order to cover the oldest
        /// ones.
        /// </summary>
        public List<long> traps = new List<long>();
        /// <summary>
        /// Cooldowns keyed by kind + separator + worker id, each valued at the tick until which
        /// that worker may not dig that kind again.
        /// </summary>
        public GdDict ready = new GdDict();
        public List<Vec2> huts = new List<Vec2>();
        /// <summary>
        /// Last end tick written by _weave_mist, so that a value it already extended is not
        /// extended a second time.
        /// </summary>
        public long mist_seen = 0;

        public override string house => ait.akl.UG();
        public override HouseHook hooks =>
            HouseHook.Update | HouseHook.Tech | HouseHook.Speed | HouseHook.Stealth |
            HouseHook.Command | HouseHook.Place | HouseHook.TrapStep;

        public override void setup() => _scan_huts();
        public override void update()
        {
            // Adding slot staggers rescans between slots, e.g. slot 3 rescans on ticks 7, 17, 27
            // and so on.
            if ((w.tick + slot) % 10 == 0) _scan_huts();
            // Walks backwards so RemoveAt does not shift the next unvisited record into the
            // current index.
            for (long k = digs.Count - 1; k >= 0; k--) { if (!_dig_step(G.D(digs[(int)k]))) digs.RemoveAt((int)k); }
            if (has_tech(ait.akl.aGG())) _weave_mist();
            if (auto_cast && takt(cfg_f(ait.akl.aGg(), 20.0))) _auto_trap();
            if (auto_cast && takt(15.0)) SimHouses.c_auto_build(this, cfg_f(ait.akl.aGH(), 120.0));
            if (auto_cast && takt(10.0)) _auto_train(ait.akl.aGh(), ait.akl.aGI(), G.I(cfg_f(ait.akl.aGi(), 3.0)), 4);
            if (takt(30.0) && ready.size() > 0)
                foreach (object k in ready.keys()) if (G.I(ready[k]) <= w.tick) ready.erase(k);
        }

        public void _scan_huts()
        {
            huts.Clear();
            for (int i = 0; i < w.buildings.Count; i++)
            {
                var b = w.buildings[i];
                if (b.alive && b.built && b.owner == slot && b.type_key == ait.akl.aGJ()) huts.Add(b.pos);
            }
        }

        public override string command(GdDict c)
        {
            string mode = G.S(c[ait.akl.dB()]);
            if (mode != ait.akl.aGj() && mode != ait.akl.aGK()) return ait.akl.Ub();
            if (!c.has(ait.akl.bx())) return ait.akl.rt();
            var at = new Vec2(G.F(c[ait.akl.bx()]), G.F(c[ait.akl.gn()]));
            var units = SimCommands._own_units(w, p, G.An(c.get(ait.akl.kj(), new GdArray())));
            double reach = cfg_f(ait.akl.aGk(), 4.0);
            SimUnit best = null;
            bool any = false, busy = false;
            for (int i = 0; i < units.Count; i++)
            {
                var u = units[i];
                if (u.type_key != ait.akl.aGh() || _dig_of(u.id) >= 0) continue;
                any = true;
                if (G.I(ready.get(mode + ait.akl.bh() + u.id, 0L)) > w.tick) { busy = true; continue; }
                if (best == null || u.pos.distance_to(at) < best.pos.distance_to(at)) best = u;
            }
            // When best is null, the reply tells apart diggers that were all on cooldown from a
            // list with no usable digger at all.
            if (best == null) return any && busy ? ait.akl.gq() : any ? ait.akl.aGl() : ait.akl.aGL();
            // Reach counts from the worker's edge: with the default 4.0 and a radius of 0.5, a
            // target up to 4.5 away is accepted.
            if (best.pos.distance_to(at) > reach + best.radius) return ait.akl.aGM();
            return start_dig(best, mode, at);
        }

        /// <summary>
        /// Checks the cell and that stock covers the cost but does not spend it; the charge is made
        /// when the dig completes in _dig_step. Returns the success value or the reason for
        /// refusal.
        /// </summary>
        public string start_dig(SimUnit u, string k, Vec2 at)
        {
            var cell = w.nav.to_cell(at);
            string why = _cell_ok(cell);
            if (why != ait.akl.f()) return why;
            // The 0.0001 slack lets a stock equal to the cost pass despite floating rounding; the
            // default cost is 15 for the deep kind and 5 for the other.
            if (p.stock(ait.akl.dj()) + 0.0001 < cfg_f(k + ait.akl.aGm(), k == ait.akl.aGj() ? 15.0 : 5.0)) return ait.akl.aP();
            // The worker is stopped and its position recorded, since _dig_step fails the dig once
            // the unit moves more than 0.6 away.
            w.ai.order_stop(u);
            // Finish tick is now plus the duration in seconds times tick_rate, e.g. the default
            // 3.0 s at 20 ticks per second gives 60 ticks.
            digs.append(new GdDict
            {
                [ait.akl.kj()] = u.id, [ait.akl.Fd()] = k, [ait.akl.mu()] = cell.x, [ait.akl.mV()] = cell.y,
                [ait.akl.bx()] = (double)u.pos.x, [ait.akl.gn()] = (double)u.pos.y,
                [ait.akl.Ia()] = w.tick + G.I(cfg_f(ait.akl.aGN(), 3.0) * w.tick_rate),
            });
            w.emit_slot(slot, new GdDict
            {
                [ait.akl.cX()] = ait.akl.aGn(), [ait.akl.kj()] = u.id, [ait.akl.Fd()] = k,
                [ait.akl.bx()] = w.nav.cell_center(cell).x, [ait.akl.gn()] = w.nav.cell_center(cell).y,
            });
            return ait.akl.f();
        }

        public string _cell_ok(Vec2i cell)
        {
            // Any failure, bounds, water or placement, collapses into one reason, so callers only
            // compare against the success value.
            if (!w.nav.in_bounds(cell) || w.map.is_water(cell)) return ait.akl.Nu();
            string why = SimCommands._placement_ok(w, p, cell, new Vec2i(1, 1), false, false, true);
            return why == ait.akl.f() ? ait.akl.f() : ait.akl.Nu();
        }

        public int _dig_of(long uid)
        {
            for (int j = 0; j < digs.Count; j++) if (G.I(G.D(digs[j])[ait.akl.kj()]) == uid) return j;
            return -1;
        }

        /// <summary>
        /// Returning true keeps the record and false drops it; a completed dig also returns false
        /// because the trap is already placed.
        /// </summary>
        public bool _dig_step(GdDict d)
        {
            var u = w.entities.get(G.I(d[ait.akl.kj()]), null) as SimUnit;
            if (u == null || !u.alive) return false;
            if (u.pos.distance_to(new Vec2(G.F(d[ait.akl.bx()]), G.F(d[ait.akl.gn()]))) > 0.6 ||
                (u.order != 0 && u.order != 3)) return false;       // walked off: the dig failed
            if (w.tick < G.I(d[ait.akl.Ia()])) return true;                                                    // mid-dig
            string k = G.S(d[ait.akl.Fd()]);
            var cell = new Vec2i(G.I(d[ait.akl.mu()]), G.I(d[ait.akl.mV()]));
            double cost = cfg_f(k + ait.akl.aGm(), k == ait.akl.aGj() ? 15.0 : 5.0);
            // Cell and stock are checked again at completion because either may have changed
            // during the dig.
            if (_cell_ok(cell) != ait.akl.f() || p.stock(ait.akl.dj()) + 0.0001 < cost) return false;          // spot lost / broke: dig failed
            p.add_stock(ait.akl.dj(), -cost);
            // The cooldown is written under the same key that command checks; the default is 15 s
            // for the deep kind and 10 s for the other.
            ready[k + ait.akl.bh() + u.id] = w.tick + G.I(cfg_f(k + ait.akl.aGO(), k == ait.akl.aGj() ? 15.0 : 10.0) * w.tick_rate);
            // Passing 1 makes room before placing, so the new trap lands within the cap.
            _limit_traps(1);
            var b = w.place_building(slot, k == ait.akl.aGj() ? ait.akl.aGP() : ait.akl.aGo(), cell, true, false, false, 0);
            traps.Add(b.id);
            return false;
        }

        /// <summary>
        /// Drops ids of missing or dead buildings, then kills the oldest traps until the count plus
        /// extra fits the cap; e.g. cap 8, 8 live traps, extra 1: one is killed, leaving 7 before
        /// the new one.
        /// </summary>
        public void _limit_traps(long extra)
        {
            for (int j = traps.Count - 1; j >= 0; j--) { var b = w.entities.get(traps[j], null) as SimBuilding; if (b == null || !b.alive) traps.RemoveAt(j); }
            long max_n = G.I(cfg_f(has_tech(ait.akl.aGp()) ? ait.akl.aGq() : ait.akl.aGQ(), 8.0));
            // The Count > 0 check ends the loop even when extra alone exceeds the cap.
            while (traps.Count > 0 && traps.Count + extra > max_n)
            {
                var old = w.entities.get(traps[0], null) as SimBuilding;
                traps.RemoveAt(0);
                if (old != null && old.alive) w.kill(old, -1);                          // oldest covers over
            }
        }

        /// <summary>
        /// Returns false only when the building's def names no trap kind; any trap kind counts as
        /// handled, whether or not it springs.
        /// </summary>
        public override bool trap_step(SimUnit u, SimBuilding b, bool enemy)
        {
            string k = G.S(G.Dn(b.def.get(ait.akl.Qv(), GdDict.Empty)).get(ait.akl.BU(), ait.akl.f()));
            if (k == ait.akl.f()) return false;
            if (!enemy || u.is_air) return true;                                        // a friendly or a flier passes
            SimEarthworks.reveal(w, b, u.team);                                         // the dirt is the giveaway
            // With the tech, trap damage and reveal use a multiplier defaulting to 1.5, e.g. deep
            // damage 40 becomes 60.
            double tech = has_tech(ait.akl.aGp()) ? cfg_f(ait.akl.aGR(), 1.5) : 1.0;
            if (k == ait.akl.aGj())
            {
                w.deal_damage(u, new GdDict { [ait.akl.Bh()] = ait.akl.LC(), [ait.akl.be()] = cfg_f(ait.akl.aGr(), 40.0) * tech }, new GdDict(), slot, 0, null);
                // The hold is skipped for a unit the damage just killed; a multiplier of 0.0 is
                // passed for the default 3 s.
                if (u.alive) hold(u, G.I(cfg_f(ait.akl.aGS(), 3.0) * w.tick_rate), 0.0);
                w.emit_slot(slot, new GdDict { [ait.akl.cX()] = ait.akl.aGs(), [ait.akl.bx()] = b.pos.x, [ait.akl.gn()] = b.pos.y });
            }
            else
            {
                // got starts at 1 for the stepper, so with the default target of 3, at most two
                // other units in the 3×3 cells around the trap are held too.
                long tgt        = G.I(cfg_f(ait.akl.aGT(), 3.0));
                long roofy      = G.I(cfg_f(ait.akl.aGt(), 6.0) * w.tick_rate);
                double side_mult = cfg_f(ait.akl.aGU(), 0.5);
                hold(u, roofy, side_mult);
                long got = 1L;
                for (int i = 0; i < w.units.Count && got < tgt; i++)
                {
                    var v = w.units[i];
                    if (object.ReferenceEquals(v, u) || !v.alive || v.is_air || !w.is_enemy(b.team, v.team)) continue;
                    var vc = w.nav.to_cell(v.pos);
                    if (vc.x < b.cell.x - 1 || vc.x > b.cell.x + 1 || vc.y < b.cell.y - 1 || vc.y > b.cell.y + 1) continue;
                    hold(v, roofy, side_mult);
                    got++;
                }
                // Reveals the area to the trap's team using two config values, defaulting to 3.0
                // and 10.0.
                w.houses.add_reveal(b.team, b.pos, cfg_f(ait.akl.aGu(), 3.0), cfg_f(ait.akl.aGV(), 10.0));
                w.emit_slot(slot, new GdDict { [ait.akl.cX()] = ait.akl.aGv(), [ait.akl.bx()] = b.pos.x, [ait.akl.gn()] = b.pos.y, [ait.akl.af()] = got });
            }
            if (b.alive) w.kill(b, -1);                                                 // tripped: a pit is spent
            return true;
        }

        /// <summary>
        /// Replaces the slow only if the old one has expired or the new multiplier is no weaker;
        /// the end tick is never shortened. E.g. at tick 100 with 0.5 until 200, hold for 50 ticks
        /// at 0.0 sets 0.0 and keeps 200.
        /// </summary>
        public void hold(SimUnit v, long ticks, double mult)
        {
            long until = w.tick + ticks;
            if (w.tick >= v.slow_until || mult <= v.slow_mult) { v.slow_mult = mult; v.slow_until = G.maxi(v.slow_until, until); }
        }

        /// <summary>
        /// Needs a living keep and at least 60 stock, then finds the nearest visible enemy ground
        /// unit within 120 of the keep.
        /// </summary>
        public void _auto_trap()
        {
            var keep = w.entities.get(p.keep_id, null) as SimBuilding;
            if (keep == null || !keep.alive || p.stock(ait.akl.dj()) < 60) return;
            SimEntity near = null;
            double bd = 120.0;
            for (int j = 0; j < w.units.Count; j++)
            {
                var u = w.units[j];
                // The owner check skips units whose owner index is not a player slot.
                if (!u.alive || u.is_air || u.owner >= w.players.Count || !w.is_enemy(p.team, u.team)) continue;
                double dd = u.pos.distance_to(keep.pos);
                if (dd >= bd || !w.visible_to_team(p.team, u)) continue;
                bd = dd; near = u;
            }
            if (near == null) return;
            // Tries idle diggers in turn and stops at the first whose deep dig starts; a refused
            // dig moves on to the next worker.
            for (int j = 0; j < w.units.Count; j++)
            {
                var u = w.units[j];
                if (u.owner != slot || !u.alive || u.type_key != ait.akl.aGh() || u.order != 0 || _dig_of(u.id) >= 0 ||
                    G.I(ready.get(ait.akl.aGW() + u.id, 0L)) > w.tick) continue;
                var o = near.pos - u.pos;
                if (o.length_squared() < 1.0) continue;                                 // already on top of the enemy
                // Aims 3 units from the worker toward the enemy, a spot it can reach without
                // walking.
                var gap = u.pos + o.normalized() * 3.0;
                if (start_dig(u, ait.akl.aGj(), gap) == ait.akl.f()) return;            // dig the deep one
            }
        }

        /// <summary>
        /// Applies only to huts that passed earlier checks, counting water cells in the one-cell
        /// ring around the footprint.
        /// </summary>
        public override string place_check(string key, GdDict def, Vec2i cell, Vec2i size, string err)
        {
            if (err != ait.akl.f() || key != ait.akl.aGJ()) return err;
            long wet = 0;
            // For a 2×2 footprint the loops cover 4×4 cells, skip the inner 2×2 and test the 12
            // ring cells; the default requirement is 2 wet cells.
            for (long dxw = -1; dxw <= size.x; dxw++)                                   // the ring around the hut must have enough wet cells
                for (long dyw = -1; dyw <= size.y; dyw++) {
                    if (dxw >= 0 && dxw < size.x && dyw >= 0 && dyw < size.y) continue;
                    var c = cell + new Vec2i(dxw, dyw);
                    if (w.nav.in_bounds(c) && w.map.is_water(c)) wet++;
                }
            return wet >= G.I(cfg_f(ait.akl.aGw(), 2.0)) ? ait.akl.f() : ait.akl.aGX();
        }

        /// <summary>
        /// Raises hut housing in this player's defs for huts built later, and grants the extra now
        /// for finished huts, e.g. 3 huts with the default add of 4 gives 12.
        /// </summary>
        public override void on_tech(string key)
        {
            if (key != ait.akl.aGx()) return;
            long add = G.I(cfg_f(ait.akl.aGY(), 4.0));
            // raise the hut's housing in its def, and grant it now for every finished hut
            var huts = G.D(G.D(p.defs[ait.akl.aE()])[ait.akl.aGJ()]);
            huts[ait.akl.Eu()] = G.I(huts.get(ait.akl.Eu(), 0L)) + add;
            long n = 0;
            for (int i = 0; i < w.buildings.Count; i++) { var b = w.buildings[i]; if (b.alive && b.built && b.owner == slot && b.type_key == ait.akl.aGJ()) n++; }

            if (n > 0) p.add_housing(add * n, w.pop_limit);
        }

        /// <summary>
        /// Radius comes from one of two config keys depending on the tech, each defaulting to 10.
        /// </summary>
        public double mist_r => cfg_f(has_tech(ait.akl.aGG()) ? ait.akl.aGZ() : ait.akl.aGy(), 10.0);

        public bool near_hut(Vec2 pos, double r)
        {
            double r2 = r * r;
            // Compares squared distances, so no square root is needed.
            for (int j = 0; j < huts.Count; j++) if (huts[j].distance_squared_to(pos) <= r2) return true;
            return false;
        }

        public override double stealth_near(SimUnit u)
        {
            // No stealth for fliers, garrisoned units, or while no huts are cached; otherwise the
            // config value, default 8.
            if (huts.Count == 0 || u.is_air || u.garrison_id != 0) return 0.0;
            return near_hut(u.pos, mist_r) ? cfg_f(ait.akl.aGz(), 8.0) : 0.0;
        }

        public override double speed_mult(SimUnit u)
        {
            // Only units whose def carries one particular value in this field are affected; all
            // others get 1.0.
            if (G.S(u.def.get(ait.akl.HV(), ait.akl.f())) != ait.akl.Hv()) return 1.0;
            double m = 1.0;
            if (w.snow.enabled)
            {
                var c = w.nav.to_cell(u.pos);
                if (w.nav.in_bounds(c))
                {
                    // Snow depth is stored row-major, so the index is y times map width plus x.
                    long dep = w.snow.depth[(int)(c.y * w.map.width + c.x)];
                    // m becomes the reciprocal of the snow factor, e.g. 0.5 gives 2.0; factors at
                    // or below 0.01 are ignored so m cannot grow huge.
                    if (dep != 0) { double s = w.snow.speed_mult(u, dep); if (s > 0.01) m = 1.0 / s; }
                }
            }
            // Near a hut (default radius 12) the result is multiplied by a default 1.1.
            if (huts.Count > 0 && near_hut(u.pos, cfg_f(ait.akl.agA(), 12.0))) m *= cfg_f(ait.akl.aga(), 1.1);
            return m;
        }

        /// <summary>
        /// Acts only on an end tick that is new and still in the future, adding (25 − the house
        /// value, default 15) seconds; at 20 ticks per second that is 200 ticks.
        /// </summary>
        public void _weave_mist()
        {
            var st = G.Dn(w.versus.heroes.house_until.get(slot, GdDict.Empty));
            long u = G.I(st.get(ait.akl.rj(), 0L));
            if (u <= mist_seen || u <= w.tick) return;
            double cur = G.F(G.Dn(G.Dn(w.data.houses.get(house, GdDict.Empty)).get(ait.akl.NM(), GdDict.Empty)).get(
                ait.akl.gA(), 15.0));
            u += G.I((cfg_f(ait.akl.agB(), 25.0) - cur) * w.tick_rate);
            st[ait.akl.rj()] = u;
            // Recording the extended value means the next call sees u ≤ mist_seen and leaves it
            // alone.
            mist_seen = u;
        }

        /// <summary>
        /// Counts living non-worker, non-cart units of this slot, then queues one unit of key at
        /// the first finished building of type at with an empty queue, only while fewer than want
        /// exist and at least min_army others do.
        /// </summary>
        public void _auto_train(string key, string at, long want, long min_army)
        {
            long have = 0, army = 0;
            for (int j = 0; j < w.units.Count; j++)
            {
                var u = w.units[j];
                if (!u.alive || u.owner != slot || u.is_worker || u.is_cart) continue;
                if (u.type_key == key) have++; else army++;
            }
            if (have >= want || army < min_army) return;
            for (int j = 0; j < w.buildings.Count; j++)
            {
                var b = w.buildings[j];
                if (b.alive && b.built && b.owner == slot && b.type_key == at && b.queue.size() == 0)
                {
                    SimCommands._train(w, p, new GdDict { [ait.akl.BR()] = b.id, [ait.akl.en()] = key, [ait.akl.af()] = 1L });
                    return;
                }
            }
        }

        /// <summary>
        /// True once every s seconds; the period is s times tick_rate, at least 1, and slot × 7
        /// offsets the phase. E.g. s = 10 at 20 ticks per second gives 200, so slot 2 fires when
        /// tick % 200 is 14.
        /// </summary>
        public bool takt(double s)
        {
            long per = G.maxi(1, G.I(s * w.tick_rate));
            return w.tick % per == (slot * 7) % per;
        }
    }
}
