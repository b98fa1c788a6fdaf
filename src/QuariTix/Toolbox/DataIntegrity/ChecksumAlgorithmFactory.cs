namespace QuariTix.Toolbox.DataIntegrity;

using System.Reflection;

/// <summary>
/// Built-in factory class to create specified <see cref="IChecksumAlgorithm"/> with a provided <see cref="IChecksumParameters"/>.
/// </summary>
/// <see cref="IChecksumAlgorithm"/>
/// <see cref="IChecksumParameters"/>
public static class ChecksumAlgorithmFactory
{
    /// <summary>
    /// Creates a new instance of <see cref="IChecksumAlgorithm"/> with given <see cref="IChecksumAlgorithm.Parameters"/>.
    /// </summary>
    /// <param name="parameters"><see cref="IChecksumParameters"/> data for current algorithm.</param>
    /// <param name="name">Name of a checksum algorithm.</param>
    /// <returns>
    /// The <see cref="IChecksumAlgorithm"/> instance pointing to created algorithm class for a given parameters.
    /// </returns>
    /// <exception cref="InvalidOperationException">The algorithm could not be created for the given parameters.</exception>
    public static IChecksumAlgorithm CreateAlgorithm(IChecksumParameters parameters, string name)
    {
        // The constructor is looked up by the runtime type of the parameters object followed by a
        // string name, in that order.
        Type[] constructorParameterTypes = [parameters.GetType(), typeof(string)];
        object[] constructorParameters = [parameters, name];
        // OfType decides which class is built. Public and non-public instance constructors are
        // searched, and finding none throws.
        ConstructorInfo? constructorInfo = parameters.OfType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, constructorParameterTypes, null);
        if (constructorInfo is null)
            throw new InvalidOperationException();
        IChecksumAlgorithm result;
        try
        {
            result = (IChecksumAlgorithm)constructorInfo.Invoke(constructorParameters);
        }
        catch (TargetInvocationException)
        {
            // An exception thrown inside the constructor arrives wrapped in
            // TargetInvocationException and is reported as InvalidOperationException.
            throw new InvalidOperationException();
        }
        if (result is null) throw new InvalidOperationException();
        return result;
    }
    /// <summary>
    /// Creates a new instance of <typeparamref name="Ta"/> with given <see cref="IChecksumAlgorithm.Parameters"/>.
    /// </summary>
    /// <param name="parameters"><see cref="IChecksumParameters"/> data for current algorithm.</param>
    /// <param name="name">Name of a checksum algorithm.</param>
    /// <typeparam name="Ta">Specific algorithm to create.</typeparam>
    /// <returns>
    /// The <see cref="IChecksumAlgorithm"/> instance pointing to created algorithm class for a given parameters.
    /// </returns>
    public static Ta CreateAlgorithm<Ta>(IChecksumParameters parameters, string name)
        where Ta : IChecksumAlgorithm
        => (Ta)CreateAlgorithm(parameters, name);

    /// <summary>
    /// Creates a new instance of <see cref="IChecksumAlgorithm"/> with given built-in <see cref="ChecksumParametersCatalog"/> parameters by specified name.
    /// <remarks>
    /// For custom <see cref="ChecksumParameters{T}"/> this method will throw.
    /// Please use <see cref="CreateAlgorithm(IChecksumParameters, string)"/> instead.
    /// </remarks>
    /// </summary>
    /// <param name="name">
    /// Name of the catalog algorithm to search for parameters and create.
    /// </param>
    /// <returns>
    /// The <see cref="IChecksumAlgorithm"/> instance pointing to created algorithm class for a given predefined parameters.
    /// </returns>
    /// <see cref="ChecksumParametersCatalog"/>
    /// <see cref="CreateAlgorithm(IChecksumParameters,string)"/>
    public static IChecksumAlgorithm CreateAlgorithm(string name)
    {
        // Names must match the catalog keys exactly. An unknown name throws
        // InvalidOperationException instead of returning null.
        IChecksumParameters? parameters = ChecksumParametersCatalog.GetParameters(name);
        if (parameters is null) throw new InvalidOperationException();

        // The catalog name also becomes the Name of the created algorithm.
        return CreateAlgorithm(parameters, name);
    }

}
