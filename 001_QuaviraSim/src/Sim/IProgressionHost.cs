using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

/// <summary>The mode (CrownWar, KingsBattle) that Progression levels players and deploys summons
/// through.</summary>
public interface IProgressionHost
{
    SimUnit prog_unit(long slot);
    bool prog_hp_real(long slot);
    string prog_kind(SimEntity e);
    Vec2 prog_home(long slot);
    long prog_lanes(long slot);
    long prog_room(long slot);
    string prog_deploy(Progression.Summon s);
}
