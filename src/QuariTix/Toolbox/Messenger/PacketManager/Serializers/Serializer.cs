/*
 * Turns a Message into the bytes of one packet by walking the sections of the protocol's packet
 * format, then hands the result to any queues registered for the message's name and to PacketSent
 * subscribers. BuildPacket works in three passes over a list holding one byte array per packet
 * structure. The first pass writes header, payload and trailer parts and leaves zero-filled
 * placeholders for length and checksum fields. The second pass fills the lengths, and the third
 * fills the checksums, so checksums are computed over finished lengths. Payload bytes come from
 * the protocol's PayloadParser, and queues are keyed by message name, plus one optional main raw
 * queue that takes every packet passed through SerializeMessage or
 * PushRawSendDataToExpectedQueues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.DataPacket;
using QuariTix.Toolbox.Extensions;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.Messenger.PacketManager.Protocols;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using QuariTix.Toolbox.PacketStructures.Sections;
using QuariTix.Toolbox.Utilities;

namespace QuariTix.Toolbox.Messenger.PacketManager.Serializers
{
    /// <summary>
    /// Keeps no packet state between calls: each BuildPacket starts from fresh lists, while the
    /// queue maps and the main queue persist until they are unregistered or cleared.
    /// </summary>
    public class Serializer
    {
        public delegate void PacketSentEventhandler(string name, byte[] msg);
        /// <summary>
        /// Raised by SerializeMessage after the queues have been fed, with the message name and the
        /// finished packet; BuildPacketBytes and PushRawSendDataToExpectedQueues do not raise it.
        /// </summary>
        public event PacketSentEventhandler PacketSent;

        private readonly Protocol Protocol;

        /// <summary>
        /// The format and the parser are read through Protocol on every access, so they follow
        /// whatever the protocol holds at the time of the call.
        /// </summary>
        private PacketFormat PacketFormat => Protocol.PacketFormat;
        private PayloadParser PayloadParser => Protocol.PayloadParser;
        private ProtocolConfig ProtocolConfig => Protocol.ProtocolConfig;

        /// <summary>
        /// Keyed by message name, so a message reaches a queue only if its Name matches exactly,
        /// and each name holds at most one queue of each kind.
        /// </summary>
        private Dictionary<string, RawDataQueue> registeredRawDataQueues = new ();
        private Dictionary<string, ParsedMessageQueue> registeredMessageQueues = new ();

        /// <summary>
        /// Optional catch-all raw queue that receives sent bytes whatever the message name.
        /// </summary>
        private RawDataQueue? MainRawDataQueue;

        public Serializer(Protocol protocol)
        {
            Protocol = protocol;
        }
        /// <summary>
        /// The parsed-message queue is fed before building, so it receives the Message even if
        /// BuildPacket then throws, while the raw queues and PacketSent only see bytes after a
        /// successful build.
        /// </summary>
        public byte[] SerializeMessage(Message message)
        {
            if (registeredMessageQueues.Count != 0)
            {
                pushMessageToExpectedQueues(message.Name, message);
            }

            byte[] sendPacket = BuildPacket(message);

            if (this.MainRawDataQueue != null)
            {
                this.pushRawDataToMainQueue(message.Name, DateTime.Now, sendPacket);
            }

            if (this.registeredRawDataQueues.Count > 0)
            {
                this.pushRawDataToExpectedQueues(message.Name, DateTime.Now, sendPacket);
            }
            PacketSent?.Invoke(message.Name, sendPacket);
            
            return sendPacket;
        }
        
        /// <summary>
        /// Builds the packet without touching any queue and without raising PacketSent.
        /// </summary>
        public byte[] BuildPacketBytes(Message message)
        {
            return BuildPacket(message);
        }

        /// <summary>
        /// Also returns, in packet order, the name, kind, offset and length of each non-empty part
        /// of the returned bytes.
        /// </summary>
        public byte[] BuildPacketBytes(Message message, out IReadOnlyList<PacketPart> parts)
        {
            var partList = new List<PacketPart>();
            byte[] packet = BuildPacket(message, partList);
            parts = partList;
            return packet;
        }

        /// <summary>
        /// Each packet structure adds exactly one entry to packetPartList, in format order, and the
        /// length and checksum passes below index that list by structure position. Adding or
        /// dropping an entry for any field would therefore shift every later index.
        /// </summary>
        private byte[] BuildPacket(Message message, List<PacketPart>? parts = null)
        {
            var packetPartList = new List<byte[]>(); // Use a byte array to track memory in real-time
            
            // Store the name/kind of each part so that callers can use indices
            // to report byte ranges. Only allocated when parts is requested.
            var partInfo = parts == null ? null : new List<(string, PacketPartKind)>();
            var afterPayload = false; // True once the payload has been added, so later fields belong to the trailer

            foreach (var section in PacketFormat.GetSections())
            {
                switch(section)
                {
                    case PacketPayloadSection payload:
                        // Values are matched to PayloadFields by position: the parser takes the
                        // element at each field's Index and falls back to the field's Default when
                        // it is missing or null, so the order of PayloadValueDictionary.Values has
                        // to follow the field indices.
                        packetPartList.Add(
                            PayloadParser.SerializePayload(
                                message.PayloadFields,
                                message.PayloadValueDictionary.Values));
                                    // serialize aggregated payload
                        partInfo?.Add(("Payload", PacketPartKind.Payload));
                        afterPayload = true;
                        continue;
                    
                    case PacketContainerSection contSection:

                        // Every field must match one of the branches below; otherwise the build
                        // stops with NotImplementedException.
                        foreach (var packetField in contSection.GetFields(false))
                        {
                            // Structure Handling
                            var validator = PacketFormat
                                ._packetValidators.SingleOrDefault(x => x.Name.Equals(packetField.Name));

                            // The lookup uses SingleOrDefault, so two validators sharing a field
                            // name throw InvalidOperationException here.
                            if (validator != null)
                            {
                                switch (validator)
                                {
                                    case PacketValidatorChecksum _:
                                        // Zero-filled placeholder of the field's size. The
                                        // checksum pass overwrites it in place once every other
                                        // part, lengths included, is known.
                                        packetPartList.Add(new byte[packetField.Size]);
                                        break;
                                    
                                    case PacketValidatorSync packetValidatorSync:
                                        // Sync values are constant, so their bytes are written
                                        // now, in the field's byte order.
                                        packetPartList.Add(
                                            packetValidatorSync.SyncValue.GetValue(0, packetField.IsBigEndian));
                                        break;
                                    
                                    default:
                                        throw new NotImplementedException();
                                }
                            }
                            // packetLength Handling
                            // Length field is just initialized here. Its value is computed after all other fields.
                            else if (PacketFormat._packetLengths.Any(x => x.Name.Equals(packetField.Name)))
                            {
                                packetPartList.Add(new byte[packetField.Size]);
                            }
                            // packetIdentifier Handling
                            else if (packetField.IsMessageIdentifier)
                            {
                                // The field's serializer writes the message identifier into a
                                // buffer sized to the field, so this part is always exactly Size
                                // bytes long.
                                var byteArray = new Span<byte>(new byte[packetField.Size]);
                                packetField.Serializer(byteArray, message.Identifier);
                                packetPartList.Add(byteArray.ToArray());
                            }
                            else if (packetField.IsTypeIdentifier)
                            {
                                if (message.TypeIdentifier == null)
                                {
                                    throw new ArgumentException(
                                        $"The current message does not have a type identifier value");
                                }

                                // Added as given rather than copied into a Size-byte buffer, so
                                // its actual length is what the length pass and the part offsets
                                // count.
                                packetPartList.Add(message.TypeIdentifier);
                            }
                            else if (packetField.IsChannelIdentifier)
                            {
                                if (message.OwnerChannel == null)
                                {
                                    throw new ArgumentException(
                                        $"The current message does not have a ownerChannel while packet format needs it");
                                }

                                var byteArray = new Span<byte>(new byte[packetField.Size]);
                                packetField.Serializer(byteArray, message.OwnerChannel.Identifier);
                                packetPartList.Add(byteArray.ToArray());
                            }
                            else
                            {
                                throw new NotImplementedException($"Unsupported packet field is found");
                            }

                            // Adds one entry per part, in the same order as packetPartList, which
                            // lets the parts loop below read partInfo[i]. Example: a sync field
                            // before the payload is Header, a checksum field is Checksum wherever
                            // it sits, and any other field after the payload is Trailer.
                            partInfo?.Add((
                                packetField.Name,
                                PacketFormat._packetValidators.Any(v => v is PacketValidatorChecksum && v.Name.Equals(packetField.Name)) ? PacketPartKind.Checksum :
                                afterPayload ? PacketPartKind.Trailer :
                                PacketPartKind.Header
                            ));
                        }
                        continue;
                }
            }

            /*
             * Process Length section that requires a map of every section.
             * This process can not be processed in the loop above.
             * It must be processed after finishing whole loop.
             */
            
            foreach (var length in this.PacketFormat._packetLengths) {
                // Entries with this reserved name are skipped and never written by this pass.
                if (length.Name == "__PACKETLENGTH__")
                    continue;

                // Only PacketLength entries are filled here; any other length entry keeps its zero
                // placeholder.
                if(length is PacketLength packetLength)
                {
                    if (packetLength.Start is StructureIndexReference &&
                        packetLength.End is StructureIndexReference)
                    {
                        var startRef = packetLength.Start as StructureIndexReference;
                        var endRef = packetLength.End as StructureIndexReference;

                        string startName = startRef.Reference.Name;
                        string endName = endRef.Reference.Name;

                        // Start and end names are resolved to indices into packetPartList; the two
                        // lookups pass different flags, and the sum below includes both ends.
                        int startIndex = this.PacketFormat.GetReferencedStructureIndex(startName, false);
                        int endIndex = this.PacketFormat.GetReferencedStructureIndex(endName, true);
                        
                        // Compute total length of fields in packetPartList among the range of startIndex and endIndex

                        var bytesTillEnd = 0;

                        // Counts the real byte lengths of the parts, not the declared sizes.
                        // Example: a 2-byte start part, a 10-byte payload and a 2-byte end part
                        // give bytesTillEnd = 14.
                        for (var i = startIndex; i < endIndex + 1; i++)
                        {
                            bytesTillEnd += packetPartList[i].Length;
                        }
                        
                        // The length field is found by its position among the structure keys, and
                        // a name that isn't there leaves its placeholder at zero.
                        // Convert.ChangeType then turns the int into the field's BaseType and
                        // throws OverflowException when the count does not fit, for example 300
                        // into a byte-sized field. LengthSerializer writes into the existing
                        // placeholder array, so no list entry is replaced.
                        int position = PacketFormat._packetStructureDict.Keys.IndexOf(length.Name);
                        if (position == -1)
                            continue;

                        // convert to UInt8, UInt16 or whatever type the length field was defined as
                        length.LengthSerializer(
                            packetPartList[position],
                            Convert.ChangeType(bytesTillEnd, length.BaseType));
                    } else
                    {
                        throw new ArgumentException($"Packet Length start/end index can not be an absolute value");
                    }
                }
            }
            
            // Runs after the length pass, so a checksum range that covers a length field hashes
            // its final value. Checksums are handled in validator order, so a checksum whose range
            // covers another checksum field sees that field filled only if it was processed first.
            foreach (var validator in this.PacketFormat._packetValidators)
            {
                if (validator is PacketValidatorChecksum packetValidatorChecksum)
                {
                    if (packetValidatorChecksum.Start is StructureIndexRelative &&
                        packetValidatorChecksum.End is StructureIndexRelative)
                    {
                        var validatorStartRef = packetValidatorChecksum.Start as StructureIndexRelative;
                        var validatorEndRef = packetValidatorChecksum.End as StructureIndexRelative;
                        
                        // _packetStructureDict maps a structure name to its position in
                        // packetPartList, and a name missing from it throws KeyNotFoundException.
                        var checksumIndex = PacketFormat._packetStructureDict[packetValidatorChecksum.Name];
                        var startIndex = PacketFormat._packetStructureDict[validatorStartRef.Structure.Name];
                        var endIndex = PacketFormat._packetStructureDict[validatorEndRef.Structure.Name];

                        // To serialize checksum, we take those bytes array first.
                        // And then, pass them to Algorithm.
                        
                        var checksumRange = packetPartList.GetRange(startIndex, endIndex - startIndex + 1);
                        // The range includes both ends (start 1 and end 3 take parts 1, 2 and 3)
                        // and is flattened into one buffer. If it includes the checksum field
                        // itself, that field still holds zeros when it is hashed.
                        var checksumData = new List<byte>();

                        foreach (var part in checksumRange)
                        {
                            checksumData.AddRange(part);
                        }
                        
                        var checksumSpan = (ReadOnlySpan<byte>)(checksumData.ToArray());
                        
                        var checksumHash = packetValidatorChecksum.Algorithm.Calculate(checksumSpan);
                        
                        // Writes the hash into the existing placeholder array, which is the same
                        // object that is combined into the packet below.
                        packetValidatorChecksum.ChecksumSerializer(
                            packetPartList[checksumIndex],
                            checksumHash);
                    }
                    else
                    {
                        throw new ArgumentException($"Packet Validator start/end index can not be an absolute value");
                    }
                }
            }

            if (parts != null)
            {
                // Offsets advance by every part's length, but zero-length parts produce no
                // PacketPart. Example: part lengths 2, 0 and 10 give parts at offsets 0 and 2.
                var offset = 0;
                for (var i = 0; i < packetPartList.Count; i++)
                {
                    var length = packetPartList[i].Length;
                    if (length > 0)
                    {
                        parts.Add(new PacketPart(partInfo![i].Item1, partInfo[i].Item2, offset, length));
                    }

                    offset += length;
                }
            }

            // Parts are joined in list order, so the byte layout follows the section and field
            // order of the format.
            return ByteUtils.CombineByteArrays(packetPartList);
        }
        
        /// <summary>
        /// Sends bytes that did not come from a Message into the same raw queues under the fixed
        /// name Raw_Message, so only a keyed raw queue registered under that name receives them; no
        /// message queue is fed and PacketSent is not raised.
        /// </summary>
        public void PushRawSendDataToExpectedQueues(byte[] bytes)
        {
            if (this.MainRawDataQueue != null)
            {
                this.pushRawDataToMainQueue("Raw_Message", DateTime.Now, bytes);
            }

            if (this.registeredRawDataQueues.Count > 0)
            {
                this.pushRawDataToExpectedQueues("Raw_Message", DateTime.Now, bytes);
            }
        }

        /// <summary>
        /// Entries are tagged as requests, with no parsed message and no deserializer error,
        /// because they record outgoing data.
        /// </summary>
        private void pushRawDataToExpectedQueues(string commandName, DateTime receivedAt, byte[] packetRaw)
        {
            if (registeredRawDataQueues.Keys.Contains(commandName))
            {
                registeredRawDataQueues[commandName].Enqueue(
                    commandName, 
                    receivedAt, 
                    CommandTypeEnum.Request, 
                    packetRaw, 
                    null,
                    DeserializerError.None);
            }
        }

        private void pushRawDataToMainQueue(string commandName, DateTime receivedAt, byte[] packetRaw)
        {
            if (this.MainRawDataQueue != null)
            {
                this.MainRawDataQueue.Enqueue(
                    commandName, 
                    receivedAt, 
                    CommandTypeEnum.Request, 
                    packetRaw, 
                    null,
                    DeserializerError.None);
            }
        }

        /// <summary>
        /// Returns false and keeps the existing queue when the name is already taken; to replace a
        /// queue, unregister it first.
        /// </summary>
        public bool registerRawDataQueue(string commandName, RawDataQueue rawQueue)
        {
            if (registeredRawDataQueues.Keys.Contains(commandName) == true)
            {
                return false;
            }

            registeredRawDataQueues.Add(commandName, rawQueue);

            return true;
        }

        public bool unRegisterRawDataQueue(string commandName)
        {
            if (registeredRawDataQueues.Keys.Contains(commandName) == false)
            {
                return false;
            }

            registeredRawDataQueues.Remove(commandName);

            return true;
        }

        private void pushMessageToExpectedQueues(string commandName, Message message)
        {
            if (registeredMessageQueues.Keys.Contains(commandName))
            {
                registeredMessageQueues[commandName].Enqueue(message);
            }
        }

        /// <summary>
        /// Follows the same first-registration-wins rule as registerRawDataQueue.
        /// </summary>
        public bool registerMessageQueue(string commandName, ParsedMessageQueue messageQueue)
        {
            if(registeredMessageQueues.Keys.Contains(commandName) == true)
            {
                return false;
            }
            
            registeredMessageQueues.Add(commandName, messageQueue);

            return true;
        }

        public bool unRegisterMessageQueue(string commandName)
        {
            if (registeredMessageQueues.Keys.Contains(commandName) == false)
            {
                return false;
            }

            registeredMessageQueues.Remove(commandName);

            return true;
        }

        /// <summary>
        /// Only one main queue can be set, and a second call returns false until
        /// UnRegisterMainRawDataQueue or ClearRegisteredQueues empties the slot.
        /// </summary>
        public bool RegisterMainRawDataQueue(RawDataQueue rawQueue)
        {
            if (this.MainRawDataQueue != null)
            {
                return false;
            }

            this.MainRawDataQueue = rawQueue;

            return true;
        }

        public bool UnRegisterMainRawDataQueue()
        {
            if (this.MainRawDataQueue == null)
            {
                return false;
            }

            this.MainRawDataQueue = null;

            return true;
        }

        /// <summary>
        /// Detaches every keyed queue and the main queue from this serializer; the dictionaries are
        /// cleared, but nothing is called on the queues themselves.
        /// </summary>
        public void ClearRegisteredQueues()
        {
            this.registeredRawDataQueues.Clear();
            this.registeredMessageQueues.Clear();
            this.MainRawDataQueue = null;
        }
    }
}
