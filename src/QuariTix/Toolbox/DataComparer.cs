/*
 * Compares values by content: two enumerables are equal when their elements match in order,
 * anything else uses its own Equals, and the non-generic members cast and forward to the generic
 * ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuariTix.Toolbox
{
    class DataComparer<T> : IEqualityComparer<T>, IEqualityComparer
    {
        public bool Equals(T x, T y)
        {
            // Sequences compare element by element, so distinct arrays with equal content are
            // equal.
            if (x is IEnumerable enumerable && y is IEnumerable other) return enumerable.Cast<object>().SequenceEqual(other.Cast<object>());
            // Reached too when only one side is enumerable.
            return x.Equals(y);
        }

        /// <summary>
        /// Folds element hashes from 0 so equal sequences hash alike, matching Equals.
        /// </summary>
        public int GetHashCode(T obj) => obj is IEnumerable enumerable ? enumerable.Cast<object>().Aggregate(0, (hash, item) => HashCode.Combine(hash, item)) : obj.GetHashCode();

        bool IEqualityComparer.Equals(object? x, object? y) => Equals((T)x!, (T)y!);
        int IEqualityComparer.GetHashCode(object obj) => GetHashCode((T)obj);
    }
}
