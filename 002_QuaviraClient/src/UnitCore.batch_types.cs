using System.Collections.Generic;
using Godot;

namespace Quavira.Client;

public partial class UnitCore : RefCounted
{
	/// One MultiMesh's instances: STRIDE floats per slot in buf, ids[slot] and slotOf[id] for the
	/// n slots in use out of cap; dirty until flushed. smm is the optional shadow MultiMesh.
	private sealed class Batch
	{
		public MultiMesh mm, smm;
		public float[] buf = [];
		public int[] ids = [];
		public readonly Dictionary<int, int> slotOf = new();
		public int n, cap;
		public bool dirty;
	}

	/// The scene nodes showing batch b; vis is the visibility last set (-1: not set yet), y the
	/// nudge last applied.
	private sealed class MotionNodes
	{
		public int b;
		public Node3D mmi, smi;
		public int vis = -1;
		public float y;
	}

	/// Jitter probe history of one unit: the frame last sampled, samples in a row, drawn position and velocity.
	private sealed class Jit
	{
		public long frame;
		public int n;
		public Vector2 p, v;
	}

	/// A debris piece: flies, bounces, rests on the ground, and goes at end.
	private sealed class Shard
	{
		public Vector3 p, v, axis;
		public double spin, ground, s;
		public long t0, end;
		public bool rest;
	}

	/// A unit gone since the last audio take, for its death sound.
	private struct AGone
	{
		public int id, type, kind, owner;
		public Vector2 p;
		public double hp;
	}
}
