namespace QuariTix.Toolbox.DataIntegrity;

using System.Numerics;

/// <summary>
/// Base class for all checksum algorithms implementation defined in <see cref="IChecksumAlgorithm"/>.
/// </summary>
/// <typeparam name="T">
/// Type of variable that will be used for calculations.
/// </typeparam>
/// <seealso cref="IChecksumAlgorithm"/>
/// <seealso cref="IChecksumAlgorithm{T}"/>
/// <seealso cref="IChecksumParameters{T}"/>
/// <seealso cref="ChecksumParameters{T}"/>
public abstract class ChecksumAlgorithm<T> : IChecksumAlgorithm<T> where T : IUnsignedNumber<T>, IBinaryInteger<T>, IMinMaxValue<T>, IBitwiseOperators<T, T, T>, IShiftOperators<T, int, T>
{
    /// <summary>
    /// Initializes the checksum algorithm.
    /// </summary>
    /// <param name="parameters">
    /// Predefined checksum parameters.
    /// </param>
    /// <param name="name">
    /// Name of a specific checksum algorithm.
    /// </param>
    protected ChecksumAlgorithm(IChecksumParameters<T> parameters, string name)
    {
        // Parameters and Name are set once here and never change, so an instance always computes
        // the same checksum variant.
        Parameters = parameters;
        Name = name;
    }

    /// <summary>
    /// Returns name of the implemented checksum algorithm.
    /// </summary>
    public string Name { get; }
    /// <summary>
    /// Returns a <see cref="IChecksumParameters{T}"/> data about current checksum algorithm.
    /// </summary>
    public IChecksumParameters<T> Parameters { get; }
    /// <summary>
    /// The non-generic interface sees this same parameters object, typed only as
    /// IChecksumParameters.
    /// </summary>
    IChecksumParameters IChecksumAlgorithm.Parameters => Parameters;

    /// <summary>
    /// Reset the internal state of the checksum algorithm to <see cref="IChecksumParameters{T}.InitialValue"/>
    /// </summary>
    public void Initialize() => Initialize(Parameters.InitialValue);

    /// <summary>
    /// Updates the checksum calculation with the next set of <see cref="byte"/> values from the span buffer.
    /// </summary>
    /// <param name="buffer">
    /// Current buffer of byte-s.
    /// </param>
    public abstract void Update(ReadOnlySpan<byte> buffer);

    /// <summary>
    /// Updates the checksum calculation with the next set of <see cref="byte"/> values from the span buffer.
    /// </summary>
    /// <param name="buffer">
    /// Current buffer of byte-s.
    /// </param>
    /// <param name="offset">
    /// Start position in the buffer to read data from.
    /// </param>
    /// <param name="length">
    /// How many symbols from buffer to read.
    /// </param>
    public void Update(ReadOnlySpan<byte> buffer, int offset, int length) => Update(buffer.Slice(offset, length));

    /// <summary>
    /// Updates the checksum calculation with the next set of <see cref="byte"/> values from the array buffer.
    /// </summary>
    /// <param name="buffer">
    /// Current buffer of byte-s.
    /// </param>
    /// <param name="offset">
    /// Start position in the buffer to read data from.
    /// </param>
    /// <param name="length">
    /// How many symbols from buffer to read.
    /// </param>
    public void Update(byte[] buffer, int offset, int length) => Update(buffer.AsSpan(offset, length));

    /// <inheritdoc cref="Update(byte[], int, int)"/>
    public void Update(byte[] buffer, int offset) => Update(buffer.AsSpan(offset));

    /// <inheritdoc cref="Update(byte[], int, int)"/>
    public void Update(byte[] buffer) => Update(buffer.AsSpan());

    /// <summary>
    /// Calculates the checksum of the given buffer starting from the initial value and returns the <typeparamref name="T"/>.
    /// </summary>
    /// <returns>
    /// Calculated checksum result of current data.
    /// </returns>
    public T Calculate(ReadOnlySpan<byte> buffer)
    {
        // The reset comes first so that state left by earlier Update calls never leaks into this
        // result. To continue a running calculation, call Update and GetResult directly instead.
        Initialize();
        Update(buffer);
        return GetResult();
    }

    /// <summary>
    /// The seed must be a boxed T of exactly this type. Any other type, even a wider unsigned one,
    /// throws InvalidCastException when unboxed.
    /// </summary>
    void IChecksumAlgorithm.Initialize(object seed) => Initialize((T)seed);
    /// <summary>
    /// The non-generic calls return the T result boxed as an object.
    /// </summary>
    object IChecksumAlgorithm.Calculate(ReadOnlySpan<byte> buffer) => Calculate(buffer)!;
    object IChecksumAlgorithm.GetResult() => GetResult()!;

    /// <inheritdoc cref="IChecksumAlgorithm{T}.Initialize(T)"/>
    public abstract void Initialize(T seed);

    /// <inheritdoc cref="IChecksumAlgorithm{T}.GetResult()"/>
    public abstract T GetResult();
}
