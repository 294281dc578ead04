/*
 * Runs the match's per-tick rules: update() is called once per tick and fans out, by tick modulo,
 * to site capture and payouts, crown-hold tracking, food upkeep, stat sampling, score broadcasts
 * and the victory check, which runs every tick. All methods read and mutate the shared SimWorld
 * held in w, and emit packets through it. The crown dictionary and long_night_on carry state
 * across ticks. _last_pub_prestige remembers the rounded prestige last broadcast, so that score
 * pushes can be skipped when nothing visible changed.
 */
using System;
using System.Collections.Generic;
using ait;
using Quavira.Sim.Godot;
using Quavira.Sim.Sim.ai;
using G = Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim
{
    // Per-tick economy, defeat, capture.
    public class SimRules
    {
        public const long SITE_INTERVAL = 5;
        public const long ARMY_SAMPLE_TICKS = 10;
        public const long SCORE_TICKS = 50;
        public const double WALL_ZONE_M = 24;
        /// <summary>
        /// Upkeep period in ticks, set in the constructor from the population rules and used as a
        /// modulo in update().
        /// </summary>
        public long _upkeep_ticks;
        public long _timeline_ticks;
        public SimWorld w = null;
        /// <summary>
        /// An empty dictionary means no crown hold is running; start_crown fills owner and due, and
        /// _update_crown empties it when the hold is lost.
        /// </summary>
        public GdDict crown = new GdDict();
        /// <summary>
        /// Reason passed to w.finish when the last-team check ends the match.
        /// </summary>
        public string last_defeat_reason = GameRules.DEFEAT_KEEP;
        /// <summary>
        /// Scratch buffer reused by every site query in _update_sites; it is cleared before each
        /// site so results never leak between sites.
        /// </summary>
        public GdArray _tmp = new GdArray();
        /// <summary>
        /// Rounded prestige per player as of the last score emit, compared by _prestige_changed.
        /// </summary>
        public List<int> _last_pub_prestige = new List<int>();
        /// <summary>
        /// Latches the long night on, so its start packet is emitted once.
        /// </summary>
        public bool long_night_on = false;

        public SimRules(SimWorld world)
        {
            w = world;
            // The rule value is in seconds and is converted to ticks; for example, 10 s at a tick
            // rate of 20 gives 200 ticks.
            _upkeep_ticks = G.maxi(G.I(G.F(G.D(w.rules[r.POP])[rs.UPKEEP]) * w.tick_rate), 1);
            // Falls back to 30 seconds when the rules have no timeline entry.
            _timeline_ticks = G.maxi(G.I(G.F(w.rules.get(r.TIMELINE, 30L)) * w.tick_rate), 1);
        }

        public void update()
        {
            if (w.tick % SITE_INTERVAL == 0) _update_sites();
            _update_crown();
            // Food upkeep runs only when w.kings and w.crown are both null, the same objects
            // _check_victory hands its check to.
            if (w.tick % _upkeep_ticks == 0 && w.kings == null && w.crown == null) _upkeep();
            if (w.tick % SCORE_TICKS == 0)
                for (int i = 0; i < w.players.Count; i++)
                {
                    var p = w.players[i];
                    // Keeps the highest army population seen at any score tick.
                    p.stats[ss.army_peak] = Math.Max(G.I(p.stats[ss.army_peak]), w.army_pop(p.slot));
                }
            if (w.tick % _timeline_ticks == 0) _sample_timeline();
            if (w.tick % ARMY_SAMPLE_TICKS == 0) _sample_army_time();
            // Score rows push each score tick when more than two players play or a rounded prestige changed;
            // every 200 ticks they resync regardless.
            if (w.tick % SCORE_TICKS == 0 && (w.players.Count > 2 || _prestige_changed()) || w.tick % 200 == 0) _emit_scores();
            _check_victory();
        }

        // Per-player timeline sample: tick, military pop, worker count, summed stock, buildings.
        public void _sample_timeline()
        {
            for (int p = 0; p < w.players.Count; p++)
            {
                var pl = w.players[p];
                // Workers are counted by a full scan of w.units for each player.
                long workers = 0;
                for (int i = 0; i < w.units.Count; i++)
                {
                    var u = w.units[i];
                    if (u.alive && u.owner == pl.slot && u.is_worker) workers++;
                }
                double idle = 0;
                var stock = G.D(pl.stats[ss.stock]);
                // Adds every stock entry into one number, rounded before it is stored.
                foreach (var k in stock.keys()) idle += G.F(stock[k]);
                pl.timeline.append(GdArray.Of(w.tick, w.army_pop(pl.slot), workers, G.roundi(idle), w.completed_buildings(pl.slot)));
            }
        }

        // Army time: per player, seconds of living soldiers, of garrisoned soldiers, and of soldiers near the wall
        // or the south border.
        public void _sample_army_time()
        {
            // Seconds covered by one sample, credited to every qualifying unit, since sampling
            // runs every ARMY_SAMPLE_TICKS ticks.
            double win = ARMY_SAMPLE_TICKS * w.dt;
            double wall = w.winter.wall_y;
            double band = 4 * w.cs;
            double south = w.winter.south_y;
            for (int i = 0; i < w.units.Count; i++)
            {
                var u = w.units[i];
                // The owner is used directly as an index into w.players, so units with an owner at
                // or beyond the player count are skipped.
                if (!u.alive || u.is_worker || u.owner >= w.players.Count) continue;
                var stats = (GdDict)w.players[(int)u.owner].stats;
                stats[ss.troop_psec] = G.vadd(stats[ss.troop_psec], win);
                if (u.garrison_id != 0) stats[ss.garrison_psec] = G.vadd(stats[ss.garrison_psec], win);
                // Wall zone spans from wall - 3 - band up to wall + 24; for example, with cs 2
                // (band 8) and a wall at y 100, that is y 89 to 124. A non-positive wall_y
                // disables it.
                bool onWall = wall > 0 && u.pos.y >= wall - 3 - band && u.pos.y <= wall + WALL_ZONE_M;
                // The south zone mirrors the wall zone: from south - 24 up to south + 3 + band.
                bool onSouth = south > 0 && u.pos.y <= south + 3 + band && u.pos.y >= south - WALL_ZONE_M;
                if (onWall || onSouth) stats[ss.border_psec] = G.vadd(stats[ss.border_psec], win);
            }
        }

        // Emits the public score packet plus per-team status rows.
        public void _emit_scores()
        {
            w.emit_public(score_msg());
            // Records what was just published, so later score ticks with two or fewer players can
            // skip unchanged prestige.
            _last_pub_prestige.resize(w.players.Count);
            var n = w.players.Count;
            for (int i = 0; i < n; i++) _last_pub_prestige[i] = (int)G.roundi(w.players[i].prestige);
            var teams = _team_rows();
            foreach (var t in teams.keys()) w.emit_team(G.I(t), GdDict.Of(k.m, p.st, k.p, teams[t]));
        }

        // Public per-player score packet. Per field: [0] slot, [1] prestige, [2] age, [3] defeated.
        public GdDict score_msg()
        {
            var rows = new GdArray();
            for (int i = 0; i < w.players.Count; i++)
            {
                var p = w.players[i];
                rows.append(GdArray.Of(p.slot, G.roundi(p.prestige), p.age, p.defeated));
            }
            return GdDict.Of(k.m, p.sc, k.p, rows);
        }

        // Same rows as the team score push, for one team.
        public GdDict team_score_msg(long team) { return GdDict.Of(k.m, p.st, k.p, _team_rows().get(team, new GdArray())); }

        // Private per-team score packet rows, keyed by team id, in player-slot order:
        // [slot, army_pop, pop, pop_cap, workers, armory, garrison_pop].
        public GdDict _team_rows()
        {
            var teams = new GdDict();
            var workers = new GdDict();
            for (int i = 0; i < w.units.Count; i++)
            {
                var u = w.units[i];
                // Worker counts are keyed by owner and read back below by player slot.
                if (u.alive && u.is_worker && u.owner < w.players.Count) workers[u.owner] = G.I(workers.get(u.owner, 0L)) + 1;
            }
            for (int i = 0; i < w.players.Count; i++)
            {
                var p = w.players[i];
                // A team's row list is created by its first player, so rows keep player order
                // within each team.
                if (!teams.has(p.team)) teams[p.team] = new GdArray();
                G.A(teams[p.team]).append(GdArray.Of(p.slot, w.army_pop(p.slot), p.pop, p.pop_cap, G.I(workers.get(p.slot, 0L)),
                    G.I(p.stats[ss.armory_uses]), G.I(p.stats[ss.garrison_pop_cur])));
            }
            return teams;
        }

        public bool _prestige_changed()
        {
            if (_last_pub_prestige.Count != w.players.Count) return true;
            var n = w.players.Count;
            for (int i = 0; i < n; i++) if (G.roundi(w.players[i].prestige) != _last_pub_prestige[i]) return true;
            return false;
        }

        // Capture: a site's claim charges while one team other than the defender alone has combat units in range,
        // scaled by that team's capture multiplier; neutral or defending occupants, or an empty site, let it decay.
        // Full charge flips it. A held site pays the defending team's living players reserve, stock and prestige.
        public void _update_sites()
        {
            // Charge gained per site pass, as a fraction of full capture. For example, with dt
            // 0.05 and a capture time of 10 s: 5 * 0.05 / 10 = 0.025, so 40 passes (200 ticks)
            // flip a site at multiplier 1.
            double step = SITE_INTERVAL * w.dt / G.F(G.D(w.rules[r.CAPTURE])[rk.TIME]);
            for (int si = 0; si < w.sites.Count; si++)
            {
                var site = w.sites[si];
                _tmp.clear();
                // The hash query is coarse, so hits are checked again by exact distance below.
                foreach (var ht in w.team_hash.keys()) ((SpatialHash)w.team_hash[ht]).query((Vec2)site[k.at], G.F(site[k.radius]), _tmp);
                var occ = new GdDict();
                long defTeam = G.I(site[k.defender]);
                for (int i = 0; i < _tmp.Count; i++)
                {
                    var o = (SimEntity)_tmp[i];
                    // Only the set of teams present matters, not how many units each has.
                    if (o.alive && !((SimUnit)o).is_worker && o.pos.distance_to((Vec2)site[k.at]) <= G.F(site[k.radius])) occ[o.team] = true;
                }
                // With two or more teams present the charge is left unchanged.
                if (occ.size() == 1)
                {
                    long ot = G.I(occ.keys()[0]);
                    // An occupant team of 254 is treated like the defender: the charge decays
                    // toward 0.
                    if (ot == 254 || ot == defTeam) site[k.value] = G.maxf(G.F(site[k.value]) - step, 0);
                    else
                    {
                        // A new attacker starts from zero charge instead of inheriting another
                        // team's progress.
                        if (G.I(site[k.attacker]) != ot) { site[k.attacker] = ot; site[k.value] = 0.0; }
                        site[k.value] = G.F(site[k.value]) + step * _capture_mult(ot);
                        // On a flip the new defender is set, the attacker is cleared and the
                        // charge is reset before the ownership packet goes out.
                        if (G.F(site[k.value]) >= 1) { site[k.defender] = ot; site[k.attacker] = -1L; site[k.value] = 0.0; w.emit_public(GdDict.Of(k.m, p.site, k.site, site[k.id], k.owner, ot)); }
                    }
                }
                else if (occ.is_empty()) { site[k.value] = G.maxf(G.F(site[k.value]) - step, 0); if (G.F(site[k.value]) <= 0) site[k.attacker] = -1L; }
                // defTeam was read before any flip in this pass, so this pass's payout goes to the
                // team that held the site at its start.
                if (defTeam < 0) continue;
                var h = G.Dn(G.D(w.rules[r.SITE_HELP]).get(site[k.kind], new GdDict()));
                var helpers = w.players.filter(x => x.team == defTeam && !x.defeated);     // living members of the defending team
                var save = G.Dn(h.get(rk.SAVE, new GdDict()));
                foreach (var p in helpers)
                {
                    double territory = G.F(h.get(k.territory, 0.0)) * G.F(G.D(p.defs[u.BUFF]).get(k.site_defence, 1.0)) * w.versus.heroes.herrin_mult(p.slot, hx.KEEP_RESERVE);
                    // Rules give per-minute rates, split evenly among helpers; with two helpers
                    // each gets half. If there are no helpers the loop body never runs, so the
                    // division is never reached.
                    p.res[kg.reserve] = G.F(p.res.get(kg.reserve, 0.0)) + territory / 60.0 * SITE_INTERVAL * w.dt / helpers.Count;
                    foreach (var res in save.keys()) p.add_stock(G.S(res), G.F(save[res]) / 60.0 * SITE_INTERVAL * w.dt / helpers.Count);
                    // Prestige uses the same per-minute, split-among-helpers scaling as reserve
                    // and stock.
                    p.prestige += G.F(G.D(w.rules[r.PRESTIGE])[rs.SITE]) / 60.0 * SITE_INTERVAL * w.dt / helpers.Count;
                }
            }
        }

        // The highest capture multiplier among the team's living players sets the pace.
        public double _capture_mult(long team)
        {
            double best = 1;
            // Starting at 1 means multipliers below 1 never slow capture.
            for (int i = 0; i < w.players.Count; i++) { var p = w.players[i]; if (p.team == team && !p.defeated) best = G.maxf(best, G.F(G.D(p.defs[u.BUFF]).get(r.CAPTURE, 1.0))); }
            return best;
        }

        // Crown hold: the team must keep the crown site until the due tick; the smallest hold multiplier among its
        // living players scales the hold time.
        public void start_crown(long team)
        {
            double m = 1;
            // Starting at 1 means values above 1 never lengthen the hold. For example, buffs of
            // 0.8 and 0.9 give m = 0.8, and a 60 s hold at tick rate 20 becomes 960 ticks.
            for (int i = 0; i < w.players.Count; i++) { var p = w.players[i]; if (p.team == team && !p.defeated) m = G.minf(m, G.F(G.D(p.defs[u.BUFF]).get(k.capture_slow, 1.0))); }
            crown = (GdDict)GdDict.Of(k.owner, team, k.due, w.tick + G.I(G.F(G.D(w.rules[r.CROWN])[rs.HOLD]) * m * w.tick_rate));
            w.emit_public(GdDict.Of(k.m, p.crown, k.owner, team, k.due, crown[k.due]));
        }
        public void _update_crown()
        {
            if (crown.is_empty()) return;
            var site = w.site(G.S(G.D(w.rules[r.CROWN])[k.site]));
            // The hold is cancelled when the crown site is missing or its defender is no longer
            // the crown owner.
            if (site.is_empty() || G.I(site[k.defender]) != G.I(crown[k.owner]))
            {
                w.emit_public(GdDict.Of(k.m, p.crown_lost, k.owner, crown[k.owner]));
                crown = new GdDict();
            }
            else if (w.tick >= G.I(crown[k.due])) w.finish(G.I(crown[k.owner]), r.CROWN);
        }

        // Co-op: a player whose keep is gone forfeits; the match ends without a winner once no team is left.
        public void _check_coop()
        {
            for (int i = 0; i < w.players.Count; i++)
            {
                var p = w.players[i];
                if (p.defeated) continue;
                var keep = w.entities.get(p.keep_id, null) as SimEntity;
                if (keep == null || !keep.alive) w.forfeit(p.slot, GameRules.DEFEAT_KEEP);
            }
            // Team 254 is the winner passed to w.finish when no team is left.
            if (w.living_teams().is_empty()) w.finish(254, GameRules.DEFEAT_ALL);
        }

        // Food upkeep: each living player's population eats from stock; a failed draw starves the player.
        public void _upkeep()
        {
            double per = G.F(G.D(w.rules[r.POP])[rs.FOOD]) * G.F(w.season_def().get(rk.FOOD_MULT, 1.0));
            for (int i = 0; i < w.players.Count; i++)
            {
                var p = w.players[i];
                if (p.defeated) continue;
                // Need scales with population, the season's food multiplier and the player's own
                // modifier.
                double need = p.pop * per * p.mod(rk.FOOD_MULT);
                bool ok = w.hunger.consume(p, need);
                // A failed draw always marks the player starving. A successful draw clears
                // starving only while hunger is inactive; while it is active, success leaves the
                // state to w.hunger.
                if (!ok || !w.hunger.active()) w.hunger.set_starving(p, !ok);
            }
        }

        public void _check_victory()
        {
            // Kings and crown modes own their whole victory logic, so the keep and last-team
            // checks below are skipped.
            if (w.kings != null) { w.kings.check_victory(); return; }
            if (w.crown != null) { w.crown.check_victory(); return; }
            if (w.is_coop()) { _check_coop(); return; }
            for (int i = 0; i < w.players.Count; i++)
            {
                var p = w.players[i];
                if (p.defeated) continue;
                var keep = w.entities.get(p.keep_id, null) as SimEntity;
                if (keep == null || !keep.alive) w.forfeit(p.slot, GameRules.DEFEAT_KEEP);
            }
            var alive = new GdArray();
            for (int i = 0; i < w.players.Count; i++)
            {
                var p = w.players[i];
                if (!p.defeated && !alive.has(p.team)) alive.append(p.team);
            }
            // One surviving team wins; if none survive, the winner is -1.
            if (alive.size() <= 1) { w.finish(alive.size() == 1 ? G.I(alive[0]) : -1, last_defeat_reason); return; }
            // Long night: when configured, the match ends at the night's end and is decided by house value;
            // otherwise prestige decides once the match length runs out.
            var ln = G.Dn(w.rules.get(r.DOUBLE_NIGHT, new GdDict()));
            // A long-night configuration replaces the match-length timeout completely.
            if (!ln.is_empty()) { _long_night(ln); return; }
            if (w.tick >= G.I(G.F(w.rules[r.MATCH_LEN]) * w.tick_rate)) _decide(r.TIME, false);
        }

        public void _long_night(GdDict ln)
        {
            long t_warn = G.I(G.F(ln.get(rs.T_WARN, 3600)) * w.tick_rate);
            long t_night = G.I(G.F(ln.get(rs.T_NIGHT, 4500)) * w.tick_rate);
            // LEAD seconds before the warning tick. With LEAD 0, t_lead equals t_warn and no
            // advance warning is sent.
            long t_lead = t_warn - G.I(G.F(ln.get(rs.LEAD, 0)) * w.tick_rate);
            // Exact tick equality makes the warning fire once.
            if (t_lead < t_warn && w.tick == t_lead) w.emit_public(GdDict.Of(k.m, r.DOUBLE_NIGHT, k.ln, r.LN_WARN, k.n, t_warn, k.due, t_night));
            // On start, w.keep_floor is set to 0, once.
            if (!long_night_on && w.tick >= t_warn) { long_night_on = true; w.keep_floor = 0.0; w.emit_public(GdDict.Of(k.m, r.DOUBLE_NIGHT, k.ln, r.LN_ON, k.n, t_warn, k.due, t_night)); }
            // Checked every tick after t_night, but w.finish is expected to end further updates.
            if (w.tick >= t_night) _decide(r.DOUBLE_NIGHT, true);
        }

        // House value: resources on hand plus the cost value of living units and finished buildings.
        public double house_value(SimPlayer p)
        {
            if (p.defeated) return 0;
            double v = 0;
            foreach (var b in p.res.keys()) v += G.F(p.res[b]);
            for (int i = 0; i < w.units.Count; i++) { var u = w.units[i]; if (u.alive && u.owner == p.slot) v += SimWorld._cost_value(u.def); }
            // Only finished buildings count, and those flagged is_eid are excluded.
            for (int i = 0; i < w.buildings.Count; i++) { var b = w.buildings[i]; if (b.alive && b.owner == p.slot && b.built && !b.is_eid) v += SimWorld._cost_value(b.def); }
            return v;
        }

        public void _decide(string reason, bool by_value)
        {
            var by_team = new GdDict();
            for (int i = 0; i < w.players.Count; i++)
            {
                var p = w.players[i];
                double sc = p.prestige;
                // In value mode each player's house value is also written to their stats, rounded.
                if (by_value) { sc = house_value(p); p.stats[ss.house_value] = G.roundf(sc); }
                by_team[p.team] = G.F(by_team.get(p.team, 0.0)) + sc;
            }
            long best = -1;
            double bs = -1;
            bool tie = false;
            foreach (var t in by_team.keys())
            {
                // Ties are tracked only against the current best. Scores 10, 10 end tied (winner
                // -1); scores 10, 10, 12 clear the tie and 12 wins.
                if (G.F(by_team[t]) > bs) { bs = G.F(by_team[t]); best = G.I(t); tie = false; }
                else if (G.is_equal_approx(G.F(by_team[t]), bs)) tie = true;
            }
            // Team totals are kept as final scores only when house value decided the match.
            if (by_value) w.final_scores = by_team;
            w.finish(tie ? -1 : best, reason);
        }
    }
}
