using System.Numerics;
namespace QuariTix.Toolbox.DataIntegrity;

/// <summary>
/// Base class to represent all checksum parameters that will be used in <see cref="IChecksumAlgorithm{T}"/> implementations.
/// </summary>
/// <param name="algorithmType">
/// Type of current <see cref="IChecksumAlgorithm{T}"/> where <see cref="IChecksumParameters"/> will be used.
/// </param>
/// <param name="width">
/// Bit length.
/// </param>
/// <param name="init">
/// Initial <typeparamref name="T"/> seed value.
/// </param>
/// <typeparam name="T">
/// Bit value type parameter. Represents checksum algorithm <see cref="IBinaryInteger{TSelf}.Zero"/> value.
/// </typeparam>
public abstract class ChecksumParameters<T>(Type algorithmType, int width, T init) : IChecksumParameters<T>
    where T : IUnsignedNumber<T>, IBinaryInteger<T>, IMinMaxValue<T>, IBitwiseOperators<T, T, T>, IShiftOperators<T, int, T>
{
    /// <summary>
    /// <see cref="IChecksumAlgorithm{T}"/> - less or equal <see cref="T"/> bit length.
    /// </summary>
    public int Width { get; } = width;

    /// <summary>
    /// <typeparamref name="T"/> representation of <see cref="IChecksumAlgorithm{T}"/> <see cref="T"/> initial value.
    /// </summary>
    public T InitialValue { get; } = init;

    /// <summary>
    /// <see cref="Type"/> of the <see cref="IChecksumAlgorithm"/> for current parameters.
    /// </summary>
    public Type OfType { get; } = typeof(IChecksumAlgorithm).IsAssignableFrom(algorithmType) ? algorithmType : throw new ArgumentException("Given algorithm type must implement IChecksumAlgorithm interface.", nameof(algorithmType));

    /// <summary>
    /// Non-generic callers get the seed boxed. Passing it to IChecksumAlgorithm.Initialize(object)
    /// on an algorithm with the same T unboxes it again, while an algorithm with a different T
    /// throws InvalidCastException.
    /// </summary>
    object IChecksumParameters.InitialValue => InitialValue!;
}
