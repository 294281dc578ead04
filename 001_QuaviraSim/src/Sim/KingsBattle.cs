/*
 * Runs the team siege mode as a tick-driven host on a SimWorld. setup() builds both castles and
 * the lanes between them, then places pilots, kings, guards, calls, progression, the finale and
 * the loss baseline. update() then drives waves, marching, front sampling, dragons, heroes, calls
 * and state messages in a fixed order on every tick until the world is finished. Each marching or
 * posted unit is kept as a Track whose waypoint index steps along its lane toward the enemy end.
 * Each lane's front is a smoothed fraction sampled from where both sides' units stand, and calls,
 * morale, losses and the finale all read and change this shared state. check_victory decides the
 * end, result() and state_msg() report, and hash_into folds the decision state into a list of
 * numbers.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;
namespace Quavira.Sim.Sim;
using Dict = Quavira.Sim.Godot.GdDict;
using Arr = Quavira.Sim.Godot.GdArray;

/// <summary>Kings' Battle — the team event as a live siege. The map arrives with
/// two walled castles, a keep each, and lanes from one to the other. Every wave
/// spawns at its own castle and marches toward the far keep, and the front on each
/// lane is where the two sides meet. Calls to battle ask the pilots for help where
/// the line is weakest or a wall is threatened, and a finale sends the kings at
/// each other. A tick-based sim — what it decides is hashed.</summary>
public class KingsBattle:IProgressionHost
{
	/// <summary>
	/// Key of this mode both in the rules table, read by config, and in each map's data, read by
	/// map_block.
	/// </summary>
	public const string MODE="kings_battle";
	/// <summary>
	/// The sides double as array indices into spawned, lost, alive, king_speed, keep_pos, roost and
	/// struct_init, and 1-side gives the other side.
	/// </summary>
	public const long SIDE_A=0,SIDE_B=1;
	/// <summary>
	/// Stored on Track.role. role_of maps the stone key to ROLE_TOWER and the ram key to ROLE_RAM,
	/// and everything else to ROLE_TROOP. King and guard tracks are steered by _hold_keep or
	/// _finale_march rather than the lane march.
	/// </summary>
	public const long ROLE_TROOP=0,ROLE_RAM=1,ROLE_TOWER=2,ROLE_CAPTAIN=3,ROLE_GUARD=4,ROLE_KING=5;

	// ─── Calls to battle ───
	public List<Call> calls=new List<Call>();
	/// <summary>
	/// next_call_at stays -1 until _setup_calls sets it. After that _pace moves it forward from the
	/// current tick.
	/// </summary>
	public long next_call_id=1,next_call_at=-1;
	/// <summary>
	/// calls_total also sets the level of each new call in _open, so call strength rises with every
	/// call opened. A call counts as answered when its threat is cleared with a pilot nearby, as
	/// held when it is cleared with no pilot nearby, and as failed when it times out.
	/// </summary>
	public long calls_total=0,calls_answered=0,calls_failed=0,calls_held=0;
	/// <summary>
	/// morale_v and morale_until are parallel lists, one entry per morale effect. morale() sums
	/// only the entries whose end tick is still ahead, and _update_calls prunes the expired ones.
	/// </summary>
	public List<double> morale_v=new List<double>();
	public List<long> morale_until=new List<long>();
	/// <summary>
	/// Counted for every captain call, even when the captain unit itself could not be spawned.
	/// </summary>
	public long captains_sent=0;

	// ─── Layout ───
	public Dict raw_block=new Dict();
	/// <summary>
	/// One roost per side. Only roost[0] is used for dragon spawning, at_roost and the state
	/// message.
	/// </summary>
	public Vec2[] roost=new Vec2[2];
	/// <summary>
	/// World centres of the keep cells, set in _build_layout. They serve as the guard posts in
	/// damage_mult and as fallback spawn points.
	/// </summary>
	public Vec2[] keep_pos=new Vec2[2];
	public long chain_towers=0;                       // placed along the roads
	/// <summary>
	/// First-in, first-out: _spawn_some takes requests from the front, a few per tick.
	/// _wave_summons inserts progression summons ahead of everything already queued.
	/// </summary>
	public List<SpawnReq> spawn_queue=new List<SpawnReq>();

	/// <summary>
	/// The world must have its players list complete before construction, because the king slots
	/// are taken from its length.
	/// </summary>
	public SimWorld w=null;
	public Dict cfg=new Dict();

	// slot_a/slot_b are the top two slots, the two kings' castles.
	public long slot_a=-1,slot_b=-1,keep_a=0,keep_b=0,king_a=0,king_b=0;
	/// <summary>
	/// Set by _kings_take_keep during setup. The king-death checks in check_victory and the king
	/// fields in state_msg only apply once it is true.
	/// </summary>
	public bool kings_out=false;
	/// <summary>
	/// Every lane runs from the A end (point 0) to the B end (last point). Lane fractions and
	/// fronts are measured from the A end.
	/// </summary>
	public List<Lane> lanes=new List<Lane>();
	/// <summary>One entry per unit marching a lane or holding a post.</summary>
	public List<Track> tracks=new List<Track>();

	// Waves and forces.
	public Dict acc=new Dict();                       // fractional spawns per lane
	/// <summary>
	/// next_wave is an absolute tick. waves_sent counts waves that have been issued, not units
	/// spawned.
	/// </summary>
	public long next_wave=0,waves_sent=0;
	/// <summary>
	/// Indexed by side. alive goes up in _track and down in _march, which only notices a death
	/// during its pass, so it can lag a real death by up to a second.
	/// </summary>
	public long[] spawned=new long[2],lost=new long[2],alive=new long[2];
	public long dropped=0;                            // spawns the cap turned away
	public long peak_units=0;
	/// <summary>
	/// One entry per history interval: the overall front in per mille.
	/// </summary>
	public List<long> history=new List<long>();
	public double b_mult=1;                           // the enemy's growth with the pilot count
	/// <summary>
	/// Set at the start of the finale to the slowest base speed among the king's party. It is
	/// infinity when none of them is alive, and _pace then gives no override.
	/// </summary>
	public double[] king_speed=new double[2];         // march speed in the finale, for keeping up
	public long[] gates_built=new long[2],walls_built=new long[2]; // what each castle stood with at start
	/// <summary>
	/// Number of ticks between state broadcasts, always at least 1 so the modulo in update is
	/// valid.
	/// </summary>
	public long _state_every=10;
	/// <summary>
	/// Keys are the castle side and the lane joined by a separator. Values are [tick computed, gate
	/// id or 0, approach point].
	/// </summary>
	public Dict siege_cache=new Dict();               // per lane: tick, gate, approach
	/// <summary>
	/// One Pilot per pilot slot, in slot order, created by _setup_dragons.
	/// </summary>
	public List<Pilot> pilots=new List<Pilot>();
	/// <summary>
	/// Damage factor for king-owned units near their own keep. The radius is kept squared so
	/// damage_mult can compare it with distance_squared_to and avoid a square root.
	/// </summary>
	public double guard_taken=1,guard_r2=0;

	// ─── Finale ───
	public long finale_warn_at=-1,finale_at=-1,finale_end=-1;
	/// <summary>
	/// finale_at, finale_warn_at and finale_end are absolute ticks, with -1 meaning no finale was
	/// set up. finale_warned also gates whether _hash_finale contributes anything.
	/// </summary>
	public bool finale_warned=false,finale_on=false;
	/// <summary>
	/// finale_boss stays 0 unless a boss is awakened in start_finale.
	/// </summary>
	public long finale_lane=1,finale_boss=0;
	public Vec2 finale_pos=Vec2.ZERO;

	/// <summary>
	/// The weighted structure value of each castle at setup. loss_frac measures losses against it.
	/// </summary>
	public double[] struct_init=new double[2];
	/// <summary>
	/// Ids of progression summons that were deployed and are waiting for the next wave.
	/// </summary>
	public List<long> summon_wait=new List<long>();

	/// <summary>
	/// The kings are always the last two player slots, B last and A just before it, which matches
	/// the order in which with_kings appends them. _state_every converts the configured seconds
	/// into ticks: for example, 1 s at 20 ticks per second gives 20.
	/// </summary>
	public KingsBattle(SimWorld world)
	{
		w=world;
		cfg=config(w.data);
		slot_b=w.players.Count-1;
		slot_a=w.players.Count-2;
		_state_every=G.maxi(G.I(G.F(cfg.get(KC.K_STATE_EVERY,1L))*w.tick_rate),1);
	}

	/// <summary>
	/// The calls sub-config. Every lookup falls back to an empty dictionary, so missing keys
	/// resolve to the defaults passed to _f.
	/// </summary>
	public Dict ccfg()=>G.Dn(cfg.get(KC.K_CALLS,new Dict()));
	/// <summary>
	/// Per-kind settings under the call kinds table of the calls config, for example units, level
	/// step and fail costs.
	/// </summary>
	public Dict kind_cfg(string kind)=>G.Dn(G.Dn(ccfg().get(KC.CALL_KINDS,new Dict())).get(kind,new Dict()));

	public void _setup_calls()
	{
		// The first call falls due 210 s into the match unless configured otherwise.
		next_call_at=ticks(_f(ccfg(),KC.K_CALL_FIRST,210));
	}

	public double morale()
	{
		// Only effects still running at the current tick are summed. Expired entries may linger
		// until _update_calls prunes them, but they are ignored here.
		double m=0;
		for(int i=0;i<morale_v.Count;i++)if(morale_until[i]>w.tick)m+=morale_v[i];
		Dict mc=G.Dn(cfg.get(KC.K_MORALE,new Dict()));
		// Clamped to [-min, max]. With the defaults of 0.3, two running wins of 0.12 give 0.24,
		// and three give 0.3 rather than 0.36.
		return G.clampf(m,-_f(mc,KC.K_MORALE_MIN,0.3),_f(mc,KC.K_MORALE_MAX,0.3));
	}

	public void _add_morale(double v,double secs)
	{
		morale_v.Add(v);
		// The end tick is taken from the current tick, so repeated effects stack, each on its own
		// timer.
		morale_until.Add(w.tick+ticks(secs));
		// Broadcasts the new total in per mille to everyone, so clients see morale change at once
		// without waiting for the next state message.
		w.emit_public(new Dict{{NT.class_,NT.KB_MORALE},{NT.value,G.roundi(morale()*1000)}});
	}

	public Call call_of(string kind,long lane)
	{
		// Returns the first open call of that kind on that lane. Callers use this to keep at most
		// one call per kind per lane.
		for(int i=0;i<calls.Count;i++)if(calls[i].kind==kind&&calls[i].lane==lane)return calls[i];
		return null;
	}

	/// <summary>
	/// A linear strength factor. With a step of 0.25, a call at level 4 spawns twice the base
	/// count.
	/// </summary>
	public double level_mult(string kind,long level)=>1+_f(kind_cfg(kind),KC.K_LEVEL_STEP,0.25)*level;

	public Call _open(string kind,long lane,Vec2 pos,long target)
	{
		// The level is calls_total before the increment, so the first call of the match has level
		// 0. The call is not announced here: callers first fill its threat list, so that the
		// announced count is correct.
		Call c=new Call{id=next_call_id,kind=kind,lane=lane,level=calls_total,pos=pos,start=w.tick,target=target,
			until=w.tick+ticks(_f(ccfg(),KC.K_CALL_TIME,90))};
		next_call_id++;
		calls_total++;
		calls.Add(c);
		return c;
	}

	public void _announce(Call c)
	{
		// Sent only to team 0, the team with_kings gives to the pilots and to king A.
		w.emit_team(0,new Dict{{NT.class_,NT.KB_CALL},{NT.id,c.id},{NT.kind,c.kind},{NT.lane,c.lane},
			{NT.x,c.pos.x},{NT.y,c.pos.y},{NT.until,c.until},{NT.level,c.level},{NT.n,c.threat.Count}});
	}

	/// <summary>Spawns the enemy force a call answers to, heading back toward the A keep.</summary>
	public void _threat(Call c,Dict units,double mult,Vec2 at,long role=ROLE_TROOP)
	{
		// n numbers the spawn attempts across all unit keys, and it advances even when a spawn
		// fails, so the spiral of positions does not depend on which spawns succeed.
		long n=0;
		foreach(object key in units.keys())
		{
			// Rounds up, with a small epsilon so that exact products are not bumped up. 3 units at
			// 1.25 give ceil(3.75) = 4, while 4 units at 1.0 give exactly 4 instead of 5 from a
			// rounding error.
			long count=G.ceili(G.F(units[key])*mult-1e-9);
			for(long i=0;i<count;i++)
			{
				SimUnit u=_spawn(slot_b,unit_key(G.S(key)),at+DetMath.dir(n*2.399963)*(1.5+(n%5)*0.9));
				n++;
				if(u==null)continue;
				string k=G.S(key);
				_track(u,SIDE_B,c.lane,k==KC.K_RAM?ROLE_RAM:k==KC.K_STONE?ROLE_TOWER:role);
				Track t=tracks[tracks.Count-1];
				// The waypoint is taken from the spawn point itself rather than the B end, so
				// escorts spawned mid-lane head straight on toward A instead of walking back.
				t.wp=_wp_toward_a(c.lane,at);
				c.threat.Add(u.id);
				w.ai.order_move(u,waypoint(c.lane,t.wp)+_jitter(u),true);
			}
		}
	}

	public long _wp_toward_a(long li,Vec2 p)
	{
		Lane ln=lanes[(int)li];
		double t=lane_t(ln,p);
		for(long i=ln.pts.Count-1;i>=0;i--)if(ln.cum[(int)i]/ln.len<t-0.01)return i;
		return 0;
	}

	public void _update_calls()
	{
		// The whole pass runs only once per check interval (2 s by default), which also sets how
		// quickly calls resolve.
		if(w.tick%ticks(_f(ccfg(),KC.K_CALL_CHECK,2))!=0)return;
		Dict cc=ccfg();
		for(int i=morale_v.Count-1;i>=0;i--)
			if(morale_until[i]<=w.tick){morale_v.RemoveAt(i);morale_until.RemoveAt(i);}
		double help_r=_f(cc,KC.K_HELP_R,26);
		// The list is walked backwards because _close removes the call from it.
		for(int i=calls.Count-1;i>=0;i--)
		{
			Call c=calls[i];
			_follow(c);
			// Helpers are recorded before the close test, so a pilot who reaches the call on the
			// same check that clears it still counts as having answered.
			for(int j=0;j<pilots.Count;j++)
			{
				SimUnit u=pilot_unit(pilots[j]);
				if(u!=null&&u.alive&&u.pos.distance_to(c.pos)<=help_r)
				{
					c.helped=true;
					if(!c.helpers.Contains(pilots[j].slot))c.helpers.Add(pilots[j].slot);
				}
			}
			// The king's call lasts the whole finale.
			if(c.kind==KC.K_KING)continue;
			// A cleared threat closes the call as won. If threat units remain past the deadline,
			// the call closes as lost.
			if(_threat_alive(c)==0)_close(c,true);
			else if(w.tick>=c.until)_close(c,false);
		}
		// Nothing new opens while the open-call limit (default 2) is reached. The lanes check
		// matters because _new_call indexes lanes[0].
		if(calls.Count>=G.I(cc.get(KC.K_CALLS_MAX,2L))||lanes.Count==0)return;
		// When the timer is due, a new call opens. Inside the lead window before it, a ram or
		// tower already at A's walls can open a siege call early, and the timer is then restarted
		// from now.
		if(w.tick>=next_call_at)_new_call();
		else if(w.tick>=next_call_at-ticks(_f(cc,KC.K_SIEGE_LEAD,60))&&_siege_calls())_pace();
	}

	/// <summary>Sets the next call; the gap shrinks over the first half hour.</summary>
	public void _pace()
	{
		// The interval goes linearly from the first entry to the last over the first 30 minutes.
		// With the defaults of 170 and 120, a call opened at minute 15 schedules the next one 145
		// s later. From minute 30 on, the last value is used.
		Arr every=G.An(ccfg().get(KC.K_CALL_EVERY,new Arr{170.0,120.0}));
		double t=G.clampf(minute()/30,0,1);
		next_call_at=w.tick+ticks(G.lerpf(G.F(every[0]),G.F(every[every.Count-1]),t));
	}

	public bool _siege_calls()
	{
		Dict cc=ccfg();
		// Gate calls are tried first, and the || stops at the first call opened, so each pass
		// opens at most one siege call.
		return _siege_call(KC.CALL_GATE,ROLE_RAM,true,_f(cc,KC.K_RAM_CALL_R,18))
			||_siege_call(KC.K_TOWER,ROLE_TOWER,false,_f(cc,KC.K_TOWER_CALL_R,14));
	}

	public long _threat_alive(Call c)
	{
		long n=0;
		for(int i=0;i<c.threat.Count;i++)
		{
			// Ids that no longer resolve to an entity count as dead, just like units whose alive
			// flag is false.
			SimUnit u=w.entities.get(c.threat[i],null) as SimUnit;
			if(u!=null&&u.alive)n++;
		}
		return n;
	}

	public void _new_call()
	{
		Dict cc=ccfg();
		// The timer is reset first, so the next call is scheduled even when a siege call takes
		// over or nothing else opens.
		_pace();
		if(_siege_calls())return;
		long weak=0;
		// The weakest lane is the one with the lowest front, and ties go to the lower index.
		for(int i=1;i<lanes.Count;i++)if(lanes[i].front<lanes[(int)weak].front)weak=i;
		// A front at or below 0.38 (the default) means B has pushed deep. A push call then spawns
		// B units 0.06 of the lane ahead of the front, capped at the B end, and they march back
		// toward A.
		if(lanes[(int)weak].front<=_f(cc,KC.K_LOW_FRONT,0.38)&&call_of(KC.CALL_PUSH,weak)==null)
		{
			Vec2 at=lane_point(lanes[(int)weak],G.minf(lanes[(int)weak].front+0.06,1));
			Call c=_open(KC.CALL_PUSH,weak,at,0);
			_threat(c,G.Dn(kind_cfg(KC.CALL_PUSH).get(KC.K_UNITS,new Dict())),level_mult(KC.CALL_PUSH,c.level),at);
			_announce(c);
		}
		else _captain_call(call_of(KC.CALL_CAPTAIN,weak)==null?weak:(weak+1)%lanes.Count);
	}

	/// <summary>A ram at a gate or a tower at a wall of A's castle opens a call there.</summary>
	public bool _siege_call(string kind,long role,bool gates,double radius)
	{
		// Looks for the first living B unit of the given role, on a lane with no open call of this
		// kind, that is within the radius of A's nearest gate (gate calls) or nearest non-gate
		// wall (tower calls).
		for(int i=0;i<tracks.Count;i++)
		{
			Track t=tracks[i];
			if(t.side!=SIDE_B||t.role!=role||t.id<0||call_of(kind,t.lane)!=null)continue;
			SimUnit u=w.entities.get(t.id,null) as SimUnit;
			if(u==null||!u.alive)continue;
			SimBuilding b=_nearest_building(u.pos,slot_a,gates,!gates);
			if(b==null||b.edge_distance(u.pos)>radius)continue;
			// The call sits on the threatened building and stores its id as the target, so _fail
			// can damage it and _follow never moves the call.
			Call c=_open(kind,t.lane,b.pos,b.id);
			for(int k=0;k<tracks.Count;k++)
			{
				Track o=tracks[k];
				if(o.id<0||o.side!=SIDE_B||o.role!=role)continue;
				SimUnit m=w.entities.get(o.id,null) as SimUnit;
				// Same-role B units within 1.5 times the radius of the building join the threat,
				// so the call stays open until they fall as well.
				if(m!=null&&m.alive&&b.edge_distance(m.pos)<=radius*1.5)c.threat.Add(m.id);
			}
			_threat(c,G.Dn(kind_cfg(kind).get(KC.K_UNITS,new Dict())),level_mult(kind,c.level),
				u.pos+(u.pos-b.pos).normalized()*6);
			_announce(c);
			return true;
		}
		return false;
	}

	public void _captain_call(long li)
	{
		Dict kc=kind_cfg(KC.CALL_CAPTAIN);
		// With formation index 2 the offsets in _lane_spawn are both zero, so the captain stands
		// exactly on the lane's B end point.
		Vec2 at=_lane_spawn(li,SIDE_B,2);
		Call c=_open(KC.CALL_CAPTAIN,li,at,0);
		double lm=level_mult(KC.CALL_CAPTAIN,c.level);
		SimUnit cap=_spawn(slot_b,G.S(kc.get(KC.K_UNIT,KC.K_KING_DEFAULT)),at);
		if(cap!=null)
		{
			// Hit points scale with the configured multiplier (default 4) and with the call level.
			// Damage uses its own multiplier (default 1.5) and does not grow with level.
			_boost(cap,_f(kc,KC.K_HP_MULT,4)*lm,_f(kc,KC.K_DMG_MULT,1.5));
			_track(cap,SIDE_B,li,ROLE_CAPTAIN);
			c.threat.Add(cap.id);
			w.ai.order_move(cap,waypoint(li,tracks[tracks.Count-1].wp)+_jitter(cap),true);
		}
		captains_sent++;
		_threat(c,G.Dn(kc.get(KC.K_UNITS,new Dict())),lm,
			at-(waypoint(li,lanes[(int)li].pts.Count-2)-at).normalized()*3);
		_announce(c);
	}

	public void _close(Call c,bool over)
	{
		// The call is removed before any effects are applied, so the morale figure reported below
		// already counts this outcome.
		calls.Remove(c);
		Dict mc=G.Dn(cfg.get(KC.K_MORALE,new Dict()));
		string outcome="";
		// A call only counts as answered when its threat was cleared and at least one pilot was
		// seen within help range at some check while it was open.
		bool answered=over&&c.helped;
		if(answered)
		{
			calls_answered++;
			for(int i=0;i<c.helpers.Count;i++)
			{
				Pilot pi=pilot_of(c.helpers[i]);
				if(pi!=null)pi.calls++;
			}
			// An answered call adds +0.12 morale for 45 s by default and credits each distinct
			// helper slot once.
			_add_morale(_f(mc,KC.K_MORALE_WIN,0.12),_f(mc,KC.K_MORALE_SECS,45));
			w.prog?.on_call_answered(c.helpers);
		}
		else if(over)calls_held++;
		else{calls_failed++;outcome=_fail(c);}
		w.emit_team(0,new Dict{{NT.class_,NT.KB_CALL_END},{NT.id,c.id},{NT.kind,c.kind},{NT.answered,answered},
			{NT.over,over},{NT.outcome,outcome},{NT.morale,G.roundi(morale()*1000)}});
	}

	/// <summary>What an unanswered call costs: a gate hit, walls torn down, or morale.</summary>
	public string _fail(Call c)
	{
		// The penalty depends on the call kind and on whether the target building still exists. A
		// gate call whose gate is already down, and every kind without a target, fall through to
		// the morale cost at the end.
		Dict kc=kind_cfg(c.kind);
		SimBuilding target=w.entities.get(c.target,null) as SimBuilding;
		if(c.kind==KC.CALL_GATE&&target!=null&&target.alive)
		{
			// The gate loses 60% of its maximum hit points by default. When that leaves it at or
			// below zero, it is killed with the credit going to king B's slot.
			target.hp-=target.max_hp*_f(kc,KC.K_GATE_DAMAGE,0.6);
			if(target.hp<=0)w.kill(target,slot_b,true);
			return KC.K_GATE;
		}
		if(c.kind==KC.K_TOWER&&target!=null)
		{
			long n=G.I(kc.get(KC.K_WALLS_LOST,3L));
			List<SimBuilding> near=new List<SimBuilding>();
			for(int i=0;i<w.buildings.Count;i++)
			{
				SimBuilding b=w.buildings[i];
				// Only A's living non-gate walls within 6 units of the threatened building are
				// candidates.
				if(b.alive&&b.owner==slot_a&&b.is_wall&&!b.is_gate&&b.pos.distance_to(target.pos)<=6)near.Add(b);
			}
			// Sorted nearest first, with ties broken by lower id so the same walls fall on every
			// run.
			near.sort_custom((x,y)=>
			{
				double dx=x.pos.distance_squared_to(target.pos),dy=y.pos.distance_squared_to(target.pos);
				return dx<dy||(dx==dy&&x.id<y.id);
			});
			for(int i=0;i<near.Count&&i<n;i++)w.kill(near[i],slot_b,true);
			return KC.FAIL_BREACH;
		}
		// The morale cost grows with call level. With the defaults, a level-5 failure costs -0.12
		// × 1.5 = -0.18 for 60 s.
		double m=_f(kc,KC.K_FAIL_MORALE,-0.12)*(1+_f(kc,KC.K_FAIL_MORALE_EA,0.1)*c.level);
		_add_morale(m,_f(G.Dn(cfg.get(KC.K_MORALE,new Dict())),KC.K_FAIL_SECS,60));
		return KC.K_MORALE;
	}

	/// <summary>The point at fraction <c>t</c> of a lane's length, 0 at the A end.</summary>
	public Vec2 lane_point(Lane ln,double t)
	{
		// Converts the fraction into a distance, then finds the first segment whose end is at or
		// beyond it. The i+2 test makes the last segment catch any rounding past the end. For
		// example, with cum = [0, 40, 100] and t = 0.5, the distance is 50, which falls in segment
		// 1 at (50-40)/60.
		double d=G.clampf(t,0,1)*ln.len;
		for(int i=0;i+1<ln.pts.Count;i++)
		{
			if(d<=ln.cum[i+1]||i+2==ln.pts.Count)
			{
				double seg=G.maxf(ln.cum[i+1]-ln.cum[i],1e-6);
				return ln.pts[i].lerp(ln.pts[i+1],G.clampf((d-ln.cum[i])/seg,0,1));
			}
		}
		return ln.pts[0];
	}

	/// <summary>A moving call follows the first of its threat still standing.</summary>
	public void _follow(Call c)
	{
		// Gate and tower calls stay on their building. Other calls move to the first living threat
		// unit, in threat-list order.
		if(c.kind==KC.CALL_GATE||c.kind==KC.K_TOWER)return;
		for(int i=0;i<c.threat.Count;i++)
		{
			SimUnit u=w.entities.get(c.threat[i],null) as SimUnit;
			if(u!=null&&u.alive){c.pos=u.pos;return;}
		}
	}

	public void _hash_calls(List<double> f)
	{
		// Values are appended in a fixed order, so any change to what is added, or to its order,
		// changes the resulting hash.
		f.Add(next_call_id);f.Add(next_call_at);f.Add(calls_answered);f.Add(calls_failed);
		f.Add(calls_held);f.Add(captains_sent);
		for(int i=0;i<calls.Count;i++)
		{
			f.Add(calls[i].id);f.Add(calls[i].helped?1:0);f.Add(calls[i].pos.x);f.Add(calls[i].pos.y);
			f.Add(calls[i].threat.Count);
		}
		for(int i=0;i<morale_v.Count;i++){f.Add(morale_v[i]);f.Add(morale_until[i]);}
	}

	// ─── Layout ───

	public Dict map_block()
	{
		// Returns an empty dictionary when the current map has no data at all, so every later
		// lookup falls back to its default.
		if(!w.data.maps.has(w.map.id))return new Dict();
		return G.Dn(G.D(w.data.maps[w.map.id]).get(MODE,new Dict()));
	}

	public static Vec2i _cell(object v)
	{
		// Expects an array of at least two numbers, [x, y].
		Arr a=G.A(v);
		return new Vec2i(G.I(a[0]),G.I(a[1]));
	}

	/// <summary>Places both castles, lays out the lanes from keep to keep, and sets the
	/// defenders, the chain towers and the castle numbers. Returns "" or an error.</summary>
	public string _build_layout()
	{
		// The order matters. The keeps must be known before default lanes can be laid, the lane
		// ends pick each castle's gate sides, and gates and walls are counted only after every
		// building is placed, so _breached and castle_open compare against the full starting set.
		raw_block=map_block();
		Dict castles=G.Dn(raw_block.get(KC.K_MAP_CASTLES,new Dict()));
		Vec2i[] kc=new Vec2i[2];
		string[] names={KC.K_CASTLE_A,KC.K_CASTLE_B};
		bool found=true;
		for(int s=0;s<2;s++)
		{
			Dict c=G.Dn(castles.get(names[s],new Dict()));
			// Both castles need a keep cell. If either is missing, both keeps are chosen from the
			// map's start cells instead.
			if(c.has(KC.K_KEEP))kc[s]=_cell(c[KC.K_KEEP]);else found=false;
		}
		if(!found&&!_keeps_from_starts(kc))return KT.ERR_NO_KEEPS;
		for(int s=0;s<2;s++)keep_pos[s]=w.map.cell_center(kc[s]);

		List<List<Vec2>> mids=new List<List<Vec2>>();
		List<string> keys=new List<string>();
		foreach(object o in G.An(raw_block.get(KC.K_LANES,new Arr())))
		{
			Dict ld=G.D(o);
			List<Vec2> pts=new List<Vec2>();
			// Map points are clamped to the playable margin. A lane listed with no points is
			// skipped, and the default key is formatted from the number of lanes kept so far.
			foreach(object cell in G.An(ld.get(KC.K_POINTS,new Arr())))pts.Add(_clamp_world(w.map.cell_center(_cell(cell))));
			if(pts.Count<1)continue;
			mids.Add(pts);
			keys.Add(G.S(ld.get(KC.K_KEY,G.fmt(KC.LANE_KEY_FMT,new object[]{mids.Count}))));
		}
		if(mids.is_empty())_default_lanes(mids,keys);

		Dict castle=G.Dn(cfg.get(KC.K_CASTLE,new Dict()));
		Arr prebuilt=G.An(raw_block.get(KC.K_PREBUILT,new Arr()));
		List<Vec2>[] gate_outs=new List<Vec2>[2];
		for(int s=0;s<2;s++)
		{
			long side=s;
			long slot=king_slot(side);
			Dict c=G.Dn(castles.get(names[s],new Dict()));
			List<Vec2> toward=new List<Vec2>();
			// For each lane, the end facing this castle: the first point for A, the last point for
			// B.
			for(int i=0;i<mids.Count;i++)toward.Add(side==SIDE_A?mids[i][0]:mids[i][mids[i].Count-1]);
			bool has_prebuilt=false;
			foreach(object o in prebuilt)has_prebuilt=has_prebuilt||G.S(G.D(o).get(KC.K_SIDE,""))==names[s];
			Arr half=c.has(KC.K_HALF_SIZE)?G.A(c[KC.K_HALF_SIZE]):G.An(castle.get(KC.K_HALF_SIZE,new Arr{10L,10L}));
			long hx=G.I(half[0]),hz=G.I(half[1]);
			// A prebuilt castle has no generated gates, so its lane ends connect straight to the
			// mid points.
			if(has_prebuilt){_place_prebuilt(prebuilt,names[s],slot,kc[s]);gate_outs[s]=toward;}
			else gate_outs[s]=_ring(slot,kc[s],hx,hz,toward,castle);
			SimBuilding keep=w.entities.get(side==SIDE_A?keep_a:keep_b,null) as SimBuilding;
			if(keep==null)return KT.ERR_NO_KEEP;
			// The keep's hit points are scaled once here and then refilled to full.
			keep.max_hp*=_f(castle,KC.K_KEEP_HP,1);
			keep.hp=keep.max_hp;
			w.players[(int)slot].keep_id=keep.id;
			Vec2 other=w.map.cell_center(kc[1-s]);
			Vec2 away=(keep_pos[s]-other).normalized();
			roost[s]=c.has(KC.K_ROOST)?w.map.cell_center(_cell(c[KC.K_ROOST]))
				:_clamp_world(keep_pos[s]+away*((G.maxi(hx,hz)+7)*w.cs));
			string nest=G.S(castle.get(KC.K_ROOST,""));
			if(nest!=""&&w.data.buildings.has(nest))
			{
				Arr sz=G.An(G.D(w.data.buildings[nest]).get(KC.K_SIZE,new Arr{3L,3L}));
				// Offsets the cell by half the building size so the building sits centred on the
				// roost point.
				Vec2i at=w.nav.to_cell(roost[s])-new Vec2i(G.I(sz[0])/2,G.I(sz[1])/2);
				if(_free_rect(at,new Vec2i(G.I(sz[0]),G.I(sz[1])),0))w.place_building(slot,nest,at,true,false,false,0);
			}
		}

		// Each lane runs from A's gate through its midpoints to B's gate.
		for(int i=0;i<mids.Count;i++)
		{
			Lane ln=new Lane{key=keys[i]};
			// The gate-out point is added only when it differs from the lane's first mid point, so
			// the gate point is never duplicated.
			if(!gate_outs[0][i].is_equal_approx(mids[i][0]))ln.pts.Add(gate_outs[0][i]);
			ln.pts.AddRange(mids[i]);
			if(!gate_outs[1][i].is_equal_approx(mids[i][mids[i].Count-1]))ln.pts.Add(gate_outs[1][i]);
			// A single-point lane is doubled so that it has one segment, which lane_point and
			// lane_t need.
			if(ln.pts.Count<2)ln.pts.Add(ln.pts[0]);
			ln.cum.Add(0);
			// cum[k] is the distance along the lane to point k. len is floored at 1 so fractions
			// never divide by zero.
			for(int k=1;k<ln.pts.Count;k++)ln.cum.Add(ln.cum[k-1]+ln.pts[k].distance_to(ln.pts[k-1]));
			ln.len=G.maxf(ln.cum[ln.cum.Count-1],1);
			lanes.Add(ln);
		}
		_place_defenders(castle);
		_place_chain_towers();
		for(int i=0;i<w.buildings.Count;i++)
		{
			SimBuilding b=w.buildings[i];
			// Index 0 counts A's buildings and index 1 counts B's.
			if(b.alive&&b.is_gate&&is_king_slot(b.owner))gates_built[b.owner==slot_a?0:1]++;
			if(b.alive&&b.is_wall&&!b.is_gate&&is_king_slot(b.owner))walls_built[b.owner==slot_a?0:1]++;
		}
		guard_taken=_f(castle,KC.K_GUARD_TAKEN,1);
		guard_r2=_f(castle,KC.K_GUARD_R,0)*_f(castle,KC.K_GUARD_R,0);
		double struct_hp=_f(castle,KC.K_STRUCT_HP,1);
		// Skipped entirely when the multiplier is 1. Otherwise every king-owned building except
		// the two keeps gets scaled, chain towers and roost buildings included.
		for(int i=0;i<w.buildings.Count&&struct_hp!=1;i++)
		{
			SimBuilding b=w.buildings[i];
			if(b.alive&&is_king_slot(b.owner)&&b.id!=keep_a&&b.id!=keep_b){b.max_hp*=struct_hp;b.hp=b.max_hp;}
		}
		return"";
	}

	/// <summary>Without keeps in the map block, the two start cells furthest apart are
	/// used, or two points across the middle of a wide enough map.</summary>
	public bool _keeps_from_starts(Vec2i[] kc)
	{
		// Keys are sorted so that iteration order, and with it tie-breaking, is the same on every
		// run.
		List<Vec2i> starts=new List<Vec2i>();
		Arr keys=w.map.starts.keys();
		keys.sort();
		foreach(object k in keys)starts.Add((Vec2i)w.map.starts[k]);
		if(starts.Count<2)
		{
			// With fewer than two starts, a map at least 40 cells wide gets keeps on its middle
			// row, one eighth in from each side: at width 80, x = 12 and x = 67.
			if(w.map.width<40)return false;
			kc[0]=new Vec2i(w.map.width/8+2,w.map.height/2);
			kc[1]=new Vec2i(w.map.width-w.map.width/8-3,w.map.height/2);
			return true;
		}
		long best=-1;
		for(int i=0;i<starts.Count;i++)
			for(int j=i+1;j<starts.Count;j++)
			{
				long d=starts[i].distance_squared_to(starts[j]);
				// Strict > keeps the first pair found on a tie. Both keep cells are offset by (2,
				// 2) from their start cells.
				if(d>best){best=d;kc[0]=starts[i]+new Vec2i(2,2);kc[1]=starts[j]+new Vec2i(2,2);}
			}
		return true;
	}

	public Vec2 _clamp_world(Vec2 p)
	{
		Vec2 size=w.map.world_size();
		// Keeps points 6 cells inside every map edge.
		double m=6*w.cs;
		return new Vec2(G.clampf(p.x,m,size.x-m),G.clampf(p.y,m,size.y-m));
	}

	/// <summary>Three lanes bowed out either side of the straight line between the keeps.</summary>
	public void _default_lanes(List<List<Vec2>> mids,List<string> keys)
	{
		// Needs keep_pos already set. Each lane gets four points at 22, 40, 60 and 78 percent of
		// the way between the keeps, pushed sideways by -0.3, 0 or 0.3 of that distance, with only
		// 0.75 of the push at the outer points. With keeps 100 apart, the left lane's points sit
		// 22.5, 30, 30 and 22.5 to the side.
		Vec2 a=keep_pos[0],b=keep_pos[1],d=b-a;
		double len=d.length();
		Vec2 across=new Vec2(-d.y,d.x).normalized();
		double[] offs={-0.3,0,0.3};
		string[] names={KC.LANE_LEFT,KC.LANE_MID,KC.LANE_RIGHT};
		double[] along={0.22,0.4,0.6,0.78};
		double[] bend={0.75,1,1,0.75};
		for(int l=0;l<3;l++)
		{
			List<Vec2> pts=new List<Vec2>();
			for(int n=0;n<along.Length;n++)pts.Add(_clamp_world(a+d*along[n]+across*(offs[l]*len*bend[n])));
			mids.Add(pts);
			keys.Add(names[l]);
		}
	}

	public void _place_prebuilt(Arr list,string side,long slot,Vec2i keep_center)
	{
		// Only entries for this side with a known building key are placed. The first keep building
		// placed becomes the keep.
		bool keep_set=false;
		foreach(object o in list)
		{
			Dict e=G.D(o);
			if(G.S(e.get(KC.K_SIDE,""))!=side)continue;
			string key=G.S(e.get(KC.K_KEY,""));
			if(!w.data.buildings.has(key))continue;
			SimBuilding b=w.place_building(slot,key,_cell(e[KC.K_CELL]),true,false,false,G.I(e.get(KC.K_ROTATION,0L)));
			if(key==G.S(w.rules[KC.K_KEEP_BUILDING])&&!keep_set){keep_set=true;_set_keep(slot,b);}
		}
		// If the list had no keep for this side, a keep is placed with its corner 2 cells up and
		// left of the keep cell.
		if(!keep_set)_set_keep(slot,w.place_building(slot,G.S(w.rules[KC.K_KEEP_BUILDING]),keep_center-new Vec2i(2,2),true,false,false,0));
	}

	public void _set_keep(long slot,SimBuilding b)
	{
		if(b==null)return;
		// Any slot other than slot_a is treated as B's.
		if(slot==slot_a)keep_a=b.id;else keep_b=b.id;
	}

	public bool _free_rect(Vec2i cell,Vec2i size,long pad)
	{
		// Checks the rectangle plus pad cells on every side. Cells on the outer map row, cells
		// that are not free for navigation, and water cells all fail.
		for(long z=-pad;z<size.y+pad;z++)
			for(long x=-pad;x<size.x+pad;x++)
			{
				Vec2i c=cell+new Vec2i(x,z);
				if(!(c.x>=1&&c.y>=1&&c.x<w.map.width-1&&c.y<w.map.height-1&&w.nav.is_free(c))||w.map.is_water(c))return false;
			}
		return true;
	}

	public SimBuilding _try_place(long slot,string key,Vec2i cell)
	{
		// Returns null without placing anything when the key is empty or unknown or the area is
		// taken. Overlapping ring pieces, such as walls on corner cells, are therefore just
		// skipped.
		if(key==""||!w.data.buildings.has(key))return null;
		Arr sz=G.An(G.D(w.data.buildings[key]).get(KC.K_SIZE,new Arr{1L,1L}));
		if(!_free_rect(cell,new Vec2i(G.I(sz[0]),G.I(sz[1])),0))return null;
		return w.place_building(slot,key,cell,true,false,false,0);
	}

	/// <summary>A walled ring around the keep: corner towers, a gate on the side facing
	/// each lane (lanes that arrive close together share one), walls and the inner
	/// buildings. Returns, per lane, the point just outside its gate.</summary>
	public List<Vec2> _ring(long slot,Vec2i c,long hx,long hz,List<Vec2> toward,Dict castle)
	{
		// The keep goes first, so later ring pieces cannot take its cells. x0..x1 and z0..z1 are
		// the wall lines, hx and hz cells out from the keep cell.
		_set_keep(slot,w.place_building(slot,G.S(w.rules[KC.K_KEEP_BUILDING]),c-new Vec2i(2,2),true,false,false,0));
		long x0=c.x-hx,x1=c.x+hx,z0=c.y-hz,z1=c.y+hz;
		string corner=G.S(castle.get(KC.K_CORNER,KC.K_CORNER_DEFAULT));
		// Corner pieces on the high sides are placed one cell in from x1 and z1.
		foreach(Vec2i at in new[]{new Vec2i(x0,z0),new Vec2i(x1-1,z0),new Vec2i(x0,z1-1),new Vec2i(x1-1,z1-1)})
			_try_place(slot,corner,at);
		// A gate is (edge, position along it): 0 east, 1 west, 2 north, 3 south.
		List<Vec2i> gates=new List<Vec2i>();
		List<Vec2> outs=new List<Vec2>();
		Vec2 center=w.map.cell_center(c);
		for(int i=0;i<toward.Count;i++)
		{
			Vec2 v=toward[i]-center;
			long edge,along;
			// The gate edge follows the dominant axis of the direction to the lane end. The
			// position along the edge projects that direction onto the edge, minus 1, and is
			// clamped 4 cells from each corner. With c = (50, 50), hx = hz = 10 and a direction of
			// (10, 3), the gate goes on the east edge at 50 + round(3) - 1 = 52.
			if(G.absf(v.x)>=G.absf(v.y))
			{
				edge=v.x>=0?0:1;
				along=G.clampi(c.y+G.roundi(v.y/G.maxf(G.absf(v.x),0.001)*hx)-1,z0+4,z1-5);
			}
			else
			{
				edge=v.y>=0?3:2;
				along=G.clampi(c.x+G.roundi(v.x/G.maxf(G.absf(v.y),0.001)*hz)-1,x0+4,x1-5);
			}
			Vec2i g=new Vec2i(edge,along);
			bool shared=false;
			for(int k=0;k<gates.Count;k++)
				if(gates[k].x==edge&&G.absi(gates[k].y-along)<6){g=gates[k];shared=true;break;}
			if(!shared)gates.Add(g);
			outs.Add(_gate_out(g,x0,x1,z0,z1));
		}
		HashSet<Vec2i> gate_cells=new HashSet<Vec2i>();
		string gate_key=G.S(castle.get(KC.K_GATE,KC.K_GATE_DEFAULT));
		string flank=G.S(castle.get(KC.K_GATE_FLANK,""));
		for(int i=0;i<gates.Count;i++)
		{
			Vec2i at=_gate_cell(gates[i],x0,x1,z0,z1);
			// The 2×2 gate footprint is reserved so that the wall loops below leave the opening
			// clear.
			for(int dz=0;dz<2;dz++)for(int dx=0;dx<2;dx++)gate_cells.Add(at+new Vec2i(dx,dz));
			_try_place(slot,gate_key,at);
			if(flank!="")
			{
				// Flank pieces sit 2 cells either side along the wall: along z for east and west
				// gates, along x for north and south ones.
				Vec2i step=gates[i].x<=1?new Vec2i(0,1):new Vec2i(1,0);
				_try_place(slot,flank,at-step*2);
				_try_place(slot,flank,at+step*2);
			}
		}
		string wall=G.S(castle.get(KC.K_WALL,KC.K_WALL_DEFAULT));
		for(long x=x0;x<=x1;x++)
			foreach(Vec2i at in new[]{new Vec2i(x,z0),new Vec2i(x,z1)})if(!gate_cells.Contains(at))_try_place(slot,wall,at);
		for(long z=z0+1;z<z1;z++)
			foreach(Vec2i at in new[]{new Vec2i(x0,z),new Vec2i(x1,z)})if(!gate_cells.Contains(at))_try_place(slot,wall,at);
		Arr inner=G.An(castle.get(KC.K_INNER,new Arr()));
		// Inner buildings take up to four quadrant spots halfway to the walls, each centred by
		// half its size. Entries beyond four are ignored.
		long ox=hx/2+1,oz=hz/2+1;
		Vec2i[] spots={new Vec2i(ox,oz),new Vec2i(-ox,oz),new Vec2i(ox,-oz),new Vec2i(-ox,-oz)};
		for(int i=0;i<inner.Count&&i<spots.Length;i++)
		{
			string key=G.S(inner[i]);
			if(!w.data.buildings.has(key))continue;
			Arr sz=G.An(G.D(w.data.buildings[key]).get(KC.K_SIZE,new Arr{3L,3L}));
			_try_place(slot,key,c+spots[i]-new Vec2i(G.I(sz[0])/2,G.I(sz[1])/2));
		}
		return outs;
	}

	public static Vec2i _gate_cell(Vec2i g,long x0,long x1,long z0,long z1)
	{
		// Returns the top-left cell of the gate's 2×2 footprint. East and south gates sit one cell
		// in from x1 or z1 so that they stay on the wall line.
		switch(g.x)
		{
			case 0:return new Vec2i(x1-1,g.y);
			case 1:return new Vec2i(x0,g.y);
			case 2:return new Vec2i(g.y,z0);
			default:return new Vec2i(g.y,z1-1);
		}
	}

	public Vec2 _gate_out(Vec2i g,long x0,long x1,long z0,long z1)
	{
		Vec2i o;
		switch(g.x)
		{
			// The point 5 cells outside the wall and one cell into the gate's span, converted to
			// world units and kept inside the map margin.
			case 0:o=new Vec2i(x1+5,g.y+1);break;
			case 1:o=new Vec2i(x0-5,g.y+1);break;
			case 2:o=new Vec2i(g.y+1,z0-5);break;
			default:o=new Vec2i(g.y+1,z1+5);break;
		}
		return _clamp_world(new Vec2(o)*w.cs);
	}

	/// <summary>A row of defenders just inside every gate of both castles.</summary>
	public void _place_defenders(Dict castle)
	{
		// Defenders are not tracked, so they never march, never count toward alive or the side
		// cap, and never feed the front.
		Dict units=G.Dn(castle.get(KC.K_DEFENDERS,new Dict()));
		for(long side=SIDE_A;side<=SIDE_B;side++)
		{
			long slot=king_slot(side);
			SimBuilding keep=keep_of(side);
			if(keep==null)continue;
			for(int i=0;i<w.buildings.Count;i++)
			{
				SimBuilding g=w.buildings[i];
				if(!g.alive||g.owner!=slot||!g.is_gate)continue;
				Vec2 inward=(keep.pos-g.pos).normalized();
				foreach(object key in units.keys())
				{
					for(long j=0;j<G.I(units[key]);j++)
					{
						Vec2 across=new Vec2(-inward.y,inward.x);
						// Each unit key forms a row 3 cells inside the gate, centred across it
						// with 1.8 spacing. Three units stand at -1.8, 0 and +1.8. Rows of
						// different keys use the same offsets.
						Vec2 at=g.pos+inward*(3*w.cs)+across*((j-(G.I(units[key])-1)*0.5)*1.8);
						SimUnit u=_spawn(slot,G.S(key),at);
						if(u!=null)u.stance=UT.STANCE_DEFENSIVE;
					}
				}
			}
		}
	}

	/// <summary>B's towers beside the roads, one per lane up to the configured count,
	/// on the nearest free spot to alternating sides of the lane.</summary>
	public void _place_chain_towers()
	{
		// Nothing is placed unless a positive count is configured and the tower building exists.
		Dict ch=G.Dn(cfg.get(KC.K_CHAIN,new Dict()));
		string key=G.S(ch.get(KC.K_KEY,KC.K_CHAIN_TOWER));
		long max=G.I(ch.get(KC.K_COUNT,0L));
		if(max<=0||!w.data.buildings.has(key))return;
		long owner=king_slot(SIDE_B);
		Arr sz=G.An(G.D(w.data.buildings[key]).get(KC.K_SIZE,new Arr{2L,2L}));
		Vec2i size=new Vec2i(G.I(sz[0]),G.I(sz[1]));
		double at_t=_f(ch,KC.K_PROGRESS,0.66);
		double off=_f(ch,KC.K_OFFSET,7);
		for(int i=0;i<lanes.Count&&chain_towers<max;i++)
		{
			Lane ln=lanes[i];
			Vec2 mid=lane_point(ln,at_t);
			// The lane direction is taken from points 0.02 of the lane on either side of the spot,
			// so the sideways offset (default 7) is square to the road. Even lanes place to one
			// side and odd lanes to the other.
			Vec2 dir=(lane_point(ln,G.minf(at_t+0.02,1))-lane_point(ln,G.maxf(at_t-0.02,0))).normalized();
			Vec2 spot=_clamp_world(mid+new Vec2(-dir.y,dir.x)*(i%2==0?off:-off));
			Vec2i origin=w.nav.to_cell(spot)-new Vec2i(size.x/2,size.y/2);
			Vec2i best=new Vec2i(-1,-1);
			long bd=long.MaxValue;
			// Scans a 13×13 cell window for the free rectangle, with one cell of padding, closest
			// to the wanted spot. Strict < keeps the first hit in scan order on ties, and a lane
			// with no free spot gets no tower.
			for(long dz=-6;dz<=6;dz++)
				for(long dx=-6;dx<=6;dx++)
				{
					long d=dx*dx+dz*dz;
					Vec2i c=origin+new Vec2i(dx,dz);
					if(d<bd&&_free_rect(c,size,1)){best=c;bd=d;}
				}
			if(best.x<0)continue;
			SimBuilding b=w.place_building(owner,key,best,true,false,false,0);
			if(b==null)continue;
			// Chain mode is set on each tower placed here, and only placed towers count toward the
			// maximum.
			b.chain_mode=true;
			chain_towers++;
		}
	}

	public static bool is_mode(string mode)=>mode==MODE;
	public static Dict config(GameData data)=>G.Dn(data.rules.get(MODE,new Dict()));

	/// <summary>The players' configs with the two kings appended as the top two slots.</summary>
	public static Arr with_kings(GameData data,Arr cfgs)
	{
		// The returned slots are the pilots first (at most the configured maximum, default 4),
		// then king A, then king B. The constructor relies on this order.
		Dict kc=config(data);
		Arr all=new Arr();
		long max=G.I(kc.get(KC.K_MAX_PILOTS,4L));
		for(int i=0;i<cfgs.Count&&i<max;i++)
		{
			// Each pilot config is copied before the team, hero and pilot kind are written, so the
			// caller's array is left untouched.
			Dict pc=G.D(cfgs[i]).duplicate(false);
			pc[KC.K_TEAM]=0L;
			pc[KC.K_HERO_ID]=hero_choice(data,pc);
			pc[KC.K_PILOT_KIND]=G.S(pc[KC.K_HERO_ID])!=""?KC.K_HERO:KC.K_DRAGON;
			all.Add(pc);
		}
		Dict castles=G.Dn(kc.get(KC.K_CASTLES,new Dict()));
		string[] names={KC.K_CASTLE_A,KC.K_CASTLE_B};
		for(int j=0;j<2;j++)
		{
			Dict c=G.Dn(castles.get(names[j],new Dict()));
			// King slots are their index in the new array. King A joins team 0 alongside the
			// pilots and king B is alone on team 1.
			all.Add(new Dict{{KC.K_SLOT,(long)all.Count},{KC.K_TEAM,(long)j},{KC.K_PLAYER_ID,KC.KING_ID_PREFIX+names[j]},
				{KC.K_NAME,G.S(c.get(KC.K_NAME,j==0?KT.KING_A_NAME:KT.KING_B_NAME))},{KC.K_HOUSE,G.S(c.get(KC.K_HOUSE,""))},
				{KC.K_HERO,""},{KC.K_HERO_ID,""}});
		}
		return all;
	}

	/// <summary>The hero a player picked, if he flies as a hero and the hero has a unit.</summary>
	public static string hero_choice(GameData data,Dict pc)
	{
		// Returns "" unless the player flies as a hero, named a hero, and that hero's definition
		// has a unit. with_kings then sets the pilot kind back to dragon.
		if(G.S(pc.get(KC.K_PILOT_KIND,KC.K_DRAGON))!=KC.K_HERO)return"";
		string id=G.S(pc.get(KC.K_HERO,""));
		Dict def=G.Dn(G.Dn(data.heroes.get(KC.K_HERO_DEFS,new Dict())).get(id,new Dict()));
		return id!=""&&G.S(def.get(KC.K_UNIT,""))!=""?id:"";
	}

	/// <summary>Pilots on the field. The top two slots are the kings' castles and
	/// every slot below is a player.</summary>
	public long pilot_count()=>slot_a;
	/// <summary>The king's attack floor — a per-count table if set, else the base
	/// value plus a step for every pilot past the first.</summary>
	public double king_attack_min()
	{
		// A per-count table wins when present. Otherwise the default is 25 plus a per-pilot step
		// beyond the first, so a step of 5 with 3 pilots gives 35. Either way the result is never
		// below 5.
		Dict kc=G.Dn(cfg.get(KC.K_KING,new Dict()));
		return G.maxf(by_pilots(kc,KC.K_KING_ATTACK_MIN,
			_f(kc,KC.K_KING_ATTACK_MIN,25)+_f(kc,KC.K_KING_ATTACK_MIN_EA,0)
			*G.maxi(pilot_count()-1,0)),5);
	}
	/// <summary>A slot that fights as a pilot. The kings sit at the top.</summary>
	public bool is_pilot(long slot)=>slot>=0&&slot<slot_a;
	/// <summary>
	/// Slot tests used throughout to tell the king slots from the pilot slots.
	/// </summary>
	public bool is_king_slot(long slot)=>slot==slot_a||slot==slot_b;
	public long king_slot(long side)=>side==SIDE_A?slot_a:slot_b;
	public long side_of_owner(long owner)=>owner==slot_a?SIDE_A:owner==slot_b?SIDE_B:-1;
	/// <summary>
	/// Reads a number with a default. All config lookups in this class go through it or through G.I
	/// on an explicit default.
	/// </summary>
	public double _f(Dict d,string k,double dflt)=>G.F(d.get(k,dflt));
	/// <summary>A value that moves with the player count — a per-count table under
	/// the key plus its suffix, else the linear value given.</summary>
	public double by_pilots(Dict d,string key,double linear)
	{
		// A table under the key plus the by-pilots suffix is indexed by pilot count minus one,
		// clamped to its ends. [1, 1.3, 1.6] with 5 pilots gives 1.6. An empty or missing table
		// gives the linear value.
		if(d.get(key+KC.K_BY_PILOTS,null) is Arr a&&a.Count>0)
			return G.F(a[(int)G.clampi(pilot_count()-1,0,a.Count-1)]);
		return linear;
	}
	/// <summary>
	/// Truncated to whole ticks and never below 1. This keeps every tick % ticks(...) test in
	/// update and _update_calls from dividing by zero.
	/// </summary>
	public long ticks(double s)=>G.maxi(G.I(s*w.tick_rate),1);
	public double minute()=>(double)w.tick/(w.tick_rate*60);

	public string setup()
	{
		// Non-pilot slots lose any hero choice, and each king slot takes the castle name from
		// config when one is set.
		foreach(SimPlayer p in w.players)
		{
			if(!is_pilot(p.slot))p.hero="";
			if(is_king_slot(p.slot))p.display_name=G.S(G.Dn(G.Dn(cfg.get(KC.K_CASTLES,new Dict()))
				.get(p.slot==slot_a?KC.K_CASTLE_A:KC.K_CASTLE_B,new Dict())).get(KC.K_NAME,p.display_name));
		}
		string err=_build_layout();
		if(err!="")return err;
		// Every pilot shares king A's keep.
		foreach(SimPlayer p in w.players)if(is_pilot(p.slot))p.keep_id=keep_a;
		long n=pilot_count();
		// The enemy grows with the number of pilots — a per-count table if one is set.
		b_mult=by_pilots(cfg,KC.K_B_MULT_BY_PILOTS,1+_f(cfg,KC.K_B_MULT_EA,0)*G.maxi(n-1,0));
		next_wave=ticks(_f(cfg,KC.K_WAVE_FIRST,15));
		// Pilots are set up after the layout because dragons spawn at the roost. Kings need the
		// lanes for their call lane. The finale needs lanes too. Losses are recorded last, so the
		// baseline includes every structure placed.
		_setup_dragons();
		_kings_take_keep();
		_setup_calls();
		_setup_progression();
		_setup_finale();
		_setup_losses();
		return"";
	}

	public void update()
	{
		if(w.finished)return;
		// Queued spawns are taken before a new wave is queued, so a wave issued on this tick
		// starts appearing on the next one.
		_spawn_some();
		if(w.tick>=next_wave)
		{
			// Waiting summons go in ahead of the wave requests. Both sides are queued on the same
			// tick.
			_wave_summons();
			_wave(SIDE_A);_wave(SIDE_B);
			waves_sent++;
			next_wave=w.tick+ticks(_f(cfg,KC.K_WAVE_EVERY,30));
			w.emit_public(new Dict{[NT.class_]=NT.KB_WAVE,[NT.n]=waves_sent,[NT.phase]=phase_index()});
		}
		_update_finale();
		// Marching runs after the finale update, so kings switched to the finale lane move on the
		// same tick. The front is sampled after marching has moved units on.
		_march();
		if(w.tick%ticks(_f(G.Dn(cfg.get(KC.K_CLIENT_STATE,new Dict())),KC.K_FRONT_SAMPLE,2))==0)_sample_front();
		_update_dragons();
		_update_heroes();
		_update_calls();
		if(w.tick%_state_every==0)w.emit_public(state_msg());
		if(w.tick%ticks(_f(cfg,KC.K_HISTORY_EVERY,30))==0)history.Add(G.roundi(overall_front()*1000));
	}

	public long phase_index()
	{
		Arr st=G.An(cfg.get(KC.K_STAGES,new Arr()));
		long p=0;double t=minute();
		// Takes the last stage whose start minute has passed, by list position. With stages from
		// 0, 10 and 25, minute 12 gives 1.
		for(int i=0;i<st.Count;i++)if(_f(G.D(st[i]),KC.K_STAGE_FROM,0)<=t)p=i;
		return p;
	}

	public Dict composition()
	{
		Arr st=G.An(cfg.get(KC.K_STAGES,new Arr()));
		// An empty stages list gives an empty composition, and then waves spawn nothing.
		if(st.Count==0)return new Dict();
		return G.Dn(G.D(st[(int)phase_index()]).get(KC.K_UNITS,new Dict()));
	}

	public double production_mult(long side)
		=>side==SIDE_A?_f(cfg,KC.K_A_PRODUCTION,0.85):b_mult;

	/// <summary>
	/// Each side may have half the total unit limit alive, 180 by default.
	/// </summary>
	public long side_cap()=>G.I(cfg.get(KC.K_TOTAL_UNIT_MAX,360L))/2;

	public string unit_key(string k)=>k==KC.K_STONE?G.S(cfg.get(KC.K_STONE,BK.archer)):k;

	public long role_of(string k)
	{
		if(k==KC.K_STONE)return ROLE_TOWER;
		if(k==KC.K_RAM)return ROLE_RAM;
		return ROLE_TROOP;
	}

	public void _wave(long side)
	{
		Dict comp=composition();
		// Production is also cut by structure losses through strength. For example, 0.85 × 0.9 =
		// 0.765.
		double m=production_mult(side)*strength(side);
		for(int li=0;li<lanes.Count;li++)
		{
			long k=0;
			foreach(object rk in comp.keys())
			{
				string key=G.S(rk);
				string akey=G.fmt(KC.K_ACC_KEY,new object[]{side,li,key});
				// Fractions carry over per side, lane and unit key. A count of 4 at 0.765 gives
				// 3.06: 3 units spawn and 0.06 is kept for the next wave.
				double q=G.F(acc.get(akey,0.0))+G.F(comp[rk])*m;
				long n=G.floori(q+1e-9);
				acc[akey]=q-n;
				// k numbers requests within the lane across all unit keys, so _lane_spawn lines
				// them up in rows instead of stacking them.
				for(long j=0;j<n;j++){spawn_queue.Add(new SpawnReq{side=side,lane=li,key=unit_key(key),role=role_of(key),k=k});k++;}
			}
		}
	}

	public void _spawn_some()
	{
		// Handles the configured number of requests per tick (default 6, at least 1), or fewer
		// when the queue is shorter.
		long n=G.mini(G.maxi(G.I(cfg.get(KC.K_SPAWNS,6L)),1),spawn_queue.Count);
		for(long i=0;i<n;i++)
		{
			SpawnReq s=spawn_queue[0];spawn_queue.RemoveAt(0);
			// Once a side is at its cap, wave requests are discarded and counted as dropped rather
			// than waiting. Summons bypass the cap.
			if(alive[s.side]>=side_cap()&&s.summon==0){dropped++;continue;}
			SimUnit u=_spawn(king_slot(s.side),s.key,_lane_spawn(s.lane,s.side,s.k));
			// Progression hears about every summon spawn attempt, including those that returned
			// null.
			if(s.summon!=0)w.prog?.on_spawned(s.summon,u);
			if(u==null)continue;
			_track(u,s.side,s.lane,s.role);
			Track t=tracks[tracks.Count-1];
			w.ai.order_move(u,waypoint(s.lane,t.wp)+_jitter(u),true);
		}
	}

	public SimUnit _spawn(long slot,string key,Vec2 at)
	{
		// Returns null when the unit key is unknown or the owning player has no definition for it.
		if(!w.data.units.has(key)||w.players[(int)slot].unit_def(key).is_empty())return null;
		SimUnit u=w.spawn_unit(slot,key,at);
		u.stance=UT.STANCE_AGGRESSIVE;
		return u;
	}

	public void _track(SimUnit u,long side,long lane,long role)
	{
		// The starting waypoint is the first lane point after the spawn end: index 1 for A,
		// second-to-last for B.
		tracks.Add(new Track{id=u.id,side=side,lane=lane,wp=(side==SIDE_A)?1:lanes[(int)lane].pts.Count-2,role=role});
		spawned[side]++;alive[side]++;
		peak_units=G.maxi(peak_units,alive[SIDE_A]+alive[SIDE_B]);
	}

	public Vec2 _lane_spawn(long li,long side,long k)
	{
		Lane ln=lanes[(int)li];
		Vec2 p=(side==SIDE_A)?ln.pts[0]:ln.pts[ln.pts.Count-1];
		Vec2 q=(side==SIDE_A)?ln.pts[1]:ln.pts[ln.pts.Count-2];
		Vec2 f=(q-p).normalized();
		Vec2 sd=new Vec2(-f.y,f.x);
		// Five per row, 1.8 apart across the lane, with rows stepping 1.8 back from the end point.
		// k = 7 gives the middle of the second row, and k = 0 is 3.6 to one side in the front row.
		double lat=(k%5)-2, back=(double)(k/5);
		return p+sd*(lat*1.8)-f*(back*1.8);
	}

	public Vec2 waypoint(long li,long wp)
	{
		Lane ln=lanes[(int)li];
		// Out-of-range indices are clamped to the lane's ends.
		return ln.pts[(int)G.clampi(wp,0,ln.pts.Count-1)];
	}

	/// <summary>One group order for a wave that leaves together, each member keeping
	/// half its offset from the first so they do not all stop on one point.</summary>
	public void _send_group(List<SimUnit> group,long side,long li,bool together=false)
	{
		if(group.is_empty())return;
		double shared=0;
		// A group that keeps together is given the slowest member's base speed. Otherwise the
		// shared speed is 0 and no common speed is passed.
		if(together)
		{
			shared=double.PositiveInfinity;
			for(int i=0;i<group.Count;i++)shared=G.minf(shared,group[i].base_speed);
		}
		Arr members=new Arr(), at=new Arr();
		Vec2 goal=waypoint(li,(side==SIDE_A)?1:lanes[(int)li].pts.Count-2);
		for(int i=0;i<group.Count;i++){members.Add(group[i]);at.Add(goal+(group[i].pos-group[0].pos)*0.5);}
		w.ai.order_group_move(members,at,true,shared);
	}

	public void _march()
	{
		// Each unit gets its march step once per second, on the tick where id mod tick rate equals
		// the tick phase. At 20 ticks per second, unit 43 acts when tick % 20 == 3, which spreads
		// the work across ticks.
		long phase=w.tick%w.tick_rate;
		// The sweep runs on the whole second, so dead tracks are dropped on the same
		// tick every time.
		bool sweep=phase==0;
		// On the sweep tick every track is checked for death. On other ticks only the tracks whose
		// turn it is are checked.
		for(int i=0;i<tracks.Count;i++)
		{
			Track t=tracks[i];
			if(t.id%w.tick_rate!=phase&&!sweep)continue;
			SimUnit u=w.entities.get(t.id,null) as SimUnit;
			if(u==null||!u.alive)
			{
				// A death is counted once, and the track is then marked with id -1 so it is not
				// counted again and is removed by the next sweep.
				if(t.id>=0){lost[t.side]++;alive[t.side]--;t.id=-1;}
				continue;
			}
			if(t.id%w.tick_rate!=phase)continue;
			_march_unit(u,t);
		}
		if(sweep)tracks=tracks.filter(t=>t.id>=0);
	}

	public void _march_unit(SimUnit u,Track t)
	{
		if(t.role==ROLE_KING||t.role==ROLE_GUARD)
		{
			if(finale_on)_finale_march(u,t);else _hold_keep(u,t);
			return;
		}
		// Held inside, striking on its own, or climbing.
		if(u.garrison_id!=0||u.order==UT.ORDER_ATTACK||u.order==UT.ORDER_CLIMB)return;
		Lane ln=lanes[(int)t.lane];
		long dir=(t.side==SIDE_A)?1:-1;
		long end=(t.side==SIDE_A)?ln.pts.Count-1:0;
		bool at_keep=t.wp==end;
		bool leads=t.role==ROLE_KING||t.role==ROLE_GUARD;
		// A waypoint counts as reached when the unit is moving and within 6 units of it, and the
		// last waypoint is never treated as passed.
		bool reached=u.order==UT.ORDER_MOVE&&!at_keep&&u.pos.distance_to(waypoint(t.lane,t.wp))<6;
		if(reached&&(!leads||_front_allows(t,t.wp+dir)))
		{
			t.wp+=dir;
			w.ai.order_move(u,waypoint(t.lane,t.wp)+_jitter(u),true,_pace(t));
			return;
		}
		// Any other running order clears the idle mark, so the assault retry wait only starts
		// counting once the unit is really idle.
		if(u.order!=UT.ORDER_NONE){t.idle_since=-1;return;}
		if(leads&&!(at_keep?_breached(t.side):_front_allows(t,t.wp+dir)))return;
		// An idle unit short of the end is sent on to the next waypoint. The finale pace from
		// _pace is passed along, which is 0 for every unit outside the finale.
		if(!at_keep){t.wp+=dir;w.ai.order_move(u,waypoint(t.lane,t.wp)+_jitter(u),true,_pace(t));return;}
		// At the last waypoint — the enemy keep or the gate in front of it.
		_assault(u,t);
	}

	/// <summary>Does the line allow a unit to pass the waypoint at <c>wp</c>? One the
	/// line has come past, within the tolerance, does; the enemy keep only once the
	/// castle is breached.</summary>
	public bool _front_allows(Track t,long wp)
	{
		// For the end waypoint, the answer depends on a breach. For the others, the waypoint's
		// lane fraction must be within tolerance of the front. With a front of 0.5 and tolerance
		// 0.05, A may pass waypoints at up to 0.55 and B at 0.45 or beyond.
		Lane ln=lanes[(int)t.lane];
		long end=(t.side==SIDE_A)?ln.pts.Count-1:0;
		if(wp==end)return _breached(t.side);
		double tt=lane_t(ln,waypoint(t.lane,wp));
		double tol=_f(G.Dn(cfg.get(KC.K_KING,new Dict())),KC.K_FRONT_TOLERANCE,0.05);
		return t.side==SIDE_A?tt<=ln.front+tol:tt>=ln.front-tol;
	}

	/// <summary>The enemy castle is open once one of its gates has fallen and its
	/// keep is down to the breach fraction of its hit points.</summary>
	public bool _breached(long side)
	{
		// A breach needs fewer living enemy gates than the enemy castle was built with, so at
		// least one has fallen.
		long enemy=king_slot(1-side);
		long gates=0;
		for(int i=0;i<w.buildings.Count;i++)
		{
			SimBuilding b=w.buildings[i];
			if(b.alive&&b.owner==enemy&&b.is_gate)gates++;
		}
		if(gates>=gates_built[side==SIDE_A?1:0])return false;
		SimBuilding k=keep_of(1-side);
		// The keep must also be at or below the breach fraction of its hit points (default half).
		// A missing keep never counts as breached.
		return k!=null&&k.hp<=k.max_hp*_f(G.Dn(cfg.get(KC.K_KING,new Dict())),KC.K_BREACH_FRAC,0.5);
	}

	/// <summary>What a line troop marches at in the finale: the slowest of its kings' party.</summary>
	public double _pace(Track t)
		=>(t.role!=ROLE_KING&&t.role!=ROLE_GUARD&&king_speed[t.side]>0
			&&king_speed[t.side]<double.PositiveInfinity)?king_speed[t.side]:0.0;

	/// <summary>
	/// Depends only on the unit id, so the same unit always gets the same offset: a radius between
	/// 1 and 3.4 at an angle stepped by id.
	/// </summary>
	public Vec2 _jitter(SimUnit u)
	{
		double a=(u.id*2.399963)%(2*System.Math.PI);
		return DetMath.dir(a)*(1+(u.id%4)*0.8);
	}

	public void _assault(SimUnit u,Track t)
	{
		// Attempts are spaced by the retry interval (default 6 s), measured from the last attempt.
		if(t.idle_since>=0&&w.tick-t.idle_since<ticks(_f(cfg,KC.K_RETRY_SEC,6)))return;
		t.idle_since=w.tick;
		long enemy=(t.side==SIDE_A)?SIDE_B:SIDE_A;
		SimBuilding keep=w.entities.get((enemy==SIDE_A)?keep_a:keep_b,null) as SimBuilding;
		if(keep==null||!keep.alive)return;
		// The gate is worked out once per lane and kept for a while, not on every retry.
		SimBuilding gate=w.entities.get(siege_gate(enemy,t.lane),null) as SimBuilding;
		if(t.role==ROLE_RAM)
		{
			// The ram goes for the lane's gate, else the nearest gate or wall, else the keep.
			SimBuilding wall=gate??_nearest_building(u.pos,king_slot(enemy),true,false)
				??_nearest_building(u.pos,king_slot(enemy),false,true);
			// The ram targets the lane's gate, then the nearest gate, then the nearest wall, and
			// finally the keep when nothing else stands.
			w.ai.order_attack(u,wall??keep);
		}
		else if(t.role==ROLE_TOWER)
		{
			// Tower units only go for walls, and do nothing once no wall stands.
			SimBuilding wall=_nearest_building(u.pos,king_slot(enemy),false,true);
			if(wall!=null)w.ai.order_attack(u,wall);
		}
		else
		{
			// A ladder bearer climbs when a ladder of its own team stands near.
			if(u.classes.has(BK.climb))
			{
				for(int i=0;i<w.siege.ladders.Count;i++)
				{
					SimUnit l=w.siege.ladders[i];
					if(l.alive&&l.team==u.team&&l.ladder_wall!=0&&l.pos.distance_to(u.pos)<=12)
						{w.siege.order_climb(new List<SimUnit>{u},l);return;}
				}
			}
			if(gate!=null&&gate.alive)
			{
				// Far from the gate, go to the approach the search ended on first.
				Vec2 infront=siege_approach(enemy,t.lane);
				// A unit farther than the goal distance plus 6 from the gate walks first to the
				// approach point where the path search ended, if one was found and it is more than
				// 4 away. Otherwise it attacks the gate.
				if(gate.edge_distance(u.pos)>_f(cfg,KC.K_SIEGE_GOAL_D,3.5)+6
					&&infront.x<double.PositiveInfinity&&u.pos.distance_to(infront)>4)
					w.ai.order_move(u,infront+_jitter(u),true);
				else w.ai.order_attack(u,gate);
			}
			else if(u.pos.distance_to(keep.pos)>4)w.ai.order_move(u,keep.pos+_jitter(u),true);
		}
	}

	/// <summary>One lane's gate for a side's castle to be cut — kept for
	/// <c>kings_retry</c> seconds while it stands. Only searched when the way to the
	/// keep is closed.</summary>
	public long siege_gate(long side,long lane)
	{
		// side is the castle being attacked, not the attacking side.
		string key=side+KG.S+lane;
		Arr c=siege_cache.get(key,null) as Arr;
		if(c!=null&&w.tick-G.I(c[0])<ticks(_f(cfg,KC.K_RETRY_SEC,6)))
		{
			SimBuilding hit=w.entities.get(G.I(c[1]),null) as SimBuilding;
			// A cached result is reused inside the retry window when it was "no gate needed" (0)
			// or its gate still stands. A fallen gate forces a new search.
			if(G.I(c[1])==0||(hit!=null&&hit.alive))return G.I(c[1]);
		}
		long gate=0;Vec2 ap=Vec2.INF;
		SimBuilding k=keep_of(side);
		if(k!=null&&k.alive)
		{
			Lane ln=lanes[(int)lane];
			// The search starts at the lane end in front of this castle and aims at the keep's
			// spawn point. The opposite side is passed to the path search.
			Vec2 start=(side==SIDE_A)?ln.pts[0]:ln.pts[ln.pts.Count-1];
			long goal=(side==SIDE_A)?SIDE_B:SIDE_A;
			Vec2 spawn=w.find_spawn_point(k,w.players[(int)king_slot(side)].team,w.tick);
			// One search to learn whether the keep is walled off, then a walk to each
			// gate; the shortest one reached wins.
			w.nav.find_path(goal,start,spawn,false);
			// A partial path means the keep cannot be reached. Only then is each of the castle's
			// living gates tried.
			if(w.nav.last_partial)
			{
				long best=long.MaxValue;long en=king_slot(side);
				for(int i=0;i<w.buildings.Count;i++)
				{
					SimBuilding b=w.buildings[i];
					if(!b.alive||b.owner!=en||!b.is_gate)continue;
					List<Vec2> p=w.nav.find_path(goal,start,b.pos,false);
					// Gates whose partial path stops farther than the goal distance from them are
					// skipped as unreachable.
					if(w.nav.last_partial&&b.edge_distance(w.nav.last_end)>_f(cfg,KC.K_SIEGE_GOAL_D,3.5))continue;
					// The path with the fewest points wins. Strict < keeps the earlier building on
					// a tie, and the path's end point is kept as the approach.
					if(p.Count<best){best=p.Count;gate=b.id;ap=w.nav.last_end;}
				}
			}
		}
		// The result is cached even when it is 0, together with the approach point, which stays
		// infinite when no gate was chosen.
		siege_cache[key]=new Arr{w.tick,gate,ap};
		return gate;
	}

	/// <summary>The approach the gate's search ended on.</summary>
	public Vec2 siege_approach(long side,long lane)
	{
		Arr c=siege_cache.get(side+KG.S+lane,null) as Arr;
		// Returns infinity when nothing is cached. _assault tests for that before walking there.
		return (c!=null&&c.Count>2)?(Vec2)c[2]:Vec2.INF;
	}

	/// <summary>Has any of a side's gates or walls fallen since the start?</summary>
	public bool castle_open(long side)
	{
		long owner=king_slot(side);
		long gates=0,walls=0;
		for(int i=0;i<w.buildings.Count;i++)
		{
			SimBuilding b=w.buildings[i];
			if(!b.alive||b.owner!=owner)continue;
			// Gates and non-gate walls are counted separately. Either count falling below its
			// starting figure opens the castle.
			if(b.is_gate)gates++;else if(b.is_wall)walls++;
		}
		int k=side==SIDE_A?0:1;
		return gates<gates_built[k]||walls<walls_built[k];
	}

	/// <summary>A guard or a king before the finale: stays near its post.</summary>
	public void _hold_keep(SimUnit u,Track t)
	{
		// Does nothing for a track without a home or for a garrisoned unit.
		if(t.home.x>=double.PositiveInfinity||u.garrison_id!=0)return;
		Dict kc=G.Dn(cfg.get(KC.K_KING,new Dict()));
		double d=u.pos.distance_to(t.home);
		if(t.role==ROLE_KING)
		{
			// A king strays at most 6 units (by default) before being ordered back, unless he is
			// attack-moving.
			if(d>_f(kc,KC.K_KING_ADVANCE_R,6)&&u.order!=UT.ORDER_ATTACK_MOVE)
				w.ai.order_move(u,t.home,false);
			return;
		}
		// A guard beyond the default 18 units is pulled home. Within that range, it only walks
		// back when idle and more than 3 units away.
		if(d>_f(kc,KC.K_RATION_R,18))
		{
			// Walks home without stopping to fight on the way.
			if(u.order!=UT.ORDER_ATTACK_MOVE)w.ai.order_move(u,t.home,false);
			return;
		}
		if(u.order==UT.ORDER_NONE&&d>3)w.ai.order_move(u,t.home,true);
	}

	public SimBuilding _nearest_building(Vec2 at,long owner,bool gate,bool wall)
	{
		SimBuilding best=null;double bd=double.PositiveInfinity;
		for(int i=0;i<w.buildings.Count;i++)
		{
			SimBuilding b=w.buildings[i];
			if(!b.alive||b.owner!=owner)continue;
			bool isg=b.is_gate, isw=b.is_wall&&!b.is_gate;
			// gate and wall select which kinds count. Walls here exclude gates, so asking for
			// walls alone never returns a gate.
			if(!(gate&&isg)&&!(wall&&isw))continue;
			double d=b.edge_distance(at);
			// Nearest by edge distance, with ties going to the lower id so the choice is the same
			// on every run.
			if(d<bd||(d==bd&&best!=null&&b.id<best.id)){best=b;bd=d;}
		}
		return best;
	}

	public void _kings_take_keep()
	{
		// Both kings step out of their own keep on the same tick, with their guards.
		kings_out=true;
		Dict kc_cfg=G.Dn(cfg.get(KC.K_KING,new Dict()));
		// Both kings and their guards are tracked on the configured call lane (default 1), clamped
		// to the lanes that exist.
		long lane=G.clampi(G.I(kc_cfg.get(KC.K_CALL_LANE,1L)),0,lanes.Count-1);
		Dict castles=G.Dn(cfg.get(KC.K_CASTLES,new Dict()));
		for(long side=SIDE_A;side<=SIDE_B;side++)
		{
			long slot=king_slot(side);
			SimBuilding k=keep_of(side);
			Dict def=G.Dn(castles.get(side==SIDE_A?KC.K_CASTLE_A:KC.K_CASTLE_B,new Dict()));
			Vec2 spawn=(k!=null)?w.find_spawn_point(k,w.players[(int)slot].team,w.tick):keep_pos[side];
			// Falls back to the default king unit when the configured key cannot be spawned. If
			// neither works, that side gets no king.
			SimUnit king=_spawn(slot,G.S(def.get(KC.K_UNIT,KC.K_KING_DEFAULT)),spawn)
				??_spawn(slot,KC.K_KING_DEFAULT,spawn);
			if(king==null)continue;
			long pc=G.maxi(pilot_count()-1,0);
			// Both kings take the base multipliers (6 for hit points, 2.5 for damage by default).
			// King B also takes the per-pilot factor: at 0.2 per extra pilot with 3 pilots, his
			// hit point multiplier is 6 × 1.4 = 8.4.
			double kmult=_f(kc_cfg,KC.K_HP_MULT,6)*(side==SIDE_B?by_pilots(kc_cfg,KC.K_CALL_BOOST_MULT_BY_PILOTS,1+_f(kc_cfg,KC.K_CALL_BOOST_MULT_PLAYER,0)*pc):1);
			double dmult=_f(kc_cfg,KC.K_DMG_MULT,2.5)*(side==SIDE_B?by_pilots(kc_cfg,KC.K_CALL_DMG_MULT_BY_PILOTS,1+_f(kc_cfg,KC.K_CALL_DMG_MULT_PLAYER,0)*pc):1);
			_boost(king,kmult,dmult);
			king.stance=UT.STANCE_DEFENSIVE;
			// The spawn position becomes the home that _hold_keep keeps him near.
			_track(king,side,lane,ROLE_KING);tracks[tracks.Count-1].home=king.pos;
			if(side==SIDE_A)king_a=king.id;else king_b=king.id;
			Dict guards=G.Dn(kc_cfg.get(KC.K_GUARDS,new Dict()));
			long j=0;
			foreach(object key in guards.keys())
			{
				for(long i=0;i<G.I(guards[key]);i++)
				{
					// Guards are spread on a spiral around the king's spawn, 3 to 7.5 units out,
					// numbered across all guard keys.
					Vec2 at=spawn+DetMath.dir(j*2.399963)*(3+(j%4)*1.5);j++;
					SimUnit g=_spawn(slot,G.S(key),at);
					if(g==null)continue;
					_track(g,side,lane,ROLE_GUARD);tracks[tracks.Count-1].home=g.pos;
				}
			}
		}
	}

	public static void _boost(SimUnit u,double hp_mult,double dmg_mult)
	{
		// Hit points are refilled to the new maximum. start_finale restores the earlier ratio
		// afterwards.
		u.max_hp*=hp_mult;u.hp=u.max_hp;
		// The unit's attack table is replaced by a duplicate before its damage is scaled.
		u.attack=u.attack.duplicate(true);
		u.attack[BK.damage]=G.F(u.attack.get(BK.damage,0.0))*dmg_mult;
	}

	public SimUnit king_unit(long side)=>w.entities.get(side==SIDE_A?king_a:king_b,null) as SimUnit;
	public SimBuilding keep_of(long side)=>w.entities.get(side==SIDE_A?keep_a:keep_b,null) as SimBuilding;

	/// <summary>Where a position sits along a lane, 0 at the A end — measured at the
	/// nearest point of the nearest segment.</summary>
	public double lane_t(Lane ln,Vec2 p)
	{
		// Projects the point onto every segment and keeps the nearest one, the earlier segment on
		// a tie. Segment (0,0) to (10,0) on a lane of length 20, with p = (5, 3), gives h = 0.5
		// and a fraction of 0.25.
		double best=double.PositiveInfinity;double at=0;
		for(int i=0;i+1<ln.pts.Count;i++)
		{
			Vec2 a=ln.pts[i],d=ln.pts[i+1]-a;
			double l2=G.maxf(d.length_squared(),1e-6);
			double h=G.clampf((p-a).dot(d)/l2,0,1);
			Vec2 cp=a+d*h;
			double dd=p.distance_squared_to(cp);
			if(dd<best){best=dd;at=(ln.cum[i]+G.sqrt(l2)*h)/ln.len;}
		}
		return at;
	}

	public void _sample_front()
	{
		Dict cst=G.Dn(cfg.get(KC.K_CLIENT_STATE,new Dict()));
		// A's q-quantile (default 0.8) marks how far A's leading units have come. B's is mirrored
		// at 1-q, so both quantiles pick units near each side's leading edge.
		double q=_f(cst,KC.K_FRONT_QUANTILE,0.8),sm=_f(cst,KC.K_FRONT_SMOOTH,0.35);
		for(int li=0;li<lanes.Count;li++)
		{
			Lane ln=lanes[li];
			List<double> A=new List<double>(),B=new List<double>();
			for(int k=0;k<tracks.Count;k++)
			{
				Track t=tracks[k];
				if(t.lane!=li||t.id<0)continue;
				SimUnit u=w.entities.get(t.id,null) as SimUnit;
				if(u==null||!u.alive)continue;
				(t.side==SIDE_A?A:B).Add(lane_t(ln,u.pos));
			}
			A.Sort();B.Sort();
			// A lane with no A units reads 0 and a lane with no B units reads 1, so an empty side
			// concedes the whole lane.
			double qa=A.Count==0?0:A[(int)G.mini(G.I(G.floorf(q*(A.Count-1)+0.5)),A.Count-1)];
			double qb=B.Count==0?1:B[(int)G.maxi(G.I(G.floorf((1-q)*(B.Count-1)+0.5)),0)];
			double target=G.clampf((qa+qb)*0.5,0,1);
			// Moves the front a fraction of the way (0.35 by default) toward the midpoint. With qa
			// = 0.6 and qb = 0.7 the target is 0.65, and a front at 0.5 moves to 0.5525.
			ln.front+=(target-ln.front)*sm;
		}
	}

	public double overall_front()
	{
		// Returns 0.5, an even line, when there are no lanes.
		if(lanes.Count==0)return 0.5;
		double s=0;for(int i=0;i<lanes.Count;i++)s+=lanes[i].front;
		return s/lanes.Count;
	}

	/// <summary>
	/// Clamped to 0..1 before scaling, so the results run from 0 to 1000.
	/// </summary>
	public static long permille(double v)=>G.roundi(G.clampf(v,0,1)*1000);

	public long hp_permille(SimEntity e)
		=>(e==null||!e.alive)?0:permille(e.hp/G.maxf(e.max_hp,1));

	public Dict state_msg()
	{
		Arr fr=new Arr(),lk=new Arr(),pos=new Arr();
		for(int i=0;i<lanes.Count;i++)
		{
			fr.Add(permille(lanes[i].front));lk.Add(lanes[i].key);
			Vec2 p=lane_point(lanes[i],lanes[i].front);
			pos.Add(new Arr{G.roundi(p.x),G.roundi(p.y)});
		}
		long defenses=0;
		SimUnit ksa=king_unit(SIDE_A),ksb=king_unit(SIDE_B);
		// King hit points read -1 until the kings are out. B's king position and the rally list
		// are sent as empty arrays when not applicable.
		return new Dict{{NT.class_,NT.KB_STATE},{NT.lanes,fr},{NT.front,permille(overall_front())},
			{NT.morale,G.roundi(morale()*1000)},{NT.keep_a,hp_permille(keep_of(SIDE_A))},{NT.keep_b,hp_permille(keep_of(SIDE_B))},
			{NT.king_a,kings_out?hp_permille(ksa):-1L},{NT.king_b,kings_out?hp_permille(ksb):-1L},
			{NT.alive_a,alive[SIDE_A]},{NT.alive_b,alive[SIDE_B]},{NT.phase,phase_index()},{NT.next_wave,next_wave},
			{NT.defenses,defenses},{NT.stamina,stamina_msg()},{NT.lane_keys,lk},{NT.front_pos,pos},
			{NT.roost,new Arr{roost[0].x,roost[0].y}},
			{NT.king_b_pos,kings_out&&ksb!=null&&ksb.alive?new Arr{ksb.pos.x,ksb.pos.y}:new Arr()},
			{NT.rally,_any_hero()?rally_msg():new Arr()},
			{NT.finale_state,finale_msg()},
			{NT.strength,new Arr{G.roundi(strength(SIDE_A)*1000),G.roundi(strength(SIDE_B)*1000)}}};
	}

	public bool _any_hero()
	{
		for(int i=0;i<pilots.Count;i++)if(pilots[i].hero)return true;
		return false;
	}

	/// <summary>
	/// The order of checks sets priority when several end conditions hold on the same tick. The
	/// finale is checked first, then the loss of B's king or keep, then A's.
	/// </summary>
	public void check_victory()
	{
		Dict kc=G.Dn(cfg.get(KC.K_MODE,new Dict()));
		SimBuilding kb=keep_of(SIDE_B),ka=keep_of(SIDE_A);
		// Once the finale is on, _finale_victory's checks come first, and the match also ends when
		// its timer runs out.
		if(_finale_victory())return;
		if(kings_out&&(king_unit(SIDE_B)==null||!king_unit(SIDE_B).alive))
			w.finish(SIDE_A,KT.KO_KING);
		else if(kb==null||!kb.alive)w.finish(SIDE_A,KT.KO_KEEP);
		else if(kings_out&&(king_unit(SIDE_A)==null||!king_unit(SIDE_A).alive))
			w.finish(SIDE_B,KT.KO_KING_LOST);
		else if(G.B(kc.get(KC.K_REINFORCE,true))&&(ka==null||!ka.alive))w.finish(SIDE_B,KT.KO_KEEP_LOST);
		else
		{
			// All pilots out of the game ends the match.
			if(pilot_count()>0)
			{
				bool any=false;
				// The match ends for B only when every pilot slot is defeated.
				for(long p=0;p<pilot_count();p++)any=any||!w.players[(int)p].defeated;
				if(!any){w.finish(SIDE_B,KT.KO_T_SURV);return;}
			}
			// The time limit (55 minutes by default) only applies when no finale was scheduled.
			// The overall front then picks the winner, with A winning at exactly 0.5.
			if(finale_at<0&&w.tick>=G.I(_f(kc,KC.K_TIME_LIMIT_MIN,55)*60*w.tick_rate))
				w.finish((overall_front()>=0.5)?SIDE_A:SIDE_B,KT.KO_T_FRONT);
		}
	}

	public Dict result()
	{
		Arr le=new Arr();
		for(int i=0;i<pilots.Count;i++)
		{
			Pilot pi=pilots[i];
			SimPlayer p=w.players[(int)pi.slot];
			le.Add(new Dict{{NT.slot,pi.slot},{NT.name,p.display_name},{NT.house,p.house},
				{NT.kills,G.I(p.stats.get(NT.kills,0L))},{BK.damage,G.roundi(G.F(p.stats.get(BK.damage_dealt,0.0)))},
				{NT.deaths,pi.deaths},{NT.calls,pi.calls},{NT.breaths,pi.breaths},{NT.sweeps,pi.sweeps},
				{NT.pilot_kind,pi.hero?KC.K_HERO:KC.K_DRAGON},{NT.hero,p.hero},{NT.level,pi.hero?w.versus.heroes.slot_level(pi.slot)+1:0L},
				{NT.rallies,pi.rallies}});
			// Progression fields are merged into each pilot's row and overwrite any entries with
			// the same key.
			_pg_result(G.D(le[le.Count-1]),pi.slot);
		}
		return new Dict{{NT.winner,w.winner_team},{NT.reason,w.end_reason},{NT.secs,w.tick/w.tick_rate},
			{NT.pilots,le},{NT.calls_total,calls_total},{NT.calls_answered,calls_answered},{NT.calls_failed,calls_failed},{NT.calls_held,calls_held},
			{NT.spawned_a,spawned[SIDE_A]},{NT.spawned_b,spawned[SIDE_B]},{NT.lost_a,lost[SIDE_A]},
			{NT.lost_b,lost[SIDE_B]},{NT.peak_units,peak_units},{NT.dropped,dropped},
			{NT.front,permille(overall_front())},{NT.history,_ints(history)},
			{NT.kings_out,kings_out},{NT.keep_a_hp,hp_permille(keep_of(SIDE_A))},{NT.keep_b_hp,hp_permille(keep_of(SIDE_B))},
			{NT.finale,finale_result()},{NT.strength_a,G.roundi(strength(SIDE_A)*1000)},{NT.strength_b,G.roundi(strength(SIDE_B)*1000)}};
	}

	public static Arr _ints(List<long> l){Arr a=new Arr();for(int i=0;i<l.Count;i++)a.Add(l[i]);return a;}

	public void hash_into(List<double> f)
	{
		// Marker value that separates this mode's section from other hashed state.
		f.Add(-7);
		f.Add(next_wave);f.Add(waves_sent);f.Add(king_a);f.Add(king_b);
		f.Add(kings_out?1:0);
		f.Add(spawned[SIDE_A]);f.Add(spawned[SIDE_B]);f.Add(lost[SIDE_A]);f.Add(lost[SIDE_B]);f.Add(dropped);
		for(int i=0;i<lanes.Count;i++)f.Add(lanes[i].front);
		f.Add(tracks.Count);f.Add(spawn_queue.Count);
		// Each track's id and waypoint are included, so any difference in marching order or
		// progress changes the hash.
		for(int i=0;i<tracks.Count;i++){f.Add(tracks[i].id);f.Add(tracks[i].wp);}
		// Accumulator values go in the order acc.keys() returns them.
		foreach(object k in acc.keys())f.Add(G.F(acc[k]));
		_hash_dragons(f);
		_hash_calls(f);
		_hash_finale(f);
	}

	// ─── Dragons ───

	public Dict dcfg()=>G.Dn(cfg.get(KC.K_DRAGON,new Dict()));
	/// <summary>
	/// Anti-air settings, read by _anti_air_sample and damage_mult.
	/// </summary>
	public Dict aacfg()=>G.Dn(cfg.get(KC.K_ANTI_AIR,new Dict()));
	/// <summary>
	/// Default 100. Pilots start at full stamina and are clamped to it.
	/// </summary>
	public double stamina_max()=>_f(dcfg(),KC.K_STAMINA,100);

	public void _setup_dragons()
	{
		// Pilot slots are 0 up to the pilot count. Each gets a hero or a dragon depending on the
		// player's hero choice.
		for(long i=0;i<pilot_count();i++)
		{
			Pilot pi=new Pilot{slot=i,stamina=stamina_max(),hero=is_hero_pilot(i)};
			pilots.Add(pi);
			if(pi.hero)_spawn_kb_hero(pi);else _spawn_dragon(pi);
		}
	}

	public Pilot pilot_of(long slot)
	{
		// A linear scan that returns null for king slots and other non-pilots.
		for(int i=0;i<pilots.Count;i++)if(pilots[i].slot==slot)return pilots[i];
		return null;
	}

	/// <summary>The pilot whose dragon this is — null for anything else, heroes included.</summary>
	public Pilot pilot_of_unit(SimEntity e)
	{
		if(!(e is SimUnit))return null;
		Pilot p=pilot_of(e.owner);
		// Heroes are excluded, even though Pilot.dragon also holds hero ids.
		return (p!=null&&!p.hero&&p.dragon==e.id)?p:null;
	}
	/// <summary>
	/// True exactly when the unit is a pilot's current dragon.
	/// </summary>
	public bool riderless(SimUnit u)=>pilot_of_unit(u)!=null;

	/// <summary>A dragon comes off the roost whole, fed and with full stamina.</summary>
	public void _spawn_dragon(Pilot pi)
	{
		Dict dc=dcfg();
		string dkey=G.S(dc.get(KC.K_UNIT,KC.K_DRAGON_DEFAULT));
		// Dragons spread evenly on a circle of radius 6 around the roost, by slot. With 4 pilots,
		// slot 1 sits a quarter turn round.
		Vec2 at=roost[0]+DetMath.dir((double)pi.slot*2*System.Math.PI/G.maxf(pilot_count(),1))*6;
		SimUnit d=_spawn(pi.slot,dkey,at);if(d==null)return;
		double hm=_f(dc,KC.K_HP_MULT,1);
		d.max_hp*=hm;d.hp=d.max_hp;
		pi.dragon=d.id;
		// Each new dragon gets a fresh lair record at its stage, never below 0, before feeding,
		// because _feed only fills records that already exist.
		w.air.lair.info[d.id]=w.air.lair.new_record(G.maxi(w.air.lair.stage_of_key(d.type_key),0),w.tick);
		_feed(d);
		// A far-past pass time, so the new dragon is not held back from its first pass.
		d.air[AT.next_pass]=-100000L;
		pi.stamina=stamina_max();pi.respawn_tick=-1;
		pi.trail.Clear();pi.last_phase=d.flight_phase;pi.last_sw=0;
		w.emit_slot(pi.slot,new Dict{{NT.class_,NT.KB_DRAGON},{NT.id,d.id},{NT.x,d.pos.x},{NT.y,d.pos.y}});
	}

	/// <summary>Tops up the dragon's lair record to fully fed.</summary>
	public void _feed(SimUnit u)
	{
		Dict rec=G.Dn(w.air.lair.info.get(u.id,new Dict()));
		// Does nothing when the unit has no lair record.
		if(!rec.is_empty())rec[AT.food]=100.0;
	}
	/// <summary>True on the ground near the roost.</summary>
	public bool at_roost(SimUnit u)=>!u.airborne()&&u.pos.distance_to(roost[0])<=_f(dcfg(),KC.K_NEST_R,16);

	public void _update_dragons()
	{
		// sec is true on whole-second ticks, when feeding, anti-air sampling and stamina messages
		// run.
		Dict dc=dcfg();bool sec=w.tick%w.tick_rate==0;
		double breath=_f(dc,KC.K_BREATH_COST,20),swoop=_f(dc,KC.K_SWOOP_COST,30);
		for(int i=0;i<pilots.Count;i++)
		{
			Pilot pi=pilots[i];
			if(pi.hero)continue; // heroes are updated in _update_heroes
			SimUnit d=w.entities.get(pi.dragon,null) as SimUnit;
			if(d==null||!d.alive)
			{
				// The first tick without a living dragon starts the respawn timer (40 s by default
				// plus any progression extra) and counts a death. A defeated player gets no new
				// dragon.
				if(pi.respawn_tick<0&&!w.players[(int)pi.slot].defeated)
				{pi.respawn_tick=w.tick+ticks(_f(dc,KC.K_RESPAWN,40)+respawn_extra_s(pi.slot));pi.deaths++;
					w.emit_slot(pi.slot,new Dict{{NT.class_,NT.KB_DOWN},{NT.at,pi.respawn_tick}});
					w.emit_team(0,new Dict{{NT.class_,NT.KB_DEAD},{NT.slot,pi.slot},{NT.at,pi.respawn_tick}});
				}
				else if(pi.respawn_tick>=0&&w.tick>=pi.respawn_tick&&!w.players[(int)pi.slot].defeated)_spawn_dragon(pi);
				continue;
			}
			long sw=G.I(d.air.get(AT.swoop,0L));
			// Costs are charged on entering the stoop phase or the close swoop state, compared
			// with the last tick, so each manoeuvre costs once however long it lasts.
			if(d.flight_phase==FL.PH_STOOP&&pi.last_phase!=FL.PH_STOOP)
				{pi.stamina=G.maxf(pi.stamina-breath,0);pi.breaths++;}
			if(sw==AT.SW_CLOSE&&pi.last_sw!=AT.SW_CLOSE)
				{pi.stamina=G.maxf(pi.stamina-swoop,0);pi.sweeps++;}
			pi.last_phase=d.flight_phase;pi.last_sw=sw;
			if(at_roost(d))
			{
				// Stamina returns quickly at the roost (20 per second by default). In flight the
				// default rate is 0.
				pi.stamina=G.minf(pi.stamina+_f(dc,KC.K_REST_ROOST,20)*w.dt,stamina_max());
				// Resting at the roost also heals.
				d.hp=G.minf(d.hp+_f(dc,KC.K_ROOST_HEAL,30)*w.dt,d.max_hp);
			}
			else pi.stamina=G.minf(pi.stamina+_f(dc,KC.K_REST_FLIGHT,0)*w.dt,stamina_max());
			// Below a breath's cost the dragon is held on cooldown.
			if(pi.stamina<breath&&d.flight_phase!=FL.PH_STOOP&&d.flight_phase!=FL.PH_PASS)
				d.cooldown=G.maxf(d.cooldown,2*w.dt);
			if(pi.stamina<swoop)d.air[AT.next_sweep]=G.maxi(G.I(d.air.get(AT.next_sweep,0L)),w.tick+2);
			if(sec)
			{
				_feed(d);
				_anti_air_sample(pi,d);
				long ship=G.roundi(pi.stamina);
				// The message is only sent when the rounded value changes, and sent_stamina
				// starting at -1 forces the first one.
				if(ship!=pi.sent_stamina)
				{
					pi.sent_stamina=ship; // only on change
					w.emit_slot(pi.slot,new Dict{{NT.class_,NT.KB_STAMINA},{NT.value,ship},{NT.max,G.roundi(stamina_max())},{NT.roost,at_roost(d)}});
				}
			}
		}
	}

	public void _anti_air_sample(Pilot pi,SimUnit u)
	{
		Dict a=aacfg();
		// One sample per second. The trail holds the window plus one samples (4 with the default
		// 3), so trail[0] is the position from the window's length ago.
		pi.trail.Add(u.pos);
		long win=G.maxi(G.I(a.get(KC.K_AA_WINDOW,3L)),1);
		while(pi.trail.Count>win+1)pi.trail.RemoveAt(0);
		// Low means airborne at or under the low altitude (default 9). Loitering means having
		// moved no more than the loiter radius (default 7) over the full window.
		pi.low=u.airborne()&&u.altitude<=_f(a,KC.K_AA_LOW_ALT,9);
		pi.loiter=pi.trail.Count>win&&pi.trail[0].distance_to(u.pos)<=_f(a,KC.K_AA_LOITER_R,7);
	}

	/// <summary>Whether anti-air picks this dragon out: it is flying low or loitering.</summary>
	public bool aa_prefers(SimEntity src,SimUnit at)
	{
		Pilot pi=pilot_of_unit(at);
		// Only pilots' dragons can be singled out. Any other unit gives false.
		return pi!=null&&(pi.low||pi.loiter);
	}

	/// <summary>Damage multiplier for a hit landing on <c>target</c>. <c>src_owner</c>
	/// may be -1 (no attacker).</summary>
	public double damage_mult(long src_owner,SimEntity target)
	{
		// Factors multiply together. Hits from king A's slot scale with 1 + morale: morale 0.2
		// gives 1.2 and -0.3 gives 0.7.
		double m=1.0;
		if(src_owner==slot_a)m*=(1+morale());
		else if(is_pilot(src_owner)&&!is_hero_pilot(src_owner))
		{
			m*=_f(dcfg(),KC.K_DMG_MULT,1);
			// Units of non-hero pilots use the dragon multiplier, and an extra one against king B
			// once he exists.
			if(target.id==king_b&&king_b!=0)m*=king_dragon_mult();
		}
		// Kings' units near their own keep take less.
		if((target is SimUnit)&&(target.owner==slot_a||target.owner==slot_b)
			&&guard_taken<1)
		{
			// The guard reduction applies to units of either king within the guard radius of their
			// own keep. It is skipped entirely when guard_taken is not below 1.
			Vec2 post=target.owner==slot_a?keep_pos[0]:keep_pos[1];
			if(target.pos.distance_squared_to(post)<=guard_r2)m*=guard_taken;
		}
		if(pilots.Count>0)m*=hero_damage_mult(src_owner,target);
		// A dragon flying low or loitering takes more.
		Pilot tp=pilot_of_unit(target);
		if(tp!=null&&src_owner>=0)
		{
			Dict a=aacfg();
			m*=_f(a,KC.K_MULT,1);
			if(tp.loiter)m*=_f(a,KC.K_AA_LOITER_MULT,1.25);
			if(tp.low)m*=_f(a,KC.K_AA_LOW_MULT,1.15);
		}
		return m;
	}

	public double king_dragon_mult()
	{
		// Scales with the pilot count, the same way the enemy king is boosted.
		Dict kc=G.Dn(cfg.get(KC.K_KING,new Dict()));
		double perc=by_pilots(kc,KC.K_CALL_BOOST_MULT_BY_PILOTS,
			1+_f(kc,KC.K_CALL_BOOST_MULT_PLAYER,0)*G.maxi(pilot_count()-1,0));
		// The pilot-count factor is floored at 1, so fewer pilots never weaken dragons against the
		// king.
		return _f(kc,KC.K_MULT,1)*G.maxf(perc,1.0);
	}

	public Dict stamina_msg()
	{
		Dict m=new Dict();
		for(int i=0;i<pilots.Count;i++)
		{
			Pilot pi=pilots[i];
			SimUnit d=w.entities.get(pi.dragon,null) as SimUnit;
			// 0 Stamina · 1 Max · 2 Respawn · 3 Unit id · 4 At roost · 5 Hero · 6 Rally ready.
			if(pi.hero)m[pi.slot]=new Arr{0L,0L,pi.respawn_tick,pi.dragon,
				0L,1L,pi.rally_ready};
			else m[pi.slot]=new Arr{G.roundi(pi.stamina),G.roundi(stamina_max()),pi.respawn_tick,
				pi.dragon,(d!=null&&d.alive&&at_roost(d))?1L:0L,0L,0L};
		}
		return m;
	}

	public void _hash_dragons(List<double> f)
	{
		for(int i=0;i<pilots.Count;i++)
		{
			Pilot pi=pilots[i];
			f.Add(pi.dragon);f.Add(pi.stamina);f.Add(pi.respawn_tick);f.Add(pi.deaths);
			f.Add(pi.low?1:0);f.Add(pi.loiter?1:0);
			// Heroes append two more fields, so the hash layout depends on which pilots are
			// heroes.
			if(pi.hero){f.Add(pi.rally_ready);f.Add(pi.rallies);}
		}
	}

	// ─── Finale ───

	public Dict fcfg()=>G.Dn(cfg.get(KC.K_FINALE,new Dict()));

	public void _setup_finale()
	{
		Dict fc=fcfg();
		// No finale without a finale config, when disabled, or without lanes. finale_at then stays
		// -1.
		if(fc.is_empty()||!G.B(fc.get(KC.K_ENABLED,true))||lanes.Count==0)return;
		double at=_f(fc,KC.K_FINALE_AT,_f(G.Dn(cfg.get(KC.K_MODE,new Dict())),KC.K_TIME_LIMIT_MIN,55));
		// The finale starts at the configured minute, by default the mode's time limit (55). The
		// warning comes 60 s before it, but never before tick 1.
		finale_at=ticks(at*60);
		finale_warn_at=G.maxi(finale_at-ticks(_f(fc,KC.K_FINALE_WARN_SEC,60)),1);
		finale_end=finale_at+ticks(_f(fc,KC.K_FINALE_DURATION,10)*60);
		string ln=G.S(fc.get(KC.K_CALL_LANE,KC.LANE_MID));
		finale_lane=G.clampi(G.I(G.Dn(cfg.get(KC.K_KING,new Dict())).get(KC.K_CALL_LANE,1L)),0,lanes.Count-1);
		// A lane whose key matches the configured name overrides the king's call-lane index, and
		// the last match wins.
		for(int i=0;i<lanes.Count;i++)if(lanes[i].key==ln)finale_lane=i;
		finale_pos=lane_point(lanes[(int)finale_lane],_f(fc,KC.K_PROGRESS,0.5));
	}

	public void _update_finale()
	{
		// Does nothing when no finale is scheduled or once it has begun.
		if(finale_at<0||finale_on)return;
		if(!finale_warned&&w.tick>=finale_warn_at)
		{
			finale_warned=true;
			w.emit_public(new Dict{{NT.class_,NT.KB_FINALE_WARN},{NT.at,finale_at},{NT.x,finale_pos.x},{NT.y,finale_pos.y}});
		}
		if(w.tick>=finale_at)start_finale();
	}

	public void start_finale()
	{
		if(finale_on)return;
		// Can be started directly. When no finale is scheduled, setup is tried once more, and
		// nothing happens if it still fails.
		if(finale_at<0)
		{
			_setup_finale();
			if(finale_at<0)return;
		}
		finale_on=true;finale_warned=true;
		// The end is measured from the actual start, so an early start still lasts the full
		// duration (10 minutes by default).
		finale_end=w.tick+ticks(_f(fcfg(),KC.K_FINALE_DURATION,10)*60);
		Dict fc=fcfg();
		if(w.deep!=null)
		{
			// Boss hit points scale by the awaken factor times the per-pilot table, or by 1 when
			// there is no table. The finale point moves to wherever the boss stands.
			double hp=_f(fc,KC.K_AWAKEN_HP,2.0)*by_pilots(fc,KC.K_BOSS_HP,1);
			SimUnit boss=w.deep.kb_awaken(finale_pos,G.S(fc.get(KC.K_BOSS,KT.DUST)),hp,
				_f(fc,KC.K_BOSS_GUARDS,1),_f(fc,KC.K_RADIUS,30),_f(fc,KC.K_COOLDOWN,40));
			if(boss!=null){finale_boss=boss.id;finale_pos=boss.pos;}
		}
		for(long s=SIDE_A;s<=SIDE_B;s++)
		{
			double speed=double.PositiveInfinity;
			for(int i=0;i<tracks.Count;i++)
			{
				Track t=tracks[i];
				if(t.side!=s||(t.role!=ROLE_KING&&t.role!=ROLE_GUARD)||t.id<0)continue;
				SimUnit u=w.entities.get(t.id,null) as SimUnit;
				if(u==null||!u.alive)continue;
				// Living king and guard tracks switch to the finale lane, at the first waypoint
				// ahead of each unit, turn aggressive, and set the pace for their side's troops.
				t.lane=finale_lane;t.wp=_wp_forward(finale_lane,s,u.pos);t.idle_since=-1;
				u.stance=UT.STANCE_AGGRESSIVE;
				speed=G.minf(speed,u.base_speed);
				if(u.garrison_id==0)w.ai.order_move(u,waypoint(finale_lane,t.wp)+_jitter(u),true);
			}
			king_speed[s]=speed;
			SimUnit k=king_unit(s);
			if(s==SIDE_A&&k!=null&&k.alive&&G.B(fc.get(KC.K_KING_BUFF,true)))
			{
				Dict kc=G.Dn(cfg.get(KC.K_KING,new Dict()));
				long pc=G.maxi(pilot_count()-1,0);
				double hm=by_pilots(kc,KC.K_CALL_BOOST_MULT_BY_PILOTS,1+_f(kc,KC.K_CALL_BOOST_MULT_PLAYER,0)*pc);
				double dm=by_pilots(kc,KC.K_CALL_DMG_MULT_BY_PILOTS,1+_f(kc,KC.K_CALL_DMG_MULT_PLAYER,0)*pc);
				// King A's multipliers are applied only when they differ from 1, and his hit point
				// ratio is kept. A king at 600 of 1000 with a factor of 1.4 ends at 840 of 1400.
				if(hm!=1||dm!=1)
				{
					double mul=k.hp/G.maxf(k.max_hp,1);_boost(k,hm,dm);k.hp=k.max_hp*mul;
				}
			}
			if(k!=null&&k.alive)w.emit_public(new Dict{{NT.class_,NT.KB_KING},
				{NT.side,s},{NT.x,k.pos.x},{NT.y,k.pos.y},{NT.finale,true}});
		}
		SimUnit ka=king_unit(SIDE_A);
		if(ka!=null&&ka.alive)
		{
			// The pilots are called to their own king for the length of the finale.
			Call call=_open(KC.K_KING,finale_lane,ka.pos,0);
			// The king's call follows king A and lasts the whole finale. _update_calls never
			// closes it early.
			call.threat.Add(ka.id);call.until=finale_end;
			_announce(call);
		}
		w.emit_public(new Dict{{NT.class_,NT.KB_FINALE},{NT.id,finale_boss},{NT.x,finale_pos.x},
			{NT.y,finale_pos.y},{NT.lane,finale_lane},{NT.until,finale_end}});
	}

	/// <summary>The first waypoint ahead of a position for the given side.</summary>
	public long _wp_forward(long li,long side,Vec2 p)
	{
		// For A, returns the first point more than 0.01 of the lane ahead of the position, or the
		// last point. For B, the same search runs toward the A end.
		Lane ln=lanes[(int)li];
		double t=lane_t(ln,p);
		if(side!=SIDE_A)return _wp_toward_a(li,p);
		for(int i=0;i<ln.pts.Count;i++)if(ln.cum[i]/ln.len>t+0.01)return i;
		return ln.pts.Count-1;
	}

	/// <summary>In the finale a king and his guards march the finale lane at the enemy
	/// king, and go for him once he is within reach.</summary>
	public void _finale_march(SimUnit u,Track t)
	{
		// Within the engage radius (default 30), the king attacks the enemy king, and a new order
		// is given only when he is not already attacking him. Guards walk onto the enemy king and
		// renew the order once their goal drifts more than 4 units from him.
		if(u.garrison_id!=0)return;
		SimUnit foe=king_unit(t.side==SIDE_A?SIDE_B:SIDE_A);
		bool foe_up=foe!=null&&foe.alive;
		if(foe_up&&u.pos.distance_to(foe.pos)<=_f(fcfg(),KC.K_ENGAGE_R,30))
		{
			if(t.role==ROLE_KING)
			{
				if(u.order!=UT.ORDER_ATTACK||u.target_id!=foe.id)w.ai.order_attack(u,foe);
			}
			else
			{
				if(u.order==UT.ORDER_ATTACK)return;
				if(u.order!=UT.ORDER_MOVE||u.goal.distance_to(foe.pos)>4)w.ai.order_move(u,foe.pos+_jitter(u),true);
			}
			return;
		}
		if(u.order==UT.ORDER_ATTACK)return;
		Lane ln=lanes[(int)t.lane];
		long dir=(t.side==SIDE_A)?1:-1;
		long end=(t.side==SIDE_A)?ln.pts.Count-1:0;
		bool reached=u.pos.distance_to(waypoint(t.lane,t.wp))<6;
		// A reached waypoint advances the track. A unit still walking to its waypoint is left
		// alone. Otherwise the order is renewed, aimed at the enemy king once the lane's end is
		// reached and he lives.
		if(reached&&t.wp!=end)t.wp+=dir;
		else if(u.order==UT.ORDER_MOVE&&!reached)return;
		Vec2 goal=(t.wp==end&&foe_up)?foe.pos:waypoint(t.lane,t.wp);
		w.ai.order_move(u,goal+_jitter(u),true,_pace(t));
	}

	public bool _finale_victory()
	{
		// The death of either king ends the finale, and B's death is checked first.
		if(!finale_on)return false;
		SimUnit ka=king_unit(SIDE_A),kb=king_unit(SIDE_B);
		if(kb==null||!kb.alive){w.finish(SIDE_A,KT.KO_FINALE_KING);return true;}
		if(ka==null||!ka.alive){w.finish(SIDE_B,KT.KO_FINALE_LOST);return true;}
		if(w.tick>=finale_end)
		{
			long ha=hp_permille(ka),hb=hp_permille(kb);
			// At time out, the king with more hit points in per mille wins. If they are equal, the
			// overall front decides, with A winning at 0.5.
			w.finish(ha!=hb?(ha>hb?SIDE_A:SIDE_B):(overall_front()>=0.5?SIDE_A:SIDE_B),KT.KO_FINALE_TIME);
			return true;
		}
		return false;
	}

	public Arr finale_msg()
	{
		// Empty outside the finale. Otherwise [boss hit points in per mille or -1, end tick, boss
		// id].
		if(!finale_on)return new Arr();
		SimUnit boss=w.entities.get(finale_boss,null) as SimUnit;
		return new Arr{(boss!=null&&boss.alive)?hp_permille(boss):-1L,finale_end,finale_boss};
	}

	public Dict finale_result()
	{
		SimUnit boss=w.entities.get(finale_boss,null) as SimUnit;
		// The boss counts as killed only when the finale ran and a boss was set.
		return new Dict{{NT.on,finale_on},{NT.boss_killed,finale_on&&finale_boss!=0&&(boss==null||!boss.alive)},
			{NT.boss_hp,(boss!=null&&boss.alive)?hp_permille(boss):0L},
			{NT.king_a_hp,hp_permille(king_unit(SIDE_A))},{NT.king_b_hp,hp_permille(king_unit(SIDE_B))}};
	}

	public void _hash_finale(List<double> f)
	{
		// Adds nothing until the warning, then a -9 marker and the finale fields.
		if(!finale_warned)return;
		f.Add(-9);f.Add(finale_on?1:0);f.Add(finale_boss);f.Add(finale_end);f.Add(finale_lane);
	}

	// ─── Heroes ───

	public Dict hcfg()=>G.Dn(cfg.get(KC.K_HERO,new Dict()));
	/// <summary>
	/// setup clears the hero choice for non-pilot slots, so only pilots can test true here.
	/// </summary>
	public bool is_hero_pilot(long slot)=>is_pilot(slot)&&w.players[(int)slot].hero!="";

	public SimUnit pilot_unit(Pilot pi)
	{
		// Hero pilots resolve through the heroes system. Dragon pilots resolve only to a living
		// dragon.
		if(pi.hero)return w.versus.heroes.hero_of(pi.slot);
		SimUnit u=w.entities.get(pi.dragon,null) as SimUnit;
		return (u!=null&&u.alive)?u:null;
	}

	/// <summary>A hero's respawn grows from the first value to the last over the ramp.</summary>
	public double hero_respawn_s()
	{
		// Grows linearly from the first value to the last over the ramp minutes (at least 1). With
		// the defaults, minute 15 gives 40 s.
		Dict hc=hcfg();
		Arr r=G.An(hc.get(KC.K_RESPAWN,new Arr{20.0,60.0}));
		double t=G.clampf(minute()/G.maxf(_f(hc,KC.K_HERO_RAMP_MIN,30),1),0,1);
		return G.lerpf(G.F(r[0]),G.F(r[r.Count-1]),t);
	}

	public Vec2 hero_yard()
	{
		// Heroes spawn at A's keep spawn point, or at the keep position once the keep has fallen.
		SimBuilding k=keep_of(SIDE_A);
		if(k!=null&&k.alive)return w.find_spawn_point(k,0,w.tick);
		return keep_pos[0];
	}

	public void _spawn_kb_hero(Pilot pi)
	{
		SimPlayer p=w.players[(int)pi.slot];
		SimUnit h=w.versus.heroes.spawn_hero_at(p,hero_yard());
		if(h==null)return;
		// Pilot.dragon holds the hero's id, so shared code such as stamina_msg can report it.
		pi.dragon=h.id;
		pi.respawn_tick=-1;
		w.emit_slot(pi.slot,new Dict{{NT.class_,NT.KB_HERO},{NT.id,h.id},{NT.x,h.pos.x},{NT.y,h.pos.y}});
	}

	public void _update_heroes()
	{
		SimHeroes hs=w.versus.heroes;
		for(int i=0;i<pilots.Count;i++)
		{
			Pilot pi=pilots[i];
			// Defeated players get no respawn.
			if(!pi.hero||w.players[(int)pi.slot].defeated)continue;
			SimUnit h=hs.hero_of(pi.slot);
			// A living hero only refreshes the stored id.
			if(h!=null){pi.dragon=h.id;continue;}
			if(pi.respawn_tick<0)
			{
				pi.respawn_tick=w.tick+ticks(hero_respawn_s()+respawn_extra_s(pi.slot));
				pi.deaths++;
				pi.dragon=0;
				w.emit_slot(pi.slot,new Dict{{NT.class_,NT.KB_HERO_DOWN},{NT.at,pi.respawn_tick}});
				w.emit_team(0,new Dict{{NT.class_,NT.KB_DEAD},{NT.slot,pi.slot},{NT.at,pi.respawn_tick},{NT.hero,true}});
			}
			else if(w.tick>=pi.respawn_tick)
			{
				SimUnit r=hs.revive_hero_at(pi.slot,hero_yard(),_f(hcfg(),KC.K_REVIVE_HP,1));
				// If a revive fails, it is retried two ticks later rather than waiting out a full
				// respawn.
				if(r==null)pi.respawn_tick=w.tick+ticks(2);
				else
				{
					pi.dragon=r.id;
					pi.respawn_tick=-1;
					w.emit_slot(pi.slot,new Dict{{NT.class_,NT.KB_HERO},{NT.id,r.id},{NT.x,r.pos.x},{NT.y,r.pos.y}});
				}
			}
		}
	}

	public double hero_damage_mult(long src_owner,SimEntity target)
	{
		double m=1;
		// Hero pilots deal the hero multiplier, with an extra factor against king B. Heroes take
		// their own multiplier when hit.
		if(is_hero_pilot(src_owner))
		{
			m*=_f(hcfg(),KC.K_DMG_MULT,1);
			if(target.id==king_b&&king_b!=0)m*=_f(G.Dn(cfg.get(KC.K_KING,new Dict())),KC.K_HERO_KING_MULT,1);
		}
		if(target is SimUnit&&is_hero_pilot(target.owner)&&w.versus.heroes.is_hero(target))m*=_f(hcfg(),KC.K_HERO_TAKEN,1);
		return m;
	}

	/// <summary>Where a hero can rally to: A's gates and A's rams and towers in the field.</summary>
	public List<SimEntity> rally_points()
	{
		// A's living gates come first, then A's living ram and tower units, in track order.
		List<SimEntity> pts=new List<SimEntity>();
		for(int i=0;i<w.buildings.Count;i++)
		{
			SimBuilding b=w.buildings[i];
			if(b.alive&&b.owner==slot_a&&b.is_gate)pts.Add(b);
		}
		for(int i=0;i<tracks.Count;i++)
		{
			Track t=tracks[i];
			if(t.side!=SIDE_A||(t.role!=ROLE_RAM&&t.role!=ROLE_TOWER)||t.id<0)continue;
			SimUnit u=w.entities.get(t.id,null) as SimUnit;
			if(u!=null&&u.alive)pts.Add(u);
		}
		return pts;
	}

	/// <summary>Moves a player's hero to a rally point. Returns "" or the reason it can't.</summary>
	public string rally(SimPlayer p,long tg)
	{
		Pilot pi=pilot_of(p.slot);
		if(pi==null||!pi.hero)return KT.RALLY_NOT_HERO;
		SimUnit hero=w.versus.heroes.hero_of(p.slot);
		if(hero==null)return NT.KB_HERO_DOWN;
		// The checks run in order: not a hero, hero down, cooldown, garrisoned, unknown target.
		// The first one that fails gives the returned reason.
		if(w.tick<pi.rally_ready)return KT.RALLY_COOLDOWN;
		if(hero.garrison_id!=0)return KT.RALLY_GARRISONED;
		SimEntity target=null;
		List<SimEntity> pts=rally_points();
		for(int i=0;i<pts.Count;i++)if(pts[i].id==tg)target=pts[i];
		if(target==null)return KT.RALLY_NO_TARGET;
		Vec2 from=hero.pos,to;
		if(target is SimBuilding b)to=w.find_spawn_point(b,0,w.tick);
		else
		{
			Vec2 back=keep_pos[0]-target.pos;
			// Unit targets place the hero 4 units (by default) toward A's keep from them, or to
			// the right when the unit stands on the keep position.
			to=target.pos+(back.length()>0.001?back.normalized():Vec2.RIGHT)*_f(hcfg(),KC.K_RALLY_OFFSET,4);
		}
		// Orders and queue are cleared before the position is set, so the hero does not resume
		// walking from where it was.
		w.ai.order_stop(hero);
		w.ai.clear_queue(hero);
		hero.pos=to;
		hero.target_id=0;
		// The cooldown is 60 s by default, from the moment of the rally.
		pi.rally_ready=w.tick+ticks(_f(hcfg(),KC.K_RALLY_COOLDOWN,60));
		pi.rallies++;
		w.emit_public(new Dict{{NT.class_,NT.KB_RALLY},{NT.slot,p.slot},{NT.id,hero.id},{NT.target,target.id},
			{NT.x,to.x},{NT.y,to.y},{NT.from_x,from.x},{NT.from_y,from.y},{NT.ready,pi.rally_ready}});
		return"";
	}

	public Arr rally_msg()
	{
		Arr a=new Arr();
		List<SimEntity> pts=rally_points();
		for(int i=0;i<pts.Count;i++)
			a.Add(new Arr{pts[i].id,G.roundi(pts[i].pos.x),G.roundi(pts[i].pos.y),pts[i] is SimBuilding?0L:1L});
		return a;
	}

	// ─── Losses — a side's production falls with the structures it has lost ───

	public Dict lcfg()=>G.Dn(cfg.get(KC.K_LOSSES,new Dict()));

	public string struct_kind(SimBuilding b)
	{
		// Keeps return "" and are left out of losses.
		if(b.id==keep_a||b.id==keep_b||G.B(b.def.get(KC.K_KEEP,false)))return"";
		// Gates are tested before walls, so a building that is both counts as a gate.
		if(b.is_gate)return KC.K_GATE;
		if(b.is_wall)return KC.K_WALL;
		string chain=G.S(G.Dn(cfg.get(KC.K_CHAIN,new Dict())).get(KC.K_KEY,KC.K_CHAIN_TOWER));
		if(b.type_key==chain)return KC.K_CHAIN_TOWER;
		if(b.type_key==G.S(G.Dn(cfg.get(KC.K_CASTLE,new Dict())).get(KC.K_ROOST,""))||b.classes.has(KC.K_ROOST))return KC.K_ROOST;
		// Anything with a tower or defense class, or a key containing the tower key, counts as a
		// tower. Everything left is "other".
		if(b.classes.has(KC.K_TOWER)||b.classes.has(BK.defense)||b.type_key.Contains(KC.K_TOWER))return KC.K_TOWER;
		return KC.K_OTHER;
	}

	public double struct_value(long side)
	{
		Dict lc=lcfg();
		Dict weights=G.Dn(lc.get(KC.K_WEIGHTS,new Dict()));
		bool by_hp=G.B(lc.get(KC.K_BY_HP,false));
		long owner=king_slot(side);
		double v=0;
		for(int i=0;i<w.buildings.Count;i++)
		{
			SimBuilding b=w.buildings[i];
			if(!b.alive||b.owner!=owner)continue;
			string kind=struct_kind(b);
			if(kind=="")continue;
			// A kind without a weight uses the "other" weight, then 1. With weighting by hit
			// points, a wall of weight 1 at 40% counts 0.4.
			double wt=G.F(weights.get(kind,weights.get(KC.K_OTHER,1.0)));
			v+=by_hp?wt*G.clampf(b.hp/G.maxf(b.max_hp,1),0,1):wt;
		}
		return v;
	}

	public void _setup_losses()
	{
		// Recorded once at setup, after every structure has been placed.
		for(long s=SIDE_A;s<=SIDE_B;s++)struct_init[s]=struct_value(s);
	}

	public double loss_frac(long side)
	{
		double init=struct_init[side==SIDE_A?0:1];
		// A side that started with no value reports no loss. Otherwise, from 50 down to 35 gives
		// 0.3.
		return init<=0?0:G.clampf(1-struct_value(side)/init,0,1);
	}

	public double strength(long side)
	{
		Dict lc=lcfg();
		if(lc.is_empty()||!G.B(lc.get(KC.K_ENABLED,true)))return 1;
		// A loss fraction of 0.3 with the default scale of 0.6 gives 0.82. Production never falls
		// below the floor of 0.5, and the result is 1 when losses are switched off.
		return G.maxf(_f(lc,KC.K_FLOOR,0.5),1-loss_frac(side)*_f(lc,KC.K_LOSS_SCALE,0.6));
	}

	// ─── Progression ───

	public void _setup_progression()
	{
		// Progression runs only when configured, and every pilot slot is registered with it.
		if(!cfg.has(KC.K_PROGRESSION))return;
		w.prog=new Progression(w,this,Progression.config(w.data,G.Dn(cfg[KC.K_PROGRESSION])));
		for(long s=0;s<pilot_count();s++)w.prog.add_player(s);
	}

	/// <summary>
	/// Extra respawn seconds for dragons and heroes come from progression, and are 0 without it.
	/// </summary>
	public double respawn_extra_s(long slot)=>w.prog!=null?w.prog.respawn_extra_s(slot):0;

	public SimUnit prog_unit(long slot)
	{
		Pilot pi=pilot_of(slot);
		return pi==null?null:pilot_unit(pi);
	}

	public bool prog_hp_real(long slot)
	{
		Pilot pi=pilot_of(slot);
		// True only for dragon pilots. Heroes report false.
		return pi!=null&&!pi.hero;
	}

	public string prog_kind(SimEntity e)
	{
		// The id 0 checks stop a missing entity id from matching a king or keep that has not been
		// set.
		if(e.id!=0&&(e.id==king_a||e.id==king_b))return KC.K_KING;
		if(e.id!=0&&(e.id==keep_a||e.id==keep_b))return KC.K_KEEP;
		if(e is SimUnit)
		{
			for(int i=0;i<tracks.Count;i++)
				if(tracks[i].id==e.id)return tracks[i].role==ROLE_CAPTAIN?KC.CALL_CAPTAIN:"";
		}
		return"";
	}

	public Vec2 prog_home(long slot)=>keep_pos[0];
	public long prog_lanes(long slot)=>lanes.Count;

	/// <summary>How many more units side A can take, counting what is queued or waiting.</summary>
	public long prog_room(long slot)
	{
		// Counts A's queued requests plus the unit counts of waiting summons.
		long queued=0;
		for(int i=0;i<spawn_queue.Count;i++)if(spawn_queue[i].side==SIDE_A)queued++;
		if(w.prog!=null)
		{
			for(int i=0;i<summon_wait.Count;i++)
			{
				Progression.Summon s=w.prog.summon_by_id(summon_wait[i]);
				if(s!=null)queued+=s.n;
			}
		}
		long side_room=side_cap()-alive[SIDE_A]-queued;
		long total_room=G.I(cfg.get(KC.K_TOTAL_UNIT_MAX,360L))-alive[SIDE_A]-alive[SIDE_B]-queued;
		// Returns the smaller of the side room and the total room, never below 0. With 150 A
		// units, 170 B units and 10 queued, that is min(20, 30) = 20.
		return G.maxi(G.mini(side_room,total_room),0);
	}

	public string prog_deploy(Progression.Summon s)
	{
		// A bad lane or a unit king A cannot field rejects the summon. A summon that passes waits
		// for the next wave.
		if(s.lane<0||s.lane>=lanes.Count)return KT.ERR_LANE;
		foreach(object key in G.Dn(s.entry.get(KC.K_UNITS,new Dict())).keys())
			if(!w.players[(int)slot_a].ensure_unit_def(w.data.units,G.S(key)))return KT.ERR_UNIT;
		summon_wait.Add(s.id);
		return"";
	}

	/// <summary>Summons waiting for the wave go to the front of the queue.</summary>
	public void _wave_summons()
	{
		if(w.prog==null||summon_wait.Count==0)return;
		// Formation indices start at 30 so summons line up from the sixth row back (back = 30/5 ×
		// 1.8 = 10.8).
		long k=30;
		List<SpawnReq> reqs=new List<SpawnReq>();
		for(int i=0;i<summon_wait.Count;i++)
		{
			Progression.Summon s=w.prog.summon_by_id(summon_wait[i]);
			if(s==null)continue;
			Dict units=G.Dn(s.entry.get(KC.K_UNITS,new Dict()));
			foreach(object key in units.keys())
			{
				for(long j=0;j<G.I(units[key]);j++)
				{
					reqs.Add(new SpawnReq{side=SIDE_A,lane=s.lane,key=unit_key(G.S(key)),role=role_of(G.S(key)),k=k,summon=s.id});
					k++;
				}
			}
		}
		summon_wait.Clear();
		// Summon requests go in ahead of all queued wave units, in deployment order.
		spawn_queue.InsertRange(0,reqs);
	}

	public void _pg_result(Dict pl,long slot)
	{
		if(w.prog==null)return;
		Dict r=w.prog.result_of(slot);
		foreach(object k in r.keys())pl[k]=r[k];
	}

	/// <summary>
	/// An open call. threat holds unit ids and helpers holds pilot slots, and target is a building
	/// id or 0.
	/// </summary>
	public sealed class Call
	{
		public long id,lane,level;
		public Vec2 pos;
		public long start,until;
		public string kind="";
		public long target=0;
		public List<long> threat=new List<long>();
		public bool helped=false;
		public List<long> helpers=new List<long>();
	}

	/// <summary>
	/// Points run from the A end. cum holds running lengths, and front is a fraction that starts at
	/// an even 0.5.
	/// </summary>
	public sealed class Lane
	{
		public string key="";
		public List<Vec2> pts=new List<Vec2>();
		public List<double> cum=new List<double>();
		public double len=1;
		public double front=0.5;
	}

	/// <summary>
	/// id becomes -1 once the death is counted, until the next sweep drops the track. idle_since is
	/// -1 when not waiting. home is infinite for units without a post.
	/// </summary>
	public sealed class Track
	{
		public long id,side,lane,wp,role;
		public long idle_since=-1;
		public Vec2 home=Vec2.INF;
	}

	/// <summary>
	/// k is the formation index. summon is the progression summon id, or 0 for wave units.
	/// </summary>
	public sealed class SpawnReq
	{
		public long side,lane,role,k,summon;
		public string key="";
	}

	/// <summary>
	/// dragon holds a hero id for hero pilots. last_phase and last_sw detect changes for stamina
	/// costs. sent_stamina starts at -1 to force the first message.
	/// </summary>
	public sealed class Pilot
	{
		public long slot;
		public long dragon=0;
		public double stamina=0;
		public long respawn_tick=-1;
		public long deaths=0,calls=0,breaths=0,sweeps=0;
		public long last_phase=0,last_sw=0;
		public List<Vec2> trail=new List<Vec2>();
		public bool low=false,loiter=false;
		public long sent_stamina=-1;
		public bool hero=false;
		public long rally_ready=0,rallies=0;
	}
}
