using QuariTix.Toolbox.BaseStructures.DataTypes;

namespace QuariTix.Toolbox.DataIntegrity.StandartChecksum;

using System.Numerics;

/// <summary>
/// Represents a simple algorithm to calculate checksum using XOR function.
/// </summary>
/// <seealso cref="ChecksumAlgorithm{T}"/>
/// <seealso cref="ChecksumParameters{T}"/>
public partial class XorChecksumAlgorithm<T>(IChecksumParameters<T> parameters, string name) : ChecksumAlgorithm<T>(parameters, name)
    where T : IUnsignedNumber<T>, IBinaryInteger<T>, IMinMaxValue<T>, IBitwiseOperators<T, T, T>, IShiftOperators<T, int, T>
{
    /// <summary>
    /// Holds the running value between Update calls. It stays default(T), which is zero, until
    /// Initialize runs.
    /// </summary>
    private T _xorState;
    /// <inheritdoc cref="ChecksumAlgorithm{T}.Initialize(T)"/>
    public override void Initialize(T seed) => _xorState = seed;
    /// <inheritdoc cref="ChecksumAlgorithm{T}.Update(ReadOnlySpan{byte})"/>
    public override void Update(ReadOnlySpan<byte> buffer) => _xorState = CalculateImplementation(_xorState, buffer);
    /// <inheritdoc cref="ChecksumAlgorithm{T}.GetResult()"/>
    public override T GetResult() => Parameters is XorChecksumParameters<T> p ? _xorState & p.Mask : _xorState;
    /// <summary>
    /// Returns <paramref name="seed"/> XOR-ed with each byte of <paramref name="buffer"/>.
    /// </summary>
    protected virtual T CalculateImplementation(T seed, ReadOnlySpan<byte> buffer)
    {
        foreach (var b in buffer)
            seed ^= T.CreateTruncating(b);
        return seed;
    }
}

/// <see cref="XorChecksumAlgorithm{T}"/>
public class XorChecksumAlgorithm_U16String : XorChecksumAlgorithm<ushort>
{
    /// <summary>
    /// Initializes the XOR checksum algorithm returning its low byte as two hexadecimal characters.
    /// </summary>
    /// <param name="parameters">XOR checksum parameters.</param>
    /// <param name="name">Name of the algorithm.</param>
    protected XorChecksumAlgorithm_U16String(XorChecksumParameters<ushort> parameters, string name) : base(parameters, name)
    {
    }

    /// <inheritdoc cref="XorChecksumAlgorithm{T}.CalculateImplementation"/>
    protected override ushort CalculateImplementation(ushort seed, ReadOnlySpan<byte> buffer)
    {
        // Only the low byte of the XOR result is kept.
        var lowByte = (byte)(base.CalculateImplementation(seed, buffer) & 0xFF);

        // Formats as uppercase two-digit hex, so a low byte of 0x3A becomes "3A".
        var hexString = lowByte.ToString("X2");
        var highChar = (byte)hexString[0];
        var lowChar = (byte)hexString[1];

        // The first character goes to the high byte, so "3A" gives 0x3341, the ASCII codes of '3'
        // and 'A'.
        return (ushort)(highChar << 8 | lowChar);
    }
}
