/*
 * Holds the address, ports and socket buffer sizes of a network data link as parameters, each
 * stored through the base class Set with its own cached event argument. Every constructor chains
 * down to the five-argument one, which fills in the fixed defaults for anything the caller leaves
 * out. Equals and hashing rest on the address, compared case-insensitively, and the receive port.
 * DoVerifyParameters checks the stored values for address syntax, port range and positive buffer
 * sizes.
 */
using System.Net;

namespace QuariTix.Toolbox.DataLinks.ConfigurationParameters
{
    public abstract class DataLinkConfigEthernet : DataLinkConfig
    {
        private static readonly string defaultIp         = "192.168.0.1";
        /// <summary>
        /// Used as both the send and the receive port when a constructor is given only the address.
        /// </summary>
        private static readonly int    defaultPort       = 63630;
        /// <summary>
        /// Both buffer sizes fall back to 4096 whenever a constructor takes no sizes.
        /// </summary>
        private static readonly int    defaultSendBuffer = 4096;
        private static readonly int    defaultReceiveBuffer = 4096;

      private string ip;
      private int    sendPort;
      private int    receivePort;
      private int    sendBufferSize;
      private int    receiveBufferSize;

      [DataLinkConfigParameter]
      public string Ip { get => ip; set => Set(ref ip, value, EventArgsCache.Ip); }

      [DataLinkConfigParameter]
      public int SendPort { get => sendPort; set => Set(ref sendPort, value, EventArgsCache.SendPort); }

      [DataLinkConfigParameter]
      public int ReceivePort { get => receivePort; set => Set(ref receivePort, value, EventArgsCache.ReceivePort); }

      [DataLinkConfigParameter]
      public int SendBufferSize { get => sendBufferSize; set => Set(ref sendBufferSize, value, EventArgsCache.SendBufferSize); }

      [DataLinkConfigParameter]
      public int ReceiveBufferSize { get => receiveBufferSize; set => Set(ref receiveBufferSize, value, EventArgsCache.ReceiveBufferSize); }

      /// <summary>
      /// Example: new(ip) goes through the three-argument constructor and ends with send and
      /// receive port 63630 and buffers of 4096 each.
      /// </summary>
      protected DataLinkConfigEthernet( string _Ip ) : this( _Ip, defaultPort, defaultPort )
      {
      }

      /// <summary>
      /// The single port is used for both directions.
      /// </summary>
      protected DataLinkConfigEthernet(string _Ip, int _Port, bool _isTCPServer = false) : this( _Ip, _Port, _Port, defaultSendBuffer, defaultReceiveBuffer )
      {
      }

      protected DataLinkConfigEthernet( string _Ip, int _SendPort, int _ReceivePort ) : this(_Ip, _SendPort, _ReceivePort, defaultSendBuffer, defaultReceiveBuffer)
      {
      }

      /// <summary>
      /// Values are assigned through the property setters, so construction takes the same Set path
      /// as later edits.
      /// </summary>
      protected DataLinkConfigEthernet( string _Ip, int _SendPort, int _ReceivePort, int _SendBufferSize, int _RecBufferSize ) 
      {
         Ip                 = _Ip;
         SendPort           = _SendPort;
         ReceivePort        = _ReceivePort;
         SendBufferSize     = _SendBufferSize;
         ReceiveBufferSize  = _RecBufferSize;
      }

      public override bool Equals(DataLinkConfig other)
      {
         if( !(other is DataLinkConfigEthernet o) )
            return false;
         // SendPort and the buffer sizes are not part of identity, so two configs that differ only
         // there compare equal.
         return string.Equals(o.Ip, Ip, StringComparison.InvariantCultureIgnoreCase) && o.ReceivePort == ReceivePort;
      }

      public override int GetHashCode()
      {
         // Hashing only the address stays consistent with Equals: equal configs have addresses
         // that are equal under the same comparer, so they also have equal hashes.
         return StringComparer.InvariantCultureIgnoreCase.GetHashCode(Ip);
      }

      public override string ToString()
        => $"{Ip}:{ReceivePort}";

        protected override void DoVerifyParameters()
        {
            // The whitespace test runs first; IPAddress.TryParse then accepts both IPv4 and IPv6
            // text.
            if (string.IsNullOrWhiteSpace(Ip) || !IPAddress.TryParse(Ip, out _))
                throw new DataLinkConfigException("Invalid IP address.");

            // Example: a send or receive port of 0 or 65536 fails this check.
            if (SendPort < 1 || SendPort > 65535 || ReceivePort < 1 || ReceivePort > 65535)
                throw new DataLinkConfigException("Port numbers must be between 1 and 65535.");

            if (SendBufferSize <= 0 || ReceiveBufferSize <= 0)
                throw new DataLinkConfigException("Buffer sizes must be greater than 0.");
        }
    }
}
