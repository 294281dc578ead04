using Quavira.Sim.Godot;
using Xunit;
using Xunit.Abstractions;
public class Scratch4Tests
{
    readonly ITestOutputHelper o;
    public Scratch4Tests(ITestOutputHelper o) { this.o = o; }
    [Fact]
    public void Probe()
    {
        var t = new VersusMatchTests();
        foreach (var m in typeof(VersusMatchTests).GetMethods().Where(m => m.GetCustomAttributes(typeof(FactAttribute), false).Length > 0))
        {
            m.Invoke(t, null);
            o.WriteLine($"{m.Name}: Empty={GdDict.Empty.Count} {Variant.Str(GdDict.Empty)} EmptyArr={GdArray.Empty.Count}");
        }
    }
}
