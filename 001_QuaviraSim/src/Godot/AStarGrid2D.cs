using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
namespace Quavira.Sim.Godot;

public sealed partial class AStarGrid2D
{
	public const long DIAGONAL_MODE_ALWAYS = 0;
	public const long DIAGONAL_MODE_NEVER = 1;
	public const long DIAGONAL_MODE_AT_LEAST_ONE_WALKABLE = 2;
	public const long DIAGONAL_MODE_ONLY_IF_NO_OBSTACLES = 3;
	public const long DIAGONAL_MODE_MAX = 4;
	public const long HEURISTIC_EUCLIDEAN = 0;
	public const long HEURISTIC_MANHATTAN = 1;
	public const long HEURISTIC_OCTILE = 2;
	public const long HEURISTIC_CHEBYSHEV = 3;
	public const long HEURISTIC_MAX = 4;
	public const long CELL_SHAPE_SQUARE = 0;
	public const long CELL_SHAPE_ISOMETRIC_RIGHT = 1;
	public const long CELL_SHAPE_ISOMETRIC_DOWN = 2;
	public const long CELL_SHAPE_MAX = 3;
	const int PATH_CACHE_CAPACITY = 1024;
	// sqrt(2) - 1: the extra cost of a diagonal step over a straight one in the octile heuristic.
	const float OCTILE_DIAGONAL_EXTRA = 0.41421357f;
	public static long OwnCopies;
	#region Open list
	// Hi: f-score, Lo: ~g-score (prefer cells closer to the goal on ties)
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static OpenEntry PackScore(float f, float g, int id, int y) => new() { Packed = (ulong)BitConverter.SingleToUInt32Bits(f) << 32 | ~BitConverter.SingleToUInt32Bits(g), Id = id, Y = y };
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static float FScoreOf(ulong packed) => BitConverter.UInt32BitsToSingle((uint)(packed >> 32));
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static float GScoreOf(ulong packed) => BitConverter.UInt32BitsToSingle(~(uint)packed);
	#endregion
	Rect2i _region;
	Vec2 _offset;
	Vec2 _cell_size = new(1f, 1f);
	int origin_x, origin_y, width, height, terrain_stride;
	bool dirty = false;
	long _cell_shape = 0;
	bool _jumping_enabled = false;
	long _diagonal_mode = 0;
	long _default_compute_heuristic = 0;
	long _default_estimate_heuristic = 0;
	/// <summary>
	/// One search buffer per thread, shared by every grid used on that thread. It grows to the
	/// largest grid seen and is never shrunk.
	/// </summary>
	[ThreadStatic]
	static PathSearch? path_search;
	PathSearchCache? path_cache;
	/// <summary>
	/// Once set, this flag stays true until update() reallocates the weights, and searches use the
	/// slower NaNSafeOrder meanwhile.
	/// </summary>
	bool nan_weights;
	int jump_target_x, jump_target_y;
	int jump_target_idx = -1;
	bool data_copy;
	bool[] solid_mask = [];
	float[] weight_scales = [];
	Vec2[] pos_cache = [];
	SearchCounter search_counter = new();
	static readonly int[] EmptyPath = Array.Empty<int>();
	/// <summary>
	/// Creates a copy of this grid that shares its solid and weight arrays with this one
	/// until either grid is modified; the modified grid then takes its own copy of them.
	/// </summary>
	internal AStarGrid2D Branch()
	{
		// MemberwiseClone shares every reference, including path_cache and pos_cache. Cached paths
		// stay valid for both grids because each side drops its cache reference on its own change.
		// pos_cache is only filled right after allocation in update(), so it needs no
		// copy-on-write.
		var copy = (AStarGrid2D)MemberwiseClone();
		// Both sides are flagged, so each clones the shared arrays before its own first write.
		data_copy = true;
		copy.data_copy = true;
		copy.jump_target_idx = -1;
		return copy;
	}
	/// <summary>
	/// Copy this grid's state into <paramref name="into"/> (or into a new grid when it is null),
	/// reusing its arrays when they are already allocated with the right length and unshared.
	/// </summary>
	internal AStarGrid2D ResyncWith(AStarGrid2D? into)
	{
		// The spare arrays must be picked before Copier runs, because Copier overwrites into's
		// array fields with this grid's. An array is reused only if into owns it, its length
		// matches and it is not this grid's own array.
		bool[]? spare_solid_mask = into != null && !into.data_copy && into.solid_mask.Length == solid_mask.Length && into.solid_mask != solid_mask ? into.solid_mask : null;
		float[]? spare_weight_scales = into != null && !into.data_copy && into.weight_scales.Length == weight_scales.Length && into.weight_scales != weight_scales ? into.weight_scales : null;
		if (into == null)
			into = (AStarGrid2D)MemberwiseClone();
		else
			Copier(this, into);
		into.solid_mask = spare_solid_mask ?? new bool[solid_mask.Length];
		into.weight_scales = spare_weight_scales ?? new float[weight_scales.Length];
		solid_mask.AsSpan().CopyTo(into.solid_mask);
		weight_scales.AsSpan().CopyTo(into.weight_scales);
		into.data_copy = false;
		into.jump_target_idx = -1;
		return into;
	}
	internal AStarGrid2D Clone() => Branch();
	internal AStarGrid2D CloneReusing(AStarGrid2D? into) => ResyncWith(into);
	internal object[] SaveState() => DumpState();
	internal void LoadState(object[] s) => RestoreState(s);
	// Copies every instance field from one grid to another through a generated method.
	static readonly Action<AStarGrid2D, AStarGrid2D> Copier = CreateCopier();
	/// <summary>
	/// The emitted method assigns target.field = source.field for every instance field, public or
	/// private, so added fields are copied too. skipVisibility lets it reach private fields. The
	/// copy is shallow: arrays and caches end up shared.
	/// </summary>
	static Action<AStarGrid2D, AStarGrid2D> CreateCopier()
	{
		var method = new DynamicMethod("AStarGrid2D.CopyLogical", returnType: null, [typeof(AStarGrid2D), typeof(AStarGrid2D)], typeof(AStarGrid2D).Module, skipVisibility: true);
		var il = method.GetILGenerator();
		foreach (var field in typeof(AStarGrid2D).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
		{
			il.Emit(OpCodes.Ldarg_1);
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ldfld, field);
			il.Emit(OpCodes.Stfld, field);
		}
		il.Emit(OpCodes.Ret);
		return method.CreateDelegate<Action<AStarGrid2D, AStarGrid2D>>();
	}
	/// <summary>
	/// One-time copy-on-write for the bool/weight arrays of a grid that still shares them.
	/// </summary>
	void PrepareModifications()
	{
		if (!data_copy)
			return;
		// Counts copy-on-write clones across all grids, atomically, since grids may be modified on
		// different threads.
		Interlocked.Increment(ref OwnCopies);
		data_copy = false;
		solid_mask = (bool[])solid_mask.Clone();
		weight_scales = (float[])weight_scales.Clone();
		jump_target_idx = -1;
	}
	/// <summary>
	/// The mutable state as a self-describing tuple (everything except the derived
	/// <c>pos_cache</c>), for serialization. Inverse: <see cref="RestoreState"/>.
	/// </summary>
	internal object[] DumpState()
	{
		// The weights array includes one guard column/row per side; ship only the in-grid cells.
		float[] weights = new float[width * height];
		// A 3 x 2 region has stride 5 and 5 * 4 = 20 padded cells, but only its 6 weights are
		// shipped, row by row. The solid mask goes out whole, guard cells included.
		int k = 0;
		for (int yi = 0; yi < height; yi++)
		{
			int yp = (yi + 1) * terrain_stride + 1;
			for (int xi = 0; xi < width; xi++) weights[k++] = weight_scales[yp + xi];
		}
		// Layout: 0-3 region as ints, 4-7 offset and cell size as doubles, 8 dirty, 9 cell shape,
		// 10 jumping, 11 diagonal mode, 12-13 heuristics as longs, 14 solid mask, 15 in-grid
		// weights. RestoreState depends on these positions and boxed types.
		return [_region.position.ix, _region.position.iy, _region.size.ix, _region.size.iy,
				(double)_offset.fx, (double)_offset.fy, (double)_cell_size.fx, (double)_cell_size.fy,
				dirty, _cell_shape, _jumping_enabled, _diagonal_mode, _default_compute_heuristic, _default_estimate_heuristic,
				(bool[])solid_mask.Clone(), weights];
	}
	/// <summary>
	/// Apply a state blob produced by <see cref="DumpState"/>, re-deriving <c>pos_cache</c>.
	/// </summary>
	internal void RestoreState(object[] s)
	{
		// Drop the current layout before applying the saved one.
		solid_mask = [];
		weight_scales = [];
		pos_cache = [];
		origin_x = origin_y = width = height = terrain_stride = 0;
		path_cache = null;
		search_counter = new();
		data_copy = false;
		jump_target_idx = -1;
		_region = new Rect2i(new Vec2i((int)s[0], (int)s[1]), new Vec2i((int)s[2], (int)s[3]));
		// Entries 4-7 are boxed doubles. They must be unboxed as double before narrowing, since
		// unboxing one straight to float throws InvalidCastException.
		_offset = new Vec2((float)(double)s[4], (float)(double)s[5]);
		_cell_size = new Vec2((float)(double)s[6], (float)(double)s[7]);
		_cell_shape = (long)s[9];
		_jumping_enabled = (bool)s[10];
		_diagonal_mode = (long)s[11];
		_default_compute_heuristic = (long)s[12];
		_default_estimate_heuristic = (long)s[13];
		dirty = true;
		// A state saved while dirty leaves the grid dirty with empty arrays, as before any
		// update().
		bool was_dirty = (bool)s[8];
		if (!was_dirty)
		{
			// update() must run first. It sizes weight_scales and pos_cache for the restored
			// region and fills the guard cells, and the saved mask and weights then overwrite the
			// fresh arrays. The saved mask fits only because the same region yields the same
			// padded length.
			update();
			solid_mask = (bool[])((bool[])s[14]).Clone();
			float[] weights = (float[])s[15];
			int k = 0;
			for (int yi = 0; yi < height; yi++)
			{
				int yp = (yi + 1) * terrain_stride + 1;
				for (int xi = 0; xi < width; xi++) weight_scales[yp + xi] = weights[k++];
			}
			foreach (float ws in weights)
			{
				nan_weights |= float.IsNaN(ws);
			}
		}
	}
	static float Euclidean(int dx, int dy)
	{
		float x = Math.Abs(dx);
		float y = Math.Abs(dy);
		return MathF.Sqrt(x * x + y * y);
	}
	static float Manhattan(int dx, int dy)
	{
		float x = Math.Abs(dx);
		float y = Math.Abs(dy);
		return x + y;
	}
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static float Octile(int dx, int dy)
	{
		float x = Math.Abs(dx);
		float y = Math.Abs(dy);
		float extra = OCTILE_DIAGONAL_EXTRA;
		// For (3, 1): 3 + 0.41421357 * 1 ≈ 3.414, the cost of one diagonal and two straight steps.
		return x < y ? extra * x + y : extra * y + x;
	}
	static float Chebyshev(int dx, int dy)
	{
		float x = Math.Abs(dx);
		float y = Math.Abs(dy);
		return x > y ? x : y;
	}
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static float Heuristic(long heuristic, int dx, int dy)
	{
		if (heuristic == HEURISTIC_OCTILE)
			return Octile(dx, dy);
		return heuristic switch
		{
			HEURISTIC_EUCLIDEAN => Euclidean(dx, dy),
			HEURISTIC_MANHATTAN => Manhattan(dx, dy),
			_ => Chebyshev(dx, dy),
		};
	}
	///<summary>
	///The region of grid cells available for pathfinding.
	///</summary>
	public Rect2i region
	{
		get => _region;
		set
		{
			// Negative sizes are ignored, and an equal region leaves the grid clean.
			if (value.size.ix < 0 || value.size.iy < 0)
				return;
			if (!value.Equals(_region))
			{
				_region = value;
				dirty = true;
			}
		}
	}
	///<summary>
	///The size of the grid (number of cells of size <see cref="cell_size"/> in each direction).
	///</summary>
	///<remarks>
	///This property modifies the size of <see cref="region"/> and keeps its position.
	///</remarks>
	public Vec2i size
	{
		get => _region.size;
		set
		{
			if (value.ix < 0 || value.iy < 0)
				return;
			if (value != _region.size)
			{
				_region.size = value;
				dirty = true;
			}
		}
	}
	///<summary>
	///The offset of the grid, useful when the points do not start at `(0, 0)`. For example, if `offset` is `(25, 25)` then the grid will start at `(25, 25)` and end at `(25 + width, 25 + height)`.
	///</summary>
	public Vec2 offset
	{
		get => _offset;
		set
		{
			// A value that is_equal_approx to the current one is ignored: it is neither stored nor
			// dirties the grid.
			if (!_offset.is_equal_approx(value))
			{
				_offset = value;
				dirty = true;
			}
		}
	}
	///<summary>
	///The dimensions of the grid's cells.
	///</summary>
	///<remarks>
	///This controls the scale of the output, and does not affect pathfinding.
	///</remarks>
	public Vec2 cell_size
	{
		get => _cell_size;
		set
		{
			if (!_cell_size.is_equal_approx(value))
			{
				_cell_size = value;
				dirty = true;
			}
		}
	}
	///<summary>
	///The cell shape. Affects how the point positions are placed; `cell_size` still controls the scale of the output.
	///</summary>
	public long cell_shape
	{
		get => _cell_shape;
		set
		{
			if (_cell_shape == value)
				return;
			if (value < 0 || value >= CELL_SHAPE_MAX)
				return;
			_cell_shape = value;
			dirty = true;
		}
	}
	///<summary>
	///If `true`, the search skips intermediate points and only visits jump points, which speeds up the search. Point weights are ignored while jumping.
	///</summary>
	public bool jumping_enabled
	{
		get => _jumping_enabled;
		set
		{
			// Jumping, diagonal mode and heuristics leave the layout unchanged, so these setters
			// only drop the path cache and do not dirty the grid.
			_jumping_enabled = value;
			path_cache = null;
		}
	}
	///<summary>
	///The diagonal movement mode.
	///</summary>
	public long diagonal_mode
	{
		get => _diagonal_mode;
		set
		{
			if (value < 0 || value >= DIAGONAL_MODE_MAX)
				return;
			_diagonal_mode = value;
			path_cache = null;
		}
	}
	///<summary>
	///The default compute heuristic used by <see cref="AStarGrid2D.get_id_path"/> and <see cref="AStarGrid2D.get_point_path"/>.
	///</summary>
	public long default_compute_heuristic
	{
		get => _default_compute_heuristic;
		set
		{
			if (value < 0 || value >= HEURISTIC_MAX)
				return;
			_default_compute_heuristic = value;
			path_cache = null;
		}
	}
	///<summary>
	///The default estimate heuristic used by <see cref="AStarGrid2D.get_id_path"/> and <see cref="AStarGrid2D.get_point_path"/>.
	///</summary>
	public long default_estimate_heuristic
	{
		get => _default_estimate_heuristic;
		set
		{
			if (value < 0 || value >= HEURISTIC_MAX)
				return;
			_default_estimate_heuristic = value;
			path_cache = null;
		}
	}
	///<summary>
	///Updates the internal state of the grid according to the parameters. This method needs to be called whenever parameters are changed.
	///</summary>
	///<remarks>
	///The state includes the points and the underlying arrays used for pathfinding. Updating resets all points to walkable with a weight scale of 1.
	///
	///**Warning:** While the grid is dirty, point and pathfinding methods do nothing or return empty results.
	///</remarks>
	public void update()
	{
		if (!dirty)
			return;
		data_copy = false;
		jump_target_idx = -1;
		path_cache = null;
		nan_weights = false;
		origin_x = _region.position.ix;
		origin_y = _region.position.iy;
		width = _region.size.ix;
		height = _region.size.iy;
		terrain_stride = width + 2;
		int data_size = terrain_stride * (height + 2);
		solid_mask = new bool[data_size];
		weight_scales = new float[data_size];
		pos_cache = new Vec2[data_size];
		// Everything starts solid so the one-cell ring around the region stays solid, and the loop
		// below clears only in-region cells. The walks in _jump and _scan rely on this ring to
		// stop.
		Array.Fill(solid_mask, true);
		Array.Fill(weight_scales, 1f);
		int end_x = origin_x + width;
		int end_y = origin_y + height;
		Vec2 half_size = new(_cell_size.fx / 2f, _cell_size.fy / 2f);
		for (int y = origin_y; y < end_y; y++)
		{
			// pos_index is the row base minus origin_x, so pos_index + x is the terrain index of
			// (x, y). With origin (0, 0) and width 3, the stride is 5 and cell (0, 0) lands on 6.
			int pos_index = (y - origin_y + 1) * terrain_stride + 1 - origin_x;
			for (int x = origin_x; x < end_x; x++)
			{
				Vec2 pos = _offset;
				switch (_cell_shape)
				{
					case CELL_SHAPE_ISOMETRIC_RIGHT:
						{
							// Isometric cells are centred by half_size. With cell_size (2, 2),
							// cell (1, 0) lands at offset + (1, 1) + (1, -1) * (1, 1) = offset +
							// (2, 0).
							pos += half_size + new Vec2(x + y, y - x) * half_size;
							break;
						}
					case CELL_SHAPE_ISOMETRIC_DOWN:
						{
							pos += half_size + new Vec2(x - y, x + y) * half_size;
							break;
						}
					case CELL_SHAPE_SQUARE:
						{
							pos += new Vec2(x, y) * _cell_size;
							break;
						}
				}
				pos_cache[pos_index + x] = pos;
				solid_mask[pos_index + x] = false;
			}
		}
		dirty = false;
	}
	///<summary>
	///Returns `true` if the `(x, y)` grid cell is within the grid's <see cref="region"/>.
	///</summary>
	///<remarks>
	///This is a shortcut for `region.has_point(new Vec2i(x, y))`.
	///</remarks>
	public bool is_in_bounds(long p_x, long p_y) => _region.has_point(new Vec2i(p_x, p_y));
	///<summary>
	///Returns `true` if `id` is within grid bounds.
	///</summary>
	///<remarks>
	///This is a shortcut for `region.has_point(id)`.
	///</remarks>
	public bool is_in_boundsv(Vec2i p_id) => _region.has_point(p_id);
	///<summary>
	///Returns `true` if the grid needs updating.
	///</summary>
	///<remarks>
	///The grid becomes dirty when <see cref="region"/>, <see cref="size"/>, <see cref="offset"/>, <see cref="cell_size"/> or <see cref="cell_shape"/> change, and stays dirty until <see cref="update"/> is called.
	///</remarks>
	public bool is_dirty() => dirty;
	///<summary>
	///Returns `true` if jumping is enabled.
	///</summary>
	public bool is_jumping_enabled() => _jumping_enabled;
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	int _get_terrain_idx(int p_x, int p_y) => ((p_y - origin_y + 1) * terrain_stride) + p_x - origin_x + 1;
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	bool _is_walkable(int p_x, int p_y) => !solid_mask[_get_terrain_idx(p_x, p_y)];
	/// <summary>
	/// Inverse of _get_terrain_idx. Index 6 with stride 5 and origin (0, 0) gives (6 % 5 - 1, 6 / 5
	/// - 1) = (0, 0).
	/// </summary>
	Vec2i point_from_pos(int pos) => new(pos % terrain_stride - 1 + origin_x, pos / terrain_stride - 1 + origin_y);
	#region Points and obstacles
	///<summary>
	///Marks the point `p_id` as solid if `p_solid` is `true`, or as walkable otherwise.
	///</summary>
	///<remarks>
	///**Note:** Does nothing if the grid is dirty or the point is outside <see cref="region"/>.
	///</remarks>
	public void set_point_solid(Vec2i p_id, bool p_solid = true)
	{
		if (dirty)
			return;
		if (!is_in_boundsv(p_id))
			return;
		int index = _get_terrain_idx(p_id.ix, p_id.iy);
		if (solid_mask[index] == p_solid)
			return;
		PrepareModifications();
		path_cache = null;
		solid_mask[index] = p_solid;
	}
	///<summary>
	///Returns `true` if the point `p_id` is marked as solid.
	///</summary>
	///<remarks>
	///**Note:** Returns `false` if the grid is dirty or the point is outside <see cref="region"/>.
	///</remarks>
	public bool is_point_solid(Vec2i p_id)
	{
		if (dirty)
			return false;
		if (!is_in_boundsv(p_id))
			return false;
		return solid_mask[_get_terrain_idx(p_id.ix, p_id.iy)];
	}
	///<summary>
	///Sets the `weight_scale` for the point `p_id`.
	///The `weight_scale` is multiplied by the result of <see cref="AStarGrid2D.default_compute_heuristic"/> when entering the point and added to the path cost.
	///</summary>
	///<remarks>
	///**Note:** Does nothing if the grid is dirty, the point is outside <see cref="region"/>, or the weight is negative.
	///</remarks>
	public void set_point_weight_scale(Vec2i p_id, double p_weight_scale_d)
	{
		float p_weight_scale = (float)p_weight_scale_d;
		if (dirty)
			return;
		if (!is_in_boundsv(p_id))
			return;
		// NaN passes this check, since NaN < 0 is false; it is recorded in nan_weights below.
		if (p_weight_scale < 0)
			return;
		int index = _get_terrain_idx(p_id.ix, p_id.iy);
		// Compared by bits, so storing the same NaN again counts as unchanged, while 0 and -0
		// count as different.
		if (BitConverter.SingleToInt32Bits(weight_scales[index]) == BitConverter.SingleToInt32Bits(p_weight_scale))
			return;
		PrepareModifications();
		path_cache = null;
		nan_weights |= float.IsNaN(p_weight_scale);
		weight_scales[index] = p_weight_scale;
	}
	///<summary>
	///Returns the `weight_scale` for the point `p_id` (see <see cref="set_point_weight_scale"/>).
	///</summary>
	///<remarks>
	///**Note:** Returns 0 if the grid is dirty or the point is outside <see cref="region"/>.
	///</remarks>
	public double get_point_weight_scale(Vec2i p_id)
	{
		if (dirty)
			return 0;
		if (!is_in_boundsv(p_id))
			return 0;
		return weight_scales[_get_terrain_idx(p_id.ix, p_id.iy)];
	}
	static Rect2i IntersectRect(Rect2i a, Rect2i b)
	{
		if (!a.intersects(b))
			return new Rect2i();
		int x0 = Math.Max(b.position.ix, a.position.ix);
		int y0 = Math.Max(b.position.iy, a.position.iy);
		int x1 = Math.Min(b.position.ix + b.size.ix, a.position.ix + a.size.ix);
		int y1 = Math.Min(b.position.iy + b.size.iy, a.position.iy + a.size.iy);
		return new Rect2i(new Vec2i(x0, y0), new Vec2i(x1 - x0, y1 - y0));
	}
	///<summary>
	///Fills the given <see cref="Rect2i"/> region with solid points or clears them if `p_solid` is `false`.
	///Excludes all points located outside grid bounds (see <see cref="AStarGrid2D.region"/>). Empty rectangle (`Rect2i(0, 0, 0, 0)`) has no points.
	///</summary>
	public void fill_solid_region(Rect2i p_region, bool p_solid = true)
	{
		if (dirty)
			return;
		Rect2i grid_region = IntersectRect(p_region, _region);
		int end_x = grid_region.position.ix + grid_region.size.ix;
		int end_y = grid_region.position.iy + grid_region.size.iy;
		for (int y = grid_region.position.iy; y < end_y; y++)
		{
			for (int x = grid_region.position.ix; x < end_x; x++)
			{
				PrepareModifications();
				path_cache = null;
				solid_mask[_get_terrain_idx(x, y)] = p_solid;
			}
		}
	}
	///<summary>
	///Fills the given <see cref="Rect2i"/> region with points of the given `weight_scale`.
	///Excludes all points located outside grid bounds (see <see cref="AStarGrid2D.region"/>). Empty rectangle (`Rect2i(0, 0, 0, 0)`) has no points.
	///</summary>
	///<remarks>
	///**Note:** Does nothing if the grid is dirty or the weight is negative.
	///</remarks>
	public void fill_weight_scale_region(Rect2i p_region, double p_weight_scale_d)
	{
		float p_weight_scale = (float)p_weight_scale_d;
		if (dirty)
			return;
		if (p_weight_scale < 0)
			return;
		Rect2i grid_region = IntersectRect(p_region, _region);
		int end_x = grid_region.position.ix + grid_region.size.ix;
		int end_y = grid_region.position.iy + grid_region.size.iy;
		for (int y = grid_region.position.iy; y < end_y; y++)
		{
			for (int x = grid_region.position.ix; x < end_x; x++)
			{
				PrepareModifications();
				path_cache = null;
				nan_weights |= float.IsNaN(p_weight_scale);
				weight_scales[_get_terrain_idx(x, y)] = p_weight_scale;
			}
		}
	}
	///<summary>
	///Clears the grid's points and resets the <see cref="region"/> to its default value.
	///</summary>
	public void clear()
	{
		if (data_copy)
		{
			data_copy = false;
			solid_mask = [];
		}
		weight_scales = [];
		pos_cache = [];
		path_cache = null;
		jump_target_idx = -1;
		width = height = 0;
		_region = new Rect2i();
	}
	#endregion
	///<summary>
	///Returns the position of the requested point in local space. Used internally, often for path output.
	///</summary>
	///<remarks>
	///**Note:** Returns the default position if the grid is dirty or the point is outside <see cref="region"/>.
	///</remarks>
	public Vec2 get_point_position(Vec2i p_id)
	{
		if (dirty)
			return default;
		if (!is_in_boundsv(p_id))
			return default;
		return pos_cache[_get_terrain_idx(p_id.ix, p_id.iy)];
	}
	// ---------------------------------------------------------------------------
	// Jumping
	// ---------------------------------------------------------------------------
	/// <summary>
	/// Jumps from the cell (<paramref name="p_from_x"/>, <paramref name="p_from_y"/>) through its neighbour
	/// (<paramref name="p_to_x"/>, <paramref name="p_to_y"/>). Returns the terrain index of the next jump point
	/// in that direction, or -1 if there is none.
	/// </summary>
	int _jump(int p_from_x, int p_from_y, int p_to_x, int p_to_y)
	{
		int dx = p_to_x - p_from_x;
		int dy = p_to_y - p_from_y;
		int x = p_to_x;
		int y = p_to_y;
		if (_diagonal_mode == DIAGONAL_MODE_ALWAYS || _diagonal_mode == DIAGONAL_MODE_AT_LEAST_ONE_WALKABLE)
		{
			if (dx == 0 || dy == 0)
				return _scan(x, y, dx, dy);
			// A diagonal walk continues while the cell is walkable, and for AT_LEAST_ONE_WALKABLE
			// while one of the two sides it passed between is open. It stops at a forced
			// neighbour, or where a straight scan along either component finds a jump point.
			while (_is_walkable(x, y) && (_diagonal_mode == DIAGONAL_MODE_ALWAYS || _is_walkable(x, y - dy) || _is_walkable(x - dx, y)))
			{
				// A walk that reaches the target cell ends with the target's index, which
				// _solve_path sets before searching.
				if (jump_target_x == x && jump_target_y == y)
					return jump_target_idx;
				if ((_is_walkable(x - dx, y + dy) && !_is_walkable(x - dx, y)) || (_is_walkable(x + dx, y - dy) && !_is_walkable(x, y - dy)))
					return _get_terrain_idx(x, y);
				if (_scan(x + dx, y, dx, 0) >= 0 || _scan(x, y + dy, 0, dy) >= 0)
					return _get_terrain_idx(x, y);
				x += dx;
				y += dy;
			}
		}
		else if (_diagonal_mode == DIAGONAL_MODE_ONLY_IF_NO_OBSTACLES)
		{
			if (dx == 0 || dy == 0)
				return _scan(p_from_x, p_from_y, dx, dy, true);
			while (_is_walkable(x, y) && _is_walkable(x, y - dy) && _is_walkable(x - dx, y))
			{
				if (jump_target_x == x && jump_target_y == y)
					return jump_target_idx;
				if ((_is_walkable(x + dx, y + dy) && !_is_walkable(x, y + dy)) || !_is_walkable(x + dx, y))
					return _get_terrain_idx(x, y);
				if (_scan(x, y, dx, 0) >= 0 || _scan(x, y, 0, dy) >= 0)
					return _get_terrain_idx(x, y);
				x += dx;
				y += dy;
			}
		}
		else
		{
			// With diagonals never allowed, horizontal moves are plain scans. A vertical walk
			// stops at any row where a side opens or a horizontal scan finds a jump point, so
			// turns happen only at returned cells.
			if (dy == 0)
				return _scan(p_from_x, p_from_y, dx, 0, true);
			while (_is_walkable(x, y))
			{
				if (jump_target_x == x && jump_target_y == y)
					return jump_target_idx;
				if ((_is_walkable(x - 1, y) && !_is_walkable(x - 1, y - dy)) || (_is_walkable(x + 1, y) && !_is_walkable(x + 1, y - dy)))
					return _get_terrain_idx(x, y);
				if (_scan(x, y, 1, 0, true) >= 0 || _scan(x, y, -1, 0, true) >= 0)
					return _get_terrain_idx(x, y);
				y += dy;
			}
		}
		return -1;
	}
	/// <summary>
	/// Walks in a straight line from (<paramref name="p_x"/>, <paramref name="p_y"/>) and returns the terrain
	/// index of the first cell where a side cell opens up after a wall, the target's index if it is reached,
	/// or -1 when the walk runs into an obstacle.
	/// </summary>
	int _scan(int p_x, int p_y, int p_dx, int p_dy, bool p_skip_start = false)
	{
		bool left_open = false;
		bool right_open = false;
		int x = p_x;
		int y = p_y;
		if (p_skip_start)
		{
			x += p_dx;
			y += p_dy;
		}
		// The side cells start beside (p_x, p_y) even when the walk skips that cell. Without the
		// skip, the returned cell is the one just before an opening. With the skip, the sides run
		// one step behind the walk, so the returned cell is the one beside the opening.
		int left_x = p_x - p_dy;
		int left_y = p_y - p_dx;
		int right_x = p_x + p_dy;
		int right_y = p_y + p_dx;
		while (_is_walkable(x, y))
		{
			if (jump_target_x == x && jump_target_y == y)
				return jump_target_idx;
			bool left_was_open = left_open || _is_walkable(left_x, left_y);
			bool right_was_open = right_open || _is_walkable(right_x, right_y);
			left_x += p_dx;
			left_y += p_dy;
			right_x += p_dx;
			right_y += p_dy;
			left_open = _is_walkable(left_x, left_y);
			right_open = _is_walkable(right_x, right_y);
			if ((left_open && !left_was_open) || (right_open && !right_was_open))
				return _get_terrain_idx(x, y);
			x += p_dx;
			y += p_dy;
		}
		return -1;
	}
	///<summary>
	///Returns the terrain indices of a path between the given points, using the per-grid path cache.
	///Returns an empty array if the grid is dirty, either point is out of bounds, or no path is found.
	///</summary>
	int[] _get_id_path(Vec2i p_from_id, Vec2i p_to_id, bool p_allow_partial_path)
	{
		if (dirty)
			return EmptyPath;
		if (!is_in_boundsv(p_from_id))
			return EmptyPath;
		if (!is_in_boundsv(p_to_id))
			return EmptyPath;
		int from_idx = _get_terrain_idx(p_from_id.ix, p_from_id.iy);
		int to_idx = _get_terrain_idx(p_to_id.ix, p_to_id.iy);
		var cache = path_cache;
		if (cache != null && cache.Cache.TryGetValue((from_idx, to_idx, p_allow_partial_path), out var entry))
		{
			// Cached arrays are handed out as they are. The public callers copy them into new
			// lists, so stored arrays are never written.
			return entry;
		}
		var res = _get_id_path(from_idx, to_idx, p_allow_partial_path);
		cache ??= path_cache = new();
		// At capacity the whole cache is dropped; no single entry is evicted. Keys are terrain
		// indices that hold only for the current layout, and every change that can alter a path
		// nulls path_cache.
		if (cache.Cache.Count >= PATH_CACHE_CAPACITY) cache.Cache.Clear();
		cache.Cache[(from_idx, to_idx, p_allow_partial_path)] = res;
		return res;
	}
	int[] _get_id_path(int from, int to, bool allow_partial)
	{
		if (!_solve_path(from, to, allow_partial, out int last))
		{
			if (!allow_partial || last < 0)
				return EmptyPath;
			to = last;
		}
		// The predecessor chain lives in this thread's shared search buffer, so it must be read
		// before any other search runs on this thread.
		var scores = path_search?.Scores;
		int id = 0;
		// When from == to, the search returns before any buffer is fetched and scores may be null,
		// but the loop ends on its first pass before Prev is read. The chain is walked twice: once
		// to size the array, once to fill it back to front.
		for (int pos_idx = to; ; pos_idx = scores![pos_idx].Prev)
		{
			id++;
			if (pos_idx == from)
				break;
		}
		int[] result = new int[id];
		for (int pos_idx = to; ; pos_idx = scores![pos_idx].Prev)
		{
			result[--id] = pos_idx;
			if (pos_idx == from)
				break;
		}
		return result;
	}
	///<summary>
	///Returns the positions of the points on a path between the given cells. Positions are in local coordinate space.
	///Returns an empty list if the grid is dirty, either cell is out of bounds, or no valid path is found.
	///</summary>
	///<remarks>
	///If `allow_partial_path` is `true` and the target can't be reached, the path leads to the reached cell that is estimated to be closest to the target.
	///</remarks>
	public List<Vec2> get_point_path(Vec2i p_from_id, Vec2i p_to_id, bool p_allow_partial_path = false)
	{
		int[] path = _get_id_path(p_from_id, p_to_id, p_allow_partial_path);
		List<Vec2> result = new(path.Length);
		foreach (var i in path)
			result.Add(pos_cache[i]);
		return result;
	}
	///<summary>
	///Returns the cells on a path between the given cells.
	///Returns an empty list if the grid is dirty, either cell is out of bounds, or no valid path is found.
	///</summary>
	///<remarks>
	///If `allow_partial_path` is `true` and the target can't be reached, the path leads to the reached cell that is estimated to be closest to the target.
	///</remarks>
	public List<Vec2i> get_id_path(Vec2i p_from_id, Vec2i p_to_id, bool p_allow_partial_path = false)
	{
		int[] path = _get_id_path(p_from_id, p_to_id, p_allow_partial_path);
		List<Vec2i> result = new(path.Length);
		foreach (var i in path)
			result.Add(point_from_pos(i));
		return result;
	}
	// ---------------------------------------------------------------------------
	// Path search
	// ---------------------------------------------------------------------------
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static uint WalkableBit(ref bool solid, int index) => Unsafe.As<bool, byte>(ref Unsafe.Add(ref solid, index)) ^ 1u;
	PathSearch GetPathSearch()
	{
		var search = path_search;
		if (search == null || search.Scores.Length < pos_cache.Length)
		{
			search = new PathSearch
			{
				Scores = new PathScore[pos_cache.Length],
				Open = new OpenEntry[pos_cache.Length],
			};
			path_search = search;
		}
		return search;
	}
	bool _solve_path(int from, int to, bool allow_partial, out int closest) => nan_weights
		? _solve_path<NaNSafeOrder>(from, to, allow_partial, out closest)
		: _solve_path<PackedOrder>(from, to, allow_partial, out closest);
	///<summary>
	///A* search between two terrain indices. <paramref name="closest"/> receives the reached cell
	///estimated to be closest to the target, or -1 when the search did not run.
	///</summary>
	/// <returns>
	///<see langword="true"/> if a solution is found,
	///<see langword="false"/> otherwise.
	///</returns>
	bool _solve_path<TOrder>(int from, int to, bool allow_partial, out int closest) where TOrder : struct, IOpenOrder
	{
		closest = -1;
		search_counter.Count++;
		var obstacle = solid_mask;
		if (obstacle[from])
			return false;
		if (from == to)
			return true;
		if (obstacle[to] && !allow_partial)
			return false;
		bool found_route = false;
		var s = GetPathSearch();
		uint stamp = s.Stamp + 1;
		s.Stamp = stamp;
		// Stamps stay below 2^31, so stamp * 2 + 1 still fits a uint. On wrap, all marks are
		// zeroed and counting restarts at 1. A zero mark gives 0 >> 1 = 0, which never equals a
		// stamp, so cleared and freshly allocated buffers both read as unvisited.
		if (stamp >= int.MaxValue)
		{
			Array.Clear(s.Scores);
			s.Stamp = stamp = 1;
		}
		// A cell's Mark is stamp * 2 while open and stamp * 2 + 1 once closed, so Mark >> 1 equals
		// the stamp in both cases. For stamp 5 the marks are 10 and 11, and 10 >> 1 == 11 >> 1 ==
		// 5.
		uint mark = stamp * 2;
		uint mark_closed = stamp * 2 + 1;
		ref var scores = ref MemoryMarshal.GetArrayDataReference(s.Scores);
		ref var open = ref MemoryMarshal.GetArrayDataReference(s.Open);
		ref var start_is_obstacle = ref MemoryMarshal.GetArrayDataReference(obstacle);
		ref var weights = ref MemoryMarshal.GetArrayDataReference(weight_scales);
		int stride = terrain_stride;
		long estimate_heuristic = _default_estimate_heuristic;
		long compute_heuristic = _default_compute_heuristic;
		bool permits_jump = _jumping_enabled;
		long diagonal_mode = _diagonal_mode;
		int end_x = to % stride;
		int end_y = to / stride;
		// Step costs of a straight and a diagonal move
		float straight_cost = Heuristic(compute_heuristic, 1, 0), diagonal_cost = Heuristic(compute_heuristic, 1, 1);
		InlineArray8<int> offsets = default;
		offsets[0] = -stride; //NORTH
		offsets[1] = +1; //EAST
		offsets[2] = +stride; //SOUTH
		offsets[3] = -1; //WEST
		offsets[4] = -stride - 1; //NORTH_WEST
		offsets[5] = -stride + 1; //NORTH_EAST
		offsets[6] = +stride + 1; //SOUTH_EAST
		offsets[7] = +stride - 1; //SOUTH_WEST
		Span<int> offs = offsets;
		ReadOnlySpan<sbyte> xoffsets = [/*NORTH:*/ +0, /*EAST:*/ +1, /*SOUTH:*/ +0, /*WEST:*/ -1, /*NORTH_WEST:*/ -1, /*NORTH_EAST:*/ +1, /*SOUTH_EAST:*/ +1, /*SOUTH_WEST:*/ -1];
		ReadOnlySpan<sbyte> yoffsets = [/*NORTH:*/ -1, /*EAST:*/ +0, /*SOUTH:*/ +1, /*WEST:*/ +0, /*NORTH_WEST:*/ -1, /*NORTH_EAST:*/ -1, /*SOUTH_EAST:*/ +1, /*SOUTH_WEST:*/ +1];
		ref var to_ranked_offset = ref MemoryMarshal.GetReference(offs);
		ref var to_xoffset = ref MemoryMarshal.GetReference(xoffsets);
		ref var to_yoffset = ref MemoryMarshal.GetReference(yoffsets);
		float start_h = Heuristic(estimate_heuristic, end_x - from % stride, end_y - from / stride);
		Unsafe.Add(ref scores, from).Score = 0f;
		int queue_size = 0;
		HeapPush<TOrder>(ref open, ref scores, queue_size++, 0, PackScore(start_h, 0f, from, from / stride));
		// _jump works in grid coordinates, so the target's terrain column and row are shifted back
		// past the guard ring and onto the origin.
		jump_target_idx = to;
		jump_target_x = end_x - 1 + origin_x;
		jump_target_y = end_y - 1 + origin_y;
		// Closest reached cell for partial paths: lowest estimate, then lowest cost.
		int best = -1;
		float best_h = 0f;
		float best_g = 0f;
		while (queue_size > 0)
		{
			OpenEntry top = open;
			int id = top.Id;
			float id_score = GScoreOf(top.Packed);
			float id_h = FScoreOf(top.Packed) - id_score;
			// Partial paths end at the popped cell with the lowest estimate (f minus g); ties go
			// to the lower cost.
			if (best < 0 || best_h > id_h || best_h >= id_h && best_g > id_score)
			{
				best = id;
				best_h = id_h;
				best_g = id_score;
			}
			// The target is accepted only when it leaves the open list, not when first reached, so
			// a cheaper route found in the meantime can still lower its score.
			if (id == to)
			{
				found_route = true;
				break;
			}
			HeapPop<TOrder>(ref open, ref scores, queue_size);
			queue_size--;
			Unsafe.Add(ref scores, id).Mark = mark_closed;
			int id_y = top.Y;
			// The row is carried in the entry, so the column needs no division.
			int id_x = id - id_y * stride;
			// The solid guard ring keeps id ± stride ± 1 inside the arrays for every in-grid cell,
			// so these reads need no bounds checks. Each bool is read as a byte and must hold 0 or
			// 1.
			uint straight_odds = WalkableBit(ref start_is_obstacle, id - stride)
			               | WalkableBit(ref start_is_obstacle, id + 1) << 1
			               | WalkableBit(ref start_is_obstacle, id + stride) << 2
			               | WalkableBit(ref start_is_obstacle, id - 1) << 3;
			// Rotating the four straight bits left by one lines each diagonal up with its two
			// sides. For diagonal i, bit i of straight_odds and bit i of end_odds are its straight
			// neighbours (NW: N, W; NE: E, N; SE: S, E; SW: W, S). With only N and E walkable,
			// straight_odds = 0b0011 and end_odds = 0b0110: AND keeps NE only, OR keeps NW, NE and
			// SE.
			uint end_odds = (straight_odds >> 3 | straight_odds << 1) & 15;
			uint end_mask;
			switch (diagonal_mode)
			{
				case DIAGONAL_MODE_ALWAYS: end_mask = 15; break;
				case DIAGONAL_MODE_AT_LEAST_ONE_WALKABLE: end_mask = end_odds | straight_odds; break;
				case DIAGONAL_MODE_ONLY_IF_NO_OBSTACLES: end_mask = end_odds & straight_odds; break;
				default: end_mask = 0; break;
			}
			uint diagonal_odds = WalkableBit(ref start_is_obstacle, id - stride - 1)
			                | WalkableBit(ref start_is_obstacle, id - stride + 1) << 1
							| WalkableBit(ref start_is_obstacle, id + stride + 1) << 2
							| WalkableBit(ref start_is_obstacle, id + stride - 1) << 3;
			// Bits 0-3 are the straight moves and bits 4-7 the diagonals, in the same order as
			// offsets, xoffsets and yoffsets. The bit index therefore selects the move, and
			// indices below 4 are straight.
			uint neigh_mask = straight_odds | (end_mask & diagonal_odds) << 4;
			while (neigh_mask != 0)
			{
				int ranked = BitOperations.TrailingZeroCount(neigh_mask);
				neigh_mask &= neigh_mask - 1;
				int idx, x, y;
				float dist;
				float dist_mod = 1;
				if (permits_jump)
				{
					// When jumping, the step cost is the compute heuristic over the whole jump,
					// and point weights are not applied (dist_mod stays 1).
					idx = _jump(id_x - 1 + origin_x, id_y - 1 + origin_y, id_x + Unsafe.Add(ref to_xoffset, ranked) - 1 + origin_x, id_y + Unsafe.Add(ref to_yoffset, ranked) - 1 + origin_y);
					if (idx < 0 || Unsafe.Add(ref scores, idx).Mark == mark_closed)
						continue;
					x = idx % stride;
					y = idx / stride;
					dist = Heuristic(compute_heuristic, x - id_x, y - id_y);
				}
				else
				{
					idx = id + Unsafe.Add(ref to_ranked_offset, ranked);
					if (Unsafe.Add(ref scores, idx).Mark == mark_closed)
						continue;
					// The weight of the cell being entered scales the step cost.
					dist_mod = Unsafe.Add(ref weights, idx);
					x = id_x + Unsafe.Add(ref to_xoffset, ranked);
					y = id_y + Unsafe.Add(ref to_yoffset, ranked);
					// With octile, a diagonal step costs 0.41421357 + 1 ≈ 1.414; with Manhattan it
					// costs 2 and with Chebyshev 1.
					dist = ranked < 4 ? straight_cost : diagonal_cost;
				}
				float end_score = id_score + dist * dist_mod;
				ref var pos_score = ref Unsafe.Add(ref scores, idx);
				int node;
				// A Mark left by an earlier search holds a different stamp, so this cell is
				// reached for the first time in this search. Closed cells were already skipped
				// above, so the else branch only sees cells still in the open list.
				if (pos_score.Mark >> 1 != stamp)
				{
					pos_score.Mark = mark;
					node = queue_size++;
				}
				else
				{
					if (end_score >= pos_score.Score)
						continue;
					// The new score is lower than the stored one, so the entry can only move
					// towards the root. Sifting up from its recorded slot replaces it in place
					// rather than adding a duplicate.
					node = pos_score.HeapIndex;
				}
				pos_score.Prev = id;
				pos_score.Score = end_score;
				float node_score = end_score + Heuristic(estimate_heuristic, end_x - x, end_y - y);
				HeapPush<TOrder>(ref open, ref scores, node, 0, PackScore(node_score, end_score, idx, y));
			}
		}
		closest = best;
		return found_route;
	}
	///<summary>
	///Sifts <paramref name="value"/> up from <paramref name="hole"/> towards <paramref name="top"/>: parents
	///that rank after it move down. Every entry placed records its heap slot in its score.
	///</summary>
	static void HeapPush<TOrder>(ref OpenEntry heap, ref PathScore scores, int hole, int top, OpenEntry value) where TOrder : struct, IOpenOrder
	{
		// For hole 0 the parent is also 0 (-1 / 2 truncates to 0), and the hole > top test ends
		// the loop.
		int parent = (hole - 1) / 2;
		while (hole > top && TOrder.Greater(Unsafe.Add(ref heap, parent).Packed, value.Packed))
		{
			OpenEntry moved = Unsafe.Add(ref heap, parent);
			Unsafe.Add(ref heap, hole) = moved;
			// Slots are recorded in the scores so an already open cell can be sifted up from where
			// it sits.
			Unsafe.Add(ref scores, moved.Id).HeapIndex = hole;
			hole = parent;
			parent = (hole - 1) / 2;
		}
		Unsafe.Add(ref heap, hole) = value;
		Unsafe.Add(ref scores, value.Id).HeapIndex = hole;
	}
	///<summary>
	///Removes the root of a heap of <paramref name="size"/> entries: the hole left at the root walks down
	///to a leaf along the better child, and the last entry is pushed back in from there.
	///</summary>
	static void HeapPop<TOrder>(ref OpenEntry heap, ref PathScore scores, int size) where TOrder : struct, IOpenOrder
	{
		// child starts at 2, the root's right child, and the better of it and child - 1 moves up;
		// 2 * (child + 1) is the right child of the new hole. If child == len, only a left child
		// remains in the shrunken heap. With size 1, len is 0 and the root is written back onto
		// itself, and the caller's decrement removes it.
		int len = size - 1;
		OpenEntry value = Unsafe.Add(ref heap, len);
		int hole = 0;
		int child = 2;
		while (child < len)
		{
			if (TOrder.Greater(Unsafe.Add(ref heap, child).Packed, Unsafe.Add(ref heap, child - 1).Packed))
				child--;
			OpenEntry moved = Unsafe.Add(ref heap, child);
			Unsafe.Add(ref heap, hole) = moved;
			Unsafe.Add(ref scores, moved.Id).HeapIndex = hole;
			hole = child;
			child = 2 * (child + 1);
		}
		if (child == len)
		{
			OpenEntry moved = Unsafe.Add(ref heap, child - 1);
			Unsafe.Add(ref heap, hole) = moved;
			Unsafe.Add(ref scores, moved.Id).HeapIndex = hole;
			hole = child - 1;
		}
		HeapPush<TOrder>(ref heap, ref scores, hole, 0, value);
	}
	interface IOpenOrder
	{
		// True when entry a ranks after entry b in the open list.
		static abstract bool Greater(ulong a, ulong b);
	}
	// Used while some weight is NaN: unordered or equal f-scores fall back to the g-score.
	struct NaNSafeOrder : IOpenOrder
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool Greater(ulong a, ulong b)
		{
			float fa = FScoreOf(a);
			float fb = FScoreOf(b);
			// Uses non-short-circuit operators. When f-scores are equal or unordered by NaN, the
			// entry with the smaller g ranks after, matching the reversed g in the packed word.
			return fa > fb | !(fa < fb) & GScoreOf(a) < GScoreOf(b);
		}
	}
	/// <summary>
	/// Comparing the packed words as plain integers gives the order of f, then reversed g, only
	/// because both scores are non-negative and never NaN. For such floats the bit pattern grows
	/// with the value. Negative weights are rejected on entry, so only a NaN weight needs
	/// NaNSafeOrder.
	/// </summary>
	struct PackedOrder : IOpenOrder
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool Greater(ulong a, ulong b) => a > b;
	}
	sealed class PathSearch
	{
		public PathScore[] Scores;
		public OpenEntry[] Open;
		public uint Stamp;
	}
	sealed class PathSearchCache
	{
		public readonly Dictionary<(int, int, bool), int[]> Cache = new();
	}
	sealed class SearchCounter
	{
		public ulong Count = 1;
	}
	/// <summary>
	/// Mark tells which search touched the cell and whether it is closed. Score is the best cost
	/// from the start so far, Prev the predecessor's terrain index, and HeapIndex the open-list
	/// slot, meaningful only while open.
	/// </summary>
	struct PathScore
	{
		public uint Mark;
		public float Score;
		public int Prev;
		public int HeapIndex;
	}
	struct OpenEntry
	{
		public ulong Packed;
		public int Id;
		public int Y;
	}
}
