using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
    // ---------------------------------------------------------------
    // sim/SimHeroes.cs
    //
    // Hero passive layers (lodge healing, forge fire, the radiant slow
    // aura, the steady hold, company keeping) plus the targeting,
    // burst, burn and knockback helpers the hero abilities share.
    // ---------------------------------------------------------------
    public partial class SimHeroes
    {
        /// <summary>
        /// Spear strike on one target picked by wing_breaker_target within range (default 26).
        /// Returns akl.rt() when there is no target, so nothing is spent, and akl.f() once the
        /// strike lands.
        /// </summary>
        public string _wing_breaker(long slot, SimUnit u, GdDict ab)
        {
            SimUnit t = wing_breaker_target(slot, u.pos, G.F(ab.get(akl.range, 26.0)));
            if (t == null) return akl.rt();
            // Facing turns only when the target is more than 0.1 away; at a shared position the
            // angle of a near-zero vector would be meaningless.
            if (t.pos.distance_to(u.pos) > 0.1) u.facing = DetMath.angle(t.pos - u.pos);
            // Read before the damage lands, so the effect reports the target's height at the
            // moment of the throw even if the hit kills or grounds it.
            bool airborne = t.airborne();
            double dmg = G.F(ab.get(akl.dmg, 90.0));
            w.deal_damage(t, new GdDict { { akl.dmg_type, akl.ranged }, { akl.dmg, (object)dmg }, { akl.base_mult, 1.0 } }, G.D(ab.get(akl.bonus, new GdDict())), slot, u.id, u.pos);
            bool snare = false;
            // An airborne target that can be chained is grounded too,
            // unless it is still immune to being grounded.
            if (t.alive && airborne && w.air != null && SimAir.chainable(t) && !(w.tick < t.harpoon_immune_until))
            {
                // Only runs when the target survived the hit. Rise defaults to 5 and root to 12.
                w.air.ground(t, u.id, G.F(ab.get(akl.rise, 5.0)), G.F(ab.get(akl.root, 12.0)), false);
                snare = true;
            }
            // Sent whether or not the target was grounded; "hooked" tells the client which case
            // happened.
            w.emit_public(new GdDict {
                { akl.type, akl.fx }, { akl.key, akl.wing_spear }, { akl.slot, (object)slot },
                { akl.x, (object)t.pos.x }, { akl.y, (object)t.pos.y }, { akl.radius, 1.0 },
                { akl.src, (object)u.id }, { akl.ox, (object)u.pos.x }, { akl.oy, (object)u.pos.y },
                { akl.tgt, (object)t.id }, { akl.high, airborne }, { akl.hooked, snare }
            });
            return akl.f();
        }

        // Visual only.  Never enters a rules path.
        public void _fx(long slot, string key, Vec2 at, double radius, long id)
        {
            w.emit_public(new GdDict {
                { akl.type, akl.fx }, { akl.key, (object)key }, { akl.slot, (object)slot },
                { akl.x, (object)at.x }, { akl.y, (object)at.y }, { akl.radius, radius }, { akl.src, (object)id }
            });
        }
        // Ring slot i around a point: six to a ring, each further ring
        // 0.6 farther out, so a batch never stacks.
        public Vec2 _ring_point(Vec2 at, long i)
        {
            // Angle steps of a sixth of a turn. Slot 7 sits at angle Tau/6 on the second ring, 1.5
            // + 0.6 * 1 = 2.1 out.
            double ang = G.F(i) * Math.Tau / 6.0;
            // Integer division picks the ring: slots 0..5 sit on ring 0 at radius 1.5, slots 6..11
            // on ring 1 at 2.1.
            return at + DetMath.dir(ang) * (1.5 + 0.6 * G.F(i / 6));
        }
        // Shove v away from `from`.  A non-hero goes to the knockback
        // component first and is staggered when it takes the fling;
        // otherwise the plain shove applies -- a band (infantry,
        // skirmishers, heroes) moves only 0.3 of the distance, never
        // into a blocked cell -- with a 0.3 slow for stagger_s.
        public void _knock(SimUnit v, Vec2 from, double dist, double stagger_s, long killer, long src_id)
        {
            // Air units and dead units are never shoved.
            if (!v.alive || v.is_air) return;
            // Heroes skip the knockback component. The fling gets 0.45 of the distance as its
            // second argument.
            if (!_by_id.has(v.id) && w.knockback.fling(v, from, dist, dist * 0.45, killer, src_id, false))
            {
                w.knockback.stagger(v, stagger_s, 0.3);
                return;
            }
            bool band = v.classes.has(akl.infantry) || v.classes.has(akl.skirm) || _by_id.has(v.id);
            Vec2 d = v.pos - from;
            // A unit standing exactly on the source point is pushed along +x, so the direction is
            // never a zero vector.
            if (d.length_squared() > 0.0001) d = d.normalized(); else d = Vec2.RIGHT;
            Vec2 dest = v.pos + d * dist * (band ? 0.3 : 1.0);
            // If the destination cell is blocked the unit stays put but is still slowed below.
            if (!w.nav.blocked(w.nav_team(v), dest)) v.pos = dest;
            // Stagger ticks = seconds * tick_rate. For example, 0.5 s at 20 ticks/s gives 10
            // ticks.
            long end = w.tick + G.I(stagger_s * w.tick_rate);
            // A shorter stagger never cuts an existing slow short; slow_mult is only overwritten
            // when the window grows.
            if (end > v.slow_until) { v.slow_until = end; v.slow_mult = 0.3; }
        }
        // Living, unsheltered enemy units the slot's team can see,
        // within r of pos by their edge.
        public List<SimUnit> _enemy_units(long slot, Vec2 pos, double r)
        {
            // The spatial hash is queried with r + 2 so units whose centre is outside r but whose
            // edge is inside still turn up. The exact edge test below does the filtering.
            long me = w.players[(int)slot].team;
            var found = new List<SimUnit>(); _tmp.clear();
            foreach (object tm in w.team_hash.keys())
                if (w.is_enemy(me, G.I(tm))) ((SpatialHash)w.team_hash[tm]).query(pos, r + 2.0, _tmp);
            for (int i = 0; i < _tmp.Count; ++i)
            {
                SimUnit u = _tmp[i] as SimUnit;
                // Sheltered units and units the team cannot see are left out, so abilities never
                // target what the player could not target by hand.
                if (u.alive && u.shelter_id == 0 && u.edge_distance(pos) <= r && w.visible_to_team(me, u)) found.append(u);
            }
            // Sorting by id keeps the result independent of hash order, so every peer picks the
            // same targets.
            found.sort_custom((a, b) => a.id < b.id);
            return found;
        }
        // Living units of the reserved 254 team within r of pos by
        // their edge.
        public List<SimUnit> _winter_units(Vec2 pos, double r)
        {
            var found = new List<SimUnit>(); _tmp.clear();
            ((SpatialHash)w.team_hash[254L]).query(pos, r + 2.0, _tmp);
            for (int i = 0; i < _tmp.Count; ++i)
            {
                SimUnit u = _tmp[i] as SimUnit;
                if (u.alive && u.owner == 254 && u.edge_distance(pos) <= r) found.append(u);
            }
            found.sort_custom((a, b) => a.id < b.id);
            return found;
        }
        // A player's own living units within r.
        public List<SimUnit> _own_units(long slot, Vec2 pos, double r)
        {
            var found = new List<SimUnit>(); _tmp.clear();
            ((SpatialHash)w.team_hash[w.players[(int)slot].team]).query(pos, r + 2.0, _tmp);
            for (int i = 0; i < _tmp.Count; ++i)
            {
                SimUnit u = _tmp[i] as SimUnit;
                // Uses centre distance rather than edge distance, unlike the enemy queries.
                if (u.alive && u.owner == slot && u.pos.distance_to(pos) <= r) found.append(u);
            }
            found.sort_custom((a, b) => a.id < b.id);
            return found;
        }

        // --- active abilities -------------------------------------
        // The aim _steer_aim picks, else the position of the enemy unit
        // whose splash circle holds the most enemies.
        public Vec2 _densest(long slot, Vec2 pos, double radius, double splash)
        {
            // Any aim from _steer_aim takes priority over the density search.
            Vec2 winter = _steer_aim(pos, radius);
            if (winter != Vec2.INF) return winter;
            var cand = _enemy_units(slot, pos, radius);
            // Returns Vec2.INF when no enemy is in range. Since n counts the candidate itself, any
            // single candidate beats bn = 0.
            Vec2 best = Vec2.INF; long bn = 0;
            for (int i = 0; i < cand.Count; ++i)
            {
                SimUnit c = cand[i];
                long n = 0;
                for (int j = 0; j < cand.Count; ++j)
                {
                    SimUnit o = cand[j];
                    if (o.pos.distance_squared_to(c.pos) <= splash * splash) n += 1;
                }
                // A strict comparison means ties keep the earliest candidate, which is the lowest
                // id because cand is sorted.
                if (n > bn) { bn = n; best = c.pos; }
            }
            return best;
        }
        // The nearest living enemy player building within r by its
        // edge; ties go to the lower id.
        public SimBuilding _nearest_enemy_building(long slot, Vec2 pos, double r)
        {
            long me = w.players[(int)slot].team;
            // Buildings are queried with r + 6 to allow for their larger footprint before the
            // exact edge test.
            _tmp.clear(); w.bhash.query(pos, r + 6.0, _tmp);
            SimBuilding best = null; double bd = double.PositiveInfinity;
            for (int i = 0; i < _tmp.Count; ++i)
            {
                SimBuilding t = _tmp[i] as SimBuilding;
                // Only player-owned buildings count: owners at or past the player count, and eid
                // buildings, are skipped.
                if (!(t.alive && w.is_enemy(me, t.team) && !t.is_eid && t.owner < w.players.Count)) continue;
                double d = t.edge_distance(pos);
                if (d <= r && (d < bd || (d == bd && best != null && t.id < best.id))) { best = t; bd = d; }
            }
            return best;
        }
        /// <summary>Siege splash in one radius with optional burn and
        /// knockback: enemy units take it whole, other player units take
        /// friendly_mult of it, enemy buildings take it and catch fire.</summary>
        public void _fire_burst(long slot, SimUnit src, Vec2 pos, double radius, double damage,
                                double burn_s, double burn_dps, double friendly_mult, GdDict kn = null)
        {
            if (kn == null) kn = new GdDict();
            long me = w.players[(int)slot].team;
            // The attack has base_mult 0, unlike the single-target hits that use 1.0.
            var attack = new GdDict { { akl.dmg_type, akl.siege }, { akl.dmg, (object)damage }, { akl.base_mult, 0.0 } };
            GdDict bonus = src != null ? src.bonus : new GdDict();
            long src_id = src != null ? src.id : 0L;
            _tmp.clear();
            foreach (object tm in w.team_hash.keys()) ((SpatialHash)w.team_hash[tm]).query(pos, radius + 2.0, _tmp);
            // The scratch list is copied before sorting because ignite, deal_damage and knock may
            // reuse _tmp.
            var near = _tmp.Duplicate(false);
            near.sort_custom((a, b) => ((SimUnit)a).id < ((SimUnit)b).id);
            for (int i = 0; i < near.Count; ++i)
            {
                SimUnit v = near[i] as SimUnit;
                // Units inside a shelter or a garrison take no splash at all.
                if (!(v.alive && v.shelter_id == 0 && v.edge_distance(pos) <= radius) || v.garrison_id != 0) continue;
                if (w.is_enemy(me, v.team))
                {
                    w.deal_damage(v, attack, bonus, slot, src_id);
                    if (v.alive && burn_s > 0.0) ignite(v, burn_s, burn_dps, slot);
                    if (!kn.is_empty())
                        w.knockback.knock(v, pos, 1.0 - G.clampf(v.edge_distance(pos) / G.maxf(radius, 0.01), 0.0, 1.0), kn, slot, src_id);
                }
                else if (friendly_mult > 0.0 && v.owner < w.players.Count)
                    _friendly_hurt(v, damage * friendly_mult);
            }
            var bq = new GdArray();
            w.bhash.query(pos, radius + 6.0, bq);
            bq.sort_custom((a, b) => ((SimBuilding)a).id < ((SimBuilding)b).id);
            for (int i = 0; i < bq.Count; ++i)
            {
                SimBuilding t = bq[i] as SimBuilding;
                if (t.alive && w.is_enemy(me, t.team) && t.edge_distance(pos) <= radius)
                {
                    w.deal_damage(t, attack, bonus, slot, src_id);
                    // Burning buildings is left to ignite_building, which ignores a zero burn_s.
                    ignite_building(t, burn_s, burn_dps, slot);
                }
            }
        }
        /// <summary>Plain damage to a unit that is not an enemy: no
        /// credit to anyone, no knockback; a kill it causes has no
        /// killer.</summary>
        public void _friendly_hurt(SimUnit v, double amount)
        {
            if (amount <= 0.0 || !v.alive) return;
            v.hp -= amount;
            v.last_hit_tick = w.tick;
            // Killer -1 means no one gets credit for the kill.
            if (v.hp <= 0.0) w.kill(v, -1, true);
        }
        /// <summary>Sets a unit burning, or renews its burn when the new
        /// one lasts longer or burns hotter.</summary>
        public void ignite(SimUnit v, double burn_s, double dps, long owner)
        {
            // Carts of owner 253 never burn.
            if (v.owner == 253 && v.is_cart) return;
            // The burn's end tick is absolute.
            long end = w.tick + G.I(burn_s * w.tick_rate);
            object prev = burning.get(v.id, new GdArray());
            // A burn is renewed if the new one ends later or burns hotter. The stored entry is
            // then fully replaced, so a hotter but shorter burn can shorten the end time.
            bool renews = ((GdArray)prev).is_empty() || G.I(((GdArray)prev)[0]) < end || G.F(((GdArray)prev)[1]) < dps;
            if (!renews) return;
            burning[v.id] = new GdArray { end, dps, owner };
            // Announced when new, or when the old burn had less than half
            // of the new one's time left.
            if (((GdArray)prev).is_empty() || G.I(((GdArray)prev)[0]) - w.tick < (end - w.tick) / 2)
                w.emit_public(new GdDict { { akl.type, akl.ignite }, { akl.src, (object)v.id }, { akl.until, (object)end }, { akl.fired, ((GdArray)prev).is_empty() || !(G.I(((GdArray)prev)[0]) > w.tick) } });
        }
        public void ignite_building(SimBuilding b, double burn_s, double dps, long owner)
        {
            // Buildings that have an attack entry never burn, and neither do eid buildings.
            if (!(b.alive && ((GdDict)b.def.get(akl.attack, GdDict.Empty)).is_empty() && !b.is_eid) || burn_s <= 0.0) return;
            // The end tick and dps each take the larger of old and new separately, but the owner
            // always becomes the latest igniter.
            b.burn_until = G.maxi(b.burn_until, w.tick + G.I(burn_s * w.tick_rate));
            b.burn_dps = G.maxf(b.burn_dps, dps); b.burn_owner = owner;
        }

        // --- projectile fire and emberline splash -----------------
        // A hit burns on the shot's own terms, raised to the forge
        // hero's passive for that hero's shots, or on the house's hero
        // terms for a fire-beacon house's beacon units when nothing else
        // burns.  An emberline attack then splashes around the aim point
        // with optional knockback.
        public void on_projectile_hit(SimProjectile pr, SimEntity t)
        {
            GdDict attack = pr.attack; long o = pr.source_owner;
            // Shots from non-player owners neither burn nor splash.
            if (o < 0 || o >= w.players.Count) return;
            double burn_s = G.F(attack.get(akl.burn_s, 0.0));
            double burn_dps = G.F(attack.get(akl.burn_dps, 0.0));
            SimUnit src = w.entities.get(pr.source_id, null) as SimUnit;
            bool hero = src != null && _by_id.has(src.id);
            if (hero && hero_key(o) == akl.forge)
            {
                burn_s = G.maxf(burn_s, G.F(passive(o).get(akl.burn_s, 4.0)));
                burn_dps = G.maxf(burn_dps, G.F(passive(o).get(akl.burn_dps, 5.0)));
            }
            // The beacon fallback applies only when no burn came from the shot or from the forge
            // passive.
            if (burn_s <= 0.0 && house_active(o, akl.forge_beacon) && src != null && src.classes.has(akl.beacon_bearer))
            {
                GdDict hh = (GdDict)((GdDict)w.data.houses.get(w.players[(int)o].house, GdDict.Empty)).get(akl.hero, new GdDict());
                burn_s = G.F(hh.get(akl.burn_s, 5.0)); burn_dps = G.F(hh.get(akl.burn_dps, 4.0));
            }
            if (t != null && t.alive && burn_s > 0.0)
            {
                if (t is SimUnit tu) ignite(tu, burn_s, burn_dps, o);
                else if (t is SimBuilding tb) ignite_building(tb, burn_s, burn_dps, o);
            }
            double radius = G.F(attack.get(akl.emberline, 0.0));
            if (radius <= 0.0) return;
            long me = w.players[(int)o].team;
            _tmp.clear();
            foreach (object tm in w.team_hash.keys()) ((SpatialHash)w.team_hash[tm]).query(pr.aim, radius + 2.0, _tmp);
            var near = _tmp.Duplicate(false);
            near.sort_custom((a, b) => ((SimUnit)a).id < ((SimUnit)b).id);
            // Splash deals 0.6 of the shot's damage with the shot's damage type.
            var kn = new GdDict { { akl.dmg_type, (object)G.S(attack.get(akl.dmg_type, akl.siege)) }, { akl.dmg, G.F(attack.get(akl.dmg, 0.0)) * 0.6 }, { akl.base_mult, 0.0 } };
            GdDict knt = w.knockback.tier(attack.get(akl.knock, akl.f()));
            // The direct target, if it is an enemy unit, is knocked at full strength. The loop
            // then excludes it from splash.
            if (!knt.is_empty() && t is SimUnit kt && kt.alive && w.is_enemy(me, kt.team)) w.knockback.knock(kt, pr.aim, 1.0, knt, o, pr.source_id);
            for (int i = 0; i < near.Count; ++i)
            {
                SimUnit v = near[i] as SimUnit;
                if (!(v != t && v.alive && v.shelter_id == 0 && v.garrison_id == 0) || v.edge_distance(pr.aim) > radius) continue;
                if (w.is_enemy(me, v.team))
                {
                    w.deal_damage(v, kn, pr.bonus, o, pr.source_id);
                    if (v.alive && burn_s > 0.0) ignite(v, burn_s, burn_dps, o);
                    if (!knt.is_empty()) w.knockback.knock(v, pr.aim, 1.0 - G.clampf(v.edge_distance(pr.aim) / G.maxf(radius, 0.01), 0.0, 1.0), knt, o, pr.source_id);
                }
                else if (G.F(attack.get(akl.friendly_mult, 0.0)) > 0.0)
                    _friendly_hurt(v, G.F(kn[akl.dmg]) * G.F(attack[akl.friendly_mult]));
            }
        }
        // Burn damage lands every _burn_every ticks as dps times the
        // time that passed since the last step.
        public void _update_burning()
        {
            if (burning.is_empty()) return;
            // Damage per step = dps * _burn_every * dt. This assumes the update is called every
            // _burn_every ticks.
            double step = G.F(_burn_every) * w.dt;
            foreach (object k in burning.keys())
            {
                GdArray bt = (GdArray)burning[k];
                SimUnit v = w.entities.get(k, null) as SimUnit;
                // An entry is dropped once its unit is gone or dead, or its end tick has been
                // reached. The expiry tick itself deals no damage.
                if (!(v != null && v.alive && w.tick < G.I(bt[0]))) { burning.erase(k); continue; }
                w.deal_damage(v,
                    new GdDict { { akl.dmg_type, akl.siege }, { akl.dmg, G.F(bt[1]) * step }, { akl.base_mult, 1.0 } },
                    new GdDict(), G.I(bt[2]), 0L);
            }
        }

        // --- fire-warden soil zones -------------------------------
        public void _update_fire_zones()
        {
            if (fire_zones.is_empty()) return;
            double step = G.F(_burn_every) * w.dt;
            foreach (object k in fire_zones.keys())
            {
                GdDict z = (GdDict)fire_zones[k];
                // Zones are removed at their until tick, before dealing any damage.
                if (!(w.tick < G.I(z[akl.until]))) { fire_zones.erase(k); continue; }
                long slot = G.I(z[akl.owner]);
                long me = w.players[(int)slot].team;
                Vec2 pos = (Vec2)z[akl.pos]; double radius = G.F(z[akl.radius]);
                _tmp.clear();
                foreach (object tm in w.team_hash.keys()) ((SpatialHash)w.team_hash[tm]).query(pos, radius + 2.0, _tmp);
                var near = _tmp.Duplicate(false);
                near.sort_custom((a, b) => ((SimUnit)a).id < ((SimUnit)b).id);
                for (int i = 0; i < near.Count; ++i)
                {
                    SimUnit v = near[i] as SimUnit;
                    if (!(v.alive && v.shelter_id == 0 && v.garrison_id == 0) || v.pos.distance_to(pos) > radius) continue;
                    double dmg = G.F(z[akl.dps]) * step * _gf_mult;
                    if (w.is_enemy(me, v.team))
                    {
                        // Units of the reserved 254 owner take wolf_mult times the zone damage.
                        if (v.owner == 254) dmg *= G.F(z[akl.wolf_mult]);
                        w.deal_damage(v,
                            new GdDict { { akl.dmg_type, akl.siege }, { akl.dmg, dmg }, { akl.base_mult, 0.0 } },
                            new GdDict(), slot, G.I(z.get(akl.src_id, 0L)));
                    }
                    else if (G.F(z[akl.zone_friendly]) > 0.0 && v.owner < w.players.Count)
                        _friendly_hurt(v, dmg * G.F(z[akl.zone_friendly]));
                }
                var bq = new GdArray();
                w.bhash.query(pos, radius + 6.0, bq);
                for (int i = 0; i < bq.Count; ++i)
                {
                    SimBuilding t = bq[i] as SimBuilding;
                    if (t.alive && w.is_enemy(me, t.team) && t.edge_distance(pos) <= radius)
                        ignite_building(t, 4.0, G.F(z[akl.dps]) * 0.5 * _gf_mult, slot);
                }
            }
        }
        // --- lodge field medicine ---------------------------------
        // A living lodge hero heals its owner's hurt units in range by
        // the larger of pct of max hp and the flat amount.
        public void _update_heal()
        {
            foreach (object k in rec.keys())
            {
                long o = G.I(k);
                if (hero_key(o) != akl.lodge) continue;
                SimUnit h = hero_of(o);
                if (h == null) continue;
                GdDict p = passive(o);
                double pct = G.F(p.get(akl.pct, 0.01)), flat_ = G.F(p.get(akl.flat, 0.0));
                var mine = _own_units(o, h.pos, G.F(p.get(akl.heal_radius, 12.0)));
                for (int i = 0; i < mine.Count; ++i)
                {
                    SimUnit u = mine[i];
                    // Units at full hp are skipped so share_mount_heal never sees a zero-hp gain.
                    if (!(u.hp < u.max_hp)) continue;
                    double b0 = u.hp;
                    // Example: max_hp 200, pct 0.01, flat 5 gives max(2, 5) = 5 hp per update,
                    // capped at max_hp.
                    u.hp = G.minf(u.max_hp, u.hp + G.maxf(u.max_hp * pct, flat_));
                    share_mount_heal(u, u.hp - b0);
                }
            }
        }
        // --- revenant suppression / company keeping ---------------
        // Revenants are suppressed for a house that bans them and near
        // any living lodge hero.
        public bool suppresses_revenant(SimUnit u)
        {
            if (u.owner < w.players.Count && house_active(u.owner, akl.revenant_ban)) return true;
            foreach (object k in rec.keys())
            {
                long o = G.I(k);
                if (hero_key(o) != akl.lodge) continue;
                var h = hero_of(o);
                // The lodge aura works across all teams: an enemy lodge hero suppresses revenants
                // too.
                if (h != null && h.pos.distance_to(u.pos) <= G.F(passive(o).get(akl.aura_radius, 16.0))) return true;
            }
            return false;
        }
        // Company cost multiplier while the player has a living company
        // keeper.
        public bool holds_companies(long slot)
            => slot >= 0 && slot < w.players.Count && _alive_key(slot, akl.company_keeper);
        public double company_cost_mult(long slot)
            => holds_companies(slot) ? G.F(passive(slot).get(akl.cost_mult, 1.0)) : 1.0;
        // --- slow auras -------------------------------------------
        // Rebuilt as [pos, radius squared, mult] from living radiant
        // heroes and built player buildings with a slow_aura.
        public void _rebuild_slow_sources()
        {
            _slow_sources.clear();
            foreach (object k in rec.keys())
            {
                long o = G.I(k);
                if (hero_key(o) != akl.radiant) continue;
                SimUnit h = hero_of(o);
                if (h == null) continue;
                GdDict p = passive(o);
                // The radius is stored squared so the per-unit check avoids a square root.
                _slow_sources.append(new GdArray { h.pos, DetMath.sq(G.F(p.get(akl.aura_radius, 14.0))), G.F(p.get(akl.slow_mult, 0.75)) });
            }
            for (int i = 0; i < w.buildings.Count; ++i)
            {
                SimBuilding b = w.buildings[i];
                if (!(b.alive && b.built && b.def.has(akl.slow_aura) && b.owner < w.players.Count)) continue;
                var sa = (GdDict)b.def[akl.slow_aura];
                _slow_sources.append(new GdArray { b.pos, DetMath.sq(G.F(sa.get(akl.aura_radius, 16.0))), G.F(sa.get(akl.slow_mult, 0.75)) });
            }
        }
        public double winter_speed_mult(SimUnit u)
        {
            double mult = 1.0;
            for (int i = 0; i < _slow_sources.Count; i++)
            {
                var s = (GdArray)_slow_sources[i];
                // Overlapping auras do not stack; the strongest (lowest) multiplier wins.
                if (u.pos.distance_squared_to((Vec2)s[0]) <= G.F(s[1])) mult = G.minf(mult, G.F(s[2]));
            }
            return mult;
        }
        /// <summary>Whether a unit is steadied: inside its own steady
        /// window, or within the aura of a living steady hero of its
        /// team.</summary>
        public bool steadied(SimUnit u)
        {
            // A unit with no steady entry gets -1, which is always behind the current tick.
            if (w.tick < G.I(steady.get(u.id, -1L))) return true;
            // Units not owned by a player are steadied only by their own window.
            if (!(u.owner < w.players.Count)) return false;
            foreach (object k in rec.keys())
            {
                long o = G.I(k);
                if (hero_key(o) != akl.steady || w.players[(int)o].team != u.team) continue;
                var h = hero_of(o);
                if (h != null && h.pos.distance_to(u.pos) <= G.F(passive(o).get(akl.aura_radius, 14.0))) return true;
            }
            return false;
        }

        /// <summary>The readable keys this file reads as akl.*: config, damage, event, hero, house
        /// and class keys. f() and rt() are the string table's own codes.</summary>
        static class akl
        {
            public static string f() => ait.akl.f();
            public static string rt() => ait.akl.rt();
            public const string attack = "attack", aura_radius = "aura_radius", base_mult = "base_mult", beacon_bearer = "beacon_bearer",
                bonus = "bonus", burn_dps = "burn_dps", burn_s = "burn_s", company_keeper = "company_keeper", cost_mult = "cost_mult",
                dmg = "dmg", dmg_type = "dmg_type", dps = "dps", emberline = "emberline", fired = "fired", flat = "flat", forge = "forge",
                forge_beacon = "forge_beacon", friendly_mult = "friendly_mult", fx = "fx", heal_radius = "heal_radius", hero = "hero",
                high = "high", hooked = "hooked", ignite = "ignite", infantry = "infantry", key = "key", knock = "knock", lodge = "lodge",
                owner = "owner", ox = "ox", oy = "oy", pct = "pct", pos = "pos", radiant = "radiant", radius = "radius", range = "range",
                ranged = "ranged", revenant_ban = "revenant_ban", rise = "rise", root = "root", siege = "siege", skirm = "skirm",
                slot = "slot", slow_aura = "slow_aura", slow_mult = "slow_mult", src = "src", src_id = "src_id", steady = "steady",
                tgt = "tgt", type = "type", until = "until", wing_spear = "wing_spear", wolf_mult = "wolf_mult", x = "x", y = "y",
                zone_friendly = "zone_friendly";
        }
    }
}
