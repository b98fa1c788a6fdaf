using System.Numerics;

namespace QuariTix.Toolbox.DataIntegrity;

/// <summary>
/// Basic non-generic implementation for checksum algorithm implementations.
/// </summary>
public interface IChecksumAlgorithm
{
    /// <summary>
    /// Name of the algorithm. Can be used to determine correct creation.
    /// </summary>
    public string Name { get; }
    /// <summary>
    /// <see cref="ChecksumParameters{T}"/> to get the technical information about the checksum.
    /// </summary>
    public IChecksumParameters Parameters { get; }

    /// <summary>
    /// Reset the internal state of the checksum algorithm to the value of a given seed.
    /// </summary>
    /// <param name="seed"><see cref="IChecksumParameters.InitialValue"/> is the default seed initial value.</param>
    void Initialize(object seed);

    /// <summary>
    /// Updates the checksum calculation with the next set of byte values from the buffer.
    /// </summary>
    /// <param name="buffer">Current buffer of byte-s.</param>
    void Update(ReadOnlySpan<byte> buffer);

    /// <summary>
    /// Calculates the checksum of the buffer starting from the initial value.
    /// </summary>
    /// <param name="buffer">Current buffer of byte-s.</param>
    object Calculate(ReadOnlySpan<byte> buffer);

    /// <summary>
    /// Returns the checksum <see cref="object"/> value.
    /// </summary>
    object GetResult();
}

/// <summary>
/// Basic generic implementation of checksum algorithms.
/// </summary>
/// <typeparam name="T">Bit checksum value type. Equals to <see cref="IBinaryInteger{TSelf}.Zero"/>.</typeparam>
public interface IChecksumAlgorithm<T> : IChecksumAlgorithm
    where T : IUnsignedNumber<T>, IBinaryInteger<T>, IMinMaxValue<T>, IBitwiseOperators<T, T, T>, IShiftOperators<T, int, T>
{
    /// <inheritdoc cref="IChecksumAlgorithm.Parameters"/>
    public new IChecksumParameters<T> Parameters { get; }

    /// <summary>
    /// Reset the internal state of the checksum algorithm to the value of a given seed.
    /// </summary>
    /// <param name="seed"><see cref="IChecksumParameters{T}.InitialValue"/></param>
    void Initialize(T seed);

    /// <summary>
    /// Calculates the checksum of the buffer starting from the initial value.
    /// </summary>
    /// <param name="buffer">Current buffer of byte-s.</param>
    new T Calculate(ReadOnlySpan<byte> buffer);

    /// <summary>
    /// Returns the checksum generic value.
    /// </summary>
    new T GetResult();
}
