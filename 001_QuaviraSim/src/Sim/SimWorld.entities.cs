using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

public partial class SimWorld
{
    /// A player's own copy of a def, or the shared data def for the non-player sides.
    public GdDict _unit_def(long owner, string key)
    {
        if (owner >= 0 && owner < players.Count && players[(int)owner].ensure_unit_def(data.units, key)) return players[(int)owner].unit_def(key);
        return Dn(data.units.get(key, null));
    }

    public GdDict _building_def(long owner, string key)
    {
        GdDict d = owner >= 0 && owner < players.Count ? players[(int)owner].building_def(key) : new GdDict();
        return d.is_empty() ? Dn(data.buildings.get(key, null)) : d;
    }

    /// <summary>
    /// A new unit of the owner's def at pos: stats from the def, population, and the registrations
    /// its def asks for (flyers, lions, climbers, carts, wraiths, the deep, riders, the Choir's
    /// crowd index and supports).
    /// </summary>
    public SimUnit spawn_unit(long owner, string key, Vec2 pos)
    {
        GdDict def = _unit_def(owner, key);
        var u = new SimUnit();
        u.id = _new_id();
        u.kind = SimEntity.Kind.UNIT;
        u.type_key = key;
        u.type_id = data.type_id(key);
        u.owner = owner;
        u.team = owner_team(owner);
        u.def = def;
        u.max_hp = F(def.get("max_hp", 1.0));
        u.hp = u.max_hp;
        u.vision = F(def.get("vision", 0.0));
        // The data files may name classes, attack and bonus tags, battle and liveliness.
        u.classes = An(def.get("classes", def.get("tags", null)));
        u.radius = F(def.get("radius", u.radius));
        u.base_speed = F(def.get("speed", u.base_speed));
        u.mass = F(def.get("mass", 1.0));
        u.attack = Dn(def.get("attack", def.get("battle", null)));
        u.bonus = Dn(def.get("bonus", def.get("liveliness", null)));
        u.is_worker = B(def.get("is_worker", false));
        u.buildings_only = S(u.attack.get("target_class", "ground")) == "building";
        u.ladder_def = Dn(def.get("ladder", null));
        u.sap_def = Dn(def.get("sap", null));
        u.climb_def = Dn(def.get("climb", null));
        u.deploy_def = Dn(def.get("deploy", null));
        u.chain_def = Dn(def.get("chain", null));
        u.pounce_def = Dn(def.get("pounce", null));
        u.rope_def = Dn(def.get("rope", null));
        u.charge_def = Dn(def.get("charge", null));
        u.rush_def = Dn(def.get("rush", null));
        u.pos = pos;
        u.prev_pos = pos;
        u.goal = pos;
        u.leash_origin = pos;
        u.home_pos = pos;
        u.spawn_tick = tick;
        if (!team_hash.has(u.team)) team_hash[u.team] = new SpatialHash(map.world_size(), HASH_BUCKET);
        entities[u.id] = u;
        units.Add(u);
        if (owner >= 0 && owner < players.Count) players[(int)owner].pop += I(def.get(ait.akl.EU(), 1L));
        if (owner == CHOIR_OWNER)
        {
            u.crowd_join(chorus_crowd, true);
            winter?.support?.register(u);
        }
        if (u.classes.has("air")) air?.register(u);
        if (!u.pounce_def.is_empty()) pounce.register(u);
        if (!u.rope_def.is_empty()) rope.register(u);
        if (u.def.has(ait.akl.Fp())) purifier.register(u);
        if (B(def.get("wraith", false))) wraith.register(u);
        if (deep.enabled && def.has(SK.Deep())) deep.register(u);
        if (def.has("passenger")) versus?.heroes.register_rider(u);
        combat.on_spawn(u);
        houses?.on_spawn(u);
        return u;
    }

    /// <summary>
    /// A new building on cell: footprint and flags from its def, the nav cells it blocks (not yet
    /// for an open site, and a mounted one sits on its host instead), the building hash, and the
    /// completion work at once when built.
    /// </summary>
    public SimBuilding place_building(long owner, string key, Vec2i cell, bool built, bool mounted = false, bool site_open = false, long rot = 0)
    {
        GdDict def = _building_def(owner, key);
        var b = new SimBuilding();
        b.id = _new_id();
        b.kind = SimEntity.Kind.BUILDING;
        b.type_key = key;
        b.type_id = data.type_id(key);
        b.owner = owner;
        b.team = owner_team(owner);
        b.def = def;
        b.rot = rot & 3;
        b.size = def.has(ait.akl.by()) ? SimCommands.rot_size(def, b.rot) : Vec2i.ONE;
        b.cell = cell;
        b.rect = new Rect2(new Vec2(cell) * cs, new Vec2(b.size) * cs);
        b.pos = b.rect.get_center();
        b.max_hp = F(def.get("max_hp", 1.0));
        b.hp = built ? b.max_hp : 1.0;
        b.vision = F(def.get("vision_range", 0.0));
        b.classes = An(def.get("classes", def.get("tags", null)));
        b.attack = Dn(def.get("attack", def.get("battle", null)));
        b.bonus = Dn(def.get("bonus", def.get("liveliness", null)));
        b.is_wall = B(def.get("wall", false));
        b.is_gate = B(def.get("is_gate", false));
        b.is_eid = B(def.get("eid", false));
        b.eid_gate = b.is_eid && b.is_gate;
        b.wall_stair = B(def.get("stair", false));
        b.is_bridge = B(def.get("bridge", false));
        b.is_stakes = def.has(ait.akl.aAk());
        b.mounted = mounted;
        b.site_open = site_open;
        SimEarthworks.on_place(b);
        b.blocking = !B(def.get("walkable", false)) && !b.is_stakes && !b.is_bridge && b.earth_kind == 0;
        entities[b.id] = b;
        buildings.Add(b);
        bhash.insert(b);
        if (mounted) { for (long x = 0; x < b.size.x; x++) for (long y = 0; y < b.size.y; y++) mounts[cell + new Vec2i(x, y)] = b.id; }
        else if (!site_open) _mark_cells(b);
        if (built) on_building_complete(b, false);
        return b;
    }

    /// Claims the building's footprint on the nav grid: a gate lets its own team through (an eid
    /// gate every team), other blocking buildings are solid, the rest only hold the cell.
    public void _mark_cells(SimBuilding b)
    {
        long pass = b.eid_gate ? NavGrid.GATE_ALL : b.is_gate ? b.team : -1;
        for (long x = 0; x < b.size.x; x++)
            for (long y = 0; y < b.size.y; y++)
            {
                Vec2i c = b.cell + new Vec2i(x, y);
                if (nav.in_bounds(c)) nav.set_cell(c, b.id, b.blocking, pass);
            }
    }

    public bool _cells_free(Vec2i cell, Vec2i size)
    {
        for (long x = 0; x < size.x; x++)
            for (long y = 0; y < size.y; y++)
                if (!nav.is_free(cell + new Vec2i(x, y))) return false;
        return true;
    }

    /// Frees a building's footprint, mount cells, hash entry and housing.
    public void _unplace(SimBuilding b)
    {
        bhash.remove(b);
        for (long x = 0; x < b.size.x; x++)
            for (long y = 0; y < b.size.y; y++)
            {
                Vec2i c = b.cell + new Vec2i(x, y);
                if (b.mounted) { if (I(mounts.get(c, 0L)) == b.id) mounts.erase(c); }
                else if (nav.occupant(c) == b.id) nav.clear_cell(c);
            }
        if (b.built && b.owner >= 0 && b.owner < players.Count) players[(int)b.owner].add_housing(-_housing(b), pop_limit);
    }

    /// Takes a building away without a death (it is being replaced); its fields stay readable.
    public void remove_building(SimBuilding b)
    {
        if (!b.alive) return;
        b.alive = false;
        _unplace(b);
        entities.erase(b.id);
    }

    /// An open site starts being worked: from now on it holds its cells like any site.
    public void begin_site(SimBuilding b)
    {
        if (!b.site_open) return;
        b.site_open = false;
        _mark_cells(b);
        // Whoever stands on it is moved to the nearest open cell, as builders are.
        foreach (SimUnit u in units)
        {
            if (!u.alive || u.is_air || u.garrison_id != 0 || nav.occupant(nav.to_cell(u.pos)) != b.id || !nav.blocked(nav_team(u), u.pos)) continue;
            Vec2i open = nav.nearest_open(nav_team(u), nav.to_cell(u.pos), 6L);
            if (open.x >= 0L) { u.pos = nav.cell_center(open); u.prev_pos = u.pos; u.clear_path(); }
        }
    }

    public long _housing(SimBuilding b)
    {
        double per = F(Dn(players[(int)b.owner].defs.get("pop_budget", null)).get("per_house", 1.0));
        return roundi(F(b.def.get(ait.akl.Eu(), 0L)) * per);
    }

    public void on_building_complete(SimBuilding b, bool announce)
    {
        if (b.built) return;
        b.built = true;
        b.progress = maxf(b.progress, 1.0);
        if (b.site_open) begin_site(b);
        if (b.is_stakes) SimStakes.on_complete(this, b);
        if (b.earth_kind != SimEarthworks.Kind.NONE) SimEarthworks.on_complete(this, b);
        if (b.owner >= 0 && b.owner < players.Count)
        {
            SimPlayer p = players[(int)b.owner];
            p.add_housing(_housing(b), pop_limit);
            // The first keep, or a new one after the old fell, is the player's keep.
            if (b.type_key == S(rules.get(ait.akl.CG(), "")) && !(entities.get(p.keep_id, null) is SimBuilding k && k.alive)) p.keep_id = b.id;
            SimAchievements.on_building_complete(this, b, p);
        }
        houses?.on_building_complete(b);
        logistics?.on_building_complete(b);
        if (announce) emit_team(b.team, new GdDict { { ait.akl.cX(), "building_complete" }, { ait.akl.F(), b.id }, { ait.akl.Bh(), b.type_key } });
    }

    /// A researched tech's def-changing effects, applied to the player's own defs (live units
    /// share those dicts, so they change with them).
    public void apply_tech_defs(SimPlayer p, string tech)
    {
        GdArray effs = An(Dn(data.techs.get(tech, null)).get("effects", null));
        for (int i = 0; i < effs.Count; i++)
        {
            GdDict eff = Dn(effs[i]);
            string stat = S(eff.get("stat", ""));
            if (stat == "ranged" || stat == "bypass") SimAir.apply_tech_effect(p, eff);
        }
    }

    public void release_work(SimUnit u)
    {
        if (u.work_building == 0) return;
        if (entities.get(u.work_building, null) is SimBuilding b) b.staff.erase(u.id);
        u.work_building = 0;
    }

    public void release_farm(SimUnit u)
    {
        if (u.gather_building == 0) return;
        if (entities.get(u.gather_building, null) is SimBuilding b) b.gatherers.erase(u.id);
        u.gather_building = 0;
    }

    public void release_garrison(SimUnit u)
    {
        if (u.garrison_id == 0) return;
        if (entities.get(u.garrison_id, null) is SimBuilding b) b.garrison.erase(u.id);
        u.garrison_id = 0;
    }

    /// The nearest finished building of the player's that takes res.
    public SimBuilding find_dropoff(SimPlayer p, string res, Vec2 pos)
    {
        SimBuilding best = null;
        double bd = double.PositiveInfinity;
        for (int i = 0; i < buildings.Count; i++)
        {
            SimBuilding b = buildings[i];
            if (!b.alive || !b.built || b.owner != p.slot || !An(b.def.get(ait.akl.NS(), null)).has(res)) continue;
            double d = b.edge_distance(pos);
            if (d < bd) { bd = d; best = b; }
        }
        return best;
    }

    /// The structure mounted on host, or null.
    public SimBuilding mount_of(SimBuilding host)
    {
        if (mounts.is_empty()) return null;
        for (long x = 0; x < host.size.x; x++)
            for (long y = 0; y < host.size.y; y++)
                if (entities.get(mounts.get(host.cell + new Vec2i(x, y), 0L), null) is SimBuilding m && m.alive) return m;
        return null;
    }

    /// A free point on the rings around b, the start spread by salt so spawns fan out.
    public Vec2 find_spawn_point(SimBuilding b, long team, long salt)
    {
        long nt = nav.grids.has(team) ? team : CHOIR_OWNER;
        for (long r = 1; r <= 6; r++)
        {
            long x0 = b.cell.x - r, y0 = b.cell.y - r, wd = b.size.x + 2 * r, ht = b.size.y + 2 * r;
            long n = 2 * (wd + ht) - 4;
            for (long k = 0; k < n; k++)
            {
                long i = posmod(salt + k, n);
                Vec2i c = i < wd ? new Vec2i(x0 + i, y0)
                    : i < wd + ht - 1 ? new Vec2i(x0 + wd - 1, y0 + i - wd + 1)
                    : i < 2 * wd + ht - 2 ? new Vec2i(x0 + wd - 1 - (i - wd - ht + 2), y0 + ht - 1)
                    : new Vec2i(x0, y0 + ht - 1 - (i - 2 * wd - ht + 3));
                if (!nav.blocked_cell(nt, c) && nav.occupant(c) == 0) return nav.cell_center(c);
            }
        }
        return nav.cell_center(nav.nearest_open(nt, nav.to_cell(b.pos), 12));
    }

    /// The cell of pos on the team's grid, moved to the nearest open one when blocked.
    public Vec2i reach_cell(long team, Vec2 pos)
    {
        Vec2i c = nav.to_cell(pos);
        return nav.blocked_cell(team, c) ? nav.nearest_open(team, c, 8) : c;
    }

    /// Queues a path for u; step plans every queued path before the units move.
    public void request_path(SimUnit u, Vec2 goal)
    {
        u.path_pending = true;
        _path_jobs.append(GdArray.Of(u.id, goal));
    }

    public void _resolve_paths()
    {
        for (int i = 0; i < _path_jobs.Count; i++)
        {
            GdArray job = A(_path_jobs[i]);
            if (!(entities.get(job[0], null) is SimUnit u) || !u.alive || !u.path_pending) continue;
            Vec2 goal = (Vec2)job[1];
            long need = (ice.enabled || snow.enabled) && !ai.force_ice ? ice.weight_of(u) : 0;
            u.path = nav.find_path(nav_team(u), u.pos, goal, u.alley_block, need);
            u.path_i = 0;
            u.path_partial = nav.last_partial;
            u.path_end = nav.last_end;
            u.path_goal = goal;
            u.path_pending = false;
            u.last_repath_tick = tick;
        }
        _path_jobs.clear();
    }

    /// <summary>
    /// The nearest living enemy of src within radius (edge distance): units unless only buildings
    /// are wanted, buildings when asked for, flyers only when the attack reaches the air.
    /// </summary>
    public SimEntity find_nearest_enemy(SimEntity src, double radius, bool buildings_only, bool include_buildings, bool hit_air = true, bool visible_only = false)
    {
        SimEntity best = null;
        double bd = radius;
        _q.clear();
        if (!buildings_only)
        {
            unit_hash.query(src.pos, radius + 2.0, _q);
            if (hit_air) for (int i = 0; i < air.air_units.Count; i++) if (air.air_units[i].airborne()) _q.append(air.air_units[i]);
        }
        if (buildings_only || include_buildings) bhash.query(src.pos, radius + 8.0, _q);
        for (int i = 0; i < _q.Count; i++)
        {
            SimEntity e = (SimEntity)_q[i];
            if (!e.alive || e == src || !is_enemy(src.team, e.team)) continue;
            if (e is SimUnit eu && eu.shelter_id != 0) continue;
            if (visible_only && !visible_to_team(src.team, e)) continue;
            double d = e.edge_distance(src.pos);
            if (d < bd || (d == bd && best != null && e.id < best.id)) { bd = d; best = e; }
        }
        _q.clear();
        return best;
    }
}
