/*
 * Makes deep copies of a simulated world and converts it to bytes and back, keeping object
 * identity while leaving the world's shared data and map shared. BuildRoots indexes the objects
 * reachable from the data and map by a path. Cloning hands those objects back unchanged, and
 * saving writes their path instead of their contents. Each runtime type gets a cached TypePlan
 * that classifies it and, for ordinary classes, carries an emitted field copier. Cloner, Saver and
 * Restorer all work breadth-first: an object is first allocated or given an id and queued, and its
 * contents are handled later by Drain or Finish, so cycles and shared references lead to one copy.
 * clone_into refills copies kept by a Recycler from the previous clone of the same world instead
 * of allocating new ones.
 */
#nullable disable
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using ByteBuffer = Quavira.Sim.Content.BlobBuilder;

namespace Quavira.Sim.Sim;

/// <summary>
/// Deep copy + bit-exact save/load for the whole simulated world.
/// </summary>
public static class WorldState
{
    /// <summary>
    /// Written as the first four bytes of every save; peek and load treat any buffer whose first
    /// four bytes differ as not being a state.
    /// </summary>
    private const uint Magic = 0x53535757;
    /// <summary>
    /// Stored right after the magic; load refuses a buffer with a different value, so any change to
    /// the tag stream or header layout needs a new number here.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// Generation given to recycler entries that map a shared root to itself. clone_into's counter
    /// restarts at 1 instead of overflowing, so it never reaches this value, and pinned entries are
    /// neither refilled nor pruned.
    /// </summary>
    internal const int Pinned = int.MinValue;

    /// <summary>
    /// First segment of every root path; Resolve starts from world.data when a path begins with
    /// this and from world.map for anything else.
    /// </summary>
    private const string DataRoot = "data";
    private const string MapRoot = "map";
    /// <summary>
    /// Types declared directly in this namespace are classed Opaque. This check runs after the
    /// primitive and delegate checks but before any struct or collection check.
    /// </summary>
    private const string OpaqueNamespace = "System.Runtime.InteropServices";
    /// <summary>
    /// Non-generic types whose namespace starts with this prefix are classed Opaque too, but only
    /// after every collection branch has had its turn, and object itself is excluded.
    /// </summary>
    private const string OpaqueNamespacePrefix = "System";

    /// <summary>
    /// Plans are looked up through PlanFor, which passes BuildPlan to the cache to build one for a
    /// type it has not seen.
    /// </summary>
    private static readonly Quavira.Sim.Content.BlobCache<Type, TypePlan> Plans = new();
    /// <summary>
    /// One root index per MapData instance. A ConditionalWeakTable does not keep its key alive, so
    /// an index goes away together with its map.
    /// </summary>
    private static readonly ConditionalWeakTable<MapData, RootIndex> RootIndexes = new();

    /// <summary>
    /// Open generic definitions of the fill helpers, taken from delegates over dummy int arguments;
    /// FillFor closes them over a plan's element type or key and value types.
    /// </summary>
    private static readonly Dictionary<string, MethodInfo> FillMethods = new()
    {
        [nameof(FillList)] = new Action<object, object, Cloner>(FillList<int>).Method.GetGenericMethodDefinition(),
        [nameof(FillDictionary)] = new Action<object, object, Cloner>(FillDictionary<int, int>).Method.GetGenericMethodDefinition(),
        [nameof(FillOrderedDictionary)] = new Action<object, object, Cloner>(FillOrderedDictionary<int, int>).Method.GetGenericMethodDefinition(),
        [nameof(FillHashSet)] = new Action<object, object, Cloner>(FillHashSet<int>).Method.GetGenericMethodDefinition(),
        [nameof(FillQueue)] = new Action<object, object, Cloner>(FillQueue<int>).Method.GetGenericMethodDefinition(),
    };

    /// <summary>
    /// Cloner.Map's MethodInfo, read out of an expression tree so the emitted copier can call it.
    /// </summary>
    private static readonly MethodInfo MapMethod =
        ((MethodCallExpression)((Expression<Func<Cloner, object, object>>)((c, o) => c.Map(o))).Body).Method;

    /// <summary>
    /// Open definition of Cloner.Struct&lt;S&gt;; EmitCopier closes it over each non-plain struct
    /// field type.
    /// </summary>
    private static readonly MethodInfo StructMethod =
        ((MethodCallExpression)((Expression<Func<Cloner, int, int>>)((c, v) => c.Struct(v))).Body).Method.GetGenericMethodDefinition();

    private static TypePlan PlanFor(Type type) => Plans.Get(type, BuildPlan);

    /// <summary>
    /// The branches are tested in order and the first match wins. For example, decimal is settled
    /// as Plain before the general value-type test, a struct never reaches the array test, and
    /// List&lt;T&gt; is caught by its generic definition before the namespace-prefix Opaque test.
    /// </summary>
    private static TypePlan BuildPlan(Type type)
    {
        var plan = new TypePlan { Type = type };
        var definition = type.IsGenericType ? type.GetGenericTypeDefinition() : null;

        // string and decimal are not primitives, so they are named here to be classed Plain
        // together with primitives and enums.
        if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal))
            plan.Kind = Kind.Plain;
        else if (typeof(Delegate).IsAssignableFrom(type))
            plan.Kind = Kind.Delegate;
        else if (type.IsPointer || type == typeof(nint) || type.Namespace == OpaqueNamespace || type.IsByRefLike)
            plan.Kind = Kind.Opaque;
        else if (type.IsValueType)
        {
            plan.Fields = FieldsOf(type);
            // A struct whose fields are all plain is PlainStruct and is passed around as a value.
            // Otherwise, on each copy, CopyStruct maps its non-plain fields one by one.
            plan.Kind = plan.Fields.All(f => IsPlain(f.FieldType)) ? Kind.PlainStruct : Kind.Struct;
        }
        else if (type.IsArray)
        {
            // Only single-dimension arrays are copied; other ranks become Opaque. ElementIsPlain
            // lets Drain, Finish and Restorer move the elements in bulk.
            plan.Kind = type.GetArrayRank() == 1 ? Kind.Array : Kind.Opaque;
            plan.ElementType = type.GetElementType();
            plan.ElementIsPlain = IsPlain(plan.ElementType);
        }
        else if (type == typeof(GdDict))
            plan.Kind = Kind.GdDict;
        else if (type == typeof(AStarGrid2D))
            plan.Kind = Kind.AStar;
        else if (type == typeof(GdArray))
            plan.Kind = Kind.GdArray;
        else if (definition == typeof(List<>))
        {
            plan.Kind = Kind.List;
            plan.ElementType = type.GetGenericArguments()[0];
            plan.ElementIsPlain = IsPlain(plan.ElementType);
            // FillList is closed over the element type, so copying elements needs no reflection.
            plan.Fill = FillFor(nameof(FillList), plan.ElementType);
        }
        else if (definition == typeof(Dictionary<,>) || definition == typeof(OrderedDictionary<,>))
        {
            plan.Kind = Kind.Dictionary;
            var arguments = type.GetGenericArguments();
            plan.KeyType = arguments[0];
            plan.ValueType = arguments[1];
            // Both dictionary kinds share Kind.Dictionary and differ only in the fill helper.
            // Allocate and Restorer treat them alike through their comparer and IDictionary.
            plan.Fill = FillFor(definition == typeof(Dictionary<,>) ? nameof(FillDictionary) : nameof(FillOrderedDictionary), arguments);
        }
        else if (definition == typeof(HashSet<>))
        {
            plan.Kind = Kind.HashSet;
            plan.ElementType = type.GetGenericArguments()[0];
            plan.Fill = FillFor(nameof(FillHashSet), plan.ElementType);
        }
        else if (definition == typeof(Queue<>))
        {
            plan.Kind = Kind.Queue;
            plan.ElementType = type.GetGenericArguments()[0];
            plan.Fill = FillFor(nameof(FillQueue), plan.ElementType);
        }
        else if (type.Namespace != null && type.Namespace.StartsWith(OpaqueNamespacePrefix, StringComparison.Ordinal)
                 && !type.IsGenericType && type != typeof(object))
            plan.Kind = Kind.Opaque;
        else
        {
            // Every other type is copied field by field by a DynamicMethod covering all instance
            // fields, base classes first.
            plan.Kind = Kind.Object;
            plan.Fields = FieldsOf(type);
            plan.CopyFields = EmitCopier(type, plan.Fields);
        }

        // The signature is the type name followed by "|name:type" for each field; a class C with
        // one int field a gives "C|a:System.Int32". Types without a field list, such as arrays and
        // collections, get just the name. Restorer.ReadType compares signatures to reject saves
        // made against another layout.
        var signature = new StringBuilder(TypeName(type));
        foreach (var field in plan.Fields)
            signature.Append('|').Append(field.Name).Append(':').Append(TypeName(field.FieldType));
        plan.Signature = signature.ToString();
        return plan;
    }

    /// <summary>
    /// Falls back to Name for types whose FullName is null.
    /// </summary>
    private static string TypeName(Type type) => type.FullName ?? type.Name;

    /// <summary>True when a value of this type can be shared between a world and its copy.</summary>
    private static bool IsPlain(Type type)
    {
        // Reference types other than string are never plain. A Nullable over a non-plain type is
        // not plain. Any other value type is plain when BlobUtil.ContainsReferences returns false
        // for it.
        if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal))
            return true;
        if (!type.IsValueType
            || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>) && !IsPlain(type.GetGenericArguments()[0])))
            return false;
        return !Quavira.Sim.Content.BlobUtil.ContainsReferences(type);
    }

    private static FieldInfo[] FieldsOf(Type type)
    {
        // Each type is inserted at the front while walking up to object or ValueType, so
        // base-class fields come first. Within one class, fields are taken in metadata-token
        // order. Cloning, signatures, Saver and Restorer all use this one order, which keeps save
        // and load in step field by field.
        var chain = new List<Type>();
        for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            chain.Insert(0, t);

        var fields = new List<FieldInfo>();
        foreach (var t in chain)
            fields.AddRange(t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderBy(f => f.MetadataToken));
        return fields.ToArray();
    }

    private static Action<object, object, Cloner> EmitCopier(Type type, FieldInfo[] fields)
    {
        // The last argument of DynamicMethod skips visibility checks, so the emitted code can read
        // and write private fields. The delegate's arguments are (source, destination, cloner),
        // matching how Drain calls CopyFields.
        var method = new DynamicMethod("Copy_" + type.Name, null,
            [typeof(object), typeof(object), typeof(Cloner)], typeof(WorldState).Module, true);
        var il = method.GetILGenerator();

        foreach (var field in fields)
        {
            var fieldType = field.FieldType;
            bool plain = IsPlain(fieldType);

            // For each field the stack is built as [destination, cloner?, source value], so that
            // stfld finds the destination beneath the final value.
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Castclass, type);
            if (!plain)
                il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, type);
            il.Emit(OpCodes.Ldfld, field);

            // Struct<T> returns T, so no cast is needed. Map returns object and must be cast back
            // to the field type before stfld.
            if (!plain && fieldType.IsValueType)
                il.Emit(OpCodes.Call, StructMethod.MakeGenericMethod(fieldType));
            else if (!plain)
            {
                il.Emit(OpCodes.Call, MapMethod);
                il.Emit(OpCodes.Castclass, fieldType);
            }
            il.Emit(OpCodes.Stfld, field);
        }
        il.Emit(OpCodes.Ret);
        return (Action<object, object, Cloner>)method.CreateDelegate(typeof(Action<object, object, Cloner>));
    }

    private static RootIndex RootsFor(SimWorld w) =>
        RootIndexes.GetValue(w.map, _ => BuildRoots(w.data, w.map));

    /// <summary>Indexes every object reachable from the shared game and map data by its path.</summary>
    private static RootIndex BuildRoots(GameData data, MapData map)
    {
        // Breadth-first walk. Each newly found object is stored with its path, for example ["map",
        // ".tiles", 3], where a dotted string names a field, another string or a long is a GdDict
        // key, and an int is a list position.
        var index = new RootIndex();
        var queue = new Queue<(object, object[])>();
        // The data is seeded before the map. Since the first path recorded wins, an object
        // reachable both ways keeps the shallower path, and at equal depth the one reached first.
        AddRoot(data, [DataRoot], index, queue);
        AddRoot(map, [MapRoot], index, queue);

        while (queue.Count > 0)
        {
            var (node, path) = queue.Dequeue();
            var plan = PlanFor(node.GetType());
            switch (plan.Kind)
            {
                // Only ordinary classes, GdDict and list-like nodes are walked into. Dictionaries,
                // hash sets, queues and boxed structs found as values are indexed themselves, but
                // their contents are not.
                case Kind.Object:
                    foreach (var field in plan.Fields)
                        if (!IsPlain(field.FieldType))
                            AddRoot(field.GetValue(node), Extend(path, "." + field.Name), index, queue);
                    break;
                case Kind.GdDict:
                    foreach (var entry in ((GdDict)node).entries)
                        if (entry.Key is string or long)
                            AddRoot(entry.Value, Extend(path, entry.Key), index, queue);
                    break;
                case Kind.Array:
                case Kind.GdArray:
                case Kind.List:
                    // A GdArray's ElementIsPlain is never set, so its items are always walked; an
                    // array or list of plain elements is skipped entirely.
                    if (node is IList list && !plan.ElementIsPlain)
                        for (int i = 0; i < list.Count; i++)
                            AddRoot(list[i], Extend(path, i), index, queue);
                    break;
            }
        }
        return index;
    }

    private static void AddRoot(object node, object[] path, RootIndex index, Queue<(object, object[])> queue)
    {
        // An object already in the index is skipped, which stops cycles and keeps its first path.
        if (node == null || IsPlainValue(node) || index.Paths.ContainsKey(node))
            return;
        var kind = PlanFor(node.GetType()).Kind;
        // Plain, delegate and opaque objects are never indexed, so Map and Write handle them by
        // their kind instead of by path.
        if (kind is Kind.Plain or Kind.Delegate or Kind.Opaque)
            return;
        index.Paths[node] = path;
        queue.Enqueue((node, path));
    }

    private static object[] Extend(object[] path, object segment)
    {
        // Builds a fresh array instead of appending, because sibling paths share the parent's
        // array.
        var extended = new object[path.Length + 1];
        path.CopyTo(extended, 0);
        extended[extended.Length - 1] = segment;
        return extended;
    }

    /// <summary>Follows a root path in a world; null if it leads nowhere.</summary>
    private static object Resolve(SimWorld world, object[] path)
    {
        // The first segment is read through Variant.S, and any value other than the data root
        // means the map.
        object node = Variant.S(path[0]) == DataRoot ? world.data : world.map;
        for (int i = 1; i < path.Length && node != null; i++)
        {
            var segment = path[i];
            // A dotted string names a field unless the current node is a GdDict, where the whole
            // string is a key. An unknown field name yields null and ends the walk.
            if (segment is string name && name.StartsWith('.') && node is not GdDict)
                node = PlanFor(node.GetType()).Fields.FirstOrDefault(f => f.Name == name.Substring(1))?.GetValue(node);
            else if (node is GdDict dict)
                node = dict.entries.TryGetValue(segment, out var value) ? value : null;
            else if (node is IList list)
            {
                // The index is read through Variant.Int; an index at or past the end gives null
                // rather than throwing.
                int index = (int)Variant.Int(segment);
                node = index < list.Count ? list[index] : null;
            }
            else
                return null;
        }
        return node;
    }

    private static bool IsPlainValue(object value)
    {
        var type = value.GetType();
        // Takes a live value rather than a declared type, so a boxed struct is checked by its
        // actual runtime type.
        return type.IsPrimitive || type.IsEnum || value is string || value is decimal || (type.IsValueType && IsPlain(type));
    }

    /// <summary>Deep copy of a world; the shared game and map data stay shared.</summary>
    public static SimWorld clone(SimWorld w)
    {
        // Copies are tracked by reference identity, so an object reached twice is copied once and
        // both references lead to the same copy.
        var cloner = new Cloner(RootsFor(w), new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
        var copy = (SimWorld)cloner.Map(w);
        // Map only allocates the world's copy and queues it. Drain fills it and everything beneath
        // it, so the copy is incomplete until Drain returns.
        cloner.Drain();
        return copy;
    }

    /// <summary>Like <see cref="clone"/>, but refills the copies the recycler kept from earlier clones of the same world.</summary>
    public static SimWorld clone_into(SimWorld w, Recycler r)
    {
        var roots = RootsFor(w);
        // Entries are keyed by the source objects, so a recycler last used on another world or
        // another root index is emptied. The new roots are then pinned as copies of themselves.
        if (!ReferenceEquals(r.Source, w) || r.Roots != roots)
        {
            r.Reset();
            r.Roots = roots;
            foreach (var root in roots.Paths.Keys)
                r.Entries[root] = new RecycledEntry { Copy = root, Generation = Pinned };
            r.PinnedCount = r.Entries.Count;
        }
        r.Source = w;
        // Wraps to 1 instead of overflowing. Entries stamped with the new number are the ones
        // touched by this clone.
        r.Generation = r.Generation == int.MaxValue ? 1 : r.Generation + 1;
        // Work left queued by an earlier call is dropped so that it is not filled into this clone.
        r.Pending.Clear();

        var cloner = new Cloner(roots, r);
        var copy = (SimWorld)cloner.Map(w);
        cloner.Drain();
        r.Reused = cloner.Reused;
        r.Fresh = cloner.Fresh;

        // Counts the copies made or refilled this round; structs, delegates and grids are not
        // counted.
        int live = (int)(cloner.Reused + cloner.Fresh);
        // Prunes only when stale entries outnumber a slack of a quarter of the live count plus
        // 1024. With 4000 live copies the slack is 2024, so pruning starts once more than 6024
        // entries sit beside the pinned ones. Only entries not touched this generation and not
        // pinned are removed.
        if (r.Entries.Count - r.PinnedCount - live > live / 4 + 1024)
        {
            foreach (var entry in r.Entries)
                if (entry.Value.Generation != r.Generation && entry.Value.Generation != Pinned)
                    r.Entries.Remove(entry.Key);
        }
        return copy;
    }

    private static Action<object, object, Cloner> FillFor(string name, params Type[] args) =>
        (Action<object, object, Cloner>)FillMethods[name].MakeGenericMethod(args).CreateDelegate(typeof(Action<object, object, Cloner>));

    private static void FillList<T>(object s, object d, Cloner c)
    {
        var source = (List<T>)s;
        var target = (List<T>)d;
        // A recycled list may hold the last round's items, so it is emptied first.
        target.Clear();
        // Growing to the source's capacity, rather than its count, helps a list that keeps growing
        // avoid reallocating later. A list that already has enough room keeps its own capacity.
        if (target.Capacity < source.Count || target.Capacity == 0)
            target.Capacity = source.Capacity;
        if (PlainType<T>.IsPlain)
        {
            // SetCount gives the target the right length, then the items are copied as a single
            // span; this is only valid because plain items need no mapping.
            CollectionsMarshal.SetCount(target, source.Count);
            CollectionsMarshal.AsSpan(source).CopyTo(CollectionsMarshal.AsSpan(target));
        }
        else
        {
            for (int n = 0; n < source.Count; n++)
                target.Add(c.Copy(source[n]));
        }
    }

    private static void FillDictionary<TKey, TValue>(object s, object d, Cloner c)
    {
        var source = (Dictionary<TKey, TValue>)s;
        var target = (Dictionary<TKey, TValue>)d;
        target.Clear();
        foreach (var entry in source)
            target.Add(c.CopyKey(entry.Key), c.Copy(entry.Value));
    }

    private static void FillOrderedDictionary<TKey, TValue>(object s, object d, Cloner c)
    {
        var source = (OrderedDictionary<TKey, TValue>)s;
        var target = (OrderedDictionary<TKey, TValue>)d;
        target.Clear();
        foreach (var entry in source)
            target.Add(c.CopyKey(entry.Key), c.Copy(entry.Value));
    }

    private static void FillHashSet<T>(object s, object d, Cloner c)
    {
        var source = (HashSet<T>)s;
        var target = (HashSet<T>)d;
        target.Clear();
        foreach (var item in source)
            target.Add(c.CopyKey(item));
    }

    private static void FillQueue<T>(object s, object d, Cloner c)
    {
        var source = (Queue<T>)s;
        var target = (Queue<T>)d;
        target.Clear();
        foreach (var item in source)
            target.Enqueue(c.Copy(item));
    }

    /// <summary>Serializes the entire world to a byte buffer, preserving all object identity.</summary>
    public static byte[] save(SimWorld w)
    {
        // The body is written before the header, because the header needs nothing from it and the
        // body is compressed separately.
        var saver = new Saver(RootsFor(w));
        saver.Write(w);
        saver.Finish();

        using var stream = new MemoryStream();
        // Header layout: bytes 0-3 magic, 4-7 format version, 8-15 tick, all little-endian,
        // followed by 16 ASCII digest bytes, so the gzip body starts at offset 32.
        var header = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), FormatVersion);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(8), w.tick);
        stream.Write(header);
        // The state hash is padded with spaces or cut to exactly 16 characters; peek trims the
        // padding.
        stream.Write(Encoding.ASCII.GetBytes(w.state_hash().PadRight(16).Substring(0, 16)));
        // Disposing the GZipStream at the end of this block writes out the compressed tail.
        // leaveOpen keeps the MemoryStream usable for ToArray.
        using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, true))
            gzip.Write(saver.Output.ToArray());
        return stream.ToArray();
    }

    /// <summary>Reads just the header: (tick, digest), without decoding the graph.</summary>
    public static (long tick, string digest) peek(byte[] bytes)
    {
        // Returns (-1, "") for a buffer too short to hold a header or with a wrong magic; unlike
        // load, it does not check the version.
        if (bytes.Length < 32 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic)
            return (-1, "");
        return (BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(8)),
                Encoding.ASCII.GetString(bytes, 16, 16).Trim());
    }

    /// <summary>
    /// Restores a world from <see cref="save"/> bytes, rejoining the reconstructed object graph to [fresh].
    /// The digest is verified before returning.
    /// </summary>
    public static (SimWorld world, string error) load(SimWorld fresh, byte[] bytes)
    {
        // Any buffer under 32 bytes, or with a wrong magic or version, is rejected before anything
        // is decompressed.
        if (bytes.Length < 32 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic
            || BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4)) != FormatVersion)
            return (null, "not a SimTick state");
        var expected = peek(bytes).digest;

        byte[] payload;
        try
        {
            // The gzip body begins right after the fixed 32-byte header.
            using var src = new MemoryStream(bytes, 32, bytes.Length - 32);
            using var gz = new GZipStream(src, CompressionMode.Decompress);
            using var dst = new MemoryStream();
            gz.CopyTo(dst);
            payload = dst.ToArray();
        }
        catch (InvalidDataException) { return (null, "truncated state"); }

        SimWorld w;
        try
        {
            // Restorer joins root references to the objects in fresh, so fresh must carry the same
            // data and map content the saved world pointed at.
            var restore = new Restorer(fresh, payload);
            w = restore.Read() as SimWorld;
            restore.Finish();
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or IndexOutOfRangeException or ArgumentException or NotSupportedException)
        { return (null, "corrupt state: " + e.Message); }

        if (w is null) return (null, "state is not a SimWorld");
        // Recomputing the hash on the rebuilt world checks that it matches the one recorded at
        // save time.
        if (w.state_hash() != expected) return (null, "restored digest mismatch - sim_params changed since save");
        return (w, "");
    }

    /// <summary>
    /// Views the raw memory of an array of primitives as bytes, so Saver and Restorer can copy it
    /// in one go. The bytes are in the machine's native order.
    /// </summary>
    static Span<byte> BytesOf(Array a) => MemoryMarshal.CreateSpan(
        ref MemoryMarshal.GetArrayDataReference(a), Buffer.ByteLength(a));

    /// <summary>Live objects by type name.</summary>
    public static SortedDictionary<string, int> census(SimWorld w)
    {
        // Counts only objects the world owns: shared roots are skipped together with everything
        // beneath them, and plain values are never counted.
        var roots = RootsFor(w);
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var queue = new Queue<object>();
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        Visit(w, roots, seen, queue);

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            var plan = PlanFor(node.GetType());
            string name = TypeName(node.GetType());
            // Each object is counted once under its full type name, because Visit enqueues each
            // object only the first time it is seen.
            counts[name] = counts.GetValueOrDefault(name) + 1;

            switch (plan.Kind)
            {
                case Kind.Object:
                    foreach (var field in plan.Fields)
                        if (!IsPlain(field.FieldType))
                            Visit(field.GetValue(node), roots, seen, queue);
                    break;
                // A boxed non-plain struct is counted like an object, and all of its fields are
                // visited.
                case Kind.Struct:
                    foreach (var field in plan.Fields)
                        Visit(field.GetValue(node), roots, seen, queue);
                    break;
                case Kind.GdDict:
                    foreach (var entry in ((GdDict)node).entries)
                    {
                        Visit(entry.Key, roots, seen, queue);
                        Visit(entry.Value, roots, seen, queue);
                    }
                    break;
                case Kind.Dictionary:
                    // Both Dictionary and OrderedDictionary are enumerated here through the
                    // non-generic IDictionary.
                    foreach (DictionaryEntry entry in (IDictionary)node)
                    {
                        Visit(entry.Key, roots, seen, queue);
                        Visit(entry.Value, roots, seen, queue);
                    }
                    break;
                case Kind.Array:
                case Kind.GdArray:
                case Kind.List:
                case Kind.HashSet:
                case Kind.Queue:
                    // Collections of plain elements are counted but not enumerated.
                    if (!plan.ElementIsPlain)
                        foreach (var item in (IEnumerable)node)
                            Visit(item, roots, seen, queue);
                    break;
            }
        }
        return counts;
    }

    private static void Visit(object node, RootIndex roots, HashSet<object> seen, Queue<object> queue)
    {
        // Strings and plain values are neither counted nor walked; roots and objects already seen
        // are also left out.
        if (node == null || node is string || IsPlainValue(node) || roots.Paths.ContainsKey(node) || !seen.Add(node))
            return;
        queue.Enqueue(node);
    }

    /// <summary>Short SHA-256 digest of the serialized world.</summary>
    public static string digest(SimWorld w)
    {
        // Hashes the uncompressed body without the header, so the tick does not affect the result.
        var state = new Saver(RootsFor(w));
        state.Write(w);
        state.Finish();
        // Sixteen lowercase hex characters, which are the first 8 bytes of the SHA-256 hash.
        return Convert.ToHexStringLower(SHA256.HashData(state.Output.ToArray())).Substring(0, 16);
    }

    /// <summary>
    /// Everything the other methods need to know about one runtime type, built once by BuildPlan.
    /// Fields stays empty for kinds that are not walked field by field.
    /// </summary>
    internal sealed class TypePlan
    {
        public required Type Type;
        public Kind Kind;
        public Type ElementType;
        public Type KeyType;
        public Type ValueType;
        public bool ElementIsPlain;
        /// <summary>
        /// Set only for Kind.Object; Drain calls it with (source, copy, cloner).
        /// </summary>
        public Action<object, object, Cloner> CopyFields;
        /// <summary>
        /// Set only for List, Dictionary, HashSet and Queue plans.
        /// </summary>
        public Action<object, object, Cloner> Fill;
        public FieldInfo[] Fields = Array.Empty<FieldInfo>();
        public string Signature = "";
    }

    internal sealed class RootIndex
    {
        /// <summary>
        /// Keys are compared by reference, so two equal but distinct objects are never mistaken for
        /// the same root.
        /// </summary>
        public readonly Dictionary<object, object[]> Paths = new(ReferenceEqualityComparer.Instance);
    }

    /// <summary>Keeps the copies of one clone so the next <see cref="clone_into"/> of the same world can refill them.</summary>
    public sealed class Recycler
    {
        /// <summary>
        /// The world the entries were made from; clone_into resets everything when a different
        /// world is passed.
        /// </summary>
        internal object Source;
        internal RootIndex Roots;
        /// <summary>
        /// Stamp of the current clone; an entry carrying it is already filled for this round.
        /// </summary>
        internal int Generation;
        /// <summary>
        /// Number of pinned root entries, left out when clone_into decides whether to prune.
        /// </summary>
        internal int PinnedCount;
        /// <summary>
        /// Counts from the last clone_into: copies refilled in place and copies newly allocated.
        /// </summary>
        public long Reused;
        public long Fresh;

        public void Reset()
        {
            Source = null;
            Roots = null;
            Entries.Clear();
            // TrimExcess releases the storage of a large old map when the recycler switches
            // worlds.
            Entries.TrimExcess();
            PinnedCount = 0;
        }

        /// <summary>
        /// Maps each source object to its last copy, the plan that copy was made with, and the
        /// generation that last touched it.
        /// </summary>
        internal readonly Dictionary<object, RecycledEntry> Entries = new(ReferenceEqualityComparer.Instance);
        internal readonly Queue<(object, object, TypePlan)> Pending = new();
    }

    internal sealed class Cloner
    {
        private readonly RootIndex roots;
        private readonly Recycler recycler;
        /// <summary>
        /// In recycling mode this is the recycler's own queue, so clone_into can clear it before a
        /// run.
        /// </summary>
        private readonly Queue<(object, object, TypePlan)> pending;
        internal long Reused;
        internal long Fresh;
        /// <summary>
        /// One-entry cache over PlanFor for runs of objects of the same type.
        /// </summary>
        private Type lastType;
        private TypePlan lastPlan;
        /// <summary>
        /// Used only in plain mode; it stays null when a recycler is given, and Map then always
        /// takes the recycled path.
        /// </summary>
        private readonly Dictionary<object, object> copies;

        internal Cloner(RootIndex roots, Dictionary<object, object> copies)
        {
            this.roots = roots;
            this.copies = copies;
            pending = new Queue<(object, object, TypePlan)>();
        }

        internal Cloner(RootIndex roots, Recycler recycler)
        {
            this.roots = roots;
            this.recycler = recycler;
            pending = recycler.Pending;
        }

        private TypePlan PlanOf(Type type)
        {
            if (type != lastType)
            {
                lastType = type;
                lastPlan = PlanFor(type);
            }
            return lastPlan;
        }

        public object Map(object o)
        {
            // Strings are returned as they are in both modes.
            if (o == null || o is string)
                return o;
            if (recycler != null)
                return MapRecycled(o);

            var plan = PlanOf(o.GetType());
            if (plan.Kind is Kind.Plain or Kind.PlainStruct)
                return o;
            // The copy check comes before the root check, so an object copied once keeps returning
            // that copy.
            if (copies.TryGetValue(o, out var copy))
                return copy;
            // Shared roots are returned as they are, leaving the copy pointing at the same data
            // and map.
            if (roots.Paths.ContainsKey(o))
                return o;

            switch (plan.Kind)
            {
                case Kind.Struct:
                    // A struct is copied at once instead of being queued, since a boxed value has
                    // no identity to fill in later.
                    copy = CopyStruct(o, plan);
                    copies[o] = copy;
                    return copy;
                case Kind.Delegate:
                    // A delegate with no target is returned as it is; one bound to an object
                    // throws.
                    if (((Delegate)o).Target == null)
                        return o;
                    throw new NotSupportedException("cannot copy a delegate with a target: " + o.GetType());
                case Kind.Opaque:
                    throw new NotSupportedException("cannot copy " + o.GetType());
                case Kind.AStar:
                    // Grids are copied whole through their own Clone, without queuing.
                    copy = ((AStarGrid2D)o).Clone();
                    copies[o] = copy;
                    return copy;
            }

            // The copy is recorded before it is queued, so a cycle back to o meets the empty copy
            // rather than recursing.
            copy = Allocate(o, plan);
            copies[o] = copy;
            pending.Enqueue((o, copy, plan));
            return copy;
        }

        private object MapRecycled(object source)
        {
            var type = source.GetType();
            if (type.IsValueType)
            {
                var structPlan = PlanOf(type);
                if (structPlan.Kind is Kind.Plain or Kind.PlainStruct)
                    return source;
                // A null reference means no entry; an entry from an older round is replaced below.
                ref var entry = ref CollectionsMarshal.GetValueRefOrNullRef(recycler.Entries, source);
                if (!Unsafe.IsNullRef(ref entry) && entry.Generation == recycler.Generation)
                    return entry.Copy;
                var structCopy = CopyStruct(source, structPlan);
                recycler.Entries[source] = new RecycledEntry { Copy = structCopy, Generation = recycler.Generation };
                return structCopy;
            }

            int generation = recycler.Generation;
            // slot is a reference into Entries. No other Entries insertion or removal may happen
            // between taking it and writing through it, or the reference no longer points at the
            // stored entry. A missing key is added with a default entry.
            ref var slot = ref CollectionsMarshal.GetValueRefOrAddDefault(recycler.Entries, source, out bool exists);
            object previous = null;
            if (exists)
            {
                // Already handled this round, or a pinned root: the stored copy is the answer.
                if (slot.Generation == generation || slot.Generation == Pinned)
                    return slot.Copy;
                previous = slot.Copy;
                var old = slot.Plan;
                // A copy is reused only when it was made with a plan for the same type and, for an
                // array, with the same length. The refill then overwrites all of its contents.
                if (old != null && old.Type == type
                    && (old.Kind != Kind.Array || ((Array)slot.Copy).Length == ((Array)source).Length))
                {
                    slot.Generation = generation;
                    Reused++;
                    pending.Enqueue((source, slot.Copy, old));
                    return slot.Copy;
                }
            }

            // The plan is looked up only when the old copy cannot be reused, for example on first
            // sight or when the type changed.
            var plan = PlanOf(type);
            switch (plan.Kind)
            {
                case Kind.Delegate:
                    if (((Delegate)source).Target != null)
                        throw new NotSupportedException("cannot copy a delegate with a target: " + type);
                    // A target-free delegate maps to itself. Its entry has no Plan, so it is
                    // looked at again in each round.
                    slot = new RecycledEntry { Copy = source, Generation = generation };
                    return source;
                case Kind.Opaque:
                    throw new NotSupportedException("cannot copy " + type);
                case Kind.AStar:
                    // A grid is rebuilt each round but may reuse the previous copy's storage
                    // through CloneReusing. Since no Plan is stored, the reuse branch above never
                    // picks it.
                    var grid = ((AStarGrid2D)source).CloneReusing(previous as AStarGrid2D);
                    slot = new RecycledEntry { Copy = grid, Generation = generation };
                    return grid;
            }

            var copy = Allocate(source, plan);
            // The plan is stored so the next round can refill this copy instead of allocating.
            slot = new RecycledEntry { Copy = copy, Plan = plan, Generation = generation };
            Fresh++;
            pending.Enqueue((source, copy, plan));
            return copy;
        }

        private static object Allocate(object source, TypePlan plan) => plan.Kind switch
        {
            Kind.Array => Array.CreateInstance(plan.ElementType, ((Array)source).Length),
            Kind.GdDict => new GdDict(((GdDict)source).Count),
            Kind.GdArray => new GdArray(((GdArray)source).Count),
            Kind.Dictionary or Kind.HashSet => Activator.CreateInstance(source.GetType(), new[] { source.GetType().GetProperty("Comparer").GetValue(source) }),
            Kind.List or Kind.Queue => Activator.CreateInstance(source.GetType()),
            _ => RuntimeHelpers.GetUninitializedObject(source.GetType()),
        };

        /// <summary>
        /// Called from the emitted copier for non-plain struct fields; the value is boxed, copied
        /// and unboxed.
        /// </summary>
        public S Struct<S>(S v) where S : struct => (S)CopyStruct(v, PlanFor(typeof(S)));

        /// <summary>
        /// PlainType&lt;T&gt; is computed once per T, so plain values skip the Map call and its
        /// boxing.
        /// </summary>
        internal T Copy<T>(T value) => PlainType<T>.IsPlain ? value : (T)Map(value);

        internal T CopyKey<T>(T value) => PlainType<T>.IsPlain ? value : (T)MapKey(value);

        private object CopyStruct(object value, TypePlan plan)
        {
            // Plain structs are returned as they are, because nothing in them needs mapping.
            if (plan.Kind == Kind.PlainStruct || plan.Kind == Kind.Plain)
                return value;
            // A fresh uninitialized box; SetValue on a boxed struct writes into that box, so the
            // fields end up in the returned copy.
            var copy = RuntimeHelpers.GetUninitializedObject(plan.Type);
            foreach (var field in plan.Fields)
                field.SetValue(copy, IsPlain(field.FieldType) ? field.GetValue(value) : Map(field.GetValue(value)));
            return copy;
        }

        /// <summary>Fills every allocated copy still waiting for its contents.</summary>
        internal void Drain()
        {
            // Filling one copy can queue more, so the loop keeps going until the whole reachable
            // graph is done.
            while (pending.Count > 0)
            {
                var (source, copy, plan) = pending.Dequeue();
                switch (plan.Kind)
                {
                    case Kind.Object:
                        // Every instance field is overwritten, which is what makes a recycled copy
                        // safe to refill as it is.
                        plan.CopyFields(source, copy, this);
                        break;
                    case Kind.Array:
                    {
                        var from = (Array)source;
                        var to = (Array)copy;
                        // Plain elements are copied in bulk; others are mapped one at a time,
                        // which can queue their own contents.
                        if (plan.ElementIsPlain)
                            Array.Copy(from, to, from.Length);
                        else
                            for (int i = 0; i < from.Length; i++)
                                to.SetValue(Map(from.GetValue(i)), i);
                        break;
                    }
                    case Kind.GdDict:
                    {
                        var from = (GdDict)source;
                        var to = (GdDict)copy;
                        to.KeyType = from.KeyType;
                        to.ValueType = from.ValueType;
                        var target = to.entries;
                        var entries = from.entries;
                        // When the keys match position by position, only the values are replaced,
                        // keeping the entries and their order in place. Otherwise the dictionary
                        // is rebuilt from scratch.
                        if (SameKeys(entries, target))
                        {
                            for (int i = 0; i < entries.Count; i++)
                                target.SetAt(i, Map(entries.GetAt(i).Value));
                        }
                        else
                        {
                            // Keys are mapped through MapKey, so a collection key is fully filled
                            // before the dictionary hashes it.
                            target.Clear();
                            foreach (var entry in entries)
                                target.Add(MapKey(entry.Key), Map(entry.Value));
                        }
                        break;
                    }
                    case Kind.GdArray:
                    {
                        var from = (GdArray)source;
                        var to = (GdArray)copy;
                        to.ElementType = from.ElementType;
                        // Cleared first because a recycled GdArray may still hold the last round's
                        // items.
                        to.Clear();
                        if (to.Capacity < from.Count)
                            to.Capacity = from.Count;
                        for (int i = 0; i < from.Count; i++)
                            to.Add(Map(from[i]));
                        break;
                    }
                    case Kind.List:
                    case Kind.Dictionary:
                    case Kind.HashSet:
                    case Kind.Queue:
                        // List, dictionary, hash-set and queue copies are filled by the typed
                        // helper FillFor bound into the plan.
                        plan.Fill(source, copy, this);
                        break;
                }
            }
        }

        private static bool SameKeys(OrderedDictionary<object, object> source, OrderedDictionary<object, object> target)
        {
            int count = source.Count;
            // An empty pair returns false, which sends the caller down the rebuild path, where
            // Clear and an empty loop do the work.
            if (count != target.Count || count == 0)
                return false;
            for (int i = 0; i < count; i++)
            {
                object a = source.GetAt(i).Key;
                object b = target.GetAt(i).Key;
                // The same object on both sides matches even when it is not plain, for example a
                // shared root key.
                if (a == b)
                    continue;
                var type = a.GetType();
                // A differing key matches only when both sides are plain of the same type and
                // Equals each other. A distinct non-plain key would be a different object after
                // mapping.
                if (type != b.GetType() || PlanFor(type).Kind is not (Kind.Plain or Kind.PlainStruct) || !a.Equals(b))
                    return false;
            }
            return true;
        }

        /// <summary>Maps a dictionary key; a collection key is filled at once so it hashes as its final self.</summary>
        internal object MapKey(object key)
        {
            var copy = Map(key);
            // Drain empties the whole queue, not just the key's entry, so the key's contents and
            // everything queued before it are filled before the key is hashed.
            if (key is GdArray or GdDict)
                Drain();
            return copy;
        }
    }

    private static class PlainType<T>
    {
        /// <summary>
        /// Computed once per T when first used and read by Copy, CopyKey and FillList.
        /// </summary>
        public static readonly bool IsPlain = PlanFor(typeof(T)).Kind is Kind.Plain or Kind.PlainStruct;
    }

    private sealed class Saver
    {
        private readonly RootIndex roots;
        public readonly ByteBuffer Output;
        /// <summary>
        /// Ids are given in the order objects are first written. Restorer appends objects in that
        /// same order, so an id is also an index into its list.
        /// </summary>
        private readonly Dictionary<object, int> ids;
        /// <summary>
        /// Type ids are given in order of first use; the first use writes the name and signature,
        /// and later uses write id + 1.
        /// </summary>
        private readonly Dictionary<Type, int> typeIds;
        /// <summary>
        /// Objects waiting for their contents; Finish writes them in the order their New tags were
        /// written.
        /// </summary>
        private readonly Queue<(object, TypePlan)> pending;

        public Saver(RootIndex roots)
        {
            this.roots = roots;
            Output = new ByteBuffer();
            ids = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
            typeIds = new Dictionary<Type, int>();
            pending = new Queue<(object, TypePlan)>();
        }

        private void WriteVarint(ulong value)
        {
            // Little-endian base-128: seven bits per byte, low bits first, with the top bit set on
            // every byte except the last. For example, 300 becomes 0xAC 0x02.
            while (value >= 128)
            {
                Output.Write((byte)(value | 128));
                value >>= 7;
            }
            Output.Write((byte)value);
        }

        /// <summary>
        /// Zigzag encoding keeps small negative numbers short: 0, -1, 1, -2 become 0, 1, 2, 3
        /// before the varint step.
        /// </summary>
        private void WriteSigned(long value) => WriteVarint((ulong)(value << 1 ^ value >> 63));

        private void WriteString(string value)
        {
            // The length is the number of UTF-8 bytes, not the number of characters.
            var bytes = Encoding.UTF8.GetBytes(value);
            WriteVarint((ulong)bytes.Length);
            Output.Write(new ReadOnlySpan<byte>(bytes));
        }

        private void WriteType(Type type)
        {
            if (typeIds.TryGetValue(type, out int id))
            {
                // 0 marks a type written in full, so known ids are shifted up by one.
                WriteVarint((ulong)id + 1);
            }
            else
            {
                typeIds[type] = typeIds.Count;
                WriteVarint(0);
                WriteString(type.AssemblyQualifiedName);
                // The signature goes with the name so that ReadType can reject a type whose field
                // layout changed.
                WriteString(PlanFor(type).Signature);
            }
        }

        public void Write(object value)
        {
            // Common boxed types get short tags of their own; any other value falls through to the
            // general handling by type.
            switch (value)
            {
                case null:
                    Output.Write((byte)Tag.Null);
                    return;
                case long l:
                    Output.Write((byte)Tag.Long);
                    WriteSigned(l);
                    return;
                case double d:
                    Output.Write((byte)Tag.Double);
                    Output.WriteInt64(BitConverter.DoubleToInt64Bits(d));
                    return;
                case bool flag:
                    Output.Write((byte)Tag.Bool);
                    Output.Write(flag ? (byte)1 : (byte)0);
                    return;
                case string s:
                    Output.Write((byte)Tag.String);
                    WriteString(s);
                    return;
                case int n:
                    Output.Write((byte)Tag.Int);
                    WriteSigned(n);
                    return;
                case float f:
                    Output.Write((byte)Tag.Float);
                    // A float's 32-bit pattern fills the same 8-byte slot as a double; Read
                    // narrows it back.
                    Output.WriteInt64(BitConverter.SingleToInt32Bits(f));
                    return;
                case byte b:
                    Output.Write((byte)Tag.Byte);
                    Output.Write(b);
                    return;
            }

            // A value that GdDict.IsSentinel recognizes is written as a bare tag, and Read returns
            // GdDict.Sentinel for it.
            if (GdDict.IsSentinel(value))
            {
                Output.Write((byte)Tag.Sentinel);
                return;
            }

            var type = value.GetType();
            var plan = PlanFor(type);
            if (type.IsEnum)
            {
                Output.Write((byte)Tag.Enum);
                WriteType(type);
                // Enums are stored as their signed value together with their type; Read rebuilds
                // them with Enum.ToObject.
                WriteSigned(Convert.ToInt64(value));
            }
            else if (type.IsPrimitive)
            {
                Output.Write((byte)Tag.Primitive);
                WriteType(type);
                // The other primitives are widened to a long, and Read casts them back by type. A
                // primitive not listed here cannot be saved.
                long raw = value switch
                {
                    char c => c,
                    ulong u => (long)u,
                    uint u => u,
                    ushort u => u,
                    short s => s,
                    sbyte s => s,
                    _ => throw new NotSupportedException("unsupported primitive " + type),
                };
                Output.WriteInt64(raw);
            }
            else if (type.IsValueType)
            {
                // Structs are written inline with no id, so two references to the same box come
                // back as two boxes.
                Output.Write((byte)Tag.Struct);
                WriteType(type);
                foreach (var field in plan.Fields)
                    Write(field.GetValue(value));
            }
            else if (roots.Paths.TryGetValue(value, out var path))
            {
                Output.Write((byte)Tag.Root);
                WriteVarint((ulong)path.Length);
                foreach (var segment in path)
                    Write(segment);
            }
            else if (ids.TryGetValue(value, out int id))
            {
                Output.Write((byte)Tag.Ref);
                WriteVarint((ulong)id);
            }
            else
            {
                // Only reference types that have a plan to rebuild them get an id; delegates and
                // opaque objects stop the save.
                if (plan.Kind is Kind.Plain or Kind.PlainStruct or Kind.Struct or Kind.Delegate or Kind.Opaque)
                    throw new NotSupportedException("cannot save " + type);

                // The id is given before the contents are written, so a reference back to this
                // object from inside itself becomes a Ref tag.
                ids[value] = ids.Count;
                Output.Write((byte)Tag.New);
                WriteType(type);
                // Data Restorer needs before it can allocate: the array length, or the GdDict and
                // GdArray type markers, where -1 stands for no value.
                switch (value)
                {
                    case Array array:
                        WriteVarint((ulong)array.Length);
                        break;
                    case GdDict dict:
                        WriteSigned(dict.KeyType.HasValue ? (int)dict.KeyType.Value : -1L);
                        WriteSigned(dict.ValueType.HasValue ? (int)dict.ValueType.Value : -1L);
                        break;
                    case GdArray list:
                        WriteSigned(list.ElementType.HasValue ? (int)list.ElementType.Value : -1L);
                        break;
                }
                pending.Enqueue((value, plan));
            }
        }

        public void Finish()
        {
            while (pending.Count > 0)
            {
                var (node, plan) = pending.Dequeue();
                switch (plan.Kind)
                {
                    case Kind.Object:
                        foreach (var field in plan.Fields)
                            Write(field.GetValue(node));
                        break;
                    // Only the grid's SaveState result is written, as an ordinary value.
                    case Kind.AStar:
                        Write(((AStarGrid2D)node).SaveState());
                        break;
                    case Kind.Array:
                    {
                        var array = (Array)node;
                        // byte[] is written as it is; other primitive arrays are written as their
                        // raw memory in native order. The length is already in the New header, so
                        // no count is written here.
                        if (plan.ElementType == typeof(byte))
                            Output.Write(new ReadOnlySpan<byte>((byte[])array));
                        else if (plan.ElementIsPlain && plan.ElementType.IsPrimitive)
                            Output.Write(BytesOf(array));
                        else
                            foreach (var item in array)
                                Write(item);
                        break;
                    }
                    case Kind.GdDict:
                    {
                        var entries = ((GdDict)node).entries;
                        WriteVarint((ulong)entries.Count);
                        foreach (var entry in entries)
                        {
                            Write(entry.Key);
                            Write(entry.Value);
                        }
                        break;
                    }
                    case Kind.Dictionary:
                    {
                        var dict = (IDictionary)node;
                        WriteVarint((ulong)dict.Count);
                        foreach (DictionaryEntry entry in dict)
                        {
                            Write(entry.Key);
                            Write(entry.Value);
                        }
                        break;
                    }
                    // GdArray, List, HashSet and Queue share this branch: a count followed by each
                    // item in enumeration order.
                    default:
                    {
                        var items = ((IEnumerable)node).Cast<object>().ToList();
                        WriteVarint((ulong)items.Count);
                        foreach (var item in items)
                            Write(item);
                        break;
                    }
                }
            }
        }
    }

    private sealed class Restorer
    {
        private readonly SimWorld world;
        private readonly byte[] data;
        private int position;
        /// <summary>
        /// Filled in the order of New tags, so Ref ids index straight into it.
        /// </summary>
        private readonly List<object> objects;
        private readonly List<Type> types;
        private readonly Queue<(object, TypePlan)> pending;
        /// <summary>
        /// Grids are loaded after everything else, once the values in their saved state are filled
        /// in.
        /// </summary>
        private readonly List<(AStarGrid2D, object[])> grids;
        /// <summary>
        /// Dictionaries with collection keys, waiting to be filled after all nodes.
        /// </summary>
        private readonly List<(OrderedDictionary<object, object> Entries, (object Key, object Value)[] Read)> keyed = new();

        public Restorer(SimWorld world, byte[] data)
        {
            this.world = world;
            this.data = data;
            objects = new List<object>();
            types = new List<Type>();
            pending = new Queue<(object, TypePlan)>();
            grids = new List<(AStarGrid2D, object[])>();
        }

        private byte ReadByte() => data[position++];

        /// <summary>
        /// Inverse of WriteVarint: the low seven bits of each byte are added in at a growing shift
        /// until a byte below 128 ends the number.
        /// </summary>
        private ulong ReadVarint()
        {
            ulong value = 0;
            int shift = 0;
            while (true)
            {
                byte b = ReadByte();
                value |= (ulong)(b & 127) << shift;
                if (b < 128)
                    return value;
                shift += 7;
            }
        }

        private long ReadSigned()
        {
            ulong raw = ReadVarint();
            // Undoes zigzag: 3 gives (3 >> 1) ^ -1 = 1 ^ -1 = -2.
            return (long)(raw >> 1) ^ -(long)(raw & 1);
        }

        private long ReadRaw()
        {
            // Always reads 8 bytes, matching WriteInt64 for doubles, floats and widened
            // primitives.
            long value = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(position));
            position += 8;
            return value;
        }

        private string ReadString()
        {
            int length = (int)ReadVarint();
            string value = Encoding.UTF8.GetString(data, position, length);
            position += length;
            return value;
        }

        private Type ReadType()
        {
            ulong id = ReadVarint();
            // A non-zero id refers back to a type already read, at index id - 1.
            if (id != 0)
                return types[(int)id - 1];

            string name = ReadString();
            string signature = ReadString();
            var type = Type.GetType(name, false) ?? throw new FormatException("unknown type " + name);
            // A signature mismatch means the type's fields changed since the save, so
            // field-by-field reading would be misaligned.
            if (PlanFor(type).Signature != signature)
                throw new FormatException("layout of " + type.Name + " changed since save");
            types.Add(type);
            return type;
        }

        public object Read()
        {
            var tag = (Tag)ReadByte();
            switch (tag)
            {
                case Tag.Null:
                    return null;
                case Tag.Long:
                    // Longs are boxed through Variant.BoxL.
                    return Variant.BoxL(ReadSigned());
                case Tag.Double:
                    return BitConverter.Int64BitsToDouble(ReadRaw());
                case Tag.Bool:
                    return ReadByte() != 0;
                case Tag.String:
                    return ReadString();
                case Tag.Int:
                    return (int)ReadSigned();
                case Tag.Float:
                    // Reads the 8-byte slot and keeps the low 32 bits as the float's bit pattern.
                    return BitConverter.Int32BitsToSingle((int)ReadRaw());
                case Tag.Byte:
                    return ReadByte();
                case Tag.Sentinel:
                    return GdDict.Sentinel;
                case Tag.Enum:
                {
                    var type = ReadType();
                    return Enum.ToObject(type, ReadSigned());
                }
                case Tag.Primitive:
                {
                    var type = ReadType();
                    long raw = ReadRaw();
                    if (type == typeof(char)) return (char)raw;
                    if (type == typeof(ulong)) return (ulong)raw;
                    if (type == typeof(uint)) return (uint)raw;
                    if (type == typeof(ushort)) return (ushort)raw;
                    if (type == typeof(short)) return (short)raw;
                    if (type == typeof(sbyte)) return (sbyte)raw;
                    throw new FormatException("unsupported primitive " + type);
                }
                case Tag.Struct:
                {
                    var type = ReadType();
                    // Fields are read straight into a fresh box in FieldsOf order, with no
                    // conversion of the values.
                    var value = RuntimeHelpers.GetUninitializedObject(type);
                    foreach (var field in PlanFor(type).Fields)
                        field.SetValue(value, Read());
                    return value;
                }
                case Tag.Root:
                {
                    int length = (int)ReadVarint();
                    var path = new object[length];
                    for (int i = 0; i < length; i++)
                        path[i] = Read();
                    // Path segments are themselves tagged values; a path that no longer leads
                    // anywhere in the given world fails the load.
                    return Resolve(world, path) ?? throw new FormatException("unresolved root " + string.Join("/", path));
                }
                case Tag.Ref:
                    // A Ref refers to an object already created by an earlier New, even one whose
                    // contents are still pending.
                    return objects[(int)ReadVarint()];
                case Tag.New:
                {
                    var type = ReadType();
                    var plan = PlanFor(type);
                    object node;
                    switch (plan.Kind)
                    {
                        // Each node is created empty, with the array length and GdDict or GdArray
                        // markers read now; its contents come later in Finish.
                        case Kind.Array:
                            node = Array.CreateInstance(plan.ElementType, (int)ReadVarint());
                            break;
                        case Kind.GdDict:
                        {
                            long keyType = ReadSigned();
                            long valueType = ReadSigned();
                            node = new GdDict
                            {
                                KeyType = keyType >= 0 ? (VType)(int)keyType : null,
                                ValueType = valueType >= 0 ? (VType)(int)valueType : null,
                            };
                            break;
                        }
                        case Kind.GdArray:
                        {
                            long elementType = ReadSigned();
                            node = new GdArray { ElementType = elementType >= 0 ? (VType)(int)elementType : null };
                            break;
                        }
                        case Kind.List:
                        case Kind.Dictionary:
                        case Kind.HashSet:
                        case Kind.Queue:
                            node = Activator.CreateInstance(type);
                            break;
                        // Objects and grids are created without a constructor, since every field
                        // or the grid's state is set afterward.
                        case Kind.Object:
                        case Kind.AStar:
                            node = RuntimeHelpers.GetUninitializedObject(type);
                            break;
                        default:
                            throw new FormatException("cannot restore " + type);
                    }
                    // Added to the list right away, so a Ref inside its own contents finds it.
                    objects.Add(node);
                    pending.Enqueue((node, plan));
                    return node;
                }
                default:
                    throw new FormatException("bad tag " + tag);
            }
        }

        private static object Coerce(object value, Type type)
        {
            // Values already of the field's type, and nulls, pass through unchanged. A boxed
            // primitive of another type is converted with Convert.ChangeType. Anything else is
            // returned as it is and left to SetValue or Add to accept or throw.
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (type.IsPrimitive)
                return Convert.ChangeType(value, type);
            return value;
        }

        public void Finish()
        {
            while (pending.Count > 0)
            {
                // Queue order matches Saver.Finish exactly, so each node reads the bytes written
                // for it.
                var (node, plan) = pending.Dequeue();
                switch (plan.Kind)
                {
                    case Kind.Object:
                        foreach (var field in plan.Fields)
                            field.SetValue(node, Coerce(Read(), field.FieldType));
                        break;
                    case Kind.AStar:
                        // The grid's saved state is read now but loaded only after all other nodes
                        // are complete.
                        grids.Add(((AStarGrid2D)node, (object[])Read()));
                        break;
                    case Kind.Array:
                    {
                        var array = (Array)node;
                        // Raw copy in native order, matching BytesOf on the saving side; byte[]
                        // falls here too.
                        if (plan.ElementIsPlain && plan.ElementType.IsPrimitive)
                        {
                            var target = BytesOf(array);
                            data.AsSpan(position, target.Length).CopyTo(target);
                            position += target.Length;
                        }
                        else
                        {
                            for (int i = 0; i < array.Length; i++)
                                array.SetValue(Coerce(Read(), plan.ElementType), i);
                        }
                        break;
                    }
                    case Kind.GdDict:
                    {
                        // Keys and values are all read first, so the stream advances the same way
                        // whichever branch is taken.
                        var entries = ((GdDict)node).entries;
                        int count = (int)ReadVarint();
                        var read = new (object Key, object Value)[count];
                        for (int i = 0; i < count; i++)
                            read[i] = (Read(), Read());
                        // A collection key is still empty until its own turn in the queue, so its
                        // dictionary is filled once every node is, and the key hashes as its final self.
                        if (Array.Exists(read, e => e.Key is GdArray or GdDict))
                            keyed.Add((entries, read));
                        else
                            foreach (var (key, value) in read)
                                entries.Add(key, value);
                        break;
                    }
                    // Each key is read before its value and both are coerced to the plan's generic
                    // arguments, so a boxed long read for an int key is converted.
                    case Kind.Dictionary:
                    {
                        var dict = (IDictionary)node;
                        int count = (int)ReadVarint();
                        for (int i = 0; i < count; i++)
                        {
                            var key = Coerce(Read(), plan.KeyType);
                            dict.Add(key, Coerce(Read(), plan.ValueType));
                        }
                        break;
                    }
                    case Kind.GdArray:
                    {
                        // Items are added as they are read, without Coerce, since a GdArray holds
                        // untyped values.
                        var list = (GdArray)node;
                        int count = (int)ReadVarint();
                        for (int i = 0; i < count; i++)
                            list.Add(Read());
                        break;
                    }
                    default:
                    {
                        int count = (int)ReadVarint();
                        // Lists are filled through IList. HashSet.Add and Queue.Enqueue are found
                        // by name on the concrete type and called by reflection.
                        var add = plan.Kind == Kind.List
                            ? null
                            : node.GetType().GetMethod(plan.Kind == Kind.HashSet ? nameof(HashSet<int>.Add) : nameof(Queue<int>.Enqueue));
                        for (int i = 0; i < count; i++)
                        {
                            var item = Coerce(Read(), plan.ElementType);
                            if (add == null)
                                ((IList)node).Add(item);
                            else
                                add.Invoke(node, [item]);
                        }
                        break;
                    }
                }
            }

            // The last filled come first: a dictionary used as a key is filled before the one it keys.
            for (int i = keyed.Count - 1; i >= 0; i--)
                foreach (var (key, value) in keyed[i].Read)
                    keyed[i].Entries.Add(key, value);
            // Cleared so that a second call to Finish cannot add the same entries again.
            keyed.Clear();
            // Grids load their state last, when every object inside the saved arrays is filled.
            foreach (var (grid, state) in grids)
                grid.LoadState(state);
            grids.Clear();
        }
    }

    /// <summary>
    /// Kinds live only in memory and are never written to a save, so these values can change
    /// without affecting saved data.
    /// </summary>
    internal enum Kind
    {
        Plain = 0,
        PlainStruct = 1,
        Struct = 2,
        Array = 3,
        GdDict = 4,
        GdArray = 5,
        List = 6,
        Dictionary = 7,
        HashSet = 8,
        Queue = 9,
        Object = 10,
        Delegate = 11,
        Opaque = 12,
        AStar = 13,
    }

    /// <summary>
    /// Plan stays null for pinned roots, delegates, grids and structs, which keeps them out of the
    /// in-place refill branch of MapRecycled.
    /// </summary>
    internal struct RecycledEntry
    {
        public object Copy;
        public TypePlan Plan;
        public int Generation;
    }

    /// <summary>
    /// Each tag is the first byte of every written value and is read back by number, so renumbering
    /// a tag makes earlier saves unreadable unless FormatVersion changes too.
    /// </summary>
    private enum Tag : byte
    {
        Null = 0,
        Ref = 1,
        New = 2,
        Root = 3,
        Long = 4,
        Double = 5,
        Bool = 6,
        String = 7,
        Int = 8,
        Float = 9,
        Byte = 10,
        Primitive = 11,
        Enum = 12,
        Struct = 13,
        Sentinel = 14,
    }
}
