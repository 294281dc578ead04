/*
 * Turns a lobby setup dictionary into a ready SimWorld. It returns either the world with an empty
 * error, or null with the error text from the world's own setup. Coop matches read the coop
 * options and other modes read the choir difficulty. Missing keys fall back to the default given
 * in each lookup, such as seed 1.
 */
using System;
using Quavira.Sim.Shared;
using Quavira.Sim.Godot;
namespace Quavira.Sim.Sim {
    public static class LockstepSetup {
        public static ValueTuple<SimWorld, string> build_world(GameData data, GdDict setup) {
            SimWorld w = new SimWorld();
            w.mode = G.S(setup.Get("mode", ""));
            if (w.is_coop()) {
                w.coop_difficulty = G.S(setup.Get("coop_difficulty", "normal"));
                w.coop_endless = G.B(setup.Get("coop_endless", false));
                w.coop_short_watch = G.B(setup.Get("coop_short_watch", false));
            } else {
                w.choir_difficulty = G.S(setup.Get("choir", "normal"));
            }
            w.winter_hardness = G.S(setup.Get("winter_hardness", ""));
            w.diplomacy_option = G.B(setup.Get("diplomacy", false));
            w.crown_victory = G.B(setup.Get("crown_victory", true));
            w.basic_rules = G.B(setup.Get("basic_rules", false));
            w.fun_events = G.B(setup.Get("fun_events", false));
            // Deep copies keep the world's dictionaries and player array separate from the setup
            // dictionary, so later edits to the lobby data do not reach the running match.
            var sr = setup.Get("start_resources", null) as GdDict; w.start_resources = sr != null ? sr.Duplicate(true) : new GdDict();
            var mr = setup.Get("map_resources", null) as GdDict; w.map_resources = mr != null ? mr.Duplicate(true) : new GdDict();
            var hr = setup.Get("players", null) as GdArray; var human_res = hr != null ? hr.Duplicate(true) : new GdArray();
            string err = w.setup(data, G.S(setup.Get("map", "")), human_res, G.I(setup.Get("seed", (long)1)));
            if (err != "") {
                return (null, err);
            }
            // Winter speed is applied only after setup has succeeded.
            w.winter.time_scale = G.F(setup.Get("winter_speed", 1.0));
            return (w, "");
        }
    }
}
