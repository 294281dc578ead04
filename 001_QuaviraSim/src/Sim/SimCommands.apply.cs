using System.Collections.Generic;
using System.Linq;
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
    // SimCommands.cs — Un comando por jugador por tick.
    //
    // Toda entrada se valida una a una y se rechaza entera (no se recorta).
    public partial class SimCommands
    {
        // Rango de las coordenadas.
        public const double MAX_COORD = 4096.0;

        // Rango de los identificadores.
        public const long MAX_ID = 2147483647;

        // Copia al destino la lista de unidades y el indicador de cola, si el comando trae unidades.
        static private void _put_units(GdDict dst, GdDict src, long maxUnits)
        {
            if (src.Has(ait.akl.kj()))
            {
                dst[ait.akl.kj()] = (object)SimCommands._ids(src.Get(ait.akl.kj(), null), maxUnits);
                dst[ait.akl.jX()] = (object)SimCommands._bool(src.Get(ait.akl.jX(), (object)false));
            }
        }

        // —— Validadores de cada entrada: devuelven el valor normalizado o null (null = rechazar el comando entero).

        // Número entero.
        public static object _int(object v, long lo, long hi)
        {
            // Numérico de JSON: entero | float integral finito → int.
            long i; double f; long x;
            // Integral floats are accepted because JSON numbers may arrive as double; the 1e9
            // bound keeps the cast to long exact, e.g. 42.0 becomes 42 while 42.5 or 1e12 is
            // rejected.
            if (Variant.IsI(v, out i)) x = i; else if (v is double && double.IsFinite(f = (double)v) && f == System.Math.Floor(f) && System.Math.Abs(f) < 1e9) x = (long)f; else return null;
            return x < lo || x > hi ? null : (object)x; 
        }

        // Valida el identificador (entero positivo rango int32).
        public static object _id(object v) => SimCommands._int(v, 1, SimCommands.MAX_ID); 

        // Lista de ids (grupo): GdArray, int[] o long[] de 1..maxUnits elementos únicos, cada uno id int32 → GdArray. Cualquier otro tipo, vacía, demasiado larga, con duplicados o fuera de rango → null.
        public static object _ids(object v, long maxUnits)
        {
            // — Solo listas (cualquier otro tipo → null).
            System.Collections.Generic.IEnumerable<object> l; int n;
            switch (v)
            {
                case GdArray a: l = a; n = a.Count; break;
                case int[] ai: l = ai.Select(x => (object)x); n = ai.Length; break;
                case long[] al: l = al.Select(x => (object)x); n = al.Length; break;
                default: return null;
            }
            // The caller's maxUnits caps the group size; an empty list is rejected rather than
            // treated as "no units", so a group command always names at least one unit.
            if (n < 1 || n > maxUnits) return null;              // nunca vacía
            var o = new GdArray(); var s = new System.Collections.Generic.HashSet<long>();
            foreach (var e in l)
            {
                var c = SimCommands._id(e);                          // int32: numérico no entero y 3000000000 → null
                // Ids are compared as long after normalisation, so 13 and 13.0 count as the same
                // unit and the whole list is rejected instead of silently deduplicated.
                if (c == null || !s.Add((long)c)) return null;   // ni duplicados entre tipos (13 vs 13.0), no se sanea
                o.Add(c);
            }
            return o;
        }

        // Coordenadas del mapa: finitas y dentro de [0, 4096].
        public static object _coord(object v)
        {
            if (!Variant.IsNum(v)) return null;
            var f = Variant.Float(v);
            if (!double.IsFinite(f) || f < 0.0 || f > SimCommands.MAX_COORD) return null;
            return GdMath.Snapped(f, 0.01);                         // float con 2 decimales

        }

        // Angulo dentro del rango [-pi, pi].
        public static object _angle(object v)
        {
            if (!Variant.IsNum(v)) return null;
            var f = Variant.Float(v);
            // The 8.0 limit allows any angle a little past one turn in either direction but
            // rejects huge values before wrapping, e.g. 4.0 wraps to about -2.283.
            if (!double.IsFinite(f) || System.Math.Abs(f) > 8.0) return null;   // abs(f) > 8.0 → null (inf también se rechaza)
            return GdMath.Snapped(GdMath.Wrapf(f, -System.Math.PI, System.Math.PI), 0.001);  // wrapf
        }

        public static object _width(object v)
        {
            // Mismas comprobaciones que _coord; el ancho se limita a 160.
            if (!Variant.IsNum(v)) return null;
            var f = Variant.Float(v);
            if (!double.IsFinite(f) || f < 0.0 || f > SimCommands.MAX_COORD) return null;
            // Width shares the coordinate range check, so 5000 is rejected while 300 is accepted
            // and clamped to 160.
            return GdMath.Snapped(GdMath.Minf(f, 160.0), 0.01);     // minf(f,160.0)+snapped
        }

        // Cadena que debe estar en la lista de valores permitidos.
        public static object _enum(object v, List<string> allowed)
        {
            var s = v as string;
            return s != null && allowed.Contains(s) ? s : null;
        }

        // Booleanos.
        public static object _bool(object v)
        {
            return v is bool b ? (object)b : null;
        }

        // Mercancías: Dictionary de 1..8 claves → cantidades enteras en [0, 100000].
        public static object _goods(object v)
        {
            // Solo Dictionary (cualquier otro tipo → null)
            if (!(v is GdDict g) || g.Count > 8 || g.IsEmpty) return null;
            // Más de 8 claves o vacío → null. Se validan todas las claves antes de leer cantidades.
            var keys = g.Keys();
            // Every key is checked before any count is read, so one bad key rejects the goods
            // regardless of dictionary order.
            foreach (var k in keys) if (SimCommands._key(k) == null) return null;
            // Sorting the keys gives the output dictionary a fixed insertion order independent of
            // how the input was built.
            GodotSort.Sort(keys);
            var d = new GdDict();
            foreach (var k in keys)
            {
                var cnt = SimCommands._int(g[k], 0, 100000);
                if (cnt == null) return null;
                if ((long)cnt > 0) d[Variant.S(k)] = (long)cnt;     // quedan fuera los 0
            }
            // Goods whose counts are all zero are rejected, so a valid result always holds at
            // least one positive quantity.
            return d.IsEmpty ? null : (object)d;                    // todas a 0 → null, nunca {}
        }

        // Clave de un Dictionary: un string no vacío de hasta 32 code points. Devuelve lo mismo que hubo de entrada (no strip/lower).
        public static object _key(object v)
        {
            var s = v as string;
            return s != null && s.Length > 0 && SimCommands._code_points(s) <= 32 ? (object)s : null;
        }

        // Code points del string: un par suplente alto + bajo cuenta 1.
        static private int _code_points(string text)
        {
            // A lone surrogate without its pair counts as one code point, so malformed UTF-16
            // cannot slip past the 32 limit.
            int count = 0; for (int i = 0; i < text.Length; i++) { if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) i++; count++; } return count;
        }

        public static string apply(SimWorld w, long slot, GdDict c)
        {
            // The slot is checked before any player lookup; an out-of-range slot returns a
            // rejection and changes nothing.
            if (slot < 0 || slot >= GdListExtensions.size<SimPlayer>(w.players)) return ait.akl.NI();             // jugador inexistente
            if (G.S(c[ait.akl.Ia()]) == ait.akl.Ni()) { w.finish(-1, ait.akl.NJ()); return ait.akl.f(); }            // termina la partida.

            // The AI toggle is handled before the defeated check, so it also applies to players
            // who are already defeated.
            if (G.S(c[ait.akl.Ia()]) == ait.akl.Nj())                                     // Conmutación de IA.
            {
                var a = G.B(GdDictExtensions.@get(c, ait.akl.ib(), (object)false));
                w.players[(int)slot].ai_takeover = a;
                if (w.crown != null) w.crown.set_ai(slot, a, G.S(GdDictExtensions.@get(c, ait.akl.dc(), ait.akl.Fv())));
                // Aviso público del cambio de IA.
                w.emit_public(new GdDict() { { ait.akl.cX(), ait.akl.fE() }, { ait.akl.bP(), slot }, { ait.akl.ib(), a } });
                return ait.akl.f();
            }

            var p = w.players[(int)slot];
            if (p.defeated) return ait.akl.NK();                                   // no debe estar derrotado.
            // Mientras el jugador dirige algo a mano, solo pasan los comandos de STEER_FREE.
            if (!SimCommands.STEER_FREE.Contains(G.S(c[ait.akl.Ia()])) && (w.air != null && w.air.steering_of(slot) != null || w.versus.heroes.steered_hero(slot) != null)) return ait.akl.Nk();

            var rep = SimCommands._dispatch(w, p, c);        // orden + quién.
            // The queue is cleared only after the order itself succeeded, only when it carries
            // units and does not ask to queue, and only for queue-replacing command types.
            if (rep == ait.akl.f() && GdDictExtensions.has(c, ait.akl.kj()) && !G.B(GdDictExtensions.@get(c, ait.akl.jX(), (object)false)) && SimCommands.QUEUE_REPLACING.Contains(G.S(c[ait.akl.Ia()])))
            {
                // Una orden que reemplaza sin encolar vacía la cola de las unidades.
                var list = SimCommands._own_units(w, p, G.A(c[ait.akl.kj()]));
                for (int i = 0; i < list.Count; i++) w.ai.clear_queue(list[i]);
            }
            return rep;
        }

        // Si el comando pide encolar y la unidad está ocupada, la entrada se guarda en su cola.
        public static bool _defer(SimWorld w, SimUnit u, GdDict c, GdDict entry)
        {
            // When queueing is not requested or the unit is idle, false tells the caller to run
            // the entry immediately.
            if (!G.B(GdDictExtensions.@get(c, ait.akl.jX(), (object)false)) || !w.ai.queue_busy(u)) return false;
            w.ai.enqueue(u, entry);
            return true;
        }
    }
}
