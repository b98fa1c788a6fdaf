using System.Threading.Channels;

namespace QuariTix.Toolbox.DataLinks;

/// <summary>
/// Interface for reading datagram from the data link.
/// </summary>
public interface IDatagramDataLink
{
    /// <summary>
    /// Opens a new channel reader for reading datagrams.
    /// Cancel it with a "using" directive.
    /// </summary>
    /// <returns>ChannelReader that reads byte arrays.</returns>
    ChannelReader<byte[]> OpenDatagramReader();

    /// <summary>
    /// Closes the specified datagram reader without closing the data link itself.
    /// </summary>
    /// <param name="reader">Datagram reader to close.</param>
    void CloseDatagramReader(ChannelReader<byte[]> reader);
}
