using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

public partial class SimWorld
{
    /// <summary>
    /// One tick: the queued commands, paths, the units, the winter, shots in flight, every
    /// subsystem, risen revenants, queue views, the match rules, then the dead are cleared out and
    /// the fog is brought up to date.
    /// </summary>
    public void step()
    {
        tick += 1;
        profile.clear();
        for (int i = 0; i < _commands.Count; i++)
        {
            GdArray c = A(_commands[i]);
            long slot = I(c[0]);
            string res = SimCommands.apply(this, slot, D(c[1]));
            if (res != ait.akl.f()) emit_slot(slot, new GdDict { { ait.akl.cX(), "command_rejected" }, { "error", res } });
        }
        _commands.clear();
        _resolve_paths();
        ai.update();
        winter.update();
        _update_projectiles();
        air.update();
        bsys.update();
        combat.update();
        knockback.update();
        siege.update();
        rope.update();
        pounce.update();
        shelter.update();
        eid_gates.update();
        catapult.update();
        fire_arrows.update();
        logistics.update();
        trade.update();
        hunger.update();
        snow.update();
        ice.update();
        frost.update();
        cracks.update();
        renown.update();
        companies.update();
        wall_order.update();
        oath.update();
        oath_host.update();
        purifier.update();
        wraith.update();
        deep.update();
        dawn.update();
        fun.update();
        world_events.update();
        versus.update();
        houses.update();
        king_aura.update();
        priests.update();
        prog?.update();
        crown?.update();
        kings?.update();
        SimFarms.rent_update(this);
        SimFormation.sync_speeds(this);
        SimAchievements.tick(this);
        _spawn_revenants();
        _emit_queue_views();
        match_rules.update();
        _compact();
        _update_fog();
    }

    public void _spawn_revenants()
    {
        for (int i = 0; i < _revenants.Count; i++)
        {
            GdArray r = A(_revenants[i]);
            string key = S(r[2]);
            if (!data.units.has(key)) continue;
            SimUnit ru = spawn_unit(CHOIR_OWNER, key, (Vec2)r[0]);
            combat.risen_rank(ru, r[3]);
        }
        _revenants.clear();
    }

    public void _emit_queue_views()
    {
        if (order_queue_dirty.is_empty()) return;
        foreach (object id in order_queue_dirty.keys())
            if (entities.get(id, null) is SimUnit u && u.alive)
                emit_slot(u.owner, new GdDict { { ait.akl.cX(), "unit_queue" }, { ait.akl.F(), u.id }, { ait.akl.jX(), ai.queue_view(u) } });
        order_queue_dirty.clear();
    }

    /// Drops the dead from the tables (their fog stamps first) and forgets deaths no snapshot
    /// baseline can still need.
    public void _compact()
    {
        units.RemoveAll(_gone);
        buildings.RemoveAll(_gone);
        projectiles.RemoveAll(_gone);
        int old = 0;
        while (old < deaths.Count && deaths[old].tick < tick - DEATH_KEEP_TICKS) old++;
        if (old > 0) deaths.RemoveRange(0, old);
    }

    public bool _gone(SimEntity e)
    {
        if (e.alive) return false;
        _unstamp(e);
        if (entities.get(e.id, null) == e) entities.erase(e.id);
        return true;
    }

    // ---------------------------------------------------------------- fog

    public void _unstamp(SimEntity e)
    {
        if (e.fog_r < 0) return;
        ((FogGrid)fogs[e.fog_team]).stamp_delta(e.fog_cx, e.fog_cz, e.fog_r, -1);
        e.fog_r = -1;
    }

    /// Moves one source's stamp to where it stands now (or lifts it when it no longer sees).
    public void _refog(SimEntity e)
    {
        if (!e.alive || e.vision <= 0.0 || !fogs.has(e.team) || (e is SimBuilding b && !b.built)) { _unstamp(e); return; }
        FogGrid f = (FogGrid)fogs[e.team];
        double v = e.vision * (relief != null ? relief.vision_mult(e) : 1.0);
        long cx = I(e.pos.x / f.cell), cz = I(e.pos.y / f.cell), r = ceili(v / f.cell);
        if (e.fog_r == r && e.fog_cx == cx && e.fog_cz == cz && e.fog_team == e.team) return;
        _unstamp(e);
        f.stamp_delta(cx, cz, r, 1);
        e.fog_cx = cx; e.fog_cz = cz; e.fog_r = r; e.fog_team = e.team;
    }

    /// <summary>
    /// Incremental fog: every source whose stamp changed is lifted and laid again, dead extra
    /// sources are dropped, and the cells each team gained or lost flip its bit in vis_bits.
    /// </summary>
    public void _update_fog()
    {
        for (int i = 0; i < units.Count; i++) _refog(units[i]);
        for (int i = 0; i < buildings.Count; i++) _refog(buildings[i]);
        for (int i = fog_extra.Count - 1; i >= 0; i--)
        {
            _refog(fog_extra[i]);
            if (!fog_extra[i].alive && fog_extra[i].fog_r < 0 && !_relic_eye(fog_extra[i])) fog_extra.RemoveAt(i);
        }
        for (int t = 0; t < teams.Count; t++)
        {
            int bit = 1 << (int)I(team_bit[teams[t]]);
            List<int> flips = ((FogGrid)fogs[teams[t]]).take_flips();
            for (int k = 0; k < flips.Count; k++)
            {
                int cell = flips[k] >> 1;
                if ((flips[k] & 1) != 0) vis_bits[cell] |= bit; else vis_bits[cell] &= ~bit;
            }
        }
    }

    /// Relic eyes sleep between repaints and stay in the list.
    public bool _relic_eye(SimEntity e) => world_events != null && world_events.relic_eyes.Contains(e);

    /// Whether team sees e: its own, sides without a fog see all; otherwise e must stand in a cell
    /// the team (or a partner sharing vision) sees, not hidden by stealth or a concealed trap.
    public bool visible_to_team(long team, SimEntity e)
    {
        if (e.team == team || !team_bit.has(team)) return true;
        long bits = 1L << (int)I(team_bit[team]);
        if (versus != null) bits |= versus.diplomacy.vision_bits(team);
        if (e is SimBuilding b && !SimEarthworks.seen_by(this, b, team)) return false;
        if (e is SimUnit u && versus != null && versus.heroes.stealth_any)
        {
            long m = versus.heroes.stealth_mask(u);
            if (m >= 0 && (m & bits) == 0) return false;
        }
        FogGrid f = (FogGrid)fogs[teams[0]];
        long cx = I(e.pos.x / f.cell), cz = I(e.pos.y / f.cell);
        if (cx < 0 || cz < 0 || cx >= f.w || cz >= f.h) return false;
        return (vis_bits[(int)(cz * f.w + cx)] & bits) != 0;
    }
}
