/*
 * Files entities into a uniform grid of square cells so that neighbour lookups scan only nearby
 * cells. insert places each entity by its position, query gathers candidates from every cell
 * overlapping a square around a point, and clear empties only the cells recorded in _used since
 * the last clear.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;
namespace Quavira.Sim.Sim;

public class SpatialHash
{
    public double bs;
    public long bw;
    public long bh;
    public GdArray buckets = []; public List<int> _used = new List<int>();
    public SpatialHash(Vec2 world_size, double bucket_size)
    {
        bs = bucket_size;
        // Example: a world 100 by 64 with bs 32 gives bw = 4 and bh = 2. Cell (cx, cy) is stored
        // at index cy * bw + cx.
        bw = G.ceili((world_size.x / bs));
        bh = G.ceili((world_size.y / bs));
        buckets.resize(bw * bh);
        for (long i = 0; i < buckets.Count; i++) buckets[(int)i] = new GdArray();
    }

    public void clear()
    {
        for (int bi1 = 0; bi1 < _used.Count; bi1++) { int bi = _used[bi1]; ((GdArray)buckets[bi]).Clear(); }
        _used.Clear();
    }

    public void insert(SimEntity e)
    {
        // Clamping sends positions outside the world to the edge cells. For example, x = 70 with
        // bs 32 gives cx 2.
        long cx = G.I(G.clampi(G.I((e.pos.x / bs)), 0, (bw - 1)));
        long cy = G.I(G.clampi(G.I((e.pos.y / bs)), 0, (bh - 1)));
        GdArray cell = (GdArray)buckets[(int)(((cy * bw) + cx))];
        if (cell.Count == 0) { _used.Add((int)((cy * bw) + cx)); } cell.Add(e);
    }

    /// <summary>
    /// The cell is found from the current pos, so an entity must be removed before its position
    /// changes.
    /// </summary>
    public void remove(SimEntity e)
    {
        long cx = G.I(G.clampi(G.I((e.pos.x / bs)), 0, (bw - 1)));
        long cy = G.I(G.clampi(G.I((e.pos.y / bs)), 0, (bh - 1)));
        ((GdArray)buckets[(int)(((cy * bw) + cx))]).erase(e);
    }

    public void query(Vec2 p, double radius, GdArray @out)
    {
        long x0 = G.I(G.clampi(G.I(((p.x - radius) / bs)), 0, (bw - 1)));
        long x1 = G.I(G.clampi(G.I(((p.x + radius) / bs)), 0, (bw - 1)));
        long y0 = G.I(G.clampi(G.I(((p.y - radius) / bs)), 0, (bh - 1)));
        long y1 = G.I(G.clampi(G.I(((p.y + radius) / bs)), 0, (bh - 1)));
        for (long yy = y0; yy < (y1 + 1); yy++)
        {
            long row = yy * bw;
            for (long xx = x0; xx < (x1 + 1); xx++)
            {
                GdArray cell = (GdArray)buckets[(int)(((row + xx)))];
                @out.AddRange(cell);
            }
        }
    }
}
