using System;
using System.Net.Sockets;

namespace QuariTix.Toolbox.DataLinks.ConfigurationParameters;

/// <summary>
/// Configuration of a <see cref="DataLink" /> to be used with <see cref="DatalinkUDP" />.
/// </summary>
public sealed class DataLinkConfigUdp : DataLinkConfigEthernet
{
    /// <summary>
    /// Creates instance of the DataLinkConfigUdp with specified parameters.
    /// </summary>
    /// <param name="ip">IP address used for both sending and receiving.</param>
    public DataLinkConfigUdp(string ip)
        : base(ip)
    {
    }

    /// <summary>
    /// Creates instance of the DataLinkConfigUdp with specified parameters.
    /// </summary>
    /// <param name="sendIp">IP address used for sending (and receiving if "receive-only IP address" is empty).</param>
    /// <param name="receiveIp">IP address used for receiving. Overrides "send IP address".</param>
    public DataLinkConfigUdp(string sendIp, string? receiveIp, int port) : base(sendIp, port, port)
    {
        ReceiveIp = receiveIp;
    }

    /// <summary>
    /// Creates instance of the DataLinkConfigUdp with specified parameters.
    /// </summary>
    /// <param name="sendIp">IP address used for sending.</param>
    /// <param name="receiveIp">IP address used for receiving. Can be empty string.</param>
    /// <param name="sendPort">Port used for sending.</param>
    /// <param name="recievePort">Port used for receiving.</param>
    public DataLinkConfigUdp(string sendIp, string receiveIp, int sendPort, int recievePort) : base(sendIp, sendPort,
        recievePort)
    {
        ReceiveIp = receiveIp;
    }

    /// <summary>
    /// Creates instance of the DataLinkConfigUdp with specified parameters.
    /// </summary>
    /// <param name="sendIp">IP address used for sending.</param>
    /// <param name="receiveIp">IP address used for receiving. Can be empty string.</param>
    /// <param name="sendPort">Port used for sending.</param>
    /// <param name="recievePort">Port used for receiving.</param>
    /// <param name="sendBufferSize">Size of the send buffer. Optimal for some data links only.</param>
    /// <param name="recBufferSize">Size of the receiving buffer. Optimal for some data links only.</param>
    public DataLinkConfigUdp(string sendIp, string receiveIp, int sendPort, int recievePort, int sendBufferSize,
        int recBufferSize) : base(sendIp, sendPort, recievePort, sendBufferSize, recBufferSize)
    {
        ReceiveIp = receiveIp;
    }

    // Private parameter storage

    private string? _receiveIp;

    // Public properties

    /// <summary>
    /// Configuration parameter 'SendIp', also aliased as 'IpAddress'.
    /// Represents IP address used for sending.
    /// </summary>
    [DataLinkConfigParameter]
    public string SendIp
    {
        // This is a read-only alias of Ip, so it changes only when Ip does.
        get => Ip;
    }

    /// <summary>
    /// Configuration parameter 'ReceiveIp'.
    /// Represents IP address used for receiving.
    /// </summary>
    [DataLinkConfigParameter]
    public string ReceiveIp
    {
        // This holds null after the single-address constructor or a null receiveIp. The ! only
        // silences the nullable warning, so callers can still get null here.
        get => _receiveIp!;
        set
        {
            // The comparison is ordinal and exact. Null and an empty string differ, so setting ""
            // over null counts as a change.
            if (string.Equals(_receiveIp, value, StringComparison.Ordinal))
                return;

            // The order matches the TCP setter: store the value, mark the configuration as
            // changed, then notify.
            _receiveIp = value;
            IsChanged = true;

            OnPropertyChanged(EventArgsCache.ReceiveIp);
        }
    }

    // Overrides

    /// <inheritdoc />
    protected override void DoVerifyConnection()
    {
        try
        {
            // Connecting a UDP socket sends nothing. It only resolves the host and fixes a default
            // remote endpoint, so this catches bad addresses or ports, not an unreachable peer.
            // Only Ip and SendPort are checked.
            using var udpClient = new UdpClient(Ip, SendPort);
            udpClient.Client.ReceiveTimeout = 1000; // 1-second checking time
        }
        catch (Exception e)
        {
            // Any failure, including name resolution, is rethrown as DataLinkConfigException with
            // the original exception kept as the inner exception.
            throw new DataLinkConfigException(
                "UDP connection check failed. Please verify the address and port.", e);
        }
    }
}
