/*
 * Extension helpers that turn a ByteOrder or a string into an endianness decision. Native follows
 * BitConverter.IsLittleEndian, and a swap is needed only when the resolved order differs from the
 * host.
 */
using System;

namespace QuariTix.Toolbox
{
    public static class ByteOrderExtensions
    {
        public static bool IsLittleEndian(this ByteOrder byteOrder) =>
            byteOrder == ByteOrder.LittleEndian || (byteOrder == ByteOrder.Native && BitConverter.IsLittleEndian);

        public static ByteOrder GetByteOrder(this bool isBigEndian) =>
            isBigEndian ? ByteOrder.BigEndian : ByteOrder.LittleEndian;
        public static bool IsByteSwapRequired(this ByteOrder byteOrder) => byteOrder.IsLittleEndian() != BitConverter.IsLittleEndian;
        public static ByteOrder? ParseByteOrder(this string value)
        {
            if (value == null) return null;
            // The match ignores case: "be", "bigendian" or "true" give BigEndian, and any other
            // non-null text gives Native.
            if (value.ToLower() == "be" || value.ToLower() == "bigendian" || value.ToLower() == "true") return ByteOrder.BigEndian;
            return ByteOrder.Native;
        }
    }
}
