namespace Quavira.Sim.Godot
{
    /// 3-component float vector value.
    public readonly record struct Vec3(float x, float y, float z) { public float X => x; public float Y => y; public float Z => z; }

    /// 3-component int32 vector value.
    public readonly record struct Vec3i(int x, int y, int z) { public int X => x; public int Y => y; public int Z => z; }

    /// RGBA float colour value.
    public readonly record struct GdColor(float R, float G, float B, float A);
}
