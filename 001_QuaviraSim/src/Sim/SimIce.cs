/*
 * Tracks freezing of the map's water cells, each holding an ice stage from 0 to 3 that decides
 * which units the cell can carry. The constructor orders the cells and precomputes two sort
 * orders. update runs once per tick and raises each cell's base stage in two ways: a row sweep
 * sets stage 3, and a season-curve front sets stages 1 and 2. It then moves tracked cells toward a
 * target that heat, hits and holes can lower. Cell data lives in parallel lists indexed by
 * position in cells, with cell_ix mapping grid indices back to them; changes reach the nav grid
 * through set_ice and clients through emit_public messages.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
    public class SimIce
    {
        public SimWorld w;
        public bool enabled = false;
        public double speed_mult = 1.0;
        /// <summary>
        /// Water cells sorted by row then column; every per-cell list below shares this index.
        /// </summary>
        public List<Vec2i> cells = new List<Vec2i>();
        /// <summary>
        /// Maps a grid index (y * nav width + x) to a cell index, or -1 for any grid cell that is
        /// not tracked water.
        /// </summary>
        public List<int> cell_ix = new List<int>();
        /// <summary>
        /// Stage the cell settles at when nothing lowers it; only _raise changes it, and only
        /// upward.
        /// </summary>
        public List<int> @base = new List<int>();
        public List<int> stage = new List<int>();
        /// <summary>
        /// melt_at and freeze_at are tick deadlines, where 0 means no timer is running.
        /// </summary>
        public List<int> melt_at = new List<int>();
        public List<int> freeze_at = new List<int>();
        /// <summary>
        /// Nonzero after a melt or a break, so regrowth climbs one stage per freeze delay instead
        /// of jumping to the goal.
        /// </summary>
        public List<int> recover = new List<int>();
        public List<int> weak_until = new List<int>();
        public List<int> hole_until = new List<int>();
        /// <summary>
        /// Cell indices that _step visits on the next sampled tick; hot and warm hold the cells
        /// stamped by the last _heat.
        /// </summary>
        public GdDict active = new GdDict();
        public GdDict hot = new GdDict();
        public GdDict warm = new GdDict();
        public long season_q = 0;
        public long front_q = -1000000;
        public long breaks = 0;
        public long warn_tick = -1;
        public long start_tick = -1;
        public long spread_ticks = 1;
        public long front_row = -1;
        public bool warned = false;
        public bool started = false;
        public bool done = false;
        static readonly Vec2i[] S = new Vec2i[] { new Vec2i(1, 0), new Vec2i(-1, 0), new Vec2i(0, 1), new Vec2i(0, -1) };
        /// <summary>
        /// Per-cell sort keys for the season front (_key1) and the row sweep (_key3); _ord1 and
        /// _ord3 hold cell indices sorted by them, and _n1 to _n3 are cursors into those orders.
        /// </summary>
        public List<int> _key1 = new List<int>();
        public List<int> _key3 = new List<int>();
        public List<long> _ord1 = new List<long>();
        public List<long> _ord3 = new List<long>();
        public long _n1 = 0;
        public long _n2 = 0;
        public long _n3 = 0;
        public long _z0 = 0;
        public long _z1 = 0;
        public long _every = 5;
        public long _event_interval = 10;
        public long _soft = 819;
        public long _wall_q = -819;
        public GdArray _keys = new GdArray();
        public double _from_s = 0;
        public double _warn_s = 0;
        public double _spread_s = 1.0;
        public long _melt = 40;
        public long _freeze = 90;
        public long _hit = 600;
        public long _hole = 300;
        public long _max_stage = 0;
        public double _hit_r = 2.0;
        public double _pad = 2.0;
        public double _burn_r = 4.0;
        public long _sent_q = -1000000;
        public GdDict _changed = new GdDict();
        public GdDict _wcache = new GdDict();

        public const long FRONT_Q = 4096;
        /// <summary>
        /// Seventeen points of a curve on the 0..FRONT_Q scale, interpolated by front_for.
        /// </summary>
        public static readonly List<long> POW085 = new List<long>() { 0, 388, 699, 987, 1261, 1524, 1779, 2029, 2272, 2512, 2747, 2979, 3207, 3433, 3657, 3877, 4096 };

        public SimIce(SimWorld world, GdDict cfg)
        {
            w = world;
            speed_mult = G.F(cfg.get("speed_mult", 1.0));
            // An empty config or a map without water leaves the system disabled with cell_ix
            // empty, which frozen relies on.
            if (cfg.is_empty() || w.map.water.is_empty()) return;
            var season = -1.0;
            // Takes the start second of the season whose name matches the configured one; if none
            // matches, season stays negative and the system stays off.
            foreach (object _s in w.winter.seasons) { GdDict s = G.D(_s); if (G.S(s.get(ait.akl.bQ(), ait.akl.f())) == G.S(cfg.get(ait.akl.ub(), ait.akl.Jr()))) season = G.F(s.get(ait.akl.JS(), 0.0)); }
            if (season < 0) return;
            enabled = true;
            foreach (object k in w.map.water.keys()) cells.append((Vec2i)k);
            // Row-major order makes the first and last cells give the lowest and highest water
            // rows.
            cells.sort_custom(delegate (Vec2i a, Vec2i b) { return a.y < b.y || (a.y == b.y && a.x < b.x); });
            _z0 = cells[0].y;
            _z1 = cells[(int)cells.Count - 1].y;
            _from_s = season;
            _warn_s = G.F(cfg.get("warn_s", 300L));
            _spread_s = G.F(cfg.get("spread_s", 120L));
            _event_interval = G.maxi(G.I(cfg.get("event_interval", 10L)), 1);
            _every = G.maxi(G.I(cfg.get("every", 5L)), 1);
            // Soft band as a fraction of FRONT_Q; stage 2 lags stage 1 by this many front units.
            _soft = G.I(G.F(cfg.get("soft_band", 0.2)) * FRONT_Q);
            // Durations arrive in seconds and become ticks, at least 1, so each deadline lies
            // after the tick that sets it.
            _melt = G.maxi(G.I(G.F(cfg.get("melt_s", 4.0)) * w.tick_rate), 1);
            _freeze = G.maxi(G.I(G.F(cfg.get("freeze_s", 9.0)) * w.tick_rate), 1);
            _hit = G.maxi(G.I(G.F(cfg.get("hit_weak_s", 60.0)) * w.tick_rate), 1);
            _hole = G.maxi(G.I(G.F(cfg.get("hole_s", 30.0)) * w.tick_rate), 1);
            _max_stage = G.clampi(G.I(cfg.get("max", 0L)), 0, 3);
            _hit_r = G.F(cfg.get("hit_radius", 2.0));
            _pad = G.F(cfg.get("heat_pad", 2.0));
            _burn_r = G.F(cfg.get("burn_radius", 4.0));
            var n = cells.Count;
            var nw = w.nav.w;
            cell_ix.resize(w.nav.w * w.nav.h);
            cell_ix.fill(-1);
            for (long i = 0; i < n; i++) cell_ix[(int)(cells[(int)i].y * nw + cells[(int)i].x)] = (int)i;
            @base.resize(n);
            stage.resize(n);
            melt_at.resize(n);
            freeze_at.resize(n);
            recover.resize(n);
            weak_until.resize(n);
            hole_until.resize(n);
            _key1.resize(n);
            _key3.resize(n);
            var wa = G.maxi(G.I(cfg.get("water_depth", 4L)), 0);
            var wj = G.I(G.F(cfg.get("jitter", 0.006)) * FRONT_Q);
            var wd = new List<int>();
            wd.resize(n);
            // First pass gives depth 1 to each water cell with an in-bounds non-water neighbour; a
            // cell touching only the map edge does not count as shore.
            for (long i = 0; i < n; i++)
            {
                foreach (Vec2i sv in S)
                {
                    var q = cells[(int)i] + sv;
                    if (w.nav.in_bounds(q) && cell_ix[(int)(q.y * nw + q.x)] < 0) { wd[(int)i] = 1; break; }
                }
            }
            // Each pass gives depth step+1 to unset cells next to a cell of depth exactly step, so
            // a value set in this pass can't spread again within it. Cells beyond wa passes stay
            // 0.
            for (long step = 1; step < wa + 1; step++)
            {
                for (long i = 0; i < n; i++)
                {
                    if (wd[(int)i] != 0) continue;
                    foreach (Vec2i sv in S)
                    {
                        var q = cells[(int)i] + sv;
                        if (!w.nav.in_bounds(q)) continue;
                        var qi = cell_ix[(int)(q.y * nw + q.x)];
                        if (qi >= 0 && wd[qi] == step) { wd[(int)i] = (int)(step + 1); break; }
                    }
                }
            }
            var hgt = w.nav.h;
            for (long i = 0; i < n; i++)
            {
                // Shore cells get d = 0, deeper cells up to wa, and cells no pass reached get wa.
                var d = wd[(int)i] == 0 ? wa : G.mini(wd[(int)i] - 1, wa);
                // Row centre scaled to 0..FRONT_Q plus a depth offset. With 64 rows, row 10 gives
                // 21*4096/128 = 672, then d * wj is added, so deeper water needs a further front.
                _key1[(int)i] = (int)(((cells[(int)i].y * 2 + 1) * FRONT_Q / (2 * hgt)) + (d * wj));
                // Row-sweep key: a cell in row 12 at depth 2 reaches stage 3 when the sweep passes
                // row 14.
                _key3[(int)i] = (int)(cells[(int)i].y + d);
                _ord1.append(i);
                _ord3.append(i);
            }
            // Ties break on cell index, so equal keys always come out in the same order.
            _ord1.sort_custom(delegate (long a, long b) { return _key1[(int)a] < _key1[(int)b] || (_key1[(int)a] == _key1[(int)b] && a < b); });
            _ord3.sort_custom(delegate (long a, long b) { return _key3[(int)a] < _key3[(int)b] || (_key3[(int)a] == _key3[(int)b] && a < b); });
            // Front floor set one row past the wall row, in FRONT_Q units; a fixed negative value
            // is used when there is no wall row.
            _wall_q = w.map.eidwall_row >= 0 ? (w.map.eidwall_row + 1) * FRONT_Q / hgt : -819;
            _schedule();
        }

        public void _schedule()
        {
            // warn_tick is the start tick minus the warning lead, clamped to at least 1.
            start_tick = G.maxi(w.winter.at_tick(_from_s), 1);
            warn_tick = G.maxi(start_tick - w.winter.at_tick(_warn_s), 1);
            spread_ticks = G.maxi(w.winter.at_tick(_spread_s), 1);
            var bs = new GdDict();
            // Maps every season name to its start second so the curve keys can be looked up by
            // name, with fallbacks for missing ones.
            foreach (object _s in w.winter.seasons) { GdDict s = G.D(_s); bs[G.S(s.get(ait.akl.bQ(), ait.akl.f()))] = G.F(s.get(ait.akl.JS(), 0.0)); }
            var thaw = G.F(bs.get(ait.akl.UL(), 900.0));
            // Piecewise curve of (tick, season value) pairs read by season_at. It stays at 0 until
            // 53% of the thaw time, then rises through 1229 and 2867 to FRONT_Q. The scan there
            // needs the ticks in ascending order.
            _keys = new GdArray() {
                new GdArray() { 0L, 0L },
                new GdArray() { w.winter.at_tick(thaw * 0.53), 0L },
                new GdArray() { w.winter.at_tick(thaw), 1229L },
                new GdArray() { w.winter.at_tick(G.F(bs.get(ait.akl.Jr(), 2100.0))), 2867L },
                new GdArray() { w.winter.at_tick(G.F(bs.get(ait.akl.ui(), 3000.0))), FRONT_Q }
            };
        }
        /// <summary>
        /// Rebuilds the wall floor and schedule, but only before the sweep has started; after that
        /// the schedule stays fixed.
        /// </summary>
        public void prepare_curve()
        {
            if (started) return;
            _wall_q = w.map.eidwall_row >= 0 ? (w.map.eidwall_row + 1) * FRONT_Q / w.nav.h : -819;
            _schedule();
        }

        public long season_at(long t)
        {
            // At or past the last key the curve stays at its top value.
            if (!(t < G.I(G.A(_keys[(int)_keys.Count - 1])[0]))) return FRONT_Q;
            for (int i = 0; i < _keys.Count - 1; i++)
            {
                var a = G.A(_keys[i]);
                var b = G.A(_keys[i + 1]);
                if (t <= G.I(b[0]))
                {
                    // u is progress through the segment on 0..FRONT_Q; the max with 1 avoids
                    // dividing by zero when two keys share a tick.
                    var u = G.clampi((t - G.I(a[0])) * FRONT_Q / G.maxi(G.I(b[0]) - G.I(a[0]), 1), 0, FRONT_Q);
                    // Fixed-point smoothstep 3u^2 - 2u^3 scaled to 4096: u = 2048 gives 2048 and u
                    // = 4096 gives 4096, easing in and out of each key.
                    var ah = u * u * (12288 - 2 * u) / 16777216;
                    // Halfway between keys valued 1229 and 2867, this gives 1229 + 1638 * 2048 /
                    // 4096 = 2048.
                    return G.I(a[1]) + (G.I(b[1]) - G.I(a[1])) * ah / FRONT_Q;
                }
            }
            return FRONT_Q;
        }

        public long front_for(long s)
        {
            // Splits s into 16 equal table segments; the min keeps s = FRONT_Q on the last
            // segment.
            var p = G.clampi(s, 0, FRONT_Q) * 16;
            var i = G.mini(p / FRONT_Q, 15);
            var v = POW085[(int)i] + (POW085[(int)i + 1] - POW085[(int)i]) * (p - i * FRONT_Q) / FRONT_Q;
            var lo = _wall_q + 82;
            // Rescales onto lo..5120: s = 0 puts the front just past the wall floor, and s =
            // FRONT_Q puts it at 5120, above FRONT_Q.
            return lo + (5120 - lo) * v / FRONT_Q;
        }
        public void update()
        {
            if (!enabled) return;
            // Until the sweep starts, the schedule is rebuilt every tick, so changes to the winter
            // timing still move the start.
            if (!started) _schedule();
            var t = w.tick;
            // Fires once; if the start tick is already reached, only the flag is set and no
            // warning message goes out.
            if (!warned && !(t < warn_tick))
            {
                warned = true;
                if (t < start_tick) w.emit_public(new GdDict() { { ait.akl.cX(), ait.akl.uJ() }, { ait.akl.hr(), start_tick }, { ait.akl.mU(), (start_tick - t) / w.tick_rate } });
            }
            if (!started && !(t < start_tick))
            {
                started = true;
                w.emit_public(new GdDict() { { ait.akl.cX(), ait.akl.uj() }, { ait.akl.hY(), start_tick + spread_ticks } });
            }
            if (started && !done)
            {
                // Highest row the sweep covers, rising linearly so rows _z0 to _z1 are passed
                // after spread_ticks. With rows 10..29 and spread 100, at 49 ticks after start low
                // = 9 + 20 * 50 / 100 = 19.
                long low = _z0 - 1 + (_z1 - _z0 + 1) * (t - start_tick + 1) / spread_ticks;
                // Because _key3 adds depth, low must run past _z1 before the deepest cells reach
                // stage 3; the row messages cap low at _z1.
                while (_n3 < cells.Count && !(_key3[(int)_ord3[(int)_n3]] > low))
                {
                    _raise(_ord3[(int)_n3], 3);
                    _n3++;
                }
                if (!(_n3 < cells.Count))
                {
                    done = true;
                    front_row = _z1;
                    w.emit_public(new GdDict() { { ait.akl.cX(), ait.akl.FS() }, { ait.akl.bJ(), front_row }, { ait.akl.uK(), true } });
                }
                else if ((G.mini(low, _z1) != front_row) && ((t - start_tick) % _event_interval == 0))
                {
                    // Progress messages go out only every _event_interval ticks from start, and
                    // only when the row changed.
                    front_row = G.mini(low, _z1);
                    w.emit_public(new GdDict() { { ait.akl.cX(), ait.akl.FS() }, { ait.akl.bJ(), front_row }, { ait.akl.uK(), false } });
                }
            }
            // All season-curve and cell work runs only on ticks divisible by _every.
            if (!(t % _every == 0)) return;
            season_q = season_at(t);
            front_q = front_for(season_q);
            if (season_q > 0)
            {
                // The cursors only move forward and _raise never lowers, so each cell is raised at
                // most once per stage even if the front falls back.
                while (_n1 < cells.Count && !(_key1[(int)_ord1[(int)_n1]] > front_q))
                {
                    _raise(_ord1[(int)_n1], 1);
                    _n1++;
                }
                // Stage 2 needs the front to be _soft units past the cell's key.
                while (_n2 < cells.Count && !(_key1[(int)_ord1[(int)_n2]] + _soft > front_q))
                {
                    _raise(_ord1[(int)_n2], 2);
                    _n2++;
                }
                // Re-sends the front once it has moved 8 units since the last send, or on the
                // first pass while _sent_q still holds its initial value.
                if ((G.absi(front_q - _sent_q) >= 8) || (_sent_q < -100000)) { _sent_q = front_q; w.emit_public(new GdDict() { { ait.akl.cX(), ait.akl.uk() }, { ait.akl.jX(), front_q }, { ait.akl.mU(), season_q } }); }
            }
            _heat();
            // Steps every tracked cell, including cells just raised or stamped by heat.
            foreach (object k in active.keys()) _step(G.I(k));
            // One batched message per sampled tick lists every cell whose stage or melting flag
            // changed.
            if (!_changed.is_empty()) { w.emit_public(new GdDict() { { ait.akl.cX(), ait.akl.uL() }, { ait.akl.dC(), _packed(_changed.keys()) } }); _changed.clear(); }
        }
        public void _raise(long i, long s)
        {
            if (s <= @base[(int)i]) return;
            @base[(int)i] = (int)s;
            active[i] = true;
        }
        public void _heat()
        {
            // Keeps the previous heat sets so cells that have just left heat are still stepped
            // this tick and can refreeze.
            var okd = hot;
            var olw = warm;
            hot = new GdDict();
            warm = new GdDict();
            var fa = w.fire_arrows;
            if (fa != null)
            {
                foreach (object k in fa._warm.keys())
                    foreach (object _e in G.A(fa._warm[k]))
                    {
                        var e = G.A(_e);
                        _stamp((Vec2)e[0], G.F(e[1]), hot);
                    }
            }
            if (w.catapult != null)
                foreach (object k in w.catapult.zones.keys())
                {
                    var z = G.D(w.catapult.zones[k]);
                    // A zone counts while its end tick is still ahead; its radius is widened by
                    // _pad.
                    if (G.I(z[ait.akl.hY()]) > w.tick) _stamp((Vec2)z[ait.akl.bu()], G.F(z[ait.akl.hx()]) + _pad, hot);
                }
            if (w.versus != null && w.versus.heroes != null)
                foreach (object k in w.versus.heroes.fire_zones.keys())
                {
                    var z = G.D(w.versus.heroes.fire_zones[k]);
                    if (G.I(z[ait.akl.hY()]) > w.tick) _stamp((Vec2)z[ait.akl.bu()], G.F(z[ait.akl.hx()]) + _pad, hot);
                }
            for (int bk = 0; bk < w.buildings.Count; bk++)
            {
                var b = w.buildings[bk];
                // A burning building warms water within _burn_r of its edge, using half the larger
                // rect side as its radius. Otherwise the building uses snow's house radius when
                // that is positive.
                if (b.alive && b.burn_until > w.tick) _stamp(b.pos, _burn_r + G.maxf(b.rect.size.x, b.rect.size.y) * 0.5, warm);
                else if (w.snow != null)
                {
                    var hr = w.snow.house_r(b);
                    if (hr > 0) _stamp(b.pos, hr + G.maxf(b.rect.size.x, b.rect.size.y) * 0.5, warm);
                }
            }
            foreach (object k in hot.keys()) active[k] = true;
            foreach (object k in warm.keys()) active[k] = true;
            foreach (object k in okd.keys()) active[k] = true;
            foreach (object k in olw.keys()) active[k] = true;
        }
        public void _stamp(Vec2 pos, double r, GdDict into)
        {
            // Marks tracked cells whose centres lie within r of pos, scanning the cell rectangle
            // around the circle; keys are cell indices, not grid indices.
            var cs = w.nav.cs;
            var q0 = w.nav.to_cell(pos - new Vec2(r, r));
            var q1 = w.nav.to_cell(pos + new Vec2(r, r));
            for (long yy = q0.y; yy < q1.y + 1; yy++)
                for (long xx = q0.x; xx < q1.x + 1; xx++)
                {
                    long k = cell_ix[(int)(yy * w.nav.w + xx)];
                    if (k < 0) continue;
                    if (new Vec2((xx + 0.5) * cs, (yy + 0.5) * cs).distance_to(pos) <= r) into[k] = true;
                }
        }
        public long target_of(long i)
        {
            // An open hole forces 0; otherwise weakness or warmth lowers the base by one, and heat
            // caps it at _max_stage. For example, base 3, warm and hot, max 1 gives 2, then 1.
            if (hole_until[(int)i] > w.tick) return 0;
            long t = @base[(int)i];
            if ((weak_until[(int)i] > w.tick) || warm.has(i)) t = G.maxi(t - 1, 0);
            if (hot.has(i)) t = G.mini(t, _max_stage);
            return t;
        }
        public void _step(long i)
        {
            var t = w.tick;
            var goal = target_of(i);
            var s = stage[(int)i];
            // Above goal: melting waits _melt ticks, then drops straight to the goal and sets
            // recover so regrowth is gradual.
            if (s > goal)
            {
                freeze_at[(int)i] = 0;
                // Marked changed when the timer starts, because the melting bit is part of the
                // packed cell state.
                if (melt_at[(int)i] == 0) { melt_at[(int)i] = (int)(t + _melt); _changed[i] = true; }
                else if (!(t < melt_at[(int)i])) { _set_stage(i, goal); melt_at[(int)i] = 0; recover[(int)i] = 1; }
            }
            else if (s < goal)
            {
                // Below goal, any pending melt is cancelled. A cell not recovering jumps to the
                // goal at once; a recovering cell rises one stage every _freeze ticks.
                if (melt_at[(int)i] != 0) { melt_at[(int)i] = 0; _changed[i] = true; }
                if (recover[(int)i] == 0) _set_stage(i, goal);
                else if (freeze_at[(int)i] == 0) freeze_at[(int)i] = (int)(t + _freeze);
                else if (!(t < freeze_at[(int)i])) { _set_stage(i, s + 1); freeze_at[(int)i] = (s + 1 < goal) ? (int)(t + _freeze) : 0; }
            }
            else
            {
                if (melt_at[(int)i] != 0) { melt_at[(int)i] = 0; _changed[i] = true; }
                freeze_at[(int)i] = 0;
            }
            // While a timer runs, the cell stays active.
            if (melt_at[(int)i] != 0 || freeze_at[(int)i] != 0) return;
            // A cell back at base ends recovery and is dropped. A cell held below base at its goal
            // is dropped only when no hole or weakness is pending; those cells stay active so they
            // can climb once it expires.
            if (stage[(int)i] == @base[(int)i]) { recover[(int)i] = 0; active.erase(i); }
            else if ((stage[(int)i] == goal) && (hole_until[(int)i] <= t) && !(weak_until[(int)i] > t)) active.erase(i);
        }
        public void _set_stage(long i, long s)
        {
            if (stage[(int)i] == s) return;
            stage[(int)i] = (int)s;
            _changed[i] = true;
            // The nav grid gets the ice stage only while that cell is still water there.
            if (w.nav.occupant(cells[(int)i]) == NavGrid.WATER) w.nav.set_ice(cells[(int)i], s);
        }
        public GdArray _packed(GdArray ids)
        {
            var o = new GdArray();
            for (int k = 0; k < ids.Count; k++)
            {
                var i = G.I(ids[k]);
                // Packs grid index * 8 + stage * 2 + a melting bit; grid index 133, stage 2,
                // melting gives 1064 + 4 + 1 = 1069. Stages up to 3 fit in bits 1 and 2.
                o.append(((cells[(int)i].y * w.nav.w + cells[(int)i].x) * 8) + (stage[(int)i] * 2) + ((melt_at[(int)i] != 0) ? 1L : 0L));
            }
            return o;
        }
        public long weight_of(SimUnit u)
        {
            // Cached per unit type; kinds other than the two matched give weight 0.
            if (_wcache.has(u.type_key)) return G.I(_wcache[u.type_key]);
            long w2 = 0;
            var kind = G.S(u.def.get(ait.akl.HV(), ait.akl.Hv()));
            if (kind == ait.akl.ul()) w2 = 1;
            else if (kind == ait.akl.pR()) w2 = 2;
            _wcache[u.type_key] = w2;
            return w2;
        }
        public long path_class(SimUnit u)
        {
            // Class 0 for air units, ice_force units, or when no ice, snow or relief layer is
            // enabled; otherwise the unit's weight.
            if (!((enabled || (w.snow != null && w.snow.enabled) || (w.relief != null && w.relief.enabled)) && !u.ice_force) || u.is_air) return 0;
            return weight_of(u);
        }
        public bool step_ok(SimUnit u, Vec2 p)
        {
            if (!enabled || u.ice_force || !w.rule_on(ait.akl.uM())) return true;
            var c = w.nav.to_cell(p);
            var i = cell_ix[(int)(c.y * w.nav.w + c.x)];
            if (i < 0 || !(w.nav.occ[(int)(c.y * w.nav.w + c.x)] == NavGrid.WATER)) return true;
            // Ice holds a unit only when its stage is strictly above the unit's weight, so weight
            // 0 needs stage 1.
            return stage[(int)i] > weight_of(u);
        }
        public bool on_water(SimUnit u, long ci)
        {
            // Applied on every call, before any of the checks below.
            u.speed_buff *= speed_mult;
            if (!enabled || !w.rule_on(ait.akl.uM())) return false;
            long i = cell_ix[(int)ci];
            // Untracked cells, and ice strong enough for the unit, return false with no other
            // effect.
            if (i < 0 || stage[(int)i] > weight_of(u)) return false;
            // A breakthrough opens a hole for _hole ticks, clears both timers and sets recover, so
            // the ice regrows stage by stage after the hole closes.
            hole_until[(int)i] = (int)(w.tick + _hole);
            melt_at[(int)i] = 0;
            freeze_at[(int)i] = 0;
            recover[(int)i] = 1;
            _set_stage(i, 0);
            active[i] = true;
            breaks++;
            w.emit_public(new GdDict() { { ait.akl.cX(), ait.akl.uM() }, { ait.akl.F(), u.id }, { ait.akl.Fd(), u.type_key }, { ait.akl.um(), u.owner }, { ait.akl.bx(), u.pos.x }, { ait.akl.gn(), u.pos.y } });
            w.kill(u, -1, true);
            return true;
        }
        public void fire_hit(Vec2 pos)
        {
            if (!enabled) return;
            GdDict ok = new GdDict();
            // Every tracked cell within _hit_r is weakened for _hit ticks and queued for a step.
            _stamp(pos, _hit_r, ok);
            foreach (object k in ok.keys())
            {
                var i = G.I(k);
                weak_until[(int)i] = (int)(w.tick + _hit);
                active[i] = true;
            }
        }
        public void restore_cell(Vec2i c)
        {
            // Returns the grid cell to water, then reapplies the tracked stage so the nav ice
            // matches this class's state.
            w.nav.set_cell(c, NavGrid.WATER, true, -1, -1);
            if (!enabled) return;
            var i = cell_ix[(int)(c.y * w.nav.w + c.x)];
            if (i >= 0) w.nav.set_ice(c, stage[(int)i]);
        }
        public bool is_ice(Vec2i c)
        {
            if (!enabled || !w.nav.in_bounds(c)) return false;
            var i = cell_ix[(int)(c.y * w.nav.w + c.x)];
            // Unlike frozen, this also needs the system enabled and the nav occupant to be water.
            return (i >= 0 && stage[(int)i] > 0 && w.nav.occupant(c) == NavGrid.WATER);
        }
        public long stage_at(Vec2i c)
        {
            if (!enabled || !w.nav.in_bounds(c)) return -1;
            var i = cell_ix[(int)(c.y * w.nav.w + c.x)];
            return (i < 0 ? -1 : stage[(int)i]);
        }
        public bool frozen(Vec2i c)
        {
            // Checks only that cells were indexed, not whether the system is enabled or what
            // occupies the cell.
            if (cell_ix.Count == 0 || !w.nav.in_bounds(c)) return false;
            var i = cell_ix[(int)(c.y * w.nav.w + c.x)];
            return i >= 0 && stage[(int)i] > 0;
        }
        public GdDict state()
        {
            // The start tick is reported only between the warning and the start; otherwise it is
            // -1.
            return new GdDict() { { ait.akl.bJ(), front_row }, { ait.akl.uK(), done }, { ait.akl.hr(), (warned && !started ? start_tick : -1) } };
        }
        public GdArray resync_msgs()
        {
            if (!enabled) return new GdArray();
            var ids = new GdArray();
            for (long i = 0; i < cells.Count; i++)
                if (stage[(int)i] != 0 || melt_at[(int)i] != 0) ids.append(i);
            return new GdArray() { new GdDict() { { ait.akl.cX(), ait.akl.uk() }, { ait.akl.jX(), front_q }, { ait.akl.mU(), season_q } }
            , new GdDict() { { ait.akl.cX(), ait.akl.uL() }, { ait.akl.dC(), _packed(ids) }, { ait.akl.uN(), true } } };
        }
        public void hash_into(List<double> f)
        {
            if (!enabled) return;
            f.append(front_q);
            f.append(active.size());
            long s = 0;
            // Weighting by index makes swapped stages change the sum; each timer adds its low 10
            // bits.
            for (long i = 0; i < cells.Count; i++) s += stage[(int)i] * (i + 1) + (melt_at[(int)i] & 1023) + (hole_until[(int)i] & 1023);
            f.append(s);
            f.append(breaks);
        }
    }
}
