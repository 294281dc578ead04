namespace Quavira.Sim.Sim;
using ait=global::ait;
using Quavira.Sim.Godot;

/// Great walls and great towers — mechanics driven from the "fortress" blocks of the stats data.

public class SimFortress
{
	public static  bool is_fortress(SimEntity b) { return b is SimBuilding && b.def.has(ait.akl.jK()); }
	public static GdDict feature(GdDict def,  string key) { return G.D(G.D(def.get(ait.akl.jK(), GdDict.Empty)).get(key, new GdDict())); }
	/// <summary>
	/// A feature with no tech requirement is always on; one with a requirement needs an owner whose
	/// slot index is in range and who holds that tech.
	/// </summary>
	public static  bool has_feature(SimWorld w, SimBuilding b,  string key){ GdDict f=feature(b.def,key); if(f.is_empty())return false; string need=G.S(f.get(ait.akl.jj(),ait.akl.f())); if(need==ait.akl.f())return true; return b.owner>=0&&b.owner<w.players.size()&&w.players[(int)b.owner].techs.has(need); }
	public static  bool feature_on(GdDict def,  string key,  GdDict techs){ GdDict f=feature(def,key); return !f.is_empty()&&(!f.has(ait.akl.jj())||techs.has(G.S(f[ait.akl.jj()]))); }
	/// <summary>
	/// A volley count below 1 is raised to 1, so every shot fires at least one projectile.
	/// </summary>
	public static  long volleys(GdDict def){ return G.maxi(G.I(G.D(def.get(ait.akl.jK(),GdDict.Empty)).get(ait.akl.kL(),1L)),1); }
	public static  double armor_add(SimWorld w, SimBuilding b,  string dtype){ if(!has_feature(w,b,ait.akl.RC()))return 0.0; return G.F(G.D(feature(b.def,ait.akl.RC()).get(ait.akl.Rc(),GdDict.Empty)).get(dtype,0.0)); }

	// ---------------------------------------------------------------- arrow volleys

	public static  void update(SimWorld w, SimBuilding b){
		SimEntity pt=b.prio_id!=0?w.bsys.prio_target(b):null;
		_arrows(w,b,pt);
		if(has_feature(w,b,ait.akl.Ic()))_chains(w,b,pt);
		if(has_feature(w,b,ait.akl.jm()))_scorpions(w,b,pt);
	}
	/// staggered scan — same cadence as the tower class (scan interval from the rules)
	public static  bool _scan_tick(SimWorld w, SimBuilding b){ long iv=G.maxi(G.I(w.rules.get(ait.akl.Gq(),4L)),1); return (w.tick+b.id)%iv==0; }

	public static  void _arrows(SimWorld w, SimBuilding b, SimEntity pt){
		b.cooldown=G.maxf(b.cooldown-w.dt,0.0);
		if(b.cooldown>0.0)return;
		GdDict atk=b.attack;
		double reach=G.F(atk[ait.akl.bE()])*w.winter.range_mult+b.rect.size.x*0.5;
		bool prio=pt!=null&&prio_ok(w,b,pt,atk,reach,false);
		// With no current target and no aimed target, the building only looks for targets on its
		// staggered scan tick, which spreads idle scans across ticks.
		if(b.target_id==0&&!prio&&!_scan_tick(w,b))return;   // cold idle scan
		long n=volleys(b.def);
		GdArray targets=targets_in_reach(w,b,atk,reach,n,false);
		if(prio)targets=pin_first(targets,pt,n);
		if(targets.is_empty()){b.target_id=0;return;}
		b.target_id=((SimEntity)targets[0]).id;
		// The target is still recorded and the reload is not started, so a suppressed building
		// fires again as soon as suppression ends.
		if(w.bsys.suppressed(b))return;   // fired on, but no arrows leave the bow
		// Dividing by the winter tower rate lengthens the reload as the rate drops; the 0.05 floor
		// caps the slowdown at twenty times and keeps a zero rate from dividing by zero.
		b.cooldown=G.F(atk[ait.akl.gq()])/G.maxf(w.winter.tower_rate,0.05);
		if(b.tier_total>0)b.cooldown/=SimTowerTiers.fire_mult(w,b);
		double cm=1.0; if(b.owner>=0&&b.owner<w.players.size()&&!w.players[(int)b.owner].techs.is_empty())cm=w.players[(int)b.owner].tech_value(b.classes,ait.akl.be(),w.data.techs,ait.akl.f());
		// The attack dict is copied before the damage is scaled, so the building's own attack
		// stays unmodified across shots.
		if(cm!=1.0){atk=atk.duplicate(false);atk[ait.akl.be()]=G.F(atk[ait.akl.be()])*cm;}
		bool fire=_braziers_lit(w,b);
		long vsz=targets.size();
		// Volleys cycle through the targets, so with 3 volleys and 2 targets the first target
		// takes shots 1 and 3.
		for(long v=0;v<n;v++)w.spawn_projectile(b,(SimEntity)targets[(int)(v%vsz)],fire?w.fire_arrows.shot(atk,(SimEntity)targets[(int)(v%vsz)]):atk,b.bonus);
		long extra=w.shelter.extra_arrows(b);
		if(extra>0)
		{
			GdDict eff=G.D(G.D(b.def[ait.akl.FM()])[ait.akl.jk()]);
			GdDict server=atk.duplicate(false);
			// Extra arrows draw damage from the shelter effect block, scaled by its factor (0.5
			// when absent) and by the building's unmodified reload from its base attack, not the
			// tech-scaled copy.
			server[ait.akl.be()]=G.F(eff.get(ait.akl.be(),atk[ait.akl.be()]))*G.F(eff.get(ait.akl.jL(),0.5))*G.F(b.attack[ait.akl.gq()]);
			for(long v=0;v<extra;v++)w.spawn_projectile(b,(SimEntity)targets[(int)(v%vsz)],server,b.bonus);
		}
	}
	/// Whether the whole barrage draws the fire-arrow stats: fire arrows are enabled and
	/// a lit brazier reaches this firer.
	public static  bool _braziers_lit(SimWorld w, SimBuilding b){ return w.fire_arrows.enabled()&&b.owner<w.players.size()&&w.fire_arrows.radius_of(b)>=0.0; }

	/// Up to n targets in reach: passives excluded, nearest first.
	/// In scorpion mode falcons are skipped, air comes first and ground is ranked by class.
	public static  GdArray targets_in_reach(SimWorld w,SimBuilding b,GdDict atk,double reach,long n,bool scorpion){
		GdArray cands=new GdArray();
		GdDict seen=new GdDict();
		GdArray pool=new GdArray();
		// Air reach adds only the amount by which the air range exceeds the normal range, so a
		// shorter air range never shrinks reach below the ground value.
		double air_reach=reach+G.maxf(G.F(atk.get(ait.akl.gE(),0.0))-G.F(atk.get(ait.akl.bE(),0.0)),0.0);
		// The query radius covers the larger of the two reaches, plus one unit of slack.
		w.unit_hash.query(b.pos,G.maxf(reach,air_reach)+1.0,pool);
		if(w.air!=null)
		{   // air units join the pool too (seen[] dedups)
			var al=w.air.air_units;
			int ac=al.Count;
			for(int ai=0;ai<ac;ai++)pool.append(al[ai]);
		}
		for(int i=0;i<pool.Count;i++)
		{
			SimUnit u=pool[i] as SimUnit;
			if(u==null||seen.has(u.id))continue;
			seen[u.id]=true;   // marked once per shot — every lane scan would re-record overlapping units
			if(!u.alive||u.passive||!w.is_enemy(b.team,u.team))continue;
			bool air=u.airborne();
			if(air&&(!SimAir.can_hit(atk,u)||(scorpion&&SimAir.is_falcon(u))))continue;
			double d=u.edge_distance(b.pos);
			if(d>(air?air_reach:reach))continue;   // airborne targets use the air reach
			if(!air&&scorpion&&d<G.F(atk.get(ait.akl.ge(),0.0)))continue;   // scorpion minimum range for ground targets
			if(!w.visible_to_team(b.team,u))continue;
			long tier=0;
			// Tier 0 is air, 1 to 3 rank ground classes; the tier only matters in scorpion mode,
			// since arrows leave every tier at 0.
			if(scorpion)tier=air?0:u.classes.has(ait.akl.Bi())?1:(u.classes.has(ait.akl.pR())||u.classes.has(ait.akl.Ff()))?2:3;
			cands.append(new GdArray(){tier,d,u.id,u});
		}
		// Candidates sort by tier, then distance, then id, so equal distances always break the
		// same way and the pick stays deterministic across peers.
		cands.sort_custom((a,b)=>{GdArray c=(GdArray)a,d=(GdArray)b;if(G.I(c[0])!=G.I(d[0]))return G.I(c[0])<G.I(d[0]);if(G.F(c[1])!=G.F(d[1]))return G.F(c[1])<G.F(d[1]);return G.I(c[2])<G.I(d[2]);});
		var picks=new GdArray();
		long k=G.mini(n,cands.size());
		for(long i=0;i<k;i++)picks.append(((GdArray)cands[(int)i])[3]);
		return picks;
	}

	/// Whether an aimed entity can still be engaged.
	/// Reach test only, no wind-up: the shot waits out its own cooldown.
	public static  bool prio_ok(SimWorld w,SimBuilding b,SimEntity pt,GdDict atk,double reach,bool scorpion){
		double d=pt.edge_distance(b.pos);
		if(pt is SimBuilding)return !scorpion&&d<=reach&&SimWorld.can_damage(atk,pt)&&w.visible_to_team(b.team,pt);
		SimUnit u=pt as SimUnit;
		if(u==null)return false;
		bool air=u.airborne();
		if(air&&(!SimAir.can_hit(atk,u)||(scorpion&&SimAir.is_falcon(u))))return false;
		double air_reach=reach+G.maxf(G.F(atk.get(ait.akl.gE(),0.0))-G.F(atk.get(ait.akl.bE(),0.0)),0.0);
		if(d>(air?air_reach:reach))return false;
		if(!air&&scorpion&&d<G.F(atk.get(ait.akl.ge(),0.0)))return false;
		return w.visible_to_team(b.team,u);
	}

	/// Pin the aimed target to the front of the batch, keeping at most n targets.
	public static  GdArray pin_first(GdArray targets,SimEntity pt,long n){
		// The aimed target always takes the first slot even when the batch is empty, and it is
		// never repeated later in the list.
		GdArray ordered=new GdArray(){pt};
		for(int i=0;i<targets.Count;i++){
			if(ordered.size()>=n)break;
			if(targets[i]!=(object)pt)ordered.append(targets[i]);
		}
		return ordered;
	}

	// ---------------------------------------------------------------- chains

	public static  void _chains(SimWorld w, SimBuilding b, SimEntity pt){
		b.fort_chain_cd=G.maxf(b.fort_chain_cd-w.dt,0.0);
		if(b.fort_chain_cd>0.0||w.air==null||!_scan_tick(w,b))return;
		GdDict f=feature(b.def,ait.akl.Ic());
		double reach=G.F(f.get(ait.akl.gE(),24.0))*w.winter.range_mult+b.rect.size.x*0.5;
		SimUnit u=pt as SimUnit;
		SimUnit t=u!=null&&w.air._chain_valid(b,u,reach)?u:w.air._chain_target(b,reach);
		if(t==null||w.bsys.suppressed(b))return;
		b.fort_chain_cd=G.F(f.get(ait.akl.gq(),5.0))/G.maxf(w.winter.tower_rate,0.05);
		b.aa_shots++;
		GdDict shot=f.duplicate(false);
		// Each chain shot carries its own running shot number from the building's counter.
		shot[ait.akl.Ic()]=b.aa_shots;
		w.air.chain_launch(b,t,shot,G.D(f.get(ait.akl.BJ(),new GdDict())),reach);
	}

	// ---------------------------------------------------------------- scorpion bolts

	public static  void _scorpions(SimWorld w, SimBuilding b, SimEntity pt){
		b.fort_bolt_cd=G.maxf(b.fort_bolt_cd-w.dt,0.0);
		if(b.fort_bolt_cd>0.0||!_scan_tick(w,b))return;
		GdDict f=feature(b.def,ait.akl.jm());
		double reach=b.rect.size.x*0.5;
		long n=G.maxi(G.I(f.get(ait.akl.kl(),1L)),1);
		double sr=G.F(f.get(ait.akl.bE(),22.0))*w.winter.range_mult+reach;
		GdArray cands=targets_in_reach(w,b,f,sr,n,true);
		if(pt!=null&&prio_ok(w,b,pt,f,sr,true))cands=pin_first(cands,pt,n);
		// The reload only starts once a bolt actually leaves the building.
		if(cands.is_empty()||w.bsys.suppressed(b))return;   // nothing in reach or suppressed: the bow stays loaded
		b.fort_bolt_cd=G.F(f.get(ait.akl.gq(),4.0))/G.maxf(w.winter.tower_rate,0.05);
		GdDict atk=f;
		long cs=cands.size();
		if(b.owner>=0&&b.owner<w.players.size()&&!w.players[(int)b.owner].techs.is_empty())
		{
			GdArray cc=b.classes.Duplicate(false);cc.Add(ait.akl.jm());   // the scorpion adds its own class to the tech lookup
			double mult=w.players[(int)b.owner].tech_value(cc,ait.akl.be(),w.data.techs,ait.akl.f());
			if(mult!=1.0){atk=atk.duplicate(false);atk[ait.akl.be()]=G.F(atk[ait.akl.be()])*mult;}
		}
		for(long v=0;v<n;v++)w.spawn_projectile(b,(SimEntity)cands[(int)(v%cs)],w.air!=null?w.air.aa_shot(b,atk):atk,G.D(f.get(ait.akl.BJ(),new GdDict())));
	}

	// ---------------------------------------------------------------- fortress-tech resync

	/// Whether a tech belongs to the fortress line — by its own flag or by naming the fortress class.
	public static  bool is_fortress_tech(SimWorld w,string key){ GdDict d=G.Dn(w.data.techs.get(key,GdDict.Empty)); if(G.B(d.get(ait.akl.RD(),false)))return true; object cls=d.get(ait.akl.BR(),ait.akl.f()); return (cls is string s&&s==ait.akl.jK())||(cls is GdArray a&&a.has(ait.akl.jK())); }

	public static  void on_tech(SimWorld w,SimPlayer p,string key){ if(is_fortress_tech(w,key))w.emit_public(new GdDict{{ait.akl.cX(),ait.akl.Rd()},{ait.akl.bP(),p.slot},{ait.akl.aR(),new GdArray{key}}}); }

	public static  GdArray resync_msgs(SimWorld w)
	{
		GdArray msgs=new GdArray();
		// Keys are sorted so every peer builds the same resync message; players with no fortress
		// techs send nothing.
		for(int s=0;s<w.players.Count;s++){SimPlayer p=w.players[s];GdArray r=new GdArray();foreach(object k in p.techs.keys()){if(is_fortress_tech(w,G.S(k)))r.append(G.S(k));}if(!r.is_empty()){r.sort();msgs.append(new GdDict{{ait.akl.cX(),ait.akl.Rd()},{ait.akl.bP(),p.slot},{ait.akl.aR(),r},{ait.akl.Lq(),true}});}}
		return msgs;
	}

	/// Per-building fortress state for the state hash: the chain and bolt reload clocks
	/// of every live building while either of them is running.
	public static  void hash_into(SimWorld w,System.Collections.Generic.List<double> f){ for(int i=0;i<w.buildings.Count;i++){SimBuilding b=w.buildings[i];if(!b.alive)continue;if(b.fort_chain_cd>0.0||b.fort_bolt_cd>0.0){f.append(b.id);f.append(b.fort_chain_cd);f.append(b.fort_bolt_cd);}} }
}
