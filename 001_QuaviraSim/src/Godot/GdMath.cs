using System.Globalization;

namespace Quavira.Sim.Godot;

/// The engine's global maths functions, with its rounding and comparison rules.
public static class GdMath
{
    public const double CMP_EPSILON = 0.00001;

    public static long Maxi(long a, long b) => a > b ? a : b;
    public static long Mini(long a, long b) => a < b ? a : b;
    public static double Maxf(double a, double b) => a > b ? a : b;
    public static double Minf(double a, double b) => a < b ? a : b;
    public static long Clampi(long v, long lo, long hi) => v < lo ? lo : (v > hi ? hi : v);
    public static double Clampf(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

    /// Halves round away from zero: 2.5 → 3, -2.5 → -3.
    public static double Round(double v) => Math.Round(v, MidpointRounding.AwayFromZero);
    public static long RoundI(double v) => Variant.DoubleToInt(Round(v));
    public static long CeilI(double v) => Variant.DoubleToInt(Math.Ceiling(v));
    public static long FloorI(double v) => Variant.DoubleToInt(Math.Floor(v));

    public static double Snapped(double v, double step) => step != 0 ? Math.Floor(v / step + 0.5) * step : v;
    public static double Lerpf(double a, double b, double w) => a + (b - a) * w;
    public static double DegToRad(double deg) => deg * (Math.PI / 180.0);
    public static double RadToDeg(double rad) => rad * (180.0 / Math.PI);
    public static double Absf(double v) => Math.Abs(v);
    /// long.MinValue stays itself instead of overflowing.
    public static long Absi(long v) => v < 0 ? -v : v;
    /// 0 for 0, otherwise -1 or 1; NaN gives 1.
    public static double Signf(double v) => v == 0 ? 0.0 : v < 0 ? -1.0 : 1.0;
    /// Steps from towards to by at most delta, landing exactly on to.
    public static double MoveToward(double from, double to, double delta) => Math.Abs(to - from) <= delta ? to : from + Signf(to - from) * delta;

    /// The remainder takes the sign of y: posmod(-1, 3) = 2; y = 0 gives 0.
    public static long Posmod(long x, long y)
    {
        if (y == 0) return 0;
        long r = x % y;
        if ((r < 0 && y > 0) || (r > 0 && y < 0)) r += y;
        return r;
    }

    /// The remainder takes the sign of y: fposmod(-1, 3) = 2.
    public static double Fposmod(double x, double y)
    {
        double r = x % y;
        if ((r < 0 && y > 0) || (r > 0 && y < 0)) r += y;
        return r;
    }

    /// Wraps v into [min, max): wrapf(370, 0, 360) = 10; an empty range gives min.
    public static double Wrapf(double v, double min, double max)
    {
        double range = max - min;
        if (IsZeroApprox(range)) return min;
        double r = v - range * Math.Floor((v - min) / range);
        return IsEqualApprox(r, max) ? min : r;
    }

    public static bool IsZeroApprox(double v) => Math.Abs(v) < CMP_EPSILON;
    public static bool IsZeroApproxF(float v) => MathF.Abs(v) < (float)CMP_EPSILON;

    public static bool IsEqualApprox(double a, double b)
    {
        if (a == b) return true;
        double tolerance = CMP_EPSILON * Math.Abs(a);
        if (tolerance < CMP_EPSILON) tolerance = CMP_EPSILON;
        return Math.Abs(a - b) < tolerance;
    }

    public static bool IsEqualApproxF(float a, float b)
    {
        if (a == b) return true;
        float tolerance = (float)CMP_EPSILON * MathF.Abs(a);
        if (tolerance < (float)CMP_EPSILON) tolerance = (float)CMP_EPSILON;
        return MathF.Abs(a - b) < tolerance;
    }

    public static bool IsEqualApproxF(float a, float b, float tolerance) => a == b || MathF.Abs(a - b) < tolerance;

    /// <summary>
    /// A float as the engine prints it: a whole value keeps ".0", others get up to 14 significant
    /// digits with trailing zeros dropped: 0.1 → "0.1", 3 → "3.0".
    /// </summary>
    public static string FloatToString(double v)
    {
        if (double.IsNaN(v)) return "nan";
        if (double.IsInfinity(v)) return v < 0 ? "-inf" : "inf";
        if (Math.Abs(v) < 9.2e18 && v == Math.Truncate(v)) return ((long)v).ToString(CultureInfo.InvariantCulture) + ".0";
        int decimals = 14;
        double abs = Math.Abs(v);
        if (abs > 10) decimals -= (int)Math.Floor(Math.Log10(abs));
        decimals = Math.Clamp(decimals, 0, 32);
        string s = v.ToString("F" + decimals, CultureInfo.InvariantCulture);
        if (s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
        return s;
    }
}
