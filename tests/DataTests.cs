/*
 * Checks loading of the shipped data directory, map building and seeded generation, the lobby's
 * map lists, lobby resource overrides and custom map registration. The hash test copies every JSON
 * file to a temporary tree with CRLF line ends and expects the same data_hash as the original.
 * load_with swaps in a loader function, so single files can be replaced with broken or empty text
 * while the rest come from disk.
 */
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using Quavira.Sim.Sim;
using Xunit;

public class DataTests
{
    [Fact]
    public void GameData_loads_the_shipped_data_with_a_line_end_free_hash()
    {
        GameData d = GameData.load_dir(Repo.DataDir);
        Assert.True(d.is_valid(), string.Join("; ", d.errors));
        Assert.Contains("schussfeld", d.maps.Keys());
        // The loot type's id must be the last index in type_keys.
        Assert.Equal(d.type_keys.Count - 1, d.type_id(GameData.LOOT_TYPE));

        // A GUID-named folder keeps parallel or repeated runs from sharing a directory.
        string crlf = Path.Combine(Path.GetTempPath(), "quavira-crlf-" + Guid.NewGuid().ToString("N"));
        foreach (string f in Directory.GetFiles(Repo.DataDir, "*.json", SearchOption.AllDirectories))
        {
            string to = Path.Combine(crlf, Path.GetRelativePath(Repo.DataDir, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            // Converting CRLF to LF first and then every LF to CRLF gives single CRLFs even for
            // files that already had them.
            File.WriteAllText(to, File.ReadAllText(f).Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }
        // The finally block removes the temporary tree even when the hash assertion fails.
        try { Assert.Equal(d.data_hash, GameData.load_dir(crlf).data_hash); }
        finally { Directory.Delete(crlf, true); }

        // Only units.json is replaced, with text whose third line has two values without a
        // separator; every other file is read from disk.
        GameData bad = GameData.load_with(rel => rel == "units.json" ? "{\n\"units\": {\n\"a\": 1 2\n}}" : File.ReadAllText(Path.Combine(Repo.DataDir, rel)), []);
        Assert.False(bad.is_valid());
        Assert.StartsWith("units.json: line 3: ", Assert.Single(bad.errors));
        // A loader that returns empty text for every file must report the missing rules.json among
        // its errors.
        Assert.Contains("missing rules.json", GameData.load_with(rel => "", []).errors);
    }

    [Fact]
    public void MapData_build_keeps_the_shipped_starts_in_bounds()
    {
        MapData m = MapData.build(Repo.Data.maps.GetDict("schussfeld"), Repo.Data);
        Assert.Equal(2, m.starts.Count);
        foreach (var kv in m.starts)
        {
            var s = (Vec2i)kv.Value;
            // Both the start cell and the cell offset by (3, 3) from it must lie inside the map.
            Assert.True(m.in_bounds(s) && m.in_bounds(s + new Vec2i(3, 3)));
        }
    }

    [Fact]
    public void MapGenerator_gives_the_same_map_for_the_same_seed()
    {
        // The template, size and player list are fixed, so only the seed varies between calls.
        GdDict Gen(long seed) => MapGenerator.Generate(Repo.Data, "grauforst", "small", seed, [1, 1]);
        GdDict map = Gen(7);
        // Comparing the encoded bytes checks the whole nested map dictionary, not just its
        // top-level keys.
        Assert.Equal(VariantCodec.Encode(map), VariantCodec.Encode(Gen(7)));
        Assert.NotEqual(VariantCodec.Encode(map), VariantCodec.Encode(Gen(8)));
        MapData m = MapData.build(map, Repo.Data);
        Assert.Equal(2, m.starts.Count);
        Assert.All(m.starts, kv => Assert.True(m.in_bounds((Vec2i)kv.Value)));
    }

    [Fact]
    public void The_lobby_lists_the_shipped_maps_for_their_player_counts()
    {
        // Equality here is order-sensitive, so the lobby's listing order is part of what is
        // tested.
        Assert.Equal(["schussfeld", "frostwacht", "hain", "kornfeld"], MatchMode.skirmish_maps(Repo.Data, 2));
        Assert.Equal(["vierfeld"], MatchMode.skirmish_maps(Repo.Data, 4));
    }

    [Fact]
    public void A_lobby_resource_setting_reaches_the_nodes_of_a_fixed_map()
    {
        GdDict s = Match.Setup();
        s["map"] = "kornfeld";
        s["map_resources"] = new GdDict { ["food"] = new GdDict { [Keys.AMOUNT] = 300L } };
        // Selects nodes whose value under ait.akl.Bh() is food; the override must set each of
        // these to 300.
        var food = Match.World(s).nodes.Values().Cast<GdDict>().Where(n => G.S(n[ait.akl.Bh()]) == "food").ToList();
        Assert.NotEmpty(food);
        Assert.All(food, n => Assert.Equal(300L, n[Keys.AMOUNT]));
    }

    [Fact]
    public void A_generated_map_id_gives_a_1v1_on_a_map_that_passes_its_own_evaluation()
    {
        // World events stay off: they read a site's kind under a name no site carries with the
        // placeholder pool (README, SimWorldEvents.cs:59).
        GameData data = GameData.load_dir(Repo.DataDir);
        data.world_events[Strs.t51dec8e027254be3b77eec12226cec66()] = false;
        // The id joins ait.akl.h() with the same template, size and seed 7 that Gen passes to
        // Generate.
        string id = ait.akl.h() + ":grauforst:small:7";
        GdDict setup = Match.Setup();
        setup["map"] = id;
        // build_world returns an error string beside the world; an empty string means it
        // succeeded.
        var (w, err) = LockstepSetup.build_world(data, setup);
        Assert.Equal("", err);
        for (int i = 0; i < 10; i++) w.step();
        // The map definition is resolved from the same id, and Validate with 2 players returns an
        // empty string on a pass.
        Assert.Equal("", MapGenerator.Validate(data, data.map_def(id), 2));
        Assert.NotEmpty(w.nodes.Values());
        Assert.All(w.nodes.Values().Cast<GdDict>(), n => Assert.True(G.I(n[Keys.AMOUNT]) > 0 && G.S(n[ait.akl.Et()]) != ""));
    }

    [Fact]
    public void CustomMaps_register_takes_a_valid_map_and_refuses_a_bad_id()
    {
        GameData d = GameData.load_dir(Repo.DataDir);
        // The rename relies on the exact spacing of the map_id entry in the shipped file; if that
        // spacing differs, the text stays unchanged.
        string text = File.ReadAllText(Path.Combine(Repo.DataDir, "maps", "schussfeld.json")).Replace("\"map_id\": \"schussfeld\"", "\"map_id\": \"my_field\"");
        Assert.Empty(CustomMaps.Validate(text, d));
        Assert.Equal("ok", CustomMaps.Register(d, text));
        Assert.True(d.maps.Has("my_field"));
        // The third argument lists reserved ids, and since my_field is listed, registering it is
        // refused.
        Assert.Equal("map id 'my_field' reserved", CustomMaps.Register(d, text, ["my_field"]));
        // The uppercase letters and the space both fall outside the allowed id characters.
        Assert.Equal("map_id must be 1-32 chars of [a-z0-9_]", CustomMaps.Register(d, text.Replace("my_field", "My Field")));
        // A width of 16 is below the lower bound of 32.
        Assert.Equal("map sides must be 32..320", CustomMaps.Register(d, text.Replace("\"map_width\": 64", "\"map_width\": 16")));
    }
}
