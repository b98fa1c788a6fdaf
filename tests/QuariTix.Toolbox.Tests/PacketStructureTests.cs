/*
 * Unit tests that exercise the packet-structure types directly, without loading any protocol. They
 * cover section and field layout, length and index expressions, byte encoding, bit fields,
 * expected values, validators and the payload field types. Every structure is built by hand
 * through the Field helper, so fields are little-endian unless a test asks for big-endian. The
 * worked numbers in the assertions show how masks, byte order and length folding behave.
 */
using System.Text;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.DataIntegrity;
using QuariTix.Toolbox.PacketStructures;
using QuariTix.Toolbox.PacketStructures.Fields;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketFieldValues;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using QuariTix.Toolbox.PacketStructures.Sections;
using QuariTix.Toolbox.Utilities;
using Xunit;

namespace QuariTix.Toolbox.Tests;

public class PacketStructureTests
{
    /// <summary>
    /// Builds a data field whose absolute length counts elements, not bytes. Length 1 is a single
    /// value and 2 is a two-element array, and byte order is little-endian unless isBigEndian is
    /// set.
    /// </summary>
    private static PacketDataField Field(string name, DataType type, int length = 1, bool isBigEndian = false) =>
        new(name, type, new StructureLengthAbsolute(length), isBigEndian);

    /// <summary>
    /// A section lists its fields in declared order, nests bit fields under the field that holds
    /// them, and keeps attributes as independent flags.
    /// </summary>
    [Fact]
    public void Frame_DescribesSectionsFieldsAndBitFields()
    {
        var flags = Field("Flags", DataType.UInt8);
        // Mode is three bits starting at bit 4 of Flags, which gives mask 0x70 as the bit-field
        // test below shows.
        flags.DefineBitFields([PacketBitField.FromDataField(flags, "Mode", 3, 4, false)]);
        var sync = Field("Sync", DataType.ASCII);
        var header = new PacketContainerSection("Header", new StructureLengthAbsolute(2), [flags, sync], false);

        Assert.Same(flags, header.GetField("Flags"));
        // Passing true lists each bit field right after its parent, so Mode sits between Flags and
        // Sync; without it only data fields are listed.
        Assert.Equal(["Flags", "Mode", "Sync"], header.GetFields(true).Select(f => f.Name));
        // First and last skip bit fields and follow declaration order.
        Assert.Equal((flags, sync), (header.GetFirstField(), header.GetLastField()));

        var macro = Field("__PACKETLENGTH__", DataType.UInt64, 0);
        // The macro field goes ahead of the declared fields and takes the section as its
        // container, as the next two asserts check.
        header.InsertMacroField(macro);
        Assert.Same(macro, header.GetFields().First());
        Assert.Same(header, macro.Container);

        // Cloning with a new length replaces only the length and carries the field list over, now
        // three entries including the macro.
        var clone = header.Clone(new StructureLengthAbsolute(3));
        Assert.Equal(3, (int)clone.Length);
        Assert.Equal(3, clone.GetFields().Count());

        // Invisible and MessageIdentifier are separate flags, so clearing Invisible leaves the
        // field still marked as an identifier.
        sync.SetAttribute(StructureAttributes.Invisible | StructureAttributes.MessageIdentifier);
        Assert.False(sync.IsVisible);
        Assert.True(sync.IsMessageIdentifier);
        sync.ClearAttribute(StructureAttributes.Invisible);
        Assert.True(sync.IsVisible);

        // An empty name falls back to the type name, and a clone keeps the big-endian setting.
        var payload = new PacketPayloadSection("", StructureLength.Null, true);
        Assert.Equal("PacketPayloadSection", payload.Name);
        Assert.False(payload.HasFields);
        Assert.True(payload.Clone().IsBigEndian);

        // A type descriptor as 006 builds it from "uint16[]" and "uint16[4]".
        var indefinite = new PacketDataField("Data", new StructureTypeDescriptor(DataType.UInt16, null), true);
        // A null element count marks the field as indefinite, and its descriptor prints with empty
        // brackets. With a count of 4 uint16 elements the size is 4 × 2 = 8 bytes.
        Assert.True(indefinite.IsIndefiniteLength);
        Assert.Equal("uint16[]", new StructureTypeDescriptor(DataType.UInt16, null).ToString());
        Assert.Equal(8, new PacketDataField("Data", new StructureTypeDescriptor(DataType.UInt16, 4), true).Size);
    }

    /// <summary>
    /// Lengths parse from decimal or hex text, from a field name, or from a name with a start..end
    /// range, and constant arithmetic folds into a single absolute length.
    /// </summary>
    [Fact]
    public void Lengths_ParseAndFoldToConstants()
    {
        // "12" and "0x0C" both give 12; trailing junk such as "1x" throws FormatException instead
        // of returning null.
        Assert.Equal(12, ((StructureLengthAbsolute)StructureLength.Parse("12")!).Value);
        Assert.Equal(12, ((StructureLengthAbsolute)StructureLength.Parse("0x0C")!).Value);
        var len = (StructureLengthReference)StructureLength.Parse("Len")!;
        Assert.Equal(("Len", null, null), (len.Reference.Name, len.Start, len.End));
        // The start keeps its leading @ in the reference name, while the end is a plain field
        // name.
        var ranged = (StructureLengthReference)StructureLength.Parse("Len[@Header..Crc]")!;
        Assert.Equal("@Header", ((StructureIndexReference)ranged.Start).Reference.Name);
        Assert.Equal("Crc", ((StructureIndexReference)ranged.End).Reference.Name);
        Assert.Throws<FormatException>(() => StructureLength.Parse("1x"));
        Assert.Equal(7, ((StructureIndexAbsolute)StructureIndex.Parse("7")!).Value);
        Assert.IsType<StructureIndexReference>(StructureIndex.Parse("Crc"));

        // 10 + 6 − 4 = 12 with every term constant, so Simplify collapses the expression into one
        // absolute length of 12.
        StructureLengthValue sum = new StructureLengthAbsolute(10) + new StructureLengthAbsolute(6) - new StructureLengthAbsolute(4);
        Assert.True(sum.IsConstant);
        Assert.Equal(12, (int)sum);
        Assert.Equal(12, Assert.IsType<StructureLengthAbsolute>(sum.Simplify()).Value);

        var field = Field("Len", DataType.UInt8);
        // An expression on a field is variable. Subtracting a second expression on the same field
        // cancels the field terms and leaves only a constant.
        var expression = StructureExpression.CreateSimple(field, 2);
        Assert.False(expression.IsConstant);
        Assert.True((expression - StructureExpression.CreateSimple(field)).IsConstant);

        // A relative length keeps only a constant delta, yet stays variable.
        var relative = new StructureLengthRelative(field, StructureIndex.Begin, StructureIndex.Begin)
            { Expression = StructureExpression.CreateConstant(-3) };
        // The relative length still depends on Len, so the payload is not fixed-length and counts
        // as an array.
        var payload = new PacketPayloadSection("Payload", relative, false);
        Assert.False(payload.IsFixedLength);
        Assert.True(payload.IsArray);

        // Separate instances, and null, compare by their members.
        Assert.True(StructureLength.Parse("Len") == StructureLength.Parse("Len") && new StructureLengthIndefinite() == StructureLength.Null);
        // Zero never equals null, absolute lengths compare by value, and a relative length does
        // not equal null either.
        Assert.False(StructureLength.Zero == null || new StructureLengthAbsolute(4) == new StructureLengthAbsolute(5) || relative == null);
    }

    /// <summary>
    /// Fields encode and decode in their own byte order. Arrays take and return object arrays, and
    /// an indefinite field consumes every remaining byte.
    /// </summary>
    [Fact]
    public void Structure_EncodesDecodesAndParsesValues()
    {
        var bytes = new byte[2];
        // The default order is little-endian, so 0x1234 is written low byte first as 34 12; the
        // big-endian field below writes 12 34.
        Field("Word", DataType.UInt16).Serialize(bytes, (ushort)0x1234);
        Assert.Equal([0x34, 0x12], bytes);
        var bigWord = Field("Word", DataType.UInt16, 1, true);
        bigWord.Serialize(bytes, (ushort)0x1234);
        Assert.Equal([0x12, 0x34], bytes);
        Assert.Equal((ushort)0x1234, bigWord.Deserialize(bytes));
        Assert.Equal((ushort)0x1234, bigWord.Parse("0x1234"));
        // The clone keeps big-endian order, so it decodes the same bytes to the same value.
        Assert.Equal((ushort)0x1234, bigWord.Clone().Deserialize(bytes));

        // Two big-endian uint16 elements take 4 bytes, so 1 and 2 become 00 01 00 02.
        var fixedArray = Field("Words", DataType.UInt16, 2, true);
        var arrayBytes = new byte[4];
        fixedArray.Serialize(arrayBytes, new object[] { (ushort)1, (ushort)2 });
        Assert.Equal([0, 1, 0, 2], arrayBytes);
        Assert.Equal(new object[] { (ushort)1, (ushort)2 }, fixedArray.Deserialize(arrayBytes));

        // A null length means no fixed count, so six bytes give three little-endian words: 00 01 →
        // 0x0100, 00 02 → 0x0200, 00 03 → 0x0300.
        var indefinite = new PacketDataField("Rest", DataType.UInt16, StructureLength.Null);
        Assert.Equal(new object[] { (ushort)0x0100, (ushort)0x0200, (ushort)0x0300 }, indefinite.Deserialize(new byte[] { 0, 1, 0, 2, 0, 3 }));
    }

    [Fact]
    public void BitField_ReadsAndWritesInsideItsByte()
    {
        var flags = Field("Flags", DataType.UInt8);
        // Length 3 at bit offset 4 gives mask 0x70 and a largest value of 2³ − 1 = 7.
        var mode = PacketBitField.FromDataField(flags, "Mode", 3, 4, false);
        Assert.Equal(((byte)0x70, (byte)7), (mode.Mask, mode.MaximumValue));
        // 0xB5 & 0x70 = 0x30, and shifting down by 4 gives 3; GetMaskedValue returns the unshifted
        // 0x30.
        Assert.Equal((byte)3, mode.Deserialize(new byte[] { 0xB5 }));
        Assert.Equal((byte)0x30, mode.GetMaskedValue((byte)0xB5));

        var bytes = new byte[] { 0xB5 };
        // Writing 5 clears bits 4–6 of 0xB5, giving 0x85, then ORs in 5 << 4 = 0x50 to give 0xD5.
        // Bits outside the mask are kept.
        mode.Serialize(bytes, (byte)5);
        Assert.Equal([0xD5], bytes);

        // Bit-field text parses in binary, decimal or hex notation.
        Assert.Equal(((byte)5, (byte)6, (byte)7), (mode.Parse("0b101"), mode.Parse("6"), mode.Parse("0x7")));

        var word = Field("Word", DataType.UInt16, 1, true);
        // On the big-endian word 0xABCD, the four bits at offset 8 count from the least
        // significant bit of the whole value: 0xABCD >> 8 = 0xAB, masked to 0xB.
        var high = PacketBitField.FromDataField(word, "High", 4, 8, true);
        Assert.Equal((ushort)0xB, high.Deserialize(new byte[] { 0xAB, 0xCD }));
    }

    [Fact]
    public void ExpectedValues_AcceptAndRefuse()
    {
        // A single-value set accepts any one of its listed candidates and refuses null.
        // GetValue(1, true) encodes the second candidate big-endian, so 0x0203 becomes 02 03.
        var single = new PacketFieldValueSingle(DataType.UInt16, [(ushort)1, (ushort)0x0203]);
        Assert.True(single.Check((ushort)0x0203));
        Assert.False(single.Check((ushort)3));
        Assert.False(single.Check(null!));
        Assert.Equal([2, 3], single.GetValue(1, true));
        // The candidate 1 is an int, not a ushort, so the constructor refuses it.
        Assert.Throws<ArgumentException>(() => new PacketFieldValueSingle(DataType.UInt16, [1]));

        // An array candidate matches only in the same order, and both an object array and a typed
        // ushort array are accepted.
        var array = new PacketFieldValueArray(DataType.UInt16, [new ushort[] { 1, 2 }]);
        Assert.True(array.Check(new object[] { (ushort)1, (ushort)2 }));
        Assert.False(array.Check(new object[] { (ushort)2, (ushort)1 }));
        Assert.True(array.Check(new ushort[] { 1, 2 }));
        Assert.Equal([0, 1, 0, 2], array.GetValue(0, true));

        // Both bounds are inclusive, so 1 and 10 pass and 11 fails. A range has no single value to
        // encode, hence NotSupportedException.
        var range = new PacketFieldValueRange(DataType.UInt8, (byte)1, (byte)10);
        Assert.Equal((true, true, false), (range.Check((byte)1), range.Check((byte)10), range.Check((byte)11)));
        Assert.Throws<NotSupportedException>(() => range.GetValue(0));

        Assert.True(new PacketFieldValueSingle(DataType.Single, [1.5f]).Check(1.5f));
        Assert.True(new PacketFieldValueSingle(DataType.Boolean, [true]).Check(true));

        // Strings match exactly, and GetValue gives their ASCII bytes.
        var text = new PacketFieldValueString(DataType.ASCII, ["$GP"]);
        Assert.True(text.Check("$GP"));
        Assert.False(text.Check("$GL"));
        Assert.Equal("$GP"u8.ToArray(), text.GetValue(0, true));
    }

    [Fact]
    public void Validators_CheckSyncAndChecksum()
    {
        var sync = new PacketValidatorSync("Start", new PacketFieldValueSingle(DataType.ASCII, [":"]));
        Assert.True(sync.ValidateSync(":"));
        Assert.False(sync.ValidateSync("$"));

        // The catalog's CRC-16/XMODEM parameters give 0x31C3 for the ASCII digits 123456789, the
        // standard check input.
        var algorithm = new PacketChecksumAlgorithm("CRC-16/XMODEM", ChecksumParametersCatalog.GetParameters("CRC-16/XMODEM")!);
        // With a big-endian serializer the stored checksum must read 31 C3, so the swapped bytes
        // C3 31 are refused.
        var checksum = new PacketValidatorChecksum("Crc", DataType.UInt16.GetSerializer(true), algorithm, null!, null!);
        var data = Encoding.ASCII.GetBytes("123456789");
        Assert.True(checksum.ValidateChecksum(data, new byte[] { 0x31, 0xC3 }));
        Assert.False(checksum.ValidateChecksum(data, new byte[] { 0xC3, 0x31 }));
    }

    [Fact]
    public void PayloadFields_SerializeAndDeserialize()
    {
        // Each bit definition gives a length and an offset: Low is 4 bits at 0 and High is 4 bits
        // at 12. So 0x1234 yields 0x4 and 0x1, in definition order.
        var word = new SingleField("Word", ByteOrder.BigEndian, DataType.UInt16)
            .AssignBitDefinations([new BitDef("Low", 4, 0), new BitDef("High", 4, 12)]);
        Assert.Equal([0x12, 0x34], word.Serialize((ushort)0x1234).ToArray());
        var record = (MessageDataRecord)word.Deserialize(new byte[] { 0x12, 0x34 });
        Assert.Equal((ushort)0x1234, record.Value);
        Assert.Equal([4UL, 1UL], record.bits.Values);

        var fixedArray = new ArrayField("Data", ByteOrder.LittleEndian, DataType.UInt16, 2);
        // Two little-endian uint16 elements: 1 and 2 become 01 00 02 00.
        Assert.Equal([1, 0, 2, 0], fixedArray.Serialize(new ushort[] { 1, 2 }).ToArray());
        // A count of −1 makes the array variable. It takes all three bytes and names each element
        // by its index, so the third is "Data - 2".
        var variable = new ArrayField("Data", ByteOrder.LittleEndian, DataType.UInt8, -1);
        var records = (object[])variable.Deserialize(new byte[] { 7, 8, 9 });
        Assert.Equal([(byte)7, (byte)8, (byte)9], records.Cast<MessageDataRecord>().Select(r => r.Value));
        Assert.Equal("Data - 2", ((MessageDataRecord)records[2]).Name);
    }

    [Fact]
    public void FieldGroup_ChildrenReadTheirOwnColumns()
    {
        // A group's size is the sum of its children, 1 + 2 = 3 bytes. It serializes the children
        // in declared order: 1, then 0x0203 big-endian as 02 03.
        var group = new FieldGroup("Row", ByteOrder.BigEndian, [
            new SingleField("Id", ByteOrder.BigEndian, DataType.UInt8),
            new SingleField("Value", ByteOrder.BigEndian, DataType.UInt16)]);
        Assert.Equal(3, (int)group.Size);

        var bytes = group.Serialize(new object[] { (byte)1, (ushort)0x0203 }).ToArray();
        Assert.Equal([1, 2, 3], bytes);
        // Each row comes back as a dictionary keyed by child name.
        var row = (Dictionary<string, object?>)group.Deserialize(bytes);
        Assert.Equal((byte)1, ((MessageDataRecord)row["Id"]!).Value);
        Assert.Equal((ushort)0x0203, ((MessageDataRecord)row["Value"]!).Value);
    }
}
