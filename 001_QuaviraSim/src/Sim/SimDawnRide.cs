/*
 * Runs a single reinforcement column for co-op winter games, configured from the winter data's
 * dawn_ride block. update() polls every tick: before a ride it checks, every tenth tick, whether
 * the Pale King (or the wyrm) threatens a living keep; after a ride it sends idle riders hunting
 * until the leave tick, then removes them. on_king_fallen either plays a victory scene that only
 * announces a column at a computed crest, or starts a real ride, and in both cases pushes back the
 * pending victory. ride() spawns, positions and orders every rider, and resync_msgs and hash_into
 * report the shared state that results.
 */
using System.Collections.Generic;
using static ait.akl;
using static Quavira.Sim.Godot.G;
using Quavira.Sim.Godot;


namespace Quavira.Sim.Sim;

/// <summary>A one-off reinforcement column that rides in when the Pale King nearly wins or falls.</summary>
public class SimDawnRide
{
    // Keys: config (winter block, dawn_ride block, its fields and triggers), unit and def keys, and
    // the fields and kinds of the ride's events.
    const string _winter = "winter", _dawn_ride = "dawn_ride", _enabled = "enabled", _triggers = "triggers", _wounded = "wounded",
        _defeated = "defeated", _victory = "victory", _only_below_hp = "only_below_hp", _only_within = "only_within",
        _final_delay = "final_delay", _distance = "distance", _high_r = "high_r", _troops = "troops", _speed = "speed", _fade = "fade",
        _per_house_min = "per_house_min", _per_house_max = "per_house_max", _composition = "composition", _pike = "pike",
        _arbalest = "arbalest", _hp_mult = "hp_mult", _pop = "pop", _duration = "duration", _radius = "radius",
        _fear_duration = "fear_duration", _chorus_within = "chorus_within";
    const string _kind = "kind", _winter_dawn = "winter_dawn", _winter_ride_end = "winter_ride_end", _x = "x", _y = "y", _nx = "nx",
        _ny = "ny", _units = "units", _slots = "slots", _delay = "delay", _pts = "pts", _why = "why", _ids = "ids", _resync = "resync";
    const string Str_empty = "";
    public SimWorld w = null;
    public GdDict cfg = new GdDict();
    public bool enabled = false;
    public GdArray triggers = new GdArray();
    /// <summary>
    /// Set only by ride(), so at most one real ride happens per game; the victory scene does not
    /// set it.
    /// </summary>
    public bool used = false;
    public string trigger = Str_empty;
    public long ride_tick = -1;
    public long leave_tick = -1;
    public bool left = false;
    public Vec2 from = Vec2.ZERO;
    public Vec2 target = Vec2.ZERO;
    public List<SimUnit> riders = new List<SimUnit>();
    /// <summary>
    /// Running total of units scared by _dawn_fear, fed into hash_into.
    /// </summary>
    public long scared = 0;
    /// <summary>
    /// Reused query buffer for _dawn_fear, cleared before each query.
    /// </summary>
    public GdArray _tmp = new GdArray();
    public GdDict victory = new GdDict();
    public long victory_tick = -1;
    public Vec2 crest = Vec2.ZERO;
    public List<SimUnit> _chorus = new List<SimUnit>();
    /// <summary>
    /// Counts move orders issued by _hunt; it is not reset.
    /// </summary>
    public long hunts = 0;
public SimDawnRide(SimWorld world) {
    w = world;
    cfg = Dn(Dn(w.data.winter.get(_winter, GdDict.Empty)).get(_dawn_ride, new GdDict()));
    // Needs co-op, a non-empty dawn_ride block whose enabled flag is not false, and an enabled
    // Pale King; every public entry point then checks enabled through wants().
    enabled = w.is_coop() && !cfg.is_empty() && B(cfg.get(_enabled, true)) && w.winter != null && w.winter.pale != null && w.winter.pale.enabled();
    object t = cfg.get(_triggers, GdArray.Of(_wounded));
    // A lone string trigger is wrapped into an array, so both "triggers": "wounded" and a list are
    // accepted; with no key the default list holds only wounded.
    triggers = t is string ? GdArray.Of(t) : An(t);
    victory = Dn(cfg.get(_victory, new GdDict()));
}

/// <summary>
/// Looks in the victory block first, then the main block, then the default, so the victory scene
/// can override any ride setting.
/// </summary>
public double _v(string k, double d) { return F(victory.get(k, cfg.get(k, d))); }
public bool cinematic() { return wants(_defeated) && !victory.is_empty(); }
public double _f(string k, double d) { return F(cfg.get(k, d)); }
public bool wants(string k) { return enabled && triggers.has(k); }

public void update() {
    if (!enabled) {
        return;
    }
    if (used) {
        if (!left && w.tick >= leave_tick) {
            _leave();
        } else if (!left && w.tick % maxi(w.tick_rate, 1L) == 0) {
            _hunt();
        }

        return;
    }

    // The wounded check is throttled to every tenth tick and needs the wounded trigger.
    if (!wants(_wounded) || w.tick % 10 != 0) {
        return;
    }

    SimPaleKing pale = w.winter.pale;
    if (!pale.active || pale.victory) {
        return;
    }

    // Falls back to the wyrm when the king unit is gone, so the threat is measured from whichever
    // form is present.
    SimUnit king = pale._unit(pale.king_id);
    if (king == null) {
        king = pale._unit(pale.wyrm_id);
    }

    if (king == null) {
        return;
    }

    if (near_defeat(king.pos)) {
        ride(_wounded, king.pos);
    }
}

public bool near_defeat(Vec2 king_pos) {
    // Percent becomes a fraction: with the defaults, a keep at or below 40% of max hp, or a king
    // within 28 units of the keep's edge, triggers the ride. Defeated players and dead or missing
    // keeps are skipped.
    double frac = _f(_only_below_hp, 40.0) / 100.0;
    double dist = _f(_only_within, 28.0);
    for (int i = 0; i < w.players.Count; i++) {
        SimPlayer p = w.players[i];
        if (p.defeated) {
            continue;
        }
        SimBuilding keep = w.entities.get(p.keep_id, null) as SimBuilding;
        if (keep == null || !keep.alive) {
            continue;
        }
        if (keep.hp <= keep.max_hp * frac || keep.edge_distance(king_pos) <= dist) {
            return true;
        }
    }

    return false;
}

public void on_king_fallen(Vec2 at, GdArray pts = null) {
    // The cinematic path wins even after a ride has been used, and it returns before the used
    // check.
    if (cinematic()) {
        _victory_cinematic(at, pts ?? new GdArray());
        return;
    }

    if (used || !wants(_defeated)) {
        return;
    }

    ride(_defeated, at);
    SimPaleKing pale = w.winter.pale;
    if (pale.victory_tick >= 0) {
        // Only extends a victory that is already pending, and never shortens it: with final_delay
        // 12 and tick_rate 20 the victory tick becomes at least now + 240.
        pale.victory_tick = maxi(pale.victory_tick, w.tick + I(_f(_final_delay, 12.0) * w.tick_rate));
    }
}

// Victory scene: picks a crest near the fallen king, pushes back a pending victory and announces the column.
public void _victory_cinematic(Vec2 at, GdArray pts) {
    // Guards the scene so it runs once; victory_tick also gates the crest values in hash_into.
    if (victory_tick >= 0) {
        return;
    }

    victory_tick = w.tick;
    target = at;
    crest = _crest(at, _v(_distance, 55.0), I(_v(_high_r, 8)));
    GdArray slots = new GdArray();
    for (int pi = 0; pi < w.players.Count; pi++) {
        SimPlayer pp = w.players[pi];
        if (pp.defeated) {
            continue;
        }

        slots.append(pp.slot);
        pp.achv(_dawn_ride);
    }

    // Only the unit count for the client event; no units are spawned here.
    long victory = I(_v(_troops, 240.0));
    SimPaleKing pale = w.winter.pale;
    if (pale.victory_tick >= 0) {
        pale.victory_tick = maxi(pale.victory_tick, w.tick + I(_v(_final_delay, 16.0) * w.tick_rate));
    }

    w.emit_public(new GdDict {
        { _kind, _winter_dawn },
        { _x, crest.x },
        { _y, crest.y },
        { _nx, at.x },
        { _ny, at.y },
        { _units, victory },
        { _slots, slots },
        { _speed, _v(_speed, 3.0) },
        { _fade, _v(_fade, 7.0) },
        { _delay, _v(_final_delay, 16.0) },
        { _pts, pts },
    });
}

public long per_house(long houses, bool vic = false) {
    long total = I(vic ? _v(_troops, 36.0) : _f(_troops, 36.0));
    // Splits troops evenly over the houses and clamps the result: 36 troops over 3 houses gives
    // 12, inside the 5..36 range. Zero houses is treated as one, giving 36.
    return clampi(roundi(total / (double)maxi(houses, 1)), I(cfg.get(_per_house_min, 5L)), I(cfg.get(_per_house_max, 36L)));
}

public void ride(string why, Vec2 at) {
    used = true;
    trigger = why;
    ride_tick = w.tick;
    target = at;
    List<SimPlayer> players = new List<SimPlayer>();
    for (int i = 0; i < w.players.Count; i++) {
        if (!w.players[i].defeated) {
            players.Add(w.players[i]);
        }
    }

    from = _origin(at);
    Vec2 dir = at - from;
    // A target on top of the origin has no direction, so the code falls back to +y to keep the
    // formation math finite.
    dir = dir.length() > 0.01 ? dir / (double)dir.length() : new Vec2(0.0, 1.0);
    Vec2 flank = new Vec2(-dir.y, dir.x);
    long per = per_house(players.Count);
    GdDict mix = Dn(cfg.get(_composition, new GdDict {
            { _pike, 1L },
            { _arbalest, 2L },
        }));
    GdArray kinds = mix.keys();
    // Sorting the keys fixes the spawn order across peers; with the default mix the order is
    // arbalest then pike.
    kinds.sort();
    long wsum = 0;
    for (int ki = 0; ki < kinds.Count; ki++) {
        wsum += maxi(I(mix[kinds[ki]]), 0L);
    }

    double hp_mult = _f(_hp_mult, 1.0);
    GdArray ids = new GdArray();
    long n = 0;
    for (int pi = 0; pi < players.Count; pi++) {
        SimPlayer p = players[pi];
        long left = per;
        for (int ki = 0; ki < kinds.Count && left > 0; ki++) {
            string kind = S(kinds[ki]);
            if (p.unit_def(kind).is_empty()) {
                continue;
            }

            // The last kind takes whatever is left, so rounding cannot lose units: with per 12 and
            // weights 2 and 1, arbalest gets min(12, round(12*2/3)) = 8 and pike gets the
            // remaining 4. A kind the player cannot field is skipped, and if that kind is the last
            // one, its remainder is not spawned.
            long share = ki == kinds.Count - 1 ? left : mini(left, roundi((double)per * (double)maxi(I(mix[kind]), 0L) / (double)maxi(wsum, 1L)));
            for (long i = 0; i < share; i++) {
                // n runs across all players, giving rows of eight: each row sits 2.4 further back
                // along dir, and columns sit 2.2 apart around the centre line (-7.7 to +7.7). For
                // example, n = 9 is row 1, column 1, at offset -5.5.
                Vec2 spot = from - dir * (2.4 * (n / 8)) + flank * (2.2 * (n % 8 - 3.5));
                SimUnit s = w.spawn_unit(p.slot, kind, spot);
                // The def is copied before its pop is zeroed, so the shared unit definition stays
                // unchanged for other units. The player's pop is first lowered by the def's pop
                // value.
                s.def = s.def.duplicate(false);
                p.pop -= I(s.def.get(_pop, 1L));
                s.def[_pop] = 0L;
                if (hp_mult != 1.0) {
                    s.max_hp = roundf(s.max_hp * hp_mult);
                    s.hp = s.max_hp;
                }

                s.facing = DetMath.angle(dir);
                // Destinations repeat the column offsets at half spacing around the target.
                w.ai.order_move(s, at + flank * (2.0 * (n % 8 - 3.5)) * 0.5, true);
                riders.Add(s);
                ids.append(s.id);
                n++;
            }

            left -= share;
        }
    }

    for (int pi = 0; pi < players.Count; pi++) {
        players[pi].achv(_dawn_ride);
    }

    // Leaving is scheduled from the ride tick: 150 seconds at tick_rate 20 is 3000 ticks.
    leave_tick = w.tick + I(_f(_duration, 150.0) * w.tick_rate);
    _dawn_fear(at);
    w.emit_public(new GdDict {
            { _kind, _dawn_ride },
            { _why, why },
            { _x, from.x },
            { _y, from.y },
            { _nx, at.x },
            { _ny, at.y },
            { _ids, ids },
            { _units, (long)ids.Count },
        });
}
// Where the victory column gathers: candidate spots on a ring around the fall point, away from
// the nearest keep; the highest open, roomy cell wins, otherwise the ride origin is used.
public Vec2 _crest(Vec2 at, double dist, long high_r) {
    Vec2 towards = at;
    // Finds the living keep closest to the fall point; with none, towards stays at the fall point
    // and gap becomes zero, which turns off the away-from-keep filter.
    double best_d = INF;
    for (int i = 0; i < w.players.Count; i++) {
        SimBuilding keep = w.entities.get(w.players[i].keep_id, null) as SimBuilding;
        if (keep == null || !keep.alive) {
            continue;
        }

        double dd = keep.pos.distance_squared_to(at);
        if (dd < best_d) {
            best_d = dd;
            towards = keep.pos;
        }
    }

    double edge = 6.0;
    double gap = towards.distance_to(at);
    Vec2 size = w.map.world_size();
    Vec2 best_c = at;
    double best = -INF;
    // Sixteen candidate spots 22.5 degrees apart. Spots that map clamping pulls within 0.6*dist of
    // the fall point are dropped, as are spots closer to the keep than the fall point is.
    for (long i = 0; i < 16; i++) {
        Vec2 p = at + DetMath.dir(i * TAU / 16.0) * dist;
        Vec2 c = new Vec2(clampf(p.x, edge, size.x - edge), clampf(p.y, edge, size.y - edge));
        if (c.distance_to(at) < dist * 0.6) {
            continue;
        }

        if (gap > 0.01 && c.distance_to(towards) < gap) {
            continue;
        }

        Vec2i ctr = w.nav.to_cell(c);
        // Scans a (2*high_r+1)-cell square, 17x17 for high_r 8, around each candidate for free,
        // dry, non-rock cells.
        for (long y = ctr.y - high_r; y <= ctr.y + high_r; y++) {
            for (long x = ctr.x - high_r; x <= ctr.x + high_r; x++) {
                Vec2i cell = new Vec2i(x, y);
                if (!w.nav.is_free(cell) || w.map.is_rock(cell) || w.map.is_water(cell)) {
                    continue;
                }

                long nb = 0L;
                for (long dy = -3; dy <= 3; dy++) {
                    for (long dx = -3; dx <= 3; dx++) {
                        if (w.nav.is_free(new Vec2i(x + dx, y + dy))) {
                            nb++;
                        }
                    }
                }

                // A cell needs at least 40 free cells in its 7x7 neighbourhood of 49.
                if (nb < 40L) {
                    continue;
                }

                // Open room outweighs height: a cell at height 300 with 45 free neighbours scores
                // 3 + 18 = 21.
                double score = w.map.height_at_cell(cell) / 100.0 + 0.4 * nb;
                if (score > best) {
                    best = score;
                    best_c = w.nav.cell_center(cell);
                }
            }
        }
    }

    // When no cell passes, best is still -INF, and the ride origin is used instead.
    return best > -INF ? best_c : _origin(at);
}

// The ride starts to the side of the line from the nearest keep to the target.
public Vec2 _origin(Vec2 at) {
    Vec2 towards = at;
    double best = INF;
    for (int i = 0; i < w.players.Count; i++) {
        SimBuilding keep = w.entities.get(w.players[i].keep_id, null) as SimBuilding;
        if (keep == null || !keep.alive) {
            continue;
        }

        double d = keep.pos.distance_squared_to(at);
        if (d < best) {
            best = d;
            towards = keep.pos;
        }
    }

    Vec2 dir = at - towards;
    // The direction points from the nearest keep to the target; the two candidates lie at +/- its
    // perpendicular, dist away.
    dir = dir.length() > 0.01 ? dir / (double)dir.length() : new Vec2(0.0, -1.0);
    Vec2 flank = new Vec2(-dir.y, dir.x);
    double dist = _f(_distance, 55.0);
    Vec2 size = w.map.world_size();
    double edge = 4.0;
    Vec2 best_c = at;
    double best_d = -1.0;
    for (int s = 0; s < 2; s++) {
        Vec2 p = at + (s == 0 ? flank : -flank) * dist;
        Vec2 c = new Vec2(clampf(p.x, edge, size.x - edge), clampf(p.y, edge, size.y - edge));
        double d = c.distance_to(at);
        // Keeps the side that ends up farther from the target after clamping to the map; the 0.5
        // margin favours the first side when both are about equal.
        if (d > best_d + 0.5) {
            best_d = d;
            best_c = c;
        }
    }

    best_c = SimRelief.high_spot(w.map, best_c, 6L);
    // Snaps to an open cell within 12 cells, using the first player's team, so at least one player
    // must exist; an out-of-bounds result keeps the high spot.
    Vec2i pick = w.nav.nearest_open(w.players[0].team, w.nav.to_cell(best_c), 12L);
    return w.nav.in_bounds(pick) ? w.nav.cell_center(pick) : best_c;
}

// Scares fearful units around the target away from the ride's origin.
public void _dawn_fear(Vec2 at) {
    double r = _f(_radius, 45.0);
    // At least one tick of fear even when the configured duration rounds to zero.
    long dur = maxi(I(_f(_fear_duration, 5.0) * w.tick_rate), 1L);
    _tmp.Clear();
    (w.team_hash[254L] as SpatialHash).query(at, r + 1.0, _tmp);
    for (int i = 0; i < _tmp.Count; i++) {
        SimUnit u = _tmp[i] as SimUnit;
        // Units flee from the ride's origin, so fear pushes them away from the arriving column.
        if (u != null && SimOathHost.fearful(w, u, 0L) && u.pos.distance_to(at) <= r) {
            SimOathHost.scare(w, u, from, dur);
            scared += 1L;
        }
    }
}

public void _hunt() {
    bool live = false;
    // Skips the whole pass unless at least one rider is alive and idle, which avoids collecting
    // the chorus for nothing.
    for (int i = 0; i < riders.Count && !live; i++) {
        live = riders[i].alive && riders[i].order == OrderKind.Idle;
    }

    if (!live) {
        return;
    }

    SimOathHost.collect_chorus(w, _chorus);
    for (int i = 0; i < riders.Count; i++) {
        SimUnit u = riders[i];
        // Dead riders, busy riders and garrisoned riders are left alone.
        if (!u.alive || u.order != OrderKind.Idle || u.garrison_id != 0L) {
            continue;
        }

        SimUnit c = SimOathHost.chorus_target(w, _chorus, u.pos, _f(_chorus_within, 40.0));
        Vec2 dest = c != null ? c.pos : w.oath_host.front_point(u.pos, u.id);
        // Without a chorus target, riders already within 6 units of their front point stay put
        // instead of getting a new order.
        if (c == null && dest.distance_to(u.pos) < 6.0) {
            continue;
        }

        w.ai.order_move(u, dest, true);
        hunts += 1L;
    }
}

public void _leave() {
    left = true;
    GdArray ids = new GdArray();
    for (int i = 0; i < riders.Count; i++) {
        SimUnit s = riders[i];
        if (!s.alive) {
            continue;
        }

        ids.append(s.id);
        w.logistics.on_dismissed(s);
        // The dismissing flag is set only around each kill, so removal runs under that flag rather
        // than as an ordinary death.
        w.dismissing = true;
        w.kill(s, -1L);
        w.dismissing = false;
    }

    w.emit_public(new GdDict {
            { _kind, _winter_ride_end },
            { _ids, ids },
        });
}

public GdArray resync_msgs() {
    GdArray msgs = new GdArray();
    // Empty before a ride and after the column has left; otherwise the ride event is rebuilt with
    // only living rider ids and flagged as a resync.
    if (!used || left) {
        return msgs;
    }

    GdArray ids = new GdArray();
    for (int i = 0; i < riders.Count; i++) {
        if (riders[i].alive) {
            ids.append(riders[i].id);
        }
    }

    msgs.append(new GdDict {
            { _kind, _dawn_ride },
            { _why, trigger },
            { _x, from.x },
            { _y, from.y },
            { _nx, target.x },
            { _ny, target.y },
            { _ids, ids },
            { _units, (long)ids.Count },
            { _resync, true },
        });
    return msgs;
}

public void hash_into(List<double> f) {
    // Values are appended in a fixed order; the crest only after the victory scene, and the ride
    // fields only after a ride. Changing the order or the set of fields changes the sequence that
    // is produced.
    if (victory_tick >= 0) {
        f.append(victory_tick);
        f.append(crest.x);
        f.append(crest.y);
    }

    if (!used) {
        return;
    }

    f.append(ride_tick);
    f.append(leave_tick);
    f.append(left ? 1.0 : 0.0);
    f.append(scared);
    long alive = 0L;
    for (int i = 0; i < riders.Count; i++) {
        if (riders[i].alive) {
            alive += 1L;
        }
    }

    f.append(alive);
}
}
