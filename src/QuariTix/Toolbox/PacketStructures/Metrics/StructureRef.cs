/*
 * Holds a field name, fixed at construction, that Realize looks up by case-sensitive match.
 */
namespace QuariTix.Toolbox.PacketStructures.Metrics
{
    public class StructureRef
    {

        public string Name { get; private set; }
        public StructureRef(string name)
        {
            Name = name;
        }
    }
}
