/*
 * Adds LINQ-style helpers for sequences: wrapping one value, pairing items with positions, finding
 * a position, dropping nulls, and taking a prefix cut off by a test on each item or on a running
 * total. These helpers are deferred or read only as many items as they need.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuariTix.Toolbox.Extensions;

public static class EnumerableExtensions
{
    public static IEnumerable<T> Yield<T>(this T item)
    {
        yield return item;
    }

    public static IEnumerable<(T item, int index)> WithIndex<T>(this IEnumerable<T> items)
    {
        return items.Select((item, index) => (item, index));
    }
    
    /// <summary>
    /// Each item is paired with its position and the matches are kept. DefaultIfEmpty supplies
    /// index -1 so First never throws. Searching "a" in ["a","b","a"] stops at the first match and
    /// gives 0.
    /// </summary>
    public static int IndexOf<T>(this IEnumerable<T> items, T value, IEqualityComparer<T> comparer)
    {
        return items
            .Select((item, index) => (item, index))
            .Where(pair => comparer.Equals(pair.item, value))
            .DefaultIfEmpty((default!, -1))
            .First()
            .index;
    }
    
    public static int IndexOf<T>(this IEnumerable<T> items, T value)
    {
        return items.IndexOf(value, EqualityComparer<T>.Default);
    }
    
    public static IEnumerable<T> NotNull<T>(this IEnumerable<T> items)
    {
        return items
            .Where(item => item != null)
            .Select(item => item);
    }
    
    public static IEnumerable<T> TakeWhileInclusive<T>(this IEnumerable<T> items, Func<T, bool> predicate)
    {
        foreach (var item in items)
        {
            // The first item that fails the test is still returned before stopping, so 1,2,5,3
            // with x<3 gives 1,2,5.
            if (!predicate(item))
            {
                yield return item;
                break;
            }
            
            yield return item;
        }
    }

    public static IEnumerable<TSource> TakeWhileAggregate<TSource, TAccumulate>(this IEnumerable<TSource> items, TAccumulate seed, Func<TAccumulate, TSource, TAccumulate> func, Func<TAccumulate, bool> predicate)
    {
        TAccumulate accumulator = seed;
        foreach (TSource src in items)
        {
            accumulator = func(accumulator, src);
            // The test sees the total including the current item, so summing 2,2,2 while the total
            // is at most 5 yields 2,2.
            if (predicate(accumulator))
                yield return src;
            else
                break;
        }
    }
    
    public static bool HaveMultipleItems<T>(this IEnumerable<T> items)
    {
        // At most two items are read, so this also works on endless sequences.
        return items.Skip(1).Any();
    }
    
    public static bool HaveMultipleItems<T>(this IEnumerable<T> items, Func<T, bool> predicate)
    {
        return items.Where(predicate).HaveMultipleItems();
    }
}
