/*
 * Builds map descriptions as nested GdDict/GdArray trees from a biome, a size, a seed and a team
 * split, and checks whether each result is playable and fair. Generate calls Build repeatedly with
 * a growing attempt index: Build seeds a GodotRng from a hash of its inputs, picks OneTeamLayout
 * or SymmetricLayout, shifts rows with PadFrozen and adds metadata, and then Evaluate runs a flood
 * fill and resource counts over a MapData built from the result. During a layout every placement
 * step reads and writes one shared Ctx occupancy grid of R_* bit flags. Step order matters twice
 * over: later steps test flags stamped by earlier ones, and each step consumes draws from the same
 * random stream. Rivers and lakes are made by bending an axis with a spline, giving it bank widths
 * and cutting it into width-tagged segments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Shared;

public static class MapGenerator
{
	/// <summary>
	/// Written into the metadata dictionary that Build attaches to every map.
	/// </summary>
	public const long Version = 9;
	/// <summary>
	/// Hashed into every seed, both in Build and in NaturalRivers, so changing it changes every map
	/// produced for the same id.
	/// </summary>
	public const long RngVersion = 4;
	public const string DefaultBiome = "grauforst";
	/// <summary>
	/// 2^30, used as "unreachable" in the int distance arrays of FloodCost and as the upper bound
	/// of some random draws; it fits in an int, which the (int)INF cast in FloodCost relies on.
	/// </summary>
	public const long INF = 1073741824;
	/// <summary>
	/// Bit flags OR'd into Ctx.Grid. Masks written as plain numbers are sums of these: 7 =
	/// HARD|START|LANE, 13 = HARD|LANE|RES, 18 = START|WATER, 22 = START|LANE|WATER, 23 =
	/// HARD|START|LANE|WATER.
	/// </summary>
	public const int R_HARD = 1;
	public const int R_START = 2;
	public const int R_LANE = 4;
	public const int R_RES = 8;
	public const int R_WATER = 16;
	/// <summary>
	/// Fixed starting state given to every GodotRng before SetSeed, so two generators seeded with
	/// the same hash produce the same sequence.
	/// </summary>
	private const ulong RngInitState = 12047754176567800795ul;

	/// <summary>
	/// Short wrappers over Variant conversions that keep the dictionary-heavy code below compact.
	/// </summary>
	private static GdDict D(object v) => Variant.D(v);
	private static GdArray Ame(object v) => Variant.ame(v);
	private static long Int(object e) => Variant.Int(e);
	private static double Flt(object e) => Variant.Float(e);
	/// <summary>
	/// Invariant culture makes the seed text the same on every machine, which matters because the
	/// id text is parsed back and hashed.
	/// </summary>
	private static string S(long e) => e.ToString(CultureInfo.InvariantCulture);
	/// <summary>
	/// Builds a two-element integer coordinate [x, y], the form used for every position stored in
	/// the map dictionaries.
	/// </summary>
	private static GdArray V(long e, long f) => GdArray.Of(e, f);

	/// <summary>
	/// The result is meant to be read back by ParseId, which splits on ':' and expects exactly four
	/// parts, with the biome in the second, the size in the third and the seed in the fourth.
	/// </summary>
	public static string MakeId(string biome, string size, long seed)
	{
		return $"{ait.akl.bH()}{biome}{ait.akl.aN()}{size}{ait.akl.aN()}{S(seed)}";
	}

	/// <summary>
	/// Returns an empty dictionary on any mismatch: a part count other than four, an unexpected
	/// first part, a seed that is not an optional sign plus digits, or a biome or size that is not
	/// a key of its mapgen table.
	/// </summary>
	public static GdDict ParseId(GameData data, string mapId)
	{
		string[] parts = mapId.Split(':');
		if (parts.Length != 4 || parts[0] != ait.akl.h() || !IsInt(parts[3]))
			return new GdDict();
		// Both names must exist in the configuration, so an id made for a biome or size that has
		// since been removed from the data fails here.
		if (!data.mapgen.GetDict(ait.akl.CZ()).Has(parts[1]) || !data.mapgen.GetDict(ait.akl.Cz()).Has(parts[2]))
			return new GdDict();
		return new GdDict {
			{ ait.akl.cA(), parts[1] },
			{ ait.akl.by(), parts[2] },
			{ ait.akl.CR(), long.Parse(parts[3], CultureInfo.InvariantCulture) }
		};
	}

	/// <summary>
	/// Accepts one optional leading '+' or '-' followed by at least one ASCII digit; "", "+" and
	/// "-" fail. Only the form is checked, so the magnitude is left to long.Parse in ParseId.
	/// </summary>
	private static bool IsInt(string s)
	{
		if (s.Length == 0)
			return false;
		// i skips the sign, and the check below rejects a lone sign.
		int i = (s[0] == '-' || s[0] == '+') ? 1 : 0;
		if (i >= s.Length)
			return false;
		for (; i < s.Length; i++)
			if (!char.IsAsciiDigit(s[i]))
				return false;
		return true;
	}

	/// <summary>
	/// An unknown size gives an empty row and so false; otherwise the player count must lie in the
	/// row's inclusive [min, max], with 1 and 12 used when those keys are missing.
	/// </summary>
	public static bool SizeAllows(GameData data, string size, long players)
	{
		GdDict row = data.mapgen.GetDict(ait.akl.Cz()).GetDict(size);
		return !row.IsEmpty && players >= row.GetI(ait.akl.ca(), 1) && players <= row.GetI(ait.akl.cB(), 12);
	}

	/// <summary>
	/// Returns team sizes in order of each team's first appearance when the roster is sorted by
	/// slot. Example: slots 0..3 on teams 1,0,1,1 give the order [1, 0] and the result [3, 1].
	/// </summary>
	public static List<long> TeamsOf(GdArray roster)
	{
		// A shallow copy, so sorting does not reorder the caller's roster.
		GdArray r = roster.Duplicate(false);
		GodotSort.SortCustom<object>(r, (e, f) => Int(D(e)[ait.akl.bP()]) < Int(D(f)[ait.akl.bP()]));
		List<long> sizes = new();
		Dictionary<long, long> count = new();
		foreach (object e in r) {
			long t = Int(D(e)[ait.akl.bp()]);
			if (!count.ContainsKey(t)) {
				count[t] = 0;
				sizes.Add(t);
			}
			count[t]++;
		}
		// Only the sizes are returned; the team ids are dropped, so the layout sees [3,1] and
		// [1,3] as different splits.
		return sizes.Select(t => count[t]).ToList();
	}

	/// <summary>
	/// Zero or one player gives a single team of one. Otherwise the split is ceiling and floor: 5
	/// gives [3, 2] and 6 gives [3, 3].
	/// </summary>
	public static List<long> DefaultTeams(long n) => n <= 1 ? new() { 1 } : new() { GdMath.CeilI(n / 2.0), n - GdMath.CeilI(n / 2.0) };

	private static long Sum(List<long> e) => e.Sum();

	/// <summary>
	/// The key feeds the seed hash in Build, so the same total in a different split, or the same
	/// sizes in another order, produces a different map.
	/// </summary>
	public static string LayoutKey(List<long> teams)
	{
		long n = Sum(teams);
		if (teams.Count <= 1)
			return ait.akl.cb() + S(n);
		// Free-for-all form: three or more teams of one each. Two solo teams still take the joined
		// form below, e.g. [1,1] joins "1" and "1".
		if (teams.Count >= 3 && teams.All(e => e == 1))
			return ait.akl.cC() + S(n);
		return string.Join(ait.akl.bR(), teams.Select(S));
	}

	/// <summary>
	/// Three kinds chosen only by team count: one team, exactly two, or three and more; the kind
	/// selects the layout in Build and the fairness test in Evaluate.
	/// </summary>
	public static string LayoutKind(List<long> teams)
	{
		if (teams.Count <= 1)
			return ait.akl.cb();
		return teams.Count == 2 ? ait.akl.bU() : ait.akl.cc();
	}

	/// <summary>
	/// When the size row carries the cD flag, the size is chosen by player count instead of taken
	/// as given. The cut list is walked in order, and the first entry whose threshold is at least
	/// the total wins, so the list must be sorted ascending. Example: cuts [[4,a],[8,b]] and 6
	/// players give b. A total above every threshold gives ait.akl.cE().
	/// </summary>
	public static string ResolveSize(GameData data, string size, List<long> teams)
	{
		GdDict row = data.mapgen.GetDict(ait.akl.Cz()).GetDict(size);
		if (!row.GetB(ait.akl.cD(), false))
			return size;
		long n = Sum(teams);
		// Single-team games and multi-team games read separate cut lists.
		GdArray cuts = data.mapgen.GetDict(ait.akl.cD()).GetArr(teams.Count <= 1 ? ait.akl.cb() : ait.akl.cd());
		foreach (object cut in cuts)
			if (n <= Int(Ame(cut)[0]))
				return Variant.S(Ame(cut)[1]);
		return ait.akl.cE();
	}

	/// <summary>
	/// The roster decides the team split only when it has exactly `players` entries and players
	/// &gt; 0; otherwise DefaultTeams splits the count. An invalid id or a player count outside the
	/// size's range gives an empty dictionary.
	/// </summary>
	public static GdDict GenerateId(GameData data, string mapId, long players, GdArray roster = null, GdDict mapRes = null)
	{
		if (roster == null) roster = new GdArray();
		GdDict p = ParseId(data, mapId);
		if (p.IsEmpty || !SizeAllows(data, p.GetS(ait.akl.by(), ait.akl.f()), players))
			return new GdDict();
		List<long> teams = roster.Count == players && players > 0 ? TeamsOf(roster) : DefaultTeams(players);
		return Generate(data, p.GetS(ait.akl.cA(), ait.akl.f()), p.GetS(ait.akl.by(), ait.akl.f()), p.GetI(ait.akl.CR(), 0), teams, mapId, mapRes);
	}

	/// <summary>
	/// Retries Build with attempt index 0, 1, 2 … up to the configured count (default 24),
	/// evaluating each result. The first attempt that passes is returned; if none passes, the last
	/// one is returned with its failure recorded in the metadata. With a count of zero or less the
	/// loop never runs and an empty dictionary comes back.
	/// </summary>
	public static GdDict Generate(GameData data, string biome, string size, long seed, List<long> teams, string mapId = "", GdDict mapRes = null)
	{
		if (mapRes == null) mapRes = new GdDict();
		// An id left at the ait.akl.f() value is rebuilt from the inputs, so the stored id always
		// describes the map.
		if (mapId == ait.akl.f())
			mapId = MakeId(biome, size, seed);
		long attempts = data.mapgen.GetDict(ait.akl.ce()).GetI(ait.akl.cF(), 24);
		GdDict raw = new GdDict();
		GdArray notes = new GdArray();
		for (long i = 0; i < attempts; i++) {
			raw = Build(data, biome, size, seed, teams, mapId, i);
			// A deep copy per attempt, so later edits to the returned map do not reach the
			// caller's mapRes.
			if (!mapRes.IsEmpty) raw[ait.akl.bg()] = mapRes.Duplicate(true);
			GdDict ev = Evaluate(data, raw, teams);
			GdDict meta = D(raw[ait.akl.cf()]);
			meta[ait.akl.cG()] = ev[ait.akl.cg()];
			meta[ait.akl.cH()] = ev[ait.akl.cH()];
			// Copied before this attempt's reason is appended, so the metadata lists only the
			// reasons of earlier failed attempts.
			meta[ait.akl.ch()] = notes.Duplicate(false);
			// Evaluate's reason equal to the ait.akl.f() value means every check passed.
			if (Variant.S(ev[ait.akl.cg()]) == ait.akl.f()) return raw;
			notes.Add(ev[ait.akl.cg()]);
		}
		return raw;
	}

	/// <summary>
	/// Number of rows opened behind the front: row times a factor (default 0.4), rounded, clamped
	/// to [6, 16]. Example: row 12 gives 4.8, rounded to 5 and raised to 6; row 30 gives 12.
	/// </summary>
	public static long FrozenPad(GameData data, long row)
	{
		GdDict cfg = data.mapgen.GetDict(ait.akl.cI());
		return GdMath.Clampi(GdMath.RoundI(row * cfg.GetF(ait.akl.ci(), 0.4)), cfg.GetI(ait.akl.cJ(), 6), cfg.GetI(ait.akl.cj(), 16));
	}

	// Shifts every coordinate south of the frozen edge by `pad` rows; points
	// beyond the back row move twice as far.
	public static void PadFrozen(GdDict raw, long pad)
	{
		// The pad and the back row travel by reference into Up1 and Add2, which do the actual
		// shifting; a pad of zero or less leaves the map untouched.
		PadState ps = default;
		ps.Pad = pad;
		if (ps.Pad <= 0)
			return;
		GdDict spawn = D(raw[ait.akl.bi()]);
		ps.Back = spawn.GetI(ait.akl.bj(), -1);
		// Height grows by one pad, and by a second when a back row exists, because both ends then
		// gain rows. Example: height 128, pad 6, back row 115 give 140.
		raw[ait.akl.J()] = Int(raw[ait.akl.J()]) + ps.Pad + (ps.Back >= 0 ? ps.Pad : 0);
		spawn[ait.akl.bJ()] = Int(spawn[ait.akl.bJ()]) + ps.Pad;
		if (ps.Back >= 0)
			spawn[ait.akl.bj()] = ps.Back + ps.Pad;

		// Plain positions in these four sections move down by exactly one pad.
		foreach (string section in new[] { ait.akl.u(), ait.akl.t(), ait.akl.V(), ait.akl.v() })
			foreach (object o in raw.GetArr(section))
				Up1(D(o)[ait.akl.bM()], ref ps);
		foreach (object q in raw.GetArr(ait.akl.x()))
			Up1(D(q)[ait.akl.bM()], ref ps);
		foreach (string key in new[] { ait.akl.x(), ait.akl.z() })
			foreach (object route in raw.GetDict(ait.akl.Cd()).GetArr(key)) {
				Up1(D(route)[ait.akl.bM()], ref ps);
				if (D(route).Has(ait.akl.CY()))
					Up1(D(route)[ait.akl.CY()], ref ps);
			}
		if (raw.Has(ait.akl.bK()))
			Add2(D(raw[ait.akl.bK()])[ait.akl.bm()], ref ps);
		// Each wall group's entries move their position by one pad and their optional anchor
		// through Add2.
		foreach (object line in raw.GetDict(ait.akl.bo()).Values())
			foreach (object line2 in Ame(D(line)[ait.akl.aD()])) {
				Up1(D(line2)[ait.akl.bM()], ref ps);
				if (D(line2).Has(ait.akl.bm()))
					Add2(D(line2)[ait.akl.bm()], ref ps);
			}
		foreach (string key in new[] { ait.akl.W(), ait.akl.X() }) {
			GdDict ws = null;
			foreach (object wo in raw.GetArr(key)) {
				GdDict w = D(wo);
				GdArray pts = Ame(w[ait.akl.aC()]);
				// Polyline points are shifted in place, so the edge test that follows sees
				// coordinates that already include the pad.
				foreach (object p in pts)
					Ame(p)[1] = Variant.Add(Ame(p)[1], ps.Pad);
				foreach (object p in w.GetArr(ait.akl.ac()))
					Up1(D(p)[ait.akl.bM()], ref ps);
				// Topmost width-1 horizontal edge line starting at x = 0.
				if (pts.Count == 2 && Flt(Ame(pts[0])[1]) == Flt(Ame(pts[1])[1])
						&& Flt(Ame(pts[0])[0]) == 0 && Flt(w[ait.akl.i()]) == 1)
					if (ws == null || Flt(Ame(pts[0])[1]) < Flt(Ame(Ame(ws[ait.akl.aC()])[0])[1]))
						ws = w;
			}
			// Fill the rows opened above it with copies of that line.
			if (ws != null && raw.Has(ait.akl.bK())) {
				// px is that line's row after shifting. Example: a width-1 line that started at
				// row 0 with pad 6 sits at row 6, and copies are added for rows 0 through 5 with
				// the same x endpoints and width. This only runs when raw has a bK entry, which
				// only OneTeamLayout sets.
				long px = Int(Ame(Ame(ws[ait.akl.aC()])[0])[1]);
				for (long y = 0; y < px; y++) {
					GdDict mirrored = ws.Duplicate(true);
					Ame(Ame(mirrored[ait.akl.aC()])[0])[1] = y;
					Ame(Ame(mirrored[ait.akl.aC()])[1])[1] = y;
					Ame(raw[key]).Add(mirrored);
				}
			}
		}

		// Road points that are not arrays are site names; they are left alone because the named
		// sites were already shifted above.
		GdDict wc = raw.GetDict(ait.akl.bS());
		foreach (object ch in wc.GetArr(ait.akl.aa()))
			foreach (object p in Ame(D(ch)[ait.akl.aC()])) {
				if (p is GdArray) Up1(p, ref ps);
			}
		foreach (object cl in wc.GetArr(ait.akl.aB()))
			Up1(D(cl)[ait.akl.bM()], ref ps);
		// Portal areas are stored as [x0, y0, x1, y1], so both y values move.
		foreach (object pt in wc.GetArr(ait.akl.ab())) {
			GdArray c = Ame(D(pt)[ait.akl.Ca()]);
			c[1] = Variant.Add(c[1], ps.Pad);
			c[3] = Variant.Add(c[3], ps.Pad);
		}
	}

	// ---- Layout dispatch ------------------------------------------------

	private static GdDict Build(GameData data, string biome, string size, long seed, List<long> teams, string mapId, long n)
	{
		// Produces one candidate map for attempt n. Every random choice below comes from one
		// generator, so the order of draws, in the layouts and in this method, is part of what a
		// given id produces.
		GdDict mg = data.mapgen;
		GdDict P = D(D(mg[ait.akl.CZ()])[biome]);
		// The size actually used can differ from the requested one through the player-count cuts,
		// and the resolved name is what goes into the hash and the metadata.
		string sz = ResolveSize(data, size, teams);
		long h = Int(D(D(mg[ait.akl.Cz()])[sz])[ait.akl.cK()]);
		GodotRng rng = new(RngInitState);
		// The hash covers the RNG version, the seed, the layout key, the attempt index, the biome
		// and the resolved size, so each attempt gets its own stream that can be reproduced.
		rng.SetSeed(GodotHash.Hash(GdArray.Of(RngVersion, seed, LayoutKey(teams), n, biome, sz)));
		// Attempts in the second half of the retry budget (from 12 of the default 24) set flip,
		// which makes WaterLayout choose differently.
		bool flip = n >= mg.GetDict(ait.akl.ce()).GetI(ait.akl.cF(), 24) / 2;
		GdDict raw = LayoutKind(teams) == ait.akl.cb() ? OneTeamLayout(data, P, h, teams, rng, flip) : SymmetricLayout(data, P, h, teams, rng, flip);
		// The pad comes from the front row before padding; PadFrozen then moves that row and
		// everything else.
		PadFrozen(raw, FrozenPad(data, Int(D(raw[ait.akl.bi()])[ait.akl.bJ()])));
		long T = Sum(teams);
		raw[ait.akl.F()] = mapId;
		raw[ait.akl.l()] = ait.akl.ck() + Variant.S(P[ait.akl.l()]);
		raw[ait.akl.M()] = P.GetS(ait.akl.M(), ait.akl.f());
		// All three player-count fields are set to the total, so the map accepts exactly that many
		// players.
		raw[ait.akl.k()] = T;
		raw[ait.akl.ca()] = T;
		raw[ait.akl.cB()] = T;
		// Drawn after the layout and padding, so it depends on every draw the layout made.
		raw[ait.akl.Cg()] = rng.RandiRange(1, INF);
		raw[ait.akl.br()] = P.GetF(ait.akl.cL(), 1.0);
		GdArray tips = mg.GetArr(ait.akl.Y()).Duplicate(true);
		GdArray biomeTips = mg.GetArr(ait.akl.cl());
		// One randomly chosen group from the second tips array is appended to a deep copy of the
		// shared tips; nothing is added when that array is empty.
		if (biomeTips.Count > 0)
			tips.AppendArray(Ame(biomeTips[(int)rng.RandiRange(0, biomeTips.Count - 1)]).Duplicate(true));
		raw[ait.akl.Y()] = tips;
		// Generate later adds the evaluation reason, the stats and the earlier failures to this
		// dictionary.
		raw[ait.akl.cf()] = new GdDict {
			{ ait.akl.cM(), Version },
			{ ait.akl.cA(), biome },
			{ ait.akl.by(), sz },
			{ ait.akl.CR(), seed },
			{ ait.akl.cm(), n },
			{ ait.akl.ce(), LayoutKey(teams) },
			{ ait.akl.bq(), LayoutKind(teams) }
		};
		return raw;
	}

	// ---- Team layout: north and south walls, mirrored on both axes ------------

	private static GdDict SymmetricLayout(GameData data, GdDict P, long h, List<long> teams, GodotRng rng, bool flip)
	{
		// Square map with the teams split between a north band and a south band; radial games of
		// three or more teams put the larger half north. Positions made here are listed explicitly
		// for both halves where the code needs them, while Ctx stamps cover all four mirror
		// images.
		GdDict mg = data.mapgen;
		GdDict sp = mg.GetDict(ait.akl.ce());
		long W = h;
		long H = h;
		long wallRow = sp.GetI(ait.akl.cN(), 12);
		// The back wall mirrors the front wall: with H=160 and wallRow 12 it sits at row 147.
		long backRow = H - 1 - wallRow;
		// Open margin below the wall: 16% of H clamped to [20, 34], e.g. about 25 for H=160.
		long margin = GdMath.Clampi(Variant.DoubleToInt(H * sp.GetF(ait.akl.cn(), 0.16)), sp.GetI(ait.akl.cO(), 20), sp.GetI(ait.akl.co(), 34));
		bool radial = teams.Count >= 3;
		long total = Sum(teams);
		// lk starts go north and rk south. Two teams put teams[0] north; radial games split the
		// total by ceiling, so 5 players give 3 and 2.
		long lk = radial ? GdMath.CeilI(total / 2.0) : teams[0];
		long rk = total - lk;
		// Sector width: the map width shared by the larger side, rounded down to an even number.
		// Example: W=160 and 3 per side give 160/3 = 53, then 52.
		long th = W / GdMath.Maxi(lk, rk) / 2 * 2;
		bool unfit = !radial && lk != rk;
		if (radial || unfit)
			th = GdMath.Mini(th, sp.GetI(ait.akl.cP(), 40) / 2 * 2);
		// Offsets that centre each side's run of sectors: (160 − 3·52)/2 = 2.
		long l00 = (W - lk * th) / 2;
		long r00 = (W - rk * th) / 2;
		// ry is how far from the centre row a start may sit while staying below the wall, its
		// margin and two more rows.
		double ry = H / 2.0 - (wallRow + margin + 2);
		double pthk = 0;
		// pthk becomes the largest horizontal distance from the map middle to any sector centre,
		// on either side.
		for (long i = 0; i < lk; i++) pthk = GdMath.Maxf(pthk, Math.Abs(l00 + i * th + th / 2 - W / 2.0));
		for (long i = 0; i < rk; i++) pthk = GdMath.Maxf(pthk, Math.Abs(r00 + i * th + th / 2 - W / 2.0));
		double maxSet = GdMath.Minf(H * sp.GetF(ait.akl.cp(), 0.2), ry);
		// dia is the squared radius of a circle that passes through the outermost sector centre at
		// height maxSet, so sqrt(dia − dx²) lifts starts nearer the middle onto an arc.
		double dia = pthk * pthk + maxSet * maxSet;
		// With bend 0 (even two-team games) every start sits at ry on a straight row; other games
		// move halfway (default 0.5) toward the arc.
		double bend = radial || unfit ? sp.GetF(ait.akl.cQ(), 0.5) : 0.0;
		GdArray zones = new GdArray();
		List<Vec2i> spots = new List<Vec2i>();
		List<Vec2i> gates = new List<Vec2i>();
		for (long i = 0; i < lk; i++) {
			long X = l00 + i * th + th / 2;
			double s = GdMath.Lerpf(ry, GdMath.Minf(ry, Math.Sqrt(GdMath.Maxf(dia - DetMath.sq(X - W / 2.0), maxSet * maxSet))), bend);
			// c is the top row of a 4×4 start block; the spot centre recorded below is c+2.
			long c = GdMath.RoundI(H / 2.0 - s) - 2;
			zones.Add(new GdDict { { ait.akl.bM(), V(X - 2, c) }, { ait.akl.BK(), ait.akl.bv() }, { ait.akl.bk(), l00 + i * th }, { ait.akl.bL(), l00 + i * th + th - 1 }, { ait.akl.bm(), V(X <= W / 2 ? X - 1 : X, wallRow - 7) } });
			// A spot is the block centre and a gate is the cell just past the wall band; both
			// lists stay in zone order.
			spots.Add(new Vec2i(X, c + 2));
			gates.Add(new Vec2i(X, wallRow + 3));
		}
		// Walked in descending i, so south zones are listed from the highest x down.
		for (long i = rk - 1; i > -1; i--) {
			long X = r00 + i * th + th / 2;
			double s = GdMath.Lerpf(ry, GdMath.Minf(ry, Math.Sqrt(GdMath.Maxf(dia - DetMath.sq(X - W / 2.0), maxSet * maxSet))), bend);
			// The 4-row block c..c+3 of the north formula mirrors to rows H−4−c..H−1−c.
			long c = H - 4 - (GdMath.RoundI(H / 2.0 - s) - 2);
			zones.Add(new GdDict { { ait.akl.bM(), V(X - 2, c) }, { ait.akl.BK(), ait.akl.bW() }, { ait.akl.bk(), r00 + i * th }, { ait.akl.bL(), r00 + i * th + th - 1 }, { ait.akl.bm(), V(X <= W / 2 ? X - 1 : X, H - 1 - (wallRow - 7)) } });
			spots.Add(new Vec2i(X, c + 2));
			gates.Add(new Vec2i(X, backRow - 3));
		}
		GdArray obl = new GdArray();
		// For each side, entries covering the columns that no sector covers; a side with no
		// sectors covers the full width.
		foreach ((string side, long x, long count) in new[] { (ait.akl.bv(), l00, lk), (ait.akl.bW(), r00, rk) }) {
			long span = count * th;
			if (span == 0) {
				obl.Add(new GdDict { { ait.akl.BK(), side }, { ait.akl.bk(), 0L }, { ait.akl.bL(), W - 1 } });
				continue;
			}
			if (x > 0)
				obl.Add(new GdDict { { ait.akl.BK(), side }, { ait.akl.bk(), 0L }, { ait.akl.bL(), x - 1 } });
			if (x + span < W)
				obl.Add(new GdDict { { ait.akl.BK(), side }, { ait.akl.bk(), x + span }, { ait.akl.bL(), W - 1 } });
		}
		GdDict wc = new GdDict { { ait.akl.aD(), zones } };
		if (obl.Count > 0)
			wc[ait.akl.bX()] = obl;
		Ctx ctx = new Ctx(W, H, true, true, rng);
		// Both wall bands, three rows past each wall row, are marked hard, so nothing is placed in
		// them.
		ctx.StampRows(0, wallRow + 3, R_HARD);
		ctx.StampRows(backRow - 3, H - 1, R_HARD);
		Vec2i center = new Vec2i(W / 2, H / 2);
		StampStarts(ctx, sp, spots);
		// A centre site plus two side sites at 6% of W from each edge; totals above four add two
		// more at 28%.
		GdArray sites = new GdArray { new GdDict { { ait.akl.bQ(), ait.akl.cq() }, { ait.akl.bq(), ait.akl.cR() }, { ait.akl.bM(), V(center.x, center.y) } } };
		long fxw = Variant.DoubleToInt(W * 0.06);
		long gS = Variant.DoubleToInt(W * 0.28);
		sites.Add(new GdDict { { ait.akl.bQ(), ait.akl.cr() }, { ait.akl.bq(), ait.akl.cS() }, { ait.akl.bM(), V(fxw, H / 2) } });
		sites.Add(new GdDict { { ait.akl.bQ(), ait.akl.cs() }, { ait.akl.bq(), ait.akl.cS() }, { ait.akl.bM(), V(W - 1 - fxw, H / 2) } });
		if (total > 4) {
			sites.Add(new GdDict { { ait.akl.bQ(), ait.akl.cT() }, { ait.akl.bq(), ait.akl.cS() }, { ait.akl.bM(), V(gS, H / 2) } });
			sites.Add(new GdDict { { ait.akl.bQ(), ait.akl.ct() }, { ait.akl.bq(), ait.akl.cS() }, { ait.akl.bM(), V(W - 1 - gS, H / 2) } });
		}
		GdDict water = mg.GetDict(ait.akl.Ce());
		string waterLayout = WaterLayout(rng, P, flip);
		GdArray rivers = new GdArray();
		string riverKind = ait.akl.f();
		GdDict river = null;
		// Only two of the water layouts ask for a river; MiddleRiver may return null, which leaves
		// riverKind at its default and adds no segments.
		if (waterLayout == ait.akl.cU() || waterLayout == ait.akl.cu()) {
			bool even = teams.Count == 2 && teams[0] == teams[1];
			river = MiddleRiver(ctx, water, spots, total, fxw, sp.GetF(ait.akl.cV(), 24.0), even);
			if (river != null) {
				riverKind = river.GetS(ait.akl.cv(), ait.akl.f());
				foreach (object s in Ame(river[ait.akl.cW()])) rivers.Add(s);
			}
		}
		// Candidate columns for the camps: midpoints between neighbouring start columns, plus W/2
		// and W/4, sorted by distance from the middle with ties to the lower x. Example: W=160,
		// columns 28, 80, 132 give 80, 54, 106, 40.
		List<long> cols = new List<long>();
		foreach (Vec2i s in spots)
			if (!cols.Contains(s.x)) cols.Add(s.x);
		GodotSort.Sort(cols);
		List<long> candidates = new List<long>();
		for (int i = 0; i < cols.Count - 1; i++) candidates.Add((cols[i] + cols[i + 1]) / 2);
		candidates.Add(W / 2);
		candidates.Add(W / 4);
		GodotSort.SortCustom<long>(candidates, (a, b) => Math.Abs(a - W / 2) < Math.Abs(b - W / 2) || Math.Abs(a - W / 2) == Math.Abs(b - W / 2) && a < b);
		long top = wallRow + margin + 2;
		double wantDist = sp.GetF(ait.akl.cw(), 30.0);
		long bestX = W / 2;
		long bestY = GdMath.RoundI((top + H / 2.0) / 2.0);
		double bestDist = -1;
		// Tries each column at several heights between the margin and the centre row. The first
		// spot at least wantDist (default 30) from every start ends both loops; otherwise the
		// farthest one seen is kept.
		foreach (long cx in candidates) {
			foreach (double f in new[] { 0.5, 0.6, 0.7, 0.4, 0.8, 0.3, 0.2 }) {
				long cy = GdMath.RoundI(top + f * (H / 2.0 - top));
				Vec2i camp = FindCampCell(ctx, cx, cy);
				// Skipped when no camp cell can be found or water lies within 3 of the point,
				// counting mirror images.
				if (camp.x < 0 || !ctx.FreeDisc(new Vec2i(cx, cy), 3, R_WATER, true))
					continue;
				double d = 1.073741824e9;
				// Distance is measured from both the site point and its camp cell, and from each
				// of their mirror images, to every start.
				foreach (Vec2i p in new[] { new Vec2i(cx, cy), camp })
					foreach (Vec2i img in ctx.Images(p, false))
						foreach (Vec2i s in spots)
							d = GdMath.Minf(d, new Vec2(img).distance_to(new Vec2(s)));
				// The 0.01 margin keeps the earlier candidate on near ties.
				if (d > bestDist + 0.01) {
					bestDist = d;
					bestX = cx;
					bestY = cy;
				}
				if (d >= wantDist)
					break;
			}
			if (bestDist >= wantDist)
				break;
		}
		// A column more than one cell left of the middle gets a mirrored partner; otherwise a
		// single centred column is used.
		List<long> columns = bestX < W / 2 - 1 ? new List<long> { bestX, W - 1 - bestX } : new List<long> { bestX };
		GdArray camps = new GdArray();
		for (int i = 0; i < columns.Count; i++) {
			long x = columns[i];
			string suffix = columns.Count == 1 ? ait.akl.f() : i == 0 ? ait.akl.cx() : ait.akl.cX();
			sites.Add(new GdDict { { ait.akl.bQ(), ait.akl.cY() + suffix }, { ait.akl.bq(), ait.akl.cy() }, { ait.akl.bM(), V(x, bestY) } });
			sites.Add(new GdDict { { ait.akl.bQ(), ait.akl.cZ() + suffix }, { ait.akl.bq(), ait.akl.cy() }, { ait.akl.bM(), V(x, H - 1 - bestY) } });
			Vec2i camp = FindCampCell(ctx, x, bestY);
			// The stored search only checked bestX; the mirrored column is searched again and
			// falls back to the unchecked CampCell if that fails.
			if (camp.x < 0) camp = CampCell(x, bestY, W, H);
			camps.Add(new GdDict { { ait.akl.bQ(), ait.akl.cz() + suffix }, { ait.akl.bq(), ait.akl.DA() }, { ait.akl.bM(), V(camp.x, camp.y) } });
			camps.Add(new GdDict { { ait.akl.bQ(), ait.akl.Da() + suffix }, { ait.akl.bq(), ait.akl.DA() }, { ait.akl.bM(), V(camp.x, H - 1 - camp.y) } });
		}
		// Stamped without images because sites and camps already list both halves; the discs keep
		// later features away from them.
		foreach (object s in sites) ctx.StampDisc(MapData._v(D(s)[ait.akl.bM()]), 6, R_HARD, false);
		foreach (object c in camps) ctx.StampDisc(MapData._v(D(c)[ait.akl.bM()]), 4, R_HARD, false);
		// Two lanes per start, to the centre and to its own gate, keep the fair resources (mask
		// 13) and features (mask 7) out of these corridors.
		for (int i = 0; i < spots.Count; i++) {
			StampLane(ctx, sp, spots[i], center);
			StampLane(ctx, sp, spots[i], gates[i]);
		}
		// The lake is searched for in the north-west quarter between the wall and the middle;
		// mirror stamping covers the other quarters.
		if (waterLayout == ait.akl.DB() || waterLayout == ait.akl.cu())
			PlaceLake(ctx, water, new Rect2i(2, wallRow + 5, W / 2 - 4, H / 2 - wallRow - 8), rivers);
		// Roads name their waypoints by site id, ordered west to east, so the optional sites at
		// 28% slot in between.
		GdArray roads = new GdArray();
		List<string> order = new List<string> { ait.akl.cr() };
		if (total > 4) order.Add(ait.akl.cT());
		order.Add(ait.akl.cq());
		if (total > 4) order.Add(ait.akl.ct());
		order.Add(ait.akl.cs());
		// When the straight river returned bank ends, one road per bank pair runs from one end
		// through every site to the other.
		if (riverKind == ait.akl.Db()) {
			foreach (object pair in Ame(river[ait.akl.DC()])) {
				GdArray ends = Ame(pair);
				GdArray pts = new GdArray { ends[0] };
				foreach (string s in order) pts.Add(s);
				pts.Add(ends[1]);
				roads.Add(new GdDict { { ait.akl.bQ(), ait.akl.Dc() + S(roads.Count) }, { ait.akl.aC(), pts } });
			}
		} else if (riverKind == ait.akl.DD()) {
			GdArray pts = new GdArray { V(0, H / 2) };
			foreach (string s in order) pts.Add(s);
			pts.Add(V(W - 1, H / 2));
			roads.Add(new GdDict { { ait.akl.bQ(), ait.akl.Dd() }, { ait.akl.aC(), pts } });
		} else {
			GdArray pts = new GdArray { V(0, H / 2) };
			foreach (string s in order) pts.Add(s);
			pts.Add(V(W - 1, H / 2));
			roads.Add(new GdDict { { ait.akl.bQ(), ait.akl.DE() }, { ait.akl.aC(), pts } });
		}
		// Shrine spot in a west band from 30% to 45% of H; its mirror images become camps with
		// corner suffixes. A spot on a mirror axis has fewer distinct images, so fewer corners are
		// used.
		Vec2i shrine = ctx.Sample(new Rect2i(6, Variant.DoubleToInt(H * 0.3), GdMath.Maxi(Variant.DoubleToInt(W * 0.3) - 6, 1), GdMath.Maxi(Variant.DoubleToInt(H * 0.45) - Variant.DoubleToInt(H * 0.3), 1)), 5, 7, 60);
		if (shrine.x >= 0) {
			string[] corners = new[] { ait.akl.De(), ait.akl.DF(), ait.akl.Df(), ait.akl.DG() };
			List<Vec2i> imgs = ctx.Images(shrine, false);
			for (int i = 0; i < imgs.Count; i++)
				camps.Add(new GdDict { { ait.akl.bQ(), ait.akl.Dg() + corners[i] }, { ait.akl.bq(), ait.akl.DH() }, { ait.akl.bM(), V(imgs[i].x, imgs[i].y) } });
			ctx.StampDisc(shrine, 5, R_HARD, true);
		}
		// The bS entry holds roads, camps and an empty portal list that PlaceFeatures may append
		// to.
		GdDict raw = new GdDict {
			{ ait.akl.N(), GdArray.Of(LayoutKey(teams)) },
			{ ait.akl.i(), W },
			{ ait.akl.J(), H },
			{ ait.akl.Cc(), true },
			{ ait.akl.CD(), true },
			{ ait.akl.bi(), new GdDict { { ait.akl.bJ(), wallRow }, { ait.akl.bj(), backRow } } },
			{ ait.akl.bo(), new GdDict { { S(total), wc } } },
			{ ait.akl.u(), sites },
			{ ait.akl.t(), GdArray.Of(new GdDict { { ait.akl.bM(), V(center.x, center.y) }, { ait.akl.CE(), 7L } }) },
			{ ait.akl.W(), rivers },
			{ ait.akl.V(), new GdArray() },
			{ ait.akl.v(), new GdArray() },
			{ ait.akl.X(), new GdArray() },
			{ ait.akl.x(), new GdArray() },
			{ ait.akl.bS(), new GdDict { { ait.akl.aa(), roads }, { ait.akl.aB(), camps }, { ait.akl.ab(), new GdArray() } } }
		};
		// The stone sits at a fixed offset from the centre and is skipped for the river kind of
		// MiddleRiver's first branch.
		Vec2i stone = new Vec2i(center.x - 9, center.y - 8);
		if (riverKind != ait.akl.DD() && ctx.FreeDisc(stone, 3, R_HARD, true)) {
			// A stone far enough from every start (default 34) is stored with value 3 and the CI
			// flag; a nearer one gets 5 without it.
			if (FarFromStarts(ctx, stone, spots, Variant.D(mg.Get(ait.akl.CI(), null) ?? new GdDict()).GetF(ait.akl.Dh(), 34.0)))
				Ame(raw[ait.akl.v()]).Add(new GdDict { { ait.akl.Bh(), ait.akl.DI() }, { ait.akl.bM(), V(stone.x, stone.y) }, { ait.akl.Ci(), 3L }, { ait.akl.CI(), true } });
			else
				Ame(raw[ait.akl.v()]).Add(new GdDict { { ait.akl.Bh(), ait.akl.DI() }, { ait.akl.bM(), V(stone.x, stone.y) }, { ait.akl.Ci(), 5L } });
			ctx.StampDisc(stone, 3, R_HARD, true);
		}
		Rect2i dom = new Rect2i(2, wallRow + 5, W / 2 - 4, H / 2 - wallRow - 8);
		// Rounds of fair resources: half the larger side rounded up, clamped to [1, configured
		// maximum, default 3]. Example: 3v3 gives 2.
		PlaceFairResources(ctx, mg, dom, spots, raw, GdMath.Clampi(GdMath.CeilI(GdMath.Maxi(lk, rk) / 2.0), 1, Variant.D(mg.Get(ait.akl.CI(), null) ?? new GdDict()).GetI(ait.akl.Di(), 3)));
		// Terrain features keep to the band below 30% of H for their node search, at normal
		// density.
		PlaceFeatures(ctx, P, dom, Variant.DoubleToInt(H * 0.3), raw, 1.0);
		return raw;
	}

	/// <summary>
	/// A configured [lo, hi] pair, or the given defaults when the key is missing or not an array.
	/// </summary>
	private static GdArray RangeOf(GdDict cfg, string key, long lo, long hi) => cfg.Get(key, null) as GdArray ?? GdArray.Of(lo, hi);

	private static GdArray RangeOf(GdDict cfg, string key, double lo, double hi) => cfg.Get(key, null) as GdArray ?? GdArray.Of(lo, hi);

	/// <summary>
	/// One draw in [0,1) is compared against running totals of three weights; a roll past them all
	/// yields the ait.akl.f() value. Example: weights 0.4, 0.3, 0.2 and roll 0.55 give the second
	/// kind. With flip, the first kind becomes the ait.akl.f() value and the others become the DB
	/// kind.
	/// </summary>
	private static string WaterLayout(GodotRng rng, GdDict P, bool flip)
	{
		GdDict weights = P.GetDict(ait.akl.Ce());
		double roll = rng.Randf();
		double acc = 0;
		foreach (string kind in new[] { ait.akl.cU(), ait.akl.DB(), ait.akl.cu() }) {
			acc += weights.GetF(kind, 0);
			if (roll < acc) {
				if (flip)
					return kind == ait.akl.cU() ? ait.akl.f() : ait.akl.DB();
				return kind;
			}
		}
		return ait.akl.f();
	}

	/// <summary>
	/// Each start is folded into the north-west quarter, and starts within 8 columns of the middle
	/// are skipped. t measures how far the river line at that column sits between the start row and
	/// the centre row, and the crossing x moves toward the middle by t. Crossings within 6 of one
	/// already found are dropped.
	/// </summary>
	private static List<long> CrossingXs(GdArray line, List<Vec2i> spots, long W, long H, long count)
	{
		List<long> found = new List<long>();
		foreach (Vec2i s in spots) {
			long x = s.x < W / 2 ? s.x : W - 1 - s.x;
			long y = s.y < H / 2 ? s.y : H - 1 - s.y;
			if (x >= W / 2 - 8)
				continue;
			double t = GdMath.Clampf((YAtX(line, (double)x) - y) / (H / 2.0 - y), 0, 1);
			long cx = GdMath.RoundI(x + (W / 2.0 - x) * t);
			bool close = false;
			foreach (long f in found)
				if (Math.Abs(f - cx) < 6) close = true;
			if (!close) found.Add(cx);
		}
		GodotSort.Sort(found);
		List<long> result = new List<long>();
		// With no usable start, `count` crossings are spread evenly between 12% of W and W/2 − 12.
		// Example: W=160 and count 2 give 35 and 52.
		if (found.Count == 0) {
			for (long i = 0; i < count; i++)
				result.Add(GdMath.RoundI(GdMath.Lerpf(W * 0.12, W / 2.0 - 12, (i + 1.0) / (count + 1.0))));
		} else if (count >= 2 && found.Count >= 2) {
			result.Add(found[0]);
			result.Add(found[found.Count - 1]);
		} else
			result.Add(found[found.Count / 2]);
		return result;
	}

	/// <summary>
	/// Tries CampCell, then 7 cells to either side, the outer side first. Every test keeps water 3
	/// cells away, counting mirror images. Returns (−1, −1) when all three fail.
	/// </summary>
	private static Vec2i FindCampCell(Ctx ctx, long x, long y)
	{
		Vec2i c = CampCell(x, y, ctx.W, ctx.H);
		if (ctx.FreeDisc(c, 3, R_WATER, true))
			return c;
		foreach (long dx in x < ctx.W / 2 ? new long[] { -7, 7 } : new long[] { 7, -7 }) {
			Vec2i o = new Vec2i(x + dx, y);
			if (ctx.FreeDisc(o, 3, R_WATER, true))
				return o;
		}
		return new Vec2i(-1, -1);
	}

	// ---- Rivers -----------------------------------------------------------

	private static GdDict MiddleRiver(Ctx ctx, GdDict cfg, List<Vec2i> spots, long total, long sideX, double startR, bool even)
	{
		// Builds a river across the centre row over the west half only; stamping with images
		// completes it. The first branch, a winding line, is tried when the total exceeds four or
		// on a configured chance; the second, a straight channel with crossings, is the fallback.
		// Returns null if both fail.
		GodotRng rng = ctx.Rng;
		long W = ctx.W;
		long H = ctx.H;
		// Width range defaults to [8, 12]; retries narrow the width by one per attempt but never
		// below the minimum.
		GdArray widths = RangeOf(cfg, ait.akl.DJ(), 8, 12);
		long minWidth = Int(widths[0]);
		long width = rng.RandiRange(minWidth, Int(widths[1]));
		GdArray bridges = RangeOf(cfg, ait.akl.ac(), 2, 4);
		long bridgeCount = rng.RandiRange(Int(bridges[0]), Int(bridges[1]));
		// vary widens the planning half-width so the clearance test allows for the widest bank
		// noise.
		double vary = cfg.GetF(ait.akl.Dj(), 0.3);
		double midX = W / 2.0 - 0.5;
		double midY = H / 2.0 - 0.5;
		// The axis runs from two cells beyond the west edge to the middle on the centre row.
		GdArray axis = GdArray.Of(GdArray.Of(-2.0, midY), GdArray.Of(midX, midY));
		if (total > 4 || rng.Randf() < cfg.GetF(ait.akl.DK(), 0.5)) {
			// A centre ford is added for an odd bridge count or when any start sits within 8
			// columns of the middle.
			bool center = bridgeCount % 2 == 1;
			foreach (Vec2i s in spots)
				if (Math.Abs(s.x - W / 2) < 8) center = true;
			// At least one side bridge, so an even count of 2 gives one centre-free crossing per
			// half.
			long sideBridges = GdMath.Maxi(1, (bridgeCount - (center ? 1 : 0)) / 2);
			long wd = width;
			for (long attempt = 0; attempt < 6; attempt++) {
				// Amplitude shrinks each attempt and reaches zero at the sixth, making the last
				// try the least bent.
				double amp = Amplitude(rng, cfg, H) * (1.0 - attempt / 5.0);
				double wave = Wavelength(rng, cfg, W);
				double half = wd * (1.0 + vary) * 0.5;
				// Segment count from length over wavelength, at least 2. Example: midX 79.5 and
				// wavelength 30 give round(81.5/30) = 3.
				long segs = GdMath.Maxi(2, GdMath.RoundI((midX + 2.0) / wave));
				List<(double X, double Y)> knots = new List<(double X, double Y)>();
				for (long k = 0; k < segs + 1; k++) {
					double x = (midX + 2.0) * k / segs;
					// Offsets start at half+4 plus a little noise, which moves the whole line off
					// the axis; odd knots add a bend.
					double y = half + 4.0 + rng.RandfRange(0, H * 0.02);
					if (k % 2 == 1) y += amp * rng.RandfRange(0.6, 1.0);
					(double Low, double High) room = Clearance(ctx, spots, x - 2.0, midY, half, startR);
					// The offset is capped by the clearance above the line, but never below
					// half+4; the last knot, at the middle, is raised to at least half+9.
					y = GdMath.Maxf(GdMath.Minf(y, room.High), half + 4.0);
					if (k == segs) y = GdMath.Maxf(y, half + 9.0);
					knots.Add((x, y));
				}
				// flatEnd gives the middle a zero slope, so the mirrored halves join without a
				// kink.
				GdArray line = Bend(axis, knots, true);
				Banks banks = MakeBanks(rng, cfg, line, wd, false, spots, startR);
				GdArray fords = new GdArray();
				List<long> fordIdx = new List<long>();
				if (center) {
					// The centre ford is pinched at the last sample, which lies on the middle
					// column.
					long idx = Narrow(banks, line.Count - 1, 0);
					fordIdx.Add(idx);
					fords.Add(new GdDict { { ait.akl.bM(), V(W / 2, GdMath.RoundI(PtY(line, idx))) }, { ait.akl.CE(), Reach(banks, idx) } });
				}
				foreach (long bx in CrossingXs(line, spots, W, H, sideBridges)) {
					long idx = NearestX(line, (double)bx);
					// A side crossing within 8 samples of an existing ford may not move (window
					// 0); otherwise it may move up to 3 samples to a narrower spot.
					long win = 3;
					foreach (long f in fordIdx)
						if (Math.Abs(f - idx) < 8) win = 0;
					idx = Narrow(banks, idx, win);
					fordIdx.Add(idx);
					fords.Add(new GdDict { { ait.akl.bM(), V(GdMath.RoundI(PtX(line, idx)), GdMath.RoundI(PtY(line, idx))) }, { ait.akl.CE(), Reach(banks, idx) } });
				}
				AddIsland(rng, cfg, banks, fordIdx, false);
				GdArray polys = Channels(rng, cfg, line, banks, fords, fordIdx, 0, false);
				// The river must keep 2 cells beyond its width off start discs in every image. On
				// success it is stamped 4 cells wide as hard water.
				if (CellsFree(ctx, polys, 2, R_START, false)) {
					StampPolys(ctx, polys, 4, R_HARD | R_WATER, false);
					return new GdDict { { ait.akl.cW(), polys }, { ait.akl.cv(), ait.akl.DD() } };
				}
				wd = GdMath.Maxi(minWidth, wd - 1);
			}
			// Many players get no fallback: the straight channel is only used in smaller games.
			if (total > 4)
				return null;
		}
		long wd2 = width;
		double cut = sideX;
		for (long attempt = 0; attempt < 6; attempt++) {
			// The straight channel bends only for even two-team games; in other games amp is zero,
			// so all knots stay on the axis.
			double amp = Amplitude(rng, cfg, H) * (1.0 - attempt / 5.0) * (even ? 1.0 : 0.0);
			double wave = Wavelength(rng, cfg, W);
			double half = wd2 * (1.0 + vary) * 0.5;
			// Segments cover only the stretch from the side site's column to the middle; west of
			// it the channel is flat.
			long segs = GdMath.Maxi(1, GdMath.RoundI((midX - cut) / wave));
			double sign = rng.Randf() < 0.5 ? 1.0 : -1.0;
			// Knots hold the line on the axis until two cells past the cut, then alternate between
			// peaks and axis knots with flipping sign.
			List<(double X, double Y)> knots = new List<(double X, double Y)> { (0.0, 0.0), (cut + 2.0, 0.0) };
			for (long k = 0; k < segs; k++) {
				double x = cut + (midX - cut) * (k + 0.5) / segs;
				(double Low, double High) room = Clearance(ctx, spots, x, midY, half, startR);
				// Each peak is clamped into the clearance interval widened to include zero, so a
				// negative Low or a positive High always allows the axis itself.
				knots.Add((x + 2.0, GdMath.Clampf(sign * amp * rng.RandfRange(0.6, 1.0), GdMath.Minf(room.Low, 0), GdMath.Maxf(room.High, 0))));
				knots.Add((cut + (midX - cut) * (k + 1.0) / segs + 2.0, 0.0));
				sign = -sign;
			}
			GdArray line = Bend(axis, knots, false);
			// Even games taper the sideways shift near the middle and mirror segments through the
			// centre point instead of both axes.
			Banks banks = MakeBanks(rng, cfg, line, wd2, even, spots, startR);
			// Two fixed fords, one at the middle and one at the side site's column; the middle one
			// reaches one cell further.
			long mid = Narrow(banks, line.Count - 1, 0);
			long side = Narrow(banks, NearestX(line, cut), 0);
			GdArray fords = new GdArray {
				new GdDict { { ait.akl.bM(), V(W / 2, H / 2) }, { ait.akl.CE(), Reach(banks, mid) + 1 } },
				new GdDict { { ait.akl.bM(), V(sideX, H / 2) }, { ait.akl.CE(), Reach(banks, side) } }
			};
			List<long> fordIdx = new List<long> { mid, side };
			AddIsland(rng, cfg, banks, fordIdx, even);
			GdArray polys = Channels(rng, cfg, line, banks, fords, fordIdx, 0, even);
			if (CellsFree(ctx, polys, 2, R_START, even)) {
				StampPolys(ctx, polys, 4, R_HARD | R_WATER, even);
				// Road ends sit five rows outside the banks at the westmost sample. The east ends
				// use the same rows, or the point-mirrored rows for even games, and all are
				// clamped into the map.
				long first = NearestX(line, 0.0);
				long south = GdMath.Clampi(GdMath.CeilI(PtY(line, first) + banks.Right[(int)first]) + 5, 0, H - 1);
				long north = GdMath.Clampi(GdMath.FloorI(PtY(line, first) - banks.Left[(int)first]) - 5, 0, H - 1);
				GdArray ends = GdArray.Of(
					GdArray.Of(V(0, south), V(W - 1, even ? H - 1 - north : south)),
					GdArray.Of(V(0, north), V(W - 1, even ? H - 1 - south : north)));
				return new GdDict { { ait.akl.cW(), polys }, { ait.akl.cv(), ait.akl.Db() }, { ait.akl.DC(), ends } };
			}
			wd2 = GdMath.Maxi(minWidth, wd2 - 1);
		}
		return null;
	}

	/// <summary>
	/// Bend amplitude as a fraction of map size, default [0.03, 0.06]; with H=160 that is 4.8 to
	/// 9.6 cells.
	/// </summary>
	private static double Amplitude(GodotRng rng, GdDict cfg, long size)
	{
		GdArray r = RangeOf(cfg, ait.akl.Dk(), 0.03, 0.06);
		return size * rng.RandfRange(Flt(r[0]), Flt(r[1]));
	}

	/// <summary>
	/// Half of a size fraction, default [0.3, 0.5]; with W=160 that gives 24 to 40 cells.
	/// </summary>
	private static double Wavelength(GodotRng rng, GdDict cfg, long size)
	{
		GdArray r = RangeOf(cfg, ait.akl.DL(), 0.3, 0.5);
		return size * rng.RandfRange(Flt(r[0]), Flt(r[1])) * 0.5;
	}

	// Allowed sideways offset range at column x that keeps the river clear of the start discs.
	private static (double Low, double High) Clearance(Ctx ctx, List<Vec2i> spots, double x, double y, double half, double startR)
	{
		// Positive offsets move the line north, because Bend's normal for an eastward axis points
		// toward smaller y. High keeps the top bank two rows inside the map, and Low keeps the
		// bottom bank clear of the south edge.
		double up = y - (half + 2.0);
		double down = y - (ctx.H - 3.0 - half);
		// A start closer than reach in x cuts the range using the half-chord of a circle of radius
		// reach around it: a start above lowers High, a start below raises Low.
		double reach = startR + half + 2.0;
		foreach (Vec2i s in spots) {
			double dx = Math.Abs(s.x - x);
			if (dx >= reach)
				continue;
			double dy = Math.Sqrt(reach * reach - dx * dx);
			if (s.y <= y)
				up = GdMath.Minf(up, y - (s.y + dy));
			else
				down = GdMath.Maxf(down, y - (s.y - dy));
		}
		return (down, up);
	}

	// Cubic Hermite interpolation through the knots.
	private static double Spline(List<(double X, double Y)> kn, double x, bool flatEnd)
	{
		// Finds the knot pair around x by linear scan; an x outside the knots is clamped through
		// t, so the end values hold beyond them.
		int n = kn.Count;
		int j = 0;
		while (j < n - 2 && x > kn[j + 1].X) j++;
		double x0 = kn[j].X;
		double x1 = kn[j + 1].X;
		double y0 = kn[j].Y;
		double y1 = kn[j + 1].Y;
		double span = x1 - x0;
		double t = GdMath.Clampf((x - x0) / span, 0, 1);
		// Tangents are scaled by the interval width because the Hermite basis works on t in [0,1].
		double m0 = Slope(kn, j, flatEnd) * span;
		double m1 = Slope(kn, j + 1, flatEnd) * span;
		double t2 = t * t;
		double t3 = t2 * t;
		return (2.0 * t3 - 3.0 * t2 + 1.0) * y0 + (t3 - 2.0 * t2 + t) * m0 + (3.0 * t2 - 2.0 * t3) * y1 + (t3 - t2) * m1;
	}

	/// <summary>
	/// Central difference inside, one-sided difference at the ends; flatEnd forces a zero slope at
	/// the last knot.
	/// </summary>
	private static double Slope(List<(double X, double Y)> kn, int i, bool flatEnd)
	{
		int n = kn.Count;
		if (i == 0)
			return (kn[1].Y - kn[0].Y) / (kn[1].X - kn[0].X);
		if (i == n - 1)
			return flatEnd ? 0.0 : (kn[n - 1].Y - kn[n - 2].Y) / (kn[n - 1].X - kn[n - 2].X);
		return (kn[i + 1].Y - kn[i - 1].Y) / (kn[i + 1].X - kn[i - 1].X);
	}

	/// <summary>
	/// Samples f points per segment, duplicating the first and last points as missing neighbours,
	/// then appends the last point. Example: 4 points with f=8 give 3·8+1 = 25 samples.
	/// </summary>
	private static GdArray CatmullRom(GdArray pts, long f)
	{
		GdArray list2 = new GdArray();
		int n = pts.Count;
		for (int idx = 0; idx < n - 1; idx++) {
			GdArray a = Ame(pts[Math.Max(idx - 1, 0)]);
			GdArray b = Ame(pts[idx]);
			GdArray cc = Ame(pts[idx + 1]);
			GdArray dd = Ame(pts[Math.Min(idx + 2, n - 1)]);
			for (long t = 0; t < f; t++) {
				double fi = (double)t / (double)f;
				double fi2 = fi * fi;
				double fi3 = fi2 * fi;
				GdArray coords = new GdArray();
				for (int k = 0; k < 2; k++) {
					double d0 = Flt(a[k]);
					double dmid = Flt(b[k]);
					double dnext = Flt(cc[k]);
					double d3 = Flt(dd[k]);
					coords.Add(0.5 * (2.0 * dmid + (dnext - d0) * fi + (2.0 * d0 - 5.0 * dmid + 4.0 * dnext - d3) * fi2 + (3.0 * dmid - d0 - 3.0 * dnext + d3) * fi3));
				}
				list2.Add(coords);
			}
		}
		list2.Add(GdArray.Of(Flt(Ame(pts[n - 1])[0]), Flt(Ame(pts[n - 1])[1])));
		return list2;
	}

	/// <summary>
	/// Sum of straight segment lengths, used as the arc length that the spline knots are laid out
	/// on.
	/// </summary>
	private static double PathLength(GdArray el)
	{
		double d = 0;
		for (int i = 0; i < el.Count - 1; i++) {
			double dx = Flt(Ame(el[i + 1])[0]) - Flt(Ame(el[i])[0]);
			double dy = Flt(Ame(el[i + 1])[1]) - Flt(Ame(el[i])[1]);
			d += Math.Sqrt(dx * dx + dy * dy);
		}
		return d;
	}

	private static double PtX(GdArray line, long i) => Flt(Ame(line[(int)i])[0]);

	private static double PtY(GdArray line, long i) => Flt(Ame(line[(int)i])[1]);

	// Resamples the polyline every ~2 cells and offsets each sample along the
	// normal by the spline value at its arc length.
	private static GdArray Bend(GdArray axis, List<(double X, double Y)> knots, bool flatEnd)
	{
		// cum holds the arc length at each axis vertex, so an arc position maps to a segment and a
		// fraction of it.
		List<double> cum = new List<double> { 0.0 };
		double tot = 0;
		for (int j = 0; j < axis.Count - 1; j++) {
			double dx = Flt(Ame(axis[j + 1])[0]) - Flt(Ame(axis[j])[0]);
			double dy = Flt(Ame(axis[j + 1])[1]) - Flt(Ame(axis[j])[1]);
			tot += Math.Sqrt(dx * dx + dy * dy);
			cum.Add(tot);
		}
		// At least 2 steps. Example: an axis of length 81.5 gives 41 steps and 42 samples.
		long steps = GdMath.Maxi(2, GdMath.CeilI(tot / 2.0));
		GdArray rr = new GdArray();
		int sg = 0;
		for (long j = 0; j < steps + 1; j++) {
			// The last sample is set to exactly tot so float rounding cannot leave it short of the
			// end.
			double s = j == steps ? tot : tot * j / steps;
			while (sg < axis.Count - 2 && s > cum[sg + 1]) sg++;
			GdArray a = Ame(axis[sg]);
			GdArray b = Ame(axis[sg + 1]);
			double u = cum[sg + 1] - cum[sg];
			double f = (s - cum[sg]) / u;
			double tx = Flt(b[0]) - Flt(a[0]);
			double ty = Flt(b[1]) - Flt(a[1]);
			// The spline is evaluated at arc length, so knot X values must use the same units as
			// the axis length.
			double n = Spline(knots, s, flatEnd);
			rr.Add(GdArray.Of(Flt(a[0]) + tx * f + ty / u * n, Flt(a[1]) + ty * f - tx / u * n));
		}
		return rr;
	}

	/// <summary>
	/// Random width and shift values every 6 samples are interpolated with Spline. Width noise
	/// widens both banks, and shift noise moves water from one bank to the other. Each half-width
	/// is capped by the room left to the nearest start and floored at 2, and the floor wins over
	/// the room.
	/// </summary>
	private static Banks MakeBanks(GodotRng rng, GdDict cfg, GdArray line, long width, bool taper, List<Vec2i> spots, double startR)
	{
		int n = line.Count;
		double vary = cfg.GetF(ait.akl.Dj(), 0.3);
		double skew = cfg.GetF(ait.akl.Dl(), 0.2);
		List<(double X, double Y)> wide = new List<(double X, double Y)>();
		List<(double X, double Y)> shift = new List<(double X, double Y)>();
		long knots = (n - 1) / 6 + 2;
		for (long s = 0; s < knots; s++) {
			double a = rng.RandfRange(-1, 1);
			wide.Add(((double)(s * 6), a));
			double b = rng.RandfRange(-1, 1);
			shift.Add(((double)(s * 6), b));
		}
		Banks banks = new Banks();
		for (int w = 0; w < n; w++) {
			double x = Spline(wide, (double)w, false);
			double y = Spline(shift, (double)w, false);
			// Taper fades the sideways shift to zero over the last 6 samples.
			if (taper) y *= GdMath.Minf(1, (n - 1 - w) / 6.0);
			double room = 1.073741824e9;
			foreach (Vec2i s in spots) {
				double dx = s.x - PtX(line, w);
				double dy = s.y - PtY(line, w);
				// Room is the distance to the nearest start minus the start radius and a further
				// 2.6; with no starts it stays at 2^30.
				room = GdMath.Minf(room, Math.Sqrt(dx * dx + dy * dy) - startR - 2.6);
			}
			double half = width * 0.5;
			banks.Left.Add(GdMath.Maxf(2, GdMath.Minf(half * (1.0 + vary * x + skew * y), room)));
			banks.Right.Add(GdMath.Maxf(2, GdMath.Minf(half * (1.0 + vary * x - skew * y), room)));
			banks.Island.Add(0.0);
			banks.Room.Add(room);
		}
		return banks;
	}

	// Picks the narrowest point within `win` of `idx` and pinches the banks around it.
	private static long Narrow(Banks banks, long idx, long win)
	{
		// The narrowest point in the window is chosen by combined width, and ties keep the earlier
		// index. The seven samples around it are pinched: factor 0.8 at the centre up to 0.95
		// three away, floored at 2. Repeated calls on the same stretch pinch it further.
		long n = banks.Left.Count;
		long best = idx;
		for (long j = Math.Max(idx - win, 0); j < Math.Min(idx + win + 1, n); j++)
			if (banks.Left[(int)j] + banks.Right[(int)j] < banks.Left[(int)best] + banks.Right[(int)best])
				best = j;
		for (long m = Math.Max(best - 3, 0); m < Math.Min(best + 4, n); m++) {
			double k = 0.8 + 0.05 * Math.Abs(m - best);
			banks.Left[(int)m] = GdMath.Maxf(2, banks.Left[(int)m] * k);
			banks.Right[(int)m] = GdMath.Maxf(2, banks.Right[(int)m] * k);
		}
		return best;
	}

	/// <summary>
	/// A ford's reach is the wider bank rounded up plus 2; Segment uses it to attach fords to
	/// nearby pieces.
	/// </summary>
	private static long Reach(Banks banks, long i) => GdMath.CeilI(GdMath.Maxf(banks.Left[(int)i], banks.Right[(int)i])) + 2;

	/// <summary>
	/// The first sample with the smallest x distance wins.
	/// </summary>
	private static long NearestX(GdArray line, double x)
	{
		long best = 0;
		for (int i = 0; i < line.Count; i++)
			if (Math.Abs(PtX(line, i) - x) < Math.Abs(PtX(line, best) - x))
				best = i;
		return best;
	}

	/// <summary>
	/// Skipped on a chance roll. Candidates come from the middle 60% of samples, and taper keeps 9
	/// more samples clear at the end. Six draws pick the spot with the widest narrower bank that
	/// lies at least 10 samples from any ford.
	/// </summary>
	private static void AddIsland(GodotRng rng, GdDict cfg, Banks banks, List<long> fords, bool taper)
	{
		if (rng.Randf() >= cfg.GetF(ait.akl.DM(), 0.5))
			return;
		long n = banks.Left.Count;
		long lo = n / 5;
		long hi = n - 1 - n / 5;
		if (taper) hi = Math.Min(hi, n - 9);
		if (hi < lo)
			return;
		long best = -1;
		double bestW = 0;
		for (int t = 0; t < 6; t++) {
			long u = rng.RandiRange(lo, hi);
			bool ok = true;
			foreach (long f in fords)
				if (Math.Abs(u - f) < 10) ok = false;
			double w = GdMath.Minf(banks.Left[(int)u], banks.Right[(int)u]);
			if (ok && w > bestW) {
				best = u;
				bestW = w;
			}
		}
		// Size and length are drawn before the reject check below, so they consume random values
		// either way.
		double size = rng.RandfRange(1.2, 2.2);
		long len = rng.RandiRange(4, 6);
		if (best < 0 || bestW < size + 2.0)
			return;
		// Parabolic profile: size·(1 − t²), at most the narrower bank minus 2, and widths under
		// 0.6 are dropped. Example: size 2, len 5, three samples away gives t = 0.5 and width 1.5.
		// The first and last samples never get an island.
		for (long k = Math.Max(best - len, 1); k < Math.Min(best + len + 1, n - 1); k++) {
			double t = (double)(k - best) / (double)(len + 1);
			double w = GdMath.Minf(size * (1.0 - t * t), GdMath.Minf(banks.Left[(int)k], banks.Right[(int)k]) - 2.0);
			banks.Island[(int)k] = w >= 0.6 ? w : 0.0;
		}
	}

	private static GdArray Channels(GodotRng rng, GdDict cfg, GdArray line, Banks banks, GdArray fords, List<long> fordIdx, long id, bool pointMirror)
	{
		// Produces one segment per sample pair, two where an island splits the water, plus
		// optional pond points.
		int m = line.Count;
		List<(double, double)> normals = new List<(double, double)>();
		for (int q = 0; q < m; q++) {
			int r = Math.Max(q - 1, 0);
			int s = Math.Min(q + 1, m - 1);
			double tx = PtX(line, s) - PtX(line, r);
			double ty = PtY(line, s) - PtY(line, r);
			double len = Math.Sqrt(tx * tx + ty * ty);
			// Unit normals from the neighbours on each side, one-sided at the ends, matching the
			// sign convention used in Bend.
			normals.Add((ty / len, -tx / len));
		}
		GdArray polys = new GdArray();
		for (int x = 0; x < m - 1; x++) {
			double x0 = PtX(line, x);
			double y0 = PtY(line, x);
			double x1 = PtX(line, x + 1);
			double y1 = PtY(line, x + 1);
			(double, double) n0 = normals[x];
			(double, double) n1 = normals[x + 1];
			double i0 = banks.Island[x];
			double i1 = banks.Island[x + 1];
			// With an island, each side channel is centred halfway between the island edge and its
			// bank, and its width is the bank minus the island, averaged over both ends.
			if (i0 > 0 || i1 > 0) {
				foreach (double side in new[] { 1.0, -1.0 }) {
					double b0 = side > 0 ? banks.Left[x] : banks.Right[x];
					double b1 = side > 0 ? banks.Left[x + 1] : banks.Right[x + 1];
					double o0 = side * (i0 + b0) * 0.5;
					double o1 = side * (i1 + b1) * 0.5;
					polys.Add(Segment(new List<(double, double)> { (x0 + n0.Item1 * o0, y0 + n0.Item2 * o0), (x1 + n1.Item1 * o1, y1 + n1.Item2 * o1) }, (b0 - i0 + b1 - i1) * 0.5, fords, id, pointMirror));
				}
			} else {
				// Without an island, the centre moves by half the bank difference, so unequal
				// banks shift the channel; the width is the average of both ends' full widths.
				double o0 = (banks.Left[x] - banks.Right[x]) * 0.5;
				double o1 = (banks.Left[x + 1] - banks.Right[x + 1]) * 0.5;
				polys.Add(Segment(new List<(double, double)> { (x0 + n0.Item1 * o0, y0 + n0.Item2 * o0), (x1 + n1.Item1 * o1, y1 + n1.Item2 * o1) }, (banks.Left[x] + banks.Right[x] + banks.Left[x + 1] + banks.Right[x + 1]) * 0.5, fords, id, pointMirror));
			}
		}
		// Ponds are tried on samples 2 to m−4, away from islands and from fords by more than 3
		// samples.
		double pondChance = cfg.GetF(ait.akl.Dm(), 0.2);
		for (int i = 2; i < m - 3; i++) {
			if (banks.Island[i] > 0)
				continue;
			bool nearFord = false;
			foreach (long f in fordIdx)
				if (Math.Abs(i - f) <= 3) nearFord = true;
			if (nearFord || rng.Randf() >= pondChance)
				continue;
			double side = rng.Randf() < 0.5 ? 1.0 : -1.0;
			double r = rng.RandfRange(1.5, 3.0);
			double bank = side > 0 ? banks.Left[i] : banks.Right[i];
			// A pond is skipped when bank plus 1.2 radii would exceed the room left to the starts.
			if (bank + r * 1.2 > banks.Room[i])
				continue;
			// It is placed just past the bank on the chosen side as a single-point segment of
			// width 2r.
			double off = side * (bank + r * 0.2);
			polys.Add(Segment(new List<(double, double)> { (PtX(line, i) + normals[i].Item1 * off, PtY(line, i) + normals[i].Item2 * off) }, r * 2.0, fords, id, pointMirror));
		}
		return polys;
	}

	/// <summary>
	/// Coordinates and width are snapped to 0.1, and a copy of each ford is attached whose centre
	/// lies within a square of half-size w/2 + 4 + its reach around any point.
	/// </summary>
	private static GdDict Segment(List<(double, double)> pts, double width, GdArray fords, long id, bool pointMirror)
	{
		GdArray snapped = new GdArray();
		foreach ((double, double) p in pts)
			snapped.Add(GdArray.Of(GdMath.Snapped(p.Item1, 0.1), GdMath.Snapped(p.Item2, 0.1)));
		double w = GdMath.Snapped(width, 0.1);
		GdArray near = new GdArray();
		foreach (object fo in fords) {
			GdDict ford = D(fo);
			double r = w * 0.5 + 4.0 + Flt(ford[ait.akl.CE()]);
			foreach (object po in snapped) {
				GdArray p = Ame(po);
				if (Math.Abs(Flt(Ame(ford[ait.akl.bM()])[0]) - Flt(p[0])) <= r && Math.Abs(Flt(Ame(ford[ait.akl.bM()])[1]) - Flt(p[1])) <= r) {
					near.Add(ford.Duplicate(true));
					break;
				}
			}
		}
		GdDict seg = new GdDict { { ait.akl.aC(), snapped }, { ait.akl.i(), w }, { ait.akl.ac(), near }, { ait.akl.DN(), id } };
		if (pointMirror) seg[ait.akl.CF()] = true;
		return seg;
	}

	/// <summary>
	/// Rasterises each segment at its width plus grow and fails on the first cell whose mask bits
	/// are set in any image.
	/// </summary>
	private static bool CellsFree(Ctx ctx, GdArray polys, double grow, int mask, bool point)
	{
		foreach (object o in polys) {
			GdDict p = D(o);
			if (!ctx.FreeCells(MapData._polyline_cells(Ame(p[ait.akl.aC()]), Flt(p[ait.akl.i()]) + grow), mask, point))
				return false;
		}
		return true;
	}

	/// <summary>
	/// The images of each cell are stamped, point-mirrored when point is set and axis-mirrored
	/// otherwise.
	/// </summary>
	private static void StampPolys(Ctx ctx, GdArray polys, double grow, int flag, bool point)
	{
		foreach (object o in polys) {
			GdDict p = D(o);
			ctx.StampCells(MapData._polyline_cells(Ame(p[ait.akl.aC()]), Flt(p[ait.akl.i()]) + grow), flag, true, point);
		}
	}

	/// <summary>
	/// One river in the south half of a one-team map: either a curved river from the bottom edge to
	/// the west edge, or a straight one along a row below the starts. Up to 8 attempts with
	/// shrinking bends; if all fail, no river is added.
	/// </summary>
	private static void SoloRiver(Ctx ctx, GdDict cfg, List<Vec2i> spots, GdArray rivers, double startR)
	{
		GodotRng rng = ctx.Rng;
		long W = ctx.W;
		long H = ctx.H;
		GdArray widths = RangeOf(cfg, ait.akl.DJ(), 8, 12);
		long width = rng.RandiRange(Int(widths[0]), Int(widths[1]));
		GdArray bridges = RangeOf(cfg, ait.akl.ac(), 2, 4);
		long bridgeCount = rng.RandiRange(Int(bridges[0]), Int(bridges[1]));
		bool curved = rng.Randf() < cfg.GetF(ait.akl.DK(), 0.5);
		long lowest = 0;
		// lowest becomes the southernmost start row; the straight river is drawn at least 20 rows
		// below it.
		foreach (Vec2i s in spots) lowest = GdMath.Maxi(lowest, s.y);
		// All segments of this river share the id that equals the river list's size before it is
		// added.
		long id = rivers.Count;
		double midX = W / 2.0 - 0.5;
		double half = width * (1.0 + cfg.GetF(ait.akl.Dj(), 0.3)) * 0.5;
		for (long attempt = 0; attempt < 8; attempt++) {
			double amp = Amplitude(rng, cfg, H) * (1.0 - attempt / 7.0);
			double wave = Wavelength(rng, cfg, W);
			GdArray axis;
			double y0 = 0;
			if (curved) {
				double sx = rng.RandfRange(W * 0.2, W * 0.4);
				double sy = rng.RandfRange(H * 0.55, H * 0.8);
				// The curved axis starts two rows below the map at x = sx, bows west and ends two
				// cells beyond the west edge at row sy.
				axis = CatmullRom(GdArray.Of(GdArray.Of(sx, H + 2.0), GdArray.Of(sx * 0.6, GdMath.Lerpf(sy, H, 0.6)), GdArray.Of(sx * 0.25, sy + 4.0), GdArray.Of(-2.0, sy)), 8);
			} else {
				y0 = rng.RandfRange(lowest + 20.0, H - 6.0 - width * 0.5);
				axis = GdArray.Of(GdArray.Of(-2.0, y0), GdArray.Of(midX, y0));
			}
			double len = PathLength(axis);
			long segs = GdMath.Maxi(2, GdMath.RoundI(len / wave));
			double sign = rng.Randf() < 0.5 ? 1.0 : -1.0;
			List<(double X, double Y)> knots = new List<(double X, double Y)>();
			for (long k = 0; k < segs + 1; k++) {
				double x = len * k / segs;
				double off = 0;
				// The first knot stays on the axis, and on the curved river so does the last;
				// bends alternate direction.
				if (k > 0 && (k < segs || !curved)) {
					off = sign * amp * rng.RandfRange(0.6, 1.0);
					// Only the straight river checks clearance; the curved one relies on the later
					// CellsFree test.
					if (!curved) {
						(double Low, double High) room = Clearance(ctx, spots, x - 2.0, y0, half, startR);
						off = GdMath.Clampf(off, GdMath.Minf(room.Low, 0), GdMath.Maxf(room.High, 0));
					}
				}
				knots.Add((x, off));
				sign = -sign;
			}
			// A flat end is needed only for the straight river, whose end on the middle column
			// meets its mirror.
			GdArray line = Bend(axis, knots, !curved);
			Banks banks = MakeBanks(rng, cfg, line, width, false, spots, startR);
			long n = line.Count;
			GdArray fords = new GdArray();
			List<long> fordIdx = new List<long>();
			if (curved) {
				for (long k = 0; k < bridgeCount; k++) {
					// Curved rivers space their fords evenly by sample index: bridgeCount 3 places
					// them near 1/4, 1/2 and 3/4 of the length.
					long idx = Narrow(banks, GdMath.RoundI((k + 1.0) / (bridgeCount + 1.0) * (n - 1)), 3);
					fordIdx.Add(idx);
					fords.Add(new GdDict { { ait.akl.bM(), V(GdMath.RoundI(PtX(line, idx)), GdMath.RoundI(PtY(line, idx))) }, { ait.akl.CE(), Reach(banks, idx) } });
				}
			} else {
				bool center = bridgeCount % 2 == 1;
				if (center) {
					long idx = Narrow(banks, n - 1, 0);
					fordIdx.Add(idx);
					fords.Add(new GdDict { { ait.akl.bM(), V(W / 2, GdMath.RoundI(PtY(line, idx))) }, { ait.akl.CE(), Reach(banks, idx) } });
				}
				long side = GdMath.Maxi(1, (bridgeCount - (center ? 1 : 0)) / 2);
				for (long k = 0; k < side; k++) {
					long idx = Narrow(banks, NearestX(line, W / 2.0 * (k + 1.0) / (side + 1.0)), 3);
					fordIdx.Add(idx);
					fords.Add(new GdDict { { ait.akl.bM(), V(GdMath.RoundI(PtX(line, idx)), GdMath.RoundI(PtY(line, idx))) }, { ait.akl.CE(), Reach(banks, idx) } });
				}
			}
			AddIsland(rng, cfg, banks, fordIdx, false);
			GdArray polys = Channels(rng, cfg, line, banks, fords, fordIdx, id, false);
			// Both hard cells and start discs block this river, unlike MiddleRiver, which only
			// tests start discs.
			if (CellsFree(ctx, polys, 2, R_HARD | R_START, false)) {
				foreach (object p in polys) rivers.Add(p);
				StampPolys(ctx, polys, 4, R_HARD | R_WATER, false);
				return;
			}
		}
	}

	/// <summary>
	/// (1−q², 2q)/(1+q²) is a unit vector for every q; q in [−1,1] covers a half circle, and the
	/// random sign covers the other half. Example: q=0 gives (±1, 0) and q=1 gives (0, ±1). Each
	/// lobe is a single-point segment pushed out by span+off in x and off in y.
	/// </summary>
	private static GdArray LakeLobes(GodotRng rng, double cx, double cy, double span, double radius, long count, double offLo, double offHi, double sizeLo, double sizeHi)
	{
		GdArray lobes = new GdArray();
		for (long i = 0; i < count; i++) {
			double q = rng.RandfRange(-1, 1);
			double sign = rng.Randf() < 0.5 ? -1.0 : 1.0;
			double dx = sign * (1.0 - q * q) / (1.0 + q * q);
			double dy = sign * 2.0 * q / (1.0 + q * q);
			double off = radius * rng.RandfRange(offLo, offHi);
			double size = radius * rng.RandfRange(sizeLo, sizeHi);
			lobes.Add(new GdDict {
				{ ait.akl.aC(), GdArray.Of(GdArray.Of(GdMath.Snapped(cx + dx * (span + off), 0.1), GdMath.Snapped(cy + dy * off, 0.1))) },
				{ ait.akl.i(), GdMath.Snapped(size * 2.0, 0.1) },
				{ ait.akl.ac(), new GdArray() },
				{ ait.akl.DB(), true }
			});
		}
		return lobes;
	}

	/// <summary>
	/// Turns stored water entries into detailed segments. Entries without the Dn override pass
	/// through unchanged; the rest become lakes with lobes or meandering channels, and every piece
	/// produced from entry i gets id i.
	/// </summary>
	public static GdArray NaturalRivers(GdDict raw, GdDict wc)
	{
		GdArray out_ = new GdArray();
		GdArray ws = raw.GetArr(ait.akl.W());
		for (int i = 0; i < ws.Count; i++) {
			GdDict w = D(ws[i]);
			if (!w.Has(ait.akl.Dn())) { out_.Add(w); continue; }
			// The override's keys replace those of a shallow copy of wc, so per-entry settings win
			// over the shared ones.
			GdDict o = w[ait.akl.Dn()] as GdDict ?? new GdDict();
			GdDict c = wc.Duplicate(false);
			foreach (object k in o.Keys()) c[k] = o[k];
			GodotRng rng = new GodotRng(RngInitState);
			// Seeded from the map id, the entry index and the override's seed, so each entry gets
			// the same shape every time whatever else changes.
			rng.SetSeed(GodotHash.Hash(GdArray.Of(RngVersion, raw.GetS(ait.akl.F(), ait.akl.f()), (long)i, o.GetI(ait.akl.CR(), 0))));
			GdArray pts = Ame(w[ait.akl.aC()]);
			if (w.GetB(ait.akl.DB(), false)) {
				GdArray p0 = Ame(pts[0]);
				GdArray p1x = Ame(pts[pts.Count - 1]);
				double px = (Flt(p0[0]) + Flt(p1x[0])) * 0.5;
				double py = (Flt(p0[1]) + Flt(p1x[1])) * 0.5;
				// The lake's radius is half its stored width, default 3; the lobe count comes from
				// the override or from a roll.
				double q = w.GetF(ait.akl.i(), 3.0) * 0.5;
				GdArray y1 = RangeOf(c, ait.akl.DO(), 4, 7);
				long y0 = o.Has(ait.akl.Do()) ? Int(o[ait.akl.Do()]) : rng.RandiRange(Int(y1[0]), Int(y1[1]));
				out_.Add(new GdDict { { ait.akl.aC(), pts }, { ait.akl.i(), w.GetF(ait.akl.i(), 3.0) }, { ait.akl.ac(), w.Has(ait.akl.ac()) ? w[ait.akl.ac()] : new GdArray() },
					{ ait.akl.DB(), true }, { ait.akl.DN(), (long)i } });
				out_.AddRange(LakeLobes(rng, px, py, Math.Abs(Flt(p1x[0]) - Flt(p0[0])) * 0.5, q, y0, 0.5, 0.9, 0.35, 0.65));
			} else {
				GdArray axis = new GdArray();
				foreach (object p in pts) axis.Add(GdArray.Of(Flt(Ame(p)[0]), Flt(Ame(p)[1])));
				bool taper = o.GetB(ait.akl.DP(), false);
				double len = PathLength(axis);
				double amp = o.GetF(ait.akl.Cr(), 0.0);
				// Meander amplitude defaults to 0, so an override without it produces a channel
				// that follows its points, with only bank noise.
				long segs = GdMath.Maxi(1, GdMath.RoundI(len / o.GetF(ait.akl.Dp(), 24.0)));
				double sign = rng.Randf() < 0.5 ? 1.0 : -1.0;
				List<(double X, double Y)> knots = new List<(double X, double Y)> { (0.0, 0.0) };
				for (long k = 0; k < segs; k++) {
					knots.Add((len * (k + 0.5) / segs, sign * amp * rng.RandfRange(0.6, 1.0)));
					knots.Add((len * (k + 1.0) / segs, 0.0));
					sign = -sign;
				}
				GdArray line = Bend(axis, knots, taper);
				Banks banks = MakeBanks(rng, c, line, w.GetI(ait.akl.i(), 3), taper, new List<Vec2i>(), 0.0);
				// Each keep-out circle [x, y, r] caps both banks and the room at every sample by
				// the distance to its rim, floored at 2.
				foreach (object ko in o.GetArr(ait.akl.DQ())) {
					GdArray keep = Ame(ko);
					for (int j = 0; j < line.Count; j++) {
						double dx = PtX(line, j) - Flt(keep[0]);
						double dy = PtY(line, j) - Flt(keep[1]);
						double d = Math.Sqrt(dx * dx + dy * dy) - Flt(keep[2]);
						banks.Left[j] = GdMath.Maxf(2, GdMath.Minf(banks.Left[j], d));
						banks.Right[j] = GdMath.Maxf(2, GdMath.Minf(banks.Right[j], d));
						banks.Room[j] = GdMath.Minf(banks.Room[j], d);
					}
				}
				GdArray fords = new GdArray();
				List<long> fordIdx = new List<long>();
				foreach (object fo in w.GetArr(ait.akl.ac())) {
					GdDict ford = D(fo);
					long best = 0;
					double bestD = 1.073741824e9;
					for (int j = 0; j < line.Count; j++) {
						double dx = PtX(line, j) - Flt(Ame(ford[ait.akl.bM()])[0]);
						double dy = PtY(line, j) - Flt(Ame(ford[ait.akl.bM()])[1]);
						if (dx * dx + dy * dy < bestD) {
							bestD = dx * dx + dy * dy;
							best = j;
						}
					}
					// Stored fords are moved to the nearest sample and pinched there; their reach
					// is at least the stored value.
					best = Narrow(banks, best, 0);
					fordIdx.Add(best);
					fords.Add(new GdDict { { ait.akl.bM(), V(GdMath.RoundI(PtX(line, best)), GdMath.RoundI(PtY(line, best))) }, { ait.akl.CE(), GdMath.Maxi(Int(ford[ait.akl.CE()]), Reach(banks, best)) } });
				}
				AddIsland(rng, c, banks, fordIdx, taper);
				out_.AddRange(Channels(rng, c, line, banks, fords, fordIdx, i, false));
			}
		}
		return out_;
	}

	/// <summary>
	/// Radius starts at 4.5–6.5% of W, e.g. 7 to 10 for W=160, and drops by 2 until below 5. Each
	/// size gets 60 tries, the first 20 on the middle column. Parts must keep 6 extra cells clear
	/// of hard, start and lane cells.
	/// </summary>
	private static void PlaceLake(Ctx ctx, GdDict cfg, Rect2i dom, GdArray rivers)
	{
		GodotRng rng = ctx.Rng;
		GdArray sizes = RangeOf(cfg, ait.akl.Dq(), 0.045, 0.065);
		long radius = GdMath.RoundI(ctx.W * rng.RandfRange(Flt(sizes[0]), Flt(sizes[1])));
		GdArray spans = RangeOf(cfg, ait.akl.DR(), 0.3, 0.9);
		double span = GdMath.Snapped(radius * rng.RandfRange(Flt(spans[0]), Flt(spans[1])), 0.5);
		GdArray lobes = RangeOf(cfg, ait.akl.DO(), 4, 7);
		int mask = 7;
		long id = rivers.Count;
		while (radius >= 5) {
			for (int q = 0; q < 60; q++) {
				long x = q < 20 ? ctx.W / 2 : rng.RandiRange(dom.position.x, dom.end.x);
				Vec2i c = new Vec2i(x, rng.RandiRange(dom.position.y, dom.end.y));
				// The body is a short segment from c.x−span to c.x+span, one row lower at its east
				// end, with lobes around it.
				GdArray parts = new GdArray {
					new GdDict {
						{ ait.akl.aC(), GdArray.Of(GdArray.Of(c.x - span, (double)c.y), GdArray.Of(c.x + span, c.y + 1.0)) },
						{ ait.akl.i(), radius * 2 },
						{ ait.akl.ac(), new GdArray() },
						{ ait.akl.DB(), true },
						{ ait.akl.DN(), id }
					}
				};
				long count = rng.RandiRange(Int(lobes[0]), Int(lobes[1]));
				foreach (object o in LakeLobes(rng, (double)c.x, c.y + 0.5, span, (double)radius, count, 0.5, 0.9, 0.35, 0.65)) parts.Add(o);
				if (CellsFree(ctx, parts, 6, mask, false)) {
					foreach (object o in parts) rivers.Add(o);
					StampPolys(ctx, parts, 4, R_HARD | R_WATER, false);
					return;
				}
			}
			radius -= 2;
		}
	}

	/// <summary>
	/// Puts the camp up to 8 rows south when that leaves at least 5 rows before h/2 − 4; otherwise
	/// 7 cells outward. Example: h=160 and y=70 give a 6-row step; y=74 gives only 2, so it moves
	/// sideways.
	/// </summary>
	private static Vec2i CampCell(long x, long y, long w, long h)
	{
		long dy = GdMath.Mini(8, h / 2 - 4 - y);
		if (dy >= 5)
			return new Vec2i(x, y + dy);
		return new Vec2i(x + (x < w / 2 ? -7 : 7), y);
	}

	// ---- Solo layout: one wall with the starts along an arc -----------------

	private static GdDict OneTeamLayout(GameData data, GdDict P, long h, List<long> teams, GodotRng rng, bool flip)
	{
		// One team on an x-mirrored square map: the front wall is at the top, starts lie on one or
		// two arcs below it, and each start gets a sector of the front. Lanes, edge lines, a camp
		// pair, optional water, fair resources and features follow, all through the same Ctx.
		GdDict mg = data.mapgen;
		GdDict solo = mg.GetDict(ait.akl.cb());
		GdDict sp = mg.GetDict(ait.akl.ce());
		long W = h;
		long H = h;
		long T = Sum(teams);
		// Front row: 14% of H clamped to [18, 30].
		long frontY = GdMath.Clampi(Variant.DoubleToInt(H * solo.GetF(ait.akl.Dr(), 0.14)), solo.GetI(ait.akl.DS(), 18), solo.GetI(ait.akl.Ds(), 30));
		// Sector width per player, at least 4 and made even; the sectors are centred as one run of
		// width gw.
		long kg = GdMath.Maxi(4, GdMath.CeilI(solo.GetF(ait.akl.DT(), 24.0) / T));
		if (kg % 2 == 1)
			kg++;
		long gw = T * kg;
		long gx0 = (W - gw) / 2;
		Vec2 rissC = new Vec2(W / 2.0, (double)frontY);
		double ly = solo.GetF(ait.akl.Dt(), 36.0);
		double lw = solo.GetF(ait.akl.DU(), 44.0);
		double lh = GdMath.DegToRad(solo.GetF(ait.akl.Du(), 30.0));
		double lt = GdMath.DegToRad(solo.GetF(ait.akl.DV(), 150.0));
		double mr = W / 2.0 - 24.0;
		double mnrx = H - 30.0 - frontY;
		// The radius is large enough for neighbouring starts to be ly apart on the chord:
		// 2r·sin(Δ/2) = ly. Example: 30° to 150° with 5 starts gives Δ = 30° and r ≈ 69.5, above
		// the default 44.
		List<Vec2i> arc = Rissbogen(rissC, T, T == 1 ? lw : GdMath.Maxf(lw, ly / (2.0 * DetMath.sin((lt - lh) / (T - 1) / 2.0))), lh, lt, mr, mnrx);
		List<Vec2i> rc;
		// Scaling inside Rissbogen can squeeze the arc; below 85% of the wanted spacing the starts
		// split into an inner arc of half the players and a wider outer arc for the rest.
		if (MinSpacing(arc) >= ly * 0.85)
			rc = arc;
		else {
			long half = GdMath.CeilI(T / 2.0);
			long restT = T - half;
			double rw = GdMath.Maxf(lw, ly / (2.0 * DetMath.sin((lt - lh) / GdMath.Maxi(half - 1, 1) / 2.0)));
			double hd = GdMath.DegToRad(solo.GetF(ait.akl.Dv(), 42.0));
			double shT = GdMath.DegToRad(solo.GetF(ait.akl.DW(), 138.0));
			double rwo = GdMath.Maxf(rw + solo.GetF(ait.akl.Dw(), 44.0), ly / (2.0 * DetMath.sin((shT - hd) / GdMath.Maxi(restT - 1, 1) / 2.0)));
			rc = Rissbogen(rissC, half, rw, lh, lt, mr, mnrx);
			rc.AddRange(Rissbogen(rissC, restT, rwo, hd, shT, mr, mnrx));
		}
		// Starts are sorted by x then y, so sector i goes to the i-th start from the west.
		GodotSort.SortCustom<Vec2i>(rc, (a, b) => a.x < b.x || (a.x == b.x && a.y < b.y));
		GdArray rissen = new GdArray();
		List<Vec2i> spots = new List<Vec2i>();
		Vec2i churchSite = new Vec2i(W / 2, frontY + 3);
		for (int i = 0; i < rc.Count; i++) {
			Vec2i s = rc[i];
			// The zone's last field is 1 for starts in the east half and 0 otherwise.
			rissen.Add(new GdDict {
				{ ait.akl.bM(), V(s.x - 2, s.y - 2) },
				{ ait.akl.BK(), ait.akl.bv() },
				{ ait.akl.bk(), gx0 + i * kg }, { ait.akl.bL(), gx0 + (i + 1) * kg - 1 },
				{ ait.akl.bm(), V(W / 2, frontY - 7) }, { ait.akl.bw(), V(s.x * 2 > W ? 1 : 0, 0) }
			});
			spots.Add(s);
		}
		GdDict wc = new GdDict {
			{ ait.akl.aD(), rissen },
			{ ait.akl.bX(), GdArray.Of(
				new GdDict { { ait.akl.BK(), ait.akl.bv() }, { ait.akl.bk(), 0L }, { ait.akl.bL(), gx0 - 1 } },
				new GdDict { { ait.akl.BK(), ait.akl.bv() }, { ait.akl.bk(), gx0 + gw }, { ait.akl.bL(), W - 1 } }) }
		};
		Ctx ctx = new Ctx(W, H, true, false, rng);
		ctx.StampRows(0, frontY + 3, R_HARD);
		StampStarts(ctx, sp, spots);
		foreach (Vec2i s in spots) StampLane(ctx, sp, s, churchSite);
		GdArray fences = new GdArray();
		GdArray rivers = new GdArray();
		string edge = P.GetS(ait.akl.bK(), ait.akl.DX());
		// Edge lines above the front reach further east as y grows. Example: frontY 22 and gx0 56
		// give x1 = 42 at row 0 and 52 at row 20. Rows where x1 < 1 are skipped.
		for (long y = 0; y < frontY - 1; y++) {
			long x1 = gx0 - 4 - (frontY - 2 - y) / 2;
			if (x1 < 1)
				continue;
			GdDict line = new GdDict { { ait.akl.aC(), GdArray.Of(V(0, y), V(x1, y)) }, { ait.akl.i(), 1.0 } };
			// The biome's edge setting decides whether these lines become water entries, with an
			// empty ford list, or fences.
			if (edge == ait.akl.Dx()) {
				line[ait.akl.ac()] = new GdArray();
				rivers.Add(line);
			} else
				fences.Add(line);
		}
		GdArray sites = new GdArray();
		Vec2i camp = new Vec2i(Variant.DoubleToInt(W * 0.07), Variant.DoubleToInt(H * 0.66));
		// The camp looks for a free spot near 7% of W and 66% of H, stepping up and down by 8; if
		// none is free it keeps the first position anyway.
		foreach (long dy in new long[] { 0, 8, -8, 16, -16, 24 }) {
			Vec2i c = new Vec2i(camp.x, GdMath.Clampi(camp.y + dy, frontY + 8, H - 6));
			if (ctx.FreeDisc(c, 5, R_HARD | R_START, true)) {
				camp = c;
				break;
			}
		}
		sites.Add(new GdDict { { ait.akl.bQ(), ait.akl.cr() }, { ait.akl.bq(), ait.akl.cS() }, { ait.akl.bM(), V(camp.x, camp.y) } });
		sites.Add(new GdDict { { ait.akl.bQ(), ait.akl.cs() }, { ait.akl.bq(), ait.akl.cS() }, { ait.akl.bM(), V(W - 1 - camp.x, camp.y) } });
		ctx.StampDisc(camp, 6, R_HARD, true);
		GdDict water = mg.GetDict(ait.akl.Ce());
		string waterLayout = WaterLayout(rng, P, flip);
		if (waterLayout == ait.akl.cU() || waterLayout == ait.akl.cu())
			SoloRiver(ctx, water, spots, rivers, sp.GetF(ait.akl.cV(), 24.0));
		GdDict raw = new GdDict {
			{ ait.akl.N(), GdArray.Of(ait.akl.cb()) },
			{ ait.akl.i(), W },
			{ ait.akl.J(), H },
			{ ait.akl.Cc(), true },
			{ ait.akl.CD(), false },
			{ ait.akl.bi(), new GdDict { { ait.akl.bJ(), frontY } } },
			{ ait.akl.bK(), new GdDict { { ait.akl.bk(), gx0 }, { ait.akl.bL(), gx0 + gw - 1 }, { ait.akl.bm(), V(W / 2, frontY - 7) }, { ait.akl.bN(), solo.GetF(ait.akl.bN(), 1.0) }, { ait.akl.bn(), solo.GetF(ait.akl.bn(), 0.8) } } },
			{ ait.akl.bo(), new GdDict { { S(T), wc } } },
			{ ait.akl.u(), sites },
			{ ait.akl.t(), new GdArray() },
			{ ait.akl.W(), rivers },
			{ ait.akl.V(), new GdArray() },
			{ ait.akl.v(), new GdArray() },
			{ ait.akl.X(), fences },
			{ ait.akl.x(), new GdArray() }
		};
		// West-half domain from just below the front to near the bottom; mirroring covers the east
		// half.
		Rect2i dom = new Rect2i(2, frontY + 5, W / 2 - 4, H - frontY - 8);
		if (waterLayout == ait.akl.DB() || waterLayout == ait.akl.cu())
			PlaceLake(ctx, water, dom, rivers);
		// Fair rounds: a quarter of the players rounded up, clamped to [1, configured maximum].
		PlaceFairResources(ctx, mg, dom, spots, raw, GdMath.Clampi(GdMath.CeilI(T / 4.0), 1, Variant.D(mg.Get(ait.akl.CI(), null) ?? new GdDict()).GetI(ait.akl.Di(), 3)));
		// No minimum row for nodes (−1), and feature counts scaled by the solo density (default
		// 1.6).
		PlaceFeatures(ctx, P, dom, -1, raw, solo.GetF(ait.akl.DY(), 1.6));
		// raw never had a bS entry here, so PlaceFeatures added no portals for this layout.
		raw.Erase(ait.akl.bS());
		return raw;
	}

	/// <summary>
	/// Points along an arc from angle `from` to `to`; one point goes straight down (π/2). sx
	/// shrinks x offsets so the point at `from` stays within maxX, and sy shrinks y offsets so the
	/// radius fits within maxY.
	/// </summary>
	private static List<Vec2i> Rissbogen(Vec2 center, long count, double radius, double from, double to, double maxX, double maxY)
	{
		double sx = GdMath.Minf(1, maxX / GdMath.Maxf(radius * DetMath.cos(from), 0.001));
		double sy = GdMath.Minf(1, maxY / radius);
		List<Vec2i> pts = new List<Vec2i>();
		for (long i = 0; i < count; i++) {
			double a = count == 1 ? 1.5707963267948966 : GdMath.Lerpf(from, to, (double)i / (double)(count - 1));
			Vec2 p = center + new Vec2(DetMath.cos(a) * radius * sx, DetMath.sin(a) * radius * sy);
			pts.Add(new Vec2i(GdMath.RoundI(p.x), GdMath.RoundI(p.y)));
		}
		return pts;
	}

	/// <summary>
	/// Smallest pairwise distance; fewer than two points give 2^30, which always passes the spacing
	/// test.
	/// </summary>
	private static double MinSpacing(List<Vec2i> pts)
	{
		double d = 1.073741824e9;
		for (int i = 0; i < pts.Count; i++)
			for (int j = i + 1; j < pts.Count; j++)
				d = GdMath.Minf(d, new Vec2(pts[i]).distance_to(new Vec2(pts[j])));
		return d;
	}

	/// <summary>
	/// Each start stamps three discs: start radius (default 24), resource radius (default 30) and a
	/// hard core of 7. Images are off because the spot list already holds every start.
	/// </summary>
	private static void StampStarts(Ctx ctx, GdDict sp, List<Vec2i> spots)
	{
		foreach (Vec2i s in spots) {
			ctx.StampDisc(s, sp.GetF(ait.akl.cV(), 24.0), R_START, false);
			ctx.StampDisc(s, sp.GetF(ait.akl.cw(), 30.0), R_RES, false);
			ctx.StampDisc(s, 7, R_HARD, false);
		}
	}

	private static void StampLane(Ctx ctx, GdDict sp, Vec2i from, Vec2i to)
	{
		// Lane width is twice the configured half-width (default 3, so 6); lanes are stamped on
		// their own cells only.
		double r = sp.GetF(ait.akl.Dy(), 3.0) * 2;
		ctx.StampCells(MapData._polyline_cells(GdArray.Of(V(from.x, from.y), V(to.x, to.y)), r), R_LANE, false, false);
	}

	/// <summary>
	/// Linear interpolation on the first segment whose x range contains h, which assumes x
	/// increases along the line; past the last point it returns the last y.
	/// </summary>
	private static double YAtX(GdArray el, double h)
	{
		for (int i = 0; i < el.Count - 1; i++) {
			GdArray a = Ame(el[i]);
			GdArray b = Ame(el[i + 1]);
			if (h >= Flt(a[0]) && h <= Flt(b[0])) {
				double d = (h - Flt(a[0])) / GdMath.Maxf(Flt(b[0]) - Flt(a[0]), 0.001);
				return GdMath.Lerpf(Flt(a[1]), Flt(b[1]), d);
			}
		}
		return Flt(Ame(el[el.Count - 1])[1]);
	}

	// ---- Resources and terrain features -------------------------------------

	private static void PlaceFairResources(Ctx ctx, GdDict mg, Rect2i dom, List<Vec2i> spots, GdDict raw, long rounds)
	{
		// Places the configured fair items so every start meets them at a similar distance; each
		// round places every item once.
		GdDict cfg = Variant.D(mg.Get(ait.akl.CI(), null) ?? new GdDict());
		GdArray items = cfg.GetArr(ait.akl.ap());
		// Search starts at distance far (default 40) from every start and steps down by 3 while
		// still at least near. Example: 40 and 34 give 40, 37, 34, then stop.
		double far = cfg.GetF(ait.akl.DZ(), 40.0);
		double near = cfg.Has(ait.akl.Dz()) ? cfg.GetF(ait.akl.Dz(), 0.0) : cfg.GetF(ait.akl.Dh(), 34.0);
		for (long i = 0; i < rounds; i++)
			foreach (object p in items) {
				GdDict pd = D(p);
				bool forest = pd.Has(ait.akl.CE());
				double r = forest ? Variant.Float(pd[ait.akl.CE()]) + 1.0 : 4.0;
				// Forests (items with a radius) avoid hard, start and lane cells (7). Nodes use
				// 13, so they also avoid the resource ring around starts and must be placed past
				// it.
				int mask = forest ? 7 : 13;
				Vec2i at = new Vec2i(-1, -1);
				double dist = far;
				while (at.x < 0 && dist >= near - 0.01) {
					for (int att = 0; att < 60; att++) {
						long x = ctx.Rng.RandiRange(dom.position.x, dom.end.x);
						long y = ctx.Rng.RandiRange(dom.position.y, dom.end.y);
						Vec2i c = new Vec2i(x, y);
						if (ctx.FreeDisc(c, r, mask, true) && FarFromStarts(ctx, c, spots, dist)) {
							at = c;
							break;
						}
					}
					dist -= 3.0;
				}
				// An item that finds no spot at any distance is skipped without retry.
				if (at.x < 0)
					continue;
				if (forest) {
					Ame(raw[ait.akl.V()]).Add(new GdDict {
						{ ait.akl.bM(), V(at.x, at.y) }, { ait.akl.CE(), Int(pd[ait.akl.CE()]) },
						{ ait.akl.CH(), Variant.Float(pd[ait.akl.CH()]) }, { ait.akl.CI(), true }
					});
					ctx.StampDisc(at, r, R_HARD, true);
				} else {
					Ame(raw[ait.akl.v()]).Add(new GdDict {
						{ ait.akl.Bh(), Variant.S(pd[ait.akl.Bh()]) }, { ait.akl.bM(), V(at.x, at.y) },
						{ ait.akl.Ci(), Int(pd[ait.akl.Ci()]) }, { ait.akl.CI(), true }
					});
					ctx.StampDisc(at, 4, R_HARD, true);
				}
			}
	}

	/// <summary>
	/// Every mirror image of the point is checked against every start, since a point that is far
	/// from one start can have an image close to another.
	/// </summary>
	private static bool FarFromStarts(Ctx ctx, Vec2i c, List<Vec2i> spots, double dist)
	{
		foreach (Vec2i img in ctx.Images(c, false))
			foreach (Vec2i o in spots)
				if (new Vec2(img).distance_to(new Vec2(o)) < dist) return false;
		return true;
	}

	/// <summary>
	/// A random integer from the pair, scaled and rounded. Example: [2, 4] rolling 3 with scale 1.6
	/// gives 4.8, then 5.
	/// </summary>
	private static long Roll(GodotRng rng, GdArray g, double f)
	{
		return Variant.DoubleToInt(GdMath.Round(rng.RandiRange(Int(g[0]), Int(g[1])) * f));
	}

	private static void PlaceFeatures(Ctx ctx, GdDict P, Rect2i domain, long minY, GdDict st, double w)
	{
		// Places ridge lines, then lakes, then forests, then nodes, then neutrals, each stamping
		// hard discs that block what follows.
		GodotRng rng = ctx.Rng;
		// cg = 7 keeps features off hard, start and lane cells.
		int cg = 7;
		long n = Roll(rng, P.Get(ait.akl.aA(), null) as GdArray ?? GdArray.Of(0L, 0L), w);
		GdArray portals = st.GetDict(ait.akl.bS()).GetArr(ait.akl.ab());
		for (long qi = 0; qi < n; qi++) {
			for (int t = 0; t < 60; t++) {
				long x = rng.RandiRange(domain.position.x + 4, domain.end.x - 4);
				long y = rng.RandiRange(domain.position.y + 4, domain.end.y - 4);
				Vec2 c = new Vec2((float)x, (float)y);
				Vec2 dir = DetMath.dir(rng.Randf() * 6.283185307179586);
				// Each half of a ridge is 4% to 7.5% of W long.
				double p = rng.RandiRange(Variant.DoubleToInt(ctx.W * 0.04), Variant.DoubleToInt(ctx.W * 0.075));
				double width = rng.RandiRange(2, 3);
				// Biomes with the dA flag split the ridge into two halves with a pass between
				// them.
				double gap = P.GetB(ait.akl.dA(), false) ? width + rng.RandiRange(3, 6) : 0;
				Vec2 rm = c + dir * p;
				Vec2 c2 = rm + dir * gap;
				Vec2 c3 = c2 + dir * p;
				Vec2 d = new Vec2(-dir.y, dir.x) * rng.RandfRange(-2.0, 2.0);
				// A ridge half is three points: start, a midpoint pushed sideways by d, and end.
				List<Vec2[]> dv = new List<Vec2[]> { new[] { c, c.lerp(rm, 0.5) + d, rm } };
				if (gap > 0)
					dv.Add(new[] { c2, c2.lerp(c3, 0.5) - d, c3 });
				else
					dv = new List<Vec2[]> { new[] { c, rm.lerp(c3, 0.0) + d, c3 } };
				bool ok = true;
				// All control points must lie inside the domain grown by 2.
				Rect2i bounds = domain.grow(2);
				foreach (Vec2[] part in dv)
					foreach (Vec2 pt in part)
						if (!bounds.has_point(new Vec2i(pt))) ok = false;
				if (ok) {
					// Each piece is sampled at one-cell steps, and every sample needs a free disc
					// of half the width plus 2 in all images.
					foreach (Vec2[] part in dv) {
						for (int k = 0; k < part.Length - 1; k++) {
							Vec2 a = part[k];
							Vec2 b = part[k + 1];
							long steps = Variant.DoubleToInt(Math.Ceiling(a.distance_to(b)));
							for (long s = 0; s < steps + 1; s++) {
								Vec2 q = a.lerp(b, (double)s / (double)GdMath.Maxi(steps, 1));
								if (!ctx.FreeDisc(new Vec2i(GdMath.RoundI(q.x), GdMath.RoundI(q.y)), width * 0.5 + 2, cg, true)) {
									ok = false;
									break;
								}
							}
							if (!ok) break;
						}
						if (!ok) break;
					}
				}
				Vec2i gapCell = new Vec2i((rm + c2) * 0.5);
				// The pass itself must also be free of hard cells.
				if (ok && gap > 0 && !ctx.FreeDisc(gapCell, gap * 0.5, R_HARD, true)) ok = false;
				if (!ok) continue;
				foreach (Vec2[] part in dv) {
					GdArray pts = new GdArray();
					foreach (Vec2 pt in part) pts.Add(GdArray.Of(GdMath.Snapped(pt.x, 0.5), GdMath.Snapped(pt.y, 0.5)));
					Ame(st[ait.akl.X()]).Add(new GdDict { { ait.akl.aC(), pts }, { ait.akl.i(), width } });
					ctx.StampCells(MapData._polyline_cells(pts, width + 2), R_HARD, true, false);
				}
				if (gap > 0) {
					ctx.StampDisc(gapCell, gap * 0.5, R_HARD, true);
					// A pass in a biome with the da flag gets a portal at each of its images,
					// alternating the last field between 0 and 1 by feature index.
					if (P.GetB(ait.akl.da(), false) && st.Has(ait.akl.bS())) {
						string[] corners = new[] { ait.akl.dB(), ait.akl.db(), ait.akl.dC(), ait.akl.dc() };
						List<Vec2i> imgs = ctx.Images(gapCell, false);
						for (int di = 0; di < imgs.Count; di++) {
							Vec2i o = imgs[di];
							portals.Add(new GdDict { { ait.akl.bQ(), ait.akl.DX() + S(qi) + corners[di] }, { ait.akl.Ca(), GdArray.Of(o.x - 3, o.y - 3, o.x + 3, o.y + 3) },
								{ ait.akl.Cb(), qi % 2 } });
						}
					}
				}
				break;
			}
		}
		long lakes = Roll(rng, Ame(P[ait.akl.dD()]), w);
		for (long qi = 0; qi < lakes; qi++) {
			long r = rng.RandiRange(Int(Ame(P[ait.akl.dd()])[0]), Int(Ame(P[ait.akl.dd()])[1]));
			// Lakes need four cells of margin beyond their radius; unplaceable ones are skipped.
			Vec2i c = ctx.Sample(domain, r + 4.0, cg, 40);
			if (c.x < 0) continue;
			double tilt = GdMath.Snapped(rng.RandfRange(-2.0, 2.0), 0.1);
			Ame(st[ait.akl.W()]).Add(new GdDict {
				{ ait.akl.aC(), GdArray.Of(GdArray.Of(c.x - tilt, c.y), GdArray.Of(c.x + tilt, c.y + 1L)) },
				{ ait.akl.i(), r * 2 }, { ait.akl.ac(), new GdArray() }, { ait.akl.DB(), true }
			});
			long count = rng.RandiRange(1, 3);
			foreach (object lobe in LakeLobes(rng, (double)c.x, c.y + 0.5, Math.Abs(tilt), (double)r, count, 0.3, 0.6, 0.3, 0.5))
				Ame(st[ait.akl.W()]).Add(lobe);
			ctx.StampDisc(c, r + 3.0, R_HARD, true);
		}
		long forests = Roll(rng, Ame(P[ait.akl.V()]), w);
		for (long qi = 0; qi < forests; qi++) {
			long r = rng.RandiRange(Int(Ame(P[ait.akl.dE()])[0]), Int(Ame(P[ait.akl.dE()])[1]));
			Vec2i c = ctx.Sample(domain, r + 1.0, cg, 80);
			// A forest that does not fit retries smaller, 2 at a time, while its radius is above
			// 3.
			while (c.x < 0 && r > 3) {
				r -= 2;
				c = ctx.Sample(domain, r + 1.0, cg, 80);
			}
			if (c.x < 0) continue;
			double density = GdMath.Snapped(rng.RandfRange(Flt(Ame(P[ait.akl.br()])[0]), Flt(Ame(P[ait.akl.br()])[1])), 0.01);
			Ame(st[ait.akl.V()]).Add(new GdDict { { ait.akl.bM(), V(c.x, c.y) }, { ait.akl.CE(), r }, { ait.akl.CH(), density } });
			// Only half the radius is stamped, so later features may cover the forest's outer
			// half.
			ctx.StampDisc(c, r * 0.5, R_HARD, true);
		}
		GdDict nodes = P.GetDict(ait.akl.v());
		GdArray kinds = nodes.Keys();
		// Sorting the node kinds makes the draw order independent of key order in the biome data.
		GodotSort.Sort(kinds);
		Rect2i near = domain;
		// When minY lies inside the domain, nodes are first tried in the band from minY down, then
		// in the whole domain.
		if (minY >= 0 && minY > domain.position.y)
			near = new Rect2i(domain.position.x, minY, domain.size.x, GdMath.Maxi(domain.end.y - minY, 1));
		foreach (object kind in kinds) {
			long count = Roll(rng, Ame(nodes[kind]), w);
			for (long k = 0; k < count; k++) {
				Vec2i c = ctx.Sample(near, 4, 13, 40);
				if (c.x < 0) c = ctx.Sample(domain, 4, 13, 40);
				if (c.x < 0) continue;
				Ame(st[ait.akl.v()]).Add(new GdDict { { ait.akl.Bh(), kind }, { ait.akl.bM(), V(c.x, c.y) }, { ait.akl.Ci(), rng.RandiRange(4, 6) } });
				ctx.StampDisc(c, 4, R_HARD, true);
			}
		}
		// Neutrals read the flags and positions written by every step above.
		PlaceNeutrals(ctx, P.GetDict(ait.akl.Cd()), domain, st, w);
	}

	private static void PlaceNeutrals(Ctx ctx, GdDict cfg, Rect2i dom, GdDict raw, double scale)
	{
		// An empty config adds nothing, not even the neutral entry.
		if (cfg.Count == 0) return;
		GodotRng rng = ctx.Rng;
		// cg = 23 keeps neutral rocks off hard, start, lane and water cells.
		int cg = 23;
		long rocks = Roll(rng, cfg.Get(ait.akl.de(), null) as GdArray ?? GdArray.Of(0L, 0L), scale);
		for (long i = 0; i < rocks; i++) {
			long len = rng.RandiRange(Int(Ame(cfg[ait.akl.dF()])[0]), Int(Ame(cfg[ait.akl.dF()])[1]));
			Vec2i c = ctx.Sample(dom, len * 0.5 + 4.0, cg, 60);
			if (c.x < 0) continue;
			// The rock runs through c in a random direction, its length between 2 and len.
			Vec2 d = DetMath.dir(rng.Randf() * 6.283185307179586) * (double)rng.RandiRange(2, len);
			GdArray pts = GdArray.Of(
				GdArray.Of(GdMath.Snapped(c.x - d.x * 0.5, 0.5), GdMath.Snapped(c.y - d.y * 0.5, 0.5)),
				GdArray.Of(GdMath.Snapped(c.x + d.x * 0.5, 0.5), GdMath.Snapped(c.y + d.y * 0.5, 0.5)));
			List<Vec2i> cells = MapData._polyline_cells(pts, len + 4.0);
			if (!ctx.FreeCells(cells, cg, false)) continue;
			Ame(raw[ait.akl.X()]).Add(new GdDict { { ait.akl.aC(), pts }, { ait.akl.i(), (double)len } });
			ctx.StampCells(cells, R_HARD, true, false);
		}
		GdArray camps = new GdArray();
		GdArray roamers = new GdArray();
		GdDict neutral = new GdDict { { ait.akl.x(), camps }, { ait.akl.z(), roamers } };
		GdArray caravan = cfg.Get(ait.akl.Cq(), null) as GdArray ?? GdArray.Of(0L, 16L);
		if (Int(caravan[0]) > 0)
			neutral[ait.akl.Cq()] = new GdDict { { ait.akl.CR(), rng.RandiRange(1, INF) }, { ait.akl.Cr(), Int(caravan[0]) }, { ait.akl.CS(), Int(caravan[1]) } };
		long wallRow = Int(raw.GetDict(ait.akl.bi())[ait.akl.bJ()]);
		// Obstacles with clearance radii: sites 9, camps 6, and the front anchor, taken at the
		// wall row, 16.
		List<(Vec2i, long)> flat = new List<(Vec2i, long)>();
		foreach (object s in raw.GetArr(ait.akl.u()))
			flat.Add((new Vec2i(Int(Ame(D(s)[ait.akl.bM()])[0]), Int(Ame(D(s)[ait.akl.bM()])[1])), 9L));
		foreach (object s in raw.GetDict(ait.akl.bS()).GetArr(ait.akl.aB()))
			flat.Add((new Vec2i(Int(Ame(D(s)[ait.akl.bM()])[0]), Int(Ame(D(s)[ait.akl.bM()])[1])), 6L));
		if (raw.Has(ait.akl.bK()))
			flat.Add((new Vec2i(Int(Ame(D(raw[ait.akl.bK()])[ait.akl.bm()])[0]), wallRow), 16L));
		List<(Vec2i, long)> placed = new List<(Vec2i, long)>();
		// Camps avoid start and water cells (mask 18); roamers use cg, and bosses use 22, which
		// adds lanes.
		long campCount = Roll(rng, cfg.Get(ait.akl.x(), null) as GdArray ?? GdArray.Of(0L, 0L), scale);
		for (long i = 0; i < campCount; i++) {
			long r = rng.RandiRange(Int(Ame(cfg[ait.akl.df()])[0]), Int(Ame(cfg[ait.akl.df()])[1]));
			Vec2i c = FindNeutralCell(ctx, dom, r, 18, flat, placed, wallRow);
			if (c.x < 0) continue;
			GdDict camp = new GdDict { { ait.akl.bM(), V(c.x, c.y) }, { ait.akl.CE(), r }, { ait.akl.J(), rng.RandiRange(Int(Ame(cfg[ait.akl.dG()])[0]), Int(Ame(cfg[ait.akl.dG()])[1])) } };
			// On the configured chance a camp gets a second position r to 2r away, which must
			// itself be free and clear.
			if (rng.Randf() < cfg.GetF(ait.akl.dg(), 0.0)) {
				Vec2 off = DetMath.dir(rng.Randf() * 6.283185307179586) * (double)rng.RandiRange(r, r * 2);
				Vec2i at = c + new Vec2i(off);
				if (dom.grow(4).has_point(at) && ctx.FreeDisc(at, r * 0.5, 18, true) && NeutralClear(ctx, at, r, flat, new List<(Vec2i, long)>(), wallRow)) {
					camp[ait.akl.CY()] = V(at.x, at.y);
					placed.Add((at, r));
				}
			}
			placed.Add((c, r));
			camps.Add(camp);
		}
		long roamCount = Roll(rng, cfg.Get(ait.akl.z(), null) as GdArray ?? GdArray.Of(0L, 0L), scale);
		for (long i = 0; i < roamCount; i++) {
			long r = rng.RandiRange(Int(Ame(cfg[ait.akl.dH()])[0]), Int(Ame(cfg[ait.akl.dH()])[1]));
			Vec2i c = FindNeutralCell(ctx, dom, r, cg, flat, placed, wallRow);
			if (c.x < 0) continue;
			placed.Add((c, r));
			roamers.Add(new GdDict { { ait.akl.bM(), V(c.x, c.y) }, { ait.akl.CE(), r }, { ait.akl.Cy(), GdMath.Maxi(r / 3, 2) }, { ait.akl.J(), rng.RandiRange(Int(Ame(cfg[ait.akl.dh()])[0]), Int(Ame(cfg[ait.akl.dh()])[1])) } });
		}
		long bossCount = Roll(rng, cfg.Get(ait.akl.dI(), null) as GdArray ?? GdArray.Of(0L, 0L), scale);
		for (long i = 0; i < bossCount; i++) {
			long r = rng.RandiRange(Int(Ame(cfg[ait.akl.di()])[0]), Int(Ame(cfg[ait.akl.di()])[1]));
			Vec2i c = FindNeutralCell(ctx, dom, r, 22, flat, placed, wallRow);
			if (c.x < 0) continue;
			placed.Add((c, r));
			// Boss camps store their rolled strength negated, which keeps them apart from normal
			// camps in the same list.
			camps.Add(new GdDict { { ait.akl.bM(), V(c.x, c.y) }, { ait.akl.CE(), r }, { ait.akl.J(), -rng.RandiRange(Int(Ame(cfg[ait.akl.dJ()])[0]), Int(Ame(cfg[ait.akl.dJ()])[1])) } });
		}
		raw[ait.akl.Cd()] = neutral;
	}

	/// <summary>
	/// Up to 40 random cells in the domain; returns (−1, −1) when none passes.
	/// </summary>
	private static Vec2i FindNeutralCell(Ctx ctx, Rect2i dom, long r, int mask, List<(Vec2i, long)> flat, List<(Vec2i, long)> placed, long wallRow)
	{
		for (int i = 0; i < 40; i++) {
			long x = ctx.Rng.RandiRange(dom.position.x, dom.end.x);
			long y = ctx.Rng.RandiRange(dom.position.y, dom.end.y);
			Vec2i c = new Vec2i(x, y);
			if (ctx.FreeDisc(c, r * 0.5, mask, true) && NeutralClear(ctx, c, r, flat, placed, wallRow))
				return c;
		}
		return new Vec2i(-1, -1);
	}

	/// <summary>
	/// In every image a neutral must keep r+4 rows from the wall row and, on z-mirrored maps, from
	/// its mirror row. It must clear fixed obstacles by the sum of radii, and other neutrals by
	/// three quarters of it. Example: two radius-6 neutrals need a squared distance of at least
	/// 144·9/16 = 81, so at least 9 cells.
	/// </summary>
	private static bool NeutralClear(Ctx ctx, Vec2i c, long r, List<(Vec2i, long)> flat, List<(Vec2i, long)> placed, long wallRow)
	{
		foreach (Vec2i img in ctx.Images(c, false)) {
			if (Math.Abs(img.y - wallRow) < r + 4 || ctx.Mz && Math.Abs(img.y - (ctx.H - 1 - wallRow)) < r + 4)
				return false;
			foreach ((Vec2i, long) f in flat)
				if (img.distance_squared_to(f.Item1) < (r + f.Item2) * (r + f.Item2))
					return false;
			foreach ((Vec2i, long) p in placed)
				if (img.distance_squared_to(p.Item1) < (r + p.Item2) * (r + p.Item2) * 9 / 16)
					return false;
		}
		return true;
	}

	// ---- Validation ----------------------------------------------------------

	public static string Validate(GameData data, GdDict raw, long n)
	{
		// Uses the default split of n players, so a map built for another split can fail here even
		// if it passed during generation.
		return Variant.S(Evaluate(data, raw, DefaultTeams(n))[ait.akl.cg()]);
	}

	/// <summary>
	/// Every result pairs a reason with the stats gathered so far, so a failure still reports the
	/// partial statistics.
	/// </summary>
	private static GdDict Result(string reason, GdDict stats) => new GdDict { { ait.akl.cg(), reason }, { ait.akl.cH(), stats } };

	public static GdDict Evaluate(GameData data, GdDict raw, List<long> teams)
	{
		// Slots are numbered in team order, so team t's members take consecutive slots.
		GdArray roster = new GdArray();
		long slot = 0;
		for (int t = 0; t < teams.Count; t++)
			for (long m = 0; m < teams[t]; m++) {
				roster.Add(new GdDict { { ait.akl.bP(), slot }, { ait.akl.bp(), (long)t } });
				slot++;
			}
		MapData map = MapData.build(raw, data, roster);
		GdDict sp = data.mapgen.GetDict(ait.akl.cG());
		GdDict res = MapResources.sanitize(map.resource_scale, data);
		double woodScale = res.GetDict(ait.akl.dj()).GetF(ait.akl.Ci(), 100.0) / 100.0;
		double stockScale = GdMath.Maxf(GdMath.Maxf(res.GetDict(ait.akl.dK()).GetF(ait.akl.Ci(), 100.0), res.GetDict(ait.akl.dk()).GetF(ait.akl.Ci(), 100.0)), res.GetDict(ait.akl.dL()).GetF(ait.akl.Ci(), 100.0)) / 100.0;
		long W = map.width;
		long H = map.height;
		GdDict wc = new GdDict();
		// Blocked cells are 1: water, rock, anything beyond the wall or on a wall row, and every
		// node cell.
		byte[] grid = new byte[W * H];
		for (long y = 0; y < H; y++)
			for (long x = 0; x < W; x++) {
				Vec2i c = new Vec2i(x, y);
				if (map.is_water(c) || map.is_rock(c) || map.beyond_wall(c) || map.is_wall_row(y))
					grid[y * W + x] = 1;
			}
		GdDict depots = new GdDict();
		List<Vec2i> fairNodes = new List<Vec2i>();
		foreach (GdDict node in map.nodes) {
			GdDict nd = D(node);
			Vec2i c = (Vec2i)nd[ait.akl.bM()];
			grid[c.y * W + c.x] = 1;
			depots[c] = Variant.S(nd[ait.akl.Bh()]);
			if (nd.Has(ait.akl.CI())) fairNodes.Add(c);
		}
		int n = map.starts.Count;
		GdArray keys = map.starts.Keys();
		GodotSort.Sort(keys);
		// Each 4×4 start block and a one-cell ring around it must be free and in bounds; the first
		// failure reports the slot.
		foreach (object k in keys) {
			Vec2i s = (Vec2i)map.starts[k];
			for (long x = s.x - 1; x < s.x + 5; x++)
				for (long y = s.y - 1; y < s.y + 5; y++) {
					Vec2i c = new Vec2i(x, y);
					if (!map.in_bounds(c) || grid[y * W + x] == 1)
						return Result(ait.akl.dl() + S(Int(k)), wc);
				}
		}
		// Start blocks are then blocked themselves, so paths are measured from their borders.
		foreach (object k in keys) {
			Vec2i s = (Vec2i)map.starts[k];
			for (long x = s.x; x < s.x + 4; x++)
				for (long y = s.y; y < s.y + 4; y++)
					grid[y * W + x] = 1;
		}
		bool hasFront = !map.front.IsEmpty;
		List<Vec2i> goals = new List<Vec2i>();
		// With a front, the goals are the cells one row past the front wall across its span;
		// otherwise they are the 2×2 cells at each centre site.
		if (hasFront) {
			for (long x = Int(map.front[ait.akl.bk()]); x < Int(map.front[ait.akl.bL()]) + 1; x++)
				goals.Add(new Vec2i(x, map.eidwall_row + 1));
		} else {
			foreach (GdDict site in map.sites)
				if (D(site).GetS(ait.akl.bq(), ait.akl.f()) == ait.akl.cR()) {
					Vec2i c = (Vec2i)D(site)[ait.akl.bM()];
					foreach (Vec2i o in new[] { new Vec2i(0, 0), new Vec2i(-1, 0), new Vec2i(0, -1), new Vec2i(-1, -1) })
						goals.Add(c + o);
				}
		}
		// Without any goal, a point next to the first start keeps the fill from being empty.
		if (goals.Count == 0)
			goals.Add((Vec2i)map.starts[keys[0]] + new Vec2i(2, 4));
		int[] dist = FloodCost(W, H, grid, goals);
		List<Vec2i> gateCells = new List<Vec2i>();
		foreach (GdDict sector in map.sectors) {
			GdDict sd = D(sector);
			for (long x = Int(sd[ait.akl.bk()]); x < Int(sd[ait.akl.bL()]) + 1; x++)
				gateCells.Add(new Vec2i(x, Int(sd[ait.akl.bJ()]) - Int(sd[ait.akl.bl()])));
		}
		// Without a front, gate distances come from a second fill seeded on each sector's gate
		// row; with a front the first fill is reused.
		int[] gateDist = hasFront ? dist : FloodCost(W, H, grid, gateCells);
		GdArray startCost = new GdArray();
		GdArray gateCost = new GdArray();
		foreach (object k in keys) {
			// Costs are divided by 5 into straight-step units. Example: a border cost of 200 is 40
			// steps.
			long d = BorderMin(dist, W, H, (Vec2i)map.starts[k]);
			if (d >= INF)
				return Result(ait.akl.dM() + S(Int(k)), wc);
			startCost.Add(d / 5.0);
			GdDict sector = map.sector_of(Int(k));
			long best = INF;
			// The start's own sector must reach the goal somewhere on its gate row.
			for (long x = Int(sector[ait.akl.bk()]); x < Int(sector[ait.akl.bL()]) + 1; x++)
				best = GdMath.Mini(best, dist[(Int(sector[ait.akl.bJ()]) - Int(sector[ait.akl.bl()])) * W + x]);
			if (best >= INF)
				return Result(ait.akl.dm() + S(Int(k)), wc);
			gateCost.Add(BorderMin(gateDist, W, H, (Vec2i)map.starts[k]) / 5.0);
		}
		// Sites, camps, gates and caravan waypoints count as reached when the cell or a
		// 4-neighbour has a finite cost.
		foreach (GdDict site in map.sites)
			if (!Reached(dist, W, H, (Vec2i)D(site)[ait.akl.bM()]))
				return Result(ait.akl.dN() + D(site).GetS(ait.akl.bQ(), ait.akl.f()), wc);
		foreach (GdDict camp in map.camps)
			if (!Reached(dist, W, H, (Vec2i)D(camp)[ait.akl.bM()]))
				return Result(ait.akl.dn() + D(camp).GetS(ait.akl.bQ(), ait.akl.f()), wc);
		foreach (GdDict gate in map.gates)
			if (!Reached(dist, W, H, new Vec2i(Int(gate[ait.akl.bx()]), Int(gate[ait.akl.bJ()]) - Int(gate[ait.akl.bl()]))))
				return Result(ait.akl.dO() + S(Int(gate[ait.akl.bx()])), wc);
		// A slope limit (default 40) applies to every start block cell and to each site.
		long mxdiff = data.mapgen.GetDict(ait.akl.Cd()).GetI(ait.akl.@do(), 40);
		foreach (object k in keys) {
			Vec2i spw = (Vec2i)map.starts[k];
			for (long x = spw.x; x < spw.x + 4; x++)
				for (long y = spw.y; y < spw.y + 4; y++)
					if (map.slope_at(new Vec2i(x, y)) > mxdiff)
						return Result(ait.akl.dP() + S(Int(k)), wc);
		}
		foreach (GdDict site in map.sites)
			if (map.slope_at((Vec2i)D(site)[ait.akl.bM()]) > mxdiff)
				return Result(ait.akl.dp() + D(site).GetS(ait.akl.bQ(), ait.akl.f()), wc);
		foreach (GdDict route in map.caravan_routes)
			foreach (object wp in route.GetArr(ait.akl.aC()))
				if (!Reached(dist, W, H, (Vec2i)wp))
					return Result(ait.akl.dQ() + route.GetS(ait.akl.bQ(), ait.akl.f()), wc);
		wc[hasFront ? ait.akl.BL() : ait.akl.cR()] = startCost;
		if (!hasFront)
			wc[ait.akl.BK()] = gateCost;
		long nearR = sp.GetI(ait.akl.dq(), 18);
		long homeR = sp.GetI(ait.akl.dR(), 30);
		List<Vec2i> fl = new List<Vec2i>();
		// Start centres sit 2 cells into each 4×4 block.
		foreach (object k in keys) fl.Add((Vec2i)map.starts[k] + new Vec2i(2, 2));
		GdArray jeCols = new GdArray();
		GdArray jeRows = new GdArray();
		for (int si = 0; si < n; si++) {
			jeCols.Add(new GdDict { { ait.akl.Ch(), 0L }, { ait.akl.dr(), 0L }, { ait.akl.DI(), 0L }, { ait.akl.dS(), 0L }, { ait.akl.ds(), 0L } });
			jeRows.Add(new GdDict { { ait.akl.Ch(), 0L }, { ait.akl.dr(), 0L }, { ait.akl.DI(), 0L }, { ait.akl.dS(), 0L }, { ait.akl.ds(), 0L } });
		}
		// Near counts add a node to every start within nearR (default 18). Home counts give it
		// only to the nearest start, ties to the lower index, and only within homeR (default 30).
		foreach (KeyValuePair<object, object> kv in depots) {
			Vec2i cell = (Vec2i)kv.Key;
			string name = Variant.S(kv.Value);
			int bestI = -1;
			long bestD = INF;
			for (int ti = 0; ti < n; ti++) {
				long dd = cell.distance_squared_to(fl[ti]);
				if (dd <= nearR * nearR)
					D(jeCols[ti])[name] = D(jeCols[ti]).GetI(name, 0) + 1;
				if (dd < bestD) {
					bestD = dd;
					bestI = ti;
				}
			}
			if (bestI >= 0 && bestD <= homeR * homeR)
				D(jeRows[bestI])[name] = D(jeRows[bestI]).GetI(name, 0) + 1;
		}
		wc[ait.akl.dT()] = jeCols;
		wc[ait.akl.dt()] = jeRows;
		// Fair nodes must keep at least the configured distance (default 30) from every start
		// centre.
		if (fairNodes.Count > 0) {
			GdArray nearD = new GdArray();
			for (int ti = 0; ti < n; ti++) {
				double nd = 1.073741824e9;
				foreach (Vec2i cs in fairNodes) nd = GdMath.Minf(nd, new Vec2(cs).distance_to(new Vec2(fl[ti])));
				nearD.Add(GdMath.Snapped(nd, 0.1));
			}
			wc[ait.akl.dU()] = nearD;
			for (int ti = 0; ti < n; ti++)
				if (Variant.Float(nearD[ti]) < sp.GetF(ait.akl.du(), 30.0))
					return Result(ait.akl.dV() + S(Int(keys[ti])), wc);
		}
		// Each start needs enough wood nodes nearby: 30 scaled by the wood setting, never raised
		// above it. Example: a scale of 0.5 requires 15.
		for (int ti = 0; ti < n; ti++)
			if (Int(D(jeCols[ti])[ait.akl.Ch()]) < GdMath.FloorI(sp.GetI(ait.akl.dv(), 30) * GdMath.Minf(woodScale, 1.0)))
				return Result(ait.akl.dW() + S(Int(keys[ti])), wc);
		long minKit = sp.GetI(ait.akl.dw(), 1);
		GdArray huts = new GdArray();
		foreach (object k in keys) {
			GdDict kc = map.kit_counts.GetDict(k);
			huts.Add(new GdDict {
				{ ait.akl.Ch(), kc.GetI(ait.akl.Ch(), 0) }, { ait.akl.dr(), kc.GetI(ait.akl.dr(), 0) }, { ait.akl.DI(), kc.GetI(ait.akl.DI(), 0) },
				{ ait.akl.dS(), kc.GetI(ait.akl.dS(), 0) }, { ait.akl.ds(), kc.GetI(ait.akl.ds(), 0) }
			});
		}
		wc[ait.akl.dX()] = huts;
		// Kit counts may differ across starts by at most minKit (default 1), or by 3 for the Ch
		// kit.
		foreach (string kk in new[] { ait.akl.dr(), ait.akl.DI(), ait.akl.dS(), ait.akl.ds(), ait.akl.Ch() })
			if (Spread(huts, kk) > (kk == ait.akl.Ch() ? sp.GetI(ait.akl.dx(), 3) : minKit))
				return Result(ait.akl.dY() + kk, wc);
		// Without a front, the near counts of the other four kinds must also be within minKit of
		// each other.
		if (!hasFront)
			foreach (string kk in new[] { ait.akl.dr(), ait.akl.DI(), ait.akl.dS(), ait.akl.ds() })
				if (Spread(jeCols, kk) > minKit)
					return Result(ait.akl.dy() + kk, wc);
		long kmn = INF;
		long kmx = 0;
		foreach (object h in jeRows) {
			kmn = GdMath.Mini(kmn, Int(D(h)[ait.akl.Ch()]));
			kmx = GdMath.Maxi(kmx, Int(D(h)[ait.akl.Ch()]));
		}
		// Relative spread of home Ch counts, (max−min)/max, 0 when all are zero; the total of the
		// other three kinds is compared as a spread.
		wc[ait.akl.dZ()] = kmx == 0 ? 0.0 : GdMath.Snapped((double)(kmx - kmn) / kmx, 0.001);
		GdArray tots = new GdArray();
		foreach (object h in jeRows) tots.Add(new GdDict { { ait.akl.dz(), Int(D(h)[ait.akl.DI()]) + Int(D(h)[ait.akl.dS()]) + Int(D(h)[ait.akl.ds()]) } });
		wc[ait.akl.EA()] = Spread(tots, ait.akl.dz());
		// Those two limits apply only to maps with two or more teams.
		if (LayoutKind(teams) != ait.akl.cb()) {
			if (Flt(wc[ait.akl.dZ()]) > sp.GetF(ait.akl.Ea(), 0.35))
				return Result(ait.akl.EB(), wc);
			if (Int(wc[ait.akl.EA()]) > GdMath.RoundI(sp.GetI(ait.akl.Eb(), 6) * GdMath.Maxf(stockScale, 1.0)))
				return Result(ait.akl.EC(), wc);
		}
		string kind = LayoutKind(teams);
		if (kind == ait.akl.cb()) {
			wc[ait.akl.Ec()] = Ratio(startCost);
			// One-team maps compare the slowest and fastest start costs, allowing 1.2 up to six
			// players and 1.7 above.
			double cap = n <= 6 ? sp.GetF(ait.akl.Ed(), 1.2) : sp.GetF(ait.akl.ED(), 1.7);
			if (Flt(wc[ait.akl.Ec()]) > cap)
				return Result(ait.akl.EE(), wc);
		} else if (kind == ait.akl.bU() && teams[0] == teams[1]) {
			// Even two-team maps average the start and gate costs per team and fail when the
			// relative gap exceeds fcap (default 0.04). Example: averages 40 and 42 give 2/42 ≈
			// 0.048 and fail.
			List<int> tid = new List<int>();
			for (int ti = 0; ti < teams.Count; ti++)
				for (long mi = 0; mi < teams[ti]; mi++)
					tid.Add(ti);
			double[] rq = new double[2];
			double[] bqv = new double[2];
			for (int si = 0; si < n; si++) {
				rq[tid[si]] += Flt(startCost[si]) / teams[tid[si]];
				bqv[tid[si]] += Flt(gateCost[si]) / teams[tid[si]];
			}
			wc[ait.akl.Ee()] = GdArray.Of(GdMath.Snapped(rq[0], 0.1), GdMath.Snapped(rq[1], 0.1));
			wc[ait.akl.EF()] = GdArray.Of(GdMath.Snapped(bqv[0], 0.1), GdMath.Snapped(bqv[1], 0.1));
			double startGap = Math.Abs(rq[0] - rq[1]) / GdMath.Maxf(GdMath.Maxf(rq[0], rq[1]), 1);
			double gateGap = Math.Abs(bqv[0] - bqv[1]) / GdMath.Maxf(GdMath.Maxf(bqv[0], bqv[1]), 1);
			wc[ait.akl.Ef()] = GdMath.Snapped(startGap, 0.001);
			wc[ait.akl.EG()] = GdMath.Snapped(gateGap, 0.001);
			double fcap = sp.GetF(ait.akl.Eg(), 0.04);
			if (startGap > fcap) return Result(ait.akl.EH(), wc);
			if (gateGap > fcap) return Result(ait.akl.Eh(), wc);
		} else {
			wc[ait.akl.EI()] = Ratio(startCost);
			wc[ait.akl.Dr()] = Ratio(gateCost);
			long nd = 0;
			// nd is the largest number of sectors held by one team; it picks the ratio cap,
			// clamped to the list's last entry.
			foreach (GdDict t in map.sectors) {
				long team = Int(D(t)[ait.akl.bl()]);
				nd = GdMath.Maxi(nd, map.sectors.Count(e => Int(D(e)[ait.akl.bl()]) == team));
			}
			GdArray cap2 = sp.Get(ait.akl.Ei(), null) as GdArray ?? GdArray.Of(1.45);
			if (Flt(wc[ait.akl.EI()]) > Flt(cap2[(int)GdMath.Clampi(nd, 0, cap2.Count - 1)]))
				return Result(ait.akl.EJ(), wc);
			if (Flt(wc[ait.akl.Dr()]) > sp.GetF(ait.akl.Ej(), 1.8))
				return Result(ait.akl.EK(), wc);
		}
		return Result(ait.akl.f(), wc);
	}

	/// <summary>
	/// Max minus min of one key over all entries; an empty list gives 0.
	/// </summary>
	private static long Spread(GdArray counts, string key)
	{
		long mn = INF;
		long mx = -1;
		foreach (object c in counts) {
			mn = GdMath.Mini(mn, Int(D(c)[key]));
			mx = GdMath.Maxi(mx, Int(D(c)[key]));
		}
		return mx < 0 ? 0 : mx - mn;
	}

	/// <summary>
	/// Max over min, with min raised to at least 1; an empty list gives 0.
	/// </summary>
	private static double Ratio(GdArray values)
	{
		double mn = 1.073741824e9;
		double mx = 0;
		foreach (object s in values) {
			mn = GdMath.Minf(mn, Flt(s));
			mx = GdMath.Maxf(mx, Flt(s));
		}
		return GdMath.Snapped(mx / GdMath.Maxf(mn, 1), 0.001);
	}

	// Lowest cost on the ring of cells around a 4x4 start block.
	private static long BorderMin(int[] m, long w, long h, Vec2i c)
	{
		// The ring covers the rows above and below the block including corners, then the side
		// columns; out-of-bounds cells are skipped, and a block with no reachable border gives
		// 2^30.
		long b = INF;
		for (long x = c.x - 1; x < c.x + 5; x++)
			foreach (long y in new[] { c.y - 1, c.y + 4 })
				if (x >= 0 && y >= 0 && x < w && y < h) b = GdMath.Mini(b, m[y * w + x]);
		for (long y = c.y; y < c.y + 4; y++)
			foreach (long x in new[] { c.x - 1, c.x + 4 })
				if (x >= 0 && y >= 0 && x < w && y < h) b = GdMath.Mini(b, m[y * w + x]);
		return b;
	}

	/// <summary>
	/// Checks the cell and its four neighbours, since targets such as site centres may sit on
	/// blocked cells.
	/// </summary>
	private static bool Reached(int[] m, long w, long h, Vec2i c)
	{
		foreach (Vec2i o in new[] { Vec2i.ZERO, new Vec2i(1, 0), new Vec2i(-1, 0), new Vec2i(0, 1), new Vec2i(0, -1) }) {
			Vec2i n = c + o;
			if (n.x >= 0 && n.y >= 0 && n.x < w && n.y < h && m[n.y * w + n.x] < INF)
				return true;
		}
		return false;
	}

	// Bucketed Dijkstra over free cells: 5 per straight step, 7 per diagonal.
	private static int[] FloodCost(long w, long h, byte[] g, List<Vec2i> src)
	{
		// Dist starts at 2^30 everywhere; sources on blocked or out-of-bounds cells, and
		// duplicates, are ignored.
		FloodQueue s = default;
		s.Dist = new int[w * h];
		Array.Fill(s.Dist, (int)INF);
		// Eight buckets form a ring. An edge costs at most 7, so every pending distance lies in
		// [dth, dth+7] and the buckets never mix two costs.
		s.Buckets = new List<int>[8];
		for (int j = 0; j < 8; j++)
			s.Buckets[j] = new List<int>();
		s.Pending = 0;
		foreach (Vec2i o in src) {
			if (!(o.x >= 0 && o.y >= 0 && o.x < w && o.y < h))
				continue;
			int idx = (int)(o.y * w + o.x);
			if (g[idx] == 1 || s.Dist[idx] == 0)
				continue;
			s.Dist[idx] = 0;
			s.Buckets[0].Add(idx);
			s.Pending++;
		}
		int W = (int)w;
		int dth = 0;
		// Pending counts queued entries, including stale ones, so the loop ends only when every
		// bucket is drained.
		while (s.Pending > 0) {
			List<int> bucket = s.Buckets[dth & 7];
			if (bucket.Count == 0) {
				dth++;
				continue;
			}
			// A new list replaces the bucket before it is scanned, since pushes at cost dth+7 or
			// below never land in the current slot but the slot is reused eight steps later.
			s.Buckets[dth & 7] = new List<int>();
			foreach (int idx in bucket) {
				s.Pending--;
				// Stale entries, whose cell has since been reached more cheaply, are skipped.
				if (s.Dist[idx] != dth)
					continue;
				int x = idx % W;
				int y = idx / W;
				bool lf = x > 0 && g[idx - 1] == 0;
				bool rg = x < w - 1 && g[idx + 1] == 0;
				bool up = y > 0 && g[idx - W] == 0;
				bool dn = y < h - 1 && g[idx + W] == 0;
				int e = dth + 5;
				if (lf && e < s.Dist[idx - 1]) Push(idx - 1, e, ref s);
				if (rg && e < s.Dist[idx + 1]) Push(idx + 1, e, ref s);
				if (up && e < s.Dist[idx - W]) Push(idx - W, e, ref s);
				if (dn && e < s.Dist[idx + W]) Push(idx + W, e, ref s);
				int d = dth + 7;
				// Diagonal moves need both side neighbours free, so paths never cut a blocked
				// corner.
				if (lf && up && g[idx - W - 1] == 0 && d < s.Dist[idx - W - 1]) Push(idx - W - 1, d, ref s);
				if (rg && up && g[idx - W + 1] == 0 && d < s.Dist[idx - W + 1]) Push(idx - W + 1, d, ref s);
				if (lf && dn && g[idx + W - 1] == 0 && d < s.Dist[idx + W - 1]) Push(idx + W - 1, d, ref s);
				if (rg && dn && g[idx + W + 1] == 0 && d < s.Dist[idx + W + 1]) Push(idx + W + 1, d, ref s);
			}
			dth++;
		}
		return s.Dist;
	}

	/// <summary>
	/// Moves a position's y by one pad; the array is changed in place, so the map dictionary sees
	/// the change.
	/// </summary>
	private static void Up1(object m, ref PadState ps)
	{
		GdArray n = Ame(m);
		n[1] = Variant.Add(n[1], ps.Pad);
	}

	/// <summary>
	/// Adds two pads to y, but only when a back row exists and y lies strictly below it.
	/// </summary>
	private static void Add2(object m, ref PadState ps)
	{
		GdArray n = Ame(m);
		if (ps.Back >= 0 && Variant.Less(ps.Back, n[1]))
			n[1] = Variant.Add(n[1], 2 * ps.Pad);
	}

	/// <summary>
	/// Records the better cost and queues the cell in its ring slot; an older entry for the cell
	/// remains and is skipped later.
	/// </summary>
	private static void Push(int idx, int dth, ref FloodQueue nq)
	{
		nq.Dist[idx] = dth;
		nq.Buckets[dth & 7].Add(idx);
		nq.Pending++;
	}

	// Occupancy grid used while placing features; every stamp and test also
	// covers the mirror images of the cell.
	public sealed class Ctx
	{
		public readonly long W;
		public readonly long H;
		/// <summary>
		/// Mx mirrors across the vertical middle, Mz across the horizontal middle.
		/// </summary>
		public readonly bool Mx;
		public readonly bool Mz;
		public readonly GodotRng Rng;
		/// <summary>
		/// Row-major R_* flags, W·H bytes, indexed y·W + x.
		/// </summary>
		public readonly byte[] Grid;

		public Ctx(long w, long h, bool mirrorX, bool mirrorZ, GodotRng r)
		{
			W = w;
			H = h;
			Mx = mirrorX;
			Mz = mirrorZ;
			Rng = r;
			Grid = new byte[w * h];
		}

		/// <summary>
		/// Point mode returns the cell and its 180° rotation. Axis mode adds the mirrors enabled by
		/// Mx and Mz, without duplicates. Example: W=H=160 and (10,20) give (149,20), (10,139) and
		/// (149,139).
		/// </summary>
		public List<Vec2i> Images(Vec2i c, bool point = false)
		{
			List<Vec2i> result = new List<Vec2i> { c };
			if (point) {
				Vec2i p = new Vec2i(W - 1 - c.x, H - 1 - c.y);
				if (p.x != c.x || p.y != c.y) result.Add(p);
				return result;
			}
			List<Vec2i> extra = new List<Vec2i>();
			if (Mx) extra.Add(new Vec2i(W - 1 - c.x, c.y));
			if (Mz) {
				extra.Add(new Vec2i(c.x, H - 1 - c.y));
				if (Mx) extra.Add(new Vec2i(W - 1 - c.x, H - 1 - c.y));
			}
			foreach (Vec2i o in extra)
				if (!result.Contains(o)) result.Add(o);
			return result;
		}

		/// <summary>
		/// A disc that reaches outside the map counts as not free, so discs near the edge fail.
		/// </summary>
		public bool FreeDisc(Vec2i c, double r, int mask, bool imgs = true)
		{
			long ri = Variant.DoubleToInt(Math.Ceiling(r));
			double r2 = r * r;
			List<Vec2i> centers = imgs ? Images(c, false) : new List<Vec2i> { c };
			foreach (Vec2i p in centers)
				for (long y = p.y - ri; y < p.y + ri + 1; y++)
					for (long x = p.x - ri; x < p.x + ri + 1; x++) {
						if ((x - p.x) * (x - p.x) + (y - p.y) * (y - p.y) > r2)
							continue;
						if (!(x >= 0 && y >= 0 && x < W && y < H))
							return false;
						if ((Grid[y * W + x] & mask) != 0)
							return false;
					}
			return true;
		}

		/// <summary>
		/// Unlike FreeDisc, stamping clips at the map edge.
		/// </summary>
		public void StampDisc(Vec2i c, double r, int flag, bool imgs = true)
		{
			long ri = Variant.DoubleToInt(Math.Ceiling(r));
			double r2 = r * r;
			List<Vec2i> centers = imgs ? Images(c, false) : new List<Vec2i> { c };
			foreach (Vec2i p in centers)
				for (long y = Math.Max(p.y - ri, 0); y < Math.Min(p.y + ri + 1, H); y++)
					for (long x = Math.Max(p.x - ri, 0); x < Math.Min(p.x + ri + 1, W); x++)
						if ((x - p.x) * (x - p.x) + (y - p.y) * (y - p.y) <= r2)
							Grid[y * W + x] |= (byte)flag;
		}

		/// <summary>
		/// Cells outside the map are dropped.
		/// </summary>
		public void StampCells(List<Vec2i> cells, int flag, bool imgs = true, bool point = false)
		{
			foreach (Vec2i c in cells) {
				List<Vec2i> targets = imgs ? Images(c, point) : new List<Vec2i> { c };
				foreach (Vec2i p in targets)
					if (p.x >= 0 && p.y >= 0 && p.x < W && p.y < H)
						Grid[p.y * W + p.x] |= (byte)flag;
			}
		}

		/// <summary>
		/// Both row bounds are inclusive and clamped to the map.
		/// </summary>
		public void StampRows(long z0, long z1, int flag)
		{
			for (long y = Math.Max(z0, 0); y < Math.Min(z1 + 1, H); y++)
				for (long x = 0; x < W; x++)
					Grid[y * W + x] |= (byte)flag;
		}

		/// <summary>
		/// Cells outside the map are ignored here, unlike FreeDisc.
		/// </summary>
		public bool FreeCells(List<Vec2i> cells, int mask, bool point = false)
		{
			foreach (Vec2i c in cells)
				foreach (Vec2i p in Images(c, point))
					if (p.x >= 0 && p.y >= 0 && p.x < W && p.y < H && (Grid[p.y * W + p.x] & mask) != 0)
						return false;
			return true;
		}

		/// <summary>
		/// Picks random cells in the inclusive domain and returns the first whose disc is free in
		/// every image, or (−1, −1) after the given number of tries.
		/// </summary>
		public Vec2i Sample(Rect2i dom, double r, int mask, int tries = 40)
		{
			for (int i = 0; i < tries; i++) {
				long x = Rng.RandiRange(dom.position.x, dom.end.x);
				long y = Rng.RandiRange(dom.position.y, dom.end.y);
				Vec2i c = new Vec2i(x, y);
				if (FreeDisc(c, r, mask, true))
					return c;
			}
			return new Vec2i(-1, -1);
		}
	}

	// Per-sample bank half-widths, island width and free room along a river.
	private sealed class Banks
	{
		/// <summary>
		/// Indexed by line sample; Left and Right are half-widths on either side of the centre
		/// line, Island is 0 where there is none, and Room is the distance left to the nearest
		/// start.
		/// </summary>
		public readonly List<double> Left = new List<double>();
		public readonly List<double> Right = new List<double>();
		public readonly List<double> Island = new List<double>();
		public readonly List<double> Room = new List<double>();
	}

	private struct FloodQueue
	{
		/// <summary>
		/// Distance per cell, with 2^30 marking cells not yet reached.
		/// </summary>
		public int[] Dist;
		public List<int>[] Buckets;
		public long Pending;
	}

	private struct PadState
	{
		/// <summary>
		/// Rows added behind the front edge.
		/// </summary>
		public long Pad;
		/// <summary>
		/// Back row before padding, or −1 when the map has none.
		/// </summary>
		public long Back;
	}
}
