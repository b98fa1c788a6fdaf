namespace QuariTix.Toolbox.DataLinks.ConfigurationParameters;

/// <summary>
/// Configuration of a <see cref="DataLink" /> to be used with <see cref="DatalinkTCP" />.
/// </summary>
public sealed class DataLinkConfigTcp: DataLinkConfigEthernet
{
    /// <summary>
    /// Creates instance of the DataLinkConfigTcp with specified parameters.
    /// </summary>
    /// <param name="ip">IP address used for both sending and receiving.</param>
    public DataLinkConfigTcp(string ip)
        : base(ip)
    {
        // _isTcpServer already starts false, so with the default value this assignment returns at
        // the equality check: IsChanged stays unset and no event is raised.
        IsTcpServer = DefaultIsTcpServer;
    }

    /// <summary>
    /// Creates instance of the DataLinkConfigTcp with specified parameters.
    /// </summary>
    /// <param name="ip">IP address used for both sending and receiving.</param>
    /// <param name="port">Common port to be used for both sending and receiving.</param>
    /// <param name="isTcpServer">True to use as a TCP server, false to use as a TCP client. Default is false.</param>
    public DataLinkConfigTcp(string ip, int port, bool isTcpServer = DefaultIsTcpServer)
        : base(ip, port, port)
    {
        // This goes through the setter, so passing true sets IsChanged and raises PropertyChanged
        // before construction finishes. Passing false changes nothing.
        IsTcpServer = isTcpServer;
    }

    /// <summary>
    /// Creates instance of the DataLinkConfigTcp with specified parameters.
    /// </summary>
    /// <param name="ip">IP address used for both sending and receiving.</param>
    /// <param name="sendPort">Port used for sending.</param>
    /// <param name="recievePort">Port used for receiving.</param>
    /// <param name="isTcpServer">True to use as a TCP server, false to use as a TCP client. Default is false.</param>
    public DataLinkConfigTcp(string ip, int sendPort, int recievePort, bool isTcpServer = DefaultIsTcpServer)
        : base(ip, sendPort, recievePort)
    {
        IsTcpServer = isTcpServer;
    }

    /// <summary>
    /// Creates instance of the DataLinkConfigTcp with specified parameters.
    /// </summary>
    /// <param name="ip">IP address used for both sending and receiving.</param>
    /// <param name="sendPort">Port used for sending.</param>
    /// <param name="recievePort">Port used for receiving.</param>
    /// <param name="sendBufferSize">Size of the send buffer. Optimal for some data links only.</param>
    /// <param name="recBufferSize">Size of the receiving buffer. Optimal for some data links only.</param>
    /// <param name="isTcpServer">True to use as a TCP server, false to use as a TCP client. Default is false.</param>
    public DataLinkConfigTcp(string ip, int sendPort, int recievePort, int sendBufferSize, int recBufferSize, bool isTcpServer = DefaultIsTcpServer)
        : base(ip, sendPort, recievePort, sendBufferSize, recBufferSize)
    {
        IsTcpServer = isTcpServer;
    }

    // Private parameter storage

    private bool _isTcpServer;

    // Defaults

    private const bool DefaultIsTcpServer = false;

    // Public properties

    /// <summary>
    /// Configuration parameter 'IsTcpServer'.
    /// Set to True to use as a TCP server, false to use as a TCP client.
    /// </summary>
    [DataLinkConfigParameter]
    public bool IsTcpServer
    {
        get => _isTcpServer;
        set
        {
            // Assigning the current value must not mark the configuration as changed or notify
            // listeners.
            if (_isTcpServer == value)
                return;

            // The field is stored before IsChanged and the event, so handlers that read
            // IsTcpServer see the new value.
            _isTcpServer = value;
            IsChanged = true;

            // The shared cached args avoid allocating a new PropertyChangedEventArgs on every
            // change.
            OnPropertyChanged(EventArgsCache.IsTcpServer);
        }
    }

    // Overrides

    /// <inheritdoc />
    protected override void DoVerifyConnection()
    {
        // Do nothing
    }
}
