/*
 * Unit tests for the parser-side structures that sit between packet definitions and live parsing.
 * They cover message definitions and their payload sizing, parser units and chunks with symbolic
 * lengths, and sync checks on bit fields. They also cover the Packet, which gives back values and
 * raw byte ranges across fragments. Every object is built directly, so each type's rules show
 * apart from any protocol.
 */
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.PacketStructures.FieldBase;
using QuariTix.Toolbox.PacketStructures.Fields;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketFieldValues;
using QuariTix.Toolbox.PacketStructures.Sections;
using QuariTix.Toolbox.ParserStructures;
using QuariTix.Toolbox.ParserStructures.MessageStructures;
using QuariTix.Toolbox.ParserStructures.PacketParser;
using Xunit;

namespace QuariTix.Toolbox.Tests;

public class ParserStructureTests
{
    private static PacketDataField Field(string name, DataType type) =>
        new(name, type, new StructureLengthAbsolute(1));

    [Fact]
    public void MessageDef_RegistersTypesAndSizesPayload()
    {
        // "Ping" is built with identifier 1. The Request type below is registered with a null
        // identifier and still reads back 1.
        var message = new MessageDef("Ping", (byte)1);
        message.RegisterType(null, MessageType.Request, new FieldBaseClass[] {
            new SingleField("Code", ByteOrder.LittleEndian, DataType.UInt16),
            new ArrayField("Data", ByteOrder.LittleEndian, DataType.UInt8, -1) });
        message.RegisterType((byte)2, MessageType.Response, new FieldBaseClass[] {
            new FieldGroup("Rows", ByteOrder.LittleEndian, [
                new SingleField("A", ByteOrder.LittleEndian, DataType.UInt8),
                new SingleField("B", ByteOrder.LittleEndian, DataType.UInt16)]) });

        // Request and Response have different field lists, so the message counts as asymmetric.
        // Field indexes follow registration order.
        Assert.True(message.IsAsymmetric);
        Assert.Equal([0, 1], message.GetFields(MessageType.Request).Select(f => f.Index));
        Assert.Equal((byte)1, message.GetTypeDefinition(MessageType.Request).Identifier);
        Assert.Null(message.GetTypeDefinition(MessageType.Regular));
        // The second argument sizes the variable part. For Request, 2 bytes of Code plus 5 uint8
        // elements gives 7; for Response, 3 rows of 1 + 2 bytes gives 9.
        Assert.Equal(7, message.CalculatePayloadLength(MessageType.Request, 5));
        Assert.Equal(9, message.CalculatePayloadLength(MessageType.Response, 3));
        // Each message type can be registered only once, so a second Request throws.
        Assert.Throws<InvalidOperationException>(() => message.RegisterType(null, MessageType.Request, []));
    }

    [Fact]
    public void ParserUnitsAndChunks_SumTheirLengths()
    {
        var length = Field("Len", DataType.UInt8);
        var payload = new PacketPayloadSection("Payload", StructureLength.Null, false);
        var lengthUnit = new PacketParserUnit(length, new PacketParserUnitLength(1));
        // The payload's length is the value of Len minus 2, known only at parse time, so the unit
        // is variable.
        var payloadUnit = new PacketParserUnit(payload, new PacketParserUnitLength(length, -2));
        Assert.True(payloadUnit.IsVariable);

        // A payload unit hands back its bytes as they are.
        payloadUnit.Deserializer(new byte[] { 4, 5 }, out object raw);
        Assert.Equal(new byte[] { 4, 5 }, raw);

        // A chunk holding only the one-byte length unit has a constant length of 1; adding the
        // payload unit makes a chunk variable.
        var fixedChunk = new PacketParserChunk(0, [lengthUnit], true);
        Assert.Equal((false, 1), (fixedChunk.IsVariableLength, fixedChunk.Length.Constant));
        Assert.True(new PacketParserChunk(1, [lengthUnit, payloadUnit]).IsVariableLength);
        Assert.Equal(.., (Range)PacketParserRange.All);

        // (Len + 2) − (Len + 1) cancels the field term and folds to the constant 1.
        var folded = (new PacketParserUnitLength(length, 2) - new PacketParserUnitLength(length, 1)).Simplify();
        Assert.Equal(1, Assert.IsType<PacketParserUnitLengthConstant>(folded).Constant);

        // A bit field cannot form a parser unit of its own and is refused.
        var bitField = PacketBitField.FromDataField(length, "Bit", 1, 0, false);
        Assert.Throws<ArgumentException>(() => new PacketParserUnit(bitField, PacketParserUnitLength.Zero));
    }

    [Fact]
    public void SyncValidator_OnBitField_ChecksOnlyItsBits()
    {
        var flags = Field("Flags", DataType.UInt8);
        var mode = PacketBitField.FromDataField(flags, "Mode", 3, 4, false);
        // The validator is built on the Mode bits but reports Flags as its structure. It checks
        // only bits 4–6 against 3, so 0xB5 and 0x3A pass with 0x30 there, while 0x45 has 0x40 and
        // fails.
        var validator = new PacketParserUnitValidatorSync(mode, new PacketFieldValueSingle(mode.Type, [mode.Parse("3")]));

        Assert.Same(flags, validator.Structure);
        Assert.True(validator.Check((byte)0xB5));
        Assert.True(validator.Check((byte)0x3A));
        Assert.False(validator.Check((byte)0x45));

        // On the whole field the comparison is exact, so only 0x3A passes.
        var whole = new PacketParserUnitValidatorSync(flags, new PacketFieldValueSingle(flags.Type, [(byte)0x3A]));
        Assert.Equal((true, false), (whole.Check((byte)0x3A), whole.Check((byte)0xB5)));
    }

    [Fact]
    public void Packet_GivesValuesAndRawRanges()
    {
        var start = Field("Start", DataType.ASCII);
        var payload = new PacketPayloadSection("Payload", StructureLength.Null, false);
        var crc = Field("Crc", DataType.UInt8);
        // Each fragment holds its own bytes and value ranges relative to them. Crc at 0..1 in the
        // second fragment is byte 3 of the whole packet.
        var fragments = new[]
        {
            new PacketFragment([new(start, ":", 0..1), new(payload, new byte[] { 0x41, 0x42 }, 1..3)], new byte[] { 0x3A, 0x41, 0x42 }),
            new PacketFragment([new(crc, (byte)0x7F, 0..1)], new byte[] { 0x7F }),
        };
        // Each value is paired with the index of its fragment, so its range can be mapped onto the
        // joined raw bytes.
        var packet = new Packet(
            fragments.SelectMany((fragment, index) => fragment.GetValues().Select(value => (value, index))),
            fragments.Select(fragment => fragment.Bytes));

        Assert.Equal(":", packet["Start"]);
        Assert.Equal((byte)0x7F, packet.GetFieldValue(crc));
        // An unknown name throws instead of returning null.
        Assert.Throws<KeyNotFoundException>(() => packet["Nope"]);
        Assert.Equal([0x41, 0x42], packet.GetPayload());
        Assert.Equal(3, packet.GetPacketData().Count);
        Assert.Equal([0x3A, 0x41, 0x42, 0x7F], packet.GetRaw());
        Assert.Equal([0x7F], packet.GetRawDataWithName("Crc").ToArray());

        // Null bounds mean the whole packet. A field as start includes that field, and a field as
        // end reaches through its last byte, so null to payload is 3A 41 42.
        Assert.Equal([0x3A, 0x41, 0x42, 0x7F], packet.GetRawInRange(null, null).ToArray());
        Assert.Equal([0x41, 0x42, 0x7F], packet.GetRawInRange((StructureIndex)payload, null).ToArray());
        Assert.Equal([0x3A, 0x41, 0x42], packet.GetRawInRange(null, (StructureIndex)payload).ToArray());
        // An absolute index end is a byte offset, so from Crc at 3 to 4 gives one byte.
        Assert.Equal([0x7F], packet.GetRawInRange((StructureIndex)crc, (StructureIndex)4).ToArray());

        // An end counted from its fragment's end reaches as far as the same end counted from its start.
        var fromEnd = new Packet([(new PacketParserUnitValue(payload, new byte[] { 0x41, 0x42 }, 1..^0), 0)], [new byte[] { 0x3A, 0x41, 0x42 }]);
        Assert.Equal([0x3A, 0x41, 0x42], fromEnd.GetRawInRange(null, (StructureIndex)payload).ToArray());
    }
}
