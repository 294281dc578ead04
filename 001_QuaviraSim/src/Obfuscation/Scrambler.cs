/*
 * Produces per-field 64-bit masks and reversibly XOR-encodes strings. Seed draws a fresh odd value
 * from a shared atomic counter. Next advances a mask by one xorshift64 step and falls back to Seed
 * for zero. Encode and Decode share caches: Encode records each string it returns by reference, so
 * decoding that same instance is a single lookup. Any other string is decoded from its leading key
 * character and cached by content.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;

namespace Obfuscation
{
    internal static class Scrambler
    {
    
        static long counter;
        public static ulong Seed()
        {
            // Interlocked gives every caller a distinct count, even across threads, and the
            // multiply and shift rounds spread neighbouring counts over all 64 bits.
            ulong c = (ulong)System.Threading.Interlocked.Increment(ref counter) * 0x9E3779B97F4A7C15;
            c=(c^(c>>30))*0xBF58476D1CE4E5B9ul;
            c=(c^(c>>27))*0x94D049BB133111EBul;
            // Setting the low bit keeps the seed nonzero, which Next depends on.
            return (c^(c>>31))|1ul;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ulong Next(ulong c)
        {
            if (c == 0) return Seed();
            c^=c<<13;c^=c>>7;c^=c<<17;
            return c;
        }

        static readonly ConcurrentDictionary<(string,int),string>encoded=new();

        public static string Encode(string c, ulong d)
        {
            if (c == null) return null;
            // The key is always 1..31; for example, d = 40 gives x = 10 and prefix character 74.
            int x = 1 + (int)(d % 31);
            if (encoded.TryGetValue((c, x), out var r)) return r;
            r=string.Create(c.Length + 1, (c, x), static (s, st) =>
            {
                s[0] = (char)(64 + st.x);
                for (int i = 0; i < st.c.Length; i++)
                {
                    char ch = st.c[i];
                    s[i+1] = ch < 128 ? (char)(ch ^ st.x) : ch;
                }
            });
            r = encoded.GetOrAdd((c, x), r);
            originals.TryAdd(r, c);
            return r;
        }
        static readonly ConcurrentDictionary<object,string>originals=new(ReferenceEqualityComparer.Instance);
        static readonly ConcurrentDictionary<string,string>decoded=new(StringComparer.Ordinal);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string Decode(string c)
        {
            if (c == null) return null;
            return originals.TryGetValue(c, out var s) ? s : DecodeSlow(c);
        }
        static string DecodeSlow(string c)
        {
            if (decoded.TryGetValue(c, out var r))return r;
            int x = c[0]-64;
            var y=string.Create(c.Length-1, (c, x), static (s, st) =>
            {
                for (int i=0;i<s.Length;i++)
                {
                    char ch = st.c[i + 1];
                    s[i] = ch < 128 ? (char)(ch ^ st.x) : ch;
                }
            });
            return decoded.GetOrAdd(c,string.IsInterned(y)??y);
        }
    }
}
