using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.DataPacket;
using QuariTix.Toolbox.Extensions;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.PacketStructures;
using QuariTix.Toolbox.PacketStructures.FieldBase;
using QuariTix.Toolbox.PacketStructures.Fields;
using QuariTix.Toolbox.PacketStructures.Sections;
using QuariTix.Toolbox.ParserStructures.MessageStructures;

namespace QuariTix.Toolbox.Messenger.PacketManager
{
    /// <summary>
    /// Maps between named or indexed field values and payload bytes, using the message definitions
    /// of the PayloadFormat given at construction.
    /// </summary>
    public class PayloadParser
    {
        private PayloadFormat PayloadFormat;

        public PayloadParser(PayloadFormat payloadFormat)
        {
            PayloadFormat = payloadFormat;
        }

        /// <summary>
        /// A null dictionary counts as empty, so every field takes its Default. Only a missing key
        /// falls back to Default; a key present with a null value passes null on to the field
        /// serializer.
        /// </summary>
        public byte[] SerializePayload(IEnumerable<FieldBaseClass> structures, IDictionary<string, object?> payload)
        {
            if (payload == null)
            {
                payload = new Dictionary<string, object?>();
            }

            var payloadTuples = structures.Select(structure =>
            {
                if (!payload.TryGetValue(structure.Name, out var value))
                {
                    value = structure.Default;
                }

                return new Tuple<FieldBaseClass, object>(structure, value);
            });

            return SerializePayloadImplementation(payloadTuples);
        }
        
        /// <summary>
        /// Values are matched to fields by field.Index, not by their position in fieldList. A null
        /// value, or an index past the end of payload, gives field.Default. Example: with three
        /// values, a field of Index 5 gets its Default.
        /// </summary>
        public byte[] SerializePayload(IEnumerable<FieldBaseClass> fieldList, IEnumerable<object?> payload)
        {
            payload ??= Enumerable.Empty<object?>();

            var payloadTuples = fieldList.Select(field =>
                new Tuple<FieldBaseClass, object>(
                    field, payload.ElementAtOrDefault(field.Index) ?? field.Default));

            return SerializePayloadImplementation(payloadTuples);
        }

        /// <summary>
        /// The output is the field bytes joined in the order of payloadTuples, so that order sets
        /// the byte layout. The sequence is enumerated twice, once by Count() and once by the loop.
        /// Fields of any type not matched below add no bytes.
        /// </summary>
        protected byte[] SerializePayloadImplementation(IEnumerable<Tuple<FieldBaseClass, object>> payloadTuples)
        {
            var bytes = new List<byte[]>(payloadTuples.Count());

            foreach (var (field, value) in payloadTuples)
            {
                switch (field)
                {
                    case SingleField singleField:
                        bytes.Add(singleField.Serialize(value).ToArray());
                        break;
                    case ArrayField arrayField:
                        bytes.Add(arrayField.Serialize(value).ToArray());
                        break;
                    case FieldGroup group:
                        // Row field of sensor array, value must be an array of series data set.
                        // For example:
                        //	(timestamp,m_normalized,b_normalized)[0]:1.606375003351247E9,0.0,
                        //	(timestamp,m_normalized,b_normalized)[1]:1.6063750033588045E9,5.416615515839956E-12,
                        //	(timestamp,m_normalized,b_normalized)[2]:1.6063750033646189E9,0.0
                        //  Value of this group is:
                        //  | { timestamp: 1.6063750033587815E9, m_normalized: 0, b_normalized: 0 },
                        //  | { timestamp: 1.6063750033646189E9, m_normalized: 0, b_normalized: 0 }
                        
                        if (value is not object[] rows)
                        {
                            throw new System.InvalidOperationException("Invalid data given for a FieldGroup. This must be a collection");
                        }
                        
                        var rowCount = rows.Length;
                        // Sized for whole rows: a group.Size of 24 and 3 rows give 72 bytes. Each
                        // row must serialize to exactly group.Size bytes for the copies to fit.
                        // Rows are cast to object[], so a row of another type throws
                        // InvalidCastException.
                        var rowBuffer = new byte[(int)group.Size * rowCount];
                        var rowSliceIndex = 0;

                        foreach (object[] row in rows)
                        {
                            // Each row is an array of values read by field index,
                            // so the order of values should be respected.
                            // If users use packet structure designer to create their data schema,
                            // the order is respected. But note this if users provide invalid schema.
                            // If your intension is the order of sequence space is different 
                            // from row structure in packet format file,
                            // you can create a new class that is derived from PayloadParser
                            // to implement SerializePayloadImplementation more flexible way.
                            
                            // The group reads the row by its fields' Index, so every row needs
                            // more elements than the highest index in the group.
                            var dataBytes = group.Serialize(row);
                            System.Buffer.BlockCopy(
                                dataBytes.ToArray(),
                                0,
                                rowBuffer,
                                rowSliceIndex,
                                dataBytes.Length);
                            rowSliceIndex += dataBytes.Length;
                        }

                        bytes.Add(rowBuffer);
                        
                        break;
                }
            }

            return bytes.Combine();
        }
        
        /// <summary>
        /// An unknown message name throws ArgumentException instead of producing an empty payload.
        /// </summary>
        public byte[] SerializePayload(string messageName, MessageType messageType, IEnumerable<object?> payload)
        {
            var messageDef = GetMessageByName(messageName);

            if (messageDef == null)
            {
                throw new ArgumentException($"Message {messageName} is not defined for this Protocol.");
            }

            return SerializePayload(messageDef, messageType, payload);
        }

        /// <summary>
        /// A null field list means the message has no fields for this type, and that is reported as
        /// ArgumentException.
        /// </summary>
        public byte[] SerializePayload(MessageDef messageDef, MessageType type, IEnumerable<object?> payload)
        {
            IEnumerable<FieldBaseClass>? fieldList = messageDef.GetFields(type);

            if (fieldList == null)
            {
                throw new ArgumentException($"Type {type} is not defined for the message {messageDef.Name}");
            }
            
            return SerializePayload(fieldList, payload);
        }

        /// <summary>
        /// Use messageDef with MessageType to find the fields and then delegate their deserialization.
        /// Subclass can overwrite this method without affecting the rest of the flow.
        /// </summary>
        public virtual IEnumerable<KeyValuePair<string, object?>> DeserializePayload(
            MessageDef messageDef,
            MessageType type,
            byte[] payloadRaw)
        {
            // This is an iterator, so nothing here runs until the result is enumerated. The
            // null-type check, each field's decoding and the final length check all happen during
            // enumeration. A caller that stops early never sees the length-mismatch exception.
            var structures = messageDef.GetFields(type);

            if (structures == null)
            {
                throw new ArgumentException($"Type {type} is not defined for the message {messageDef.Name}");
            }
            
            // Read position into payloadRaw. Every case must advance it by exactly the bytes it
            // consumed, because the final check compares it with payloadRaw.Length.
            int payloadOffset = 0;
            
            foreach (FieldBaseClass structure in structures)
            {
                switch (structure)
                {
                    case SingleField field:
                        
                        // Arrays must be declared as ArrayField. A SingleField with a Length other
                        // than 1 throws here instead of reading a slice of a different size.
                        if (field.Length != 1)                        
                        {
                            throw new Exception("Single field can not contains array type field.");
                        }
                        
                        byte[] payloadSingleValue = payloadRaw.GetSlice(payloadOffset, (int)field.Size);                       
                        
                        yield return new KeyValuePair<string, object?>
                        (
                            field.Name, 
                            new FieldDataRecord
                            (
                                FieldType.SingleField,
                                field.Deserialize(payloadSingleValue)
                            )                   
                        );

                        payloadOffset += (int)field.Size;
                        break;
                    
                    case ArrayField arrayField:
                        
                        int sizeField;

                        // When array length is a negative number, means the data length is undetermined in format definition.
                        // So it means this array field is a payload type field. 
                        // Since there are other fields before this, so we need calculate the payload length by minus those length.
                        // (This only be safe if this type of field are defined the last field of message format definition.)
                        // So we find the contiguous data after those determined length. 

                        if (arrayField.Length == -1)
                        {
                            // Every other field in the message counts as Size × Length toward the
                            // fixed part. Example: a 20-byte payload whose other fields total 6
                            // bytes leaves 14 bytes for this array.
                            int sizeDefinedField = structures.Where(s => s != arrayField).Sum(s =>
                            {
                                return (int)s.Size * s.Length;
                            });

                            sizeField = payloadRaw.Length - sizeDefinedField;
                        }
                        else
                        {
                            sizeField = (int)arrayField.Size * arrayField.Length;
                        }

                        byte[] payloadArrayValue = payloadRaw.GetSlice(payloadOffset, sizeField);            
                        
                        yield return new KeyValuePair<string, object?>
                        (
                            arrayField.Name, 
                            new FieldDataRecord
                            (
                                FieldType.ArrayField,
                                arrayField.Deserialize(payloadArrayValue)
                            )                   
                        );

                        payloadOffset += sizeField;
                        break;
                    
                    case FieldGroup fieldGroup:
                        
                        // A group of fields are a sequence of single fields, it means a payload contains a set of single fields repeatedly.
                        // Currently, we only implement the mode when you know the payload length in advance, 
                        // which means there are other fields are defined before this group. This is because only in this way,
                        // we can calculate the expected data must contains how many repetition of this field group.
                        // Therefore, we don't need a tag field in the group to specify the length of the group.

                        var groupSize = fieldGroup.Size;
                        // The row count uses integer division of the remaining bytes. Example: 50
                        // bytes left with a group Size of 12 gives 4 rows, and the 2 bytes left
                        // over make the final length check throw.
                        sizeField = (payloadRaw.Length - payloadOffset) / (int)groupSize;
                        object[] recordValue = new object[sizeField];

                        for (int iRow = 0; iRow < sizeField; iRow++)
                        {
                            // Row n starts at n × groupSize, the Size × Length of the group's
                            // fields added up. Rows come back as dictionaries keyed by field name,
                            // while serialization expects each row as an object[] indexed by
                            // field.Index.
                            recordValue[iRow] = fieldGroup.Deserialize(payloadRaw.AsSpan(payloadOffset + iRow * (int)groupSize, (int)groupSize));
                        }

                        yield return new KeyValuePair<string, object?>
                        (
                            fieldGroup.Name, 
                            new FieldDataRecord
                            (
                                FieldType.FieldGroup,
                                recordValue
                            )                   
                        );

                        payloadOffset += sizeField * (int)groupSize;
                        
                        break;
                }
            }

            // Any byte the definition did not consume ends in this exception, including the
            // remainder of a FieldGroup division.
            if (payloadOffset != payloadRaw.Length)
            {
                throw new Exception("Payload Data Amount Does Not Match The Message Definition.");
            }
        }
        
        /// <summary>
        /// If a message definition is found, delegate it to the overload that takes a MessageDef.
        /// </summary>
        public virtual IEnumerable<KeyValuePair<string, object?>> DeserializePayload(
            string messageName,
            MessageType type,
            byte[] payloadRaw)
        {
            var messageDef = GetMessageByName(messageName);

            if (messageDef == null)
            {
                throw new ArgumentException($"Message {messageName} is not defined for this Protocol.");
            }

            return DeserializePayload(messageDef, type, payloadRaw);
        }

        /// <summary>
        /// Returns null for an unknown name. The overloads taking a name turn that null into
        /// ArgumentException.
        /// </summary>
        public MessageDef? GetMessageByName(string messageName)
        {
            if (PayloadFormat.MessageDefMap.TryGetValue(messageName, out var messageDef))
            {
                return messageDef;
            }

            return null;
        }
        
        public PayloadFormat.MessageTag? GetMessageTag(object? identifier)
        {
            // A null identifier works only when the format has exactly one message tag. Single()
            // throws InvalidOperationException when there are none or several.
            if (identifier == null)
            {
                return PayloadFormat.MessageTagMap.Values.Single();
            }
            
            // PayloadFormat.MessageTagMap returns dictionary of pair (object, MessageTag) 
            
            if (PayloadFormat.MessageTagMap.TryGetValue(identifier, out var messageTag))
            {
                return messageTag;
            }

            // An identifier with no entry gives null rather than an exception.
            return null;    

        }
    }
}
