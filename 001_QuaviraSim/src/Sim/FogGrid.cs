using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

/// <summary>
/// One side's fog on a w-by-h grid of square cells, row-major, index z*w+x. Visibility is
/// generational: a cell is visible only while vis equals the current gen, so update() hides
/// everything at once by bumping gen instead of clearing.
/// </summary>
public class FogGrid
{
    public long w, h;
    public double cell;
    public ObfInts vis = new();      // last gen in which this cell was seen (only read back as == gen)
    public ObfInts explored = new(); // 1 once the cell has ever been seen
    public long gen = 0;
    public GdDict _stamps = new();   // r → flat [dx, dz, ...] offsets of the r-disc (shared, read-only)
    public GdDict _seen = new();     // (cz*w+cx)*256 + r → true; per-update source dedup, cleared each gen
    public List<byte> block = new(); // 1 per cell that blocks line of sight
    public List<int> _bsum = new();  //   its integral image, flat, (w+1)*(h+1)
    public GdDict _los = new();      // (cz*w+cx)<<8 | r → points a source there sees, pixel order
    public ObfInts _cnt = new();     // per cell, how many sources see it now; kept by stamp_delta
    public List<int> _flips = new(); // packed cell*2+gained since the last take_flips()

    public FogGrid(Vec2 world_size, double cell_size)
    {
        cell = cell_size;
        // Rounds up so a partial cell at the far edge still exists; a 100 by 60 world with cell 8
        // gives 13 by 8 cells.
        w = ceili(world_size.x / cell_size);
        h = ceili(world_size.y / cell_size);
        vis.resize(w * h);
        // -1 never equals a gen, which starts at 1 after the first update, so nothing reads as
        // visible before then.
        vis.fill(-1);
        explored.resize(w * h);
    }

    public void update(GdArray sources)
    {
        // Bumping gen first is what hides last update's cells; stamping then re-marks only what is
        // seen now.
        gen += 1;
        _seen.clear();
        for (int k = 0; k < sources.Count; k++)
        {
            GdArray s = A(sources[k]);
            Vec2 p = (Vec2)s[0];
            long cx = I(p.x / cell), cz = I(p.y / cell);
            long r = ceili(F(s[1]) / cell);
            // Key packs the cell index above 8 bits of radius, so it stays unique only while r <
            // 256.
            long key = ((cz * w + cx) << 8) + r;
            // Several sources in one cell with the same radius stamp identical points, so only the
            // first is stamped.
            if (_seen.has(key)) { continue; }
            _seen[key] = true;
            _stamp(cx, cz, r);
        }
    }

    public void _stamp(long cx, long cz, long r)
    {
        List<int> offsets = _offsets(cx, cz, r);
        long cur = gen;
        for (int k = 0; k < offsets.Count; k += 2)
        {
            long tx = cx + offsets[k], tz = cz + offsets[k + 1];
            if (tx < 0 || tz < 0 || tx >= w || tz >= h) { continue; }
            long i = tz * w + tx;
            vis[(int)i] = (int)cur;
            explored[(int)i] = 1;
        }
    }

    // What _stamp does, one source at a time instead of rebuilding the whole grid from them: d = +1 for a
    // source arriving, -1 for one leaving. _cnt is the per-cell count. A cell going from 0 to 1 becomes visible
    // and explored, one going back to 0 hidden; both are recorded in _flips.
    public void stamp_delta(long cx, long cz, long r, long d)
    {
        // Lazily sized because the count array is only used by callers of this incremental path.
        if (_cnt.Count != w * h) _cnt.resize(w * h);
        List<int> offsets = _offsets(cx, cz, r);
        long cur = gen;
        for (int k = 0; k < offsets.Count; k += 2)
        {
            long tx = cx + offsets[k], tz = cz + offsets[k + 1];
            if (tx < 0 || tz < 0 || tx >= w || tz >= h) { continue; }
            long i = tz * w + tx;
            long now = _cnt[(int)i] + d;
            _cnt[(int)i] = (int)now;
            if (d > 0)
            {
                // Only the 0 to 1 step flips; extra overlapping sources raise the count without
                // another flip.
                if (now == 1) { vis[(int)i] = (int)cur; explored[(int)i] = 1; _flips.append((int)(i * 2 + 1)); }
            }
            else if (now == 0) { vis[(int)i] = -1; _flips.append((int)(i * 2)); }
        }
    }

    // The flips recorded since the caller last looked. Takes ownership: the returned list is never written again,
    // so the caller may hold it past the next take_flips().
    public List<int> take_flips()
    {
        List<int> list = _flips;
        _flips = new List<int>();
        return list;
    }

    public List<int> _offsets(long cx, long cz, long r)
    {
        // Disc offsets are cached per radius and shared across sources, so callers must not modify
        // the returned list.
        List<int> offsets = _stamps.get(r, new List<int>()) as List<int>;
        if (offsets.is_empty())
        {
            _stamp_offsets(r);
            offsets = (List<int>)_stamps[r];
        }
        if (block.is_empty()) return offsets;
        // Four reads of the integral image tell whether the rect of the disc holds any blocker; where it is clear
        // every point sees the source, so this returns the list the walks below would have produced anyway.
        long x0 = maxi(cx - r, 0), z0 = maxi(cz - r, 0), x1 = mini(cx + r, w - 1), z1 = mini(cz + r, h - 1);
        // The disc lies entirely off the grid, so the bounds checks in the callers drop every
        // point anyway.
        if (x0 > x1 || z0 > z1) return offsets;
        long bw = w + 1;
        // Block count in [x0..x1]×[z0..z1] by inclusion-exclusion on the padded image; row and
        // column 0 of _bsum are zeros.
        if (_bsum[(int)((z1 + 1) * bw + x1 + 1)] - _bsum[(int)(z0 * bw + x1 + 1)]
            - _bsum[(int)((z1 + 1) * bw + x0)] + _bsum[(int)(z0 * bw + x0)] == 0) return offsets;
        long key = ((cz * w + cx) << 8) + r;
        // Occluded results are cached per source cell and radius until set_blockers clears them.
        List<int> sees = _los.get(key, new List<int>()) as List<int>;
        // An empty cached list is indistinguishable from "not computed", so a fully blocked result
        // is recomputed each call.
        if (!sees.is_empty()) return sees;
        for (int k = 0; k < offsets.Count; k += 2)
        {
            if (_sees(cx, cz, cx + offsets[k], cz + offsets[k + 1]))
            {
                sees.append(offsets[k]); sees.append(offsets[k + 1]);
            }
        }
        _los[key] = sees;
        return sees;
    }

    // Integer Bresenham with err = dx + dz, dz = -|bz-az|, dx = |bx-ax|. The terminating
    // point is tested before its own cell, so the destination never blocks its own sight.
    public bool _sees(long ax, long az, long bx, long bz)
    {
        if (ax == bx && az == bz) return true;
        long dx = absi(bx - ax), dz = -absi(bz - az);
        long sx = ax < bx ? 1 : -1, sz = az < bz ? 1 : -1;
        long err = dx + dz, x = ax, z = az;
        while (true)
        {
            long e2 = 2 * err;
            // Both steps may fire on one iteration, giving a diagonal move.
            if (e2 >= dz) { err += dz; x += sx; }
            if (e2 <= dx) { err += dx; z += sz; }
            if (x == bx && z == bz) return true;
            // Cells outside the grid never block, so lines running past the edge continue.
            if (x >= 0 && z >= 0 && x < w && z < h && block[(int)(z * w + x)] != 0) return false;
        }
    }

    public void set_blockers(List<byte> b)
    {
        // The LOS cache depends on the blockers, so it must be dropped whenever they change.
        block = b; _los.clear();
        _bsum = new List<int>();
        if (block.is_empty()) return;
        long stride = w + 1;
        // One extra row and column of zeros lets the lookups in _offsets use x0 and z0 without
        // bounds special cases.
        _bsum.resize(stride * (h + 1));
        for (long z = 0; z < h; z++)
            for (long x = 0; x < w; x++)
                _bsum[(int)((z + 1) * stride + x + 1)] = block[(int)(z * w + x)] + _bsum[(int)(z * stride + x + 1)]
                    + _bsum[(int)((z + 1) * stride + x)] - _bsum[(int)(z * stride + x)];
    }

    // row-major order, within r*r + r
    public void _stamp_offsets(long r)
    {
        List<int> o = new();
        for (long dz = -r; dz < r + 1; dz++)
            for (long dx = -r; dx < r + 1; dx++)
                if (dx * dx + dz * dz <= r * r + r) { o.append((int)dx); o.append((int)dz); }
        _stamps[r] = o;
    }

    public bool is_visible(Vec2 p)
    {
        long x = I(p.x / cell), z = I(p.y / cell);
        return x >= 0 && z >= 0 && x < w && z < h && vis[(int)(z * w + x)] == gen;
    }

    public bool is_explored(Vec2 p)
    {
        long x = I(p.x / cell), z = I(p.y / cell);
        return x >= 0 && z >= 0 && x < w && z < h && explored[(int)(z * w + x)] == 1;
    }

    public bool is_rect_visible(Rect2 r)
    {
        long x0 = maxi(I(r.position.x / cell), 0), z0 = maxi(I(r.position.y / cell), 0);
        // Subtracting 0.001 keeps a rect ending exactly on a cell edge from reaching into the next
        // cell.
        long x1 = mini(I((r.end.x - 0.001) / cell), w - 1), z1 = mini(I((r.end.y - 0.001) / cell), h - 1);
        for (long z = z0; z < z1 + 1; z++)
            for (long x = x0; x < x1 + 1; x++)
                if (vis[(int)(z * w + x)] == gen) return true;
        return false;
    }

    public bool is_rect_explored(Rect2 r)
    {
        long x0 = maxi(I(r.position.x / cell), 0), z0 = maxi(I(r.position.y / cell), 0);
        long x1 = mini(I((r.end.x - 0.001) / cell), w - 1), z1 = mini(I((r.end.y - 0.001) / cell), h - 1);
        for (long z = z0; z < z1 + 1; z++)
            for (long x = x0; x < x1 + 1; x++)
                if (explored[(int)(z * w + x)] == 0) return false;
        return true;
    }
}
