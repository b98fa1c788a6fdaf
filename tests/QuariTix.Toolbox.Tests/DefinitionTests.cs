/*
 * Loads packet, protocol configuration and payload definitions from XML files written into a
 * per-instance temporary folder, then checks the model built from them. The packet file is parsed
 * first, by a factory-chosen parser running Begin, ParseStructures and End on one session. The
 * resulting PacketFormat is needed to resolve field names in the configuration, and both feed the
 * payload parser. Messages are only looked up after RegisterMessages. The XML constants are shared
 * with the device tests, and the failure cases alter one fragment of valid XML to show which
 * exception each kind of error raises.
 */
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.DataPacket;
using QuariTix.Toolbox.DataPacket.PacketDefinition;
using QuariTix.Toolbox.DataPacket.PacketDefinition.PacketDefinitionParsers;
using QuariTix.Toolbox.DataPacket.PayloadDefinition;
using QuariTix.Toolbox.DataPacket.ProtocolDefinition;
using QuariTix.Toolbox.PacketStructures.Fields;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFieldValues;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using QuariTix.Toolbox.PacketStructures.Sections;
using QuariTix.Toolbox.ParserStructures.MessageStructures;
using Xunit;

namespace QuariTix.Toolbox.Tests;

public class DefinitionTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so every test writes into a fresh folder, and Dispose
    /// deletes that folder with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("qtx-def-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes the text to a file of that name in the folder and returns the full path. A second
    /// write with the same name overwrites the first, which the tests rely on when they reuse
    /// "packet.xml".
    /// </summary>
    private string Write(string name, string xml)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, xml);
        return path;
    }

    internal const string PacketXml = """
        <?xml version="1.0" encoding="utf-8"?>
        <PacketDefinition>
          <PacketChecksumAlgorithms>
            <ChecksumAlgorithm name="Crc16" type="CRC" width="16" polynomial="0x1021" init="0xFFFF" xorOut="0x0000" reflectIn="false" reflectOut="false" />
          </PacketChecksumAlgorithms>
          <PacketFormat isBigEndian="true">
            <Section name="Header">
              <Field name="Sync" dataType="uint8[2]" />
              <Field name="Length" dataType="uint16" />
              <Field name="MessageId" dataType="uint8" />
              <Field name="Type" dataType="uint8" />
              <Field name="Flags" dataType="uint8">
                <BitField name="Ack" length="1" />
                <BitField name="Priority" length="3" />
              </Field>
            </Section>
            <Payload name="Payload" />
            <Section name="Footer">
              <Field name="Crc" dataType="uint16" />
            </Section>
          </PacketFormat>
          <PacketValidators>
            <Validator name="Sync" type="Sync" expected="{0xAA, 0x55}" />
            <Validator name="Crc" type="Checksum" algorithm="@Crc16" start="Length" end="@Payload" />
          </PacketValidators>
          <PacketLengths>
            <Length name="Length" type="FieldValue" start="@Header" end="@Payload" />
          </PacketLengths>
        </PacketDefinition>
        """;

    /// <summary>
    /// Names the packet fields that carry the message and type identifiers. "undefined" as the
    /// channel identifier means frames carry no channel.
    /// </summary>
    internal const string ConfigXml = """
        <?xml version="1.0" encoding="utf-8"?>
        <Protocol name="DemoProtocol">
          <Configuration>
            <MessageIdentifier>MessageId</MessageIdentifier>
            <TypeIdentifier>Type</TypeIdentifier>
            <TypeIdentifierRequestValue>0x01</TypeIdentifierRequestValue>
            <TypeIdentifierResponseValue>0x02</TypeIdentifierResponseValue>
            <ChannelIdentifier>undefined</ChannelIdentifier>
            <MaxLength>256</MaxLength>
          </Configuration>
        </Protocol>
        """;

    /// <summary>
    /// A message without its own timeout and retry takes the values from the Messages element, 500
    /// and 3. GetVersion sets its own values of 1000 and 1.
    /// </summary>
    internal const string PayloadXml = """
        <?xml version="1.0" encoding="utf-8"?>
        <Messages retry="3" timeout="500">
          <Message name="GetVersion" identifier="0x10" timeout="1000" retry="1">
            <Request />
            <Response>
              <Field name="Major" dataType="uint8" />
              <Field name="Minor" dataType="uint8" />
              <ArrayField name="Build" dataType="uint8[4]" />
            </Response>
          </Message>
          <Message name="Status" identifier="0x20">
            <Regular>
              <Field name="State" dataType="uint8">
                <BitField name="Ready" size="1" />
                <BitField name="Error" size="1" />
              </Field>
              <FieldGroup name="Readings">
                <Field name="Channel" dataType="uint8" />
                <Field name="Value" dataType="int16" />
              </FieldGroup>
              <ArrayField name="Log" dataType="uint8[]" />
            </Regular>
          </Message>
        </Messages>
        """;

    /// <summary>
    /// Begin validates the file and opens the session. Structures must be parsed before End builds
    /// the format, and the using statement disposes the session only after End has returned.
    /// </summary>
    private static PacketFormat LoadPacket(string path)
    {
        PacketDefinitionParser parser = PacketDefinitionParser.Factory.GetParser(path);
        using PacketDefinitionParserSession session = parser.Begin(path);
        parser.ParseStructures(session);
        return parser.End(session);
    }

    [Fact]
    public void PacketDefinition_LoadsStartLengthPacket()
    {
        PacketFormat format = LoadPacket(Write("packet.xml", PacketXml));

        Assert.True(format.IsBigEndian);
        Assert.Equal(["Header", "Payload", "Footer"], format.GetSections().Select(s => s.Name));
        // GetFields(true) also lists bit fields, placed right after the field that holds them.
        Assert.Equal(["Sync", "Length", "MessageId", "Type", "Flags", "Ack", "Priority", "Crc"], format.GetFields(true).Select(f => f.Name));
        var priority = Assert.IsType<PacketBitField>(format.GetField("Priority"), exactMatch: false);
        // Priority follows the one-bit Ack, so it starts at bit offset 1 and spans 3 bits of
        // Flags.
        Assert.Equal((1, 3, "Flags"), (priority.BitOffset, priority.BitLength, priority.DataField.Name));
        var crc = Assert.IsType<PacketValidatorChecksum>(format.GetValidator("Crc"));
        // Runs the configured CRC over the nine ASCII digits; the expected value pins polynomial,
        // init and reflection settings together.
        Assert.Equal((ushort)0x29B1, crc.Algorithm.Calculate("123456789"u8));
        // Crc is the only checksum validator, so the list that orders checksum evaluation holds
        // exactly that instance.
        Assert.Same(crc, Assert.Single(format._packetChecksumOrderList));
        Assert.Equal("Length", ((StructureIndexRelative)crc.Start).Structure.Name);
        Assert.Equal("Payload", ((StructureIndexRelative)crc.End).Structure.Name);
        Assert.IsType<PacketValidatorSync>(format.GetValidator("Sync"));
        var payload = format.GetSections().OfType<PacketPayloadSection>().Single();
        var payloadLength = Assert.IsType<StructureLengthRelative>(payload.Length);
        // The payload length is derived from the Length field, which covers header plus payload.
        // The header is 2+2+1+1+1 = 7 bytes, so payload length = Length - 7.
        Assert.Equal(("Length", -7), (payloadLength.Structure.Name, payloadLength.Expression.Constant));
        Assert.Equal(ByteOrder.BigEndian, format.GetPayloadByteOrder());
        Assert.Equal(0, format.GetReferencedStructureIndex("@Header"));
        Assert.Equal(5, format.GetReferencedStructureIndex("@Payload", true));
    }

    /// <summary>
    /// The config is parsed against the given format because its identifiers name that format's
    /// fields; the parser is disposed once CreateProtocolConfig returns.
    /// </summary>
    private ProtocolConfig LoadConfig(PacketFormat format, string xml = ConfigXml)
    {
        using ProtocolConfigDefinitionParser parser = ProtocolConfigDefinitionParser.GetParser(Write("config.xml", xml));
        return parser.CreateProtocolConfig(format);
    }

    [Fact]
    public void ProtocolConfig_NamesPacketFields()
    {
        PacketFormat format = LoadPacket(Write("packet.xml", PacketXml));
        ProtocolConfig config = LoadConfig(format);

        // The config holds the very field objects of the format, and marks the message identifier
        // field as such.
        Assert.Same(format.GetField("MessageId"), config.MessageIdentifier);
        Assert.True(config.MessageIdentifier.IsMessageIdentifier);
        Assert.Same(format.GetField("Type"), config.TypeIdentifier);
        Assert.Equal(("0x01", "0x02"), (config.TypeIdentifierXml.Request, config.TypeIdentifierXml.Response));
        // The response value stays as text in TypeIdentifierXml; the field's own Parse turns
        // "0x02" into the byte 2.
        Assert.Equal((byte)2, config.TypeIdentifier.Parse(config.TypeIdentifierXml.Response!));
        Assert.False(config.HasChannelIdentifier);
        Assert.Equal(256, config.MaxPacketLength);
    }

    [Fact]
    public void PayloadDefinition_RegistersMessages()
    {
        PacketFormat format = LoadPacket(Write("packet.xml", PacketXml));
        ProtocolConfig config = LoadConfig(format);
        using PayloadDefinitionParser parser = PayloadDefinitionParser.GetParser(Write("payload.xml", PayloadXml));
        // Payload fields use the byte order taken from the packet format.
        PayloadFormat payload = parser.CreatePayloadFormat(format.GetPayloadByteOrder(), config);
        // MessageTagMap and MessageDefMap are filled by this call, so the lookups below need it
        // first.
        payload.RegisterMessages();

        Assert.Equal(ByteOrder.BigEndian, payload.PayloadByteOrder);
        Assert.Equal("GetVersion", payload.MessageTagMap[(byte)0x10].Name);
        Assert.Equal("Status", payload.MessageTagMap[(byte)0x20].Name);
        MessageDef version = payload.MessageDefMap["GetVersion"];
        Assert.Equal((1000, 1), (version.Timeout, version.Retry));
        Assert.Equal((500, 3), (payload.MessageDefMap["Status"].Timeout, payload.MessageDefMap["Status"].Retry));
        Assert.Empty(version.GetFields(MessageType.Request));
        // The response is Major 1 + Minor 1 + Build 4 bytes = 6; the request has no fields at all.
        Assert.Equal(6, version.CalculatePayloadLength(MessageType.Response));
        var status = payload.MessageDefMap["Status"].GetFields(MessageType.Regular).ToList();
        Assert.Equal(["Ready", "Error"], ((SingleField)status[0]).BitList.Select(b => b.Name));
        Assert.Equal(["Channel", "Value"], ((FieldGroup)status[1]).Fields.Select(f => f.Name));
        // "uint8[]" has no count, so the Log array is variable in size.
        Assert.True(status[2].IsVariableSize);
    }

    [Fact]
    public void PacketDefinition_StartEndFramingGetsPacketLengthMacro()
    {
        // Framed by one start byte and a CR LF pair, with no field that counts bytes and no
        // declared payload length.
        string xml = """
            <PacketDefinition>
              <PacketFormat>
                <Section name="Start"><Field name="Colon" dataType="uint8" /></Section>
                <Payload name="Text" />
                <Section name="End"><Field name="Cr" dataType="uint8" /><Field name="Lf" dataType="uint8" /></Section>
              </PacketFormat>
              <PacketValidators>
                <Validator name="Colon" type="Sync" expected="0x3A" />
                <Validator name="Lf" type="Sync" expected="0x0A" />
              </PacketValidators>
            </PacketDefinition>
            """;
        PacketFormat format = LoadPacket(Write("framed.xml", xml));

        // The loader inserts a __PACKETLENGTH__ field ahead of the declared ones and registers it
        // as the only packet length.
        Assert.Equal(["__PACKETLENGTH__", "Colon", "Cr", "Lf"], format.GetFields().Select(f => f.Name));
        Assert.Equal("__PACKETLENGTH__", Assert.Single(format._packetLengths).Name);
        var text = Assert.IsType<StructureLengthRelative>(format.GetSections().ElementAt(1).Length);
        // The Text length is the whole packet minus 1 start byte and 2 end bytes: __PACKETLENGTH__
        // - 3.
        Assert.Equal(("__PACKETLENGTH__", -3), (text.Structure.Name, text.Expression.Constant));
        Assert.Equal(1, (int)format.GetSections().First().Length);

        // A declared payload length is kept, and "[1-5]" is no "lower..upper" range.
        PacketFormat fixedText = LoadPacket(Write("fixed.xml", xml.Replace("<Payload name=\"Text\" />", "<Payload name=\"Text\" length=\"4\" />").Replace("\"0x0A\"", "\"[1-5]\"")));
        Assert.Equal(4, (int)fixedText.GetSections().ElementAt(1).Length);
        Assert.IsNotType<PacketFieldValueRange>(((PacketValidatorSync)fixedText.GetValidator("Lf")).SyncValue);
    }

    [Fact]
    public void PacketFormat_BuiltInCode_AnswersWhat004Asks()
    {
        var sync = new PacketDataField("Start", DataType.UInt8, new StructureLengthAbsolute(1));
        var crc = new PacketDataField("Crc", DataType.UInt8, new StructureLengthAbsolute(1));
        var end = new PacketDataField("End", DataType.UInt8, new StructureLengthAbsolute(1));
        // Body's length is Null, so it is left to be worked out. Gap has zero length and no
        // fields, which matters for the references below.
        PacketSection[] sections = [
            new PacketContainerSection("Header", new StructureLengthAbsolute(1), [sync], false),
            new PacketPayloadSection("Body", StructureLength.Null, true),
            new PacketContainerSection("Gap", StructureLength.Zero, [], false),
            new PacketContainerSection("Footer", new StructureLengthAbsolute(2), [crc, end], false)];
        // Built directly from sections, without a definition file, checksums or lengths.
        var format = new PacketFormatNMEA(new PacketFormatParameters(), sections, [], [new PacketValidatorSync("Start", null!)], []);
        format.SetMaxLength(80);

        Assert.Equal(80, format.MaxPacketLength);
        Assert.Same(crc, format.GetField("Crc"));
        Assert.Equal("Start", Assert.Single(format.GetValidators()).Name);
        Assert.Equal(ByteOrder.BigEndian, format.GetPayloadByteOrder());
        Assert.Equal(2, format.GetReferencedStructureIndex("@Gap"));
        // The empty Gap resolves to 1 with the flag but to its section index 2 without it. Footer
        // gives 3, and an unknown name gives -1.
        Assert.Equal(1, format.GetReferencedStructureIndex("@Gap", true));
        Assert.Equal(3, format.GetReferencedStructureIndex("@Footer", true));
        Assert.Equal(-1, format.GetReferencedStructureIndex("Nothing"));

        var ping = new MessageDef("Ping", (byte)1);
        // The request has no tag of its own, so it is registered under the message identifier 1;
        // the response is registered under tag 2.
        ping.RegisterType(null, MessageType.Request, []);
        ping.RegisterType((byte)2, MessageType.Response, []);
        var payload = new PayloadFormat(messageDefs: [ping], protocolConfig: new ProtocolConfig(), modulesOrder: ByteOrder.BigEndian);
        payload.RegisterMessages();
        Assert.Equal(MessageType.Request, payload.MessageTagMap[(byte)1].Type);
        Assert.Equal(MessageType.Response, payload.MessageTagMap[(byte)2].Type);
    }

    /// <summary>
    /// Each file fails in Begin, before any parsing. The cases are a wrong root, a missing
    /// PacketFormat, malformed XML, a DTD, an XOR algorithm without width, a checksum validator
    /// without algorithm or range, and a sync validator without an expected value.
    /// </summary>
    [Theory]
    [InlineData("<Definition><PacketFormat /></Definition>")]
    [InlineData("<PacketDefinition />")]
    [InlineData("<PacketDefinition><PacketFormat></PacketDefinition>")]
    [InlineData("<!DOCTYPE PacketDefinition [<!ENTITY e \"x\">]><PacketDefinition><PacketFormat /></PacketDefinition>")]
    [InlineData("<PacketDefinition><PacketChecksumAlgorithms><ChecksumAlgorithm name=\"X\" type=\"XOR\" /></PacketChecksumAlgorithms><PacketFormat /></PacketDefinition>")]
    [InlineData("<PacketDefinition><PacketFormat /><PacketValidators><Validator name=\"Crc\" type=\"Checksum\" /></PacketValidators></PacketDefinition>")]
    [InlineData("<PacketDefinition><PacketFormat /><PacketValidators><Validator name=\"Sync\" type=\"Sync\" /></PacketValidators></PacketDefinition>")]
    public void PacketDefinitionValidator_RejectsBadFiles(string xml)
    {
        string path = Write("bad.xml", xml);
        // The XML parser is taken by type here rather than chosen from the path.
        PacketDefinitionParser parser = PacketDefinitionParser.Factory.GetParser<PacketDefinitionParserXml>();

        // Only Begin runs, so these errors must be caught by validation alone.
        Assert.Throws<PacketDefinitionValidatorException>(() => parser.Begin(path));
    }

    [Theory]
    [InlineData("<ChecksumAlgorithm name=\"Crc16\"", "<ChecksumAlgorithm name=\"crc16\" type=\"XOR\" width=\"8\" /><ChecksumAlgorithm name=\"Crc16\"", typeof(PacketDefinitionValidatorException))]
    [InlineData("start=\"Length\" end=\"@Payload\"", "start=\"@Header\" end=\"@Footer\"", typeof(PacketDefinitionParserChecksumException))]
    [InlineData("name=\"Sync\" type=\"Sync\"", "name=\"Synk\" type=\"Sync\"", typeof(PacketDefinitionParserValidatorException))]
    [InlineData("@Crc16", "@Crc32", typeof(PacketDefinitionParserValidatorException))]
    [InlineData("<Length name=\"Length\"", "<Length name=\"Len\"", typeof(PacketDefinitionParserLengthException))]
    public void PacketDefinition_RejectsDefinitionErrors(string from, string to, Type expected)
    {
        // Replace leaves the text unchanged when the fragment is absent, so each from value must
        // occur in PacketXml exactly as written.
        string path = Write("packet.xml", PacketXml.Replace(from, to));

        Assert.Throws(expected, () => LoadPacket(path));
    }

    [Fact]
    public void PacketDefinition_FillsVariableFieldOfSizedSectionAndDefaultsXorInit()
    {
        // A 10-byte packet: a 7-byte header, a 2-byte payload and a 1-byte footer.
        PacketFormat format = LoadPacket(Write("sized.xml", """
            <PacketDefinition>
              <PacketChecksumAlgorithms><ChecksumAlgorithm name="Xor8" type="XOR" width="8" /></PacketChecksumAlgorithms>
              <PacketFormat length="10">
                <Section name="Header" length="7"><Field name="Sync" dataType="uint8" /><Field name="Values" dataType="uint16[]" /></Section>
                <Payload name="Payload" length="2" />
                <Section name="Footer"><Field name="Sum" dataType="uint8" /></Section>
              </PacketFormat>
              <PacketValidators>
                <Validator name="Sync" type="Sync" expected="0x7E" />
                <Validator name="Sum" type="Checksum" algorithm="@Xor8" start="@Header" end="@Payload" />
              </PacketValidators>
            </PacketDefinition>
            """));

        // Values takes the header bytes left after Sync, 7 - 1 = 6, and its length is asserted as
        // 3, matching three two-byte uint16 items.
        Assert.Equal(3, (int)format.GetField("Values").Length);
        Assert.Equal(10, (int)format.Length);
        var sum = (PacketValidatorChecksum)format.GetValidator("Sum");
        // With no init attribute, XOR starts from zero: 0 ^ 1 ^ 2 ^ 4 = 7.
        Assert.Equal((byte)7, sum.Algorithm.Calculate(new byte[] { 1, 2, 4 }));
    }

    [Fact]
    public void ProtocolConfig_RejectsUnknownField()
    {
        PacketFormat format = LoadPacket(Write("packet.xml", PacketXml));

        // Renaming the TypeIdentifier to "Kind" names no field of the packet, so building the
        // config fails validation.
        Assert.Throws<ProtocolConfigValidationException>(() => LoadConfig(format, ConfigXml.Replace(">Type<", ">Kind<")));
    }

    /// <summary>
    /// Each change is rejected by CreatePayloadFormat. The cases are an unknown element, an Array
    /// element, an unknown type attribute, an int17 data type and a byte[] data type.
    /// </summary>
    [Theory]
    [InlineData("<Field name=\"Minor\"", "<Feld name=\"Minor\"")]
    [InlineData("<Field name=\"Value\"", "<Array name=\"Value\"")]
    [InlineData("<Field name=\"Major\"", "<Field type=\"const\" name=\"Major\"")]
    [InlineData("dataType=\"int16\"", "dataType=\"int17\"")]
    [InlineData("dataType=\"uint8[]\"", "dataType=\"byte[]\"")]
    public void PayloadDefinition_RejectsUnknownElementsAndTypes(string from, string to)
    {
        PacketFormat format = LoadPacket(Write("packet.xml", PacketXml));
        ProtocolConfig config = LoadConfig(format);
        using PayloadDefinitionParser parser = PayloadDefinitionParser.GetParser(Write("payload.xml", PayloadXml.Replace(from, to)));

        Assert.Throws<PayloadParserException>(() => parser.CreatePayloadFormat(ByteOrder.BigEndian, config));
    }
}
