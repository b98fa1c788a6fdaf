using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using QuariTix.Toolbox.Extensions;
namespace QuariTix.Toolbox.Utilities;

/// <summary>
/// String utilities
/// </summary>
public static class StringUtils
{
    /// <summary>
    /// This is a Windows shell library, so on other platforms the call fails to load with
    /// DllNotFoundException.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
    static extern bool PathCompactPathEx([Out] StringBuilder pszOut, string szPath, int cchMax, int dwFlags);

    static class InternalStringOps
    {
        static uint[] CreateLookupTableByteToHexString()
        {
            var table = new uint[256];
            for (var i = 0; i < 256; i++)
            {
                var s = i.ToString("X2");
                // Packs both hex characters of a byte into one uint, the first in the low 16 bits
                // and the second in the high 16 bits. For example, 0xAB gives 'A' | ('B' << 16) =
                // 0x00420041.
                table[i] = s[0] + ((uint)s[1] << 16);
            }

            return table;
        }

        public static readonly uint[] LookupTableByteToHexString = CreateLookupTableByteToHexString();
    }

    /// <summary>
    /// Rows which are used to get string representation of bytes
    /// </summary>
    private static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

    /// <summary>
    /// Command replace only whitespaces
    /// </summary>
    private static readonly Regex WhiteSpaces = new Regex(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Regex for hexadecimal strings
    /// </summary>
    private static readonly Regex Hexadecimal = new Regex(@"^[0-9a-fA-F\s]+$", RegexOptions.Compiled);

    /// <summary>
    /// Hexadecimal characters.
    /// </summary>
    private static readonly string HexadecimalChars = "0123456789abcdef";

    /// <summary>
    /// Parse string to numeric type.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="input"></param>
    /// <returns></returns>
    public static T ParseString<T>(string input)
    {
        // Uses the invariant culture, so "1.5" parses the same under every locale. Input the
        // converter cannot handle throws.
        return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(input);
    }

    public static bool StringToBool(string value)
    {
        // Accepts "yes" or "true" in any case, or exactly "1". Every other value gives false.
        return
            value.Equals("yes", StringComparison.InvariantCultureIgnoreCase) ||
            value.Equals(bool.TrueString, StringComparison.InvariantCultureIgnoreCase) ||
            value.Equals("1");
    }

    /// <summary>
    /// Converts hexadecimal (e.g. "0x6aH") string to bytes.
    /// </summary>
    /// <param name="hex"></param>
    /// <returns></returns>
    public static byte[] HexToBytes(string hex)
    {
        // Uppercasing turns "0x" into "0X", which is why the prefix test below ignores case. It
        // also lets the letter branches handle only 'A'-'F'.
        hex = hex.ToUpperInvariant();
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            hex = hex.Substring(2);

        // Two characters make one byte. An odd length throws IndexOutOfRangeException when reading
        // hex[i + 1].
        var bytes = new byte[hex.Length / 2];
        for (var i = 0; i < hex.Length; i += 2)
        {
            var c0 = hex[i];
            var c1 = hex[i + 1];
            var b = 0;

            // For example, "6A" gives 6 * 16 + ('A' - 'A' + 10) = 106.
            if (c0 >= 'A')
                b += (c0 - 'A' + 0x0a) * 0x10;
            else
                b += (c0 - '0') * 0x10;


            if (c1 >= 'A')
                b += (c1 - 'A' + 0x0a);
            else
                b += (c1 - '0');

            bytes[i / 2] = (byte)b;
        }

        return bytes;
    }

    /// <summary>
    /// Check if input string is in hex format.
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public static bool IsHexString(string input)
    {
        // Hex string must be 0x12 or 12, 16, 24, 32, 40 etc. (byte)
        if (input.Length % 2 != 0)
            return false;

        var skip = 0;
        // This prefix test is case-sensitive, so "0X12" keeps the X and then fails the regex.
        if (input.StartsWith("0x"))
        {
            skip = 2;
        }

        // Whitespace passes the regex but counts toward the even-length check above, so "12 34"
        // (length 5) is rejected. An empty string, or "0x" alone, is rejected because the regex
        // needs at least one character.
        return Hexadecimal.IsMatch(input.Substring(skip));
    }

    public static bool IsHexChar(char input)
    {
        // Matches either case against the lowercase set.
        return HexadecimalChars.IndexOf(input.ToString(), StringComparison.CurrentCultureIgnoreCase) != -1;
    }

    /// <summary>
    /// Check if input string is ASCII.
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public static bool IsAsciiString(string input)
    {
        // UTF-8 uses one byte per character only below 0x80. For example, "é" gives 2 bytes for 1
        // character.
        return Encoding.UTF8.GetByteCount(input) == input.Length;
    }

    public static int HexByteCount(string hex)
    {
        // Whitespace is removed before counting, so "0x 12 34" gives 2. An odd digit count rounds
        // down.
        var parsed = WhiteSpaces.Replace(hex, "");
        if (parsed.StartsWith("0x"))
            parsed = parsed.Substring(2);

        return parsed.Length / 2;
    }

    public static string BytesToHex(byte[] bytes)
    {
        // Produces two uppercase characters per byte with no separators, e.g. {0x0F, 0xA0} gives
        // "0FA0".
        var result = new char[bytes.Length * 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            var val = InternalStringOps.LookupTableByteToHexString[bytes[i]];
            result[2 * i] = (char)val;
            result[2 * i + 1] = (char)(val >> 16);
        }

        return new string(result);
    }

    public static byte[] StringToBytes(string text)
    {
        // In the non-hex case, Encoding.ASCII turns any character above 0x7F into '?'.
        return text.IsHexadecimal() ? HexToBytes(text) : Encoding.ASCII.GetBytes(text);
    }

    /// <summary>
    /// Converts size to proper string.
    /// </summary>
    /// <param name="size">The current size in bytes.</param>
    /// <param name="decimalPlaces">The decimal places.</param>
    /// <param name="addSuffix">if set to <c>true</c> the returned string will contain size suffix.</param>
    /// <param name="max">The maximum size suffix, e.g. KB for kilobytes</param>
    /// <returns>The pretty string</returns>
    public static string HumanReadableSize(long size, int decimalPlaces = 1, bool addSuffix = true, string max = null)
    {
        if (decimalPlaces < 0)
        {
            throw new ArgumentOutOfRangeException("decimalPlaces");
        }

        if (size < 0)
        {
            return "-" + HumanReadableSize(-size, decimalPlaces, addSuffix, max);
        }

        // Zero is handled apart because Math.Log(0, 1024) is negative infinity.
        if (size == 0)
        {
            return addSuffix ? String.Format("{0:n" + decimalPlaces + "} bytes", 0) : String.Format("{0:n" + decimalPlaces + "}", 0);
        }

        int i;
        decimal dValue;
        if (!String.IsNullOrEmpty(max) && SizeSuffixes.Contains(max))
        {
            // I < 9
            i = Array.IndexOf(SizeSuffixes, max);
            // A known max forces that unit. For example, 5,000,000 with "KB" gives 4,882.8 KB.
            dValue = (decimal)size / (1L << (i * 10));
        }
        else
        {
            // I < 9
            i = (int)Math.Log(size, 1024);
            dValue = (decimal)size / (1L << (i * 10));
            // The unit moves up once the rounded value reaches 1000. For example, 1,023,999 bytes
            // is 999.999 KB, which rounds to 1000.0, so it shows as "1.0 MB".
            if (Math.Round(dValue, decimalPlaces) >= 1000)
            {
                i += 1;
                dValue /= 1024;
            }
        }

        // The "n" format uses the current culture's group and decimal separators.
        return addSuffix ? String.Format("{0:n" + decimalPlaces + "} {1}", dValue, SizeSuffixes[i]) : String.Format("{0:n" + decimalPlaces + "}", dValue);
    }

    /// <summary>
    /// Shortens a path to a specified length.
    /// </summary>
    /// <param name="path"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    public static string PathShortener(string path, int length)
    {
        // One extra slot is left for the terminating null, which cchMax also counts.
        var sb = new StringBuilder(length + 1);
        PathCompactPathEx(sb, path, length, 0);
        return sb.ToString();
    }
}
