using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

/// <summary>
/// Map-author building pre-placement: instances from the map's `buildings` list.
/// </summary>
public static class SimMapBuildings
{
    /// <summary>Place the setup's map-author building instances</summary>
    public static void place(SimWorld w)
    {
        if (!w.data.maps.has(w.map.id)) return;
        GdArray list = G.An(G.D(w.data.maps[(object)w.map.id]).get("buildings", GdArray.Empty));
        foreach (object e in list)
        {
            GdDict b = G.D(e);
            string t = G.S(b.get("kind", ""));
            if (t == "" || !w.data.buildings.has(t) || !b.has("pos")) continue;
            long owner = owner_of(w, b);
            if (owner < 0) continue; // no such team / player this setup
            GdDict def = G.D(w.data.buildings[(object)t]);
            // Only rotatable definitions keep `rot`, masked to 0..3; any other value wraps, so 5
            // becomes 1.
            long rot = SimCommands.rotatable(def) ? G.I(b.get("rot", 0L)) & 3 : 0L;
            GdArray p = G.A(b["pos"]);
            Vec2i cell = new Vec2i(G.I(p[0]), G.I(p[1]));
            Vec2i size = SimCommands.rot_size(def, rot);
            // Instances that fall off the map or overlap cells already taken are skipped without
            // any message, so an earlier entry in the list wins.
            if (!footprint_ok(w, cell, size) || !w._cells_free(cell, size)) continue;
            w.place_building(owner, t, cell, true, false, false, rot);
        }
    }

    /// <summary>
    /// Who owns a map-auth instance: `neutral: true` → the no-player owner (252);
    /// otherwise its `team` value taken as a player slot, or else the first player whose
    /// team is its `player` value; -1 when neither names a live player.
    /// </summary>
    public static long owner_of(SimWorld w, GdDict bd)
    {
        if (G.B(bd.get("neutral", false))) return 252L;
        if (bd.has("team"))
        {
            long ti = G.I(bd["team"]);
            // An out-of-range `team` returns -1 here, even when `player` is also set.
            return ti < 0 || ti >= w.players.Count ? -1L : ti;
        }
        if (bd.has("player"))
        {
            long pi = G.I(bd["player"]);
            // The first player in list order whose team matches takes ownership.
            for (int i = 0; i < w.players.Count; i++) if (w.players[i].team == pi) return w.players[i].slot;
        }
        return -1L;
    }

    static bool footprint_ok(SimWorld w, Vec2i cell, Vec2i size)
    {
        return cell.x >= 0 && cell.y >= 0 && cell.x + size.x <= w.map.width && cell.y + size.y <= w.map.height;
    }
}
