/*
 * Worlds are built from the shipped data through the Match helper. The first test steps two worlds
 * from the same default setup side by side and compares their state hashes every tick. The second
 * builds skirmish lobbies: a 2v2 on vierfeld, a refused ffa3 on schussfeld and a coop on
 * frostwacht.
 */
using Quavira.Sim.Godot;
using Quavira.Sim.Sim;
using Xunit;

public class MatchTests
{
    [Fact]
    public void A_world_from_the_shipped_data_steps_and_two_worlds_agree_every_tick()
    {
        // Both use Match.Setup's seed 5, so any drift shows as differing hashes at the first tick
        // it happens.
        SimWorld a = Match.World(), b = Match.World();
        Assert.Equal(2, a.players.Count);
        for (int i = 1; i <= 100; i++)
        {
            a.step(); b.step();
            Assert.Equal(i, a.tick);
            Assert.Equal(a.state_hash(), b.state_hash());
        }
        Assert.False(a.finished);
    }

    [Fact]
    public void A_2v2_plays_on_the_four_start_map_and_a_map_refuses_a_roster_it_has_no_starts_for()
    {
        MatchMode.shared_data ??= Repo.Data;
        GdDict Lobby(string mode, string map, long coop = 3) => MatchMode.skirmish_lobby(mode, ait.akl.Uc(), "normal", map, GdArray.Of(ait.akl.UD()), 5, coop);
        SimWorld w = Match.World(Lobby("2v2", "vierfeld"));
        Assert.Equal([0L, 0L, 1L, 1L], w.players.Select(p => p.team));
        foreach (SimPlayer p in w.players)
            Assert.Equal((Vec2i)w.map.starts[p.slot], Assert.IsType<SimBuilding>(w.entities[p.keep_id]).cell);
        for (int i = 0; i < 20; i++) w.step();
        Assert.DoesNotContain(w.players, p => p.defeated);
        // A refused lobby gives a null world together with its error text.
        Assert.Equal((null, "unsupported_roster"), LockstepSetup.build_world(Repo.Data, Lobby("ffa3", "schussfeld")));
        // Coop may leave starts empty, as the lobby offers it.
        Match.World(Lobby("coop", "frostwacht", 1));
    }
}
