// The per-frame work behind units.gd. Every unit is one instance in a shared
// MultiMesh per texture group: UnitCore writes each unit's pose into
// per-batch buffers and flushes them, so only changed batches cross the
// engine boundary, never every unit.
using Godot;
using System;
using System.Collections.Generic;

namespace Quavira.Client
{
	public partial class UnitCore : RefCounted
	{
		// ══════════════════ flights ══════════════════════════════════════
		// ints: id, batch, trail, flags, spare per flight (5 each);
		// floats: x, y, dir x, dir y, prog, speed, dist, h0, h1, arc, t_us.
		public void flights_sync(int[] ints, double[] floats)
		{
			// Bumps the sync generation. Every flight present in this call is stamped with it, so
			// after the loop any flight still carrying an older stamp was missing from the
			// snapshot and gets dropped.
			_flightSync++;
			// Takes the smaller record count of the two arrays, so a trailing partial record or a
			// shorter array is ignored. For example, 12 ints and 33 floats with a float stride of
			// 11 gives min(2, 3) = 2 flights.
			int count = Math.Min(ints.Length / 5, floats.Length / FL_STRIDE_F);
			for (int i = 0; i < count; i++)
			{
				int io = i * 5;
				int fo = i * FL_STRIDE_F;
				int id = ints[io];
				// A new id gets one Flight object held in both collections. The dictionary gives
				// lookup by id, and the list gives the order that flights_draw iterates.
				if (!_flights.TryGetValue(id, out Flight f))
				{
					f = new Flight { id = id };
					_flights[id] = f;
					_flightList.Add(f);
				}
				f.batch = ints[io + 1];
				f.trail = ints[io + 2];
				f.flags = ints[io + 3];
				f.p = new Vector2((float)floats[fo], (float)floats[fo + 1]);
				f.dir = new Vector2((float)floats[fo + 2], (float)floats[fo + 3]);
				f.prog = floats[fo + 4];
				f.s = floats[fo + 5];
				f.d = floats[fo + 6];
				f.h0 = floats[fo + 7];
				f.h1 = floats[fo + 8];
				f.arc = floats[fo + 9];
				// The snapshot time arrives as a double and is truncated to whole microseconds.
				// flights_draw extrapolates forward from this value.
				f.tUs = (long)floats[fo + 10];
				// A negative arcDisp means no displayed arc yet, so it is seeded from the snapshot
				// arc. After that, flights_draw eases it toward each new arc instead of jumping.
				if (f.arcDisp < 0.0)
				{
					f.arcDisp = f.arc;
				}
				f.synced = _flightSync;
			}
			// Dictionary entries are removed while looping over the list, which itself is not
			// modified during that loop. The list is compacted in a single RemoveAll pass, and
			// only when something went stale.
			bool stale = false;
			foreach (Flight f in _flightList)
			{
				if (f.synced != _flightSync)
				{
					_flights.Remove(f.id);
					stale = true;
				}
			}
			if (stale)
			{
				_flightList.RemoveAll(f => f.synced != _flightSync);
			}
		}

		public void flight_drop(int id)
		{
			// The list scan runs only when the id was actually present, so an unknown id costs one
			// dictionary lookup.
			if (_flights.Remove(id))
			{
				_flightList.RemoveAll(f => f.id == id);
			}
		}

		public bool has_flight(int id)
		{
			return _flights.ContainsKey(id);
		}

		public int flight_count()
		{
			return _flightList.Count;
		}

		// Re-stamps every flight's pose from its last snapshot; returns the
		// special flights (id, flags, x,y,z, dir x,y,z) drawn this frame.
		public float[] flights_draw(long nowUs, Vector3 cam, Rect2 view, bool viewOk, bool trails)
		{
			// Flight batches are rebuilt from scratch on every call: slot maps and counts are
			// reset, so culled or unitless flights simply are not written this frame.
			foreach (int bi in _flightBatches)
			{
				Batch fb = _batches[bi];
				fb.slotOf.Clear();
				fb.n = 0;
			}
			_flSpecialN = 0;
			float margin = (float)_viewMargin;
			// A negative _trailBatch means there is no trail batch, and every trail is skipped.
			Batch trailBatch = _trailBatch >= 0 ? _batches[_trailBatch] : null;
			foreach (Flight f in _flightList)
			{
				// A flight whose unit is missing or dead is skipped but not removed; only the next
				// flights_sync drops it.
				if (!_u.TryGetValue(f.id, out U unit) || !unit.alive)
				{
					continue;
				}
				Vector2 cur = unit.cur;
				// Culling tests the unit's cur position against the view grown by the margin on
				// every side, not the flight's extrapolated position.
				if (viewOk && !(cur.X >= view.Position.X - margin && cur.Y >= view.Position.Y - margin
					&& cur.X <= view.End.X + margin && cur.Y <= view.End.Y + margin))
				{
					continue;
				}
				// Extrapolates from the snapshot. Example: prog 0.5, speed 10, dist 20, dt 0.4 s
				// gives prog 0.7 and travelled min(4, 10) = 4. The cap at the remaining distance
				// stops the position at the endpoint.
				double dt = (nowUs - f.tUs) / 1e6;
				double prog = Math.Clamp(f.prog + dt * f.s / f.d, 0.0, 1.0);
				double travelled = Math.Min(dt * f.s, (1.0 - f.prog) * f.d);
				Vector2 at = f.p + f.dir * (float)travelled;
				// Eases the displayed arc 20% of the remaining gap per call. Going from 0 toward
				// 1, it reads 0.2, 0.36, 0.488 and so on.
				f.arcDisp += (f.arc - f.arcDisp) * 0.2;
				// Height is a linear blend of h0 to h1 plus a parabola 4·arc·p·(1−p) that peaks at
				// arc when p = 0.5. slope is its derivative with respect to prog; with h0 = h1 = 0
				// and arc = 2, slope is 8 at p = 0 and 0 at p = 0.5.
				double height = f.h0 + (f.h1 - f.h0) * prog + 4.0 * f.arcDisp * prog * (1.0 - prog);
				double slope = f.h1 - f.h0 + 4.0 * f.arcDisp * (1.0 - 2.0 * prog);
				Vector3 origin = new Vector3(at.X, (float)(HeightAt(at) + (float)height), at.Y);
				// Both the horizontal part (dir·d) and the vertical part (slope) are rates per
				// unit of prog. Normalizing them together therefore gives the tangent of the
				// flight curve.
				Vector3 fwd = new Vector3((float)(f.dir.X * f.d), (float)slope, (float)(f.dir.Y * f.d)).Normalized();
				Basis basis = Basis.LookingAt(fwd, Vector3.Up);
				// Flag bit 1 rolls the body about its local right axis by prog·9 + id%7 radians,
				// so different ids start at different angles.
				if ((f.flags & 1) != 0)
				{
					basis *= new Basis(Vector3.Right, (float)(prog * 9.0 + f.id % 7));
				}
				WriteFrame(_batches[f.batch], basis, origin, Colors.White, new Color(1f, 1f, 1f, 0f));
				// Flag bits 2 or 4 export the flight to the caller as 8 floats. The buffer doubles
				// with a floor of 64: at length 64 the ninth record needs 72, so it grows to 128.
				if ((f.flags & 6) != 0)
				{
					if (_flSpecial.Length < (_flSpecialN + 1) * 8)
					{
						Array.Resize(ref _flSpecial, Math.Max(64, _flSpecial.Length * 2));
					}
					int s = _flSpecialN++ * 8;
					_flSpecial[s] = f.id;
					_flSpecial[s + 1] = f.flags;
					_flSpecial[s + 2] = origin.X;
					_flSpecial[s + 3] = origin.Y;
					_flSpecial[s + 4] = origin.Z;
					_flSpecial[s + 5] = fwd.X;
					_flSpecial[s + 6] = fwd.Y;
					_flSpecial[s + 7] = fwd.Z;
				}
				// Trails are drawn only when the squared camera distance is below _trailDist2,
				// which avoids a square root per flight.
				if (trails && trailBatch != null && origin.DistanceSquaredTo(cam) < _trailDist2)
				{
					// Flag bit 8 forces the last trail style; otherwise the flight's own style
					// applies. Out-of-range styles draw no trail.
					int style = (f.flags & 8) != 0 ? _trailLen.Length - 1 : f.trail;
					if (style >= 0 && style < _trailLen.Length)
					{
						// The trail grows with distance covered and is capped by the style length.
						// With d 20 and prog 0.1 the length is 2.2 unless the style allows less.
						double len = Math.Min(_trailLen[style], f.d * prog + 0.2);
						double width = _trailW[style];
						Vector3 side = fwd.Cross(Vector3.Up);
						// When fwd is nearly vertical its cross product with up vanishes, so Right
						// is used as a fallback side axis.
						if (side.LengthSquared() < 0.0001f)
						{
							side = Vector3.Right;
						}
						side = side.Normalized();
						Vector3 up = side.Cross(fwd).Normalized();
						// The columns scale side and up by twice the width and map the mesh's
						// local z onto −fwd·len, stretching the trail out behind the flight.
						Basis trailBasis = new Basis(side * (float)(width * 2.0), up * (float)(width * 2.0), -fwd * (float)len);
						WriteFrame(trailBatch, trailBasis, origin, _trailCol[style], new Color(0f, 0f, 0f, 0f));
					}
				}
			}
			// Returns the shared NoSpecial array when there are no specials, avoiding an
			// allocation. Otherwise the range slice copies only the records written this frame,
			// leaving out stale ones further along.
			if (_flSpecialN == 0)
			{
				return NoSpecial;
			}
			return _flSpecial[..(_flSpecialN * 8)];
		}

		// Buffer layout per instance: 0-2 basis row x, 3 origin x, 4-6 basis
		// row y, 7 origin y, 8-10 basis row z, 11 origin z, 12-15 color,
		// 16-19 custom.
		private static void WriteFrame(Batch b, Basis basis, Vector3 origin, Color col, Color custom)
		{
			// WriteFrame appends without recording an id in slotOf or ids. These instances
			// therefore cannot be found or swap-removed by id; only flights_draw's per-call reset
			// clears them.
			if (b.n >= b.cap)
			{
				Grow(b, b.n + 1);
			}
			int o = b.n++ * STRIDE;
			float[] buf = b.buf;
			b.dirty = true;
			// Godot's Basis stores columns while the buffer wants rows, so each row gathers one
			// component from all three columns. This transposes the basis into the 3×4 layout and
			// assumes STRIDE is at least 20.
			Vector3 c0 = basis.Column0;
			Vector3 c1 = basis.Column1;
			Vector3 c2 = basis.Column2;
			buf[o] = c0.X;
			buf[o + 1] = c1.X;
			buf[o + 2] = c2.X;
			buf[o + 3] = origin.X;
			buf[o + 4] = c0.Y;
			buf[o + 5] = c1.Y;
			buf[o + 6] = c2.Y;
			buf[o + 7] = origin.Y;
			buf[o + 8] = c0.Z;
			buf[o + 9] = c1.Z;
			buf[o + 10] = c2.Z;
			buf[o + 11] = origin.Z;
			buf[o + 12] = col.R;
			buf[o + 13] = col.G;
			buf[o + 14] = col.B;
			buf[o + 15] = col.A;
			buf[o + 16] = custom.R;
			buf[o + 17] = custom.G;
			buf[o + 18] = custom.B;
			buf[o + 19] = custom.A;
		}

		public float[] flight_row(int b, int i)
		{
			Batch batch = _batches[b];
			// The index is checked against the live count n, not cap, so slots past the last
			// written instance return an empty array.
			if (i < 0 || i >= batch.n)
			{
				return Array.Empty<float>();
			}
			return batch.buf[(i * STRIDE)..(i * STRIDE + STRIDE)];
		}

		public void add_motion_nodes(int b, Node3D mmi, Node3D smi)
		{
			_motionNodes.Add(new MotionNodes { b = b, mmi = mmi, smi = smi });
		}

		public int flush_motion(bool nudge, long processFrames)
		{
			int total = 0;
			// Odd process frames are those with the low bit set. Example: frames 10, 11, 12 give y
			// = 0, NUDGE, 0 for a non-empty batch with nudge on.
			bool odd = (processFrames & 1L) == 1L;
			foreach (MotionNodes nodes in _motionNodes)
			{
				// Every registered motion batch is flushed here. The return value is the total
				// number of visible instances.
				int n = flush(nodes.b);
				total += n;
				int vis = n > 0 ? 1 : 0;
				// nodes.vis caches the last empty/non-empty state, so node visibility is written
				// only when it flips. The shadow node follows the main one when present.
				if (vis != nodes.vis)
				{
					nodes.vis = vis;
					nodes.mmi.Visible = vis == 1;
					if (nodes.smi != null)
					{
						nodes.smi.Visible = vis == 1;
					}
				}
				float y = nudge && n > 0 && odd ? NUDGE : 0f;
				// nodes.y caches the offset last applied, so Position is touched only when the
				// wanted nudge changes.
				if (y != nodes.y)
				{
					Vector3 pos = nodes.mmi.Position;
					if (pos.Y != y)
					{
						nodes.mmi.Position = new Vector3(pos.X, y, pos.Z);
					}
					nodes.y = y;
				}
			}
			return total;
		}

		private void ForgetMotionNodes()
		{
			_motionNodes.Clear();
		}

		// ── jitter probe: drawn-position velocity changes, once per frame ──
		public void jitter_sample()
		{
			// Runs at most once per frame value. Both _frame and _nowUs come from begin_frame.
			if (_frame == _jitLastFrame)
			{
				return;
			}
			double dt = (_nowUs - _jitLastUs) / 1e6;
			_jitLastFrame = _frame;
			_jitLastUs = _nowUs;
			// Steps under 0.1 ms or over 0.5 s are discarded. They still advance the last frame
			// and time above, so the next sample measures from this one.
			if (dt <= 0.0001 || dt > 0.5)
			{
				return;
			}
			_jitFrame++;
			_jitFrameDv.Clear();
			foreach (U u in _order)
			{
				// Only alive kind-0 units with a batch slot inside the unmargined view are
				// sampled.
				if (u.batch < 0 || !u.alive || u.kind != 0)
				{
					continue;
				}
				Vector2 cur = u.cur;
				if (_viewOk && (cur.X < _view.Position.X || cur.Y < _view.Position.Y || cur.X > _view.End.X || cur.Y > _view.End.Y))
				{
					continue;
				}
				Vector2 drawn = DrawnPos(u);
				if (!_jit.TryGetValue(u.id, out Jit j))
				{
					j = new Jit();
					_jit[u.id] = j;
				}
				// History resets unless the unit was sampled on the previous probe frame. The
				// first sample sets only p, the second gives a valid v, and velocity change is
				// measured from the third sample on.
				if (j.frame != _jitFrame - 1L)
				{
					j.n = 0;
				}
				j.frame = _jitFrame;
				// v is in units per second. dv is the size of the velocity change between
				// consecutive probe frames and is not divided by dt; values above HITCH_DV count
				// as hitches.
				Vector2 v = (drawn - j.p) / (float)dt;
				if (j.n >= 2)
				{
					float dv = (v - j.v).Length();
					_jitDv.Add(dv);
					_jitFrameDv.Add(dv);
					_jitSum += dv;
					_jitUnitFrames++;
					if (dv > HITCH_DV)
					{
						_jitHitches++;
					}
				}
				j.p = drawn;
				j.v = v;
				j.n++;
			}
			// A per-frame median needs at least 20 samples. With 21 samples, index 10 is the
			// middle of the sorted values.
			if (_jitFrameDv.Count >= 20)
			{
				_jitFrameDv.Sort();
				float median = _jitFrameDv[_jitFrameDv.Count / 2];
				_jitMed.Add(median);
				if (median > FRAME_HITCH_DV)
				{
					_jitFrameHitches++;
				}
			}
			// Per-unit entries accumulate for every id seen. When they exceed four times the unit
			// count (at least 256), all histories are cleared and every unit restarts its warm-up.
			if (_jit.Count > 4 * Math.Max(_order.Count, 64))
			{
				_jit.Clear();
			}
		}

		// The position the shader draws for a unit, read back off its slot.
		private Vector2 DrawnPos(U u)
		{
			// A unit with no slot in its batch falls back to Sample at the current render time.
			if (u.batch < 0 || u.batch >= _batches.Count || !_batches[u.batch].slotOf.TryGetValue(u.id, out int slot))
			{
				return Sample(u, _rt);
			}
			float[] buf = _batches[u.batch].buf;
			int o = slot * STRIDE;
			Vector2 pos = new Vector2(buf[o + 3], buf[o + 11]);
			// A non-negative cell 5 means the slot holds a plain pose, so the origin is the
			// answer. Otherwise cells 1, 2, 6, 8, 9 and 10 are read as motion data rather than
			// basis values.
			if (buf[o + 5] >= 0f)
			{
				return pos;
			}
			double end = buf[o + 9];
			double packed = buf[o + 10];
			// The packed value decodes as top·4096 + spanPrev·64 + spanLast. For example, 8325
			// gives top 2, rest 133, spanPrev 2, spanLast 5. The +0.0001 keeps float rounding just
			// below an integer from flooring one too low.
			double top = Math.Floor(packed / 4096.0 + 0.0001);
			double rest = packed - top * 4096.0;
			double spanPrev = Math.Floor(rest / 64.0 + 0.0001);
			double spanLast = rest - spanPrev * 64.0;
			double startLast = end - spanLast;
			double startPrev = startLast - spanPrev;
			double now = _rt;
			Vector2 prev = pos + new Vector2(buf[o + 1], buf[o + 2]);
			Vector2 prev2 = pos + new Vector2(buf[o + 6], buf[o + 8]);
			// Past the end time, motion continues along the last step by over/spanLast, with over
			// capped at snapshot_interval. With spanLast 5 and over 1, the result is pos + (pos −
			// prev)·0.2.
			if (now >= end)
			{
				if (spanLast < 0.5)
				{
					return pos;
				}
				double over = Math.Min(now - end, snapshot_interval);
				return pos + (pos - prev) * (float)(over / spanLast);
			}
			// Inside the last span the position lerps prev→pos; inside the one before, prev2→prev.
			// Earlier times hold at the oldest known point, and spans under 0.5 count as absent.
			if (now >= startLast)
			{
				return spanLast < 0.5 ? pos : prev.Lerp(pos, (float)((now - startLast) / spanLast));
			}
			if (spanPrev > 0.5 && now >= startPrev)
			{
				return prev2.Lerp(prev, (float)((now - startPrev) / spanPrev));
			}
			return spanPrev > 0.5 ? prev2 : prev;
		}

		// mean, p95, p99, max, hitches per mille, unit frames,
		// frame-median hitch percent, frame-median p95
		public double[] jitter_stats()
		{
			// With no samples, eight zeros are returned rather than indexing an empty array.
			if (_jitDv.Count == 0)
			{
				return new double[8];
			}
			float[] dv = _jitDv.ToArray();
			Array.Sort(dv);
			// Each percentile picks index floor(n·q), clamped to the last element; for n = 200 and
			// q = 0.95 that is index 190. The ratio divisors are kept at 1 or more.
			double P(double q) => dv[Math.Min(dv.Length - 1, (int)(dv.Length * q))];
			float[] med = _jitMed.ToArray();
			Array.Sort(med);
			double med95 = med.Length != 0 ? med[Math.Min(med.Length - 1, (int)(med.Length * 0.95))] : 0.0;
			return new double[]
			{
				_jitSum / dv.Length,
				P(0.95),
				P(0.99),
				dv[dv.Length - 1],
				_jitHitches * 1000.0 / Math.Max(_jitUnitFrames, 1L),
				_jitUnitFrames,
				_jitFrameHitches * 100.0 / Math.Max(med.Length, 1),
				med95,
			};
		}

		public void jitter_reset()
		{
			// Clears only the accumulated statistics. Per-unit histories and the probe frame
			// counter keep running.
			_jitDv.Clear();
			_jitSum = 0.0;
			_jitHitches = 0L;
			_jitUnitFrames = 0L;
			_jitMed.Clear();
			_jitFrameHitches = 0L;
		}

		// ══════════════════ batches ══════════════════════════════════════
		public int add_batch(MultiMesh mm)
		{
			_batches.Add(new Batch { mm = mm });
			// The returned index is the b used by every other batch call. Batches are never
			// removed here, so indices stay stable.
			return _batches.Count - 1;
		}

		public void set_shadow(int b, MultiMesh smm)
		{
			Batch batch = _batches[b];
			batch.smm = smm;
			// The shadow multimesh starts at the current cap, because Grow resizes only the main
			// one; flush resyncs it afterwards.
			smm.InstanceCount = batch.cap;
		}

		private static void Grow(Batch b, int needed)
		{
			// Capacity starts at 16 or more and doubles until it fits: cap 0 needing 1 becomes 16,
			// and cap 16 needing 17 becomes 32. Array.Resize keeps the existing slot data.
			int cap = Math.Max(16, b.cap);
			while (cap < needed)
			{
				cap *= 2;
			}
			b.cap = cap;
			b.mm.InstanceCount = cap;
			Array.Resize(ref b.buf, cap * STRIDE);
			Array.Resize(ref b.ids, cap);
		}

		public void write(int b, int id, float[] t, Color col, Color custom)
		{
			Write(_batches[b], id, t, col, custom);
		}

		private void Write(Batch b, int id, float[] t, Color col, Color custom)
		{
			// Known ids overwrite their slot in place. New ids are appended at n and recorded both
			// ways, id→slot and slot→id.
			if (!b.slotOf.TryGetValue(id, out int slot))
			{
				if (b.n >= b.cap)
				{
					Grow(b, b.n + 1);
				}
				slot = b.n++;
				b.slotOf[id] = slot;
				b.ids[slot] = id;
			}
			int o = slot * STRIDE;
			float[] buf = b.buf;
			// t must already hold the 12 transform floats in the row layout that WriteFrame
			// produces.
			for (int i = 0; i < 12; i++)
			{
				buf[o + i] = t[i];
			}
			buf[o + 12] = col.R;
			buf[o + 13] = col.G;
			buf[o + 14] = col.B;
			buf[o + 15] = col.A;
			buf[o + 16] = custom.R;
			buf[o + 17] = custom.G;
			buf[o + 18] = custom.B;
			buf[o + 19] = custom.A;
			b.dirty = true;
		}

		public void remove(int b, int id)
		{
			Remove(_batches[b], id);
		}

		// Swap-remove: the last slot moves into the freed one.
		private static void Remove(Batch b, int id)
		{
			// Removing an absent id does nothing. Example: with n = 5 and slot 1 removed, slot 4's
			// data and id move into slot 1 and n becomes 4, so slot order is not preserved.
			if (!b.slotOf.Remove(id, out int slot))
			{
				return;
			}
			int last = b.n - 1;
			if (slot != last)
			{
				Array.Copy(b.buf, last * STRIDE, b.buf, slot * STRIDE, STRIDE);
				int moved = b.ids[last];
				b.ids[slot] = moved;
				b.slotOf[moved] = slot;
			}
			b.n = last;
			b.dirty = true;
		}

		public bool has_id(int b, int id)
		{
			return _batches[b].slotOf.ContainsKey(id);
		}

		public float[] batch_slot(int b, int id)
		{
			Batch batch = _batches[b];
			if (!batch.slotOf.TryGetValue(id, out int slot))
			{
				return Array.Empty<float>();
			}
			// Returns a copy of the slot's floats, so edits by the caller do not reach the batch.
			return batch.buf[(slot * STRIDE)..(slot * STRIDE + STRIDE)];
		}

		public int batch_of(int id)
		{
			if (!_u.TryGetValue(id, out U u))
			{
				return -1;
			}
			return u.batch;
		}

		public int count_of(int b)
		{
			return _batches[b].n;
		}

		public void clear_batch(int b)
		{
			Batch batch = _batches[b];
			// The ids array is left as is. Since flush uploads only when n > 0, the empty batch is
			// hidden through its visible count of 0.
			batch.slotOf.Clear();
			batch.n = 0;
			batch.dirty = true;
		}

		public int flush(int b)
		{
			Batch batch = _batches[b];
			// The whole cap-sized buffer is uploaded. The shadow multimesh gets its instance count
			// matched to cap first, so its expected buffer size equals the shared one.
			if (batch.dirty && batch.n > 0)
			{
				RenderingServer.MultimeshSetBuffer(batch.mm.GetRid(), batch.buf);
				if (batch.smm != null)
				{
					if (batch.smm.InstanceCount != batch.cap)
					{
						batch.smm.InstanceCount = batch.cap;
					}
					RenderingServer.MultimeshSetBuffer(batch.smm.GetRid(), batch.buf);
				}
			}
			// dirty is always cleared. Visible counts are set on every call, hiding slots from n
			// to cap.
			batch.dirty = false;
			if (batch.smm != null)
			{
				batch.smm.VisibleInstanceCount = batch.n;
			}
			batch.mm.VisibleInstanceCount = batch.n;
			return batch.n;
		}

		// ══════════════════ setup ════════════════════════════════════════
		private void SetupMotionTypes(Godot.Collections.Dictionary t)
		{
			_motionKey = Bools(t["motion"].AsByteArray());
			_specialType = Bools(t["special"].AsByteArray());
			_isBoss = Bools(t["boss"].AsByteArray());
			// Figure heights are sized by _kindOf and filled with the default; set_fig_h overrides
			// individual entries with a bounds check.
			_figH = new double[_kindOf.Length];
			Array.Fill(_figH, UNIT_FIGURE_H);
			_barW = t["bar_w"].AsFloat64Array();
			_barWinterH = t["bar_winter_h"].AsFloat64Array();
			_barMidH = t["bar_mid_h"].AsFloat64Array();
			_lods = t["lods"].AsInt32Array();
			_unitIdx = t["unit_idx"].AsInt32Array();
			Godot.Collections.Array choir = t["choir"].AsGodotArray();
			_choir = new double[choir.Count][];
			for (int i = 0; i < choir.Count; i++)
			{
				_choir[i] = choir[i].AsFloat64Array();
			}
			// special_types must carry at least four entries, in this order.
			int[] types = t["special_types"].AsInt32Array();
			_typePeasant = types[0];
			_typeCart = types[1];
			_typeMerchantCart = types[2];
			_typeSupplyWagon = types[3];
			_bones = t["bones"].AsInt32Array();
		}

		public void set_renderer(GodotObject r)
		{
			_renderer = r;
		}

		public void set_fig_h(int type, double h)
		{
			if (type >= 0 && type < _figH.Length)
			{
				_figH[type] = h;
			}
		}

		public void forget_batches()
		{
			_batchOfCode.Clear();
			// Detaches every unit from its batches without touching the batch buffers. _motionN is
			// reset to 0 to match every batch now being −1.
			foreach (U u in _u.Values)
			{
				u.batch = -1;
				u.bar = u.aura = u.badge = false;
			}
			_badges.Clear();
			_motionN = 0;
			ForgetMotionNodes();
		}

		// ══════════════════ terrain & snow ═══════════════════════════════
		public void set_terrain(float[] heights, int vw, int vh, double cs)
		{
			_heights = heights;
			_hw = vw;
			_hh = vh;
			_hcs = cs;
		}

		public void set_snow(byte[] depth, int w, int h, double cs)
		{
			_snow = depth;
			_sw = w;
			_sh = h;
			_scs = cs;
		}

		// Bilinear terrain height; 0 until a heightmap lands.
		private double HeightAt(Vector2 p)
		{
			if (_heights.Length == 0)
			{
				return 0.0;
			}
			// Clamping to size − 1.001 keeps x + 1 and z + 1 inside the grid. Example: with cs 2
			// and p.X 5, gx is 2.5, so x = 2 and fx = 0.5.
			double gx = Math.Clamp(p.X / _hcs, 0.0, _hw - 1.001);
			double gz = Math.Clamp(p.Y / _hcs, 0.0, _hh - 1.001);
			int x = (int)gx;
			int z = (int)gz;
			double fx = gx - x;
			double fz = gz - z;
			double h00 = _heights[z * _hw + x];
			double h10 = _heights[z * _hw + x + 1];
			double h01 = _heights[(z + 1) * _hw + x];
			double h11 = _heights[(z + 1) * _hw + x + 1];
			double top = h00 + (h10 - h00) * fx;
			double bottom = h01 + (h11 - h01) * fx;
			return top + (bottom - top) * fz;
		}

		private int SnowLevel(int x, int z)
		{
			if (x >= 0 && z >= 0 && x < _sw && z < _sh)
			{
				return _snow[z * _sw + x];
			}
			return 0;
		}

		private double SnowSink(Vector2 p)
		{
			if (_snow.Length == 0)
			{
				return 0.0;
			}
			// Subtracting 0.5 samples between cell centres; cells outside the grid read as level
			// 0. Example: with scs 1 and X 3.2, g.X is 2.7, so x = 2 and fx = 0.7.
			Vector2 g = p / (float)_scs - new Vector2(0.5f, 0.5f);
			int x = (int)Math.Floor((double)g.X);
			int z = (int)Math.Floor((double)g.Y);
			Vector2 f = g - new Vector2(x, z);
			double s00 = SINK_M[SnowLevel(x, z)];
			double s10 = SINK_M[SnowLevel(x + 1, z)];
			double s01 = SINK_M[SnowLevel(x, z + 1)];
			double s11 = SINK_M[SnowLevel(x + 1, z + 1)];
			double top = s00 + (s10 - s00) * f.X;
			double bottom = s01 + (s11 - s01) * f.X;
			return top + (bottom - top) * f.Y;
		}

		// ══════════════════ overlays ═════════════════════════════════════
		public void set_storm(int[] ids, double[] lifts)
		{
			// Each call replaces the whole map. Duplicate ids keep the last value, and entries
			// past the shorter array are ignored.
			_storm.Clear();
			int n = Math.Min(ids.Length, lifts.Length);
			for (int i = 0; i < n; i++)
			{
				_storm[ids[i]] = lifts[i];
			}
		}

		public static double Jostle(int id, double baseLift, double t)
		{
			// Amplitude runs from 0.04 to 0.12 as baseLift goes from 0 to 1. The two sines are
			// weighted 0.7 and 0.3, so the result never exceeds amp in size.
			double amp = 0.04 + 0.08 * Math.Min(baseLift, 1.0);
			double phase = id % 97 * 1.37;
			return amp * (Math.Sin(t * 0.85 + phase) * 0.7 + Math.Sin(t * 1.9 + phase * 2.3) * 0.3);
		}

		public void set_soot(int[] ids, double[] levels)
		{
			_soot.Clear();
			int n = Math.Min(ids.Length, levels.Length);
			for (int i = 0; i < n; i++)
			{
				_soot[ids[i]] = levels[i];
			}
		}

		public void set_ghosts(int[] ids, Color tint)
		{
			_ghost.Clear();
			foreach (int id in ids)
			{
				_ghost.Add(id);
			}
			_ghostTint = tint;
		}

		// ══════════════════ frame ════════════════════════════════════════
		public void begin_frame(double rt, double rtNow, long nowMs, long nowUs, long frame, Vector3 cam, Rect2 view, bool viewOk, Vector2 lodD2, int healthMode, bool showAll, bool hungry, int[] selected, double tickRate)
		{
			// Stores the per-frame state that motion_frame, jitter_sample and DrawnPos read, and
			// clears this frame's caches.
			_rt = rt;
			_rtNow = rtNow;
			_nowMs = nowMs;
			_nowUs = nowUs;
			_frame = frame;
			_cam = cam;
			_view = view;
			_viewOk = viewOk;
			_lodD2 = lodD2;
			_healthMode = healthMode;
			_showAll = showAll;
			_hungry = hungry;
			tick_rate = tickRate;
			_surface.Clear();
			_stoneSurf.Clear();
			_hasStone = -1;
			_floorsFrame = false;
			_selected.Clear();
			foreach (int id in selected)
			{
				_selected.Add(id);
			}
		}

		// Refreshes a rotating share of the animated units each frame (all of
		// them after a camera jump) and returns the photo requests.
		public int[] motion_frame(double delta, double cycle, double jump, int[] forced, int[] back, int[] special)
		{
			_requests.Clear();
			_forced.Clear();
			_frameDt = delta;
			// Forced units lose their motion instance, and every refresh path below skips them
			// this frame.
			foreach (int id in forced)
			{
				_forced.Add(id);
				if (_u.TryGetValue(id, out U u) && u.batch >= 0)
				{
					DropMotion(u);
				}
			}
			_special.Clear();
			foreach (int id in special)
			{
				_special.Add(id);
			}
			foreach (int id in back)
			{
				if (_u.TryGetValue(id, out U u) && u.alive)
				{
					Refresh(u, true);
				}
			}
			foreach (U u in _motionHit)
			{
				if (u.alive && !_forced.Contains(u.id))
				{
					Refresh(u, true);
				}
			}
			_motionHit.Clear();
			// The motion list is rebuilt only when _motionListRev has moved since the last build.
			if (_motionListBuilt != _motionListRev)
			{
				_motionListBuilt = _motionListRev;
				_motionList.Clear();
				foreach (U u in _order)
				{
					if (u.kind == 0 && u.type < _motionKey.Length && _motionKey[u.type])
					{
						_motionList.Add(u);
					}
				}
			}
			int count = _motionList.Count;
			if (count > 0)
			{
				bool jumped = _cam.DistanceSquaredTo(_motionCam) > jump * jump;
				// Refreshes a rotating share of the list each call. Example: 500 units, delta
				// 0.016 and cycle 2 give a ratio of 0.008, clamped to 0.02, so 10 units; a camera
				// jump refreshes all.
				int steps = jumped ? count : Math.Min(count, (int)Math.Ceiling(count * Math.Clamp(delta / cycle, 0.02, 1.0)));
				for (int i = 0; i < steps; i++)
				{
					_cursor = (_cursor + 1) % count;
					U u = _motionList[_cursor];
					if (!_forced.Contains(u.id))
					{
						Refresh(u, jumped);
					}
				}
				if (!jumped)
				{
					foreach (U u in _motionList)
					{
						// Units with a slot whose mtc differs from tc are refreshed once _rt
						// passes mtc − 0.35.
						if (u.batch >= 0 && u.mtc != u.tc && _rt > u.mtc - 0.35 && !_forced.Contains(u.id))
						{
							Refresh(u, false);
						}
					}
				}
				foreach (U u in _motionList)
				{
					// Turning units whose mfr is not the current frame get a full refresh.
					if (u.turn && u.batch >= 0 && u.mfr != _frame && u.alive && !_forced.Contains(u.id))
					{
						Refresh(u, true);
					}
				}
			}
			// The camera position is remembered so the next call can detect a jump.
			_motionCam = _cam;
			return _requests.ToArray();
		}

		public float[] take_rime()
		{
			// Hands over the queued records (x, y, r, id per entry, as Rime writes them) and
			// empties the queue.
			float[] rime = _rime.ToArray();
			_rime.Clear();
			return rime;
		}

		public int[] badge_ids()
		{
			int[] ids = new int[_badges.Count];
			_badges.CopyTo(ids);
			return ids;
		}

		public void set_badge(int id, bool on)
		{
			// Unknown ids are ignored.
			if (!_u.TryGetValue(id, out U u))
			{
				return;
			}
			u.badge = on;
			if (on)
			{
				_badges.Add(id);
			}
			else
			{
				_badges.Remove(id);
			}
		}

		public bool has_motion(int id)
		{
			return _u.TryGetValue(id, out U u) && u.batch >= 0;
		}

		public int motion_count()
		{
			return _motionN;
		}

		public int[] cycle_state()
		{
			return new int[] { _motionList.Count, _cursor };
		}

		public int[] motion_ids()
		{
			// The array is sized from _motionN. If fewer units with batches are found, it is
			// trimmed; if more, the extras are left out.
			int[] ids = new int[_motionN];
			int n = 0;
			foreach (U u in _order)
			{
				if (u.batch >= 0 && n < ids.Length)
				{
					ids[n++] = u.id;
				}
			}
			return n != ids.Length ? ids[..n] : ids;
		}

		public int[] motion_ids_near_line(Vector2 o, Vector2 d, float maxDist)
		{
			List<int> ids = new List<int>();
			foreach (U u in _order)
			{
				if (u.batch < 0)
				{
					continue;
				}
				Vector2 rel = u.cur - o;
				// The cross product gives perpendicular distance to the infinite line scaled by
				// |d|. Example: o (0,0), d (1,0) and a unit at (5,2) give 2.
				if (Math.Abs(rel.X * d.Y - rel.Y * d.X) <= maxDist)
				{
					ids.Add(u.id);
				}
			}
			return ids.ToArray();
		}

		public void drop(int id)
		{
			if (_u.TryGetValue(id, out U u))
			{
				DropMotion(u);
			}
		}

		public void drop_all()
		{
			foreach (U u in _u.Values)
			{
				DropMotion(u);
			}
		}

		public void put(int id, int b, float[] t, Color tint, Color custom)
		{
			if (!_u.TryGetValue(id, out U u))
			{
				return;
			}
			// The write goes into the new batch before the old slot is removed. _motionN grows
			// only when the unit had no batch.
			Write(_batches[b], id, t, tint, custom);
			if (u.batch >= 0 && u.batch != b)
			{
				Remove(_batches[u.batch], id);
			}
			if (u.batch < 0)
			{
				_motionN++;
			}
			u.batch = b;
		}

		public double prev_lift(int id, double lift)
		{
			if (!_u.TryGetValue(id, out U u))
			{
				// Unknown ids return the given lift unchanged.
				return lift;
			}
			return PrevLift(u, lift);
		}

		private void DropMotion(U u)
		{
			// _motionN drops only when the unit held a slot. The bar and aura removals are no-ops
			// when the id is absent there.
			if (u.batch >= 0)
			{
				Remove(_batches[u.batch], u.id);
				u.batch = -1;
				_motionN--;
			}
			if (bars_batch >= 0)
			{
				Remove(_batches[bars_batch], u.id);
			}
			u.bar = false;
			_badges.Remove(u.id);
			u.badge = false;
			if (aura_batch >= 0)
			{
				Remove(_batches[aura_batch], u.id);
			}
			u.aura = false;
		}

		private void Offscreen(U u)
		{
			if (u.owner != WINTER_OWNER || !rime_on)
			{
				return;
			}
			double[] choir = u.type < _choir.Length ? _choir[u.type] : null;
			// Needs a choir entry with at least four values, and state bits 4–6 not all set; the
			// fourth value becomes the rime radius.
			if (choir != null && choir.Length >= 4 && ((u.state >> 4) & 7) != 7)
			{
				Rime(u, choir[3]);
			}
		}

		private void Rime(U u, double r)
		{
			// Appends four floats per unit, with the id cast to float.
			_rime.Add(u.cur.X);
			_rime.Add(u.cur.Y);
			_rime.Add((float)r);
			_rime.Add((float)u.id);
		}
	}
}
