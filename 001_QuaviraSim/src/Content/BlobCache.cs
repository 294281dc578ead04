/*
 * Memoizes one value per key; racing first callers may each run the factory, but all get the
 * stored value.
 */
using System.Collections.Concurrent;

namespace Quavira.Sim.Content;

sealed class BlobCache<K, V>
	where K : notnull
{
	readonly ConcurrentDictionary<K, V> cache = new();

	public V Get(K key, Func<K, V> factory)
	{
		if (cache.TryGetValue(key, out var value))
			{ return value; }
		return cache.GetOrAdd(key, factory);
	}
}
