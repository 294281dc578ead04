using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Quavira.Sim.Sim;
using Array = Godot.Collections.Array;
using GdDict = Quavira.Sim.Godot.GdDict;
using G = Quavira.Sim.Godot.G;
using GdArray = Quavira.Sim.Godot.GdArray;
using V = Quavira.Sim.Godot.Variant;
using Vec2 = Quavira.Sim.Godot.Vec2;
using static Quavira.Sim.Sim.LockstepSetup;
using static Quavira.Sim.Sim.SimCommands;
using static Quavira.Sim.Sim.LockstepDiag;
using static Quavira.Sim.Sim.WorldState;
using static Quavira.Client.SimBridge;

namespace Quavira.Client;

/// <summary>
/// The C# sim exposed to GDScript: setup/begin → step → snapshot_for.../queue_raw → end_info / take_events,
/// plus read-only queries (node_updates_for, parts, state_hash).
/// </summary>
[GlobalClass]
public partial class CsSim : RefCounted
{
    public SimWorld World;
    public SnapshotBuilder Builder;   // persistent
    public SnapshotBuilder SpecBuilder;
    readonly Dictionary _empty = new();

    /// Full headless setup (GameSession-equivalent). Returns "" or an error code.
    public string setup(Dictionary setup)
    {
        var (w, err) = build_world(Data(), (GdDict)ToSim(setup));
        // A null world with an empty error code still fails, reported as "setup" so callers never
        // read "" as success.
        if (w == null) return err == "" ? "setup" : err;
        Adopt(w);
        return "";
    }

    /// Wraps an existing world built elsewhere (i.e. the lockstep world from the C# match host (LockstepSim)).
    public bool adopt(GodotObject w)
    {
        // Anything that does not unwrap to a SimWorld is refused without touching the current
        // world or builders.
        if (!(SimObj.Unwrap(w) is SimWorld sim)) return false;
        Adopt(sim);
        return true;
    }

    /// Native host path (LockstepSim): adopt an already-built world + reinit the client-side bits.
    public void Adopt(SimWorld w)
    { World = w; Builder = new SnapshotBuilder(w); AiBuilder = null; }

    /// Bare world (RR line)
    public GodotObject begin()
    { World = new SimWorld(); Builder = null; AiBuilder = null; return SimObj.Wrap(World); }

    /// Core setup with (mapId, cfgs, seed); creates the world if there is none yet.
    public string setup_world(string mapId, Array cfgs, long seed)
    {
        // Reuses a world created by begin(); Adopt runs only on success, so a failed setup leaves
        // the old builders in place.
        World ??= new SimWorld();
        string e = World.setup(Data(), mapId, (GdArray)SimObj.ToSim(cfgs, null), seed);
        if (e == "") Adopt(World);
        return e;
    }
    public GodotObject world() => World != null ? SimObj.Wrap(World) : null;
    public GodotObject ent(long id) =>
        World?.entities.Get(id) is object o ? SimObj.Wrap(o) : null;

    /// One bot client's double (`CsSim`-per-slot): a simulation-side SnapshotBuilder for exactly this shape as
    /// ServerWorld.snapshot_bytes_for(slot) does — acked to the seq we are delivering, reference from that same seq.
    /// One per slot so each bot keeps its own remembered state and its own heartbeat seq.
    public SnapshotBuilder AiBuilder;

    /// The bot's serialized world as THIS slot sees it, deltaed against what this slot acked and stamped with
    /// THIS slot's own seq — the same bytes the server would deliver this slot.
    public byte[] ai_snapshot_for(long slot)
    {
        if (World == null) return System.Array.Empty<byte>();
        // Created lazily against the current world; Adopt and begin clear it, so a new world gets
        // fresh per-slot history.
        AiBuilder ??= new SnapshotBuilder(World);
        byte[] bytes = AiBuilder.build_for(slot).ToArray();
        // The ack must follow the build: acking first would make this snapshot a delta against
        // state the slot never received.
        AiBuilder.ack(slot, World.tick);      // the double acks what it applied — instantly, what network_tick_system does server-side
        return bytes;
    }

    /// The bot's synthesized join: its own per-slot acked state and reference must read absent before the first
    /// snapshot this slot builds — a leave → rejoin through here is that boundary.
    public void reset_ai_slot(long slot)
    {
        if (World == null) return;
        // Creating the builder here keeps a reset before the first snapshot from being lost.
        AiBuilder ??= new SnapshotBuilder(World);
        AiBuilder.reset_slot(slot);
    }

    /// Match static info for spectators/joiners (sent once per world on first snapshot).
    public Dictionary static_info()
    {
        // Assumes a world exists; calling this before setup, adopt or begin throws.
        var w = World;
        var players = new GdArray();
        foreach (var p in w.players)
            players.Add(new GdDict { ["slot"] = p.slot, ["team"] = p.team, ["name"] = p.display_name, ["house"] = p.house, ["hero"] = p.hero });
        return ToGodot(new GdDict {
            ["players"] = players, ["map_id"] = w.map.id, ["mode"] = w.mode,
            ["choir_difficulty"] = w.choir_difficulty,
            ["dragon_schedule"] = w.air.schedule(), ["tick_rate"] = w.tick_rate,
            ["winter_hardness"] = w.snow.hardness,
            ["diplomacy"] = w.versus.diplomacy.enabled,
            ["map_resources"] = w.map_resources,
            ["crown_victory"] = w.crown_victory, ["coop_endless"] = w.coop_endless,
            ["coop_short_watch"] = w.coop_short_watch, ["basic_rules"] = w.basic_rules,
            ["tick"] = w.tick,
        }).AsGodotDictionary();
    }

    /// The peer's end report: ranking / tied_attacker / coop_win / kick_* keys.
    public Dictionary end_info() => World != null ? ToGodot(LocalSimHost.EndInfoOf(World)).AsGodotDictionary() : new Dictionary();

    public bool has_world() => World != null;
    public long tick() => World?.tick ?? 0;
    /// <summary>
    /// Without a world this reports 10 rather than 0, so rate-based division on the GDScript side
    /// cannot divide by zero.
    /// </summary>
    public long tick_rate() => World?.tick_rate ?? 10;
    public bool finished() => World?.finished ?? false;
    public string state_hash() => World?.state_hash() ?? "";
    public Dictionary parts() => World != null ? ToGodot(LockstepDiag.parts(World)).AsGodotDictionary() : _empty;
    public string data_hash() => Data().data_hash;

    // --- mutations ---
    public void queue_command(long slot, Dictionary cmd) => World?.queue_command(slot, (GdDict)ToSim(cmd));

    /// Wire path: raw (possibly hostile) wire dict → canonicalize. Returns "" or the error code (outside = relayed
    /// verbatim to the sender's console).
    public string queue_raw(long slot, Dictionary raw)
    {
        if (World == null) return "no_world";
        // The per-command unit cap comes from the data rules each call, so canonicalize always
        // applies the current limit.
        long cap = G.I(G.D(Data().rules["net"])["max_units_per_cmd"]);
        var cmd = ToSim(raw);
        GdDict canon = SimCommands.canonicalize(cmd, cap);
        // A canonical dict carrying "_err" is rejected whole; nothing is queued for the slot.
        if (canon.Has("_err")) return V.S(canon["_err"]);
        World.queue_command(slot, canon);
        return "";
    }
    public void step() => World?.step();

    // --- snapshots / events ---
    public byte[] snapshot_for(long slot)
    {
        if (World == null || Builder == null) return System.Array.Empty<byte>();
        byte[] bytes = Builder.build_for(slot).ToArray();
        // Acking at the current tick makes the next call a delta against exactly these bytes, so
        // skipping a delivery desyncs the slot.
        Builder.ack(slot, World.tick);      // auto-ack the full state (head-of-a-line); deltas apply to the reference
        return bytes;
    }
    /// On-join history wipe for a slot whose id might be being reused (bot leave→join without rebuild).
    public void reset_slot(long slot) => Builder?.reset_slot(slot);
    /// <summary>
    /// Empty or missing event lists return a fresh Godot array instead of converting an empty one.
    /// </summary>
    public Array take_events() => World != null && (World.take_events() is GdArray a && a.Count > 0)
        ? ToGodot(a).AsGodotArray() : new Array();
    public Array node_updates_for(long team) => Builder != null && (Builder.node_updates_for(team) is GdArray a && a.Count > 0)
        ? ToGodot(a).AsGodotArray() : new Array();

    // --- the Sim query facade ---
    public Variant get_value(string path) => World != null ? SimFacade.Get(World, path) : default;
    public bool set_value(string path, Variant value) => World != null && SimFacade.Set(World, path, value);
    public Variant call_sim(string path, Array args) => World != null ? SimFacade.Call(World, path, args) : default;

    // --- Game.save_state/load ---
    public byte[] save_state() => World != null ? WorldState.save(World) : System.Array.Empty<byte>();
    /// Loads a saved state against the existing world; returns "" or the error code.
    public string load_state(byte[] bytes)
    {
        if (World == null) return "no_world";
        var (w, err) = WorldState.load(World, bytes);
        // On failure the current world and builders stay untouched; only a successfully loaded
        // world is adopted.
        if (w == null) return err;
        Adopt(w);
        return "";
    }

    // --- the namespace facade: GD names call straight through; returns go to Variant (Godot arrays/dicts). ---
    static readonly System.Collections.Generic.Dictionary<string, Type> _types = new();

    /// Generic type resolve for sim scripts: simple name → nested-type walk ("SimPlayer.ClassName" →
    /// SimPlayer+ClassName) in the sim assembly; cached.
    static Type SimType(string name)
    {
        // The lock makes the shared cache usable from several threads; failed lookups are cached
        // as null too, so unknown names are not searched again.
        lock (_types) return _types.TryGetValue(name, out var t)
            ? t : _types[name] = typeof(SimWorld).Assembly.GetType("Quavira.Sim.Sim." + name.Replace('.', '+'));
    }
    public Variant sim_const(string path)
    {
        // The last dot splits type from member: "SimPlayer.ClassName.FIELD" resolves type
        // "SimPlayer.ClassName" and field "FIELD".
        int dot = path.LastIndexOf('.');
        var fi = dot < 0 ? null : SimType(path[..dot])?.GetField(path[(dot + 1)..], System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        if (fi == null) { GD.PushError("CsSim.sim_const: unknown " + path); return default; }
        return SimObj.ToGodot(fi.GetValue(null));
    }
    public Variant call_static(string path, Array args = null)
    {
        args ??= new Array();
        int dot = path.LastIndexOf('.');
        var t = dot < 0 ? null : SimType(path[..dot]);
        // With no dot, dot is -1 and the whole path becomes the name, but t is null so the error
        // below is reported.
        string name = path[(dot + 1)..];
        if (t != null) foreach (var mi in t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (mi.Name != name) continue;
                var ps = mi.GetParameters();
                // Overloads are tried in reflection order and the first whose arguments all
                // convert wins.
                if (ps.Length < args.Count) continue;                                  // variants carry no optional-arg count
                if (ps.Skip(args.Count).Any(p => !p.HasDefaultValue)) continue;        // optional trailing params
                var a = new object[ps.Length];
                bool ok = true;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    // Missing trailing arguments take the declared defaults, e.g. 2 args for a
                    // 3-parameter method fills the third.
                    if (i >= args.Count) { a[i] = ps[i].DefaultValue; continue; }
                    var v = SimObj.ToSim(args[i], ps[i].ParameterType);
                    // A value of the wrong type is coerced with Convert.ChangeType, e.g. a long
                    // arg for an int parameter; failure skips this overload.
                    if (v != null && !ps[i].ParameterType.IsInstanceOfType(v))
                        try { v = Convert.ChangeType(v, ps[i].ParameterType); } catch (Exception) { ok = false; }
                    a[i] = v;
                }
                if (!ok) continue;
                var r = mi.Invoke(null, a);
                // Void methods return an empty Variant instead of converting null.
                return mi.ReturnType == typeof(void) ? default : SimObj.ToGodot(r);
            }
        GD.PushError($"CsSim.call_static: no matching {path}({args.Count} args)");
        return default;
    }
}
