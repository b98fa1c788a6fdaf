using System;

namespace QuariTix.Toolbox.Extensions
{
    public static class BitReader
    {
        public static int ReadBits(this Int32 number, Int32 offset, Int32 count)
        {
            return 0;
        }
    }
}
