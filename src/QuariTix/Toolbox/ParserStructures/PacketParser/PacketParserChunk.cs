/*
 * Groups parser units under a chunk index and a first-chunk flag. The chunk's Length is the sum of
 * the unit lengths, simplified. Starting that sum from Zero gives an empty chunk a Zero length.
 */
using System.Collections;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;

namespace QuariTix.Toolbox.ParserStructures.PacketParser;

public class PacketParserChunk : IReadOnlyCollection<PacketParserUnit>
{
    protected readonly IReadOnlyCollection<PacketParserUnit> _parserUnits;
    public int maxLength { get; private set; }
    public PacketParserUnitLength Length { get; }
    public int Index { get; }
    public bool IsVariableLength => Length.IsVariable;
    public bool IsFirst { get; }

    public PacketParserChunk(int index, IEnumerable<PacketParserUnit> parserUnits, bool firstChunk = false)
    {
        _parserUnits = parserUnits.ToArray();
        Index = index;
        Length = _parserUnits.Aggregate(PacketParserUnitLength.Zero, (PacketParserUnitLength sum, PacketParserUnit unit) => sum + unit.Length).Simplify();
        IsFirst = firstChunk;
    }

    /// <summary>
    /// Count and enumeration are explicit interface members, so they are reached through the
    /// interface, for example by foreach or LINQ, and not on a PacketParserChunk variable.
    /// </summary>
    int IReadOnlyCollection<PacketParserUnit>.Count => _parserUnits.Count;

    IEnumerator<PacketParserUnit> IEnumerable<PacketParserUnit>.GetEnumerator() => _parserUnits.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _parserUnits.GetEnumerator();
}
