/*
 * Keeps one hero per player slot. Per-slot records in rec hold level, xp, cooldowns, active timers
 * and lifecycle state, and _by_id maps a living hero unit's id back to its slot. update runs once
 * per tick: it spawns each player's first hero once the player's age reaches appear_age, advances
 * rituals for fallen heroes, expires timed abilities and drives periodic effects such as burning,
 * healing and rage timeouts. Kills arrive through on_killed, which grants xp via _credit and
 * add_xp and clears the dead unit from the effect tables. use_ability reads an ability from hero
 * config, scales it by the slot's level, checks cooldown, one-time use and cost, then casts and
 * charges.
 */
using System;
using System.Linq;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
    public partial class SimHeroes
    {
        public const double STEER_PICK_M = 4.0;
        public const double COOL_EPS = 1e-9;

        /// <summary>
        /// Set in the constructor; nearly every method reads the world through it.
        /// </summary>
        public SimWorld w = null;

        public GdDict cfg = new GdDict();
        public GdArray levels = new GdArray();
        public GdDict scaling = new GdDict();
        public GdDict hdata = new GdDict();
        public long appear_age = 2L;
        public GdDict rec = new GdDict();
        /// <summary>
        /// Written when a hero spawns and erased when it dies, so is_hero is true only for heroes
        /// still standing.
        /// </summary>
        public GdDict _by_id = new GdDict();            // hero unit id -> pid
        public GdDict temp_units = new GdDict();
        public GdDict burning = new GdDict();
        public GdDict fire_zones = new GdDict();
        /// <summary>
        /// update removes entries whose tick has passed and clears the unit's order and target.
        /// </summary>
        public GdDict rage = new GdDict();              // unit id -> end tick
        public GdDict sabotaged = new GdDict();
        public GdDict build_boost = new GdDict();
        public GdDict steady = new GdDict();
        /// <summary>
        /// A missing slot or passive reads as -1, so house_active is then false for any tick of
        /// zero or more.
        /// </summary>
        public GdDict house_until = new GdDict();       // pid -> {passive -> tick}
        public GdArray volleys = new GdArray();
        public bool stealth_any = false;

        public long _zone_next = 1L;
        public GdDict _stealth_cache = new GdDict();
        public long _stealth_tick = -1L;
        public GdArray _slow_sources = new GdArray();
        public GdArray _tmp = new GdArray();
        /// <summary>
        /// The constructor clamps this to at least 1, so the modulo test in update never divides by
        /// zero.
        /// </summary>
        public long _burn_every = 5L;
        public double _gf_mult = 1.0;
        public GdDict carriers = new GdDict();
        public GdDict riders = new GdDict();
        public GdDict steer_st = new GdDict();
        public Vec2 cast_aim = Vec2.INF;

        public SimHeroes(SimWorld world)
        {
            w = world;
            // Hero settings sit two levels deep, at rules["heroes"]["heroes"]; a missing level
            // falls back to an empty dictionary.
            cfg = (GdDict)((GdDict)w.rules.@get("heroes", GdDict.Empty)).@get("heroes", new GdDict());
            // If the key is absent, a single level at 0 xp is used, so level_def and the cap
            // lookup in add_xp have an entry to read.
            levels = (GdArray)(cfg.@get("levels", new GdArray { new GdDict { { "xp", 0L } } }));
            scaling = G.Dn(cfg.@get("scaling", GdDict.Empty));
            hdata = w.data.heroes;
            appear_age = G.I(hdata.@get("appear_age", 2L));
            _burn_every = Math.Max(G.I(cfg.@get("burn_interval", 5L)), 1L);
            _gf_mult = G.F(G.Dn(w.rules.@get("finders", GdDict.Empty)).@get("damage_mult", 1.0));
        }

        public GdDict hero_cfg(long slot)
        {
            // An out-of-range slot yields an empty dictionary, so ability and passive for that
            // slot come back empty too.
            if (slot < 0 || slot >= w.players.Count) return new GdDict();
            return (GdDict)((GdDict)hdata.@get("heroes", GdDict.Empty))
                                 .@get(w.players[(int)slot].hero, new GdDict());
        }

        public string hero_key(long slot)
        {
            return (slot < 0 || slot >= w.players.Count) ? "" : w.players[(int)slot].hero;
        }

        public GdDict ability(long slot, long idx)
        {
            GdArray ab = (GdArray)hero_cfg(slot).@get("abilities", new GdArray());
            // An index outside the ability list gives an empty dictionary, which use_ability
            // reports as "no hero".
            return (idx < 0 || idx >= ab.Count) ? new GdDict() : _scaled(slot, (GdDict)ab[(int)idx]);
        }

        public GdDict _ability_by_key(long slot, string key)
        {
            GdArray ab = (GdArray)hero_cfg(slot).@get("abilities", new GdArray());
            for (int i = 0; i < ab.Count; i++)
            {
                GdDict a = (GdDict)ab[i];
                if (G.S(a.@get("key", "")) == key) return _scaled(slot, a);
            }
            return new GdDict();
        }

        public long slot_level(long slot)
        {
            GdDict r = (GdDict)rec.@get(slot, GdDict.Empty);
            // A slot with no record counts as level 0 for scaling.
            return r.is_empty() ? 0L : G.I(r["level"]);
        }

        public GdDict _scaled(long slot, GdDict ab)
        {
            return HeroScaling.scaled(ab, slot_level(slot), scaling, levels);
        }

        public GdDict passive(long slot) { return (GdDict)hero_cfg(slot).@get("passive", new GdDict()); }

        public SimUnit hero_of(long slot)
        {
            GdDict r = (GdDict)rec.@get(slot, new GdDict());
            // An id of 0 marks a fallen hero, as set by _on_hero_died.
            if (r.is_empty() || G.I(r["id"]) == 0L) return null;
            SimEntity e = w.entities.@get(G.I(r["id"]), null) as SimEntity;
            // Also returns null when the id now names a dead entity or something that is not a
            // unit.
            return (e is SimUnit && e.alive) ? (SimUnit)e : null;
        }

        public Vec2 hero_pos(long slot) { SimUnit u = hero_of(slot); return u != null ? u.pos : Vec2.INF; }

        public bool is_hero(SimEntity u) { return u != null && _by_id.has(u.id); }

        public GdDict status(long slot) { return rec.has(slot) ? msg(slot) : new GdDict(); }

        public bool _alive_key(long slot, string key)
        {
            return hero_key(slot) == key && hero_of(slot) != null;
        }

        public bool active(long slot, string key)
        {
            GdDict r = (GdDict)rec.@get(slot, new GdDict());
            // True while the current tick is before the expiry stored for key in cds; a missing
            // key reads as -1.
            return !r.is_empty() && w.tick < G.I(((GdDict)r["cds"]).@get(key, -1L));
        }

        public bool house_active(long slot, string key)
        { return w.tick < G.I(((GdDict)house_until.@get(slot, GdDict.Empty)).@get(key, -1L)); }

        public void _spawn_hero(SimPlayer p)
        {
            GdDict h = hero_cfg(p.slot); string def = G.S(h.@get("unit", ""));
            SimBuilding keep = w.entities.@get(p.keep_id, null) as SimBuilding;
            // Nothing spawns without a hero unit name, a living keep and a unit definition the
            // player knows.
            if (def == "" || keep == null || !keep.alive || p.unit_def(def).is_empty()) return;
            SimUnit u = spawn_hero_at(p, w.find_spawn_point(keep, p.team, w.tick));
            // The hero walks to the keep's rally point only when its x is non-negative.
            if (u != null && keep.rally.x >= 0) w.ai.order_move(u, keep.rally);
        }

        public SimUnit spawn_hero_at(SimPlayer p, Vec2 at)
        {
            GdDict h = hero_cfg(p.slot); string def = G.S(h.@get("unit", ""));
            if (def == "" || p.unit_def(def).is_empty()) return null;
            SimUnit u = w.spawn_unit(p.slot, def, at);
            // The record is replaced whole; cooldowns holds one expiry tick per ability index,
            // starting at 0 so both are ready at once.
            rec[p.slot] = new GdDict {
                { "key", p.hero }, { "vocation", def }, { "id", u.id }, { "xp", 0.0 },
                { "level", 0L }, { "state", "alive" }, { "pos", Vec2.ZERO },
                { "deaths", 0L }, { "kills", 0L }, { "cooldowns", new GdArray { 0L, 0L } },
                { "cds", new GdDict() }, { "once", new GdDict() }, { "ritual", new GdDict() }, { "hold", new GdDict() },
                { "ritual_cd_until", -1L }, { "cast", new GdDict() }, { "name", G.S(h.@get("name", "")) }, { "revives", 0L },
                { "xp_gained", 0L }, { "kill_list", new GdArray { 0L, 0L } }, { "supplies", new GdDict() }, { "perks", new GdDict() },
                { "mini_company", new GdDict() }, { "intel", new GdDict() }, { "ghost_until", 0L } };
            _by_id[u.id] = p.slot;
            // At level 0 this sets max_hp from the definition times the rank and level hp
            // multipliers.
            _apply_level(u, 0L);
            w.emit_public(new GdDict { { "type", "hero_arrived" }, { "player", p.slot }, { "key", p.hero }, { "unit", def }, { "x", u.pos.x }, { "y", u.pos.y } });
            w.emit_slot(p.slot, msg(p.slot));
            return u;
        }

        /// <summary>
        /// The level is clamped into the table; with 5 levels, lv 7 reads index 4.
        /// </summary>
        public GdDict level_def(long lv) { return (GdDict)levels[(int)G.clampi(lv, 0, levels.Count - 1)]; }

        public double level_damage_mult(SimUnit u)
        {
            if (!_by_id.has(u.id)) return 1.0;
            return G.F(level_def(G.I(((GdDict)rec[_by_id[u.id]])["level"])).@get("damage_mult", 1.0));
        }

        public double level_hp_mult(SimEntity u)
        {
            if (u == null || !_by_id.has(u.id)) return 1.0;
            return G.F(level_def(G.I(((GdDict)rec[_by_id[u.id]])["level"])).@get("hp_mult", 1.0));
        }

        public double xp_for(SimEntity e)
        {
            GdDict x = (GdDict)cfg.@get("xp", new GdDict());
            double v = 0.0;
            // Units with owner 254 are valued by their max_hp rather than by cost.
            if (e is SimUnit && e.owner == 254L)
                v = e.max_hp * G.F(x.@get("beast_hp_frac", 0.15));
            else if (e is SimUnit)
            {
                // With a cost value of 100 and frac 0.25 this gives 25; a level-2 hero with
                // hero_xp 50 adds 50 × 0.5 × 3 = 75, for 100 in all.
                v = (double)SimWorld._cost_value(e.def) * G.F(x.@get("unit_cost_frac", 0.25));
                if (_by_id.has(e.id))
                    v += G.F(e.def.@get("hero_xp", 50.0)) * 0.5
                         * (G.I(((GdDict)rec[_by_id[e.id]])["level"]) + 1);
            }
            else if (e is SimBuilding)
            {
                if (((SimBuilding)e).is_eid) return 0.0;
                v = (double)SimWorld._cost_value(e.def) * G.F(x.@get("building_cost_frac", 0.05));
            }
            // Every kill is worth at least the configured minimum, 5 by default.
            return Math.Max(v, G.F(x.@get("min", 5.0)));
        }

        public void add_xp(long slot, double amount)
        {
            GdDict r = (GdDict)rec.@get(slot, new GdDict());
            if (r.is_empty() || amount <= 0.0) return;
            // Xp stops at the threshold of the last level, so extra xp past max level is dropped.
            double cap = G.F(((GdDict)levels[levels.Count - 1]).@get("xp", 0.0));
            r["xp"] = Math.Min(G.F(r["xp"]) + amount, cap);
            long lv = G.I(r["level"]);
            while (lv + 1 < levels.Count && G.F(r["xp"]) + 1e-4 >= G.F(((GdDict)levels[(int)(lv + 1)]).@get("xp", 0.0))) lv += 1;
            SimUnit v = hero_of(slot);
            if (lv != G.I(r["level"]))
            {
                r["level"] = lv;
                // A level gained while the hero is down is stored in the record, but no unit is
                // rescaled.
                if (v != null) _apply_level(v, lv);
                // The event reports the level one-based, so internal level 0 shows as 1.
                w.emit_slot(slot, new GdDict { { "type", "hero_level" }, { "player", slot }, { "level", lv + 1L },
                    { "key", G.S(r["key"]) }, { "name", G.S(hero_cfg(slot).@get("name", "")) },
                    { "id", v != null ? v.id : 0L }, { "x", v != null ? v.pos.x : -1.0 }, { "y", v != null ? v.pos.y : -1.0 } });
            }
            w.emit_slot(slot, msg(slot));
        }

        public void _apply_level(SimUnit u, long lv)
        {
            // Keeps the same health fraction across the new maximum: 50 of 100 hp becomes 60 of
            // 120.
            double frac = u.hp / Math.Max(u.max_hp, 1.0);
            double rmult = (u.rank > 0 && w.combat != null) ? w.combat.rank_hp_mult(u.rank) : 1.0;
            u.max_hp = G.roundf(G.F(u.def["max_hp"]) * rmult
                                  * G.F(level_def(lv).@get("hp_mult", 1.0)));
            // Rounding can never leave a living hero below 1 hp.
            u.hp = Math.Max(1.0, frac * u.max_hp);
        }

        public void on_killed(SimEntity e, long killer_owner, long attacker_id, bool count_stats)
        {
            _credit(e, killer_owner, attacker_id, count_stats);
            if (e is SimUnit)
            {
                SimUnit u = (SimUnit)e;
                if (_by_id.has(u.id)) _on_hero_died(u, killer_owner);
                else if (!carriers.is_empty() && carriers.has(u.id)) _carrier_killed(u);
                temp_units.erase(u.id);
                burning.erase(u.id);
                steady.erase(u.id);
                if (rage.has(u.id)) rage.erase(u.id);
                _rider_on_killed(u, killer_owner, count_stats);
            }
            else if (e is SimBuilding) sabotaged.erase(e.id);
        }

        public void _credit(SimEntity e, long killer_owner, long attacker_id, bool count_stats)
        {
            // Xp is granted only when stats count, the killer is a real player slot, and it is not
            // a self-kill.
            if (!(count_stats && killer_owner >= 0 && killer_owner < w.players.Count) || e.owner == killer_owner) return;
            // Allied kills give no xp; owners beyond the player list, such as 254, skip the team
            // check.
            if (e.owner < w.players.Count && w.players[(int)e.owner].team == w.players[(int)killer_owner].team) return;
            SimUnit slayer = hero_of(killer_owner);
            if (slayer == null) return;
            // The hero's own kill gives full xp; a kill by the player's other units within
            // mirror_radius of the hero gives the mirror_factor share, so 40 becomes 10 at 0.25.
            if (attacker_id == slayer.id) add_xp(killer_owner, xp_for(e));
            else if (e.pos.distance_to(hero_pos(killer_owner)) <= G.F(cfg.@get("mirror_radius", 12.0)))
                add_xp(killer_owner, xp_for(e) * G.F(cfg.@get("mirror_factor", 0.25)));
        }

        public void _on_hero_died(SimUnit u, long killer_owner)
        {
            long slot = G.I(_by_id[u.id]);
            // Erased first so is_hero and the level multipliers treat the corpse as an ordinary
            // unit.
            _by_id.erase(u.id);
            GdDict r = (GdDict)rec[slot];
            _end_duel(slot, -1L);
            r["id"] = 0L; r["state"] = "fallen"; r["pos"] = u.pos; r["last"] = "struck down"; r["deaths"] = G.I(r["deaths"]) + 1L;
            // Clearing cds ends every timed ability at once, so none outlive the hero.
            r["cds"] = new GdDict();
            if (!((GdDict)r["ritual"]).is_empty()) _cancel_ritual(slot, true);
            // A defeated player's record is still marked fallen, but nothing is announced.
            if (w.players[(int)slot].defeated) return;
            w.emit_public(new GdDict { { "type", "hero_fell" }, { "player", slot }, { "key", G.S(r["key"]) }, { "x", u.pos.x }, { "y", u.pos.y }, { "killer", killer_owner } });
            w.emit_slot(slot, msg(slot));
        }

        public void update()
        {
            // The loop runs in slot order, and defeated players are skipped entirely.
            for (int _hi = 0; _hi < w.players.Count; _hi++)
            {
                SimPlayer p = w.players[_hi];
                if (p.defeated) continue;
                if (!rec.has(p.slot))
                {
                    // A hero spawns here only while the slot has no record; once spawn_hero_at
                    // writes rec, this branch never runs again for that slot.
                    if (p.age >= appear_age && p.hero != "") _spawn_hero(p);
                    continue;
                }
                GdDict r = (GdDict)rec[p.slot];
                if (G.S(r["state"]) == "fallen")
                {
                    // A fallen hero's only per-tick work is advancing an ongoing ritual.
                    if (!((GdDict)r["ritual"]).is_empty()) _update_ritual(p.slot, r);
                    continue;
                }
                SimUnit u = hero_of(p.slot);
                if (u == null) continue;
                // Duel upkeep runs only while the hold table has entries.
                if (!((GdDict)r["hold"]).is_empty()) _update_duel(p.slot, r, u);
                _expire_actives(p.slot, r, u);
                if (hero_key(p.slot) == "philosopher") _intel(p.slot, r);
            }
            _update_riders();
            _update_temp_units();
            if (!volleys.is_empty()) _update_volleys();
            // Burning and fire zones tick every _burn_every ticks; healing runs every 10.
            if (w.tick % _burn_every == 0)
            { _update_burning(); _update_fire_zones(); }
            if (w.tick % 10L == 0) _update_heal();
            foreach (object _k1 in rage.keys())
            {
                if (w.tick >= G.I(rage[_k1]))
                {
                    long sid = G.I(_k1); rage.erase(sid);
                    SimUnit su = w.entities.@get(sid, null) as SimUnit;
                    if (su != null && su.alive) { su.order = 0L; su.target_id = 0L; }
                }
            }
            _rebuild_slow_sources();
            // Recomputed from scratch each tick: any living philosopher hero, any slot with
            // house_stealth running, or a house hook for stealth sets it.
            stealth_any = false;
            foreach (object _k2 in rec.keys())
            {
                if (hero_key(G.I(_k2)) == "philosopher" && hero_of(G.I(_k2)) != null) { stealth_any = true; break; }
            }
            foreach (object _k3 in house_until.keys())
                if (house_active(G.I(_k3), "house_stealth")) { stealth_any = true; break; }
            if (w.houses != null && w.houses.any(HouseHook.Stealth)) stealth_any = true;
        }

        public void _expire_actives(long slot, GdDict r, SimUnit u)
        {
            GdDict cds = (GdDict)r["cds"];
            if (cds.is_empty()) return;
            foreach (object _k in cds.keys())
            {
                if (w.tick >= G.I(cds[_k]))
                {
                    cds.erase(_k);
                    // When inveigle ends, the hero's vision goes back to its definition's value.
                    if (G.veq(_k, "inveigle")) u.vision = G.F(u.def["vision"]);
                    // Each expired ability sends the owner a fresh status message.
                    w.emit_slot(slot, msg(slot));
                }
            }
        }

        public string use_ability(SimPlayer p, long idx = 0)
        {
            SimUnit u = hero_of(p.slot);
            if (u == null) return "no hero";
            GdDict r = (GdDict)rec[p.slot];
            GdDict ab = ability(p.slot, idx);
            if (ab.is_empty()) return "no hero";
            string key = G.S(ab.@get("key", ""));
            // Each ability index keeps its own expiry tick in the cooldowns array.
            if (w.tick < G.I(((GdArray)r["cooldowns"])[(int)idx])) return "on cooldown";
            if (G.B(ab.@get("once", false)) && ((GdDict)r["once"]).has(key)) return "already used";
            GdDict cost = (GdDict)ab.@get("cost", new GdDict());
            if (!p.can_afford(cost)) return "not enough";
            // _cast returns a non-empty reason to abort; the cost is paid and the cooldown set
            // only after a cast succeeds.
            string reason = _cast(p, u, r, ab);
            if (reason != "") return reason;
            p.pay(cost);
            if (G.B(ab.@get("once", false))) ((GdDict)r["once"])[key] = true;
            ((GdArray)r["cooldowns"])[(int)idx] = w.tick + G.I(G.F(ab.@get("cooldown", 60.0)) * w.renown.cooldown_mult(p.slot) * w.tick_rate);
            // The listed keys do not get a cds duration entry here, so active reports nothing for
            // them from this step.
            if (ab.has("duration") && !new[] { "corroded_blight", "linebreakers", "siphon", "duel" }.Contains(key))
                ((GdDict)r["cds"])[key] = w.tick + G.I(G.F(ab["duration"]) * w.tick_rate);
            Vec2 q = hero_pos(p.slot);
            w.emit_public(new GdDict { { "type", "hero_cast" }, { "player", p.slot }, { "key", key }, { "name", G.S(ab.@get("name", "")) }, { "x", q.x }, { "y", q.y } });
            w.emit_slot(p.slot, msg(p.slot));
            return "";
        }
    }
}
