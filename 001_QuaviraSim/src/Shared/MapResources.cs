/*
 * Turns per-match resource settings into generation multipliers. Each resource that some node
 * produces gets a count and an amount, both percentages where 100 means unchanged. sanitize is the
 * common entry point: it starts from defaults and overlays any numeric values from the raw input,
 * snapped to steps of 25. compact, signature, is_default and preset_of compare that normalized
 * form against defaults or presets. node_scale, scale_count and scale_density apply it to nodes,
 * patch sizes and tree density.
 */
namespace Quavira.Sim.Shared;

using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Shared.Keys;

using GdDict = Quavira.Sim.Godot.GdDict;
using Vec2 = Quavira.Sim.Godot.Vec2;

/// <summary>Per-match resource setup (generation counts + nugget totals), shared by lobby, host and clients.</summary>
public static class MapResources
{
    /// <summary>
    /// Counts and amounts are percentages snapped to multiples of STEP; node_scale divides them by
    /// 100, so DEFAULT leaves a node unchanged.
    /// </summary>
    public const long STEP = 25, COUNT_MIN = 25, COUNT_MAX = 200, AMOUNT_MIN = 25, AMOUNT_MAX = 500, DEFAULT = 100L;
    public const double TREE_DENSITY_CAP = 0.9;

    /// <summary>
    /// Each preset gives every resource the same count and amount; POOR equals DEFAULT, so
    /// preset_of on default settings returns POOR.
    /// </summary>
    private static readonly (string, long, long)[] _PRESETS =
    {
        (NEAR_EMPTY, 50L, 50L), (POOR, 100L, 100L), (RICH, 150L, 200L), (EXTREME, 200L, 400L),
    };

    /// <summary>
    /// Keeps the order of data.resource_keys but drops keys no node produces; the break stops a key
    /// being added twice when several nodes share it.
    /// </summary>
    public static List<string> keys(GameData data)
    {
        var ks = new List<string>();
        foreach (var rk in data.resource_keys)
            foreach (var kv in data.nodes)
                if (Variant.D(kv.Value).GetS(RESOURCE, NIL) == Variant.S(rk)) { ks.Add(Variant.S(rk)); break; }
        return ks;
    }

    public static GdDict defaults(GameData data)
    {
        var d = new GdDict();
        foreach (var k in keys(data)) d[k] = new GdDict { [COUNT] = DEFAULT, [AMOUNT] = DEFAULT };
        return d;
    }

    /// <summary>
    /// Example: snap_count(137) gives round(5.48)=5, so 125; 0 clamps up to 25; snap_amount(610)
    /// gives 24*25=600, clamped to 500.
    /// </summary>
    public static long snap_count(double v) => GdMath.Clampi(Variant.DoubleToInt(GdMath.Round(v / STEP)) * STEP, COUNT_MIN, COUNT_MAX);
    public static long snap_amount(double v) => GdMath.Clampi(Variant.DoubleToInt(GdMath.Round(v / STEP)) * STEP, AMOUNT_MIN, AMOUNT_MAX);

    /// <summary>
    /// The result always holds every key from keys(data) with both fields; unknown keys in raw are
    /// ignored, and non-numeric fields keep 100.
    /// </summary>
    public static GdDict sanitize(object raw, GameData data)
    {
        var d = defaults(data);
        if (raw is not GdDict r) return d;
        foreach (var k in d.Keys())
        {
            var rv = r.Get(k); if (rv is not GdDict row) continue;
            var c = row.Get(COUNT); var a = row.Get(AMOUNT);
            if (c is long or double) Variant.D(d[k])[COUNT] = snap_count(Variant.Float(c));
            if (a is long or double) Variant.D(d[k])[AMOUNT] = snap_amount(Variant.Float(a));
        }
        return d;
    }

    public static bool is_default(object values, GameData data) => Variant.Eq(sanitize(values, data), defaults(data));

    public static GdDict compact(object values, GameData data)
    {
        var s = sanitize(values, data);
        // An empty dict stands for no overrides, and it sanitizes back to defaults, so compact
        // output round-trips.
        return Variant.Eq(s, defaults(data)) ? new GdDict() : s;
    }

    /// <summary>
    /// Defaults give NIL; otherwise entries follow keys() order, each as key, count, AMOUNT_SEP,
    /// amount, joined by ENTRY_SEP.
    /// </summary>
    public static string signature(object values, GameData data)
    {
        GdDict s = sanitize(values, data);
        if (Variant.Eq(s, defaults(data))) return NIL;
        var parts = new List<string>();
        foreach (var kv in s) { GdDict e = Variant.D(kv.Value); parts.Add($"{Variant.S(kv.Key)}{e.GetI(COUNT)}{AMOUNT_SEP}{e.GetI(AMOUNT)}"); }
        return string.Join(ENTRY_SEP, parts);
    }

    /// <summary>
    /// An unknown preset key leaves the defaults untouched.
    /// </summary>
    public static GdDict preset(string key, GameData data)
    {
        GdDict d = defaults(data);
        foreach (var p in _PRESETS) if (p.Item1 == key) foreach (var k in d.Keys()) d[k] = new GdDict { [COUNT] = p.Item2, [AMOUNT] = p.Item3 };
        return d;
    }

    public static string preset_of(object values, GameData data)
    {
        GdDict s = sanitize(values, data);
        foreach (var p in _PRESETS) if (Variant.Eq(preset(p.Item1, data), s)) return p.Item1;
        return NIL;
    }

    /// <summary>
    /// Neutral assignments get no overrides; a missing or non-dict MAPRES also gives an empty dict,
    /// which sanitize treats as defaults.
    /// </summary>
    public static GdDict from_assignment(GdDict a) =>
        a.GetB(IS_NEUTRAL) ? new GdDict() : a.Get(MAPRES) as GdDict ?? new GdDict();

    /// <returns>node name → yield factor (under the count key), nugget amount and spawn density; all follow
    /// the resource overrides.</returns>
    public static GdDict node_scale(object values, GameData data)
    {
        GdDict s = sanitize(values, data);
        var o = new GdDict();
        foreach (var kv in data.nodes)
        {
            GdDict d = Variant.D(kv.Value);
            string r = d.GetS(RESOURCE);
            // A node whose resource has no entry in s is scaled as if set to 100/100.
            var rr = s.Get(r) as GdDict ?? new GdDict { [COUNT] = DEFAULT, [AMOUNT] = DEFAULT };
            // Without an authored density, density is 2.5 times the base amount: amount 40 gives
            // density 100, and at amount 150 these become 60 and 150.
            long base_amt = d.GetI(AMOUNT), base_den = d.Has(DENSITY) ? d.GetI(DENSITY) : Variant.DoubleToInt(GdMath.Round(base_amt * 2.5));
            o[kv.Key] = new GdDict
            {
                { COUNT, Variant.Float(rr[COUNT]) / 100.0 },
                { AMOUNT, GdMath.Maxi(1L, Variant.DoubleToInt(GdMath.Round(base_amt * Variant.Float(rr[AMOUNT]) / 100.0))) },
                { DENSITY, GdMath.Maxi(1L, Variant.DoubleToInt(GdMath.Round(base_den * Variant.Float(rr[AMOUNT]) / 100.0))) },
            };
        }
        return o;
    }

    /// <summary>Yield factors scale any patch, but only when a patch exists - a map without the resource stays bare.</summary>
    public static long scale_count(long n, double factor) =>
        n <= 0 || GdMath.IsEqualApprox(factor, 1.0) ? n : GdMath.Maxi(1L, Variant.DoubleToInt(GdMath.Round(n * factor)));

    /// <summary>A richer resource also crowds more trees onto a tile, but never above the cap (maps can
    /// author generation denser than the cap) and never a reduction below the authored value.</summary>
    public static double scale_density(double d, double factor)
    {
        if (GdMath.IsEqualApprox(factor, 1.0)) return d;
        // Below 1 the density scales down freely.
        if (factor < 1.0) return d * factor;
        // Example: d=0.5, factor 2 gives min(1.0, 0.9)=0.9; d=1.2, factor 1.5 gives min(1.8,
        // 1.2)=1.2, so the authored value is kept.
        return GdMath.Minf(d * factor, GdMath.Maxf(d, TREE_DENSITY_CAP));
    }
}
