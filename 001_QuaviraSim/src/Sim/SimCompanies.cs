/*
 * Runs hireable mercenary companies from the rules' "companies" config. Each configured entry has
 * a runtime record in comps at the same index, which moves FREE → HIRED → REGROUP → FREE, or into
 * WALL through on_great_song. Players hire through command or hire_for_hero, which pay and then
 * spawn the troupe via _hire, mapping each unit in _unit_comp. A rival can place one pending bid,
 * which moves the surviving units to the bidder through _switch when it falls due. update must run
 * every tick to prune the dead, expire retainers and bids, and free regrouped companies; most
 * changes end by broadcasting state_msg.
 */
using System;using System.Collections.Generic;using Quavira.Sim.Godot;
namespace Quavira.Sim.Sim {
/// Companies of Bladesinging (rules "companies").
public class SimCompanies
{
	public static readonly List<string> ACTIONS = ["hire","bid"];
	// Company lifecycle states (0..3).
	public static class State { public const long FREE=0,HIRED=1,WALL=2,REGROUP=3; }
	/// <summary>
	/// list holds the configured definitions (unit, count, cost), and comps holds the runtime
	/// record at the same index; cfg also supplies the timers and outbid_mult.
	/// </summary>
	public SimWorld w; public GdDict cfg=new(); public bool enabled; public GdArray list=new(), comps=new();
	public GdDict _unit_comp=new();   // unit id → comp index, while hired

	public SimCompanies(SimWorld world)
	{
		w=world; cfg=(GdDict)w.rules.get("companies",new GdDict());
		enabled=G.B(cfg.get("enabled",false)); list=(GdArray)cfg.get("list",new GdArray());
		// Each company starts FREE with pid and team -1, no units and an empty bid dict, which is
		// what marks no pending bid.
		for(int i=0;i<list.Count;i++)
			comps.append(new GdDict{{"state",0L},{"pid",-1L},{"team",-1L},{"price",new GdDict()},{"until",-1L},{"ids",new GdArray()},{"bid",new GdDict()}});
	}

	/// unit id → comp index (-1 = not a company unit)
	public long unit_company(long id){return G.I(_unit_comp.get(id,-1L));}
	/// <summary>
	/// A HIRED company advertises what its holder paid, so after a won bid the next bidder is
	/// priced off that bid.
	/// </summary>
	public GdDict price_of(long i)   /// current price — readvertised on outbid
	{
		GdDict c=(GdDict)comps[(int)i];
		return G.I(c["state"])==1L?(GdDict)c["price"]:
			(GdDict)((GdDict)list[(int)i]).get("cost",new GdDict());
	}
	public GdDict outbid_cost(long i)
	{
		GdDict c=new();GdDict pr=price_of(i);
		// Each resource is scaled by outbid_mult (1.25 if unset) and rounded up: 100 gives 125,
		// and a won bid of 125 makes the next outbid 157.
		foreach(var k in pr.keys()) c[k]=G.ceili(G.F(pr[k])*G.F(cfg.get("outbid_mult",1.25)));
		return c;
	}

	/// ---- player commands ----
	public string command(SimPlayer p,string action,long i)
	{
		if(!enabled) return "companies disabled";
		if(i<0||i>=comps.Count) return "no such company";
		GdDict c=(GdDict)comps[(int)i];
		// Both actions need the caller's keep to exist and be alive.
		SimBuilding mkb=w.entities.get(p.keep_id,null) as SimBuilding;
		if(mkb==null||!mkb.alive) return "no keep to hire from";
		switch(action)
		{
			case "hire":
				if(G.I(c["state"])==2L) return "already ours";
				if(G.I(c["state"])!=0L) return "company is not available";
				// In versus mode the hero system scales the cost for this slot; otherwise the
				// configured cost is used as is.
				var cost=_scaled((GdDict)((GdDict)list[(int)i]).get("cost",new GdDict()),w.versus!=null?w.versus.heroes.company_cost_mult(p.slot):1.0);
				if(!p.can_afford(cost)) return "not enough resources";
				// _scaled returns its input dict itself at a multiplier of 1.0, so a duplicate is
				// stored as the price rather than the config's cost entry.
				p.pay(cost);_hire(i,p,cost.duplicate(false));
				return "";
			case "bid":
				if(G.I(c["state"])==2L) return "already ours";
				if(G.I(c["state"])!=1L) return "company is not hired";
				if(G.I(c["team"])==p.team) return "already yours";
				// Only one bid may be pending; the bidder pays now and _refund_bid returns the
				// money if the bid never completes.
				if(!((GdDict)c["bid"]).is_empty()) return "bladesingers still on the near side";
				GdDict pr2=outbid_cost(i);
				if(!p.can_afford(pr2)) return "not enough resources";
				p.pay(pr2);
				// The bid falls due task_sec seconds (30 if unset) later in ticks; at a tick_rate
				// of 10 that is 300 ticks from now.
				long until=w.tick+G.I(G.F(cfg.get("task_sec",30L))*w.tick_rate);
				c["bid"]=new GdDict{{"pid",p.slot},{"price",pr2},{"until",until}};
				w.emit_public(new GdDict{{"type","company bidding"},{"i",i},{"pid",p.slot},{"was",G.I(c["pid"])},{"until",until},{"price",pr2}});
				_emit_state();
				return "";
		}
		return "unknown action";
	}
	public static GdDict _scaled(GdDict cost,double mult)
	{
		if(mult==1.0) return cost;
		GdDict o=new();foreach(var k in cost.keys()) o[k]=G.roundf(G.F(cost[k])*mult);return o;
	}
	/// Hire for a hero: the first FREE company, spawned around a given point.
	public string hire_for_hero(SimPlayer p,Vec2 at,double mult)
	{
		if(!enabled) return "companies disabled";
		long _m=comps.Count;
		for(long i=0;i<_m;i++)
		{
			// Only the first FREE company in list order is tried; if it is unaffordable the search
			// stops there.
			if(G.I(((GdDict)comps[(int)i])["state"])!=0L) continue;
			GdDict cost=_scaled((GdDict)((GdDict)list[(int)i]).get("cost",new GdDict()),mult);
			if(!p.can_afford(cost)) return "not enough resources";
			p.pay(cost);_hire(i,p,cost.duplicate(false),at);
			((GdDict)comps[(int)i])["for_hero"]=true;
			return "";
		}
		return "company is not available";
	}
	public void _hire(long i,SimPlayer p,GdDict price,Vec2? at=null)
	{
		// Vec2.INF stands for no point given and selects keep-side spawning.
		Vec2 spawnAt=at??Vec2.INF;
		GdDict c=(GdDict)comps[(int)i];GdDict def=(GdDict)list[(int)i];
		SimBuilding kb=w.entities.get(p.keep_id,null) as SimBuilding;
		GdArray ids=new();long _n2=G.I(def.get("count",4L));
		for(long k=0;k<_n2;k++)
		{
			// Around a given point the troupe forms a ring of radius 1.8; with count 4 the angles
			// are 0, π/2, π and 3π/2. Otherwise spawn points near the keep vary with k plus the
			// current tick.
			Vec2 pos= spawnAt==Vec2.INF?w.find_spawn_point(kb,p.team,k+w.tick):spawnAt+DetMath.dir(G.F(k)*Math.PI*2/G.F(G.maxi(G.I(def.get("count",4L)),1L)))*1.8;
			SimUnit u=w.spawn_unit(p.slot,G.S(def["unit"]),pos);
			_free_pop(u);ids.append(u.id);_unit_comp[u.id]=i;
		}
		// The retainer lasts retainer_sec (360 if unset) in ticks.
		c["state"]=1L;c["pid"]=p.slot;c["team"]=p.team;c["price"]=price;
		c["until"]=w.tick+G.I(G.F(cfg.get("retainer_sec",360L))*w.tick_rate);
		c["ids"]=ids;c["bid"]=new GdDict();
		w.emit_public(new GdDict{{"type","company hired"},{"i",i},{"pid",p.slot},{"count",(long)ids.Count},{"until",G.I(c["until"])},{"ids",ids}});
		_emit_state();
	}
	/// Companies don't count against supply: spawn clears the pop the unit type gave.
	public void _free_pop(SimUnit u)
	{long pc=G.I(u.def.get("pop",1L));
		// Subtracts the pop spawning added, skipped when owner is not a players index, then gives
		// the unit a duplicated def with pop 0.
		if(u.owner<w.players.Count) w.players[(int)u.owner].pop-=pc;
		u.def=u.def.duplicate(false);u.def["pop"]=0L;}

	/// ---- per-tick: retainers, bids, wall and regroup timers ----
	public void update()
	{
		if(!enabled) return;
		long _m=comps.Count;
		for(long i=0;i<_m;i++)
		{
			GdDict c=(GdDict)comps[(int)i];
			switch(G.I(c["state"]))
			{
				// Checked in order: all dead (regroup as "wall"), a due bid (switch owner), then
				// retainer expiry or hirer defeat (kill the units). A due bid therefore takes
				// precedence over a retainer that runs out on the same tick.
				case 1L: _prune(c);
					if(((GdArray)c["ids"]).is_empty())
						{_refund_bid(c);_regroup(i,"wall");}   // whole troupe dead
					else if(!((GdDict)c["bid"]).is_empty()&&w.tick>=G.I(((GdDict)c["bid"])["until"]))
						_switch(i);
					else if(w.tick>=G.I(c["until"])||w.players[(int)G.I(c["pid"])].defeated)
						{_refund_bid(c);_dismiss(c);_regroup(i,"regroup");}
					break;
				// A wall company has no owner; when its timer passes, its remaining units are
				// killed and it regroups.
				case 2L: _prune(c);
					if(w.tick>=G.I(c["until"])) {_dismiss(c);_regroup(i,"back");}
					break;
				case 3L:   // regrouped troupe is free again once its time is up
					if(w.tick>=G.I(c["until"])){c["state"]=0L;_emit_state();}
					break;
			}
		}
	}
	public void _prune(GdDict c)
	{	GdArray ids=(GdArray)c["ids"];if(ids.is_empty()) return;
		// A dropped id is also removed from _unit_comp, so unit_company then returns -1 for it.
		List<object> live=ids.filter(new Func<object,bool>(a=>{var e=w.entities.get(a,null) as SimEntity;return e!=null&&e.alive;}));
		if(live.Count!=ids.Count)
		{
			for(int k=0;k<ids.Count;k++)
			{object id2=ids[k];if(!live.has(id2))_unit_comp.erase(id2);}   // dropping a casualty's id → forget it as ours
			c["ids"]=live;
		}
	}
	public void _dismiss(GdDict c)
	{	GdArray ids=(GdArray)c["ids"];
		for(int k=0;k<ids.Count;k++)
		{object id2=ids[k];var u=w.entities.get(id2,null) as SimUnit;_unit_comp.erase(id2);if(u!=null&&u.alive)w.kill(u,-1L,false);}
		c["ids"]=new GdArray();
	}
	public void _regroup(long i,string ev)
	{
		GdDict c=(GdDict)comps[(int)i];
		long pid=G.I(c["pid"]);
		c["for_hero"]=false;
		// Clears owner, price, bid and the hero flag, and starts regroup_sec (120 if unset), after
		// which update frees the company; ev becomes the event type.
		c["state"]=3L;c["pid"]=-1L;c["team"]=-1L;c["price"]=new GdDict();c["bid"]=new GdDict();
		c["until"]=w.tick+G.I(G.F(cfg.get("regroup_sec",120L))*w.tick_rate);
		w.emit_public(new GdDict{{"type",ev},{"i",i},{"pid",pid}});
		_emit_state();
	}
	public void _refund_bid(GdDict c)
	{
		GdDict b=(GdDict)c["bid"];if(b.is_empty()) return;
		// The price goes back to the bidder key by key, and only that bidder's slot is told.
		SimPlayer bp=w.players[(int)G.I(b["pid"])];
		GdDict pr=(GdDict)b["price"];
		foreach(var key in pr.keys()) bp.res[key]=G.F(bp.res.get(key,0.0))+G.F(pr[key]);
		w.emit_slot(bp.slot,new GdDict{{"type","company bid lost"},{"i",comps.find(c,0L)},{"price",b["price"]}});
		c["bid"]=new GdDict();
	}
	public void _switch(long i)
	{
		GdDict c=(GdDict)comps[(int)i];GdDict b=(GdDict)c["bid"];
		SimPlayer np=w.players[(int)G.I(b["pid"])];
		// If the bidder is defeated by the time the bid falls due, the bid is refunded and the
		// current holder keeps the company.
		if(np.defeated) {_refund_bid(c);return;}
		long oldPid=G.I(c["pid"]);
		SimBuilding nk=w.entities.get(np.keep_id,null) as SimBuilding;long n=0;
		GdArray ids=(GdArray)c["ids"];
		for(int _k=0;_k<ids.Count;_k++)
		{object id=ids[_k];
			var u=w.entities.get(id,null) as SimUnit;
			if(u==null||!u.alive) continue;
			w.change_owner(u,np.slot);
			// Health carries over as a fraction of the new maximum, at least 1: 30 of 60 hp under
			// a new max of 80 becomes 40.
			double frac=u.hp/G.maxf(u.max_hp,1.0);
			GdDict d=np.unit_def(u.type_key).duplicate(false);d["pop"]=0L;u.def=d;
			u.max_hp=G.F(d["hp"]);u.hp=G.maxf(1.0,frac*u.max_hp);
			u.attack=(GdDict)d["attack"];u.bonus=(GdDict)d["bonus"];
			// Units move to spawn points around the new keep, indexed by n; with no living keep
			// they are given no order.
			if(nk!=null&&nk.alive) w.ai.order_move(u,w.find_spawn_point(nk,np.team,n),false,0.0);
			n++;
		}
		// The winning bid becomes the advertised price, and a fresh retainer starts.
		c["pid"]=np.slot;c["for_hero"]=false;c["team"]=np.team;c["price"]=b["price"];
		c["until"]=w.tick+G.I(G.F(cfg.get("retainer_sec",360L))*w.tick_rate);
		c["bid"]=new GdDict();
		w.emit_public(new GdDict{{"type","company switched"},{"i",i},{"pid",np.slot},{"was",oldPid},{"until",G.I(c["until"])},{"ids",((GdArray)c["ids"]).duplicate(false)}});
		_emit_state();
	}

	/// The Great Song: every company not already on the wall and not held for a hero goes to the wall;
	/// a hired troupe refunds its bid and keeps only those the wall order adopts.
	public void on_great_song()
	{
		if(!enabled) return;
		// All companies sent to the wall share one timer, great_song_reset_sec (180 if unset).
		long until=w.tick+G.I(G.F(cfg.get("great_song_reset_sec",180L))*w.tick_rate);
		GdArray reset=new();long _n3=comps.Count;
		for(long i=0;i<_n3;i++)
		{
			GdDict c=(GdDict)comps[(int)i];long st=G.I(c["state"]);
			if(st==2L) continue;   // permanent
			// a company hired for a hero stays as it is
			if(st==1L&&(G.B(c.get("for_hero",false))||(w.versus!=null&&w.versus.heroes.holds_companies(G.I(c["pid"]))))) continue;
			// A hired troupe has its bid refunded and its dead pruned; each living unit is either
			// adopted by wall_order and kept, or unmapped and killed. Only these hired companies
			// are listed in the event's reset array.
			if(st==1L) {_refund_bid(c);_prune(c);GdArray kept=new();GdArray _ar=(GdArray)c["ids"];for(int _k=0;_k<_ar.Count;_k++)
				{object id=_ar[_k];var u=w.entities.get(id,null) as SimUnit;
				if(u!=null&&u.alive&&w.wall_order.adopt(u,true)) kept.append(id);   // only those who remember
				else if(u!=null&&u.alive){_unit_comp.erase(id);w.kill(u,-1L,false);}}
			c["ids"]=kept;reset.append(i);}
			c["state"]=2L;c["pid"]=-1L;c["team"]=-1L;c["price"]=new GdDict();
			c["until"]=until;
		}
		w.emit_public(new GdDict{{"type","companies returned"},{"i",reset},{"until",until}});
		_emit_state();
	}

	public GdDict state_msg()
	{
		GdArray s=new();long _m=comps.Count;
		for(long i=0;i<_m;i++)
		{
			GdDict c=(GdDict)comps[(int)i];GdDict b=(GdDict)c["bid"];
			// bid and bid_until read -1 when no bid is pending.
			s.append(new GdDict{{"state",G.I(c["state"])},{"pid",G.I(c["pid"])},{"until",G.I(c["until"])},{"price",price_of(i)},{"bid",G.I(b.get("pid",-1L))},{"bid_until",G.I(b.get("until",-1L))}});
		}
		return new GdDict{{"type","companies"},{"list",s}};
	}
	public void _emit_state() {w.emit_public(state_msg());}
	public GdArray resync_msgs() {return enabled?new GdArray{state_msg()}:new GdArray();}
	public void hash_into(List<double> f)
	{
		for(int i=0;i<comps.Count;i++)
		{
			GdDict c=(GdDict)comps[i];
			// Four values per company, in list order: state, pid, until and the count of unit ids.
			f.append(G.I(c["state"]));f.append(G.I(c["pid"]));f.append(G.I(c["until"]));f.append(((GdArray)c["ids"]).Count);
		}
	}
}
}
