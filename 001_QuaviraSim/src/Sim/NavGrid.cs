/*
 * Keeps a per-team walkability and cost map of a w by h cell grid and answers movement queries on
 * it. Cell edits (occupants, gates, stakes, earthworks, shields, snow, ice, steep ground, alley
 * lanes) write into flat per-cell arrays and are pushed to each team's A* grid, plus two optional
 * extra grids per team selected through _qw. find_path runs A* on the selected grid, memoises
 * unreachable goals keyed by open_rev, snaps points onto alley strips and smooths the result with
 * line_clear. connected answers reachability from a lazily rebuilt union-find that _solid keeps
 * current.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using G = Quavira.Sim.Godot.G;


namespace Quavira.Sim.Sim {
public class NavGrid
{
	/// <summary>
	/// Grid size in cells; every flat array is indexed as y * w + x, so w must match the width used
	/// when the arrays were sized.
	/// </summary>
	public long w;
	public long h;
	public double cs;
	/// <summary>
	/// Team id that GATE_ALL cells stay closed to and that uses the snow_tab_closed costs; -1
	/// matches no team id taken from the grids.
	/// </summary>
	public long closed_team = -1;
	/// <summary>
	/// Occupant id per cell, where 0 means free (see is_free and _alley_refresh).
	/// </summary>
	public List<int> occ = new List<int>();
	public List<int> gate_team = new List<int>();
	public List<int> stake_team = new List<int>();
	public double stake_cost = 6.0;
	public List<int> earth_team = new List<int>();
	public List<byte> earth_kind = new List<byte>();
	public List<int> shield_team = new List<int>();
	/// <summary>
	/// Maps a cell index to the terrain weights saved by shield_mark, one per team in grids key
	/// order, for shield_clear to restore.
	/// </summary>
	public GdDict _shield_saved = new GdDict();
	public const long WATER = -2000000000;
	public const long SNOW = -2000000001;
	public const long ROCK = -2000000002;
	/// <summary>
	/// passable_team value meaning the cell is open to every team except closed_team.
	/// </summary>
	public const long GATE_ALL = -3;
	public const long ALLEY_PX = 1L << 0;
	public const long ALLEY_PZ = 1L << 1;
	public List<int> alley_src = new List<int>();
	public List<int> alley_team = new List<int>();
	public List<byte> alley_bits = new List<byte>();
	public GdDict alley_cells = new GdDict();
	public double alley_strip = 0.2;
	public GdDict grids = new GdDict();
	public long path_queries = 0;
	public long path_usec = 0;
	public long astar_usec = 0;
	public long smoothing_lookahead = 6;
	public bool last_partial = false;
	public Vec2 last_end = Vec2.ZERO;
	public long open_rev = 0;
	public bool last_memo = false;
	/// <summary>
	/// Maps (team * 4 + _qw, goal cell index, start block x, start block y) to the last cell a
	/// partial path reached, so repeated queries toward an unreachable goal from nearby starts
	/// reuse that cell as the target.
	/// </summary>
	private readonly Dictionary<ValueTuple<long, long, long, long>, Vec2i> _unreach_memo = new Dictionary<ValueTuple<long, long, long, long>, Vec2i>();
	/// <summary>
	/// The open_rev value the memo was filled under; any cell opening since then makes stored
	/// entries stale.
	/// </summary>
	private long _unreach_rev = -1;
	/// <summary>
	/// Numbers 8 by 8 cell blocks; the row term uses w rather than w / 8, so ids are unique but not
	/// contiguous. Example with w = 64: cell (17, 9) gives 1 * 64 + 2 = 66.
	/// </summary>
	public long block_of(Vec2 p)
	{
		var c = to_cell(p);
		return (c.y / 8) * w + c.x / 8;
	}
	private AStarGrid2D grid_of(object t)
	{
		return (AStarGrid2D)this.grids[t];
	}
	public const long UNREACH_BLOCK = 16;
	public const int UNREACH_MAX = 512;
	public const long PATH_EST_BASE = 8;
	public const long SHARE_BLOCK = 8;
	public GdDict wgrids = new GdDict();
	/// <summary>
	/// Grid selector read by _g: 0 is the team's base grid, 1 and 2 pick the matching entry of
	/// wgrids. find_path sets it for one query and resets it to 0.
	/// </summary>
	public long _qw = 0;
	public List<byte> snow_d = new List<byte>();
	public List<float> snow_tab = new List<float>();
	public List<float> snow_tab_closed = new List<float>();
	/// <summary>
	/// Extra terrain weight keyed by cell index * 256 + team id; keys stay distinct only while team
	/// ids lie in 0..255. A missing key means weight 1.0.
	/// </summary>
	public GdDict _tw = new GdDict();
	public List<byte> steep_d = new List<byte>();
	public List<float> steep_tab = new List<float>();
	/// <summary>
	/// Union-find parent arrays per team over the base grid, valid only while the team is not in
	/// _dsu_dirty.
	/// </summary>
	private readonly Dictionary<long, int[]> _dsu = new Dictionary<long, int[]>();
	private readonly HashSet<long> _dsu_dirty = new HashSet<long>();
	/// <summary>
	/// Sizes every per-cell array to w * h and fills team columns with -1 (no team); occ,
	/// earth_kind and alley_bits stay 0. One A* grid is made per entry of teams, and those entries
	/// become the keys every later loop over grids walks.
	/// </summary>
	public NavGrid(long width, long height, double cell_size, GdArray teams)
	{
		this.w = width;
		this.h = height;
		this.cs = cell_size;
		this.occ.resize(this.w * this.h);
		this.gate_team.resize(this.w * this.h);
		this.gate_team.fill(-1);
		this.stake_team.resize(this.w * this.h);
		this.stake_team.fill(-1);
		this.earth_team.resize(this.w * this.h);
		this.earth_team.fill(-1);
		this.earth_kind.resize(this.w * this.h);
		this.shield_team.resize(this.w * this.h);
		this.shield_team.fill(-1);
		this.alley_src.resize(this.w * this.h);
		this.alley_src.fill(-1);
		this.alley_team.resize(this.w * this.h);
		this.alley_team.fill(-1);
		this.alley_bits.resize(this.w * this.h);
		for (int i = 0; i < teams.Count; i++)
		{
			var t = teams[i];
			this.grids[t] = this._new_grid();
		}
	}
	public AStarGrid2D _new_grid()
	{
		var g = new AStarGrid2D() { region = new Rect2i(0, 0, this.w, this.h), cell_size = new Vec2(1.0f, 1.0f), diagonal_mode = AStarGrid2D.DIAGONAL_MODE_ONLY_IF_NO_OBSTACLES, default_compute_heuristic = AStarGrid2D.HEURISTIC_OCTILE, default_estimate_heuristic = AStarGrid2D.HEURISTIC_OCTILE };
		g.update();
		return g;
	}
	/// <summary>
	/// Adds two extra grids per team. Only changes made after this call are mirrored into them;
	/// cells set earlier are not copied in.
	/// </summary>
	public void add_weight_grids()
	{
		foreach (var t in this.grids.keys())
		{
			this.wgrids[t] = new GdArray() { this._new_grid(), this._new_grid() };
		}
	}
	/// <summary>
	/// Every solidity change for one team goes through here. open_rev rises only when a cell opens,
	/// since only that can make a remembered unreachable goal reachable. _dsu_update must run
	/// before set_point_solid because it compares the new value against the grid's current state.
	/// </summary>
	public void _solid(object t, Vec2i c, bool s)
	{
		if (!s)
		{
			this.open_rev = this.open_rev + 1;
		}
		this._dsu_update(t, c, s);
		this.grid_of(t).set_point_solid(c, s);
		if (!this.wgrids.is_empty())
		{
			var proj = G.A(this.wgrids[t]);
			((AStarGrid2D)proj[0]).set_point_solid(c, s);
			((AStarGrid2D)proj[1]).set_point_solid(c, s);
		}
	}
	/// <summary>
	/// Weight 1.0 removes the key instead of storing it, so the dictionary holds only non-default
	/// costs.
	/// </summary>
	public void _weight(object t, Vec2i c, double v)
	{
		var idx = (c.y * this.w + c.x) * 256 + G.I(t);
		if (v == 1.0)
		{
			this._tw.erase(idx);
		}
		else
		{
			this._tw[idx] = v;
		}
		this._apply_weight(t, c);
	}
	/// <summary>
	/// Combines the team's terrain weight with snow and steep multipliers. Snow tables hold three
	/// rows of four stages: entry st for the base grid, 4 + st and 8 + st for the two extra grids.
	/// Example: stage 2 reads entries 2, 6 and 10. Stage 0 means no snow multiplier.
	/// </summary>
	public void _apply_weight(object t, Vec2i c)
	{
		var idx = c.y * this.w + c.x;
		var tw = G.F(this._tw.get(idx * 256 + G.I(t), 1.0));
		var st = (this.snow_d.Count == 0 ? 0 : this.snow_d[(int)idx]);
		if ((this.steep_d.Count != 0 && this.steep_d[(int)idx] != 0))
		{
			this._apply_steep(t, c, tw, st);
			return;
		}
		if (st == 0)
		{
			this.grid_of(t).set_point_weight_scale(c, tw);
			if (!this.wgrids.is_empty())
			{
				var proj = G.A(this.wgrids[t]);
				((AStarGrid2D)proj[0]).set_point_weight_scale(c, tw);
				((AStarGrid2D)proj[1]).set_point_weight_scale(c, tw);
			}
		}
		else
		{
			var ts = (G.I(t) == this.closed_team ? this.snow_tab_closed : this.snow_tab);
			this.grid_of(t).set_point_weight_scale(c, tw * ts[(int)st]);
			if (!this.wgrids.is_empty())
			{
				var proj = G.A(this.wgrids[t]);
				((AStarGrid2D)proj[0]).set_point_weight_scale(c, tw * ts[(int)((long)4 + st)]);
				((AStarGrid2D)proj[1]).set_point_weight_scale(c, tw * ts[(int)((long)8 + st)]);
			}
		}
	}
	/// <summary>
	/// Steep cells take their multiplier from steep_tab, entry 0 for the base grid and 1 and 2 for
	/// the extra grids, on top of any snow factor.
	/// </summary>
	public void _apply_steep(object t, Vec2i c, double v, long st)
	{
		var snow_f = 1.0;
		var snow_c = 1.0;
		var snow_r = 1.0;
		if (st != 0)
		{
			var ts = (G.I(t) == this.closed_team ? this.snow_tab_closed : this.snow_tab);
			snow_f = ts[(int)st];
			snow_c = ts[(int)((long)4 + st)];
			snow_r = ts[(int)((long)8 + st)];
		}
		this.grid_of(t).set_point_weight_scale(c, ((v * snow_f) * this.steep_tab[0]));
		if (!this.wgrids.is_empty())
		{
			var proj = G.A(this.wgrids[t]);
			((AStarGrid2D)proj[0]).set_point_weight_scale(c, ((v * snow_c) * this.steep_tab[1]));
			((AStarGrid2D)proj[1]).set_point_weight_scale(c, ((v * snow_r) * this.steep_tab[2]));
		}
	}
	/// <summary>
	/// Both enable calls must precede set_steep or set_snow, which index the arrays sized here.
	/// </summary>
	public void enable_steep(List<float> tab)
	{
		this.steep_d.resize(this.w * this.h);
		this.steep_tab = tab;
	}
	public void set_steep(Vec2i c)
	{
		this.steep_d[(int)(c.y * this.w + c.x)] = 1;
		foreach (var t in this.grids.keys())
		{
			this._apply_weight(t, c);
		}
	}
	public void enable_snow(List<float> tab, List<float> tab_closed)
	{
		this.snow_d.resize(this.w * this.h);
		this.snow_tab = tab;
		this.snow_tab_closed = tab_closed;
	}
	public void set_snow(Vec2i c, long stage)
	{
		this.snow_d[(int)(c.y * this.w + c.x)] = (byte)stage;
		foreach (var t in this.grids.keys())
		{
			this._apply_weight(t, c);
		}
	}
	/// <summary>
	/// With _qw at 1 or 2 this assumes wgrids holds the team; find_path only sets _qw when it does.
	/// </summary>
	public AStarGrid2D _g(long team)
	{
		return this._qw == 0 ? this.grid_of(team) : (AStarGrid2D)G.A(this.wgrids[team])[(int)(this._qw - 1)];
	}
	/// <summary>
	/// Ice stages open the grids in steps: the base grid needs stage 1, the first extra grid stage
	/// 2 and the second stage 3. Example: stage 2 opens the base grid and the first extra grid but
	/// leaves the second solid.
	/// </summary>
	public void set_ice(Vec2i c, long stage)
	{
		if (!(stage < 1))
		{
			this.open_rev = this.open_rev + 1;
		}
		foreach (var t in this.grids.keys())
		{
			this._dsu_update(t, c, stage < 1);
			this.grid_of(t).set_point_solid(c, stage < 1);
			if (!this.wgrids.is_empty())
			{
				var proj = G.A(this.wgrids[t]);
				((AStarGrid2D)proj[0]).set_point_solid(c, stage < 2);
				((AStarGrid2D)proj[1]).set_point_solid(c, stage < 3);
			}
		}
	}
	public bool in_bounds(Vec2i c)
	{
		return c.x >= 0 && c.y >= 0 && c.x < this.w && c.y < this.h;
	}
	/// <summary>
	/// Clamps to the edge cells, so positions outside the world still map to a valid index; blocked
	/// checks world bounds itself.
	/// </summary>
	public Vec2i to_cell(Vec2 p)
	{
		return new Vec2i(G.clampi(G.I(p.x / this.cs), 0, this.w - 1), G.clampi(G.I(p.y / this.cs), 0, this.h - 1));
	}
	public Vec2 cell_center(Vec2i c)
	{
		return new Vec2((c.x + 0.5) * this.cs, (c.y + 0.5) * this.cs);
	}
	public bool is_free(Vec2i c)
	{
		return this.in_bounds(c) && this.occ[(int)(c.y * this.w + c.x)] == 0;
	}
	public long occupant(Vec2i c)
	{
		return this.in_bounds(c) ? this.occ[(int)(c.y * this.w + c.x)] : 0;
	}
	/// <summary>
	/// Resets every overlay on the cell (alley, stakes, earthwork, shield). The cell is solid for a
	/// team unless that team is passable_team, or the gate is GATE_ALL and the team is not
	/// closed_team. Example: passable_team 2 leaves team 2 open and every other team solid.
	/// </summary>
	public void set_cell(Vec2i c, long id, bool solid, long passable_team = -1, long alley = -1)
	{
		var idx = c.y * this.w + c.x;
		this.occ[(int)idx] = (int)id;
		this.gate_team[(int)idx] = (int)passable_team;
		this._alley_drop(idx);
		this.alley_src[(int)idx] = (int)alley;
		// Terrain weight is reset to 1.0 only when stakes or an earthwork had raised it.
		var had = (this.stake_team[(int)idx] >= 0 || this.earth_kind[(int)idx] != 0);
		if (!(this.shield_team[(int)idx] < 0))
		{
			this.shield_team[(int)idx] = -1;
			this._shield_saved.erase(idx);
		}
		this.stake_team[(int)idx] = -1;
		this.earth_team[(int)idx] = -1;
		this.earth_kind[(int)idx] = 0;
		foreach (var t in this.grids.keys())
		{
			var owner = G.I(t);
			this._solid(t, c, solid && owner != passable_team && !(passable_team == GATE_ALL && owner != this.closed_team));
			if (had)
			{
				this._weight(t, c, 1.0);
			}
		}
		// Alley classification of a cell depends on its four neighbours, so they are re-evaluated
		// too.
		this._alley_refresh(c);
		this._alley_refresh(c + new Vec2i(1, 0));
		this._alley_refresh(c + new Vec2i(-1, 0));
		this._alley_refresh(c + new Vec2i(0, 1));
		this._alley_refresh(c + new Vec2i(0, -1));
	}
	/// <summary>
	/// Only GATE_ALL cells respond; closed_team stays solid whatever the barred flag.
	/// </summary>
	public void set_barred(Vec2i c, bool barred)
	{
		if (this.gate_team[(int)(c.y * this.w + c.x)] != GATE_ALL)
		{
			return;
		}
		foreach (var t in this.grids.keys())
		{
			this._solid(t, c, barred || G.I(t) == this.closed_team);
		}
	}
	public void clear_cell(Vec2i c)
	{
		this.set_cell(c, 0, false);
	}
	public void set_passable(Vec2i c, bool passable)
	{
		foreach (var t in this.grids.keys())
		{
			this._solid(t, c, !passable);
		}
	}
	public void set_stakes(Vec2i c, long team)
	{
		this.stake_team[(int)(c.y * this.w + c.x)] = (int)team;
		foreach (var t in this.grids.keys())
		{
			this._weight(t, c, G.I(t) == team ? 1.0 : this.stake_cost);
		}
	}
	/// <summary>
	/// Costs of 1.0 or less record the owner and kind but leave path weights untouched.
	/// </summary>
	public void set_earthwork(Vec2i c, long team, long kind, double cost)
	{
		var idx = c.y * this.w + c.x;
		this.earth_team[(int)idx] = (int)team;
		this.earth_kind[(int)idx] = (byte)kind;
		if (cost > 1.0)
		{
			foreach (var t in this.grids.keys())
			{
				this._weight(t, c, G.I(t) == team ? 1.0 : cost);
			}
		}
	}
	/// <summary>
	/// idx is a flat cell index. Saves every team's current terrain weight, then raises each
	/// non-owner team's weight to at least cost; the owner keeps its weight.
	/// </summary>
	public void shield_mark(long idx, long team, double cost)
	{
		var c = new Vec2i(idx % this.w, idx / this.w);
		var saved = new List<float>();
		foreach (var t in this.grids.keys())
		{
			var tw = G.F(this._tw.get(idx * 256 + G.I(t), 1.0));
			saved.append((float)tw);
			if (!(G.I(t) == team))
			{
				this._weight(t, c, G.maxf(tw, cost));
			}
		}
		this._shield_saved[idx] = saved;
		this.shield_team[(int)idx] = (int)team;
	}
	/// <summary>
	/// Restores the saved weights by position, so it relies on grids keys keeping the order they
	/// had in shield_mark; a count mismatch skips the restore.
	/// </summary>
	public void shield_clear(long idx)
	{
		if (this.shield_team[(int)idx] < 0)
		{
			return;
		}
		this.shield_team[(int)idx] = -1;
		var sv_ = this._shield_saved.get(idx, null);
		var sv = sv_ as List<float>;
		var sv2 = (sv != null ? new List<float>(sv) : new List<float>());
		this._shield_saved.erase(idx);
		if (!(sv2.Count == this.grids.size()))
		{
			return;
		}
		var c = new Vec2i(idx % this.w, idx / this.w);
		var k = 0;
		foreach (var t in this.grids.keys())
		{
			this._weight(t, c, sv2[k]);
			k = k + 1;
		}
	}
	/// <summary>
	/// Unregisters the cell from its old alley team's lane set before clearing the cell's alley
	/// state.
	/// </summary>
	public void _alley_drop(long idx)
	{
		var old = (long)this.alley_team[(int)idx];
		if ((old >= 0 && this.alley_bits[(int)idx] != 0 && this.alley_cells.has(old)))
		{
			((GdDict)this.alley_cells[old]).erase(idx);
		}
		this.alley_team[(int)idx] = -1;
		this.alley_bits[(int)idx] = 0;
	}
	public long _alley_src_at(Vec2i c)
	{
		return this.in_bounds(c) ? (long)this.alley_src[(int)(c.y * this.w + c.x)] : -1;
	}
	/// <summary>
	/// Classifies one cell. A free cell flanked on both sides of one axis by the same alley source
	/// becomes a blocker owned by that source (bits 0), solid for other teams; if the two axes name
	/// different sources it stays unowned. An occupied cell whose source is a team gets a lane bit
	/// per axis when the next cell has that source but another occupant while the previous cell
	/// shares its occupant; such a lane cell is opened for that team and added to alley_cells.
	/// </summary>
	public void _alley_refresh(Vec2i c)
	{
		if (!this.in_bounds(c))
		{
			return;
		}
		var idx = c.y * this.w + c.x;
		var team = (long)-1;
		var bits = (long)0;
		var occ = this.occ[(int)idx];
		if ((occ == 0))
		{
			var axes = new List<Vec2i>() { new Vec2i(1, 0), new Vec2i(0, 1) };
			for (int i = 0; i < axes.Count; i++)
			{
				var d = axes[i];
				var lo = this._alley_src_at(c - d);
				var hi = this._alley_src_at(c + d);
				if ((lo >= 0 && lo == hi))
				{
					if ((team >= 0 && !(team == lo)))
					{
						team = -1;
						break;
					}
					team = lo;
				}
			}
		}
		else if ((this.alley_src[(int)idx] >= 0 && this.grids.has((long)this.alley_src[(int)idx])))
		{
			var t = (long)this.alley_src[(int)idx];
			for (long i = 0; i < 2; i++)
			{
				var d = (i == 0 ? new Vec2i(1, 0) : new Vec2i(0, 1));
				var n = c + d;
				var f = c - d;
				if ((this.in_bounds(n) && this.alley_src[(int)(n.y * this.w + n.x)] == t && this.occ[(int)(n.y * this.w + n.x)] != occ && this.in_bounds(f) && this.occ[(int)(f.y * this.w + f.x)] == occ))
				{
					bits = bits | (i == 0 ? NavGrid.ALLEY_PX : NavGrid.ALLEY_PZ);
				}
			}
			if (bits != 0)
			{
				team = t;
			}
		}
		// Undoes the previous classification first: a blocker reopens for the other teams, a lane
		// is made solid again for its team and unregistered.
		var oldT = (long)this.alley_team[(int)idx];
		if ((team == oldT && this.alley_bits[(int)idx] == (byte)bits))
		{
			return;
		}
		if ((oldT >= 0))
		{
			if ((this.alley_bits[(int)idx] == 0))
			{
				foreach (var g in this.grids.keys())
				{
					if (!(G.I(g) == oldT))
					{
						this._solid(g, c, false);
					}
				}
			}
			else
			{
				this._solid(oldT, c, true);
				((GdDict)this.alley_cells[oldT]).erase(idx);
			}
		}
		this.alley_team[(int)idx] = (int)team;
		this.alley_bits[(int)idx] = (byte)bits;
		if ((team < 0))
		{
			return;
		}
		if ((bits == 0))
		{
			foreach (var g in this.grids.keys())
			{
				if (!(G.I(g) == team))
				{
					this._solid(g, c, true);
				}
			}
		}
		else
		{
			this._solid(team, c, false);
			if (!this.alley_cells.has(team))
			{
				this.alley_cells[team] = new GdDict();
			}
			((GdDict)this.alley_cells[team])[idx] = true;
		}
	}
	public bool alley_lane_at(long team, Vec2 p)
	{
		var c = this.to_cell(p);
		var idx = c.y * this.w + c.x;
		return (this.alley_team[(int)idx] == team && this.alley_bits[(int)idx] != 0);
	}
	/// <summary>
	/// True when p is in one of the team's lane cells but not within alley_strip of the far edge
	/// along each set axis. Example with cs 1 and cell x 3 with ALLEY_PX: x 3.85 is on the strip, x
	/// 3.5 is off it.
	/// </summary>
	public bool _off_strip(long team, Vec2 p)
	{
		var c = this.to_cell(p);
		var idx = c.y * this.w + c.x;
		if (!(this.alley_team[(int)idx] == team))
		{
			return false;
		}
		var bits = this.alley_bits[(int)idx];
		if ((bits == 0))
		{
			return false;
		}
		if ((((bits & NavGrid.ALLEY_PX) != 0) && p.x >= (c.x + 1) * this.cs - this.alley_strip))
		{
			return false;
		}
		if ((((bits & NavGrid.ALLEY_PZ) != 0) && p.y >= (c.y + 1) * this.cs - this.alley_strip))
		{
			return false;
		}
		return true;
	}
	/// <summary>
	/// A step is refused only when it leaves the strip; a point already off the strip may move
	/// anywhere.
	/// </summary>
	public bool alley_step_ok(long team, Vec2 a, Vec2 b)
	{
		return !this._off_strip(team, b) || this._off_strip(team, a);
	}
	/// <summary>
	/// Moves each flagged coordinate to the middle of the strip, (c + 1) * cs - alley_strip / 2.
	/// </summary>
	public Vec2 alley_snap(long team, Vec2 p)
	{
		var c = this.to_cell(p);
		var idx = c.y * this.w + c.x;
		if (!(this.alley_team[(int)idx] == team))
		{
			return p;
		}
		var bits = this.alley_bits[(int)idx];
		var to = this.alley_strip * 0.5;
		if ((((bits & NavGrid.ALLEY_PX) != 0)))
		{
			p = new Vec2((c.x + 1) * this.cs - to, p.y);
		}
		if ((((bits & NavGrid.ALLEY_PZ) != 0)))
		{
			p = new Vec2(p.x, (c.y + 1) * this.cs - to);
		}
		return p;
	}
	/// <summary>
	/// Earthwork kinds 3 and above do not count here.
	/// </summary>
	public bool foreign_stakes(long team, long x, long z)
	{
		var idx = z * this.w + x;
		var st = this.stake_team[(int)idx];
		if ((st >= 0 && !(st == team)))
		{
			return true;
		}
		var et = this.earth_team[(int)idx];
		return (et >= 0 && !(et == team) && this.earth_kind[(int)idx] < 3);
	}
	public bool blocked(long team, Vec2 p)
	{
		if (((p.x < 0.0 || p.y < 0.0 || p.x >= this.w * this.cs) || p.y >= this.h * this.cs))
		{
			return true;
		}
		var g = this._g(team);
		return g.is_point_solid(new Vec2i(G.I(p.x / this.cs), G.I(p.y / this.cs)));
	}
	/// <summary>
	/// Same cell or an orthogonal neighbour needs only the target check. A diagonal neighbour needs
	/// one of the two shared orthogonal cells open. Longer moves walk the Bresenham cells and
	/// reject any solid cell other than the start.
	/// </summary>
	public bool can_step(long team, Vec2 a, Vec2 b)
	{
		if ((this.blocked(team, b) || !this.alley_step_ok(team, a, b)))
		{
			return false;
		}
		var c0 = new Vec2i(G.I(G.floor(a.x / this.cs)), G.I(G.floor(a.y / this.cs)));
		var c1 = new Vec2i(G.I(G.floor(b.x / this.cs)), G.I(G.floor(b.y / this.cs)));
		var d = (c1 - c0);
		if ((d.x == 0 || d.y == 0))
		{
			if ((G.absi(d.x) <= 1 && !(G.absi(d.y) > 1)))
			{
				return true;
			}
		}
		else if ((G.absi(d.x) == 1 && G.absi(d.y) == 1))
		{
			return (!this.blocked_cell(team, new Vec2i(c1.x, c0.y)) || !this.blocked_cell(team, new Vec2i(c0.x, c1.y)));
		}
		var g = this._g(team);
		var cells = NavGrid.line_cells(c0, c1);
		for (int i = 0; i < cells.Count; i++)
		{
			var c = cells[i];
			if ((this.in_bounds(c) && g.is_point_solid(c) && c != c0))
			{
				return false;
			}
		}
		return true;
	}
	public bool blocked_cell(long team, Vec2i c)
	{
		if (!this.in_bounds(c))
		{
			return true;
		}
		var g = this._g(team);
		return g.is_point_solid(c);
	}
	/// <summary>
	/// Uses 4-neighbour union-find over the base grid only, whatever _qw is. A missing or dirty
	/// table is rebuilt here, costing a full w * h pass.
	/// </summary>
	public bool connected(long team, Vec2i a, Vec2i b)
	{
		if ((!(this.in_bounds(a) && this.in_bounds(b)) || !(this.grids.has(team))))
		{
			return false;
		}
		var g = this.grid_of(team);
		if ((g.is_point_solid(a) || g.is_point_solid(b)))
		{
			return false;
		}
		int[] dsu;
		if (!(this._dsu.TryGetValue(team, out dsu) && !this._dsu_dirty.Contains(team)))
		{
			dsu = this._build_dsu(team);
		}
		return NavGrid._dsu_find(dsu, (int)(a.y * this.w + a.x)) == NavGrid._dsu_find(dsu, (int)(b.y * this.w + b.x));
	}
	/// <summary>
	/// Joins each open cell with its open right and lower neighbours, which covers every
	/// 4-neighbour pair once.
	/// </summary>
	private int[] _build_dsu(long team)
	{
		var g = this.grid_of(team);
		var p = new int[this.w * this.h];
		for (var i = 0; i < p.Length; i += 1)
		{
			p[i] = i;
		}
		for (long y = 0; y < this.h; y += 1)
		{
			for (long x = 0; x < this.w; x += 1)
			{
				if (g.is_point_solid(new Vec2i(x, y)))
				{
					continue;
				}
				var i = (int)(y * this.w + x);
				if ((x + 1 < this.w && !g.is_point_solid(new Vec2i(x + 1, y))))
				{
					NavGrid._dsu_union(p, i, i + 1);
				}
				if ((y + 1 < this.h && !g.is_point_solid(new Vec2i(x, y + 1))))
				{
					NavGrid._dsu_union(p, i, (int)(i + this.w));
				}
			}
		}
		this._dsu[team] = p;
		this._dsu_dirty.Remove(team);
		return p;
	}
	/// <summary>
	/// Finds the root, then points every node on the walked chain straight at it so later finds are
	/// shorter.
	/// </summary>
	private static int _dsu_find(int[] parent, int i)
	{
		var r = i;
		while (parent[r] != r)
		{
			r = parent[r];
		}
		while (parent[i] != r)
		{
			var nxt = parent[i];
			parent[i] = r;
			i = nxt;
		}
		return r;
	}
	/// <summary>
	/// The smaller root becomes the parent, so a root is always the lowest index in its set.
	/// </summary>
	private static void _dsu_union(int[] parent, int a, int b)
	{
		var ra = NavGrid._dsu_find(parent, a);
		var rb = NavGrid._dsu_find(parent, b);
		if (ra < rb)
		{
			parent[rb] = ra;
		}
		else if (rb < ra)
		{
			parent[ra] = rb;
		}
	}
	/// <summary>
	/// Opening a cell can be merged in place by joining it with its open neighbours. Closing one
	/// may split a set, which union-find cannot undo, so the team is marked dirty for a full
	/// rebuild. Tables that are missing or already dirty are left alone.
	/// </summary>
	private void _dsu_update(object t, Vec2i c, bool s)
	{
		var team = G.I(t);
		int[] p;
		if (!(this._dsu.TryGetValue(team, out p) && !this._dsu_dirty.Contains(team)) || !this.in_bounds(c))
		{
			return;
		}
		var g = this.grid_of(t);
		if (g.is_point_solid(c) == s)
		{
			return;
		}
		if (s)
		{
			this._dsu_dirty.Add(team);
			return;
		}
		var i = (int)(c.y * this.w + c.x);
		p[i] = i;
		foreach (var n in new Vec2i[] { new Vec2i(c.x + 1, c.y), new Vec2i(c.x - 1, c.y), new Vec2i(c.x, c.y + 1), new Vec2i(c.x, c.y - 1) })
			if (this.in_bounds(n) && !g.is_point_solid(n))
			{
				NavGrid._dsu_union(p, i, (int)(n.y * this.w + n.x));
			}
	}
	/// <summary>
	/// Scans square rings of growing radius row by row and returns the first open cell found;
	/// returns c itself when nothing opens within max_r.
	/// </summary>
	public Vec2i nearest_open(long team, Vec2i c, long max_r = 8)
	{
		if (!this.blocked_cell(team, c))
		{
			return c;
		}
		for (long r = 1; r <= max_r; r++)
		{
			for (long dy = -r; dy <= r; dy++)
			{
				for (long dx = -r; dx <= r; dx++)
				{
					if ((G.absi(dx) != r && G.absi(dy) != r))
					{
						continue;
					}
					var n = c + new Vec2i(dx, dy);
					if (!this.blocked_cell(team, n))
					{
						return n;
					}
				}
			}
		}
		return c;
	}
	/// <summary>
	/// In the first ring holding any open cell, picks the one nearest toward by squared distance;
	/// ties keep the earlier scanned cell.
	/// </summary>
	public Vec2i nearest_open_toward(long team, Vec2i c, Vec2i toward, long max_r)
	{
		for (long r = 1; r <= max_r; r++)
		{
			var best = new Vec2i(-1, -1);
			var best_d = (long)(int.MaxValue);
			for (long dy = -r; dy <= r; dy++)
			{
				for (long dx = -r; dx <= r; dx++)
				{
					if ((G.absi(dx) != r && G.absi(dy) != r))
					{
						continue;
					}
					var n = c + new Vec2i(dx, dy);
					if (this.blocked_cell(team, n))
					{
						continue;
					}
					var d = n.distance_squared_to(toward);
					if (d < best_d)
					{
						best = n;
						best_d = d;
					}
				}
			}
			if (!(best.x < 0))
			{
				return best;
			}
		}
		return c;
	}
	/// <summary>
	/// With wide set, the team's alley lane cells are made solid in the selected grid for this
	/// query and reopened afterward, and the memo is bypassed because those temporary solids would
	/// skew it.
	/// </summary>
	public List<Vec2> find_path(long team, Vec2 from, Vec2 to, bool wide = false, long wclass = 0)
	{
		this._qw = ((wclass > 0 && this.wgrids.has(team)) ? wclass : 0);
		var alleys = (wide ? (GdDict)G.Dn(this.alley_cells.get(team, new GdDict())) : new GdDict());
		if (alleys.is_empty())
		{
			var p0 = this._find_path(team, from, to, true);
			this._qw = 0;
			return p0;
		}
		var g = this._g(team);
		foreach (var idx in alleys.keys())
		{
			g.set_point_solid(new Vec2i(G.I(idx) % this.w, G.I(idx) / this.w), true);
		}
		var p = this._find_path(team, from, to, false);
		foreach (var idx in alleys.keys())
		{
			g.set_point_solid(new Vec2i(G.I(idx) % this.w, G.I(idx) / this.w), false);
		}
		this._qw = 0;
		return p;
	}
	/// <summary>
	/// Example: cells (2, 3) and (5, 7) give 8 + 3 + 4 = 15.
	/// </summary>
	public long path_estimate(Vec2 from, Vec2 to)
	{
		var a = this.to_cell(from);
		var b = this.to_cell(to);
		return NavGrid.PATH_EST_BASE + G.absi(a.x - b.x) + G.absi(a.y - b.y);
	}
	/// <summary>
	/// A start in a solid cell moves to an open cell within 4; a solid goal moves to the open cell
	/// within 6 that lies nearest the start. With partial paths allowed, an unreachable goal still
	/// yields a path to the closest reachable cell.
	/// </summary>
	public List<Vec2> _find_path(long team, Vec2 from, Vec2 to, bool memo)
	{
		var t0 = G.ticks_usec();
		this.path_queries = this.path_queries + 1;
		var g = this._g(team);
		var start = this.nearest_open(team, this.to_cell(from), 4);
		var end = this.to_cell(to);
		if ((g.is_point_solid(end)))
		{
			end = this.nearest_open_toward(team, end, start, 6);
		}
		var ta = G.ticks_usec();
		this.last_memo = false;
		var lkey = new ValueTuple<long, long, long, long>(team * 4 + this._qw, end.y * this.w + end.x, start.x / NavGrid.UNREACH_BLOCK, start.y / NavGrid.UNREACH_BLOCK);
		if ((memo && this._unreach_rev != this.open_rev))
		{
			this._unreach_memo.Clear();
			this._unreach_rev = this.open_rev;
		}
		List<Vec2i> ids = null;
		// A memo hit is used only while its cell stays open and A* actually reaches it; otherwise
		// the full query runs.
		if ((memo && this._unreach_memo.TryGetValue(lkey, out var hit) && !g.is_point_solid(hit)))
		{
			ids = g.get_id_path(start, hit, true);
			this.last_memo = !(ids).is_empty() && ids[(int)(ids.Count - 1)] == hit;
		}
		if (!(this.last_memo))
		{
			ids = g.get_id_path(start, end, true);
		}
		this.astar_usec = this.astar_usec + (G.ticks_usec() - ta);
		// Partial means the goal cell is solid or the path stops short of it.
		this.last_partial = !((!g.is_point_solid(end) && !(ids).is_empty()) && ids[(int)(ids.Count - 1)] == end);
		if ((memo && this.last_partial && !this.last_memo && !(ids).is_empty()))
		{
			// When the memo holds UNREACH_MAX entries it is emptied whole before storing.
			if (!(this._unreach_memo.Count < NavGrid.UNREACH_MAX))
			{
				this._unreach_memo.Clear();
			}
			this._unreach_memo[lkey] = ids[(int)(ids.Count - 1)];
		}
		this.last_end = (!(ids).is_empty() ? this.cell_center(ids[(int)(ids.Count - 1)]) : from);
		var pts = new List<Vec2>();
		var n = ids.Count;
		// Starts at 1 to skip the start cell the unit is already in.
		for (long i = 1; i < n; i += 1)
		{
			pts.append(this.cell_center(ids[(int)(i)]));
		}
		// When the path reaches the goal and the exact target position lies in an open cell, the
		// last cell centre is replaced by that position.
		if ((ids.Count > 0 && ids[(int)(ids.Count - 1)] == end && !g.is_point_solid(this.to_cell(to))))
		{
			if ((pts).is_empty())
			{
				pts.append(to);
			}
			else
			{
				pts[(int)(pts.Count - 1)] = to;
			}
		}
		else if ((ids.Count <= 1 && !g.is_point_solid(this.to_cell(to))))
		{
			pts.append(to);
		}
		if (!(G.Dn(this.alley_cells.get(team, GdDict.Empty)).is_empty()))
		{
			var m = (pts).Count;
			for (long i = 0; i < m; i += 1)
			{
				pts[(int)(i)] = this.alley_snap(team, pts[(int)(i)]);
			}
		}
		var smoothed = this._smooth(team, from, pts);
		this.path_usec = this.path_usec + (G.ticks_usec() - t0);
		return smoothed;
	}
	/// <summary>
	/// Greedy: from the last kept point, keeps the farthest of the next smoothing_lookahead points
	/// with a clear wide line, or the next point if none is clear. Example with 10 points: i 0
	/// checks 6 down to 1; if 6 is clear it is kept and the next pass checks 9 down to 8.
	/// </summary>
	public List<Vec2> _smooth(long team, Vec2 from, List<Vec2> pts)
	{
		if (!((pts).Count > 1))
		{
			return pts;
		}
		var outp = new List<Vec2>();
		var prev = from;
		var i = (long)0;
		while (i < pts.Count)
		{
			var best = i;
			var hi = G.mini(pts.Count - 1, i + this.smoothing_lookahead);
			for (var step = hi; step > i; step -= 1)
			{
				if (this.wide_line_clear(team, prev, pts[(int)(step)]))
				{
					best = step;
					break;
				}
			}
			outp.append(pts[(int)(best)]);
			prev = pts[(int)(best)];
			i = best + 1;
		}
		return outp;
	}
	/// <summary>
	/// Tests the centre line and two parallel lines offset 0.6 units either side.
	/// </summary>
	public bool wide_line_clear(long team, Vec2 a, Vec2 b)
	{
		var d = b - a;
		if ((d.length_squared() < 0.0001))
		{
			return true;
		}
		var side = (new Vec2(-d.y, d.x).normalized() * 0.6);
		return (this.line_clear(team, a, b) && this.line_clear(team, a + side, b + side) && this.line_clear(team, a - side, b - side));
	}
	/// <summary>
	/// Walks every cell the segment crosses, stepping along whichever axis boundary comes next;
	/// guard bounds the walk at the Manhattan cell distance plus 2.
	/// </summary>
	public bool line_clear(long team, Vec2 a, Vec2 b)
	{
		var g = this._g(team);
		var cx = G.I(G.floor(a.x / this.cs));
		var cz = G.I(G.floor(a.y / this.cs));
		var ex = G.I(G.floor(b.x / this.cs));
		var ez = G.I(G.floor(b.y / this.cs));
		var dx = (b.x - a.x);
		var dz = (b.y - a.y);
		var sx = (long)(dx > 0 ? 1 : -1);
		var sz = (long)(dz > 0 ? 1 : -1);
		var tdx = (dx != 0 ? G.absf(this.cs / dx) : double.PositiveInfinity);
		var tdz = (dz != 0 ? G.absf(this.cs / dz) : double.PositiveInfinity);
		var bx = (cx + (sx > 0 ? 1 : 0)) * this.cs;
		var bz = (cz + (sz > 0 ? 1 : 0)) * this.cs;
		var tx = (dx != 0 ? G.absf((bx - a.x) / dx) : double.PositiveInfinity);
		var tz = (dz != 0 ? G.absf((bz - a.y) / dz) : double.PositiveInfinity);
		var guard = G.absi(ex - cx) + G.absi(ez - cz) + 2;
		// A cap of 3 disables the snow test. With snow on, the line may not enter snow deeper than
		// at both of its ends.
		var steep_cap = (long)3;
		if (this.snow_d.Count > 0)
		{
			var sa = this.to_cell(a);
			var sb = this.to_cell(b);
			steep_cap = G.maxi(this.snow_d[(int)(sa.y * this.w + sa.x)], this.snow_d[(int)(sb.y * this.w + sb.x)]);
		}
		var steep_clear = false;
		// Steep cells block the line only when both ends are on non-steep ground.
		if (this.steep_d.Count > 0)
		{
			var sa = this.to_cell(a);
			var sb = this.to_cell(b);
			steep_clear = (this.in_bounds(sa) && this.in_bounds(sb) && this.steep_d[(int)(sa.y * this.w + sa.x)] == 0 && this.steep_d[(int)(sb.y * this.w + sb.x)] == 0);
		}
		for (long i = 0; i < guard; i += 1)
		{
			if ((!(cx >= 0 && cz >= 0 && cx < this.w && cz < this.h && !g.is_point_solid(new Vec2i(cx, cz))) || this.foreign_stakes(team, cx, cz)))
			{
				return false;
			}
			if (steep_cap < 3 && this.snow_d[(int)(cz * this.w + cx)] > steep_cap)
			{
				return false;
			}
			if (steep_clear && this.steep_d[(int)(cz * this.w + cx)] != 0)
			{
				return false;
			}
			// The team's own lane cells break the line so that lane points stay in the path.
			if ((this.alley_bits[(int)(cz * this.w + cx)] != 0 && this.alley_team[(int)(cz * this.w + cx)] == team))
			{
				return false;
			}
			if ((cx == ex && cz == ez))
			{
				return true;
			}
			// Runs after the end-cell return, so the start and end cells are never rejected for a
			// foreign shield.
			var entry = this.shield_team[(int)(cz * this.w + cx)];
			if ((entry >= 0 && !(entry == team) && i > 0))
			{
				return false;
			}
			if (tx < tz)
			{
				tx = tx + tdx;
				cx = cx + sx;
			}
			else
			{
				tz = tz + tdz;
				cz = cz + sz;
			}
		}
		return true;
	}
	/// <summary>
	/// Bresenham line including both end cells.
	/// </summary>
	public static List<Vec2i> line_cells(Vec2i c0, Vec2i c1)
	{
		var out_ = new List<Vec2i>();
		var x = c0.x;
		var y = c0.y;
		var dx = G.absi(c1.x - x);
		var dy = (-G.absi(c1.y - y));
		var sx = (long)(x < c1.x ? 1 : -1);
		var sy = (long)(y < c1.y ? 1 : -1);
		var err = (dx + dy);
		while (true)
		{
			out_.append(new Vec2i(x, y));
			if ((x == c1.x && y == c1.y))
			{
				break;
			}
			var e2 = 2 * err;
			if (e2 >= dy)
			{
				err = err + dy;
				x = x + sx;
			}
			if (e2 <= dx)
			{
				err = err + dx;
				y = y + sy;
			}
		}
		return out_;
	}
}
}
