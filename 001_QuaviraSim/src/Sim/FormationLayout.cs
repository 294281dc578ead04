/*
 * Turns a group of units into formation positions. role_of classifies each unit, and drag_spec
 * turns a drag into a facing angle and a frontage width. slots then lays out one block of centred
 * rows per role, in ORDER, behind the centre point. For each block, _assign matches units to
 * points column by column: _by_lateral keeps the units' current left-to-right order and a forward
 * sort keeps their front-to-back order.
 */
using ait;
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

public class FormationLayout
{
    // The slot generator. Given a set of units and the drag that defined them, places every unit on a point
    // in the formation plane so the group holds that shape.
    // Pure and static, no scene state: deterministic, so callers fed the same inputs agree slot for slot.

    // ---- tunables ---------------------------------------------------------------------------------
    public const double MAX_WIDTH = 160.0;
    public const double CAV_SPACING = 1.5;
    public const double SIEGE_SPACING = 2.2;
    public const double DRAG_WIDTH_FACTOR = 2.0;
    public const double MIN_DRAG_WIDTH = 3.4;
    public const double MIN_DRAG_LEN = 0.25;

    // ---- role -------------------------------------------------------------------------------------
    public static class Role
    {
        public const long MELEE = 0, CAVALRY = 1, RANGED = 2, WORKER = 3, SIEGE = 4;
    }
    // cavalry first, then melee, ranged, workers, siege last.
    public static readonly List<long> ORDER = new() { Role.CAVALRY, Role.MELEE, Role.RANGED, Role.WORKER, Role.SIEGE };

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so classes matching both the siege and
    /// cavalry tests give SIEGE; the worker flag counts only after the siege, cavalry and ranged
    /// tests fail.
    /// </summary>
    public static long role_of(GdArray classes, bool worker)
    {
        if (classes.Has(akl.Bi())) return Role.SIEGE;
        if (classes.Has(akl.Ff())) return Role.CAVALRY;
        if (classes.Has(akl.FG())) return Role.RANGED;
        if (worker || classes.Has(akl.EQ())) return Role.WORKER;
        return Role.MELEE;
    }

    public static double role_spacing(long role, double spacing)
    {
        switch (role)
        {
            case Role.CAVALRY: return spacing * CAV_SPACING;
            case Role.SIEGE: return spacing * SIEGE_SPACING;
            default: return spacing;
        }
    }

    // ---- drag -------------------------------------------------------------------------------------
    public static GdArray drag_spec(Vec2 a, Vec2 b, double fallback)
    {
        // A drag shorter than MIN_DRAG_LEN keeps the fallback angle. Width is twice the drag
        // length within [3.4, 160], e.g. a 10-unit drag gives 20 and a 1-unit drag is raised to
        // 3.4. Returns [angle wrapped to ±π and snapped to 0.001, width snapped to 0.01].
        Vec2 diff = b - a;
        double angle = diff.length() >= MIN_DRAG_LEN ? DetMath.angle(diff) : fallback;
        double width = clampf(diff.length() * DRAG_WIDTH_FACTOR, MIN_DRAG_WIDTH, MAX_WIDTH);
        return GdArray.Of(snappedf(wrapf(angle, -Math.PI, Math.PI), 0.001), snappedf(width, 0.01));
    }

    // ---- slot generation --------------------------------------------------------------------------
    public static List<Vec2> slots(GdArray roles, List<Vec2> positions, Vec2 center, double facing, double width, double spacing)
    {
        long n = roles.Count;
        List<Vec2> @out = new List<Vec2>();
        @out.resize(n);
        if (n == 0) return @out;

        width = clampf(width, 0, MAX_WIDTH);
        Vec2 fwd = DetMath.dir(facing);
        // right is fwd turned a quarter turn; slot offsets are (lateral along right, depth behind
        // the centre along -fwd).
        Vec2 right = new Vec2(-fwd.y, fwd.x);

        GdDict buckets = new GdDict();
        for (int i = 0; i < ORDER.Count; i++) buckets[ORDER[i]] = new GdArray();
        for (long idx = 0; idx < n; idx++) ((GdArray)buckets[I(roles[(int)idx])]).Add(idx);

        double row_offset = 0, prev_factor = -1;
        for (int o = 0; o < ORDER.Count; o++)
        {
            long role = ORDER[o];
            GdArray members = (GdArray)buckets[role];
            if (members.Count == 0) continue;

            double s = role_spacing(role, spacing);
            // Between role blocks the gap is the mean of the two spacings, e.g. cavalry at 1.5s
            // followed by melee at s adds 1.25s.
            if (prev_factor > 0) row_offset += (prev_factor + s) * 0.5;

            // With width 10 and s 2, floor(5.001)+1 gives 6 per row, so 14 members make rows of 6,
            // 6 and 2, and the short last row is centred at -1 and +1. A width of 0 gives one unit
            // per row.
            long per_row = clampi(I(floor(width / s + 0.001)) + 1, 1, members.Count);
            long rows = ceili((double)members.Count / per_row);
            GdArray pts = new GdArray();
            long total = members.Count;
            for (long i = 0; i < total; i++)
            {
                long row = i / per_row;
                long count = mini(per_row, members.Count - row * per_row);
                long col = i % per_row;
                pts.Add(GdArray.Of((col - (count - 1) * 0.5) * s, row_offset + row * s));
            }
            _assign(members, pts, positions, center, fwd, right, @out);
            row_offset += (rows - 1) * s;
            prev_factor = s;
        }
        return @out;
    }

    public static void _assign(GdArray members, GdArray pts, List<Vec2> positions, Vec2 center, Vec2 fwd, Vec2 right, List<Vec2> @out)
    {
        GdArray pt_order = new GdArray();
        long pts_count = pts.Count;
        for (long i = 0; i < pts_count; i++) pt_order.Add(i);
        // Points are sorted by lateral offset, then depth, then index, so points sharing a lateral
        // offset sit together as one column.
        pt_order.sort_custom((b, c) =>
        {
            long ib = I(b), ic = I(c);
            GdArray a = A(pts[(int)ib]);
            GdArray d = A(pts[(int)ic]);
            if (F(a[0]) != F(d[0])) return F(a[0]) < F(d[0]);
            if (F(a[1]) != F(d[1])) return F(a[1]) < F(d[1]);
            return ib < ic;
        });
        GdArray keyed = _by_lateral(members, positions, center, right);
        int i_pt = 0;
        while (i_pt < pt_order.Count)
        {
            int end = i_pt;
            // Each run of points with one lateral offset is a column and takes that many units
            // from keyed in lateral order; this lines up because pts and members have the same
            // length.
            double along = F(((GdArray)pts[(int)I(pt_order[i_pt])])[0]);
            while (end < pt_order.Count && F(((GdArray)pts[(int)I(pt_order[end])])[0]) == along) end++;
            GdArray group = (GdArray)keyed.slice(i_pt, end);
            // Within a column the unit furthest forward comes first and gets the smallest depth,
            // the front row.
            group.sort_custom((b, c) =>
            {
                long ib = I(b), ic = I(c);
                double pb = (positions[(int)ib] - center).dot(fwd);
                double pc = (positions[(int)ic] - center).dot(fwd);
                return pb != pc ? pb > pc : ib < ic;
            });
            long group_count = group.Count;
            for (long g = 0; g < group_count; g++)
            {
                GdArray off = (GdArray)pts[(int)I(pt_order[(int)(i_pt + g)])];
                @out[(int)I(group[(int)g])] = center + right * F(off[0]) - fwd * F(off[1]);
            }
            i_pt = end;
        }
    }

    public static GdArray _by_lateral(GdArray members, List<Vec2> positions, Vec2 center, Vec2 right)
    {
        // Sorts a shallow copy so members keeps its order; ties on the lateral projection fall
        // back to index.
        GdArray keyed = members.Duplicate(false);
        keyed.sort_custom((b, c) =>
        {
            long ib = I(b), ic = I(c);
            double pb = (positions[(int)ib] - center).dot(right);
            double pc = (positions[(int)ic] - center).dot(right);
            return pb != pc ? pb < pc : ib < ic;
        });
        return keyed;
    }
}
