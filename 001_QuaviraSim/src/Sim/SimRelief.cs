using System.Collections.Generic;
using System.Linq;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using Keys = ait.akl;

namespace Quavira.Sim.Sim;

// Derives, once at match start, the nav grid's `steep` layer, the per-class
// speed multiplier it implies (so units move correctly on a slope, not merely
// avoid one), the high-ground mask vision and engagement read, and the fog
// blocker cells.

public class SimRelief
{
    public SimWorld w = null;
    public bool enabled = false;
    public long steep_cm = 60;
    public long build_max_cm = 40;
    public long high_cm = 300;
    public long high_r = 4;
    public double range_up = 1.1, range_down = 0.9, vision_up = 1.1;
    public List<byte> steep = new List<byte>();   // occ value 1 = steep, 0 = open
    public List<byte> high = new List<byte>();    // a cell is high ground iff some cell within high_r stands >= high_cm lower
    public List<double> _mult = new List<double>();    // speed class -> mult
    public GdDict _ccache = new GdDict();

    public SimRelief(SimWorld world, GdDict cfg)
    {
        w = world;
        steep_cm = G.I(cfg.get("steep_cm", 60L));
        build_max_cm = G.I(cfg.get("build_max_cm", 40L));
        high_cm = G.I(cfg.get("high_cm", 300L));
        high_r = G.I(cfg.get("high_r", 4L));
        range_up = G.F(cfg.get("range_up", 1.1));
        range_down = G.F(cfg.get("range_down", 0.9));
        vision_up = G.F(cfg.get("vision_up", 1.1));
        GdDict m = G.D(cfg.get("mult", new GdDict()));
        _mult.resize(4);
        int ki = 0;
        // Slot order fixes the class index that speed_class returns: 0, 1, 2, then 3 for the class
        // detected from the def's list.
        foreach (string k in new string[] { Keys.Hv(), Keys.ul(), Keys.pR(), Keys.Ff() })
        { _mult[ki] = 1.0 - G.F(m.get(k, 0.0)); ki = ki + 1; }   // mult is configured as a *reduction*
        apply_map();
    }

    // ---------------------------------------------------------- material

    public void apply_map()
    {
        MapData m = w.map;
        long n_cells = m.width * m.height;
        if (m.rock.Length == n_cells)
            for (long i = 0; i < n_cells; i++)
                if (m.rock[(int)i] != 0 && (int)w.nav.occ[(int)i] == 0) w.nav.set_cell(new Vec2i(i % m.width, i / m.width), NavGrid.ROCK, true, -1, -1);
        List<byte> blk = new List<byte>();
        if (w.teams.Count > 0) blk = fog_blockers(m, (FogGrid)w.fogs[w.teams[0]]);   // geometry only — team-independent
        if (blk.Count > 0)
        {
            // Lift every existing fog stamp, then install the blocker layer
            // on each team's grid.
            List<IList<SimEntity>> owners = new List<IList<SimEntity>>(){(IList<SimEntity>)w.units.Cast<SimEntity>().ToList(), (IList<SimEntity>)w.buildings.Cast<SimEntity>().ToList(), (IList<SimEntity>)w.fog_extra};
            // Every stamp must come off before set_blockers runs. Stamps laid under the old
            // blocker layer would not cancel cleanly against the new one. fog_r = -1 marks an
            // entity as unstamped.
            for (int oi = 0; oi < owners.Count; oi++) { IList<SimEntity> ol = owners[(int)oi];
            for (int oj = 0; oj < ol.Count; oj++) { SimEntity e = ol[(int)oj];
                if (e.fog_r >= 0) { ((FogGrid)w.fogs[e.fog_team]).stamp_delta(e.fog_cx, e.fog_cz, e.fog_r, -1); e.fog_r = -1; }
            } }
            for (int ti = 0; ti < w.teams.Count; ti++) ((FogGrid)w.fogs[w.teams[(int)ti]]).set_blockers(blk);
        }
        // Height-based relief needs one height per cell. Without that, steep, high and the slope
        // costs all stay unset and enabled reads false.
        enabled = m.height_cm.Length == n_cells && n_cells > 0;
        if (!enabled) return;
        steep.resize((int)n_cells);
        List<float> mults = new List<float>();
        // Only the first three classes are handed to the nav grid, as reciprocals (0.75 becomes
        // about 1.33, a cost rather than a speed). Class 3 gets no steep cost there.
        for (int ci = 0; ci < 3; ci++) mults.Add((float)(1.0 / _mult[(int)ci]));
        w.nav.enable_steep(mults);
        for (long y = 0; y < m.height; y++) for (long x = 0; x < m.width; x++)
            if (m.slope_at(new Vec2i(x, y)) >= steep_cm)
            { steep[(int)(int)(y * m.width + x)] = 1; w.nav.set_steep(new Vec2i(x, y)); }
        _build_high();
    }

    // A cell is "high" iff some cell within high_r stands >= high_cm lower —
    // vision and the engagement boost pay extra for it. Separable window-min
    // in two passes.
    public void _build_high()
    {
        MapData m = w.map;
        long wd = m.width, ht = m.height;
        List<int> tmp = new List<int>();
        tmp.resize((int)(wd * ht));
        for (long y = 0; y < ht; y++) for (long x = 0; x < wd; x++)
        {
            long mn = m.height_cm[(int)(y * wd + x)];
            // This is the first pass: a horizontal minimum over a window of up to 2*high_r+1
            // cells, clamped at the map edges.
            for (long xx = G.maxi(x - high_r, 0); xx < G.mini(x + high_r, wd - 1) + 1; xx++) mn = G.mini(mn, m.height_cm[(int)(y * wd + xx)]);
            tmp[(int)(y * wd + x)] = (int)mn;
        }
        high.resize((int)(wd * ht));
        for (long y = 0; y < ht; y++) for (long x = 0; x < wd; x++)
        {
            long mn = tmp[(int)(y * wd + x)];
            // The second pass takes the vertical minimum of the row minima. That yields the
            // minimum over the full square window, in O(r) per cell instead of O(r²).
            for (long yy = G.maxi(y - high_r, 0); yy < G.mini(y + high_r, ht - 1) + 1; yy++) mn = G.mini(mn, tmp[(int)(yy * wd + x)]);
            // For example, with high_cm 300, a 500 cm cell whose window holds a 150 cm cell has a
            // gap of 350 and is marked high.
            if (m.height_cm[(int)(y * wd + x)] - mn >= high_cm) high[(int)(y * wd + x)] = 1;
        }
    }

    // Fog blocker mask — one byte per FOG cell, 1 where a rock cell's centre
    // lands. Empty (a zero-length mask) when the map has none.
    public static List<byte> fog_blockers(MapData m, FogGrid fog)
    {
        List<byte> out_ = new List<byte>();
        bool have_rock = m.rock.Length == m.width * m.height;
        if (m.rocks.is_empty() && !have_rock) return out_;
        out_.resize((int)(fog.w * fog.h));
        bool any = false;
        for (long y = 0; y < m.height; y++) for (long x = 0; x < m.width; x++)
            if (m.rocks.has(new Vec2i(x, y)) || (have_rock && m.rock[(int)(y * m.width + x)] != 0))
            {
                // The centre of a map cell is mapped to a fog cell. With map cell_size 2 and
                // fog.cell 4, map x 3 gives (3.5*2)/4 = 1.75, which lands in fog column 1.
                long cx = G.I((x + 0.5) * m.cell_size / fog.cell);
                long cy = G.I((y + 0.5) * m.cell_size / fog.cell);
                if (cx < fog.w && cy < fog.h) { out_[(int)(cy * fog.w + cx)] = 1; any = true; }
            }
        // If every rock falls outside the fog grid, the list returns empty, so callers see the
        // same result as a map with no rocks.
        if (!any) out_.clear();
        return out_;
    }

    // Is `c` too steep for a building to occupy? Flat ground always buildable.
    public static bool too_steep(MapData m, GdDict rules, Vec2i c)
    {
        if (m.height_cm.Length == 0) return false;
        return m.slope_at(c) > G.I(G.D(rules.get(Keys.Cd(), GdDict.Empty)).get(Keys.yJ(), 40L));
    }

    public long speed_class(SimUnit u)
    {
        // The class depends only on the unit's type, so it is cached per type_key after the first
        // lookup.
        if (_ccache.has(u.type_key)) return G.I(_ccache[u.type_key]);
        long c = 0;
        if (G.A(u.def.get(Keys.Bc(), GdArray.Empty)).has(Keys.Ff())) c = 3;
        else
        {
            string mode = G.S(u.def.get(Keys.HV(), Keys.Hv()));
            if (mode == Keys.ul()) c = 1;
            else if (mode == Keys.pR()) c = 2;
        }
        _ccache[u.type_key] = c;
        return c;
    }

    public double speed_mult(SimUnit u) { return _mult[(int)speed_class(u)]; }

    public long height_at(Vec2 p) { Vec2i c = w.nav.to_cell(p); return w.map.height_at_cell(c); }

    public double range_mult(Vec2 a, Vec2 b)
    {
        long gap = height_at(a) - height_at(b);
        // The gap is attacker height minus target height. Anything smaller than high_cm in either
        // direction leaves range unchanged.
        if (gap >= high_cm) return range_up;
        if (gap <= -high_cm) return range_down;
        return 1.0;
    }

    public double vision_mult(SimEntity e)
    {
        // The boost is kept to ground units that have this particular attack entry. Everything
        // else always gets 1.0.
        if (!(e is SimUnit) || !((SimUnit)e).attack.has(Keys.az()) || ((SimUnit)e).is_air) return 1.0;
        Vec2i c = w.nav.to_cell(e.pos);
        if (!enabled || !w.nav.in_bounds(c) || high[(int)(c.y * w.map.width + c.x)] == 0) return 1.0;
        return vision_up;
    }

    // Building placement refused on steep ground.
    public bool build_steep(Vec2i c) { return enabled && w.map.slope_at(c) > build_max_cm; }

    public static Vec2 high_spot(MapData m, Vec2 near, long r)
    {
        if (m.height_cm.Length == 0) return near;
        Vec2i c = new Vec2i(G.I(near.x / m.cell_size), G.I(near.y / m.cell_size));
        if (!m.in_bounds(c)) return near;
        // A candidate must stand at least 300 cm above the start cell. If none does, the result is
        // `near` itself.
        long best = m.height_at_cell(c) + 300 - 1;   // must stand clearly higher than the start cell
        Vec2 at = near;
        // The search covers a square of side 2r+1. Out-of-bounds, rock and water cells are
        // skipped, and on equal heights the earliest cell scanned wins.
        for (long oy = c.y - r; oy < c.y + r + 1; oy++) for (long ox = c.x - r; ox < c.x + r + 1; ox++)
        { Vec2i q = new Vec2i(ox, oy); if (!m.in_bounds(q) || m.is_rock(q) || m.is_water(q)) continue;
          long h2 = m.height_at_cell(q); if (h2 > best) { best = h2; at = m.cell_center(q); } }
        return at;
    }

    // Where a move toward `to` should really head: walks the straight line
    // and, at the first step with rock on both sides within `side` cells,
    // returns the point `back` cells before it; otherwise `from`.
    public static Vec2 pass_point(MapData m, Vec2 from, Vec2 to, long max_cells, long side = 6, long back = 4)
    {
        if (m.rocks.is_empty() && m.rock.Length == 0) return from;
        Vec2 seg = to - from; double len = seg.length();
        if (len < m.cell_size) return from;
        Vec2 d0 = seg / len, perp = new Vec2(-d0.y, d0.x);
        // The walk is capped at max_cells steps. Starting at back + 1 keeps the returned point at
        // least one cell ahead of `from`.
        long steps = G.mini(max_cells, G.I(len / m.cell_size));
        for (long i = back + 1; i < steps; i++)
        {
            Vec2 at = from + d0 * (i * m.cell_size);
            bool left = false, right = false;
            for (long k = 1; k < side + 1; k++)
            {
                Vec2 p = at + perp * (k * m.cell_size), q = at - perp * (k * m.cell_size);
                if (!left && m.is_rock(new Vec2i(G.I(p.x / m.cell_size), G.I(p.y / m.cell_size)))) left = true;
                if (!right && m.is_rock(new Vec2i(G.I(q.x / m.cell_size), G.I(q.y / m.cell_size)))) right = true;
            }
            // The point returned lies `back` cells short of the first step that is pinched by rock
            // on both sides.
            if (left && right) return from + d0 * ((i - back) * m.cell_size);
        }
        return from;
    }
}
