/*
 * Keeps a per-team mark that starts when a team breaks an oath and drives what follows.
 * on_oath_broken ties the mark to the next pending winter wave, or to a plain cooldown when none
 * is pending, and stores an expiry tick; update later drops expired marks together with the team's
 * death counter. on_wave spawns one raid per marked wave through _spawn_raid. While the mark
 * lasts, applies and rises answer per-unit questions, and resync_msgs and hash_into expose the
 * same state.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

public class SimOath
{
    public SimWorld w = null;
    public GdDict cfg = new();
    public GdDict marks = new();
    public GdDict _fallen = new();

    public SimOath(SimWorld world)
    {
        w = world;
        // Reads rules oath → raid → oath with an empty dict as the default at each level, so a
        // missing section leaves cfg empty and on_oath_broken does nothing.
        cfg = (GdDict)((GdDict)((GdDict)w.rules.get("oath", GdDict.Empty)).get("raid", new GdDict())).get("oath", new GdDict());
    }

    public void on_oath_broken(long team, long slot)
    {
        if (cfg.is_empty())
            return;
        // A wave of -1 means no winter wave is pending; the mark then rests on the cooldown alone.
        long wave = -1;
        long at = -1;
        var winter = w.winter;
        if (winter != null && winter.enabled && winter.next_wave < winter.waves.Count)
        {
            wave = winter.next_wave;
            at = winter.at_tick(F(((GdDict)winter.waves[(int)(wave)])["tick"]));
        }

        // With a wave, the mark ends lead × tick_rate ticks after that wave's tick (default lead
        // 120, so 2400 ticks at a rate of 20); without one, it ends cooldown × tick_rate ticks
        // after now.
        long until = wave >= 0
            ? at + I(F(cfg.get("lead", 120L)) * w.tick_rate)
            : w.tick + I(F(cfg.get("cooldown", 300L)) * w.tick_rate);
        GdDict prev = (GdDict)marks.get(team, new GdDict());
        // A repeat break aimed at a wave that already raided stays raided, so that wave spawns no
        // second raid; a different wave resets the flag.
        bool counted = !prev.is_empty() && I(prev["wave"]) == wave && B(prev["raided"]);
        // A repeat break can lengthen the mark but never shorten it.
        if (!prev.is_empty())
            until = maxi(until, I(prev["until"]));
        marks[team] = new GdDict
        {
            ["wave"] = wave,
            ["at"] = at,
            ["until"] = until,
            ["slot"] = slot,
            ["raided"] = counted
        };
        // The death count is set to zero only on the first break, so repeat breaks don't reset
        // rises().
        if (!_fallen.has(team))
            _fallen[team] = 0L;
        w.emit_public(new GdDict
        {
            ["kind"] = "oath",
            ["team"] = team,
            ["slot"] = slot,
            ["wave"] = wave,
            ["at"] = at,
            ["until"] = until,
            ["raid"] = cfg.get("wanderers", new GdDict()),
            ["window"] = I(cfg.get("resurrect_every", 3L))
        });
    }

    public bool marked(long team)
    {
        // The comparison is strict, so the mark is already off on the tick equal to until.
        return marks.has(team) && (long)w.tick < (long)((GdDict)marks[team])["until"];
    }

    public void update()
    {
        // Runs only every 10th tick, so an entry can stay in marks up to 9 ticks after marked()
        // turns false.
        if (marks.is_empty() || (long)w.tick % 10 != 0)
            return;
        foreach (long team in marks.keys())
            if ((long)w.tick >= (long)((GdDict)marks[team])["until"])
            {
                marks.erase(team);
                _fallen.erase(team);
                w.emit_public(new GdDict
                {
                    ["kind"] = "oath_end",
                    ["team"] = team
                });
            }
    }

    ///<summary>The union's own standing horde broadcast the thief's name.</summary>
    public void on_announce(long wave)
    {
        foreach (long team in marks.keys())
            if ((long)((GdDict)marks[team])["wave"] == wave)
                w.emit_public(new GdDict
                {
                    ["kind"] = "oath_marked",
                    ["team"] = team,
                    ["wave"] = wave,
                    ["at"] = (long)((GdDict)marks[team])["at"]
                });
    }

    ///<summary>
    /// Their wave has landed — the whole point: you broke not-ours, so the
    /// ground is hunting you with the very item you were trusted with.
    /// </summary>
    public void on_wave(long wave)
    {
        foreach (long team in marks.keys())
        {
            GdDict m = (GdDict)marks[team];
            // The raided flag keeps a mark from spawning twice if the same wave number comes
            // again.
            if ((long)m["wave"] == wave && !(bool)m["raided"])
            {
                m["raided"] = true;
                _spawn_raid(team);
            }
        }
    }

    public void _spawn_raid(long team)
    {
        GdDict pack = (GdDict)cfg.get("wanderers", new GdDict());
        Vec2 span = w.map.world_size();
        GdArray cls = pack.keys();
        // Sorting fixes the order of kinds, which sets each unit's slot in the grid below.
        cls.sort();
        long spawned = 0;
        Vec2 origin = new Vec2(-1, -1);
        int si;
        for (si = 0; si < w.map.winter_spawns.Count; si++)
        {
            GdDict sp = w.map.winter_spawns[si];
            long sector = I(sp["sector"]);
            long warden = sector < w.players.Count ? w.winter.sector_warden(sector) : -1L;
            // Only spawn points whose sector warden is on the marked team receive the raid.
            if (warden < 0 || w.players[(int)(warden)].team != team)
                continue;
            // The sign of mirror decides which way the rows run from the spawn tile; the default
            // is -1.
            double mirror = F(sp.get(ait.akl.bl(), -1L));
            Vec2 at = w.map.cell_center((Vec2i)sp["tile"]);
            long n = 0;
            foreach (var kd in cls)
            {
                // Scaled counts never drop below one: 4 × 0.5 gives 2, and 1 × 0.3 rounds to 0 and
                // becomes 1.
                long count = maxi(roundi(I(pack[kd]) * w.winter.unit_scale), 1L);
                for (long i = 0; i < count; i++)
                {
                    // Units fill rows six wide, starting 4 rows out; n / 6 is integer division, so
                    // n = 7 gives an x offset of (1 − 2.5) × 1.6 = −2.4 and a y offset of mirror ×
                    // 5 × 1.6.
                    Vec2 p = at + new Vec2((n % 6 - 2.5) * 1.6, mirror * F(4 + n / 6) * 1.6);
                    // Keeps every unit at least 0.6 inside the map bounds.
                    p = new Vec2(clampf(p.x, 0.6, span.x - 0.6), clampf(p.y, 0.6, span.y - 0.6));
                    SimUnit u = w.spawn_unit(254L, S(kd), p);
                    u.winter_sector = sector;
                    n++;
                    spawned++;
                }
            }

            // When several spawn points match, the event reports the last one.
            origin = at;
        }

        if (spawned > 0)
            w.emit_public(new GdDict
            {
                ["kind"] = "oath_raid",
                ["team"] = team,
                ["n"] = spawned,
                ["x"] = origin.x,
                ["y"] = origin.y
            });
    }

    ///<summary>A standing mark makes the ground hate you — and cold water won't save the walls you paid the price to hold.</summary>
    public bool applies(SimUnit u)
    {
        if (!marked(u.team))
            return false;
        // Standing on frozen ground counts no matter how far the unit is from its team's
        // buildings.
        if (w.frost != null && w.frost.is_frozen(u.pos))
            return true;
        double radius = F(cfg.get("radius", 30d));
        GdArray near = new GdArray();
        // The query reaches 6 past the radius, and edge_distance then makes the exact cut.
        w.bhash.query(u.pos, radius + 6, near);
        for (int i = 0; i < near.Count; i++)
        {
            SimBuilding b = near[(int)(i)] as SimBuilding;
            if (b.alive && b.team == u.team && !b.is_eid && b.edge_distance(u.pos) <= radius)
                return true;
        }

        return false;
    }

    ///<summary>She died under it: does she rise as the raid's own son?</summary>
    public bool rises(SimUnit u)
    {
        // Counts every call, so with the default of 3 the third, sixth, and so on return true;
        // maxi stops a zero or negative setting from becoming the divisor.
        long n = I(_fallen.get(u.team, 0L)) + 1;
        _fallen[u.team] = n;
        return n % maxi(I(cfg.get("resurrect_every", 3L)), 1L) == 0;
    }

    public GdArray resync_msgs()
    {
        GdArray msgs = new GdArray();
        // Expired marks that update has not yet erased are left out.
        foreach (long team in marks.keys())
            if (marked(team))
            {
                GdDict m = (GdDict)marks[team];
                msgs.append(new GdDict
                {
                    ["kind"] = "oath",
                    ["team"] = team,
                    ["slot"] = (long)m["slot"],
                    ["wave"] = (long)m["wave"],
                    ["at"] = (long)m["at"],
                    ["until"] = (long)m["until"],
                    ["raid"] = cfg.get("wanderers", new GdDict()),
                    ["window"] = I(cfg.get("resurrect_every", 3L)),
                    ["resync"] = true
                });
            }

        return msgs;
    }

    public void hash_into(List<double> f)
    {
        // Adds three values per team in key order, including marks that have expired but are not
        // yet erased.
        foreach (long team in marks.keys())
        {
            f.append(I(team));
            f.append(I(((GdDict)marks[team])["until"]));
            f.append(I(_fallen.get(team, 0L)));
        }
    }
}
