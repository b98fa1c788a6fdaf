/*
 * Locates a position in a packet, either as a fixed integer or relative to a given
 * PacketStructure.
 */
namespace QuariTix.Toolbox.PacketStructures.PacketUtilities;

public abstract class PacketIndex
{
}

public class PacketIndexAbsolute(int value) : PacketIndex
{
    public int Value { get; } = value;
}

public class PacketIndexRelative(PacketStructure structure) : PacketIndex
{
    public PacketStructure Structure { get; } = structure;
}
