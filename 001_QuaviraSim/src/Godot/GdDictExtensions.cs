namespace Quavira.Sim.Godot;

/// <summary>
/// The scripting API of Dictionary on GdDict, plus the IDictionary-style names some callers use.
/// </summary>
public static class GdDictExtensions
{
    /// The value under key, or def when the key is absent (a stored value keeps its own type).
    public static object get(this GdDict d, object key, object def = null) => d.Get(key, def);
    public static object get(this GdDict d, object key, double def) => d.Get(key, def);
    /// The typed form: a stored number converts to the asked number type (a stored long read as
    /// double gives its value), other values are cast.
    public static T get<T>(this GdDict d, object key, T def)
    {
        if (!d.TryGet(key, out object v)) return def;
        if (v is T t) return t;
        if (typeof(T) == typeof(double)) return (T)(object)Variant.Float(v);
        if (typeof(T) == typeof(long)) return (T)(object)Variant.Int(v);
        if (typeof(T) == typeof(int)) return (T)(object)(int)Variant.Int(v);
        if (typeof(T) == typeof(bool)) return (T)(object)Variant.Bool(v);
        return (T)v;
    }
    public static bool has(this GdDict d, object key) => d.Has(key);
    public static bool is_empty(this GdDict d) => d.IsEmpty;
    public static int size(this GdDict d) => d.Count;
    public static GdArray keys(this GdDict d) => d.Keys();
    public static GdArray values(this GdDict d) => d.Values();
    public static bool erase(this GdDict d, object key) => d.Erase(key);
    public static void clear(this GdDict d) => d.Clear();
    public static GdDict duplicate(this GdDict d, bool deep = false) => d.Duplicate(deep);
    public static void merge(this GdDict d, GdDict other, bool overwrite = false) => d.Merge(other, overwrite);

    public static bool ContainsKey(this GdDict d, object key) => d.Has(key);
    public static bool Remove(this GdDict d, object key) => d.Erase(key);
    public static bool TryGetValue(this GdDict d, object key, out object value) => d.TryGet(key, out value);
}
