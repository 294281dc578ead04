namespace Quavira.Sim.Godot;

using System;
using System.Collections.Generic;



/// Port of godot-cpp's `core/templates/sort_array.h` — the specific sort
/// `Array::sort` and `Array::sort_custom` (so `.sort()`, `.sort_custom()`,
/// and `.max()`/`.min()` which route through it) use. Velvet uses this rather
/// than `System.Array.Sort` for Godot-parity.
///
/// Godot's algorithm is a *mix* of introsort, heapsort, and insertion sort —
/// so comparison ORDER (and therefore which equal-but-non-identical
/// elements end up where) differs from `Array.Sort`. Matching Godot needs
/// this port; see `GODOT_BUILTINS.md` §`{min,max}` and Note 7 for the
/// `var_sort` + tie-break chain in `Formation.cs` specifically.
public static class GodotSort
{
    /// Godot's `SortArray<T, Comparator, Validate=true>::sort_range`'s
    /// threshold constant — the cutoff from introsort to insertion sort.
    private const int IntrosortThreshold = 16;

    /// Sort `list` with a "less" predicate (the standard GDScript
    /// `arr.sort_custom(func(a, b): return a < b)` shape). Godot's Array
    /// sort orders by `less` — semantically like
    /// `Array.Sort(list, comparison)` where `comparison(a,b) = less(a,b)
    /// ? -1 : (less(b,a) ? 1 : 0)` — but the underlying algorithm
    /// (introsort+heapsort+insertion, and, more importantly for our
    /// tie-break chains, its *partition* — picking pivot and swapping)
    /// matches Godot, not `Array.Sort`. So we port it directly.
    public static void SortCustom<T>(IList<T> list, Func<T, T, bool> less)
    {
        // Lists of 0 or 1 element return without calling less.
        int count = list.Count;
        if (count < 2)
        {
            return;
        }

        // The sort runs on an array copy; the list is written back one index at a time, so it sees
        // one write per element.
        T[] buf = new T[count];
        list.CopyTo(buf, 0);
        new GodotSort.Sorter<T>(less).Sort(buf, count);
        for (int i = 0; i < count; i++)
        {
            list[i] = buf[i];
        }
    }

    /// `SortCustom` for a raw `T[]` — sorts in place, like Godot's
    /// `sort_range`.
    public static void SortCustom<T>(T[] arr, Func<T, T, bool> less)
    {
        if (arr.Length < 2)
        {
            return;
        }

        new GodotSort.Sorter<T>(less).Sort(arr, arr.Length);
    }

    /// `arr.sort()` framework form — `SortCustom` with the `Array.operator<`
    /// base comparator (see `Variant.Less` tier order).
    public static void Sort(GdArray a)
    {
        // Elements are compared with Variant.Less, so the order across mixed types follows that
        // tier order.
        SortCustom<object>(a, Variant.Less);
    }

    /// Typed form's `sort()` for integer arrays.
    public static void Sort(IList<long> a)
        => SortCustom<long>(a, (left, right) => left < right);

    /* ---- The algorithm, verbatim from godot-cpp sort_array.h ---- */

    private readonly struct Sorter<T0>
    {
        private readonly Func<T0, T0, bool> _less;

        public Sorter(Func<T0, T0, bool> less)
            => _less = less;

        /// Median of three values under `less`.
        private T0 MedianOf3(T0 a, T0 b, T0 c)
        {
            if (this._less(a, b))
            {
                if (this._less(b, c))
                {
                    return b;
                }

                if (this._less(a, c))
                {
                    return c;
                }

                return a;
            }

            if (this._less(a, c))
            {
                return a;
            }

            if (this._less(b, c))
            {
                return c;
            }

            return b;
        }

        /// <summary>
        /// Floor of log2(n). n must be at least 1, or the loop never ends. Example: BitLog(100) =
        /// 6.
        /// </summary>
        private static long BitLog(long n)
        {
            long k = 0;
            while (n != 1)
            {
                n >>= 1;
                k++;
            }

            return k;
        }

        private void PushHeap(long first, long holeIdx, long topIndex, T0 value, T0[] array)
        {
            long parent = (holeIdx - 1) / 2;
            // (holeIdx - 1) / 2 is computed before the holeIdx > topIndex check, so it is never
            // used once the hole reaches topIndex.
            while (holeIdx > topIndex && this._less(array[first + parent], value))
            {
                array[first + holeIdx] = array[first + parent];
                holeIdx = parent;
                parent = (holeIdx - 1) / 2;
            }
            array[first + holeIdx] = value;
        }

        private void PopHeap(long first, long last, long result, T0 value, T0[] array)
        {
            // The heap top moves to result; value then fills the hole, so value must already be
            // read out of result.
            array[result] = array[first];
            this.AdjustHeap(first, 0, last - first, value, array);
        }

        private void PopHeap(long first, long last, T0[] array)
        {
            this.PopHeap(first, last - 1, last - 1, array[last - 1], array);
        }

        private void AdjustHeap(long first, long holeIdx, long len, T0 value, T0[] array)
        {
            long topIndex = holeIdx;
            long secondChild = (2 * holeIdx) + 2;
            while (secondChild < len)
            {
                if (this._less(array[first + secondChild], array[first + (secondChild - 1)]))
                {
                    secondChild--;
                }

                array[first + holeIdx] = array[first + secondChild];
                holeIdx = secondChild;
                secondChild = 2 * (secondChild + 1);
            }
            // With an even length the last parent has one child, which the loop leaves out; this
            // step moves the hole into it.
            if (secondChild == len)
            {
                array[first + holeIdx] = array[first + (secondChild - 1)];
                holeIdx = secondChild - 1;
            }

            this.PushHeap(first, holeIdx, topIndex, value, array);
        }

        private void SortHeap(long first, long last, T0[] array)
        {
            while (last - first > 1)
            {
                this.PopHeap(first, last, array);
                last--;
            }
        }

        private void MakeHeap(long first, long last, T0[] array)
        {
            if (last - first < 2)
            {
                return;
            }

            long len = last - first;
            long parent = (len - 2) / 2;
            while (true)
            {
                this.AdjustHeap(first, parent, len, array[first + parent], array);
                if (parent == 0)
                {
                    break;
                }

                parent--;
            }
        }

        private void PartialSort(long first, long last, long middle, T0[] array)
        {
            this.MakeHeap(first, middle, array);
            for (long i = middle; i < last; i++)
            {
                // Only elements strictly less than the heap top replace it; equal ones stay
                // outside the sorted prefix.
                if (this._less(array[i], array[first]))
                {
                    this.PopHeap(first, middle, i, array[i], array);
                }
            }

            this.SortHeap(first, middle, array);
        }

        private long Partitioner(long first, long last, T0 pivot, T0[] array)
        {
            long lower = first;
            long unmodifiedLast = last;

            while (true)
            {
                while (this._less(array[first], pivot))
                {
                    // The bounds checks let a predicate that is not a strict weak order run
                    // without going off the range.
                    if (first == unmodifiedLast - 1)
                    {
                        break; /* Can't go past the end */
                    }

                    first++;
                }

                last--;
                while (this._less(pivot, array[last]))
                {
                    if (last == lower)
                    {
                        break; /* Can't go past the beginning */
                    }

                    last--;
                }

                if (first >= last)
                {
                    return first; /* End of loop */
                }

                /* swap first and last */
                (array[last], array[first]) = (array[first], array[last]);
                first++;
            }
        }

        private void IntroSortLoop(long first, long last, T0[] array, long maxDepth)
        {
            while (last - first > IntrosortThreshold)
            {
                if (maxDepth == 0)
                {
                    // A range left unsorted by the depth limit is heap-sorted.
                    this.PartialSort(first, last, last, array); /* Depth limit reached, switch to heap sort */
                    return;
                }

                maxDepth--;
                // The pivot is a copy of the median value, not an index, so swaps in Partitioner
                // do not move it.
                long splitPoint = this.Partitioner(first, last, this.MedianOf3(array[first], array[first + ((last - first) / 2)], array[last - 1]), array);
                // The right part is handled by recursion and the left by the loop.
                this.IntroSortLoop(splitPoint, last, array, maxDepth);
                last = splitPoint;
            }
        }

        private void UnguardedLinearInsert(long last, T0 value, T0[] array)
        {
            long next = last - 1;
            while (this._less(value, array[next]))
            {
                // next == 0 stops the scan at index 0 of the whole array, not at the range start;
                // values only go that far when nothing smaller lies before them.
                if (next == 0)
                {
                    break;
                }

                array[last] = array[next];
                last = next;
                next--;
            }
            array[last] = value;
        }

        private void LinearInsert(long first, long last, T0[] array)
        {
            T0 tmp = array[last];
            if (this._less(tmp, array[first]))
            {
                for (long i = last; i > first; i--)
                {
                    array[i] = array[i - 1];
                }

                array[first] = tmp;
            }
            else
            {
                this.UnguardedLinearInsert(last, tmp, array);
            }
        }

        private void InsertionSort(long first, long last, T0[] array)
        {
            if (first == last)
            {
                return; /* Zero-length array. */
            }

            for (long i = first + 1; i != last; i++)
            {
                LinearInsert(first, i, array);
            }
        }

        private void UnguardedInsertionSort(long first, long last, T0[] array)
        {
            for (long i = first; i != last; i++)
            {
                this.UnguardedLinearInsert(i, array[i], array);
            }
        }

        private void FinalInsertionSort(long first, long last, T0[] array)
        {
            if (last - first > IntrosortThreshold)
            {
                // Only the first 16 elements get the guarded sort; after partitioning, any smaller
                // element lies within that prefix, so the rest can use the unguarded insert.
                InsertionSort(first, first + IntrosortThreshold, array);
                this.UnguardedInsertionSort(first + IntrosortThreshold, last, array);
            }
            else
            {
                InsertionSort(first, last, array);
            }
        }


        public void Sort(T0[] array, long len)
        {
            if (len == 0)
            {
                return;
            }

            // The depth limit is 2 * floor(log2(len)); for 1000 elements that is 18 partition
            // levels before the heap sort takes over.
            this.IntroSortLoop(0, len, array, (Sorter<T0>.BitLog(len) * 2));
            this.FinalInsertionSort(0, len, array);
        }
    }
}
