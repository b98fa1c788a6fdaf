/*
 * Holds one parsed packet, built once from parser unit values and the raw bytes of its fragments,
 * and keeps four fixed views of it: a name-to-value map, each unit's byte range with the index of
 * its fragment, the fragment bytes, and the payload. Values are read by structure name. Raw bytes
 * are sliced either inside one fragment or across all fragments joined in order. FindIndex turns a
 * position inside a fragment into an offset in the joined bytes.
 */
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.Sections;
using QuariTix.Toolbox.ParserStructures.PacketParser;
using QuariTix.Toolbox.Utilities;

namespace QuariTix.Toolbox.ParserStructures;

public class Packet : HashSet<PacketUnit>
{
    private readonly IReadOnlyDictionary<string, object> _packetData;
    private readonly IReadOnlyDictionary<string, (Range, int)> _packetRanges;
    private readonly List<ReadOnlyMemory<byte>> _rawFragmentBytes;
    private readonly byte[] _packetPayload;

    public DateTime ReceivedAt { get; init; }

    public Packet(IEnumerable<(PacketParserUnitValue, int)> contents, IEnumerable<ReadOnlyMemory<byte>> fragmentBytes)
    {
        ReceivedAt = DateTime.Now;
        // Names become the map keys, so ToDictionary throws ArgumentException if two units share a
        // structure name. contents is enumerated several times here and must yield the same items
        // each time.
        var packetData = contents.ToDictionary((content) => content.Item1.Structure.Name, (content) => content.Item1.Value);
        // A bit field has no unit of its own; its value is read out of its data field's value.
        foreach (var (unitValue, _) in contents)
            if (unitValue.Structure is PacketDataField dataField && unitValue.Value is not null)
                foreach (var bitField in dataField.GetBitFields())
                    packetData[bitField.Name] = bitField.GetMaskedShiftedValue(unitValue.Value);
        _packetData = packetData;
        _packetRanges = contents.ToDictionary((content) => content.Item1.Structure.Name, (content) => (content.Item1.Range, content.Item2));
        _rawFragmentBytes = fragmentBytes.ToList();
        // The first payload section's value becomes the payload, and a packet with no payload
        // section gets an empty array.
        _packetPayload =
            contents
                .Where((pair) => pair.Item1.Structure is PacketPayloadSection)
                .Select((pair) => pair.Item1.Value)
                .Cast<byte[]>()
                .DefaultIfEmpty(Array.Empty<byte>()).First();
    }

    /// <summary>
    /// Bit field names work here too; an unknown name throws KeyNotFoundException instead of
    /// returning null.
    /// </summary>
    public object this[string structureName] =>
        _packetData.TryGetValue(structureName, out object? foundValue)
            ? foundValue
            : throw new KeyNotFoundException($"Packet does not have a structure named {structureName}.");
    /// <summary>
    /// A null field gives null rather than an exception.
    /// </summary>
    public object GetFieldValue(PacketField packetField) => packetField != null ? this[packetField.Name] : null;
    public byte[] GetPayload() => _packetPayload;
    public IReadOnlyDictionary<string, object> GetPacketData() => _packetData;
    public ReadOnlyMemory<byte> GetRawDataWithName(string fieldName)
    {
        (Range range, int fragmentIndex) = _packetRanges[fieldName];
        var fragment = _rawFragmentBytes[fragmentIndex];

        // Offsets are inside the unit's own fragment. For a 10-byte fragment and the range 2..^1,
        // the start is 2, the end is 9 and the length is 7.
        var inFragmentStart = range.Start.GetOffset(fragment.Length);

        var length = range.End.GetOffset(fragment.Length) - range.Start.GetOffset(fragment.Length);
        return fragment.Slice(inFragmentStart, length);
    }
    /// <summary>
    /// Offsets count across all fragments joined in order, and the end is exclusive. A null start
    /// or end stands for the packet's begin or end.
    /// </summary>
    public ReadOnlyMemory<byte> GetRawInRange(StructureIndex? start, StructureIndex? end)
    {
        var raw = ByteUtils.Flatten(_rawFragmentBytes);

        int startIndex;
        // Absolute indexes are taken as offsets into the joined bytes as they are, while relative
        // ones are translated from their fragment.
        if (start is null)
            startIndex = 0;
        else if (start is StructureIndexAbsolute absoluteStart)
            startIndex = absoluteStart.Value;
        else if (start is StructureIndexRelative relativeStart)
        {
            var (range, fragmentIndex) = _packetRanges[relativeStart.Structure.Name];
            // The start of the named structure is used, so the slice begins with that structure.
            var index = range.Start;
            startIndex = FindIndex(index, fragmentIndex);
        }
        else throw new Exception("Packet Validator start index exception");

        int endIndex;
        if (end is null)
            endIndex = raw.Length;
        else if (end is StructureIndexAbsolute absoluteEnd)
            endIndex = absoluteEnd.Value;
        else if (end is StructureIndexRelative relativeEnd)
        {
            var (range, fragmentIndex) = _packetRanges[relativeEnd.Structure.Name];
            // The end of the named structure is used, so that structure is included in the slice.
            var index = range.End;
            endIndex = FindIndex(index, fragmentIndex);
        }
        else throw new Exception("Packet Validator end index exception");

        // Slice throws ArgumentOutOfRangeException when the end comes before the start or goes
        // past the joined length.
        return raw.Slice(startIndex, endIndex - startIndex);
    }
    /// <summary>
    /// Turns an in-fragment offset into a flat offset by adding the lengths of earlier fragments.
    /// With fragments of 4 and 6 bytes, offset 2 in fragment 1 gives 6. An index counted from the
    /// end is counted from the end of its own fragment.
    /// </summary>
    private int FindIndex(Index position, int fragmentIndex)
    {
        int index = position.GetOffset(_rawFragmentBytes[fragmentIndex].Length);
        for (int i = 0; i < fragmentIndex; i++)
            index += _rawFragmentBytes[i].Length;
        return index;
    }
    public byte[] GetRaw()
    {
        // Returns a new array sized to the sum of all fragment lengths, with the fragments copied
        // back to back.
        byte[] raw = new byte[_rawFragmentBytes.Sum((memory) => memory.Length)];
        var index = 0;
        foreach (var memory in _rawFragmentBytes)
        {
            memory.Span.CopyTo(raw.AsSpan(index));
            index += memory.Length;
        }
        return raw;
    }
}

public record packetValue(object value, ReadOnlyMemory<byte> raw) : IEquatable<packetValue>{}
