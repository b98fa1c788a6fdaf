/*
 * Keeps the protocol-wide settings: which packet fields act as message, type and channel
 * identifiers, the matching XML identifier definitions, a maximum packet length and a bandwidth
 * option. The three setters keep attribute marks in step with the properties. Each clears the
 * identifier attribute from the field being replaced and sets it on the new one, so a field
 * replaced through a setter loses its mark.
 */
using System.Xml.XPath;
using QuariTix.Toolbox.ParserStructures.MessageStructures;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.Utilities;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketValidators;

namespace QuariTix.Toolbox.DataPacket;

/// <summary>
/// Protocol configuration, defined using specific definition parser (default XML).
/// </summary>
public class ProtocolConfig
{
    public PacketField MessageIdentifier { get; set; }
    public PacketField TypeIdentifier { get; set; }
    public PacketField ChannelIdentifier { get; set; }

    public MessageIdentifier MessageIdentifierXml { get; set; }
    public TypeIdentifier TypeIdentifierXml { get; set; }
    public ChannelIdentifier ChannelIdentifierXml { get; set; }
    /// <summary>
    /// These flags follow the PacketField properties only, not the XML identifier properties.
    /// </summary>
    public bool HasTypeIdentifier => TypeIdentifier is not null;
    public bool HasChannelIdentifier => ChannelIdentifier is not null;
    public bool HasMessageIdentifier => MessageIdentifier is not null;

    /// <summary>
    /// Maximum packet length (ethernet frame)
    /// </summary>
    /// <value>Maximum ethernet frame size in bytes.</value>
    public int? MaxPacketLength { get; set; }

    public bool IsBandwidthOptimized { get; set; }

    public ProtocolConfig()
    { }

    /// <summary>
    /// Example: setting field B while A is the type identifier clears TypeIdentifier from A, then
    /// marks B.
    /// </summary>
    public void SetTypeIdentifier(PacketField identifierField)
    {
        if (TypeIdentifier != null)
        {
            TypeIdentifier.ClearAttribute(StructureAttributes.TypeIdentifier);
        }
        TypeIdentifier = identifierField;
        TypeIdentifier.SetAttribute(StructureAttributes.TypeIdentifier);
    }

    /// <summary>
    /// Same replace-then-mark order as SetTypeIdentifier, for the message identifier attribute.
    /// </summary>
    public void SetMessageIdentifier(PacketField messageIdentifierField)
    {
        if (MessageIdentifier != null)
        {
            MessageIdentifier.ClearAttribute(StructureAttributes.MessageIdentifier);
        }
        MessageIdentifier = messageIdentifierField;
        MessageIdentifier.SetAttribute(StructureAttributes.MessageIdentifier);
    }

    /// <summary>
    /// A null argument is ignored and the current channel field stays. The chosen field also never
    /// keeps the Validator attribute.
    /// </summary>
    public void SetChannelIdentifier(PacketField channelIdentifierField)
    {
        if (channelIdentifierField != null)
        {
            if (ChannelIdentifier != null)
            {
                ChannelIdentifier.ClearAttribute(StructureAttributes.ChannelIdentifier);
            }
            ChannelIdentifier = channelIdentifierField;
            ChannelIdentifier.SetAttribute(StructureAttributes.ChannelIdentifier);
            ChannelIdentifier.ClearAttribute(StructureAttributes.Validator);
        }
    }
}
