/*
 * Holds the state every simulation entity carries: id, kind, owner and team, position, health, its
 * definition dict, vision range, class tags and fog bookkeeping. Code elsewhere reads these fields
 * directly, for example the gate logic reads alive, pos, def and edge_distance.
 */
using Quavira.Sim.Godot;

namespace Quavira.Sim.Sim
{
	// Simulation entities: def is the tuned definition; type-specific data lives in the subclasses
	// and in the def dicts.
	public class SimEntity
	{
		public long id;
		public string type_key { get => Obfuscation.Scrambler.Decode(_type_key); set { _type_key_seed = Obfuscation.Scrambler.Next(_type_key_seed); _type_key = Obfuscation.Scrambler.Encode(value, _type_key_seed); } } ulong _type_key_seed; string _type_key = Obfuscation.Scrambler.Encode(ait.akl.f(), 1ul); public long kind;
		public static class Kind { public const long UNIT = 0, BUILDING = 1, PROJECTILE = 2; }
		public long type_id;
		public long owner;
		public long team;
		ObfVec2 _pos; public Vec2 pos { get => _pos.Get; set => _pos.Set(value); }
		ObfF64 _hp = new ObfF64(1.0); public double hp { get => _hp.Get; set => _hp.Set(value); }
		public double max_hp = 1.0;
		public bool alive = true;
		public Godot.GdDict def = new Godot.GdDict();   // entity carries its def for cheap hot-path reads
		public double vision = 0.0;
		public Godot.GdArray classes = new Godot.GdArray();
		/// <summary>
		/// Linear scan of the class tags, so its cost grows with the number of classes.
		/// </summary>
		public bool has_class(string c) { return classes.Contains(c); }
		/// <summary>
		/// The base measure runs from the point to pos, so a point 3 units from pos gives 3; a
		/// subclass can override it to measure to its own outline.
		/// </summary>
		public virtual double edge_distance(Vec2 p) { return p.distance_to(pos); }
		public long fog_cx = 0, fog_cz = 0, fog_r = -1, fog_team = 0;
		public System.Collections.Generic.List<int> hit_ids = new System.Collections.Generic.List<int>(); public System.Collections.Generic.List<double> hit_dmg = new System.Collections.Generic.List<double>(); public System.Collections.Generic.List<int> hit_tick = new System.Collections.Generic.List<int>();
	}
}
