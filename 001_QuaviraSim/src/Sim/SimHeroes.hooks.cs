/*
 * Supplies the hooks that the wider simulation calls into the hero feature: attacker and target
 * damage multipliers, build speed, stealth detection masks, aura effects, hero duels, winter-wave
 * intel, timed units, client messages and the state hash. Most methods read the per-slot hero
 * records in rec and use _by_id to turn a unit id into its slot. Duels run in a fixed order:
 * _start_duel writes a mirrored "hold" into both records, _update_duel checks it each tick, and
 * _end_duel clears both and awards XP. Stealth results are cached per unit and thrown away at the
 * start of every tick.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

/// Heroes, dragon-knight pairs and vehicle-carrier ferries — the simulation
/// side of the hero feature.
public partial class SimHeroes
{
    // ------------------------------------------------------------ runtime hooks

    public double target_mult(SimUnit u, SimEntity t)
    {
        // Starts at 1.0 and multiplies in each bonus that applies. Owners at or past the player
        // count get no bonus. For example, a hero of a slot whose slag_cannon is active, hitting a
        // building while under rage, gets 3.0 × 1.25 = 3.75 with default values.
        double b = 1.0; int owner = (int)u.owner;
        if (owner >= w.players.Count) return b;
        // The slag_cannon bonus needs the attacking unit to be a hero itself (its id is in
        // _by_id), not just any unit of that slot.
        if (t is SimBuilding && _by_id.has(u.id) && active(owner, "slag_cannon"))
            b *= F(_ability_by_key(owner, "slag_cannon").get("bonus_mult", 3.0));
        if (t.owner == 254 && house_active(owner, "beast_tamer"))
        {
            // A missing house entry or ability falls back to empty dictionaries, so pack_mult then
            // takes its default of 1.25.
            GdDict beast_p = (GdDict)w.data.houses.get(w.players[(int)u.owner].house, GdDict.Empty);
            GdDict ab = (GdDict)beast_p.get("ability", new GdDict());
            b *= F(ab.get("pack_mult", 1.25));
        }
        if (rage.has(u.id)) b *= 1.25;
        // The company bonus needs the unit to belong to a company (unit_company >= 0) and to stand
        // within the passive radius, 14 by default, of its own slot's hero.
        if (w.companies != null && holds_companies(owner) && w.companies.unit_company(u.id) >= 0)
        {
            GdDict p = passive(owner);
            if (hero_pos(owner).distance_to(u.pos) <= F(p.get("radius", 14.0)))
                b *= F(p.get("missile_mult", 1.10));
        }
        return b;
    }

    /// The target side of the damage multipliers: a guarded hero, and the
    /// dragon knight's damage reduction against other heroes.
    public double taken_mult(SimEntity target, long attacker_id)
    {
        // Non-hero targets and attacker id 0 are unaffected. The guard multiplier applies to any
        // attacker, but the dragon reduction applies only when the attacker is also a hero.
        if (attacker_id == 0 || !_by_id.has(target.id)) return 1.0;
        double m = target is SimUnit tu && tu.hs_guard ? _hs_guard_mult(tu, attacker_id) : 1.0;
        if (!_by_id.has(attacker_id)) return m;
        // Despite its name, this is the target hero's slot, so the 0.7 default reduction applies
        // when the hero being hit is the dragon knight.
        long atk_owner = I(_by_id[target.id]);
        if (hero_key(atk_owner) == "dragon_knight")
            m *= F(passive(atk_owner).get("dragon_dr", 0.7));
        return m;
    }

    /// A hero held in a duel can only be hit by its opponent.
    public bool can_be_hit(SimEntity target, long attacker_id)
    {
        if (!_by_id.has(target.id)) return true;
        // Outside a duel "hold" is an empty dictionary and anyone may hit. During a duel
        // attacker_id holds the opponent's unit id, and only that unit passes.
        GdDict key = (GdDict)((GdDict)rec[_by_id[target.id]])["hold"];
        return key.is_empty() || attacker_id == I(key["attacker_id"]);
    }

    public double build_mult(SimBuilding b)
    {
        // A boost entry carries until_tick, a centre "bu", radius and speed_mult. It only counts
        // before until_tick and for buildings within radius of the centre.
        GdDict bb = (GdDict)build_boost.get(b.owner, new GdDict());
        if (!bb.is_empty() && w.tick < I(bb["until_tick"])
            && b.pos.distance_to((Vec2)bb["bu"]) <= F(bb["radius"]))
            return F(bb["speed_mult"]);
        return 1.0;
    }

    /// A multiplier from the slot's passive while its herrin hero is alive.
    /// 1.0 when nothing applies.
    public double herrin_mult(long slot, string key)
    {
        // Returns 1.0 for an out-of-range slot or when the slot has no living herrin hero.
        if (!(slot >= 0 && slot < w.players.Count) || !_alive_key(slot, "herrin")) return 1.0;
        return F(passive(slot).get(key, 1.0));
    }
    public double dragon_xp_mult(long slot)
    {
        // Without a rider for the slot the multiplier stays 1.0.
        return rider_of(slot) != null ? F(rider_passive(slot).get("xp", 1.0)) : 1.0;
    }

    /// A building under the sabotage window is inert.
    public bool is_sabotaged(SimBuilding b) => w.tick < I(sabotaged.get(b.id, -1L));

    /// True while the unit is under the rage effect.
    public bool uncontrolled(SimUnit u) => rage.has(u.id);

    /// <summary>
    /// Adds aura effects centred on each living hero through SimVersus.add_effect: a passive aura
    /// for two hero keys, plus damage and heal auras for certain active abilities.
    /// </summary>
    public void add_effects(GdDict into)
    {
        foreach (var s in rec.keys())
        {
            long slot = I(s);
            SimUnit g = hero_of(slot);
            // A slot whose hero is absent contributes no auras this call.
            if (g == null) continue;
            Vec2 pos = hero_pos(slot);
            string key = hero_key(slot);
            switch (key)
            {
                case "tender_fiskepir":
                {
                    GdDict p = passive(slot);
                    SimVersus.add_effect(into, slot, pos, F(p.get("radius", 14.0)),
                        "heal_hp", 1.0, F(p.get("heal_pct", 0.05)), null);
                    break;
                }
                case "cold_astrild":
                {
                    GdDict p = passive(slot);
                    // Only this aura passes a class list ("AIR") as the last argument; the others
                    // pass null.
                    SimVersus.add_effect(into, slot, pos, F(p.get("radius", 14.0)),
                        "speed", F(p.get("slow", 1.15)), 0.0,
                        GdArray.Of("AIR"));
                    break;
                }
            }
            // Both ability keys are checked independently, so a slot with both active adds two
            // damage/heal pairs, each with its own radius.
            foreach (var key2 in new[] { "coldstar_blimp", "eternal_ocean_rider" })
                if (active(slot, key2))
                {
                    GdDict ab = _ability_by_key(slot, key2);
                    double r = F(ab.get("aura_radius", 16.0));
                    SimVersus.add_effect(into, slot, pos, r, "damage", F(ab.get("ally_mult", 1.0)), 0.0, null);
                    SimVersus.add_effect(into, slot, pos, r, "heal_hp", F(ab.get("ally_heal", 1.0)), 0.0, null);
                }
        }
    }

    // ---------------------------------------------------------------- duels

    public string _start_duel(long slot, GdDict r, SimUnit u, GdDict ab)
    {
        // Picks the nearest enemy hero within duel_range (14 by default) that is alive, not
        // already held by a duel and visible to the caller's team. Because the comparison is
        // strict, the first hero found wins a tie.
        SimUnit foe = null; double best = double.PositiveInfinity;
        foreach (var s in rec.keys())
        {
            long other = I(s);
            if (other == slot || !w.is_enemy(w.players[(int)slot].team, w.players[(int)other].team)) continue;
            SimUnit o = hero_of(other);
            if (o == null || !((GdDict)((GdDict)rec[s])["hold"]).is_empty()) continue;
            if (!w.visible_to_team(w.players[(int)slot].team, o)) continue;
            double d = o.pos.distance_to(u.pos);
            if (d <= F(ab.get("duel_range", 14.0)) && d < best) { best = d; foe = o; }
        }
        // "no_target" is the failure reason; an empty string means the duel started.
        if (foe == null) return "no_target";
        long foe_slot = I(_by_id[foe.id]);
        // Converts the duration to ticks. For example, 15 seconds at a tick rate of 20 gives an
        // end 300 ticks from now.
        long until = w.tick + I(F(ab.get("duel_sec", 15.0)) * w.tick_rate);
        // Each record's attacker_id points at the opponent's unit and holder_slot at the
        // opponent's slot. Both share until_tick, and is_attacker marks which side started, which
        // _end_duel uses to choose whose showdown XP applies.
        r["hold"] = new GdDict { { "attacker_id", foe.id }, { "holder_slot", foe_slot },
            { "until_tick", until }, { "is_attacker", true } };
        ((GdDict)rec[foe_slot])["hold"] = new GdDict { { "attacker_id", u.id }, { "holder_slot", slot },
            { "until_tick", until }, { "is_attacker", false } };
        // Non-hero player units near the midpoint of both sides are pushed seal_push away from it.
        // A unit within 0.1 of the midpoint has no usable direction, so DetMath.dir derives one
        // from its id.
        Vec2 mid = (u.pos + foe.pos) * 0.5;
        foreach (long side in new[] { slot, foe_slot })
            foreach (SimUnit n in _enemy_units(side, mid, F(ab.get("seal_radius", 12.0))))
            {
                // Heroes and units beyond the player count are left where they are.
                if (_by_id.has(n.id) || n.owner >= w.players.Count) continue;
                Vec2 away = n.pos.distance_to(mid) > 0.1 ? (n.pos - mid).normalized()
                    : DetMath.dir(F(n.id));
                w.ai.clear_queue(n);
                w.ai.order_move(n, n.pos + away * F(ab.get("seal_push", 10.0)), false, 0.0);
            }
        // Clearing each fighter's queue first keeps earlier orders from pulling it off the attack
        // on its opponent.
        foreach (var d in new[] { u, foe })
        {
            w.ai.clear_queue(d);
            w.ai.order_attack(d, d == u ? foe : u);
        }
        w.emit_public(new GdDict { { "kind", "DUEL_STARTED" }, { "by", "showdown" },
            { "bP", slot }, { "bu", mid.x }, { "p", mid.y }, { "hx", 4.0 },
            { "F", u.id }, { "ax", foe.id }, { "until_tick", until } });
        return "";
    }

    /// Both fighters stay locked on until the clock runs out or one dies.
    public void _update_duel(long slot, GdDict r, SimUnit u)
    {
        // Looks the opponent up through attacker_id; a missing or dead opponent ends the duel with
        // this slot as winner.
        GdDict hold = (GdDict)r["hold"];
        SimUnit foe = w.entities.get(I(hold["attacker_id"]), null) as SimUnit;
        if (foe == null || !foe.alive) { _end_duel(slot, slot); return; }
        // On timeout the winner is passed as -1 and settled in _end_duel.
        if (w.tick >= I(hold["until_tick"])) { _end_duel(slot, -1); return; }
        // The attack order is reissued only when the fighter's target has drifted.
        if (u.target_id != foe.id) w.ai.order_attack(u, foe);
    }

    /// <summary>
    /// May be called from either side's slot; holder_slot is the opponent even though it is stored
    /// as loser. Both holds are cleared before XP is granted.
    /// </summary>
    public void _end_duel(long slot, long winner)
    {
        GdDict r = (GdDict)rec.get(slot, new GdDict());
        // A duel that has already been cleared returns here, so the second side's call does
        // nothing.
        if (r.is_empty() || ((GdDict)r["hold"]).is_empty()) return;
        long loser = I(((GdDict)r["hold"])["holder_slot"]);
        bool atk = Godot.G.B(((GdDict)r["hold"])["is_attacker"]);
        r["hold"] = new GdDict();
        if (rec.has(loser)) ((GdDict)rec[loser])["hold"] = new GdDict();
        // XP comes from the showdown ability of whichever side started the duel.
        long ab_slot = atk ? slot : loser;
        double xp = F(_ability_by_key(ab_slot, "showdown").get("xp", 120.0));
        // On timeout the opponent wins only if its hero is alive while this slot's hero is gone.
        // With both alive or both dead, nobody gets XP.
        if (winner < 0 && hero_of(loser) != null && hero_of(slot) == null) winner = loser;
        if (winner >= 0) add_xp(winner, xp);
        w.emit_public(new GdDict { { "kind", "DUEL_ENDED" },
            { "bu", slot }, { "t", loser }, { "ax", winner } });
    }

    // ------------------------------------------------------------- stealth

    /// Bit mask of the teams that see the unit through its stealth; -1 when
    /// the unit is not stealthed.
    public long stealth_mask(SimUnit u)
    {
        // -1 also covers the case where the feature is off or the unit is not owned by a player
        // slot.
        if (!stealth_any || u.owner >= w.players.Count) return -1;
        // The first call in a new tick empties the cache, so each unit is computed at most once
        // per tick.
        if (_stealth_tick != w.tick) { _stealth_tick = w.tick; _stealth_cache.clear(); }
        if (_stealth_cache.has(u.id)) return I(_stealth_cache[u.id]);
        // A unit the houses have revealed is treated as not stealthed.
        if (w.houses != null && w.houses.reveals.Count > 0 && w.houses.revealed(u))
        {
            _stealth_cache[u.id] = -1L;
            return -1L;
        }
        // invis is the stealth radius and extra is the margin added to detector ranges. Three
        // sources are tried in order, and the first that applies wins: the coldwind rider passive,
        // house ghost_units (8, 2), and then a house stealth field.
        double invis = 0.0, extra = 0.0;
        if (_by_id.has(u.id) && hero_key((long)u.owner) == "coldwind_rider")
        {
            GdDict rd = (GdDict)rec[u.owner];
            // The rider's veil only works once ghost_until has passed; on_attack moves that tick
            // forward.
            if (w.tick >= I(rd["ghost_until"]))
            {
                GdDict p = passive(u.owner);
                invis = F(p.get("range", 3.0)); extra = F(p.get("detect_buffer", 2.0));
            }
        }
        if (invis <= 0.0 && house_active((long)u.owner, "ghost_units") && !u.is_air)
        {
            invis = 8.0; extra = 2.0;
        }
        // Ground units inside a house stealth field.
        if (invis <= 0.0 && !u.is_air && w.houses != null && w.houses.any(HouseHook.Stealth))
        {
            invis = w.houses.stealth_near(u);
            extra = 2.0;
        }
        if (invis <= 0.0) { _stealth_cache[u.id] = -1L; return -1L; }
        long mask = 0;
        // The unit's own team bit is set first, so its own team keeps seeing it.
        if (w.team_bit.has(u.team)) mask |= 1L << (int)I(w.team_bit[u.team]);
        // Enemy detector buildings see within their attack range plus the buffer.
        GdArray bs = new GdArray();
        // Gathers buildings within 32 of the unit. A building counts if it is alive, built, of
        // another team, has an attack and has one of three classes. It sees the unit when its edge
        // distance is within range plus extra, for example within 9 for range 7 and extra 2.
        w.bhash.query(u.pos, 32.0, bs);
        foreach (var bx in bs)
        {
            if (bx is not SimBuilding bld || !bld.alive || !bld.built
                || bld.team == u.team || !w.team_bit.has(bld.team)
                || bld.attack.is_empty()) continue;
            if (!bld.classes.has("Bl") && !bld.classes.has("Ct") && !bld.classes.has("Rg")) continue;
            if (bld.edge_distance(u.pos) <= F(bld.attack.get("range", 0.0)) + extra)
                mask |= 1L << (int)I(w.team_bit[bld.team]);
        }
        // Enemy units within the stealth radius.
        GdArray units = new GdArray();
        foreach (var _k in w.team_hash.keys())
        {
            // This check runs for every other team with a bit, not only enemies.
            if (I(_k) == u.team || !w.team_bit.has(_k)) continue;
            units.clear();
            ((SpatialHash)w.team_hash[_k]).query(u.pos, invis + 1.0, units);
            for (int i = 0; i < units.Count; i++)
            {
                SimUnit e = (SimUnit)units[i];
                if (e.alive && e.pos.distance_to(u.pos) <= invis)
                { mask |= 1L << (int)I(w.team_bit[_k]); break; }
            }
        }
        _stealth_cache[u.id] = mask;
        return mask;
    }

    public void on_attack(SimUnit u)       // Coldwind Rider attack breaks his own veil
    {
        // Moves ghost_until forward by stealth_break seconds (3 by default). The cache entry is
        // erased so the loss of stealth applies within this same tick.
        if (_by_id.has(u.id) && hero_key((long)u.owner) == "coldwind_rider")
        {
            ((GdDict)rec[u.owner])["ghost_until"] =
                w.tick + I(F(passive(u.owner).get("stealth_break", 3.0)) * w.tick_rate);
            _stealth_cache.erase(u.id);
        }
    }

    // ----------------------------------------------------------- scouting

    public void _intel(long slot, GdDict r)
    {
        SimWinter win = w.winter;
        // Does nothing when winter is off or every wave has already started.
        if (win == null || !win.enabled || win.next_wave >= win.waves.Count) return;
        long wi = win.next_wave;
        // The intel dictionary records waves already reported, so each wave is sent once.
        if (((GdDict)r["intel"]).has(wi)) return;
        GdDict wv = (GdDict)win.waves[(int)wi];
        long start = win.at_tick(F(wv["time"]));
        long lead = I(F(passive(slot).get("wave_lead", 60.0)) * w.tick_rate);
        // Fires lead ticks before the announcement. For example, with a start of 6000,
        // announce_ticks of 600 and a lead of 1200, it fires from tick 4200.
        if (w.tick >= start - win.announce_ticks - lead)
        {
            ((GdDict)r["intel"])[wi] = true;
            w.emit_slot(slot, new GdDict { { "kind", "INTEL_WAVE" }, { "wave", wi },
                { "name", S(wv.get("name", "f")) }, { "start_tick", start },
                { "lines", wv["lines"] } });
        }
    }

    // ------------------------------------------------------- temp units

    public void add_temp(SimUnit u, long until) => temp_units[u.id] = until;

    public void _update_temp_units()
    {
        if (temp_units.is_empty()) return;
        foreach (var key in temp_units.keys())
        {
            // Only entries whose deadline tick has been reached are removed.
            if (w.tick < I(temp_units[key])) continue;
            temp_units.erase(key);
            SimUnit u = w.entities.get(key, null) as SimUnit;
            // Units that died earlier just lose their entry; living ones emit a despawn event and
            // are then killed.
            if (u != null && u.alive)
            {
                w.emit_public(new GdDict { { "kind", "UNIT_DESPAWNED" }, { "F", u.id },
                    { "bu", u.pos.x }, { "p", u.pos.y } });
                w.kill(u, -1, false);
            }
        }
    }

    // ------------------------------------------------------------ messages

    public GdDict msg(long slot)
    {
        // A slot with no record gets a minimal "bare" message with unit id 0.
        GdDict r = (GdDict)rec.get(slot, new GdDict());
        if (r.is_empty())
            return new GdDict { { "kind", "HERO" }, { "bP", slot }, { "F", 0L },
                { "hero_key", hero_key(slot) }, { "state", "bare" } };
        long li = I(r["level"]);
        // The stored level is a zero-based index and is sent as li + 1. At the last level there is
        // no next level, so next_at becomes -1.
        GdDict nextLevel = li + 1 < levels.Count ? (GdDict)levels[(int)(li + 1)] : null;
        double need = nextLevel == null ? -1.0 : F(nextLevel.get("xp", 0.0));
        Vec2 rally = (Vec2)r["pos"];
        GdDict com = (GdDict)r["mini_company"];
        return new GdDict {
            { "kind", "HERO" }, { "bP", slot },
            { "F", I(r["id"]) }, { "hero_key", S(r["key"]) }, { "name", S(r["name"]) },
            { "level", li + 1 }, { "max_level", (long)levels.Count },
            { "xp", roundi(F(r["xp"])) },
            { "to_next", roundi(F(((GdDict)levels[(int)li]).get("xp", 0.0))) },
            { "next_at", roundi(need) },
            { "state", S(r["state"]) },
            { "rally", new GdArray { rally.x, rally.y } },
            { "kills", I(r["kills"]) }, { "xp_gained", I(r["xp_gained"]) },
            { "revive_cost", revive_cost(slot) },
            { "kill_list", ((GdArray)r["kill_list"]).Duplicate(false) },
            { "supplies", ((GdDict)r["supplies"]).duplicate(false) },
            { "perks", ((GdDict)r["perks"]).keys() },
            { "queued", 0L },
            { "flags", _ritual_view(com) },
            { "ritual", S(r.get("ritual", (object)"idle")) },
            { "atk", F(level_def(li).get("atk_mult", 1.0)) },
            { "max_hp_mult", F(level_def(li).get("max_hp_mult", 1.0)) },
            { "abilities", _ability_values(slot) },
        };
    }

    public GdArray _ability_values(long slot)
    {
        GdArray out_ = new GdArray();
        if (slot_level(slot) <= 0) return out_;
        // Returns nothing for slots at level 0 or below. Each ability entry keeps its level, only
        // the keys listed under ability_value_keys and a copy of its targets.
        GdDict keys = Godot.G.Dn(scaling.get("ability_value_keys", GdDict.Empty));
        GdArray ab = (GdArray)hero_cfg(slot).get("abilities", new GdArray());
        for (int i = 0; i < ab.Count; i++)
        {
            GdDict a = ability(slot, i);
            GdDict v = new GdDict { { "level", I(a.get("level", 1L)) } };
            foreach (var k in keys.keys()) if (a.has(k)) v[k] = a[k];
            if (a.has("targets")) v["targets"] = Godot.G.Dn(a["targets"]).duplicate(false);
            out_.append(v);
        }
        return out_;
    }

    public GdArray resync_msgs(long slot)
    {
        // Builds the full state for a resync: the hero message, the rider and body messages, and
        // then one spawn event for each fire zone.
        GdArray out_ = new GdArray { msg(slot) };
        _rider_resync(slot, out_);
        _body_resync(out_);
        foreach (var z in fire_zones.keys())
        {
            GdDict fz = (GdDict)fire_zones[z];
            out_.append(new GdDict { { "kind", "FIRE_ZONE_SPAWN" }, { "F", z },
                { "bu", ((Vec2)fz["bu"]).x }, { "p", ((Vec2)fz["bu"]).y },
                { "hx", F(fz["hx"]) }, { "expire_tick", I(fz["expire_tick"]) } });
        }
        return out_;
    }

    // ------------------------------------------------------------- hash

    public void hash_into(List<double> f)
    {
        foreach (var s in rec.keys())
        {
            // Appends eight values for each record in rec key order, then the rider values, two
            // per burning unit, and three counts. Changing this order or count changes the
            // resulting hash.
            GdDict r = (GdDict)rec[s]; f.append(F(s));
            f.append(I(r["id"])); f.append(F(r["xp"])); f.append(I(r["level"]));
            f.append(I(r["xp_gained"])); f.append(I(((GdArray)r["kill_list"])[0])); f.append(I(((GdArray)r["kill_list"])[1]));
            f.append(0.0);
        }
        _rider_hash(f);
        foreach (var u in burning.keys())
        {
            f.append(F(u)); f.append(I(((GdArray)burning[u])[0]));
        }
        f.append(fire_zones.size()); f.append(temp_units.size()); f.append(volleys.Count);
    }

    /// <summary>
    /// Reads the rider config. _rticks turns a seconds value into ticks, and units listed in
    /// carriers move at ferry_speed_mult, 0.6 by default.
    /// </summary>
    public GdDict _rc() => Godot.G.Dn(cfg.get("rider", null));
    public long _rticks(string key, double def) => I(F(_rc().get(key, def)) * w.tick_rate);
    public double carry_speed_mult(SimUnit u) => carriers.has(u.id)
        ? F(_rc().get("ferry_speed_mult", 0.6)) : 1.0;
}
