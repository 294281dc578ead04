/*
 * Axis-aligned float rectangle stored as a corner position plus a size. Every query compares
 * Vec2's raw single-precision components, so results follow float arithmetic.
 */
namespace Quavira.Sim.Godot;

using System;





/// 2-component float rect, mirroring Godot's `Rect2` you may want it for
/// spatial bounds (floats nav/terrain seed from `Rect2` sizing).
public struct Rect2 : System.IEquatable<Rect2>
{
    public Vec2 position;
    public Vec2 size;
    public readonly Vec2 Position => this.position;
    public readonly Vec2 Size => this.size;

    public Rect2(Vec2 position, Vec2 size)
    {
        this.position = position;
        this.size = size;
    }

    public Rect2(double x, double y, double w, double h)
    {
        this.position = new Vec2(x, y);
        this.size = new Vec2(w, h);
    }

    /// `Rect2.end` — `position + size`.
    public readonly Vec2 end => this.position + this.size;

    public readonly Vec2 get_center() => this.position + (this.size * 0.5);

    /// <summary>
    /// The test is half-open: left and top edges count as inside, right and bottom edges do not.
    /// With position (0,0) and size (10,10), (0,0) is inside but (10,5) is not.
    /// </summary>
    public readonly bool has_point(Vec2 p)
        => p.fx >= this.position.fx && p.fy >= this.position.fy
        && p.fx < this.position.fx + this.size.fx
        && p.fy < this.position.fy + this.size.fy;

    /// <summary>
    /// Moves the corner back by the amount and widens each extent by twice it, so the centre stays
    /// fixed; a negative amount shrinks the rect.
    /// </summary>
    public readonly Rect2 grow(double by)
    {
        float f = (float)by;
        return new Rect2(new Vec2(this.position.fx - f, this.position.fy - f), new Vec2(this.size.fx + (f * 2f), this.size.fy + (f * 2f)));
    }

    /// <summary>
    /// Without borders, rects that only share an edge, such as (0,0,10,10) and (10,0,5,5), do not
    /// intersect; with borders they do.
    /// </summary>
    public readonly bool intersects(Rect2 o, bool includeBorders = false)
    {
        return includeBorders
            ? !(this.position.fx > o.position.fx + o.size.fx) && !(this.position.fx + this.size.fx < o.position.fx) && !(this.position.fy > o.position.fy + o.size.fy) && !(this.position.fy + this.size.fy < o.position.fy)
            : !(this.position.fx >= o.position.fx + o.size.fx) && !(this.position.fx + this.size.fx <= o.position.fx) && !(this.position.fy >= o.position.fy + o.size.fy) && !(this.position.fy + this.size.fy <= o.position.fy);
    }

    /// <summary>
    /// Exact float match with no tolerance.
    /// </summary>
    public readonly bool Equals(Rect2 o) => this.position == o.position && this.size == o.size;

    public override readonly bool Equals(object obj) => obj is Rect2 o && Equals(o);

    public override readonly int GetHashCode() => HashCode.Combine(this.position, this.size);
}
