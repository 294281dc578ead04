// SimAir — the air arm: wave choirs, swarms, falcons, bells and player flyers with their duels.
namespace Quavira.Sim.Sim;
using System;
using Quavira.Sim.Godot;

public partial class SimAir
{
    /// <summary>
    /// Makes an owner-254 unit at the spawn cell's centre and fills its pos, goal, sector, facing
    /// and HP. Stored memory for the same sector and key can lower its starting HP. It begins in
    /// flight phase 7 with a phase timer from the def (default 15), and a public event reports its
    /// spot and HP fraction snapped to 0.01.
    /// </summary>
    public SimUnit spawn_choir(string key, GdDict sp) {
        GdDict d = G.D(this.w.data.units[key]);
        // A spawn entry without this key gets pitch -1, which moves the unit up by one offset and
        // selects the facing of π/2 below.
        long pitch = G.I(sp.get(ait.akl.bl(), -1L));
        Vec2 size = this.w.map.world_size();
        // The vertical shift is pitch times the def's offset (default 40). For example, a cell
        // centre at y 50 with pitch -1 gives y 10.
        Vec2 at = this.w.map.cell_center(((Vec2i)sp[ait.akl.bM()])) + new Vec2(0, pitch * G.F(G.Dn(d.get(ait.akl.gC(), GdDict.Empty)).get(ait.akl.hM(), 40.0)));
        // The spot is kept at least 2 units inside every map edge, so a large offset near the
        // border cannot place the unit off the map.
        at = new Vec2(G.clampf(at.x, 2, size.x - 2), G.clampf(at.y, 2, size.y - 2));
        SimUnit u = this.w.spawn_unit(254, key, at);
        u.pos = at;
        u.prev_pos = at;
        // With pos, prev_pos and goal all at the spawn point, the unit starts with nothing to
        // travel toward.
        u.goal = at;
        u.winter_sector = G.I(sp[ait.akl.bV()]);
        u.facing = pitch < 0 ? Math.PI / 2d : -Math.PI / 2d;
        // Full HP is the def value scaled by hp_mult and pop_scale, then rounded. For example, 100
        // × 1.5 × 1.2 gives 180.
        double hp = G.roundf(G.F(d[ait.akl.bC()]) * this.hp_mult * this.pop_scale);
        u.max_hp = hp;
        u.hp = hp;
        string mem_key = G.fmt(ait.akl.hj(), new object[] { u.winter_sector, key });
        if (this.memory.has(mem_key)) {
            // The stored fraction plus a def bonus (default 0.3) scales full HP, and the result is
            // capped at full. For example, a stored 0.5 with full HP 200 gives min(200, 0.8 × 200)
            // = 160.
            u.hp = G.minf(hp, (G.F(this.memory[mem_key]) + _fl(u, ait.akl.hm(), 0.3)) * hp);
            // Removing the entry means the stored HP fraction affects only the next spawn for this
            // sector and key.
            this.memory.erase(mem_key);
        }
        // This spawn point is kept in the air dictionary, and _swarm_target falls back to it when
        // no keep is available.
        u.air[ait.akl.gS()] = at;
        u.flight_phase = 7;
        u.phase_t = _fl(u, ait.akl.hN(), 15.0);
        this.w.emit_public(new GdDict { [ait.akl.cX()] = ait.akl.hn(), [ait.akl.F()] = u.id, [ait.akl.bV()] = u.winter_sector, [ait.akl.bQ()] = key, [ait.akl.bx()] = at.x, [ait.akl.gn()] = at.y, [ait.akl.bC()] = G.snappedf(u.hp / u.max_hp, 0.01) });
        return u;
    }
    /// <summary>
    /// Counts live owner-254 air units whose def has the same section that _think_swarm reads its
    /// settings from. Only air_units is scanned.
    /// </summary>
    public long swarms_alive() {
        long n = 0;
        for (int i = 0; i < this.air_units.Count; i++) {
            SimUnit u = this.air_units[i];
            if (u.alive && u.owner == 254 && u.def.has(ait.akl.gp())) {
                n++;
            }
        }
        return n;
    }
    /// <summary>
    /// Places a new swarm beside a base point. The x offset is (n % 3 - 1) × 6, where n is the
    /// number of live swarms, so successive swarms cycle through x offsets of -6, 0 and +6. For
    /// example, n = 4 gives 0. The y offset is side times the def offset (default 28), and the
    /// result is clamped 2 units inside the map.
    /// </summary>
    public SimUnit spawn_swarm(string key, Vec2 @base, double side, long sector) {
        GdDict d = G.D(this.w.data.units[key]);
        Vec2 size = this.w.map.world_size();
        long n = this.swarms_alive();
        Vec2 p = @base + new Vec2(G.F(n % 3 - 1) * 6.0, side * G.F(G.Dn(d.get(ait.akl.gC(), GdDict.Empty)).get(ait.akl.hM(), 28.0)));
        p = new Vec2(G.clampf(p.x, 2, size.x - 2), G.clampf(p.y, 2, size.y - 2));
        SimUnit u = this.w.spawn_unit(254, key, p);
        u.pos = p;
        u.prev_pos = p;
        u.goal = p;
        u.winter_sector = sector;
        u.facing = side < 0 ? Math.PI / 2d : -Math.PI / 2d;
        u.air[ait.akl.gS()] = p;
        // The expiry tick is the current tick plus a def duration (default 110) scaled by
        // tick_rate; _think_swarm compares the tick against it. For example, at a tick_rate of 20
        // the default adds 2200 ticks.
        u.air[ait.akl.gs()] = this.w.tick + G.I(_fl(u, ait.akl.gT(), 110.0) * this.w.tick_rate);
        this.w.emit_public(new GdDict { [ait.akl.cX()] = ait.akl.hO(), [ait.akl.F()] = u.id, [ait.akl.bV()] = sector, [ait.akl.bQ()] = key, [ait.akl.bx()] = p.x, [ait.akl.gn()] = p.y });
        return u;
    }
    /// <summary>
    /// Runs the swarm's per-tick behaviour. After expiry the swarm only sets a flag and phase 6.
    /// Otherwise it retargets periodically, flies toward its aim, changes altitude, and strikes
    /// when the cooldown and range allow, taking loot through _peck_drop.
    /// </summary>
    public void _think_swarm(SimUnit u) {
        GdDict sw = G.Dn(u.def.get(ait.akl.gp(), new GdDict()));
        // When the expiry key is missing, the default of 1073741824 keeps this branch from firing
        // in practice.
        if (this.w.tick >= G.I(u.air.get(ait.akl.gs(), 1073741824L))) {
            u.air[ait.akl.gP()] = true;
            u.flight_phase = 6;
            return;
        }
        // Adding the id staggers retargeting so that swarms do not all search on the same tick.
        // For example, id 3 retargets on ticks 7, 17, 27 and so on, and a swarm with no aim yet
        // retargets at once.
        if ((this.w.tick + u.id) % 10 == 0 || !u.air.has(ait.akl.hC())) {
            this._swarm_target(u, sw);
        }
        Vec2 aim = ((Vec2)u.air.get(ait.akl.hC(), u.pos));
        SimUnit tgt = this.w.entities.get(G.I(u.air.get(ait.akl.hc(), 0L)), null) as SimUnit;
        // A target that has died, taken shelter or entered a garrison is dropped, and its stored
        // id is cleared so the next retarget starts fresh.
        if (tgt != null && (!tgt.alive || tgt.shelter_id != 0 || tgt.garrison_id != 0)) {
            tgt = null;
            u.air[ait.akl.hc()] = 0L;
        }
        if (tgt != null) {
            aim = tgt.pos;
        }
        u.activity = 1;
        // This flag is set when _swarm_target chose a lit building. In that case the swarm circles
        // it instead of closing in.
        if (G.B(u.air.get(ait.akl.ho(), false))) {
            Vec2 away = u.pos - aim;
            if (away.length_squared() < 1.0) {
                // This fallback avoids normalising a near-zero vector when the swarm sits on its
                // aim point.
                away = Vec2.RIGHT;
            }
            // The swarm aims at a spot 6 units from the building, rotated 0.7 rad from its current
            // bearing, so it keeps circling. It also climbs 2 units above its cruise height
            // (default 5).
            this._fly(u, aim + DetMath.rotated(away.normalized(), 0.7) * 6.0, this._speed(u), true);
            this._climb(u, _fl(u, ait.akl.gB(), 5.0) + 2.0);
            return;
        }
        this._fly(u, aim, this._speed(u), true);
        // The swarm descends to its fight height (default 2.2) only when it has a live target
        // within 8 units; otherwise it holds cruise height.
        bool fighting = tgt != null && u.pos.distance_to(aim) < 8.0;
        this._climb(u, fighting ? _fl(u, ait.akl.hP(), 2.2) : _fl(u, ait.akl.gB(), 5.0));
        // A strike needs the cooldown to have expired and the target's edge to be within attack
        // range (default 1.2) plus the swarm's radius.
        if (tgt != null && u.cooldown <= 0 && tgt.edge_distance(u.pos) <= G.F(u.attack.get(ait.akl.bE(), 1.2)) + u.radius) {
            u.cooldown = G.F(u.attack.get(ait.akl.gq(), 1.0));
            u.activity = 2;
            this.w.deal_damage(tgt, u.attack, u.bonus, u.owner, u.id);
            this._peck_drop(u, tgt, sw);
        }
    }
    /// <summary>
    /// Picks the swarm's aim in priority order. First is the nearest alive, lit building that has a
    /// repel section, within that building's own radius (default 60); choosing it sets the circling
    /// flag. Next is the best-scoring ground unit of a player inside the scare radius. Last is a
    /// keep from _fallback_keep, or else the swarm's stored spawn point.
    /// </summary>
    public void _swarm_target(SimUnit u, GdDict sw) {
        double bd = double.PositiveInfinity;
        SimBuilding b = null;
        for (int i = 0; i < this.w.buildings.Count; i++) {
            SimBuilding it = this.w.buildings[i];
            if (!it.alive || !it.lit || !it.def.has(ait.akl.hE())) {
                continue;
            }
            double d = it.pos.distance_to(u.pos);
            if (d > G.F(G.D(it.def[ait.akl.hE()]).get(ait.akl.he(), 60.0))) {
                continue;
            }
            // Equal distances go to the lower id, so the choice does not depend on list order.
            if (d < bd || (d == bd && it.id < b.id)) {
                b = it;
                bd = d;
            }
        }
        if (b != null) {
            u.air[ait.akl.hC()] = b.pos;
            u.air[ait.akl.hc()] = 0L;
            u.air[ait.akl.ho()] = true;
            return;
        }
        u.air[ait.akl.ho()] = false;
        double scared = G.F(sw.get(ait.akl.hd(), 70.0));
        SimUnit t = null;
        double tbest = double.NegativeInfinity;
        for (int j = 0; j < this.w.units.Count; j++) {
            SimUnit u2 = this.w.units[j];
            // Only units whose owner index is below the player count qualify, so owner-254 units
            // are never chosen. Air units and sheltered or garrisoned units are also skipped.
            if (!u2.alive || u2.owner >= (long)this.w.players.Count || u2.is_air || u2.shelter_id != 0 || u2.garrison_id != 0) {
                continue;
            }
            double d = u2.pos.distance_to(u.pos);
            if (d > scared) {
                continue;
            }
            // The score favours what the unit is doing, then subtracts distance. A unit with carry
            // starts at 400, a cart at 300, a worker at 200 and anything else at 100. For example,
            // a carrier 60 away scores 340 and beats a worker 10 away, which scores 190.
            double sc = 100.0;
            if (u2.carry > 0) {
                sc = 400.0;
            } else if (u2.is_cart) {
                sc = 300.0;
            } else if (u2.is_worker) {
                sc = 200.0;
            }
            sc -= d;
            if (sc > tbest || (sc == tbest && u2.id < t.id)) {
                t = u2;
                tbest = sc;
            }
        }
        if (t != null) {
            u.air[ait.akl.hC()] = t.pos;
            u.air[ait.akl.hc()] = t.id;
            return;
        }
        SimEntity keep = this._fallback_keep(u);
        // A target id of 0 tells _think_swarm to fly to this point without striking.
        u.air[ait.akl.hC()] = keep != null ? ((Vec2)keep.pos) : ((Vec2)u.air.get(ait.akl.gS(), u.pos));
        u.air[ait.akl.hc()] = 0L;
    }
    /// <summary>
    /// Makes the struck unit drop part of what it carries as loot. Nothing happens when the unit is
    /// dead, carries nothing, or carries the excluded resource. The key read at the end both
    /// throttles the owner's notice and gates cart drops.
    /// </summary>
    public void _peck_drop(SimUnit u, SimUnit t, GdDict sw) {
        if (!t.alive || t.carry <= 0 || t.carry_res == ait.akl.f()) {
            return;
        }
        double n;
        if (t.is_cart) {
            // Carts lose cargo only after the shared timer expires. Other carriers lose cargo on
            // every strike.
            if (this.w.tick < G.I(u.air.get(ait.akl.hp(), 0L))) {
                return;
            }
            // A cart drops the floor of carry times a def fraction (default 0.25). For example,
            // carry 30 drops 7.
            n = G.floorf(t.carry * G.F(sw.get(ait.akl.hQ(), 0.25)));
        } else {
            // A non-cart drops all its cargo. The 0.0001 keeps a value such as 4.9999999 from
            // flooring to 4.
            n = G.floorf(t.carry + 0.0001);
        }
        if (n <= 0) {
            return;
        }
        this.w.logistics.spawn_loot(t.carry_res, n, t.pos, t.owner);
        // Cargo is never left below zero. Once it reaches zero the loot-carry flag is cleared.
        t.carry = G.maxf(t.carry - n, 0);
        if (t.carry <= 0) {
            t.loot_carry = false;
        }
        // The owner's notice is sent only when the timer has expired. The timer is then reset to a
        // def interval (default 4) scaled by tick_rate.
        if (this.w.tick >= G.I(u.air.get(ait.akl.hp(), 0L))) {
            this.w.emit_slot(t.owner, new GdDict { [ait.akl.cX()] = ait.akl.hq(), [ait.akl.bx()] = t.pos.x, [ait.akl.gn()] = t.pos.y, [ait.akl.Et()] = t.carry_res, [ait.akl.af()] = G.I(n) });
        }
        u.air[ait.akl.hp()] = this.w.tick + G.I(G.F(sw.get(ait.akl.hR(), 4.0)) * this.w.tick_rate);
    }
    /// <summary>
    /// Lists upcoming waves that have the scheduled key. Each entry holds the wave index, the tick
    /// from at_tick, the key's value and the count from pick_sectors. In coop with a non-empty
    /// config, indices from the wave count up to SCHEDULE_SONGS are filled with waves from
    /// SimWinter.coop_wave. The list is empty when no wave qualifies.
    /// </summary>
    public GdArray schedule() {
        GdArray @out = new GdArray();
        long n = this.w.winter.waves.Count;
        for (long i = 0; i < n; i++) {
            GdDict wave = G.D(this.w.winter.waves[(int)(i)]);
            if (wave.has(ait.akl.hk())) {
                @out.append<object>(new GdDict { [ait.akl.Dp()] = i, [ait.akl.hr()] = this.w.winter.at_tick(G.F(wave[ait.akl.hS()])), [ait.akl.aS()] = wave[ait.akl.hk()], [ait.akl.y()] = (long)this.pick_sectors().Count });
            }
        }
        if (this.w.is_coop() && !this.w.winter.coop_cfg.is_empty()) {
            for (long c = n; c < SCHEDULE_SONGS; c++) {
                GdDict wave = SimWinter.coop_wave(this.w.winter.coop_cfg, this.w.coop_difficulty, this.w.players.Count, c, this.w.match_seed, this.w.coop_short_watch);
                if (wave.has(ait.akl.hk())) {
                    @out.append<object>(new GdDict { [ait.akl.Dp()] = c, [ait.akl.hr()] = this.w.winter.at_tick(G.F(wave[ait.akl.hS()])), [ait.akl.aS()] = wave[ait.akl.hk()], [ait.akl.y()] = (long)this.pick_sectors().Count });
                }
            }
        }
        return @out;
    }
    /// <summary>
    /// Runs the falcon each tick, with no attacking. Orders 2 and 3 become a move, and order 3
    /// first takes its live target's position as the goal. After arriving, the falcon circles its
    /// goal. When the circle timer expires, it flies home, and arriving there emits a notice to the
    /// owner.
    /// </summary>
    public void _think_falcon(SimUnit u) {
        GdDict fd = G.Dn(u.def.get(ait.akl.gC(), new GdDict()));
        this._climb(u, G.F(fd.get(ait.akl.gB(), 9.0)));
        if (u.order == 3 || u.order == 2) {
            SimEntity tgt = this.w.entities.get(u.target_id, null) as SimEntity;
            if (u.order == 3 && tgt != null && tgt.alive) {
                u.goal = tgt.pos;
            }
            u.order = 1;
            u.target_id = 0;
            u.auto_target = false;
        }
        double s = this._speed(u);
        if (u.order == 1) {
            if (u.pos.distance_to(u.goal) > 2.5) {
                u.activity = 1;
                this._fly(u, u.goal, s, true);
                return;
            }
            u.order = 0;
            u.air.erase(ait.akl.hs());
            // An arrival counts as the return flight only if the return flag is set and the goal
            // is within 0.5 of the recorded home. The default of -1000000 guarantees no match when
            // no home was recorded.
            bool done = G.B(u.air.get(ait.akl.hT(), false)) && u.goal.distance_to(((Vec2)u.air.get(ait.akl.ht(), new Vec2(-1000000, -1000000)))) < 0.5;
            u.air[ait.akl.hT()] = false;
            if (done) {
                this.w.emit_slot(u.owner, new GdDict { [ait.akl.cX()] = ait.akl.hU(), [ait.akl.F()] = u.id, [ait.akl.bx()] = u.pos.x, [ait.akl.gn()] = u.pos.y });
            }
            else if (!this.at_home(u)) {
                // A falcon that stops away from home starts the circle timer. At home the timer is
                // not started, so the falcon rests there.
                u.air[ait.akl.hs()] = this.w.tick + this.circle_ticks(u);
            }
        }
        else if (u.order != 0) {
            // Any other nonzero order is cleared, and the falcon holds its current spot.
            u.order = 0;
            u.goal = u.pos;
        }
        if (u.air.has(ait.akl.hs())) {
            if (this.w.tick >= G.I(u.air[ait.akl.hs()])) {
                u.air.erase(ait.akl.hs());
                u.air[ait.akl.hT()] = true;
                u.order = 1;
                u.goal = this.falcon_home(u);
                u.air[ait.akl.ht()] = u.goal;
                u.activity = 1;
                this._fly(u, u.goal, s, true);
                return;
            }
        }
        else if (!this.at_home(u)) {
            // This covers a falcon that became idle away from home without passing through the
            // arrival branch.
            u.air[ait.akl.hs()] = this.w.tick + this.circle_ticks(u);
        }
        u.activity = 0;
        double r = G.F(fd.get(ait.akl.hu(), 9.0));
        Vec2 away = u.pos - u.goal;
        if (away.length_squared() < 1.0) {
            away = DetMath.dir(u.facing);
        }
        // The falcon orbits its goal at the def radius (default 9), rotated 0.6 rad from its
        // bearing, at 0.75 of its speed.
        this._fly(u, u.goal + DetMath.rotated(away.normalized(), 0.6) * r, s * 0.75, true);
    }
    /// <summary>
    /// Converts circle time to ticks. The def base (default 60) is raised to the largest value
    /// among the owner's techs, then scaled by the owner's multiplier (default 1). For example, a
    /// base of 60, a tech value of 90 and a multiplier of 1.5 give 135 × tick_rate. Owners that are
    /// not players use the base only.
    /// </summary>
    public long circle_ticks(SimUnit u) {
        double base_ = G.F(G.Dn(u.def.get(ait.akl.gC(), GdDict.Empty)).get(ait.akl.hN(), 60.0));
        if (u.owner < (long)this.w.players.Count) {
            foreach (object tid in this.w.players[((int)(u.owner))].techs.keys()) {
                base_ = G.maxf(base_, G.F(G.Dn(this.w.data.techs.get(tid, GdDict.Empty)).get(ait.akl.hV(), 0.0)));
            }
            base_ *= G.F(G.D(this.w.players[((int)(u.owner))].defs[ait.akl.Bs()]).get(ait.akl.hv(), 1.0));
        }
        return G.I(base_ * this.w.tick_rate);
    }
    /// <summary>
    /// Home is the nearest alive, built building of the falcon's owner with the matching class,
    /// compared by squared distance; on equal distance the first in the list wins because the
    /// comparison is strict. Without one, home is the owner's live keep, and without that, the
    /// falcon's own position.
    /// </summary>
    public Vec2 falcon_home(SimUnit u) {
        Vec2 best = new Vec2(-1, -1);
        double bd = double.PositiveInfinity;
        for (int i = 0; i < this.w.buildings.Count; i++) {
            SimBuilding b = this.w.buildings[i];
            if (!b.alive || !b.built || b.owner != u.owner || !b.classes.has(ait.akl.hW())) {
                continue;
            }
            double d = b.pos.distance_squared_to(u.pos);
            if (d < bd) {
                best = b.pos;
                bd = d;
            }
        }
        if (bd < double.PositiveInfinity) {
            return best;
        }
        if (u.owner < (long)this.w.players.Count) {
            SimEntity keep = this.w.entities.get(this.w.players[((int)(u.owner))].keep_id, null) as SimEntity;
            if (keep != null && keep.alive) {
                return keep.pos;
            }
        }
        return u.pos;
    }
    /// <summary>
    /// Tests the goal, not the current position, against home, using the def radius (default 6).
    /// </summary>
    public bool at_home(SimUnit u) {
        return u.goal.distance_to(this.falcon_home(u)) <= G.F(G.Dn(u.def.get(ait.akl.gC(), GdDict.Empty)).get(ait.akl.hw(), 6.0));
    }
    /// <summary>
    /// Rings the bell for a slot. The call is ignored while the bell duration is zero or less,
    /// before the slot's cooldown tick, or when the slot's keep is dead. When the bell rings, it
    /// records the expiry and next-ready ticks and broadcasts the radius and expiry.
    /// </summary>
    public void on_bell(long slot) {
        if (this._bell_ticks <= 0 || this.w.tick < G.I(this._bell_ready.get(slot, 0L))) {
            return;
        }
        SimEntity keep = this.w.entities.get(this.w.players[((int)(slot))].keep_id, null) as SimEntity;
        if (keep == null || !keep.alive) {
            return;
        }
        this.bells[slot] = this.w.tick + this._bell_ticks;
        this._bell_ready[slot] = this.w.tick + this._bell_cd;
        this.w.emit_public(new GdDict { [ait.akl.cX()] = ait.akl.hX(), [ait.akl.bP()] = slot, [ait.akl.bx()] = keep.pos.x, [ait.akl.gn()] = keep.pos.y, [ait.akl.hx()] = this._bell_r, [ait.akl.hY()] = this.bells[slot] });
    }
    /// <summary>
    /// Bends a flight point around the keeps of enemies whose bells are active. Slots are sorted so
    /// that the first relevant bell found is the same on every run. Expired bells are removed here
    /// as they are met.
    /// </summary>
    public Vec2 _bell_shy(SimUnit u, Vec2 point) {
        GdArray sorted = this.bells.keys();
        sorted.sort();
        for (int i = 0; i < sorted.Count; i++) {
            object slot = sorted[i];
            if (this.w.tick >= G.I(this.bells[slot])) {
                this.bells.erase(slot);
                continue;
            }
            if (!this.w.is_enemy(u.team, this.w.players[((int)(G.I(slot)))].team)) {
                continue;
            }
            SimEntity keep = this.w.entities.get(this.w.players[((int)(G.I(slot)))].keep_id, null) as SimEntity;
            if (keep == null || !keep.alive) {
                continue;
            }
            Vec2 c = keep.pos;
            double r = this._bell_r + u.radius;
            // The slack grows with speed and shrinks with turn rate (default 90°, floored at 0.1
            // rad). For example, speed 6 at π/2 rad gives 2 × 6 / 1.571 + 2 ≈ 9.64.
            double slack = 2.0 * this._speed(u) / G.maxf(G.deg_to_rad(_fl(u, ait.akl.gr(), 90.0)), 0.1) + 2.0;
            Vec2 rel = u.pos - c;
            if (rel.length_squared() < 0.01) {
                rel = Vec2.RIGHT;
            }
            // A bell is ignored when the unit and the whole segment from the unit to the point
            // both stay outside the radius plus slack.
            if (rel.length() >= r + slack && seg_dist(c, u.pos, point) >= r + slack) {
                continue;
            }
            double cz = rel.cross(DetMath.dir(u.facing));
            // The detour side follows the cross product of the offset and the facing. When the two
            // are nearly aligned (under 5% of the distance), it follows the side the target point
            // lies on.
            double side = G.absf(cz) > 0.05 * rel.length() ? G.signf(cz) : (G.wrapf(DetMath.angle(point - c) - DetMath.angle(rel), -System.Math.PI, System.Math.PI) >= 0 ? 1.0 : -1.0);
            // A unit already inside the zone gets 4 extra units of radius so that the detour point
            // pushes it outward.
            double rr = r + slack + (rel.length() < r + slack ? 4.0 : 0.0);
            return c + DetMath.dir(DetMath.angle(rel) + side * 0.6) * rr;
        }
        return point;
    }
    /// <summary>
    /// Decides a player flyer's tick. A sweep, fire-line or steer mode that reports it used the
    /// tick ends the call. Otherwise the method validates the target, may switch to retaliate or to
    /// a scanned enemy, and then duels, runs an attack or dive, continues a run, moves or orbits.
    /// </summary>
    public void _think_player(SimUnit u) {
        if (u.air.has(ait.akl.HL()) && this._sweep_tick(u)) return;
        if (u.air.has(ait.akl.Hd()) && this._fire_line_tick(u)) return;
        if (u.air.has(ait.akl.hy()) && this._steer_tick(u)) return;
        SimEntity tgt = null;
        if (u.order == 3) {
            tgt = this.w.entities.get(u.target_id, null) as SimEntity;
            // The target is dropped if it is gone, is not an enemy, is unseen, or cannot be
            // attacked. A target passes when it is duelable, or both hittable and damageable. An
            // auto-picked target is also dropped once the unit is beyond _leash from its leash
            // origin.
            if (tgt == null || !tgt.alive || !this.w.is_enemy(u.team, tgt.team) || !this.w.visible_to_team(u.team, tgt) || !(can_duel(u, tgt) || can_hit(u.attack, tgt) && SimWorld.can_damage(u.attack, tgt)) || (u.auto_target && u.pos.distance_to(u.leash_origin) > this._leash)) {
                tgt = null;
                this._drop(u);
            }
        }
        // A missing last-hit tick defaults to -100000, so it counts as long past. Retaliation
        // applies only to an attacker other than the current target.
        if ((u.order == 0 || u.order == 2 || u.order == 3 && u.auto_target) && this.w.tick - G.I(u.air.get(ait.akl.hH(), -100000L)) <= this._retaliate_ticks && G.I(u.air.get(ait.akl.hg(), 0L)) != u.target_id) {
            SimEntity atk = this.w.entities.get(G.I(u.air.get(ait.akl.hg(), 0L)), null) as SimEntity;
            if (atk != null && can_duel(u, atk) && this.w.is_enemy(u.team, atk.team) && this.w.visible_to_team(u.team, atk)) {
                // Resume order and leash origin are saved only when not already attacking, so a
                // chain of retaliations still returns to the first origin.
                if (u.order != 3) {
                    u.resume_order = ((long)u.order);
                    u.leash_origin = u.pos;
                }
                u.order = 3;
                u.target_id = atk.id;
                u.auto_target = true;
                tgt = atk;
            }
        }
        // Scanning happens only for attack-move, or idle in stance 0. The id offset spreads scans
        // across ticks.
        if (tgt == null && (u.order == 2 || u.order == 0 && u.stance == 0) && (this.w.tick + u.id) % this._scan_interval == 0) {
            {
                SimEntity picked = this._scan(u);
                if (picked != null) {
                    u.resume_order = ((long)u.order);
                    if (u.order == 0 || u.order == 2) u.leash_origin = u.pos;
                    u.order = 3;
                    u.target_id = picked.id;
                    u.auto_target = true;
                    tgt = picked;
                }
            }
        }
        if (tgt != null) {
            if (can_duel(u, tgt)) {
                this._dogfight(u, tgt as SimUnit);
            }
            else if (!this._air_breath_left(u)) {
                if (u.attack.has(ait.akl.gt())) {
                    // For a building, the attack run aims at its closest point to the unit rather
                    // than at its centre.
                    Vec2 aim = tgt is SimBuilding ? ((SimBuilding)tgt).closest_point(u.pos) : tgt.pos;
                    this._attack_run(u, aim, true);
                }
                else {
                    this._dive(u, tgt);
                }
            }
        }
        else if (!this._air_breath_left(u)) {
            // Phases 1 and 2 continue a run straight ahead by 10 units.
            if (u.flight_phase == 1 || u.flight_phase == 2) {
                this._attack_run(u, u.pos + DetMath.dir(u.facing) * 10.0, true);
            }
            else if (u.order == 1 || u.order == 2) {
                this._climb(u, _fl(u, ait.akl.gB(), 12.0));
                u.activity = 1;
                // Within 3 units the move ends, and the spot becomes the new leash origin.
                if (u.pos.distance_to(u.goal) <= 3.0) {
                    u.order = 0;
                    u.leash_origin = u.pos;
                }
                else {
                    this._fly(u, u.goal, this._speed(u), true);
                }
            }
            else {
                this._climb(u, _fl(u, ait.akl.gB(), 12.0));
                u.activity = 0;
                Vec2 away = u.pos - u.goal;
                if (away.length_squared() < 1.0) {
                    away = DetMath.dir(u.facing);
                }
                // An idle flyer orbits its goal 6 units out, rotated 0.6 rad, at 0.6 of its speed.
                this._fly(u, u.goal + DetMath.rotated(away.normalized(), 0.6) * 6.0, this._speed(u) * 0.6, true);
            }
        }
    }
    /// <summary>
    /// Clears the target. An auto target resumes attack-move if that was the earlier order, or else
    /// flies back to the leash origin. A manual target leaves the unit idle where it is.
    /// </summary>
    public void _drop(SimUnit u) {
        bool was_auto = u.auto_target;
        u.target_id = 0;
        u.auto_target = false;
        if (was_auto && u.resume_order == 2) {
            u.order = 2;
        }
        else if (was_auto) {
            u.order = 1;
            u.goal = u.leash_origin;
        }
        else {
            u.order = 0;
            u.goal = u.pos;
        }
    }
    /// <summary>
    /// Looks for a target within vision × _aggro. Units whose def has the air-hunting section first
    /// try the nearest airborne enemy they can duel. The fallback is the nearest enemy, rejected if
    /// the unit's attack cannot damage it or if it is a building whose def has the excluded
    /// section.
    /// </summary>
    public SimEntity _scan(SimUnit u) {
        if (!G.Dn(u.def.get(ait.akl.gd(), GdDict.Empty)).is_empty()) {
            SimUnit g = this.nearest_airborne_enemy(u, u.vision * this._aggro);
            if (g != null && can_duel(u, g)) {
                return g;
            }
        }
        SimEntity t = this.w.find_nearest_enemy(u, u.vision * this._aggro, false, false, true);
        if (t == null || !SimWorld.can_damage(u.attack, t)) {
            return null;
        }
        if (t is SimBuilding && !G.Dn(t.def.get(ait.akl.BD(), GdDict.Empty)).is_empty()) {
            return null;
        }
        return t;
    }
}
