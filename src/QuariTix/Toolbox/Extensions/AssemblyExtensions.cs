using System;
using System.Reflection;

namespace QuariTix.Toolbox.Extensions;

/// <summary>
/// Assembly extensions.
/// </summary>
public static class AssemblyExtensions
{
    /// <summary>
    /// Returns the assembly attribute.
    /// </summary>
    /// <typeparam name="T">The attribute type</typeparam>
    /// <param name="assembly">The assembly handle</param>
    /// <returns>The attribute</returns>
    /// <example>
    /// var version = Assembly.GetExecutingAssembly().GetAssemblyAttribute&lt;AssemblyVersionAttribute&gt;();
    /// </example>
    public static T GetAssemblyAttribute<T>(this Assembly assembly) where T : Attribute
    {
        object[] customAttributes = assembly.GetCustomAttributes(typeof(T), true);

        // With no such attribute this returns default(T), which is null for attribute classes. The
        // callers below rely on that through ?.
        if (customAttributes == null || customAttributes.Length == 0)
            return default(T);

        // When several attributes match, the first one returned is used.
        return (T)customAttributes[0];
    }

    /// <summary>
    /// Return the assembly title.
    /// </summary>
    /// <param name="assembly">The assembly handle</param>
    /// <returns>The assembly title</returns>
    public static string GetAssemblyTitle(this Assembly assembly)
    {
        // Null when the assembly has no AssemblyTitleAttribute.
        return assembly.GetAssemblyAttribute<AssemblyTitleAttribute>()?.Title;
    }

    /// <summary>
    /// Return the assembly product.
    /// </summary>
    /// <param name="assembly">The assembly handle</param>
    /// <returns>The assembly product</returns>
    public static string GetAssemblyProduct(this Assembly assembly)
    {
        // Null when the assembly has no AssemblyProductAttribute.
        return assembly.GetAssemblyAttribute<AssemblyProductAttribute>()?.Product;
    }

    /// <summary>
    /// Return the assembly version.
    /// </summary>
    /// <param name="assembly">The assembly handle</param>
    /// <returns>The assembly version</returns>
    public static string GetAssemblyVersion(this Assembly assembly)
    {
        return assembly.GetName().Version?.ToString();
    }
}
