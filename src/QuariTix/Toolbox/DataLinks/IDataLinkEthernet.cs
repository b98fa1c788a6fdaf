using System.Net;
using System.Net.Sockets;

namespace QuariTix.Toolbox.DataLinks;

/// <summary>
/// Parameters of an Ethernet connection, used with a <see cref="DatalinkTCP" /> and <see cref="DatalinkUDP" />.
/// </summary>
public interface IDataLinkEthernet
{
    /// <summary>
    /// Configuration parameter 'IpAddress'.
    /// Alias for the <see cref="DataLinkConfigUdp.SendIp" />.
    /// Sequential calls to get this value are not guaranteed to return the same result
    /// if the configuration instance is modified from outside of the thread, owning the object.
    /// </summary>
    string Ip { get; set; }

    /// <summary>
    /// Port for sending packets.
    /// </summary>
    int SendPort { get; set; }

    /// <summary>
    /// Port for receiving packets.
    /// </summary>
    int ReceivePort { get; set; }

    // Public properties

    /// <summary>
    /// IP address, derived from the "Ip" string.
    /// </summary>
    IPAddress? IpAddress { get; set; }
    
    /// <summary>
    /// End point for receiving packets.
    /// </summary>
    IPEndPoint? ReceiveEndPoint { get; set; }
    
    /// <summary>
    /// End point for sending packets.
    /// </summary>
    IPEndPoint? SendEndPoint { get; set; }
    
    /// <summary>
    /// Socket for sending packets.
    /// </summary>
    Socket? SendSocket { get; set; }
    
    /// <summary>
    /// Socket for receiving packets.
    /// </summary>
    Socket? ReceiveSocket { get; set; }
}
