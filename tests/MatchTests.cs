using Quavira.Sim.Godot;
using Quavira.Sim.Sim;
using Xunit;

public class MatchTests
{
    [Fact]
    public void A_world_from_the_shipped_data_steps_and_two_worlds_agree_every_tick()
    {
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
}
