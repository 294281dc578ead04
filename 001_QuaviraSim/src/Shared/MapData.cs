/*
 * Builds the static map model from a raw map dictionary, the game data and an optional roster.
 * build first decides which layout seats which slot at which position, then stamps features in a
 * fixed order where each stage reads the earlier ones. Bridges rewrite river water, rock skips
 * water, gates avoid water and rock, outposts and stairs hang off gates, and the heightmap and
 * resource nodes read all of them. Randomness comes from one GodotRng seeded from the file, and
 * the heightmap noise from an integer hash, so the same input always yields the same map. The
 * remaining public methods answer cell lookups for the simulation, and Dump copies the result into
 * a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Shared;

// The runtime model of a map file. Resolves per-player layout, computes neutral walls, rivers,
// hills and resource nodes from the file's seed, and carries the static map data the simulation
// reads.
public sealed class MapData
{
	/// <summary>
	/// Map size in cells. Every flat per-cell array in this class is indexed y * width + x.
	/// </summary>
	public long width;
	public long height;
	/// <summary>
	/// Taken from the game rules, not the map file. cell_center and world_size multiply cell
	/// coordinates by it.
	/// </summary>
	public double cell_size;

	/// <summary>
	/// Set from the file, with starts.Count as the fallback, then raised to the largest supported
	/// player count.
	/// </summary>
	public long players;

	/// <summary>
	/// A wall band is WALL_DEPTH rows deep. For an eidwall row of 22, is_wall_row holds for rows 18
	/// to 22. For a south row of 78, it holds for rows 78 to 82.
	/// </summary>
	public const long WALL_DEPTH = 5;
	/// <summary>
	/// build moves the file's eidwall row FOOT_ROWS further down and the south row FOOT_ROWS
	/// further up. build_heights uses the same amount to find the unshifted edge again.
	/// </summary>
	public const long FOOT_ROWS = 2;
	/// <summary>
	/// Default gates per wall in place_gates when both walls exist. GATES_SINGLE_WALL applies when
	/// only the eidwall row exists.
	/// </summary>
	public const long GATES_PER_WALL = 2;
	public const long GATES_SINGLE_WALL = 4;
	/// <summary>
	/// Horizontal offset of a gate's lift from the gate, on the same side as the first outpost.
	/// </summary>
	public const long LIFT_DX = 3;
	/// <summary>
	/// place_stairs skips any x whose phase modulo STAIR_EVERY is 3, 4 or 5.
	/// </summary>
	public const long STAIR_EVERY = 8;
	private const long WALL_ROWS = 5;
	/// <summary>
	/// Number of rows a stair reaches inward from its wall row, in stair_fits and stair_cells.
	/// </summary>
	public const long STAIR_DEPTH = 3;

	// Fixed-point unit for the heightmap maths.
	public const long FX = 1 << 10;

	/// <summary>
	/// build overwrites both id and display_name, and display_name falls back to id.
	/// </summary>
	public string id = ait.akl.f();
	public string display_name = ait.akl.f();
	/// <summary>
	/// Slot number (long) to keep origin cell. place_nodes and place_start_kits walk it in sorted
	/// key order.
	/// </summary>
	public GdDict starts = new GdDict();
	/// <summary>
	/// -1 means the map has no such wall. Every wall helper checks for a non-negative row before
	/// using it.
	/// </summary>
	public long eidwall_row = -1;
	public long south_row = -1;
	/// <summary>
	/// Kept sorted by slot after either layout path runs.
	/// </summary>
	public List<GdDict> sectors = new List<GdDict>();
	public List<GdDict> winter_spawns = new List<GdDict>();
	public List<GdDict> sites = new List<GdDict>();
	public List<GdDict> nodes = new List<GdDict>();
	public GdDict resource_scale = new GdDict();
	public string description = ait.akl.f();
	public List<string> modes = new List<string>();
	public double forest_density = 1d;
	public GdDict water = new GdDict();
	public GdDict fords = new GdDict();
	public GdDict bridges = new GdDict();
	public GdDict deep_bridges = new GdDict();
	/// <summary>
	/// Distinct cells only. stamp_bridges checks for duplicates before adding.
	/// </summary>
	public List<Vec2i> deep_veins = new List<Vec2i>();
	public GdDict rocks = new GdDict();
	public List<GdDict> hills = new List<GdDict>();
	/// <summary>
	/// Row-major heights, empty until build_heights runs. The readers return 0 while it is empty.
	/// </summary>
	public int[] height_cm = Array.Empty<int>();
	/// <summary>
	/// Byte mask with 1 on every rock cell, built at the start of build_heights.
	/// </summary>
	public byte[] rock = Array.Empty<byte>();
	public GdDict layouts = new GdDict();
	public List<long> player_counts = new List<long>();
	/// <summary>
	/// Slot to position index, filled only by apply_layout.
	/// </summary>
	public GdDict slot_position = new GdDict();
	/// <summary>
	/// Per-slot Vec2i. When present, it replaces the flip place_start_kits would compute from the
	/// keep's half of the map.
	/// </summary>
	public GdDict kit_flips = new GdDict();
	/// <summary>
	/// Slot to a dictionary of kind to the number of kit nodes placed for that slot.
	/// </summary>
	public GdDict kit_counts = new GdDict();
	public List<GdDict> neutral_walls = new List<GdDict>();
	public List<GdDict> gates = new List<GdDict>();
	public List<GdDict> order_posts = new List<GdDict>();
	public List<GdDict> lifts = new List<GdDict>();
	/// <summary>
	/// These fallback footprints are replaced in build through footprint_of, before place_outposts
	/// and place_stairs read them.
	/// </summary>
	private Vec2i _first_post = new Vec2i(3, 3);
	private Vec2i _second_post = new Vec2i(3, 3);
	private Vec2i _third_post = new Vec2i(2, 2);
	public List<GdDict> stairs = new List<GdDict>();
	public GdDict front = new GdDict();
	/// <summary>
	/// Stays at (-1, -1) when the file gives no cell for it.
	/// </summary>
	public Vec2i oath_stone = new Vec2i(-1, -1);
	public List<GdDict> caravan_routes = new List<GdDict>();
	public List<GdDict> camps = new List<GdDict>();
	public List<GdDict> avalanche_zones = new List<GdDict>();

	// Outpost kinds beside each gate: kind, offset along the wall, rows in from the wall
	// (negative: derived from the first post's depth).
	private static readonly (string Kind, long Dx, long Dy)[] POST_KINDS = new (string, long, long)[]
	{
		(ait.akl.bs(), 3, 2),
		(ait.akl.bT(), -2, 2),
		(ait.akl.bt(), 3, -1),
	};

	/// <summary>
	/// Dict and Int are short wrappers over the Variant conversions, used for every raw value read.
	/// </summary>
	private static GdDict Dict(object v)
	{
		return Variant.D(v);
	}

	private static long Int(object v)
	{
		return Variant.Int(v);
	}

	/// <summary>
	/// Reads the map in a fixed sequence. Later stages depend on fields that earlier stages fill,
	/// so the call order at the end must be kept.
	/// </summary>
	public static MapData build(GdDict raw, GameData data, GdArray roster = null)
	{
		// A null roster counts as empty. placed_count then returns 0 and roster_key becomes "0",
		// so only the legacy or largest-layout branches can apply.
		if (roster == null)
			roster = new GdArray();
		MapData map = new MapData();
		// The id key is read without a fallback, unlike most other fields.
		map.id = Variant.S(raw[ait.akl.F()]);
		map.display_name = raw.GetS(ait.akl.l(), map.id);
		map.width = Int(raw[ait.akl.i()]);
		map.height = Int(raw[ait.akl.J()]);
		// cell_size comes from the rules shared by all maps.
		map.cell_size = Variant.Float(data.rules[ait.akl.bI()]);
		GdDict walls = raw.GetDict(ait.akl.bi());
		// Without walls both rows stay -1. Sectors, neutral walls and gates are then skipped, and
		// every wall test returns false.
		if (!walls.IsEmpty)
		{
			// For example, a file eidwall row of 30 gives eidwall_row 32.
			map.eidwall_row = Int(walls[ait.akl.bJ()]) + FOOT_ROWS;
			long south = walls.GetI(ait.akl.bj(), -1L);
			// A south row of 80 becomes 78. A negative or absent south row stays -1.
			map.south_row = south >= 0 ? south - FOOT_ROWS : -1;
		}
		GdDict front_raw = raw.GetDict(ait.akl.bK());
		// A front needs the eidwall row. Its row is that row, its side is -1, and its cell is
		// later used as every slot's spawn.
		if (!front_raw.IsEmpty && map.eidwall_row >= 0)
		{
			map.front = new GdDict
			{
				{ ait.akl.bk(), Int(front_raw[ait.akl.bk()]) },
				{ ait.akl.bL(), Int(front_raw[ait.akl.bL()]) },
				{ ait.akl.bJ(), map.eidwall_row },
				{ ait.akl.bl(), -1L },
				{ ait.akl.bM(), _v(front_raw[ait.akl.bm()]) },
				{ ait.akl.bN(), front_raw.GetF(ait.akl.bN(), 1d) },
				{ ait.akl.bn(), front_raw.GetF(ait.akl.bn(), 1d) },
			};
		}
		if (raw.Has(ait.akl.bO()))
			map.oath_stone = _v(raw[ait.akl.bO()]);
		map.layouts = raw.GetDict(ait.akl.bo());
		// Layout keys are player counts written as strings.
		foreach (object key in map.layouts.KeySeq())
			map.player_counts.Add(Int(key));
		// The size of the per-slot starts array. It is added as a supported count when no layout
		// already has that size.
		long legacy = raw.GetArr(ait.akl.T()).Count;
		if (legacy > 0 && !GdListExtensions.has(map.player_counts, legacy))
			map.player_counts.Add(legacy);
		// Ascending order, so the last entry is the largest count and placed_count can return the
		// smallest count that fits.
		GodotSort.Sort(map.player_counts);
		string roster_key = roster.Count.ToString(CultureInfo.InvariantCulture);
		long placed = placed_count(map.player_counts, roster);
		string placed_key = placed.ToString(CultureInfo.InvariantCulture);
		// Branches in order of priority. Explicit positions with a layout of the needed size come
		// first, then explicit positions in a legacy file of that size, then the layout for the
		// roster's own size, then the legacy listing without remapping, and finally the largest
		// layout when nothing else applies. Example: counts [2, 4] and a roster of two picking
		// positions 0 and 3 give placed 4, so layout "4" is used with slots 2 and 3 filling
		// positions 1 and 2.
		if (placed > 0 && map.layouts.Has(placed_key))
			map.apply_layout(Dict(map.layouts[placed_key]), roster, placed_slots(roster, placed));
		else if (placed > 0 && placed == legacy)
			map.apply_legacy_layout(raw, walls, placed_slots(roster, placed));
		else if (roster.Count > 0 && map.layouts.Has(roster_key))
			map.apply_layout(Dict(map.layouts[roster_key]), roster, null);
		else if (legacy > 0)
			map.apply_legacy_layout(raw, walls, new GdDict());
		else if (map.player_counts.Count > 0)
		{
			// No roster: seat every slot of the largest layout, one per team.
			long most = map.player_counts[map.player_counts.Count - 1];
			// Each slot becomes its own one-member team, so assign_positions sees `most` teams of
			// one.
			GdArray seats = new GdArray();
			for (long slot = 0; slot < most; slot++)
				seats.Add(new GdDict { { ait.akl.bP(), slot }, { ait.akl.bp(), slot } });
			map.apply_layout(Dict(map.layouts[most.ToString(CultureInfo.InvariantCulture)]), seats, null);
		}
		// Sites are read before load_routes, because route waypoints may name sites.
		foreach (object s in raw.GetArr(ait.akl.u()))
		{
			map.sites.Add(new GdDict
			{
				{ ait.akl.bQ(), Variant.S(Dict(s)[ait.akl.bQ()]) },
				{ ait.akl.bq(), Variant.S(Dict(s)[ait.akl.bq()]) },
				{ ait.akl.bM(), _v(Dict(s)[ait.akl.bM()]) },
			});
		}
		// Starts from starts.Count when the file gives no value, then is raised to the largest
		// supported count.
		map.players = raw.GetI(ait.akl.k(), map.starts.Count);
		if (map.player_counts.Count > 0)
			map.players = GdMath.Maxi(map.players, map.player_counts[map.player_counts.Count - 1]);
		map.description = raw.GetS(ait.akl.M(), ait.akl.f());
		foreach (object m in raw.GetArr(ait.akl.N()))
			map.modes.Add(Variant.S(m));
		if (map.modes.Count == 0)
		{
			// Default mode built from half the players on each side of the ait.akl.bR() separator.
			// Four players give side 2, and one or zero players give side 1.
			long side = GdMath.Maxi(map.players / 2, 1L);
			map.modes.Add($"{side}{ait.akl.bR()}{side}");
		}
		map.forest_density = raw.GetF(ait.akl.br(), 1d);
		// Rivers come before bridges, which turn water into fords. Both come before rock, which
		// skips water and fords. All of them come before gates, because find_gate rejects water
		// and rock.
		map.load_routes(raw.GetDict(ait.akl.bS()));
		map.stamp_rivers(raw, data);
		map.stamp_bridges(raw);
		map.stamp_rocks_and_hills(raw);
		map.place_gates(walls);
		// Footprints are set before place_outposts and place_stairs, which size posts with them.
		map._first_post = footprint_of(data, ait.akl.bs(), map._first_post);
		map._second_post = footprint_of(data, ait.akl.bT(), map._second_post);
		map._third_post = footprint_of(data, ait.akl.bt(), map._third_post);
		map.place_outposts();
		// Stairs follow outposts because place_stairs blocks outpost and lift cells. Heights need
		// gates, sites and camps. Nodes come last and reserve every outpost, lift and stair cell.
		map.place_stairs();
		map.build_heights(raw, data);
		map.place_nodes(raw, data);
		return map;
	}

	/// <summary>
	/// True only for counts that have a layout or match the legacy starts array size.
	/// </summary>
	public bool supports(long playerCount)
	{
		return GdListExtensions.has(player_counts, playerCount);
	}

	// Groups the roster by team and seats each team on the layout's group of positions for that
	// team count; without a matching grouping, slots are seated in order.
	public static GdDict assign_positions(GdDict layout, GdArray roster)
	{
		GdDict teams = new GdDict();
		GdArray order = new GdArray();
		// Works on a sorted copy, so the roster keeps its order. Team order is then the order of
		// each team's lowest slot.
		GdArray sorted = roster.Duplicate(false);
		GodotSort.SortCustom<object>(sorted, (x, y) => Int(Dict(x)[ait.akl.bP()]) < Int(Dict(y)[ait.akl.bP()]));
		foreach (object entry in sorted)
		{
			long team = Int(Dict(entry)[ait.akl.bp()]);
			if (!teams.Has(team))
			{
				teams[team] = new GdArray();
				order.Add(team);
			}
			// Slots are appended in ascending order within each team.
			Variant.ame(teams[team]).Add(Int(Dict(entry)[ait.akl.bP()]));
		}
		GdDict result = new GdDict();
		// The layout's groups for this number of teams, looked up by the count as a string. For
		// two teams this reads group list "2".
		GdArray groups = layout.GetDict(ait.akl.bU()).GetArr(order.Count.ToString(CultureInfo.InvariantCulture));
		// The grouping fits only if there is one group per team and group t has exactly as many
		// positions as the t-th team. When the group count differs, the && stops before groups[t]
		// is read.
		bool fits = groups.Count == order.Count;
		for (int t = 0; t < order.Count; t++)
			fits = fits && Variant.ame(groups[t]).Count == Variant.ame(teams[order[t]]).Count;
		// A single team always takes the sequential path.
		if (fits && order.Count > 1)
		{
			for (int t = 0; t < order.Count; t++)
			{
				GdArray members = Variant.ame(teams[order[t]]);
				for (int v = 0; v < members.Count; v++)
					result[members[v]] = Int(Variant.ame(groups[t])[v]);
			}
			return result;
		}
		// Fallback: positions 0, 1, 2 and so on go out in team order. Teams {0: [0, 2], 1: [1]}
		// give slot 0 → 0, slot 2 → 1 and slot 1 → 2.
		long next = 0;
		foreach (object team in order)
		{
			foreach (object slot in Variant.ame(teams[team]))
			{
				result[slot] = next;
				next++;
			}
		}
		return result;
	}

	// The player count whose layout holds every explicitly chosen position, or 0 when the roster
	// picks no positions beyond its own size (or picks them inconsistently).
	public static long placed_count(List<long> counts, GdArray roster)
	{
		HashSet<long> positions = new HashSet<long>();
		HashSet<long> slots = new HashSet<long>();
		long highest = -1;
		foreach (object o in roster)
		{
			GdDict entry = Dict(o);
			long position = entry.GetI(ait.akl.bu(), -1L);
			long slot = entry.GetI(ait.akl.bP(), -1L);
			// Any entry without a position or slot, a repeated position or slot, or a slot outside
			// 0 to roster.Count - 1 makes the whole roster count as unplaced.
			if (position < 0 || positions.Contains(position) || slot < 0 || slot >= roster.Count || slots.Contains(slot))
				return 0;
			positions.Add(position);
			slots.Add(slot);
			highest = GdMath.Maxi(highest, position);
		}
		// If every pick fits within the roster's own size, no larger layout is needed. A roster of
		// 3 picking 0, 1 and 2 returns 0.
		if (highest < roster.Count)
			return 0;
		// With the ascending list build passes, this is the smallest count whose positions include
		// the highest pick. It returns 0 when no count is large enough.
		foreach (long n in counts)
			if (n > highest)
				return n;
		return 0;
	}

	// Slot to position for `n` slots: the roster's own picks, then the free positions in order
	// for the slots beyond the roster.
	public static GdDict placed_slots(GdArray roster, long n)
	{
		Dictionary<long, long> slot_pos = new Dictionary<long, long>();
		HashSet<long> taken = new HashSet<long>();
		foreach (object o in roster)
		{
			GdDict entry = Dict(o);
			slot_pos[Int(entry[ait.akl.bP()])] = Int(entry[ait.akl.bu()]);
			taken.Add(Int(entry[ait.akl.bu()]));
		}
		// Slots beyond the roster are numbered from roster.Count and take free positions in
		// ascending order. Example: roster picks slot 0 → 3 and slot 1 → 0 with n 4, so slot 2 → 1
		// and slot 3 → 2.
		long next = roster.Count;
		for (long position = 0; position < n; position++)
		{
			if (taken.Contains(position))
				continue;
			slot_pos[next] = position;
			next++;
		}
		GdDict result = new GdDict();
		// Each slot below n needs an entry. After placed_count's checks, the n - roster.Count free
		// positions match the extra slots one for one.
		for (long slot = 0; slot < n; slot++)
			result[slot] = slot_pos[slot];
		return result;
	}

	// A map file without layouts: starts, sectors and spawns are listed per slot directly.
	private void apply_legacy_layout(GdDict raw, GdDict walls, GdDict slots)
	{
		// Inverts slot → position into position → slot. Slot numbers in the file are treated as
		// positions, and numbers with no entry map to themselves. An empty dictionary leaves every
		// slot unchanged.
		Dictionary<long, long> remap_table = new Dictionary<long, long>();
		foreach (KeyValuePair<object, object> kv in slots)
			remap_table[Int(kv.Value)] = Int(kv.Key);
		long remap(long slot) => remap_table.TryGetValue(slot, out long to) ? to : slot;
		foreach (object s in raw.GetArr(ait.akl.T()))
			starts[remap(Int(Dict(s)[ait.akl.bP()]))] = _v(Dict(s)[ait.akl.bM()]);
		foreach (object s in walls.GetArr(ait.akl.y()))
		{
			// Legacy sectors all lie on the eidwall row with side -1.
			sectors.Add(new GdDict
			{
				{ ait.akl.bP(), remap(Int(Dict(s)[ait.akl.bP()])) },
				{ ait.akl.bk(), Int(Dict(s)[ait.akl.bk()]) },
				{ ait.akl.bL(), Int(Dict(s)[ait.akl.bL()]) },
				{ ait.akl.bJ(), eidwall_row },
				{ ait.akl.bl(), -1L },
			});
		}
		foreach (object s in raw.GetArr(ait.akl.U()))
		{
			winter_spawns.Add(new GdDict
			{
				{ ait.akl.bV(), remap(Int(Dict(s)[ait.akl.bV()])) },
				{ ait.akl.bM(), _v(Dict(s)[ait.akl.bM()]) },
				{ ait.akl.bl(), -1L },
			});
		}
		// Sorting is only needed after remapping, since the file's order may no longer be slot
		// order.
		if (!slots.IsEmpty)
		{
			GodotSort.SortCustom<GdDict>(sectors, (x, y) => Int(x[ait.akl.bP()]) < Int(y[ait.akl.bP()]));
			GodotSort.SortCustom<GdDict>(winter_spawns, (x, y) => Int(x[ait.akl.bV()]) < Int(y[ait.akl.bV()]));
		}
	}

	private void apply_layout(GdDict layout, GdArray roster, GdDict fixedSlots = null)
	{
		// Position list indexed by the values of slot_position.
		GdArray positions = Variant.ame(layout[ait.akl.aD()]);
		// Fixed slots from placed_slots take precedence. A null or empty dictionary falls back to
		// assign_positions.
		slot_position = fixedSlots != null && !fixedSlots.IsEmpty ? fixedSlots : assign_positions(layout, roster);
		foreach (KeyValuePair<object, object> kv in slot_position)
		{
			long slot = Int(kv.Key);
			GdDict position = Dict(positions[(int)Int(kv.Value)]);
			// Side 1 selects the south row, and every other value of the position's side entry
			// selects -1 and the eidwall row.
			long side = position.GetS(ait.akl.BK(), ait.akl.bv()) == ait.akl.bW() ? 1 : -1;
			long row = side == 1 ? south_row : eidwall_row;
			starts[slot] = _v(position[ait.akl.bM()]);
			if (position.Has(ait.akl.bw()))
				kit_flips[slot] = _v(position[ait.akl.bw()]);
			// Without a wall on that side, the slot still gets its start and kit flip, but no
			// sector or spawn.
			if (row < 0)
				continue;
			sectors.Add(new GdDict
			{
				{ ait.akl.bP(), slot },
				{ ait.akl.bk(), Int(position[ait.akl.bk()]) },
				{ ait.akl.bL(), Int(position[ait.akl.bL()]) },
				{ ait.akl.bJ(), row },
				{ ait.akl.bl(), side },
			});
			// When a front exists, every slot spawns at the front's cell rather than its
			// position's own spawn cell.
			object spawn = !front.IsEmpty ? front[ait.akl.bM()] : _v(position[ait.akl.bm()]);
			winter_spawns.Add(new GdDict
			{
				{ ait.akl.bV(), slot },
				{ ait.akl.bM(), spawn },
				{ ait.akl.bl(), side },
			});
		}
		// Neutral wall spans come from the layout and are dropped when their side has no wall row.
		foreach (object o in layout.GetArr(ait.akl.bX()))
		{
			GdDict wall = Dict(o);
			long side = wall.GetS(ait.akl.BK(), ait.akl.bv()) == ait.akl.bW() ? 1 : -1;
			long row = side == 1 ? south_row : eidwall_row;
			if (row < 0)
				continue;
			neutral_walls.Add(new GdDict
			{
				{ ait.akl.bk(), Int(wall[ait.akl.bk()]) },
				{ ait.akl.bL(), Int(wall[ait.akl.bL()]) },
				{ ait.akl.bJ(), row },
				{ ait.akl.bl(), side },
			});
		}
		// slot_position iteration order need not be slot order, so both lists are sorted here.
		GodotSort.SortCustom<GdDict>(sectors, (x, y) => Int(x[ait.akl.bP()]) < Int(y[ait.akl.bP()]));
		GodotSort.SortCustom<GdDict>(winter_spawns, (x, y) => Int(x[ait.akl.bV()]) < Int(y[ait.akl.bV()]));
	}

	// Gates as listed, else one in the front's span, else spread evenly over each wall's sectors.
	private void place_gates(GdDict walls)
	{
		gates.Clear();
		// Without an eidwall row no gates exist at all, even when a south row is set.
		if (eidwall_row < 0)
			return;
		if (walls.Has(ait.akl.Z()))
		{
			// Listed gates keep their x as given. Only the row and side are derived here.
			foreach (object o in Variant.ame(walls[ait.akl.Z()]))
			{
				GdDict gate = Dict(o);
				long side = gate.GetS(ait.akl.BK(), ait.akl.bv()) == ait.akl.bW() ? 1 : -1;
				long row = side == 1 ? south_row : eidwall_row;
				if (row >= 0)
					gates.Add(new GdDict { { ait.akl.bx(), Int(gate[ait.akl.bx()]) }, { ait.akl.bJ(), row }, { ait.akl.bl(), side } });
			}
		}
		else if (!front.IsEmpty)
		{
			// The front's span is searched with margin 0, on the eidwall row.
			long x = find_gate(Int(front[ait.akl.bk()]), Int(front[ait.akl.bL()]), eidwall_row, -1, 0);
			if (x >= 0)
				gates.Add(new GdDict { { ait.akl.bx(), x }, { ait.akl.bJ(), eidwall_row }, { ait.akl.bl(), -1L } });
		}
		else
		{
			foreach (long side in new long[] { -1, 1 })
			{
				long row = side == -1 ? eidwall_row : south_row;
				if (row < 0)
					continue;
				// This side's sectors, ordered by their left x.
				GdArray spans = new GdArray(sectors.Where(s => Int(Dict(s)[ait.akl.bl()]) == side));
				GodotSort.SortCustom<object>(spans, (x, y) => Int(Dict(x)[ait.akl.bk()]) < Int(Dict(y)[ait.akl.bk()]));
				long count = spans.Count;
				// The gate count is capped at the number of sectors. The file's own count wins.
				// Otherwise the default is GATES_PER_WALL when both walls exist and
				// GATES_SINGLE_WALL otherwise.
				long wanted = GdMath.Mini(count, walls.GetI(ait.akl.bY(), south_row >= 0 ? GATES_PER_WALL : GATES_SINGLE_WALL));
				for (long i = 0; i < wanted; i++)
				{
					// Mirror the picks about the wall's middle so the gates sit symmetrically.
					long k = 2 * i < wanted ? i : wanted - 1 - i;
					// Worked example with count 5 and wanted 2: i 0 gives k 0 and pick floor(0.5 *
					// 5 / 2) = 1. i 1 gives k 0 again, pick 1, mirrored to 5 - 1 - 1 = 3. With
					// count 8 and wanted 4, the spans are 1, 3, 4 and 6.
					long pick = Variant.DoubleToInt(Math.Floor((k + 0.5) * count / wanted));
					if (k != i)
						pick = count - 1 - pick;
					GdDict span = Dict(spans[(int)pick]);
					// Margin 1 keeps each gate at least one cell inside its sector's ends. A span
					// with no clear spot adds no gate.
					long x = find_gate(Int(span[ait.akl.bk()]), Int(span[ait.akl.bL()]), row, side, 1);
					if (x >= 0)
						gates.Add(new GdDict { { ait.akl.bx(), x }, { ait.akl.bJ(), row }, { ait.akl.bl(), side } });
				}
			}
		}
	}

	private static Vec2i footprint_of(GameData data, string kind, Vec2i fallback)
	{
		// Uses the building's size array when it has at least two entries, otherwise the fallback.
		if (!data.buildings.Has(kind))
			return fallback;
		GdArray size = Dict(data.buildings[kind]).GetArr(ait.akl.by());
		return size.Count >= 2 ? new Vec2i(Int(size[0]), Int(size[1])) : fallback;
	}

	private Vec2i post_size(string kind)
	{
		// Any kind other than the first two gets the third footprint.
		return kind == ait.akl.bs() ? _first_post : kind == ait.akl.bT() ? _second_post : _third_post;
	}

	// Outposts and a lift beside every gate, on free ground clear of the sites.
	private void place_outposts()
	{
		order_posts.Clear();
		lifts.Clear();
		GdDict blocked = new GdDict();
		// Blocks a 7×7 square, offsets -3 to 3, around each site centre.
		foreach (GdDict site in sites)
			for (int dy = -3; dy < 4; dy++)
				for (int dx = -3; dx < 4; dx++)
					blocked[(Vec2i)site[ait.akl.bM()] + new Vec2i(dx, dy)] = true;
		for (int gi = 0; gi < gates.Count; gi++)
		{
			GdDict gate = gates[gi];
			long gx = Int(gate[ait.akl.bx()]);
			long row = Int(gate[ait.akl.bJ()]);
			long side = Int(gate[ait.akl.bl()]);
			// True for gates in the left half. With width 64, gx 31 counts as west because 32 ≤
			// 32. East gates get every offset mirrored.
			bool west = gx + 1 <= width / 2;
			foreach (var post in POST_KINDS)
			{
				Vec2i size = post_size(post.Kind);
				// A negative depth becomes the larger of 6 and 2 plus the first post's height, so
				// a 3-tall first post gives 6.
				long dy = post.Dy >= 0 ? post.Dy : Math.Max(6L, 2 + _first_post.y);
				long x;
				if (post.Dx > 0)
					x = west ? gx - post.Dx - size.x + 1 : gx + 1 + post.Dx;
				else
					x = west ? gx + 2 - post.Dx : gx + post.Dx - size.x;
				// On the eidwall side, posts start dy rows below the row. On the south side, their
				// bottom row is dy rows above it. Row 22, dy 2 gives rows 24 to 26, and row 78
				// with a 3-tall post gives rows 74 to 76.
				long y = side < 0 ? row + dy : row - dy - size.y + 1;
				Vec2i origin = new Vec2i(x, y);
				// A post whose footprint fails area_free is dropped, not moved. Each entry records
				// its gate index gi.
				if (area_free(origin, size, blocked))
					order_posts.Add(new GdDict { { ait.akl.bQ(), post.Kind }, { ait.akl.bM(), origin }, { ait.akl.BL(), (long)gi } });
			}
			// One cell inward of the wall, LIFT_DX cells from the gate toward the map edge.
			long lx = west ? gx - LIFT_DX : gx + 1 + LIFT_DX;
			Vec2i lift = new Vec2i(lx, side < 0 ? row + 1 : row - 1);
			if (area_free(lift, Vec2i.ONE, blocked))
				lifts.Add(new GdDict { { ait.akl.bM(), lift }, { ait.akl.bl(), side }, { ait.akl.BL(), (long)gi } });
		}
	}

	// One stair per gate, inward of the gate and off the wall's tower phase.
	private void place_stairs()
	{
		stairs.Clear();
		GdDict blocked = new GdDict();
		// Called while stairs is empty, so this blocks only outpost and lift cells.
		foreach (Vec2i cell in outpost_cells())
			blocked[cell] = true;
		foreach (GdDict site in sites)
			for (int dy = -3; dy < 4; dy++)
				for (int dx = -3; dx < 4; dx++)
					blocked[(Vec2i)site[ait.akl.bM()] + new Vec2i(dx, dy)] = true;
		for (int gi = 0; gi < gates.Count; gi++)
		{
			GdDict gate = gates[gi];
			long gx = Int(gate[ait.akl.bx()]);
			long row = Int(gate[ait.akl.bJ()]);
			long side = Int(gate[ait.akl.bl()]);
			bool west = gx + 1 <= width / 2;
			// Four candidate distances starting past the second post's width, moving toward the
			// middle. For west gate 10 with a 3-wide second post, x runs 18 to 21.
			for (long dist = 5 + _second_post.x; dist < 5 + _second_post.x + 4; dist++)
			{
				long x = west ? gx + dist : gx + 1 - dist;
				// Double modulo keeps the phase non-negative for negative x. x 19 has phase 3 and
				// is skipped, x 18 has phase 2 and is tried.
				long phase = (x % STAIR_EVERY + STAIR_EVERY) % STAIR_EVERY;
				if (phase >= 3 && phase <= 5)
					continue;
				if (stair_fits(x, row, side, blocked))
				{
					stairs.Add(new GdDict { { ait.akl.bx(), x }, { ait.akl.bJ(), row }, { ait.akl.bl(), side }, { ait.akl.BL(), (long)gi } });
					// The first candidate that fits wins. A gate can end up with no stair.
					break;
				}
			}
		}
	}

	private bool stair_fits(long x, long row, long side, GdDict blocked)
	{
		// The stair is three columns wide, centred on x, so both neighbours must be on the map.
		if (x - 1 < 0 || x + 1 >= width)
			return false;
		for (long dx = -1; dx < 2; dx++)
		{
			Vec2i foot = new Vec2i(x + dx, row);
			// The foot cells on the wall row must not be water, rock or part of a gate.
			if (water.Has(foot) || rocks.Has(foot) || !gate_at(foot).IsEmpty)
				return false;
			for (long step = 1; step <= STAIR_DEPTH; step++)
			{
				// Then STAIR_DEPTH cells inward in each column must pass area_free.
				Vec2i cell = new Vec2i(x + dx, side < 0 ? row + step : row - step);
				if (!area_free(cell, Vec2i.ONE, blocked))
					return false;
			}
		}
		return true;
	}

	public List<Vec2i> stair_cells(GdDict s)
	{
		// The 3 × STAIR_DEPTH inward cells stair_fits checked. The foot cells on the wall row are
		// not included.
		List<Vec2i> cells = new List<Vec2i>();
		long row = Int(s[ait.akl.bJ()]);
		for (long dx = -1; dx < 2; dx++)
			for (long step = 1; step <= STAIR_DEPTH; step++)
				cells.Add(new Vec2i(Int(s[ait.akl.bx()]) + dx, Int(s[ait.akl.bl()]) < 0 ? row + step : row - step));
		return cells;
	}

	public GdDict stair_at(Vec2i c)
	{
		foreach (GdDict stair in stairs)
			if (Int(stair[ait.akl.bx()]) == c.x && Int(stair[ait.akl.bJ()]) == line_row(c.y))
				return stair;
		return new GdDict();
	}

	private bool area_free(Vec2i origin, Vec2i size, GdDict blocked)
	{
		for (int dx = 0; dx < size.x; dx++)
		{
			for (int dy = 0; dy < size.y; dy++)
			{
				Vec2i q = origin + new Vec2i(dx, dy);
				// Rejects cells off the map, in a wall band, on the outer side of a wall, or on
				// water, a ford, rock or a blocked cell.
				if (!in_bounds(q) || is_wall_row(q.y) || beyond_wall(q) || water.Has(q) || fords.Has(q) || rocks.Has(q) || blocked.Has(q))
					return false;
			}
		}
		return true;
	}

	public List<Vec2i> outpost_cells()
	{
		List<Vec2i> cells = new List<Vec2i>();
		foreach (GdDict post in order_posts)
		{
			// Sizes each post by its kind. Lifts add one cell, and stairs add their stair_cells.
			Vec2i size = post_size(post.GetS(ait.akl.bQ(), ait.akl.f()));
			for (int dx = 0; dx < size.x; dx++)
				for (int dy = 0; dy < size.y; dy++)
					cells.Add((Vec2i)post[ait.akl.bM()] + new Vec2i(dx, dy));
		}
		foreach (GdDict lift in lifts)
			cells.Add((Vec2i)lift[ait.akl.bM()]);
		foreach (GdDict stair in stairs)
			cells.AddRange(stair_cells(stair));
		return cells;
	}

	// Searches outward from the span's middle for a two-wide gate with dry, open ground on both
	// sides of the wall.
	private long find_gate(long x0, long x1, long row, long side, long margin)
	{
		// Left cell of a two-wide gate near the span's centre. For x0 10 and x1 19, mid is 14, so
		// the gate sits on 14 and 15.
		long mid = (x0 + x1 + 1) / 2 - 1;
		for (long k = 0; k < (x1 - x0 + 1) * 2; k++)
		{
			// Offsets grow outward and alternate: k 0, 1, 2, 3, 4 gives 0, +1, -1, +2, -2. Twice
			// the span length covers both ends.
			long x = mid + ((k + 1) >> 1) * (k % 2 == 1 ? 1 : -1);
			// Both gate cells must lie within x0 + margin to x1 - margin.
			if (x < x0 + margin || x + 1 > x1 - margin)
				continue;
			bool clear = true;
			for (int dx = 0; dx < 2; dx++)
			{
				foreach (int dy in new int[] { -1, 1 })
				{
					Vec2i q = new Vec2i(x + dx, row + dy);
					// Checks the rows directly above and below the line row for both columns.
					// Off-map cells count as blocked.
					if (!in_bounds(q) || water.Has(q) || rocks.Has(q))
						clear = false;
				}
			}
			if (clear)
				return x;
		}
		return -1;
	}

	public GdDict gate_at(Vec2i c)
	{
		foreach (GdDict gate in gates)
		{
			long gx = Int(gate[ait.akl.bx()]);
			// Matches either gate column on any row of the wall band. Returns an empty dictionary
			// when no gate matches, so callers test IsEmpty.
			if (Int(gate[ait.akl.bJ()]) == line_row(c.y) && (c.x == gx || c.x == gx + 1))
				return gate;
		}
		return new GdDict();
	}

	public List<long> wall_rows()
	{
		List<long> rows = new List<long>();
		if (eidwall_row >= 0)
			rows.Add(eidwall_row);
		if (south_row >= 0)
			rows.Add(south_row);
		return rows;
	}

	public bool is_wall_row(long z)
	{
		// The eidwall band runs outward to lower y and the south band outward to higher y. Both
		// include their line row.
		return eidwall_row >= 0 && z <= eidwall_row && z > eidwall_row - WALL_DEPTH
			|| south_row >= 0 && z >= south_row && z < south_row + WALL_DEPTH;
	}

	public long line_row(long z)
	{
		// Folds a row in either band onto that band's line row. Other rows come back unchanged.
		if (eidwall_row >= 0 && z <= eidwall_row && z > eidwall_row - WALL_DEPTH)
			return eidwall_row;
		if (south_row >= 0 && z >= south_row && z < south_row + WALL_DEPTH)
			return south_row;
		return z;
	}

	public long wall_origin(long row)
	{
		// The band's lowest y: the south row itself, otherwise the row minus WALL_DEPTH - 1.
		// Eidwall row 22 gives 18.
		return south_row >= 0 && row == south_row ? row : row - WALL_DEPTH + 1;
	}

	public bool beyond_wall(Vec2i c)
	{
		// True on the outer side of either line row, including the wall band rows other than the
		// line row itself.
		return eidwall_row >= 0 && c.y < eidwall_row || south_row >= 0 && c.y > south_row;
	}

	public bool too_close_to_wall(Vec2i cell, Vec2i size, bool wallPiece, bool dock = false)
	{
		// Checks the footprint's top row against the eidwall and its bottom row against the south
		// wall. With eidwall row 22, a wall piece may start at 22, a dock at 23, and anything else
		// at 24.
		if (eidwall_row >= 0)
		{
			long top = cell.y;
			if (top < eidwall_row || top == eidwall_row && !wallPiece || top == eidwall_row + 1 && !(wallPiece || dock))
				return true;
		}
		if (south_row >= 0)
		{
			long bottom = cell.y + size.y - 1;
			if (bottom > south_row || bottom == south_row && !wallPiece || bottom == south_row - 1 && !(wallPiece || dock))
				return true;
		}
		return false;
	}

	// Caravan routes (waypoints or site names), monster camps and avalanche zones.
	private void load_routes(GdDict extras)
	{
		GdDict site_at = new GdDict();
		foreach (GdDict site in sites)
			site_at[site.GetS(ait.akl.bQ(), ait.akl.f())] = site[ait.akl.bM()];
		foreach (object o in extras.GetArr(ait.akl.aa()))
		{
			GdDict route = Dict(o);
			GdArray points = GdArray.Typed(VType.Vector2i, null);
			GdDict stops = new GdDict();
			foreach (object p in route.GetArr(ait.akl.aC()))
			{
				// Named waypoints resolve through the sites. Unknown names are dropped, and stops
				// records which point index came from which site.
				if (p is string name)
				{
					if (!site_at.Has(name))
						continue;
					stops[(long)points.Count] = name;
					points.Add(site_at[name]);
				}
				else
					points.Add(_v(p));
			}
			// Routes with fewer than two points left after resolution are skipped.
			if (points.Count < 2)
				continue;
			caravan_routes.Add(new GdDict
			{
				{ ait.akl.bQ(), route.GetS(ait.akl.bQ(), $"{ait.akl.bZ()}{caravan_routes.Count}") },
				{ ait.akl.aC(), points },
				{ ait.akl.bz(), stops },
			});
		}
		foreach (object o in extras.GetArr(ait.akl.aB()))
		{
			GdDict camp = Dict(o);
			camps.Add(new GdDict
			{
				{ ait.akl.bQ(), camp.GetS(ait.akl.bQ(), $"{ait.akl.CA()}{camps.Count}") },
				{ ait.akl.bq(), Variant.S(camp[ait.akl.bq()]) },
				{ ait.akl.bM(), _v(camp[ait.akl.bM()]) },
			});
		}
		foreach (object o in extras.GetArr(ait.akl.ab()))
		{
			GdDict zone = Dict(o);
			// The box's four numbers are two corners in either order, and the rectangle is
			// normalised. [10, 5, 4, 8] gives position (4, 5) and size 7×4.
			GdArray box = Variant.ame(zone[ait.akl.Ca()]);
			long x0 = GdMath.Mini(Int(box[0]), Int(box[2]));
			long y0 = GdMath.Mini(Int(box[1]), Int(box[3]));
			avalanche_zones.Add(new GdDict
			{
				{ ait.akl.bQ(), zone.GetS(ait.akl.bQ(), $"{ait.akl.CB()}{avalanche_zones.Count}") },
				{ ait.akl.Ca(), new Rect2i((int)x0, (int)y0,
					(int)(Math.Abs(Int(box[2]) - Int(box[0])) + 1),
					(int)(Math.Abs(Int(box[3]) - Int(box[1])) + 1)) },
				{ ait.akl.Cb(), zone.GetI(ait.akl.Cb(), avalanche_zones.Count) },
			});
		}
	}

	public static bool _nm(GdDict e)
	{
		// Callers pass mx && !_nm(entry), so an entry whose flag is true is never mirrored.
		return e.GetB(ait.akl.CC(), false);
	}

	public static Vec2i _v(object a)
	{
		GdArray p = Variant.ame(a);
		// Reads the first two entries of an array as a cell.
		return new Vec2i(Int(p[0]), Int(p[1]));
	}

	public bool in_bounds(Vec2i c)
	{
		return c.x >= 0 && c.y >= 0 && c.x < width && c.y < height;
	}

	public Vec2 cell_center(Vec2i c)
	{
		// The cell's centre in world units. With cell_size 16, cell (2, 3) gives (40, 56).
		return new Vec2((c.x + 0.5) * cell_size, (c.y + 0.5) * cell_size);
	}

	public Vec2 world_size()
	{
		return new Vec2(width * cell_size, height * cell_size);
	}

	public bool is_water(Vec2i c)
	{
		return water.Has(c);
	}

	public bool is_ford(Vec2i c)
	{
		return fords.Has(c);
	}

	public bool is_rock(Vec2i c)
	{
		// Checks the stamped rock cells and, once build_heights has run, the rock mask.
		return rocks.Has(c) || rock.Length != 0 && in_bounds(c) && rock[c.y * width + c.x] != 0;
	}

	public long height_at_cell(Vec2i c)
	{
		if (height_cm.Length == 0 || !in_bounds(c))
			return 0;
		return height_cm[c.y * width + c.x];
	}

	// Stamp each polyline segment by distance.
	public static List<Vec2i> _polyline_cells(GdArray points, double width)
	{
		List<Vec2> pts = new List<Vec2>();
		foreach (object o in points)
		{
			GdArray pt = Variant.ame(o);
			pts.Add(new Vec2(Variant.Float(pt[0]), Variant.Float(pt[1])));
		}
		double half = width / 2;
		List<Vec2i> cells = new List<Vec2i>();
		if (pts.Count == 1)
			pts.Add(pts[0]);
		for (int i = 0; i < pts.Count - 1; i++)
		{
			Vec2 p = pts[i];
			Vec2 q = pts[i + 1];
			long x0 = (long)Math.Floor(Math.Min(p.x, q.x) - half - 1);
			long x1 = (long)Math.Ceiling(Math.Max(p.x, q.x) + half + 1);
			long y0 = (long)Math.Floor(Math.Min(p.y, q.y) - half - 1);
			long y1 = (long)Math.Ceiling(Math.Max(p.y, q.y) + half + 1);
			Vec2 along = q - p;
			// The floor avoids dividing by zero for a zero-length segment, which then measures
			// plain distance to p.
			double alen2 = Math.Max(along.length_squared(), 0.0001);
			for (long y = y0; y <= y1; y++)
			{
				for (long x = x0; x <= x1; x++)
				{
					// Distance is measured from the integer cell coordinate. With point (5, 5) and
					// width 3, this gives the 3×3 block around it. Cells shared by consecutive
					// segments are listed again, and the callers' sets and dictionaries absorb the
					// repeats.
					Vec2 c = new Vec2(x, y);
					double t = Math.Clamp((c - p).dot(along) / alen2, 0.0, 1.0);
					if (c.distance_to(p + along * t) <= half)
						cells.Add(new Vec2i(x, y));
				}
			}
		}
		return cells;
	}

	// Rock bands (the map's own and the terrain's) and hills, stamped in every mirror image.
	private void stamp_rocks_and_hills(GdDict c)
	{
		// Mirror flags for the x and y axes, read from the map file.
		bool mx = c.GetB(ait.akl.Cc(), false);
		bool mz = c.GetB(ait.akl.CD(), false);
		// Rock bands from the map's own list and from the terrain dictionary's list, both stamped
		// the same way.
		List<object> roughs = new List<object>(c.GetArr(ait.akl.X()));
		roughs.AddRange(c.GetDict(ait.akl.Cd()).GetArr(ait.akl.aA()));
		foreach (object o in roughs)
		{
			GdDict fm = Dict(o);
			foreach (Vec2i cell in _polyline_cells(fm.GetArr(ait.akl.aC()), fm.GetF(ait.akl.i(), 2d)))
				foreach (Vec2i q in _images(cell, mx && !_nm(fm), mz && !_nm(fm)))
					if (in_bounds(q) && !is_wall_row(q.y) && !water.Has(q) && !fords.Has(q))
						rocks[q] = true;
		}
		foreach (object o in c.GetArr(ait.akl.x()))
		{
			GdDict hl = Dict(o);
			foreach (Vec2i cell in _images(_v(hl[ait.akl.bM()]), mx && !_nm(hl), mz && !_nm(hl)))
				hills.Add(new GdDict
				{ { ait.akl.bM(), cell }, { ait.akl.CE(), hl.GetF(ait.akl.CE(), 8d) }, { ait.akl.J(), hl.GetF(ait.akl.J(), 2d) } });
		}
	}

	// Stamps each river's cells in definition order. Cells within a ford spot's radius become
	// fords; the rest is water.
	private void stamp_rivers(GdDict c, GameData data)
	{
		bool mx = c.GetB(ait.akl.Cc(), false);
		bool mz = c.GetB(ait.akl.CD(), false);
		// Rivers come from MapGenerator.NaturalRivers, using the map file and the mapgen river
		// settings.
		foreach (object o in MapGenerator.NaturalRivers(c, data.mapgen.GetDict(ait.akl.Ce())))
		{
			GdDict rv = Dict(o);
			// A decoration on a fully mirrored map takes point-mirror images only.
			bool dec = rv.GetB(ait.akl.CF(), false) && mx && mz && !_nm(rv);
			var ford_spots = new List<(Vec2i Pos, long Radius)>();
			foreach (object sp in rv.GetArr(ait.akl.ac()))
				foreach (Vec2i q in dec ? _point_images(_v(Dict(sp)[ait.akl.bM()]))
					: _images(_v(Dict(sp)[ait.akl.bM()]), mx && !_nm(rv), mz && !_nm(rv)))
					ford_spots.Add((q, Int(Dict(sp)[ait.akl.CE()])));
			List<Vec2i> cells = _polyline_cells(rv.GetArr(ait.akl.aC()), rv.GetF(ait.akl.i(), 3d));
			foreach (Vec2i cell in cells)
			{
				foreach (Vec2i q in dec ? _point_images(cell)
					: _images(cell, mx && !_nm(rv), mz && !_nm(rv)))
				{
					// The first river to claim a cell keeps it, and wall bands are never wet.
					if (!in_bounds(q) || is_wall_row(q.y) || water.Has(q) || fords.Has(q))
						continue;
					bool ford = false;
					foreach (var sp in ford_spots)
						if (q.distance_squared_to(sp.Pos) <= sp.Radius * sp.Radius)
						{
							ford = true;
							break;
						}
					if (ford)
						fords[q] = true;
					else
						water[q] = true;
				}
			}
		}
	}

	// A bridge turns the water under it into a crossing; a tall one also marks its span.
	private void stamp_bridges(GdDict c)
	{
		bool mx = c.GetB(ait.akl.Cc(), false);
		bool mz = c.GetB(ait.akl.CD(), false);
		foreach (object o in c.GetArr(ait.akl.w()))
		{
			GdDict bg = Dict(o);
			bool deep = bg.GetB(ait.akl.Cf(), false);
			foreach (Vec2i cell in _polyline_cells(bg.GetArr(ait.akl.aC()), bg.GetF(ait.akl.i(), 3d)))
				foreach (Vec2i q in _images(cell, mx && !_nm(bg), mz && !_nm(bg)))
				{
					// The deep test runs before water is erased, so a deep bridge over an existing
					// bridge still marks its cells.
					if (deep && (water.Has(q) || bridges.Has(q)))
						deep_bridges[q] = true;
					// Only water cells change. Each becomes a ford and a bridge, and dry cells
					// under the band are ignored.
					if (!water.Has(q))
						continue;
					water.Erase(q);
					fords[q] = true;
					bridges[q] = true;
				}
		}
		// Reads the same list place_nodes later uses for resource clusters. Only entries flagged
		// deep add their mirrored cells.
		foreach (object o in c.GetArr(ait.akl.v()))
		{
			GdDict bg = Dict(o);
			if (!bg.GetB(ait.akl.Cf(), false))
				continue;
			foreach (Vec2i q in _images(_v(bg[ait.akl.bM()]), mx && !_nm(bg), mz && !_nm(bg)))
			{
				if (!deep_veins.Contains(q))
					deep_veins.Add(q);
			}
		}
	}

	// Reserves the keeps, walls, water, rock, outposts, clearings and roads, then seeds the
	// starting kits, forest patches and resource clusters from the map's seed.
	private void place_nodes(GdDict c, GameData data)
	{
		bool mx = c.GetB(ait.akl.Cc(), false);
		bool mz = c.GetB(ait.akl.CD(), false);
		HashSet<Vec2i> reserved = new HashSet<Vec2i>();
		// The keep footprint comes from the building named in the rules.
		GdArray shape = Variant.ame(Dict(data.buildings[data.rules[ait.akl.CG()]])[ait.akl.by()]);
		GdArray keys = starts.Keys();
		GodotSort.Sort(keys);
		foreach (object kk in keys)
		{
			Vec2i ks = (Vec2i)starts[kk];
			// Each keep reserves its footprint plus a 3-cell margin. A 4×4 keep at (10, 10)
			// reserves x and y from 7 to 16.
			for (long x = ks.x - 3; x < ks.x + Int(shape[0]) + 3; x++)
				for (long y = ks.y - 3; y < ks.y + Int(shape[1]) + 3; y++)
					reserved.Add(new Vec2i(x, y));
		}
		// Everything from row 0 to one row below the eidwall row is reserved. The south wall
		// reserves from one row above its row to the bottom.
		if (eidwall_row >= 0)
			for (long x = 0; x < width; x++)
				for (long y = 0; y < eidwall_row + 2; y++)
					reserved.Add(new Vec2i(x, y));
		if (south_row >= 0)
			for (long x = 0; x < width; x++)
				for (long y = south_row - 1; y < height; y++)
					reserved.Add(new Vec2i(x, y));
		foreach (object c0 in water.KeySeq())
			reserved.Add((Vec2i)c0);
		foreach (object c0 in rocks.KeySeq())
			reserved.Add((Vec2i)c0);
		// Outpost, lift and stair cells are reserved with a one-cell ring around each.
		foreach (Vec2i c0 in outpost_cells())
			for (int d0 = -1; d0 < 2; d0++)
				for (int d1 = -1; d1 < 2; d1++)
					reserved.Add(c0 + new Vec2i(d1, d0));
		// Clearings around the map's own reserves, every site and every camp.
		GdArray rsv = c.GetArr(ait.akl.t()).Duplicate(false);
		foreach (GdDict s in sites)
		{
			Vec2i sc = (Vec2i)s[ait.akl.bM()];
			rsv.Add(new GdDict {
				{ ait.akl.bM(), GdArray.Of(new object[] { sc.x, sc.y }) },
				{ ait.akl.CE(), 5L } });
		}
		foreach (GdDict cs in camps)
		{
			Vec2i cc = (Vec2i)cs[ait.akl.bM()];
			rsv.Add(new GdDict {
				{ ait.akl.bM(), GdArray.Of(new object[] { cc.x, cc.y }) },
				{ ait.akl.CE(), 2L } });
		}
		foreach (object o in rsv)
		{
			GdDict rc = Dict(o);
			Vec2i center = _v(rc[ait.akl.bM()]);
			long rad = Int(rc[ait.akl.CE()]);
			foreach (Vec2i im in _images(center, mx && !_nm(rc), mz && !_nm(rc)))
				for (long x = im.x - rad; x <= im.x + rad; x++)
					for (long y = im.y - rad; y <= im.y + rad; y++)
					{
						Vec2i q = new Vec2i(x, y);
						if (q.distance_squared_to(im) <= rad * rad)
							reserved.Add(q);
					}
		}
		// Polyline bands from the file's ait.akl.ad() list, width 3 as fallback, are reserved in
		// every mirror image.
		foreach (object o in c.GetArr(ait.akl.ad()))
		{
			GdDict zo = Dict(o);
			foreach (Vec2i cell in _polyline_cells(zo.GetArr(ait.akl.aC()), zo.GetF(ait.akl.i(), 3d)))
				foreach (Vec2i q in _images(cell, mx && !_nm(zo), mz && !_nm(zo)))
					reserved.Add(q);
		}
		// Seeded from the file, with 1 as fallback. Draws happen in a fixed order, kits then
		// patches then clusters, so changing that order changes every node.
		GodotRng rng = new GodotRng(12047754176567800795UL);
		rng.SetSeed(c.GetI(ait.akl.Cg(), 1L));
		List<GdDict> placed_nodes = new List<GdDict>();
		var placed = new HashSet<Vec2i>();
		object scale_raw = c.Get(ait.akl.bg(), null) ?? new GdDict();
		resource_scale = scale_raw as GdDict ?? new GdDict();
		GdDict node_scale = MapResources.node_scale(resource_scale, data);
		place_start_kits(c, rng, placed_nodes, placed, reserved, shape, node_scale);
		foreach (object tv in c.GetArr(ait.akl.V()))
		{
			GdDict vn = Dict(tv);
			Vec2i vc = _v(vn[ait.akl.bM()]);
			long range = Int(vn[ait.akl.CE()]);
			// Patch density is the file density times forest_density, adjusted by the patch kind's
			// scale.
			double vd = MapResources.scale_density(Variant.Float(vn[ait.akl.CH()]) * forest_density,
				scale_of(node_scale, ait.akl.Ch()));
			bool needs_road = vn.GetB(ait.akl.CI(), false);
			for (long dy = vc.y - range; dy <= vc.y + range; dy++)
				for (long dx = vc.x - range; dx <= vc.x + range; dx++)
				{
					Vec2i q = new Vec2i(dx, dy);
					// Every cell rolls, so the sequence doesn't depend on the patch's shape.
					double roll = rng.Randf();
					if (q.distance_squared_to(vc) > range * range || roll >= vd)
						continue;
					try_place_node(placed_nodes, placed, reserved, ait.akl.Ch(),
						q, mx && !_nm(vn), mz && !_nm(vn), needs_road);
				}
		}
		foreach (object o in c.GetArr(ait.akl.v()))
		{
			GdDict rs = Dict(o);
			Vec2i rc = _v(rs[ait.akl.bM()]);
			// The cluster's count, adjusted by its kind's scale. The 25 shuffled offsets around
			// the centre are tried until that many nodes are placed, so a crowded cluster can end
			// up with fewer.
			long want = MapResources.scale_count(
				Int(rs[ait.akl.Ci()]), scale_of(node_scale, Variant.S(rs[ait.akl.Bh()])));
			List<Vec2i> cells = _shuffled_square(rng, 2);
			long got = 0;
			bool needs_road = rs.GetB(ait.akl.CI(), false);
			foreach (Vec2i cell in cells)
			{
				if (got >= want)
					break;
				if (try_place_node(placed_nodes, placed, reserved, Variant.S(rs[ait.akl.Bh()]), rc
					+ cell, mx && !_nm(rs), mz && !_nm(rs), needs_road))
					got++;
			}
		}
		// Ids in arrival order, and each node's yield scale.
		for (int ii = 0; ii < placed_nodes.Count; ii++)
		{
			GdDict nd = placed_nodes[ii];
			// Ids start at 1, in placement order.
			nd[ait.akl.F()] = (long)(ii + 1);
			string mk = nd.GetS(ait.akl.Bh(), ait.akl.f());
			string rk = nd.Has(ait.akl.CI()) ? ait.akl.Cj() : ait.akl.CJ();
			// The yield comes from node_scale when it has the kind, otherwise from the node data,
			// with 0 as fallback. Which of the two entries is read depends on whether
			// try_place_node set the road flag.
			nd[ait.akl.CJ()] = node_scale.Has(mk) ? Int(Dict(node_scale[mk])[rk])
				: data.nodes.GetDict(mk).GetI(rk, 0L);
		}
		nodes = placed_nodes;
	}

	private static double scale_of(GdDict scale, string kind)
	{
		// 1 when the kind has no scale entry.
		return scale.Has(kind) ? Variant.Float(Dict(scale[kind])[ait.akl.Ci()]) : 1d;
	}

	public static List<Vec2i> _shuffled_square(GodotRng rng, int r)
	{
		List<Vec2i> cells = new List<Vec2i>();
		// (2r + 1)² offsets shuffled with the Fisher–Yates method. r 2 gives 25 offsets and 24
		// draws.
		for (int y = -r; y <= r; y++)
			for (int x = -r; x <= r; x++)
				cells.Add(new Vec2i(x, y));
		for (int i = cells.Count - 1; i > 0; i--)
		{
			int j = (int)rng.RandiRange(0, i);
			(cells[i], cells[j]) = (cells[j], cells[i]);
		}
		return cells;
	}

	public List<Vec2i> _point_images(Vec2i c)
	{
		List<Vec2i> images = new List<Vec2i> { c };
		// Point mirror through the map centre. On a 64×48 map, (10, 5) maps to (53, 42), and the
		// centre cell is listed once.
		Vec2i mirrored = new Vec2i(width - 1 - c.x, height - 1 - c.y);
		if (mirrored.x != c.x || mirrored.y != c.y)
			images.Add(mirrored);
		return images;
	}

	public List<Vec2i> _images(Vec2i c, bool mx, bool mz)
	{
		// The original comes first, then the x, y and xy images. Repeats, such as on a mirror
		// axis, are dropped, giving one to four cells.
		List<Vec2i> images = new List<Vec2i> { c };
		List<Vec2i> extra = new List<Vec2i>();
		if (mx)
			extra.Add(new Vec2i(width - 1 - c.x, c.y));
		if (mz)
		{
			extra.Add(new Vec2i(c.x, height - 1 - c.y));
			if (mx)
				extra.Add(new Vec2i(width - 1 - c.x, height - 1 - c.y));
		}
		foreach (Vec2i q in extra)
			if (!images.Contains(q))
				images.Add(q);
		return images;
	}

	// Each player's starting kit, laid around the keep in the keep's own orientation.
	private void place_start_kits(
		GdDict c,
		GodotRng rng,
		List<GdDict> nodes,
		HashSet<Vec2i> placed,
		HashSet<Vec2i> reserved,
		GdArray shape,
		GdDict scale)
	{
		GdArray starting = c.GetArr(ait.akl.Y());
		// Without kit entries, kit_counts stays empty.
		if (starting.Count == 0)
			return;
		// Slots in sorted order. The candidate cells are drawn once per kit entry, so every slot
		// gets the same pattern, flipped to its keep.
		GdArray rot = starts.Keys();
		GodotSort.Sort(rot);
		Vec2i nshape = new Vec2i(Int(shape[0]), Int(shape[1]));
		foreach (object go in starting)
		{
			GdDict rc = Dict(go);
			Vec2i cterm = _v(rc[ait.akl.CK()]);
			string want = rc.GetS(ait.akl.Bh(), ait.akl.Ch());
			List<Vec2i> cells = new List<Vec2i>();
			// With a radius, each cell of the disc draws a roll against the density. Without one,
			// the shuffled 5×5 square is used.
			if (rc.Has(ait.akl.CE()))
			{
				long cr = Int(rc[ait.akl.CE()]);
				double vd = MapResources.scale_density(Variant.Float(rc[ait.akl.CH()]) * forest_density, scale_of(scale, want));
				for (long dy = -cr; dy <= cr; dy++)
					for (long dx = -cr; dx <= cr; dx++)
					{
						double rv = rng.Randf();
						if ((dx * dx + dy * dy > cr * cr) || rv >= vd)
							continue;
						cells.Add(new Vec2i(dx, dy));
					}
			}
			else
				cells = _shuffled_square(rng, 2);
			// Without a count, every candidate cell is tried. An explicit count is adjusted by the
			// kind's scale.
			long count = rc.GetI(ait.akl.Ci(), cells.Count);
			if (rc.Has(ait.akl.Ci()))
				count = MapResources.scale_count(count, scale_of(scale, want));
			foreach (object keyo in rot)
			{
				Vec2i start = (Vec2i)starts[keyo];
				// Flips when the keep lies mostly in the right or bottom half. On a 64-wide map, a
				// 4-wide keep at x 50 gives 104 > 64, so it flips.
				bool flipx = start.x * 2 + nshape.x > width;
				bool flipy = start.y * 2 + nshape.y > height;
				if (kit_flips.Has(keyo))
				{
					Vec2i kf = (Vec2i)kit_flips[keyo];
					flipx = kf.x != 0;
					flipy = kf.y != 0;
				}
				long got = 0;
				foreach (Vec2i cell in cells)
				{
					if (got >= count)
						break;
					Vec2i offset = cterm + cell;
					// Offsets are measured from the keep's centre and mirrored about it. For a
					// keep at x 50 of width 4, offset 3 gives 55 unflipped and 48 flipped.
					long ox = flipx ? start.x + nshape.x / 2 - 1 - offset.x
						: start.x + nshape.x / 2 + offset.x;
					long oy = flipy ? start.y + nshape.y / 2 - 1 - offset.y
						: start.y + nshape.y / 2 + offset.y;
					// Kit nodes are not mirrored. Each slot places its own copy.
					if (try_place_node(nodes, placed, reserved, want, new Vec2i(ox, oy), false, false))
						got += 1;
				}
				GdDict kit;
				// Counts add up per kind across kit entries for the same slot.
				if (!kit_counts.Has(keyo))
					kit_counts[keyo] = new GdDict();
				kit = Dict(kit_counts[keyo]);
				kit[want] = kit.GetI(want, 0L) + got;
			}
		}
	}

	// Places a node and its mirror images only if every image is in bounds, unreserved and free.
	private bool try_place_node(
		List<GdDict> nodes,
		HashSet<Vec2i> placed,
		HashSet<Vec2i> reserved,
		string kind,
		Vec2i center,
		bool mx,
		bool mz,
		bool red = false)
	{
		List<Vec2i> images = _images(center, mx, mz);
		// All images are checked before any is added, so a node is never placed without its
		// mirrors.
		foreach (Vec2i q in images)
			if (!in_bounds(q) || reserved.Contains(q) || placed.Contains(q))
				return false;
		foreach (Vec2i q in images)
		{
			if (red)
				nodes.Add(new GdDict {
					{ ait.akl.Bh(), kind }, { ait.akl.bM(), q }, { ait.akl.CI(), true } });
			else
				nodes.Add(new GdDict { { ait.akl.Bh(), kind }, { ait.akl.bM(), q } });
			placed.Add(q);
		}
		return true;
	}

	public GdDict sector_of(long slot)
	{
		// First sector for the slot, or an empty dictionary.
		foreach (GdDict sec in sectors)
			if (Int(sec[ait.akl.bP()]) == slot)
				return sec;
		return new GdDict();
	}

	public GdDict Dump()
	{
		// Lists pass through to_array. The dictionary fields and both height arrays are inserted
		// as the same objects, and water, fords and rocks go in as their key lists.
		return new GdDict
		{
			{ ait.akl.F(), id }, { ait.akl.Ck(), display_name },
			{ ait.akl.i(), width }, { ait.akl.J(), height }, { ait.akl.bI(), cell_size },
			{ ait.akl.T(), starts },
			{ ait.akl.CL(), eidwall_row }, { ait.akl.bj(), south_row },
			{ ait.akl.y(), to_array(sectors) }, { ait.akl.U(), to_array(winter_spawns) },
			{ ait.akl.u(), to_array(sites) }, { ait.akl.ap(), to_array(nodes) }, { ait.akl.bg(), resource_scale },
			{ ait.akl.k(), players }, { ait.akl.M(), description }, { ait.akl.N(), to_array(modes) },
			{ ait.akl.br(), forest_density },
			{ ait.akl.Ce(), water.Keys() }, { ait.akl.ac(), fords.Keys() }, { ait.akl.X(), rocks.Keys() },
			{ ait.akl.x(), to_array(hills) },
			{ ait.akl.Cl(), to_array(player_counts) }, { ait.akl.CM(), slot_position },
			{ ait.akl.Cm(), kit_flips }, { ait.akl.CN(), kit_counts }, { ait.akl.Cn(), to_array(neutral_walls) },
			{ ait.akl.Z(), to_array(gates) }, { ait.akl.CO(), to_array(order_posts) }, { ait.akl.Co(), to_array(lifts) },
			{ ait.akl.CP(), front },
			{ ait.akl.aa(), to_array(caravan_routes) },
			{ ait.akl.aB(), to_array(camps) },
			{ ait.akl.ab(), to_array(avalanche_zones) },
			{ ait.akl.Cp(), height_cm }, { ait.akl.CQ(), rock },
		};
	}

	// Height and slope for a cell, in centimetres. Zero with no heightmap.
	public long height_of(Vec2i c)
	{
		// Same result as height_at_cell.
		return in_bounds(c) && height_cm.Length != 0 ? height_cm[c.y * width + c.x] : 0;
	}

	public long slope_at(Vec2i c)
	{
		// Largest absolute height step to an on-map four-neighbour. Height 100 with neighbours 130
		// and 80 gives 30.
		if (!in_bounds(c) || height_cm.Length == 0)
			return 0;
		long h = height_cm[c.y * width + c.x];
		long sl = 0;
		foreach (Vec2i d in new[] { new Vec2i(1, 0), new Vec2i(-1, 0), new Vec2i(0, 1), new Vec2i(0, -1) })
		{
			Vec2i q = new Vec2i(c.x + d.x, c.y + d.y);
			if (in_bounds(q))
				sl = Math.Max(sl, Math.Abs(height_cm[q.y * width + q.x] - h));
		}
		return sl;
	}

	// Smoothstep 3t² − 2t³ in fixed point, for t in [0, FX].
	private static long smooth(long t)
	{
		// Example: t 512 gives 512 and t 256 gives 160, so the curve is flat at both ends.
		return t * t * (3 * FX - 2 * t) / (FX * FX);
	}

	// Builds the heightmap: noise, hills and plateaus, a rise beside rock, flattened ground
	// around keeps, sites, camps, gates and walls, banks sloping into water, and raised rock.
	private void build_heights(GdDict raw, GameData data)
	{
		GdDict gen = data.mapgen.GetDict(ait.akl.Cd());
		GdDict terrain = raw.GetDict(ait.akl.Cd());
		bool mx = raw.GetB(ait.akl.Cc(), false);
		bool mz = raw.GetB(ait.akl.CD(), false);
		// Heights are summed in long and narrowed to int at the end.
		long count = width * height;
		long[] heights = new long[count];
		rock = new byte[count];
		foreach (object o in rocks.KeySeq())
		{
			Vec2i cell = (Vec2i)o;
			rock[cell.y * width + cell.x] = 1;
		}
		GdDict noise = terrain.GetDict(ait.akl.Cq());
		// Noise runs only when the terrain has a noise entry, with fallbacks of 1, 0 and 16 for
		// its three values.
		if (noise.Count > 0)
			add_noise(heights, noise.GetI(ait.akl.CR(), 1L), noise.GetI(ait.akl.Cr(), 0L), noise.GetI(ait.akl.CS(), 16L), mx, mz);
		// Rounded hills first, then flat-topped plateaus, each mirrored unless the entry opts out.
		foreach (object o in terrain.GetArr(ait.akl.x()))
			stamp_hill(heights, Dict(o), false, mx && !_nm(Dict(o)), mz && !_nm(Dict(o)));
		foreach (object o in terrain.GetArr(ait.akl.z()))
			stamp_hill(heights, Dict(o), true, mx && !_nm(Dict(o)), mz && !_nm(Dict(o)));
		if (rocks.Count > 0)
		{
			long reach = gen.GetI(ait.akl.Cs(), 4L);
			long rise = gen.GetI(ait.akl.CT(), 450L);
			// Distance from rock. Rock cells themselves stay at reach + 1, so they get no rise
			// here.
			long[] dist = distance_field(rock, 1, reach);
			for (long i = 0; i < count; i++)
			{
				if (dist[i] > reach)
					continue;
				long t = (reach + 1 - dist[i]) * FX / (reach + 1);
				// Quadratic falloff. With reach 4 and rise 450, a cell touching rock gains 287 and
				// a cell 4 away gains 17.
				heights[i] = (int)(heights[i] + rise * (t * t / FX) / FX);
			}
		}
		long[] flatten = new long[count];
		// Weight FX keeps full relief. Each disc and wall band only lowers it, toward 0 for flat
		// ground.
		Array.Fill(flatten, FX);
		Vec2i keep = new Vec2i(4, 4);
		GdDict keep_def = data.buildings.GetDict(data.rules.GetS(ait.akl.CG(), ait.akl.f()));
		if (keep_def.Has(ait.akl.by()))
			keep = new Vec2i(Int(Variant.ame(keep_def[ait.akl.by()])[0]), Int(Variant.ame(keep_def[ait.akl.by()])[1]));
		GdArray keep_flat = gen.Get(ait.akl.Ct(), null) as GdArray ?? GdArray.Of(new object[] { 10L, 10L });
		// Every position of every layout is flattened, in use or not, along with the legacy
		// starts.
		foreach (object layout in raw.GetDict(ait.akl.bo()).Values())
		{
			foreach (object p in Dict(layout).GetArr(ait.akl.aD()))
			{
				Vec2i at = _v(Dict(p)[ait.akl.bM()]);
				// Centre in half cells at the keep's middle. A 4×4 keep at (10, 10) gives (23,
				// 23), between cells 11 and 12.
				flatten_disc(flatten, new Vec2i(at.x * 2 + keep.x - 1, at.y * 2 + keep.y - 1), Int(keep_flat[0]), Int(keep_flat[1]), mx, mz);
			}
		}
		foreach (object s in raw.GetArr(ait.akl.T()))
		{
			Vec2i at = _v(Dict(s)[ait.akl.bM()]);
			flatten_disc(flatten, new Vec2i(at.x * 2 + keep.x - 1, at.y * 2 + keep.y - 1), Int(keep_flat[0]), Int(keep_flat[1]), mx, mz);
		}
		GdArray site_flat = gen.Get(ait.akl.CU(), null) as GdArray ?? GdArray.Of(new object[] { 4L, 6L });
		foreach (GdDict site in sites)
		{
			Vec2i at = (Vec2i)site[ait.akl.bM()];
			flatten_disc(flatten, new Vec2i(at.x * 2, at.y * 2), Int(site_flat[0]), Int(site_flat[1]), mx, mz);
		}
		GdArray camp_flat = gen.Get(ait.akl.CA(), null) as GdArray ?? GdArray.Of(new object[] { 3L, 4L });
		foreach (GdDict camp in camps)
		{
			Vec2i at = (Vec2i)camp[ait.akl.bM()];
			flatten_disc(flatten, new Vec2i(at.x * 2, at.y * 2), Int(camp_flat[0]), Int(camp_flat[1]), mx, mz);
		}
		GdArray gate_flat = gen.Get(ait.akl.BL(), null) as GdArray ?? GdArray.Of(new object[] { 10L, 6L });
		// Centred between the gate's two cells. The front uses the gate's radius and falloff.
		foreach (GdDict gate in gates)
			flatten_disc(flatten, new Vec2i(Int(gate[ait.akl.bx()]) * 2 + 1, Int(gate[ait.akl.bJ()]) * 2), Int(gate_flat[0]), Int(gate_flat[1]), mx, mz);
		if (front.Count > 0)
		{
			Vec2i at = (Vec2i)front[ait.akl.bM()];
			flatten_disc(flatten, new Vec2i(at.x * 2, at.y * 2), Int(gate_flat[0]), Int(gate_flat[1]), mx, mz);
		}
		GdArray wall_flat = gen.Get(ait.akl.BK(), null) as GdArray ?? GdArray.Of(new object[] { 2L, 4L });
		foreach (long row in new long[] { eidwall_row, south_row })
		{
			if (row < 0)
				continue;
			long foot = FOOT_ROWS;
			// edge is the unshifted file row, FOOT_ROWS outward of the line row.
			long edge = row == eidwall_row ? row - foot : row + foot;
			for (long y = 0; y < height; y++)
			{
				// With wall_flat (2, 4) and edge 20, rows within 4 of 20 get weight 0, row 26 gets
				// smooth(512), and rows from 28 onward keep full relief.
				long w = smooth(GdMath.Clampi((Math.Abs(y - edge) - Int(wall_flat[0]) - foot) * FX / GdMath.Maxi(Int(wall_flat[1]), 1L), 0L, FX));
				for (long x = 0; x < width; x++)
					flatten[y * width + x] = GdMath.Mini(flatten[y * width + x], w);
			}
		}
		long base_height = terrain.GetI(ait.akl.Cu(), 0L);
		for (long i = 0; i < count; i++)
			if (rock[i] == 0)
				heights[i] = base_height + (heights[i] - base_height) * flatten[i] / FX;
		if (water.Count > 0 || fords.Count > 0)
		{
			byte[] wet = new byte[count];
			foreach (object o in water.KeySeq())
			{
				Vec2i cell = (Vec2i)o;
				wet[cell.y * width + cell.x] = 1;
			}
			foreach (object o in fords.KeySeq())
			{
				Vec2i cell = (Vec2i)o;
				wet[cell.y * width + cell.x] = 1;
			}
			long bank = gen.GetI(ait.akl.CV(), 3L);
			long[] dist = distance_field(wet, 1, bank);
			for (long i = 0; i < count; i++)
				if (dist[i] <= bank && rock[i] == 0 && heights[i] > 0)
					heights[i] = heights[i] * (dist[i] * FX / (bank + 1)) / FX;
			long deep = gen.GetI(ait.akl.Cv(), 220L);
			long shallow = gen.GetI(ait.akl.CW(), 50L);
			// Water then fords get fixed negative heights, 220 and 50 as fallbacks.
			foreach (object o in water.KeySeq())
			{
				Vec2i cell = (Vec2i)o;
				heights[cell.y * width + cell.x] = -deep;
			}
			foreach (object o in fords.KeySeq())
			{
				Vec2i cell = (Vec2i)o;
				heights[cell.y * width + cell.x] = -shallow;
			}
		}
		if (rocks.Count > 0)
		{
			long base_rise = gen.GetI(ait.akl.Cw(), 900L);
			long step = gen.GetI(ait.akl.CX(), 150L);
			long depth = gen.GetI(ait.akl.Cx(), 4L);
			// Distance from non-rock cells into the rock mask, capped at depth + 1.
			long[] inward = distance_field(rock, 0, depth);
			for (long i = 0; i < count; i++)
				if (rock[i] == 1)
					heights[i] = GdMath.Maxi(heights[i], 0L) + base_rise + (GdMath.Mini(inward[i], depth + 1) - 1) * step;
		}
		height_cm = new int[count];
		for (long i = 0; i < count; i++)
			height_cm[i] = (int)heights[i];
	}

	// Chebyshev distance, capped at `cap + 1`, from every cell not equal to `value` to the
	// nearest cell that is.
	private long[] distance_field(byte[] mask, int value, long cap)
	{
		long[] dist = new long[width * height];
		Array.Fill(dist, cap + 1);
		List<long> frontier = new List<long>();
		for (long y = 0; y < height; y++)
		{
			for (long x = 0; x < width; x++)
			{
				long i = y * width + x;
				// Cells equal to value stay at cap + 1. Any other cell touching one of them,
				// diagonals included, starts at 1.
				if (mask[i] == value)
					continue;
				bool touches = false;
				for (long ny = GdMath.Maxi(y - 1, 0L); ny < GdMath.Mini(y + 2, height); ny++)
					for (long nx = GdMath.Maxi(x - 1, 0L); nx < GdMath.Mini(x + 2, width); nx++)
						if (mask[ny * width + nx] == value)
							touches = true;
				if (touches)
				{
					dist[i] = 1;
					frontier.Add(i);
				}
			}
		}
		long d = 1;
		// Each pass adds one ring, and the last ring gets cap. With cap 3, the distances are 1, 2,
		// 3, then 4 everywhere else.
		while (frontier.Count > 0 && d < cap)
		{
			d++;
			List<long> next = new List<long>();
			foreach (long i in frontier)
			{
				long x = i % width;
				long y = i / width;
				for (long ny = GdMath.Maxi(y - 1, 0L); ny < GdMath.Mini(y + 2, height); ny++)
				{
					for (long nx = GdMath.Maxi(x - 1, 0L); nx < GdMath.Mini(x + 2, width); nx++)
					{
						long j = ny * width + nx;
						if (mask[j] != value && dist[j] > d)
						{
							dist[j] = d;
							next.Add(j);
						}
					}
				}
			}
			frontier = next;
		}
		return dist;
	}

	// Lowers `field` to a flat disc (weight 0) of `radius` with a smooth `falloff`, around a
	// centre given in half cells, in every mirror image.
	private void flatten_disc(long[] field, Vec2i centre2, long radius, long falloff, bool mx, bool mz)
	{
		long reach = radius + falloff + 1;
		for (int image = 0; image < 4; image++)
		{
			// Bit 1 is the x mirror and bit 2 the y mirror. Coinciding images repeat harmlessly
			// because the weights combine by minimum.
			if ((image & 1) != 0 && !mx || (image & 2) != 0 && !mz)
				continue;
			// Mirroring in half cells uses 2 * (width - 1) minus the coordinate.
			long cx2 = (image & 1) != 0 ? 2 * (width - 1) - centre2.x : centre2.x;
			long cy2 = (image & 2) != 0 ? 2 * (height - 1) - centre2.y : centre2.y;
			long cx = cx2 / 2;
			long cy = cy2 / 2;
			for (long y = GdMath.Maxi(cy - reach, 0L); y < GdMath.Mini(cy + reach + 1, height); y++)
			{
				for (long x = GdMath.Maxi(cx - reach, 0L); x < GdMath.Mini(cx + reach + 1, width); x++)
				{
					long dx2 = x * 2 - cx2;
					long dy2 = y * 2 - cy2;
					// Cell distance times FX. dx2 6 and dy2 8 give 5 cells, which is 5120.
					long dist = (long)Math.Sqrt((double)((dx2 * dx2 + dy2 * dy2) * FX * FX / 4));
					// Weight 0 inside radius, rising smoothly to FX at radius + falloff. Radius
					// 10, falloff 6 at 13 cells gives smooth(512).
					long w = smooth(GdMath.Clampi((dist - radius * FX) / GdMath.Maxi(falloff, 1L), 0L, FX));
					long i = y * width + x;
					field[i] = GdMath.Mini(field[i], w);
				}
			}
		}
	}

	// Raises a hill (rounded) or plateau (flat top, smooth edge) along a segment, in every
	// distinct mirror image.
	private void stamp_hill(long[] heights, GdDict hill, bool flat_top, bool mx, bool mz)
	{
		Vec2i from = _v(hill[ait.akl.bM()]);
		// Without an end point, the segment collapses to a single point.
		Vec2i to = hill.Has(ait.akl.CY()) ? _v(hill[ait.akl.CY()]) : from;
		long radius = GdMath.Maxi(hill.GetI(ait.akl.CE(), 8L), 1L);
		long rise = hill.GetI(ait.akl.J(), 300L);
		// The edge width is clamped to 1 through radius.
		long edge = GdMath.Clampi(hill.GetI(ait.akl.Cy(), 3L), 1L, radius);
		List<(Vec2i, Vec2i)> done = new List<(Vec2i, Vec2i)>();
		for (int image = 0; image < 4; image++)
		{
			if ((image & 1) != 0 && !mx || (image & 2) != 0 && !mz)
				continue;
			Vec2i p0 = new Vec2i((image & 1) != 0 ? width - 1 - from.x : from.x, (image & 2) != 0 ? height - 1 - from.y : from.y);
			Vec2i p1 = new Vec2i((image & 1) != 0 ? width - 1 - to.x : to.x, (image & 2) != 0 ? height - 1 - to.y : to.y);
			// Skips an image equal to one already stamped, in either direction, so a hill on a
			// mirror axis is not raised twice.
			if (done.Contains((p0, p1)) || done.Contains((p1, p0)))
				continue;
			done.Add((p0, p1));
			long sx = p1.x - p0.x;
			long sy = p1.y - p0.y;
			long len2 = sx * sx + sy * sy;
			for (long y = GdMath.Maxi(GdMath.Mini(p0.y, p1.y) - radius, 0L); y < GdMath.Mini(GdMath.Maxi(p0.y, p1.y) + radius + 1, height); y++)
			{
				for (long x = GdMath.Maxi(GdMath.Mini(p0.x, p1.x) - radius, 0L); x < GdMath.Mini(GdMath.Maxi(p0.x, p1.x) + radius + 1, width); x++)
				{
					long dx = x - p0.x;
					long dy = y - p0.y;
					// Squared distance to the segment, times FX. Beyond either end it measures to
					// that end point. Between the ends it uses (|d|²·len² − along²) / len².
					long dist2 = (dx * dx + dy * dy) * FX;
					if (len2 > 0)
					{
						long along = dx * sx + dy * sy;
						if (along >= len2)
							dist2 = ((x - p1.x) * (x - p1.x) + (y - p1.y) * (y - p1.y)) * FX;
						else if (along > 0)
							dist2 = ((dx * dx + dy * dy) * len2 - along * along) * FX / len2;
					}
					if (dist2 >= radius * radius * FX)
						continue;
					long w;
					if (flat_top)
					{
						// Plateau: full height until edge cells short of radius. Radius 8, edge 3
						// is full up to 5 cells away and smooth(682) at 6 cells.
						long dist = (long)Math.Sqrt((double)(dist2 * FX));
						w = smooth(GdMath.Clampi((radius * FX - dist) / edge, 0L, FX));
					}
					else
					{
						// Rounded: weight (1 − d²/r²)² in fixed point. Radius 8 with rise 300
						// gives 168 at 4 cells.
						long t = FX - dist2 / (radius * radius);
						w = t * t / FX;
					}
					long i = y * width + x;
					heights[i] = (int)(heights[i] + rise * w / FX);
				}
			}
		}
	}

	// Two octaves of smoothed lattice noise, folded about the middle on mirrored axes.
	private void add_noise(long[] heights, long seed, long amplitude, long cell, bool mx, bool mz)
	{
		for (int octave = 0; octave < 2; octave++)
		{
			// The second octave uses half the spacing (at least 2), half the amplitude and seed +
			// 1.
			long size = GdMath.Maxi(cell >> octave, 2L);
			long amp = amplitude >> octave;
			for (long y = 0; y < height; y++)
			{
				// On a mirrored axis, the index becomes the distance from the nearer edge, so both
				// halves read the same lattice. With height 48, y 40 reads row 7.
				long fold_y = mz ? GdMath.Mini(y, height - 1 - y) : y;
				long gy = fold_y / size;
				// Smoothed fraction within the lattice cell, used to blend the four corner values
				// bilinearly.
				long ty = smooth(fold_y % size * FX / size);
				for (long x = 0; x < width; x++)
				{
					long fold_x = mx ? GdMath.Mini(x, width - 1 - x) : x;
					long gx = fold_x / size;
					long tx = smooth(fold_x % size * FX / size);
					long n00 = _lattice(seed + octave, gx, gy);
					long n10 = _lattice(seed + octave, gx + 1, gy);
					long n01 = _lattice(seed + octave, gx, gy + 1);
					long n11 = _lattice(seed + octave, gx + 1, gy + 1);
					long top = n00 + (n10 - n00) * tx / FX;
					long bottom = n01 + (n11 - n01) * tx / FX;
					long i = y * width + x;
					// The blended value lies in [-FX, FX], so each octave adds at most ±amp.
					heights[i] = (int)(heights[i] + amp * (top + (bottom - top) * ty / FX) / FX);
				}
			}
		}
	}

	// Integer hash of a lattice point, the same bits on every machine, mapped to [-FX, FX].
	public static long _lattice(long nseed, long x, long z)
	{
		long h = nseed & 0x7FFFFFFF;
		// Only the low 16 bits of x and z enter. Each product of a 31-bit value and these
		// multipliers fits in a long, and the mask keeps it non-negative.
		h = (h ^ (x & 0xFFFF)) * 668265263 & 0x7FFFFFFF;
		h = (h ^ (z & 0xFFFF) ^ (h >> 15)) * 374761393 & 0x7FFFFFFF;
		h = (h ^ (h >> 13)) * 1274126177 & 0x7FFFFFFF;
		h ^= h >> 16;
		// h is non-negative, so h % 2049 lies in 0 to 2048, giving -1024 to 1024.
		return h % (FX + FX + 1) - FX;
	}

	// Copies a list for Dump; arrays held in dictionaries are copied the same way.
	private static GdArray to_array<T>(IEnumerable<T> c)
	{
		GdArray d = new GdArray();
		foreach (T h in c)
		{
			// Dictionary elements are rebuilt as new dictionaries, and their array values pass
			// through to_array again. Other values, including dictionaries nested in dictionaries,
			// are kept as the same objects.
			if (h is GdDict dict)
			{
				GdDict group = new GdDict();
				foreach (KeyValuePair<object, object> k in dict)
					group[k.Key] = k.Value is GdArray arr
						? to_array<object>(arr) : k.Value;
				d.Add(group);
			}
			else
				d.Add(h);
		}
		return d;
	}
}
