/*
 * Revives a fallen hero through a per-slot ritual kept in the rec dictionary. order_revive charges
 * the cost and sends the nearest free priest to the body, and _update_ritual then advances the
 * ritual through gathering, rite, carry and keep phases until _revive spawns the hero beside a
 * friendly keep. A failure in the later phases drops the body where the priest stands and cancels
 * the ritual, refunding the payer when the refund flag is set. The carriers map links a carrying
 * priest's id to the slot whose body he holds and is cleared whenever a ritual ends. Dragon rider
 * records live in riders, and _update_riders keeps each mounted rider on its dragon and resolves
 * pending mounts.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
    /// Hero death, revival rituals, dragon riding.
    public partial class SimHeroes
    {
        // ---- Revive cost ---------------------------------------------------

        public GdDict revive_cost(long slot)
        {
            // The multiplier grows linearly with past revives and is then scaled by the player's
            // ruins cost_mult; for example with escalate 0.5, two earlier revives and cost_mult
            // 1.0, mult is 1 + 0.5 * 2 = 2.0, so a base cost of 100 becomes 200. Each resource in
            // the base cost is rounded on its own.
            GdDict rc = _rc();
            // A slot with no record gets an empty dict, so revives reads as 0 and the multiplier
            // starts at 1.0.
            GdDict r = (GdDict)rec.get(slot, new GdDict());
            double mult = 1.0 + G.F(rc.get("escalate", 0.5)) * G.I(r.get("revives", 0L));
            mult *= G.F(((GdDict)w.players[(int)slot].defs["ruins"]).get("cost_mult", 1.0));
            GdDict cost = new GdDict();
            GdDict baseCost = (GdDict)rc.get("cost", new GdDict());
            foreach (object key in baseCost.keys())
                cost[key] = G.roundf(G.F(baseCost[key]) * mult);
            return cost;
        }

        // ---- Revival: priest bears the body home ---------------------------

        public string order_revive(SimPlayer p, List<SimUnit> units, long slot = -1)
        {
            // A negative slot means the caller restores their own hero.
            if (slot < 0) slot = p.slot;
            // Restoring an ally's hero needs the slot in range, on the same team and not defeated;
            // the caller still pays from their own stock.
            if (slot != p.slot && !(slot < w.players.Count && w.players[(int)slot].team == p.team && !w.players[(int)slot].defeated))
                return "invalid"; // Only an undefeated ally's hero can be restored.

            GdDict r = (GdDict)rec.get(slot, new GdDict());
            // Only a body in the fallen state can be revived; a living hero or a slot with no
            // record yields no_body.
            if (r.Count == 0 || G.S(r["state"]) != "fallen") return "no_body";

            GdDict rt = (GdDict)r["ritual"];
            // A ritual whose priest is still alive blocks a new one; the one exception is a repeat
            // order during carry from the priest's owner, which reroutes him home instead of
            // restarting.
            if (rt.Count != 0)
            {
                SimUnit priest1 = w.entities.get(G.I(rt["priest"]), null) as SimUnit;
                if (priest1 != null && priest1.alive)
                {
                    if (G.S(rt.get("phase", "ok")) == "carry" && priest1.owner == p.slot
                            && _route_home(slot, r, priest1))
                        return "ok";
                    return "busy";
                }
                // A ritual whose priest has died is cleared without refund before a new priest is
                // chosen.
                _cancel_ritual(slot, false);
            }

            // nearest ungarrisoned priest
            SimUnit nearest = null;
            double nd = double.PositiveInfinity;
            Vec2 bp = (Vec2)r["pos"];
            for (int i = 0; i < units.Count; i++)
            {
                SimUnit v = units[i];
                // Units that are not priests and priests inside a garrison are skipped.
                if (!G.B(v.def.get("priest", false)) || v.garrison_id != 0L) continue;
                double d = v.pos.distance_to(bp);
                if (d < nd) { nd = d; nearest = v; }
            }
            if (nearest == null) return "no_priest";
            GdDict cost = revive_cost(slot);
            // Affordability is checked before anything is paid or ordered, so a shortfall leaves
            // the world unchanged.
            if (!p.can_afford(cost)) return "cost";
            p.pay(cost);
            w.ai.clear_queue(nearest);
            w.ai.order_move(nearest, bp, false);
            // since stays -1 until the priest reaches the body, and refuge stays 0 until a keep is
            // chosen for the carry.
            r["ritual"] = new GdDict { { "priest", nearest.id }, { "phase", "gathering" }, { "since", -1L }, { "cost", cost }, { "refuge", 0L } };
            // payer is stored only when an ally pays, so refunds and ritual notes also reach that
            // player.
            if (slot != p.slot) ((GdDict)r["ritual"])["payer"] = p.slot;
            _ritual_note(slot, new GdDict { { "ev", "ritual" }, { "slot", slot }, { "state", "gathering" }, { "priest", nearest.id }, { "x", bp.x }, { "y", bp.y } });
            w.emit_slot(slot, msg(slot));
            return "ok";
        }

        public void _ritual_note(long slot, GdDict ev)
        {
            w.emit_slot(slot, ev);
            GdDict r = G.Dn(G.Dn(rec.get(slot, null)).get("ritual", null));
            // With no payer entry the slot itself is used, so the second emit happens only when an
            // ally is paying.
            long pay = G.I(r.get("payer", slot));
            if (pay != slot) w.emit_slot(pay, ev.duplicate());
        }

        /// <summary>
        /// Picks the living, built keep of any teammate with the smallest edge distance from the
        /// point; if none qualifies it falls back to the hero owner's keep_id, and it returns null
        /// unless that building is alive.
        /// </summary>
        public SimBuilding _recovery_home(long slot, Vec2 from)
        {
            long t = w.players[(int)slot].team;
            SimBuilding best = null;
            double bd = double.PositiveInfinity;
            for (int i = 0; i < w.buildings.Count; i++)
            {
                SimBuilding b = w.buildings[i];
                // The owner bounds check guards the players index before the team is read.
                if (!b.alive || !b.built || b.type_key != "keep" || b.owner < 0 || b.owner >= w.players.Count
                        || w.players[(int)b.owner].team != t) continue;
                double d = b.edge_distance(from);
                if (d < bd) { bd = d; best = b; }
            }
            if (best == null) best = w.entities.get(w.players[(int)slot].keep_id, null) as SimBuilding;
            return best != null && best.alive ? best : null;
        }

        /// <summary>
        /// Sends the priest to a point two units outside the keep's nearest edge rather than into
        /// the building, and records the keep and that goal so the carry phase can check he is
        /// still on course. For example, with the nearest edge point at (10,0) and the priest at
        /// (13,0), away is (1,0) and the goal is (12,0).
        /// </summary>
        public bool _route_home(long slot, GdDict r, SimUnit priest)
        {
            GdDict rt = (GdDict)r["ritual"];
            SimBuilding home = _recovery_home(slot, priest.pos);
            if (home == null) return false;
            Vec2 at = home.closest_point(priest.pos);
            Vec2 away = at.direction_to(priest.pos);
            // When the priest stands exactly on the edge point the direction is zero, so the
            // direction away from the keep's centre is used instead.
            if (away.is_zero_approx()) away = at.direction_to(home.pos) * -1.0;
            Vec2 goal = at + away * 2.0;
            w.ai.clear_queue(priest);
            w.ai.order_move(priest, goal, false);
            rt["refuge"] = home.id;
            rt["road_goal"] = goal;
            // road_tries counts routes issued; the carry phase retries only while it is below 3.
            rt["road_tries"] = G.I(rt.get("road_tries", 0L)) + 1L;
            return true;
        }

        public void _update_ritual(long slot, GdDict r)
        {
            GdDict rt = (GdDict)r["ritual"];
            SimUnit priest = w.entities.get(G.I(rt["priest"]), null) as SimUnit;
            // A missing or dead priest ends the ritual without refund.
            if (priest == null || !priest.alive) { _cancel_ritual(slot, false); return; }
            double reach = G.F(_rc().get("reach", 4.0));
            string ph = G.S(rt.get("phase", "gathering"));
            Vec2 body = (Vec2)r["pos"];

            if (ph == "gathering")
            {
                if (priest.pos.distance_to(body) <= reach)
                {
                    rt["phase"] = "rite"; rt["since"] = w.tick;
                    w.ai.order_stop(priest);
                    w.emit_public(new GdDict { { "ev", "ritual" }, { "slot", slot }, { "state", "rite" }, { "priest", priest.id }, { "x", body.x }, { "y", body.y }, { "fin", w.tick + _rticks("rite_ticks", 3.0) } });
                    w.emit_slot(slot, msg(slot));
                    return;
                }
                // While gathering, the ritual survives only while the priest is moving (order 1)
                // toward a goal within reach of the body; any other order cancels it with refund.
                bool intent = priest.order == 1 && priest.goal.distance_to(body) <= reach;
                if (!intent) _cancel_ritual(slot, true);
                return;
            }
            if (ph == "rite")
            {
                // The half-unit slack lets the priest settle after stopping without breaking the
                // rite, but any new order cancels it.
                if (priest.pos.distance_to(body) > reach + 0.5 || priest.order != 0)
                {
                    _cancel_ritual(slot, true); return;
                }
                // activity is zeroed every tick so the priest stays idle during the rite.
                priest.activity = 0;
                // For example, with since 100 and _rticks returning 30, the rite completes on tick
                // 130.
                if (w.tick < G.I(rt["since"]) + _rticks("rite_ticks", 3.0)) return;
                rt["phase"] = "carry"; rt["since"] = w.tick;
                rt["road_tries"] = 0L;
                r["motion"] = "borne"; // on his shoulders now
                // From here the body travels with the priest; carriers lets _carrier_killed drop
                // it where he dies.
                carriers[priest.id] = slot;
                // With no keep to head for, the body is dropped at the rite spot and the cost
                // refunded.
                if (!_route_home(slot, r, priest))
                {
                    _drop_body(slot, r, priest); _cancel_ritual(slot, true); return;
                }
                SimBuilding home0 = w.entities.get(G.I(rt["refuge"]), null) as SimBuilding;
                _body_event(slot, r);
                _ritual_note(slot, new GdDict { { "ev", "ritual" }, { "slot", slot }, { "state", "carry" }, { "priest", priest.id }, { "x", home0.pos.x }, { "y", home0.pos.y }, { "refuge", home0.id } });
                w.emit_slot(slot, msg(slot));
                return;
            }
            if (ph == "carry")
            {
                SimBuilding home = w.entities.get(G.I(rt["refuge"]), null) as SimBuilding;
                // If the target keep is gone or dead, a new home is chosen, and the body is
                // dropped only when none is found.
                if (home == null || !home.alive)
                {
                    if (!_route_home(slot, r, priest)) { _drop_body(slot, r, priest); _cancel_ritual(slot, true); }
                    return;
                }
                // Arrival is measured from the keep's edge using rest_reach, not from its centre.
                if (home.edge_distance(priest.pos) <= G.F(_rc().get("rest_reach", 4.0)))
                {
                    rt["phase"] = "keep"; rt["since"] = w.tick;
                    // The body's position is fixed at the priest's spot for the wait.
                    r["motion"] = "keep"; r["pos"] = priest.pos;
                    w.ai.order_stop(priest);
                    _body_event(slot, r);
                    w.emit_public(new GdDict { { "ev", "ritual" }, { "slot", slot }, { "state", "keep" }, { "priest", priest.id }, { "refuge", home.id }, { "x", home.pos.x }, { "y", home.pos.y }, { "fin", w.tick + _rticks("wait_ticks", 120.0) } });
                    w.emit_slot(slot, msg(slot));
                    return;
                }
                Vec2 goal = (Vec2)rt.get("road_goal", home.pos);
                // A priest still walking toward the recorded road goal needs nothing this tick.
                if (priest.order == 1 && priest.goal.distance_to(goal) <= reach) return;
                // road_tries is reset to 0 at the end of the rite and the first route raises it to
                // 1, so a priest who stopped short gets at most three routes before the body is
                // dropped.
                if (priest.order == 0 && G.I(rt.get("road_tries", 0L)) < 3L && _route_home(slot, r, priest)) return;
                _drop_body(slot, r, priest); _cancel_ritual(slot, true);
                return;
            }
            if (ph != "keep") return;
            // waiting at the keep
            SimBuilding refuge = w.entities.get(G.I(rt["refuge"]), null) as SimBuilding;
            // During the wait the priest must stay within rest_reach plus one of a living keep
            // with no order; otherwise the body is dropped and the cost refunded.
            if (refuge == null || !refuge.alive || refuge.edge_distance(priest.pos) > G.F(_rc().get("rest_reach", 4.0)) + 1.0
                    || priest.order != 0)
            {
                _drop_body(slot, r, priest); _cancel_ritual(slot, true);
                return;
            }
            priest.activity = 0;
            // _revive replaces the ritual with an empty one, so this branch is not reached again
            // for the same ritual.
            if (w.tick >= G.I(rt["since"]) + _rticks("wait_ticks", 120.0)) _revive(slot, r, refuge);
        }

        /// <summary>
        /// Leaves the body where the priest stands and marks it loose; cancelling the ritual is
        /// left to the caller.
        /// </summary>
        public void _drop_body(long slot, GdDict r, SimUnit priest)
        {
            carriers.erase(priest.id);
            r["pos"] = priest.pos;
            r["motion"] = "loose";
            _body_event(slot, r);
        }

        /// <summary>
        /// A body resting at a keep is reported at the keep's centre, and priest is 0 when the body
        /// is loose or no ritual exists.
        /// </summary>
        public GdDict _body_msg(long slot, GdDict r)
        {
            GdDict rt = (GdDict)r["ritual"];
            Vec2 p = (Vec2)r["pos"];
            string motion = G.S(r.get("motion", "loose"));
            SimBuilding home = motion == "keep"
                ? w.entities.get(G.I(rt.get("refuge", 0L)), null) as SimBuilding : null;
            if (home != null) p = home.pos;
            GdDict m = new GdDict {
                {"ev", "body"}, {"slot", slot}, {"name", G.S(r["name"])}, {"vocation", G.S(r["vocation"])},
                {"state", motion},
                {"x", p.x}, {"y", p.y},
                {"priest", motion == "loose" || rt.Count == 0 ? 0L : G.I(rt["priest"])},
                {"refuge", motion == "keep" ? G.I(rt.get("refuge", 0L)) : 0L}
            };
            // fin is the same tick at which _update_ritual ends the wait.
            if (motion == "keep") m["fin"] = G.I(rt["since"]) + _rticks("wait_ticks", 120.0);
            return m;
        }

        public void _body_event(long slot, GdDict r) => w.emit_public(_body_msg(slot, r));

        /// <summary>
        /// The body falls where the carrier died, and the ritual record is left in place;
        /// _update_ritual cancels a ritual whose priest is dead without refund.
        /// </summary>
        public void _carrier_killed(SimUnit u)
        {
            long slot = G.I(carriers[u.id]);
            carriers.erase(u.id);
            GdDict r = G.Dn(rec.get(slot, null));
            if (r.Count == 0 || G.S(r["state"]) != "fallen") return;
            r["pos"] = u.pos;
            r["motion"] = "loose";
            _body_event(slot, r);
        }

        /// <summary>
        /// Clears the carrier link, loosens a carried or kept body at its last recorded position,
        /// optionally refunds the payer, and notifies both the hero's slot and a distinct payer.
        /// </summary>
        public void _cancel_ritual(long slot, bool refund)
        {
            GdDict r = (GdDict)rec[slot];
            GdDict rt = (GdDict)r["ritual"];
            if (rt.has("priest")) carriers.erase(G.I(rt["priest"]));
            if (G.S(r.get("motion", "loose")) != "loose" && G.S(r["state"]) == "fallen")
            {
                r["motion"] = "loose";
                _body_event(slot, r);
            }
            if (refund && rt.has("cost")) w.players[(int)G.I(rt.get("payer", slot))].refund((GdDict)rt["cost"]);
            // The payer is read before the ritual is replaced, because the new empty dict no
            // longer holds it.
            long pay = G.I(rt.get("payer", slot));
            r["ritual"] = new GdDict();
            GdDict ev = new GdDict { { "ev", "ritual" }, { "slot", slot }, { "state", "cancelled" }, { "refund", refund } };
            w.emit_slot(slot, ev);
            if (pay != slot) w.emit_slot(pay, ev.duplicate());
            w.emit_slot(slot, msg(slot));
        }

        /// <summary>
        /// Spawns the hero at a spawn point found near the keep, restores its level and sets hp to
        /// the revive_hp share of max hp with a floor of 1; for example max_hp 200 and revive_hp
        /// 0.5 give 100.
        /// </summary>
        public void _revive(long slot, GdDict r, SimBuilding home)
        {
            SimPlayer p = w.players[(int)slot];
            GdDict rt = (GdDict)r["ritual"];
            carriers.erase(G.I(rt["priest"]));
            SimUnit unit = w.spawn_unit(slot, G.S(r["vocation"]), w.find_spawn_point(home, p.team, w.tick));
            r["id"] = unit.id;
            r["state"] = "alive";
            r["motion"] = "loose";
            r["ritual"] = new GdDict();
            r["revives"] = G.I(r["revives"]) + 1L;
            r["stamp"] = new GdArray { w.tick, w.tick };
            // _by_id maps the new unit id back to the slot so the hero record can be found from
            // the unit.
            _by_id[unit.id] = slot;
            _apply_level(unit, G.I(r["level"]));
            unit.hp = G.maxf(1.0, unit.max_hp * G.F(_rc().get("revive_hp", 0.5)));
            w.emit_public(new GdDict {
                {"ev", "hero_revived"}, {"slot", slot}, {"name", G.S(r["name"])},
                {"x", unit.pos.x}, {"y", unit.pos.y}, {"revives", G.I(r["revives"])},
                {"refuge", home.id}
            });
            w.emit_slot(slot, msg(slot));
        }

        /// Restores a fallen hero at the given point; no ordinary revive cost is charged.
        public SimUnit revive_hero_at(long slot, Vec2 at, double hp_frac)
        {
            GdDict r = (GdDict)rec.get(slot, GdDict.Empty);
            if (r.Count == 0 || G.S(r["state"]) != "fallen") return null;
            // Any ritual in progress is cancelled with refund, since this path charges nothing.
            if (((GdDict)r["ritual"]).Count != 0) _cancel_ritual(slot, true);
            SimUnit u = w.spawn_unit(slot, G.S(r["vocation"]), at);
            r["id"] = u.id;
            r["state"] = "alive";
            r["motion"] = "loose";
            r["ritual"] = new GdDict();
            r["revives"] = G.I(r["revives"]) + 1L;
            r["stamp"] = new GdArray { w.tick, w.tick };
            _by_id[u.id] = slot;
            _apply_level(u, G.I(r["level"]));
            // hp_frac is clamped to 0..1, so 1.5 gives full health and 0 gives 1 hp.
            u.hp = G.maxf(1.0, u.max_hp * G.clampf(hp_frac, 0.0, 1.0));
            w.emit_public(new GdDict {
                {"ev", "hero_revived"}, {"slot", slot}, {"name", G.S(r["name"])},
                {"x", u.pos.x}, {"y", u.pos.y}, {"revives", G.I(r["revives"])},
                {"refuge", 0L}
            });
            w.emit_slot(slot, msg(slot));
            return u;
        }

        public GdDict _ritual_view(GdDict rt)
        {
            if (rt.Count == 0) return new GdDict();
            string ph = G.S(rt.get("phase", "gathering"));
            long since = G.I(rt["since"]);
            // fin is -1 for gathering and carry, which have no timed end.
            long fin = ph == "rite" ? since + _rticks("rite_ticks", 3.0)
                : (ph == "keep" ? since + _rticks("wait_ticks", 120.0) : -1L);
            return new GdDict { { "priest", G.I(rt["priest"]) }, { "since", since }, { "phase", ph }, { "fin", fin }, { "refuge", G.I(rt.get("refuge", 0L)) } };
        }

        /// <summary>
        /// Appends a body event for every fallen hero so a receiver can rebuild all body markers at
        /// once.
        /// </summary>
        public void _body_resync(GdArray @out)
        {
            foreach (object k in rec.keys())
            {
                GdDict r = (GdDict)rec[k];
                if (G.S(r["state"]) == "fallen") @out.append(_body_msg(G.I(k), r));
            }
        }

        // ---- Dragon riding (sim side) -------------------------------------

        public GdDict _rider_rec(long slot)
        {
            // A missing entry or one that is not a dict gives an empty record, which callers treat
            // as no rider.
            return riders.get(slot, null) is GdDict gd ? gd : new GdDict();
        }

        public GdDict rider_cfg(long slot)
        {
            GdDict r = _rider_rec(slot);
            if (r.Count == 0 || slot < 0 || slot >= w.players.Count) return new GdDict();
            // The rider configuration is the passenger block of the rider vocation's unit
            // definition for that player.
            return G.Dn(((GdDict)w.players[(int)slot].unit_def(G.S(r["vocation"]))).get("passenger", null));
        }

        public GdDict rider_passive(long slot) => G.Dn(rider_cfg(slot).get("passive", null));

        public GdDict rider_ability(long slot, long idx)
        {
            GdArray abs_arr = G.An(rider_cfg(slot).get("abilities", null));
            // An index outside the list returns an empty dict.
            return idx >= 0 && idx < abs_arr.Count ? (GdDict)abs_arr[(int)idx] : new GdDict();
        }

        public GdDict _rider_ability_key(long slot, string key)
        {
            GdArray abs_arr = G.An(rider_cfg(slot).get("abilities", null));
            for (int i = 0; i < abs_arr.Count; i++)
            {
                GdDict a = (GdDict)abs_arr[i];
                // Abilities are matched by name, and the first match wins.
                if (G.S(a.get("name", "ok")) == key) return a;
            }
            return new GdDict();
        }

        public SimUnit rider_of(long slot)
        {
            GdDict r = _rider_rec(slot);
            // A unit id of 0 means the slot has no rider unit.
            if (r.Count == 0 || G.I(r["unit"]) == 0) return null;
            SimUnit u = w.entities.get(G.I(r["unit"]), null) as SimUnit;
            return u != null && u.alive ? u : null;
        }

        public bool is_rider(SimEntity u)
        {
            if (u == null || !riders.has(u.owner)) return false;
            // A unit counts as a rider only if it is the exact unit registered for its owner.
            return G.I(((GdDict)riders[u.owner])["unit"]) == u.id;
        }

        public SimUnit mounted_dragon(long slot)
        {
            GdDict r = _rider_rec(slot);
            if (r.Count == 0 || G.I(r.get("mounted", 0L)) == 0) return null;
            SimUnit u = w.entities.get(G.I(r["mounted"]), null) as SimUnit;
            return u != null && u.alive ? u : null;
        }

        public bool is_mounted_dragon(SimEntity d)
        {
            // Only the dragon flag on the unit definition is checked, not whether anyone is
            // mounted on it.
            return d is SimUnit su && G.B(su.def.get("dragon", false));
        }

        public void register_rider(SimUnit u)
        {
            if (u.owner < 0 || u.owner >= w.players.Count) return;
            // Registering replaces any earlier record for that owner, resetting mounted and
            // pending_mount to 0.
            riders[u.owner] = new GdDict {
                {"unit", u.id}, {"vocation", u.type_key}, {"mounted", 0L}, {"pending_mount", 0L},
                {"stamp", new GdArray { 0L, 0L }}
            };
            w.emit_slot(u.owner, rider_msg(u.owner));
        }

        public void _update_riders()
        {
            foreach (object k in riders.keys())
            {
                long slot = G.I(k); GdDict r = (GdDict)riders[k];
                SimUnit u = rider_of(slot);
                if (u == null) continue;
                SimUnit drg = mounted_dragon(slot);
                if (drg != null)
                {
                    // Both current and previous positions follow the dragon each tick.
                    u.pos = drg.pos; u.prev_pos = drg.pos;
                    _rider_hp_sync(slot, r, u, drg);
                }
                else if (G.I(r["mounted"]) != 0L) _dismount(slot, true);
                if (G.I(r["pending_mount"]) != 0L) _try_pending_mount(slot, r, u);
            }
        }
    }
}
