using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Quavira.Sim.Godot
{
    // Integer rectangle (replaces Rect2 float-based rect). Half-open: [position, position+size).
    public struct Rect2i : IEquatable<Rect2i>
    {
        public Vec2i position, size;
        public readonly Vec2i Position => position;
        public readonly Vec2i Size => size;
        public Rect2i(Vec2i position, Vec2i size) { this.position = position; this.size = size; }
        public Rect2i(long x, long y, long w, long h) : this(new Vec2i(x, y), new Vec2i(w, h)) { }
        public readonly Vec2i end => position + size;
        /// <summary>
        /// The end edges are exclusive, so a point at position + size lies outside.
        /// </summary>
        public readonly bool has_point(Vec2i p) => p.ix >= position.ix && p.iy >= position.iy && p.ix < position.ix + size.ix && p.iy < position.iy + size.iy;
        /// <summary>
        /// Growing by a negative amount shrinks the rectangle, and the size can go negative.
        /// </summary>
        public readonly Rect2i grow(long by) => new Rect2i(position.ix - by, position.iy - by, size.ix + by * 2, size.iy + by * 2);
        /// <summary>
        /// Touching edges do not count as an intersection, because of the strict comparisons
        /// against the exclusive ends.
        /// </summary>
        public readonly bool intersects(Rect2i o) => position.ix < o.position.ix + o.size.ix && position.ix + size.ix > o.position.ix && position.iy < o.position.iy + o.size.iy && position.iy + size.iy > o.position.iy;
        public readonly bool Equals(Rect2i o) => position == o.position && size == o.size;
        public override readonly bool Equals(object obj) => obj is Rect2i r && Equals(r);
        public override readonly int GetHashCode() => HashCode.Combine(position, size);
    }

    // Engine StringName. Identity = value (names are compared/keyed but print as the bare value).
    public sealed class StringName : IEquatable<StringName>
    {
        public string Value { get; init; }
        public StringName(string Value) => this.Value = Value;
        public override string ToString() => Value;
        public void Deconstruct(out string Value) => Value = this.Value;
        /// <summary>
        /// Two nulls compare equal; a null left side with a non-null right side is unequal.
        /// </summary>
        public static bool operator ==(StringName left, StringName right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));
        public static bool operator !=(StringName left, StringName right) => !(left == right);
        /// <summary>
        /// Hashing by the type and by Value matches Equals, which compares Value only for exact
        /// StringName instances.
        /// </summary>
        public override int GetHashCode() => EqualityComparer<Type>.Default.GetHashCode(typeof(StringName)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Value);
        public override bool Equals(object obj) => Equals(obj as StringName);
        public bool Equals(StringName other) => ReferenceEquals(this, other) || (other is not null && typeof(StringName) == other.GetType() && EqualityComparer<string>.Default.Equals(Value, other.Value));
    }

    // GDScript array. Reference type: mutations are visible through all aliases; assign/pass is a shallow reference copy.
    public sealed class GdArray : List<object>
    {
        /// <summary>
        /// This is a shared mutable list, so appending to Empty alters it for all callers.
        /// </summary>
        public static readonly GdArray Empty = new GdArray();
        public GdArray() { }
        public GdArray(int capacity) : base(capacity) { }
        public GdArray(IEnumerable<object> items) : base(items) { }
        public static GdArray Of(params object[] items) => new GdArray(items);
        public static GdArray Typed(VType t, IEnumerable<object> items = null) { var g = items != null ? new GdArray(items) : new GdArray(); g.ElementType = t; return g; }
        public VType? ElementType { get; set; }   // element type of a typed array
        /// <summary>
        /// The new array keeps ElementType; a shallow copy shares its element references with the
        /// source.
        /// </summary>
        public GdArray Duplicate(bool deep = false) { var g = new GdArray(Count) { ElementType = ElementType }; foreach (var x in this) g.Add(deep ? Variant.DeepCopy(x) : x); return g; }
        public bool Has(object v) { foreach (var x in this) if (Variant.Eq(x, v)) return true; return false; }
        /// <summary>
        /// The sequence is materialized first, so appending an array to itself enumerates a
        /// snapshot and does not fail mid-iteration.
        /// </summary>
        public void AppendArray(IEnumerable<object> other) => AddRange([.. other]);
    }

    // GDScript dictionary. Preserves insertion order (OrderedDictionary), structural key equality.
    // Null keys are boxed to a distinct sentinel type (`GdDict.NullKey`) that no GDScript value can equal.
    public sealed class GdDict : IEnumerable<KeyValuePair<object, object>>
    {
        internal sealed class NullKey
        {
            /// <summary>
            /// All sentinel instances hash to 0, and since Instance is the only one built, every
            /// null key maps to one entry.
            /// </summary>
            public override int GetHashCode() => 0;
            public static readonly NullKey Instance = new();
        }
        internal static object NullKeyInstance => NullKey.Instance;
        /// <summary>
        /// The inner map's comparer treats null as unequal to everything except itself, so null
        /// keys are swapped for the single sentinel before every lookup and store.
        /// </summary>
        private static object BoxKey(object key) => key ?? NullKey.Instance;
        internal static bool IsNullKey(object k) => k is NullKey;
        internal static object Sentinel => NullKeyInstance;
        internal static bool IsSentinel(object k) => IsNullKey(k);
        // Unbox a stored key for presentation: Keys() and iteration go through an
        // unboxed view, so the sentinel type never leaks to callers.
        private static object UnboxKey(object k) => k is NullKey ? null : k;

        private readonly OrderedDictionary<object, object> D;

        public VType? KeyType { get; set; }
        public VType? ValueType { get; set; }

        public GdDict() => D = new(VariantKeyComparer.Instance);
        public GdDict(int capacity) => D = new(capacity, VariantKeyComparer.Instance);

        // Keys()/iteration produce UNBOXED keys (null, not the sentinel).
        public int Count => D.Count;
        public bool IsEmpty => D.Count == 0;
        /// <summary>
        /// The setter normalizes the key through Variant.Canon before boxing, while the getter boxes
        /// the raw key, so reads and writes of the same value may take different paths.
        /// </summary>
        public object this[object key] { get => D.TryGetValue(BoxKey(key), out var v) ? v : throw new KeyNotFoundException("Key not found: " + Variant.Str(key)); set => D[BoxKey(Variant.Canon(key))] = Variant.Canon(value); } 
        public bool Has(object key) => D.ContainsKey(BoxKey(Variant.Canon(key)));
        /// <summary>
        /// Long keys skip Variant.Canon and are boxed with Variant.BoxL, so they compare equal only to
        /// keys stored as boxed longs.
        /// </summary>
        public object this[long key] { get => D.TryGetValue(Variant.BoxL(key), out var v) ? v : throw new KeyNotFoundException("Key not found: " + key); set => D[Variant.BoxL(key)] = Variant.Canon(value); }
        public bool Has(long key) => D.ContainsKey(Variant.BoxL(key));
        public object Get(long key, object def = null) => D.TryGetValue(Variant.BoxL(key), out var v) ? v : def;        
        public bool Erase(long key) => D.Remove(Variant.BoxL(key));
        public object Get(object key, object def = null) => D.TryGetValue(BoxKey(Variant.Canon(key)), out var v) ? v : def;
        public bool TryGet(object key, out object value) => D.TryGetValue(BoxKey(Variant.Canon(key)), out value);
        public bool Erase(object key) => D.Remove(BoxKey(Variant.Canon(key)));
        public void Clear() => D.Clear();

        // typed get helpers
        public GdDict GetDict(object key) => Get(key) as GdDict ?? new();
        public GdArray GetArr(object key) => Get(key) as GdArray ?? new();
        public double GetF(object key, double def = 0) => TryGet(key, out var v) ? Variant.Float(v) : def;
        public long GetI(object key, long def = 0) => TryGet(key, out var v) ? Variant.Int(v) : def;
        public string GetS(object key, string def = "") => TryGet(key, out var v) ? Variant.S(v) : def;
        public bool GetB(object key, bool def = false) => TryGet(key, out var v) ? Variant.Bool(v) : def;

        public GdArray Keys() { var a = new GdArray(D.Count); foreach (var k in D.Keys) a.Add(UnboxKey(k)); return a; }
        public GdArray Values() { var a = new GdArray(D.Count); foreach (var v in D.Values) a.Add(v); return a; }
        public IEnumerable<object> KeySeq() { foreach (var k in D.Keys) yield return UnboxKey(k); }
        /// <summary>
        /// Keys are copied still boxed straight into the inner map, so a null key keeps its
        /// sentinel and is not re-normalized; only values are deep-copied.
        /// </summary>
        public GdDict Duplicate(bool deep = false) { var d = new GdDict(D.Count) { KeyType = KeyType, ValueType = ValueType }; foreach (var (k, v) in D) d.D[k] = deep ? Variant.DeepCopy(v) : v; return d; }
        /// <summary>
        /// Without overwrite, a key already present keeps its old value and its position; new keys
        /// are appended in the other dictionary's order.
        /// </summary>
        public void Merge(GdDict other, bool overwrite = false) { foreach (var (k, v) in other.D) if (overwrite || !D.ContainsKey(k)) D[k] = v; }

        // iteration: in insertion order, as KeyValuePairs
        public IEnumerator<KeyValuePair<object, object>> GetEnumerator() { foreach (var kv in D) yield return new KeyValuePair<object, object>(UnboxKey(kv.Key), kv.Value); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Add(object key, object value) => this[key] = value;
        /// A dictionary of alternating keys and values: Of(k1, v1, k2, v2).
        public static GdDict Of(params object[] kv) { var d = new GdDict(kv.Length / 2); for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1]; return d; }

        /// <summary>
        /// Keys read through Raw are still boxed, so callers have to unbox the sentinel themselves.
        /// </summary>
        internal OrderedDictionary<object, object> Raw => D;   // internal escape hatch
        internal OrderedDictionary<object, object> entries => D;

        /// <summary>
        /// This is a shared mutable instance; adding to it changes every user of Empty.
        /// </summary>
        public static readonly GdDict Empty = new GdDict();
    }

    // Structural equality/hash for Variant keys: doubles compare with NaN equal to NaN, containers deep, everything else by Equals.
    public sealed class VariantKeyComparer : IEqualityComparer<object>
    {
        public static readonly VariantKeyComparer Instance = new VariantKeyComparer();
        public bool Equals(object a, object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            // A type mismatch fails at once, so a long key 1 and a double key 1.0 stay distinct
            // entries.
            if (a.GetType() != b.GetType()) return false;
            // Doubles are checked before the switch so that NaN keys match each other; plain
            // double Equals would never let a NaN key be found again.
            if (a is double da && b is double db) return da == db || (double.IsNaN(da) && double.IsNaN(db));   // NaN == NaN here, so NaN keys can be found again
            return a switch
            {
                GdArray or GdDict => Variant.DeepEqualsStrict(a, b),
                _ => a.Equals(b),
            };
        }
        public int GetHashCode(object o) => o switch
        {
            // -0.0 and +0.0 share a hash, and all NaNs share one, consistent with Equals above.
            double f => f == 0.0 ? 0 : double.IsNaN(f) ? 1 : f.GetHashCode(),
            GdArray a => a.Aggregate(17, (h, x) => h * 31 + (x == null ? 0 : GetHashCode(x))),   // element-order-sensitive
            GdDict d => d.Count,
            _ => o.GetHashCode(),
        };
    }
}
