/*
 * Conversions from objects: type changes through Convert.ChangeType, structure-to-bytes through
 * ByteUtils marshalling, and arrays to strings through each element's ToString.
 */
using System;
using System.Linq;
using QuariTix.Toolbox.Utilities;

namespace QuariTix.Toolbox.Extensions;

/// <summary>
/// Object extensions,
/// </summary>
public static class ObjectExtensions
{
    /// <summary>
    /// Converts object to T.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="value"></param>
    /// <returns></returns>
    public static T ConvertType<T>(this object value) where T : IConvertible => (T)Convert.ChangeType(value, typeof(T));

    public static byte[] ToByteArray(this object value) => ByteUtils.ToByteArray(value);

    public static string[] ToStringArray(this Array objectArray)
    {
        // OfType<object> drops null elements, so {1, null, 2} becomes "1, 2" once joined.
        return objectArray.OfType<object>().Select(o => o.ToString()).ToArray();
    }

    public static string ToCommaSeparatedString(this Array objectArray)
    {
        return String.Join(", ", objectArray.ToStringArray());
    }
}
