/*
 * Reads a protocol configuration XML document whose root is Protocol, carrying a name attribute
 * and a Configuration element that holds the settings. The document is loaded once at construction
 * and the Configuration node is kept. Each getter reads one setting from that node, treating a
 * missing node, empty text or the word undefined in any letter case as not set.
 * CreateProtocolConfig gathers these settings and then binds each declared identifier to the
 * packet field of the same name in the given PacketFormat.
 */
using System;
using System.IO;
using System.Xml;
using QuariTix.Toolbox.BaseStructures;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.ParserStructures.MessageStructures;

namespace QuariTix.Toolbox.DataPacket.ProtocolDefinition;

public sealed class ProtocolConfigParserXml : ProtocolConfigDefinitionParser
{
    private XmlReader xmlReader;
    private XmlDocument xmlDocument;
    private XmlNode nodeProtocolConfig;
    private XmlNode nodePacketFormat;
    private XmlNode nodeMessageDefs;

    public ProtocolConfigParserXml(string filePath) : base(filePath)
    {
        Initialize();
    }
    
    public ProtocolConfigParserXml(Stream stream) : base(stream)
    {
        Initialize();
    }
    
    private void Initialize(){
        var xmlsettings = new XmlReaderSettings
        {
            IgnoreComments = true,
            Async = false
        };
        
        xmlReader = XmlReader.Create(FileStream, xmlsettings);
        xmlDocument = new XmlDocument();
        // On a load failure the parser disposes itself and rethrows the original exception.
        try { xmlDocument.Load(xmlReader); }
        catch { Dispose(); throw; }

        //Collect key nodes
        nodeProtocolConfig = xmlDocument.DocumentElement.SelectSingleNode("/Protocol/Configuration");
    }

    /// <summary>
    /// Returns null when the root is not Protocol or has no name attribute.
    /// </summary>
    protected override string GetProtocolName()
    {
        return xmlDocument.SelectSingleNode("/Protocol")?.Attributes["name"]?.InnerText;
    }

    protected override MessageIdentifier GetMessageIdentifier()
    {
        XmlNode messageIdentifierNode = nodeProtocolConfig.SelectSingleNode("MessageIdentifier");
        if (messageIdentifierNode == null)
            return null;
        string identifier = messageIdentifierNode.InnerText;
        if (string.IsNullOrEmpty(identifier) || identifier.Equals("undefined", StringComparison.OrdinalIgnoreCase))
            return null;
        return new MessageIdentifier(identifier);
    }

    /// <summary>
    /// A type identifier needs all three elements. The request and response value elements must
    /// both be present, and TypeIdentifier must name a field that is neither empty nor undefined;
    /// otherwise no type identifier is configured.
    /// </summary>
    protected override TypeIdentifier GetTypeIdentifier()
    {
        XmlNode requestTypeNode = nodeProtocolConfig.SelectSingleNode("TypeIdentifierRequestValue");
        XmlNode responseTypeNode = nodeProtocolConfig.SelectSingleNode("TypeIdentifierResponseValue");
        if (requestTypeNode == null || responseTypeNode == null)
            return null;
        var declaredField = nodeProtocolConfig.SelectSingleNode("TypeIdentifier")?.InnerText;
        if (declaredField == null || string.IsNullOrEmpty(declaredField) ||
            declaredField.Equals("undefined", StringComparison.OrdinalIgnoreCase))
            return null;
        return new TypeIdentifier(declaredField,
            requestTypeNode.InnerText, 
            responseTypeNode.InnerText);
    }

    protected override ChannelIdentifier GetChannelIdentifier()
    {
        XmlNode channelIdentifierNode = nodeProtocolConfig.SelectSingleNode("ChannelIdentifier");
        if (channelIdentifierNode == null)
            return null;
        string channelName = channelIdentifierNode?.InnerText;

        if (string.IsNullOrEmpty(channelName) || channelName.Equals("undefined", 
                StringComparison.OrdinalIgnoreCase))
            return null;
        
        return new ChannelIdentifier(channelName);
    }

    /// <summary>
    /// Case-sensitive: only a lower-case .xml extension is accepted.
    /// </summary>
    protected override bool CanParse(FileInfo fileInfo)
    {
        return fileInfo.Extension == ".xml";
    }

    /// <summary>
    /// Settings are read first. Then each identifier that was set is resolved by name in the
    /// PacketFormat, and a name with no matching field throws ProtocolConfigValidationException.
    /// Exceptions implementing IUserFacingException propagate unchanged; any other is wrapped with
    /// the generic message.
    /// </summary>
    public override ProtocolConfig CreateProtocolConfig(PacketFormat format)
    {
        try
        {
            ProtocolConfig protocolConfig = new ProtocolConfig()
            {
                MessageIdentifierXml = GetMessageIdentifier(),
                TypeIdentifierXml = GetTypeIdentifier(),
                ChannelIdentifierXml = GetChannelIdentifier(),
                MaxPacketLength = GetMaxLength(),
                IsBandwidthOptimized = false
            };

            if (protocolConfig.MessageIdentifierXml != null)
            {
                PacketField messageIdentifier =
                    format.GetField(protocolConfig.MessageIdentifierXml.Field) ??
                    throw new ProtocolConfigValidationException(
                        $"There is no defined structure with name '{protocolConfig.MessageIdentifierXml.Field}'.");
                protocolConfig.SetMessageIdentifier(messageIdentifier);
            }

            if (protocolConfig.TypeIdentifierXml != null)
            {
                PacketField typeIdentifier = 
                    format.GetField(protocolConfig.TypeIdentifierXml.Field) ??
                    throw new ProtocolConfigValidationException(
                        $"There is no defined structure with name '{protocolConfig.TypeIdentifierXml.Field}'.");
                protocolConfig.SetTypeIdentifier(typeIdentifier);
            }

            if (protocolConfig.ChannelIdentifierXml != null)
            {
                PacketField channelIdentifier = 
                    format.GetField(protocolConfig.ChannelIdentifierXml.Field) ??
                    throw new ProtocolConfigValidationException(
                        $"There is no defined structure with name '{protocolConfig.ChannelIdentifierXml.Field}'.");
                protocolConfig.SetChannelIdentifier(channelIdentifier);
            }

            return protocolConfig;
        }
        catch (Exception ex) when (ex is not IUserFacingException)
        {
            throw new ProtocolConfigDefinitionParserException(
                "The protocol configuration file could not be parsed.", ex);
        }
    }

    /// <summary>
    /// Returns null when the element is missing, empty or not a valid int. For example, "512" gives
    /// 512, while "abc", or "3000000000" which overflows, gives null.
    /// </summary>
    private int? GetMaxLength()
    {
        XmlNode maxLengthNode = nodeProtocolConfig.SelectSingleNode("MaxLength");
        if (maxLengthNode == null) return null;
        string maxLengthStr = maxLengthNode.InnerText;
        if (string.IsNullOrEmpty(maxLengthStr)) return null;
        try
        {
            return int.Parse(maxLengthStr);
        }
        catch (Exception)
        {
            return null;
        }
    }
    

    protected override void CompleteReading()
    {
        xmlReader.Close();
    }

    /// <summary>
    /// Reports every loaded document as valid.
    /// </summary>
    protected override bool VerifyDefinitionFile()
    {
        return true;
    }
}
