/*
 * Builds, validates and describes the starting amount for each resource. defaults reads an integer
 * amount for each resource key from the rules. sanitize starts from those defaults and replaces a
 * value only where the raw input holds a number, snapping it. preset scales the defaults by a
 * PRESETS multiplier. preset_of and is_default compare sanitized input against these results.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
namespace Quavira.Sim.Sim;

public class StartResources
{
    public const long MAX = 10000;

    public const long STEP = 50;

    private const long TYPE_INT = 2;

    private const long TYPE_FLOAT = 3;

    private const long TYPE_DICTIONARY = 27;

    /// <summary>
    /// Each entry holds its preset key at index 0 and its multiplier at index 2.
    /// </summary>
    public static readonly GdArray PRESETS = 
    [
        new GdArray
        {
            ait.akl.EN(),
            ait.akl.acs(),
            0.5
        },
        new GdArray
        {
            ait.akl.En(),
            ait.akl.acT(),
            1.0
        },
        new GdArray
        {
            ait.akl.EO(),
            ait.akl.act(),
            2.5
        },
        new GdArray
        {
            ait.akl.acU(),
            ait.akl.acu(),
            5.0
        }
    ]
    ;
    public static GdDict defaults(GameData data)
    {
        GdDict out1 = new GdDict();
        GdDict start = G.Dn(data.rules.@get(ait.akl.fA(), new GdDict()));
        for (int bi1 = 0; bi1 < data.resource_keys.Count; bi1++) { string r = data.resource_keys[bi1];
        out1[r] = G.I(start.@get(r, 0)); }
        return out1;
    }

    public static GdDict sanitize(object raw, GameData data)
    {
        GdDict out1 = defaults(data);
        if (!(G.typeof_(raw) == TYPE_DICTIONARY)) return out1;
        // Only keys from the defaults are visited. Extra raw keys are dropped, and keys that are
        // missing or non-numeric keep their default.
        foreach (object key in out1.keys())
        {
            object rv = ((GdDict)raw).@get(key, null);
            if (G.typeof_(rv) == TYPE_INT || G.typeof_(rv) == TYPE_FLOAT) out1[key] = snap(G.F(rv));
        }
        return out1;
    }

    public static long snap(double v)
    {
        // Rounds to the nearest multiple of STEP and clamps to 0..MAX. For example, 137 gives 150,
        // -20 gives 0 and 12000 gives 10000.
        return G.clampi((G.I(G.round((v / STEP))) * STEP), 0, MAX);
    }

    /// Base (default) values scaled by a preset multiplier, snapped.
    public static GdDict preset(string key, GameData data)
    {
        GdDict out1 = defaults(data);
        // A key that matches no entry returns the defaults unscaled. Example: a default of 300
        // becomes 750 with multiplier 2.5, and 150 with 0.5.
        for (int bi1 = 0; bi1 < PRESETS.Count; bi1++)
        {
            GdArray item = G.A(PRESETS[bi1]);
            if (G.veq(item[0], key))
            {
                foreach (object r in out1.keys())
                {
                    out1[r] = snap((G.F(out1[r]) * G.F(item[2])));
                }
            }
        }
        return out1;
    }

    /// A canonical preset key, or the custom marker when no preset matches.
    public static string preset_of(GdDict values, GameData data)
    {
        GdDict clean = sanitize(values, data);
        for (int bi1 = 0; bi1 < PRESETS.Count; bi1++)
        {
            GdArray item = G.A(PRESETS[bi1]);
            // The first preset whose scaled values equal the sanitized input wins, so list order
            // decides between presets that produce identical values.
            if (G.veq(preset(G.S(item[0]), data), clean)) return G.S(item[0]);
        }
        return ait.akl.f();
    }

    public static bool is_default(GdDict values, GameData data)
    {
        return G.veq(sanitize(values, data), defaults(data));
    }

    public static GdDict from_assignment(GdDict a)
    {
        // A true flag entry means no starting amounts. A missing or non-dictionary amounts entry
        // also yields an empty dictionary.
        if (G.B(a.@get(ait.akl.EM(), false))) return new GdDict();
        object sr = a.@get(ait.akl.fA(), new GdDict());
        return G.typeof_(sr) == TYPE_DICTIONARY ? (GdDict)sr : new GdDict();
    }

    /// A readable list of the non-zero amounts, or a fallback text when there are none.
    public static string summary(GdDict values, GameData data)
    {
        GdDict clean = sanitize(values, data);
        List<string> parts = new List<string>();
        foreach (object r in clean.keys())
        {
            // Only positive amounts are listed, in resource-key order.
            if (G.I(clean[r]) > 0) parts.append(G.fmt(ait.akl.acR(), [res_label(G.S(r), data), G.I(clean[r])]));
        }
        return !parts.is_empty() ? ait.akl.acS().join(parts) : ait.akl.acr();
    }

    public static string res_label(string r, GameData data)
    {
        return G.S(G.Dn(data.resources.@get(r, GdDict.Empty)).@get(ait.akl.l(), r));
    }
}
