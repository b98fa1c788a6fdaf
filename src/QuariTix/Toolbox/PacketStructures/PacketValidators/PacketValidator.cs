namespace QuariTix.Toolbox.PacketStructures.PacketValidators;

/// <summary>
/// Base class for a packet validator.
/// </summary>
/// <param name="name">The unique name of the packet validator.</param>
public abstract class PacketValidator(string name)
{
    /// <summary>
    /// The unique name of this packet validator.
    /// </summary>
    public string Name { get; } = name;
}
