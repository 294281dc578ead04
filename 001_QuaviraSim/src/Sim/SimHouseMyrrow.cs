using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

/// <summary>Myrrow — the incense cloisters. Its learning comes cheaper: every tech it researches
/// costs a share less.</summary>
public class SimHouseMyrrow : SimHouseMechanic
{
    public override string house => ait.akl.Ud();
    public override HouseHook hooks => HouseHook.TechCost;

    public override GdDict tech_cost(string key, GdDict cost)
    {
        double m = cfg_f("myrrow_tech_cost_mult", 0.9);
        // A new dict, because cost is the tech's shared data entry; e.g. 150 gold at 0.9 gives 135.
        GdDict o = new();
        foreach (object k in cost.keys()) o[k] = G.roundf(G.F(cost[k]) * m);
        return o;
    }
}
