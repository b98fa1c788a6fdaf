/*
 * Replaces one item with another in a collection, keeping the old item's position when the
 * collection is a list.
 */
using System.Collections.Generic;

namespace QuariTix.Toolbox.Extensions;

public static class Collection
{
    public static void Swap<T>(this ICollection<T> collection, T oldItem, T newItem)
    {
        if (collection is IList<T> list)
        {
            int index = list.IndexOf(oldItem);
            if (index >= 0) list.RemoveAt(index);
            // If oldItem is absent (index -1), newItem is appended at the end instead.
            list.Insert(index >= 0 ? index : list.Count, newItem);
        }
        else
        {
            // Without a list, newItem lands wherever Add puts it, even if oldItem was missing.
            collection.Remove(oldItem);
            collection.Add(newItem);
        }
    }
}
