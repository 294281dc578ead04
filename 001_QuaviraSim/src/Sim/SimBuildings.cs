/*
 * Advances the world's buildings each tick: construction, tower fire, unit training, research,
 * tier upgrades and resource production. It also periodically assigns idle workers to production
 * buildings and pushes stock summaries to players. The constructor reads every interval and limit
 * from the world rules once. update() then walks w.buildings in order and sends each building to
 * the steps its state calls for, and most steps report changes through w.emit_slot. Research runs
 * from start_research through _update_research, which calls next_research on finishing a tech to
 * drop or start queued items. Static helpers build the queue, production and stock messages, so
 * those can be sent outside the tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quavira.Sim;
using Quavira.Sim.Godot;
using GD = Quavira.Sim.Godot.G;
using GArr = Quavira.Sim.Godot.GdArray;
using GDict = Quavira.Sim.Godot.GdDict;
using K = ait.akl;

namespace Quavira.Sim.Sim;

public class SimBuildings
{
    /// <summary>
    /// Ticks between target rescans for a tower with no target. Each tower adds its id to the tick,
    /// so scans are spread across ticks rather than all landing on the same one.
    /// </summary>
    public long _scan_interval;
    /// <summary>
    /// Ticks between _auto_staff passes. It is held at 1 or more, so the modulo in update always
    /// has a nonzero divisor.
    /// </summary>
    public long _staff_interval;
    /// <summary>
    /// Search radius for idle workers when staffing. _auto_staff compares it as a squared distance.
    /// </summary>
    public double _staff_radius;
    public long _stock_interval;
    /// <summary>
    /// Interaction distance. A staff unit counts as present when its edge gap to the building is
    /// within this value plus 0.3.
    /// </summary>
    public double _interact;
    public SimWorld w = null;
    /// <summary>
    /// Last stock signature sent to each player slot. _emit_stock skips a player whose signature is
    /// unchanged.
    /// </summary>
    public GDict _stock_sig = new GDict();
    /// <summary>
    /// Resource keys, besides goods, that go into stock messages. Each key is read from pl.res.
    /// </summary>
    public List<string> _extra_res = new List<string>();
    /// <summary>
    /// Construction settings from the rules. build_rate, max_builders and the idle warning all read
    /// them.
    /// </summary>
    public GDict _con = new GDict();
    /// <summary>
    /// Ticks a site may go without builders before a warning is sent. The constructor replaces this
    /// default of 100.
    /// </summary>
    public long _idle_warn_ticks = 100L;
    
/// <summary>
/// Production settings live in a nested dictionary. When it is missing, an empty one is used so the
/// per-key defaults (20, 50.0, 10) apply. The scan interval and interaction range are read without
/// defaults, so the rules must contain them.
/// </summary>
public SimBuildings(SimWorld world)
    {
        w = world;
        _scan_interval = GD.I(w.rules[K.Gq()]);
        GDict pw = GD.Dn(w.rules.@get(
            K.Bn(),
            new GDict()
        ));
        _staff_interval = GD.maxi(GD.I(pw.@get(
            K.Jz(),
            20L
        )), 1L);
        _staff_radius = GD.F(pw.@get(
            K.jA(),
            50.0
        ));
        _stock_interval = GD.maxi(GD.I(pw.@get(
            K.ja(),
            10L
        )), 1L);
        _interact = GD.F(w.rules[K.jB()]);
        _con = GD.Dn(w.rules.@get(
            K.jb(),
            new GDict()
        ));
        // The warning delay is configured in seconds and converted to ticks. For example, 10.0
        // seconds at a tick_rate of 20 gives 200 ticks, and the result is never below 1.
        _idle_warn_ticks = GD.maxi(GD.I(GD.F(_con.@get(
            K.jC(),
            10.0
        )) * w.tick_rate), 1L);
    }
    
/// <summary>
/// The order of steps matters. Unbuilt buildings only progress construction, and iced buildings
/// skip everything. Tower fire and roof mounts run before the sabotage check, so a sabotaged
/// building still shoots but stops training, research, tier upgrades and production. Staffing and
/// stock updates run once after the loop, each on its own tick interval.
/// </summary>
public void update()
    {
        for (int i = 0; i < w.buildings.Count; i++)
        {
            SimBuilding b = w.buildings[i];
            // Dead buildings and those owned by slot 254 are not ticked.
            if (!(b.alive && b.owner != 254L))
            {
                continue;
            }
            if (!b.built)
            {
                _update_construction(b);
                continue;
            }
            if (b.iced_until > w.tick)
            {
                continue;
            }
            if (!b.attack.is_empty())
            {
                _update_tower(b);
            }
            if (b.def.has(K.jc()))
            {
                SimRoofMounts.update(w, b);
            }
            // Checking that the sabotage set is non-empty first avoids the per-building lookup
            // when no sabotage is active.
            if (!w.versus.heroes.sabotaged.is_empty() && w.versus.heroes.is_sabotaged(b))
            {
                continue;
            }
            if (!b.queue.is_empty())
            {
                _update_training(b);
            }
            // Research runs either for an age advance (research_age above 0) or for a named tech.
            if (b.research_age > 0L || b.research_tech != K.f())
            {
                _update_research(b);
            }
            if (b.tier_total > 0.0)
            {
                SimTowerTiers.update(w, b);
            }
            if (b.def.has(K.Bn()))
            {
                _update_production(b);
            }
        }
        if (w.tick % _staff_interval == 0L)
        {
            _auto_staff();
        }
        if (w.tick % _stock_interval == 0L)
        {
            _emit_stock();
        }
    }
    
/// <summary>
/// The builder count is rebuilt every tick. builders_seen, which is gathered between ticks, is
/// capped by max_builders and reset to 0, so last tick's builders do not carry over. A
/// self-building site works as if it had at least one builder, while b.builders keeps the real
/// count.
/// </summary>
public void _update_construction(SimBuilding b)
    {
        long n = GD.mini(b.builders_seen, max_builders(b));
        b.builders_seen = 0L;
        b.builders = n;
        if (b.self_build)
        {
            n = GD.maxi(n, 1L);
        }
        if (!(n > 0L))
        {
            // The warning fires exactly once, on the tick the counter equals _idle_warn_ticks, not
            // on every later idle tick. Any tick with builders resets the counter.
            b.unattended_ticks++;
            if (b.unattended_ticks == _idle_warn_ticks)
            {
                w.emit_slot(b.owner, new GDict { { K.cX(), K.jD() }, { K.db(), b.id }, { K.Bh(), b.type_key }, { K.bx(), b.pos.x }, { K.gn(), b.pos.y } });
            }
        }
        else
        {
            b.unattended_ticks = 0L;
            // A site still flagged open is handed to the world when work first begins on it.
            if (b.site_open)
            {
                w.begin_site(b);
            }
            // Progress per second is build_rate divided by (build time × build_time_mult), with
            // that divisor held at 0.1 or more. Example: 4 builders under the (n+2)/3 rule give
            // 2.0. With a build time of 40 and mult 1.0, that is 0.05 per second, so the site
            // finishes in 20 seconds. Hero and house multipliers then scale the speed.
            double bspeed = build_rate(n) / GD.maxf(GD.F(b.def[K.jd()]) * b.build_time_mult, 0.1);
            if (!w.versus.heroes.build_boost.is_empty())
            {
                bspeed *= w.versus.heroes.build_mult(b);
            }
            if (w.houses != null && w.houses.any(HouseHook.BuildRate))
            {
                bspeed *= w.houses.build_rate_mult(b);
            }
            b.progress += w.dt * bspeed;
            // Hit points grow with progress by 0.9 × max_hp over a full build, on top of the
            // site's starting hp, capped at max_hp.
            b.hp = GD.minf(b.hp + b.max_hp * 0.9 * w.dt * bspeed, b.max_hp);
            // At progress 1.0 the world completes the building and the owner receives a completion
            // message.
            if (b.progress >= 1.0)
            {
                w.on_building_complete(b, true);
                w.emit_slot(b.owner, new GDict { { K.cX(), K.jE() }, { K.db(), b.id }, { K.Bh(), b.type_key } });
            }
        }
    }
    
/// <summary>
/// Zero or negative builder counts give 0. The mode setting (default K.jF()) picks between two
/// formulas; the match branch returns a value built from n alone. Otherwise (n+2)/3 gives
/// diminishing returns per builder: 1 gives 1.0, 2 gives 1.33, 4 gives 2.0 and 8 gives 3.33.
/// </summary>
public double build_rate(long n)
    {
        if (!(n > 0L))
        {
            return 0.0;
        }
        if (GD.S(_con.@get(
            K.je(),
            K.jF()
        )) == K.jf())
        {
            return GD.F(n);
        }
        return (n + 2.0) / 3.0;
    }
    
    /// <summary>
    /// The limit is two builders per footprint cell, clamped between 2 and the configured cap
    /// (default 8). A 1×1 building allows 2, a 2×2 allows 8, and a 3×3 would reach 18 but is
    /// clamped to 8.
    /// </summary>
    public long max_builders(SimBuilding b)
    {
        return GD.clampi(b.size.x * b.size.y * 2L, 2L, GD.I(_con.@get(K.jG(), 8L)));
    }
    
    /// <summary>
    /// Only the front job ticks. Training stalls while the owner is starving, and buildings whose
    /// def has K.jg() also need the lair's incubation check to pass on each tick.
    /// </summary>
    public void _update_training(SimBuilding b)
    {
        SimPlayer pl = w.players[(int)b.owner];
        if (pl.starving)
        {
            return;
        }
        GDict job = GD.D(b.queue[0]);
        if (b.def.has(K.jg()) && !w.air.lair.incubate(b, job))
        {
            return;
        }
        // The job's remaining time counts down by dt. Once it reaches 0 it is pinned there, and
        // the unit spawns only when pop plus the unit's pop cost (default 1) fits within pop_cap.
        // Example: pop 48, cost 3, cap 50 leaves the finished job waiting at the front, retried
        // every tick.
        job[K.jH()] = GD.F(job[K.jH()]) - w.dt;
        if (GD.F(job[K.jH()]) > 0.0)
        {
            return;
        }
        job[K.jH()] = 0.0;
        GDict def = pl.unit_def(GD.S(job[K.en()]));
        if (pl.pop + GD.I(def.@get(
            K.EU(),
            1L
        )) > pl.pop_cap)
        {
            return;
        }
        // The job is removed only after the population check passes, so a blocked job is never
        // lost.
        b.queue.pop_front();
        Vec2 sp = w.find_spawn_point(b, pl.team, w.tick);
        SimUnit u = w.spawn_unit(b.owner, GD.S(job[K.en()]), sp);
        if (u.has_class(K.gf()))
        {
            w.air.lair.on_hatched(u, b);
        }
        pl.stats[K.fZ()] = GD.vadd(pl.stats[K.fZ()], 1L);
        GDict kStats = GD.D(pl.stats[K.GK()]);
        kStats[u.type_key] = GD.I(kStats.@get(
            u.type_key,
            0L
        )) + 1L;
        // A negative rally x means no rally point is set. The occupant of the rally cell is
        // negated, and a positive result is looked up as a resource node.
        if (b.rally.x >= 0.0)
        {
            long rid = -w.nav.occupant(w.nav.to_cell(b.rally));
            GDict rn = rid > 0L && w.nodes.has(rid) ? GD.D(w.nodes[rid]) : new GDict();
            // A worker with no node at the rally cell falls back to the nearest node of rally_res
            // within the rules' search range. Non-workers, workers with no node, and workers whose
            // gather order is refused all move to the rally point instead.
            if (u.is_worker && rn.is_empty() && b.rally_res != K.f())
            {
                rn = w.find_nearest_node(b.rally_res, b.rally, GD.F(w.rules[K.jh()]));
            }
            if (u.is_worker && !rn.is_empty() && w.ai.order_gather_node(u, rn))
            {
            }
            else
                w.ai.order_move(u, b.rally);
        }
        emit_queue(b);
    }
    
/// <summary>
/// Counts down the remaining time and then completes one of two kinds of research. A named tech is
/// granted and applied, and the fortress, lair and house systems react to it. The owner is then
/// sent the tech's display name, falling back to its key. An age advance sets the player's age,
/// records the tick and is broadcast publicly; that branch does not call next_research.
/// </summary>
public void _update_research(SimBuilding b)
    {
        b.research_remaining -= w.dt;
        if (b.research_remaining > 0.0)
        {
            return;
        }
        SimPlayer pl = w.players[(int)b.owner];
        if (b.research_tech != K.f())
        {
            string k = b.research_tech;
            // The slot is cleared before next_research runs, because that method only starts a
            // queued item when no tech is in progress.
            b.research_tech = K.f();
            b.research_remaining = 0.0;
            pl.add_tech(k);
            w.apply_tech_defs(pl, k);
            SimFortress.on_tech(w, pl, k);
            SimLair.on_tech(w, pl, k);
            w.houses?.on_tech(pl.slot, k);
            pl.stats[K.GI()] = GD.vadd(pl.stats[K.GI()], 1L);
            w.emit_slot(pl.slot, new GDict { { K.cX(), K.jI() }, { K.jI(), k }, { K.l(), GD.S(GD.Dn(w.data.techs.@get(
                k,
                GDict.Empty
            )).@get(
                K.l(),
                k
            )) } });
            next_research(b);
            emit_queue(b);
            return;
        }
        // research_remaining is reset to 0 so work_progress and later checks see no leftover time.
        pl.age = b.research_age;
        GD.A(pl.stats[K.Gk()]).append(w.tick);
        b.research_age = 0L;
        b.research_remaining = 0.0;
        w.emit_public(new GDict { { K.cX(), K.ji() }, { K.bP(), pl.slot }, { K.EV(), pl.age } });
        emit_queue(b);
    }
    
/// <summary>
/// Duration comes from the tech's data, defaulting to 30 seconds; the indexer requires the key to
/// exist in w.data.techs. The cost is kept on the building with the running research.
/// </summary>
public void start_research(SimBuilding b, string key, GDict cost)
    {
        b.research_tech = key;
        b.research_total = GD.F(GD.D(w.data.techs[key]).@get(
            K.jJ(),
            30.0
        ));
        b.research_remaining = b.research_total;
        b.research_cost = cost;
    }
    
    /// <summary>
    /// Returns true when the key is the tech in progress or anywhere in the research queue.
    /// </summary>
    public static bool in_research_chain(SimBuilding b, string key)
    {
        if (b.research_tech == key)
        {
            return true;
        }
        for (int i = 0; i < b.research_queue.Count; i++)
        {
            if (GD.S(GD.D(b.research_queue[i])[K.jI()]) == key)
            {
                return true;
            }
        }
        return false;
    }
    
/// <summary>
/// Re-checks the queue in order. A queued tech is kept only when each of its prerequisites is
/// either owned or earlier in the simulated chain (the tech in progress plus items already kept).
/// Dropped items refund their stored cost. Example: with queue [B (needs A), A], B is dropped and
/// refunded because A comes later, and A is kept.
/// </summary>
public void next_research(SimBuilding b)
    {
        if (b.research_queue.is_empty())
        {
            return;
        }
        SimPlayer pl = w.players[(int)b.owner];
        GArr sim = new GArr();
        if (b.research_tech != K.f())
        {
            sim.append(b.research_tech);
        }
        GArr keep = new GArr();
        for (int i = 0; i < b.research_queue.Count; i++)
        {
            GDict jb = GD.D(b.research_queue[i]);
            bool ok = true;
            GArr need = GD.An(GD.D(w.data.techs[GD.S(jb[K.jI()])]).@get(
                K.jj(),
                new GArr()
            ));
            for (int k = 0; k < need.Count; k++)
            {
                if (!pl.techs.has(need[k]) && !sim.has(need[k]))
                {
                    ok = false;
                }
            }
            if (ok)
            {
                keep.append(jb);
                sim.append(GD.S(jb[K.jI()]));
            }
            else
                pl.refund(GD.D(jb[K.bd()]));
        }
        b.research_queue = keep;
        // A new item starts only when no tech and no age advance is running.
        if (b.research_tech == K.f() && b.research_age == 0L && !b.research_queue.is_empty())
        {
            GDict jb = GD.D(b.research_queue.pop_front());
            start_research(b, GD.S(jb[K.jI()]), GD.D(jb[K.bd()]));
        }
    }
    
/// <summary>
/// Fortress, anti-air and chain towers are handed off entirely. For other towers, range is the base
/// range × the winter multiplier, plus half the building's width, plus any tier bonus. It is
/// measured to the target's edge. Example: base 7, multiplier 1.0 and width 3 give 8.5.
/// </summary>
public void _update_tower(SimBuilding b)
    {
        if (b.def.has(K.jK()))
        {
            SimFortress.update(w, b);
            return;
        }
        if (b.attack.has(K.gE()))
        {
            w.air.update_aa(b);
            return;
        }
        if (b.chain_mode)
        {
            w.air.update_chain(b);
            return;
        }
        b.cooldown = GD.maxf(b.cooldown - w.dt, 0.0);
        double rng = GD.F(b.attack[K.bE()]) * w.winter.range_mult + b.rect.size.x * 0.5;
        if (b.tier > 0L)
        {
            rng += SimTowerTiers.range_add(b.def, b.tier);
        }
        SimEntity target = null;
        // A priority target replaces the current one only when it is in range, hittable and
        // visible. Otherwise the existing target is kept.
        if (b.prio_id != 0L)
        {
            target = prio_target(b);
            if (target != null && target.id != b.target_id && target.edge_distance(b.pos) <= rng && SimAir.can_hit(b.attack, target) && w.visible_to_team(b.team, target))
            {
                b.target_id = target.id;
            }
        }
        target = w.entities.@get(
            b.target_id,
            null
        ) as SimEntity;
        // A lost target triggers a rescan only on ticks where (tick + id) is divisible by
        // _scan_interval. With an interval of 5 and id 12, that is ticks 3, 8, 13 and so on. Only
        // units are accepted from the scan.
        if (target == null || !target.alive || target.edge_distance(b.pos) > rng || !w.visible_to_team(b.team, target))
        {
            b.target_id = 0L;
            if ((w.tick + b.id) % _scan_interval != 0L)
            {
                return;
            }
            SimEntity f = w.find_nearest_enemy(b, rng, false, false);
            if (!(f is SimUnit) || !w.visible_to_team(b.team, f))
            {
                return;
            }
            b.target_id = f.id;
            target = f;
        }
        // The cooldown is the attack's rate value divided by the winter tower rate, which is
        // floored at 0.05, and divided again by the tier fire multiplier. Example: rate 2.0 and
        // tower_rate 0.5 give 4.0 seconds.
        if (b.cooldown <= 0.0)
        {
            // A suppressed tower keeps its cooldown at zero and tries again on the next tick.
            if (_suppressed(b))
            {
                return;
            }
            b.cooldown = GD.F(b.attack[K.gq()]) / GD.maxf(w.winter.tower_rate, 0.05);
            if (b.tier_total > 0.0)
            {
                b.cooldown /= SimTowerTiers.fire_mult(w, b);
            }
        GDict atk = b.attack;
            double dm = b.tier > 0L ? SimTowerTiers.damage_mult(b.def, b.tier) : 1.0;
            if (b.owner < w.players.Count && !w.players[(int)b.owner].techs.is_empty())
            {
                dm *= w.players[(int)b.owner].tech_value(b.classes, K.be(), w.data.techs);
            }
            // The attack is duplicated before damage is scaled, so the building's own attack
            // dictionary is not changed. dm combines the tier multiplier with the owner's tech
            // value.
            if (dm != 1.0)
            {
                atk = atk.duplicate();
                atk[K.be()] = GD.F(atk[K.be()]) * dm;
            }
            w.spawn_projectile(b, target, atk, b.bonus);
            // Extra arrows share the main attack unless the def's sub-dictionary sets its own
            // damage. That damage is damage × factor (default 0.5) × the attack's rate value, so
            // damage 6, factor 0.5 and rate 2 give 6.0. The def must contain K.FM() whenever extra
            // is positive.
            long extra = w.shelter.extra_arrows(b);
            if (extra > 0L)
            {
                GDict fd = GD.D(GD.D(b.def[K.FM()])[K.jk()]);
                GDict fatk = atk;
                if (fd.has(K.be()))
                {
                    fatk = atk.duplicate();
                    fatk[K.be()] = GD.F(fd[K.be()]) * GD.F(fd.@get(
                        K.jL(),
                        0.5
                    )) * GD.F(b.attack[K.gq()]);
                }
                for (long _j_ = 0L; _j_ < extra; _j_++)
                {
                    w.spawn_projectile(b, target, fatk, b.bonus);
                }
            }
        }
    }
    
/// <summary>
/// Buildings are valid targets unless the attack's K.jl() setting equals K.aS(), and the attack
/// must be able to damage them. Anything that is neither a building nor a unit is rejected. Flying
/// units are allowed if the attack can hit them; falcons are otherwise refused. Other fliers are
/// allowed when the def has K.aY() or the fortress has either listed feature. Ground units need
/// can_damage.
/// </summary>
public bool prio_allowed(SimBuilding b, SimEntity t)
    {
        if (t is SimBuilding)
        {
            return GD.S(b.attack.@get(
                K.jl(),
                K.jM()
            )) != K.aS() && SimWorld.can_damage(b.attack, t);
        }
        if (!(t is SimUnit))
        {
            return false;
        }
        if (SimAir.is_flying(t))
        {
            if (SimAir.can_hit(b.attack, t))
            {
                return true;
            }
            if (SimAir.is_falcon(t))
            {
                return false;
            }
            return b.def.has(K.aY()) || SimFortress.has_feature(w, b, K.Ic()) || SimFortress.has_feature(w, b, K.jm());
        }
        return SimWorld.can_damage(b.attack, t);
    }
    
/// <summary>
/// Returns the priority entity while it is alive and hostile. Otherwise it clears the priority,
/// which also sends a queue update.
/// </summary>
public SimEntity prio_target(SimBuilding b)
    {
        SimEntity t = w.entities.@get(b.prio_id, null) as SimEntity;
        if (t != null && t.alive && w.is_enemy(b.team, t.team))
        {
            return t;
        }
        set_prio(b, 0L);
        return null;
    }
    
/// <summary>
/// Returns early when the id is unchanged, so no redundant queue message is sent. The message goes
/// out only when the owner indexes an existing player.
/// </summary>
public void set_prio(SimBuilding b, long id)
    {
        if (b.prio_id == id)
        {
            return;
        }
        b.prio_id = id;
        if (b.owner < w.players.Count)
        {
            emit_queue(b);
        }
    }
    
/// <summary>
/// Staff count as present only when alive, on order 7, and within the interaction distance plus 0.3
/// of the building's edge. Inputs are charged all at once at the start of a cycle, with a 0.0001
/// tolerance, and only if every input is affordable. prod_active then stays set until the cycle
/// ends, so staff coming and going does not charge inputs again.
/// </summary>
public void _update_production(SimBuilding b)
    {
        GDict prod = GD.D(b.def[K.Bn()]);
        SimPlayer pl = w.players[(int)b.owner];
        long need = GD.maxi(GD.I(prod.@get(
            K.jN(),
            1L
        )), 1L);
        long present = 0L;
        for (int i = 0; i < b.staff.Count; i++)
        {
            long uid = b.staff[i];
            SimUnit u = w.entities.@get(
                uid,
                null
            ) as SimUnit;
            if (u != null && u.alive && u.order == 7L && b.edge_distance(u.pos) - u.radius <= _interact + 0.3)
            {
                present++;
            }
        }
        b.prod_present = present;
        string state = K.jn();
        double fmult = 1.0;
        if (GD.B(prod.@get(
            K.jO(),
            false
        )))
        {
            fmult = SimFarms.yield_mult(w, b);
        }
        if (present == 0L)
        {
            state = K.jo();
        }
        else if (!b.prod_active)
        {
            GDict cin = GD.Dn(prod.@get(
                K.jP(),
                new GDict()
            ));
            bool can = true;
            foreach (object kk in cin.keys())
            {
                if (pl.stock(GD.S(kk)) + 0.0001 < GD.F(cin[kk]))
                {
                    can = false;
                }
            }
            if (can)
            {
                foreach (object kk2 in cin.keys())
                {
                    pl.add_stock(GD.S(kk2), -GD.F(cin[kk2]));
                }
                b.prod_active = true;
            }
            else
            {
                state = K.jp();
            }
        }
        // A zero or negative farm yield multiplier turns an otherwise running state into the
        // K.jQ() state, so no progress is made.
        if (state == K.jn() && fmult <= 0.0)
        {
            state = K.jQ();
        }
        if (state == K.jn())
        {
            // Progress per tick is dt / cycle time × present / need × fmult, with the cycle time
            // (default 10) held at 0.1 or more. Example: dt 0.05, a cycle of 10, 1 of 2 staff and
            // fmult 1 give 0.0025 per tick, so 400 ticks per cycle.
            b.prod_progress += w.dt / GD.maxf(GD.F(prod.@get(
                K.jq(),
                10.0
            )), 0.1) * GD.F(present) / need * fmult;
            if (b.prod_progress >= 1.0)
            {
                b.prod_progress = 0.0;
                b.prod_active = false;
                GDict outp = GD.Dn(prod.@get(
                    K.jR(),
                    new GDict()
                ));
                foreach (object kk3 in outp.keys())
                {
                    pl.add_stock(GD.S(kk3), GD.F(outp[kk3]));
                    GDict ps = GD.D(pl.stats[K.Gh()]);
                    ps[kk3] = GD.F(ps.@get(
                        kk3,
                        0.0
                    )) + GD.F(outp[kk3]);
                }
            }
        }
        // The status string combines state, present count and staff count. A message is sent only
        // when it changes.
        string status = GD.fmt(K.jr(), new object[]{state, present, b.staff.Count});
        if (status != b.prod_status)
        {
            b.prod_status = status;
            w.emit_slot(b.owner, prod_msg(b));
        }
    }
    
    public static GArr _staff_ids(SimBuilding b)
    {
        GArr a = new GArr();
        for (int i = 0; i < b.staff.Count; i++)
        {
            a.append(b.staff[i]);
        }
        return a;
    }
    
/// <summary>
/// The state field is the first slice of the status string. The required staff count falls back to
/// 1 when the def has no production settings.
/// </summary>
public static GDict prod_msg(SimBuilding b)
    {
        return new GDict { { K.cX(), K.jS() }, { K.db(), b.id }, { K.js(), GD.S(b.prod_status).get_slice(K.bh(), 0L) }, { K.jT(), b.prod_present }, { K.jt(), (long)b.staff.Count }, { K.jU(), GD.I(GD.Dn(b.def.@get(
            K.Bn(),
            GDict.Empty
        )).@get(
            K.jN(),
            1L
        )) }, { K.cx(), _staff_ids(b) } };
    }
    
/// <summary>
/// For each built production building, need is the required count minus the assigned staff;
/// assigned units count even when absent. The loop repeatedly orders the nearest idle (order 0),
/// ungarrisoned worker of the same owner to work there. It stops when need is met or no worker lies
/// within _staff_radius.
/// </summary>
public void _auto_staff()
    {
        for (int i = 0; i < w.buildings.Count; i++)
        {
            SimBuilding b = w.buildings[i];
            if (!(b.alive && b.built && b.owner != 254L))
            {
                continue;
            }
            if (!b.def.has(K.Bn()))
            {
                continue;
            }
            long need = GD.I(GD.D(b.def[K.Bn()]).@get(
                K.jN(),
                1L
            )) - b.staff.Count;
            while (need > 0L)
            {
                SimUnit best = null;
                // Squared distances avoid a square root. The strict comparison excludes a worker
                // exactly on the radius.
                double bd = _staff_radius * _staff_radius;
                for (int j = 0; j < w.units.Count; j++)
                {
                    var u = w.units[j];
                    if (!(u.alive && u.is_worker && u.owner == b.owner && u.order == 0L) || u.garrison_id != 0L)
                    {
                        continue;
                    }
                    double d = u.pos.distance_squared_to(b.pos);
                    if (d < bd)
                    {
                        best = u;
                        bd = d;
                    }
                }
                if (best == null)
                {
                    break;
                }
                w.ai.order_work(best, b);
                need--;
            }
        }
    }
    
/// <summary>
/// Builds a signature per player from the extra resources, then every good in w.data.goods order.
/// The player is skipped when the signature equals the last one sent. Missing goods count as 0, so
/// every defined good appears in the message.
/// </summary>
public void _emit_stock()
    {
        for (int i = 0; i < w.players.Count; i++)
        {
            SimPlayer pl = w.players[i];
            GDict st = new GDict();
            GDict gs = new GDict();
            string sig = K.f();
            for (int j = 0; j < _extra_res.Count; j++)
            {
                string k = _extra_res[j];
                st[k] = GD.I(pl.res[k]);
                sig += GD.fmt(K.ju(), new object[]{st[k]});
            }
            foreach (object kk in w.data.goods.keys())
            {
                gs[kk] = GD.I(pl.goods.@get(
                    kk,
                    0.0
                ));
                sig += GD.fmt(K.ju(), new object[]{gs[kk]});
            }
            if (sig == GD.S(_stock_sig.@get(
                pl.slot,
                K.f()
            )))
            {
                continue;
            }
            _stock_sig[pl.slot] = sig;
            w.emit_slot(pl.slot, new GDict { { K.cX(), K.jV() }, { K.hx(), st }, { K.jv(), gs } });
        }
    }
    
/// <summary>
/// Builds the same payload as _emit_stock but skips the signature check and does not record
/// anything, so it can be sent on demand.
/// </summary>
public GDict stock_msg(SimPlayer p)
    {
        GDict st = new GDict();
        GDict gs = new GDict();
        for (int i = 0; i < _extra_res.Count; i++)
        {
            string k = _extra_res[i];
            st[k] = GD.I(p.res[k]);
        }
        foreach (object kk in w.data.goods.keys())
        {
            gs[kk] = GD.I(p.goods.@get(
                kk,
                0.0
            ));
        }
        return new GDict { { K.cX(), K.jV() }, { K.hx(), st }, { K.jv(), gs } };
    }
    
    public bool suppressed(SimBuilding b)
    {
        return _suppressed(b);
    }
    
/// <summary>
/// A tower is suppressed when the winter effect silences it, or when a live entity in slot 254's
/// hash with a positive suppression radius in its def covers the tower's position. The query uses a
/// radius of 20, so a larger suppression radius only applies to entities that query returns.
/// </summary>
public bool _suppressed(SimBuilding b)
    {
        if (w.winter.mid != null && w.winter.mid.is_silenced(b))
        {
            return true;
        }
        GArr ids = new GArr();
        ((SpatialHash)w.team_hash[254L]).query(b.pos, 20.0, ids);
        for (int j = 0; j < ids.Count; j++)
        {
            SimEntity e = (SimEntity)ids[j];
            double sr = GD.F(e.def.@get(
                K.jW(),
                0.0
            ));
            if (sr > 0.0 && e.alive && e.pos.distance_to(b.pos) <= sr)
            {
                return true;
            }
        }
        return false;
    }
    
public void emit_queue(SimBuilding b)
    {
        w.emit_slot(b.owner, queue_msg(b));
    }
    
/// <summary>
/// The training queue, as unit keys, and the research age are always included. The tech in
/// progress, queued techs, tier, rally point and priority id are added only when set. The tier is
/// sent as tier + 1.
/// </summary>
public static GDict queue_msg(SimBuilding b)
    {
        GArr arr = new GArr();
        for (int i = 0; i < b.queue.Count; i++)
        {
            arr.append(GD.D(b.queue[i])[K.en()]);
        }
        GDict m = new GDict { { K.cX(), K.jw() }, { K.db(), b.id }, { K.jX(), arr }, { K.EV(), b.research_age } };
        if (b.research_tech != K.f())
        {
            m[K.jI()] = b.research_tech;
        }
        if (!b.research_queue.is_empty())
        {
            GArr rq = new GArr();
            for (int i = 0; i < b.research_queue.Count; i++)
            {
                rq.append(GD.D(b.research_queue[i])[K.jI()]);
            }
            m[K.jx()] = rq;
        }
        if (b.tier_total > 0.0)
        {
            m[K.jY()] = b.tier + 1L;
        }
        if (b.rally.x >= 0.0)
        {
            m[K.jy()] = b.rally.x;
            m[K.jZ()] = b.rally.y;
        }
        if (b.prio_id != 0L)
        {
            m[K.jz()] = b.prio_id;
        }
        return m;
    }
    
/// <summary>
/// Returns a single progress value in priority order: construction, research, tier upgrade, front
/// training job, then production. Research with 10 of 40 left gives 0.75. Training uses 1 −
/// remaining/total, with total held at 0.01 or more. Production is rounded down to steps of 1/32,
/// so 0.51 becomes floor(16.32)/32 = 0.5.
/// </summary>
public static double work_progress(SimBuilding b)
    {
        if (!b.built)
        {
            return b.progress;
        }
        if ((b.research_age > 0L || b.research_tech != K.f()) && b.research_total > 0.0)
        {
            return 1.0 - b.research_remaining / b.research_total;
        }
        if (b.tier_total > 0.0)
        {
            return SimTowerTiers.progress(b);
        }
        if (!b.queue.is_empty())
        {
            GDict jb = GD.D(b.queue[0]);
            return 1.0 - GD.F(jb[K.jH()]) / GD.maxf(GD.F(jb[K.KA()]), 0.01);
        }
        if (b.prod_progress > 0.0)
        {
            return GD.floorf(b.prod_progress * 32.0) / 32.0;
        }
        return 0.0;
    }
}
