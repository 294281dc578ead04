/*
 * Mirrors per-unit state from server snapshots and turns it into packed per-instance shader
 * colours and a queue of combat effect events. A snapshot is handled by on_snapshot: it updates
 * each unit's attack anchor, deposit and farm state, buckets attackers into melee and shot grids,
 * then matches each reported hit to its nearest enemy melee attacker and each new projectile to
 * nearby archers. Those grids and the bush and farm lists are rebuilt on every call, so readers
 * such as bush_checks and farm_changed reflect only the latest snapshot. death and end_snapshot
 * retire units. custom_for is then called per unit per frame and reads the anchors, hit, deposit
 * and emote stamps that the snapshot pass left. take_events drains the events queued along the
 * way, EV_STRIDE doubles per event.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Quavira.Client
{
    // Unit table side of the render core: the per-snapshot pass, pose packing, melee codas
    // and the heavy/death reactions.
    [GlobalClass]
    public partial class UnitCore : RefCounted
    {
        /// <summary>
        /// Running hit count, mixed with the victim id to pick which shielded hits are blocked.
        /// </summary>
        private long _hitsN = 0;
        /// <summary>
        /// variant, armour and mode are overwritten by every Custom call, so they describe only the
        /// most recent custom_for result and must be read straight after it.
        /// </summary>
        public int variant;
        public int armour;
        public int mode;
        public double fin_yaw;

        private long _snap;
        private int _emoteN = 0;                             // how many entries carry an emote
        /// <summary>
        /// slashes and heavies are counted in OnBlow and finishers in Finisher.
        /// </summary>
        public long waves, heavies, finishers, slashes;
        private const long RUSH_GAP_MS = 5000;
        public int rushes;
        private int _nearId;
        private double _nearD2;
        private int _foesN = 0, _friendsN = 0;
        private bool _closing;

        public const int AEV_RELEASE = 1, AEV_HIT = 2, AEV_DEATH = 3, AEV_WORK = 4, AEV_GONE = 5;
        private const int AEV_STRIDE = 6;
        private const double NEAR_CELL = 2.5;
        private bool _audioOn;

        public const int KIND_UNIT = 0, KIND_BUILDING = 1, KIND_PROJECTILE = 2, KIND_LOOT = 3;
        /// <summary>
        /// Act codes sit in the low four bits of a unit's state word; ACT_REPAIR at 8 still fits,
        /// which is why the state is masked with 0xF.
        /// </summary>
        public const int ACT_IDLE = 0, ACT_MOVE = 1, ACT_ATTACK = 2, ACT_GATHER = 3, ACT_RETURN = 4, ACT_REPAIR = 8;
        /// <summary>
        /// The carry field is bits 4-6 of the state word, read as (state &gt;&gt; 4) &amp; 7.
        /// </summary>
        public const int CARRY_SHIFT = 4, CARRY_MASK = 7;
        public const int CARRY_ELEVATED = 7;
        /// <summary>
        /// Bit flags held in a unit's extra word and returned by CombatFlags; the rank uses the low
        /// two bits.
        /// </summary>
        public const int COMBAT_SHIELD = 4, COMBAT_WAVER = 8, COMBAT_ATTRITION = 16, COMBAT_CHARGE = 32, COMBAT_HUNGER = 64;
        /// <summary>
        /// CombatFlags remaps deserters only for owners 0 to ORDER_OWNER - 1, and Custom gives
        /// owners of 250 and above no herald.
        /// </summary>
        public const int WINTER_OWNER = 254, ORDER_OWNER = 252;
        // MODE drives the rigid body pose; raw behavior stays intent for AI, presentation and ownership tests.
        public const int M_IDLE = 0, M_WALK = 1, M_ATTACK = 2, M_CHOP = 3, M_MINE = 4, M_FORAGE = 5;
        /// <summary>
        /// Modes form the integer part of the anim value beside 16 * carry, so they must stay below
        /// 16.
        /// </summary>
        public const int M_HAMMER = 6, M_DEATH = 7, M_FARM = 8, M_SHOVEL = 10;

        private const double TELEPORT = 16.0, WALK_FACE_SPEED = 0.8, TURN_RATE = 9.0, TURN_SHARP = 14.0;
        /// <summary>
        /// Lengths of the hit flash and deposit animations, each quantised into steps 1-15 by
        /// Custom.
        /// </summary>
        private const double HIT_MS = 360.0, DEPOSIT_MS = 650.0;
        /// <summary>
        /// Squared before use in Nearest; SYNC_CELL is no smaller, so the 3x3 cell scan covers the
        /// whole radius.
        /// </summary>
        private const double MELEE_SYNC_DIST = 3.2, SHOT_SYNC_DIST = 3.0;
        /// <summary>
        /// Window that death, recently_hit and in_combat use to treat a hit as recent.
        /// </summary>
        public const long RECENT_HIT_MS = 3500;
        public const long ALERT_MS = 5000;
        /// <summary>
        /// Serves both as the cooldown between volleys and as the furthest a joining archer's
        /// strike may lie ahead.
        /// </summary>
        public const long VOLLEY_MS = 900;
        /// <summary>
        /// Volley scans ceil(14 / 3.2) = 5 cells each way and then checks the exact distance.
        /// </summary>
        private const double VOLLEY_DIST = 14.0;
        /// <summary>
        /// Counts joiners besides the first archer.
        /// </summary>
        private const int VOLLEY_MIN = 3;
        private const double SYNC_CELL = 3.2;

        /// <summary>
        /// Emote kinds fit in three bits: an emote is stored as start ms * 8 + kind, and PackMoves
        /// writes the kind from bit 11 of the blue channel.
        /// </summary>
        public const int FX_HEAVY = 1, FX_DUEL = 2, FX_CHEER = 3, FX_FEAR = 4, FX_SPEAR = 5, FX_RECOIL = 6, FX_SURGE = 7;
        private const int SUB_STAGGER = 0, SUB_SPEAR = 1, SUB_SWORD = 2, SUB_BOWL = 4; // react 7 sub, bits 8-10
        /// <summary>
        /// Fear and spear emotes ramp over RAMP_MS and then hold; cheer, recoil and surge end after
        /// their own length.
        /// </summary>
        private const long STAGGER_MS = 1000, FINISH_MS = 1400, CHEER_MS = 1800, RECOIL_MS = 1100, RAMP_MS = 400;
        private const long WAVE_GAP_MS = 6000;
        /// <summary>
        /// Low four bits of the code Finisher returns; bits 4-7 carry the quantised distance.
        /// </summary>
        private const int DEATH_IMPALE = 1, DEATH_RIPOSTE = 2, DEATH_TRAMPLE = 4, DEATH_DRAGGED = 5;
        /// <summary>
        /// FIN_DIST caps how far the killer may stand; each reach is subtracted from the distance
        /// to form the code's upper bits.
        /// </summary>
        private const double FIN_DIST = 4.5, REACH_SPEAR = 2.3, REACH_SWORD = 1.9, REACH_CLAW = 2.2;
        const double CELL = 12.0, CHARGE_DIST = 10.0, SPEAR_DIST = 12.0;
        private const double FEAR_DIST = 8.0, FOE_DIST = 3.5;
        private const double RECOIL_DIST = 3.5, CHEER_DIST = 6.0;
        private const double WAVE_GAP_DIST = 15.0;
        private const double GRID_CELL = 4.0;

        /// <summary>
        /// Per-type bit flags looked up through _info.
        /// </summary>
        public const int INF_CHOIR = 1, INF_SOLDIER = 2, INF_MELEE = 4, INF_LINE = 8, INF_SPEAR = 16, INF_BOSS = 32, INF_HUMAN = 64, INF_CAV = 128, INF_SWORD = 256, INF_BOSSKEY = 512;
        public const int INF_RUSH = 1024;
        public const int EV_SLASH = 1, EV_HEAVY = 2, EV_SLOWMO_FINISHER = 3, EV_SLOWMO_BOSS = 4, EV_WAVE = 5, EV_RUSH = 6;
        /// <summary>
        /// Event writes the kind, x, y and five values, with unused values left at zero.
        /// </summary>
        public const int EV_STRIDE = 8;                    // doubles per queued event
        private int _orderSeq;
        private long _seenStamp;

        public const int FL_STONE = 1, FL_BURNING = 2, FL_JUG = 4, FL_FIRE_TRAIL = 8;
        private const int FL_STRIDE_I = 5, FL_STRIDE_F = 12;
        private long _flightSync = 0;
        private int _flSpecialN;

        private const float NUDGE = 0.0001f;
        long _jitFrame = 0, _jitHitches = 0;
        long _jitUnitFrames = 0;
        double _jitSum = 0;
        long _jitFrameHitches = 0;
        public const float FRAME_HITCH_DV = 1.5f;
        private long _jitLastUs;
        public const float HITCH_DV = 12f;

        private const double UNIT_SCALE = 1.6;
        private const double UNIT_FIGURE_H = 2.8800000000000003;
        private const double UNIT_LOD_HYST = 1.08;
        private const double MOTION_MARGIN = 30.0;
        private const double SURFACE_CHECK = -0.2;
        private const int MOTION_STALE = 30;
        private const double AURA_DIST = 95.0;
        private const int STRIDE = 20;
        private GodotObject _renderer;
        public bool rime_on;
        private int _hw, _hh, _sw, _sh;
        private double _rt;                      // this frame's clock, seconds
        private double _rtNow;
        private long _nowMs;                    // this frame's clock, integer
        private long _nowUs;
        private long _frame;
        private Vector3 _cam;
        private Rect2 _view;
        private bool _viewOk;
        private Vector2 _lodD2;
        private bool _showAll, _hungry;
        private int _healthMode;
        private long _motionListBuilt;
        private int _cursor, _motionN;
        private const double ALTITUDE_SCALE = 8.0;
        private const double BADGE_DIST = 110.0;
        private const int COMBAT_RANK = 3;
        private const int COMBAT_DESERTER = 128;
        private const int COMBAT_RANK_HI = 256;
        private const double VIEW_MARGIN_UNIT = 14.0;
        private int _floorsW, _floorsH;
        private bool _floorsFrame;
        private const double ICE_TOP = -0.26;

        // Combat-bar mode: SELECTED, COMBAT adds whoever just swung, ALWAYS adds every bodied unit.
        public const int BAR_SELECTED = 0, BAR_COMBAT = 1, BAR_ALWAYS = 2;
        public const long BAR_COMBAT_MS = 5000;
        public const double BAR_LOW_BUILDING = 0.35;
        private long _shardT = -1000000;

        /// <summary>
        /// Vector2.Y holds the ground z; both coordinates are floored, so negatives fall into the
        /// cell below.
        /// </summary>
        private static long SyncKey(Vector2 p) => CellKey((long)Math.Floor(p.X / SYNC_CELL), (long)Math.Floor(p.Y / SYNC_CELL));
        /// <summary>
        /// x fills the high 32 bits and z is masked to 32 bits so its sign extension cannot
        /// overwrite x; x = 1, z = -1 gives 0x1FFFFFFFF.
        /// </summary>
        private static long CellKey(long x, long z) => (x << 32) ^ (z & 0xFFFFFFFFL);
        private static void GridAdd(Dictionary<long, List<U>> g, long k, U e)
        {
            if (!g.TryGetValue(k, out var l)) { l = new List<U>(); g[k] = l; }
            l.Add(e);
        }
        private static void GridClear(Dictionary<long, List<U>> g)
        {
            // Worn-out cell keys must not pin the distinct keys of every battle forever
            if (g.Count > 4096) { g.Clear(); return; }
            // Below the limit the lists are emptied but kept, which reuses their storage while the
            // key count grows.
            foreach (var l in g.Values) l.Clear();
        }
        /// <summary>
        /// Searches the 3x3 cells around p for units on the same or another owner, as wantSame
        /// asks; bd is the starting squared bound, so null means nothing was strictly closer, and
        /// ties keep the first found.
        /// </summary>
        private static U? Nearest(Dictionary<long, List<U>> grid, Vector2 p, int owner, bool wantSame, double bd)
        {
            U? best = null;
            long cx = (long)Math.Floor(p.X / SYNC_CELL), cz = (long)Math.Floor(p.Y / SYNC_CELL);
            for (long dz = -1; dz <= 1; dz++)
                for (long dx = -1; dx <= 1; dx++)
                    if (grid.TryGetValue(CellKey(cx + dx, cz + dz), out var l))
                        foreach (var e in l)
                        {
                            if ((e.owner == owner) != wantSame) continue;
                            double d = e.cur.DistanceSquaredTo(p);
                            if (d < bd) { bd = d; best = e; }
                        }
            return best;
        }

        public void on_snapshot(long now, int[] hits)
        {
            GridClear(_meleeGrid); GridClear(_shotGrid);
            _bushChecks.Clear(); _farmChanged.Clear();
            foreach (var e in _order)
            {
                if (e.kind != KIND_UNIT) continue;
                // act is the state's low four bits and md its carry field.
                int s = e.state, act = s & 0xF, md = (s >> 4) & 0x7;
                if (act == ACT_ATTACK)
                {
                    e.hasCombat = true; e.combat = now;
                    // First sighting only: anchor the cycle so the blade is mid swing, not hit frame zero.
                    if (!e.hasAtk) { e.hasAtk = true; e.atkT0 = now - (long)(_strike[e.type] * _period[e.type] * 600.0); }
                    // Only current attackers are bucketed, so hit and projectile matching see
                    // attackers alone; ranged types go to the shot grid.
                    GridAdd(_ranged[e.type] ? _shotGrid : _meleeGrid, SyncKey(e.cur), e);
                }
                else e.hasAtk = false;
                int yc = e.carryPrev;
                // A load of 1-4 in the previous snapshot that is now empty, while the unit is not
                // gathering, starts a deposit; example: carryPrev 2, md 0, moving gives depR 2.
                if (yc >= 1 && yc <= 4 && md == 0 && act != ACT_GATHER) { e.hasDep = true; e.depT = now; e.depR = yc; }
                // Stored after the check, so the next snapshot compares against this one.
                e.carryPrev = md;
                if (act == ACT_GATHER && md <= 1)
                {
                    bool had = e.hasFarm, was = e.farm;
                    e.hasFarm = true;
                    // Empty-handed gathering counts as farming outright, while carry 1 keeps its
                    // prior farm value until set_farm answers the bush check.
                    if (md == 0) e.farm = true;
                    else _bushChecks.Add(e.id);
                    // Lists a unit that just began gathering or whose farm flag flipped; the else
                    // branch lists units that stopped.
                    if (!had || was != e.farm) _farmChanged.Add(e.id);
                }
                else if (e.hasFarm) { e.hasFarm = false; _farmChanged.Add(e.id); }
            }
            foreach (int id in hits)
            {
                if (!_u.TryGetValue(id, out var e)) continue;
                e.hasHit = true; e.hitT = now; e.barT = now;
                e.hasCombat = true; e.combat = now;
                e.flashUntil = now + 140;
                if (e.batch >= 0) _motionHit.Add(e);
                _hitsN++;
                // Shield types block two hits in three; example: id 10 with _hitsN 2 gives 12 % 3
                // = 0, not blocked.
                e.block = _shield[e.type] && (id + _hitsN) % 3 != 0;
                // The closest enemy melee attacker within MELEE_SYNC_DIST is taken to have struck
                // this victim.
                var atk = Nearest(_meleeGrid, e.cur, e.owner, false, MELEE_SYNC_DIST * MELEE_SYNC_DIST);
                if (atk != null)
                {
                    // Snaps the attacker's cycle so its strike frame shows at this hit.
                    Align(atk, now);
                    if (!_ranged[atk.type])
                    {
                        // The counted cycle is used once Custom has seen a wrap, otherwise the id;
                        // combo index is (cyc + id >> 2) % length, as in Custom, so the event and
                        // the pose agree. Example: cyc 5, id 12, three combos gives index 2.
                        long cyc = atk.hasCycN ? atk.cycN : atk.id;
                        var combo = Variants(atk.type);
                        OnBlow(atk, e, cyc, combo[(int)((cyc + (atk.id >> 2)) % combo.Length)], now);
                    }
                }
            }
            // A projectile seen for the first time syncs the archers around it.
            foreach (var e in _order)
            {
                // projSeen limits this to one pass per projectile.
                if (e.kind != KIND_PROJECTILE || e.projSeen) continue; e.projSeen = true;
                // 9.0 is SHOT_SYNC_DIST squared; only same-owner archers qualify.
                var j = Nearest(_shotGrid, e.cur, e.owner, true, 9.0);
                if (j != null && now - (j.hasVolley ? j.volleyT : -100000L) > VOLLEY_MS) { Align(j, now); Volley(j, now); }
            }
            MovesOnSnapshot(now);
        }
        /// <summary>
        /// Falls back to COMBO_SEQ when the type has no row or an empty one.
        /// </summary>
        private int[] Variants(int type) => type < _variants.Length && _variants[type].Length > 0 ? _variants[type] : COMBO_SEQ;

        // Anchor the attack cycle so its strike lands now.
        private void Align(U e, long now) { double period = _period[e.type] * 1000.0; e.hasAtk = true; e.atkT0 = now - (long)(_strike[e.type] * period); }

        // Bowmen around the first archer release together.
        private void Volley(U first, long now)
        {
            // _group is reused scratch space.
            _group.Clear();
            long cx = (long)Math.Floor(first.cur.X / SYNC_CELL), cz = (long)Math.Floor(first.cur.Y / SYNC_CELL);
            long r = (long)Math.Ceiling(VOLLEY_DIST / SYNC_CELL);
            for (long dz = -r; dz <= r; dz++)
                for (long dx = -r; dx <= r; dx++)
                    if (_shotGrid.TryGetValue(CellKey(cx + dx, cz + dz), out var l))
                        foreach (var e in l)
                        {
                            // Skips the first archer, other owners, units no longer attacking and
                            // anything beyond VOLLEY_DIST.
                            if (e.id == first.id || e.owner != first.owner || !e.hasAtk || e.cur.DistanceTo(first.cur) > VOLLEY_DIST) continue;
                            // Archers that volleyed within VOLLEY_MS sit out.
                            if (now - (e.hasVolley ? e.volleyT : -100000L) <= VOLLEY_MS) continue;
                            double pr = _period[e.type] * 1000.0;
                            double w = FPosMod(((double)(now - e.atkT0)) / pr, 1.0);
                            // Milliseconds until this cycle's strike; example: period 1000, strike
                            // 0.6, phase 0.2 gives 400, so the archer joins, while one already
                            // past its strike is negative and left out.
                            double dms = (_strike[e.type] - w) * pr;
                            if (dms >= 0 && dms <= VOLLEY_MS) _group.Add(e);
                        }
            // With too few joiners, first is not marked, so the next new projectile can try again.
            if (_group.Count < VOLLEY_MIN) return;
            first.hasVolley = true; first.volleyT = now;
            foreach (var e in _group) { Align(e, now); e.hasVolley = true; e.volleyT = now; }
        }

        // The peasants gathering at a bush tile whose farming state needs a check.
        public int[] bush_checks() => _bushChecks.ToArray();

        // The node's verdict on the vegetation scan, written back to the mirrored unit.
        public void set_farm(int id, bool farming) { if (_u.TryGetValue(id, out var e) && e.hasFarm) e.farm = farming; }
        public int[] farm_changed() => _farmChanged.ToArray();

        // -1 unknown or not at a farm, 0 stopped, 1 tending.
        public int farm_of(int id) { if (!_u.TryGetValue(id, out var e) || !e.hasFarm) return -1; return e.farm ? 1 : 0; }

        // A death report: the finisher code, -1 when there was no recent hit,
        // -2 for an id the radar doesn't know.
        public long death(int id, bool seen, long now)
        {
            if (!_u.TryGetValue(id, out var e)) return -2;
            bool hit = e.hasHit && now - e.hitT < RECENT_HIT_MS;
            long fin = 0;
            if (hit) { fin = seen ? Finisher(e, now) : 0; OnDeath(e, now); }
            // Clears the per-life state so a reused entry starts fresh.
            e.hasAtk = e.hasHit = e.hasDep = e.hasFarm = e.hasCombat = e.hasCycPh = e.hasCycN = e.block = e.hasVolley = false;
            e.carryPrev = 0;
            e.cycFx = 0;
            return hit ? fin : -1;
        }

        // Drop the entries the radar freed.
        public void end_snapshot()
        {
            // Entries still alive are kept, though _gone is emptied either way.
            foreach (var e in _gone)
                if (!e.alive) { DropMotion(e); _u.Remove(e.id); }
            _gone.Clear();
        }
        // Marks a hit without the full radar pass.
        public void note_hit(int id, long now)
        {
            if (_u.TryGetValue(id, out var e)) { e.hasHit = true; e.hitT = now; e.barT = now; }
        }

        // The combat bars' last touch (barT).
        public long bar_time(int id) => _u.TryGetValue(id, out var e) ? e.barT : long.MinValue / 2;
        public void note_bar(int id, long now)
        {
            // Max keeps the later touch when stamps arrive out of order.
            if (_u.TryGetValue(id, out var e)) e.barT = Math.Max(e.barT, now);
        }

        // -1 unknown, 1 hit within RECENT_HIT_MS, else 0.
        public int recently_hit(int id, long now)
        {
            if (!_u.TryGetValue(id, out var e)) return -1;
            return e.hasHit && now - e.hitT < RECENT_HIT_MS ? 1 : 0;
        }

        // The shield is up on this unit's most recent blow.
        public bool blocked(int id) => _u.TryGetValue(id, out var e) && e.block;

        // Attacking, or hit within RECENT_HIT_MS.
        public bool in_combat(int id, long now) => _u.TryGetValue(id, out var e) && ((e.state & 0xF) == ACT_ATTACK || (e.hasHit && now - e.hitT < RECENT_HIT_MS));

        /// <summary>
        /// Unknown or dead ids return alpha -1; otherwise also overwrites variant, armour and mode.
        /// </summary>
        public Color custom_for(int id, Color team, int act, int carry, long now, bool forceWalk, bool shovel = false, double poseAnim = double.NaN, bool poseExplicit = false, bool gateOpen = false)
        {
            if (!_u.TryGetValue(id, out var e) || !e.alive) return new Color(0f, 0f, 0f, -1f);
            return Custom(e, team, act, carry, now, forceWalk, shovel, poseAnim, poseExplicit, gateOpen);
        }

        /// <summary>
        /// Shovel overrides every act but moving; gathering picks by carry: 0-1 forage, 2 chop, 3
        /// and up mine, unless the unit is farming; unlisted acts idle.
        /// </summary>
        private int ModeFor(U e, int act, int carry, bool shovel)
        {
            if (shovel && act != ACT_MOVE) return M_SHOVEL;
            switch (act)
            {
                case ACT_MOVE:
                case ACT_RETURN: return M_WALK;
                case ACT_ATTACK: return M_ATTACK;
                case ACT_GATHER:
                    if (e.hasFarm && e.farm) return M_FARM;
                    return carry <= 1 ? M_FORAGE : carry == 2 ? M_CHOP : M_MINE;
                case ACT_REPAIR: return M_HAMMER;
                default: return M_IDLE;
            }
        }

        private Color Custom(U e, Color team, int act, int carry, long now, bool forceWalk, bool shovel, double poseAnim, bool poseExplicit, bool gateOpen)
        {
            int id = e.id, type = e.type;
            int md = forceWalk ? M_WALK : ModeFor(e, act, carry, shovel);
            // A carried bundle shows only while idle or walking, and an elevated carry never does.
            int bundle = md <= M_WALK && carry != CARRY_ELEVATED ? carry : 0;
            double anim;
            bool expl = false;
            int combo = 0;
            // A caller-supplied pose forces attack mode with that anim.
            if (!double.IsNaN(poseAnim)) { md = M_ATTACK; anim = poseAnim; expl = poseExplicit; }
            else if (md == M_ATTACK && e.hasAtk)
            {
                double period = _period[type] * 1000.0;
                double ph = FPosMod((now - e.atkT0) / period, 1.0);
                anim = EncodePhase(md, 0, ph);
                expl = true;
                long cyc = e.hasCycN ? e.cycN : id;
                // A phase falling by over half since the last frame marks a new cycle; example:
                // 0.95 then 0.1 wraps; the first frame compares ph with itself and cannot wrap.
                bool wrapped = ph < (e.hasCycPh ? e.cycPh : ph) - 0.5;
                if (wrapped) { cyc++; e.hasCycN = true; e.cycN = cyc; }
                // The cycle effect is chosen once per cycle: none for ranged, else heavy, else
                // duel.
                if (wrapped || !e.hasCycPh) e.cycFx = _ranged[type] ? 0 : IsHeavy(id, cyc) ? FX_HEAVY : Duel(id, now) ? FX_DUEL : 0;
                e.hasCycPh = true; e.cycPh = ph;
                var seq = Variants(type);
                combo = seq[(int)((cyc + (id >> 2)) % seq.Length)];
            }
            else
            {
                anim = EncodeAnim(md, bundle, id);
                double gp = md == M_WALK ? GaitPhase(e, bundle) : -1.0;
                // With a gait table, walking uses the distance-driven phase instead of the seeded
                // one.
                if (gp >= 0) { anim = md + 16 * bundle + gp; expl = true; }
            }

            int hit = 0;
            if (e.hasHit)
            {
                double t = (now - e.hitT) / HIT_MS;
                // Example: 180 ms after a hit, t = 0.5 gives hit 8; once t reaches 1 the flag
                // clears.
                if (t < 1) hit = Math.Clamp((int)(t * 15.0) + 1, 1, 15);
                else e.hasHit = false;
            }
            bool alert = false;
            // Alert applies only while idle or walking, within ALERT_MS of combat.
            if (md <= M_WALK) alert = now - (e.hasCombat ? e.combat : -100000L) < ALERT_MS;
            int dep = 0, depRes = 0;
            if (e.hasDep)
            {
                double t = (now - e.depT) / DEPOSIT_MS;
                if (t < 1) { dep = Math.Clamp((int)(t * 15.0) + 1, 1, 15); depRes = e.depR; }
                else e.hasDep = false;
            }
            // Walking units skip this; a move over 0.02 units since prev counts.
            bool moving = md != M_WALK && e.cur.DistanceSquaredTo(e.prev) > 0.0004;
            // Armour shows only on units whose owner equals slot.
            armour = e.owner == slot ? _armourBits[type] : 0;
            variant = VariantFor(type, md, bundle, depRes, id & 4095);
            mode = md;
            bool braced = _shield[type] && (CombatFlags(e) & COMBAT_SHIELD) != 0;
            // Gate-holding types drop the brace while the gate is open.
            if (braced && _gateHold[type] && gateOpen) braced = false;
            int herald = e.owner < 0 || e.owner >= 250 ? 0 : e.owner % 16;
            // Block is flagged only while a hit flash shows; the braced pose only when idle and
            // still.
            var c = InstanceCustom(team, anim, id & 4095, armour, moving, hit, herald, dep, depRes, expl, alert, combo, hit > 0 && (braced || e.block), braced && md == M_IDLE && !moving);
            return PackMoves(c, e, md, expl, dep, now);
        }

        /// <summary>
        /// Carts pick bones from loads 1-4; peasants prefer a deposit's resource, then a load while
        /// idle or walking, then their mode; attack alternates on seed parity; other types get 0.
        /// </summary>
        private int VariantFor(int type, int md, int carry, int depositRes, int seed)
        {
            if (type == _typeCart || type == _typeMerchantCart || type == _typeSupplyWagon)
            {
                int load = carry % 8;
                return load >= 1 && load <= 4 ? _bones[0] + load - 1 : 0;
            }
            if (type != _typePeasant) return 0;
            if (depositRes >= 1 && depositRes <= 4) return _bones[0] + depositRes - 1;
            if (carry >= 1 && carry <= 4 && md <= M_WALK) return _bones[0] + carry - 1;
            switch (md)
            {
                case M_MINE: return _bones[1];
                case M_HAMMER: return _bones[2];
                case M_FARM: return _bones[3];
                case M_SHOVEL: return _bones[4];
                case M_FORAGE: return _bones[5];
                case M_ATTACK: return seed >= 0 && seed % 2 == 0 ? _bones[6] : _bones[7];
                default: return _bones[7];
            }
        }

        private int CombatFlags(U e)
        {
            // Units carrying anything, or of non-soldier types, report no combat flags.
            if (((e.state >> 4) & 7) != 0 || !_soldierDef[e.type]) return 0;
            int f = e.extra;
            if ((f & COMBAT_DESERTER) != 0 && e.owner >= 0 && e.owner < ORDER_OWNER) f = (f & ~COMBAT_DESERTER) | COMBAT_RANK_HI;
            return f;
        }
        public int combat_flags(int id) => _u.TryGetValue(id, out var e) ? CombatFlags(e) : 0;

        private Color PackMoves(Color c, U e, int md, bool expl, int dq, long now)
        {
            // Charge is shifted past bit 12, above the 4095 seed in red, and only while walking.
            if (md == M_WALK && e.charge > 0) c.R = (float)(c.R + (double)(e.charge << FL_STRIDE_F));
            int fx = 0, fxq = 0;
            long em = e.hasEmote ? e.emote : -1;
            // Emotes are skipped while a deposit animation plays.
            if (em >= 0 && dq == 0)
            {
                int kind = (int)(em & 7);
                double age = now - (em >> 3);
                double t = -1;
                switch (kind)
                {
                    case FX_CHEER: t = md <= M_WALK ? age / CHEER_MS : -1; break;
                    case FX_RECOIL: t = md == M_IDLE || md == M_ATTACK ? age / RECOIL_MS : -1; break;
                    case FX_FEAR: t = md != M_WALK ? Math.Min(age / RAMP_MS, 1.0) : -1; break;
                    case FX_SPEAR: t = md == M_IDLE ? Math.Min(age / RAMP_MS, 1.0) : -1; break;
                    case FX_SURGE: t = md == M_IDLE || md == M_ATTACK ? age / SurgeMs(e.sub) : -1; break;
                }
                // Fear and spear hold at full once ramped; the rest end at t >= 1; example: cheer
                // at 900 ms gives t 0.5 and fxq 8.
                if ((t >= 0 && t < 1) || (t >= 1 && (kind == FX_FEAR || kind == FX_SPEAR)))
                {
                    fx = kind;
                    fxq = Math.Clamp((int)(t * 14.0) + 1, 1, 15);
                }
            }
            // Explicit attack poses fall back to the cycle's heavy or duel effect.
            if (fx == 0 && md == M_ATTACK && expl) fx = e.cycFx;
            // Added onto the marks: kind from bit 11, surge sub at bits 8-10, progress at bits
            // 4-7.
            if (fx != 0) c.B = (float)(c.B + (double)((fx << 11) + (fxq << 4) + (fx == FX_SURGE ? (e.sub & 7) << 8 : 0)));
            return c;
        }

        private double GaitPhase(U e, int bundle)
        {
            // _gait holds three step lengths per type, plain, charging and loaded; a missing or
            // non-positive entry means no gait.
            int i = e.type * 3;
            if (i + 2 >= _gait.Length || _gait[i] <= 0) return -1;
            double step = bundle > 0 ? _gait[i + 2] : e.charge > 0 ? _gait[i + 1] : _gait[i];
            double ph = FPosMod(e.gd / Math.Max(step, 0.05), 1.0);
            // Example: gd 3.5 with step 1.0 gives 0.5; values of 0.999 and up snap to 0 so the
            // fraction stays below 1.
            return ph >= 0.999 ? 0 : ph;
        }

        /// <summary>
        /// Golden-ratio scatter; for non-negative seeds the phase falls in [0.05, 0.9); example:
        /// seed 1 gives 0.575.
        /// </summary>
        private static double PhaseOf(long seed) => FMod(seed * 0.6180339, 1.0) * 0.85 + 0.05;
        private static double EncodeAnim(int md, int carry, long seed) => md + 16 * carry + PhaseOf(seed);
        /// <summary>
        /// Clamped to 0.995 so the fraction never rounds into the next mode.
        /// </summary>
        private static double EncodePhase(int md, int carry, double ph) => md + 16 * carry + Math.Clamp(ph, 0.0, 0.995);

        /// <summary>
        /// Each channel's integer part holds bit fields and its fraction the team colour, capped
        /// below 1 so it never carries. Green: armour 0-2, moving 3, hit 4-7, explicit 8, alert 9,
        /// combo 10-11, block 12, braced 13. Blue: herald 0-3, deposit 4-7, resource 8-10.
        /// </summary>
        private static Color InstanceCustom(Color team, double anim, int seed, int armour, bool moving, int hit, int herald, int deposit, int depositRes, bool expl, bool alert, int combo, bool block, bool braced)
        {
            int flags = (armour & 7) | (moving ? 8 : 0) | (Math.Clamp(hit, 0, 15) << 4) | (expl ? 256 : 0) | (alert ? 512 : 0)
                | ((combo & 3) << 10) | (block ? 4096 : 0) | (braced ? 8192 : 0);
            int marks = (herald & 15) | (Math.Clamp(deposit, 0, 15) << 4) | ((depositRes & 7) << 8);
            return new Color(
                (float)((seed & 4095) + Math.Clamp((double)team.R, 0.0, 0.999)),
                (float)(flags + Math.Clamp((double)team.G, 0.0, 0.999)),
                (float)(marks + Math.Clamp((double)team.B, 0.0, 0.999)),
                (float)anim);
        }

        /// <summary>
        /// C# % keeps the dividend's sign; FPosMod moves the result to the divisor's sign: -0.25
        /// mod 1 gives 0.75.
        /// </summary>
        public static double FMod(double a, double b) => a % b;
        public static double FPosMod(double a, double b)
        {
            double r = a % b;
            if ((r < 0 && b > 0) || (r > 0 && b < 0)) r += b;
            return r;
        }
        /// <summary>
        /// A near-zero range returns min, and a result landing on max folds to min; example: 370 in
        /// [0, 360) gives 10.
        /// </summary>
        public static double WrapF(double value, double min, double max)
        {
            double range = max - min;
            if (Math.Abs(range) < 1e-5) return min;
            double r = value - range * Math.Floor((value - min) / range);
            if (Math.Abs(r - max) < 1e-5 * Math.Max(1.0, Math.Abs(max))) return min;
            return r;
        }
        /// <summary>
        /// Halves round away from zero: 2.5 gives 3, -2.5 gives -3.
        /// </summary>
        public static long RoundI(double x) => (long)Math.Round(x, MidpointRounding.AwayFromZero);

        private static bool IsHeavy(long id, long n)
        {
            // Every fourth or fifth cycle is heavy, chosen by bit 3 of the id and offset by its
            // low bits; example: id 8 has heavies at n = 4, 9, 14.
            long every = 4 + ((id >> 3) & 1);
            return (n + (id & 7)) % every == every - 1;
        }

        private bool Duel(int id, long now)
        {
            int foe = _foe.TryGetValue(id, out var f) ? f : -1;
            // Only mutual foes duel.
            if (foe < 0 || (_foe.TryGetValue(foe, out var back) ? back : -1) != id) return false;
            long pair = Math.Min(id, foe) * 7L + Math.Max(id, foe);
            // Example: ids 3 and 5 give pair 26; at now/4000 = 1 the sum 27 is divisible by 3, so
            // that four-second window is a duel.
            return (now / 4000 + pair) % 3 == 0;
        }

        private static long SurgeMs(int s) => s != 0 ? FINISH_MS : STAGGER_MS;

        /// <summary>
        /// Every emote change goes through these two methods so _emoteN stays true.
        /// </summary>
        private void SetEmote(U e, long v)
        {
            if (!e.hasEmote) _emoteN++;
            e.hasEmote = true; e.emote = v;
        }
        private void EraseEmote(U e)
        {
            if (e.hasEmote) _emoteN--;
            e.hasEmote = false;
        }

        private void Event(int kind, Vector2 p, double a = 0, double b = 0, double c = 0, double d = 0, double f = 0)
        {
            _events.Add(kind); _events.Add(p.X); _events.Add(p.Y);
            _events.Add(a); _events.Add(b); _events.Add(c); _events.Add(d); _events.Add(f);
        }
        public double[] take_events()
        {
            // Drains the queue, so each event is delivered once.
            var arr = _events.ToArray();
            _events.Clear();
            return arr;
        }

        private void OnBlow(U attacker, U victim, long n, int combo, long now)
        {
            int abits = _info[attacker.type];
            // Finisher reads this entry to credit the kill.
            _hitter[victim.id] = attacker.id;
            bool heavy = IsHeavy(attacker.id, n);
            Vector2 from = attacker.cur;
            Vector2 dir = victim.cur - from;
            slashes++;
            // The yaw points from the victim back toward the attacker; a near-zero vector gives 0.
            Event(EV_SLASH, from, dir.LengthSquared() > 0.0001 ? Math.Atan2(-dir.X, -dir.Y) : 0.0, combo, _size[attacker.type], _style[attacker.type], heavy ? 1 : 0);
            // riding means the attacker moved more than 0.1 since its previous position.
            if (now >= 0) React(victim, abits, heavy, from.DistanceSquaredTo(attacker.prev) > 0.01, now);
            if (!heavy) return;
            heavies++;
            Event(EV_HEAVY, victim.cur, (abits & INF_BOSS) != 0 ? 1.8 : 1.0);
        }

        private void React(U victim, int abits, bool heavy, bool riding, long now)
        {
            int vbits = _info[victim.type];
            // Only human soldiers react, and a running surge or recoil is never overridden.
            if ((vbits & INF_SOLDIER) == 0 || (vbits & INF_HUMAN) == 0) return;
            int cur = victim.hasEmote ? (int)(victim.emote & 7) : 0;
            if (cur == FX_SURGE || cur == FX_RECOIL) return;
            bool trample = (abits & INF_CAV) != 0 && riding;
            if (!trample && !heavy) return;
            // A cavalry trample sets the bowl sub and a heavy blow the stagger sub.
            SetEmote(victim, now * 8 + FX_SURGE);
            victim.sub = trample ? SUB_BOWL : SUB_STAGGER;
        }

        private long Finisher(U e, long now)
        {
            int id = e.id;
            int killerId = _hitter.TryGetValue(id, out var h) ? h : -1;
            // The hitter entry is consumed whether or not a finisher follows.
            _hitter.Remove(id);
            if (killerId < 0 || (_info[e.type] & INF_HUMAN) == 0 || !_u.TryGetValue(killerId, out var killer) || !killer.alive) return 0;
            int kbits = _info[killer.type];
            Vector2 d = e.cur - killer.cur;
            double dist = d.Length();
            if (dist > FIN_DIST) return 0;
            // Roll 0-5 from both ids: spear and sword fire on 2 of 6, cavalry and choir on 3 of 6,
            // in that priority.
            long roll = (killerId * 7L + id * 3L) % 6;
            int kind = 0;
            double reach = dist;
            int sub = -1;
            if ((kbits & INF_SPEAR) != 0 && roll < 2) { kind = DEATH_IMPALE; reach = REACH_SPEAR; sub = SUB_SPEAR; }
            else if ((kbits & INF_SWORD) != 0 && roll < 2) { kind = DEATH_RIPOSTE; reach = REACH_SWORD; sub = SUB_SWORD; }
            else if ((kbits & INF_CAV) != 0 && roll < 3) kind = DEATH_TRAMPLE;
            else if ((kbits & INF_CHOIR) != 0 && roll < 3) { kind = DEATH_DRAGGED; reach = REACH_CLAW; }
            if (kind == 0) return 0;
            fin_yaw = Math.Atan2(d.X, d.Y);
            if (sub >= 0 && (killer.hasEmote ? (int)(killer.emote & 7) : 0) != FX_SURGE)
            {
                SetEmote(killer, now * 8 + FX_SURGE);
                killer.sub = sub;
                finishers++;
                Event(EV_SLOWMO_FINISHER, killer.cur);
            }
            // Example: spear killer at 3.0 gives (3.0 - 2.3) / 0.1 = 7, so code 1 | 112 = 113; a
            // trample keeps reach = dist, so gap 0.
            return kind | (Math.Clamp((int)RoundI((dist - reach) / 0.1), 0, 15) << 4);
        }
    }
}
