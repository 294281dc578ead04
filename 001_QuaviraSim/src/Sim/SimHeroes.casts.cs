/*
 * Runs a hero's active ability by its key and reports failure as a string, with "" meaning
 * success. Most effects land at once on units or buildings found around the hero's position.
 * Lasting effects are stored as expiry ticks in shared tables (temp_units, steady, sabotaged,
 * fire_zones, build_boost, volleys), so later tick code can act on them. Fire volleys are queued
 * by _cast and then drained one bolt at a time by _update_volleys. wing_breaker_target ranks
 * plunge candidates by class tier, distance and steering aim.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
    /// Heroes — active abilities: the cast effects and the timed volleys they schedule. Lifetimes follow the sim
    /// tick (sim.tick / tick_rate), never wall time.
    public partial class SimHeroes
    {
        /// Run a hero's ability effect. Returns the error key ("" ok, or e.g. "no_target"/"ability_no_companies"/"ability_unknown")
        /// for the caller.
        public string _cast(SimPlayer p, SimUnit u, GdDict r, GdDict ab)
        {
            // A missing or unmatched key falls through to the default case and returns
            // "ability_unknown".
            string key = G.S(ab.get("key", ""));
            long slot = p.slot;
            // Area effects are centred on this hero_pos point; fire_volley alone also reads u.pos,
            // for facing and the client event.
            Vec2 p0 = hero_pos(slot);
            string cast_key = key;
            switch (cast_key)
            {
                case "mirror_image":
                {
                    // Clone expiry as an absolute tick, e.g. the default 150 seconds at a
                    // tick_rate of 20 gives w.tick + 3000.
                    long life = w.tick + G.I(G.F(ab.get("time", 150.0)) * w.tick_rate);
                    long n = 0;
                    // Maps a unit type key to a clone count; with no "clone" entry the map is
                    // empty and no clone spawns.
                    GdDict clones = (GdDict)ab.get("clone", new GdDict());
                    foreach (object kk in clones.keys())
                    {
                        long cnt = G.I(((GdDict)ab["clone"])[kk]);
                        for (long i = 0; i < cnt; i++)
                        {
                            // n runs across every type, so each clone gets its own ring slot
                            // instead of stacking at one point.
                            SimUnit t = w.spawn_unit(slot, G.S(kk), _ring_point(p0, n));
                            temp_units[t.id] = life;
                            // Clones are ordered to p0 only when the caster currently has a
                            // target.
                            if (u.target_id != 0) w.ai.order_move(t, p0, true, 0.0);
                            n += 1;
                        }
                    }
                    _fx(slot, key, p0, 6.0, u.id);
                    break;
                }
                case "frost_wave":
                {
                    // Freeze length in ticks, e.g. 2.5 seconds at a tick_rate of 20 gives 50
                    // ticks.
                    long freeze = G.I(G.F(ab.get("freeze", 2.5)) * w.tick_rate);
                    var ws = _winter_units(p0, G.F(ab.get("radius", 16.0)));
                    for (int wi = 0; wi < ws.Count; wi++)
                    {
                        SimUnit x = ws[wi];
                        w.deal_damage(x, new GdDict { { "type", "physical" }, { "damage", G.F(ab.get("damage", 45.0)) }, { "move_pct", 0.0 } }, new GdDict(), slot, u.id);
                        // Units killed by the hit are skipped, and maxi keeps a longer freeze that
                        // is already running.
                        if (x.alive) x.frozen_until = G.maxi(x.frozen_until, w.tick + freeze);
                    }
                    _fx(slot, key, p0, G.F(ab.get("radius", 16.0)), u.id);
                    break;
                }
                case "duel":
                    // The duel helper's own result string goes straight back to the caller.
                    return _start_duel(slot, r, u, ab);
                case "thunderclap":
                {
                    // Damage scales off the hero's basic attack, e.g. 10 base × 2.5 scale × a
                    // level multiplier of 1.2 gives 30; u.bonus is passed on, unlike the
                    // flat-damage abilities.
                    double dmg = G.F(u.attack.get("damage", 10.0)) * G.F(ab.get("damage_scale", 2.5)) * level_damage_mult(u);
                    // The search radius is widened by 0.5 over the radius shown in the effect.
                    var es = _enemy_units(slot, p0, G.F(ab.get("radius", 3.0)) + 0.5);
                    for (int e = 0; e < es.Count; e++) { SimUnit x = es[e]; w.deal_damage(x, new GdDict { { "type", "physical" }, { "damage", dmg }, { "move_pct", 0.0 } }, u.bonus, slot, u.id); }
                    _fx(slot, key, p0, G.F(ab.get("radius", 3.0)), u.id);
                    break;
                }
                case "vision":
                case "scout_reveal":
                case "spotter":
                case "beacon_reveal":
                {
                    // Only beacon_reveal changes stats; the other reveal keys only emit the
                    // effect. maxf keeps vision from dropping below the unit definition's value.
                    if (key == "beacon_reveal") u.vision = G.maxf(G.F(u.def["vision"]), G.F(ab.get("vision", 40.0)));
                    _fx(slot, key, p0, G.F(ab.get("radius", 4.0)), u.id);
                    break;
                }
                case "reinforce":
                {
                    long draft_life = w.tick + G.I(G.F(ab.get("time", 20.0)) * w.tick_rate);
                    var ring = _own_units(slot, p0, G.F(ab.get("radius", 25.0)));
                    for (int i = 0; i < ring.Count; i++)
                    {
                        SimUnit x = ring[i];
                        // Clears any wavering state and marks the unit steady until draft_life.
                        x.wavering = false; x.waver_until = 0;
                        steady[x.id] = draft_life;
                        double oldhp = x.hp;
                        x.hp = G.minf(x.max_hp, x.hp + x.max_hp * G.F(ab.get("heal_pct", 0.15)));
                        // Passes the amount actually healed after the cap, e.g. hp 180 of 200 with
                        // 15% heal rises by 30 but is capped at 200, so 20 is shared.
                        share_mount_heal(x, x.hp - oldhp);
                    }
                    _fx(slot, key, p0, G.F(ab.get("radius", 25.0)), u.id);
                    break;
                }
                case "mark_vulnerable":
                {
                    Vec2 spot = _densest(slot, p0, G.F(ab.get("radius", 18.0)), G.F(ab.get("splash", 3.5)));
                    // No cluster in range means no shot is fired and no cooldown side effect
                    // happens here.
                    if (spot == Vec2.INF) return "no_target";
                    // Falls back to RIGHT when the cluster sits within 0.1 of the hero, so a
                    // near-zero vector is never normalized.
                    Vec2 fwd = spot.distance_to(p0) > 0.1 ? (spot - p0).normalized() : Vec2.RIGHT;
                    Vec2 side = fwd.orthogonal() * G.F(ab.get("spread", 2.5));
                    // Centre point plus one point on each side, spread apart perpendicular to the
                    // line of fire.
                    GdArray pts = new GdArray { spot, spot + side, spot - side };
                    // Shots are capped at the three points, e.g. shots 1 hits only the centre and
                    // shots 2 adds one side.
                    long got = G.mini(G.I(ab.get("shots", 3L)), pts.Count);
                    for (long pi = 0; pi < got; pi++)
                    {
                        Vec2 pt = (Vec2)pts[(int)pi];
                        _fire_burst(slot, u, pt, G.F(ab.get("splash", 3.5)), G.F(ab.get("damage", 35.0)), G.F(ab.get("burn_time", 6.0)), G.F(ab.get("burn_per_sec", 6.0)), G.F(ab.get("vuln", 0.5)),
                            w.knockback.tier(ab.get("force", "")));
                        _fx(slot, key, pt, G.F(ab.get("splash", 3.5)), u.id);
                    }
                    break;
                }
                case "run_energy":
                {
                    Vec2 aim = p0 + DetMath.dir(u.facing) * G.F(ab.get("length", 7.0));
                    Vec2 steer = _steer_aim(p0, G.F(ab.get("length", 7.0)));
                    // A steering aim, when one exists, replaces the facing-based point length
                    // units ahead.
                    if (steer != Vec2.INF) aim = steer;
                    // Post-increment gives each zone a fresh id.
                    long zid = _zone_next++;
                    fire_zones[zid] = new GdDict { { "pos", aim }, { "r", G.F(ab.get("radius", 5.0)) }, { "expire", w.tick + G.I(G.F(ab.get("time", 12.0)) * w.tick_rate) },
                        { "rate", G.F(ab.get("rate", 12.0)) }, { "per_tick", G.F(ab.get("per_tick", 2.0)) }, { "slow", G.F(ab.get("vuln", 0.5)) }, { "owner_slot", slot }, { "hero_id", u.id } };
                    w.emit_public(new GdDict { { "k", "fire_zone" }, { "hero", zid }, { "x", aim.x }, { "y", aim.y }, { "r", G.F(ab.get("radius", 5.0)) }, { "expire", G.I(((GdDict)fire_zones[zid])["expire"]) } });
                    break;
                }
                case "sabotage_site":
                {
                    SimBuilding foe = _nearest_enemy_building(slot, p0, G.F(ab.get("range", 5.0)));
                    if (foe == null) return "no_target";
                    // Sabotage ends at an absolute tick, and building hp is reduced directly by a
                    // share of max hp rather than through deal_damage.
                    sabotaged[foe.id] = w.tick + G.I(G.F(ab.get("time", 30.0)) * w.tick_rate);
                    foe.hp -= foe.max_hp * G.F(ab.get("damage_pct", 0.15));
                    foe.last_damage_tick = w.tick;
                    // The cooldown length comes from the player's passive and is written into the
                    // ability record r.
                    r["cd_until"] = w.tick + G.I(G.F(passive(slot).get("cooldown", 3.0)) * w.tick_rate);
                    w.emit_slot(foe.owner, new GdDict { { "k", "sabotage" }, { "bid", foe.id }, { "type", foe.type_key }, { "x", foe.pos.x }, { "y", foe.pos.y }, { "expire", G.I(sabotaged[foe.id]) } });
                    _fx(slot, key, foe.pos, 3.0, u.id);
                    // The kill runs after the owner's event and the effect, so both go out even
                    // when this hit destroys the building.
                    if (foe.hp <= 0) w.kill(foe, slot, true);
                    break;
                }
                case "hire_mercs":
                {
                    // Mercenary hiring needs the companies system, which may be null.
                    if (w.companies == null) return "ability_no_companies";
                    string merr = w.companies.hire_for_hero(p, p0, G.F(ab.get("pay", 0.75)));
                    // Any non-empty error from hiring is passed back unchanged and no effect is
                    // shown.
                    if (merr != "") return merr;
                    _fx(slot, key, p0, 4.0, u.id);
                    break;
                }
                case "cash_out":
                {
                    long workers = 0;
                    // Counts the player's living workers, leaving out carts.
                    for (int i = 0; i < w.units.Count; i++) { SimUnit un = w.units[i]; if (un.alive && un.owner == slot && un.is_worker && !un.is_cart) workers += 1; }
                    // Pay is workers × per_patrol, capped, e.g. 40 workers × 3 = 120 under the 180
                    // cap, while 70 workers give 210, capped to 180.
                    double pay = G.minf(G.F(workers * G.I(ab.get("per_patrol", 3L))), G.F(ab.get("cap", 180L)));
                    p.res["supplies"] = G.F(p.res.get("supplies", 0.0)) + pay;
                    w.emit_slot(slot, new GdDict { { "k", "resources" }, { "key", key }, { "supplies", G.I(pay) } });
                    _fx(slot, key, p0, 4.0, u.id);
                    break;
                }
                case "shared_doctrine":
                {
                    // One boost per slot: a second cast replaces the first boost's area and
                    // expiry.
                    build_boost[slot] = new GdDict { { "pos", p0 }, { "r", G.F(ab.get("radius", 25.0)) }, { "mult", G.F(ab.get("boost", 2.0)) }, { "expire", w.tick + G.I(G.F(ab.get("time", 20.0)) * w.tick_rate) } };
                    _fx(slot, key, p0, G.F(ab.get("radius", 25.0)), u.id);
                    break;
                }
                case "stun":
                {
                    var foes = _enemy_units(slot, p0, G.F(ab.get("radius", 5.0)));
                    // Each foe in range is damaged and then knocked back from p0 and stunned
                    // through _knock.
                    for (int i = 0; i < foes.Count; i++) { SimUnit x = foes[i]; w.deal_damage(x, new GdDict { { "type", "physical" }, { "damage", G.F(ab.get("damage", 30.0)) }, { "move_pct", 0.0 } }, new GdDict(), slot, u.id); _knock(x, p0, G.F(ab.get("kick", 2.0)), G.F(ab.get("stun", 2.0)), slot, u.id); }
                    _fx(slot, key, p0, G.F(ab.get("radius", 5.0)), u.id);
                    break;
                }
                case "chill":
                {
                    long chill_ticks = G.I(G.F(ab.get("slow_time", 5.0)) * w.tick_rate);
                    var foes = _winter_units(p0, G.F(ab.get("radius", 14.0)));
                    // The slow end time only ever moves later, but slow_mult is always overwritten
                    // by this cast's value.
                    for (int i = 0; i < foes.Count; i++) { SimUnit x = foes[i]; w.deal_damage(x, new GdDict { { "type", "physical" }, { "damage", G.F(ab.get("damage", 40.0)) }, { "move_pct", 0.0 } }, new GdDict(), slot, u.id); if (x.alive) { x.slow_until = G.maxi(x.slow_until, w.tick + chill_ticks); x.slow_mult = G.F(ab.get("slow_mult", 0.5)); } }
                    _fx(slot, key, p0, G.F(ab.get("radius", 14.0)), u.id);
                    break;
                }
                case "field_kit":
                {
                    var ring = _own_units(slot, p0, G.F(ab.get("radius", 12.0)));
                    // Same capped heal as reinforce, with no steadiness change.
                    for (int i = 0; i < ring.Count; i++) { SimUnit x = ring[i]; double oldhp = x.hp; x.hp = G.minf(x.max_hp, x.hp + x.max_hp * G.F(ab.get("heal_pct", 0.25))); share_mount_heal(x, x.hp - oldhp); }
                    _fx(slot, key, p0, G.F(ab.get("radius", 12.0)), u.id);
                    break;
                }
                case "fire_volley":
                {
                    double splash = G.F(ab.get("splash", 5.0));
                    Vec2 spot = _densest(slot, p0, G.F(ab.get("radius", 24.0)), splash);
                    if (spot == Vec2.INF) return "no_target";
                    // Ticks before the first bolt, e.g. 1.5 seconds at a tick_rate of 20 gives 30.
                    long prep = G.I(G.F(ab.get("prep", 1.5)) * w.tick_rate);
                    // Interval and bolt count are held at least 1, so bolts never share a tick and
                    // a volley always fires once.
                    long interval = G.maxi(G.I(G.F(ab.get("interval", 0.5)) * w.tick_rate), 1);
                    long nbolts = G.maxi(G.I(ab.get("bolts", 3L)), 1);
                    // With prep 30, interval 10 and 3 bolts, bolts fall at w.tick + 30, + 40 and +
                    // 50.
                    volleys.append(new GdDict { { "pos", spot }, { "next", w.tick + prep }, { "left", nbolts }, { "itv", interval }, { "r", splash }, { "per_bolt", G.F(ab.get("damage", 16.0)) }, { "owner_slot", slot }, { "hero_id", u.id } });
                    if (spot.distance_to(u.pos) > 0.1) u.facing = DetMath.angle(spot - u.pos);
                    // Delay and interval are turned back into seconds for clients.
                    w.emit_public(new GdDict { { "k", "volley" }, { "ability", key }, { "slot", slot }, { "x", spot.x }, { "y", spot.y }, { "r", splash }, { "hero", u.id }, { "cx", u.pos.x }, { "cy", u.pos.y }, { "delay", G.F(prep) / w.tick_rate }, { "bolts", nbolts }, { "itv", G.F(interval) / w.tick_rate } });
                    break;
                }
                case "wing_breaker":
                    // The wing breaker helper's result string is returned as is.
                    return _wing_breaker(slot, u, ab);
                default:
                    return "ability_unknown";
            }
            return "";
        }

        /// Fire every volley's due bolt this tick; a volley whose bolts are all out drops off the list.
        public void _update_volleys()
        {
            // Survivors are copied into a new list rather than removed in place while looping.
            GdArray alive = new GdArray();
            for (int i = 0; i < volleys.Count; i++)
            {
                GdDict v = (GdDict)volleys[i];
                if (w.tick < G.I(v["next"])) { alive.append(v); continue; } // next bolt not due yet
                long owner = G.I(v["owner_slot"]);
                Vec2 pos = (Vec2)v["pos"];
                // A bolt for an out-of-range or defeated owner still counts down, so such a volley
                // runs out without dealing damage.
                if (owner >= 0 && owner < w.players.Count && !w.players[(int)owner].defeated)
                {
                    SimUnit hero = w.entities.get(G.I(v["hero_id"]), null) as SimUnit;
                    // Damage is still credited to hero_id after the hero dies, but its bonus
                    // applies only while it is alive.
                    GdDict bonus = (hero != null && hero.alive) ? hero.bonus : new GdDict();
                    var hit = _enemy_units(owner, pos, G.F(v["r"]));
                    // Airborne units are skipped by every bolt.
                    for (int j = 0; j < hit.Count; j++) { SimUnit t = hit[j]; if (!t.airborne()) w.deal_damage(t, new GdDict { { "type", "firearm" }, { "damage", G.F(v["per_bolt"]) }, { "move_pct", 0.0 } }, bonus, owner, G.I(v["hero_id"]), pos); }
                    // remaining is reported before the decrement below, so the last bolt reports
                    // 1.
                    w.emit_public(new GdDict { { "k", "volley" }, { "ability", "volley_fire" }, { "slot", owner }, { "x", pos.x }, { "y", pos.y }, { "r", G.F(v["r"]) }, { "hero", G.I(v["hero_id"]) }, { "remaining", G.I(v["left"]) } });
                }
                v["left"] = G.I(v["left"]) - 1;
                // The next bolt is timed from the last scheduled tick, not the current one, so the
                // spacing holds to the plan.
                v["next"] = G.I(v["next"]) + G.I(v["itv"]);
                if (G.I(v["left"]) > 0) alive.append(v);
            }
            volleys = alive;
        }

        /// The best enemy for a wing breaker plunge from `slot` at `from`: enemy units within `reach`, plus enemy air units within
        /// `reach` (edge_distance) that the caster's team can see. Bombers that are not anchors rank first, tracked heroes next,
        /// then aircraft/cargo/armored units; anything else is skipped. Within a rank the nearer one wins; where a steering aim
        /// exists near the candidate, its distance to that aim decides instead. Ties keep the lower id.
        public SimUnit wing_breaker_target(long slot, Vec2 from, double reach)
        {
            // slot is used directly as an index into w.players.
            long team = w.players[(int)slot].team;
            SimUnit bestm = null;
            double bests = double.PositiveInfinity;
            List<SimUnit> pool = _enemy_units(slot, from, reach);
            if (w.air != null)
            {
                for (int i = 0; i < w.air.air_units.Count; i++)
                {
                    SimUnit u = w.air.air_units[i];
                    // has() keeps an air unit already returned by _enemy_units from being added
                    // twice.
                    if (u.alive && u.owner != slot && u.edge_distance(from) <= reach && !pool.has(u) && w.is_enemy(team, u.team) && w.visible_to_team(team, u)) pool.append(u);
                }
            }
            for (int i = 0; i < pool.Count; i++)
            {
                SimUnit u = pool[i];
                long tier = 3L;
                if (u.classes.has("bomber") && !u.classes.has("anchor")) tier = 0L;
                else if (_by_id.has(u.id)) tier = 1L;
                else if (u.classes.has("aircraft") || u.classes.has("cargo") || u.classes.has("armored")) tier = 2L;
                if (tier >= 3L) continue;
                // Tier dominates: tier × 1000 + distance, so a tier 0 bomber 30 away scores 30 and
                // beats a tier 1 hero 5 away at 1005.
                double s = G.F(tier) * 1000.0 + u.edge_distance(from);
                Vec2 aim = _steer_aim(u.pos, 4.0);
                // A steering aim within 4 of the unit gives a score of -1000 + its distance, which
                // beats every tiered score while distances stay under 1000.
                if (aim != Vec2.INF) s = -1000.0 + aim.distance_to(u.pos);
                // bests starts at infinity, so the first candidate is always taken; with no
                // candidate the result is null.
                if (s < bests || (s == bests && bestm != null && u.id < bestm.id)) { bests = s; bestm = u; }
            }
            return bestm;
        }
    }
}
