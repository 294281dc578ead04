/*
 * Gives each name of the wall-order mode its own nested static class, so a caller writes
 * Cn.ReachN.T and the class suffix shows whether the name is a key or a value. Most members are
 * compile-time const strings. OriginN, Q.OK, SpawnN, TN, X0N, X1N and YN are instead properties
 * that call ait.akl on every read, so they cannot serve as case labels, attribute arguments or
 * initializers of other consts. OrderS takes its numbers from SimUnit.Order, and GarrisonS and
 * HazeS hold long owner ids rather than strings.
 */
namespace Quavira.Sim.Sim;

/// <summary>
/// SimWallOrder's names, one nested class each: *N.T are config, def and record keys, *S.T and
/// the other members values. A stretch is a map sector (or the winter front), so its slot, x0,
/// x1, row and side are the keys the map writes sectors with. The garrison owner is the neutral
/// wall order (252), the haze the chorus (254).
/// </summary>
public static class Cn
{
    public static class AnlangS { public const string T = "anlang"; }
    public static class ArchetypeN { public const string T = "archetype"; }
    public static class ArrowN { public const string T = "arrow"; }
    public static class BreachReachN { public const string T = "breach_reach"; }
    public static class CapN { public const string T = "cap"; }
    public static class CarryN { public const string T = "carry"; }
    public static class CenterN { public const string T = "center"; }
    public static class CheckEveryN { public const string T = "check_every"; }
    public static class ChoirReachN { public const string T = "choir_reach"; }
    public static class ClassesN { public const string T = "classes"; }
    public static class ComposN { public const string T = "compos"; }
    public static class CooldownN { public const string T = "cooldown"; }
    public static class CostN { public const string T = "cost"; }
    public static class CountN { public const string T = "count"; }
    public static class DonateN { public const string T = "donate"; }
    public static class DonatePrestigeN { public const string T = "donate_prestige"; }
    /// <summary>
    /// DonateS carries four members in one class instead of a single T. Each holds a distinct
    /// string, so none of the four ever matches another.
    /// </summary>
    public static class DonateS { public const string D = "donate_d", E = "donate_e", O = "donate_o", U = "donate_u"; }
    public static class EnabledN { public const string T = "enabled"; }
    public static class EngageHpN { public const string T = "engage_hp"; }
    public static class EveryN { public const string T = "every"; }
    public static class ExcludeN { public const string T = "exclude"; }
    public static class FieldsN { public const string T = "fields"; }
    public static class FractionN { public const string T = "fraction"; }
    public static class GainN { public const string T = "gain"; }
    public static class GapN { public const string T = "gap"; }
    /// <summary>
    /// A long like the OrderS values, so it compares with other long ids without a cast. Its 252
    /// and HazeS's 254 are distinct, so one owner is never taken for the other.
    /// </summary>
    public static class GarrisonS { public const long T = 252L; }
    public static class GarrisonT { public const string KIND = "garrison"; }
    public static class GateN { public const string T = "gate"; }
    public static class GatePostsN { public const string T = "gate_posts"; }
    public static class HazeS { public const long T = 254L; }
    public static class HealReachN { public const string T = "heal_reach"; }
    public static class HitN { public const string T = "hit"; }
    public static class HomeAtN { public const string T = "home_at"; }
    public static class IfArrivedWithinN { public const string T = "if_arrived_within"; }
    public static class IfUnannouncedN { public const string T = "if_unannounced"; }
    public static class IntervalN { public const string T = "interval"; }
    public static class LeadReachN { public const string T = "lead_reach"; }
    public static class LeaveN { public const string T = "leave"; }
    /// <summary>
    /// MaxN (a key) and MaxS (a value) hold the same text "max". They are separate constants, so
    /// editing one leaves the other as it was, and the key and the value would then differ.
    /// </summary>
    public static class MaxN { public const string T = "max"; }
    public static class MaxS { public const string T = "max"; }
    public static class MaxStandingN { public const string T = "max_standing"; }
    public static class MemberN { public const string T = "member"; }
    public static class MinN { public const string T = "min"; }
    public static class MusterN { public const string T = "muster"; }
    public static class NameN { public const string T = "name"; }
    /// <summary>
    /// Each member is const and copies a SimUnit.Order constant at compile time, so it can serve as
    /// a case label. The names differ from the ones they alias: HOLD takes IDLE and GATE takes
    /// GARRISON.
    /// </summary>
    public static class OrderS { public const long ATTACK = SimUnit.Order.ATTACK, MOVE = SimUnit.Order.MOVE, HOLD = SimUnit.Order.IDLE, GATE = SimUnit.Order.GARRISON; }
    /// <summary>
    /// A property, not a const: each read calls ait.akl.bl(), so this key cannot be used in a
    /// switch case or a const initializer.
    /// </summary>
    public static class OriginN { public static string T => ait.akl.bl(); }
    public static class OutN { public const string T = "out"; }
    public static class OutpostN { public const string T = "outpost"; }
    public static class OutpostsN { public const string T = "outposts"; }
    public static class PhaseN { public const string T = "phase"; }
    public static class PitchN { public const string T = "pitch"; }
    public static class PostReachN { public const string T = "post_reach"; }
    public static class PosYN { public const string T = "pos_y"; }
    /// <summary>
    /// OK calls the same ait.akl.f() as E.ok, E.none and R._EMPTY, while N is an ordinary const
    /// key.
    /// </summary>
    public static class Q { public static string OK => ait.akl.f(); public const string N = "q_n"; }
    public static class RangeN { public const string T = "range"; }
    public static class ReachN { public const string T = "reach"; }
    public static class ResupplyN { public const string T = "resupply"; }
    public static class ResupplyTypeN { public const string T = "resupply_type"; }
    public static class RetreatN { public const string T = "retreat"; }
    public static class RetryMaxN { public const string T = "retry_max"; }
    public static class RetryN { public const string T = "retry"; }
    public static class RingN { public const string T = "ring"; }
    public static class RowN { public const string T = "row"; }
    public static class SchemaS { public const string U = "schema_u"; }
    public static class SettleN { public const string T = "settle"; }
    public static class ShareN { public const string T = "share"; }
    public static class SortieN { public const string T = "sortie"; }
    /// <summary>
    /// SortieS (a value) and SortieN (a key) share the text "sortie", as MaxS and MaxN share "max".
    /// </summary>
    public static class SortieS { public const string T = "sortie"; }
    public static class SpacingN { public const string T = "spacing"; }
    public static class SpawnN { public static string T => ait.akl.bP(); }
    public static class StrengthN { public const string T = "strength"; }
    public static class TN { public static string T => ait.akl.hS(); }
    public static class TypeN { public const string T = "type"; }
    public static class VisionN { public const string T = "vision"; }
    public static class WalkN { public const string T = "walk"; }
    /// <summary>
    /// X0N and X1N read their keys from the string table on each access, while XN just below is the
    /// const "x". The three are separate keys.
    /// </summary>
    public static class X0N { public static string T => ait.akl.bk(); }
    public static class X1N { public static string T => ait.akl.bL(); }
    public static class XN { public const string T = "x"; }
    public static class YN { public static string T => ait.akl.bJ(); }
}
