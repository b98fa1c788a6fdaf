/*
 * Maps a type to the type it wraps: a collection's element type, an enum's integral type, or
 * otherwise the type itself.
 */
using System;
using System.Collections;
using System.Linq;

namespace QuariTix.Toolbox.Extensions;

public static class TypeExtensions
{
    public static Type? GetUnderlyingType(this Type type)
    {
        if (type.GetInterface(typeof(IEnumerable).FullName!, true) != null)
        {
            // For Dictionary<K,V> this returns V.
            if (type.IsGenericType)
                return type.GetGenericArguments().LastOrDefault();
            // Non-generic, non-array collections such as ArrayList give null here.
            return type.GetElementType();
        }
        if (type.IsEnum)
            return Enum.GetUnderlyingType(type);
        return type;
    }
}
