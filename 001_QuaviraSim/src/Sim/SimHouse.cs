using System.Collections.Generic;
using System.Linq;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
/// Thornwick: the Wildwood. A unit able to hide, standing in forest (≥N trees within R), takes less
/// damage and vanishes to detectors; attacking exposes it briefly. Around rooted Wildwoods and
/// forest temples, cut trees grow back now and then.
public class SimHouseThornwick : SimHouseMechanic
{
	public GdDict forest_cache = new();
	public GdDict last_hit = new();      // unit id -> tick it last attacked (exposure timer)
	public double tended = 0;            // diagnostics: total trunk grown back over the match
	public override string house => "house_thornwick";
	public override HouseHook hooks => HouseHook.Update | HouseHook.DamageOut | HouseHook.DamageIn | HouseHook.Stealth
		| HouseHook.Place;

	public long _period(string key, double dflt)
	{
		// Seconds from config become ticks, never below 1, because a zero period would make the
		// modulo in _due divide by zero. At 20 ticks per second a 10 second period is 200 ticks.
		return G.maxi(1, G.I(cfg_f(key, dflt) * w.tick_rate));
	}

	public bool _due(long period)
	{
		// Fires only when the tick lands on this slot's phase, so several houses sharing a period
		// spread their work over different ticks. With period 50 and slot 2 it fires at ticks 14,
		// 64, 114 and so on.
		return w.tick % period == slot * 7 % period;
	}

	/// Once per tend period, staggered by slot: regrow trees, then prune stale bookkeeping.
	public override void update()
	{
		long tp = _period("thornwick_tend_period", 10);
		if (_due(tp))
		{
			_tend();
			_prune();
		}
	}

	/// Our trees within r of pos — an early-exit count, `stop_at` the caller's threshold: the
	/// house scans never need the full number.
	public long trees_near(Vec2 pos, double r, long stop_at = 1000000)
	{
		NavGrid g = w.nav;
		Vec2i c = g.to_cell(pos);
		// The cell radius rounds up by one so the square scan covers the whole circle. The exact
		// distance test below then drops the corner cells. With r 6 and cell size 2 it scans 4
		// cells each way.
		long cr = G.I(((r / w.cs) + 1));
		double r2 = r * r;
		long n = 0;
		for (long dy = -cr; dy <= cr; ++dy)
		for (long dx = -cr; dx <= cr; ++dx)
		{
			Vec2i cl = new (c.x + dx, c.y + dy);
			long o = g.occupant(cl);
			// Only negative occupants from -1 down to just above NavGrid.WATER are read as resource
			// nodes, and negating one gives the node key. Zero or above, or that floor and below,
			// means something else is in the cell.
			if (o >= 0 || o <= NavGrid.WATER)
				continue;
			GdDict nd = w.nodes.get(-o, null) is GdDict d ? d : null;
			if (nd == null || G.S(nd[SimWorld.k_kind]) != SimWorld.kind_tree || G.F(nd[SimWorld.k_amt]) <= 0)
				continue;
			// Counting stops at stop_at. Once the count reaches it the answer can only be
			// "enough", so the rest of the scan is skipped.
			if (g.cell_center(cl).distance_squared_to(pos) <= r2 && ++n >= stop_at)
				return n;
		}
		return n;
	}

	/// Forest test, cached a few ticks per unit (the per-node scan is the only real cost here).
	public bool in_forest(SimUnit u)
	{
		if (u.is_air)
			return false;
		// A cached result is reused for thornwick_forest_recheck_ticks ticks after it was stored.
		// It can lag behind trees cut or regrown in that window.
		if (forest_cache.get(u.id, null) is GdArray e && w.tick - G.I(e[0]) < G.I(cfg_f("thornwick_forest_recheck_ticks", 5)))
			return G.I(e[1]) != 0;
		long need = G.I(cfg_f("thornwick_forest_trees", 4));
		bool v = trees_near(u.pos, cfg_f("thornwick_forest_radius", 6), need) >= need;
		forest_cache[u.id] = GdArray.Of(w.tick, v ? 1 : 0);
		return v;
	}

	public bool can_hide(SimUnit u)
	{
		if (u.type_key == "archer_green")
			return true;
		if (u.type_key == "wardancer" || u.type_key == "glade_guard")
			return has_tech("olderblood");
		return false;
	}

	public override double stealth_near(SimUnit u)
	{
		// Garrisoned units never get stealth, even when the garrison stands in forest.
		if (!u.alive || !can_hide(u) || u.garrison_id != 0)
			return 0;
		// Striking resets the exposure clock in outgoing_damage. For thornwick_expose_sec seconds
		// after that the unit reports no stealth, whatever the forest says.
		if (last_hit.has(u.id) && w.tick - G.I(last_hit[u.id]) < G.I(cfg_f("thornwick_expose_sec", 3) * w.tick_rate))
			return 0;
		return in_forest(u) ? cfg_f("thornwick_stealth_radius", 6) : 0;
	}

	/// An attacker able to hide exposes itself by striking.
	public override double outgoing_damage(SimEntity target, GdDict atk, long attacker_id, double amount)
	{
		SimUnit u = attacker_id != 0 && w.entities.get(attacker_id, null) is SimUnit su ? su : null;
		// Only units that can hide are recorded, so last_hit stays limited to hiders.
		if (u != null && can_hide(u))
			last_hit[attacker_id] = w.tick;
		return amount;
	}

	/// Units in forest cover take less.
	public override double incoming_damage(SimEntity target, GdDict atk, long attacker_id, long src_owner, double amount)
	{
		SimUnit u = target is SimUnit su ? su : null;
		// Only attacks of kind_yri are reduced. An atk missing the kind key falls back to ERR_OK,
		// which compares as not matching.
		if (u != null && G.S(atk.get(SimWorld.k_kind, SimCommands.ERR_OK)) == SimWorld.kind_yri && in_forest(u))
			amount *= has_tech("mists") ? cfg_f("thornwick_forest_dr_mists", 0.75) : cfg_f("thornwick_forest_dr", 0.85);
		return amount;
	}

	/// Cut trees near rooted Wildwoods regrow trunk units.
	public void _tend()
	{
		double per = has_tech("evergreen") ? cfg_f("thornwick_tend_rate_evergreen", 2.0) : cfg_f("thornwick_tend_rate", 1.0);
		double radius = cfg_f("thornwick_tend_radius", 20);
		GdDict regrown = new();
		NavGrid g = w.nav;
		for (int bi = 0; bi < w.buildings.Count; ++bi)
		{
			SimBuilding b = w.buildings[bi];
			if (!b.alive || !b.built || b.owner != slot || b.type_key != "wildwood" && b.type_key != "forest_temple")
				continue;
			Vec2i bc = g.to_cell(b.pos);
			// This is the same circle-covering cell radius as in trees_near, taken around each
			// qualifying building.
			long cr = G.I(((radius / w.cs) + 1));
			for (long dy = -cr; dy <= cr; ++dy)
			for (long dx = -cr; dx <= cr; ++dx)
			{
				Vec2i cl = new (bc.x + dx, bc.y + dy);
				long o = g.occupant(cl);
				// Tend areas of nearby buildings overlap. The regrown set stops a node under two
				// of them from getting two increments in one pass.
				if (!(o < 0 && o > NavGrid.WATER) || regrown.has(-o))
					continue;
				GdDict nd = w.nodes.get(-o, null) is GdDict x ? x : null;
				if (nd == null || G.S(nd[SimWorld.k_kind]) != SimWorld.kind_tree || g.cell_center(cl).distance_squared_to(b.pos) > radius * radius)
					continue;
				regrown[-o] = true;    // each node regrows at most once per pass
				double cur = G.F(nd[SimWorld.k_amt]);
				// The full amount comes from the map's starting node list. Its index is the node
				// key minus one, so node -o maps to entry -o-1.
				double full = G.F(w.map.nodes[(int)(-o - 1)][SimWorld.k_amt]);
				// A node at zero stays at zero, so fully felled trees never come back. Only partly
				// cut trees regrow.
				if (cur <= 0 || cur >= full)
					continue;
				// Growth is capped at the original amount. With per 2, full 10 and cur 9, only 1
				// is added.
				double add = G.minf(per, full - cur);
				nd[SimWorld.k_amt] = cur + add;
				// The node is marked changed so the new amount is picked up by whatever reads
				// node_changed.
				w.node_changed[G.I(nd[SimWorld.k_nid])] = true;
				tended += add;
			}
		}
	}

	/// Drop forest-cache entries for units that died or are gone, and exposure clocks that ran
	/// out, keeping both dicts bounded.
	public void _prune()
	{
		GdArray gone = new();
		// Erasing happens after the scan, since the dict is not modified while its keys are being
		// walked.
		foreach (var sid in forest_cache.keys())
		{
			SimUnit u = w.entities.get(sid, null) as SimUnit;
			if (u == null || !u.alive)
				gone.append(sid);
		}
		for (int i = 0; i < gone.Count; ++i)
			forest_cache.erase(gone[i]);
		gone.clear();
		// The TTL matches the exposure window in stealth_near, so only entries that could no
		// longer hide a unit are pruned.
		long ttl = G.I(cfg_f("thornwick_expose_sec", 3) * w.tick_rate);
		foreach (var sid in last_hit.keys())
			if (w.tick - G.I(last_hit[sid]) >= ttl)
				gone.append(sid);
		for (int i = 0; i < gone.Count; ++i)
			last_hit.erase(gone[i]);
	}

	public override string place_check(string key, GdDict def, Vec2i cell, Vec2i size, string err)
	{
		// An earlier placement error is passed through unchanged. Only a Wildwood placement that
		// is otherwise valid gets the extra checks.
		if (key != "wildwood" || err != SimCommands.ERR_OK)
			return err;
		for (long dy = 0; dy < size.y; ++dy)
		for (long dx = 0; dx < size.x; ++dx)
			if (w.entities.get(w.nav.occupant(new Vec2i(cell.x + dx, cell.y + dy)), null) is SimBuilding)
				return SimCommands.ERR_BLOCKED;
		long need = G.I(cfg_f("wildwood_place_trees", 4));
		// The tree test is made from the footprint centre, converted from cells to world units.
		long ntrees = trees_near((new Vec2(cell) + new Vec2(size) * 0.5) * w.cs, cfg_f("wildwood_place_radius", 8), need);
		return ntrees >= need ? SimCommands.ERR_OK : SimCommands.ERR_NO_FOREST;    // need a wood there already
	}
}

/// Varrow: defence bastions. Walls and towers near a completed Bastion take less damage and heal
/// while unhurt for a while; all walls and towers slowly self-repair between hits. Idle workers
/// mend nearby hurt defences, paying materials, and can dig cuniculums close to where they stand.
public class SimHouseVarrow : SimHouseMechanic
{
	public GdDict struck = new();        // unit id -> tick it last dealt damage (keeps it off field repair for a while)
	public GdDict hit_at = new();        // building id -> tick it last took damage
	public GdDict dig_ready = new();     // digger unit id -> tick it may dig again (per-digger cooldown)
	public GdArray digs = new();         // pending digs: [unit id, cellx, celly, finish tick, start x, start y]
	public GdArray dug = new();          // cuniculum building ids (prunable, capped)
	public GdArray bastions = new();     // completed Bastion ids (the aura's approximate centres)
	public GdDict debt = new();          // fractional material owed, per resource
	public long ai_dig_tick = -1000;
	public override string house => "house_varrow";
	public override HouseHook hooks => HouseHook.Update | HouseHook.BuildingDone | HouseHook.DamageOut
		| HouseHook.DamageIn | HouseHook.Command | HouseHook.BuildRate;

	public long ticks(double s) { return G.I(s * w.tick_rate); }
	/// <summary>
	/// Works like _due in the Thornwick house: the period is at least one tick and is phased by
	/// slot.
	/// </summary>
	private bool _every(double a) { return w.tick % G.maxi(ticks(a), 1) == (slot * 7) % G.maxi(ticks(a), 1); }
	public static bool is_wall_or_tower(SimBuilding b) { return b.classes.has("wall") || b.classes.has("tower"); }

	public override void on_building_complete(SimBuilding b)
	{
		if (b.type_key == "bastion" && !bastions.has(b.id))
			bastions.append(b.id);
	}

	/// Walls go up faster.
	public override double build_rate_mult(SimBuilding b)
	{
		return b.classes.has("wall") ? cfg_f("varrow_wall_build_mult", 1.25) : 1;
	}

	/// A worker that strikes is kept off field repair for a while.
	public override double outgoing_damage(SimEntity target, GdDict atk, long attacker_id, double amount)
	{
		if (attacker_id != 0)
		{
			SimUnit u = w.entities.get(attacker_id, null) as SimUnit;
			if (u != null && u.type_key == SimWorld.worker)
				struck[attacker_id] = w.tick;
		}
		return amount;
	}

	/// Any building hit restarts its rest clock; walls and towers in an active aura soak a little
	/// damage, and sappers near their own walls take less.
	public override double incoming_damage(SimEntity target, GdDict atk, long attacker_id, long src_owner, double amount)
	{
		if (target is SimBuilding b)
		{
			// Every hit on any building restarts its rest clock, including hits later reduced by
			// the aura. Both self-repair and Bastion healing wait on this clock.
			hit_at[b.id] = w.tick;
			if (b.built && is_wall_or_tower(b) && in_aura(b))
				amount *= has_tech("magehouse") ? cfg_f("varrow_aura_dr_magehouse", 0.75) : cfg_f("varrow_aura_dr", 0.85);
		}
		else if (target is SimUnit x && x.type_key == SimWorld.sapper && near_own_wall(x.pos, cfg_f("varrow_sapper_dr_radius", 6)))
			amount *= cfg_f("varrow_sapper_dr", 0.8);
		return amount;
	}

	/// Within aura radius of any completed Bastion of ours (measured from its position).
	public bool in_aura(SimBuilding b)
	{
		double r = has_tech("magehouse") ? cfg_f("varrow_aura_radius_magehouse", 16) : cfg_f("varrow_aura_radius", 12);
		for (int li = 0; li < bastions.Count; ++li)
			if (w.entities.get(G.I(bastions[li]), null) is SimBuilding bast && bast.alive && bast.built
				&& bast.owner == slot && bast.pos.distance_to(b.pos) <= r)
				return true;
		return false;
	}

	/// Is a completed wall/tower of our own within r of pos?
	public bool near_own_wall(Vec2 pos, double r)
	{
		for (int i = 0; i < w.buildings.Count; ++i)
		{
			SimBuilding b = w.buildings[i];
			if (b.alive && b.built && b.owner == slot && is_wall_or_tower(b) && b.edge_distance(pos) <= r)
				return true;
		}
		return false;
	}

	/// Every tick: drive digs. Once a second: field repair, Bastion healing and, on auto-cast,
	/// the automatic dig. Every repair period: self-repair of rested walls and towers.
	public override void update()
	{
		_update_digs();
		if (_every(1))
		{
			_field_repair();
			_bastion_heal();
			if (auto_cast)
				_ai_dig();
		}
		if (_every(cfg_f("varrow_repair_sec", 5)))
			_self_repair();
	}

	private bool _rested(SimBuilding a, double b)
	{
		// A building never hit defaults far enough in the past to count as rested.
		return w.tick - G.I(hit_at.get(a.id, -100000)) >= ticks(b);
	}

	public void _self_repair()
	{
		double frac = has_tech("stone_craft") ? cfg_f("varrow_repair_frac_stone_craft", 0.01) : cfg_f("varrow_repair_frac", 0.005);
		double exp = cfg_f("varrow_repair_expose_sec", 10);
		for (int i = 0; i < w.buildings.Count; ++i)
		{
			SimBuilding b = w.buildings[i];
			if (b.alive && b.built && b.owner == slot && is_wall_or_tower(b) && b.hp < b.max_hp && _rested(b, exp))
				b.hp = G.minf(b.max_hp, b.hp + b.max_hp * frac);
		}
	}

	public void _bastion_heal()
	{
		if (bastions.is_empty())
			return;
		// The loop runs backwards so RemoveAt does not skip the entry that moves into the freed
		// index.
		for (int li = bastions.Count - 1; li >= 0; --li)
		{
			SimBuilding bast = w.entities.get(G.I(bastions[li]), null) as SimBuilding;
			if (bast == null || !bast.alive)
				bastions.RemoveAt(li);    // gone (razed)
		}
		double heal = cfg_f("varrow_heal_per_sec", 2);
		double exp = cfg_f("varrow_wall_expose_sec", 5);
		for (int i = 0; i < w.buildings.Count; ++i)
		{
			SimBuilding b = w.buildings[i];
			if (b.alive && b.built && b.owner == slot && is_wall_or_tower(b) && b.hp < b.max_hp && _rested(b, exp) && in_aura(b))
				b.hp = G.minf(b.max_hp, b.hp + heal);
		}
	}

	/// Buildings that field repair may mend.
	private static bool _field_target(SimBuilding a) { return a.classes.has("wall") || a.classes.has("tower") || a.classes.has("gatehouse") || a.classes.has("gate"); }

	public void _field_repair()
	{
		double rate = has_tech("stone_craft") ? cfg_f("varrow_field_stone_craft", 9.0) : cfg_f("varrow_field_repair", 6.0);
		double radius = cfg_f("varrow_field_radius", 4);
		double rest = cfg_f("varrow_field_struck_rest", 30);
		long damage_rest = ticks(cfg_f("varrow_field_damage_rest", 2));
		long max_repairers = G.I(cfg_f("varrow_field_max_repairers", 4));
		GdDict servicing = new();
		GdArray repaired = new();
		GdArray mended = new();
		for (int ui = 0; ui < w.units.Count; ++ui)
		{
			SimUnit u = w.units[ui];
			if (!u.alive || u.owner != slot || u.type_key != SimWorld.worker || u.garrison_id != 0)
				continue;
			// Workers that struck within the last damage_rest ticks, or are in the middle of a
			// dig, do not field-repair.
			if (w.tick - G.I(struck.get(u.id, -100000)) < damage_rest || _digging(u.id))
				continue;
			SimBuilding pick = null;
			// Starting at 1 means only damaged targets can be picked, and the lowest hp fraction
			// wins.
			double worst = 1;
			for (int i = 0; i < w.buildings.Count; ++i)
			{
				SimBuilding b = w.buildings[i];
				if (!(b.alive && b.built && b.owner == slot && _field_target(b) && b.max_hp > 0 && b.hp < b.max_hp))
					continue;
				// At most max_repairers workers mend one building per pass, and the target must be
				// within radius of the worker.
				if (G.I(servicing.get(b.id, 0)) >= max_repairers || b.edge_distance(u.pos) > radius)
					continue;
				double hp = b.hp / b.max_hp;
				if (hp < worst) { worst = hp; pick = b; }
			}
			if (pick == null)
				continue;
			double total = G.minf(rate, pick.max_hp - pick.hp);
			string res = pick.classes.has("dal_air_xp") ? SimWorld.stone : SimWorld.timber;
			// Material cost is the hp restored divided by rest, kept as a running fractional debt
			// so only whole units are charged. With 6 hp and rest 30 the owed amount grows by 0.2
			// per repair, and one unit is paid every fifth repair.
			double owed = G.F(debt.get(res, 0d)) + total / rest;
			double amt = G.floorf(owed);
			// The small epsilon absorbs floating-point error in the stored resource. When the
			// player is short the repair is skipped and the debt is left untouched.
			if (G.F(p.res.get(res, 0d)) + 0.0001 < amt)
				continue;                    // short on that material
			p.res[res] = G.F(p.res.get(res, 0d)) - amt;
			debt[res] = owed - amt;
			pick.hp = G.minf(pick.max_hp, pick.hp + total);
			servicing[pick.id] = G.I(servicing.get(pick.id, 0)) + 1;
			mended.append(u.id);
			if (!repaired.has(pick.id))
				repaired.append(pick.id);
		}
		if (!mended.is_empty())
			w.emit_public(new GdDict { {SimWorld.k_evt, SimWorld.evt_field_repair}, {SimWorld.k_unit, mended}, {SimWorld.k_cells, repaired} });
	}

	private bool _digging(long a)
	{
		for (int i = 0; i < digs.Count; ++i)
			if (G.I(G.A(digs[i])[0]) == a)
				return true;
		return false;
	}

	public long dug_count()
	{
		// Prune bookkeeping for razed cuniculums (building frees itself from w.entities, so a
		// missing id IS "destroyed") — without this `dug` grew unbounded over a match.
		for (int i = dug.Count - 1; i >= 0; --i)
		{
			SimBuilding b = w.entities.get(G.I(dug[i]), null) as SimBuilding;
			if (b == null || !b.alive)
				dug.RemoveAt(i);
		}
		// Pending digs count against the cap, so queued digs cannot push the total past
		// varrow_dig_max.
		return dug.Count + digs.Count;
	}

	// ----- the dig -------------------------------------------------------

	/// Dig command: the verb, a target x/y and the unit ids to choose the digger from.
	public override string command(GdDict c)
	{
		if (G.S(c[SimWorld.k_verb]) != SimWorld.verb_dig)
			return "unhandled";
		if (!c.has(SimWorld.k_x) || !c.has(SimWorld.k_y))
			return "bad_command";
		return dig(SimCommands._own_units(w, p, G.A(c.get(SimWorld.k_unit, new GdArray()))), new Vec2(G.F(c[SimWorld.k_x]), G.F(c[SimWorld.k_y])));
	}

	/// Of `units`, pick the nearest free, off-cooldown worker within reach of the point, check the
	/// spot and the cap, and start the dig there.
	public string dig(List<SimUnit> units, Vec2 pos)
	{
		double radius = cfg_f("varrow_sapper_order_radius", 6);
		SimUnit pick = null;
		bool any_soldier = false;
		bool any_near = false;
		for (int ui = 0; ui < units.Count; ++ui)
		{
			SimUnit u = units[ui];
			if (u.type_key != SimWorld.worker || !u.alive || u.garrison_id != 0)
				continue;
			any_soldier = true;
			if (u.pos.distance_to(pos) > radius)
				continue;
			any_near = true;
			// A worker in range but cooling down or already digging still counts as near, which is
			// why such a case returns "busy" rather than "too_far".
			if (w.tick < G.I(dig_ready.get(u.id, 0)) || _digging(u.id))
				continue;
			if (pick == null || u.pos.distance_to(pos) < pick.pos.distance_to(pos))
				pick = u;
		}
		if (!any_soldier)
			return "no_soldier";
		if (!any_near)
			return "too_far";
		if (pick == null)
			return "busy";
		Vec2i cell = w.nav.to_cell(pos);
		if (!w.nav.in_bounds(cell) || SimCommands._placement_ok(w, p, cell, Vec2i.ONE, false, true, false) != SimCommands.ERR_OK)
			return SimCommands.ERR_BLOCKED;
		for (int di = 0; di < digs.Count; ++di)
		{
			GdArray d2 = G.A(digs[di]);
			if (G.I(d2[1]) == cell.x && G.I(d2[2]) == cell.y)
				return SimCommands.ERR_BLOCKED;  // already being dug
		}
		if (dug_count() >= G.I(cfg_f("varrow_dig_max", 30)))
			return "too_many";  // cap on cuniculums
		w.ai.order_stop(pick);
		// Each entry records where the digger stood when it started. Moving more than 0.75 from
		// that spot cancels the dig.
		digs.append(GdArray.Of(pick.id, cell.x, cell.y, w.tick + ticks(cfg_f("varrow_dig_time", 4)), pick.pos.x, pick.pos.y));
		dig_ready[pick.id] = w.tick + ticks(cfg_f("varrow_sapper_cooldown", 20));
		w.emit_public(new GdDict { {SimWorld.k_evt, SimWorld.evt_digging}, {SimWorld.k_unit, pick.id}, {SimWorld.k_x, w.nav.cell_center(cell).x}, {SimWorld.k_y, w.nav.cell_center(cell).y}, {"days", cfg_f("varrow_dig_time", 4)} });
		return SimCommands.ERR_OK;
	}

	/// Drive digs: a digger who gave up (died, took an order, garrisoned, moved away) just drops
	/// it; when the time is up the cuniculum goes down if the spot is still free.
	public void _update_digs()
	{
		for (int idx = digs.Count - 1; idx >= 0; --idx)
		{
			GdArray d = G.A(digs[idx]);
			SimUnit u = w.entities.get(G.I(d[0]), null) as SimUnit;
			// An automatic build order on the digger is cancelled at once, so it does not count as
			// the unit taking an order and giving up.
			if (u != null && u.alive && u.order == SimWorld.order_build && u.auto_target)
				w.ai.order_stop(u);
			bool gave_up = u == null || !u.alive || u.order != SimWorld.order_none || u.garrison_id != 0
				|| u.pos.distance_to(new Vec2(G.F(d[4]), G.F(d[5]))) > 0.75;
			if (gave_up)
			{
				digs.RemoveAt(idx);
				if (u != null)
					w.emit_public(new GdDict { {SimWorld.k_evt, SimWorld.evt_dig_end}, {SimWorld.k_unit, u.id}, {"done", false} });
				continue;
			}
			if (w.tick < G.I(d[3]))
				continue;
			digs.RemoveAt(idx);
			Vec2i cell = new (G.I(d[1]), G.I(d[2]));
			// Placement is checked again at completion, because the cell may have been taken
			// during the dig.
			bool done = SimCommands._placement_ok(w, p, cell, Vec2i.ONE, false, true, false) == SimCommands.ERR_OK;
			if (done)
			{
				SimBuilding b = w.place_building(slot, SimWorld.cuniculum, cell, true, false, false, 0);
				// The cuniculum id is tracked so dug_count can prune it once it is razed.
				dug.append(b.id);
			}
			w.emit_public(new GdDict { {SimWorld.k_evt, SimWorld.evt_dig_end}, {SimWorld.k_unit, u.id}, {"done", done} });
		}
	}

	/// Automatic dig: the first idle, off-cooldown worker near its own wall with a visible enemy
	/// ground unit within reach digs toward it, at most 3 away.
	public void _ai_dig()
	{
		double reach = cfg_f("varrow_ai_dig_reach", 12);
		for (int ui = 0; ui < w.units.Count; ++ui)
		{
			SimUnit u = w.units[ui];
			if (!(u.alive && u.owner == slot && u.type_key == SimWorld.worker && u.order == SimWorld.order_none
				&& w.tick >= G.I(dig_ready.get(u.id, 0)) && !_digging(u.id) && near_own_wall(u.pos, cfg_f("varrow_sapper_order_radius", 6))))
				continue;
			SimUnit threat = null;
			double td = reach;
			for (int ti = 0; ti < w.units.Count; ++ti)
			{
				SimUnit t = w.units[ti];
				if (!t.alive || t.is_air || !w.is_enemy(p.team, t.team) || !w.visible_to_team(p.team, t))
					continue;
				double dd = t.pos.distance_to(u.pos);
				if (dd < td) { td = dd; threat = t; }
			}
			if (threat == null)
				continue;
			// The direction is normalised by the threat distance, floored at 0.01 so a threat on
			// top of the worker does not divide by zero. The dig point is half the distance toward
			// the threat, at most 3 away, so a threat 4 away gives a dig 2 away.
			Vec2 dir = (threat.pos - u.pos) / G.maxf(td, 0.01);
			// At most one automatic dig starts per call. A failed attempt moves on to the next
			// worker.
			if (dig(new List<SimUnit>{u}, u.pos + dir * G.minf(3, td * 0.5)) == SimCommands.ERR_OK)
				return;
		}
	}
}
}
