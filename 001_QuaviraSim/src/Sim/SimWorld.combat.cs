using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

public partial class SimWorld
{
    /// A value from an attack under the data's key, or under one of the spellings ad-hoc attacks use.
    public static object _atk(GdDict atk, string key, string alt1, string alt2, object def) =>
        atk.has(key) ? atk[key] : atk.has(alt1) ? atk[alt1] : atk.get(alt2, def);

    /// Whether an attack may touch the target at all: it must deal damage, attacks aimed at
    /// buildings only skip units, attacks aimed at units only skip buildings.
    public static bool can_damage(GdDict attack, SimEntity target)
    {
        if (target == null || F(_atk(attack, ait.akl.be(), "damage", "amount", 0.0)) <= 0.0) return false;
        string tc = S(attack.get("target_class", ""));
        if (target is SimBuilding) return tc != "units";
        return tc != "building";
    }

    /// The summed cost of a def (all resources alike).
    public static double _cost_value(GdDict def)
    {
        double v = 0.0;
        GdDict cost = Dn(def.get(ait.akl.bd(), null));
        foreach (object k in cost.keys()) v += F(cost[k]);
        return v;
    }

    /// <summary>
    /// One hit: the raw damage scaled by the attacker's and the target's multipliers, reduced by
    /// the target's armour for the damage type, passed through the house hooks, then soaked by
    /// wards, shields, gates and the veteran stand. A target left at 0 hp or below is killed.
    /// </summary>
    public void deal_damage(SimEntity target, GdDict attack, GdDict bonus, long src_owner, long attacker_id = 0, Vec2? from = null)
    {
        if (target == null || !target.alive || finished) return;
        Vec2 src = from ?? Vec2.INF;
        SimUnit tu = target as SimUnit;
        SimBuilding tb = target as SimBuilding;
        SimEntity attacker = attacker_id != 0 ? entities.get(attacker_id, null) as SimEntity : null;
        if (versus != null && !versus.heroes.can_be_hit(target, attacker_id)) return;
        double amount = F(_atk(attack, ait.akl.be(), "damage", "amount", 0.0));
        string dtype = S(_atk(attack, ait.akl.Bh(), "type", "damage_type", ""));
        // Attacker side: elevation, a starving dragon, low passes and the mode multipliers.
        if (attacker is SimUnit au)
        {
            amount *= combat.elevated_mult(au);
            if (au.low_pass) amount *= air.low_pass_mult(attack);
        }
        if (attacker_id != 0) amount *= air.lair.attack_mult(attacker_id);
        if (crown != null) amount *= crown.damage_mult(src_owner, attacker_id, target);
        if (kings != null) amount *= kings.damage_mult(src_owner, target);
        if (prog != null) amount *= prog.damage_mult(src_owner, attacker_id, target);
        // Class bonuses: bonus maps a target class to a multiplier.
        if (bonus != null) foreach (object c in bonus.keys()) if (target.classes.has(c)) amount *= F(bonus[c]);
        // Target side.
        amount *= combat.taken_mult(target, attack, src);
        if (versus != null) amount *= versus.heroes.taken_mult(target, attacker_id);
        double armor = F(Dn(target.def.get(ait.akl.Rc(), null)).get(dtype, 0.0));
        if (tu != null)
        {
            if (tu.wraith) amount *= wraith.taken_mult(tu, attacker_id);
            if (tu.deep) amount *= deep.taken_mult(tu, attack, attacker_id, src_owner);
            if (winter.mid != null) amount *= winter.mid.shield_mult(tu, src, attacker_id);
            armor += combat.rank_armor(tu) + SimEarthworks.cover(this, tu, dtype);
            if (versus != null) armor += versus.armor_add(tu);
            if (tu.is_air) armor += air.armor_shift(tu, dtype);
        }
        if (tb != null)
        {
            armor += SimTowerTiers.armor_add(tb.def, tb.tier, dtype, src_owner == CHOIR_OWNER) + SimFortress.armor_add(this, tb, dtype);
            if (tb.eid_gate) amount *= eid_gates.hold_mult(tb);
        }
        armor += SimChoirAdapt.hide_shift(this, target, attack, attacker_id, src_owner);
        armor *= 1.0 - clampf(F(_atk(attack, ait.akl.BH(), "armor_pen", "armor_pierce", 0.0)), 0.0, 1.0);
        amount *= maxf(1.0 - armor, 0.0);
        amount *= SimPaleKing.fire_factor(this, target, attack, attacker_id, src_owner);
        if (houses != null) amount = houses.damage(target, attack, attacker_id, src_owner, amount);
        // Soak: wards and shields, a gate breaking instead of dying, the veteran stand.
        if (tu != null && winter.support != null) amount = winter.support.taken(tu, amount, attack, attacker_id, src_owner);
        if (tb != null && tb.eid_gate) amount = eid_gates.gate_damage(tb, amount, attack);
        if (tu != null) amount = combat.vet_taken(tu, amount);
        if (amount <= 0.0) return;
        double hp = target.hp - amount;
        if (tb != null && keep_floor > 0.0 && tb.owner >= 0 && tb.owner < players.Count && players[(int)tb.owner].keep_id == tb.id)
            hp = maxf(hp, tb.max_hp * keep_floor);
        target.hp = hp;
        if (tb != null) tb.last_damage_tick = tick;
        if (tu != null) tu.last_hit_tick = tick;
        combat.record_hit(target, attacker_id, amount);
        if (tu != null)
        {
            if (tu.is_air) versus?.heroes.on_mount_hit(tu, amount, src_owner);
            if (tu.owner == CHOIR_OWNER && tu.def.has("aura")) king_aura.on_hit(tu, attack, SimPaleKing.is_fire(this, winter.pale, attack, attacker_id, src_owner));
        }
        crown?.on_hit(target, src_owner, attacker_id);
        if (target.hp <= 0.0)
        {
            kill_attacker_id = attacker_id;
            kill(target, src_owner, true);
            kill_attacker_id = 0;
        }
        else if (tu != null && attacker_id != 0) ai.on_attacked(tu, attacker_id);
    }

    /// <summary>
    /// Takes an entity out of play: frees what it holds (cells, claims, population, housing),
    /// logs the death for snapshots, tells every subsystem, and queues a revenant when the death
    /// rises. killer_owner -1 means nobody.
    /// </summary>
    public void kill(SimEntity e, long killer_owner, bool count_stats = true)
    {
        if (e == null || !e.alive) return;
        long attacker_id = kill_attacker_id;
        SimUnit u = e as SimUnit;
        SimBuilding b = e as SimBuilding;
        if (u != null && u.crowd_on) u.crowd_join(new GdDict(), false);
        deaths.Add((tick, (int)e.id, _seen_mask(e)));
        e.alive = false;
        bool player_owned = e.owner >= 0 && e.owner < players.Count;
        if (u != null)
        {
            release_work(u);
            release_farm(u);
            release_garrison(u);
            if (u.gate_hold != 0) eid_gates?.release_hold(u);
            if (u.order == SimUnit.Order.CLEAR) snow.drop(u);
            if (player_owned) players[(int)e.owner].pop -= I(u.def.get(ait.akl.EU(), 1L));
        }
        if (b != null) _unplace(b);
        if (count_stats)
        {
            bool unit = u != null;
            if (player_owned) _stat_add(players[(int)e.owner], unit ? "units_lost" : "buildings_lost");
            if (killer_owner >= 0 && killer_owner < players.Count && killer_owner != e.owner)
                _stat_add(players[(int)killer_owner], unit ? "units_killed" : "buildings_razed");
        }
        // Hooks for every entity.
        houses?.on_killed(e, killer_owner);
        versus?.on_killed(e, killer_owner, attacker_id, count_stats);
        air.on_killed(e, killer_owner, attacker_id, count_stats);
        crown?.on_killed(e, killer_owner, attacker_id);
        prog?.on_killed(e, killer_owner, attacker_id);
        logistics.on_killed(e, killer_owner);
        trade.on_killed(e, killer_owner);
        world_events.on_killed(e, killer_owner);
        deep.on_killed(e, killer_owner);
        raptors.on_killed(e);
        cracks.on_killed(e);
        if (u != null)
        {
            combat.on_unit_killed(u, attacker_id);
            SimAchievements.on_unit_killed(this, u, killer_owner, attacker_id);
            SimLegend.on_killed(this, u);
            fun.on_killed(u, killer_owner);
            winter.mid?.on_killed(u, count_stats);
            winter.support?.on_killed(u);
            winter.pale?.on_fallen(u);
            if (!dismissing && count_stats && player_owned && !u.is_cart && !u.is_air) _maybe_rise(u);
        }
        if (b != null)
        {
            shelter.on_building_lost(b, !dismissing);
            wallwalk.on_building_lost(b, !dismissing, killer_owner);
            if (b.is_eid)
            {
                wallwalk.on_eid_breach(b);
                frost.on_eidwall_destroyed(b);
                SimAchievements.on_eid_lost(this);
                if (winter != null) winter.breach_dirty = true;
            }
        }
    }

    /// A fallen player unit rises for the Choir when the frost or a standing oath claims it,
    /// unless it is spared (veterans, heroes' bans) or a purifier cart covers it.
    public void _maybe_rise(SimUnit u)
    {
        if (combat.never_rises(u) || (versus != null && versus.heroes.suppresses_revenant(u))) return;
        if (purifier.on_unit_fallen(u)) return;
        bool rise = frost.on_player_unit_died(u);
        if (oath.applies(u) && oath.rises(u)) rise = true;
        if (rise) _revenants.append(GdArray.Of(u.pos, u.owner, revenant_unit(u, ait.akl.UY()), u.rank));
    }

    /// The unit a fallen one rises as: its def's own revenant, else the default.
    public string revenant_unit(SimUnit u, string default_key) => S(u.def.get("revenant", default_key));

    public static void _stat_add(SimPlayer p, string key) => p.stats[key] = I(p.stats.get(key, 0L)) + 1;

    /// The vision bits of the teams that see where e stands (its own team included).
    public long _seen_mask(SimEntity e)
    {
        long m = team_bit.has(e.team) ? 1L << (int)I(team_bit[e.team]) : 0L;
        if (fogs.is_empty()) return m;
        FogGrid f = (FogGrid)fogs[teams[0]];
        long cx = I(e.pos.x / f.cell), cz = I(e.pos.y / f.cell);
        if (cx >= 0 && cz >= 0 && cx < f.w && cz < f.h) m |= (uint)vis_bits[(int)(cz * f.w + cx)];
        return m;
    }

    // ---------------------------------------------------------------- projectiles

    public SimProjectile _new_projectile(SimEntity src, GdDict attack, GdDict bonus)
    {
        var pr = new SimProjectile();
        pr.id = _new_id();
        pr.kind = SimEntity.Kind.PROJECTILE;
        pr.owner = src.owner;
        pr.team = src.team;
        pr.pos = src.pos;
        pr.origin = src.pos;
        pr.attack = attack;
        pr.bonus = bonus;
        pr.source_owner = src.owner;
        pr.source_team = src.team;
        pr.source_type = src.type_key;
        pr.source_id = src.id;
        pr.type_key = src.type_key;
        pr.type_id = src.type_id;
        return pr;
    }

    /// A shot from src at target: flies for distance / projectile speed seconds and is resolved
    /// in step when it lands.
    public void spawn_projectile(SimEntity src, SimEntity target, GdDict attack, GdDict bonus)
    {
        var pr = _new_projectile(src, attack, bonus);
        pr.target_id = target.id;
        pr.aim = target.pos;
        double speed = F(_atk(attack, ait.akl.az(), "ranged", "speed", 0.0));
        pr.travel = speed > 0.0 ? maxf(pr.origin.distance_to(pr.aim) / speed, dt) : dt;
        projectiles.Add(pr);
    }

    /// A shot aimed at the ground; it hits whatever stands at the aim point when it lands.
    public void spawn_free_projectile(SimUnit src, Vec2 aim, GdDict attack, GdDict bonus)
    {
        var pr = _new_projectile(src, attack, bonus);
        pr.aim = aim;
        double speed = F(_atk(attack, ait.akl.az(), "ranged", "speed", 0.0));
        pr.travel = speed > 0.0 ? maxf(pr.origin.distance_to(aim) / speed, dt) : dt;
        projectiles.Add(pr);
    }

    /// Moves every shot in flight; a shot that lands is handed to the impact hooks, then deals its
    /// damage to the target it was fired at (or to what stands at its aim point).
    public void _update_projectiles()
    {
        int n = projectiles.Count;
        for (int i = 0; i < n; i++)
        {
            SimProjectile pr = projectiles[i];
            if (!pr.alive) continue;
            // Shots fly to the point they were aimed at; only chained shots home on their target.
            if (pr.attack.has(ait.akl.iX())) air.chain_home(pr);
            pr.elapsed += dt;
            pr.pos = pr.origin.lerp(pr.aim, pr.progress());
            if (pr.elapsed < pr.travel) continue;
            pr.alive = false;
            SimEntity t = pr.target_id != 0 ? entities.get(pr.target_id, null) as SimEntity : null;
            _impact(pr, t != null && t.alive ? t : null);
        }
    }

    public void _impact(SimProjectile pr, SimEntity t)
    {
        GdDict atk = pr.attack;
        if (atk.has(ait.akl.jF()) || atk.has("catapult") || B(atk.get("hay", false))) { catapult.impact(pr); return; }
        if (atk.has(ait.akl.LL())) { winter.support?.mortar_impact(pr); return; }
        if (B(atk.get("is_jug", false)) && houses?.of(pr.source_owner) is SimHouseSkarre sk) { sk.jug_impact(pr); return; }
        if (t == null && pr.target_id == 0)
        {
            _q.clear();
            unit_hash.query(pr.aim, 2.0, _q);
            double best = 1.0;
            for (int i = 0; i < _q.Count; i++)
            {
                SimUnit c = (SimUnit)_q[i];
                double d = c.edge_distance(pr.aim);
                if (c.alive && is_enemy(pr.source_team, c.team) && d <= best) { best = d; t = c; }
            }
        }
        if (t == null) return;
        if (atk.has(ait.akl.iX()) && !air.chain_impact(pr, t)) return;
        if (t is SimUnit tu)
        {
            air.on_projectile_hit(tu, pr);
            pounce.on_projectile_hit(tu, pr);
            if (!tu.alive) return;
        }
        versus?.heroes.on_projectile_hit(pr, t);
        if (!t.alive) return;
        fire_arrows.on_hit(pr, t);
        deal_damage(t, atk, pr.bonus, pr.source_owner, pr.source_id, pr.origin);
    }
}
