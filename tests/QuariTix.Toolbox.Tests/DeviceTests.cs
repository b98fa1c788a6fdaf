/*
 * Runs devices end to end. Most cases pair two devices over loopback UDP links built from the
 * shared demo definitions: one answers GetVersion on a long-running thread, the other requests,
 * listens or sends. Every device goes into _devices so Dispose can stop it, and answering threads
 * stop when _done is cancelled. Waits are bounded by Guard, so a lost datagram fails a test
 * instead of hanging it. The cases also cover queues, raw frames, channel tasks, in-place
 * reconfiguration, channel identifiers, frame statistics and a replayed capture file.
 */
using System.Collections.Concurrent;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.Messenger.PacketManager.Communication;
using QuariTix.Toolbox.DataLinks.ConfigurationParameters;
using QuariTix.Toolbox.Messenger.PacketManager.Devices;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.Messenger.PacketManager.Protocols;
using QuariTix.Toolbox.Messenger.PacketManager.Replay;
using Xunit;

namespace QuariTix.Toolbox.Tests;

public sealed class DeviceTests : IDisposable
{
    /// <summary>
    /// The upper bound for every wait and retry loop; after 15 s a lost frame fails the test
    /// instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Guard = TimeSpan.FromSeconds(15);
    private readonly string _dir = Directory.CreateTempSubdirectory("qtx-dev-").FullName;
    private readonly List<Device> _devices = [];
    private readonly CancellationTokenSource _done = new();

    public void Dispose()
    {
        // Cancels first, so answering threads leave their blocking Dequeue before the links they
        // wait on are stopped.
        _done.Cancel();
        foreach (var device in _devices) device.StopAll(out _);
        Directory.Delete(_dir, true);
    }

    private string Write(string name, string xml)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, xml);
        return path;
    }

    /// <summary>The demo definitions; with a channel field, frames carry the channel identifier.</summary>
    private string[] Definitions(bool channelField = false)
    {
        var packet = ProtocolTests.PacketXml;
        var config = DefinitionTests.ConfigXml;
        if (channelField)
        {
            // The Channel field goes right after Type, so frames grow by one byte, and the config
            // names it as the channel identifier.
            packet = packet.Replace("""<Field name="Type" dataType="uint8" />""", """<Field name="Type" dataType="uint8" /><Field name="Channel" dataType="uint8" />""");
            config = config.Replace("<ChannelIdentifier>undefined</ChannelIdentifier>", "<ChannelIdentifier>Channel</ChannelIdentifier>");
        }
        // The suffix keeps the two packet and config variants in separate files in the shared
        // folder; the payload definition is the same for both.
        var suffix = channelField ? "-ch" : "";
        return [Write($"packet{suffix}.xml", packet), Write($"config{suffix}.xml", config), Write("payload.xml", DefinitionTests.PayloadXml)];
    }

    /// <summary>Two UDP datagram links on loopback, each sending to the other's port.</summary>
    private static (DataLink A, DataLink B) LinkPair()
    {
        // a receives on ports[0] and sends to ports[1], and b does the reverse. The last
        // DataLinkConfigUdp argument is the receive port, as the ReceivePort check further down
        // shows.
        var ports = DataLinkTests.FreeUdpPorts(2);
        return (new DatalinkUDPDatagram("a", new DataLinkConfigUdp("127.0.0.1", "127.0.0.1", ports[1], ports[0])),
                new DatalinkUDPDatagram("b", new DataLinkConfigUdp("127.0.0.1", "127.0.0.1", ports[0], ports[1])));
    }

    private Device NewDevice(string name, DataLink link, string? identifier = null)
    {
        // Passing an identifier switches to the definitions with a Channel field, since the
        // channel needs a field to carry it.
        var d = Definitions(identifier is not null);
        var device = new Device(name, "ch", "demo", d[0], d[1], d[2], link, identifier);
        _devices.Add(device);
        return device;
    }

    private (Device Server, Device Client) StartedPair(bool answer = true)
    {
        var (a, b) = LinkPair();
        var server = NewDevice("server", a);
        var client = NewDevice("client", b);
        // The responder is connected before StartAll, so no request can arrive with nobody to
        // answer it.
        if (answer) Answer(server, _ => Version);
        Assert.True(server.StartAll(out var error), error);
        Assert.True(client.StartAll(out error), error);
        return (server, client);
    }

    /// <summary>
    /// GetVersion response values in field order: Major, Minor and the four Build bytes.
    /// </summary>
    private static readonly object[] Version = [(byte)1, (byte)2, new byte[] { 3, 4, 5, 6 }];

    /// <summary>Repeats an action until the condition holds, for pushes that must meet a listener already waiting.</summary>
    private static void Until(Func<bool> done, Action push)
    {
        using var guard = new CancellationTokenSource(Guard);
        // The condition is checked before each push, so nothing is pushed once it holds; pushes
        // are 20 ms apart.
        while (!done())
        {
            // Throws OperationCanceledException once Guard has passed, which fails the calling
            // test.
            guard.Token.ThrowIfCancellationRequested();
            push();
            Thread.Sleep(20);
        }
    }

    /// <summary>Answers every request of the message on the device's channel.</summary>
    private void Answer(Device device, Func<Request, object[]> reply, string message = "GetVersion")
    {
        var queue = new ParsedMessageQueue();
        Assert.True(device.ConnectMessageQueue("ch", message, queue));
        // A thread of its own: a blocked pool thread would slow every socket completion.
        Task.Factory.StartNew(() =>
        {
            while (!_done.IsCancellationRequested)
            {
                try
                {
                    // Only requests are answered; other messages taken from the queue are dropped.
                    // Dequeue throws when _done is cancelled, and that return ends the thread.
                    if (queue.Dequeue(_done.Token).Message is Request request) request.Response(reply(request));
                }
                catch (OperationCanceledException) { return; }
            }
        }, TaskCreationOptions.LongRunning);
    }

    [Fact]
    public void TwoDevices_ExchangeRequestAndResponse()
    {
        var (_, client) = StartedPair();

        // The response's values are read back by field name: Minor is 2, and Build is the
        // four-byte array.
        var response = client.Request("ch", "GetVersion", Array.Empty<object>());
        Assert.Equal((byte)2, ProtocolTests.Value(response, "Minor"));
        var channelResponse = client.GetChannelWithName("ch").Request("GetVersion", Array.Empty<object>());
        Assert.Equal(new object[] { (byte)3, (byte)4, (byte)5, (byte)6 }, ProtocolTests.Value(channelResponse, "Build"));
        Assert.Single(client.GetChannelWithName("ch").RequestMultiple("GetVersion", Array.Empty<object>(), 1, 2000, 0));
        Assert.NotNull(client.Request("ch", "GetVersion", new Dictionary<string, object>()));
        Assert.NotNull(client.Request("ch", "GetVersion", Array.Empty<object>(), 2000, 1, ["ch"]));
    }

    [Fact]
    public void Request_WithoutAnswer_TimesOut_AndCancelledTokenCancels()
    {
        var (_, client) = StartedPair(answer: false);

        // With nobody answering, a 50 ms timeout ends in null after the retry instead of an
        // exception.
        Assert.Null(client.Request("ch", "GetVersion", Array.Empty<object>(), 50, 1));
        Assert.Null(client.GetChannelWithName("ch").Request("GetVersion", Array.Empty<KeyValuePair<string, object>>(), 50, 0));
        Assert.Empty(client.GetChannelWithName("ch").RequestMultiple("GetVersion", Array.Empty<object>(), 2, 50, 0));
        // An already-cancelled token throws instead of returning null, through both the device and
        // the channel.
        Assert.Throws<OperationCanceledException>(() => client.Request("ch", "GetVersion", Array.Empty<object>(), 5000, 3, null, new CancellationToken(true)));
        Assert.Throws<OperationCanceledException>(() => client.GetChannelWithName("ch").Request("GetVersion", Array.Empty<object>(), 5000, 3, new CancellationToken(true)));
        // After the cancel the request can be made again.
        Assert.Null(client.Request("ch", "GetVersion", Array.Empty<object>(), 50, 0));
    }

    [Fact]
    public void Listen_AndListenPeriodic_ReceivePushedResponses()
    {
        var (server, client) = StartedPair(answer: false);
        // The server broadcasts an unsolicited response. A push only counts for a listener already
        // waiting, so Until repeats it until the listener has finished.
        void Push() => server.GetChannelWithName("ch").Broadcast("GetVersion", MessageType.Response, Version);

        Message? pushed = null;
        // Listen blocks, so it runs on a thread of its own while the pushes repeat.
        var listen = Task.Factory.StartNew(() => client.Listen(out pushed, "GetVersion", 10000), TaskCreationOptions.LongRunning);
        Until(() => listen.IsCompleted, Push);
        Assert.True(listen.Result);
        // pushed is assigned by the listen thread; it is read only after Result, so the task has
        // already finished.
        Assert.Equal((MessageType.Response, (byte)1), (pushed!.Type, ProtocolTests.Value(pushed, "Major")));
        // Pushes queued beyond the one taken stay for later listens; once they are taken, a
        // listen with no push times out.
        while (client.Listen(out _, "GetVersion", 30)) { }
        // A listen of the device's own takes a push after polls that timed out; the first loop
        // takes pushes still queued from the listens above.
        client.DevAgent.StartListening("GetVersion");
        // A zero timeout drains pushes still queued without waiting for new ones.
        while (client.DevAgent.GetListenResponse("GetVersion", out _, 0, default)) { }
        Until(() => client.DevAgent.GetListenResponse("GetVersion", out _, 30, default), Push);
        client.DevAgent.EndListening("GetVersion");

        // Take(3) ends the enumeration after three messages; the token ends it if the test class
        // is disposed first.
        var stream = Task.Factory.StartNew(() => client.ListenPeriodic("GetVersion", _done.Token).Take(3).ToList(), TaskCreationOptions.LongRunning);
        Until(() => stream.IsCompleted, Push);
        Assert.All(stream.Result, m => Assert.Equal("GetVersion", m.Name));
    }

    [Fact]
    public void Queues_ReceiveMessagesAndRawFrames_AndSendingWorks()
    {
        var (server, client) = StartedPair(answer: false);
        // One incoming request reaches all four queues: by message name, as a periodic message, as
        // a raw frame of that message, and on the tap of every raw frame of the channel.
        var byName = new ParsedMessageQueue();
        var periodic = new ParsedMessageQueue();
        var raw = new RawDataQueue();
        var main = new RawDataQueue();
        Assert.True(server.ConnectMessageQueue("ch", "GetVersion", byName));
        Assert.True(server.ConnectPeriodicMessageQueue("ch", "GetVersion", periodic));
        Assert.True(server.ConnectRawQueue("ch", "GetVersion", raw));
        Assert.True(server.ConnectMainRawQueue("ch", main));

        client.SendMessage("ch", "GetVersion", []);
        Assert.True(byName.TryDequeue(out var record, Guard));
        Assert.IsType<Request>(record.Message);
        Assert.True(periodic.TryDequeue(out _, Guard));
        Assert.True(raw.TryDequeue(out var frame, Guard));
        Assert.True(main.TryDequeue(out var mainFrame, Guard));
        Assert.Equal(("GetVersion", CommandTypeEnum.Response), (mainFrame.CommandName, mainFrame.Direction));
        // The raw queue holds the same bytes the parsed message was built from.
        Assert.Equal(record.Message.UnderlyingPacket.GetRaw(), frame.Data);

        // The received frame sent back as it is, and as bytes.
        server.SendRaw("ch", record.Message);
        Assert.True(main.TryDequeue(out var echoed, Guard));
        // A message sent raw shows on the tap under the name "Raw_Message" and as a request.
        Assert.Equal(("Raw_Message", CommandTypeEnum.Request), (echoed.CommandName, echoed.Direction));
        var clientQueue = new ParsedMessageQueue();
        // Connected only now, so the client receives just the raw bytes the server sends next and
        // parses them back into the same frame.
        Assert.True(client.ConnectMessageQueue("ch", "GetVersion", clientQueue));
        server.SendRaw("ch", frame.Data);
        Assert.True(clientQueue.TryDequeue(out var back, Guard));
        Assert.Equal(frame.Data, back.Message.UnderlyingPacket.GetRaw());

        Assert.True(server.DisconnectMessageQueue("ch", "GetVersion"));
        // A second disconnect finds no queue and returns false.
        Assert.False(server.DisconnectMessageQueue("ch", "GetVersion"));
        Assert.True(server.DisconnectRawQueue("ch", "GetVersion"));
        Assert.True(server.DisconnectMainRawQueue("ch"));
    }

    [Fact]
    public void Device_IsBuiltFromDefinitionsOrProtocol_AndAnswersQueries()
    {
        var d = Definitions();
        // Memory streams need no start, so the queries below run on channels that were never
        // started.
        var xmlLink = new DataLinkStream("xml", new MemoryStream());
        var nmeaLink = new DataLinkStream("nmea", new MemoryStream());
        var device = new Device("dev");
        device.AddChannel("xml", "demo", d[0], d[1], d[2], xmlLink);
        // The NMEA channel takes a ready protocol object instead of definition files, with the
        // text identifier "gps".
        device.AddChannel("nmea", new ProtocolNMEA("nmea"), nmeaLink, "gps");

        Assert.Equal(["xml", "nmea"], device.GetChannelNames());
        Assert.Equal(["GetVersion", "Status"], device.GetMessageNames("xml"));
        Assert.Equal(["Major", "Minor", "Build"], device.GetMessageFieldNames("xml", "GetVersion", MessageType.Response));
        Assert.Empty(device.GetMessageFieldNames("xml", "GetVersion", MessageType.Request));
        Assert.Equal(3, device.GetMessageFields("xml", "Status", MessageType.Regular).Count);
        // The NMEA message offers a single payload field for display.
        Assert.Equal(["NMEA_Payload"], device.GetMessageFieldsForUI("nmea", "NMEA_Message", MessageType.Request).Select(f => f.Name));
        // An unknown channel gives an empty list here, while GetChannelWithName throws.
        Assert.Empty(device.GetMessageDefs("none"));
        Assert.Same(xmlLink, device.GetChannelDataLink("xml"));
        Assert.Equal("nmea", device.GetChannelDataLinkName("nmea"));
        Assert.Equal(("demo", "nmea"), (device.GetChannelProtocol("xml").Name, device.GetChannelProtocolName("nmea")));
        Assert.Same(device.GetChannelWithName("nmea"), device.GetChannelWithIdentifier("gps"));
        Assert.Equal("gps", device.GetChannelIdentifier("nmea"));
        Assert.Throws<ArgumentException>(() => device.GetChannelWithName("none"));
        // A text identifier needs a protocol that defines one.
        Assert.Throws<InvalidOperationException>(() => device.AddChannel("bad", "demo", d[0], d[1], d[2], xmlLink, "7"));
    }

    [Fact]
    public void Channel_StopsAndStartsAgain_AndStillWorks()
    {
        var (server, client) = StartedPair();
        Assert.True(client.ChannelIsStarted("ch"));
        Assert.Equal(ChannelComStateEnum.Connected, client.GetStateEnum("ch"));

        // Stopping the only channel also stops its link and leaves the state Disconnected.
        Assert.True(client.StopChannel("ch", out _));
        Assert.False(client.AnyChannelIsStarted());
        Assert.Equal(ChannelComStateEnum.Disconnected, client.GetStateEnum("ch"));
        Assert.False(client.GetChannelDataLink("ch").IsStarted);

        Assert.True(client.StartChannel("ch", out var error), error);
        Assert.NotNull(client.Request("ch", "GetVersion", Array.Empty<object>()));
        // The server restarts all its channels; requests are still answered afterwards.
        Assert.True(server.RestartAll());
        Assert.NotNull(client.Request("ch", "GetVersion", Array.Empty<object>()));
        Assert.Throws<ArgumentException>(() => client.StartChannel("none", out _));
    }

    /// <summary>
    /// ChannelTaskMap keys tasks by message name; the action given to the constructor becomes the
    /// GetVersion task.
    /// </summary>
    private sealed class TaskChannel : DirectCommunicatingChannel
    {
        public TaskChannel(Communicator communicator, Action<Message> onVersion) : base("tasks", null, communicator) =>
            ChannelTaskMap = new Dictionary<string, ChannelTask> { ["GetVersion"] = onVersion };
    }

    [Fact]
    public void ReceivedMessages_AreDispatchedToChannelTasks()
    {
        var (a, b) = LinkPair();
        var client = NewDevice("client", b);
        var d = Definitions();
        var dispatched = new BlockingCollection<Message>();
        // The channel uses link a itself through a physical communicator, with no device around it
        // and no answering thread.
        var channel = new TaskChannel(new CommunicatorPhysical(client.CreateProtocol("demo", d[0], d[1], d[2]), a), dispatched.Add);
        channel.Start();
        try
        {
            Assert.True(client.StartAll(out var error), error);
            client.SendMessage("ch", "GetVersion", []);
            // Add runs from the channel's dispatch; TryTake waits up to Guard for it.
            Assert.True(dispatched.TryTake(out var message, Guard));
            Assert.Equal(("GetVersion", MessageType.Request), (message!.Name, message.Type));

            // The worker of a restarted channel dispatches again.
            channel.Stop();
            channel.Start();
            client.SendMessage("ch", "GetVersion", []);
            Assert.True(dispatched.TryTake(out _, Guard));
        }
        finally { channel.Stop(); }
    }

    [Fact]
    public async Task ChannelTask_RunAsync_EndsAfterEveryStep_AndStopsAtAFailedOne()
    {
        var steps = new ConcurrentQueue<string>();
        // Constructor order here is action, setup, follow-up. The action sleeps 100 ms, so a
        // RunAsync that returned early would leave follow-up missing.
        var task = new ChannelTask(_ => { Thread.Sleep(100); steps.Enqueue("action"); }, _ => steps.Enqueue("setup"), _ => steps.Enqueue("follow-up"));
        await task.RunAsync(null!);
        Assert.Equal(["setup", "action", "follow-up"], steps);

        var failing = new ChannelTask(_ => steps.Enqueue("action"), _ => throw new InvalidOperationException(), _ => steps.Enqueue("follow-up"));
        // A failing setup throws and runs neither action nor follow-up. A failing action skips its
        // follow-up too, so the count stays at the three steps of the first run.
        await Assert.ThrowsAsync<InvalidOperationException>(() => failing.RunAsync(null!));
        var failingAction = new ChannelTask(_ => throw new InvalidOperationException(), null!, _ => steps.Enqueue("follow-up"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => failingAction.RunAsync(null!));
        Assert.Equal(3, steps.Count);
    }

    [Fact]
    public void Channel_ParsesRawBytesOffline_AndCountsFrames()
    {
        var (server, client) = StartedPair();
        var protocol = client.GetChannelProtocol("ch");
        // A response frame built by the client's own serializer, parsed offline without being
        // sent.
        var frame = protocol.Serializer.BuildPacketBytes(protocol.CreateMessage("GetVersion", MessageType.Response, Version));
        // Inverts every bit of the last byte, which belongs to Crc, so only the checksum fails.
        byte[] badCrc = [.. frame[..^1], (byte)~frame[^1]];

        Assert.Equal((byte)3, ((object[])ProtocolTests.Value(client.ParseDirect("ch", frame)!, "Build"))[0]);
        Assert.True(client.TryParseDirect("ch", frame, out var parsed, out _, out _));
        Assert.Equal(MessageType.Response, parsed!.Type);
        Assert.False(client.TryParseDirect("ch", badCrc, out _, out var reason, out _));
        Assert.Equal(DeserializerError.Checksum, reason);

        var tap = new RawDataQueue();
        Assert.True(server.ConnectMainRawQueue("ch", tap));
        // With the tap on, rejected frames also reach the main raw queue, carrying the reason and
        // the name of the failed validator.
        server.SetInvalidFrameTap("ch", true);
        client.SendRaw("ch", badCrc);
        Assert.True(tap.TryDequeue(out var tapped, Guard));
        Assert.Equal((DeserializerError.Checksum, "Crc"), (tapped.FrameError, tapped.ValidationError));

        Assert.NotNull(client.Request("ch", "GetVersion", Array.Empty<object>()));
        // The reply is counted as sent once its send has returned, which may be after the client has it.
        Assert.True(SpinWait.SpinUntil(() => server.GetChannelFrameStats("ch").Snapshot().Sent >= 1, Guard));
        var stats = server.GetChannelFrameStats("ch").Snapshot();
        // Only the bad-CRC frame counts as a checksum error, and every accepted request got
        // exactly one reply sent.
        Assert.Equal(1L, stats.Checksum);
        Assert.True(stats.Accepted >= 1 && stats.Sent == stats.Accepted);
    }

    [Fact]
    public void Channel_ChangedInPlace_WorksThroughWhatIsNew()
    {
        var (server, client) = StartedPair();
        var d = Definitions();
        var (a, b) = LinkPair();
        // Both sides stop before their links are swapped for a fresh pair.
        Assert.True(server.StopAll(out _) && client.StopAll(out _));
        var oldLink = server.GetChannelDataLink("ch");
        server.UpdateChannelDatalink("ch", a);
        client.UpdateChannel("ch", "renamed", d[0], d[1], d[2], b, 7);
        Assert.Same(b, client.GetChannelDataLink("renamed"));
        Assert.Equal(7, client.GetChannelIdentifier("renamed"));
        Assert.Equal("chProtocol", client.GetChannelProtocolName("renamed"));
        Answer(server, _ => Version);
        Assert.True(server.StartAll(out var error) && client.StartAll(out error), error);
        Assert.NotNull(client.Request("renamed", "GetVersion", Array.Empty<object>()));
        // The replaced link no longer reports a forced close to the channel.
        oldLink.DatalinkForciblyClosed?.Invoke();
        Assert.True(server.ChannelIsStarted("ch"));

        // A new configuration of the link in use: both ends move to fresh ports.
        var ports = DataLinkTests.FreeUdpPorts(2);
        server.ConfigureChannelDatalink("ch", new DataLinkConfigUdp("127.0.0.1", "127.0.0.1", ports[1], ports[0]));
        client.ConfigureChannel("renamed", d[0], d[1], d[2], new DataLinkConfigUdp("127.0.0.1", "127.0.0.1", ports[0], ports[1]));
        // The client now receives on ports[1], which is where the server sends.
        Assert.Equal(ports[1], ((DataLinkConfigUdp)client.GetChannelDataLink("renamed").Config).ReceivePort);
        Assert.NotNull(client.Request("renamed", "GetVersion", Array.Empty<object>()));

        client.ConfigureChannelName("renamed", "last");
        client.UpdateChannelIdentifier("last", 9);
        Assert.Equal(9, client.GetChannelIdentifier("last"));
        // After the rename the old name is gone, so removing it fails.
        Assert.False(client.TryRemoveChannel("renamed"));
        Assert.True(client.TryRemoveChannel("last"));
        Assert.Empty(client.GetChannelNames());
    }

    [Fact]
    public void RunningChannel_TakesNewProtocol_AndEachRequestGetsItsOwnAnswer()
    {
        var (server, client) = StartedPair();
        var d = Definitions();
        // Appends a GetStatus message whose request and response each hold one byte N; both
        // devices load it while their channels run.
        var payload = Write("payload-status.xml", DefinitionTests.PayloadXml.Replace("</Messages>", """
              <Message name="GetStatus" identifier="0x40" timeout="5000" retry="1">
                <Request><Field name="N" dataType="uint8" /></Request>
                <Response><Field name="N" dataType="uint8" /></Response>
              </Message>
            </Messages>
            """));
        server.UpdateChannelProtocol("ch", d[0], d[1], payload);
        client.UpdateChannelProtocol("ch", d[0], d[1], payload);
        // The server replies with the request's own N.
        Answer(server, request => [ProtocolTests.Value(request, "N")], "GetStatus");
        Assert.Equal((byte)10, ProtocolTests.Value(client.Request("ch", "GetStatus", new object[] { (byte)10 }), "N"));

        Assert.True(server.RestartAll() && client.RestartAll());
        // Each of three requests after the restart gets its own N back, so replies are matched to
        // their requests.
        foreach (byte n in new byte[] { 20, 30, 40 })
            Assert.Equal(n, ProtocolTests.Value(client.Request("ch", "GetStatus", new object[] { n }), "N"));
    }

    [Fact]
    public void FramesOfAnotherChannel_AreCountedAsForeign()
    {
        var (a, b) = LinkPair();
        // Server channel 2, client channel 1; the identifier text "2" is looked up as the byte 2.
        var server = NewDevice("server", a, "2");
        var client = NewDevice("client", b, "1");
        Assert.Same(server.GetChannelWithName("ch"), server.GetChannelWithIdentifier((byte)2));
        var queue = new ParsedMessageQueue();
        Assert.True(server.ConnectMessageQueue("ch", "GetVersion", queue));
        Assert.True(server.StartAll(out var error) && client.StartAll(out error), error);

        // The first frame carries channel 1, and the server counts it as foreign. After the client
        // switches to 2, the second frame is accepted.
        client.SendMessage("ch", "GetVersion", []);
        client.UpdateChannelIdentifier("ch", (byte)2);
        client.SendMessage("ch", "GetVersion", []);
        Assert.True(queue.TryDequeue(out var record, Guard));
        Assert.Equal((byte)2, record.Message.PacketValueDictionary["Channel"]);
        // Nothing else is queued: the foreign frame never reached the queue.
        Assert.False(queue.TryDequeue(out _, 0));
        Assert.Equal((1L, 1L), (server.GetChannelFrameStats("ch").Snapshot().Foreign, server.GetChannelFrameStats("ch").Snapshot().Accepted));
    }

    [Fact]
    public void CaptureReplayedThroughDevice_GivesEveryFrame()
    {
        // Three NMEA sentences with stray bytes between them; the replay has to skip those bytes
        // and still find each frame.
        var path = Write("capture.bin", "$HEHDT,274.07,T*19\r\n--$HEHDT,1.00,T*1E\r\n\0$HEROT,1.5,A*2F\r\n");
        var protocol = new ProtocolNMEA("nmea");
        // The replay source splits the file into frames with the protocol's own parser recipe.
        var link = new DataLinkFile("replay", new DataLinkConfigFile(path, () => new BinFrameReplaySource(path, () => protocol.PacketParserRecipe), 1000, false));
        var device = new Device("replayer", "ch", protocol, link);
        _devices.Add(device);
        var queue = new ParsedMessageQueue();
        Assert.True(device.ConnectMessageQueue("ch", "NMEA_Message", queue));
        Assert.True(device.StartChannel("ch", out var error), error);

        var sentences = new List<string>();
        while (sentences.Count < 3 && queue.TryDequeue(out var record, Guard))
            sentences.Add(string.Concat((object[])ProtocolTests.Value(record.Message, "NMEA_Payload")));
        Assert.Equal(["HEHDT,274.07,T", "HEHDT,1.00,T", "HEROT,1.5,A"], sentences);
        Assert.True(device.StopChannel("ch", out _));
        // Stopping the channel also stops the file link.
        Assert.False(link.IsStarted);
    }
}
