using System.Collections.Generic;

namespace Quavira.Sim.Godot;

/// <summary>
/// The scripting API of Array on lists. A GdArray compares its elements with Variant.Eq, and the
/// members that return a new list give a GdArray back for a GdArray.
/// </summary>
public static class GdListExtensions
{
    public static void append<T>(this List<T> l, T v) => l.Add(v);
    public static void append_array<T>(this List<T> l, IEnumerable<T> items) => l.AddRange([.. items]);
    public static void push_front<T>(this List<T> l, T v) => l.Insert(0, v);
    public static bool is_empty<T>(this List<T> l) => l.Count == 0;
    public static int size<T>(this List<T> l) => l.Count;
    public static void clear<T>(this List<T> l) => l.Clear();
    public static void reverse<T>(this List<T> l) => l.Reverse();
    public static void remove_at<T>(this List<T> l, long i) => l.RemoveAt((int)i);
    public static T back<T>(this List<T> l) => l.Count > 0 ? l[^1] : default;
    public static bool any<T>(this List<T> l, Func<T, bool> f) => l.Any(f);
    public static bool all<T>(this List<T> l, Func<T, bool> f) => l.All(f);
    public static void sort_custom<T>(this List<T> l, Func<T, T, bool> less) => GodotSort.SortCustom(l, less);
    public static void sort(this GdArray a) => GodotSort.Sort(a);
    public static void sort(this List<long> l) => GodotSort.Sort(l);
    public static void sort(this List<string> l) => GodotSort.SortCustom(l, Variant.StrLess);

    public static bool has<T>(this List<T> l, T v) => l.Contains(v);
    public static bool has(this GdArray a, object v) => a.Has(v);

    /// Index of the first match at or after <paramref name="from"/>, or -1.
    public static long find<T>(this List<T> l, T v, long from = 0)
    {
        for (int i = (int)Math.Max(from, 0); i < l.Count; i++)
            if (l is GdArray ? Variant.Eq(l[i], v) : EqualityComparer<T>.Default.Equals(l[i], v)) return i;
        return -1;
    }

    /// Removes the first match only.
    public static void erase<T>(this List<T> l, T v)
    {
        long i = l.find(v);
        if (i >= 0) l.RemoveAt((int)i);
    }

    /// Grows with default values or cuts to <paramref name="n"/> entries.
    public static void resize<T>(this List<T> l, long n)
    {
        if (n < l.Count) l.RemoveRange((int)n, l.Count - (int)n);
        else while (l.Count < n) l.Add(default);
    }

    public static void fill<T>(this List<T> l, T v) { for (int i = 0; i < l.Count; i++) l[i] = v; }
    public static void fill(this List<byte> l, byte v) => fill<byte>(l, v);

    public static T pop_front<T>(this List<T> l)
    {
        if (l.Count == 0) return default;
        T v = l[0];
        l.RemoveAt(0);
        return v;
    }

    public static T pop_back<T>(this List<T> l)
    {
        if (l.Count == 0) return default;
        T v = l[^1];
        l.RemoveAt(l.Count - 1);
        return v;
    }

    public static List<T> duplicate<T>(this List<T> l, bool deep = false) =>
        l is GdArray a ? (List<T>)(object)a.Duplicate(deep) : new List<T>(l);

    public static List<T> filter<T>(this List<T> l, Func<T, bool> f) => Like(l, l.Where(f));

    /// Entries in [begin, end); negative bounds count from the end.
    public static List<T> slice<T>(this List<T> l, long begin, long end = int.MaxValue)
    {
        int n = l.Count;
        int b = (int)Math.Clamp(begin < 0 ? begin + n : begin, 0, n);
        int e = (int)Math.Clamp(end < 0 ? end + n : end, 0, n);
        return Like(l, l.Skip(b).Take(Math.Max(e - b, 0)));
    }

    private static List<T> Like<T>(List<T> l, IEnumerable<T> items) =>
        l is GdArray ? (List<T>)(object)new GdArray(items.Cast<object>()) : new List<T>(items);
}
