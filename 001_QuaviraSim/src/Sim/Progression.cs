/*
 * Tracks per-player level, XP and honour in a tick-driven match, and runs a summoning system that
 * spends honour to deploy catalogue units into lanes. Kills reach on_killed, which charges honour
 * to players whose unit died and splits XP and honour among nearby enemies and the killer; add_xp
 * then rescales the player unit's HP through _apply_hp. update() must run every tick: it caches
 * each player's unit id and reapplies HP, and once per tick_rate ticks it prunes finished summons,
 * rebuilds the banner aura and pushes changed state to each slot. The host interface supplies
 * units, kinds, lanes, home positions and deployment, and reports spawns back through on_spawned.
 */
using ait;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;

namespace Quavira.Sim.Sim;

public class Progression
{
    public sealed class PlayerProg
    {
        /// <summary>
        /// Player slot; used as the index into w.players, so it must be a valid index.
        /// </summary>
        public long slot;
        public long team;
        public long level = 1L;
        public double xp = 0.0;
        public double xp_total = 0.0;
        public double honour = 0.0;
        public double honour_earned = 0.0;
        public double honour_lost = 0.0;
        public long last_hits = 0L;
        public long summons_made = 0L;
        /// <summary>
        /// One entry per catalogue index holding the tick at which that summon is ready again;
        /// sized in add_player.
        /// </summary>
        public System.Collections.Generic.List<long> cd = [];
        /// <summary>
        /// Id of the unit that applied_mult was last applied to, so a new unit restarts from a
        /// multiplier of 1.
        /// </summary>
        public long applied_id = 0L;
        public double applied_mult = 1.0;
        /// <summary>
        /// Signature of the last state sent; -1 makes the next _send_state resend.
        /// </summary>
        public long sent_sig = -1L;
        /// <summary>
        /// Unit id cached by update(), so is_player_unit can still match this unit.
        /// </summary>
        public long unit_id = 0L;
    }

    public sealed class Summon
    {
        public long id;
        public long slot;
        public long team;
        public long type;
        public string key = akl.f();
        public long lane;
        public long n;
        /// <summary>
        /// Units deployed but not yet reported by on_spawned; counts toward lane and team caps.
        /// </summary>
        public long pending;
        public bool banner = false;
        public System.Collections.Generic.List<long> units = [];
        /// <summary>
        /// Catalogue entry this summon came from; on_spawned reads its HP and damage multipliers.
        /// </summary>
        public GdDict entry = new GdDict();
    }

    public SimWorld w;
    public IProgressionHost host;
    public GdDict cfg = new GdDict();
    public System.Collections.Generic.List<PlayerProg> players = [];
    public System.Collections.Generic.List<GdDict> catalogue = [];
    public System.Collections.Generic.List<Summon> summons = [];
    public long next_summon_id = 1L;
    /// <summary>
    /// Maps a spawned unit id to its summon id; on_killed uses it to scale down awards for summoned
    /// units.
    /// </summary>
    public System.Collections.Generic.Dictionary<long, long> summon_of_unit = [];
    /// <summary>
    /// Ids of units inside a banner radius, rebuilt once per tick_rate ticks and read by
    /// damage_mult.
    /// </summary>
    public System.Collections.Generic.HashSet<long> aura = [];

    // ctor
    public Progression(SimWorld world, IProgressionHost h, GdDict config)
    {
        // _setup_catalogue runs here, before any add_player, because add_player sizes each cd list
        // from catalogue.Count.
        w = world; host = h; cfg = config; _setup_catalogue();
    }
    /// <summary>
    /// Starts from a duplicate(true) of one rules section. Each override key whose base value and
    /// override value are both dicts merges key by key, one level deep. Any other override key
    /// replaces the base value outright.
    /// </summary>
    public static GdDict config(GameData data, GdDict mode_override)
    {
        GdDict cfg = G.Dn(data.rules.get(akl.eg(), GdDict.Empty)).duplicate(true);
        if (mode_override == null) return cfg;
        foreach (object k in mode_override.keys())
        {
            GdDict base0 = cfg.get(k, null) as GdDict;
            if (base0 != null && mode_override[k] is GdDict o) foreach (object ok in o.keys()) base0[ok] = o[ok];
            else cfg[k] = mode_override[k];
        }
        return cfg;
    }
    public double _f(GdDict d, string k, double dflt) { return G.F(d.get(k, dflt)); }
    public GdDict sec(string k) { return G.Dn(cfg.get(k, GdDict.Empty)); }
    public long ticks(double s) { return G.maxi(G.I(s * w.tick_rate), 1L); }
    /// <summary>
    /// Elapsed match minutes, e.g. tick 5400 at tick_rate 30 gives 5400 / 1800 = 3.0.
    /// </summary>
    public double minute() { return (double)w.tick / (double)(w.tick_rate * 60L); }

    // ---- players ------------------------------------------------------------
    public PlayerProg add_player(long slot)
    {
        // Starting honour comes from config; w.players[slot] must exist.
        PlayerProg pp = new PlayerProg() { slot = slot, team = w.players[(int)slot].team, honour = _f(sec(akl.ee()), akl.eH(), 0.0) };
        for (int i = 0; i < catalogue.Count; i++) pp.cd.append(0L);
        players.append(pp);
        return pp;
    }
    /// <summary>
    /// Linear scan that returns null for an unknown slot; callers check before use.
    /// </summary>
    public PlayerProg of(long slot)
    { for (int i = 0; i < players.Count; i++) if (players[i].slot == slot) return players[i]; return null; }
    /// <summary>
    /// Matches either the unit id cached in update() or the host's current unit for the slot.
    /// </summary>
    public bool is_player_unit(PlayerProg pp, SimEntity e)
    { if (e.id == pp.unit_id && pp.unit_id != 0L) return true; var u = host.prog_unit(pp.slot); return u != null && u.id == e.id; }

    // ---- the level curve ------------------------------------------------
    public GdDict lcfg() { return sec(akl.Ez()); }
    public long max_level() { return G.maxi(G.I(lcfg().get(akl.cj(), 15L)), 1L); }
    /// <summary>
    /// Compounds the base cost once per level above 1. With the fallbacks 120 and 1.18, level 3
    /// gives 120 × 1.18 × 1.18 = 167.088 before the G.maxf call.
    /// </summary>
    public double xp_to_next(long level)
    {
        GdDict l = lcfg();
        double v = _f(l, akl.eA(), 120.0), g = _f(l, akl.ea(), 1.18);
        for (long i = 1L; i < level; i++) v *= g;
        return G.maxf(v, 1.0);
    }
    /// <summary>
    /// Linear bonus per level above 1, e.g. 4% per level at level 5 gives 1 + 0.04 × 4 = 1.16.
    /// </summary>
    public double level_damage_mult(long level) { return 1.0 + _f(lcfg(), akl.eB(), 4.0) * 0.01 * (level - 1L); }
    public double level_hp_mult(long level) { return 1.0 + _f(lcfg(), akl.eb(), 5.0) * 0.01 * (level - 1L); }
    public double respawn_extra_s(long slot)
    { PlayerProg pp = of(slot); return pp == null ? 0.0 : _f(lcfg(), akl.eC(), 0.0) * (pp.level - 1L); }
    public long level_of(long slot) { PlayerProg pp = of(slot); return pp == null ? 1L : pp.level; }

    /// <summary>
    /// xp_total grows even at max level, but xp only below it. Leftover XP carries across several
    /// levels: with the fallbacks, adding 300 at level 1 reaches level 2 with 180, then level 3
    /// with 38.4.
    /// </summary>
    public void add_xp(PlayerProg pp, double v)
    {
        if (v <= 0.0) return;
        pp.xp_total += v;
        if (pp.level >= max_level()) return;
        pp.xp += v;
        long start = pp.level;
        while (pp.level < max_level() && pp.xp >= xp_to_next(pp.level)) { pp.xp -= xp_to_next(pp.level); pp.level += 1L; }
        // XP is zeroed at the cap so it does not grow there.
        if (pp.level >= max_level()) pp.xp = 0.0;
        if (pp.level != start)
        {
            _apply_hp(pp);
            w.emit_team(pp.team, new GdDict { { akl.cX(), akl.ec() }, { akl.bP(), pp.slot }, { akl.eD(), pp.level }, { akl.ed(), G.roundi((level_damage_mult(pp.level) - 1.0) * 100.0) }, { akl.eE(), G.roundi((level_hp_mult(pp.level) - 1.0) * 100.0) } });
            // Forces the next _send_state to resend even if the signature matches.
            pp.sent_sig = -1L;
        }
    }

    /// <summary>
    /// Only for hosts that apply real HP; otherwise damage_mult divides incoming damage instead.
    /// Scaling by want / applied_mult keeps repeated calls from compounding. Going from 1.05 to
    /// 1.10 multiplies max_hp by about 1.0476, and hp scales by the same factor.
    /// </summary>
    public void _apply_hp(PlayerProg pp)
    {
        if (!host.prog_hp_real(pp.slot)) return;
        SimUnit u = host.prog_unit(pp.slot);
        if (u == null || !u.alive) return;
        // A new unit for the slot has none of the bonus yet, so the base resets to 1.
        if (u.id != pp.applied_id) { pp.applied_id = u.id; pp.applied_mult = 1.0; }
        double want = level_hp_mult(pp.level);
        if (want == pp.applied_mult) return;
        double k = want / pp.applied_mult;
        u.max_hp *= k; u.hp = G.minf(u.hp * k, u.max_hp);
        pp.applied_mult = want;
    }

    // ---- honour -------------------------------------------------------
    public void add_honour(PlayerProg pp, double v)
    {
        if (v <= 0.0) return;
        double before = pp.honour;
        // honour_earned counts only what was actually added after the cap, not v.
        pp.honour = G.minf(pp.honour + v, _f(sec(akl.ee()), akl.cj(), 99999.0));
        pp.honour_earned += pp.honour - before;
    }
    /// <summary>
    /// Loss is a fraction of current honour (fallback 0.1), combined with a flat amount and the
    /// current honour through G.maxf and G.minf. For example, 200 honour at 0.1 gives 20.
    /// </summary>
    public void _death_loss(PlayerProg pp)
    {
        GdDict d = sec(akl.ee());
        double loss = G.minf(G.maxf(pp.honour * _f(d, akl.eF(), 0.1), _f(d, akl.ef(), 0.0)), pp.honour);
        // Nothing is emitted when the loss is zero.
        if (loss <= 0.0) return;
        pp.honour -= loss; pp.honour_lost += loss;
        w.emit_slot(pp.slot, new GdDict { { akl.cX(), akl.eG() }, { akl.bR(), G.roundi(loss) } });
    }
    public double honour_of(long slot) { PlayerProg pp = of(slot); return pp == null ? 0.0 : pp.honour; }

    // ---- the killed -> XP/honour hook -----------------------------------
    public void update()
    {
        for (int i = 0; i < players.Count; i++)
        {
            SimUnit u = host.prog_unit(players[i].slot);
            if (u != null) players[i].unit_id = u.id;
            _apply_hp(players[i]);
        }
        // Summon pruning, aura and state sends run only on ticks that are multiples of tick_rate.
        if (w.tick % w.tick_rate == 0L)
        {
            _update_summons();
            for (int i = 0; i < players.Count; i++) _send_state(players[i]);
        }
    }
    /// <summary>
    /// Combines the attacker owner's level bonus with the banner aura. When the target is a player
    /// unit on a host without real HP, damage is divided by that player's HP multiplier, which
    /// stands in for the extra max_hp _apply_hp would give.
    /// </summary>
    public double damage_mult(long src_owner, long attacker_id, SimEntity target)
    {
        double m = 1.0;
        PlayerProg pp = of(src_owner);
        if (pp != null) m *= level_damage_mult(pp.level);
        if (target.owner >= 0L && target.owner < w.players.Count)
        {
            PlayerProg t = of(target.owner);
            if (t != null && !host.prog_hp_real(t.slot))
            { var u = host.prog_unit(t.slot); if (u != null && u.id == target.id) m /= level_hp_mult(t.level); }
        }
        if (attacker_id != 0L && aura.Count > 0 && aura.Contains(attacker_id))
            m *= _f(sec(akl.eh()), akl.eI(), 1.15);
        return m;
    }

    /// <summary>
    /// Death loss runs for every player whose unit this is, before the owner range check, so a
    /// player loses honour even when the award is skipped.
    /// </summary>
    public void on_killed(SimEntity e, long killer_owner, long attacker_id)
    {
        if (players.Count == 0) return;
        int i = 0;
        while (i < players.Count)
        {
            var pp = players[i];
            if (is_player_unit(pp, e)) _death_loss(pp);
            i += 1;
        }
        if (e.owner < 0L || e.owner >= w.players.Count) return;
        string kind = kind_of(e);
        // The award is looked up by the string from kind_of; an unlisted kind gives an empty dict
        // and so zero XP and honour.
        GdDict award = G.Dn(sec(akl.ei()).get(kind, GdDict.Empty));
        double xp = _f(award, akl.eJ(), 0.0), honour = _f(award, akl.ee(), 0.0);
        // Units from a summon give a reduced award, with a fallback scale of 0.25.
        if (summon_of_unit.ContainsKey(e.id)) { double sc = _f(sec(akl.eh()), akl.ej(), 0.25); xp *= sc; honour *= sc; }
        if (xp <= 0.0 && honour <= 0.0) return;
        long dead_team = w.players[(int)e.owner].team;
        double r = _f(cfg, akl.eK(), 30.0), r2 = r * r;
        System.Collections.Generic.List<PlayerProg> live = [];
        int l = 0;
        while (l < players.Count)
        {
            var pp = players[l];
            if (pp.team != dead_team && !w.players[(int)pp.slot].defeated)
            {
                SimUnit u = host.prog_unit(pp.slot);
                // Players on the victim's team or already defeated get nothing. Others share if
                // they are the killer or have a living unit within radius r.
                if (pp.slot == killer_owner || (u != null && u.alive && u.pos.distance_squared_to(e.pos) <= r2)) live.append(pp);
            }
            l += 1;
        }
        if (live.Count > 0)
        {
            // The shared pool is split evenly. For example, 100 XP at 0.6 with 2 sharers gives 30
            // each.
            double xp_each = xp * _f(cfg, akl.ek(), 0.6) / live.Count;
            double honour_each = honour * _f(cfg, akl.eL(), 0.4) / live.Count;
            int j2 = 0;
            while (j2 < live.Count) { add_xp(live[j2], xp_each); add_honour(live[j2], honour_each * _defence_mult(live[j2], e.pos)); j2 += 1; }
        }
        // The killer also gets its own bonus on top of any share. In the example above, that is 30
        // + 100 × 1.0 = 130 XP.
        PlayerProg killer = of(killer_owner);
        if (killer != null && killer.team != dead_team)
        {
            killer.last_hits += 1L;
            add_xp(killer, xp * _f(cfg, akl.el(), 1.0));
            add_honour(killer, honour * _f(cfg, akl.eM(), 1.0) * _defence_mult(killer, e.pos));
        }
    }

    /// <summary>
    /// Every known slot in the list gets the same fixed award with no sharing; unknown slots are
    /// skipped.
    /// </summary>
    public void on_call_answered(System.Collections.Generic.List<long> slots)
    {
        GdDict award = G.Dn(sec(akl.ei()).get(akl.em(), GdDict.Empty));
        int i = 0;
        while (i < slots.Count) { PlayerProg pp = of(slots[i]); if (pp == null) { i += 1; continue; } add_xp(pp, _f(award, akl.eJ(), 0.0)); add_honour(pp, _f(award, akl.ee(), 0.0)); i += 1; }
    }

    /// <summary>
    /// The host's answer wins unless it returns akl.f(). Buildings are then checked in a fixed
    /// order of flag, gate and class. Player units are split by hero status, and anything else gets
    /// a default kind. The result keys the award table used by on_killed.
    /// </summary>
    public string kind_of(SimEntity e)
    {
        string k = host.prog_kind(e);
        if (k != akl.f()) return k;
        SimBuilding b = e as SimBuilding;
        if (b != null)
        {
            if (G.B(b.def.get(akl.Ct(), false))) return akl.Ct();
            if (b.is_gate) return akl.BL();
            if (b.def.has(akl.ax()) || b.classes.has(akl.Bl())) return akl.Bl();
            return akl.eN();
        }
        for (int i = 0; i < players.Count; i++) if (is_player_unit(players[i], e)) return w.versus.heroes.is_hero(e) ? akl.Er() : akl.ES();
        return akl.en();
    }

    /// <summary>
    /// Returns the configured bonus (fallback 1.5) when the spot is within the radius of the
    /// player's home (fallback 45), and 1.0 when the host reports Vec2.INF as home.
    /// </summary>
    public double _defence_mult(PlayerProg pp, Vec2 at)
    {
        GdDict d = sec(akl.eO());
        Vec2 hb = host.prog_home(pp.slot);
        if (hb == Vec2.INF) return 1.0;
        double r = _f(d, akl.eo(), 45.0);
        return hb.distance_squared_to(at) <= r * r ? _f(d, akl.eP(), 1.5) : 1.0;
    }

    // ---- networking ------------------------------------------------------
    public void _send_state(PlayerProg pp)
    {
        // Mixes level, xp, honour, active summons, each cost and each cooldown into one number;
        // the message is emitted only when this number differs from sent_sig.
        GdArray costs = new GdArray(); long sig = pp.level * 1000003L + G.floori(pp.xp) * 31L + G.floori(pp.honour) * 7919L + active_count(pp.slot) * 13L;
        for (int i = 0; i < catalogue.Count; i++)
        {
            long c = cost_of(i); costs.append(c);
            sig = sig * 31L + c + pp.cd[i] * 17L;
        }
        if (sig == pp.sent_sig) return;
        pp.sent_sig = sig; w.emit_slot(pp.slot, state_msg(pp, costs));
    }
    /// <summary>
    /// Callers may pass costs already computed, as _send_state does, to avoid a second pass.
    /// </summary>
    public GdDict state_msg(PlayerProg pp, GdArray costs = null)
    {
        if (costs == null) { costs = new GdArray(); for (int i = 0; i < catalogue.Count; i++) costs.append(cost_of(i)); }
        GdArray cds = new GdArray(); for (int i = 0; i < pp.cd.Count; i++) cds.append(pp.cd[i]);
        return new GdDict { { akl.cX(), akl.ep() }, { akl.eD(), pp.level }, { akl.cj(), max_level() }, { akl.eJ(), G.floori(pp.xp) }, { akl.eQ(), G.roundi(xp_to_next(pp.level)) }, { akl.eq(), G.floori(pp.honour) }, { akl.dB(), active_count(pp.slot) }, { akl.eR(), G.I(sec(akl.eh()).get(akl.er(), 2L)) }, { akl.ed(), G.roundi((level_damage_mult(pp.level) - 1.0) * 100.0) }, { akl.eE(), G.roundi((level_hp_mult(pp.level) - 1.0) * 100.0) }, { akl.dC(), costs }, { akl.eS(), cds }, { akl.es(), host.prog_lanes(pp.slot) } };
    }
    /// <summary>
    /// An unknown slot gets an empty dict.
    /// </summary>
    public GdDict result_of(long slot)
    {
        PlayerProg pp = of(slot);
        if (pp == null) return new GdDict();
        return new GdDict { { akl.eT(), pp.level }, { akl.eJ(), G.roundi(pp.xp_total) }, { akl.ee(), G.roundi(pp.honour_earned) }, { akl.et(), G.roundi(pp.honour_lost) }, { akl.eU(), pp.last_hits }, { akl.eh(), pp.summons_made } };
    }
    /// <summary>
    /// Appends a fixed marker and then fields in list order, so players and summons must keep the
    /// same order across compared runs.
    /// </summary>
    public void hash_into(System.Collections.Generic.List<double> f)
    {
        f.append(-11.0);
        for (int i = 0; i < players.Count; i++) { PlayerProg p = players[i]; f.append(p.slot); f.append(p.level); f.append(p.xp); f.append(p.honour); f.append(p.last_hits); f.append(p.summons_made); for (int j = 0; j < p.cd.Count; j++) f.append(p.cd[j]); }
        f.append(next_summon_id);
        for (int i = 0; i < summons.Count; i++) { Summon s = summons[i]; f.append(s.id); f.append(s.pending); f.append(s.units.Count); }
        f.append(aura.Count);
    }

    // ---- summoning ------------------------------------------------------
    public GdDict scfg() { return sec(akl.eh()); }

    public void _setup_catalogue()
    {
        // Catalogue entries keep their order; that index is what cd, cost_of and Summon.type use.
        GdArray cat = G.An(scfg().get(akl.eu(), GdArray.Empty));
        for (int i = 0; i < cat.Count; i++) catalogue.append(G.D(cat[i]));
    }
    /// <summary>
    /// Returns -1 for an unknown key; can_summon rejects that index first.
    /// </summary>
    public long index_of(string key)
    { for (int i = 0; i < catalogue.Count; i++) if (G.S(catalogue[i].get(akl.bQ(), akl.f())) == key) return i; return -1L; }
    /// <summary>
    /// Cost grows with match time. For example, a base of 50 with growth 0.1 at minute 10 gives 50
    /// × 2 = 100 before G.roundi.
    /// </summary>
    public long cost_of(long i)
    {
        GdDict d = catalogue[(int)i];
        return G.roundi(_f(d, akl.bd(), 50.0) * (1.0 + _f(d, akl.eV(), 0.0) * minute()));
    }
    /// <summary>
    /// Sums the per-type counts in the entry's unit dict.
    /// </summary>
    public long unit_count(GdDict entry)
    {
        long n = 0L;
        GdDict c = G.Dn(entry.get(akl.aS(), GdDict.Empty));
        foreach (object k in c.keys()) n += G.maxi(G.I(c[k]), 0L);
        return n;
    }
    public long active_count(long slot)
    { long n = 0L; for (int i = 0; i < summons.Count; i++) if (summons[i].slot == slot) n += 1L; return n; }
    /// <summary>
    /// A negative lane counts all lanes. Pending units count along with living ones, so caps hold
    /// before spawns arrive.
    /// </summary>
    public long summoned_units(long team, long lane = -1L)
    {
        long n = 0L; int i = 0;
        while (i < summons.Count)
        {
            Summon s = summons[i];
            if (s.team == team && (lane < 0L || s.lane == lane))
                n += s.pending + _alive(s);
            i += 1;
        }
        return n;
    }
    public long _alive(Summon s)
    {
        long n = 0L; int i = 0;
        while (i < s.units.Count) { SimUnit u = w.entities.get(s.units[i], null) as SimUnit; if (u != null && u.alive) n += 1L; i += 1; }
        return n;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns its reason. A cooldown check runs
    /// before the lane check, and honour is checked last. Only when all checks pass does it return
    /// akl.f().
    /// </summary>
    public string can_summon(PlayerProg pp, long i, long lane)
    {
        if (i < 0L || i >= catalogue.Count) return akl.ev();
        GdDict e = catalogue[(int)i]; GdDict s = scfg();
        if (minute() < _f(e, akl.eW(), 0.0)) return akl.ew();
        if (w.tick < pp.cd[(int)i]) return akl.eX();
        if (lane < 0L || lane >= host.prog_lanes(pp.slot)) return akl.ex();
        if (!(active_count(pp.slot) < G.I(s.get(akl.er(), 2L)))) return akl.eY();
        long n = unit_count(e);
        if (summoned_units(pp.team, lane) + n > G.I(s.get(akl.ey(), 24L))) return akl.eZ();
        if (summoned_units(pp.team, -1L) + n > G.I(s.get(akl.ez(), 60L))) return akl.FA();
        if (host.prog_room(pp.slot) < n) return akl.Fa();
        if (pp.honour < cost_of(i)) return akl.FB();
        return akl.f();
    }

    /// <summary>
    /// Nothing is charged and the id is not advanced unless both can_summon and host.prog_deploy
    /// return akl.f(). The host receives s.id, equal to next_summon_id, before the increment;
    /// on_spawned later looks summons up by that id.
    /// </summary>
    public string summon(SimPlayer p, string key, long lane)
    {
        PlayerProg pp = of(p.slot);
        if (pp == null) return akl.Fb();
        long i = index_of(key);
        string why = can_summon(pp, i, lane);
        if (why != akl.f()) return why;
        GdDict e = catalogue[(int)i];
        Summon s = new Summon() { id = next_summon_id, slot = pp.slot, team = pp.team, type = i, key = key, lane = lane, n = unit_count(e), banner = G.B(e.get(akl.FC(), false)), entry = e };
        s.pending = s.n;
        why = host.prog_deploy(s);
        if (why != akl.f()) return why;
        long cost = cost_of(i);
        next_summon_id += 1L;
        // Cooldown is stored as the absolute tick when the summon becomes available again.
        pp.honour -= cost; pp.cd[(int)i] = w.tick + ticks(_f(e, akl.Fc(), 30.0)); pp.summons_made += 1L; pp.sent_sig = -1L;
        summons.append(s);
        w.emit_team(pp.team, new GdDict { { akl.cX(), akl.FD() }, { akl.bP(), pp.slot }, { akl.F(), s.id }, { akl.Fd(), key }, { akl.FE(), lane }, { akl.af(), s.n }, { akl.bd(), cost } });
        return akl.f();
    }

    public Summon summon_by_id(long id)
    { for (int i = 0; i < summons.Count; i++) if (summons[i].id == id) return summons[i]; return null; }

    /// <summary>
    /// pending drops even when u is null, so a failed spawn still lets _update_summons remove the
    /// summon.
    /// </summary>
    public void on_spawned(long id, SimUnit u)
    {
        Summon s = summon_by_id(id);
        if (s == null) return;
        s.pending = G.maxi(s.pending - 1L, 0L);
        if (u == null) return;
        s.units.append(u.id);
        summon_of_unit[u.id] = s.id;
        double hpm = _f(s.entry, akl.Fe(), 1.0), dm = _f(s.entry, akl.Bd(), 1.0);
        // An HP multiplier also refills hp to the new max.
        if (hpm != 1.0) { u.max_hp *= hpm; u.hp = u.max_hp; }
        // The multiplier is written into a duplicate(true) of u.attack rather than into the dict
        // the unit held.
        if (dm != 1.0) { u.attack = u.attack.duplicate(true); u.attack[akl.be()] = G.F(u.attack.get(akl.be(), 0.0)) * dm; }
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip entries. A summon is removed once nothing is
    /// pending and no unit is alive, and its unit ids leave summon_of_unit.
    /// </summary>
    public void _update_summons()
    {
        int i = summons.Count - 1;
        while (i >= 0)
        {
            Summon s = summons[i];
            if (s.pending <= 0L && _alive(s) <= 0L)
            {
                for (int k = 0; k < s.units.Count; k++) summon_of_unit.Remove(s.units[k]);
                summons.RemoveAt(i);
                PlayerProg pp = of(s.slot); if (pp != null) pp.sent_sig = -1L;
            }
            i -= 1;
        }
        // The aura is rebuilt from scratch. Every living unit of the summon's team within the
        // banner radius (fallback 12) of any living banner unit is added, including the banner
        // units themselves.
        aura.Clear();
        double r = _f(scfg(), akl.FF(), 12.0), r2 = r * r;
        int j = 0;
        while (j < summons.Count)
        {
            Summon s = summons[j]; if (!s.banner) { j += 1; continue; }
            int k = 0;
            while (k < s.units.Count)
            {
                SimUnit u = w.entities.get(s.units[k], null) as SimUnit;
                if (u == null || !u.alive) { k += 1; continue; }
                for (int t = 0; t < w.units.Count; t++)
                { SimUnit v = w.units[t]; if (v.alive && v.team == s.team && v.pos.distance_squared_to(u.pos) <= r2) aura.Add(v.id); }
                k += 1;
            }
            j += 1;
        }
    }
}
