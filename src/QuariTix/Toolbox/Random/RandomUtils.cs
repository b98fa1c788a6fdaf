/*
 * Generates random strings from fixed character sets; the static constructor shuffles each set ten
 * times so the order inside a set differs per process, and every draw goes through the locked
 * StaticRandom.
 */
using System.Linq;

namespace QuariTix.Toolbox.Random;

public static class RandomUtils
{
    static private readonly string CharsetNumeric, CharsetAlphanumeric, CharsetAlphabetic;

    static RandomUtils()
    {
        CharsetNumeric = "0123456789";
        CharsetAlphanumeric = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        CharsetAlphabetic = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

        //shuffling
        foreach (var i in Enumerable.Range(0, 10))
        {
            CharsetNumeric = ShuffleString(CharsetNumeric);
            CharsetAlphabetic = ShuffleString(CharsetAlphabetic);
            CharsetAlphanumeric = ShuffleString(CharsetAlphanumeric);
        }
    }

    public static string GenerateWord(int length) => GenerateString(length, CharsetAlphabetic);

    public static string GenerateAlphanumericString(int length) => GenerateString(length, CharsetAlphanumeric);

    /// <summary>
    /// Each character is drawn at random from the charset. A negative length throws
    /// OverflowException.
    /// </summary>
    static private string GenerateString(int length, string charset)
    {
        var chars = new char[length];

        // Each position picks an index from 0 to charset.Length - 1, so characters can repeat.
        for (int i = 0; i < chars.Length; i++)
            chars[i] = charset[StaticRandom.Next(charset.Length)];

        return new string(chars);
    }

    /// <summary>
    /// Fisher-Yates Shuffle
    /// </summary>
    public static string ShuffleString(string str)
    {
        var charsetChars = str.ToCharArray();
        var n = charsetChars.Length;
        // n is decremented after the test, so the body runs for n from Length - 1 down to 1, each
        // pass swapping position n with a random index from 0 to n; an empty or one-character
        // string comes back unchanged.
        while (n-- > 1)
        {
            var index = StaticRandom.Next(n + 1);
            (charsetChars[index], charsetChars[n]) = (charsetChars[n], charsetChars[index]);
        }

        return new string(charsetChars);
    }
}
