/*
 * Keeps each entity's steering state in a dictionary. take_input stores a command's heading and
 * two integer axes and sets an expiry tick, and set_ready sets a cooldown end tick. timed_out and
 * cooling test the world tick against those ticks. move_dir turns the heading and axes into a
 * direction, and hash appends the state in a fixed order.
 */
using System.Collections.Generic;
using Quavira.Sim.Godot;
namespace Quavira.Sim.Sim;

public static class SteerCore
{
    public static void take_input(GdDict st, GdDict c, SimWorld w, GdDict cfg)
    {
        st[ait.akl.hy()] = G.F(c[ait.akl.eq()]); st[ait.akl.im()] = G.I(c[ait.akl.bR()]); st[ait.akl.ij()] = G.I(c[ait.akl.mU()]);
        // The expiry is at least one tick ahead. By default it is 2 seconds, so at tick_rate 30 it
        // falls 60 ticks later.
        st[ait.akl.iQ()] = (w.tick + G.maxi(G.I((G.F(cfg.@get(ait.akl.Hf(), 2d)) * w.tick_rate)), (long)1));
    }

    public static bool timed_out(GdDict st, SimWorld w) => w.tick > G.I(st.@get(ait.akl.iQ(), 0));

    public static bool cooling(GdDict st, SimWorld w) => w.tick < G.I(st.@get(ait.akl.ic(), 0));

    public static long set_ready(GdDict st, SimWorld w, GdDict cfg)
    {
        long until = w.tick + G.I((G.F(cfg.@get(ait.akl.iJ(), 8.0)) * w.tick_rate)); st[ait.akl.ic()] = until; return until;
    }

    public static Vec2 move_dir(double h, long v, long s)
    {
        if (v == 0 && s == 0) return Vec2.ZERO;
        // Example: s = 1 with v = 0 keeps the heading, s = -1 with v = 0 reverses it, and s = 0
        // turns it 90 degrees toward the side of v.
        double rel = s > 0 ? v == 0 ? 0 : ((v * System.Math.PI) * 0.25) : s < 0 ? v == 0 ? System.Math.PI : ((v * System.Math.PI) * 0.75) : (v * System.Math.PI) * 0.5;
        return DetMath.dir(G.wrapf(h + rel, -System.Math.PI, System.Math.PI));
    }

    public static void hash(List<double> f, long id, GdDict st)
    {
        f.append(id); f.append(G.F(st.@get(ait.akl.hy(), 0))); f.append(G.I(st.@get(ait.akl.im(), 0))); f.append(G.I(st.@get(ait.akl.ij(), 0)));
        f.append(G.I(st.@get(ait.akl.iQ(), 0))); f.append(G.I(st.@get(ait.akl.ic(), 0)));
    }
}
