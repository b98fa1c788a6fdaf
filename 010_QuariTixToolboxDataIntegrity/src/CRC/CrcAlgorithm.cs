using System;
using System.Numerics;

using System.Collections.Generic;

namespace QuariTix.Toolbox.DataIntegrity.CRC;

/// <summary>
/// Represents a cyclic redundancy check (CRC) algorithm.
/// </summary>
/// <typeparam name="T">
/// Type of variable used for CRC calculations.
/// </typeparam>
/// <param name="parameters">
/// An <see cref = "CrcParameters{T}" /> data used to configure the current algorithm.
/// </param>
/// <param name="name">
/// Name of the algorithm.
/// </param>
/// <seealso cref="ChecksumAlgorithm{T}"/>
/// <seealso cref="CrcParameters{T}"/>
public partial class CrcAlgorithm<T>(CrcParameters<T> parameters, string name) : ChecksumAlgorithm<T>(parameters, name)
    where T : IUnsignedNumber<T>, IBinaryInteger<T>, IMinMaxValue<T>, IBitwiseOperators<T, T, T>, IShiftOperators<T, int, T>
{
    /// <summary>
    /// Built once per instance at construction, from the parameters, before any Update runs.
    /// </summary>
    private readonly T[] _lookupTable = GetLookupTable(parameters);
    private T _crcState;
    /// <inheritdoc cref="ChecksumAlgorithm{T}.Update(ReadOnlySpan{byte})"/>
    public override void Update(ReadOnlySpan<byte> buffer) => _crcState = CalculateImplementation(_crcState, buffer);
    /// <summary>
    /// Because it is static in a generic class, one dictionary exists per closed T and is shared by
    /// all instances of that T.
    /// </summary>
    private static readonly Dictionary<string, T[]> _lookupTables = [];
}
