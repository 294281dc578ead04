/*
 * Gives scripts their global functions and constants under the names they call them by, each a
 * one-line forward to Variant for conversions and comparisons or to GdMath and Math for
 * arithmetic. The only shared state is the timestamp taken when the class is initialized, which
 * ticks_usec measures from. fmt is a single pass over the format string. Plain characters are
 * copied. A '%' opens a specifier whose flags, width and decimals build up in locals until a
 * conversion character takes an argument and writes it through Put. At the end fmt checks that the
 * last specifier closed and that every argument was used.
 */
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Quavira.Sim.Godot;

/// <summary>
/// The scripting language's global scope as the sim calls it: value conversions (Variant), maths
/// (GdMath), <c>str</c>, <c>format % args</c> and the timer.
/// </summary>
public static class G
{
    /// <summary>
    /// TAU is a full turn, 2π, as Math.Tau gives it.
    /// </summary>
    public const double INF = double.PositiveInfinity;
    public const double PI = Math.PI;
    public const double TAU = Math.Tau;

    /// <summary>
    /// Each of these takes any value and hands it to the matching Variant conversion, to double,
    /// long, string, bool, dictionary or array; unlike Dn, An and Al below, D and A do not fall
    /// back to a new empty collection here.
    /// </summary>
    public static double F(object v) => Variant.Float(v);
    public static long I(object v) => Variant.Int(v);
    public static string S(object v) => Variant.S(v);
    public static bool B(object v) => Variant.Bool(v);
    public static GdDict D(object v) => Variant.D(v);
    public static GdArray A(object v) => Variant.A(v);
    /// A dictionary, or a new empty one for anything else.
    public static GdDict Dn(object v) => v as GdDict ?? new GdDict();
    /// An array, or a new empty one for anything else.
    public static GdArray An(object v) => v as GdArray ?? new GdArray();
    /// An array, a new array holding the items of any other list, or a new empty one.
    public static GdArray Al(object v) => v switch { GdArray a => a, IList l => new GdArray(l.Cast<object>()), _ => new GdArray() };

    /// <summary>
    /// Equality, ordering and addition go through Variant so values of mixed types follow its
    /// rules; typeof_ carries an underscore because typeof is a C# keyword, and widens the type id
    /// to long.
    /// </summary>
    public static bool veq(object a, object b) => Variant.Eq(a, b);
    public static bool vless(object a, object b) => Variant.Less(a, b);
    public static object vadd(object a, object b) => Variant.Add(a, b);
    public static long typeof_(object v) => (long)Variant.TypeOf(v);
    public static object get(GdDict d, object key, object def) => d.Get(key, def);

    /// <summary>
    /// Names ending in i work on long and names ending in f work on double, mirroring the script's
    /// int and float functions.
    /// </summary>
    public static long maxi(long a, long b) => GdMath.Maxi(a, b);
    public static long mini(long a, long b) => GdMath.Mini(a, b);
    public static double maxf(double a, double b) => GdMath.Maxf(a, b);
    public static double minf(double a, double b) => GdMath.Minf(a, b);
    public static long clampi(long v, long lo, long hi) => GdMath.Clampi(v, lo, hi);
    public static double clampf(double v, double lo, double hi) => GdMath.Clampf(v, lo, hi);
    public static long absi(long v) => GdMath.Absi(v);
    public static double absf(double v) => GdMath.Absf(v);
    public static double signf(double v) => GdMath.Signf(v);
    public static long posmod(long x, long y) => GdMath.Posmod(x, y);
    public static double fposmod(double x, double y) => GdMath.Fposmod(x, y);
    public static double wrapf(double v, double min, double max) => GdMath.Wrapf(v, min, max);
    public static double snappedf(double v, double step) => GdMath.Snapped(v, step);
    public static double lerpf(double a, double b, double w) => GdMath.Lerpf(a, b, w);
    public static double move_toward(double from, double to, double delta) => GdMath.MoveToward(from, to, delta);
    public static double deg_to_rad(double deg) => GdMath.DegToRad(deg);
    public static double rad_to_deg(double rad) => GdMath.RadToDeg(rad);
    public static bool is_equal_approx(double a, double b) => GdMath.IsEqualApprox(a, b);
    public static bool is_nan(double v) => double.IsNaN(v);
    public static double sqrt(double v) => Math.Sqrt(v);
    /// <summary>
    /// round and roundf are the same function: GdMath.Round sends halves away from zero, so 2.5
    /// gives 3 and -2.5 gives -3, where Math.Round's default would give 2 for 2.5.
    /// </summary>
    public static double round(double v) => GdMath.Round(v);
    public static double roundf(double v) => GdMath.Round(v);
    /// <summary>
    /// Rounds first and then narrows to long through Variant.DoubleToInt, so roundi(2.5) is 3.
    /// </summary>
    public static long roundi(double v) => GdMath.RoundI(v);
    /// <summary>
    /// floor and floorf, like ceil and ceilf, are identical; only floori and ceili narrow to long,
    /// through Variant.DoubleToInt.
    /// </summary>
    public static double floor(double v) => Math.Floor(v);
    public static double floorf(double v) => Math.Floor(v);
    public static long floori(double v) => GdMath.FloorI(v);
    public static double ceil(double v) => Math.Ceiling(v);
    public static double ceilf(double v) => Math.Ceiling(v);
    public static long ceili(double v) => GdMath.CeilI(v);

    /// <summary><c>str(a, b, ...)</c>: the printed values joined without separator.</summary>
    public static string str(params object[] args) => string.Concat(args.Select(Variant.Str));

    /// <summary>
    /// Captured once when the class initializes, so ticks_usec counts from the first use of G
    /// rather than from process start.
    /// </summary>
    private static readonly long StartTicks = Stopwatch.GetTimestamp();
    /// Microseconds since start-up; for profiling only, never for the simulation.
    public static long ticks_usec() => (long)Stopwatch.GetElapsedTime(StartTicks).TotalMicroseconds;

    /// <summary>
    /// <c>format % args</c>: %s, %c, %d, %o, %x, %X, %f and %%, with the flags -, +, 0, u, a
    /// width, .decimals (6 by default for %f) and * taking either from the arguments. A bad format
    /// or a wrong argument count throws, as the script raises an error.
    /// </summary>
    public static string fmt(string format, params object[] args)
    {
        var sb = new StringBuilder();
        // next indexes the next argument to consume; width and decimals hold the current
        // specifier's numbers and are reset at each '%'.
        int next = 0, width = 0, decimals = 0;
        bool inFormat = false, inDecimals = false, zeros = false, left = false, sign = false, unsigned = false;
        // Arguments are used strictly in order, and '*' draws from the same sequence, so a width
        // argument must come before the value it applies to.
        object Arg() => next < args.Length ? args[next++] : throw Error("not enough arguments for format string");
        object Num() { object v = Arg(); return Variant.IsNum(v) ? v : throw Error("a number is required"); }
        // Pads to the width (a sign takes one place), then puts the sign of a number before its
        // digits, or first when left-justified or zero-padded.
        void Put(string s, bool number, bool negative, char padChar)
        {
            // A number gets a sign when it is negative or when the '+' flag was given.
            bool signed = number && (negative || sign);
            // One place of the width is kept for the sign. For "%+5d" with 42, pad is 4, giving "
            // 42", and the '+' is inserted at 4 - 2 = 2, giving "  +42"; for "%05d" with -42 it
            // gives "0042" and then "-0042".
            int numberLen = s.Length, pad = Math.Max(signed ? width - 1 : width, 0);
            s = left ? s.PadRight(pad, padChar) : s.PadLeft(pad, padChar);
            // With space padding the sign goes just before the digits. With zero padding or left
            // justification it goes first, so the pad characters never come before the sign.
            if (signed) s = s.Insert(left || zeros ? 0 : s.Length - numberLen, negative ? "-" : "+");
            sb.Append(s);
            inFormat = false;
        }
        foreach (char c in format)
        {
            if (!inFormat)
            {
                if (c != '%') { sb.Append(c); continue; }
                // Each specifier starts again from width 0 and six decimals, which is what a bare
                // %f prints.
                inFormat = true; width = 0; decimals = 6; zeros = left = sign = inDecimals = false;
                continue;
            }
            switch (c)
            {
                // "%%" gives a literal percent sign and takes no argument.
                case '%': sb.Append(c); inFormat = false; break;
                case 'd' or 'o' or 'x' or 'X':
                {
                    long v = Variant.Int(Num());
                    int radix = c == 'd' ? 10 : c == 'o' ? 8 : 16;
                    // Without 'u' the digits are the magnitude and Put adds the sign;
                    // long.MinValue negates to itself, but the ulong cast still yields
                    // 9223372036854775808. With 'u', %x of a value in int range is read as 32 bits
                    // (-1 gives ffffffff), and anything else as 64 bits (%ud of -1 gives
                    // 18446744073709551615).
                    ulong u = unsigned ? (radix == 16 && v < 0 && v >= int.MinValue ? (uint)v : (ulong)v) : v < 0 ? (ulong)-v : (ulong)v;
                    string s = "";
                    // Digits are prepended least significant first; the do-while makes zero print
                    // as "0" rather than "".
                    do { s = "0123456789abcdef"[(int)(u % (ulong)radix)] + s; u /= (ulong)radix; } while (u != 0);
                    if (c == 'X') s = s.ToUpperInvariant();
                    Put(s, true, v < 0 && !unsigned, zeros ? '0' : ' ');
                    break;
                }
                case 'f':
                {
                    double v = Variant.Float(Num());
                    bool finite = double.IsFinite(v);
                    // NaN and infinities print as words. Otherwise the magnitude is printed with
                    // at most 32 decimals, and Put adds the sign, so "%.2f" of -3.14159 gives
                    // "-3.14".
                    string s = double.IsNaN(v) ? "nan" : !finite ? "inf" : Math.Abs(v).ToString("F" + Math.Min(decimals, 32), CultureInfo.InvariantCulture);
                    // Decimals asked beyond 32 are made up with trailing zeros.
                    if (finite && decimals > 32) s += new string('0', decimals - 32);
                    // double.IsNegative is also true for -0.0, so it prints as "-0.000000"; inf
                    // and nan always pad with spaces, even with the zero flag.
                    Put(s, true, double.IsNegative(v), zeros && finite ? '0' : ' ');
                    break;
                }
                // Strings never get a sign, even with '+'.
                case 's': Put(Variant.S(Arg()), false, false, ' '); break;
                case 'c':
                {
                    object v = Arg();
                    string s;
                    if (Variant.IsNum(v))
                    {
                        long code = (int)Variant.Int(v);
                        if (code < 0) throw Error("unsigned integer is lower than minimum");
                        // Surrogate code points cannot stand alone as a character, so they are
                        // refused before ConvertFromUtf32; 65 gives "A", and 0x10000 gives a
                        // two-char surrogate pair.
                        if (code >= 0xd800 && code <= 0xdfff) throw Error("unsigned integer is invalid Unicode character");
                        if (code > 0x10ffff) throw Error("unsigned integer is greater than maximum");
                        s = char.ConvertFromUtf32((int)code);
                    }
                    else if (v is string t && t.Length == 1) s = t;
                    else throw Error("%c requires number or single-character string");
                    Put(s, false, false, ' ');
                    break;
                }
                case '-': left = true; break;
                case '+': sign = true; break;
                case 'u': unsigned = true; break;
                // After a '.', digits build the decimals. A leading '0' at width 0 is the zero
                // flag, which a '-' already seen overrides. Any other digit extends the width. So
                // "%05.2f" sets zeros, width 5 and decimals 2, and in "%10d" the '0' follows a
                // width of 1, giving width 10.
                case >= '0' and <= '9':
                    if (inDecimals) decimals = decimals * 10 + (c - '0');
                    else if (c == '0' && width == 0) zeros |= !left;
                    else width = width * 10 + (c - '0');
                    break;
                case '.':
                    if (inDecimals) throw Error("too many decimal points in format");
                    // decimals restarts at 0, so "%.f" prints no decimals.
                    inDecimals = true; decimals = 0;
                    break;
                case '*':
                {
                    object v = Arg();
                    if (!Variant.IsNum(v)) throw Error("* wants number or vector");
                    // '*' fills whichever of width or decimals is being read; "%*d" with 4 and 7
                    // gives "   7".
                    if (inDecimals) decimals = (int)Variant.Int(v); else width = (int)Variant.Int(v);
                    break;
                }
                // Any other character inside a specifier, such as an unknown letter, ends
                // formatting with an error.
                default: throw Error("unsupported format character");
            }
        }
        // A format that ends inside a specifier, such as "50%", is rejected.
        if (inFormat) throw Error("incomplete format");
        // Surplus arguments are an error as well: fmt("%d", 1, 2) throws.
        if (next != args.Length) throw Error("not all arguments converted during string formatting");
        return sb.ToString();
    }

    /// <summary>
    /// Every formatting failure is a FormatException with the same prefix, so callers can catch one
    /// exception type.
    /// </summary>
    private static FormatException Error(string message) => new("String formatting error: " + message);
}
