/*
 * Binds a packet structure to its length and to delegates that write and read its bytes. A data
 * field supplies its own serializer and deserializer, a payload section gets delegates that copy
 * raw bytes, and any other structure is rejected. The index records point at a unit's boundary
 * either as an absolute byte offset or relative to another parser unit. A validator can be
 * attached after construction.
 */
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.Sections;

namespace QuariTix.Toolbox.ParserStructures.PacketParser;

public record PacketParserUnit
{
    private PacketStructure structure { get; }
    private PacketParserUnitLength length { get; }
    private DataType.BinarySerializer serializer { get; }
    private DataType.BinaryDeserializer deserializer { get; }
    private PacketParserUnitValidator? validator { get; set; }
    public PacketStructure Structure => structure;
    public PacketParserUnitLength Length => length;
    public DataType.BinarySerializer Serializer => serializer;
    public DataType.BinaryDeserializer Deserializer => deserializer;
    public PacketParserUnitValidator? Validator { get => validator; private set => validator = value; }
    public bool IsVariable => Length.IsVariable;
    public bool HasValidator => !(Validator is null);

    public PacketParserUnit(PacketStructure structure, PacketParserUnitLength length)
    {
        this.structure = structure;
        // With no length given, the length stays unset.
        if (length is not null)
            this.length = length.Simplify();
        if (structure is PacketDataField dataField)
        {
            serializer = dataField.Serializer;
            deserializer = dataField.Deserializer;
        }
        else if (structure is PacketPayloadSection)
        {
            // The whole span's length is reported as written, not the array's. A 4-byte payload
            // written into a 6-byte span returns 6, and a payload longer than the span makes
            // CopyTo throw.
            serializer = (Span<byte> bytes, object value) =>
            {
                if (value is not byte[] rawPayload)
                    throw new ArgumentException("PayloadValueDictionary must be given as a byte array.", nameof(value));
                rawPayload.CopyTo(bytes);
                return bytes.Length;
            };
            // Every byte of the given span becomes the payload, so the caller's span bounds decide
            // the payload's size.
            deserializer = (ReadOnlySpan<byte> bytes, out object value) =>
            {
                value = new byte[bytes.Length];
                bytes.CopyTo((byte[])value);
                return bytes.Length;
            };
        }
        else
            throw new ArgumentException("Unexpected structure.", nameof(structure));
    }
    public void SetValidator(PacketParserUnitValidator validator) => Validator = validator;
}

public abstract record PacketParserUnitIndex
{
    public static explicit operator PacketParserUnitIndex(int index) => new PacketParserUnitIndexAbsolute(index);
    public static explicit operator PacketParserUnitIndex(PacketParserUnit parserUnit) => new PacketParserUnitIndexRelative(parserUnit);

    public static explicit operator int(PacketParserUnitIndex index)
    {
        // Only an absolute index has a numeric value, and a relative one throws
        // InvalidCastException.
        return index is PacketParserUnitIndexAbsolute absolute
            ? absolute.Value
            : throw new InvalidCastException("Given index is relative.");
    }

    public static readonly PacketParserUnitIndex Begin = new PacketParserUnitIndexAbsolute(0);
    /// <summary>
    /// -1 is a marker rather than a real offset, and PacketParserRange's conversion to Range turns
    /// it into Index.End.
    /// </summary>
    public static readonly PacketParserUnitIndex End = new PacketParserUnitIndexAbsolute(-1);
}

public record PacketParserUnitIndexRelative : PacketParserUnitIndex
{
    public PacketParserUnit ParserUnit { get; }
    public PacketParserUnitIndexRelative(PacketParserUnit parserUnit) => ParserUnit = parserUnit;
}

public record PacketParserUnitIndexAbsolute : PacketParserUnitIndex
{
    public int Value { get; }
    public PacketParserUnitIndexAbsolute(int value) => Value = value;
}
