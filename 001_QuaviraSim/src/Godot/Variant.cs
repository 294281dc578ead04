using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Quavira.Sim.Godot;

/// Object-level value semantics shared by the interpreter and the scene shim:
/// arithmetic, comparison, ordering, printing, deep copy, type conversions.
/// Pure functions; kept <c>public static</c> so the shim needs no copies of
/// any of this.
public static class Variant
{
    // Small-integer box cache: integers in [-1024, 131071] reuse a shared box,
    // so the frequent int<->long conversions in this runtime don't allocate.
    private const long BoxedMin = -1024;
    private const long BoxedMax = 131071;
    /// <summary>
    /// Built once at type initialisation. It holds 132096 boxes, where index i holds the long i +
    /// BoxedMin, so BoxL can index it directly.
    /// </summary>
    private static readonly object[] BoxCache = Enumerable.Range(0, (int)(BoxedMax - BoxedMin + 1))
        .Select(i => (object)(i + BoxedMin)).ToArray();
    /// <summary>
    /// One unsigned comparison checks both bounds: any v below BoxedMin wraps to a huge ulong and
    /// fails. For example, v = -1024 maps to index 0, v = 131071 maps to index 132095, and v =
    /// -1025 is boxed fresh.
    /// </summary>
    public static object BoxL(long v) => (ulong)(v - BoxedMin) < (ulong)(BoxedMax - BoxedMin + 1) ? BoxCache[(int)(v - BoxedMin)] : v;

    /// Widen remaining CLR integer boxes to the interpreter's canonical
    /// <see cref="long"/> and float boxes to <see cref="double"/>.
    internal static object Canon(object v) => v switch {
        int i => BoxL(i),
        short s => BoxL(s),
        byte b => BoxL(b),
        uint u => BoxL(u),
        float f => (double)f,
        _ => v,
    };

    public static VType TypeOf(object v) => v switch
    {
        null => VType.Nil,
        bool => VType.Bool,
        long or int => VType.Int,
        double or float => VType.Float,
        string => VType.String,
        Vec2 => VType.Vector2,
        Vec2i => VType.Vector2i,
        Rect2 => VType.Rect2,
        Rect2i => VType.Rect2i,
        Vec3 => VType.Vector3,
        Vec3i => VType.Vector3i,
        GdColor => VType.Color,
        StringName => VType.StringName,
        GdDict => VType.Dictionary,
        GdArray => VType.Array,
        byte[] => VType.PackedByteArray,
        int[] => VType.PackedInt32Array,
        long[] => VType.PackedInt64Array,
        float[] => VType.PackedFloat32Array,
        double[] => VType.PackedFloat64Array,
        string[] => VType.PackedStringArray,
        Vec2[] => VType.PackedVector2Array,
        Vec3[] => VType.PackedVector3Array,
        GdColor[] => VType.PackedColorArray,
        _ => throw new ArgumentException(i18n.t("dyn.4") + v.GetType()),
    };

    public const long TYPE_DICTIONARY = (long)VType.Dictionary;

    public static bool IsNum(object v) => v is long or double or int;

    /// <summary>
    /// null converts to 0. Strings use the prefix parser, not a strict parse.
    /// </summary>
    public static long Int(object v) => v switch
    {
        long l => l,
        int i => i,
        double d => DoubleToInt(d),
        float f => DoubleToInt(f),
        bool b => b ? 1L : 0,
        string s => ParseIntPrefix(s),
        null => 0L,
        _ => throw new InvalidCastException(i18n.t("dyn.5") + v.GetType()),
    };

    /// float → int narrowing: NaN and finite-but-out-of-range values (and ±Inf)
    /// give <see cref="long.MinValue"/>; in-range values truncate toward zero.
    public static long DoubleToInt(double d) =>
        double.IsNaN(d) || d >= 9223372036854775808.0 || d < -9223372036854775808.0
            ? long.MinValue : (long)d;

    public static double Float(object v) => v switch
    {
        double d => d,
        long l => l,
        int i => i,
        float f => f,
        bool b => b ? 1.0 : 0.0,
        string s => ParseFloatPrefix(s),
        null => 0.0,
        _ => throw new InvalidCastException(i18n.t("dyn.6") + v.GetType()),
    };

    /// <summary>
    /// Any value not listed, including vectors and packed arrays, counts as true.
    /// </summary>
    public static bool Bool(object v) => v switch
    {
        bool b => b,
        long l => l != 0,
        int i => i != 0,
        double d => d != 0.0,
        string s => s.Length > 0,
        null => false,
        GdArray a => a.Count > 0,
        GdDict d => d.Count > 0,
        _ => true,
    };

    /// Content of a string-ish value (String or StringName); otherwise the print
    /// representation.
    public static string S(this object v) => v switch
    {
        string s => s,
        StringName sn => sn.Value,
        _ => Str(v),
    };

    /// <summary>
    /// A null input throws as well; the message then ends with no type name.
    /// </summary>
    public static GdDict D(this object v) => v as GdDict ?? throw new InvalidCastException(i18n.t("dyn.7") + v?.GetType());
    public static GdArray A(object v) => v as GdArray ?? throw new InvalidCastException(i18n.t("dyn.8") + v?.GetType());
    public static GdArray ame(object v) => A(v);
    public static GdArray Arr(this object v) => A(v);

    /// Integer of a string in Godot's string-to-int conversion: digits are
    /// collected, other characters skipped, a '.' ends the number.
    private static long ParseIntPrefix(string s)
    {
        long result = 0;
        int sign = 1;
        bool any = false;
        foreach (char c in s)
        {
            // A '-' counts only before the first digit, and each one flips the sign. For example,
            // "a-2" gives -2, "--3" gives 3, "1-2" gives 12 and "-1.5x" gives -1.
            if (c is >= '0' and <= '9') { result = result * 10 + (c - '0'); any = true; }
            else if (c == '-' && !any) sign = -sign;
            else if (c == '.') break;
        }
        // With no digits the result stays 0, so "" and "abc" both give 0.
        return result * sign;
    }

    /// Float of a string in the invariant culture (invalid → 0).
    private static double ParseFloatPrefix(string s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0.0;

    // -- equality / comparison ----------------------------------------------

    /// GDScript <c>==</c>.
    public static bool Eq(object? a, object? b)
    {
        // null equals only null.
        if (a is null || b is null) return a is null && b is null;
        if (IsNum(a) && IsNum(b))
        {
            // Two integers compare exactly. Going through double would merge distinct longs above
            // 2^53.
            if (IsI(a, out long ai) && IsI(b, out long bi)) return ai == bi;
            // Mixed int/float compares as doubles, so 1 == 1.0.
            return Float(a) == Float(b);
        }
        // String and StringName compare as text.
        if (a is string sa) return b is string sb ? sa == sb : b is StringName snb && sa == snb.Value;
        if (a is StringName san) return b is StringName snb2 ? san.Value == snb2.Value : b is string sb2 && san.Value == sb2;
        // Elements use Eq recursively, so [1] equals [1.0].
        if (a is GdArray aa) return b is GdArray bb && aa.Count == bb.Count && aa.Select((v, i) => Eq(v, bb[i])).All(x => x);
        // Looks keys up in b, so insertion order does not matter here, unlike DeepEqualsStrict.
        if (a is GdDict da) return b is GdDict db && da.Count == db.Count
            && da.All(kv => db.TryGet(kv.Key, out var ov) && Eq(kv.Value, ov));
        // Past the number and text cases, values of different CLR types are never equal.
        if (a.GetType() != b.GetType()) return false;
        // Packed arrays compare element-wise; everything else via Equals.
        return a switch
        {
            byte[] x => x.AsSpan().SequenceEqual((byte[])b),
            int[] x => x.AsSpan().SequenceEqual((int[])b),
            long[] x => x.AsSpan().SequenceEqual((long[])b),
            float[] x => x.AsSpan().SequenceEqual((float[])b),
            double[] x => x.AsSpan().SequenceEqual((double[])b),
            string[] x => x.AsSpan().SequenceEqual((string[])b),
            Vec2[] x => x.AsSpan().SequenceEqual((Vec2[])b),
            Vec3[] x => x.AsSpan().SequenceEqual((Vec3[])b),
            GdColor[] x => x.AsSpan().SequenceEqual((GdColor[])b),
            _ => a.Equals(b),
        };
    }

    /// Strict deep equality: values must have the same type (1 != 1.0), arrays
    /// must have the same element type and equal elements, Dictionaries are
    /// compared in insertion order, and floats compare bit-wise.
    public static bool DeepEqualsStrict(object? a, object? b)
    {
        if (a is null || b is null) return a is null && b is null;
        // Exact CLR type match, so a long 1 and a double 1.0 differ, and so do a string and a
        // StringName with the same text.
        if (a.GetType() != b.GetType()) return false;
        switch (a)
        {
            case GdArray x:
            {
                var y = (GdArray)b;
                // Typed and untyped arrays with the same contents are unequal here, although Eq
                // treats them as equal.
                if (x.Count != y.Count || x.ElementType != y.ElementType) return false;
                for (int i = 0; i < x.Count; i++)
                    if (!DeepEqualsStrict(x[i], y[i])) return false;

                return true;
            }
            case GdDict x:
            {
                var y = (GdDict)b;
                if (x.Count != y.Count) return false;
                // Both dictionaries are walked in insertion order side by side. Equal counts were
                // checked above, so MoveNext never runs past the end of y.
                using var e2 = y.GetEnumerator();
                foreach (var kv in x)
                {
                    e2.MoveNext();
                    if (!DeepEqualsStrict(kv.Key, e2.Current.Key)
                        || !DeepEqualsStrict(kv.Value, e2.Current.Value))
                    { return false; }
                }

                return true;
            }
            case double:
                // Bit-wise comparison makes a NaN equal to a NaN with the same bits, and makes 0.0
                // differ from -0.0. This is unlike ==.
                return BitConverter.DoubleToInt64Bits((double)a) == BitConverter.DoubleToInt64Bits((double)b);
            default:
                return Eq(a, b);
        }
    }

    /// Deep duplicate: containers are duplicated deeply, packed arrays are
    /// copied, everything else is returned unchanged.
    public static object DeepCopy(object? v)
    {
        switch (v)
        {
            case GdArray a:
                // Nested containers are copied too, so changes to the copy never reach the
                // original's inner arrays or dictionaries.
                return a.Duplicate(deep: true);
            case GdDict d:
                return d.Duplicate(deep: true);
            case byte[] x:
                {
                    var r = new byte[x.Length];
                    Array.Copy(x, r, x.Length);
                    return r;
                }
            case int[] x:
                {
                    var r = new int[x.Length];
                    Array.Copy(x, r, x.Length);
                    return r;
                }
            case long[] x:
                {
                    var r = new long[x.Length];
                    Array.Copy(x, r, x.Length);
                    return r;
                }
            case float[] x:
                {
                    var r = new float[x.Length];
                    Array.Copy(x, r, x.Length);
                    return r;
                }
            case double[] x:
                {
                    var r = new double[x.Length];
                    Array.Copy(x, r, x.Length);
                    return r;
                }
            case string[] x:
                {
                    var r = new string[x.Length];
                    Array.Copy(x, r, x.Length);
                    return r;
                }
            case Vec2[] x:
                {
                    var r = new Vec2[x.Length];
                    Array.Copy(x, r, x.Length);
                    return r;
                }
            case Vec3[] x:
                {
                    var r = new Vec3[x.Length];
                    Array.Copy(x, r, x.Length);
                    return r;
                }
            case GdColor[] x:
                {
                    var r = new GdColor[x.Length];
                    Array.Copy(x, r, x.Length);
                    return r;
                }
            default:
                // null, scalars and other reference values come back as the same object, so only
                // the cases above yield new storage.
                return v!;
        }
    }

    // -- arithmetic ----------------------------------------------------------

    /// The value as an exact integer; CLR-boxed ints are accepted as Int too.
    public static bool IsI(object? v, out long l)
    {
        switch (v)
        {
            case long x: l = x; return true;
            case int x: l = x; return true;
            default: l = 0; return false;
        }
    }

    public static object Add(object a, object b)
    {
        // Int op Int stays a long. Any float operand makes the result a double, so 1 + 2.0 gives
        // 3.0.
        if (IsI(a, out long x) && IsI(b, out long y)) return x + y;
        return Float(a) + Float(b);
    }

    public static object Sub(object a, object b)
    {
        if (IsI(a, out long x) && IsI(b, out long y)) return x - y;
        return Float(a) - Float(b);
    }

    public static object Mul(object a, object b)
    {
        if (IsI(a, out long x) && IsI(b, out long y)) return x * y;
        return Float(a) * Float(b);
    }

    // -- ordering (GDScript <, and Array::sort with a null comparator) -------

    public static bool Less(object a, object b)
    {
        if (IsNum(a) && IsNum(b))
        {
            // Integer pairs compare exactly. Any float operand switches to double comparison.
            if (IsI(a, out long x) && IsI(b, out long y)) return x < y;
            return Float(a) < Float(b);
        }
        if (a is string sa && b is string sb) return StrLess(sa, sb);
        // Only false < true holds. Equal bools give false both ways.
        if (a is bool && b is bool) return a is false && (bool)b;

        // Vectors order by x, then by y.
        if (a is Vec2i ai && b is Vec2i bi)
            return ai.x == bi.x ? ai.y < bi.y : ai.x < bi.x;

        if (a is Vec2 av && b is Vec2 bv)
            return av.x == bv.x ? av.y < bv.y : av.x < bv.x;

        // Mixed/unsupported types order by type id.
        return TypeOf(a) < TypeOf(b);
    }

    /// String ordering by Unicode code point (surrogate pairs are decoded, so
    /// astral characters sort above all BMP characters); a proper prefix sorts
    /// first.
    public static bool StrLess(string a, string b)
    {
        int ib = 0;
        for (int ia = 0; ia < a.Length; ia++, ib++)
        {
            // Reached when b ran out first while every code point matched so far, so b is a proper
            // prefix of a (or equal up to here) and a is not less.
            if (ib >= b.Length) return false; // b is a proper prefix of a
            int ca = CodePointAt(a, ia, out int sa);
            int cb = CodePointAt(b, ib, out int sb);
            if (ca != cb) return ca < cb;
            // A surrogate pair consumes two chars. The loop's own increment adds one, so only the
            // extra unit is added here, for each string independently.
            ia += sa - 1; ib += sb - 1;
        }

        // All of a matched. a is less only if b still has characters left, so equal strings give
        // false.
        return ib < b.Length;
    }

    /// Code point at <paramref name="i"/>, decoding a surrogate pair when present.
    private static int CodePointAt(string s, int i, out int advanced)
    {
        // The bound check keeps a high surrogate at the very end from reading past the string.
        // Such a lone surrogate falls through and is returned as its own code unit.
        if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
        { advanced = 2; return char.ConvertToUtf32(s[i], s[i + 1]); }

        advanced = 1;
        return s[i];
    }

    // -- printing ------------------------------------------------------------

    /// The <c>print</c> representation of a value (nested containers are always
    /// shown via their representation, as in GDScript).
    public static string Str(object? v) => v switch
    {
        null => "null",
        string s => s,
        StringName sn => sn.Value,
        long l => l.ToString(CultureInfo.InvariantCulture),
        int i => i.ToString(CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        // Floats print via GdMath.FloatToString.
        double d => GdMath.FloatToString(d),
        Vec2i v2 => $"({v2.x}, {v2.y})",
        Vec2 v2 => $"({GdMath.FloatToString(v2.x)}, {GdMath.FloatToString(v2.y)})",
        GdArray a => "[" + string.Join(", ", a.Select(Repr)) + "]",
        GdDict d => d.Count == 0 ? "{ }" : "{ " + string.Join(", ", d.Select(kv => Repr(kv.Key) + ": " + Repr(kv.Value))) + " }",
        IEnumerable seq => "[" + string.Join(", ", seq.Cast<object?>().Select(Repr)) + "]",
        _ => v.ToString() ?? i18n.t("dyn.9"),
    };

    /// <summary>
    /// Strings are quoted only inside containers. At top level Str prints them bare, so ["a"]
    /// prints as ["a"] but "a" prints as a.
    /// </summary>
    private static string Repr(object? v) => v is string s ? "\"" + s + "\"" : Str(v);
}
