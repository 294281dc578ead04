// Names SimClimb imports from the scenario namespace: the building def's wall garrison table and
// the siege config's mangonel bonus against walls.
namespace Quavira.Sim.Scenario
{
    public static class CatB
    {
        public const string wall_garrison = "wall_garrison";
    }

    public static class S
    {
        public const string OR_MANG_WALL_BONUS = "or_mang_wall_bonus";
    }
}
