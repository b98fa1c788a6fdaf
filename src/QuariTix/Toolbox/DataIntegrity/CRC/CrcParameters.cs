using System.Collections.Generic;
using System.Numerics;

namespace QuariTix.Toolbox.DataIntegrity.CRC;

using static System.Linq.Enumerable;
using System.Reflection;

/// <summary>
/// Represents all checksum parameters that will be used in <see cref="CrcAlgorithm{T}"/> implementations.
/// </summary>
/// <param name="width">
/// Bit length of the cyclic redundancy check (CRC) algorithm. Must be between <see cref="WidthMinimum"/> and <see cref="WidthMaximum"/>.
/// </param>
/// <param name="poly">
/// Bit polynomial value.
/// </param>
/// <param name="initial">
/// Initial seed value of type <typeparamref name="T"/>..
/// </param>
/// <param name="xorOut">
/// XorOutput bit mask of type <typeparamref name="T"/>.
/// </param>
/// <param name="reflectIn">
/// Represents whether all the bits for each 8-bit of input array will be reflected: https://stackoverflow.com/a/7579120.
/// </param>
/// <param name="reflectOut">
/// Same as <paramref name="reflectIn"/>, represents whether all the bits of calculation output will be reflected: https://stackoverflow.com/a/7579120.
/// </param>
/// <typeparam name="T">
/// Unsigned integer type used for calculation and <see cref="IBinaryInteger{TSelf}.Zero"/> value.
/// </typeparam>
/// <seealso cref="IChecksumParameters"/>
/// <seealso cref="IChecksumParameters{T}"/>
public class CrcParameters<T>(int width, T poly, T initial, T xorOut, bool reflectIn, bool reflectOut) : ChecksumParameters<T>(typeof(CrcAlgorithm<T>), ParameterValidityCheck(width, poly, initial, xorOut), initial), IChecksumParametersCatatalog
    where T : IUnsignedNumber<T>, IBinaryInteger<T>, IMinMaxValue<T>, IBitwiseOperators<T, T, T>, IShiftOperators<T, int, T>
{
    /// <summary>
    /// Gets the minimum allowable bit length.
    /// NOTE: 1,2 bits are supported by CRC algorithms, too. Yet, these is not possible to represent with standard byte to uint conversion.
    /// </summary>
    public static readonly int WidthMinimum = 3;

    /// <summary>
    /// Gets the maximum allowable bit length.
    /// NOTE: It is still 128-bit, but its primarily designed by ECMA-182 for 64-bit calculations. Yet some availability for specified cases still can be applied.
    /// </summary>
    public static readonly int WidthMaximum = 128;

    /// <summary>
    /// Gets the value of the polynomial used for CRC calculations with the specified <see cref="ChecksumParameters{T}.Width"/>.
    /// </summary>
    public T Polynomial { get; } = poly;

    /// <summary>
    /// Represents value that will be XOR-ed with the result before always will be returned via <see cref="CrcAlgorithm{T}.GetResult"/>.
    /// </summary>
    public T XorOutValue { get; } = xorOut;

    /// <summary>
    /// Represents whether all the bits for each 8-bit of input array will be reflected: https://stackoverflow.com/a/7579120.
    /// </summary>
    public bool ReflectIn { get; } = reflectIn;

    /// <summary>
    /// Same as <see cref="ReflectIn"/>, represents whether all the bits of calculation output will be reflected: https://stackoverflow.com/a/7579120.
    /// </summary>
    public bool ReflectOut { get; } = reflectOut;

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
    /// Accepts widths from 3 to 128 inclusive and returns the width. Polynomial, initial and xorOut
    /// values are not checked here.
    /// </summary>
    private static int ParameterValidityCheck(int width, T poly, T initial, T xorOut)
    {
        if (width < WidthMinimum || width > WidthMaximum)
            throw new ArgumentOutOfRangeException(nameof(width), $"Width must be between {WidthMinimum}-{WidthMaximum} bits.");
        return width;
    }

    /// <summary>
    /// Null when the node has no attributes or lacks the named one.
    /// </summary>
    private static string? XmlNodeGetAttributeValue(System.Xml.XmlNode node, string attributeName) => node.Attributes?.GetNamedItem(attributeName)?.Value;


    /// <summary>
    /// This function reads all the supported by built-in CRC catalog which are the predefined CRC checksum parameters.
    /// The parameters are stored in the internal built-in library resource for ready to use.
    /// </summary>
    /// <returns>
    /// List of all the <see cref="ChecksumParametersCatalogEntry"/> entries.
    /// </returns>
    public static IEnumerable<ChecksumParametersCatalogEntry> ReadPredefinedParameters()
    {
        // Resources are looked up in the assembly holding this code, not in the caller's assembly.
        var assembly = Assembly.GetExecutingAssembly();
        // The resource name must match exactly. When the resource is absent, the method yields
        // nothing instead of throwing. The stream is disposed once enumeration ends or the
        // enumerator is disposed.
        using var predefinedCrcParametersStream = assembly.GetManifestResourceStream("BrariDor.Toolbox.DataIntegrity.Catalogs.CrcCatalog.xml");
        if (predefinedCrcParametersStream is null) yield break;

        var reader = System.Xml.XmlReader.Create(predefinedCrcParametersStream, new System.Xml.XmlReaderSettings
        {
            IgnoreComments = true,
            Async = false
        });

        var predefinedCrcParametersXmlDocument = new System.Xml.XmlDocument();
        // Malformed XML throws here. Because the catalog enumerates this from its static
        // constructor, the error surfaces as TypeInitializationException.
        predefinedCrcParametersXmlDocument.Load(reader);
        var documentRoot = predefinedCrcParametersXmlDocument.DocumentElement;

        // A document without a root element yields no entries.
        if (documentRoot is null) yield break;

        // Only direct children of the root named CrcAlgorithm are read. Other elements are
        // ignored.
        foreach (System.Xml.XmlNode node in documentRoot.SelectNodes("CrcAlgorithm")?.Cast<System.Xml.XmlNode>() ?? Empty<System.Xml.XmlNode>())
        {
            var name = XmlNodeGetAttributeValue(node, "name");
            // An entry lacking a name or an integer width is skipped silently rather than failing
            // the whole load.
            if (name is null || XmlNodeGetAttributeValue(node, "width") is null || !int.TryParse(XmlNodeGetAttributeValue(node, "width"), out var width))
                continue;

            // The width decides which unsigned type backs the entry. A width with no matching type
            // drops the entry.
            if (QuariTix.Toolbox.BaseStructures.DataTypes.DataType.GetUnsignedIntegerType(width) is not {} dataType)
                continue;

            var polynomialString = XmlNodeGetAttributeValue(node, "polynomial");
            if (polynomialString is null) continue;

            var polynomial = dataType.Converter.ConvertFromString(polynomialString);

            var initString = XmlNodeGetAttributeValue(node, "init");
            if (initString is null) continue;

            var init = dataType.Converter.ConvertFromString(initString);

            var xorOutString = XmlNodeGetAttributeValue(node, "xorOut");
            if (xorOutString is null) continue;

            var xorOut = dataType.Converter.ConvertFromString(xorOutString);

            // Both flags must parse with bool.TryParse, which accepts "true" or "false" in any
            // letter case. A missing or different value drops the entry.
            if (!bool.TryParse(node.Attributes?.GetNamedItem("reflectIn")?.Value, out var reflectIn) || !bool.TryParse(node.Attributes?.GetNamedItem("reflectOut")?.Value, out var reflectOut))
                continue;

            var crcParametersType = typeof(CrcParameters<>).MakeGenericType(dataType.BaseType);
            // The order must follow the constructor: width, polynomial, init, xorOut, reflectIn,
            // reflectOut.
            object[] constructorParameters = [width, polynomial, init, xorOut, reflectIn, reflectOut];
            object parameterObject;
            // Any constructor failure, such as a converted value of the wrong type, drops only
            // this entry.
            try { parameterObject = System.Activator.CreateInstance(crcParametersType, constructorParameters)!; }
            catch { continue; }
            if (parameterObject is not IChecksumParameters parameters) continue;

            // The element's name attribute becomes the catalog key.
            yield return new ChecksumParametersCatalogEntry(name, dataType.BaseType, parameters);
        }
    }
}
