using System;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;

namespace QuariTix.Toolbox.Extensions
{
    public static class BitReader
    {
        public static int ReadBits(this Int32 number, Int32 offset, Int32 count)
        {
            // Bits offset..offset+count of the number, shifted down to bit 0.
            return (int)BitCollection.MaskBits((uint)number, offset, new BitDef(string.Empty, count, offset).Mask);
        }
    }
}
