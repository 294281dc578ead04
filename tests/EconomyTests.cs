using System.Collections.Generic;
using System.Linq;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using Quavira.Sim.Sim;
using Xunit;
using A = ait.akl;

/// Start resources, production and the stock a player is sent.
public class EconomyTests
{
    [Fact]
    public void The_start_resource_summary_names_each_resource_with_an_amount()
    {
        // Amounts snap to steps of 50; resources at 0 are left out.
        var values = new GdDict { ["food"] = 200L, ["timber"] = 0L, ["ore"] = 137.0, ["gold"] = -5L };
        Assert.Equal(string.Join(A.acS(), G.fmt(A.acR(), "food", 200L), G.fmt(A.acR(), "ore", 150L)), StartResources.summary(values, Repo.Data));
        Assert.Equal(A.acr(), StartResources.summary(new GdDict { ["food"] = 0L, ["timber"] = 0L, ["ore"] = 0L, ["gold"] = 0L }, Repo.Data));
    }

    /// A worker sent to gather at a node on "kornfeld" for the ticks given; the stock's food and
    /// the node's amount before and after.
    static (double stock0, double stock1, double node0, double node1) Harvest(GameData data, int ticks)
    {
        GdDict setup = Match.Setup();
        setup["map"] = "kornfeld";
        var (w, err) = LockstepSetup.build_world(data, setup);
        Assert.Equal("", err);
        SimUnit worker = w.units[0];
        var node = (GdDict)w.nodes[2L];
        double stock0 = w.players[0].stock("food"), node0 = Variant.Float(node[A.CJ()]);
        w.queue_command(0, new GdDict { [E.t] = E.gather, [E.ids] = GdArray.Of(worker.id), [A.mt()] = 2L });
        for (int i = 0; i < ticks; i++) w.step();
        Assert.Equal((SimUnit.Order.GATHER, 2L), (worker.order, worker.gather_node));
        return (stock0, w.players[0].stock("food") + worker.carry, node0, Variant.Float(node[A.CJ()]));
    }

    [Fact]
    public void A_worker_harvests_a_node_and_its_stock_gains_what_the_node_loses_at_the_house_rate()
    {
        var (stock0, stock1, node0, node1) = Harvest(Repo.Data, 400);
        // Several loads went to the keep, each taken from the node.
        Assert.True(stock1 - stock0 >= 20);
        Assert.Equal(stock1 - stock0, node0 - node1, 6);

        // A house effect doubling food makes the same walk bring more in the same time.
        GameData data = GameData.load_dir(Repo.DataDir);
        ((GdDict)data.houses[A.Uc()])["house_effects"] = GdArray.Of(new GdDict { ["stat"] = "produces_food", ["value"] = 2.0 });
        var (boosted0, boosted1, _, _) = Harvest(data, 400);
        Assert.True(boosted1 - boosted0 > stock1 - stock0);
    }

    [Fact]
    public void A_staffed_workshop_reports_its_staff_and_the_stock_goes_out_when_it_changes()
    {
        // A house that turns out 2 cloth a cycle with one worker.
        GameData data = GameData.load_dir(Repo.DataDir);
        ((GdDict)data.buildings["house"])[A.Bn()] = new GdDict { [A.jN()] = 1L, [A.jq()] = 1.0, [A.jR()] = new GdDict { ["cloth"] = 2.0 } };
        data.goods["cloth"] = new GdDict();
        var (w, err) = LockstepSetup.build_world(data, Match.Setup());
        Assert.Equal("", err);
        var keep = (SimBuilding)w.entities[w.players[0].keep_id];
        SimBuilding house = w.place_building(0, "house", keep.cell + new Vec2i(6, 0), true);

        var status = new List<GdDict>();
        var stock = new List<(long tick, long cloth)>();
        while (w.tick < 120)
        {
            w.step();
            foreach (GdDict e in w.take_events())
            {
                var m = (GdDict)e["msg"];
                if (Variant.S(m.Get(A.cX(), "")) == A.jS()) status.Add(m);
                if (Variant.S(m.Get(A.cX(), "")) == A.jV() && Variant.Int(e["slot"]) == 0) stock.Add((w.tick, Variant.Int(((GdDict)m[A.jv()])["cloth"])));
            }
        }
        // Idle, then staffed (the worker walking there), then working: one message per change.
        Assert.Equal([(0L, 0L), (0L, 1L), (1L, 1L)], status.Select(m => (Variant.Int(m[A.jT()]), Variant.Int(m[A.jt()]))));
        Assert.All(status, m => Assert.Equal(house.id, m[A.db()]));
        Assert.Equal(G.fmt(A.jr(), A.jn(), 1L, 1L), house.prod_status);
        // The stock goes out at the first interval and then only when a cycle adds cloth.
        Assert.True(stock.Count >= 3);
        Assert.Equal(stock.Select((s, i) => 2L * i), stock.Select(s => s.cloth));
        Assert.Equal(0, stock[0].tick % w.bsys._stock_interval);
        // The same work order again keeps one place; any other order gives the place up.
        var worker = (SimUnit)w.entities[house.staff[0]];
        w.ai.order_work(worker, house);
        Assert.Single(house.staff);
        w.ai.order_move(worker, worker.pos);
        Assert.Empty(house.staff);
    }
}
