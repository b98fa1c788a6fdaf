/*
 * Combines a packet format, a protocol config and a payload format into one object that builds
 * messages and sets up queues on its serializer and deserializer. The constructor configures the
 * packet format, creates the serializer and the payload parser, and fills a byte-array-keyed map
 * from serialized type identifiers to request and response types. It then registers the payload
 * messages and builds ProtocolInfo last, and each created message receives ProtocolInfo by ref.
 * InitDeserializer must run before RegisterParentChannel, the queue methods and
 * SetInvalidFrameTap, because those methods dereference the deserializer that it creates. Most
 * queue registrations are applied to the serializer and the deserializer as a pair, and the
 * serializer side is undone when the deserializer refuses.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using QuariTix.Toolbox.BaseStructures;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.DataPacket;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.Messenger.PacketManager.Devices;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.Messenger.PacketManager.Serializers;
using QuariTix.Toolbox.ParserStructures.MessageStructures;
using QuariTix.Toolbox.Random;

namespace QuariTix.Toolbox.Messenger.PacketManager.Protocols
{
    public class Protocol
    {
        #region Properties
        public String Name { get; }
        public PacketFormat PacketFormat { get; }

        public PacketParserRecipe PacketParserRecipe { get; }
        public PayloadFormat PayloadFormat { get; set; }
        public PayloadParser PayloadParser { get; set; }

        /// <summary>
        /// Copied from the config and passed to the packet format in the constructor.
        /// </summary>
        public int? MaxPacketLength;

        public ProtocolConfig ProtocolConfig { get; }
        public Serializer Serializer { get; }
        public Deserializer Deserializer { get; private set; }

        public ICommunicatingChannel ParentChannel { get; private set; }

        /// <summary>
        /// A field rather than a property, so CreateMessage can pass it by ref to Message.Create;
        /// it refers to the same MessageTypes dictionary instance.
        /// </summary>
        public MessageProtocolInfo ProtocolInfo;

        /// <summary>
        /// Keyed by serialized type-identifier bytes; the ByteArrayComparer makes lookups match by
        /// content, since arrays otherwise compare by reference.
        /// </summary>
        protected IDictionary<byte[], MessageType> MessageTypes { get; private set; }
        private class ByteArrayComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] x, byte[] y)
            {
                // Two nulls are equal and one null is not; otherwise the arrays are equal only if
                // they hold the same bytes in the same order.
                if (x == null || y == null)
                {
                    return x == y;
                }
                return x.SequenceEqual(y);
            }

            public int GetHashCode(byte[] obj)
            {
                // FNV-1a style: for each byte it XORs and then multiplies by the prime, and the
                // multiplication wraps on overflow in C#'s default unchecked context.
                int hash = unchecked((int)0x811C9DC5); // FNV offset basis
                foreach (byte b in obj)
                {
                    hash = (hash ^ b) * 0x01000193; // FNV prime
                }

                // Additional final mixing steps
                hash += hash << 13;
                hash ^= hash >> 7;
                hash += hash << 3;
                hash ^= hash >> 17;
                hash += hash << 5;
                // The result depends only on the values and order of the bytes, so arrays that
                // Equals accepts always get the same hash.
                return hash;
            }
        }
        #endregion
        public Protocol(string name, PacketFormat packetFormat, ProtocolConfig protocolConfig, PayloadFormat payloadFormat)
        {
            this.PacketFormat = packetFormat;
            ProtocolConfig = protocolConfig;
            PayloadFormat = payloadFormat;
            MaxPacketLength = protocolConfig.MaxPacketLength;
            // MaxPacketLength is assigned first, so the field and the packet format start with the
            // same limit.
            PacketFormat.SetMaxLength(MaxPacketLength);
            PacketFormat.IsBandwidthOptimized = protocolConfig.IsBandwidthOptimized;
            // The serializer receives this protocol before Name, PayloadParser,
            // PacketParserRecipe, MessageTypes and ProtocolInfo are assigned.
            Serializer = new Serializer(this);
            // A null or empty name is replaced by 12 random alphanumeric characters in upper case.
            Name = string.IsNullOrEmpty(name) ? RandomUtils.GenerateAlphanumericString(12).ToUpper() : name;
            PayloadParser = new PayloadParser(payloadFormat);
            PacketParserRecipe = PacketParserRecipeFactory.CreateRecipe(packetFormat);
            // The map must exist before SetMessageTypes runs, because that method starts by
            // clearing it.
            MessageTypes = new Dictionary<byte[], MessageType>(new ByteArrayComparer());
            SetMessageTypes();

            // Throws ProtocolException when the payload format has no message definitions, so such
            // a protocol cannot be constructed.
            RegisterMessages();

            // When a channel or type identifier is absent, its name is an empty string rather than
            // null.
            var channelIdName = ProtocolConfig.HasChannelIdentifier ? ProtocolConfig.ChannelIdentifier.Name : "";
            var typeIdName = ProtocolConfig.HasTypeIdentifier ? ProtocolConfig.TypeIdentifier.Name : "";

            // Built last, after SetMessageTypes, so it receives the filled MessageTypes map.
            ProtocolInfo = new MessageProtocolInfo()
            {
                HasChannelIdentifier = ProtocolConfig.HasChannelIdentifier,
                HasTypeIdentifier = ProtocolConfig.HasTypeIdentifier,
                MessageTypes = this.MessageTypes,
                MessageIdentifierName = ProtocolConfig.MessageIdentifier != null ? protocolConfig.MessageIdentifier.Name : "",
                TypeIdentifierName = typeIdName,
                ChannelIdentifierName = channelIdName,
            };
        }

        public void InitDeserializer(DataLink link, BlockingCollection<Message> messageBuffer)
        {
            // Replaces any earlier deserializer and registers messageBuffer with it as its message
            // output.
            Deserializer = new Deserializer(this, link);
            this.Deserializer.RegisterMessageOutput(messageBuffer);
        }


        public Message CreateMessage(string name, MessageType type, IEnumerable<KeyValuePair<string, object>> payload)
        {
            // Looks the definition up by name; an unknown name throws ArgumentException before any
            // message is built.
            var messageDef = PayloadParser.GetMessageByName(name);
            if (messageDef == null)
            {
                throw new ArgumentException($"There is no defined message having the name {name}");
            }
            // ParentChannel stays null until RegisterParentChannel runs, so messages created
            // earlier get no owner channel.
            return Message.Create(messageDef, type, payload, Enumerable.Empty<KeyValuePair<string, object>>(), ParentChannel, ref ProtocolInfo);
        }
        public Message CreateMessage(string name, MessageType type, IEnumerable<object> payload)
        {
            var messageDef = PayloadParser.GetMessageByName(name);
            if (messageDef == null)
            {
                throw new ArgumentException($"There is no defined message having the name {name}");
            }
            return Message.Create(messageDef, type, payload, Enumerable.Empty<KeyValuePair<string, object>>(), ParentChannel, ref ProtocolInfo);
        }
        public Message CreateMessage(string name, MessageType type)
        {
            // Uses the positional overload with no values, so the payload dictionary ends up
            // empty.
            return CreateMessage(name, type, Enumerable.Empty<object>());
        }

        public void RegisterMessages()
        {
            if (PayloadFormat.MessageDefs == null)
            {
                throw new ProtocolException("No payload section is defined for the protocol.");
            }

            PayloadFormat.RegisterMessages();
        }

        public void RegisterParentChannel(ICommunicatingChannel channel)
        {
            // Also forwards the channel to the deserializer, which requires InitDeserializer to
            // have run.
            ParentChannel = channel;
            this.Deserializer.RegisterParentChannel(ParentChannel);
        }

        public MessageType GetMessageType(byte[] identifier)
        {
            // An identifier that is not in the map yields default(MessageType) instead of an
            // exception.
            if (!MessageTypes.TryGetValue(identifier, out var type))
            {
                type = default;
            }
            return type;
        }
        /// <summary>
        /// Returns null when no entry maps to the type, as for MessageType.Regular; SetMessageTypes
        /// adds at most one entry per type, so SingleOrDefault finds no duplicate.
        /// </summary>
        public byte[]? GetTypeIdentifierValue(MessageType type) => MessageTypes.SingleOrDefault(pair => pair.Value == type).Key;


        public void SetMessageTypes()
        {
            MessageTypes.Clear();
            // Clearing first means repeated calls rebuild the map; without a type-identifier
            // section in the config, the map stays empty.
            if (ProtocolConfig == null || ProtocolConfig.TypeIdentifierXml == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(ProtocolConfig.TypeIdentifierXml.Request))
            {
                // The configured text is parsed by the type-identifier field and then serialized
                // into exactly Size bytes.
                var value = ProtocolConfig.TypeIdentifier.Parse(ProtocolConfig.TypeIdentifierXml.Request);
                var reqBytes = new byte[ProtocolConfig.TypeIdentifier.Size];
                ProtocolConfig.TypeIdentifier.Serialize(reqBytes.AsSpan(), value);
                MessageTypes.Add(reqBytes, MessageType.Request);
            }

            if (!string.IsNullOrEmpty(ProtocolConfig.TypeIdentifierXml.Response))
            {
                var value = ProtocolConfig.TypeIdentifier.Parse(ProtocolConfig.TypeIdentifierXml.Response);
                var respBytes = new byte[ProtocolConfig.TypeIdentifier.Size];
                ProtocolConfig.TypeIdentifier.Serialize(respBytes.AsSpan(), value);
                // If the response value serializes to the same bytes as the request value, Add
                // throws ArgumentException because the comparer treats them as one key.
                MessageTypes.Add(respBytes, MessageType.Response);
            }
        }

        /// <summary>
        /// Header length is the sum of the byte Size (Length elements of the type) over the packet
        /// fields. For example, a uint16 and a uint8[4] give 2 + 4 = 6, and the payload length is
        /// added to that. variableLength is passed on to the payload calculation.
        /// </summary>
        public int CalculateMessageLength(string messageName, MessageType type, int variableLength = 1)
        {
            // An unknown name throws ArgumentException that names the messageName parameter.
            var messageDef = PayloadParser.GetMessageByName(messageName);
            if (messageDef == null)
            {
                throw new ArgumentException("There is no message definition with given name.", nameof(messageName));
            }

            var headerLength = this.PacketFormat.GetFields().Sum(structure => structure.Size);

            // The message definition computes the payload part for the given type, including how
            // variableLength is counted.
            var payloadLength = messageDef.CalculatePayloadLength(type, variableLength);

            return headerLength + payloadLength;
        }

        public MessageDef? GetMessageByIdentifier(object identifier)
        {
            // The identifier leads to a tag, whose name then selects the definition; an unknown
            // identifier returns null.
            if (!PayloadFormat.MessageTagMap.TryGetValue(identifier, out var tag))
            {
                return null;
            }
            return PayloadParser.GetMessageByName(tag.Name);
        }

        public bool registerRawDataQueue(string commandName, RawDataQueue rawQueue)
        {
            if (!Serializer.registerRawDataQueue(commandName, rawQueue))
            {
                return false;
            }
            // Registration is all-or-nothing: if the deserializer refuses, the serializer's
            // registration is removed again.
            if (!Deserializer.registerRawDataQueue(commandName, rawQueue))
            {
                Serializer.unRegisterRawDataQueue(commandName);
                return false;
            }
            return true;
        }

        public bool unRegisterRawDataQueue(string commandName)
        {
            // The non-short-circuit & asks both sides to unregister even when the first fails, and
            // the result is true only if both succeed.
            return Serializer.unRegisterRawDataQueue(commandName)
                & Deserializer.unRegisterRawDataQueue(commandName);
        }

        public bool RegisterMainRawDataQueue(RawDataQueue rawQueue) 
        {
            if (!Serializer.RegisterMainRawDataQueue(rawQueue))
            {
                return false;
            }
            // Same pairing and rollback as registerRawDataQueue, applied to the main raw queue.
            if(!Deserializer.RegisterMainRawDataQueue(rawQueue))
            {
                Serializer.UnRegisterMainRawDataQueue();
                return false;
            }
            return true;
        }
        public bool UnregisterMainRawDataQueue() 
        {
            // Both sides are always asked to unregister, for the same reason as in
            // unRegisterRawDataQueue.
            return Serializer.UnRegisterMainRawDataQueue()
                & Deserializer.UnRegisterMainRawDataQueue();   
        }

        /// <summary>
        /// Null until InitDeserializer has run, because of the null-conditional access.
        /// </summary>
        public DeserializerStats? FrameStats { get => Deserializer?.Stats; }

        public void SetInvalidFrameTap(bool enabled)
        {
            // Unlike FrameStats, this dereferences the deserializer directly.
            Deserializer.SetInvalidFrameTap(enabled);
        }

        public bool registerMessageQueue(string commandName, ParsedMessageQueue messageQueue)
        {
            if (!Serializer.registerMessageQueue(commandName, messageQueue))
            {
                return false;
            }
            // If the deserializer refuses, the serializer's registration is undone, so neither
            // side keeps the queue.
            if (!Deserializer.registerMessageQueue(commandName, messageQueue))
            {
                Serializer.unRegisterMessageQueue(commandName);
                return false;
            }
            return true;
        }

        public bool unRegisterMessageQueue(string commandName)
         {
            // The & runs both unregistrations regardless of the first result.
            return Serializer.unRegisterMessageQueue(commandName)
                & Deserializer.unRegisterMessageQueue(commandName);
        }

        public bool registerListenPeriodicQueue(string commandName, ParsedMessageQueue messageQueue)
        {
            // Periodic listen queues go only to the deserializer, so there is nothing to roll
            // back.
            return Deserializer.registerListenPeriodicQueue(commandName, messageQueue);
        }
        public bool unRegisterListenPeriodicQueue(string commandName)
        {
            return Deserializer.unRegisterListenPeriodicQueue(commandName);
        }

        /// <summary>
        /// Returns the deserializer's main queue, so InitDeserializer must have run first.
        /// </summary>
        internal RawDataQueue GetMainRawDataQueue() => this.Deserializer.GetMainMessageQueue();
    }

    /// <summary>
    /// The only place in this code that throws it is RegisterMessages, when the payload format has
    /// no message definitions.
    /// </summary>
    public class ProtocolException : MessengerException, IUserFacingException
    {
        public ProtocolException() { }
        public ProtocolException(string message) : base(message) { }
        public ProtocolException(string message, Exception innerException) : base(message, innerException) { }
    }
}
