using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

// Ambient world events that have nothing to do with combat: travelling caravans, guarded camps
// and avalanches, plus neutral vision around relic camps. Everything is off when world events
// are disabled in the config, switched off for the match, or the match is co-op. Then none of
// it ticks.

public class SimWorldEvents
{
    // neutral tags: plain longs, because `SimUnit.neutral` is a plain `long`.
    public const long GUARD = 1;
    public const long CARAVAN = 2;

    // The relic eyes are repainted every RELIC_INTERVAL ticks.
    public const long RELIC_INTERVAL = 5;

    public SimWorld w;
    public GdDict cfg = new GdDict();
    public bool enabled;
    public SimIce ice;
    public SimCaravans caravans;
    public SimCamps camps;
    public SimAvalanche avalanche;

    // neutral eyes for relic camps. They are added to w.fog_extra and not to units. Every
    // RELIC_INTERVAL ticks each one gets the slot and team of the first undefeated player on
    // its camp's team.
    public List<SimEntity> relic_eyes = new List<SimEntity>();
    public List<GdDict> _relic_sites = new List<GdDict>();

    public SimWorldEvents(SimWorld world)
    {
        w = world;
        cfg = w.data.world_events;
        enabled = G.B(cfg.get(Strs.t51dec8e027254be3b77eec12226cec66(), true)) && w.world_events_enabled && !w.is_coop();
        // When disabled every handler gets an empty config, but all three are still built, so the
        // fields are never null for later calls.
        System.Func<string, GdDict> sub_cfg = (s) =>
        {
            if (!enabled)
                return new GdDict();
            return G.D(cfg.get(s, new GdDict()));
        };
        ice = w.ice;
        caravans = new SimCaravans(w, sub_cfg(Strs.tb26b8181f46849ab99262581a9521f8d()));
        camps = new SimCamps(w, sub_cfg(Strs.t5343c7dd56b3432e89b5a2acdb840106()));
        avalanche = new SimAvalanche(w, sub_cfg(Strs.t47562bc20aa9411e8abaa99bc479c0d1()));
        // The relic eyes are only set up when enabled, so update() is the only thing that ever
        // repaints them.
        if (!enabled)
            return;
        for (int i = 0; i < w.sites.Count; i++)
        {
            GdDict ms = w.sites[i];
            if (G.S(ms[Strs.t0df085c1bdd041e09142bcf95a8242b7()]) != Strs.tcd367d69334f48a19a01b5eb6cd4f9dd())
                continue;
            GdDict entry = G.D(G.D(w.rules[Strs.tfa4340e9f096477593bc26f643407e8b()]).get(Strs.tcd367d69334f48a19a01b5eb6cd4f9dd(), new GdDict()));
            SimEntity eye = new SimEntity();
            // Eyes start dead and stay dead until the first repaint. That runs on the first update
            // whose tick is a multiple of RELIC_INTERVAL.
            eye.alive = false;
            eye.pos = (Vec2) ms[Strs.te672c324bd2c49aaa2b2e5a8b0135c3f()];
            // The vision radius is the rule entry's own value if it has one, then the world-events
            // config's value, then 16.0.
            eye.vision = G.F(entry.get(Strs.t483b21f287cd4ac2960c9655e14c7d71(), G.D(cfg.get(Strs.t99aed71b93fe4bc5912560ebb437b87e(), GdDict.Empty)).get(Strs.t483b21f287cd4ac2960c9655e14c7d71(), 16.0)));
            relic_eyes.append(eye);
            // relic_eyes and _relic_sites are appended together, so index i in one matches index i
            // in the other.
            _relic_sites.append(ms);
            w.fog_extra.append(eye);
        }
    }

    // Per-tick update. It runs caravans, camps and avalanche in that order, then repaints the
    // relic eyes every RELIC_INTERVAL ticks.
    public void update()
    {
        if (!enabled)
            return;
        // This order is part of the deterministic tick and has to match on every peer.
        caravans.update();
        camps.update();
        avalanche.update();
        if (w.tick % RELIC_INTERVAL == 0 && !relic_eyes.is_empty())
            _update_relic_eyes();
    }

    // An eye is alive while an undefeated player belongs to its site's team and that team has a
    // fog. The eye then takes that player's slot and the team.
    public void _update_relic_eyes()
    {
        long n = relic_eyes.Count;
        for (long i = 0; i < n; i++)
        {
            SimEntity eye = relic_eyes[(int) i];
            // The site's team doubles as the fog key. A negative team, or a team with no fog,
            // leaves the eye dead.
            long ptype = G.I(_relic_sites[(int) i][Strs.tbc7e51fdf70c403ab1c48390dc377b53()]);
            long owned = -1;
            if (ptype >= 0 && w.fogs.has(ptype))
            {
                for (long pi = 0; pi < w.players.Count; pi++)
                {
                    SimPlayer cp = w.players[(int) pi];
                    if (cp.team == ptype && !cp.defeated)
                    {
                        owned = cp.slot;
                        break;
                    }
                }
            }
            // Eyes are revived and killed here on each repaint, so a camp's vision follows its
            // team: when the team's last undefeated player is defeated, the eye goes dark at the
            // next repaint. With RELIC_INTERVAL 5 that can be up to 4 ticks later.
            eye.alive = owned >= 0;
            if (owned < 0)
                continue;
            eye.owner = owned;
            eye.team = ptype;
        }
    }

    // Sends a neutral unit's think to its handler, chosen by the unit's neutral tag.
    public void think(SimUnit u)
    {
        switch (u.neutral)
        {
            case GUARD:
                camps.think(u);
                break;
            case CARAVAN:
                caravans.think(u);
                break;
            case 3: // hunger herd
                w.hunger.think(u);
                break;
            case 4: // wild beast
                w.fun.think(u);
                break;
        }
    }

    /// <summary>
    /// Caravans get no attack callback here. Only guards, tag 3 and tag 4 react to being attacked.
    /// </summary>
    public void on_attacked(SimUnit u, long attacker_id)
    {
        if (u.neutral == GUARD)
            camps.on_attacked(u, attacker_id);
        else if (u.neutral == 3)
            w.hunger.on_attacked(u, attacker_id);
        else if (u.neutral == 4)
            w.fun.on_attacked(u, attacker_id);
    }

    public void on_killed(SimEntity e, long killer_owner)
    {
        // Only units carry a neutral tag, so any other entity is ignored.
        if (!(e is SimUnit))
            return;
        SimUnit u = (SimUnit) e;
        switch (u.neutral)
        {
            case GUARD:
                camps.on_killed(u, killer_owner);
                break;
            case CARAVAN:
                caravans.on_killed(u, killer_owner);
                break;
            case 4: // wild beast
                w.fun.on_killed(u, killer_owner);
                break;
        }
    }

    // Returns an empty dict when disabled. Otherwise it holds the ice, camps and avalanche state.
    public GdDict resync_state()
    {
        if (!enabled)
            return new GdDict();
        // Caravan state is not part of the resync dict, although hash_into does hash it.
        return new GdDict() {{ Strs.t40f55d839f6d46ada515da1179922790(), ice.state() }, { Strs.t5343c7dd56b3432e89b5a2acdb840106(), camps.state() }, { Strs.t17e619aa92d544a78a91f119522039c2(), avalanche.state() }};
    }

    // Adds nothing when disabled.
    public void hash_into(List<double> f)
    {
        if (!enabled)
            return;
        // The hash order is ice, caravans, camps, avalanche. Changing it changes the hash, so
        // every peer must keep the same order.
        f.append(ice._n3);
        caravans.hash_into(f);
        camps.hash_into(f);
        avalanche.hash_into(f);
    }
}
