using Godot;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quavira.Client;
using Quavira.Sim.Godot;
using A = Godot.Collections.Array;
using Variant = Godot.Variant;
using StringName = Godot.StringName;

namespace Quavira.Client;

/// <summary>
/// Generic script-equivalent over a sim instance. Member access resolves DYNAMICALLY by CLR
/// field/property name — there is no per-type catalog and no per-member method. Value types cross
/// BY VALUE (vector/rect structs, enums as ints); sim objects cross as wrappers.
/// </summary>
[GlobalClass]
public partial class SimObj : RefCounted
{
    object _t;
    const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public;

    /// <summary>The one SimObj over a sim instance, memoized via an identity map.</summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, SimObj> _cache = new();
    /// <summary>
    /// The identity map keys on reference identity and holds the instance weakly, so every request
    /// for the same object yields the same SimObj and it is released along with the instance.
    /// </summary>
    public static SimObj Of(object o) => _cache.GetValue(o, x => new SimObj { _t = x });

    public const string ApiDir = "res://src/sim_api/";
    public object TargetObj => _t;

    /// <summary>Path of the api script for a sim type.</summary>
    public static string ScriptPath(System.Type t)
        => ApiDir + Snake(ApiName(t)) + ".gd";

    /// <summary>Client-side C# types whose api name is prefixed with "Cs".</summary>
    public static readonly HashSet<string> ClientNames =
        ["DeltaCodec", "DetMath", "FogGrid", "FormationLayout", "GameData", "MapData", "MapGenerator", "MapResources",
         "MatchMode", "Protocol", "StartResources", "LockstepSetup", "AStarGrid2D"];

    /// <summary>The sim api class name. Only the types in <see cref="ClientNames"/> get the "Cs" prefix.</summary>
    public static string ApiName(System.Type t) => ClientNames.Contains(t.Name) ? "Cs" + t.Name : t.Name; // FogGrid→CsFogGrid

    public static string Snake(string n)
    {
        var s = new System.Text.StringBuilder();
        for (int i = 0; i < n.Length; i++)
        {
            // An underscore goes before an uppercase letter that follows a lowercase one or starts
            // a new word after an acronym, so "AStarGrid2D" becomes "a_star_grid2d" and
            // "CsFogGrid" becomes "cs_fog_grid".
            if (char.IsUpper(n[i]) && i > 0 && (char.IsLower(n[i - 1]) || (i + 1 < n.Length && char.IsLower(n[i + 1]))))
                s.Append('_');
            s.Append(char.ToLowerInvariant(n[i]));
        }
        return s.ToString();
    }

    /// <summary>The class's sim api script, loaded once and cached. A type without its own script uses
    /// its base type's; null when none exists.</summary>
    static readonly Dictionary<System.Type, Godot.GDScript> _scripts = [];
    static Godot.GDScript ScriptFor(System.Type t)
    {
        // The lock is re-entered by the recursive base lookup on the same thread, which Monitor
        // locks allow.
        lock (_scripts)
        {
            if (_scripts.TryGetValue(t, out var cached)) return cached;
            var path = ScriptPath(t);
            var s = Godot.ResourceLoader.Exists(path) ? Godot.GD.Load<Godot.GDScript>(path) : null;
            // A type with no script of its own inherits the nearest ancestor's script; the walk
            // stops before object, and the result, even null, is cached for the derived type.
            if (s == null && t.BaseType is { } bt && bt != typeof(object)) s = ScriptFor(bt); // derived → the base's api
            _scripts[t] = s;
            return s;
        }
    }

    /// <summary>The one wrapper per sim instance (same identity contract as <see cref="Of"/>): spawned off
    /// its api script with the SimObj as `__sim`, registered weakly. Types without an api script fall back
    /// to the bare SimObj.</summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, GodotObject> _wrappers = new();
    public static GodotObject Wrap(object o)
    {
        var s = ScriptFor(o.GetType());
        // Types without an api script return the shared SimObj, so identity still holds per
        // instance through the Of cache.
        if (s == null)
            return Of(o); // no api script: the bare SimObj
        lock (_wrappers)
        {
            if (_wrappers.TryGetValue(o, out var w)) return w;
            // The script's constructor receives the SimObj; the wrapper is stored weakly, so it
            // lives only as long as the sim instance is reachable.
            w = s.New(Of(o)).AsGodotObject();
            _wrappers.AddOrUpdate(o, w);
            return w;
        }
    }
    /// <summary>sim instance behind a Variant object value: the SimObj itself, or — for the script
    /// wrappers — the SimObj in its `__sim`.</summary>
    public static object Unwrap(GodotObject g)
    {
        if (g is SimObj so) return so._t;
        if (g != null && g.GetScript().Obj is GDScript gs)
        {
            if (g.Get("__sim").AsGodotObject() is SimObj s) return s._t;
            // The shared game-data script resolves to the bridge's data object.
            if (gs.ResourcePath == "res://src/shared/game_data.gd") return SimBridge.Data();
        }
        return null;
    }

    /// <summary>Rebind the cached wrapper of a SimObj's instance.</summary>
    public void adopt_wrapper(GodotObject h, GodotObject w)
    {
        if (h is SimObj so)
            lock (_wrappers) _wrappers.AddOrUpdate(so._t, w);
    }

    static System.Type FindType(string fullName)
        => typeof(Quavira.Sim.Sim.SimWorld).Assembly.GetType(fullName) ?? System.Type.GetType(fullName);

    /// <summary>Constructs a sim type by full name with the first constructor the arguments fit.</summary>
    public GodotObject construct(string fullName, A args)
    {
        var ty = FindType(fullName);
        if (ty == null) return null;
        foreach (var c in ty.GetConstructors())
        {
            var ps = c.GetParameters();
            // An overload qualifies only if it takes at least as many parameters as given and
            // every parameter beyond them has a default; the first that also converts is used, so
            // declaration order decides between fitting overloads.
            if (ps.Length < args.Count || ps.Skip(args.Count).Any(p => !p.HasDefaultValue)) continue;
            var call = Args(ps, args, out var ok);
            if (ok) return Of(c.Invoke(call));
        }
        GD.PushError($"SimObj.construct: no constructor {fullName}({args.Count})");
        return null;
    }
    public Variant call_static(string fullName, string name, A args)
    {
        var ty = FindType(fullName);
        if (ty == null) return default;
        foreach (var mi in ty.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(x => x.Name == name))
        {
            var ps = mi.GetParameters();
            if (ps.Length < args.Count || ps.Skip(args.Count).Any(p => !p.HasDefaultValue)) continue;
            var call = Args(ps, args, out var ok);
            if (ok)
            {
                var ret = mi.Invoke(null, call);
                return mi.ReturnType == typeof(void) ? default : ToGodot(ret);
            }
        }
        GD.PushError($"SimObj.call_static: no matching {ty.Name}.{name}({args.Count} args)");
        return default;
    }
    /// <summary>Reads a public static field of a sim type.</summary>
    public Variant get_static(string fullName, string name)
    {
        var fi = FindType(fullName)?.GetField(name, BindingFlags.Public | BindingFlags.Static);
        return fi == null ? default : ToGodot(fi.GetValue(null));
    }
    /// <summary>Assigns a public static field of a sim type; false for unknown, readonly or constant fields.</summary>
    public bool set_static(string fullName, string name, Variant value)
    {
        var fi = FindType(fullName)?.GetField(name, BindingFlags.Public | BindingFlags.Static);
        if (fi == null || fi.IsInitOnly || fi.IsLiteral) return false;
        fi.SetValue(null, Coerce(ToSim(value, fi.FieldType), fi.FieldType));
        return true;
    }
    /// <summary>Convert Variants to declared CLR types so method resolution and reflective invoke agree.</summary>
    static object[] Args(System.Reflection.ParameterInfo[] ps, A args, out bool ok)
    {
        var r = new object[ps.Length]; ok = true;
        for (int i = 0; i < ps.Length && ok; i++)
        {
            // Missing trailing arguments take the parameter's declared default, which the filter
            // above guarantees exists.
            if (i >= args.Count) { r[i] = ps[i].DefaultValue; continue; }
            var t = ps[i].ParameterType;
            var v = Coerce(ToSim(args[i], t), t);
            r[i] = v;
            // A null result fits only reference or nullable parameters; a non-null value must
            // already be an instance of the parameter type, since Coerce returns unconvertible
            // values unchanged.
            ok = v == null ? !t.IsValueType || System.Nullable.GetUnderlyingType(t) != null : t.IsInstanceOfType(v);
        }
        return r;
    }

    // --- Variant marshaling ---
    public static Variant ToGodot(object v)
    {
        switch (v)
        {
            case null: return default;
            case long vlng: return vlng;
            case int vint: return vint;
            case double vdbl: return vdbl;
            case float vflt: return vflt;
            case bool vbol: return vbol;
            case string vstr: return vstr;
            case byte vbyt: return vbyt;
            case Vec2 v2: return new Godot.Vector2(v2.fx, v2.fy);                 // value crossing: a vector2
            case Vec2i v2i: return new Godot.Vector2I(v2i.ix, v2i.iy);
            case Quavira.Sim.Godot.Rect2 r2: return new Godot.Rect2(r2.position.fx, r2.position.fy, r2.size.fx, r2.size.fy);
            case Rect2i r2i: return new Godot.Rect2I(r2i.position.ix, r2i.position.iy, r2i.size.ix, r2i.size.iy);
            // Enums become their underlying numeric value as a 64-bit int.
            case System.Enum e: return System.Convert.ToInt64(e);              // enums as ints
            case GdDict d: var gd = new Godot.Collections.Dictionary(); foreach (var kv in d) gd[ToGodot(kv.Key)] = ToGodot(kv.Value); return gd;
            case IDictionary eh: var ed = new Godot.Collections.Dictionary(); foreach (DictionaryEntry kv in eh) ed[ToGodot(kv.Key)] = ToGodot(kv.Value); return ed;
            case byte[] by: return by; case float[] f: return f; case int[] ia: return ia; case long[] la: return la;
            case double[] da: return da; case string[] sa: return sa;
            // Generic collections without a dedicated case become untyped Godot arrays, converted
            // element by element.
            case IEnumerable en: var ga = new A(); foreach (var item in en) ga.Add(ToGodot(item)); return ga;
        }
        // Remaining value types go to the bridge's converter; any other reference type crosses as
        // its wrapper, which keeps identity across calls.
        return v.GetType().IsValueType ? SimBridge.ToGodot(v) : Wrap(v); // sim objects cross WRAPPED
    }
    public static object ToSim(Variant v, System.Type want = null)
    {
        // Wrapped sim objects are checked first, so any object Variant that maps back to a sim
        // instance returns that instance regardless of the wanted type.
        if (v.VariantType == Variant.Type.Object && Unwrap(v.AsGodotObject()) is { } so) return so; // a wrapper crosses back as its sim instance
        if (want == typeof(Vec2) && v.VariantType == Variant.Type.Vector2) { var gv = v.AsVector2(); return new Vec2(gv.X, gv.Y); }
        if (want == typeof(Vec2i) && v.VariantType == Variant.Type.Vector2I) { var gv = v.AsVector2I(); return new Vec2i(gv.X, gv.Y); }
        // Packed array Variant types sort after PackedByteArray in the enum, so the comparison
        // accepts every packed array kind as a list source.
        if (want is { IsGenericType: true } && want.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>)
            && (v.VariantType == Variant.Type.Array || v.VariantType >= Variant.Type.PackedByteArray))
        {
            var elem = want.GetGenericArguments()[0]; var list = (System.Collections.IList)System.Activator.CreateInstance(want);
            // Packed arrays are copied into a plain Godot array first so one loop can convert
            // every element to the list's element type.
            foreach (var item in (v.VariantType == Variant.Type.Array ? v.AsGodotArray() : new Godot.Collections.Array(v.AsGodotArray())))
                list.Add(Coerce(ToSim(item, elem), elem));
            return list;
        }
        if (want == typeof(byte[]) && v.VariantType == Variant.Type.PackedByteArray) return v.AsByteArray();
        if (v.VariantType == Variant.Type.Array)
        { var list = new GdArray(); foreach (var item in v.AsGodotArray()) list.Add(ToSim(item)); return list; }
        if (v.VariantType == Variant.Type.Dictionary)
        { var dict = new GdDict(); foreach (var kv in v.AsGodotDictionary()) dict[ToSim(kv.Key)] = ToSim(kv.Value); return dict; }
        var plain = SimBridge.ToSim(v);                        // primitives
        return want == null ? plain : Coerce(plain, want);
    }
    static object Coerce(object v, System.Type t)
    {
        // Values already of the target type, and null, pass through untouched; conversion runs
        // only on mismatch, for example a long 3 for an int parameter becomes int 3.
        if (v == null || t.IsInstanceOfType(v)) return v;
        var nt = System.Nullable.GetUnderlyingType(t); if (nt != null) t = nt;
        try {
            if (t == typeof(long)) return System.Convert.ToInt64(v);
            if (t == typeof(int)) return System.Convert.ToInt32(v);
            if (t == typeof(double)) return System.Convert.ToDouble(v);
            if (t == typeof(float)) return System.Convert.ToSingle(v);
            if (t == typeof(bool)) return System.Convert.ToBoolean(v);
            if (t == typeof(byte)) return System.Convert.ToByte(v);
            if (t == typeof(string)) return v.ToString();
            // Enums convert through long, so an int 2 for an enum parameter becomes the member
            // with underlying value 2.
            if (t.IsEnum) return System.Enum.ToObject(t, System.Convert.ToInt64(v));
        } catch (System.Exception e) when (e is System.FormatException or System.InvalidCastException or System.OverflowException) { }
        return v;                                              // leave as-is rather than crash on an odd arg
    }

    // --- DYNAMIC member surface: reflection, cached per (type, name) ---
    static readonly Dictionary<(System.Type, string), System.Reflection.MemberInfo> _members = [];
    static readonly Dictionary<(System.Type, string), System.Reflection.MethodInfo[]> _methods = [];
    static System.Reflection.MemberInfo Member(System.Type t, string name)
    {
        var key = (t, name);
        lock (_members)
        {
            if (!_members.TryGetValue(key, out var m))
            {
                // Fields are preferred over properties of the same name; a miss is cached as null
                // too, so repeated lookups of unknown names stay cheap.
                m = t.GetField(name, Inst) ?? (System.Reflection.MemberInfo)t.GetProperty(name, Inst);
                _members[key] = m;
            }
            return m;
        }
    }
    // Field and property values are marshaled out by value.
    public override Variant _Get(StringName property)
    {
        switch (Member(_t.GetType(), (string)property))
        {
            case System.Reflection.FieldInfo fi: return ToGodot(fi.GetValue(_t));
            // Indexers are skipped because they need arguments a plain name read cannot supply.
            case System.Reflection.PropertyInfo pi when pi.GetIndexParameters().Length == 0: return ToGodot(pi.GetValue(_t));
            default: return default;                           // unknown member reads as null: callers use has_field for presence
        }
    }
    // A write to an unknown or read-only name is rejected.
    public override bool _Set(StringName property, Variant value)
    {
        switch (Member(_t.GetType(), (string)property))
        {
            case System.Reflection.FieldInfo fi: fi.SetValue(_t, Coerce(ToSim(value, fi.FieldType), fi.FieldType)); return true;
            case System.Reflection.PropertyInfo pi when pi.CanWrite:
                pi.SetValue(_t, Coerce(ToSim(value, pi.PropertyType), pi.PropertyType)); return true;
            default: return false;
        }
    }
    public bool has_field(string name) => Member(_t.GetType(), name) != null;
    public string type() => _t.GetType().Name;             // the simulation class name
    public bool is_a(string typeName)
    {
        for (var t = _t.GetType(); t != null; t = t.BaseType) if (t.Name == typeName) return true;
        return false;
    }
    /// <summary>Call a method BY NAME with a GDScript array of args; args and result cross by value,
    /// a sim object return crosses as its wrapper.</summary>
    public Variant m(string name, A args = null)
    {
        args ??= [];
        var t = _t.GetType();
        System.Reflection.MethodInfo[] ms;
        // Overloads are cached per runtime type and name, including an empty result for names with
        // no public method.
        lock (_methods) if (!_methods.TryGetValue((t, name), out ms))
                _methods[(t, name)] = ms = t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Where(x => x.Name == name).ToArray();
        foreach (var mi in ms) // overload by arity
        {
            var ps = mi.GetParameters();
            if (ps.Length < args.Count || ps.Skip(args.Count).Any(p => !p.HasDefaultValue)) continue;
            var call = Args(ps, args, out var ok);
            if (ok)
            {
                var ret = mi.Invoke(_t, call);
                return mi.ReturnType == typeof(void) ? default : ToGodot(ret);
            }
        }
        GD.PushError($"SimObj.m: no matching method {t.Name}.{name}({args.Count} args)");
        return default;
    }
    // --- Loose path access ("units/2/_hp" — string segments for dict keys and members, integer
    // segments for array indices) ---
    public Variant p(string path) => ToGodot(Resolve(_t, path));
    /// <summary>Walk down to the parent, then assign by key, index or member name.</summary>
    public bool setp(string path, Variant value)
    {
        int i = path.LastIndexOf('/');
        // A path without a slash targets a member or key directly on this instance.
        object parent = i < 0 ? _t : Resolve(_t, path[..i]);
        string seg = i < 0 ? path : path[(i + 1)..];
        switch (parent)
        {
            case null: return false;
            // An integer-looking segment writes to the long key when that key already exists or
            // when no string key of the same text exists; otherwise the string key is kept, so "2"
            // reaches an existing "2" entry rather than creating a parallel long 2.
            case GdDict gd: gd[long.TryParse(seg, out var dlong) && (gd.Has(dlong) || !gd.Has(seg)) ? (object)dlong : seg] = ToSim((Variant)value); return true;
            // Only an in-range integer index writes into a list; other segments fall to member
            // assignment on the list object.
            case System.Collections.IList list when int.TryParse(seg, out var idx) && idx >= 0 && idx < list.Count:
                    var et = list.GetType().IsGenericType ? list.GetType().GetGenericArguments()[0] : typeof(object);
                    list[idx] = Coerce(ToSim((Variant)value, et), et); return true;
            // Member assignment reuses _Set, so unknown or read-only names report false.
            default: return Of(parent)._Set((StringName)seg, value);
        }
    }
    /// <summary>The wrapper for the object at a path; null for missing or non-object values.</summary>
    public GodotObject p_obj(string path)
    {
        var r = Resolve(_t, path);
        // Value types and strings are not objects on the script side, so they yield null instead
        // of a wrapper.
        return r == null || r.GetType().IsValueType || r is string ? null : Wrap(r);
    }
    internal static object Resolve(object root, string path)
    {
        var cur = root;
        // Empty segments are dropped, so leading, trailing or doubled slashes do not change the
        // result.
        foreach (var seg in path.Split('/', System.StringSplitOptions.RemoveEmptyEntries))
        {
            switch (cur)
            {
                case null: return null;
                // A numeric segment prefers an existing long key and falls back to the string key,
                // matching how setp picks the key to write.
                case GdDict gd: cur = long.TryParse(seg, out var dlong) && gd.Has(dlong) ? gd[dlong] : gd.Get(seg, null); break;
                // An out-of-range index resolves to null, which makes the remaining walk return
                // null.
                case System.Collections.IList list when int.TryParse(seg, out var idx): cur = idx < 0 || idx >= list.Count ? null : list[idx]; break;
                default: var mi = Member(cur.GetType(), seg); // public field or property of the current value
                    cur = mi switch
                    {
                        System.Reflection.FieldInfo f => f.GetValue(cur),
                        System.Reflection.PropertyInfo pr => pr.GetValue(cur),
                        _ => null,
                    };
                    break;
            }
        }
        return cur;
    }
    public SimObj() { }
}
