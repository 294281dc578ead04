using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Godot;
using Quavira.Sim.Godot;
using Quavira.Sim.Sim;
using Quavira.Sim.Shared;

namespace Quavira.Client;

/// <summary>
/// Developer tool: writes the scripting-API mirror -- the sim's public
/// classes as generated GDScript -- into a folder, one file per type, built
/// by reflection from the constants, statics, enums and instance members.
/// `stale` reports the files that are missing or out of date.
/// </summary>
[GlobalClass]
public partial class SimApiGen : RefCounted
{
    // Names generated script must not redeclare: the base classes' own
    // members and GDScript's reserved words.
    private static readonly HashSet<string> Reserved = new()
    {
        "get", "set", "call", "callv", "call_deferred", "free", "connect",
        "disconnect", "emit_signal", "has_method", "get_class", "is_class",
        "notification", "to_string", "get_script", "set_script", "get_meta",
        "set_meta", "has_meta", "has_signal", "is_connected", "get_property_list",
        "get_method_list", "init_ref", "reference", "unreference",
        "get_reference_count", "get_instance_id", "is_queued_for_deletion",
        "set_block_signals", "property_list_changed", "m", "p", "setp", "p_obj",
        "is_a", "type", "has_field", "_cs_type", "_init", "_get", "_set",
        // GDScript reserved words
        "and", "or", "not", "in", "is", "as", "if", "elif", "else", "for", "while",
        "match", "break", "continue", "pass", "return", "class", "class_name",
        "extends", "func", "signal", "static", "const", "enum", "var", "await",
        "self", "super", "preload", "breakpoint", "assert", "void", "true", "false",
        "null", "when", "trait",
    };

    public static List<Type> ApiTypes() =>
        typeof(SimWorld).Assembly.GetTypes()
            .Where(t => t.IsPublic && !t.IsNested &&
                t.IsClass && (t.Namespace == "Quavira.Sim.Sim" || t.Namespace == "Quavira.Sim.Shared"
                    || t == typeof(Quavira.Sim.Godot.AStarGrid2D)) &&
                !t.Name.Contains('`') && !typeof(Delegate).IsAssignableFrom(t))
            .OrderBy(t => t.Name, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Writes one file per sim type into Godot `dir`, rewriting only files
    /// whose content changed. Returns the number of types.
    /// </summary>
    public long generate(String dir)
    {
        string outAbs = ProjectSettings.GlobalizePath(dir);
        Directory.CreateDirectory(outAbs);
        List<Type> types = ApiTypes();
        HashSet<Type> set = types.ToHashSet();
        long n = 0;
        foreach (Type t in types)
        {
            string src = Source(t, set);
            string path = Path.Combine(outAbs, SimObj.Snake(SimObj.ApiName(t)) + ".gd");
            if (!File.Exists(path) || File.ReadAllText(path) != src)
            {
                File.WriteAllText(path, src, new UTF8Encoding(false));
            }
            n++;
        }
        return n;
    }

    /// <summary>
    /// The check verb: file names of the sim types whose generated file
    /// under `dir` is missing or differs from the current source.
    /// </summary>
    public Godot.Collections.Array stale(String dir)
    {
        string outAbs = ProjectSettings.GlobalizePath(dir);
        HashSet<Type> set = ApiTypes().ToHashSet();
        Godot.Collections.Array bad = new();
        foreach (Type t in set)
        {
            string path = Path.Combine(outAbs, SimObj.Snake(SimObj.ApiName(t)) + ".gd");
            if (!File.Exists(path) || File.ReadAllText(path) != Source(t, set))
            {
                bad.Add(Path.GetFileName(path));
            }
        }
        return bad;
    }

    /// <summary>A C# value as a GDScript literal.</summary>
    private static string Lit(object v)
    {
        return v switch
        {
            null => "null",
            bool b => b ? "true" : "false",
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"")
                .Replace("\n", "\\n") + "\"",
            double d => double.IsFinite(d) ? FloatLit(d.ToString("R", CultureInfo.InvariantCulture))
                : double.IsNaN(d) ? "NAN" : d > 0 ? "INF" : "-INF",
            float f => FloatLit(((double)f).ToString("R", CultureInfo.InvariantCulture)),
            char c => ((int)c).ToString(CultureInfo.InvariantCulture),
            Enum e => Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture),
            IConvertible i => i.ToString(CultureInfo.InvariantCulture),
            _ => "null",
        };
    }

    /// <summary>`3` as a float literal is `3.0`.</summary>
    private static string FloatLit(string s) =>
        (s.Contains('.') || s.Contains('E')) ? s : s + ".0";

    /// <summary>
    /// CLR type -> a GDScript type annotation: sim class -&gt; its api class name;
    /// numbers -&gt; int/float; known values and packed arrays as themselves;
    /// arrays and lists of an annotatable element -&gt; Array[X], otherwise Array.
    /// "" = no annotation (unknown, nullable, object).
    /// </summary>
    public static string GdType(Type t, HashSet<Type> set)
    {
        if (Nullable.GetUnderlyingType(t) != null)
        {
            return "";
        }
        if (t == typeof(long) || t == typeof(int) || t == typeof(short)
            || t == typeof(byte) || t == typeof(sbyte) || t == typeof(uint)
            || t == typeof(ushort) || t == typeof(ulong) || t.IsEnum)
        {
            return "int";
        }
        if (t == typeof(double) || t == typeof(float))
        {
            return "float";
        }
        if (t == typeof(bool))
        {
            return "bool";
        }
        if (t == typeof(string))
        {
            return "String";
        }
        if (t == typeof(Vec2))
        {
            return "Vector2";
        }
        if (t == typeof(Vec2i))
        {
            return "Vector2i";
        }
        if (t == typeof(Quavira.Sim.Godot.Rect2))
        {
            return "Rect2";
        }
        if (t == typeof(Quavira.Sim.Godot.Rect2i))
        {
            return "Rect2i";
        }
        if (t == typeof(GdDict))
        {
            return "Dictionary";
        }
        if (t == typeof(GdArray))
        {
            return "Array";
        }
        if (t == typeof(byte[]))
        {
            return "PackedByteArray";
        }
        if (t == typeof(float[]))
        {
            return "PackedFloat32Array";
        }
        if (t == typeof(double[]))
        {
            return "PackedFloat64Array";
        }
        if (t == typeof(int[]))
        {
            return "PackedInt32Array";
        }
        if (t == typeof(long[]))
        {
            return "PackedInt64Array";
        }
        if (t == typeof(string[]))
        {
            return "PackedStringArray";
        }
        if (set.Contains(t))
        {
            return SimObj.ApiName(t);
        }
        Type elem = t.IsArray ? t.GetElementType()
            : ((t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) ? t.GetGenericArguments()[0] : null);
        if (elem != null)
        {
            string e = GdType(elem, set);
            return (e == "" || e.StartsWith("Array", StringComparison.Ordinal)
                   || e.StartsWith("Packed", StringComparison.Ordinal) || e == "Dictionary")
                ? "Array" : "Array[" + e + "]";
        }
        if (typeof(IDictionary).IsAssignableFrom(t))
        {
            return "Dictionary";
        }
        return "";
    }

    /// <summary>
    /// The type's public nested enums and static classes of integer
    /// constants, each as a GDScript enum.
    /// </summary>
    private static void Enums(Type t, StringBuilder sb, HashSet<string> used)
    {
        foreach (Type n in t.GetNestedTypes(BindingFlags.Public).OrderBy(x => x.MetadataToken))
        {
            List<(string Name, long Value)> vals = new();
            if (n.IsEnum)
            {
                foreach (FieldInfo f in n.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    vals.Add((f.Name, Convert.ToInt64(f.GetValue(null))));
                }
            }
            else if (n.IsAbstract && n.IsSealed)
            {
                FieldInfo[] fields = n.GetFields(BindingFlags.Public | BindingFlags.Static);
                if (fields.Length == 0 || fields.Any(f => !f.IsLiteral ||
                    (f.FieldType != typeof(long) && f.FieldType != typeof(int))))
                {
                    continue;
                }
                foreach (FieldInfo f in fields.OrderBy(f => f.MetadataToken))
                {
                    vals.Add((f.Name, Convert.ToInt64(f.GetValue(null))));
                }
            }
            else
            {
                continue;
            }
            if (used.Add(n.Name))
            {
                sb.Append("enum ").Append(n.Name).Append(" { ")
                    .Append(string.Join(", ", vals.Select(v => v.Name + " = " +
                        v.Value.ToString(CultureInfo.InvariantCulture)))).Append(" }\n");
            }
        }
    }

    /// <summary>One type's file. Purely a function of C#.</summary>
    public static string Source(Type t, HashSet<Type> set)
    {
        StringBuilder sb = new();
        string name = SimObj.ApiName(t);
        string baseName = (t.BaseType != null && set.Contains(t.BaseType))
            ? SimObj.ApiName(t.BaseType) : "SimRef";
        sb.Append("# Generated from the C# sim (").Append(t.FullName)
            .Append(") by tools/gen_sim_api.gd - do not edit.\n");
        sb.Append("class_name ").Append(name).Append('\n');
        sb.Append("extends ").Append(baseName).Append("\n\n");
        HashSet<string> used = new(StringComparer.Ordinal);
        Enums(t, sb, used);
        // constants and statics
        foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                                  .OrderBy(f => f.MetadataToken))
        {
            if (Reserved.Contains(f.Name) || !used.Add(f.Name))
            {
                continue;
            }
            Type ft = f.FieldType;
            if (f.IsLiteral || (f.IsInitOnly && (ft.IsPrimitive || ft == typeof(string) || ft.IsEnum)))
            {
                sb.Append("const ").Append(f.Name).Append(" = ").Append(Lit(f.GetValue(null))).Append('\n');
            }
            else
            {
                sb.Append("static var ").Append(f.Name).Append(":\n\tget:\n\t\treturn SimRef._static(\"")
                    .Append(t.FullName).Append("\", \"").Append(f.Name).Append("\")\n");
                if (!f.IsInitOnly)
                {
                    sb.Append("\tset(v):\n\t\tSimRef._set_static(\"").Append(t.FullName).Append("\", \"")
                        .Append(f.Name).Append("\", v)\n");
                }
            }
        }
        // instance members
        List<(string Name, Type Type, bool HasSet)> members = new();
        foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                  .OrderBy(f => f.MetadataToken))
        {
            members.Add((f.Name, f.FieldType, !f.IsInitOnly));
        }
        foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                    .OrderBy(pr => pr.MetadataToken))
        {
            if (p.GetIndexParameters().Length == 0 && p.GetMethod != null && p.GetMethod.IsPublic
                && p.GetMethod.GetBaseDefinition().DeclaringType == t)
            {
                members.Add((p.Name, p.PropertyType, p.SetMethod != null && p.SetMethod.IsPublic));
            }
        }
        foreach ((string mn, Type mt, bool hasSet) in members)
        {
            if (Reserved.Contains(mn) || !used.Add(mn))
            {
                continue;
            }
            string gt = GdType(mt, set);
            sb.Append("var ").Append(mn).Append(gt == "" ? "" : ": " + gt).Append(":\n\tget:\n");
            if (gt.StartsWith("Array[", StringComparison.Ordinal))
            {
                sb.Append("\t\tvar a: ").Append(gt).Append(" = []\n\t\ta.assign(__sim.get(\"")
                    .Append(mn).Append("\"))\n\t\treturn a\n");
            }
            else
            {
                sb.Append("\t\treturn __sim.get(\"").Append(mn).Append("\")\n");
            }
            if (hasSet)
            {
                sb.Append("\tset(v):\n\t\t__sim.setp(\"").Append(mn).Append("\", v)\n");
            }
        }
        sb.Append("\n\nfunc _cs_type() -> String:\n\treturn \"").Append(t.FullName).Append("\"\n");
        // methods, grouped by name (overloads share one parameter list: ...args)
        List<string> mnames = t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(m => !m.IsSpecialName && !m.IsGenericMethod).Select(m => m.Name).Distinct()
            .OrderBy(n => n, StringComparer.Ordinal).ToList();
        HashSet<string> instanceNames = mnames.ToHashSet();
        foreach (string mn in mnames)
        {
            if (Reserved.Contains(mn) || !used.Add(mn))
            {
                continue;
            }
            List<Type> rts = t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(x => x.Name == mn).Select(x => x.ReturnType).Distinct().ToList();
            string rt = rts.Count == 1
                ? (rts[0] == typeof(void) ? "void" : GdType(rts[0], set)) : "";
            if (rt == "void")
            {
                sb.Append("\n\nfunc ").Append(mn).Append("(...args: Array) -> void:\n\t__sim.m(\"")
                    .Append(mn).Append("\", args)\n");
            }
            else if (rt.StartsWith("Array[", StringComparison.Ordinal))
            {
                sb.Append("\n\nfunc ").Append(mn).Append("(...args: Array) -> ").Append(rt)
                    .Append(":\n\tvar a: ").Append(rt).Append(" = []\n\ta.assign(__sim.m(\"")
                    .Append(mn).Append("\", args))\n\treturn a\n");
            }
            else
            {
                sb.Append("\n\nfunc ").Append(mn).Append("(...args: Array) -> ")
                    .Append(rt == "" ? "Variant" : rt).Append(":\n\treturn __sim.m(\"")
                    .Append(mn).Append("\", args)\n");
            }
        }
        foreach (string mn in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
            .Where(m => !m.IsSpecialName && !m.IsGenericMethod)
            .Select(m => m.Name).Distinct().OrderBy(x => x, StringComparer.Ordinal))
        {
            if (Reserved.Contains(mn) || instanceNames.Contains(mn) || !used.Add(mn))
            {
                continue;
            }
            List<Type> rts = t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Where(x => x.Name == mn).Select(x => x.ReturnType).Distinct().ToList();
            string rt = rts.Count == 1
                ? (rts[0] == typeof(void) ? "void" : GdType(rts[0], set)) : "";
            if (rt.StartsWith("Array[", StringComparison.Ordinal))
            {
                rt = "Array";
            }
            sb.Append("\n\nstatic func ").Append(mn).Append("(...args: Array) -> ")
                .Append(rt == "" ? "Variant" : rt).Append(":\n\t").Append(rt == "void" ? "" : "return ")
                .Append("SimRef._call_static(\"").Append(t.FullName).Append("\", \"")
                .Append(mn).Append("\", args)\n");
        }
        return sb.ToString();
    }
}
