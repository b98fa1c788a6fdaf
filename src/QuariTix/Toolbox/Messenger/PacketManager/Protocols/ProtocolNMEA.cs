/*
 * Describes the NMEA frame layout and builds the protocol from it. A one-character header, a
 * payload and a five-field footer make up the frame. Sync validators check the fixed characters,
 * and a XOR checksum covers the payload section. All descriptive parts are static fields that
 * every instance shares. Their initializers run in declaration order, so sections are built first,
 * then the field structures derived from them, and only then the validators and the length
 * definition that read both. A single message definition treats the whole payload as one ASCII
 * array for both requests and responses.
 */
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.DataPacket;
using QuariTix.Toolbox.DataIntegrity.StandartChecksum;
using QuariTix.Toolbox.PacketStructures;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketFieldValues;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using QuariTix.Toolbox.PacketStructures.Sections;
using QuariTix.Toolbox.ParserStructures.MessageStructures;

namespace QuariTix.Toolbox.Messenger.PacketManager.Protocols
{
    /// <summary>
    /// Class to hold description of NMEA protocol
    /// </summary>
    public class ProtocolNMEA : Protocol
    {
        /// <inheritdoc cref="Protocol"/>
        public ProtocolNMEA(string name) : base(name,
                new PacketFormatNMEA(new PacketFormatParameters(), _packetSections, _packetLengths, _packetValidators, _packetChecksumOrderList),
                NmeaProtocolConfig,
                GenereateNMEAPayloadFormat(NmeaProtocolConfig))
        {
        }

        /// <summary>
        /// Empty, so no checksum ordering is passed to the packet format.
        /// </summary>
        private static readonly IList<PacketValidatorChecksum> _packetChecksumOrderList = [];

        /// <summary>
        /// Must stay above every field that reads it, because static initializers run top to bottom
        /// and a later position would leave it null here.
        /// </summary>
        private static readonly IList<PacketSection> _packetSections = GetNMEAPacketSections();

        /// <summary>
        /// Holds the flattened container fields: __PACKETLENGTH__ and NMEA_Start_Character, then
        /// the four footer fields.
        /// </summary>
        private static IList<PacketStructure> _packetStructures = GenerateNMEAPacketStructures();

        /// <summary>
        /// The same instance reaches the base constructor and the payload format, so both see
        /// identical identifier settings.
        /// </summary>
        private static ProtocolConfig NmeaProtocolConfig = GenereateNMEAProtocolConfig();

        /// <summary>
        /// Reads the payload section from _packetSections, so it depends on that field being
        /// declared earlier.
        /// </summary>
        private static readonly IList<PacketValidator> _packetValidators = GetNMEAPacketValidators();

        /// <summary>
        /// Spans from the first flattened field (__PACKETLENGTH__) to the last
        /// (NMEA_End_NewLine_Character), which needs _packetStructures already filled.
        /// </summary>
        private static readonly IList<PacketLength> _packetLengths =
        [
            // default Total packet length (without proper length = (frame header length + frame length)
            new PacketLength(
                _name: "__PACKETLENGTH__",
                _baseType: typeof(ulong),
                serializer: null,
                _start: new StructureIndexReference(new StructureReference(_packetStructures.First().Name)),
                _end: new StructureIndexReference(new StructureReference(_packetStructures.Last().Name))),
        ];

        /// <summary>
        /// The checksum entry both starts and ends on the payload section, so the XOR is computed
        /// over the payload alone, with an initial value of zero and a big-endian 16-bit
        /// serializer.
        /// </summary>
        private static IList<PacketValidator> GetNMEAPacketValidators()
        {
            return new List<PacketValidator>{
                // 1 NMEA_Start_Character
                new PacketValidatorSync("NMEA_Start_Character",
                     new PacketFieldValueSingle(DataType.ASCII, new List<object>{"$"})),
                // 7 NMEA_Checksum_Identifier
                new PacketValidatorSync("NMEA_Checksum_Identifier",
                    new PacketFieldValueSingle(DataType.ASCII, new List<object>{"*"})),
                 // 9 NMEA_End_CarrierFeed_Character
                 new PacketValidatorSync("NMEA_End_CarrierFeed_Character",
                     new PacketFieldValueSingle(DataType.ASCII, new List<object>{"\r"})),
                 // 10 NMEA_End_NewLine_Character
                 new PacketValidatorSync("NMEA_End_NewLine_Character",
                     new PacketFieldValueSingle(DataType.ASCII, new List<object>{"\n"})),
                 // 8 NMEA_Checksum_Field
                 new PacketValidatorChecksum("NMEA_Checksum_Field",
                     DataType.UInt16.GetSerializer(isBigEndian: true),
                     new PacketChecksumAlgorithm("XOR_Checksum", new XorChecksumParameters<ushort>(typeof(XorChecksumAlgorithm_U16String), 16, 0x0000)),
                     new StructureIndexRelative(_packetSections.First(x => x is PacketPayloadSection)),
                     new StructureIndexRelative(_packetSections.First(x => x is PacketPayloadSection))),
             };
        }

        /// <summary>
        /// The order in which sections are added below sets their order in the frame, and the
        /// payload length is worked out from the header's length field.
        /// </summary>
        private static IList<PacketSection> GetNMEAPacketSections()
        {
            var sections = new List<PacketSection>();

            var Header_Fields = new List<PacketField>
            {
                new PacketDataField("__PACKETLENGTH__", DataType.UInt64, new StructureLengthAbsolute(0), false),
                new PacketDataField("NMEA_Start_Character", DataType.ASCII, new StructureLengthAbsolute(1), false),
            };

            // The header's declared length of 1 counts only the start character, because
            // __PACKETLENGTH__ has zero length.
            var Header = new PacketContainerSection("Header", new StructureLengthAbsolute(1), Header_Fields, false);

            var Footer_Fields = new List<PacketField>
            {
                new PacketDataField("NMEA_Checksum_Identifier", DataType.ASCII, new StructureLengthAbsolute(1), false),
                new PacketDataField("NMEA_Checksum_Field", DataType.UInt16, new StructureLengthAbsolute(1), false),
                new PacketDataField("NMEA_End_CarrierFeed_Character", DataType.ASCII, new StructureLengthAbsolute(1), false),
                new PacketDataField("NMEA_End_NewLine_Character", DataType.ASCII, new StructureLengthAbsolute(1), false),
            };

            // Four fields with a declared total of 5, so the checksum field takes two of those
            // units.
            var Footer = new PacketContainerSection("Footer", new StructureLengthAbsolute(5), Footer_Fields, false);
            // Payload length is the span from the start character through the newline minus 6, the
            // header (1) plus footer (5); for example, a span of 20 gives a payload of 14.
            var PayloadLength = new StructureLengthRelative(Header.GetField("__PACKETLENGTH__"),
                StructureIndex.Parse("NMEA_Start_Character"),
                StructureIndex.Parse("NMEA_End_NewLine_Character"))
            { Expression = new StructureExpression([], [], -6) };

            // Header, payload and footer must stay in this order to match the frame layout.
            sections.Add(Header);
            sections.Add(new PacketPayloadSection("NMEA_Payload", PayloadLength, false));
            sections.Add(Footer);

            return sections;
        }

        /// <summary>
        /// Only container sections contribute fields, so the payload section adds nothing, and bit
        /// fields are left out.
        /// </summary>
        private static IList<PacketStructure> GenerateNMEAPacketStructures()
        {
            return _packetSections
                .OfType<PacketContainerSection>()
                .SelectMany(d => d.GetFields(includeBitFields: false).Cast<PacketStructure>())
                .ToList();
        }

        /// <summary>
        /// All identifier properties are null, so no channel, message or type identifier is
        /// configured.
        /// </summary>
        private static ProtocolConfig GenereateNMEAProtocolConfig()
        {
            return new ProtocolConfig()
            {
                ChannelIdentifier = null,
                ChannelIdentifierXml = null,
                MessageIdentifier = null,
                TypeIdentifier = null,
                TypeIdentifierXml = null,
            };
        }

        /// <summary>
        /// Builds the protocol's single message definition from the given config.
        /// </summary>
        private static PayloadFormat GenereateNMEAPayloadFormat(
            ProtocolConfig nullProtocolConfig)

        {
            var message = new MessageDef(
                name: "NMEA_Message",
                identifier: "NMEA");

            // One ASCII array field covers the whole payload.
            var payloadFields = new List<QuariTix.Toolbox.PacketStructures.FieldBase.FieldBaseClass>()
            {
                new QuariTix.Toolbox.PacketStructures.Fields.ArrayField(
                    name: "NMEA_Payload",
                    payloadByteOrder: ByteOrder.BigEndian,
                    dataType: DataType.ASCII,
                    length: -1),
            };

            // Request and response are registered under the same identifier and share the same
            // field list instance.
            message.RegisterType(
                  identifier: "NMEA",
                  messageType: QuariTix.Toolbox.BaseStructures.MessengerUtilities.MessageType.Request,
                  structures: payloadFields);
            message.RegisterType(
                  identifier: "NMEA",
                  messageType: QuariTix.Toolbox.BaseStructures.MessengerUtilities.MessageType.Response,
                  structures: payloadFields);

            // The message list holds only this one definition, with big-endian module order.
            return new(
                messageDefs: [message],
                protocolConfig: nullProtocolConfig,
                modulesOrder: ByteOrder.BigEndian);
        }
    } // ProtocolNMEA
} // Messenger.PacketManager.Protocols
