using System;
using System.Runtime.CompilerServices;
using Obfuscation;

namespace Quavira.Sim.Sim;

// Per-field obfuscated scalar. The payload is scrambled with a pseudo-random
// mask that changes on every write, so a memory scan or a one-shot editor
// write reads/holds garbage.
public struct ObfF64
{
    internal ulong bits;          // masked bits
    internal ulong mask;          // this field's mask

    /// <summary>
    /// Masked value: bits XOR mask always gives the raw IEEE bits back.
    /// </summary>
    public ObfF64(double v) { mask = Scrambler.Seed(); bits = BitConverter.DoubleToUInt64Bits(v) ^ mask; }
    public readonly double Get
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => BitConverter.UInt64BitsToDouble(bits ^ mask);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Set(double v) { mask = Scrambler.Next(mask); bits = BitConverter.DoubleToUInt64Bits(v) ^ mask; }
}

public struct ObfVec2
{
    internal ulong bits;          // masked bits
    internal ulong mask;          // this field's mask

    /// <summary>
    /// Starting from mask 0 makes Set reseed through Scrambler.Next.
    /// </summary>
    public ObfVec2(Godot.Vec2 v) { mask = 0; bits = 0; Set(v); }
    public readonly Godot.Vec2 Get
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { ulong q = bits ^ mask; return new Godot.Vec2 { fx = BitConverter.UInt32BitsToSingle((uint)q), fy = BitConverter.UInt32BitsToSingle((uint)(q >> 32)) }; }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Set(Godot.Vec2 v) { mask = Scrambler.Next(mask); bits = (BitConverter.SingleToUInt32Bits(v.fx) | ((ulong)BitConverter.SingleToUInt32Bits(v.fy) << 32)) ^ mask; }
}

// Fixed-size int array held in masked form. Interleaved so (value, mask) for
// slot i sit side by side and a single xorshift64 step gives the new mask.
public sealed class ObfInts
{
    int[] slots = Array.Empty<int>();
    ulong state = Scrambler.Seed();

    /// <summary>
    /// Two ints per logical slot, so Count is half the array length.
    /// </summary>
    public int Count => slots.Length >> 1;
    public int this[int i]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { if ((uint)i >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(i)); return slots[2 * i] ^ slots[2 * i + 1]; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { if ((uint)i >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(i)); var x = state; x ^= x << 13; x ^= x >> 7; x ^= x << 17; state = x; slots[2 * i] = value ^ (int)x; slots[2 * i + 1] = (int)x; }
    }
    /// <summary>
    /// Keeps the first min(old, new) slots with their masks; added slots are zero pairs, which read
    /// as 0.
    /// </summary>
    public void resize(long n)
    {
        var slots = new int[2 * (int)n];
        Array.Copy(this.slots, slots, Math.Min(slots.Length, this.slots.Length));
        this.slots = slots;
    }
    public void fill(int v) { int c = Count; for (int i = 0; i < c; i++) this[i] = v; }
}
