/*
 * Adds a nested K holding SimCombat's names to the partial SimCombat class. Inside SimCombat a
 * bare K resolves to SimCombat.K; elsewhere it is written SimCombat.K. O_ENGAGE is a long copied
 * from SimUnit.Order.ATTACK. All other members are const strings whose text is the lowercase
 * member name, apart from DMG, which shares "damage" with DAMAGE.
 */
namespace Quavira.Sim.Sim;

public partial class SimCombat
{
    /// <summary>
    /// SimCombat's config sections and fields, def and attack keys, class names, stat and event
    /// names, and the rank names. Nested here so the K aliases of other files keep their meaning.
    /// </summary>
    public static class K
    {
        // A unit fighting its target.
        public const long O_ENGAGE = SimUnit.Order.ATTACK;
        public const string ABILITY = "ability", AEVERY = "aevery", AMOUNT = "amount", ARC = "arc";
        public const string ARMOR = "armor", ASCALE = "ascale", ASSIST = "assist", ATK = "atk", ATT = "att";
        public const string ATTACK = "attack", AURA = "aura", BASE = "base", BLEED = "bleed", CADET = "cadet";
        public const string CALM = "calm", CD = "cd", CH_I = "ch_i", CH_R = "ch_r", CHANCE = "chance";
        public const string CHARGE = "charge", CLASS = "class", CLASSES = "classes", CLEAVE = "cleave";
        public const string CLEAVE_ARC = "cleave_arc", CSAPACH = "csapach", CSAPACHW = "csapachw";
        /// <summary>
        /// DMG and DAMAGE are two names for "damage". A lookup under either reads the same field,
        /// and changing one leaves the other as it was.
        /// </summary>
        public const string DAMAGE = "damage", DELAY = "delay", DEVERY = "devery", DMG = "damage";
        public const string DOWN = "down", DUR = "dur", DUR_MAX = "dur_max", ELEV = "elev";
        public const string ELEV_CLASSES = "elev_classes", ELEV_MULT = "elev_mult", ELITE = "elite";
        public const string EVERY = "every", FALLEN_ADD = "fallen_add", GRANT = "grant", HALLR = "hallr";
        public const string HEAL = "heal", HEAVY = "heavy", HOLD = "hold", HP = "hp", HPFLOOR = "hpfloor";
        public const string INVULN = "invuln", KILLER = "killer", LEADER = "leader", LEADH = "leadh";
        public const string LEGENDARY = "legendary", MELEE = "melee", MOBILE_SUPPLY = "mobile_supply";
        public const string MORALE = "morale", MULT = "mult", NO_RISE = "no_rise", NOTE = "note";
        public const string PALADIN = "paladin", PROJECTILE = "projectile", PUSH = "push", QUICK = "quick";
        /// <summary>
        /// RADIUS has the same text as SimChoirSupport's A.RADIUS and A.AREA: "radius".
        /// </summary>
        public const string RADIUS = "radius", RALLY = "rally", RAMPART = "rampart", RANGE = "range";
        public const string RANGE_MULT = "range_mult", RANGED = "ranged", RANGED_FRONT = "ranged_front";
        public const string RANGED_REAR = "ranged_rear", RANK = "rank", RATE = "rate", RATIO = "ratio";
        public const string RATIO_MULT = "ratio_mult", REACH = "reach", RECHARGE = "recharge";
        public const string RECRUIT = "recruit", RLEAD = "rlead", RSTEADY = "rsteady", RUN = "run";
        /// <summary>
        /// RUSH_DMG keeps the short dmg spelling in its text, "rush_dmg", unlike DMG, whose text is
        /// the full "damage".
        /// </summary>
        public const string RUSH = "rush", RUSH1 = "rush1", RUSH_DMG = "rush_dmg", RUSH_WINDOW = "rush_window";
        public const string SHIELD = "shield", SLOTS = "slots", SLOW = "slow", SLOW_S = "slow_s";
        public const string SONG = "song", SPEED = "speed", STAGGER = "stagger", STAGGER_N = "stagger_n";
        public const string STAND = "stand", STANDS = "stands", SUPPLY = "supply", SUPPLY_KEYS = "supply_keys";
        public const string SUPPLY_PT = "supply_pt", SUPPLYR = "supplyr", SW = "sw", TARGETS = "targets";
        public const string TRIGGER = "trigger", TROOP = "troop", VET = "vet", VET_CLEAVE = "vet_cleave";
        public const string VET_DOUBLE = "vet_double", VET_RANK = "vet_rank", VET_STAND = "vet_stand";
        public const string VETERAN = "veteran", VETERANCY = "veterancy", VETH = "veth", W = "w", WAV = "wav";
        public const string WINDOW = "window", XP = "xp", XPV = "xpv";
    }
}
