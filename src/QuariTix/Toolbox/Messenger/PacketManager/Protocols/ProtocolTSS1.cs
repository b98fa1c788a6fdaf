/*
 * Describes an ASCII frame that starts with ':', ends with CR LF, has no checksum, and carries a
 * payload whose length comes from the span between those framing characters. Static field
 * initializers build the frame description in order: sync validators for the three framing
 * characters, then a Header/Payload/Footer section list, then a flat field list taken from the
 * container sections, and finally a packet-length entry that runs from the first of those fields
 * to the last. The constructor passes these shared tables, an identifier-free config and a
 * single-message payload format to the Protocol base.
 */
using System.Collections.Generic;
using System.Linq;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.DataPacket;
using QuariTix.Toolbox.PacketStructures;
using QuariTix.Toolbox.PacketStructures.Fields;
using QuariTix.Toolbox.PacketStructures.FieldBase;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFieldValues;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using QuariTix.Toolbox.PacketStructures.Sections;
using QuariTix.Toolbox.ParserStructures.MessageStructures;

namespace QuariTix.Toolbox.Messenger.PacketManager.Protocols
{
    public class ProtocolTSS1 : Protocol
    {
        /// <summary>
        /// All instances share the static tables, but each one gets a new PacketFormatStartEnd and
        /// a new PayloadFormat, because GenereateTSS1PayloadFormat is called on every construction.
        /// </summary>
        public ProtocolTSS1(string name) :
            base(name,
                new PacketFormatStartEnd(new PacketFormatParameters(), _packetSections, _packetLengths, _packetValidators,
                    _packetChecksumOrderList, startSequence, EndSequence),
                TSS1ProtocolConfig, GenereateTSS1PayloadFormat(TSS1ProtocolConfig))
        {
        }
        
        private static readonly ICollection<PacketChecksumAlgorithm> _checksumAlgorithms;
        
        /// <summary>
        /// Each sync validator is keyed by the name of the header or footer field it checks and
        /// expects exactly the one ASCII character given, so these names must match the field names
        /// in GetTSS1PacketSections.
        /// </summary>
        private static readonly IList<PacketValidator> _packetValidators = GetTSS1PacketValidators();

        private static IList<PacketValidator> GetTSS1PacketValidators()
        {
            return new List<PacketValidator>()
            {
                new PacketValidatorSync("TSS1_Start_Character",
                    new PacketFieldValueSingle(DataType.ASCII, new List<object>() { ":" })),

                new PacketValidatorSync("TSS1_End_CarrierFeed_Character",
                    new PacketFieldValueSingle(DataType.ASCII, new List<object>() { "\r" })),
                new PacketValidatorSync("TSS1_End_NewLine_Character",
                    new PacketFieldValueSingle(DataType.ASCII, new List<object>() { "\n" })),
            };
        }
        
        /// <summary>
        /// The list is empty, so no checksum validators are defined and the frame has no checksum
        /// field.
        /// </summary>
        private static readonly IList<PacketValidatorChecksum> _packetChecksumOrderList =
            new List<PacketValidatorChecksum>()
            {
            };
        
        /// <summary>
        /// C# runs static initializers in textual order, and _packetStructures and _packetLengths
        /// depend on this field, so it has to stay above them.
        /// </summary>
        private static readonly IList<PacketSection> _packetSections = GetTSS1PacketSections();

        private static IList<PacketSection> GetTSS1PacketSections()
        {
            List<PacketSection> list = new List<PacketSection>();
            List<PacketField> header = new List<PacketField>()
            {
                new PacketDataField("__PACKETLENGTH__", DataType.UInt64, new StructureLengthAbsolute(0), false),
                new PacketDataField("TSS1_Start_Character", DataType.ASCII, new StructureLengthAbsolute(1))
            };

            PacketContainerSection headerContainerSection =
                new PacketContainerSection("Header", new StructureLengthAbsolute(1), header, false);

            List<PacketField> footer = new List<PacketField>()
            {
                new PacketDataField("TSS1_End_CarrierFeed_Character", DataType.ASCII, new StructureLengthAbsolute(1)),
                new PacketDataField("TSS1_End_NewLine_Character", DataType.ASCII, new StructureLengthAbsolute(1))
            };

            PacketContainerSection footerContainerSection =
                new PacketContainerSection("Footer", new StructureLengthAbsolute(5), footer, false);

            // The constant -3 equals the number of one-byte framing fields (':', CR, LF) inside
            // the measured span. For example, if ':ABC' CR LF is counted as a 6-byte span, 6 - 3
            // gives a payload of 3.
            var expression = new StructureExpression(new PacketStructure[] { }, new PacketStructure[] { }, 3 * -1);

            // The payload length is bound to __PACKETLENGTH__ and measured from the start
            // character to the final newline, with both ends given by field name.
            var lengthRelative =
                new StructureLengthRelative(headerContainerSection.GetField("__PACKETLENGTH__"),
                    StructureIndex.Parse("TSS1_Start_Character"), StructureIndex.Parse("TSS1_End_NewLine_Character"));
            lengthRelative.Expression = expression;

            // Sections are added in wire order: header, payload, footer.
            list.Add(headerContainerSection);

            PacketPayloadSection _payloadSection =
                new PacketPayloadSection("TSS1_Payload", lengthRelative, false);

            list.Add(_payloadSection);

            list.Add(footerContainerSection);

            return list;
        }
        
        /// <summary>
        /// Only container sections contribute, so the payload section is skipped. Because Header
        /// comes before Footer, First() in _packetLengths draws from the header fields and Last()
        /// from the footer fields.
        /// </summary>
        private static IList<PacketStructure> _packetStructures = GenerateTSS1PacketStructures();
        
        private static IList<PacketStructure> GenerateTSS1PacketStructures()
        {
            return _packetSections.OfType<PacketContainerSection>()
                .SelectMany(d => d.GetFields(false).Cast<PacketStructure>().ToList()).ToList();
        }
        
        private static ProtocolConfig TSS1ProtocolConfig = GenereateTSS1ProtocolConfig();

        /// <summary>
        /// Every identifier is null, so this protocol configures no channel, message or type
        /// identifier.
        /// </summary>
        private static ProtocolConfig GenereateTSS1ProtocolConfig()
        {
            return new ProtocolConfig()
            {
                ChannelIdentifier = null,
                ChannelIdentifierXml = null,
                MessageIdentifier = null,
                TypeIdentifier = null,
                TypeIdentifierXml = null
            };
        }

        /// <summary>
        /// The same field list, a single ASCII array named like the payload section, is registered
        /// for both Response and Request, so both directions parse the same layout.
        /// </summary>
        private static PayloadFormat GenereateTSS1PayloadFormat(ProtocolConfig nullProtocolConfig)
        {
            MessageDef def = new MessageDef("TSS1_Message", "TSS1");
            List<FieldBaseClass> payloadFields = new List<FieldBaseClass>()
            {
                new ArrayField("TSS1_Payload", ByteOrder.BigEndian, DataType.ASCII, -1),
            };
            def.RegisterType("TSS1", MessageType.Response, payloadFields);
            def.RegisterType("TSS1", MessageType.Request, payloadFields);

            return new PayloadFormat(new List<MessageDef>() { def }, nullProtocolConfig, ByteOrder.BigEndian);
        }
        
        /// <summary>
        /// 0x3A is ASCII ':' and 0x0D 0x0A is CR LF, which match the characters expected by the
        /// start and end sync validators.
        /// </summary>
        private static byte[] startSequence = new byte[] { 0x3A };
        private static byte[] EndSequence = new byte[] { 0x0D, 0x0A };
        
        /// <summary>
        /// This field is declared after _packetStructures because its initializer calls First() and
        /// Last() on that list, and that list would still be null if this field came first.
        /// </summary>
        private static readonly IList<PacketLength> _packetLengths =
            new List<PacketLength>()
        {
            new PacketLength("__PACKETLENGTH__", typeof(ulong), null,
                new StructureIndexReference(new StructureReference(_packetStructures.First().Name)),
                new StructureIndexReference(new StructureReference(_packetStructures.Last().Name)))
        };

    }
}
