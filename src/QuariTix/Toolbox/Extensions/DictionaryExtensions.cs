using System;
using System.Collections.Generic;
using System.Linq;

namespace QuariTix.Toolbox.Extensions;

/// <summary>
/// Dictionary extensions.
/// </summary>
public static class DictionaryExtensions
{
    /// <summary>
    /// The first dictionary is copied first, and each later one overwrites matching keys. For
    /// example, {a:1}.MergeLeft({a:2}) gives {a:2}. The result is a new T that uses its own default
    /// comparer, and the inputs are left unchanged.
    /// </summary>
    public static T MergeLeft<T, K, V>(this T right, params IDictionary<K, V>[] rightOnes)
            where T : IDictionary<K, V>, new()
    {
        var result = new T();
        foreach (var dict in new IDictionary<K, V>[] { right }.Concat(rightOnes))
            foreach (var item in dict)
                result[item.Key] = item.Value;
        return result;
    }


    /// <summary>
    /// Gets or adds a dictionary's element. If any exists, gets the value, otherwhise set the value and returns it.
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TValue"></typeparam>
    /// <param name="dictionary"></param>
    /// <param name="key"></param>
    /// <param name="value"></param>
    /// <returns>TValue value</returns>
    public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
    {
        if (!dictionary.TryGetValue(key, out var outValue))
        {
            outValue = value;
            // Uses Add, so the key must still be absent when this runs.
            dictionary.Add(key, value);
        }
        return outValue;
    }

    /// <summary>
    /// Gets or adds a dictionary's element. If any exists, gets the value, otherwhise set the value and returns it.
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TValue"></typeparam>
    /// <param name="dictionary"></param>
    /// <param name="key"></param>
    /// <param name="valueCreator"></param>
    /// <returns></returns>
    public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueCreator)
    {
        // valueCreator runs before the lookup, so it is invoked even when the key already exists.
        return dictionary.GetOrAdd(key, valueCreator.Invoke(key));
    }

    public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
                   where TValue : new()
    {
        // A new TValue is constructed on every call, even when the key exists.
        return dictionary.GetOrAdd(key, new TValue());
    }
}
