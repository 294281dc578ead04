/*
 * Creates five versus subsystems, all built with the same world, and calls their update steps in a
 * fixed order each tick. It then rebuilds a per-owner table of area effects from heroes and
 * comeback. Each owner slot in that table holds a list of dicts with position, squared radius,
 * stat, multiplier, addend and class filter. damage_mult, armor_add and speed_mult scan the list
 * for the unit's own owner and combine the entries that match. Kills, resync messages and hash
 * contributions go to fixed subsets of the subsystems.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
    // ---------------------------------------------------------------
    // The versus mechanisms: heroes, intel, diplomacy, objectives and
    // comeback. Updates them, collects their area effects and routes
    // kills, resync messages and hashing.
    // ---------------------------------------------------------------
    public class SimVersus
    {
        public SimWorld w = null;
        public SimHeroes heroes = null;
        public SimIntel intel = null;
        public SimDiplomacy diplomacy = null;
        public SimObjectives objectives = null;
        public SimComeback comeback = null;
        public GdDict effects = new GdDict();

        public SimVersus(SimWorld world)
        {
            w = world;
            heroes = new SimHeroes(w);
            intel = new SimIntel(w);
            diplomacy = new SimDiplomacy(w);
            objectives = new SimObjectives(w);
            comeback = new SimComeback(w);
        }

        public void update()
        {
            heroes.update();
            heroes.hero_steer_update();
            intel.update();
            diplomacy.update();
            objectives.update();
            comeback.update();
            // Runs after every subsystem has updated, so the effect queries made between updates
            // read this tick's effects.
            _rebuild_effects();
        }

        public void _rebuild_effects()
        {
            // Starts empty each time, so effects from earlier ticks never build up.
            effects.clear();
            heroes.add_effects(effects);
            comeback.add_effects(effects);
        }

        public static void add_effect(GdDict into, long slot, Vec2 pos, double radius, string stat, double mult, double add, GdArray classes__opt = null)
        {
            // A missing trailing arg = "no class filter" (=[]).
            GdArray classes = classes__opt ?? new GdArray();
            // Creates the slot's list the first time an effect is added for that owner.
            if (!into.has(slot))
                into[slot] = new GdArray();
            ((GdArray)into[slot]).append<object>(new GdDict {
                { ait.akl.bu(), pos },
                { ait.akl.aal(), radius * radius },
                { ait.akl.BV(), stat },
                { ait.akl.Bv(), mult },
                { ait.akl.BW(), add },
                { ait.akl.Bc(), classes }
            });
        }

        public static bool _applies(GdDict eff, SimUnit u)
        {
            // Compares squared distances against the stored squared radius, so no square root is
            // needed. With radius 5, which is stored as 25, a unit at distance 4 (16) is inside.
            if (u.pos.distance_squared_to((Vec2)eff[ait.akl.bu()]) > G.F(eff[ait.akl.aal()]))
                return false;
            GdArray classes = (GdArray)eff[ait.akl.Bc()];
            // An empty class list means every unit in range is affected. Otherwise one shared
            // class is enough.
            if (classes.is_empty())
                return true;
            for (int i = 0; i < classes.Count; i++)
            {
                if (u.classes.has<object>(classes[i]))
                    return true;
            }
            return false;
        }

        public double damage_mult(SimUnit u)
        {
            // Starts from the hero level multiplier and multiplies in every matching entry for one
            // stat, so two 1.1 entries give 1.21 times the level value.
            double m = heroes.level_damage_mult(u);
            // Only effects filed under the unit's own owner slot are checked.
            GdArray _arr = (GdArray)effects.get(u.owner, new GdArray());
            for (int i = 0; i < _arr.Count; i++)
            {
                GdDict e = (GdDict)_arr[i];
                if (G.S(e[ait.akl.BV()]) == ait.akl.be() && _applies(e, u))
                    m *= G.F(e[ait.akl.Bv()]);
            }
            return m;
        }

        public double armor_add(SimUnit u)
        {
            GdArray _arr = (GdArray)effects.get(u.owner, new GdArray());
            if (_arr.is_empty())
                return 0.0;
            double a = 0.0;
            for (int i = 0; i < _arr.Count; i++)
            { GdDict e = (GdDict)_arr[i];
                // Armor entries add their addend instead of multiplying, and a unit with none gets
                // 0.
                if (G.S(e[ait.akl.BV()]) == ait.akl.GL() && _applies(e, u)) a += G.F(e[ait.akl.BW()]); }
            return a;
        }

        public double speed_mult(SimUnit u)
        {
            GdArray _arr = (GdArray)effects.get(u.owner, new GdArray());
            if (_arr.is_empty())
                return 1.0;
            double m = 1.0;
            for (int i = 0; i < _arr.Count; i++)
            { GdDict e = (GdDict)_arr[i];
                // Speed entries multiply like damage entries, but the base is 1.0 instead of a
                // hero level value.
                if (G.S(e[ait.akl.BV()]) == ait.akl.bc() && _applies(e, u)) m *= G.F(e[ait.akl.Bv()]); }
            return m;
        }

        // Heroes, comeback and intel react to a kill.
        public void on_killed(SimEntity e, long killer_owner, long attacker_id, bool count_stats)
        {
            // Diplomacy and objectives are not told of kills.
            heroes.on_killed(e, killer_owner, attacker_id, count_stats);
            comeback.on_killed(e);
            intel.on_killed(e);
        }

        public GdArray resync_msgs(long slot)
        {
            GdArray m = new GdArray();
            // Intel contributes no resync messages. The order of the appends sets the order of the
            // messages.
            m.AppendArray(heroes.resync_msgs(slot));
            m.AppendArray(diplomacy.resync_msgs(slot));
            m.AppendArray(objectives.resync_msgs(slot));
            m.AppendArray(comeback.resync_msgs(slot));
            return m;
        }

        // Heroes + their steering + the versus systems' owned state.
        public void hash_into(List<double> f)
        {
            // Intel contributes nothing to the hash. Appending in a fixed order keeps the
            // resulting list the same each time for the same state.
            heroes.hash_into(f);
            heroes.hero_steer_hash(f);
            diplomacy.hash_into(f);
            objectives.hash_into(f);
            comeback.hash_into(f);
        }
    }
}
