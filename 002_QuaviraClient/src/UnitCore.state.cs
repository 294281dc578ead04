/*
 * Holds the state of UnitCore, a Godot RefCounted object: records of type U kept in a dictionary
 * keyed by int id, with lists beside it, plus lookup arrays, reusable lists and dictionaries,
 * batch handles and a nested Flight record. Almost every array starts as Array.Empty and is empty
 * until a new array replaces it. Only _bones, _teamOf, _teamCol, _barCol, _markTint, _badgeCol,
 * _pack and _diag get a fixed size here. Many handles and ids start at -1, and the public fields
 * give the defaults for timing, the player slot and the batch handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quavira.Sim;

#nullable enable
namespace Quavira.Client;

public partial class UnitCore : RefCounted
{
    // --- State ---
    private readonly Dictionary<long, List<U>> _meleeGrid = new();
    /// <summary>
    /// _meleeGrid and _shotGrid share one shape with _gridLists and _aNear: a long key mapped to a
    /// list, so each key can hold any number of entries.
    /// </summary>
    private readonly Dictionary<long, List<U>> _shotGrid = new();
    private readonly List<int> _bushChecks = new();
    private readonly List<int> _farmChanged = new();
    /// <summary>
    /// These four type fields start at -1, which is outside every array index range, so they stay
    /// distinct from any real index until assigned.
    /// </summary>
    private int _typePeasant = -1;
    private int _typeCart = -1;
    private int _typeMerchantCart = -1;
    private int _typeSupplyWagon = -1;
    /// <summary>
    /// _bones is the only per-type buffer here given a fixed length (8) up front. The arrays below
    /// start empty instead.
    /// </summary>
    private int[] _bones = new int[8];
    private readonly List<U> _group = new();
    private readonly Dictionary<int, int> _foe = new();
    private readonly Dictionary<int, int> _hitter = new();
    private readonly List<U> _contacts = new();
    // Sword-hit impacts (effect.gd) reaching the renderer's spark ring.
    private readonly List<(Vector2, long)> _impacts = new();
    private readonly List<double> _events = new();
    private readonly List<U> _rushNew = new();
    private readonly List<(Vector2, long)> _cries = new();
    private readonly List<int> _rushTypes = new();

    private readonly List<int> _tmpIds = new();
    private readonly List<(Vector2, int)> _groups = new();
    private readonly Dictionary<long, (int, int)> _grid = new();
    private readonly Dictionary<long, List<U>> _gridLists = new();
    private U[] _gEnts = Array.Empty<U>();
    private Vector2[] _gPos = Array.Empty<Vector2>();
    private int[] _gTeam = Array.Empty<int>();

    /// <summary>
    /// -1 is below any tick a non-negative counter can reach, so no real tick compares equal to it.
    /// </summary>
    public long snap_tick = -1;
    private int[] _kindOf = Array.Empty<int>();
    private double[] _period = Array.Empty<double>();
    private double[] _strike = Array.Empty<double>();
    private double[] _size = Array.Empty<double>();
    private double[] _gait = Array.Empty<double>();
    private bool[] _ranged = Array.Empty<bool>();
    private bool[] _shield = Array.Empty<bool>();
    private bool[] _soldierDef = Array.Empty<bool>();
    private bool[] _gateHold = Array.Empty<bool>();
    private double[] _rushV = Array.Empty<double>();
    private int[] _info = Array.Empty<int>();
    public double snapshot_interval = 2.0;
    private bool[] _aShoot = Array.Empty<bool>();
    private bool[] _aRelease = Array.Empty<bool>();
    private readonly List<AGone> _aGone = new();
    private readonly List<double> _aOut = new();
    private readonly Dictionary<long, List<Vector2>> _aNear = new();
    private readonly List<List<Vector2>> _aNearPool = new();
    private int[] _style = Array.Empty<int>();
    public double tick_rate = 10.0;
    private int[] _bodies = Array.Empty<int>();
    private int[] _armourBits = Array.Empty<int>();
    private readonly Dictionary<int, U> _u = new();
    private readonly List<U> _order = new();
    private readonly List<U> _gone = new();
    private int[][] _variants = Array.Empty<int[]>();
    /// <summary>
    /// _teamOf, _teamCol and _barCol all have 256 entries, one per value a byte can hold. _teamOf
    /// is filled with -1, while the two color arrays start as default Color, with every component
    /// zero.
    /// </summary>
    private int[] _teamOf = Enumerable.Repeat(-1, 256).ToArray();
    private Color[] _teamCol = new Color[256];
    private Color[] _barCol = new Color[256];
    private Color[] _markTint = new Color[8];
    public int slot = -1;
    private readonly Dictionary<int, Flight> _flights = new();   // id -> spawn state
    private readonly List<Flight> _flightList = new();
    private readonly List<int> _flightBatches = new();
    private double[] _trailLen = Array.Empty<double>();
    private double[] _trailW = Array.Empty<double>();
    private Color[] _trailCol = Array.Empty<Color>();
    private int _trailBatch = -1;
    /// <summary>
    /// Holds a squared distance, 115 * 115 = 13225, so it can be compared with squared lengths
    /// without taking a square root.
    /// </summary>
    private double _trailDist2 = 115 * 115;
    private double _viewMargin = 14.0;
    /// <summary>
    /// Starts as the shared static NoSpecial array, so every new UnitCore points at one empty array
    /// instead of allocating its own.
    /// </summary>
    private float[] _flSpecial = NoSpecial;

    private readonly List<MotionNodes> _motionNodes = new();
    private readonly Dictionary<int, Jit> _jit = new();
    private readonly List<float> _jitDv = new();
    private readonly List<float> _jitFrameDv = new();
    private readonly List<float> _jitMed = new();
    private long _jitLastFrame = -1;
    private readonly List<Batch> _batches = new();
    private bool[] _motionKey = Array.Empty<bool>();

    private double _frameDt = 1.0 / 60.0;
    /// <summary>
    /// Starts at positive infinity on all three axes, so it equals no finite camera position and
    /// the first finite value differs from it.
    /// </summary>
    private Vector3 _motionCam = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
    private bool[] _specialType = Array.Empty<bool>();
    private bool[] _isBoss = Array.Empty<bool>();
    private double[] _figH = Array.Empty<double>();
    private double[] _barW = Array.Empty<double>();
    private double[] _barWinterH = Array.Empty<double>();
    private double[] _barMidH = Array.Empty<double>();
    private readonly Dictionary<long, (double, double, double, bool)> _gar = new();
    private readonly Dictionary<long, double> _crowns = new();
    private double _cell = 2.0;
    private readonly List<U> _motionList = new();
    private long _motionListRev = 1;
    private readonly List<U> _motionHit = new();
    private readonly List<int> _requests = new();
    private readonly List<float> _rime = new();
    private readonly HashSet<int> _badges = new();
    private int[] _lods = Array.Empty<int>();
    private int[] _unitIdx = Array.Empty<int>();
    private readonly Dictionary<long, int> _batchOfCode = new();
    private double[][] _choir = Array.Empty<double[]>();
    /// <summary>
    /// A fixed 12-float buffer, allocated once with the object and reused rather than allocated
    /// again.
    /// </summary>
    private readonly float[] _pack = new float[12];
    public int bars_batch = -1;
    public int aura_batch = -1;
    public int badge_batch = -1;
    private float[] _heights = Array.Empty<float>();
    private double _hcs = 1.0;
    private byte[] _snow = Array.Empty<byte>();
    private double _scs = 1.0;
    private readonly HashSet<int> _selected = new();
    private readonly HashSet<int> _forced = new();
    private readonly HashSet<int> _special = new();
    private readonly Dictionary<int, double> _soot = new();
    private readonly Dictionary<int, double> _storm = new();
    private readonly HashSet<int> _ghost = new();
    private Color _ghostTint = new(1f, 1f, 1f, 1f);
    private Color[] _badgeCol = new Color[10];
    public int ring_batch = -1;
    private double[] _ringR = Array.Empty<double>();
    private double _tcsHalf = 1.0;
    /// <summary>
    /// Holds exactly four long values. Its readonly reference means the array is never swapped,
    /// though its elements can change.
    /// </summary>
    private readonly long[] _diag = new long[4];
    private readonly Dictionary<long, double> _surface = new();
    private readonly Dictionary<long, double> _stoneSurf = new();
    private int _hasStone = -1;
    private float[] _floors = Array.Empty<float>();
    private readonly List<Shard> _shards = new();
    private int _shardBatch = -1;
    private int _shardMax = 220;

    /// <summary>
    /// Eight entries in which each of 0 to 3 appears exactly twice. No value follows itself,
    /// including the wrap from the last entry (3) back to the first (0).
    /// </summary>
    private static readonly int[] COMBO_SEQ = { 0, 1, 2, 0, 3, 1, 2, 3 };
    private static readonly float[] NoSpecial = Array.Empty<float>();
    /// <summary>
    /// Four rising values whose steps grow by 0.02 each time: 0.0 to 0.08 (+0.08), to 0.18 (+0.10),
    /// to 0.3 (+0.12).
    /// </summary>
    private static readonly double[] SINK_M = { 0.0, 0.08, 0.18, 0.3 };

    /// <summary>
    /// U is a mutable class with public fields only. It starts alive and fresh, with xMd, foe,
    /// hitter, mst, batch, slot and ul at -1, mtc and mhp at -1, and mfa at -100. Each has* flag is
    /// declared beside the field it pairs with, such as hasAtk with atkT0 and hasVf with vf and
    /// vfUs.
    /// </summary>
    public sealed class U
    {
        public int id, type, kind, owner, team, state, extra;
        public long born;
        public bool alive = true;
        public bool fresh = true;
        public int xMd = -1;
        public int foe = -1, hitter = -1;
        public Vector2 cur, prev;
        public Vector2 p2, p3;
        public double tc, tp, t2, t3;
        public double mtc = -1, mhp = -1, mfa = -100;
        public int mst = -1;
        public double hp, gd;
        public float facing;
        public int xPm;
        public double xT;
        public bool turn;
        public long seen;
        public bool projSeen;
        public int order;
        public long mfr;
        public bool mstill, mskip;
        public bool bar, aura, badge;
        public int batch = -1;
        public int slot = -1;
        /// <summary>
        /// Starts at -2^62, half of long.MinValue. Any tick between 0 and 2^62 minus this value
        /// still fits below long.MaxValue.
        /// </summary>
        public long barT = -4_611_686_018_427_387_904L;
        public int ul = -1;
        public bool hasAtk;
        public long atkT0;
        public bool hasHit;
        public long hitT;
        public bool hasCombat;
        public long combat;
        public bool hasCycPh;
        public double cycPh;
        public bool hasCycN;
        public long cycN;
        public int cycFx;
        public bool block;
        public bool hasDep;
        public long depT;
        public int depR;
        public bool hasFarm;
        public bool farm;
        public int carryPrev;
        public bool hasVolley;
        public long volleyT;
        public int charge;
        public bool run;
        public bool hasEmote;
        public long emote;
        public int sub;
        public bool hasLt;
        public double ltTc;
        public double ltLift;
        public double ltPl;
        public bool aSeen;
        public double aHp;
        public long flashUntil;
        public bool hasVf;
        public double vf;
        public long vfUs;
    }

    /// <summary>
    /// Flight is a private mutable record. arcDisp alone starts at -1, and every other numeric
    /// field starts at zero.
    /// </summary>
    private sealed class Flight
    {
        public int id, batch, trail, flags;
        public Vector2 p, dir;
        public double prog, s, d;
        public double h0, h1, arc, arcDisp = -1;
        public long tUs;
        public long synced;
    }
}
#nullable restore
