/*
 * Runs a co-op event around a stone placed near the players' keeps. Before the oath is taken, it
 * wears down player units inside a moor radius, raises a ring of ward units once a player unit
 * comes close, and tracks heroes that step into reach. When a hero's player calls choose within
 * reach, summon dismisses the wards, builds a half-plane targeting zone and spawns a boosted host.
 * From then on, update times the host against the winter's waves, may hand it to CHORUS_OWNER
 * through _turn, and finally _end dismisses it and arms a one-time multiplier that wrath_mult
 * returns for the next wave. The shared flags used, turned and ended, along with the host and ward
 * lists, are read by update_unit, resync_msgs and hash_into.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
namespace Quavira.Sim.Sim
{
    /// <summary>
    /// The Oath Stone of the co-op winter. The stone sits beside the players' keeps. A moor around it
    /// scales units inside and wears down the players' units. A garrison of wards wakes when a player
    /// unit comes near. A hero at the stone picks the oath. That summons a host which fights the
    /// winter's chorus inside a zone, and on the greedy oath it may turn to the chorus. When the host
    /// ends, the next wave comes stronger.
    /// </summary>
    public class SimOathHost
    {
        /// <summary>
        /// Owner ids below w.players.Count belong to players, so checks of the form owner &gt;=
        /// players.Count treat these three ids as non-player sides.
        /// </summary>
        const long CHORUS_OWNER = 254L, HOST_OWNER = 252L, DEMON_TEAM = 251L;
        /// <summary>
        /// Order codes written to SimUnit.order and activity codes written to SimUnit.activity;
        /// ORDER_ATTACK is 3 while ACT_ATTACK is 2, so the two sets are not interchangeable.
        /// </summary>
        const long ORDER_IDLE = 0L, ORDER_MOVE = 1L, ORDER_ATTACK = 3L;
        const long ACT_IDLE = 0L, ACT_MOVE = 1L, ACT_ATTACK = 2L;
        public SimWorld w;
        public GdDict cfg = new GdDict();
        public bool enabled;
        /// <summary>
        /// Stays (-1,-1) when no cell can be found; the constructor then turns the whole feature
        /// off.
        /// </summary>
        public Vec2i stone_cell = new Vec2i(-1, -1);
        public Vec2 stone = Vec2.ZERO;
        /// <summary>
        /// World-unit radii: moor_r bounds the dread area and the moor multiplier, reach_m is how
        /// close a hero must stand to take the oath; both are overwritten from config when enabled.
        /// </summary>
        public double moor_r = 26.0, reach_m = 4.5;
        public bool stone_sent = false;
        public List<SimUnit> wards = new List<SimUnit>();
        public bool wards_up = false;
        /// <summary>
        /// A slot appears here only while its hero is counted as inside reach; summon clears the
        /// whole map.
        /// </summary>
        public GdDict at_stone = new GdDict();  // slot -> bool (edge-triggered proximity)
        public bool used = false;
        /// <summary>
        /// summon replaces this with one of two config row keys, and the same string then selects
        /// that row from cfg.
        /// </summary>
        public string choice = ait.akl.f();
        public long summoner = -1, summon_tick = -1;
        /// <summary>
        /// bound_wave is the last winter wave the host is tied to, -1 when there are no waves left;
        /// rose_tick is the first tick next_wave moved past bound_wave; end_tick is the hard
        /// deadline.
        /// </summary>
        public long bound_wave = -1, rose_tick = -1, end_tick = -1;
        public bool will_turn = false;
        /// <summary>
        /// -1 means no turn, -2 means turn halfway to end_tick, and any other value is the wave
        /// index whose passing triggers the turn.
        /// </summary>
        public long turn_wave = -1;
        public bool turned = false, ended = false;
        public List<SimUnit> host = new List<SimUnit>();
        /// <summary>
        /// Host unit id -&gt; id of its current target, so a target persists across ticks until
        /// update_unit re-picks it.
        /// </summary>
        public GdDict heading = new GdDict();
        /// <summary>
        /// wrath_wave is set by _end; wrath_done ensures the multiplier is handed out at most once.
        /// </summary>
        public long wrath_wave = -1; public bool wrath_done = false;
        /// <summary>
        /// Counts every scare applied by _scare_near; it is only read by hash_into.
        /// </summary>
        public long scared = 0;
        /// <summary>
        /// Cache of eligible chorus units, rebuilt at most once per tick; _chorus_tick records
        /// which tick filled it.
        /// </summary>
        public List<SimUnit> _chorus = new List<SimUnit>(); public long _chorus_tick = -1;
        /// <summary>
        /// Scratch buffer shared by every spatial query here; its contents are only valid until the
        /// next query clears it.
        /// </summary>
        public GdArray _tmp = new GdArray();
        public GdDict _boss_atk = new GdDict(); // host type_key -> reduced attack copy used against chorus bosses
        /// <summary>
        /// Half-planes of the host's zone: a point is inside only when p·zone_n[i] &gt;= zone_c[i]
        /// for every i.
        /// </summary>
        public List<Vec2> zone_n = new List<Vec2>(); public List<double> zone_c = new List<double>();
        public SimOathHost(SimWorld world)
        {
            w = world;
            // Two nested lookups into the winter data; a missing section yields an empty dict,
            // which leaves the feature disabled.
            cfg = G.Dn(G.Dn(w.data.winter.get(ait.akl.cb(), GdDict.Empty)).get(ait.akl.Po(), new GdDict()));
            // Requires co-op, a non-empty config, a false value under that config flag and at
            // least one player.
            enabled = w.is_coop() && !cfg.is_empty() && !G.B(cfg.get(ait.akl.on(), false)) && w.players.Count > 0;
            if (!enabled) return;
            moor_r = G.F(cfg.get(ait.akl.wD(), 26.0)); reach_m = G.F(cfg.get(ait.akl.wd(), 4.5));
            // A map-authored stone cell wins when it is in bounds; otherwise one is searched for.
            stone_cell = w.map.in_bounds(w.map.oath_stone) ? w.map.oath_stone : place_stone();
            if (stone_cell.x < 0) { enabled = false; return; }
            stone = w.map.cell_center(stone_cell);
        }
        public double _f(string k, double d) { return G.F(cfg.get(k, d)); }
        /// <summary>
        /// Seconds to ticks, never below 1. For example, 4.0 s at tick_rate 20 gives 80 ticks, and
        /// 0.01 s rounds to 0 and is raised to 1.
        /// </summary>
        public long _ticks(string k, double d) { return G.maxi(G.I(_f(k, d) * w.tick_rate), 1L); }
        /// <summary>
        /// The winter's side of the map: the current front cell when a front exists, else the mean
        /// of all winter spawn cells, else the map centre.
        /// </summary>
        public Vec2 chorus_origin()
        {
            if (w.winter != null && !w.winter.front.is_empty())
                return w.map.cell_center((Vec2i)w.winter.front[ait.akl.bM()]);
            if (w.map.winter_spawns.Count == 0) return w.map.world_size() * 0.5;
            Vec2 a = Vec2.ZERO;
            for (int i = 0; i < w.map.winter_spawns.Count; i++) a += w.map.cell_center((Vec2i)w.map.winter_spawns[i][ait.akl.bM()]);
            return a / w.map.winter_spawns.Count;
        }
        /// <summary>
        /// Returns the stone cell or (-1,-1). It first picks a goal point sideways from the keeps,
        /// then flood-fills the walkable area from the first keep for the open cell nearest that
        /// goal.
        /// </summary>
        public Vec2i place_stone()
        {
            MapData md = w.map; Vec2 size = md.world_size();
            var keeps = new List<Vec2>();
            for (int i = 0; i < w.players.Count; i++)
            { SimBuilding k = w.entities.get(w.players[i].keep_id, null) as SimBuilding; if (k != null) keeps.Add(k.pos); }
            if (keeps.Count == 0) return new Vec2i(-1, -1);
            Vec2 c = Vec2.ZERO;
            for (int i = 0; i < keeps.Count; i++) c += keeps[i]; c /= keeps.Count;
            // n points from the chorus toward the keeps (falling back to +y when they coincide),
            // and t is n rotated a quarter turn.
            Vec2 n = c - chorus_origin();
            n = n.length() > 0.001 ? n / n.length() : new Vec2(0, 1);
            Vec2 t = new Vec2(-n.y, n.x);
            double margin = _f(ait.akl.wE(), 10.0);
            double bestL = -1; Vec2 bestP = c;
            // For each side, walk from the keep centroid (pushed forward along n) in steps of 2
            // until leaving the margin, capped by config. A side must beat the previous one by
            // more than 0.5 to win, so with t = 100 and -t = 100.4, t is kept.
            foreach (Vec2 side in new Vec2[] { t, -t })
            {
                double got = 0;
                for (double s = 0; s < 4096; s += 2.0)
                {
                    Vec2 q = c + side * s + n * _f(ait.akl.we(), 20.0);
                    if (q.x < margin || q.y < margin || q.x > size.x - margin || q.y > size.y - margin) break;
                    got = s;
                }
                got = G.minf(got, _f(ait.akl.wF(), 170.0));
                if (got > bestL + 0.5) { bestL = got; bestP = c + side * got + n * _f(ait.akl.we(), 20.0); }
            }
            long team = w.players[0].team;
            // The flood fill starts from the open cell that nearest_open finds around the first
            // keep, using the first player's team for the nav queries.
            Vec2i s0 = w.nav.nearest_open(team, w.nav.to_cell(keeps[0]), 12);
            if (!w.nav.in_bounds(s0) || !w.nav.is_free(s0)) return new Vec2i(-1, -1);
            long W = md.width;
            // One byte per map cell, indexed y*W + x; a cell is marked when first discovered, so
            // it is pushed at most once.
            var seen = new List<byte>(); seen.resize(W * md.height);
            var stack = new List<Vec2i>(); stack.Add(s0); seen[(int)(s0.y * W + s0.x)] = 1;
            double keepts = _f(ait.akl.wf(), 60.0);
            Vec2i best = new Vec2i(-1, -1); double bestD = double.PositiveInfinity;
            var dirs4 = new Vec2i[] { new Vec2i(1, 0), new Vec2i(-1, 0), new Vec2i(0, 1), new Vec2i(0, -1) };
            // The list is consumed by index as a queue, which makes this a breadth-first walk over
            // 4-connected free, non-water cells.
            for (int i = 0; i < stack.Count; i++)
            {
                Vec2i cc = stack[i]; Vec2 cp = md.cell_center(cc);
                double d2 = cp.distance_squared_to(bestP);
                // A candidate must be closer to the goal point than the best so far, have a clear
                // 5x5 square around it, and lie at least keepts from every keep.
                if (d2 < bestD && _clear(cc, 2))
                {
                    bool ok = true;
                    for (int j = 0; j < keeps.Count && ok; j++) ok = cp.distance_to(keeps[j]) >= keepts;
                    if (ok) { best = cc; bestD = d2; }
                }
                for (int d = 0; d < 4; d++)
                {
                    Vec2i nb = cc + dirs4[d];
                    if (!w.nav.in_bounds(nb) || seen[(int)(nb.y * W + nb.x)] != 0) continue;
                    seen[(int)(nb.y * W + nb.x)] = 1;
                    if (w.nav.is_free(nb) && !md.is_water(nb)) stack.Add(nb);
                }
            }
            // Stays (-1,-1) when no reachable cell passes every test.
            return best;
        }
        /// <summary>
        /// Checks every cell of the (2r+1) by (2r+1) square, so r = 2 checks 25 cells; any blocked
        /// or water cell fails it.
        /// </summary>
        public bool _clear(Vec2i c, long r)
        {
            for (long dy = -r; dy <= r; dy++) for (long dx = -r; dx <= r; dx++)
                {
                    Vec2i p = new Vec2i(c.x + dx, c.y + dy);
                    if (!w.nav.is_free(p) || w.map.is_water(p)) return false;
                }
            return true;
        }
        // -- moor: a multiplier for units around the stone, attrition for the players' units ---
        public bool moor_on { get { return enabled && !used; } }
        public bool in_moor(Vec2 p) { return p.distance_squared_to(stone) <= moor_r * moor_r; }
        /// <summary>
        /// Returns 1.0 outside the moor; inside, hero-steered units get one config factor and all
        /// others get another.
        /// </summary>
        public double moor_mult(SimUnit u)
        { if (!in_moor(u.pos)) return 1.0; return w.versus.heroes.hero_steered(u) ? _f(ait.akl.wg(), 0.85) : _f(ait.akl.wG(), 0.6); }
        /// <summary>
        /// Runs once per second from update. Each eligible player unit loses per hp, but not past
        /// floor_ * max_hp, and is never healed. With max 100, floor 0.25 and per 6: hp 40 -&gt;
        /// 34, hp 28 -&gt; 25, and hp 20 stays 20.
        /// </summary>
        public void _dread()
        {
            double per = _f(ait.akl.wH(), 6.0);
            if (per <= 0) return;
            double floor_ = _f(ait.akl.wh(), 0.25);
            _tmp.clear();
            // The query radius is padded by 1; in_moor then applies the exact radius.
            w.unit_hash.query(stone, moor_r + 1.0, _tmp);
            for (int i = 0; i < _tmp.Count; i++)
            {
                SimUnit u = _tmp[i] as SimUnit;
                // Only live player-owned units inside the moor are affected, and hero-steered
                // units are skipped.
                if (u == null || !u.alive || u.owner >= w.players.Count || !in_moor(u.pos)) continue;
                if (w.versus.heroes.hero_steered(u)) continue;
                u.hp = G.maxf(G.minf(u.hp, u.max_hp * floor_), u.hp - per);
            }
        }
        // -- the wards: the stone's garrison, raised when a player unit comes near ---
        public void _wake_wards()
        {
            _tmp.clear();
            double rr = _f(ait.akl.wI(), 50.0);
            w.unit_hash.query(stone, rr + 1.0, _tmp);
            bool trip = false;
            for (int i = 0; i < _tmp.Count && !trip; i++)
            { SimUnit s = _tmp[i] as SimUnit; trip = s != null && s.alive && s.owner < w.players.Count && s.pos.distance_to(stone) <= rr; }
            if (!trip) return;
            wards_up = true;
            GdDict ww = G.Dn(cfg.get(ait.akl.wi(), new GdDict()));
            // Keys are sorted so spawn order, and therefore unit ids, is the same on every peer.
            GdArray keys = ww.keys(); keys.sort();
            long total = 0;
            for (int i = 0; i < keys.Count; i++) total += G.I(ww[keys[i]]);
            double ring = _f(ait.akl.wJ(), 9.0), atk_mult = _f(ait.akl.wj(), 0.6);
            var ids = new GdArray(); long slot = 0;
            for (int i = 0; i < keys.Count; i++)
                for (long k = 0; k < G.I(ww[keys[i]]); k++)
                {
                    // Wards are spaced evenly around the ring by overall slot index; three wards
                    // land at 0, 120 and 240 degrees.
                    Vec2 p = stone + DetMath.dir(6.283185307179586 * slot / G.maxi(total, 1L)) * ring;
                    SimUnit u = w.spawn_unit(CHORUS_OWNER, G.S(keys[i]), p);
                    // leash_origin is the spawn point; ward_think measures both its leash and its
                    // return against it.
                    u.oath_ward = true; u.leash_origin = u.pos;
                    // The attack dict is shallow-duplicated before scaling, so only this ward's
                    // own copy receives the reduced damage value.
                    if (atk_mult != 1.0 && u.attack.has(ait.akl.be()))
                    { u.attack = u.attack.duplicate(false); u.attack[ait.akl.be()] = G.F(u.attack[ait.akl.be()]) * atk_mult; }
                    wards.Add(u); ids.append(u.id); slot++;
                }
            w.emit_public(new GdDict { { ait.akl.cX(), ait.akl.wK() }, { ait.akl.Ex(), ids }, { ait.akl.bx(), stone.x }, { ait.akl.gn(), stone.y } });
        }
        /// <summary>
        /// While a ward holds a live target inside its leash, it rescans only one tick in ten,
        /// staggered by id. Otherwise it attacks the player unit nearest to itself among those
        /// within L of the leash origin, walks home if more than 2 units away, or idles.
        /// </summary>
        public void ward_think(SimUnit u)
        {
            double L = _f(ait.akl.wk(), 16.0);
            SimEntity t = w.entities.get(u.target_id, null) as SimEntity;
            bool held = u.order == ORDER_ATTACK && t != null && t.alive && t.pos.distance_to(u.leash_origin) <= L;
            if (held && (w.tick + u.id) % 10 != 0) return;
            SimUnit nearest = null; double bestd = double.PositiveInfinity;
            _tmp.clear();
            w.unit_hash.query(u.leash_origin, L + 1.0, _tmp);
            for (int i = 0; i < _tmp.Count; i++)
            {
                SimUnit o = _tmp[i] as SimUnit;
                if (o == null || !o.alive || o.owner >= w.players.Count || o.pos.distance_to(u.leash_origin) > L) continue;
                double dd = o.pos.distance_squared_to(u.pos);
                if (dd < bestd || (dd == bestd && o.id < nearest.id)) { nearest = o; bestd = dd; }
            }
            if (nearest != null)
            { u.order = ORDER_ATTACK; u.target_id = nearest.id; u.auto_target = false; }
            else if (u.pos.distance_to(u.leash_origin) > 2.0)
            { if (u.order != ORDER_MOVE) w.ai.order_move(u, u.leash_origin, false); }
            else u.order = ORDER_IDLE;
        }
        // -- the stone: a hero within reach picks the oath ---
        public string choose(SimPlayer p, string k)
        {
            if (!enabled) return ait.akl.wL();
            if (used) return ait.akl.wl();
            SimUnit h = w.versus.heroes.hero_of(p.slot);
            if (h == null) return ait.akl.px();
            if (h.pos.distance_to(stone) > reach_m + 1.5) return ait.akl.wM();
            summon(p.slot, k == ait.akl.Ox()); return ait.akl.f();
        }
        /// <summary>
        /// Derived only from the match seed, so every call in a match returns the same roll.
        /// </summary>
        public long turn_roll() { return SimWinter._mix(w.match_seed ^ 42933L) % 100L; }
        /// <summary>
        /// Order matters here: it marks used, removes live wards, derives the binding and deadline,
        /// rolls the turn, and builds the zone before the host spawns, so update_unit sees a ready
        /// zone.
        /// </summary>
        public void summon(long slot, bool greed)
        {
            used = true; choice = greed ? ait.akl.Ox() : ait.akl.Ct();
            summoner = slot; summon_tick = w.tick;
            at_stone.clear();
            var ward_ids = new GdArray();
            for (int i = 0; i < wards.Count; i++) if (wards[i].alive)
                { ward_ids.append(wards[i].id); _vanish(wards[i]); }
            wards.Clear();
            GdDict row = G.Dn(cfg.get(choice, new GdDict()));
            // streak is at least 1 and defaults to 2 for greed. With next_wave 3 and streak 2,
            // bound_wave becomes 4.
            long streak = G.maxi(G.I(row.get(ait.akl.Pq(), greed ? 2L : 1L)), 1L);
            SimWinter ws = w.winter;
            if (ws != null && ws.enabled && ws.next_wave < ws.waves.Count)
                bound_wave = ws.next_wave + streak - 1;
            end_tick = w.tick + G.I(_f(ait.akl.MI(), 900.0) * w.tick_rate);
            // Without a bound wave, the deadline scales with the streak instead; for example, 240
            // s × 2 at tick_rate 20 gives 9600 ticks.
            if (bound_wave < 0) end_tick = w.tick + G.I(_f(ait.akl.WZ(), 240.0) * streak * w.tick_rate);
            // Greed turns when the roll is below the row's percentage; a roll of 20 against 35
            // turns, a roll of 35 does not.
            will_turn = greed && turn_roll() < G.I(row.get(ait.akl.wm(), 35L));
            turn_wave = will_turn ? bound_wave : -1;
            if (will_turn && bound_wave < 0) turn_wave = -2;  // no bound wave: turn halfway to the deadline
            _build_zone(); _spawn_host();
            w.players[(int)slot].achv(greed ? ait.akl.wn() : ait.akl.wN(), 1);
            var hids = new GdArray(); for (int i = 0; i < host.Count; i++) hids.append(host[i].id);
            w.emit_public(new GdDict {
                { ait.akl.cX(), ait.akl.Po() }, { ait.akl.bP(), slot }, { ait.akl.Fd(), choice },
                { ait.akl.Ex(), hids }, { ait.akl.Dp(), bound_wave },
                { ait.akl.bx(), stone.x }, { ait.akl.gn(), stone.y }, { ait.akl.wi(), ward_ids } });
        }
        /// <summary>
        /// Spawns the configured composition in sorted key order on a golden-angle spiral around
        /// the stone. Each unit gets boosted hp and attack, and a reduced attack copy is recorded
        /// per type for fights with bosses.
        /// </summary>
        public void _spawn_host()
        {
            GdDict comp = G.Dn(cfg.get(ait.akl.wO(), new GdDict()));
            GdArray keys = comp.keys(); keys.sort();
            double hp_mult = _f(ait.akl.Fe(), 1.5), atk_mult = _f(ait.akl.MJ(), 2.2);
            double fangs_atk_mult = _f(ait.akl.wo(), 0.35);
            long n = 0;
            for (int i = 0; i < keys.Count; i++)
            {
                string k = G.S(keys[i]);
                for (long j = 0; j < G.I(comp[k]); j++)
                {
                    // The radius grows as 2.5 + 1.5√n: 2.5 for the first unit and 5.5 for the
                    // fifth.
                    Vec2 p = stone + DetMath.dir(n * 2.39996) * (2.5 + Math.Sqrt((double)n) * 1.5);
                    SimUnit u = w.spawn_unit(HOST_OWNER, k, p);
                    // def is duplicated before one key is zeroed, and one class is filtered out of
                    // the unit's own class list.
                    u.oath_ghost = true; u.def = u.def.duplicate(false); u.def[ait.akl.EU()] = 0L;
                    var cls = new GdArray();
                    for (int c = 0; c < u.classes.Count; c++) if (G.S(u.classes[c]) != ait.akl.bm()) cls.append(u.classes[c]);
                    u.classes = cls;
                    // hp is scaled and refilled, so 100 max hp becomes 150 at full health.
                    u.max_hp = G.roundf(u.max_hp * hp_mult); u.hp = u.max_hp;
                    if (u.attack.has(ait.akl.be()))
                    {
                        u.attack = u.attack.duplicate(false); u.attack[ait.akl.be()] = G.F(u.attack[ait.akl.be()]) * atk_mult;
                        // The copy is taken after the boost, so base damage 10 becomes 10 × 2.2 ×
                        // 0.35 = 7.7; units of the same type overwrite the entry with equal
                        // values.
                        GdDict fangs = u.attack.duplicate(false); fangs[ait.akl.be()] = G.F(u.attack[ait.akl.be()]) * fangs_atk_mult;
                        _boss_atk[u.type_key] = fangs;
                    }
                    host.Add(u); n++;
                }
            }
        }
        public void _vanish(SimUnit u)
        {
            // The world's dismissing flag is raised only around this kill and lowered right after.
            w.dismissing = true; w.kill(u, -1, false); w.dismissing = false;
        }
        // -- per tick: stone announce, wards and moor before the oath; the host's lifetime after ---
        public void update()
        {
            if (!enabled) return;
            if (!stone_sent)
            {
                stone_sent = true;
                w.emit_public(stone_msg());
            }
            if (!used)
            {
                if (!wards_up && w.tick % 10 == 0) _wake_wards();
                if (w.tick % (long)w.tick_rate == 0) _dread();
                if (w.tick % 5 == 0) _reach();
            }
            else
            {
                if (ended) return;
                SimWinter ws = w.winter;
                // Recorded once, on the first tick next_wave passes the bound wave.
                if (bound_wave >= 0 && rose_tick < 0 && ws.next_wave > bound_wave) rose_tick = w.tick;
                if (will_turn && !turned && ((turn_wave >= 0 && ws.next_wave > turn_wave) ||
                    (turn_wave == -2 && w.tick >= summon_tick + (end_tick - summon_tick) / 2))) _turn();
                // The host ends at the deadline, 150 s after rose_tick, once the host is all dead,
                // or, when untamed and at least 20 s past rose_tick, as soon as no ground chorus
                // remains (checked every 10 ticks). At tick_rate 20 those delays are 3000 and 400
                // ticks.
                bool near = w.tick >= end_tick;
                if (rose_tick >= 0)
                {
                    long since = w.tick - rose_tick;
                    if (since >= G.I(_f(ait.akl.PT(), 150.0) * w.tick_rate)) near = true;
                    else if (!turned && since >= G.I(_f(ait.akl.Pt(), 20.0) * w.tick_rate) && w.tick % 10 == 0 && _chorus_left() == 0) near = true;
                }
                bool alive = false;
                for (int i = 0; i < host.Count && !alive; i++) alive = host[i].alive;
                if (near || !alive) _end();
                else if (!turned && w.tick % 10 == 0) _scare_near();
            }
        }
        /// <summary>
        /// Counts live ground chorus units, excluding host ghosts, by scanning every unit.
        /// </summary>
        public long _chorus_left()
        {
            long n = 0;
            for (int i = 0; i < w.units.Count; i++)
            { SimUnit u = w.units[i]; if (u.alive && u.owner == CHORUS_OWNER && !u.is_air && !u.oath_ghost) n++; }
            return n;
        }
        /// <summary>
        /// Proximity uses hysteresis: a hero enters at reach_m but leaves only beyond reach_m + 2
        /// or when gone, so the enter and leave messages do not flicker at the edge.
        /// </summary>
        public void _reach()
        {
            for (int i = 0; i < w.players.Count; i++)
            {
                long slot = w.players[i].slot;
                SimUnit h = w.versus.heroes.hero_of(slot);
                bool near = h != null && h.pos.distance_to(stone) <= reach_m;
                bool was = at_stone.has(slot);
                if (near && !was)
                { at_stone[slot] = true; w.emit_slot(slot, new GdDict { { ait.akl.cX(), ait.akl.wP() }, { ait.akl.bx(), stone.x }, { ait.akl.gn(), stone.y },
                        { ait.akl.wm(), G.I(G.Dn(cfg.get(ait.akl.Ox(), GdDict.Empty)).get(ait.akl.wm(), 35L)) } }); }
                else if (!near && was && (h == null || h.pos.distance_to(stone) > reach_m + 2.0))
                { at_stone.erase(slot); w.emit_slot(slot, new GdDict { { ait.akl.cX(), ait.akl.wp() } }); }
            }
        }
        /// <summary>
        /// Hands every living host unit to CHORUS_OWNER with a winter sector and cleared orders.
        /// heading is dropped because update_unit ignores the host once turned.
        /// </summary>
        public void _turn()
        {
            turned = true;
            long sector = _nearest_sector(stone);
            var ids = new GdArray();
            for (int i = 0; i < host.Count; i++)
            {
                SimUnit u = host[i]; if (!u.alive) continue;
                w.change_owner(u, CHORUS_OWNER);
                u.winter_sector = sector; u.order = ORDER_IDLE; u.target_id = 0; u.winter_wait = 0;
                ids.append(u.id);
            }
            heading.clear();
            if (summoner >= 0 && summoner < w.players.Count)
                w.players[(int)summoner].achv(ait.akl.wQ(), 1);
            w.emit_public(new GdDict { { ait.akl.cX(), ait.akl.wq() }, { ait.akl.Ex(), ids }, { ait.akl.bP(), summoner } });
        }
        /// <summary>
        /// Returns 1000 while a front exists; otherwise the owner value of the nearest winter spawn
        /// whose sector has a warden, or -1 when none qualifies.
        /// </summary>
        public long _nearest_sector(Vec2 p)
        {
            SimWinter ws = w.winter;
            if (!ws.front.is_empty()) return 1000;
            long best = -1; double bestd = double.PositiveInfinity;
            for (int i = 0; i < w.map.winter_spawns.Count; i++)
            {
                GdDict s = w.map.winter_spawns[i];
                long o = G.I(s[ait.akl.bV()]);
                if (o >= w.players.Count || ws.sector_warden(o) < 0) continue;
                double d = w.map.cell_center((Vec2i)s[ait.akl.bM()]).distance_squared_to(p);
                if (d < bestd) { best = o; bestd = d; }
            }
            return best;
        }
        /// <summary>
        /// Dismisses the living host and, when a later wave exists and the config factor exceeds 1,
        /// arms that wave for wrath and announces its start tick.
        /// </summary>
        public void _end()
        {
            ended = true;
            var ids = new GdArray();
            for (int i = 0; i < host.Count; i++)
                if (host[i].alive) { ids.append(host[i].id); _vanish(host[i]); }
            heading.clear();
            w.emit_public(new GdDict { { ait.akl.cX(), ait.akl.wR() }, { ait.akl.Ex(), ids }, { ait.akl.wr(), turned }, { ait.akl.Fd(), choice } });
            SimWinter ws = w.winter;
            if (ws != null && ws.enabled && ws.next_wave < ws.waves.Count && _f(ait.akl.wS(), 1.3) > 1.0)
            {
                wrath_wave = ws.next_wave;
                w.emit_public(new GdDict { { ait.akl.cX(), ait.akl.ws() }, { ait.akl.Dp(), wrath_wave }, { ait.akl.Bv(), _f(ait.akl.wS(), 1.3) },
                    { ait.akl.hr(), ws.at_tick(G.F(G.D(ws.waves[(int)wrath_wave])[ait.akl.hS()])) } });
            }
        }
        /// <summary>
        /// Returns the factor only the first time it is asked for wrath_wave; with wrath_wave 5,
        /// the first call with k = 5 gives 1.3 and every later call gives 1.0.
        /// </summary>
        public double wrath_mult(long k)
        {
            if (wrath_done || k != wrath_wave) return 1.0;
            wrath_done = true;
            double m = _f(ait.akl.wS(), 1.3);
            w.emit_public(new GdDict { { ait.akl.cX(), ait.akl.wT() }, { ait.akl.Dp(), k }, { ait.akl.Bv(), m } });
            return m;
        }
        // -- fear: which chorus units the host scares, and how they run ---
        public static bool fearful(SimWorld w, SimUnit u, long immune_ticks)
        {
            return u.alive && u.owner == CHORUS_OWNER && !u.is_air && !u.oath_ward && !u.oath_ghost && !u.def.has(ait.akl.Li())
                && (w.winter == null || !w.winter.boss_keys.has(u.type_key))
                && (u.fear_until <= 0 || w.tick > u.fear_until + immune_ticks);
        }
        /// <summary>
        /// Sends the unit straight away from the source for the distance it covers in the fear time
        /// plus 4, clamped one unit inside the map. A zero offset falls back to a direction derived
        /// from the unit id.
        /// </summary>
        public static void scare(SimWorld w, SimUnit u, Vec2 from, long ticks)
        {
            u.fear_until = w.tick + ticks; u.fear_from = from;
            Vec2 away = u.pos - from; double al = away.length();
            away = al > 0.01 ? away / al : DetMath.dir(u.id * 2.39996);
            Vec2 size = w.map.world_size();
            Vec2 to = u.pos + away * (u.base_speed * ticks / w.tick_rate + 4.0);
            to = new Vec2(G.clampf(to.x, 1.0, size.x - 1.0), G.clampf(to.y, 1.0, size.y - 1.0));
            u.target_id = 0; u.winter_breaking = 0;
            w.ai.order_move(u, to, false);
        }
        /// <summary>
        /// Each call multiplies speed_buff by 1.1, so the factor builds up over repeated calls.
        /// </summary>
        public static void flee(SimWorld w, SimUnit u)
        {
            if (u.order != ORDER_MOVE) u.order = ORDER_IDLE;
            u.speed_buff *= 1.1;
        }
        /// <summary>
        /// Because scare sets fear_until to a future tick, fearful rejects the same unit for the
        /// rest of the pass, so each chorus unit is scared at most once even when several host
        /// units are near.
        /// </summary>
        public void _scare_near()
        {
            double r = _f(ait.akl.oy(), 9.0);
            long dur = _ticks(ait.akl.oZ(), 4.0), imm = _ticks(ait.akl.wt(), 5.0);
            SpatialHash hash = w.team_hash[CHORUS_OWNER] as SpatialHash;
            for (int i = 0; i < host.Count; i++)
            {
                SimUnit u = host[i]; if (!u.alive) continue;
                _tmp.clear(); hash.query(u.pos, r + 1.0, _tmp);
                for (int k = 0; k < _tmp.Count; k++)
                {
                    SimUnit v = _tmp[k] as SimUnit;
                    if (v == null || !fearful(w, v, imm) || v.pos.distance_to(u.pos) > r) continue;
                    scare(w, v, u.pos, dur); scared++;
                }
            }
        }
        // Per-tick brain of the untamed host; false when the unit isn't one of it.
        public bool update_unit(SimUnit u)
        {
            if (turned || u.owner != HOST_OWNER) return false;
            u.speed_buff = _f(ait.akl.HO(), 1.35);
            u.order = ORDER_IDLE;
            SimUnit held = w.entities.get(heading.get(u.id, 0L), null) as SimUnit;
            if (held == null || !held.alive || (held.owner != CHORUS_OWNER && held != grimm()) || !in_zone(held.pos)
                || (w.tick + u.id) % G.maxi(G.I(cfg.get(ait.akl.wU(), 10L)), 1L) == 0)
            { held = _pick(u); if (held == null) heading.erase(u.id); else heading[u.id] = held.id; }
            if (held == null)
            {
                u.target_id = 0;
                // With nothing to fight, the unit drifts toward a per-unit point at the winter
                // front, clamped into the zone.
                _glide_to(u, clamp_zone(front_point(u.pos, u.id)), 1.5);
                return true;
            }
            u.target_id = held.id;
            // Surface-to-surface gap, compared against the attack's range for this target.
            double gap = held.edge_distance(u.pos) - u.radius;
            double reach = SimAir.attack_range(u.attack, held);
            if (gap <= reach)
            {
                u.facing = DetMath.angle(held.pos - u.pos); u.activity = ACT_ATTACK;
                if (u.cooldown <= 0)
                {
                    // against a chorus boss, strike with the reduced attack copy
                    GdDict keep = u.attack;
                    // The attack is swapped only for the _fire call and restored right after, so
                    // the boosted attack stays the unit's normal one.
                    if (w.winter.boss_keys.has(held.type_key) && _boss_atk.has(u.type_key))
                        u.attack = G.D(_boss_atk[u.type_key]);
                    w.ai._fire(u, held);
                    u.attack = keep;
                }
                return true;
            }
            // Approaches a point on the target's rim at an angle derived from its own id, so host
            // units spread around the target instead of stacking.
            Vec2 to = clamp_zone(held.pos + DetMath.dir(u.id * 2.39996) * (held.radius + u.radius
                + G.minf(reach, 1.0) * 0.5));
            Vec2 d = to - u.pos; double l = d.length();
            u.activity = ACT_MOVE;
            if (l < 0.01) return true;
            u.facing = DetMath.angle(d);
            double step = u.current_speed(w.tick) * w.dt;
            // Moves straight toward the point without overshooting, then clamps half a unit inside
            // the map.
            u.pos += d * (G.minf(step, l) / l);
            Vec2 size = w.map.world_size();
            u.pos = new Vec2(G.clampf(u.pos.x, 0.5, size.x - 0.5), G.clampf(u.pos.y, 0.5, size.y - 0.5));
            return true;
        }
        /// <summary>
        /// The chorus cache is built once per tick and, when a zone exists, filtered in place to
        /// units inside it. The demon wins when its edge distance minus the bonus beats the best
        /// chorus score: score 30 against 80 - 60 = 20 picks the demon; with no chorus, the score
        /// is infinite and an in-zone demon always wins.
        /// </summary>
        public SimUnit _pick(SimUnit u)
        {
            if (_chorus_tick != w.tick)
            {
                _chorus_tick = w.tick; collect_chorus(w, _chorus);
                if (zone_n.Count > 0) { int write = 0; for (int i = 0; i < _chorus.Count; i++) if (in_zone(_chorus[i].pos)) _chorus[write++] = _chorus[i]; _chorus.RemoveRange(write, _chorus.Count - write); }
            }
            SimUnit c = chorus_target(w, _chorus, u.pos, _f(ait.akl.oz(), 40.0), out double score);
            SimUnit gr = grimm();
            if (gr != null && in_zone(gr.pos) && gr.edge_distance(u.pos) - _f(ait.akl.wu(), 60.0) < score) return gr;
            return c;
        }
        public SimUnit grimm()
        {
            // Only an enabled, unchained demon on DEMON_TEAM counts as a host target.
            SimUnit d = w.deep != null && w.deep.enabled ? w.deep.demon() : null;
            return d != null && !w.deep.chained && d.team == DEMON_TEAM ? d : null;
        }
        // -- the Oath's Host targeting zone, chorus selection and geometry --
        public void _build_zone()
        { build_zone(w, _f(ait.akl.PP(), 14.0), _f(ait.akl.Pp(), 45.0), zone_n, zone_c); }
        /// <summary>
        /// An eidwall row keeps points at or beyond the row's wall origin minus leash, and a south
        /// row keeps points at or above its row plus 5, plus leash. With neither, one plane faces
        /// from the chorus to the keeps and cuts keep_leash past the keep that lies furthest toward
        /// the chorus.
        /// </summary>
        public static void build_zone(SimWorld w, double leash, double keep_leash, List<Vec2> zone_n, List<double> zone_c)
        {
            zone_n.Clear(); zone_c.Clear();
            if (leash < 0) return;             // negative leash: no zone
            MapData md = w.map; double cs = md.cell_size;
            if (md.eidwall_row >= 0)
            {
                zone_n.Add(new Vec2(0, 1)); zone_c.Add(md.wall_origin((long)md.eidwall_row) * cs - leash);
            }
            if (md.south_row >= 0)
            {
                zone_n.Add(new Vec2(0, -1)); zone_c.Add(-((md.south_row + 5) * cs + leash));
            }
            if (zone_n.Count > 0) return;
            Vec2 c = Vec2.ZERO; long n = 0;
            for (int i = 0; i < w.players.Count; i++)
            { SimBuilding k = w.entities.get(w.players[i].keep_id, null) as SimBuilding; if (k != null) { c += k.pos; n++; } }
            if (n == 0) return;
            c /= (double)n;
            Vec2 no = c - w.oath_host.chorus_origin();
            if (no.length() <= 0.001) return;
            no = no.normalized();
            double far = double.PositiveInfinity;
            for (int i = 0; i < w.players.Count; i++)
            { SimBuilding k = w.entities.get(w.players[i].keep_id, null) as SimBuilding; if (k != null) far = G.minf(far, k.pos.dot(no)); }
            zone_n.Add(no); zone_c.Add(far - keep_leash);
        }
        public bool in_zone(Vec2 p) { return zone_has(zone_n, zone_c, p); }
        public Vec2 clamp_zone(Vec2 p) { return zone_clamp(zone_n, zone_c, p); }
        /// <summary>
        /// An empty zone contains every point.
        /// </summary>
        public static bool zone_has(List<Vec2> zone_n, List<double> zone_c, Vec2 p)
        {
            for (int i = 0; i < zone_n.Count; i++) if (p.dot(zone_n[i]) < zone_c[i]) return false;
            return true;
        }
        /// <summary>
        /// Pushes the point onto each violated plane in turn; with n = (0,1), c = 50 and p.y = 40,
        /// the point moves up by 10. A later plane can undo an earlier push.
        /// </summary>
        public static Vec2 zone_clamp(List<Vec2> zone_n, List<double> zone_c, Vec2 p)
        {
            for (int i = 0; i < zone_n.Count; i++)
            {
                double d = zone_c[i] - p.dot(zone_n[i]);
                if (d > 0) p = p + zone_n[i] * d;
            }
            return p;
        }
        /// <summary>
        /// Clears and refills the list with live ground chorus units, excluding host ghosts and
        /// units with that def key.
        /// </summary>
        public static void collect_chorus(SimWorld w, List<SimUnit> into)
        {
            into.Clear();
            for (int i = 0; i < w.units.Count; i++)
            {
                SimUnit u = w.units[i];
                if (u.alive && u.owner == CHORUS_OWNER && !u.is_air && !u.oath_ghost && !u.def.has(ait.akl.Li())) into.Add(u);
            }
        }
        public static SimUnit chorus_target(SimWorld w, List<SimUnit> chorus, Vec2 from, double bonus_m)
        { double unused; return chorus_target(w, chorus, from, bonus_m, out unused); }
        /// <summary>
        /// Nearest unit wins, with bonus_m subtracted for units attacking a live player building;
        /// ties keep the earlier unit, and score stays infinite when the list has no live unit.
        /// </summary>
        public static SimUnit chorus_target(SimWorld w, List<SimUnit> chorus, Vec2 from, double bonus_m, out double score)
        {
            SimUnit best = null; double bestd = double.PositiveInfinity;
            for (int i = 0; i < chorus.Count; i++)
            {
                SimUnit s = chorus[i]; if (!s.alive) continue;
                double d = s.pos.distance_to(from);
                SimBuilding b;
                if (s.order == ORDER_ATTACK && s.target_id != 0 && (b = w.entities.get(s.target_id, null) as SimBuilding) != null && b.alive && b.owner < w.players.Count)
                    d -= bonus_m;  // already attacking a player building
                if (d < bestd) { best = s; bestd = d; }
            }
            score = bestd; return best;
        }
        /// <summary>
        /// Base point is the front cell, else the nearest spawn of a warded sector, else
        /// chorus_origin. It is offset by a salt-derived angle at radius 2 + salt % 7 (2 to 8 for
        /// non-negative salt), then clamped inside the map.
        /// </summary>
        public Vec2 front_point(Vec2 from, long salt)
        {
            SimWinter ws = w.winter;
            bool found = false; Vec2 pt = Vec2.ZERO;
            if (ws != null && !ws.front.is_empty())
            { pt = w.map.cell_center((Vec2i)ws.front[ait.akl.bM()]); found = true; }
            else
            {
                double bestd = double.PositiveInfinity;
                for (int i = 0; i < w.map.winter_spawns.Count; i++)
                {
                    GdDict s = w.map.winter_spawns[i];
                    long o = G.I(s[ait.akl.bV()]);
                    if (ws != null && (o >= w.players.Count || ws.sector_warden(o) < 0)) continue;
                    Vec2 c = w.map.cell_center((Vec2i)s[ait.akl.bM()]);
                    double d = c.distance_squared_to(from);
                    if (d < bestd) { bestd = d; pt = c; found = true; }
                }
            }
            if (!found) pt = chorus_origin();
            Vec2 size = w.map.world_size();
            pt = pt + DetMath.dir(salt * 2.39996) * (2.0 + (salt % 7L));
            return new Vec2(G.clampf(pt.x, 1.0, size.x - 1.0), G.clampf(pt.y, 1.0, size.y - 1.0));
        }
        /// <summary>
        /// Idles once within arrive and otherwise steps straight toward the point, never past it.
        /// </summary>
        public void _glide_to(SimUnit u, Vec2 to, double arrive)
        {
            Vec2 d = to - u.pos; double l = d.length();
            if (l <= arrive) { u.activity = ACT_IDLE; return; }
            u.activity = ACT_MOVE;
            u.facing = DetMath.angle(d);
            u.pos += d * (G.minf(u.current_speed(w.tick) * w.dt, l) / l);
        }
        // ---------- the public frame (join + done resync) ----------
        public GdDict stone_msg()
        {
            return new GdDict { { ait.akl.cX(), ait.akl.bO() }, { ait.akl.bx(), stone.x }, { ait.akl.gn(), stone.y },
                { ait.akl.hx(), moor_r }, { ait.akl.Lr(), reach_m }, { ait.akl.Mr(), used } };
        }
        /// <summary>
        /// Always sends the flagged stone message, then either the live summon state or the live
        /// wards, then any armed wrath that has not fired yet.
        /// </summary>
        public GdArray resync_msgs()
        {
            var m = new GdArray();
            if (!enabled) return m;
            GdDict s = stone_msg(); s[ait.akl.Ms()] = true; m.append(s);
            if (used && !ended)
            {
                var hs = new GdArray();
                for (int i = 0; i < host.Count; i++) if (host[i].alive) hs.append(host[i].id);
                m.append(new GdDict {
                    { ait.akl.cX(), ait.akl.Po() }, { ait.akl.bP(), summoner }, { ait.akl.Fd(), choice },
                    { ait.akl.Ex(), hs }, { ait.akl.Dp(), bound_wave },
                    { ait.akl.bx(), stone.x }, { ait.akl.gn(), stone.y }, { ait.akl.wr(), turned }, { ait.akl.Ms(), true } });
            }
            else if (wards_up && !used)
            {
                var ids = new GdArray();
                for (int i = 0; i < wards.Count; i++) if (wards[i].alive) ids.append(wards[i].id);
                m.append(new GdDict {
                    { ait.akl.cX(), ait.akl.wK() }, { ait.akl.Ex(), ids },
                    { ait.akl.bx(), stone.x }, { ait.akl.gn(), stone.y }, { ait.akl.Ms(), true } });
            }
            if (wrath_wave >= 0 && !wrath_done)
                m.append(new GdDict { { ait.akl.cX(), ait.akl.ws() }, { ait.akl.Dp(), wrath_wave }, { ait.akl.Bv(), _f(ait.akl.wS(), 1.3) }, { ait.akl.Ms(), true } });
            return m;
        }
        // snapshot parity: oath state, live host count and ward count
        public void hash_into(List<double> f)
        {
            if (!wards_up && !used) return;                 // dormant oath hashes nothing
            f.append(used ? 1.0 : 0.0); f.append(turned ? 1.0 : 0.0); f.append(ended ? 1.0 : 0.0);
            f.append(bound_wave); f.append(rose_tick); f.append(wrath_wave); f.append(scared);
            long live = 0;
            for (int i = 0; i < host.Count; i++) if (host[i].alive) live++;
            f.append(live);
            f.append(wards.Count);
        }
    }
}
