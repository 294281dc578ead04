/*
 * Schedules repeating avalanches over the map's avalanche zones and runs each one through warning,
 * blocking and melting. The constructor enables the system only when a season matches the
 * configured name, then derives tick durations. Each update announces the next event warn_ticks
 * before its impact; running events then move from impact to open to melt. Impact turns free cells
 * into rubble and blocked nav cells, and it damages ground units inside the zone. _open and _melt
 * undo only the cells that still carry this system's marks.
 */
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
using static G;

public class SimAvalanche {
	// SimAvalanche.Phase
	public static class Phase { public const long WARN = 0, BLOCKED = 1, MELTING = 2; }

	public SimWorld w = null;
	public GdDict cfg = new GdDict();
	public bool enabled = false;
	public List<long> groups = new List<long>();
	public long start_tick = -1;
	public long interval_ticks = 1;
	public long warn_ticks = 1;
	public long block_ticks = 1;
	public long melt_ticks = 1;
	public long next_k = 0;
	public List<GdDict> running = new List<GdDict>();

	/// <summary>
	/// Value taken from the matching season entry; it is added to the configured start offset
	/// before conversion by winter.at_tick.
	/// </summary>
	public double _from_s = 0;
	public SimAvalanche(SimWorld world, GdDict c) {
		w = world; cfg = c;
		if (cfg.is_empty() || w.map.avalanche_zones.is_empty()) return;
		double season = -1.0;
		// The loop never breaks, so when several seasons match, the last one wins.
		foreach (var s in w.winter.seasons) { var sd = D(s); if (S(sd.get(ait.akl.bQ(), ait.akl.f())) == S(cfg.get(ait.akl.JR(), ait.akl.Jr()))) season = F(sd.get(ait.akl.JS(), 0.0)); }
		// The -1 start marks "no match", so a missing season leaves the system disabled; a
		// matching season whose value is negative does the same.
		if (season < 0) return;
		foreach (GdDict z in w.map.avalanche_zones) { if (!groups.has(I(z[ait.akl.Cb()]))) groups.append(I(z[ait.akl.Cb()])); }
		// Sorted, distinct group ids give a fixed rotation order for _announce.
		groups.sort();
		enabled = true;
		_from_s = season;
		_schedule();
	}

	public void _schedule() {
		// Each duration is clamped to at least 1 tick, which keeps the interval from collapsing
		// every event onto the same tick.
		start_tick = maxi(w.winter.at_tick(_from_s + F(cfg.get(ait.akl.Js(), 90L))), 1L);
		interval_ticks = maxi(w.winter.at_tick(F(cfg.get(ait.akl.JT(), 300L))), 1L);
		warn_ticks = maxi(w.winter.at_tick(F(cfg.get(ait.akl.Jt(), 20L))), 1L);
		block_ticks = maxi(w.winter.at_tick(F(cfg.get(ait.akl.JU(), 90L))), 1L);
		melt_ticks = maxi(w.winter.at_tick(F(cfg.get(ait.akl.Ju(), 120L))), 1L);
	}

	/// <summary>
	/// Recomputes the schedule on every call, so the result follows the current winter conversion;
	/// with start 100 and interval 50, k = 2 gives tick 200.
	/// </summary>
	public long impact_tick(long k) {
		_schedule();
		return start_tick + k * interval_ticks;
	}

	public void update() {
		if (!enabled) return;
		// At most one event is announced per update. With impact at 200 and warn_ticks 20, the
		// announcement fires at tick 180.
		if (w.tick >= impact_tick(next_k) - warn_ticks) { _announce(next_k); next_k += 1; }
		for (int i = 0; i < running.Count; i++) {
			var e = running[i];
			switch (I(e[ait.akl.JV()])) {
				case 0: if (w.tick >= I(e[ait.akl.Jv()])) _impact(e); break;
				case 1: if (w.tick >= I(e[ait.akl.JW()])) _open(e); break;
				// i is stepped back after RemoveAt so the entry that shifts into slot i is not
				// skipped.
				case 2: if (w.tick >= I(e[ait.akl.Jw()])) { _melt(e); running.RemoveAt(i); i -= 1; } break;
			}
		}
	}

	public void _announce(long k) {
		// Groups rotate by event index: with groups [3, 5, 8], k = 4 picks index 1, which is group
		// 5.
		long g = groups[(int)(k % groups.Count)];
		var rects = GdArray.Typed(VType.Rect2i);
		var names = new GdArray();
		var info_rects = new GdArray();
		foreach (GdDict z in w.map.avalanche_zones) {
			if (I(z[ait.akl.Cb()]) != g) continue;
			rects.append(z[ait.akl.Ca()]);
			names.append(S(z[ait.akl.bQ()]));
			var rr = (Rect2i)z[ait.akl.Ca()];
			// Inclusive corner coordinates: a rect at (2,3) with size (4,2) becomes [2, 3, 5, 4].
			info_rects.append(new GdArray{rr.position.x, rr.position.y, rr.end.x - 1, rr.end.y - 1});
		}
		long impact = impact_tick(k);
		// The phase deadlines are impact, impact + block_ticks, and that sum + melt_ticks; the
		// cell list stays empty until _impact fills it.
		running.append(new GdDict{ {ait.akl.Fd(), k}, {ait.akl.Cb(), g}, {ait.akl.JX(), names}, {ait.akl.Jx(), rects}, {ait.akl.JV(), 0L}, {ait.akl.Jv(), impact}, {ait.akl.JW(), impact + block_ticks}, {ait.akl.Jw(), impact + block_ticks + melt_ticks}, {ait.akl.cK(), new GdArray()} });
		w.emit_public(new GdDict{ {ait.akl.cX(), ait.akl.JY()}, {ait.akl.Fd(), k}, {ait.akl.JX(), names}, {ait.akl.Jx(), info_rects}, {ait.akl.hr(), impact} });
	}

	public void _impact(GdDict a) {
		a[ait.akl.JV()] = 1L;
		double cs = w.cs;
		double dmg = F(cfg.get(ait.akl.be(), 70L));
		var cells = GdArray.Typed(VType.Vector2i);
		var rects = A(a[ait.akl.Jx()]);
		for (int i = 0; i < rects.Count; i++) {
			var r = (Rect2i)rects[i];
			long ye = r.end.y;
			for (long y = r.position.y; y < ye; y++) {
				long xe = r.end.x;
				for (long x = r.position.x; x < xe; x++) {
					var c = new Vec2i(x, y);
					// Cells that are out of bounds, already occupied or on a wall row are left
					// untouched and are not recorded.
					if (!w.nav.in_bounds(c) || w.nav.occupant(c) != 0 || w.map.is_wall_row(y)) continue;
					w.set_rubble(c, 4L);
					// The occupant value NavGrid.SNOW tags cells this system blocked; _open clears
					// only cells still holding it.
					w.nav.set_cell(c, NavGrid.SNOW, true);
					cells.append(c);
				}
			}
		}
		a[ait.akl.cK()] = cells;
		long hits = 0L;
		var kb_tier = w.knockback.tier(cfg.get(ait.akl.HT(), ait.akl.f()));
		foreach (SimUnit u in w.units) {
			if (!u.alive || u.is_air || u.garrison_id != 0) continue;
			bool inz = false;
			Vec2 fc = Vec2.ZERO;
			// The first zone rect (scaled from cells to world units by cs) that contains the unit
			// supplies the knockback origin, its centre.
			foreach (Rect2i r in A(a[ait.akl.Jx()])) {
				Rect2 wr = new Rect2(new Vec2(r.position) * cs, new Vec2(r.size) * cs);
				if (wr.has_point(u.pos)) { inz = true; fc = wr.get_center(); break; }
			}
			if (!inz) continue;
			hits += 1;
			var uc = w.nav.to_cell(u.pos);
			// If the unit now stands in a cell blocked for its team, it is moved to the nearest
			// open cell, prev_pos is set to match, and its path is cleared.
			if (w.nav.blocked_cell(w.nav_team(u), uc)) { u.pos = w.nav.cell_center(w.nav.nearest_open(w.nav_team(u), uc)); u.prev_pos = u.pos; u.clear_path(); }
			u.hp -= dmg;
			// Knockback applies only to units that survive the damage and only when the configured
			// tier is non-empty.
			if (u.hp <= 0) w.kill(u, -1, true);
			else if (!kb_tier.is_empty()) w.knockback.knock(u, fc, 1.0, kb_tier);
		}
		w.emit_public(new GdDict{ {ait.akl.cX(), ait.akl.da()}, {ait.akl.Fd(), I(a[ait.akl.Fd()])}, {ait.akl.JX(), a[ait.akl.JX()]}, {ait.akl.Jy(), hits}, {ait.akl.hY(), I(a[ait.akl.JW()])} });
	}

	public void _open(GdDict a) {
		a[ait.akl.JV()] = 2L;
		var cells = A(a[ait.akl.cK()]);
		// Cells whose occupant has changed from SNOW are left alone.
		for (int i = 0; i < cells.Count; i++) { var c = (Vec2i)cells[i]; if (w.nav.occupant(c) == NavGrid.SNOW) w.nav.clear_cell(c); }
		w.emit_public(new GdDict{ {ait.akl.cX(), ait.akl.JZ()}, {ait.akl.Fd(), I(a[ait.akl.Fd()])}, {ait.akl.JX(), a[ait.akl.JX()]} });
	}

	public void _melt(GdDict a) {
		var cells = A(a[ait.akl.cK()]);
		// Rubble is removed only where it still has value 4; update drops the event from running
		// after this call.
		for (int i = 0; i < cells.Count; i++) { var c = (Vec2i)cells[i]; if (w.rubble_at(c) == 4L) w.clear_rubble(c); }
	}

	/// <summary>
	/// One row per running event: index, inclusive rects, phase, impact tick and open tick.
	/// </summary>
	public GdArray state() {
		var rows = new GdArray();
		for (int i = 0; i < running.Count; i++) {
			var e = running[i];
			var named = new GdArray();
			var rs = A(e[ait.akl.Jx()]);
			for (int j = 0; j < rs.Count; j++) { var r = (Rect2i)rs[j]; named.append(new GdArray{r.position.x, r.position.y, r.end.x - 1, r.end.y - 1}); }
			rows.append(new GdArray{I(e[ait.akl.Fd()]), named, I(e[ait.akl.JV()]), I(e[ait.akl.Jv()]), I(e[ait.akl.JW()])});
		}
		return rows;
	}

	public void hash_into(List<double> f) {
		f.append(next_k);
		// After next_k, each running event adds its phase and its blocked-cell count.
		for (int i = 0; i < running.Count; i++) { var e = running[i]; f.append(F(e[ait.akl.JV()])); f.append((double)A(e[ait.akl.cK()]).Count); }
	}
}
}
