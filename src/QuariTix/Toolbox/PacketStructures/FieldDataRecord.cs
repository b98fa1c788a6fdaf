// ReSharper disable once CheckNamespace
namespace QuariTix.Toolbox.PacketStructures;

/// <summary>
/// The record's generated _fieldType and _dataValue properties and the two public fields below each
/// take the same constructor arguments.
/// </summary>
public record FieldDataRecord(FieldType _fieldType, object _dataValue)
{
    /// <summary>
    /// This field is stored apart from the generated _fieldType property, so assigning one leaves
    /// the other unchanged.
    /// </summary>
    public FieldType fieldType = _fieldType;
    public object DataValue = _dataValue;
}
