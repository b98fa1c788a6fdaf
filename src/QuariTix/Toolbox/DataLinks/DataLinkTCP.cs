using System.Net;
using System.Net.Sockets;

using QuariTix.Toolbox.DataLinks.ConfigurationParameters;

namespace QuariTix.Toolbox.DataLinks;

/// <summary>
/// Defines a TCP data link.
/// </summary>
/// <remarks>
/// TCP provides reliable, ordered delivery over a byte stream. Because TCP is a stream
/// protocol, a single <see cref="DataLinkStreamBase.ReadBytes"/> call may return fewer
/// bytes than the caller requested; framing must be implemented by the caller if
/// message boundaries are required.
/// </remarks>
public class DatalinkTCP : DataLinkStreamBase, IDataLinkEthernet
{
    #region Private Members

    /// <summary>
    /// Set once Dispose has run, so a second Dispose call does not try to release the socket again.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Timeout in milliseconds for the TCP three-way handshake (server accept or
    /// client connect).
    /// </summary>
    private const int ConnectionTimeoutMs = 10000;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes an instance of the <see cref="DatalinkTCP"/> class.
    /// </summary>
    /// <param name="name">The unique name for this TCP instance.</param>
    public DatalinkTCP(string name)
        : this(name, null)
    {
    }

    /// <summary>
    /// Initializes an instance of the <see cref="DatalinkTCP"/> class given connection
    /// information.
    /// </summary>
    /// <param name="name">The name of the datalink.</param>
    /// <param name="ip">The IP address to connect.</param>
    /// <param name="portEth">The port number.</param>
    /// <param name="isServer">
    /// True to listen for connections; False to initiate connections.
    /// </param>
    public DatalinkTCP(
        string name,
        string ip,
        int portEth,
        bool isServer = false)
        : this(name, new DataLinkConfigTcp(ip, portEth, isServer), null)
    {
    }

    /// <summary>
    /// Initializes an instance of the <see cref="DatalinkTCP"/> class given connection
    /// information and a receive buffer size.
    /// </summary>
    /// <param name="name">The name of the datalink.</param>
    /// <param name="ip">The IP address to connect.</param>
    /// <param name="portEth">The port number.</param>
    /// <param name="bufferLen">The receive buffer size in bytes.</param>
    /// <param name="isServer">
    /// True to listen for connections; False to initiate connections.
    /// </param>
    public DatalinkTCP(
        string name,
        string ip,
        int portEth,
        int bufferLen,
        bool isServer = false)
        : this(
            name,
            new DataLinkConfigTcp(ip, portEth, isServer),
            bufferLen)
    {
    }

    /// <summary>
    /// Initializes an instance of the <see cref="DatalinkTCP"/> class given a TCP
    /// configuration.
    /// </summary>
    /// <param name="name">The name of the datalink.</param>
    /// <param name="config">The TCP configuration to use.</param>
    public DatalinkTCP(string name, DataLinkConfigTcp config)
        : this(name, config, null)
    {
    }

    /// <summary>
    /// Initializes an instance of the <see cref="DatalinkTCP"/> class given a TCP
    /// configuration and a receive buffer size.
    /// </summary>
    /// <param name="name">The name of the datalink.</param>
    /// <param name="config">The TCP configuration to use.</param>
    /// <param name="bufferLen">The receive buffer size in bytes.</param>
    public DatalinkTCP(
        string name,
        DataLinkConfigTcp config,
        int? bufferLen)
        : base(name, config, bufferLen)
    {
        // IsServer is resolved here once the base constructor has assigned Config.
        IsServer = (config?.IsTcpServer) ?? false;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the IP address reported by the current configuration.
    /// </summary>
    public string Ip
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the connection port.
    /// </summary>
    public int SendPort
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the receive port. For TCP this is also the connection port, as
    /// TCP is bidirectional over a single socket.
    /// </summary>
    public int ReceivePort
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the parsed IP address.
    /// </summary>
    public IPAddress IpAddress
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the remote endpoint used as the connection destination.
    /// </summary>
    /// <remarks>
    /// For a TCP server this property is set during <see cref="InitializeResources"/>
    /// but no socket is bound until a client connects, at which point the accepted
    /// socket's remote endpoint is the authoritative value.
    /// </remarks>
    public IPEndPoint SendEndPoint
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the local endpoint this instance listens on (server mode) or
    /// connects to (client mode).
    /// </summary>
    public IPEndPoint ReceiveEndPoint
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the connected socket.
    /// </summary>
    /// <remarks>
    /// Kept as an alias of <see cref="Socket"/>. For TCP there is only one socket in
    /// use; this is not a separate datagram send/receive pair.
    /// </remarks>
    public Socket SendSocket
    {
        // The setter replaces Socket itself, so assigning SendSocket also changes ReceiveSocket
        // and Socket.
        get => Socket;
        set => Socket = value;
    }

    /// <summary>
    /// Gets or sets the connected socket.
    /// </summary>
    /// <remarks>
    /// Kept as an alias of <see cref="Socket"/>. For TCP there is only one socket in
    /// use; this is not a separate datagram send/receive pair.
    /// </remarks>
    public Socket ReceiveSocket
    {
        get => Socket;
        set => Socket = value;
    }

    /// <summary>
    /// Gets or sets the TCP socket.
    /// </summary>
    public Socket Socket
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets a value indicating whether this instance listens for an inbound
    /// connection (true) rather than initiating one (false).
    /// </summary>
    public bool IsServer
    {
        get;
        set;
    }

    /// <summary>
    /// Gets a value indicating whether changing this datalink's configuration while
    /// active requires stopping and restarting it.
    /// </summary>
    protected override bool RequiresRestartOnConfigChanged => true;

    /// <summary>
    /// Gets a value indicating whether the datalink can read data.
    /// </summary>
    public override bool IsReadable => Socket != null && Socket.Connected;

    /// <summary>
    /// Gets a value indicating whether the datalink can be written to.
    /// </summary>
    public override bool IsWritable => Socket != null && Socket.Connected;

    /// <summary>
    /// Gets the connected TCP stream, or <see cref="Stream.Null"/> when not connected.
    /// </summary>
    public override Stream Stream
    {
        get
        {
            // Reports Stream.Null until a connection exists, so callers get an empty stream
            // instead of a null reference.
            if (Socket == null ||
                !Socket.Connected)
            {
                return Stream.Null;
            }

            // Each access wraps the socket in a new NetworkStream. ownsSocket is false, so
            // disposing that wrapper leaves Socket open. The socket's lifetime belongs to
            // FinalizeResources.
            return new NetworkStream(Socket, ownsSocket: false);
        }
    }


    #endregion

    #region Public Functions

    /// <summary>
    /// Returns a string that represents the current datalink settings.
    /// </summary>
    /// <returns>A string that represents the current datalink settings.</returns>
    public override string ToString()
    {
        // Before InitializeResources has run, Ip is null and ReceivePort is 0, so only the mode
        // text carries information.
        return $"TCP {(IsServer ? "Server" : "Client")} <{Ip}:{ReceivePort}>";
    }

    #endregion

    #region Base Overrides

    /// <summary>
    /// Initializes the resources used by this datalink.
    /// </summary>
    protected override void InitializeResources()
    {
        // Any DataLinkConfigEthernet is accepted, not just DataLinkConfigTcp. A null Config fails
        // this pattern match too. DataLinkConfigException is an IUserFacingException, so Start
        // rethrows it without wrapping.
        if (!(Config is DataLinkConfigEthernet ethernetConfig))
        {
            throw new DataLinkConfigException(
                "Invalid configuration type for DatalinkTCP.");
        }

        // DataLinkException is not an IUserFacingException, so Start wraps this one in a second
        // DataLinkException.
        if (Socket != null &&
            Socket.Connected)
        {
            throw new DataLinkException(
                "Socket is already connected.");
        }

        // Assign Configuration Parameters.
        Ip = ethernetConfig.Ip;
        // The ports and the TCP mode are copied on every start, so a new configuration takes
        // effect after the restart that Configure performs.
        SendPort = ethernetConfig.SendPort;
        ReceivePort = ethernetConfig.ReceivePort;
        IsServer = (ethernetConfig as DataLinkConfigTcp)?.IsTcpServer ?? IsServer;

        try
        {
            // A malformed address throws FormatException, which is turned into a config error
            // here. A null Ip throws ArgumentNullException instead, and Start wraps that as a
            // DataLinkException.
            IpAddress = IPAddress.Parse(Ip);
        }
        catch (FormatException x)
        {
            throw new DataLinkConfigException(
                $"The IP address '{Ip}' is not valid.",
                x);
        }

        SendEndPoint = new IPEndPoint(IpAddress, SendPort);
        // Both modes open the connection on ReceiveEndPoint, that is Ip:ReceivePort. A server
        // binds to it and a client connects to it.
        ReceiveEndPoint = new IPEndPoint(IpAddress, ReceivePort);

        // Both branches block for up to ConnectionTimeoutMs. Start holds SyncRoot for that whole
        // time.
        if (IsServer)
        {
            InitializeServer();
            return;
        }

        InitializeClient();
    }

    /// <summary>
    /// Discards the TCP socket resources used by this datalink.
    /// </summary>
    protected override void FinalizeResources()
    {
        // The null check lets Stop and Dispose both call this method. Whichever runs second finds
        // nothing to release.
        if (Socket != null)
        {
            try
            {
                // Shutdown is attempted only on a connected socket. Any SocketException it raises
                // is absorbed below.
                if (Socket.Connected)
                {
                    Socket.Shutdown(SocketShutdown.Both);
                }
            }
            catch (SocketException)
            {
                // The peer may already have closed the connection; shutdown is
                // best-effort during teardown.
            }
            finally
            {
                // This sits in finally, so the socket is released even when Shutdown throws.
                Socket.Dispose();
            }

            // Clearing the field makes IsReadable and IsWritable false and turns ReadBytes and
            // WriteBytes into no-ops.
            Socket = null;
        }
    }

    /// <summary>
    /// Reads bytes from the TCP stream into the given memory buffer.
    /// </summary>
    /// <param name="memory">Where the bytes will be read into.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    protected override async Task<int> ReadBytes(
        Memory<byte> memory,
        CancellationToken cancellationToken)
    {
        // Returns 0 with no connection. ReadWorker ignores zero-length reads and calls again, so
        // the loop does not end here.
        if (Socket == null ||
            !Socket.Connected)
        {
            return 0;
        }

        // A socket failure wrapped in IOException is rethrown as OperationCanceledException.
        // ReadWorker raises DatalinkForciblyClosed for any exception that ends the read, but only
        // while Stop has not cancelled its token.
        try
        {
            // TCP may return fewer bytes than memory.Length. Each returned count is published as
            // one separate chunk.
            var bytesRead = await Stream.ReadAsync(memory, cancellationToken)
                                        .ConfigureAwait(false);
            // Zero bytes into a non-empty buffer means the peer closed the connection normally,
            // which ends the read as a lost connection too.
            if (bytesRead == 0 && !memory.IsEmpty)
            {
                throw new OperationCanceledException("TCP connection closed by the remote end.");
            }

            return bytesRead;
        }
        catch (IOException iox) when (iox.InnerException is SocketException sx)
        {
            // Normalize provider-native network failure to the cross-transport
            // exception type.
            throw new OperationCanceledException(
                "TCP connection lost: " + sx.Message,
                iox);
        }
    }

    /// <summary>
    /// Writes bytes to the TCP stream from the given memory buffer.
    /// </summary>
    /// <param name="memory">Where the bytes will be written from.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    protected override async Task WriteBytes(
        ReadOnlyMemory<byte> memory,
        CancellationToken cancellationToken)
    {
        // Writes on an unconnected link return without error, so a caller cannot tell they were
        // dropped.
        if (Socket == null ||
            !Socket.Connected)
        {
            return;
        }

        try
        {
            // Stream gives a fresh wrapper here as well, which does not own the socket.
            await Stream.WriteAsync(memory, cancellationToken)
                        .ConfigureAwait(false);
        }
        catch (IOException iox) when (iox.InnerException is SocketException)
        {
            // A send failure means the peer is gone; the receive loop will throw
            // OperationCanceledException and map to the "datalink closed" event,
            // so send failures are absorbed silently.
        }
    }

    /// <summary>
    /// Tests whether the datalink is able to connect to its target.
    /// </summary>
    /// <remarks>
    /// TCP itself has no notion of a remote independently of an open connection, so a
    /// successful start (which completes only after the three-way handshake) is
    /// sufficient evidence of reachability. The base class wraps this in a
    /// full Start/Stop cycle regardless.
    /// </remarks>
    protected override void TestConnection()
    {
        // Nothing further to verify: the handshake itself proved connectivity.
    }

    /// <summary>
    /// Returns the symbol rate.
    /// </summary>
    /// <returns>The symbol rate for this kind of datalink.</returns>
    /// <remarks>Always -1 since TCP is not symbol-based.</remarks>
    public override float GetSymbolRate() => -1;

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        // Returns on repeat calls, so FinalizeResources and the base Dispose each run only once.
        if (_disposed)
        {
            return;
        }

        if (disposing)
        {
            // The socket is closed here before base.Dispose releases the reader task, the
            // cancellation source and the receive buffer.
            FinalizeResources();
        }

        _disposed = true;
        base.Dispose(disposing);
    }

    #endregion

    #region Private Implementation

    /// <summary>
    /// Listens on the configured local endpoint, waiting for a single incoming
    /// connection, and accepts it as the datalink's transport socket.
    /// </summary>
    private void InitializeServer()
    {
        // AddressFamily.InterNetwork restricts both the listener and the client to IPv4 addresses.
        Socket listener = new Socket(
            AddressFamily.InterNetwork,
            SocketType.Stream,
            ProtocolType.Tcp);

        // ReuseAddress must be set before Bind to take effect. It lets the port be bound again
        // soon after a previous listener on it was closed.
        listener.SetSocketOption(
            SocketOptionLevel.Socket,
            SocketOptionName.ReuseAddress,
            optionValue: true);

        try
        {
            // Binds to Ip:ReceivePort. An address that is not local to this machine fails here
            // with a SocketException.
            listener.Bind(ReceiveEndPoint);
        }
        catch (SocketException x)
        {
            // The listener lives only in a local and is never stored in Socket, so every failure
            // path has to dispose it here.
            listener.Dispose();

            // DataLinkTestException is user-facing, so Start passes this message through
            // unchanged.
            throw new DataLinkTestException(
                $"Could not start the TCP server on {ReceiveEndPoint}: " +
                $"{x.SocketErrorCode}. " +
                $"The port may already be in use.",
                x);
        }

        // The backlog is 10, but only the first connection is accepted. Connections still queued
        // are dropped when the listener is disposed.
        listener.Listen(backlog: 10);

        Console.WriteLine($"[TCP Server] Listening on {ReceiveEndPoint}");

        Socket accepted;
        // The source cancels itself after ConnectionTimeoutMs, which bounds the wait for a client.
        using (CancellationTokenSource cts =
            new CancellationTokenSource(ConnectionTimeoutMs))
        {
            try
            {
                // This blocks the calling thread until a client arrives. A timeout surfaces as
                // OperationCanceledException from the cancelled token.
                accepted = listener.AcceptAsync(cts.Token)
                                   .AsTask()
                                   .GetAwaiter()
                                   .GetResult();
            }
            catch (OperationCanceledException)
            {
                listener.Dispose();

                // Integer division: 10000 / 1000 gives "10 seconds". A value like 2500 would print
                // 2.
                throw new DataLinkTestException(
                    $"The TCP connection timed out after " +
                    $"{ConnectionTimeoutMs / 1000} seconds.");
            }
            catch (SocketException x)
            {
                listener.Dispose();

                throw new DataLinkTestException(
                    $"The TCP server failed while accepting a connection on " +
                    $"{ReceiveEndPoint}: {x.SocketErrorCode}.",
                    x);
            }
        }

        // Options are applied to the accepted socket, after the accept. On the client side they
        // are applied before connecting.
        ConfigureSocket(accepted);
        // Socket is assigned only after a successful accept. On any failure it keeps its previous
        // value.
        Socket = accepted;

        Console.WriteLine(
            $"[TCP Server] Client connected from {accepted.RemoteEndPoint}");

        // Only one peer is expected; stop listening once it has arrived.
        listener.Dispose();
    }

    /// <summary>
    /// Initiates an outbound connection to the configured remote endpoint.
    /// </summary>
    private void InitializeClient()
    {
        Socket connected = new Socket(
            AddressFamily.InterNetwork,
            SocketType.Stream,
            ProtocolType.Tcp);

        // Options are set before ConnectAsync, so they are already in force when the connection is
        // made.
        ConfigureSocket(connected);

        using (CancellationTokenSource cts =
            new CancellationTokenSource(ConnectionTimeoutMs))
        {
            try
            {
                // Connects to Ip:ReceivePort. SendPort plays no part in establishing the
                // connection.
                connected.ConnectAsync(ReceiveEndPoint, cts.Token)
                         .AsTask()
                         .GetAwaiter()
                         .GetResult();
            }
            catch (OperationCanceledException)
            {
                // Disposing the socket on timeout also abandons the pending connect attempt.
                connected.Dispose();

                throw new DataLinkTestException(
                    $"The TCP connection timed out after " +
                    $"{ConnectionTimeoutMs / 1000} seconds.");
            }
            catch (SocketException x)
            {
                connected.Dispose();

                throw new DataLinkTestException(
                    $"Could not connect to {ReceiveEndPoint}: " +
                    $"{x.SocketErrorCode}. " +
                    $"Verify the server is running and reachable.",
                    x);
            }
        }

        Console.WriteLine($"[TCP Client] Connected to {ReceiveEndPoint}");

        // Assigned only after the handshake, so a failed connect leaves IsReadable and IsWritable
        // false.
        Socket = connected;
    }

    /// <summary>
    /// Applies common socket options used by both the server-accepted and the
    /// client-initiated socket.
    /// </summary>
    private static void ConfigureSocket(Socket sock)
    {
        // Nagle's algorithm would otherwise delay small sends to batch them; test
        // packets are latency-sensitive and typically many small writes, so disable
        // it to emulate the packet-at-a-time behaviour UDP provides for free.
        sock.NoDelay = true;

        // Fixed OS-level buffer sizes.
        sock.ReceiveBufferSize = 8192;
        // These are OS buffers of 8192 bytes each way. They are separate from the DataLink receive
        // buffer (default 4096), which limits how many bytes one ReadBytes call returns.
        sock.SendBufferSize = 8192;

        // Use synchronous timeouts alongside async I/O to cap how long any
        // individual blocking native call (send/recv) can stall during shutdown —
        // the native socket operation cannot be cancelled by a .NET
        // CancellationToken. 5 seconds is long enough that a quiet TCP link will
        // not spuriously time out, while still bounding shutdown latency.
        sock.ReceiveTimeout = 5000;
        sock.SendTimeout = 5000;
    }

    #endregion
}
