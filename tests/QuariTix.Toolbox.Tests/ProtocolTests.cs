using System.Collections.Concurrent;
using System.Text;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.DataLinks.ConfigurationParameters;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.Messenger.PacketManager.Protocols;
using QuariTix.Toolbox.Messenger.PacketManager.Replay;
using QuariTix.Toolbox.PacketStructures;
using Xunit;

namespace QuariTix.Toolbox.Tests;

public class ProtocolTests
{
    private static readonly TimeSpan Guard = TimeSpan.FromSeconds(15);

    private static string Text(Message message, string field) =>
        string.Concat(((object[])((FieldDataRecord)message.PayloadValueDictionary![field]).DataValue)
            .Cast<MessageDataRecord>().Select(r => r.Value));

    private static Protocol Init(Protocol protocol, DataLink? link = null)
    {
        protocol.InitDeserializer(link ?? new DataLinkStream("idle", new MemoryStream()), new BlockingCollection<Message>());
        return protocol;
    }

    [Theory]
    [InlineData("nmea", "$HEHDT,274.07,T*19\r\n", "NMEA_Message", "NMEA_Payload", "HEHDT,274.07,T")]
    [InlineData("tss1", ":0A0B0C -0012 0034\r\n", "TSS1_Message", "TSS1_Payload", "0A0B0C -0012 0034")]
    [InlineData("tss1a", ":A0B0C -0012 0034\r\n", "TSS1A_Message", "TSS1A_Payload", "0B0C -0012 0034")]
    public void BuiltInProtocol_ParsesFrameAndSerializesItBack(string kind, string frame, string name, string field, string sentence)
    {
        Protocol protocol = Init(kind switch { "nmea" => new ProtocolNMEA(kind), "tss1" => new ProtocolTSS1(kind), _ => new ProtocolTSS1A(kind) });
        var message = protocol.Deserializer.ParseDirect(Encoding.ASCII.GetBytes(frame), MessageType.Request);
        Assert.Equal(name, message.Name);
        Assert.Equal(sentence, Text(message, field));

        var sent = protocol.CreateMessage(name, MessageType.Request, [sentence]);
        Assert.Equal(frame, Encoding.ASCII.GetString(protocol.Serializer.BuildPacketBytes(sent)));
    }

    /// <summary>
    /// Starts a stream link over a file the test keeps appending to, then sends probe frames until
    /// the parser delivers one, so later frames cannot arrive before the parser listens.
    /// </summary>
    internal static async Task<(Action<byte[]> Send, DataLink Link)> StartLiveAsync(Protocol protocol, BlockingCollection<Message> output, byte[] probe)
    {
        var path = Path.GetTempFileName();
        var writer = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        void Send(byte[] bytes) { writer.Write(bytes); writer.Flush(); }
        var link = new DataLinkStream("live", new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        protocol.InitDeserializer(link, output);
        protocol.Deserializer.Start();
        link.Start();
        using var guard = new CancellationTokenSource(Guard);
        while (!output.TryTake(out _, 50))
        {
            guard.Token.ThrowIfCancellationRequested();
            Send(probe);
            await Task.Yield();
        }
        return (Send, link);
    }

    [Fact]
    public async Task Nmea_LiveStream_ResyncsOverJunk()
    {
        var protocol = new ProtocolNMEA("nmea");
        var output = new BlockingCollection<Message>();
        var (send, link) = await StartLiveAsync(protocol, output, Encoding.ASCII.GetBytes("$PROBE*4A\r\n"));
        send(Encoding.ASCII.GetBytes("x$GP\r\n$HEHDT,274.07,T*19\r\n$HEHDT,1.00,T*1E\r\n\0\0$HEHDT,1.00,T*00\r\n$HEROT,1.5,A*2F\r\n"));
        var sentences = new List<string>();
        while (sentences.Count < 3)
        {
            Assert.True(output.TryTake(out var message, Guard));
            if (Text(message!, "NMEA_Payload") != "PROBE") sentences.Add(Text(message!, "NMEA_Payload"));
        }
        Assert.Equal(["HEHDT,274.07,T", "HEHDT,1.00,T", "HEROT,1.5,A"], sentences);
        protocol.Deserializer.Stop();
        link.Stop();
        var stats = protocol.FrameStats!.Snapshot();
        Assert.Equal(1, stats.Checksum);
        Assert.True(stats.Accepted >= 4);
    }

    [Fact]
    public void Capture_ReplaysFramesInOrder_WithPauseStepRestart()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("$HEHDT,274.07,T*19\r\njunk$$\r\n$HEHDT,1.00,T*1E\r\n\0\0\0$HEROT,1.5,A*2F\r\n"));
        var protocol = new ProtocolNMEA("nmea");
        var link = new DataLinkFile("replay", new DataLinkConfigFile(path, () => new BinFrameReplaySource(path, () => protocol.PacketParserRecipe), 1000, false));
        using var exhausted = new ManualResetEventSlim();
        link.Exhausted += (_, _) => exhausted.Set();
        var output = new BlockingCollection<Message>();
        protocol.InitDeserializer(link, output);
        string Next() { Assert.True(output.TryTake(out var m, Guard)); return Text(m!, "NMEA_Payload"); }

        link.Pause();
        protocol.Deserializer.Start();
        link.Start();
        link.Step();
        Assert.Equal("HEHDT,274.07,T", Next());
        Assert.Equal(1, link.Position);
        link.Resume();
        Assert.Equal(["HEHDT,1.00,T", "HEROT,1.5,A"], new[] { Next(), Next() });
        Assert.True(exhausted.Wait(Guard));
        Assert.Equal(3, link.FrameCount);

        link.Restart();
        Assert.Equal("HEHDT,274.07,T", Next());
        protocol.Deserializer.Stop();
        link.Stop();
    }
}
