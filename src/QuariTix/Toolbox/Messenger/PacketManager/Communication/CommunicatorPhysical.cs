using QuariTix.Toolbox.Messenger.PacketManager.Devices;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.Messenger.PacketManager.Protocols;

namespace QuariTix.Toolbox.Messenger.PacketManager.Communication;

public class CommunicatorPhysical : Communicator, IDisposable {
    public DataLink Link {
        get; set;
    }

    public CommunicatorPhysical(Protocol protocol, DataLink link) : base(protocol) {
        Link = link;

        // The deserializer reads from Link and fills the shared MessageBuffer that the base worker
        // drains.
        protocol.InitDeserializer(Link, MessageBuffer);
        Link.DatalinkForciblyClosed += DatalinkForciblyClosedHandle;
    }

    public override void Start() {
        // The deserializer starts first, so a datagram link already has its reader when it
        // publishes the first frame. Link.Start runs on every call, even when the base is already
        // running.
        base.Start();
        Link.Start();
    }

    public override void Stop() {
        base.Stop();
        // A datagram link has no parser pipe whose removal would stop it.
        Link.Stop();
    }

    public override void SendBytes(byte[] bytes) {
        Link.Write(bytes);
    }

    public override void UpdateDataLink(DataLink newLink) {
        if (newLink == null) {
            throw new InvalidOperationException("Datalink is null");
        } else if(newLink.Config == null) {
            throw new InvalidOperationException("DatalinkConfig is null");
        }
        newLink.Config.VerifyParameters();

        // Fetched before Link is replaced, so a missing channel throws with the old link still in
        // place.
        var parent = this.RequireParentChannel();
        // A running communicator stops the old link and deserializer before the swap and starts
        // the new ones after it.
        var running = IsRunning;
        if (running)
            Stop();
        this.Link.DatalinkForciblyClosed -= DatalinkForciblyClosedHandle;
        this.Link = newLink;
        this.Link.DatalinkForciblyClosed += DatalinkForciblyClosedHandle;

        this.Protocol.Serializer.ClearRegisteredQueues();
        this.Protocol.InitDeserializer(this.Link, MessageBuffer);

        this.ReattachParentChannel(parent);
        if (running)
            Start();
    }

    public override void ConfigureDataLink(DataLinkConfig newConfig) {
        this.Link.Configure(newConfig);
    }

    public override void UpdateProtocol(Protocol newProtocol) {
        var parent = this.RequireParentChannel();
        // As in UpdateDataLink, the old deserializer stops and the new one starts when running.
        var running = IsRunning;
        if (running)
            Stop();

        this.Protocol = newProtocol;
        // Messages parsed under the old protocol are dropped before the new deserializer starts
        // filling the buffer.
        while (this.MessageBuffer.Count > 0)
            this.MessageBuffer.TryTake(out _);
        this.Protocol.InitDeserializer(this.Link, MessageBuffer);

        this.ReattachParentChannel(parent);
        if (running)
            Start();
    }

    private void DatalinkForciblyClosedHandle() {
        // Close notifications are ignored while the communicator is stopped.
        if (IsRunning)
            this.CommunicatorForciblyClosed?.Invoke();
    }

    public void Dispose() {
        this.Link.DatalinkForciblyClosed -= DatalinkForciblyClosedHandle;
    }
}
