namespace QuariTix.Toolbox.DataIntegrity.StandartChecksum;

using System.Numerics;

/// <summary>
/// Represents a sum checksum algorithm.
/// </summary>
/// <typeparam name="T">
/// Type of variable used for calculations. Must implement <see cref="IUnsignedNumber{TSelf}"/>.
/// </typeparam>
/// <param name="parameters">
/// Specified <see cref="ChecksumParameters{T}"/> collection to initialize the <see cref="ChecksumAlgorithm{T}"/> instance.
/// </param>
/// <param name="name">
/// Display name of the <see cref="ChecksumAlgorithm{T}"/> instance.
/// </param>
/// <seealso cref="ChecksumAlgorithm{T}"/>
/// <seealso cref="ChecksumParameters{T}"/>
public partial class SumChecksumAlgorithm<T>(IChecksumParameters<T> parameters, string name) : ChecksumAlgorithm<T>(parameters, name)
    where T : IUnsignedNumber<T>, IBinaryInteger<T>, IMinMaxValue<T>, IBitwiseOperators<T, T, T>, IShiftOperators<T, int, T>
{
    /// <summary>
    /// Holds the running value between Update calls. Until Initialize runs it is default(T), which
    /// is zero, so a calculation started without Initialize ignores InitialValue.
    /// </summary>
    private T _sumState;
    /// <inheritdoc cref="ChecksumAlgorithm{T}.Initialize(T)"/>
    public override void Initialize(T seed) => _sumState = seed;
    /// <inheritdoc cref="ChecksumAlgorithm{T}.Update(ReadOnlySpan{byte})"/>
    public override void Update(ReadOnlySpan<byte> buffer) => _sumState = CalculateImplementation(_sumState, buffer);
    /// <inheritdoc cref="ChecksumAlgorithm{T}.GetResult()"/>
    public override T GetResult() => Parameters is SumChecksumParameters<T> p ? _sumState & p.Mask : _sumState;
    /// <summary>
    /// Returns <paramref name="seed"/> plus each byte of <paramref name="buffer"/>.
    /// </summary>
    protected virtual T CalculateImplementation(T seed, ReadOnlySpan<byte> buffer)
    {
        foreach (var b in buffer)
            seed += T.CreateTruncating(b);
        return seed;
    }
}
