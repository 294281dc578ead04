using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim
{
	// Per-cell wall facing FIELD: each wall cell gets an outward unit normal.
	public class WallFront
	{
		public const long MAX_BOX = 40000, OUT = 0, IN = 1, SOLID = 2;
		public const double CONCAVE_W = 1.5, S2 = 0.7071067811865476;

		// External front of each maximal solid run: where we stand next to a wall.
		//   cells : {Vec2i->true} cells that get a face
		//   solid : {Vec2i->true} wall cells
		//   home  : settlement position (Vec2) - facing in concave/open areas
		public static GdDict fronts(GdDict cells, GdDict solid, Vec2 home) => fronts_pref(cells, solid, home, null);

		// Same, but faces with a settled outward preference keep it.  pref:
		// {Vec2i -> Vec2 unit}.
		public static GdDict fronts_pref(GdDict cells, GdDict solid, Vec2 home, GdDict pref)
		{
			return _field(cells, solid, home, pref, false);
		}

		// ENCLOSED field: only cells whose normal has exactly one enclosed side
		// get a face; nothing else is guessed.
		public static GdDict enclosed(GdDict cells, GdDict solid)
		{
			return _field(cells, solid, Vec2.ZERO, null, true);
		}

		private static GdDict _field(GdDict cells, GdDict solid, Vec2 home, GdDict pref, bool enc)
		{
			// Cells are visited in row-major order (y, then x) so seeding, spreading and
			// tie-breaking never depend on dictionary order.
			GdArray cs = cells.keys(); cs.sort_custom((x, y) => _lt((Vec2i)x, (Vec2i)y));
			var per_cell = new GdDict(); var nrm = new GdDict();
			foreach (object co in cs)
			{
				Vec2i ck = (Vec2i)co; var ps = new List<Vec2i>();
				Vec2 dvec = Vec2.ZERO, mvec = Vec2.ZERO; int ni = 0;
				while (ni < N8.Count)                              // outer per cell
				{ Vec2i no = N8[ni];
					// Only neighbours that are themselves face cells shape the normal.
					if (!cells.has(ck + no)) { ni++; continue; }
					// A diagonal neighbour is skipped when an orthogonal cell already links the
					// two, so an L corner is not counted twice.
					if (no.x != 0L && no.y != 0L)
						if (cells.has(ck + new Vec2i(no.x, 0L)) || cells.has(ck + new Vec2i(0L, no.y)))
						{ ni++; continue; }
					ps.append(ck + no);
					// Doubling the angle makes opposite neighbours add instead of cancel. A
					// straight run with neighbours at (1,0) and (-1,0) sums to (2,0), giving angle
					// 0 and a vertical normal.
					double l = F(no.x * no.x + no.y * no.y);       // doubled-angle mean
					dvec = dvec + new Vec2(F(no.x * no.x - no.y * no.y), F(2L * no.x * no.y)) / l;
					mvec = mvec + new Vec2(no).normalized(); ni++; }
				per_cell[ck] = ps;
				// Halving the doubled-angle mean gives the line direction, and orthogonal turns it
				// into the normal. When neighbours cancel even in doubled form (a plus shape), the
				// plain mean is used instead.
				if (dvec.length_squared() > 0.0001) { double a = DetMath.atan2(dvec.y, dvec.x) * 0.5f;
					nrm[ck] = new Vec2(DetMath.cos(a), DetMath.sin(a)).orthogonal(); }
				else if (mvec.length_squared() > 0.0001) nrm[ck] = mvec.normalized();
				else nrm[ck] = Vec2.ZERO; nrm[ck] = _canon((Vec2)nrm[ck]); }
			// Floods are computed once and shared by every side test below.
			GdDict floods = _floods(solid);                    // both-sided test
			var fs = new GdDict(); var q = new List<Vec2i>();
			if (pref != null && !pref.is_empty())                 // settled: keep it
				foreach (object co in cs)
				{ Vec2i ck = (Vec2i)co; if (!pref.has(ck)) continue;
					Vec2 pp = (Vec2)pref[ck]; if (pp == Vec2.ZERO) continue;
					// A preferred face keeps the new normal's axis but takes its sign from the
					// preference. A cell with no normal takes the preference as it is.
					Vec2 nn = (Vec2)nrm[ck]; fs[ck] = nn == Vec2.ZERO ? pp : (nn.dot(pp) >= 0f ? nn : -nn);
					if (nn != Vec2.ZERO) q.append(ck); }
			foreach (object co in cs)                             // one-sided first
			{ Vec2i ck = (Vec2i)co; Vec2 n = (Vec2)nrm[ck];
				if (n == Vec2.ZERO || fs.has(ck)) continue;
				// A side is settled only when one direction is open and the other is enclosed.
				// Both open, both enclosed or a SOLID result leaves the cell for later passes.
				long si = _side(ck, n, floods), so = _side(ck, -n, floods);
				if (si == OUT && so == IN) fs[ck] = n;
				else if (so == OUT && si == IN) fs[ck] = -n;
				else continue;
				q.append(ck); }
			// The enclosed field stops here, so cells that only propagation, the home or the
			// fallbacks could orient get no face.
			if (enc) return fs;
			while (true)                                       // both-sided + pruned then,
			{ _spread(q, per_cell, nrm, fs, true); q.clear();     // alignment-gated
				foreach (object co in cs)
				{ Vec2i ck = (Vec2i)co; if (fs.has(ck) || (Vec2)nrm[ck] == Vec2.ZERO) continue;
					var ps = (List<Vec2i>)per_cell[ck];
					for (int pi = 0; pi < ps.Count; pi++)
					{ Vec2i p = ps[pi]; if (!fs.has(p)) continue;
						Vec2 n = (Vec2)nrm[ck]; fs[ck] = n.dot((Vec2)fs[p]) >= 0f ? n : -n;
						// After one cell is seeded, the loop returns to spreading so the strict
						// spread runs before more loose seeds are taken.
						q.append(ck); break; } if (!q.is_empty()) break; }
				if (q.is_empty()) break; }
			foreach (object co in cs)                             // components never reached
			{ Vec2i seed = (Vec2i)co;
				if (fs.has(seed) || (Vec2)nrm[seed] == Vec2.ZERO) continue;
				// A component no face can reach is seeded with its canonical normal, and then its
				// sign as a whole is decided by the score.
				fs[seed] = nrm[seed]; var comp = new List<Vec2i> { seed };
				_spread(comp, per_cell, nrm, fs);
				Vec2 cen = Vec2.ZERO;
				for (int ci = 0; ci < comp.Count; ci++) { Vec2i ck = comp[ci]; cen = cen + (new Vec2(ck) + new Vec2(0.5f, 0.5f)); }
				cen = cen / F(comp.Count); double score = 0f;
				for (int ci = 0; ci < comp.Count; ci++)
				{ Vec2i ck = comp[ci]; Vec2 ctr = (new Vec2(ck) + new Vec2(0.5f, 0.5f));
					Vec2 u = (Vec2)fs[ck];
					// The score rises when faces point away from home and falls when they point
					// toward the component's own centroid, with CONCAVE_W weighting the centroid
					// term. A negative total flips the whole component.
					if (ctr.distance_squared_to(home) > 0.0001) score = score + u.dot((ctr - home).normalized());
					// Cells within half a cell of the centroid are left out because their
					// direction to it is unreliable.
					if (ctr.distance_squared_to(cen) > 0.25) score = score - CONCAVE_W * u.dot((cen - ctr).normalized()); }
				if (score < 0f) for (int ci = 0; ci < comp.Count; ci++) { Vec2i ck = comp[ci]; fs[ck] = -((Vec2)fs[ck]); } }
			foreach (object co in cs)                             // whatever is left faces away from home
			{ Vec2i cell = (Vec2i)co; if (fs.has(cell)) continue;
				Vec2 toCtr = (new Vec2(cell) + new Vec2(0.5f, 0.5f)) - home;
				// Cells with a zero normal end here. A cell centred exactly on home faces (0,-1).
				fs[cell] = toCtr.length_squared() > 0.0001 ? toCtr.normalized() : new Vec2(0f, -1f); }
			return fs; }

		// Growth as breadth-first SPREADS: each neighbour of a cell already
		// carrying a face takes its own normal, signed to agree with that face,
		// until nothing spreads. strict: neighbours whose normal is nearly
		// perpendicular to the face are skipped.
		public static void _spread(List<Vec2i> queue, GdDict adj, GdDict nrm, GdDict @out,
				bool strict = false)
		{
			long f0 = 0L;
			while (f0 < queue.size())
			{ Vec2i cell = queue[(int)f0]; f0++;
				Vec2 fr = (Vec2)@out[cell];
				var adb = (List<Vec2i>)adj[cell];
				int vi = 0;
				while (vi < adb.Count)
				{ Vec2i v = adb[vi];
					if (@out.has(v)) { vi++; continue; }
					Vec2 nn = (Vec2)nrm[v];
					// In strict mode a neighbour with |cos| below 0.3 to the carrying face is
					// skipped, roughly beyond 72 degrees, so corners do not pass on a guessed
					// sign.
					if (nn == Vec2.ZERO || (strict && absf(nn.dot(fr)) < 0.3f))
					{ vi++; continue; }
					@out[v] = nn.dot(fr) >= 0f ? nn : -nn;
					queue.append(v); vi++; } }
		}
		// Which side of cell c the normal n points to: IN when the first cell past
		// c's own solid run is enclosed by that run, OUT when not, SOLID otherwise.
		public static long _side(Vec2i c, Vec2 n, GdDict fl)
		{
			// The normal is rounded to a grid step. A vector that rounds to zero on both axes
			// yields SOLID.
			Vec2i a = new Vec2i(roundi(n.x), roundi(n.y));
			GdDict cm = D(fl[ait.akl.Oe()]); long own = I(cm.get(c, -1L));
			if (a == Vec2i.ZERO || own < 0L) return SOLID; // normal or cell invalid
			GdDict ks = D(A(fl[ait.akl.acV()])[(int)own]);              // cells enclosed by the run
			// The walk goes at most three steps through the cell's own run, so a thicker wall
			// returns SOLID.
			for (long i = 1L; i < 4L; i++)
			{ Vec2i x = c + a * i;
				if (I(cm.get(x, -1L)) == own) continue;        // still our own run
				return ks.has(x) ? IN : OUT; }
			return SOLID; }                                    // still solid after three steps

		// 8-connected solid runs of a cell DICT, each with the open cells it
		// encloses: those inside its bounding box not reachable from the box's
		// border without crossing the run. The result maps cell -> run id and
		// run id -> enclosed cells.
		public static GdDict _floods(GdDict solid)
		{
			var ids = new GdDict(); var list = new GdArray();
			GdArray sks = solid.keys(); sks.sort_custom((x, y) => _lt((Vec2i)x, (Vec2i)y));
			int si3 = 0;
			while (si3 < sks.Count)
			{ Vec2i seed = (Vec2i)sks[si3];
				if (ids.has(seed)) { si3++; continue; }
				// The run id equals its index in list, so ids count up from 0.
				long id = list.size(); var flood = new GdDict(); list.append(flood); ids[seed] = id;
				var q = new List<Vec2i> { seed };
				Vec2i lo = seed, hi = seed; long q0 = 0L;
				while (q0 < q.size())
				{ Vec2i cc = q[(int)q0]; q0++;
					lo = new Vec2i(mini(lo.x, cc.x), mini(lo.y, cc.y));
					hi = new Vec2i(maxi(hi.x, cc.x), maxi(hi.y, cc.y));
					for (int ni = 0; ni < N8.Count; ni++)
					{ Vec2i no = N8[ni]; Vec2i nb = cc + no;
						if (!solid.has(nb) || ids.has(nb)) continue;
						ids[nb] = id; q.append(nb); } }
				// box border cells outside the run, then everything reachable from them
				lo = lo - Vec2i.ONE; hi = hi + Vec2i.ONE;
				// Runs whose padded box exceeds MAX_BOX cells, or that have fewer than 4 cells,
				// keep an empty enclosed set.
				if ((hi.x - lo.x + 1L) * (hi.y - lo.y + 1L) > MAX_BOX || q.size() < 4) { si3++; continue; } // too large or too small: nothing enclosed
				var pa = new GdDict(); var bd = new List<Vec2i>();
				for (long wx = lo.x; wx < hi.x + 1L; wx++)
					for (long wy = lo.y; wy < hi.y + 1L; wy++)
					{ Vec2i pos = new Vec2i(wx, wy);
						// The box is widened by one cell, so its border never lies inside the run
						// and the outside flood always has a start.
						if ((wx == lo.x || wx == hi.x || wy == lo.y || wy == hi.y)
								&& I(ids.get(pos, -1L)) != id)
						{ pa[pos] = true; bd.append(pos); } }
				long b0 = 0L;
				while (b0 < bd.size())
				{ Vec2i c = bd[(int)b0]; b0++;
					for (long wi = 0L; wi < N4.size(); wi++)
					{ Vec2i nb = c + (Vec2i)N4[(int)wi];
						if (nb.x < lo.x || nb.y < lo.y || nb.x > hi.x || nb.y > hi.y
							|| pa.has(nb) || I(ids.get(nb, -1L)) == id) continue;  // left the box, seen, or the run
						pa[nb] = true; bd.append(nb); } }
				// interior cells neither reached from the border nor in the run are enclosed
				long ly = hi.y, lx = lo.x + 1L;
				for (long gy = lo.y + 1L; gy < ly; gy++)
					for (long gx = lx; gx < hi.x; gx++)
					{ Vec2i gp = new Vec2i(gx, gy);
						// Cells of other solid runs inside the box also count as enclosed here.
						if (pa.has(gp) || I(ids.get(gp, -1L)) == id) continue; flood[gp] = true; }
				si3++; }
			return new GdDict { [ait.akl.Oe()] = ids, [ait.akl.acV()] = list }; }

		// The 8 outward directions. Slot d is 45*d degrees.
		public static readonly List<Vec2> DIRS8 =
			new List<Vec2> { new Vec2(1f, 0f), new Vec2(S2, S2),
			new Vec2(0f, 1f), new Vec2(-S2, S2), new Vec2(-1f, 0f),
			new Vec2(-S2, -S2), new Vec2(0f, -1f), new Vec2(S2, -S2) };

		// Nearest of 8 slots by cosine; ties keep the lower slot; zero -> -1
		public static long quantize(Vec2 v)
		{ if (v.length_squared() < 1e-06) return -1L;
			long best = 0L; double b = -10f;
			for (int i = 0; i < 8; i++) { double d = DIRS8[i].dot(v);
				// A later slot must win by more than 1e-6, so near ties keep the lower slot.
				if (d > b + 1e-06) { b = d; best = i; } } return best; }

		/// <summary>
		/// Masking with 7 wraps any non-negative face number into 0..7.
		/// </summary>
		public static Vec2 dir(long face) => face < 0L ? Vec2.ZERO : DIRS8[(int)(face & 7L)];

		// A line's canonical normal: the perpendicular of a->b, canonicalised so
		// both directions of the same line agree.
		public static Vec2 line_normal(Vec2i a, Vec2i b)
		{ Vec2 l = new Vec2(b - a);
			// A degenerate line with a==b gets the fixed normal (0,1).
			if (l.length_squared() < 1e-06) return new Vec2(0f, 1f);
			return _canon(l.normalized().orthogonal()); }


		// The 8-slot outward face of a LINE, from its fs bit alone.
		// fs=OUT -> canonical normal, fs=IN -> opposite.
		public static long face_of(Vec2i a, Vec2i b, long fs)
		{ Vec2 n = line_normal(a, b); return quantize(fs == IN ? -n : n); }

		// Default fs bit of a candidate line: its cells are added as walls, the
		// field is recomputed without their preferences, and the line is IN when
		// its cells face against the line normal on the whole.
		public static long default_fs(GdDict cells, GdDict solid, GdDict pref, Vec2 home, Vec2i a, Vec2i b)
		{
			var line = NavGrid.line_cells(a, b); var c2 = cells.duplicate(false); var s2 = solid.duplicate(false);
			for (int i = 0; i < line.Count; i++) { c2[line[i]] = true; s2[line[i]] = true; }
			var pin = pref != null ? pref.duplicate(false) : new GdDict();
			// The line's own preferences are removed so its cells are oriented afresh by their
			// surroundings.
			for (int i = 0; i < line.Count; i++) pin.erase(line[i]);
			GdDict fld = fronts_pref(c2, s2, home, pin);
			Vec2 nrm = line_normal(a, b); double pb = 0f;
			for (int i = 0; i < line.Count; i++) pb = pb + ((Vec2)fld.get(line[i], Vec2.ZERO)).dot(nrm);
			// Tie: decide by home vs. the line's midpoint.
			if (absf(pb) < 1e-06)
			{
				Vec2 mid = ((new Vec2(a) + new Vec2(b)) * 0.5f) + new Vec2(0.5f, 0.5f);
				pb = (mid - home).dot(nrm); }
			// A negative sum means the cells face against the canonical normal, which gives IN
			// (1).
			return (pb < 0f ? 1L : 0L); }

		// Canonical sign: x positive, or y non-negative when x is about zero.
		public static Vec2 _canon(Vec2 n) => n.x < -1e-06 || (absf(n.x) <= 1e-06 && n.y < 0f) ? -n : n;
		/// <summary>
		/// Row-major order: y first, then x.
		/// </summary>
		public static bool _lt(Vec2i a, Vec2i b) => a.y < b.y || (a.y == b.y && a.x < b.x);
		public static readonly List<Vec2i> N8 = new List<Vec2i> { new Vec2i(1, 0), new Vec2i(-1, 0),
			new Vec2i(0, 1), new Vec2i(0, -1), new Vec2i(1, 1), new Vec2i(-1, -1),
			new Vec2i(1, -1), new Vec2i(-1, 1) }; // 8-connected neighbours
		public static readonly List<Vec2i> N4 = new List<Vec2i> { new Vec2i(1, 0), new Vec2i(-1, 0),
			new Vec2i(0, 1), new Vec2i(0, -1) }; // 4-connected neighbours
	} // class WallFront
}
