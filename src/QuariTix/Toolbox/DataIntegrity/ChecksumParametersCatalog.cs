namespace QuariTix.Toolbox.DataIntegrity;

/// <summary>
/// Built-in available checksum algorithms parameters to use with algorithm creation.
/// </summary>
/// <seealso cref="IChecksumParameters"/>
/// <seealso cref="ChecksumAlgorithmFactory"/>
public static class ChecksumParametersCatalog
{
    /// <summary>
    /// Keyed by preset name, using the default ordinal, case-sensitive string comparison.
    /// </summary>
    private static readonly Dictionary<string, IChecksumParameters> _parametersCatalog;
    /// <summary>
    /// Static constructor that will automatically initialize all available presets from assigned parameter implementations.
    /// </summary>
    static ChecksumParametersCatalog()
    {
        _parametersCatalog = [];
        // Only assemblies already loaded at first use are scanned, and within them only public
        // non-interface types that implement IChecksumParametersCatatalog.
        foreach (var catalogType in AppDomain.CurrentDomain.GetAssemblies().SelectMany(domainAssembly => domainAssembly.GetExportedTypes(), (domainAssembly, assemblyType) => new { domainAssembly, assemblyType }).Where(pair => typeof(IChecksumParametersCatatalog).IsAssignableFrom(pair.assemblyType) && !pair.assemblyType.IsInterface).Select(pair => pair.assemblyType))
        {
            // Open generic types are closed over byte only to reach the static reader. Each entry
            // carries its own value type.
            Type parametersType = catalogType.IsGenericType ? catalogType.MakeGenericType(typeof(byte)) : catalogType;
            System.Reflection.MethodInfo? readMethod = parametersType.GetMethod(nameof(IChecksumParametersCatatalog.ReadPredefinedParameters));
            if (readMethod is not { IsAbstract: false }) continue;

            // A null result, as the sum and XOR parameter classes return, is skipped.
            if (readMethod?.Invoke(null, null) is not IEnumerable<ChecksumParametersCatalogEntry> enumerable) continue;

            // A repeated name makes Add throw, which fails the whole static initialization with
            // TypeInitializationException.
            foreach (var preset in enumerable)
                _parametersCatalog.Add(preset.Name, preset.Parameters);
        }
    }
    /// <summary>
    /// Searches the loaded <see cref="ChecksumParametersCatalog"/> for checksum parameters with the specified name.
    /// </summary>
    /// <param name="name">
    /// The name of the checksum parameters to retrieve.
    /// </param>
    /// <returns>
    /// The <see cref="IChecksumParameters"/> object corresponding to the specified name if found; otherwise, <see langword="null"/>.
    /// </returns>
    public static IChecksumParameters? GetParameters(string name) => _parametersCatalog.TryGetValue(name, out IChecksumParameters? parameters) ? parameters : null;
}
