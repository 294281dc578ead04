// Heroes scale with their level: each ability definition is copied with its numeric fields multiplied per
// category, its spawn counts raised by the level, and the level recorded in the copy.
using System;
using System.Runtime.CompilerServices;
using ait;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

public static class HeroScaling
{
    public static GdDict level_def(GdArray levels, long lv)
    {
        // An empty or missing level table yields an empty definition; levels past the end use the
        // last entry.
        if (levels == null || levels.Count == 0) return GdDict.Empty;
        return Dn(levels[(int)clampi(lv, 0, levels.Count - 1)]);
    }
    public static double category_mult(GdDict scaling, GdArray levels, string cat, long lv)
    {
        GdDict cfg = Dn(scaling.get(cat, GdDict.Empty));
        // Level 0 and unconfigured categories keep base values.
        if (cfg.is_empty() || lv <= 0) return 1.0;
        // When present, this key names a per-level field giving the multiplier directly, with
        // linear growth bypassed.
        if (cfg.has(akl.Fg())) return F(level_def(levels, lv).get(S(cfg[akl.Fg()]), 1.0));
        double mult = 1.0 + F(cfg.get(akl.FH(), 0.0)) * lv;
        // Linear growth per level, clamped to the configured bounds; defaults leave it effectively
        // unbounded above and at least 0.
        return clampf(mult, F(cfg.get(akl.cJ(), 0.0)), F(cfg.get(akl.cj(), 1e9)));
    }
    public static long spawn_extra(GdDict ab, long lv)
    {
        long every = I(ab.get(akl.Fh(), 0L));
        // One extra spawn per full `every` levels; zero or negative `every` disables it.
        return every > 0 && lv > 0 ? lv / every : 0;
    }

    // Every call builds a dictionary, and scaled() sits inside per-tick loops. One cached copy per level is
    // kept per ability dictionary (by reference); the entry remembers the exact scaling/levels objects it came
    // from and is reset when either differs.
    static readonly ConditionalWeakTable<GdDict, Cache> _cache = new();
    sealed class Cache
    {
        public GdDict scaling = GdDict.Empty;
        public GdArray levels = GdArray.Empty;
        public GdDict[] by_level = System.Array.Empty<GdDict>();
    }

    public static GdDict scale(GdDict ab, long lv, GdDict scaling, GdArray levels)
    {
        // Level 0 returns the original dictionary itself, not a copy.
        if (lv <= 0 || ab.is_empty()) return ab;
        GdDict cats = Dn(scaling.get(akl.FI(), GdDict.Empty));
        GdArray lifetime = An(ab.get(akl.Fi(), GdArray.Empty));
        GdDict modded = ab.duplicate(false);
        foreach (object key in cats.keys())
        {
            // Fields listed in the lifetime set are never scaled.
            if (!ab.has(key) || lifetime.has(key)) continue;
            object value = ab[key];
            // Only numeric fields are scaled; others keep their base values.
            if (!(value is double || value is long)) continue;
            // Rounded to two decimals so the scaled values are the same on every run.
            modded[key] = roundf(F(value) * category_mult(scaling, levels, S(cats[key]), lv) * 100.0) / 100.0;
        }
        long extra = spawn_extra(ab, lv);
        if (extra > 0 && ab.has(akl.FJ()))
        {
            GdDict spawn_every = Dn(ab[akl.FJ()]);
            GdDict spawn_amount = Dn(ab.get(akl.Fj(), GdDict.Empty));
            GdDict updated = new GdDict();
            // Keys present only in the amounts table are ignored; missing amounts add nothing.
            foreach (object k in spawn_every.keys()) updated[k] = I(spawn_every[k]) + extra * I(spawn_amount.get(k, 0L));
            modded[akl.FJ()] = updated;
        }
        // Stores lv + 1, which makes the recorded level one-based.
        modded[akl.FK()] = lv + 1;
        return modded;
    }

    public static GdDict scaled(GdDict ab, long lv, GdDict scaling, GdArray levels)
    {
        if (lv <= 0 || ab.is_empty()) return ab;
        // Keyed weakly by the ability dictionary, so the cache entries are freed along with it.
        var c = _cache.GetValue(ab, k => new Cache());
        lock (c)
        {
            if (!(ReferenceEquals(c.scaling, scaling) && ReferenceEquals(c.levels, levels)) || c.by_level.Length <= lv)
            {
                // New scaling or level tables invalidate every cached level; growing for a higher
                // level keeps the existing ones.
                if (!ReferenceEquals(c.scaling, scaling) || !ReferenceEquals(c.levels, levels)) c.by_level = System.Array.Empty<GdDict>();
                c.scaling = scaling;
                c.levels = levels;
                if (c.by_level.Length <= lv) System.Array.Resize(ref c.by_level, (int)lv + 1);
            }
            // Computed once per level under the lock; callers share the returned dictionary and
            // must not mutate it.
            return c.by_level[lv] ??= scale(ab, lv, scaling, levels);
        }
    }
}
