using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Godot;
using Quavira.Sim.Godot;
using Variant = Godot.Variant;

namespace Quavira.Client
{
	/// <summary>Generic, path-based window onto the running sim, for editing.
	/// A path is a slash-separated walk from the world root: public members by
	/// reflection, dictionaries by key — a numeric key prints like "3", an
	/// entity handle like "#7" — and lists by index.</summary>
	public static class SimFacade
	{
		const BindingFlags FJ = BindingFlags.Public | BindingFlags.Instance;

		public static object Resolve(Sim.Sim.SimWorld w, string path)
		{
			object o = w;
			if (path == "" || path == "/") return o;
			foreach (var seg in path.Split('/'))
			{
				if (o == null) return null;
				o = Step(w, o, seg);
			}
			return o;
		}

		static object Step(Sim.Sim.SimWorld w, object o, string seg)
		{
			// A "#" segment resolves against the world's entity table wherever it appears in the
			// path, so the object walked so far is ignored.
			if (seg.StartsWith('#') && long.TryParse(seg[1..], out long hid))
				return w.entities.Get(hid);                       // entity handle, printed "#7"
			if (o is GdDict d)
			{
				// Numeric keys are tried as long first because sim dictionaries store integer keys
				// as 64-bit; if absent, the raw string key is tried.
				if (long.TryParse(seg, out long n) && d.Has(n)) return d[n];
				return d.Get(seg);
			}
			if (o is IList list && int.TryParse(seg, out int i))
				return i >= 0 && i < list.Count ? list[i] : null;
			var t = o.GetType();
			var f = t.GetField(seg, FJ);
			if (f != null) return f.GetValue(o);
			var p = t.GetProperty(seg, FJ);
			if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(o);
			if (o is IDictionary id) // other dictionaries, matched by printed key
				foreach (DictionaryEntry kv in id)
					if (kv.Key?.ToString() == seg) return kv.Value;
			return null;
		}

		/// <summary>Read a value as a Variant graph the spawned client can convert. Entities
		/// within depth become their public fields; beyond it they become
		/// handles, and other sim references become their type names.</summary>
		public static Variant Get(Sim.Sim.SimWorld w, string path) => ToGodot(Resolve(w, path), 1);

		public static Variant ToGodot(object v, int depth)
		{
			if (v == null) return default;
			if (v is Sim.Sim.SimEntity e && depth <= 0)
				return "#" + e.id;                                // handle, printed "#7" in editor
			if (v is string || v is long || v is double || v is bool || v is int
				|| v is float || v is Vec2 || v is Vec2i || v is Sim.Godot.Rect2
				|| v is GdArray || v is GdDict)
				try { return SimBridge.ToGodot(v); }
				catch (Exception) when (v is GdArray || v is GdDict) { }
			if (v is Enum) return Convert.ToInt64(v);
			if (v is IList list)
			{
				var a = new Godot.Collections.Array();
				foreach (var x in list) a.Add(ToGodot(x, depth - 1));
				return a;
			}
			if (v is GdDict sd)
			{
				var g = new Godot.Collections.Dictionary();
				// Keys are converted at depth 0 so entity keys print as handles like "#7" rather
				// than expanding into field maps.
				foreach (var kv in sd) g[ToGodot(kv.Key, 0)] = ToGodot(kv.Value, depth - 1);
				return g;
			}
			// Past the depth limit non-entity objects collapse to their type name, which bounds
			// output size and stops reference cycles.
			if (depth <= 0) return v.GetType().Name;              // sim reference
			var m = new Godot.Collections.Dictionary();
			foreach (var f in v.GetType().GetFields(FJ))          // public fields, skipping the world
			{
				var fv = f.GetValue(v);
				// The world is skipped so a back-reference never expands the whole sim inside a
				// single read.
				if (fv is Sim.Sim.SimWorld) continue;
				m[f.Name] = ToGodot(fv, depth - 1);
			}
			return m;
		}

		/// <summary>Write a value from the spawned client back into the sim.</summary>
		public static bool Set(Sim.Sim.SimWorld w, string path, Variant value) => Put(w, path, SimBridge.ToSim(value));

		/// <summary>Store an already-converted value at a path; a struct parent reached by
		/// reflection is a boxed copy, so it is stored back into its own parent in turn.</summary>
		static bool Put(Sim.Sim.SimWorld w, string path, object v)
		{
			int k = path.LastIndexOf('/');
			// A path without a slash names a member of the world itself.
			object parent = k < 0 ? w : Resolve(w, path[..k]);
			string last = k < 0 ? path : path[(k + 1)..];
			if (parent == null) return false;
			// A numeric last segment writes a long key, matching how Step looks dictionary entries
			// up, so "3" and 3 never become separate entries.
			if (parent is GdDict d) { d[long.TryParse(last, out long n) ? n : (object)last] = v; return true; }
			if (parent is IList list && int.TryParse(last, out int i) && i >= 0 && i < list.Count)
			{ list[i] = v; return true; }
			var f = parent.GetType().GetField(last, FJ);
			if (f == null) return false;
			f.SetValue(parent, Coerce(v, f.FieldType));
			return !parent.GetType().IsValueType || k < 0 || Put(w, path[..k], parent);
		}

		/// <summary>Invoke a method on the target; parameters are supplied in order and
		/// the rest default. Returns the call's value as a generic read
		/// (<see cref="ToGodot(object,int)"/>), or a default Variant if it returned nothing.</summary>
		public static Variant Call(Sim.Sim.SimWorld w, string path, Godot.Collections.Array args)
		{
			int k = path.LastIndexOf('/');
			object parent = k < 0 ? w : Resolve(w, path[..k]);
			string last = k < 0 ? path : path[(k + 1)..];
			if (parent == null) return default;
			var a = new object[args.Count];
			for (int i = 0; i < args.Count; i++)
			{
				var x = args[i];
				// String arguments starting with "#" are resolved as entity handles, so a literal
				// string beginning with "#" cannot be passed.
				a[i] = x.VariantType == Variant.Type.String && x.AsString().StartsWith('#')
					? Resolve(w, x.AsString()) : SimBridge.ToSim(x);
			}
			var ms = parent.GetType().GetMethods(FJ);
			foreach (var m in ms)                                 // match by name and arity
			{
				if (m.Name != last) continue;
				var ps = m.GetParameters();
				if (ps.Length < a.Length) continue;
				// An overload is considered only if every parameter beyond those supplied has a
				// default value.
				if (ps.Skip(a.Length).Any(q => !q.HasDefaultValue)) continue;
				var aa = new object[ps.Length];
				bool ok = true;
				for (int i = 0; i < ps.Length && ok; i++)
				{
					if (i >= a.Length) { aa[i] = ps[i].DefaultValue; continue; }
					aa[i] = Coerce(a[i], ps[i].ParameterType);
					// A null is accepted only for reference-type parameters; otherwise the coerced
					// value must already match, so a failed coercion rejects this overload and the
					// next one is tried.
					ok = aa[i] == null ? !ps[i].ParameterType.IsValueType : ps[i].ParameterType.IsInstanceOfType(aa[i]);
				}
				// The first matching overload in reflection order wins, which is not guaranteed to
				// be the most specific.
				if (ok) return ToGodot(m.Invoke(parent, aa), 1);
			}
			GD.PushError($"no method {last} taking {a.Length}+ args on {parent.GetType().Name}");
			return default;
		}

		/// <summary>Adapt a read value to a member's declared type: the case that
		/// matters is numeric — the protocol carries ints as 64-bit, the sim uses
		/// int/float, and reflection's SetValue will not convert between those.</summary>
		static object Coerce(object v, Type t)
		{
			if (v == null || t.IsInstanceOfType(v)) return v;
			try
			{
				if (t == typeof(long)) return Convert.ToInt64(v);
				if (t == typeof(int)) return Convert.ToInt32(v);
				if (t == typeof(double)) return Convert.ToDouble(v);
				if (t == typeof(float)) return Convert.ToSingle(v);
				if (t == typeof(bool)) return Convert.ToBoolean(v);
				if (t == typeof(string)) return v.ToString();
			}
			catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { }
			// Failed or unsupported conversions return the value unchanged, so the caller's type
			// check or SetValue decides whether it fits.
			return v;                                             // enums, sim values
		}
	}
}
