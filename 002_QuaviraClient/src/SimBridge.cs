using System.Collections.Generic;
using Godot;
using Quavira.Sim.Godot;
using Quavira.Sim.Sim;
using Quavira.Sim.Shared;
using Variant = Godot.Variant;

namespace Quavira.Client;

/// <summary>
/// Host-side helpers: converts values between Godot variants and the sim,
/// and holds the game data shared by every caller.
/// </summary>
public static class SimBridge
{
    private static readonly object DataLock = new();
    private static GameData Loaded;

    /// <summary>
    /// Round-trips through Godot's variant byte encoding, so VariantCodec must decode exactly the
    /// format GD.VarToBytes writes.
    /// </summary>
    public static object ToSim(Variant v) => VariantCodec.Decode(GD.VarToBytes(v));

    public static Variant ToGodot(object v) => GD.BytesToVar(VariantCodec.Encode(v));

    /// <summary>
    /// Loaded on first use from the project's data folder: one load, one
    /// instance, for every caller; also handed to match mode if it has none.
    /// </summary>
    public static GameData Data()
    {
        // The lock makes concurrent first callers share a single load.
        lock (DataLock)
        {
            if (Loaded != null)
            {
                return Loaded;
            }
            List<string> names = new();
            using (DirAccess d = DirAccess.Open("res://data/maps"))
            {
                if (d != null)
                {
                    foreach (string f in d.GetFiles())
                    {
                        names.Add(f);
                    }
                }
            }
            // A missing file reads as an empty string rather than failing, so GameData.load_with
            // gets text for every listed name; invalid data is still cached and returned, only
            // logged.
            Loaded = GameData.load_with(a => FileAccess.FileExists("res://data/" + a)
                ? FileAccess.GetFileAsString("res://data/" + a) : "", names);
            if (!Loaded.is_valid())
            {
                GD.PushError("GameData invalid: " + string.Join("; ", Loaded.errors));
            }
            // Only fills match mode's data when it has none, so data set there earlier is kept.
            if (Sim.Sim.MatchMode.shared_data == null)
            {
                Sim.Sim.MatchMode.shared_data = Loaded;
            }
            return Loaded;
        }
    }
}
