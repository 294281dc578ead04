/*
 * Caches per type whether RuntimeHelpers.IsReferenceOrContainsReferences holds, which a Type known
 * only at run time reaches through reflection.
 */
using System.Collections.Concurrent;

namespace Quavira.Sim.Content;

internal static class BlobUtil
{
	public static bool ContainsReferences(Type type) => ufc.GetOrAdd(type, t =>
		(bool)containsReferencesMethod.MakeGenericMethod(t).Invoke(null, null)!);
	static readonly ConcurrentDictionary<Type, bool> ufc = new();
	static readonly System.Reflection.MethodInfo containsReferencesMethod = typeof(System.Runtime.CompilerServices.RuntimeHelpers)
		.GetMethod(nameof(System.Runtime.CompilerServices.RuntimeHelpers.IsReferenceOrContainsReferences))!;
}
