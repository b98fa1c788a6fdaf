using System;

namespace QuariTix.Toolbox.BaseStructures.MessengerUtilities
{
    /// <summary>
    /// Static readonly rather than const, so other assemblies read these values at run time instead
    /// of compiling the numbers in.
    /// </summary>
    public static class Globals {
        public static readonly int MessageResponseTimeout = 100; // Default timeout for receiving a response to a request message
        public static readonly int MessageRetryCount = 2; // Default number of retries for receiving a response to a request message

        public static readonly int MailBoxAddTimeout = 10; // Maximum time in milliseconds that a mailbox is allowed to block while storing a potential response message

        /// <summary>
        /// 16384 bytes is 16 KiB.
        /// </summary>
        public static readonly int DeserializerBufferSize = 16384; // Buffer size in bytes for deserializer instances
        public static readonly int DeserializerTimeoutBase = 40; // Base timeout in milliseconds for the deserializer to wait for data when the packet size is still unknown
        public static readonly int DeserializerTimeoutPerByte = 10; // Time in milliseconds that each extra byte in an incomplete packet adds to the deserializer timeout duration
    }
}
