namespace Quavira.Sim.Godot;

/// Variant type ids, in the engine's order: they are the wire type ids of the binary value format
/// and the tier order of <see cref="Variant.Less"/> for mixed types.
public enum VType
{
    Nil, Bool, Int, Float, String,
    Vector2, Vector2i, Rect2, Rect2i, Vector3, Vector3i, Transform2D, Vector4, Vector4i, Plane, Quaternion, Aabb, Basis, Transform3D, Projection,
    Color, StringName, NodePath, Rid, Object, Callable, Signal, Dictionary, Array,
    PackedByteArray, PackedInt32Array, PackedInt64Array, PackedFloat32Array, PackedFloat64Array, PackedStringArray,
    PackedVector2Array, PackedVector3Array, PackedColorArray, PackedVector4Array,
}
