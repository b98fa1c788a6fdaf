/*
 * Defines the messaging exception hierarchy: CommunicatorException, ChannelException and
 * DeserializerException derive from MessengerException, so catching the base handles all of them.
 * Each class only forwards the three standard Exception constructors and adds no state of its own.
 */
using System;

namespace QuariTix.Toolbox.BaseStructures.MessengerUtilities
{
    public class MessengerException : Exception {
        public MessengerException() : base() { }
        public MessengerException(string message) : base(message) { }
        public MessengerException(string message, Exception innerException) : base(message, innerException) { }
    }
    public class CommunicatorException : MessengerException {
        public CommunicatorException() : base() { }
        public CommunicatorException(string message) : base(message) { }
        public CommunicatorException(string message, Exception innerException) : base(message, innerException) { }
    }
    public class ChannelException : MessengerException {
        public ChannelException() : base() { }
        public ChannelException(string message) : base(message) { }
        public ChannelException(string message, Exception innerException) : base(message, innerException) { }
    }
    public class DeserializerException : MessengerException {
        public DeserializerException() : base() { }
        public DeserializerException(string message) : base(message) { }
        public DeserializerException(string message, Exception innerException) : base(message, innerException) { }
    }
}
