/// Port of Godot `core/math/random_pcg.{h,cpp}` — the PCG32 generator Godot
/// uses for every `randi`/`randf`/`randi_range`/`randf_range` call and for
/// `Array::shuffle`. Velvet uses this rather than `System.Random` to
/// reproduce. see GODOT_BUILTINS.md §Gotchas.
///
/// Constants and operation order are copied verbatim from the C++ source so
/// the state sequence — and therefore every generated value — is
/// bit-identical. `Seed=` resets both `state` and the stream increment
/// (`inc`), unlike `randomize()` which draws a time-based seed.
///
/// Reference: https://www.pcg-random.org/pdf/hmc-cs-2014-0905.pdf
namespace Quavira.Sim.Godot;

using System;

/// <summary>
/// Every value depends on the exact call order of Next(); an extra or skipped draw shifts all later
/// results, so callers must draw in the engine's order.
/// </summary>
public sealed class GodotRng
{
    /// PCG default stream selector.
    private const ulong DefaultInc = 1442695040888963407UL;

    private const ulong Multiplier = 6364136223846793005UL; /* PCG multiplier */

    /// Generator state.
    private ulong _state;

    /// Increment. Odd.
    private ulong _inc;

    private ulong _seed;

    /// <summary>
    /// The default seed makes a generator built without arguments produce the same sequence every
    /// run.
    /// </summary>
    public GodotRng(ulong seed = 12047754176567800795UL /* default */)
    {
        this.Seed = seed;
    }

    /// Godot's `Seed=` (alias for `set_seed`).
    public ulong Seed
    {
        get => this._seed;
        set
        {
            this._seed = value;
            // State is zeroed and the increment reset before mixing, so the same seed always
            // yields the same sequence whatever was drawn before.
            this._state = 0;
            // 2 * inc + 1 is always odd, which the LCG step needs for a full period.
            this._inc = 2 * DefaultInc + 1;
            // Seeding is step, add seed, step; changing this order changes every value drawn
            // afterwards.
            this.Next();
            this._state += value;
            this.Next();
        }
    }

    /// Godot's `set_seed(long)`.
    public void SetSeed(long s) { this.Seed = unchecked((ulong)s); }

    /// As above but for the GDScript form's name and sign conventions.
    public long seed
    {
        // Seeds above long.MaxValue read back as negative here; the bits are unchanged.
        get => (long)this.Seed;
        set => this.Seed = unchecked((ulong)value);
    }

    public long randi() { return this.Randi(); }
    public double randf() { return this.Randf(); }
    public long randi_range(long from, long to) { return this.RandiRange(from, to); }
    public double randf_range(double from, double to) { return this.RandfRange(from, to); }

    /// Exposed for parity testing: raw read/write access to the generator state.
    public ulong State
    {
        get => this._state;
        // Writing State alone leaves the increment and Seed unchanged, so Seed no longer describes
        // the sequence.
        set => this._state = value;
    }

    /// Godot's `PCG::_rand()` — one PCG32 step, output xorshifted and rotated.
    public uint Next()
    {
        ulong old_state = this._state;
        // The state advances from old_state, but the output is built from old_state, not the new
        // state.
        this._state = old_state * Multiplier + this._inc;
        /* XSH-RR */
        uint xsh = (uint)(((old_state >> 18) ^ old_state) >> 27);
        int rot = (int)(old_state >> 59);
        // (-rot) & 31 keeps the left shift in 0..31; when rot is 0 this is xsh << 0, so the result
        // is xsh.
        return (xsh >> rot) | (xsh << ((-rot) & 31));
    }

    /// Godot's `PCG::rand()` — `Next()` restricted to `[0, bound)` via the
    /// standard rejection-sampling loop (https://www.pcg-random.org/posts/bounded-rands.html).
    public uint Bounded(uint bound)
    {
        /* -bound computed with unsigned arithmetic equals 2^32 - bound. */
        uint threshold = (uint)(unchecked(~bound) + 1) % bound;
        while (true)
        {
            uint r = this.Next();
            if (r >= threshold)
            {
                return r % bound;
            }
        }
    }

    /// Godot's `PCG::randi()` — a full-range `Next()`, widened to `long`.
    public long Randi()
    {
        return this.Next();
    }

    /// Godot's `PCG::randf()`, widened to double.
    public double Randf()
    {
        return this.RandfF32();
    }

    /// Godot's `randf()`: uniform [0,1). The first draw picks the exponent
    /// through its leading zeros, the second supplies the mantissa.
    public float RandfF32()
    {
        uint exponent_bits = this.Next();
        // A first draw of 0 returns exactly 0 and consumes only one draw instead of two.
        if (exponent_bits == 0)
        {
            return 0f;
        }

        // Setting the top bit fixes the mantissa's magnitude; setting the low bit keeps ties in
        // the float conversion from rounding the same way every time.
        uint mantissa_bits = this.Next() | (1u << 31) | 1u;
        // Each leading zero in the first draw halves the result. Example: exponent_bits with 1
        // leading zero scales by 2^-33, giving a value in [0.25, 0.5).
        return MathF.ScaleB((float)mantissa_bits, -32 - System.Numerics.BitOperations.LeadingZeroCount(exponent_bits));
    }

    /// Godot's `randd()` — double-precision analogue to `RandfF32`.
    public double Randd()
    {
        uint exponent_bits = this.Next();
        if (exponent_bits == 0)
        {
            return 0;
        }

        // The high word is drawn before the low word; swapping them changes the result.
        ulong mantissa_bits = ((ulong)this.Next() << 32) | this.Next();
        mantissa_bits |= (1UL << 63) | 1UL;
        return Math.ScaleB(mantissa_bits, -64 - System.Numerics.BitOperations.LeadingZeroCount(exponent_bits));
    }

    /// Godot's `PCG::randi_range(from, to)`.
    public long RandiRange(long from, long to)
    {
        /* Ensure `from` and `to` are always in exact `int` range. */
        int isFrom = (int)from;
        int isTo = (int)to;
        /* Early out to save the rand() call. */
        if (isFrom == isTo)
        {
            return isFrom;
        }

        long min = Math.Min(isFrom, isTo);
        long max = Math.Max(isFrom, isTo);
        // The difference of two ints fits in a long and at most 2^32 - 1, so the uint cast keeps
        // it exact.
        uint urange = (uint)(max - min);
        if (urange == uint.MaxValue)
        {
            /* Special case — `Bounded(2^32)` would overflow. */
            long narrowed = (int)this.Next();
            return narrowed;
        }

        uint wrapped = this.Bounded(urange + 1);
        /* `Bounded`'s result is in `[0, urange]`, so `(long)wrapped + min`
         * is in `[min, max]`. */
        return (int)((long)wrapped + min);
    }

    /// Godot's `PCG::random(from, to)` — floats.
    public double RandfRange(double from, double to)
    {
        // The arithmetic is done in float, so results carry float precision even though the API is
        // double.
        float isFrom = (float)from;
        return this.RandfF32() * ((float)to - isFrom) + isFrom;
    }
}
