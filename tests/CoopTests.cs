using System.Collections.Generic;
using System.Linq;
using Quavira.Sim.Godot;
using Quavira.Sim.Sim;
using Xunit;
using static ait.akl;

/// Co-op against the winter on the shipped map "frostwacht" (two wall sectors, a spawn each, a
/// watchtower over sector 0, the Oath Stone, a deep gold vein).
public class CoopTests
{
    static GdDict Coop(string diff = "normal", double speed = 1.0)
    {
        var s = Match.Setup();
        s["mode"] = "coop"; s["map"] = "frostwacht"; s["coop_difficulty"] = diff; s["winter_speed"] = speed;
        foreach (GdDict p in (GdArray)s["players"]) p["team"] = 0L;
        return s;
    }

    /// Steps to the tick, returning the messages of the events on the way.
    static List<GdDict> Step(SimWorld w, long until)
    {
        var msgs = new List<GdDict>();
        while (w.tick < until) { w.step(); foreach (GdDict e in w.take_events()) msgs.Add((GdDict)e["msg"]); }
        return msgs;
    }

    static List<GdDict> Of(List<GdDict> msgs, string kind, string key = null) =>
        msgs.Where(m => Variant.S(m.Get(key ?? cX(), "")) == kind).ToList();

    static List<SimUnit> Choir(SimWorld w, string key = null) =>
        w.units.Where(u => u.alive && u.owner == SimWorld.CHOIR_OWNER && (key == null || u.type_key == key)).ToList();

    [Fact]
    public void Each_coop_difficulty_builds_its_winter_and_seasons_run_at_the_winter_speed()
    {
        foreach (string d in MatchMode.COOP_DIFFICULTIES)
        {
            SimWorld w = Match.World(Coop(d));
            Assert.True(w.winter.enabled && w.winter.pale.enabled());
            // The difficulty row scales the choir, and the first song lands at 20 s times the row's time_mult.
            Assert.Equal(d == "leicht" ? 0.75 : d == "schwer" ? 1.25 : d == "albtraum" ? 1.5 : 1.0, w.winter.unit_mult);
            Assert.Equal(20.0 * SimWinter.coop_time_mult(w.winter.coop_cfg, d), Variant.Float(((GdDict)w.winter.waves[0])[hS()]));
        }
        SimWorld slow = Match.World(Coop()), fast = Match.World(Coop(speed: 3.0));
        Step(slow, 400);
        List<GdDict> ev = Step(fast, 400);
        // The winter begins at 60 s: tick 1200 at speed 1, tick 400 at speed 3.
        Assert.Equal(0, slow.winter.season_index);
        Assert.Equal(1, fast.winter.season_index);
        Assert.Equal("Winter", Variant.S(Of(ev, "season").Single()["season"]));
    }

    [Fact]
    public void Songs_land_on_schedule_and_the_choir_marches_on_the_keeps_and_fights()
    {
        SimWorld w = Match.World(Coop());
        long at = w.winter.at_tick(20);
        Step(w, at - 1);
        Assert.Empty(Choir(w));
        double hp = w.units.Concat<SimEntity>(w.buildings).Where(e => e.owner < 2).Sum(e => e.hp);
        List<GdDict> ev = Step(w, at);
        GdDict wave = Of(ev, "wave").Single();
        Assert.Equal(0L, wave[Dp()]);
        Assert.Equal(Choir(w).Count, Variant.Int(wave[af()]));
        Assert.Equal(new long[] { 0, 1 }, Choir(w).Select(u => u.winter_sector).Distinct().OrderBy(s => s));
        // The next song is announced its 30 s lead ahead.
        Assert.Equal(w.winter.at_tick(50), Variant.Int(Of(ev, "wave_announce").Single()[hr()]));
        Dictionary<long, double> y0 = Choir(w).ToDictionary(u => u.id, u => u.pos.y);
        Step(w, at + 300);
        // From the north spawns towards the keeps in the south, then into the players.
        Assert.All(Choir(w).Where(u => y0.ContainsKey(u.id)), u => Assert.True(u.pos.y > y0[u.id] + 20));
        Assert.True(w.units.Concat<SimEntity>(w.buildings).Where(e => e.owner < 2 && e.alive).Sum(e => e.hp) < hp);
    }

    [Fact]
    public void The_pale_king_and_a_mid_boss_act_as_configured_and_the_choir_adapts_and_is_supported()
    {
        SimWorld w = Match.World(Coop());
        SimWinter wi = w.winter;
        Step(w, wi.at_tick(20) + SimChoirSupport.AURA_SCAN);
        // The watchtower over sector 0 draws one ram there, paid for with thralls.
        Assert.Equal(new long[] { 0 }, Choir(w, "chorus_ram").Select(u => u.winter_sector));
        Assert.Equal(1, wi.adapt.rams_added);
        // Each song's banner lifts the thralls around it.
        SimUnit banner = Choir(w, "chorus_banner")[0];
        SimUnit near = Choir(w, "chorus_thrall").First(u => u.pos.distance_to(banner.pos) < 10);
        Assert.Equal(0.8, wi.support.armor_mult(near));
        Assert.Equal(1.1, wi.support.speed_mult(near));

        // The King's first song (song 7), planned as the winter plans its songs, lands and brings him.
        long k = wi.pale.songs.Keys().Select(Variant.Int).Min();
        GdDict song = SimWinter.coop_wave(wi.coop_cfg, "normal", 2, k, w.match_seed, false);
        wi.pale.decorate(song, k);
        Assert.Equal(1L, ((GdDict)song[aS()])[wi.pale.cfg.Get(en(), Xl())]);
        wi._send(k, song);
        SimUnit king = wi.pale._unit(wi.pale.king_id);
        Assert.Equal(1600, king.max_hp);
        List<long> heralds = wi.pale.heralds.ToList();
        Assert.Equal(2, heralds.Count);
        // Felled before his final song he withdraws, and his heralds go with him.
        w.kill(king, 0);
        Step(w, w.tick + 1);
        Assert.Equal(1, wi.pale.retreats);
        Assert.DoesNotContain(Choir(w, "chorus_herald"), u => heralds.Contains(u.id));

        // The mother sings on note 5 (song 4); her spawn reads the map's spawns' sector under a
        // plain name (README), so she is placed as spawn places her. Every 2 s she lays a cocoon
        // that splits into 2 reavers.
        Assert.Equal("chorus_mother", Variant.S(SimMidBosses.song_boss(wi.coop_cfg, "normal", 4)["unit"]));
        Assert.Empty(SimMidBosses.song_boss(wi.coop_cfg, "normal", 3));
        SimUnit mother = w.spawn_unit(SimWorld.CHOIR_OWNER, "chorus_mother", banner.pos);
        wi.mid._register(mother);
        long reavers = Choir(w, "chorus_reaver").Count;
        List<GdDict> ev = Step(w, w.tick + wi.at_tick(4) + 1);
        Assert.Single(Of(ev, "cocoon", "t"));
        Assert.Equal(reavers + 2, Choir(w, "chorus_reaver").Count);
    }

    [Fact]
    public void The_oath_host_the_dawn_ride_and_the_deep_horror_run_on_the_map_that_has_them()
    {
        SimWorld w = Match.World(Coop());
        // The Oath Stone stands where the map puts it; a player unit near it wakes its two wards,
        // which with the moor wear it down.
        SimOathHost oh = w.oath_host;
        Assert.Equal(w.map.oath_stone, oh.stone_cell);
        Assert.Single(Of(Step(w, 1), bO()));
        SimUnit pike = w.spawn_unit(0, "pike", oh.stone + new Vec2(3, 0));
        Step(w, 21);
        Assert.Equal(2, oh.wards.Count(u => u.alive && u.owner == SimWorld.CHOIR_OWNER));
        Assert.True(pike.hp < pike.max_hp);
        // The oath dismisses the wards and raises the host: two pikes at 1.5 times their hp.
        oh.summon(0, false);
        Assert.Empty(oh.wards);
        Assert.All(oh.host, u => Assert.Equal((252L, 90.0), (u.owner, u.max_hp)));
        Assert.Equal(2, oh.host.Count);

        // The veins open once the first song has landed: the map's three gold nodes, spread.
        Assert.False(w.deep.open);
        List<GdDict> ev = Step(w, w.winter.at_tick(20));
        Assert.Single(Of(ev, "vein_opened", "cmd"));
        GdDict node = (GdDict)w.nodes[w.deep.vein_of.Keys()[0]];
        Assert.Equal(500.0, Variant.Float(node[CJ()]));
        // Mining there stirs the deep; at its unrest cap it erupts after the lead and the horror wakes.
        w.deep.on_mined(node, 40);
        Step(w, w.tick + w.tick_rate + 1);
        Assert.Equal("deep_horror", w.deep.demon().type_key);
        Assert.Equal(251L, w.deep.demon().team);

        // The King in sight of a keep brings the dawn ride: 10 troops, 5 riders per house.
        long k = w.winter.pale.songs.Keys().Select(Variant.Int).Min();
        w.winter.pale.on_song(k, SimWinter.coop_wave(w.winter.coop_cfg, "normal", 2, k, w.match_seed, false));
        ev = Step(w, w.tick + 10);
        Assert.Equal("wounded", w.dawn.trigger);
        Assert.Equal(new long[] { 0, 0, 0, 0, 0, 1, 1, 1, 1, 1 }, w.dawn.riders.Select(u => u.owner));
        Assert.Single(Of(ev, "dawn_ride", "kind"));
    }

    [Fact]
    public void A_map_without_winter_spawns_or_an_oath_stone_gives_coop_no_songs_and_no_oath()
    {
        GdDict s = Coop();
        s["map"] = "schussfeld";
        SimWorld w = Match.World(s);
        Assert.False(w.winter.enabled || w.oath_host.enabled);
        Step(w, w.winter.at_tick(20) + 1);
        Assert.Empty(Choir(w));
    }

    [Fact]
    public void Coop_ends_in_defeat_when_every_keep_falls_and_in_victory_when_the_king_falls_for_good()
    {
        SimWorld w = Match.World(Coop());
        SimBuilding[] keeps = w.players.Select(p => (SimBuilding)w.entities[p.keep_id]).ToArray();
        w.kill(keeps[0], SimWorld.CHOIR_OWNER);
        Step(w, w.tick + 1);
        // One keep down: its player is out, the team holds.
        Assert.True(w.players[0].defeated && !w.finished);
        w.kill(keeps[1], SimWorld.CHOIR_OWNER);
        Step(w, w.tick + 1);
        Assert.True(w.finished);
        Assert.Equal(SimWorld.CHOIR_OWNER, w.winner_team);
        GdDict r = w.coop_result();
        Assert.Equal((false, "normal", false), ((bool)r["won"], (string)r["difficulty"], (bool)r["endless"]));

        w = Match.World(Coop());
        SimPaleKing pale = w.winter.pale;
        pale.on_song(pale.final_k, SimWinter.coop_wave(w.winter.coop_cfg, "normal", 2, pale.final_k, w.match_seed, false));
        Step(w, w.winter.at_tick(20) + 1);
        w.kill(pale._unit(pale.king_id), 0);
        Step(w, w.tick + 1);
        // His final fall takes the whole choir with him and ends the songs; the match ends 1 s later.
        Assert.Empty(Choir(w));
        Assert.False(w.winter.enabled || w.finished);
        Step(w, w.tick + w.tick_rate);
        Assert.True(w.finished);
        Assert.Equal(w.players[0].team, w.winner_team);
        Assert.True((bool)w.coop_result()["won"]);
    }

    [Fact]
    public void Endless_drops_the_king_and_short_watch_brings_his_final_song_and_bigger_armies_sooner()
    {
        GdDict s = Coop();
        s["coop_endless"] = true;
        SimWorld endless = Match.World(s);
        Assert.False(endless.winter.pale.enabled());
        Assert.False(endless.dawn.enabled);
        Assert.True(endless.winter.enabled && (bool)endless.coop_result()["endless"]);

        s = Coop();
        s["coop_short_watch"] = true;
        SimWorld sw = Match.World(s), plain = Match.World(Coop());
        // Seven songs instead of ten, the 7th being the final one.
        Assert.Equal((9L, 6L), (plain.winter.pale.final_k, sw.winter.pale.final_k));
        long Army(SimWorld x) => ((GdDict)((GdDict)x.winter.waves[1])[aS()]).Values().Sum(Variant.Int);
        Assert.True(Army(sw) > Army(plain));
    }

    [Fact]
    public void Outside_coop_the_choir_difficulty_and_the_winter_hardness_take_effect()
    {
        GdDict s = Match.Setup();
        s["map"] = "frostwacht"; s["choir"] = "schwer"; s["winter_speed"] = 9.0;
        SimWorld w = Match.World(s);
        Assert.Null(w.winter.pale);
        // The listed song at 180 s (20 s at speed 9) brings four thralls per sector, 1.25 times as hardy.
        Step(w, 400);
        Assert.Equal(8, Choir(w, "chorus_thrall").Count(u => u.max_hp == 50.0));
        foreach (var (hardness, stage) in new[] { ("mild", 2L), ("", 3L) })
        {
            GdDict h = Match.Setup();
            h["winter_hardness"] = hardness;
            SimSnow snow = Match.World(h).snow;
            Assert.Equal((hardness == "" ? "normal" : hardness, stage), (snow.hardness, snow.max_stage));
        }
        GdDict off = Match.Setup();
        off["winter_hardness"] = on();
        Assert.False(Match.World(off).snow.enabled);
    }
}
