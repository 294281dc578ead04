namespace Quavira.Sim.Sim;

using System;
using System.Collections.Generic;

using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

/// <summary>
/// Формации: расстановка (assign/assign_spec/join), общая скорость (sync_speeds), путь юнита (unit_path),
/// застревание (no_progress/keeps_trying/_remaining), расталкивание (sep_flags/sep_collide/sep_share),
/// точки доступа (access_point/node_access).
/// </summary>
public class SimFormation
{
    public static bool legacy = false;                       // старое поведение
    public const long SYNC_TICKS = 3;                        // пересчёт «единых ног» раз в N тиков
    public const double CATCH_DIST = 8;                      // на столько обгонять/отставать позицией в строю
    public const double MIN_FACTOR = 0.55;
    public const double MAX_FACTOR = 2;
    public static readonly List<double> LANE_FACTORS = new() { 1.0, 0.6, 0.3, 0.0 };
    public const double MAX_LANE = 12;                       // предел бокового сдвига
    public const long STUCK_TICKS = 10;                      // без прогресса ≥ столько тиков → пересмотр пути
    public const double PROGRESS_EPS = 0.4;
    public const double CROWD_ARRIVE = 2.6;                  // «уже рядом → считаем прибывшим»; порог нарастает с попытками
    public const double SIDESTEP = 2.2;                      // пинок в бок; сторона чередуется
    public const long MAX_TRIES = 5;                         // пересмотров пути за приказ; дальше — сдаёмся, если не keeps_trying
    public const double GIVE_UP_FAR = 10;                    // дальше от цели — не сдаёмся (см. keeps_trying)
    public const double WAYPOINT_M = 1000;                   // вес одной оставшейся точки пути
    public const long SEP_IDLE = 1;
    public const long SEP_ECON = 2;
    public const long SEP_MOVING = 4;

    public static long class_rank(SimUnit u)
    {
        if (u.has_class(Cls.Big)) return 3;
        if (u.has_class(Cls.Steam)) return 2;
        if (u.is_worker) return 1;
        return 0;
    }

    public static List<SimUnit> _sorted(List<SimUnit> units)
    {
        var sorted = units.duplicate(false);
        sorted.sort_custom((a, b) =>
        {
            long ra = class_rank(a), rb = class_rank(b);
            // Sorted by class rank, then by id, so slot order is the same on every machine.
            return ra != rb ? ra < rb : a.id < b.id;
        });
        return sorted;
    }

    /// <summary>[sorted, slots, facing]; ширина строя — по типу формации.</summary>
    public static Godot.GdArray assign(List<SimUnit> units, Godot.Vec2 target, string ftype, GdDict rules)
    {
        var n = units.Count;
        var center = Vec2.ZERO;
        for (int i0 = 0, i0_max = units.Count; i0 < i0_max; i0++)
        {
            var u = units[i0];
            center += u.pos;
        }
        // An empty list divides by zero here; callers must pass at least one unit.
        center /= (double)n;
        var facing = target - center;
        // Below 0.5 the heading is unstable, so a fixed upward facing is used.
        facing = facing.length() > 0.5 ? facing.normalized() : new Vec2(0, -1);
        if (n == 1) return Godot.GdArray.Of(units.duplicate(false), new List<Vec2> { target }, (double)DetMath.angle(facing));
        var fd = D(rules[Rif.RULE_FORMATION]);
        var gap = F(fd[Ail.FORMATION_GAP]);
        long need;
        if (ftype == Ail.FORMATION_LINE)
            need = maxi(I(fd[Ail.LINE_MIN]), ceili(sqrt(F(n)) * F(fd[Ail.FORMATION_COLUMN_GAP])));
        else
            need = ceili(sqrt(F(n)));
        // Width in slots is capped at the unit count; the formation width is (need − 1) × gap.
        need = clampi(need, 1, n);
        return assign_spec(units, target, DetMath.angle(facing), (need - 1) * gap, rules);
    }

    /// <summary>[sorted, slots, facing] при явных center, facing, width.</summary>
    public static Godot.GdArray assign_spec(List<SimUnit> units, Godot.Vec2 center, double facing, double width, GdDict rules)
    {
        var sorted = _sorted(units);
        var roles = new Godot.GdArray();
        var poss = new List<Vec2>();
        for (int i = 0, i_max = sorted.Count; i < i_max; i++)
        {
            var u = sorted[i];
            roles.Add(FormationLayout.role_of(u.classes, u.is_worker));
            poss.append(u.pos);
        }
        var slotsV = FormationLayout.slots(roles, poss, center, facing, width, F(D(rules[Rif.RULE_FORMATION])[Ail.FORMATION_GAP]));
        var slots = new List<Vec2>();
        for (int i = 0, i_max = slotsV.Count; i < i_max; i++) slots.append(slotsV[i]);
        return Godot.GdArray.Of(sorted, slots, facing);
    }

    public static void join(Godot.GdArray units, double speed)
    {
        // The first unit's id becomes the group id, so units must be non-empty.
        long fid = ((SimUnit)units[0]).id;
        for (int i = 0, i_max = units.Count; i < i_max; i++)
        {
            var u = (SimUnit)units[i];
            u.formation_group = fid;
            u.formation_speed = speed;
        }
    }

    public static bool _marching(SimUnit u) =>
        u.alive && u.group_speed > 0 && (u.order == Ord.MOVE || u.order == Ord.ATTACK_MOVE);

    public static void sync_speeds(SimWorld w)
    {
        // Recomputed only every SYNC_TICKS ticks; speeds between updates stay unchanged.
        if (w.tick % SYNC_TICKS != 0) return;                                                 // раз в несколько тиков достаточно
        var groups = new GdDict();
        for (int i = 0, i_max = w.units.Count; i < i_max; i++)
        {
            var u = w.units[i];
            if (u.formation_group == 0) continue;
            // A stopped or dead unit is dropped from its group here, not only skipped for this
            // tick.
            if (u.group_speed <= 0 || !u.alive)                                                // формация распалась — отпустить ногу
            {
                u.formation_group = 0;
                continue;
            }
            if (!_marching(u)) continue;
            if (!groups.has(u.formation_group)) groups[u.formation_group] = new Godot.GdArray();
            ((Godot.GdArray)groups[u.formation_group]).Add(u);
        }
        foreach (var fid in groups.keys())
        {
            var g = (Godot.GdArray)groups[fid];
            var dists = new List<float>();
            dists.resize(g.Count);
            long n = g.Count;
            for (long i = 0; i < n; i++)
            {
                var u = (SimUnit)g[(int)i];
                dists[(int)i] = (float)u.pos.distance_to(u.goal);
            }
            var ds = new List<float>(dists);
            GodotSort.SortCustom(ds, (a, b) => a < b);
            // Upper median: with 4 units sorted distances 3, 5, 6, 9 give med = 6 (index 2).
            double med = ds[ds.Count / 2];
            for (long i = 0; i < n; i++)
            {
                var u = (SimUnit)g[(int)i];
                // Units behind the median speed up and those ahead slow down; 16 units farther
                // than med gives 1 + 16/8 = 3, clamped to 2, while 8 closer gives 0, clamped to
                // 0.55.
                var m = g.Count >= 2 ? clampf(1 + (dists[(int)i] - med) / CATCH_DIST, MIN_FACTOR, MAX_FACTOR) : 1d;
                u.group_speed = u.formation_speed * m;
            }
        }
    }

    /// <summary>
    /// Путь юнита формации: общий путь shared, сдвинутый вбок на смещение юнита от цели; в каждом изломе
    /// пробуются доли LANE_FACTORS. Пусто, если shared короче 2 точек или сдвиг нигде не проходит.
    /// </summary>
    public static List<Vec2> unit_path(NavGrid nav, long team, List<Vec2> shared, Vec2 from, Vec2 goal, Vec2 target)
    {
        var last = shared.Count;
        var path = new List<Vec2>();
        if (last < 2) return path;                                                      // обход не нужен — пустой путь
        if (legacy) { path = shared.duplicate(false); path[(int)(last - 1)] = goal; return path; }
        var fwd = (shared[(int)(last - 1)] - shared[(int)(last - 2)]).normalized();                  // направление последнего отрезка
        // The lateral offset is the unit's slot displacement from the formation target, projected
        // on the left normal of the final segment and capped at ±MAX_LANE.
        var lat = clampf((goal - target).dot(new Vec2(-fwd.y, fwd.x)), -MAX_LANE, MAX_LANE);   // боковой пропуск
        var prev = from;
        for (long i = 0; i < last - 1; i++)                                                 // «тень» пути: боковой пропуск с переменной силой
        {
            var inTo = (shared[(int)i] - (i > 0 ? shared[(int)(i - 1)] : from)).normalized();
            // The first turn's incoming direction is measured from the unit's own position, since
            // no earlier shared point exists.
            var outTo = (shared[(int)(i + 1)] - shared[(int)i]).normalized();
            var bis = inTo + outTo;
            // When the two segments double back, inTo + outTo nearly cancels; below squared length
            // 0.01 the outgoing direction is used so the offset never flips or goes to zero.
            bis = bis.length_squared() > 0.01 ? bis.normalized() : outTo;
            var perp = new Vec2(-bis.y, bis.x);
            var placed = false;
            // Factors are tried from the full offset down to zero, so a corner that is too tight
            // pulls the waypoint back toward the shared path before giving up.
            for (int fi = 0, fi_max = LANE_FACTORS.Count; fi < fi_max; fi++)
            {
                var f = LANE_FACTORS[fi];
                var wp = shared[(int)i] + perp * lat * f;
                if (!nav.blocked(team, wp) && nav.line_clear(team, prev, wp)) { path.append(wp); prev = wp; placed = true; break; }
            }
            if (!placed) return new List<Vec2>();                                             // тень не входит — юнит добирается своим обходом
        }
        path.append(goal);                                                    // исходная цель
        return path;
    }

    /// <summary>Проверка застревания: true — считать прибывшим или сдавшимся; иначе при застревании пинок в бок или сброс пути.</summary>
    public static bool no_progress(SimWorld w, SimUnit u, Vec2 goal)
    {
        if (legacy) return false;
        var d = u.pos.distance_to(goal);
        var rem = _remaining(w, u, goal, d);
        // A goal shift over 1.5 units (squared 2.25) is treated as a new order and restarts
        // progress tracking.
        var changed = u.progress_goal.distance_squared_to(goal) > 2.25;
        // A gap of more than one tick since the last call means this check was not running every
        // tick, so stale bests are discarded.
        var restart = w.tick - u.progress_seen > 1;                                        // стоял — приказ мог смениться
        u.progress_seen = w.tick;
        // While a path request is pending, the baseline is refreshed each tick without resetting
        // the try count, so waiting for a path is never counted as being stuck.
        if (changed || restart || u.path_pending)
        { if (changed || restart) u.unstick_tries = 0; u.progress_goal = goal; u.progress_best = d; u.progress_best_path = rem; u.progress_tick = w.tick; return false; }
        // Progress counts if either the straight distance or the remaining path shrinks by more
        // than PROGRESS_EPS; the path measure catches detours that move away from the goal.
        if (d < u.progress_best - PROGRESS_EPS || rem < u.progress_best_path - PROGRESS_EPS)
        { u.progress_best = minf(d, u.progress_best); u.progress_best_path = minf(rem, u.progress_best_path); u.progress_tick = w.tick; return false; }
        if (w.tick - u.progress_tick < STUCK_TICKS) return false;                              // короткий плохой ход не считается застреванием
        // The path best is set to infinity so that after a sidestep or reset any finite path
        // remaining counts as progress.
        u.progress_best = d; u.progress_best_path = double.PositiveInfinity; u.progress_tick = w.tick;
        u.unstick_tries++;                                                                      // 1, 2, 3 … — пересмотры за приказ
        // The arrival radius grows 0.3 per try: after the first try 2.9, after the fifth 4.1.
        if (d < CROWD_ARRIVE + 0.3 * u.unstick_tries) return true;                              // уже у цели (стоят груженые в очереди) — считаем прибывшим
        if (u.unstick_tries > MAX_TRIES)
        {
            if (!keeps_trying(w, u, d)) return true;                                             // сдался
            // Resetting instead of giving up means far goals on move orders get an unlimited cycle
            // of sidesteps and path resets.
            u.unstick_tries = 0;                                                                // цель ещё далеко — новый счёт
        }
        var nteam = w.nav_team(u);                                                            // пересмотры на своей карте
        if (u.unstick_tries % 2 == 1)                                                            // нечётные — пинок в бок; чётные — сброс пути
        {
            var next = goal;
            if (u.path_i < u.path.Count) next = u.path[(int)u.path_i];
            var dir = (next - u.pos).normalized();
            // The starting side depends on id and flips every two tries, so neighbours nudge in
            // opposite directions and a unit that already tried one side tries the other next.
            var order = (u.id + u.unstick_tries / 2) % 2 == 0 ? new List<double> { 1, -1 } : new List<double> { -1, 1 };
            for (int oi = 0, oi_max = order.Count; oi < oi_max; oi++)
            {
                var s = order[oi];
                // The nudge is SIDESTEP across the heading plus 0.6 forward, so the unit does not
                // just slide sideways in place.
                var wp = u.pos + new Vec2(-dir.y, dir.x) * (SimFormation.SIDESTEP * s) + dir * 0.6;
                if (!w.nav.blocked(nteam, wp) && w.nav.line_clear(nteam, u.pos, wp))
                {
                    var np = new List<Vec2> { wp };
                    for (long end = u.path.Count, j = u.path_i; j < end; j++) np.append(u.path[(int)j]);
                    // With no remaining waypoints, the goal is appended so the path does not end
                    // at the sidestep point.
                    if (np.Count == 1) np.append(goal);
                    u.path = np; u.path_i = 0; return false;
                }
            }
        }
        // Reached on even tries or when both sidestep points are blocked.
        u.clear_path();                                                                        // путь сбрасывается
        return false;
    }

    public static bool keeps_trying(SimWorld w, SimUnit u, double d) =>
        u.owner < w.players.Count && d >= GIVE_UP_FAR && !u.path_partial && (u.order == Ord.MOVE || u.order == Ord.ATTACK_MOVE);

    /// <summary>Остаток пути: WAYPOINT_M за каждую точку после ближайшей плюс расстояние до ближайшей;
    /// бесконечность, если своего пути к этой цели нет.</summary>
    public static double _remaining(SimWorld _w, SimUnit u, Vec2 goal, double _d)
    {
        var segs = u.path.Count - u.path_i;
        // Needs at least two unread points; with one left, distance alone already measures
        // progress.
        if (segs <= 1 || u.path_goal.distance_squared_to(goal) > 2.25) return double.PositiveInfinity;          // свой путь к другой точке
        // Example: three points left, 4 units to the next gives 2 × 1000 + 4 = 2004, so passing a
        // waypoint always outweighs any distance change.
        return F(segs - 1) * WAYPOINT_M + u.pos.distance_to(u.path[(int)u.path_i]);
    }

    /// <summary>Флаги расталкивания: SEP_* по приказу, выше 4 бит — команда (owner + 2).</summary>
    public static long sep_flags(SimUnit u)
    {
        long f = 0;
        if (legacy) return u.owner + 2 << 4;                                  // прежний счёт
        switch (u.order)
        {
            case Ord.NONE: f = SEP_IDLE; break;
            case Ord.MOVE:
            case Ord.ATTACK_MOVE: f = SEP_MOVING; break;
            case Ord.ENTER_SMB: case Ord.BUILD:
            case Ord.RAM: case Ord.DETONATE: f = u.is_worker ? SEP_ECON | SEP_MOVING : SEP_MOVING; break;
        }
        // In C# + binds tighter than <<, so this is f | ((owner + 2) << 4); the +2 keeps the team
        // field nonzero.
        return f | u.owner + 2 << 4;                                          // 4 бита флагов, выше — команда
    }

    /// <summary>Сталкиваются, если не оба экономические или команды разные.</summary>
    public static bool sep_collide(long fi, long fj) =>
        (fi & fj & SEP_ECON) == 0 || !(fi >> 4 == fj >> 4);

    /// <summary>Доля i при расталкивании.</summary>
    public static double sep_share(long fi, long fj)
    {
        // Only the idle bit decides the split; moving and economic units are treated alike here.
        var ei = fi & SEP_IDLE; var ej = fj & SEP_IDLE;                            // idle у i и j
        if (ei == ej) return 0.5;
        // Shares of a pair always sum to 1: 0.85/0.15 when exactly one is idle, otherwise 0.5
        // each.
        return ei != 0 ? 0.85 : 0.15;                                             // стоящий расступается больше
    }

    /// <summary>
    /// Точка доступа к зданию: ближайшая к юниту точка границы, сдвинутая вдоль границы по id юнита.
    /// </summary>
    public static Vec2 access_point(SimBuilding b, SimUnit u)
    {
        if (legacy) return b.pos;                                             // прежняя цель в центре
        var p = b.closest_point(u.pos);
        var dir = u.pos - p;                                                 // луч b → u, u снаружи
        // A unit already on the boundary gives a zero ray, so the building centre is used instead;
        // if that is also zero, RIGHT is used.
        if (dir.length_squared() < 0.0001) dir = u.pos - b.pos;
        dir = dir.length_squared() > 0.0001 ? dir.normalized() : Vec2.RIGHT;
        // юниты встают ВДОЛЬ границы, не в одну точку
        var side = new Vec2(-dir.y, dir.x);
        // id % 5 − 2 gives offsets −2..2 times 0.9, so five neighbouring ids spread up to 1.8 to
        // either side, then are snapped back onto the boundary.
        return b.closest_point(p + side * (F(u.id % 5) - 2) * 0.9);
    }

    /// <summary>
    /// Точка доступа к узлу: предпочтительная точка со стороны склада; если её тайл занят или недостижим —
    /// ближайший к ней свободный связный тайл из 8 соседей клетки узла.
    /// </summary>
    public static Vec2 node_access(SimWorld w, GdDict node, SimUnit u)
    {
        var pos = (Vec2)node[Ail.POS];                                         // центр узла
        if (legacy) return pos;                                              // прежняя цель в центре
        var dir = u.pos - pos;
        var de = w.entities.@get(u.dropoff_id, null) as SimEntity;
        if (de != null && de.alive) dir = de.pos - pos;                      // сторона склада
        if (dir.length_squared() < 0.0001) dir = Vec2.RIGHT;
        var step = w.map.cell_size * 0.9;
        // The rotation is (id % 5 − 2) × 0.5, from −1 to 1, and the distance is 0.9 of a cell, so
        // the point stays near the node's own cell.
        var pref = pos + DetMath.rotated(dir.normalized(), (F(u.id % 5) - 2) * 0.5) * step;   // разброс по id: стабильно, но не все к одному тайлу
        long team = w.nav_team(u);                                      // доступ к своему участку
        var myGrp = w.reach_cell(team, u.pos);
        var prefCell = w.nav.to_cell(pref);
        // The preferred point is only used if its cell is free and in the same connected region as
        // the unit.
        if (!w.nav.blocked_cell(team, prefCell) && w.nav.connected(team, myGrp, prefCell)) return pref;
        var cBase = (Vec2i)node[Ail.CELL];
        var best = pref;
        var bestD = double.MaxValue;
        for (long dy = -1; dy <= 1; dy++)                                                    // запасной — ближайший свободный тайл рядом
            for (long dx = -1; dx <= 1; dx++)
            {
                if (dx == 0 && dy == 0) continue;
                var c = cBase + new Vec2i((int)dx, (int)dy);
                if (w.nav.blocked_cell(team, c) || !w.nav.connected(team, myGrp, c)) continue;
                // Fallback points sit 0.85 of a cell from the node centre, so they are slightly
                // inside the neighbour cell.
                var alt = pos + new Vec2((float)dx, (float)dy) * (w.map.cell_size * 0.85);
                var ad = alt.distance_squared_to(pref);
                if (ad < bestD) { best = alt; bestD = ad; }
            }
        // If no neighbour is free and connected, pref is returned even though it was rejected.
        return best;
    }
}
