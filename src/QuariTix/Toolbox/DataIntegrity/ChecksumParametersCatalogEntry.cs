using System;

namespace QuariTix.Toolbox.DataIntegrity;

/// <summary>
/// Entry class that is used for <see cref="ChecksumParametersCatalog"/> for holding <see cref="IChecksumParameters"/>.
/// </summary>
/// <seealso cref="ChecksumParametersCatalog"/>
/// <seealso cref="IChecksumParameters"/>
public readonly struct ChecksumParametersCatalogEntry
{
    /// <summary>
    /// Name of the current <see cref="Parameters"/>. Must be unique.
    /// </summary>
    public string Name { get; }
    /// <summary>
    /// Unsigned integer value type of the current <see cref="Parameters"/>.
    /// </summary>
    public Type Type { get; }
    /// <summary>
    /// Specific parameters for the current <see cref="Type"/>.
    /// </summary>
    public IChecksumParameters Parameters { get; }
    /// <summary>
    /// Initialize an entry data for <see cref="ChecksumParametersCatalog"/>.
    /// </summary>
    /// <param name="name">
    /// Name of the <see cref="IChecksumParameters"/>. Must be unique.
    /// </param>
    /// <param name="type">
    /// Unsigned integer value type of the <see cref="IChecksumParameters"/>.
    /// </param>
    /// <param name="parameters">
    /// <see cref="IChecksumParameters"/> for current <see cref="Type"/>.
    /// </param>
    public ChecksumParametersCatalogEntry(string name, Type type, IChecksumParameters parameters)
    {
        // Uniqueness of Name is not checked here. The catalog's dictionary Add rejects a repeat.
        Name = name;
        // Type is stored as given and is not compared with the value type of the parameters.
        Type = type;
        Parameters = parameters;
    }
}
