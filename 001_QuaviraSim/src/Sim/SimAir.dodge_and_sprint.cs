/*
 * Handles air-unit orders and their follow-ups: aiming a fire line, starting a sweep run, chained
 * shots that the target can dodge by rolling, and sprint stamina. The order methods check the
 * unit's state in a fixed order, return a status string (ait.akl.f() on success) and keep per-unit
 * state in the u.air dictionary. chain_launch queues ChainWind entries in winds. dodge_update
 * turns each due entry into a projectile carrying its lock and impact ticks, and chain_impact
 * compares those ticks with the target's recorded roll. Rolls spend stamina, which stamina_now
 * regenerates lazily and sprint_tick drains; the two hash methods append this state to a list of
 * doubles.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
public partial class SimAir
{
/// <summary>
/// Reports only the first failing check: no profile entry, grounded or in phase 3-5, cooling or in
/// phase 1-2 or with the entry steer_sweep sets to 2, distance out of band, heading off by more
/// than the cone, line end off the map, or line entirely over open water.
/// </summary>
public string steer_fire(SimUnit u, Vec2 at)
	{
		GdDict prof = G.Dn(u.attack.@get(ait.akl.gt(), new GdDict{}));
		if (!prof.has(ait.akl.gV())) {
			return ait.akl.gz();
		}
		long pha = u.flight_phase;
		if (pha == (long)3 || pha == (long)4 || pha == (long)5 || !(u.airborne())) {
			return ait.akl.HA();
		}
		if ((u.cooldown > 0 || pha == (long)1 || pha == (long)2 || G.I(u.air.@get(ait.akl.HJ(), (long)0)) == (long)2)) {
			return ait.akl.Ha();
		}
		GdDict steer = this.steer_cfg();
		Vec2 d2t = at - u.pos;
		double d = d2t.length();
		// Distance must lie in the band, by default 6 to 36; at d=40 or d=4 the order is refused,
		// at d=10 it passes.
		if (d > G.F(steer.@get(ait.akl.@in(), (double)36)) || d < G.F(steer.@get(ait.akl.iO(), (double)6))) {
			return ait.akl.io();
		}
		double want = DetMath.angle(d2t);
		// Wrapping into [-π, π] keeps the turn short across the seam: want 3.1 and facing -3.1
		// differ by -6.2, which wraps to about 0.08 rad, inside the default 45°.
		if (G.absf(G.wrapf(want - u.facing, -Math.PI, Math.PI)) > G.deg_to_rad(G.F(steer.@get(ait.akl.iP(), (double)45)))) {
			return ait.akl.ip();
		}
		// The line is centred on the target along the aim direction; the default span of 16 puts
		// each end 8 away from the target.
		double hs = G.F(prof.@get(ait.akl.gx(), (double)16)) * (double)0.5;
		Vec2 fdir = DetMath.dir(want);
		Vec2 ln_a = at - fdir * hs;
		Vec2 ln_b = at + fdir * hs;
		Vec2 wsize = this.w.map.world_size();
		foreach (Vec2 e in new Vec2[]{ln_a, ln_b}) {
			// Both ends must keep a margin of 1 from every world edge.
			if (e.x < (double)1 || e.y < (double)1 || e.x > wsize.x - (double)1 || e.y > wsize.y - (double)1) {
				return ait.akl.Hc();
			}
		}
		// Samples about every 2 units, with at least one step, and the loop runs to steps
		// inclusive so both ends are tested; a length of 16 gives 8 steps and 9 samples.
		long steps = G.maxi(G.ceili(ln_a.distance_to(ln_b) / (double)2), (long)1);
		bool land = false;
		for (long i = (long)0; i < steps + (long)1; i++) {
			Vec2i g = this.w.nav.to_cell(ln_a.lerp(ln_b, (double)i / (double)steps));
			// Any sample on a non-water cell or on frozen water counts, so a single land cell is
			// enough to accept the line.
			if (!(this.w.map.is_water(g)) || this.w.ice.frozen(g)) {
				land = true;
				break;
			}
		}
		if (!(land)) {
			return ait.akl.HD();
		}
		// Entering phase 1 makes further fire or sweep orders fail the phase checks until the
		// phase changes; phase_t defaults to 1.2.
		u.air[ait.akl.gv()] = ln_a;
		u.air[ait.akl.gW()] = ln_b;
		u.air[ait.akl.gY()] = false;
		u.flight_phase = (long)1;
		u.phase_t = G.F(prof.@get(ait.akl.gX(), 1.2));
		return ait.akl.f();
	}

	// Start a sweep run.
public string steer_sweep(SimUnit u)
	{
		// An empty sweep profile means this unit cannot sweep.
		GdDict prof = this.sweep_cfg(u);
		if (prof.is_empty()) {
			return ait.akl.Hh();
		}
		long pha = u.flight_phase;
		if (pha == (long)3 || pha == (long)4 || pha == (long)5 || !(u.airborne())) {
			return ait.akl.HI();
		}
		// Blocked while the tick is before the stored ready tick, while a sweep is already set
		// (value 2), or during phases 1 and 2.
		if ((this.w.tick < G.I(u.air.@get(ait.akl.Hi(), (long)0)) || G.I(u.air.@get(ait.akl.HJ(), (long)0)) == (long)2 || pha == (long)1 || pha == (long)2)) {
			return ait.akl.Hj();
		}
		GdDict steer = G.Dn(this.cfg.@get(ait.akl.Hg(), new GdDict{}));
		// Clamped to at least 0.1 so the later divisions by pmul stay finite.
		double pmul = G.maxf(G.F(steer.@get(ait.akl.Hn(), (double)1.2)), 0.1);
		// Lead-in distance ahead of the unit; speed 10 with the defaults gives 10 × 1.35 × 1.2 =
		// 16.2.
		double rem = this._speed(u) * G.F(steer.@get(ait.akl.HO(), (double)1.35)) * pmul;
		Vec2 fdir = DetMath.dir(u.facing);
		Vec2 la = u.pos + fdir * rem;
		Vec2 lb = la + fdir * G.F(prof.@get(ait.akl.gx(), (double)16));
		Vec2 wsize = this.w.map.world_size();
		foreach (Vec2 e in new Vec2[]{la, lb}) {
			if (e.x < (double)1 || e.y < (double)1 || e.x > wsize.x - (double)1 || e.y > wsize.y - (double)1) {
				return ait.akl.Hk();
			}
		}
		// Runs only after the bounds check, so a refused sweep leaves the unit's stored state
		// unchanged.
		this._fire_line_drop(u);
		u.air[ait.akl.HL()] = la;
		u.air[ait.akl.Hl()] = lb;
		u.air[ait.akl.HJ()] = (long)2;
		u.air[ait.akl.Hm()] = new GdDict{};
		// Altitude 5 with the defaults gives (5 - 1.8) / 1.2 ≈ 2.67, and the result never falls
		// below 1.
		u.air[ait.akl.HN()] = G.maxf((u.altitude - G.F(steer.@get(ait.akl.Ho(), (double)1.8))) / pmul, (double)1);
		// Distance is lead-in plus span, doubled and divided by the speed rem / pmul (at least
		// 0.5), then turned into ticks: rem 16.2, span 16, pmul 1.2 gives 32.2 × 2 / 13.5 ≈ 4.77
		// s, which at dt 0.05 is 96 ticks, plus 1.
		u.air[ait.akl.HM()] = this.w.tick + G.ceili((rem + la.distance_to(lb)) * (double)2 / G.maxf(rem / pmul, (double)0.5) / this.w.dt) + (long)1;
		// The end tick in this event uses the same formula without the doubling and the +1, so in
		// the example above it is 48 ticks after now.
		this.w.emit_public(new GdDict{[ait.akl.cX()] = ait.akl.HP(), [ait.akl.F()] = u.id, [ait.akl.bk()] = la.x, [ait.akl.Hp()] = la.y, [ait.akl.bL()] = lb.x, [ait.akl.HQ()] = lb.y, [ait.akl.cx()] = G.F(prof.@get(ait.akl.i(), (double)4)), [ait.akl.Hq()] = this.w.tick, [ait.akl.HR()] = this.w.tick + G.ceili((rem + la.distance_to(lb)) / G.maxf(rem / pmul, (double)0.5) / this.w.dt)});
		return ait.akl.f();
	}

/// <summary>
/// Appends seven values for each living air unit that has either of the two tested entries; missing
/// entries are appended as 0, so every record has the same width.
/// </summary>
public void _steer_hash(List<double> f)
	{
		for (long i = (long)0; i < this.air_units.Count; i++) {
			SimUnit u = this.air_units[(int)(i)];
			// && binds tighter than ||, so a unit is skipped when dead, or when it has neither
			// entry.
			if (!(u.alive) || !(u.air.has(ait.akl.hy())) && !(u.air.has(ait.akl.ic()))) {
				continue;
			}
			f.append(u.id);
			f.append(G.F(u.air.@get(ait.akl.hy(), (double)0)));
			f.append((double)(G.I(u.air.@get(ait.akl.im(), (long)0))));
			f.append((double)(G.I(u.air.@get(ait.akl.ij(), (long)0))));
			f.append((double)(G.I(u.air.@get(ait.akl.iQ(), (long)0))));
			f.append(G.F(u.air.@get(ait.akl.ie(), (double)0)));
			f.append((double)(G.I(u.air.@get(ait.akl.ic(), (long)0))));
		}
	}

	// --- Dodge & chains ---
public GdDict dodge_cfg(){ return G.Dn(this.cfg.@get(ait.akl.iq(), GdDict.Empty)); }
/// <summary>
/// Dodging needs a non-empty dodge config, and its enable flag defaults to true.
/// </summary>
public bool dodge_on()
	{
		GdDict d = this.dodge_cfg();
		return !(d.is_empty()) && G.B(d.@get(ait.akl.iR(), true));
	}
/// <summary>
/// Seconds to ticks, rounded and floored at 0; 1.2 s at 20 ticks per second gives 24.
/// </summary>
long _ticks(GdDict a, string c, double d){ return G.maxi(G.roundi(G.F(a.@get(c, d)) * this.w.tick_rate), (long)0); }
public bool dodge_target(SimUnit u)
	{
		return u != null && u.alive && u.is_air && u.classes.has(ait.akl.gf()) && chainable(u) && (u.airborne() || u.low_pass) && this.dodge_on();
	}
/// <summary>
/// Steered units use a fixed chance (default 0.45); other units use the configured value, which
/// falls back to the shot's own value, then to 0.2.
/// </summary>
public double bind_chance(SimUnit u, GdDict shot)
	{
		GdDict d = this.dodge_cfg();
		return steered(u) ? G.F(d.@get(ait.akl.ir(), (double)0.45)) : G.F(d.@get(ait.akl.iS(), G.F(shot.@get(ait.akl.ID(), (double)0.2))));
	}
/// <summary>
/// Targets that cannot dodge, or unsteered units whose AI dodge chance is 0, get a projectile at
/// once; all others get a delayed window they can roll against.
/// </summary>
public void chain_launch(SimEntity src, SimEntity t, GdDict shot, GdDict bonus, double reach)
	{
		if (!((t is SimUnit) && this.dodge_target((t as SimUnit)) && (steered((t as SimUnit)) || this.ai_dodge_chance((t as SimUnit)) > (double)0))) {
			this.w.spawn_projectile(src, t, shot, bonus);
			return;
		}
		GdDict d = this.dodge_cfg();
		SimAir.ChainWind win = new SimAir.ChainWind{src = src.id, target = (t as SimUnit).id, shot = G.I(shot.@get(ait.akl.Ic(), (long)0)), lock_tick = this.w.tick, reach = reach, bonus = bonus};
		win.atk = G.Dn(shot.duplicate(false));
		win.atk[ait.akl.ID()] = this.bind_chance((t as SimUnit), shot);
		// Fire comes at least one tick after the lock, and impact at least one tick after fire; at
		// 20 ticks per second the defaults give lock+24 and fire+8.
		win.fire_tick = this.w.tick + G.maxi(this._ticks(d, ait.akl.gX(), 1.2), (long)1);
		win.impact_tick = win.fire_tick + G.maxi(this._ticks(d, ait.akl.@is(), 0.4), (long)1);
		// Spaces impacts on the same target at least sl ticks apart: an existing impact at 100
		// with sl 9 moves a new impact from 105 to 109, and its fire tick moves by the same 4.
		long sl = this._ticks(d, ait.akl.iT(), 0.45);
		for (long i = (long)0; i < this.winds.Count; i++) {
			if (this.winds[(int)(i)].target == (t as SimUnit).id && win.impact_tick < this.winds[(int)(i)].impact_tick + sl) {
				long st = this.winds[(int)(i)].impact_tick + sl - win.impact_tick;
				win.impact_tick += st;
				win.fire_tick += st;
			}
		}
		this.winds.append(win);
		// Owners outside the player list, negative ones included, get no warning event.
		if ((t as SimUnit).owner >= (long)0 && (t as SimUnit).owner < this.w.players.Count) {
			this.w.emit_slot((t as SimUnit).owner, new GdDict{[ait.akl.cX()] = ait.akl.it(), [ait.akl.F()] = (t as SimUnit).id, [ait.akl.iU()] = src.id, [ait.akl.iu()] = src.pos.x, [ait.akl.iV()] = src.pos.y, [ait.akl.Hq()] = win.lock_tick, [ait.akl.HR()] = win.impact_tick});
		}
	}
/// <summary>
/// Every window whose fire tick has come is removed; it then either fizzles, with an event to the
/// target's owner, or spawns its projectile.
/// </summary>
public void dodge_update()
	{
		if (this.winds.Count == 0) {
			return;
		}
		GdDict d = this.dodge_cfg();
		long track = G.I(d.@get(ait.akl.iv(), (long)2));
		double eslack = G.F(d.@get(ait.akl.iW(), (double)1.25));
		for (long i = (long)0; i < this.winds.Count; i++) {
			SimAir.ChainWind win = this.winds[(int)(i)];
			if (this.w.tick < win.fire_tick) {
				continue;
			}
			// Removing at i and stepping i back keeps the loop on the element that slid into this
			// slot.
			this.winds.RemoveAt((int)(i));
			i -= (long)1;
			SimEntity sc = this.w.entities.@get(win.src, null) as SimEntity;
			SimUnit t = this.w.entities.@get(win.target, null) as SimUnit;
			// The shot still fires only if both ends are alive, the target is airborne or in a low
			// pass and lacks the tested air entry, the distance is within reach × slack (default
			// 1.25), a unit source is anchored, and a building source is not suppressed.
			bool ok = sc != null && sc.alive && t != null && t.alive && (t.airborne() || t.low_pass) && !(t.air.has(ait.akl.gl())) && t.edge_distance(sc.pos) <= win.reach * eslack && (!((sc is SimUnit)) || chain_anchored((sc as SimUnit))) && (!((sc is SimBuilding)) || !(this.w.bsys.suppressed((sc as SimBuilding))));
			if (!(ok)) {
				if (t != null && t.owner >= (long)0 && t.owner < this.w.players.Count) {
					this.w.emit_slot(t.owner, new GdDict{[ait.akl.cX()] = ait.akl.iw(), [ait.akl.F()] = win.target, [ait.akl.iU()] = win.src});
				}
				continue;
			}
			GdDict atk = G.Dn(win.atk.duplicate(false));
			// chain_impact reads these two ticks back from the projectile's attack to judge the
			// roll timing.
			atk[ait.akl.iX()] = win.impact_tick;
			atk[ait.akl.ix()] = win.lock_tick;
			this.w.spawn_projectile(sc, t, atk, win.bonus);
			// The projectile just spawned is read as the last entry of w.projectiles.
			SimProjectile pr = this.w.projectiles[(int)(this.w.projectiles.Count - (long)1)];
			// Travel time is set so arrival lands on impact_tick + track, plus half a tick: impact
			// 120, track 2 and now 96 give 26.5 × dt.
			pr.travel = (G.F(win.impact_tick + track - this.w.tick) + (double)0.5) * this.w.dt;
		}
	}

	// Keeps the shot aimed at its locked target while that target lives.
public void chain_home(SimProjectile pr)
	{
		// If the target is gone or dead, the aim stays at the last position it was given.
		SimEntity t = this.w.entities.@get(pr.target_id, null) as SimEntity;
		if (t != null && t.alive) pr.aim = t.pos;
	}

	// Side to roll away from src_pos, relative to the unit's own heading:
	// -1 left / 1 right / 0 when the source lies within the cone along the heading.
public long safe_side(SimUnit u, Vec2 src_pos)
	{
		Vec2 to = src_pos - u.pos;
		double dist = to.length();
		if (dist < (double)(0.01)) {
			return (long)0;
		}
		// Facing east with the source 10 units north gives cross = 10, which is above 10 × 0.26,
		// so the method returns -1.
		double cross = DetMath.dir(u.facing).cross(to);
		double cone = G.F(this.dodge_cfg().@get(ait.akl.iY(), (double)0.26));
		if (G.absf(cross) <= dist * cone) {
			return (long)0;
		}
		return (cross > 0 ? -1 : 1);
	}
	// One deterministic roll in [0, 1) per shot: match seed, source, shot and target through _mix32.
public double dodge_roll(long src_id, long shot, long target_id)
	{
		// In C# & binds tighter than ^, so each id is masked to 32 bits before mixing; dividing by
		// 2^32 maps the hash into [0, 1).
		long h = _mix32((this.w.match_seed ^ (long)(625341585)) & (long)(4294967295));
		h = _mix32(h ^ src_id & (long)(4294967295));
		h = _mix32(h ^ shot & (long)(4294967295));
		h = _mix32(h ^ target_id & (long)(4294967295));
		return G.F(h) / (double)(4294967296);
	}
	// Dodge odds for a unit of an AI-controlled owner that is not steered, by the owner's AI level.
public double ai_dodge_chance(SimUnit u)
	{
		// Returns 0 for owners outside the player list, for steered units, and for an AI level
		// equal to ait.akl.f().
		if (!(u.owner >= (long)0 && u.owner < this.w.players.Count) || steered(u)) {
			return (double)0;
		}
		string lvl = this.w.players[(int)(u.owner)].ai_level;
		if (lvl == ait.akl.f()) {
			return (double)0;
		}
		GdDict ch = G.Dn(this.dodge_cfg().@get(ait.akl.iy(), GdDict.Empty));
		// Looks up the level's own entry, then the fallback entry, then 0.35.
		return G.F(ch.@get(lvl, ch.@get(ait.akl.Fv(), (double)0.35)));
	}
public bool roll_cooling(SimUnit u){ return this.w.tick < G.I(u.air.@get(ait.akl.iZ(), (long)0)); }
	// The player's roll order: negative rolls left, positive right.
public string order_roll(SimUnit u, long d)
	{
		if (!(this.dodge_on())) {
			return ait.akl.iz();
		}
		if (d == (long)0) {
			return ait.akl.f();
		}
		if (!(u.airborne()) || u.flight_phase == (long)3) {
			return ait.akl.JA();
		}
		if (this.roll_cooling(u)) {
			return ait.akl.Ja();
		}
		GdDict d2t = this.dodge_cfg();
		CrownWar.Pilot pilot = (this.w.crown != null ? this.w.crown.pilot_of_unit(u) : null);
		if ((pilot != null && this.w.crown.tumbling(pilot))) {
			return ait.akl.JB();
		}
		// Stamina is charged only when a sprint config exists; with need 25 and 20 stamina the
		// roll is refused and nothing is spent.
		if (!(this.sprint_cfg().is_empty())) {
			double need = G.F(d2t.@get(ait.akl.Jb(), (double)25));
			if (this.stamina_now(u) < need) {
				return ait.akl.JC();
			}
			this.stamina_add(u, -need);
		}
		this._start_roll(u, (d < (long)0 ? -1 : 1));
		return ait.akl.f();
	}
/// <summary>
/// Records the roll tick and side, and sets a cooldown end at least one tick away (default 5 s).
/// </summary>
void _start_roll(SimUnit a, long c)
	{
		a.air[ait.akl.Jc()] = this.w.tick;
		a.air[ait.akl.JD()] = c;
		a.air[ait.akl.iZ()] = this.w.tick + G.maxi(this._ticks(this.dodge_cfg(), ait.akl.ga(), (double)5), (long)1);
		this.w.emit_public(new GdDict{[ait.akl.cX()] = ait.akl.Jd(), [ait.akl.F()] = a.id, [ait.akl.dc()] = c, [ait.akl.Ia()] = this.w.tick, [ait.akl.gZ()] = G.I(a.air[ait.akl.iZ()])});
	}
	// Resolves a chained shot on impact; returns false when the target fully dodged.
public bool chain_impact(SimProjectile pr, SimEntity t)
	{
		if (!((t is SimUnit)) || !((t as SimUnit).alive)) {
			return true;
		}
		GdDict d = this.dodge_cfg();
		long imp = G.I(pr.attack[ait.akl.iX()]);
		long lk = G.I(pr.attack.@get(ait.akl.ix(), imp));
		long tr = G.I(d.@get(ait.akl.iv(), (long)2));
		long slack = this._ticks(d, ait.akl.JE(), 0.3);
		SimEntity src = this.w.entities.@get(pr.source_id, null) as SimEntity;
		long side = this.safe_side((t as SimUnit), (src != null ? src.pos : pr.origin));
		long rt = G.I((t as SimUnit).air.@get(ait.akl.Jc(), (long)-1));
		long rd = G.I((t as SimUnit).air.@get(ait.akl.JD(), (long)0));
		long me = (long)0;
		// A manual roll counts only between the lock tick and impact + track, and only toward the
		// safe side unless that side is 0; with lock 96, impact 120, track 2 and slack 6, a roll
		// at 110 gives 1 and a roll at 115 gives 2.
		if (rt >= lk && rt <= imp + tr) {
			if (side == (long)0 || rd == side) {
				me = (rt >= imp - slack - tr ? (long)2 : (long)1);
			}
		} else if ((t as SimUnit).airborne() && !(this.roll_cooling((t as SimUnit)))) {
			double p = this.ai_dodge_chance((t as SimUnit));
			if (p > (double)0 && this.dodge_roll(pr.source_id, G.I(pr.attack.@get(ait.akl.Ic(), (long)0)), (t as SimUnit).id) < p) {
				this._start_roll((t as SimUnit), (side != (long)0 ? side : (long)1));
				me = (long)2;
			}
		}
		if (me == (long)2) {
			// The stamina bonus (default 10) is paid only to units that already have a stamina
			// entry.
			if ((t as SimUnit).air.has(ait.akl.Je())) {
				this.stamina_add((t as SimUnit), G.F(d.@get(ait.akl.JF(), (double)10)));
			}
		} else if (me == (long)1) {
			GdDict atk = G.Dn(pr.attack.duplicate(false));
			atk[ait.akl.be()] = G.F(atk.@get(ait.akl.be(), (double)0)) * G.F(d.@get(ait.akl.Jf(), (double)0.5));
			atk.erase(ait.akl.Ic());
			pr.attack = atk;
		}
		// dodge_count holds one tally for each outcome 0, 1 and 2.
		this.dodge_count[(int)(me)]++;
		this.w.emit_public(new GdDict{[ait.akl.cX()] = ait.akl.iq(), [ait.akl.F()] = (t as SimUnit).id, [ait.akl.iU()] = pr.source_id, [ait.akl.hx()] = me, [ait.akl.dc()] = G.I((t as SimUnit).air.@get(ait.akl.JD(), (long)0)), [ait.akl.bx()] = (t as SimUnit).pos.x, [ait.akl.gn()] = (t as SimUnit).pos.y, [ait.akl.iu()] = pr.origin.x, [ait.akl.iV()] = pr.origin.y, [ait.akl.gZ()] = G.I((t as SimUnit).air.@get(ait.akl.iZ(), (long)0))});
		return me != (long)2;
	}
/// <summary>
/// Appends four values for each queued window, then four values for each living air unit that has a
/// roll-cooldown entry.
/// </summary>
public void _dodge_hash(List<double> f)
	{
		for (long i = (long)0; i < this.winds.Count; i++) {
			SimAir.ChainWind wn = this.winds[(int)(i)];
			f.append((double)wn.src);
			f.append((double)wn.target);
			f.append((double)wn.fire_tick);
			f.append((double)wn.impact_tick);
		}
		for (long j = (long)0; j < this.air_units.Count; j++) {
			SimUnit u = this.air_units[(int)(j)];
			if (!(u.alive) || !(u.air.has(ait.akl.iZ()))) {
				continue;
			}
			f.append((double)u.id);
			f.append((double)(G.I(u.air.@get(ait.akl.Jc(), (long)-1))));
			f.append((double)(G.I(u.air.@get(ait.akl.JD(), (long)0))));
			f.append((double)(G.I(u.air.@get(ait.akl.iZ(), (long)0))));
		}
	}

	// --- Sprint stamina ---
public GdDict sprint_cfg(){ return G.Dn(this.steer_cfg().@get(ait.akl.JG(), GdDict.Empty)); }
public double sprint_max(){ return G.F(this.sprint_cfg().@get(ait.akl.Jg(), (double)100)); }
	// Regen is lazy: everything regen would have produced since the last touch,
	// capped at max and only past the cooldown since the last spend.
public double stamina_now(SimUnit u)
	{
		GdDict f = this.sprint_cfg();
		double mx = this.sprint_max();
		double s = G.F(u.air.@get(ait.akl.Je(), (double)mx));
		if (!(G.B(u.air.@get(ait.akl.ii(), false)))) {
			// The start default of -1000000 means a unit that never spent has no cooldown, and the
			// last-touch default of tick-1 lets a first call regenerate at most one tick.
			long start = G.I(u.air.@get(ait.akl.JH(), (long)-1000000));
			long last = G.I(u.air.@get(ait.akl.Jh(), this.w.tick - (long)1));
			long cd = G.roundi(G.F(f.@get(ait.akl.JI(), (double)1.5)) * this.w.tick_rate);
			// Example: a spend at tick 100 with cd 30 and a touch at 105 makes regen start at 130,
			// so at tick 140 it adds 10/s × 0.05 × 10 = 5.
			long elapsed = this.w.tick - G.maxi(last, start + cd);
			if (elapsed > (long)0) {
				s = G.minf(s + G.F(f.@get(ait.akl.Ji(), (double)10)) * this.w.dt * (double)elapsed, mx);
			}
		}
		// Writing back the stamina and the touch tick keeps the same time from being credited
		// twice.
		u.air[ait.akl.Je()] = s;
		u.air[ait.akl.Jh()] = this.w.tick;
		// Creating the ramp entry here is what later lets sprint_tick keep processing this unit
		// when it no longer wants to sprint.
		if (!(u.air.has(ait.akl.iI()))) {
			u.air[ait.akl.iI()] = (double)0;
		}
		return s;
	}
public void stamina_add(SimUnit u, double amount)
	{
		// Result is clamped to [0, max]; any spend restarts the regen cooldown.
		double s = G.clampf(this.stamina_now(u) + amount, (double)0, this.sprint_max());
		u.air[ait.akl.Je()] = s;
		if (amount < (double)0) u.air[ait.akl.JH()] = this.w.tick;
		this._sprint_event(u);
	}
public void _sprint_event(SimUnit u)
	{
		// Only owners inside the player list are told.
		if (u.owner >= (long)0 && u.owner < this.w.players.Count) {
			this.w.emit_slot(u.owner, new GdDict{[ait.akl.cX()] = ait.akl.JJ(), [ait.akl.F()] = u.id, [ait.akl.ib()] = G.B(u.air.@get(ait.akl.ii(), false)), [ait.akl.bR()] = G.F(u.air.@get(ait.akl.Je(), this.sprint_max())), [ait.akl.cj()] = this.sprint_max(), [ait.akl.Ia()] = this.w.tick});
		}
	}
	// One tick of sprint: sprinting drains stamina and the ramp steps toward the
	// current want. Returns (speed mult, rate mult) lerped by the ramp.
public System.ValueTuple<double, double> sprint_tick(SimUnit u, double base_mult, bool breath)
	{
		GdDict f = this.sprint_cfg();
		if (f.is_empty()) {
			return new System.ValueTuple<double, double>(base_mult, (double)1);
		}
		// breath forces want to false, which stops a sprint.
		bool want = G.I(u.air.@get(ait.akl.iG(), (long)0)) == (long)1 && !(breath);
		if (!(want) && !(u.air.has(ait.akl.iI()))) {
			return new System.ValueTuple<double, double>(base_mult, (double)1);
		}
		double mx = this.sprint_max();
		bool was_sprinting = G.B(u.air.@get(ait.akl.ii(), false));
		bool sprinting = was_sprinting;
		double s = this.stamina_now(u);
		// Hysteresis: a sprint stops at 0 stamina or when want is false, and starts only with
		// stamina at or above the threshold (default 0.2 × max).
		if (sprinting && (!(want) || s <= (double)0)) {
			sprinting = false;
		} else if (!(sprinting) && want && s >= G.F(f.@get(ait.akl.Jj(), 0.2)) * mx) {
			sprinting = true;
		}
		if (sprinting) {
			s = G.maxf(s - G.F(f.@get(ait.akl.JK(), (double)20)) * this.w.dt, (double)0);
			u.air[ait.akl.JH()] = this.w.tick;
			if (s <= (double)0) {
				sprinting = false;
			}
		}
		double frac = G.F(u.air.@get(ait.akl.iI(), (double)0));
		// dt 0.05 with a ramp time of 0.3 moves frac by 1/6 per tick, so the ramp goes from 0 to 1
		// in 6 ticks.
		double ramp = this.w.dt / G.maxf(G.F(f.@get(ait.akl.Jk(), 0.3)), (double)0.01);
		frac = (sprinting ? G.minf(frac + ramp, (double)1) : G.maxf(frac - ramp, (double)0));
		u.air[ait.akl.Je()] = s;
		u.air[ait.akl.ii()] = sprinting;
		u.air[ait.akl.iI()] = frac;
		// Events go out when the sprint state changes, and every 5th tick while sprinting or while
		// stamina is below max.
		if ((was_sprinting != sprinting || (this.w.tick % (long)5 == (long)0 && (sprinting || s < mx)))) {
			this._sprint_event(u);
		}
		double bm = G.F(f.@get(ait.akl.Bv(), (double)2));
		double rm = G.F(f.@get(ait.akl.JL(), 0.6));
		// With base 1, bm 2 and frac 0.5 this returns (1.5, 0.8).
		return new System.ValueTuple<double, double>(base_mult + (bm - base_mult) * frac, (double)1 + (rm - (double)1) * frac);
	}
}
}
