using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

/// <summary>Hollin — the holly march. Its fighting units muster hardier: each one spawns with more
/// hit points; workers and carts do not.</summary>
public class SimHouseHollin : SimHouseMechanic
{
    public override string house => ait.akl.Uf();
    public override HouseHook hooks => HouseHook.Spawn;

    public override void on_spawn(SimUnit u)
    {
        if (u.is_worker || u.is_cart) return;
        double k = cfg_f("hollin_spawn_hp_mult", 1.1);
        // The hp fraction the unit spawned with is kept: 100 of 100 at 1.1 becomes 110 of 110.
        u.max_hp *= k;
        u.hp = G.minf(u.hp * k, u.max_hp);
    }
}
