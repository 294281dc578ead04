/*
 * Runs a two-sided lane battle inside a SimWorld: the last two player slots act as kings that own
 * the marching troops, keeps, gates and towers, while each slot below them is a pilot given a
 * dragon. setup must run first, building keeps, lanes, gates, towers and kings from the map block
 * and config, then the pilots' dragons and progression. update then advances one tick through
 * waves, spawning, marching, lane fronts, towers, dragons, levels, combat and bot pilots. Lane
 * units are followed through Track records keyed by entity id, so deaths are found by lookup.
 * check_victory, result and hash_into read the counters these steps keep.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using Dictionary = Quavira.Sim.Godot.GdDict;
using Array = Quavira.Sim.Godot.GdArray;

// The crown war: two armies march along a few lanes toward each other's keep, each side's king holds its keep,
// and the players fly dragons over the battle. No hero is spawned in this mode.
namespace Quavira.Sim.Sim
{
    /// <summary>
    /// Implements IProgressionHost: the prog_* methods answer Progression's questions about a
    /// slot's dragon, home, lanes, free room and summon deployment, and _setup_progression hands
    /// this instance to the Progression it creates.
    /// </summary>
    public class CrownWar : IProgressionHost
    {
        /// <summary>
        /// Pilot.ai_state values. _ai_think counts each decision in ai_states at side * 3 + state,
        /// so a side 1 pilot choosing AI_DUEL bumps entry 5.
        /// </summary>
        public const long AI_LANE = 0, AI_RETREAT = 1, AI_DUEL = 2;
        /// <summary>
        /// Bounds in radians on breath and dive pitch. The pitch feeds the vertical part of the aim
        /// through DetMath.sin, so negative values aim below the dragon, and the range reaches
        /// further downward than upward.
        /// </summary>
        public const double BREATH_PITCH_MIN = -1.45;
        public const double BREATH_PITCH_MAX = 0.6;
        /// <summary>
        /// Kinds of scripted move stored in Pilot.mv. While it is not MV_NONE, _update_motion
        /// overwrites the dragon's position, altitude and facing every tick.
        /// </summary>
        public const long MV_NONE = 0, MV_DIVE = 1, MV_RECOVER = 2, MV_TUMBLE = 3;
        public const string MODE = "crown_war";
        public const long SIDE_A = 0, SIDE_B = 1;
        /// <summary>
        /// Track roles. role_of yields only ROLE_TROOP or ROLE_RAM. Tracks carrying ROLE_KING or
        /// ROLE_GUARD would still be counted for losses, but they are never marched and never feed
        /// the lane fronts.
        /// </summary>
        public const long ROLE_TROOP = 0, ROLE_RAM = 1, ROLE_KING = 5, ROLE_GUARD = 4;

        public long[] ai_states = new long[6];
        /// <summary>
        /// Steer commands built by _ai_think during the pilot loop of _update_ai and issued only
        /// after that loop ends, so no bot's steer is sent before every bot of the tick has
        /// decided.
        /// </summary>
        readonly List<System.ValueTuple<SimUnit, Dictionary>> ai_steers = new List<System.ValueTuple<SimUnit, Dictionary>>();
        /// <summary>
        /// Running tallies bumped by order_dive, _ram, _dive_end, _update_combat and
        /// _update_breath. Nothing in this class reads them back, and hash_into leaves them out.
        /// </summary>
        public long breath_ticks = 0, breath_hits = 0, dives = 0, rams = 0, shocks = 0, overheats = 0;
        /// <summary>
        /// Damage actually removed by pilots, indexed by the attacking pilot's side and split in
        /// _deal by victim: pilots' dragons here, buildings in dealt_structures, every other entity
        /// in dealt_units.
        /// </summary>
        public double[] dealt_units = new double[2];
        public double[] dealt_dragons = new double[2];
        public double[] dealt_structures = new double[2];
        /// <summary>
        /// Dragons whose breath fires a cone this tick, queued by _update_breath while pilots are
        /// walked and drained at the end of _update_combat.
        /// </summary>
        readonly List<System.ValueTuple<Pilot, SimUnit>> breath_queue = new List<System.ValueTuple<Pilot, SimUnit>>();

        public SimWorld w = null;
        /// <summary>
        /// The mode's rules block from config(). Every tunable in this class is read from it, or
        /// from a sub-block, on each use, with the default written at the call site.
        /// </summary>
        public Dictionary cfg = new Dictionary();
        /// <summary>
        /// The last two player slots, fixed in the constructor; with_kings appends the two king
        /// entries last so that these match. Pilots occupy every slot below slot_a. With fewer than
        /// two players slot_a is negative and is_pilot accepts no slot.
        /// </summary>
        public long slot_a = -1, slot_b = -1;
        /// <summary>
        /// Entity ids of each side's keep and king. They stay 0 until _set_keep or _place_kings
        /// stores one, and check_victory only tests a king whose id was set.
        /// </summary>
        public long keep_a = 0, keep_b = 0;
        public long king_a = 0, king_b = 0;
        public List<Lane> lanes = new List<Lane>();
        /// <summary>
        /// One Track per spawned lane unit, keyed by entity id. _march sets id to -1 when the unit
        /// is gone and removes such entries on its once-a-second sweep.
        /// </summary>
        public List<Track> tracks = new List<Track>();
        /// <summary>
        /// Pending spawns, filled by _wave and drained a few per tick by _spawn_some. summons holds
        /// progression squads until the side's next wave picks them up.
        /// </summary>
        public List<SpawnReq> spawn_queue = new List<SpawnReq>();
        public List<SpawnReq> summons = new List<SpawnReq>();
        /// <summary>
        /// Every tower, plus with n = 3 every gate registered by _assign_gates. down is set once,
        /// by on_killed or by _update_towers, whichever sees the loss first.
        /// </summary>
        public List<Tower> towers = new List<Tower>();
        /// <summary>
        /// Fractional spawn carry per side, lane and unit key, so composition counts below one
        /// still produce units over several waves.
        /// </summary>
        public Dictionary acc = new Dictionary();
        public long next_wave = 0;
        public long waves_sent = 0;
        /// <summary>
        /// Per-side unit counts: _track raises spawned and alive, _march raises lost and lowers
        /// alive when a tracked body disappears, and _spawn_some checks alive against side_cap.
        /// </summary>
        public long[] spawned = new long[2];
        public long[] lost = new long[2];
        public long[] alive = new long[2];
        public long[] towers_lost = new long[2];
        /// <summary>
        /// Spawn requests thrown away because their side had reached side_cap.
        /// </summary>
        public long dropped = 0;
        public long peak_units = 0;
        public long _state_every = 10;
        /// <summary>
        /// In slot order, one per pilot slot, built by _setup_dragons. Many methods scan it
        /// linearly by slot.
        /// </summary>
        public List<Pilot> pilots = new List<Pilot>();
        public Dictionary raw_block = new Dictionary();
        /// <summary>
        /// Per-side roost and keep centre in world coordinates, set by _build_layout.
        /// </summary>
        public Vec2[] roost = new Vec2[2];
        public Vec2[] keep_pos = new Vec2[2];
        /// <summary>
        /// Ids of the guards spawned around each king. They get no Track, so they do not count
        /// toward alive or toward the fronts.
        /// </summary>
        public List<long> guards = new List<long>();

        public CrownWar(SimWorld world)
        {
            // Players must already be in w.players: the king slots are derived from the count here
            // and are not updated later.
            w = world;
            cfg = config(w.data);
            slot_b = w.players.Count - 1;
            slot_a = w.players.Count - 2;
            // A config period in seconds (default 1) turned into ticks with a floor of one, which
            // also keeps the modulo in update from dividing by zero. For example, 0.5 s at a
            // tick_rate of 20 broadcasts every 10 ticks.
            _state_every = G.maxi(G.I(G.F(cfg.get(ait.akl.aEm(), 1L)) * w.tick_rate), 1);
        }

        /// <summary>
        /// Matches the same key that config uses to find the mode's rules block.
        /// </summary>
        public static bool is_mode(string mode) { return mode == ait.akl.fc(); }
        public static Dictionary config(Quavira.Sim.Shared.GameData data) { return G.Dn(data.rules.get(ait.akl.fc(), new Dictionary())); }

        // The players' configs are capped and put on one of two sides, then the two king slots are appended,
        // each named and crowned from its side's config.
        public static Array with_kings(Quavira.Sim.Shared.GameData data, Array cfgs)
        {
            // Players past the cap (default 10) are dropped, and the kings then take the two slots
            // right after the players that were kept.
            Dictionary c = config(data);
            Array out_ = new Array();
            long cap = G.I(c.get(ait.akl.aEj(), 10L));
            string crown = G.S(c.get(ait.akl.aEK(), ait.akl.f()));
            for (int i = 0; i < cfgs.Count && i < cap; i++)
            {
                // Edits are made on a duplicate of each entry, leaving the caller's cfgs untouched
                // at the top level.
                Dictionary p = G.D(cfgs[i]).duplicate(false);
                // This is the same entry each king is given as its side index below. Clamping it
                // to 0..1 puts every player on one of the two sides.
                p[ait.akl.bp()] = G.clampi(G.I(p.get(ait.akl.bp(), 0L)), 0, 1);
                // The crown value is written into every player's entry only when the config sets
                // one other than the ait.akl.f() value.
                if (crown != ait.akl.f()) p[ait.akl.BU()] = crown;
                p[ait.akl.Er()] = ait.akl.f();
                p[ait.akl.aCL()] = ait.akl.f();
                out_.append(p);
            }
            Dictionary cult = G.Dn(c.get(ait.akl.aEk(), new Dictionary()));
            string[] roles = new string[]{ait.akl.dB(), ait.akl.db()};
            // Side 0's king is appended first. With 4 players kept, the kings land at slots 4 and
            // 5, which are Count - 2 and Count - 1: the slots the constructor gives to slot_a and
            // slot_b for a player list built in this order.
            for (long s = 0; s < 2; s++)
            {
                // Each king's name and house come from its side's block under the same config
                // entry that setup reads for display names, with a per-side default name.
                Dictionary pi = G.Dn(cult.get(roles[s], new Dictionary()));
                long slot = out_.Count;
                out_.append(new Dictionary{
                    {ait.akl.bP(), slot}, {ait.akl.bp(), s},
                    {ait.akl.aCK(), ait.akl.aEL() + roles[s]},
                    {ait.akl.l(), G.S(pi.get(ait.akl.l(), s == 0 ? ait.akl.aEM() : ait.akl.aEl()))},
                    {ait.akl.BU(), G.S(pi.get(ait.akl.BU(), ait.akl.f()))}, {ait.akl.Er(), ait.akl.f()}, {ait.akl.aCL(), ait.akl.f()}});
            }
            return out_;
        }

        /// <summary>
        /// Pilots fill slots 0 .. slot_a - 1, so their count equals slot_a.
        /// </summary>
        public long pilot_count() { return slot_a; }
        public bool is_pilot(long slot) { return slot >= 0 && slot < slot_a; }
        public bool is_king_slot(long slot) { return slot == slot_a || slot == slot_b; }
        public long king_slot(long side) { return side == 0 ? slot_a : slot_b; }

        public long side_of(long slot) {
            if (slot == slot_a) return 0;
            if (slot == slot_b) return 1;
            // Kings are matched by slot. A pilot goes to side 0 only when its team is 0; any other
            // team counts as side 1.
            if (is_pilot(slot)) return w.players[(int)slot].team == 0 ? 0 : 1;
            return -1;
        }
        public long team_size() {   // the larger side's pilot count: the size the config indexes progression by.
            long a = 0, b = 0;
            // For example, three pilots on team 0 and two on any other team give 3.
            for (long s = 0; s < pilot_count(); s++) { if (w.players[(int)s].team == 0) a += 1; else b += 1; }
            return G.maxi(a, b);
        }
        public double _f(Dictionary d, string k, double dflt) { return G.F(d.get(k, dflt)); }
        /// <summary>
        /// Seconds to ticks with a floor of one tick, so every delay in the mode lasts at least one
        /// tick; 0.01 s at tick_rate 20 still gives 1.
        /// </summary>
        public long ticks(double s) { return G.maxi(G.I(s * w.tick_rate), 1); }
        /// <summary>
        /// Match time in minutes as a fraction; tick 1800 at tick_rate 30 is minute 1.0. Respawn
        /// time, damage growth and phase choice all scale with it.
        /// </summary>
        public double minute() { return w.tick / (double)(w.tick_rate * 60); }

        // ---------------------------------------------------------------- lifecycle

        public string setup()
        {
            foreach (SimPlayer p in w.players) {
                p.hero = ait.akl.f();   // the crown war never spawns a hero.
                if (is_king_slot(p.slot))   // the king slot is named for the faction it leads.
                    p.display_name = G.S(G.Dn(G.Dn(cfg.get(ait.akl.aEk(), new Dictionary())).get(p.slot == slot_a ? ait.akl.dB() : ait.akl.db(), new Dictionary())).get(ait.akl.l(), p.display_name));
            }
            // _build_layout reports success with the ait.akl.f() value. Any other string aborts
            // setup before pilots get keeps, dragons or progression.
            string err = _build_layout(); if (err != ait.akl.f()) return err;

            // Keep ids only exist once the layout is built, so this step has to follow it.
            foreach (SimPlayer p in w.players) if (is_pilot(p.slot))
                p.keep_id = side_of(p.slot) == 0 ? keep_a : keep_b;
            // The first wave waits a configured delay (default 20 s), counted from tick 0.
            next_wave = ticks(_f(cfg, ait.akl.Xx(), 20.0));
            // Dragons come first because _setup_progression registers each entry of pilots, and
            // _setup_dragons is what builds that list.
            _setup_dragons();
            _setup_progression();
            return ait.akl.f();
        }

        public void update()
        {
            if (w.finished)
                return;
            // The queue is drained before a new wave is added, so a wave queued this tick starts
            // appearing on the next one.
            _spawn_some();
            if (w.tick >= next_wave)
            {
                // Both sides get the same wave tick. Side 0 is queued first, and _spawn_some
                // alternates sides so that this order does not favour it.
                _wave(0); _wave(1);
                waves_sent += 1;
                // The next wave is timed from now (default 30 s). The public message carries the
                // wave count and the current phase.
                next_wave = w.tick + ticks(_f(cfg, ait.akl.aEN(), 30.0));
                w.emit_public(new Dictionary{
                    {ait.akl.cX(), ait.akl.aEn()}, {ait.akl.af(), waves_sent}, {ait.akl.JV(), phase_index()}});
            }
            // The order is fixed: spawns come before marching, towers are marked down before the
            // dragons run, XP paid in _update_dragons is reported by _check_levels on the same
            // tick, breath and dives resolve before bots decide, and bot steers are sent last.
            _march();
            // Fronts are resampled every few seconds (default 2) rather than every tick.
            if (w.tick % ticks(_f(G.Dn(cfg.get(ait.akl.CP(), new Dictionary())), ait.akl.aEO(), 2.0)) == 0)
                _sample_front();
            _update_towers();
            _update_dragons();
            _check_levels();
            _update_combat();
            _update_ai();
            if (w.tick % _state_every == 0)
                w.emit_public(state_msg());
        }

        public long phase_index()
        {
            // Picks the highest index whose start minute has passed; starts of 0, 5 and 12 at
            // minute 7 give index 1. With no phases, or none started, the result is 0.
            Array phases = G.An(cfg.get(ait.akl.Sb(), new Array()));
            long i = 0;
            double t = minute();
            for (int k = 0; k < phases.Count; k++)
                if (_f(G.D(phases[k]), ait.akl.eW(), 0.0) <= t) i = k;
            return i;
        }

        public Dictionary composition()
        {
            Array phases = G.An(cfg.get(ait.akl.Sb(), new Array()));
            // Without phases a wave is empty, and only tower-fall troops and summons spawn.
            if (phases.is_empty())
                return new Dictionary();
            return G.Dn(G.D(phases[(int)phase_index()]).get(ait.akl.aS(), new Dictionary()));
        }

        /// <summary>
        /// Half the configured total (default 300), so 150 per side. The division truncates, so an
        /// odd total loses one.
        /// </summary>
        public long side_cap() { return G.I(cfg.get(ait.akl.aEo(), 300L)) / 2; }

        public static long role_of(string k) { return k == ait.akl.kr() ? ROLE_RAM : ROLE_TROOP; }

        // Every lane gets the phase's composition; fractions carry over between waves. Lanes where the enemy's
        // towers have fallen get extra troops, and queued summons for the lane join the wave.
        public void _wave(long side)
        {
            // Within a lane, k numbers the lane's whole wave in order (composition, then
            // tower-fall extras, then summons), and _lane_spawn turns it into a rank and file.
            Dictionary comp = composition();
            for (int lane = 0; lane < lanes.Count; lane++)
            {
                long k = 0;
                foreach (object kh in comp.keys()) {
                    string key = G.S(kh);
                    string acc_key = G.fmt(ait.akl.aEP(), new object[]{side, lane, key});
                    // Fractions carry over: a count of 2.5 per wave gives 2 units and keeps 0.5,
                    // then 3 units and keeps 0 on the next wave. The 1e-9 keeps a sum like
                    // 2.9999999 from losing a unit.
                    double total = G.F(acc.get(acc_key, 0.0)) + G.F(comp[kh]); long count = G.floori(total + 1e-9); acc[acc_key] = total - count;
                    for (long j = 0; j < count; j++) { spawn_queue.append(new SpawnReq(){side=side, lane=lane, key=key, role=role_of(key), k=k}); k += 1; }
                }
                Dictionary hw = G.Dn(cfg.get(ait.akl.XB(), new Dictionary()));
                long falls = 0; bool capital = false;
                // Only the enemy's fallen entries on this lane count. Each fallen tower (n of 1 or
                // 2) adds one share of the per-fall block, while a fallen gate (n of 3 or more)
                // enables the gate block once.
                foreach (Tower t in towers) if (t.side != side && t.down && t.lane == lane) {
                    if (t.n >= 3) capital = true; else falls += 1;
                }
                List<System.ValueTuple<string, double>> hwn = new List<System.ValueTuple<string, double>>();
                // Per-fall amounts are multiplied by falls, so two fallen towers double them. With
                // none fallen they become 0 and are skipped below.
                foreach (object o in G.Dn(hw.get(ait.akl.aEp(), new Dictionary())).keys()) hwn.Add(new System.ValueTuple<string, double>(G.S(o), G.F(G.Dn(hw[ait.akl.aEp()])[o]) * falls));
                if (capital) foreach (object o in G.Dn(hw.get(ait.akl.BL(), new Dictionary())).keys()) hwn.Add(new System.ValueTuple<string, double>(G.S(o), G.F(G.Dn(hw[ait.akl.BL()])[o])));
                foreach (System.ValueTuple<string, double> pr in hwn)
                {
                    if (pr.Item2 <= 0) continue;
                    // Uses a different key format from the composition carry, so the two kinds of
                    // fraction never mix.
                    string acc_hw = G.fmt(ait.akl.aEQ(), new object[]{side, lane, pr.Item1});
                    double tot = G.F(acc.get(acc_hw, 0.0)) + pr.Item2; long n = G.floori(tot + 1e-9); acc[acc_hw] = tot - n;
                    for (long j = 0; j < n; j++) { spawn_queue.append(new SpawnReq(){side=side, lane=lane, key=pr.Item1, role=role_of(pr.Item1), k=k}); k += 1; }
                }
                // Queued summons keep their summon id and join after the wave's troops, continuing
                // k so they stand in the ranks behind.
                for (int i = 0; i < summons.Count; i++) { SpawnReq s = summons[i]; if (s.side == side && s.lane == lane) { s.k = k; k += 1; spawn_queue.append(s); } }
            }
            // The side's summons are removed once every lane has taken its own. prog_deploy only
            // accepts lane indices that exist.
            summons = summons.filter(a => a.side != side);
        }

        public void _spawn_some()
        {
            // At least one and at most the configured count (default 6) per tick, and never more
            // than are queued.
            long cap = G.mini(G.maxi(G.I(cfg.get(ait.akl.aEq(), 6L)), 1), spawn_queue.Count);   // a few per tick.
            long drawn = 0;
            while (drawn < cap && spawn_queue.Count > 0)
            {
                int pick = 0;
                // The wanted side alternates with each draw and shifts with the tick and the wave
                // count. The first request of that side is taken, and if that side has none
                // queued, index 0 is taken instead. For example, tick 100 with 3 waves sent wants
                // side 1 first, then side 0.
                long want = (w.tick + drawn + waves_sent) % 2;
                for (int i = 0; i < spawn_queue.Count; i++) if (spawn_queue[i].side == want) { pick = i; break; }
                SpawnReq r = spawn_queue[pick];
                spawn_queue.RemoveAt(pick);
                drawn += 1;
                // Over the side cap the request is dropped. A summon is still reported to
                // progression, with null in place of a unit.
                if (alive[r.side] >= side_cap()) { dropped += 1; if (r.summon != 0) w.prog?.on_spawned(r.summon, null); continue; }
                // Lane units belong to the side's king slot, not to any pilot.
                SimUnit u = _spawn(king_slot(r.side), r.key, _lane_spawn(r.lane, r.side, r.k));
                if (r.summon != 0) w.prog?.on_spawned(r.summon, u);
                // A unit key that the data or the king's definitions do not know yields null, and
                // no Track is made, though a summon has already been reported above.
                if (u == null)
                    continue;
                _track(u, r.side, r.lane, r.role);
                // _track has just appended this unit's Track.
                Track t = tracks[tracks.Count - 1];
                w.ai.order_move(u, waypoint(r.lane, t.wp) + _jitter(u), true, 0.0);
            }
        }

        public SimUnit _spawn(long slot, string key, Vec2 at)
        {
            // Both the shared data and the spawning player's own definition must know the key.
            if (!w.data.units.has(key) || w.players[(int)slot].unit_def(key).is_empty())
                return null;
            SimUnit u = w.spawn_unit(slot, key, at);
            u.stance = 0;     // they advance on the orders we give, not by wandering off.
            return u;
        }

        public void _track(SimUnit u, long side, long lane, long role)
        {
            // Side 0 starts aiming at point 1 and side 1 at the second-to-last point, one step in
            // from the end it spawns at.
            Track t = new Track(){id=u.id, side=side, lane=lane, wp=(side == 0 ? 1 : (lanes[(int)lane].pts.Count - 2)), role=role};
            tracks.append(t);
            spawned[side] += 1;
            alive[side] += 1;
            // The peak number of tracked bodies on the field at once, reported by result().
            peak_units = G.maxi(peak_units, alive[0] + alive[1]);
        }

        // Fan a wave along the lane: five abreast across the road, each further rank a step back.
        public Vec2 _lane_spawn(long li, long side, long k)
        {
            Lane ln = lanes[(int)li];
            // _build_layout keeps only lanes with at least two points, so the second point from
            // either end always exists.
            Vec2 origin = side == 0 ? ln.pts[0] : ln.pts[ln.pts.Count - 1];
            Vec2 away = (side == 0 ? ln.pts[1] : ln.pts[ln.pts.Count - 2]) - origin;
            Vec2 fwd = away.normalized();
            Vec2 side_v = new Vec2(-fwd.y, fwd.x);
            // For example, k = 7 gives across 0 and rank 1 (k / 5 is integer division): the middle
            // of the road, one 1.8-unit step behind the lane end. k = 0 gives across -2, which is
            // 3.6 units to one side.
            double across = (k % 5) - 2.0;
            double rank = k / 5;
            return origin + side_v * (across * 1.8) + fwd * (-rank * 1.8);
        }

        /// <summary>
        /// Out-of-range indices clamp to the lane's ends.
        /// </summary>
        public Vec2 waypoint(long li, long wp) { Lane ln = lanes[(int)li]; return ln.pts[(int)G.clampi(wp, 0, ln.pts.Count - 1)]; }

        public Vec2 _jitter(SimUnit u)
        {
            double ang = (u.id * 2.399963) % (Math.PI * 2.0);   // golden angle: neighbours' slots never line up.
            // The distance from the target grows with id % 4: 1.0, 1.8, 2.6 or 3.4 units.
            double dist = 1.0 + (u.id % 4) * 0.8;
            return DetMath.dir(ang) * dist;
        }

        public void _march()
        {
            long phase = w.tick % w.tick_rate;   // bodies are re-read once a second, staggered by id.
            bool sweep = phase == 0;
            for (int i = 0; i < tracks.Count; i++)
            {
                Track t = tracks[i];
                // Each track is visited on the tick that matches id % tick_rate. On the sweep tick
                // (phase 0) every track is visited, so deaths are counted before the list is
                // filtered.
                if (t.id % w.tick_rate != phase && !sweep) continue;
                SimUnit u = w.entities.get(t.id, null) as SimUnit;
                if (u == null || !u.alive) {
                    // Setting id to -1 makes the loss count only once. The entry itself is removed
                    // at the next sweep.
                    if (t.id >= 0) { lost[t.side] += 1; alive[t.side] -= 1; t.id = -1; }
                    continue;
                }
                // On the sweep tick, only tracks of the current phase march; the rest were only
                // checked. Kings and guards are never marched.
                if (t.id % w.tick_rate != phase || t.role == ROLE_KING || t.role == ROLE_GUARD)
                    continue;
                _march_unit(u, t);
            }
            // Filtering waits for the sweep, so indices stay stable while the loop runs.
            if (sweep) tracks = tracks.filter(t => t.id >= 0);
        }

        public void _march_unit(SimUnit u, Track t)
        {
            // Garrisoned units, and units under orders 3 or 6, are left to those orders.
            if ((u.garrison_id != 0) || u.order == 3 || u.order == 6)
                return;
            Lane ln = lanes[(int)t.lane];
            long step = t.side == 0 ? 1 : -1;
            long toward = t.side == 0 ? (ln.pts.Count - 1) : 0;

            // An enemy tower or gate on this lane within the configured reach (default 22,
            // measured to its edge) takes precedence for units whose order is 0 or 2.
            SimBuilding tw = _tower_near(u.pos, 1 - t.side, t.lane, _f(cfg, ait.akl.aER(), 22.0));
            if (tw != null && (u.order == 0 || u.order == 2))
            {
                w.ai.order_attack(u, tw);
                return;
            }

            // A unit still under order 2 that has come within 6 units of its current waypoint is
            // sent to the next one without waiting to fall idle.
            if (u.order == 2 && t.wp != toward && u.pos.distance_to(waypoint(t.lane, t.wp)) < 6.0)
            {
                t.wp += step;   // swept past a waypoint without combat: press on.
                w.ai.order_move(u, waypoint(t.lane, t.wp) + _jitter(u), true, 0.0);
                return;
            }

            // Any other order counts as busy and restarts the assault throttle.
            if (u.order != 0)
            {   // busy: leave them be and recheck later.
                t.idle_since = -1;
                return;
            }

            // An idle unit steps to the next waypoint. Once its waypoint is the far end, it
            // assaults the enemy castle instead.
            if (t.wp != toward)
            {
                t.wp += step;
                w.ai.order_move(u, waypoint(t.lane, t.wp) + _jitter(u), true, 0.0);
            }
            else
                _assault(u, t);
        }

        public SimBuilding _tower_near(Vec2 at, long side, long lane, double r)
        {
            SimBuilding best = null;
            // Starting best_d at r makes r the cut-off. Because the test is <=, an equal distance
            // later in the list replaces an earlier one.
            double best_d = r;
            for (int i = 0; i < towers.Count; i++)
            {
                Tower tw = towers[i];
                if (tw.down || tw.side != side || tw.lane != lane)
                    continue;
                SimBuilding b = w.entities.get(tw.id, null) as SimBuilding;
                if (b == null || !b.alive)
                    continue;
                double d = b.edge_distance(at);
                if (d <= best_d) { best_d = d; best = b; }
            }
            return best;
        }

        // At the end of the lane: the gate first, then the king if she is close, then the keep.
        public void _assault(SimUnit u, Track t)
        {
            // While idle at the lane end, a unit is re-ordered at most once per configured
            // interval (default 5 s). idle_since is reset whenever _march_unit finds the unit
            // busy.
            if (t.idle_since >= 0 && w.tick - t.idle_since < ticks(_f(cfg, ait.akl.aEr(), 5.0)))
                return;
            t.idle_since = w.tick;
            long foe = 1 - t.side;
            SimBuilding keep = keep_of(foe);
            // Without a live enemy keep, nothing is ordered and the units wait.
            if (keep == null || !keep.alive)
                return;
            // The gate is the one _assign_gates matched to this lane for the foe. A lane with no
            // matched gate keeps the id 0.
            SimBuilding gate = w.entities.get(lanes[(int)t.lane].gate[foe], null) as SimBuilding;
            if (gate != null && gate.alive) { w.ai.order_attack(u, gate); return; }
            SimUnit king = king_unit(foe);
            // The enemy king is engaged only within 30 units; farther away, the keep is the goal.
            if (king != null && king.alive && king.pos.distance_to(u.pos) < 30.0) { w.ai.order_attack(u, king); return; }
            // Units walk to within 6 units of the keep's centre before being given the attack.
            if (u.pos.distance_to(keep.pos) > 6.0)
                w.ai.order_move(u, keep.pos + _jitter(u), true, 0.0);
            else
                w.ai.order_attack(u, keep);
        }

        /// <summary>
        /// Entity lookups by stored id. Each returns null when the lookup finds nothing of that
        /// type.
        /// </summary>
        public SimUnit king_unit(long side) { return w.entities.get(side == 0 ? king_a : king_b, null) as SimUnit; }
        public SimBuilding keep_of(long side) { return w.entities.get(side == 0 ? keep_a : keep_b, null) as SimBuilding; }

        // How far along a lane a point stands, 0 = side 0's end .. 1 = side 1's: the nearest point on its polyline.
        public double lane_t(Lane ln, Vec2 p)
        {
            double best = Double.PositiveInfinity; double best_t = 0;
            for (int i = 0; i + 1 < ln.pts.Count; i++)
            {
                Vec2 a = ln.pts[i]; Vec2 ab = ln.pts[i + 1] - a;
                // The 1e-6 floor keeps the projection from dividing by zero on a zero-length
                // segment.
                double L2 = G.maxf(ab.length_squared(), 1e-6);
                double tt = G.clampf((p - a).dot(ab) / L2, 0.0, 1.0);
                Vec2 c = a + ab * tt;
                double d = p.distance_squared_to(c);
                // For example, segments of 30 and 10 units (cum 0, 30, 40) with the point
                // projecting to the middle of the second give (30 + 5) / 40 = 0.875.
                if (d < best) { best = d; best_t = (ln.cum[i] + G.sqrt(L2) * tt) / ln.len; }
            }
            return best_t;
        }

        public Vec2 lane_point(Lane ln, double t)
        {
            // The inverse of lane_t: t is clamped to 0..1 and turned into a distance along the
            // lane. On a 40-unit lane, 0.5 is 20 units, two thirds of the way along a first
            // segment of 30 units.
            double d = G.clampf(t, 0.0, 1.0) * ln.len;
            for (int i = 0; i + 1 < ln.pts.Count; i++)
            {
                // The last segment also takes any distance past the end, so rounding never falls
                // through to the fallback.
                if (d <= ln.cum[i + 1] || i + 2 == ln.pts.Count)
                {
                    double seg = G.maxf(ln.cum[i + 1] - ln.cum[i], 1e-6);
                    return ln.pts[i].lerp(ln.pts[i + 1], G.clampf((d - ln.cum[i]) / seg, 0.0, 1.0));
                }
            }
            return ln.pts[0];
        }

        // Where each lane's line lies: a high percentile of side 0's marchers, a low one of side 1's,
        // eased toward over a few samples.
        public void _sample_front()
        {
            Dictionary fr = G.Dn(cfg.get(ait.akl.CP(), new Dictionary()));
            double pct = _f(fr, ait.akl.aES(), 0.8);
            double ease = _f(fr, ait.akl.aEs(), 0.35);
            for (int li = 0; li < lanes.Count; li++)
            {
                Lane ln = lanes[li];
                List<double> ts0 = new List<double>(); List<double> ts1 = new List<double>();
                foreach (Track t in tracks)
                {
                    if (t.lane != li || t.id < 0 || t.role == ROLE_KING || t.role == ROLE_GUARD)
                        continue;
                    SimUnit u = w.entities.get(t.id, null) as SimUnit;
                    if (u == null || !u.alive)
                        continue;
                    (t.side == 0 ? ts0 : ts1).append(lane_t(ln, u.pos));
                }
                ts0.Sort(); ts1.Sort();
                // Side 0 advances toward 1, so "the forward edge" is its top tail and side 1's its bottom tail.
                double s0 = ts0.Count == 0 ? 0.0 : ts0[(int)G.mini(G.I(G.floorf(pct * (ts0.Count - 1) + 0.5)), ts0.Count - 1)];
                // The picks use floor(x + 0.5): with pct 0.8 and six samples, side 0 uses index
                // floor(4.5) = 4 and side 1 uses floor(1.5) = 1. A side with no units reports its
                // own end (0 or 1), so an empty lane eases toward 0.5.
                double s1 = ts1.Count == 0 ? 1.0 : ts1[(int)G.maxi(G.I(G.floorf((1.0 - pct) * (ts1.Count - 1) + 0.5)), 0)];
                double want = G.clampf((s0 + s1) * 0.5, 0.0, 1.0);
                // Eases toward the midpoint: front 0.5, want 0.7 and ease 0.35 give 0.57.
                ln.front += (want - ln.front) * ease;
            }
        }

        public double overall_front()
        {
            // With no lanes the front is neutral.
            if (lanes.Count == 0)
                return 0.5;
            double f = 0.0;
            for (int i = 0; i < lanes.Count; i++)
                f += lanes[i].front;
            return f / lanes.Count;
        }

        /// <summary>
        /// A ratio in 0..1 expressed as a rounded thousandth; 0.4567 becomes 457.
        /// </summary>
        public static long permille(double v) { return G.roundi(G.clampf(v, 0.0, 1.0) * 1000.0); }
        /// <summary>
        /// Dead or missing entities read as 0, and a max_hp under 1 is treated as 1.
        /// </summary>
        public long hp_permille(SimEntity e) { return (e == null || !e.alive) ? 0 : permille(e.hp / G.maxf(e.max_hp, 1.0)); }

        public void _update_towers()
        {
            // Catches towers that died without on_killed marking them. down stays set, so each
            // tower counts once in towers_lost whichever path sees it.
            for (int i = 0; i < towers.Count; i++)
            {
                Tower t = towers[i];
                if (t.down)
                    continue;
                if (w.entities.get(t.id, null) is SimBuilding b && b.alive)
                    continue;
                t.down = true;
                towers_lost[t.side] += 1;
            }
        }

        public Dictionary state_msg()
        {
            Array fronts = new Array(); Array lane_keys = new Array(); Array markers = new Array();
            // Each lane's front goes out as permille, along with the rounded world point where it
            // stands.
            for (int i = 0; i < lanes.Count; i++) { fronts.append(permille(lanes[i].front)); lane_keys.append(lanes[i].key); Vec2 fp = lane_point(lanes[i], lanes[i].front); markers.append(new Array{G.roundi(fp.x), G.roundi(fp.y)}); }
            Array ts = new Array(); Array debris = new Array();
            for (int i = 0; i < towers.Count; i++) {
                Tower t = towers[i]; SimBuilding b = w.entities.get(t.id, null) as SimBuilding;
                Array row = new Array{t.id, t.side, t.lane, t.n, t.down ? 0 : hp_permille(b)};
                // Gates (n of 3 or more) go in their own list, while towers carry their n. A
                // downed entry reports 0 even if the building still exists.
                if (t.n >= 3) debris.append(new Array{t.id, t.side, t.lane, t.down ? 0 : hp_permille(b)});
                else ts.append(row);
            }
            return new Dictionary
            {
                {ait.akl.cX(), ait.akl.aET()}, {ait.akl.es(), fronts}, {ait.akl.ND(), lane_keys}, {ait.akl.aEt(), markers},
                {ait.akl.aEU(), hp_permille(keep_of(0))}, {ait.akl.pI(), hp_permille(keep_of(1))},
                {ait.akl.aEu(), hp_permille(king_unit(0))}, {ait.akl.aEV(), hp_permille(king_unit(1))},
                {ait.akl.aEv(), alive[0]}, {ait.akl.aEW(), alive[1]}, {ait.akl.JV(), phase_index()},
                {ait.akl.aEw(), next_wave}, {ait.akl.kv(), ts}, {ait.akl.Z(), debris}, {ait.akl.aEX(), pilots_msg()},
                {ait.akl.aEx(), new Array{new Array{roost[0].x, roost[0].y}, new Array{roost[1].x, roost[1].y}}},
                {ait.akl.aEY(), time_limit_tick()}};
        }

        /// <summary>
        /// Configured minutes (default 40) in ticks; 40 × 60 × 20 = 48000 at tick_rate 20.
        /// </summary>
        public long time_limit_tick() { return G.I(_f(G.Dn(cfg.get(ait.akl.aEy(), new Dictionary())), ait.akl.aEZ(), 40.0) * 60.0 * w.tick_rate); }

        public void check_victory()
        {
            if (w.finished)
                return;
            for (long s = 0; s < 2; s++)
            {
                // Side 0 is checked before side 1 and the king before the keep, so the first loss
                // found decides the match. A king whose id was never set cannot cause a loss.
                SimUnit k = king_unit(s);
                if ((s == 0 ? king_a : king_b) != 0 && (k == null || !k.alive)) { w.finish((int)(1 - s), ait.akl.aEz()); return; }
                SimBuilding keep = keep_of(s);
                if (keep == null || !keep.alive) { w.finish((int)(1 - s), ait.akl.aeA()); return; }
            }
            // a side whose every human pilot is defeated loses.
            for (long s = 0; s < 2; s++)
            {
                // Only pilots whose player's ai_level equals the ait.akl.f() value count here. A
                // side with none of them never loses this way.
                long humans = 0, gone = 0;
                for (long slot = 0; slot < pilot_count(); slot++)
                {
                    SimPlayer p = w.players[(int)slot];
                    if (side_of(slot) != s || p.ai_level != ait.akl.f())
                        continue;
                    humans += 1;
                    if (p.defeated)
                        gone += 1;
                }
                if (humans > 0 && gone == humans) { w.finish((int)(1 - s), ait.akl.aea()); return; }
            }
            // Reaching the time limit ends the match in favour of _score_leader.
            if (w.tick >= time_limit_tick())
                w.finish(_score_leader(), ait.akl.aeB());
        }

        public long _score_leader()
        {
            // Fewer towers and gates lost wins first, so 2 lost against 3 gives side 0. Next comes
            // the keep with more permille HP, then the front, where 0.5 or more counts as side 0
            // ahead, so an exact tie goes to side 0.
            if (towers_lost[1] != towers_lost[0])
                return towers_lost[1] > towers_lost[0] ? 0 : 1;
            long h0 = hp_permille(keep_of(0)), h1 = hp_permille(keep_of(1));
            if (h0 != h1)
                return h0 > h1 ? 0 : 1;
            return overall_front() >= 0.5 ? 0 : 1;
        }

        public Dictionary result()
        {
            Array ps = new Array();
            // One row per pilot, including progression's own result for the slot. Kings are not
            // listed.
            for (int i = 0; i < pilots.Count; i++)
            {
                Pilot pi = pilots[i]; SimPlayer p = w.players[(int)pi.slot];
                ps.append(new Dictionary{{ait.akl.bP(), pi.slot}, {ait.akl.bp(), p.team}, {ait.akl.l(), p.display_name},
                    {ait.akl.BU(), p.house}, {ait.akl.fj(), p.ai_level}, {ait.akl.FK(), level(pi.slot)}, {ait.akl.GA(), pi.kills},
                    {ait.akl.rA(), pi.deaths}, {ait.akl.aeb(), pi.assists}, {ait.akl.kv(), pi.towers},
                    {ait.akl.be(), G.roundi(G.F(p.stats.get(ait.akl.Gd(), 0.0)))}, {ait.akl.ee(), honour(pi.slot)},
                    {ait.akl.eg(), w.prog != null ? w.prog.result_of(pi.slot) : new Dictionary()}});
            }
            // Duration is in whole seconds, since the tick division truncates.
            return new Dictionary{{ait.akl.acL(), w.winner_team}, {ait.akl.aCq(), w.end_reason},
                {ait.akl.gA(), w.tick / w.tick_rate}, {ait.akl.by(), team_size()}, {ait.akl.aeC(), ps},
                {ait.akl.aec(), new Array{towers_lost[0], towers_lost[1]}},
                {ait.akl.aeD(), hp_permille(keep_of(0))}, {ait.akl.aed(), hp_permille(keep_of(1))},
                {ait.akl.aeE(), new Array{spawned[0], spawned[1]}}, {ait.akl.aah(), new Array{lost[0], lost[1]}},
                {ait.akl.aee(), peak_units}, {ait.akl.aeF(), dropped}, {ait.akl.Sb(), waves_sent}};
        }

        public void hash_into(List<double> f)
        {
            // Values are appended in a fixed order, so two runs agree only if every counter, each
            // lane's front, each track's id and waypoint and each carry value match in the same
            // order. The dragon and combat parts follow.
            f.append(-11);
            f.append(next_wave); f.append(waves_sent); f.append(king_a); f.append(king_b);
            f.append(spawned[0]); f.append(spawned[1]); f.append(lost[0]); f.append(lost[1]);
            f.append(dropped); f.append(towers_lost[0]); f.append(towers_lost[1]);
            for (int i = 0; i < lanes.Count; i++)
                f.append(lanes[i].front);
            f.append(tracks.Count); f.append(spawn_queue.Count);
            for (int i = 0; i < tracks.Count; i++) { f.append(tracks[i].id); f.append(tracks[i].wp); }
            // Only the carry values go in, in the dictionary's key order; the keys themselves do
            // not.
            foreach (object k in acc.keys()) f.append(G.F(acc[k]));
            _hash_dragons(f);
            _hash_combat(f);
        }

        /// <summary>
        /// Level 1 when there is no progression.
        /// </summary>
        public long level(long slot) { return w.prog != null ? w.prog.level_of(slot) : 1; }
        // Progress toward the next level: 0..1 within the current one, 1 at the top.
        public double xp_progress(long slot)
        {
            Progression.PlayerProg pg = w.prog?.of(slot);
            // No progression record, or already being at the top level, reads as full.
            if (pg == null || pg.level >= w.prog.max_level()) return 1.0;
            // For example, 150 xp toward a 600-xp level gives 0.25. A cost under 1 is treated as
            // 1.
            return G.clampf(pg.xp / G.maxf(w.prog.xp_to_next(pg.level), 1.0), 0.0, 1.0);
        }
        public long honour(long slot) { Progression.PlayerProg pg = w.prog?.of(slot); return pg == null ? 0 : G.floori(pg.honour); }
        public Dictionary dcfg() { return G.Dn(cfg.get(ait.akl.ES(), new Dictionary())); }
        public Dictionary xcfg() { return G.Dn(cfg.get(ait.akl.eJ(), new Dictionary())); }
        public double stamina_max() { return _f(dcfg(), ait.akl.Jg(), 200.0); }

        // ----------------------------------------------------- the dragons

        public void _setup_dragons()
        {
            // seat counts the pilots seated so far per side, so a side's first, second and third
            // pilots take lanes through _ai_lane_for(0), (1) and (2).
            long[] seat = new long[2];
            for (long s = 0; s < pilot_count(); s++)
            {
                SimPlayer p = w.players[(int)s];
                // A pilot starts as a bot when its player's ai_level differs from the ait.akl.f()
                // value.
                Pilot pi = new Pilot(){slot=s, side=side_of(s), stamina=stamina_max(),
                    ai=p.ai_level != ait.akl.f(), ai_level=p.ai_level};
                pi.ai_lane = _ai_lane_for(seat[pi.side]);   // seated round-robin on its side's lanes
                seat[pi.side] += 1;
                // Staggers the first decisions over ticks 0, 1 and 2, so bots do not all decide on
                // the same tick.
                pi.ai_next = s % 3;
                // The pilot is appended before _spawn_dragon, which ranks it among the pilots
                // already listed. At setup a pilot sees only the same-side pilots seated before
                // it, while a respawn sees the full side.
                pilots.append(pi);
                _spawn_dragon(pi);
            }
        }

        // Alternate the pilots' order each tick so neither end of the list always acts first.
        public Pilot pilot_turn(int i) { return pilots[((w.tick & 1) == 0) ? i : (pilots.Count - 1 - i)]; }

        public Pilot pilot_of(long slot) { for (int i = 0; i < pilots.Count; i++) if (pilots[i].slot == slot) return pilots[i]; return null; }
        /// <summary>
        /// Only the pilot's current dragon matches. Other units of the slot, or a previous dragon's
        /// id, give null.
        /// </summary>
        public Pilot pilot_of_unit(SimEntity e) { if (e == null || !(e is SimUnit)) return null; Pilot pi = pilot_of(e.owner); return (pi != null && pi.dragon == e.id) ? pi : null; }
        public SimUnit dragon_of(Pilot pi) { return pi == null ? null : (w.entities.get(pi.dragon, null) as SimUnit); }
        /// <summary>
        /// True exactly when u is some pilot's current dragon.
        /// </summary>
        public bool riderless(SimUnit u) { return pilot_of_unit(u) != null; }

        public void set_ai(long slot, bool on, string level = "normal")
        {
            Pilot pi = pilot_of(slot);
            if (pi == null)
                return;
            // Switching a pilot on resets it to lane work and lets it decide on this tick.
            if (on && !pi.ai) { pi.ai_state = AI_LANE; pi.ai_next = w.tick; }
            pi.ai = on;
            // An existing level is kept; the parameter only fills one in.
            if (on && pi.ai_level == ait.akl.f()) pi.ai_level = level;
            // Turning off clears the level only for slots whose player has the ait.akl.f() value
            // as ai_level, so a configured bot keeps its own.
            if (!on && w.players[(int)slot].ai_level == ait.akl.f()) pi.ai_level = ait.akl.f();
        }

        // Each side's dragons spawn on a circle around the side's roost, spaced by their rank on the side.
        public void _spawn_dragon(Pilot pi)
        {
            Dictionary d = dcfg();
            // The dragon unit key comes from the dragon block, with a built-in fallback.
            string key = G.S(d.get(ait.akl.en(), ait.akl.aef()));
            long rank = 0, count = 0;
            for (int i = 0; i < pilots.Count; i++)
            {
                if (pilots[i].side != pi.side)
                    continue;
                if (pilots[i].slot == pi.slot)
                    rank = count;
                count += 1;
            }
            // For example, three pilots on a side respawning sit 6 units from the roost at 0°,
            // 120° and 240°.
            Vec2 at = roost[pi.side] + DetMath.dir(rank * (Math.PI * 2.0) / G.maxf(count, 1.0)) * 6.0;
            SimUnit u = _spawn(pi.slot, key, at);
            if (u == null)
                return;
            // Max HP is scaled by a config factor (default 1), and the dragon starts at full HP.
            u.max_hp *= _f(d, ait.akl.Fe(), 1.0);
            u.hp = u.max_hp;
            // Faces from its own keep toward the enemy keep.
            u.facing = DetMath.angle(keep_pos[1 - pi.side] - keep_pos[pi.side]);
            pi.dragon = u.id;
            // A flight record is created for the new id, at the stage found for the unit's key
            // (not below 0), before _feed writes to it.
            w.air.lair.info[u.id] = w.air.lair.new_record(G.maxi(w.air.lair.stage_of_key(u.type_key), 0), w.tick);
            _feed(u);
            u.air[ait.akl.hH()] = -100000L;
            // Every per-life field is reset, so no lock, move, breath, heat or hit history carries
            // into the new life.
            pi.stamina = stamina_max();
            pi.respawn_tick = -1;
            pi.last_phase = u.flight_phase;
            pi.last_sw = 0;
            pi.lock_id = 0;
            pi.mv = 0;
            pi.breath_on = false;
            pi.breath_held = false;
            pi.heat = 0.0;
            pi.overheat_until = -1;
            pi.hit_by.Clear();
            // Only the owning slot is told about the new dragon and where it stands.
            w.emit_slot(pi.slot, new Dictionary{{ait.akl.cX(), ait.akl.aeG()}, {ait.akl.F(), u.id}, {ait.akl.bx(), u.pos.x}, {ait.akl.gn(), u.pos.y}});
        }

        public void _feed(SimUnit u)
        {
            // Only an existing flight record is written. This runs at spawn and once a second from
            // _update_dragons.
            Dictionary r = G.Dn(w.air.lair.info.get(u.id, new Dictionary()));
            if (!r.is_empty())
                r[ait.akl.VZ()] = 100.0;
        }

        public bool at_roost(Pilot pi, SimUnit u)
        {
            // Within the perch radius (default 24), and either landed or at or below the low
            // altitude (default 8).
            return u.pos.distance_to(roost[pi.side]) <= _f(dcfg(), ait.akl.@add(), 24.0) && (!u.airborne() || u.altitude <= _f(dcfg(), ait.akl.adE(), 8.0));
        }

        public double respawn_s(Pilot pi)
        {
            Dictionary rp = G.Dn(dcfg().get(ait.akl.aeg(), new Dictionary()));
            // A base (default 8 s), plus progression's extra, plus a growth per match minute
            // (default 0.6), capped (default 60 s). Minute 20 with no extra gives 8 + 12 = 20 s.
            double s = _f(rp, ait.akl.aeH(), 8.0) + (w.prog != null ? w.prog.respawn_extra_s(pi.slot) : 0.0) + _f(rp, ait.akl.aeh(), 0.6) * minute();
            return G.minf(s, _f(rp, ait.akl.MI(), 60.0));
        }

        public void _update_dragons()
        {
            Dictionary d = dcfg();
            // slow is true once per second, on ticks that are a multiple of tick_rate.
            bool slow = w.tick % w.tick_rate == 0;
            double rs = _f(d, ait.akl.aeI(), 20.0), rc = _f(d, ait.akl.aei(), 30.0), pp = _f(xcfg(), ait.akl.aeJ(), 0.0);
            for (int i = 0; i < pilots.Count; i++)
            {
                Pilot pi = pilots[i];
                SimUnit u = dragon_of(pi);
                if (u == null || !u.alive)
                {
                    // The first tick that finds the dragon gone schedules the respawn and tells
                    // the slot; a later tick spawns it when due. Defeated players are never
                    // respawned.
                    if (pi.respawn_tick < 0 && !w.players[(int)pi.slot].defeated)
                    {
                        pi.respawn_tick = w.tick + ticks(respawn_s(pi));
                        w.emit_slot(pi.slot, new Dictionary{{ait.akl.cX(), ait.akl.aej()}, {ait.akl.BR(), pi.respawn_tick}});
                    }
                    else if (pi.respawn_tick >= 0 && w.tick >= pi.respawn_tick && !w.players[(int)pi.slot].defeated)
                        _spawn_dragon(pi);
                    continue;
                }
                long sw = G.I(u.air.get(ait.akl.HJ(), 0L));
                // Stamina is charged on the tick a state begins (flight_phase becoming 1, or the
                // air entry becoming 2), using last_phase and last_sw to spot the change. Stamina
                // is floored at 0.
                if (u.flight_phase == 1 && pi.last_phase != 1)
                    pi.stamina = G.maxf(pi.stamina - rs, 0.0);   // charged at the commit, not over the whole fall.
                if (sw == 2 && pi.last_sw != 2)
                    pi.stamina = G.maxf(pi.stamina - rc, 0.0);
                pi.last_phase = u.flight_phase;
                pi.last_sw = sw;
                // At the roost, stamina refills at the perch rate (default 30) and HP at a share
                // of max HP (default 0.06), both scaled by w.dt. Elsewhere stamina refills slowly
                // (default 2). Both are capped.
                if (at_roost(pi, u))
                {
                    pi.stamina = G.minf(pi.stamina + _f(d, ait.akl.aeK(), 30.0) * w.dt, stamina_max());
                    u.hp = G.minf(u.hp + u.max_hp * _f(d, ait.akl.aek(), 0.06) * w.dt, u.max_hp);
                }
                else
                    pi.stamina = G.minf(pi.stamina + _f(d, ait.akl.aeL(), 2.0) * w.dt, stamina_max());
                if (pi.stamina < rs && u.flight_phase != 1 && u.flight_phase != 2)
                    u.cooldown = G.maxf(u.cooldown, 2.0 * w.dt);
                // The entry is pushed to at least two ticks ahead on every tick that stamina stays
                // below the second charge, so it lapses within two ticks after stamina recovers.
                if (pi.stamina < rc)
                    u.air[ait.akl.Hi()] = G.maxi(G.I(u.air.get(ait.akl.Hi(), 0L)), w.tick + 2);
                // Once a second the flight record is refreshed, and passive XP (default 0, meaning
                // none) is paid.
                if (slow)
                {
                    _feed(u);
                    if (pp > 0.0)
                        _give_xp(pi, pp);
                }
            }
        }

        public void _give_xp(Pilot pi, double xp)
        {
            Progression.PlayerProg pg = w.prog?.of(pi.slot);
            // Without progression, or for amounts that are not positive, nothing is paid.
            if (pg != null && xp > 0.0)
                w.prog.add_xp(pg, xp);
        }

        public void _check_levels()
        {
            for (int i = 0; i < pilots.Count; i++)
            {
                Pilot pi = pilots[i]; long lv = level(pi.slot);
                // last_level starts at 1, so only a change from the previously seen level is
                // announced; a pilot starting at level 1 is silent.
                if (lv == pi.last_level) continue;
                pi.last_level = lv;
                w.emit_public(new Dictionary{{ait.akl.cX(), ait.akl.ael()}, {ait.akl.bP(), pi.slot}, {ait.akl.pC(), lv}});
            }
        }

        public void on_hit(SimEntity target, long src_owner, long attacker_id)
        {
            Pilot pi = pilot_of_unit(target);
            // Only hits on a pilot's current dragon by a pilot of the other side are recorded.
            if (pi == null)
                return;
            Pilot src = pilot_of(src_owner);
            if (src == null || src.side == pi.side)
                return;
            // Marks the attacker for a while (default 6 s). aa_pick ranks such dragons first for
            // the king's anti-air.
            src.aggro_until = w.tick + ticks(_f(G.Dn(cfg.get(ait.akl.Yd(), new Dictionary())), ait.akl.aeM(), 6.0));
            // hit_by is a flat list of (slot, tick) pairs, such as [3, 500, 7, 520]. A repeat
            // attacker just gets its tick refreshed.
            for (int k = 0; k + 1 < pi.hit_by.Count; k += 2)
                if (pi.hit_by[k] == src_owner) { pi.hit_by[k + 1] = w.tick; return; }
            pi.hit_by.append(src_owner); pi.hit_by.append(w.tick);
        }

        public void on_killed(SimEntity e, long killer_owner, long attacker_id)
        {
            Pilot killer = pilot_of(killer_owner);
            Pilot victim = pilot_of_unit(e);
            if (victim != null)
            {
                victim.deaths += 1;
                victim.lock_id = 0;
                Array lik = new Array();
                // Every recent hitter other than the killer, within the window (default 12 s),
                // gets an assist and XP (default 60). The list is then cleared.
                long window = ticks(_f(xcfg(), ait.akl.aem(), 12.0));
                for (int k = 0; k + 1 < victim.hit_by.Count; k += 2)
                {
                    long pid = victim.hit_by[k];
                    if (pid == killer_owner || w.tick - victim.hit_by[k + 1] > window) continue;
                    Pilot a = pilot_of(pid);
                    if (a == null) continue;
                    a.assists += 1;
                    lik.append(pid);
                    _give_xp(a, _f(xcfg(), ait.akl.Lx(), 60.0));
                }
                victim.hit_by.Clear();
                // A kill counts only against the other side. The message still names any killing
                // pilot and, for a valid killer slot, its team; otherwise it sends -1.
                if (killer != null && killer.side != victim.side)
                    killer.kills += 1;
                w.emit_public(new Dictionary{{ait.akl.cX(), ait.akl.aeN()}, {ait.akl.Fd(), killer != null ? killer.slot : -1},
                    {ait.akl.bR(), victim.slot}, {ait.akl.dB(), lik},
                    {ait.akl.aen(), (killer_owner >= 0 && killer_owner < w.players.Count) ? w.players[(int)killer_owner].team : -1}});
                return;
            }
            // Not a pilot's dragon: the entity is looked up among the towers, and only an entry
            // not yet down is marked and rewarded, so each one is rewarded once.
            for (int i = 0; i < towers.Count; i++)
            {
                Tower tw = towers[i];
                if (tw.id != e.id || tw.down)
                    continue;
                tw.down = true;
                towers_lost[tw.side] += 1;
                // Any killing pilot is credited. Gates (n of 3 or more) and towers pay every
                // opposing pilot from different XP entries (default 60).
                if (killer != null) killer.towers += 1;
                for (int k = 0; k < pilots.Count; k++)   // every pilot of the other side shares the reward.
                    if (pilots[k].side != tw.side) _give_xp(pilots[k], _f(xcfg(), tw.n >= 3 ? ait.akl.aeo() : ait.akl.aeO(), 60.0));
                w.emit_public(new Dictionary{
                    {ait.akl.cX(), tw.n >= 3 ? ait.akl.aep() : ait.akl.aeP()},
                    {ait.akl.F(), tw.id}, {ait.akl.bl(), tw.side}, {ait.akl.FE(), tw.lane}, {ait.akl.af(), tw.n},
                    {ait.akl.gN(), killer != null ? killer.slot : -1}});
                return;
            }
        }

        public double damage_mult(long src_owner, long attacker_id, SimEntity target)
        {
            // Factors multiply from 1.0, and each branch applies only the ones that fit the
            // attacker and target.
            double m = 1.0;
            Pilot atk = pilot_of(src_owner);
            if (atk != null)
            {
                m *= _f(dcfg(), ait.akl.Bd(), 1.0);
                // Extra factors apply when the target is a king-owned building, and below when the
                // target is one of the kings.
                if (target is SimBuilding && is_king_slot(target.owner)) m *= _f(dcfg(), ait.akl.aeQ(), 1.0);
                if (w.entities.get(attacker_id, null) is SimUnit a && a.id == atk.dragon && a.is_air)
                {
                    Dictionary cmb = G.Dn(cfg.get(ait.akl.J(), new Dictionary()));
                    double ta = target is SimUnit tu && tu.is_air ? tu.altitude : 0.0;
                    // Height advantage for a pilot's own air dragon: the gap over the target
                    // (ground targets count as 0) minus a threshold (default 2) adds 1% per unit,
                    // up to 15%. Ten units above a ground unit give 1.08; twenty units give the
                    // capped 1.15.
                    double gap = a.altitude - ta - _f(cmb, ait.akl.VK(), 2.0);
                    if (gap > 0.0) m *= 1.0 + G.minf(gap * _f(cmb, ait.akl.aeq(), 0.01), _f(cmb, ait.akl.cj(), 0.15));
                }
                if (target.id == king_a || target.id == king_b)
                    m *= _f(G.Dn(cfg.get(ait.akl.Xs(), new Dictionary())), ait.akl.aeR(), 1.0);
            }
            else if (is_king_slot(src_owner))
            {
                // A king-owned attacker gets its king's aura. Hits on pilots' dragons are scaled,
                // and scaled again when the dragon is at or below the low altitude (default 9).
                m *= aura_mult(w.entities.get(attacker_id, null) as SimEntity, false);
                Pilot taken = pilot_of_unit(target);
                if (taken != null)
                {
                    Dictionary d = G.Dn(cfg.get(ait.akl.Yd(), new Dictionary()));
                    m *= _f(d, ait.akl.aeR(), 1.0);
                    SimUnit vu = (SimUnit)target;
                    if (vu.altitude <= _f(d, ait.akl.aer(), 9.0)) m *= _f(d, ait.akl.aeS(), 1.0);
                }
            }
            // A king-owned target takes its king's aura factor, whoever attacks it.
            m *= aura_mult(target, true);
            if (target is SimBuilding && is_king_slot(target.owner) && src_owner != target.owner)
            {
                Dictionary cr = G.Dn(cfg.get(ait.akl.aes(), new Dictionary()));
                // King-owned buildings take growing damage after a configured start minute: a
                // start of 30 and a rate of 0.05 at minute 40 give 1.5. The default start of 1e9
                // minutes keeps this off unless it is configured.
                double extra = minute() - _f(cr, ait.akl.eW(), 1e9);
                if (extra > 0.0)
                    m *= 1.0 + extra * _f(cr, ait.akl.vI(), 0.0);
            }
            return m;
        }

        // Anti-air targeting for the king's side: a dragon that recently hit one of the side's pilots comes first,
        // then one flying low; higher fliers are ignored. Ties go to the nearest.
        public SimUnit aa_pick(SimEntity src, double radius)
        {
            // Only king-owned shooters use this pick; others get null.
            if (!is_king_slot(src.owner))
                return null;
            Dictionary d = G.Dn(cfg.get(ait.akl.Yd(), new Dictionary()));
            double roost_alt = _f(d, ait.akl.aer(), 9.0);
            SimUnit best = null; long best_tier = 0; double best_dist = Double.PositiveInfinity;
            for (int i = 0; i < pilots.Count; i++)
            {
                Pilot pi = pilots[i]; SimUnit u = dragon_of(pi);
                if (u == null || !u.alive || !u.airborne() || pi.side == side_of(src.owner))
                    continue;
                // Tier 2 means the dragon attacked a pilot recently, and tier 1 means it flies at
                // or below the low altitude (default 9). Tier 0 is skipped.
                long tier = pi.aggro_until > w.tick ? 2 : (u.altitude <= roost_alt ? 1 : 0);
                if (tier == 0)
                    continue;
                double dist = u.edge_distance(src.pos);
                // A higher tier beats any distance; within a tier, only a strictly nearer dragon
                // replaces the best. Visibility is checked last, after the cheaper filters.
                if (dist > radius || tier < best_tier || (tier == best_tier && dist >= best_dist))
                    continue;
                if (!w.visible_to_team(src.team, u))
                    continue;
                best = u; best_tier = tier; best_dist = dist;
            }
            return best;
        }

        public bool pay_stamina(SimUnit u, double cost)
        {
            Pilot pi = pilot_of_unit(u);
            // Units that are not a pilot's dragon pay nothing and always succeed.
            if (pi == null)
                return true;
            // Short stamina refuses the payment without deducting anything.
            if (pi.stamina < cost)
                return false;
            pi.stamina -= cost;
            return true;
        }

        /// <summary>
        /// Refunds only pilots' dragons, and never above the maximum.
        /// </summary>
        public void refund_stamina(SimUnit u, double v) { Pilot pi = pilot_of_unit(u); if (pi != null) pi.stamina = G.minf(pi.stamina + v, stamina_max()); }

        public Dictionary pilots_msg()
        {
            Dictionary d = new Dictionary();
            for (int i = 0; i < pilots.Count; i++)
            {
                Pilot pi = pilots[i]; SimUnit u = dragon_of(pi);
                // A positional row per slot. A dead dragon reports 0 HP and id 0, and heat is sent
                // as permille of heat_max.
                d[pi.slot] = new Array{w.players[(int)pi.slot].team, level(pi.slot), hp_permille(u), pi.respawn_tick,
                    u != null && u.alive ? u.id : 0, G.roundi(pi.stamina), G.roundi(stamina_max()), pi.kills, pi.deaths, pi.assists,
                    honour(pi.slot), permille(xp_progress(pi.slot)), pi.ai ? 1L : 0L, permille(pi.heat / G.maxf(heat_max(), 1.0)), pi.overheat_until};
            }
            return d;
        }

        public void _hash_dragons(List<double> f)
        {
            // Per-pilot fields in a fixed order for hash_into.
            for (int i = 0; i < pilots.Count; i++)
            {
                Pilot pi = pilots[i];
                f.append(pi.dragon); f.append(pi.stamina); f.append(pi.respawn_tick);
                f.append(pi.kills); f.append(pi.deaths); f.append(pi.assists); f.append(pi.towers);
                f.append(pi.last_level); f.append(pi.aggro_until); f.append(pi.lock_id);
                f.append(pi.ai_state); f.append(pi.ai ? 1.0 : 0.0);
            }
        }

        // The map's own block for this mode, falling back to its generic block.
        public Dictionary map_block()
        {
            // A map id missing from the data gives an empty block, which _build_layout then
            // rejects because it has no keep cells.
            if (!w.data.maps.has(w.map.id))
                return new Dictionary();
            Dictionary d = G.D(w.data.maps[w.map.id]);
            Dictionary raw = G.Dn(d.get(ait.akl.fc(), new Dictionary()));
            return raw.is_empty() ? G.Dn(d.get(ait.akl.fC(), new Dictionary())) : raw;
        }

        /// <summary>
        /// Reads the first two elements of an array-like value as a cell.
        /// </summary>
        public static Vec2i _cell(object v) { Array a = G.A(v); return new Vec2i(G.I(a[0]), G.I(a[1])); }

        public Vec2 _clamp_world(Vec2 p)
        {
            Vec2 size = w.map.world_size();
            // Keeps points 6 × w.cs in from every world edge.
            double m = 6.0 * w.cs;
            return new Vec2(G.clampf(p.x, m, size.x - m), G.clampf(p.y, m, size.y - m));
        }

        public string _build_layout()
        {
            // Steps run in dependency order: keep cells, lanes, each side's castle and roost,
            // gates, towers, HP scaling, then kings. Any missing piece returns an error string
            // before later steps run.
            raw_block = map_block();
            Dictionary ks = G.Dn(raw_block.get(ait.akl.aeT(), new Dictionary()));
            string[] names = new string[]{ait.akl.dB(), ait.akl.db()};
            Vec2i[] kc = new Vec2i[2];
            for (int s = 0; s < 2; s++)
            {
                Dictionary k = G.Dn(ks.get(names[s], new Dictionary()));
                // Each side needs a keep cell in the map block, or layout fails.
                if (!k.has(ait.akl.Ct()))
                    return ait.akl.aet();
                kc[s] = _cell(k[ait.akl.Ct()]);
                keep_pos[s] = w.map.cell_center(kc[s]);
            }
            foreach (object v in G.An(raw_block.get(ait.akl.es(), new Array())))
            {
                Dictionary d = G.D(v);
                // A lane without a name gets one formatted from its 1-based index.
                Lane ln = new Lane(); ln.key = G.S(d.get(ait.akl.bQ(), G.fmt(ait.akl.aeU(), new object[]{lanes.Count + 1})));
                foreach (object pv in G.An(d.get(ait.akl.aC(), new Array())))
                    ln.pts.append(_clamp_world(w.map.cell_center(_cell(pv))));
                if (ln.pts.Count < 2)
                    continue;   // a lane with no road is not a lane.
                ln.cum.append(0.0);
                // Running lengths: points (0,0), (30,0) and (30,10) give cum 0, 30, 40 and len 40.
                // len is at least 1, so lane_t and lane_point never divide by zero.
                for (int i = 1; i < ln.pts.Count; i++)
                    ln.cum.append(ln.cum[i - 1] + ln.pts[i].distance_to(ln.pts[i - 1]));
                ln.len = G.maxf(ln.cum[ln.cum.Count - 1], 1.0);
                lanes.append(ln);
            }
            // A map whose lanes all lack two points fails here.
            if (lanes.Count == 0)
                return ait.akl.aeu();
            Dictionary castle = G.Dn(cfg.get(ait.akl.aeV(), new Dictionary()));
            Array spots = G.An(raw_block.get(ait.akl.aE(), new Array()));
            for (int s = 0; s < 2; s++)   // a side is either all hand-laid or all generated.
            {
                long slot = king_slot(s);
                bool hand = false;
                // hand becomes true if any spot names this side.
                foreach (object vv in spots) hand = hand || G.S(G.D(vv).get(ait.akl.bl(), ait.akl.f())) == names[s];
                if (hand)
                    _place_prebuilt(spots, names[s], slot, kc[s]);
                else
                    _minimal_castle(s, slot, kc[s], castle);
                SimBuilding keep = keep_of(s);
                // Both castle paths should have set the keep; if neither did, layout fails.
                if (keep == null)
                    return ait.akl.aev();
                // The keep is scaled by its own factor; other king buildings get a separate factor
                // below.
                keep.max_hp *= _f(castle, ait.akl.aeW(), 1.0);
                keep.hp = keep.max_hp;
                w.players[(int)slot].keep_id = keep.id;
                Dictionary side = G.Dn(ks.get(names[s], new Dictionary()));
                Vec2 fwd_out = (keep_pos[s] - keep_pos[1 - s]).normalized();
                // A roost given by the map wins. Otherwise the roost sits 14 × w.cs behind the
                // keep, on the side away from the enemy keep, kept inside the world.
                roost[s] = side.has(ait.akl.aEx()) ? w.map.cell_center(_cell(side[ait.akl.aEx()])) : _clamp_world(keep_pos[s] + fwd_out * (14.0 * w.cs));
                // A roost building is placed on the roost where the config names one and there is room.
                string oname = G.S(castle.get(ait.akl.aEx(), ait.akl.f()));
                // The roost building is placed only when its key exists, none of it stands within
                // 8 units, and its footprint (default 3×3), centred on the roost cell, is free.
                if (oname != ait.akl.f() && w.data.buildings.has(oname) && !_has_building_near(slot, oname, roost[s], 8.0)) {
                    Array od = G.An(G.D(w.data.buildings[oname]).get(ait.akl.by(), Array.Of(3L, 3L)));
                    Vec2i oc = w.nav.to_cell(roost[s]) - new Vec2i(G.I(od[0]) / 2, G.I(od[1]) / 2);
                    if (_free_rect(oc, new Vec2i(G.I(od[0]), G.I(od[1])), 0)) w.place_building(slot, oname, oc, true);
                }
            }
            // Gates must already exist for _assign_gates, and registering them first puts gates
            // ahead of towers in the towers list.
            _assign_gates();
            _place_towers();
            // Every other live king-owned building is scaled by this factor. That includes towers
            // already scaled by the tower factor in _register_tower, so for towers the two factors
            // multiply.
            double hpm = _f(castle, ait.akl.aew(), 1.0);
            for (int i = 0; i < w.buildings.Count; i++)
            {
                SimBuilding b = w.buildings[i];
                if (b.alive && is_king_slot(b.owner) && b.id != keep_a && b.id != keep_b && hpm != 1.0)
                {
                    b.max_hp *= hpm;
                    b.hp = b.max_hp;
                }
            }
            // Kings and guards are placed last, near the finished keeps.
            _place_kings(ks, names);
            return ait.akl.f();
        }

        public bool _has_building_near(long owner, string key, Vec2 at, double r) {
            // Matches on owner, key, being alive, and distance from the building's centre.
            for (int i = 0; i < w.buildings.Count; i++) { SimBuilding b = w.buildings[i]; if (b.alive && b.owner == owner && b.type_key == key && b.pos.distance_to(at) <= r) return true; }
            return false;
        }

        public void _place_prebuilt(Array list, string side, long slot, Vec2i keep_center)
        {
            // first records whether a keep has already been taken from the list for this side.
            bool first = false;
            foreach (object v in list)
            {
                Dictionary d = G.D(v);
                if (G.S(d.get(ait.akl.bl(), ait.akl.f())) != side)
                    continue;
                string key = G.S(d.get(ait.akl.bQ(), ait.akl.f()));
                if (!w.data.buildings.has(key))
                    continue;
                SimBuilding b = w.place_building(slot, key, _cell(d[ait.akl.bM()]), true, false, false, G.I(d.get(ait.akl.mv(), 0L)));
                if (b != null && key == G.S(w.rules[ait.akl.CG()]) && !first)   // the first keep the map names is the side's keep
                {
                    first = true;
                    _set_keep(slot, b);
                }
            }
            // If no keep was listed, one is placed offset by (2, 2) from the keep cell.
            if (!first)
                _set_keep(slot, w.place_building(slot, G.S(w.rules[ait.akl.CG()]), keep_center - new Vec2i(2, 2), true));
        }

        // No hand-laid castle: a keep, and a gatehouse across each lane.
        public void _minimal_castle(long side, long slot, Vec2i kc, Dictionary castle)
        {
            // The keep is placed offset by (2, 2) from the keep cell, as in _place_prebuilt.
            _set_keep(slot, w.place_building(slot, G.S(w.rules[ait.akl.CG()]), kc - new Vec2i(2, 2), true));
            // The gate key comes from the castle block, with a fallback. An unknown key leaves the
            // side without gates.
            string gate_key = G.S(castle.get(ait.akl.BL(), ait.akl.Rg()));
            if (!w.data.buildings.has(gate_key))
                return;
            Array gd = G.An(G.D(w.data.buildings[gate_key]).get(ait.akl.by(), Array.Of(2L, 2L)));
            Vec2i tile = new Vec2i(G.I(gd[0]), G.I(gd[1]));
            for (int i = 0; i < lanes.Count; i++)
            {
                Lane ln = lanes[i];
                Vec2 at = side == 0 ? ln.pts[0] : ln.pts[ln.pts.Count - 1];
                Vec2 nxt = side == 0 ? ln.pts[1] : ln.pts[ln.pts.Count - 2];
                // Each gate goes 3 × w.cs beyond the lane's end, facing away from the lane, unless
                // a gate of this owner already stands within 6 × w.cs.
                Vec2 pos = at - (nxt - at).normalized() * (3.0 * w.cs);
                if (_has_gate_near(slot, pos, 6.0 * w.cs))
                    continue;
                // The footprint is centred on that cell, and the nearest free spot within 4 cells
                // is taken. If none is free, this lane gets no gate.
                Vec2i sp = _free_spot(w.nav.to_cell(pos) - new Vec2i(tile.x / 2, tile.y / 2), tile, 0, 4);
                if (sp.x >= 0)
                    w.place_building(slot, gate_key, sp, true);
            }
        }

        public bool _has_gate_near(long owner, Vec2 at, double r)
        {
            for (int i = 0; i < w.buildings.Count; i++)
            {
                SimBuilding b = w.buildings[i];
                if (b.alive && b.owner == owner && b.is_gate && b.pos.distance_to(at) <= r)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A null building leaves the keep unset. Any slot other than slot_a is treated as side 1.
        /// </summary>
        public void _set_keep(long slot, SimBuilding b) { if (b != null) { if (slot == slot_a) keep_a = b.id; else keep_b = b.id; } }

        public bool _free_rect(Vec2i cell, Vec2i size, long pad)
        {
            // The rectangle plus pad on every side must lie inside the map, off its outer ring of
            // cells, free for navigation, and not on water. A 2×2 footprint with pad 1 checks 16
            // cells.
            for (long dy = -pad; dy < size.y + pad; dy++)
                for (long dx = -pad; dx < size.x + pad; dx++)
                {
                    Vec2i t = cell + new Vec2i(dx, dy);
                    if (t.x < 1 || t.y < 1 || t.x >= w.map.width - 1 || t.y >= w.map.height - 1 || !w.nav.is_free(t) || w.map.is_water(t))
                        return false;
                }
            return true;
        }

        public Vec2i _free_spot(Vec2i sc, Vec2i size, long pad, long reach)
        {
            Vec2i best = new Vec2i(-1, -1);
            long best_d = Int64.MaxValue;
            for (long dy = -reach; dy <= reach; dy++)
                for (long dx = -reach; dx <= reach; dx++)
                {
                    // Picks the nearest candidate by squared offset. Equal distances keep the
                    // first one scanned, because an equal d is skipped. (-1, -1) means no spot was
                    // found.
                    long d = dx * dx + dy * dy;
                    Vec2i at = sc + new Vec2i(dx, dy);
                    if (d >= best_d || !_free_rect(at, size, pad))
                        continue;
                    best = at; best_d = d;
                }
            return best;
        }

        public void _assign_gates()
        {
            HashSet<long> taken = new HashSet<long>();
            for (long side = 0; side < 2; side++)
            {
                long slot = king_slot(side);
                for (int v = 0; v < lanes.Count; v++)
                {
                    Lane ln = lanes[v];
                    Vec2 at = side == 0 ? ln.pts[0] : ln.pts[ln.pts.Count - 1];
                    // Each lane end takes the side's nearest live gate by edge distance, within 30
                    // × w.cs.
                    SimBuilding best = null; double bd = 30.0 * w.cs;
                    for (int i = 0; i < w.buildings.Count; i++)
                    {
                        SimBuilding b = w.buildings[i];
                        if (!b.alive || b.owner != slot || !b.is_gate)
                            continue;
                        double d = b.edge_distance(at);
                        if (d < bd) { bd = d; best = b; }
                    }
                    if (best == null)
                        continue;
                    ln.gate[side] = best.id;
                    // One gate may serve several lanes, but it is registered only once, under the
                    // first lane that found it, and its Tower keeps that lane.
                    if (taken.Add(best.id))
                        towers.append(new Tower(){id=best.id, side=side, lane=v, n=3});
                }
            }
        }

        public void _place_towers()
        {
            Dictionary spec = G.Dn(cfg.get(ait.akl.kv(), new Dictionary()));
            Dictionary chain = G.Dn(spec.get(ait.akl.ko(), new Dictionary()));
            Array heavies = G.An(raw_block.get(ait.akl.kv(), new Array()));
            double hpm = _f(spec, ait.akl.Fe(), 1.0);
            // Any hand-laid tower list replaces the generated layout entirely.
            if (heavies.Count > 0)
            {
                foreach (object hv in heavies)
                {
                    Dictionary d = G.D(hv);
                    // The side comes from the entry, and any value other than side 1's name means
                    // side 0. n is clamped to 1..2, and the key falls back to the chain entry for
                    // n.
                    long side = G.S(d.get(ait.akl.bl(), ait.akl.dB())) == ait.akl.db() ? 1 : 0;
                    long lane = _lane_index(G.S(d.get(ait.akl.FE(), ait.akl.f())));
                    long n = G.clampi(G.I(d.get(ait.akl.af(), 1L)), 1, 2);
                    string key = G.S(d.get(ait.akl.bQ(), G.S(chain.get(G.str(new object[]{n}), ait.akl.aeX()))));
                    // Towers on unknown lanes, or with unknown keys, are skipped.
                    if (lane < 0 || !w.data.buildings.has(key))
                        continue;
                    SimBuilding b = w.place_building(king_slot(side), key, _cell(d[ait.akl.bM()]), true, false, false, G.I(d.get(ait.akl.mv(), 0L)));
                    _register_tower(b, side, lane, n, hpm);
                }
                return;
            }
            // No hand-laid towers: each side gets two towers per lane, set down beside the road.
            Array stands = G.An(spec.get(ait.akl.aex(), Array.Of(0.36, 0.18)));
            double along = _f(spec, ait.akl.GV(), 8.0);
            for (long side = 0; side < 2; side++)
            for (int lane = 0; lane < lanes.Count; ++lane)
            {
                Lane ln = lanes[lane];
                for (long n = 1; n <= 2 && n <= stands.Count; n++)
                {
                    string key = G.S(chain.get(G.str(new object[]{n}), n == 1 ? ait.akl.aeX() : ait.akl.aeY()));
                    if (!w.data.buildings.has(key))
                        continue;
                    // Stands are fractions measured from the side's own end (defaults 0.36 and
                    // 0.18) and are mirrored for side 1, so tower 1 of side 1 stands at 0.64.
                    // Tower 1 is therefore farther forward than tower 2.
                    double t = G.F(stands[(int)(n - 1)]);
                    if (side == 1) t = 1.0 - t;
                    Vec2 at = lane_point(ln, t);
                    // The lane's direction at t, taken from two points 0.02 either side of it.
                    Vec2 tangent = (lane_point(ln, G.minf(t + 0.02, 1.0)) - lane_point(ln, G.maxf(t - 0.02, 0.0))).normalized();
                    // The tower is set off the road perpendicular to it by the configured distance
                    // (default 8), to alternating sides by lane parity, mirrored for side 1.
                    double off = (lane % 2 == 0 ? along : -along) * (side == 0 ? 1.0 : -1.0);
                    Vec2 want = _clamp_world(at + new Vec2(-tangent.y, tangent.x) * off);
                    Array kdef = G.An(G.D(w.data.buildings[key]).get(ait.akl.by(), Array.Of(2L, 2L)));
                    Vec2i sz = new Vec2i(G.I(kdef[0]), G.I(kdef[1]));
                    // The footprint is centred on that point, and the nearest spot within 6 cells
                    // with one cell of padding is used; if there is none, the tower is skipped.
                    Vec2i spot = _free_spot(w.nav.to_cell(want) - new Vec2i(sz.x / 2, sz.y / 2), sz, 1, 6);
                    if (spot.x < 0)
                        continue;
                    _register_tower(w.place_building(king_slot(side), key, spot, true), side, lane, n, hpm);
                }
            }
        }

        public long _lane_index(string key) { for (int i = 0; i < lanes.Count; i++) if (lanes[i].key == key) return i; return -1; }

        public void _register_tower(SimBuilding b, long side, long lane, long n, double hpm)
        {
            if (b == null)
                return;
            // chain_mode is set when the building has the class, or the key, used as the default
            // second-tier tower key.
            if (b.classes.has(ait.akl.aeY()) || b.type_key == ait.akl.aeY()) b.chain_mode = true;
            b.max_hp *= hpm;
            b.hp = b.max_hp;
            // Tower HP is scaled by the tower factor, and the building is registered with its
            // side, lane and tier.
            towers.append(new Tower(){id=b.id, side=side, lane=lane, n=n});
        }

        public void _place_kings(Dictionary sides, string[] names)
        {
            Dictionary a = G.Dn(cfg.get(ait.akl.Xs(), new Dictionary()));
            Dictionary dummies = G.Dn(cfg.get(ait.akl.aEk(), new Dictionary()));
            for (long side = 0; side < 2; side++)
            {
                long slot = king_slot(side);
                Dictionary s = G.Dn(sides.get(names[side], new Dictionary()));
                // at is the direction toward the enemy keep. Without a map cell, the king stands 5
                // × w.cs out from its keep in that direction.
                Vec2 at = (keep_pos[1 - side] - keep_pos[side]).normalized();
                Vec2 pos = s.has(ait.akl.Xs()) ? w.map.cell_center(_cell(s[ait.akl.Xs()])) : keep_pos[side] + at * (5.0 * w.cs);
                Dictionary dm = G.Dn(dummies.get(names[side], new Dictionary()));
                SimUnit k = _spawn(slot, G.S(dm.get(ait.akl.en(), ait.akl.oX())), pos) ?? _spawn(slot, ait.akl.oX(), pos);   // the side's own king unit, else the plain one
                if (k == null)
                    continue;
                // King HP (default ×10) and attack damage (default ×2) are scaled. The attack
                // dictionary is duplicated first, so the change stays on this unit.
                k.max_hp *= _f(a, ait.akl.Fe(), 10.0);
                k.hp = k.max_hp;
                k.attack = k.attack.duplicate(true);
                k.attack[ait.akl.be()] = G.F(k.attack.get(ait.akl.be(), 0.0)) * _f(a, ait.akl.Bd(), 2.0);
                k.stance = 1;
                // Only a spawned king sets king_a or king_b, so a failed spawn leaves the id at 0
                // and check_victory skips that king.
                if (side == 0) king_a = k.id; else king_b = k.id;
                long n = 0;
                Dictionary gs = G.Dn(a.get(ait.akl.aey(), new Dictionary()));
                foreach (object gk in gs.keys())
                {
                    for (long i = 0; i < G.I(gs[gk]); i++)
                    {
                        // Guards fill rings of 8 around the king, 2.5 units out plus 2 per full
                        // ring, with side 1 rotated by half a turn. The tenth guard (n = 9) sits
                        // in the second ring at 4.5 units and 45°. n counts failed spawns too, so
                        // the other guards keep their places.
                        double ang = n * (Math.PI * 2.0) / 8.0 + side * Math.PI;
                        SimUnit g = _spawn(slot, G.S(gk), pos + DetMath.dir(ang) * (2.5 + (n / 8) * 2.0));
                        n += 1;
                        if (g == null)
                            continue;
                        g.stance = 1;
                        guards.append(g.id);
                    }
                }
            }
        }

        // The aura a side's own king radiates over that side's units in range.
        public double aura_mult(SimEntity e, bool taken)
        {
            // Only king-owned units use an aura, and only their own king's. A radius of 0 or less,
            // which is the default, disables it.
            if (!(e is SimUnit) || !is_king_slot(e.owner))
                return 1.0;
            Dictionary b = G.Dn(G.Dn(cfg.get(ait.akl.Xs(), new Dictionary())).get(ait.akl.MA(), new Dictionary()));
            double r = _f(b, ait.akl.eo(), 0.0);
            if (r <= 0.0)
                return 1.0;
            SimUnit k = king_unit(e.owner == slot_a ? 0 : 1L);
            if (k == null || !k.alive || k.pos.distance_squared_to(e.pos) > r * r)
                return 1.0;
            // taken selects the damage-taken factor; otherwise the damage-dealt factor is used.
            return taken ? _f(b, ait.akl.HW(), 1.0) : _f(b, ait.akl.Bd(), 1.0);
        }

        public void _setup_progression()
        {
            // Rows keyed by team size are merged over the progression config.
            Dictionary action = G.Dn(cfg.get(ait.akl.eg(), new Dictionary())).duplicate(true);
            // Picks the row block for the current team_size(), and removes the rows entry before
            // Progression.config sees the action block.
            Dictionary rows = G.Dn(G.Dn(action.get(ait.akl.aeZ(), new Dictionary())).get(G.str(new object[]{team_size()}), new Dictionary()));
            action.erase(ait.akl.aeZ());
            Dictionary md = Progression.config(w.data, action);
            // A row entry that is a dictionary, laid over an existing dictionary, is merged key by
            // key, one level deep; anything else replaces the entry.
            foreach (object risk in rows.keys()) { Dictionary blk = md.get(risk, null) as Dictionary; if (blk != null && (rows[risk] is Dictionary rd)) foreach (object q in rd.keys()) blk[q] = rd[q]; else md[risk] = rows[risk]; }
            w.prog = new Progression(w, this, md);
            // Only pilots are registered, in the order of pilots.
            for (int i = 0; i < pilots.Count; i++) w.prog.add_player(pilots[i].slot);
        }

        /// <summary>
        /// Null unless the pilot's dragon is alive.
        /// </summary>
        public SimUnit prog_unit(long slot) { SimUnit u = dragon_of(pilot_of(slot)); return u != null && u.alive ? u : null; }
        public bool prog_hp_real(long slot) { return true; }
        public string prog_kind(SimEntity e)
        {
            // Gates, towers, kings and pilots' dragons each get their own kind value; anything
            // else gets the ait.akl.f() value.
            for (int i = 0; i < towers.Count; i++) if (towers[i].id == e.id) return towers[i].n >= 3 ? ait.akl.BL() : ait.akl.Bl();
            if (e.id == king_a || e.id == king_b) return ait.akl.Xs();
            if (pilot_of_unit(e) != null) return ait.akl.ES();
            return ait.akl.f();
        }

        /// <summary>
        /// Kings and pilots use their side's keep centre; other slots get Vec2.INF.
        /// </summary>
        public Vec2 prog_home(long slot) { long s0 = side_of(slot); return s0 < 0 ? Vec2.INF : keep_pos[s0]; }
        public long prog_lanes(long slot) { return lanes.Count; }
        public long prog_room(long slot)
        {
            long s0 = side_of(slot);
            if (s0 < 0) return 0;
            long queued = 0;
            for (int i = 0; i < spawn_queue.Count; i++) if (spawn_queue[i].side == s0) queued += 1;
            for (int i = 0; i < summons.Count; i++) if (summons[i].side == s0) queued += 1;
            // For example, a cap of 150 with 120 alive and 20 queued leaves room for 10.
            return G.maxi(side_cap() - alive[s0] - queued, 0);   // bodies already standing plus those already queued.
        }
        public string prog_deploy(Progression.Summon s)
        {
            long s0 = side_of(s.slot);
            // A slot without a side, or a lane outside the built lanes, is refused.
            if (s0 < 0 || s.lane < 0 || s.lane >= lanes.Count) return ait.akl.ex();
            Dictionary squad = G.Dn(s.entry.get(ait.akl.aS(), new Dictionary()));
            foreach (object k in squad.keys())
            {
                string key = G.S(k);
                // Every unit key is checked before any is queued, so a squad with one unknown key
                // queues nothing.
                if (!w.players[(int)king_slot(s0)].ensure_unit_def(w.data.units, key)) return ait.akl.aez();
            }
            foreach (object k in squad.keys())
                for (long i = 0; i < G.I(squad[k]); i++)
                    summons.append(new SpawnReq(){side=s0, lane=s.lane, key=G.S(k), role=role_of(G.S(k)), summon=s.id});
            return ait.akl.f();
        }

        // The lane where the side's front has been pushed back the furthest.
        public long threatened_lane(long side)
        {
            long best = 0; double bv = Double.PositiveInfinity;
            for (int i = 0; i < lanes.Count; i++)
            {
                // Values are measured from the side's own end. Fronts of 0.3 and 0.6 give side 0
                // lane 0 and side 1 lane 1 (0.4 from its end). Ties keep the lower index.
                double v = side == 0 ? lanes[i].front : (1.0 - lanes[i].front);
                if (v < bv) { bv = v; best = i; }
            }
            return best;
        }

        // A bot summons the most expensive squad it can afford into the most threatened lane.
        public void _ai_summon(Pilot pi)
        {
            Progression prog = w.prog; Progression.PlayerProg pg = prog?.of(pi.slot);
            if (pg == null) return;
            long lane = threatened_lane(pi.side);
            long pick = -1; long cost = -1;
            for (int i = 0; i < prog.catalogue.Count; i++)
            {
                // can_summon answers the ait.akl.f() value when a summon is allowed. The strict >
                // keeps the earliest of equally priced entries.
                if (prog.can_summon(pg, i, lane) != ait.akl.f()) continue;
                long c = prog.cost_of(i);
                if (c > cost) { cost = c; pick = i; }
            }
            if (pick >= 0) prog.summon(w.players[(int)pi.slot], G.S(prog.catalogue[(int)pick].get(ait.akl.bQ(), ait.akl.f())), lane);
        }

        // ----------------------------------------------------------------- breath, dives and rams

        public double heat_max() { return _f(ccfg(), ait.akl.adL(), 100.0); }
        /// <summary>
        /// True when the steer command carries any key that steer_extra reads: lock, held, heading,
        /// pitch or the dive command.
        /// </summary>
        public static bool has_extra(Dictionary c) { return c.has(ait.akl.ND()) || c.has(ait.akl.Nd()) || c.has(ait.akl.NE()) || c.has(ait.akl.Ne()) || G.S(c.get(ait.akl.dB(), ait.akl.f())) == ait.akl.iH(); }

        public string steer_extra(SimUnit u, Dictionary c)
        {
            Pilot pi = pilot_of_unit(u);
            if (pi == null)
                return ait.akl.f();
            string err = ait.akl.f();
            // The lock is handled first, so a dive in the same command can already use the new
            // lock. A lock error is returned unless the command also dives, in which case the
            // dive's result replaces it.
            if (c.has(ait.akl.ND()))
                err = order_lock(pi, u, G.I(c[ait.akl.ND()]));
            if (c.has(ait.akl.NE()))
            { pi.breath_heading = G.wrapf(G.F(c[ait.akl.NE()]), -Math.PI, Math.PI); pi.breath_aimed = true; }
            if (c.has(ait.akl.Ne()))
                pi.breath_pitch = G.clampf(G.F(c[ait.akl.Ne()]), BREATH_PITCH_MIN, BREATH_PITCH_MAX);
            if (c.has(ait.akl.Nd()))
                pi.breath_held = G.I(c[ait.akl.Nd()]) != 0;
            if (G.S(c.get(ait.akl.dB(), ait.akl.f())) == ait.akl.iH())
                return order_dive(pi, u, c.has(ait.akl.NB()) ? G.I(c[ait.akl.NB()]) : 0);
            return err;
        }

        // A lock needs an enemy pilot's live dragon within range and cone, visible to the locking team.
        public bool can_lock(Pilot pi, SimUnit u, SimUnit t, double range, double cone_deg)
        {
            Pilot tp = pilot_of_unit(t);
            if (tp == null || tp.side == pi.side || !t.alive)
                return false;
            if (dist3(u.pos, u.altitude, t.pos, t.altitude) > range)
                return false;
            // A cone of 180° or more skips the facing test. Otherwise the bearing to the target
            // must lie within cone_deg either side of the facing.
            if (cone_deg < 180.0 && G.absf(G.wrapf(DetMath.angle(t.pos - u.pos) - u.facing, -Math.PI, Math.PI)) > G.deg_to_rad(cone_deg))
                return false;
            return w.visible_to_team(u.team, t);
        }

        public string order_lock(Pilot pi, SimUnit u, long id)
        {
            Dictionary d = ccfg();
            if (id < 0)
            { _set_lock(pi, 0); return ait.akl.f(); }   // a negative id drops the lock
            // An id of 0, or the current target, is a no-op. A failed lock leaves any current lock
            // in place.
            if (id == 0 || id == pi.lock_id)
                return ait.akl.f();
            SimUnit t = w.entities.get(id, null) as SimUnit;
            // Defaults: 70 units of 3-D range inside a 75° half-cone.
            if (t == null || !can_lock(pi, u, t, _f(d, ait.akl.adl(), 70.0), _f(d, ait.akl.adM(), 75.0)))
                return ait.akl.adm();
            _set_lock(pi, id);
            return ait.akl.f();
        }

        // `lock_id` is assigned through here only: the old and new targets hear about it.
        public void _set_lock(Pilot pi, long id)
        {
            // Reassigning the same id sends nothing.
            if (pi.lock_id == id)
                return;
            long was = pi.lock_id;
            pi.lock_id = id;
            if (was != 0)
            {
                Pilot w0 = pilot_of_unit(w.entities.get(was, null) as SimEntity);
                if (w0 != null)
                    w.emit_slot(w0.slot, new Dictionary{{ait.akl.cX(), ait.akl.adN()}, {ait.akl.gN(), pi.slot}, {ait.akl.F(), pi.dragon}, {ait.akl.ib(), false}});
            }
            w.emit_slot(pi.slot, new Dictionary{{ait.akl.cX(), ait.akl.adn()}, {ait.akl.F(), id}});
            if (id != 0)
            {
                Pilot p = pilot_of_unit(w.entities.get(id, null) as SimEntity);
                if (p != null)
                    w.emit_slot(p.slot, new Dictionary{{ait.akl.cX(), ait.akl.adN()}, {ait.akl.gN(), pi.slot}, {ait.akl.F(), pi.dragon}, {ait.akl.ib(), true}});
            }
        }

        public bool _airborne_ok(SimUnit u) { return u.airborne() && u.flight_phase != 3; }

        // The aim: the held bearing and pitch when one was sent, else straight ahead.
        public System.ValueTuple<Vec2, double> aim_dir(Pilot pi, SimUnit u)
        {
            // For example, a pitch of -0.5 gives a horizontal part scaled by about 0.878 and a
            // vertical part of about -0.479, together a unit vector.
            double yaw = pi.breath_aimed ? pi.breath_heading : u.facing;
            double pitch = pi.breath_aimed ? G.clampf(pi.breath_pitch, BREATH_PITCH_MIN, BREATH_PITCH_MAX) : 0.0;
            return new System.ValueTuple<Vec2, double>(DetMath.dir(yaw) * DetMath.cos(pitch), DetMath.sin(pitch));
        }

        // The requested target, then the locked one, if it is within reach and inside the aim cone.
        public SimUnit dive_target(Pilot pi, SimUnit u, long want)
        {
            Dictionary d = ccfg();
            // Reach is the dive distance (default 30) plus the ram radius (default 4). The aim
            // cone's half-angle defaults to 25°.
            double range = _f(d, ait.akl.adh(), 30.0) + _f(d, ait.akl.adO(), 4.0);
            double cos = DetMath.cos(G.deg_to_rad(_f(d, ait.akl.ado(), 25.0)));
            System.ValueTuple<Vec2, double> ad = aim_dir(pi, u);
            Vec2 fwd = ad.Item1; double fpit = ad.Item2;
            // want is tried first, then the lock; ids of 0 or less are skipped.
            foreach (long id in new long[]{want, pi.lock_id})
            {
                SimUnit t = id > 0 ? w.entities.get(id, null) as SimUnit : null;
                if (t == null || !t.alive || !t.airborne() || !can_lock(pi, u, t, range, 180.0))
                    continue;
                Vec2 h = t.pos - u.pos;
                double dz = t.altitude - u.altitude;
                double dd = G.sqrt(h.length_squared() + dz * dz);
                // The target is inside the cone when the 3-D dot product with the aim reaches dd ×
                // cos. A target practically on top of the dragon always qualifies.
                if (dd < 0.01 || h.dot(fwd) + dz * fpit >= dd * cos)
                    return t;
            }
            return null;
        }

        public string order_dive(Pilot pi, SimUnit u, long want = 0)
        {
            Dictionary d = ccfg();
            // Refusals in order: not properly airborne, tumbling, already diving, on cooldown,
            // short of stamina (default cost 25). Each returns its own error and changes nothing.
            if (!_airborne_ok(u)) return ait.akl.adP();
            if (tumbling(pi)) return ait.akl.adp();
            if (diving(pi)) return ait.akl.adQ();
            if (w.tick < pi.dive_ready) return ait.akl.adq();
            double cost = _f(d, ait.akl.adH(), 25.0);
            if (pi.stamina < cost) return ait.akl.adR();
            double reach = G.maxf(_f(d, ait.akl.adh(), 30.0), 1.0);
            double travel = reach;
            Vec2 fwd; double fpit;
            SimUnit t = dive_target(pi, u, want);
            if (t != null)
            {
                Vec2 h = t.pos - u.pos;
                double dz = t.altitude - u.altitude;
                double dd = G.maxf(G.sqrt(h.length_squared() + dz * dz), 0.01);
                fwd = h / dd; fpit = dz / dd;
                // A target sets the direction straight at it, and the dive ends at most 3 units
                // past it.
                travel = G.minf(travel, dd + 3.0);
            }
            else
            {
                System.ValueTuple<Vec2, double> ad = aim_dir(pi, u);
                fwd = ad.Item1; fpit = ad.Item2;
            }
            // the dive stops at the floor altitude.
            double floor = _f(d, ait.akl.adr(), 1.5);
            if (fpit < -1e-6 && u.altitude + fpit * travel < floor)
                travel = G.maxf((u.altitude - floor) / (-fpit), 0.0);
            Vec2 size = w.map.world_size();
            Vec2 dest = u.pos + fwd * travel;
            dest = new Vec2(G.clampf(dest.x, 2.0, size.x - 2.0), G.clampf(dest.y, 2.0, size.y - 2.0));
            // The end altitude never exceeds the higher of the current altitude and the dive
            // ceiling (default 26).
            double alt_end = G.clampf(u.altitude + fpit * travel, floor, G.maxf(u.altitude, _f(d, ait.akl.adS(), 26.0)));
            // Duration scales with travel: 0.7 s × tick_rate × (travel / reach, clamped to
            // 0.25..1), at least 2 ticks. At tick_rate 20, a travel of 17 out of 30 gives
            // round(7.9) = 8 ticks.
            long ticks_ = G.maxi(G.roundi(_f(d, ait.akl.ads(), 0.7) * w.tick_rate * G.clampf(travel / reach, 0.25, 1.0)), 2);
            // Stamina and the cooldown (default 8 s) are charged only once the dive is sure to
            // start.
            pi.stamina = G.maxf(pi.stamina - cost, 0.0);
            pi.dive_ready = w.tick + ticks(_f(d, ait.akl.adT(), 8.0));
            dives += 1;
            if (pi.breath_on) _breath_set(pi, u, false);   // no breath during a dive
            double yaw_end = fwd.length_squared() > 1e-6 ? DetMath.angle(fwd) : u.facing;
            _move(pi, MV_DIVE, yaw_end, u.pos, u.altitude, dest, alt_end, ticks_);
            u.facing = yaw_end;
            w.emit_public(new Dictionary{{ait.akl.cX(), ait.akl.adt()}, {ait.akl.F(), u.id}, {ait.akl.Hq(), pi.mv_t0}, {ait.akl.HR(), pi.mv_t1},
                {ait.akl.bk(), u.pos.x}, {ait.akl.Hp(), u.pos.y}, {ait.akl.adU(), u.altitude}, {ait.akl.bL(), dest.x}, {ait.akl.HQ(), dest.y},
                {ait.akl.adu(), alt_end}});
            return ait.akl.f();
        }

        // A scripted move of a pilot's dragon: a dive, a recovery after one, or a tumble after being rammed.
        public void _move(Pilot pi, long kind, double face, Vec2 a, double a_alt, Vec2 b, double b_alt, long n)
        {
            pi.mv = kind; pi.mv_t0 = w.tick; pi.mv_t1 = w.tick + G.maxi(n, 1);
            pi.mv_a = a; pi.mv_b = b; pi.mv_alt_a = a_alt; pi.mv_alt_b = b_alt; pi.mv_face = face;
        }

        public System.ValueTuple<Vec2, double> _mv_at(Pilot pi, long t)
        {
            // k is the elapsed fraction of the move, clamped to 0..1.
            double k = G.clampf(((double)(t - pi.mv_t0)) / ((double)G.maxi(pi.mv_t1 - pi.mv_t0, 1)), 0.0, 1.0);
            if (pi.mv == MV_TUMBLE)
                k = 1.0 - (1.0 - k) * (1.0 - k);   // a tumble starts fast and slows down
            return new System.ValueTuple<Vec2, double>(pi.mv_a.lerp(pi.mv_b, k), pi.mv_alt_a + (pi.mv_alt_b - pi.mv_alt_a) * k);
        }

        public void _update_motion(Pilot pi, SimUnit u, Dictionary cc)
        {
            if (pi.mv == MV_NONE)
                return;
            // The scripted move overrides position, altitude and facing on every tick it is
            // active.
            System.ValueTuple<Vec2, double> pt = _mv_at(pi, w.tick);
            Vec2 at = pt.Item1; double alt = pt.Item2;
            u.pos = at; u.altitude = alt;
            u.facing = pi.mv_face;
            if (pi.mv == MV_DIVE)
            {
                // The swept piece runs from last tick's point to this one, so a fast dive cannot
                // pass through a dragon between ticks.
                System.ValueTuple<Vec2, double> prv = _mv_at(pi, w.tick - 1);
                Vec2 apos = prv.Item1; double apa = prv.Item2;
                SimUnit hit = _dive_victim(pi, apos, apa, at, alt, cc);
                // A hit ends the dive at once with a ram. Otherwise the dive runs to mv_t1 and
                // ends in _dive_end, while recoveries and tumbles simply stop at mv_t1.
                if (hit != null) _ram(pi, u, hit, cc);
                else if (w.tick >= pi.mv_t1) _dive_end(pi, u, cc);
            }
            else if (w.tick >= pi.mv_t1)
                pi.mv = MV_NONE;
        }

        // The enemy dragon the swept segment of this tick passes closest to first.
        public SimUnit _dive_victim(Pilot pi, Vec2 a, double aa, Vec2 b, double ba, Dictionary cc)
        {
            double reach = _f(cc, ait.akl.adO(), 4.0);
            Vec2 seg = b - a; double sd = ba - aa;
            double len2 = seg.length_squared() + sd * sd;
            SimUnit best = null; double best_t = Double.PositiveInfinity;
            for (int i = 0; i < pilots.Count; i++)
            {
                Pilot pj = pilots[i];
                if (pj.side == pi.side)
                    continue;
                SimUnit t = dragon_of(pj);
                if (t == null || !t.alive || !t.airborne())
                    continue;
                Vec2 rel = t.pos - a; double rza = t.altitude - aa;
                // k is the fraction along the 3-D sweep that comes closest to the dragon. A
                // zero-length sweep tests only its start.
                double k = len2 > 1e-9 ? G.clampf((rel.dot(seg) + rza * sd) / len2, 0.0, 1.0) : 0.0;
                double d = dist3(a + seg * k, aa + sd * k, t.pos, t.altitude);
                // A dragon counts when it is within the ram radius plus half its own radius. The
                // smallest k, meaning the first dragon met, wins.
                if (d <= reach + t.radius * 0.5 && k < best_t) { best_t = k; best = t; }
            }
            return best;
        }

        // A ram: damage to the target and, if it survives, a knocked-down tumble; the rammer recovers upward.
        public void _ram(Pilot pi, SimUnit u, SimUnit t, Dictionary cc)
        {
            rams += 1;
            // The direction of the dive, or the facing if the dive had no length.
            Vec2 fwd = pi.mv_b - pi.mv_a; fwd = fwd.length_squared() > 1e-6 ? fwd.normalized() : DetMath.dir(u.facing);
            _hit(pi, u, t, _f(cc, ait.akl.adV(), 80.0), ait.akl.BI(), ait.akl.iH());
            Pilot tp = pilot_of_unit(t);
            long tback = -1;
            if (tp != null && t.alive)
            {
                if (tp.breath_on) _breath_set(tp, t, false);
                Vec2 wsz = w.map.world_size();
                Vec2 dest = t.pos + fwd * _f(cc, ait.akl.adv(), 10.0);
                dest = new Vec2(G.clampf(dest.x, 2.0, wsz.x - 2.0), G.clampf(dest.y, 2.0, wsz.y - 2.0));
                double floor0 = G.maxf(_f(cc, ait.akl.adr(), 1.5), 3.0);
                // The victim drops by a set amount (default 4), but not below the lower of floor0
                // (at least 3) and its current height. Altitude 12 falls to 8, altitude 5 falls to
                // 3, and altitude 2 stays at 2.
                double fall = G.maxf(t.altitude - _f(cc, ait.akl.adW(), 4.0), G.minf(floor0, t.altitude));
                // The victim is pushed 10 units along the dive (default) over a 1 s tumble
                // (default). tback tells observers when the tumble ends, or is -1 if there was
                // none.
                _move(tp, MV_TUMBLE, t.facing, t.pos, t.altitude, dest, fall, ticks(_f(cc, ait.akl.adw(), 1.0)));
                tback = tp.mv_t1;
            }
            w.emit_public(new Dictionary{{ait.akl.cX(), ait.akl.adX()}, {ait.akl.F(), u.id}, {ait.akl.NB(), t.id},
                {ait.akl.bx(), t.pos.x}, {ait.akl.gn(), t.pos.y}, {ait.akl.dB(), t.altitude}, {ait.akl.HR(), tback}});
            // The rammer rises 1 and moves 2 units on, over half the recovery time.
            _move(pi, MV_RECOVER, u.facing, u.pos, u.altitude, u.pos + fwd * 2.0, u.altitude + 1.0, ticks(_f(cc, ait.akl.adx(), 0.8) * 0.5));
        }

        // A dive that ends low without hitting a dragon bursts on the ground troops around it.
        public void _dive_end(Pilot pi, SimUnit u, Dictionary cc)
        {
            pi.mv = MV_NONE;
            // A dive ending above the burst altitude (default 5) just stops.
            if (u.altitude > _f(cc, ait.akl.adY(), 5.0))
                return;
            shocks += 1;
            double radius = _f(cc, ait.akl.adK(), 8.0);
            double cap = _f(cc, ait.akl.ady(), 45.0);
            List<System.ValueTuple<SimUnit, double>> hit = new List<System.ValueTuple<SimUnit, double>>();
            for (int i = 0; i < w.units.Count; i++)
            {
                SimUnit t = w.units[i];
                // Only enemy ground units take the burst.
                if (!t.alive || t.is_air || t.team == u.team || !w.is_enemy(u.team, t.team))
                    continue;
                double d = G.maxf(t.pos.distance_to(u.pos) - t.radius, 0.0);
                if (d > radius)
                    continue;
                // The damage share falls from 1 at the centre to 0.5 at the edge. A unit 4 units
                // in, with a radius of 8, gets 0.75, which is 33.75 of the default cap of 45.
                hit.append(new System.ValueTuple<SimUnit, double>(t, 1.0 - 0.5 * (d / G.maxf(radius, 0.1))));
            }
            Array hits = new Array();
            foreach (System.ValueTuple<SimUnit, double> pr in hit)
            {
                SimUnit t = pr.Item1;
                double gain = pr.Item2;
                // Targets were gathered first, so one killed earlier in this loop is skipped.
                if (!t.alive)
                    continue;
                // Units with the class tested here take a reduced share (default 0.3) and are not
                // toppled.
                bool cav = t.classes.has(ait.akl.Bi());
                double dmg = _deal(pi, u, t, cap * gain * (cav ? _f(cc, ait.akl.adZ(), 0.3) : 1.0), ait.akl.BI());
                if (!cav && t.alive) w.knockback.topple(t, _f(cc, ait.akl.adz(), 1.0));
                if (dmg > 0.0)
                    hits.append(new Array{t.id, G.roundi(dmg), 0L});
            }
            if (hits.Count > 0)
                w.emit_slot(pi.slot, new Dictionary{{ait.akl.cX(), ait.akl.aEA()}, {ait.akl.Fd(), ait.akl.iH()}, {ait.akl.eq(), hits}});
            w.emit_public(new Dictionary{{ait.akl.cX(), ait.akl.aEa()}, {ait.akl.F(), u.id}, {ait.akl.bx(), u.pos.x}, {ait.akl.gn(), u.pos.y}, {ait.akl.hx(), radius}, {ait.akl.af(), hit.Count}});
            // After a burst, the dragon recovers 3 units forward and upward (default 3) over the
            // full recovery time.
            _move(pi, MV_RECOVER, u.facing, u.pos, u.altitude, u.pos + DetMath.dir(u.facing) * 3.0, u.altitude + _f(cc, ait.akl.aEB(), 3.0), ticks(_f(cc, ait.akl.adx(), 0.8)));
        }

        // A held breath burns every few ticks, heat accrues, and at the limit it shuts itself off.

        public void _update_combat()
        {
            Dictionary cc = ccfg();
            double range = _f(cc, ait.akl.aEb(), 95.0);
            for (int i = 0; i < pilots.Count; i++)
            {
                // The alternating order keeps either end of the list from always acting first.
                Pilot pi = pilot_turn(i);
                SimUnit u = dragon_of(pi);
                if (u == null || !u.alive)
                {
                    // A dead dragon drops its lock, its breath and its scripted move.
                    if (pi.lock_id != 0) _set_lock(pi, 0);
                    if (pi.breath_on) _breath_set(pi, null, false);
                    pi.mv = MV_NONE;
                    continue;
                }
                if (pi.lock_id != 0)
                {   // the lock drops once its target leaves range or sight
                    SimUnit t = w.entities.get(pi.lock_id, null) as SimUnit;
                    // A lock holds out to a wider range (default 95) than it takes to make one,
                    // with no cone test.
                    if (t == null || !can_lock(pi, u, t, range, 180.0)) _set_lock(pi, 0);
                }
                _update_motion(pi, u, cc);
                _update_breath(pi, u, cc);
            }
            if (breath_queue.Count == 0) return;
            // All cones are gathered first, then the damage is dealt.
            var pend = new List<System.ValueTuple<Pilot, SimUnit, List<System.ValueTuple<SimEntity, double, bool>>>>();
            for (int i = 0; i < breath_queue.Count; i++)
                pend.Add(new System.ValueTuple<Pilot, SimUnit, List<System.ValueTuple<SimEntity, double, bool>>>(breath_queue[i].Item1, breath_queue[i].Item2, _cone_targets(breath_queue[i].Item1, breath_queue[i].Item2, cc)));
            breath_queue.Clear();
            foreach (System.ValueTuple<Pilot, SimUnit, List<System.ValueTuple<SimEntity, double, bool>>> pt in pend)
            {
                Pilot pi = pt.Item1; SimUnit u = pt.Item2; List<System.ValueTuple<SimEntity, double, bool>> targets = pt.Item3;
                // Counts each queued cone, whether it hits or not.
                breath_ticks += 1;
                Array hits = new Array();
                foreach (System.ValueTuple<SimEntity, double, bool> pr in targets)
                {
                    SimEntity t = pr.Item1; double dmg = pr.Item2; bool dragon = pr.Item3;
                    if (!t.alive)
                        continue;
                    double d = _deal(pi, u, t, dmg, ait.akl.It());
                    if (d > 0.0)
                        hits.append(new Array{t.id, G.roundi(d), dragon ? 1L : 0L});
                }
                if (hits.Count > 0)
                {
                    breath_hits += 1;
                    w.emit_slot(pi.slot, new Dictionary{{ait.akl.cX(), ait.akl.aEA()}, {ait.akl.Fd(), ait.akl.gt()}, {ait.akl.eq(), hits}});
                }
            }
        }

        public void _update_breath(Pilot pi, SimUnit u, Dictionary cc)
        {
            bool overheated = w.tick < pi.overheat_until;
            bool want = pi.breath_held && !overheated && !diving(pi) && !tumbling(pi) && _airborne_ok(u);
            // Toggling the breath sends its message. While it is held, only aim changes beyond
            // 0.12 rad of pitch or 0.15 rad of heading since the last message send it again.
            if (want != pi.breath_on)
                _breath_set(pi, u, want);
            else if (want && (G.absf(G.wrapf(pi.breath_pitch - pi.breath_sent_pitch, -Math.PI, Math.PI)) > 0.12 ||
                              G.absf(G.wrapf(pi.breath_heading - pi.breath_sent_heading, -Math.PI, Math.PI)) > 0.15))
                _breath_set(pi, u, true);   // re-aim while held
            if (!pi.breath_on)
            {
                // Cooling (default 30) and heating (default 22) both scale with w.dt. At a w.dt of
                // 0.05, heat rises 1.1 per tick and reaches the default limit of 100 after 91
                // ticks.
                pi.heat = G.maxf(pi.heat - _f(cc, ait.akl.aEC(), 30.0) * w.dt, 0.0);
                return;
            }
            pi.heat += _f(cc, ait.akl.aEc(), 22.0) * w.dt;
            if (pi.heat >= heat_max())
            {
                pi.heat = heat_max();
                // Overheating locks the breath out (default 1.5 s) and tells only the owning slot.
                pi.overheat_until = w.tick + ticks(_f(cc, ait.akl.aED(), 1.5));
                overheats += 1;
                _breath_set(pi, u, false);
                w.emit_slot(pi.slot, new Dictionary{{ait.akl.cX(), ait.akl.aEd()}, {ait.akl.hY(), pi.overheat_until}});
                return;
            }
            if (w.tick >= pi.cone_next)
            {
                // Cones fire on a cadence (default 0.25 s). _breath_set resets cone_next on
                // ignition, so the first cone fires at once.
                pi.cone_next = w.tick + ticks(_f(cc, ait.akl.aEE(), 0.25));
                breath_queue.Add(new System.ValueTuple<Pilot, SimUnit>(pi, u));
            }
        }

        // The on/off message carries the heading and pitch so observers can draw the cone.
        public void _breath_set(Pilot pi, SimUnit u, bool on)
        {
            bool was = pi.breath_on;
            pi.breath_on = on;
            // What was last announced is kept, so _update_breath can tell when re-aiming is worth
            // another message.
            pi.breath_sent_pitch = pi.breath_pitch;
            pi.breath_sent_heading = pi.breath_heading;
            if (on && !was)
                pi.cone_next = w.tick;
            // With no unit (the dragon is dead), the stored dragon id and the raw heading are
            // used.
            long attacker = u != null ? u.id : (long)pi.dragon;
            double yaw = u != null ? breath_yaw(pi, u) : pi.breath_heading;
            w.emit_public(new Dictionary{{ait.akl.cX(), ait.akl.aEe()}, {ait.akl.F(), attacker}, {ait.akl.ib(), on},
                {ait.akl.Ia(), w.tick}, {ait.akl.eq(), yaw}, {ait.akl.NO(), pi.breath_pitch}});
        }

        // The breath's yaw: the aimed heading, limited to an angle either side of the facing.
        public double breath_yaw(Pilot pi, SimUnit u)
        {
            if (!pi.breath_aimed)
                return u.facing;
            double lim = G.deg_to_rad(_f(ccfg(), ait.akl.adf(), 75.0));
            // For example, facing 0 and heading 2.0 rad with the default 75° limit (about 1.309
            // rad) give 1.309.
            return G.wrapf(u.facing + G.clampf(G.wrapf(pi.breath_heading - u.facing, -Math.PI, Math.PI), -lim, lim), -Math.PI, Math.PI);
        }

        public System.ValueTuple<Vec2, double> breath_axis(Pilot pi, SimUnit u) {
            // A unit 3-D axis built from the limited yaw and the clamped pitch.
            double p = G.clampf(pi.breath_pitch, BREATH_PITCH_MIN, BREATH_PITCH_MAX); return new System.ValueTuple<Vec2, double>(DetMath.dir(breath_yaw(pi, u)) * DetMath.cos(p), DetMath.sin(p)); }

        // Inside the cone: within range, and within the half-angle of the 3-D axis; point-blank always counts.
        public static bool in_breath(Vec2 ax, double ay, SimUnit u, Vec2 p, double alt, double r, double cos_half)
        {
            Vec2 h = p - u.pos;
            double dz = alt - u.altitude;
            double dd = h.length_squared() + dz * dz;
            if (dd > r * r)
                return false;
            // Anything within 1.5 units (1.5² = 2.25) counts, regardless of direction.
            if (dd < 2.25)
                return true;
            double ahead = h.dot(ax) + dz * ay;
            // The squared form of angle ≤ half-angle, which is valid because ahead is positive.
            return ahead > 0.0 && ahead * ahead >= dd * cos_half * cos_half;
        }

        public double ground_alt_mult(double alt)
        {
            // a line between two multipliers over an altitude band, clamped at both ends.
            Dictionary cc = ccfg();
            Dictionary slope = G.Dn(cc.get(ait.akl.aEF(), new Dictionary()));
            double at0 = _f(slope, ait.akl.aEf(), 4.0);
            double span = G.maxf(_f(slope, ait.akl.aEG(), 16.0), at0 + 0.1);
            double u = G.clampf((alt - at0) / (span - at0), 0.0, 1.0);
            // Defaults: 1.5 at altitude 4 or lower, 0.6 at 16 or higher, and linear between, so
            // altitude 10 gives 1.05. span is kept above at0.
            return _f(slope, ait.akl.aEg(), 1.5) + (_f(slope, ait.akl.aEH(), 0.6) - _f(slope, ait.akl.aEg(), 1.5)) * u;
        }

        // Everything the breath touches: enemy units (pilots' dragons at their own rate) and the enemy king's buildings.
        public List<System.ValueTuple<SimEntity, double, bool>> _cone_targets(Pilot pi, SimUnit u, Dictionary cc)
        {
            double r = _f(cc, ait.akl.adF(), 20.0);
            double cos_half = DetMath.cos(G.deg_to_rad(_f(cc, ait.akl.aEh(), 20.0)));
            double cos_fire = DetMath.cos(G.deg_to_rad(_f(cc, ait.akl.aEh(), 20.0) + 12.0));   // buildings get a wider cone
            System.ValueTuple<Vec2, double> ad = breath_axis(pi, u);
            Vec2 ax = ad.Item1; double ay = ad.Item2;
            double dmg = _f(cc, ait.akl.aEI(), 20.0);
            double ground = dmg * ground_alt_mult(u.altitude);
            var found = new List<System.ValueTuple<SimEntity, double, bool>>();
            for (int i = 0; i < w.units.Count; i++)
            {
                SimUnit t = w.units[i];
                if (!t.alive || t.team == u.team || t.id == u.id || !w.is_enemy(u.team, t.team))
                    continue;
                // Units count with half their radius added to the range, at their flight altitude,
                // or at 0 on the ground.
                if (!in_breath(ax, ay, u, t.pos, alt_of(t), r + t.radius * 0.5, cos_half))
                    continue;
                bool dragon = pilot_of_unit(t) != null;
                // Pilots' dragons take a share (default 0.6), other air units take full damage,
                // and ground units take the altitude-scaled amount.
                found.Add(new System.ValueTuple<SimEntity, double, bool>(t, dragon ? dmg * _f(cc, ait.akl.aEi(), 0.6) : (t.is_air ? dmg : ground), dragon));
            }
            for (int i = 0; i < w.buildings.Count; i++)
            {
                SimBuilding b = w.buildings[i];
                // Only enemy king-owned buildings burn.
                if (!b.alive || b.team == u.team || !is_king_slot(b.owner))
                    continue;
                double rb = b.pos.distance_to(u.pos), edge = b.edge_distance(u.pos);
                // Buildings are tested at the point of their edge nearest the dragon, no higher
                // than altitude 3, with a wider cone, and take the ground amount.
                Vec2 p = rb > 0.01 ? b.pos + (u.pos - b.pos) * ((rb - edge) / rb) : b.pos;
                if (in_breath(ax, ay, u, p, G.minf(u.altitude, 3.0), r, cos_fire))
                    found.Add(new System.ValueTuple<SimEntity, double, bool>(b, ground, false));
            }
            return found;
        }

        public double _deal(Pilot pi, SimUnit u, SimEntity t, double dmg, string type)
        {
            double before = t.hp;
            w.deal_damage(t, new Dictionary{{ait.akl.Bh(), type}, {ait.akl.be(), dmg}, {ait.akl.BH(), 1.0}},
                new Dictionary(), pi.slot, u.id);
            // Reports the HP actually removed, not the requested amount; overkill past 0 is not
            // counted.
            double dealt = G.maxf(before - G.maxf(t.hp, 0.0), 0.0);
            Pilot victim = pilot_of_unit(t);
            // Credited to the attacker's side, clamped to 0..1.
            double[] acc_ = victim != null ? dealt_dragons : (t is SimBuilding ? dealt_structures : dealt_units);
            acc_[G.clampi(pi.side, 0, 1L)] += dealt;

            // The victim pilot is told who hit it, how hard, and from where.
            if (victim != null && dealt > 0.0)
                w.emit_slot(victim.slot, new Dictionary{{ait.akl.cX(), ait.akl.aEJ()}, {ait.akl.gN(), u.id}, {ait.akl.dc(), G.roundi(dealt)},
                    {ait.akl.bx(), u.pos.x}, {ait.akl.gn(), u.pos.y}});
            return dealt;
        }

        public void _hit(Pilot pi, SimUnit u, SimUnit t, double dmg, string type, string kind)
        {
            double dealt = _deal(pi, u, t, dmg, type);
            // Only the attacker's slot is told, and only when damage landed.
            if (dealt > 0.0)
                w.emit_slot(pi.slot, new Dictionary{{ait.akl.cX(), ait.akl.aEA()}, {ait.akl.Fd(), kind}, {ait.akl.eq(), new Array{new Array{t.id, G.roundi(dealt), 1L}}}});
        }

        public void _hash_combat(List<double> f)
        {
            for (int i = 0; i < pilots.Count; i++) {
                Pilot pi = pilots[i];
                f.append(pi.breath_on ? 1.0 : 0.0); f.append(pi.breath_held ? 1.0 : 0.0);
                f.append(pi.breath_pitch); f.append(pi.breath_heading); f.append(pi.heat); f.append(pi.overheat_until);
                f.append(pi.cone_next); f.append(pi.dive_ready);
                f.append(pi.mv); f.append(pi.mv_t0); f.append(pi.mv_t1);
                f.append(pi.mv_a.x); f.append(pi.mv_a.y); f.append(pi.mv_b.x); f.append(pi.mv_b.y);
                f.append(pi.mv_alt_a); f.append(pi.mv_alt_b); f.append(pi.mv_face);
            }
        }

        /// <summary>
        /// Ground units are treated as being at altitude 0.
        /// </summary>
        public static double alt_of(SimEntity e) { SimUnit u = e as SimUnit; return (u != null && u.is_air) ? u.altitude : 0.0; }
        /// <summary>
        /// Active through mv_t1 inclusive.
        /// </summary>
        public bool moving(Pilot pi) { return pi.mv != MV_NONE && w.tick <= pi.mv_t1; }
        public bool diving(Pilot pi) { return pi.mv == MV_DIVE && moving(pi); }
        public bool tumbling(Pilot pi) { return pi.mv == MV_TUMBLE && moving(pi); }
        public Dictionary ccfg() { return G.Dn(cfg.get(ait.akl.Fm(), new Dictionary())); }
        public static double dist3(Vec2 a, double aa, Vec2 b, double ba) {
            double dz = aa - ba; return G.sqrt(a.distance_squared_to(b) + dz * dz); }

        // ------------------------------------------------------------------------------------------ AI pilots

        public static double turn_sign(Pilot pi) { return pi.side == 0 ? 1.0 : -1.0; }

        public long _ai_lane_for(long k)
        {
            // Seats 0..5 map to lanes 1, 0, 2, 1, 0, 2, clamped to the lanes that exist. With two
            // lanes, seats take 1, 0, 1, 1, 0, 1; with one lane or none, always 0.
            long[] order = new long[]{1, 0, 2, 1, 0, 2};
            long count = G.maxi(lanes.Count, 1);
            return G.clampi(order[k % order.Length], 0, count - 1);
        }

        public Dictionary ai_level_cfg(string lvl)
        {
            Dictionary levels = G.Dn(G.Dn(cfg.get(ait.akl.fj(), new Dictionary())).get(ait.akl.Ez(), new Dictionary()));
            // An unknown level falls back to the block under a fixed default key.
            return G.Dn(levels.get(lvl, levels.get(ait.akl.Fv(), new Dictionary())));
        }

        // A deterministic roll in 0..1 from the match seed, the tick, the slot and a salt.
        public double ai_roll(long slot, long salt)
        {
            // Mixes the seed, tick, slot and salt, then scrambles them. The same inputs always
            // give the same value, in 0 .. 0.99999. Callers use different salts (7, 21, 23, 31,
            // 33, 35), so draws within one tick differ.
            ulong h = (ulong)(w.match_seed * 6364136223846793005L + w.tick * 1442695040888963407L + slot * 2654435761L + salt * 97L);
            h ^= h >> 33;
            h *= 18397679294719823053UL;
            h ^= h >> 33;
            h *= 14181476777654086739UL;
            h ^= h >> 33;
            return (h % 100000UL) / 100000.0;
        }

        public void _update_ai()
        {
            long summon_every = ticks(_f(G.Dn(cfg.get(ait.akl.fj(), new Dictionary())), ait.akl.adC(), 8.0));
            for (int i = 0; i < pilots.Count; i++)
            {
                Pilot pi = pilot_turn(i);
                // Summon attempts run on a cadence (default 8 s), offset by slot × 7 ticks, and
                // are checked regardless of the decision timer.
                if (pi.ai && (w.tick + pi.slot * 7) % summon_every == 0) _ai_summon(pi);
                if (!pi.ai || w.tick < pi.ai_next)
                    continue;
                Dictionary lc = ai_level_cfg(pi.ai_level);
                // The next decision is scheduled before the dragon is checked, so a dead or
                // tumbling dragon still waits a full interval (default 0.5 s).
                pi.ai_next = w.tick + ticks(_f(lc, ait.akl.adc(), 0.5));
                SimUnit u = dragon_of(pi);
                if (u == null || !u.alive || !u.is_air || tumbling(pi))
                    continue;
                _ai_think(pi, u, lc);
            }
            for (int i = 0; i < ai_steers.Count; i++)
                if (ai_steers[i].Item1.alive) w.air.order_steer(ai_steers[i].Item1, ai_steers[i].Item2);
            ai_steers.Clear();
        }

        // One decision: retreat to the roost when hurt or spent, duel a nearby enemy dragon, or work the lane.
        public void _ai_think(Pilot pi, SimUnit u, Dictionary lc)
        {
            Dictionary ai = G.Dn(cfg.get(ait.akl.fj(), new Dictionary()));
            Dictionary cc = ccfg();
            // Defaults for a fresh command. The held entry is 0, so a bot lets go of its breath
            // unless a branch sets it.
            Dictionary c = new Dictionary{{ait.akl.ib(), true}, {ait.akl.bR(), 0L}, {ait.akl.mU(), 0L}, {ait.akl.Nd(), 0L}};
            double hpf = u.hp / G.maxf(u.max_hp, 1.0);
            double stf = pi.stamina / G.maxf(stamina_max(), 1.0);
            // Retreat has hysteresis: it is entered below the HP share (default 0.3) or the
            // stamina share (default 0.12), and left only at 95% HP and 90% stamina.
            if (pi.ai_state == AI_RETREAT)
            {
                if (hpf >= 0.95 && stf >= 0.9) pi.ai_state = AI_LANE;
            }
            else if (hpf < _f(lc, ait.akl.hb(), 0.3) || stf < _f(ai, ait.akl.adD(), 0.12))
            {
                pi.ai_state = AI_RETREAT;
                // -1 drops the lock through order_lock.
                if (pi.lock_id != 0) c[ait.akl.ND()] = -1L;
            }
            double heading;
            if (pi.ai_state == AI_RETREAT)
            {
                Vec2 to = roost[pi.side] - u.pos;
                double dist = to.length();
                heading = DetMath.angle(to);
                double perch = _f(dcfg(), ait.akl.@add(), 24.0);
                double low = _f(dcfg(), ait.akl.adE(), 8.0) - 2.0;
                // Inside 0.6 of the perch radius, the bot circles a quarter turn off the bearing,
                // pushing the entry _alt_axis also fills to -1 until its altitude reaches 2 below
                // the roost altitude limit.
                if (dist < perch * 0.6)
                {   // circle over the roost and sink
                    heading = G.wrapf(heading + turn_sign(pi) * Math.PI * 0.5, -Math.PI, Math.PI);
                    c[ait.akl.bR()] = u.altitude > low ? -1L : 0L;
                    c[ait.akl.mU()] = -1L;
                }
                else
                {
                    c[ait.akl.mU()] = dist > 40.0 ? 1L : 0L;
                    // Farther out, the bot holds cruise height (default 13) until it is within 0.9
                    // of the perch radius, then descends.
                    c[ait.akl.bR()] = dist < perch * 0.9 ? (u.altitude > low ? -1L : 0L) : _alt_axis(u.altitude, _f(ai, ait.akl.ade(), 13.0));
                }
            }
            else
            {
                SimUnit foe = _ai_foe(pi, u, _f(lc, ait.akl.XL(), 50.0), hpf);
                if (foe != null)
                {
                    pi.ai_state = AI_DUEL;
                    heading = _ai_duel(pi, u, foe, lc, cc, c);
                }
                else
                {
                    pi.ai_state = AI_LANE;
                    if (pi.lock_id != 0) c[ait.akl.ND()] = -1L;
                    heading = _ai_lane(pi, u, lc, cc, c);
                }
            }
            c[ait.akl.eq()] = heading;
            _ai_roll(pi, u, lc, c);
            // For example, a side 1 pilot in AI_DUEL increments ai_states[5].
            ai_states[G.clampi(pi.side, 0, 1) * 3 + G.clampi(pi.ai_state, 0, 2)] += 1;
            ai_steers.Add(new System.ValueTuple<SimUnit, Dictionary>(u, c));
        }

        /// <summary>
        /// A 1.5-unit dead band: wanting 13, altitude 11 gives 1, altitude 14 gives 0, and altitude
        /// 15 gives -1.
        /// </summary>
        public static long _alt_axis(double alt, double want) { return alt < want - 1.5 ? 1 : (alt > want + 1.5 ? -1 : 0); }

        // Keep the current lock while it holds, else pick the nearest weak enemy dragon not sheltered by a tower.
        public SimUnit _ai_foe(Pilot pi, SimUnit u, double reach, double hpf)
        {
            SimUnit locked = w.entities.get(pi.lock_id, null) as SimUnit;
            // The current lock is kept out to 1.3 times reach.
            if (locked != null && locked.alive && can_lock(pi, u, locked, reach * 1.3, 180.0))
                return locked;
            SimUnit best = null; double best_score = Double.PositiveInfinity;
            for (int i = 0; i < pilots.Count; i++)
            {
                Pilot pj = pilots[i];
                if (pj.side == pi.side)
                    continue;
                SimUnit t = dragon_of(pj);
                if (t == null || !t.alive || !t.airborne() || !can_lock(pi, u, t, reach, 180.0))
                    continue;
                double thp = t.hp / G.maxf(t.max_hp, 1.0);
                if (hpf < 0.45 && thp > hpf + 0.15)
                    continue;   // hurt: only take on weaker foes
                // A foe above a quarter of its HP that is near one of its own towers or gates (26
                // units) is left alone.
                if (thp > 0.25 && _near_enemy_tower(t.pos, pi.side, 26.0))
                    continue;
                // Score is distance × (0.5 + HP share). A foe 20 units away at full HP scores 30,
                // and one 40 units away at 10% scores 24, so the weaker, farther foe is chosen.
                double score = dist3(u.pos, u.altitude, t.pos, t.altitude) * (0.5 + thp);
                if (score < best_score) { best_score = score; best = t; }
            }
            return best;
        }

        public bool _near_enemy_tower(Vec2 p, long side, double r)
        {
            // Gates count as towers here.
            for (int i = 0; i < towers.Count; i++)
            {
                Tower tw = towers[i];
                if (tw.down || tw.side == side)
                    continue;
                SimBuilding b = w.entities.get(tw.id, null) as SimBuilding;
                if (b != null && b.alive && b.edge_distance(p) <= r)
                    return true;
            }
            return false;
        }

        public double _ai_duel(Pilot pi, SimUnit u, SimUnit t, Dictionary lc, Dictionary cc, Dictionary c)
        {
            // A lock is requested only when the pilot is not already locked on this foe.
            if (pi.lock_id != t.id) c[ait.akl.ND()] = t.id;
            // Heads for a point 3 units ahead along the foe's facing.
            Vec2 lead = t.pos + DetMath.dir(t.facing) * 3.0;
            double heading = DetMath.angle(lead - u.pos);
            double dist = dist3(u.pos, u.altitude, t.pos, t.altitude);
            double off = G.absf(G.wrapf(DetMath.angle(t.pos - u.pos) - u.facing, -Math.PI, Math.PI));
            // Holds 3 units above the foe and a distance band of 8 to 24.
            c[ait.akl.bR()] = _alt_axis(u.altitude, t.altitude + 3.0);
            c[ait.akl.mU()] = dist > 24.0 ? 1L : (dist < 8.0 ? -1L : 0L);
            // The dive window runs from 8 units to 90% of dive reach, within 30° of facing, and
            // needs a level-based chance to pass. Otherwise the bot breathes when within 95% of
            // breath range and 80% of the yaw limit.
            if (_ai_can_dive(pi, u, t.pos, t.altitude, lc, cc, 8.0, 30.0))
                _ai_dive(pi, u, t.pos, t.altitude, t.id, lc, c);
            else if (dist <= _f(cc, ait.akl.adF(), 20.0) * 0.95 && off < G.deg_to_rad(_f(cc, ait.akl.adf(), 75.0) * 0.8))
                _ai_breathe(pi, u, t.pos, t.altitude, lc, c);
            return heading;
        }

        public void _ai_breathe(Pilot pi, SimUnit u, Vec2 at, double alt, Dictionary lc, Dictionary c)
        {
            double spread = G.deg_to_rad(_f(lc, ait.akl.adG(), 6.0));
            Vec2 to = at - u.pos;
            double flat = G.maxf(to.length(), 0.5);
            // The aim is jittered by up to ± spread (default 6°), using rolls salted 21 and 23.
            c[ait.akl.NE()] = G.wrapf(DetMath.angle(to) + (ai_roll(pi.slot, 21) - 0.5) * 2.0 * spread, -Math.PI, Math.PI);
            c[ait.akl.Ne()] = G.clampf(DetMath.atan2(alt - u.altitude, flat) + (ai_roll(pi.slot, 23) - 0.5) * 2.0 * spread, BREATH_PITCH_MIN, BREATH_PITCH_MAX);
            // Holds the breath only while heat is under a share of the limit (default 0.85).
            if (pi.heat < heat_max() * _f(lc, ait.akl.adg(), 0.85)) c[ait.akl.Nd()] = 1L;
        }

        public bool _ai_can_dive(Pilot pi, SimUnit u, Vec2 at, double alt, Dictionary lc, Dictionary cc, double min_d, double cone_deg)
        {
            // Needs the cooldown over, no dive in progress, and stamina 15 above the dive cost.
            if (w.tick < pi.dive_ready || diving(pi) || pi.stamina < _f(cc, ait.akl.adH(), 25.0) + 15.0)
                return false;
            double dist = dist3(u.pos, u.altitude, at, alt);
            if (dist < min_d || dist > _f(cc, ait.akl.adh(), 30.0) * 0.9)
                return false;
            if (G.absf(G.wrapf(DetMath.angle(at - u.pos) - u.facing, -Math.PI, Math.PI)) > G.deg_to_rad(cone_deg))
                return false;
            // A chance roll, salted 31, against the level's dive chance (default 0.5).
            return ai_roll(pi.slot, 31) < _f(lc, ait.akl.iH(), 0.5);
        }

        public void _ai_dive(Pilot pi, SimUnit u, Vec2 at, double alt, long tg, Dictionary lc, Dictionary c)
        {
            double spread = G.deg_to_rad(_f(lc, ait.akl.adG(), 6.0));
            Vec2 to = at - u.pos;
            double flat = G.maxf(to.length(), 0.5);
            c[ait.akl.NE()] = G.wrapf(DetMath.angle(to) + (ai_roll(pi.slot, 33) - 0.5) * 2.0 * spread, -Math.PI, Math.PI);
            c[ait.akl.Ne()] = G.clampf(DetMath.atan2(alt - u.altitude, flat) + (ai_roll(pi.slot, 35) - 0.5) * 2.0 * spread, BREATH_PITCH_MIN, BREATH_PITCH_MAX);
            // Sets the dive command, with a target id only when one is given, and releases the
            // breath.
            c[ait.akl.dB()] = ait.akl.iH();
            if (tg > 0) c[ait.akl.NB()] = tg;
            c[ait.akl.Nd()] = 0L;
        }

        public long _enemy_units_near(long side, Vec2 p, double r)
        {
            long n = 0;
            for (int i = 0; i < tracks.Count; i++)
            {
                Track t = tracks[i];
                // Counts tracked enemy units only, so kings and guards, which get no Track, are
                // left out.
                if (t.side == side || t.id < 0)
                    continue;
                SimUnit u = w.entities.get(t.id, null) as SimUnit;
                if (u != null && u.alive && u.pos.distance_squared_to(p) <= r * r) n += 1;
            }
            return n;
        }

        // Lane work: hold just behind the front (or over a tower under attack), hunt nearby enemy troops,
        // and go for the next enemy structure when escorted or strong enough.
        public double _ai_lane(Pilot pi, SimUnit u, Dictionary lc, Dictionary cc, Dictionary c)
        {
            Dictionary ai = G.Dn(cfg.get(ait.akl.fj(), new Dictionary()));
            double cruise = _f(ai, ait.akl.ade(), 13.0);
            long li = G.clampi(pi.ai_lane, 0, lanes.Count - 1);
            Lane ln = lanes[(int)li];
            double back = pi.side == 0 ? -1.0 : 1.0;
            // The post is 3% of the lane behind the front, toward the pilot's own end.
            Vec2 post = lane_point(ln, ln.front + back * 0.03);
            for (int i = 0; i < towers.Count; i++)
            {
                Tower tw = towers[i];
                if (tw.down || tw.side != pi.side)
                    continue;
                SimBuilding b = w.entities.get(tw.id, null) as SimBuilding;
                // An own tower or gate damaged in the last 3 s and within 90 units replaces the
                // post; the first one found wins.
                if (b != null && b.alive && w.tick - b.last_damage_tick < ticks(3.0) && b.pos.distance_to(u.pos) < 90.0)
                {
                    post = b.pos;
                    break;
                }
            }
            SimUnit prey = null;
            // Prey is the nearest tracked enemy unit within a reach (default 34) of the post, not
            // of the dragon.
            double prey_d = _f(ai, ait.akl.adI(), 34.0);
            for (int i = 0; i < tracks.Count; i++)
            {
                Track t = tracks[i];
                if (t.side == pi.side || t.id < 0)
                    continue;
                SimUnit e = w.entities.get(t.id, null) as SimUnit;
                if (e == null || !e.alive)
                    continue;
                double d = e.pos.distance_to(post);
                if (d < prey_d) { prey_d = d; prey = e; }
            }
            SimBuilding siege = null;
            SimBuilding next = _next_enemy_structure(pi.side, li);
            if (next != null)
            {
                bool escorted = _own_units_near(pi.side, next.pos, 30.0) >= 2;
                long siege_level = G.I(ai.get(ait.akl.adi(), 5L));
                bool strong = level(pi.slot) >= siege_level && hpf_of(u) >= 0.6;
                // The bot sieges when at least two own units are within 30 units of the target, or
                // when it is strong (at the siege level, default 5, with 60% HP) and either has no
                // prey or is at least 4 levels above that. At level 7 it keeps hunting prey; at
                // level 9 it sieges.
                if (escorted || (strong && (prey == null || level(pi.slot) >= siege_level + 4)))
                {
                    siege = next;
                    prey = null;
                }
            }
            Vec2 goal = prey != null ? prey.pos : (siege != null ? siege.pos : post);
            Vec2 to = goal - u.pos;
            double dist = to.length();
            double heading = DetMath.angle(to);
            double want_alt = cruise;
            if (prey != null || siege != null)
            {
                // Within 26 units of a target the bot drops to strike height (default 8).
                if (dist < 26.0) want_alt = _f(ai, ait.akl.adJ(), 8.0);
                double off = G.absf(G.wrapf(heading - u.facing, -Math.PI, Math.PI));
                // The bot dives into a cluster only from low altitude (default 12 or below) and
                // only with enough enemies (default 4) inside the burst radius.
                if (prey != null && u.altitude <= _f(ai, ait.akl.adj(), 12.0)
                    && _enemy_units_near(pi.side, prey.pos, _f(cc, ait.akl.adK(), 8.0)) >= G.I(ai.get(ait.akl.adk(), 4L))
                    && _ai_can_dive(pi, u, prey.pos, 0.5, lc, cc, 4.0, 40.0))
                    _ai_dive(pi, u, prey.pos, 0.0, 0, lc, c);
                else if (dist3(u.pos, u.altitude, goal, 0.5) <= _f(cc, ait.akl.adF(), 20.0) * 0.95 && off < G.deg_to_rad(_f(cc, ait.akl.adf(), 75.0) * 0.8))
                    _ai_breathe(pi, u, goal, 0.5, lc, c);
                // Close to a target, or within 10 units of the post, the bot circles a quarter
                // turn off the bearing.
                if (dist < 6.0) heading = G.wrapf(heading + turn_sign(pi) * Math.PI * 0.5, -Math.PI, Math.PI);
            }
            else if (dist < 10.0)
            {   // on post: circle slowly
                heading = G.wrapf(heading + turn_sign(pi) * Math.PI * 0.5, -Math.PI, Math.PI);
                c[ait.akl.mU()] = -1L;
            }
            else if (dist > 60.0)
                c[ait.akl.mU()] = 1L;
            c[ait.akl.bR()] = _alt_axis(u.altitude, want_alt);
            return heading;
        }

        public static double hpf_of(SimUnit u) { return u.hp / G.maxf(u.max_hp, 1.0); }

        // The lowest-numbered standing enemy tower on the lane, else the enemy keep.
        public SimBuilding _next_enemy_structure(long side, long lane)
        {
            SimBuilding best = null;
            // 99 is above every tier, so any standing tower beats it. A lower n wins, so gates (n
            // 3) come after towers.
            long best_n = 99;
            for (int i = 0; i < towers.Count; i++)
            {
                Tower tw = towers[i];
                if (tw.down || tw.side == side || tw.lane != lane || tw.n >= best_n)
                    continue;
                SimBuilding b = w.entities.get(tw.id, null) as SimBuilding;
                if (b == null || !b.alive)
                    continue;
                best = b;
                best_n = tw.n;
            }
            if (best == null)
            {
                // Once the lane is clear, the enemy keep is the target.
                SimBuilding keep = keep_of(1 - side);
                if (keep != null && keep.alive) best = keep;
            }
            return best;
        }

        public long _own_units_near(long side, Vec2 p, double r)
        {
            long n = 0;
            for (int i = 0; i < tracks.Count; i++)
            {
                Track t = tracks[i];
                if (t.side != side || t.id < 0)
                    continue;
                SimUnit u = w.entities.get(t.id, null) as SimUnit;
                if (u != null && u.alive && u.pos.distance_squared_to(p) <= r * r) n += 1;
            }
            return n;
        }

        // Roll away from an incoming chain strike about to land, with a level-dependent chance.
        public void _ai_roll(Pilot pi, SimUnit u, Dictionary lc, Dictionary c)
        {
            // No roll while the roll is cooling down or below 20 stamina.
            if (w.air.roll_cooling(u) || pi.stamina < 20.0)
                return;
            double chance = _f(lc, ait.akl.ig(), 0.35);
            long dir = 0;
            for (int i = 0; i < w.air.winds.Count && dir == 0; i++)
            {
                SimAir.ChainWind wind = w.air.winds[i];
                // Only a strike aimed at this dragon and landing within 0.5 s counts, and the
                // first one found sets the direction.
                if (wind.target != u.id || wind.impact_tick - w.tick > ticks(0.5))
                    continue;
                SimEntity src = w.entities.get(wind.src, null) as SimEntity;
                if (src != null)
                {
                    long safe = w.air.safe_side(u, src.pos);
                    // Uses the side that safe_side gives, or 1 when it answers 0.
                    dir = safe != 0 ? safe : 1;
                }
            }
            // The roll chance defaults to 0.35 and uses salt 7.
            if (dir != 0 && ai_roll(pi.slot, 7) < chance) c[ait.akl.ig()] = dir;
        }

        // ------------------------------------------------------------------------------------------ state types

        public sealed class Lane
        {
            public string key = ait.akl.f();
            /// <summary>
            /// pts and cum are parallel lists: cum[i] is the distance along the lane to pts[i], and
            /// len is the total length.
            /// </summary>
            public List<Vec2> pts = new List<Vec2>();
            public List<double> cum = new List<double>();
            public double len = 1.0;
            /// <summary>
            /// 0 is side 0's end and 1 is side 1's; the front starts neutral.
            /// </summary>
            public double front = 0.5;
            /// <summary>
            /// The gate id per side matched by _assign_gates, or 0 if none.
            /// </summary>
            public long[] gate = new long[2];
        }

        public sealed class Track
        {
            /// <summary>
            /// -1 once the unit is gone, until the sweep removes the Track.
            /// </summary>
            public long id;
            public long side;
            public long lane;
            /// <summary>
            /// Index into the lane's pts of the current target waypoint.
            /// </summary>
            public long wp;
            public long role;
            /// <summary>
            /// Tick of the last assault order; -1 when the unit is busy or not yet assaulting.
            /// </summary>
            public long idle_since = -1;
        }

        public sealed class SpawnReq
        {
            public long side;
            public long lane;
            public long role;
            /// <summary>
            /// Position in the lane's wave, used by _lane_spawn.
            /// </summary>
            public long k;
            public string key = ait.akl.f();
            /// <summary>
            /// The progression summon id, or 0 for wave troops.
            /// </summary>
            public long summon = 0;
        }

        public sealed class Tower
        {
            public long id;
            public long side;
            public long lane;
            /// <summary>
            /// 1 or 2 for towers, 3 for gates registered by _assign_gates.
            /// </summary>
            public long n;
            public bool down = false;
        }

        public sealed class Pilot
        {
            public long slot;
            public long side;
            public long dragon = 0;
            public double stamina = 0.0;
            public long respawn_tick = -1;
            public long kills = 0;
            public long deaths = 0;
            public long assists = 0;
            public long towers = 0;
            public long last_level = 1;
            public long last_phase = 0;
            public long last_sw = 0;
            public long aggro_until = -1;
            /// <summary>
            /// Flat (slot, tick) pairs of recent enemy hitters.
            /// </summary>
            public List<long> hit_by = new List<long>();
            public bool ai = false;
            public string ai_level = ait.akl.f();
            public long sent_stamina = -1;
            public long lock_id = 0;
            public bool breath_held = false;
            public bool breath_on = false;
            /// <summary>
            /// The starting pitch of -0.35 rad aims slightly downward.
            /// </summary>
            public double breath_pitch = -0.35;
            public double breath_sent_pitch = 0.0;
            public double breath_heading = 0.0;
            public double breath_sent_heading = 0.0;
            public bool breath_aimed = false;
            public double heat = 0.0;
            public long overheat_until = -1;
            public long dive_ready = 0;
            public long cone_next = 0;
            public long mv = 0;
            public long mv_t0 = 0;
            /// <summary>
            /// -1 with mv at MV_NONE, so moving is false until a first move is set.
            /// </summary>
            public long mv_t1 = -1;
            public Vec2 mv_a = Vec2.ZERO;
            public Vec2 mv_b = Vec2.ZERO;
            public double mv_alt_a = 0.0;
            public double mv_alt_b = 0.0;
            public double mv_face = 0.0;
            public long ai_lane = 0;
            public long ai_state = 0;
            public long ai_next = 0;
        }
    }
}
