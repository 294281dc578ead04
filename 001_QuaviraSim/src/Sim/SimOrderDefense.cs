/*
 * Runs a periodic defensive pass over the stretches of a wall order. Every `_every` ticks it scans
 * each stretch's row for open gaps, or failing those for weakened wall buildings, that have
 * owner-254 units nearby. It splits that row's eligible posted units among those threats and lays
 * each group out as cells behind the threat. `assign` is rebuilt each pass using the previous
 * pass's map, so units keep their threat when it barely moves; units left out are released.
 * `think` turns each assignment into moves, targets and shield-wall holds per unit, and
 * `hash_into` folds the state into a number list.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Sim.SimStrings;
namespace Quavira.Sim.Sim
{

public class SimOrderDefense {
    public SimWorld w = null;
    public SimWallOrder o = null;
    public GdDict cfg = new GdDict();
    public bool enabled = false;
    /// <summary>
    /// Pass period in ticks, set by the constructor from the ticks setting times `tick_rate` and
    /// floored at 1; for example 1.5 × 20 gives 30.
    /// </summary>
    public long _every = 30L;
    /// <summary>
    /// Scratch buffer shared by `_chorus_near` and `_target` for spatial-hash queries; it is
    /// cleared before each query, so its contents never outlive one call.
    /// </summary>
    public GdArray _tmp = new GdArray();
    /// <summary>
    /// Row → threat list from the last scan, kept only for rows that had both threats and
    /// defenders; `holds_breach` reads it.
    /// </summary>
    public GdDict threats = new GdDict();
    /// <summary>
    /// Unit id → [row, threat index, cell, facing, threat bx], rebuilt from empty on every pass.
    /// </summary>
    public GdDict assign = new GdDict();
    /// <summary>
    /// Unit id → fallback cell near an outpost, for units pulled back by `_wounded_tick`.
    /// </summary>
    public GdDict wounded = new GdDict();
    /// <summary>
    /// Row → earliest tick at which the next public message for that row may be emitted.
    /// </summary>
    public GdDict _msg_next = new GdDict();
    /// <summary>
    /// Row → manned gaps from the last pass, keyed by rounded bx, so that only newly manned gaps
    /// are counted and announced.
    /// </summary>
    public GdDict _held = new GdDict();
    /// <summary>
    /// Count of newly manned gaps; it is counted even while the message cooldown suppresses the
    /// emit, and `hash_into` folds it in.
    /// </summary>
    public long taken = 0L;

    /// ---- construction ----
    public SimOrderDefense(SimWallOrder order) { o = order; w = order.w; cfg = G.Dn(order.cfg.get(KD.order_defense, new GdDict()));
        // Both the parent order's flag and this section's own enabled flag must be set.
        enabled = order.enabled && G.B(cfg.get(KD.enabled, false));
        _every = G.maxi(G.I(G.F(cfg.get(KD.ticks, 1.5)) * w.tick_rate), 1L);
    }
    /// ---- eligibility ----
    public bool eligible(SimUnit u) { return (u != null && u.alive && u.owner == 252L && !u.is_air && !u.oath_ghost && !u.deep && !u.attack.has(KD.siege) && u.garrison_id == 0L && u.order != 6L && !o.sortie_of.has(u.id) && !u.is_worker); }
    /// <summary>
    /// Reads only the stored list, so rows cleared for lack of threats or defenders report false
    /// until a later pass refills them.
    /// </summary>
    public bool holds_breach(long slot) {
        GdArray b = G.An(this.threats.get(slot, new GdArray()));
        for (int i = 0; i < b.Count; i++) { GdDict t = G.D(b[i]); if ((string)(G.S(t[KD.kind])) == KD.gap) return true; }
        return false;
    }
    public bool is_managed(SimUnit u) { return this.assign.has(u.id) || this.wounded.has(u.id); }
    /// ---- the pass ----
    public void update() {
        // Off-cycle ticks return before anything is touched, so `assign` stays as it was and
        // `think` keeps steering units by it.
        if (!enabled || (w.tick % _every) != 0L) return;
        // The previous map is kept aside; `_stretch_tick` and `_form` read it for continuity and
        // the release loop below diffs against it.
        GdDict old = this.assign;
        this.assign = new GdDict();
        // Drops wounded entries whose unit is missing, dead or now has a different owner.
        foreach (object id0 in wounded.keys()) {
            SimUnit u = this.w.entities.get(id0, null) as SimUnit;
            if (!(u != null && u.alive) || u.owner != 252L) this.wounded.erase(id0);
        }
        for (int s = 0; s < this.o.stretches.Count; s++) _stretch_tick(G.D(this.o.stretches[s]), old);
        /// Units placed last look but not this one are released.
        GdArray gone = old.keys();
        // Sorting the ids makes the release order deterministic.
        gone.sort();
        for (int i = 0; i < gone.Count; i++) {
            object aid = gone[i];
            if (this.assign.has(aid)) continue;
            SimUnit u = this.w.entities.get(aid, null) as SimUnit;
            // Units still wounded or no longer eligible only lose their shield-wall state; the
            // others are also ordered back to their post.
            if (u != null) _release(u, !this.wounded.has(aid) && eligible(u));
        }
    }
    public void _stretch_tick(GdDict s, GdDict old) {
        long row = G.I(s[KD.row]);
        GdArray threats = this._scan(s);
        /// ---- the defenders on this row, wounded separated ----
        List<SimUnit> defenders = new List<SimUnit>();
        GdArray outposts = this._outposts(s);
        foreach (object pid in this.o.posts.keys()) {
            // Only posts whose first element matches this stretch's row are considered.
            if ((G.I(G.A(this.o.posts[pid])[0]) != row)) continue;
            SimUnit u = this.w.entities.get(pid, null) as SimUnit;
            if (!this.eligible(u)) { this.wounded.erase(pid); continue; }
            // Units that `_wounded_tick` is handling are kept out of the defender list.
            if (this._wounded_tick(u, outposts, threats.size() > 0L)) continue;
            defenders.append(u);
        }
        // Sorting by id keeps the later assignment steps deterministic regardless of dictionary
        // order.
        defenders.sort_custom(delegate(SimUnit a, SimUnit b) { return a.id < b.id; });
        /// ---- allocate + place ----
        if (threats.is_empty() || defenders.is_empty()) {
            // Clearing both entries makes `holds_breach` false and means that any gap on this row
            // is treated as new next time.
            this.threats.erase(row);
            this._held.erase(row);
            return;
        }
        this.threats[row] = threats;
        GdArray alloc = _allocate(defenders.size(), threats);
        GdArray grp = new GdArray();
        long n = threats.size();
        for (long i = 0L; i < n; i++) grp.append((object)new GdArray());
        List<SimUnit> spare = new List<SimUnit>();
        for (int i = 0; i < defenders.Count; i++) {
            SimUnit u = defenders[i];
            GdArray prev = G.An(old.get(u.id, new GdArray()));
            long bi = -1L;
            // Continuity: a unit that held this row last pass rejoins the first threat whose bx
            // lies within 4 of its old bx, if that group is below its share.
            if (!prev.is_empty() && G.I(prev[0]) == row) {
                double bx = G.F(prev[4]);
                long k = threats.size();
                for (long j = 0L; j < k; j++) if (G.absf(G.F(G.D(threats[(int)j])[KD.bx]) - bx) < 4.0 && G.A(grp[(int)j]).size() < G.I(alloc[(int)j])) { bi = j; break; }
            }
            if (bi >= 0L) G.A(grp[(int)bi]).append((object)u); else spare.append(u);
        }
        long total = threats.size();
        for (long i = 0L; i < total; i++) {
            GdArray got = G.A(grp[(int)i]);
            Vec2 tp = (Vec2)(G.D(threats[(int)i])[KD.bp]);
            // Greedy fill in worst-first order: each threat takes the nearest spare unit until its
            // share is met. Because `_allocate` shares sum to the defender count, every spare ends
            // up in some group.
            while (got.size() < G.I(alloc[(int)i]) && !spare.is_empty()) {
                long best = 0L;
                double bd = double.PositiveInfinity;
                long m = spare.size();
                for (long j = 0L; j < m; j++) {
                    double d = spare[(int)j].pos.distance_squared_to(tp);
                    if (d < bd) { bd = d; best = j; }
                }
                got.append((object)spare[(int)best]);
                spare.remove_at(best);
            }
        }
        GdDict positioned = new GdDict();
        for (long i = 0L; i < total; i++) {
            _form(s, G.D(threats[(int)i]), G.A(grp[(int)i]), i, old);
            // Only gap threats that received at least one unit are recorded as positioned.
            if ((string)(G.S(G.D(threats[(int)i])[KD.kind])) == KD.gap && !G.A(grp[(int)i]).is_empty()) positioned[G.I(G.roundf(G.F(G.D(threats[(int)i])[KD.bx])))] = threats[(int)i];
        }
        GdDict howled = G.Dn(this._held.get(row, new GdDict()));
        GdArray xs = positioned.keys();
        xs.sort();
        for (int i = 0; i < xs.Count; i++) {
            object x = xs[i];
            bool near = false;
            foreach (object px in howled.keys()) {
                // A gap within 4 of one held last pass counts as already held, so small shifts in
                // bx do not re-trigger the count or the message.
                if (!(G.absi(G.I(px) - G.I(x)) > 4L)) near = true;
            }
            if (near) continue;
            this.taken++;
            if (this.w.tick >= G.I(this._msg_next.get(row, 0L))) {
                // The cooldown is `msg_cd` seconds times `tick_rate`, tracked per row.
                this._msg_next[row] = (object)(this.w.tick + G.I(G.F(this.cfg.get(KD.msg_cd, 25.0)) * w.tick_rate));
                Vec2 p = (Vec2)(G.D(positioned[x])[KD.bp]);
                // The threat's index is recovered from the list to report its group size.
                long nb = G.A(grp[(int)threats.find(positioned[x], 0L)]).size();
                this.w.emit_public(new GdDict(){{"phase", PHASE_ORDER_DEFENSE}, {"row", (object)(row)}, {"n", (object)(nb)}, {"bx", (object)(p.x)}, {"bz", (object)(p.y)}});
            }
        }
        this._held[row] = positioned;
    }
    /// ---- the order's own scan of its own band ----
    public GdArray _scan(GdDict s) {
        // Reads `grid_row` for cells and geometry, whereas `_stretch_tick` keys its work by `row`.
        long row = G.I(s[KD.grid_row]);
        long c0 = G.I(s[KD.c0]);
        long c1 = G.I(s[KD.c1]);
        double ch = G.F(this.cfg.get(KD.chorus_radius, 50.0));
        /// unwalled cell runs in [c0,c1]
        GdArray runs = new GdArray();
        GdArray found = new GdArray();
        long start = -1L;
        long y;
        bool open;
        // The loop runs one step past c1 and forces that step closed, so a run reaching c1 is
        // still emitted. For example, with c0=3, c1=7 and cells 5..7 open, the run is [5,7].
        for (y = c0; y < (c1 + 2L); y++) {
            open = y <= c1 && !this.w.nav.blocked_cell(254L, new Vec2i(y, row));
            if (open && start < 0L) start = y;
            else if (!open && !(start < 0L)) {
                runs.append((object)(new GdArray(){start, (y - 1L)}));
                start = -1L;
            }
        }
        for (int i = 0; i < runs.Count; i++) {
            GdArray par = G.A(runs[i]);
            // Run centre in world units: for [5,7] with cs=2, (6+0.5)·2 = 13.
            double bx = (G.F(G.I(par[0]) + G.I(par[1])) * 0.5 + 0.5) * this.w.cs;
            Vec2 bp = new Vec2(bx, (G.F(row) + 0.5) * this.w.cs);
            // Gaps with no owner-254 unit within `chorus_radius` are not threats.
            if (this._chorus_near(bp, ch) == 0L) continue;
            // The width of [5,7] at cs=2 is 3·2 = 6. Gaps carry a `bins` of 0, and walls are
            // scanned only when no gap was found, so the two kinds never compete.
            found.append((object)(new GdDict(){{KD.bx, (object)(bx)}, {KD.bp, (object)(this._inner(s, bx))}, {KD.cx, (object)(G.F(G.I(par[1]) - G.I(par[0]) + 1L) * this.w.cs)}, {KD.kind, (object)KD.gap}, {KD.chorus, (object)(this._chorus_near(bp, G.F(this.cfg.get(KD.adjacency_radius, 24.0))))}, {KD.bins, (object)(0.0)}}));
        }
        if (found.is_empty()) {
            /// ---- walls: weakened sections with attackers near ----
            double tl = G.F(this.cfg.get(KD.thin_line, 0.38));
            for (int i = 0; i < this.w.buildings.Count; i++) {
                SimBuilding b0 = this.w.buildings[i];
                // Keeps live buildings with `is_eid` set on this line row whose horizontal span
                // overlaps columns c0..c1.
                if (!(b0.alive && b0.is_eid && this.w.map.line_row(b0.cell.y) == row && b0.cell.x + b0.size.x - 1L >= c0) || b0.cell.x > c1) continue;
                // Max hp is floored at 1 so the fraction cannot divide by zero.
                double frac = b0.hp / G.maxf(b0.max_hp, 1.0);
                if (frac >= tl) continue;
                long bins = _chorus_near(b0.pos, ch);
                if (bins == 0L) continue;
                found.append((object)(new GdDict(){{KD.bx, (object)(b0.pos.x)}, {KD.bp, (object)(this._inner(s, b0.pos.x))}, {KD.cx, (object)(G.F(b0.size.x) * w.cs)}, {KD.kind, (object)KD.wall}, {KD.chorus, (object)(this._chorus_near(b0.pos, G.F(this.cfg.get(KD.adjacency_radius, 24.0))))}, {KD.bins, (object)(frac)}}));
            }
            // Sorting by x lets nearby sections be merged in a single sweep.
            found.sort_custom(delegate(object a, object b) { return G.F(G.D(a)[KD.bx]) < G.F(G.D(b)[KD.bx]); });
            GdArray keep = new GdArray();
            for (int i = 0; i < found.Count; i++) {
                GdDict t = G.D(found[i]);
                // A section within `merge_radius` of the last kept one is folded into it. The kept
                // entry keeps its own position but takes the larger `chorus` and the lower `bins`.
                if (!keep.is_empty() && G.F(t[KD.bx]) - G.F(G.D(keep[keep.Count - 1])[KD.bx]) <= G.F(this.cfg.get(KD.merge_radius, 8.0))) {
                    GdDict p = G.D(keep[keep.Count - 1]);
                    p[KD.chorus] = (object)G.maxi(G.I(p[KD.chorus]), G.I(t[KD.chorus]));
                    if (G.F(t[KD.bins]) < G.F(p[KD.bins])) p[KD.bins] = t[KD.bins];
                }
                else keep.append((object)(t));
            }
            found = keep;
            long nw = G.I(this.cfg.get(KD.max_walls, 2L));
            found.sort_custom(delegate(object a, object b) { return _worse(G.D(a), G.D(b)); });
            /// Worst `max_walls`; the rest of the line is the players'.
            if (found.size() > nw) found.resize(nw);
        }
        /// Worst first; the caller allocates along this order.
        found.sort_custom(delegate(object a, object b) { return _worse(G.D(a), G.D(b)); });
        for (int i = 0; i < found.Count; i++) {
            GdDict t = G.D(found[i]);
            // `heavy` marks threats with at least one owner-254 unit within `heavy_radius` of the
            // inner point; `_form` then forces shield walls on.
            t[KD.heavy] = (object)(_chorus_near((Vec2)(t[KD.bp]), G.F(this.cfg.get(KD.heavy_radius, 14.0))) >= 1L);
        }
        return found;
    }
    /// Worse first: more attackers near, then the weaker, then leftmost.
    public bool _worse(GdDict p, GdDict q) {
        // For example, chorus 3 beats chorus 2; at equal chorus, bins 0.1 beats 0.3; then the
        // smaller bx wins.
        if ((G.I(p[KD.chorus]) != G.I(q[KD.chorus]))) return G.I(p[KD.chorus]) > G.I(q[KD.chorus]);
        if ((G.F(p[KD.bins]) != G.F(q[KD.bins]))) return G.F(p[KD.bins]) < G.F(q[KD.bins]);
        return G.F(p[KD.bx]) < G.F(q[KD.bx]);
    }
    /// ---- geometry ----
    public Vec2 _inner(GdDict s, double x) { return new Vec2(x, this._edge(s) - this._out(s).y * G.F(this.cfg.get(KD.hold_back, 3.5))); }
    /// <summary>
    /// A positive sign uses the row's lower cell boundary; otherwise, or when the sign is absent,
    /// the upper one.
    /// </summary>
    public double _edge(GdDict s) { return G.I(s.get(KD.sign, -1L)) > 0L ? G.F(G.I(s[KD.grid_row])) * this.w.cs : G.F(G.I(s[KD.grid_row]) + 1L) * this.w.cs; }
    public Vec2 _out(GdDict s) { return G.I(s.get(KD.sign, -1L)) > 0L ? new Vec2(0.0, 1.0) : new Vec2(0.0, -1.0); }
    /// <summary>
    /// Counts live, non-air owner-254 units within r. The query pads the radius by 1 and the exact
    /// distance check then filters the results.
    /// </summary>
    public long _chorus_near(Vec2 p, double r) {
        this._tmp.clear();
        (this.w.team_hash[254L] as SpatialHash).query(p, r + 1.0, this._tmp);
        long n = 0L;
        for (int i = 0; i < this._tmp.Count; i++) {
            SimUnit u = this._tmp[i] as SimUnit;
            if (u.alive && u.owner == 254L && !u.is_air && u.pos.distance_to(p) <= r) n++;
        }
        return n;
    }
    /// ---- allocation ----
    /// Base share first, the remainder split by the attackers near each threat.
    public GdArray _allocate(long n, GdArray list) {
        // Cap per threat for the base share, at least 1.
        long mx = G.maxi(G.I(this.cfg.get(KD.max_at_gap, 2L)), 1L);
        GdArray shares = new GdArray();
        long rest = n;
        for (int i = 0; i < list.Count; i++) {
            long take = G.mini(mx, rest);
            shares.append((object)(take));
            rest -= take;
        }
        // With few defenders the base pass alone consumes them, earlier threats filling first.
        if (rest <= 0) return shares;
        long tot = 0L;
        for (int i = 0; i < list.Count; i++) tot += G.I(G.D(list[i])[KD.chorus]);
        long given = rest;
        if (tot > 0) {
            for (long k = list.size(), i = 0L; i < k; i++) {
                // Integer division floors each extra share. For example, n=10, cap 2, chorus
                // 6,3,1: the base is 2,2,2 with 4 left; the extras are 4·6/10=2, 4·3/10=1 and 0;
                // the leftover 1 goes to index 0, giving 5,3,2.
                long d = given * G.I(G.D(list[(int)i])[KD.chorus]) / tot;
                shares[(int)i] = (object)(G.I(shares[(int)i]) + d);
                rest -= d;
            }
        }
        // Whatever the floors left over goes to the first, worst-ranked threat, so the shares
        // always sum to n when the list is non-empty.
        shares[0] = (object)(G.I(shares[0]) + rest);
        return shares;
    }
    /// ---- the formation: bodies to their cells ----
    public void _form(GdDict s, GdDict t, GdArray group, long idx, GdDict old) {
        long n = group.size();
        if (n == 0L) return;
        GdDict prev = new GdDict();
        for (int i = 0; i < group.Count; i++) {
            SimUnit u = (SimUnit)(group[i]);
            GdArray pr = G.An(old.get(u.id, new GdArray()));
            // Each unit's reference point is its old cell if it held this same threat last pass,
            // otherwise its current position; both sorts below use it.
            prev[u.id] = (!pr.is_empty() && G.I(pr[0]) == G.I(s[KD.row]) && G.absf(G.F(pr[4]) - G.F(t[KD.bx])) < 4.0) ? pr[2] : (object)u.pos;
        }
        GdDict stats = G.Dn(this.w.combat.sw.get(SW, new GdDict()));
        // Cell spacing along the line.
        double step = G.F(stats.get(PITCH, 1.0)) * G.F(this.cfg.get(KD.pitch, 1.2));
        double rf = G.F(stats.get(REAR_FRAC, 1.1));
        // Units per rank, for example cx 6, reach 2, step 1.2: ceil(10/1.2)+1 = 10, clamped to at
        // most n. The second line raises it to at least half of n, so there are never more than
        // two ranks.
        long width = G.clampi(G.ceili((G.F(t[KD.cx]) + 2.0 * G.F(this.cfg.get(KD.reach, 2.0))) / step) + 1L, 2L, n);
        width = G.maxi(width, G.ceili(G.F(n) * 0.5));
        Vec2 o = this._out(s);
        Vec2 perp = new Vec2(-o.y, o.x);
        Vec2 p = (Vec2)(t[KD.bp]);
        // Bow depth is capped at one less than `hold_back`.
        double hb = G.minf(G.F(this.cfg.get(KD.bow, 1.5)), G.F(this.cfg.get(KD.hold_back, 3.5)) - 1.0);
        double facing = DetMath.angle(o);
        // Sorting a copy leaves the caller's group order untouched.
        GdArray bodies = group.Duplicate(false);
        /// Shield-wall bodies first, then the furthest out, then by id.
        bodies.sort_custom(delegate(object a, object b) {
            SimUnit ua = (SimUnit)a;
            SimUnit ub = (SimUnit)b;
            bool sa = SimCombat.can_shield_wall(ua);
            bool sb = SimCombat.can_shield_wall(ub);
            if (sa != sb) return sa;
            double da = ((Vec2)prev[ua.id]).dot(o);
            double db = ((Vec2)prev[ub.id]).dot(o);
            return G.absf(da - db) > 0.001 ? da > db : ua.id < ub.id;
        });
        List<SimUnit> units = new List<SimUnit>();
        List<Vec2> cells = new List<Vec2>();
        long got = 0L;
        long row_i = 0L;
        while (got < n) {
            long cnt = G.mini(width, n - got);
            GdArray rowb = (GdArray)(object)bodies.slice(got, got + cnt);
            /// Along the line, in the order the bodies stood.
            rowb.sort_custom(delegate(object a, object b) {
                SimUnit ua = (SimUnit)a;
                SimUnit ub = (SimUnit)b;
                double da = ((Vec2)prev[ua.id]).dot(perp);
                double db = ((Vec2)prev[ub.id]).dot(perp);
                return G.absf(da - db) > 0.001 ? da < db : ua.id < ub.id;
            });
            for (long k = 0L; k < cnt; k++) {
                double f = cnt <= 1L ? 0.5 : G.F(k) / G.F(cnt - 1L);
                // Only the front rank bows. f runs from 0 to 1 across the rank, so the ends are
                // pushed out by hb and the middle by 0; for cnt=3 and hb=1.5 this gives 1.5, 0,
                // 1.5.
                double bow = row_i == 0L ? hb * (2.0 * f - 1.0) * (2.0 * f - 1.0) : 0.0;
                // Each later rank sits `rf` further back from the threat point.
                Vec2 c = p + perp * ((G.F(k) - G.F(cnt - 1L) * 0.5) * step) + o * bow - o * (G.F(row_i) * rf);
                // A blocked cell is moved to the nearest open cell within a search of 4.
                if (this.w.nav.blocked(252L, c)) c = this.w.nav.cell_center(this.w.nav.nearest_open(252L, this.w.nav.to_cell(c), 4L));
                units.append((SimUnit)(rowb[(int)k]));
                cells.append(c);
            }
            got += cnt;
            row_i++;
        }
        // Two passes of pairwise swaps: a pair trades cells when that cuts their summed distance
        // to their cells by more than 0.5.
        for (long _pass = 0L; _pass < 2L; _pass++) {
            for (long _i = 0L; _i < n; _i++) {
                long _j = _i + 1L;
                while (_j < n) {
                    SimUnit ua = units[(int)_i];
                    SimUnit ub = units[(int)_j];
                    if (!SimCombat.can_shield_wall(ua) == SimCombat.can_shield_wall(ub)) { _j += 1L; continue; }
                    double ka = (double)(ua.pos.distance_to(cells[(int)_i])) + (double)(ub.pos.distance_to(cells[(int)_j]));
                    double kb = (double)(ua.pos.distance_to(cells[(int)_j])) + (double)(ub.pos.distance_to(cells[(int)_i]));
                    if (kb + 0.5 < ka) { units[(int)_i] = ub; units[(int)_j] = ua; }
                    _j += 1L;
                }
            }
        }
        // Lock holds for heavy threats or when any owner-254 unit is within `lock_radius` of the
        // threat point.
        bool locked = G.B(t[KD.heavy]) || this._chorus_near(p, G.F(this.cfg.get(KD.lock_radius, 20.0))) > 0L;
        for (long i = 0L; i < n; i++) {
            SimUnit u = units[(int)i];
            this.assign[u.id] = (object)(new GdArray{G.I(s[KD.row]), idx, cells[(int)i], facing, G.F(t[KD.bx])});
            // A heavy threat turns the shield wall on; otherwise a unit keeps one only if it
            // already had it and the threat is locked.
            this.w.combat.set_shield_wall(u, G.B(t[KD.heavy]) || ((bool)(u.shield_wall) && locked));
        }
    }
    public void _release(SimUnit u, bool go_home) {
        if (u.shield_wall) this.w.combat.set_shield_wall(u, false);
        u.sw_hold = false;
        // Units under order 6 are left as they are apart from their shield-wall state.
        if (go_home && u.alive && !(u.order == 6L)) {
            this.w.ai.reset_order(u);
            u.target_id = 0L;
            this.w.ai.order_move(u, this.o.post_of(u), false, 0.0);
        }
    }
    /// Badly hurt defenders fall back to the nearest outpost while a threat stands, and return once healed.
    public bool _wounded_tick(SimUnit u, GdArray outposts, bool threat) {
        // Returns true while the unit is handled as wounded. It is let go once hp reaches
        // `wounded_heal` of max or when no outposts remain.
        if (this.wounded.has(u.id)) {
            if (u.hp >= u.max_hp * G.F(this.cfg.get(KD.wounded_heal, 0.7)) || outposts.is_empty()) { this.wounded.erase(u.id); return false; }
            return true;
        }
        // New fallbacks need an outpost, a threat on the row and hp below `wounded_floor`; with
        // max hp 100 and the defaults, a unit falls back below 30 and returns at 70.
        if (outposts.is_empty() || !threat || u.hp >= u.max_hp * G.F(this.cfg.get(KD.wounded_floor, 0.3))) return false;
        SimBuilding best = null;
        double bd = double.PositiveInfinity;
        for (int i = 0; i < outposts.Count; i++) {
            SimBuilding op = (SimBuilding)(outposts[i]);
            double d = op.pos.distance_squared_to(u.pos);
            if (d < bd) { bd = d; best = op; }
        }
        // The fallback cell is the nearest open cell within a search of 6 around the closest
        // outpost.
        Vec2 cell = this.w.nav.cell_center(this.w.nav.nearest_open(252L, this.w.nav.to_cell(best.pos), 6L));
        this.wounded[u.id] = (object)(cell);
        /// A wounded unit gets no shield wall.
        if (u.shield_wall) this.w.combat.set_shield_wall(u, false);
        u.sw_hold = false;
        this.w.ai.reset_order(u);
        u.target_id = 0L;
        this.w.ai.order_move(u, cell, false, 0.0);
        return true;
    }
    public GdArray _outposts(GdDict s) {
        GdArray all = new GdArray();
        double dmax = G.F(this.cfg.get(KD.outpost_max, 60.0));
        for (int i = 0; i < this.w.buildings.Count; i++) {
            SimBuilding b = (SimBuilding)(this.w.buildings[i]);
            // An outpost counts if it is live, belongs to owner 252, lies within `outpost_max` of
            // the wall and is not beyond the wall for this row.
            if (!(b.alive && b.owner == 252L && b.def.has(KD.outpost) && this.o.wall_distance(s, b.pos) <= dmax && !this.w.winter.beyond_wall(G.I(s[KD.row]), b.pos))) continue;
            all.append((object)(b));
        }
        return all;
    }
    /// <summary>
    /// Returns true when this order controls the unit on this tick; false hands the unit back to
    /// other logic.
    /// </summary>
    public bool think(SimUnit u) {
        if (this.wounded.has(u.id)) {
            Vec2 home = (Vec2)(this.wounded[u.id]);
            // Wounded units are re-sent only when idle (order 0) and more than 2.5 from their
            // fallback cell.
            if (u.order == 0L && u.pos.distance_to(home) > 2.5) this.w.ai.order_move(u, home, false, 0.0);
            return true;
        }
        GdArray mine = G.An(this.assign.get(u.id, new GdArray()));
        if (mine.is_empty()) return false;
        if (!this.eligible(u)) return false;
        Vec2 cell = (Vec2)(mine[2]);
        double facing = G.F(mine[3]);
        double leash = G.F(this.cfg.get(KD.leash, 11.0));
        // An existing order-3 target is kept while both the target and the unit stay within the
        // leash of the cell.
        if ((u.order == 3L)) { SimUnit e0 = this.w.entities.get(u.target_id, null) as SimUnit; if (e0 != null && e0.alive && e0.pos.distance_to(cell) <= leash && u.pos.distance_to(cell) <= leash) return true; }
        SimUnit enemy = this._target(u, cell, G.I(mine[0]), leash);
        if (enemy != null) {
            // The order is rebuilt only when the target changes, so an ongoing attack is not reset
            // every tick.
            if ((enemy.id != u.target_id) || (u.order != 3L)) {
                this.w.ai.reset_order(u);
                u.order = 3L;
                u.target_id = enemy.id;
                u.auto_target = false;
                u.leash_origin = cell;
            }
            return true;
        }
        if ((u.order == 3L)) this.w.ai.order_stop(u);
        // Idle units walk to the cell, or, once within 1 of it, hold it with the slot's facing.
        if ((u.order == 0L)) {
            if (u.pos.distance_to(cell) > 1.0) {
                this.w.ai.order_move(u, cell, false, 0.0);
                u.end_facing = facing;
                u.face_on_arrival = true;
            }
            else {
                u.sw_hold = true;
                u.sw_slot = cell;
                u.sw_facing = facing;
                u.facing = facing;
            }
        }
        else if ((u.order == 1L) && u.goal.distance_to(cell) > 0.5) {
            this.w.ai.order_move(u, cell, false, 0.0);
            u.end_facing = facing;
            u.face_on_arrival = true;
        }
        return true;
    }
    /// Nearest attacker within the leash of the slot; those close to the slot come first.
    public SimUnit _target(SimUnit u, Vec2 slot_p, long slot, double leash) {
        // Candidates within `local_radius` of the slot outrank all others. Among the same class
        // the one nearest the unit wins, with ties going to the lower id.
        double chorus_r = G.F(this.cfg.get(KD.local_radius, 3.5));
        this._tmp.clear();
        (this.w.team_hash[254L] as SpatialHash).query(slot_p, leash + 1.0, this._tmp);
        SimUnit best = null;
        double bd = double.PositiveInfinity;
        bool bc = false;
        for (int i = 0; i < this._tmp.Count; i++) {
            SimUnit c = this._tmp[i] as SimUnit;
            if (!(c.alive && c.owner == 254L) || !SimAir.can_hit(u.attack, c)) continue;
            double d = c.pos.distance_to(slot_p);
            if (d > leash) continue;
            bool loc = d <= chorus_r;
            // Candidates outside the local radius are also skipped when `beyond_wall` reports them
            // on the far side for this slot.
            if (!loc && this.w.winter.beyond_wall(slot, c.pos)) continue;
            double dd = c.pos.distance_squared_to(u.pos);
            if ((loc && !bc) || (loc == bc && (dd < bd || (dd == bd && best != null && c.id < best.id)))) {
                best = c;
                bd = dd;
                bc = loc;
            }
        }
        return best;
    }
    public void hash_into(List<double> f) {
        // Sorted ids keep the output order deterministic.
        GdArray rs = this.assign.keys();
        rs.sort();
        for (int i = 0; i < rs.Count; i++) {
            object r = rs[i];
            GdArray a = G.A(this.assign[r]);
            // Per assigned unit: id·31 + row·7 + threat index, followed by the cell's x+y.
            f.append(G.I(r) * 31L + G.I(a[0]) * 7L + G.I(a[1]));
            f.append(((Vec2)(a[2])).x + ((Vec2)(a[2])).y);
        }
        // The last value combines the wounded count and `taken`, as count·1000 + taken.
        f.append(this.wounded.size() * 1000 + this.taken);
    }
}

}
