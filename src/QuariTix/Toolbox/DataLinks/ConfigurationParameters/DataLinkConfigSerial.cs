/*
 * Describes a serial port link by port name, baud rate, data bits, parity and stop bits, each
 * stored as a parameter through the base class Set. The shorter constructors fill in 9600 baud, 8
 * data bits, one stop bit and no parity before they reach the five-argument one.
 * DoVerifyParameters checks the values on their own, while DoVerifyConnection looks up the name
 * among the ports the system reports. Equals compares all five values, with the name compared
 * case-insensitively, and the two lookup tables give the short forms that ToString prints.
 */
using System.IO.Ports;

namespace QuariTix.Toolbox.DataLinks.ConfigurationParameters
{
    public sealed class DataLinkConfigSerial : DataLinkConfig
    {
        /// <summary>
        /// These are the data widths DoVerifyParameters accepts; any other count, such as 4 or 9,
        /// is rejected.
        /// </summary>
        private static readonly HashSet<int>                        allowedDataBits = new ()   { 5, 6, 7, 8 };
        /// <summary>
        /// Short labels read only by ToString.
        /// </summary>
        private static readonly IReadOnlyDictionary<StopBits, string> stopBitsRepr  = new Dictionary<StopBits, string>
        {
            { StopBits.None,            "0"   },
            { StopBits.One,             "1"   },
            { StopBits.OnePointFive,    "1.5" },
            { StopBits.Two,             "2"   }
        };

        private static readonly IReadOnlyDictionary<Parity, string> parityRepr = new Dictionary<Parity, string>
        {
            { Parity.None,   "N" },
            { Parity.Odd,    "O" },
            { Parity.Even,   "E" },
            { Parity.Mark,   "M" },
            { Parity.Space,  "S" }
        };

        private static readonly string   defaultPort      = string.Empty;
        private static readonly int      defaultBaudRate  = 9600;
        private static readonly int      defaultDataBits  = 8;
        private static readonly StopBits defaultStopBits  = StopBits.One;
        private static readonly Parity   defaultParity    = Parity.None;
      /// <summary>
      /// One static instance built from the defaults; its properties have setters, so a change made
      /// to it is seen by every caller that reads it.
      /// </summary>
      public  static readonly DataLinkConfigSerial Default
         = new (defaultPort, defaultBaudRate, defaultDataBits, defaultStopBits, defaultParity);

      private string   portName;
      private int      baudrate;
      private int      dataBits;
      private Parity   parity;
      private StopBits stopBits;

      [DataLinkConfigParameter]
      public string PortName { get => portName; set => Set(ref portName, value, EventArgsCache.PortName); }

      [DataLinkConfigParameter]
      public int Baudrate { get => baudrate; set => Set(ref baudrate, value, EventArgsCache.Baudrate); }

      [DataLinkConfigParameter]
      public int DataBits { get => dataBits; set => Set(ref dataBits, value, EventArgsCache.DataBits); }

      [DataLinkConfigParameter]
      public Parity Parity { get => parity; set => Set(ref parity, value, EventArgsCache.Parity); }

      [DataLinkConfigParameter]
      public StopBits StopBits { get => stopBits; set => Set(ref stopBits, value, EventArgsCache.StopBits); }

      public DataLinkConfigSerial( string portName ) : this(portName, defaultBaudRate, defaultDataBits, defaultStopBits, defaultParity)
      {
      }

      public DataLinkConfigSerial( string portName, int baudRate ) : this(portName, baudRate, defaultDataBits, defaultStopBits, defaultParity)
      {
      }

      /// <summary>
      /// Here stop bits come before parity, unlike the order of the properties, so positional
      /// callers must follow this order.
      /// </summary>
      public DataLinkConfigSerial( string portName, int baudRate, int dataBits, StopBits stopBits, Parity parity )
      {
         PortName = portName;
         Baudrate = baudRate;
         Parity   = parity;
         StopBits = stopBits;
         DataBits = dataBits;
      }

      public override bool Equals(DataLinkConfig other)
      {
         if( !(other is DataLinkConfigSerial o) )
            return false;
         // Every line setting must match as well as the name, so the same port at a different baud
         // rate counts as a different config.
         return
                  string.Equals(o.PortName, PortName, StringComparison.InvariantCultureIgnoreCase)
               && o.StopBits == StopBits
               && o.DataBits == DataBits
               && o.Parity == Parity
               && o.Baudrate == Baudrate;
      }

      public override int GetHashCode()
      {
         // Only the name is hashed, which stays consistent with Equals; configs that differ only
         // in line settings share a hash.
         return StringComparer.InvariantCultureIgnoreCase.GetHashCode(PortName);
      }

      /// <summary>
      /// Example: COM3 at 9600 baud with 8 data bits, no parity and one stop bit prints
      /// &lt;COM3&gt;9600-8-N-1. A parity or stop bits value cast from an integer that has no
      /// dictionary entry makes the indexer throw KeyNotFoundException.
      /// </summary>
      public override string ToString()
         =>
            $"<{PortName}>{Baudrate}-{DataBits}-{parityRepr[Parity]}-{stopBitsRepr[StopBits]}";

      protected override void DoVerifyParameters()
      {
         // IsNullOrEmpty lets a name made only of spaces through here; such a name then fails
         // DoVerifyConnection unless the system reports it.
         if( string.IsNullOrEmpty(PortName) )
            throw new DataLinkConfigException("No port is specified.");
            if (!allowedDataBits.Contains(DataBits))
                throw new DataLinkConfigException($"The given data bits value of {DataBits} is not supported.");
            // Rejects integers cast to the enum that name no defined member; the stop bits check
            // below does the same, and also rejects None, which a serial port cannot open with.
            if (!Enum.IsDefined(typeof(Parity), Parity))
                throw new DataLinkConfigException($"The given parity value of {Parity} is not supported.");
            if (!Enum.IsDefined(typeof(StopBits), StopBits) || StopBits == StopBits.None)
                throw new DataLinkConfigException($"The given stop bits of {StopBits} is not supported.");
      }

      protected override void DoVerifyConnection()
      {
         // This check holds even if DoVerifyParameters has not run before it.
         if (string.IsNullOrEmpty(PortName))
            throw new DataLinkConfigException("No port is specified.");
         // All over an empty port list is true, so this always throws when the system reports no
         // ports at all; the match ignores case, so com3 finds COM3.
         if (SerialPort.GetPortNames().All(portName => !string.Equals(portName, PortName, StringComparison.InvariantCultureIgnoreCase)))
            throw new DataLinkConfigException($"The given port {PortName} could not be found.");
      }
    }
}
