/*
 * Tracks a freeze radius per sector that grows while any of the sector's origin cells is
 * unoccupied and shrinks otherwise. It draws those radii into a per-cell mask and counts unit
 * deaths inside frozen cells. on_eidwall_destroyed records the origins; update runs every
 * _interval ticks, moves each radius by one, and on any change rebuilds the mask and emits the
 * circle list. is_frozen reads the mask, and on_player_unit_died uses it to pick revenant deaths.
 */
namespace Quavira.Sim.Sim;
using System.Collections.Generic;
using ait=global::ait;
using Quavira.Sim.Godot;

/// Ice-nova expansion — sector freeze states, origin freezes, circle replication, revenant cadence.
public class SimFrost
{
	public SimWorld w = null;
	public GdDict cfg = new GdDict();
	public GdDict radius = new GdDict();
	public GdDict origins = new GdDict();
	public List<byte> mask = new List<byte>();
	public long revenant_counter = 0;
	public long _interval;

	public SimFrost(SimWorld world)
	{
		w = world;
		cfg = G.Dn(w.data.winter.get(ait.akl.Lo(), new GdDict()));
		// The config value is multiplied by tick_rate to get an interval in ticks, never below 1;
		// e.g. 4 at a tick_rate of 20 gives every 80th tick.
		_interval = G.maxi(G.I(G.F(cfg.get(ait.akl.RE(), 4L)) * w.tick_rate), 1);
		// One byte per map cell, indexed y*width+x; 1 marks a frozen cell.
		mask.resize((int)(w.map.width * w.map.height));
		for (int i = 0; i < w.map.sectors.Count; i++)
		{
			var sd = w.map.sectors[i];
			radius[G.I(sd[ait.akl.bP()])] = 0L;
			origins[G.I(sd[ait.akl.bP()])] = new GdArray();
		}

	}

	public void on_eidwall_destroyed(SimBuilding b)
	{
		var arr = G.An(origins.get(b.sector_slot, new GdArray()));
		var c = new Vec2i(b.cell.x, w.map.line_row(b.cell.y));
		// Duplicates are skipped, so a cell destroyed twice still yields one circle.
		if (!arr.has(c))
			arr.append(c);

		origins[b.sector_slot] = arr;
	}

	public bool is_frozen(Vec2 p)
	{
		var c = w.nav.to_cell(p);
		return mask[(int)(c.y * w.map.width + c.x)] == 1;
	}

	public bool _open(long slot)
	{
		var arr = G.An(origins.get(slot, new GdArray()));
		for (int i = 0; i < arr.Count; i++)
		{
			var c = (Vec2i)arr[i];
			// A sector with no origins is never open, so its radius can only shrink.
			if (w.nav.occupant(c) == 0)
				return true;
		}

		return false;
	}

	public void update()
	{
		if (w.tick % _interval != 0 || w.map.eidwall_row < 0)
			return;

		bool changed = false;
		long maxr = G.I(cfg.get(ait.akl.Re(), 16L));
		// The keys are copied first because the loop writes back into radius.
		var keys = new GdArray();
		foreach (object ko in radius.keys())
		{
			object k = ko;
			keys.append(k);
		}
		for (int _ri = 0; _ri < keys.Count; _ri++)
		{
			object k = keys[_ri];
			long cur = G.I(radius[k]);
			long next = _open(G.I(k)) ? G.mini(cur + 1, maxr) : G.maxi(cur - 1, 0);
			if (next != cur)
			{
				radius[k] = next;
				changed = true;
			}
		}
		if (changed)
		{
			_rebuild();
			w.emit_public(new GdDict {
				{ait.akl.cX(),ait.akl.Lo()},
				{ait.akl.RF(),circles()},
			});
		}
	}

	public GdArray circles()
	{
		var arr = new GdArray();
		var keys = new GdArray();
		foreach (object ko in radius.keys())
		{
			object k = ko;
			keys.append(k);
		}
		for (int _ki = 0; _ki < keys.Count; _ki++)
		{
			object k = keys[_ki];
			long r = G.I(radius[k]);
			if (r <= 0)
				continue;

			var oc = G.A(origins[k]);
			for (int j = 0; j < oc.Count; j++)
			{
				var c = (Vec2i)oc[j];
				// Each entry is [column, row, radius], one per origin of every sector whose radius
				// is above zero.
				arr.append(GdArray.Of(c.x, c.y, r));
			}
		}
		return arr;
	}

	public void _rebuild()
	{
		mask.fill(0);
		long W = w.map.width;
		var circ = circles();
		for (int ci = 0; ci < circ.Count; ci++)
		{
			var cc = G.A(circ[ci]);
			long oc = G.I(cc[0]);
			long orow = G.I(cc[1]);
			long cr = G.I(cc[2]);
			// Rows are clipped to start below the wall row and to end at the map edge, so only the
			// disc half past the origin row is filled.
			long y0 = G.maxi(orow, w.map.eidwall_row + 1);
			long y1 = G.mini(orow + cr + 1, w.map.height);
			// South field: bands run outward from the line — rows ahead of it, not behind.
			if (w.map.south_row >= 0 && orow == w.map.south_row)
			{
				y0 = G.maxi(orow - cr, 0);
				y1 = orow;
			}
			for (long y = y0; y < y1; y++)
			{
				long x0 = G.mini(oc + cr + 1, W);
				long x1 = G.maxi(oc - cr, 0);
				for (long x = x1; x < x0; x++)
				{
					// A cell is frozen when its squared distance to the origin is at most cr²;
					// e.g. with cr=2, the cell two columns across on the origin row qualifies,
					// while the cell at (2,1) off does not.
					if ((x - oc) * (x - oc) + (y - orow) * (y - orow) <= cr * cr)
						mask[(int)(y * W + x)] = 1;
				}
			}
		}
	}

	/// Mark a combat unit that died inside a frozen zone — every Nth becomes a revenant.
	/// Returns true when this death spawns a revenant.
	public bool on_player_unit_died(SimUnit u)
	{
		if (!is_frozen(u.pos))
			return false;
		revenant_counter++;
		// Only deaths in frozen cells advance the counter; with a period of 5, the 5th, 10th and
		// later multiples return true.
		long period = G.maxi(w.winter != null ? w.winter.revenant_every() : G.I(w.data.winter.get(ait.akl.Rf(), 5L)), 1);
		return revenant_counter % period == 0;
	}
}
