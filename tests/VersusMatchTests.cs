/*
 * Runs versus matches on the simulation from start to finish through host-side entry points. Each
 * test builds a world from a lobby-style setup, then either queues commands for a slot or applies
 * them directly, steps the world and checks its state, events, snapshots, saves or end report. Cmd
 * and Move build command dictionaries, and Run steps a world until a condition holds. Each test
 * builds its own world, but some write process-wide values such as MatchMode.shared_data or an
 * environment variable. The "SimBridge" collection keeps xUnit from running these tests in
 * parallel with others in that collection.
 */
using Quavira.Client;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using Quavira.Sim.Sim;
using Xunit;
using A = ait.akl;

/// A "1v1" versus match from the lobby's setup to its end, through the host's own calls.
[Collection("SimBridge")]
public class VersusMatchTests
{
    /// <summary>
    /// The kind goes in first under E.t and each pair is then copied in order, so a pair with the
    /// same key, E.t included, overwrites the earlier value. With no pairs the command holds only
    /// its kind.
    /// </summary>
    static GdDict Cmd(string kind, params (string key, object v)[] f)
    {
        var c = new GdDict { [E.t] = kind };
        foreach (var (k, v) in f) c[k] = v;
        return c;
    }

    /// <summary>
    /// The y argument travels under E.z, so the map's second axis is sent as z. The ids array names
    /// just this one unit.
    /// </summary>
    static GdDict Move(SimUnit u, double x, double y) =>
        Cmd(E.move, (E.ids, GdArray.Of(u.id)), (E.x, x), (E.z, y), (A.Mg(), "loose"), (A.mr(), false));

    /// Steps until done holds, at most max ticks.
    static void Run(SimWorld w, int max, Func<bool> done)
    {
        // The condition is checked before every step, so a world that already satisfies it is not
        // stepped at all, and at most max steps run.
        for (int i = 0; i < max && !done(); i++) w.step();
        // Re-checking after the loop turns "gave up after max steps" into a failure whose message
        // carries the tick the world stopped at.
        Assert.True(done(), $"not reached by tick {w.tick}");
    }

    /// <summary>
    /// The default two-player setup with seed 5, moved onto "kornfeld". Match.World asserts that
    /// the build reported no error.
    /// </summary>
    static SimWorld Kornfeld()
    {
        GdDict s = Match.Setup();
        s["map"] = "kornfeld";
        return Match.World(s);
    }

    [Fact]
    public void A_lobby_setup_seats_each_player_with_its_keep_and_start_units()
    {
        // ??= fills the shared data only when it is still null, so a value set earlier in the
        // process is kept.
        MatchMode.shared_data ??= Repo.Data;
        GdDict setup = MatchMode.skirmish_lobby("1v1", A.Uc(), "normal", "schussfeld", GdArray.Of(A.UD()), 5);
        SimWorld w = Match.World(setup);
        // The seat names, houses and AI levels come out in slot order. The first seat has an empty
        // AI level and the second has the level passed to the lobby.
        Assert.Equal(["Du", "Gegner 2"], w.players.Select(p => p.display_name));
        Assert.Equal([A.Uc(), A.UD()], w.players.Select(p => p.house));
        Assert.Equal(["", "normal"], w.players.Select(p => p.ai_level));
        foreach (SimPlayer p in w.players)
        {
            // In this 1v1 lobby each player sits on the team numbered like its slot.
            Assert.Equal(p.slot, p.team);
            var keep = Assert.IsType<SimBuilding>(w.entities[p.keep_id]);
            // The map's start entry for the slot is cast to a cell so it can be compared with the
            // keep's cell.
            Assert.True(keep.built && keep.owner == p.slot && keep.cell == (Vec2i)w.map.starts[p.slot]);
            var units = w.units.Where(u => u.owner == p.slot).ToList();
            Assert.Equal(["worker", "worker", "soldier"], units.Select(u => u.type_key));
            // Every start unit stands within twice w.cs of the keep's edge.
            Assert.All(units, u => Assert.True(keep.edge_distance(u.pos) < 2 * w.cs));
            // A population of 3 matches the three start units counted above.
            Assert.Equal(3, p.pop);
            Assert.Equal(200.0, (double)p.res["food"]);
        }
        // The setup is changed in place, so the map is put back before the next case is tried.
        setup["map"] = "nowhere";
        Assert.Equal((null, "unknown_map"), LockstepSetup.build_world(Repo.Data, setup));
        // The player list travels under "players" only.
        setup["map"] = "schussfeld";
        // The same list is copied under another key and the original is erased. The build then
        // reports no_players, because it reads only "players".
        setup["human_resources"] = setup["players"];
        setup.Erase("players");
        Assert.Equal((null, "no_players"), LockstepSetup.build_world(Repo.Data, setup));
    }

    [Fact]
    public void Trusted_commands_gather_and_deposit_build_move_and_fight_until_the_enemy_dies()
    {
        SimWorld w = Kornfeld();
        SimPlayer me = w.players[0];
        // These indices depend on the world's unit order: indices 0 to 2 are slot 0's worker,
        // worker and soldier, and index 3 is slot 1's first unit.
        SimUnit gatherer = w.units[0], builder = w.units[1], soldier = w.units[2], foe = w.units[3];

        // Gather: a worker back with a full load, sent to a node, first drops the load at the
        // keep and the stock grows. It is stopped before the node (harvesting: EconomyTests).
        gatherer.carry = 10; gatherer.carry_res = "food";
        // Queued commands do nothing until the world steps. All four are queued before the first
        // step so they run side by side.
        w.queue_command(0, Cmd(E.gather, (E.ids, GdArray.Of(gatherer.id)), (A.mt(), 2L)));
        w.queue_command(0, Cmd(E.build, (E.ids, GdArray.Of(builder.id)), (A.db(), "house"), (A.mu(), 10L), (A.mV(), 25L)));
        w.queue_command(0, Move(soldier, 60, 60));
        w.queue_command(1, Move(foe, 66, 60));
        // A carry of 0 means the load has been dropped.
        Run(w, 100, () => gatherer.carry == 0);
        // 200 food at the start plus the 10 carried gives 210.
        Assert.Equal(210.0, (double)me.res["food"]);
        Assert.Equal((SimUnit.Order.GATHER, 2L), (gatherer.order, gatherer.gather_node));
        w.queue_command(0, Cmd(E.stop, (E.ids, GdArray.Of(gatherer.id))));
        // A direct apply returns its result code at once. The stop queued above has not run yet,
        // because no step came in between.
        Assert.Equal(A.nU(), SimCommands.apply(w, 0, Cmd(E.gather, (E.ids, GdArray.Of(gatherer.id)), (A.mt(), 9L))));

        // Build: the site is paid, worked by its builder and completes into housing.
        SimBuilding house = w.buildings.Single(b => b.type_key == "house");
        // The house's cost has already left the timber stock while the site is still unbuilt.
        Assert.Equal(170.0, (double)me.res["timber"]);
        Run(w, 200, () => house.built);
        Assert.Equal(15, me.pop_cap);

        // Move, then attack: the soldier arrives where it was sent, in sight of the enemy
        // worker, and fights it to the death.
        Run(w, 300, () => soldier.order == SimUnit.Order.IDLE);
        // The soldier must end within 1 unit of (60, 60), and the foe must be visible to team 0
        // before the attack is ordered.
        Assert.True(soldier.pos.distance_to(new Vec2(60, 60)) < 1 && w.visible_to_team(0, foe));
        // A path to a point inside the enemy keep ends on an open cell beside it.
        List<Vec2> path = w.nav.find_path(0, soldier.pos, ((SimBuilding)w.entities[w.players[1].keep_id]).pos);
        Assert.True(w.nav.is_free(w.nav.to_cell(path[^1])));
        w.queue_command(0, Cmd(E.attack, (E.ids, GdArray.Of(soldier.id)), (E.tgt, foe.id)));
        Run(w, 400, () => !foe.alive);
        Assert.True(soldier.alive);
        // The enemy's units_lost stat counts the kill, and the dead unit is gone from the world's
        // unit list.
        Assert.Equal(1L, w.players[1].stats["units_lost"]);
        Assert.DoesNotContain(foe, w.units);
    }

    [Fact]
    public void Apply_refuses_a_slot_out_of_range_and_a_defeated_player()
    {
        SimWorld w = Match.World();
        GdDict stop = Cmd(E.stop, (E.ids, GdArray.Of(w.units[3].id)));
        // A two-player match has slots 0 and 1, so slot 2 and slot -1 both get the out-of-range
        // code.
        Assert.Equal(A.NI(), SimCommands.apply(w, 2, stop));
        Assert.Equal(A.NI(), SimCommands.apply(w, -1, stop));
        // Unit 3 belongs to slot 1, so here slot 1 is accepted and gets a different code.
        Assert.Equal(A.f(), SimCommands.apply(w, 1, stop));
        w.forfeit(1, "quit");
        // The same command from the same slot changes its result once that player has forfeited.
        Assert.Equal(A.NK(), SimCommands.apply(w, 1, stop));
    }

    [Fact]
    public void An_ungarrison_naming_only_its_building_empties_it_and_one_of_another_player_is_refused()
    {
        SimWorld w = Match.World();
        var keep = (SimBuilding)w.entities[w.players[0].keep_id];
        SimUnit a = w.units[0], b = w.units[1];
        // Both sheltered units and the keep belong to slot 0.
        w.shelter.enter(a, keep); w.shelter.enter(b, keep);
        // Slot 1 does not own the keep, so its ungarrison is refused and both units stay inside.
        Assert.Equal(w.INK, SimCommands.apply(w, 1, Cmd(E.ungarrison, (E.b, keep.id))));
        Assert.Equal(2, keep.sheltered.Count);
        Assert.Equal(E.ok, SimCommands.apply(w, 0, Cmd(E.ungarrison, (E.b, keep.id))));
        Assert.True(keep.sheltered.is_empty());
        // Leaving resets each unit's shelter id to 0.
        Assert.Equal((0L, 0L), (a.shelter_id, b.shelter_id));
    }

    /// Every wire kind but train's (its queue entry needs the real string pool, see README), queued
    /// the trusted way to a fresh match with the fields its handler reads, reaches its handler.
    [Fact]
    public void Every_wire_kind_returns_ok_or_its_own_code_and_the_match_steps_on()
    {
        // Each kind gets a fresh world, so one kind's effects cannot change how the next kind is
        // handled.
        foreach (string kind in SimCommands.TYPES.Where(k => k != E.train))
        {
            SimWorld w = Match.World();
            long keep = w.players[0].keep_id;
            // One dictionary carries the fields of every handler, so each kind finds what it
            // reads. w.units[5] belongs to the other player and is used as the target.
            GdDict c = Cmd(kind, (E.ids, GdArray.Of(w.units[0].id, w.units[2].id)), (E.x, 30.0), (E.z, 60.0), (E.b, keep),
                (E.tgt, w.units[5].id), (E.m, "guard"), (E.on, true), (E.at, 0L), (E.pid, 1L), (E.n, 1L), (E.src, keep),
                (E.dst, keep), (E.flag, true), (E.sell, "food"), (E.@out, "gold"), (E.dir, 0.0), (E.kind, "x"),
                (A.Mg(), "loose"), (A.mr(), false), (A.mt(), 1L), (A.Na(), 1L), (A.mu(), 10L), (A.mV(), 25L), ("id", keep),
                ("unit_ids", GdArray.Of(w.units[0].id)), ("tech", "tools"), ("unit", "worker"), (SimWorld.k_verb, SimWorld.verb_dig),
                ("ax", 10L), ("ay", 25L), ("bx", 12L), ("by", 25L));
            // Trade reads a dictionary of amounts under E.n instead of a number, so that field is
            // replaced.
            if (kind == E.trade) c[E.n] = new GdDict { ["food"] = 50L };
            // Build and wall both need a building kind, which is given as "house".
            if (kind == E.build || kind == E.wall) c[A.db()] = "house";
            w.queue_command(0, c);
            w.step();
            // Only E.unknown in an error event counts as failure. Any other error code is allowed,
            // and the kind is passed as the assertion message.
            Assert.False(w.take_events().Cast<GdDict>().Any(e => ((GdDict)e["msg"]).get("error", "") is E.unknown), kind);
        }
    }

    [Fact]
    public void A_unit_standing_where_a_site_begins_walks_on_to_its_goal()
    {
        SimWorld w = Kornfeld();
        SimUnit builder = w.units[1], soldier = w.units[2];
        w.queue_command(0, Move(soldier, 21, 51));
        // The soldier first reaches (21, 51), so the site is later placed on the cell it stands
        // on.
        Run(w, 100, () => soldier.pos.distance_to(new Vec2(21, 51)) < 1);
        Vec2i cell = w.nav.to_cell(soldier.pos);
        w.queue_command(0, Cmd(E.build, (E.ids, GdArray.Of(builder.id)), (A.db(), "house"), (A.mu(), cell.x), (A.mV(), cell.y)));
        // The loop waits for a house whose site_open flag is false.
        Run(w, 100, () => w.buildings.Any(b => b.type_key == "house" && !b.site_open));
        w.queue_command(0, Move(soldier, 40, 40));
        // The soldier must still be able to leave that cell and reach (40, 40).
        Run(w, 300, () => soldier.pos.distance_to(new Vec2(40, 40)) < 1);
    }

    [Fact]
    public void A_dragon_rider_mounts_by_its_ability_and_the_cooldown_holds()
    {
        SimWorld w = Match.World();
        SimPlayer me = w.players[0];
        // A rider vocation with the mount ability, and a dragon of the player's lair to mount.
        GdDict units = (GdDict)me.defs["units"], dragonDef = (GdDict)units["dragon"];
        units["rider"] = new GdDict { ["max_hp"] = 100, ["passenger"] = new GdDict {
            ["abilities"] = GdArray.Of(new GdDict { ["key"] = "mount", ["name"] = "mount", ["cd"] = 10.0 }) } };
        dragonDef["armor"] = 300.0; dragonDef["attack"] = new GdDict();
        w.spawn_unit(0, "rider", w.units[2].pos);
        SimUnit dragon = w.spawn_unit(0, "dragon", w.units[2].pos);
        // The dragon is registered as hatched from slot 0's keep so the rider command can find it.
        w.air.lair.on_hatched(dragon, (SimBuilding)w.entities[me.keep_id]);
        GdDict ride = Cmd(E.rider, (E.slot, 1L));
        Assert.Equal(E.ok, SimCommands.apply(w, 0, ride));
        Assert.Same(dragon, w.versus.heroes.mounted_dragon(0));
        // With armor set to 300, the mounted dragon's max HP is 300 × 1.25 = 375.
        Assert.Equal(300 * 1.25, dragon.max_hp);
        // A second call right away hits the 10 s cooldown set in the ability.
        Assert.Equal("cooldown", SimCommands.apply(w, 0, ride));
        // Stepping 10 × tick_rate ticks covers the 10 s cooldown. Its end leaves the dragon
        // mounted.
        for (int i = 0; i < 10 * w.tick_rate; i++) w.step();
        Assert.Same(dragon, w.versus.heroes.mounted_dragon(0));
        // After the cooldown the same command dismounts, so no mounted dragon remains.
        Assert.Equal(E.ok, SimCommands.apply(w, 0, ride));
        Assert.Null(w.versus.heroes.mounted_dragon(0));
    }

    [Fact]
    public void A_site_is_taken_the_crown_claimed_and_food_sold_at_the_default_multipliers()
    {
        // The crown site and a market of slot 0's on the map, with the rules they need.
        GameData data = GameData.load_dir(Repo.DataDir);
        GdDict map = (GdDict)data.maps["kornfeld"];
        map[A.u()] = GdArray.Of(new GdDict { [A.bQ()] = "crown", [A.bq()] = "hill", [A.bM()] = GdArray.Of(20L, 40L) });
        // The market sits on the map as a building of team 0.
        map["buildings"] = GdArray.Of(new GdDict { ["kind"] = "market", ["pos"] = GdArray.Of(14L, 36L), ["team"] = 0L });
        data.buildings["market"] = new GdDict { [A.by()] = GdArray.Of(2L, 2L), ["max_hp"] = 100, ["market"] = true };
        data.rules["site_help"] = new GdDict();
        data.rules["prestige"] = new GdDict { ["site"] = 0.0 };
        data.rules["market"] = new GdDict { ["prices"] = new GdDict { ["food"] = new GdDict() } };
        // World events off: their relic eyes read a site's kind as the real string pool names it (README).
        data.world_events[Strs.t51dec8e027254be3b77eec12226cec66()] = false;
        GdDict setup = Match.Setup();
        setup["map"] = "kornfeld";
        // Item1 takes only the world. This build's error string is not checked.
        SimWorld w = LockstepSetup.build_world(data, setup).Item1;
        SimPlayer me = w.players[0];
        GdDict site = w.site("crown");

        // The soldier alone on the site takes it for its team.
        w.queue_command(0, Move(w.units[2], 41, 81));
        // The loop waits until the site dictionary's entry under A.Ep() reads 0.
        Run(w, 600, () => (long)site[A.Ep()] == 0);
        // The claim costs the rules' 100 gold, the hold lasts the rules' 60 s, and 100 food sell
        // for 75 gold: no multiplier changes them.
        Assert.Equal(E.ok, SimCommands.apply(w, 0, Cmd(E.crown)));
        Assert.Equal(0.0, (double)me.res["gold"]);
        // The due tick is the current tick plus 60 × tick_rate.
        Assert.Equal(w.tick + 60 * w.tick_rate, (long)w.match_rules.crown["due"]);
        // Barter reports success as an empty string, not as E.ok.
        Assert.Equal("", SimCommands.apply(w, 0, Cmd(E.barter, (E.sell, "food"), (E.@out, "gold"))));
        Assert.Equal(75.0, (double)me.res["gold"]);
        // One more step checks that the world still steps after the claim and the sale.
        w.step();
    }

    [Fact]
    public void The_wire_path_refuses_what_canonicalize_refuses()
    {
        // The per-command unit cap is read from the shipped net rules and passed to every
        // canonicalize call.
        long cap = Variant.Int(((GdDict)Repo.Data.rules["net"])["max_units_per_cmd"]);
        // A command sent as an array instead of a dictionary is refused.
        Assert.Equal(A.Mt(), SimCommands.canonicalize(GdArray.Of(E.move), cap)["_err"]);
        GdDict big = Cmd(E.move);
        // Ten extra fields f0 to f9 on a move make it refused with its own code.
        for (int i = 0; i < 10; i++) big["f" + i] = (long)i;
        Assert.Equal(A.MU(), SimCommands.canonicalize(big, cap)["_err"]);
        // Only the wire kinds pass, each as the kind the world dispatches.
        Assert.Equal(A.Mu(), SimCommands.canonicalize(Cmd(E.cheat), cap)["_err"]);
        // An accepted command comes back with its kind under E.t.
        Assert.Equal(E.age_up, SimCommands.canonicalize(Cmd(E.age_up), cap)[E.t]);
        // A queue flag that is not a bool fails its field.
        GdDict move = Cmd(E.move, (A.kj(), GdArray.Of(5L)), (A.bx(), 10.0), (A.gn(), 10.0), (A.Mg(), "loose"), (A.mr(), false), (A.jX(), 3L));
        // The error is the code prefix followed by the name of the failing field.
        Assert.Equal(A.Nh() + A.jX(), SimCommands.canonicalize(move, cap)["_err"]);
    }

    [Fact]
    public void Events_reach_their_slot_their_team_or_everyone_as_the_host_routes_them()
    {
        SimWorld w = Match.World();
        // An attack from slot 1 with no unit ids and a target id of 999 produces an error event.
        GdDict bad = Cmd(E.attack, (E.ids, new GdArray()), (E.tgt, 999L));
        w.queue_command(1, bad);
        w.step();
        GdArray evs = w.take_events();
        // The error event is addressed to slot 1 and team 1.
        Assert.Contains(evs.Cast<GdDict>(), e => (long)e["slot"] == 1 && (long)e["team"] == 1 && ((GdDict)e["msg"]).Has("error"));
        // Every event has exactly the keys slot, team and msg, in that order.
        Assert.All(evs.Cast<GdDict>(), e => Assert.Equal(["slot", "team", "msg"], e.Keys().Select(Variant.S)));
        // take_events drains the queue, so a second call returns nothing.
        Assert.Empty(w.take_events());

        // The host (slot 0, team 0) routes the same stream to its player and to its AI slot 1.
        Environment.SetEnvironmentVariable("GODOT_PROJECT_DIR", Path.Combine(Repo.Root, "002_QuaviraClient"));
        var host = new LocalSimHost();
        // start takes the setup converted to a Godot dictionary. An empty string means it started.
        Assert.Equal("", host.start(SimBridge.ToGodot(Match.Setup()).AsGodotDictionary(), 0, 0, 10, false, false));
        host.set_ai_slots(new Godot.Collections.Array { 1L });
        // The first frame holds the pair (slot 1, bad command), and empty frames are added for
        // ticks 2 to 50.
        var frames = new GdArray { GdArray.Of(GdArray.Of(1L, bad)) };
        for (int t = 2; t <= 50; t++) frames.Add(new GdArray());
        host.push_frames(1, SimBridge.ToGodot(frames).AsGodotArray(), new Godot.Collections.Array());
        // Setting the display tick to 50 lets pump advance through the pushed frames.
        host.set_display(50);
        host.pump();
        var mine = new List<GdDict>();
        var ai = new List<GdDict>();
        foreach (var m in host.poll())
        {
            var d = (GdDict)SimBridge.ToSim(m);
            // Messages whose "k" is "ai" go to the AI stream and all others to the player's. Only
            // messages with "evs" are kept.
            if (d.Has("evs")) ((string)d["k"] == "ai" ? ai : mine).AddRange(((GdArray)d["evs"]).Cast<GdDict>());
        }
        // Slot 1's error appears only in the AI stream.
        Assert.Contains(ai, e => e.Has("error"));
        Assert.DoesNotContain(mine, e => e.Has("error"));
        foreach (var (got, slot) in new[] { (mine, 0L), (ai, 1L) })
        {
            Assert.Contains(got, e => Variant.S(e.Get("m", "")) == "sc");
            var rows = got.Where(e => Variant.S(e.Get("m", "")) == "st").SelectMany(e => ((GdArray)e["p"]).Cast<GdArray>()).ToList();
            Assert.NotEmpty(rows);
            // Every row of the "st" messages starts with the slot that stream belongs to.
            Assert.All(rows, r => Assert.Equal(slot, (long)r[0]));
        }
    }

    [Fact]
    public void Snapshots_give_a_keyframe_then_deltas_that_decode_to_the_rows_the_slot_sees()
    {
        SimWorld w = Match.World();
        var states = new Dictionary<SnapshotBuilder, GdDict>();
        // Each builder keeps its own decode state. After a decode the tick is acked and its
        // dyn_state is stored under that tick, so the next frame can be decoded as a delta against
        // it.
        GdDict Frame(SnapshotBuilder b)
        {
            GdDict st = states.TryGetValue(b, out var s) ? s : states[b] = new GdDict();
            GdDict d = Protocol.decode_snapshot(b.build_for(0), st);
            b.ack(0, w.tick);
            st[d["tick"]] = d["dyn_state"];
            // Every unit row is where the world has that unit.
            var ids = (List<int>)d["ids"];
            var pos = (List<Vec2>)d["pos"];
            for (int i = 0; i < ids.Count; i++)
                if (w.entities.get((long)ids[i], null) is SimUnit u) Assert.True(u.pos.distance_to(pos[i]) < 0.05);
            return d;
        }
        // The sorted ids of the rows that are units, so the comparison with Seen ignores buildings
        // and order.
        long[] Units(GdDict d) => ((List<int>)d["ids"]).Select(i => (long)i).Where(i => w.entities.get(i, null) is SimUnit).Order().ToArray();
        long[] Seen(long team) => w.units.Where(u => u.alive && w.visible_to_team(team, u)).Select(u => u.id).Order().ToArray();

        var sb = new SnapshotBuilder(w);
        GdDict key = Frame(sb);
        // A baseline of 0 marks a keyframe.
        Assert.Equal(0L, key["baseline"]);
        Assert.Contains((int)w.players[0].keep_id, (List<int>)key["ids"]);
        Assert.Equal(Seen(0), Units(key));
        SimUnit mine = w.units[2], foe = w.units[5];
        w.queue_command(0, Move(mine, 60, 60));
        w.queue_command(1, Move(foe, 66, 60));
        w.step();
        Frame(sb);
        // The enemy stays out of the rows until the slot's team sees it.
        for (bool seen = false; !seen; Assert.True(w.tick < 400))
        {
            w.step();
            GdDict d = Frame(sb);
            // Each frame acks its tick, so a frame at tick t that is not a multiple of
            // KEYFRAME_TICKS uses tick t − 1 as its baseline.
            Assert.Equal(w.tick % SnapshotBuilder.KEYFRAME_TICKS == 0 ? 0L : w.tick - 1, d["baseline"]);
            Assert.Equal(Seen(0), Units(d));
            seen = w.visible_to_team(0, foe);
            Assert.Equal(seen, Units(d).Contains(foe.id));
        }
        var spectator = new SnapshotBuilder(w) { spectator = true };
        // A spectator builder returns every unit, whatever the teams can see.
        Assert.Equal(w.units.Select(u => u.id).Order(), Units(Frame(spectator)));
    }

    [Fact]
    public void Two_worlds_fed_the_same_commands_agree_on_hash_and_parts_and_one_change_shows_in_its_part()
    {
        SimWorld a = Match.World(), b = Match.World();
        foreach (SimWorld w in new[] { a, b })
        {
            // Both worlds get the same commands in the same order.
            w.queue_command(0, Move(w.units[2], 60, 60));
            w.queue_command(1, Move(w.units[5], 66, 60));
        }
        for (int t = 0; t < 200; t++)
        {
            a.step(); b.step();
            Assert.Equal(a.state_hash(), b.state_hash());
            // The part-by-part diff must be empty on every tick, not only at the end.
            Assert.Empty(LockstepDiag.diff(LockstepDiag.parts(a), LockstepDiag.parts(b)));
        }
        // Only world b changes: one unit loses 1 HP.
        b.units[2].hp -= 1;
        Assert.NotEqual(a.state_hash(), b.state_hash());
        // The diff names just the part that holds the changed unit.
        Assert.Equal(["Units"], LockstepDiag.diff(LockstepDiag.parts(a), LockstepDiag.parts(b)));
    }

    [Fact]
    public void A_saved_state_loads_into_a_fresh_world_and_a_clone_steps_as_the_original()
    {
        SimWorld w = Match.World();
        w.queue_command(0, Move(w.units[2], 60, 60));
        for (int t = 0; t < 40; t++) w.step();
        // Array keys load with their contents, so each finds its value again.
        w.players[0].stats[GdArray.Of(1L)] = 2L;
        w.players[0].stats[GdArray.Of(2L)] = 3L;
        byte[] bytes = WorldState.save(w);
        // The state loads into a freshly built world.
        var (loaded, err) = WorldState.load(Match.World(), bytes);
        Assert.Equal("", err);
        // A newly built equal array finds its value in the loaded stats.
        Assert.Equal(3L, loaded.players[0].stats[GdArray.Of(2L)]);
        Assert.Equal((w.tick, w.state_hash()), (loaded.tick, loaded.state_hash()));
        SimWorld clone = WorldState.clone(w);
        // The same new command goes to all three worlds, and they must keep matching hashes for
        // 200 steps.
        foreach (SimWorld x in new[] { w, loaded, clone }) x.queue_command(1, Move(x.units[5], 66, 60));
        for (int t = 0; t < 200; t++)
        {
            w.step(); loaded.step(); clone.step();
            Assert.Equal(w.state_hash(), loaded.state_hash());
            Assert.Equal(w.state_hash(), clone.state_hash());
        }
        // Half the bytes fail with a "corrupt state" error and no world.
        var (none, cut) = WorldState.load(Match.World(), bytes[..(bytes.Length / 2)]);
        Assert.Null(none);
        Assert.StartsWith("corrupt state", cut);
        // Only 20 bytes get a different error, one that rejects the data as the wrong format.
        Assert.Equal((null, "not a SimTick state"), WorldState.load(Match.World(), bytes[..20]));
    }

    [Fact]
    public void A_reconnecting_slot_gets_its_resync_batch()
    {
        SimWorld w = Match.World();
        long keep = w.players[0].keep_id;
        // A research command for "tools" at slot 0's keep is queued and runs on the next step.
        w.queue_command(0, Cmd(E.research, (E.b, keep), ("tech", "tools")));
        w.step();
        var (batches, fixes) = SimResync.build(w, 0);
        // The first batch is the resync_complete message, which carries the slot's production
        // queues.
        var first = (GdDict)batches[0];
        Assert.Equal("resync_complete", first["type"]);
        var queue = Assert.Single(((GdArray)first["queues"]).Cast<GdDict>());
        // The single queue entry pairs the keep's id with the tech being researched.
        Assert.Equal((keep, "tools"), ((long)queue[A.db()], (string)queue[A.jI()]));
        Assert.Contains(batches.Cast<GdDict>(), m => Variant.S(m.Get("m", "")) == "st");
        // No node on this map, so nothing to correct (node fixes need the real string pool).
        Assert.Empty(fixes);
        // Slot 1 queued nothing, so its resync batch has no queues.
        Assert.Empty(((GdArray)((GdDict)SimResync.build(w, 1).Item1[0])["queues"]));
    }

    [Fact]
    public void Taking_the_last_keep_or_a_forfeit_ends_the_match_with_each_players_result()
    {
        SimWorld w = Match.World();
        SimUnit mine = w.units[2];
        var keep = (SimBuilding)w.entities[w.players[1].keep_id];
        w.queue_command(0, Move(mine, 102, 64));
        // The enemy soldier is sent away so it cannot stop the attack on the keep.
        w.queue_command(1, Move(w.units[5], 64, 10));
        Run(w, 400, () => w.visible_to_team(0, keep));
        w.queue_command(0, Cmd(E.attack, (E.ids, GdArray.Of(mine.id)), (E.tgt, keep.id)));
        // Up to 1500 steps are allowed for the soldier to destroy the keep and end the match.
        Run(w, 1500, () => w.finished);
        Assert.False(keep.alive);
        Assert.Equal((0L, "defeat_keep"), (w.winner_team, w.end_reason));
        GdDict info = LocalSimHost.EndInfoOf(w);
        // The end report's final hash equals the world's state hash at the end.
        Assert.Equal((0L, "defeat_keep", w.state_hash()), ((long)info["winner_team"], (string)info["reason"], (string)info["final_hash"]));
        var players = ((GdArray)info["players"]).Cast<GdDict>().ToList();
        // Slot 0 places first and is not defeated, and slot 1 places second and is defeated.
        Assert.Equal([(1L, false), (2L, true)], players.Select(p => ((long)p["placement"], (bool)p["defeated"])));
        // The loser's eliminated_tick is the tick the match ended on.
        Assert.Equal(w.tick, players[1]["eliminated_tick"]);

        SimWorld q = Match.World();
        // One step is enough for a queued forfeit from slot 1 to end the match.
        q.queue_command(1, Cmd(E.forfeit));
        q.step();
        Assert.Equal((true, 0L, E.quit), (q.finished, q.winner_team, q.end_reason));
        info = LocalSimHost.EndInfoOf(q);
        // The elimination order lists only slot 1.
        Assert.Equal([1L], ((GdArray)info["elimination_order"]).Cast<long>());
        Assert.Equal([(1L, false), (2L, true)], ((GdArray)info["players"]).Cast<GdDict>().Select(p => ((long)p["placement"], (bool)p["defeated"])));
    }
}
