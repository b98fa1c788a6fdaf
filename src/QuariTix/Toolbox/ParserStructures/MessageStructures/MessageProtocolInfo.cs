/*
 * Records how a protocol marks its messages: whether type and channel identifiers exist, their
 * field names, and a map from byte keys to message types that GetTypeIdentifierValue searches in
 * reverse.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuariTix.Toolbox.ParserStructures.MessageStructures;

using BaseStructures.MessengerUtilities;
using PacketStructures.FieldBase;

public record MessageProtocolInfo
{
    public bool HasTypeIdentifier;
    public bool HasChannelIdentifier;
    private IDictionary<byte[], MessageType> _messageTypes;
    public string MessageIdentifierName;

    public string TypeIdentifierName;
    public string ChannelIdentifierName;

    public IDictionary<byte[], MessageType> MessageTypes
    {
        get => _messageTypes;
        set => _messageTypes = value;
    }

    public byte[] GetTypeIdentifierValue(MessageType type)
    {
        // Searches by value: gives a null key when no entry matches and throws if several keys map
        // to the type.
        var element = MessageTypes.SingleOrDefault(pair => pair.Value == type);

        return element.Key;
    }
}
