using System.Collections.Generic;
using System.Numerics;

namespace QuariTix.Toolbox.DataIntegrity.StandartChecksum;

using static System.Linq.Enumerable;
using System.Xml;

/// <summary>
/// Represents all checksum parameters that will be used in <see cref="SumChecksumAlgorithm{T}"/> implementations.
/// </summary>
/// <param name="width">
/// Bit length of the sum checksum algorithm. Must be between <see cref="WidthMinimum"/> and <see cref="WidthMaximum"/>.
/// </param>
/// <param name="initial">
/// Initial seed value of type <typeparamref name="T"/> for the sum checksum algorithm.
/// </param>
/// <typeparam name="T">
/// Unsigned integer type used for sum calculation and <see cref="IBinaryInteger{TSelf}.Zero"/> value.
/// </typeparam>
public class SumChecksumParameters<T>(int width, T initial) : ChecksumParameters<T>(typeof(SumChecksumAlgorithm<T>), ParameterValidityCheck(width, initial), initial), IChecksumParametersCatatalog
    where T : IUnsignedNumber<T>, IBinaryInteger<T>, IMinMaxValue<T>, IBitwiseOperators<T, T, T>, IShiftOperators<T, int, T>
{
    /// <summary>
    /// Gets the minimum allowable bit length.
    /// </summary>
    public static readonly int WidthMinimum = 1;

    /// <summary>
    /// Gets the maximum allowable bit length.
    /// </summary>
    /// <remarks>It is still 128-bit, but its primarily designed for 64-bit calculations. Yet some availability for specified cases still can be applied.</remarks>
    public static readonly int WidthMaximum = 128;


    /// <summary>
    /// Returns mask value calculated from current <see cref="ChecksumParameters{T}.Width"/>.
    /// </summary>
    public T Mask { get; } = width >= T.Zero.GetByteCount() * 8 ? T.MaxValue : (T.One << width) - T.One;

    /// <summary>
    /// Returns where <see cref="ChecksumParameters{T}.Width"/> stored bit-value is stored.
    /// </summary>
    public T TopBit { get; } = T.One << (width - 1);

    /// <summary>
    /// Returns amount of bytes current bit length is represented.
    /// </summary>
    public int Bytes { get; } = (width + 7) >> 3;

    /// <summary>
    /// Accepts widths from 1 to 128 inclusive. Returns the width. The initial value is not checked against the width.
    /// </summary>
    private static int ParameterValidityCheck(int width, T initial)
    {
        if (width < WidthMinimum || width > WidthMaximum)
            throw new ArgumentOutOfRangeException(nameof(width), $"Width must be between {WidthMinimum}-{WidthMaximum} bits.");
        return width;
    }

    /// <summary>
    /// Yields null both when the node has no attribute collection and when the named attribute is
    /// absent.
    /// </summary>
    private static string? XmlNodeGetAttributeValue(XmlNode node, string attributeName) => node.Attributes?.GetNamedItem(attributeName)?.Value;

    /// <summary>
    /// Static method to read built-in predefined sum checksum parameters.
    /// </summary>
    /// <returns>
    /// No built-in sum checksum parameters are provided, so <see langword="null"/> is returned.
    /// </returns>
    public static IEnumerable<ChecksumParametersCatalogEntry> ReadPredefinedParameters()
    {
        // Returns null rather than an empty sequence. The catalog's type test treats this as no
        // presets, so no sum entries are ever catalogued.
        return null!;
    }
}
