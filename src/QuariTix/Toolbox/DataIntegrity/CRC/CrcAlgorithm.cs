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

    /// <summary>
    /// Bit size of <typeparamref name="T"/>. A non-reflected register is kept aligned to its top, so
    /// widths below 8 bits need no special case.
    /// </summary>
    private static readonly int _bits = T.Zero.GetByteCount() * 8;

    /// <summary>
    /// One entry per byte value: a reflected table for reflected input, else one aligned to the top
    /// of <typeparamref name="T"/>.
    /// </summary>
    private static T[] GetLookupTable(CrcParameters<T> parameters)
    {
        var key = $"{parameters.Width}:{parameters.Polynomial}:{parameters.ReflectIn}";
        lock (_lookupTables)
        {
            if (_lookupTables.TryGetValue(key, out var cached)) return cached;

            var table = new T[256];
            T poly = parameters.ReflectIn
                ? CrcUtils.ReflectBits(parameters.Polynomial, parameters.Width)
                : parameters.Polynomial << (_bits - parameters.Width);
            T topBit = T.One << (_bits - 1);
            for (int i = 0; i < 256; i++)
            {
                T crc = parameters.ReflectIn ? T.CreateTruncating(i) : T.CreateTruncating(i) << (_bits - 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    if (parameters.ReflectIn)
                        crc = (crc & T.One) != T.Zero ? (crc >> 1) ^ poly : crc >> 1;
                    else
                        crc = (crc & topBit) != T.Zero ? (crc << 1) ^ poly : crc << 1;
                }
                table[i] = crc;
            }
            return _lookupTables[key] = table;
        }
    }

    private CrcParameters<T> CrcParameters => (CrcParameters<T>)Parameters;

    /// <summary>
    /// Feeds the buffer through the register <paramref name="crc"/> (in its internal, aligned or
    /// reflected form) and returns the new register.
    /// </summary>
    protected virtual T CalculateImplementation(T crc, ReadOnlySpan<byte> buffer)
    {
        // A generic shift wraps its count, so a byte-sized register shifts out to zero by hand.
        if (CrcParameters.ReflectIn)
        {
            foreach (var b in buffer)
                crc = (_bits > 8 ? crc >> 8 : T.Zero) ^ _lookupTable[int.CreateTruncating((crc ^ T.CreateTruncating(b)) & T.CreateTruncating(0xFF))];
        }
        else
        {
            foreach (var b in buffer)
                crc = (_bits > 8 ? crc << 8 : T.Zero) ^ _lookupTable[int.CreateTruncating((crc >> (_bits - 8)) ^ T.CreateTruncating(b))];
        }
        return crc;
    }

    /// <inheritdoc cref="ChecksumAlgorithm{T}.Initialize(T)"/>
    public override void Initialize(T seed) => _crcState = CrcParameters.ReflectIn
        ? CrcUtils.ReflectBits(seed & CrcParameters.Mask, CrcParameters.Width)
        : (seed & CrcParameters.Mask) << (_bits - CrcParameters.Width);

    /// <inheritdoc cref="ChecksumAlgorithm{T}.GetResult()"/>
    public override T GetResult()
    {
        var p = CrcParameters;
        // Back to a plain width-bit value, reflected when reflectIn and reflectOut differ.
        T crc = p.ReflectIn ? _crcState : _crcState >> (_bits - p.Width);
        if (p.ReflectIn != p.ReflectOut) crc = CrcUtils.ReflectBits(crc, p.Width);
        return (crc ^ p.XorOutValue) & p.Mask;
    }
}
