using Quavira.Sim.Godot;
using Quavira.Sim.Sim;
using Xunit;

public class KingsModesTests
{
    /// A King's Battle lobby of n players on the shipped map; player 1 picked a hero but flies a dragon.
    static GdDict KbSetup(int n)
    {
        var s = Match.Setup(); s["mode"] = "kings_battle";
        var ps = new GdArray();
        for (long i = 0; i < n; i++) ps.Add(new GdDict { ["team"] = i % 2, ["house"] = ait.akl.Uc(), ["name"] = "P" + i });
        ((GdDict)ps[1])["hero"] = "varn";
        s["players"] = ps;
        return s;
    }

    static GdArray Step(SimWorld w, int n = 1) { var ev = new GdArray(); for (int i = 0; i < n; i++) { w.step(); ev.AddRange(w.take_events()); } return ev; }
    /// Steps until done (at most two minutes of play) and gives the events on the way.
    static GdArray Until(SimWorld w, System.Func<bool> done) { var ev = new GdArray(); for (int i = 0; i < 2400 && !done(); i++) ev.AddRange(Step(w)); Assert.True(done()); return ev; }
    static GdDict Msg(GdArray ev, string cls) { foreach (GdDict e in ev) { var m = (GdDict)e["msg"]; if (G.S(m.get(NT.class_, "")) == cls) return m; } return null; }
    static void KillThreat(SimWorld w, KingsBattle.Call c, long by) { foreach (long id in c.threat) w.kill(w.entities.get(id, null) as SimEntity, by); }

    [Fact]
    public void Kings_battle_seats_pilots_runs_lanes_calls_and_ends_with_its_result()
    {
        SimWorld w = Match.World(KbSetup(5));
        KingsBattle kb = w.kings;
        // Four pilots (the cap) on team 0, then the two kings' castles named from the rules.
        Assert.Equal(6, w.players.Count);
        Assert.Equal(4, kb.pilot_count());
        Assert.All(w.players.GetRange(0, 4), p => Assert.Equal(0, p.team));
        Assert.Equal(("Aldra", 0L), (w.players[4].display_name, w.players[4].team));
        Assert.Equal(("Brannock", 1L), (w.players[5].display_name, w.players[5].team));
        Assert.Equal("", w.players[1].hero);
        Assert.All(kb.pilots, pi => Assert.False(pi.hero));
        // Both kings step out boosted over their unit: six times the hit points, 2.5 times the damage.
        GdDict kdef = (GdDict)w.data.units["king"];
        foreach (long side in new[] { KingsBattle.SIDE_A, KingsBattle.SIDE_B })
        {
            SimUnit k = kb.king_unit(side);
            Assert.Equal(6 * G.F(kdef["max_hp"]), k.max_hp);
            Assert.Equal(2.5 * G.F(((GdDict)kdef["battle"])[ait.akl.be()]), G.F(k.attack[ait.akl.be()]));
        }
        Assert.Equal(3, kb.lanes.Count);

        // A wave marches every lane from both castles; then the first call to battle opens.
        GdArray ev = Until(w, () => kb.waves_sent > 0);
        ev.AddRange(Step(w, 2));
        for (long li = 0; li < 3; li++)
            foreach (long side in new[] { KingsBattle.SIDE_A, KingsBattle.SIDE_B })
                Assert.Contains(kb.tracks, t => t.lane == li && t.side == side && t.role == KingsBattle.ROLE_TROOP);
        Assert.NotNull(Msg(ev, NT.KB_WAVE));
        ev.AddRange(Until(w, () => kb.calls.Count > 0));
        GdDict call = Msg(ev, NT.KB_CALL);
        Assert.Equal(KC.CALL_CAPTAIN, call[NT.kind]);

        // Pilot 0 flies its dragon to the call and cuts the threat down: the call is answered, and
        // Progression levels the pilot up and grows its dragon.
        KingsBattle.Call c = kb.calls[0];
        SimUnit d = kb.pilot_unit(kb.pilot_of(0));
        double hp0 = d.max_hp;
        w.ai.order_move(d, c.pos);
        Until(w, () => d.pos.distance_to(c.pos) <= 10);
        KillThreat(w, c, 0);
        ev = Until(w, () => !kb.calls.Contains(c));
        Assert.Equal(true, Msg(ev, NT.KB_CALL_END)[NT.answered]);
        Assert.Equal((1L, 1L), (kb.calls_answered, kb.pilot_of(0).calls));
        Assert.True(kb.morale() > 0);
        Assert.Equal(2, w.prog.level_of(0));
        Assert.True(d.max_hp > hp0);

        // Rallies are for hero pilots; a dragon pilot's is refused with its reason.
        w.queue_command(0, new GdDict { [E.t] = E.king_rally, [E.tgt] = kb.keep_a });
        Assert.Contains(Step(w), e => G.S(((GdDict)((GdDict)e)["msg"]).get("error", "")) == KT.RALLY_NOT_HERO);

        // B's king falls: King's Battle's victory check ends the match for side A.
        w.kill(kb.king_unit(KingsBattle.SIDE_B), 0);
        Step(w);
        Assert.True(w.finished);
        GdDict r = kb.result();
        Assert.Equal(0L, r[NT.winner]);
        Assert.Equal(KT.KO_KING, r[NT.reason]);
        Assert.Equal(1L, r[NT.calls_answered]);
        GdArray pl = (GdArray)r[NT.pilots];
        Assert.Equal(4, pl.Count);
        Assert.Equal(1L, ((GdDict)pl[0])[NT.calls]);
        Assert.Equal(2L, ((GdDict)pl[0])[ait.akl.eT()]);
    }

    [Fact]
    public void A_hero_pilot_fields_its_hero_rallies_it_and_gets_it_back_after_a_fall()
    {
        GdDict s = KbSetup(2);
        ((GdDict)((GdArray)s["players"])[1])[KC.K_PILOT_KIND] = KC.K_HERO;
        SimWorld w = Match.World(s);
        KingsBattle kb = w.kings;
        KingsBattle.Pilot pi = kb.pilot_of(1);
        SimUnit h = kb.pilot_unit(pi);
        Assert.True(pi.hero);
        Assert.Equal(("varn", "soldier"), (w.players[1].hero, h.type_key));
        Assert.Same(h, w.versus.heroes.hero_of(1));

        // A rally puts the hero 4 behind one of A's towers in the shipped waves, toward A's keep, at
        // once and starts its cooldown.
        Until(w, () => kb.rally_points().Count > 0);
        SimEntity pt = kb.rally_points()[0];
        w.queue_command(1, new GdDict { [E.t] = E.king_rally, [E.tgt] = pt.id });
        GdDict m = Msg(Step(w), NT.KB_RALLY);
        Assert.Equal((h.id, pt.id, 1L), (m[NT.id], m[NT.target], pi.rallies));
        Assert.True(h.pos.distance_to(new Vec2(G.F(m[NT.x]), G.F(m[NT.y]))) < 0.5);
        Assert.InRange(h.pos.distance_to(pt.pos), 3.0, 5.0);
        w.queue_command(1, new GdDict { [E.t] = E.king_rally, [E.tgt] = pt.id });
        Assert.Contains(Step(w), e => G.S(((GdDict)((GdDict)e)["msg"]).get("error", "")) == KT.RALLY_COOLDOWN);

        // A fallen hero is revived at A's keep after the respawn delay.
        w.kill(h, kb.slot_b);
        Until(w, () => kb.pilot_unit(pi) is SimUnit r && r != h);
        Assert.Equal(1L, pi.deaths);
    }

    [Fact]
    public void Crown_war_seats_two_sides_and_two_kings_and_refuses_a_map_without_its_block()
    {
        // Twelve lobby entries on teams 0, 1 and 2, every one with a hero.
        var cfgs = new GdArray();
        for (long i = 0; i < 12; i++) cfgs.Add(new GdDict { [ait.akl.bp()] = i % 3, [ait.akl.Er()] = "varn" });
        GdArray all = CrownWar.with_kings(Repo.Data, cfgs);
        // Ten pilots (the default cap), any team past 1 on side 1, no heroes; then the two kings.
        Assert.Equal(12, all.Count);
        for (int i = 0; i < 10; i++)
        {
            GdDict p = (GdDict)all[i];
            Assert.Equal(i % 3 == 0 ? 0L : 1L, p[ait.akl.bp()]);
            Assert.Equal("", p[ait.akl.Er()]);
        }
        string[] roles = { ait.akl.dB(), ait.akl.db() }, names = { "Kronwacht", "Eisenhain" };
        for (int s = 0; s < 2; s++)
        {
            GdDict k = (GdDict)all[10 + s];
            Assert.Equal((long)(10 + s), k[ait.akl.bP()]);
            Assert.Equal((long)s, k[ait.akl.bp()]);
            Assert.Equal(names[s], k[ait.akl.l()]);
            Assert.Equal(ait.akl.aEL() + roles[s], k[ait.akl.aCK()]);
        }

        // Through the world the mode builds a Crown War, whose layout needs the map's block for it.
        GdDict setup = Match.Setup(); setup["mode"] = ait.akl.fc();
        var (w, err) = LockstepSetup.build_world(Repo.Data, setup);
        Assert.Null(w);
        Assert.Equal(ait.akl.aet(), err);
    }

    [Fact]
    public void Crown_war_sends_waves_along_its_lane_takes_set_ai_and_ends_with_its_result()
    {
        // Schussfeld with a Crown War block of its own: both keeps' cells and one lane between them.
        var data = Quavira.Sim.Shared.GameData.load_dir(Repo.DataDir);
        GdDict Keep(long x) => new() { [ait.akl.Ct()] = GdArray.Of(x, 32L) };
        ((GdDict)data.maps["schussfeld"])[ait.akl.fc()] = new GdDict {
            [ait.akl.aeT()] = new GdDict { [ait.akl.dB()] = Keep(8), [ait.akl.db()] = Keep(56) },
            [ait.akl.es()] = GdArray.Of(new GdDict { [ait.akl.aC()] = GdArray.Of(GdArray.Of(14L, 32L), GdArray.Of(50L, 32L)) }) };
        GdDict s = Match.Setup(); s["mode"] = ait.akl.fc();
        ((GdDict)((GdArray)s["players"])[1])[ait.akl.bp()] = 1L;
        var (w, err) = LockstepSetup.build_world(data, s);
        Assert.Equal("", err);
        CrownWar cw = w.crown;
        // One pilot a side on its dragon, and each side's king out before its keep.
        Assert.Equal((1, 0L, 1L), (cw.lanes.Count, cw.side_of(0), cw.side_of(1)));
        Assert.All(cw.pilots, pi => Assert.Equal("dragon", cw.dragon_of(pi).type_key));
        Assert.Equal(("king", "king"), (cw.king_unit(0).type_key, cw.king_unit(1).type_key));

        // The first wave: two soldiers a side march the lane toward each other.
        GdArray ev = Until(w, () => cw.waves_sent > 0);
        Assert.Contains(ev, e => G.S(((GdDict)((GdDict)e)["msg"]).get(ait.akl.cX(), "")) == ait.akl.aEn());
        Step(w, 100);
        Assert.Equal((2L, 2L, 4), (cw.spawned[0], cw.spawned[1], cw.tracks.Count));
        Assert.All(cw.tracks, t => Assert.True(cw.lane_t(cw.lanes[0], ((SimUnit)w.entities[t.id]).pos) is double at && (t.side == 0 ? at > 0.2 : at < 0.8)));

        // The AI toggle takes seat 0 over: its pilot turns bot at the default level and works the lane;
        // handed back, the human seat drops the level again.
        w.queue_command(0, new GdDict { [E.t] = ait.akl.Nj(), [ait.akl.ib()] = true });
        Step(w, 20);
        CrownWar.Pilot p0 = cw.pilot_of(0);
        Assert.Equal((true, ait.akl.Fv(), true), (p0.ai, p0.ai_level, w.players[0].ai_takeover));
        Assert.True(cw.ai_states[CrownWar.AI_LANE] > 0);
        w.queue_command(0, new GdDict { [E.t] = ait.akl.Nj(), [ait.akl.ib()] = false });
        Step(w);
        Assert.Equal((false, ""), (p0.ai, p0.ai_level));

        // B's king falls: the victory check ends the match for side A, and the result tells it.
        w.kill(cw.king_unit(CrownWar.SIDE_B), 0);
        Step(w);
        GdDict r = cw.result();
        Assert.Equal((true, 0L, ait.akl.aEz()), (w.finished, r[ait.akl.acL()], r[ait.akl.aCq()]));
        Assert.Equal((1L, 2), (r[ait.akl.Sb()], ((GdArray)r[ait.akl.aeC()]).Count));
        Assert.Equal(new object[] { 2L, 2L }, (GdArray)r[ait.akl.aeE()]);
    }

    [Fact]
    public void The_lobby_rules_for_the_king_modes_agree_with_the_world()
    {
        GdDict s = KbSetup(6);
        s["ai_takeover"] = true;
        string mode = G.S(s["mode"]);
        SimWorld w = Match.World(s);
        Assert.True(MatchMode.is_kings_battle(mode));
        Assert.NotNull(w.kings);
        Assert.False(MatchMode.is_crown_war(mode));
        Assert.Null(w.crown);
        Assert.Equal("King's Battle", MatchMode.label(mode));
        // No AI takes over a seat, whatever the lobby asked.
        Assert.False(MatchMode.ai_takeover(s));
        Assert.All(w.players, p => Assert.False(p.ai_takeover));
        // No team layout: the lobby seats at most KB_MAX_PILOTS, and so does the world, all on one team.
        Assert.Empty(MatchMode.team_sizes(mode));
        Assert.Equal(MatchMode.KB_MAX_PILOTS, w.kings.pilot_count());
        for (long slot = 0; slot < w.players.Count; slot++)
            Assert.Equal(slot >= MatchMode.KB_MAX_PILOTS, MatchMode.is_sim_king(w, slot));

        // Crown War's lobby rules; its world for "crown_war" needs the real string pool (README).
        Assert.True(MatchMode.is_crown_war("crown_war"));
        Assert.False(MatchMode.ai_takeover(new GdDict { ["mode"] = "crown_war" }));
        Assert.Equal("Kronstein-Krieg", MatchMode.label("crown_war"));
        Assert.Empty(MatchMode.team_sizes("crown_war"));
    }

    [Fact]
    public void Kings_battle_victory_goes_by_keeps_kings_and_pilots()
    {
        (long, string) End(System.Action<SimWorld, KingsBattle> act)
        {
            SimWorld w = Match.World(KbSetup(2));
            act(w, w.kings);
            Step(w);
            return w.finished ? (w.winner_team, w.end_reason) : (-9, "");
        }
        Assert.Equal((-9, ""), End((w, kb) => { }));
        Assert.Equal((0, KT.KO_KEEP), End((w, kb) => w.kill(kb.keep_of(KingsBattle.SIDE_B), 0)));
        Assert.Equal((1, KT.KO_KING_LOST), End((w, kb) => w.kill(kb.king_unit(KingsBattle.SIDE_A), kb.slot_b)));
        Assert.Equal((1, KT.KO_KEEP_LOST), End((w, kb) => w.kill(kb.keep_of(KingsBattle.SIDE_A), kb.slot_b)));
        Assert.Equal((1, KT.KO_T_SURV), End((w, kb) => { w.forfeit(0, E.quit); w.forfeit(1, E.quit); }));
    }

    [Fact]
    public void A_call_cleared_with_no_pilot_near_is_held_not_answered()
    {
        SimWorld w = Match.World(KbSetup(2));
        KingsBattle kb = w.kings;
        Until(w, () => kb.calls.Count > 0);
        KingsBattle.Call c = kb.calls[0];
        KillThreat(w, c, kb.slot_a);
        GdArray ev = Until(w, () => !kb.calls.Contains(c));
        GdDict end = Msg(ev, NT.KB_CALL_END);
        Assert.Equal((false, true), ((bool)end[NT.answered], (bool)end[NT.over]));
        Assert.Equal((0L, 1L), (kb.calls_answered, kb.calls_held));
        Assert.Equal(0.0, kb.morale());
        Assert.Equal(1, w.prog.level_of(0));
    }
}
