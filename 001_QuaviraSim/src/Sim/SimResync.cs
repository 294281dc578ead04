/*
 * Gathers what one player slot needs to rebuild its view of a running match. It returns two
 * arrays. The first is a batch list: a "resync_complete" snapshot dict, then the match and team
 * score messages, then the resync messages of each subsystem that exists. The second lists [node
 * id, known value] pairs for map nodes where the team's known value differs from the map's.
 */
using Quavira.Sim.Godot;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Quavira.Sim.Sim
{
    public static class SimResync
    {
        public static (GdArray, GdArray) build(SimWorld world, long slot)
        {
            // slot is used unchecked as an index here, so it must be a valid player index.
            SimPlayer pp = world.players[(int)slot];
            var bs = new GdArray();
            foreach (SimBuilding b in world.buildings)
                if (b.alive && b.owner == slot && b.built && (b.queue.Count > 0 || b.research_age > 0 || b.research_tech != "" || b.tier_total > 0.0 || b.rally.x >= 0 || b.prio_id != 0))
                    bs.Add(SimBuildings.queue_msg(b));
            var ps = new GdArray();
            foreach (SimBuilding b in world.buildings)
                if (b.alive && b.owner == slot && b.def.Has("production") && b.prod_status != "")
                    ps.Add(SimBuildings.prod_msg(b));
            var ks = new GdArray();
            var kn = G.Dn(world.node_known.Get(pp.team, new GdDict()));
            foreach (GdDict nd in world.map.nodes) {
                // A node missing from the team's known dict counts as 0, so it is reported
                // whenever its map value is nonzero.
                long nid = G.I(nd["id"]), real = G.I(nd[ait.akl.CJ()]), curr = G.I(kn.Get(nid, 0L));
                if (curr != real) ks.Add(GdArray.Of(new object[] { nid, curr }));
            }
            var bg = world.winter;
            var wv = new GdDict();
            // The wave entry stays an empty dict unless the next wave exists and has already been
            // announced.
            if (bg.next_wave < bg.waves.Count && bg.announced.Has(bg.next_wave)) wv = bg.announce_msg(bg.next_wave);
            var dims = new GdDict();
            // An active pact sends its end tick and teams. Otherwise an open offer sends its
            // details, with the window from the winter diplomacy data, 180 by default. Otherwise
            // diplomacy is empty.
            if (world.tick < world.pact_until) dims = new GdDict { {"until",world.pact_until}, {"teams",world.pact_teams.keys()} };
            else if (world.tick < world.pact_offer_until) dims = new GdDict { {"offer_until",world.pact_offer_until}, {"accepted",world.pact_accepted.keys()}, {"teams",world.pact_teams.keys()}, {"window",G.I(G.Dn(world.data.winter.Get("diplomacy", new GdDict())).Get("window", 180L))} };
            var si = bg.season_index < bg.seasons.Count ? G.D(bg.seasons[(int)bg.season_index]) : new GdDict();
            GdDict snap = new GdDict {
                {"type","resync_complete"},
                {"queues",bs},
                {"season",G.S(si.Get("name", "")) }, {"season_color",G.S(si.Get("color", "")) },
                {"wave",wv}, {"victory",world.match_rules.crown.Duplicate(false)},
                {"diplomacy",dims}, {"frost",world.frost.circles()},
                {"ability_ready",pp.ability_ready_tick}, {"stock",world.bsys.stock_msg(pp)},
                {"producers",ps}, {"techs",pp.techs.keys()},
                {"rubble",world.rubble_cells()},
                {"first_to_fall",GdArray.Typed(VType.Int, world.elimination_order.Select(a=>(object)a))},
                {"world_event",world.world_events.resync_state()} };
            GdArray batches = new GdArray { snap };
            batches.Add(world.match_rules.score_msg());
            batches.Add(world.match_rules.team_score_msg(pp.team));
            batches.AddRange(world.renown.resync_msgs(slot));
            if (bg.active_verses.Count>0) {
                // The reported end is the largest value in active_verses; values 120 and 300 give
                // until 300.
                long cd=0; foreach (object k in bg.active_verses.keys()) cd=G.maxi(cd,G.I(bg.active_verses[k]));
                batches.Add(new GdDict { {"type","versus_start"}, {"slots",bg.active_verses.keys()}, {"until",cd}, {"resync_complete",true} });
            }
            if (world.air != null && world.air.lair != null) batches.AddRange(world.air.lair.resync_msgs(slot));
            if (world.versus != null) { batches.AddRange(world.versus.resync_msgs(slot)); batches.AddRange(world.wall_resync_msgs(slot)); }
            if (world.shelter != null && slot >= 0 && slot < world.players.Count) batches.AddRange(world.shelter.resync_msgs(slot));
            if (world.hunger != null) batches.AddRange(world.hunger.resync_msgs(slot));
            if (world.trade != null) batches.AddRange(world.trade.resync_msgs(slot));
            // Fortress messages take no slot, so they do not depend on which player is resyncing.
            batches.AddRange(SimFortress.resync_msgs(world));
            // Public lair messages come after all of the per-slot messages.
            if (world.air != null && world.air.lair != null) batches.AddRange(world.air.lair.public_resync_msgs());
            return (batches, ks);
        }
    }
}
