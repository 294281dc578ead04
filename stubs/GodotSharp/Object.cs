// Stand-in for the Godot engine's C# API, written for running the client classes without the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Godot;

[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

public sealed class StringName
{
    readonly string _s;
    public StringName(string name) => _s = name;
    public override string ToString() => _s;
    public static implicit operator StringName(string name) => new(name);
    public static implicit operator string(StringName name) => name?._s;
}

/// A method on an object, the target of a signal connection.
public readonly record struct Callable(GodotObject Target, StringName Method);

public class GodotObject : IDisposable
{
    static ulong _lastId;
    readonly ulong _id = Interlocked.Increment(ref _lastId);
    readonly List<(string Signal, Callable Callable)> _connections = new();
    bool _disposed;

    /// Signal names. The engine's source generator adds a class's own [Signal] names to a nested
    /// SignalName; the stand-in runs no generator, so CertPin's signal is listed here.
    public class SignalName
    {
        public static readonly StringName completed = "completed";
    }

    public ulong GetInstanceId() => _id;
    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance._disposed;
    public void Dispose() => _disposed = true;

    /// Scripts only exist inside the engine: a stand-in object has none.
    public Variant GetScript() => default;

    public virtual Variant _Get(StringName property) => default;
    public virtual bool _Set(StringName property, Variant value) => false;

    /// A public field or property of that name, else whatever _Get answers.
    public Variant Get(StringName property)
    {
        const BindingFlags Inst = BindingFlags.Public | BindingFlags.Instance;
        if (GetType().GetField(property, Inst) is { } f) return Variant.From(f.GetValue(this));
        if (GetType().GetProperty(property, Inst) is { } p) return Variant.From(p.GetValue(this));
        return _Get(property);
    }

    /// Calls the public method of that name taking as many arguments; nil and an error if none.
    public Variant Call(StringName method, params Variant[] args)
    {
        var m = GetType().GetMethods().FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
        if (m == null)
        {
            GD.PushError($"Invalid call. Nonexistent function '{method}' in {GetType().Name}.");
            return default;
        }
        return Variant.From(m.Invoke(this, m.GetParameters().Select((p, i) => args[i].To(p.ParameterType)).ToArray()));
    }

    public void Connect(StringName signal, Callable callable)
    {
        lock (_connections) _connections.Add((signal, callable));
    }

    /// Calls every callable connected to the signal, in connection order.
    public void EmitSignal(StringName signal, params Variant[] args)
    {
        (string Signal, Callable Callable)[] cs;
        lock (_connections) cs = _connections.ToArray();
        foreach (var c in cs)
            if (c.Signal == signal) c.Callable.Target.Call(c.Callable.Method, args);
    }
}

public class RefCounted : GodotObject { }

public readonly record struct Rid(ulong Id);

public class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
    public Rid GetRid() => new(GetInstanceId());
}

public class Material : Resource { }

public class GDScript : Resource
{
    /// GDScript does not run outside the engine: no instance, an error and nil.
    public Variant New(params Variant[] args)
    {
        GD.PushError("GDScript cannot be instanced without the engine: " + ResourcePath);
        return default;
    }
}

public static class ResourceLoader
{
    /// The stand-in registers no resource loaders, so no path is loadable.
    public static bool Exists(string path) => false;
}

public class MainLoop : GodotObject { }

public class SceneTree : MainLoop
{
#pragma warning disable CS0067 // only the engine's main loop raises it
    public event Action ProcessFrame;
#pragma warning restore CS0067
}

public class ScriptBacktrace : RefCounted
{
    /// Holds no frames (no script language runs), so formats as empty.
    public string Format(int indentAll = 0, int indentFrames = 4) => "";
}

public static class Engine
{
    /// Without the engine there is no main loop.
    public static MainLoop GetMainLoop() => null;

    /// No script languages run outside the engine, so there are no backtraces.
    public static Collections.Array<ScriptBacktrace> CaptureScriptBacktraces() => new();
}

public class Node3D : GodotObject
{
    public bool Visible { get; set; } = true;
    public Vector3 Position { get; set; }
}

public class MultiMesh : Resource
{
    public int InstanceCount { get; set; }
    public int VisibleInstanceCount { get; set; } = -1;
}

public static class RenderingServer
{
    static readonly System.Collections.Concurrent.ConcurrentDictionary<Rid, float[]> _buffers = new();

    public static void MultimeshSetBuffer(Rid multimesh, float[] buffer) => _buffers[multimesh] = (float[])buffer.Clone();
    public static float[] MultimeshGetBuffer(Rid multimesh) => _buffers.TryGetValue(multimesh, out var b) ? (float[])b.Clone() : [];
}

public abstract class Mesh : Resource
{
    public enum ArrayType : long { Vertex, Normal, Tangent, Color, TexUV, TexUV2, Bones = 10, Index = 12 }
    public enum ArrayCustomFormat : long { RgbaHalf = 3, RgbaFloat = 7 }
    public enum PrimitiveType : long { Triangles = 3 }
    /// Bit i is set when array slot i is present; custom channel c's format sits at bit 13 + 3c.
    public enum ArrayFormat : long { }
}

public class ArrayMesh : Mesh
{
    sealed class Surface
    {
        public PrimitiveType Primitive;
        public Collections.Array Arrays;
        public ArrayFormat Format;
        public Material Material;
        public string Name = "";
    }

    readonly List<Surface> _surfaces = new();

    /// Stores the arrays; the surface format is the present-slot bits plus the flags passed.
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays,
        Collections.Array<Collections.Array> blendShapes = null, Collections.Dictionary lods = null, ArrayFormat flags = 0)
    {
        long f = (long)flags;
        for (int i = 0; i < arrays.Count; i++)
            if (arrays[i].VariantType != Variant.Type.Nil) f |= 1L << i;
        _surfaces.Add(new Surface { Primitive = primitive, Arrays = new(arrays), Format = (ArrayFormat)f });
    }

    public int GetSurfaceCount() => _surfaces.Count;
    /// Blend shapes cannot be added in the stand-in (it has no AddBlendShape).
    public int GetBlendShapeCount() => 0;
    public void ClearSurfaces() => _surfaces.Clear();
    public Collections.Array SurfaceGetArrays(int surfIdx) => new(_surfaces[surfIdx].Arrays);
    public ArrayFormat SurfaceGetFormat(int surfIdx) => _surfaces[surfIdx].Format;
    public PrimitiveType SurfaceGetPrimitiveType(int surfIdx) => _surfaces[surfIdx].Primitive;
    public Material SurfaceGetMaterial(int surfIdx) => _surfaces[surfIdx].Material;
    public void SurfaceSetMaterial(int surfIdx, Material material) => _surfaces[surfIdx].Material = material;
    public string SurfaceGetName(int surfIdx) => _surfaces[surfIdx].Name;
    public void SurfaceSetName(int surfIdx, string name) => _surfaces[surfIdx].Name = name;
}
