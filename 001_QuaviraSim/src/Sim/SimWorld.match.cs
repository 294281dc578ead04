using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

public partial class SimWorld
{
    // ---------------------------------------------------------------- nodes

    /// Whether a unit of team at from can get next to the node: one of the node's open neighbour
    /// cells lies in from's part of the grid.
    public bool _node_reachable(GdDict node, long team, Vec2 from)
    {
        Vec2i c = (Vec2i)node[ait.akl.bM()];
        Vec2i a = reach_cell(team, from);
        for (long dy = -1; dy <= 1; dy++)
            for (long dx = -1; dx <= 1; dx++)
            {
                Vec2i n = c + new Vec2i(dx, dy);
                if ((dx != 0 || dy != 0) && !nav.blocked_cell(team, n) && nav.connected(team, a, n)) return true;
            }
        return false;
    }

    /// The nearest node of res with something left within radius of pos (reachable for team
    /// when one is given, never the skipped id); empty when none.
    public GdDict find_nearest_node(string res, Vec2 pos, double radius, long team = -1, Vec2 from = default, long skip = 0)
    {
        GdDict best = new GdDict();
        double bd = radius;
        foreach (object k in nodes.keys())
        {
            GdDict nd = (GdDict)nodes[k];
            if (I(k) == skip || S(nd[ait.akl.Et()]) != res || F(nd[ait.akl.CJ()]) <= 0.0) continue;
            double d = ((Vec2)nd[ait.akl.bu()]).distance_to(pos);
            if (d > bd || (d == bd && !best.is_empty())) continue;
            if (team >= 0 && !_node_reachable(nd, team, from)) continue;
            best = nd; bd = d;
        }
        return best;
    }

    /// The node itself when team can reach it from from, else the nearest reachable node of the
    /// same resource; empty when none.
    public GdDict node_reach_target(GdDict node, long team, Vec2 from)
    {
        if (_node_reachable(node, team, from)) return node;
        return find_nearest_node(S(node[ait.akl.Et()]), (Vec2)node[ait.akl.bu()], F(rules.get(ait.akl.jh(), 30.0)), team, from, I(node[ait.akl.F()]));
    }

    /// Distance from pos to the edge of the node's cell.
    public double node_edge_distance(GdDict node, Vec2 pos)
    {
        Vec2i c = (Vec2i)node[ait.akl.bM()];
        Vec2 lo = new Vec2(c) * cs, hi = lo + new Vec2(cs, cs);
        return pos.distance_to(new Vec2(clampf(pos.x, lo.x, hi.x), clampf(pos.y, lo.y, hi.y)));
    }

    /// An exhausted node leaves the table and frees its cell.
    public void deplete_node(GdDict node)
    {
        long id = I(node[ait.akl.F()]);
        Vec2i c = (Vec2i)node[ait.akl.bM()];
        nodes.erase(id);
        if (nav.occupant(c) == -id) nav.clear_cell(c);
        node_changed[id] = true;
    }

    // ---------------------------------------------------------------- sites and rubble

    public GdDict site(string key)
    {
        for (int i = 0; i < sites.Count; i++) if (S(sites[i].get(ait.akl.bQ(), "")) == key) return sites[i];
        return new GdDict();
    }

    public void set_rubble(Vec2i c, long kind) { if (map.in_bounds(c)) rubble[(int)(c.y * map.width + c.x)] = (int)kind; }

    public long rubble_at(Vec2i c) => map.in_bounds(c) ? rubble[(int)(c.y * map.width + c.x)] : 0;

    public void clear_rubble(Vec2i c) => set_rubble(c, 0);

    /// Every rubble cell as [x, y, kind].
    public GdArray rubble_cells()
    {
        var out_ = new GdArray();
        for (int i = 0; i < rubble.Count; i++)
            if (rubble[i] != 0) out_.append(GdArray.Of((long)(i % map.width), (long)(i / map.width), (long)rubble[i]));
        return out_;
    }

    // ---------------------------------------------------------------- match end

    /// Ends the match once: the winners place first, the rest by how long they lasted.
    public void finish(long winner_team, string reason)
    {
        if (finished) return;
        finished = true;
        this.winner_team = winner_team;
        end_reason = reason;
        long standing = 0;
        foreach (SimPlayer p in players) if (p.team == winner_team) { p.placement = 1; standing = 1; }
        foreach (SimPlayer p in players) if (p.team != winner_team && !p.defeated) p.placement = standing + 1;
        long place = players.Count;
        for (int i = 0; i < elimination_order.Count; i++)
        {
            SimPlayer p = players[(int)elimination_order[i]];
            if (p.team != winner_team) p.placement = place--;
        }
        emit_public(new GdDict { { ait.akl.cX(), "match_end" }, { "winner_team", winner_team }, { "reason", reason } });
    }

    /// Defeats one player (keep lost, quit, surrendered).
    public void forfeit(long slot, string reason)
    {
        if (slot < 0 || slot >= players.Count || players[(int)slot].defeated) return;
        SimPlayer p = players[(int)slot];
        p.defeated = true;
        p.eliminated_tick = tick;
        elimination_order.Add(slot);
        if (match_rules != null) match_rules.last_defeat_reason = reason;
        emit_public(new GdDict { { ait.akl.cX(), "player_defeated" }, { ait.akl.bP(), slot }, { "reason", reason } });
    }

    /// A team surrenders once every living player on it has voted.
    public void surrender_vote(long slot)
    {
        if (slot < 0 || slot >= players.Count) return;
        long team = players[(int)slot].team;
        surrender_votes[slot] = true;
        emit_team(team, new GdDict { { ait.akl.cX(), "surrender_vote" }, { ait.akl.bP(), slot } });
        foreach (SimPlayer p in players) if (p.team == team && !p.defeated && !surrender_votes.has(p.slot)) return;
        foreach (SimPlayer p in players)
            if (p.team == team && !p.defeated) { p.surrendered = true; forfeit(p.slot, "surrender"); }
    }

    public GdDict coop_result() => new GdDict {
        { "won", finished && winner_team != CHOIR_OWNER && winner_team >= 0 }, { "difficulty", coop_difficulty },
        { "endless", coop_endless }, { "waves", winter != null ? winter.next_wave : 0L }, { "tick", tick } };

    // ---------------------------------------------------------------- winter pact

    public bool pact_active() => tick < pact_until;

    /// Accepts the open pact offer for the slot's team; the pact holds once every offered team
    /// has accepted.
    public string pact_accept(long slot)
    {
        long team = owner_team(slot);
        if (tick >= pact_offer_until || !pact_teams.has(team)) return "no_pact_offer";
        pact_accepted[team] = true;
        foreach (object t in pact_teams.keys()) if (!pact_accepted.has(t)) return ait.akl.f();
        GdDict dc = Dn(data.winter.get("diplomacy", null));
        pact_until = tick + I(F(dc.get("duration", 180L)) * tick_rate);
        pact_offer_until = 0;
        emit_public(new GdDict { { ait.akl.cX(), "pact" }, { "until", pact_until }, { "teams", pact_teams.keys() } });
        return ait.akl.f();
    }

    /// The wall side's state (the Order, companies, oaths) for a reconnecting slot.
    public GdArray wall_resync_msgs(long slot)
    {
        var out_ = new GdArray();
        out_.AppendArray(wall_order.resync_msgs());
        out_.AppendArray(companies.resync_msgs());
        out_.AppendArray(oath.resync_msgs());
        out_.AppendArray(oath_host.resync_msgs());
        return out_;
    }

    // ---------------------------------------------------------------- lockstep digest

    /// <summary>
    /// The lockstep digest: players, entities, nodes and every subsystem's own fingerprint, all
    /// deterministic content (no timings), SHA-256 cut to 16 lower-case hex chars (the length the
    /// save header keeps).
    /// </summary>
    public string state_hash()
    {
        var f = new List<double> { tick, _next_id, finished ? 1 : 0, winner_team };
        foreach (SimPlayer p in players)
        {
            foreach (string r in data.resource_keys) f.Add(F(p.res.get(r, 0.0)));
            f.Add(p.pop); f.Add(p.age); f.Add(p.defeated ? 1 : 0); f.Add(p.prestige); f.Add(p.techs.Count);
        }
        foreach (SimUnit u in units) if (u.alive) { f.Add(u.id); f.Add(u.pos.x); f.Add(u.pos.y); f.Add(u.hp); f.Add(u.order); }
        foreach (SimBuilding b in buildings) if (b.alive) { f.Add(b.id); f.Add(b.hp); f.Add(b.progress); f.Add(b.prod_progress); }
        foreach (SimProjectile q in projectiles) if (q.alive) { f.Add(q.id); f.Add(q.elapsed); }
        foreach (object k in nodes.keys()) { f.Add(I(k)); f.Add(F(D(nodes[k]).get(ait.akl.CJ(), 0.0))); }
        logistics.hash_into(f); trade.hash_into(f); air.hash_into(f); winter.hash_into(f); versus.hash_into(f);
        world_events.hash_into(f); shelter.hash_into(f); combat.hash_into(f); hunger.hash_into(f); wall_order.hash_into(f);
        eid_gates.hash_into(f); companies.hash_into(f); oath.hash_into(f); purifier.hash_into(f); siege.hash_into(f);
        fire_arrows.hash_into(f); catapult.hash_into(f); knockback.hash_into(f); snow.hash_into(f); ice.hash_into(f);
        renown.hash_into(f); pounce.hash_into(f); rope.hash_into(f); dawn.hash_into(f); deep.hash_into(f);
        wraith.hash_into(f); fun.hash_into(f); cracks.hash_into(f); king_aura.hash_into(f); oath_host.hash_into(f);
        raptors.hash_into(f);
        crown?.hash_into(f); kings?.hash_into(f); prog?.hash_into(f);
        SimLegend.hash_into(this, f); SimTowerTiers.hash_into(this, f); SimFortress.hash_into(this, f); SimRoofMounts.hash_into(this, f);
        var bytes = new byte[f.Count * 8];
        for (int i = 0; i < f.Count; i++) System.Buffers.Binary.BinaryPrimitives.WriteDoubleLittleEndian(System.MemoryExtensions.AsSpan(bytes, i * 8), f[i]);
        return System.Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)).Substring(0, 16);
    }
}
