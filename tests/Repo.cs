using Quavira.Sim.Shared;

/// The checkout's folders and the shipped data, found from the test binary's location.
static class Repo
{
    public static readonly string Root = Find();
    public static string DataDir => Path.Combine(Root, "002_QuaviraClient", "data");
    static GameData _data;
    public static GameData Data => _data ??= GameData.load_dir(DataDir);

    static string Find()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Quavira.sln"))) dir = dir.Parent;
        return dir.FullName;
    }
}
