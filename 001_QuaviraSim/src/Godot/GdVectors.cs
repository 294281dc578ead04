namespace Quavira.Sim.Godot
{
    /// 3-component float vector value.
    public readonly record struct Vec3(float x, float y, float z);

    /// 3-component int32 vector value.
    public readonly record struct Vec3i(int x, int y, int z);

    /// RGBA float colour value.
    public readonly record struct GdColor(float R, float G, float B, float A);
}
