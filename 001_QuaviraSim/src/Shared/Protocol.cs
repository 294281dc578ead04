/*
 * Defines the byte formats exchanged between host and clients. Ordinary messages are a type byte
 * followed by a VariantCodec-encoded dict. Acks are a fixed five bytes. Snapshots are framed by
 * hand. build_snapshot writes a header (tick, population, age, flags), then resources, sites, full
 * 14-byte entity rows, removed ids and finally a DeltaCodec section. decode_snapshot_core reads
 * those sections in the same order and hands the delta section to DeltaCodec. It then appends the
 * delta's rows after the full rows and unpacks all of them into parallel lists. The remaining
 * helpers pack combat flags, rotations, wall faces and positions into the small fields those rows
 * use.
 */
namespace Quavira.Sim.Shared;

using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

using Quavira.Sim.Godot;
using static Quavira.Sim.Shared.Keys;
using GdArray = Quavira.Sim.Godot.GdArray;
using GdDict = Quavira.Sim.Godot.GdDict;

public static class Protocol
{
    public const long CH_RELIABLE = 0, CH_SNAPSHOT = 1, CHANNELS = 2;
    /// <summary>
    /// Positions are stored as uint16 at 1/32 unit, so coordinates range from 0 to about 2047.97.
    /// </summary>
    public const double POS_SCALE = 32.0;
    /// <summary>
    /// Row layout: id u32 at 0, type at 4, owner at 5, x u16 at 6, y u16 at 8, facing at 10, hp at
    /// 11, state at 12, extra at 13.
    /// </summary>
    public const long ROW_BYTES = 14;
    /// <summary>
    /// Fixed header: type at 0, tick u32 at 1, pop u16 at 5, popCap u16 at 7, age at 9, flags at
    /// 10, resource count at 11.
    /// </summary>
    public const long HEADER_FIXED = 12;
    /// <summary>
    /// An ack is the type byte plus a little-endian u32 tick.
    /// </summary>
    public const long ACK_BYTES = 5;
    /// <summary>
    /// The state byte keeps the carried kind in bits 4-6 (shift 4, mask 7), and bit 7 marks slowed.
    /// </summary>
    public const long STATE_CARRY_SHIFT = 4, STATE_CARRY_MASK = 7, STATE_SLOWED = 128, CARRY_ELEVATED = 7;
    public const double ALTITUDE_SCALE = 8.0;
    public const long BUILDING_ICED = 128, BEACON_LIT = 1, BEACON_DOUSED = 2, PROJ_FIRE = 128, TOWER_CHAINS = 1;
    public const long COMBAT_RANK = 3, COMBAT_SHIELD = 4, COMBAT_WAVER = 8, COMBAT_ATTRITION = 16,
        COMBAT_CHARGE = 32, COMBAT_HUNGER = 64, COMBAT_DESERTER = 128, COMBAT_RANK_HI = 256;
    public const long OWNER_HOUSES_END = 252;
    public const long FLAG_STARVING = 1, FLAG_DEFEATED = 2, FLAG_FULL_BUILDINGS = 128, FLAG_DEATHS = 64;
    /// <summary>
    /// When FLAG_DEATHS is set, this high bit on a removed id marks a death rather than a plain
    /// removal.
    /// </summary>
    public const uint REMOVED_DEAD = 0x80000000;

    /// <summary>
    /// A delta section encoded once from an empty state at tick 0; build_snapshot uses it when no
    /// delta bytes are given, so the trailing section is never empty.
    /// </summary>
    private static readonly byte[] SNAP_IDLE = DeltaCodec.encode(DeltaCodec.empty_state(0), null);
    
    public static class Act
    {
        public const long IDLE = 0;
        public const long MOVE = 1;
        public const long ATTACK = 2;
        public const long GATHER = 3;
        public const long RETURN = 4;
        public const long CONSTRUCT = 5;
        public const long TRAIN = 6;
        public const long RESEARCH = 7;
        public const long REPAIR = 8;
        public const long PRODUCE = 9;
    }

    public static class Flight
    {
        public const long CRUISE = 0;
        public const long WINDUP = 1;
        public const long BREATH = 2;
        public const long LANDING = 3;
        public const long GROUNDED = 4;
        public const long TAKEOFF = 5;
        public const long RETREAT = 6;
    }

    /// <summary>
    /// These values go into byte 0 of every message, so they must fit in a byte.
    /// </summary>
    public static class Msg
    {
        public const long HELLO = 1, WELCOME = 2, REJECT = 3, COMMANDS = 4, CMD_RESULT = 5, SNAPSHOT = 6, EVENT = 7,
            MATCH_END = 8, ACK = 9, CHAT = 10, PING = 11, LEAVE = 12, VIEW = 13, READY = 14, PAUSE = 15,
            LS_FRAME = 16, LS_HASH = 17, LS_CTRL = 18, LS_STATE = 19;
    }

    // === MESSAGES ============================================================
    // One byte type + encoded body.

    public static byte[] encode_msg(long type, GdDict payload)
    {
        byte[] b = VariantCodec.Encode(payload);
        var out_ = new byte[b.Length + 1];
        out_[0] = (byte)type;
        b.CopyTo(out_, 1);
        return out_;
    }

    /// <returns>(type, payload dict|bytes|null). Snapshot and `ack` are self-framed instead.</returns>
    public static (long type, object payload) decode_msg(byte[] bytes)
    {
        // Empty input yields type 0; snapshots come back as the raw bytes; acks need exactly
        // ACK_BYTES; other types need at least 5 bytes and a dict body, or the payload is null.
        if (bytes.Length == 0) return (0, null);
        int t = bytes[0];
        if (t == Msg.SNAPSHOT) return (t, bytes);
        if (t == Msg.ACK) return (t, bytes.Length == ACK_BYTES ? bytes : null);
        if (bytes.Length < 5) return (t, null);
        if (!VariantCodec.TryDecode(bytes.AsSpan(1), out object r) || r is not GdDict d) return (t, null);
        return (t, d);
    }

    public static byte[] encode_ack(long tick)
    {
        var b = new byte[ACK_BYTES];
        b[0] = (byte)Msg.ACK;
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(1), (uint)tick);
        return b;
    }

    // === ROWS ================================================================
    // Entity codec constants, single copies for both sides.

    public static long combat_flags(GdDict e, GdDict def)
    {
        // Returns 0 for units whose state shows a carried kind and for non-soldier definitions.
        long car = e.GetI(STATE, 0);
        if (((car >> (int)STATE_CARRY_SHIFT) & STATE_CARRY_MASK) != 0 || !is_soldier_def(def)) return 0;
        long f = e.GetI(CEF, 0);
        // A deserter owned by a house (owner below 252) loses the deserter bit and gains RANK_HI.
        // For example, f=130 with owner 3 becomes 258, and rank_of gives 2|4=6.
        if ((f & COMBAT_DESERTER) != 0 && e.GetI(OWNER, 0) < OWNER_HOUSES_END) f = (f & ~COMBAT_DESERTER) | COMBAT_RANK_HI;
        return f;
    }

    /// <summary>Wire rank = bits 0-1, bit 8 mapped to 4.</summary>
    public static long rank_of(long f) => (f & COMBAT_RANK) | ((f & COMBAT_RANK_HI) != 0 ? 4 : 0);

    public static bool is_soldier_def(GdDict def)
    {
        // Buildings, resource nodes, carriers, empty definitions and any eater of meat, fish,
        // berry or honey are excluded; PROFILE must also equal SOLDIER.
        if (def.IsEmpty || def.GetB(IS_BUILDING) || def.GetB(RESOURCES) || def.Has(CARRY_CAP)
            || def.Has(CARRY_TYPE)) return false;
        GdArray f = def.GetArr(FOOD);
        return !f.Has(MEAT) && !f.Has(FISH) && !f.Has(BERRY) && !f.Has(HONEY)
            && def.GetS(PROFILE, NIL) == SOLDIER;
    }

    /// <summary>
    /// Rotations are quarter turns: rot_of(-π/2) rounds to -1, and -1 &amp; 3 gives 3, which maps
    /// back to 3π/2.
    /// </summary>
    public static double rot_facing(long rot) => (rot & 3) * Math.PI / 2.0;
    public static long rot_of(double facing) => GdMath.RoundI(facing / (Math.PI / 2.0)) & 3;
    /// <summary>
    /// Wall faces sit at odd sixteenths of a turn, (2k+1)π/8; a negative face maps to facing 0.
    /// </summary>
    public static double wall_face_facing(long face) => face < 0 ? 0 : ((face & 7) * 2 + 1) * (Math.PI / 8.0);

    public static long wall_face_of(double facing)
    {
        // The facing is rounded to the nearest π/8 step; odd steps map back to face (f-1)/2 (3π/8
        // gives face 1), and even steps return -1.
        long f = GdMath.RoundI(GdMath.Fposmod(facing, Math.PI * 2.0) / (Math.PI / 8.0)) & 15;
        return (f & 1) == 1 ? (f - 1) / 2 : -1;
    }

    /// <summary>Quantize a position coordinate to the row field (uint16 at POS_SCALE).</summary>
    public static long quantize(double v) => GdMath.Clampi(GdMath.RoundI(v * POS_SCALE), 0, 65535);

    /// <summary>
    /// Writes straight into the list's backing storage, so the list's Count must already reach
    /// off+14.
    /// </summary>
    public static void write_row(List<byte> buf, long off, long id, long typeId, long owner, Vec2 pos, double facing,
        double hpFrac, long state, long extra) => write_row(CollectionsMarshal.AsSpan(buf), (int)off, id, typeId,
        owner, pos, facing, hpFrac, state, extra);

    public static void write_row(byte[] buf, int off, long id, long typeId, long owner, Vec2 pos, double facing,
        double hpFrac, long state, long extra) => write_row(buf.AsSpan(), off, id, typeId, owner, pos, facing,
        hpFrac, state, extra);

    public static void write_row(Span<byte> buf, int off, long id, long typeId, long owner, Vec2 pos, double facing,
        double hpFrac, long state, long extra)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(buf.Slice(off), (uint)id);
        buf[off + 4] = (byte)typeId;
        buf[off + 5] = (byte)owner;
        BinaryPrimitives.WriteUInt16LittleEndian(buf.Slice(off + 6), (ushort)quantize(pos.x));
        BinaryPrimitives.WriteUInt16LittleEndian(buf.Slice(off + 8), (ushort)quantize(pos.y));
        // Facing is normalized to [0, 2π) and truncated into 0..255; decoding multiplies by
        // 2π/255.
        buf[off + 10] = (byte)(Variant.DoubleToInt(GdMath.Fposmod(facing, Math.PI * 2.0) / (Math.PI * 2.0) * 255.0) & 255);
        // Health is rounded up, so any positive fraction shows at least 1: 0.001*255=0.255 gives
        // 1.
        buf[off + 11] = (byte)GdMath.Clampi(GdMath.CeilI(hpFrac * 255.0), 0, 255);
        buf[off + 12] = (byte)(state & 255);
        buf[off + 13] = (byte)GdMath.Clampi(extra, 0, 255);
    }

    /// <summary>Bytes of the snapshot header: fixed part + resources + site count + sites.</summary>
    public static long header_size(long nRes, long nSites) => HEADER_FIXED + nRes * 4 + 1 + nSites * 3;

    /// <summary>Client side: bytes → business dict {tick,pop,popCap,age,flags,res[],sites[{x,y,site}],entities[]}.</summary>
    public static GdDict decode_snapshot(List<byte> b, GdDict states = null) => decode_snapshot(b.ToArray(), states);

    /// <summary>
    /// Without a states dict a fresh one is used, so no delta state is shared between calls.
    /// </summary>
    public static GdDict decode_snapshot(byte[] b, GdDict states = null) => decode_snapshot_core(b, states ?? new GdDict(), null, null);

    /// <summary>Streaming client path: applies the delta to the current state instead of decoding it from the bytes.</summary>
    public static GdDict decode_snapshot_direct(byte[] head, GdDict cur, GdDict bas, GdDict states) =>
        decode_snapshot_core(head, states, cur, bas);

    static GdDict decode_snapshot_core(byte[] b, GdDict states, GdDict cur, GdDict bas)
    {
        // Every length check below returns an empty dict on short input rather than throwing.
        if (b.Length < 13 || b[0] != Msg.SNAPSHOT) return new();
        long nRes = b[11];
        // header_size(nRes, 0) already counts the site-count byte; the extra 2 bytes cover the row
        // count.
        if (b.Length < header_size(nRes, 0) + 2) return new();
        var res = new GdArray();
        for (int i = 0; i < nRes; i++) res.Add((long)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)(HEADER_FIXED + i * 4))));
        var m = new GdDict
        {
            { T, (long)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(1)) },
            { RES, res },
            { POP, (long)BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(5)) },
            { POP_CAP, (long)BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(7)) },
            { AGE, (long)b[9] },
            { FLAGS, (long)b[10] },
        };
        long sp = HEADER_FIXED + nRes * 4L;
        long nSites = b[sp]; sp++;
        if (b.Length < sp + nSites * 3 + 2) return new();
        var sites = new GdArray();
        for (int i = 0; i < nSites; i++)
        {
            // Site x and y are stored plus one, so a stored 0 decodes to -1.
            sites.Add(GdArray.Of(b[sp] - 1L, b[sp + 1] - 1L, (long)b[sp + 2]));
            sp += 3;
        }
        m[SITES] = sites;
        if (b.Length < sp + 2) return new();
        long n = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan((int)sp)); sp += 2;
        if (b.Length < sp + n * ROW_BYTES + 2) return new();
        var rows = new List<byte>(b.AsSpan((int)sp, (int)(n * ROW_BYTES)).ToArray()); sp += n * ROW_BYTES;
        long nAdded = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan((int)sp)); sp += 2;
        if (b.Length < sp + nAdded * 4) return new();
        var events = new List<int>((int)nAdded);
        // Without FLAG_DEATHS every id in the list is reported as a removed cell; with it, ids
        // carrying the high bit are split out, with the bit cleared, as removed entities.
        List<int> removedIds = (b[10] & FLAG_DEATHS) != 0 ? new List<int>() : null;
        for (int i = 0; i < nAdded; i++)
        {
            uint v = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)(sp + i * 4)));
            if (removedIds != null && (v & REMOVED_DEAD) != 0) removedIds.Add((int)(v & 0x7FFFFFFFu));
            else events.Add((int)v);
        }
        sp += nAdded * 4;
        m[REMOVED_CELLS] = events;
        if (removedIds != null) m[REMOVED] = removedIds;
        // With a current state supplied, the delta bytes are skipped and the delta is applied to
        // cur and bas instead.
        GdDict d = cur == null
            ? DeltaCodec.decode(b, sp, states, (long)m[T])
            : DeltaCodec.apply_direct(cur, bas, states, (long)m[T]);
        // An overrun still reports the tick and fx so the caller can react; any other error yields
        // an empty dict.
        if (d.Has(ERROR)) return (string)d[ERROR] == OVERRUN ? new GdDict { { ERROR, OVERRUN }, { T, m[T] }, { FX, d[FX] } } : new GdDict();
        var sim = (GdDict)d[STATE];
        m[ENTITIES] = sim;
        m[FX] = d[FX];
        // Delta rows follow the full rows in one buffer, so the loop below treats them alike;
        // total is n plus the delta's ROW_COUNT.
        rows.AddRange((List<byte>)sim[ROWS]);
        long total = n + Variant.Int(sim[ROW_COUNT]);
        sp = 0;
        var idsL = new List<int>((int)total); var typesL = new List<byte>((int)total); var ownL = new List<byte>((int)total);
        var polyL = new List<Vec2>((int)total); var facL = new List<float>((int)total); var hpL = new List<byte>((int)total);
        var stL = new List<byte>((int)total); var carL = new List<byte>((int)total);
        var buf = CollectionsMarshal.AsSpan(rows);
        for (int i = 0; i < total; i++)
        {
            int r = (int)sp;
            idsL.Add((int)BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(r)));
            typesL.Add(buf[r + 4]);
            ownL.Add(buf[r + 5]);
            polyL.Add(new Vec2(BinaryPrimitives.ReadUInt16LittleEndian(buf.Slice(r + 6)) / POS_SCALE,
                BinaryPrimitives.ReadUInt16LittleEndian(buf.Slice(r + 8)) / POS_SCALE));
            facL.Add((float)(buf[r + 10] / 255.0 * Math.PI * 2.0));
            hpL.Add(buf[r + 11]);
            stL.Add(buf[r + 12]);
            carL.Add(buf[r + 13]);
            sp += ROW_BYTES;
        }
        m[COUNT] = total;
        m[IDS] = idsL; m[TYPES] = typesL; m[OWNERS] = ownL; m[POSITIONS] = polyL;
        // STATE here holds the per-row state bytes, not the delta state, which sits under
        // ENTITIES; CEF holds each row's extra byte.
        m[FACING] = facL; m[HP_FRAC] = hpL; m[STATE] = stL; m[CEF] = carL;
        return m;
    }

    /// <summary>Host path: resources, sites and packed rows → snapshot bytes.</summary>
    public static byte[] build_snapshot(long tick, System.Collections.Generic.IReadOnlyList<object> res, long pop,
        long popCap, long age, long flags, System.Collections.Generic.IReadOnlyList<long[]> sites, byte[] rows,
        int count, int[] removed = null, byte[] dyn = null)
    {
        // Resources become longs, sites are flattened into x, y, site triples, rows are cut to
        // count*14 bytes, and a null removed or dyn becomes empty.
        var r = new long[res.Count];
        for (int i = 0; i < r.Length; i++) r[i] = Variant.Int(res[i]);
        var sf = new long[sites.Count * 3];
        for (int i = 0; i < sites.Count; i++)
        {
            sf[i * 3] = sites[i][0];
            sf[i * 3 + 1] = sites[i][1];
            sf[i * 3 + 2] = sites[i][2];
        }
        return build_snapshot(tick, r, pop, popCap, age, flags, sf, sites.Count, rows.AsSpan(0, count * 14), count,
            removed ?? Array.Empty<int>(), dyn ?? Array.Empty<byte>());
    }

    public static byte[] build_snapshot(long tick, ReadOnlySpan<long> res, long pop, long popCap, long age,
        long flags, ReadOnlySpan<long> sites, int nSites, ReadOnlySpan<byte> rows, int count, ReadOnlySpan<int> removed,
        ReadOnlySpan<byte> dyn)
    {
        // The resource count is a single byte, so at most 255 resources are written.
        long nRes = Math.Min(res.Length, 255);
        long dataSp = header_size(nRes, nSites);
        if (dyn.Length == 0) dyn = SNAP_IDLE;
        // The buffer is sized exactly: header, row count u16, rows, removed count u16, removed
        // ids, then the delta section.
        long size = dataSp + 2 + count * ROW_BYTES + 2 + removed.Length * 4 + dyn.Length;
        var b = new byte[size];
        b[0] = (byte)Msg.SNAPSHOT;
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(1), (uint)tick);
        // pop and popCap are clamped to uint16, and resources below are clamped to
        // 0..int.MaxValue.
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(5), (ushort)GdMath.Clampi(pop, 0, 65535));
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(7), (ushort)GdMath.Clampi(popCap, 0, 65535));
        b[9] = (byte)age;
        b[10] = (byte)flags;
        b[11] = (byte)nRes;
        int p = (int)HEADER_FIXED;
        for (int i = 0; i < nRes; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p), (uint)GdMath.Clampi(res[i], 0, int.MaxValue));
            p += 4;
        }
        b[p] = (byte)nSites; p++;
        for (int i = 0; i < nSites; i++)
        {
            // The decoder subtracts 1 from x and y, so values passed here carry that offset.
            b[p] = (byte)sites[i * 3];
            b[p + 1] = (byte)sites[i * 3 + 1];
            b[p + 2] = (byte)sites[i * 3 + 2];
            p += 3;
        }
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(p), (ushort)count); p += 2;
        if (count > 0) { rows.Slice(0, count * 14).CopyTo(b.AsSpan(p)); p += count * 14; }
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(p), (ushort)removed.Length); p += 2;
        foreach (int id in removed)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(p), (uint)id);
            p += 4;
        }
        // The delta section comes last with no length prefix; the decoder starts it at whatever
        // offset follows the removed ids.
        dyn.CopyTo(b.AsSpan(p));
        return b;
    }
}
