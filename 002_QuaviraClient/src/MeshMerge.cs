/*
 * Merges the triangle surfaces of many ArrayMeshes into one mesh, moving each by its offset and
 * also storing that offset per vertex in CUSTOM3 as four half floats. Read turns a mesh into Surf
 * records and caches the result in a static dictionary by instance id; a null result, meaning the
 * mesh can't be merged, is cached too. merge groups surfaces by a format key in first-seen order,
 * and AddGroup joins each group into one surface through Concat. fix_winding works on its own: it
 * flips indexed triangles against their vertex normals and rebuilds the mesh only when something
 * changed.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Quavira.Client;

// One-time recenter-and-merge of many compatible-format surfaces on the packed
// grass patch mesh. The price is one drawcall for the whole patch instead of ~13k.
[GlobalClass]
public partial class MeshMerge : RefCounted
{
    /// <summary>
    /// Number of array slots in a surface's arrays; the Index slot is skipped when building keys.
    /// </summary>
    const int NTypes = 13; // ARRAY_MAX
    /// <summary>
    /// Custom channels sit in array slots 6 to 9; the custom format field of channel c starts at
    /// format bit 13 + 3c and is 3 bits wide.
    /// </summary>
    const int Custom0 = 6, Custom3 = 9, CustomShift = 13, CustomBits = 3;
    const ulong CustomMask = (1UL << CustomBits) - 1;

    // Per-surface extraction is cached by ArrayMesh instance: one mesh is read many
    // times per anchor build (grass archetypes repeat across hundreds of anchors), and the
    // extraction swamped the actual merge math. Geometry refetched from a game
    // bundle dict is a new instance and just misses.
    static readonly System.Collections.Generic.Dictionary<ulong, Surf[]> Cache = new();

    /// <summary>
    /// Decoded copy of one surface. N, Tan, Col, Uv and Uv2 stay null when absent; Custom[c] holds
    /// a byte[] or float[] for channels 0 to 2.
    /// </summary>
    sealed class Surf {
        public ulong Key;
        public int Count;
        public Vector3[] V = Array.Empty<Vector3>(), N;
        public float[] Tan;
        public Color[] Col;
        public Vector2[] Uv, Uv2;
        public readonly object[] Custom = new object[CustomBits];
        public int[] Idx = Array.Empty<int>();
    }

    static Surf[] Read(ArrayMesh am)
    {
        var id = am.GetInstanceId();
        // A hit can be null, so a rejected mesh is not examined again.
        if (Cache.TryGetValue(id, out var hit)) return hit;
        Surf[] res = null;
        // A mesh with blend shapes leaves res null, and that null is cached.
        if (am.GetBlendShapeCount() == 0)
        {
            var list = new List<Surf>();
            bool ok = true;
            for (int s = 0; s < am.GetSurfaceCount() && ok; s++)
            {
                if (am.SurfaceGetPrimitiveType(s) != Mesh.PrimitiveType.Triangles) { ok = false; break; }
                var a = am.SurfaceGetArrays(s);
                // Skinned surfaces and surfaces with their own CUSTOM3 are rejected, because
                // AddGroup writes the per-vertex offsets into CUSTOM3.
                if (a[(int)Mesh.ArrayType.Bones].VariantType != Variant.Type.Nil || a[Custom3].VariantType != Variant.Type.Nil) { ok = false; break; }
                var sf = new Surf { V = a[0].AsVector3Array() };
                sf.Count = sf.V.Length;
                // An empty surface is dropped without rejecting the whole mesh.
                if (sf.Count == 0) continue;
                var fmt = (ulong)(long)am.SurfaceGetFormat(s);
                for (int t = 0; t < NTypes; t++)
                {
                    if (t == (int)Mesh.ArrayType.Index) continue;
                    // Bits 0 to 12 mark which arrays are present, so only surfaces with the same
                    // layout are grouped.
                    if (a[t].VariantType != Variant.Type.Nil) sf.Key |= 1UL << t;
                }
                if (a[1].VariantType != Variant.Type.Nil) sf.N = a[1].AsVector3Array();
                if (a[2].VariantType != Variant.Type.Nil) sf.Tan = a[2].AsFloat32Array();
                if (a[3].VariantType != Variant.Type.Nil) sf.Col = a[3].AsColorArray();
                if (a[4].VariantType != Variant.Type.Nil) sf.Uv = a[4].AsVector2Array();
                if (a[5].VariantType != Variant.Type.Nil) sf.Uv2 = a[5].AsVector2Array();
                for (int c = 0; c < CustomBits; c++)
                {
                    var cv = a[Custom0 + c];
                    if (cv.VariantType == Variant.Type.Nil) continue;
                    // Because + binds tighter than shifts, channel 1 takes format bits 16 to 18
                    // and moves them to key bits 35 to 37.
                    sf.Key |= ((fmt >> CustomShift + CustomBits * c) & CustomMask) << 32 + CustomBits * c;
                    sf.Custom[c] = cv.VariantType == Variant.Type.PackedByteArray ? cv.AsByteArray() : cv.AsFloat32Array();
                    // Bit 48 + c keeps byte-backed and float-backed data for the same channel in
                    // separate groups.
                    if (cv.VariantType == Variant.Type.PackedByteArray) sf.Key |= 1UL << 48 + c;
                }
                var idx = a[(int)Mesh.ArrayType.Index];
                if (idx.VariantType != Variant.Type.Nil) sf.Idx = idx.AsInt32Array();
                else
                {
                    // A non-indexed surface gets the identity index 0..Count-1, so every merged
                    // group can be indexed.
                    sf.Idx = new int[sf.Count];
                    for (int k = 0; k < sf.Count; k++) sf.Idx[k] = k;
                }
                list.Add(sf);
            }
            if (ok) res = list.ToArray();
        }
        Cache[id] = res;
        return res;
    }

    // Build one ArrayMesh from meshes[i] translated by offsets[i] (Vector3[]).
    // Returns null if an entry isn't an ArrayMesh, carries unsupported surfaces
    // (non-triangle, skinned, blend shapes, CUSTOM3), or nothing is left to merge.
    public ArrayMesh merge(Godot.Collections.Array meshes, Vector3[] offsets)
    {
        var groups = new Dictionary<ulong, List<(Surf s, Vector3 o)>>();
        var order = new List<ulong>();
        for (int i = 0; i < meshes.Count; i++)
        {
            var am = meshes[i].Obj as ArrayMesh;
            if (am == null) return null;
            var surfs = Read(am);
            if (surfs == null) return null;
            // A mesh with no matching offset is placed at the origin.
            var off = i < offsets.Length ? offsets[i] : Vector3.Zero;
            foreach (var s in surfs)
            {
                // order records keys by first appearance, so the output surfaces follow input
                // order.
                if (!groups.TryGetValue(s.Key, out var l)) { l = new(); groups[s.Key] = l; order.Add(s.Key); }
                l.Add((s, off));
            }
        }
        // Null as well when every surface was empty.
        if (order.Count == 0) return null;
        var res = new ArrayMesh();
        foreach (var key in order) AddGroup(res, groups[key], key);
        return res;
    }

    static void AddGroup(ArrayMesh mesh, List<(Surf s, Vector3 o)> parts, ulong key)
    {
        int nv = 0, ni = 0;
        // Every part shares one key, so parts[0] decides below which optional arrays exist.
        foreach (var p in parts) { nv += p.s.Count; ni += p.s.Idx.Length; }
        var verts = new Vector3[nv];
        // 8 bytes per vertex: the half-float bits of offset x, y, z and 1.0, each stored low byte
        // first.
        var pivots = new byte[nv * 8];
        var idx = new int[ni];
        int o3 = 0, ib = 0;
        foreach (var (s, off) in parts)
        {
            var fx = System.BitConverter.HalfToUInt16Bits((Half)off.X);
            var fy = System.BitConverter.HalfToUInt16Bits((Half)off.Y);
            var fz = System.BitConverter.HalfToUInt16Bits((Half)off.Z);
            var fw = System.BitConverter.HalfToUInt16Bits((Half)1f);
            for (int i = 0; i < s.Count; i++)
            {
                verts[o3 + i] = s.V[i] + off;
                int o = (o3 + i) * 8;
                pivots[o] = (byte)fx; pivots[o + 1] = (byte)(fx >> 8);
                pivots[o + 2] = (byte)fy; pivots[o + 3] = (byte)(fy >> 8);
                pivots[o + 4] = (byte)fz; pivots[o + 5] = (byte)(fz >> 8);
                pivots[o + 6] = (byte)fw; pivots[o + 7] = (byte)(fw >> 8);
            }
            // Indices are rebased by the vertices already written; after a 4-vertex part, index 0
            // becomes 4.
            for (int i = 0; i < s.Idx.Length; i++) idx[ib + i] = s.Idx[i] + o3;
            ib += s.Idx.Length; o3 += s.Count;
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize(NTypes);
        arrays[(int)Mesh.ArrayType.Vertex] = verts;
        arrays[(int)Mesh.ArrayType.Index] = idx;
        arrays[Custom3] = pivots;
        if (parts[0].s.N != null) arrays[(int)Mesh.ArrayType.Normal] = Concat(parts, s => s.N, 1, nv);
        if (parts[0].s.Tan != null) arrays[(int)Mesh.ArrayType.Tangent] = Concat(parts, s => s.Tan, 4, nv);
        if (parts[0].s.Col != null) arrays[(int)Mesh.ArrayType.Color] = Concat(parts, s => s.Col, 1, nv);
        if (parts[0].s.Uv != null) arrays[(int)Mesh.ArrayType.TexUV] = Concat(parts, s => s.Uv, 1, nv);
        if (parts[0].s.Uv2 != null) arrays[(int)Mesh.ArrayType.TexUV2] = Concat(parts, s => s.Uv2, 1, nv);
        // The format starts with CUSTOM3 declared as RGBA half, to match pivots.
        ulong fmt = (ulong)Mesh.ArrayCustomFormat.RgbaHalf << (CustomShift + CustomBits * 3); // CUSTOM3: per-vertex offset
        for (int c = 0; c < CustomBits; c++)
        {
            if (parts[0].s.Custom[c] == null) continue;
            var grp = (key >> 32 + CustomBits * c) & CustomMask;
            int ci = c; // capture
            if (parts[0].s.Custom[c] is byte[] cb)
            {
                // Bytes per vertex come from the first part, for example 64 bytes over 16 vertices
                // gives 4, with a minimum of 1.
                arrays[Custom0 + c] = Concat(parts, s => (byte[])s.Custom[ci], Math.Max(cb.Length / parts[0].s.Count, 1), nv);
            }
            else if (grp == (ulong)Godot.Mesh.ArrayCustomFormat.RgbaFloat) // RGBA_FLOAT is packed down to RGBA_HALF
            {
                // Four floats per vertex are turned into half floats, 2 bytes each with the low
                // byte first, and the channel is then declared RGBA half.
                var fl = Concat(parts, s => (float[])s.Custom[ci], 4, nv);
                var hb = new byte[fl.Length * 2];
                for (int i = 0; i < fl.Length; i++) { var h = System.BitConverter.HalfToUInt16Bits((Half)fl[i]); hb[i * 2] = (byte)h; hb[i * 2 + 1] = (byte)(h >> 8); }
                arrays[Custom0 + c] = hb; grp = (ulong)Godot.Mesh.ArrayCustomFormat.RgbaHalf;
            }
            else
            {
                // Floats per vertex come from the first part, with a minimum of 1.
                int per = Math.Max(((float[])parts[0].s.Custom[c]).Length / parts[0].s.Count, 1);
                arrays[Custom0 + c] = Concat(parts, s => (float[])s.Custom[ci], per, nv);
            }
            fmt |= grp << (CustomShift + CustomBits * c);
        }
        mesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arrays, null, null, (Godot.Mesh.ArrayFormat)(long)fmt);
    }

    // Flip triangles whose cross-product normal points along their averaged vertex
    // normals (cosine > 0.3); the mesh is rebuilt only if any changed. Returns number fixed.
    public int fix_winding(ArrayMesh m)
    {
        int n = m.GetSurfaceCount();
        var surfs = new List<(Godot.Collections.Array a, Mesh.PrimitiveType pt, ulong fmt, Material mat, string name)>();
        int fixedN = 0;
        for (int s = 0; s < n; s++)
        {
            var a = m.SurfaceGetArrays(s);
            var fmt0 = (ulong)(long)m.SurfaceGetFormat(s);
            // The rebuilt format holds only the custom-format fields of channels that are present,
            // so AddSurfaceFromArrays gets their layout back.
            ulong fmt = 0;
            for (int c = 0; c <= Custom3 - Custom0; c++)
                if (a[Custom0 + c].VariantType != Variant.Type.Nil) fmt |= ((fmt0 >> CustomShift + CustomBits * c) & CustomMask) << CustomShift + CustomBits * c;
            var pt = m.SurfaceGetPrimitiveType(s);
            if (pt == Mesh.PrimitiveType.Triangles && a[(int)Mesh.ArrayType.Index].VariantType != Variant.Type.Nil
                && a[(int)Mesh.ArrayType.Normal].VariantType != Variant.Type.Nil && m.GetBlendShapeCount() == 0)
            {
                var verts = a[0].AsVector3Array();
                var nrms = a[(int)Mesh.ArrayType.Normal].AsVector3Array();
                var idx = a[(int)Mesh.ArrayType.Index].AsInt32Array();
                // Count before this surface, used to tell whether its indices changed.
                int fixs = fixedN;
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    var p1 = verts[idx[i]]; var p2 = verts[idx[i + 1]]; var p3 = verts[idx[i + 2]];
                    var wn = (p2 - p1).Cross(p3 - p1);
                    var wl = wn.Length();
                    // Degenerate triangles have no usable face normal.
                    if (wl < 1e-8f) continue;
                    var avg = nrms[idx[i]] + nrms[idx[i + 1]] + nrms[idx[i + 2]];
                    if (avg.LengthSquared() < 1e-8f) continue;
                    // Dividing by wl gives the cosine between the face normal and the averaged
                    // vertex normal; swapping the second and third index reverses the winding.
                    if (wn.Dot(avg.Normalized()) / wl > 0.3f) { (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]); fixedN++; }
                }
                // The edited indices are written back into the surface arrays that are re-added
                // later.
                if (fixedN > fixs) a[(int)Mesh.ArrayType.Index] = idx;
            }
            surfs.Add((a, pt, fmt, m.SurfaceGetMaterial(s), m.SurfaceGetName(s)));
        }
        // Nothing flipped, so the mesh is left untouched.
        if (fixedN == 0) return 0;
        // Every surface is re-added in its original order, so index s still matches its saved
        // material and name.
        m.ClearSurfaces();
        for (int s = 0; s < surfs.Count; s++)
        {
            var (a, pt, fmt, mtl, nm) = surfs[s];
            m.AddSurfaceFromArrays(pt, a, null, null, (Godot.Mesh.ArrayFormat)(long)fmt);
            if (mtl != null) m.SurfaceSetMaterial(s, mtl);
            m.SurfaceSetName(s, nm);
        }
        return fixedN;
    }

    /// <summary>
    /// Output is per values per vertex across nv vertices, and o counts vertices. A source is
    /// copied up to Count * per values, so a short source leaves zeros in the rest of its span.
    /// </summary>
    static T[] Concat<T>(List<(Surf s, Vector3 o)> parts, Func<Surf, T[]> get, int per, int nv)
    {
        var res = new T[nv * per];
        int o = 0;
        foreach (var p in parts)
        {
            var src = get(p.s);
            System.Array.Copy(src, 0, res, o * per, Math.Min(src.Length, p.s.Count * per));
            o += p.s.Count;
        }
        return res;
    }
}
