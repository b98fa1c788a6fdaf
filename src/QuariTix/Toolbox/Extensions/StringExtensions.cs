using System.Text.RegularExpressions;

namespace QuariTix.Toolbox.Extensions;

/// <summary>Provides extensions for String.</summary>
public static class StringExtensions
{
	/// <summary>
	/// Return true if a string is a hexadecimal value (e.g. 0xAABBCCDD)
	/// </summary>
	/// <param name="text">Hexadecimal value</param>
	public static bool IsHexadecimal(this string? text)
	{
		return !string.IsNullOrEmpty(text) && RegexPatternHexadecimal.IsMatch(text);
	}

	/// <summary>
	/// Requires a 0x or 0X prefix and at least one hex digit. \Z also accepts a single trailing
	/// newline.
	/// </summary>
	private static readonly Regex RegexPatternHexadecimal = new(
		@"\A\b(0[xX])[0-9a-fA-F]+\Z",
		RegexOptions.Compiled
	);
}
