/*
 * Checks the ported grid pathfinder, the comparator-driven and mixed-type sorts, and the string
 * scrambler's round trip. Grid builds an open board with diagonal moves off, so every path step is
 * orthogonal.
 */
using Quavira.Sim.Godot;
using Xunit;

public class GodotPortTests
{
    static AStarGrid2D Grid(int w, int h)
    {
        var g = new AStarGrid2D { region = new Rect2i(0, 0, w, h), diagonal_mode = AStarGrid2D.DIAGONAL_MODE_NEVER };
        // update must follow setting the region, before any cell is made solid or any path is
        // queried.
        g.update();
        return g;
    }

    [Fact]
    public void AStarGrid2D_goes_around_a_wall_and_not_into_a_closed_pocket()
    {
        var g = Grid(8, 8);
        // Column 4 is solid from row 0 to 6, which leaves row 7 as the only way across.
        for (int y = 0; y < 7; y++) g.set_point_solid(new Vec2i(4, y));
        List<Vec2i> path = g.get_id_path(new Vec2i(1, 1), new Vec2i(6, 1));
        Assert.Equal(new Vec2i(1, 1), path[0]);
        Assert.Equal(new Vec2i(6, 1), path[^1]);
        Assert.Contains(new Vec2i(4, 7), path);
        Assert.DoesNotContain(path, c => g.is_point_solid(c));
        // Shortest: down to row 7, across, back up: 6 + 5 + 6 steps.
        Assert.Equal(18, path.Count);
        // With diagonals off, consecutive cells must differ by exactly one step in x or y.
        for (int i = 1; i < path.Count; i++) Assert.Equal(1, Math.Abs(path[i].ix - path[i - 1].ix) + Math.Abs(path[i].iy - path[i - 1].iy));

        var pocket = Grid(8, 8);
        // The four solid cells enclose (6, 4) on every orthogonal side.
        foreach (var c in new[] { (5, 4), (7, 4), (6, 3), (6, 5) }) pocket.set_point_solid(new Vec2i(c.Item1, c.Item2));
        Assert.Empty(pocket.get_id_path(new Vec2i(0, 0), new Vec2i(6, 4)));
        // A partial path ends at the reachable cell closest to the target.
        var partial = pocket.get_id_path(new Vec2i(0, 0), new Vec2i(6, 4), true);
        Assert.True(Math.Abs(partial[^1].ix - 6) + Math.Abs(partial[^1].iy - 4) <= 2);
    }

    [Fact]
    public void SortCustom_orders_as_its_comparator_says()
    {
        // Because 41 is prime, i * 37 mod 41 gives 40 distinct values in scrambled order.
        var items = Enumerable.Range(0, 40).Select(i => (long)((i * 37) % 41)).ToList();
        // The comparator returns true when a should come first, so a > b sorts in descending
        // order.
        GodotSort.SortCustom(items, (a, b) => a > b);
        Assert.Equal(items.OrderByDescending(x => x).ToList(), items);
        var mixed = GdArray.Of("b", 2L, 1.5, "a", true);
        GodotSort.Sort(mixed);
        // Booleans sort first, then numbers by value across float and int, then strings.
        Assert.True(Variant.Eq(GdArray.Of(true, 1.5, 2L, "a", "b"), mixed));
    }

    [Fact]
    public void Scrambler_decodes_what_it_encodes()
    {
        // ASCII chars are masked, others kept; a copy of the encoding decodes from its prefix char.
        string s = "Wall tower ü", e = Obfuscation.Scrambler.Encode(s, 7);
        Assert.NotEqual(s, e);
        Assert.Equal(s, Obfuscation.Scrambler.Decode(e));
        // A separately built equal string must decode the same way, so decoding depends only on
        // the characters.
        Assert.Equal(s, Obfuscation.Scrambler.Decode(new string(e.ToCharArray())));
    }
}
