using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using QuariTix.Toolbox.DataLinks.ConfigurationParameters;

namespace QuariTix.Toolbox.DataLinks
{
    /// <summary>
    /// The port is created and opened on start, and closed and disposed on stop.
    /// </summary>
    public sealed class DataLinkSerial : DataLinkStreamBase
    {
        #region Constructors and Destructor

        public DataLinkSerial(string name) : base(name, null, null) { }

        public DataLinkSerial(string name, string portName) : base(name, new DataLinkConfigSerial(portName), null) { }

        public DataLinkSerial(string name, string portName, int baudRate)
            : base(name, new DataLinkConfigSerial(portName, baudRate), null) { }

        public DataLinkSerial(string name, string portName, int baudRate, int bufferLen)
            : base(name, new DataLinkConfigSerial(portName, baudRate), bufferLen) { }

        public DataLinkSerial(string name, DataLinkConfigSerial config) : base(name, config, null) { }

        public DataLinkSerial(string name, DataLinkConfigSerial config, int bufferLen) : base(name, config, bufferLen) { }

        #endregion Constructors and Destructor

        private bool _disposed = false;

        /// <summary>
        /// Milliseconds to fill the buffer at the character rate. Example: a 1024-byte buffer at
        /// 9600 baud 8N1 (960 chars/s) gives 1066 ms. The rate is truncated to an int before
        /// dividing.
        /// </summary>
        public override int ExpectedBufferFillTimeout => BufferSize * 1000 / (int)GetSymbolRate();

        public SerialPort Port { get; private set; }

        public override Stream Stream
        {
            get
            {
                if (Port is not { IsOpen: true })
                {
                    // Before start or after stop, reads and writes go to the null stream instead
                    // of throwing: a read yields 0 bytes and a write is dropped.
                    return Stream.Null;
                }

                return Port.BaseStream;
            }
        }

        // A serial port is always readable and writable
        public override bool IsReadable => true;
        public override bool IsWritable => true;

        /// <summary>
        /// Port settings are copied into the SerialPort only when it is opened, so a changed config
        /// takes effect only through a restart.
        /// </summary>
        protected override bool RequiresRestartOnConfigChanged => true;

        public override string ToString()
        {
            return "SerialPort<" + ((Config as DataLinkConfigSerial)?.PortName ?? "null") + ">";
        }

        public static IEnumerable<string> GetPortNames()
        {
            // Get available ports from OS
            foreach (string port in SerialPort.GetPortNames())
            {
                yield return port;
            }
        }

        // Get symbol rate for serial
        public override float GetSymbolRate()
        {
            // Symbol rate is 1bit start + databits + 1bit stop + 1bit parity(optional)
            // EG: 1 start + 7 data bits + 1 stop + 1 parity = 1 character (10bits in total)

            DataLinkConfigSerial config = (Config as DataLinkConfigSerial);

            // The + 1 is the start bit.
            var result = config.DataBits + 1;

            if (config.StopBits == StopBits.One)
            {
                result += 1;
            }
            else if (config.StopBits == StopBits.Two || config.StopBits == StopBits.OnePointFive)
            {
                // One and a half stop bits are counted as two, rounding up.
                result += 2;

            }

            if (config.Parity != Parity.None)
            {
                result += 1;
            }

            // Gives characters per second, not bits. Example: 115200 baud, 8 data bits, one stop
            // bit, no parity is 10 bits, so 11520 chars/s.
            return config.Baudrate / (float)result;
        }

        // Called when Start() is called
        protected override void InitializeResources()
        {
            if (Config == null)
            {
                throw new DataLinkConfigNullException();
            }

            if (!(Config is DataLinkConfigSerial cfg))
            {
                throw new DataLinkConfigException("The data link configuration does not match a serial data link.");
            }

            if (Port != null && Port.IsOpen)
            {
                // A serial port is a single instance, so is only held by one DataLink at a time
                throw new DataLinkException("Serial port " + Port.PortName + " is already open.");
            }

            Port = new SerialPort
            {
                PortName = cfg.PortName,
                BaudRate = cfg.Baudrate,
                DataBits = cfg.DataBits,
                Parity = cfg.Parity,
                StopBits = cfg.StopBits,
                DtrEnable = false,
                RtsEnable = false,
            };

            try
            {
                // Open failures are mapped by cause. Access denied and already open become test
                // errors; a bad name or an unavailable port or parameters become config errors.
                Port.Open();
            }
            catch (UnauthorizedAccessException e)
            {
                throw new DataLinkTestException($"Serial port '{cfg.PortName}' could not be opened: access is denied. It may be in use by another application or you may lack permission.", e);
            }
            catch (ArgumentException e)
            {
                throw new DataLinkConfigException($"Serial port name '{cfg.PortName}' is invalid.", e);
            }
            catch (System.IO.IOException e)
            {
                throw new DataLinkConfigException($"Serial port '{cfg.PortName}' is unavailable or its parameters are invalid. Verify the port exists and is connected.", e);
            }
            catch (InvalidOperationException e)
            {
                throw new DataLinkTestException($"Serial port '{cfg.PortName}' is already open.", e);
            }

            // Discard any bytes left over from previous communication so new data isn't mixed with old
            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();
        }

        // Called when Stop() is called
        protected override void FinalizeResources()
        {
            if (Port == null)
            {
                return;
            }

            try
            {
                if (Port.IsOpen)
                {
                    Port.Close();
                }
            }
            catch (Exception)
            {
                // Ignore errors on close; the port may already have been closed externally
            }
            finally
            {
                // In finally, so the port is released even when Close throws.
                Port.Dispose();
            }
        }

        protected override void TestConnection()
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (Port != null)
                    {
                        Port.Dispose();
                    }
                }
                // There are no unmanaged resources to release, but
                // if we add them, they need to be released here.

                _disposed = true;

                // If it is available, make the call to the
                // base class's Dispose(Boolean) method
                base.Dispose(disposing);
            }
        }
    }
}
