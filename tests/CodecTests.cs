/*
 * Checks three encodings: the tagged binary value format, the delta codec for unit rows, and the
 * framing of messages and snapshots. Row and State build the row fixtures. The delta test keeps a
 * states dictionary keyed by tick and stores each decoded result in it, so that the next delta
 * finds its baseline. The snapshot test mixes one full row with delta-encoded rows and reads both
 * back through decode_snapshot.
 */
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using Xunit;

public class CodecTests
{
    /// <summary>
    /// Only id, position and hp vary per row. Every other field is fixed at the literal values
    /// passed, so rows differ only where a test wants them to.
    /// </summary>
    static byte[] Row(long id, double x, double y, double hp)
    {
        var b = new byte[Protocol.ROW_BYTES];
        Protocol.write_row(b, 0, id, 1, 0, new Vec2(x, y), 0.0, hp, 0, 0);
        return b;
    }

    /// <summary>
    /// Flattens the row buffers in argument order and passes rows.Length as the count, so each
    /// buffer must be exactly ROW_BYTES long for rows to line up.
    /// </summary>
    static DeltaCodec.State State(long tick, params byte[][] rows) =>
        DeltaCodec.make_state(tick, rows.SelectMany(r => r).ToArray(), rows.Length);

    [Fact]
    public void VariantCodec_writes_the_engine_binary_format_and_reads_it_back()
    {
        var d = new GdDict { ["i"] = 5L, ["f"] = 0.5, ["s"] = "hi", ["v"] = new Vec2(1f, 2f), ["p"] = new[] { 7, 8 } };
        byte[] expected =
        [
            27, 0, 0, 0, 5, 0, 0, 0,
            4, 0, 0, 0, 1, 0, 0, 0, (byte)'i', 0, 0, 0, 2, 0, 0, 0, 5, 0, 0, 0,
            4, 0, 0, 0, 1, 0, 0, 0, (byte)'f', 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0x3F,
            4, 0, 0, 0, 1, 0, 0, 0, (byte)'s', 0, 0, 0, 4, 0, 0, 0, 2, 0, 0, 0, (byte)'h', (byte)'i', 0, 0,
            4, 0, 0, 0, 1, 0, 0, 0, (byte)'v', 0, 0, 0, 5, 0, 0, 0, 0, 0, 0x80, 0x3F, 0, 0, 0, 0x40,
            4, 0, 0, 0, 1, 0, 0, 0, (byte)'p', 0, 0, 0, 30, 0, 0, 0, 2, 0, 0, 0, 7, 0, 0, 0, 8, 0, 0, 0,
        ];
        byte[] bytes = VariantCodec.Encode(d);
        Assert.Equal(expected, bytes);
        // Decode returns an untyped value, so IsType both checks that it is a dictionary and casts
        // it for the comparisons below.
        var back = Assert.IsType<GdDict>(VariantCodec.Decode(bytes));
        Assert.True(Variant.Eq(d, back));
        // Eq compares values, so this separately pins the decoded integer's runtime type to long.
        Assert.IsType<long>(back["i"]);
        // A value past 32 bits takes the 64-bit form; a truncated buffer is refused.
        Assert.Equal(new byte[] { 2, 0, 1, 0, 0, 0xF2, 0x05, 0x2A, 1, 0, 0, 0 }, VariantCodec.Encode(5_000_000_000L));
        // Two bytes cut from the end leave the last entry incomplete, and TryDecode must report
        // failure instead of returning a partial dictionary.
        Assert.False(VariantCodec.TryDecode(bytes.AsSpan(0, bytes.Length - 2), out _));
    }

    [Fact]
    public void DeltaCodec_keyframe_then_delta_decode_to_the_current_rows()
    {
        var key = State(10, Row(1, 1, 1, 1), Row(2, 5, 5, 1));
        var states = new GdDict();
        // A null baseline makes encode produce a keyframe, which decode reports with baseline 0;
        // the trailing 10 is the tick being decoded.
        GdDict first = DeltaCodec.decode(DeltaCodec.encode(key, null), 0, states, 10);
        Assert.Equal(0L, first[snap_keys.baseline]);
        // Stores the decoded rows under tick 10, which is the baseline tick the next delta refers
        // to.
        states[10L] = first[snap_keys.rows];
        // Unit 1 moves a little, unit 2 is removed, unit 3 is added.
        var cur = State(11, Row(1, 2, 1, 0.5), Row(3, 9, 9, 1));
        GdDict second = DeltaCodec.decode(DeltaCodec.encode(cur, key), 0, states, 11);
        var rows = (List<byte>)((GdDict)second[snap_keys.rows])[snap_keys.sn_rows];
        // The delta alone must rebuild the full current row bytes, with the moved, removed and
        // added units all applied.
        Assert.Equal(cur.Rows, rows.ToArray());
        // A far move travels as absolute positions.
        var far = State(12, Row(1, 900, 700, 0.5), Row(3, 9, 9, 1));
        // Registers tick 11 before decoding the delta that is encoded against cur.
        states[11L] = second[snap_keys.rows];
        var third = DeltaCodec.decode(DeltaCodec.encode(far, cur), 0, states, 12);
        Assert.Equal(far.Rows, ((List<byte>)((GdDict)third[snap_keys.rows])[snap_keys.sn_rows]).ToArray());
        // Without its baseline a delta reports which one is missing.
        GdDict missing = DeltaCodec.decode(DeltaCodec.encode(cur, key), 0, new GdDict(), 11);
        Assert.Equal(snap_keys.snap_base_missing, missing[snap_keys.error]);
        Assert.Equal(10L, missing[snap_keys.baseline]);
    }

    [Fact]
    public void Protocol_messages_and_snapshots_round_trip()
    {
        byte[] msg = Protocol.encode_msg(Protocol.Msg.CHAT, new GdDict { ["text"] = "gg", ["slot"] = 1L });
        var (type, payload) = Protocol.decode_msg(msg);
        Assert.Equal(Protocol.Msg.CHAT, type);
        Assert.True(Variant.Eq(new GdDict { ["text"] = "gg", ["slot"] = 1L }, payload));
        // A CHAT frame whose body is not a decodable payload keeps its type but yields a null
        // payload.
        Assert.Null(Protocol.decode_msg(new byte[] { (byte)Protocol.Msg.CHAT, 1, 2 }).payload);
        Assert.Equal((Protocol.Msg.ACK, (object)null), Protocol.decode_msg(new byte[] { (byte)Protocol.Msg.ACK, 1 }));

        byte[] full = Row(7, 10.5, 20.25, 1);
        byte[] dyn = DeltaCodec.encode(State(42, Row(8, 3, 4, 0.5)), null);
        byte[] snap = Protocol.build_snapshot(42, new List<object> { 100L, 50L }, 3, 10, 1, 0, new List<long[]> { new long[] { 5, 6, 2 } }, full, 1, null, dyn);
        GdDict m = Protocol.decode_snapshot(snap);
        Assert.Equal(42L, m[Keys.T]);
        Assert.True(Variant.Eq(GdArray.Of(100L, 50L), m[Keys.RES]));
        // The input triple 5, 6, 2 comes back as 4, 5, 2, with the first two values each one
        // lower.
        Assert.True(Variant.Eq(GdArray.Of(GdArray.Of(4L, 5L, 2L)), m[Keys.SITES]));
        Assert.Equal(2L, m[Keys.COUNT]);
        // The full row's unit 7 comes first, then unit 8 from the delta-encoded part.
        Assert.Equal(new List<int> { 7, 8 }, m[Keys.IDS]);
        Assert.Equal(new Vec2(10.5, 20.25), ((List<Vec2>)m[Keys.POSITIONS])[0]);
        // Unit 8 was written with hp 0.5, which appears as 128 in the byte-valued HP_FRAC list.
        Assert.Equal(128, ((List<byte>)m[Keys.HP_FRAC])[1]);
        // A frame too short for its header decodes to nothing.
        Assert.True(Protocol.decode_snapshot(snap.AsSpan(0, 12).ToArray()).IsEmpty);
    }
}
