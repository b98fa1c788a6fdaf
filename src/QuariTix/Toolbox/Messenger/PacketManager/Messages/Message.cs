#nullable enable
using QuariTix.Toolbox.BaseStructures;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.Messenger.PacketManager.Devices;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.ParserStructures.MessageStructures;
using QuariTix.Toolbox.ParserStructures;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.Messenger.PacketManager.Serializers;
using QuariTix.Toolbox.PacketStructures.FieldBase;

namespace QuariTix.Toolbox.Messenger.PacketManager.Messages
{
    /// <summary>
    /// Class <c>Message</c> represents a message that is being sent to or received from a peripherial device
    /// </summary>
    public class Message : IDisposable
    {
        /// <summary>
        /// Drives which payload fields apply and, in Request, whether a request side exists.
        /// </summary>
        protected MessageDef Definition { get; }
        public IReadOnlyCollection<FieldBaseClass> PayloadFields { get; }

        public string Name { get; }
        public object Identifier { get; }
        public byte[] TypeIdentifier { get; }
        public MessageType Type { get; }

        public ICommunicatingChannel OwnerChannel { get; private set; }
        public ICommunicatingChannel Source { get; private set; }

        public MessageProtocolInfo ProtocolInfo;

        public Packet UnderlyingPacket;

        public IReadOnlyDictionary<string, object>? PayloadValueDictionary { get; }
        /// <summary>
        /// The identifiers and, for a received message, the values of the packet's own fields.
        /// </summary>
        public IReadOnlyDictionary<string, object> PacketValueDictionary { get; }
        public DateTime ReceivedAt { get; }

        #region Constructors
        /// <summary>
        /// Constructor targeted for the messengers for deserialization.
        /// </summary>
        /// <param name="definition">Definition of the messag that the constructor will serve as</param>
        /// <param name="type">Type of the message</param>
        private Message(MessageDef definition, MessageType type, IEnumerable<KeyValuePair<string, object>> packetData,
            ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef)
        {
            Definition = definition;
            Type = type;
            Name = definition.Name;
            PayloadFields = definition.GetFields(type).ToList();
            // Set at construction, including for outgoing messages; Response.RequestedAt measures
            // from this value.
            ReceivedAt = DateTime.Now;
            this.ProtocolInfo = protocolInfoRef;
            // With a type identifier, request and response share the message Identifier and are
            // told apart by the type bytes. Without one, each type definition carries its own
            // Identifier.
            if (ProtocolInfo.HasTypeIdentifier)
            {
                TypeIdentifier = ProtocolInfo.GetTypeIdentifierValue(type);
                Identifier = definition.Identifier;
            }
            else
            {
                MessageTypeDef typeDefintion = definition.GetTypeDefinition(type);
                TypeIdentifier = null;
                Identifier = typeDefintion.Identifier;
            }
            var keys = new Dictionary<string, object>
            {
                { ProtocolInfo.MessageIdentifierName, Identifier },
            };

            if (TypeIdentifier != null && ProtocolInfo.HasTypeIdentifier)
            {
                keys.Add(ProtocolInfo.TypeIdentifierName, TypeIdentifier);
            }

            // The values of a received packet's own fields join the identifiers.
            foreach (var pair in packetData)
            {
                keys[pair.Key] = pair.Value;
            }
            PacketValueDictionary = keys;

            OwnerChannel = ownerChannel;
        }
        /// <summary>
        /// Constructor targeted for the messengers with additional payload key-value map
        /// </summary>
        /// <param name="definition">Definition of the messag that the constructor will serve as</param>
        /// <param name="type">Type of the message</param>
        /// <param name="payload">Value of the payload in the key-value pair form</param>
        protected Message(MessageDef definition, MessageType type, IEnumerable<KeyValuePair<string, object>> payload, 
            IEnumerable<KeyValuePair<string, object>> packetData,
            ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef) :
            this(definition, type, packetData, ownerChannel, ref protocolInfoRef)
        {
            // ToDictionary throws on a duplicate or null key, so every payload name must be
            // unique.
            PayloadValueDictionary = payload.ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// Constructor targeted for the messengers with additional payload key-value map
        /// </summary>
        /// <param name="definition">Definition of the messag that the constructor will serve as</param>
        /// <param name="type">Type of the message</param>
        /// <param name="payload">Value of the payload in the key-value pair form</param>
        protected Message(MessageDef definition, MessageType type, IEnumerable<object> payload, IEnumerable<KeyValuePair<string, object>> packetData,
            ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef) :
            this(definition, type, packetData, ownerChannel, ref protocolInfoRef)
        {
            // Values are matched to PayloadFields by position; for example, fields [a, b] with
            // values [1, 2] give {a: 1, b: 2}. Extra values get a null name, which makes
            // ToDictionary throw. Fewer values leave later fields absent.
            PayloadValueDictionary = payload.Select((value, idx)
                => new KeyValuePair<string, object>(PayloadFields.ElementAtOrDefault(idx)?.Name, value))
                 .ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// Constructor function of message class
        /// </summary>
        /// <param name="definition">Definition of the message</param>
        /// <param name="payload">Values of each payload fields of the message instance.</param>
        public Message(MessageDef definition, IEnumerable<KeyValuePair<string, object>> payload, IEnumerable<KeyValuePair<string, object>> packetData,
            ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef) :
            this(definition, MessageType.Regular, payload, packetData, ownerChannel, ref protocolInfoRef)
        {

        }

        /// <summary>
        /// Constructor function of message class
        /// </summary>
        /// <param name="definition">Definition of the message</param>
        /// <param name="payload">Values of each payload fields of the message instance.</param>
        public Message(MessageDef definition, IEnumerable<object> payload, IEnumerable<KeyValuePair<string, object>> packetData,
            ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef) :
            this(definition, MessageType.Regular, payload, packetData, ownerChannel, ref protocolInfoRef)
        {

        }

        /// <summary>
        /// Constructor function of message class
        /// </summary>
        /// <param name="definition">Definition of the message</param>
        public Message(MessageDef definition, ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef) :
            this(definition, MessageType.Regular, Enumerable.Empty<KeyValuePair<string, object>>(), Enumerable.Empty<KeyValuePair<string, object>>(),
             ownerChannel, ref protocolInfoRef)
        {

        }

        /// <summary>
        /// A factory function for generating message instance
        /// </summary>
        /// <param name="definition">Definition of the message</param>
        /// <param name="type">Type of the message</param>
        /// <param name="payload">Values of each payload fields of the message instance.</param>
        public static Message Create(MessageDef definition, MessageType type, IEnumerable<KeyValuePair<string, object>> payload, IEnumerable<KeyValuePair<string, object>> packetData,
            ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef)
        {
            // Envelope definitions are rejected in the keyed overload.
            if (definition.IsEnvelope)
            {
                throw new NotImplementedException();
            }

            // The type picks the subclass, so the Request and Response constructors run their own
            // validation. Enum values outside these three throw ArgumentException.
            return type switch
            {
                MessageType.Regular => new Message(definition, payload, packetData, ownerChannel, ref protocolInfoRef),
                MessageType.Request => new Request(definition, payload, packetData, ownerChannel, ref protocolInfoRef),
                MessageType.Response => new Response(definition, payload, packetData, ownerChannel, ref protocolInfoRef),
                _ => throw new ArgumentException("Unexpected message type: " + type.ToString()),
            };
        }

        /// <summary>
        /// A factory function for generating message instance
        /// </summary>
        /// <param name="definition">Definition of the message</param>
        /// <param name="type">Type of the message</param>
        /// <param name="payload">Values of each payload fields of the message instance.</param>
        public static Message Create(MessageDef definition, MessageType type, IEnumerable<object> payload, IEnumerable<KeyValuePair<string, object>> packetData,
            ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef)
        {
            return type switch
            {
                MessageType.Regular => new Message(definition, payload, packetData, ownerChannel, ref protocolInfoRef),
                MessageType.Request => new Request(definition, payload, packetData, ownerChannel, ref protocolInfoRef),
                MessageType.Response => new Response(definition, payload, packetData, ownerChannel, ref protocolInfoRef),
                _ => throw new ArgumentException("Unexpected message type: " + type.ToString()),
            };
        }
        #endregion

        #region Disposal
        private bool disposedValue;
        /// <summary>
        /// Holds no resources. The flag only makes repeated calls harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
