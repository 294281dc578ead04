// Stand-in for the Godot engine's C# API, written for running the client classes without the engine.
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

/// Godot's Dictionary: insertion-ordered, keys compared by value (see Variant.Equals); reading a
/// missing key throws KeyNotFoundException and adding a present one throws ArgumentException.
public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
{
    readonly OrderedDictionary<Variant, Variant> _d = new();

    public Variant this[Variant key] { get => _d[key]; set => _d[key] = value; }
    public int Count => _d.Count;
    public void Add(Variant key, Variant value) => _d.Add(key, value);
    public bool ContainsKey(Variant key) => _d.ContainsKey(key);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _d.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Array : IEnumerable<Variant>
{
    readonly List<Variant> _l;

    public Array() => _l = new();
    public Array(IEnumerable<Variant> items) => _l = new(items);

    public Variant this[int index] { get => _l[index]; set => _l[index] = value; }
    public int Count => _l.Count;
    public void Add(Variant item) => _l.Add(item);

    /// Grows with nil entries or drops from the end.
    public void Resize(int newSize)
    {
        if (newSize < _l.Count) _l.RemoveRange(newSize, _l.Count - newSize);
        else _l.AddRange(new Variant[newSize - _l.Count]);
    }

    public IEnumerator<Variant> GetEnumerator() => _l.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Array<T> : IEnumerable<T>
{
    readonly List<T> _l = new();

    public void Add(T item) => _l.Add(item);
    public IEnumerator<T> GetEnumerator() => _l.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
