using System.Collections.Generic;

namespace QuariTix.Toolbox.Extensions;

public static class Collection
{
    public static void Swap<T>(this ICollection<T> collection, T oldItem, T newItem)
    {
        if (collection is IList<T> list)
        {
            int index = list.IndexOf(oldItem);
            list.RemoveAt(index);
            list.Insert(index, newItem);
        }
        else
        {
            collection.Remove(oldItem);
            collection.Add(newItem);
        }
    }
}
