/*
 * Keeps the match's constants, option flags, entity lists, spatial indexes and subsystem
 * references in plain fields, along with the team and event helpers the rest of the simulation
 * calls. Owners 252 to 254 sit outside the player slots. owner_team maps a slot to its player's
 * team and passes any other owner through as its own team, and is_enemy then tests that team
 * against team_bit. Commands collect in _commands through queue_command and events in _events
 * through the emit methods until take_events hands the batch over. change_owner keeps population,
 * the per-team hash set and the Choir crowd index in step when a unit switches sides.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

/// <summary>
/// The whole match state: players, entities, map, nav, fog and every subsystem, stepped one tick
/// at a time. WorldState copies and saves it field by field, so every invariant lives in fields
/// (no delegates, no System.* helper objects, default comparers only).
/// </summary>
public partial class SimWorld
{
    // ---- sides that are not player slots ----
    public const long ORDER_OWNER = 252, GAIA_OWNER = 253, CHOIR_OWNER = 254;
    /// <summary>
    /// Bucket size for each per-team SpatialHash, which spawn_unit and change_owner create on first
    /// use over map.world_size().
    /// </summary>
    public const double HASH_BUCKET = 8.0;
    public const long DEATH_KEEP_TICKS = 64;

    // ---- order codes (SimUnit.Order) ----
    public static class Order { public const long NONE = SimUnit.Order.IDLE; public const long FILL = SimUnit.Order.FILL; }
    public const long order_none = SimUnit.Order.IDLE;
    public const long order_build = SimUnit.Order.BUILD;

    // ---- keys and values SimHouse reads through the world: the same keys the map nodes,
    // attacks, commands and events use elsewhere ----
    public static readonly string k_kind = ait.akl.Bh(), k_amt = ait.akl.CJ(), k_nid = ait.akl.F(), k_x = ait.akl.bx(), k_y = ait.akl.gn(),
        k_unit = ait.akl.kj(), k_verb = ait.akl.dB(), k_evt = ait.akl.cX(), kind_tree = ait.akl.Ch();
    public const string k_cells = "cells", kind_yri = "yri", worker = "worker", sapper = "sapper", cuniculum = "cuniculum",
        stone = "stone", timber = "timber", evt_dig_end = "dig_end", evt_field_repair = "field_repair", evt_digging = "digging", verb_dig = "dig";
    public const string MSG_COMEBACK = "comeback";

    // ---- command rejection codes (SimCommands.garrison_and_upgrade.cs) ----
    public string IN => "upgrade_blocked";
    public string INB => "age_too_low";
    public string INC => "already_researched";
    public string INE => "missing_prerequisite";
    public string INF => "target_not_visible";
    public string ING => "not_explored";
    public string INH => "cannot_afford";
    public string INI => "research_unavailable";
    public string INJ => "nothing_to_deposit";
    public string INK => "no_building";
    public string INL => "already_researching";
    public string INM => "no_tower_for_wall";
    public string INN => "no_gate_for_wall";
    public string INO => "no_route";
    public string INOT => "out_of_bounds";
    public string INP => "cell_blocked";
    public string INQ => "too_close_to_border";
    public string INR => "wall_too_built";
    public string INS => "no_snow";
    public string INU => "line_too_long";
    public string INY => "no_wall";
    public string INV => "cannot_garrison";
    public string INW => "nobody_to_shelter";
    public string IO => "no_units";
    public string IS => "unknown_tech";
    public string IU => "no_upgrade";
    public string IV => "no_units_sent";
    public string IX => "wrong_house";
    public string ary_ok_or_in() => "busy";

    // ---- core state ----
    public long tick = 0;
    public long tick_rate = 20;
    /// <summary>
    /// dt is one tick at tick_rate: 1 / 20 = 0.05, so the two values must change together.
    /// </summary>
    public double dt = 0.05;
    /// <summary>
    /// Cell size in world units: place_building sets a building's rect to cell * cs by size * cs,
    /// so at 1.0 a 2x2 building at cell (3, 4) covers (3, 4) to (5, 6).
    /// </summary>
    public double cs = 1.0;
    public long match_seed = 1;
    public GameData data;
    public GdDict rules = new GdDict();
    public MapData map;
    public GdDict profile = new GdDict();
    /// <summary>
    /// _new_id hands out the current value and then increments it, so the first id is 1 and 0 stays
    /// free to mean none in fields such as work_building, gather_building and garrison_id.
    /// </summary>
    public long _next_id = 1;

    // ---- match options (set before setup) ----
    public string mode = "";
    public string coop_difficulty = "normal";
    public string choir_difficulty = "normal";
    public string winter_hardness = "";
    public bool coop_endless = false, coop_short_watch = false, crown_victory = true, basic_rules = false, fun_events = false;
    public bool diplomacy_option = false, order_enabled = true, world_events_enabled = true;
    public GdDict start_resources = new GdDict();
    public GdDict map_resources = new GdDict();
    /// <summary>
    /// Cap passed to add_housing whenever a finished building adds or withdraws housing.
    /// </summary>
    public long pop_limit = 200;
    public double keep_floor = 0.0;

    // ---- entities ----
    public List<SimPlayer> players = new List<SimPlayer>();
    /// <summary>
    /// Entities by id, written on spawn and placement; remove_building erases an entry, and the
    /// release helpers look ids up here and skip any that no longer resolve to a building.
    /// </summary>
    public GdDict entities = new GdDict();
    public List<SimUnit> units = new List<SimUnit>();
    public List<SimBuilding> buildings = new List<SimBuilding>();
    public List<SimProjectile> projectiles = new List<SimProjectile>();
    public List<(long tick, int id, long vis)> deaths = new List<(long tick, int id, long vis)>();
    public long kill_attacker_id = 0;
    public bool dismissing = false;
    public GdDict order_queue_dirty = new GdDict();
    public GdDict chorus_crowd = new GdDict();
    public GdArray _revenants = new GdArray();
    /// <summary>
    /// Cell to id of the building mounted there; _unplace erases a cell only while it still holds
    /// that building's id, so a newer mount on the same cell survives.
    /// </summary>
    public GdDict mounts = new GdDict();

    // ---- teams, spatial hashes, nav, fog ----
    public GdArray teams = new GdArray();
    /// <summary>
    /// is_enemy treats a team as a player team only when it has an entry here; any team without one
    /// is a non-player side.
    /// </summary>
    public GdDict team_bit = new GdDict();
    public NavGrid nav;
    /// <summary>
    /// find_nearest_enemy queries unit_hash with radius + 2 and bhash with radius + 8, then filters
    /// by exact edge distance, so the hashes only need to return a superset of the candidates.
    /// </summary>
    public SpatialHash unit_hash;
    public SpatialHash bhash;
    /// <summary>
    /// Per-team hashes keyed by team, created the first time a unit of that team spawns or changes
    /// owner.
    /// </summary>
    public GdDict team_hash = new GdDict();
    public GdDict fogs = new GdDict();
    public List<int> vis_bits = new List<int>();
    public List<SimEntity> fog_extra = new List<SimEntity>();
    /// <summary>
    /// Each job is [unit id, goal]; request_path appends, and _resolve_paths plans every job, skips
    /// those whose unit died or no longer has path_pending, and then clears the list.
    /// </summary>
    public GdArray _path_jobs = new GdArray();
    /// <summary>
    /// Scratch list reused by find_nearest_enemy, which clears it before and after each search so
    /// no entity reference lingers.
    /// </summary>
    public GdArray _q = new GdArray();

    // ---- resources, sites, rubble ----
    public GdDict nodes = new GdDict();
    public GdDict node_known = new GdDict();
    public GdDict node_pending = new GdDict();
    public GdDict node_changed = new GdDict();
    public long node_changed_tick = 0;
    public List<GdDict> sites = new List<GdDict>();
    public List<int> rubble = new List<int>();

    // ---- commands and events ----
    public GdArray _commands = new GdArray();
    /// <summary>
    /// Each event is a dict of slot, team and msg; slot -1 with team -1 reaches everyone, and slot
    /// -1 with a real team reaches that team.
    /// </summary>
    public GdArray _events = new GdArray();

    // ---- match end, pact ----
    public bool finished = false;
    public long winner_team = -1;
    public string end_reason = "";
    public List<long> elimination_order = new List<long>();
    public GdDict final_scores = new GdDict();
    public GdDict surrender_votes = new GdDict();
    public long pact_until = 0, pact_offer_until = 0;
    public GdDict pact_teams = new GdDict();
    public GdDict pact_accepted = new GdDict();

    // ---- subsystems ----
    public SimUnitAI ai;
    public SimWinter winter;
    public SimVersus versus;
    public SimAir air;
    public SimWallWalk wallwalk;
    public SimKnockback knockback;
    public SimCombat combat;
    public SimLogistics logistics;
    public SimHouses houses;
    public Progression prog;
    public SimEidGates eid_gates;
    public SimRenown renown;
    public SimBuildings bsys;
    public SimSiegeWorks siege;
    public SimSnow snow;
    public CrownWar crown;
    public SimIce ice;
    public SimCatapult catapult;
    public KingsBattle kings;
    public SimShelter shelter;
    public SimDeepHorror deep;
    public SimRelief relief;
    public SimTrade trade;
    public SimWallOrder wall_order;
    public SimFireArrows fire_arrows;
    public SimRopeJump rope;
    public SimOathHost oath_host;
    public SimFrost frost;
    public SimHunger hunger;
    public SimCompanies companies;
    public SimPounce pounce;
    public SimRules match_rules;
    public SimFunEvents fun;
    public SimWorldEvents world_events;
    public SimDawnRide dawn;
    public SimOath oath;
    public SimPurifier purifier;
    public SimRaptors raptors;
    public SimFrostWraith wraith;
    public SimIceCracks cracks;
    public SimKingAura king_aura;
    public SimPriests priests;

    /// <summary>
    /// Subsystem and grid fields start null; season_def and is_enemy check winter and versus before
    /// using them.
    /// </summary>
    public SimWorld() { }

    // ---------------------------------------------------------------- rule queries

    public bool is_coop() => MatchMode.is_coop(mode);

    /// Optional rules (morale, attrition, hunger, ice breaking) are all off under basic rules.
    public bool rule_on(string key) => !basic_rules;

    /// <summary>
    /// Without a winter subsystem the season definition is an empty dict, never null.
    /// </summary>
    public GdDict season_def() => winter != null ? winter.season_def() : new GdDict();

    public long _new_id() => _next_id++;

    // ---------------------------------------------------------------- commands and events

    public void queue_command(long slot, GdDict cmd) { _commands.append(GdArray.Of(slot, cmd)); }

    public void emit_public(GdDict msg) { _events.append(new GdDict { { "slot", -1L }, { "team", -1L }, { "msg", msg } }); }

    public void emit_team(long team, GdDict msg) { _events.append(new GdDict { { "slot", -1L }, { "team", team }, { "msg", msg } }); }

    /// Owners outside the player slots (the Order, gaia, the Choir) have nobody to tell.
    public void emit_slot(long slot, GdDict msg)
    {
        // Owners 252 to 254 and any negative slot fall outside players, so the message is dropped
        // instead of indexing out of range.
        if (slot < 0 || slot >= players.Count) return;
        _events.append(new GdDict { { "slot", slot }, { "team", players[(int)slot].team }, { "msg", msg } });
    }

    public GdArray take_events()
    {
        // Swaps in a fresh array rather than clearing the old one, so the caller keeps the
        // returned batch while new events start a separate one.
        GdArray ev = _events;
        _events = new GdArray();
        return ev;
    }

    // ---------------------------------------------------------------- teams

    public long owner_team(long owner) => owner >= 0 && owner < players.Count ? players[(int)owner].team : owner;

    /// The nav grid an entity paths on: its team's grid, the Choir's for sides without one.
    public long nav_team(SimEntity e) => nav.grids.has(e.team) ? e.team : CHOIR_OWNER;

    /// Every side is hostile to every other, except the Order beside the players, and player teams
    /// at peace or under the winter pact.
    public bool is_enemy(long team_a, long team_b)
    {
        if (team_a == team_b) return false;
        bool pa = team_bit.has(team_a), pb = team_bit.has(team_b);
        // The Order is friendly to any player team in either argument order: is_enemy(ORDER_OWNER,
        // t) is false whenever t is in team_bit.
        if ((pa && team_b == ORDER_OWNER) || (pb && team_a == ORDER_OWNER)) return false;
        // Two non-player sides, or a player against gaia or the Choir, are always enemies; for
        // example, GAIA_OWNER against CHOIR_OWNER returns true.
        if (!pa || !pb) return true;
        // Only two player teams reach this line, and peace through diplomacy is decided before the
        // pact check.
        if (versus != null && versus.diplomacy.peace(team_a, team_b)) return false;
        return !(pact_active() && pact_teams.has(team_a) && pact_teams.has(team_b));
    }

    public bool team_alive(long team)
    {
        // A team lives while any of its players is not defeated; a team with no players counts as
        // dead.
        for (int i = 0; i < players.Count; i++) if (players[i].team == team && !players[i].defeated) return true;
        return false;
    }

    public List<long> living_teams()
    {
        var out_ = new List<long>();
        // The result keeps the order of the teams array.
        for (int i = 0; i < teams.Count; i++) if (team_alive(I(teams[i]))) out_.Add(I(teams[i]));
        return out_;
    }

    public long army_pop(long slot)
    {
        long n = 0;
        for (int i = 0; i < units.Count; i++)
        {
            SimUnit u = units[i];
            // Each army unit counts its def's population value, or 1 when the def has none;
            // workers, carts and dead units count nothing.
            if (u.alive && u.owner == slot && !u.is_worker && !u.is_cart) n += I(u.def.get(ait.akl.EU(), 1L));
        }
        return n;
    }

    public long completed_buildings(long slot)
    {
        long n = 0;
        // Only alive and finished buildings count, so sites still under construction are left out.
        for (int i = 0; i < buildings.Count; i++) if (buildings[i].alive && buildings[i].built && buildings[i].owner == slot) n++;
        return n;
    }

    /// Hands a unit to another owner: team, population, the Choir's shared crowd index and the
    /// fog stamp (lifted here, laid again for the new team by the next fog pass).
    public void change_owner(SimUnit u, long owner)
    {
        // Handing a unit to its current owner returns early, so population is never moved twice.
        if (u.owner == owner) return;
        // The cost is read before the owner changes: a unit with pop 2 moving from slot 0 to slot
        // 1 takes 2 from player 0 and adds 2 to player 1.
        long pop = I(u.def.get(ait.akl.EU(), 1L));
        if (u.owner >= 0 && u.owner < players.Count) players[(int)u.owner].pop -= pop;
        if (owner >= 0 && owner < players.Count) players[(int)owner].pop += pop;
        // The fog stamp is lifted while u.team still names the old team.
        _unstamp(u);
        // Leaving the Choir detaches the unit from the shared crowd index.
        if (u.owner == CHOIR_OWNER) u.crowd_join(new GdDict(), false);
        u.owner = owner;
        u.team = owner_team(owner);
        // The new team may have no units yet, so its hash is made here, as spawn_unit does.
        if (!team_hash.has(u.team)) team_hash[u.team] = new SpatialHash(map.world_size(), HASH_BUCKET);
        if (owner == CHOIR_OWNER) u.crowd_join(chorus_crowd, true);
    }
}
