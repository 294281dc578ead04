namespace Quavira.Sim.Godot;

using System;





/// 2-component float vector, mirroring Godot's `Vector2` (float / `real_t`)
/// flavour used by nav + most `Vector2`-typed API.
///
/// All arithmetic, comparisons and length/distance/direction helpers are split
/// between this struct and <see cref="GdMath"/> which holds the float
/// helpers Godot implements in C++.
public struct Vec2 : System.IEquatable<Vec2>
{



    /// Backing fields exposed for the nav C# path only. Everything else
    /// goes through `x`/`y` (double) to match Godot's float-precision
    /// GDScript `Vector2` on both call sites identically.
    public float fx;

    public float fy;

    /// <summary>
    /// Writes through x/y round doubles to float, so reading back may not return the value written.
    /// </summary>
    public double x { readonly get => this.fx; set => this.fx = (float)value; }
    public double y { readonly get => this.fy; set => this.fy = (float)value; }
    public readonly float X => this.fx;
    public readonly float Y => this.fy;

    public Vec2(float x, float y)
    {
        this.fx = x;
        this.fy = y;
    }

    public Vec2(double x, double y)
    {
        this.fx = (float)x;
        this.fy = (float)y;
    }

    /// <summary>
    /// int to float is exact only up to 2^24 in magnitude; larger components are rounded.
    /// </summary>
    public Vec2(Vec2i v)
    {
        this.fx = v.ix;
        this.fy = v.iy;
    }

    public static readonly Vec2 ZERO = new Vec2(0f, 0f);
    public static readonly Vec2 ONE = new Vec2(1f, 1f);
    public static readonly Vec2 INF = new Vec2(float.PositiveInfinity, float.PositiveInfinity);
    public static readonly Vec2 LEFT = new Vec2(-1f, 0f);
    public static readonly Vec2 RIGHT = new Vec2(1f, 0f);
    public static readonly Vec2 UP = new Vec2(0f, -1f);
    public static readonly Vec2 DOWN = new Vec2(0f, 1f);

    /* ---------- arithmetic ---------- */

    public static Vec2 operator +(Vec2 a, Vec2 b)
        => new Vec2(a.fx + b.fx, a.fy + b.fy);

    public static Vec2 operator -(Vec2 a, Vec2 b)
        => new Vec2(a.fx - b.fx, a.fy - b.fy);

    public static Vec2 operator -(Vec2 a)
        => new Vec2(-a.fx, -a.fy);

    public static Vec2 operator *(Vec2 a, Vec2 b)
        => new Vec2(a.fx * b.fx, a.fy * b.fy);

    public static Vec2 operator /(Vec2 a, Vec2 b)
        => new Vec2(a.fx / b.fx, a.fy / b.fy);

    public static Vec2 operator *(Vec2 a, double s)
    {
        // The scalar is rounded to float before multiplying, as float arithmetic would do.
        float fs = (float)s;
        return new Vec2(a.fx * fs, a.fy * fs);
    }

    public static Vec2 operator *(double s, Vec2 a)
    {
        float fs = (float)s;
        return new Vec2(a.fx * fs, a.fy * fs);
    }

    public static Vec2 operator /(Vec2 a, double s)
    {
        float fs = (float)s;
        return new Vec2(a.fx / fs, a.fy / fs);
    }

    /* ---------- comparisons ---------- */

    public static bool operator ==(Vec2 a, Vec2 b)
        => a.fx == b.fx && a.fy == b.fy;

    public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

    /* ---------- length & distance ---------- */

    /// Squared magnitude (sqrt-free) — preferred over `length()` when
    /// comparing distances.
    public readonly float length_squared() => fx * fx + fy * fy;

    /// `Vector2.length()` — Euclidean magnitude. Matches Godot's libm
    /// sqrtf; drift here would move every spatial query.
    public readonly float length() => MathF.Sqrt(fx * fx + fy * fy);

    public readonly float dot(Vec2 b) => fx * b.fx + fy * b.fy;

    /// `Vector2.cross(with)` — the z-component of the 3D cross product,
    /// i.e. `x*b.y - y*b.x`. Used for `angle_to`.
    public readonly float cross(Vec2 b) => fx * b.fy - fy * b.fx;

    /// `Vector2.distance_to` — Euclidean distance between two points.
    public readonly float distance_to(Vec2 b)
    {
        float dx = fx - b.fx;
        float dy = fy - b.fy;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    public readonly float distance_squared_to(Vec2 b)
    {
        float dx = fx - b.fx;
        float dy = fy - b.fy;
        return dx * dx + dy * dy;
    }

    /// `Vector2.angle()` — angle from positive X axis to this vector
    /// (-pi..pi). Godot order is `atan2(y,x)` (y first).
    public readonly float angle() => MathF.Atan2(fy, fx);

    /// `Vector2.angle_to(to)` — angle change from this vector to `to`.
    public readonly float angle_to(Vec2 to) => MathF.Atan2(this.cross(to), this.dot(to));

    /// `Vector2.angle_to_point(to)` — angle of the vector pointing from
    /// this point to `to`.
    public readonly float angle_to_point(Vec2 to) => (to - this).angle();

    /// `Vector2.direction_to(to)` — normalised direction from this point
    /// to `to`.
    public readonly Vec2 direction_to(Vec2 to) => (to - this).normalized();

    /// `Vector2.abs()` — componentwise absolute value.
    public readonly Vec2 abs() => new Vec2(MathF.Abs(fx), MathF.Abs(fy));

    /// `Vector2.floor()` — componentwise floor.
    public readonly Vec2 floor() => new Vec2(MathF.Floor(fx), MathF.Floor(fy));

    /// `Vector2.round()` — componentwise rounding, halves away from zero.
    public readonly Vec2 round() => new Vec2(MathF.Round(fx, MidpointRounding.AwayFromZero), MathF.Round(fy, MidpointRounding.AwayFromZero));

    /* ---------- normalisation ---------- */

    /// `Vector2.normalized()` — unit vector, matching Godot: returns
    /// `this` unchanged (not `NaN` vector) if length is 0 so callers can
    /// safely sink them into branches.
    public readonly Vec2 normalized()
    {
        float len2 = fx * fx + fy * fy;
        // Only an exact zero length returns unchanged; tiny nonzero vectors are still divided by
        // their length.
        if (len2 == 0f)
            return this;
        float len = MathF.Sqrt(len2);
        return new Vec2(fx / len, fy / len);
    }

    public readonly Vec2 limit_length(double maxLen = 1.0)
    {
        float maxF = (float)maxLen;
        float len = this.length();
        Vec2 result = this;
        // A NaN length fails both tests, so the vector comes back unchanged.
        if (len > 0 && maxF < len)
        {
            result = new Vec2(result.fx / len, result.fy / len);
            result = new Vec2(result.fx * maxF, result.fy * maxF);
        }
        return result;
    }

    /// `Vector2.move_toward(to, delta)` — moves this towards `to` (a
    /// Vec2 target) by at most delta units. Used to advance points and
    /// agents toward their goal each frame.
    public readonly Vec2 move_toward(Vec2 to, double delta)
    {
        float deltaF = (float)delta;
        Vec2 diff = to - this;
        float distance = diff.length();
        // Within 0.00001 of the target the result snaps to `to`, avoiding division by a near-zero
        // distance.
        return (distance <= deltaF || distance < 0.00001f) ? to : this + new Vec2(diff.fx / distance, diff.fy / distance) * deltaF;
    }

    /* ---------- reflection & bounce ---------- */

    /// `Vector2.slide(n)` — the component of this vector parallel to
    /// the plane with normal `n`: `this - n * this.dot(n)`. Used to
    /// project agent velocity off obstacle edges.
    public readonly Vec2 slide(Vec2 n) => this - n * this.dot(n);

    /// `Vector2.reflect(n)` — `n * 2 * this.dot(n) - this`. Mirror
    /// reflection across the plane with normal `n`.
    public readonly Vec2 reflect(Vec2 n) => n * 2.0 * this.dot(n) - this;

    /// `Vector2.bounce(n)` — the reflected vector off a collision
    /// surface: `-this.reflect(n)`. Used for agent wall-bounces.
    public readonly Vec2 bounce(Vec2 n) => -this.reflect(n);

    /// `Vector2.orthogonal()` — the vector rotated 90 degrees
    /// clockwise: `(y, -x)`. Used for normals and orthogonal offsets.
    public readonly Vec2 orthogonal() => new Vec2(this.fy, -this.fx);

    /// `Vector2.from_angle(angle)` — unit vector pointing in `angle`
    /// direction (counter-clockwise from X axis).
    public static Vec2 from_angle(double angle)
    {
        float a = (float)angle;
        return new Vec2(MathF.Cos(a), MathF.Sin(a));
    }

    /// `Vector2.rotated(angle)` — rotates this vector by `angle` radians
    /// counter-clockwise: `(x*cos - y*sin, x*sin + y*cos)`.
    public readonly Vec2 rotated(double angle)
    {
        float angleF = (float)angle;
        float sine = MathF.Sin(angleF);
        float cosine = MathF.Cos(angleF);
        return new Vec2((fx * cosine) - (fy * sine), (fx * sine) + (fy * cosine));
    }

    public readonly bool is_zero_approx()
        => GdMath.IsZeroApproxF(fx) && GdMath.IsZeroApproxF(fy);



    /// `Vector2.is_equal_approx(other)` — each component approximately
    /// equal.
    public readonly bool is_equal_approx(Vec2 o)
        => GdMath.IsEqualApproxF(this.fx, o.fx) && GdMath.IsEqualApproxF(this.fy, o.fy);

    /// `Vector2.is_finite()` — neither component is NaN or infinite.
    public readonly bool is_finite()
        => float.IsFinite(fx) && float.IsFinite(fy);

    /// `Vector2.is_normalized()` — length is within `0.001` of unity.
    /// Uses squared-length (equivalent threshold, no sqrt) to keep zero
    /// cost on this hot path.
    public readonly bool is_normalized()
        => GdMath.IsEqualApproxF(this.length_squared(), 1f, 0.001f);

    /// `Vector2.lerp(to, weight)` — linear interpolation from this toward
    /// `to` by `weight` (0..1).
    public readonly Vec2 lerp(Vec2 to, double weight)
    {
        float w = (float)weight;
        return new Vec2(fx + ((to.fx - fx) * w), fy + ((to.fy - fy) * w));
    }

    /* ---------- equality / hash / format ---------- */

    public readonly bool Equals(Vec2 o)
        => (fx == o.fx || (float.IsNaN(fx) && float.IsNaN(o.fx)))
        && (fy == o.fy || (float.IsNaN(fy) && float.IsNaN(o.fy)));

    public override readonly bool Equals(object obj) => obj is Vec2 o && Equals(o);

    public override readonly int GetHashCode()
        => HashCode.Combine(fx == 0f ? 0f : fx, fy == 0f ? 0f : fy);

    public override readonly string ToString() => $"({fx}, {fy})";
}
