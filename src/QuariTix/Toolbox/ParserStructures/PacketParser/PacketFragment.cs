/*
 * Stores the unit values parsed from one fragment as an array, next to its own copy of the
 * fragment bytes, so later changes to the parser's buffer don't reach what is saved.
 */
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;

namespace QuariTix.Toolbox.ParserStructures.PacketParser;

public record PacketFragment
{
    private readonly IReadOnlyCollection<PacketParserUnitValue> _values;
    public ReadOnlyMemory<byte> Bytes { get; }
    public int Length => Bytes.Length;
    public PacketFragment(IEnumerable<PacketParserUnitValue> values, ReadOnlyMemory<byte> bytes)
    {
        _values = values.ToArray();
        // Copy so that the changes in the parser does not affect saved values
        byte[] rawBytes = bytes.ToArray();
        var copy = new byte[bytes.Length];
        Array.Copy(rawBytes, copy, bytes.Length);
        Bytes = copy;
    }
    public IReadOnlyCollection<PacketParserUnitValue> GetValues() => _values;
}
