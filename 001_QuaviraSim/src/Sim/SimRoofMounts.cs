using Quavira.Sim.Godot;
using System;
using System.Collections.Generic;

namespace Quavira.Sim.Sim
{
    // Turret add-ons mounted on a building. A building's "roof_mounts" dict carries any
    // subset of {trebuchet, cannon}, each an entry
    //   {tech: <research key>, weapon: {...a weapon sub-dict...}, ...}.
    // Order is FIXED [trebuchet, cannon]; the first UNLOCKED one in that order is ACTIVE
    // (trebuchet supersedes cannon once researched). Empty dict = no mount. An entry
    // without a "tech" key is always unlocked.
    public class SimRoofMounts
    {
        public static readonly string[] MOUNT_ORDER = new string[] { "trebuchet", "cannon" };
        public static GdDict mounts(GdDict def) { return G.Dn(def.get("roof_mounts", GdDict.Empty)); }
        public static GdDict mount(GdDict def, string key) { return G.Dn(mounts(def).get(key, GdDict.Empty)); }
        /// <summary>
        /// Returns "" when there are no mounts or the owner is not a valid player index, so unowned
        /// buildings never fire.
        /// </summary>
        public static string active(SimWorld w, SimBuilding b)
        {
            GdDict m = mounts(b.def);
            if (m.is_empty() || b.owner < 0 || b.owner >= w.players.Count) return "";
            GdDict techs = w.players[(int)b.owner].techs;
            for (int i = 0; i < MOUNT_ORDER.Length; i++)
            {
                GdDict mm = G.Dn(m.get(MOUNT_ORDER[i], GdDict.Empty));
                if (mm.is_empty()) continue;
                if (!mm.Has("tech") || techs.Has(G.S(mm["tech"]))) return MOUNT_ORDER[i];
            }
            return "";
        }
        public static Vec2 mount_pos(SimBuilding b)
        {
            GdArray hp = G.An(mounts(b.def).get("hardpoint", new GdArray()));
            // Without a hardpoint of at least two values the shot comes from the building centre;
            // otherwise the offset is turned by the building's rotation.
            return hp.size() >= 2 ? b.pos + SimBuilding.turn_offset(hp, b.rot) : b.pos;
        }
        public static void update(SimWorld w, SimBuilding b)
        {
            string typ = active(w, b);
            if (typ == "") return;
            // The cooldown runs down every tick but is floored at 0, so a long idle period does
            // not bank extra shots.
            b.roof_cd = Math.Max(b.roof_cd - w.dt, 0.0);
            if (b.roof_cd > 0.0 || !SimFortress._scan_tick(w, b)) return;
            GdDict m = mount(b.def, typ);
            double half = b.rect.size.x * 0.5;
            // Reach is measured from the building edge: the configured range is scaled by winter,
            // then half the footprint width is added, e.g. range 30, multiplier 1, width 4 gives
            // 32.
            double reach = G.F(m.get("range", 30.0)) * w.winter.range_mult + half;
            SimEntity pt = (b.prio_id != 0) ? w.bsys.prio_target(b) : null;
            SimEntity elem = null;
            if (typ == "trebuchet")
            {
                double min_r = G.F(m.get("minr", 0.0)) + half;
                // The priority target is used only if it sits inside the trebuchet's min/max band;
                // otherwise the catapult system picks a target.
                elem = (pt != null && _in_band(w, b, pt, m, reach, min_r)) ? pt
                    : w.catapult.acquire_at(b.pos, b.team, reach, min_r, G.F(m.get("spread", 3.0)));
            }
            else
            {
                GdArray cands = SimFortress.targets_in_reach(w, b, m, reach, 1, true);
                if (pt != null && SimFortress.prio_ok(w, b, pt, m, reach, true)) cands = SimFortress.pin_first(cands, pt, 1);
                if (!cands.is_empty()) elem = (SimEntity)cands[0];
            }
            // Cooldown is set only after a target is found and the building is not suppressed, so
            // a missed scan costs nothing.
            if (elem == null || w.bsys.suppressed(b)) return;
            // The rate is clamped to at least 0.05 so a zero or negative winter rate cannot divide
            // by zero; cd 8 at rate 0.5 gives 16.
            b.roof_cd = G.F(m.get("cd", 8.0)) / Math.Max(w.winter.tower_rate, 0.05);
            // The effect dict is a copy without "tech" and "weapon", leaving the building
            // definition unchanged.
            var meff = m.duplicate(false); meff.erase("tech"); meff.erase("weapon");
            GdDict mwep = G.D(m.get("weapon", new GdDict()));
            if (typ == "trebuchet") w.catapult.fire_mount(b, elem, meff, mwep, mount_pos(b));
            else w.spawn_projectile(b, elem, w.air != null ? w.air.aa_shot(b, meff) : meff, mwep);
        }
        // A lob (the data-driven trebuchet band) takes ANY ground entity in [min_r,max_r] a
        // defended owner can see — no "attacks" gate, it never targets air.
        public static bool _in_band(SimWorld w, SimBuilding b, SimEntity pt, GdDict m, double reach, double min_r)
        {
            var u = pt as SimUnit;
            if (u != null && (u.airborne() || u.shelter_id != 0)) return false;
            double d = pt.edge_distance(b.pos);
            return d <= reach && d >= min_r && SimWorld.can_damage(m, pt) && w.visible_to_team(b.team, pt);
        }
        public static void hash_into(SimWorld w, List<double> f)
        {
            // Only living buildings still cooling down are hashed, as (id, cooldown) pairs in list
            // order, so every peer must iterate buildings in the same order.
            for (int i = 0; i < w.buildings.Count; i++)
            {
                SimBuilding b = w.buildings[i];
                if (b.alive && b.roof_cd > 0.0) { f.append(b.id); f.append(b.roof_cd); }
            }
        }
    }
}
