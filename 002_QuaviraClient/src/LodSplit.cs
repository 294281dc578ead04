using Godot;
using System;

namespace Quavira.Client;

/// LOD bucketing helper: one pass over a float[20]xN row buffer instead of N
/// GDScript dict lookups + appends (5.7k objects/frame for a full settlement).
[GlobalClass]
public partial class LodSplit : RefCounted
{
    const int Stride = 20;

    // rows: the batch buffer ([12+inv4+prev4 color pairs]). d2: squared LOD bounds ASCENDING
    // with levels-1 entries (level = number of exceeded bounds); payload slices = 20 floats.
    public Godot.Collections.Array split(float[] rows, int n, Vector3 cam, float[] d2, int levels)
    {
        // Clamps n so a short buffer never reads past its end; trailing floats that don't fill a
        // full 20-float row are ignored.
        n = Mathf.Min(n, rows.Length / Stride);
        var lv = new byte[n];
        var count = new int[levels];
        for (int i = 0; i < n; i++) {
            int o = i * Stride;
            // The camera-relative position comes from floats 3, 7 and 11 of each row, the
            // translation column of the row's transform.
            float dx = rows[o + 3] - cam.X, dy = rows[o + 7] - cam.Y, dz = rows[o + 11] - cam.Z;
            float d = dx * dx + dy * dy + dz * dz;
            // Level is the count of ascending squared bounds reached, capped at levels-1; with d2
            // = [100, 400] a distance of 15 (d=225) lands in level 1.
            int L = 0; while (L < d2.Length && L < levels - 1 && d >= d2[L]) L++;
            lv[i] = (byte)L; count[L]++;
        }
        var out_ = new float[levels][];
        var pos = new int[levels];
        // Counting first lets each level array be sized exactly, so the copy pass never grows a
        // buffer; empty levels still get a zero-length array.
        for (int L = 0; L < levels; L++) out_[L] = new float[count[L] * Stride];
        for (int i = 0; i < n; i++) {
            int L = lv[i];
            Array.Copy(rows, i * Stride, out_[L], pos[L], Stride);
            pos[L] += Stride;
        }
        var godotOut = new Godot.Collections.Array();
        foreach (var a in out_) godotOut.Add(a);
        return godotOut;
	}
}
