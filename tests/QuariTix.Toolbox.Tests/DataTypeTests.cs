/*
 * Exercises the DataType registry and its per-type codecs through the public static accessors
 * only. Lookups by name and by bit width must return the shared singleton instances, and numeric
 * types report their ranges and constants. Every serializer is paired with its matching
 * deserializer in both byte orders, so each value must survive a write followed by a read. Array
 * codecs are checked for item-count caps and element types.
 */
using QuariTix.Toolbox.BaseStructures.DataTypes;
using Xunit;

namespace QuariTix.Toolbox.Tests;

public class DataTypeTests
{
    [Fact]
    public void Registry_FindsTypesByNameAndSize()
    {
        // Assert.Same rather than Equal: the registry must return the one shared instance, and
        // name lookup ignores case, so "u8" and "UINT8" give the same type.
        Assert.Same(DataType.UInt8, DataType.GetDataType("u8"));
        Assert.Same(DataType.UInt8, DataType.GetDataType("UINT8"));
        Assert.Same(DataType.UInt128, DataType.GetDataType("u128"));
        Assert.Same(DataType.Int128, DataType.GetDataType("s128"));
        Assert.Same(DataType.Single, DataType.GetDataType("f32"));
        Assert.Same(DataType.Double, DataType.GetDataType("f64"));
        Assert.Same(DataType.ASCII, DataType.GetDataType("string"));
        Assert.Same(DataType.UTF16, DataType.GetDataType("utf16"));
        Assert.Same(DataType.Boolean, DataType.GetDataType("bool"));
        // A width that no type has, such as 7 bits, gives null instead of a nearest match.
        Assert.Null(DataType.GetDataType("u7"));

        // Width lookups pick the smallest type that holds the requested bits. 12 bits needs UInt16
        // and 82 needs UInt128. 129 is wider than any type, so the result is null. 9 signed bits
        // give Int16, and 33 float bits give Double.
        Assert.Same(DataType.UInt16, DataType.GetUnsignedIntegerType(12));
        Assert.Same(DataType.UInt128, DataType.GetUnsignedIntegerType(82));
        Assert.Null(DataType.GetUnsignedIntegerType(129));
        Assert.Same(DataType.Int16, DataType.GetSignedIntegerType(9));
        Assert.Same(DataType.Double, DataType.GetFloatingPointType(33));
        Assert.Same(DataType.Int32, DataType.OfType<int>());

        // ParseLength reads the element count from the name. No brackets means one item, empty
        // brackets mark a variable length as -1, "[4]" gives 4, and an unclosed bracket gives 0.
        Assert.Equal((1, -1, 4, 0), (DataType.ParseLength("u8"), DataType.ParseLength("u8[]"), DataType.ParseLength("u8[4]"), DataType.ParseLength("u8[")));
    }

    [Fact]
    public void Integers_KnowTheirRange()
    {
        var u16 = (DataTypeInteger)DataType.UInt16;
        Assert.Equal((ushort)0, u16.Default);
        Assert.Equal((ushort)1, u16.One);
        Assert.Equal(ushort.MaxValue, u16.MaximumValue);
        Assert.Equal(short.MinValue, ((DataTypeNumeric)DataType.Int16).MinimumValue);
        Assert.False(u16.IsSigned);
        Assert.True(((DataTypeInteger)DataType.Int128).IsSigned);
        Assert.Equal(float.MaxValue, ((DataTypeNumeric)DataType.Single).MaximumValue);
        // Converter also accepts hexadecimal text, so "0x10" becomes 16, just as the decimal "16"
        // does through Parser.
        Assert.Equal((ushort)16, DataType.UInt16.Parser("16"));
        Assert.Equal((ushort)16, DataType.UInt16.Converter.ConvertFromString("0x10"));
        Assert.True(DataType.UInt16.CompareEquality((ushort)5, (ushort)5));
        // Equality compares types as well: a boxed int 5 is not equal to a ushort 5.
        Assert.False(DataType.UInt16.CompareEquality((ushort)5, 5));
    }

    /// <summary>
    /// Each row holds a registry name, a value, and its hex encoding little-endian then big-endian.
    /// 0x01020304 shows the reversed order. -2 as Int128 fills the upper fifteen bytes with FF.
    /// bool is written as four bytes. The UTF-8 bytes are the same in both orders.
    /// </summary>
    public static TheoryData<string, object, string, string> RoundTrips => new()
    {
        { "s32", 0x01020304, "04030201", "01020304" },
        { "u128", (UInt128)0x0102, "0201" + new string('0', 28), new string('0', 28) + "0102" },
        { "s128", (Int128)(-2), "FE" + new string('F', 30), new string('F', 30) + "FE" },
        { "f32", 1.0f, "0000803F", "3F800000" },
        { "bool", true, "01000000", "00000001" },
        { "utf8", "Hé", "48C3A9", "48C3A9" },
    };

    [Theory]
    [MemberData(nameof(RoundTrips))]
    public void Values_RoundTripInBothByteOrders(string name, object value, string little, string big)
    {
        var type = DataType.GetDataType(name)!;
        foreach (var (isBigEndian, hex) in new[] { (false, little), (true, big) })
        {
            // 32 bytes is enough for the widest row, the sixteen-byte 128-bit values. n is the
            // count actually written, so only that prefix is compared and read back.
            var buffer = new byte[32];
            int n = type.GetSerializer(isBigEndian)(buffer, value);
            Assert.Equal(hex, Convert.ToHexString(buffer, 0, n));
            type.GetDeserializer(isBigEndian)(buffer.AsSpan(0, n), out var back);
            // Equal on object compares both the boxed value and its type, so the deserializer must
            // return the same CLR type the serializer was given.
            Assert.Equal(value, back);
        }
    }

    [Fact]
    public void Arrays_SerializeItemByItem()
    {
        var u16 = DataType.UInt16;
        var buffer = new byte[8];
        // The second argument caps the count. Three items are offered but only two are written,
        // giving 4 bytes big-endian.
        Assert.Equal(4, u16.GetArraySerializer(true, 2)(buffer, new object[] { (ushort)1, (ushort)2, (ushort)3 }));
        Assert.Equal("00010002", Convert.ToHexString(buffer, 0, 4));
        // Without a count the deserializer reads the whole span, two ushorts here, and returns
        // them boxed in an object array.
        u16.GetArrayDeserializer(true)(buffer.AsSpan(0, 4), out var values);
        Assert.Equal(new object[] { (ushort)1, (ushort)2 }, (object[])values);
        // A typed ushort array is accepted too; little-endian puts each low byte first, hence 0100
        // then 0200.
        Assert.Equal(4, u16.GetArraySerializer(false)(buffer, new ushort[] { 1, 2 }));
        Assert.Equal("01000200", Convert.ToHexString(buffer, 0, 4));
    }
}
