using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
	// Whole-walk reachability: which walk cells border open space that either
	// leaves a small window around the walk or forms a large enough open region.

	public static class WallReach
	{
		public const long MARGIN = 6L;                        // window margin, cells
		public const long OPEN_MIN = 20L;                     // region size counted as open

		// {ox, oz, ww, wh} window over cells widened by the margin.
		public static long[] window(List<Vec2i> cells)
		{
			// An empty or null cell list yields a zero-size window, which mask treats as empty.
			if (cells == null || cells.Count == 0) return new long[4];
			long x0 = cells[0].x, x1 = x0, z0 = cells[0].y, z1 = z0;
			foreach (Vec2i c in cells)
			{ x0 = System.Math.Min(x0, c.x); x1 = System.Math.Max(x1, c.x);
				z0 = System.Math.Min(z0, c.y); z1 = System.Math.Max(z1, c.y); }
			// Width counts cells inclusively plus a margin on both sides. For x from 3 to 5 the
			// window starts at -3 and is 3+12=15 wide.
			return new long[] { x0 - MARGIN, z0 - MARGIN, (x1 - x0 + 1L) + (2 * MARGIN),
				(z1 - z0 + 1L) + (2 * MARGIN) };
		}

		// Per-cell reach mask over cells: 1 where the cell borders an open region
		// that touches the window's edge or holds at least OPEN_MIN cells.
		// walk: the window's walk mask ({ox,oz,ww,wh}; 0 = blocked).
		public static byte[] mask(long ox, long oz, long ww, long wh, byte[] walk, List<Vec2i> cells)
		{
			var m = new byte[cells.Count];
			// A missing or too-short walk mask leaves every entry at 0 instead of reading out of
			// range.
			if (!(ww > 0L && wh > 0L && walk != null) || walk.Length < ww * wh) return m;
			int n = (int)(ww * wh);
			var solid = new bool[n];                          // blocked OR walk cells
			// Walk cells are marked solid so regions are measured as the space beside them, not
			// through them.
			for (int i = 0; i < n; i++) solid[i] = walk[i] == 0;
			for (int i = 0; i < cells.Count; i++)             // walk cells are fronted, not open space
			{ long lx = cells[i].x - ox, lz = cells[i].y - oz;
				if (lx >= 0 && lz >= 0 && lx < ww && lz < wh) solid[lz * ww + lx] = true; }
			// Region id 0 means unvisited, so the list starts with a placeholder and real ids
			// begin at 1.
			var id = new int[n]; var size = new List<bool> { false }; // per region id: open or not
			var q = new int[n]; var dx = new int[] { 1, -1, 0, 0 }; var dz = new int[] { 0, 0, 1, -1 };
			for (int i = 0; i < cells.Count; i++)
			{ long lx = cells[i].x - ox, lz = cells[i].y - oz;
				for (int d = 0; d < 4 && m[i] == 0; d++)      // until one side reaches open space
				{ long x = lx + dx[d], z = lz + dz[d];
					if (x < 0 || z < 0 || x >= ww || z >= wh) continue;
					int st = (int)(z * ww + x); if (solid[st]) continue;
					if (id[st] == 0)
					{ int rid = size.Count; bool touch = false; int h = 0, t = 0; q[t++] = st; id[st] = rid;
						while (h < t)
						{ int ci = q[h++]; long cx = ci % ww, cz = ci / ww;
							if (cx == 0 || cz == 0 || cx == ww - 1 || cz == wh - 1) touch = true;
							for (int k = 0; k < 4; k++)
							{ long nx = cx + dx[k], nz = cz + dz[k]; if (nx < 0 || nz < 0 || nx >= ww || nz >= wh) continue;
								int ni = (int)(nz * ww + nx); if (solid[ni] || id[ni] != 0) continue; id[ni] = rid; q[t++] = ni; } }
						// t is the region's cell count, so a region is open if it touches the
						// window edge or has at least OPEN_MIN cells.
						size.Add(touch || t >= OPEN_MIN); }
					if (size[id[st]]) m[i] = 1; } }
			return m;
		}
	}
}
