using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using QuariTix.Toolbox.Messenger.PacketManager.Devices;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.DataPacket;
using static QuariTix.Toolbox.DataPacket.PayloadFormat;
using QuariTix.Toolbox.Messenger.PacketManager.Protocols;
using QuariTix.Toolbox.ParserStructures;
using QuariTix.Toolbox.ParserStructures.MessageStructures;

namespace QuariTix.Toolbox.Messenger.PacketManager.Deserializers
{
    /// <summary>
    /// Turns packets from its PacketParser into Messages for one parent channel. Each accepted
    /// message is fanned out to the listen-periodic queue, then every registered output, then the
    /// expecting queue for its name.
    /// </summary>
    public class Deserializer
    {
        /// <summary>
        /// Gets the queue which stores the produced messages of the Deserializer
        /// </summary>
        public BlockingCollection<Message> ProduceQueue { get; private set; }
        /// <summary>
        /// Gets the protocol of the Deserializer
        /// </summary>
        private Protocol Protocol;
        /// <summary>
        /// Gets the ProtocolConfiguration of the Deserializer
        /// </summary>
        private ProtocolConfig protocolConfig => Protocol.ProtocolConfig;
        /// <summary>
        /// GEts the PacketParser 
        /// </summary>
        private PacketParser PacketParser;
        /// <summary>
        /// Cached channel key used for receive gap logging
        /// </summary>
        private string? _rxLogChannelKey;
        /// <summary>
        /// Gets the PacketParserRecipe of the Deserializer
        /// </summary>
        private PacketParserRecipe packetParserRecipe
        {
            get => Protocol.PacketParserRecipe;
        }
        /// <summary>
        /// Gets the PayloadParser of the Deserializer
        /// </summary>
        private PayloadParser payloadParser
        {
            get => Protocol.PayloadParser;
        }
        /// <summary>
        /// Registered parent channel
        /// </summary>
        public ICommunicatingChannel? parentChannel { get; private set; }
        /// <summary>
        /// Each message, which is parsed will be passed to the specified destination
        /// </summary>
        private volatile BlockingCollection<Message>[] messageOutput
            = Array.Empty<BlockingCollection<Message>>();
        /// <summary>
        /// One queue per message name. A second registration for the same name fails instead of
        /// replacing the first.
        /// </summary>
        private readonly ConcurrentDictionary<string, ParsedMessageQueue> registeredMessageQueues
            = new ConcurrentDictionary<string, ParsedMessageQueue>();

        private readonly ConcurrentDictionary<string, ParsedMessageQueue> ListenPeriodicMessageQueues
            = new ConcurrentDictionary<string, ParsedMessageQueue>();

        /// <summary>
        /// Lock guarding the registration of message outputs
        /// </summary>
        private readonly object _messageOutputLock = new();

        public Deserializer(Protocol protocol, DataLink link)
        {
            this.Protocol = protocol;
            PacketParser = new PacketParser(
                packetParserRecipe, protocolConfig, payloadParser, link,
                PacketHandler);
        }
        /// <summary>
        /// Every branch returns an already completed task, and all work, including blocking output
        /// adds, happens before returning.
        /// </summary>
        public Task PacketHandler(Packet packet)
        {
            if (Protocol != null && packet != null)
            {

                // Frames carrying another channel's identifier are counted as ForeignChannel and
                // handed back to the parser. RegisterParentChannel must have run first, otherwise
                // parentChannel! dereferences null.
                if (protocolConfig.HasChannelIdentifier)
                {
                    var val = packet.GetFieldValue(protocolConfig.ChannelIdentifier);
                    if (!parentChannel!.Identifier.Equals(val))
                    {
                        PacketParser.Stats.CountRejected(DeserializerError.Foreign);
                        PacketParser.PushForeignFrame(packet);
                        return Task.CompletedTask;
                    }
                }

                // Record once per frame, keyed by the owning channel. The key is
                // cached after the first lookup since the channel's Identifier is stable.
                if (RxGapLogger.Enabled)
                {
                    _rxLogChannelKey ??= (parentChannel?.Identifier?.ToString() ?? "channel");
                    RxGapLogger.Record(_rxLogChannelKey);
                }

                // Offer the frame to any passive raw-tap subscribers.
                PacketParser.PushRawTaps(packet);

                Message? message = null;
                try
                {
                    // Request is only the fallback type, used when neither a type field nor the
                    // tag supplies one.
                    message = CreateMessage(packet, MessageType.Request);
                }
                catch (Exception)
                {// The packet is discarded, the communicating channel is not informed about that
                    // Every failure from CreateMessage is counted as UnknownMessageTag, including
                    // type resolution and payload errors.
                    PacketParser.Stats.CountRejected(DeserializerError.Unknown);
                    return Task.CompletedTask;
                }
                // if convertion raise no error, message is ready: accepted frame.
                PacketParser.Stats.CountAccepted();
                pushListenPeriodicQueues(message);
                // If the parsed packet carries a valid message, place it into all registered queues
                foreach (var messageBuffer in messageOutput)
                {   // if the event is not enabled, the messages are simply stored in the queue
                    // BlockingCollection.Add blocks while a bounded output is full and throws once
                    // an output is marked complete. That exception is not caught here, so later
                    // outputs and the expecting queue miss this message.
                    messageBuffer.Add(message);
                }
                // the message in pushed in the corresponding DevicaAgent's message queue
                pushMessageExpectingQueues(message);

            }
            return Task.CompletedTask;
        }
        public void Start()
        {
            PacketParser.Start();
        }
        public void Stop()
        {
            PacketParser?.Stop();
        }
        /// <summary>
        /// Registers a messageBuffer to the Deserializer
        /// </summary>
        /// <param name="messageBuffer"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public void RegisterMessageOutput(BlockingCollection<Message> messageBuffer)
        {
            if (messageBuffer == null)
                throw new ArgumentNullException(nameof(messageBuffer));
            if (Protocol == null)
                throw new InvalidOperationException(
                    "No Protocol is defined for this deserializer. Message output cannot be obtained.");

            lock (_messageOutputLock)
            {
                // Duplicates are refused, so each output receives a given message at most once.
                if (Array.IndexOf(this.messageOutput, messageBuffer) != -1)
                    throw new InvalidOperationException(
                        "Given output queue is already registered.");

                // Copy-on-write: PacketHandler enumerates the old array without taking the lock,
                // and the new array is published through the volatile field. For example, two
                // outputs become a new array of length 3.
                BlockingCollection<Message>[] newArr = new BlockingCollection<Message>[this.messageOutput.Length + 1];
                Array.Copy(this.messageOutput, newArr, this.messageOutput.Length);
                newArr[newArr.Length - 1] = messageBuffer;
                this.messageOutput = newArr;
            }
        }

        public void RegisterMessageOutput(IEnumerable<BlockingCollection<Message>> outputCollection)
        {
            // Stops at the first buffer that throws. Buffers before it in the sequence stay
            // registered.
            foreach (var buffer in outputCollection)
            {
                RegisterMessageOutput(buffer);
            }
        }
        /// <summary>
        /// Returns a CommunicationMessage if the packet contains a fully valid payload.
        /// </summary>
        public Message CreateMessage(
            Packet packet,
            MessageType defaultMessageType = MessageType.Null)
        {
            // Lookup order is field value, then tag, then definition. A missing tag or a missing
            // definition throws DeserializerException.
            var messageTagVal = packet.GetFieldValue(protocolConfig.MessageIdentifier);
            MessageTag? tag = payloadParser.GetMessageTag(messageTagVal);

            if (tag == null)
                throw new DeserializerException($"There is no defined message with tag {messageTagVal}");

            MessageDef? messageDef = payloadParser.GetMessageByName(tag?.Name);

            if (messageDef == null)
                throw new DeserializerException($"There is no defined message with definition {tag?.Name}");

            MessageType messageType;
            // Type precedence is the packet's type field, then the tag's type, then
            // defaultMessageType. When a type field is configured, an unknown value throws rather
            // than falling back to the tag.
            if (protocolConfig.HasTypeIdentifier)
            {
                var typeIndicatorValue = packet.GetRawDataWithName(protocolConfig.TypeIdentifier.Name);
                messageType = Protocol.GetMessageType(typeIndicatorValue.ToArray());
                if (messageType == MessageType.Null)
                    throw new DeserializerException(
                        "There is no defined message type with identifier " +
                        BitConverter.ToString(typeIndicatorValue.ToArray()));
            }
            else if (tag.Type != MessageType.Null)
            {
                messageType = tag.Type;
            }
            else if (defaultMessageType != MessageType.Null)
            {
                messageType = defaultMessageType;
            }
            else
            {
                throw new DeserializerException("The message type of the incoming message cannot be determined");
            }


            // Repeats the channel check from PacketHandler so that ParseDirect and TryParseDirect
            // also reject frames for other channels. Here a mismatch throws instead of being
            // counted.
            if (protocolConfig.HasChannelIdentifier)
            {
                var val = packet.GetFieldValue(protocolConfig.ChannelIdentifier);
                if (!parentChannel!.Identifier.Equals(val))
                    throw new DeserializerException("The incoming message is not for the parent channel of the deserializer");
            }

            var packetData = packet.GetPacketData();
            var payloadFields = payloadParser.DeserializePayload(messageDef, messageType, packet.GetPayload());

            var message = Message.Create(messageDef, messageType, payloadFields, packetData, parentChannel!, ref Protocol.ProtocolInfo);
            message.UnderlyingPacket = packet;
            return message;
        }
        public void RegisterParentChannel(ICommunicatingChannel channel)
        {
            parentChannel = channel;
        }
        public bool registerRawDataQueue(string commandName, RawDataQueue rawQueue)
        {
            return PacketParser.registerRawDataQueue(commandName, rawQueue);
        }
        public bool unRegisterRawDataQueue(string commandName)
        {
            return PacketParser.unRegisterRawDataQueue(commandName);
        }
        public bool RegisterMainRawDataQueue(RawDataQueue rawQueue)
        {
            return PacketParser.RegisterMainRawDataQueue(rawQueue);
        }

        // ── Observability passthroughs to the embedded PacketParser ─────
        // The parser owns the real counters and the invalid-frame tap; these
        // let the communicator / diagnostics reach them without holding the
        // PacketParser itself.

        /// <summary>Live rejection / acceptance counters (non-allocating to read).</summary>
        public DeserializerStats Stats => PacketParser.Stats;

        /// <summary>
        /// Enable or disable the invalid-frame raw-byte tap. Off by default; the
        /// rare rejected frames only spill into the one-slot ring when on, so
        /// the steady-state cost is one volatile read per discarded frame.
        /// </summary>
        public void SetInvalidFrameTap(bool enabled) => PacketParser.TapInvalidFrames = enabled;

        public bool UnRegisterMainRawDataQueue()
        {
            return PacketParser.UnRegisterMainRawDataQueue();
        }
        /// <summary>
        /// Pushes the message to the defined queues
        /// </summary>
        private void pushMessageExpectingQueues(Message messageToSave)
        {
            // A message with no queue registered for its name is skipped here only. It has already
            // reached the outputs.
            string messageName = messageToSave.Name;
            ParsedMessageQueue messageQueue;
            if (registeredMessageQueues.TryGetValue(messageName, out messageQueue))
            {
                messageQueue.Enqueue(messageToSave);
            }
        }
        public bool registerMessageQueue(string commandName, ParsedMessageQueue messageQueue)
        {
            // An existing registration is kept and false is returned. Unregister first to replace
            // it.
            if (!registeredMessageQueues.TryAdd(commandName, messageQueue))
            {
                return false;
            }
            return true;
        }
        public bool unRegisterMessageQueue(string commandName)
        {
            ParsedMessageQueue taken;
            if (!registeredMessageQueues.TryRemove(commandName, out taken))
            {
                return false;
            }
            return true;
        }

        private void pushListenPeriodicQueues(Message messageToSave)
        {
            string messageName = messageToSave.Name;
            ParsedMessageQueue messageQueue;
            if (ListenPeriodicMessageQueues.TryGetValue(messageName, out messageQueue))
            {
                messageQueue.Enqueue(messageToSave);
            }
        }
        public bool registerListenPeriodicQueue(string commandName, ParsedMessageQueue messageQueue)
        {
            if (!ListenPeriodicMessageQueues.TryAdd(commandName, messageQueue))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Unregisters the listen-periodic queue of the specification
        /// </summary>
        /// <param name="commandName"></param>
        /// <returns></returns>
        public bool unRegisterListenPeriodicQueue(string commandName)
        {
            ParsedMessageQueue taken;
            if (!ListenPeriodicMessageQueues.TryRemove(commandName, out taken))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Test helper: drive one raw frame straight through parse and message
        /// creation, returning the produced <see cref="Message"/>. Throws on an
        /// unparseable/invalid frame. Not used by the production RX path.
        /// </summary>
        public Message ParseDirect(byte[] rawData, MessageType messageType = MessageType.Null)
        {
            // A frame a validator rejects gives no packet.
            var packet = PacketParser.ParseDirect(rawData) ??
                         throw new DeserializerException("The frame was rejected by a packet validator.");
            return CreateMessage(packet, messageType);
        }

        /// <summary>
        /// Non-throwing cousin of <see cref="ParseDirect"/> for diagnostics and fuzz harnesses.
        /// Failures are reported through the reason and detail instead of an exception.
        /// </summary>
        public bool TryParseDirect(byte[] rawData, out Message? message, out DeserializerError reason, out string? detail,
            MessageType defaultMessageType = MessageType.Null)
        {
            message = null;
            detail = null;
            // Framing failures keep the reason the parser set. Message creation failures always
            // report UnknownMessageTag, with the exception text in detail.
            if (!PacketParser.TryParseFrame(rawData, out var packet, out reason))
                return false;
            try
            {
                message = CreateMessage(packet, defaultMessageType);
                return true;
            }
            catch (Exception e)
            {
                reason = DeserializerError.Unknown;
                detail = e.Message;
                return false;
            }
        }

        internal RawDataQueue GetMainMessageQueue()
        {
            return PacketParser.GetMainRawDataQueue();
        }
    }

    /// <summary>
    /// Counters use Interlocked so that any thread can count while another reads or resets them.
    /// </summary>
    public sealed class DeserializerStats
    {
        // Fields, not properties: Interlocked needs a direct variable.
        private long _accepted, _sync, _checksum, _length, _timeout,
                     _maxLength, _unknown, _foreign, _sent;

        /// <summary>Frame parsed and message created.</summary>
        public void CountAccepted() => Interlocked.Increment(ref _accepted);

        /// <summary>A frame sent to the remote.</summary>
        public void CountSent() => Interlocked.Increment(ref _sent);

        /// <summary>
        /// Several reasons share one counter. The three pattern errors go to sync, and
        /// ProcessorFailed and UnknownMessageTag go to unknown. Reasons not listed are not counted.
        /// </summary>
        public void CountRejected(DeserializerError reason)
        {
            switch (reason)
            {
                case DeserializerError.Sync:
                    Interlocked.Increment(ref _sync); break;
                case DeserializerError.Checksum:
                    Interlocked.Increment(ref _checksum); break;
                case DeserializerError.Length:
                    Interlocked.Increment(ref _length); break;
                case DeserializerError.Timeout:
                    Interlocked.Increment(ref _timeout); break;
                case DeserializerError.MaxLength:
                    Interlocked.Increment(ref _maxLength); break;
                case DeserializerError.Unknown:
                case DeserializerError.Invalid:
                    Interlocked.Increment(ref _unknown); break;
                case DeserializerError.Foreign:
                    Interlocked.Increment(ref _foreign); break;
            }
        }

        /// <summary>
        /// Each counter is read atomically, but not all together. A snapshot taken during traffic
        /// can mix values from slightly different moments.
        /// </summary>
        public FrameStatsSnapshot Snapshot() => new(
            Interlocked.Read(ref _accepted), Interlocked.Read(ref _sync),
            Interlocked.Read(ref _checksum), Interlocked.Read(ref _length),
            Interlocked.Read(ref _timeout), Interlocked.Read(ref _maxLength),
            Interlocked.Read(ref _unknown), Interlocked.Read(ref _foreign),
            Interlocked.Read(ref _sent));

        public void Reset()
        {
            // Counters are cleared one by one, so an increment landing between exchanges can
            // survive the reset.
            Interlocked.Exchange(ref _accepted, 0); Interlocked.Exchange(ref _sync, 0);
            Interlocked.Exchange(ref _checksum, 0); Interlocked.Exchange(ref _length, 0);
            Interlocked.Exchange(ref _timeout, 0); Interlocked.Exchange(ref _maxLength, 0);
            Interlocked.Exchange(ref _unknown, 0); Interlocked.Exchange(ref _foreign, 0);
            Interlocked.Exchange(ref _sent, 0);
        }
    }
}
