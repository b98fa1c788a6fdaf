/*
 * Integration tests that run whole protocols: the built-in NMEA and TSS1 variants, and a protocol
 * loaded from XML definitions shared with DefinitionTests. Messages are created, serialized to
 * frames and parsed back. This happens either directly, through Init's idle link, or live, with
 * bytes streamed from a temp file, sent as UDP datagrams or replayed from a capture. Live tests
 * start the deserializer before the link and stop both at the end. They read the frame statistics
 * only after stopping, and Guard bounds every blocking wait.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.DataLinks.ConfigurationParameters;
using QuariTix.Toolbox.Messenger.PacketManager;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.Messenger.PacketManager.Devices;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.Messenger.PacketManager.Protocols;
using QuariTix.Toolbox.Messenger.PacketManager.Replay;
using QuariTix.Toolbox.Messenger.PacketManager.Serializers;
using QuariTix.Toolbox.DataIntegrity;
using QuariTix.Toolbox.DataPacket;
using QuariTix.Toolbox.PacketStructures;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.Sections;
using Xunit;

namespace QuariTix.Toolbox.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Upper bound for every blocking wait, so a stalled parser fails the test instead of hanging
    /// it.
    /// </summary>
    private static readonly TimeSpan Guard = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A payload value as plain data: a single value, or the values of an array.
    /// </summary>
    internal static object Value(Message message, string field) => ((FieldDataRecord)message.PayloadValueDictionary![field]).DataValue switch
    {
        MessageDataRecord record => record.Value,
        object[] items => items.Select(i => i is MessageDataRecord r ? r.Value : i).ToArray(),
        var other => other,
    };

    /// <summary>
    /// Rebuilds a text payload by concatenating the value of each element record of the array
    /// field.
    /// </summary>
    private static string Text(Message message, string field) =>
        string.Concat(((object[])((FieldDataRecord)message.PayloadValueDictionary![field]).DataValue)
            .Cast<MessageDataRecord>().Select(r => r.Value));

    /// <summary>
    /// Gives the protocol an idle memory-stream link and a throwaway output collection, which is
    /// enough for direct parse calls without any live data.
    /// </summary>
    private static Protocol Init(Protocol protocol, DataLink? link = null)
    {
        protocol.InitDeserializer(link ?? new DataLinkStream("idle", new MemoryStream()), new BlockingCollection<Message>());
        return protocol;
    }

    [Theory]
    [InlineData("nmea", "$HEHDT,274.07,T*19\r\n", "NMEA_Message", "NMEA_Payload", "HEHDT,274.07,T")]
    [InlineData("tss1", ":0A0B0C -0012 0034\r\n", "TSS1_Message", "TSS1_Payload", "0A0B0C -0012 0034")]
    [InlineData("tss1a", ":A0B0C -0012 0034\r\n", "TSS1A_Message", "TSS1A_Payload", "0B0C -0012 0034")]
    public void BuiltInProtocol_ParsesFrameAndSerializesItBack(string kind, string frame, string name, string field, string sentence)
    {
        // Each frame must parse to its message. Built back from its payload text alone, it must
        // reproduce the same bytes, checksum and line ending included.
        Protocol protocol = Init(kind switch { "nmea" => new ProtocolNMEA(kind), "tss1" => new ProtocolTSS1(kind), _ => new ProtocolTSS1A(kind) });
        var message = protocol.Deserializer.ParseDirect(Encoding.ASCII.GetBytes(frame), MessageType.Request);
        Assert.Equal(name, message.Name);
        Assert.Equal(sentence, Text(message, field));

        var sent = protocol.CreateMessage(name, MessageType.Request, [sentence]);
        Assert.Equal(frame, Encoding.ASCII.GetString(protocol.Serializer.BuildPacketBytes(sent)));
    }

    /// <summary>
    /// Starts a stream link over a file the test keeps appending to, then sends probe frames until
    /// the parser delivers one, so later frames cannot arrive before the parser listens.
    /// </summary>
    internal static async Task<(Action<byte[]> Send, DataLink Link)> StartLiveAsync(Protocol protocol, BlockingCollection<Message> output, byte[] probe)
    {
        // Both streams open the file with ReadWrite sharing, so the reader can open it while the
        // writer holds it.
        var path = Path.GetTempFileName();
        var writer = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        // Flushing after each write lets the reading link see the bytes at once.
        void Send(byte[] bytes) { writer.Write(bytes); writer.Flush(); }
        var link = new DataLinkStream("live", new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        protocol.InitDeserializer(link, output);
        // The deserializer starts before the link so it is ready for the first bytes.
        protocol.Deserializer.Start();
        link.Start();
        using var guard = new CancellationTokenSource(Guard);
        // Each try waits 50 ms, and each empty try sends one more probe. The first parsed probe is
        // discarded here, and probes still in flight can arrive later, which is why callers skip
        // them. The guard token ends the loop with an exception after 15 seconds.
        while (!output.TryTake(out _, 50))
        {
            guard.Token.ThrowIfCancellationRequested();
            Send(probe);
            await Task.Yield();
        }
        return (Send, link);
    }

    [Fact]
    public async Task Nmea_LiveStream_ResyncsOverJunk()
    {
        var protocol = new ProtocolNMEA("nmea");
        var output = new BlockingCollection<Message>();
        var (send, link) = await StartLiveAsync(protocol, output, Encoding.ASCII.GetBytes("$PROBE*4A\r\n"));
        // After the probes come junk "x$GP", two good sentences, two NUL bytes, a sentence whose
        // *00 checksum is wrong, and one good ROT sentence. The parser must skip the junk and find
        // each following sentence.
        send(Encoding.ASCII.GetBytes("x$GP\r\n$HEHDT,274.07,T*19\r\n$HEHDT,1.00,T*1E\r\n\0\0$HEHDT,1.00,T*00\r\n$HEROT,1.5,A*2F\r\n"));
        var sentences = new List<string>();
        while (sentences.Count < 3)
        {
            Assert.True(output.TryTake(out var message, Guard));
            // Late probe messages are skipped.
            if (Text(message!, "NMEA_Payload") != "PROBE") sentences.Add(Text(message!, "NMEA_Payload"));
        }
        Assert.Equal(["HEHDT,274.07,T", "HEHDT,1.00,T", "HEROT,1.5,A"], sentences);
        protocol.Deserializer.Stop();
        link.Stop();
        // Only the *00 sentence counts as a checksum failure. At least one probe plus the three
        // sentences were accepted.
        var stats = protocol.FrameStats!.Snapshot();
        Assert.Equal(1, stats.Checksum);
        Assert.True(stats.Accepted >= 4);
    }

    [Fact]
    public void Capture_ReplaysFramesInOrder_WithPauseStepRestart()
    {
        var path = Path.GetTempFileName();
        // The capture mixes three valid sentences with a junk line and NUL bytes, and only the
        // valid ones count as frames, so FrameCount ends at 3.
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("$HEHDT,274.07,T*19\r\njunk$$\r\n$HEHDT,1.00,T*1E\r\n\0\0\0$HEROT,1.5,A*2F\r\n"));
        var protocol = new ProtocolNMEA("nmea");
        var link = new DataLinkFile("replay", new DataLinkConfigFile(path, () => new BinFrameReplaySource(path, () => protocol.PacketParserRecipe), 1000, false));
        using var exhausted = new ManualResetEventSlim();
        link.Exhausted += (_, _) => exhausted.Set();
        var output = new BlockingCollection<Message>();
        protocol.InitDeserializer(link, output);
        string Next() { Assert.True(output.TryTake(out var m, Guard)); return Text(m!, "NMEA_Payload"); }

        // Pausing before Start keeps the replay from flowing, so Step releases exactly one frame
        // and Position reads 1.
        link.Pause();
        protocol.Deserializer.Start();
        link.Start();
        link.Step();
        Assert.Equal("HEHDT,274.07,T", Next());
        Assert.Equal(1, link.Position);
        link.Resume();
        Assert.Equal(["HEHDT,1.00,T", "HEROT,1.5,A"], new[] { Next(), Next() });
        // Exhausted is raised once the last frame has been replayed.
        Assert.True(exhausted.Wait(Guard));
        Assert.Equal(3, link.FrameCount);

        // Restart goes back to the first frame.
        link.Restart();
        Assert.Equal("HEHDT,274.07,T", Next());
        protocol.Deserializer.Stop();
        link.Stop();
    }

    private static Protocol LoadXmlProtocol(string packetXml = null!, string payloadXml = null!)
    {
        var dir = Directory.CreateTempSubdirectory("qtx-proto-").FullName;
        string Write(string name, string xml) { var path = Path.Combine(dir, name); File.WriteAllText(path, xml); return path; }
        var protocol = new Device("loader").CreateProtocol("demo",
            Write("packet.xml", packetXml ?? PacketXml),
            Write("config.xml", DefinitionTests.ConfigXml), Write("payload.xml", payloadXml ?? DefinitionTests.PayloadXml));
        Directory.Delete(dir, true);
        return Init(protocol);
    }

    /// <summary>
    /// The text must match DefinitionTests.PacketXml exactly, indentation and trailing blank line
    /// included. Otherwise the Replace below finds nothing and Flags stays in.
    /// </summary>
    internal const string FlagsXml = """
              <Field name="Flags" dataType="uint8">
                <BitField name="Ack" length="1" />
                <BitField name="Priority" length="3" />
              </Field>

        """;

    /// <summary>The demo packet without its Flags field, which the serializer cannot fill.</summary>
    internal static readonly string PacketXml = DefinitionTests.PacketXml.Replace(FlagsXml, "");

    /// <summary>
    /// A GetVersion response is sync AA 55, the big-endian length 00 0C, identifier 10 and type 02,
    /// then payload 01 02 03 04 05 06 and a CRC. The length 12 counts Sync through Payload: 2 + 2 +
    /// 1 + 1 + 6.
    /// </summary>
    [Fact]
    public void XmlProtocol_StartLengthCrc_SerializesAndParsesBack()
    {
        var protocol = LoadXmlProtocol();
        var response = protocol.CreateMessage("GetVersion", MessageType.Response, [(byte)1, (byte)2, new byte[] { 3, 4, 5, 6 }]);
        var frame = protocol.Serializer.BuildPacketBytes(response, out var parts);
        Assert.Equal("AA55000C1002010203040506", Convert.ToHexString(frame, 0, 12));
        // The CRC covers the 10 bytes from the length through the payload, leaving out the sync,
        // and is stored big-endian in bytes 12 and 13.
        var crc = ChecksumAlgorithmFactory.CreateAlgorithm("CRC-16/IBM-3740").Calculate(frame.AsSpan(2, 10));
        Assert.Equal((ushort)((frame[12] << 8) | frame[13]), crc);
        Assert.Equal(["Sync", "Length", "MessageId", "Type", "Payload", "Crc"], parts.Select(p => p.Name));
        Assert.Equal([PacketPartKind.Header, PacketPartKind.Header, PacketPartKind.Header, PacketPartKind.Header, PacketPartKind.Payload, PacketPartKind.Checksum], parts.Select(p => p.Kind));
        // The payload starts at offset 6, after the 6 header bytes, and is 6 bytes long.
        Assert.Equal((6, 6), (parts[4].Offset, parts[4].Length));

        var parsed = protocol.Deserializer.ParseDirect(frame);
        Assert.Equal(("GetVersion", MessageType.Response), (parsed.Name, parsed.Type));
        Assert.Equal((byte)1, Value(parsed, "Major"));
        Assert.Equal((byte)2, Value(parsed, "Minor"));
        Assert.Equal(new object[] { (byte)3, (byte)4, (byte)5, (byte)6 }, Value(parsed, "Build"));
        Assert.Equal((ushort)12, parsed.PacketValueDictionary["Length"]);
    }

    [Fact]
    public void XmlProtocol_OverDatagrams_CountsRejectionsAndTapsInvalidFrames()
    {
        var protocol = LoadXmlProtocol();
        var good = protocol.Serializer.BuildPacketBytes(protocol.CreateMessage("GetVersion", MessageType.Response, [(byte)1, (byte)2, new byte[] { 3, 4, 5, 6 }]));
        var request = protocol.Serializer.BuildPacketBytes(protocol.CreateMessage("GetVersion", MessageType.Request));
        // badSync replaces the first sync byte; badCrc inverts every bit of the last CRC byte.
        byte[] badSync = [0xAB, .. good[1..]], badCrc = [.. good[..^1], (byte)~good[^1]];

        var port = DataLinkTests.FreeUdpPorts(1)[0];
        var link = new DatalinkUDPDatagram("udp", new DataLinkConfigUdp("127.0.0.1", null, port));
        var output = new BlockingCollection<Message>();
        var raw = new RawDataQueue();
        protocol.InitDeserializer(link, output);
        protocol.RegisterMainRawDataQueue(raw);
        // With the tap on, frames are also copied to the raw queue together with their frame
        // error.
        protocol.SetInvalidFrameTap(true);
        var byName = new ParsedMessageQueue();
        var periodic = new ParsedMessageQueue();
        Assert.True(protocol.registerMessageQueue("GetVersion", byName));
        Assert.True(protocol.registerListenPeriodicQueue("GetVersion", periodic));
        protocol.Deserializer.Start();
        link.Start();
        // Each frame goes out as its own datagram, so a bad frame cannot run into the next one.
        foreach (var frame in new[] { good, badSync, badCrc, request })
            link.Write(frame);

        Assert.True(output.TryTake(out var first, Guard));
        Assert.True(output.TryTake(out var second, Guard));
        // Only the good response and the request come through, in the order sent.
        Assert.Equal([MessageType.Response, MessageType.Request], new[] { first!.Type, second!.Type });
        // The name queue and the periodic queue each get the response, the same Message instance
        // as on the main output.
        foreach (var queue in new[] { byName, periodic })
        {
            Assert.True(queue.TryDequeue(out var record, Guard));
            Assert.Same(first, record.Message);
        }
        protocol.Deserializer.Stop();
        link.Stop();

        var stats = protocol.FrameStats!.Snapshot();
        // Two frames are accepted, the bad sync and the bad CRC count once each under their own
        // reason, and both count as rejected.
        Assert.Equal((2L, 1L, 1L, 2L), (stats.Accepted, stats.Sync, stats.Checksum, stats.Rejected));
        var tapped = new List<RawDataRecord>();
        while (raw.TryDequeue(out var record)) tapped.Add(record);
        // Three records are tapped and the bad-sync frame is not among them. The bad-CRC record
        // carries the Checksum error, the command name and the failing validator Crc.
        Assert.Equal([DeserializerError.None, DeserializerError.Checksum, DeserializerError.None], tapped.Select(r => r.FrameError));
        Assert.Equal(badCrc, tapped[1].Data);
        Assert.Equal(("GetVersion", "Crc"), (tapped[1].CommandName, tapped[1].ValidationError));
    }

    [Fact]
    public void Recipe_PicksSessionByFraming_ScansAndTriesFrames()
    {
        var xml = LoadXmlProtocol();
        var frame = xml.Serializer.BuildPacketBytes(xml.CreateMessage("GetVersion", MessageType.Response, [(byte)1, (byte)2, new byte[] { 3, 4, 5, 6 }]));
        var parser = new PacketParser(PacketParserRecipeFactory.CreateRecipe(xml.PacketFormat), DatalinkVirtual.GetInstance(), _ => Task.CompletedTask);
        // A sync plus a length field gives the start-length session, NMEA's start and end markers
        // give the start-end session, and with no sync validator the base session is used.
        Assert.IsType<BrariDor.Toolbox.Messenger.PacketManager.PacketParserSessionStartLength>(PacketParserSessionFactory.CreateSession(parser.Recipe));
        Assert.IsType<PacketParserSessionStartEnd>(PacketParserSessionFactory.CreateSession(new ProtocolNMEA("n").PacketParserRecipe));
        var unsynced = LoadXmlProtocol(PacketXml.Replace("""<Validator name="Sync" type="Sync" expected="{0xAA, 0x55}" />""", ""));
        Assert.Equal(typeof(PacketParserSession), PacketParserSessionFactory.CreateSession(unsynced.PacketParserRecipe).GetType());

        // A lone 0xAA at offset 1 and AA 55 00 at offset 16 are false starts. The real frames
        // begin at 2 and at 2 + 14 + 3 = 19, each 14 bytes long.
        byte[] capture = [0x00, 0xAA, .. frame, 0xAA, 0x55, 0x00, .. frame];
        Assert.Equal([(2L, 14), (19L, 14)], parser.ScanFrames(capture));
        Assert.True(parser.TryParseFrame(frame, out var packet, out _));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, packet.GetPayload());
        // Zeroing the last CRC byte fails the checksum. Cutting off one byte leaves the frame
        // shorter than its length field says, so it fails with Length.
        Assert.False(parser.TryParseFrame([.. frame[..^1], 0], out _, out var reason));
        Assert.Equal(DeserializerError.Checksum, reason);
        Assert.False(parser.TryParseFrame(frame[..^1], out _, out reason));
        Assert.Equal(DeserializerError.Length, reason);

        // A format of one section has no second section to hold a length.
        PacketSection[] one = [new PacketContainerSection("Only", new StructureLengthAbsolute(1), [new PacketDataField("Id", DataType.UInt8, new StructureLengthAbsolute(1), false)], false)];
        Assert.False(new PacketParserRecipe(new PacketFormat(new PacketFormatParameters(), one, [], [], [])).isParsableLengthDefined);
    }

    /// <summary>
    /// A hand-linked sequence segment. Its RunningIndex is the previous segment's start plus that
    /// segment's length, so positions stay continuous across segments.
    /// </summary>
    private sealed class Segment : ReadOnlySequenceSegment<byte>
    {
        public Segment(byte[] bytes, Segment? previous = null)
        {
            Memory = bytes;
            if (previous is null) return;
            RunningIndex = previous.RunningIndex + previous.Memory.Length;
            previous.Next = this;
        }
    }

    /// <summary>
    /// Exposes the session's protected FindByte and turns the returned position into an offset by
    /// measuring the slice before it.
    /// </summary>
    private sealed class ByteFinder() : PacketParserSession(new ProtocolNMEA("n").PacketParserRecipe)
    {
        public long? IndexOf(ReadOnlySequence<byte> buffer, byte value) => FindByte(buffer, value) is { } at ? buffer.Slice(0, at).Length : null;
    }

    [Fact]
    public void FindByte_InALaterSegment_CountsFromTheBufferStart()
    {
        var first = new Segment([1, 2, 3]);
        var last = new Segment([4, 5], first);
        // 5 is the second byte of the second segment, which starts at 3, so its offset is 3 + 1 =
        // 4.
        Assert.Equal(4L, new ByteFinder().IndexOf(new ReadOnlySequence<byte>(first, 0, last, 2), 5));
    }

    [Fact]
    public async Task SameStartAndEndMarker_FramesWholePackets()
    {
        // Start and End are both 0x7E and there is no length field, so frames can be split only at
        // the markers. No payload byte sent here equals 0x7E.
        var protocol = LoadXmlProtocol("""
            <?xml version="1.0" encoding="utf-8"?>
            <PacketDefinition>
              <PacketFormat isBigEndian="true">
                <Section name="Header"><Field name="Start" dataType="uint8" /><Field name="MessageId" dataType="uint8" /><Field name="Type" dataType="uint8" /></Section>
                <Payload name="Payload" />
                <Section name="Footer"><Field name="End" dataType="uint8" /></Section>
              </PacketFormat>
              <PacketValidators>
                <Validator name="Start" type="Sync" expected="0x7E" />
                <Validator name="End" type="Sync" expected="0x7E" />
              </PacketValidators>
            </PacketDefinition>
            """);
        var output = new BlockingCollection<Message>();
        var (send, link) = await StartLiveAsync(protocol, output, protocol.Serializer.BuildPacketBytes(protocol.CreateMessage("GetVersion", MessageType.Request)));
        send(protocol.Serializer.BuildPacketBytes(protocol.CreateMessage("GetVersion", MessageType.Response, [(byte)1, (byte)2, new byte[] { 3, 4, 5, 6 }])));
        Message? message;
        // Probe requests may still be queued, so messages are taken until a response appears.
        do Assert.True(output.TryTake(out message, Guard));
        while (message!.Type != MessageType.Response);
        Assert.Equal((byte)2, Value(message, "Minor"));
        protocol.Deserializer.Stop();
        link.Stop();
    }

    [Fact]
    public void TextIdentifiers_NameTheirMessages()
    {
        // MessageId becomes three characters, and GetVersion and Status take "VER" and "STA" as
        // their identifiers.
        var protocol = LoadXmlProtocol(PacketXml.Replace("""<Field name="MessageId" dataType="uint8" />""", """<Field name="MessageId" dataType="string[3]" />"""),
            DefinitionTests.PayloadXml.Replace("\"0x10\"", "\"VER\"").Replace("\"0x20\"", "\"STA\""));
        var frame = protocol.Serializer.BuildPacketBytes(protocol.CreateMessage("GetVersion", MessageType.Response, [(byte)1, (byte)2, new byte[] { 3, 4, 5, 6 }]));
        // The identifier follows the 2 sync bytes and the 2 length bytes, so it fills bytes 4 to
        // 6.
        Assert.Equal("VER"u8.ToArray(), frame[4..7]);
        Assert.Equal("GetVersion", protocol.Deserializer.ParseDirect(frame).Name);
    }

    /// <summary>
    /// Two protocols created without a name still get distinct names.
    /// </summary>
    [Fact]
    public void UnnamedProtocols_GetDifferentNames() => Assert.NotEqual(new ProtocolNMEA(null!).Name, new ProtocolNMEA(null!).Name);

    [Fact]
    public async Task TooShortLengthField_IsCountedAsLength()
    {
        // The length counts from MessageId, so a length of 1 cannot hold MessageId and Type.
        var protocol = LoadXmlProtocol(PacketXml.Replace("""start="@Header" end="@Payload" />""", """start="MessageId" end="@Payload" />"""));
        var request = protocol.Serializer.BuildPacketBytes(protocol.CreateMessage("GetVersion", MessageType.Request));
        var response = protocol.Serializer.BuildPacketBytes(protocol.CreateMessage("GetVersion", MessageType.Response, [(byte)1, (byte)2, new byte[] { 3, 4, 5, 6 }]));
        // Byte 3 is the low byte of the big-endian length, so the length becomes 00 01 while the
        // rest of the frame stays as it was.
        byte[] tooShort = [.. response[..3], 0x01, .. response[4..]];
        var parser = new PacketParser(protocol.PacketParserRecipe, DatalinkVirtual.GetInstance(), _ => Task.CompletedTask);
        Assert.False(parser.TryParseFrame(tooShort, out _, out var reason));
        Assert.Equal(DeserializerError.Length, reason);

        var output = new BlockingCollection<Message>();
        var (send, link) = await StartLiveAsync(protocol, output, request);
        // The broken frame comes first, and the stream must drop it and still find the response
        // right behind it.
        send([.. tooShort, .. response]);
        Message? message;
        do Assert.True(output.TryTake(out message, Guard));
        while (message!.Type != MessageType.Response);
        protocol.Deserializer.Stop();
        link.Stop();
        // Exactly one frame is rejected for its length.
        Assert.Equal(1L, protocol.FrameStats!.Snapshot().Length);
    }

    [Fact]
    public async Task XmlProtocol_LiveStream_FindsFramesBetweenJunk()
    {
        var protocol = LoadXmlProtocol();
        var output = new BlockingCollection<Message>();
        var request = protocol.Serializer.BuildPacketBytes(protocol.CreateMessage("GetVersion", MessageType.Request));
        var response = protocol.Serializer.BuildPacketBytes(protocol.CreateMessage("GetVersion", MessageType.Response, [(byte)1, (byte)2, new byte[] { 3, 4, 5, 6 }]));
        var (send, link) = await StartLiveAsync(protocol, output, request);
        // A lone AA, and AA 55 followed by FF FF, are false starts before and between the two
        // responses.
        send([0x01, 0xAA, .. response, 0xAA, 0x55, 0xFF, 0xFF, .. response]);
        var received = new List<Message>();
        while (received.Count < 2)
        {
            Assert.True(output.TryTake(out var message, Guard));
            if (message!.Type == MessageType.Response) received.Add(message);
        }
        Assert.All(received, m => Assert.Equal((byte)2, Value(m, "Minor")));
        protocol.Deserializer.Stop();
        link.Stop();
    }

    [Fact]
    public void PayloadParser_RoundTripsGroupAndVariableArray()
    {
        // A group takes every whole row left, so the variable array goes to a message of its own.
        var parser = LoadXmlProtocol(payloadXml: DefinitionTests.PayloadXml
            .Replace("""<ArrayField name="Log" dataType="uint8[]" />""", "")
            .Replace("</Messages>", """
                <Message name="Log" identifier="0x30">
                  <Regular><Field name="Level" dataType="uint8" /><ArrayField name="Lines" dataType="uint8[]" /></Regular>
                </Message>
              </Messages>
              """)).PayloadParser;
        // Deserializes a payload and returns the decoded value of one named field.
        object Read(string name, byte[] bytes, string field) =>
            ((FieldDataRecord)parser.DeserializePayload(name, MessageType.Regular, bytes).Single(p => p.Key == field).Value!).DataValue;

        // Status takes a flags byte, then rows of Channel (uint8) and Value (int16, big-endian
        // here). So the bytes are 01, then 01 FF FE for (1, −2), then 02 01 2C for (2, 300).
        var status = parser.SerializePayload("Status", MessageType.Regular,
            [(byte)0b01, new object[] { new object[] { (byte)1, (short)-2 }, new object[] { (byte)2, (short)300 } }]);
        Assert.Equal("0101FFFE02012C", Convert.ToHexString(status));
        var rows = ((object[])Read("Status", status, "Readings")).Cast<Dictionary<string, object?>>().ToList();
        Assert.Equal([(byte)1, (byte)2], rows.Select(r => ((MessageDataRecord)r["Channel"]!).Value));
        Assert.Equal([(short)-2, (short)300], rows.Select(r => ((MessageDataRecord)r["Value"]!).Value));

        // Log is Level 07, then the three variable Lines bytes.
        var log = parser.SerializePayload("Log", MessageType.Regular, [(byte)7, new byte[] { 9, 8, 7 }]);
        Assert.Equal("07090807", Convert.ToHexString(log));
        Assert.Equal(new object[] { (byte)9, (byte)8, (byte)7 }, ((object[])Read("Log", log, "Lines")).Cast<MessageDataRecord>().Select(r => r.Value));
        // A message that has only a Regular type is tagged with MessageType.Null, and an unknown
        // identifier gives null.
        Assert.Equal(("Log", MessageType.Null), (parser.GetMessageTag((byte)0x30)!.Name, parser.GetMessageTag((byte)0x30)!.Type));
        Assert.Null(parser.GetMessageTag((byte)0x99));
        // After the flags byte only 2 bytes remain, less than one 3-byte row, so reading fails.
        // ToList forces the lazy enumeration so the throw happens inside the assert.
        Assert.Throws<Exception>(() => parser.DeserializePayload("Status", MessageType.Regular, [1, 1, 0]).ToList());
    }

    [Fact]
    public void Protocol_CreatesMessagesOfEachTypeAndKnowsTheirLengths()
    {
        var protocol = LoadXmlProtocol();
        // Request and Response build their own subclasses, while Regular builds a plain Message.
        // Status has no Request type, and an unknown name throws.
        Assert.IsType<Request>(protocol.CreateMessage("GetVersion", MessageType.Request));
        Assert.IsType<Response>(protocol.CreateMessage("GetVersion", MessageType.Response));
        Assert.Equal(typeof(Message), protocol.CreateMessage("Status", MessageType.Regular).GetType());
        Assert.ThrowsAny<ArgumentException>(() => protocol.CreateMessage("Status", MessageType.Request));
        Assert.Throws<ArgumentException>(() => protocol.CreateMessage("Nope", MessageType.Request));

        // The message type is read from the type byte: 1 is Request, 2 is Response and anything
        // else is Null.
        Assert.Equal(MessageType.Request, protocol.GetMessageType([0x01]));
        Assert.Equal(MessageType.Response, protocol.GetMessageType([0x02]));
        Assert.Equal(MessageType.Null, protocol.GetMessageType([0x03]));
        // The response takes 6 header bytes, 6 payload bytes and 2 CRC bytes, 14 in all; the
        // request has no payload, so it takes 8.
        Assert.Equal(14, protocol.CalculateMessageLength("GetVersion", MessageType.Response));
        Assert.Equal(8, protocol.CalculateMessageLength("GetVersion", MessageType.Request));
    }

    [Fact]
    public void SyncOnBitField_ChecksOnlyItsBits()
    {
        // Adds a second sync validator on the Ack bit field next to the usual AA 55 check.
        var protocol = LoadXmlProtocol(DefinitionTests.PacketXml.Replace("""<Validator name="Sync" type="Sync" expected="{0xAA, 0x55}" />""",
            """<Validator name="Sync" type="Sync" expected="{0xAA, 0x55}" /><Validator name="Ack" type="Sync" expected="1" />"""));
        var crc = ChecksumAlgorithmFactory.CreateAlgorithm("CRC-16/IBM-3740");
        byte[] Frame(byte flags)
        {
            // 00 07 is the length, 2 sync + 2 length + id + type + flags = 7. Then come 10 for
            // GetVersion, 01 for Request and the flags byte, and the CRC over these five bytes
            // follows big-endian.
            byte[] body = [0x00, 0x07, 0x10, 0x01, flags];
            var sum = (ushort)crc.Calculate(body);
            return [0xAA, 0x55, .. body, (byte)(sum >> 8), (byte)sum];
        }

        // Ack is bit 0 and Priority is bits 1 to 3, so 0b0111 gives Ack 1 and Priority 0b011 = 3.
        // 0b0110 clears Ack and fails the sync check.
        var message = protocol.Deserializer.ParseDirect(Frame(0b0111));
        Assert.Equal(((byte)1, (byte)3), (message.PacketValueDictionary["Ack"], message.PacketValueDictionary["Priority"]));
        Assert.False(protocol.Deserializer.TryParseDirect(Frame(0b0110), out _, out var reason, out _));
        Assert.Equal(DeserializerError.Sync, reason);
    }
}
