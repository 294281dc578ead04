namespace Quavira.Sim.Godot;

using System;





/// 2-component int32 vector, mirroring Godot's `Vector2i` used for grid
/// cell indices, collision shape origins and other integer-precision
/// coordinate use.
///
/// Fields are `int` in the Godot header (`int32_t x; int32_t y;`) but
/// `x`/`y` widen to `long` to match the variant-position convention
/// everywhere else in the port.
public struct Vec2i : System.IEquatable<Vec2i>
{
    public static readonly Vec2i ZERO = new Vec2i(0, 0);
    public static readonly Vec2i ONE = new Vec2i(1, 1);
    public static readonly Vec2i LEFT = new Vec2i(-1, 0);
    public static readonly Vec2i RIGHT = new Vec2i(1, 0);
    public static readonly Vec2i UP = new Vec2i(0, -1);
    public static readonly Vec2i DOWN = new Vec2i(0, 1);



    public int ix;

    public int iy;

    /// <summary>
    /// Setting x or y truncates to 32 bits; values outside int range wrap.
    /// </summary>
    public long x { readonly get => this.ix; set => this.ix = (int)value; }
    public long y { readonly get => this.iy; set => this.iy = (int)value; }
    public readonly int X => this.ix;
    public readonly int Y => this.iy;

    public Vec2i(int x, int y)
    {
        this.ix = x;
        this.iy = y;
    }

    public Vec2i(long x, long y)
    {
        this.ix = (int)x;
        this.iy = (int)y;
    }

    public Vec2i(Vec2 v)
    {
        // The cast truncates toward zero, so (-1.5, 2.7) becomes (-1, 2), not floor.
        this.ix = (int)v.fx;
        this.iy = (int)v.fy;
    }

    /* ---------- arithmetic ---------- */

    public static Vec2i operator +(Vec2i a, Vec2i b)
        => new Vec2i(a.ix + b.ix, a.iy + b.iy);

    public static Vec2i operator -(Vec2i a, Vec2i b)
        => new Vec2i(a.ix - b.ix, a.iy - b.iy);

    public static Vec2i operator -(Vec2i a)
        => new Vec2i(-a.ix, -a.iy);

    public static Vec2i operator *(Vec2i a, long s)
        => new Vec2i((int)a.ix * s, (int)a.iy * s);

    public static Vec2i operator *(Vec2i a, Vec2i b)
        => new Vec2i(a.ix * b.ix, a.iy * b.iy);

    public static Vec2i operator /(Vec2i a, long s)
        => new Vec2i((int)a.ix / s, (int)a.iy / s);

    public static Vec2 operator *(Vec2i a, double s)
        => new Vec2(a) * s;

    /* ---------- comparison / compare() ---------- */

    public static bool operator ==(Vec2i a, Vec2i b) => a.ix == b.ix && a.iy == b.iy;
    public static bool operator !=(Vec2i a, Vec2i b) => !(a == b);



    public readonly long distance_squared_to(Vec2i b)
    {
        // Differences are taken in long so two far-apart int coordinates do not overflow before
        // squaring.
        long dx = ix - b.ix;
        long dy = iy - b.iy;
        return (dx * dx) + (dy * dy);
    }

    public readonly float distance_to(Vec2i b)
        => (float)Math.Sqrt(this.distance_squared_to(b));

    public readonly long length_squared() => ((long)ix * ix) + ((long)iy * iy);

    public readonly float length() => (float)Math.Sqrt(this.length_squared());

    /// `Vector2i::abs` — componentwise `abs()`.
    public readonly Vec2i abs() => new Vec2i(Math.Abs(ix), Math.Abs(iy));

    /// `Vector2i::clamp(lo, hi)` — componentwise `Math.Clamp` between `lo`
    /// and `hi`.
    public readonly Vec2i clamp(Vec2i lo, Vec2i hi) => new(Math.Clamp(this.ix, lo.ix, hi.ix), Math.Clamp(this.iy, lo.iy, hi.iy));



    /* ---------- equality / hash / format ---------- */

    public readonly bool Equals(Vec2i o) => ix == o.ix && iy == o.iy;

    public override readonly bool Equals(object obj) => obj is Vec2i o && Equals(o);

    public override readonly int GetHashCode() => HashCode.Combine(ix, iy);

    public override readonly string ToString() => $"({ix}, {iy})";
}
