using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Godot;
using Quavira.Client;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using Xunit;
using GArray = Godot.Collections.Array;
using GDict = Godot.Collections.Dictionary;
using Vector2 = Godot.Vector2;
using Vector3 = Godot.Vector3;
using Color = Godot.Color;

/// The client classes on the engine stand-in, called the way the Godot game calls them. One
/// collection, so its tests run one at a time over the one shared SimBridge.Data().
[Collection("SimBridge")]
public class ClientTests
{
    // res:// is the client's project folder wherever the tests run from.
    static ClientTests() => Environment.SetEnvironmentVariable("GODOT_PROJECT_DIR", Path.Combine(Repo.Root, "002_QuaviraClient"));

    /// Match.Setup as the lobby's GDScript hands it over: a Godot dictionary.
    static GDict Lobby() => SimBridge.ToGodot(Match.Setup()).AsGodotDictionary();

    /// <summary>
    /// A command dictionary holding only the kind, under the key from ait.akl.Ia(); the move
    /// command below adds its other fields under further ait.akl keys.
    /// </summary>
    static GDict Cmd(string kind) => new() { [ait.akl.Ia()] = kind };

    /// <summary>
    /// Each call creates a new, uniquely named folder under the system temp path; the tests that
    /// use one delete it at their end.
    /// </summary>
    static string TempDir() => Directory.CreateTempSubdirectory("quavira-client-").FullName;

    [Fact]
    public void CsSim_sets_up_from_a_lobby_dictionary_takes_commands_steps_snapshots_saves_and_ends()
    {
        var sim = new CsSim();
        // Before any setup there is no world, so even a valid command is refused with "no_world".
        Assert.Equal("no_world", sim.queue_raw(0, Cmd("stop")));
        GDict bad = Lobby();
        bad["map"] = "nowhere";
        // setup returns "" on success and error text otherwise; a lobby with an unknown map fails
        // and leaves no world behind.
        Assert.NotEqual("", sim.setup(bad));
        Assert.False(sim.has_world());
        Assert.Equal("", sim.setup(Lobby()));
        Assert.True(SimBridge.Data().is_valid());

        // Wire commands are checked: an unknown kind is refused with its code, a known one queued.
        Assert.Equal(ait.akl.Mu(), sim.queue_raw(0, Cmd("fly")));
        Assert.Equal("", sim.queue_raw(0, Cmd("crown")));
        // "units/0/..." addresses the first unit by list position, while "#<id>/..." addresses a
        // unit by its id; both forms are used below for the same unit.
        long id = sim.get_value("units/0/id").AsInt64();
        Vector2 from = sim.get_value($"#{id}/pos").AsVector2(), to = new(40, 60);
        GDict move = Cmd("move");
        // The unit id list, the target's X and Y and two further settings go under their own
        // ait.akl keys.
        move[ait.akl.kj()] = new GArray { id };
        move[ait.akl.bx()] = to.X;
        move[ait.akl.gn()] = to.Y;
        move[ait.akl.Mg()] = "loose";
        move[ait.akl.mr()] = false;
        sim.queue_command(0, move);
        // Forty steps bring the tick to 40, which the snapshot check below relies on.
        for (int i = 0; i < 40; i++) sim.step();

        // The decoded snapshot uses sim-side types: ids as List<int> and positions as List<Vec2>,
        // matched by index, so the unit's position sits at the index of its id.
        GdDict snap = Protocol.decode_snapshot(sim.snapshot_for(0));
        Assert.Equal(40L, snap["tick"]);
        var at = ((List<Vec2>)snap["pos"])[((List<int>)snap["ids"]).IndexOf((int)id)];
        // The unit must end at least 5 units closer to the target than it started; for example, a
        // start 50 away must end under 45 away.
        Assert.True(new Vector2(at.fx, at.fy).DistanceTo(to) < from.DistanceTo(to) - 5);
        Assert.NotEmpty(sim.take_events());
        // take_events drains the queue, so a second call right after gives nothing.
        Assert.Empty(sim.take_events());

        byte[] saved = sim.save_state();
        string hash = sim.state_hash();
        // The extra step moves the world past the save, so the load below has something to undo.
        sim.step();
        Assert.Equal("", sim.load_state(saved));
        Assert.Equal((40L, hash), (sim.tick(), sim.state_hash()));
        // Bytes that are not a save are refused with a message, and the world stays exactly as it
        // was, as the unchanged hash shows.
        Assert.NotEqual("", sim.load_state([1, 2, 3]));
        Assert.Equal(hash, sim.state_hash());

        // Player slot 1 surrenders, so team 0 (the other side) is named the winner.
        sim.queue_command(1, Cmd(Quavira.Sim.Sim.E.surrender));
        sim.step();
        Assert.True(sim.finished());
        GDict end = sim.end_info();
        Assert.Equal((0L, "surrender"), (end["winner_team"].AsInt64(), end["reason"].AsString()));
    }

    /// <summary>
    /// Picks the host outputs whose "k" field equals k; each output arrives as a Godot dictionary
    /// inside the polled array.
    /// </summary>
    static List<GDict> Kind(GArray outs, string k) => outs.Select(o => o.AsGodotDictionary()).Where(d => d["k"].AsString() == k).ToList();

    [Fact]
    public void LocalSimHost_pumps_frames_into_tick_hash_and_end_outputs_and_predicts_local_commands()
    {
        // A map with resource nodes, whose amounts the hash parts take in.
        GDict lobby = Lobby();
        lobby["map"] = "kornfeld";
        var host = new LocalSimHost();
        // start returns "" on success; this host runs without prediction.
        Assert.Equal("", host.start(lobby, 0, 0, 5, false, false));
        var frames = new GArray();
        for (int i = 0; i < 10; i++) frames.Add(new GArray());
        // Ten empty frames starting at tick 1, so confirmed input covers ticks 1 to 10.
        host.push_frames(1, frames, []);
        // Without prediction the world steps only up to the tick on display.
        host.set_display(6);
        host.pump();
        Assert.Equal(6, host.confirmed_tick());
        host.set_display(10);
        host.pump();
        GArray outs = host.poll();
        // A fresh CsSim with the same lobby, stepped ten times with no commands, gives the
        // reference hash the host's world must match.
        var sim = new CsSim();
        sim.setup(lobby);
        for (int i = 0; i < 10; i++) sim.step();
        // Hash outputs appear at ticks 5 and 10 in this run.
        Assert.Equal([5L, 10L], Kind(outs, "hash").Select(d => d["t"].AsInt64()));
        Assert.Equal(sim.state_hash(), Kind(outs, "hash")[1]["h"].AsString());
        Assert.NotEmpty(sim.World.nodes);
        GdDict parts = Quavira.Sim.Sim.LockstepDiag.parts(sim.World);
        GDict sent = Kind(outs, "hash")[1]["parts"].AsGodotDictionary();
        Assert.Contains("Nodes", parts.Keys());
        // Every diagnostic part the sim computes must come through in the host's hash output under
        // the same name with the same string value.
        Assert.Equal(parts.Values(), parts.Keys().Select(k => (object)sent[(string)k].AsString()));
        // One tick output per pump, each carrying the snapshot of the tick reached: 6, then 10.
        Assert.Equal([6L, 10L], Kind(outs, "tick").Select(d => d["snap"].AsGodotDictionary()["tick"].AsInt64()));

        // Frame 11 holds one entry: the player slot 1, followed by that player's command.
        host.push_frames(11, [new GArray { new GArray { 1, Cmd(Quavira.Sim.Sim.E.surrender) } }], []);
        host.set_display(11);
        host.pump();
        // The surrender ends the match within this pump, and exactly one end output is produced.
        GDict end = Assert.Single(Kind(host.poll(), "end"));
        Assert.Equal(0L, end["info"].AsGodotDictionary()["winner_team"].AsInt64());
        Assert.True(host.is_ended());

        // With prediction the world is played ahead of the confirmed frames, local commands folded in.
        var pred = new LocalSimHost();
        Assert.Equal("", pred.start(Lobby(), 0, 0, 5, true, false));
        // The local crown command is folded into the predicted world while no confirmed frames
        // have arrived.
        pred.push_local(1, 1, [Cmd("crown")]);
        pred.set_display(5);
        pred.pump();
        // No frames were pushed, so confirmed stays at 0 while the predicted world has been played
        // ahead to the displayed tick 5.
        Assert.Equal((0L, 5L), (pred.confirmed_tick(), pred.shown_tick()));
        Assert.Equal(5L, Assert.Single(Kind(pred.poll(), "tick"))["snap"].AsGodotDictionary()["tick"].AsInt64());
    }

    [Fact]
    public void LocalSimHost_delivers_each_event_once_to_its_own_player_with_and_without_prediction()
    {
        // Player 1 surrenders at tick 61; player 0's share of the events is what its own world emits
        // to slot 0, team 0 or everyone (team 1's score rows at tick 50 stay private).
        const int T = 61;
        // A reference world stepped tick by tick alongside the frames gives the events player 0
        // should receive.
        var w = Match.World();
        var frames = new GArray();
        var mine = new List<string>();
        // Turns every message into the same string form by taking it through the Godot round trip,
        // so host events and reference events compare alike.
        string Text(object m) => Quavira.Sim.Godot.Variant.Str(SimBridge.ToSim(SimBridge.ToGodot(m)));
        GDict surrender = Cmd(Quavira.Sim.Sim.E.surrender);
        for (int t = 1; t <= T; t++)
        {
            frames.Add(t < T ? new GArray() : new GArray { new GArray { 1, surrender } });
            // The reference world gets the surrender before its tick-61 step, matching frame 61 in
            // the host's input.
            if (t == T) w.queue_command(1, (GdDict)SimBridge.ToSim(surrender));
            w.step();
            foreach (GdDict e in w.take_events())
                if ((long)e["slot"] == 0 || ((long)e["slot"] == -1 && (long)e["team"] != 1)) mine.Add(Text(e["msg"]));
        }
        Assert.True(w.finished);
        // Polls every 2 ms and fails the test if the condition is still false after 20 seconds.
        void Wait(Func<bool> done) { for (var sw = System.Diagnostics.Stopwatch.StartNew(); !done(); Thread.Sleep(2)) Assert.True(sw.ElapsedMilliseconds < 20000); }
        foreach (bool predict in new[] { false, true })
        {
            var host = new LocalSimHost();
            Assert.Equal("", host.start(Lobby(), 0, 0, 5, predict));
            // With prediction the host plays ahead to tick 60 before the confirmed frames arrive.
            host.set_display(predict ? T - 1 : T);
            // Waiting here makes the predicted play-ahead happen before the confirmed frames
            // arrive, so those frames must reconcile with events already emitted.
            if (predict) Wait(() => host.shown_tick() == T - 1);
            host.push_frames(1, frames, []);
            // Both runs wait for the end, and the host is closed before polling so all of its
            // outputs are collected.
            Wait(host.is_ended);
            host.close();
            var got = Kind(host.poll(), "tick").SelectMany(d => d["evs"].AsGodotArray()).Select(m => Text(SimBridge.ToSim(m)));
            // Sorted comparison ignores delivery order but not count, so an event missing or
            // delivered twice fails the test.
            Assert.Equal(mine.Order(), got.Order());
        }
    }

    [Fact]
    public void SimFacade_and_SimObj_get_set_and_call_by_path()
    {
        var sim = new CsSim();
        sim.setup(Lobby());
        long id = sim.get_value("units/0/id").AsInt64();
        // set_value returns true once the path resolves and the field is written; writes go
        // through the id form and are read back through the list form.
        Assert.True(sim.set_value($"#{id}/base_speed", 5));
        Assert.Equal(5.0, sim.get_value("units/0/base_speed").AsDouble());
        // An unknown root in the path gives false rather than throwing.
        Assert.False(sim.set_value("nowhere/base_speed", 5));
        // A field of a struct member lands in the sim, not in a boxed copy.
        Assert.True(sim.set_value($"#{id}/path_goal/fx", 12.5));
        // The value written through path_goal/fx reads back through path_goal/x.
        Assert.Equal(12.5, sim.get_value("units/0/path_goal/x").AsDouble());
        Assert.Equal(1L, sim.call_sim("owner_team", [1]).AsInt64());
        Assert.Equal(0L, sim.call_sim("nav_team", [$"#{id}"]).AsInt64());

        // The world object gives the same path access as the facade; a write through setp shows up
        // in sim.get_value.
        var w = (SimObj)sim.world();
        Assert.True(w.setp("units/0/hp", 9));
        Assert.Equal(9.0, sim.get_value($"#{id}/hp").AsDouble());
        Assert.Equal(id, w.p("units/0/id").AsInt64());
        // Get is Godot's property read, which here yields the same tick rate as the facade.
        Assert.Equal(sim.tick_rate(), w.Get("tick_rate").AsInt64());
        Assert.Equal(1L, w.m("owner_team", [1]).AsInt64());
        var unit = (SimObj)w.p_obj("units/0");
        Assert.True(unit.is_a("SimEntity"));
        // Setting a field the object lacks returns false.
        Assert.False(unit._Set("no_such_field", 1));
    }

    [Fact]
    public void MapRegistryBridge_registers_and_unregisters_custom_maps_but_not_built_in_ones()
    {
        // The map registry belongs to the shared SimBridge.Data(), so anything registered here is
        // visible to the other tests until it is unregistered.
        var maps = SimBridge.Data().maps;
        var reg = new MapRegistryBridge();
        string text = File.ReadAllText(Path.Combine(Repo.DataDir, "maps", "schussfeld.json"));
        // A built-in map id is refused with a message, even though the file itself is valid.
        Assert.Equal("map id 'schussfeld' reserved", reg.Register(text));
        // The same file under a new map_id is accepted and answers "ok".
        Assert.Equal("ok", reg.Register(text.Replace("\"map_id\": \"schussfeld\"", "\"map_id\": \"bridge_field\"")));
        Assert.True(maps.Has("bridge_field"));
        // Unregistering a built-in id leaves it in place, while the custom map is removed, so
        // later tests start from the built-in set.
        reg.Unregister("schussfeld");
        reg.Unregister("bridge_field");
        Assert.True(maps.Has("schussfeld"));
        Assert.False(maps.Has("bridge_field"));
    }

    [Fact]
    public void SimApiGen_writes_the_api_mirror_and_reports_files_changed_or_missing()
    {
        string dir = TempDir();
        var gen = new SimApiGen();
        // generate returns the number of files written: one per API type.
        Assert.Equal(SimApiGen.ApiTypes().Count, gen.generate(dir));
        Assert.Empty(gen.stale(dir));
        File.AppendAllText(Path.Combine(dir, "sim_world.gd"), "# edited\n");
        File.Delete(Path.Combine(dir, "cs_game_data.gd"));
        // stale lists both the edited file and the deleted one; the names are sorted before
        // comparing.
        Assert.Equal(["cs_game_data.gd", "sim_world.gd"], gen.stale(dir).Select(v => v.AsString()).Order());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void LodSplit_buckets_rows_by_squared_camera_distance()
    {
        // Three 20-float rows whose translation (floats 3, 7, 11) is 5, 15 and 30 from the camera.
        var rows = new float[60];
        float[] dist = [5, 15, 30];
        // Float 0 of each row is its marker (1, 2 or 3). Translation (1+d, 2, 3) lies exactly d
        // from the camera at (1, 2, 3), all along X.
        for (int i = 0; i < 3; i++) { rows[i * 20] = i + 1; rows[i * 20 + 3] = 1 + dist[i]; rows[i * 20 + 7] = 2; rows[i * 20 + 11] = 3; }
        // Squared distances 25, 225 and 900 against the limits 100 and 400: 25 < 100 gives level
        // 0, 225 < 400 gives level 1, and 900 falls into the last level.
        GArray levels = new LodSplit().split(rows, 4, new Vector3(1, 2, 3), [100, 400], 3);
        // Each level holds exactly one 20-float row, and its marker shows which row went where.
        Assert.Equal([1f, 2f, 3f], levels.Select(l => Assert.Single(l.AsFloat32Array().Chunk(20))[0]));
    }

    /// <summary>
    /// One triangle-list surface. The array has 13 slots, one per Mesh.ArrayType entry, and every
    /// normal points up.
    /// </summary>
    static ArrayMesh Surface(Vector3[] v, int[] idx)
    {
        var a = new GArray();
        // Slots left unset stay null, which Godot reads as absent arrays.
        a.Resize(13);
        a[(int)Godot.Mesh.ArrayType.Vertex] = v;
        a[(int)Godot.Mesh.ArrayType.Normal] = v.Select(_ => new Vector3(0, 1, 0)).ToArray();
        a[(int)Godot.Mesh.ArrayType.Index] = idx;
        var m = new ArrayMesh();
        m.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, a);
        return m;
    }

    [Fact]
    public void MeshMerge_merges_meshes_at_their_offsets_and_fix_winding_flips_reversed_triangles()
    {
        Vector3[] tri = [new(0, 0, 0), new(1, 0, 0), new(0, 0, 1)];
        var mm = new MeshMerge();
        // The second mesh has the reversed index order 0, 2, 1; the offsets are 10 on X for the
        // first mesh and 5 on Z for the second.
        ArrayMesh merged = mm.merge([Surface(tri, [0, 1, 2]), Surface(tri, [0, 2, 1])], [new(10, 0, 0), new(0, 0, 5)]);
        Assert.Equal(1, merged.GetSurfaceCount());
        GArray a = merged.SurfaceGetArrays(0);
        // Vertices are copied in input order, each moved by its own mesh's offset.
        Assert.Equal(tri.Select(v => v + new Vector3(10, 0, 0)).Concat(tri.Select(v => v + new Vector3(0, 0, 5))), a[0].AsVector3Array());
        // The second mesh's indices 0, 2, 1 are shifted by the first mesh's 3 vertices to 3, 5, 4,
        // keeping their order.
        Assert.Equal([0, 1, 2, 3, 5, 4], a[(int)Godot.Mesh.ArrayType.Index].AsInt32Array());
        // Each vertex carries its mesh's offset in CUSTOM3 as four half floats.
        byte[] pivot = a[9].AsByteArray();
        Assert.Equal((Half)10, BitConverter.ToHalf(pivot, 0));
        // Vertex 3, the first vertex of the second mesh, starts at byte 24; its Z half is 4 bytes
        // further in and holds 5.
        Assert.Equal((Half)5, BitConverter.ToHalf(pivot, 3 * 8 + 4));
        // Parsed as (format >> 22) & 7: the CUSTOM3 format bits start at 13 + 9, and 3 there is
        // Godot's RGBA half-float custom format.
        Assert.Equal(3L, (long)merged.SurfaceGetFormat(0) >> 13 + 9 & 7);
        // An object that is not a mesh gives null instead of a merged mesh.
        Assert.Null(mm.merge([new GodotObject()], []));

        // With the normals up, (0,0,0) (0,0,1) (1,0,0) winds the wrong way round.
        ArrayMesh m = Surface(tri, [0, 1, 2, 0, 2, 1]);
        m.SurfaceSetName(0, "grass");
        // Only the second triangle is reversed, so fix_winding reports one flip.
        Assert.Equal(1, mm.fix_winding(m));
        Assert.Equal([0, 1, 2, 0, 1, 2], m.SurfaceGetArrays(0)[(int)Godot.Mesh.ArrayType.Index].AsInt32Array());
        // The surface keeps its name when it is rebuilt.
        Assert.Equal("grass", m.SurfaceGetName(0));
        // A second pass finds nothing left to flip.
        Assert.Equal(0, mm.fix_winding(m));
    }

    /// What UnitCore asks of the game's unit renderer: every motion figure draws into one batch.
    class Renderer : GodotObject
    {
        /// <summary>
        /// The batch index that every figure gets; set to the one add_batch returned, so all units
        /// land in that MultiMesh.
        /// </summary>
        public int batch;
        public int motion_batch_index(int type, int variant, int armour, int lod, int body) => batch;
        public double bridge_floor(Vector2I cell) => 0;
    }

    [Fact]
    public void UnitCore_applies_a_snapshot_and_writes_the_units_into_its_batch_buffer()
    {
        var uc = new UnitCore();
        // One unit type, with one entry in each per-type array.
        uc.setup_types(new GDict
        {
            ["kind"] = new[] { 0 }, ["period"] = new[] { 1.0 }, ["strike"] = new[] { 0.5 }, ["size"] = new[] { 1.0 },
            ["ranged"] = new byte[1], ["shield"] = new byte[1], ["soldier"] = new byte[] { 1 }, ["gate_hold"] = new byte[1],
            ["motion"] = new byte[] { 1 }, ["special"] = new byte[1], ["boss"] = new byte[1],
            ["info"] = new int[1], ["style"] = new int[1], ["bodies"] = new[] { 1 }, ["lods"] = new[] { 1 }, ["unit_idx"] = new int[1],
            ["variants"] = new GArray { new[] { 1 } }, ["bar_w"] = new[] { 1.0 }, ["bar_winter_h"] = new double[1], ["bar_mid_h"] = new double[1],
            ["choir"] = new GArray(), ["special_types"] = new[] { -1, -1, -1, -1 }, ["bones"] = new int[8],
        });
        uc.setup_owners([0], [new Color(1, 0, 0, 1)], [new Color(1, 0, 0, 1)], [], 0);
        var mm = new MultiMesh();
        int b = uc.add_batch(mm);
        uc.set_renderer(new Renderer { batch = b });
        GDict Snap(long tick, float x) => new()
        {
            ["tick"] = tick, ["count"] = 2, ["ids"] = new[] { 7, 8 }, ["types"] = new byte[2], ["owners"] = new byte[2],
            ["pos"] = new[] { new Vector2(x, 6), new Vector2(9, 3) }, ["facing"] = new float[2], ["hp"] = new byte[] { 255, 128 },
            ["state"] = new byte[2], ["extra"] = new byte[2],
        };
        // The first apply of tick 10 is taken; applying the same tick again returns false.
        Assert.True(uc.apply(Snap(10, 5), 10, 1));
        Assert.False(uc.apply(Snap(10, 5), 10, 1));
        Assert.Equal(2, uc.count());

        uc.begin_frame(10, 10, 1000, 1_000_000, 1, new Vector3(0, 20, 0), new Godot.Rect2(0, 0, 100, 100), true, new Vector2(1e4f, 4e4f), 0, false, false, [], 10);
        Assert.Empty(uc.motion_frame(0.016, 0.5, 100, [], [], []));
        // flush writes the two units' rows into the batch and returns how many it wrote.
        Assert.Equal(2, uc.flush(b));
        float[] buf = RenderingServer.MultimeshGetBuffer(mm.GetRid());
        // The first 40 floats are the two 20-float rows; they are compared sorted, so only the
        // content is checked, not which unit comes first.
        Assert.Equal(uc.batch_slot(b, 7).Concat(uc.batch_slot(b, 8)).Order(), buf[..40].Order());
        // The translation sits in floats 3 and 11 of a unit's row.
        Assert.Equal((5f, 6f), (uc.batch_slot(b, 7)[3], uc.batch_slot(b, 7)[11]));
        Assert.Equal((9f, 3f), (uc.batch_slot(b, 8)[3], uc.batch_slot(b, 8)[11]));
    }

    /// <summary>
    /// A self-signed root CA, valid from yesterday for 30 days, and a leaf for game.test that it
    /// signs, valid for 10 days. The leaf gets its private key attached so the TLS server below can
    /// present it.
    /// </summary>
    static (X509Certificate2 Root, X509Certificate2 Leaf) Certs()
    {
        var now = DateTimeOffset.UtcNow;
        using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var rootReq = new CertificateRequest("CN=Test Root", rootKey, HashAlgorithmName.SHA256);
        rootReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        X509Certificate2 root = rootReq.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
        using var leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var leafReq = new CertificateRequest("CN=game.test", leafKey, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("game.test");
        leafReq.CertificateExtensions.Add(san.Build());
        X509Certificate2 leaf = leafReq.Create(root, now.AddDays(-1), now.AddDays(10), [1, 2, 3, 4]).CopyWithPrivateKey(leafKey);
        return (root, leaf);
    }

    [Fact]
    public async Task CertPin_verifies_pinned_chains_and_probes_a_tls_server()
    {
        var (root, leaf) = Certs();
        // The chain lists the leaf first, then the root; only the root is passed as the trust
        // anchor.
        string chain = leaf.ExportCertificatePem() + "\n" + root.ExportCertificatePem(), roots = root.ExportCertificatePem();
        var pin = new CertPin();
        string rootPin = pin.spki_of_pem(roots), leafPin = pin.spki_of_pem(leaf.ExportCertificatePem());
        // Text that holds no certificate gives an empty pin rather than an error.
        Assert.Equal("", pin.spki_of_pem("not a certificate"));

        GDict ok = pin.verify_pem(chain, "game.test", [rootPin], roots);
        Assert.True(ok["ok"].AsBool());
        Assert.Equal((an.ca.c(), an.ca.G(), "CN=Test Root"), (ok["code"].AsString(), ok["how"].AsString(), ok["detail"].AsString()));
        // The verdict lists the pins of the whole chain, leaf first.
        Assert.Equal([leafPin, rootPin], ok["spki"].AsGodotArray().Select(v => v.AsString()));
        GDict wrongPin = pin.verify_pem(chain, "game.test", ["AAAA"], roots);
        Assert.Equal((false, an.ca.F(), an.ca.g()), (wrongPin["ok"].AsBool(), wrongPin["code"].AsString(), wrongPin["detail"].AsString()));
        GDict wrongHost = pin.verify_pem(chain, "other.test", [rootPin], roots);
        Assert.Equal((false, an.ca.B()), (wrongHost["ok"].AsBool(), wrongHost["code"].AsString()));
        // Past its validity window the leaf expires, and the verdict names its end date.
        GDict expired = pin.verify_pem(chain, "game.test", [rootPin], roots, new DateTimeOffset(leaf.NotAfter.AddDays(1)).ToUnixTimeSeconds());
        Assert.Equal((false, an.ca.b(), leaf.NotAfter.ToUniversalTime().ToString(an.ca.C())), (expired["ok"].AsBool(), expired["code"].AsString(), expired["detail"].AsString()));

        // Port 0 lets the system pick a free loopback port, which is read back for the probe.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task server = Task.Run(async () =>
        {
            using TcpClient client = await listener.AcceptTcpClientAsync();
            using var ssl = new SslStream(client.GetStream());
            // The server only completes the handshake with the leaf; the probe does the checking.
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = leaf });
        });
        // Before any probe, result is an empty dictionary.
        Assert.Empty(pin.result());
        pin.probe("game.test", ((IPEndPoint)listener.LocalEndpoint).Port, [leafPin], "", 10_000, "127.0.0.1");
        // probe runs in the background, so the test waits up to 20 seconds for done before reading
        // result.
        Assert.True(SpinWait.SpinUntil(pin.done, 20_000));
        GDict probed = pin.result();
        Assert.Equal((true, an.ca.D()), (probed["ok"].AsBool(), probed["how"].AsString()));
        // Awaiting the server task makes a failed handshake on its side fail the test.
        await server.WaitAsync(TimeSpan.FromSeconds(20));
        listener.Stop();
    }

    [Fact]
    public void CrashRecorder_hands_back_unreported_crash_reports_on_Windows_and_nothing_elsewhere()
    {
        string dir = TempDir();
        // A crash report that exists before install, so install has an earlier crash to hand back.
        File.WriteAllText(Path.Combine(dir, "crash_2024-01-02_03-04-05.txt"), "earlier crash");
        var rec = new CrashRecorder();
        rec.note("loading the map");
        var previous = rec.install(dir, "test").ToList();
        if (OperatingSystem.IsWindows())
        {
            Assert.Equal([Path.Combine(dir, "crash_2024-01-02_03-04-05.txt")], previous);
            // On Windows the handed-back report is recorded by file name in reported.txt, so later
            // installs do not report it again.
            Assert.Equal(["crash_2024-01-02_03-04-05.txt"], File.ReadAllLines(Path.Combine(dir, "reported.txt")));
            // The text passed to note appears in the test report that write_test_report writes.
            Assert.Contains("loading the map", File.ReadAllText(rec.write_test_report()));
            rec.uninstall();
        }
        else
        {
            Assert.Empty(previous);
            // Off Windows install reports nothing and writes no reported.txt.
            Assert.False(File.Exists(Path.Combine(dir, "reported.txt")));
        }
        Directory.Delete(dir, true);
    }
}
