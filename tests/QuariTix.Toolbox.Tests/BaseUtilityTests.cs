/*
 * These tests cover the toolbox's small utilities, each checked with concrete values. They include
 * byte-order handling and per-type converters, byte and string parsing, bit-field masks, the
 * static communication trace log, random strings, the raw data queue, collection extensions and
 * file-type validation. Apart from CommTraceLog, which is static and cleared at the start and end
 * of its test, no test depends on shared state.
 */
using BrariDor.Toolbox;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.Extensions;
using QuariTix.Toolbox.FileTypes;
using QuariTix.Toolbox.FileTypes.MarkupFiles;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.Random;
using QuariTix.Toolbox.Utilities;
using Xunit;

namespace QuariTix.Toolbox.Tests;

public class BaseUtilityTests
{
    [Fact]
    public void ByteOrderAndConverters_ReadAndWriteValues()
    {
        // "le" parses to Native, so these assertions take the host to be little-endian, where
        // big-endian requires a swap.
        Assert.Equal(ByteOrder.BigEndian, true.GetByteOrder());
        Assert.True(ByteOrder.BigEndian.IsByteSwapRequired());
        Assert.Equal(ByteOrder.BigEndian, "BE".ParseByteOrder());
        Assert.Equal(ByteOrder.Native, "le".ParseByteOrder());

        var u16 = DataConverters.GetConverter(typeof(ushort));
        // Big-endian writes 0x1234 as 12 34. Little-endian reads 34 12 back as 0x1234.
        Assert.Equal(new byte[] { 0x12, 0x34 }, u16.Serialize(0x1234, ByteOrder.BigEndian));
        Assert.Equal((ushort)0x1234, u16.Deserialize([0x34, 0x12], ByteOrder.LittleEndian));
        Assert.Equal((ushort)0x1234, u16.ParseHex("1234"));
        // ParseString accepts a 0x prefix, and 0xFF gives 255.
        Assert.Equal((ushort)255, u16.ParseString("0xFF"));
        Assert.Equal(1.5f, DataConverters.GetConverter(typeof(float)).ParseString("1.5"));
        // Types without a converter give null rather than throwing.
        Assert.Null(DataConverters.GetConverter(typeof(decimal)));
        Assert.False(DataConverters.GetConverter(typeof(double)).TryParseString("x", out _));
        Assert.False(DataConverters.GetConverter(typeof(int)).TryParseString("x", out _));
        // A char[] converter writes one byte per character, whereas the ICollection<char> parser
        // further down reads two bytes per character.
        Assert.Equal("AB"u8.ToArray(), DataConverters.GetConverter(typeof(char[])).Serialize(new[] { 'A', 'B' }));
        // The comparer compares arrays by content, so Distinct keeps only one of two equal arrays.
        Assert.Single(new[] { new byte[] { 1, 2 }, [1, 2] }.Distinct(new ConverterBytes().GetComparer()));
        Assert.True(DataConverters.GetConverter(typeof(byte[])).GetComparer().Equals(new byte[] { 1 }, new byte[] { 1 }));
        Assert.Equal((byte)0, DataGenerator.Generate(typeof(byte), 1));
        Assert.IsType<byte>(DataGenerator.Generate(typeof(byte)));

        Assert.Equal((ushort)0x1234, DataParser.FromByteArrayBigEndian<ushort>([0x12, 0x34]));
        // The expected bytes put 2 before 1: the list's little-endian bytes 01 00 00 00 02 00 00
        // 00 come out as a whole in reverse order.
        Assert.Equal(new byte[] { 0, 0, 0, 2, 0, 0, 0, 1 }, DataParser.ToByteArrayBigEndian<ICollection<int>>(new List<int> { 1, 2 }));
        Assert.Equal("AB"u8.ToArray(), DataParser.ToByteArray("AB"));
        Assert.Equal(new byte[] { 1, 2 }, DataParser.ToByteArray(new byte[] { 1, 2 }));
        // The offset 2 skips the two 9s. Then 01 00 and 02 00 are read little-endian as 1 and 2.
        Assert.Equal(new short[] { 1, 2 }, DataParser.FromByteArray<ICollection<short>>([9, 9, 1, 0, 2, 0], 2));
        // Each char takes two little-endian bytes, so 41 00 becomes 'A'.
        Assert.Equal(new[] { 'A', 'B' }, DataParser.FromByteArray<ICollection<char>>([0x41, 0, 0x42, 0]));
        Assert.Equal(new short[] { 1, 2 }, ByteUtils.ConvertFromBytes(typeof(ICollection<short>), [9, 9, 1, 0, 2, 0], 2));
        Assert.Equal(new[] { 'A', 'B' }, ByteUtils.ConvertFromBytes(typeof(ICollection<char>), [0x41, 0, 0x42, 0]));
        // Only the first two bytes are read for a ushort, and the trailing 0xBB is ignored.
        Assert.Equal((ushort)0x1234, ByteUtils.ConvertFromBigEndianBytes(typeof(ushort), [0x12, 0x34, 0xBB]));
        // The offset 1 skips 0xBB, and 00 41 read big-endian is 'A'.
        Assert.Equal('A', ByteUtils.ConvertFromBigEndianBytes(typeof(char), [0xBB, 0, 0x41], 1));
        // ^1.. covers only the last byte of a 4-byte array.
        Assert.True(GenericUtils.IsValidRange(new byte[4], ^1..));
        Assert.Equal(12, StringParsers.Parse<int>("12"));
        // A failed parse gives null instead of throwing.
        Assert.Null(StringParsers.Parse<int>("x"));
        // A comma is accepted as the decimal separator here.
        Assert.Equal(1.5, StringParsers.Parse("1,5", typeof(double)));

        // The 0x prefix is dropped and hex digits are read in either case, while BytesToHex writes
        // uppercase.
        Assert.Equal(new byte[] { 0x6A, 0xFF }, StringUtils.HexToBytes("0x6aff"));
        Assert.Equal("0FA0", StringUtils.BytesToHex([0x0F, 0xA0]));
        Assert.Equal("AB"u8.ToArray(), StringUtils.StringToBytes("AB"));
        Assert.True(StringUtils.IsHexString("0x12"));
        Assert.Equal(new byte[] { 1, 2, 3 }, new[] { new byte[] { 1 }, [2, 3] }.Combine());
        // The arguments are a start and a length: start 1, length 2 gives {2, 3}.
        Assert.Equal(new byte[] { 2, 3 }, new byte[] { 1, 2, 3, 4 }.GetSlice(1, 2));
    }

    [Fact]
    public void Bits_AreMaskedWrittenAndRead()
    {
        // BitDef takes a length, then an offset: three bits shifted by 4 gives 0b111 << 4 = 0x70.
        var def = new BitDef("mode", 3, 4);
        Assert.Equal(0x70UL, def.Mask);
        // 0xABC & 0xF0 = 0xB0, and shifting right by 4 gives 0xB.
        Assert.Equal(0xBUL, BitCollection.MaskBits(0xABC, 4, 0xF0));
        // Clearing mask 0xF0 in 0x1F5 leaves 0x105, and inserting 0x2 << 4 = 0x20 gives 0x125.
        Assert.Equal(0x125UL, BitCollection.WriteBits(0x1F5, 0x2, 4, 0xF0));
        // 0x1F << 4 = 0x1F0 is cut to the mask, so the extra bit is dropped and 0xF0 remains.
        Assert.Equal(0xF0UL, BitCollection.WriteBits(0, 0x1F, 4, 0xF0));
        var fields = new List<BitDef> { new("a", 4, 0), new("b", 4, 4) };
        // a = 0xA at offset 0 and b = 3 at offset 4 give 0x3A. Values are matched by position in
        // the list, or by name in the dictionary, whatever its order.
        Assert.Equal(0x3AUL, BitCollection.Serialize(fields, new object[] { 0xA, 3 }));
        Assert.Equal(0x3AUL, BitCollection.Serialize(fields, new Dictionary<string, ulong> { ["b"] = 3, ["a"] = 0xA }));
        // ReadBits takes the offset first, then the length. 0b1011_0100 >> 2 = 0b10_1101, and
        // keeping 3 bits gives 0b101 = 5.
        Assert.Equal(0xB, 0xABC.ReadBits(4, 4));
        Assert.Equal(0x5, 0b1011_0100.ReadBits(2, 3));
    }

    [Fact]
    public void CommTraceLog_RecordsExportsAndClears()
    {
        // The log is static, so it is cleared first to make the indexes start at 1.
        CommTraceLog.Clear();
        CommTraceLog.Log(CommTraceEventId.FrameAccepted, byteCount: 12, sequence: 7);
        CommTraceLog.Log(CommTraceEventId.CrcFailed, value1: 3);
        var entries = CommTraceLog.Snapshot();
        Assert.Equal(new[] { CommTraceEventId.FrameAccepted, CommTraceEventId.CrcFailed }, entries.Select(e => e.EventId));
        Assert.Equal(new long[] { 1, 2 }, entries.Select(e => e.Index));
        var lines = CommTraceLog.ToCsv().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // There is one header line plus one line per entry.
        Assert.Equal(3, lines.Length);
        // The columns after the event name are byteCount 12 and sequence 7, followed by two unset
        // values as 0.
        Assert.EndsWith(",FrameAccepted,12,7,0,0", lines[1]);
        var path = Path.GetTempFileName();
        CommTraceLog.SaveCsv(path);
        Assert.Contains("CrcFailed", File.ReadAllText(path));
        File.Delete(path);
        CommTraceLog.Clear();
        Assert.Empty(CommTraceLog.Snapshot());
    }

    [Fact]
    public async Task RandomNamesAndRawQueue()
    {
        var word = RandomUtils.GenerateWord(60);
        Assert.Equal(60, word.Length);
        Assert.True(word.All(char.IsLetter));
        Assert.True(RandomUtils.GenerateAlphanumericString(8).All(char.IsLetterOrDigit));
        // Sorting both strings shows the shuffle keeps exactly the same characters.
        Assert.Equal("abc".OrderBy(c => c), RandomUtils.ShuffleString("cab").OrderBy(c => c));

        var queue = new RawDataQueue();
        queue.Enqueue("ping", DateTime.Now, CommandTypeEnum.Request, [0x0A, 0xFF], "bad crc", DeserializerError.Checksum);
        Assert.True(queue.TryDequeue(out var record));
        // Ids on a new queue start at 1, and the data is shown as uppercase hex bytes separated by
        // tabs.
        Assert.Equal((1UL, "ping", "0A\tFF", DeserializerError.Checksum), (record.Id, record.CommandName, record.DataAsString, record.FrameError));
        Assert.False(queue.TryDequeue(out _));
        queue.Enqueue("pong", DateTime.Now, CommandTypeEnum.Response, [1]);
        // TryDequeueAsync yields null when nothing is dequeued, hence the ?.
        Assert.Equal("pong", (await queue.TryDequeueAsync(CancellationToken.None))?.CommandName);
    }

    [Fact]
    public void CollectionHelpers()
    {
        Assert.Equal(new[] { ("a", 0), ("b", 1) }, new[] { "a", "b" }.WithIndex());
        Assert.Equal(1, new[] { "a", "b" }.IndexOf("b"));
        Assert.Equal(-1, new[] { "a" }.IndexOf("z"));
        // The first element that fails, 5, is kept and everything after it is dropped, so 3 is
        // excluded.
        Assert.Equal(new[] { 1, 2, 5 }, new[] { 1, 2, 5, 3 }.TakeWhileInclusive(x => x < 3));
        // The running sums are 1, 3 and then 8. Since 8 > 4, the 5 that produced it is left out.
        Assert.Equal(new[] { 1, 2 }, new[] { 1, 2, 5 }.TakeWhileAggregate(0, (sum, x) => sum + x, sum => sum <= 4));
        Assert.True(new[] { 1, 2 }.HaveMultipleItems());
        var list = new List<string> { "a", "b", "c" };
        // Swap replaces the element equal to "b" with "x" in place.
        list.Swap("b", "x");
        Assert.Equal(new[] { "a", "x", "c" }, list);
        // The first two items come out separately, and the rest holds the one remaining item.
        list.Deconstruct(out string first, out string second, out IList<string> rest);
        Assert.Equal(("a", "x", 1), (first, second, rest.Count));

        // The right-hand dictionary wins on shared keys, so "a" becomes 2.
        var merged = new Dictionary<string, int> { ["a"] = 1 }.MergeLeft(new Dictionary<string, int> { ["a"] = 2, ["b"] = 3 });
        Assert.Equal(2, merged["a"]);
        Assert.Equal(5, merged.GetOrAdd("c", 5));
        // On the second call the key exists, so 5 is returned and 9 is ignored.
        Assert.Equal(5, merged.GetOrAdd("c", 9));
        Assert.Equal(typeof(int), typeof(List<int>).GetUnderlyingType());
    }

    [Fact]
    public void FileTypes_ValidateExtensionThenContent()
    {
        // The instance is picked from the extension, and an unknown extension gives null.
        Assert.IsType<XmlFile>(FileType.CreateInstance(".xml"));
        Assert.IsType<JsonFile>(FileType.CreateInstance(".json"));
        Assert.Null(FileType.CreateInstance(".txt"));

        var dir = Directory.CreateTempSubdirectory("filetypes-").FullName;
        try
        {
            string Write(string name, string text) { var p = Path.Combine(dir, name); File.WriteAllText(p, text); return p; }
            Assert.True(FileType.XML.Validate(Write("good.xml", "<a><b/></a>")));
            Assert.False(FileType.XML.Validate(Write("bad.xml", "<a><b></a>")));
            // A document with a DOCTYPE declaration fails validation even though it is well
            // formed.
            Assert.False(FileType.XML.Validate(Write("doctype.xml", "<!DOCTYPE a><a/>")));
            // A .json file fails the XML check at the extension, before its content is read.
            Assert.False(FileType.XML.Validate(Write("good.json", "{}")));
            Assert.True(FileType.JSON.Validate(Path.Combine(dir, "good.json")));
            Assert.False(FileType.JSON.Validate(Write("bad.json", "{")));
            // With validateContents off, only the extension is checked, here in uppercase, and the
            // file need not exist.
            Assert.True(FileType.XML.Validate(Path.Combine(dir, "missing.XML"), validateContents: false));
        }
        finally { Directory.Delete(dir, true); }
    }
}
