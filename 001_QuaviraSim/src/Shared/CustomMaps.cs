/*
 * Validates user-supplied map JSON and adds accepted maps to the game's map table. Validate runs
 * cheap checks first (byte size, parse, and a shape limit via WalkShape), then collects field
 * errors for the id, the sides through Dim, and array caps through StrLens. Only when a GameData
 * is passed does it build a MapData and check spawn anchors with Walkable and Flood. Register
 * calls Validate without GameData, so that spawn lint is skipped, then parses the text again and
 * stores the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Shared;

/// User-map validation and registration: a JSON blob is parsed and validated before it is added to
/// GameData.maps under its own map_id.
public static class CustomMaps
{
    /// <summary>
    /// MinSide and MaxSide bound both map_width and map_height, inclusive at both ends.
    /// </summary>
    public const int MaxBytes = 262_144, MinSide = 32, MaxSide = 320, MaxPlayers = 12;
    const int MaxDepth = 8, MaxNodes = 60_000;
    /// <summary>
    /// The pattern is anchored, so the whole id must be lowercase ASCII letters, digits or
    /// underscores.
    /// </summary>
    static readonly Regex IdRe = new("^[a-z0-9_]{1,32}$", RegexOptions.CultureInvariant);
    /// Per-array entry caps by key name.
    static readonly Dictionary<string, int> Caps = new()
    {
        ["bases"]=12, ["gold_gfx_spots"]=128, ["oil_rigs"]=24, ["oil_rig_spots"]=64, ["resources"]=256, ["camps"]=512,
        ["spawn_points"]=64, ["mercs"]=64, ["props"]=64, ["prop_spots"]=128, ["natural_buildings"]=64, ["teams"]=12, ["walls"]=24,
        ["gates"]=24, ["cliffs"]=64, ["cliff_ramps"]=64, ["waste"]=16, ["burial_zones"]=32, ["burial_borders"]=32,
        ["no_place_zones"]=256, ["settlements"]=64, ["animals"]=12, ["waterfalls"]=64, ["gold_nodes"]=512,
    };

    /// SHA-256 of the text after normalizing CRLF→LF.
    public static string Hash(string text)
        => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n"))));

    /// Accept-or-error list; empty = valid. Parse + structural checks, plus lint when data is given.
    public static List<string> Validate(string text, GameData? data = null, System.Collections.Generic.ICollection<string>? reservedIds = null)
    {
        var errs = new List<string>();
        if (string.IsNullOrEmpty(text)) { errs.Add("empty map"); return errs; }
        // The limit is on UTF-8 bytes, not characters: 100,000 three-byte characters make 300,000
        // bytes and are rejected. This check runs before parsing, so oversized text never reaches
        // the parser.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > MaxBytes) { errs.Add($"map over {MaxBytes} bytes"); return errs; }
        object? root;
        // Normalizing CRLF here matches Hash. Any parser exception becomes a single "json:" error.
        try { root = GodotJson.Parse(text.Replace("\r\n", "\n")); }
        catch (Exception ex) { errs.Add($"json: {ex.Message}"); return errs; }
        if (root is not GdDict rd) { errs.Add("map root must be an object"); return errs; }
        int nodes = 0;
        // A shape failure ends validation, so the field checks below never walk an over-deep or
        // over-large tree.
        if (!WalkShape(rd, 0, ref nodes)) { errs.Add($"map has >{MaxDepth} levels of nesting or >{MaxNodes} nodes"); return errs; }

        // From here on, errors accumulate instead of returning early, so one call reports every
        // field problem.
        string id = rd.GetS("map_id");
        if (!IdRe.IsMatch(id)) errs.Add("map_id must be 1-32 chars of [a-z0-9_]");
        if (reservedIds != null && reservedIds.Contains(id)) errs.Add($"map id '{id}' reserved");
        // The regex allows a leading underscore, so this separate check is what rejects ids like
        // "_test".
        if (id.StartsWith("_", StringComparison.Ordinal)) errs.Add("map ids starting with '_' are reserved");

        // Dim returns 0 for a non-integer, which also fails the range check. For example,
        // map_width 64.5 yields both "must be an integer" and "sides must be 32..320".
        long w = Dim(rd, "map_width", errs), h = Dim(rd, "map_height", errs);
        if (w < MinSide || w > MaxSide || h < MinSide || h > MaxSide) errs.Add($"map sides must be {MinSide}..{MaxSide}");
        if (rd.Has("max_players") && (rd.GetI("max_players", 0) is var mp && (mp < 1 || mp > MaxPlayers))) errs.Add($"max_players must be 1..{MaxPlayers}");
        foreach (var s in new[] { "water_color_a", "water_color_b" })
            if (rd.Has(s) && (rd.Get(s) is not string wc || wc.Length > 400)) errs.Add($"{s} must be a string of ≤400 chars");
        foreach (var v in rd.GetArr("teams"))
            if (v is not string ts || ts.Length == 0 || ts.Length > 16) errs.Add("teams entries must be 1-16 char strings");
        StrLens(rd, errs);

        // Lint needs the registry and a structurally valid dictionary for MapData.build, so it is
        // skipped when there are earlier errors or no data.
        if (errs.Count > 0 || data == null) return errs;

        // Lint against the game registry; a build failure reports the map as malformed.
        MapData m;
        try { m = MapData.build(rd, data); }
        catch (Exception ex) { errs.Add("malformed map: " + ex.Message); return errs; }
        if (m.starts.Count == 0) errs.Add("map declares no spawn points");
        var anchors = new List<Vec2i>();
        foreach (var name in m.starts.KeySeq())
        {
            var s = (Vec2i)m.starts.Get(name)!;
            // Both the origin s and s+(3,3) must be in bounds, and the anchor at s+(1,1) must be
            // walkable. For example, s=(10,20) gives anchor (11,21) and requires (13,23) to be in
            // bounds.
            var anchor = new Vec2i(s.x + 1, s.y + 1);
            if (!m.in_bounds(s) || !m.in_bounds(new Vec2i(s.x + 3, s.y + 3))) errs.Add($"spawn '{name}' outside the map");
            else if (!Walkable(m, anchor)) errs.Add($"spawn '{name}' anchor not walkable (wall/rock/water/void)");
            else anchors.Add(anchor);
        }
        if (anchors.Count > 1)
        {
            // The flood starts from the first accepted anchor. Each later anchor it does not reach
            // adds its own copy of the error.
            var reach = Flood(m, anchors[0]);
            for (int i = 1; i < anchors.Count; i++) if (!reach[anchors[i].y * m.width + anchors[i].x])
                    errs.Add("not all spawns share one connected land region (or map-enclosing wall) — bot escape can't hold (I15)");
        }
        return errs;
    }

    /// Walkability rule used for spawn anchors and the connectivity flood.
    public static bool Walkable(MapData m, Vec2i c) => m.in_bounds(c) && !m.is_water(c) && !m.is_rock(c) && !m.is_wall_row(c.y) && !m.beyond_wall(c);

    /// 4-neighbourhood BFS over walkable cells from `from` → flags by cell index (y*width+x).
    public static bool[] Flood(MapData m, Vec2i from)
    {
        // The start cell is marked seen without a Walkable check.
        var seen = new bool[m.width * m.height];
        var q = new Queue<Vec2i>(); seen[from.y * m.width + from.x] = true; q.Enqueue(from);
        var dirs = new[] { new Vec2i(1, 0), new Vec2i(-1, 0), new Vec2i(0, 1), new Vec2i(0, -1) };
        while (q.Count > 0)
        {
            var c = q.Dequeue();
            foreach (var dxy in dirs)
            {
                var n = new Vec2i(c.x + dxy.x, c.y + dxy.y);
                // Walkable includes the bounds test, so neighbours off the map are skipped before
                // the index is computed.
                if (!Walkable(m, n)) continue;
                int i = (int)(n.y * m.width + n.x);
                if (seen[i]) continue;
                seen[i] = true; q.Enqueue(n);
            }
        }
        return seen;
    }

    static long Dim(GdDict d, string key, List<string> errs)
    {
        // Parsed numbers may arrive as doubles. Only integral ones are accepted, so 64.0 becomes
        // 64.
        if (d.Get(key) is double dd && dd == Math.Floor(dd)) return (long)dd;
        if (d.Get(key) is long l) return l;
        errs.Add(key + " must be an integer");
        return 0;
    }

    static bool WalkShape(object v, int depth, ref int nodes)
    {
        // The ref counter is shared across the whole recursion, so MaxNodes caps the total node
        // count rather than each branch. The root is depth 0, so values at depth 9 fail.
        if (++nodes > MaxNodes || depth > MaxDepth) return false;
        switch (v)
        {
            case GdDict d: foreach (var kv in d) if (!WalkShape(kv.Value, depth + 1, ref nodes)) return false; break;
            case GdArray a: foreach (var x in a) if (!WalkShape(x, depth + 1, ref nodes)) return false; break;
            // Only values are visited, so the 2000-character limit applies to string values and
            // not to dictionary keys.
            case string s when s.Length > 2000: return false;
        }
        return true;
    }

    /// <summary>
    /// Caps apply by key name at any depth, in nested objects and in objects inside arrays. Arrays
    /// nested directly in arrays are not descended.
    /// </summary>
    static void StrLens(GdDict d, List<string> errs)
    {
        foreach (var kv in d)
        {
            string key = Variant.S(kv.Key);
            if (kv.Value is GdArray arr)
            {
                if (Caps.TryGetValue(key, out var cap) && arr.Count > cap)
                    errs.Add($"{key} exceeds {cap} entries");
                foreach (var item in arr) if (item is GdDict nd) StrLens(nd, errs);
            }
            else if (kv.Value is GdDict sd) StrLens(sd, errs);
        }
    }

    /// Validate and, on no errors, store the parsed map in data.maps under its map_id and clear that
    /// map's cached variants. Returns "ok"/first error.
    public static string Register(GameData data, string text, System.Collections.Generic.ICollection<string>? reservedIds = null)
    {
        var errs = Validate(text, reservedIds: reservedIds);
        if (errs.Count > 0) return errs[0];
        // The cast holds because Validate has already rejected a non-object root.
        var parsed = (GdDict)GodotJson.Parse(text.Replace("\r\n", "\n"))!;
        string id = parsed.GetS("map_id");
        // An existing map with the same id is overwritten.
        data.maps[id] = parsed; data.forget_map_variants(id);
        return "ok";
    }
}
