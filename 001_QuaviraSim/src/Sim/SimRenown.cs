/*
 * Tracks prestige for each house in co-op games and turns it into ranks and spendable favors.
 * Prestige arrives from kill multipliers, repairs, knells, a song paid to houses after each winter
 * wave, and lit watchfires. update runs every TICKS ticks: it pays songs and beacons, removes
 * expired watch units, and then promotes each undefeated house. Rank perks are folded over the
 * ranks a house has passed, and stretch perks take the best value over the houses answering a
 * stretch. favor checks enablement, definition, cooldown and cost, then dispatches to a handler,
 * and only charges prestige and starts the cooldown when that handler returns an empty string.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
/// <summary>
/// Renown: prestige earned from play, spent at a camp on squad favors. Ranks are folded with a
/// has()-guarded default, so a rank that lacks a field leaves the default in place.
/// </summary>
public class SimRenown
{
    /// <summary>
    /// update does its work only on ticks divisible by this, and _beacons scales its per-minute
    /// rate by the same 10 ticks.
    /// </summary>
    public const long TICKS = 10;

    public SimWorld w;
    public GdDict cfg = new GdDict();
    public bool enabled = false;
    public GdArray ranks = new GdArray();
    /// <summary>
    /// Ranks passed per player slot, indexed by slot. A value of r means entries 0..r-1 of ranks
    /// have been reached.
    /// </summary>
    public List<int> rank = new List<int>();
    /// <summary>
    /// Slot -&gt; (favor key -&gt; tick at which that favor may be used again).
    /// </summary>
    public GdDict ready = new GdDict();
    /// <summary>
    /// Entries are [unit id, expiry tick]; _expire_watch kills each unit once its tick arrives.
    /// </summary>
    public GdArray watch = new GdArray();
    /// <summary>
    /// Slot -&gt; ids of veterans spawned by the veteran favor; it is pruned only when that favor
    /// is used again.
    /// </summary>
    public GdDict veterans = new GdDict();
    public GdDict free_fuel_until = new GdDict();
    /// <summary>
    /// Index of the last wave whose song was handled. -1 means no wave seen yet, so the first wave
    /// seen only sets the baseline.
    /// </summary>
    public long _song = -1;
    /// <summary>
    /// Sector slots seen breached since the last song; each of those stretches forfeits its song
    /// pay.
    /// </summary>
    public GdDict _breached = new GdDict();
    public GdDict _beacon_acc = new GdDict();
    /// <summary>
    /// Times each favor key was spent, counted across all houses.
    /// </summary>
    public GdDict used = new GdDict();
    /// <summary>
    /// Spawned ids and keep position from the most recent successful host favor, copied into that
    /// favor's event.
    /// </summary>
    public GdArray _host_ids = new GdArray();
    public Godot.Vec2 _host_at = new Godot.Vec2(-1, -1);

    public SimRenown(SimWorld world)
    {
        w = world;
        cfg = G.D(w.rules.get("renown", new GdDict()));
        // Every public entry point checks this flag, so a non-co-op game never earns or spends
        // prestige.
        enabled = w.is_coop() && G.B(cfg.get("enabled", false));
        ranks = G.A(cfg.get("ranks", new GdArray()));
        // One entry per player; the code indexes it by slot, so slots are assumed to run
        // 0..Count-1.
        rank.resize(w.players.Count);
    }

    public GdDict favor_def(string key)
    {
        GdDict fv = G.Dn(cfg.get("favors", GdDict.Empty));
        // An unknown key yields an empty dict, which favor reports as bad_favor.
        return G.D(fv.get(key, new GdDict()));
    }

    // multiplier on one kill's prestige - per-type bonus, boss bonus, warden bonus
    public double kill_mult(SimPlayer kp, SimUnit u)
    {
        if (!enabled)
        {
            return 1.0;
        }
        GdDict kd = G.Dn(cfg.get("kill_bonus", GdDict.Empty));
        // Types without a configured bonus start at 1.0.
        double m = G.F(kd.get(u.type_key, 1.0));
        if (G.S(u.def.get("kind", "land")) == "boss")
        {
            // A boss takes the larger of its type bonus and boss_mult, not their product: a type
            // bonus of 1.5 and a boss_mult of 2 give 2.
            m = G.maxf(m, G.F(cfg.get("boss_mult", 1.0)));
        }
        if (u.winter_sector >= 0 && w.winter != null)
        {
            long h = w.winter.sector_warden(u.winter_sector);
            // The warden bonus applies only when the sector's warden is a different house on the
            // killer's team. For example, m 2 with warden_kill_mult 1.5 gives 3.
            if (h >= 0 && h != kp.slot && w.players[(int)(h)].team == kp.team)
            {
                m *= G.F(cfg.get("warden_kill_mult", 1.0));
            }
        }
        return m;
    }

    // prestige events

    // prestige for fixing what breaks - proportional to the share of max hp restored
    public void on_repair(SimPlayer p, SimBuilding b, double hp)
    {
        // Only eid buildings and eid gates pay. The max_hp guard keeps the division below from
        // dividing by zero.
        if (!enabled || (!b.is_eid && !b.eid_gate) || b.max_hp <= 0.0)
        {
            return;
        }
        // Example: repair_per_max_hp 10 and 50 hp restored on a 200 hp building gives 10 * 50 /
        // 200 = 2.5 prestige.
        p.prestige += G.F(cfg.get("repair_per_max_hp", 0.0)) * hp / b.max_hp;
    }

    public void on_knell(long owner)
    {
        // Out-of-range owners are dropped, so the index below stays valid.
        if (!enabled || owner < 0 || owner >= w.players.Count)
        {
            return;
        }
        w.players[(int)(owner)].prestige += G.F(cfg.get("knell_mined", 0.0));
    }


    public void update()
    {
        if (!enabled || w.tick % TICKS != 0)
        {
            return;
        }
        // Prestige is paid before the rank checks, so a song or beacon that crosses a threshold
        // promotes in the same update.
        _songs();
        _beacons();
        _expire_watch();
        for (int k = 0; k < w.players.Count; k++)
        {
            SimPlayer p = w.players[k];
            if (!p.defeated)
            {
                _check_rank(p);
            }
        }
    }

    public void _songs()
    {
        SimWinter wi = w.winter;
        if (wi == null || !wi.enabled)
        {
            return;
        }
        // track breaches since the last song landed - a breached stretch's standing does not pay
        var brd = wi.sector_breached;
        // Breaches are collected on every update, not just when a song lands, so a sector that was
        // breached and then recovered still forfeits.
        foreach (object kk in brd.keys())
        {
            if (G.B(brd[kk]))
            {
                _breached[G.I(kk)] = true;
            }
        }
        // sw is the index of the most recently launched wave; nothing happens until it moves past
        // _song.
        long sw = wi.next_wave - 1;
        if (sw <= _song)
        {
            return;
        }
        if (_song >= 0)
        {
            double per = G.F(cfg.get("song_per_stretch", 0.0));
            GdArray stre = _stretches();
            for (int j = 0; j < stre.Count; j++)
            {
                GdDict s = G.D(stre[j]);
                // A stretch breached at any time since the last song pays nothing to its houses.
                if (_breached.has(G.I(s["slot"])))
                {
                    continue;
                }
                var houses = _houses_of(s);
                for (int t = 0; t < houses.Count; t++)
                {
                    SimPlayer h = houses[t];
                    h.prestige += per;
                    // The event reports per rounded to an integer, while the full fractional
                    // amount is added to prestige.
                    w.emit_slot((int)(h.slot), new GdDict { { "kind", "renown_song" }, { "count", G.roundi(per) } });
                }
            }
        }
        _song = sw;
        // After clearing, the loop reseeds with the sectors still breached now, so an ongoing
        // breach also counts against the next song.
        _breached.clear();
        foreach (object kk in brd.keys())
        {
            if (G.B(brd[kk]))
            {
                _breached[G.I(kk)] = true;
            }
        }
    }

    public void _beacons()
    {
        // Beacons pay only after the first wave has launched and while chorus_alive is above zero.
        if (w.winter == null || w.winter.next_wave <= 0 || w.winter.chorus_alive() <= 0.0)
        {
            return;
        }
        // Converts the per-minute rate into one update interval. With beacon_hp_per_min 6 and dt
        // 0.1: 6 * 10 * 0.1 / 60 = 0.1 per fire.
        double per = G.F(cfg.get("beacon_hp_per_min", 0.0)) * 10 * w.dt / 60.0;
        long cap = G.I(cfg.get("beacon_per_house", 4));
        GdDict acc = new GdDict();
        for (int j = 0; j < w.buildings.Count; j++)
        {
            SimBuilding b = w.buildings[j];
            if (!b.alive || !b.lit || b.owner >= w.players.Count || !b.def.has("watchfire"))
            {
                continue;
            }
            // Fires are counted per owner and capped at beacon_per_house. With the default cap of
            // 4, a fifth fire adds nothing.
            acc[b.owner] = G.mini(G.I(acc.get(b.owner, 0L)) + 1, cap);
        }
        foreach (object ks in acc.keys())
        {
            w.players[(int)(G.I(ks))].prestige += per * G.I(acc[ks]);
        }
    }

    public void _expire_watch()
    {
        // The list is rebuilt: missing or dead units are dropped, expired units are killed and
        // dropped, and the rest are kept.
        GdArray keep = new GdArray();
        for (int j = 0; j < watch.Count; j++)
        {
            GdArray w0 = G.A(watch[j]);
            SimUnit u = w.entities.get(G.I(w0[0]), null) as SimUnit;
            if (u == null || !u.alive)
            {
                continue;
            }
            if (w.tick >= G.I(w0[1]))
            {
                w.kill(u, -1, false);
            }
            else
            {
                keep.append(w0);
            }
        }
        watch = keep;
    }

    public void _check_rank(SimPlayer p)
    {
        long r = rank[(int)(p.slot)];
        // The loop can pass several ranks in one call. A rank without min_prestige defaults to
        // 1e12, which in practice stops promotion there. Example: thresholds 100 and 250, prestige
        // 300, rank 0 -> rank 2 with two events.
        while (r < ranks.Count && p.prestige >= G.F(G.D(ranks[(int)(r)]).get("min_prestige", 1e12)))
        {
            r += 1;
            rank[(int)(p.slot)] = (int)(r);
            p.stats["renown_rank"] = r;
            // r - 1 is the entry just passed, and it supplies the title, label and gift.
            GdDict ru = G.D(ranks[(int)(r - 1)]);
            w.emit_public(new GdDict { { "kind", "renown_rank" }, { "slot", p.slot }, { "rank", r }, { "title", G.S(ru.get("title", "")) }, { "label", G.S(ru.get("label", "")) } });
            // the camp turns a unit out for you, for the trouble of leveling
            long gift = G.I(ru.get("gift_unit", 0));
            // Gift units go through _order_unit, so a house without an answered stretch gets
            // nothing.
            for (long k = 0; k < gift; k++)
            {
                _order_unit(p, G.S(cfg.get("favor_unit", "foot_squad")));
            }
            w.emit_slot((int)(p.slot), state_msg(p.slot));
        }
    }

    public double _rank_val(long slot, string field, double @default, bool best_low)
    {
        // best view of what `field` does at this house, from rank 0 up to the house's own rank
        if (!enabled || slot < 0 || slot >= rank.Count)
        {
            return @default;
        }
        // Starts from the default, so a maximising field never drops below it and a minimising
        // field never rises above it. Ranks that lack the field are skipped.
        double b = @default;
        long r = rank[(int)(slot)];
        // Example: xp_mult 1.1 at entry 0 and 1.25 at entry 2, with the house at rank 3, gives
        // max(1.0, 1.1, 1.25) = 1.25.
        for (long k = 0; k < r; k++)
        {
            GdDict ru = G.D(ranks[(int)(k)]);
            if (ru.has(field))
            {
                double v = G.F(ru[field]);
                b = best_low ? G.minf(b, v) : G.maxf(b, v);
            }
        }
        return b;
    }

    public double xp_mult(long slot)
    {
        return _rank_val(slot, "xp_mult", 1.0, false);
    }

    public double waver_hold_mult(long slot)
    {
        return _rank_val(slot, "waver_hold", 1.0, true);
    }

    public double cooldown_mult(long slot)
    {
        return _rank_val(slot, "cooldown_mult", 1.0, true);
    }

    public bool banner_steadies(SimUnit u)
    {
        if (!enabled || u.owner < 0 || u.owner >= w.players.Count)
        {
            return false;
        }
        // A radius of 0 or less means no rank grants the banner.
        double r = _rank_val(u.owner, "banner_r", 0.0, false);
        if (r <= 0.0)
        {
            return false;
        }
        SimEntity kp = w.entities.get(w.players[(int)(u.owner)].keep_id, null) as SimEntity;
        // The owner's keep must exist and be alive, and the unit must stand within the radius of
        // it.
        return kp != null && kp.alive && kp.pos.distance_to(u.pos) <= r;
    }

    public double _stretch_val(long stretch_slot, string field, double @default, bool best_low)
    {
        // best over the houses answering this stretch (scale>1 answers at every road)
        if (!enabled)
        {
            return @default;
        }
        double b = @default;
        // If no houses answer the stretch, the default is returned unchanged.
        var houses = _houses_of(w.wall_order.stretch(stretch_slot));
        for (int j = 0; j < houses.Count; j++)
        {
            SimPlayer h = houses[j];
            // Each house's own rank fold is computed first, and then the best value across the
            // houses is taken.
            double v = _rank_val(h.slot, field, @default, best_low);
            b = best_low ? G.minf(b, v) : G.maxf(b, v);
        }
        return b;
    }

    public long sortie_extra(long stretch_slot)
    {
        return G.I(_stretch_val(stretch_slot, "sortie_extra", 0.0, false));
    }

    public double sortie_heal(long stretch_slot)
    {
        return _stretch_val(stretch_slot, "sortie_heal", 0.0, false);
    }

    public double recruit_mult(long stretch_slot)
    {
        return _stretch_val(stretch_slot, "recruit_mult", 1.0, true);
    }

    public GdArray _stretches()
    {
        // Empty when wall order is missing or disabled, so songs pay nothing and own_stretch finds
        // no stretch.
        return w.wall_order != null && w.wall_order.enabled ? w.wall_order.stretches : new GdArray();
    }

    /// <summary>Which houses may spend favors on this stretch:
    /// singleton: its warden; scale>1: every house still standing;
    /// front: everyone, position does not matter.</summary>
    public List<SimPlayer> _houses_of(GdDict s)
    {
        var houses = new List<SimPlayer>();
        if (s.is_empty())
        {
            return houses;
        }
        // Shared mode: if the wall scale is above 1 or a winter front exists, every undefeated
        // house answers every stretch.
        if (w.wall_order.scale > 1 || (w.winter != null && !w.winter.front.is_empty()))
        {
            for (int j = 0; j < w.players.Count; j++)
            {
                SimPlayer hp = w.players[j];
                if (!hp.defeated)
                {
                    houses.append(hp);
                }
            }
            return houses;
        }
        // Otherwise the sector's warden answers, or the stretch slot itself when there is no
        // winter. A negative or out-of-range result gives an empty list.
        long hs = w.winter != null ? w.winter.sector_warden(G.I(s["slot"])) : G.I(s["slot"]);
        if (hs >= 0 && hs < w.players.Count)
        {
            houses.append(w.players[(int)(hs)]);
        }
        return houses;
    }

    public GdDict own_stretch(long slot)
    {
        // Returns the first stretch, in list order, whose answering houses include slot; in shared
        // mode that is the first stretch for every standing house.
        GdArray st = _stretches();
        for (int j = 0; j < st.Count; j++)
        {
            GdDict s = G.D(st[j]);
            var houses = _houses_of(s);
            for (int t = 0; t < houses.Count; t++)
            {
                if (houses[t].slot == slot)
                {
                    return s;
                }
            }
        }
        return new GdDict();
    }

    /// <summary>One unit of `key` at the house's answered stretch.</summary>
    public SimUnit _order_unit(SimPlayer p, string key)
    {
        // An empty result means the house answers no stretch, so no unit is recruited and null is
        // returned.
        GdDict s = own_stretch(p.slot);
        if (s.is_empty())
        {
            return null;
        }
        return w.wall_order.recruit_at(s, key);
    }

    /// <summary>Spends prestige on a favor. Returns an empty string on success, otherwise the
    /// reason the favor was refused.</summary>
    public string favor(SimPlayer p, string key, Godot.Vec2 at)
    {
        if (!enabled)
        {
            return "unavailable";
        }
        GdDict fd = favor_def(key);
        if (fd.is_empty())
        {
            return "bad_favor";
        }
        GdDict rd = G.D(ready.get(p.slot, new GdDict()));
        // A favor never used has no ready entry, which reads as tick 0 and so is available.
        if (w.tick < G.I(rd.get(key, 0L)))
        {
            return "on_cooldown";
        }
        double cost = G.F(fd.get("cost", 0L));
        if (p.prestige < cost)
        {
            return "poor";
        }
        string why = "";
        // A key that has a definition but no case here leaves why empty and goes straight to
        // charging and cooldown.
        switch (key)
        {
            case "watch":
                why = _favor_watch(p, fd);
                break;
            case "veteran":
                why = _favor_veteran(p, fd);
                break;
            case "purge":
                why = _favor_purge(p, fd, at);
                break;
            case "signal":
                why = _favor_signal(p, fd);
                break;
            case "host":
                why = _favor_host(p, fd);
                break;
        }
        if (why != "")
        {
            return why;
        }
        // Prestige and cooldown are applied only after the handler reports success.
        p.prestige -= cost;
        // Cooldown seconds are scaled by the rank multiplier and converted to ticks. For example,
        // 60 s * 0.8 * 10 ticks/s = 480 ticks.
        rd[key] = w.tick + G.I(G.F(fd.get("cooldown", 60.0)) * cooldown_mult(p.slot) * w.tick_rate);
        ready[p.slot] = rd;
        used[key] = G.I(used.get(key, 0L)) + 1;
        GdDict evt = new GdDict { { "kind", "renown_favor" }, { "slot", p.slot }, { "favor", key }, { "label", G.S(fd.get("label", key)) }, { "x", at.x }, { "y", at.y } };
        // A host event reports the spawned ids and the keep position instead of the requested
        // point.
        if (key == "host")
        {
            evt["ids"] = _host_ids;
            evt["x"] = _host_at.x;
            evt["y"] = _host_at.y;
        }
        w.emit_public(evt);
        w.emit_slot((int)(p.slot), state_msg(p.slot));
        return "";
    }

    public string _favor_watch(SimPlayer p, GdDict fd)
    {
        if (own_stretch(p.slot).is_empty())
        {
            return "no_stretch";
        }
        // Every unit from this use shares the same expiry tick.
        long until = w.tick + G.I(G.F(fd.get("watch_s", 180.0)) * w.tick_rate);
        long n = G.I(fd.get("count", 6L));
        for (long k = 0; k < n; k++)
        {
            // Recruits that fail are skipped without error, so the favor can succeed with fewer
            // than count units.
            SimUnit u = _order_unit(p, G.S(fd.get("unit", "foot_squad")));
            if (u != null)
            {
                watch.append(GdArray.Of(new object[] { u.id, until }));
            }
        }
        return "";
    }

    public string _favor_veteran(SimPlayer p, GdDict fd)
    {
        // Ids that are dead, missing or now owned by another house are pruned before the cap
        // check.
        GdArray alive = new GdArray();
        GdArray prev = G.A(veterans.get(p.slot, new GdArray()));
        for (int j = 0; j < prev.Count; j++)
        {
            object vid = prev[j];
            SimUnit u = w.entities.get(G.I(vid), null) as SimUnit;
            if (u != null && u.alive && u.owner == p.slot)
            {
                alive.append(G.I(vid));
            }
        }
        if (alive.size() >= G.I(fd.get("max_alive", 3L)))
        {
            return "vet_full";
        }
        string kd = G.S(fd.get("unit", "falconer"));
        GdDict ud = p.unit_def(kd);
        if (ud.is_empty())
        {
            return "bad_favor";
        }
        if (p.pop + G.I(ud.get("cost_pop", 1L)) > p.pop_cap)
        {
            return "no_pop";
        }
        SimBuilding kp = w.entities.get(p.keep_id, null) as SimBuilding;
        if (kp == null || !kp.alive)
        {
            return "no_keep";
        }
        // Seeding the spawn point with keep id plus living count varies the position between
        // successive veterans.
        SimUnit vet = w.spawn_unit(p.slot, kd, w.find_spawn_point(kp, p.team, kp.id + alive.size()));
        // The configured rank is clamped to the combat system's maximum rank.
        w.combat.set_rank(vet, G.mini(G.I(fd.get("rank", 4L)), w.combat.max_rank()), true);
        alive.append(vet.id);
        veterans[p.slot] = alive;
        return "";
    }

    // a wildlife kill that pays nothing, at a place you pick
    public string _favor_purge(SimPlayer p, GdDict fd, Godot.Vec2 at)
    {
        Godot.Vec2 ws = w.map.world_size();
        // The target point must lie inside the world bounds.
        if (at.x < 0 || at.y < 0 || at.x > ws.x || at.y > ws.y)
        {
            return "no_target";
        }
        double rad = G.F(fd.get("radius", 20.0));
        GdArray keys = G.A(fd.get("wildlife", GdArray.Of(new object[] { "wolf" })));
        var doomed = new List<SimUnit>();
        for (int j = 0; j < w.units.Count; j++)
        {
            SimUnit u = w.units[j];
            if (u.alive && u.owner == 254 && keys.has(u.type_key) && u.pos.distance_to(at) <= rad)
            {
                doomed.append(u);
            }
        }
        // Cancelled raises count toward the effect. The favor fails only if nothing was killed and
        // nothing was cancelled.
        long ch = w.winter != null ? w.winter.cancel_raises(at, rad) : 0L;
        if (doomed.is_empty() && ch == 0)
        {
            return "no_effect";
        }
        for (int j = 0; j < doomed.Count; j++)
        {
            w.kill(doomed[j], -1, false);
        }
        // The purged stat adds the kills and the cancelled raises together.
        p.stats["creatures_purged"] = G.I(p.stats.get("creatures_purged", 0L)) + doomed.size() + ch;
        return "";
    }

    /// <summary>The unit key a host favor spawns: the deepest host_unit override for any age up to
    /// the house's own age replaces the listed key.</summary>
    public string host_unit(SimPlayer p, GdDict fd, string key)
    {
        string k = key;
        GdDict hu = G.D(fd.get("host_unit", new GdDict()));
        // Ages "1" up to the house's age are checked in ascending order, so a later age overrides
        // an earlier one. With overrides at "1" and "3", age 2 uses the first and age 3 uses the
        // second.
        for (long j = 1; j <= p.age; j++)
        {
            GdDict tr = G.D(hu.get(j.ToString(), new GdDict()));
            if (tr.has(key))
            {
                k = G.S(tr[key]);
            }
        }
        return k;
    }

    public string _favor_host(SimPlayer p, GdDict fd)
    {
        // storm tide only, unless the favor lists other modes
        GdArray mm = G.A(fd.get("modes", GdArray.Of(new object[] { "storm_tide" })));
        if (!mm.has(w.mode))
        {
            return "unavailable";
        }
        SimBuilding kp = w.entities.get(p.keep_id, null) as SimBuilding;
        if (kp == null || !kp.alive)
        {
            return "no_keep";
        }
        // Each host entry is [unit key, count]; a count of zero adds no units.
        GdArray hs = G.A(fd.get("host", new GdArray()));
        var keys = new List<string>();
        long pop = 0;
        for (int j = 0; j < hs.Count; j++)
        {
            GdArray h = G.A(hs[j]);
            string kd = host_unit(p, fd, G.S(h[0]));
            GdDict ud = p.unit_def(kd);
            if (ud.is_empty())
            {
                // One unknown unit fails the whole favor before anything spawns.
                return "bad_favor";
            }
            for (long m = 0; m < G.I(h[1]); m++)
            {
                keys.Add(kd);
                pop += G.I(ud.get("cost_pop", 1L));
            }
        }
        if (keys.Count == 0)
        {
            return "bad_favor";
        }
        bool free = G.B(fd.get("free_burst", false));
        // free_burst skips the population-cap check entirely.
        if (!free && p.pop + pop > p.pop_cap)
        {
            return "no_pop";
        }
        long rk = G.I(fd.get("rank", 0L));
        // Reset only after every check has passed, so a refused host favor leaves the previous ids
        // in place.
        _host_ids = new GdArray();
        for (int j = 0; j < keys.Count; j++)
        {
            SimUnit u = w.spawn_unit(p.slot, keys[(int)(j)], w.find_spawn_point(kp, p.team, kp.id + j));
            if (rk > 0 && w.combat._xp.size() > 0)
            {
                // The rank indexes the xp table one-based and is clamped to its length: rank 2
                // grants _xp[1].
                w.combat.gain_xp(u, G.F(w.combat._xp[(int)( G.mini(rk, w.combat._xp.size())) - 1]));
            }
            _host_ids.append(u.id);
        }
        _host_at = kp.pos;
        p.stats["hosts_called"] = G.I(p.stats.get("hosts_called", 0L)) + 1;
        return "";
    }

    public string _favor_signal(SimPlayer p, GdDict fd)
    {
        long n = 0;
        for (int j = 0; j < w.buildings.Count; j++)
        {
            SimBuilding b = w.buildings[j];
            // Only live, built watchfires owned by this house are relit; their douse timer is
            // cleared and their vision is restored.
            if (!b.alive || !b.built || b.owner != p.slot || !b.def.has("watchfire"))
            {
                continue;
            }
            b.lit = true;
            b.doused_until = 0;
            GdDict bf = G.Dn(b.def.get("watchfire", GdDict.Empty));
            // Vision comes from the watchfire sub-definition, falling back to the building's
            // vision_range.
            b.vision = G.F(bf.get("vision", b.def["vision_range"]));
            n += 1;
        }
        if (n == 0)
        {
            return "no_watchfire";
        }
        // Free fuel lasts fuel_free_s seconds, converted to ticks.
        free_fuel_until[p.slot] = w.tick + G.I(G.F(fd.get("fuel_free_s", 60.0)) * w.tick_rate);
        return "";
    }

    public bool free_fuel(long slot)
    {
        // A slot with no entry reads as -1, so it has no free fuel.
        return enabled && w.tick < G.I(free_fuel_until.get(slot, -1L));
    }


    // serialization

    public GdDict state_msg(long slot)
    {
        // Only veterans that are present and alive are counted; the stored id list may still hold
        // dead ones.
        long vets = 0;
        GdArray ids = G.A(veterans.get(slot, new GdArray()));
        for (int j = 0; j < ids.Count; j++)
        {
            SimUnit u = w.entities.get(G.I(ids[j]), null) as SimUnit;
            if (u != null && u.alive)
            {
                vets += 1;
            }
        }
        // A slot beyond the rank list reports rank 0. The ready dict is sent as a copy.
        return new GdDict { { "kind", "renown_state" }, { "rank", slot < rank.Count ? rank[(int)(slot)] : 0L }, { "ready", G.D(ready.get(slot, new GdDict())).duplicate(false) }, { "fuel_free_until", G.I(free_fuel_until.get(slot, 0L)) }, { "vets", vets } };
    }

    public GdArray resync_msgs(long slot)
    {
        // Disabled renown and out-of-range slots yield an empty batch.
        if (!enabled || slot < 0 || slot >= w.players.Count)
        {
            return new GdArray();
        }
        return new GdArray { state_msg(slot) };
    }


    /// <summary>
    /// A fixed order, so hash_into appends the cooldowns in the same sequence every time.
    /// </summary>
    public static readonly List<string> FAVORS = new List<string> { "watch", "veteran", "purge", "signal", "host" };

    public void hash_into(List<double> f)
    {
        if (!enabled)
        {
            return;
        }
        // Nothing is appended when disabled, so the list shape depends on enabled.
        f.Add(_song);
        for (int j = 0; j < w.players.Count; j++)
        {
            SimPlayer p = w.players[j];
            // Packs rank and prestige in hundredths into one number. Rank 2 with prestige 12.34
            // gives 2000006 + 1234 = 2001240.
            f.Add(rank[(int)(p.slot)] * 1000003L + G.roundi(p.prestige * 100.0));
            GdDict rd = G.D(ready.get(p.slot, new GdDict()));
            for (int k = 0; k < FAVORS.Count; k++)
            {
                // The host cooldown is appended only once it exists, so houses that never hosted
                // add no entry for it.
                if (FAVORS[k] == "host" && !rd.has("host"))
                {
                    continue;
                }
                f.Add(G.I(rd.get(FAVORS[k], 0L)));
            }
            f.Add(G.I(free_fuel_until.get(p.slot, 0L)));
            // This counts stored veteran ids, including dead ones not yet pruned.
            f.Add(G.A(veterans.get(p.slot, GdArray.Empty)).size());
        }
        for (int j = 0; j < watch.Count; j++)
        {
            GdArray w0 = G.A(watch[j]);
            // Folds each watch entry into one value as id * 7 + expiry tick.
            f.Add(G.I(w0[0]) * 7 + G.I(w0[1]));
        }
    }

}
}
