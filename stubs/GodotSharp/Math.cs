// Stand-in for the Godot engine's C# API, written for running the client classes without the engine.
using System;

namespace Godot;

public record struct Vector2(float X, float Y)
{
    public static Vector2 Zero => default;
    public float LengthSquared() => X * X + Y * Y;
    public float Length() => MathF.Sqrt(LengthSquared());
    public float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
    public float DistanceTo(Vector2 to) => (to - this).Length();
    /// Angle to the +X axis in radians, atan2(y, x).
    public float Angle() => MathF.Atan2(Y, X);
    public Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
}

public record struct Vector2I(int X, int Y);

public record struct Vector3(float X, float Y, float Z)
{
    public static Vector3 Zero => default;
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Right => new(1, 0, 0);
    public float LengthSquared() => X * X + Y * Y + Z * Z;
    public float Length() => MathF.Sqrt(LengthSquared());
    public float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
    public float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
    public Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    /// Unit length; the zero vector stays zero.
    public Vector3 Normalized()
    {
        float l = Length();
        return l == 0 ? default : new(X / l, Y / l, Z / l);
    }
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
    public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
}

public record struct Color(float R, float G, float B, float A)
{
    public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
}

public static class Colors
{
    public static Color White => new(1, 1, 1, 1);
}

public record struct Rect2(Vector2 Position, Vector2 Size)
{
    public Rect2(float x, float y, float width, float height) : this(new(x, y), new(width, height)) { }
    public Vector2 End => Position + Size;
}

public record struct Rect2I(Vector2I Position, Vector2I Size)
{
    public Rect2I(int x, int y, int width, int height) : this(new(x, y), new(width, height)) { }
}

public record struct Quaternion(float X, float Y, float Z, float W)
{
    /// The shortest arc rotating unit vector arcFrom onto unit vector arcTo; opposite vectors give
    /// a half turn about an axis perpendicular to arcFrom.
    public Quaternion(Vector3 arcFrom, Vector3 arcTo) : this(0, 0, 0, 0)
    {
        Vector3 c = arcFrom.Cross(arcTo);
        float d = arcFrom.Dot(arcTo);
        if (d < -1f + 1e-5f)
        {
            c = arcFrom.Cross(MathF.Abs(arcFrom.X) < 0.9f ? Vector3.Right : Vector3.Up).Normalized();
            (X, Y, Z) = (c.X, c.Y, c.Z);
            return;
        }
        float s = MathF.Sqrt((1 + d) * 2);
        (X, Y, Z, W) = (c.X / s, c.Y / s, c.Z / s, s / 2);
    }
}

/// A 3×3 matrix kept as its columns X, Y, Z.
public record struct Basis(Vector3 X, Vector3 Y, Vector3 Z)
{
    public Vector3 Column0 => X;
    public Vector3 Column1 => Y;
    public Vector3 Column2 => Z;

    /// Rotation by angle radians about the unit vector axis.
    public Basis(Vector3 axis, float angle) : this(default, default, default)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c;
        float x = axis.X, y = axis.Y, z = axis.Z;
        X = new(c + x * x * t, x * y * t + z * s, x * z * t - y * s);
        Y = new(x * y * t - z * s, c + y * y * t, y * z * t + x * s);
        Z = new(x * z * t + y * s, y * z * t - x * s, c + z * z * t);
    }

    public Basis(Quaternion q) : this(default, default, default)
    {
        float s = 2 / (q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
        float xs = q.X * s, ys = q.Y * s, zs = q.Z * s;
        float wx = q.W * xs, wy = q.W * ys, wz = q.W * zs, xx = q.X * xs, xy = q.X * ys, xz = q.X * zs;
        float yy = q.Y * ys, yz = q.Y * zs, zz = q.Z * zs;
        X = new(1 - (yy + zz), xy + wz, xz - wy);
        Y = new(xy - wz, 1 - (xx + zz), yz + wx);
        Z = new(xz + wy, yz - wx, 1 - (xx + yy));
    }

    public static Basis FromScale(Vector3 scale) => new(new(scale.X, 0, 0), new(0, scale.Y, 0), new(0, 0, scale.Z));

    /// Scaled along the global axes: FromScale(scale) * this.
    public Basis Scaled(Vector3 scale) => FromScale(scale) * this;

    /// The basis whose -Z looks along target, with +Y as close to up as possible.
    public static Basis LookingAt(Vector3 target, Vector3 up)
    {
        // A zero target, or an up parallel to the target, makes x the zero vector here and returns
        // a degenerate basis with no error. Godot's C# LookingAt throws for these in debug builds,
        // and it also gives up a default value and has a model-front option.
        Vector3 z = -target.Normalized(), x = up.Cross(z).Normalized();
        return new(x, z.Cross(x), z);
    }

    Vector3 Xform(Vector3 v) => X * v.X + Y * v.Y + Z * v.Z;
    public static Basis operator *(Basis a, Basis b) => new(a.Xform(b.X), a.Xform(b.Y), a.Xform(b.Z));
}

public static class Mathf
{
    public static int Min(int a, int b) => Math.Min(a, b);
}
