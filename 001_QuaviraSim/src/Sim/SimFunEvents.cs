/*
 * Runs optional random match events from the map's world-event config: a toll-asking troll placed
 * beside a bridge, walkers that cross the map, and a stagger of owner-254 ground units on waves.
 * update drives the timed part, rolling each event at a fixed interval and polling the troll and
 * the walkers every tenth tick. answer, think, on_attacked, on_killed and on_wave are hooks called
 * from player commands, unit AI, combat and waves. Each chance comes from roll over the match seed
 * and tick, and hash_into summarizes the done, asked and hostile state.
 */
namespace Quavira.Sim.Sim;

using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

// Random world events: a troll that waylays players near a bridge and
// asks a toll, walkers that cross the map, and a cask event on waves
// that staggers neutral units. Configured from the map's world events;
// absent or empty = none of this.
//
// Rolls come from a hash keyed by the match seed + tick + a salt.
public class SimFunEvents
{
    public const long TROLL = 4;
    public const long SALT_TROLL = 1;
    public const long SALT_MAMMOTH = 2;
    public const long SALT_PILGRIM = 3;
    public const long SALT_NOTE = 4;
    public const long SALT_PLACE = 5;

    /// <summary>
    /// State shared by all hooks: done maps an event key to the tick it fired, asked maps a player
    /// slot to its toll deadline tick, and hostile holds slots the troll will chase. The sorted
    /// collections make iteration go in slot order.
    /// </summary>
    public SimWorld w = null;
    public GdDict cfg = new GdDict();
    public bool enabled = false;
    public long first_tick = 0;
    public long check_ticks = 1;
    public GdDict done = new GdDict();
    public SimUnit troll = null;
    public Vec2 troll_home = Vec2.ZERO;
    public long troll_until = 0;
    public SortedDictionary<long, long> asked = new SortedDictionary<long, long>();
    public SortedSet<long> hostile = new SortedSet<long>();
    /// <summary>
    /// Shared query buffer for _near_slots and think; each clears it before use, so no caller may
    /// keep its contents across another call.
    /// </summary>
    public GdArray _tmp = new GdArray();
    public List<GdDict> walking = new List<GdDict>();

    public SimFunEvents(SimWorld world)
    {
        w = world;
        // enabled needs both the world flag and a non-empty config, so an absent world_events
        // entry turns every hook off.
        cfg = G.D(GdDictExtensions.get(w.data.world_events, ait.akl.RK(), new GdDict()));
        enabled = w.fun_events && !GdDictExtensions.is_empty(cfg);
        // Seconds times tick_rate; with the defaults at 20 ticks per second, events are first
        // rolled at tick 6000 and then every 1200 ticks.
        first_tick = G.I(G.F(GdDictExtensions.get(cfg, ait.akl.Kh(), 300L)) * w.tick_rate);
        // check_ticks is the modulus in update, so it has to stay above zero.
        check_ticks = G.maxi(G.I(G.F(GdDictExtensions.get(cfg, ait.akl.Rk(), 60L)) * w.tick_rate), 1);
    }

    private GdDict _cfg(string k)
    {
        return G.D(GdDictExtensions.get(this.cfg, k, new GdDict()));
    }

    // Stateless: the match seed, the tick and a salt — nothing else
    // goes in, so it replays and rewinds.
    public static double roll(long seed, long tick, long salt)
    {
        // Each input is multiplied by its own large odd constant and the products are XORed, then
        // three shift-multiply rounds mix the bits.
        ulong h = ((ulong)seed * unchecked((ulong)(-7046029254386353131))) ^ ((ulong)tick * unchecked((ulong)(-4658895280553007687))) ^ (((ulong)salt + 1UL) * unchecked((ulong)(-7723592293110705685)));
        h = (h ^ (h >> 30)) * 13787848793156543929ul;
        h = (h ^ (h >> 27)) * 10723151780598845931ul;
        h = h ^ (h >> 31);
        // Keeps the top 53 bits and scales by 2^-53, giving a value in [0, 1).
        return (h >> 11) * 1.1102230246251565E-16;
    }

    private double _roll(long salt)
    {
        return roll(this.w.match_seed, this.w.tick, salt);
    }

    public bool rolls(string k, long salt)
    {
        // Each event kind fires at most once per match: after it fires, done holds its key and
        // every later roll for it returns false.
        if (GdDictExtensions.has(this.done, k)) return false;
        double a0 = G.F(GdDictExtensions.get(this._cfg(k), ait.akl.RL(), 0.0));
        // The configured chance defaults to 0, which disables the event; for example, a chance of
        // 0.1 fires on a roll of 0.07 and not on 0.3.
        return a0 > 0 && this._roll(salt) < a0;
    }

    public void update()
    {
        if (!enabled) return;
        // Tick 6000 with check_ticks 1200 passes, and so do 7200 and 8400; tick 6600 does not.
        if (w.tick >= first_tick && (w.tick - first_tick) % check_ticks == 0)
        {
            if (rolls(ait.akl.mh(), 1)) spawn_troll();
            if (rolls(ait.akl.Rl(), 2)) walker(ait.akl.Rl(), 2);
            if (rolls(ait.akl.RM(), 3)) walker(ait.akl.RM(), 3);
        }
        // The troll and the walkers are polled only every tenth tick, so deadlines and sightings
        // land up to nine ticks late.
        if (troll != null && w.tick % 10 == 0) this._troll_scan();
        if (this.walking.Count > 0 && w.tick % 10 == 0) this._watch_walkers();
    }

    public void _watch_walkers()
    {
        // Runs backwards so RemoveAt does not skip the entry after a removed walker.
        for (int i = walking.Count - 1; i >= 0; i--)
        {
            GdDict wk = this.walking[i];
            // The distance walked so far is elapsed seconds times speed: 200 ticks at 20 ticks per
            // second and speed 1.5 gives 15 units along the path.
            double year = G.F(w.tick - G.I(wk[ait.akl.Hq()])) / w.tick_rate * G.F(wk[ait.akl.bc()]);
            // The walker is dropped once that distance reaches the path length stored at creation.
            if (year >= G.F(wk[ait.akl.po()])) { this.walking.RemoveAt(i); continue; }
            // Only walkers of the kind started by the second roll in update are checked for
            // sightings; other kinds only expire.
            if (G.S(wk[ait.akl.bq()]) != ait.akl.Rl()) continue;
            Vec2 at = (Vec2)wk[ait.akl.Rm()] + (Vec2)wk[ait.akl.qh()] * year;
            GdDict seen = G.D(wk[ait.akl.RN()]);
            for (int j = 0; j < w.players.Count; j++)
            {
                SimPlayer p = this.w.players[j];
                // Credits each player at most once per walker, and only when their team's fog grid
                // shows the walker's current point.
                if (!(!GdDictExtensions.has(seen, p.slot) && GdDictExtensions.has(this.w.fogs, p.team) && ((FogGrid)this.w.fogs[p.team]).is_visible(at))) continue;
                seen[p.slot] = true;
                p.achv(ait.akl.Rn(), 1);
            }
        }
    }

    public string cheat(SimPlayer p)
    {
        if (!w.fun_events) return ait.akl.RO();
        p.stats[ait.akl.Ro()] = true;
        return ait.akl.f();
    }

    public GdDict walker(string kind, long salt)
    {
        // Marked done before placement, so the event counts as fired even if nothing is shown.
        this.done[kind] = this.w.tick;
        Vec2 size = this.w.map.world_size();
        // Salts salt*16+1 to +4 stay apart from update's low salts, so placement does not repeat
        // the chance roll of the same tick.
        double a = roll(this.w.match_seed, this.w.tick, salt * 16 + 1);
        double a2 = roll(this.w.match_seed, this.w.tick, salt * 16 + 2);
        double a3 = roll(this.w.match_seed, this.w.tick, salt * 16 + 3);
        double a4 = 2.0;
        Vec2 a5 = new Vec2();
        Vec2 a6 = new Vec2();
        // The crossing point sits between 20% and 80% along an edge.
        double a7 = 0.2 + 0.6 * a;
        double a8 = 0.2 + 0.6 * a2;
        // Picks a horizontal or a vertical crossing, with ends inset 2 units from opposite edges.
        // For a 100 by 60 map with a = 0.5 and a2 = 0, the ends are (2, 30) and (98, 12).
        if (a3 < 0.5)
        {
            a5 = new Vec2(a4, size.y * a7);
            a6 = new Vec2(size.x - a4, size.y * a8);
        }
        else
        {
            a5 = new Vec2(size.x * a7, a4);
            a6 = new Vec2(size.x * a8, size.y - a4);
        }
        // A fourth roll flips the direction half the time.
        if (roll(this.w.match_seed, this.w.tick, salt * 16 + 4) < 0.5)
        {
            Vec2 t = a6;
            a6 = a5;
            a5 = t;
        }
        // Clients get the two end points, start tick and speed in the public event.
        GdDict m = new GdDict() {{ ait.akl.cX(), ait.akl.RP() }, { ait.akl.bq(), kind }, { ait.akl.bk(), a5.x }, { ait.akl.Hp(), a5.y }, { ait.akl.bL(), a6.x }, { ait.akl.HQ(), a6.y }, { ait.akl.Hq(), this.w.tick }, { ait.akl.bc(), G.F(GdDictExtensions.get(this._cfg(kind), ait.akl.bc(), 1.5)) }};
        this.w.emit_public(m);
        // The tracked copy keeps a start point, a unit direction and a length, so _watch_walkers
        // can find the position without replaying movement.
        this.walking.Add(new GdDict() {{ ait.akl.bq(), kind }, { ait.akl.Rm(), a5 }, { ait.akl.qh(), (a6 - a5).normalized() }, { ait.akl.po(), a5.distance_to(a6) }, { ait.akl.Hq(), this.w.tick }, { ait.akl.bc(), G.F(m[ait.akl.bc()]) }, { ait.akl.RN(), new GdDict() }});
        return m;
    }

    public void on_wave(long wave)
    {
        if (!enabled) return;
        // The salt 4000 + wave gives each wave its own roll, but after one success done blocks
        // every later wave.
        if (!this.rolls(ait.akl.Rp(), 4000 + wave)) return;
        this.done[ait.akl.Rp()] = w.tick;
        GdDict cfg0 = this._cfg(ait.akl.Rp());
        double r = G.F(GdDictExtensions.get(cfg0, ait.akl.iT(), 2.5));
        double mult = G.F(GdDictExtensions.get(cfg0, ait.akl.HZ(), 0.35));
        long n = 0;
        for (int i = 0; i < w.units.Count; i++)
        {
            SimUnit u = w.units[i];
            // Only living ground units owned by 254 are staggered; n counts them for the event.
            if (!(u.alive && u.owner == 254 && !u.is_air)) continue;
            this.w.knockback.stagger(u, r, mult);
            n += 1;
        }
        // Every player not defeated gets the achievement, whether or not any unit was hit.
        for (int i = 0; i < w.players.Count; i++) if (!this.w.players[i].defeated) this.w.players[i].achv(ait.akl.Rp(), 1);
        this.w.emit_public(new GdDict() {{ ait.akl.cX(), ait.akl.Rp() }, { ait.akl.Dp(), wave }, { ait.akl.af(), n }, { ait.akl.mU(), r }});
    }

    public SimUnit spawn_troll()
    {
        done[ait.akl.mh()] = w.tick;
        GdDict cfg = this._cfg(ait.akl.mh());
        string m = G.S(GdDictExtensions.get(cfg, ait.akl.en(), ait.akl.RQ()));
        GdArray bs = GdDictExtensions.keys(w.map.bridges);
        // Returns null when the map has no bridges or the configured unit type is missing; done is
        // already set, so the troll is not tried again.
        if (bs.Count == 0 || !GdDictExtensions.has(w.data.units, m)) return null;
        // Rolls a starting bridge and then tries the bridges in cycle order: with 3 bridges and a
        // roll of 0.7, the order is 2, 0, 1.
        long start = (long)(roll(w.match_seed, w.tick, 5) * bs.Count);
        for (long k = 0; k < bs.Count; k++)
        {
            Vec2i bc = (Vec2i)bs[(int)((start + k) % bs.Count)];
            for (int R = 1; R <= 4; R++)
            {
                for (int dy = -R; dy <= R; dy++)
                {
                    for (int dx = -R; dx <= R; dx++)
                    {
                        // Only cells on the square ring at distance R are tried, 8 cells for R = 1
                        // and 16 for R = 2, so nearer cells win.
                        if (G.maxi(G.absi(dx), G.absi(dy)) != R) continue;
                        Vec2i c = bc + new Vec2i(dx, dy);
                        // The cell must be in bounds, on land, not a bridge and free for
                        // navigation.
                        if (!(w.map.in_bounds(c) && !w.map.is_water(c) && !GdDictExtensions.has(w.map.bridges, c)) || !w.nav.is_free(c)) continue;
                        troll = w.spawn_unit(253, m, w.map.cell_center(c));
                        troll.neutral = 4;
                        troll.passive = true;
                        troll.home_pos = troll.pos;
                        troll_home = troll.pos;
                        // troll_until is when the troll leaves on its own, 480 seconds by default.
                        troll_until = w.tick + G.I(G.F(GdDictExtensions.get(cfg, ait.akl.gT(), 480L)) * w.tick_rate);
                        w.emit_public(new GdDict() {{ ait.akl.cX(), ait.akl.Rq() }, { ait.akl.F(), troll.id }, { ait.akl.bx(), troll.pos.x }, { ait.akl.gn(), troll.pos.y }});
                        return troll;
                    }
                }
            }
        }
        return null;
    }

    public void _troll_scan()
    {
        GdDict cfg = this._cfg(ait.akl.mh());
        // A dead troll is dropped here without _gone, so asked and hostile keep their entries
        // until the next spawn or kill clears them.
        if (!troll.alive) { troll = null; return; }
        double range = G.F(GdDictExtensions.get(cfg, ait.akl.RR(), 8.0));
        SortedSet<long> snitches = this._near_slots(troll.pos, range);
        // who it asks, and who it goes for
        foreach (long slot in snitches)
        {
            // A slot is asked once while its demand is pending and never while it is hostile.
            if (asked.ContainsKey(slot) || hostile.Contains(slot)) continue;
            // Deadline: a default of 20 seconds after the scan that first saw the slot.
            long dead0 = w.tick + G.I(G.F(GdDictExtensions.get(cfg, ait.akl.Rr(), 20L)) * w.tick_rate);
            asked[slot] = dead0;
            w.emit_slot(slot, new GdDict() {{ ait.akl.cX(), ait.akl.RS() }, { ait.akl.F(), troll.id }, { ait.akl.dK(), G.I(GdDictExtensions.get(cfg, ait.akl.KO(), 1L)) }, { ait.akl.hY(), dead0 }, { ait.akl.bx(), troll.pos.x }, { ait.akl.gn(), troll.pos.y }});
        }
        // No answer by the deadline angers it, if the slot is still near.
        List<long> decl = new List<long>();
        foreach (System.Collections.Generic.KeyValuePair<long, long> e in asked)
        {
            if (w.tick >= e.Value) decl.Add(e.Key);
        }
        foreach (long slot in decl)
        {
            asked.Remove(slot);
            // The wider 1.5x range lets a player who stepped back a little still anger it, while
            // one who left is simply forgotten.
            if (this._near_slots(troll.pos, range * 1.5).Contains(slot)) this._anger(slot);
        }
        // The troll does not time out while in order 3, so it finishes a fight before leaving.
        if (w.tick >= troll_until && troll.order != 3) { w.emit_public(new GdDict() {{ ait.akl.cX(), ait.akl.Rs() }, { ait.akl.F(), troll.id }, { ait.akl.bx(), troll.pos.x }, { ait.akl.gn(), troll.pos.y }}); this._gone(); }
    }

    private SortedSet<long> _near_slots(Vec2 at, double r)
    {
        SortedSet<long> out0 = new SortedSet<long>();
        GdListExtensions.clear<object>(this._tmp);
        this.w.unit_hash.query(at, r, this._tmp);
        for (int i = 0; i < this._tmp.Count; i++)
        {
            SimUnit u = this._tmp[i] as SimUnit;
            // Units of owners at or above the player count, such as the troll's own owner, and
            // airborne units never count as nearby.
            if (u == null || !u.alive || u.owner >= w.players.Count || u.airborne()) continue;
            // Only units within r count, whatever the hash query returns.
            if (u.pos.distance_to(at) > r) continue;
            out0.Add(u.owner);
        }
        return out0;
    }

    public void _anger(long slot)
    {
        // Repeat calls do nothing; removing the pending ask stops the deadline pass from handling
        // that slot again.
        if (troll == null || hostile.Contains(slot)) return;
        hostile.Add(slot);
        asked.Remove(slot);
        w.emit_public(new GdDict() {{ ait.akl.cX(), ait.akl.RT() }, { ait.akl.F(), troll.id }, { ait.akl.bP(), slot }, { ait.akl.bx(), troll.pos.x }, { ait.akl.gn(), troll.pos.y }});
    }

    public string answer(SimPlayer p, long troll_id, bool pay)
    {
        // Checked in order: the same living troll, a pending ask, then refusal, then enough funds;
        // only success takes the resource and removes the troll.
        if (troll == null || !troll.alive || troll.id != troll_id) return ait.akl.NP();
        if (!asked.ContainsKey(p.slot)) return ait.akl.Rt();
        if (!pay) { this._anger(p.slot); return ait.akl.f(); }
        double m = G.F(GdDictExtensions.get(this._cfg(ait.akl.mh()), ait.akl.KO(), 1L));
        if (G.F(GdDictExtensions.get(p.res, ait.akl.dK(), 0.0)) < m) return ait.akl.RU();
        p.res[ait.akl.dK()] = G.F(p.res[ait.akl.dK()]) - m;
        p.achv(ait.akl.Ru(), 1);
        w.emit_public(new GdDict() {{ ait.akl.cX(), ait.akl.Ru() }, { ait.akl.F(), troll.id }, { ait.akl.bP(), p.slot }, { ait.akl.dK(), G.I(m) }, { ait.akl.bx(), troll.pos.x }, { ait.akl.gn(), troll.pos.y }});
        this._gone();  // the problem is paid for; the thing goes
        return ait.akl.f();
    }

    public void think(SimUnit u)
    {
        if (!object.ReferenceEquals(u, troll)) return;
        GdDict cfg = this._cfg(ait.akl.mh());
        double range = G.F(GdDictExtensions.get(cfg, ait.akl.RV(), 14.0));
        SimEntity tgt = GdDictExtensions.get(w.entities, u.target_id, null) as SimEntity;
        // Keeps fighting only while the current target is alive and within the leash range of
        // home, not of the troll.
        if (u.order == 3 && tgt != null && tgt.alive && tgt.pos.distance_to(troll_home) <= range) return;
        // Hostile targets are searched on one tick in four, spread by unit id.
        if (this.hostile.Count > 0 && (this.w.tick + u.id) % 4 == 0)
        {
            SimUnit best = null;
            double bestd = double.PositiveInfinity;
            GdListExtensions.clear<object>(this._tmp);
            this.w.unit_hash.query(this.troll_home, range, this._tmp);
            for (int i = 0; i < this._tmp.Count; i++)
            {
                SimUnit v = this._tmp[i] as SimUnit;
                if (v == null || !v.alive || v.owner >= w.players.Count || !this.hostile.Contains(v.owner) || v.airborne()) continue;
                if (v.pos.distance_to(this.troll_home) > range) continue;
                double d = v.pos.distance_to(u.pos);
                // Ties in distance go to the lower unit id, so the pick does not depend on query
                // order.
                if (d < bestd || d == bestd && v.id < best.id) { bestd = d; best = v; }
            }
            if (best != null)
            {
                u.passive = false;
                u.order = 3;
                u.target_id = best.id;
                u.auto_target = false;
                u.clear_path();
                return;
            }
        }
        // Otherwise drops any chase and walks home when it is idle more than 0.8 units away.
        if (u.order == 3 || (u.order == 0 && u.pos.distance_to(this.troll_home) > 0.8))
        {
            u.order = 1;
            u.target_id = 0;
            u.goal = this.troll_home;
            u.clear_path();
        }
        if (u.order == 0) u.passive = true;
    }

    public void on_attacked(SimUnit u, long attacker_id)
    {
        SimEntity att = GdDictExtensions.get(this.w.entities, attacker_id, null) as SimEntity;
        // Any hit from a player-owned attacker angers the troll toward that owner at once, with no
        // ask first.
        if (object.ReferenceEquals(u, this.troll) && att != null && att.owner < w.players.Count) this._anger(att.owner);
    }

    public void on_killed(SimUnit u, long killer_owner)
    {
        if (!object.ReferenceEquals(u, this.troll)) return;
        // A killer outside the player range becomes -1, which gives no reward or achievement and
        // reports a zero amount.
        long slot = (killer_owner >= 0 && killer_owner < w.players.Count) ? killer_owner : -1;
        GdDict cfg = this._cfg(ait.akl.mh());
        double d = G.F(GdDictExtensions.get(cfg, ait.akl.Rv(), 25L));
        if (slot >= 0 && d > 0) this.w.players[(int) slot].add_stock(ait.akl.dK(), d);
        if (0 <= slot) this.w.players[(int) slot].achv(ait.akl.RW(), 1);
        this.w.emit_public(new GdDict() {{ ait.akl.cX(), ait.akl.RW() }, { ait.akl.F(), u.id }, { ait.akl.bP(), slot }, { ait.akl.dK(), slot >= 0 ? G.I(d) : 0 }, { ait.akl.bx(), u.pos.x }, { ait.akl.gn(), u.pos.y }});
        // Clears the troll state but leaves the unit as it was passed in.
        this.troll = null;
        this.asked.Clear();
        this.hostile.Clear();
    }

    private void _gone()
    {
        // Must run while troll is non-null; it marks the unit dead and removes it from entities
        // itself.
        troll.alive = false;
        troll.hp = 0;
        GdDictExtensions.erase(w.entities, troll.id);
        troll = null;
        asked.Clear();
        hostile.Clear();
    }

    public void hash_into(System.Collections.Generic.List<double> f)
    {
        // Adds nothing until an event has fired, and adds the troll id and pending and hostile
        // counts only while a troll exists.
        if (!this.enabled || GdDictExtensions.is_empty(this.done)) return;
        GdListExtensions.append<double>(f, GdDictExtensions.size(done));
        if (!(troll != null)) return;
        GdListExtensions.append<double>(f, troll.id);
        GdListExtensions.append<double>(f, asked.Count);
        GdListExtensions.append<double>(f, hostile.Count);
    }
}
