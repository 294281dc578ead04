/*
 * Holds the whole state of one mobile unit as public fields that other code reads and writes each
 * tick: movement, pathing, combat, gathering, deployment, climbing, flight and many special
 * behaviours. Only a few members carry logic. The order and target_id setters, together with
 * crowd_join, keep a shared per-target attacker count in step with the unit. current_speed
 * combines base speed with the group cap, buff and status timers, and snap_extra packs one status
 * number chosen by the unit's situation. Nested static classes give the numeric codes for orders,
 * queued order kinds, stances, cart codes and deploy states.
 */
using ait;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
    // ---------------------------------------------------------------
    // A mobile unit in the simulation.
    // ---------------------------------------------------------------
    public class SimUnit : SimEntity
    {
        public const long MAX_ORDER_QUEUE = 16L;
        /// <summary>The attack dict's range key (as SimAir.attack_range reads it).</summary>
        public const string AK_RANGE = "range";
        /// <summary>
        /// Read and written only through the goal property's Get and Set below.
        /// </summary>
        private ObfVec2 _goal;
        private ObfVec2 _prev_pos;
        public double radius = 0.4d;
        public double base_speed = 3.0d;
        /// <summary>
        /// Backing value for the order property; it starts at 0, which is Order.IDLE.
        /// </summary>
        private long _order = 0L;
        /// <summary>0=AGGRESSIVE, 1=HOLD</summary>
        public long stance = 0L;
        public bool is_worker = false;
        public bool buildings_only = false;
        public GdDict attack = new GdDict();
        public GdDict bonus = new GdDict();
        public double cooldown = 0.0d;
        public List<Vec2> path = new List<Vec2>();
        public long path_i = 0L;
        public Vec2 path_goal = new Vec2(-1f, -1f);
        public bool path_pending = false;
        public bool path_partial = false;
        public Vec2 path_end = new Vec2(-1f, -1f);
        public long gate_via = 0L;
        /// <summary>
        /// Only a value above zero counts as a group cap in current_speed; 0 means the unit moves
        /// at its own speed.
        /// </summary>
        public double group_speed = 0.0d;
        public long formation_group = 0L;
        public double formation_speed = 0.0d;
        public Vec2 progress_goal = new Vec2(-1f, -1f);
        public double progress_best = double.PositiveInfinity;
        public double progress_best_path = double.PositiveInfinity;
        public long progress_tick = 0L;
        public long progress_seen = -10L;
        public long unstick_tries = 0L;
        public Vec2 vel = Vec2.ZERO;
        public double facing = 0.0d;
        public double end_facing = 0.0d;
        public bool face_on_arrival = false;
        public long stuck_ticks = 0L;
        public long last_repath_tick = -1000L;
        /// <summary>
        /// A tick number: current_speed applies slow_mult while the current tick is below it.
        /// </summary>
        public long slow_until = 0L;
        /// <summary>speed multiplier while slowed (0 = full stop)</summary>
        public double slow_mult = 1.0d;
        public long swing_n = 0L;
        public long stake_next = 0L;
        public long trap_next = 0L;
        public bool ditch_block = false;
        public bool alley_block = false;
        public bool ice_force = false;
        public long fill_id = 0L;
        public long acquire_after = 0L;
        public GdDict ladder_def = new GdDict();
        public GdDict sap_def = new GdDict();
        public long ladder_wall = 0L;
        public double ladder_t = 0.0d;
        public double ladder_push = 0.0d;
        public long ladder_climber = 0L;
        public long climb_ladder = 0L;
        public double climb_t = 0.0d;
        public GdDict climb_def = new GdDict();
        public long climb_wall = 0L;
        public Vec2 climb_from = Vec2.ZERO;
        public long climb_ready = 0L;
        public long climb_idle = 0L;
        public long burn_until = 0L;
        public double burn_dps = 0.0d;
        public long burn_owner = -1L;
        /// <summary>
        /// Backing value for target_id; its count in crowd is kept by the order and target_id
        /// setters.
        /// </summary>
        private long _target_id = 0L;
        /// <summary>
        /// True only while the unit counts itself in a crowd index joined through crowd_join.
        /// </summary>
        public bool crowd_on = false;
        /// <summary>target id -> attacker count (shared GdDict)</summary>
        public GdDict crowd = new GdDict();
        public bool auto_target = false;
        public Vec2 leash_origin = Vec2.ZERO;
        public long resume_order = 0L;
        public Vec2 unreach_pos = new Vec2(-1f, -1f);
        public long unreach_until = 0L;
        public long gather_node = 0L;
        public long gather_skip = 0L;
        public long gather_building = 0L;
        public string gather_res = ait.akl.f();
        public string carry_res = ait.akl.f();
        public double carry = 0.0d;
        public bool returning = false;
        public bool deposit_only = false;
        public long dropoff_id = 0L;
        public long repair_id = 0L;
        public long build_id = 0L;
        public List<long> build_queue = new List<long>();
        public List<GdDict> order_queue = new List<GdDict>();
        public List<Vec2> patrol_pts = new List<Vec2>();
        public long patrol_i = 0L;
        public long patrol_dir = 1L;
        public bool patrol_pp = false;
        public double speed_buff = 1.0d;
        public long activity = 0L;
        public long winter_sector = -1L;
        public long spawn_tick = 0L;
        public long winter_breaking = 0L;
        public long winter_wait = 0L;
        public Vec2 winter_prog_pos = new Vec2(-1f, -1f);
        public long winter_prog_tick = 0L;
        /// <summary>
        /// When zero, snap_extra reports carry instead of mark for units that have no deploy
        /// definition.
        /// </summary>
        public long mark = 0L;
        public long neutral = 0L;
        public bool passive = false;
        public long camp_i = -1L;
        public Vec2 home_pos = Vec2.ZERO;
        public GdDict deploy_def = new GdDict();
        public long deploy_state = 0L;
        public double deploy_t = 0.0d;
        public GdDict chain_def = new GdDict();
        public GdDict pounce_def = new GdDict();
        public double pounce_cd = 0.0d;
        public long held_until = 0L;
        public long held_by = 0L;
        public long held_immune = 0L;
        public GdDict rope_def = new GdDict();
        public double rope_cd = 0.0d;
        public long rope_req = 0L;
        public long rope_req_until = 0L;
        public long garrison_id = 0L;
        public long garrison_target = 0L;
        public long wall_slot = 0L;
        public long wall_slot_i = -1L;
        public List<long> wall_path = new List<long>();
        public bool wall_exit = false;
        public long shelter_id = 0L;
        public long shelter_target = 0L;
        public bool shelter_bell = false;
        public GdDict shelter_prev = new GdDict();
        public long work_building = 0L;
        public bool is_cart = false;
        public long loot_id = 0L;
        public bool loot_carry = false;
        public double loot_t = 0.0d;
        public bool is_air = false;
        public double altitude = 0.0d;
        public bool wraith = false;
        public bool deep = false;
        public bool oath_ghost = false;
        public bool oath_ward = false;
        public long fear_until = 0L;
        public Vec2 fear_from = Vec2.ZERO;
        /// <summary>
        /// airborne treats phases 3 to 5 as not in the air.
        /// </summary>
        public long flight_phase = 0L;
        public double phase_t = 0.0d;
        public long harpoon_immune_until = 0L;
        public bool low_pass = false;
        /// <summary>
        /// A tick number: while the current tick is below it, current_speed returns 0 no matter
        /// what other buffs or slows apply.
        /// </summary>
        public long frozen_until = 0L;
        public bool reveal = false;
        public GdDict air = new GdDict();
        public bool shield_wall = false;
        public double hs_mult = 1.0d;
        public bool hs_guard = false;
        public double mass = 1.0d;
        public bool sw_hold = false;
        public Vec2 sw_slot = Vec2.ZERO;
        public double sw_facing = 0.0d;
        public bool sw_planted = false;
        public long sw_links = 0L;
        public long sw_sides = 0L;
        public long sw_idx = -1L;
        public long sw_next = 0L;
        public long sw_contact = -1L;
        public GdDict charge_def = new GdDict();
        public double charge_run = 0.0d;
        public long charge_ready_tick = 0L;
        public GdDict rush_def = new GdDict();
        public long rush_from = 0L;
        public long rush_until = 0L;
        public long rush_ready_tick = 0L;
        public long rush_hit_until = -1L;
        public double xp = 0.0d;
        public long rank = 0L;
        public long vet_fight_tick = -1000L;
        public long vet_aura_until = 0L;
        public bool vet_atk = false;
        public bool vet_quick = false;
        public long stand_tick = -1L;
        public long stand_song = -1L;
        public long invuln_until = 0L;
        public bool wavering = false;
        public long waver_until = 0L;
        public bool attrition = false;
        public long last_hit_tick = -1000L;
        public long kb_land = 0L;
        public long kb_until = 0L;
        public long gate_hold = 0L;
        public bool gate_braced = false;
        /// <summary>Named combat stance; the gather order leaves out units in the excluded one.</summary>
        public string combat_stance = ait.akl.f();
        /// <summary>The unit's key as the wall garrison tables index it (SimClimb).</summary>
        public string cls => type_key;

        public SimUnit()
        {
        }

        public long order
        {
            get => _order;
            set
            {
                // Counting is skipped for dead units or units outside a crowd index. Only a move
                // into or out of Order.ATTACK (3) changes the count for the current target. For
                // example, going from ATTACK to MOVE takes one away from crowd[_target_id], and
                // going from MOVE to ATTACK adds one.
                if (crowd_on && alive && _order != value)
                {
                    if (_order == 3L)
                        _crowd_add(_target_id, -1L);
                    else if (value == 3L)
                        _crowd_add(_target_id, 1L);
                }
                // The count is adjusted before the new value is stored, because the check above
                // compares against the old _order.
                _order = value;
            }
        }

        public Vec2 goal
        {
            get => _goal.Get;
            set => _goal.Set(value);
        }

        public Vec2 prev_pos
        {
            get => _prev_pos.Get;
            set => _prev_pos.Set(value);
        }

        public long target_id
        {
            get => _target_id;
            set
            {
                // Moving an attacking unit to a new target takes one from the old target's count
                // and adds one to the new target's count, so the total number of attackers stays
                // the same. Outside the ATTACK order only the id changes.
                if (crowd_on && alive && _order == 3L && _target_id != value)
                {
                    _crowd_add(_target_id, -1L);
                    _crowd_add(value, 1L);
                }
                _target_id = value;
            }
        }

        /// <summary>
        /// Measures from the unit's rim rather than its centre by subtracting radius from the
        /// centre distance.
        /// </summary>
        public override double edge_distance(Vec2 p) => G.maxf(p.distance_to(pos) - radius, 0.0);

        /// Effective max speed this tick: group cap, then the speed buff,
        /// then slow/freeze.
        public double current_speed(long tick)
        {
            // The steps run in a fixed order. The group cap applies first, then the speed buff
            // multiplies. A freeze returns 0 before any slow is checked. For example, base 3.0
            // with buff 1.2 gives 3.6, and a slow_mult of 0.5 then gives 1.8.
            double v = base_speed;
            if (group_speed > 0.0)
                v = G.minf(v, group_speed);
            v *= speed_buff;
            if (tick < frozen_until)
                return 0.0;
            if (tick < slow_until)
                v *= slow_mult;
            return v;
        }

        public double deploy_frac()
        {
            // Packed and any unknown state give 0 and Deployed gives 1. The two moving states turn
            // deploy_t into a fraction of a duration read from deploy_def, which defaults to 1.0.
            // With deploy_t 0.25 and duration 1.0, unpacking gives 0.75 and packing gives 0.25.
            long s = deploy_state;
            if (s == SimUnit.Deploy.DEPLOYED)
                return 1.0;
            if (s == SimUnit.Deploy.UNPACKING)
                return 1.0 - (deploy_t / G.maxf(G.F(deploy_def.get(ait.akl.Yj(), 1.0)), 0.01));
            if (s == SimUnit.Deploy.PACKING)
                return deploy_t / G.maxf(G.F(deploy_def.get(ait.akl.YJ(), 1.0)), 0.01);
            return 0.0;
        }

        /// <summary>
        /// Returns one number, and the first matching case wins. Air or garrisoned units report
        /// altitude times 8. A ladder carrier reports 255 once its ladder is on a wall, or
        /// otherwise 0 to 100 for progress. A climbing unit reports altitude. A unit without a
        /// deploy definition reports mark, or carry when mark is 0. A deployed unit reports 101 to
        /// 255, and any other deploy state reports 0 to 100.
        /// </summary>
        public long snap_extra()
        {
            if (is_air || garrison_id != 0L)
                return G.mini(G.I(altitude * 8.0), 255L);
            if (!ladder_def.is_empty())
            {
                if (ladder_wall != 0L)
                    return 255L;
                return G.clampi(G.I((ladder_t / G.maxf(G.F(ladder_def.get(ait.akl.zT(), 1.0)), 0.01)) * 100.0), 0L, 100L);
            }
            if ((climb_ladder != 0L || climb_wall != 0L) && climb_t > 0.0)
                return G.mini(G.I(altitude * 8.0), 255L);
            if (deploy_def.is_empty())
                return mark == 0L ? G.I(carry) : mark;
            if (deploy_state == SimUnit.Deploy.DEPLOYED)
            {
                double reload = G.maxf(G.F(attack.get(ait.akl.gq(), 1.0)), 0.01);
                // Reload progress is mapped above 100 so that it cannot be confused with deploy
                // progress. For example, cooldown 1 with reload 2 gives 1 − 0.5 = 0.5, and 101 +
                // 77 = 178. A ready weapon with cooldown 0 gives 255.
                return 101L + G.I(G.clampf(1.0 - cooldown / reload, 0.0, 1.0) * 154.0);
            }
            return G.I(deploy_frac() * 100.0);
        }

        /// Drop the current path.
        public void clear_path()
        {
            // This assigns a fresh list instead of clearing the old one, so any list that was
            // previously handed out stays unchanged. path_pending and path_end are left as they
            // are.
            path = new List<Vec2>();
            path_i = 0L;
            path_partial = false;
            // Goes back to the same (-1, -1) value the field starts with.
            path_goal = new Vec2(-1f, -1f);
            gate_via = 0L;
        }

        public bool airborne()
            => is_air && (flight_phase < 3L
                          || flight_phase > 5L)
               && !low_pass;

        // --- crowding (per-owner) ---
        public void _crowd_add(long id, long d)
        {
            // A count that reaches zero removes its key, so the index never holds entries with
            // zero attackers.
            long v = G.I(crowd.get(id, 0L)) + d;
            if (v == 0L)
                crowd.erase(id);
            else
                crowd[id] = v;
        }

        public void crowd_join(GdDict index, bool on)
        {
            // Calling this with the current state does nothing. A unit already in one index must
            // therefore leave before it can join another.
            if (crowd_on == on)
                return;
            // Takes the unit's count out of the index it is leaving before the flag is turned off.
            // The crowd reference is kept afterwards.
            if (crowd_on && alive && _order == 3L)
                _crowd_add(target_id, -1L);
            crowd_on = on;
            if (on)
            {
                // Adopts the caller's index, shared with other units, in place of the unit's own
                // dict. An attacking unit then adds itself to it at once.
                crowd = index;
                if (alive && _order == 3L)
                    _crowd_add(target_id, 1L);
            }
        }

        public static class Order
        {
            public const long IDLE = 0L;
            public const long MOVE = 1L;
            public const long ATTACK_MOVE = 2L;
            /// <summary>
            /// The literal 3L in the crowd-counting code above refers to this value.
            /// </summary>
            public const long ATTACK = 3L;
            public const long GATHER = 4L;
            public const long REPAIR = 5L;
            public const long GARRISON = 6L;
            public const long WORK = 7L;
            public const long BUILD = 8L;
            public const long HAUL = 9L;
            public const long LOOT = 10L;
            public const long SHELTER = 11L;
            public const long FILL = 12L;
            public const long CLEAR = 13L;
        }

        /// Chain queue item kinds.
        public static class QKind
        {
            /// <summary>
            /// These numbers do not match Order. For example, ATTACK is 2 here and 3 in Order, so a
            /// queue kind must not be stored as an order.
            /// </summary>
            public const long MOVE = 0L;
            public const long ATTACK_MOVE = 1L;
            public const long ATTACK = 2L;
            public const long GATHER = 3L;
            public const long BUILD = 4L;
            public const long REPAIR = 5L;
            public const long GARRISON = 6L;
            public const long LOOT = 7L;
            public const long WORK = 8L;
            public const long DEPOSIT = 9L;
            public const long PATROL = 10L;
        }

        public static class Stance
        {
            public const long AGGRESSIVE = 0L;
            public const long HOLD = 1L;
        }

        /// <summary>
        /// SimTrade's cart codes: the cart order (HAUL, so logistics.update_cart drives it) and the
        /// walking / stopped-at-the-store activities.
        /// </summary>
        public static class T
        {
            /// <summary>
            /// Matches Order.HAUL, which is 9.
            /// </summary>
            public const long SIMPLE = Order.HAUL;
            public const long WALK = 1L, MELEE = 2L;
        }

        public static class Deploy
        {
            public const long PACKED = 0L;
            public const long UNPACKING = 1L;
            public const long DEPLOYED = 2L;
            public const long PACKING = 3L;
        }
    }
}
