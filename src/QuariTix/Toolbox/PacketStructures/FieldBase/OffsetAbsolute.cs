/*
 * Offset fixed at construction; Value returns the stored integer, with no reference to resolve.
 */
namespace QuariTix.Toolbox.PacketStructures.FieldBase
{
    public sealed class OffsetAbsolute : FieldBaseOffset
    {
        private readonly int AbsoluteValue;

        public override int Value => AbsoluteValue;

        public OffsetAbsolute(int offset)
        {
            AbsoluteValue = offset;
        }
    }
}
