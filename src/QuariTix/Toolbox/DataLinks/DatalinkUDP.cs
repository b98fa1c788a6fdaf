/*
 * Sends and receives UDP over IPv4 with two sockets: one bound to the receive endpoint, and one
 * left unbound that sends to the send endpoint. InitializeResources parses the configured
 * addresses, builds both endpoints, binds the receive socket and creates the send socket;
 * ReadBytes and WriteBytes then use those sockets, and FinalizeResources closes them. The parsed
 * addresses, endpoints and sockets are public settable properties that each start overwrites.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using QuariTix.Toolbox.DataLinks.ConfigurationParameters;

namespace QuariTix.Toolbox.DataLinks
{
    public class DatalinkUDP : DataLink, IDataLinkEthernet
    {
        private bool _disposed = false;

        public DatalinkUDP(string name)
            : base(name, null, null)
        {
        }

        public DatalinkUDP(string name, string sendIp, string receiveIp, int portEth)
            : base(name, new DataLinkConfigUdp(sendIp, receiveIp, portEth), null)
        { }

        public DatalinkUDP(string name, string sendIp, string receiveIp, int portEth, int bufferLen)
            : base(name, new DataLinkConfigUdp(sendIp, receiveIp, portEth), bufferLen)
        { }

        public DatalinkUDP(string name, DataLinkConfigUdp config)
            : base(name, config, null)
        { }

        public DatalinkUDP(string name, DataLinkConfigUdp config, int bufferLen)
            : base(name, config, bufferLen)
        { }

        #region ethernet parameters

        public string Ip { get; set; }
        public string SendIp => Ip;
        public string ReceiveIp { get; set; }
        public int SendPort { get; set; }
        public int ReceivePort { get; set; }

        public IPAddress IpAddress { get; set; }
        /// <summary>
        /// Reads and writes IpAddress, so setting either changes both.
        /// </summary>
        public IPAddress SendIpAddress { get => IpAddress; set => IpAddress = value; }
        public IPAddress ReceiveIpAddress { get; set; }

        public IPEndPoint ReceiveEndPoint { get; set; }
        public IPEndPoint SendEndPoint { get; set; }


        public Socket SendSocket { get; set; }
        public Socket ReceiveSocket { get; set; }

        #endregion

        // Ethernet datalinks are always readable and writable
        public override bool IsReadable => true;
        public override bool IsWritable => true;

        public override string ToString()
        {
            // Ip and the ports come from a DataLinkConfigEthernet; with any other config, or none,
            // the address shows as "null" and the ports as empty.
            return $"UDP Recieving From <{(Config as DataLinkConfigEthernet)?.Ip ?? "null"}:{(Config as DataLinkConfigEthernet)?.ReceivePort}>" +
                $"UDP Sending To <{(Config as DataLinkConfigEthernet)?.Ip ?? "null"}:{(Config as DataLinkConfigEthernet)?.SendPort}>";
        }

        // Called when Start() is called
        protected override void InitializeResources()
        {
            if (Config == null)
            {
                throw new DataLinkConfigNullException();
            }

            if (!(Config is DataLinkConfigUdp cfg))
            {
                throw new DataLinkConfigException("The data link configuration does not match a UDP data link.");
            }

            try
            {
                // A FormatException from either Parse becomes a config error that names both
                // configured values.
                SendIpAddress = IPAddress.Parse(cfg.SendIp);
                // An empty receive IP falls back to the send IP.
                ReceiveIpAddress = IPAddress.Parse(string.IsNullOrEmpty(cfg.ReceiveIp) ? cfg.SendIp : cfg.ReceiveIp);
            }
            catch (FormatException e)
            {
                throw new DataLinkConfigException($"A UDP IP address is not valid (send '{cfg.SendIp}', receive '{cfg.ReceiveIp}').", e);
            }

            SendEndPoint = new IPEndPoint(SendIpAddress, cfg.SendPort);
            ReceiveEndPoint = new IPEndPoint(ReceiveIpAddress, cfg.ReceivePort);

            // AddressFamily.InterNetwork limits both sockets to IPv4 addresses.
            ReceiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                ReceiveSocket.Bind(ReceiveEndPoint);
            }
            catch (SocketException e)
            {
                // On a failed bind the socket is disposed and cleared before throwing, so no
                // half-opened receive socket is left behind.
                ReceiveSocket.Dispose();
                ReceiveSocket = null;
                throw new DataLinkTestException($"Could not bind the UDP receive socket to {ReceiveEndPoint}: {e.SocketErrorCode}. " +
                    $"The port may already be in use by another application.", e);
            }

            if (!ReceiveSocket.IsBound)
            {
                throw new DataLinkConfigException("The UDP socket could not be initialized with the given configuration.");
            }

            // Left unbound; the system gives it a local port on its first send.
            SendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }

        /// <summary>
        /// One call receives one datagram and returns its length; the sender's address in the
        /// result is discarded.
        /// </summary>
        protected override async Task<int> ReadBytes(Memory<byte> memory, CancellationToken cancellationToken) =>
            (await ReceiveSocket.ReceiveFromAsync(memory, SocketFlags.None, ReceiveEndPoint, cancellationToken)).ReceivedBytes;

        protected override async Task WriteBytes(ReadOnlyMemory<byte> memory, CancellationToken cancellationToken)
        {
            // Each call sends the whole of memory as one datagram to SendEndPoint.
            await SendSocket.SendToAsync(memory, SocketFlags.None, SendEndPoint, cancellationToken);
        }

        protected override void FinalizeResources()
        {
            // The null checks cover a start that failed before the sockets were created.
            SendSocket?.Close();
            ReceiveSocket?.Close();
        }

        protected override void TestConnection()
        {
        }

        public override float GetSymbolRate() => -1;

        protected override void Dispose(bool disposing)
        {
            // The _disposed flag makes repeated Dispose calls do nothing after the first.
            if (!_disposed)
            {
                if (disposing)
                {
                    SendSocket?.Dispose();
                }

                _disposed = true;

                // Call base class implementation
                base.Dispose(disposing);
            }
        }
    }
}
