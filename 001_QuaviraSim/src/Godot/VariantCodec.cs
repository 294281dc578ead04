/*
 * Converts .NET values to and from a compact little-endian binary layout in the style of Godot's
 * variants. Every value starts with a 32-bit header: the low byte is the type id and higher bits
 * carry flags. Encode walks the object graph recursively through Enc and appends to a growable
 * Writer. Decode reads the same layout back through Dec, passing a cursor by ref so each read
 * advances it, which lets callers decode values stored one after another in a single span. Strings
 * and byte arrays are zero-padded to 4-byte boundaries in both directions, and both directions
 * stop at nesting depth 512.
 */
using System.Buffers.Binary;
using System.Text;

namespace Quavira.Sim.Godot;

public static class VariantCodec
{
    /// <summary>
    /// Thrown for malformed or truncated input while decoding. TryDecode turns only this type into
    /// a false result, so any other exception still reaches its caller.
    /// </summary>
    public sealed class DecodeException : Exception
    {
        public DecodeException(string msg) : base(msg) { }
    }

    // Header flag bits for 64-bit values and typed collections
    private const uint TypedFlag = 65536u;
    /// <summary>
    /// Collections store each optional type flag as a two-bit field: bits 16–17 hold the key or
    /// array element flag and bits 18–19 the dictionary value flag. Bit 16 is also TypedFlag, which
    /// Int and Float headers read as the 64-bit marker instead.
    /// </summary>
    private const int KeyTypeShift = 16;
    private const int ValTypeShift = 18;
    private const uint HasType = 1u;

    /// <summary>
    /// Starts at depth 0 and returns a copy trimmed to the written length. Unsupported types raise
    /// ArgumentException, and nesting past 512 raises InvalidOperationException.
    /// </summary>
    public static byte[] Encode(object? v)
    {
        var w = new Writer();
        Enc(w, v, 0);
        return w.Finish();
    }

    /// <summary>
    /// The length prefix counts UTF-8 bytes, not chars, and no terminator is written. For example,
    /// "abc" gives length 3, three bytes and one zero pad byte, 8 bytes in all.
    /// </summary>
    private static void EncString(Writer w, string s)
    {
        var utf8 = Encoding.UTF8.GetBytes(s);
        w.U32((uint)utf8.Length); w.Write(utf8); w.Pad4();
    }

    /// <summary>
    /// Each nested collection level adds one to depth. Both int and long go through EncLong, and
    /// both float and double through EncFloat, so the payload width depends on the value rather
    /// than the CLR type.
    /// </summary>
    private static void Enc(Writer w, object? v, int depth)
    {
        if (depth > 512) throw new InvalidOperationException(LocalizationRuntime.Get("variantcodec.error.encode_max_depth_exceeded"));
        switch (v)
        {
            case null:
                w.U32((uint)VType.Nil); break;
            case bool b:
                w.U32((uint)VType.Bool);
                w.U32(b ? 1u : 0);
                break;
            case int i:
                EncLong(w, i);
                break;
            case long l:
                EncLong(w, l);
                break;
            case float f:
                EncFloat(w, f);
                break;
            case double d:
                EncFloat(w, d);
                break;
            case string s:
                w.U32((uint)VType.String); EncString(w, s); break;
            case StringName sn:
                w.U32((uint)VType.StringName); EncString(w, sn.Value); break;
            case Vec2 v2:
                w.U32((uint)VType.Vector2);
                w.F32(v2.X); w.F32(v2.Y);
                break;
            case Vec2i v2i:
                w.U32((uint)VType.Vector2i);
                w.I32(v2i.X); w.I32(v2i.Y);
                break;
            case Rect2 r:
                w.U32((uint)VType.Rect2);
                w.F32(r.Position.X); w.F32(r.Position.Y);
                w.F32(r.Size.X); w.F32(r.Size.Y);
                break;
            case Rect2i ri:
                w.U32((uint)VType.Rect2i);
                w.I32((int)ri.Position.X); w.I32((int)ri.Position.Y);
                w.I32((int)ri.Size.X); w.I32((int)ri.Size.Y);
                break;
            case Vec3 v3:
                w.U32((uint)VType.Vector3);
                w.F32(v3.X); w.F32(v3.Y); w.F32(v3.Z);
                break;
            case Vec3i v3i:
                w.U32((uint)VType.Vector3i);
                w.I32(v3i.X); w.I32(v3i.Y); w.I32(v3i.Z);
                break;
            case GdColor c:
                w.U32((uint)VType.Color);
                w.F32(c.R); w.F32(c.G); w.F32(c.B); w.F32(c.A);
                break;
            case GdDict dict:
            {
                // A dictionary with KeyType set and ValueType null gets header Dictionary |
                // 0x10000, then one u32 key type id, then the count. Dec reads the two type ids in
                // this same key-then-value order.
                uint typedBits = 0;
                if (dict.KeyType is not null) typedBits |= HasType << KeyTypeShift;
                if (dict.ValueType is not null) typedBits |= HasType << ValTypeShift;
                w.U32((uint)VType.Dictionary | typedBits);
                if (dict.KeyType is not null) w.U32((uint)dict.KeyType.Value);
                if (dict.ValueType is not null) w.U32((uint)dict.ValueType.Value);
                w.U32((uint)dict.Count);
                // Entries are written as key, then value, alternating; the decoder reads them back
                // in pairs in that order.
                foreach (var kv in dict)
                {
                    Enc(w, kv.Key, depth + 1);
                    Enc(w, kv.Value, depth + 1);
                }
                break;
            }
            case GdArray arr:
            {
                uint typedBits = 0;
                // The array element type uses the key-type slot at bit 16, which is where the
                // decoder looks for it.
                if (arr.ElementType is not null) typedBits |= HasType << KeyTypeShift;
                w.U32((uint)VType.Array | typedBits);
                if (arr.ElementType is not null) w.U32((uint)arr.ElementType.Value);
                w.U32((uint)arr.Count);
                foreach (var item in arr) Enc(w, item, depth + 1);
                break;
            }
            case byte[] bytes:
                w.U32((uint)VType.PackedByteArray);
                // The prefix is the unpadded byte count, so the decoder knows where the data ends.
                // For example, 5 bytes encode as a 4-byte count, the 5 bytes and 3 zero pad bytes.
                w.U32((uint)bytes.Length); w.Write(bytes); w.Pad4();
                break;
            case int[] ints:
                w.U32((uint)VType.PackedInt32Array);
                w.U32((uint)ints.Length);
                foreach (var x in ints) w.I32(x);
                break;
            case long[] longs:
                w.U32((uint)VType.PackedInt64Array);
                w.U32((uint)longs.Length);
                foreach (var x in longs) w.I64(x);
                break;
            case float[] floats:
                w.U32((uint)VType.PackedFloat32Array);
                w.U32((uint)floats.Length);
                foreach (var x in floats) w.F32(x);
                break;
            case double[] doubles:
                w.U32((uint)VType.PackedFloat64Array);
                w.U32((uint)doubles.Length);
                foreach (var x in doubles) w.F64(x);
                break;
            case string[] strings:
                w.U32((uint)VType.PackedStringArray);
                w.U32((uint)strings.Length);
                foreach (var s in strings)
                {
                    // Encode with trailing \0 like Godot
                    var utf8 = Encoding.UTF8.GetBytes(s);
                    // The prefix includes the terminator. "abc" gives length 4 and "abc\0" with no
                    // padding needed, while "" gives length 1, one NUL and three pad bytes. The
                    // decoder cuts each string at its first NUL.
                    w.U32((uint)(utf8.Length + 1)); w.Write(utf8); w.Write([0]); w.Pad4();
                }
                break;
            case Vec2[] v2s:
                w.U32((uint)VType.PackedVector2Array);
                w.U32((uint)v2s.Length);
                foreach (var p in v2s) { w.F32(p.X); w.F32(p.Y); }
                break;
            case Vec3[] v3s:
                w.U32((uint)VType.PackedVector3Array);
                w.U32((uint)v3s.Length);
                foreach (var p in v3s) { w.F32(p.X); w.F32(p.Y); w.F32(p.Z); }
                break;
            case GdColor[] cs:
                w.U32((uint)VType.PackedColorArray);
                w.U32((uint)cs.Length);
                foreach (var c in cs) { w.F32(c.R); w.F32(c.G); w.F32(c.B); w.F32(c.A); }
                break;
            default:
                // v cannot be null here because null matched the first case.
                throw new ArgumentException(LocalizationRuntime.Get("variantcodec.error.unsupported_type", v.GetType()));
        }
    }

    /// <summary>
    /// The value 5 gives an Int header plus 4 bytes. 3000000000 is outside int range, so it gives
    /// header Int | 0x10000 plus 8 bytes. Values that started as int always take the 4-byte form.
    /// </summary>
    private static void EncLong(Writer w, long v)
    {
        if (v is > int.MaxValue or < int.MinValue)
        {
            w.U32((uint)VType.Int | TypedFlag); w.I64(v);
        }
        else
        {
            w.U32((uint)VType.Int); w.I32((int)v);
        }
    }

    /// <summary>
    /// A value goes 32-bit only if it survives the float cast unchanged. 0.5 does, so it takes 4
    /// bytes; the double 0.1 does not, so it is flagged and takes 8. Float inputs always take the
    /// 32-bit form. NaN compares unequal to itself, so a NaN value always takes the 64-bit form.
    /// </summary>
    private static void EncFloat(Writer w, double v)
    {
        var f = (float)v;
        if (f != v)
        {
            w.U32((uint)VType.Float | TypedFlag); w.F64(v);
        }
        else
        {
            w.U32((uint)VType.Float); w.F32(f);
        }
    }

    public static object? Decode(ReadOnlySpan<byte> b)
    {
        return Decode(b, out _);
    }

    /// <summary>Decode a variant and return how many bytes were consumed (for sequential/streaming reads).</summary>
    public static object? Decode(ReadOnlySpan<byte> b, out int used)
    {
        var pos = 0;
        var result = Dec(b, ref pos, 0);
        used = pos;
        return result;
    }

    public static bool TryDecode(ReadOnlySpan<byte> b, out object? value)
    {
        try
        {
            value = Decode(b);
            return true;
        }
        catch (DecodeException)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// The sum is computed as long so a large n cannot overflow int. A negative n is rejected,
    /// which covers lengths read as u32 with the high bit set and then cast to int.
    /// </summary>
    private static void Check(ReadOnlySpan<byte> b, int pos, int n)
    {
        if (n < 0 || (long)pos + n > b.Length) throw new DecodeException(LocalizationRuntime.Get("common.corrupt_data"));
    }

    private static uint U32(ReadOnlySpan<byte> b, ref int p)
    {
        Check(b, p, 4);
        var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(p));
        p += 4;
        return v;
    }

    private static int I32(ReadOnlySpan<byte> b, ref int p)
    {
        // The bits are reinterpreted, so 0xFFFFFFFF becomes -1.
        return (int)U32(b, ref p);
    }

    private static long I64(ReadOnlySpan<byte> b, ref int p)
    {
        Check(b, p, 8);
        var v = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(b.Slice(p));
        p += 8;
        return v;
    }

    private static float F32(ReadOnlySpan<byte> b, ref int p)
    {
        Check(b, p, 4);
        var v = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(b.Slice(p));
        p += 4;
        return v;
    }

    private static double F64(ReadOnlySpan<byte> b, ref int p)
    {
        Check(b, p, 8);
        var v = System.Buffers.Binary.BinaryPrimitives.ReadDoubleLittleEndian(b.Slice(p));
        p += 8;
        return v;
    }

    /// <summary>
    /// Only moves the cursor and does not check that pad bytes exist. Callers clamp the cursor to
    /// the span length afterwards.
    /// </summary>
    private static void Pad4(ref int p)
    {
        while (p % 4 != 0) p++;
    }

    /// <summary>
    /// The high bit is masked off so the count is never negative. For fixed-size elements, it
    /// checks that count × size bytes remain before any allocation; for example, 1000 int32
    /// elements need 4000 bytes after the prefix. Capping at int.MaxValue keeps the product within
    /// int and still fails the check. Variable-size elements (bytesPerElement 0) are only bounded
    /// by the total buffer length.
    /// </summary>
    private static int CheckedCount(ReadOnlySpan<byte> b, ref int p, int bytesPerElement)
    {
        var count = (int)(U32(b, ref p) & 0x7FFFFFFFu);
        if (bytesPerElement > 0) Check(b, p, (int)Math.Min((long)count * bytesPerElement, int.MaxValue));
        else if (count > b.Length) throw new DecodeException(LocalizationRuntime.Get("variantcodec.error.decoded_array_exceeds_limit"));
        return count;
    }

    private static string Str(ReadOnlySpan<byte> b, ref int p)
    {
        var len = (int)U32(b, ref p);
        Check(b, p, len);
        var s = Encoding.UTF8.GetString(b.Slice(p, len));
        p += len;
        Pad4(ref p);
        // A string at the very end of the buffer still decodes when its pad bytes are absent, and
        // the cursor never passes the span length.
        if (p > b.Length) p = b.Length;
        return s;
    }

    /// <summary>
    /// A field value of 0 means untyped and returns null, and 1 reads an i32 type id. Values 2 or 3
    /// throw. The type id that is read is not checked against the known types.
    /// </summary>
    private static VType? OptType(ReadOnlySpan<byte> b, ref int pos, uint hasFlag)
    {
        if (hasFlag == 0) return null;
        if (hasFlag != HasType) throw new DecodeException(LocalizationRuntime.Get("variantcodec.error.invalid_typed_collection_flag"));
        return (VType)I32(b, ref pos);
    }

    private static object? Dec(ReadOnlySpan<byte> b, ref int p, int depth)
    {
        if (depth > 512) throw new DecodeException(LocalizationRuntime.Get("variantcodec.error.decode_max_depth_exceeded"));
        var rawType = U32(b, ref p);
        var t = (VType)(rawType & 0xFFu);
        // The flag is taken from every header, but only the Int, Float and Vector2 cases use it.
        var is64 = (rawType & TypedFlag) != 0;

        switch (t)
        {
            case VType.Nil: return null;
            case VType.Bool: return U32(b, ref p) != 0;
            // The conditional operator's type is long, so the value is always boxed as long, even
            // when 4 bytes were read. Likewise Float always comes back as double, so an int or
            // float that is encoded and decoded returns as long or double.
            case VType.Int: return is64 ? I64(b, ref p) : I32(b, ref p);
            case VType.Float: return is64 ? F64(b, ref p) : F32(b, ref p);
            case VType.String: return Str(b, ref p);
            case VType.StringName: return new StringName(Str(b, ref p));
            // C# evaluates arguments left to right, so X is read before Y; the other constructors
            // rely on the same order. The 64-bit form reads two doubles and narrows them to float.
            case VType.Vector2: return is64 ? new Vec2((float)F64(b, ref p), (float)F64(b, ref p)) : new Vec2(F32(b, ref p), F32(b, ref p));
            case VType.Vector2i: return new Vec2i(I32(b, ref p), I32(b, ref p));
            case VType.Rect2: return new Rect2(new Vec2(F32(b, ref p), F32(b, ref p)), new Vec2(F32(b, ref p), F32(b, ref p)));
            case VType.Rect2i: return new Rect2i(I32(b, ref p), I32(b, ref p), I32(b, ref p), I32(b, ref p));
            case VType.Vector3: return new Vec3(F32(b, ref p), F32(b, ref p), F32(b, ref p));
            case VType.Vector3i: return new Vec3i(I32(b, ref p), I32(b, ref p), I32(b, ref p));
            case VType.Color: return new GdColor(F32(b, ref p), F32(b, ref p), F32(b, ref p), F32(b, ref p));
            case VType.Dictionary:
            {
                var keyType = OptType(b, ref p, (rawType >> KeyTypeShift) & 3u);
                var valType = OptType(b, ref p, (rawType >> ValTypeShift) & 3u);
                // 0 bytes per element is passed because entries vary in size, so only the
                // total-length bound applies.
                var count = CheckedCount(b, ref p, 0);
                var dict = new GdDict { KeyType = keyType, ValueType = valType };
                for (var i = 0; i < count; i++)
                {
                    var k = Dec(b, ref p, depth + 1);
                    var val = Dec(b, ref p, depth + 1);
                    dict[k!] = val;
                }
                return dict;
            }
            case VType.Array:
            {
                var elemType = OptType(b, ref p, (rawType >> KeyTypeShift) & 3u);
                var count = CheckedCount(b, ref p, 0);
                // Capacity is capped at 65536 so a large declared count does not reserve memory up
                // front. The list grows as real elements decode, and a truncated buffer stops the
                // loop with a DecodeException.
                var arr = new GdArray(Math.Min(count, 65536)) { ElementType = elemType };
                for (var i = 0; i < count; i++) arr.Add(Dec(b, ref p, depth + 1));
                return arr;
            }
            case VType.PackedByteArray:
            {
                var count = CheckedCount(b, ref p, 1);
                // CheckedCount has already confirmed that count bytes remain, so this slice stays
                // within the span.
                var slice = b.Slice(p, count);
                var bytes = slice.ToArray();
                p += count;
                Pad4(ref p);
                if (p > b.Length) p = b.Length;
                return bytes;
            }
            case VType.PackedInt32Array:
            {
                var count = CheckedCount(b, ref p, 4);
                var arr = new int[count];
                for (var i = 0; i < count; i++) arr[i] = I32(b, ref p);
                return arr;
            }
            case VType.PackedInt64Array:
            {
                var count = CheckedCount(b, ref p, 8);
                var arr = new long[count];
                for (var i = 0; i < count; i++) arr[i] = I64(b, ref p);
                return arr;
            }
            case VType.PackedFloat32Array:
            {
                var count = CheckedCount(b, ref p, 4);
                var arr = new float[count];
                for (var i = 0; i < count; i++) arr[i] = F32(b, ref p);
                return arr;
            }
            case VType.PackedFloat64Array:
            {
                var count = CheckedCount(b, ref p, 8);
                var arr = new double[count];
                for (var i = 0; i < count; i++) arr[i] = F64(b, ref p);
                return arr;
            }
            case VType.PackedStringArray:
            {
                // 4 is the minimum size per string, which is its length prefix.
                var count = CheckedCount(b, ref p, 4);
                var arr = new string[count];
                for (var i = 0; i < count; i++)
                {
                    var raw = Str(b, ref p);
                    var nul = raw.IndexOf('\0');
                    // Cutting at the first NUL drops the encoder's terminator, and also anything
                    // after a NUL embedded in the text.
                    arr[i] = nul >= 0 ? raw[..nul] : raw;
                }
                return arr;
            }
            case VType.PackedVector2Array:
            {
                var count = CheckedCount(b, ref p, 8);
                var arr = new Vec2[count];
                for (var i = 0; i < count; i++) arr[i] = new Vec2(F32(b, ref p), F32(b, ref p));
                return arr;
            }
            case VType.PackedVector3Array:
            {
                // 12 bytes per element is three floats, and the color case below uses 16 for four.
                var count = CheckedCount(b, ref p, 12);
                var arr = new Vec3[count];
                for (var i = 0; i < count; i++) arr[i] = new Vec3(F32(b, ref p), F32(b, ref p), F32(b, ref p));
                return arr;
            }
            case VType.PackedColorArray:
            {
                var count = CheckedCount(b, ref p, 16);
                var arr = new GdColor[count];
                for (var i = 0; i < count; i++)
                    arr[i] = new GdColor(F32(b, ref p), F32(b, ref p), F32(b, ref p), F32(b, ref p));
                return arr;
            }
            default:
                // This is reached by type ids outside the handled set.
                throw new DecodeException(LocalizationRuntime.Format("variantcodec.error.unsupported_type_with_id", (int)t));
        }
    }

    /// <summary>
    /// The buffer starts at 256 bytes. Grow either doubles it or jumps straight to the exact size
    /// needed; for example, at Pos 254 a U32 needs 258 bytes, so the buffer resizes to 512.
    /// </summary>
    private sealed class Writer
    {
        byte[] _buf = new byte[256];
        public int Pos;

        void Grow(int n) { if (Pos + n > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, Pos + n)); }

        public void U32(uint v) { Grow(4); System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(_buf.AsSpan(Pos), v); Pos += 4; }
        public void I32(int v) => U32((uint)v);
        public void I64(long v) { Grow(8); System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(_buf.AsSpan(Pos), v); Pos += 8; }
        public void F32(float v) { Grow(4); System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(_buf.AsSpan(Pos), v); Pos += 4; }
        public void F64(double v) { Grow(8); System.Buffers.Binary.BinaryPrimitives.WriteDoubleLittleEndian(_buf.AsSpan(Pos), v); Pos += 8; }

        public void Write(ReadOnlySpan<byte> data)
        {
            Grow(data.Length);
            data.CopyTo(_buf.AsSpan(Pos));
            Pos += data.Length;
        }

        public void Pad4()
        {
            // Writes explicit zero bytes until Pos reaches a multiple of 4, matching the decoder's
            // Pad4 skip.
            while (Pos % 4 != 0) { Grow(1); _buf[Pos++] = 0; }
        }

        /// <summary>
        /// Copies only the bytes written so far, without the unused tail of the buffer.
        /// </summary>
        public byte[] Finish() => _buf.AsSpan(0, Pos).ToArray();
    }
}
