/*
 * Extension helpers for dictionaries and lists, plus a read-only view over a List<T> that reads it
 * forwards or backwards. RotateToStartWith finds an element's index and hands it to
 * RotateToNewOrigin, which rotates the list in place with three ReverseSublist calls. The view
 * maps each index through its flag, and its enumerator walks those mapped indices, so enumeration
 * follows the view's order without copying the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

internal static class CollectionUtils
{
    public static K ReverseLookup<K, V>(this Dictionary<K, V> dict, V value)
    {
        var comparer = EqualityComparer<V>.Default;
        // When no entry matches, FirstOrDefault yields a default pair, so the result is
        // default(K). With several matches, the first in the dictionary's enumeration order wins.
        return dict.FirstOrDefault(x => comparer.Equals(x.Value, value)).Key;
    }

    public static void SortBy<T, K>(this List<T> list, Func<T, K> projection)
        where K : IComparable<K>
    {
        // List.Sort is not stable, so items with equal projected keys may change their relative
        // order. The projection runs twice per comparison.
        list.Sort((a, b) => projection(a).CompareTo(projection(b)));
    }

    /// <summary>
    /// This method rotates the list so that the first element specified by <paramref name="newStart" />
    /// becomes the first element of the list.
    /// Careful, the rotation is left.
    /// </summary>
    /// <param name="newStart">
    /// The element after this method call will become the first element the list.
    /// </param>
    public static void RotateToStartWith<T>(this IList<T> list, T newStart)
    {
        // IndexOf returns the first match, so with duplicates the rotation starts at the earliest
        // occurrence.
        var oldIdx = list.IndexOf(newStart);
        if (oldIdx == -1)
        {
            throw new ArgumentException("Element not present in the list.");
        }
        list.RotateToNewOrigin(oldIdx);
    }

    public static void RotateToNewOrigin<T>(this IList<T> list, int newZeroIdx)
    {
        // Reverse [0, k), then reverse [k, n), then reverse all. For [a,b,c,d,e] with k=2 this
        // gives [b,a,c,d,e], then [b,a,e,d,c], then [c,d,e,a,b], so the element at k ends up at
        // index 0.
        list.ReverseSublist(0, newZeroIdx);
        list.ReverseSublist(newZeroIdx, list.Count);
        list.ReverseSublist(0, list.Count);
    }
    
    public static void ReverseSublist<T>(this IList<T> list, int from, int to)
    {
        // The bound is exclusive, so the decrement makes it the last index. Swaps move inward
        // until the ends meet, and an empty or one-element range does nothing.
        to--;
        for (; from < to; from++, to--)
        {
            var temp = list[from];
            list[from] = list[to];
            list[to] = temp;
        }
    }
}

/// <summary>
/// Keeps a reference to the list, not a copy, so later changes to the list show through the view.
/// </summary>
public struct ReversableListView<T> : IEnumerable<T>
{
    private readonly List<T> data;
    private readonly bool isReversed;
    
    private ReversableListView(List<T> data, bool isReversed)
    {
        this.data = data;
        this.isReversed = isReversed;
    }

    public static ReversableListView<T> CreateNonreversed(List<T> data)
    {
        return new(data, false);
    }
    
    public static ReversableListView<T> CreateReversed(List<T> data)
    {
        return new(data, true);
    }

    public IEnumerator<T> GetEnumerator()
    {
        return new ReversableListEnumerator<T>(this);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return new ReversableListEnumerator<T>(this);
    }

    /// <summary>
    /// In reversed mode index 0 maps to the last element. With Count 4, idx 1 reads data[2].
    /// </summary>
    public T this[int idx] => !isReversed ? data[idx] : data[data.Count - idx - 1];
    public int Count => data.Count;

    private class ReversableListEnumerator<D> : IEnumerator<D>
    {
        private readonly ReversableListView<D> list;
        private int idx;

        internal ReversableListEnumerator(ReversableListView<D> list)
        {
            this.list = list;
            idx = -1;
        }

        public D Current => list[idx];

        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            // The index starts at -1, so the first MoveNext lands on 0. Current is only meaningful
            // after MoveNext returned true.
            return ++idx < list.Count;
        }

        public void Reset()
        {
            idx = -1;
        }

        public void Dispose()
        {
        }
    }
}
