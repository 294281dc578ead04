/*
 * Turns decoded snapshots into per-unit records and derives per-snapshot move cues and audio
 * events from them. apply adds, updates and retires units, and PushSample keeps a short position
 * history for each one. MovesOnSnapshot then rebuilds a 4-unit spatial grid, and Scan, ScanNear,
 * Soldier, RushCry and Wave query that grid to set charges and emotes and to raise events.
 * audio_take drains the sounds gathered since its last call into one flat array. apply and the
 * move logic read the per-type tables that setup_types fills and the team table that setup_owners
 * fills.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Quavira.Client;

public partial class UnitCore : RefCounted
{
	/// <summary>
	/// Run once per applied snapshot. BuildGrid has to come first because every later scan reads
	/// the flattened grid, and _contacts and _rushNew fill during the loop and are consumed after
	/// it.
	/// </summary>
	private void MovesOnSnapshot(long now)
	{
		_snap++;
		BuildGrid();
		_contacts.Clear();
		// Units whose id parity matches dSnap do their costly scans on this snapshot and the rest
		// do theirs on the next, so each unit rescans every second snapshot.
		long dSnap = _snap & 1L;
		foreach (var e in _order)
		{
			if (e.kind != 0)
				continue;
			int info = _info[e.type];
			if (info == 0)
				continue;
			// The low four bits of state hold the action code that the branches below compare
			// against.
			int st = e.state & 15;
			int myTeam = TeamOf(e.owner);
			var cur = e.cur;
			int selfId = e.id;
			// A charging unit in state 2 becomes a contact for Wave. Mask 1025 tests info bits 1
			// and 1024 together.
			if (st == 2 && (info & 4) != 0)
			{
				if (e.charge > 0 && (info & 1025) != 0)
					_contacts.Add(e);
				// Refresh the remembered nearest foe on this unit's parity turn, or at once if it
				// has none yet.
				if ((selfId & 1) == dSnap || !_foe.ContainsKey(selfId))
				{
					ScanNear(cur, myTeam, 3.5, selfId, false);
					if (_nearId >= 0) _foe[selfId] = _nearId;
					else _foe.Remove(selfId);
				}
			}
			else if (_foe.Count > 0)
				_foe.Remove(selfId);
			if ((info & 1) != 0)
			{
				if (st != 1)
					e.charge = 0;
				else if ((selfId & 1) == dSnap)
				{
					// Charge needs a foe within CHARGE_DIST and at least 0.02 units of movement
					// since the previous sample, because 0.0004 is that distance squared.
					ScanNear(cur, myTeam, CHARGE_DIST, selfId, false);
					if (_nearId >= 0 && cur.DistanceSquaredTo(e.prev) > 0.0004)
					{
						var dist = Math.Sqrt(_nearD2);
						// For example, a foe 6 units away fails the < 5 test and passes the < 7.5
						// test, so charge is 2.
						e.charge = dist < 5.0 ? 3 : dist < 7.5 ? 2 : 1;
					}
					else e.charge = 0;
				}
				if ((info & INF_RUSH) != 0)
				{
					bool storm = st == 1 && e.charge > 0 && ChoirStorming(e);
					// A unit goes into _rushNew only on the snapshot where run flips from false to
					// true, so a continuing storm raises no new cry.
					if (storm && !e.run) _rushNew.Add(e);
					e.run = storm;
				}
			}
			else if ((info & INF_RUSH) != 0 && st != 2)
			{
				// Rush types without info bit 1 take their charge from combat flag 32 while in
				// state 1. A new rush is queued only when the charge was 0 before.
				if (st == 1 && (CombatFlags(e) & 32) != 0)
				{
					if (e.charge == 0)
						_rushNew.Add(e);
					e.charge = 3;
				}
				else e.charge = 0;
			}
			if ((info & 2) != 0 && (selfId & 1) == dSnap)
				Soldier(e, info, st, myTeam, now);
		}
		Expire(now);
		if (_rushNew.Count > 0) RushCry(now);
		if (_contacts.Count > 0) Wave(now);

	}

	bool ChoirStorming(U e)
	{
		var v = e.type < _rushV.Length ? _rushV[e.type] : 0d;
		var ticksApart = e.tc - e.tp;
		// Speed is distance per tick times tick_rate, and CHARGE_DIST stands in as the multiplier
		// when tick_rate is not positive. For example, 1.0 unit over 2 ticks at rate 20 is 10,
		// which storms when _rushV for the type is below 10. Types beyond _rushV, or with 0, never
		// storm.
		return v > 0 && ticksApart > 0 && e.cur.DistanceTo(e.prev) * (tick_rate > 0 ? tick_rate : CHARGE_DIST) / ticksApart > v;
	}

	void RushCry(long now)
	{
		// Forget cries older than 5000 in the units of now.
		_cries.RemoveAll(c => now - c.Item2 > 5000);
		_groups.Clear();
		_rushTypes.Clear();
		foreach (var e in _rushNew)
		{
			// Greedy clustering: a unit joins the first group whose running centroid lies within
			// 12 of it, otherwise it opens a new group. The result therefore depends on list
			// order. _rushTypes gains one entry only per new group, so it stays index-aligned with
			// _groups and records each group's first type.
			int gi = -1;
			for (int i = 0; i < _groups.Count; i++)
				if ((_groups[i].Item1 / (float)_groups[i].Item2).DistanceTo(e.cur) < 12.0) { gi = i; break; }
			if (gi < 0) { _groups.Add((e.cur, 1)); _rushTypes.Add(e.type); continue; }
			_groups[gi] = (_groups[gi].Item1 + e.cur, _groups[gi].Item2 + 1);
		}
		_rushNew.Clear();
		for (int g = 0; g < _groups.Count; g++)
		{
			var at = _groups[g].Item1 / (float)_groups[g].Item2;
			bool fresh = true;
			foreach (var c in _cries)
				if (c.Item1.DistanceTo(at) < WAVE_GAP_DIST) { fresh = false; break; }
			if (!fresh) continue;
			int n = 0;
			foreach (var u in _order)
				if (u.charge > 0 || u.run)
					if (u.kind == 0 && (_info[u.type] & INF_RUSH) != 0 && u.cur.DistanceTo(at) < 12.0)
						n++;
			// The count covers every charging or running rush unit near the centroid, is never
			// below the group's own size, and is capped at 40 in the event.
			n = Math.Max(n, _groups[g].Item2);
			_cries.Add((at, now));
			rushes++;
			Event(6, at, Math.Min(n, 40), _rushTypes[g], 0, 0, 0);
		}
	}


	void Soldier(U e, int bits, int act, int team, long now)
	{
		int emo = e.hasEmote ? (int)(e.emote & 7) : 0;
		// Emote codes 3, 6 and 7 are the timed ones that Expire clears, so Soldier leaves them
		// alone.
		if (emo == 3 || emo == 6 || emo == 7) return;
		var pos = e.cur;
		int want = 0;
		// A unit without a combat stamp is given -100000, which places it far outside the 5000
		// window.
		if (now - (e.hasCombat ? e.combat : -100000L) < 5000)
		{
			Scan(pos, team, 8.0, e.id, 0, -1);
			int sf = CombatFlags(e);
			// Code 4 fires when foes are near and the unit is weak, flagged with 8, or heavily
			// outnumbered. For example, 6 foes against 1 friend gives 6 >= 3*(1+1), so it fires.
			if (_foesN > 0 && (e.hp < 0.25 || (sf & 8) != 0 || (_foesN >= 4 && _foesN >= 3 * (_friendsN + 1))))
				want = 4;
		}
		// Code 5 applies only to idle units with info bit 16 and a foe within 12 that is closing
		// in.
		if (want == 0 && (bits & 16) != 0 && act == 0)
		{
			ScanNear(pos, team, 12.0, e.id, true);
			if (_closing) want = 5;
		}
		// Emotes pack as now*8 + code, with the code in the low 3 bits and the stamp above them.
		// An unchanged want keeps the existing stamp.
		if (want == 0 && emo != 0) EraseEmote(e);
		else if (want != 0 && emo != want) SetEmote(e, now * 8 + want);
	}

	void Expire(long now)
	{
		// When no emote is active the whole method returns here, so the charge and map pruning
		// below run only while at least one emote exists.
		if (_emoteN <= 0) return;
		foreach (var u in _u.Values)
			if (u.hasEmote)
			{
				long e = u.emote;
				int code = (int)(e & 7);
				// The low 3 bits are the code and the rest is the time it was set, following the
				// packing used by SetEmote callers.
				long age = now - (e >> 3);
				if (code == 3 && age > CHEER_MS || code == 6 && age > RECOIL_MS
					|| (!u.alive || (code == 7 && age > SurgeMs(u.sub))))
				{ EraseEmote(u); u.sub = 0; }
			}
		foreach (var u in _u.Values) if (!u.alive) u.charge = 0;
		// Every 16th snapshot, drop _foe keys whose unit is gone or dead. Ids are collected first
		// because a dictionary cannot change while it is being enumerated.
		if ((_snap & 15) == 0)
		{
			_tmpIds.Clear(); foreach (var k in _foe.Keys) if (!_u.TryGetValue(k, out var f) || !f.alive) _tmpIds.Add(k);
			foreach (var k in _tmpIds) _foe.Remove(k);
		}
		// _hitter is pruned on the same 16-snapshot beat, but only once it holds more than 64
		// entries.
		if (_hitter.Count > 64 && (_snap & 15) == 0)
		{
			_tmpIds.Clear(); foreach (var k in _hitter.Keys) if (!_u.TryGetValue(k, out var h) || !h.alive) _tmpIds.Add(k);
			foreach (var k in _tmpIds) _hitter.Remove(k);
		}
	}

	void Wave(long now)
	{
		_impacts.RemoveAll(im => now - im.Item2 > WAVE_GAP_MS);

		_groups.Clear();

		foreach (var c in _contacts)
		{
			var cp = c.cur; int myTeam = TeamOf(c.owner);
			// Only foes with info bit 8 within 3.5 count. The nearest one gets the code-6 emote if
			// it is in state 0 or 2 and does not already show that emote.
			Scan(cp, myTeam, 3.5, c.id, 8);
			if (_nearId >= 0 && _u.TryGetValue(_nearId, out var sldr))
			{
				int myState = sldr.state & 15;
				long cur = sldr.hasEmote ? sldr.emote : -1;
				if (myState == 0 || myState == 2)
					if (cur < 0 || (cur & 7) != 6) SetEmote(sldr, now * 8 + 6);
			}
			// Clearing the charge means this contact is neither counted in the group tally below
			// nor collected again next snapshot until it recharges.
			c.charge = 0;
			int gi = -1;
			for (int i = 0; i < _groups.Count; i++)
				if ((_groups[i].Item1 / (float)_groups[i].Item2).DistanceTo(cp) < 12.0) { gi = i; break; }
			if (gi < 0) _groups.Add((cp, 1)); else _groups[gi] = (_groups[gi].Item1 + cp, _groups[gi].Item2 + 1);
		}
		foreach (var g in _groups)
		{
			var at = g.Item1 / (float)g.Item2; bool fresh = true;
			foreach (var im in _impacts) if (im.Item1.DistanceTo(at) < WAVE_GAP_DIST) { fresh = false; break; }
			if (!fresh) continue;
			int n = g.Item2;
			foreach (var u in _order)
				if (u.charge > 0 && u.kind == 0 && u.cur.DistanceTo(at) < 12.0)
					n++;

			// A lone contact with no other charging unit within 12 makes no wave.
			if (n < 2) continue;
			_impacts.Add((at, now));
			waves++;
			Event(5, at, n, 0, 0, 0, 0);
		}
	}

	void OnDeath(U e, long now)
	{
		var p = e.cur;
		int team = TeamOf(e.owner);
		if ((_info[e.type] & INF_BOSSKEY) != 0) Event(4, p, 0, 0, 0, 0, 0);
		// The cell range covers the square of half-width 6 around the death point, at cell size 4.
		long x0 = (long)Math.Floor((p.X - 6) / 4), y0 = (long)Math.Floor((p.Y - 6) / 4);
		long x1 = (long)Math.Floor((p.X + 6) / 4), y1 = (long)Math.Floor((p.Y + 6) / 4);
		for (long x = x0; x <= x1; x++) for (long y = y0; y <= y1; y++)
			if (_grid.TryGetValue(CellKey(x, y), out var rg))
				for (int i = rg.Item1; i < rg.Item2; i++)
					{
						var ov = _gEnts[i]; if (ov.id == e.id || (_info[ov.type] & 2) == 0 || !ov.alive) continue;
						int oTeam = TeamOf(ov.owner); if (oTeam == team || ov.cur.DistanceTo(p) > 6.0) continue;
						if (now - (ov.hasCombat ? ov.combat : -100000L) > 5000) continue;
						// Rescan around each nearby enemy soldier that was fighting, skipping the
						// dying unit. If it has no foe left within 8 and is not showing code 7, it
						// gets the code-3 emote.
						Scan(ov.cur, oTeam, 8.0, ov.id, 0, e.id);
						if (_nearId < 0 && ((ov.hasEmote ? ov.emote : 0) & 7) != 7)
							SetEmote(ov, now * 8 + 3);
					}
	}

	void BuildGrid()
	{
		GridClear(_gridLists);
		_grid.Clear();
		int n = 0;
		// Pass one buckets kind-0 units into per-cell lists and counts them.
		foreach (var e in _order) { if (e.kind != 0) continue; GridAdd(_gridLists, CellKey((long)Math.Floor(e.cur.X / 4.0), (long)Math.Floor(e.cur.Y / 4.0)), e); n++; }
		// The arrays grow with 25% plus 16 slack and never shrink.
		if (_gEnts.Length < n) { _gEnts = new U[n + n / 4 + 16]; _gPos = new Vector2[_gEnts.Length]; _gTeam = new int[_gEnts.Length]; }
		int at = 0;
		foreach (var kv in _gridLists) if (kv.Value.Count > 0)
		{
			int start = at;
			// Pass two copies each cell's units into contiguous slices and caches position and
			// team at this moment. _grid maps a cell key to its [start, end) slice, so scans see
			// positions as of the last BuildGrid.
			foreach (var e in kv.Value) { _gEnts[at] = e; _gPos[at] = e.cur; _gTeam[at] = TeamOf(e.owner); at++; }
			_grid[kv.Key] = (start, at);
		}
	}

	void Scan(Vector2 p, int team, double r, int selfId, int only = 0, int skip = -1)
	{
		// All results are reset on entry, so callers read _nearId, _foesN, _friendsN and _closing
		// straight after the call.
		_nearId = -1; _nearD2 = r * r; _foesN = 0; _friendsN = 0; _closing = false;
		double r2 = r * r;
		var lo = p - new Vector2((float)r, (float)r); var hi = p + new Vector2((float)r, (float)r);
		long x0 = (long)Math.Floor(lo.X / 4.0), y0 = (long)Math.Floor(lo.Y / 4.0);
		long x1 = (long)Math.Floor(hi.X / 4.0), y1 = (long)Math.Floor(hi.Y / 4.0);
		for (long x = x0; x <= x1; x++)
			for (long y = y0; y <= y1; y++)
				if (_grid.TryGetValue(CellKey(x, y), out var range))
					for (int i = range.Item1; i < range.Item2; i++)
					{
						double d2 = p.DistanceSquaredTo(_gPos[i]);
						if (d2 > r2) continue;
						var u = _gEnts[i];
						if (u.id == selfId || u.id == skip) continue;
						// Friends count regardless of the only filter. Foes must have at least one
						// of the only bits when only is non-zero.
						if (_gTeam[i] == team) { _friendsN++; continue; }
						if (only != 0 && (_info[u.type] & only) == 0) continue;
						_foesN++;
						if (d2 < _nearD2) { _nearD2 = d2; _nearId = u.id; }
						// A foe is closing if its previous position was farther from p than its
						// current one, using a 4e-4 margin in squared units.
						if (!_closing && p.DistanceSquaredTo(u.prev) > d2 + 4e-4) _closing = true;
					}
	}

	/// <summary>
	/// Searches square rings of cells outward from p's cell. In nearest mode it sets _nearId and
	/// _nearD2. In closing mode it stops at the first approaching foe and leaves _nearId at -1.
	/// </summary>
	void ScanNear(Vector2 p, int team, double r, int selfId, bool closing)
	{
		_nearId = -1; _nearD2 = r * r; _closing = false;
		double r2 = r * r;
		long cx0 = (long)Math.Floor(p.X / 4.0), cy0 = (long)Math.Floor(p.Y / 4.0);
		for (int ring = (int)Math.Ceiling(r / 4.0) + 1, d = 0; d <= ring; d++)
			{
				// Cells in ring d are at least (d-1)*4 from p, so once that gap squared reaches
				// the best distance, no farther ring can do better. For example, a best d2 of 9
				// stops the search at d = 2, since 16 >= 9.
				if (d >= 2 && !closing && _nearId >= 0)
				{
					double gap = (d - 1) * 4.0; if (gap * gap >= _nearD2) break;
				}
				for (int dy = -d; dy <= d; dy++)
					{
						// Top and bottom rows take every cell. Middle rows step by 2d and so visit
						// only dx = -d and dx = +d, the ring's side edges.
						int step = Math.Abs(dy) == d ? 1 : 2 * d;
						for (int dx = -d; dx <= d; dx += d > 0 ? step : 1)
						{
							if (!_grid.TryGetValue(CellKey(cx0 + dx, cy0 + dy), out var range)) continue;
							for (int i = range.Item1; i < range.Item2; i++)
							{
								double d2 = p.DistanceSquaredTo(_gPos[i]);
								if (d2 > r2 || _gTeam[i] == team) continue;
								var u = _gEnts[i]; if (u.id == selfId) continue;
								if (closing) { if (p.DistanceSquaredTo(u.prev) > d2 + 4e-4) { _closing = true; return; } }
								else if (d2 < _nearD2) { _nearD2 = d2; _nearId = u.id; }
							}
						}
				}
		}
	}

	/// <summary>
	/// Returns charge, packed emote or -1, sub, and remembered foe id or -1, or an empty array for
	/// an unknown id.
	/// </summary>
	public long[] moves_of(int id) { return _u.TryGetValue(id, out var e) ? new[] { (long)e.charge, e.hasEmote ? e.emote : -1L, (long)e.sub, _foe.TryGetValue(id, out var f) ? f : -1L } : System.Array.Empty<long>(); }

	public void audio_setup(byte[] shooting, byte[] release) { _aShoot = Bools(shooting); _aRelease = Bools(release); _audioOn = true; }
	bool AShoot(int type) { return type >= 0 && type < _aShoot.Length && _aShoot[type]; }

	void AudioGone(U e)
	{
		if (!_audioOn || !e.aSeen) return;
		_aGone.Add(new AGone { id = e.id, type = e.type, kind = e.kind, owner = e.owner, p = e.cur, hp = e.aHp });
		// The backlog is bounded by dropping the oldest 4096 records once it passes 8192.
		if (_aGone.Count > 8192) _aGone.RemoveRange(0, 4096);
	}

	/// <summary>
	/// A unit that reappears cancels its pending vanish records.
	/// </summary>
	void AudioBack(U e) { if (_aGone.Count > 0) _aGone.RemoveAll(g => g.id == e.id); }


	public double[] audio_take(Vector2 listener, double hear)
	{
		_aOut.Clear();
		foreach (var l in _aNear.Values) { l.Clear(); _aNearPool.Add(l); }
		_aNear.Clear();
		// Builds a hash of NEAR_CELL-sized cells from the last positions of vanished kind-2 units
		// of shooting types, reusing pooled lists.
		foreach (var x in _aGone) { var g = x; if (g.kind == 2 && AShoot(g.type)) { long key = CellKey((long)Math.Floor(g.p.X / NEAR_CELL), (long)Math.Floor(g.p.Y / NEAR_CELL)); if (!_aNear.TryGetValue(key, out var cel)) { if (_aNearPool.Count > 0) { var po = _aNearPool; cel = po[po.Count - 1]; _aNearPool.RemoveAt(_aNearPool.Count - 1); } else cel = new List<Vector2>(); _aNear[key] = cel; } cel.Add(g.p); } }
		double h2 = hear * hear;
		foreach (var e in _order)
		{
			if (!e.alive) continue;
			// A kind-2 unit emits code 1 once, on the first pass that sees it, if its type has the
			// release flag.
			if (e.kind == 2) { if (!e.aSeen && _aRelease.Length > e.type && _aRelease[e.type]) Emit(1, e.id, e.type, e.cur, 0); e.aSeen = true; continue; }
			// An hp drop since the last call emits -2. Newly seen units only record their hp here.
			if (e.aSeen && e.hp < e.aHp - 1e-3) Emit(-2, e.id, e.type, e.cur, 0);
			e.aSeen = true; e.aHp = e.hp;
			int es = e.state & 15;
			if ((es == 3 || es == 8) && listener.DistanceSquaredTo(e.cur) <= h2) Emit(-4, e.id, e.type, e.cur, e.state);
		}
		var all = new List<double>(_aOut.Count + _aGone.Count * 6);
		// Records leave in code order: all 1s, then 2s, then 4s. The negative codes serve only as
		// pass tags, and Math.Abs restores them.
		for (int pass = 0; pass < 3; pass++)
		{

			for (int n = 0; n < _aOut.Count; n += 6)
			{
				int code = (int)_aOut[n];
				if (pass == 1 ? code == -2 : pass == 0 ? code == 1 : code == -4)
				{
					int b = all.Count;
					for (int k = 0; k < 6; k++) all.Add(_aOut[n + k]);
					all[b] = Math.Abs(code);
					// For hp-drop records, the last field becomes 1 when a vanished shooting unit
					// ended near that point.
					if (code == -2) all[b + 5] = NearLanded(new Vector2((float)all[b + 3], (float)all[b + 4])) ? 1 : 0;
				}
			}
		}
		foreach (var x in _aGone)
		{
			var g = x;
			// Vanished kind-0 units are reported as code 3 if their last recorded hp was under
			// 0.4, otherwise code 5, with owner in the last slot.
			if (g.kind == 0) { all.Add(g.hp < 0.4 ? 3 : 5); all.Add(g.id); all.Add(g.type); all.Add(g.p.X); all.Add(g.p.Y); all.Add(g.owner); }
		}
		// Clearing the list here means each vanished unit is reported exactly once.
		_aGone.Clear();
		return all.ToArray();
	}

	/// <summary>
	/// Each record is six doubles: code, id, type, x, y, extra.
	/// </summary>
	void Emit(int code, int id, int type, Vector2 p, int extra) { _aOut.Add(code); _aOut.Add(id); _aOut.Add(type); _aOut.Add(p.X); _aOut.Add(p.Y); _aOut.Add(extra); }

	bool NearLanded(Vector2 p)
	{
		if (_aNear.Count == 0) return false;
		long cx = (long)Math.Floor(p.X / NEAR_CELL), cy = (long)Math.Floor(p.Y / NEAR_CELL);
		// The search radius equals the cell size, so the 3x3 block around p's cell covers every
		// candidate.
		for (long dy = -1; dy <= 1; dy++) for (long dx = -1; dx <= 1; dx++)
				if (_aNear.TryGetValue(CellKey(cx + dx, cy + dy), out var list))
					foreach (var v in list) if (v.DistanceTo(p) <= NEAR_CELL) return true;
		return false;
	}


	public void setup_types(Godot.Collections.Dictionary t)
	{
		// gait defaults to zeros, three entries per period entry, when absent.
		_kindOf = t["kind"].AsInt32Array(); _period = t["period"].AsFloat64Array(); _gait = t.ContainsKey("gait") ? t["gait"].AsFloat64Array() : new double[_period.Length * 3]; _strike = t["strike"].AsFloat64Array(); _size = t["size"].AsFloat64Array();
		_ranged = Bools(t["ranged"].AsByteArray()); _shield = Bools(t["shield"].AsByteArray()); _soldierDef = Bools(t["soldier"].AsByteArray()); _gateHold = Bools(t["gate_hold"].AsByteArray());
		// A missing rush_v yields zeros, so ChoirStorming then never reports a storm.
		_info = t["info"].AsInt32Array(); _rushV = t.ContainsKey("rush_v") ? t["rush_v"].AsFloat64Array() : new double[_info.Length];
		_style = t["style"].AsInt32Array(); _bodies = t["bodies"].AsInt32Array();
		var vs = t["variants"].AsGodotArray(); _variants = new int[vs.Count][];
		for (int i = 0; i < vs.Count; i++) _variants[i] = vs[i].AsInt32Array();
		// Armour bits start zeroed, one per type, until set_armour_bits fills them.
		_armourBits = new int[_kindOf.Length]; SetupMotionTypes(t);
	}

	public void setup_owners(int[] teams, Color[] teamCol, Color[] barCol, Color[] markTint, int mySlot)
	{
		// At most 256 owner entries and 8 tints are copied, and longer inputs are cut off.
		System.Array.Copy(teams, _teamOf, Math.Min(256, teams.Length));
		System.Array.Copy(teamCol, _teamCol, Math.Min(256, teamCol.Length));
		System.Array.Copy(barCol, _barCol, Math.Min(256, barCol.Length));
		System.Array.Copy(markTint, _markTint, Math.Min(8, markTint.Length));
		slot = mySlot;
	}

	/// <summary>
	/// Entries beyond the type count are ignored.
	/// </summary>
	public void set_armour_bits(int[] bits) { System.Array.Copy(bits, _armourBits, Math.Min(bits.Length, _armourBits.Length)); }

	static bool[] Bools(byte[] b) { var r = new bool[b.Length]; for (int i = 0; i < b.Length; i++) r[i] = b[i] != 0; return r; }

	// Map sim owner slot -> client owner slot; 250 and up stand as themselves,
	// anything out of range -1.
	int TeamOf(int owner) => owner < 250 ? (owner >= 0 && owner < 256 ? _teamOf[owner] : -1) : owner;

	// Apply one decoded snapshot, one pass. False on a repeat tick.
	public bool apply(Godot.Collections.Dictionary s, double rt, double interval)
	{
		long tick = s["tick"].AsInt64();
		snapshot_interval = interval;
		// Snapshots at or below the last applied tick are rejected, including out-of-order older
		// ones. snapshot_interval is still updated in that case.
		if (tick <= snap_tick) return false;
		snap_tick = tick;
		int n = s["count"].AsInt32();
		var ids = s["ids"].AsInt32Array(); var types = s["types"].AsByteArray(); var owners = s["owners"].AsByteArray();
		var pos = s["pos"].AsVector2Array(); var facing = s["facing"].AsFloat32Array(); var hp = s["hp"].AsByteArray(); var state = s["state"].AsByteArray(); var extra = s["extra"].AsByteArray();
		_seenStamp += 1;
		for (int i = 0; i < n; i++)
		{
			// A type index outside _kindOf is treated as kind 1 and skipped, because only kinds 0
			// and 2 are tracked.
			int t = types[i]; int kind = t < _kindOf.Length ? _kindOf[t] : 1;
			if (kind != 0 && kind != 2) continue;
			int id = ids[i]; var p = pos[i];
			U u;
			if (!_u.TryGetValue(id, out u) || !u.alive)
			{
				// A dead record with the same id is revived in place: it leaves _gone, drops
				// cached motion state and cancels pending vanish audio.
				if (u == null) { u = new U { id = id }; _u[id] = u; } else { _gone.Remove(u); ResetMotion(u); AudioBack(u); }
				u.alive = true; u.fresh = true; u.type = t; u.kind = kind; u.owner = owners[i]; u.team = TeamOf(u.owner);
				// The whole history starts at the first position and tick, so interpolation cannot
				// sweep in from an old place. hp is -1 only until the line below sets it.
				u.cur = u.prev = u.p2 = u.p3 = p; u.born = tick; u.tc = u.tp = u.t2 = u.t3 = tick; u.hp = -1;
				u.order = _orderSeq++;
				_order.Add(u);
			}
			else
			{
				PushSample(u, p, tick, rt);
				if (t != u.type) { u.type = t; u.kind = kind; }
				if (owners[i] != u.owner) { u.owner = owners[i]; u.team = TeamOf(u.owner); }
				u.fresh = false;
			}
			u.facing = facing[i]; u.hp = hp[i] / 255.0; u.state = state[i]; u.extra = extra[i];
			u.seen = _seenStamp;
		}
		bool removed = false;
		foreach (var e in _order)
			if (e.seen != _seenStamp) { e.alive = false; _gone.Add(e); AudioGone(e); removed = true; }
		if (removed) _order.RemoveAll(e => !e.alive);
		_motionListRev++;
		return true;
	}

	void PushSample(U e, Vector2 p, long tick, double rt)
	{
		double lastTc = e.tc;
		// A gap of more than six intervals, or a jump of more than 16 units (256 squared),
		// collapses the history to the new point instead of interpolating across it.
		if (tick - lastTc > 6.0 * snapshot_interval || e.cur.DistanceSquaredTo(p) > 256.0)
		{
			e.p3 = e.p2 = p; e.t2 = e.t3 = tick; e.prev = p; e.tp = tick;
		}
		else if (rt >= 0 && rt > lastTc && tick - Math.Ceiling(rt) >= 1)
		{
			// Rebase when render time is past the last sample but at least one whole tick before
			// the new one. vp is where the unit is drawn now, and pp is the point on the line from
			// vp to p at the next whole tick kk.
			var vp = Sample(e, rt);
			double kk = Math.Ceiling(rt);
			var pp = vp + (p - vp) * (float)((kk - rt) / (tick - rt));
			double f2 = rt - (kk - 1);
			e.gd += GaitPath(e, rt) + GaitSeg(pp - vp, 1.0, e.facing, tick_rate);
			// p2 is extrapolated back so that the line from p2 to pp passes vp at rt. For example,
			// rt = 10.25 gives kk = 11 and f2 = 0.25. When f2 is near 1 the division is avoided
			// and pp is used.
			e.p3 = e.p2 = f2 >= 0.999 ? pp : (vp - pp * (float)f2) / (float)(1 - f2);
			e.t2 = e.t3 = kk - 1;
			e.prev = pp; e.tp = kk;
		}
		else
		{
			// Normal step: the segment prev to cur joins the signed gait distance gd, and the
			// history shifts back one slot.
			e.gd += GaitSeg(e.cur - e.prev, lastTc - e.tp, e.facing, tick_rate);
			e.p3 = e.p2; e.t3 = e.t2; e.p2 = e.prev; e.t2 = e.tp;
			e.prev = e.cur; e.tp = lastTc;
		}
		e.cur = p; e.tc = tick;
	}

	internal static double GaitSeg(Vector2 seg, double ticks, double facing, double rate)
	{
		double len = seg.Length();
		// Plain length is returned for tiny, zero-length, over-63-tick or fast segments, where
		// facing says nothing about walking backwards.
		if (len < 1e-5 || ticks <= 0 || ticks > 63.0 || len / ticks * rate > WALK_FACE_SPEED) return len;
		// A segment against facing by more than about 107 degrees (dot product below -0.3 of its
		// length) counts as negative, backward distance.
		return seg.X * Math.Cos(facing) + seg.Y * Math.Sin(facing) < -0.3 * len ? -len : len;
	}

	/// <summary>
	/// Gives the signed gait distance from the prev sample to where the sampler places the unit at
	/// rt. It is positive along the current segment, capped one interval past cur, and negative for
	/// the part of the older segment not yet walked.
	/// </summary>
	double GaitPath(U e, double rt)
	{
		double c0 = e.tc, prev = e.tp, older = e.t2;
		double sNow = c0 - prev, sPrev = prev - older;
		double kept = GaitSeg(e.cur - e.prev, sNow, e.facing, tick_rate), dropped = GaitSeg(e.prev - e.p2, sPrev, e.facing, tick_rate);
		if (rt >= c0) return sNow < 0.5 ? kept : kept * (1 + Math.Min(rt - c0, snapshot_interval) / sNow);
		if (rt >= prev) return sNow < 0.5 ? kept : kept * (rt - prev) / sNow;
		if (sPrev > 0.5 && rt >= older) return -dropped * (1 - (rt - older) / sPrev);
		return sPrev > 0.5 ? -dropped : 0;
	}

	/// <summary>
	/// Clears cached motion fields so a revived unit starts without stale values.
	/// </summary>
	static void ResetMotion(U e) { e.mtc = -1; e.mfr = 0; e.mstill = false; e.mskip = false; e.mst = -1; e.mhp = -1; e.mfa = -100; e.hasLt = false; e.ul = -1; e.hasVf = false; }

	public Godot.Collections.Array sample_of(int id)
	{
		if (!_u.TryGetValue(id, out var e) || !e.alive) return new Godot.Collections.Array();
		// Returns positions cur, prev, p2 and then their ticks, or an empty array for an unknown
		// or dead id.
		return new Godot.Collections.Array { e.cur, e.prev, e.p2, e.tc, e.tp, e.t2 };
	}

	/// <summary>
	/// Counts only live tracked units, since dead ones are removed from _order in apply.
	/// </summary>
	public int count() { return _order.Count; }

	public void flights_setup(int trailBatch, double[] trailLen, double[] trailW, Color[] trailCol, double trailDist, double viewMargin)
	{
		_trailBatch = trailBatch; _trailLen = trailLen; _trailW = trailW; _trailCol = trailCol; _trailDist2 = trailDist * trailDist; _viewMargin = viewMargin;
		// A negative trail batch is stored but not registered. Registration is deduplicated here
		// and in flights_add_batch.
		if (trailBatch >= 0 && !_flightBatches.Contains(trailBatch)) _flightBatches.Add(trailBatch);
	}

	public void flights_add_batch(int b) { if (!_flightBatches.Contains(b)) _flightBatches.Add(b); }

}
