using System.Collections.Generic;
using System.Numerics;

namespace QuariTix.Toolbox.DataIntegrity;

/// <summary>
/// Basic non-generic checksum parameter implementations. This interface is crucial when dealing with initializing <see cref="ChecksumAlgorithm{T}"/>
/// </summary>
public interface IChecksumParameters
{
    /// <summary>
    /// <see cref="IChecksumAlgorithm"/> - less or equal bit length.
    /// </summary>
    public int Width { get; }
    /// <summary>
    /// <see cref="Type"/> of the algorithm that uses this checksum.
    /// </summary>
    public Type OfType { get; }
    /// <summary>
    /// Initial seed value that will be used when initializing specified <see cref="IChecksumAlgorithm"/>
    /// </summary>
    public object InitialValue { get; }
}

/// <summary>
/// Provides access to predefined checksum parameters.
/// </summary>
public interface IChecksumParametersCatatalog
{
    /// <summary>
    /// Abstract static method to read all the available pre-defined parameters.
    /// </summary>
    /// <returns>
    /// All loaded <see cref="IChecksumParameters"/> that were loaded from internally pre-defined catalogs.
    /// <strong>Note:</strong> For development purposes this method can return an empty enumerable then none of the catalog will be loaded and all predefined parameters will be ignored.
    /// </returns>
    static abstract IEnumerable<ChecksumParametersCatalogEntry> ReadPredefinedParameters();
}

/// <summary>
/// Base interface for implementing <see cref="IChecksumParameters"/>.
/// </summary>
/// <typeparam name="T">Unsigned integer parameters, that will be used in checksum algorithms that will use this parameters.</typeparam>
public interface IChecksumParameters<T> : IChecksumParameters
    where T : IUnsignedNumber<T>, IBinaryInteger<T>, IMinMaxValue<T>, IBitwiseOperators<T, T, T>, IShiftOperators<T, int, T>
{
    /// <summary>
    /// Initial seed value that will be used when initializing specified <see cref="IChecksumAlgorithm{T}"/>
    /// </summary>
    public new T InitialValue { get; }
}
