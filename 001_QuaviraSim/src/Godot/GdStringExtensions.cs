namespace Quavira.Sim.Godot;

/// <summary>
/// The scripting API of String on strings (ordinal, culture-free), and value casts on objects.
/// </summary>
public static class GdStringExtensions
{
    public static bool begins_with(this string s, string prefix) => s.StartsWith(prefix, StringComparison.Ordinal);
    public static string to_lower(this string s) => s.ToLowerInvariant();

    /// <summary>
    /// <paramref name="len"/> characters from <paramref name="from"/>, -1 for the rest; a start
    /// outside the string gives "".
    /// </summary>
    public static string substr(this string s, long from, long len = -1)
    {
        if (len == -1) len = s.Length - from;
        if (from < 0 || from >= s.Length || len <= 0) return "";
        return s.Substring((int)from, (int)Math.Min(len, s.Length - from));
    }

    /// Digits only, after an optional sign: "+5" and "-12" are valid, "", "-" and "1.0" are not.
    public static bool is_valid_int(this string s)
    {
        if (s.Length == 0) return false;
        int from = s.Length > 1 && s[0] is '+' or '-' ? 1 : 0;
        for (int i = from; i < s.Length; i++) if (s[i] is < '0' or > '9') return false;
        return true;
    }

    /// The parts, printed as the engine prints them, with this string between them.
    public static string join(this string sep, IEnumerable<object> parts) => string.Join(sep, parts.Select(Variant.Str));

    /// Strips every character up to and including the space (code 32) from both ends.
    public static string strip_edges(this string s)
    {
        int b = 0, e = s.Length;
        while (b < e && s[b] <= ' ') b++;
        while (e > b && s[e - 1] <= ' ') e--;
        return s[b..e];
    }

    /// <summary>
    /// The pieces between the delimiters; an empty delimiter splits into single characters. Without
    /// <paramref name="allow_empty"/>, empty pieces are left out.
    /// </summary>
    public static List<string> split(this string s, string delim, bool allow_empty = true)
    {
        var parts = new List<string>();
        if (s.Length == 0) { if (allow_empty) parts.Add(""); return parts; }
        for (int from = 0; ;)
        {
            int end = delim.Length == 0 ? from + 1 : s.IndexOf(delim, from, StringComparison.Ordinal);
            if (end < 0) end = s.Length;
            if (allow_empty || end > from) parts.Add(s[from..end]);
            if (end == s.Length) return parts;
            from = end + delim.Length;
        }
    }

    /// <summary>
    /// Piece number <paramref name="slice"/> of <see cref="split"/>, or "" past the last one. A
    /// string without the delimiter is returned whole for any slice.
    /// </summary>
    public static string get_slice(this string s, string delim, long slice) =>
        delim.Length == 0 || slice < 0 ? "" : !s.Contains(delim, StringComparison.Ordinal) ? s : s.split(delim) is var p && slice < p.Count ? p[(int)slice] : "";

    public static GdDict AsGdDict(this object v) => Variant.D(v);
    public static long AsLong(this object v) => Variant.Int(v);
    public static long AsInt(this object v) => Variant.Int(v);
    public static double AsDouble(this object v) => Variant.Float(v);
    public static bool AsBool(this object v) => Variant.Bool(v);
}
