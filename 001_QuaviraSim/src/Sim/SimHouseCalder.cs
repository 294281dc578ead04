/*
 * Changes the speed of this house's ground units of one class according to their surroundings,
 * reduces one attack type's damage to a unit type while it moves, and reacts to techs. speed_mult
 * caches a per-unit factor in field, computed by field_mult from a square of nav cells and
 * refreshed on a staggered period; on_killed removes dead units from the cache. update watches the
 * player's ability-ready tick and, with a tech, shortens each newly set cooldown once.
 */
using System.Linq;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
    public class SimHouseCalder : SimHouseMechanic
    {
        // per-unit speed factor, refreshed every few ticks
        public GdDict field = new GdDict();

        public override string house => ait.akl.UD();
        public override HouseHook hooks =>
            HouseHook.Update | HouseHook.Killed | HouseHook.Tech | HouseHook.DamageIn | HouseHook.Speed;

        public override double speed_mult(SimUnit u)
        {
            if (!u.classes.has(ait.akl.Ff()) || u.is_air) return 1.0;
            long period = G.maxi(G.I(cfg_f(ait.akl.agb(), 10.0)), 1L);
            // (tick + id) % period spreads refreshes across units, e.g. period 10, id 23 refreshes
            // on ticks 7, 17, and so on; an uncached unit is computed at once.
            if ((w.tick + u.id) % period == 0 || !field.has(u.id)) field[u.id] = field_mult(u.pos);
            return G.F(field[u.id]);
        }

        /// <summary>
        /// Scans (2·rad + 1)² cells, 49 by default; negative occupancy values are node ids stored
        /// negated, positive ones entity ids.
        /// </summary>
        public double field_mult(Vec2 pos)
        {
            long rad = G.I(cfg_f(ait.akl.agC(), 3.0));
            long need = G.I(cfg_f(ait.akl.agc(), 6.0));
            var c = w.nav.to_cell(pos);
            long allies = 0;
            bool disturbed = false;
            for (long dy = -rad; dy <= rad; dy++)
            {
                for (long dx = -rad; dx <= rad; dx++)
                {
                    var cc = new Vec2i(c.x + dx, c.y + dy);
                    if (!w.nav.in_bounds(cc)) continue;
                    long id = (long)(cc.y * w.nav.w + cc.x);
                    long v = w.nav.occ[(int)id];
                    if (v < 0 && w.nodes.has(-v))
                    {
                        GdDict n = G.D(w.nodes[-v]);
                        if (G.S(n[ait.akl.Bh()]) == ait.akl.Ch() && G.F(n[ait.akl.CJ()]) > 0.0) { allies++; disturbed = true; }
                    }
                    else if (v > 0 && w.entities.get(v, null) is SimBuilding) disturbed = true;
                    if (w.relief.enabled && w.relief.steep[(int)id] != 0) disturbed = true;
                }
            }
            // Enough counted nodes (default 6) give 0.9; any node, building or steep cell gives
            // 1.0; otherwise 1.1, or 1.18 with the tech.
            if (allies >= need) return cfg_f(ait.akl.aAe(), 0.9);
            if (disturbed) return 1.0;
            return has_tech(ait.akl.agD()) ? cfg_f(ait.akl.agE(), 1.18) : cfg_f(ait.akl.agd(), 1.1);
        }

        public override void on_killed(SimEntity e, long killer_owner)
        {
            // Keeps field from holding ids of dead units.
            if (e.owner == slot && e is SimUnit && field.has(e.id)) field.erase(e.id);
        }

        public override double incoming_damage(SimEntity target, GdDict atk, long attacker_id, long src_owner, double amount)
        {
            // a moving unit of this kind takes less from this kind of attack
            if (target is SimUnit u && u.type_key == ait.akl.age() && G.S(atk.get(ait.akl.Bh(), ait.akl.f())) == ait.akl.LC() && u.pos != u.prev_pos)
                amount *= has_tech(ait.akl.agF()) ? cfg_f(ait.akl.agf(), 0.7) : cfg_f(ait.akl.Tc(), 0.8);
            return amount;
        }

        public override void on_tech(string key)
        {
            if (key != ait.akl.agF()) return;
            GdDict ud = p.unit_def(ait.akl.age());
            if (ud.has(ait.akl.ax()))
            {
                GdDict a = G.D(ud[ait.akl.ax()]);
                // Adds the config value (default 2) to this field of the unit def's attack entry,
                // then notifies combat if it exists.
                a[ait.akl.bE()] = G.F(a[ait.akl.bE()]) + cfg_f(ait.akl.agG(), 2.0);
                w.combat?.on_attack_tech(slot);
            }
        }

        public long seen_ready = 0;

        public override void update()
        {
            // on each new ability cooldown, the tech scales the remaining cooldown down
            if (p.ability_ready_tick != seen_ready)
            {
                if (p.ability_ready_tick > w.tick && has_tech(ait.akl.agD()))
                {
                    double shave = G.F(G.Dn(G.Dn(w.data.houses.get(ait.akl.UD(), GdDict.Empty)).get(ait.akl.NM(), GdDict.Empty)).get(ait.akl.ga(), 90.0));
                    double q = cfg_f(ait.akl.agg(), 60.0) / G.maxf(shave, 1.0);
                    // Scales the remaining cooldown by q = 60 / the house value, e.g. 900 ticks
                    // left with 90 becomes 600.
                    p.ability_ready_tick = w.tick + G.I((p.ability_ready_tick - w.tick) * q);
                    w.emit_slot(slot, new GdDict { [ait.akl.cX()] = ait.akl.agH(), [ait.akl.nn()] = p.ability_ready_tick });
                }
                // Recording the already scaled tick means the next update sees no change and does
                // not scale it again.
                seen_ready = p.ability_ready_tick;
            }
        }
    }
}
