/*
 * Names the three field kinds: one value, an array, or a group.
 */
namespace QuariTix.Toolbox.PacketStructures
{
    public enum FieldType
    {
        SingleField,
        ArrayField,
        FieldGroup
    }
}
