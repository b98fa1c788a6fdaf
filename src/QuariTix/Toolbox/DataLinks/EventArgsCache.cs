/*
 * Holds one shared PropertyChangedEventArgs for each configuration property, so setters such as
 * IsTcpServer and ReceiveIp can pass a cached instance to OnPropertyChanged instead of allocating
 * new arguments on every change.
 */
using System.ComponentModel;

namespace QuariTix.Toolbox.DataLinks;

internal static class EventArgsCache
{
    /// <summary>
    /// Here nameof refers to the field being declared, so each instance carries the field's own
    /// name; any new entry must be named exactly like the property it reports.
    /// </summary>
    public static readonly PropertyChangedEventArgs Baudrate = new(nameof(Baudrate));
    public static readonly PropertyChangedEventArgs DataBits = new(nameof(DataBits));
    public static readonly PropertyChangedEventArgs Ip = new(nameof(Ip));
    public static readonly PropertyChangedEventArgs IsTcpServer = new(nameof(IsTcpServer));
    public static readonly PropertyChangedEventArgs Parity = new(nameof(Parity));
    public static readonly PropertyChangedEventArgs PortName = new(nameof(PortName));
    public static readonly PropertyChangedEventArgs ReceiveBufferSize = new(nameof(ReceiveBufferSize));
    public static readonly PropertyChangedEventArgs ReceiveIp = new(nameof(ReceiveIp));
    public static readonly PropertyChangedEventArgs ReceivePort = new(nameof(ReceivePort));
    public static readonly PropertyChangedEventArgs SendBufferSize = new(nameof(SendBufferSize));
    public static readonly PropertyChangedEventArgs SendPort = new(nameof(SendPort));
    public static readonly PropertyChangedEventArgs StopBits = new(nameof(StopBits));
}
