/*
 * Collection helpers: bulk adding, a read-only view that wraps a collection without copying it,
 * and list deconstruction that fills positions past the list's end with the type's default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuariTix.Toolbox.Extensions;

public static class CollectionExtensions
{
    public static void AddRange<T>(this ICollection<T> destination, IEnumerable<T> source)
    {
        foreach (var item in source)
            destination.Add(item);
    }

    public static IReadOnlyCollection<T> AsReadOnly<T>(this ICollection<T> source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));

        // A collection that already implements IReadOnlyCollection is returned as is; otherwise
        // the adapter forwards Count and enumeration to the source, so later changes to it show
        // through the view.
        return source as IReadOnlyCollection<T> ?? new ReadOnlyCollectionAdapter<T>(source);
    }

    private class ReadOnlyCollectionAdapter<T> : IReadOnlyCollection<T>
    {
        private readonly ICollection<T> Source;

        public int Count => Source.Count;

        public ReadOnlyCollectionAdapter(ICollection<T> source)
        {
            Source = source;
        }

        public IEnumerator<T> GetEnumerator() => Source.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }



    public static void Deconstruct<T>(this IList<T> list, out T first, out T second)
    {
        first = list.Count > 0 ? list[0] : default;
        second = list.Count > 1 ? list[1] : default;
    }

    public static void Deconstruct<T>(this IList<T> list, out T first, out T second, out T third)
    {
        first = list.Count > 0 ? list[0] : default;
        second = list.Count > 1 ? list[1] : default;
        third = list.Count > 2 ? list[2] : default;
    }

    public static void Deconstruct<T>(this IList<T> list, out T first, out T second, out IList<T> rest)
    {
        first = list.Count > 0 ? list[0] : default;
        second = list.Count > 1 ? list[1] : default;
        // Rest is a new list of the items after the second; a three-item list gives one element,
        // and a list of two or fewer gives an empty list.
        rest = list.Skip(2).ToList();

    }
}
