using Godot;
using GArr = Quavira.Sim.Godot.GdArray;
using GDic = Quavira.Sim.Godot.GdDict;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using Quavira.Sim;
using Quavira.Sim.Shared;
using Quavira.Sim.Sim;
using static Quavira.Sim.Godot.G;
using Quavira.Sim.Godot;

namespace Quavira.Client;

/// <summary>
/// The host's world, OFF the main thread: the confirmed spine, prediction,
/// per-delivery events and the per-AI snapshot feed all run here, so stepping,
/// cloning and snapshot building stay off Godot's process callback.
/// </summary>
[GlobalClass]
public partial class LocalSimHost : RefCounted
{
    GDic _setup = new();
    long _slot = -1, _team = -1, _hashEvery = 10;
    bool _predict;
    SimWorld _w, _p;
    SnapshotBuilder _bw, _bp, _ba;
    readonly WorldState.Recycler _pBuf = new();
    string _setupHash = "";       // set at start

    // ---- shared with main under _lock ----
    readonly object _lock = new();
    readonly SortedDictionary<long, GArr> _frames = new();      // only t > confirmed
    readonly List<(Int64 seq, Int64 tt, GArr cmds)> _locals = new();  // unconfirmed intents
    long _localsMinTt = long.MaxValue;   // min tt of locals pushed since the last prediction pass
    readonly Queue<Action> _jobs = new();        // ai/state/load requests
    readonly HashSet<Int64> _aiSlots = new();
    readonly ConcurrentQueue<Godot.Collections.Dictionary> _out = new();
    readonly AutoResetEvent _wake = new(false);
    long _display;
    Thread _thr;
    volatile bool _stop, _ended, _showNow;
    long _confirmed;
    long _shown = -1, _showEvery = 1;
    Godot.Collections.Dictionary _static = new();

    // ---- owned ----
    readonly Dictionary<long, GArr> _pApplied = new();
    readonly Dictionary<long, HashSet<ulong>> _evSigs = new();
    readonly Dictionary<string, long> _prof = new();
    long _pSeqMax = -1;        // max seq ever folded into _p
    bool _decode = true;
    readonly GDic _decStates = new();   // t → dyn_state, host-side
    public Int64 SlowSteps = 0, PredErrors = 0;
    public Int64 StepCount = 0, StepUsec = 0, StepMaxUsec = 0, PredSteps = 0;
    public Int64 Rollbacks = 0, CloneUsec = 0, CloneMaxUsec = 0, SnapUsec = 0, Snaps = 0;
    public static bool FreshClone =
        System.Environment.GetEnvironmentVariable("WW_CLONE_FRESH") == "1";
    public Int64 ResimUsec = 0, Deferred = 0, CloneAlloc = 0, WorkAlloc = 0;
    public static Int64 RollbackGapFactor = 4, RollbackGapMaxMs = 300;
    bool _pendingMismatch = false;
    GArr _inject;
    Int64 _nextRollbackTs = 0;
    static LocalSimHost() => System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;
    public Int64 BusyUsec = 0;   // worker time inside Work()
    bool _decodeCheck = false;
    Int64 _decLatest = 0;
    int[] _fogVis;
    byte[] _fogExp, _fogBytes;

    public string setup_hash() => _setupHash;
    public Int64 confirmed_tick() => Volatile.Read(ref _confirmed);
    public Int64 shown_tick() => Volatile.Read(ref _shown);
    public bool is_ended() => _ended;
    public Int64 tick_rate() => _w?.tick_rate ?? 10;
    public void set_rollback_budget(Int64 factor, Int64 maxMs) { RollbackGapFactor = factor; RollbackGapMaxMs = maxMs; }
    /// <summary>
    /// The show stride is clamped to 1–10 ticks.
    /// </summary>
    public void set_show_every(Int64 n) => Volatile.Write(ref _showEvery, System.Math.Clamp(n, 1L, 10L));

    // ─── lifecycle ───
    public string start(Godot.Collections.Dictionary setup, Int64 slot, Int64 team, Int64 hashEvery, bool predict, bool threaded = true)
    {
        _setup = (GDic)SimBridge.ToSim(setup);
        if (threaded) System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;
        // Hash reports need a stride of at least 1, because the tick is taken modulo it.
        _slot = slot; _team = team; _hashEvery = System.Math.Max(hashEvery, 1);
        _predict = predict;
        var (w, err) = LockstepSetup.build_world(SimBridge.Data(), _setup);
        if (w == null) return err == "" ? "setup" : err;
        Adopt(w);
        _setupHash = w.state_hash();
        var players = new GArr();
        foreach (var pl in w.players) players.Add(new GDic { { "slot", pl.slot }, { "team", pl.team }, { "name", pl.display_name },
            { "house", pl.house }, { "hero", pl.hero } });
        _static = SimBridge.ToGodot(new GDic {
            { "players", players }, { "map_id", w.map.id }, { "mode", w.mode },
            { "choir_difficulty", w.choir_difficulty },
            { "dragon_schedule", w.air.schedule() }, { "tick_rate", w.tick_rate },
            { "winter_hardness", w.snow.hardness },
            { "diplomacy", w.versus.diplomacy.enabled },
            { "map_resources", w.map_resources }, { "crown_victory", w.crown_victory },
            { "coop_endless", w.coop_endless },
            { "coop_short_watch", w.coop_short_watch },
            { "basic_rules", w.basic_rules } }).AsGodotDictionary();
        if (threaded)
        {
            // The thread gets a 16 MiB stack, and as a background thread it does not keep the
            // process alive.
            _thr = new Thread(Loop, 16 << 20) { IsBackground = true, Name = "LocalSimHost",
                Priority = ThreadPriority.AboveNormal };
            _thr.Start();
            _wake.Set();
        }
        return "";
    }
    public Godot.Collections.Dictionary static_info() => _static;
    // Single-threaded mode: the host's loop body, driven by the caller, which
    // pays every step's CPU inside this one call.
    public void pump() { if (_thr == null && !_stop) Work(); }

    void Adopt(SimWorld w)
    {
        _w = w;
        _pBuf.Reset();
        _bw = new(w);
        _ba = new(w);
        _p = null; _bp = null;          // the display clone replaces it on demand
        _pApplied.Clear();
        _decStates.Clear(); _decLatest = 0; _fogBytes = null;   // model changed
        // The confirmed tick is published before frames are accepted, so push_frames filters
        // against the new world's tick.
        Volatile.Write(ref _confirmed, w.tick);    // before any push_frames
        // The horizon never goes backwards here, so events at ticks already delivered are not
        // replayed after a load; rebuild resets it to 0 first on purpose.
        _evHorizon = System.Math.Max(_evHorizon, w.tick);   // span load/rebuild gaps (monotonic)
    }

    public void close()
    {
        _stop = true; _wake.Set();
        _thr?.Join(2000); _thr = null;
    }

    // ─── main → host ───
    // Confirmed frames from t0 on; landed local seqs leave the prediction set.
    public void push_frames(Int64 t0, Godot.Collections.Array frames, Godot.Collections.Array landedSeqs)
    {
        lock (_lock)
        {
            for (int k = 0; k < frames.Count; k++)
            { var t = t0 + k; if (t > _confirmed && !_frames.ContainsKey(t)) _frames[t] = (GArr)SimBridge.ToSim(frames[k]); }
            if (landedSeqs.Count > 0)
            {
                var seqs = new HashSet<Int64>();
                foreach (var s in landedSeqs) seqs.Add(s.AsInt64());
                _locals.RemoveAll(l => seqs.Contains(l.seq));
            }
        }
        _wake.Set();
    }
    public void push_local(Int64 seq, Int64 tt, Godot.Collections.Array cmds)
    {
        if (!_predict) return;
        var clean = new GArr();
        var maxU = G.I(G.D(SimBridge.Data().rules["net"])["max_units_per_cmd"]);
        foreach (var r in (GArr)SimBridge.ToSim(cmds))
        {
            var c = SimCommands.canonicalize(r, maxU);
            if (!c.Has("_err")) clean.Add(c);
        }
        lock (_lock) { _locals.Add((seq, tt, clean)); _localsMinTt = System.Math.Min(_localsMinTt, tt); }
        _showNow = true;
        _wake.Set();
    }
    /// <summary>
    /// Only an actual change of display tick wakes the thread.
    /// </summary>
    public void set_display(Int64 tick) { bool n; lock (_lock) { n = tick != _display; _display = tick; } if (n) _wake.Set(); }
    public Int64 newest_frame() { lock (_lock) return _frames.Count > 0 ? _frames.Keys.Max() : Volatile.Read(ref _confirmed); }
    public void set_ai_slots(Godot.Collections.Array slots) { lock (_lock) { _aiSlots.Clear(); foreach (var s in slots) _aiSlots.Add(s.AsInt64()); } }
    public void feed_ai(Int64 slot) => Job(() =>
    {
        var snap = _ba.build_for(slot).ToArray();
        _ba.ack(slot, _w.tick);
        Emit(new Godot.Collections.Dictionary { { "k", "ai_snap" }, { "slot", slot }, { "t", _w.tick }, { "snap", snap } });
    });
    // Replay-seek backwards: the next feed_ai for this slot sends a full baseline
    // rather than a diff. Call before feed_ai.
    public void reset_ai_slot(Int64 slot) => Job(() => { _ba.reset_slot(slot); });
    public void request_state(long id) => Job(() =>
    {
        var sw = Stopwatch.StartNew();
        var bytes = WorldState.save(_w);
        Emit(new Godot.Collections.Dictionary { { "k", "state" }, { "id", id }, { "tick", _w.tick }, { "hash", _w.state_hash() },
            { "bytes", bytes }, { "usec", (long)(sw.Elapsed.TotalMilliseconds * 1000) } });
    });
    // Host → main: "loaded" with an empty err on success; on failure the world
    // is left as it was and err names the cause.
    public void load_state(byte[] bytes, Int64 tick, string hash) => Job(() =>
    {
        var sw = Stopwatch.StartNew();
        var (fresh, berr) = LockstepSetup.build_world(SimBridge.Data(), _setup);
        string err = berr; SimWorld w = null;
        if (fresh != null) { (w, err) = WorldState.load(fresh, bytes); }
        // A loaded world is rejected unless both its tick and its hash match the caller's, and the
        // current world stays in place.
        if (w != null && (w.tick != tick || w.state_hash() != hash)) { w = null; err = "hash"; }
        // Queued frames the loaded world already covers are dropped, so the advance loop resumes
        // at tick+1.
        if (w != null) { Adopt(w); lock (_lock) foreach (var k in _frames.Keys.Where(t => t <= w.tick).ToList()) _frames.Remove(k); }
        Emit(new Godot.Collections.Dictionary { { "k", "loaded" }, { "tick", w?.tick ?? -1 }, { "err", w == null ? (err == "" ? "load" : err) : "" },
            { "bytes", bytes.Length }, { "usec", (long)(sw.Elapsed.TotalMilliseconds * 1000) } });
    });
    public void resync() => Job(() =>
    {
        var w = _w;
        _p = null; _bp = null; _pApplied.Clear();
        _bw = new(w);       // force next send = full
        _decStates.Clear(); _decLatest = 0; _fogBytes = null;
        // Resync restarts event dedup at the current tick, so only events after the join point are
        // delivered.
        _evHorizon = w.tick; _evSigs.Clear();   // join point
        Volatile.Write(ref _shown, -1);
        _showNow = true;
        var evs = new GArr(); var nodes = new GArr();
        if (_slot >= 0 && _slot < w.players.Count)
            (evs, nodes) = SimResync.build(w, _slot);
        Emit(new Godot.Collections.Dictionary { { "k", "resync" }, { "t", w.tick }, { "evs", SimBridge.ToGodot(evs) }, { "nodes", SimBridge.ToGodot(nodes) } });
    });
    // Rebuild the world from its start: re-simulating forward from scratch is the
    // only way to undo state that already stepped. Queued frames are dropped.
    public void rebuild() => Job(() =>
    {
        var (w, err) = LockstepSetup.build_world(SimBridge.Data(), _setup);
        if (w == null) return;
        // Clearing under the lock lets main's re-pushed frames from t=1 be accepted, because Adopt
        // then resets the confirmed tick.
        lock (_lock) { _frames.Clear(); }     // main re-applies every delivered frame from t=1
        _evHorizon = 0; _evSigs.Clear(); _ended = false;
        Adopt(w);
    });
    public void inject_desync() => Job(() =>  // dev shortcut — desync test
    {
        foreach (var pu in _w.units) if (pu.alive) { pu.hp -= 1.0; break; }
    });
    // dev shortcuts: debug_spawn/debug_ride run inside the sim thread.
    public void debug_spawn(Int64 slot, string key, double x, double z, double facing) => Job(() =>
    { var u = _w.spawn_unit(slot, key, new Vec2(x, z)); u.facing = facing; u.stance = 1; _p = null; });
    public void debug_ride(Int64 slot) => Job(() =>
    {
        var w = _w; SimUnit d = null;
        foreach (var u in w.air.air_units) if (u.alive && u.owner == slot && u.classes.Contains("house_dragon")) d = u;
        if (d == null) return;
        w.air.lair.info[d.id] = w.air.lair.new_record(w.air.lair.stages.Count - 1, w.tick);
        var hero = w.versus.heroes.rider_of(slot) ?? w.spawn_unit(slot, "hortmeister", d.pos);
        hero.pos = d.pos; hero.prev_pos = d.pos; hero.goal = d.pos;
        SimCommands.apply(w, slot, SimCommands.canonicalize(new GDic { { "t", "rider" }, { "a", 1L } }, 200));
        _p = null;
    });
    void Job(Action a) { lock (_lock) _jobs.Enqueue(a); _wake.Set(); }

    // ─── host → main ───
    public Godot.Collections.Array poll()
    {
        var r = new Godot.Collections.Array();
        while (_out.TryDequeue(out var d)) r.Add(d);
        return r;
    }
    public Godot.Collections.Dictionary stats() => new() { { "steps", StepCount },
        { "step_avg_ms", StepCount > 0 ? StepUsec / 1000.0 / StepCount : 0.0 }, { "step_max_ms", StepMaxUsec / 1000.0 },
        { "pred_steps", PredSteps }, { "rollbacks", Rollbacks },
        { "clone_avg_ms", Rollbacks > 0 ? CloneUsec / 1000.0 / Rollbacks : 0.0 }, { "clone_max_ms", CloneMaxUsec / 1000.0 },
        { "snap_avg_ms", Snaps > 0 ? SnapUsec / 1000.0 / Snaps : 0.0 },
        { "confirmed", confirmed_tick() }, { "shown", shown_tick() },
        { "gc0", System.GC.CollectionCount(0) }, { "gc1", System.GC.CollectionCount(1) }, { "gc2", System.GC.CollectionCount(2) },
        { "gc_pause_ms", System.GC.GetTotalPauseDuration().TotalMilliseconds }, { "heap_mb", System.GC.GetTotalMemory(false) / 1048576.0 }, { "step_over_20ms", SlowSteps },
        { "busy_ms", BusyUsec / 1000.0 }, { "resim_ms", ResimUsec / 1000.0 }, { "rb_deferred", Deferred },
        { "clone_alloc_kb", Rollbacks > 0 ? (double)CloneAlloc / 1024 / Rollbacks : 0.0 }, { "sim_alloc_mb", WorkAlloc / 1048576.0 },
        { "prof_ms", ProfMs() } };
    Godot.Collections.Dictionary ProfMs() { var d = new Godot.Collections.Dictionary(); foreach (var kv in _prof.ToArray()) d[kv.Key] = StepCount > 0 ? kv.Value / 1000.0 / StepCount : 0.0; return d; }

    void Emit(Godot.Collections.Dictionary d) => _out.Enqueue(d);

    // ─── the thread ───
    // Runs above normal priority so the per-tick work does not wait behind
    // render and main-thread work.
    void Loop()
    {
        while (!_stop)
        {
            // The 50 ms timeout makes the loop check _stop and run Work even if no wake signal
            // arrives.
            _wake.WaitOne(50);
            if (_stop) break;
            try { Work(); }
            catch (Exception e)
            {
                Emit(new Godot.Collections.Dictionary { { "k", "error" }, { "msg", e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace } });
                // A throw from the confirmed path leaves the world in an unknown state, so the
                // loop stops for good after reporting it.
                _stop = true;     // dead sim: stop stepping
            }
        }
    }
    void Work()
    {
        var t0 = Stopwatch.GetTimestamp(); var a0 = GC.GetAllocatedBytesForCurrentThread();
        try { WorkInner(); } finally { BusyUsec += (long)Stopwatch.GetElapsedTime(t0).TotalMicroseconds; WorkAlloc += GC.GetAllocatedBytesForCurrentThread() - a0; }
    }
    void WorkInner()
    {
        // 1. jobs (ai snapshots, state save/load, debug commands)
        List<Action> jobs;
        // Jobs are copied out under the lock and run outside it, so a job may enqueue further jobs
        // or take the lock without deadlocking.
        lock (_lock) { jobs = _jobs.ToList(); _jobs.Clear(); }
        foreach (var a in jobs) a();

        var w = _w;
        var evs = new Godot.Collections.Array();           // → main: confirmed FX (spine path)
        var nodes = new Godot.Collections.Array();
        bool mismatch = false;

        // 2. CONFIRMED advance — as many frames as are available while predicting;
        //    without prediction, step only up to what main asked to have shown.
        while (!_ended)
        {
            GArr frame;
            long disp;
            // Frames must arrive contiguously. A gap at w.tick+1 stops the advance even if later
            // frames are queued.
            lock (_lock) { _frames.TryGetValue(w.tick + 1, out frame); disp = _display; }
            // Without prediction the confirmed world never runs past the tick main asked to show.
            // With prediction every available frame is consumed.
            if (frame == null || (!_predict && w.tick >= disp)) break;   // throttle gate
            lock (_lock) _frames.Remove(w.tick + 1);

            // match against what the prediction applied for THIS tick — taken
            // unconditionally, so a matched tick can't leave a stale entry that a
            // later tick would falsely match.
            if (_predict && !mismatch)
            {
                // A mismatch is also declared when the branch never reached this tick, or when
                // nothing was recorded for it; a null record only matches an empty frame.
                if (_p == null || w.tick + 1 > _p.tick
                    || !SameCmds(_pApplied.GetValueOrDefault(w.tick + 1), frame))
                    mismatch = true;      // includes "no branch was held"
            }
            // The record is removed even after a mismatch is found, so _pApplied never holds
            // entries at or below the confirmed tick.
            _pApplied.Remove(w.tick + 1);

            foreach (GArr pair in frame) w.queue_command(G.I(pair[0]), (GDic)pair[1]);
            var _ws = Stopwatch.GetTimestamp(); w.step(); var us = (long)Stopwatch.GetElapsedTime(_ws).TotalMicroseconds;
            StepCount++; StepUsec += us; StepMaxUsec = Math.Max(StepMaxUsec, us);
            if (us > 20_000) SlowSteps++;
            foreach (var kv in w.profile) _prof[Quavira.Sim.Godot.Variant.S(kv.Key)] = _prof.GetValueOrDefault(Quavira.Sim.Godot.Variant.S(kv.Key)) + Quavira.Sim.Godot.Variant.Int(kv.Value);
            Volatile.Write(ref _confirmed, w.tick);

            AfterConfirmedStep(w, evs, nodes);
        }

        // 3. PREDICTION: rebuild one branch from the confirmed state up to what
        //    main needs: max(display_tick, confirmed).
        if (_predict && !_ended)
        {
            long want, localTt;
            lock (_lock) { want = Math.Max(_display, w.tick); localTt = _localsMinTt; _localsMinTt = long.MaxValue; }
            // roll back only when a frame mismatched, the branch fell behind, or a
            // local this branch never folded is due.
            _pendingMismatch |= mismatch || (_p != null && !(_p.tick > w.tick));
            // rollback gap: an expensive re-simulation earns a longer pause before the next one.
            long needT = 0;
            // A local is stale when its target tick is at or below the branch's tick (or the next
            // confirmed tick), so the branch already stepped past it without folding it. Example:
            // branch at 40, confirmed 35, local tt 38 gives 38 <= 40, so it is stale.
            bool stale = _p != null && !(localTt > Math.Max(_p.tick, w.tick + 1));  // a local this branch never folded
            bool gapOk = Stopwatch.GetTimestamp() >= _nextRollbackTs;
            // Roll back when there is no branch yet, or when a stale local or a held mismatch is
            // pending and the gap since the last rollback has passed. The non-short-circuit | and
            // & make no difference here; every operand is a plain bool.
            if (_p == null || (((stale) | _pendingMismatch) & gapOk))
            {
                _pendingMismatch = false;
                var t0r = Stopwatch.GetTimestamp(); needT = t0r;
                var alloc0 = GC.GetAllocatedBytesForCurrentThread();
                _p = FreshClone ? WorldState.clone(w) : WorldState.clone_into(w, _pBuf);
                CloneAlloc += GC.GetAllocatedBytesForCurrentThread() - alloc0;
                var us = (long)Stopwatch.GetElapsedTime(t0r).TotalMicroseconds;
                Rollbacks++; CloneUsec += us; CloneMaxUsec = Math.Max(CloneMaxUsec, us);
                _pApplied.Clear();
                _inject = null;
                // The snapshot builder is reused, and its world is swapped to the new branch.
                if (_bp == null) _bp = new(_p); else _bp.w = _p;  // recycle the builder for the new branch
                // Every local present at clone time counts as folded: LocalsFor replays it by tt
                // while the branch re-simulates, so the stale path must not inject it again.
                lock (_lock) foreach (var l in _locals) _pSeqMax = Math.Max(_pSeqMax, l.seq);
            }
            else
            {
                if (mismatch || stale) Deferred++;   // rollback held back by the gap
                // locals the branch has already passed are injected into its next
                // predicted frame instead.
                if (stale)
                {
                    _inject ??= new();
                    var pt = _p.tick;
                    // Only seqs above _pSeqMax are new to this branch. Those whose tt is already
                    // passed are queued for injection, and every seen seq raises _pSeqMax so none
                    // is injected twice.
                    lock (_lock) foreach (var l in _locals) { var sq = l.seq; var tt = l.tt; var cs = l.cmds; if (sq > _pSeqMax) { if (tt <= pt) foreach (var c in cs) _inject.Add(GArr.Of(_slot, c)); _pSeqMax = Math.Max(_pSeqMax, sq); } }
                    _pendingMismatch = true;     // roll back once the gap allows
                }
            }
            try
            {
                while (_p.tick < want && !_p.finished)
                {
                    var frame = LocalsFor(_p.tick + 1, w.tick);
                    if (_inject != null) { foreach (var c in _inject) frame.Add(c); _inject = null; }
                    _pApplied[_p.tick + 1] = frame;
                    foreach (GArr pair in frame) _p.queue_command(G.I(pair[0]), (GDic)pair[1]);
                    _p.step();
                    PredSteps++;
                    var msgs = new GArr();
                    foreach (GDic e in _p.take_events()) if (Routed(e, _slot, _team)) msgs.Add(e["msg"]);
                    DeliverEvents(msgs, _p.tick, true, evs);
                }
                // Events from the final predicted step are still pending after the loop and are
                // discarded.
                _p.take_events(); // drop leftover events
                // The next rollback waits for the elapsed clone+resim time times
                // RollbackGapFactor, capped at RollbackGapMaxMs. Example: a 20 ms rollback with
                // factor 4 waits 80 ms; a 100 ms rollback waits 300 ms, not 400.
                if (needT > 0) { var now = Stopwatch.GetTimestamp(); var d = now - needT; _nextRollbackTs = now + Math.Min(d * RollbackGapFactor, Stopwatch.Frequency * RollbackGapMaxMs / 1000); ResimUsec += (long)Stopwatch.GetElapsedTime(needT).TotalMicroseconds; }   // clone + re-simulation time of this rollback
                Show(_p, _bp, evs, nodes);
            }
            catch (Exception e)
            {
                PredErrors++;
                // Only the first three failures are reported, so a failing branch cannot flood
                // main with warnings.
                if (PredErrors <= 3) Emit(new Godot.Collections.Dictionary { { "k", "warn" }, { "msg", "prediction: " + e.GetType().Name + ": " + e.Message } });
                // Prediction failures are not fatal. The branch is dropped and recloned from the
                // confirmed world on the next pass.
                _p = null;     // rebuilt from the confirmed state next pass
                // When the prediction throws before Show, the gathered confirmed events are still
                // sent, tagged with the last shown tick.
                if (evs.Count > 0 || nodes.Count > 0) Emit(new Godot.Collections.Dictionary { { "k", "tick" }, { "t", Volatile.Read(ref _shown) }, { "evs", evs }, { "nodes", nodes } });
            }
        }
        else if (!_ended)
        {
            Show(w, _bw, evs, nodes);
        }
    }

    // Confirmed-step events for THIS host's players (AI + local), with the dedup
    // ring fed from this same stream.
    void AfterConfirmedStep(SimWorld w, Godot.Collections.Array evs, Godot.Collections.Array nodes)
    {
        var confEvs = w.take_events();
        if (w.tick % _hashEvery == 0)
            Emit(new Godot.Collections.Dictionary { { "k", "hash" }, { "t", w.tick }, { "h", w.state_hash() }, { "parts", SimBridge.ToGodot(LockstepDiag.parts(w)) } });
        long[] ai;
        lock (_lock) ai = _aiSlots.ToArray();
        var teamNodes = new Dictionary<Int64, GArr>();
        GArr NodesOf(long team)
        {
            // Node updates are built once per team and shared by every AI and the local player on
            // that team.
            if (!teamNodes.TryGetValue(team, out var n)) teamNodes[team] = n = _bw.node_updates_for(team);
            return n;
        }
        foreach (var s in ai)
        {
            if (s < 0 || s >= w.players.Count) continue;
            var t = w.players[(int)s].team;
            var msgs = new GArr();
            foreach (GDic e in confEvs) if (Routed(e, s, t)) msgs.Add(e["msg"]);
            Emit(new Godot.Collections.Dictionary { { "k", "ai" }, { "slot", s }, { "t", w.tick }, { "evs", SimBridge.ToGodot(msgs) },
                { "nodes", SimBridge.ToGodot(NodesOf(t)) } });
        }
        if (_slot >= 0)
        {
            // this player's team node updates ride with the confirmed events
            var nn = NodesOf(_team);
            if (nn.Count > 0) { var vg = SimBridge.ToGodot(nn); foreach (var v in vg.AsGodotArray()) nodes.Add(v); }
            var msgs = new GArr();
            foreach (GDic e in confEvs) if (Routed(e, _slot, _team)) msgs.Add(e["msg"]);
            DeliverEvents(msgs, w.tick, false, evs);
        }
        if (w.finished && !_ended)
        {
            _ended = true;
            // The final state is shown at once, since once the match has ended neither the
            // prediction pass nor the trailing show runs.
            Show(w, _bw, evs, nodes);
            Emit(new Godot.Collections.Dictionary { { "k", "end" }, { "info", SimBridge.ToGodot(EndInfo(w)) } });
        }
    }

    static bool Routed(GDic e, long slot, long team)
    {
        var es = G.I(e["slot"]); var et = G.I(e["team"]);
        // An event goes to its own slot, or, when it is not slot-addressed, to everyone (team -1)
        // or to the given team.
        return (es == -1 && (et == -1 || et == team)) || es == slot;
    }

    // ─── prediction-visible events: predicted ticks are delivered immediately and
    // each event's signature (FNV-1a over the encoded variant) is remembered per
    // tick. When that tick confirms, an event already shown from the prediction is
    // suppressed; confirmed ticks past the horizon are delivered as they come. ───
    long _evHorizon = 0;
    void DeliverEvents(GArr msgs, long tick, bool predicted, Godot.Collections.Array evs)
    {
        if (predicted)
        {
            // Ticks at or below the horizon were already delivered, either predicted by an earlier
            // branch or confirmed, so a re-simulated branch does not repeat their events.
            if (tick <= _evHorizon) return;
            var sigs = new HashSet<ulong>();
            // Spectators (_slot < 0) still record an empty signature set and advance the horizon,
            // but they get no predicted events.
            foreach (var e in msgs) { if (_slot < 0) break; sigs.Add(Sig(e)); evs.Add(SimBridge.ToGodot(e)); }
            _evSigs[tick] = sigs; _evHorizon = tick;
        }
        else
        {
            // first delivery on this host (prediction off, or beyond what was predicted)
            if (!_predict || tick > _evHorizon) { foreach (var e in msgs) evs.Add(SimBridge.ToGodot(e)); _evHorizon = Math.Max(_evHorizon, tick); return; }
            // The signature set is removed as the tick confirms, so _evSigs only holds
            // predicted-but-unconfirmed ticks.
            _evSigs.Remove(tick, out var had);
            // An event already shown from prediction is suppressed. Confirmed events the
            // prediction lacked are delivered, but predicted events that never happened are not
            // taken back.
            foreach (var e in msgs) if (had == null || !had.Contains(Sig(e))) evs.Add(SimBridge.ToGodot(e));
        }
    }
    // Stable, content-addressed signature: FNV-1a over the canonical encoded
    // variant. Same event content → same bytes (codec invariant).
    static ulong Sig(object m)
    {
        const ulong FNV = 14695981039346656037UL;
        var h = FNV;
        // FNV-1a 64-bit uses the standard offset basis and prime, xor-ing each byte before the
        // multiply.
        foreach (var b in VariantCodec.Encode(m)) h = (h ^ b) * 1099511628211UL;
        return h;
    }
    GArr LocalsFor(Int64 t, Int64 confirmed)
    {
        var rows = new GArr();
        lock (_lock)
            foreach (var l in _locals)
            {
                var tt = l.tt; var cmds = l.cmds;
                // Locals whose tt is already at or below the confirmed tick go into the first
                // predicted frame. Example: confirmed 50, local tt 48, so its commands are applied
                // at tick 51.
                if (tt == t || (tt <= confirmed && t == confirmed + 1))
                    foreach (var c in cmds) rows.Add(GArr.Of(_slot, c));
            }
        return rows;
    }
    static bool SameCmds(GArr a, GArr b)
    {
        // A tick the prediction never recorded matches only an empty confirmed frame. Otherwise
        // both frames are compared byte for byte through the codec.
        if (a == null) return b.Count == 0;
        if (a.Count != b.Count) return false;
        return a.Count == 0 || VariantCodec.Encode(a).AsSpan().SequenceEqual(VariantCodec.Encode(b));
    }

    // ─── snapshot for the local view ───
    // A snapshot goes out once the tick advanced by _showEvery (or when forced or
    // finished); pending events and nodes are sent with it or on their own.
    void Show(SimWorld w, SnapshotBuilder b, Godot.Collections.Array evs, Godot.Collections.Array nodes)
    {
        var t = w.tick;
        if (_slot < 0) return;   // spectators receive events but never a moving view
        var shown = new Godot.Collections.Dictionary { { "k", "tick" }, { "t", t }, { "evs", evs }, { "nodes", nodes } };
        var prev = Volatile.Read(ref _shown);
        // Build a snapshot only for a tick newer than the last one shown, and only once it is
        // _showEvery ticks ahead, unless it is the first, forced or final. Example: shown 30,
        // every 3, so tick 32 waits and tick 33 builds.
        if (t > prev && (prev < 0 || t - prev >= Volatile.Read(ref _showEvery) || _showNow || w.finished))
        {
            _showNow = false;
            var sw = Stopwatch.StartNew();
            var snap = b.build_for(_slot).ToArray();
            b.ack(_slot, t);
            if (_decode)
            {
                var d = Decode(snap);
                if (d != null)
                {
                    // fog bytes are built here as well, except for observer views
                    var fog = b.view_of(_slot) != -1000 ? FogOf(w) : null;
                    if (fog != null) d["fog_ext"] = fog;
                    shown["snap"] = d;
                    if (_decodeCheck) shown["snap_bytes"] = snap;   // self-test asserts equality
                }
            }
            else shown["snap"] = snap;
            SnapUsec += (long)sw.Elapsed.TotalMicroseconds; Snaps++;
            Volatile.Write(ref _shown, t);
        }
        // Events and nodes are emitted even without a snapshot, so confirmed FX are never held
        // back by the show throttle.
        if (shown.ContainsKey("snap") || evs.Count > 0 || nodes.Count > 0) Emit(shown);
    }

    public void set_decode(bool on, bool check = false) { _decode = on; _decodeCheck = check; }
    // Decode + prune the host-side dyn_state map, so main receives the decoded
    // snapshot instead of walking the bytes itself.
    Godot.Collections.Dictionary Decode(byte[] bytes)
    {
        var d = Protocol.decode_snapshot(bytes, _decStates);
        if (d.IsEmpty || d.Has("error")) return null;
        var t = G.I(d["tick"]);
        _decStates[t] = d["dyn_state"];
        // Decoded dyn_state is kept for 64 ticks behind the newest one, since later snapshots
        // decode against it. Example: latest 200 prunes keys below 136.
        if (t > _decLatest) { _decLatest = t; foreach (var k in _decStates.Keys())
                if (G.I(k) < _decLatest - 64) _decStates.Erase(k); }
        d.Erase("dyn_state"); d.Erase("baseline");
        return ToGodotDict(d);
    }
    static Godot.Collections.Dictionary ToGodotDict(GDic d)
    {
        var o = new Godot.Collections.Dictionary();
        foreach (var k in d) o[ToGodotKey(k.Key)] = ToGodotValue(k.Value);
        return o;
    }
    // Typed boundary keys (Int64/string): a wire dict's keys are ints or strings;
    // anything else goes through SimBridge.
    static Godot.Variant ToGodotKey(object k) => k is string s ? (Godot.Variant)s : k is long n ? (Godot.Variant)n : SimBridge.ToGodot(k);
    // Faster than SimBridge.ToGodot for decoded snapshots: no Dictionary/List
    // round-trip. Vec2 arrays normalize to native PackedVector2Array.
    static Godot.Variant ToGodotValue(object v)
    {
        switch (v)
        {
            case null: return default;
            case Int64 n: return n;
            case double d: return d;
            case bool b: return b;
            case string s: return s;
            case System.Collections.Generic.List<Int32> a32: return a32.ToArray();
            case System.Collections.Generic.List<byte> ab: return ab.ToArray();
            case System.Collections.Generic.List<float> af: return af.ToArray();
            case System.Collections.Generic.List<Quavira.Sim.Godot.Vec2> vs:
                var va = new Godot.Vector2[vs.Count];
                for (int i = 0; i < va.Length; i++) va[i] = new Godot.Vector2(vs[i].fx, vs[i].fy);
                return va;
            case GArr a:
                var arr = new Godot.Collections.Array();
                foreach (var e in a) arr.Add(ToGodotValue(e));
                return arr;
            case GDic g: return ToGodotDict(g);
            default: return SimBridge.ToGodot(v);
        }
    }
    // Fog bytes for main: 0 unseen / 110 explored / 255 visible.
    Godot.Collections.Dictionary FogOf(SimWorld w)
    {
        var t = _team;
        if (!w.fogs.Has(t) || !w.team_bit.Has(t)) return new Godot.Collections.Dictionary();
        var fog = (FogGrid)w.fogs[t];
        // The mask covers the team's own vision bit plus any allied bits granted by diplomacy.
        long tb = 1L << (int)G.I(w.team_bit[t]);
        if (w.versus?.diplomacy != null) tb |= w.versus.diplomacy.vision_bits(t);
        int n = (int)(fog.w * fog.h);
        var vb = w.vis_bits;
        if (vb.Count < n) return new Godot.Collections.Dictionary();
        // A size change, or the first call, reallocates every buffer and forces a send, since the
        // old contents no longer describe this grid.
        bool resized = _fogBytes == null || _fogBytes.Length != n;
        if (resized) { _fogVis = new int[n]; _fogExp = new byte[n]; _fogBytes = new byte[n]; }
        // Only ship when something changed (vision or a newly explored tile).
        bool diff = resized;
        var vis = _fogVis; var fexp = _fogExp; var bts = _fogBytes;
        for (int i = 0; i < n; i++)
        {
            bool cur = (vb[i] & tb) != 0;
            // Explored is sticky. A tile stays explored once it was seen here or the sim's own
            // grid marks it, even after vision leaves.
            byte e = (byte)((cur || fexp[i] == 1 || fog.explored[i] == 1) ? 1 : 0);
            byte bt = (byte)(cur ? 255 : (e == 1 ? 110 : 0));
            // Only changed tiles are rewritten, so the retained arrays double as the
            // previous-frame state for change detection.
            if (bt != bts[i] || e != fexp[i]) { diff = true; bts[i] = bt; fexp[i] = e; vis[i] = cur ? 1 : 0; }
        }
        // An empty dictionary means no change. Callers treat it as non-null and still attach it as
        // fog_ext.
        if (!diff) return new Godot.Collections.Dictionary();
        return new Godot.Collections.Dictionary { { "vis", _fogVis }, { "explored", _fogExp }, { "bytes", _fogBytes },
            { "w", fog.w }, { "h", fog.h } };
    }
    public static GDic EndInfoOf(SimWorld w) => EndInfo(w);
    static GDic EndInfo(SimWorld w)
    {
        var players = new GArr();
        foreach (var pl in w.players) players.Add(new GDic {
            { "slot", pl.slot }, { "team", pl.team }, { "name", pl.display_name }, { "house", pl.house }, { "hero", pl.hero },
            { "prestige", G.snappedf(pl.prestige, 0.01) }, { "defeated", pl.defeated }, { "stats", JsonStats(pl.stats) },
            { "timeline", pl.timeline }, { "placement", pl.placement }, { "eliminated_tick", pl.eliminated_tick },
            { "ai", "" }, { "ai_takeover", pl.ai_takeover } });
        var order = new GArr(); foreach (var t in w.elimination_order) order.Add(t);
        var info = new GDic {
            { "winner_team", w.winner_team }, { "reason", w.end_reason }, { "tick", w.tick },
            { "players", players }, { "mode", w.mode },
            { "elimination_order", order }, { "final_hash", w.state_hash() }, { "lockstep", true } };
        if (w.is_coop()) info["coop"] = w.coop_result();
        if (w.kings != null) info["kings_battle"] = w.kings.result();
        if (w.crown != null) info["crown_war"] = w.crown.result();
        return info;
    }
    public static GDic JsonStats(GDic stats)
    {
        var s = stats.Duplicate(true);
        foreach (var k in s.Keys())
            if (s[k] is double x) s[k] = G.snappedf(x, 0.01);
        if (s.Get("gathered", null) is GDic g)
            foreach (var k in g.Keys()) g[k] = G.roundi(Quavira.Sim.Godot.Variant.Float(g[k]));
        return s;
    }
}
