/*
 * Describes a named bit field of a 64-bit word by its width and shift, with a mask computed once.
 */
namespace QuariTix.Toolbox.BaseStructures.MessengerUtilities
{
    public struct BitDef
    {
        public string Name;
        public int Size;
        public int Offset;
        public readonly ulong Mask = 0;
        public BitDef(string name,int size,int offset)
        {
            Name = name;
            Size = size;
            Offset = offset;
            // Size 3 with Offset 4 gives 0x70; changing Size or Offset later leaves Mask
            // unchanged.
            Mask = ((1UL << Size) - 1) << Offset;
        }
    }
}
