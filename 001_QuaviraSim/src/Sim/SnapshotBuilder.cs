/*
 * Builds per-player binary snapshot frames for each tick. A shared table of entity rows is
 * prepared once per tick and filtered per team into a pooled view state. That state is then
 * delta-encoded against the state the player last acknowledged. _context picks a baseline from the
 * slot's ring of sent states, _encode produces or reuses the delta payload in a shared byte
 * buffer, _build_frames adds resources, sites, changed building rows and removals, and _commit
 * pushes the sent state into the ring. States are reference-counted by the rings and recycled by
 * _begin_tick, so each build must run _context, then _encode and _build_frames, then _commit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Buffers.Binary;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

/// <summary>
/// Holds all pools and per-slot state for one world, and one reusable BuildContext, so a build must
/// finish before the next one starts.
/// </summary>
public class SnapshotBuilder
{
    /// <summary>
    /// Building rows are sent unconditionally when (tick + slot) % 20 &lt; snapshot_interval; with
    /// interval 1, slot 3 gets full refreshes on ticks 17, 37, 57 and so on.
    /// </summary>
    public const long FULL_REFRESH_TICKS = 20;
    /// <summary>
    /// Baselines are dropped, forcing a keyframe, when (tick + slot*7) % 100 &lt;
    /// snapshot_interval.
    /// </summary>
    public const long KEYFRAME_TICKS = 100;
    /// <summary>
    /// An ack older than this many ticks yields no baseline.
    /// </summary>
    public const long MAX_BASELINE_AGE = 32;
    /// <summary>
    /// With one build per tick, 34 ring entries still hold any acked tick within MAX_BASELINE_AGE.
    /// </summary>
    public const long RING_SIZE = 34;
    /// <summary>
    /// Sentinel view key used in place of a team for spectators and eliminated teams; it sees every
    /// row.
    /// </summary>
    public const long SPECTATOR_VIEW = -1000;
    /// <summary>
    /// Each row is 14 bytes: a u32 id at offset 0, u16 x and y at offsets 6 and 8, and bytes 6..13
    /// are compared as one u64 in _near_state. _prepare_tick writes with a literal 14 that must
    /// match.
    /// </summary>
    const int ROW_BYTES = 14;

    public SimWorld w = null;
    /// <summary>
    /// Filled by the constructor with the same key-to-position mapping as _res_ids.
    /// </summary>
    public GdDict _res_index = new GdDict();
    /// <summary>
    /// node_updates_for answers only on ticks divisible by this value.
    /// </summary>
    public long _node_check_interval = 10;
    /// <summary>
    /// Tick last handled by _begin_tick; starting at -1 makes the first call reset.
    /// </summary>
    public long _view_tick = -1;
    // debug counters
    public long views_built = 0;
    public long keyframes_sent = 0;
    public long deltas_sent = 0;
    // width of the full-refresh and keyframe windows, in ticks
    public long snapshot_interval = 1;
    // entities outside a player's view rect refresh only on every N-th frame
    public long aoi_far_interval = 4;
    /// <summary>
    /// Running total of far rows that near frames held at their baseline values.
    /// </summary>
    public long aoi_rows_held = 0;
    /// <summary>
    /// Per-slot baselines, keyed by player slot.
    /// </summary>
    readonly Dictionary<long, SlotState> _slots = new();
    /// <summary>
    /// One shared view per view key (team or SPECTATOR_VIEW), rebuilt once per tick.
    /// </summary>
    readonly Dictionary<long, TeamView> _views = new();
    readonly Dictionary<string, long> _res_ids = new();       // resource key → index
    readonly Dictionary<long, long> _team_bits = new();       // team → team_bit
    readonly Dictionary<long, int> _bld_index = new();        // building id → _blds index
    /// <summary>
    /// (view, baseline tick, baseline view, baseline near slot) maps to the (offset, length) of its
    /// encoding in _enc_buf; cleared every tick.
    /// </summary>
    readonly Dictionary<(long, long, long, long), (int, int)> _encoded = new();
    // encoder output + per-tick pools (no GC pressure)
    byte[] _enc_buf = new byte[16384]; int _enc_len = 0;
    /// <summary>
    /// Recycled states, row buffers and index dictionaries, refilled by _begin_tick.
    /// </summary>
    readonly Stack<ViewState> _state_pool = new();
    readonly Stack<byte[]> _row_pool = new();
    readonly Stack<Dictionary<uint, int>> _index_pool = new();
    /// <summary>
    /// States whose ref count reached zero, waiting for the next _begin_tick.
    /// </summary>
    readonly List<ViewState> _released = new();
    public bool spectator = false;
    /// <summary>
    /// The one context reused by every build.
    /// </summary>
    readonly BuildContext _ctx = new();
    /// <summary>
    /// Scratch for changed building rows; 896 bytes is 64 rows of ROW_BYTES.
    /// </summary>
    byte[] _bld_rows = new byte[896];
    readonly List<int> _removed = new();
    long[] _res_buf = Array.Empty<long>();
    long[] _site_buf = Array.Empty<long>();
    /// <summary>
    /// Shared per-tick entity rows, their team visibility masks and the row count, all filled by
    /// _prepare_tick.
    /// </summary>
    public List<byte> _all_rows = new(); public List<int> _all_mask = new(); public long _all_n = 0;
    /// <summary>
    /// Alive buildings this tick, with a packed signature and a team visibility mask per entry,
    /// aligned by index.
    /// </summary>
    public List<SimBuilding> _blds = new(); public List<int> _b_sig = new(); public List<int> _b_mask = new();
    public long _prepared_tick = -1;
    readonly List<byte> _view_rows = new();
    /// <summary>
    /// Scratch dictionary passed to logistics.write_rows, cleared before each view build.
    /// </summary>
    readonly GdDict _loot_scratch = new();
    // cached by _all_visible_fog
    public FogGrid _open_fog = null;
    /// <summary>
    /// Placeholder index put on recycled states so that they no longer point at a pooled
    /// dictionary.
    /// </summary>
    private static readonly Dictionary<uint, int> EmptyIndex = new();

    /// <summary>
    /// Little-endian reads at a byte offset, used to pull ids and coordinates out of rows.
    /// </summary>
    static long ReadU16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(System.MemoryExtensions.AsSpan(b, at));
    static long ReadU32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(System.MemoryExtensions.AsSpan(b, at));
    static ulong ReadU64(byte[] b, int at) => BinaryPrimitives.ReadUInt64LittleEndian(System.MemoryExtensions.AsSpan(b, at));

    /// <summary>
    /// Maps each resource key to its position in resource_keys; the snapshot sends resources in
    /// that order.
    /// </summary>
    public SnapshotBuilder(SimWorld world)
    {
        w = world;
        long n = w.data.resource_keys.Count;
        for (int i = 0; i < n; i++)
        {
            _res_index[w.data.resource_keys[i]] = (long)i;
            _res_ids[w.data.resource_keys[i]] = (long)i;
        }
    }

    /// <summary>
    /// A zero or negative width or height turns the near tier off for this slot.
    /// </summary>
    public void set_view(long slot, Rect2 r)
    {
        SlotState o = _slot_state(slot);
        o.HasView = r.size.x > 0 && r.size.y > 0;
        o.ViewRect = r;
    }

    public Rect2? aoi_of(long slot)
    {
        // Null when the slot is unknown or has no view rect.
        return !_slots.TryGetValue(slot, out SlotState o) || !o.HasView ? (Rect2?)null : o.ViewRect;
    }

    SlotState _slot_state(long o)
    {
        // Get-or-create, so any slot touched by set_view, ack or a build gets state.
        return _slots.TryGetValue(o, out SlotState m) ? m : m = _slots[o] = new();
    }

    // ---- Snapshot wire: fixed-width binary rows + per-client delta baselines.
    public List<byte> build_for(long slot)
    {
        // _commit must follow, so that this tick's state is in the ring when a later ack names it
        // as the baseline.
        BuildContext c = _context(slot);
        _encode(c);
        _build_frames(c, true, false);
        _commit(c);
        return new(c.Bytes);
    }

    // per-player parts: the full frame, the frame without the row payload and the decoded tick headers
    public sealed class SnapshotParts
    {
        public byte[] Bytes;
        public byte[] Head;
        public GdDict Cur = null, Base = null;
    }

    /// <summary>
    /// `bytes` asks for the full frame and `direct` asks for the frame without a payload; the
    /// headers are always returned.
    /// </summary>
    public SnapshotParts build_parts(long slot, bool bytes, bool direct)
    {
        BuildContext c = _context(slot);
        bool wantBytes = bytes || c.Near;      // near-tier also needs the frame for its dict
        // When near, _encode may replace c.Current with the near state, so Cur below describes
        // what was actually sent.
        if (wantBytes) _encode(c);
        _build_frames(c, wantBytes, direct);
        _commit(c);
        return new()
        {
            Bytes = bytes ? c.Bytes : null,
            Head = direct ? c.Head : null,
            Cur = _header(c.Current),
            Base = c.Baseline == null ? new() : _header(c.Baseline),
        };
    }

    // tick header for a state — decoded once and cached on the state
    static GdDict _header(ViewState m) { return m.Header ?? (m.Header = DeltaCodec.wrap_state(m.State)); }

    // builds every listed slot's frame; encodes are shared between slots with the same view and baseline
    public GdDict build_many(GdArray slots, bool threads)
    {
        // Each slot runs the full context/encode/frames/commit pipeline; slots with the same
        // EncodeKey hit the _encoded cache in _encode.
        GdDict r = new();
        for (int s = 0; s < slots.Count; s++)
        {
            long key = I(slots[s]);
            BuildContext ctx = _context(key);
            _encode(ctx);
            _build_frames(ctx, true, false);
            _commit(ctx);
            // ctx is the shared _ctx, so its Bytes are stored in the result before the next slot
            // reuses it.
            r[key] = ctx.Bytes;
        }
        return r;
    }

    // per-tick reset: drops the shared encodes and returns released states to the pools
    void _begin_tick()
    {
        // Runs once per tick, guarded by _view_tick.
        if (_view_tick == w.tick) return;
        _view_tick = w.tick;
        // Rewinding _enc_len invalidates every offset from the previous tick, which is why
        // _encoded is cleared with it.
        _encoded.Clear(); _enc_len = 0;
        for (int i = 0; i < _released.Count; i++)
        {
            ViewState s = _released[i];
            s.Queued = false;
            // A state that was referenced again after being queued stays live; Queued is cleared
            // so that a later release can queue it again.
            if (s.RefCount > 0) continue;
            _row_pool.Push(s.State.Rows);
            // Near states share their parent's Index, so only parentless states return a
            // dictionary to the pool. Releasing the parent drops the reference taken in
            // _near_state and may append it to _released, which this same loop then reaches.
            if (s.Parent != null) _release(s.Parent);
            else { s.State.Index.Clear(); _index_pool.Push(s.State.Index); }
            s.State.Rows = System.Array.Empty<byte>();
            s.State.Index = EmptyIndex;
            s.State.N = 0;
            s.Parent = null;
            s.Header = null;
            s.NearSlot = -1;
            s.NearRows = 0;
            _state_pool.Push(s);
        }
        _released.Clear();
    }

    /// <summary>
    /// Queues the state once, when its last ring or child reference goes.
    /// </summary>
    void _release(ViewState m)
    {
        m.RefCount--;
        if (m.RefCount == 0 && !m.Queued) { m.Queued = true; _released.Add(m); }
    }

    ViewState _alloc_state(long tick, int count)
    {
        // RefCount starts at 0; the caller's _commit or child link raises it.
        ViewState m = _state_pool.Count > 0 ? _state_pool.Pop() : new();
        m.State.Tick = tick;
        m.State.N = count;
        m.State.Rows = _alloc_rows(count * ROW_BYTES);
        m.RefCount = 0;
        return m;
    }

    byte[] _alloc_rows(int a)
    {
        // Only the top pooled buffer is tried; if it is too small it is discarded rather than
        // pushed back.
        if (_row_pool.Count > 0)
        {
            byte[] m = _row_pool.Pop();
            if (m.Length >= a) return m;
        }
        // New buffers get 25% headroom with a floor of 256 bytes; 100 rows need 1400 bytes and get
        // 1750.
        return new byte[Math.Max(a + (a >> 2), 256)];
    }

    // one reusable per-player context; states, row buffers and indexes are pooled
    BuildContext _context(long slot)
    {
        // Building the team view here also triggers _begin_tick and, on the first request of a
        // tick, _prepare_tick.
        long view = view_of(slot);
        TeamView o = _team_view(view);
        SlotState i = _slot_state(slot);
        BuildContext m = _ctx;
        m.Slot = slot;
        m.View = view;
        m.Shared = o;
        m.SlotData = i;
        // ForceKeyframe is consumed by exactly one build, so only the next frame after reset_slot
        // is forced.
        m.Reset = i.ForceKeyframe;
        i.ForceKeyframe = false;
        m.Baseline = m.Reset ? null : _baseline(i, slot);
        m.Near = false;
        // Near frames need a baseline and a view rect. Every aoi_far_interval-th frame is far:
        // with 4, NearCount values 1, 2 and 3 are near and 4 is far.
        if (m.Baseline != null && i.HasView)
        {
            long n = i.NearCount + 1;
            i.NearCount = n;
            if (n % aoi_far_interval != 0) { m.Near = true; m.ViewRect = i.ViewRect; }
        }
        // Keyframes key by view alone. Deltas also key by the baseline's tick, view and near slot,
        // because a near baseline differs from the shared state of the same tick.
        m.EncodeKey = m.Baseline == null ? (view, 0L, 0L, -1L) : (view, m.Baseline.State.Tick, m.Baseline.View, m.Baseline.NearSlot);
        // Starts as the team's shared state; _encode may swap in a near state.
        m.Current = o.State;
        m.IsNearFrame = false;
        m.EncOffset = m.EncLength = 0;
        m.Bytes = null; m.Head = null;
        return m;
    }

    void _encode(BuildContext c)
    {
        // If _near_state finds no far row to hold back, this falls through to the shared encoding.
        if (c.Near)
        {
            ViewState k = _near_state(c.Current, c.Baseline, c.ViewRect, c.Slot);
            if (k != null)
            {
                c.Current = k;
                c.IsNearFrame = true;
                (c.EncOffset, c.EncLength) = _append_enc(DeltaCodec.encode_span(k.State, c.Baseline.State));
                return;
            }
        }
        if (_encoded.TryGetValue(c.EncodeKey, out (int, int) j))
        {
            c.EncOffset = j.Item1;
            c.EncLength = j.Item2;
        }
        else
        {
            (int, int) m = _append_enc(DeltaCodec.encode_span(c.Current.State, c.Baseline?.State));
            _encoded[c.EncodeKey] = m;
            c.EncOffset = m.Item1;
            c.EncLength = m.Item2;
        }
    }

    (int, int) _append_enc(ReadOnlySpan<byte> d)
    {
        // Grows to double the size or the exact need; callers keep offsets rather than spans, so
        // earlier results stay valid after the resize.
        if (_enc_len + d.Length > _enc_buf.Length)
            System.Array.Resize(ref _enc_buf, System.Math.Max(_enc_buf.Length * 2, _enc_len + d.Length));
        d.CopyTo(System.MemoryExtensions.AsSpan(_enc_buf, _enc_len));
        int m = _enc_len;
        _enc_len = _enc_len + d.Length;
        return (m, d.Length);
    }

    // build the two wire buffers (with / without delta payload) for one player from the assembled fields
    void _build_frames(BuildContext s, bool bytes, bool direct)
    {
        long slot = s.Slot;
        SimPlayer sp = w.players[(int)slot];
        long team = s.View;
        TeamView v = s.Shared;
        FogGrid tf = v.Fog;
        // Example: interval 1 and slot 3 give full refreshes on ticks 17, 37 and so on; a reset
        // slot also gets a full refresh.
        bool full = (w.tick + slot) % FULL_REFRESH_TICKS < snapshot_interval || s.Reset;
        OrderedDictionary<long, long> idx = s.SlotData.BuildingSigs;
        List<int> visIdx = v.Buildings;

        // Room for every visible building plus 64 spare rows.
        if (_bld_rows.Length < visIdx.Count * ROW_BYTES) _bld_rows = new byte[visIdx.Count * ROW_BYTES + 896];
        byte[] rows = _bld_rows;
        int nVis = 0;
        for (int k = 0; k < visIdx.Count; k++)
        {
            int b = visIdx[k];
            SimBuilding bld = _blds[b];
            long sig = _b_sig[b];
            // Outside a full refresh, only buildings whose signature differs from the last one
            // sent are written; a building not yet sent compares against -1.
            if (!full)
            {
                if (!idx.TryGetValue(bld.id, out long prev2)) prev2 = -1;
                if (prev2 == sig) continue;
            }
            // The signature is recorded as sent here, so the next frame omits the row unless the
            // building changes.
            idx[bld.id] = sig;
            // Facing comes from the wall face when one is set, otherwise from the rotation. The
            // last two bytes are the signature's status byte and progress byte.
            Protocol.write_row(rows, nVis * ROW_BYTES, bld.id, bld.type_id, bld.owner, bld.pos,
                bld.face >= 0 ? Protocol.wall_face_facing(bld.face) : Protocol.rot_facing(bld.rot),
                bld.hp / bld.max_hp, (sig >> 8) & 0xFF, sig & 0xFF);
            nVis++;
        }

        List<int> rm = _removed;
        rm.Clear();
        int di = 0;
        // The index advances only for kept entries, because RemoveAt shifts the following entries
        // down.
        while (di < idx.Count)
        {
            long sid = idx.GetAt(di).Key;
            // A building stays tracked while it is still alive this tick and visible to the view.
            // Otherwise its id is sent as removed and forgotten, so it is re-sent in full if it
            // becomes visible again.
            if (_bld_index.TryGetValue(sid, out int bi) && (v.SeeAll || (_b_mask[bi] & v.VisBits) != 0))
            { di++; continue; }
            rm.Add((int)sid);
            idx.RemoveAt(di);
        }

        // Deaths are reported from the baseline tick on; without a baseline, from the oldest ring
        // entry, or from the previous tick if the ring is empty.
        long since = s.Baseline != null ? s.Baseline.State.Tick : s.SlotData.Ring.Count > 0 ? s.SlotData.Ring[0].State.Tick : w.tick - 1;
        List<(long, int, long)> deaths = w.deaths;
        // Scans newest first and stops at the first death older than `since`, which relies on
        // w.deaths being appended in tick order.
        for (int di2 = deaths.Count - 1; di2 >= 0; di2--)
        {
            if (deaths[di2].Item1 < since) break;
            if (v.SeeAll || (deaths[di2].Item3 & v.VisBits) != 0)
                rm.Add(deaths[di2].Item2 | int.MinValue);
        }

        int nRes = w.data.resource_keys.Count;
        if (_res_buf.Length < nRes) _res_buf = new long[nRes];
        for (int i = 0; i < nRes; i++) _res_buf[i] = G.I(sp.res[w.data.resource_keys[i]]);
        // Sites owned by this value count as visible regardless of fog; for the spectator view it
        // is SPECTATOR_VIEW.
        long spec = team != SPECTATOR_VIEW ? sp.team : SPECTATOR_VIEW;
        int nSites = w.sites.Count;
        if (_site_buf.Length < nSites * 3) _site_buf = new long[nSites * 3];
        // Three values per site: owner+1 (0 when there is no owner or the owner is outside
        // 0..249), photo+1, and a fraction scaled to 0..255. The last two are zeroed unless the
        // site is visible.
        for (int i = 0; i < nSites; i++)
        {
            GdDict sd = w.sites[i];
            long owner = G.I(sd[ait.akl.Ep()]);
            long photo = G.I(sd[ait.akl.ZY()]);
            bool vis = tf.is_visible((Vec2)sd[ait.akl.bu()]) || owner == spec;
            _site_buf[i * 3] = owner >= 0 && owner < 250 ? owner + 1 : 0;
            _site_buf[i * 3 + 1] = vis && photo >= 0 && photo < 250 ? photo + 1 : 0;
            _site_buf[i * 3 + 2] = vis ? G.I(G.F(sd[ait.akl.wZ()]) * 255) : 0;
        }

        // Bit 0 starving, bit 1 defeated, bit 7 full refresh; bit 6 is always set.
        long flags = 0;
        if (sp.starving) flags |= 1;
        if (sp.defeated) flags |= 2;
        if (full) flags |= 128;
        flags |= 64;
        Span<long> resSp = System.MemoryExtensions.AsSpan(_res_buf, 0, nRes), tSp = System.MemoryExtensions.AsSpan(_site_buf, 0, nSites * 3);
        Span<byte> rSp = System.MemoryExtensions.AsSpan(rows, 0, nVis * ROW_BYTES);
        Span<int> rmSp = CollectionsMarshal.AsSpan(rm);
        // Both frames carry the same header fields; Bytes appends this context's slice of
        // _enc_buf, and Head has an empty payload.
        if (bytes) s.Bytes = Protocol.build_snapshot(w.tick, resSp, sp.pop, sp.pop_cap, sp.age, flags, tSp, nSites, rSp, nVis, rmSp, System.MemoryExtensions.AsSpan(_enc_buf, s.EncOffset, s.EncLength));
        if (direct) s.Head = Protocol.build_snapshot(w.tick, resSp, sp.pop, sp.pop_cap, sp.age, flags, tSp, nSites, rSp, nVis, rmSp, default);
    }

    /// <summary>
    /// Puts the state that was sent into the ring and evicts the oldest state beyond RING_SIZE,
    /// dropping its reference.
    /// </summary>
    void _commit(BuildContext s)
    {
        if (s.Baseline == null) keyframes_sent++; else deltas_sent++;
        aoi_rows_held += s.IsNearFrame ? s.Current.NearRows : 0;
        List<ViewState> ring = s.SlotData.Ring;
        // The ring's reference keeps the state out of the pools while it can still serve as a
        // baseline.
        s.Current.RefCount++;
        ring.Add(s.Current);
        if (ring.Count > RING_SIZE)
        {
            ViewState ev = ring[0];
            ring.RemoveAt(0);
            _release(ev);
        }
    }

    // near-tier frame: the current rows, except that entities outside the view rect whose state
    // changed since the baseline keep their baseline state. Null when there is no such row.
    ViewState _near_state(ViewState cur, ViewState baseline, Rect2 viewRect, long slot)
    {
        byte[] curRows = cur.State.Rows;
        int n = cur.State.N;
        byte[] baseRows = baseline.State.Rows;
        Dictionary<uint, int> idx = baseline.State.Index;
        // The view rect is scaled by 32 and compared with the u16 values at row offsets 6 and 8.
        long cl = G.I(viewRect.position.x * 32), ct = G.I(viewRect.position.y * 32);
        long cr = G.I(viewRect.end.x * 32), cb = G.I(viewRect.end.y * 32);
        ViewState m = null;
        // the copy of the current rows, materialized only if a far row changed
        byte[] mBuf = null;
        long kept = 0;
        for (int r = 0; r < n; r++)
        {
            int off = r * ROW_BYTES;
            long px = ReadU16(curRows, off + 6), py = ReadU16(curRows, off + 8);
            // Rows inside the rect always take the current values.
            if (px >= cl && px <= cr && py >= ct && py <= cb) continue;
            // New entities (absent from the baseline) and rows whose bytes 6..13 match the
            // baseline need no holding back.
            if (!idx.TryGetValue((uint)ReadU32(curRows, off), out int at) || ReadU64(curRows, off + 6) == ReadU64(baseRows, at + 6)) continue;
            // Copy-on-write: the current rows are copied only when the first far change is found.
            if (m == null)
            {
                m = _alloc_state(cur.State.Tick, n);
                mBuf = m.State.Rows;
                System.Buffer.BlockCopy(curRows, 0, mBuf, 0, n * ROW_BYTES);
            }
            // Bytes 6..13 of the far row are overwritten with the baseline's values.
            BinaryPrimitives.WriteUInt64LittleEndian(System.MemoryExtensions.AsSpan(mBuf, off + 6), ReadU64(baseRows, at + 6));
            kept++;
        }
        if (m == null) return null;
        // Only bytes 6..13 changed, so ids and offsets match the current state and its index is
        // shared rather than rebuilt.
        m.State.Index = cur.State.Index;
        m.Parent = cur;
        // The parent stays live until this near state is recycled in _begin_tick.
        cur.RefCount++;
        m.View = cur.View;
        // NearSlot keeps deltas against this state out of the cache entry for the shared state of
        // the same tick.
        m.NearSlot = slot;
        m.NearRows = kept;
        return m;
    }

    // The view a player actually sees — same-team players share one view
    public long view_of(long slot)
    {
        if (spectator) return SPECTATOR_VIEW;
        SimPlayer pl = w.players[(int)slot];
        // A defeated player whose team is still alive keeps the team view.
        return pl.defeated && !w.team_alive(pl.team) ? SPECTATOR_VIEW : pl.team;   // eliminated teams watch everything
    }

    // the tick's shared entity base — computed once per tick, on first request
    public void _prepare_tick()
    {
        // Flattens all live units and projectiles into _all_rows with per-row team masks, then
        // packs building signatures and masks; every team view of the tick filters these.
        _prepared_tick = w.tick;
        long n = w.units.Count + w.projectiles.Count;
        // Grows with 64 spare rows so that small increases in entity count do not resize every
        // tick.
        if (_all_rows.Count < n * 14) _all_rows.resize((n + 64) * 14);
        if (_all_mask.Count < n) _all_mask.resize(n + 64);
        List<int> mask = w.vis_bits;
        GdDict teamBit = w.team_bit;
        _team_bits.Clear();
        foreach (KeyValuePair<object, object> kv in teamBit) _team_bits[I(kv.Key)] = I(kv.Value);
        // One bit per team_bit entry; three teams give 0b111.
        long all = (1L << teamBit.size()) - 1;
        // The first team's fog supplies the grid size and cell size used to index vis_bits.
        FogGrid fog = (FogGrid)w.fogs[w.teams[0]];
        long fw = fog.w, fh = fog.h; double c = fog.cell;
        long n2 = 0;
        for (int i = 0; i < w.units.Count; i++)
        {
            SimUnit u = w.units[i];
            // Dead or sheltered units produce no row.
            if (!u.alive || u.shelter_id != 0) continue;
            long wa = u.activity;
            if (u.carry_res != ait.akl.f() && u.carry > 0)
                wa |= _res_ids.GetValueOrDefault(u.carry_res, 0L) + 1 << 4;
            if (u.garrison_id != 0 || ((u.climb_ladder != 0 || u.climb_wall != 0) && u.climb_t > 0))
                wa |= 0x70;
            if (u.is_air) wa |= (long)(SimAir.wire_phase(u) << 4);
            // Bit 7 marks a slowed unit.
            if (w.tick < u.slow_until) wa |= 0x80;
            long ex = u.snap_extra();
            // The extra byte becomes altitude*8 capped at 255; altitude 10 gives 80.
            if (u.kb_land > w.tick) { wa |= 0x70; ex = mini(I(u.altitude * 8), 0xFF); }
            else if (u.wraith && u.altitude > 0.05) { wa |= 0x70; ex = mini(I(u.altitude * 8), 0xFF); }
            else if (ex == 0 && u.garrison_id == 0 && u.deploy_def.is_empty() && SimCombat.is_soldier(u))
            {
                ex = w.combat.flags(u);
                if (u.gate_braced) ex |= 4;
            }
            Protocol.write_row(_all_rows, n2 * 14, u.id, u.type_id, u.owner, u.pos, u.facing, u.hp / u.max_hp, wa, ex);
            long m = 0;
            // Revealed units are visible to every team.
            if (u.reveal) m = all;
            else
            {
                // The mask is the vision of the unit's fog cell, 0 off the map, plus the owning
                // team's own bit.
                long cx = I(u.pos.x / c), cy = I(u.pos.y / c);
                if (cx >= 0 && cy >= 0 && cx < fw && cy < fh) m = mask[(int)(cy * fw + cx)];
                if (_team_bits.TryGetValue(u.team, out long tb)) m |= 1L << (int)tb;
                if (w.versus != null && w.versus.heroes.stealth_any)
                {
                    long s = w.versus.heroes.stealth_mask(u);
                    // A negative stealth mask leaves the mask unchanged.
                    if (s >= 0) m &= s;
                }
            }
            _all_mask[(int)n2] = (int)m;
            n2++;
        }
        for (int i = 0; i < w.projectiles.Count; i++)
        {
            SimProjectile b = w.projectiles[i];
            if (!b.alive) continue;
            // Projectile facing is the aim direction, health is sent as 1.0, activity is 128 for
            // two attack kinds, and the extra byte is progress scaled to 0..255.
            Protocol.write_row(_all_rows, n2 * 14, b.id, b.type_id, b.owner, b.pos,
                (b.aim - b.origin).angle(), 1.0,
                b.attack.has(ait.akl.qy()) || b.attack.has(ait.akl.Kw()) ? 128 : 0, I(b.progress() * 255));
            long m = 0;
            long cx = I(b.pos.x / c), cy = I(b.pos.y / c);
            if (cx >= 0 && cy >= 0 && cx < fw && cy < fh) m = mask[(int)(cy * fw + cx)];
            if (_team_bits.TryGetValue(b.team, out long tb)) m |= 1L << (int)tb;
            _all_mask[(int)n2] = (int)m;
            n2++;
        }
        _all_n = n2;
        _blds.Clear(); _bld_index.Clear();
        // Indices into _b_sig and _b_mask match _blds, so only the first nb entries are
        // meaningful.
        _b_sig.resize(w.buildings.Count); _b_mask.resize(w.buildings.Count);
        long nb = 0;
        GdDict outs = w.logistics.outposts;
        for (int bi = 0; bi < w.buildings.Count; bi++)
        {
            SimBuilding bld = w.buildings[bi];
            if (!bld.alive) continue;
            long bm = 0;
            if (_team_bits.TryGetValue(bld.team, out long bb)) bm = 1L << (int)bb;
            long own = bm;
            Rect2 r = bld.rect;
            // The cell range is clamped to the grid; subtracting 0.001 keeps a rect that ends on a
            // cell edge out of the next cell. With cell size 32, a rect spanning x 0..64 covers
            // cells 0 and 1.
            long bcx0 = maxi(I(r.position.x / c), 0), bcy0 = maxi(I(r.position.y / c), 0);
            long bcx1 = mini(I((r.end.x - 0.001) / c), fw - 1), bcy1 = mini(I((r.end.y - 0.001) / c), fh - 1);
            for (long cy = bcy0; cy < bcy1 + 1; cy++)
            {
                long row = cy * fw;
                for (long cx = bcx0; cx < bcx1 + 1; cx++) bm |= mask[(int)(row + cx)];
            }
            // Hidden buildings are visible only to their own team and to teams in seen_bits.
            if (bld.hidden) bm &= own | bld.seen_bits;
            // status code: 5 under construction, 7 researching, 6 training, 9 flagged production status;
            // logistics, air and tier bits are or'd in
            long stat = 0;
            if (!bld.built) stat = 5;
            else if (bld.research_age > 0 || bld.research_tech != ait.akl.f()) stat = 7;
            else if (!bld.queue.is_empty()) stat = 6;
            else if (bld.prod_status.begins_with(ait.akl.jn())) stat = 9;
            if (outs.Has(bld.id)) stat |= w.logistics.fill_bits(bld);
            stat |= w.air.building_bits(bld);
            if (bld.tier > 0) stat |= SimTowerTiers.wire_bits(bld);
            // A building with tier_total set reports 7 in the low four status bits.
            if (bld.tier_total > 0) stat = (stat & ~0xF) | 7;
            long progress = I(SimBuildings.work_progress(bld) * 255);
            _blds.append(bld);
            _bld_index[bld.id] = (int)nb;
            // Bits 24..27 hold face+1 (0 when face is -1), bits 16..23 hp scaled to 0..255, then
            // status, then progress. A full-hp built idle building with face -1 and no progress
            // gives 0x00FF0000.
            _b_sig[(int)nb] = (int)((((bld.face + 1) & 15) << 24) | (clampi(ceili(bld.hp / bld.max_hp * 255), 0, 255) << 16) |
                                (stat << 8) | progress);
            _b_mask[(int)nb] = (int)bm;
            nb++;
        }
    }

    // shared view for a team, rebuilt at most once per tick
    TeamView _team_view(long o)
    {
        // Recycling runs first, so that this tick's new states can reuse last tick's buffers.
        _begin_tick();
        TeamView m;
        if (!_views.TryGetValue(o, out m)) _views[o] = m = new();
        if (m.BuiltTick == w.tick) return m;
        // The shared entity table is built on the first view request of a tick.
        if (!(_prepared_tick == w.tick)) _prepare_tick();
        views_built++;
        _build_view(o, m);
        return m;
    }

    void _build_view(long key, TeamView me)
    {
        long view = key;
        bool spec = key == SPECTATOR_VIEW;
        FogGrid fog = spec ? _all_visible_fog() : (FogGrid)w.fogs[key];
        // A team sees rows carrying its own bit; the spectator view uses vis 0 but copies every
        // row because of `spec`.
        long vis = spec ? 0 : 1L << (int)G.I(w.team_bit[view]);
        if (!spec && w.versus != null) vis |= w.versus.diplomacy.vision_bits(view);   // allied vision
        Span<byte> rows = CollectionsMarshal.AsSpan(_all_rows);
        List<int> mask = _all_mask;
        // Sized so that logistics can append loot rows after the entity rows.
        long maxBytes = (_all_n + w.logistics.loot.size()) * 14;  // room for loot rows appended after
        List<byte> buf = _view_rows;
        if (buf.Count < maxi(maxBytes, 14)) buf.resize(maxi(maxBytes, 14));
        Span<byte> dst = CollectionsMarshal.AsSpan(buf);
        int n = 0;
        for (int i = 0; i < _all_n; i++) if (spec || (mask[i] & vis) != 0)
        {
            rows.Slice(i * ROW_BYTES, ROW_BYTES).CopyTo(dst.Slice(n * ROW_BYTES));
            n++;
        }
        _loot_scratch.Clear();
        // Logistics appends loot rows after the first n rows and returns the new row count.
        n = (int)w.logistics.write_rows(buf, n, _loot_scratch, view, fog);
        ViewState entryOut = _alloc_state(w.tick, n);
        CollectionsMarshal.AsSpan(buf).Slice(0, n * ROW_BYTES).CopyTo(entryOut.State.Rows);
        Dictionary<uint, int> idxOut = _index_pool.Count > 0 ? _index_pool.Pop() : new Dictionary<uint, int>(n);
        byte[] outRows = entryOut.State.Rows;
        // The index maps each row's u32 id to its byte offset; a repeated id keeps its last
        // offset.
        for (int i = 0; i < n; i++) idxOut[(uint)ReadU32(outRows, i * ROW_BYTES)] = i * ROW_BYTES;
        entryOut.State.Index = idxOut;
        entryOut.View = key;
        me.BuiltTick = w.tick;
        me.State = entryOut;
        me.VisBits = vis;
        me.SeeAll = spec;
        me.Fog = fog;
        me.Buildings.Clear();
        List<int> msk = _b_mask;
        int nb = _blds.Count;
        // Stores indices into _blds, which _build_frames reads this tick.
        for (int b = 0; b < nb; b++) if (spec || (msk[b] & vis) != 0) me.Buildings.Add(b);
    }

    // ---- per-slot ack state
    public bool ack(long slot, long tick)
    {
        // Future and negative ticks are rejected; older valid acks return true but never move
        // AckedTick back.
        if (tick > w.tick || tick < 0) return false;
        SlotState s = _slot_state(slot);
        if (tick > s.AckedTick) s.AckedTick = tick;
        return true;
    }
    public long acked_tick(long slot) { return _slots.TryGetValue(slot, out SlotState s) ? s.AckedTick : -1; }

    /// <summary>
    /// Drops every ring reference, clears the sent-building signatures so all buildings are
    /// re-sent, and forces the next frame to be a keyframe.
    /// </summary>
    public void reset_slot(long slot)
    {
        SlotState s = _slot_state(slot);
        for (int i = 0; i < s.Ring.Count; i++) _release(s.Ring[i]);
        s.Ring.Clear();
        s.AckedTick = -1; s.BuildingSigs.Clear(); s.ForceKeyframe = true; s.HasView = false; s.NearCount = 0;
    }

    ViewState _baseline(SlotState slot, long key)
    {
        long bl = slot.AckedTick;
        // No baseline for an ack of 0 or less, or for one more than 32 ticks old.
        if (bl <= 0 || w.tick - bl > MAX_BASELINE_AGE) return null;
        // Example: slot 2 with interval 1 gets a keyframe when (tick+14)%100 == 0, on ticks 86,
        // 186 and so on.
        if ((w.tick + key * 7) % KEYFRAME_TICKS < snapshot_interval) return null;
        List<ViewState> ring = slot.Ring;
        // Searches newest first for the exact acked tick; returns null if that state has already
        // left the ring.
        for (int i = ring.Count - 1; i > -1; i--)
        {
            if (ring[i].State.Tick == bl) return ring[i];
        }
        return null;
    }

    // shared fog for spectators and eliminated teams: nothing visible, everything explored, generation 0
    public FogGrid _all_visible_fog()
    {
        // Built once and cached; its size and cell come from the map and rules.
        if (_open_fog == null)
        {
            _open_fog = new FogGrid(w.map.world_size(), G.F(w.rules[ait.akl.aCo()]));
            _open_fog.vis.fill(0);
            _open_fog.gen = 0;
            _open_fog.explored.fill(1);
        }
        return _open_fog;
    }

    /// <summary>
    /// Once per tick, pending changes are merged into every team's pending set. Pending nodes whose
    /// owner differs from the team's known owner are then reported as [node, owner] pairs once
    /// their position is visible; unseen ones stay pending.
    /// </summary>
    public GdArray node_updates_for(long team)
    {
        // Off-interval ticks return an empty array without touching pending state.
        if (w.tick % _node_check_interval != 0) return new GdArray();
        FogGrid fog = spectator || !w.team_alive(team) ? _all_visible_fog() : (FogGrid)w.fogs[team];
        if (w.node_changed_tick != w.tick)
        {
            w.node_changed_tick = w.tick;
            foreach (object p in w.node_pending.keys()) D(w.node_pending[p]).merge(w.node_changed, false);
            w.node_changed.clear();
        }
        GdDict known = D(w.node_known[team]), pend = D(w.node_pending.get(team, GdDict.Empty));
        GdArray ups = new();
        foreach (object o1 in pend.keys())
        {
            // Nodes the team has never known are dropped from pending.
            if (!known.has(o1)) { pend.erase(o1); continue; }
            GdDict nn = D(w.nodes.get(o1, GdDict.Empty));
            long owner = !nn.is_empty() ? I(nn[ait.akl.CJ()]) : 0;
            if (owner == I(known[o1])) { pend.erase(o1); continue; }
            Vec2 pos = !nn.is_empty() ? (Vec2)nn[ait.akl.bu()] : Vec2.ZERO;
            // For a node with no entry, the position comes from the map's node list, indexed by id
            // minus one.
            if (nn.is_empty()) { pos = w.map.cell_center((Vec2i)w.map.nodes[(int)(I(o1) - 1)][ait.akl.bM()]); }
            if (!fog.is_visible(pos)) continue;
            known[o1] = owner;
            pend.erase(o1);
            // Owner 0 is reported, then forgotten from known.
            if (owner == 0) known.erase(o1);
            ups.append(GdArray.Of(new object[] { o1, owner }));
        }
        return ups;
    }

    // one view state: rows + index, pooled and ref-counted by the slot rings
    internal sealed class ViewState
    {
        /// <summary>
        /// View, NearRows and NearSlot describe near states. Parent links a near state to the
        /// shared state it was copied from, and RefCount counts ring entries and child links.
        /// </summary>
        public long View;
        public long NearRows;
        public ViewState Parent;
        public int RefCount;
        public bool Queued;
        public GdDict Header;
        public readonly DeltaCodec.State State = new DeltaCodec.State();
        public long NearSlot = -1;
    }

    // a team's shared view for the current tick
    internal sealed class TeamView
    {
        /// <summary>
        /// State is the filtered row state; VisBits, SeeAll and Fog are the visibility used by
        /// _build_frames.
        /// </summary>
        public ViewState State;
        public long VisBits;
        public bool SeeAll;
        public FogGrid Fog;
        public long BuiltTick = -1;
        public readonly List<int> Buildings = new List<int>();
    }

    // per-slot baselines: ack, ring of sent states, building signatures, view rect
    internal sealed class SlotState
    {
        /// <summary>
        /// ForceKeyframe is set by reset_slot; NearCount paces near versus far frames.
        /// </summary>
        public bool ForceKeyframe;
        public bool HasView;
        public Rect2 ViewRect;
        public long NearCount;
        public readonly List<ViewState> Ring = new List<ViewState>();
        public long AckedTick = -1;
        public readonly OrderedDictionary<long, long> BuildingSigs = new OrderedDictionary<long, long>();
    }

    /// <summary>
    /// Scratch for one build; every field is overwritten by _context before use.
    /// </summary>
    internal sealed class BuildContext
    {
        public long Slot;
        public long View;
        public TeamView Shared;
        public SlotState SlotData;
        public bool Reset;
        public ViewState Baseline;
        public bool Near;
        public Rect2 ViewRect;
        public (long, long, long, long) EncodeKey;
        public ViewState Current;
        public bool IsNearFrame;
        public int EncOffset;
        public int EncLength;
        public byte[] Bytes;
        public byte[] Head;
    }
}
