using System.Collections.Generic;
using Quavira.Sim.Godot;

using static Quavira.Sim.Godot.G;
using static ait.akl;

namespace Quavira.Sim.Sim;

/// <summary>Ellender — old money. Every free-standing Retainer keeps a HERALD aura that raises the damage of our
/// units about him; MUSTER — a 60 s call that speeds every one of our units within range of him for 8 s;
/// HIS FIEF — a small income per held site on a slow takt, plus an income from each estate building; the estate
/// techs deepen both.</summary>
public class SimHouseEllender : SimHouseMechanic
{
    public override string house => Ug();
    public override HouseHook hooks => HouseHook.Update | HouseHook.Tech | HouseHook.DamageOut | HouseHook.Speed | HouseHook.Command;
    public GdDict aura = new();                       // his units in a live Herald's aura → tick
    public GdDict muster = new();                     // unit id → tick the call still carries
    public GdDict ready = new();                      // Retainer id → tick the HERALD may cry again

    public override void update()
    {
        if (takt(1.0))
        {
            _herald_aura();
            _estate();
            if (auto_cast) _auto();
        }
        // The auto-build check runs every 15 s, and only while auto-cast is on.
        if (auto_cast && takt(15.0)) SimHouses.c_auto_build(this, cfg_f(aGH(), 120.0));
        if (takt(cfg_f(ags(), 10.0))) _fief();
        // tidy the expired marks
        if (takt(30.0)) { _keep(aura); _keep(muster); _keep(ready); }
    }
    /// <summary>
    /// Entries are erased during the walk over keys(); this works only if keys() returns a separate
    /// copy.
    /// </summary>
    void _keep(GdDict d) { if (d.size() == 0) return; foreach (object k in d.keys()) if (I(d[k]) <= w.tick) d.erase(k); }

    public double herald_r => cfg_f(has_tech(agT()) ? agU() : agt(), 10.0);

    /// <summary>every free-standing Retainer marks our units in herald range and reveals around himself</summary>
    public void _herald_aura()
    {
        var heralds = new List<SimUnit>();
        for (int i = 0; i < w.units.Count; i++)
        {
            SimUnit u = w.units[i];
            // Retainers that are garrisoned or sheltered are not heralds.
            if (u.alive && u.owner == slot && u.type_key == XQ() && u.garrison_id == 0 && u.shelter_id == 0) heralds.Add(u);
        }
        if (heralds.Count == 0) return;
        double r2 = herald_r * herald_r;
        // The mark lasts one second plus one tick, so it overlaps the next 1 s refresh without
        // leaving a gap.
        long hold = w.tick + w.tick_rate + 1;
        for (int i = 0; i < w.units.Count; i++)
        {
            SimUnit m = w.units[i];
            if (!m.alive || m.owner != slot) continue;
            for (int h = 0; h < heralds.Count; h++)
                if (heralds[h].pos.distance_squared_to(m.pos) <= r2) { aura[m.id] = hold; break; }
        }
        for (int h = 0; h < heralds.Count; h++) w.houses.add_reveal(p.team, heralds[h].pos, cfg_f(agu(), 8.0), cfg_f(agV(), 1.5));
    }

    public override double outgoing_damage(SimEntity target, GdDict atk, long attacker_id, double amount)
    {
        // An aura mark that has lapsed, or is missing and so defaults to 0, gives no bonus.
        if (attacker_id == 0 || I(aura.get(attacker_id, 0L)) <= w.tick) return amount;
        return amount * cfg_f(agv(), 1.08);
    }

    public override string command(GdDict c)
    {
        // Any other command name gets the generic reply and is not handled here.
        if (S(c[dB()]) != agW()) return Ub();
        System.Collections.Generic.List<SimUnit> units = SimCommands._own_units(w, p, An(c.get(kj(), new GdArray())));
        bool any = false;
        for (int i = 0; i < units.Count; i++)
        {
            SimUnit h = units[i];
            if (h.type_key != XQ()) continue;
            any = true;
            // A Retainer still cooling down is skipped and the next one is tried; only the first
            // ready one calls the muster.
            if (I(ready.get(h.id, 0L)) > w.tick) continue;
            call_muster(h);
            return f();
        }
        // Returns one reply when Retainers were chosen but none were ready, and another when none
        // were chosen at all.
        return any ? gq() : agw();
    }

    public void call_muster(SimUnit h)
    {
        // The cooldown is set before the call, so it runs from this tick.
        ready[h.id] = w.tick + I(cfg_f(agX(), 60.0) * w.tick_rate);
        double r = cfg_f(agx(), 10.0);
        double r2 = r * r;
        long until = w.tick + I(cfg_f(agY(), 8.0) * w.tick_rate);
        for (int i = 0; i < w.units.Count; i++)
        {
            SimUnit m = w.units[i];
            if (m.alive && m.owner == slot && m.pos.distance_squared_to(h.pos) <= r2) muster[m.id] = until;
        }
        w.emit_public(new GdDict { [cX()] = agy(), [kj()] = h.id, [bx()] = h.pos.x, [gn()] = h.pos.y, [hx()] = r });
    }

    public override double speed_mult(SimUnit u) => muster.Count > 0 && I(muster.get(u.id, 0L)) > w.tick ? cfg_f(agZ(), 1.2) : 1.0;

    /// <summary>his fief pays: the sites held by his team</summary>
    public long held_sites()
    {
        long n = 0;
        for (int i = 0; i < w.sites.Count; i++)
            if (I(w.sites[i].get(Ep(), -1L)) == p.team) n++;
        return n;
    }

    public void _fief()
    {
        // Income counts at most 5 sites by default; e.g. 7 sites held × 6 pays 30 per takt.
        long n = mini(held_sites(), I(cfg_f(agz(), 5.0)));
        if (n <= 0) return;
        double per = cfg_f(has_tech(agT()) ? aHa() : aHA(), 6.0);
        p.add_stock(Un(), per * n);
        _earn(per * n);
    }

    /// <summary>every built estate building pays its rate, deepened by the estate tech</summary>
    public void _estate()
    {
        for (int i = 0; i < w.buildings.Count; i++)
        {
            SimBuilding b = w.buildings[i];
            if (!b.alive || !b.built || b.owner != slot || b.type_key != aHB()) continue;
            // This rate is per building per 1 s takt, so three estates pay 1.8 each second by
            // default.
            double rate = cfg_f(has_tech(aHb()) ? aHc() : aHC(), 0.6);
            p.add_stock(Un(), rate);
            _earn(rate);
        }
    }

    public void _earn(double amt)
    {
        GdDict st = D(p.stats[Gh()]);
        st[Un()] = F(st.get(Un(), 0.0)) + amt;
    }

    public override void on_tech(string key)
    {
        GdDict defs = D(p.defs[Bs()]);
        // Each purchase multiplies the value already stored, so buying the same tech again would
        // compound it.
        if (key == aHD()) defs[ZX()] = F(defs.get(ZX(), 1.0)) * cfg_f(aHd(), 1.15);
        else if (key == aHb()) defs[za()] = F(defs.get(za(), 1.0)) * cfg_f(aHE(), 0.85);
    }

    /// <summary>auto-cast: a ready Retainer calls the muster when enough of our units near him were struck in
    /// the past 2 s; a Retainer is trained when there are too few for the size of the army</summary>
    public void _auto()
    {
        long per_herald = I(cfg_f(aHe(), 6.0));
        // Units struck within the last 2 s count as being in danger.
        long hit_window = w.tick - 2 * w.tick_rate;       // "in danger": struck in the past 2 s
        double r = cfg_f(agx(), 10.0);
        double r2 = r * r;
        long worth = 0, retainers = 0;
        for (int i = 0; i < w.units.Count; i++)
        {
            SimUnit u = w.units[i];
            if (!u.alive || u.owner != slot) continue;
            if (u.type_key == XQ()) { retainers++; }
            else if (!u.is_worker && !u.is_cart && !u.classes.has(Er())) worth++;
            if (u.type_key != XQ() || I(ready.get(u.id, 0L)) > w.tick) continue;
            long nearby = 0;
            // Counting stops as soon as the threshold is reached, which caps the inner loop's
            // cost.
            for (int j = 0; j < w.units.Count && nearby < per_herald; j++)
            {
                SimUnit m = w.units[j];
                if (m.alive && m.owner == slot && m.last_hit_tick >= hit_window && m.pos.distance_squared_to(u.pos) <= r2) nearby++;
            }
            // Calling the muster sets this Retainer's cooldown, so on later passes it is skipped
            // until the cooldown ends.
            if (nearby >= per_herald) call_muster(u);
        }

        long cap = maxi(1L, I(cfg_f(aHF(), 12.0)));
        // The target is one Retainer per 12 combat units by default, rounded down; 25 units call
        // for 2.
        long want = worth / cap;
        // At most one Retainer is trained per 10 s takt, and only at an estate whose queue is
        // empty.
        if (retainers >= want || !takt(10.0)) return;
        for (int i = 0; i < w.buildings.Count; i++)
        {
            SimBuilding b = w.buildings[i];
            if (b.alive && b.built && b.owner == slot && b.type_key == aHB() && b.queue.size() == 0)
            {
                SimCommands._train(w, p, new GdDict { [BR()] = b.id, [en()] = XQ(), [af()] = 1L });
                return;
            }
        }
    }

    public bool takt(double s)
    {
        long period = maxi(1L, I(s * w.tick_rate));
        return w.tick % period == slot * 7L % period;
    }
}
