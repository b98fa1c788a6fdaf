using QuariTix.Toolbox.PacketStructures.PacketFieldValues;

namespace QuariTix.Toolbox.PacketStructures.PacketValidators;

/// <summary>
/// Compares a received sync value against the expected field value. Matching follows that value's
/// Check.
/// </summary>
public sealed class PacketValidatorSync : PacketValidator
{
    public PacketFieldValue SyncValue { get; }
    
    public PacketValidatorSync(string name, PacketFieldValue syncValue) : base(name)
    {
        SyncValue = syncValue;
    }

    /// <summary>
    /// Validates sync with an expected value.
    /// </summary>
    /// <param name="value">A sync value.</param>
    /// <returns>True if the check succeeds, otherwise false.</returns>
    public bool ValidateSync(object value) => SyncValue.Check(value);
}
