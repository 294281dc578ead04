/*
 * Adapts enemy waves to how well each wall sector is defended, and retargets attackers. `update`
 * runs on a tick throttle. It first snapshots every firing building into parallel lists, then
 * scores each active sector's firepower and fortification and re-picks a retarget wall piece.
 * `units_for`, `switch_target` and `fire_pressure` read those per-sector scores later, so they see
 * values from the last evaluation. `tower_target`, `quake` and `hide_shift` act per unit or per
 * attack and use the spatial hash directly. The three counters and the chosen targets feed
 * `hash_into`.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using static ait.akl;
using G = Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim
{
/// <summary>
/// The choir adapts: trades wave units for rams against well-defended sectors
/// and turns attackers from covered wall gaps to the weakest wall piece.
/// </summary>
public class SimChoirAdapt
{
    public SimWorld w = null;
    public SimWinter wi = null;
    public Godot.GdDict cfg = new Godot.GdDict();

    /// <summary>
    /// Per-difficulty settings, picked in the constructor.
    /// </summary>
    public Godot.GdDict diff = new Godot.GdDict();
    /// <summary>
    /// `last_eval` starts far in the past so the first unforced `update` always evaluates.
    /// </summary>
    public long eval_ticks = 100, last_eval = -100000;
    /// <summary>
    /// The sector dictionaries are keyed by sector slot and are overwritten on each evaluation;
    /// `switch_to` holds a building id, with 0 meaning no retarget.
    /// </summary>
    public Godot.GdDict sector_dps = new Godot.GdDict();
    public Godot.GdDict switch_to = new Godot.GdDict();
    public Godot.GdDict sector_fort = new Godot.GdDict();
    public Godot.GdDict gap_dps = new Godot.GdDict();
    public Godot.GdDict weak_dps = new Godot.GdDict();
    public long rams_added = 0, switches = 0, quakes = 0;
    /// <summary>
    /// Parallel lists filled by `_collect`, one entry per firing building: position, reach, damage
    /// per second, and sector slot (-1 when `is_eid` is false). Index i in each list describes the
    /// same building.
    /// </summary>
    public List<Godot.Vec2> _sp = new List<Godot.Vec2>();
    public List<double> _sr = new List<double>();
    public List<double> _sd = new List<double>();
    public List<long> _ss = new List<long>();

    public SimChoirAdapt(SimWorld world, SimWinter winter, Godot.GdDict c)
    {
        w = world;
        wi = winter;
        cfg = c;
        Godot.GdDict diffs = G.Dn(c.get(kK(), Godot.GdDict.Empty));
        // Uses the entry for the world's coop difficulty, falling back to a second entry and then
        // to an empty dictionary.
        diff = G.Dn(diffs.get(w.coop_difficulty, diffs.get(Fv(), new Godot.GdDict())));
        // Converts seconds to ticks, at least 1. For example, the default 5.0 at a tick rate of 20
        // gives 100 ticks between evaluations.
        eval_ticks = G.maxi(G.I(G.round(G.F(c.get(kk(), 5.0)) * w.tick_rate)), 1);
    }

    public bool enabled() { return !cfg.is_empty(); }

    /// <summary>
    /// Estimates sustained damage per second as damage times multipliers divided by the attack
    /// period. The period is floored at 0.1 so a zero or missing value cannot divide by zero; for
    /// example, damage 12 with period 2.0 gives 6. Bonuses from a feature, extra arrows, a roof
    /// mount and garrisoned units are then added.
    /// </summary>
    public double building_dps(SimBuilding b)
    {
        if (!b.alive || !b.built) return 0.0;
        double d = 0.0;
        if (!b.attack.is_empty() && !b.is_eid)
        {
            double per = G.maxf(G.F(b.attack.get(gq(), 2.0)), 0.1);
            double tm = b.tier > 0 ? SimTowerTiers.damage_mult(b.def, b.tier) : 1.0;
            if (b.owner >= 0 && b.owner < w.players.Count && !w.players[(int)b.owner].techs.is_empty())
                tm *= w.players[(int)b.owner].tech_value(b.classes, be(), w.data.techs, f());
            d = G.F(b.attack.get(be(), 0.0)) * tm / per;
            Godot.GdDict sh = G.Dn(b.def.get(jK(), Godot.GdDict.Empty));
            if (!sh.is_empty())
            {
                // The multiplier is clamped to at least 1, so this step can only raise the damage.
                d *= G.maxf(G.F(sh.get(kL(), 1.0)), 1.0);
                if (SimFortress.has_feature(w, b, jm()))
                {
                    Godot.GdDict fx = SimFortress.feature(b.def, jm());
                    d += G.F(fx.get(kl(), 1.0)) * G.F(fx.get(be(), 0.0)) * G.F(fx.get(kM(), 1.0)) / G.maxf(G.F(fx.get(gq(), 4.0)), 0.1);
                }
            }
            long extra = w.shelter.extra_arrows(b);
            if (extra > 0)
            {
                Godot.GdDict av = G.Dn(G.Dn(b.def.get(FM(), Godot.GdDict.Empty)).get(jk(), Godot.GdDict.Empty));
                d += extra * G.F(av.get(be(), 6.0)) * G.F(av.get(jL(), 0.5));
            }
        }
        if (b.def.has(jc()))
        {
            string key = SimRoofMounts.active(w, b);
            if (key != f()) { Godot.GdDict m = SimRoofMounts.mount(b.def, key); d += G.F(m.get(be(), 0.0)) * G.F(m.get(kM(), 1.0)) / G.maxf(G.F(m.get(gq(), 4.0)), 0.1); }
        }
        // Only garrisoned units whose attack has the checked entry add damage; missing or dead ids
        // are skipped.
        for (int i = 0; i < b.garrison.Count; i++)
        {
            SimUnit u = w.entities.get(b.garrison[i], null) as SimUnit;
            if (u != null && u.alive && u.attack.has(az())) d += G.F(u.attack.get(be(), 0.0)) / G.maxf(G.F(u.attack.get(gq(), 2.0)), 0.1);
        }
        return d;
    }

    /// <summary>
    /// Must run before `cover` or `_sector_power`, which read only these lists. Buildings that are
    /// unowned, unbuilt, or have zero estimated damage are left out.
    /// </summary>
    public void _collect()
    {
        _sp.Clear(); _sr.Clear(); _sd.Clear(); _ss.Clear();
        long np = w.players.Count;
        for (int i = 0; i < w.buildings.Count; i++)
        {
            SimBuilding b = w.buildings[i];
            if (!b.alive || !b.built || b.owner < 0 || b.owner >= np) continue;
            if (b.attack.is_empty() && b.garrison.Count == 0 && !b.def.has(jc())) continue;
            double d = building_dps(b);
            if (d <= 0) continue;
            double r = G.F(b.attack.get(bE(), 18.0));
            if (b.tier > 0) r += SimTowerTiers.range_add(b.def, b.tier);
            // Buildings with no attack of their own (garrison or mount only) use 15 plus a def
            // value as reach, replacing the attack range computed above.
            if (b.attack.is_empty()) r = 15.0 + G.F(G.Dn(b.def.get(km(), Godot.GdDict.Empty)).get(kN(), 0.0));
            _sp.Add(b.pos); _sr.Add(r); _sd.Add(d);
            _ss.Add(b.is_eid ? b.sector_slot : -1);
        }
    }

    /// <summary>
    /// Sums the damage of every snapshot source whose reach plus a 2-unit margin covers p.
    /// Comparing squared distances avoids a square root.
    /// </summary>
    public double cover(Godot.Vec2 p)
    {
        double dps = 0.0;
        for (int i = 0; i < _sp.Count; i++)
        {
            double r = _sr[i] + 2.0;
            if (_sp[i].distance_squared_to(p) <= r * r) dps += _sd[i];
        }
        return dps;
    }

    /// <summary>
    /// Treats the sector as a horizontal segment between the centres of its two end cells. Each
    /// source counts if its distance to the nearest point on that segment (x clamped, y fixed) is
    /// within the configured range, default 36.
    /// </summary>
    public double _sector_power(long slot)
    {
        Godot.GdDict s = wi._sector(slot);
        if (s.is_empty()) return 0.0;
        long cy = G.I(s[bJ()]);
        Godot.Vec2 pa = w.map.cell_center(new Godot.Vec2i(G.I(s[bk()]), cy));
        Godot.Vec2 pb = w.map.cell_center(new Godot.Vec2i(G.I(s[bL()]), cy));
        double rng = G.F(cfg.get(kn(), 36.0));
        double dps = 0.0;
        for (int i = 0; i < _sp.Count; i++)
        {
            Godot.Vec2 p = _sp[i];
            // Sources with a slot count only for their own sector, or for every source when the
            // slot is 1000. Sources without a slot are dropped if they lie beyond this sector's
            // wall.
            if (_ss[i] >= 0 ? (_ss[i] != slot && slot != 1000) : wi.beyond_wall(slot, p)) continue;
            double x = G.clampf(p.x, G.minf(pa.x, pb.x), G.maxf(pa.x, pb.x));
            if (new Godot.Vec2(x, pa.y).distance_to(p) <= rng) dps += _sd[i];
        }
        return dps;
    }

    /// <summary>
    /// Weighted hit points of owned buildings near the sector segment, averaged per cell. For
    /// example, cells 3 to 7 give 5 cells, so one building with 500 hp and weight 2 scores 1000 / 5
    /// = 200.
    /// </summary>
    public double _sector_fort(long slot)
    {
        Godot.GdDict ff = G.Dn(cfg.get(kO(), Godot.GdDict.Empty));
        Godot.GdDict s = wi._sector(slot);
        if (ff.is_empty() || s.is_empty()) return 0.0;
        long cy = G.I(s[bJ()]), cx0 = G.I(s[bk()]), cx1 = G.I(s[bL()]);
        Godot.Vec2 pa = w.map.cell_center(new Godot.Vec2i(cx0, cy));
        Godot.Vec2 pb = w.map.cell_center(new Godot.Vec2i(cx1, cy));
        double x0 = G.minf(pa.x, pb.x), x1 = G.maxf(pa.x, pb.x);
        double rng = G.F(ff.get(kn(), 48.0));
        Godot.GdDict weights = G.Dn(ff.get(ko(), Godot.GdDict.Empty));
        Godot.GdArray cw = G.An(ff.get(Bc(), Godot.GdArray.Empty));
        long nplayers = w.players.Count;
        double sum = 0.0;
        for (int i = 0; i < w.buildings.Count; i++)
        {
            SimBuilding b = w.buildings[i];
            if (!b.alive || !b.built || b.is_eid || b.owner < 0 || b.owner >= nplayers) continue;
            double bw = 0.0;
            if (weights.has(b.type_key)) bw = G.F(weights[b.type_key]);
            else for (int j = 0; j < cw.Count; j++) { Godot.GdArray pr = G.A(cw[j]); if (b.classes.Has(pr[0])) { bw = G.F(pr[1]); break; } }
            if (bw <= 0) continue;
            if (wi.beyond_wall(slot, b.pos)) continue;
            double x = G.clampf(b.pos.x, x0, x1);
            if (new Godot.Vec2(x, pa.y).distance_to(b.pos) <= rng) sum += b.hp * bw;
        }
        return sum / G.maxf(G.F(Math.Abs(cx1 - cx0) + 1), 1.0);
    }

    /// <summary>
    /// Lists map sectors whose slot is below the player count and that have a warden, plus slot
    /// 1000 when the winter front is non-empty.
    /// </summary>
    public Godot.GdArray _slots()
    {
        Godot.GdArray out_ = new Godot.GdArray();
        for (int i = 0; i < w.map.sectors.Count; i++)
        {
            long slot = G.I(w.map.sectors[i][bP()]);
            if (slot >= w.players.Count || wi.sector_warden(slot) < 0) continue;
            out_.append(slot);
        }
        if (!wi.front.is_empty()) out_.append(1000L);
        return out_;
    }

    /// <summary>
    /// Order matters: `_collect` refreshes the snapshot that both `_sector_power` and
    /// `_eval_switch` read. `force` bypasses the tick throttle but not the enabled check.
    /// </summary>
    public void update(bool force = false)
    {
        if (!enabled() || (!force && w.tick - last_eval < eval_ticks)) return;
        last_eval = w.tick;
        _collect();
        Godot.GdArray slots = _slots();
        for (int i = 0; i < slots.Count; i++)
        {
            long slot = G.I(slots[i]);
            sector_dps[slot] = _sector_power(slot);
            sector_fort[slot] = _sector_fort(slot);
            _eval_switch(slot);
        }
    }

    /// <summary>
    /// Linear ramp from 0 at base to 1 at cap, with cap raised to at least base + 1 to keep the
    /// divisor positive. For example, base 45, cap 150 and v 97.5 give 0.5.
    /// </summary>
    private static double _ramp(double v, double base_, double cap)
    {
        cap = G.maxf(cap, base_ + 1.0);
        if (v < base_) return 0.0;
        return G.clampf((v - base_) / (cap - base_), 0.0, 1.0);
    }
    public double fire_pressure(long slot) { return _ramp(G.F(sector_dps.get(slot, 0.0)), G.F(diff.get(kP(), 45.0)), G.F(diff.get(kp(), 150.0))); }
    public double fort_pressure(long slot) { if (!diff.has(kQ())) return 0.0; return _ramp(G.F(sector_fort.get(slot, 0.0)), G.F(diff[kQ()]), G.F(diff.get(kq(), G.F(diff[kQ()]) * 4.0))); }
    /// <summary>
    /// Uses the same thresholds as the ramps but with &gt;=. A sector exactly at base therefore
    /// draws rams while its pressure is 0, so it gets only the minimum ram count.
    /// </summary>
    public bool draws_rams(long slot)
    {
        if (G.F(sector_dps.get(slot, 0.0)) >= G.F(diff.get(kP(), 45.0))) return true;
        return diff.has(kQ()) && G.F(sector_fort.get(slot, 0.0)) >= G.F(diff[kQ()]);
    }
    public double pressure(long slot) { return G.maxf(fire_pressure(slot), fort_pressure(slot)); }

    /// <summary>
    /// Replaces part of a wave's battery units with rams of equal gold value for a heavily defended
    /// sector. It returns the input unchanged when disabled, when k is below the configured
    /// threshold (default 3), when the sector does not draw rams, when the ram cap is reached, or
    /// when the wave has no battery.
    /// </summary>
    public Godot.GdDict units_for(Godot.GdDict units, long slot, long k)
    {
        if (!enabled() || k < G.I(cfg.get(kR(), 3L))) return units;
        if (!draws_rams(slot)) return units;
        double power = G.F(sector_dps.get(slot, 0.0));
        string rkey = G.S(cfg.get(kr(), kS()));
        Godot.GdDict costs = G.Dn(G.Dn(G.Dn(wi.coop_cfg.get(ks(), Godot.GdDict.Empty)).get(HV(), Godot.GdDict.Empty)));
        double rcost = G.maxf(G.F(costs.get(rkey, 300.0)), 1.0);
        Godot.GdArray battery = G.An(cfg.get(Fl(), new Godot.GdArray()));
        double bcost = 0.0;
        for (int i = 0; i < battery.Count; i++) bcost += G.F(units.get(battery[i], 0)) * G.F(costs.get(battery[i], 50.0));
        long existing = G.I(units.get(rkey, 0));
        long cap = G.I(diff.get(kT(), 8L)) - existing;
        if (cap <= 0 || bcost <= 0) return units;
        // The gold to convert is a percentage of the battery value scaled by pressure. For
        // example, a battery worth 500 at 40% and pressure 0.5 gives 100.
        double target_gold = bcost * G.F(diff.get(kt(), 40.0)) / 100.0 * pressure(slot);
        // The count is clamped between the difficulty minimum and the remaining cap, then limited
        // to what the battery can pay for. With 100 gold and a ram cost of 300, floor gives 0, the
        // minimum 1 lifts it, and floor(500/300) = 1 keeps it at 1.
        long rams = Math.Min(Math.Max(G.I(G.floor(target_gold / rcost)), G.I(diff.get(kU(), 1L))), cap);
        rams = Math.Min(rams, G.I(G.floor(bcost / rcost)));
        if (rams <= 0) return units;
        Godot.GdDict mix = units.duplicate();
        mix[rkey] = existing + rams;
        double to_destroy = rams * rcost;
        double frac = to_destroy / bcost;
        // First pass removes the same fraction of each battery type, rounded down. For example,
        // frac 0.6 takes 6 of 10 units worth 50 each, which covers the full 300.
        for (int i = 0; i < battery.Count; i++)
        {
            object bk = battery[i];
            long have = G.I(mix.get(bk, 0));
            long take = Math.Min(have, G.I(G.floor(have * frac + 1e-9)));
            if (take <= 0) continue;
            mix[bk] = have - take;
            to_destroy -= take * G.F(costs.get(bk, 50.0));
        }
        // Second pass covers any remainder caused by rounding down. It visits each battery entry
        // at most once in order and rounds up, so it may remove slightly more value than the rams
        // cost.
        int guard = 0;
        while (guard < battery.Count && to_destroy > 0)
        {
            object bk = battery[guard];
            long have = G.I(mix.get(bk, 0));
            if (have <= 0) { guard++; continue; }
            double cost = G.F(costs.get(bk, 50.0));
            long need = G.I(G.ceil(to_destroy / cost - 1e-9));
            long take = Math.Min(have, need);
            mix[bk] = have - take;
            to_destroy -= take * cost;
            guard++;
        }
        // Drops battery types reduced to zero so the returned mix lists only units actually
        // present.
        for (int i = 0; i < battery.Count; i++) if (mix.has(battery[i]) && G.I(mix[battery[i]]) <= 0) mix.erase(battery[i]);
        rams_added += rams;
        Godot.GdDict s = wi._sector(slot);
        // The event position is the centre of the sector's middle cell, or (-1, -1) when the
        // sector is unknown.
        Godot.Vec2 mid = s.is_empty() ? new Godot.Vec2(-1, -1) : w.map.cell_center(new Godot.Vec2i((G.I(s[bk()]) + G.I(s[bL()])) / 2, G.I(s[bJ()])));
        // Tags the event with the hold reason when fortification outweighs firepower, or when only
        // the fortification threshold triggered rams.
        bool by_hold = fort_pressure(slot) > fire_pressure(slot) || power < G.F(diff.get(kP(), 45.0));
        w.emit_public(new Godot.GdDict { { cX(), ku() }, { Fd(), kV() }, { bV(), slot }, { af(), rams }, { kc(), G.I(G.round(power)) }, { kO(), G.I(G.round(G.F(sector_fort.get(slot, 0.0)))) }, { cg(), by_hold ? kW() : kv() }, { bx(), mid.x }, { gn(), mid.y } });
        return mix;
    }

    /// <summary>
    /// For a breached sector, finds the best-covered open gap cell and the least-covered intact
    /// wall piece away from the gaps. It switches attackers to that piece only when the gap fire
    /// exceeds both an absolute minimum and a ratio times the piece's cover.
    /// </summary>
    public void _eval_switch(long slot)
    {
        Godot.GdDict cfg_ = G.Dn(cfg.get(kw(), Godot.GdDict.Empty));
        long cur = G.I(switch_to.get(slot, 0));
        long best = 0;
        double gap = 0.0, weak_v = 0.0;
        List<byte> mask = (List<byte>)wi._open_mask.get(slot, new List<byte>());
        Godot.GdDict s = wi._sector(slot);
        if (!cfg_.is_empty() && G.B(wi.sector_breached.get(slot, false)) && !s.is_empty() && mask.Count > 0)
        {
            long cy = G.I(s[bJ()]), cx0 = G.I(s[bk()]);
            List<Godot.Vec2> gaps = new List<Godot.Vec2>();
            for (int i = 0; i < mask.Count; i++)
            {
                if (mask[i] == 0) continue;
                Godot.Vec2 gp = w.map.cell_center(new Godot.Vec2i(cx0 + i, cy));
                gaps.Add(gp);
                gap = G.maxf(gap, cover(gp));
            }
            double ext = G.F(cfg_.get(kX(), 24.0));
            SimBuilding weakest = null; double weak = double.PositiveInfinity;
            Godot.GdArray cand = wi._wall_candidates(slot);
            for (int i = 0; i < cand.Count; i++)
            {
                SimBuilding gt = (SimBuilding)cand[i];
                if (!gt.alive || !gt.is_eid || gt.gate_broken) continue;
                bool touching = false;
                // Pieces within `ext` of any gap are excluded, so the switch always points away
                // from the breach itself.
                for (int j = 0; j < gaps.Count && !touching; j++) touching = gaps[j].distance_to(gt.pos) < ext;
                if (touching) continue;
                double d = cover(gt.pos);
                // Ties on cover go to the lower id, keeping the choice deterministic.
                if (d < weak || (d == weak && weakest != null && gt.id < weakest.id)) { weakest = gt; weak = d; }
            }
            if (weakest != null && gap >= G.F(cfg_.get(kx(), 30.0)) && gap >= G.F(cfg_.get(ci(), 2.5)) * weak)
            {
                SimBuilding cur_b = cur != 0 ? w.entities.get(cur, null) as SimBuilding : null;
                // Hysteresis: the current target is kept while it still satisfies the ratio. For
                // example, with gap 90 and ratio 2.5, it stays while its cover is at most 36,
                // which avoids flipping between near-equal pieces.
                if (cur_b != null && cur_b.alive && !cur_b.gate_broken && cover(cur_b.pos) * G.F(cfg_.get(ci(), 2.5)) <= gap) weakest = cur_b;
                best = weakest.id;
                weak_v = cover(weakest.pos);
            }
        }
        gap_dps[slot] = gap;
        weak_dps[slot] = weak_v;
        // When conditions fail, best stays 0, which clears any previous switch for this slot.
        if (best == cur) return;
        switch_to[slot] = best;
        // The event and the counter fire only when a sector goes from no target to a target, not
        // when an existing target changes.
        if (best != 0 && cur == 0)
        {
            switches++;
            SimBuilding b = (SimBuilding)w.entities.get(best, null);
            w.emit_public(new Godot.GdDict { { cX(), ku() }, { Fd(), kw() }, { bV(), slot }, { db(), best }, { bx(), b.pos.x }, { gn(), b.pos.y }, { kc(), G.I(G.round(gap)) } });
        }
    }

    /// <summary>
    /// Returns the switch target for the unit's sector, or null. Air units, units with the
    /// tower-target def entry, and units not chosen by `SimWinter.share_pick` keep their normal
    /// targeting. The share depends on whether the unit has the checked class.
    /// </summary>
    public SimEntity switch_target(SimUnit u)
    {
        Godot.GdDict cfg_ = G.Dn(cfg.get(kw(), Godot.GdDict.Empty));
        if (switch_to.is_empty() || u.def.has(kY()) || u.is_air) return null;
        long to = G.I(switch_to.get(u.winter_sector, 0));
        if (to == 0) return null;
        SimBuilding t = w.entities.get(to, null) as SimBuilding;
        if (t == null || !t.alive || t.gate_broken) return null;
        double share = u.classes.has(Bi()) ? G.F(cfg_.get(kZ(), 1.0)) : G.F(cfg_.get(ky(), 0.5));
        if (!SimWinter.share_pick(u.id, 11, share)) return null;
        return t;
    }

    /// <summary>
    /// Picks the nearest enemy tower, wall, gate or listed building type by edge distance within
    /// range. Buildings already crowded past `cap` are penalised, so attackers spread out.
    /// </summary>
    public SimEntity tower_target(SimUnit u)
    {
        Godot.GdDict d = G.Dn(u.def.get(kY(), Godot.GdDict.Empty));
        double range = G.F(d.get(bE(), 30.0));
        Godot.GdArray instead = G.An(d.get(ko(), Godot.GdArray.Empty));
        long cap = G.I(d.get(kz(), 2)); double over = G.F(d.get(LA(), 6.0));
        wi._scratch.Clear();
        // The extra 6 in the query radius allows for building size, since the range test below
        // uses edge distance rather than centre distance.
        w.bhash.query(u.pos, range + 6.0, wi._scratch);
        SimEntity best = null; double bd = double.PositiveInfinity;
        for (int i = 0; i < wi._scratch.Count; i++)
        {
            SimBuilding b = wi._scratch[i] as SimBuilding;
            if (b == null || !b.alive || b.is_eid || !w.is_enemy(u.team, b.team)) continue;
            bool ok = b.classes.has(Bl()) || b.is_wall || b.is_gate || instead.Has(b.type_key);
            if (!ok) continue;
            double ed = b.edge_distance(u.pos);
            if (ed > range) continue;
            long cr = G.I(w.chorus_crowd.get(b.id, 0));
            // A unit already attacking this building is not counted against itself.
            if (u.crowd_on && u.order == 3 && u.target_id == b.id) cr -= 1;
            // Each attacker at or over the cap adds `over` to the distance. For example, with cap
            // 2, over 6 and 3 attackers, 12 is added.
            if (cr >= cap) ed += over * (cr - cap + 1);
            if (ed < bd || (ed == bd && best != null && b.id < best.id)) { best = b; bd = ed; }
        }
        return best;
    }

    /// <summary>
    /// Silences every owned, built, attacking building whose edge lies within the radius of the
    /// target, until a tick computed from the configured seconds (at least 1 tick). Nothing happens
    /// without the tremor def entry or the `wi.mid` component.
    /// </summary>
    public void quake(SimUnit u, SimBuilding target)
    {
        Godot.GdDict tr = G.Dn(u.def.get(La(), Godot.GdDict.Empty));
        if (tr.is_empty() || wi.mid == null) return;
        double radius = G.F(tr.get(CE(), 6.0));
        long until = w.tick + G.maxi(G.I(G.round(G.F(tr.get(LB(), 2.0)) * w.tick_rate)), 1);
        wi._scratch.Clear();
        w.bhash.query(target.pos, radius + 6.0, wi._scratch);
        Godot.GdArray hit = new Godot.GdArray();
        long np = w.players.Count;
        for (int i = 0; i < wi._scratch.Count; i++)
        {
            SimBuilding b = wi._scratch[i] as SimBuilding;
            if (b == null || b == target || !b.alive || !b.built || b.owner >= np || b.attack.is_empty()) continue;
            if (b.edge_distance(target.pos) > radius) continue;
            // Takes the later of the existing and the new silence end, so a quake never shortens a
            // longer silence.
            wi.mid.silenced[b.id] = G.maxi(G.I(wi.mid.silenced.get(b.id, 0)), until);
            hit.append(b.id);
        }
        // A quake on a non-attacking target that hit nothing emits no event and is not counted.
        if (target.attack.is_empty() && hit.is_empty()) return;
        // The ids are sorted so the event content does not depend on the hash query's order.
        hit.sort();
        quakes++;
        w.emit_public(new Godot.GdDict { { cX(), La() }, { F(), u.id }, { Ia(), target.id }, { bx(), target.pos.x }, { gn(), target.pos.y }, { hx(), radius }, { hY(), until }, { db(), hit } });
    }

    /// <summary>
    /// Returns the miss-chance change for a hide-capable target hit by a matching attack. The
    /// result is miss minus the target's own value when the attack counts as burning, otherwise 0.
    /// For example, 0.3 - 0.1 gives 0.2, and the result goes negative when the target value exceeds
    /// miss.
    /// </summary>
    public static double hide_shift(SimWorld w, SimEntity target, Godot.GdDict atk, long attacker_id, long src_owner)
    {
        Godot.GdDict hd = G.Dn(target.def.get(Lb(), Godot.GdDict.Empty));
        if (hd.is_empty() || G.S(atk.get(Bh(), f())) != LC()) return 0.0;
        double ip = G.F(G.Dn(target.def.get(GL(), Godot.GdDict.Empty)).get(LC(), 0.0));
        double miss = G.F(hd.get(Lc(), 0.3));
        string tag = G.S(atk.get(az(), f()));
        bool burning = tag != f() && G.An(hd.get(Fk(), Godot.GdArray.Empty)).Has(tag);
        // An attack counts as burning through its tag, the attacker's class or hero status, or
        // `SimPaleKing.is_fire`, checked in that order until one matches.
        if (!burning && attacker_id != 0)
        {
            SimEntity att = w.entities.get(attacker_id, null) as SimEntity;
            if (att != null && (att.classes.Has(jm()) || (w.versus != null && w.versus.heroes.is_hero(att)))) burning = true;
        }
        if (!burning && SimPaleKing.is_fire(w, (w.winter != null ? w.winter.pale : null), atk, attacker_id, src_owner)) burning = true;
        return burning ? (miss - ip) : 0.0;
    }

    /// <summary>
    /// Appends nothing when disabled; otherwise appends the three counters, then each switch target
    /// in the key order of `switch_to`.
    /// </summary>
    public void hash_into(List<double> f)
    {
        if (!enabled()) return;
        f.Add(rams_added); f.Add(switches); f.Add(quakes);
        foreach (object k in switch_to.keys()) f.Add(G.F(switch_to[k]));
    }
}
}
