/*
 * Loads the JSON balance files into one GameData, fingerprints them with a salted SHA-256, and
 * builds per-house definition tables from them. load_dir lists the maps folder and hands a file
 * reader to load_with. load_with hashes and parses every file in a fixed order. Only when nothing
 * failed does it copy the sections into the fields and run the in-place passes: type index,
 * victory rules, battle defaults and building categories. build_player_defs then deep-copies units
 * and buildings for one house and folds in house versions, replacements and house effects through
 * apply_house_versions and _apply_stat. map_def serves fixed or generated maps and caches their
 * variants in a dictionary that forget_map_variants clears per base id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Shared;

/// <summary>
/// The whole static format, loaded from the balance files.
/// </summary>
public sealed class GameData
{
    /// <summary>
    /// build_type_index appends this key after every other family, so loot always gets the highest
    /// type id.
    /// </summary>
    public const string LOOT_TYPE = "loot";
    /// <summary>Class tags of unit defs: fire arrows go to archers and stack on units.</summary>
    public const string TRIGGER_ARCHER = "archer", TRIGGER_UNIT = "unit";
    /// <summary>The literal salt mixed into <see cref="data_hash"/>.</summary>
    public static string generator_salt()
    {
        // The salt is hashed last in load_with, so changing this number changes data_hash even for
        // identical balance files.
        const long version = 9;
        return $"{"ww31-rite-" + "gen-"}{version}{"-rite"}";
    }

    /// <summary>
    /// sha256 over the text of every balance file, in a fixed order, salted
    /// with <see cref="generator_salt"/>.
    /// </summary>
    public string data_hash = "";

    /// <summary>Type keys, index = type id.</summary>
    public List<string> type_keys = new();
    /// <summary>
    /// Maps each key in type_keys back to its position as a long; type_id reads it and gives -1 for
    /// unknown keys.
    /// </summary>
    public GdDict type_index = new();
    /// <summary>
    /// Collects missing files, JSON parse failures and the type-id overflow; callers check is_valid
    /// before using the loaded sections.
    /// </summary>
    public List<string> errors = new();
    public bool is_valid() => errors.Count == 0;

    /// <summary>
    /// Only names of files directly inside the maps folder are collected; load_with keeps the .json
    /// ones. The reader closure returns an empty string for an absent file, which load_with reports
    /// as missing.
    /// </summary>
    public static GameData load_dir(string dir)
    {
        var mapFileNames = new List<string>();
        string settingsDir = Path.Combine(dir, "maps");
        if (Directory.Exists(settingsDir))
            foreach (string f in Directory.GetFiles(settingsDir)) mapFileNames.Add(Path.GetFileName(f));
        return load_with(rel => { string p = Path.Combine(dir, rel); return File.Exists(p) ? File.ReadAllText(p, System.Text.Encoding.UTF8) : ""; }, mapFileNames);
    }

    /// <summary>
    /// Load from any text source.
    /// </summary>
    public static GameData load_with(Func<string, string> read, IEnumerable<string> mapFileNames)
    {
        var d = new GameData();
        using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var raw = new Dictionary<string, object>();
        // Hash order is DATA_FILES as declared, then the GodotSort-sorted .json map names prefixed
        // with "maps/", so the fingerprint does not depend on directory listing order.
        var order = new List<string>(DATA_FILES);
        var mapfiles = new GdArray();
        foreach (string f in mapFileNames) mapfiles.Add(f);
        GodotSort.Sort(mapfiles);
        foreach (object f in mapfiles)
            if (((string)f).EndsWith(".json", StringComparison.Ordinal)) order.Add("maps/" + f);
        foreach (string rel in order)
        {
            string text = read(rel) ?? "";
            // An absent or empty file is reported and left out of the hash; the loop continues so
            // that every missing file gets listed.
            if (text.Length == 0) { d.errors.Add("missing " + rel); continue; }
            // Carriage returns are stripped before hashing and parsing, so CRLF and LF copies of
            // the same file give the same data_hash.
            text = text.Replace("\r", "");
            // The relative path and a newline go in before the text, so moving the same content
            // into a different file changes the hash.
            hasher.AppendData(System.Text.Encoding.UTF8.GetBytes(rel + "\n"));
            hasher.AppendData(System.Text.Encoding.UTF8.GetBytes(text));
            // A file that fails to parse is still in the hash; its error message carries the
            // parser's line number.
            try { raw[rel] = GodotJson.Parse(text); }
            catch (GodotJson.JsonError e) { d.errors.Add($"{rel}: line {e.Line}: {e.Message}"); }
        }
        // data_hash is lowercase hex and is set even when errors occurred, so callers can show it
        // for a broken data set.
        hasher.AppendData(System.Text.Encoding.UTF8.GetBytes(generator_salt()));
        d.data_hash = System.Convert.ToHexStringLower(hasher.GetHashAndReset());
        // With any error the sections below stay empty, since the indexing into raw assumes every
        // file in DATA_FILES parsed.
        if (d.errors.Count > 0) return d;

        d.rules = raw["rules.json"].D();
        d.resources = raw["resources.json"].D()["resources"].D();
        d.nodes = raw["resources.json"].D()["nodes"].D();
        d.goods = raw["resources.json"].D().GetDict("trade_goods");
        d.techs = raw["technologies.json"].D().GetDict("techs");
        // Runs before anything reads techs, so every tech afterwards has both a costs list and a
        // single cost.
        normalize_tech_costs(d.techs);
        d.units = raw["units.json"].D()["units"].D();
        d.buildings = raw["buildings.json"].D()["buildings"].D();
        d.ages = raw["ages.json"].D()["ages"].Arr();
        d.houses = raw["houses.json"].D()["houses"].D();
        d.heroes = _D(raw, "heroes.json");
        d.winter = raw["winter.json"].D();
        d.mapgen = _D(raw, "map_generator.json");
        d.ai_difficulty = _D(raw, "ai_difficulty.json");
        d.world_events = _D(raw, "world_events.json");
        foreach (string rel in order)
        {
            if (!rel.StartsWith("maps/", StringComparison.Ordinal)) continue;
            var m = raw[rel].D();
            // Maps are keyed by their "id" field, not by file name; with a repeated id the later
            // file in sorted order wins.
            d.maps[m.GetS("id", "")] = m;
        }

        // resource_keys follows the key order of the resources section; build_player_defs seeds a
        // rate of 1.0 for each.
        foreach (object k in d.resources.KeySeq()) d.resource_keys.Add(k.S());

        // These passes edit the shared unit and building defs in place, so the deep copies taken
        // later by build_player_defs already include their results.
        d.build_type_index();
        d.apply_victory_rules();
        d.resolve_unit_refs();
        d.assign_building_categories();
        return d;
    }

    /// <summary>
    /// Optional sections fall back to an empty dict when the file's root is not a JSON object.
    /// </summary>
    private static GdDict _D(Dictionary<string, object> raw, string rel) => raw.TryGetValue(rel, out object v) && v is GdDict g ? g : new GdDict();

    /// <summary>
    /// Stable 1-byte type ids: unit keys, building keys and the extra families,
    /// each sorted, then the loot type.
    /// </summary>
    private void build_type_index()
    {
        // Ids are positions: sorted unit keys, then sorted building keys, then sorted distinct
        // families, then loot. For example units {spear, archer}, building farm and family horse
        // give archer 0, spear 1, farm 2, horse 3, loot 4.
        var unit_keys = units.Keys();
        GodotSort.Sort(unit_keys);
        var building_keys = buildings.Keys();
        GodotSort.Sort(building_keys);
        var gen_families = new GdArray();
        foreach (GdDict sec in new[] { units, buildings })
            foreach (var kv in sec)
            {
                var def = kv.Value.D();
                foreach (string sub in new[] { "battle", "economy", "presentation", "model" })
                {
                    string fam = def.GetDict(sub).GetS("family", "");
                    // A family named in several defs or subsections is added once.
                    if (fam != "" && !gen_families.Has(fam)) gen_families.Add(fam);
                }
            }
        GodotSort.Sort(gen_families);
        var order = new List<object>();
        order.AddRange(unit_keys);
        order.AddRange(building_keys);
        order.AddRange(gen_families);
        order.Add(LOOT_TYPE);
        foreach (object k in order)
        {
            type_index[k.S()] = (long)type_keys.Count;
            type_keys.Add(k.S());
        }
        // The check runs after the index is filled; the added error makes is_valid false.
        if (type_keys.Count > 255) errors.Add("Too many type ids (max 256, byte 0 reserved)");
    }

    /// <summary>
    /// Buildings carrying the victory flag get the rule's fortification table;
    /// hero units that may fight are marked aggro-only.
    /// </summary>
    private void apply_victory_rules()
    {
        var vr = rules.GetDict("victory");
        // Without a victory rule, no building or unit is changed.
        if (vr.IsEmpty) return;
        string flag = vr.GetS("flag", "is_castle");
        foreach (var kv in buildings)
        {
            var def = kv.Value.D();
            // The flag tag defaults to is_castle; flagged buildings get loser_version, or an empty
            // dict, which fortification_mult treats as no multiplier.
            if (def.GetArr("tags").Has(flag)) def["version"] = vr.Get("loser_version", null) ?? new GdDict();
        }
        var heroes = vr.GetArr("heroes");
        foreach (var kv in units)
        {
            var def = kv.Value.D();
            if (!heroes.Has(def.GetS("hero", ""))) continue;
            // Only units with a battle section are marked, and build_only ones are skipped;
            // fortification_mult returns 1.0 for aggro_only attackers that set no multiplier of
            // their own.
            if (def.Has("battle") && !def["battle"].D().GetB("build_only", false)) def["battle"].D()["aggro_only"] = true;
        }
    }

    private void resolve_unit_refs()
    {
        // Falls back to 0.5 when the economy rules omit house_research_effect.
        var mult = rules.GetDict("economy").GetF("house_research_effect", 0.5);
        foreach (GdDict sec in new[] { units, buildings })
        {
            foreach (var kv in sec)
            {
                var def = kv.Value.D();
                var bat = def.GetDict("battle");
                if (bat.IsEmpty) continue;
                // An explicit effective_stat is kept. Otherwise it is the multiplier for a battle
                // section that has a family and whose kind (default melee) is not flag, and 0.0
                // for any other: with 0.5, a melee unit with a family gets 0.5 and a flag gets 0.
                if (!bat.Has("effective_stat"))
                {
                    double m = 0.0;
                    if (bat.GetS("kind", "melee") != "flag" && bat.Has("family"))
                        m = mult;
                    bat["effective_stat"] = m;
                }
                // Every def with a battle section gets a liveliness dict, which the bonus: stats
                // in _apply_stat write into.
                if (!def.Has("liveliness")) def["liveliness"] = new GdDict();
            }
        }
    }

    private void assign_building_categories()
    {
        foreach (var kv in buildings)
        {
            var def = kv.Value.D();
            // An explicit category is kept; only buildings without one are classified.
            if (!def.Has("category")) def["category"] = guess_category(def);
        }
    }

    public static bool line_placed(GdDict d) => d.GetB("wall", false) || d.GetB("line_build", false);

    public static string guess_category(GdDict d)
    {
        var tags = d.GetArr("tags");
        // Checks run in this order, so a building with a battle section that also unlocks units is
        // interaction rather than annotation; one with none of these features is landscape.
        if (d.Has("battle") || d.GetB("wall", false) || d.GetB("tower", false) || tags.Has("defense") || tags.Has("wall")) return "interaction";
        else if (d.GetArr("unlocks_units").Count > 0) return "annotation";
        else if (d.Has("produces") || d.GetArr("unlocks_techs").Count > 0) return "goods_and_ore";
        else return "landscape";
    }

    public static double fortification_mult(GdDict atk, GdDict targetDef)
    {
        // A target without a version table is never scaled. Otherwise the attacker's own
        // fortification_mult wins, then aggro_only gives 1.0, then the table entry for its kind:
        // version {melee: 0.25} and no kind gives 0.25.
        var mults = targetDef.GetDict("version");
        if (mults.IsEmpty) return 1.0;
        else if (atk.Has("fortification_mult")) return Variant.Float(atk["fortification_mult"]);
        else if (atk.GetB("aggro_only", false)) return 1.0;
        else return mults.GetF(atk.GetS("kind", "melee"), 1.0);
    }

    /// <summary>Every tech carries both a cost list and a first cost.</summary>
    private static void normalize_tech_costs(GdDict techDefs)
    {
        foreach (var kv in techDefs)
        {
            var def = kv.Value.D();
            // A lone cost is wrapped into a one-item costs list; with neither, costs is empty and
            // cost becomes an empty dict.
            if (!def.Has("costs")) def["costs"] = def.Has("cost") ? GdArray.Of(def["cost"]) : new GdArray();
            if (!def.Has("cost"))
            {
                var list = def["costs"].Arr();
                def["cost"] = list.Count > 0 ? list[0] : new GdDict();
            }
        }
    }

    public GdArray tech_at(string key)
    {
        // The age may be one key or a list; a single value is wrapped so callers always get an
        // array, and a tech without an age yields one empty string.
        object t = techs.GetDict(key).Get("age", "");
        return t is GdArray a ? a : new GdArray { t.S() };
    }

    public long type_id(string key) => type_index.GetI(key, -1L);

    /// <summary>The entry for age <paramref name="index"/>, from ages.json.</summary>
    public GdDict age_def(long index)
    {
        // Matches the entry's "index" field, not its list position; the first match wins, entries
        // without an index count as 0, and no match gives an empty dict.
        foreach (object a in ages) if (a.D().GetI("index", 0) == index) return a.D();
        return new GdDict();
    }

    public GdArray house_heroes(string houseKey)
    {
        var ra = houses.GetDict(houseKey).GetArr("heroes");
        return ra;
    }

    /// <summary>Picked hero, or the first roster pick for an empty/foreign pick.</summary>
    public string resolve_hero(string houseKey, string hero)
    {
        var pool = house_heroes(houseKey);
        // With roster [a, b], pick x gives a, pick b stays b, and an empty roster gives an empty
        // string.
        return pool.Has(hero) ? hero : (pool.Count > 0 ? pool[0].S() : "");
    }

    /// <summary>Seat n's pick, seeded by its place on the board.</summary>
    public string ai_hero(string houseKey, long n)
    {
        var pool = house_heroes(houseKey);
        // The absolute value keeps negative seat numbers in range: seat 5 with two heroes picks
        // index 1.
        return pool.Count > 0 ? pool[(int)(Math.Abs(n) % pool.Count)].S() : "";
    }

    /// <summary>
    /// Every def a player owns, with the player's own-house versions folded in
    /// and the house's effects applied.
    /// </summary>
    public GdDict build_player_defs(string houseKey)
    {
        // Units and buildings are deep copies, so house changes never touch the shared defs; the
        // other bags start empty, and pop_budget starts at base 1.0 and per_house 1.0.
        var outd = new GdDict { { "units", units.Duplicate(true) }, { "buildings", buildings.Duplicate(true) }, { ait.akl.BS(), new GdDict() }, { "ruins", new GdDict() }, { "pop_budget", new GdDict { { "base", 1.0 }, { "per_house", 1.0 } } }, { "keep", new GdDict() }, { "tech_rates", new GdDict() }, { ait.akl.Bs(), new GdDict() } };
        // One rate of 1.0 per resource; produces_ effects multiply into it.
        var rates = outd[ait.akl.BS()].D();
        foreach (string key in resource_keys) rates[key] = 1.0;
        var house = houses.GetDict(houseKey);
        // Other houses' own content is cut.
        foreach (var sec in new[] { "units", "buildings" })
        {
            var section = outd[sec].D();
            // Defs without own_house are kept for all houses; those owned by another house are
            // erased before versions are folded in, so replacements cannot resolve to them.
            foreach (object k in section.Keys())
            {
                if (!section[k].D().Has("own_house")) continue;
                if (section[k].D().GetS("own_house", "") != houseKey) section.Erase(k);
            }
        }
        // Versions and replacements are applied before house effects, so the effects scale the
        // house's own versions.
        apply_house_versions(outd, houseKey, techs);
        foreach (object e in house.GetArr("house_effects"))
        {
            var fold = e.D();
            var fstat = fold.GetS("stat", "");
            double fv = fold.GetF("value", 1.0);
            double fa = fold.GetF("add", 0);
            // The resource name follows the nine-letter prefix; produces_wood with value 1.2 sets
            // the wood rate to 1.2, and add is ignored here.
            if (fstat.StartsWith("produces_", StringComparison.Ordinal))
            { string res = fstat.Substring(9); rates[res] = rates.GetF(res, 1) * fv; continue; }
            // An effect on a bag of multipliers (pop_budget, keep, tech_rates) multiplies first and
            // then adds. For example, base 1.0 with value 1.5 and add 2 gives 3.5.
            if (fold.GetS("target", "") is "pop_budget" or "keep" or "tech_rates") { GdDict pb = outd[fold.GetS("target", "")].D(); pb[fstat] = pb.GetF(fstat, 1) * fv + fa; continue; }
            // Each effect scales every unit and building its target matches unless except_tags
            // excludes it; effects apply in list order and compound, so two 1.1 effects on the
            // same stat give 1.21.
            foreach (var sec in new[] { "units", "buildings" })
            {
                GdDict secd = outd[sec].D();
                foreach (var kv in secd)
                {
                    GdDict def = kv.Value.D();
                    if (!MatchTarget(fold.GetS("target", ""), kv.Key.S(), def)) continue;
                    if (MatchExcept(fold, def)) continue;
                    _apply_stat(def, fstat, fv, fa);
                }
            }
        }
        return outd;
    }

    /// <summary>
    /// Filled from optional files; each stays empty when its file's root is not an object.
    /// </summary>
    public GdDict mapgen = new GdDict();
    public GdDict ai_difficulty = new GdDict();
    public GdDict world_events = new GdDict();

    /// <summary>
    /// Works on a player table from build_player_defs. It folds each def's house version, wires
    /// this house's replacements into the table, then adds its new units and techs to the buildings
    /// that unlock them.
    /// </summary>
    public static void apply_house_versions(GdDict outd, string houseKey, GdDict techDefs = null)
    {
        foreach (string sec in new[] { "units", "buildings" })
        {
            var section = outd[sec].D();
            foreach (var kv in section)
            {
                var def = kv.Value.D();
                if (!def.Has("house_versions")) continue;
                // house_versions is removed from every def, even when it has no entry for this
                // house; entries overwrite whole fields with deep copies.
                var hv = def["house_versions"].D().GetDict(houseKey);
                def.Erase("house_versions");
                foreach (var plank in hv) def[plank.Key] = Variant.DeepCopy(plank.Value);
            }
        }
        var buildings = outd["buildings"].D();
        foreach (string section in new[] { "units", "buildings" })
        {
            var content = outd[section].D();
            foreach (object key in content.Keys())
            {
                var def = content[key].D();
                string to = def.GetS("replaces", "");
                // Only this house's defs that name an existing key in the same section replace
                // anything.
                if (to == "" || def.GetS("own_house", "") != houseKey) continue;
                if (!content.Has(to)) continue;
                var into = content[to].D();
                into["replaced_by"] = key;
                // A replaced building can no longer be built. A replaced unit is swapped in each
                // unlock list, or just removed when the replacement is already listed, so no list
                // holds it twice.
                if (section == "buildings") into["build"] = false;
                else
                {
                    foreach (var kv in buildings)
                    {
                        var b = kv.Value.D();
                        if (!b.Has("unlocks_units")) continue;
                        var list = b.GetArr("unlocks_units");
                        int at = list.IndexOf(to);
                        if (at < 0) continue;
                        if (list.Has(key)) list.RemoveAt(at); else list[at] = key;
                    }
                }
            }
        }
        foreach (var kv in outd["units"].D())
        {
            var def = kv.Value.D();
            if (def.GetS("own_house", "") != houseKey || def.GetS("replaces", "") != "") continue;
            // This house's new units that replace nothing are added to the unlock lists of the
            // buildings named in unlocked_by.
            Helper(buildings, def.Get("unlocked_by", null), "unlocks_units", kv.Key.S());
        }
        // Without tech defs, house techs are not added to any building's unlock list.
        if (techDefs == null) return;
        foreach (var kv in techDefs)
        {
            var tech = kv.Value.D();
            if (tech.GetS("own_house", "") != houseKey) continue;
            Helper(buildings, tech.Get("age", null), "unlocks_techs", kv.Key.S());
        }
    }

    private static void Helper(GdDict buildings, object refs, string key, string value)
    {
        // refs may be a list or a single non-empty key; non-string entries and unknown building
        // ids are skipped, and the value is added once.
        GdArray list = refs as GdArray ?? (refs is string s && s != "" ? GdArray.Of(s) : GdArray.Empty);
        foreach (object str in list)
        {
            if (!(str is string id) || !buildings.Has(id)) continue;
            var b = buildings[id].D();
            if (!b.Has(key)) b[key] = new GdArray();
            var n = b.GetArr(key);
            if (!n.Has(value)) n.Add(value);
        }
    }

    public string house_swap(string houseKey, string key)
    {
        // Reads the shared defs, checking units before buildings; the first def this house uses to
        // replace key wins, and without one the key comes back unchanged.
        if (key == "" || houseKey == "") return key;
        foreach (GdDict sec in new[] { units, buildings })
            foreach (var kv in sec)
            {
                var def = kv.Value.D();
                if (def.GetS("replaces", "") == key && def.GetS("own_house", "") == houseKey) return kv.Key.S();
            }
        return key;
    }

    private static bool MatchExcept(GdDict effect, GdDict def)
    {
        foreach (object tag in effect.GetArr("except_tags")) if (def.GetArr("tags").Has(tag)) return true;
        return false;
    }

    private static bool MatchTarget(string kind, string reside, GdDict def)
    {
        // Targets are any, tag:<tag> or key:<def key>; any other string, including an empty
        // target, matches nothing.
        if (kind == "any") return true;
        else if (kind.StartsWith("tag:", StringComparison.Ordinal)) return def.GetArr("tags").Has(kind.Substring(4));
        else if (kind.StartsWith("key:", StringComparison.Ordinal)) return kind.Substring(4) == reside;
        else return false;
    }

    public static void _apply_stat(GdDict def, string stat, double mult, double add = 0)
    {
        // Named stats are multiplied and then added to: morale is rounded, and every damage type
        // is rounded to an integer, so pierce 10 with 1.5 and add 1 becomes 16.
        switch (stat)
        {
            case "morale":
                def["morale"] = GdMath.Round(Variant.Float(def["morale"]) * mult + add);
                return;
            case "stower_bonus":
                def["stower_bonus"] = def.GetF("stower_bonus", 0) * mult + add;
                return;
            case "build_time":
                def["build_time"] = def.GetF("build_time", 0) * mult + add;
                return;
            case "damage":
                {
                    var dmg = def["damage"].D();
                    foreach (object type in dmg.Keys()) dmg[type] = GdMath.RoundI(Variant.Float(dmg[type]) * mult + add);
                    return;
                }
            case "garrison_cap":
                if (def.Has("battle"))
                {
                    var b = def["battle"].D();
                    b["garrison_cap"] = Variant.Float(b["garrison_cap"]) * mult + add;
                }
                return;
            case "range":
                if (def.Has("battle"))
                {
                    var b = def["battle"].D();
                    b["range"] = Variant.Float(b["range"]) * mult + add;
                }
                return;
        }
        // bonus: multipliers start from at least 1 and ignore add: a stored 0.5 with 2 gives 2.
        // Other numeric top-level stats get the plain multiply-and-add, and non-numeric or absent
        // ones are left alone.
        if (stat.StartsWith("bonus:", StringComparison.Ordinal))
        {
            if (def.Has("battle"))
            {
                string vs = stat.Substring(6);
                if (!def.Has("liveliness")) def["liveliness"] = new GdDict();
                var bonus = def["liveliness"].D();
                bonus[vs] = GdMath.Maxf(bonus.GetF(vs, 1), 1) * mult;
            }
        }
        else if (stat.StartsWith("type:", StringComparison.Ordinal))
        {
            // type: scales one damage type only, rounds it and ignores add; a def without that
            // type is unchanged.
            string type = stat.Substring(5);
            var dmg = def["damage"].D();
            if (dmg.Has(type)) dmg[type] = GdMath.RoundI(Variant.Float(dmg[type]) * mult);
        }
        else if (def.Has(stat) && (def[stat] is double || def[stat] is long))
            def[stat] = Variant.Float(def[stat]) * mult + add;
    }

    /// <summary>
    /// Every file here is required, and this order is the hash order in load_with.
    /// </summary>
    public static readonly string[] DATA_FILES = new[] { "rules.json", "resources.json", "units.json", "buildings.json", "ages.json", "houses.json", "winter.json", "technologies.json", "map_generator.json", "ai_difficulty.json", "world_events.json", "heroes.json" };
    private static readonly string[] fathers = new[] { "landscape", "goods_and_ore", "annotation", "interaction" };

    public GdDict rules = new GdDict();
    public GdDict resources = new GdDict();
    public List<string> resource_keys = new();
    public GdDict nodes = new GdDict();
    public GdDict goods = new GdDict();
    public GdDict techs = new GdDict();
    public GdDict units = new GdDict();
    public GdDict buildings = new GdDict();
    public GdArray ages = new GdArray();
    public GdDict houses = new GdDict();
    public GdDict heroes = new GdDict();
    public GdDict winter = new GdDict();
    public GdDict maps = new GdDict();

    /// <summary>
    /// Materialized map variants, keyed by base id plus layout and resource
    /// signature.
    /// </summary>
    private readonly Dictionary<string, GdDict> variants = new();

    /// <summary>
    /// Without resource settings, a fixed map returns its base dict; with them, a variant is cached
    /// under id:signature. Any other id goes to the generator: an id it cannot parse gives an empty
    /// dict. A generated map is cached under id, layout key and signature.
    /// </summary>
    public GdDict map_def(string mapId, int players = 2, GdArray roster = null, GdDict mapRes = null)
    {
        if (roster == null) roster = new GdArray();
        if (mapRes == null) mapRes = new GdDict();
        string sig = !mapRes.IsEmpty ? MapResources.signature(mapRes, this) : "";
        if (maps.Has(mapId))
        {
            if (sig == "") return maps[mapId].D();
            string pin = mapId + ":" + sig;
            if (!variants.ContainsKey(pin))
            {
                // This is a shallow copy: only the resource setting, under the key MapData reads it
                // by, is replaced, and every other field is shared with the base map.
                var variant = maps[mapId].D().Duplicate(false);
                variant[ait.akl.bg()] = MapResources.compact(mapRes, this);
                variants[pin] = variant;
            }
            return variants[pin];
        }
        if (MapGenerator.ParseId(this, mapId).IsEmpty) return new GdDict();
        // The roster decides teams only when its size equals players: players 2 with three roster
        // entries falls back to the default teams.
        var teams = (roster.Count == players && players > 0) ? MapGenerator.TeamsOf(roster) : MapGenerator.DefaultTeams(players);
        string key = mapId + ":" + MapGenerator.LayoutKey(teams);
        if (sig != "") key += ":" + sig;
        if (!variants.ContainsKey(key))
            variants[key] = MapGenerator.GenerateId(this, mapId, players, roster, sig != "" ? MapResources.compact(mapRes, this) : new GdDict());
        return variants[key];
    }

    /// <summary>Drop generated variants of one base map (its resource editor changed).</summary>
    public void forget_map_variants(string mapId)
    {
        // Removes every cached key starting with the id and a colon, so fixed and generated
        // variants both go; the keys are copied first because a Dictionary cannot be modified
        // while it is being enumerated.
        foreach (string key in variants.Keys.Where(k => k.StartsWith(mapId + ":", StringComparison.Ordinal)).ToList()) variants.Remove(key);
    }

    /// <summary>Whether map_def can produce anything for this request.</summary>
    public bool has_map(string mapId, int players = 2, GdArray roster = null, GdDict mapRes = null) => !map_def(mapId, players, roster, mapRes).IsEmpty;
}
