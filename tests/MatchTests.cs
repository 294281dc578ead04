using Quavira.Sim.Godot;
using Quavira.Sim.Sim;
using Xunit;

public class MatchTests
{
    /// A two-player match on the shipped map, as a lobby hands it to the host.
    public static GdDict Setup(long seed = 5) => new()
    {
        ["mode"] = "1v1", ["map"] = "schussfeld", ["seed"] = seed,
        ["human_resources"] = GdArray.Of(
            new GdDict { ["slot"] = 0L, ["team"] = 0L, ["house"] = ait.akl.Uc() },
            new GdDict { ["slot"] = 1L, ["team"] = 1L, ["house"] = ait.akl.UD() }),
    };

    public static SimWorld World(GdDict setup = null)
    {
        var (w, err) = LockstepSetup.build_world(Repo.Data, setup ?? Setup());
        Assert.Equal("", err);
        return w;
    }

    [Fact]
    public void A_world_from_the_shipped_data_steps_and_two_worlds_agree_every_tick()
    {
        SimWorld a = World(), b = World();
        Assert.Equal(2, a.players.Count);
        for (int i = 1; i <= 100; i++)
        {
            a.step(); b.step();
            Assert.Equal(i, a.tick);
            Assert.Equal(a.state_hash(), b.state_hash());
        }
        Assert.False(a.finished);
    }
}
