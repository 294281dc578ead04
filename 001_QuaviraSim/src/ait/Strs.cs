namespace Quavira.Sim.Godot
{
    /// <summary>
    /// String table of SimWorldEvents, in ait.akl's pattern: each accessor reads a fixed slice of
    /// Data, decodes it once and serves it from Cache after that. The slices run back to back from
    /// offset 0; the last one ends at 429.
    /// </summary>
    internal class Strs
    {
        /// <summary>The pool's bytes, filled by the static constructor.</summary>
        internal static byte[] Data;
        /// <summary>One slot per accessor, indexed 0 through 12; a null slot is not yet decoded.</summary>
        internal static string[] Cache;

        /// <summary>
        /// Fills Data from the pool embedded in the assembly and sizes Cache to one slot per
        /// accessor, before the first accessor call.
        /// </summary>
        static Strs()
        {
            using var pool = typeof(Strs).Assembly.GetManifestResourceStream("ait.Strs.pool");
            Data = new byte[pool.Length];
            pool.ReadExactly(Data);
            Cache = new string[13];
        }

        /// <summary>Decodes one slice of Data as UTF-8 and stores it in Cache at the given index.</summary>
        private static string Load(int index, int offset, int length)
        {
            string value = System.Text.Encoding.UTF8.GetString(Data, offset, length);
            Cache[index] = value;
            return value;
        }

        public static string t0df085c1bdd041e09142bcf95a8242b7() => Cache[0] ?? Load(0, 0, 33);
        public static string t17e619aa92d544a78a91f119522039c2() => Cache[1] ?? Load(1, 33, 33);
        public static string t40f55d839f6d46ada515da1179922790() => Cache[2] ?? Load(2, 66, 33);
        public static string t47562bc20aa9411e8abaa99bc479c0d1() => Cache[3] ?? Load(3, 99, 33);
        public static string t483b21f287cd4ac2960c9655e14c7d71() => Cache[4] ?? Load(4, 132, 33);
        public static string t51dec8e027254be3b77eec12226cec66() => Cache[5] ?? Load(5, 165, 33);
        public static string t5343c7dd56b3432e89b5a2acdb840106() => Cache[6] ?? Load(6, 198, 33);
        public static string t99aed71b93fe4bc5912560ebb437b87e() => Cache[7] ?? Load(7, 231, 33);
        public static string tb26b8181f46849ab99262581a9521f8d() => Cache[8] ?? Load(8, 264, 33);
        public static string tbc7e51fdf70c403ab1c48390dc377b53() => Cache[9] ?? Load(9, 297, 33);
        public static string tcd367d69334f48a19a01b5eb6cd4f9dd() => Cache[10] ?? Load(10, 330, 33);
        public static string te672c324bd2c49aaa2b2e5a8b0135c3f() => Cache[11] ?? Load(11, 363, 33);
        public static string tfa4340e9f096477593bc26f643407e8b() => Cache[12] ?? Load(12, 396, 33);
    }
}
