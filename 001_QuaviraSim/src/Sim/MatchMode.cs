/*
 * Interprets match mode strings and match option dictionaries. team_sizes parses a mode such as
 * "2v2" or "ffa4" into per-team player counts, and validation, player counts, rosters, labels and
 * the lobby builder all rest on it. The option getters read a settings dictionary and apply fixed
 * rules: a ranked challenge forces standard values, and coop or special modes force or block some
 * options. skirmish_lobby produces the setup dictionary that LockstepSetup.build_world reads, and
 * shared_data must be assigned before it runs because heroes are resolved through it.
 */
using System.Collections.Generic;
using Quavira.Sim.Shared;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim {
    public class MatchMode {
        public const long MIN_PLAYERS = 2;
        public const long MAX_PLAYERS = 12;
        public static readonly List<string> COOP_DIFFICULTIES = new List<string>() {"leicht", "normal", "schwer", "albtraum"};
        public static readonly List<string> CHOIR_DIFFICULTIES = new List<string>() {"leicht", "normal", "schwer", "albtraum"};
        public static readonly List<string> WINTER_HARDNESS = new List<string>() {"mild", "normal", "schwer"};
        public const string WINTER_HARDNESS_TIP = "Wie viel und wie schnell Schnee fällt: Mild – seltener und langsamer, höchstens mittlerer Tiefschnee. Normal – der Standard. Hart – häufiger und schneller Schneefall, freigeräumte Schneisen füllen sich schneller wieder. Nie in der Rangliste (dort immer Normal).";
        public const string CROWN_VICTORY_TIP = "An: Wer am Kronstein den Anspruch erhebt und den Stein fünf Glockenschläge lang hält, gewinnt. Aus: Kein Kronanspruch – nur Eroberung oder Aufgabe entscheiden. Der Kronstein bleibt ein einnehmbarer Ort. Nie in der Rangliste.";
        public const string BASIC_RULES_TIP = "Vereinfachte Regeln zum Einstieg. Abgeschaltet: Rationen, Hunger und Desertion; Wanken (Moral); Winterzehrung (der Tross wird unnötig); Eiseinbruch – jedes Eis trägt alle Einheiten. Wirtschaft, Kampf, Mauern, Jahreszeiten und Schnee bleiben. Nie in der Rangliste.";
        public const string COOP_ENDLESS_TIP = "Aus: Der Bleiche König des Chors erhebt sich in einem späten Gesang – fällt er, ist die Partie gewonnen. An: Die Gesänge enden nie, bis der letzte Bergfried fällt (nur Punkte, kein Sieg).";
        public const string COOP_SHORT_WATCH_TIP = "An: Der Bleiche König kommt früher – Leicht mit Gesang 10, Normal 12, Schwer 15, Albtraum 25 – und die Gesänge ziehen entsprechend schneller an. Eine Runde dauert so etwa 45 bis 70 Minuten. Aus: der volle Weg zum König.";
        public const string AI_TAKEOVER_TIP = "An: Verlässt jemand die Partie, spielt eine KI sein Haus weiter (Einheiten, Gebäude, Vorräte) – kehrt er zurück, übernimmt er wieder. Nur solange noch ein Mensch spielt, nie im 1-gegen-1. Aus: Wer geht, gibt auf.";
        public const long KB_MAX_PILOTS = 4;
        public static GameData shared_data;

        /// <summary>
        /// The mode is trimmed and lowercased first. An "ffa" prefix must be followed by a count
        /// from 3 to 12: "ffa5" gives [1,1,1,1,1], while "ffa", "ffa2" or "ffax" give an empty
        /// list. Any other mode is split on "v", and every part must be an integer of at least 1,
        /// so "3v2" gives [3,2]. A single part such as "coop", an empty part as in "2vv2", or a
        /// total outside 2..12 such as "6v7" (13) all give an empty list.
        /// </summary>
        public static List<long> team_sizes(string mode) {
            var out_ = new List<long>();
            string m = mode.strip_edges().to_lower();
            if (m.begins_with("ffa")) {
                long n = m.substr(3, -1).is_valid_int() ? G.I(m.substr(3, -1)) : 0;
                if (n >= 3 && n <= MAX_PLAYERS) {
                    for (long i = 0; i < n; i++) {
                        out_.append(1);
                    }
                }
                return out_;
            }
            // Empty parts are kept on split, so doubled or trailing separators fail the integer
            // check instead of being dropped.
            var parts = m.split("v", true);
            if (parts.size() < 2) {
                return out_;
            }
            for (int i = 0; i < parts.Count; i++) {
                string part = parts[i];
                if (!part.is_valid_int() || G.I(part) < 1) {
                    return new List<long>();
                }
                out_.append(G.I(part));
            }
            long total = 0;
            for (int i = 0; i < out_.Count; i++) {
                total += out_[i];
            }
            if (total < MIN_PLAYERS || total > MAX_PLAYERS) {
                return new List<long>();
            }
            return out_;
        }

        /// <summary>
        /// Returns false for "coop", "kings_battle" and "crown_war", because none of them parse
        /// into team sizes.
        /// </summary>
        public static bool is_valid(string mode) {
            return !team_sizes(mode).is_empty();
        }

        /// <summary>
        /// These checks are exact and case-sensitive, unlike team_sizes and is_ffa, which lowercase
        /// the mode first.
        /// </summary>
        public static bool is_coop(string mode) {
            return mode == "coop";
        }

        public static bool is_kings_battle(string mode) {
            return mode == "kings_battle";
        }

        public static bool is_crown_war(string mode) {
            return mode == "crown_war";
        }

        /// <summary>
        /// A slot counts as a king if either the kings tracker or the crown tracker claims it; a
        /// null tracker is skipped.
        /// </summary>
        public static bool is_sim_king(SimWorld w, long slot) {
            return (w.kings != null && w.kings.is_king_slot(slot)) || (w.crown != null && w.crown.is_king_slot(slot));
        }

        public static bool is_kings_battle_only(GdDict raw) {
            var arr = G.An(raw.get("modes", new GdArray()));
            return arr.size() == 1 && G.S(arr[0]) == "kings_battle";
        }

        public static string winter_hardness(string key) {
            return WINTER_HARDNESS.has(key) ? key : "";
        }

        /// <summary>
        /// A ranked challenge always plays normal hardness. Otherwise an unknown value becomes an
        /// empty string, not a default.
        /// </summary>
        public static string winter_hardness_of(GdDict a) {
            if (G.B(a.get("challenge_requires_ranked", false))) {
                return "normal";
            }
            return winter_hardness(G.S(a.get("winter_hardness", "")));
        }

        /// <summary>
        /// Unknown keys fall back to "normal".
        /// </summary>
        public static string choir_difficulty(string key) {
            return CHOIR_DIFFICULTIES.has(key) ? key : "normal";
        }

        public static bool diplomacy_allowed(GdDict a) {
            return G.B(a.get("diplomacy", false)) && !G.B(a.get("challenge_requires_ranked", false)) && !is_coop(G.S(a.get("mode", "")));
        }

        /// <summary>
        /// Crown victory cannot be switched off in ranked challenges or in coop; elsewhere it
        /// defaults to on.
        /// </summary>
        public static bool crown_victory(GdDict a) {
            if (G.B(a.get("challenge_requires_ranked", false)) || is_coop(G.S(a.get("mode", "")))) {
                return true;
            }
            return G.B(a.get("crown_victory", true));
        }

        public static bool basic_rules(GdDict a) {
            if (G.B(a.get("challenge_requires_ranked", false))) {
                return false;
            }
            return G.B(a.get("basic_rules", false));
        }

        /// <summary>
        /// Defaults to on when the key is missing, and ranked challenges always turn it off.
        /// </summary>
        public static bool fun_events(GdDict a) {
            if (G.B(a.get("challenge_requires_ranked", false))) {
                return false;
            }
            return G.B(a.get("fun_events", true));
        }

        /// <summary>
        /// The flag can come from the top-level key or from an "endless" entry in a nested "coop"
        /// dictionary. The type check skips the nested lookup when "coop" holds anything other than
        /// a dictionary.
        /// </summary>
        public static bool coop_endless(GdDict a) {
            if (!is_coop(G.S(a.get("mode", "")))) {
                return false;
            }
            var ann = a.get("coop", new GdDict());
            return G.B(a.get("coop_endless", false)) || (G.typeof_(ann) == Variant.TYPE_DICTIONARY && G.B(((GdDict) ann).get("endless", false)));
        }

        public static bool coop_short_watch(GdDict a) {
            if (!is_coop(G.S(a.get("mode", "")))) {
                return false;
            }
            var ann = a.get("coop", new GdDict());
            return G.B(a.get("coop_short_watch", false)) || (G.typeof_(ann) == Variant.TYPE_DICTIONARY && G.B(((GdDict) ann).get("short_watch", false)));
        }

        /// <summary>
        /// Always off for King's Battle and crown war, whatever the stored setting; on by default
        /// for other modes.
        /// </summary>
        public static bool ai_takeover(GdDict a) {
            if (is_kings_battle(G.S(a.get("mode", "")))) {
                return false;
            }
            if (is_crown_war(G.S(a.get("mode", "")))) {
                return false;
            }
            return G.B(a.get("ai_takeover", true));
        }

        /// <summary>
        /// True for bare "ffa" and for any mode with at least three teams, such as "2v2v2" or
        /// "ffa4". False for "1v1" or "3v3", and always false in coop. Modes that do not parse have
        /// zero teams, so they are rejected unless they are exactly "ffa".
        /// </summary>
        public static bool diplomacy_mode(string mode) {
            return !is_coop(mode) && (mode == "ffa" || !(team_sizes(mode).size() < 3));
        }

        /// <summary>
        /// Sums the team sizes, so "3v2" gives 5. Any mode that does not parse, including bare
        /// "ffa", gives 0.
        /// </summary>
        public static long player_count(string mode) {
            long n = 0;
            var teams = team_sizes(mode);
            for (int i = 0; i < teams.Count; i++) {
                n += teams[i];
            }
            return n;
        }

        public static bool is_ffa(string mode) {
            return mode.to_lower().begins_with("ffa");
        }

        /// <summary>
        /// Slots are numbered in one run across the teams, in team order: "2v1" puts slots 0 and 1
        /// on team 0 and slot 2 on team 1.
        /// </summary>
        public static GdArray roster(string mode) {
            var arr = new GdArray();
            long slot = 0;
            var teams = team_sizes(mode);
            for (long t = teams.size(), ti = 0; ti < t; ti++) {
                long count = teams[(int) ti];
                for (long k = 0; k < count; k++) {
                    arr.append(new GdDict {
                        {"slot", slot},
                        {"team", ti}
                    });
                    slot++;
                }
            }
            return arr;
        }

        /// <summary>
        /// Counts players per team number, in order of first appearance. Three or more teams of one
        /// player each become "ffaN". Otherwise the sizes are joined with "v", so team numbers
        /// 0,1,0,1 give "2v2" and a single team of three gives "3". An empty array gives an empty
        /// string.
        /// </summary>
        public static string from_players(GdArray players) {
            var sizes = new GdDict();
            var teamsArr = new GdArray();
            for (int i = 0; i < players.Count; i++) {
                var p = players[i];
                long t = G.I(G.D(p)["team"]);
                if (!sizes.has(t)) {
                    sizes[t] = 0L;
                    teamsArr.append(t);
                }
                sizes[t] = G.I(sizes[t]) + 1;
            }
            if (teamsArr.size() >= 3 && sizes.values().all(x => G.I(x) == 1)) {
                return G.fmt("ffa%d", teamsArr.size());
            }
            var parts = new List<string>();
            for (int i = 0; i < teamsArr.Count; i++) {
                parts.append(G.str(sizes[teamsArr[i]]));
            }
            return string.Join("v", parts);
        }

        /// <summary>
        /// The special modes are matched before the ffa prefix and the team parse. Anything left
        /// that does not parse gets the invalid label.
        /// </summary>
        public static string label(string mode) {
            if (is_coop(mode)) {
                return "Von zweien bewacht – ein Bund gegen den Chor";
            }
            if (is_kings_battle(mode)) {
                return "King's Battle";
            }
            if (is_crown_war(mode)) {
                return "Kronstein-Krieg";
            }
            if (is_ffa(mode)) {
                return G.fmt("Alle gegen alle %d", player_count(mode));
            }
            var teams = team_sizes(mode);
            if (teams.is_empty()) {
                return "Ungültig";
            }
            var strs = new List<string>();
            for (int i = 0; i < teams.Count; i++) {
                strs.append(G.str(teams[i]));
            }
            return string.Join(" gegen ", strs);
        }

        /// <summary>
        /// In coop every player is on team 0, with the count clamped to 1..12. Other modes take the
        /// roster from the mode string. An invalid mode or an empty house list yields an empty
        /// dictionary.
        /// </summary>
        public static GdDict skirmish_lobby(string mode, string human_house, string ai_difficulty, string map_id, GdArray houses, long seed = 0, long coop_players = 3, string coop_difficulty = "normal", string choir = "", bool diplomacy = false, string human_hero = "") {
            GdArray roster;
            if (is_coop(mode)) {
                roster = new GdArray();
                long count = G.clampi(coop_players, 1, MAX_PLAYERS);
                for (long slot = 0; slot < count; slot++) {
                    roster.append(new GdDict {
                        {"slot", slot},
                        {"team", 0L}
                    });
                }
            } else {
                roster = MatchMode.roster(mode);
            }
            if (roster.is_empty() || houses.is_empty()) {
                return new GdDict();
            }
            var players = new GdArray();
            for (int i = 0; i < roster.Count; i++) {
                var r = G.D(roster[i]);
                long slot = G.I(r["slot"]);
                // Slot 0 is the human with the chosen house. Each other slot s takes a house from
                // the list at index (s - 1) mod its size, so with three houses slot 4 gets the
                // first one. Its display number is s + 1.
                var d = new GdDict {
                    {"slot", slot},
                    {"team", G.I(r["team"])},
                    {"house", slot == 0 ? human_house : G.S(houses[(int) ((slot - 1) % houses.size())])},
                    {"name", slot == 0 ? "Du" : G.fmt("Gegner %d", slot + 1)}
                };
                var hr = G.S(d["house"]);
                // The human's hero is resolved from the requested hero. Each AI hero is requested
                // with its house and with slot plus seed.
                d["hero"] = slot == 0 ? shared_data.resolve_hero(hr, human_hero) : shared_data.ai_hero(hr, slot + seed);
                if (slot != 0) {
                    d["difficulty"] = ai_difficulty;
                }
                players.append(d);
            }
            var setup = new GdDict {
                {"map", map_id},
                {"mode", mode},
                {"players", players}
            };
            // A seed of zero or less is left out, so build_world falls back to its default seed of
            // 1.
            if (seed > 0) {
                setup["seed"] = seed;
            }
            // Coop writes its own difficulty. The choir difficulty is written only for non-coop
            // modes, and only when one was given; unknown keys are normalized to "normal".
            if (is_coop(mode)) {
                setup["coop_difficulty"] = coop_difficulty;
            } else if (choir != "") {
                setup["choir"] = choir_difficulty(choir);
            }
            if (diplomacy && diplomacy_mode(mode)) {
                setup["diplomacy"] = true;
            }
            return setup;
        }

        /// <summary>
        /// A map is kept when its coop_sizes names n, when its slot count equals n, or, for coop,
        /// when it has at least n slots. Coop-only maps are skipped unless coop is requested. For
        /// example, with n = 2 a 4-slot map is kept for coop and dropped otherwise, unless
        /// coop_sizes lists "2".
        /// </summary>
        public static List<string> skirmish_maps(GameData data, long n, bool coop = false) {
            var out_ = new List<string>();
            var maps = data.maps;
            foreach (object k in maps.keys()) {
                var m = G.D(maps[k]);
                if (is_coop_only(m) && !coop) {
                    continue;
                }
                long size = G.An(m.get("slots", new GdArray())).size();
                var cs = G.Dn(m.get("coop_sizes", new GdDict()));
                if (!cs.has(G.str(n)) && size != n && (!coop || n > size)) {
                    continue;
                }
                out_.append(G.S(k));
            }
            // After sorting, "schussfeld" is moved to the front when present.
            out_.sort();
            if (out_.has("schussfeld")) {
                out_.erase("schussfeld");
                out_.push_front("schussfeld");
            }
            return out_;
        }

        /// <summary>
        /// True only when the map lists exactly one mode and that mode is "coop".
        /// </summary>
        public static bool is_coop_only(GdDict raw) {
            var arr = G.An(raw.get("modes", new GdArray()));
            return arr.size() == 1 && G.S(arr[0]) == "coop";
        }

        /// <summary>
        /// A fixed, ordered list. It includes "coop" and bare "ffa", which team_sizes does not
        /// parse; is_coop and is_ffa recognize them instead.
        /// </summary>
        public static List<string> standard_modes() {
            return new List<string>() {"1v1", "2v2", "3v3", "4v4", "5v5", "6v6", "ffa3", "ffa4", "ffa5", "ffa6", "1v1v1", "1v1v1v1", "1v1v1v1v1", "1v1v1v1v1v1", "1v1v1v1v1v1v1", "1v1v1v1v1v1v1v1", "2v2v2", "1v1v1v1v1v1v1v1v1", "1v1v1v1v1v1v1v1v1v1", "1v1v1v1v1v1v1v1v1v1v1", "1v1v1v1v1v1v1v1v1v1v1v1", "coop", "ffa"};
        }
    }
}
