namespace Quavira.Sim.Sim;

// The names some files give to SimUnit.Order, SimUnit.Stance and the activity codes
// (u.activity: 0 idle, 1 moving, 2 attacking, as SimUnitAI and SimAir set it).
static class UnitOrder { public const long None = SimUnit.Order.IDLE, Move = SimUnit.Order.MOVE, Attack = SimUnit.Order.ATTACK; }
static class OrderState { public const long None = SimUnit.Order.IDLE, Attack = SimUnit.Order.ATTACK; }
static class OrderKind { public const long Idle = SimUnit.Order.IDLE; }
static class ORDERS { public const long NONE = SimUnit.Order.IDLE, ATTACK_MOVE = SimUnit.Order.ATTACK_MOVE, ATTACK = SimUnit.Order.ATTACK; }
// STOP is the idle order order_stop leaves.
static class OrderType { public const long None = SimUnit.Order.IDLE, STOP = SimUnit.Order.IDLE, MOVE = SimUnit.Order.MOVE, AttackMove = SimUnit.Order.ATTACK_MOVE, ATTACK = SimUnit.Order.ATTACK; }
static class Stance { public const long Aggressive = SimUnit.Stance.AGGRESSIVE, Hold = SimUnit.Stance.HOLD; }
static class SimEnums
{
	// STAND keeps a hero in place (no chasing): the hold stance.
	public static class Stance { public const long AGGRESSIVE = SimUnit.Stance.AGGRESSIVE, STAND = SimUnit.Stance.HOLD; }
	public static class Activity { public const long ATTACK = 2; }
}
// A climb is the garrison walk onto the wall (SimSiegeWorks.order_climb); kings defend in the hold stance.
static class UT
{
	public const long ORDER_NONE = SimUnit.Order.IDLE, ORDER_MOVE = SimUnit.Order.MOVE, ORDER_ATTACK_MOVE = SimUnit.Order.ATTACK_MOVE,
		ORDER_ATTACK = SimUnit.Order.ATTACK, ORDER_CLIMB = SimUnit.Order.GARRISON;
	public const long STANCE_AGGRESSIVE = SimUnit.Stance.AGGRESSIVE, STANCE_DEFENSIVE = SimUnit.Stance.HOLD;
}
// Entering something is the garrison walk. This sim has no ram or detonate order: those two take
// values past SimUnit.Order's last, so no unit matches them.
static class Ord
{
	public const long NONE = SimUnit.Order.IDLE, MOVE = SimUnit.Order.MOVE, ATTACK_MOVE = SimUnit.Order.ATTACK_MOVE, BUILD = SimUnit.Order.BUILD,
		ENTER_SMB = SimUnit.Order.GARRISON, RAM = SimUnit.Order.CLEAR + 1, DETONATE = SimUnit.Order.CLEAR + 2;
}
