/*
 * Holds one packet protocol as an ordered list of sections plus length, validator and checksum
 * lists, and maps every referencable structure name to a position. The constructor copies the
 * input sequences and then builds that name-to-index map from the sections in order. Each payload
 * section gets one index, and so does each non-bit field of a container section. Lookups by name,
 * the parse order from GetStructuresForParsing and the reference resolution in
 * GetReferencedStructureIndex all walk the same section order, so the indices line up with the
 * parse sequence.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using QuariTix.Toolbox.PacketStructures.Sections;

namespace QuariTix.Toolbox.DataPacket;

/// <summary>
/// Construction options for a format; the parameterless constructor gives little-endian byte order
/// and StructureLength.Null.
/// </summary>
public record struct PacketFormatParameters()
{
    public bool IsBigEndian { get; set; } = false;
    public StructureLength Length { get; set; } = StructureLength.Null;

    public static PacketFormatParameters Default = new PacketFormatParameters();
}

/// <summary>
/// Contains the full packet format definition as collection of sections and validators.
/// </summary>
public class PacketFormat : IPacketFieldContainer
{
    // Defines the packet protocol only
    public readonly IReadOnlyCollection<PacketSection> _packetSections;
    public readonly IReadOnlyCollection<PacketValidator> _packetValidators;
    public readonly IReadOnlyCollection<PacketValidatorChecksum> _packetChecksumOrderList;

    // Length Validator
    public readonly IReadOnlyCollection<PacketLength> _packetLengths;
    public IReadOnlyDictionary<string, int> _packetStructureDict { get; init; }
    public bool IsBigEndian { get; }
    public StructureLength Length { get; }
    public int? MaxPacketLength { get; set; }
    public bool? IsBandwidthOptimized { get; set; }

    /// <summary>
    /// Copies every sequence into a new list so the format keeps its own order; the name map is
    /// built last because it reads the copied sections.
    /// </summary>
    public PacketFormat(
        PacketFormatParameters parameters,
        IEnumerable<PacketSection> sections,
        IEnumerable<PacketLength> lengths,
        IEnumerable<PacketValidator> validators,
        IEnumerable<PacketValidatorChecksum> checksumOrderList
        )
    {
        Length = parameters.Length;
        IsBigEndian = parameters.IsBigEndian;

        _packetSections = new List<PacketSection>(sections);
        _packetLengths = new List<PacketLength>(lengths);
        _packetValidators = new List<PacketValidator>(validators);
        _packetChecksumOrderList = new List<PacketValidatorChecksum>(checksumOrderList);

        _packetStructureDict = InitStructureDict();
    }

    /// <summary>
    /// Numbers structures in section order: a container with fields A and B, then payload P, then a
    /// container with field C gives A=0, B=1, P=2, C=3. Bit fields get no index, a repeated name
    /// makes Dictionary.Add throw, and any section that is neither payload nor container throws.
    /// </summary>
    private IReadOnlyDictionary<string, int> InitStructureDict()
    {
        var dict = new Dictionary<string, int>();
        int index = 0;
        foreach (var section in _packetSections)
        {
            switch (section)
            {
                case PacketPayloadSection:
                    dict.Add(section.Name, index++);
                    break;
                case PacketContainerSection container:
                    foreach (var member in container.GetFields(includeBitFields: false))
                    {
                        dict.Add(member.Name, index++);
                    }
                    break;
                default:
                    throw new Exception("Unknown type of section");
            }
        }

        return dict;
    }

    public IEnumerable<PacketSection> GetSections()
        => _packetSections;

    public IEnumerable<PacketField> GetFields(bool includeBitFields = false)
        => _packetSections.OfType<PacketContainerSection>().SelectMany(container => container.GetFields(includeBitFields));

    /// <summary>
    /// Searches bit fields too; SingleOrDefault returns null when no name matches and throws when
    /// two fields share it, comparing names exactly and case-sensitively.
    /// </summary>
    public PacketField GetField(string name)
        => GetFields(includeBitFields: true).SingleOrDefault(field => String.Equals(field.Name, name, StringComparison.InvariantCulture));

    /// <summary>
    /// First non-bit field across all container sections in order, or null when there is none.
    /// </summary>
    public PacketDataField GetFirstField()
        => GetFields(includeBitFields: false).Cast<PacketDataField>().FirstOrDefault();

    public PacketDataField GetLastField()
        => GetFields(includeBitFields: false).Cast<PacketDataField>().LastOrDefault();

    /// <summary>
    /// Yields each container's fields in place of the container and every other section as itself,
    /// lazily on each enumeration.
    /// </summary>
    public IEnumerable<PacketStructure> GetStructuresForParsing(bool includeBitFields = false)
    {
        foreach (var section in _packetSections)
        {
            if (section is PacketContainerSection container)
            {
                foreach (var field in container.GetFields(includeBitFields))
                    yield return field;
            }
            else
                yield return section;
        }
    }

    public IEnumerable<PacketValidator> GetValidators()
        => _packetValidators;

    public PacketValidator GetValidator(string name)
        => _packetValidators.SingleOrDefault(validator => String.Equals(validator.Name, name, StringComparison.InvariantCulture));

    public PacketValidator GetValidator(PacketStructure structure)
        => GetValidator(structure.Name);

    /// <summary>
    /// Reads the byte order from the one payload section; more than one payload section makes
    /// SingleOrDefault throw.
    /// </summary>
    public ByteOrder GetPayloadByteOrder()
      => _packetSections.SingleOrDefault(section => section is PacketPayloadSection).IsBigEndian.GetByteOrder();

    public void SetMaxLength(int? maxlen)
    {
        MaxPacketLength = maxlen;
    }

    /// <summary>
    /// Get a the index of a referenced structure, that could be a knot, ending bit or an internal identifier.
    /// </summary>
    /// <param name="name">In the following reference syntaxes.
    /// @structure, working only for knots only.
    /// structure, working for knots, ending bits and internal identifiers.
    /// </param>
    public int GetReferencedStructureIndex(string name, bool isEndRef = false)
    {
        if (name.StartsWith('@'))
        {
            // Knot at begining or end, only knots can be references Ending bits.
            var section = _packetSections.FirstOrDefault(x => x.Name == name.Substring(1));

            if (section == null)
                return -1;

            if (section is PacketPayloadSection) return _packetStructureDict[name.Substring(1)];

            if (section is not PacketContainerSection container)
                return -1;

            //if the section has not any bit information, return the reference of the previus or next structure
            if (!container.HasFields)
            {
                PacketSection reference = null;
                if (!isEndRef)
                    reference = _packetSections.SkipWhile(x => x != section).Skip(1).FirstOrDefault();
                else
                    reference = _packetSections.TakeWhile(x => x != section).LastOrDefault();

                if (reference == null)
                    return -1;

                return GetReferencedStructureIndex("@" + reference.Name, isEndRef);
            }

            if (!isEndRef)
                return _packetStructureDict[container.GetFirstField().Name];
            else
                return _packetStructureDict[container.GetLastField().Name];
        }
        else
        {
            if (_packetStructureDict.ContainsKey(name))
                return _packetStructureDict[name]; // Only non-static refernces can go there.(HeaderId, PayloadId and Length Fields )
            return -1; // indicates fixed which will point to the dynamic length in the GetSymbolMapping function
        }
    }
}
