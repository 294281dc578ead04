/*
 * Serves spectator and vision queries on the current world. A separate spectator-flagged
 * SnapshotBuilder is created lazily and replaced whenever World is swapped, so spectator snapshots
 * and node updates keep their own acked history, apart from Builder's. Vision sources are bare
 * entities added to fog_extra, and fog is recomputed on each add or remove.
 */
using Godot;
using Godot.Collections;
using Quavira.Sim.Sim;
using G = Quavira.Sim.Godot.G;
using GdArray = Quavira.Sim.Godot.GdArray;
using static Quavira.Client.SimObj;

namespace Quavira.Client;

/// <summary>
/// Spectator building/fog surface over the sim: everything a SPECTATOR shows, as the port computes it.
/// </summary>
public partial class CsSim
{
    public byte[] spectator_snapshot(long slot = 0)
    {
        if (World == null) return System.Array.Empty<byte>();
        // The check compares the builder's world with World, so a swapped world starts a new
        // history.
        if (SpecBuilder == null || !ReferenceEquals(SpecBuilder.w, World))      // fresh world: reset spec history WITH a full state
            SpecBuilder = new SnapshotBuilder(World) { spectator = true };
        byte[] bytes = SpecBuilder.build_for(slot).ToArray();
        // Acking the tick just built makes the next call build against this one.
        SpecBuilder.ack(slot, World.tick);
        return bytes;
    }
    public Array spectator_node_updates(long team)
    {
        if (World == null) return new Array();
        if (SpecBuilder == null || !ReferenceEquals(SpecBuilder.w, World)) SpecBuilder = new SnapshotBuilder(World) { spectator = true };
        return SpecBuilder.node_updates_for(team) is GdArray a && a.Count > 0 ? SimBridge.ToGodot(a).AsGodotArray() : new Array();
    }
    public GodotObject add_vision(Vector2 pos, double r, long team, long owner)
    {
        if (World == null) return null;
        var src = new SimEntity { alive = true, team = team, owner = owner, pos = new Quavira.Sim.Godot.Vec2(pos.X, pos.Y), vision = r };
        World.fog_extra.Add(src);
        World._update_fog();
        return Wrap(src);
    }
    public void remove_vision(Array sources)
    {
        if (World == null) return;
        var objs = new System.Collections.Generic.List<SimEntity>();
        foreach (Variant v in sources)
            if (Unwrap(v.AsGodotObject()) is SimEntity s) { s.alive = false; objs.Add(s); }
        World._update_fog();
        // Sources are marked dead and fog is recomputed while they are still listed; only then are
        // they dropped.
        foreach (var s in objs) World.fog_extra.Remove(s);
    }
    public CsSim clone()
    {
        var c = new CsSim();
        // With no world, the clone is returned empty.
        if (World != null) c.Adopt(WorldState.clone(World));
        return c;
    }
}
