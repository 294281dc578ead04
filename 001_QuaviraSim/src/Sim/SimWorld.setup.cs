using System.Collections.Generic;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

public partial class SimWorld
{
    /// <summary>
    /// Builds the match: players from their configs (the two kings appended in the king modes),
    /// the map, nav and fog, resource nodes and sites, every subsystem in the order their
    /// constructors read the world, the map's buildings, keeps and start units. Returns "" or an
    /// error code.
    /// </summary>
    public string setup(GameData data, string map_id, GdArray player_cfgs, long seed)
    {
        this.data = data;
        rules = data.rules;
        match_seed = seed;
        tick = 0;
        dt = 1.0 / tick_rate;
        pop_limit = I(rules.get("max_pop", pop_limit));
        GdArray cfgs = player_cfgs ?? new GdArray();
        if (KingsBattle.is_mode(mode)) cfgs = KingsBattle.with_kings(data, cfgs);
        else if (CrownWar.is_mode(mode)) cfgs = CrownWar.with_kings(data, cfgs);
        if (cfgs.Count == 0) return "no_players";
        GdArray roster = new GdArray();
        for (int i = 0; i < cfgs.Count; i++)
        {
            GdDict c = Dn(cfgs[i]);
            var p = new SimPlayer();
            p.slot = i;
            p.team = I(_cfg(c, ait.akl.bp(), "team", (long)i));
            p.display_name = S(_cfg(c, ait.akl.l(), "name", ""));
            p.house = S(_cfg(c, ait.akl.BU(), "house", ""));
            // The king modes' with_kings put the hero a pilot flies as under hero_id.
            p.hero = S(_cfg(c, ait.akl.aCL(), "hero_id", _cfg(c, ait.akl.Er(), "hero", "")));
            p.user_id = S(_cfg(c, ait.akl.aCK(), "player_id", ""));
            p.ai_level = S(_cfg(c, ait.akl.fj(), "difficulty", ""));
            p.defs = data.build_player_defs(p.house);
            if (B(c.get(ait.akl.EM(), false)))
                foreach (string r in data.resource_keys) p.res[r] = 0.0;
            else
            {
                GdDict sr = StartResources.sanitize(c.has(ait.akl.fA()) ? c[ait.akl.fA()] : start_resources, data);
                foreach (object r in sr.keys()) p.res[r] = F(sr[r]);
            }
            players.Add(p);
            roster.append(new GdDict { { ait.akl.bP(), p.slot }, { ait.akl.bp(), p.team } });
        }
        GdDict raw = data.map_def(map_id, players.Count, roster, map_resources);
        if (raw.is_empty()) return "unknown_map";
        map = MapData.build(raw, data, roster);
        cs = map.cell_size;
        Vec2 ws = map.world_size();

        // Teams: player teams in ascending order, one vision bit and one fog each.
        foreach (SimPlayer p in players) if (!teams.has(p.team)) teams.append(p.team);
        teams.sort();
        double fog_cell = F(rules.get(ait.akl.aCo(), cs));
        for (int i = 0; i < teams.Count; i++)
        {
            team_bit[teams[i]] = (long)i;
            fogs[teams[i]] = new FogGrid(ws, fog_cell);
            node_known[teams[i]] = new GdDict(); node_pending[teams[i]] = new GdDict();
        }
        FogGrid f0 = (FogGrid)fogs[teams[0]];
        vis_bits.resize(f0.w * f0.h);
        GdArray sides = teams.Duplicate();
        foreach (long s in new long[] { ORDER_OWNER, GAIA_OWNER, CHOIR_OWNER }) if (!sides.has(s)) sides.append(s);
        nav = new NavGrid(map.width, map.height, cs, sides);
        // The weight-class grids serve only snow and ice paths, and must exist before any cell is
        // closed, since closing mirrors into them.
        GdDict snow_cfg = Dn(data.winter.get("snow", null)), ice_cfg = Dn(data.winter.get("ice", null));
        if (!snow_cfg.is_empty() || !ice_cfg.is_empty()) nav.add_weight_grids();
        unit_hash = new SpatialHash(ws, HASH_BUCKET);
        bhash = new SpatialHash(ws, HASH_BUCKET);
        for (int i = 0; i < sides.Count; i++) team_hash[sides[i]] = new SpatialHash(ws, HASH_BUCKET);
        rubble.resize(map.width * map.height);

        // Terrain: open water (not fords or bridges) and rocks block every side.
        foreach (object c in map.water.keys()) if (!map.fords.has(c)) nav.set_cell((Vec2i)c, NavGrid.WATER, true);
        foreach (object c in map.rocks.keys()) if (map.in_bounds((Vec2i)c) && nav.occupant((Vec2i)c) == 0) nav.set_cell((Vec2i)c, NavGrid.ROCK, true);
        // Resource nodes are live copies of the map's; their cells hold the negated node id.
        foreach (GdDict md in map.nodes)
        {
            GdDict nd = md.Duplicate(true);
            Vec2i c = (Vec2i)nd[ait.akl.bM()];
            nd[ait.akl.Et()] = S(Dn(data.nodes.get(nd[ait.akl.Bh()], null)).get(ait.akl.Ek(), ""));
            nd[ait.akl.bu()] = map.cell_center(c);
            long id = I(nd[ait.akl.F()]);
            nodes[id] = nd;
            if (nav.occupant(c) == 0) nav.set_cell(c, -id, true);
        }
        // Live sites: the map's entry plus id, position, holding and capturing team (-1 none),
        // charge and capture radius under the keys the snapshots and match rules read, and the
        // plain names trade reads.
        for (int i = 0; i < map.sites.Count; i++)
        {
            GdDict sd = map.sites[i].Duplicate(true);
            Vec2 at = map.cell_center((Vec2i)sd[ait.akl.bM()]);
            sd[ait.akl.F()] = (long)i; sd[ait.akl.bu()] = at; sd[ait.akl.Ep()] = -1L; sd[ait.akl.ZY()] = -1L; sd[ait.akl.wZ()] = 0.0;
            sd["id"] = (long)i; sd["kind"] = sd[ait.akl.bq()]; sd["pos"] = at;
            sd["radius"] = F(Dn(rules.get("capture", null)).get("radius", 8.0));
            sites.Add(sd);
        }

        // Subsystems, in the order their constructors read the world.
        // The winter is built early (its constructor reads only the map and the options) because
        // the ice, avalanche, dawn ride, Order and objectives read it in theirs; its setup runs
        // last, once the walls stand.
        ai = new SimUnitAI(this);
        winter = new SimWinter(this);
        houses = new SimHouses(this);
        combat = new SimCombat(this);
        knockback = new SimKnockback(this);
        pounce = new SimPounce(this);
        rope = new SimRopeJump(this);
        wraith = new SimFrostWraith(this);
        frost = new SimFrost(this);
        snow = new SimSnow(this, snow_cfg);
        ice = new SimIce(this, ice_cfg);
        cracks = new SimIceCracks(this, Dn(data.winter.get("ice_cracks", null)));
        logistics = new SimLogistics(this);
        trade = new SimTrade(this);
        shelter = new SimShelter(this);
        hunger = new SimHunger(this);
        companies = new SimCompanies(this);
        oath = new SimOath(this);
        purifier = new SimPurifier(this);
        fire_arrows = new SimFireArrows(this);
        catapult = new SimCatapult(this);
        siege = new SimSiegeWorks(this);
        wallwalk = new SimWallWalk(this);
        renown = new SimRenown(this);
        king_aura = new SimKingAura(this);
        priests = new SimPriests(this);
        fun = new SimFunEvents(this);
        deep = new SimDeepHorror(this);
        raptors = new SimRaptors(this);
        oath_host = new SimOathHost(this);
        versus = new SimVersus(this);
        bsys = new SimBuildings(this);
        world_events = new SimWorldEvents(this);
        dawn = new SimDawnRide(this);
        match_rules = new SimRules(this);
        air = new SimAir(this);

        // Buildings: the map's own, then the mode's layout or each player's keep and start units.
        SimMapBuildings.place(this);
        if (KingsBattle.is_mode(mode)) kings = new KingsBattle(this);
        else if (CrownWar.is_mode(mode)) crown = new CrownWar(this);
        string err = kings != null ? kings.setup() : crown != null ? crown.setup() : _place_starts();
        if (err != "") return err;
        eid_gates = new SimEidGates(this);
        wall_order = new SimWallOrder(this);
        wall_order.spawn_start();
        relief = new SimRelief(this, Dn(rules.get("relief", null)));
        houses.setup();
        _update_fog();
        winter.setup();
        return "";
    }

    /// A player config value under its key, or under its plain lobby name.
    public static object _cfg(GdDict c, string key, string plain, object def) => c.has(key) ? c[key] : c.get(plain, def);

    /// Each player's keep at its map start, and the start units around it.
    public string _place_starts()
    {
        // Coop may seat fewer players than the map has starts, as the lobby offers it.
        if (is_coop() ? players.Count > map.players : !map.supports(players.Count)) return "unsupported_roster";
        string keep = S(rules.get(ait.akl.CG(), ""));
        if (!data.buildings.has(keep)) return "";
        foreach (SimPlayer p in players)
        {
            if (!map.starts.has(p.slot)) continue;
            Vec2i c = (Vec2i)map.starts[p.slot];
            SimBuilding k = place_building(p.slot, keep, c, true);
            GdArray start = An(Dn(data.houses.get(p.house, null)).get("start_units", rules.get("start_units", null)));
            for (int i = 0; i < start.Count; i++)
            {
                string key = S(start[i]);
                if (!p.ensure_unit_def(data.units, key)) continue;
                spawn_unit(p.slot, key, find_spawn_point(k, p.team, i));
            }
        }
        return "";
    }
}
