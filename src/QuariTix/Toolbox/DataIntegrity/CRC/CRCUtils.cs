using System.Numerics;

namespace QuariTix.Toolbox.DataIntegrity.CRC;

internal static class CrcUtils
{
    /// <summary>
    /// Mirrors the low bitCount bits, so 0b0011 with bitCount 4 gives 0b1100.
    /// </summary>
    public static ulong ReflectBitsU64(ulong word, int bitCount) => ReflectBits(word, bitCount);

    /// <summary>
    /// Mirrors the low bitCount bits of any unsigned integer type, up to 128 bits.
    /// </summary>
    public static T ReflectBits<T>(T word, int bitCount) where T : IBinaryInteger<T>
    {
        T res = T.Zero;
        for (int i = 0; i < bitCount; ++i)
            if (((word >> i) & T.One) == T.One)
                res |= T.One << ((bitCount - 1) - i);
        return res;
    }
}
