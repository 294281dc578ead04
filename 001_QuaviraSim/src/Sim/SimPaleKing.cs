/*
 * Runs a scripted boss encounter inside a SimWorld. The constructor turns co-op config into a
 * table of song indices. decorate adds the King, his heralds and his mount to planned waves, and
 * on_song spawns or re-levels him when such a song arrives. From then on update, called each tick,
 * tracks positions, lands a mounted King, and drives heralds, corpse raising, timed area strikes
 * and, late in the fight, spear throws and brazier dousing. Area strikes work in two steps: _begin
 * queues a pending entry and emits a warning, and _resolve_due later hands it to _strike. The
 * fight ends through _final_fall, which schedules the victory finish, or _withdraw, which clears
 * the fight and counts a retreat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quavira.Sim;
using Quavira.Sim.Godot;
using static ait.akl;
using G = Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim
{
    using GdDict = Quavira.Sim.Godot.GdDict;
    using GdArray = Quavira.Sim.Godot.GdArray;
    using GdObj = System.Object;

    public class SimPaleKing
    {
        /// <summary>
        /// Fight phases. NONE while inactive, MOUNTED while the King rides the flyer in wyrm_id,
        /// GROUND once he is on foot, and SPEARS once his hp falls below the level's threshold, if
        /// the level allows it.
        /// </summary>
        public const long PHASE_NONE = 0;
        public const long PHASE_MOUNTED = 1;
        public const long PHASE_GROUND = 2;
        public const long PHASE_SPEARS = 3;

        public const int MAX_SHATTER_PTS = 240;

        public SimWorld w = null;
        public GdDict cfg = new GdDict { };
        /// <summary>
        /// Maps song index k to a dict holding its final flag and appearance index; an empty table
        /// turns the whole class off (enabled(), update).
        /// </summary>
        public GdDict songs = new GdDict { };
        /// <summary>
        /// The k of the song flagged final, and the k of the wave that gets the hint flag in
        /// decorate; -1 means none.
        /// </summary>
        public long final_k = -1L;
        public long hint_k = -1L;
        /// <summary>
        /// Time multiplier from SimWinter.coop_time_mult; it scales song times and the voice
        /// reward.
        /// </summary>
        public double tmult = 1.0;
        public GdDict coop_cfg = new GdDict { };
        public bool active = false;
        public bool final = false;
        public long appearance = -1L;
        public GdDict level = new GdDict { };
        public long phase = PHASE_NONE;
        /// <summary>
        /// Scale taken from the wave's trueSize when the King first spawns. It multiplies unit hp
        /// and damage, and area damage through its square root.
        /// </summary>
        public double power = 1.0;
        /// <summary>
        /// Winter sector given to spawned units; 1000 when the spot came from the Winter's front.
        /// </summary>
        public long sector = -1L;
        public long king_id = 0L;
        public long wyrm_id = 0L;
        public List<long> heralds = new List<long>();
        /// <summary>
        /// Maps each raised unit's id to the id of its caster, so _shatter_raised can kill a
        /// caster's dead together.
        /// </summary>
        public GdDict raised_by = new GdDict { };
        /// <summary>
        /// Entries of [position, tick, kind, rank], appended in tick order and capped in on_fallen;
        /// pruning and raising rely on that order.
        /// </summary>
        public GdArray corpses = new GdArray { };
        /// <summary>
        /// Maps caster id to the tick its raise cast completes; the caster is slowed until then.
        /// </summary>
        public GdDict casting = new GdDict { };
        public long raises_done = 0L;
        public long raise_next = 0L;
        /// <summary>
        /// Per-herald tick of the next allowed raise cast.
        /// </summary>
        public GdDict herald_next = new GdDict { };
        /// <summary>
        /// Either empty or a pending spear throw holding a target id and a hit tick.
        /// </summary>
        public GdDict spear = new GdDict { };
        public long spear_next = 0L;
        /// <summary>
        /// Strike dicts queued by _begin and not yet resolved.
        /// </summary>
        public GdArray aoe_pending = new GdArray { };
        /// <summary>
        /// Next allowed tick per storm, keyed by storm key string or by herald id for herald novas.
        /// </summary>
        public GdDict aoe_next = new GdDict { };
        /// <summary>
        /// The King starts no new strike before this tick; it is set past the landing of his last
        /// strike.
        /// </summary>
        public long aoe_gap_until = 0L;
        public long aoe_seq = 0L;
        public long silences = 0L;
        public long swings = 0L;
        /// <summary>
        /// Frost zones of [center, radius, until tick] that keep snaring units.
        /// </summary>
        public GdArray ice = new GdArray { };
        public bool victory = false;
        /// <summary>
        /// Tick at which update finishes the match for the first player's team; -1 when none is
        /// scheduled.
        /// </summary>
        public long victory_tick = -1L;
        public long retreats = 0L;
        /// <summary>
        /// Song indices already announced, so each is announced once.
        /// </summary>
        public GdDict announced = new GdDict { };
        /// <summary>
        /// Last seen positions, used after the unit is gone: dismounting without a wyrm and the
        /// King's fall.
        /// </summary>
        public Vec2 _king_pos = Vec2.ZERO;
        public Vec2 _wyrm_pos = Vec2.ZERO;
        /// <summary>
        /// Cached positions of lit braziers and the tick they were gathered; -100000 forces a
        /// rebuild on the next query.
        /// </summary>
        public GdArray _lit = new GdArray { };
        public long _lit_tick = -100000L;
        /// <summary>
        /// Union of the attack classes from the tech's lines, and of their excluded classes, used
        /// by is_fire.
        /// </summary>
        public GdArray _fire_classes = new GdArray { };
        public GdArray _fire_exclude = new GdArray { };

        public SimPaleKing(SimWorld world, GdDict c)
        {
            w = world;
            coop_cfg = c;
            cfg = G.Dn(GdDictExtensions.@get(c, Xl(), new GdDict { }));
            tmult = SimWinter.coop_time_mult(c, w.coop_difficulty);
            // An empty config or an endless run leaves songs empty, so enabled() is false and
            // update returns at once; the fire class lists also stay empty.
            if (GdDictExtensions.is_empty(cfg) || w.coop_endless) return;
            var hint_pct = G.I(GdDictExtensions.@get(cfg, XM(), 0L));
            var songs_list = king_songs(c, w.coop_difficulty, w.coop_short_watch);
            for (var i = 0L; i < songs_list.Count; i++)
            {
                var e = G.A(songs_list[(int)(i)]);
                // Each entry of king_songs is [k, final, appearance], stored under k.
                songs[G.I(e[0])] = (new GdDict { [Xm()] = G.B(e[1]), [af()] = G.I(e[2]) });
                // king_songs flags only its last entry final, so final_k ends as the last song's
                // index.
                if (G.B(e[1])) final_k = G.I(e[0]);
                // Only the first, lowest k sets hint_k, by integer percentage. With k 9 and 50
                // percent: (10 × 50) / 100 is 5, so hint_k is 4. With k 0 the result is 0, and the
                // floor of 1 keeps it at 0.
                if (hint_k < 0 && hint_pct > 0L) hint_k = G.maxi((G.I(e[0]) + 1L) * hint_pct / 100L, 1L) - 1L;
            }
            // Collects classes from every line of the tech, each added once, in the order first
            // seen.
            var tech = G.Dn(GdDictExtensions.@get(w.data.techs, FQ(), new GdDict { }));
            var lines = G.An(GdDictExtensions.@get(tech, BQ(), new GdArray { }));
            for (var li = 0L; li < lines.Count; li++)
            {
                var L = G.D(lines[(int)(li)]);
                var ar = G.An(GdDictExtensions.@get(L, Bc(), new GdArray { }));
                for (var ai = 0L; ai < ar.Count; ai++)
                {
                    var a = ar[(int)(ai)];
                    if (!_fire_classes.Has(a)) _fire_classes.append(a);
                }
                var ex = G.An(GdDictExtensions.@get(L, bA(), new GdArray { }));
                for (var ei = 0L; ei < ex.Count; ei++)
                {
                    var a = ex[(int)(ei)];
                    if (!_fire_exclude.Has(a)) _fire_exclude.append(a);
                }
            }
        }

        // Songs for this run: [k, final, appearance], sorted by k, the final song last.
        // Short Watch overrides the song count.
        public static GdArray king_songs(GdDict c, string difficulty, bool short_watch = false)
        {
            // The per-difficulty table falls back to the entry under Fv() when the difficulty has
            // none.
            var pk = G.Dn(GdDictExtensions.@get(c, PW(), new GdDict { }));
            var tbl = G.Dn(GdDictExtensions.@get(pk, difficulty, GdDictExtensions.@get(pk, Fv(), new GdDict { })));
            var out_ = new GdArray { };
            // n is the song count; Short Watch replaces it only when its own count is positive.
            var n = G.I(GdDictExtensions.@get(tbl, XN(), 0L));
            if (short_watch && G.I(GdDictExtensions.@get(tbl, Xn(), 0L)) > 0L) n = G.I(tbl[Xn()]);
            var where_ = G.An(GdDictExtensions.@get(tbl, XO(), new GdArray { }));
            var appear = new GdArray { };
            // Entries are 1-based wave numbers. Non-positive ones are dropped, and so is any at or
            // past n when n is set; duplicates are kept once.
            for (var i = 0L; i < where_.Count; i++)
            {
                var v = where_[(int)(i)];
                if (G.I(v) <= 0L) continue;
                if (n > 0L && G.I(v) >= n) continue;
                if (!appear.Has(G.I(v))) appear.append(G.I(v));
            }
            appear.sort();
            var m = appear.size();
            // Example: n 10 and entries [3, 12, 3, 5, 0] give appear [3, 5] and the output
            // [[2,false,0], [4,false,1], [9,true,2]]. When n is 0 there is no final song and
            // entries are not capped.
            for (var j = 0L; j < m; j++) out_.append(GdArray.Of(new GdObj[] { G.I(appear[(int)(j)]) - 1L, false, j }));
            if (n > 0L) out_.append(GdArray.Of(new GdObj[] { n - 1L, true, (long)(appear.size()) }));
            return out_;
        }

        public bool enabled()
        {
            // True when at least one song was planned.
            return !GdDictExtensions.is_empty(songs);
        }

        // The tune config for one appearance: the difficulty's base, merged with its per-appearance entry unless final.
        public GdDict level_for(long n, bool is_final)
        {
            var ps = G.Dn(GdDictExtensions.@get(cfg, Ez(), new GdDict { }));
            // Works on a deep duplicate, so removing the per-appearance list and merging into it
            // leave cfg as it was.
            var out_ = GdDictExtensions.duplicate(G.Dn(GdDictExtensions.@get(ps, w.coop_difficulty, GdDictExtensions.@get(ps, Fv(), new GdDict { }))), true);
            var per = G.An(GdDictExtensions.@get(out_, Xo(), new GdArray { }));
            GdDictExtensions.erase(out_, Xo());
            // A final appearance, or one past the end of the per-appearance list, uses the base
            // alone.
            if (!is_final && n < (long)(per.Count)) GdDictExtensions.merge(out_, G.D(per[(int)(n)]), true);
            return out_;
        }

        // Per-wave decoration of a planned wave wv for song index k: adds the King, his heralds and mount.
        public void decorate(GdDict wv, long k)
        {
            // The hint flag goes on wave hint_k even when that wave is no song.
            if (k == hint_k) wv[(object)(XP())] = true;
            if (!GdDictExtensions.has(songs, k)) return;
            var s = G.D(songs[k]);
            var lv = level_for(G.I(s[(object)(af())]), G.B(s[(object)(Xm())]));
            // add maps unit kinds to counts: one King, the level's herald count if positive, and
            // one mount when the level calls for it. Each kind is read from cfg with a fallback.
            var add = new GdDict { [G.S(GdDictExtensions.@get(cfg, en(), Xl()))] = 1L };
            if (G.I(GdDictExtensions.@get(lv, Xp(), 0L)) > 0) add[G.S(GdDictExtensions.@get(cfg, XQ(), Xq()))] = G.I(lv[(object)(Xp())]);
            if (G.B(GdDictExtensions.@get(lv, sl(), false))) add[G.S(GdDictExtensions.@get(cfg, XR(), Xr()))] = 1L;
            wv[(object)(XS())] = add;
            wv[(object)(Xs())] = new GdDict { [Xm()] = G.B(s[(object)(Xm())]), [af()] = G.I(s[(object)(af())]) };
            // Merges add into the dict the wave already holds under aS(); the wave must carry that
            // dict.
            foreach (var entry in GdDictExtensions.keys(add)) G.D(wv[(object)(aS())])[(object)(entry)] = add[(object)(entry)];
            // Rebuilds the wave's label from its current label and the configured label.
            wv[(object)(l())] = G.fmt(XT(), new GdObj[] { G.S(GdDictExtensions.@get(wv, l(), f())), G.S(GdDictExtensions.@get(cfg, l(), Xt())) });
            var voice = G.S(GdDictExtensions.@get(cfg, XU(), Xu()));
            var prof = G.Dn(GdDictExtensions.@get(G.Dn(GdDictExtensions.@get(coop_cfg, XV(), GdDict.Empty)), oA(), new GdDict { }));
            if (GdDictExtensions.has(prof, voice))
            {
                // The wave's list is duplicated before the voice is appended, and the voice is
                // added only once.
                var adj = G.An(GdDictExtensions.@get(wv, XV(), new GdArray { })).Duplicate(false);
                if (!adj.Has(voice)) adj.append(voice);
                wv[(object)(XV())] = adj;
                var reward = G.D(prof[(object)(voice)]);
                if (GdDictExtensions.has(reward, Xv()))
                {
                    // The reward value scales with tmult; the second value defaults to 0.5.
                    wv[(object)(XW())] = G.F(reward[(object)(Xv())]) * tmult;
                    wv[(object)(Xw())] = G.F(GdDictExtensions.@get(reward, XX(), 0.5));
                }
            }
        }

        public double song_at_s(long k)
        {
            // Start time in seconds: (offset, default 240, plus k times the gap, default 150)
            // times tmult. For k 2 and tmult 1 that is 540; for tmult 0.5 it is 270.
            return (G.F(GdDictExtensions.@get(coop_cfg, Xx(), 240L)) + k * G.F(GdDictExtensions.@get(coop_cfg, JT(), 150.0))) * tmult;
        }

        // ===================================================== runtime
        public void update()
        {
            // Announcing and position tracking run even while inactive, so warnings arrive before
            // the King appears.
            if (GdDictExtensions.is_empty(songs)) return;
            this._announce();
            this._track();
            if (victory_tick >= 0L)
            {
                // Once victory is scheduled, the countdown is all that runs; finishing resets
                // victory_tick so the match finishes once.
                if (w.tick >= victory_tick) { victory_tick = -1L; w.finish(w.players[0].team, XY()); }
                return;
            }
            if (!active) return;
            SimUnit king = this._unit(king_id);
            SimUnit wyrm = this._unit(wyrm_id);
            // While mounted, nothing else ticks. A missing wyrm, or one neither airborne nor
            // holding gi() in its air dict, puts the King on foot, with a reason picked by whether
            // gl() is present.
            if (phase == PHASE_MOUNTED)
            {
                if (wyrm == null) this._dismount(null, QF());
                else if (!wyrm.airborne() && !GdDictExtensions.has(wyrm.air, gi())) this._dismount(wyrm, GdDictExtensions.has(wyrm.air, gl()) ? pX() : SG());
                return;
            }
            // Past the mounted phase, a missing King means he fell or died.
            if (king == null) { this._on_king_fallen(); return; }
            this._heralds_tick();
            this._raise_tick(king);
            this._aoe_tick(king);
            // The spear phase needs the level's flag. The hp threshold defaults to 0.3, so a King
            // with 1000 max hp enters it at 300 hp.
            if (!G.B(GdDictExtensions.@get(level, Xy(), false))) return;
            if (phase == PHASE_GROUND && king.hp <= king.max_hp * G.F(GdDictExtensions.@get(level, XZ(), 0.3))) { phase = PHASE_SPEARS; w.emit_public(new GdDict { [cX()] = Xz(), [F()] = king.id, [JV()] = phase, [bx()] = king.pos.x, [gn()] = king.pos.y }); }
            // In the spear phase the King also douses braziers near him every 10 ticks.
            if (phase == PHASE_SPEARS) { this._spear_tick(king); if (w.tick % 10L == 0L) this._douse(king); }
        }

        public void _track()
        {
            SimUnit king = this._unit(king_id);
            // Only live units update the stored positions, so the last position survives their
            // death.
            if (king != null) _king_pos = king.pos;
            SimUnit wyrm = this._unit(wyrm_id);
            if (wyrm != null) _wyrm_pos = wyrm.pos;
        }

        public SimUnit _unit(long id)
        {
            // Id 0 means no unit. Dead entities and entities that are not SimUnit both give null.
            if (id == 0L) return null;
            var u = GdDictExtensions.@get(w.entities, id, null) as SimUnit;
            return u != null && u.alive ? u : null;
        }

        public void _announce()
        {
            foreach (var kData in GdDictExtensions.keys(songs))
            {
                var kIndex = G.I(kData);
                // Skips songs already announced and songs whose wave index is behind the Winter's
                // next wave.
                if (announced.has(kIndex) || kIndex < w.winter.next_wave) continue;
                var hitTick = w.winter.at_tick(this.song_at_s(kIndex));
                var lead = w.winter.at_tick(G.F(GdDictExtensions.@get(cfg, xA(), 90L)));
                // Announces once the tick reaches hit minus lead, and min keeps that threshold at
                // 0 or above. With a hit at tick 1000 and a lead of 1800 ticks, the announcement
                // goes out at once.
                if (w.tick < hitTick - G.mini(lead, hitTick)) continue;
                announced[kIndex] = (true);
                var songData = G.D(songs[kIndex]);
                w.emit_public(new GdDict { [cX()] = xa(), [xB()] = kIndex, [hr()] = hitTick, [Xm()] = G.B(songData[(object)(Xm())]), [af()] = G.I(songData[(object)(af())]) });
            }
        }

        public void on_song(long k, GdDict wv)
        {
            // Songs after the final victory are ignored.
            if (!GdDictExtensions.has(songs, k) || victory) return;
            var s = G.D(songs[k]);
            var trueSize = G.F(GdDictExtensions.@get(wv, xb(), 1.0));
            if (active)
            {
                // A second song while active re-levels the fight, and the final flag only turns
                // on. power is kept from the first spawn.
                final = final || G.B(s[(object)(Xm())]);
                appearance = G.I(s[(object)(af())]);
                level = level_for(appearance, final);
                var u0 = this._unit(king_id);
                // Heralds are topped up only while the King is on foot; while mounted king_id is 0
                // and nothing spawns.
                if (u0 != null) this._spawn_heralds(u0.pos);
                w.emit_public(new GdDict { [cX()] = Xl(), [F()] = king_id, [XR()] = wyrm_id, [JV()] = phase, [Xm()] = final, [af()] = appearance, [xB()] = k, [xC()] = true });
            }
            else
            {
                active = true;
                final = G.B(s[(object)(Xm())]);
                appearance = G.I(s[(object)(af())]);
                level = level_for(appearance, final);
                power = trueSize;
                // A fresh fight resets raise and spear timers and drops leftover casts.
                raises_done = 0L; raise_next = 0L; spear_next = 0L;
                spear = new GdDict { };
                casting.clear();
                var spot = this._spawn_spot();
                // With no spawn spot the song is skipped: the fight stays inactive and nothing is
                // emitted.
                if (GdDictExtensions.is_empty(spot)) { active = false; return; }
                sector = G.I(spot[(object)(bV())]);
                // A level with the mount flag spawns the flyer, which carries the King until
                // update lands it; otherwise he appears at the center of the spot's cell.
                if (G.B(GdDictExtensions.@get(level, sl(), false)))
                {
                    var bird = w.air.spawn_choir(G.S(GdDictExtensions.@get(cfg, XR(), Xr())), spot);
                    this._empower(bird, power);
                    wyrm_id = bird.id; _wyrm_pos = bird.pos;
                    phase = PHASE_MOUNTED;
                }
                else
                {
                    var held = w.map.cell_center((Vec2i)(spot[(object)(bM())]));
                    this._spawn_king(held);
                }
                w.emit_public(new GdDict { [cX()] = Xl(), [F()] = king_id, [XR()] = wyrm_id, [JV()] = phase, [Xm()] = final, [af()] = appearance, [xB()] = k });
            }
        }

        public GdDict _spawn_spot()
        {
            // The Winter's front if it has one, else the middle live sector spawn.
            if (!GdDictExtensions.is_empty(w.winter.front))
            {
                // A front spot takes sector 1000, a value the player loop below never reaches.
                var front = w.winter.front;
                return new GdDict { [bM()] = front[(object)(bM())], [bl()] = G.I(front[(object)(bl())]), [bV()] = 1000L };
            }
            var live = new GdArray { };
            for (var i = 0L; i < w.map.winter_spawns.Count; i++)
            {
                var q = w.map.winter_spawns[(int)(i)];
                var s = G.I(q[(object)(bV())]);
                // Keeps spawns whose sector belongs to a player slot and still has a warden.
                if (s >= (long)(w.players.Count) || w.winter.sector_warden(s) < 0L) continue;
                live.append(q);
            }
            // Picks index (count - 1) / 2 by integer division: index 1 of 4 live spawns, 2 of 5.
            // No live spawn gives an empty dict.
            return live.is_empty() ? new GdDict { } : G.D(live[(int)((live.size() - 1L) / 2L)]);
        }

        public SimUnit _spawn_king(Vec2 at)
        {
            // Called both for a ground spawn in on_song and from _dismount.
            var pk = w.spawn_unit(254L, G.S(GdDictExtensions.@get(cfg, en(), Xl())), at);
            pk.winter_sector = sector;
            // Hp scales by power × the level's hp factor × group_hp_mult, damage by power × the
            // level's damage factor.
            this._empower(pk, power * G.F(GdDictExtensions.@get(level, Fe(), 1.0)) * group_hp_mult(cfg, w.players.Count), power * G.F(GdDictExtensions.@get(level, MJ(), 1.0)));
            king_id = pk.id; _king_pos = pk.pos;
            phase = PHASE_GROUND;
            this._spawn_heralds(pk.pos);
            // Each King spawn also restarts the storm timers.
            this._aoe_reset();
            return pk;
        }

        // The King's hitpoints grow with each player beyond the base party size.
        public static double group_hp_mult(GdDict cfg, long n_players)
        {
            var gh = G.Dn(GdDictExtensions.@get(cfg, xc(), GdDict.Empty));
            // The base party size defaults to 6. With 8 players and 0.1 per extra player the
            // result is 1.2; at or under the base it is 1.
            var extra = n_players - G.I(GdDictExtensions.@get(gh, oG(), 6L));
            return extra > 0L ? 1.0 + G.F(GdDictExtensions.@get(gh, xD(), 0.0)) * extra : 1;
        }

        public void _spawn_heralds(Vec2 at)
        {
            // Drops dead ids first, so only living heralds count toward the level's number.
            this.heralds = this.heralds.filter(this._alive_id);
            var need = G.I(GdDictExtensions.@get(level, Xp(), 0L));
            var kind = G.S(GdDictExtensions.@get(cfg, XQ(), Xq()));
            // Offsets continue from the surviving count, so new heralds take the next slots of
            // SimWinter.SPLIT_OFFSETS, scaled by 3, cycling when past the end.
            var i = (long)(this.heralds.Count);
            while ((long)(heralds.Count) < need)
            {
                var off = SimWinter.SPLIT_OFFSETS[(int)(i % SimWinter.SPLIT_OFFSETS.size())] * 3.0;
                var h = w.spawn_unit(254L, kind, at + off);
                h.winter_sector = sector; this._empower(h, power, power);
                heralds.append(h.id);
                // A new herald's first raise waits half the herald cooldown: with the default 30 s
                // at 20 ticks per second, 300 ticks.
                herald_next[(object)(h.id)] = w.tick + G.I(G.F(GdDictExtensions.@get(G.Dn(GdDictExtensions.@get(cfg, xd(), GdDict.Empty)), ga(), 30.0)) * 0.5 * w.tick_rate);
                i++;
            }
        }

        public void _empower(SimUnit u, double hp, double? dmg__opt = null)
        {
            // Without a damage factor, damage scales like hp.
            double dmg = dmg__opt ?? (-(1.0));
            if (dmg < 0) dmg = hp;
            // Keeps the hp fraction. At 400/500 hp with factor 2, max hp becomes 1000 and hp 800,
            // never below 1.
            var r = u.hp / G.maxf(u.max_hp, 1);
            u.max_hp = G.roundf(u.max_hp * hp);
            u.hp = G.maxf(1, u.max_hp * r);
            // Damage changes only when the factor is not about 1 and the attack has a be() value;
            // the attack dict is replaced by a duplicate before being changed.
            if (!G.is_equal_approx(dmg, 1.0) && GdDictExtensions.has(u.attack, be()))
            {
                u.attack = GdDictExtensions.duplicate(u.attack, false);
                u.attack[(object)(be())] = G.F(u.attack[(object)(be())]) * dmg;
            }
        }

        public void _dismount(SimUnit wyrm, string how)
        {
            // Falls back to the last tracked position when the wyrm is already gone.
            var at = _wyrm_pos;
            var was = wyrm_id;
            if (wyrm != null)
            {
                at = wyrm.pos;
                wyrm.air[(object)(gs())] = 0L;
            }
            // wyrm_id is cleared before the King spawns, so the mounted branch of update does not
            // run again.
            wyrm_id = 0L;
            var pk = this._spawn_king(at);
            w.emit_public(new GdDict { [cX()] = xE(), [F()] = pk.id, [XR()] = was, [xe()] = how, [bx()] = pk.pos.x, [gn()] = pk.pos.y });
        }

        public void on_fallen(SimUnit u)
        {
            // Only grounded, non-cart player units that are allowed to rise leave a corpse, and
            // only during an active fight.
            if (!active || u.is_cart || u.is_air || u.owner >= w.players.Count || w.combat.never_rises(u)) return;
            var cfg = G.Dn(GdDictExtensions.@get(this.cfg, xF(), new GdDict { }));
            var defs = G.Dn(GdDictExtensions.@get(G.Dn(GdDictExtensions.@get(w.rules, xf(), GdDict.Empty)), aS(), new GdDict { }));
            // The kind defaults to the entry under Um() or UY(). The first class key the unit has,
            // in key order, overrides it, and a kind missing from unit data falls back to UY().
            var kind = G.S(GdDictExtensions.@get(defs, Um(), UY()));
            foreach (var cls in GdDictExtensions.keys(defs))
            {
                if (G.veq(cls, Um())) continue;
                if (u.classes.Has(cls)) { kind = G.S(defs[(object)(cls)]); break; }
            }
            if (!GdDictExtensions.has(w.data.units, kind)) kind = UY();
            corpses.append(GdArray.Of(new GdObj[] { u.pos, w.tick, kind, u.rank }));
            var cap = G.I(GdDictExtensions.@get(cfg, xG(), 240L));
            // The cap defaults to 240; only the newest entries are kept.
            if (corpses.Count > cap) corpses = (GdArray)(corpses.slice(corpses.Count - cap, int.MaxValue));
        }

        // Corpses older than the rise window can no longer be raised.
        public void _prune_corpses()
        {
            // The rise window, default 120 s, turned to ticks by the Winter's at_tick.
            var cutoff = w.winter.at_tick(G.F(GdDictExtensions.@get(G.Dn(GdDictExtensions.@get(this.cfg, xF(), GdDict.Empty)), xg(), 120.0)));
            // Corpses arrive in tick order, so the cut is one prefix.
            var cut = 0L;
            while (cut < corpses.Count && w.tick - G.I(G.A(corpses[(int)(cut)])[1]) > cutoff) cut++;
            // Stops at the first young enough corpse, so the cost follows the number removed.
            if (cut > 0) corpses = (GdArray)(corpses.slice(cut, int.MaxValue));
        }

        public long _corpses_near(Vec2 p, double r)
        {
            var n = 0L;
            for (var i = 0L; i < corpses.Count; i++)
            {
                var c = G.A(corpses[(int)(i)]);
                // A corpse exactly at distance r counts.
                if (((Vec2)(c[0])).distance_to(p) <= r) n++;
            }
            return n;
        }

        public void _raise_tick(SimUnit king)
        {
            // Old corpses are pruned every 20 ticks, and due casts complete before a new one may
            // start.
            if (w.tick % 20L == 0L) this._prune_corpses();
            this._finish_casts();
            // The level caps raises per appearance, default 0, which means none.
            if (raises_done >= G.I(GdDictExtensions.@get(level, xH(), 0L))) return;
            // Needs no running cast, an elapsed raise timer and hp at or under the level fraction;
            // the default 1.0 allows any hp.
            if (casting.has(king.id) || w.tick < raise_next || king.hp > king.max_hp * G.F(GdDictExtensions.@get(level, xh(), 1.0))) return;
            var rc = G.Dn(GdDictExtensions.@get(cfg, xF(), new GdDict { }));
            // Needs enough corpses near the King, by default 3 within 32.
            if (this._corpses_near(king.pos, G.F(GdDictExtensions.@get(rc, CE(), 32.0))) < G.I(GdDictExtensions.@get(rc, xI(), 3L))) return;
            this._begin_cast(king, rc);
            // The raise is counted and the timer set when the cast starts, not when it completes.
            raises_done++;
            raise_next = w.tick + G.I(G.F(GdDictExtensions.@get(level, xi(), 45.0)) * w.tick_rate);
        }

        public void _begin_cast(SimUnit caster, GdDict rc)
        {
            // The cast lasts the configured seconds, default 3, in ticks.
            var tk = w.tick + G.I(G.F(GdDictExtensions.@get(rc, gX(), 3.0)) * w.tick_rate);
            casting[(object)(caster.id)] = tk;
            // Near-rooted during the cast; taking the max of slow_until keeps a longer running
            // slow.
            caster.slow_mult = 0.05;
            caster.slow_until = G.maxi(caster.slow_until, tk);
            w.emit_public(new GdDict { [cX()] = xJ(), [F()] = caster.id, [bx()] = caster.pos.x, [gn()] = caster.pos.y, [hx()] = G.F(GdDictExtensions.@get(rc, CE(), 16.0)), [Lm()] = tk, [Xs()] = caster.id == king_id });
        }

        public void _finish_casts()
        {
            if (casting.is_empty()) return;
            var keys = casting.keys();
            // Sorted ids make the order of completions the same on every run.
            keys.sort();
            for (var i = 0L; i < keys.Count; i++)
            {
                var id = keys[(int)(i)];
                if (w.tick < G.I(casting[(object)(id)])) continue;
                casting.erase(id);
                var caster = this._unit(G.I(id));
                // A caster that died mid-cast raises nothing, but its entry is still gone.
                if (caster == null) continue;
                // The King uses the raise config, heralds the herald config.
                var rc = G.Dn(GdDictExtensions.@get(cfg, caster.id == king_id ? xF() : xd(), new GdDict { }));
                this._raise(caster, G.F(GdDictExtensions.@get(rc, CE(), 16.0)), G.I(GdDictExtensions.@get(rc, cj(), 10L)));
            }
        }

        // Raise up to max_n corpses in r of the caller (ascending tick: the oldest first).
        public void _raise(SimUnit caster, double r, long max_n)
        {
            var left = new GdArray { };
            var n = 0L;
            for (var i = 0L; i < corpses.Count; i++)
            {
                var c = G.A(corpses[(int)(i)]);
                var p = (Vec2)(c[0]);
                // Corpses past the raise limit or out of range are kept for later.
                if (n >= max_n || p.distance_to(caster.pos) > r) { left.append(c); continue; }
                // A kind the Winter may not raise stays a corpse.
                if (!w.winter.may_rise(G.S(c[2]))) { left.append(c); continue; }
                // A corpse under a knell or a purifier's cover is dropped, neither kept nor
                // raised.
                if (w.winter.knell_protects(p) || w.purifier != null && w.purifier.covering(p) != null) continue;
                // Raised units spawn with owner 254, the owner that _final_fall later kills.
                var u = w.spawn_unit(254L, G.S(c[2]), p);
                u.winter_sector = caster.winter_sector;
                raised_by[(object)(u.id)] = (long)(caster.id);
                // Older three-field entries skip the rank step.
                if (c.Count > 3) w.combat.risen_rank(u, c[3]);
                n++;
            }
            // corpses now holds only the unused entries. Example: 5 corpses in range with max_n 3
            // raise the 3 oldest and keep 2.
            corpses = left;
            w.emit_public(new GdDict { [cX()] = xj(), [F()] = caster.id, [bx()] = caster.pos.x, [gn()] = caster.pos.y, [hx()] = r, [af()] = n, [Xs()] = caster.id == king_id });
        }

        public void _heralds_tick()
        {
            var cfg = G.Dn(GdDictExtensions.@get(this.cfg, xd(), new GdDict { }));
            var kept = new List<long> { };
            for (var i = 0L; i < heralds.Count; i++)
            {
                var id = heralds[(int)(i)];
                var u = this._unit(id);
                // A dead herald's raised units fall with it, and its timers and cast are dropped.
                if (u == null) { this._shatter_raised((long)(id), XQ()); herald_next.erase((object)(id)); casting.erase((object)(id)); continue; }
                kept.append(id);
                if (casting.has(id) || w.tick < G.I(GdDictExtensions.@get(herald_next, id, 0L))) continue;
                // Heralds need fewer corpses by default: 2 within 16.
                if (this._corpses_near(u.pos, G.F(GdDictExtensions.@get(cfg, CE(), 16.0))) < G.I(GdDictExtensions.@get(cfg, xI(), 2L))) continue;
                this._begin_cast(u, cfg);
                // The cooldown counts from the start of the cast.
                herald_next[(object)(id)] = w.tick + G.I(G.F(GdDictExtensions.@get(cfg, ga(), 30.0)) * w.tick_rate);
            }
            heralds = kept;
        }

        // Kills the dead a caster raised; returns how many fell.
        public long _shatter_raised(long raiser, string why)
        {
            var pts = new GdArray { };
            var n = 0L;
            var ids = raised_by.keys();
            // Sorted ids fix the kill order.
            ids.sort();
            for (var i = 0L; i < ids.Count; i++)
            {
                var id = ids[(int)(i)];
                if (G.I(raised_by[(object)(id)]) != raiser) continue;
                // Entries are erased even for units already dead, so the map holds no stale ids.
                raised_by.erase(id);
                var u = this._unit(G.I(id));
                if (u == null) continue;
                // At most 48 positions, rounded to 0.1, go into the event.
                if (pts.size() < 48) pts.append(GdArray.Of(new GdObj[] { G.snappedf(u.pos.x, 0.1), G.snappedf(u.pos.y, 0.1) }));
                w.kill(u, -1L);
                n++;
            }
            // Nothing is emitted when no unit fell.
            if (n > 0) w.emit_public(new GdDict { [cX()] = xK(), [gN()] = raiser, [cg()] = why, [af()] = n, [Ki()] = pts });
            return n;
        }

        public void _spear_tick(SimUnit king)
        {
            var cfg = G.Dn(GdDictExtensions.@get(this.cfg, xk(), new GdDict { }));
            if (!GdDictExtensions.is_empty(spear))
            {
                // A queued throw blocks new aiming until its hit tick.
                if (w.tick < G.I(spear[(object)(Lm())])) return;
                var target = this._unit(G.I(spear[(object)(hc())]));
                spear = new GdDict { };
                // A target that died or vanished wastes the throw.
                if (target == null) return;
                var flying = target.airborne() && !GdDictExtensions.has(target.air, gl());
                w.emit_public(new GdDict { [cX()] = xL(), [F()] = target.id, [Jy()] = flying, [bx()] = target.pos.x, [gn()] = target.pos.y, [xl()] = king.pos.x, [xM()] = king.pos.y });
                // Only a target still airborne without gl() in its air dict dies; the throw is
                // announced either way.
                if (flying) w.kill(target, 254L, true);
                return;
            }
            // The next target is picked only after the cooldown, which counts from the previous
            // aim.
            if (w.tick < spear_next) return;
            // Nearest enemy flyer in range, the lower id on ties; the Falcon is spared.
            SimUnit best = null;
            // Starting bestD at the range means only units strictly inside it can be chosen.
            var bestD = G.F(GdDictExtensions.@get(cfg, bE(), 70.0));
            for (var i = 0L; i < w.air.air_units.Count; i++)
            {
                var u = w.air.air_units[(int)(i)];
                if (!u.alive || u.owner >= w.players.Count || !u.classes.Has(ES()) || SimAir.is_falcon(u)) continue;
                var d = u.pos.distance_to(king.pos);
                if (d < bestD || (best != null && d == bestD && u.id < best.id)) { best = u; bestD = d; }
            }
            if (best == null) return;
            // The throw lands after the warning, default 2 s; the cooldown defaults to 10 s.
            var at = w.tick + G.I(G.F(GdDictExtensions.@get(cfg, Jt(), 2.0)) * w.tick_rate);
            spear = new GdDict { [hc()] = best.id, [Lm()] = at };
            spear_next = w.tick + G.I(G.F(GdDictExtensions.@get(cfg, ga(), 10.0)) * w.tick_rate);
            w.emit_public(new GdDict { [cX()] = xm(), [F()] = best.id, [Ep()] = best.owner, [bx()] = best.pos.x, [gn()] = best.pos.y, [Lm()] = at });
        }

        public void _douse(SimUnit king)
        {
            // Radius defaults to 22 around the King.
            var r = G.F(GdDictExtensions.@get(cfg, xN(), 22.0));
            for (var i = 0L; i < w.buildings.Count; i++)
            {
                var b = w.buildings[(int)(i)];
                if (!b.alive || !b.lit || !GdDictExtensions.has(b.def, hE()) || b.pos.distance_to(king.pos) > r) continue;
                w.air.douse(b, true);
                // Forces near_brazier to rebuild its cache, since a brazier just went dark.
                _lit_tick = -100000L;
                w.emit_public(new GdDict { [cX()] = xn(), [db()] = b.id, [bx()] = b.pos.x, [gn()] = b.pos.y });
            }
        }

        // ============================================================ elemental storm

        public GdDict _acfg(string k)
        {
            // The storm's own config, empty when missing, so every lookup falls to its default.
            return G.Dn(GdDictExtensions.@get(G.Dn(GdDictExtensions.@get(cfg, jF(), new GdDict { })), k, new GdDict { }));
        }

        // Is this storm in the level's menu?
        public bool aoe_on(string k)
        {
            return G.An(GdDictExtensions.@get(level, jF(), new GdArray { })).Has(k);
        }

        public long _ticks(double s)
        {
            // Rounds to ticks with a floor of 1: 0.04 s at 20 ticks per second gives 1, not 0.
            return G.maxi(G.I(G.round(s * w.tick_rate)), 1L);
        }

        // Base cooldown scaled by the level's cadence.
        public long _cd(string k)
        {
            // Example: a 20 s cooldown with cadence 0.5 at 20 ticks per second gives 200 ticks.
            return this._ticks(G.F(GdDictExtensions.@get(this._acfg(k), ga(), 20.0)) * G.F(GdDictExtensions.@get(level, xO(), 1.0)));
        }

        // Base damage × the level's multiplier × the square root of the song's power.
        public double _aoe_dmg(double @base)
        {
            // Example: base 50, level multiplier 1.2 and power 4 give 50 × 1.2 × 2 = 120; a
            // negative power is treated as 0.
            return @base * G.F(GdDictExtensions.@get(level, xo(), 1.0)) * G.sqrt(G.maxf(power, 0.0));
        }

        // A fresh fight: zero the counters and schedule each storm's first use.
        public void _aoe_reset()
        {
            swings = 0L; aoe_gap_until = 0L;
            var first = new GdArray { xP(), xp(), xQ(), xq() };
            // Each of the four King storms is first allowed after its own first delay, default 5
            // s.
            for (var i = 0L; i < first.Count; i++) { var k = G.S(first[(int)(i)]); aoe_next[(object)(k)] = w.tick + _ticks(G.F(GdDictExtensions.@get(_acfg(k), Kh(), 5.0))); }
        }

        // An ended fight: nothing lingers.
        public void _aoe_clear()
        {
            aoe_pending.clear();
            aoe_next.clear();
            ice.clear();
            swings = 0L;
        }

        // Alive, grounded player units near c; garrisoned ones only on request.
        public List<SimUnit> _victims(Vec2 c, double r, bool walls)
        {
            // Only units of player slots count; sheltered and airborne units never do.
            var out_ = new List<SimUnit>();
            var owners = (long)(w.players.Count);
            for (var i = 0L; i < w.units.Count; i++)
            {
                var u = w.units[(int)(i)];
                if (!u.alive || u.owner >= owners || u.shelter_id != 0L || u.airborne()) continue;
                if (u.garrison_id != 0L && !walls) continue;
                // Measured to the unit's edge, so a large unit can be hit while its center lies
                // outside r.
                if (u.edge_distance(c) <= r) out_.append(u);
            }
            return out_;
        }

        public static bool in_cone(Vec2 p, Vec2 c, Vec2 d, double length, double half, double pad = 0.0)
        {
            var rel = p - c;
            var dist = rel.length();
            // pad lengthens the cone and widens its angle, so units are tested by their radius and
            // not just their center.
            if (dist > length + pad) return false;
            // Points within 0.5 of the apex are always inside, since their angle would be
            // unstable.
            if (dist < 0.5) return true;
            // Example: half 35°, pad 1 and distance 10 add atan2(1, 10), about 5.7°, so points up
            // to about 40.7° off the axis count.
            return G.absf(DetMath.angle_to(d, rel)) <= half + DetMath.atan2(pad, dist);
        }

        // Counts the King's swings; every Nth one sets off a strike around him.
        public void on_swing(SimUnit u)
        {
            // Only the active King's swings count, and only when the level includes the swing
            // strike.
            if (!active || u.id != king_id || !aoe_on(Hg())) return;
            var c = this._acfg(Hg());
            swings++;
            // Fires when the counter reaches the configured number minus 1: with the default 3,
            // every second swing sets it off.
            if (swings < G.I(GdDictExtensions.@get(c, Sc(), 3L)) - 1L) return;
            swings = 0L;
            var warn = G.F(GdDictExtensions.@get(c, Jt(), 1.0));
            // Holds off the King's next attack until the warning and one attack interval (default
            // 2.4) have passed.
            u.cooldown = G.maxf(u.cooldown, warn + G.F(GdDictExtensions.@get(u.attack, gq(), 2.4)));
            this._begin(Hg(), u, u.pos, G.F(GdDictExtensions.@get(c, CE(), 7.5)), warn, new GdDict { });
        }

        // Announce a strike and schedule its outcome. The caster parks in place.
        public GdDict _begin(string k, SimUnit src, Vec2 c, double r, double warn_s, GdDict extra)
        {
            // aoe_seq numbers each strike, so the warning and its outcome event can be matched.
            aoe_seq++;
            var at = w.tick + this._ticks(warn_s);
            var p = new GdDict { [F()] = aoe_seq, [Fd()] = k, [iU()] = src.id, [Lm()] = at, [dC()] = c, [hx()] = r };
            GdDictExtensions.merge(p, extra);
            aoe_pending.append(p);
            src.slow_mult = 0.05;
            // The caster stays near-rooted until the strike lands.
            src.slow_until = G.maxi(src.slow_until, at);
            // Coordinates are rounded for the event only; the pending entry keeps full precision.
            var ev = new GdDict { [cX()] = xR(), [xr()] = aoe_seq, [Fd()] = k, [F()] = src.id, [bx()] = G.snappedf(c.x, 0.01), [gn()] = G.snappedf(c.y, 0.01), [hx()] = r, [Lm()] = at, [Xs()] = src.id == king_id };
            // Cone strikes add their direction and angle, rain strikes their zone centers,
            // weakened strikes their flag.
            if (GdDictExtensions.has(p, dc()))
            {
                var d = (Vec2)(p[(object)(dc())]);
                ev[(object)(pQ())] = G.snappedf(d.x, 0.001); ev[(object)(pq())] = G.snappedf(d.y, 0.001); ev[(object)(xS())] = G.F(p[(object)(xS())]);
            }
            if (GdDictExtensions.has(p, JX())) ev[(object)(JX())] = _flat_zones(G.A(p[(object)(JX())]));
            if (G.B(GdDictExtensions.@get(p, XE(), false))) ev[(object)(XE())] = true;
            w.emit_public(ev);
            return p;
        }

        // Zone centers as [x, y] pairs rounded to 0.01.
        public static GdArray _flat_zones(GdArray zones)
        {
            var out_ = new GdArray { };
            for (var i = 0L; i < zones.Count; i++)
            {
                var p = (Vec2)(zones[(int)(i)]);
                out_.append(GdArray.Of(new GdObj[] { G.snappedf(p.x, 0.01), G.snappedf(p.y, 0.01) }));
            }
            return out_;
        }

        // Any pending strike from this caster other than a swing strike.
        public bool _pending_from(long id)
        {
            for (var i = 0L; i < aoe_pending.Count; i++)
            {
                var p = G.D(aoe_pending[(int)(i)]);
                // Swing strikes are ignored, so a pending swing does not block a storm.
                if (G.I(p[(object)(iU())]) == id && G.S(p[(object)(Fd())]) != Hg()) return true;
            }
            return false;
        }

        public void _aoe_tick(SimUnit king)
        {
            // Strikes and frost zones resolve every tick; new strikes are chosen only every 5
            // ticks.
            this._resolve_due();
            this._ice_tick();
            if (w.tick % 5L != 0L) return;
            if (G.B(GdDictExtensions.@get(level, xs(), false))) this._herald_novas(); // the heralds strike first on the shared beat
            // Waits while the King is casting, inside the gap after his last strike, or with a
            // storm of his still pending.
            if (casting.has(king.id) || w.tick < aoe_gap_until || this._pending_from(king.id)) return; // one strike at a time
            var first = new GdDict { };
            // Priority on each beat: silence, then nova, then cone, then rain, the last only at or
            // under 60 percent hp by default; the first that finds targets wins.
            if (aoe_on(xq()) && w.tick >= G.I(GdDictExtensions.@get(aoe_next, xq(), 0L))) first = this._try_silence(king);
            if (first.is_empty() && aoe_on(xP()) && w.tick >= G.I(GdDictExtensions.@get(aoe_next, xP(), 0L))) first = this._try_nova(king);
            if (first.is_empty() && aoe_on(xp()) && w.tick >= G.I(GdDictExtensions.@get(aoe_next, xp(), 0L))) first = this._try_cone(king);
            if (first.is_empty() && aoe_on(xQ()) && w.tick >= G.I(GdDictExtensions.@get(aoe_next, xQ(), 0L)) && king.hp <= king.max_hp * G.F(GdDictExtensions.@get(level, xT(), 0.6))) first = this._try_rain(king);
            if (first.is_empty()) return;
            // Only the chosen storm's cooldown restarts; the others stay ready.
            aoe_next[(object)(G.S(first[(object)(Fd())]))] = w.tick + this._cd(G.S(first[(object)(Fd())]));
            // The gap counts from the landing tick: a strike landing at tick 1036 with the default
            // 3 s at 20 ticks per second blocks new ones until tick 1096.
            aoe_gap_until = G.I(first[(object)(Lm())]) + this._ticks(G.F(GdDictExtensions.@get(G.Dn(GdDictExtensions.@get(cfg, jF(), GdDict.Empty)), xt(), 3.0)));
        }

        // The caster's fire is weakened while it burns or stands near a lit brazier.
        public bool fire_weak(SimUnit src)
        {
            return src.burn_until > w.tick || this.near_brazier(src.pos);
        }

        public GdDict _try_nova(SimUnit king)
        {
            var c = this._acfg(xP());
            var weak = this.fire_weak(king);
            // Weakened fire shrinks the radius, by default 14 to 8.4; the flag is passed on, and
            // _strike later scales the outcome with it.
            var r = G.F(GdDictExtensions.@get(c, CE(), 14.0)) * (weak ? G.F(GdDictExtensions.@get(c, xU(), 0.6)) : 1.0);
            // Needs at least the minimum victims, default 3, inside the radius.
            if (this._victims(king.pos, r, false).Count < G.I(GdDictExtensions.@get(c, xu(), 3L))) return new GdDict { };
            return this._begin(xP(), king, king.pos, r, G.F(GdDictExtensions.@get(c, Jt(), 1.8)), new GdDict { [XE()] = weak });
        }

        // Each herald's own nova, on its own cooldown.
        public void _herald_novas()
        {
            var c = this._acfg(xs());
            for (var i = 0L; i < heralds.Count; i++)
            {
                var id = heralds[(int)(i)];
                var h = this._unit(id);
                // Skips dead heralds, heralds casting a raise, and heralds with a strike still
                // pending.
                if (h == null || casting.has(id) || this._pending_from(id)) continue;
                // A herald's first nova is seeded lazily at its first check, default 8 s later.
                if (!GdDictExtensions.has(aoe_next, id)) aoe_next[(object)(id)] = w.tick + this._ticks(G.F(GdDictExtensions.@get(c, Kh(), 8.0)));
                if (w.tick < G.I(aoe_next[(object)(id)])) continue;
                var weak = this.fire_weak(h);
                var r = G.F(GdDictExtensions.@get(c, CE(), 4.5)) * (weak ? G.F(GdDictExtensions.@get(c, xU(), 0.6)) : 1.0);
                if (this._victims(h.pos, r, false).Count < G.I(GdDictExtensions.@get(c, xu(), 3L))) continue;
                // Queued under xV() but tuned by the xs() config, which _strike also uses for xV()
                // strikes.
                this._begin(xV(), h, h.pos, r, G.F(GdDictExtensions.@get(c, Jt(), 1.5)), new GdDict { [XE()] = weak });
                aoe_next[(object)(id)] = w.tick + this._cd(xs());
            }
        }

        // A cone toward the direction that catches the most units.
        public GdDict _try_cone(SimUnit king)
        {
            var c = this._acfg(xp());
            var r = G.F(GdDictExtensions.@get(c, bE(), 22.0));
            var half = G.deg_to_rad(G.F(GdDictExtensions.@get(c, xv(), 70.0))) * 0.5;
            // Garrisoned units count here, unlike for the nova.
            var victims = this._victims(king.pos, r, true);
            var need = G.I(GdDictExtensions.@get(c, xu(), 4L));
            if (victims.Count < need) return new GdDict { };
            var best = 0L; Vec2 d = Vec2.ZERO;
            // Tries 24 directions 15° apart; strict > keeps the first best direction on ties.
            for (var i = 0L; i < 24L; i++)
            {
                var dir = DetMath.dir(G.F(i) * Math.Tau / 24.0);
                var n = 0L;
                for (var j = 0L; j < victims.Count; j++)
                {
                    var u = victims[(int)(j)];
                    if (in_cone(u.pos, king.pos, dir, r, half, u.radius)) n++;
                }
                if (n > best) { best = n; d = dir; }
            }
            if (best < need) return new GdDict { };
            // Turns the King toward the cone; the full angle in degrees goes into the strike for
            // _strike to halve again.
            king.facing = DetMath.angle(d);
            return this._begin(xp(), king, king.pos, r, G.F(GdDictExtensions.@get(c, Jt(), 1.6)), new GdDict { [dc()] = d, [xS()] = G.F(GdDictExtensions.@get(c, xv(), 70.0)) });
        }

        // Built player structures that can attack, within r of c.
        public List<SimBuilding> _shooters(Vec2 c, double r)
        {
            var out_ = new List<SimBuilding>();
            var owners = (long)(w.players.Count);
            for (var i = 0L; i < w.buildings.Count; i++)
            {
                var b = w.buildings[(int)(i)];
                if (!b.alive || !b.built || b.owner >= owners || GdDictExtensions.is_empty(b.attack)) continue;
                if (b.closest_point(c).distance_to(c) <= r) out_.append(b);
            }
            return out_;
        }

        public GdDict _try_silence(SimUnit king)
        {
            var c = this._acfg(xq());
            var r = G.F(GdDictExtensions.@get(c, bE(), 34.0));
            var half = G.deg_to_rad(G.F(GdDictExtensions.@get(c, xv(), 80.0))) * 0.5;
            var walls = this._shooters(king.pos, r);
            var need = G.I(GdDictExtensions.@get(c, xW(), 2L));
            // Needs at least two shooting structures by default within 34.
            if (walls.Count < need) return new GdDict { };
            var best = 0L; Vec2 d = Vec2.ZERO;
            for (var i = 0L; i < 24L; i++)
            {
                var dir = DetMath.dir(G.F(i) * Math.Tau / 24.0);
                var n = 0L;
                for (var j = 0L; j < walls.Count; j++)
                {
                    // Buildings are tested by their nearest point to the King, without padding.
                    if (in_cone(walls[(int)(j)].closest_point(king.pos), king.pos, dir, r, half)) n++;
                }
                if (n > best) { best = n; d = dir; }
            }
            if (best < need) return new GdDict { };
            king.facing = DetMath.angle(d);
            return this._begin(xq(), king, king.pos, r, G.F(GdDictExtensions.@get(c, Jt(), 1.8)), new GdDict { [dc()] = d, [xS()] = G.F(GdDictExtensions.@get(c, xv(), 80.0)) });
        }

        // A cold rain over the densest clusters of units, the zones not overlapping.
        public GdDict _try_rain(SimUnit king)
        {
            var c = this._acfg(xQ());
            var r = G.F(GdDictExtensions.@get(c, CE(), 4.5));
            var victims = this._victims(king.pos, G.F(GdDictExtensions.@get(c, bE(), 35.0)), true);
            if (victims.Count < G.I(GdDictExtensions.@get(c, xu(), 2L))) return new GdDict { };
            // The level's zone count overrides the storm's default of 4.
            var sn = G.I(GdDictExtensions.@get(level, xw(), GdDictExtensions.@get(c, JX(), 4L)));
            // Only the first 96 victims are considered, which bounds the nested loops below.
            if (victims.Count > 96) victims = victims.slice(0L, 96L);
            var centers = new GdArray { };
            var taken = new GdDict { };
            // Each round picks the position of a free unit at least 2r from every chosen center
            // that covers the most untaken units within r, then marks those taken. It stops at the
            // count or when no such unit covers any.
            while ((long)(centers.Count) < sn)
            {
                long best = 0L; Vec2 pick = Vec2.ZERO;
                for (var i = 0L; i < victims.Count; i++)
                {
                    var u = victims[(int)(i)];
                    if (taken.has(u.id)) continue;
                    var clear_ = true;
                    for (var j = 0L; j < centers.Count; j++)
                    {
                        if (((Vec2)(centers[(int)(j)])).distance_to(u.pos) < r * 2.0) { clear_ = false; break; }
                    }
                    if (!clear_) continue;
                    var n = 0L;
                    for (var j = 0L; j < victims.Count; j++)
                    {
                        var v = victims[(int)(j)];
                        if (!taken.has(v.id) && v.pos.distance_to(u.pos) <= r) n++;
                    }
                    if (n > best) { best = n; pick = u.pos; }
                }
                if (best == 0L) break;
                centers.append(pick);
                for (var i = 0L; i < victims.Count; i++)
                {
                    var u = victims[(int)(i)];
                    if (u.pos.distance_to(pick) <= r) taken[(object)(u.id)] = true;
                }
            }
            // No zone means no strike, and the rain cooldown does not start.
            if (centers.is_empty()) return new GdDict { };
            return this._begin(xQ(), king, king.pos, r, G.F(GdDictExtensions.@get(c, Jt(), 1.5)), new GdDict { [JX()] = centers });
        }

        // ============================================================ strike resolution
        public void _resolve_due()
        {
            if (aoe_pending.is_empty()) return;
            var keep = new GdArray { };
            var due = new GdArray { };
            for (var i = 0L; i < aoe_pending.Count; i++)
            {
                // Entries whose landing tick has come are split off, and the pending list is
                // replaced before any strike resolves.
                if (w.tick < G.I(G.D(aoe_pending[(int)(i)])[(object)(Lm())])) keep.append(aoe_pending[(int)(i)]); else due.append(aoe_pending[(int)(i)]);
            }
            aoe_pending = keep;
            for (var i = 0L; i < due.Count; i++) this._strike(G.D(due[(int)(i)]));
        }

        public void _strike(GdDict p)
        {
            var hits = 0L;
            var structures = 0L;
            var k = G.S(p[(object)(Fd())]);
            var caster = this._unit(G.I(p[(object)(iU())]));
            var c = (Vec2)(p[(object)(dC())]);
            var r = G.F(p[(object)(hx())]);
            var ev = new GdDict { [cX()] = xX(), [xr()] = G.I(p[(object)(F())]), [Fd()] = k, [F()] = G.I(p[(object)(iU())]), [bx()] = G.snappedf(c.x, 0.01), [gn()] = G.snappedf(c.y, 0.01), [hx()] = r };
            // A dead caster's strike fizzles: the event is sent with a flag and nothing else
            // happens.
            if (caster == null) { ev[(object)(Mz())] = true; w.emit_public(ev); return; }
            if (k == Hg())
            {
                var c1 = this._acfg(Hg());
                // Swing damage is the caster's attack value (default 55) × the swing factor
                // (default 0.6) × the level multiplier; power already sits in the attack through
                // _empower.
                var hatk = new GdDict { [Bh()] = BI(), [be()] = G.F(GdDictExtensions.@get(caster.attack, be(), 55.0)) * G.F(GdDictExtensions.@get(c1, MJ(), 0.6)) * G.F(GdDictExtensions.@get(level, xo(), 1.0)) };
                var kb1 = w.knockback.tier(GdDictExtensions.@get(c1, HT(), xx()));
                var central1 = G.F(GdDictExtensions.@get(c1, xY(), 0.45));
                var knocked = 0L;
                var v1_ = this._victims(c, r, false);
                for (var v1_idx = 0L; v1_idx < v1_.Count; v1_idx++)
                {
                    var v = v1_[(int)(v1_idx)];
                    w.deal_damage(v, hatk, caster.bonus, 254L, caster.id); hits++;
                    // Knock strength runs from 1 at the center to the central factor at the edge:
                    // with 0.45 and a unit halfway out, t = 1 - 0.55 × 0.5 = 0.725.
                    var t = 1.0 - (1.0 - central1) * G.clampf(v.edge_distance(c) / G.maxf(r, 0.01), 0, 1);
                    if (w.knockback.knock(v, c, t, kb1, 254L, caster.id)) knocked++;
                }
                ev[(object)(pI())] = knocked;
            }
            else if (k == xP() || k == xV())
            {
                var c2 = this._acfg(k == xP() ? xP() : xs());
                var eased = G.B(GdDictExtensions.@get(p, XE(), false));
                // A weakened nova scales damage, freeze and chill by the eased factor, default
                // 0.5.
                var scale = eased ? G.F(GdDictExtensions.@get(c2, Lj(), 0.5)) : 1.0;
                var natk = new GdDict { [Bh()] = Lo(), [be()] = this._aoe_dmg(G.F(GdDictExtensions.@get(c2, be(), 50.0))) * scale, [BH()] = 0.0 };
                // Freeze applies only when configured above 0; frozen units also drop their path.
                var rise = G.F(GdDictExtensions.@get(c2, HX(), 0.0)) > 0 ? this._ticks(G.F(GdDictExtensions.@get(c2, HX(), 0.0)) * scale) : 0L;
                var chill = this._ticks(G.F(GdDictExtensions.@get(c2, Hx(), 3.0)) * scale);
                var v2_ = this._victims(c, r, false);
                for (var v2_idx = 0L; v2_idx < v2_.Count; v2_idx++)
                {
                    var v = v2_[(int)(v2_idx)];
                    w.deal_damage(v, natk, new GdDict { }, 254L, caster.id); hits++;
                    // Units killed by the hit get no freeze or slow.
                    if (!v.alive) continue;
                    if (rise > 0L) { v.frozen_until = G.maxi(v.frozen_until, w.tick + rise); v.clear_path(); }
                    _slow(v, w.tick + chill, G.F(GdDictExtensions.@get(c2, HZ(), 0.5)));
                }
                // Structures take a separate hit only when a structure damage value is set.
                if (G.F(GdDictExtensions.@get(c2, LP(), 0.0)) > 0.0)
                {
                    var satk = new GdDict { [Bh()] = Lo(), [be()] = this._aoe_dmg(G.F(c2[(object)(LP())])) * scale, [Bp()] = G.F(GdDictExtensions.@get(c2, Bp(), 0.5)) };
                    structures = this._hit_buildings(c, r, Vec2.ZERO, 0.0, satk, caster.id);
                }
                if (k == xP() && G.B(GdDictExtensions.@get(level, xy(), false))) // the King's nova douses every lit brazier in its radius
                {
                    var bs = w.buildings;
                    for (var b_idx = 0L; b_idx < bs.Count; b_idx++)
                    {
                        var b = bs[(int)(b_idx)];
                        if (!b.alive || !b.lit || !GdDictExtensions.has(b.def, hE()) || b.pos.distance_to(c) > r) continue;
                        w.air.douse(b, true);
                        _lit_tick = -100000L;
                        w.emit_public(new GdDict { [cX()] = xn(), [db()] = b.id, [bx()] = b.pos.x, [gn()] = b.pos.y });
                    }
                }
                if (eased) ev[(object)(XE())] = true;
            }
            else if (k == xp())
            {
                var c3 = this._acfg(xp());
                var d = (Vec2)(p[(object)(dc())]);
                // The cone reuses the direction and angle stored when the strike was queued.
                var half = G.deg_to_rad(G.F(p[(object)(xS())])) * 0.5;
                var natk = new GdDict { [Bh()] = Lo(), [be()] = this._aoe_dmg(G.F(GdDictExtensions.@get(c3, be(), 80.0))), [BH()] = 0.0 };
                var v3_ = this._victims(c, r, true);
                for (var v3_idx = 0L; v3_idx < v3_.Count; v3_idx++)
                {
                    var v = v3_[(int)(v3_idx)];
                    // Garrisoned units are included, and each is tested with its radius as
                    // padding.
                    if (in_cone(v.pos, c, d, r, half, v.radius)) { w.deal_damage(v, natk, new GdDict { }, 254L, caster.id); hits++; }
                }
                if (G.F(GdDictExtensions.@get(c3, LP(), 0.0)) > 0.0)
                {
                    var satk = new GdDict { [Bh()] = Lo(), [be()] = this._aoe_dmg(G.F(c3[(object)(LP())])), [Bp()] = G.F(GdDictExtensions.@get(c3, Bp(), 0.5)) };
                    structures = this._hit_buildings(c, r, d, half, satk, caster.id);
                }
                ev[(object)(pQ())] = G.snappedf(d.x, 0.001); ev[(object)(pq())] = G.snappedf(d.y, 0.001); ev[(object)(xS())] = G.F(p[(object)(xS())]);
            }
            else if (k == xq())
            {
                var c4 = this._acfg(xq());
                var d = (Vec2)(p[(object)(dc())]);
                var half = G.deg_to_rad(G.F(p[(object)(xS())])) * 0.5;
                // An absolute tick, default 10 s from now, when the buildings may fire again.
                var fire_s = w.tick + this._ticks(G.F(GdDictExtensions.@get(c4, WP(), 10.0)));
                var hushed = new GdArray { };
                var vols = this._shooters(c, r);
                for (var i = 0L; i < vols.Count; i++)
                {
                    var b = vols[(int)(i)];
                    if (!in_cone(b.closest_point(c), c, d, r, half)) continue;
                    // Both maps keep the later of the existing and the new tick, so a shorter
                    // silence never cuts a longer one.
                    if (w.winter.mid != null) // absolute until, max-merged
                    {
                        w.winter.mid.silenced[(object)(b.id)] = G.maxi(G.I(GdDictExtensions.@get(w.winter.mid.silenced, b.id, 0L)), fire_s);
                        w.winter.mid.muted[(object)(b.id)] = G.maxi(G.I(GdDictExtensions.@get(w.winter.mid.muted, b.id, 0L)), fire_s);
                    }
                    // Buildings count as silenced in the event even when there is no mid to record
                    // them.
                    hushed.append(b.id);
                }
                silences++;
                structures = (long)(hushed.Count);
                ev[(object)(pQ())] = G.snappedf(d.x, 0.001); ev[(object)(pq())] = G.snappedf(d.y, 0.001); ev[(object)(xS())] = G.F(p[(object)(xS())]);
                ev[(object)(hY())] = fire_s;
                ev[(object)(my())] = hushed;
            }
            else if (k == xQ())
            {
                var c5 = this._acfg(xQ());
                var natk = new GdDict { [Bh()] = Lo(), [be()] = this._aoe_dmg(G.F(GdDictExtensions.@get(c5, be(), 45.0))), [BH()] = 0.0 };
                // Zones stay on the ground until this tick, default 6 s from now.
                var until = w.tick + this._ticks(G.F(GdDictExtensions.@get(c5, xZ(), 6.0)));
                var hit = new GdDict { };
                var zones = G.A(p[(object)(JX())]);
                for (var z = 0L; z < zones.Count; z++)
                {
                    var zc = (Vec2)(zones[(int)(z)]);
                    var vs = this._victims(zc, r, true);
                    for (var i = 0L; i < vs.Count; i++)
                    {
                        var v = vs[(int)(i)];
                        // A unit inside two zones is damaged once.
                        if (hit.has(v.id)) continue;
                        hit[(object)(v.id)] = true;
                        w.deal_damage(v, natk, new GdDict { }, 254L, caster.id); hits++;
                    }
                    // Each zone goes on to _ice_tick, which keeps snaring units inside it.
                    ice.append(GdArray.Of(new GdObj[] { zc, r, until }));
                }
                ev[(object)(JX())] = _flat_zones(G.A(p[(object)(JX())]));
                ev[(object)(hY())] = until;
            }
            ev[(object)(Jy())] = hits;
            ev[(object)(db())] = structures;
            w.emit_public(ev);
        }

        // Buildings whose nearest point is within r (and, for the cone, within it) take the hit.
        public long _hit_buildings(Vec2 c, double r, Vec2 d, double half, GdDict atk, long src_id)
        {
            var n = 0L;
            var owners = (long)(w.players.Count);
            for (var i = 0L; i < w.buildings.Count; i++)
            {
                var b = w.buildings[(int)(i)];
                if (!b.alive || b.owner >= owners) continue;
                var near = b.closest_point(c);
                if (near.distance_to(c) > r) continue;
                // A zero direction means a full circle; otherwise the building's nearest point
                // must also lie in the cone.
                if (d != Vec2.ZERO && !in_cone(near, c, d, r, half)) continue;
                w.deal_damage(b, atk, new GdDict { }, 254L, src_id);
                n++;
            }
            return n;
        }

        // While a snare runs, the heavier one wins and the later end holds.
        public void _slow(SimUnit v, long until, double mult)
        {
            // An expired snare is replaced outright. Otherwise the later end and the stronger
            // multiplier win: at tick 90, a 0.5 snare until 100 and a new 0.7 until 120 become 0.5
            // until 120.
            if (w.tick >= v.slow_until) { v.slow_until = until; v.slow_mult = mult; }
            else { v.slow_until = G.maxi(v.slow_until, until); v.slow_mult = G.minf(v.slow_mult, mult); }
        }

        // Every 5 ticks: retire spent zones and re-snare whoever stands in the rest.
        public void _ice_tick()
        {
            if (ice.is_empty() || w.tick % 5L != 0L) return;
            // Zones are dropped on the tick their end arrives.
            ice = (GdArray)(ice.filter(this._ice_live));
            var mult = G.F(GdDictExtensions.@get(this._acfg(xQ()), xz(), 0.55));
            for (var i = 0L; i < ice.Count; i++)
            {
                var zone = G.A(ice[(int)(i)]);
                var vs = this._victims((Vec2)(zone[(int)(0L)]), G.F(zone[(int)(1L)]), false);
                // Each pass snares for 6 ticks and passes come every 5, so a unit standing in a
                // zone stays snared without a gap.
                for (var j = 0L; j < vs.Count; j++) _slow(vs[(int)(j)], w.tick + 6L, mult);
            }
        }

        // ============================================================ the King's ends
        public void _on_king_fallen()
        {
            // Uses the last tracked position, since the King's unit is already gone.
            if (final) _final_fall(_king_pos); else _withdraw(_king_pos);
        }

        public void _final_fall(Vec2 at)
        {
            var killed = 0L;
            // Positions for the closing shot, gathered before the kills.
            var fall_pts = w.dawn != null && w.dawn.cinematic() ? new GdArray { } : null;
            var people = w.units;
            for (var i = 0L; i < people.Count; i++)
            {
                var u = people[(int)(i)];
                // Every live owner-254 unit dies, not only those this class raised.
                if (!u.alive || u.owner != 254L) continue;
                // At most 480 numbers, that is 240 x and y pairs, rounded to 0.1.
                if (fall_pts != null && fall_pts.size() < 480)
                {
                    fall_pts.append(G.roundf(u.pos.x * 10.0) / 10.0);
                    fall_pts.append(G.roundf(u.pos.y * 10.0) / 10.0);
                }
                w.kill(u, -1L); killed++;
            }
            w.winter.on_king_victory();
            this._aoe_clear();
            raised_by.clear();
            heralds.clear();
            corpses.clear();
            casting.clear();
            active = false;
            victory = true;
            phase = PHASE_NONE;
            // Victory is applied later, after the configured delay (default 5 s), and at least one
            // tick ahead.
            victory_tick = w.tick + G.maxi(G.I(G.F(GdDictExtensions.@get(cfg, YA(), 5L)) * w.tick_rate), 1L);
            w.emit_public(new GdDict { [cX()] = Ya(), [Xm()] = true, [bx()] = at.x, [gn()] = at.y, [af()] = killed });
            if (w.dawn != null) w.dawn.on_king_fallen(at, fall_pts);
        }

        public void _withdraw(Vec2 at)
        {
            // The King's raised units fall with him, then each herald's, and the heralds die too.
            var shattered = this._shatter_raised((long)(king_id), Xs());
            for (var i = 0L; i < heralds.Count; i++)
            {
                var id = heralds[(int)(i)];
                shattered += this._shatter_raised((long)(id), Xs());
                var h = this._unit(id);
                if (h != null) w.kill(h, -1L);
            }
            var wyrm = this._unit(wyrm_id);
            if (wyrm != null)
            {
                // The wyrm is flagged through its air dict before it is killed.
                wyrm.air[(object)(hK())] = true;
                w.kill(wyrm, -1L);
            }
            // Corpses are kept, so a later appearance can still raise them.
            raised_by.clear();
            heralds.clear();
            casting.clear();
            this._aoe_clear();
            retreats++;
            active = false;
            phase = PHASE_NONE;
            king_id = 0L; wyrm_id = 0L;
            w.emit_public(new GdDict { [cX()] = Ya(), [Xm()] = false, [bx()] = at.x, [gn()] = at.y, [af()] = shattered, [YB()] = retreats });
        }

        // The run's contribution to the score (the caller folds it in).
        public double score_bonus()
        {
            var sc = G.Dn(GdDictExtensions.@get(cfg, QH(), new GdDict { }));
            // Victory adds its bonus once and each retreat adds its own value: with 100 and 20, a
            // victory after 2 retreats gives 140.
            return (victory ? G.F(GdDictExtensions.@get(sc, oP(), 0L)) : 0) + G.F(GdDictExtensions.@get(sc, gP(), 0L)) * retreats;
        }

        // ============================================================ hooks
        // Multiplies the fire damage `target` takes, fire-resistant targets only (default 1):
        // real fire ignores the resistance.
        public static double fire_factor(SimWorld w, SimEntity target, GdDict atk, long attacker_id, long src_owner)
        {
            var f = G.F(GdDictExtensions.@get(target.def, Yb(), 1.0));
            // A factor of 1 or more returns 1. Below 1 it applies only to attacks that are not
            // fire: with 0.25, such an attack deals a quarter.
            if (f >= 1.0) return 1;
            // Without a Winter, is_fire runs with a null pk and uses its own class lists.
            var pk = w.winter != null ? w.winter.pale : null;
            return is_fire(w, pk, atk, attacker_id, src_owner) ? 1 : f;
        }

        public static bool is_fire(SimWorld w, SimPaleKing pk, GdDict atk, long attacker_id, long src_owner)
        {
            // The checks run from cheapest to broadest; the first match counts the attack as fire.
            if (G.S(GdDictExtensions.@get(atk, Bh(), f())) == It()) return true;
            if (GdDictExtensions.has(atk, gV()) || G.B(GdDictExtensions.@get(atk, It(), false)) || G.B(GdDictExtensions.@get(atk, FQ(), false)) || G.B(GdDictExtensions.@get(atk, YC(), false))) return true;
            var vis = G.S(GdDictExtensions.@get(atk, az(), f()));
            // Checks the attack's visual against a list from winter data, with a one-entry default
            // list.
            if (vis != f() && G.An(GdDictExtensions.@get(G.Dn(GdDictExtensions.@get(G.Dn(GdDictExtensions.@get(w.data.winter, cb(), GdDict.Empty)), Xl(), new GdDict { })), Yc(), GdArray.Of(new GdObj[] { YD() }))).Has(vis)) return true;
            var attacker = attacker_id != 0L ? GdDictExtensions.@get(w.entities, attacker_id, null) as SimEntity : null;
            if (attacker != null && (G.B(GdDictExtensions.@get(attacker.def, It(), false)) || G.B(GdDictExtensions.@get(attacker.def, FQ(), false)))) return true;
            // The class test needs the source player to hold the tech and the attack to carry a
            // visual.
            if (src_owner >= 0L && src_owner < (long)(w.players.Count) && GdDictExtensions.has(w.players[(int)(src_owner)].techs, FQ()) && vis != f())
            {
                // Units of a fire class, unless also of an excluded class, count as fire.
                var tk = pk != null ? pk._fire_classes : GdArray.Of(new GdObj[] { FG(), Bl(), Ct(), Rg() });
                var ex = pk != null ? pk._fire_exclude : GdArray.Of(new GdObj[] { bm(), Bi(), Yd(), ES() });
                // Without a live attacker, the attack type alone decides.
                if (attacker == null) return G.S(GdDictExtensions.@get(atk, Bh(), f())) == LC();
                if (tk.any((cls) => attacker.classes.Has(cls)) && !ex.any((cls) => attacker.classes.Has(cls))) return true;
            }
            // Last, an attacker standing near a lit brazier counts as fire.
            return attacker != null && pk != null && pk.near_brazier(attacker.pos);
        }

        // Within range of a lit, fire-marked player brazier; the brazier list refreshes every 10 ticks.
        public bool near_brazier(Vec2 p)
        {
            // The brazier positions are gathered again at most every 10 ticks, or at once after
            // _douse resets _lit_tick.
            if (w.tick - _lit_tick >= 10L)
            {
                _lit_tick = w.tick;
                _lit.clear();
                for (var i = 0L; i < w.buildings.Count; i++)
                {
                    var b = w.buildings[(int)(i)];
                    if (b.alive && b.lit && GdDictExtensions.has(b.def, hE()) && b.owner < (long)(w.players.Count)) _lit.append(b.pos);
                }
            }
            // Radius defaults to 12; a point exactly at that distance counts.
            var r = G.F(GdDictExtensions.@get(cfg, YE(), 12.0));
            for (var i = 0L; i < _lit.Count; i++)
            {
                var L = (Vec2)(_lit[(int)(i)]);
                if (p.distance_to(L) <= r) return true;
            }
            return false;
        }

        // ============================================================ state
        public void hash_into(List<double> f)
        {
            // A fight that never started adds nothing, so runs without a King hash the same as
            // before it appears.
            if (!active && !victory && retreats == 0L) return;
            // The order of appends is part of the hash; changing it or adding fields changes every
            // hash.
            f.append(phase);
            f.append(king_id);
            f.append(wyrm_id);
            f.append(raises_done);
            f.append(GdDictExtensions.size(raised_by));
            f.append(corpses.size());
            f.append(retreats);
            f.append(victory ? 1.0 : 0);
            // Herald ids and pending landing ticks go in by list order, so that order must match
            // across peers.
            for (var i = 0L; i < heralds.Count; i++) f.append(heralds[(int)(i)]);
            f.append(aoe_pending.Count);
            f.append(aoe_seq);
            f.append(swings);
            f.append(ice.Count);
            f.append(silences);
            for (var i = 0L; i < aoe_pending.Count; i++) f.append(G.I(G.D(aoe_pending[(int)(i)])[(object)(Lm())]));
        }

        /// <summary>
        /// Filter helper for heralds: keeps ids of live units.
        /// </summary>
        private bool _alive_id(long id) => this._unit(id) != null;

        /// <summary>
        /// Filter helper for ice: keeps zones whose end tick is still ahead.
        /// </summary>
        private bool _ice_live(GdObj zone) => w.tick < G.I(G.A(zone)[2]);
    }
}
