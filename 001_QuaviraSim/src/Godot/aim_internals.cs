/*
 * Computes trigonometric, inverse-trigonometric, power, logarithm and exponential values using
 * only basic double arithmetic plus Math.Floor, Math.Sqrt and Math.Abs. sin, cos and dir share one
 * reduction step: the argument is reduced by a whole number of quarter turns into a remainder
 * split into hi and lo parts, and the quarter-turn count then picks a polynomial kernel and a
 * sign. atan reduces its argument into one of several intervals and adds a stored base angle, and
 * atan2, angle, angle_to and asin build on atan. powf combines powi with the series in logf and
 * expf. Callable wraps a delegate that takes an object array.
 */
using System;

namespace Quavira.Sim.Godot;

public static class DetMath
{
    public const double PIO4 = 0.7853981633974483;
    public const double INVPIO2 = 0.6366197723675814;
    /// <summary>
    /// PIO2_1 and PIO2_1T are subtracted in two separate steps (n times each), so the reduction
    /// works as a leading part plus a small correction.
    /// </summary>
    public const double PIO2_1 = 1.5707963267341256;
    public const double PIO2_1T = 6.077100506506192e-11;
    public const double PI_HI = 3.141592653589793;
    public const double PI_LO = 1.2246467991473532e-16;
    public const double PIO2_HI = 1.5707963267948966;
    public const double PIO2_LO = 6.123233995736766e-17;

    /// <summary>
    /// The S and C coefficients are the polynomial terms used by sin_kernel and cos_kernel, and the
    /// AT coefficients are the series terms used by atan.
    /// </summary>
    const double S1 = -0.16666666666666632;
    const double S2 = 0.00833333333332249;
    const double S3 = -0.0001984126982985795;
    const double S4 = 2.7557313707070068e-06;
    const double S5 = -2.5050760253406863e-08;
    const double S6 = 1.58969099521155e-10;

    const double C1 = 0.0416666666666666;
    const double C2 = -0.001388888888887411;
    const double C3 = 2.480158728947673e-05;
    const double C4 = -2.7557314351390663e-07;
    const double C5 = 2.087572321298175e-09;
    const double C6 = -1.1359647557788195e-11;

    const double AT0 = 0.3333333333333293;
    const double AT1 = -0.19999999999876483;
    const double AT2 = 0.14285714272503466;
    const double AT3 = -0.11111110405462356;
    const double AT4 = 0.09090887133436507;
    const double AT5 = -0.0769187620504483;
    const double AT6 = 0.06661073137387531;
    const double AT7 = -0.058335701337905735;
    const double AT8 = 0.049768779946159324;
    const double AT9 = -0.036531572744216916;
    const double AT10 = 0.016285820115365782;

    /// <summary>
    /// These are base angles that atan adds for interval ids 0 to 3, each split into a high and a
    /// low part.
    /// </summary>
    const double ATAN_HI0 = 0.4636476090008061;
    const double ATAN_HI1 = 0.7853981633974483;
    const double ATAN_HI2 = 0.982793723247329;
    const double ATAN_HI3 = 1.5707963267948966;
    const double ATAN_LO0 = 2.2698777452961687e-17;
    const double ATAN_LO1 = 3.061616997868383e-17;
    const double ATAN_LO2 = 1.3903311031230998e-17;
    const double ATAN_LO3 = 6.123233995736766e-17;

    /// <summary>
    /// Below this magnitude, sin and atan return x unchanged and cos returns 1.
    /// </summary>
    const double TINY = 3.7252902984e-09;

    public const double LN2 = 0.6931471805599453;

    /// <summary>
    /// x is the reduced argument and y is its low-order tail, which the final expression folds back
    /// in. The inputs are expected to lie within about ±PIO4.
    /// </summary>
    static double sin_kernel(double x, double y)
    {
        double z = x * x;
        double w = z * z;
        double r = S2 + z * (S3 + z * S4) + z * w * (S5 + z * S6);
        double v = z * x;
        return x - (z * (0.5 * y - v * r) - y - v * S1);
    }

    static double cos_kernel(double x, double y)
    {
        double z = x * x;
        double w = z * z;
        double r = z * (C1 + z * (C2 + z * C3)) + w * w * (C4 + z * (C5 + z * C6));
        double hz = 0.5 * z;
        // 1 - hz is formed first, and (1 - w - hz) then recovers the rounding it lost.
        w = 1.0 - hz;
        return w + (1.0 - w - hz + (z * r - x * y));
    }

    public static double sin(double x)
    {
        if (x > -PIO4 && x < PIO4)
        {
            if (x > -TINY && x < TINY) return x;
            return sin_kernel(x, 0.0);
        }
        // n is x divided by a quarter turn, rounded to nearest. For x = 2.0, floor(1.273 + 0.5)
        // gives 1, r is about 0.4292, q is 1, and cos_kernel returns about 0.9093.
        double n = Math.Floor(x * INVPIO2 + 0.5);
        double r = x - n * PIO2_1;
        double t = n * PIO2_1T;
        double hi = r - t;
        // lo keeps the rounding error of hi = r - t and is passed to the kernels as the tail.
        double lo = r - hi - t;
        // & 3 gives n mod 4 for negative n as well. For x = -π/2, n = -1, so q = 3 and the result
        // is -cos_kernel(≈0) = -1.
        long q = (long)n & 3L;
        if (q == 0L) return sin_kernel(hi, lo);
        if (q == 1L) return cos_kernel(hi, lo);
        if (q == 2L) return -sin_kernel(hi, lo);
        return -cos_kernel(hi, lo);
    }

    public static double cos(double x)
    {
        if (x > -PIO4 && x < PIO4)
        {
            if (x > -TINY && x < TINY) return 1.0;
            return cos_kernel(x, 0.0);
        }
        double n = Math.Floor(x * INVPIO2 + 0.5);
        double r = x - n * PIO2_1;
        double t = n * PIO2_1T;
        double hi = r - t;
        double lo = r - hi - t;
        long q = (long)n & 3L;
        if (q == 0L) return cos_kernel(hi, lo);
        if (q == 1L) return -sin_kernel(hi, lo);
        if (q == 2L) return -cos_kernel(hi, lo);
        return sin_kernel(hi, lo);
    }

    /// <summary>
    /// Returns (cos a, sin a) from a single reduction, and each quadrant permutes and negates the
    /// pair.
    /// </summary>
    public static Vec2 dir(double a)
    {
        if (a > -PIO4 && a < PIO4)
        {
            if (a > -TINY && a < TINY) return new Vec2(1.0, a);
            return new Vec2(cos_kernel(a, 0.0), sin_kernel(a, 0.0));
        }
        double n = Math.Floor(a * INVPIO2 + 0.5);
        double r = a - n * PIO2_1;
        double t = n * PIO2_1T;
        double hi = r - t;
        double lo = r - hi - t;
        long q = (long)n & 3L;
        if (q == 0L) return new Vec2(cos_kernel(hi, lo), sin_kernel(hi, lo));
        if (q == 1L) return new Vec2(-sin_kernel(hi, lo), cos_kernel(hi, lo));
        if (q == 2L) return new Vec2(-cos_kernel(hi, lo), -sin_kernel(hi, lo));
        return new Vec2(sin_kernel(hi, lo), -cos_kernel(hi, lo));
    }

    public static double atan(double x)
    {
        bool neg = x < 0.0;
        double ax = neg ? -x : x;
        long id = -1L;
        double t = ax;
        // For magnitudes this large, the result is ±π/2.
        if (ax >= 7.378697629483821e+19)
            return neg ? -PIO2_HI : PIO2_HI;
        if (ax < 0.4375)
        {
            if (ax < TINY) return x;
            // This branch carries the sign in t itself and returns at the first return, whereas
            // the other branches work on ax and negate at the end.
            t = x;
        }
        else if (ax < 1.1875)
        {
            if (ax < 0.6875)
            {
                id = 0L;
                t = (2.0 * ax - 1.0) / (2.0 + ax);
            }
            else
            {
                id = 1L;
                t = (ax - 1.0) / (ax + 1.0);
            }
        }
        else if (ax < 2.4375)
        {
            id = 2L;
            t = (ax - 1.5) / (1.0 + 1.5 * ax);
        }
        else
        {
            id = 3L;
            t = -1.0 / ax;
        }
        double z = t * t;
        double w = z * z;
        // The odd and even powers of w are split into two shorter Horner chains. For ax = 1.0, id
        // is 1 and t is 0, so the result is ATAN_HI1 plus its low part.
        double s1 = z * (AT0 + w * (AT2 + w * (AT4 + w * (AT6 + w * (AT8 + w * AT10)))));
        double s2 = w * (AT1 + w * (AT3 + w * (AT5 + w * (AT7 + w * AT9))));
        if (id < 0L) return t - t * (s1 + s2);
        double hi = ATAN_HI0;
        double lo = ATAN_LO0;
        if (id == 1L)
        {
            hi = ATAN_HI1;
            lo = ATAN_LO1;
        }
        else if (id == 2L)
        {
            hi = ATAN_HI2;
            lo = ATAN_LO2;
        }
        else if (id == 3L)
        {
            hi = ATAN_HI3;
            lo = ATAN_LO3;
        }
        double res = hi - (t * (s1 + s2) - lo - t);
        return neg ? -res : res;
    }

    public static double atan2(double y, double x)
    {
        // Both zero signs compare equal here. A zero y gives π when x is negative and 0 otherwise,
        // including when x is 0.
        if (y == 0.0)
            return x < 0.0 ? PI_HI : 0.0;
        if (x == 0.0)
            return y < 0.0 ? -PIO2_HI : PIO2_HI;
        // r lies between 0 and π/2, and the signs of x and y place it in a quadrant. For y = 1 and
        // x = -1, r = π/4 and the result is 3π/4.
        double r = atan(Math.Abs(y / x));
        if (x > 0.0) return y < 0.0 ? -r : r;
        if (y < 0.0) return r - PI_LO - PI_HI;
        return PI_HI - (r - PI_LO);
    }

    public static double angle(Vec2 v) => atan2(v.y, v.x);

    /// <summary>
    /// The cross product and dot product give the signed angle from a to b.
    /// </summary>
    public static double angle_to(Vec2 a, Vec2 b) => atan2(a.cross(b), a.dot(b));

    public static Vec2 rotated(Vec2 v, double a)
    {
        Vec2 d = dir(a);
        double c = d.x;
        double s = d.y;
        return new Vec2(v.x * c - v.y * s, v.x * s + v.y * c);
    }

    public static double asin(double x)
    {
        if (x >= 1.0) return PIO2_HI;
        if (x <= -1.0) return -PIO2_HI;
        // Writing 1 - x² as (1 - x)(1 + x) reduces rounding near ±1. Inputs beyond ±1 are clamped
        // to ±π/2.
        return atan2(x, Math.Sqrt((1.0 - x) * (1.0 + x)));
    }

    public static double sq(double x) => x * x;

    public static double powi(double x, long n)
    {
        // Uses |n| repeated multiplications, so n = 0 gives 1. A negative n returns the
        // reciprocal.
        long m = n < 0L ? -n : n;
        double r = 1.0;
        for (long i = 0L; i < m; i++) r *= x;
        return n < 0L ? 1.0 / r : r;
    }

    public static double powf(double x, double y)
    {
        // A non-positive base yields 0. Otherwise y is split into floor n and a fraction f, and
        // x^n is multiplied by exp(f·ln x). For x = 2 and y = 2.5, this gives 4 × 1.414 ≈ 5.657.
        if (x <= 0.0) return 0.0;
        long n = (long)Math.Floor(y);
        return powi(x, n) * expf((y - n) * logf(x));
    }

    public static double logf(double x)
    {
        long e = 0L;
        // Halving and doubling bring x into [0.75, 1.5] while e counts the factors of 2. Then ln x
        // = e·ln2 + 2·atanh(u), and |u| ≤ 0.2 makes 20 odd terms of the series enough.
        while (x > 1.5)
        {
            x *= 0.5;
            e++;
        }
        while (x < 0.75)
        {
            x *= 2.0;
            e--;
        }
        double u = (x - 1.0) / (x + 1.0);
        double u2 = u * u;
        double term = u;
        double sum = 0.0;
        for (long i = 0L; i < 20L; i++)
        {
            sum += term / (2L * i + 1L);
            term *= u2;
        }
        return e * LN2 + 2.0 * sum;
    }

    public static double expf(double t)
    {
        double sum = 1.0;
        double term = 1.0;
        // This sums terms 1 through 30 of the Taylor series without range reduction, so accuracy
        // depends on |t|. In powf, t is f·ln x.
        for (long i = 1L; i < 31L; i++)
        {
            term *= t / i;
            sum += term;
        }
        return sum;
    }
}

public sealed class Callable
{
    readonly Func<object[], object> fn;

    public Callable(Func<object[], object> fn) => this.fn = fn;

    /// <summary>
    /// The args array is passed to the wrapped delegate as given.
    /// </summary>
    public object call(params object[] args) => fn.Invoke(args);

    public bool is_valid() => true;
}
