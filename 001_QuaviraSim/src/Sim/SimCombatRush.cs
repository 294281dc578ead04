using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

/// <summary>The rush: a closing dash into a melee target whose first landed hit gets a damage
/// bonus, with nearby engaging allies joining on a staggered start.</summary>
public partial class SimCombat
{
    public GdDict rush = new();
    public double _rush_range = 8.0, _rush_mult = 1.5, _rush_dmg = 1.2, _rush_rally = 6.0;
    public long _rush_max = 50, _rush_cool = 300, _rush_window = 20;
    public long _rush_stagger = 2, _rush_stagger_n = 3;
    public long rush_starts = 0;     // hash-feed gate only: 0 → rush_hash_into appends NOTHING
    public GdArray _rush_tmp = new();

    public void _rush_load()
    {
        rush = D(cfg.get<GdDict>(K.RUSH, new GdDict()));
        _rush_range = F(rush.get<double>(K.TRIGGER, 8.0));
        _rush_mult = F(rush.get<double>(K.MULT, 1.5));
        // Durations are configured in seconds and stored in ticks; the duration is at least one
        // tick.
        _rush_max = maxi(I(F(rush.get<double>(K.DUR_MAX, 2.5)) * w.tick_rate), 1);
        _rush_cool = I(F(rush.get<double>(K.CD, 15.0)) * w.tick_rate);
        _rush_window = I(F(rush.get<double>(K.RUSH_WINDOW, 1.0)) * w.tick_rate);
        _rush_dmg = F(rush.get<double>(K.RUSH_DMG, 1.2));
        _rush_rally = F(rush.get<double>(K.RALLY, 6.0));
        _rush_stagger = maxi(I(rush.get<long>(K.STAGGER, 2)), 0);
        _rush_stagger_n = maxi(I(rush.get<long>(K.STAGGER_N, 3)), 1);
    }

    /// The rush window is open and the unit is engaging.
    public bool rushing(SimUnit u) =>
        u.rush_until > w.tick && w.tick >= u.rush_from && u.order == K.O_ENGAGE;

    /// The rush def's own `mult` wins over the rules' default.
    public double rush_mult(SimUnit u) => F(u.rush_def.get<double>(K.MULT, _rush_mult));

    /// Whether the unit may start a rush at `t`: it has a rush def, the cooldown is over, it is not
    /// already rushing, the target is a living ground unit outside a garrison, the unit is a melee
    /// fighter not in a shield wall, wavering, suffering attrition, garrisoned or climbing, and its
    /// owner is not starving.
    public bool can_rush(SimUnit u, SimEntity t)
    {
        if (disabled || u.rush_def.is_empty() || w.tick < u.rush_ready_tick) return false;
        if (u.rush_until > w.tick) return false;
        if (t is not SimUnit) return false;
        var ut = (SimUnit)t;
        if (ut.is_air || ut.garrison_id != 0 || !ut.alive) return false;
        if (u.shield_wall || u.sw_hold || u.wavering || u.attrition || u.garrison_id != 0 || u.attack.has(K.PROJECTILE)) return false;
        if (u.climb_wall != 0 || u.climb_ladder != 0 || u.wall_slot != 0 || u.is_air) return false;
        // Non-player owners can rush only when owner is 254.
        return u.owner < w.players.Count ? !(w.players[(int)u.owner].starving && w.players[(int)u.owner].hunger_s > 0) : u.owner == 254;
    }

    /// Starts a rush when the target is beyond reach but within the trigger distance; engaging
    /// allies of the same owner within the rally radius whose own targets are still ahead of them
    /// follow with a staggered start.
    public void rush_chase(SimUnit u, SimEntity t, double dist, double reach)
    {
        // The rush starts only when the target is beyond attack reach but within the trigger
        // distance.
        if (!u.rush_def.is_empty() && !(dist <= reach) && dist <= F(u.rush_def.get<double>(K.TRIGGER, _rush_range)) &&
            can_rush(u, t))
        {
            _rush_start(u, 0);
            if (_rush_rally <= 0) return;
            _rush_tmp.Clear();
            w.unit_hash.query(u.pos, _rush_rally, _rush_tmp);
            double r2 = _rush_rally * _rush_rally;
            for (int i = 0; i < _rush_tmp.Count; i++)
            {
                var ally = _rush_tmp[i] as SimUnit;
                if (ally == null || ally == u || !ally.alive || ally.owner != u.owner || ally.order != K.O_ENGAGE || ally.pos.distance_squared_to(u.pos) > r2) continue;
                var at = w.entities.get<SimEntity>(ally.target_id, null) as SimEntity;
                if (at == null || !can_rush(ally, at)) continue;
                double ag = at.edge_distance(ally.pos) - ally.radius;
                // Allies already in reach or more than twice their trigger distance from their
                // target don't join.
                if (ag <= SimAir.attack_range(ally.attack, at) || ag > 2 * F(ally.rush_def.get<double>(K.TRIGGER, _rush_range))) continue;
                // Followers start 2, 4 or 6 ticks later by default, spread by id.
                _rush_start(ally, _rush_stagger * (1 + ally.id % _rush_stagger_n));
            }
        }
    }

    /// Opens the rush window after `delay` ticks and sets its cooldown.
    public void _rush_start(SimUnit u, long delay)
    {
        u.rush_from = w.tick + delay;
        // Without a per-def duration the default ticks are turned back into seconds so both paths
        // share one conversion.
        u.rush_until = u.rush_from + maxi(I(F(u.rush_def.get<double>(K.DUR_MAX, _rush_max / (double)w.tick_rate)) * w.tick_rate), 1);
        // Cooldown is counted from the rush's start, after any stagger delay.
        u.rush_ready_tick = u.rush_from + (u.rush_def.has(K.CD) ? I(F(u.rush_def[K.CD]) * w.tick_rate) : _rush_cool);
        u.rush_hit_until = -1;
        rush_starts++;
    }

    /// On contact the rush ends; if it had begun, the bonus-hit window opens.
    public void rush_contact(SimUnit u)
    {
        if (u.rush_until <= w.tick) return;
        // A contact during the stagger delay cancels the rush without opening a bonus window.
        if (w.tick >= u.rush_from) u.rush_hit_until = w.tick + _rush_window;
        u.rush_until = w.tick;
    }

    /// The first hit inside the window consumes it and gets the rush damage multiplier — except
    /// against the front of a shield wall.
    public double rush_hit(SimUnit u, SimEntity t)
    {
        if (u.rush_hit_until < w.tick || disabled) return 1.0;
        // The bonus window is spent by the first hit even when it lands on a shield wall front and
        // gives no bonus.
        u.rush_hit_until = -1;
        if (t is not SimUnit ut || (ut.shield_wall && _in_front(ut, u.pos))) return 1.0;
        if (u.owner < w.players.Count)
            w.players[(int)u.owner].stats[K.RUSH1] = I(w.players[(int)u.owner].stats.get<long>(K.RUSH1, 0)) + 1;
        return F(u.rush_def.get<double>(K.RUSH_DMG, _rush_dmg));
    }

    public void rush_hash_into(List<double> f)
    {
        // Until any rush has started nothing is appended, so matches without rushes hash the same
        // as without this feed.
        if (rush_starts == 0) return;
        f.append(rush_starts);
        for (int i = 0; i < w.units.Count; i++)
        {
            var u = w.units[i];
            if (!u.alive) continue;
            if (!(u.rush_until > w.tick || u.rush_hit_until >= w.tick)) continue;
            f.append(u.id); f.append(u.rush_from); f.append(u.rush_until); f.append(u.rush_hit_until);
        }
    }
}
