using Quavira.Sim.Godot;
using Quavira.Sim.Sim;
using Xunit;
using K = ait.akl;

/// One test per house: a match with a player of that house sets up its mechanic, and every hook
/// the house declares acts in that match.
public class HouseTests
{
    /// A 1v1 on the grove map (a wood and two pools beside slot 0's keep); slot 0 plays the house,
    /// slot 1 none.
    static SimWorld World(string house)
    {
        GdDict s = Match.Setup();
        s["map"] = "hain";
        var ps = (GdArray)s["players"];
        ((GdDict)ps[0])["house"] = house;
        ((GdDict)ps[1])["house"] = "";
        return Match.World(s);
    }

    static Vec2 At(SimWorld w, long x, long y) => w.map.cell_center(new Vec2i(x, y));

    /// Queues a command for slot 0, steps once and gives the rejection code ("" when accepted).
    static string Run(SimWorld w, GdDict c)
    {
        w.queue_command(0, c);
        w.step();
        foreach (GdDict e in w.take_events())
            if (((GdDict)e["msg"]).get(K.cX(), "") is "command_rejected") return (string)((GdDict)e["msg"])["error"];
        return "";
    }

    /// Steps until done holds, at most max ticks.
    static void Until(SimWorld w, System.Func<bool> done, int max = 2000)
    {
        for (int i = 0; i < max && !done(); i++) w.step();
        Assert.True(done());
    }

    static GdDict Research(SimWorld w, long slot, string tech) =>
        new() { [E.t] = E.research, [E.b] = w.players[(int)slot].keep_id, ["tech"] = tech };

    [Fact]
    public void Hollin_musters_its_fighting_units_hardier()
    {
        SimWorld w = World(K.Uf());
        Assert.IsType<SimHouseHollin>(w.houses.by_slot[0]);
        SimUnit s = w.spawn_unit(0, "soldier", At(w, 12, 40)), k = w.spawn_unit(0, "worker", At(w, 12, 40));
        SimUnit e = w.spawn_unit(1, "soldier", At(w, 50, 40));
        Assert.Equal(e.max_hp * 1.1, s.max_hp, 6);
        Assert.Equal(s.max_hp, s.hp);
        Assert.Equal(G.F(k.def["max_hp"]), k.max_hp);
    }

    [Fact]
    public void Myrrow_researches_for_less()
    {
        SimWorld w = World(K.Ud());
        Assert.IsType<SimHouseMyrrow>(w.houses.by_slot[0]);
        Assert.Null(w.houses.by_slot[1]);
        double t0 = G.F(w.players[0].res["timber"]), t1 = G.F(w.players[1].res["timber"]);
        Assert.Equal("", Run(w, Research(w, 0, "tools")));
        w.queue_command(1, Research(w, 1, "tools"));
        w.step();
        double price = G.F(G.D(G.D(w.data.techs["tools"])["cost"])["timber"]);
        Assert.Equal(t0 - price * 0.9, G.F(w.players[0].res["timber"]), 6);
        Assert.Equal(t1 - price, G.F(w.players[1].res["timber"]), 6);
    }

    [Fact]
    public void Calder_riders_run_on_open_ground_and_take_less_on_the_move()
    {
        SimWorld w = World(K.UD());
        var h = Assert.IsType<SimHouseCalder>(w.houses.by_slot[0]);
        SimPlayer p = w.players[0];
        SimUnit open = w.spawn_unit(0, K.age(), At(w, 12, 42)), wood = w.spawn_unit(0, K.age(), At(w, 14, 31));
        w.step();
        Assert.Equal(1.1, open.speed_buff, 6);
        Assert.Equal(0.9, wood.speed_buff, 6);
        GdDict blow = new() { [K.Bh()] = K.LC(), [K.be()] = 10.0 };
        w.deal_damage(open, blow, null, 1);
        Assert.Equal(50, open.hp, 6);
        w.ai.order_move(open, At(w, 30, 50));
        w.step(); w.step();
        w.deal_damage(open, blow, null, 1);
        Assert.Equal(42, open.hp, 6);
        // Its tech raises a stat of the rider's attack def and cuts the blow further.
        Assert.Equal("", Run(w, Research(w, 0, K.agF())));
        for (int i = 0; i < 25; i++) w.step();
        Assert.Equal(3.0, G.F(G.D(p.unit_def(K.age())[K.ax()])[K.bE()]), 6);
        w.deal_damage(open, blow, null, 1);
        Assert.Equal(35, open.hp, 6);
        // A killed rider's cached factor goes.
        Assert.True(h.field.has(wood.id));
        w.kill(wood, 1);
        Assert.False(h.field.has(wood.id));
        // With the other tech, the house ability's cooldown is cut to 60 of its 90 s.
        Assert.Equal("", Run(w, Research(w, 0, K.agD())));
        for (int i = 0; i < 25; i++) w.step();
        Assert.Equal("", Run(w, new GdDict { [E.t] = E.use_ability }));
        Assert.Equal(60 * w.tick_rate, p.ability_ready_tick - w.tick);
    }

    [Fact]
    public void A_self_buff_cast_again_replaces_the_one_held()
    {
        SimWorld w = Match.World();
        w.data = Quavira.Sim.Shared.GameData.load_dir(Repo.DataDir);
        SimPlayer p = w.players[0];
        w.data.houses[p.house] = new GdDict { [K.NM()] = new GdDict { [K.l()] = "rally", [K.bQ()] = "rally", [K.ga()] = 0.0,
            [K.nK()] = new GdDict { [K.Bb()] = "infantry", [K.BV()] = K.bc(), [K.Bv()] = 1.2, [K.gA()] = 10.0 } } };
        Assert.Equal(K.f(), SimCommands._ability(w, p));
        Assert.Equal(K.f(), SimCommands._ability(w, p));
        Assert.Single(p.buffs);
    }

    [Fact]
    public void Ebrecht_chapels_guard_and_their_graveyards_toll()
    {
        SimWorld w = World(K.Ue());
        var h = Assert.IsType<SimHouseEbrecht>(w.houses.by_slot[0]);
        SimUnit chapel = w.spawn_unit(0, K.agl(), At(w, 12, 42)), s = w.spawn_unit(0, "soldier", At(w, 13, 42));
        SimUnit n = w.spawn_unit(SimWorld.CHOIR_OWNER, "soldier", At(w, 14, 43));
        Until(w, () => w.tick >= 20);
        // The chapel's aura: our units take less and strike the neutral side harder; the neutral is slowed.
        Assert.Equal(0.75, n.slow_mult, 6);
        double hp = s.hp, nhp = n.hp;
        w.deal_damage(s, new GdDict { [K.be()] = 10.0 }, null, 1);
        w.deal_damage(n, new GdDict { [K.be()] = 10.0 }, null, 0, s.id);
        Assert.Equal(hp - 9, s.hp, 6);
        Assert.Equal(nhp - 11.5, n.hp, 6);
        // A silencer's kill of a neutral unit keeps it down.
        SimUnit sil = w.spawn_unit(0, K.agS(), At(w, 12, 43));
        w.deal_damage(n, new GdDict { [K.be()] = 1000.0 }, null, 0, sil.id);
        Assert.Equal(n.id, w.houses.silenced_id);
        // At the toll a built graveyard marks our units about it: faster, and harder hitting.
        w.place_building(0, K.ago(), new Vec2i(12, 44), true);
        Until(w, () => w.tick >= 1201);
        Assert.Equal(1, h.strikes);
        Assert.Equal(1.1, s.speed_buff, 6);
        SimUnit foe = w.spawn_unit(1, "soldier", At(w, 50, 44));
        hp = foe.hp;
        w.deal_damage(foe, new GdDict { [K.be()] = 10.0 }, null, 0, s.id);
        Assert.Equal(hp - 11, foe.hp, 6);
    }

    [Fact]
    public void Ellender_retainers_herald_and_muster_and_estates_pay()
    {
        SimWorld w = World(K.Ug());
        Assert.IsType<SimHouseEllender>(w.houses.by_slot[0]);
        SimPlayer p = w.players[0];
        SimUnit r = w.spawn_unit(0, K.XQ(), At(w, 12, 42)), s = w.spawn_unit(0, "soldier", At(w, 13, 42));
        SimUnit foe = w.spawn_unit(1, "soldier", At(w, 50, 44));
        w.place_building(0, K.aHB(), new Vec2i(12, 45), true);
        double income = p.stock(K.Un());
        Until(w, () => w.tick >= 20);
        // Each second a built estate pays, and a free-standing Retainer's herald aura lifts our blows.
        Assert.Equal(income + 0.6, p.stock(K.Un()), 6);
        double hp = foe.hp;
        w.deal_damage(foe, new GdDict { [K.be()] = 10.0 }, null, 0, s.id);
        Assert.Equal(hp - 10.8, foe.hp, 6);
        // The muster speeds our units about him; a Retainer cooling down, or none chosen, is refused.
        GdDict muster(SimUnit u) => new() { [E.t] = E.staff, [K.dB()] = K.agW(), [K.kj()] = GdArray.Of(u.id) };
        Assert.Equal("", Run(w, muster(r)));
        Assert.Equal(1.2, s.speed_buff, 6);
        Assert.Equal(K.gq(), Run(w, muster(r)));
        Assert.Equal(K.agw(), Run(w, muster(s)));
        // A tech finishes into the house's hook, and the match steps on.
        Assert.Equal("", Run(w, Research(w, 0, "tools")));
        Until(w, () => p.techs.has("tools"));
        for (int i = 0; i < 20; i++) w.step();
    }

    [Fact]
    public void Varrow_walls_rise_fast_stand_by_bastions_mend_and_workers_dig()
    {
        SimWorld w = World(K.Uc());
        var h = Assert.IsType<SimHouseVarrow>(w.houses.by_slot[0]);
        SimUnit a = w.spawn_unit(0, "worker", At(w, 12, 43)), b = w.spawn_unit(0, "worker", At(w, 16, 43));
        SimUnit foe = w.spawn_unit(1, "soldier", At(w, 50, 44));
        SimBuilding bast = w.place_building(0, "bastion", new Vec2i(12, 44), false), wall = w.place_building(0, "palisade", new Vec2i(16, 44), false);
        w.ai.order_build(a, bast); w.ai.order_build(b, wall);
        Until(w, () => bast.progress > 0 && wall.progress > 0);
        double pb = bast.progress, pw = wall.progress;
        w.step();
        // A wall goes up 1.25 times as fast as another building of the same build time.
        Assert.Equal(1.25, (wall.progress - pw) / (bast.progress - pb), 6);
        Until(w, () => bast.built && wall.built);
        Assert.True(h.bastions.has(bast.id));
        // Near a completed bastion a wall takes less; a striking worker is marked; the wall mends.
        double hp = wall.hp;
        w.deal_damage(wall, new GdDict { [K.be()] = 100.0 }, null, 1);
        Assert.Equal(hp - 85, wall.hp, 6);
        w.deal_damage(foe, new GdDict { [K.be()] = 1.0 }, null, 0, b.id);
        Assert.True(h.struck.has(b.id));
        hp = wall.hp;
        for (int i = 0; i < 60; i++) w.step();
        Assert.True(wall.hp > hp);
        // The dig command: a worker near the spot digs a cuniculum there.
        GdDict dig(SimUnit u, Vec2 at) => new() { [E.t] = E.staff, [K.dB()] = "dig", [K.bx()] = at.x, [K.gn()] = at.y, [K.kj()] = GdArray.Of(u.id) };
        Vec2 spot = a.pos + new Vec2(-4, 0);
        Assert.Equal("no_soldier", Run(w, dig(foe, spot)));
        Assert.Equal("too_far", Run(w, dig(a, spot + new Vec2(-20, 0))));
        Assert.Equal("", Run(w, dig(a, spot)));
        for (int i = 0; i < 100; i++) w.step();
        Assert.Contains(w.buildings, x => x.type_key == "cuniculum" && x.owner == 0 && x.cell == w.nav.to_cell(spot));
    }

    [Fact]
    public void Skarre_staves_brew_charges_archers_set_fires_and_jugglers_fire_ditches()
    {
        SimWorld w = World(K.UF());
        var h = Assert.IsType<SimHouseSkarre>(w.houses.by_slot[0]);
        w.place_building(0, "skarre_stave", new Vec2i(10, 40), true);
        Until(w, () => w.tick >= 1200);
        Assert.Equal(3, h.charges);
        // An archer's blow sets an enemy building alight, and the fire jumps to its neighbour.
        SimUnit archer = w.spawn_unit(0, "skarre_archer", At(w, 28, 41));
        SimBuilding ha = w.place_building(1, "house", new Vec2i(30, 44), true), hb = w.place_building(1, "house", new Vec2i(33, 44), true);
        w.deal_damage(ha, new GdDict { [K.be()] = 10.0 }, null, 0, archer.id);
        Assert.True(ha.burn_until > w.tick);
        for (int i = 0; i < 40; i++) w.step();
        Assert.True(hb.burn_until > w.tick);
        Assert.Equal(1, h.jumps_done);
        // Fire jugs: a juggler in range sets our ditches about the spot burning, spending three charges.
        for (long x = 12; x < 15; x++) w.place_building(0, "ditch", new Vec2i(x, 46), true);
        SimUnit jug = w.spawn_unit(0, "skarre_juggler", At(w, 13, 40)), foe = w.spawn_unit(1, "soldier", At(w, 13, 46));
        Vec2 at = At(w, 13, 46);
        GdDict jugs(SimUnit u) => new() { [E.t] = E.staff, ["type"] = "skarre_fire_jugs", ["x"] = at.x, ["y"] = at.y, ["ids"] = GdArray.Of(u.id) };
        Assert.Equal("no_jugglers", Run(w, jugs(archer)));
        Assert.Equal("", Run(w, jugs(jug)));
        Assert.Equal(0, h.charges);
        Assert.Equal("ditch_cooling", Run(w, jugs(jug)));
        for (int i = 0; i < 10; i++) w.step();
        Assert.True(foe.hp < foe.max_hp);
        // With sulfur a juggler's blow lights timber too, and the fire takes its dps each second.
        w.players[0].techs["skarre_sulfur"] = true;
        SimBuilding hc = w.place_building(1, "house", new Vec2i(40, 20), true);
        w.deal_damage(hc, new GdDict { [K.be()] = 10.0 }, null, 0, jug.id);
        Assert.True(hc.burn_until > w.tick);
        double hp = hc.hp;
        for (int i = 0; i < w.tick_rate; i++) w.step();
        Assert.Equal(hc.burn_dps, hp - hc.hp, 6);
    }

    [Fact]
    public void Thornwick_hides_in_the_wood_plants_wildwoods_only_there_and_tends_its_trees()
    {
        SimWorld w = World(K.UE());
        Assert.IsType<SimHouseThornwick>(w.houses.by_slot[0]);
        SimUnit archer = w.spawn_unit(0, "archer_green", At(w, 14, 31)), s = w.spawn_unit(0, "soldier", archer.pos + new Vec2(-1, 0));
        SimUnit foe = w.spawn_unit(1, "soldier", archer.pos + new Vec2(0, 7));
        w.step();
        // In the wood the archer is hidden from the enemy close by, the soldier is not.
        Assert.False(w.visible_to_team(1, archer));
        Assert.True(w.visible_to_team(1, s));
        // In the wood it takes less from this kind of blow; striking exposes it.
        GdDict blow = new() { [K.Bh()] = "yri", [K.be()] = 10.0 };
        w.deal_damage(archer, blow, null, 1);
        Assert.Equal(archer.max_hp - 8.5, archer.hp, 6);
        w.deal_damage(foe, new GdDict { [K.be()] = 1.0 }, null, 0, archer.id);
        w.step();
        Assert.True(w.visible_to_team(1, archer));
        // A Wildwood is placed only where a wood already stands.
        SimUnit worker = w.units.Find(u => u.owner == 0 && u.is_worker);
        GdDict build(long x, long y) => new() { [E.t] = E.build, [K.db()] = "wildwood", [K.mu()] = x, [K.mV()] = y, [K.kj()] = GdArray.Of(worker.id) };
        Assert.Equal(SimCommands.ERR_NO_FOREST, Run(w, build(10, 36)));
        Assert.Equal("", Run(w, build(14, 33)));
        SimBuilding wood = w.buildings.Find(b => b.type_key == "wildwood");
        Until(w, () => wood.built);
        // Around it, a partly cut tree (the wood's last) grows back.
        GdDict tree = G.D(w.nodes[(long)w.nodes.Count]);
        tree[K.CJ()] = 30L;
        for (int i = 0; i < 200; i++) w.step();
        Assert.Equal(31.0, G.F(tree[K.CJ()]), 6);
    }

    [Fact]
    public void Aske_huts_stand_by_water_veil_and_speed_and_dug_traps_hold_the_enemy()
    {
        SimWorld w = World(K.UG());
        var h = Assert.IsType<SimHouseAske>(w.houses.by_slot[0]);
        SimPlayer p = w.players[0];
        SimUnit d = w.spawn_unit(0, K.aGh(), At(w, 12, 27)), far = w.spawn_unit(0, K.aGh(), At(w, 12, 46));
        // A hut needs wet ground about it.
        GdDict build(long x, long y) => new() { [E.t] = E.build, [K.db()] = K.aGJ(), [K.mu()] = x, [K.mV()] = y, [K.kj()] = GdArray.Of(d.id) };
        Assert.Equal(K.aGX(), Run(w, build(10, 36)));
        Assert.Equal("", Run(w, build(9, 24)));
        SimBuilding hut = w.buildings.Find(b => b.type_key == K.aGJ());
        Until(w, () => hut.built);
        for (int i = 0; i < 10; i++) w.step();
        // Near a hut our units are veiled and these ones go faster.
        Assert.Equal(1.1, d.speed_buff, 6);
        Assert.Equal(1.0, far.speed_buff, 6);
        Assert.True(w.versus.heroes.stealth_mask(d) >= 0);
        Assert.Equal(-1, w.versus.heroes.stealth_mask(far));
        // A worker digs a deep trap, paid from its stock; an enemy stepping on it is hurt and held.
        Vec2 at = d.pos + new Vec2(2, 0);
        GdDict dig(SimUnit u) => new() { [E.t] = E.staff, [K.dB()] = K.aGj(), [K.bx()] = at.x, [K.gn()] = at.y, [K.kj()] = GdArray.Of(u.id) };
        Assert.Equal(K.aGL(), Run(w, dig(w.spawn_unit(0, "soldier", d.pos))));
        Assert.Equal(K.aP(), Run(w, dig(d)));
        p.add_stock(K.dj(), 20);
        Assert.Equal("", Run(w, dig(d)));
        for (int i = 0; i < 70; i++) w.step();
        SimBuilding trap = w.buildings.Find(b => b.type_key == K.aGP());
        Assert.Contains(trap.id, h.traps);
        Assert.Equal(5, p.stock(K.dj()), 6);
        SimUnit foe = w.spawn_unit(1, "soldier", trap.pos);
        w.step();
        Assert.Equal(foe.max_hp - 40, foe.hp, 6);
        Assert.Equal(0, foe.slow_mult);
        Assert.False(trap.alive);
    }

    [Fact]
    public void Each_player_gets_its_own_house_units_and_building_versions()
    {
        GdDict s = Match.Setup();
        var ps = (GdArray)s["players"];
        ((GdDict)ps[0])["house"] = K.UE();
        ((GdDict)ps[1])["house"] = K.Uc();
        SimWorld w = Match.World(s);
        SimPlayer thorn = w.players[0], varrow = w.players[1];
        // Thornwick's own archer replaces the soldier in its barracks; Varrow has no such archer.
        Assert.False(thorn.unit_def("archer_green").is_empty());
        Assert.True(varrow.unit_def("archer_green").is_empty());
        Assert.Equal("archer_green", thorn.unit_def("soldier")["replaced_by"]);
        GdArray unlocks = G.A(thorn.building_def("barracks")["unlocks_units"]);
        Assert.Contains("archer_green", unlocks);
        Assert.DoesNotContain("soldier", unlocks);
        Assert.Contains("soldier", G.A(varrow.building_def("barracks")["unlocks_units"]));
        // Varrow's own version of the palisade is stouter, in its defs and in the world.
        Assert.Equal(300, G.F(varrow.building_def("palisade")["max_hp"]));
        Assert.Equal(200, G.F(thorn.building_def("palisade")["max_hp"]));
        Assert.False(varrow.building_def("palisade").has("house_versions"));
        Assert.Equal(300, w.place_building(1, "palisade", new Vec2i(50, 40), true).max_hp);
    }
}
