/*
 * Runs a protocol channel over a Communicator: it converts the channel identifier to the
 * protocol's declared type, builds requests and broadcasts from message names and payloads, and
 * hands them to the Communicator. Start brings up the Communicator, marks the channel Connected
 * and launches a long-running worker that takes incoming messages from the MailBox and runs the
 * ChannelTask mapped to each message's name. Stop waits for that worker, then marks the channel
 * Disconnected, stops the Communicator and clears the agent's expecting states. A forcible close
 * of the Communicator runs the same Stop before raising ChannelForciblyClosed. Callers can also
 * read incoming traffic directly through the ChannelAgent, the MailBox and per-name queues
 * registered on the Communicator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;


using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.Messenger.PacketManager.Protocols;
using QuariTix.Toolbox.Messenger.PacketManager.Communication;
using QuariTix.Toolbox.Messenger.PacketManager.MailBox;

using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.DataPacket;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuariTix.Toolbox.Messenger.PacketManager.Devices {
    public abstract class CommunicatingChannel : Channel, ICommunicatingChannel {
        internal static readonly string AnonymousKey = "$ANONYMOUS";

        public Communicator Communicator { get; }
        public ChannelAgent ChannelAgent { get; }

        /// <summary>
        /// Builds a new single-entry dictionary on every read, mapping the protocol's channel
        /// identifier field name to this channel's Identifier. It returns null when the protocol
        /// defines no channel identifier.
        /// </summary>
        public IDictionary<string, object> MessageExtras {
            get {
                if (ProtocolConfig.ChannelIdentifier is not null) {
                    return new Dictionary<string, object> { { ProtocolConfig.ChannelIdentifier.Name, Identifier } };
                }
                return null;
            }
        }

        /// <summary>
        /// True for any Communicator whose runtime type is CommunicatorPhysical or derives from it.
        /// </summary>
        public bool IsPhysical => Communicator is CommunicatorPhysical;

        /// <summary>
        /// Registered nodes grouped by the protocol name of each node, filled only through
        /// RegisterNode.
        /// </summary>
        private ConcurrentDictionary<string, ICollection<ICommunicatingChannel>> channelNodes;
        public MessageMailBox<Message> MailBox { get; }
        public Protocol Protocol => Communicator.Protocol;

        private Task messageProcessor;
        protected IDictionary<string, ChannelTask> ChannelTaskMap { get; set; }
        protected ProtocolConfig ProtocolConfig => Protocol.ProtocolConfig;


        /// <summary>
        /// Written only by Start, which sets Connected, and by Stop, which sets Disconnected.
        /// </summary>
        private ChannelComStateEnum channelState = ChannelComStateEnum.Disconnected;

        public ChannelComStateEnum GetStateEnum() => channelState;

        public CommunicatingChannel(object identifier, Protocol protocol, Communicator communicator) : base(CastIdentifier(identifier, protocol)) {
            Communicator = communicator;
            MailBox = new MessageMailBox<Message>();

            ChannelAgent = new ChannelAgent();

            // Subscribed once per instance, so a forcible close of the Communicator stops this
            // channel and re-raises the event as ChannelForciblyClosed.
            Communicator.CommunicatorForciblyClosed += CommunicatorClosedHandle;
            channelNodes = new ConcurrentDictionary<string, ICollection<ICommunicatingChannel>>();
        }

        public CommunicatingChannel(object identifier, Communicator communicator) : this(identifier, communicator.Protocol, communicator) { }


        /// <summary>
        /// Leaves the identifier untouched when the protocol has no channel identifier, even if it
        /// is null. Otherwise null is rejected, strings pass through unconverted, and other values
        /// are converted to the base type of the declared identifier type. Only a FormatException
        /// from the conversion is turned into an ArgumentException.
        /// </summary>
        protected static object CastIdentifier(object identifier, Protocol protocol) {
            if (protocol.ProtocolConfig.ChannelIdentifier is null) {
                return identifier;
            }
            if (identifier is null) {
                throw new ArgumentNullException(nameof(identifier), "Given protocol needs a channel identifier.");
            }
            try {
                if (identifier is string) {
                    return identifier;
                }
                return Convert.ChangeType(identifier, protocol.ProtocolConfig.ChannelIdentifier.Type.BaseType);
            } catch (FormatException) {
                throw new ArgumentException($"Given identifier {identifier} is not suitable for the type {protocol.ProtocolConfig.ChannelIdentifier.Type.Name}");
            }
        }

        public void RegisterNode(ICommunicatingChannel channel) {
            // The list for a protocol is created on first registration, and later nodes of the
            // same protocol share it.
            var channels = channelNodes.GetOrAdd(channel.Protocol.Name, new List<ICommunicatingChannel>());
            // An unidentified node is refused once any node of its protocol is present, because
            // nodes without an identifier could not be told apart.
            if (channel.Identifier is null && channels.Any()) {
                throw new InvalidOperationException($"Multiple nonidentified nodes cannot be registered for {this}");
            }
            // Registering the same channel twice leaves a single entry.
            if (!channels.Contains(channel)) {
                channels.Add(channel);
            }
        }

        /// <summary>
        /// The communicator is started before the worker, so the first ListenAny already has a
        /// running link. The state is set to Connected before the worker launches, and the base
        /// Start, which renews a cancelled source, before the worker takes its token.
        /// </summary>
        public override void Start() {
            Communicator.Start();

            channelState = ChannelComStateEnum.Connected;
            base.Start();
            // The worker is launched LongRunning because its loop holds its thread until the
            // channel token is cancelled.
            messageProcessor = Task.Factory.StartNew(MessageProcessorWorker, ChannelCancelSource.Token, TaskCreationOptions.PreferFairness | TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public override void Stop() {
            base.Stop();
            try {
                // Blocks until the worker loop has exited. A cancellation surfacing as an
                // AggregateException counts as a normal stop, while any other inner exception is
                // rethrown.
                messageProcessor?.Wait();
            } catch (AggregateException ae) {
                if (ae.InnerException is not OperationCanceledException) {
                    throw ae.InnerException;
                }
            } finally {
                // Runs in finally so the state reset, Communicator shutdown and agent reset happen
                // even when the worker failed.
                channelState = ChannelComStateEnum.Disconnected;
                Communicator.Stop();
                ChannelAgent.ResetExpectingStates();
            }
        }

        public Response Request(string messageName, CancellationToken? ct = null) {
            return Request(messageName, Enumerable.Empty<KeyValuePair<string, object>>(), null, null, ct);
        }

        public Response Request(string messageName, IEnumerable<object> payload, CancellationToken? ct = null) {
            return Request(messageName, payload, null, null, ct);
        }

        public Response Request(string messageName, IEnumerable<KeyValuePair<string, object>> payload, CancellationToken? ct = null) {
            return Request(messageName, payload, null, null, ct);
        }

        /// <summary>
        /// Each Request overload fails fast when the Communicator is not running, before any
        /// message is built. A null timeout or retry keeps whatever the created request already
        /// carries, and the call blocks in Communicate until it returns a response.
        /// </summary>
        public Response Request(string messageName, IEnumerable<KeyValuePair<string, object>> payload, int? timeout, int? retry, CancellationToken? ct = null) {
            if (!Communicator.IsRunning) {
                throw new InvalidOperationException("Communicator is not started.");
            }
            Request request = (Request)Protocol.CreateMessage(messageName, MessageType.Request, payload);
            if (timeout != null) {
                request.SetTimeout((int)timeout);
            }
            if (retry != null) {
                request.SetRetryCount((int)retry);
            }
            return Communicator.Communicate(request, ct);
        }

        public Response Request(string messageName, IEnumerable<object> payload, int? timeout, int? retry, CancellationToken? ct = null) {
            if (!Communicator.IsRunning) {
                throw new InvalidOperationException("Communicator is not started.");
            }
            Request request = (Request)Protocol.CreateMessage(messageName, MessageType.Request, payload);
            if (timeout != null) {
                request.SetTimeout((int)timeout);
            }
            if (retry != null) {
                request.SetRetryCount((int)retry);
            }
            return Communicator.Communicate(request, ct);
        }
        /// <summary>
        /// Both short overloads pass null timeout and retry, so the request keeps its own settings.
        /// </summary>
        public IEnumerable<Response> RequestMultiple(string messageName, int responses) {
            return RequestMultiple(messageName, Enumerable.Empty<object>(), responses, null, null);
        }
        public IEnumerable<Response> RequestMultiple(string messageName, IEnumerable<object> payload, int responses) {
            return RequestMultiple(messageName, payload, responses, null, null);
        }

        /// <summary>
        /// Goes through Broadcast, so it is a one-way send typed as a Request, and no response is
        /// collected.
        /// </summary>
        public void SendMessage(string messageName, IEnumerable<object> payload) {
            Broadcast(messageName, MessageType.Request, payload);
        }

        public void SendRaw(byte[] rawData) {
            if (!Communicator.IsRunning) {
                throw new InvalidOperationException("Communicator is not started.");
            }
            Communicator.SendRawData(rawData);
        }

        public void SendRaw(Message rawMessage) {
            if (!Communicator.IsRunning) {
                throw new InvalidOperationException("Communicator is not started.");
            }
            // A message without an underlying packet has no raw bytes, so nothing is sent and no
            // error is raised.
            if (rawMessage.UnderlyingPacket is not null) {
                Communicator.SendRawData(rawMessage.UnderlyingPacket.GetRaw());
            }
        }

        public IEnumerable<Response> RequestMultiple(string messageName, IEnumerable<object> payload, int? responses, int? timeout, int? retry) {
            if (!Communicator.IsRunning) {
                throw new InvalidOperationException("Communicator is not started.");
            }
            Request request = (Request)Protocol.CreateMessage(messageName, MessageType.Request, payload);
            if (timeout != null) {
                request.SetTimeout((int)timeout);
            }
            if (retry != null) {
                request.SetRetryCount((int)retry);
            }
            // The responses count is passed to CommunicateMultiple as given, including null.
            return Communicator.CommunicateMultiple(request, responses);
        }

        public void Broadcast(string messageName, MessageType messageType, IEnumerable<object> payload) {
            if (!Communicator.IsRunning) {
                throw new InvalidOperationException("Communicator is not started.");
            }
            // Sent once to every node on the link; no reply is awaited.
            Communicator.SendMessage(Protocol.CreateMessage(messageName, messageType, payload));
        }


        public virtual bool Listen(out Message message, string messageName, int? timeout, CancellationToken cancellationToken) {
            // A name missing from the protocol's message definitions gives false with a null
            // message, without waiting.
            if (Protocol.PayloadFormat.MessageDefs.All(x => x.Name != messageName)) {
                message = null;
                return false;
            }
            // A null timeout falls back to the Timeout of the named message definition.
            timeout ??= Protocol.PayloadFormat.MessageDefs.First(x => x.Name == messageName).Timeout;
            return ChannelAgent.GetListenResponse(messageName, out message, (int)timeout, cancellationToken);
        }

        public bool Listen(out Message message, string messageName, int? timeout = null) {
            return Listen(out message, messageName, timeout, default);
        }

        public bool Listen(out Message message, string messageName, CancellationToken cancellationToken) {
            return Listen(out message, messageName, null, cancellationToken);
        }

        public virtual bool ListenAny (out Message message, int timeout, CancellationToken cancellationToken) {
            // Waits on the MailBox for the next message of any kind; the second out value, which
            // is not needed here, is discarded.
            return MailBox.TryTakeFromAny(out message, out _, timeout, cancellationToken);
        }

        public bool ListenAny(out Message message, int timeout) {
            return ListenAny(out message, timeout, default);
        }

        public bool ListenAny(out Message message, CancellationToken cancellationToken) {
            // A timeout of -1 leaves the wait bounded only by the token.
            return ListenAny(out message, -1, cancellationToken);
        }

        /// <summary>
        /// The endless, albeit cancellable enumerable of messages which are parsed to match the message, with the given timeout.
        /// </summary>
        public IEnumerable<Message> ListenPeriodic(string messageName, CancellationToken cancellationToken, int totalTime = -1, int? timeout = -1) {

            // Because this is an iterator, nothing below runs until enumeration starts. An
            // explicit null timeout takes the message definition's timeout, and an unknown name
            // then ends the sequence empty.
            int responseTimeout;
            if (timeout is null) {
                if (Protocol.PayloadFormat.MessageDefMap.ContainsKey(messageName)) {
                    responseTimeout = Protocol.PayloadFormat.MessageDefMap[messageName].Timeout;
                } else {
                    yield break;
                }
            } else {
                responseTimeout = (int)timeout;
            }
            ParsedMessageQueue messageQueue = new ParsedMessageQueue();

            CancellationTokenSource totalTimeSource = null;
            CancellationTokenSource enumCancelSource = null;

            try {
                // When the Communicator refuses the registration, the existing queue for that name
                // is removed and this one is registered in its place, so the newest listener takes
                // over the name.
                if (!Communicator.registerListenPeriodicQueue(messageName, messageQueue)) {
                    Communicator.unRegisterListenPeriodicQueue(messageName);
                    Communicator.registerListenPeriodicQueue(messageName, messageQueue);
                }
                // A totalTime of -1 makes this source never fire on its own, so only the caller's
                // token can end the sequence.
                totalTimeSource = new CancellationTokenSource(totalTime);
                enumCancelSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, totalTimeSource.Token);
                while (!enumCancelSource.IsCancellationRequested) {
                    MessageRecord messageRecord;
                    try {
                        // A dequeue that times out ends the sequence just like cancellation does,
                        // so a gap longer than responseTimeout between messages stops the
                        // enumeration.
                        if (!messageQueue.TryDequeue(out messageRecord, responseTimeout, enumCancelSource.Token)) {
                            break;
                        }
                    } catch (OperationCanceledException) {
                        break;
                    }
                    yield return messageRecord.Message;
                }
            } finally {
                // Runs when the loop ends or when the consumer disposes the enumerator early, so
                // the queue is never left registered.
                Communicator.unRegisterListenPeriodicQueue(messageName);
                enumCancelSource?.Dispose();
                totalTimeSource?.Dispose();
            }
        }

        internal Message ListenPeriodicOnce(string messageName, int? timeout, CancellationToken cancellationToken) {
            return null;
        }
       
        void MessageProcessorWorker() {
            while (true) {
                // The wait is bounded only by the channel token. A false result without
                // cancellation just loops and waits again.
                if (ListenAny(out Message message, ChannelCancelSource.Token)) {
                    // Dispatch runs on the worker thread, so a slow ChannelTask delays every
                    // message queued behind it.
                    MessageDispatcher(message);
                } else {
                    if (ChannelCancelSource.IsCancellationRequested) {
                        break;
                    }
                }
            }
        }

        protected virtual void MessageDispatcher(Message message) {
            // Messages with no map or no task registered for their name are consumed and dropped.
            if (ChannelTaskMap is not null && ChannelTaskMap.TryGetValue(message.Name, out var task)) {
                // Runs the pre, main and post actions synchronously, in that order.
                task.Run(message);
            }
        }

        public void updateDatalink(DataLink newLink) {
            this.Communicator.UpdateDataLink(newLink);
        }

        public void configureDataLink(DataLinkConfig newConfig) {
            this.Communicator.ConfigureDataLink(newConfig);
        }

        /// <summary>
        /// Stop runs before the event is raised, so handlers see the channel already Disconnected.
        /// </summary>
        private void CommunicatorClosedHandle() {
            Stop();
            ChannelForciblyClosed?.Invoke();
        }
    }
}
