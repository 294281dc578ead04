/*
 * Simulates snow cover on the navigation grid as a depth of 0..3 per cell. The constructor builds
 * a fixed per-cell factor map from the match seed and the map's features. update runs every tick:
 * it steps a seeded cycle of snowing phases, raises level while snow falls, and refreshes a band
 * of rows on each call. _refresh combines base_depth with drift beside buildings, heat from fire
 * arrows and houses, and caps left by trampling and clearing, then passes each depth change to
 * w.nav.set_snow. Only cells whose depth differs from base_depth are broadcast, in packed form.
 * Level, front and seed go out in a separate state message. Clearing units are driven through
 * order_clear, update_clearer and drop.
 */
using System;
using System.Collections.Generic;
using Quavira.Sim.Godot;
using Quavira.Sim.Shared;

namespace Quavira.Sim.Sim;

public class SimSnow
{
    /// <summary>
    /// Fixed-point scale shared by front_q and by a row's position in base_depth: 0 is the first
    /// row's edge and 4096 the far edge of the last row.
    /// </summary>
    public const long FRONT_Q = 4096L;

    /// <summary>
    /// Value in ov for a cell whose depth equals base_depth; the same 255 marks an uncapped cell in
    /// cap.
    /// </summary>
    public const long NONE = 255L;

    /// <summary>
    /// Upper bound for level; with a factor of 1000, each 1000 of level adds one depth stage in
    /// base_depth.
    /// </summary>
    public const long MAX_LEVEL = 6000L;

    public SimWorld w = null;

    public bool enabled = false;

    public GdDict cfg = new GdDict();

    public string hardness = ait.akl.Fv();

    public GdDict hard = new GdDict();

    /// <summary>
    /// Per-cell factor from factors, around 1000; water and rock cells hold 0, and base_depth
    /// returns 0 for them.
    /// </summary>
    public List<int> fac = new List<int>();

    /// <summary>
    /// Current depth per cell, 0..3, indexed z * _w + x like every per-cell list here.
    /// </summary>
    public List<byte> depth = new List<byte>();

    /// <summary>
    /// Per-cell ceiling set by trampling or clearing, or 255 when there is none; _refill raises it
    /// step by step.
    /// </summary>
    public List<byte> cap = new List<byte>();

    /// <summary>
    /// Depth when it differs from base_depth, otherwise NONE; only changes to this list are
    /// broadcast.
    /// </summary>
    public List<byte> ov = new List<byte>();

    /// <summary>
    /// Cells that carry a cap, walked by _refill.
    /// </summary>
    public GdDict low = new GdDict();

    /// <summary>
    /// Trample counts per cell, shared by all units and cleared when a snowing phase starts.
    /// </summary>
    public GdDict steps = new GdDict();

    /// <summary>
    /// Clearing counts per cell, shared by every clearer working on that cell.
    /// </summary>
    public GdDict progress = new GdDict();

    /// <summary>
    /// Cell index mapped to the highest depth heat allows there: 0 near fire-arrow warmth, 1 near
    /// heating buildings; _heat rebuilds it.
    /// </summary>
    public GdDict hot = new GdDict();

    /// <summary>
    /// Cache of house_r results by building type key.
    /// </summary>
    public GdDict _house = new GdDict();

    /// <summary>
    /// Unit id mapped to the array of cells that unit was ordered to clear.
    /// </summary>
    public GdDict jobs = new GdDict();

    /// <summary>
    /// Unit id mapped to the cell that unit is working on.
    /// </summary>
    public GdDict target = new GdDict();

    public long level = 0L;

    /// <summary>
    /// Starts far below 0, so base_depth leaves every row bare until _fall reads a front.
    /// </summary>
    public long front_q = 0L - 1000000L;

    public long season_q = 0L;

    public bool snowing = false;

    public bool storm = false;

    /// <summary>
    /// Counts toggles after the first and seeds _phase_len, so each phase gets its own length.
    /// </summary>
    public long phase = 0L;

    /// <summary>
    /// Tick of the next phase toggle; it is negative until the first _fall, which then starts
    /// snowing.
    /// </summary>
    public long next_toggle = (0L - 1L);

    public long max_stage = 3L;

    public long noise_seed = 0L;

    /// <summary>
    /// First row of the next band swept by _fall.
    /// </summary>
    public long row = 0L;

    public long cleared = 0L;

    public long trampled = 0L;

    /// <summary>
    /// Weighted checksum of depth, kept by _set_depth and read by hash_into.
    /// </summary>
    public long _sum = 0L;

    public long _w = 0L;

    public long _h = 0L;

    public long _every = 5L;

    public long _rows = 6L;

    public long _event = 20L;

    public long _soft = 819L;

    public long _drift = 1L;

    public long _tr_ticks = 5L;

    public long _tr_steps = 12L;

    public long _tr_min = 1L;

    public long _clear = 25L;

    /// <summary>
    /// Snowing ticks since the last _refill.
    /// </summary>
    public long _refill_acc = 0L;

    public GdArray _malus = new GdArray();

    public GdArray _wmult = new GdArray();

    public double _chorus = 0.5;

    /// <summary>
    /// Speed tables indexed weight * 4 + depth; _cmult serves owner 254.
    /// </summary>
    public List<double> _mult = new List<double>();

    public List<double> _cmult = new List<double>();

    public long _snow_ticks = 0L;

    /// <summary>
    /// The _sent_ fields hold the values last sent in a state message; their starting values force
    /// a send on the first _fall.
    /// </summary>
    public long _sent_l = 0L - 1L;

    public long _sent_q = 0L - 1000000L;

    public bool _sent_on = false;

    public bool _sent_st = false;

    public long _sent_m = 0L - 1L;

    /// <summary>
    /// Cells whose ov changed since the last broadcast.
    /// </summary>
    public GdDict _changed = new GdDict();

    /// <summary>
    /// Cells to refresh at the next update that runs past the _every check.
    /// </summary>
    public GdDict _dirty = new GdDict();

    public SimSnow(SimWorld world, GdDict p_cfg)
    {
        w = world;
        cfg = p_cfg;
        // Stays disabled, with every per-cell list empty, when cfg is empty or the world hardness
        // equals this key; update, depth_at, house_r, resync_msgs and hash_into then return early.
        if (cfg.is_empty() || w.winter_hardness == ait.akl.on()) return;
        enabled = true;
        _w = w.nav.w;
        _h = w.nav.h;
        _every = G.maxi(G.I(cfg.get(ait.akl.ud(), 5L)), 1L);
        _rows = G.maxi(G.I(cfg.get(ait.akl.zy(), 6L)), 1L);
        _event = G.maxi(G.I(cfg.get(ait.akl.zZ(), 20L)), 1L);
        // A fraction turned into FRONT_Q units: the default 0.2 gives 819.
        _soft = G.maxi(G.I(G.F(cfg.get(ait.akl.uE(), 0.2)) * 4096.0), 1L);
        _drift = G.I(cfg.get(ait.akl.zz(), 1L));
        _tr_ticks = G.maxi(G.I(cfg.get(ait.akl.aAA(), 5L)), 1L);
        _tr_steps = G.maxi(G.I(cfg.get(ait.akl.aAa(), 12L)), 1L);
        _tr_min = G.clampi(G.I(cfg.get(ait.akl.aAB(), 1L)), 0L, 3L);
        // Duration scaled by tick_rate into clearing calls; with 2.5 and a rate of 20 it takes 50
        // calls to clear one stage.
        _clear = G.maxi(G.I(G.F(cfg.get(ait.akl.aAb(), 2.5)) * w.tick_rate), 1L);
        _malus = G.A(cfg.get(ait.akl.yl(), new GdArray() { 0.0, 0.05, 0.125, 0.2 }));
        GdDict mul = G.D(cfg.get(ait.akl.aAC(), new GdDict()));
        _wmult = new GdArray() { G.F(mul.get(ait.akl.Hv(), 1.0)), G.F(mul.get(ait.akl.ul(), 1.0)), G.F(mul.get(ait.akl.pR(), 1.0)) };
        _chorus = G.F(cfg.get(ait.akl.aAc(), 0.5));
        // Keeps the 20 bits hash16 uses, so factors and _phase_len see the same seed.
        noise_seed = w.match_seed & 1048575L;
        fac = factors(w.map, noise_seed, cfg);
        long n = _w * _h;
        depth.resize(n);
        cap.resize(n);
        for (int k = 0; k < cap.Count; k++) cap[(int)(k)] = unchecked((byte)(255L));
        ov.resize(n);
        for (int i = 0; i < ov.Count; i++) ov[(int)(i)] = unchecked((byte)(255L));
        _mult.resize(12L);
        _cmult.resize(12L);
        List<float> mm = new List<float>();
        List<float> cv = new List<float>();
        // Builds 3 weight rows of 4 depths. With a malus of 0.2 at depth 3, a weight multiplier of
        // 1 and a chorus of 0.5, _mult is 0.8 and _cmult 0.9, and nav receives 1.25 and about
        // 1.11. A missing malus entry counts as 0, which gives 1.0.
        for (long t = 0L; t < 3L; t++)
        {
            for (long ti = 0L; ti < 4L; ti++)
            {
                double m = ti < _malus.Count ? G.F(_malus[(int)(ti)]) : 0.0;
                _mult[(int)(t * 4L + ti)] = 1.0 - m * G.F(_wmult[(int)(t)]);
                _cmult[(int)(t * 4L + ti)] = 1.0 - m * G.F(_wmult[(int)(t)]) * _chorus;
                mm.append((float)(1.0 / _mult[(int)(t * 4L + ti)]));
                cv.append((float)(1.0 / _cmult[(int)(t * 4L + ti)]));
            }
        }
        w.nav.enable_snow(mm, cv);
        // _fall and _phase_len read hard, so this must run before the first update.
        set_hardness(w.winter_hardness);
    }

    /// <summary>
    /// An unknown key falls back to the configured default hardness; max_stage defaults to 3 and is
    /// clamped to 0..3.
    /// </summary>
    public void set_hardness(string key)
    {
        GdDict table = G.D(cfg.get(ait.akl.aAD(), new GdDict()));
        hardness = table.has(key) ? key : G.S(cfg.get(ait.akl.aAd(), ait.akl.Fv()));
        hard = G.D(table.get(hardness, new GdDict()));
        max_stage = G.clampi(G.I(hard.get(ait.akl.cj(), 3L)), 0L, 3L);
    }

    /// <summary>
    /// Mixes a 20-bit seed and two 16-bit coordinates with multiply and xor-shift steps inside 24
    /// bits, and returns the low 16 bits, 0..65535. It is pure integer arithmetic, so the same
    /// inputs always give the same value.
    /// </summary>
    public static long hash16(long s, long x, long z)
    {
        long h = ((s & 1048575L) * 73856093L + (x & 65535L) * 19349663L + (z & 65535L) * 83492791L) & 16777215L;
        h = (h ^ (h >> 13)) * 1274126177L & 16777215L;
        h ^= h >> 16;
        return h & 65535L;
    }

    public static List<int> factors(MapData map, long s, GdDict c)
    {
        long w = map.width;
        long h = map.height;
        List<int> f = new List<int>();
        f.resize(w * h);
        long amp = G.I(c.get(ait.akl.Cq(), 350L));
        long g = G.maxi(G.I(c.get(ait.akl.aAE(), 6L)), 1L);
        // The extra columns and rows keep cx + 1 and cz + 1 inside the coarse grid for the last
        // cells.
        long gw = w / g + 2L;
        long gh = h / g + 2L;
        List<int> coarse = new List<int>();
        coarse.resize(gw * gh);
        for (long gz = 0L; gz < gh; gz++)
        {
            for (long gx = 0L; gx < gw; gx++)
            {
                // Maps the hash onto -amp..amp: 0 gives -350 and 65535 gives 350 with the default
                // amp.
                coarse[(int)(gz * gw + gx)] = (int)(hash16(s, gx, gz) * 2L * amp / 65535L - amp);
            }
        }
        for (long z = 0L; z < h; z++)
        {
            long cz = z / g;
            long uz = z % g;
            for (long x = 0L; x < w; x++)
            {
                long cx = x / g;
                long ux = x % g;
                // Bilinear blend of four coarse corners. With g 6 and x 8, cx is 1 and ux 2, so
                // the left corner weighs 4 and the right 2; the z pass then divides by g*g, which
                // leaves a factor of 1000 ± amp.
                long a = coarse[(int)(cz * gw + cx)] * (g - ux) + coarse[(int)(cz * gw + cx + 1L)] * ux;
                long b = coarse[(int)((cz + 1L) * gw + cx)] * (g - ux) + coarse[(int)((cz + 1L) * gw + cx + 1L)] * ux;
                f[(int)(z * w + x)] = (int)(1000L + ((a * (g - uz) + b * uz) / (g * g)));
            }
        }
        // Per-mille scale for cells within buf of the matching nodes; the default 500 halves their
        // factor.
        long ridges = G.I(G.F(c.get(ait.akl.aAe(), 0.5)) * 1000.0);
        long buf = G.I(c.get(ait.akl.aAF(), 1L));
        List<bool> near = new List<bool>();
        near.resize(w * h);
        foreach (GdDict n in map.nodes)
        {
            if (!ait.akl.Ch().Equals(G.S(n.get(ait.akl.Bh(), ait.akl.f())))) continue;
            Vec2i p = (Vec2i)n[ait.akl.bM()];
            for (long dz = 0L - buf; dz < buf + 1L; dz++)
            {
                for (long dx = 0L - buf; dx < buf + 1L; dx++)
                {
                    long x = p.x + dx;
                    long z = p.y + dz;
                    if (x >= 0L && z >= 0L && x < w && z < h) near[(int)(z * w + x)] = true;
                }
            }
        }
        for (long i = 0L; i < w * h; i++)
        {
            if (near[(int)(i)]) f[(int)(i)] = (int)(f[(int)(i)] * ridges / 1000L);
            // A floor of 1 keeps every land cell able to gather snow; water and rocks are zeroed
            // after this.
            f[(int)(i)] = (int)G.maxi(f[(int)(i)], 1L);
        }
        foreach (object k in map.water.keys()) { Vec2i p = (Vec2i)k; if (map.in_bounds(p)) f[(int)(p.y * w + p.x)] = 0; }
        foreach (object k in map.rocks.keys()) { Vec2i p = (Vec2i)k; if (map.in_bounds(p)) f[(int)(p.y * w + p.x)] = 0; }
        return f;
    }

    /// <summary>
    /// Depends only on its arguments. Example: h 100, z 10 gives row 430; fq 1249 and soft 819
    /// limit depth to 1 + 3 = 4; lvl 2500 with f 1000 gives 2, so d is 2, and 3 in a storm.
    /// </summary>
    public static long base_depth(long f, long z, long h, long lvl, long fq, long maxs, long soft, bool st)
    {
        if (f <= 0L || lvl <= 0L) return 0L;
        long row = ((z * 2L + 1L) * FRONT_Q / (2L * h));
        if (row > fq) return 0L;
        long d = G.mini(lvl * f / 1000000L, 1L + (fq - row) * 3L / G.maxi(soft, 1L));
        d = G.mini(d, maxs);
        if (st && d > 0L) d += 1L;
        return G.clampi(d, 0L, 3L);
    }

    public void update()
    {
        if (!enabled) return;
        long t = w.tick;
        // Trampling runs on its own period, before the _every check and whether or not snow is
        // falling.
        if (t % _tr_ticks == 0L && level > 0L) _trample();
        if (t % _every != 0L) return;
        w.ice.prepare_curve();
        season_q = w.ice.season_at(t);
        // Outside the season no snow falls and no rows are swept, but dirty cells are still
        // refreshed.
        if (season_q > 0L) _fall(t);
        foreach (object ik in _dirty.keys()) _refresh(G.I(ik));
        _dirty.clear();
        if (!_changed.is_empty())
        {
            w.emit_public(new GdDict() { { ait.akl.cX(), ait.akl.aAf() }, { ait.akl.dC(), _packed(_changed.keys()) } });
            _changed.clear();
        }
    }

    public void _fall(long t)
    {
        front_q = w.ice.front_for(season_q);
        if (next_toggle < 0L || t >= next_toggle)
        {
            // The first call only starts snowing at phase 0; every later toggle flips snowing and
            // advances phase.
            if (next_toggle >= 0L) phase += 1L;
            snowing = next_toggle < 0L || !snowing;
            next_toggle = t + _phase_len(snowing);
            if (snowing) steps.clear();
            w.emit_public(new GdDict() { { ait.akl.cX(), ait.akl.aAG() }, { ait.akl.ib(), snowing }, { ait.akl.eq(), hardness } });
        }
        storm = w.winter.active_verses.has(ait.akl.kB());
        if (snowing)
        {
            _snow_ticks += _every;
            // level reaches 1000 after at_tick(value) snowing ticks: if that is 3000, then 1500
            // ticks give 500.
            level = G.mini((_snow_ticks * 1000L) / G.maxi(w.winter.at_tick(G.F(hard.get(ait.akl.aAg(), 150.0))), 1L), MAX_LEVEL);
            _refill_acc += _every;
            long ev = G.maxi(w.winter.at_tick(G.F(hard.get(ait.akl.aAH(), 80.0))), 1L);
            if (_refill_acc >= ev) { _refill_acc -= ev; _refill(); }
        }
        // Changes to snowing, storm or max_stage are sent at once; level and front changes wait
        // for a tick that is a multiple of _event, which with _every 5 and _event 20 is every 20
        // ticks.
        if (snowing != _sent_on || storm != _sent_st || max_stage != _sent_m ||
            (t % _event == 0L && (level != _sent_l || front_q != _sent_q)))
        {
            _sent_l = level;
            _sent_q = front_q;
            _sent_on = snowing;
            _sent_st = storm;
            _sent_m = max_stage;
            w.emit_public(_state_msg());
        }
        // Heat is rebuilt as each sweep begins, so the sweep that follows refreshes newly heated
        // cells.
        if (row == 0L) _heat();
        // Sweeps _rows rows per call and wraps; with 60 rows and _rows 6 a full pass takes 10
        // calls.
        long end = G.mini(row + _rows, _h);
        for (long i = row * _w; i < end * _w; i++)
        {
            if (fac[(int)(i)] > 0) _refresh(i);
        }
        row = (end < _h) ? end : 0L;
    }

    public GdDict _state_msg()
    {
        return new GdDict()
        {
            { ait.akl.cX(), ait.akl.Fr() }, { ait.akl.Na(), level }, { ait.akl.jX(), front_q },
            { ait.akl.ib(), snowing }, { ait.akl.Nc(), max_stage }, { ait.akl.js(), storm },
            { ait.akl.af(), noise_seed }, { ait.akl.eq(), hardness }
        };
    }

    public long _phase_len(bool on)
    {
        GdArray r = G.A(hard.get(on ? ait.akl.aAI() : ait.akl.aAh(), new GdArray() { 120L, 240L }));
        double lo = G.F(r[0]);
        double hi = G.F(r[1]);
        // Picks a point in [lo, hi]: lo 120, hi 240 and hsh 500 give 180 before at_tick converts
        // it.
        long hsh = hash16(noise_seed, phase, 7L) % 1001L;
        return G.maxi(w.winter.at_tick(lo + (hi - lo) * hsh / 1000.0), 1L);
    }

    /// <summary>
    /// Order matters: drift raises depth, heat then limits it, and cap limits it last. Only a
    /// change to ov, not to depth, is queued for broadcast.
    /// </summary>
    public void _refresh(long i)
    {
        long x = i % _w;
        long z = i / _w;
        long b = base_depth(fac[(int)(i)], z, _h, level, front_q, max_stage, _soft, storm);
        long d = b;
        // Drift needs a free cell next to an occupied one and adds _drift, up to 3.
        if (d > 0L && _drift > 0L && w.nav.occ[(int)(i)] == 0 && _by_building(x, z)) d = G.mini(d + _drift, 3L);
        if (d > 0L && hot.has(i)) d = G.mini(d, G.I(hot[i]));
        if (cap[(int)(i)] != 255ul && cap[(int)(i)] < d) d = cap[(int)(i)];
        if (d != depth[(int)(i)]) _set_depth(i, d);
        long o = d != b ? d : NONE;
        if (o != ov[(int)(i)])
        {
            ov[(int)(i)] = unchecked((byte)(o));
            _changed[i] = true;
        }
    }

    /// <summary>
    /// Checks the four edge neighbours only, skipping those outside the grid.
    /// </summary>
    public bool _by_building(long x, long z)
    {
        return (x > 0L && w.nav.occ[(int)(z * _w + x - 1L)] > 0) ||
               (x + 1L < _w && w.nav.occ[(int)(z * _w + x + 1L)] > 0) ||
               (z > 0L && w.nav.occ[(int)((z - 1L) * _w + x)] > 0) ||
               (z + 1L < _h && w.nav.occ[(int)((z + 1L) * _w + x)] > 0);
    }

    public void _set_depth(long i, long d)
    {
        // Keeps _sum equal to the sum of depth times (i % 9973 + 1); a change at cell 10000 weighs
        // 28.
        _sum += (d - depth[(int)(i)]) * (i % 9973L + 1L);
        depth[(int)(i)] = unchecked((byte)(d));
        w.nav.set_snow(new Vec2i(i % _w, i / _w), d);
    }

    public void _heat()
    {
        GdDict old = hot;
        hot = new GdDict();
        SimFireArrows fa = w.fire_arrows;
        if (fa != null)
        {
            foreach (object wid in fa._warm.keys())
            {
                GdArray sp = G.A(fa._warm[wid]);
                for (int i = 0; i < sp.Count; i++)
                {
                    GdArray s = G.A(sp[i]);
                    _stamp((Vec2)s[0], G.F(s[1]), 0L);
                }
            }
        }
        foreach (var b in w.buildings)
        {
            double r = house_r(b);
            if (r > 0.0) _stamp(b.pos, r + G.maxf(b.rect.size.x, b.rect.size.y) * 0.5, 1L);
        }
        foreach (object ik in old.keys())
        {
            // Cells that lose heat are marked dirty so they regain snow at once, not on the next
            // sweep.
            if (!hot.has(ik)) _dirty[ik] = true;
        }
    }

    public void _stamp(Vec2 pos, double r, long v)
    {
        double cs = w.nav.cs;
        Vec2i lo = w.nav.to_cell(pos - new Vec2(r, r));
        Vec2i hi = w.nav.to_cell(pos + new Vec2(r, r));
        for (long z = lo.y; z < hi.y + 1L; z++)
        {
            for (long x = lo.x; x < hi.x + 1L; x++)
            {
                if (new Vec2((x + 0.5) * cs, (z + 0.5) * cs).distance_to(pos) > r) continue;
                long key = z * _w + x;
                // Keeps the lower value, so fire warmth (0) wins over a house (1) on shared cells.
                hot[key] = G.mini(G.I(hot.get(key, v)), v);
            }
        }
    }

    public double house_r(SimBuilding b)
    {
        // Checked before the cache, so dead or unbuilt buildings give 0 without touching it.
        if (!enabled || !b.alive || !b.built) return 0.0;
        if (_house.has(b.type_key)) return G.F(_house[b.type_key]);
        GdDict overd = G.D(cfg.get(ait.akl.qx(), new GdDict()));
        double r = 0.0;
        // Priority: the definition's own radius, then a per-type override, then, unless the type
        // is excluded, a default radius that drops to 0 when any definition tag matches a listed
        // tag.
        if (b.def.has(ait.akl.aAi())) r = G.F(b.def[ait.akl.aAi()]);
        else if (G.D(overd.get(ait.akl.ko(), GdDict.Empty)).has(b.type_key)) r = G.F(G.D(overd[ait.akl.ko()])[b.type_key]);
        else if (!G.A(overd.get(ait.akl.aAJ(), GdArray.Empty)).has(b.type_key))
        {
            r = G.F(overd.get(ait.akl.Um(), 0.0));
            GdArray tags = G.A(overd.get(ait.akl.aAj(), new GdArray()));
            for (int i = 0; i < tags.Count; i++)
            {
                if (G.A(b.def.get(ait.akl.Bc(), GdArray.Empty)).has(tags[i])) { r = 0.0; break; }
            }
        }
        _house[b.type_key] = r;
        return r;
    }

    public void _refill()
    {
        foreach (object ik in low.keys())
        {
            long i = G.I(ik);
            // Raises a cap by one stage per call: 1 becomes 2, and 2 becomes 3, which removes the
            // cap and drops the cell from low.
            long cp = (long) cap[(int)(i)] + 1;
            if (cp >= 3L) { cap[(int)(i)] = unchecked((byte)(255L)); low.erase(i); }
            else cap[(int)(i)] = unchecked((byte)(cp));
            _dirty[i] = true;
        }
    }

    public void _trample()
    {
        for (int ti = 0; ti < w.units.Count; ti++)
        {
            SimUnit u = w.units[ti];
            // Only live ground units that are free to move and have moved since the last tick add
            // steps.
            if (!u.alive || u.is_air || u.garrison_id != 0L || u.shelter_id != 0L || u.pos == u.prev_pos) continue;
            Vec2i c = w.nav.to_cell(u.pos);
            long key = c.y * _w + c.x;
            // Cells at or below _tr_min do not count steps, so trampling never lowers a cell below
            // that depth.
            if (depth[(int)(key)] <= _tr_min) continue;
            long n = G.I(steps.get(key, 0L)) + 1L;
            // The cell drops a stage after _tr_steps counted steps; with 12 steps every 5 ticks, a
            // single walker needs 60 ticks.
            if (n < _tr_steps)
            {
                steps[key] = n;
                continue;
            }
            steps.erase(key);
            _lower(key, depth[(int)(key)] - 1L);
            trampled += 1;
        }
    }

    public void _lower(long i, long to)
    {
        // The cap is registered in low so _refill can restore snow later; the refresh applies it
        // at once.
        cap[(int)(i)] = unchecked((byte)(G.clampi(to, 0L, 3L)));
        low[i] = true;
        _refresh(i);
    }

    public GdArray _packed(GdArray ids)
    {
        GdArray pk = new GdArray();
        for (int pi = 0; pi < ids.Count; pi++)
        {
            long i = G.I(ids[pi]);
            // Packs index * 8 plus the override, or 4 for NONE: cell 100 with override 2 gives
            // 802, and reverting gives 804.
            pk.append(i * 8L + (long)((ov[(int)(i)] == 255ul) ? 4ul : ov[(int)(i)]));
        }
        return pk;
    }

    public double speed_mult(SimUnit u, long d)
    {
        // Index must stay below 12, so weight_of must return 0..2 and d must be 0..3.
        long ri = w.ice.weight_of(u) * 4L + d;
        return (u.owner == 254L) ? _cmult[(int)(ri)] : _mult[(int)(ri)];
    }

    public long depth_at(Vec2i c) { return (!enabled || !w.nav.in_bounds(c)) ? 0L : depth[(int)(c.y * _w + c.x)]; }

    public void order_clear(SimUnit u, GdArray cells)
    {
        w.ai.reset_order(u);
        // Order 13 marks a clearer; _pick treats only units holding it as owning a target.
        u.order = 13L;
        jobs[u.id] = cells;
    }

    public void drop(SimUnit u)
    {
        jobs.erase(u.id);
        target.erase(u.id);
    }

    public void update_clearer(SimUnit u, double interact)
    {
        GdArray cells = G.A(jobs.get(u.id, new GdArray()));
        long t = G.I(target.get(u.id, 0L - 1L));
        // Picks a new target when there is none or the current one is already bare; when none is
        // left, the job ends with order 0.
        if (t < 0L || depth[(int)(t)] == 0)
        {
            t = _pick(u, cells);
            if (t < 0L)
            {
                drop(u);
                u.order = 0L;
                return;
            }
            target[u.id] = t;
        }
        Vec2 tc = w.nav.cell_center(new Vec2i(t % _w, t / _w));
        double need = interact + w.nav.cs * 0.5;
        if (u.pos.distance_to(tc) > need)
        {
            u.activity = 1L;
            // When follow returns true while the unit is still beyond reach, the cell is dropped
            // from the list and a new one is picked on the next call.
            if (w.ai.follow(u, tc) && u.pos.distance_to(tc) > need + 1.0)
            {
                cells.erase(t);
                target.erase(u.id);
            }
        }
        else
        {
            if (u.pos.distance_squared_to(tc) > 0.0001) u.facing = DetMath.angle(tc - u.pos);
            u.activity = 3L;
            // Progress is kept per cell, so several clearers on one cell add to the same count.
            long p = G.I(progress.get(t, 0L)) + 1L;
            if (p < _clear)
            {
                progress[t] = p;
            }
            else
            {
                progress.erase(t);
                _lower(t, depth[(int)(t)] - 1L);
                cleared += 1;
                w.emit_public(new GdDict() { { ait.akl.cX(), ait.akl.aAK() }, { ait.akl.F(), u.id }, { ait.akl.dC(), t } });
                // While snow remains, the unit stays on the same cell for the next stage.
                if (depth[(int)(t)] == 0) target.erase(u.id);
            }
        }
    }

    /// <summary>
    /// Returns the first bare-free, unoccupied cell that no other live clearer targets; failing
    /// that, the first eligible cell even if taken, or -1.
    /// </summary>
    public long _pick(SimUnit u, GdArray cells)
    {
        long fallback = 0L - 1L;
        for (int ci = 0; ci < cells.Count; ci++)
        {
            long c = G.I(cells[ci]);
            if (depth[(int)(c)] == 0 || w.nav.occ[(int)(c)] != 0) continue;
            if (fallback < 0L) fallback = c;
            bool taken = false;
            foreach (object oid in target.keys())
            {
                if (G.I(target[oid]) != c || G.I(oid) == u.id) continue;
                SimUnit o = w.entities.get(G.I(oid), null) as SimUnit;
                if (o != null && o.alive && o.order == 13L) { taken = true; break; }
            }
            if (taken) continue;
            return c;
        }
        return fallback;
    }

    public GdArray resync_msgs()
    {
        if (!enabled) return new GdArray();
        GdArray ids = new GdArray();
        // Sends every overridden cell, plus the state message, with a flag set on the packed list.
        for (long i = 0L; i < ov.Count; i++)
        {
            if (ov[(int)(i)] != 255ul) ids.append(i);
        }
        return new GdArray()
        {
            _state_msg(),
            new GdDict() { { ait.akl.cX(), ait.akl.aAf() }, { ait.akl.dC(), _packed(ids) }, { ait.akl.uN(), true } }
        };
    }

    public void hash_into(List<double> f)
    {
        if (!enabled) return;
        f.append(level);
        // Packs phase and snowing into one value, so phase 3 while snowing gives 7.
        f.append(phase * 2L + (snowing ? 1L : 0L));
        f.append(_sum);
        f.append(low.size());
        f.append(steps.size());
        f.append(cleared);
    }
}
