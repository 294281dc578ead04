/*
 * Manages units sheltering inside buildings in a SimWorld: it works out how many a building holds,
 * picks the nearest building with room, walks units in, keeps them inside and puts them back out.
 * A unit first claims a building (its id goes into b.shelter_claims and shelter_target is set)
 * while update_walk moves it; enter then moves it into b.sheltered and sets shelter_id, and
 * release or exit undo either stage. ring switches a player's bell, saving each worker's task with
 * work_entry and replaying it through _restore afterwards. Changes mark buildings in _dirty, and
 * update sends occupant lists only when occupant_sig differs from the value kept in _sent.
 */
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
	public class SimShelter
	{
		public SimWorld w = null;
		public double enter_distance = 1.6;
		public double eject_frac = 0.25;
		/// <summary>
		/// _sent maps building id to the last occupant_sig sent to its team; _dirty holds ids whose
		/// occupants changed since the last update.
		/// </summary>
		public GdDict _sent = new GdDict();
		public GdDict _dirty = new GdDict();

		/// <summary>
		/// Overrides from the rules dictionary under ait.akl.FM() replace the field defaults only
		/// when present.
		/// </summary>
		public SimShelter(SimWorld world)
		{
			w = world;
			GdDict sh = G.D(w.rules.get(ait.akl.FM(), new GdDict()));
			enter_distance = G.F(sh.get(ait.akl.Yg(), enter_distance));
			eject_frac = G.F(sh.get(ait.akl.zG(), eject_frac));
		}

		public static bool is_shelter(SimEntity b) => b is SimBuilding && b.alive && ((SimBuilding)b).built && b.def.has(ait.akl.FM());

		/// <summary>
		/// The base bonus gets the tier addition first, then each age key not above age can only
		/// raise it (a max, not a sum), so key order is irrelevant and the tier addition can be
		/// absorbed. Matching tech effects are added last. Example: base 5 and by_age {2: 8, 3: 12}
		/// at age 2 give 8; one matching effect of 3 makes 11.
		/// </summary>
		public static long capacity_for(GdDict def, GdArray classes, long age, GdDict techs, GdDict all_techs, long tier = 0)
		{
			GdDict sh = G.D(def.get(ait.akl.FM(), new GdDict()));
			long bonus = G.I(sh.get(ait.akl.tG(), (long)(0)));
			if (tier > 0) bonus += SimTowerTiers.shelter_add(def, tier);
			GdDict by_age = G.D(sh.get(ait.akl.zg(), new GdDict()));
			foreach (var age_key in by_age.keys())
			{
				if (age >= G.I(age_key)) bonus = G.maxi(bonus, G.I(by_age[age_key]));
			}
			foreach (var t in techs.keys())
			{
				GdArray effs = G.A(G.D(all_techs.get(t, GdDict.Empty)).get(ait.akl.BQ(), new GdArray()));
				for (int i = 0; i < effs.Count; i++)
				{
					GdDict ef = G.D(effs[i]);
					if (G.S(ef.get(ait.akl.BV(), ait.akl.f())) != ait.akl.zH()) continue;
					if (!SimPlayer.effect_applies(ef, classes)) continue;
					bonus += G.I(ef.get(ait.akl.BW(), (long)(0)));
				}
			}
			return bonus;
		}

		public long capacity(SimBuilding b)
		{
			// An owner index beyond the players list yields zero capacity instead of an index
			// error.
			if ((long)b.owner >= w.players.Count) return 0;
			SimPlayer p = w.players[(int)b.owner];
			return capacity_for(b.def, b.classes, p.age, p.techs, w.data.techs, b.tier);
		}

		/// <summary>
		/// Pending claims count against room as well as occupants, so units still walking reserve
		/// their slots. The result can be negative when capacity drops, which is why callers test
		/// &lt;= 0.
		/// </summary>
		public long room(SimBuilding b) => capacity(b) - b.sheltered.Count - b.shelter_claims.Count;

		/// <summary>
		/// Exclusions are checked before the allow list, so a class in both lists rejects the unit.
		/// A unit with no class in the allow list is rejected.
		/// </summary>
		public static bool allowed(SimUnit u, GdDict def)
		{
			if (u.is_air || u.is_cart || u.owner == 254 || !u.deploy_def.is_empty()) return false;
			GdDict sh = G.D(def.get(ait.akl.FM(), new GdDict()));
			GdArray ex = G.A(sh.get(ait.akl.bA(), new GdArray()));
			for (int i = 0; i < ex.Count; i++) if (u.classes.Has(ex[i])) return false;
			GdArray al = G.A(sh.get(ait.akl.Bc(), new GdArray()));
			for (int i = 0; i < al.Count; i++) if (u.classes.Has(al[i])) return true;
			return false;
		}

		/// <summary>
		/// Applies the same exclude-then-allow rule to definitions, for use when no unit exists
		/// yet.
		/// </summary>
		public static bool def_allowed(GdDict udef, GdDict bdef)
		{
			if (G.S(udef.get(ait.akl.Be(), ait.akl.Bs())) != ait.akl.Bs() || udef.has(ait.akl.ER())) return false;
			GdDict sh = G.D(bdef.get(ait.akl.FM(), new GdDict()));
			GdArray cs = G.A(udef.get(ait.akl.Bc(), new GdArray()));
			GdArray ex = G.A(sh.get(ait.akl.bA(), new GdArray()));
			for (int i = 0; i < ex.Count; i++) if (cs.Has(ex[i])) return false;
			GdArray al = G.A(sh.get(ait.akl.Bc(), new GdArray()));
			for (int i = 0; i < al.Count; i++) if (cs.Has(al[i])) return true;
			return false;
		}

		public bool can_enter(SimUnit u, SimBuilding b) => is_shelter(b) && b.owner == u.owner && allowed(u, b.def);

		/// <summary>
		/// Distance is measured to the building edge; on a tie the earlier entry in w.buildings
		/// wins. Returns null when no enterable building has room.
		/// </summary>
		public SimBuilding nearest(SimUnit u)
		{
			SimBuilding best = null;
			double best_d = double.PositiveInfinity;
			for (int i = 0; i < w.buildings.Count; i++)
			{
				SimBuilding b = w.buildings[i];
				if (b.owner != u.owner || !can_enter(u, b)) continue;
				if (room(b) <= 0) continue;
				double d = b.edge_distance(u.pos);
				if (d < best_d) { best = b; best_d = d; }
			}
			return best;
		}

		/// <summary>
		/// Existing work, orders and any earlier claim or occupancy are cleared before claiming b,
		/// so a unit is never counted by two buildings. The appended claim lowers room(b) at once.
		/// </summary>
		public void order_in(SimUnit u, SimBuilding b, bool bell, GdDict prev__opt = null)
		{
			GdDict prev = prev__opt ?? new GdDict();
			w.ai.clear_queue(u);
			w.ai.reset_order(u);
			w.release_work(u);
			release(u);
			u.order = 11L;
			u.shelter_target = b.id;
			u.goal = b.pos;
			b.shelter_claims.append(u.id);
			u.shelter_bell = bell;
			u.shelter_prev = prev;
		}

		public long order_group(System.Collections.Generic.List<SimUnit> units, SimBuilding b)
		{
			long n = 0;
			for (int i = 0; i < units.Count; i++)
			{
				SimUnit u = units[i];
				// && binds tighter than ||: a unit inside is always skipped; a unit already under
				// order 11 is skipped when no building is given, or when it already heads to b.
				if (u.shelter_id != 0 || u.order == 11L && (b == null || u.shelter_target == b.id)) continue;
				SimBuilding t = b;
				// With an explicit building, a unit that cannot enter or finds it full is skipped,
				// not redirected.
				if (t == null) t = nearest(u); else if (!can_enter(u, t) || room(t) <= 0) t = null;
				if (t == null) continue;
				order_in(u, t, false);
				n++;
			}
			return n;
		}

		/// <summary>
		/// Builds the entry _restore replays: a kind code under ait.akl.Fd() plus a position under
		/// ait.akl.NO(). Order 4 with deposit_only or no gather target, and order 8 without
		/// build_id, fall through to kind 0 at the current position.
		/// </summary>
		public GdDict work_entry(SimUnit u)
		{
			switch (u.order)
			{
				case 1:
					return new GdDict{{ ait.akl.Fd(), (long)0 }, { ait.akl.NO(), u.goal }};
				case 2:
					return new GdDict{{ ait.akl.Fd(), (long)1 }, { ait.akl.NO(), u.goal }};
				case 4:
					if (!u.deposit_only)
					{
						if (u.gather_building != 0) return new GdDict{{ ait.akl.Fd(), (long)3 }, { ait.akl.db(), u.gather_building }, { ait.akl.NO(), u.pos }};
						if (u.gather_node != 0)
						{
							GdDict node = G.D(w.nodes.get(u.gather_node, new GdDict()));
							return new GdDict{{ ait.akl.Fd(), (long)3 }, { ait.akl.mt(), u.gather_node }, { ait.akl.Et(), u.gather_res }, { ait.akl.NO(), node.get(ait.akl.bu(), u.pos) }};
						}
					}
					break;
				case 8:
					if (u.build_id != 0)
					{
						GdArray q = new GdArray { u.build_id };
						for (int i = 0; i < u.build_queue.Count; i++) q.append(u.build_queue[i]);
						return new GdDict{{ ait.akl.Fd(), (long)4 }, { ait.akl.mU(), q }, { ait.akl.NO(), u.pos }};
					}
					break;
				case 5:
					return new GdDict{{ ait.akl.Fd(), (long)5 }, { ait.akl.db(), u.repair_id }, { ait.akl.NO(), u.pos }};
				case 7:
					return new GdDict{{ ait.akl.Fd(), (long)8 }, { ait.akl.db(), u.work_building }, { ait.akl.NO(), u.pos }};
			}
			return new GdDict{{ ait.akl.Fd(), (long)0 }, { ait.akl.NO(), u.pos }};
		}

		/// <summary>
		/// On: eligible workers are sorted by squared distance to the keep (to the zero vector if
		/// it is missing), ties by id, so nearer workers claim slots first. Each is ordered in, or
		/// sent toward the keep when nothing has room. Off: units inside exit with spawn index k so
		/// they spread out; units still walking drop their claim and restore. Returns how many
		/// units were affected.
		/// </summary>
		public long ring(SimPlayer p, bool on)
		{
			p.bell_on = on;
			long n = 0;
			if (on)
			{
				SimEntity k = w.entities.get(p.keep_id, null) as SimEntity;
				Vec2 ks = k != null ? k.pos : Vec2.ZERO;
				System.Collections.Generic.List<SimUnit> ws = new System.Collections.Generic.List<SimUnit>();
				for (int i = 0; i < w.units.Count; i++)
				{
					SimUnit u = w.units[i];
					if (!u.alive || u.owner != p.slot || !u.is_worker || u.is_cart) continue;
					if (u.shelter_id != 0 || u.order == 11L || u.garrison_id != 0 || u.shelter_bell) continue;
					ws.append(u);
				}
				ws.sort_custom((SimUnit a, SimUnit b) => {
					float da = a.pos.distance_squared_to(ks);
					float db = b.pos.distance_squared_to(ks);
					return da != db ? da < db : a.id < b.id;
				});
				for (int i = 0; i < ws.Count; i++)
				{
					SimUnit u = ws[i];
					GdDict prev = work_entry(u);
					SimBuilding b = nearest(u);
					if (b != null) order_in(u, b, true, prev);
					else _flee(u, prev);
					n++;
				}
			}
			else
			{
				long k = 0;
				for (int i = 0; i < w.units.Count; i++)
				{
					SimUnit u = w.units[i];
					if (!u.alive || u.owner != p.slot || !u.shelter_bell) continue;
					if (u.shelter_id != 0) { exit(u, true, k); k++; }
					else { release(u); _restore(u); }
					n++;
				}
			}
			w.emit_slot(p.slot, new GdDict{{ ait.akl.cX(), ait.akl.mK() }, { ait.akl.ib(), on }, { ait.akl.af(), n }});
			if (on && w.air != null) w.air.on_bell(p.slot);
			return n;
		}

		/// <summary>
		/// Used when no shelter has room: the unit heads for the keep's closest point and stays
		/// bell-marked, so switching the bell off still restores it. With no keep it is left at
		/// order 0.
		/// </summary>
		public void _flee(SimUnit u, GdDict prev)
		{
			w.ai.clear_queue(u);
			w.ai.reset_order(u);
			w.release_work(u);
			release(u);
			SimEntity k = null;
			if ((long)u.owner < w.players.Count) k = w.entities.get(w.players[(int)u.owner].keep_id, null) as SimEntity;
			u.shelter_bell = true;
			u.shelter_prev = prev;
			if (k == null) { u.order = 0L; return; }
			u.order = 1L;
			u.goal = k is SimBuilding ? ((SimBuilding)k).closest_point(u.pos) : k.pos;
			u.leash_origin = u.goal;
		}

		/// <summary>
		/// Bell state is cleared before replaying. An empty entry leaves the unit idle; otherwise
		/// _start_queued is tried first and a plain move to the saved position is the fallback.
		/// </summary>
		public void _restore(SimUnit u)
		{
			GdDict prev = u.shelter_prev;
			u.shelter_prev = new GdDict();
			u.shelter_bell = false;
			u.order = 0L;
			if (prev.is_empty()) return;
			if (w.ai._start_queued(u, prev)) return;
			if (prev.has(ait.akl.NO())) w.ai.order_move(u, (Vec2)prev[ait.akl.NO()]);
		}

		/// <summary>
		/// When the target is gone or can no longer be entered, the unit switches to the nearest
		/// building with room. It enters when edge distance minus radius is within enter_distance:
		/// edge 2.4 with radius 0.5 gives 1.9, beyond 1.6, so it keeps walking. When follow returns
		/// true, 1.5 extra is allowed, and a partial path that still falls short ends the attempt.
		/// </summary>
		public void update_walk(SimUnit u)
		{
			SimBuilding b = w.entities.get(u.shelter_target, null) as SimBuilding;
			if (b == null || !can_enter(u, b))
			{
				release(u);
				SimBuilding n = nearest(u);
				if (n == null) { _give_up(u); return; }
				u.shelter_target = n.id;
				n.shelter_claims.append(u.id);
				u.clear_path();
				b = n;
			}
			double d = b.edge_distance(u.pos) - u.radius;
			if (d <= enter_distance) { enter(u, b); return; }
			u.activity = 1L;
			if (w.ai.follow(u, b.closest_point(u.pos)))
			{
				if (b.edge_distance(u.pos) - u.radius <= enter_distance + 1.5) enter(u, b);
				else if (u.path_partial) { release(u); _give_up(u); }
			}
		}

		/// <summary>
		/// Bell units go on toward the keep with their saved task kept; others stop where they
		/// stand.
		/// </summary>
		public void _give_up(SimUnit u)
		{
			u.shelter_target = 0;
			if (u.shelter_bell) _flee(u, u.shelter_prev);
			else { u.order = 0L; u.goal = u.pos; }
		}

		/// <summary>
		/// The claim is removed as the unit is added to sheltered, so room(b) stays the same.
		/// Carried goods are deposited only when the building's ait.akl.NS() list contains that
		/// resource.
		/// </summary>
		public void enter(SimUnit u, SimBuilding b)
		{
			b.shelter_claims.erase(u.id);
			if (u.carry > 0 && G.A(b.def.get(ait.akl.NS(), GdArray.Empty)).Has(u.carry_res) && (long)u.owner < w.players.Count)
				w.logistics.deposit(u, b, w.players[(int)u.owner]);
			u.shelter_target = 0;
			u.shelter_id = b.id;
			b.sheltered.append(u.id);
			u.order = 11L;
			u.target_id = 0;
			u.auto_target = false;
			u.activity = 0L;
			u.clear_path();
			u.pos = b.pos;
			u.prev_pos = b.pos;
			u.vel = Vec2.ZERO;
			_dirty[b.id] = true;
		}

		/// <summary>
		/// Units reappear at a spawn point chosen by index around the building, or in the nearest
		/// open nav cell if the building is gone. restore replays the saved task.
		/// </summary>
		public void exit(SimUnit u, bool restore, long index = 0)
		{
			SimBuilding b = w.entities.get(u.shelter_id, null) as SimBuilding;
			if (b != null)
			{
				b.sheltered.erase(u.id);
				_dirty[b.id] = true;
				u.pos = w.find_spawn_point(b, w.nav_team(u), index);
			}
			else
			{
				Vec2i c = w.nav.nearest_open(w.nav_team(u), w.nav.to_cell(u.pos));
				u.pos = w.nav.cell_center(c);
			}
			u.shelter_id = 0;
			u.prev_pos = u.pos;
			u.goal = u.pos;
			u.leash_origin = u.pos;
			u.order = 0L;
			u.activity = 0L;
			u.clear_path();
			if (restore) _restore(u);
		}

		/// <summary>
		/// Iterates a copy because exit erases from b.sheltered. Only units of the given owner
		/// leave, and bell units get their task restored.
		/// </summary>
		public long empty(SimBuilding b, long owner)
		{
			long n = 0;
			var ids = b.sheltered.duplicate(false);
			for (int i = 0; i < ids.Count; i++)
			{
				long id = ids[i];
				SimUnit u = w.entities.get(id, null) as SimUnit;
				if (u == null || !u.alive || u.owner != owner) continue;
				exit(u, u.shelter_bell, n);
				n++;
			}
			return n;
		}

		/// <summary>
		/// Undoes a claim, an occupancy or both; does nothing when neither is set.
		/// </summary>
		public void release(SimUnit u)
		{
			if (u.shelter_target != 0)
			{
				SimBuilding c = w.entities.get(u.shelter_target, null) as SimBuilding;
				if (c != null) c.shelter_claims.erase(u.id);
				u.shelter_target = 0;
			}
			if (u.shelter_id != 0)
			{
				SimBuilding b = w.entities.get(u.shelter_id, null) as SimBuilding;
				if (b != null) { b.sheltered.erase(u.id); _dirty[b.id] = true; }
				u.shelter_id = 0;
			}
		}

		/// <summary>
		/// Occupants are ejected without restoring tasks. When destroyed each loses eject_frac of
		/// max_hp, floored at 1: max 40 at 0.25 takes 10, so hp 15 becomes 5 and hp 8 becomes 1.
		/// Tracking is dropped, the team receives a zero count, and a destruction also emits a
		/// public event.
		/// </summary>
		public void on_building_lost(SimBuilding b, bool destroyed)
		{
			b.shelter_claims.clear();
			if (b.sheltered.is_empty()) return;
			long n = 0;
			var ids = b.sheltered.duplicate(false);
			for (int i = 0; i < ids.Count; i++)
			{
				long id = ids[i];
				SimUnit u = w.entities.get(id, null) as SimUnit;
				if (u == null || !u.alive) continue;
				exit(u, false, n);
				n++;
				if (destroyed) u.hp = G.maxf(u.hp - u.max_hp * eject_frac, 1.0);
			}
			b.sheltered.clear();
			_sent.erase(b.id);
			_dirty.erase(b.id);
			w.emit_team(w.owner_team(b.owner), new GdDict{{ ait.akl.cX(), ait.akl.FM() }, { ait.akl.db(), b.id }, { ait.akl.af(), (long)0 }});
			if (destroyed) w.emit_public(new GdDict{{ ait.akl.cX(), ait.akl.zh() }, { ait.akl.db(), b.id }, { ait.akl.Ep(), b.owner }, { ait.akl.af(), n }, { ait.akl.bx(), b.pos.x }, { ait.akl.gn(), b.pos.y }});
		}

		/// <summary>
		/// For each occupant, the first [class, amount] pair in the ait.akl.UM() list matching its
		/// classes adds amount. The sum is floored, with 0.0001 absorbing rounding such as 2.9999,
		/// and capped by ait.akl.tu() (default 10) plus any tier addition. Three units worth 0.5
		/// each give 1.
		/// </summary>
		public long extra_arrows(SimBuilding b)
		{
			if (b.sheltered.is_empty()) return 0;
			GdDict ar = G.D(G.D(b.def.get(ait.akl.FM(), GdDict.Empty)).get(ait.akl.jk(), new GdDict()));
			if (ar.is_empty()) return 0;
			GdArray byc = G.A(ar.get(ait.akl.UM(), new GdArray()));
			double add = 0.0;
			for (int i = 0; i < b.sheltered.Count; i++)
			{
				long id = b.sheltered[i];
				SimUnit u = w.entities.get(id, null) as SimUnit;
				if (u == null) continue;
				for (int j = 0; j < byc.Count; j++)
				{
					GdArray r = G.A(byc[j]);
					if (u.classes.Has(r[0])) { add += G.F(r[1]); break; }
				}
			}
			return G.mini(G.I(G.floorf(add + 0.0001)), G.I(ar.get(ait.akl.tu(), (long)(10))) + (b.tier > 0 ? SimTowerTiers.shelter_add(b.def, b.tier) : 0L));
		}

		public GdArray occupants(SimBuilding b)
		{
			GdArray r = new GdArray();
			for (int i = 0; i < b.sheltered.Count; i++)
			{
				SimUnit u = w.entities.get(b.sheltered[i], null) as SimUnit;
				if (u == null || !u.alive) continue;
				// Health is shown as a percent rounded up and clamped to 1..100, so a living unit
				// with tiny hp shows 1.
				r.append(new GdArray { u.id, u.type_key, G.clampi(G.I(System.Math.Ceiling(u.hp / G.maxf(u.max_hp, 1.0) * 100.0)), (long)1, (long)100), u.rank, u.owner });
			}
			return r;
		}

		/// <summary>
		/// Order-sensitive rolling value seeded with the count. Setting bit 62 keeps any non-empty
		/// result from equalling 0, the default in _sent, while an empty building yields 0.
		/// </summary>
		public static long occupant_sig(SimBuilding b)
		{
			long h = b.sheltered.Count;
			for (int i = 0; i < b.sheltered.Count; i++) h = h * 1000003 + b.sheltered[i];
			return h == 0 ? 0 : (h | 0x4000000000000000);
		}

		/// <summary>
		/// Dead buildings are skipped. _dirty is cleared only after the loop, since its keys are
		/// being iterated.
		/// </summary>
		public void update()
		{
			if (_dirty.is_empty()) return;
			foreach (var id in _dirty.keys())
			{
				SimBuilding b = w.entities.get(id, null) as SimBuilding;
				if (b == null || !b.alive) continue;
				long n = b.sheltered.Count;
				long h = occupant_sig(b);
				if (G.I(_sent.get(id, (long)(0))) == h) continue;
				_sent[id] = h;
				w.emit_team(w.owner_team(b.owner), new GdDict{{ ait.akl.cX(), ait.akl.FM() }, { ait.akl.db(), id }, { ait.akl.af(), n }, { ait.akl.kj(), occupants(b) }});
			}
			_dirty.clear();
		}

		/// <summary>
		/// Gives one slot the current state: every non-empty building of its team, then the
		/// player's bell state flagged with ait.akl.Lq().
		/// </summary>
		public GdArray resync_msgs(long slot)
		{
			GdArray r = new GdArray();
			long team = w.owner_team(slot);
			for (int i = 0; i < w.buildings.Count; i++)
			{
				SimBuilding b = w.buildings[i];
				if (!b.alive || b.sheltered.is_empty() || w.owner_team(b.owner) != team) continue;
				r.append(new GdDict{{ ait.akl.cX(), ait.akl.FM() }, { ait.akl.db(), b.id }, { ait.akl.af(), (long)b.sheltered.Count }, { ait.akl.kj(), occupants(b) }});
			}
			r.append(new GdDict{{ ait.akl.cX(), ait.akl.mK() }, { ait.akl.ib(), w.players[(int)slot].bell_on }, { ait.akl.af(), (long)0 }, { ait.akl.Lq(), true }});
			return r;
		}

		/// <summary>
		/// Adds id and occupant count for each living non-empty building in w.buildings order;
		/// which units are inside does not change the result.
		/// </summary>
		public void hash_into(System.Collections.Generic.List<double> f)
		{
			for (int i = 0; i < w.buildings.Count; i++)
			{
				SimBuilding b = w.buildings[i];
				if (!b.alive || b.sheltered.is_empty()) continue;
				f.append(b.id);
				f.append((double)b.sheltered.Count);
			}
		}
	}
}
