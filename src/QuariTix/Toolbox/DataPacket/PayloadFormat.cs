/*
 * Builds lookup tables for a protocol's payload messages. Message definitions either come from a
 * payload definition parser or are passed in directly. RegisterMessages must run before the two
 * maps hold anything: it fills MessageDefMap by message name and MessageTagMap by identifier,
 * pointing each identifier back to its message name and type.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.ParserStructures.MessageStructures;

namespace QuariTix.Toolbox.DataPacket
{
    public class PayloadFormat
    {
        public class MessageTag
        {
            public string Name { get; }
            public MessageType Type { get; }

            public MessageTag(string name, MessageType type)
            {
                Name = name;
                Type = type;
            }
            public MessageTag(string name) : this(name, MessageType.Null) { }
        }
        public ByteOrder PayloadByteOrder;
        public IEnumerable<MessageDef> MessageDefs;
        /// <summary>
        /// Keys are message or type identifiers, so a repeated identifier makes Dictionary.Add
        /// throw in RegisterMessages.
        /// </summary>
        public IDictionary<object, MessageTag> MessageTagMap = new Dictionary<object, MessageTag>();
        public IDictionary<string, MessageDef> MessageDefMap = new Dictionary<string, MessageDef>();
        public PayloadFormat(DataPacket.PayloadDefinition.PayloadDefinitionParser payloadDefinitionParser, ProtocolConfig protocolConfig, ByteOrder payloadByteOrder)
        {
            PayloadByteOrder = payloadByteOrder;
            MessageDefs = payloadDefinitionParser.GetMessageDefinitions(PayloadByteOrder, protocolConfig);
        }

        public PayloadFormat(IEnumerable<MessageDef> messageDefs, ProtocolConfig protocolConfig, ByteOrder modulesOrder)
        {
            PayloadByteOrder = modulesOrder;
            MessageDefs = messageDefs;
        }

        /// <summary>
        /// A repeated message name throws XmlException and a repeated identifier throws from
        /// Dictionary.Add. Either one leaves the maps holding the messages added before it, and a
        /// second call with the same non-empty definitions fails on the first name already present.
        /// </summary>
        public void RegisterMessages()
        {
            if (MessageDefs is null)
                throw new Exception($"No payload section is defined for the protocol.");
            foreach (var messageDef in MessageDefs)
            {
                if (!MessageDefMap.TryAdd(messageDef.Name, messageDef))
                    throw new System.Xml.XmlException($"Message with name {messageDef.Name} already been defined.");

                if (!messageDef.IsAsymmetric)
                {
                    // A symmetric message registers one tag under its own identifier, with
                    // MessageType.Null.
                    MessageTagMap.Add(messageDef.Identifier, new MessageTag(messageDef.Name));
                }
                else
                {
                    // An asymmetric message registers one tag per type definition, each under that
                    // type's identifier with its TypeId.
                    var typeDefs = messageDef.GetTypeDefinitions();
                    foreach (var typeDef in typeDefs)
                    {
                        MessageTagMap.Add(typeDef.Identifier, new MessageTag(messageDef.Name, typeDef.TypeId));
                    }
                }
            }
        }
    }
}
