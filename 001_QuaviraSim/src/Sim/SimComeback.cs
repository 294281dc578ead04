/*
 * Runs the comeback rules once per simulation tick. update checks last-stand and levy eligibility
 * on every tenth tick, restores levied units on every tick while any are outstanding, and sends
 * crown intel at a configured interval. Per-slot flags live in dictionaries whose presence alone
 * marks the state, while levy_units maps a unit id to its expiry tick and its original type. A
 * levy can be spent only after _check_levy has set levy_ready for that slot. retype both
 * conscripts workers and restores them, and resync_msgs and hash_into expose the state for
 * reconnects and checksums.
 */
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
    // Comeback mechanics: a last stand aura near a badly damaged keep, a one-time
    // levy of workers for a player who lost all military buildings, and crown intel
    // pings for the teams not holding the crown. State is keyed per player slot.
    public class SimComeback
    {
        public SimWorld w = null;
        /// <summary>
        /// Holds the "base" section of the comeback rules. A missing section falls back to an empty
        /// dictionary, and each feature then returns early, because it tests its own sub-section or
        /// _military for emptiness.
        /// </summary>
        public GdDict cfg = new GdDict();
        public GdDict last_stand = new GdDict();
        /// <summary>
        /// A slot is recorded here once it has had at least one finished military building; nothing
        /// in this class erases the entry, so it keeps gating the levy offer.
        /// </summary>
        public GdDict had_military = new GdDict();
        public GdDict levy_ready = new GdDict();
        /// <summary>
        /// Entries are never removed, so each slot gets at most one levy.
        /// </summary>
        public GdDict levy_used = new GdDict();
        /// <summary>
        /// Maps a unit id to [expiry tick, original type key], which _levy_expiry uses to turn the
        /// unit back.
        /// </summary>
        public GdDict levy_units = new GdDict();
        public GdArray _military = new GdArray();

        public SimComeback(SimWorld world)
        {
            w = world;
            cfg = (GdDict)((GdDict)w.rules.get(SimData.CFG_COMEBACK, GdDict.Empty)).get("base", new GdDict());
            // Type keys of the buildings that count as military for the levy; an empty list turns
            // the levy off.
            _military = (GdArray)((GdDict)cfg.get("levy", GdDict.Empty)).get("military_types", new GdArray());
        }

        public void update()
        {
            // Tick 0 is included, so a threshold crossing can be noticed up to nine ticks late.
            if (w.tick % 10L == 0L)
            {
                this._check_last_stand();
                this._check_levy();
            }
            if (!levy_units.is_empty())
            {
                this._levy_expiry();
            }
            GdDict ci = (GdDict)cfg.get("crown_intel", new GdDict());
            // The interval is clamped to at least 1 so the modulo can't divide by zero; with the
            // default 20, intel goes out on ticks 0, 20, 40 and so on.
            if (!ci.is_empty() && !w.match_rules.crown.is_empty() && w.tick % G.maxi(G.I(ci.get("interval", 20L)), 1L) == 0L)
            {
                this._crown_intel(ci);
            }
        }

        public void _check_last_stand()
        {
            GdDict ls_cfg = (GdDict)cfg.get(SimData.CFG_LAST_STAND, new GdDict());
            if (ls_cfg.is_empty() || w.is_coop())
            {
                return;
            }
            for (int i = 0; i < w.players.Count; i++)
            {
                SimPlayer p = w.players[i];
                SimBuilding keep = w.entities.get(p.keep_id, null) as SimBuilding;
                // A missing or dead keep counts as full health, so it can't start a last stand.
                // For example, 200 hp out of 1000 gives 0.2, which is below the default trigger of
                // 0.25.
                double frac = keep != null && keep.alive ? keep.hp / G.maxf(keep.max_hp, 1.0) : 1.0;
                bool standing = last_stand.has(p.slot);
                // A defeated player loses the flag without any event being sent.
                if (p.defeated)
                {
                    if (standing)
                    {
                        last_stand.erase(p.slot);
                    }
                }
                else if (!standing && frac < G.F(ls_cfg.get("trigger", 0.25)))
                {
                    // The state is entered below trigger and cleared only at or above clear, so a
                    // keep at 0.30 keeps whichever state it already had and doesn't flicker.
                    last_stand[p.slot] = true;
                    w.emit_public(new GdDict {
                        {"type", SimData.CFG_LAST_STAND},
                        {"slot", p.slot}, {"on", true}, {"x", keep.pos.x}, {"y", keep.pos.y},
                    });
                }
                else if (standing && frac >= G.F(ls_cfg.get("clear", 0.35)))
                {
                    last_stand.erase(p.slot);
                    w.emit_public(new GdDict {
                        {"type", SimData.CFG_LAST_STAND}, {"slot", p.slot}, {"on", false},
                    });
                }
            }
        }

        public void add_effects(GdDict into)
        {
            GdDict ls_cfg = (GdDict)cfg.get(SimData.CFG_LAST_STAND, new GdDict());
            foreach (object key in last_stand.keys())
            {
                // The slot key is used directly as an index into w.players. A dead keep adds no
                // effect, but its flag stays until the next check.
                SimBuilding keep = w.entities.get(w.players[(int)G.I(key)].keep_id, null) as SimBuilding;
                if (keep != null && keep.alive)
                {
                    SimVersus.add_effect(into, G.I(key), keep.pos, G.F(ls_cfg.get("radius", 22.0)), SimData.CFG_LAST_STAND, G.F(ls_cfg.get("fire_mult", 1.15)), 0.0, null);
                }
            }
        }

        public void _check_levy()
        {
            if (_military.is_empty() || w.is_coop())
            {
                return;
            }
            for (int i = 0; i < w.players.Count; i++)
            {
                SimPlayer p = w.players[i];
                if (p.defeated || levy_used.has(p.slot))
                {
                    continue;
                }
                // Counts only living, finished buildings owned by this slot whose type is listed
                // as military.
                long military = 0L;
                for (int k = 0; k < w.buildings.Count; k++)
                {
                    SimBuilding b = (SimBuilding)w.buildings[k];
                    if (b.alive && b.built && b.owner == p.slot && _military.has(b.type_key))
                    {
                        military++;
                    }
                }
                if (military > 0L)
                {
                    // Rebuilding any military building withdraws a pending offer and tells the
                    // player.
                    had_military[p.slot] = true;
                    if (levy_ready.has(p.slot))
                    {
                        levy_ready.erase(p.slot);
                        w.emit_slot(p.slot, new GdDict { {"type", SimWorld.MSG_COMEBACK}, {"ready", false} });
                    }
                    continue;
                }
                // The offer is made only to a player who once had military buildings and now has
                // none, and only on that transition, so the message isn't repeated.
                if (!had_military.has(p.slot) || levy_ready.has(p.slot))
                {
                    continue;
                }
                levy_ready[p.slot] = true;
                w.emit_slot(p.slot, new GdDict { {"type", SimWorld.MSG_COMEBACK}, {"ready", true} });
            }
        }

        public string levy(SimPlayer p)
        {
            // The checks run in order: already used, not offered, no live keep, no eligible
            // workers. Each returns its status string before any state changes.
            if (levy_used.has(p.slot))
            {
                return "already_used";
            }
            if (!levy_ready.has(p.slot))
            {
                return "not_available";
            }
            GdDict lc = (GdDict)cfg.get("levy", new GdDict());
            SimBuilding keep = w.entities.get(p.keep_id, null) as SimBuilding;
            if (keep == null || !keep.alive)
            {
                return "no_keep";
            }
            System.Collections.Generic.List<SimUnit> cands = new System.Collections.Generic.List<SimUnit>();
            for (int i = 0; i < w.units.Count; i++)
            {
                SimUnit u = (SimUnit)w.units[i];
                // Candidates are the slot's living workers that aren't carts or garrisoned and are
                // within the radius (default 40) of the keep's edge.
                if (u.alive && u.owner == p.slot && u.is_worker && !u.is_cart && u.garrison_id == 0L && keep.edge_distance(u.pos) <= G.F(lc.get("radius", 40.0)))
                {
                    cands.Add(u);
                }
            }
            if (cands.is_empty())
            {
                return "no_workers";
            }
            // Sorts by edge distance, with the unit id breaking ties, so the same units are picked
            // every time.
            cands.sort_custom((SimUnit a, SimUnit b) =>
            {
                double da = keep.edge_distance(a.pos);
                double db = keep.edge_distance(b.pos);
                return da < db || da == db && a.id < b.id;
            });
            // Duration in seconds is converted to ticks; for example, 90 s at 20 ticks per second
            // expires 1800 ticks from now.
            long expiry = w.tick + G.I(G.F(lc.get("duration_sec", 90.0)) * w.tick_rate);
            string soldier = G.S(lc.get("unit", SimData.DEFAULT_UNIT));
            long n = 0L;
            // Takes the nearest candidates, up to max_units (default 12).
            System.Collections.Generic.List<SimUnit> take = cands.slice(0L, G.I(lc.get("max_units", 12L)));
            for (int j = 0; j < take.Count; j++)
            {
                SimUnit u2 = take[j];
                // The original type is stored before retype overwrites type_key.
                levy_units[u2.id] = new GdArray { expiry, u2.type_key };
                this.retype(u2, soldier);
                n++;
            }
            // The levy counts as spent even when fewer than max_units workers were converted.
            levy_used[p.slot] = true;
            levy_ready.erase(p.slot);
            w.emit_public(new GdDict {
                {"type", "levy"}, {"slot", p.slot}, {"count", n},
                {"expires", expiry}, {"x", keep.pos.x}, {"y", keep.pos.y},
            });
            w.emit_slot(p.slot, new GdDict { {"type", SimWorld.MSG_COMEBACK}, {"ready", false}, {"used", true} });
            return SimData.OK;
        }

        public void _levy_expiry()
        {
            foreach (object k in levy_units.keys())
            {
                GdArray rec = (GdArray)levy_units[k];
                // Records whose expiry tick has not yet been reached stay untouched; due ones are
                // removed, and only a unit that is still alive is turned back.
                if (w.tick < G.I(rec[0]))
                {
                    continue;
                }
                levy_units.erase(k);
                SimUnit u = w.entities.get(k, null) as SimUnit;
                if (u != null && u.alive)
                {
                    this.retype(u, G.S(rec[1]));
                }
            }
        }

        /// <summary>
        /// Swaps the unit's definition in place. It does nothing if the owner has no definition for
        /// key; otherwise it drops orders, queue and carried cargo before changing stats.
        /// </summary>
        public void retype(SimUnit u, string key)
        {
            SimPlayer p = w.players[(int)u.owner];
            GdDict d = p.unit_def(key);
            if (d.is_empty())
            {
                return;
            }
            w.ai.order_stop(u);
            w.ai.clear_queue(u);
            u.goal = u.pos;
            u.carry = 0.0;
            u.carry_res = SimData.OK;
            u.loot_carry = false;
            // Population changes by the difference between the two types; a worker costing 1
            // turned into a soldier costing 2 adds 1.
            p.pop += G.I(d.get("pop", 1L)) - G.I(u.def.get("pop", 1L));
            // The health fraction is kept: 30/60 becomes 50/100 when the new max is 100, and the
            // result is never below 1.
            double frac = u.hp / G.maxf(u.max_hp, 1.0);
            u.type_key = key;
            u.type_id = w.data.type_id(key);
            u.def = d;
            u.max_hp = G.F(d[SimData.U_MAX_HP]);
            u.hp = G.maxf(1.0, frac * u.max_hp);
            u.vision = G.F(d[SimData.U_VISION]);
            u.classes = (GdArray)d[SimData.U_CLASSES];
            u.radius = G.F(d["radius"]);
            u.base_speed = G.F(d[SimData.U_SPEED]);
            u.attack = (GdDict)d[SimData.U_ATTACK];
            u.bonus = (GdDict)d[SimData.U_BONUS];
            u.is_worker = G.B(d.get("is_worker", false));
            u.buildings_only = G.S(u.attack.get(SimData.RAID_KEY_TARGET, SimData.TRG_ALL)) == SimData.TRG_BUILDINGS;
        }

        public void on_killed(SimEntity e)
        {
            // Dropping the record means a dead levied unit is never restored.
            levy_units.erase(e.id);
        }

        public void _crown_intel(GdDict ci)
        {
            long holder = G.I(w.match_rules.crown["holder"]);
            // Looks up the site named by the crater post key; with no such site, no intel is sent.
            GdDict hp = w.site(G.S(((GdDict)w.rules[SimData.CFG_CRATER])[SimData.CR_POST]));
            if (hp.is_empty())
            {
                return;
            }
            double range = G.F(ci.get("radius", 30.0));
            double cell = G.maxf(G.F(ci.get("cell", 4.0)), 1.0);
            GdArray cells = new GdArray();
            GdDict seen = new GdDict();
            for (int i = 0; i < w.units.Count; i++)
            {
                SimUnit u = (SimUnit)w.units[i];
                // Only living non-worker units of the holding team within range of the post are
                // reported.
                if (!u.alive || u.is_worker || u.team != holder || u.owner >= w.players.Count || u.pos.distance_to((Vec2)hp[SimData.KEY_POS]) > range)
                {
                    continue;
                }
                // Positions are bucketed into cells and each cell is reported once at its centre;
                // with cell 4, a unit at (10.3, 5.9) falls in cell (2, 1) and is reported at (10,
                // 6).
                Vec2i c = new Vec2i(G.I(u.pos.x / cell), G.I(u.pos.y / cell));
                if (seen.has(c))
                {
                    continue;
                }
                seen[c] = true;
                cells.Add(new GdArray { G.roundi((c.x + 0.5) * cell), G.roundi((c.y + 0.5) * cell) });
            }
            // Every living team except the holder gets the same message, even when the cell list
            // is empty.
            System.Collections.Generic.List<long> teams = w.living_teams();
            for (int j = 0; j < teams.Count; j++)
            {
                long team = teams[j];
                if (team != holder)
                {
                    w.emit_team(team, new GdDict {
                        {"type", "crown_intel"}, {"holder", holder},
                        {"cells", cells}, {"x", ((Vec2)hp[SimData.KEY_POS]).x}, {"y", ((Vec2)hp[SimData.KEY_POS]).y},
                    });
                }
            }
        }

        public GdArray resync_msgs(long slot)
        {
            GdArray msgs = new GdArray();
            // Levy status is sent only to a slot that has been offered or has used the levy, while
            // every active last stand is resent with the resync flag.
            if (levy_ready.has(slot) || levy_used.has(slot))
            {
                msgs.Add(new GdDict { {"type", SimWorld.MSG_COMEBACK}, {"ready", levy_ready.has(slot)}, {"used", levy_used.has(slot)} });
            }
            foreach (object k in last_stand.keys())
            {
                msgs.Add(new GdDict {
                    {"type", SimData.CFG_LAST_STAND}, {"slot", k}, {"on", true}, {"resync", true},
                });
            }
            return msgs;
        }

        public void hash_into(System.Collections.Generic.List<double> f)
        {
            // Adds each levied unit's id and expiry tick, then the number of slots in last stand.
            foreach (object k in levy_units.keys())
            {
                f.Add(G.I(k));
                f.Add(G.I(((GdArray)levy_units[k])[0]));
            }
            f.Add(last_stand.size());
        }
    }
}
