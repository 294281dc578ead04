using System.Collections.Generic;
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

/// <summary>Veterancy: the rank ladder with its HP, damage and armor bonuses, and the rank
/// abilities — heal, aura, cleave, quick second shot, knockdown and the stand.</summary>
public partial class SimCombat
{
    public long _ability_rank = 99, _heal_rank = 99, _aura_rank = 99, _stand_rank = 99, _no_rise_rank = 99;
    public double _song_xp = 0;
    public long _heal_calm = 160, _cleave_n = 0;
    public double _down_s = 0;
    public List<double> _armor_bonus = new();
    public double _heal_frac = 0.0, _cleave_mult = 0.5, _cleave_cos = 0.5, _cleave_reach = 1.2, _range_mult = 1.0, _double_chance = 0.0, _double_delay = 0.3;
    public double _aura_r = 8, _aura_dmg = 0;
    public long _stand_invuln = 40, _stand_recharge = 6000;
    public long _waver_fallen_add = 0;
    public double _waver_ratio_mult = 1.0;
    public List<double> _hp_bonus = new(), _dmg_bonus = new();
    public long _song_seen = 0, _song_tick = 0;
    // Scratch buffers for _cleave / _aura — cleared before each use, never reallocated.
    public GdArray _vtmp = new();
    public List<SimUnit> _vlist = new();

    public void _vet_init()
    {
        long N = _xp.Count;
        var hb = A(vet.get<GdArray>(K.HP, new GdArray()));
        var db = A(vet.get<GdArray>(K.DAMAGE, new GdArray()));
        var ab = A(vet.get<GdArray>(K.ARMOR, new GdArray()));
        double aper = F(vet.get<double>(K.ASCALE, 0.05));
        // Tables have one more entry than thresholds, indexed by rank 0 to max_rank.
        for (long i = 0; i <= N; i++)
        {
            _hp_bonus.Add(i < hb.Count ? F(hb[(int)i]) : 0.0);
            // Missing damage and armor entries grow linearly with rank; missing HP entries give no
            // bonus.
            _dmg_bonus.Add(i < db.Count ? F(db[(int)i]) : F(vet.get<double>(K.DEVERY, 0.05)) * i);
            _armor_bonus.Add(i < ab.Count ? F(ab[(int)i]) * aper : F(vet.get<double>(K.AEVERY, 0.05)) * i);
        }
        // ===== veterancy abilities =====
        _song_xp = F(vet.get<double>(K.SONG, 0.0));
        _ability_rank = I(vet.get<long>(K.ABILITY, 99));
        _no_rise_rank = I(vet.get<long>(K.NO_RISE, 99));
        var h = D(vet.get<GdDict>(K.HEAL, new GdDict()));
        _heal_rank = I(h.get<long>(K.RANK, 99));
        _heal_calm = I(F(h.get<double>(K.CALM, 8.0)) * w.tick_rate);
        _heal_frac = F(h.get<double>(K.AMOUNT, 0.0));
        var c = D(vet.get<GdDict>(K.CLEAVE, new GdDict()));
        _cleave_n = I(c.get<long>(K.TARGETS, 0));
        _cleave_mult = F(c.get<double>(K.MULT, 0.5));
        _cleave_cos = DetMath.cos(deg_to_rad(F(c.get<double>(K.CLEAVE_ARC, 120.0))) * 0.5);
        _cleave_reach = F(c.get<double>(K.REACH, 1.2));
        var q = D(vet.get<GdDict>(K.QUICK, new GdDict()));
        _range_mult = F(q.get<double>(K.RANGE_MULT, 1.0));
        _double_chance = F(q.get<double>(K.CHANCE, 0.0));
        _double_delay = F(q.get<double>(K.DELAY, 0.3));
        _down_s = F(D(vet.get<GdDict>(K.DOWN, new GdDict())).get<double>(K.DUR, 0.0));
        var au = D(vet.get<GdDict>(K.AURA, new GdDict()));
        _aura_rank = I(au.get<long>(K.RANK, 99));
        _aura_r = F(au.get<double>(K.RADIUS, 8.0));
        _aura_dmg = F(au.get<double>(K.DMG, 0.0));
        var sd = D(vet.get<GdDict>(K.STAND, new GdDict()));
        _stand_rank = I(sd.get<long>(K.RANK, 99));
        _stand_invuln = maxi(I(F(sd.get<double>(K.INVULN, 2.0)) * w.tick_rate), 1);
        _stand_recharge = I(F(sd.get<double>(K.RECHARGE, 300.0)) * w.tick_rate);
        // ===== morale modifiers for ranked units =====
        _waver_fallen_add = I(mo.get<long>(K.FALLEN_ADD, 0));
        _waver_ratio_mult = F(mo.get<double>(K.RATIO_MULT, 1));
    }
    public long max_rank() => _xp.Count;
    public double rank_hp_mult(long r) => 1.0 + _hp_bonus[(int)clampi(r, 0, _hp_bonus.Count - 1)];
    public double rank_damage(long r) => _dmg_bonus[(int)clampi(r, 0, _dmg_bonus.Count - 1)];

    // ===== veterancy abilities =====

    /// The one ability class a unit's veterancy uses: shield, quick (ranged), paladin or melee;
    /// none for non-combat and heavy units.
    public static string vet_class(SimUnit u)
    {
        if (!(!u.is_cart && !u.is_worker && !u.is_air && u.deploy_def.is_empty() && !u.classes.Has(K.HEAVY)) ||
            !u.ladder_def.is_empty()) return "";
        if (can_shield_wall(u)) return K.SHIELD;
        if (u.attack.has(K.PROJECTILE)) return K.QUICK;
        if (u.classes.Has(K.PALADIN)) return K.PALADIN;
        if (S(u.attack.get<string>(K.CLASS, K.MELEE)) == K.MELEE && F(u.attack.get<double>(K.DMG, 0.0)) > 0) return K.MELEE;
        return "";
    }
    public bool has_ability(SimUnit u, string cls) => u.rank >= _ability_rank && vet_class(u) == cls;
    public void set_rank(SimUnit u, long r, bool announce = false)
    {
        r = clampi(r, 0, max_rank()); long old = u.rank; if (r == old) return;
        // Max HP is brought back to its rank-0 value and rescaled, so changing rank keeps the HP
        // fraction: 50 of 100 at ×1.0 becomes 60 of 120 at ×1.2.
        double f = u.max_hp / rank_hp_mult(old);
        double mhp = f * rank_hp_mult(r);
        if (u.max_hp > 0 && mhp != u.max_hp) { u.hp *= mhp / u.max_hp; u.max_hp = mhp; }
        u.rank = r;
        // Setting a rank directly raises XP to that rank's threshold so gain_xp doesn't treat it
        // as below it.
        if (r > 0 && u.xp < F(_xp[(int)(r - 1)])) u.xp = F(_xp[(int)(r - 1)]);
        refresh_attack(u);
        SimAchievements.on_rank(w, u, old, r);
        if (announce)
            w.emit_slot(u.owner,
                new GdDict { { "t", K.VET_RANK }, { "s", u.id }, { K.CLASS, u.type_key }, { "r", u.rank }, { "x", u.pos.x }, { "y", u.pos.y } });
    }

    /// Applies or removes the quick ability's range bonus on the unit's attack.
    public void refresh_attack(SimUnit u)
    {
        bool quick = _range_mult != 1.0 && has_ability(u, K.QUICK);
        // Units that neither qualify nor carry the bonus keep their attack untouched.
        if (!quick && !u.vet_atk) return;
        var basedef = D(u.def.get<GdDict>(K.ATTACK, new GdDict()));
        if (!quick) { u.attack = basedef; u.vet_atk = false; return; }
        var a = u.attack.duplicate();
        // Range is scaled from the def's base range, never from the current attack, so the bonus
        // does not compound.
        a[K.RANGE] = F(basedef.get<double>(K.RANGE, 0.0)) * _range_mult;
        u.attack = a; u.vet_atk = true;
    }

    /// After an attack upgrade for `owner`, every living unit carrying the veteran range bonus
    /// rebuilds its attack from the definition.
    public void on_attack_tech(long owner)
    {
        for (int i = 0; i < w.units.Count; i++)
        {
            var u = w.units[i];
            if (!u.alive || u.owner != owner || !u.vet_atk) continue;
            u.attack = D(u.def.get<GdDict>(K.ATTACK, new GdDict()));
            u.vet_atk = false;
            refresh_attack(u);
        }
    }

    /// A newly spawned soldier starts at the rank granted by the owner's veterancy techs that
    /// apply to its classes.
    public void on_spawn(SimUnit u)
    {
        if (u.owner >= w.players.Count || !is_soldier(u)) return;
        var p = w.players[(int)u.owner];
        if (p.techs.is_empty()) return;
        long r = 0;
        foreach (object k in p.techs.keys())
        {
            var tds = An(Dn(w.data.techs.get<GdDict>(k, GdDict.Empty)).get<GdArray>("effects", new GdArray()));
            for (int i = 0; i < tds.Count; i++)
            {
                var te = D(tds[i]);
                if (S(te.get<string>("effect", "")) == K.VETERANCY && SimPlayer.effect_applies(te, u.classes))
                    r += I(te.get<long>(K.GRANT, 0));
            }
        }
        if (r > u.rank) set_rank(u, r, false);
    }

    /// True when the unit is at or above the no-rise rank.
    public bool never_rises(SimUnit u) => u.rank >= _no_rise_rank;

    /// Sets the unit to the given rank when it is positive.
    public void risen_rank(SimUnit ru, object rank) { long r = rank != null ? I(rank) : 0; if (ru != null && r > 0) set_rank(ru, r, false); }

    /// Cleave: a melee veteran's blow also strikes up to [cleave_n] other enemies within reach in
    /// the frontal arc, nearest first, at reduced damage.
    public void cleave(SimUnit u, SimEntity t, GdDict atk)
    {
        if (_cleave_n <= 0 || !has_ability(u, K.MELEE)) return;
        double reach = F(atk.get<double>(K.RANGE, 1.0)) + _cleave_reach;
        _vtmp.Clear();
        w.unit_hash.query(u.pos, reach + u.radius + 2, _vtmp);
        _vlist.Clear();
        var fd = DetMath.dir(u.facing);
        for (int i = 0; i < _vtmp.Count; i++)
        {
            var o = _vtmp[i] as SimUnit;
            if (o == null || o == t || o == u || !o.alive || o.is_air || o.shelter_id != 0 || o.garrison_id != 0 || !w.is_enemy(u.team, o.team)) continue;
            var d = o.pos - u.pos;
            if (o.edge_distance(u.pos) - u.radius > reach) continue;
            if (d.length_squared() > 0.0001 && fd.dot(d.normalized()) < _cleave_cos) continue;
            _vlist.Add(o);
        }
        if (_vlist.Count == 0) return;
        // Ties in distance fall back to id so the order is deterministic.
        _vlist.Sort((a, b) => { double da = a.pos.distance_squared_to(u.pos), db = b.pos.distance_squared_to(u.pos); return da != db ? da.CompareTo(db) : a.id.CompareTo(b.id); });
        long n = mini(_cleave_n, _vlist.Count);
        var catk = atk.duplicate();
        catk[K.DMG] = F(atk.get<double>(K.DMG, 0.0)) * _cleave_mult;
        for (int i = 0; i < n; i++) w.deal_damage(_vlist[i], catk, u.bonus, u.owner, u.id);
        // The event goes to the main target's team as well; -1 means no other team.
        _vet_event(K.VET_CLEAVE, u, t != null ? t.team : -1, n);
    }

    /// Quick: a veteran ranged unit's shot may be followed by a second one after a short delay.
    public void after_shot(SimUnit u)
    {
        // The follow-up shot clears the flag and can't chain into another second shot.
        if (u.vet_quick) { u.vet_quick = false; return; }
        if (_double_chance <= 0 || !has_ability(u, K.QUICK)) return;
        // The roll depends only on seed, tick and unit id, so every peer draws the same result.
        if (SimHunger.roll(w.match_seed + 31, w.tick, u.id) >= _double_chance) return;
        u.vet_quick = true;
        u.cooldown = minf(u.cooldown, _double_delay);
        _vet_event(K.VET_DOUBLE, u, -1, 1);
    }

    /// Paladin knockdown: topples the struck unit.
    public void knockdown(SimUnit u, SimUnit t)
    {
        if (_down_s <= 0 || t == null || !t.alive) return;
        if (!has_ability(u, K.PALADIN)) return;
        if (w.knockback != null) w.knockback.topple(t, _down_s);
    }

    // ===== stand + shield =====

    /// A planted shield-wall unit at the ability rank cannot be moved.
    public bool vet_unmovable(SimUnit u) => u.sw_planted && u.rank >= _ability_rank && can_shield_wall(u);

    /// The stand: a hit that would kill a unit at or above the stand rank leaves it at 1 HP and
    /// makes it briefly invulnerable. While waves run the stand comes back with each new wave,
    /// otherwise [stand_recharge] ticks after its last use. Returns the damage to apply.
    public double vet_taken(SimUnit u, double amount)
    {
        if (u.invuln_until > w.tick) return 0.0;
        // A hit smaller than current HP is applied in full; the stand triggers only on a lethal
        // hit.
        if (amount < u.hp || u.rank < _stand_rank || !stand_ready(u)) return amount;
        u.stand_tick = w.tick; u.stand_song = _song_key();
        u.invuln_until = w.tick + _stand_invuln;
        if (u.owner < w.players.Count) w.players[(int)u.owner].stats[K.STANDS] = I(w.players[(int)u.owner].stats.get<long>(K.STANDS, 0)) + 1;
        _vet_event(K.VET_STAND, u, -1, 1);
        // With more than 1 HP the unit is left at 1.
        return maxf(u.hp - 1, 0);
    }
    public bool stand_ready(SimUnit u)
    {
        if (u.stand_tick < 0) return true;
        // While waves run the stand is ready once per wave, keyed by the next wave number.
        if (_songs_on()) return u.stand_song != _song_key();
        return w.tick - u.stand_tick >= _stand_recharge;
    }
    public bool _songs_on() => w.winter != null && w.winter.enabled && w.winter.waves.Count > 0;
    public long _song_key() => _songs_on() ? w.winter.next_wave : -1;

    /// A veteran ability going off — sent to the unit's team and to the other team involved.
    public void _vet_event(string kind, SimUnit u, long other_team, long n)
    {
        var ev = new GdDict
        {
            { "t", kind }, { "s", u.id }, { "x", snappedf(u.pos.x, 0.1) }, { "y", snappedf(u.pos.y, 0.1) },
            { "f", snappedf(u.facing, 0.01) }, { "n", n }
        };
        w.emit_team(u.team, ev);
        if (other_team >= 0 && other_team != u.team) w.emit_team(other_team, ev);
    }

    // ===== vet aura + heal =====

    /// A unit at or above [aura_rank] inspires its living teammates within [aura_r] until `until`.
    public void _aura(SimUnit u, long until)
    {
        _vtmp.Clear();
        w.unit_hash.query(u.pos, _aura_r, _vtmp);
        double r2 = _aura_r * _aura_r;
        for (int i = 0; i < _vtmp.Count; i++)
        {
            var o = _vtmp[i] as SimUnit;
            if (o != null && o != u && o.alive && o.team == u.team &&
                o.pos.distance_squared_to(u.pos) <= r2 && o.vet_aura_until < until)
                o.vet_aura_until = until;
        }
    }

    public void _vet_heal(SimUnit u)
    {
        if (u.hp >= u.max_hp || u.attrition) return;
        if (w.tick - maxi(u.last_hit_tick, u.vet_fight_tick) < _heal_calm) return;
        u.hp = minf(u.max_hp, u.hp + u.max_hp * _heal_frac * _morale_every * w.dt);
    }

    // ===== wave XP =====
    /// When a new wave begins, every living soldier that fought since the previous one gains
    /// [song_xp].
    public void _song_check()
    {
        if (_song_xp <= 0 || !_songs_on()) return;
        long nw = w.winter.next_wave;
        if (nw == _song_seen) return;
        // The first wave seen only records the baseline, giving no XP.
        if (nw > _song_seen && _song_seen > 0)
        {
            for (int i = 0; i < w.units.Count; i++)
            {
                var fu = w.units[i];
                if (!fu.alive || fu.owner >= w.players.Count || !is_soldier(fu)) continue;
                // Only units hit or fighting since the previous wave began earn the wave XP.
                if (maxi(fu.last_hit_tick, fu.vet_fight_tick) < _song_tick) continue;
                gain_xp(fu, _song_xp);
            }
        }
        _song_seen = nw; _song_tick = w.tick;
    }

    public void _vet_hash(List<double> f)
    {
        f.append(_song_seen); f.append(_song_tick);
        for (int i = 0; i < w.units.Count; i++)
        {
            var u = w.units[i];
            if (!u.alive || (u.rank <= 0 && u.vet_aura_until <= w.tick && u.invuln_until <= w.tick)) continue;
            // id×8+rank packs both into one value for ranks up to 7.
            f.append(u.id * 8 + u.rank); f.append(u.max_hp); f.append(u.vet_aura_until + (u.vet_quick ? 0.5 : 0)); f.append(u.stand_tick * 1000.0 + u.stand_song);
            f.append(u.invuln_until);
        }
    }
}
