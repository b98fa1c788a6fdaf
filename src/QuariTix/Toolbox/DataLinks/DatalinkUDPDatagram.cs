using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using QuariTix.Toolbox.DataLinks.ConfigurationParameters;

namespace QuariTix.Toolbox.DataLinks
{
    /// <summary>
    /// A UDP data link whose reader preserves packet boundaries. Each datagram the
    /// socket receives is also delivered whole, in one buffer, to every reader opened
    /// with <see cref="OpenDatagramReader"/>.
    /// </summary>
    public class DatalinkUDPDatagram : DatalinkUDP, IDatagramDataLink
    {
        /// <summary>IPv4's ceiling; a UDP payload cannot be longer than 64 KiB minus both headers.</summary>
        public const int MaxDatagramLength = 65507;

        private readonly DatagramFanout _fanout = new DatagramFanout();

        /// <summary>
        /// A buffer of at least one maximum datagram lets a single read take any datagram whole.
        /// </summary>
        public DatalinkUDPDatagram(string name) : base(name, null, MaxDatagramLength) { }

        public DatalinkUDPDatagram(string name, DataLinkConfigUdp config) : base(name, config, MaxDatagramLength) { }

        public DatalinkUDPDatagram(string name, DataLinkConfigUdp config, int bufferLen)
            : base(name, config, Math.Max(bufferLen, MaxDatagramLength)) { }

        // ---------------------------------------------------------- identity

        public override string ToString() => "Datagram " + base.ToString();

        // ---------------------------------------------------------- datagrams

        public ChannelReader<byte[]> OpenDatagramReader() => _fanout.Open();

        public void CloseDatagramReader(ChannelReader<byte[]> reader) => _fanout.Close(reader);

        // ----------------------------------------------------------- ingress

        protected override async Task<int> ReadBytes(Memory<byte> memory, CancellationToken cancellationToken)
        {
            var received = await base.ReadBytes(memory, cancellationToken);

            // Copies only when a reader is open, so no array is allocated when nobody listens.
            if (received > 0 && _fanout.HasReaders)
            {
                // The copy gives each published datagram its own array, unaffected by later reads
                // into the same memory.
                _fanout.Publish(memory.Slice(0, received).ToArray());
            }

            // The byte count still goes back to the base read path, so stream consumers see the
            // same data.
            return received;
        }
    }
}
