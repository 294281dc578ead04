/*
 * Runs one player slot's "skarre" house mechanic: it builds charges, spreads fire between enemy
 * timber buildings, burns ditches and handles jug throws. update() starts the timed tasks, each on
 * its own staggered tick schedule from _due. Every ignition goes through _light, which records a
 * spread generation in gen and announces a fire zone to players who can see it. Charges filled by
 * _brew pay for ditches cast by command or by _auto_ditch, and _burn_ditches damages enemies on
 * them until they expire. try_jug, jug_target and jug_impact handle the area jug attack, with
 * cooldowns kept in jug_ready.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim
{
    public class SimHouseSkarre : SimHouseMechanic
    {
        /// <summary>
        /// Zone ids are ZONE_ID0 + slot * 100000 + (zone_next mod 100000), so slot 2's third zone
        /// is 2200002; each slot owns a band of 100000 ids, and ids repeat after 100000 zones.
        /// </summary>
        public const long ZONE_ID0 = 2000000L;
        public override String house { get => "skarre"; }
        public override HouseHook hooks => HouseHook.Update | HouseHook.DamageOut | HouseHook.Command;
        public long charges = 0L;
        public long ditch_ready = 0L;
        /// <summary>
        /// Maps building id to spread generation: 0 for a building lit directly, one more for each
        /// jump. _jumps compares it against the spread cap and prunes it every 10 s.
        /// </summary>
        public GdDict gen = new GdDict();
        /// <summary>
        /// Each entry is a dict with a "cells" set keyed by nav cell, "expires_tick" and the cast
        /// point "x"/"y".
        /// </summary>
        public GdArray ditches = new GdArray();
        public long jumps_done = 0L;
        public long zone_next = 0L;
        /// <summary>
        /// Shared by several query methods, each of which clears it first, so a caller must finish
        /// reading its results before calling another method that uses it.
        /// </summary>
        public GdArray _tmp = new GdArray(); // query scratch

        /// <summary>
        /// Converts seconds to ticks, never below 1 so the modulo in _due is safe; e.g. 0.5 s at 20
        /// ticks per second gives 10.
        /// </summary>
        public long _period(double seconds) { return maxi(1L, I(seconds * w.tick_rate)); }
        /// <summary>
        /// True once per period, offset by slot * 7 so that different slots run the same task on
        /// different ticks; e.g. slot 3 with period 10 has offset 1 and runs on ticks 1, 11, 21.
        /// </summary>
        public bool _due(long period) { return w.tick % period == (slot * 7L) % period; }

        public bool sea_fire { get => has_tech("skarre_sea_fire"); }
        /// <summary>
        /// The sea_fire tech lengthens the default burn from 5 to 8 seconds.
        /// </summary>
        public double burn_s { get => sea_fire ? cfg_f("skarre_sea_burn_s", 8.0) : cfg_f("skarre_burn_s", 5.0); }

        public override void update()
        {
            // The "skarre_charges" tech shortens the default time per charge from 20 to 15
            // seconds.
            double cs = has_tech("skarre_charges") ? cfg_f("skarre_charge_s_upgraded", 15.0) : cfg_f("skarre_charge_s", 20.0);
            if (_due(_period(cs))) { _brew(); }
            if (_due(_period(cfg_f("skarre_gf_s", 2.0)))) { _jumps(); }
            // The count checks skip the ditch and jug work while there is nothing to process.
            if (ditches.Count > 0 && _due(_period(cfg_f("skarre_ditch_s", 0.5)))) { _burn_ditches(); }
            if (auto_cast && _due(_period(2.0))) { _auto_ditch(); }
            if (jug_ready.Count > 0 && _due(_period(10.0))) { _prune_jugs(); }
        }

        /// <summary>
        /// Maximum charges is the number of alive, built "skarre_stave" buildings this slot owns
        /// times the per-stave bonus; with the default 10, three staves give 30 and no staves give
        /// 0.
        /// </summary>
        public long cap()
        {
            long n = 0;
            for (int i = 0; i < w.buildings.Count; i++)
            {
                SimBuilding b = w.buildings[i];
                if (b.alive && b.built && b.owner == slot && b.type_key == "skarre_stave") { n += 1; }
            }
            return n * I(cfg_f("skarre_stave_cap_add", 10.0));
        }

        public void _brew()
        {
            long c = cap();
            // Adds one charge per brew and clamps to the cap, so losing a stave lowers charges;
            // e.g. cap 10 with 15 charges drops to 10, and cap 20 with 20 stays 20 and emits
            // nothing.
            long next = mini(c, charges + (c > 0 ? 1 : 0));
            if (next != charges) { _set_charges(next); }
        }

        /// <summary>
        /// Charge changes are sent only to this slot.
        /// </summary>
        public void _set_charges(long n) { charges = n; w.emit_slot(slot, new GdDict { { "type", "charges" }, { "n", n } }); }

        /// <summary>
        /// A building is burnable only if it is alive, not eid, not a bridge, of earth_kind 0, and
        /// its def has no garrison entry.
        /// </summary>
        public static bool timber(SimBuilding b)
        {
            return b != null && b.alive && !b.is_eid && !b.is_bridge && b.earth_kind == 0L
                && Dn(b.def.get("garrison", GdDict.Empty)).is_empty();
        }

        public void _light(SimBuilding b, double secs, double dps, long g)
        {
            if (!timber(b)) { return; }
            // Read before igniting, so a zone is announced only when a building that was not
            // burning starts to burn. Relighting a building that is already burning still
            // overwrites its gen entry.
            bool fresh = b.burn_until <= w.tick;
            w.versus.heroes.ignite_building(b, secs, dps, slot);
            gen[b.id] = g;
            if (fresh && b.burn_until > w.tick)
            {
                // Zone id for the announcement; see ZONE_ID0.
                long zid = ZONE_ID0 + slot * 100000L + (zone_next % 100000L); zone_next += 1;
                emit_seen(new GdDict
                {
                    { "type", "fire_zone" }, { "zone_id", zid }, { "x", b.pos.x }, { "y", b.pos.y },
                    { "radius", maxf(b.rect.size.x, b.rect.size.y) * 0.55 }, { "expires_tick", b.burn_until }
                }, b.pos);
            }
        }

        /// <summary>
        /// Teammates of p always get the message. Other players get it only if their team has a fog
        /// grid that shows pos, so a team without a grid gets nothing.
        /// </summary>
        public void emit_seen(GdDict msg, Vec2 pos)
        {
            for (int i = 0; i < w.players.Count; i++)
            {
                SimPlayer pl = w.players[i];
                if (pl.team == p.team || (w.fogs.has(pl.team) && ((FogGrid)w.fogs[pl.team]).is_visible(pos)))
                { w.emit_slot(pl.slot, msg); }
            }
        }

        /// <summary>
        /// Never changes the damage amount; it only lights timber buildings hit by certain units.
        /// An attacker id of 0 or a non-unit attacker leaves everything unchanged.
        /// </summary>
        public override double outgoing_damage(SimEntity target, GdDict atk, long attacker_id, double amount)
        {
            if (attacker_id == 0L) return amount;
            SimBuilding b = target as SimBuilding;
            if (b == null || !timber(b)) return amount;
            SimUnit u = w.entities.get(attacker_id, null) as SimUnit;
            if (u == null) { return amount; }
            if (u.type_key == "skarre_archer") { _light(b, burn_s, cfg_f("skarre_fire_dps", 4.0), 0L); }
            else if ((u.type_key == "skarre_catapult" || u.type_key == "skarre_juggler") && has_tech("skarre_sulfur"))
            {
                _light(b, cfg_f("skarre_sulfur_burn_s", 6.0), cfg_f("skarre_fire_dps", 4.0), 0L);
            }
            return amount;
        }

        /// <summary>
        /// Edge-to-edge distance between two building rectangles, 0 when they touch or overlap;
        /// e.g. a spanning x 0..10 and b spanning x 13..20 on the same rows gives dx 3, dy 0,
        /// result 3.
        /// </summary>
        public static double gap(SimBuilding a, SimBuilding b)
        {
            double dx = maxf(0, maxf(a.rect.position.x - (b.rect.position.x + b.rect.size.x), b.rect.position.x - (a.rect.position.x + a.rect.size.x)));
            double dy = maxf(0, maxf(a.rect.position.y - (b.rect.position.y + b.rect.size.y), b.rect.position.y - (a.rect.position.y + a.rect.size.y)));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Each burning enemy timber building lit by this slot may light its nearest unlit timber
        /// neighbour of the same owner within link pixels, one generation further, until the spread
        /// cap is reached.
        /// </summary>
        public void _jumps()
        {
            long cap_g = I(sea_fire ? cfg_f("skarre_sea_spread_cap", 4.0) : cfg_f("skarre_spread_cap", 3.0));
            double link = cfg_f("skarre_spread_link_px", 4.0);
            GdArray hit = new GdArray();
            for (int bi = 0; bi < w.buildings.Count; bi++)
            {
                SimBuilding b = w.buildings[bi];
                // Only fires owned by this slot, on buildings of enemy teams, act as sources.
                if (!(b.alive && b.burn_until > w.tick && b.burn_owner == slot && timber(b) && w.is_enemy(p.team, b.team))) { continue; }
                // Buildings lit earlier in this pass cannot spread again, so fire moves one step
                // per pass.
                if (hit.has(b.id)) { continue; }
                long g = I(gen.get(b.id, 0L));
                if (g >= cap_g) { continue; }
                _tmp.clear();
                // The query works from the centre, so it pads by the larger side plus link plus 8
                // to reach neighbours whose edge lies within link.
                w.bhash.query(b.pos, maxf(b.rect.size.x, b.rect.size.y) + link + 8.0, _tmp);
                SimBuilding best = null; double best_gap = 0.0;
                for (int i = 0; i < _tmp.Count; i++)
                {
                    SimBuilding o = _tmp[i] as SimBuilding;
                    // Targets lit earlier in this pass already have burn_until past the tick, so
                    // no building is picked twice.
                    if (o == null || o == b || o.owner != b.owner || o.burn_until > w.tick || !timber(o)) { continue; }
                    double d = gap(b, o); if (d > link) { continue; }
                    // Ties on gap go to the lower id, which keeps the choice deterministic.
                    if (best == null || d < best_gap || (d == best_gap && o.id < best.id)) { best = o; best_gap = d; }
                }
                if (best == null) { continue; }
                _light(best, burn_s, cfg_f("skarre_fire_dps", 4.0), g + 1L);
                hit.append(best.id);
                jumps_done += 1;
            }
            // Prunes gen entries for buildings that are gone or no longer burning, only on passes
            // where the 10 s schedule is also due.
            if (_due(_period(10.0)))
            {
                GdArray dead = new GdArray();
                foreach (Object gid in gen.keys())
                {
                    SimBuilding b = w.entities.get(gid, null) as SimBuilding;
                    if (b == null || !b.alive || !(b.burn_until > w.tick)) { dead.append(gid); }
                }
                for (int i = 0; i < dead.Count; i++) { gen.erase(dead[i]); }
            }
        }

        /// <summary>
        /// Handles only "skarre_fire_jugs". It keeps only the jugglers among the requested units
        /// that belong to this player.
        /// </summary>
        public override String command(GdDict c)
        {
            if (S(c["type"]) != "skarre_fire_jugs") { return "unsupported"; }
            if (!c.has("x") || !c.has("y")) { return "bad_payload"; }
            List<SimUnit> pick = new List<SimUnit>();
            List<SimUnit> own = SimCommands._own_units(w, p, An(c.get("ids", GdArray.Empty)));
            for (int i = 0; i < own.Count; i++)
            {
                if (own[i].type_key == "skarre_juggler") { pick.Add(own[i]); }
            }
            return cast(pick, new Vec2(F(c["x"]), F(c["y"])));
        }

        /// <summary>
        /// The checks run in order (throwers, cooldown, charges, range, cells), and charges and
        /// cooldown are spent only after all pass. One thrower within cast range is enough.
        /// </summary>
        public String cast(List<SimUnit> throwers, Vec2 at)
        {
            if (throwers.Count == 0) { return "no_jugglers"; }
            if (w.tick < ditch_ready) { return "ditch_cooling"; }
            if (charges < I(cfg_f("skarre_ditch_cost", 3.0))) { return "no_charges"; }
            double rng = cfg_f("skarre_ditch_cast_range", 14.0);
            bool anyInRange = false;
            for (int i = 0; i < throwers.Count; i++) { anyInRange = anyInRange || throwers[i].pos.distance_to(at) <= rng; }
            if (!anyInRange) { return "out_of_range"; }
            List<SimBuilding> cells = _ditch_cells(at);
            if (cells.Count == 0) { return "no_space"; }
            _set_charges(charges - I(cfg_f("skarre_ditch_cost", 3.0)));
            // Cooldown and ditch lifetime both count from the cast tick; the defaults are 30 s and
            // 15 s.
            ditch_ready = w.tick + I(cfg_f("skarre_ditch_cd_s", 30.0) * w.tick_rate);
            long until = w.tick + I(cfg_f("skarre_ditch_life_s", 15.0) * w.tick_rate);
            GdDict cset = new GdDict();
            for (int i = 0; i < cells.Count; i++)
            {
                // cset is keyed by nav cell so _burn_ditches can test unit positions directly.
                SimBuilding b = cells[i]; cset[b.cell] = true;
                long zid = ZONE_ID0 + slot * 100000L + (zone_next % 100000L); zone_next += 1;
                emit_seen(new GdDict
                {
                    { "type", "fire_zone" }, { "zone_id", zid }, { "x", b.pos.x }, { "y", b.pos.y },
                    { "radius", w.cs * 0.75 }, { "expires_tick", until }
                }, b.pos);
            }
            ditches.append(new GdDict { { "cells", cset }, { "expires_tick", until }, { "x", at.x }, { "y", at.y } });
            emit_seen(new GdDict
            {
                { "type", "skarre_ditch_cast" }, { "slot", slot }, { "x", at.x }, { "y", at.y },
                { "n", (long)cells.Count }, { "expires_tick", until }
            }, at);
            return SimCommands.ERR_OK;
        }

        /// <summary>
        /// Collects alive, built buildings of earth_kind 1 owned by this slot within the ditch
        /// radius, padding the query by 2. It sorts them nearest first with ties by id, then keeps
        /// at most the configured maximum (default 10).
        /// </summary>
        public List<SimBuilding> _ditch_cells(Vec2 at)
        {
            double rng = cfg_f("skarre_ditch_radius", 6.0);
            _tmp.clear();
            w.bhash.query(at, rng + 2.0, _tmp);
            List<SimBuilding> cells = new List<SimBuilding>();
            for (int i = 0; i < _tmp.Count; i++)
            {
                SimBuilding b = _tmp[i] as SimBuilding;
                if (b == null || !b.alive || !b.built || b.owner != slot || b.earth_kind != 1L || b.pos.distance_to(at) > rng) { continue; }
                cells.Add(b);
            }
            cells.Sort((a, b) =>
            {
                int cmp = a.pos.distance_squared_to(at).CompareTo(b.pos.distance_squared_to(at));
                return cmp != 0 ? cmp : a.id.CompareTo(b.id);
            });
            long n = I(cfg_f("skarre_ditch_max_cells", 10.0));
            if (cells.Count > n) { cells.RemoveRange((int)n, cells.Count - (int)n); }
            return cells;
        }

        public void _burn_ditches()
        {
            // The amount is dealt each pulse, and pulses run on the ditch schedule (default every
            // 0.5 s).
            GdDict tier = new GdDict { { "damage_type", "fire" }, { "amount", cfg_f("skarre_ditch_dps", 4.0) }, { "armor_pierce", 0.0 } };
            // Iterates backwards so that removing expired ditches does not skip entries.
            for (int d = ditches.Count - 1; d >= 0; d--)
            {
                GdDict ditch = G.D(ditches[d]);
                if (I(ditch["expires_tick"]) <= w.tick) { ditches.RemoveAt(d); continue; }
                GdDict cells = G.D(ditch["cells"]);
                Vec2 from = new Vec2(F(ditch["x"]), F(ditch["y"]));
                double qr = cfg_f("skarre_ditch_radius", 6.0) + 2.0;
                _tmp.clear();
                // Gathers units from every enemy team's spatial hash around the ditch's cast
                // point.
                foreach (Object ko in w.team_hash.keys()) { if (w.is_enemy(p.team, I(ko))) { (w.team_hash[ko] as SpatialHash).query(from, qr, _tmp); } }
                List<SimUnit> hit = new List<SimUnit>();
                for (int i = 0; i < _tmp.Count; i++)
                {
                    SimUnit v = _tmp[i] as SimUnit;
                    // Only alive ground units that are neither garrisoned nor sheltered, and that
                    // stand on one of the ditch's cells, take damage.
                    if (v == null || !v.alive || v.is_air || v.garrison_id != 0L || v.shelter_id != 0L) { continue; }
                    if (!cells.has(w.nav.to_cell(v.pos))) { continue; }
                    hit.Add(v);
                }
                // Damage is applied in id order for deterministic results. A unit standing on two
                // overlapping ditches is hit once per ditch.
                hit.Sort((a, b) => a.id.CompareTo(b.id));
                for (int i = 0; i < hit.Count; i++)
                {
                    if (hit[i].alive) { w.deal_damage(hit[i], tier, new GdDict(), slot, 0L, null); }
                }
            }
        }

        /// <summary>
        /// Counts alive enemy ground units within r of pos that stand on this slot's built
        /// earth_kind 1 cells, and averages their positions into centre. Units at (0,0) and (4,2)
        /// give n 2 and centre (2,1). It returns 0 with centre ZERO when there are no cells.
        /// </summary>
        public long enemies_on_ditches(Vec2 pos, double r, out Vec2 centre)
        {
            centre = Vec2.ZERO;
            _tmp.clear();
            w.bhash.query(pos, r + 2.0, _tmp);
            GdDict cells = new GdDict();
            for (int i = 0; i < _tmp.Count; i++)
            {
                SimBuilding b = _tmp[i] as SimBuilding;
                if (b != null && b.alive && b.built && b.owner == slot && b.earth_kind == 1L) { cells[b.cell] = true; }
            }
            if (cells.Count == 0) { return 0L; }
            _tmp.clear();
            foreach (Object ko in w.team_hash.keys()) { if (w.is_enemy(p.team, I(ko))) { (w.team_hash[ko] as SpatialHash).query(pos, r, _tmp); } }
            long n = 0;
            for (int i = 0; i < _tmp.Count; i++)
            {
                SimUnit u = _tmp[i] as SimUnit;
                if (u == null || !u.alive || u.is_air || u.pos.distance_to(pos) > r) { continue; }
                if (cells.has(w.nav.to_cell(u.pos))) { n += 1; centre = centre + u.pos; }
            }
            if (n > 0) { centre = centre / (double)n; }
            return n;
        }

        /// <summary>
        /// Tries each of this slot's alive jugglers in turn and stops after the first successful
        /// cast. The average of points within range of the juggler is itself within range, so
        /// cast's range check passes. cast still applies its own ditch cost check.
        /// </summary>
        public void _auto_ditch()
        {
            if (charges < I(cfg_f("skarre_auto_ditch_cost", 3.0))) { return; }
            if (w.tick < ditch_ready) { return; }
            double rng = cfg_f("skarre_ditch_cast_range", 14.0);
            for (int i = 0; i < w.units.Count; i++)
            {
                SimUnit throwerU = w.units[i];
                if (!throwerU.alive || throwerU.owner != slot || throwerU.type_key != "skarre_juggler") { continue; }
                Vec2 best;
                // A juggler triggers a cast only if at least the threshold (default 4) of enemies
                // stand on ditch cells within range.
                if (enemies_on_ditches(throwerU.pos, rng, out best) < I(cfg_f("skarre_auto_ditch_count", 4.0))) { continue; }
                if (cast(new List<SimUnit>{ throwerU }, best) == SimCommands.ERR_OK) { return; }
            }
        }

        /// <summary>
        /// A unit with no entry is ready.
        /// </summary>
        public bool jug_due(SimUnit u) { return w.tick >= I(jug_ready.get(u.id, 0L)); }
        public long jugs_thrown = 0L;
        public long jug_hits = 0L;
        /// <summary>
        /// Maps unit id to the first tick its next jug is allowed; _prune_jugs drops entries for
        /// dead units.
        /// </summary>
        public GdDict jug_ready = new GdDict();

        /// <summary>
        /// Returns false without touching the cooldown when the unit has no jug_attack def, there
        /// is no target, the tech (default "skarre_jugs") is missing, or the cooldown is running.
        /// Otherwise the cooldown starts even if jug_target picks a different target.
        /// </summary>
        public bool try_jug(SimUnit u, SimEntity t)
        {
            GdDict ja = Dn(u.def.get("jug_attack", GdDict.Empty));
            if (ja.is_empty() || t == null || !has_tech(S(ja.get("tech", "skarre_jugs")))) { return false; }
            if (!jug_due(u)) { return false; }
            SimEntity target = jug_target(u, t, ja);
            jug_ready[u.id] = w.tick + I(F(ja.get("cooldown_s", 15.0)) * w.tick_rate);
            // A shallow copy, so setting is_jug leaves the unit's def unchanged.
            GdDict shot = ja.duplicate(false);
            shot["is_jug"] = true;
            w.spawn_projectile(u, target, shot, u.bonus);
            jugs_thrown += 1;
            return true;
        }

        /// <summary>
        /// Prefers the in-range visible enemy ground unit that has the most candidates within the
        /// jug radius, breaking ties by distance, if that count reaches min_group (default 2).
        /// Otherwise it keeps a building target, then tries the nearest visible enemy earth_kind 0,
        /// non-eid building in range, then falls back to cur.
        /// </summary>
        public SimEntity jug_target(SimUnit u, SimEntity cur, GdDict ja)
        {
            double rr = F(u.attack.get("range", 11.0)) + u.radius;
            double rad = F(ja.get("radius_px", 3.0));
            FogGrid fog = w.fogs.has(p.team) ? (FogGrid)w.fogs[p.team] : null;
            List<SimUnit> cand = new List<SimUnit>();
            _tmp.clear();
            foreach (Object k in w.team_hash.keys())
            {
                // The query reaches past attack range by the jug radius so units just outside
                // range still count toward a group around an in-range centre.
                if (w.is_enemy(p.team, I(k))) { (w.team_hash[k] as SpatialHash).query(u.pos, rr + rad + 2.0, _tmp); }
            }
            for (int i = 0; i < _tmp.Count; i++)
            {
                SimUnit o = _tmp[i] as SimUnit;
                if (o != null && o.alive && !o.is_air && !o.airborne() && o.garrison_id == 0L && o.shelter_id == 0L
                    && w.is_enemy(p.team, o.team) && (fog == null || fog.is_visible(o.pos))) { cand.Add(o); }
            }
            // Sorting by id makes tie-breaking independent of hash order.
            cand.Sort((a, b) => a.id.CompareTo(b.id));
            SimUnit bestU = null; long bestN = 0L; double bestD = 0.0;
            for (int i = 0; i < cand.Count; i++)
            {
                SimUnit x = cand[i];
                double d = u.pos.distance_to(x.pos);
                if (d > rr) { continue; }
                long n = 0L;
                for (int j = 0; j < cand.Count; j++) { if (cand[j].edge_distance(x.pos) <= rad) { n += 1L; } }
                if (bestU == null || n > bestN || (n == bestN && d < bestD)) { bestU = x; bestN = n; bestD = d; }
            }
            if (bestU != null && bestN >= I(ja.get("min_group", 2L))) { return bestU; }
            if (cur is SimBuilding) { return cur; }
            _tmp.clear();
            w.bhash.query(u.pos, rr + 8.0, _tmp);
            SimBuilding bestB = null; double bestBD = 0.0;
            for (int i = 0; i < _tmp.Count; i++)
            {
                SimBuilding b = _tmp[i] as SimBuilding;
                if (b == null || !b.alive || !w.is_enemy(p.team, b.team) || b.earth_kind != 0L || b.is_eid) { continue; }
                double d = b.edge_distance(u.pos);
                if (d > rr || (fog != null && !fog.is_visible(b.pos))) { continue; }
                if (bestB == null || d < bestBD || (d == bestBD && b.id < bestB.id)) { bestB = b; bestBD = d; }
            }
            return bestB != null ? (SimEntity)bestB : cur;
        }

        /// <summary>
        /// Units take damage that falls from amount at the centre to amount × center_falloff at the
        /// edge, with f the clamped edge distance over the radius. With 22 and 0.5, f 0.5 gives 22
        /// × 0.75 = 16.5, and knockback strength is 1 − f.
        /// </summary>
        public void jug_impact(SimProjectile pr)
        {
            GdDict at = pr.attack;
            Vec2 centre = pr.aim;
            // Flooring at 0.01 keeps the division for f away from zero.
            double rad = maxf(F(at.get("radius_px", 3.0)), 0.01);
            double de = F(at.get("amount", 22.0)), fl = F(at.get("center_falloff", 0.5));
            String scht = S(at.get("damage_type", "fire")); GdDict impact = w.knockback.tier(at.get("knockback", "ok"));
            _tmp.clear();
            foreach (Object k in w.team_hash.keys())
            {
                if (w.is_enemy(p.team, I(k))) { (w.team_hash[k] as SpatialHash).query(centre, rad + 2.0, _tmp); }
            }
            List<SimUnit> hit = new List<SimUnit>();
            for (int i = 0; i < _tmp.Count; i++)
            {
                SimUnit o = _tmp[i] as SimUnit;
                if (o != null && o.alive && !o.is_air && !o.airborne() && o.garrison_id == 0L && o.shelter_id == 0L
                    && w.is_enemy(p.team, o.team) && o.edge_distance(centre) <= rad) { hit.Add(o); }
            }
            hit.Sort((a, b) => a.id.CompareTo(b.id));
            for (int i = 0; i < hit.Count; i++)
            {
                SimUnit v = hit[i];
                // alive is rechecked before each unit is damaged.
                if (!v.alive) { continue; }
                double f = clampf(v.edge_distance(centre) / rad, 0.0, 1.0);
                w.deal_damage(v, new GdDict { { "damage_type", scht }, { "amount", de * lerpf(1.0, fl, f) }, { "armor_pierce", 0.0 } }, pr.bonus, slot, pr.source_id, pr.origin);
                if (v.alive && !impact.is_empty()) { w.knockback.knock(v, centre, 1.0 - f, impact, slot, pr.source_id); }
            }
            // Enemy buildings within the radius take the full amount with no falloff. _light then
            // ignites only the timber ones, with burn dps scaled by the catapult multiplier.
            GdArray buildings = new GdArray();
            w.bhash.query(centre, rad + 6.0, buildings);
            // Sorted by id so building damage order is deterministic.
            buildings.sort_custom(delegate(Object a, Object b) { return ((SimEntity)a).id < ((SimEntity)b).id; });
            for (int i = 0; i < buildings.Count; i++)
            {
                SimBuilding b = buildings[i] as SimBuilding;
                if (b == null || !b.alive || !w.is_enemy(p.team, b.team) || b.edge_distance(centre) > rad) { continue; }
                w.deal_damage(b, new GdDict { { "damage_type", scht }, { "amount", de }, { "armor_pierce", 0.0 } }, pr.bonus, slot, pr.source_id, pr.origin);
                _light(b, F(at.get("fire_secs", 6.0)), F(at.get("fire_dps", 3.0)) * w.catapult._gf_mult, 0L);
            }
            // After damage, the impact also leaves a catapult zone, triggers the ice fire hit when
            // ice is enabled and updates the counters.
            w.catapult.add_zone(centre, at, slot, pr.source_id, false);
            if (w.ice.enabled) { w.ice.fire_hit(centre); }
            // Counts every unit in the blast list, including any that died before their turn.
            jug_hits += hit.Count;
            emit_seen(new GdDict { { "type", "skarre_jug_hit" }, { "x", centre.x }, { "y", centre.y }, { "radius", rad }, { "n", (long)hit.Count } }, centre);
        }

        /// <summary>
        /// Drops cooldown entries whose unit no longer exists or is dead, which keeps jug_ready
        /// from growing; update() calls it every 10 s while entries exist.
        /// </summary>
        public void _prune_jugs()
        {
            GdArray dead = new GdArray();
            foreach (Object k in jug_ready.keys())
            {
                SimUnit u = w.entities.get(k, null) as SimUnit;
                if (u == null || !u.alive) { dead.append(k); }
            }
            for (int i = 0; i < dead.Count; i++) { jug_ready.erase(dead[i]); }
        }
    }
}
