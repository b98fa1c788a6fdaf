namespace QuariTix.Toolbox.DataIntegrity;

/// <summary>
/// Placeholder attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ChecksumParametersCatalogAttribute : Attribute
{
    /// <summary>
    /// Placeholder constructor.
    /// </summary>
    public ChecksumParametersCatalogAttribute()
    {
    }
}
