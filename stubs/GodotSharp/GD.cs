// Stand-in for the Godot engine's C# API, written for running the client classes without the engine.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot;

public static class GD
{
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

    /// No resource loaders exist outside the engine (see ResourceLoader.Exists).
    public static T Load<T>(string path) where T : class
    {
        // Godot's GD.Load loads the resource at the path, but every call here fails: an error is
        // pushed and null comes back, whatever the path.
        PushError("No loader found for resource: " + path);
        return null;
    }

    // Godot's binary serialization: a little-endian u32 header whose low byte is the Variant.Type
    // and bit 16 flags a 64-bit int/float (or an object written as its id), then the payload
    // padded to 4 bytes. Containers carry a count; the typed-container bits (16-17 for keys and
    // array elements, 18-19 for values) say a u32 type id follows.

    public static byte[] VarToBytes(Variant var)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms)) Write(w, var);
        return ms.ToArray();
    }

    static void Str(BinaryWriter w, string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        w.Write(b.Length);
        w.Write(b);
        w.Write(new byte[-b.Length & 3]);
    }

    static void Write(BinaryWriter w, Variant var)
    {
        object o = var.Obj;
        int header = (int)var.VariantType;
        switch (o)
        {
            case long l: if (l == (int)l) o = (int)l; else header |= 1 << 16; break;
            case double d: if ((float)d == d) o = (float)d; else header |= 1 << 16; break;
            case GodotObject g: header |= 1 << 16; o = g.GetInstanceId(); break;
        }
        w.Write(header);
        Payload(w, o);
    }

    static void Payload(BinaryWriter w, object o)
    {
        switch (o)
        {
            case bool b: w.Write(b ? 1 : 0); break;
            case int i: w.Write(i); break;
            case long l: w.Write(l); break;
            case ulong u: w.Write(u); break;
            case float f: w.Write(f); break;
            case double d: w.Write(d); break;
            case string s: Str(w, s); break;
            case StringName n: Str(w, n); break;
            case Vector2 v: w.Write(v.X); w.Write(v.Y); break;
            case Vector2I v: w.Write(v.X); w.Write(v.Y); break;
            case Rect2 r: Payload(w, r.Position); Payload(w, r.Size); break;
            case Rect2I r: Payload(w, r.Position); Payload(w, r.Size); break;
            case Vector3 v: w.Write(v.X); w.Write(v.Y); w.Write(v.Z); break;
            case Color c: w.Write(c.R); w.Write(c.G); w.Write(c.B); w.Write(c.A); break;
            case Collections.Dictionary d:
                w.Write(d.Count);
                foreach (var kv in d) { Write(w, kv.Key); Write(w, kv.Value); }
                break;
            case Collections.Array a:
                w.Write(a.Count);
                foreach (var x in a) Write(w, x);
                break;
            case byte[] a: w.Write(a.Length); w.Write(a); w.Write(new byte[-a.Length & 3]); break;
            case string[] a: w.Write(a.Length); foreach (var x in a) Str(w, x + "\0"); break;
            case System.Array a: w.Write(a.Length); foreach (var x in a) Payload(w, x); break;
        }
    }

    public static Variant BytesToVar(Span<byte> bytes)
    {
        try
        {
            return Read(new BinaryReader(new MemoryStream(bytes.ToArray())));
        }
        catch (Exception e)
        {
            PushError("bytes_to_var: invalid data: " + e.Message);
            return default;
        }
    }

    static int Count(BinaryReader r) => r.ReadInt32() & int.MaxValue;
    static void Pad(BinaryReader r, int n) => r.BaseStream.Position += -n & 3;
    static void SkipTypeId(BinaryReader r, uint typedBits) { if ((typedBits & 3) != 0) r.ReadInt32(); }

    static byte[] Bytes(BinaryReader r)
    {
        int n = Count(r);
        var b = r.ReadBytes(n);
        if (b.Length < n) throw new EndOfStreamException();
        Pad(r, n);
        return b;
    }

    static string Str(BinaryReader r)
    {
        int n = r.ReadInt32();
        var b = r.ReadBytes(n);
        if (b.Length < n) throw new EndOfStreamException();
        Pad(r, n);
        return Encoding.UTF8.GetString(b);
    }

    static T[] Packed<T>(BinaryReader r, Func<T> read)
    {
        var a = new T[Count(r)];
        for (int i = 0; i < a.Length; i++) a[i] = read();
        return a;
    }

    static Variant Read(BinaryReader r)
    {
        uint header = r.ReadUInt32();
        bool wide = (header & 1 << 16) != 0;
        Vector2 V2() => new(r.ReadSingle(), r.ReadSingle());
        Vector2I V2I() => new(r.ReadInt32(), r.ReadInt32());
        Vector3 V3() => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        Color C() => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        switch ((Variant.Type)(header & 0xFF))
        {
            case Variant.Type.Nil: return default;
            case Variant.Type.Bool: return r.ReadInt32() != 0;
            case Variant.Type.Int: return wide ? r.ReadInt64() : r.ReadInt32();
            case Variant.Type.Float: return wide ? r.ReadDouble() : r.ReadSingle();
            case Variant.Type.String: return Str(r);
            case Variant.Type.Vector2: return V2();
            case Variant.Type.Vector2I: return V2I();
            case Variant.Type.Rect2: return new Rect2(V2(), V2());
            case Variant.Type.Rect2I: return new Rect2I(V2I(), V2I());
            case Variant.Type.Vector3: return Variant.From(V3());
            case Variant.Type.Color: return Variant.From(C());
            case Variant.Type.StringName: return Variant.From(new StringName(Str(r)));
            case Variant.Type.Dictionary:
            {
                // Any set typed-container bit is taken as one u32 type id to skip. Godot writes a
                // string instead, a class name or a script path, when those two bits hold 2 or 3.
                SkipTypeId(r, header >> 16);
                SkipTypeId(r, header >> 18);
                var d = new Collections.Dictionary();
                for (int n = Count(r); n > 0; n--) d[Read(r)] = Read(r);
                return d;
            }
            case Variant.Type.Array:
            {
                SkipTypeId(r, header >> 16);
                var a = new Collections.Array();
                for (int n = Count(r); n > 0; n--) a.Add(Read(r));
                return a;
            }
            case Variant.Type.PackedByteArray: return Bytes(r);
            case Variant.Type.PackedInt32Array: return Packed(r, r.ReadInt32);
            case Variant.Type.PackedInt64Array: return Packed(r, r.ReadInt64);
            case Variant.Type.PackedFloat32Array: return Packed(r, r.ReadSingle);
            case Variant.Type.PackedFloat64Array: return Packed(r, r.ReadDouble);
            // Each string carries a trailing NUL, counted in its length.
            case Variant.Type.PackedStringArray: return Packed(r, () => Str(r).Split('\0')[0]);
            case Variant.Type.PackedVector2Array: return Packed(r, V2);
            case Variant.Type.PackedVector3Array: return Packed(r, V3);
            case Variant.Type.PackedColorArray: return Packed(r, C);
            // Variant types with no case here, among them Quaternion, Basis, Plane, AABB and the
            // transforms, throw. BytesToVar then pushes an error and returns nil, where Godot
            // decodes them.
            default: throw new InvalidDataException("unsupported type " + (header & 0xFF));
        }
    }
}

public sealed class DirAccess : RefCounted
{
    readonly string _dir;
    DirAccess(string dir) => _dir = dir;

    /// null when the folder does not exist.
    public static DirAccess Open(string path)
    {
        string dir = ProjectSettings.GlobalizePath(path);
        return Directory.Exists(dir) ? new DirAccess(dir) : null;
    }

    /// The names of the files (not folders) directly inside, hidden ones left out, sorted.
    public string[] GetFiles() => Directory.GetFiles(_dir).Select(Path.GetFileName)
        .Where(n => !n.StartsWith('.')).Order(StringComparer.Ordinal).ToArray();
}

public sealed class FileAccess : RefCounted
{
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    /// The whole file as UTF-8 text, "" when it cannot be read.
    public static string GetFileAsString(string path)
    {
        try
        {
            return File.ReadAllText(ProjectSettings.GlobalizePath(path));
        }
        catch (Exception)
        {
            return "";
        }
    }
}

public static class ProjectSettings
{
    /// res:// is the project folder: $GODOT_PROJECT_DIR if set, else the 002_QuaviraClient folder
    /// found walking up from the current directory.
    static string ProjectDir => (Environment.GetEnvironmentVariable("GODOT_PROJECT_DIR")
        ?? Find(Directory.GetCurrentDirectory()) ?? Directory.GetCurrentDirectory()).TrimEnd('/', '\\');

    static string Find(string dir)
    {
        for (; dir != null; dir = Path.GetDirectoryName(dir))
            if (Directory.Exists(Path.Combine(dir, "002_QuaviraClient"))) return Path.Combine(dir, "002_QuaviraClient");
        return null;
    }

    /// res:// paths become absolute paths in the project folder; other paths are returned as given.
    public static string GlobalizePath(string path) => path.StartsWith("res://") ? ProjectDir + path[5..] : path;
}
