using System;
using System.Collections.Generic;
using System.Linq;

using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.PacketStructures.FieldBase;
using QuariTix.Toolbox.PacketStructures.Fields;


namespace QuariTix.Toolbox.ParserStructures.MessageStructures
{
    public class MessageDef
    {
        public string Name { get; }
        public object Identifier { get; }

        /// <summary>
        /// Indicating whether this message definition is to be considered as the envelope of all messages.
        /// This means that it cannot have a payload, and that all messages will be accepted if they use this envelope.
        /// If another message definition is an envelope, an exception will be thrown in the pipeline.
        /// </summary>
        public bool IsEnvelope => attributes.HasFlag(MessageAttributes.Envelope);

        /// <summary>
        /// Whether the message definition has more than one identifier.
        /// If not, the message definition cannot have a response, and once a message of this type has been received,
        /// (happens request/response messaging without responses), callers will be notified of a new message through.
        /// 
        /// If this message definition is not registered as the envelope, then all messages received will be checked,
        /// and the entire message can be dropped if none of the message definitions are accepting.
        /// </summary>
        public bool IsAsymmetric => messageTypes.Values.Any(t => object.Equals(t.Identifier, Identifier) is false);

        /// <summary>
        /// These only show which message types have been registered.
        /// </summary>
        public bool HasResponse => messageTypes.ContainsKey(MessageType.Response);
        public bool HasRequest => messageTypes.ContainsKey(MessageType.Request);


        /// <summary>
        /// Holds at most one definition per MessageType. RegisterType enforces this.
        /// </summary>
        private Dictionary<MessageType, MessageTypeDef> messageTypes = new Dictionary<MessageType, MessageTypeDef>();

        /// <summary>
        /// Public fields defaulted from Globals, so each definition can override them.
        /// </summary>
        public int Timeout = Globals.MessageResponseTimeout;
        public int Retry = Globals.MessageRetryCount;

        private MessageAttributes attributes;


        public MessageDef(string name, object identifier)
        {
            Name = name;
            Identifier = identifier;
        }


        /// <summary>
        /// A second registration of the same type throws. A null identifier falls back to this
        /// message's Identifier, so IsAsymmetric is true only when a type was given a different
        /// one.
        /// </summary>
        public void RegisterType(object? identifier, MessageType messageType, IEnumerable<FieldBaseClass> structures)
        {
            if (messageTypes.ContainsKey(messageType))
            {
                throw new InvalidOperationException($"{messageType} is already defined for the message {Name}.");
            }
            else
            {
                messageTypes.Add(
                    messageType,
                    new MessageTypeDef(identifier ?? Identifier, messageType, structures));
            }
        }



        public MessageTypeDef GetTypeDefinition(MessageType type)
        {
            // Returns null for an unregistered type.
            return messageTypes.GetValueOrDefault(type);
        }


        public IEnumerable<MessageTypeDef> GetTypeDefinitions()
        {
            return messageTypes.Values;
        }

        public IEnumerable<FieldBaseClass> GetFields(MessageType messageType)
        {
            if (messageTypes.TryGetValue(messageType, out var messageTypeDef))
            {
                return messageTypeDef.GetStructures();
            }
            else
            {
                // Null, not empty, for an unregistered type. CalculatePayloadLength then throws
                // from ToList.
                return null;
            }
        }


        public bool HasVariableSizeField(MessageType messageType)
        {
            // The indexer throws KeyNotFoundException for an unregistered type, unlike
            // GetTypeDefinition.
            return messageTypes[messageType].IsVariableSize;
        }


        public int GetSize(MessageType messageType)
        {
            return messageTypes[messageType].Size;
        }


        public void SetAttribute(MessageAttributes attribute)
        {
            // Flags combine, so setting one leaves the others in place. ClearAttribute likewise
            // removes only the given flag.
            attributes |= attribute;
        }


        public void ClearAttribute(MessageAttributes attribute)
        {
            attributes &= ~attribute;
        }


        /// <summary>
        /// A field Length of -1 marks a variable count that takes variableLength. For example, Size
        /// 2 with Length 2 gives 4, and Size 1 with Length -1 and variableLength 5 gives 5, so the
        /// total is 9.
        /// </summary>
        public int CalculatePayloadLength(MessageType type, int variableLength = 1)
        {
            // List<T>.Capacity is always at least as large as its Count, and 'struct T[] array = new struct T[capacity]'
            // is always constant overhead operation. Calling ToArray will therefore always require at least two allocations,
            // making ToList the best choice.
            return GetFields(type).ToList().Sum(
                field =>
                {
                    // The total payload length is defined as Type1.Size * Type1.Length + Type2.Size * Type3.Length...
                    // For the FieldGroup special case, it is instead Group.Fields select Type.Size * length.Sum() for each length group,
                    // effectively meaning that Group.TotalLength = (Group1.L1 + Group1.L2 + ... + Group1.Ln) + (Group2.L1 + Group2.L2 + ... + Group2.Ln) + ...

                    static int calculateLength(FieldBaseClass structure, int variableCount) => structure.DataType.Size * (structure.Length == -1 ? variableCount : structure.Length);

                    // Inside a group, a -1 length counts as 1 and the group sum is multiplied:
                    // member sizes 1 and 2 with variableLength 3 give (1+2)*3 = 9.
                    return field switch
                    {
                        // Size the group, and the multiplier is distributed upon each item
                        FieldGroup grp => grp.Fields.Sum(f => calculateLength(f, 1)) * variableLength,
                        _ => calculateLength(field, variableLength)
                    };
                });
        }
    }
}
