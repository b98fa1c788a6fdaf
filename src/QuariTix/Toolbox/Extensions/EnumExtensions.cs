using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace QuariTix.Toolbox.Extensions;

/// <summary>
/// Enum extensions class.
/// </summary>
public static class EnumExtensions
{
    /// <summary>
    /// Gets the description from enum value <see cref="DescriptionAttribute"/>
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="value"></param>
    /// <returns></returns>
    public static string GetEnumDescription<T>(this T value) where T : IConvertible
    {
        // Combined flag values format as "A, B", which matches no member and falls back to
        // ToString. Non-enum values such as 5 also fall back and give "5".
        var field = value.GetType().GetMember(value.ToString()).SingleOrDefault();
        return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
    }
}
