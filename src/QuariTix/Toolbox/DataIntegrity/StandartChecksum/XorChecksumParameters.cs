using System.Collections.Generic;
using System.Numerics;

namespace QuariTix.Toolbox.DataIntegrity.StandartChecksum;

using static System.Linq.Enumerable;
using System.Xml;

/// <summary>
/// Represents all checksum parameters that will be used in <see cref="XorChecksumAlgorithm{T}"/> implementations.
/// </summary>
/// <param name="width">
/// Bit length of the XOR checksum algorithm. Must be between <see cref="WidthMinimum"/> and <see cref="WidthMaximum"/>.
/// </param>
/// <param name="initial">
/// Initial seed value of type <typeparamref name="T"/> for the XOR checksum algorithm.
/// </param>
/// <typeparam name="T">
/// Unsigned integer type used for XOR calculation and <see cref="IBinaryInteger{TSelf}.Zero"/> value.
/// </typeparam>
public class XorChecksumParameters<T>(Type algorithmType, int width, T initial) : ChecksumParameters<T>(algorithmType, ParameterValidityCheck(width, initial), initial), IChecksumParametersCatatalog
    where T : IUnsignedNumber<T>, IBinaryInteger<T>, IMinMaxValue<T>, IBitwiseOperators<T, T, T>, IShiftOperators<T, int, T>
{
    /// <summary>
    /// Parameters for <see cref="XorChecksumAlgorithm{T}"/> itself.
    /// </summary>
    public XorChecksumParameters(int width, T initial) : this(typeof(XorChecksumAlgorithm<T>), width, initial)
    {
    }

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
    /// Accepts widths from 1 to 128 inclusive. Returns the width. The initial value is not compared against the width.
    /// </summary>
    private static int ParameterValidityCheck(int width, T initial)
    {
        if (width < WidthMinimum || width > WidthMaximum)
            throw new ArgumentOutOfRangeException(nameof(width), $"Width must be between {WidthMinimum}-{WidthMaximum} bits.");
        return width;
    }

    /// <summary>
    /// Yields null when the node has no attribute collection or lacks the named attribute.
    /// </summary>
    private static string? XmlNodeGetAttributeValue(XmlNode node, string attributeName) => node.Attributes?.GetNamedItem(attributeName)?.Value;

    /// <summary>
    /// Static method to read built-in predefined XOR checksum parameters.
    /// </summary>
    /// <returns>
    /// No built-in XOR checksum parameters are provided, so <see langword="null"/> is returned.
    /// </returns>
    public static IEnumerable<ChecksumParametersCatalogEntry> ReadPredefinedParameters()
    {
        // Returns null rather than an empty sequence. The catalog's type test reads this as no
        // presets, so no XOR entries are ever catalogued.
        return null!;
    }
}
