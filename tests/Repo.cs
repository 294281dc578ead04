using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using Quavira.Sim.Sim;
using Xunit;

/// The checkout's folders and the shipped data.
static class Repo
{
    public static readonly string Root = Find();
    public static string DataDir => Path.Combine(Root, "002_QuaviraClient", "data");
    static GameData _data;
    public static GameData Data => _data ??= GameData.load_dir(DataDir);

    /// The folder above this source file's folder (the build records the file's path).
    static string Find([System.Runtime.CompilerServices.CallerFilePath] string self = "") =>
        Path.GetDirectoryName(Path.GetDirectoryName(self));
}

/// Match setups as a lobby hands them to the host, and worlds built from them.
static class Match
{
    /// A two-player "1v1" on the shipped map.
    public static GdDict Setup(long seed = 5) => new()
    {
        ["mode"] = "1v1", ["map"] = "schussfeld", ["seed"] = seed,
        ["players"] = GdArray.Of(
            new GdDict { ["slot"] = 0L, ["team"] = 0L, ["house"] = ait.akl.Uc() },
            new GdDict { ["slot"] = 1L, ["team"] = 1L, ["house"] = ait.akl.UD() }),
    };

    public static SimWorld World(GdDict setup = null)
    {
        var (w, err) = LockstepSetup.build_world(Repo.Data, setup ?? Setup());
        Assert.Equal("", err);
        return w;
    }
}
