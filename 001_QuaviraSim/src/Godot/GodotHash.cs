using System.Numerics;
using System.Text;

namespace Quavira.Sim.Godot;

/// <summary>
/// The engine's Array.hash(): a murmur3 mix of the element hashes, seeded with the Array type id
/// and finished with fmix32. Integers hash with the engine's 64-bit integer hash and strings with
/// djb2 over their code points. The 32-bit result is returned widened to long.
/// </summary>
public static class GodotHash
{
    private const uint Seed = 0x7F07C65;

    public static long Hash(object v) => ValueHash(v, 0);

    private static uint ValueHash(object v, int depth) => v switch
    {
        GdArray a => ArrayHash(a, depth),
        long l => IntHash((ulong)l),
        int i => IntHash((ulong)(long)i),
        string s => StringHash(s),
        _ => throw new ArgumentException(i18n.t("dyn.4") + v?.GetType()),
    };

    private static uint ArrayHash(GdArray a, int depth)
    {
        uint h = Murmur3((uint)VType.Array, Seed);
        foreach (object x in a) h = Murmur3(ValueHash(x, depth + 1), h);
        return Fmix32(h);
    }

    private static uint IntHash(ulong v)
    {
        v = ~v + (v << 18);
        v ^= v >> 31;
        v *= 21;
        v ^= v >> 11;
        v += v << 6;
        v ^= v >> 22;
        return (uint)v;
    }

    private static uint StringHash(string s)
    {
        uint h = 5381;
        foreach (Rune r in s.EnumerateRunes()) h = (h << 5) + h + (uint)r.Value;
        return h;
    }

    private static uint Murmur3(uint value, uint seed)
    {
        value *= 0xcc9e2d51;
        value = BitOperations.RotateLeft(value, 15);
        value *= 0x1b873593;
        seed ^= value;
        seed = BitOperations.RotateLeft(seed, 13);
        return seed * 5 + 0xe6546b64;
    }

    private static uint Fmix32(uint h)
    {
        h ^= h >> 16;
        h *= 0x85ebca6b;
        h ^= h >> 13;
        h *= 0xc2b2ae35;
        h ^= h >> 16;
        return h;
    }
}
