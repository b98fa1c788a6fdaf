/*
 * Holds no state; its only member is a parameterless constructor.
 */
namespace QuariTix.Toolbox.PacketStructures.Metrics
{
    public class StructureRange
    {
        public StructureRange()
        { }
    }
}
