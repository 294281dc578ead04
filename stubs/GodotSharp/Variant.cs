// Stand-in for the Godot engine's C# API, written for running the client classes without the engine.
using System.Collections;
using System.Linq;

namespace Godot;

/// A Godot value: the boxed CLR value (long, double, string, vectors, objects, collections, packed
/// arrays as CLR arrays), typed with Godot's Variant.Type numbering.
public readonly struct Variant : System.IEquatable<Variant>
{
    public enum Type : long
    {
        Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Rect2I, Vector3, Vector3I, Transform2D, Vector4, Vector4I,
        Plane, Quaternion, Aabb, Basis, Transform3D, Projection, Color, StringName, NodePath, Rid, Object, Callable, Signal,
        Dictionary, Array, PackedByteArray, PackedInt32Array, PackedInt64Array, PackedFloat32Array, PackedFloat64Array,
        PackedStringArray, PackedVector2Array, PackedVector3Array, PackedColorArray, PackedVector4Array,
    }

    readonly object _o;
    Variant(object o) => _o = o;

    public object Obj => _o;

    /// <summary>
    /// Values of types without a case here, such as a Vector4, Transform3D or Callable wrapped
    /// through From, report Nil in this stub, whereas Godot reports each value's own type.
    /// </summary>
    public Type VariantType => _o switch
    {
        bool => Type.Bool, long => Type.Int, double => Type.Float, string => Type.String, Vector2 => Type.Vector2,
        Vector2I => Type.Vector2I, Rect2 => Type.Rect2, Rect2I => Type.Rect2I, Vector3 => Type.Vector3, Color => Type.Color,
        StringName => Type.StringName, GodotObject => Type.Object, Collections.Dictionary => Type.Dictionary,
        Collections.Array => Type.Array, byte[] => Type.PackedByteArray, int[] => Type.PackedInt32Array,
        long[] => Type.PackedInt64Array, float[] => Type.PackedFloat32Array, double[] => Type.PackedFloat64Array,
        string[] => Type.PackedStringArray, Vector2[] => Type.PackedVector2Array, Vector3[] => Type.PackedVector3Array,
        Color[] => Type.PackedColorArray, _ => Type.Nil,
    };

    /// Wraps a CLR value the way the engine marshals it: integers as long, reals as double.
    internal static Variant From(object o) => o switch
    {
        Variant v => v,
        sbyte or byte or short or ushort or int or uint or long or System.Enum => System.Convert.ToInt64(o),
        float f => (double)f,
        _ => new Variant(o),
    };

    /// The value as a parameter of type t, for reflective calls.
    internal object To(System.Type t) => t == typeof(Variant) ? this
        : _o is System.IConvertible && (t.IsPrimitive || t.IsEnum) ? (t.IsEnum ? System.Enum.ToObject(t, AsInt64()) : System.Convert.ChangeType(_o, t))
        : _o;

    /// <summary>
    /// A non-empty string reads as false here because it goes through AsDouble, whereas Godot
    /// counts any non-empty string as true.
    /// </summary>
    public bool AsBool() => _o is bool b ? b : AsDouble() != 0;
    /// <summary>
    /// A string gives 0 here, whereas Godot parses a numeric string into its number.
    /// </summary>
    public long AsInt64() => _o switch { long l => l, double d => (long)d, bool b => b ? 1 : 0, _ => 0 };
    public int AsInt32() => (int)AsInt64();
    public double AsDouble() => _o switch { double d => d, long l => l, bool b => b ? 1 : 0, _ => 0 };
    public string AsString() => _o switch
    {
        null => "<null>",
        bool b => b ? "true" : "false",
        System.IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => _o.ToString(),
    };
    public Vector2 AsVector2() => _o switch { Vector2 v => v, Vector2I i => new(i.X, i.Y), _ => default };
    public Vector2I AsVector2I() => _o switch { Vector2I i => i, Vector2 v => new((int)v.X, (int)v.Y), _ => default };
    public GodotObject AsGodotObject() => _o as GodotObject;
    public Collections.Dictionary AsGodotDictionary() => _o as Collections.Dictionary ?? new();
    public Collections.Array AsGodotArray() => _o switch
    {
        Collections.Array a => a,
        System.Array p => new(p.Cast<object>().Select(From)),
        _ => new(),
    };

    /// Packed arrays come out as a copy, as from the engine; an Array or another packed array is
    /// converted element by element, anything else gives an empty array.
    T[] Packed<T>(System.Func<Variant, T> f) => _o switch
    {
        T[] a => (T[])a.Clone(),
        System.Array or Collections.Array => ((IEnumerable)_o).Cast<object>().Select(x => f(From(x))).ToArray(),
        _ => [],
    };
    public byte[] AsByteArray() => Packed(x => (byte)x.AsInt64());
    public int[] AsInt32Array() => Packed(x => x.AsInt32());
    public float[] AsFloat32Array() => Packed(x => (float)x.AsDouble());
    public double[] AsFloat64Array() => Packed(x => x.AsDouble());
    public Vector2[] AsVector2Array() => Packed(x => x.AsVector2());
    public Vector3[] AsVector3Array() => Packed(x => x._o is Vector3 v ? v : default);
    public Color[] AsColorArray() => Packed(x => x._o is Color c ? c : default);

    public static implicit operator Variant(bool v) => new(v);
    public static implicit operator Variant(byte v) => new((long)v);
    public static implicit operator Variant(int v) => new((long)v);
    public static implicit operator Variant(long v) => new(v);
    public static implicit operator Variant(float v) => new((double)v);
    public static implicit operator Variant(double v) => new(v);
    public static implicit operator Variant(string v) => new(v ?? "");
    public static implicit operator Variant(Vector2 v) => new(v);
    public static implicit operator Variant(Vector2I v) => new(v);
    public static implicit operator Variant(Rect2 v) => new(v);
    public static implicit operator Variant(Rect2I v) => new(v);
    public static implicit operator Variant(GodotObject v) => new(v);
    public static implicit operator Variant(Collections.Dictionary v) => new(v);
    public static implicit operator Variant(Collections.Array v) => new(v);
    public static implicit operator Variant(byte[] v) => new(v);
    public static implicit operator Variant(int[] v) => new(v);
    public static implicit operator Variant(long[] v) => new(v);
    public static implicit operator Variant(float[] v) => new(v);
    public static implicit operator Variant(double[] v) => new(v);
    public static implicit operator Variant(string[] v) => new(v);
    public static implicit operator Variant(Vector2[] v) => new(v);
    public static implicit operator Variant(Vector3[] v) => new(v);
    public static implicit operator Variant(Color[] v) => new(v);

    // Dictionary keys compare by value like Godot: String and StringName alike, other types never
    // equal across types, arrays by their elements, objects by identity.
    static object Key(object o) => o is StringName s ? s.ToString() : o;
    public bool Equals(Variant other)
    {
        object a = Key(_o), b = Key(other._o);
        return a is System.Array or Collections.Array
            ? a.GetType() == b?.GetType() && ((IEnumerable)a).Cast<object>().Select(From).SequenceEqual(((IEnumerable)b).Cast<object>().Select(From))
            : Equals(a, b);
    }
    public override bool Equals(object obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => Key(_o) switch
    {
        null => 0,
        System.Array a => a.Length,
        Collections.Array a => a.Count,
        var k => k.GetHashCode(),
    };
}
