namespace an
{
    /// <summary>
    /// String table of SpkiProbe, in ait.akl's pattern: each accessor reads a fixed slice of Data,
    /// decodes it once and serves it from Cache after that. The slices run back to back from
    /// offset 0; the last one ends at 21.
    /// </summary>
    internal class ca
    {
        /// <summary>The pool's bytes, filled by the static constructor.</summary>
        internal static byte[] Data;
        /// <summary>One slot per accessor, indexed 0 through 16; a null slot is not yet decoded.</summary>
        internal static string[] Cache;

        /// <summary>
        /// Fills Data from the pool embedded in the assembly and sizes Cache to one slot per
        /// accessor, before the first accessor call.
        /// </summary>
        static ca()
        {
            using var pool = typeof(ca).Assembly.GetManifestResourceStream("an.ca.pool");
            Data = new byte[pool.Length];
            pool.ReadExactly(Data);
            Cache = new string[17];
        }

        /// <summary>Decodes one slice of Data as UTF-8 and stores it in Cache at the given index.</summary>
        private static string Load(int index, int offset, int length)
        {
            string value = System.Text.Encoding.UTF8.GetString(Data, offset, length);
            Cache[index] = value;
            return value;
        }

        public static string A() => Cache[0] ?? Load(0, 0, 1);
        public static string a() => Cache[1] ?? Load(1, 1, 1);
        public static string B() => Cache[2] ?? Load(2, 2, 1);
        public static string b() => Cache[3] ?? Load(3, 3, 1);
        public static string C() => Cache[4] ?? Load(4, 4, 2);
        public static string c() => Cache[5] ?? Load(5, 6, 1);
        public static string D() => Cache[6] ?? Load(6, 7, 1);
        public static string d() => Cache[7] ?? Load(7, 8, 1);
        public static string E() => Cache[8] ?? Load(8, 9, 1);
        public static string e() => Cache[9] ?? Load(9, 10, 1);
        public static string F() => Cache[10] ?? Load(10, 11, 1);
        public static string f() => Cache[11] ?? Load(11, 12, 1);
        public static string G() => Cache[12] ?? Load(12, 13, 1);
        public static string g() => Cache[13] ?? Load(13, 14, 1);
        public static string aI() => Cache[14] ?? Load(14, 15, 2);
        public static string ai() => Cache[15] ?? Load(15, 17, 2);
        public static string aJ() => Cache[16] ?? Load(16, 19, 2);
    }
}
