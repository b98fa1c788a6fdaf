/*
 * Reads a payload definition XML document into message definitions. The whole document is loaded
 * once at construction. GetMessageDefinitions then treats the root's children as messages, each
 * message's children as sections named after MessageType values, and each section's children as
 * fields, array fields or field groups, with bit fields taken from BitField children. Byte order
 * flows downward: an isBigEndian attribute on a group or field overrides the order inherited from
 * its parent, starting from the payload byte order passed in. Retry and timeout attributes on the
 * root act as defaults for every message. Definition errors surface as PayloadParserException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using QuariTix.Toolbox.BaseStructures;
using QuariTix.Toolbox.ParserStructures.MessageStructures;
using QuariTix.Toolbox.PacketStructures.Fields;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.PacketStructures.FieldBase;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;

namespace QuariTix.Toolbox.DataPacket.PayloadDefinition;

public sealed class PayloadParserXml : PayloadDefinitionParser
{

    private XmlReader xmlReader;
    private XmlDocument xmlDocument;
    private XmlNode nodeProtocolConfig;
    private XmlNode nodePacketFormat;
    private XmlNode nodeMessageDefs;

    public PayloadParserXml(string filePath) : base(filePath)
    {
        Initialize();
    }
    
    public PayloadParserXml(Stream stream) : base(stream)
    {
        Initialize();
    }

    /// <summary>
    /// If loading fails, the parser disposes itself, closing both the reader and the stream, and
    /// then rethrows the original exception.
    /// </summary>
    private void Initialize()
    {
        var xmlsettings = new XmlReaderSettings
        {
            IgnoreComments = true,
            Async = false
        };
        
        xmlReader = XmlReader.Create(FileStream, xmlsettings);
        xmlDocument = new XmlDocument();
        try { xmlDocument.Load(xmlReader); }
        catch { Dispose(); throw; }
        
        nodeMessageDefs = xmlDocument.DocumentElement;
        if (nodeMessageDefs == null)
        {
            throw new PayloadParserException("Payload Xml is null. Please recheck");
        }
    }

    /// <summary>
    /// The comparison is case-sensitive, so a file ending in .XML is not accepted.
    /// </summary>
    protected override bool CanParse(FileInfo fileInfo)
    {
        return fileInfo.Extension == ".xml";
    }

    /// <summary>
    /// Timeout and retry are resolved in order: the message's own attribute, then the root's, then
    /// the Globals value, with a missing or non-integer attribute counting as absent. For example,
    /// with retry="3" on the root, a message with no retry or with retry="x" gets 3, while a
    /// message with retry="5" gets 5.
    /// </summary>
    public override List<MessageDef> GetMessageDefinitions(ByteOrder _payloadByteOrder, ProtocolConfig protocolConfig)
    {
        List<MessageDef> messageDefs = new List<MessageDef>();
        
        MessageDef msgDef;
        bool definedNoIDMessageAlready = false;
        bool isIdentifierDefined = protocolConfig.MessageIdentifier != null;
        if (!Int32.TryParse(nodeMessageDefs.Attributes["retry"]?.InnerText, out var globalRetryCount))
        {
            globalRetryCount = Globals.MessageRetryCount;
        }
        
        if (!Int32.TryParse(nodeMessageDefs.Attributes["timeout"]?.InnerText, out var globalResponseTimeout))
        {
            globalResponseTimeout = Globals.MessageResponseTimeout;
        }
        
        // Every child of the root counts as one message. When the protocol declares no message
        // identifier, only one message is allowed, and finding a second one throws.
        foreach (XmlNode msgDefNode in nodeMessageDefs.ChildNodes)
        {
            if (!isIdentifierDefined)
            {
                if (definedNoIDMessageAlready)
                {
                    throw new PayloadParserException(
                        " No message identifier was declared in the config but more than 1 message is found");
                }
                
                definedNoIDMessageAlready = true;
            }
            
            string msgName = msgDefNode.Attributes["name"]?.InnerText;
            if (msgName == null)
            {
                throw new PayloadParserException("All message definitions must have a message name");
            }

            // The identifier attribute is read only when the protocol declares a message
            // identifier. If there is none, or the attribute is missing, the message is keyed by
            // the byte value 0.
            string msgIdentifier = isIdentifierDefined ? msgDefNode.Attributes["identifier"]?.InnerText : null;

            object msgIdValue = null;
            if (msgIdentifier != null)
            {
                // Use the message identifier structure to parse the identifier value
                msgIdValue = protocolConfig.MessageIdentifier.Parse(msgIdentifier);
            }
            else msgIdValue = (byte)0;

            if (!Int32.TryParse(msgDefNode.Attributes["timeout"]?.InnerText, out var messageResponseTimeout))
            {
                messageResponseTimeout = globalResponseTimeout;
            }
            
            if (!Int32.TryParse(msgDefNode.Attributes["retry"]?.InnerText, out var messageRetryCount))
            {
                messageRetryCount = globalRetryCount;
            }
                
            msgDef =  new MessageDef(msgName, msgIdValue)
            {
                Timeout = messageResponseTimeout,
                Retry = messageRetryCount
            };
                
            foreach (XmlNode typeSection in msgDefNode.ChildNodes)
            {
                object typeValue = null;
                // An empty or absent section identifier, or one without a declared message
                // identifier, leaves typeValue null, which registers an untyped section.
                string typeString = isIdentifierDefined ? typeSection.Attributes["identifier"]?.InnerText : null;
                if (!string.IsNullOrEmpty(typeString))
                {
                    //we found the section identifier, this is a typed section
                    typeValue =
                        protocolConfig.MessageIdentifier.Parse(
                            typeString); //Use the message identifier structure to parse the identifier value
                }

                // Section element names are matched to MessageType ignoring case. A child whose
                // name matches no value is skipped silently rather than rejected, so it registers
                // nothing.
                if (Enum.TryParse(typeSection.Name, true, out MessageType msgType))
                {
                    // Parse all child nodes into FieldBaseClass instances
                    var parsedChildFields = typeSection.ChildNodes
                        .Cast<XmlNode>()
                        .Select(node => ParseSectionChild(node, _payloadByteOrder))
                        .ToList();

                    msgDef.RegisterType(typeValue, msgType, parsedChildFields);
                }
            } //Parse the message fields in each message definition
            messageDefs.Add(msgDef);
        }

        return messageDefs;
    }

    public override PayloadFormat CreatePayloadFormat(ByteOrder _payloadByteOrder, ProtocolConfig protocolConfig)
    {
        return new PayloadFormat(this, protocolConfig, _payloadByteOrder);
    }

    protected override void CompleteReading()
    {
        xmlReader.Close();
    }

    private FieldBaseClass ParseSectionChild(XmlNode childNode, ByteOrder parentByteOrder)
    {
        // Element names are matched case-insensitively. Any other name is a definition error.
        string childNodeName = childNode.Name.ToLower();
        switch (childNodeName)
        {
            case "field":
                return ParseField(childNode, parentByteOrder);
            case "arrayfield":
                return ParseField(childNode, parentByteOrder, true);
            case "fieldgroup":
                // The group's isBigEndian attribute sets the byte order its inner fields inherit;
                // without it they take the section's order.
                var fieldGroupName = childNode.Attributes["name"]?.InnerText;

                // Determine endianness for the group
                var isBigEndianAttr = childNode.Attributes["isBigEndian"];
                var groupByteOrder = isBigEndianAttr?.InnerText.ParseByteOrder() ?? parentByteOrder;

                string groupIdentifier = childNode.Attributes["identifier"]?.InnerText;

                // Parse inner fields of group
                var groupFields = childNode.ChildNodes
                    .Cast<XmlNode>()
                    .Select(node => node.Name.ToLower() is "field" or "arrayfield"
                        ? ParseField(node, groupByteOrder, node.Name.ToLower() == "arrayfield")
                        : throw UnknownElement(node))
                    .Cast<FieldBaseClass>()
                    .ToList();

                return new FieldGroup(fieldGroupName, parentByteOrder, groupFields);
            default:
                throw UnknownElement(childNode);
        }
    }

    /// <summary>
    /// Builds the exception but does not throw it; callers throw it. The message names the element
    /// and its parent so the spot in the file can be found.
    /// </summary>
    private static PayloadParserException UnknownElement(XmlNode node)
        => new($"The payload definition has an unknown element <{node.Name}> under <{node.ParentNode?.Name}>.");

    /// <summary>
    /// Dispatches first on the lower-cased type attribute and then on whether the element was an
    /// arrayfield. For example, type="Data" is accepted, while type="enum" throws. The chosen
    /// helper reads the name, data type and byte order from the node again.
    /// </summary>
    private FieldBaseClass ParseField(XmlNode fieldNode, ByteOrder parentByteOrder, bool _isArray = false)
    {
        var fieldName = fieldNode.Attributes["name"]?.InnerText;
        // type defaults to "data", the only type supported.
        var fieldType = fieldNode.Attributes["type"]?.InnerText.ToLower() ?? "data"; // default
        var fieldDataType = fieldNode.Attributes["dataType"]?.InnerText;
        var parsedBitFields = ParseBitFields(fieldNode);

        var isBigEndianAttr = fieldNode.Attributes["isBigEndian"];
        var fieldByteOrder = isBigEndianAttr?.InnerText.ParseByteOrder() ?? parentByteOrder;

        FieldBaseClass parsedChildField = null;
        if (fieldType == "data")
        {
            if (_isArray)
            {
                parsedChildField = ParseArrayField(fieldNode, parentByteOrder);
            }
            else
            {
                parsedChildField = ParseSingleField(fieldNode, parentByteOrder);
            }
        }
        else throw new PayloadParserException($"The field '{fieldName}' has an unsupported type '{fieldType}'.");

        return parsedChildField;
    }

    /// <summary>
    /// A missing dataType attribute is looked up as an empty name. Whenever DataType.GetDataType
    /// yields null, the field is rejected with the attribute value in the message. Bit definitions
    /// from BitField children are attached to the resulting field.
    /// </summary>
    private FieldBaseClass ParseSingleField(XmlNode fieldNode, ByteOrder parentByteOrder)
    {
        var fieldName = fieldNode.Attributes["name"]?.InnerText;

        var isBigEndianAttr = fieldNode.Attributes["isBigEndian"];

        ByteOrder fieldByteOrder = isBigEndianAttr?.InnerText.ParseByteOrder() ?? parentByteOrder;
        string fieldDataType = fieldNode.Attributes["dataType"]?.InnerText;
        IEnumerable<BitDef> bitFields = ParseBitFields(fieldNode);
        DataType dataType = DataType.GetDataType(fieldDataType ?? "") ??
                            throw new PayloadParserException($"The field '{fieldName}' has an unknown data type '{fieldDataType}'.");
        return new SingleField(fieldName, fieldByteOrder, dataType).AssignBitDefinations(bitFields);
    }

    /// <summary>
    /// The dataType attribute carries both the element type and an optional length, which
    /// XmlUtils.ParseTypeandLength splits apart. Format and argument errors from that call are
    /// rewrapped as PayloadParserException, keeping the original as the inner exception; other
    /// exceptions pass through unchanged. With no length given, the array is built with length -1.
    /// </summary>
    private FieldBaseClass ParseArrayField(XmlNode fieldNode, ByteOrder parentByteOrder)
    {
        var fieldName = fieldNode.Attributes["name"]?.InnerText;
        var isBigEndianAttr = fieldNode.Attributes["isBigEndian"];
        ByteOrder byteOrder = isBigEndianAttr?.InnerText.ParseByteOrder() ?? parentByteOrder;
        string fieldDataType = fieldNode.Attributes["dataType"]?.InnerText;
        DataType type;
        int? length;
        try { (type, length) = XmlUtils.ParseTypeandLength(fieldDataType, fieldName); }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            throw new PayloadParserException($"The field '{fieldName}' has an unknown data type '{fieldDataType}'.", ex);
        }
        if (!length.HasValue)
        {
            length = -1;
        }
        return new ArrayField(fieldName, byteOrder, type, length.Value);
    }

    /// <summary>
    /// Yields bit definitions lazily, so the XML is read only when the result is enumerated, and
    /// read again on each enumeration. Only direct children named exactly BitField count. Size
    /// defaults to 1 and offset to the running position. Entries with size 0 or less are skipped
    /// and do not advance the position. The position grows by each size even when an explicit
    /// offset is given: sizes 3 and 2 with no offsets give offsets 0 and 3, and offset="8" on the
    /// first still leaves the second at 3.
    /// </summary>
    private IEnumerable<BitDef> ParseBitFields(XmlNode fieldNode)
    {
        int bitOffset = 0;
        foreach (XmlNode bitFieldNode in fieldNode.SelectNodes("BitField"))
        {
            var bitFieldName = bitFieldNode.Attributes["name"]?.InnerText;
            if (!Int32.TryParse(bitFieldNode.Attributes["size"]?.InnerText, out var size))
            {
                size = 1;
            }
            if (!Int32.TryParse(bitFieldNode.Attributes["offset"]?.InnerText, out var offset))
            {
                offset = bitOffset;
            }
            if (size > 0)
            {
                yield return new BitDef(bitFieldName, size, offset);
                bitOffset += size;
            }
        }
    }
}
