/*
 * Resolves area-of-effect siege shots in the simulation. fire and fire_mount spawn a projectile
 * through the world, then _scatter moves its aim by a seeded random offset, so the same seed
 * reproduces the same miss. On landing, impact damages enemy units and the nearest enemy buildings
 * with linear falloff, and hay shots open burning zones, which update rescans every SCAN ticks
 * until their end tick. acquire, acquire_at and crowd_target pick targets by counting nearby
 * enemies, set_hay toggles per-unit hay, and shots, impacts, the hay set and the zones feed
 * hash_into.
 */
using System.Collections.Generic;
using System.Linq;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim
{
    /// <summary>
    /// Catapult shots and Hay Bales. One seeded roll scatters the aim point. One deterministic sweep then
    /// applies the splash. Damage falls off linearly from full at the centre to edge_damage_fraction at the
    /// rim. Burning zones are plain state, swept every SCAN ticks.
    /// </summary>
    public class SimCatapult
    {
        /// <summary>
        /// Zone ids start here and only grow through _zone_next, so each zone gets a distinct key
        /// in zones.
        /// </summary>
        public const long ZONE_ID0 = 1000000;
        /// <summary>
        /// update only sweeps zones on ticks divisible by this; add_zone and spawn_trail also scan
        /// each new zone once at creation.
        /// </summary>
        public const long SCAN = 5;
        /// <summary>
        /// Target searches keep at most this many nearest candidates, which bounds the pairwise
        /// crowd count below to 40 × 40 checks.
        /// </summary>
        public const long MAX_CANDIDATES = 40;
        public SimWorld w;
        /// <summary>
        /// Unit ids with Hay Bales switched on; only key presence matters, and ids of dead units
        /// are dropped by _prune.
        /// </summary>
        public GdDict hay_on = new GdDict();
        /// <summary>
        /// Burning zones keyed by id; each value holds pos, radius, end_t, owner, src and the
        /// damage and ignite numbers read by _scan_zone.
        /// </summary>
        public GdDict zones = new GdDict();
        /// <summary>
        /// shots is also the shot index passed to roll, so any change to when it is incremented
        /// changes every later scatter.
        /// </summary>
        public long shots = 0, impacts = 0;
        public long _zone_next = ZONE_ID0;
        /// <summary>
        /// Shared scratch buffer for spatial-hash queries; each search clears it first, so its
        /// contents only hold until the next search.
        /// </summary>
        public GdArray _tmp = new GdArray();
        /// <summary>ignite multiplier from the fire-persistence rules</summary>
        public double _gf_mult = 1.0;

        /// <summary>
        /// Read once at construction and used in _scan_zone to scale unit and building ignites;
        /// stays 1.0 when the rule or its mult key is absent.
        /// </summary>
        public SimCatapult(SimWorld world) { w = world; _gf_mult = F(Dn(w.rules.get("Fire-Persistence", GdDict.Empty)).get("mult", 1.0)); }

        /// <summary>
        /// A definition counts as a catapult when its tags dictionary has an aoe key.
        /// </summary>
        public static bool is_catapult_def(GdDict def) => Dn(def.get("tags", GdDict.Empty)).has("aoe");

        /// <summary>Hay is ready when the unit has a hay ability and its owner has the required tech.</summary>
        public bool hay_ready(SimUnit u)
        {
            var h = D(u.def.get("ability", new GdDict()));
            // Units without an ability, and owners outside the player list, are never hay-ready.
            if (h.is_empty() || u.owner < 0 || u.owner >= w.players.size()) return false;
            // The tech name defaults to hay_bales when the ability names none.
            return w.players[(int)u.owner].techs.has(S(h.get("tech", "hay_bales")));
        }
        /// <summary>
        /// Both the toggle and the tech check are tested on every call, so losing the tech stops
        /// hay even while the toggle stays on.
        /// </summary>
        public bool throws_hay(SimUnit u) => !hay_on.is_empty() && hay_on.has(u.id) && hay_ready(u);

        // ------------- AI-initiated shot -------------
        public void fire(SimUnit u, SimEntity t, GdDict atk)
        {
            // a stays the caller's dictionary unless hay is thrown; the hay path edits a shallow
            // copy instead.
            var a = atk;
            if (throws_hay(u))
            {
                var h = D(u.def["ability"]);
                // bd is the unit's base damage, floored at 0.001 so the division below never
                // divides by zero.
                var bd = maxf(F(u.attack.get("damage", 1.0)), 0.001);
                a = atk.duplicate(false);
                a["damage_class"] = S(h.get("damage_class", "unarmored"));
                // Hay damage keeps the attack's ratio to base damage: ability damage 10, attack 30
                // and base 20 give 10 * 30 / 20 = 15.
                a["damage"] = F(h.get("damage", 10.0)) * F(atk.get("damage", bd)) / bd;
                a["projectile"] = S(h.get("projectile", "hay_bale"));
                a["speed"] = F(h.get("speed", atk.get("speed", 14.0)));
                // hay makes impact open a burning zone after the splash.
                a["hay"] = true; a["explodes"] = true;
            }
            w.spawn_projectile(u, t, a, u.bonus);
            // The projectile just spawned is the last in the list; scatter reads the unit's
            // catapult config, not the attack's.
            _scatter(w.projectiles.back(), u.id, D(u.def.get("catapult", new GdDict())), a);
        }

        /// <summary>Shot from a building mount, launched from the given origin.</summary>
        public void fire_mount(SimBuilding b, SimEntity t, GdDict atk, GdDict bonus, Vec2 from)
        {
            w.spawn_projectile(b, t, atk, bonus);
            var pr = w.projectiles.back();
            // Moves the projectile to the mount origin; flight time is then distance over speed,
            // at least one dt.
            pr.origin = from; pr.pos = from;
            pr.travel = maxf(from.distance_to(pr.aim) / F(atk.get("speed", 14.0)), w.dt);
            // Mount shots take their scatter config from the attack's own catapult entry.
            _scatter(pr, b.id, D(atk.get("catapult", new GdDict())), atk);
        }

        public void _scatter(SimProjectile pr, long src_id, GdDict cfg, GdDict a)
        {
            double bd = pr.origin.distance_to(pr.aim);
            // Scatter radius grows with range as cep_base + cep_range_k * distance; with both
            // absent it is 0, the aim is kept and only shots counts up.
            double cep = F(cfg.get("cep_base", 0.0)) + F(cfg.get("cep_range_k", 0.0)) * bd;
            if (cep > 0.0)
            {
                // The angle is a full turn times one roll, and the square root of a second roll
                // spreads misses evenly over the disc area instead of bunching them at the centre;
                // salts 1 and 2 make the two rolls differ for the same shot.
                double ang = roll(src_id, shots, 1) * 6.283185307179586, mag = sqrt(roll(src_id, shots, 2)) * cep;
                pr.aim = pr.aim + DetMath.dir(ang) * mag;
                // Flight time is recomputed for the moved aim so the projectile lands on the
                // scattered point.
                pr.travel = maxf(pr.origin.distance_to(pr.aim) / F(a.get("speed", 14.0)), w.dt);
            }
            // Incremented after rolling, so the next shot from any source uses a new index.
            shots++;
        }

        /// <summary>
        /// Returns a value in [0, 1) that depends only on match seed, source id, shot index and
        /// salt, folding each 32-bit input through _mix32 in turn.
        /// </summary>
        public double roll(long src_id, long shot, long salt)
        {
            long v = _mix32(w.match_seed & 0xFFFFFFFFL); // seed-derived
            v = _mix32(v ^ (src_id & 0xFFFFFFFFL));
            v = _mix32(v ^ ((shot * 7919 + salt) & 0xFFFFFFFFL));
            return F(v) / 4294967296.0;
        }
        public static long _mix32(long v)
        {
            // Shift-xor and multiply rounds, masked after each multiply so the value stays within
            // 32 bits inside a long.
            long x = v & 0xFFFFFFFFL; x = (((x >> 16) ^ x) * 0x45D9F3B) & 0xFFFFFFFFL;
            x = (((x >> 16) ^ x) * 0x45D9F3B) & 0xFFFFFFFFL; return ((x >> 16) ^ x) & 0xFFFFFFFFL;
        }

        /// <summary>linear from full damage at the centre to edge at the rim</summary>
        public static double falloff(double d, double r, double edge)
        {
            // A zero or negative radius means full damage everywhere.
            if (r <= 0.0) return 1.0;
            // For r = 4, edge = 0.35 and d = 2 this gives lerp(1, 0.35, 0.5) = 0.675; any d past r
            // gets the rim value.
            return lerpf(1.0, edge, clampf(d / r, 0.0, 1.0));
        }

        // ------------- impact -------------
        public void impact(SimProjectile pr)
        {
            // Counted even when the owner check below returns early.
            impacts++;
            long owner = pr.source_owner;
            // Only valid player indices and the value 254 get past this check.
            if (owner < 0 || (owner >= w.players.size() && owner != 254)) return;
            // For 254 the team comes from w.owner_team rather than the player list.
            long team = owner < w.players.size() ? w.players[(int)owner].team : w.owner_team(owner);
            var a = pr.attack;
            double rr = F(a.get("aoe", 3.0));
            var src = w.entities.get(pr.source_id, null) as SimEntity;
            // Config comes from the attack's own catapult entry, else the live source's def, else
            // the unit data for the source type, so a shot still resolves after its shooter dies.
            var ccfg = a.has("catapult") ? D(a["catapult"]) : (src != null ? D(src.def.get("catapult", new GdDict())) : D(Dn(w.data.units.get(pr.source_type, GdDict.Empty)).get("catapult", new GdDict())));
            double edge = F(ccfg.get("edge_damage_fraction", 0.35));
            double bd = F(a.get("damage", 0.0));
            // The knockback tier defaults to ap.
            var ktier = w.knockback.tier(ccfg.get("knockback_tier", "ap"));
            // A tier cap of at most 1.0 marks the shot as explosive, which lets it hit garrisoned
            // units and get announced.
            bool exp = F(ktier.get("cap", 2.0)) <= 1.0; // explosive class
            // splash_falloff scales unit damage only; the building loop leaves it out.
            double natEdge = F(ccfg.get("splash_falloff", 1.0));
            // One shallow copy serves every target; only its damage is rewritten per hit.
            var hit_edge = a.duplicate(false); hit_edge.erase("projectile"); // damage is set per target
            var gar_ids = new GdArray(); _tmp.clear();
            // Each enemy team's hash is queried with 2 units of slack so units whose edge reaches
            // the circle are caught; the exact edge test follows.
            foreach (var tk in w.team_hash.keys())
            {
                if (!w.is_enemy(team, I(tk))) continue;
                (w.team_hash[tk] as SpatialHash).query(pr.aim, rr + 2, _tmp);
            }
            // Sorting by id fixes the order of damage and knockback whatever order the hashes
            // return.
            var cands = new GdArray(_tmp); cands.sort_custom((c, d) => ((SimEntity)c).id < ((SimEntity)d).id);
            for (int ci = 0; ci < cands.Count; ci++)
            {
                var u = cands[ci] as SimUnit;
                // Sheltered and airborne units are always skipped, garrisoned ones unless the shot
                // is explosive.
                if (u == null || !u.alive || u.shelter_id != 0 || (u.garrison_id != 0 && !exp) || u.airborne() || !w.is_enemy(team, u.team)) continue;
                // Distance runs to the unit's edge: radius 1 at 3.5 from the aim gives d = 2.5,
                // inside an rr of 3.
                double d = maxf(u.pos.distance_to(pr.aim) - u.radius, 0.0);
                if (d > rr) continue;
                // With bd 40, natEdge 1, rr 3, edge 0.35 and d 1.5 the hit deals 40 * 0.675 = 27.
                hit_edge["damage"] = bd * natEdge * falloff(d, rr, edge);
                w.deal_damage(u, hit_edge, pr.bonus, owner, pr.source_id, pr.origin);
                // Knockback strength falls from 1 at the centre to 0 at the rim; the ids of
                // survivors knocked back are collected, and their count goes into the
                // announcement.
                if (u.alive && w.knockback.knock(u, pr.aim, 1.0 - clampf(d / rr, 0.0, 1.0), ktier, owner, pr.source_id)) gar_ids.append(u.id);
            }
            // buildings: nearest edges first, at most building_cap of them
            var sur = new GdArray();
            // Buildings get 6 units of slack for their footprints; edge_distance decides
            // membership.
            w.bhash.query(pr.aim, rr + 6, sur);
            var sids = new GdArray();
            for (int si = 0; si < sur.Count; si++)
            {
                var b = sur[si] as SimBuilding;
                if (b == null || !b.alive || !w.is_enemy(team, b.team)) continue;
                double bdg = b.edge_distance(pr.aim);
                // Entries are [edge distance, id, building] for the sort below.
                if (bdg <= rr) sids.append(GdArray.Of(new object[] { bdg, b.id, b }));
            }
            // Nearest edge first, ties broken by lower id.
            sids.sort_custom((c, d) => { double ca = F(((GdArray)c)[0]), cb = F(((GdArray)d)[0]); return ca < cb || (ca == cb && I(((GdArray)c)[1]) < I(((GdArray)d)[1])); });
            // With the default cap of 3 and five buildings in range, only the three nearest take
            // damage.
            long nb = mini(sids.size(), I(ccfg.get("building_cap", 3L)));
            for (int i = 0; i < nb; i++)
            {
                hit_edge["damage"] = bd * falloff(F(A(sids[i])[0]), rr, edge);
                w.deal_damage((SimEntity)A(sids[i])[2], hit_edge, pr.bonus, owner, pr.source_id, pr.origin);
            }
            // only explosive-class impacts are announced
            if (exp) w.emit_public(new GdDict { { "cat","catapult area_damage" }, { "kind", pr.type_key }, { "cx", pr.aim.x }, { "cy", pr.aim.y }, { "radius", rr }, { "count", gar_ids.size() } });
            // Hay shots open their burning zone after all splash damage is applied.
            if (B(a.get("hay", false))) _spawn_zone(pr, owner);
        }

        public void _spawn_zone(SimProjectile pr, long owner)
        {
            // Uses the type's ability from unit data unless the live source has its own ability.
            var ab = D(Dn(w.data.units.get(pr.source_type, GdDict.Empty)).get("ability", new GdDict()));
            var src = w.entities.get(pr.source_id, null) as SimEntity;
            if (src != null && src.def.has("ability")) ab = D(src.def["ability"]);
            add_zone(pr.aim, ab, owner, pr.source_id, true);
        }

        /// <summary>Opens a burning zone at pos from the given ability config.</summary>
        public long add_zone(Vec2 pos, GdDict h, long owner, long src_id, bool hay)
        {
            // atmosphere_charge is the zone duration in seconds, cut by atmosphere_duration_mod
            // under the winter atmosphere verse.
            var och = F(h.get("atmosphere_charge", 7.0));
            if (w.winter != null && w.winter.active_verses.has("winter_atmosphere")) och *= F(h.get("atmosphere_duration_mod", 0.5));
            long id = _zone_next++;
            // At least one tick; 7 seconds at a tick rate of 20 lasts 140 ticks.
            long dur_t = w.tick + maxi(I(och * w.tick_rate), 1);
            double rz = F(h.get("zone_radius", 3.0));
            // dmg and ig drive unit ignites; bdps and bigs drive building ignites.
            zones[id] = new GdDict { { "pos", pos }, { "radius", rz }, { "end_t", dur_t }, { "owner", owner }, { "src", src_id }, { "dmg", F(h.get("dmg",4.0)) }, { "ig", F(h.get("ignite_gs",3.0)) }, { "ig_refresh", F(h.get("ig_refresh",1.5)) }, { "bdps", F(h.get("zone_dps",6.0)) }, { "bigs", F(h.get("zone_ignite_gs",2.0)) } };
            var ev = new GdDict { { "cat","catapult explode" }, { "id", id }, { "cx", pos.x }, { "cy", pos.y }, { "radius", rz }, { "end_t", dur_t } };
            if (hay) ev["hay"] = true;
            w.emit_public(ev);
            // Scanning at once makes the zone burn on its creation tick instead of waiting for the
            // next SCAN tick.
            _scan_zone(D(zones[id]));
            return id;
        }

        /// <summary>Armored-vehicle fire trail: a chain of short-lived burning zones dropped from a to b,
        /// burned by the same _scan_zone sweep.</summary>
        public void spawn_trail(SimUnit u, Vec2 a, Vec2 b, GdDict br)
        {
            var tr = Dn(Dn(w.rules.get("Fire-Persistence", GdDict.Empty)).get("armored_vehicle_trail", new GdDict()));
            // Without an armored_vehicle_trail rule, or with a non-player owner, no trail is laid.
            if (tr.is_empty() || u.owner < 0 || u.owner >= w.players.size()) return;
            var up = w.air != null ? w.air.dragon_upgrade(u, "armored_trail", "trail") : new GdDict();
            // Upgrades merge over a copy, so the shared rule dictionary is left unchanged.
            if (!up.is_empty()) { tr = tr.duplicate(false); tr.merge(up, true); }
            // rz here is turned into the duration via tick_rate below; the zone radius is rr.
            double rz = F(br.get("width", 2.0)) + F(tr.get("band", 4.0));
            if (w.winter != null && w.winter.active_verses.has("winter_atmosphere")) rz *= F(tr.get("atmosphere_duration_mod", 0.5));
            long dur_t = w.tick + maxi(I(rz * w.tick_rate), 1);
            double rr = F(br.get("len", 4.0)) * 0.5 * F(tr.get("aoe_mult", 1.0));
            double ig = F(br.get("ignite_gs", 5.0)) * F(tr.get("ig_mult", 1.0));
            // A 7-unit path with step 3 gives n = 3, and the inclusive loop drops n + 1 = 4 zones
            // at 0, 1/3, 2/3 and 1 of the way; step is floored at 0.5.
            long n = maxi(ceili(a.distance_to(b) / maxf(F(tr.get("step", 3.0)), 0.5)), 1);
            for (long k = 0; k <= n; k++)
            {
                double t = F(k) / F(n); var pos = a.lerp(b, t);
                long id = _zone_next++;
                // All zones of one trail share end_t, and the building ignite equals the unit
                // ignite.
                zones[id] = new GdDict { { "pos", pos }, { "radius", rr }, { "end_t", dur_t }, { "owner", u.owner }, { "src", u.id }, { "dmg", F(tr.get("dmg", 2.0)) }, { "ig", ig }, { "ig_refresh", F(tr.get("ig_refresh", 1.5)) }, { "bdps", F(tr.get("zone_dps", 4.0)) }, { "bigs", ig } };
                w.emit_public(new GdDict { { "cat","catapult explode" }, { "id", id }, { "cx", pos.x }, { "cy", pos.y }, { "radius", rr }, { "end_t", dur_t }, { "trail", true } });
                _scan_zone(D(zones[id]));
            }
        }

        public void update()
        {
            if (zones.is_empty() || w.tick % SCAN != 0) return;
            foreach (var zk in zones.keys())
            {
                var z = D(zones[zk]);
                // A zone is removed once tick reaches end_t, with no final scan.
                if (w.tick >= I(z["end_t"])) { zones.erase(zk); continue; }
                _scan_zone(z);
            }
        }

        public void _scan_zone(GdDict z)
        {
            long owner = I(z["owner"]);
            // Only player-indexed owners burn anything; other owners return here.
            if (owner < 0 || owner >= w.players.size()) return;
            long team = w.players[(int)owner].team;
            var pos = (Vec2)z["pos"];
            double rr = F(z["radius"]);
            _tmp.clear();
            foreach (var tk in w.team_hash.keys())
                if (w.is_enemy(team, I(tk))) (w.team_hash[tk] as SpatialHash).query(pos, rr + 2, _tmp);
            // Sorted by id so ignites apply in the same order every run.
            var zc = new GdArray(_tmp); zc.sort_custom((c, d) => ((SimEntity)c).id < ((SimEntity)d).id);
            for (int i = 0; i < zc.Count; i++)
            {
                var u = zc[i] as SimUnit;
                if (u == null || !u.alive || u.shelter_id != 0 || u.garrison_id != 0 || u.airborne() || !w.is_enemy(team, u.team)) continue; // garrisoned units are immune
                if (u.pos.distance_to(pos) - u.radius > rr) continue;
                double ig = F(z["ig"]) * _gf_mult;
                // Blight mages have the ignite multiplied again by ig_refresh.
                if (u.classes.has("blight_mage")) ig *= F(z["ig_refresh"]);
                w.versus.heroes.ignite(u, F(z["dmg"]), ig, owner);
            }
            // the zone scorches enemy buildings inside it too
            var sur = new GdArray(); w.bhash.query(pos, rr + 6, sur);
            for (int i = 0; i < sur.Count; i++)
            {
                var b = sur[i] as SimBuilding;
                if (b == null || !b.alive || !w.is_enemy(team, b.team) || b.edge_distance(pos) > rr) continue;
                // The fire-persistence multiplier scales the building ignite but not bdps.
                w.versus.heroes.ignite_building(b, F(z["bdps"]), F(z["bigs"])*_gf_mult, owner);
            }
        }

        // ------------- targeting -------------
        public SimEntity acquire(SimUnit u)
        {
            // Range is measured from the attacker's edge, hence its radius is added.
            double rr = F(u.attack["range"]) + u.radius;
            // The winter range multiplier applies only to player-owned units.
            if (w.winter.range_mult != 1.0 && u.owner < w.players.size()) rr *= w.winter.range_mult;
            return acquire_at(u.pos, u.team, rr, F(u.attack.get("min_range", 0.0)), F(u.attack.get("aoe", 3.0)));
        }

        /// <summary>Best target near from: the visible enemy unit with the most enemy units within aoe of it,
        /// else the nearest visible enemy building that is not an earth building.</summary>
        public SimEntity acquire_at(Vec2 from, long team, double rng, double min_r, double aoe)
        {
            _tmp.clear();
            foreach (var tk in w.team_hash.keys())
            {
                if (!w.is_enemy(team, I(tk))) continue;
                (w.team_hash[tk] as SpatialHash).query(from, rng + 1, _tmp);
            }
            var us = new GdArray();
            for (int i = 0; i < _tmp.Count; i++)
            {
                var u = _tmp[i] as SimUnit;
                if (u == null || !u.alive || u.airborne() || u.shelter_id != 0 || !w.is_enemy(team, u.team)) continue;
                double d = u.edge_distance(from);
                // Keeps units whose edge distance lies within [min_r, rng] and that the team can
                // see.
                if (d > rng || d < min_r || !w.visible_to_team(team, u)) continue;
                us.append(u);
            }
            if (!us.is_empty())
            {
                // Sorting by id first keeps the trim below stable when distances tie.
                us.sort_custom((c, d) => ((SimEntity)c).id < ((SimEntity)d).id);
                if (us.size() > MAX_CANDIDATES)
                {
                    us.sort_custom((c, d) => ((SimEntity)c).pos.distance_squared_to(from) < ((SimEntity)d).pos.distance_squared_to(from)
                        || (((SimEntity)c).pos.distance_squared_to(from) == ((SimEntity)d).pos.distance_squared_to(from) && ((SimEntity)c).id < ((SimEntity)d).id));
                    // Keeps the 40 nearest candidates.
                    us.resize(MAX_CANDIDATES);
                }
                SimUnit bb = null; long bc = -1; double ar2 = aoe * aoe;
                for (int i = 0; i < us.Count; i++)
                {
                    var u = (SimUnit)us[i];
                    long c = 0;
                    // Each unit counts itself, so c is at least 1 and the first candidate always
                    // beats bc = -1.
                    for (int j = 0; j < us.Count; j++) { var o = (SimUnit)us[j]; if (o.pos.distance_squared_to(u.pos) <= ar2) c++; }
                    // Equal counts go to the lower id.
                    if (c > bc || (c == bc && u.id < bb.id)) { bb = u; bc = c; }
                }
                return bb;
            }
            var su = new GdArray();
            w.bhash.query(from, rng + 6, su);
            SimBuilding bt = null; double bd = double.PositiveInfinity;
            for (int i = 0; i < su.Count; i++)
            {
                var b = su[i] as SimBuilding;
                // Buildings with a nonzero earth_kind are never targeted here.
                if (b == null || !b.alive || !w.is_enemy(team, b.team) || b.earth_kind != 0L) continue;
                double d = b.edge_distance(from);
                // Keeps the nearest building, ties to the lower id.
                if (d > rng || d < min_r || d > bd || (d == bd && bt != null && b.id > bt.id) || !w.visible_to_team(team, b)) continue;
                bt = b; bd = d;
            }
            return bt;
        }

        /// <summary>Best crowd target for a siege unit: each candidate scores the enemy units within aoe of it,
        /// garrisoned ones counting wall_weight. Returns null when the best score is below min_score.</summary>
        public SimEntity crowd_target(SimUnit u, double min_score, double wall_weight)
        {
            double rr = F(u.attack["range"]) + u.radius;
            double minr = F(u.attack.get("min_range", 0.0));
            double aoe = F(u.attack.get("aoe", 3.0));
            _tmp.clear();
            foreach (var tk in w.team_hash.keys())
            {
                if (!w.is_enemy(u.team, I(tk))) continue;
                (w.team_hash[tk] as SpatialHash).query(u.pos, rr + 1, _tmp);
            }
            var us = new GdArray();
            for (int i = 0; i < _tmp.Count; i++)
            {
                var b = _tmp[i] as SimUnit;
                if (b == null || !b.alive || b.airborne() || b.shelter_id != 0 || !w.is_enemy(u.team, b.team)) continue;
                double d = b.edge_distance(u.pos);
                if (d > rr || d < minr || !w.visible_to_team(u.team, b)) continue;
                us.append(b);
            }
            if (us.is_empty()) return null;
            us.sort_custom((c, d) => ((SimEntity)c).id < ((SimEntity)d).id);
            if (us.size() > MAX_CANDIDATES) { us.sort_custom((c, d) => ((SimEntity)c).pos.distance_squared_to(u.pos) < ((SimEntity)d).pos.distance_squared_to(u.pos) || (((SimEntity)c).pos.distance_squared_to(u.pos) == ((SimEntity)d).pos.distance_squared_to(u.pos) && ((SimEntity)c).id < ((SimEntity)d).id)); us.resize(MAX_CANDIDATES); }
            SimUnit best = null; double bs = -1.0; double ar2 = aoe * aoe;
            for (int i = 0; i < us.Count; i++)
            {
                var c = (SimUnit)us[i];
                double sc = 0.0;
                for (int j = 0; j < us.Count; j++)
                {
                    var o = (SimUnit)us[j];
                    // Garrisoned neighbours weigh wall_weight: three in range, one garrisoned with
                    // weight 0.5, score 2.5.
                    if (o.pos.distance_squared_to(c.pos) <= ar2) sc += o.garrison_id != 0 ? wall_weight : 1.0;
                }
                if (sc > bs || (sc == bs && c.id < best.id)) { best = c; bs = sc; }
            }
            // Returns null when even the best score falls below min_score.
            return bs >= min_score ? best : null;
        }

        // ------------- Hay Bales -------------
        /// <summary>Turns Hay Bales on or off for the units that are hay_ready. Returns how many units were
        /// actually flipped; callers should compare it with what they asked for.</summary>
        public long set_hay(GdArray units, bool on)
        {
            var done = new GdArray();
            for (int i = 0; i < units.Count; i++)
            {
                var u = (SimUnit)units[i];
                // Units that are not hay-ready are left out of the count and the event.
                if (!hay_ready(u)) continue;
                done.append(u.id);
                if (on) hay_on[u.id] = true; else hay_on.erase(u.id);
            }
            // only the owner of the first unit is told
            if (!done.is_empty()) w.emit_slot(((SimUnit)units[0]).owner, new GdDict { { "cat","hay" }, { "ids", done }, { "on", on } });
            // Pruning after each toggle drops ids of dead units from the set.
            _prune();
            return done.size();
        }
        public void _prune()
        {
            var dead = new GdArray();
            foreach (var hk in hay_on.keys())
            {
                var e = w.entities.get(hk, null) as SimEntity;
                if (e == null || !e.alive) dead.append(hk);
            }
            for (int i = 0; i < dead.Count; i++) hay_on.erase(dead[i]);
        }

        // ------------- state hash -------------
        public void hash_into(List<double> f)
        {
            // With no shots, hay or zones nothing is added to f.
            if (shots == 0 && hay_on.is_empty() && zones.is_empty()) return;
            // Summing ids makes this term independent of key order.
            double hs = 0; foreach (var hk in hay_on.keys()) hs += F(hk);
            f.Add(shots); f.Add(impacts); f.Add(hay_on.size()); f.Add(hs); f.Add(zones.size());
            // Each zone adds its id and its end tick.
            foreach (var zk in zones.keys()) { f.Add(I(zk)); f.Add(I(D(zones[zk])["end_t"])); }
        }
    }
}
