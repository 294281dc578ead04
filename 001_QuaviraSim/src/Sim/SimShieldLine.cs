using System;
using System.Collections.Generic;
using System.Linq;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim {
public class SimShieldLine {
    public SimWorld w = null;
    public GdDict sw = new GdDict();
    public List<SimUnit> planted = new List<SimUnit>();
    public List<int> links = new List<int>();           // pairs of planted-indexes
    public GdDict team_planted = new GdDict();          // team → count
    // tuning keys, read from the config
    public double link_m = 2.0;
    public double pad = 0.3;
    public double break_mass = 3.0;
    public double ally_mult = 0.5;
    public double path_cost = 10.0;
    public long overlay_every = 10;
    public GdDict _ov = new GdDict();          // cell index → team (current projection)
    public GdArray _tmp = new GdArray();
    public GdDict _bounce = new GdDict();
    public GdDict _cover = new GdDict();
    public GdDict _line = new GdDict();
    public long _event_ticks = 10;
    public double _min_bounce_speed = 2.5;
    public bool off = false;

    public SimShieldLine(SimWorld world, GdDict cfg) {
        w = world;
        sw = cfg;
        link_m = G.F(sw.get(KEYS.SL_link, 2.0));
        pad = G.F(sw.get(KEYS.SL_pad, 0.3));
        break_mass = G.F(sw.get(KEYS.SL_breakMass, 3.0));
        ally_mult = G.F(sw.get(KEYS.SL_allyMult, 0.5));
        path_cost = G.F(sw.get(KEYS.SL_pathCost, 10.0));
        overlay_every = G.maxi(G.I(sw.get(KEYS.SL_overlayEvery, 10L)), 1);
        _bounce = G.Dn(sw.get(KEYS.SL_bounce, new GdDict()));
        _cover = G.Dn(sw.get(KEYS.SL_cover, new GdDict()));
        _line = G.Dn(sw.get(KEYS.SL_line, new GdDict()));
        _event_ticks = G.maxi(G.I(G.F(sw.get(KEYS.SL_event_sec, 1.0)) * w.tick_rate), 1);
        _min_bounce_speed = G.F(_bounce.get(KEYS.SL_min_speed, 2.5));
    }

    // ---------------------------------------------------------------------
    // form — one selection split into clusters, one front per cluster.
    // ---------------------------------------------------------------------
    /// <summary>How many fronts were formed (0 = no usable unit selected).</summary>
    public long form(List<SimUnit> units, GdDict hint) {
        List<SimUnit> usable = new List<SimUnit>();
        for (int i = 0; i < units.Count; i++) {
            SimUnit u = units[i];
            if (u.alive && u.garrison_id == 0 && u.shelter_id == 0 && !u.is_air) usable.append(u);
        }
        if (usable.is_empty()) return 0;
        // Sorting by id makes clustering and slot order deterministic.
        usable.sort_custom((SimUnit a, SimUnit b) => a.id < b.id);

        // A hint with a position puts the whole selection into one front.
        GdArray clusters;
        // Without SL_owner, units within the cluster distance (default 10) of one another chain
        // into separate fronts.
        if (!hint.has(KEYS.SL_owner)) clusters = _clusters(usable, G.F(_line.get(KEYS.SL_cluster, 10.0)));
        else {
            GdArray whole = new GdArray();
            whole.Add(new GdArray(usable.Cast<object>()));
            clusters = whole;
        }
        for (int g = 0; g < clusters.Count; g++) {
            GdArray more = G.A(clusters[g]);
            List<SimUnit> gs = new List<SimUnit>();
            for (int i = 0; i < more.Count; i++) gs.Add((SimUnit)more[i]);
            Vec2 sum = Vec2.ZERO;
            for (int i = 0; i < gs.Count; i++) sum += gs[i].pos;
            Vec2 at = sum / gs.Count;
            // The hint keys SL_owner and SL_pos_y give the position of the single front.
            if (hint.has(KEYS.SL_owner)) at = new Vec2(G.F(hint[KEYS.SL_owner]), G.F(hint[KEYS.SL_pos_y]));
            double facing = _facing_for(gs, at, hint);
            place(gs, at, facing, G.I(_line.get(KEYS.SL_max_front, 12L)));
        }
        return clusters.Count;
    }

    /// Plain BFS over the units within range r of each other; one array per cluster.
    public GdArray _clusters(List<SimUnit> units, double r) {
        long n = units.Count;
        // seen holds each unit's cluster index, -1 until it is reached. A unit joins the first
        // cluster whose chain reaches it.
        List<int> seen = new List<int>(); seen.resize((int)n); seen.fill(-1);
        GdArray clusters = new GdArray();
        double r2 = r * r;
        for (long seed = 0; seed < n; seed++) {
            if (seen[(int)seed] >= 0) continue;
            int idx = clusters.Count;
            seen[(int)seed] = idx;
            GdArray queue = new GdArray { (SimUnit)units[(int)seed] };
            long qi = 0;
            while (qi < queue.Count) {
                SimUnit u = (SimUnit)queue[(int)qi]; qi++;
                for (long i = 0; i < n; i++) {
                    if (seen[(int)i] >= 0) continue;
                    if (u.pos.distance_squared_to(units[(int)i].pos) <= r2) { seen[(int)i] = idx; queue.append(units[(int)i]); }
                }
            }
            clusters.append(queue);
        }
        return clusters;
    }

    // ---------------------------------------------------------------------
    // _facing_for / slots / place / move_line
    // ---------------------------------------------------------------------
    /// <summary>hint.facing wins; else a hinted aim point; else the nearest visible foe;
    /// else the units' average heading; else the first unit's heading.</summary>
    public double _facing_for(List<SimUnit> units, Vec2 at, GdDict hint) {
        if (hint.has(KEYS.SL_facing)) return G.F(hint[KEYS.SL_facing]);
        if (hint.has(KEYS.pos_x)) {
            Vec2 aim = new Vec2(G.F(hint[KEYS.pos_x]), G.F(hint[KEYS.pos_y]));
            // Aim points within 1.5 of the centre are ignored as too close to give a direction.
            if (aim.distance_to(at) > 1.5) return DetMath.angle(aim - at);
        }
        long team = units[0].team;
        SimUnit front = null;
        double best = double.PositiveInfinity;
        var searchR = G.F(_line.get(KEYS.SL_search_r, 40.0));
        _tmp.Clear();
        w.unit_hash.query(at, searchR, _tmp);
        for (int i = 0; i < _tmp.Count; i++) {
            SimUnit o = (SimUnit)_tmp[i];
            if (!o.alive || o.is_air || !w.is_enemy(team, o.team) || o.is_worker || o.passive) continue;
            var d = o.pos.distance_squared_to(at);
            if (d < best && d <= searchR * searchR && w.visible_to_team(team, o)) { front = o; best = d; }
        }
        if (front != null) return DetMath.angle(front.pos - at);
        Vec2 sx = Vec2.ZERO;
        for (int i = 0; i < units.Count; i++) sx += DetMath.dir(units[i].facing);
        // Headings that cancel out, such as two units facing opposite ways, fall back to the first
        // unit's facing.
        return sx.length_squared() > 0.0001 ? DetMath.angle(sx) : units[0].facing;
    }

    /// <summary>Slot positions: rows of at most max_front, each row centred on the line,
    /// further rows stepped back behind the first.</summary>
    public List<Vec2> slots(long n, Vec2 at, double facing, long max_front) {
        // depth = ceil(n / max_front) rows, then front = ceil(n / depth) spreads units evenly. For
        // n = 13 and max_front 12 this gives 2 rows of 7 and 6, not 12 and 1.
        long depth = G.maxi(G.ceili((double)n / G.maxi(max_front, 1)), 1);
        long front = G.ceili((double)n / depth);
        double sp = G.F(_line.get(KEYS.SL_space, 1.0));
        double back = G.F(_line.get(KEYS.SL_back_rank, 1.1));
        Vec2 fwd = DetMath.dir(facing);
        Vec2 perp = new Vec2(-fwd.y, fwd.x);
        List<Vec2> result = new List<Vec2>();
        long idx = n;
        for (long i = 0; i < depth; i++) {
            long c = G.mini(front, idx);
            idx -= c;
            for (long j = 0; j < c; j++)
                result.append(at
                    + perp * ((G.F(j) - G.F(c - 1) * 0.5) * sp)
                    - fwd * (G.F(i) * back));
        }
        return result;
    }

    /// <summary>Rows are filled front-most units first, each row ordered along the line;
    /// slots are clamped onto the map and onto walkable ground. The group marches at the
    /// speed of its slowest member and holds its slot facing the line's facing.</summary>
    public void place(List<SimUnit> units, Vec2 at, double facing, long max_front) {
        long n = units.Count;
        List<Vec2> slf = slots(n, at, facing, max_front);
        Vec2 fwd = DetMath.dir(facing);
        Vec2 perp = new Vec2(-fwd.y, fwd.x);
        {
            List<SimUnit> order = units.duplicate(false);
            order.sort_custom((SimUnit a, SimUnit b) => {
                double la = a.pos.dot(fwd), lb = b.pos.dot(fwd);
                // Front-most units along the facing fill the first row. The id tie-break keeps the
                // order the same on every machine.
                return G.absf(la - lb) > 0.001 ? la > lb : a.id < b.id; // deterministic tie-break
            });
            long depth = G.maxi(G.ceili((double)n / G.maxi(max_front, 1)), 1);
            long front_now = G.ceili((double)n / depth);
            Vec2 size = w.map.world_size();
            long nav_team = w.nav_team(units[0]);
            GdArray units_out = new GdArray();
            GdArray paths = new GdArray();
            long idx = 0;
            while (idx < n) {
                long c = G.mini(front_now, n - idx);
                List<SimUnit> row = order.slice(idx, idx + c);
                row.sort_custom((SimUnit a, SimUnit b) => {
                    double la = a.pos.dot(perp), lb = b.pos.dot(perp);
                    return G.absf(la - lb) > 0.001 ? la < lb : a.id < b.id;
                });
                for (long j = 0; j < c; j++) {
                    Vec2 want = slf[(int)(idx + j)];
                    // Slots are kept 0.5 inside the map edge. Blocked slots move to the nearest
                    // open cell within 4.
                    want = new Vec2(G.clampf(want.x, 0.5, size.x - 0.5), G.clampf(want.y, 0.5, size.y - 0.5));
                    if (w.nav.blocked(nav_team, want))
                        want = w.nav.cell_center(w.nav.nearest_open(nav_team, w.nav.to_cell(want), 4));
                    units_out.append(row[(int)j]);
                    paths.append(want);
                }
                idx += c;
            }
            // one common march speed — the slowest segment's.
            double speed = double.PositiveInfinity;
            // Speed starts at infinity, but place is only reached with at least one unit, so it
            // always becomes a real speed.
            for (int i = 0; i < units_out.Count; i++) { SimUnit of = (SimUnit)units_out[i]; speed = G.minf(speed, of.base_speed); }
            w.ai.order_group_move(units_out, paths, false, speed, facing); // facing = the shield wall's facing
            if (units_out.Count > 1) SimFormation.join(units_out, speed);
            long fn = units_out.Count;
            for (long i = 0; i < fn; i++) {
                SimUnit u = (SimUnit)units_out[(int)i];
                u.sw_hold = true; u.sw_slot = (Vec2)paths[(int)i]; u.sw_facing = facing; u.leash_origin = (Vec2)paths[(int)i];
            }
        }
    }

    /// <summary>Moves a formed line as a whole: every unit must be a shield wall, not
    /// garrisoned and not airborne. An explicit facing and front width in the command set
    /// the new facing and row width. false when the command should simply behave as a
    /// free-unit move.</summary>
    public bool move_line(List<SimUnit> units, Vec2 target, GdDict c) {
        if (units.Count < 2) return false;
        for (int i = 0; i < units.Count; i++) {
            SimUnit u = units[i];
            if (!(u.shield_wall && u.garrison_id == 0) || u.is_air) return false;
        }
        Vec2 sum = Vec2.ZERO;
        for (int i = 0; i < units.Count; i++) sum += units[i].pos;
        Vec2 avg = sum / units.Count;
        // A target within 0.5 of the centre keeps the line's current facing.
        double facing = target.distance_to(avg) > 0.5 ? DetMath.angle(target - avg) : units[0].sw_facing;
        long mf = G.I(_line.get(KEYS.SL_max_front, 12L));
        if (c.has(KEYS.SL_front_space)) {
            facing = G.F(c[KEYS.SL_facing]);
            var sp = G.maxf(G.F(_line.get(KEYS.SL_space, 1.0)), 0.1);
            // The front width becomes a unit count: width / spacing + 1, so a width of 5 at
            // spacing 1 gives 6, clamped to 1..units.Count.
            mf = G.clampi(G.I(G.round(G.F(c[KEYS.SL_front_space]) / sp)) + 1, 1, units.Count);
        }
        place(units, target, facing, mf);
        return true;
    }
    // ---------------------------------------------------------------------
    // prepare / pair_share
    // ---------------------------------------------------------------------
    /// Per-tick registry + link rebuild; the overlay in the nav grid is refreshed every
    /// overlay_every ticks.
    public void prepare() {
        // Flags from the previous tick are cleared first, so a unit that stopped standing or died
        // is not left marked planted.
        for (int i = 0; i < planted.Count; i++) {
            SimUnit u = planted[i]; u.sw_planted = false; u.sw_links = 0; u.sw_sides = 0;
        }
        planted.Clear(); links.Clear(); team_planted.clear();
        if (off) return;
        for (int i = 0; i < w.units.Count; i++) {
            SimUnit u = w.units[i];
            if (!u.shield_wall || !u.alive || !_standing(u)) continue;
            u.sw_planted = true; u.sw_idx = planted.Count;
            planted.append(u);
            team_planted[u.team] = G.I(team_planted.get(u.team, 0L)) + 1;
        }
        // With no planted units the overlay must still be emptied once, or old shield cells would
        // stay in the nav grid.
        if (planted.is_empty()) {
            if (!_ov.is_empty() && w.tick % overlay_every == 0) _update_overlay();
            return;
        }
        // Link every pair of planted same-team units within link_m.
        double c2 = link_m * link_m;
        for (int i = 0; i < planted.Count; i++) {
            SimUnit a = planted[i];
            SpatialHash h = w.team_hash.get(a.team, null) as SpatialHash;
            if (h == null) continue;
            _tmp.Clear();
            h.query(a.pos, link_m, _tmp);
            for (int j = 0; j < _tmp.Count; j++) {
                var b = (SimUnit)_tmp[j];
                // b.id <= a.id keeps each pair once, since both units find each other. The hash
                // query is square-ish, so the exact distance is checked again against link_m
                // squared.
                if (!b.sw_planted || b.id <= a.id || b.team != a.team || a.pos.distance_squared_to(b.pos) > c2) continue;
                links.append((int)a.sw_idx); links.append((int)b.sw_idx);
                a.sw_links++; b.sw_links++;
                // side = right/left of the unit's own facing.
                Vec2 d = b.pos - a.pos;
                // Bit 2 means the link runs to the right of a's facing, bit 1 to the left. b gets
                // the opposite bits because d points from a to b. A unit with both bits (3) counts
                // as closed.
                a.sw_sides |= d.dot(DetMath.dir(a.facing).orthogonal()) >= 0 ? 2 : 1;
                b.sw_sides |= d.dot(DetMath.dir(b.facing).orthogonal()) >= 0 ? 1 : 2;
            }
        }
        if (w.tick % overlay_every == 0) _update_overlay();
    }

    public bool _standing(SimUnit u) {
        if (u.garrison_id != 0 || u.shelter_id != 0 || u.is_air || u.climb_t > 0) return false;
        return u.order == ORDERS.NONE || (u.order == ORDERS.ATTACK && u.activity == ACTIVITY.DONE);
    }

    /// Blockable: a grounded, free enemy that is lighter than break_mass, or any such enemy
    /// when the wall is anchored.
    public bool _blockable(SimUnit e, long team, bool anchor = false) {
        return e.alive && !e.is_air && e.garrison_id == 0 && e.shelter_id == 0 && e.climb_t <= 0
            && (e.mass < break_mass || anchor) && w.is_enemy(team, e.team);
    }

    /// Push share of a unit pair: wi between two planted units, -1 when an ally squeezes
    /// through, otherwise 1 or 0 depending on which side gives way.
    public double pair_share(SimUnit a, SimUnit b, double wi) {
        if (a.sw_planted && b.sw_planted) return wi;
        SimUnit wall = a.sw_planted ? a : b;
        SimUnit e = a.sw_planted ? b : a;
        // Allies always pass through: they are only slowed, and -1 signals no blocking for this
        // pair.
        if (!w.is_enemy(wall.team, e.team)) { _squeeze(e); return -1; }
        // A heavy enemy shoves the wall, so the wall side takes the whole share (1 when the wall
        // is a). A vet_unmovable wall never gives way, and the enemy takes it all instead.
        if (e.mass >= break_mass && !w.combat.vet_unmovable(wall)) { _shoved(wall, e); return wall == a ? 1 : 0; }
        return wall == a ? 0 : 1;
    }

    public void _squeeze(SimUnit u) {
        // The slow is refreshed when the old one has run out or is weaker than ally_mult. A
        // stronger, still running slow (a lower multiplier) is kept.
        if (w.tick >= u.slow_until || u.slow_mult >= ally_mult) { u.slow_until = w.tick + 3; u.slow_mult = ally_mult; }
    }

    public void _shoved(SimUnit wall, SimUnit heavy) {
        // The shove slow only lengthens the current slow and never shortens it. sw_next limits
        // stats and events to one per _event_ticks per wall unit.
        var tk = w.tick + G.I(G.F(sw.get(KEYS.SL_shove_s, 1.0)) * w.tick_rate);
        if (tk > wall.slow_until) { wall.slow_until = tk; wall.slow_mult = G.F(sw.get(KEYS.SL_shove_mult, 0.5)); }
        if (w.tick >= wall.sw_next) {
            wall.sw_next = w.tick + _event_ticks;
            if (heavy.owner < w.players.size()) w.players[(int)heavy.owner].stats[KEYS.SL_stat_shoved] = G.I(w.players[(int)heavy.owner].stats.get(KEYS.SL_stat_shoved, 0L)) + 1;
            _event(KEYS.SL_ev_shoved, wall, heavy);
        }
    }

    // ---------------------------------------------------------------------
    // enforce / _move_to / _update_overlay
    // ---------------------------------------------------------------------
    /// Keeps blockable foes out of the planted segments and off the planted units.
    public void enforce() {
        if (planted.is_empty()) return;
        // (1) segments
        int m = links.Count / 2;
        for (int l = 0; l < m; l++) {
            SimUnit a = planted[links[l * 2]], b = planted[links[l * 2 + 1]];
            _segment(a, b);
        }
        // (2) single planted units
        for (int i = 0; i < planted.Count; i++) _point(planted[i]);
    }

    /// Moves a unit to np if the step is walkable; otherwise back to its last clean position.
    public void _move_to(SimUnit e, Vec2 np) {
        long nav_team = w.nav_team(e);
        // A blocked step returns the unit to prev_pos only when that differs from pos and is open
        // ground; otherwise the unit stays put.
        if (w.nav.can_step(nav_team, e.pos, np) && (!e.ditch_block || !SimEarthworks.ditch_blocks(w, e, np))) e.pos = np;
        else if (e.prev_pos != e.pos && !w.nav.blocked(nav_team, e.prev_pos)) e.pos = e.prev_pos;
    }

    /// Projects the links and linked units into the nav grid, applying only the diff
    /// against the current projection.
    public void _update_overlay() {
        GdDict want = new GdDict();
        NavGrid nv = w.nav;
        int n = links.Count / 2;
        for (int i = 0; i < n; i++) {
            SimUnit a = planted[links[i * 2]], b = planted[links[i * 2 + 1]];
            var cells = NavGrid.line_cells(nv.to_cell(a.pos), nv.to_cell(b.pos));
            for (int j = 0; j < cells.Count; j++) { var c = (Vec2i)cells[j]; want[c.y * nv.w + c.x] = a.team; }
        }
        for (int i = 0; i < planted.Count; i++) {
            var p = planted[i];
            if (p.sw_links > 0) { var c = nv.to_cell(p.pos); want[c.y * nv.w + c.x] = p.team; }
        }
        GdArray gone = new GdArray();
        // Cells that vanished or changed team are cleared before new marks are set, so a cell
        // whose team changed is cleared and then marked again.
        foreach (var k in _ov.keys()) {
            if (!want.has(k) || G.I(want[k]) != G.I(_ov[k])) gone.append(k);
        }
        // Keys are gathered into gone first because _ov cannot be erased from while it is
        // enumerated.
        for (int i = 0; i < gone.Count; i++) { var k = gone[i]; nv.shield_clear(G.I(k)); _ov.erase(k); }
        foreach (var k in want.keys()) {
            if (!_ov.has(k)) {
                nv.shield_mark(G.I(k), G.I(want[k]), path_cost);
                _ov[k] = want[k];
            }
        }
    }

    // ---------------------------------------------------------------------
    // read side
    // ---------------------------------------------------------------------
    public long overlay_cells() => _ov.size();

    /// segments on BOTH sides of the unit.
    public bool closed(SimUnit u) => u.sw_sides == 3;

    /// Melee multiplier for a wall unit: the closed value when linked on both sides,
    /// otherwise the front value.
    public double melee_front_mult(SimUnit u) => u.sw_sides == 3
        ? G.F(sw.get(KEYS.SL_stone_closed_mult, 0.7)) : G.F(sw.get(KEYS.SL_stone_front_mult, 0.8));

    // ---------------------------------------------------------------------
    // Cover: a planted unit between a target and the shooter, facing the shooter.
    // ---------------------------------------------------------------------
    public bool has_cover(long team) => team_planted.has(team) && !_cover.is_empty();

    public double cover_mult(SimUnit u, Vec2 from) {
        // Vec2.INF as the source means no known shooter, so no cover is given.
        if (from == Vec2.INF || u.is_air || u.garrison_id != 0) return 1.0;
        Vec2 to = from - u.pos;
        double dist = to.length();
        if (dist < 0.5) return 1.0;
        Vec2 dir = to / dist;
        double rng = G.F(_cover.get(KEYS.cover_range, 3.5));
        double width = G.F(_cover.get(KEYS.cover_width, 1.0));
        _tmp.Clear();
        var h = w.team_hash.get(u.team, null) as SpatialHash;
        if (h == null) return 1.0;
        h.query(u.pos + dir * rng * 0.5f, rng * 0.5 + 1.0, _tmp);
        for (int i = 0; i < _tmp.Count; i++) {
            var o = (SimUnit)_tmp[i];
            if (!o.sw_planted || o == u) continue;
            Vec2 rel = o.pos - u.pos;
            double along = rel.dot(dir);
            // A coverer must lie more than 0.2 ahead toward the shooter and not beyond the range
            // or the shooter. Its sideways offset must be no more than width.
            if (along <= 0.2 || along > rng || along > dist) continue;
            if (G.absf(rel.cross(dir)) > width) continue;
            if (DetMath.dir(o.facing).dot(from - o.pos) <= 0) continue;   // must face the shooter
            return G.F(_cover.get(KEYS.SL_cover_hit_mult, 0.75));
        }
        return 1.0;
    }

    public void hash_into(List<double> f) {
        f.Add(G.F((long)_ov.size()));
        // Each cell adds index + team * 0.01 to the state hash; cell 57 for team 2 gives 57.02.
        // The order follows _ov's key order.
        foreach (var k in _ov.keys()) f.Add(G.F(k) + G.F(_ov[k]) * 1e-2);
    }

    // ---------------------------------------------------------------------
    // _contact / bounce / _event / _segment / _point
    // ---------------------------------------------------------------------
    /// Once per tick per unit: a fast unit hitting the front bounces off when it carries the
    /// bounce class or is heavy; otherwise an attacking melee unit turns on the wall.
    public void _contact(SimUnit e, SimUnit wall, double speed) {
        // sw_contact holds the tick of the last contact, so a unit touching several segments or
        // units is handled once per tick.
        if (e.sw_contact == w.tick) return;
        e.sw_contact = w.tick;
        // The front test uses prev_pos, since pos may already have been corrected onto the far
        // side.
        bool in_front = DetMath.dir(wall.facing).dot(e.prev_pos - wall.pos) > 0;
        if (in_front && speed >= _min_bounce_speed && (e.classes.has(KEYS.SL_class_bounce) || e.mass >= break_mass)) bounce(e, wall);
        else if (!e.is_worker && !e.attack.has(KEYS.projectile) && G.F(e.attack.get(KEYS.damage, 0.0)) > 0 && e.target_id != wall.id && e.ladder_def.is_empty()) {
            if (e.order == ORDERS.ATTACK_MOVE || (e.order == ORDERS.ATTACK && e.auto_target)) {
                // The resume order of an auto-attack is kept, so after the wall the unit returns
                // to its earlier attack-move and not to ATTACK.
                long resume = e.order == ORDERS.ATTACK ? e.resume_order : e.order;
                e.order = ORDERS.ATTACK;
                e.target_id = wall.id;
                e.auto_target = true;
                e.resume_order = resume;
                e.clear_path();
            }
        }
        if (w.tick >= e.sw_next) {
            e.sw_next = w.tick + _event_ticks;
            if (wall.owner < w.players.size()) w.players[(int)wall.owner].stats[KEYS.SL_stat_contact] = G.I(w.players[(int)wall.owner].stats.get(KEYS.SL_stat_contact, 0L)) + 1;
            _event(KEYS.SL_ev_contact, e, wall);
        }
    }

    /// Kicks the unit back away from the wall, slows it and ends its charge.
    public void bounce(SimUnit e, SimUnit wall) {
        Vec2 wd = e.prev_pos - wall.pos;
        // When the unit sits on the wall's centre, it is kicked out along the wall's facing.
        wd = wd.length_squared() > 1e-4 ? wd.normalized() : DetMath.dir(wall.facing);
        Vec2 np = e.pos + wd * G.F(_bounce.get(KEYS.SL_kick, 1.0));
        // The kick is skipped when the step is not walkable; the slow and charge reset still
        // apply.
        if (w.nav.can_step(w.nav_team(e), e.pos, np)) e.pos = np;
        var tk = w.tick + G.I(G.F(_bounce.get(KEYS.SL_slow_s, 0.8)) * w.tick_rate);
        if (tk > e.slow_until) { e.slow_until = tk; e.slow_mult = G.F(_bounce.get(KEYS.SL_slow_mult, 0.4)); }
        e.charge_run = 0; // the ground of the charge is gone
        if (wall.owner < w.players.size()) w.players[(int)wall.owner].stats[KEYS.SL_stat_bounced] = G.I(w.players[(int)wall.owner].stats.get(KEYS.SL_stat_bounced, 0L)) + 1;
        e.sw_next = w.tick + _event_ticks; // a bounce also primes the contact bucket
        _event(KEYS.SL_ev_bounced, e, wall);
    }

    /// One contact event to both teams involved.
    public void _event(string kind, SimUnit u, SimUnit other) {
        var ev = new GdDict { { KEYS.SL_ev_kind, kind }, { KEYS.SL_ev_unit, u.id }, { KEYS.pos_x, G.snappedf(u.pos.x, 0.1) }, { KEYS.pos_y, G.snappedf(u.pos.y, 0.1) }};
        w.emit_team(u.team, ev);
        if (other.team != u.team) w.emit_team(other.team, ev);
    }

    /// Pushes blockable units that touch or crossed the segment a–b back to their side.
    public void _segment(SimUnit a, SimUnit b) {
        Vec2 p1 = a.pos; Vec2 d = b.pos - p1;
        double den = d.length_squared();
        if (den < 1e-4) return;
        // Dividing by the length makes d2 a unit normal, so ns and ps below are signed distances
        // in world units.
        Vec2 d2 = new Vec2(-d.y, d.x) / G.sqrt(den); // unit normal — left normal of the wall path
        bool both = w.combat.vet_unmovable(a) && w.combat.vet_unmovable(b);
        _tmp.Clear();
        // The query radius is half the segment length plus 2.5, enough to reach units near either
        // end.
        w.unit_hash.query(p1 + d * 0.5f, G.sqrt(den) * 0.5f + 2.5, _tmp);
        // Solve for the crossing point on the line through a–b: with ps = 0.6 and ns = -0.2 the
        // unit crossed at f = 0.6 / 0.8 = 0.75 of its step. It counts as a crossing only when that
        // point lies on the segment, 0 <= it <= 1, so passing beyond an end does not count.
        for (int i = 0; i < _tmp.Count; i++) {
            var o = (SimUnit)_tmp[i];
            if ((object)o == (object)a || (object)o == (object)b || !_blockable(o, a.team, both)) continue;
            double rr = o.radius + pad;
            double t = G.clampf((o.pos - p1).dot(d) / den, 0, 1);
            Vec2 cp = p1 + d * t;      // closest point on the wall
            double ns = (o.pos - p1).dot(d2);
            double ps = (o.prev_pos - p1).dot(d2);
            bool crossed = false;
            if (ns * ps < 0) {
                double f = ps / (ps - ns);
                Vec2 ip = o.prev_pos.lerp(o.pos, f);
                double it = (ip - p1).dot(d) / den;
                crossed = it >= 0 && it <= 1;
            }
            double dist = o.pos.distance_to(cp);
            if (!crossed && dist >= rr) continue;
            // A unit that crossed goes back to the side it came from (the sign of ps). One that
            // only overlaps stays on its current side; exactly on the line it falls back to its
            // previous side, then to the side a faces.
            double side = G.signf(crossed ? ps : ns);
            if (side == 0) side = ps != 0 ? G.signf(ps) : (DetMath.dir(a.facing).dot(d2) >= 0 ? 1.0 : -1.0);
            double sp = o.vel.length();
            // Speed is read before the move, so the bounce check in _contact sees the speed of the
            // approach and not the correction.
            _move_to(o, cp + d2 * side * rr);
            // The nearer end of the segment counts as the wall hit, so facing and contact stats
            // use that unit.
            _contact(o, t < 0.5 ? a : b, sp);
        }
    }

    public void _point(SimUnit p) {
        _tmp.Clear();
        w.unit_hash.query(p.pos, p.radius + 2.0, _tmp);
        for (int i = 0; i < _tmp.Count; i++) { var o = (SimUnit)_tmp[i];
            if ((object)o == (object)p || (o.sw_planted && o.team == p.team) || !_blockable(o, p.team, w.combat.vet_unmovable(p))) continue;
            double rsum = p.radius + o.radius;
            Vec2 delta = o.pos - p.pos;
            double dist = delta.length();
            // The 0.15 margin lets a unit just touching still register contact without being
            // moved.
            if (dist >= rsum + 0.15) continue;
            double sp = o.vel.length();
            if (dist < rsum) {
                // Units in exact overlap are pushed out along their previous offset, then along
                // the wall's facing if that is degenerate too.
                Vec2 n = dist > 1e-4 ? delta / dist : (o.prev_pos - p.pos).normalized();
                if (n.length_squared() < 0.5) n = DetMath.dir(p.facing);
                _move_to(o, p.pos + n * rsum);
            }
            _contact(o, p, sp);
        }
    }
}
}
