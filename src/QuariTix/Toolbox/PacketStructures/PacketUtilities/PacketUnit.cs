using QuariTix.Toolbox.PacketStructures.PacketFields;

namespace QuariTix.Toolbox.PacketStructures.PacketUtilities;

/// <summary>
/// Pairs a packet field with a value for it.
/// </summary>
public record PacketUnit
{
    public PacketField Field { get; }
    public object Value { get; }

    public PacketUnit(PacketField field, object value)
    {
        Field = field;
        Value = value;
    }
}
