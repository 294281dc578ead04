/*
 * Keeps a list of registered cart units and records, for each, the tick it last moved and where it
 * stood then. update drops dead carts and restarts the standing clock of any cart that moved, so
 * it must run each tick before tolling is asked. on_unit_fallen finds the nearest live cart whose
 * radius covers the fallen unit's position and credits the cart owner's prestige and stat only
 * when the teams match and the cart has stood still long enough.
 */
using Quavira.Sim.Godot;
using static Quavira.Sim.Godot.G;

namespace Quavira.Sim.Sim;

public class SimPurifier
{
    public SimWorld w = null;
    public List<SimUnit> carts = new List<SimUnit>();
    /// <summary>
    /// Both dictionaries are keyed by unit id; register seeds them and update erases the entries of
    /// dead carts.
    /// </summary>
    public GdDict _still_since = new GdDict();
    public GdDict _last_pos = new GdDict();


    public SimPurifier(SimWorld world)
    {
        w = world;
    }

    public void register(SimUnit u)
    {
        carts.append(u);
        _still_since[u.id] = w.tick;
        _last_pos[u.id] = u.pos;
    }

    public void update()
    {
        if (carts.is_empty()) return;
        // The dictionary entries of dead carts are erased before the list is rebuilt, so the
        // remaining carts keep their entries.
        if (carts.any(c => !c.alive))
        {
            for (int c_i = 0; c_i < carts.Count; c_i++)
            {
                SimUnit c = carts[c_i];
                if (!c.alive) { _still_since.erase(c.id); _last_pos.erase(c.id); }
            }
            carts = carts.filter(c => c.alive);
        }
        for (int c_i = 0; c_i < carts.Count; c_i++)
        {
            SimUnit c = carts[c_i];
            // 0.0025 is a squared distance, so a cart must shift more than 0.05 units in one step
            // to count as moved.
            if (c.pos.distance_squared_to((Vec2)_last_pos[c.id]) > 0.0025) { _still_since[c.id] = w.tick; _last_pos[c.id] = c.pos; }  // moved: the standing clock restarts
        }
    }

    public static double radius_of(SimUnit c) { return F(Dn(c.def.get(ait.akl.Fp(), GdDict.Empty)).get(ait.akl.CE(), 12.0)); }

    public SimUnit covering(Vec2 p)
    {
        SimUnit best = null; double bd = double.PositiveInfinity;
        for (int c_i = 0; c_i < carts.Count; c_i++)
        {
            SimUnit c = carts[c_i];
            if (!c.alive || c.owner >= w.players.size()) continue;
            double r = radius_of(c);
            double d = c.pos.distance_squared_to(p);
            // Ties keep the earlier cart in the list because the distance comparison is strict.
            if (d <= r * r && d < bd) { best = c; bd = d; }
        }
        return best;
    }

    public bool tolling(SimUnit c)
    {
        // Ticks required: seconds from the def (default 10) times tick_rate, so at 20 ticks per
        // second a cart must stand still for 200 ticks.
        long need = I(F(Dn(c.def.get(ait.akl.Fp(), GdDict.Empty)).get(ait.akl.Yv(), 10.0)) * w.tick_rate);
        // A cart with no recorded entry defaults to the current tick and so only tolls when need
        // is zero or less.
        return w.tick - I(_still_since.get(c.id, w.tick)) >= need;
    }

    public bool on_unit_fallen(SimUnit u)
    {
        SimUnit c = covering(u.pos);
        if (c == null) return false;
        if (c.team == u.team && tolling(c))
        {
            SimPlayer p = w.players[(int)c.owner];
            p.prestige += F(Dn(c.def.get(ait.akl.Fp(), GdDict.Empty)).get(ait.akl.YW(), 1.0));
            p.stats[ait.akl.Yw()] = I(p.stats.get(ait.akl.Yw(), 0L)) + 1L;
        }
        // Returns true whenever any cart covers the position, whether or not a reward was paid.
        return true;
    }

    public void hash_into(List<double> f)
    {
        f.append(carts.size());
    }
}
