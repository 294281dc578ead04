using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim;

/// <summary>
/// The legend unit: its swing attack (a cone arc that strikes several foes), the
/// stagger of light units it hits, and the training cap and cooldown of
/// unit-trained commands. The numbers come from the attack's `legend_swing`
/// data and the rules' defaults; this is the mechanism only.
/// </summary>
public class SimLegend
{
    public static readonly GdArray LIGHT_EXCLUDE = new GdArray { "heavy", "armored", "vehicle", "structure", "wall", "fortress", "engineer" };

    /// <summary>
    /// The legend's basic attack: every enemy ground unit in a cone (`range`, `fov`) ahead
    /// of the swing takes the attack's `damage`, scaled by `falloff` and by `line_mult`
    /// toward the edge of the range, up to `max_targets` - 1 foes, nearest first.
    /// A knockback tier from `damage_hits` knocks each struck unit away; without one,
    /// light units are staggered. Swings alternate sides when `swing` is set.
    /// Returns the number of foes hit.
    /// </summary>
    public static long strike(SimWorld w, SimUnit u, SimEntity t, GdDict atk)
    {
        GdDict ls = (GdDict)atk["legend_swing"];
        GdDict dfl = G.D(w.rules.get("legend_swing", new GdDict()));
        double rng = G.F(ls.get("range", dfl.get("range", 2.5)));
        double fov = G.F(ls.get("fov", dfl.get("fov", 160.0)));
        double half = G.deg_to_rad(fov) * 0.5;
        // The target passed in is struck separately below, so the cap leaves one slot for it;
        // max_targets 5 allows 4 extra foes. A max_targets of 1 or less gives a cap of 0 or below
        // and no extra foes.
        long cap = G.I(ls.get("max_targets", dfl.get("max_targets", 5L))) - 1;
        double falloff = G.F(ls.get("falloff", dfl.get("falloff", 0.6)));
        double line_mult = G.F(ls.get("line_mult", dfl.get("line_mult", 1.0)));
        GdDict kb = w.knockback.tier(atk.get("damage_hits", ""));
        // swings alternate sides off the facing
        Vec2 fwd = DetMath.dir(u.facing);
        double ang = u.facing;
        long side = 0;
        Vec2 perp = Vec2.ZERO;
        if (ls.get("swing", null) is GdDict sw)
        {
            // Even swing counts go to side -1 and odd ones to +1, and the count advances only
            // while `swing` is set.
            side = u.swing_n % 2 == 0 ? -1 : 1;
            u.swing_n += 1;
            // The cone turns by `angle` degrees to the side, so with fov 160 and angle 40 it spans
            // from 120 degrees on one side of the facing to 40 on the other.
            ang = u.facing + G.F(side) * G.deg_to_rad(G.F(sw.get("angle", 40.0)));
            fwd = DetMath.dir(ang);
            Vec2 sd = DetMath.dir(u.facing);
            Vec2 left = new Vec2(-sd.y, sd.x) * G.F(side);
            // Knockback pushes away from a point behind each unit along this vector, so a sideways
            // swing shoves foes toward the swing side and slightly forward, weighted by `bias`.
            perp = (left + sd * G.F(sw.get("bias", 0.3))).normalized();
        }
        GdArray rows = new GdArray();
        GdArray near = new GdArray();
        foreach (object tk in w.team_hash.keys())
        {
            // Skips the legend's own team and any team that is not an enemy; the query radius has
            // 2.0 of slack so large units whose edge is in range still come back.
            if (G.veq(tk, u.team) || !w.is_enemy(u.team, G.I(tk))) continue;
            ((SpatialHash)w.team_hash[tk]).query(u.pos, rng + u.radius + 2.0, near);
        }
        GdDict seen = new GdDict();
        for (int i = 0; i < near.Count; i++)
        {
            SimUnit c = near[i] as SimUnit;
            // The spatial hashes of several teams can return the same unit, so `seen` keeps each
            // one to a single entry.
            if (c == null || ReferenceEquals(c, t) || !c.alive || seen.has(c.id)) continue;
            seen[c.id] = true;
            // air, sheltered and garrisoned units and the legend's own side are never struck
            bool bld = c.is_air || c.shelter_id != 0 || c.garrison_id != 0;
            if (bld || c.owner == u.owner) continue;
            Vec2 off = c.pos - u.pos;
            if (c.edge_distance(u.pos) > rng) continue;
            // A unit sitting almost on the legend has no usable direction, so it passes the cone
            // test.
            if (off.length_squared() > 0.0001 && G.absf(DetMath.angle_to(fwd, off)) > half) continue;
            rows.append(GdArray.Of(off.length_squared(), c.id, c));
        }
        // nearest first, ties broken by id
        rows.sort_custom(
            (object a, object b) =>
            {
                GdArray ra = (GdArray)a, rb = (GdArray)b;
                // Sorting by squared distance and then by id gives the same order on every peer,
                // which keeps the simulation deterministic.
                return G.vless(ra[0], rb[0]) || (G.veq(ra[0], rb[0]) && G.vless(ra[1], rb[1]));
            });
        GdDict per = atk.duplicate();
        per.erase("legend_swing");
        double full = G.F(atk["damage"]);
        // Each extra foe takes damage only; knockback and staggering are applied here, not inside
        // deal_damage.
        per.erase("damage_hits");
        long hits = 0;
        GdArray lights = new GdArray();
        for (int i = 0; i < rows.Count; i++)
        {
            GdArray row = (GdArray)rows[i];
            if (hits >= cap) break;
            SimUnit c = (SimUnit)row[2];
            double frac = G.clampf(c.edge_distance(u.pos) / G.maxf(rng, 0.001), 0.0, 1.0);
            // Damage rises linearly from full*falloff at the legend to full*falloff*line_mult at
            // the edge of the range; with falloff 0.6, line_mult 1.5 and the unit halfway out,
            // this is full*0.75.
            per["damage"] = full * falloff * (1.0 + (line_mult - 1.0) * frac);
            w.deal_damage(c, per, u.bonus, u.owner, u.id, null);
            hits += 1;
            // A unit that died from the hit is neither knocked back nor staggered.
            if (!c.alive) continue;
            // Knockback strength drops from 1.0 at point blank to 0.5 at the edge of the range.
            if (!kb.is_empty()) w.knockback.knock(c, side != 0 ? c.pos - perp : u.pos, 1.0 - 0.5 * frac, kb, u.owner, u.id);
            else if (_light(c)) lights.append(c);
        }
        SimUnit center = t as SimUnit;
        if (center != null && center.alive && !center.is_air)
        {
            // The main target always gets full-strength knockback; its damage comes from the
            // caller, not from this loop.
            if (!kb.is_empty()) w.knockback.knock(center, side != 0 ? center.pos - perp : u.pos, 1.0, kb, u.owner, u.id);
            else if (_light(center)) lights.append(center);
        }
        // Staggers run after every hit so that moving one unit cannot change the damage fractions
        // of the others.
        for (int i = 0; i < lights.Count; i++) _stagger(w, u, (SimUnit)lights[i], ls);
        // tally the hits in the owner's stats
        if (u.owner < w.players.size()) {
            GdDict st = w.players[(int)u.owner].stats;
            // The stat under this key counts swing hits.
            st["plasma_spent_p_max"] = G.I(st.get("plasma_spent_p_max", 0L)) + hits;
        }
        GdDict info = new GdDict {
            {"cmd", "legend_hit"}, {"kind", "legend_swing"}, {"player_id", u.owner},
            {"x", u.pos.x}, {"y", u.pos.y}, {"range", rng}, {"facing", ang},
            {"fov", fov}, {"hits", hits}, {"id", u.id} };
        if (side != 0) info["swing"] = side;
        w.emit_public(info);
        return hits;
    }

    /// <summary>
    /// Whether a struck unit counts as light: none of its classes is in LIGHT_EXCLUDE.
    /// </summary>
    public static bool _light(SimUnit v)
    {
        for (int i = 0; i < LIGHT_EXCLUDE.Count; i++)
            if (v.classes.has(LIGHT_EXCLUDE[i])) return false;
        return true;
    }

    /// <summary>
    /// Shoves a struck light unit back (the swing's `move`, away from the legend) and then
    /// slows it for `secs`. The shove keeps the spot only when it's free — a sideways step,
    /// not a teleport through a wall.
    /// </summary>
    public static void _stagger(SimWorld w, SimUnit u, SimUnit v, GdDict cl)
    {
        double dist = G.F(cl.get("move", 0.0));
        if (dist > 0.0)
        {
            Vec2 d = v.pos - u.pos;
            d = d.length_squared() > 0.0001 ? d.normalized() : DetMath.dir(u.facing);
            Vec2 to = v.pos + d * dist;
            // If the target spot is blocked, the unit stays in place but is still slowed.
            if (!w.nav.blocked(w.nav_team(v), to)) v.pos = to;
        }
        // The slow only ever lengthens; a shorter stagger does not cut an existing slow or replace
        // its multiplier.
        long t = w.tick + G.I(G.F(cl.get("secs", 0.0)) * w.tick_rate);
        if (t > v.slow_until) { v.slow_until = t; v.slow_mult = G.F(cl.get("slow", 0.5)); }
    }

    /// <summary>
    /// Whether a player may train one more of a unit-trained command right now: the owned
    /// cap and the death cooldown. Returns "" or the reject reason; the caller charges and spawns.
    /// </summary>
    public static string can_train(SimWorld w, SimPlayer p, string key, GdDict def, long owned)
    {
        // Without `max_owned` the cap is 1048576.
        if (owned >= G.I(def.get("max_owned", 1048576L))) return "legend_cap";
        // A kind with no entry counts as ready.
        if (G.I(p.unit_ready.get(key, 0L)) > w.tick) return "legend_cooldown";
        return "";
    }

    /// <summary>
    /// A legend/hero was just killed: stamp its owner's cooldown for this kind (the unit's
    /// `respawn_cost` seconds × the player's cooldown multiplier) and tell the player.
    /// </summary>
    public static void on_killed(SimWorld w, SimUnit u)
    {
        if (u.owner >= w.players.size()) return;
        // With respawn_cost 30, a multiplier of 0.5 and 20 ticks per second, the kind is ready 300
        // ticks later. Owners outside the player list, such as neutral, get no cooldown.
        long ready = w.tick + G.I(G.F(u.def.get("respawn_cost", 0.0)) * w.renown.cooldown_mult(u.owner) * w.tick_rate);
        w.players[(int)u.owner].unit_ready[u.type_key] = ready;
        w.emit_slot(u.owner, new GdDict { {"cmd", "cooldown"}, {"key", u.type_key}, {"ready", ready}, {"x", u.pos.x}, {"y", u.pos.y} });
    }

    /// <summary>Hash the per-kind command cooldowns, walked in key order (for determinism)</summary>
    public static void hash_into(SimWorld w, List<double> f)
    {
        for (int i = 0; i < w.players.Count; i++)
        {
            SimPlayer p = w.players[i];
            if (p.unit_ready.is_empty()) continue;
            GdArray keys = p.unit_ready.keys();
            // Sorting the keys makes the hash independent of dictionary insertion order.
            keys.sort();
            // Each entry adds a pair of values, the slot and the ready tick.
            for (int j = 0; j < keys.Count; j++) { f.Add(p.slot); f.Add(G.F(p.unit_ready[keys[j]])); }
        }
    }
}
