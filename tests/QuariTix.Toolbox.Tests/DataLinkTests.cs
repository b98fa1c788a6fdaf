/*
 * These tests exercise each data link over loopback or in-memory sources: TCP, UDP, datagram UDP,
 * serial, stream and paced file replay. They also cover reconfiguration, connection testing,
 * parameter checks and the receive-gap logger. Received bytes are collected through a registered
 * Pipe writer and read back with ReadAsync, while datagram links hand out per-reader whole
 * datagrams. Every wait is bounded by Guard, so a stuck link fails the test instead of hanging it.
 */
using System.Buffers;
using System.IO.Pipelines;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.DataLinks.ConfigurationParameters;
using Xunit;

namespace QuariTix.Toolbox.Tests;

public class DataLinkTests
{
    private static readonly TimeSpan Guard = TimeSpan.FromSeconds(15);

    /// <summary>
    /// All sockets are bound before any is released, so the ports returned are distinct. They are
    /// free only once released, which happens just before they are returned.
    /// </summary>
    internal static int[] FreeUdpPorts(int count)
    {
        var sockets = Enumerable.Range(0, count).Select(_ => new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)).ToList();
        sockets.ForEach(s => s.Bind(new IPEndPoint(IPAddress.Loopback, 0)));
        var ports = sockets.Select(s => ((IPEndPoint)s.LocalEndPoint!).Port).ToArray();
        sockets.ForEach(s => s.Dispose());
        return ports;
    }

    /// <summary>
    /// Reading continues until at least count bytes have arrived, consuming whole buffers. If more
    /// bytes are buffered, the result may be longer than count. Guard cancels the read with
    /// OperationCanceledException.
    /// </summary>
    private static async Task<byte[]> ReadAsync(PipeReader reader, int count)
    {
        using var cts = new CancellationTokenSource(Guard);
        var bytes = new List<byte>();
        while (bytes.Count < count)
        {
            var result = await reader.ReadAsync(cts.Token);
            bytes.AddRange(result.Buffer.ToArray());
            reader.AdvanceTo(result.Buffer.End);
        }
        return bytes.ToArray();
    }

    [Fact]
    public async Task Tcp_ServerAndClientExchangeBytesBothWays()
    {
        // Starting and stopping a listener on port 0 yields a free port for the server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // A link made with its name alone listens once configured as a server.
        var server = new DatalinkTCP("server");
        server.Configure(new DataLinkConfigTcp("127.0.0.1", port, true));
        var client = new DatalinkTCP("client", new DataLinkConfigTcp("127.0.0.1", port));
        var toServer = new Pipe();
        var toClient = new Pipe();
        server.RegisterOutput(toServer.Writer);
        client.RegisterOutput(toClient.Writer);

        // The server starts on the pool while the client retries. The filter lets a
        // DataLinkTestException escape once the server task has ended, so a failed server start is
        // not retried forever.
        var serverStarted = Task.Run(server.Start);
        while (!client.IsStarted)
        {
            // The server may not listen yet.
            try { client.Start(); }
            catch (DataLinkTestException) when (!serverStarted.IsCompleted) { await Task.Delay(20); }
        }
        // Awaiting the task rethrows any exception from the server's Start.
        await serverStarted.WaitAsync(Guard);

        client.Write(new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, await ReadAsync(toServer.Reader, 3));
        await server.WriteAsync(new byte[] { 4, 5 });
        Assert.Equal(new byte[] { 4, 5 }, await ReadAsync(toClient.Reader, 2));

        // A server that closes normally is seen by its client as a lost connection.
        var closed = new TaskCompletionSource();
        // The handler is attached before Stop so the event cannot be missed.
        client.DatalinkForciblyClosed += () => closed.TrySetResult();
        server.Stop();
        Assert.False(server.IsStarted);
        await closed.Task.WaitAsync(Guard);
        client.UnRegisterOutput(toClient.Writer);
        // After the forced close the client counts as stopped.
        Assert.False(client.IsStarted);
    }

    [Fact]
    public async Task Udp_LinksExchangeBytesBothWays()
    {
        var p = FreeUdpPorts(2);
        // The ports are crossed: a sends to p[1], where b receives, and b sends to p[0], where a
        // receives.
        var a = new DatalinkUDP("a", new DataLinkConfigUdp("127.0.0.1", "127.0.0.1", p[1], p[0]));
        var b = new DatalinkUDP("b", new DataLinkConfigUdp("127.0.0.1", "127.0.0.1", p[0], p[1]));
        var toA = new Pipe();
        var toB = new Pipe();
        a.RegisterOutput(toA.Writer);
        b.RegisterOutput(toB.Writer);
        a.Start();
        b.Start();

        await a.WriteAsync(new byte[] { 1, 2 });
        Assert.Equal(new byte[] { 1, 2 }, await ReadAsync(toB.Reader, 2));
        b.Write(new byte[] { 3 });
        Assert.Equal(new byte[] { 3 }, await ReadAsync(toA.Reader, 1));

        a.Stop();
        b.Stop();
    }

    [Fact]
    public async Task UdpDatagram_EveryReaderGetsEveryDatagramWhole()
    {
        int port = FreeUdpPorts(1)[0];
        // No receive IP: the link receives on its send IP, so it hears what it sends.
        var link = new DatalinkUDPDatagram("d", new DataLinkConfigUdp("127.0.0.1", null, port));
        // Both readers are opened before Start. Each receives its own copy of every datagram, in
        // order and with its boundaries kept.
        var readers = new[] { link.OpenDatagramReader(), link.OpenDatagramReader() };
        link.Start();

        link.Write(new byte[] { 1, 2, 3 });
        link.Write(new byte[] { 4 });

        using var cts = new CancellationTokenSource(Guard);
        foreach (var reader in readers)
        {
            Assert.Equal(new byte[] { 1, 2, 3 }, await reader.ReadAsync(cts.Token));
            Assert.Equal(new byte[] { 4 }, await reader.ReadAsync(cts.Token));
        }
        // With no receive IP given, the receive endpoint takes the send address.
        Assert.Equal(IPAddress.Loopback, link.ReceiveEndPoint.Address);
        link.Stop();
    }

    [Fact]
    public void Serial_RefusesUnknownPort()
    {
        var link = new DataLinkSerial("serial", new DataLinkConfigSerial("/dev/ttyNONE0", 115200, 8, StopBits.One, Parity.None));

        // Start fails on a port that does not exist and leaves the link stopped.
        var e = Assert.Throws<DataLinkConfigException>(link.Start);
        Assert.Equal("The given port /dev/ttyNONE0 could not be found.", e.Message);
        Assert.False(link.IsStarted);
    }

    [Fact]
    public async Task Stream_DeliversStreamFromOffset()
    {
        var data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
        // With offset 100, delivery starts at data[100] and runs to the end of the stream.
        var link = new DataLinkStream("stream", new MemoryStream(data), 100);
        var pipe = new Pipe();
        link.RegisterOutput(pipe.Writer);
        link.Start();

        Assert.Equal(data[100..], await ReadAsync(pipe.Reader, data.Length - 100));
        link.Stop();

        // Stop waits for a read in progress, also straight after Start; Dispose stops a started
        // link; a failed read is reported as a lost link.
        var stream = new TestStream();
        var held = new DataLinkStream("held", stream);
        held.Start();
        // Waiting for Reading makes sure Stop is called while a read is actually in progress.
        await stream.Reading.Task.WaitAsync(Guard);
        held.Stop();
        // Active reaches 0 only after the read's finally has run past its Yield. This shows Stop
        // waited for the read to finish, not just cancelled it.
        Assert.Equal(0, stream.Active);
        for (int i = 0; i < 1000; i++) { held.Start(); held.Stop(); }
        held.Start();
        ((IDisposable)held).Dispose();
        Assert.False(held.IsStarted);

        var closed = new TaskCompletionSource();
        // The broken stream throws IOException on its first read, which the link reports through
        // DatalinkForciblyClosed.
        var broken = new DataLinkStream("broken", new TestStream { Broken = true });
        broken.DatalinkForciblyClosed += () => closed.TrySetResult();
        broken.Start();
        await closed.Task.WaitAsync(Guard);
        broken.Stop();
    }

    /// <summary>A read fails at once when Broken, else ends only when cancelled, on another thread.</summary>
    private sealed class TestStream : MemoryStream
    {
        /// <summary>
        /// When true, every read throws at once.
        /// </summary>
        public bool Broken;
        /// <summary>
        /// This counts reads in progress, changed only with Interlocked.
        /// </summary>
        public int Active;
        /// <summary>
        /// Running continuations asynchronously keeps the awaiting test code from running inline
        /// inside ReadAsync.
        /// </summary>
        public readonly TaskCompletionSource Reading = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (Broken) throw new IOException("Device lost.");
            Interlocked.Increment(ref Active);
            Reading.TrySetResult();
            // The read ends only when ct is cancelled, which throws instead of returning 0.
            try { await Task.Delay(Timeout.Infinite, ct); return 0; }
            finally { await Task.Yield(); Interlocked.Decrement(ref Active); }
        }
    }

    [Fact]
    public async Task FileStream_ReplaysFileInOrderWithStepRestartAndExhausted()
    {
        var path = Path.GetTempFileName();
        // i * 7 wraps in the byte cast, so the pattern repeats, e.g. i = 37 gives 259 % 256 = 3.
        var data = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(path, data);
        try
        {
            // 5000 B/s gives 100-byte chunks.
            var link = new DataLinkFileStream("replay", new DataLinkConfigFileStream(path, 5000));
            var exhausted = new TaskCompletionSource();
            link.Exhausted += (_, _) => exhausted.TrySetResult();
            var pipe = new Pipe();
            link.RegisterOutput(pipe.Writer);
            // Pausing before Start means nothing is sent until Step, which sends exactly one
            // 100-byte chunk.
            link.Pause();
            link.Start();

            link.Step();
            Assert.Equal(data[..100], await ReadAsync(pipe.Reader, 100));

            // Restart takes effect asynchronously, so Position is polled until it is 0, bounded by
            // Guard.
            link.Restart();
            using (var cts = new CancellationTokenSource(Guard))
                while (link.Position != 0) await Task.Delay(10, cts.Token);
            link.Resume();
            // After the restart the whole file arrives again from byte 0. The first chunk was
            // already consumed, so all 1000 bytes are expected.
            Assert.Equal(data, await ReadAsync(pipe.Reader, data.Length));

            await exhausted.Task.WaitAsync(Guard);
            Assert.True(link.IsFinished);
            link.Stop();
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Configure_RaisesEventsRestartsAndCanBeCancelled()
    {
        // p[0] is the send port, p[1] the first receive port and p[2] the receive port after
        // reconfiguring.
        var p = FreeUdpPorts(3);
        var link = new DatalinkUDP("r", new DataLinkConfigUdp("127.0.0.1", "127.0.0.1", p[0], p[1]));
        var pipe = new Pipe();
        link.RegisterOutput(pipe.Writer);
        link.Start();
        using var sender = new UdpClient();
        // A separate UdpClient sends to the receive port to prove the link is listening there.
        sender.Send([1], new IPEndPoint(IPAddress.Loopback, p[1]));
        Assert.Equal(new byte[] { 1 }, await ReadAsync(pipe.Reader, 1));

        var config = new DataLinkConfigUdp("127.0.0.1", "127.0.0.1", p[0], p[1]);
        var properties = new List<string?>();
        config.PropertyChanged += (_, e) => properties.Add(e.PropertyName);
        config.IsChanged = false;
        config.ReceivePort = p[2];
        // Setting ReceivePort raises PropertyChanged once with that name and marks the config as
        // changed.
        Assert.Equal(["ReceivePort"], properties);
        Assert.True(config.IsChanged);

        var events = new List<string>();
        bool cancel = false;
        link.ConfigChanging += (_, e) => { events.Add("changing"); e.Cancel = cancel; };
        link.ConfigChanged += (_, _) => events.Add("changed");
        link.ConfigChangeApplied += (_, _) => events.Add("applied");
        // Configuring a running link raises the three events in order and restarts it with the new
        // config.
        link.Configure(config);
        Assert.Equal(["changing", "changed", "applied"], events);

        // The pipe registered before the restart is fed again.
        sender.Send([2], new IPEndPoint(IPAddress.Loopback, p[2]));
        Assert.Equal(new byte[] { 2 }, await ReadAsync(pipe.Reader, 1));

        cancel = true;
        // Setting e.Cancel in ConfigChanging makes Configure throw. The old config is kept and the
        // link keeps running.
        Assert.Throws<OperationCanceledException>(() => link.Configure(new DataLinkConfigUdp("127.0.0.1", "127.0.0.1", p[0], p[1])));
        Assert.Same(config, link.Config);
        Assert.True(link.IsStarted);
        link.Stop();
    }

    [Fact]
    public void TestConnection_TellsWhetherConfigReachesTarget()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;

        // TestConnection succeeds only while the listener is running. Port 0 gives false here
        // rather than the exception the constructor throws below.
        Assert.True(DataLink.TestConnection<DatalinkTCP>(new DataLinkConfigTcp("127.0.0.1", port)));
        Assert.False(DataLink.TestConnection<DatalinkTCP>(new DataLinkConfigTcp("127.0.0.1", 0)));
        listener.Stop();
        Assert.False(DataLink.TestConnection<DatalinkTCP>(new DataLinkConfigTcp("127.0.0.1", port)));
    }

    [Fact]
    public void ConfigVerification_RefusesBadParametersWithMessages()
    {
        // VerifyParameters throws a DataLinkConfigException carrying the message that is returned.
        string Refusal(DataLinkConfig config) => Assert.Throws<DataLinkConfigException>(config.VerifyParameters).Message;

        Assert.Equal("Invalid IP address.", Refusal(new DataLinkConfigTcp("host", 1)));
        Assert.Equal("Port numbers must be between 1 and 65535.", Refusal(new DataLinkConfigUdp("127.0.0.1", null, 70000)));
        Assert.Equal("The given data bits value of 9 is not supported.", Refusal(new DataLinkConfigSerial("COM1", 9600, 9, StopBits.One, Parity.None)));
        Assert.Equal("Bytes per second must be greater than 0.", Refusal(new DataLinkConfigFileStream("x.bin", 0)));

        // A constructor given a bad config throws InvalidOperationException, with the config error
        // as its inner exception.
        var e = Assert.Throws<InvalidOperationException>(() => new DatalinkTCP("t", new DataLinkConfigTcp("127.0.0.1", 0)));
        Assert.IsType<DataLinkConfigException>(e.InnerException);
    }

    /// <summary>
    /// RxGapLogger reads PROTOLITH_RXLOG once, when any test first receives a frame, so the switch
    /// is set as the test assembly loads; the whole run then logs into its own temp folder.
    /// </summary>
    [ModuleInitializer]
    internal static void EnableRxGapLogging()
    {
        Environment.SetEnvironmentVariable("PROTOLITH_RXLOG", "1");
        RxGapLogger.OutputDirectory = Directory.CreateTempSubdirectory("rxgaps-").FullName;
    }

    [Fact]
    public void RxGapLogger_WritesSummaryPerChannel()
    {
        // Counts are per channel gaps between receptions. Three receptions on "udp a" give 2 gaps
        // and two on "tcp,b" give 1, since the first reception has no gap before it.
        foreach (var channel in new[] { "udp a", "tcp,b", "udp a", "tcp,b", "udp a" })
            RxGapLogger.Record(channel);
        RxGapLogger.Dump();

        // The test expects exactly one summary file in this run's folder.
        var lines = File.ReadAllLines(Directory.GetFiles(RxGapLogger.OutputDirectory!, "rxgaps-summary-*.csv").Single());
        Assert.Equal("window_end,channel,count,mean_ms,p50_ms,p95_ms,p99_ms,max_ms,peaks,peak_threshold_ms", lines[0]);
        Assert.Single(lines, l => l.Contains(",udp a,2,"));
        // The channel name contains a comma, so it is quoted in the CSV.
        Assert.Single(lines, l => l.Contains(",\"tcp,b\",1,"));
    }
}
