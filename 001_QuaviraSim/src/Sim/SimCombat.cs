/*
 * Applies per-unit combat modifiers read from the rules' classes table: shield walls, charges,
 * morale, attrition and the veteran and kill-credit bookkeeping. The constructor caches config
 * sub-tables and derived numbers into fields. When update is called, it walks all units to track
 * charge run-up, refresh veteran auras and heals, evaluate morale on a staggered schedule and
 * drain attrition. Other combat code reads multipliers such as taken_mult, attack_mult,
 * elevated_mult and charge_mult, and calls record_hit on each damaging hit. It then calls
 * on_unit_killed, which uses kill_shares over those assist slots to split kill XP through gain_xp.
 * Death and leader records are time-ordered lists that _prune trims and _eval_morale scans; flags
 * and hash_into export unit state.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

/// <summary>Per-unit combat effects: shield walls, charges, morale, attrition and kill credit.</summary>
public partial class SimCombat
{
    public SimWorld w;
    /// <summary>
    /// cfg is the rules' classes table; the other dictionaries are its sub-tables read in the
    /// constructor, and each is an empty dictionary when its key is absent.
    /// </summary>
    public GdDict cfg = new(), sw = new(), ch = new(), mo = new(), vet = new(), att = new();
    public SimShieldLine line;
    /// <summary>
    /// _elev_mult keeps the reciprocal of the configured multiplier, with the divisor floored at
    /// 0.01 so the stored value never exceeds 100.
    /// </summary>
    public GdArray _elev_classes = new(); public double _elev_mult = 1; public bool _elev_rampart = false;
    /// <summary>
    /// Rank XP thresholds; their count is max_rank, and gain_xp promotes to one more than the index
    /// of the last threshold reached.
    /// </summary>
    public GdArray _xp = new();
    /// <summary>
    /// Cosine of half the shield-wall arc; the default 180° gives cos 90° = 0, so the whole forward
    /// half-plane counts as front.
    /// </summary>
    public double _front_cos;
    /// <summary>
    /// Intervals in ticks, clamped to at least 1 so the modulo tests in update never divide by
    /// zero.
    /// </summary>
    public long _morale_every = 10, _att_every = 10;
    /// <summary>
    /// _deaths and _leaders hold [pos, team, tick] entries appended in tick order, which lets
    /// _prune drop expired ones from the front only.
    /// </summary>
    public GdArray _deaths = new(), _leaders = new(), _tmp = new();
    /// <summary>
    /// _supply_keys is used as a set of building type keys; _att_note maps owner to the first tick
    /// another attrition notice may be emitted.
    /// </summary>
    public GdDict _supply_keys = new(), _att_note = new();
    public long _assist_window = 300, _assist_slots = 6;
    public double _killer_share = 0.25;
    /// <summary>
    /// Scratch output of kill_shares, sized to the slot count plus one so a killer missing from the
    /// slots can still be appended.
    /// </summary>
    public List<int> share_ids = new();
    public List<double> share_w = new();
    public long share_n = 0;
    /// <summary>When set, the combat-class effects are skipped.</summary>
    public bool disabled = false;
    /// <summary>
    /// Bits packed by flags: F_RANK masks the low two bits of the rank and F_RANK_HI marks rank 4
    /// or more.
    /// </summary>
    public const long F_RANK = 3, F_SHIELD = 4, F_WAVER = 8, F_ATTRITION = 16, F_CHARGE = 32, F_HUNGER = 64, F_DESERTER = 128, F_RANK_HI = 128;

    /// <summary>
    /// Order matters: line needs sw, _rush_load needs cfg and w, and _vet_init runs last because it
    /// reads _xp, vet and mo.
    /// </summary>
    public SimCombat(SimWorld world)
    {
        w = world;
        cfg = D(w.rules.get<GdDict>(K.CLASSES, new GdDict()));
        sw = D(cfg.get<GdDict>(K.SW, new GdDict()));
        line = new SimShieldLine(w, sw);
        ch = D(cfg.get<GdDict>(K.CHARGE, new GdDict()));
        _rush_load();
        mo = D(cfg.get<GdDict>(K.MORALE, new GdDict()));
        vet = D(cfg.get<GdDict>(K.VET, new GdDict()));
        att = D(cfg.get<GdDict>(K.ATT, new GdDict()));
        _xp = A(vet.get<GdArray>(K.XP, GdArray.Of(3L, 8L, 15L)));
        // Half-arc cosine; an arc of 120° gives cos 60° = 0.5.
        _front_cos = DetMath.cos(deg_to_rad(F(sw.get<double>(K.ARC, 180.0))) * 0.5);
        _morale_every = maxi(I(mo.get<long>(K.EVERY, 10)), 1);
        _att_every = maxi(I(att.get<long>(K.EVERY, 10)), 1);
        var a = D(vet.get<GdDict>(K.ASSIST, new GdDict()));
        // Seconds to ticks: the 15 s default at 20 ticks per second gives 300.
        _assist_window = maxi(I(F(a.get<double>(K.WINDOW, 15.0)) * (double)w.tick_rate), 1);
        _assist_slots = clampi(I(a.get<long>(K.SLOTS, 6)), 1, 16);
        _killer_share = clampf(F(a.get<double>(K.KILLER, 0.25)), 0, 1);
        // One extra entry beyond the assist slots for the appended killer share.
        share_ids.resize(_assist_slots + 1); share_w.resize(_assist_slots + 1);
        var sk = A(att.get<GdArray>(K.SUPPLY_KEYS, new GdArray()));
        for (int i = 0; i < sk.Count; i++) _supply_keys[S(sk[i])] = true;
        var e = D(cfg.get<GdDict>(K.ELEV, new GdDict()));
        _elev_classes = A(e.get<GdArray>(K.ELEV_CLASSES, new GdArray()));
        // A configured multiplier of 1.25 stores 0.8, and 0.5 stores 2.0.
        _elev_mult = 1.0 / maxf(F(e.get<double>(K.ELEV_MULT, 1.0)), 0.01);
        _elev_rampart = B(e.get<bool>(K.RAMPART, false));
        _vet_init();
    }

    /// <summary>A countable fighting man: not a worker, cart or air unit, not a neutral band unit,
    /// not of the excluded classes and not a supply point.</summary>
    public static bool is_soldier(SimUnit u)
    {
        // Owner values 253 and above are excluded.
        return !u.is_worker && !u.is_cart && !u.is_air && u.owner < 253L
            && !u.classes.Has(K.RECRUIT) && !u.classes.Has(K.SUPPLY) && !u.classes.Has(K.MOBILE_SUPPLY)
            && !u.def.has(K.SUPPLY_PT);
    }

    public void update()
    {
        if (disabled) return;
        long tk = w.tick;
        // on_b gates the interval work (pruning, aura, heal, morale); on_m only gates morale.
        bool on_b = tk % _morale_every == 0, on_m = w.rule_on(K.MORALE);
        // Attrition runs on its own interval and only with a positive season rate and the rule on.
        bool on_a = tk % _att_every == 0 && _attrition_rate() > 0 && w.rule_on(K.ATT);
        // Supply positions are gathered once per pass and shared by every unit's check.
        var supply = on_a ? _supply_points() : new GdDict();
        if (on_b) _prune();
        // Charge run-up threshold factor; a step counts when it covers at least half of base_speed
        // × dt.
        double shg = 0.5 * w.dt;
        _song_check();
        // The aura lasts two morale intervals, so a refresh arrives before it lapses.
        long until = tk + _morale_every * 2;
        for (int i = 0; i < w.units.Count; i++)
        {
            var u = w.units[i];
            // Auras are applied before the owner filter below, so units whose owner is not a
            // player can still inspire.
            if (on_b && u.rank >= _aura_rank && u.alive && _aura_dmg >= 0) _aura(u, until);
            if (!u.alive || u.owner >= w.players.Count) continue;
            if (on_b && u.rank >= _heal_rank && _heal_frac > 0) _vet_heal(u);
            if (!u.charge_def.is_empty())
            {
                double step = u.vel.length() * w.dt;
                // Example: base_speed 4 and dt 0.05 need a step of at least 0.1; any slower or
                // garrisoned tick resets the run to zero.
                if (step >= u.base_speed * shg && u.garrison_id == 0) u.charge_run += step;
                else u.charge_run = 0;
            }
            // On interval ticks, tk mod 2×interval is 0 or the interval, so each unit is evaluated
            // every second interval, its half picked by id; with interval 10 an id of 3 is
            // evaluated at tick 20 but not 30.
            if (on_b && on_m && (tk + u.id) % (_morale_every * 2) < _morale_every) _eval_morale(u);
            if (on_a) _attrition(u, supply);
        }
    }

    // ===== shield wall =====
    public static bool can_shield_wall(SimUnit u) => B(u.def.get<bool>(K.SW, false));
    public void set_shield_wall(SimUnit u, bool on)
    {
        // Walls are forced off for units that cannot form them, garrisoned units, or when
        // disabled.
        if (!(can_shield_wall(u) && u.garrison_id == 0) || disabled) on = false;
        u.shield_wall = on;
        // Dropping the wall also releases the hold.
        if (!on) u.sw_hold = false;
    }
    public double shield_speed_mult() => F(sw.get<double>(K.SPEED, 0.55));

    /// <summary>Is `from` within the unit's frontal arc?</summary>
    public bool _in_front(SimUnit u, Vec2 from)
    {
        var away = from - u.pos;
        // Nearly coincident positions count as frontal.
        if (away.length_squared() < 0.0001) return true;
        return DetMath.dir(u.facing).dot(away.normalized()) >= _front_cos;
    }

    public double taken_mult(SimEntity target, GdDict atk, Vec2 from)
    {
        if (target is not SimUnit u) return 1.0;
        string kind = S(atk.get<string>(K.CLASS, K.MELEE));
        // Without a wall, only ranged hits can be reduced, and only when the unit's team has
        // shield-line cover.
        if (!u.shield_wall) return kind == K.RANGED && line.has_cover(u.team) ? line.cover_mult(u, from) : 1.0;
        // An origin of Vec2.INF is treated as frontal.
        bool front = from == Vec2.INF || _in_front(u, from);
        if (kind == K.RANGED) return F(sw.get<double>(front ? K.RANGED_FRONT : K.RANGED_REAR, front ? 0.5 : 0.8));
        // Frontal melee is left to the shield line; rear melee and other attack classes are
        // unchanged.
        if (kind == K.MELEE && front) return line.melee_front_mult(u);
        return 1.0;
    }

    /// Damage multiplier for a shooter in an elevated position.
    public double elevated_mult(SimUnit u) => _elev_mult != 1 && !disabled && elevated_shooter(u) ? _elev_mult : 1.0;

    /// A shooter of an elevated class that is garrisoned or standing on a rampart.
    public bool elevated_shooter(SimUnit u) =>
        !(u.is_air || u.shelter_id != 0L) && _elev_classes.Exists(u.classes.Has) &&
        (u.garrison_id != 0 || (_elev_rampart && SimEarthworks.on_rampart(w, u)));

    // ===== charger/mounted =====
    public bool charge_ready(SimUnit u) => !u.charge_def.is_empty() &&
        u.charge_run >= F(ch.get<double>(K.RUN, 15.0)) && w.tick >= u.charge_ready_tick;

    /// Consumes a ready charge and starts its cooldown; a charge into the front of a shield wall
    /// bounces and returns false, otherwise the hit lands and it returns true.
    public bool try_charge(SimUnit u, SimEntity t)
    {
        // Failing checks return false without consuming the run-up.
        if (disabled || !charge_ready(u) || t is not SimUnit v || v.is_air || v.garrison_id != 0) return false;
        // The run-up and cooldown are spent even if the charge bounces below.
        u.charge_run = 0;
        u.charge_ready_tick = w.tick + I(F(ch.get<double>(K.CD, 20.0)) * w.tick_rate);
        // A charge into a wall's front counts a bounce stat for the defender's owner and hands the
        // shove to the line.
        if (v.shield_wall && _in_front(v, u.pos))
        {
            if (v.owner < w.players.Count)
                w.players[(int)v.owner].stats[K.CH_R] = I(w.players[(int)v.owner].stats.get<long>(K.CH_R, 0)) + 1;
            line.bounce(u, v);
            return false;
        }
        return true;
    }

    /// Lance multiplier — the charge def's own `mult` wins over the class default.
    public double charge_mult(SimUnit u) => F(u.charge_def.get<double>(K.MULT, ch.get<double>(K.MULT, 2.0)));

    /// Pushes and slows the target of a landed charge, counts the impact and applies the veteran knockdown.
    public void charge_impact(SimUnit u, SimUnit t)
    {
        // A null or dead target gets no impact stat and no knockdown.
        if (!impact(u, t, ch)) return;
        if (u.owner < w.players.Count)
            w.players[(int)u.owner].stats[K.CH_I] = I(w.players[(int)u.owner].stats.get<long>(K.CH_I, 0)) + 1;
        knockdown(u, t);
    }

    /// Shared shove: pushes `t` away from `u` by `push` (less for heavy classes) when the ground is
    /// passable, and applies the slow (never shortened). True if the target was alive.
    public bool impact(SimUnit u, SimUnit t, GdDict c)
    {
        if (t == null || !t.alive) return false;
        bool kind = t.classes.Has(K.HEAVY) || t.classes.Has(K.RECRUIT);
        // Heavy or recruit targets take 30% of the push: the 1.5 default becomes 0.45.
        double shove = F(c.get<double>(K.PUSH, 1.5)) * (kind ? 0.3 : 1.0);
        var d = t.pos - u.pos;
        // When the units overlap, the push follows the attacker's facing.
        d = d.length_squared() > 0.0001 ? d.normalized() : DetMath.dir(u.facing);
        Vec2 dst = t.pos + d * shove;
        // A blocked destination leaves the target in place, but the slow below still applies.
        if (!w.nav.blocked(w.nav_team(t), dst)) t.pos = dst;
        long until = w.tick + I(F(c.get<double>(K.SLOW_S, 0.8)) * w.tick_rate);
        // Only a later end tick replaces the slow, so a shorter slow never cuts a longer one.
        if (until > t.slow_until) { t.slow_until = until; t.slow_mult = F(c.get<double>(K.SLOW, 0.4)); }
        return true;
    }

    // ===== attack feeds =====
    public double attack_mult(SimUnit u)
    {
        // Factors multiply: a rank bonus of 0.1, wavering at 0.8 and a wall at 0.85 give 1.1 × 0.8
        // × 0.85 = 0.748.
        double m = 1.0;
        if (u.rank > 0) m *= 1.0 + rank_damage(u.rank);
        if (u.vet_aura_until > w.tick) m *= 1.0 + _aura_dmg;
        if (u.wavering) m *= F(mo.get<double>(K.ATK, 0.8));
        if (u.shield_wall) m *= F(sw.get<double>(K.ATK, 0.85));
        return m;
    }
    /// <summary>
    /// The rank is clamped into the armor table's range.
    /// </summary>
    public double rank_armor(SimUnit u) => u.rank > 0 ? _armor_bonus[(int)clampi(u.rank, 0, _armor_bonus.Count - 1)] : 0.0;

    // ===== death records =====
    /// A leader steadies or shakes the men around him; supply points count as leaders too.
    public static bool is_leader(SimUnit u) => B(u.def.get<bool>(K.LEADER, false)) || u.def.has(K.SUPPLY_PT);

    /// Records the death for morale and shares the kill XP among the hitters.
    public void on_unit_killed(SimUnit v, long killer_id)
    {
        if (disabled) return;
        // Victims owned by 254 leave no morale record; non-soldier leaders such as supply points
        // go only to _leaders.
        if (v.owner != 254 && is_soldier(v))
        {
            _deaths.append(new GdArray { v.pos, v.team, w.tick });
            if (is_leader(v)) _leaders.append(new GdArray { v.pos, v.team, w.tick });
        }
        else if (is_leader(v) && v.owner != 254) _leaders.append(new GdArray { v.pos, v.team, w.tick });
        // Non-254 workers give the worker XP (default 0.5); others give their def's XP value, at
        // least 1.
        double xp_base = v.is_worker && v.owner != 254 ? F(vet.get<double>(K.W, 0.5)) :
            maxf(F(v.def.get<double>(K.XPV, 1.0)), 1.0);
        kill_shares(v, killer_id);
        long n = share_n;
        for (long i = 0; i < n; i++)
        {
            // Only living soldiers of another team than the victim gain XP, each receiving base XP
            // times its share.
            if (w.entities.get<SimEntity>((long)share_ids[(int)i], null) is SimUnit f && f.alive && is_soldier(f) && f.team != v.team)
                gain_xp(f, xp_base * share_w[(int)i]);
        }
    }

    // ===== kill credit =====

    /// Records damage from an attacker in the entity's assist slots (allocated on first use); an
    /// unknown attacker takes the oldest slot.
    public void record_hit(SimEntity e, long attacker_id, double amount)
    {
        // Zero attackers, non-positive amounts and self-hits are ignored.
        if (attacker_id == 0 || amount <= 0 || attacker_id == e.id) return;
        // Slots are sized lazily, and all three arrays reset whenever the count differs from
        // _assist_slots.
        if (e.hit_ids.Count != _assist_slots)
        {
            e.hit_ids.resize(_assist_slots); e.hit_dmg.resize(_assist_slots); e.hit_tick.resize(_assist_slots);
            e.hit_ids.fill(0); e.hit_dmg.fill(0.0); e.hit_tick.fill(-1000000);
        }
        long slot = 0, oldest = int.MaxValue, n = _assist_slots;
        for (long i = 0; i < n; i++)
        {
            long tid = e.hit_ids[(int)i];
            if (tid == attacker_id)
            {
                // A repeat attacker whose last hit is outside the window restarts its total from
                // zero.
                if (w.tick - e.hit_tick[(int)i] > _assist_window) e.hit_dmg[(int)i] = 0;
                e.hit_dmg[(int)i] += amount;
                e.hit_tick[(int)i] = (int)w.tick;
                return;
            }
            // Empty slots score -2000000, below the -1000000 fill value, so an empty slot is taken
            // before any used one; otherwise the least recently hit slot is evicted.
            long t = tid == 0 ? -2000000 : e.hit_tick[(int)i];
            if (t < oldest) { oldest = t; slot = i; }
        }
        e.hit_ids[(int)slot] = (int)attacker_id; e.hit_dmg[(int)slot] = amount; e.hit_tick[(int)slot] = (int)w.tick;
    }

    /// Splits the kill among recent hitters by damage dealt, the killer getting the killer share on
    /// top (or everything when nobody is recorded). Results are the first [share_n] entries of
    /// [share_ids] and [share_w].
    public long kill_shares(SimEntity e, long killer_id)
    {
        share_n = 0;
        double total = 0;
        long rows = e.hit_ids.Count;
        for (long i = 0; i < rows; i++)
            if (e.hit_ids[(int)i] != 0 && !(w.tick - e.hit_tick[(int)i] > _assist_window)) total += e.hit_dmg[(int)i];
        double killer_frac = killer_id != 0 ? _killer_share : 0.0;
        // With no recent damage, a nonzero killer takes the whole kill.
        if (total <= 0) killer_frac = killer_id != 0 ? 1.0 : 0.0;
        bool killer_listed = false;
        if (total > 0)
            for (long i = 0; i < rows; i++)
            {
                if (e.hit_ids[(int)i] == 0 || w.tick - e.hit_tick[(int)i] > _assist_window || e.hit_dmg[(int)i] <= 0) continue;
                // Example with killer share 0.25: A dealt 30 and killer B dealt 10, total 40; A
                // gets 0.75 × 30/40 = 0.5625 and B 0.75 × 10/40 + 0.25 = 0.4375.
                double frac = (1.0 - killer_frac) * e.hit_dmg[(int)i] / total;
                if (e.hit_ids[(int)i] == killer_id) { frac += killer_frac; killer_listed = true; }
                share_ids[(int)share_n] = e.hit_ids[(int)i]; share_w[(int)share_n++] = frac;
            }
        // A killer not found in the slots still receives the killer share in the spare entry.
        if (killer_id != 0 && !killer_listed && killer_frac > 0)
        {
            share_ids[(int)share_n] = (int)killer_id; share_w[(int)share_n++] = killer_frac;
        }
        return share_n;
    }

    // ===== XP =====
    /// Adds XP (scaled by renown when enabled) and promotes the unit to the rank it reaches.
    public void gain_xp(SimUnit u, double amount)
    {
        if (w.renown != null && w.renown.enabled) amount *= w.renown.xp_mult(u.owner);
        u.xp += amount;
        long target = 0; long nxp = _xp.Count;
        // With thresholds 3, 8, 15 and xp 9, target becomes 2.
        for (long i = 0; i < nxp; i++) if (u.xp >= F(_xp[(int)i])) target = i + 1;
        // Ranks never drop here, and the target is capped at max_rank.
        if (target > u.rank) set_rank(u, mini(target, max_rank()), true);
    }

    // ===== morale =====
    public static string rank_name(long rank) =>
        new List<string> { K.BASE, K.CADET, K.TROOP, K.VETERAN, K.ELITE, K.LEGENDARY }[(int)clampi(rank, 0, 5)];

    public void _prune()
    {
        long dcut = w.tick - I(F(mo.get<double>(K.CSAPACHW, 12.0)) * w.tick_rate);
        while (!_deaths.is_empty() && I(A(_deaths[0])[2]) < dcut) _deaths.pop_front();
        long lcut = w.tick - I(F(mo.get<double>(K.LEADH, 20.0)) * w.tick_rate);
        while (!_leaders.is_empty() && I(A(_leaders[0])[2]) < lcut) _leaders.pop_front();
    }

    public void _eval_morale(SimUnit u)
    {
        // Non-candidates stop wavering at once.
        bool candidate = is_soldier(u) && u.garrison_id == 0 && !u.classes.Has(K.HEAVY);
        if (!candidate) { u.wavering = false; return; }
        if (w.versus != null && w.versus.heroes.steadied(u)) { u.wavering = false; return; }
        if (w.renown != null && w.renown.banner_steadies(u)) { u.wavering = false; return; }
        long eval_s = I(F(mo.get<double>(K.HOLD, 5.0)) * w.tick_rate);
        // Only engaged units below the configured rank and without an active aura can start
        // wavering; others just let an existing waver expire.
        bool engaged = u.order == K.O_ENGAGE || w.tick - u.last_hit_tick < eval_s;
        bool vet_ok = engaged && u.rank < I(mo.get<long>(K.VETH, 3)) && u.vet_aura_until <= w.tick;
        if (!vet_ok)
        {
            if (w.tick >= u.waver_until) u.wavering = false;
            return;
        }
        double r_death = F(mo.get<double>(K.RADIUS, 12.0)), r_leader = F(mo.get<double>(K.RLEAD, 30.0));
        double r2 = r_death * r_death;
        // buf counts pressure: a nearby leader death adds 2, enough fallen comrades 1, being
        // outnumbered 1; wavering needs 2 and no steadying leader or armed building.
        long buf = 0;
        for (int i = 0; i < _leaders.Count; i++)
        {
            var l = A(_leaders[i]);
            // The break stops further leader records from adding more pressure.
            if (I(l[1]) == u.team && ((Vec2)l[0]).distance_squared_to(u.pos) <= r_leader * r_leader) { buf += 2; break; }
        }
        long fallen = 0;
        for (int i = 0; i < _deaths.Count; i++)
        {
            var d = A(_deaths[i]);
            if (I(d[1]) == u.team && ((Vec2)d[0]).distance_squared_to(u.pos) <= r2) fallen++;
        }
        // Ranked units need _waver_fallen_add more deaths.
        if (fallen >= I(mo.get<long>(K.CSAPACH, 3)) + (u.rank > 0 ? _waver_fallen_add : 0)) buf++;
        bool armed_near = false;
        // The costlier neighbour scan runs only once some pressure exists.
        if (buf >= 1)
        {
            _tmp.Clear();
            w.unit_hash.query(u.pos, r_death, _tmp);
            double friendly = 0, hostile = 0;
            double lr2 = F(mo.get<double>(K.RSTEADY, 15.0)) * F(mo.get<double>(K.RSTEADY, 15.0));
            for (int i = 0; i < _tmp.Count; i++)
            {
                var o = _tmp[i] as SimUnit;
                // Workers and carts are ignored; every other unit weighs its XP value, at least 1.
                if (!o.alive || o.is_worker || o.is_cart || o.pos.distance_squared_to(u.pos) > r2) continue;
                double wgt = maxf(F(o.def.get<double>(K.XPV, 1.0)), 1.0);
                if (o.team == u.team)
                {
                    friendly += wgt;
                    // A living leader other than the unit itself, within the steady radius,
                    // cancels wavering.
                    if (is_leader(o) && o != u && o.pos.distance_squared_to(u.pos) <= lr2) armed_near = true;
                }
                else if (w.is_enemy(u.team, o.team)) hostile += wgt;
            }
            // Example: friendly weight 4 and ratio 2 need hostile weight of at least 8 (and above
            // zero); ranked units scale the ratio by _waver_ratio_mult.
            if (hostile >= friendly * F(mo.get<double>(K.RATIO, 2.0)) * (u.rank > 0 ? _waver_ratio_mult : 1.0) && hostile > 0) buf++;
            if (!armed_near) armed_near = _armed_building_near(u, F(mo.get<double>(K.RSTEADY, 15.0)));
        }
        if (buf >= 2 && !armed_near)
        {
            // The waver stat counts only the transition into wavering, not renewals.
            if (!u.wavering && u.owner < w.players.Count)
                w.players[(int)u.owner].stats[K.WAV] = I(w.players[(int)u.owner].stats.get<long>(K.WAV, 0)) + 1;
            u.wavering = true;
            u.waver_until = w.tick +
                (w.renown != null && w.renown.enabled ? I(eval_s * w.renown.waver_hold_mult(u.owner)) : eval_s);
        }
        else if (w.tick >= u.waver_until) u.wavering = false;
    }

    /// A friendly, built building with a damaging attack within `r` steadies nearby men.
    public bool _armed_building_near(SimUnit u, double r)
    {
        _tmp.Clear();
        // The query radius is padded by 4 because buildings are accepted by edge distance, not
        // centre.
        w.bhash.query(u.pos, r + 4.0, _tmp);
        for (int i = 0; i < _tmp.Count; i++)
        {
            var b = _tmp[i] as SimBuilding;
            if (b.alive && b.built && b.team == u.team && !b.attack.is_empty() &&
                F(b.attack.get<double>(K.DMG, 0.0)) > 0 && b.edge_distance(u.pos) <= r) return true;
        }
        return false;
    }

    // ===== attrition =====
    public double _attrition_rate() => F(att.get<GdDict>(K.RATE, GdDict.Empty).get<double>(S(w.season_def().get<string>("id", "")), 0.0));

    public GdDict _supply_points()
    {
        var m = new GdDict();
        // Per team: index 0 holds supply-building positions, index 1 supply-unit positions.
        GdArray entry(long team)
        {
            if (!m.has(team)) m[team] = new GdArray { new GdArray(), new GdArray() };
            return (GdArray)m[team];
        }
        for (int i = 0; i < w.buildings.Count; i++)
        {
            var b = w.buildings[i];
            // Only built, living supply buildings owned by a player count.
            if (b.alive && b.built && _supply_keys.has(b.type_key) && b.owner < w.players.Count)
                A(entry(b.team)[0]).append(b.pos);
        }
        for (int i = 0; i < w.units.Count; i++)
        {
            var u = w.units[i];
            if (u.alive && u.classes.Has(K.SUPPLY) && u.owner < w.players.Count)
                A(entry(u.team)[1]).append(u.pos);
        }
        return m;
    }

    public bool supplied(SimUnit u, GdDict supply)
    {
        // A team with no supply entry gets empty lists and is never supplied.
        var pairs = (GdArray)supply.get<GdArray>(u.team, new GdArray { new GdArray(), new GdArray() });
        // Building supply reaches 60 by default; supply units below reach 20.
        double r = F(att.get<double>(K.HALLR, 60.0)), r2 = r * r;
        var ax = A(pairs[0]);
        for (int i = 0; i < ax.Count; i++)
            if (((Vec2)ax[i]).distance_squared_to(u.pos) <= r2) return true;
        double sr = F(att.get<double>(K.SUPPLYR, 20.0)), sr2 = sr * sr;
        var ay = A(pairs[1]);
        for (int i = 0; i < ay.Count; i++)
            if (((Vec2)ay[i]).distance_squared_to(u.pos) <= sr2) return true;
        return false;
    }

    public void _attrition(SimUnit u, GdDict supply)
    {
        if (!(is_soldier(u) && u.garrison_id == 0) || u.owner >= w.players.Count) { u.attrition = false; return; }
        // Supplied or fire-arrow-warm units clear the attrition flag and lose nothing.
        if (supplied(u, supply) || w.fire_arrows.warm(u)) { u.attrition = false; return; }
        u.attrition = true;
        double floor = u.max_hp * F(att.get<double>(K.HPFLOOR, 0.25));
        if (u.hp <= floor) return;
        // The drain covers the whole interval and never takes hp below the floor: max_hp 100, rate
        // 0.01, interval 10 and dt 0.05 drain 0.5.
        double drain = minf(u.max_hp * _attrition_rate() * _att_every * w.dt, u.hp - floor);
        u.hp -= drain;
        var p = w.players[(int)u.owner];
        p.stats[K.BLEED] = F(p.stats.get<double>(K.BLEED, 0.0)) + drain;
        // Notices are throttled per owner to one per NOTE seconds.
        if (w.tick >= I(_att_note.get<long>(u.owner, 0)))
        {
            _att_note[u.owner] = w.tick + I(F(att.get<double>(K.NOTE, 60.0)) * w.tick_rate);
            w.emit_slot(u.owner, new GdDict { { "t", K.ATT }, { "x", u.pos.x }, { "y", u.pos.y } });
        }
    }

    // ===== persistence / hash =====
    public long flags(SimUnit u)
    {
        // Units of non-player owners report at most rank 3.
        long m = u.owner < w.players.Count ? u.rank : mini(u.rank, 3);
        // Only the low two rank bits are stored, with a separate high bit: rank 5 becomes 1 plus
        // F_RANK_HI.
        long f = (m & F_RANK) | (m >= 4 ? F_RANK_HI : 0);
        if (u.shield_wall) f |= F_SHIELD;
        if (u.wavering) f |= F_WAVER;
        if (u.attrition) f |= F_ATTRITION;
        // One bit covers both a ready charge and an active rush.
        if (charge_ready(u) || rushing(u)) f |= F_CHARGE;
        if (u.owner < w.players.Count)
        {
            if (w.players[(int)u.owner].starving && w.players[(int)u.owner].hunger_s > 0) f |= F_HUNGER;
        }
        else if (u.neutral == 3) f |= F_DESERTER;
        return f;
    }

    /// Keyed by unit id (stable forever) — never name/order-of-birth.
    public void hash_into(List<double> f)
    {
        for (int i = 0; i < w.units.Count; i++)
        {
            var u = w.units[i];
            // Units with nothing beyond defaults are skipped, keeping the feed short.
            if (!u.alive || (u.xp <= 0 && !u.shield_wall && !u.wavering && u.charge_run <= 0)) continue;
            f.append(u.id); f.append(u.xp); f.append(u.charge_run);
            // The four booleans are packed into one value with bits 1, 2, 4 and 8.
            f.append((u.shield_wall ? 1 : 0) | (u.wavering ? 2 : 0) | (u.attrition ? 4 : 0) | (u.sw_hold ? 8 : 0));
            if (u.sw_hold) { f.append(u.sw_slot.x); f.append(u.sw_slot.y); f.append(u.sw_facing); }
        }
        // Rush, line and veteran state follow in a fixed order, which the sequence of appended
        // values depends on.
        rush_hash_into(f);
        line.hash_into(f);
        _vet_hash(f);
        // First pass walks units, second buildings, each adding its assist slots.
        for (int pass = 0; pass < 2; pass++)
        {
            int count = pass == 0 ? w.units.Count : w.buildings.Count;
            for (int i = 0; i < count; i++)
            {
                SimEntity e = pass == 0 ? w.units[i] : w.buildings[i];
                if (!e.alive || e.hit_ids.is_empty()) continue;
                double x = 0;
                for (long k = e.hit_ids.Count, j = 0; j < k; j++)
                    x += e.hit_dmg[(int)j] + e.hit_ids[(int)j] * 0.001 + e.hit_tick[(int)j] * 0.000001;
                f.append(e.id); f.append(x);
            }
        }
    }
}
