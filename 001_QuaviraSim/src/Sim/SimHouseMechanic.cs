using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

/// <summary>The hooks a house mechanic declares; SimHouses dispatches a hook only to the houses
/// that declare it.</summary>
[System.Flags]
public enum HouseHook
{
    Update = 1 << 0, Spawn = 1 << 1, Killed = 1 << 2, BuildingDone = 1 << 3, Tech = 1 << 4,
    DamageOut = 1 << 5, DamageIn = 1 << 6, Speed = 1 << 7, Stealth = 1 << 8, Command = 1 << 9,
    Place = 1 << 10, BuildRate = 1 << 11, TechCost = 1 << 12, TrapStep = 1 << 13,
}

/// <summary>One slot's house rules. SimHouses sets w and slot after creating it; every hook
/// answers as vanilla rules do until a house overrides it.</summary>
public abstract class SimHouseMechanic
{
    public SimWorld w;
    public long slot;
    public SimPlayer p => w.players[(int)slot];
    /// <summary>The house's key in houses.json (the player's house).</summary>
    public abstract string house { get; }
    public abstract HouseHook hooks { get; }
    /// <summary>An AI-run player (a bot, or a human the AI took over) uses the house's extras by
    /// itself.</summary>
    public bool auto_cast => p.ai_level != "" || p.ai_takeover;

    /// <summary>A number from this house's entry in houses.json, or def when it has none.</summary>
    public double cfg_f(string key, double def) => G.F(G.Dn(w.data.houses.get(house, GdDict.Empty)).get(key, def));
    public bool has_tech(string tech) => p.techs.has(tech);

    public virtual void setup() { }
    public virtual void update() { }
    public virtual void on_spawn(SimUnit u) { }
    public virtual void on_killed(SimEntity e, long killer_owner) { }
    public virtual void on_building_complete(SimBuilding b) { }
    public virtual void on_tech(string key) { }
    public virtual double outgoing_damage(SimEntity target, GdDict atk, long attacker_id, double amount) => amount;
    public virtual double incoming_damage(SimEntity target, GdDict atk, long attacker_id, long src_owner, double amount) => amount;
    public virtual double speed_mult(SimUnit u) => 1.0;
    public virtual double stealth_near(SimUnit u) => 0.0;
    /// <summary>Unhandled house command: the same answer SimHouses gives a house without one.</summary>
    public virtual string command(GdDict c) => ait.akl.Ub();
    /// <summary>No veto: the placement answer so far passes through.</summary>
    public virtual string place_check(string key, GdDict def, Vec2i cell, Vec2i size, string err) => err;
    public virtual double build_rate_mult(SimBuilding b) => 1.0;
    public virtual GdDict tech_cost(string key, GdDict cost) => cost;
    /// <summary>True when b is this house's trap and the step was handled.</summary>
    public virtual bool trap_step(SimUnit u, SimBuilding b, bool enemy) => false;
}
