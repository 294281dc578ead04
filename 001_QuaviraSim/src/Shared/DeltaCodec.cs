/*
 * Converts tables of fixed-size entity rows between whole snapshots and compact delta frames, and
 * moves them in and out of GdDict wrappers for the Godot side. encode_span compares a current
 * State with a baseline State by fab id and writes the removed ids and, for each new or changed
 * row, only the fields that differ. decode finds the baseline by the frame's base tick and builds
 * a fresh State from it, so the stored baseline is left unchanged. apply_direct does the same
 * merge in memory, diffing two wrapped snapshots and applying the change to the receiver's own
 * baseline for that tick. to_state, wrap and wrap_state share a weak cache from each wrapper to
 * its State, so a wrapper is parsed at most once while it stays alive.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Shared;

// Delta encode/decode of entity snapshot tables. One ROW = 14 bytes: u32 fab id at 0,
// u16 x at 6, u16 y at 8, then u8 facing, u8 hp, u8 state, u8 extra at 10..13.
// Frame layout:
//   u32 base tick (0 = no baseline), u16 nb
//   { varint zz(fab delta) } * nb                  // removed fabs
//   u16 n_upserts
//   { varint zz(fab delta), u8 mask, fields }      // NEW: raw row bytes 4..13;
//                                                  // otherwise pos as 2 × i8 delta (MASK_POS_SMALL)
//                                                  // or 2 × u16 (MASK_POS), then
//                                                  // facing/hp/state/extra = u8 each if flagged

public static class DeltaCodec {
	/// <summary>
	/// Bit flags for the per-row mask byte. MASK_POS_SMALL and MASK_POS are chosen either/or by the
	/// encoder; the four single-byte field flags can combine freely, so a row where only hp changed
	/// carries mask 0x10 and one byte.
	/// </summary>
	public const int MASK_NEW = 1;
	public const int MASK_POS_SMALL = 2;
	public const int MASK_POS = 4;
	public const int MASK_FACING = 8;
	public const int MASK_HP = 0x10;
	public const int MASK_STATE = 0x20;
	public const int MASK_EXTRA = 0x40;
	/// <summary>
	/// Row size in bytes; every row offset below is a row number times C.
	/// </summary>
	private const int C = 14;
	// Caches the State behind each GdDict wrapper.
	private static readonly ConditionalWeakTable<GdDict, State> s_state_by_wrapper = new ConditionalWeakTable<GdDict, State>();
	/// <summary>
	/// Shared empty index used when there is no baseline, so every current row misses the lookup
	/// and is written as NEW.
	/// </summary>
	private static readonly Dictionary<uint, int> s_empty_index = new Dictionary<uint, int>();
	/// <summary>
	/// One scratch buffer per thread, grown on demand and reused across calls.
	/// </summary>
	[ThreadStatic] private static byte[] s_buf;
	/// <summary>
	/// Rows holds N packed rows; Index maps each fab id to the byte offset of its row in Rows.
	/// </summary>
	public sealed class State { public long Tick; public byte[] Rows = Array.Empty<byte>(); public int N; public Dictionary<uint, int> Index = new Dictionary<uint, int>(); }
	/// <summary>
	/// Without an index, one is built from the rows; if a fab id repeats, the later row's offset
	/// wins.
	/// </summary>
	public static State make_state(long tick, byte[] rows, long n, Dictionary<uint, int> index = null) { if (index == null) { index = new Dictionary<uint, int>((int)n); for (int i = 0; i < n; i++) index[BinaryPrimitives.ReadUInt32LittleEndian(rows.AsSpan(i * C))] = i * C; } return new State { Tick=tick, Rows=rows, N=(int)n, Index=index }; }
	public static State empty_state(long tick = 0) => new State { Tick = tick };
	/// <summary>
	/// Stores the parts under snap_keys entries; unlike the State overload, nothing is parsed or
	/// cached here.
	/// </summary>
	public static GdDict make_state(long tick, List<byte> rows, long n, GdDict index) => new GdDict { [snap_keys.sn_tick]=tick, [snap_keys.sn_rows]=rows, [snap_keys.sn_n]=n, [snap_keys.sn_index]=index };
	/// <summary>
	/// The first call parses the wrapper and caches the result; later calls return that same State,
	/// so changes made to the dict afterwards are not seen.
	/// </summary>
	public static State to_state(GdDict d) {
		if (s_state_by_wrapper.TryGetValue(d, out State cached)) return cached;
		List<byte> rows = (List<byte>)d[snap_keys.sn_rows];
		GdDict index = (GdDict)d[snap_keys.sn_index];
		var idx = new Dictionary<uint, int>(index.Count);
		foreach (var kv in index) idx[(uint)Variant.Int(kv.Key)] = (int)Variant.Int(kv.Value);
		var state = new State { Tick = Variant.Int(d[snap_keys.sn_tick]), Rows = rows.ToArray(), N = (int)Variant.Int(d[snap_keys.sn_n]), Index = idx };
		s_state_by_wrapper.AddOrUpdate(d, state);
		return state;
	}

	/// <summary>
	/// An empty baseline dict means no baseline: base tick 0 and every row encoded as NEW.
	/// </summary>
	public static byte[] encode(GdDict cur, GdDict bas) => encode(to_state(cur), bas.IsEmpty ? null : to_state(bas));
	// Decodes a frame against the baseline stored in states and wraps the result.
	public static GdDict decode(byte[] b, long off, GdDict states, long tick) {
		GdDict baseDict = null;
		var cache = new Dictionary<long, State>();
		// Reads the base tick from the frame header and, if present in states, passes a one-entry
		// cache; a short header or unknown tick is left for the inner decode to report.
		if (off + 6 <= b.Length) { long bt = RD32(b, (int)off); if (bt != 0) { baseDict = states.Get(bt, null) as GdDict; if (baseDict != null && !baseDict.IsEmpty) cache[bt] = to_state(baseDict); } }
		DecodeResult r = decode(b, (int)off, cache, tick);
		// Only the base-missing error keeps its baseline tick, so the caller can see which
		// snapshot is needed.
		if (r.Error != null) return r.Error == snap_keys.snap_base_missing ? new GdDict { [snap_keys.error] = snap_keys.snap_base_missing, [snap_keys.baseline] = r.Baseline } : new GdDict { [snap_keys.error] = r.Error };
		return wrap(r);
	}
	// Re-bases the change from bas to cur onto the state stored for bas's tick.
	public static GdDict apply_direct(GdDict cur, GdDict bas, GdDict states, long tick) {
		State ss = to_state(cur);
		State bas_s = bas.IsEmpty ? null : to_state(bas);
		// The tick is cut to 32 bits to match the u32 base tick a frame would carry.
		long bf = bas_s == null ? 0 : (uint)bas_s.Tick;
		State resolved = null;
		// A non-zero baseline must exist in states; otherwise the call stops with the same
		// base-missing error decode gives.
		if (bf != 0) { if (states.Get(bf, null) is GdDict b0 && !b0.IsEmpty) resolved = to_state(b0); else return new GdDict { [snap_keys.error] = snap_keys.snap_base_missing, [snap_keys.baseline] = bf }; }
		var r = apply_delta(ss, bas_s, resolved, bf, tick);
		return r.Error != null ? new GdDict { [snap_keys.error] = r.Error } : wrap(r);
	}
	/// <summary>
	/// Works like encode followed by decode: e is the current snapshot, eb the sender-side
	/// baseline, rb the receiver's stored baseline, f the base tick and g the new tick.
	/// </summary>
	private static DecodeResult apply_delta(State e, State eb, State rb, long f, long g) {
		byte[] erows = e.Rows; byte[] ebrows = eb == null ? Array.Empty<byte>() : eb.Rows;
		var ebidx = eb == null ? null : eb.Index;
		int rn = rb == null ? 0 : rb.N;
		var removals = new HashSet<long>();
		// Baseline rows absent from the current snapshot are dropped from the result.
		if (eb != null) for (int i = 0; i < eb.N; i++) { uint bfab = RD32(ebrows, i * C); if (!e.Index.ContainsKey(bfab)) removals.Add(bfab); }
		int data_rows = 0;
		// Counts rows that are new or differ in bytes 6..13; this caps how many rows can be
		// appended after rb's rows.
		for (int i = 0; i < e.N; i++) { int co = i * C;
			if (ebidx == null || !ebidx.TryGetValue(RD32(erows, co), out int bo) || RD64(erows, co + 6) != RD64(ebrows, bo + 6)) data_rows++; }
		byte[] rows; int ro = 0; var cur = new Dictionary<uint, int>();
		// With no removals rb's rows and index are copied whole; otherwise surviving rows are
		// packed down and reindexed. Both paths write to a new array, so rb is not modified.
		if (rn > 0 && removals.Count == 0) { rows = new byte[(rn + data_rows) * C]; Array.Copy(rb.Rows, rows, rn * C); cur = new Dictionary<uint, int>(rb.Index); ro = rn; }
		else { rows = new byte[(rn + data_rows) * C]; for (int i = 0; i < rn; i++) { uint rfab = RD32(rb.Rows, i * C); if (removals.Contains(rfab)) continue; Array.Copy(rb.Rows, i * C, rows, ro * C, C); cur[rfab] = ro * C; ro++; } }
		// With a baseline whose tick reads as 0, changed rows find no baseline and fail below with
		// codec_base_missing.
		if (eb != null && f == 0) ebidx = null;
		for (int i = 0; i < e.N; i++) {
			int co = i * C; uint cfab = RD32(erows, co);
			int bo = -1; if (eb != null && !eb.Index.TryGetValue(cfab, out bo)) bo = -1;
			// A row missing from eb is appended whole; fab id 0 or an id already present in the
			// result is rejected, as decode does for a NEW entry.
			if (bo < 0) { if (cur.ContainsKey(cfab) || cfab == 0) return new DecodeResult(null, 0, f, snap_keys.snap_root_malformed); int p = ro * C; Array.Copy(erows, co, rows, p, C); cur[cfab] = p; ro++; continue; }
			if (RD64(erows, co + 6) == RD64(ebrows, bo + 6)) continue;
			// A changed row must still exist in the receiver's baseline after removals.
			if (ebidx == null || !cur.TryGetValue(cfab, out int p2)) return new DecodeResult(null, 0, f, "codec_base_missing");
			int dx = RD16(erows, co + 6) - RD16(ebrows, bo + 6), dy = RD16(erows, co + 8) - RD16(ebrows, bo + 8);
			// Small moves are added to the receiver's row and clamped to 0..65535; larger moves
			// copy the absolute x and y.
			if (dx != 0 || dy != 0) { if (dx >= -128 && dx <= 127 && dy >= -128 && dy <= 127) { BinaryPrimitives.WriteUInt16LittleEndian(rows.AsSpan(p2 + 6), (ushort)Math.Clamp(RD16(rows, p2 + 6) + dx, 0, 65535)); BinaryPrimitives.WriteUInt16LittleEndian(rows.AsSpan(p2 + 8), (ushort)Math.Clamp(RD16(rows, p2 + 8) + dy, 0, 65535)); } else Array.Copy(erows, co + 6, rows, p2 + 6, 4); }
			// Each of facing, hp, state and extra is copied only if it differs from eb, matching
			// the mask flags encode would set.
			if (erows[co + 10] != ebrows[bo + 10]) rows[p2 + 10] = erows[co + 10];
			if (erows[co + 11] != ebrows[bo + 11]) rows[p2 + 11] = erows[co + 11];
			if (erows[co + 12] != ebrows[bo + 12]) rows[p2 + 12] = erows[co + 12];
			if (erows[co + 13] != ebrows[bo + 13]) rows[p2 + 13] = erows[co + 13];
		}
		// Trims the spare capacity reserved for rows that turned out unchanged.
		Array.Resize(ref rows, ro * C);
		return new DecodeResult(new State { Tick = g, Rows = rows, N = ro, Index = cur }, 0, f, null);
	}
	/// <summary>
	/// Builds the GdDict form (fab id to byte offset as longs, rows as a byte list) and registers
	/// it so to_state on it returns s without re-parsing.
	/// </summary>
	private static GdDict wrap(DecodeResult r) { var s = r.State; var index = new GdDict(s.N); for (int i = 0; i < s.N; i++) index[(long)RD32(s.Rows, i * C)] = (long)(i * C); var wrapper = make_state(s.Tick, new List<byte>(s.Rows), s.N, index); s_state_by_wrapper.AddOrUpdate(wrapper, s); return new GdDict { [snap_keys.rows] = wrapper, [snap_keys.end] = (long)r.End, [snap_keys.baseline] = r.Baseline }; }

	private static ushort RD16(byte[] b, int i)=>BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(i));
	private static uint RD32(byte[] b, int i)=>BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(i));
	private static ulong RD64(byte[] b, int i)=>BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(i));

	/// <summary>
	/// Copies out of the shared buffer, so the returned array survives later encodes on this
	/// thread.
	/// </summary>
	public static byte[] encode(State cur, State bas) => encode_span(cur, bas).ToArray();
	// Writes into a thread-local buffer; the returned span is valid until the next call on this thread.
	public static ReadOnlySpan<byte> encode_span(State cur, State bas) {
		byte[] crows = cur.Rows; int cn = cur.N; var cidx = cur.Index;
		bool hb = bas == null; byte[] brows = hb ? Array.Empty<byte>() : bas.Rows; int bn = hb ? 0 : bas.N; var bidx = hb ? s_empty_index : bas.Index;
		// Worst-case size: an 8-byte header, at most 5 varint bytes per removal (a zigzagged u32
		// difference fits in 35 bits) and at most 16 per upsert (5 varint, 1 mask, 10 row bytes).
		int bound = 8 + bn * 5 + cn * 16; var o = s_buf; if (o == null || o.Length < bound) o = s_buf = new byte[Math.Max(bound, 4096)];
		// Bytes 4..5 and the upsert count are placeholders filled in once the counts are known.
		BinaryPrimitives.WriteUInt32LittleEndian(o.AsSpan(0), hb ? 0u : (uint)bas.Tick); int p = 6, nu = 0; long prev = 0;
		// Removed ids go out in baseline row order as differences from the previous id; e.g. 7
		// then 3 are written as 7 and -4.
		for (int i = 0; i < bn; i++) { uint fab = RD32(brows, i * C); if (!cidx.ContainsKey(fab)) { p = WrVar(o, p, fab - prev); prev = fab; nu++; } }
		BinaryPrimitives.WriteUInt16LittleEndian(o.AsSpan(4), (ushort)nu);
		// np marks where the upsert count goes; the difference chain restarts at 0 for the
		// upserts.
		int np = p; p += 2;
		int upserts = 0; prev = 0;
		for (int i = 0; i < cn; i++) {
			int co = i * C; uint cfab = RD32(crows, co);
			if (!bidx.TryGetValue(cfab, out int bo)) bo = -1;
			if (bo < 0) {
				p = WrVar(o, p, cfab - prev); prev = cfab;
				o[p] = MASK_NEW;
				// NEW rows carry raw bytes 4..13 as one 8-byte and one 2-byte write.
				BinaryPrimitives.WriteUInt64LittleEndian(o.AsSpan(p + 1), RD64(crows, co + 4));
				BinaryPrimitives.WriteUInt16LittleEndian(o.AsSpan(p + 9), RD16(crows, co + 12));
				p += 1 + 10; upserts++;
				continue;
			}
			// Compares x, y and the four single-byte fields at once as a little-endian u64.
			if (RD64(crows, co + 6) == RD64(brows, bo + 6)) continue; // identical -> skip
			int mask = 0; int dx = RD16(crows, co + 6) - RD16(brows, bo + 6); int dy = RD16(crows, co + 8) - RD16(brows, bo + 8);
			// Example: x from 100 to 90 gives dx = -10, which fits a signed byte; x from 100 to
			// 400 gives dx = 300, so absolute x and y are sent.
			if (dx != 0 || dy != 0) mask |= (dx >= -128 && dx <= 127 && dy >= -128 && dy <= 127) ? MASK_POS_SMALL : MASK_POS;
			if (crows[co + 10] != brows[bo + 10]) mask |= MASK_FACING; if (crows[co + 11] != brows[bo + 11]) mask |= MASK_HP;
			if (crows[co + 12] != brows[bo + 12]) mask |= MASK_STATE; if (crows[co + 13] != brows[bo + 13]) mask |= MASK_EXTRA;
			p = WrVar(o, p, cfab - prev); prev = cfab;
			o[p] = (byte)mask; p++;
			// Signed deltas are stored as their low byte, so -10 becomes 0xF6 and decode reads it
			// back as -10.
			if ((mask & MASK_POS_SMALL) != 0) { o[p] = unchecked((byte)(sbyte)dx); o[p + 1] = unchecked((byte)(sbyte)dy); p += 2; }
			else if ((mask & MASK_POS) != 0) { BinaryPrimitives.WriteUInt16LittleEndian(o.AsSpan(p), RD16(crows, co + 6)); BinaryPrimitives.WriteUInt16LittleEndian(o.AsSpan(p + 2), RD16(crows, co + 8)); p += 4; }
			if ((mask & MASK_FACING) != 0) o[p++] = crows[co + 10]; if ((mask & MASK_HP) != 0) o[p++] = crows[co + 11];
			if ((mask & MASK_STATE) != 0) o[p++] = crows[co + 12]; if ((mask & MASK_EXTRA) != 0) o[p++] = crows[co + 13];
			upserts++;
		}
		// Only rows actually written are counted, since unchanged rows were skipped.
		BinaryPrimitives.WriteUInt16LittleEndian(o.AsSpan(np), (ushort)upserts);
		return o.AsSpan(0, p);
	}
	/// <summary>
	/// The wrapper holds only tick and count; its rows are reachable only through the cache entry
	/// added here.
	/// </summary>
	public static GdDict wrap_state(State s) { var d = new GdDict { [snap_keys.sn_tick] = s.Tick, [snap_keys.sn_n] = (long)s.N }; s_state_by_wrapper.AddOrUpdate(d, s); return d; }
	/// <summary>
	/// End is the byte offset just past the decoded frame; Baseline is the frame's base tick.
	/// </summary>
	public sealed record DecodeResult(State State, int End, long Baseline, string Error);
	// Unknown base tick ⇒ Error = snap_keys.snap_base_missing with Baseline set to that tick.
	public static DecodeResult decode(byte[] b, int off, IReadOnlyDictionary<long, State> states, long tick) {
		int n = b.Length;
		if (off + 6 > n) return new DecodeResult(null, 0, 0, "codec_malformed");
		long bt = RD32(b, off);
		State bs = null;
		// A zero base tick decodes against an empty baseline, so the frame must then hold only NEW
		// rows.
		if (bt != 0) { if (!states.TryGetValue(bt, out bs)) return new DecodeResult(null, 0, bt, snap_keys.snap_base_missing); }
		int nb = RD16(b, off + 4); off += 6;
		var removals = new HashSet<long>(); long pr = 0;
		// Undoes the encoder's difference chain by keeping a running sum of decoded deltas.
		for (int k = 0; k < nb; k++) { var dz = RdVar(b, off); long rm = dz.Item1; int no = dz.Item2; if (no < 0) return new DecodeResult(null, 0, bt, "codec_malformed"); pr += rm; removals.Add(pr); off = no; }
		if (off + 2 > n) return new DecodeResult(null, 0, bt, "codec_malformed");
		int ns = RD16(b, off); off += 2;
		int bn = bs == null ? 0 : bs.N;
		var bidx = new Dictionary<uint, int>(); byte[] rows; int ro = 0;
		// The result gets its own rows array and index copy, so the baseline State in states stays
		// intact; ns upserts add at most ns rows.
		if (bn > 0 && removals.Count == 0) { rows = new byte[(bn + ns) * C]; Array.Copy(bs.Rows, rows, bn * C); bidx = new Dictionary<uint, int>(bs.Index); ro = bn; }
		else { rows = new byte[(bn + ns) * C]; for (int i = 0; i < bn; i++) { uint bfab = RD32(bs.Rows, i * C); if (removals.Contains(bfab)) continue; Array.Copy(bs.Rows, i * C, rows, ro * C, C); bidx[bfab] = ro * C; ro++; } }
		long pf = 0;
		for (int k = 0; k < ns; k++) {
			// Requiring no < n also makes sure the mask byte that follows is inside the buffer.
			var dz = RdVar(b, off); long rm = dz.Item1; int no = dz.Item2; if (no < 0 || no >= n) return new DecodeResult(null, 0, bt, "codec_malformed");
			pf += rm; long fab = pf; off = no;
			int mask = b[off]; off++;
			if ((mask & MASK_NEW) != 0) {
				// A NEW entry needs its 10 bytes, a positive id, and an id not already in the
				// table.
				if (off + 10 > n || bidx.ContainsKey((uint)fab) || fab <= 0) return new DecodeResult(null, 0, bt, snap_keys.snap_root_malformed);
				int pr2 = ro * C; BinaryPrimitives.WriteUInt32LittleEndian(rows.AsSpan(pr2), (uint)fab);
				Array.Copy(b, off, rows, pr2 + 4, 10); off += 10; bidx[(uint)fab] = pr2; ro++; continue;
			}
			// A field update needs the row in the baseline after removals; bo is that row's offset
			// in the new array.
			if (!bidx.TryGetValue((uint)fab, out int bo)) return new DecodeResult(null, 0, bt, "codec_base_missing");
			// Payload length implied by the mask, checked against the buffer before any field is
			// read.
			int need = ((mask & MASK_POS_SMALL) != 0 ? 2 : 0) + ((mask & MASK_POS) != 0 ? 4 : 0) + ((mask & MASK_FACING) != 0 ? 1 : 0) + ((mask & MASK_HP) != 0 ? 1 : 0) + ((mask & MASK_STATE) != 0 ? 1 : 0) + ((mask & MASK_EXTRA) != 0 ? 1 : 0);
			if (off + need > n) return new DecodeResult(null, 0, bt, "codec_malformed");
			// Applies the signed byte delta to the baseline's x and y, clamped to 0..65535.
			if ((mask & MASK_POS_SMALL) != 0) { BinaryPrimitives.WriteUInt16LittleEndian(rows.AsSpan(bo + 6), (ushort)Math.Clamp(RD16(rows, bo + 6) + unchecked((sbyte)b[off]), 0, 65535)); BinaryPrimitives.WriteUInt16LittleEndian(rows.AsSpan(bo + 8), (ushort)Math.Clamp(RD16(rows, bo + 8) + unchecked((sbyte)b[off + 1]), 0, 65535)); off += 2; }
			else if ((mask & MASK_POS) != 0) { Array.Copy(b, off, rows, bo + 6, 4); off += 4; }
			if ((mask & MASK_FACING) != 0) rows[bo + 10] = b[off++]; if ((mask & MASK_HP) != 0) rows[bo + 11] = b[off++];
			if ((mask & MASK_STATE) != 0) rows[bo + 12] = b[off++]; if ((mask & MASK_EXTRA) != 0) rows[bo + 13] = b[off++];
		}
		// Trims the array to the rows actually kept and added.
		Array.Resize(ref rows, ro * C);
		return new DecodeResult(new State { Tick = tick, Rows = rows, N = ro, Index = bidx }, off, bt, null);
	}
	/// <summary>
	/// Zigzag then 7-bit varint with a continuation high bit: 300 becomes 600, written as bytes
	/// 0xD8, 0x04; -1 becomes 1.
	/// </summary>
	private static int WrVar(byte[]b,int p,long v){ulong u=(ulong)((v<<1)^(v>>63));while(u>=128){b[p]=(byte)((u&127)|128);u>>=7;p++;}b[p]=(byte)u;return p+1;}
	// Returns (value,next) or (0,-1) on malformed short input.
	private static (long,int) RdVar(byte[]b,int p){long r=0;int s=0;while(true){if(p>=b.Length||s>35)return (0,-1);int c=b[p];p++;r|=((long)(c&127))<<s;if(c<128)break;s+=7;}return ((r>>1)^-(r&1),p);}
}
