/*
 * Routes protocol traffic between a byte transport supplied by a subclass and the owning channel.
 * The protocol's deserializer fills MessageBuffer, and a background worker drains it, passing each
 * message to the channel agent, then to the device agent, then to the channel's mailbox.
 * CommunicateMultiple sends a request and collects replies through the channel agent, one caller
 * at a time, by way of an idle gate. Start and Stop drive the two wait handles and the
 * cancellation source that the worker and CommunicateMultiple share. RegisterChannel must run
 * before messages are received or a link or protocol is swapped.
 */
using System.Collections.Concurrent;

using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.Messenger.PacketManager.Devices;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.Messenger.PacketManager.Protocols;
using QuariTix.Toolbox.Messenger.PacketManager.Serializers;

namespace QuariTix.Toolbox.Messenger.PacketManager.Communication;

public abstract class Communicator {
    /// <summary>
    /// Unbounded FIFO queue that the deserializer fills and ReceiveMessage drains on the worker
    /// task.
    /// </summary>
    protected BlockingCollection<Message> MessageBuffer {
        get;
    }

    public Protocol Protocol {
        get; set;
    }
    public Deserializer Deserializer => Protocol.Deserializer;
    public Serializer Serializer => Protocol.Serializer;
    /// <summary>
    /// Polls the manual-reset event without blocking, so it is true from the end of Start until
    /// Stop resets it.
    /// </summary>
    public virtual bool IsRunning => communicatorStarted.WaitOne(0);

    private Task? messageReceiver = null;

    /// <summary>
    /// Each WaitOne in CommunicateMultiple lets exactly one caller through and closes the gate
    /// again until its finally block sets it, so exchanges run one after another.
    /// </summary>
    private readonly EventWaitHandle communicatorIdle = new AutoResetEvent(false);
    /// <summary>
    /// Stays signalled while running, and the worker loop waits on it as well as on cancellation.
    /// </summary>
    private readonly EventWaitHandle communicatorStarted = new ManualResetEvent(false);

    /// <summary>
    /// A cancelled source cannot be reset, so Start replaces it after a Stop.
    /// </summary>
    private CancellationTokenSource communicatorCancelSource = new();
    private DirectCommunicatingChannel? parentChannel;


    public DeviceAgent? ParentDeviceAgent;

    public Action? CommunicatorForciblyClosed = null;

    public Communicator(Protocol protocol) {
        Protocol = protocol;
        MessageBuffer = new BlockingCollection<Message>(new ConcurrentQueue<Message>());
    }

    public abstract void SendBytes(byte[] bytes);
    public abstract void UpdateDataLink(DataLink newLink);
    public abstract void ConfigureDataLink(DataLinkConfig newConfig);
    public abstract void UpdateProtocol(Protocol protocol);


    public void InitParentDeviceAgent(DeviceAgent parentAgent) {
        ParentDeviceAgent = parentAgent;
    }

    /// <summary>Запоминает канал-владелец и регистрирует его в протоколе.</summary>
    public void RegisterChannel(DirectCommunicatingChannel channel) {
        parentChannel = channel;
        Protocol.RegisterParentChannel(parentChannel);
    }

    /// <summary>
    /// Registers the kept parent channel with the current Protocol after a swap, without changing
    /// parentChannel.
    /// </summary>
    protected void ReattachParentChannel(DirectCommunicatingChannel channel) {
        Protocol.RegisterParentChannel(channel);
    }

    /// <summary>Возвращает зарегистрированный канал-владелец; без регистрации бросает исключение.</summary>
    protected DirectCommunicatingChannel RequireParentChannel() =>
        parentChannel ?? throw new InvalidOperationException($"Communicator has no parent channel; RegisterChannel must run before the Protocol or DataLink is swapped.");

    public virtual void Start() {
        if (IsRunning) {
            return;
        }

        Deserializer.Start();
        // Without a new source, the token passed to the new worker would already be cancelled and
        // the worker would exit at once.
        if (communicatorCancelSource.IsCancellationRequested) {
            communicatorCancelSource.Dispose();
            communicatorCancelSource = new CancellationTokenSource();
        }

        // LongRunning asks for a dedicated thread, because the worker spends most of its time
        // blocked in TryTake.
        messageReceiver = Task.Factory.StartNew(
            ReceiveMessageWorker,
            communicatorCancelSource.Token,
            TaskCreationOptions.PreferFairness | TaskCreationOptions.LongRunning,
            TaskScheduler.Default
        );

        // The flags are set only after the worker exists, so IsRunning never reports true without
        // a receiver.
        communicatorStarted.Set();
        communicatorIdle.Set();
    }

    public virtual void Stop() {
        if (!IsRunning) {
            return;
        }

        // Closing the gates first makes IsRunning false and holds back new exchanges before
        // cancellation wakes the worker.
        communicatorIdle.Reset();
        communicatorStarted.Reset();

        communicatorCancelSource.Cancel();
        // Non-null here because IsRunning implies Start created the task; the wait returns once
        // the worker has left its loop.
        messageReceiver!.Wait();

        Deserializer.Stop();
    }

    /// <summary>Синхронный request-response op.
    /// Ожидание ответа делегировано <see cref="ChannelAgent.GetResponse"/>;
    /// отмена идёт через <see cref="CancellationToken"/> (<paramref name="ct"/>), связанный
    /// с токеном остановки коммуникатора. При <see cref="TimeoutException"/> возвращается null.</summary>
    public Response? Communicate(Request request, CancellationToken? ct = null) =>
        CommunicateMultiple(request, 1, ct).SingleOrDefault();

    /// <summary>
    /// Sends the request, then takes every reply of its name until the count (all, when null) is
    /// reached; an empty list means none came before the last trial.
    /// </summary>
    public List<Response> CommunicateMultiple(Request request, int? responses, CancellationToken? ct = null) {
        // Blocks until Start has run and no other exchange holds the gate.
        communicatorIdle.WaitOne();

        var channelAgent = request.OwnerChannel!.ChannelAgent;
        var received = new List<Response>();

        CancellationTokenSource? linkedCts = null;
        var started = false;
        try {
            channelAgent.StartCommunication(request);
            started = true;

            // Linking lets either Stop or the caller's token cancel the wait.
            var cancel = ct.HasValue
                ? (linkedCts = CancellationTokenSource.CreateLinkedTokenSource(communicatorCancelSource.Token, ct.Value)).Token
                : communicatorCancelSource.Token;

            // If GetResponse returns false without a reply, the request is sent again; only a
            // TimeoutException ends the loop before the count is reached.
            var send = true;
            // With responses = 3, the loop runs until three replies arrive or a timeout occurs.
            // With null, only a timeout ends it. With 0, nothing is sent at all.
            while (responses is null || received.Count < responses) {
                if (send)
                    SendMessage(request);
                try {
                    // A true result delivers a reply and suppresses the resend; false triggers the
                    // resend at the top of the loop.
                    send = !channelAgent.GetResponse(request.Name, out var res, cancel, request.Timeout);
                    if (!send)
                        received.Add(res);
                } catch (TimeoutException) {
                    break;
                }
            }
        } finally {
            linkedCts?.Dispose();
            // EndCommunication только при успешном StartCommunication.
            if (started)
                channelAgent.EndCommunication(request);
            // The idle gate reopens even on exceptions, otherwise every later Communicate would
            // block forever; after a Stop it stays closed until Start opens it.
            if (IsRunning)
                communicatorIdle.Set();
        }

        // May hold fewer replies than requested if a timeout ended the loop.
        return received;
    }


    protected virtual void ReceiveMessage() {
        // A timeout of -1 waits indefinitely. Cancellation throws OperationCanceledException,
        // which ReceiveMessageWorker catches to exit.
        MessageBuffer.TryTake(out var message, -1, communicatorCancelSource.Token);

        // Сообщения, принадлежащие чужому каналу, отбрасываются.
        var msgChannel = message.OwnerChannel;
        // A message with no owner is treated as belonging to this communicator's channel.
        if (msgChannel != null && !ReferenceEquals(msgChannel, parentChannel))
            return;

        // Признак того, что ответ принят агентом канала
        var received = false;

        // Relies on RegisterChannel having run.
        msgChannel = parentChannel!;
        var channelAgent = msgChannel.ChannelAgent;
        if (message is Response resp)
            received = channelAgent.OnResponseReceived(resp);

        // The device agent is asked only when the channel agent declined the response.
        if (message is Response resp2) {
            if ((!received) && this.ParentDeviceAgent != null)
                received = this.ParentDeviceAgent.OnResponseReceived(resp2);
        }

        // What no agent took (requests, regular messages, unexpected replies) goes to the
        // channel's mailbox, from which the channel's worker dispatches it to its tasks.
        if (!received)
            msgChannel.MailBox.TryAdd(message.Name, message);
    }

    public void SendMessage(Message message) {
        // Counts the frame after the bytes are written, and only when the protocol exposes stats.
        SendBytes(this.Serializer.SerializeMessage(message));
        FrameStats?.CountSent();
    }

    public void SendRawData(byte[] data) {
        SendBytes(data);
        FrameStats?.CountSent();
        // Сырые данные также передаются в ожидающие очереди сериализатора.
        Serializer.PushRawSendDataToExpectedQueues(data);
    }


    private void ReceiveMessageWorker() {
        while (true) {
            // WaitAny returns the lowest signalled index. During Stop, started is reset before
            // cancellation, so cancellation yields 1 and the loop ends.
            var idx = WaitHandle.WaitAny(new[] { communicatorStarted, communicatorCancelSource.Token.WaitHandle });
            if (idx != 0)
                break;
            try {
                ReceiveMessage();
            } catch (OperationCanceledException) {
                break;
            }
        }
    }

    /// <summary>
    /// These registrations go to whichever Protocol is current, so after UpdateProtocol they apply
    /// to the new one.
    /// </summary>
    public bool registerRawDataQueue(string commandName, RawDataQueue rawQueue) => Protocol.registerRawDataQueue(commandName, rawQueue);
    public bool unRegisterRawDataQueue(string commandName) => Protocol.unRegisterRawDataQueue(commandName);

    public bool RegisterMainRawDataQueue(RawDataQueue rawQueue) => Protocol.RegisterMainRawDataQueue(rawQueue);
    public bool UnRegisterMainRawDataQueue() => Protocol.UnregisterMainRawDataQueue();

    /// <summary>
    /// Null when there is no protocol or the protocol keeps no stats.
    /// </summary>
    public DeserializerStats? FrameStats => Protocol?.FrameStats;
    public void SetInvalidFrameTap(bool enabled) => Protocol!.SetInvalidFrameTap(enabled);

    public RawDataQueue GetMainRawDataQueue() => Protocol.GetMainRawDataQueue();

    public bool registerMessageQueue(string commandName , ParsedMessageQueue messageQueue) => Protocol.registerMessageQueue(commandName, messageQueue);
    public bool unRegisterMessageQueue(string commandName) => Protocol.unRegisterMessageQueue(commandName);

    public bool registerListenPeriodicQueue(string commandName, ParsedMessageQueue messageQueue) => Protocol.registerListenPeriodicQueue(commandName, messageQueue);
    public bool unRegisterListenPeriodicQueue(string commandName) => Protocol.unRegisterListenPeriodicQueue(commandName);

    /// <inheritdoc cref="Deserializer.ParseDirect(byte[], MessageType)"/>.
    public Message? ParseDirect(byte[] rawData, MessageType messageType = MessageType.Regular) =>
        Deserializer.ParseDirect(rawData, messageType);

    /// <inheritdoc cref="Deserializer.TryParseDirect(byte[], out Message?, out DeserializerError, out string, MessageType)"/>.
    public bool TryParseDirect(byte[] rawData, out Message message, out DeserializerError reason, out string detail, MessageType defaultMessageType = MessageType.Regular) {
        // Reports Failed with a detail message instead of throwing when there is no deserializer.
        var deserializer = Protocol?.Deserializer;
        if (deserializer is null) {
            message = null!;
            reason = DeserializerError.Failed;
            detail = "The channel has no receiver.";
            return false;
        }
        return deserializer.TryParseDirect(rawData, out message!, out reason, out detail, defaultMessageType);
    }
}
