/*
 * Turns per-unit snapshot state into packed instance data for Godot multimesh batches. Refresh
 * culls a unit, skips redundant rewrites, and otherwise writes its motion, tint and custom data
 * into a body batch chosen by type, LOD and body, along with aura, health-bar and badge updates.
 * Units it cannot place are appended to _requests as (id, force) pairs. Positions come from
 * snapshot interpolation in Sample and Pack, and heights from Pos3Y and from WallLift over the
 * cell tables loaded by set_walls. Badges, rings and shards refill their batch from zero on each
 * call, and flush_frame uploads a batch and sets its visible count.
 */
using System;
using System.Linq;
using Godot;

namespace Quavira.Client;

public partial class UnitCore
{
	private void Refresh(U e, bool force)
	{
		int id = e.id;
		Vector2 p = e.cur;
		// Units outside the view rectangle grown by MOTION_MARGIN lose their motion instance and
		// are handled as offscreen instead.
		if (_viewOk && (p.X < _view.Position.X - MOTION_MARGIN || p.Y < _view.Position.Y - MOTION_MARGIN ||
			p.X > _view.End.X + MOTION_MARGIN || p.Y > _view.End.Y + MOTION_MARGIN))
		{
			DropMotion(e);
			Offscreen(e);
			return;
		}
		// Skips a rewrite when the instance was last packed for an earlier snapshot time between
		// t2 and tc and render time has not yet reached t2.
		if (!force && e.batch >= 0 && e.mtc != e.tc && _rt < e.t2 && e.mtc >= e.t2 && e.mtc < e.tc) return;
		bool barSame = bars_batch < 0 || WantBar(e) == e.bar;
		// With the same snapshot already packed and bar visibility unchanged, the instance is
		// rewritten at most once every 30 frames.
		if (!force && barSame && e.batch >= 0 && e.mtc == e.tc && _frame - e.mfr < 30) return;
		int state = e.state;
		double hp = e.hp;
		double facing = e.facing;
		bool still = p.DistanceSquaredTo(e.prev) < 1e-6;
		// A motionless unit with unchanged state, hp and facing skips only when the previous call
		// did not skip, so unchanged units are still rewritten on every other call.
		if (still && !force && barSame && e.mstill && e.batch >= 0 && !e.mskip &&
			state == e.mst && hp == e.mhp && facing == e.mfa)
		{
			e.mskip = true;
			e.mtc = e.tc;
			return;
		}
		e.mskip = false;
		e.mstill = still;
		e.mst = state;
		e.mhp = hp;
		e.mfa = facing;
		e.mtc = e.tc;
		e.mfr = _frame;
		int type = e.type;
		// Bits 4 to 6 of state give the phase and bits 0 to 3 the action; phase 7 is the case that
		// asks WallLift for a height.
		int phase = state >> 4 & 7;
		double y = Pos3Y(p);
		double wh = 0;
		if (_specialType[type] || phase == 7 && !WallLift(e, p, out wh) || _special.Contains(id))
		{
			// Counts the reason in _diag: slot 0 for a special type, 1 when the phase is 7,
			// otherwise 3.
			_diag[_specialType[type] ? 0 : phase == 7 ? 1 : 3]++;
			_requests.Add(id);
			_requests.Add(force ? 1 : 0);
			return;
		}
		int owner = e.owner;
		Color team = _teamCol[owner & 255];
		int action = state & 15;
		var tint = new Color(1, 1, 1, 1);
		if (e.flashUntil > _nowMs) tint = new Color(1.8f, 0.75f, 0.7f, 1);
		if (_soot.Count > 0 && _soot.TryGetValue(id, out double soot) && soot > 0)
		{
			// Soot darkens the tint, slightly warmer toward red; soot 0.5 gives d = 0.7 and a
			// multiplier of (0.7, 0.658, 0.63).
			double d = 1 - 0.6 * soot;
			tint *= new Color((float)d, (float)(d * 0.94), (float)(d * 0.9), 1);
		}
		if (owner == WINTER_OWNER && e.extra > 0 && e.extra < _markTint.Length && phase != 7)
			tint *= _markTint[e.extra];
		if (_ghost.Count > 0 && _ghost.Contains(id)) tint *= _ghostTint;
		// In phase 7 the wall height lifts the unit; otherwise it is lowered by the snow sink at
		// its position.
		double lift = phase == 7 ? wh : -SnowSink(p);
		if (phase != 7 && _storm.Count > 0 && _storm.TryGetValue(id, out double storm) && storm >= 0.01)
			lift += Math.Max(storm + Jostle(id, storm, e.tc), 0);
		double prevLift = PrevLift(e, lift);
		Color custom = Custom(e, team, action, phase, _nowMs, false, false, double.NaN, false, false);
		var at = new Vector3(p.X, (float)(y + lift), p.Y);
		double yaw = YawFromFacing(RenderFacing(e));
		int lod = FigureLod(e, at);
		// For types with several bodies, other than the peasant type, the body index comes from a
		// hash of the id, so the same unit always keeps the same body.
		int body = _bodies[type] > 1 && type != _typePeasant ? (int)(SerfHash(id, 11) % _bodies[type]) : 0;
		int bi = BatchFor(type, variant, armour, lod, body);
		// No batch exists for this combination yet, so the unit is queued as a forced request.
		if (bi < 0)
		{
			_requests.Add(id);
			_requests.Add(1);
			return;
		}
		Pack(e, at, prevLift, yaw, UNIT_SCALE);
		// Slot 0 carries the yaw wrapped to ±π plus 8 times the cross-fade code; since |yaw| stays
		// below 4, the code sits in whole multiples of 8 above it.
		_pack[0] = (float)(WrapF(yaw, -Math.PI, Math.PI) + 8.0 * XFade(e, mode, phase));
		Write(_batches[bi], id, _pack, tint, custom);
		// The new instance is written before the old batch's entry is removed, and _motionN counts
		// units that had no batch before.
		if (e.batch >= 0 && e.batch != bi) Remove(_batches[e.batch], id);
		if (e.batch < 0) _motionN++;
		e.batch = bi;
		double[] choir = type < _choir.Length ? _choir[type] : null;
		if (choir != null && choir.Length >= 4)
		{
			if (aura_batch >= 0)
			{
				// The aura is drawn only within 95 units of the camera, with slot 5 briefly
				// swapped for -choir[0] and then restored.
				if (at.DistanceSquaredTo(_cam) < 95 * 95)
				{
					float scale = _pack[5];
					_pack[5] = (float)-choir[0];
					Write(_batches[aura_batch], id, _pack, new Color(0.62f, 0.8f, 1, (float)choir[2]),
						new Color(id % 97, (float)choir[1], action == 1 ? 1 : 0, 1));
					_pack[5] = scale;
					e.aura = true;
				}
				else if (e.aura)
				{
					Remove(_batches[aura_batch], id);
					e.aura = false;
				}
			}
			if (lift <= 0 && rime_on) Rime(e, choir[3]);
		}
		double hpNow = e.hp;
		bool wantBar = WantBar(e);
		if (bars_batch >= 0)
		{
			if (wantBar)
			{
				// Bar height defaults to 2.9 above the lift; a non-NaN per-type winter or mid
				// height replaces it.
				double barH = 2.9 + lift;
				if (owner == WINTER_OWNER && !double.IsNaN(_barWinterH[type])) barH = _barWinterH[type] + lift;
				else if (!double.IsNaN(_barMidH[type])) barH = _barMidH[type] + lift;
				// The lift passed to Pack is the bar height over the previous snapshot's lift, so
				// the bar's previous position follows that lift.
				Pack(e, new Vector3(p.X, (float)(y + barH), p.Y), barH - lift + prevLift, 0, 1);
				Write(_batches[bars_batch], id, _pack, _barCol[owner & 255],
					new Color((float)hpNow, (float)_barW[type], owner == slot ? 1 : 0, 0));
				e.bar = true;
			}
			else if (e.bar)
			{
				Remove(_batches[bars_batch], id);
				e.bar = false;
			}
		}
		int flags = CombatFlags(e);
		// Bit 32 alone earns a badge only while selected, matching the masking in draw_badges; an
		// owner equal to slot also gets one while _hungry is set.
		bool badge = (flags & ~32) != 0 || flags != 0 && _selected.Contains(id) || owner == slot && _hungry;
		if (badge != e.badge) set_badge(id, badge);
	}

	public void set_walls(double cellSize,
		int[] cells, double[] top, double[] bas, double[] scale, byte[] lift,
		int[] crownCells, double[] crowns)
	{
		// cells holds x,y pairs, two entries per wall entry, and each wall entry stores top, base,
		// scale and whether the lift byte is nonzero.
		_cell = cellSize;
		_gar.Clear();
		for (int gi = 0; gi < top.Length; gi++)
		{
			_gar[CellKey(cells[2 * gi], cells[2 * gi + 1])] =
				(top[gi], bas[gi], scale[gi], lift[gi] != 0);
		}
		_crowns.Clear();
		for (int gi = 0; gi < crowns.Length; gi++)
		{
			_crowns[CellKey(crownCells[2 * gi], crownCells[2 * gi + 1])] = crowns[gi];
		}
	}

	private bool WallLift(U e, Vector2 p, out double lift)
	{
		// Cell coordinates are the position divided by _cell, truncated toward zero.
		long key = CellKey((long)(p.X / _cell), (long)(p.Y / _cell));
		_gar.TryGetValue(key, out var gar);
		lift = 0;
		bool atGar = _gar.ContainsKey(key);
		// A cell flagged by a nonzero lift byte returns false with lift 0, so callers treat the
		// unit as unplaceable here.
		if (atGar && gar.Item4) return false;
		int enter = e.extra;
		// With extra at 0 or below, the lift is the wall top, or 4 when the cell has no wall
		// entry.
		if (enter <= 0)
		{
			lift = atGar ? gar.Item1 : 4;
			return true;
		}
		double floor;
		if (_crowns.TryGetValue(key, out double crown))
		{
			floor = crown - HeightAt(p);
		}
		else
		{
			floor = atGar ? gar.Item2 : 0;
		}
		// Otherwise extra counts eighths of the scale above the floor; extra 4, scale 2 and base 1
		// give 4 / 8 × 2 + 1 = 2.
		lift = enter / 8.0 * (atGar ? gar.Item3 : 1) + floor;
		return true;
	}


	public void set_badge_colors(Color[] c)
	{
		// Copies only as many colours as both arrays hold; the rest of _badgeCol is left as it
		// was.
		Array.Copy(c, _badgeCol, Math.Min(c.Length, _badgeCol.Length));
	}


	public int[] draw_badges()
	{
		_tmpIds.Clear();
		// Without a badge batch nothing is drawn and no ids are returned.
		if (badge_batch < 0) return Array.Empty<int>();
		var b = _batches[badge_batch];
		b.n = 0;
		Span<int> bits = stackalloc int[8];
		foreach (int id in _badges)
		{
			if (!_u.TryGetValue(id, out var e) || !e.alive) continue;
			bool sel = _selected.Contains(id);
			int f = CombatFlags(e);
			if (!sel) f &= ~32;
			// A unit with no other flags, whose owner equals slot, shows the flag-64 badge while
			// _hungry is set.
			if (f == 0 && e.owner == slot && _hungry) f = 64;
			if (f == 0) continue;
			var p = Sample(e, _rtNow);
			double wh = 0;
			// Phase-7 units without a wall height are returned to the caller instead of drawn.
			if ((e.state >> 4 & 7) == 7 && !WallLift(e, p, out wh)) { _tmpIds.Add(id); continue; }
			var at = new Vector3(p.X, (float)(Pos3Y(p) + 3.35 + wh), p.Y);
			if (at.DistanceSquaredTo(_cam) > 110 * 110) continue;
			int n = 0;
			// The two low flag bits plus bit 256 (as 4) give fire from 0 to 7; values above 3 draw
			// kind 3 and pass fire minus 3 as the extra value, so fire 5 passes 2.
			int fire = (f & 3) | ((f & 256) != 0 ? 4 : 0);
			int wounded = Math.Max(fire - 3, 0);
			if (fire > 0) bits[n++] = Math.Min(fire, 3);
			if ((f & 4) != 0) bits[n++] = 4;
			if ((f & 8) != 0) bits[n++] = 5;
			if ((f & 16) != 0) bits[n++] = 6;
			if ((f & 32) != 0 && e.owner == slot) bits[n++] = 7;
			if ((f & 64) != 0) bits[n++] = 8;
			if ((f & 128) != 0) bits[n++] = 9;
			// Badges are centred on the unit 0.54 apart; three badges sit at -0.54, 0 and 0.54.
			double x0 = -0.27 * (n - 1);
			for (int k = 0; k < n; k++)
			{
				int kind = bits[k];
				// Kinds 1 to 3 share colour slot 1.
				var col = _badgeCol[kind <= 3 ? 1 : kind];
				PutFrame(b, at, col,
					new Color(kind, (float)(x0 + 0.54 * k), kind <= 3 ? wounded : 0, 0));
			}
		}
		return _tmpIds.ToArray();
	}


	public void set_ring_radii(double[] radii, double terrainCs)
	{
		_ringR = radii;
		// Half the terrain cell size is the offset used to sample heights for the ring's slope
		// normal.
		_tcsHalf = terrainCs * 0.5;
	}


	public int[] draw_rings(Color col)
	{
		_tmpIds.Clear();
		// Without a ring batch every selected id is returned to the caller.
		if (ring_batch < 0) return _selected.ToArray();
		var b = _batches[ring_batch];
		b.n = 0;
		foreach (int id in _selected)
		{
			// Ids failing any of these checks are returned for the caller to handle; units outside
			// the view grown by 14 are skipped without being returned.
			if (!_u.TryGetValue(id, out var e) || !e.alive ||
				e.kind != 0 || e.batch < 0 || _forced.Contains(id) || _special.Contains(id) ||
				e.type >= _ringR.Length || double.IsNaN(_ringR[e.type]) ||
				e.owner == slot && (CombatFlags(e) & 4) != 0) { _tmpIds.Add(id); continue; }
			var p = e.cur;
			if (_viewOk && (p.X < _view.Position.X - 14 || p.Y < _view.Position.Y - 14 ||
				p.X > _view.End.X + 14 || p.Y > _view.End.Y + 14)) continue;
			var ipos = Sample(e, _rtNow);
			double wh = 0;
			if ((e.state >> 4 & 7) == 7 && !WallLift(e, ipos, out wh)) { _tmpIds.Add(id); continue; }
			double r = _ringR[e.type];
			var at = new Vector3(ipos.X, (float)(Pos3Y(ipos) + 0.12 + wh), ipos.Y);
			// the ring conforms to the slope so it reads as standing flat
			var p3 = new Vector2(at.X, at.Z);
			double k = _tcsHalf;
			// Central differences of terrain height across one terrain cell give the surface
			// normal.
			var nrm = new Vector3(
				(float)(HeightAt(p3 - new Vector2((float)k, 0)) - HeightAt(p3 + new Vector2((float)k, 0))),
				(float)(2 * k),
				(float)(HeightAt(p3 - new Vector2(0, (float)k)) - HeightAt(p3 + new Vector2(0, (float)k)))).Normalized();
			Basis bb;
			// Nearly flat ground, with a normal Y above 0.995, keeps the ring axis-aligned;
			// otherwise it is tilted onto the normal and raised by (1 - Y) × r × 0.6, so Y 0.9 and
			// r 2 raise it by 0.12.
			if (nrm.Y > 0.995f) bb = Basis.FromScale(new Vector3((float)r, 1, (float)r));
			else
			{
				bb = new Basis(new Quaternion(Vector3.Up, nrm)) * Basis.FromScale(new Vector3((float)r, 1, (float)r));
				at += new Vector3(0, (float)((1 - nrm.Y) * r * 0.6), 0);
			}
			PutXform(b, bb, at, col, new Color(0, 0, 0, 0));
		}
		return _tmpIds.ToArray();
	}

	private static void PutXform(Batch bt, Basis b, Vector3 at, Color col, Color custom)
	{
		// Writes twelve transform floats row by row with the origin in slots 3, 7 and 11, then
		// four colour and four custom floats, matching Godot's multimesh layout with colour and
		// custom data; the buffer grows when full.
		if (bt.n >= bt.cap) Grow(bt, bt.n + 1);
		int i = bt.n++ * STRIDE;
		var f = bt.buf;
		f[i + 0] = b.X.X; f[i + 1] = b.Y.X; f[i + 2] = b.Z.X; f[i + 3] = at.X;
		f[i + 4] = b.X.Y; f[i + 5] = b.Y.Y; f[i + 6] = b.Z.Y; f[i + 7] = at.Y;
		f[i + 8] = b.X.Z; f[i + 9] = b.Y.Z; f[i + 10] = b.Z.Z; f[i + 11] = at.Z;
		f[i + 12] = col.R; f[i + 13] = col.G; f[i + 14] = col.B; f[i + 15] = col.A;
		f[i + 16] = custom.R; f[i + 17] = custom.G; f[i + 18] = custom.B; f[i + 19] = custom.A;
	}


	private static void PutFrame(Batch b, Vector3 at, Color col, Color custom)
	{
		if (b.n >= b.cap) Grow(b, b.n + 1);
		int i = b.n++ * STRIDE;
		var f = b.buf;
		// The same layout with an identity basis, so only position, colour and custom data vary.
		f[i + 0] = 1; f[i + 1] = 0; f[i + 2] = 0; f[i + 3] = at.X;
		f[i + 4] = 0; f[i + 5] = 1; f[i + 6] = 0; f[i + 7] = at.Y;
		f[i + 8] = -0f; f[i + 9] = 0; f[i + 10] = 1f; f[i + 11] = at.Z;
		f[i + 12] = col.R; f[i + 13] = col.G; f[i + 14] = col.B; f[i + 15] = col.A;
		f[i + 16] = custom.R; f[i + 17] = custom.G; f[i + 18] = custom.B; f[i + 19] = custom.A;
	}


	public int flush_frame(int b)
	{
		var batch = _batches[b];
		// The buffer is uploaded only when it has instances, but the visible count is always set,
		// so an empty batch hides every instance.
		if (batch.cap > 0 && batch.n > 0)
			RenderingServer.MultimeshSetBuffer(batch.mm.GetRid(), batch.buf);
		batch.mm.VisibleInstanceCount = batch.n;
		return batch.n;
	}

	// Position at render time rt: extrapolated past the newest snapshot for at most one
	// snapshot interval, otherwise interpolated along the last two segments.
	private Vector2 Sample(U e, double rt)
	{
		Vector2 cur = e.cur;
		double tc = e.tc;
		double tp = e.tp;
		Vector2 prev = e.prev;
		if (rt >= tc)
		{
			// Example: prev (0,0) at tp 10, cur (2,0) at tc 12 and rt 13 give ahead 1 (when
			// snapshot_interval is at least 1) and (3,0).
			if (tp >= tc || prev == cur) return cur;
			double ahead = Math.Min(rt - tc, snapshot_interval);
			return cur + (cur - prev) * (float)(ahead / (tc - tp));
		}
		if (rt >= tp)
		{
			if (!(tc > tp)) return cur;
			return prev.Lerp(cur, (float)((rt - tp) / (tc - tp)));
		}
		// Before tp it interpolates the older segment from p2 at t2, and before t2 it holds p2.
		double t2 = e.t2;
		if (t2 < tp && rt >= t2)
			return e.p2.Lerp(prev, (float)((rt - t2) / (tp - t2)));
		return e.p2;
	}

	private double Pos3Y(Vector2 p)
	{
		double h = HeightAt(p);
		if (_renderer == null) return h;
		// At or above SURFACE_CHECK only stone bridges count; the renderer's answer is cached in
		// _hasStone, with -1 meaning not yet asked.
		if (h >= SURFACE_CHECK)
		{
			if (_hasStone < 0) _hasStone = _renderer.Call("has_stone_bridge").AsBool() ? 1 : 0;
			if (_hasStone == 0) return h;
			long sx = (long)Math.Floor(p.X / _cell);
			long sy = (long)Math.Floor(p.Y / _cell);
			long sk = CellKey(sx, sy);
			if (!_stoneSurf.TryGetValue(sk, out double sf))
				_stoneSurf[sk] = sf = _renderer.Call("stone_floor", new Vector2I((int)sx, (int)sy)).AsDouble();
			return Math.Max(h, sf);
		}
		long cx = (long)Math.Floor(p.X / _cell);
		long cy = (long)Math.Floor(p.Y / _cell);
		long key = CellKey(cx, cy);
		// Bridge and stone floor heights are cached per cell, so the renderer is asked once per
		// cell.
		if (!_surface.TryGetValue(key, out double bf))
			_surface[key] = bf = _renderer.Call("bridge_floor", new Vector2I((int)cx, (int)cy)).AsDouble();
		// The ice floor grid is read from the renderer only while _floorsFrame is false.
		if (!_floorsFrame)
		{
			_floorsFrame = true;
			GodotObject iceView = _renderer.Get("ice_view").AsGodotObject();
			if (iceView != null)
			{
				_floors = iceView.Get("floors").AsFloat32Array();
				GodotObject cw = _renderer.Get("cw").AsGodotObject();
				GodotObject map = cw == null ? null : cw.Get("map").AsGodotObject();
				_floorsW = map != null ? map.Get("width").AsInt32() : 0;
				_floorsH = _floorsW > 0 ? _floors.Length / _floorsW : 0;
			}
			else
			{
				_floors = Array.Empty<float>();
			}
		}
		if (_floors.Length == 0) return Math.Max(h, bf);
		// Ice floors are sampled bilinearly with samples at cell centres, hence the 0.5 offset;
		// the result is the highest of terrain, bridge and ice floor.
		double fx = p.X / _cell - 0.5;
		double fz = p.Y / _cell - 0.5;
		int x0 = (int)Math.Floor(fx);
		int z0 = (int)Math.Floor(fz);
		double tx = fx - x0;
		double tz = fz - z0;
		double a = FloorAt(x0, z0) + (FloorAt(x0 + 1, z0) - FloorAt(x0, z0)) * tx;
		double b = FloorAt(x0, z0 + 1) + (FloorAt(x0 + 1, z0 + 1) - FloorAt(x0, z0 + 1)) * tx;
		return Math.Max(h, Math.Max(bf, a + (b - a) * tz));
	}

	private double FloorAt(int x, int z)
	{
		if (x >= 0 && z >= 0 && x < _floorsW && z < _floorsH) return _floors[z * _floorsW + x];
		// Cells outside the grid count as ICE_TOP.
		return ICE_TOP;
	}

	public static long SerfHash(long id, long salt)
	{
		// Two rounds of xor-shift and multiply on a 32-bit value; the final mask keeps 31 bits, so
		// the result is never negative and is fixed for a given id and salt.
		long x = (id * 2654435761L + salt * 40503L + 2654435769L) & 0xffffffffL;
		x = ((x ^ (x >> 16)) * 0x45d9f3bL) & 0xffffffffL;
		x = ((x ^ (x >> 16)) * 0x45d9f3bL) & 0xffffffffL;
		return (x ^ (x >> 16)) & 0x7fffffffL;
	}

	public long[] diag()
	{
		// Returns the live counter array itself, so callers see later increments.
		return _diag;
	}

	public static bool BarVisible(int mode, bool selected, bool hovered, bool showAll,
		bool boss, bool combat, bool building, double hp)
	{
		// Boss, selected, hovered or show-all always show the bar, and mode 2 shows every bar;
		// mode 1 adds bars in combat and buildings below BAR_LOW_BUILDING.
		return boss || selected || hovered || showAll || mode == 2 ||
			mode == 1 && (combat || building && hp < BAR_LOW_BUILDING);
	}

	public bool bar_visible(int mode, bool selected, bool hovered, bool showAll,
		bool boss, bool combat, bool building, double hp)
	{
		return BarVisible(mode, selected, hovered, showAll, boss, combat, building, hp);
	}

	private bool WantBar(U e)
	{
		// Action 2 stamps barT, so the unit counts as in combat for 5000 ms after its last
		// action-2 state.
		if ((e.state & 15) == 2) e.barT = _nowMs;
		return BarVisible(_healthMode, _selected.Contains(e.id), false, _showAll,
			_isBoss[e.type], _nowMs - e.barT < 5000, false, e.hp);
	}

	private int BatchFor(int type, int variant, int armour, int lod, int body)
	{
		// lod is capped at the type's last LOD; above LOD 0 armour is dropped and bodies collapse
		// to 0 or 4.
		lod = Math.Min(lod, _lods[type] - 1);
		if (lod > 0)
		{
			armour = -1;
			if (body > 0) body = body < 4 ? 0 : 4;
		}
		// Packs lod in 2 bits, body in 3, armour + 1 in 4 and variant + 1 in 6 above the unit
		// index, giving one cache key per combination.
		long code = (((_unitIdx[type] * 64L + variant + 1) * 16L + armour + 1) * 8L + (body & 7)) * 4L + lod;
		if (_batchOfCode.TryGetValue(code, out int b)) return b;
		if (_renderer == null) return -1;
		b = _renderer.Call("motion_batch_index", type, variant, armour, lod, body).AsInt32();
		// Only found batches are cached, so a missing one is asked again on the next call.
		if (b >= 0) _batchOfCode[code] = b;
		return b;
	}

	// Lift of the previous snapshot, held while the newest snapshot stays the same.
	private double PrevLift(U e, double lift)
	{
		double tc = e.tc;
		if (!e.hasLt || e.ltTc != tc)
		{
			double pl = lift;
			// When a new snapshot arrives and the recorded lift belonged to the snapshot that is
			// now tp, that lift becomes the previous lift; otherwise it matches the current one.
			if (e.hasLt && e.ltTc == e.tp) pl = e.ltLift;
			e.hasLt = true;
			e.ltTc = tc;
			e.ltLift = lift;
			e.ltPl = pl;
		}
		else
		{
			e.ltLift = lift;
		}
		return e.ltPl;
	}

	// Packs a unit's motion into the first twelve floats of _pack.
	private void Pack(U e, Vector3 at, double lift, double yaw, double scale)
	{
		Vector2 cur = e.cur;
		Vector2 prev = e.prev;
		Vector2 from = e.p2;
		double tc = e.tc;
		double tp = e.tp;
		double t2 = e.t2;
		long dCur = RoundI(tc - tp);
		long dPrev = RoundI(tp - t2);
		// Snapshot gaps, rounded, must be 1 to 63 to fit 6 bits; a bad current gap also clears the
		// previous one.
		if (dCur <= 0 || dCur > 63)
		{
			dCur = 0;
			dPrev = 0;
		}
		if (dPrev <= 0 || dPrev > 63)
		{
			dPrev = 0;
		}
		else if (_rt < t2 && e.t3 < t2)
		{
			double k = Math.Max(Math.Floor(_rt), e.t3);
			from = e.p3.Lerp(from, (float)((k - e.t3) / (t2 - e.t3)));
			dPrev = RoundI(tp - k);
			if (dPrev > 63) dPrev = 0;
		}
		// seek stores rt - tc in eighths offset by 64, clamped to 10 bits, so rt equal to tc gives
		// 512.
		long seek = Math.Clamp(RoundI((_rt - tc + 64) * 8), 0L, 1023L);
		float[] f = _pack;
		f[0] = (float)yaw;
		f[1] = (float)((double)prev.X - cur.X);
		f[2] = (float)((double)prev.Y - cur.Y);
		f[3] = at.X;
		f[4] = dCur > 0 ? (float)(Pos3Y(prev) + lift - at.Y) : 0f;
		f[5] = (float)-scale;
		f[6] = (float)((double)from.X - cur.X);
		f[7] = at.Y;
		f[8] = (float)((double)from.Y - cur.Y);
		f[9] = (float)tc;
		// dCur, dPrev and seek fill 6, 6 and 10 bits, at most 2^22, so the sum stays exact in a
		// float.
		f[10] = dCur + 64L * dPrev + 4096L * seek;
		f[11] = at.Z;
	}

	// Cross-fade code from the previous animation mode into the current one.
	private int XFade(U e, int md, int carry)
	{
		if (e.xMd != md)
		{
			// Mode 9 on either side, or an unknown previous mode, disables the fade by setting xT
			// to -1e9.
			bool fade = e.xMd >= 0 && e.xMd != 9 && md != 9;
			e.xPm = e.xMd;
			e.xMd = md;
			e.xT = !fade ? -1e9
				: e.xPm == 0 && md == 1 && e.cur.DistanceSquaredTo(e.prev) > 1e-6 ? e.tp : e.tc;
		}
		double age = Math.Round(e.tc - e.xT);
		// Only fades up to 6 snapshot units old produce a code; 0 means no fade.
		if (age < 0 || age > 6 || e.xPm < 0 || e.xPm > 15) return 0;
		double ph = 0;
		if (e.xPm == 1)
			ph = Math.Max(GaitPhase(e, carry > 0 && carry != 7 ? carry : 0), 0);
		else if (e.xPm == 2 && e.hasAtk)
			ph = FPosMod((_nowMs - e.atkT0) / (_period[e.type] * 1000.0), 1.0);
		int step = Math.Clamp((int)Math.Floor(ph * 32), 0, 31);
		// Example: previous mode 1, age 2 and step 10 give 1 + 1 + 32 + 1280 = 1314.
		return 1 + e.xPm + 16 * (int)age + 128 * step;
	}

	public static double YawFromFacing(double f)
	{
		// Facing 0 gives a yaw of -π/2.
		return Math.Atan2(-Math.Cos(f), -Math.Sin(f));
	}

	// Velocity of the segment at rt, zero once rt is more than a snapshot past tc.
	private Vector2 SegVel(U e, double rt)
	{
		double tc = e.tc;
		double tp = e.tp;
		if (rt > tc + snapshot_interval) return Vector2.Zero;
		if (rt >= tp)
		{
			if (!(tc > tp)) return Vector2.Zero;
			// The segment delta is scaled by tick_rate over its length in snapshot time.
			return (e.cur - e.prev) * (float)(tick_rate / (tc - tp));
		}
		double t2 = e.t2;
		if (!(tp > t2)) return Vector2.Zero;
		return (e.prev - e.p2) * (float)(tick_rate / (tp - t2));
	}

	private double RenderFacing(U e)
	{
		double facing = e.facing;
		Vector2 vel = SegVel(e, _rtNow);
		bool moving = vel.LengthSquared() > 0.8 * 0.8;
		// Above 0.8 speed the unit faces its direction of travel instead of its reported facing.
		if (moving) facing = vel.Angle();
		long nowUs = _nowUs;
		e.turn = false;
		// The eased facing restarts at the target on first use, or for an unbatched unit not
		// updated for 0.5 s.
		if (!e.hasVf || e.batch < 0 && nowUs - e.vfUs > 500000)
		{
			e.hasVf = true;
			e.vf = facing;
			e.vfUs = nowUs;
			return facing;
		}
		double dt = (nowUs - e.vfUs) / 1e6;
		if (e.batch >= 0) dt = Math.Min(dt, Math.Clamp(_frameDt, 0.001, 0.05));
		double vf = e.vf;
		if (dt <= 0) return vf;
		// eased turn toward the facing, capped at 9 rad/s
		double step = Math.Clamp(WrapF(facing - vf, -Math.PI, Math.PI) * (1 - Math.Exp(-dt * 14)),
			-9 * dt, 9 * dt);
		vf = WrapF(vf + step, -Math.PI, Math.PI);
		e.vf = vf;
		e.vfUs = nowUs;
		// turn marks a batched unit that is standing but still rotating toward its facing by more
		// than 0.005 rad.
		e.turn = e.batch >= 0 && !moving && Math.Abs(WrapF(facing - vf, -Math.PI, Math.PI)) > 0.005;
		return vf;
	}

	private int FigureLod(U e, Vector3 at)
	{
		int lod = UnitLod(at.DistanceSquaredTo(_cam), _figH[e.type], e.ul);
		e.ul = lod;
		return lod;
	}

	private int UnitLod(double d2, double h, int prev)
	{
		// LOD distance thresholds scale with the figure height squared.
		Vector2 t = _lodD2 * (float)(h * h);
		int lod = d2 < t.X ? 0 : d2 < t.Y ? 1 : 2;
		if (prev >= 0 && prev != lod)
		{
			// hysteresis keeps bodies from flicking at a boundary
			double hyst = 1.1664;
			int hi = d2 < t.X * hyst ? 0 : d2 < t.Y * hyst ? 1 : 2;
			int lo = d2 * hyst < t.X ? 0 : d2 * hyst < t.Y ? 1 : 2;
			if (prev >= hi && prev <= lo) return prev;
		}
		return lod;
	}

	public void shards_setup(int batch, int max)
	{
		_shardBatch = batch;
		_shardMax = max;
	}

	public void shard_add(Vector3 p, Vector3 v, Vector3 axis, double spin,
		double ground, double s, long t0, long end)
	{
		// At capacity the oldest shard is dropped before the new one is added.
		if (_shards.Count >= _shardMax && _shards.Count > 0) _shards.RemoveAt(0);
		_shards.Add(new Shard { p = p, v = v, axis = axis, spin = spin, ground = ground, s = s, t0 = t0, end = end });
	}

	public int shard_count()
	{
		return _shards.Count;
	}

	public int shards_draw(long now)
	{
		if (_shardBatch < 0) return 0;
		// seconds, clamped so a hitched frame doesn't fling them
		double dt = Math.Clamp((now - _shardT) * 0.001, 0, 0.1);
		_shardT = now;
		var b = _batches[_shardBatch];
		b.slotOf.Clear();
		b.n = 0;
		int k = 0;
		// Expired shards are compacted out in place while the live ones are stepped and written.
		for (int i = 0; i < _shards.Count; i++)
		{
			var s = _shards[i];
			if (now >= s.end) continue;
			_shards[k++] = s;
			if (!s.rest)
			{
				// Gravity is 14 per second squared; on hitting the ground, horizontal speed keeps
				// 35% and the bounce reverses a quarter of vertical speed, and a shard rests once
				// its speed is below 2.
				s.v.Y = (float)(s.v.Y - 14 * dt);
				s.p += s.v * (float)dt;
				if (s.p.Y <= s.ground)
				{
					s.p.Y = (float)s.ground;
					if (s.v.LengthSquared() < 4f) s.rest = true;
					s.v = new Vector3((float)(s.v.X * 0.35), (float)(-s.v.Y * 0.25), (float)(s.v.Z * 0.35));
				}
			}
			double age = (now - s.t0) * 0.001;
			// the last two seconds scale down
			double fade = Math.Clamp((s.end - now) / 2000.0, 0, 1);
			// Spin stops growing after 1.2 s of age.
			var basis = new Basis(s.axis, (float)(s.spin * Math.Min(age, 1.2))).Scaled(Vector3.One * (float)(s.s * fade));
			WriteFrame(b, basis, s.p, Colors.White, new Color(0, 0, 0, 0));
		}
		if (k < _shards.Count) _shards.RemoveRange(k, _shards.Count - k);
		return flush_frame(_shardBatch);
	}
}
