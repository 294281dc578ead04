namespace ait
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal partial class akl
    {
        /// <summary>
        /// Raw encoded bytes for every value in this table. They must be assigned before the first
        /// accessor call, or Load will fail on a null array. Each accessor reads a fixed slice, and
        /// the slices run back to back from offset 0. The last one, Es, ends at 3972 + 6 = 3978, so
        /// Data must hold at least 3978 bytes. A shorter array makes GetString throw for any slice
        /// that runs past its end.
        /// </summary>
        internal static byte[] Data;
        /// <summary>
        /// One slot per accessor, indexed 0 through 453, so the array must be at least 454 long. It
        /// must also be assigned before any accessor runs. A null slot means "not yet decoded". A
        /// freshly created string array starts with every slot null, so each value is decoded once
        /// on first use and then served from here. Each accessor checks only its own slot, so
        /// putting a string into a slot makes that accessor return it without ever reading Data.
        /// </summary>
        internal static string[] Cache;

        /// <summary>
        /// Decodes one slice of Data and stores the result in Cache at the given index before
        /// returning it. The caller decides which index goes with which slice. An accessor whose
        /// index does not match its position would overwrite another accessor's value or never find
        /// its own.
        /// </summary>
        private static string Load(int index, int offset, int length)
        {
            // Reads length bytes starting at offset as UTF-8. The length counts bytes, not
            // characters, so a slice that holds multi-byte characters yields a string shorter than
            // its length. If a slice boundary splits a multi-byte sequence, the decoder
            // substitutes replacement characters instead of throwing. GetString throws if offset
            // or length reaches outside Data.
            string value = System.Text.Encoding.UTF8.GetString(Data, offset, length);
            // The write happens after decoding, so Cache is not touched when GetString throws, and
            // the next call tries the decode again. Two threads that both find the slot null will
            // each decode and each write. Each gets its own string back, and the values are equal
            // because the bytes are the same.
            Cache[index] = value;
            return value;
        }

        /// <summary>
        /// Pattern shared by every accessor below: return the stored string if the slot is
        /// non-null, otherwise decode the slice and store it. Each slice's offset equals the
        /// previous offset plus the previous length. For example, this one is 0 + 2, and the next
        /// starts at 2. Inserting, removing or resizing one slice means shifting every later offset
        /// by the same amount.
        /// </summary>
        public static string A() => Cache[0] ?? Load(0, 0, 2);
        /// <summary>
        /// Starts where A ends (0 + 2 = 2) and is one byte long, so B starts at 3.
        /// </summary>
        public static string a() => Cache[1] ?? Load(1, 2, 1);
        public static string B() => Cache[2] ?? Load(2, 3, 5);
        /// <summary>
        /// 3 + 5 = 8, the end of B's slice. The 13 bytes run up to offset 21, where C begins.
        /// </summary>
        public static string b() => Cache[3] ?? Load(3, 8, 13);
        public static string C() => Cache[4] ?? Load(4, 21, 7);
        public static string c() => Cache[5] ?? Load(5, 28, 6);
        public static string D() => Cache[6] ?? Load(6, 34, 17);
        public static string d() => Cache[7] ?? Load(7, 51, 35);
        public static string E() => Cache[8] ?? Load(8, 86, 2);
        public static string e() => Cache[9] ?? Load(9, 88, 8);
        public static string F() => Cache[10] ?? Load(10, 96, 2);
        /// <summary>
        /// A zero-length slice. The offset stays at 98 and the next accessor starts at the same
        /// position. It decodes to an empty string, which is non-null, so ?? treats it as present
        /// and later calls return the stored empty string without decoding again.
        /// </summary>
        public static string f() => Cache[11] ?? Load(11, 98, 0);
        /// <summary>
        /// Shares offset 98 with f because f's slice is empty. The 36 bytes end at 134.
        /// </summary>
        public static string G() => Cache[12] ?? Load(12, 98, 36);
        public static string g() => Cache[13] ?? Load(13, 134, 4);
        public static string H() => Cache[14] ?? Load(14, 138, 19);
        public static string h() => Cache[15] ?? Load(15, 157, 6);
        public static string I() => Cache[16] ?? Load(16, 163, 31);
        public static string i() => Cache[17] ?? Load(17, 194, 5);
        public static string J() => Cache[18] ?? Load(18, 199, 6);
        public static string j() => Cache[19] ?? Load(19, 205, 21);
        public static string K() => Cache[20] ?? Load(20, 226, 2);
        public static string k() => Cache[21] ?? Load(21, 228, 7);
        public static string L() => Cache[22] ?? Load(22, 235, 19);
        public static string l() => Cache[23] ?? Load(23, 254, 4);
        public static string M() => Cache[24] ?? Load(24, 258, 11);
        public static string m() => Cache[25] ?? Load(25, 269, 32);
        public static string N() => Cache[26] ?? Load(26, 301, 5);
        public static string n() => Cache[27] ?? Load(27, 306, 27);
        public static string O() => Cache[28] ?? Load(28, 333, 7);
        public static string o() => Cache[29] ?? Load(29, 340, 18);
        public static string P() => Cache[30] ?? Load(30, 358, 6);
        public static string p() => Cache[31] ?? Load(31, 364, 14);
        public static string Q() => Cache[32] ?? Load(32, 378, 21);
        public static string q() => Cache[33] ?? Load(33, 399, 32);
        public static string R() => Cache[34] ?? Load(34, 431, 19);
        public static string r() => Cache[35] ?? Load(35, 450, 10);
        public static string S() => Cache[36] ?? Load(36, 460, 8);
        public static string s() => Cache[37] ?? Load(37, 468, 22);
        public static string T() => Cache[38] ?? Load(38, 490, 6);
        public static string t() => Cache[39] ?? Load(39, 496, 11);
        public static string U() => Cache[40] ?? Load(40, 507, 13);
        public static string u() => Cache[41] ?? Load(41, 520, 5);
        public static string V() => Cache[42] ?? Load(42, 525, 7);
        public static string v() => Cache[43] ?? Load(43, 532, 8);
        public static string W() => Cache[44] ?? Load(44, 540, 6);
        public static string w() => Cache[45] ?? Load(45, 546, 7);
        public static string X() => Cache[46] ?? Load(46, 553, 5);
        public static string x() => Cache[47] ?? Load(47, 558, 5);
        public static string Y() => Cache[48] ?? Load(48, 563, 9);
        public static string y() => Cache[49] ?? Load(49, 572, 7);
        public static string Z() => Cache[50] ?? Load(50, 579, 5);
        public static string z() => Cache[51] ?? Load(51, 584, 8);
        public static string aA() => Cache[52] ?? Load(52, 592, 6);
        public static string aa() => Cache[53] ?? Load(53, 598, 14);
        public static string aB() => Cache[54] ?? Load(54, 612, 5);
        public static string ab() => Cache[55] ?? Load(55, 617, 15);
        public static string aC() => Cache[56] ?? Load(56, 632, 6);
        public static string ac() => Cache[57] ?? Load(57, 638, 5);
        public static string aD() => Cache[58] ?? Load(58, 643, 9);
        public static string ad() => Cache[59] ?? Load(59, 652, 5);
        public static string aE() => Cache[60] ?? Load(60, 657, 9);
        public static string ae() => Cache[61] ?? Load(61, 666, 4);
        public static string aF() => Cache[62] ?? Load(62, 670, 4);
        /// <summary>
        /// A one-byte slice: 674 + 1 = 675, where aG starts.
        /// </summary>
        public static string af() => Cache[63] ?? Load(63, 674, 1);
        public static string aG() => Cache[64] ?? Load(64, 675, 5);
        public static string ag() => Cache[65] ?? Load(65, 680, 11);
        public static string aH() => Cache[66] ?? Load(66, 691, 5);
        public static string ah() => Cache[67] ?? Load(67, 696, 8);
        public static string aI() => Cache[68] ?? Load(68, 704, 7);
        public static string ai() => Cache[69] ?? Load(69, 711, 10);
        public static string aJ() => Cache[70] ?? Load(70, 721, 5);
        public static string aj() => Cache[71] ?? Load(71, 726, 3);
        public static string aK() => Cache[72] ?? Load(72, 729, 9);
        public static string ak() => Cache[73] ?? Load(73, 738, 15);
        public static string aL() => Cache[74] ?? Load(74, 753, 4);
        public static string al() => Cache[75] ?? Load(75, 757, 5);
        public static string aM() => Cache[76] ?? Load(76, 762, 5);
        public static string am() => Cache[77] ?? Load(77, 767, 28);
        /// <summary>
        /// Single-byte slice at 795; an follows at 796, also one byte.
        /// </summary>
        public static string aN() => Cache[78] ?? Load(78, 795, 1);
        public static string an() => Cache[79] ?? Load(79, 796, 1);
        public static string aO() => Cache[80] ?? Load(80, 797, 10);
        public static string ao() => Cache[81] ?? Load(81, 807, 14);
        public static string aP() => Cache[82] ?? Load(82, 821, 9);
        public static string ap() => Cache[83] ?? Load(83, 830, 5);
        public static string aQ() => Cache[84] ?? Load(84, 835, 5);
        public static string aq() => Cache[85] ?? Load(85, 840, 10);
        public static string aR() => Cache[86] ?? Load(86, 850, 5);
        public static string ar() => Cache[87] ?? Load(87, 855, 10);
        public static string aS() => Cache[88] ?? Load(88, 865, 5);
        public static string @as() => Cache[89] ?? Load(89, 870, 14);
        public static string aT() => Cache[90] ?? Load(90, 884, 9);
        public static string at() => Cache[91] ?? Load(91, 893, 4);
        public static string aU() => Cache[92] ?? Load(92, 897, 11);
        public static string au() => Cache[93] ?? Load(93, 908, 6);
        public static string aV() => Cache[94] ?? Load(94, 914, 11);
        public static string av() => Cache[95] ?? Load(95, 925, 11);
        public static string aW() => Cache[96] ?? Load(96, 936, 11);
        public static string aw() => Cache[97] ?? Load(97, 947, 18);
        public static string aX() => Cache[98] ?? Load(98, 965, 17);
        public static string ax() => Cache[99] ?? Load(99, 982, 6);
        public static string aY() => Cache[100] ?? Load(100, 988, 12);
        public static string ay() => Cache[101] ?? Load(101, 1000, 10);
        public static string aZ() => Cache[102] ?? Load(102, 1010, 14);
        /// <summary>
        /// The offset passes 1024 here. Offsets are plain int byte positions with no alignment, so
        /// crossing a power of two changes nothing.
        /// </summary>
        public static string az() => Cache[103] ?? Load(103, 1024, 10);
        public static string BA() => Cache[104] ?? Load(104, 1034, 4);
        public static string Ba() => Cache[105] ?? Load(105, 1038, 26);
        public static string BB() => Cache[106] ?? Load(106, 1064, 13);
        public static string Bb() => Cache[107] ?? Load(107, 1077, 5);
        public static string BC() => Cache[108] ?? Load(108, 1082, 9);
        public static string Bc() => Cache[109] ?? Load(109, 1091, 7);
        public static string BD() => Cache[110] ?? Load(110, 1098, 12);
        public static string Bd() => Cache[111] ?? Load(111, 1110, 11);
        public static string BE() => Cache[112] ?? Load(112, 1121, 15);
        public static string Be() => Cache[113] ?? Load(113, 1136, 7);
        public static string BF() => Cache[114] ?? Load(114, 1143, 9);
        public static string Bf() => Cache[115] ?? Load(115, 1152, 18);
        public static string BG() => Cache[116] ?? Load(116, 1170, 3);
        public static string Bg() => Cache[117] ?? Load(117, 1173, 23);
        public static string BH() => Cache[118] ?? Load(118, 1196, 8);
        public static string Bh() => Cache[119] ?? Load(119, 1204, 4);
        public static string BI() => Cache[120] ?? Load(120, 1208, 5);
        public static string Bi() => Cache[121] ?? Load(121, 1213, 5);
        public static string BJ() => Cache[122] ?? Load(122, 1218, 5);
        public static string Bj() => Cache[123] ?? Load(123, 1223, 8);
        public static string BK() => Cache[124] ?? Load(124, 1231, 4);
        public static string Bk() => Cache[125] ?? Load(125, 1235, 4);
        public static string BL() => Cache[126] ?? Load(126, 1239, 4);
        public static string Bl() => Cache[127] ?? Load(127, 1243, 5);
        public static string BM() => Cache[128] ?? Load(128, 1248, 7);
        public static string Bm() => Cache[129] ?? Load(129, 1255, 6);
        public static string BN() => Cache[130] ?? Load(130, 1261, 8);
        public static string Bn() => Cache[131] ?? Load(131, 1269, 10);
        public static string BO() => Cache[132] ?? Load(132, 1279, 10);
        public static string Bo() => Cache[133] ?? Load(133, 1289, 5);
        public static string BP() => Cache[134] ?? Load(134, 1294, 7);
        public static string Bp() => Cache[135] ?? Load(135, 1301, 14);
        public static string BQ() => Cache[136] ?? Load(136, 1315, 7);
        public static string Bq() => Cache[137] ?? Load(137, 1322, 6);
        public static string BR() => Cache[138] ?? Load(138, 1328, 2);
        public static string Br() => Cache[139] ?? Load(139, 1330, 6);
        public static string BS() => Cache[140] ?? Load(140, 1336, 11);
        public static string Bs() => Cache[141] ?? Load(141, 1347, 6);
        public static string BT() => Cache[142] ?? Load(142, 1353, 11);
        public static string Bt() => Cache[143] ?? Load(143, 1364, 11);
        public static string BU() => Cache[144] ?? Load(144, 1375, 5);
        public static string Bu() => Cache[145] ?? Load(145, 1380, 9);
        public static string BV() => Cache[146] ?? Load(146, 1389, 4);
        public static string Bv() => Cache[147] ?? Load(147, 1393, 4);
        public static string BW() => Cache[148] ?? Load(148, 1397, 3);
        public static string Bw() => Cache[149] ?? Load(149, 1400, 7);
        public static string BX() => Cache[150] ?? Load(150, 1407, 10);
        public static string Bx() => Cache[151] ?? Load(151, 1417, 14);
        public static string BY() => Cache[152] ?? Load(152, 1431, 8);
        public static string By() => Cache[153] ?? Load(153, 1439, 11);
        public static string BZ() => Cache[154] ?? Load(154, 1450, 9);
        public static string Bz() => Cache[155] ?? Load(155, 1459, 10);
        public static string bA() => Cache[156] ?? Load(156, 1469, 7);
        public static string ba() => Cache[157] ?? Load(157, 1476, 3);
        public static string bB() => Cache[158] ?? Load(158, 1479, 6);
        public static string bb() => Cache[159] ?? Load(159, 1485, 5);
        public static string bC() => Cache[160] ?? Load(160, 1490, 2);
        public static string bc() => Cache[161] ?? Load(161, 1492, 5);
        public static string bD() => Cache[162] ?? Load(162, 1497, 6);
        public static string bd() => Cache[163] ?? Load(163, 1503, 4);
        public static string bE() => Cache[164] ?? Load(164, 1507, 5);
        public static string be() => Cache[165] ?? Load(165, 1512, 6);
        public static string bF() => Cache[166] ?? Load(166, 1518, 6);
        public static string bf() => Cache[167] ?? Load(167, 1524, 5);
        public static string bG() => Cache[168] ?? Load(168, 1529, 5);
        public static string bg() => Cache[169] ?? Load(169, 1534, 14);
        public static string bH() => Cache[170] ?? Load(170, 1548, 7);
        /// <summary>
        /// One byte at 1555; bI continues at 1556.
        /// </summary>
        public static string bh() => Cache[171] ?? Load(171, 1555, 1);
        public static string bI() => Cache[172] ?? Load(172, 1556, 9);
        public static string bi() => Cache[173] ?? Load(173, 1565, 7);
        public static string bJ() => Cache[174] ?? Load(174, 1572, 3);
        public static string bj() => Cache[175] ?? Load(175, 1575, 9);
        public static string bK() => Cache[176] ?? Load(176, 1584, 10);
        public static string bk() => Cache[177] ?? Load(177, 1594, 2);
        public static string bL() => Cache[178] ?? Load(178, 1596, 2);
        public static string bl() => Cache[179] ?? Load(179, 1598, 4);
        public static string bM() => Cache[180] ?? Load(180, 1602, 4);
        public static string bm() => Cache[181] ?? Load(181, 1606, 6);
        public static string bN() => Cache[182] ?? Load(182, 1612, 9);
        public static string bn() => Cache[183] ?? Load(183, 1621, 10);
        public static string bO() => Cache[184] ?? Load(184, 1631, 10);
        public static string bo() => Cache[185] ?? Load(185, 1641, 7);
        public static string bP() => Cache[186] ?? Load(186, 1648, 4);
        public static string bp() => Cache[187] ?? Load(187, 1652, 4);
        public static string bQ() => Cache[188] ?? Load(188, 1656, 3);
        public static string bq() => Cache[189] ?? Load(189, 1659, 4);
        public static string bR() => Cache[190] ?? Load(190, 1663, 1);
        public static string br() => Cache[191] ?? Load(191, 1664, 14);
        public static string bS() => Cache[192] ?? Load(192, 1678, 12);
        public static string bs() => Cache[193] ?? Load(193, 1690, 10);
        public static string bT() => Cache[194] ?? Load(194, 1700, 14);
        public static string bt() => Cache[195] ?? Load(195, 1714, 11);
        public static string bU() => Cache[196] ?? Load(196, 1725, 5);
        public static string bu() => Cache[197] ?? Load(197, 1730, 3);
        public static string bV() => Cache[198] ?? Load(198, 1733, 6);
        public static string bv() => Cache[199] ?? Load(199, 1739, 5);
        public static string bW() => Cache[200] ?? Load(200, 1744, 5);
        public static string bw() => Cache[201] ?? Load(201, 1749, 8);
        public static string bX() => Cache[202] ?? Load(202, 1757, 7);
        /// <summary>
        /// One byte at 1764; bY continues at 1765.
        /// </summary>
        public static string bx() => Cache[203] ?? Load(203, 1764, 1);
        public static string bY() => Cache[204] ?? Load(204, 1765, 9);
        public static string by() => Cache[205] ?? Load(205, 1774, 4);
        public static string bZ() => Cache[206] ?? Load(206, 1778, 5);
        public static string bz() => Cache[207] ?? Load(207, 1783, 5);
        public static string CA() => Cache[208] ?? Load(208, 1788, 4);
        public static string Ca() => Cache[209] ?? Load(209, 1792, 4);
        public static string CB() => Cache[210] ?? Load(210, 1796, 4);
        public static string Cb() => Cache[211] ?? Load(211, 1800, 5);
        public static string CC() => Cache[212] ?? Load(212, 1805, 8);
        public static string Cc() => Cache[213] ?? Load(213, 1813, 8);
        public static string CD() => Cache[214] ?? Load(214, 1821, 8);
        public static string Cd() => Cache[215] ?? Load(215, 1829, 6);
        public static string CE() => Cache[216] ?? Load(216, 1835, 6);
        public static string Ce() => Cache[217] ?? Load(217, 1841, 5);
        public static string CF() => Cache[218] ?? Load(218, 1846, 5);
        public static string Cf() => Cache[219] ?? Load(219, 1851, 4);
        public static string CG() => Cache[220] ?? Load(220, 1855, 14);
        public static string Cg() => Cache[221] ?? Load(221, 1869, 8);
        public static string CH() => Cache[222] ?? Load(222, 1877, 7);
        public static string Ch() => Cache[223] ?? Load(223, 1884, 4);
        public static string CI() => Cache[224] ?? Load(224, 1888, 4);
        public static string Ci() => Cache[225] ?? Load(225, 1892, 5);
        public static string CJ() => Cache[226] ?? Load(226, 1897, 6);
        public static string Cj() => Cache[227] ?? Load(227, 1903, 11);
        public static string CK() => Cache[228] ?? Load(228, 1914, 6);
        public static string Ck() => Cache[229] ?? Load(229, 1920, 12);
        public static string CL() => Cache[230] ?? Load(230, 1932, 11);
        public static string Cl() => Cache[231] ?? Load(231, 1943, 13);
        public static string CM() => Cache[232] ?? Load(232, 1956, 13);
        public static string Cm() => Cache[233] ?? Load(233, 1969, 9);
        public static string CN() => Cache[234] ?? Load(234, 1978, 10);
        public static string Cn() => Cache[235] ?? Load(235, 1988, 13);
        public static string CO() => Cache[236] ?? Load(236, 2001, 11);
        public static string Co() => Cache[237] ?? Load(237, 2012, 5);
        public static string CP() => Cache[238] ?? Load(238, 2017, 5);
        public static string Cp() => Cache[239] ?? Load(239, 2022, 9);
        public static string CQ() => Cache[240] ?? Load(240, 2031, 4);
        public static string Cq() => Cache[241] ?? Load(241, 2035, 5);
        public static string CR() => Cache[242] ?? Load(242, 2040, 4);
        public static string Cr() => Cache[243] ?? Load(243, 2044, 3);
        /// <summary>
        /// The slice starts at 2047 and ends at 2052, where Cs begins. No alignment or block
        /// boundary applies at any offset.
        /// </summary>
        public static string CS() => Cache[244] ?? Load(244, 2047, 5);
        public static string Cs() => Cache[245] ?? Load(245, 2052, 5);
        public static string CT() => Cache[246] ?? Load(246, 2057, 8);
        public static string Ct() => Cache[247] ?? Load(247, 2065, 4);
        public static string CU() => Cache[248] ?? Load(248, 2069, 4);
        public static string Cu() => Cache[249] ?? Load(249, 2073, 7);
        public static string CV() => Cache[250] ?? Load(250, 2080, 4);
        public static string Cv() => Cache[251] ?? Load(251, 2084, 6);
        public static string CW() => Cache[252] ?? Load(252, 2090, 7);
        public static string Cw() => Cache[253] ?? Load(253, 2097, 7);
        public static string CX() => Cache[254] ?? Load(254, 2104, 9);
        public static string Cx() => Cache[255] ?? Load(255, 2113, 10);
        public static string CY() => Cache[256] ?? Load(256, 2123, 2);
        public static string Cy() => Cache[257] ?? Load(257, 2125, 4);
        public static string CZ() => Cache[258] ?? Load(258, 2129, 6);
        public static string Cz() => Cache[259] ?? Load(259, 2135, 5);
        public static string cA() => Cache[260] ?? Load(260, 2140, 5);
        public static string ca() => Cache[261] ?? Load(261, 2145, 11);
        public static string cB() => Cache[262] ?? Load(262, 2156, 11);
        public static string cb() => Cache[263] ?? Load(263, 2167, 4);
        public static string cC() => Cache[264] ?? Load(264, 2171, 3);
        public static string cc() => Cache[265] ?? Load(265, 2174, 4);
        public static string cD() => Cache[266] ?? Load(266, 2178, 4);
        public static string cd() => Cache[267] ?? Load(267, 2182, 6);
        public static string cE() => Cache[268] ?? Load(268, 2188, 5);
        public static string ce() => Cache[269] ?? Load(269, 2193, 6);
        public static string cF() => Cache[270] ?? Load(270, 2199, 12);
        public static string cf() => Cache[271] ?? Load(271, 2211, 9);
        public static string cG() => Cache[272] ?? Load(272, 2220, 10);
        public static string cg() => Cache[273] ?? Load(273, 2230, 3);
        public static string cH() => Cache[274] ?? Load(274, 2233, 7);
        public static string ch() => Cache[275] ?? Load(275, 2240, 8);
        public static string cI() => Cache[276] ?? Load(276, 2248, 10);
        public static string ci() => Cache[277] ?? Load(277, 2258, 5);
        public static string cJ() => Cache[278] ?? Load(278, 2263, 3);
        public static string cj() => Cache[279] ?? Load(279, 2266, 3);
        public static string cK() => Cache[280] ?? Load(280, 2269, 5);
        public static string ck() => Cache[281] ?? Load(281, 2274, 14);
        public static string cL() => Cache[282] ?? Load(282, 2288, 19);
        public static string cl() => Cache[283] ?? Load(283, 2307, 10);
        public static string cM() => Cache[284] ?? Load(284, 2317, 7);
        public static string cm() => Cache[285] ?? Load(285, 2324, 7);
        public static string cN() => Cache[286] ?? Load(286, 2331, 8);
        public static string cn() => Cache[287] ?? Load(287, 2339, 15);
        public static string cO() => Cache[288] ?? Load(288, 2354, 13);
        public static string co() => Cache[289] ?? Load(289, 2367, 13);
        public static string cP() => Cache[290] ?? Load(290, 2380, 15);
        public static string cp() => Cache[291] ?? Load(291, 2395, 17);
        public static string cQ() => Cache[292] ?? Load(292, 2412, 10);
        public static string cq() => Cache[293] ?? Load(293, 2422, 10);
        public static string cR() => Cache[294] ?? Load(294, 2432, 5);
        public static string cr() => Cache[295] ?? Load(295, 2437, 10);
        public static string cS() => Cache[296] ?? Load(296, 2447, 10);
        public static string cs() => Cache[297] ?? Load(297, 2457, 10);
        public static string cT() => Cache[298] ?? Load(298, 2467, 13);
        public static string ct() => Cache[299] ?? Load(299, 2480, 13);
        public static string cU() => Cache[300] ?? Load(300, 2493, 5);
        public static string cu() => Cache[301] ?? Load(301, 2498, 4);
        public static string cV() => Cache[302] ?? Load(302, 2502, 10);
        public static string cv() => Cache[303] ?? Load(303, 2512, 5);
        public static string cW() => Cache[304] ?? Load(304, 2517, 7);
        public static string cw() => Cache[305] ?? Load(305, 2524, 13);
        /// <summary>
        /// cX and cx are adjacent one-byte slices at 2537 and 2538.
        /// </summary>
        public static string cX() => Cache[306] ?? Load(306, 2537, 1);
        public static string cx() => Cache[307] ?? Load(307, 2538, 1);
        public static string cY() => Cache[308] ?? Load(308, 2539, 11);
        public static string cy() => Cache[309] ?? Load(309, 2550, 5);
        public static string cZ() => Cache[310] ?? Load(310, 2555, 11);
        public static string cz() => Cache[311] ?? Load(311, 2566, 16);
        public static string DA() => Cache[312] ?? Load(312, 2582, 9);
        public static string Da() => Cache[313] ?? Load(313, 2591, 16);
        public static string DB() => Cache[314] ?? Load(314, 2607, 4);
        public static string Db() => Cache[315] ?? Load(315, 2611, 8);
        public static string DC() => Cache[316] ?? Load(316, 2619, 5);
        public static string Dc() => Cache[317] ?? Load(317, 2624, 4);
        public static string DD() => Cache[318] ?? Load(318, 2628, 7);
        public static string Dd() => Cache[319] ?? Load(319, 2635, 8);
        public static string DE() => Cache[320] ?? Load(320, 2643, 5);
        /// <summary>
        /// De through DG are four consecutive two-byte slices covering 2648 to 2655.
        /// </summary>
        public static string De() => Cache[321] ?? Load(321, 2648, 2);
        public static string DF() => Cache[322] ?? Load(322, 2650, 2);
        public static string Df() => Cache[323] ?? Load(323, 2652, 2);
        public static string DG() => Cache[324] ?? Load(324, 2654, 2);
        public static string Dg() => Cache[325] ?? Load(325, 2656, 5);
        public static string DH() => Cache[326] ?? Load(326, 2661, 8);
        public static string Dh() => Cache[327] ?? Load(327, 2669, 14);
        public static string DI() => Cache[328] ?? Load(328, 2683, 9);
        public static string Di() => Cache[329] ?? Load(329, 2692, 8);
        public static string DJ() => Cache[330] ?? Load(330, 2700, 11);
        public static string Dj() => Cache[331] ?? Load(331, 2711, 12);
        public static string DK() => Cache[332] ?? Load(332, 2723, 4);
        public static string Dk() => Cache[333] ?? Load(333, 2727, 11);
        public static string DL() => Cache[334] ?? Load(334, 2738, 12);
        public static string Dl() => Cache[335] ?? Load(335, 2750, 11);
        public static string DM() => Cache[336] ?? Load(336, 2761, 6);
        public static string Dm() => Cache[337] ?? Load(337, 2767, 4);
        public static string DN() => Cache[338] ?? Load(338, 2771, 3);
        public static string Dn() => Cache[339] ?? Load(339, 2774, 7);
        public static string DO() => Cache[340] ?? Load(340, 2781, 10);
        public static string Do() => Cache[341] ?? Load(341, 2791, 5);
        public static string DP() => Cache[342] ?? Load(342, 2796, 4);
        public static string Dp() => Cache[343] ?? Load(343, 2800, 4);
        public static string DQ() => Cache[344] ?? Load(344, 2804, 5);
        public static string Dq() => Cache[345] ?? Load(345, 2809, 10);
        public static string DR() => Cache[346] ?? Load(346, 2819, 12);
        public static string Dr() => Cache[347] ?? Load(347, 2831, 10);
        public static string DS() => Cache[348] ?? Load(348, 2841, 8);
        public static string Ds() => Cache[349] ?? Load(349, 2849, 8);
        public static string DT() => Cache[350] ?? Load(350, 2857, 8);
        public static string Dt() => Cache[351] ?? Load(351, 2865, 12);
        public static string DU() => Cache[352] ?? Load(352, 2877, 10);
        public static string Du() => Cache[353] ?? Load(353, 2887, 12);
        public static string DV() => Cache[354] ?? Load(354, 2899, 10);
        public static string Dv() => Cache[355] ?? Load(355, 2909, 14);
        public static string DW() => Cache[356] ?? Load(356, 2923, 12);
        public static string Dw() => Cache[357] ?? Load(357, 2935, 11);
        public static string DX() => Cache[358] ?? Load(358, 2946, 4);
        public static string Dx() => Cache[359] ?? Load(359, 2950, 5);
        public static string DY() => Cache[360] ?? Load(360, 2955, 12);
        public static string Dy() => Cache[361] ?? Load(361, 2967, 10);
        public static string DZ() => Cache[362] ?? Load(362, 2977, 8);
        public static string Dz() => Cache[363] ?? Load(363, 2985, 13);
        public static string dA() => Cache[364] ?? Load(364, 2998, 6);
        public static string da() => Cache[365] ?? Load(365, 3004, 9);
        /// <summary>
        /// dB, db, dC and dc are four one-byte slices, 3013 through 3016. The next slice starts at
        /// 3017.
        /// </summary>
        public static string dB() => Cache[366] ?? Load(366, 3013, 1);
        public static string db() => Cache[367] ?? Load(367, 3014, 1);
        public static string dC() => Cache[368] ?? Load(368, 3015, 1);
        public static string dc() => Cache[369] ?? Load(369, 3016, 1);
        public static string dD() => Cache[370] ?? Load(370, 3017, 5);
        public static string dd() => Cache[371] ?? Load(371, 3022, 11);
        public static string dE() => Cache[372] ?? Load(372, 3033, 13);
        public static string de() => Cache[373] ?? Load(373, 3046, 9);
        public static string dF() => Cache[374] ?? Load(374, 3055, 14);
        public static string df() => Cache[375] ?? Load(375, 3069, 11);
        public static string dG() => Cache[376] ?? Load(376, 3080, 7);
        public static string dg() => Cache[377] ?? Load(377, 3087, 4);
        public static string dH() => Cache[378] ?? Load(378, 3091, 14);
        public static string dh() => Cache[379] ?? Load(379, 3105, 10);
        public static string dI() => Cache[380] ?? Load(380, 3115, 7);
        public static string di() => Cache[381] ?? Load(381, 3122, 13);
        public static string dJ() => Cache[382] ?? Load(382, 3135, 9);
        public static string dj() => Cache[383] ?? Load(383, 3144, 4);
        public static string dK() => Cache[384] ?? Load(384, 3148, 4);
        public static string dk() => Cache[385] ?? Load(385, 3152, 5);
        public static string dL() => Cache[386] ?? Load(386, 3157, 4);
        public static string dl() => Cache[387] ?? Load(387, 3161, 18);
        public static string dM() => Cache[388] ?? Load(388, 3179, 17);
        public static string dm() => Cache[389] ?? Load(389, 3196, 19);
        public static string dN() => Cache[390] ?? Load(390, 3215, 17);
        public static string dn() => Cache[391] ?? Load(391, 3232, 17);
        public static string dO() => Cache[392] ?? Load(392, 3249, 17);
        public static string @do() => Cache[393] ?? Load(393, 3266, 10);
        public static string dP() => Cache[394] ?? Load(394, 3276, 12);
        public static string dp() => Cache[395] ?? Load(395, 3288, 12);
        public static string dQ() => Cache[396] ?? Load(396, 3300, 18);
        public static string dq() => Cache[397] ?? Load(397, 3318, 17);
        public static string dR() => Cache[398] ?? Load(398, 3335, 11);
        public static string dr() => Cache[399] ?? Load(399, 3346, 10);
        public static string dS() => Cache[400] ?? Load(400, 3356, 9);
        public static string ds() => Cache[401] ?? Load(401, 3365, 13);
        public static string dT() => Cache[402] ?? Load(402, 3378, 4);
        public static string dt() => Cache[403] ?? Load(403, 3382, 4);
        public static string dU() => Cache[404] ?? Load(404, 3386, 9);
        public static string du() => Cache[405] ?? Load(405, 3395, 13);
        public static string dV() => Cache[406] ?? Load(406, 3408, 15);
        public static string dv() => Cache[407] ?? Load(407, 3423, 20);
        public static string dW() => Cache[408] ?? Load(408, 3443, 12);
        public static string dw() => Cache[409] ?? Load(409, 3455, 13);
        public static string dX() => Cache[410] ?? Load(410, 3468, 3);
        public static string dx() => Cache[411] ?? Load(411, 3471, 18);
        public static string dY() => Cache[412] ?? Load(412, 3489, 12);
        public static string dy() => Cache[413] ?? Load(413, 3501, 8);
        public static string dZ() => Cache[414] ?? Load(414, 3509, 16);
        public static string dz() => Cache[415] ?? Load(415, 3525, 3);
        public static string EA() => Cache[416] ?? Load(416, 3528, 15);
        public static string Ea() => Cache[417] ?? Load(417, 3543, 15);
        public static string EB() => Cache[418] ?? Load(418, 3558, 17);
        public static string Eb() => Cache[419] ?? Load(419, 3575, 18);
        public static string EC() => Cache[420] ?? Load(420, 3593, 16);
        public static string Ec() => Cache[421] ?? Load(421, 3609, 10);
        /// <summary>
        /// The largest single slice in the table, 24 bytes from 3619 to 3642. A bigger slice needs
        /// no other change than moving the offsets that follow it.
        /// </summary>
        public static string ED() => Cache[422] ?? Load(422, 3619, 24);
        public static string Ed() => Cache[423] ?? Load(423, 3643, 15);
        public static string EE() => Cache[424] ?? Load(424, 3658, 21);
        public static string Ee() => Cache[425] ?? Load(425, 3679, 10);
        public static string EF() => Cache[426] ?? Load(426, 3689, 9);
        public static string Ef() => Cache[427] ?? Load(427, 3698, 15);
        public static string EG() => Cache[428] ?? Load(428, 3713, 14);
        public static string Eg() => Cache[429] ?? Load(429, 3727, 14);
        public static string EH() => Cache[430] ?? Load(430, 3741, 27);
        public static string Eh() => Cache[431] ?? Load(431, 3768, 26);
        public static string EI() => Cache[432] ?? Load(432, 3794, 11);
        public static string Ei() => Cache[433] ?? Load(433, 3805, 16);
        public static string EJ() => Cache[434] ?? Load(434, 3821, 22);
        public static string Ej() => Cache[435] ?? Load(435, 3843, 15);
        public static string EK() => Cache[436] ?? Load(436, 3858, 21);
        public static string Ek() => Cache[437] ?? Load(437, 3879, 8);
        /// <summary>
        /// Two one-byte slices at 3887 and 3888; EM starts at 3889.
        /// </summary>
        public static string EL() => Cache[438] ?? Load(438, 3887, 1);
        public static string El() => Cache[439] ?? Load(439, 3888, 1);
        public static string EM() => Cache[440] ?? Load(440, 3889, 6);
        public static string Em() => Cache[441] ?? Load(441, 3895, 13);
        public static string EN() => Cache[442] ?? Load(442, 3908, 5);
        public static string En() => Cache[443] ?? Load(443, 3913, 8);
        public static string EO() => Cache[444] ?? Load(444, 3921, 5);
        public static string Eo() => Cache[445] ?? Load(445, 3926, 10);
        public static string EP() => Cache[446] ?? Load(446, 3936, 5);
        public static string Ep() => Cache[447] ?? Load(447, 3941, 5);
        public static string EQ() => Cache[448] ?? Load(448, 3946, 6);
        public static string Eq() => Cache[449] ?? Load(449, 3952, 4);
        public static string ER() => Cache[450] ?? Load(450, 3956, 6);
        public static string Er() => Cache[451] ?? Load(451, 3962, 4);
        public static string ES() => Cache[452] ?? Load(452, 3966, 6);
        /// <summary>
        /// Last slot, index 453, ending at byte 3978. Adding an accessor after it needs Cache to
        /// grow past 454 and Data to grow past 3978 bytes. The new offset would start at 3978.
        /// </summary>
        public static string Es() => Cache[453] ?? Load(453, 3972, 6);
    }

}
