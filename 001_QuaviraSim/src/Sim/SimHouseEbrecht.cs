using Quavira.Sim.Godot;

using static Quavira.Sim.Godot.G;
using static ait.akl;

namespace Quavira.Sim.Sim;

/// <summary>Ebrecht — the Chapel Everburning. Chapel units keep an everburning aura that marks our units and
/// slows neutral ground units near them; every 45 s (60 s without the tech) our built graveyards ring the hour,
/// marking our units and slowing neutral ground units in a ring around them.</summary>
public class SimHouseEbrecht : SimHouseMechanic
{
    public override string house => Ue();
    public override HouseHook hooks => HouseHook.Update | HouseHook.Killed | HouseHook.DamageOut | HouseHook.DamageIn | HouseHook.Speed;
    public GdDict peal = new();                       // unit id → tick the tocsin's mark lasts to
    public GdDict aura = new();                       // unit id → tick the everburning aura is due on them
    public long strikes = 0, silenced = 0;

    /// <summary>
    /// Converts seconds to whole ticks, never below 1 so the modulo in _due cannot divide by zero;
    /// e.g. 1.0 s at 20 ticks/s gives a period of 20.
    /// </summary>
    public long _period(double seconds) => maxi(1L, I(seconds * w.tick_rate));
    /// <summary>
    /// Each slot fires on its own phase (slot*7 mod period), so two houses with the same period do
    /// not all run on the same tick.
    /// </summary>
    public bool _due(long period) => w.tick % period == slot * 7 % period;

    /// <summary>the upgrade tech is held: the wider aura and the wider tocsin ring</summary>
    public bool great => has_tech(agh());

    public GdArray _near = new();

    public override void update()
    {
        // The aura mark lasts 1.5 s but is refreshed every 1 s, so a unit that stays near a chapel
        // never drops its mark between passes.
        if (_due(_period(cfg_f(agI(), 1.0)))) _auras();
        double toll = has_tech(agi()) ? cfg_f(agj(), 45.0) : cfg_f(agJ(), 60.0);
        if (_due(_period(toll))) _strike();
        if (_due(_period(10))) _prune();
    }

    /// <summary>the deeper slow governs while one is running; the end only extends</summary>
    public void _slow(SimUnit v, double mult, long until)
    {
        // A new slow takes over once the old one has lapsed; while one is running, only a deeper
        // (smaller) multiplier replaces it.
        if (w.tick >= v.slow_until || mult < v.slow_mult) v.slow_mult = mult;
        // The end tick never moves earlier, so a short weak slow cannot cut a longer one short.
        v.slow_until = maxi(v.slow_until, until);
    }

    /// <summary>units of ours in the ring are marked; neutral ground units in it are slowed</summary>
    public void _ring(Vec2 pos, double r, GdDict mark, long until, double slow_mult, long slow_until)
    {
        _near.clear();
        // The query radius gets 1.0 of slack, and the exact distance check below trims the result
        // back to r.
        if (w.team_hash.has(p.team)) ((SpatialHash)w.team_hash[p.team]).query(pos, r + 1.0, _near);
        // Team 254 is the neutral side; its units are gathered too so they can be slowed.
        if (w.team_hash.has(254L)) ((SpatialHash)w.team_hash[254L]).query(pos, r + 1.0, _near);
        double r2 = r * r;
        for (int i = 0; i < _near.Count; i++)
        {
            var e = (SimUnit)_near[i];
            if (e == null || !e.alive || e.pos.distance_squared_to(pos) > r2) continue;
            // A mark is only ever extended, never shortened by a later, earlier-ending pass.
            if (e.owner == slot) { if (I(mark.get(e.id, 0L)) < until) mark[e.id] = until; continue; }
            // Air units among the neutrals are never slowed.
            if (e.owner == 254L && !e.is_air) _slow(e, slow_mult, slow_until);
        }
    }

    /// <summary>A fire in every chapel: every one of our chapel units keeps its everburning aura</summary>
    public void _auras()
    {
        double rad = great ? cfg_f(agk(), 14.0) : cfg_f(agK(), 10.0);
        double hold = cfg_f(agL(), 1.5);
        long until = w.tick + I(hold * w.tick_rate);
        for (int i = 0; i < w.units.Count; i++)
        {
            SimUnit u = w.units[i];
            if (!u.alive || u.owner != slot || u.type_key != agl()) continue;
            _ring(u.pos, rad, aura, until, cfg_f(agM(), 0.75), until);
            w.houses.add_reveal(p.team, u.pos, rad, hold);
        }
    }

    /// <summary>THE TOCSIN: every built Ebrecht graveyard rings, slowing neutral units around it</summary>
    public void _strike()
    {
        double rad = great ? cfg_f(agN(), 20.0) : cfg_f(agm(), 14.0);
        double hold = cfg_f(agn(), 10.0);
        long until = w.tick + I(hold * w.tick_rate);
        // The slow from the tocsin ends after 3 s, well before the 10 s mark on our units.
        long burns = w.tick + I(cfg_f(agO(), 3.0) * w.tick_rate);
        for (int i = 0; i < w.buildings.Count; i++)
        {
            SimBuilding b = w.buildings[i];
            // Two building type keys count as graveyards here, and unfinished ones do not ring.
            if (!b.alive || !b.built || b.owner != slot || (b.type_key != ago() && b.type_key != sF())) continue;
            _ring(b.pos, rad, peal, until, cfg_f(agP(), 0.7), burns);
            w.houses.add_reveal(p.team, b.pos, rad, hold);
            w.emit_public(new GdDict { [cX()] = agp(), [bx()] = b.pos.x, [gn()] = b.pos.y, [hx()] = rad, [bP()] = slot, [db()] = b.id });
            strikes++;
        }
    }

    public void _prune()
    {
        // Both mark tables are swept, and expired entries are removed.
        foreach (GdDict marks in new[] { peal, aura })
        {
            // Keys are collected first and erased afterwards so the dictionary is not changed
            // while its keys are being walked.
            var drop = new GdArray();
            foreach (object k in marks.keys()) if (I(marks[k]) <= w.tick) drop.append(k);
            for (int i = 0; i < drop.Count; i++) marks.erase(drop[i]);
        }
    }

    public bool _has(GdDict d, long id) => I(d.get(id, 0L)) > w.tick;

    public override double outgoing_damage(SimEntity target, GdDict atk, long attacker_id, double amount)
    {
        // Damage with no attacker id, which cannot carry a mark, passes through unchanged.
        if (attacker_id == 0L) return amount;
        if (_has(peal, attacker_id)) amount *= cfg_f(agQ(), 1.1);
        // The aura bonus applies only against neutral targets; the tocsin bonus applies against
        // anything. A unit with both marks deals amount × 1.1 × 1.15 ≈ 1.265×.
        if (target.owner == 254L && _has(aura, attacker_id)) amount *= cfg_f(agq(), 1.15);
        return amount;
    }

    public override double incoming_damage(SimEntity target, GdDict atk, long attacker_id, long src_owner, double amount)
    {
        // Only units take the reduced damage; buildings standing inside an aura are not covered.
        if (target is SimUnit && _has(aura, target.id)) return amount * cfg_f(agR(), 0.9);
        return amount;
    }

    /// <summary>
    /// Checking the count first skips the lookup while no peal marks exist.
    /// </summary>
    public override double speed_mult(SimUnit u) => peal.Count > 0 && _has(peal, u.id) ? cfg_f(agr(), 1.1) : 1.0;

    /// <summary>a neutral unit killed by one of our silencer units is marked as silenced</summary>
    public override void on_killed(SimEntity e, long killer_owner)
    {
        // This counts only when one of our units kills a neutral unit and the attacker id is
        // known.
        if (killer_owner != slot || e.owner != 254L || !(e is SimUnit) || w.kill_attacker_id == 0L) return;
        var ku = w.entities.get(w.kill_attacker_id, null) as SimUnit;
        // The owner is checked again because the killer-owner argument and the attacking entity
        // could differ.
        if (ku != null && ku.type_key == agS() && ku.owner == slot)
        {
            w.houses.silenced_id = e.id;
            silenced++;
        }
    }
}
