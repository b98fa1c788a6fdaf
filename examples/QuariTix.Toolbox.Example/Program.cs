/*
 * Two devices are wired back to back over loopback UDP, each sending to the port the other
 * receives on. The server's GetVersion messages go to a queue, and a long-running task drains that
 * queue and replies. Both the queue and its reader are set up before StartAll, so the first
 * request cannot be missed. The client's Request blocks until a reply comes or it gives up. Only
 * after that is the reader cancelled and both devices stopped, and the reply's payload is printed.
 */
using System.Net;
using System.Net.Sockets;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.DataLinks.ConfigurationParameters;
using QuariTix.Toolbox.Messenger.PacketManager.Devices;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.PacketStructures;

// Two devices on UDP loopback, built from the same three definition files: the server answers
// GetVersion requests, the client sends one and prints the response's field values.
string Definition(string file) => Path.Combine(AppContext.BaseDirectory, file);

// Binding to port 0 lets the OS pick a free loopback port. The port is read back, and disposal
// releases the socket so a device can bind that port.
int FreePort()
{
    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
    return ((IPEndPoint)socket.LocalEndPoint!).Port;
}

Device NewDevice(string name, int sendPort, int receivePort) =>
    new(name, "udp", "Demo", Definition("packet.xml"), Definition("config.xml"), Definition("payload.xml"),
        new DatalinkUDPDatagram(name, new DataLinkConfigUdp("127.0.0.1", "127.0.0.1", sendPort, receivePort)));

// This unwraps a payload entry to its plain value. The casts throw InvalidCastException if the
// entry is not a FieldDataRecord holding a MessageDataRecord.
object Value(object field) => ((MessageDataRecord)((FieldDataRecord)field).DataValue).Value;

int serverPort = FreePort(), clientPort = FreePort();
// The ports are crossed: the server sends to clientPort and listens on serverPort, and the client
// does the reverse.
var server = NewDevice("server", clientPort, serverPort);
var client = NewDevice("client", serverPort, clientPort);

// The server answers each request it receives with Request.Response.
var requests = new ParsedMessageQueue();
server.ConnectMessageQueue("udp", "GetVersion", requests);
using var stop = new CancellationTokenSource();
var answering = Task.Factory.StartNew(() =>
{
    try
    {
        while (true)
        {
            // Dequeue blocks until a message arrives. Cancelling the token throws
            // OperationCanceledException, which ends the loop through the catch below, and
            // messages that are not a Request are skipped.
            if (requests.Dequeue(stop.Token).Message is Request request)
            {
                Console.WriteLine($"server: GetVersion request for component {Value(request.PayloadValueDictionary!["Component"])}");
                // The reply values are typed explicitly: two bytes, then a ushort.
                request.Response([(byte)1, (byte)4, (ushort)2026]);
            }
        }
    }
    catch (OperationCanceledException) { }
}, TaskCreationOptions.LongRunning);

// The || short-circuits, so if the server fails to start the client is never started, and error
// holds whichever device's message came last.
if (!server.StartAll(out var error) || !client.StartAll(out error))
{
    Console.Error.WriteLine(error);
    return 1;
}

// Cancelling only after Request returns keeps the server answering while the client waits.
var response = client.Request("udp", "GetVersion", [(byte)7]);
stop.Cancel();
answering.Wait();
client.StopAll(out _);
server.StopAll(out _);

// A null response means no reply came back.
if (response is null)
{
    Console.Error.WriteLine("client: no response");
    return 1;
}
foreach (var (name, value) in response.PayloadValueDictionary!)
    Console.WriteLine($"client: {name} = {Value(value)}");
return 0;
