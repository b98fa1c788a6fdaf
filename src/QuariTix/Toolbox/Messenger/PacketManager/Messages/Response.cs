/*
 * Models a device's reply as a Message built with the Response type and measures how long the
 * reply took after its request. The constructors pass MessageType.Response to the base Message.
 * The timing is filled in only when RequestedAt is called.
 */
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.Messenger.PacketManager.Devices;
using QuariTix.Toolbox.ParserStructures;
using QuariTix.Toolbox.ParserStructures.MessageStructures;

namespace QuariTix.Toolbox.Messenger.PacketManager.Messages
{
    /// <summary>
    /// Class <c>Response</c> represents a response from peripherial device to a host.
    /// </summary>
    public class Response : Message
    {
        /// <summary>
        /// Stays TimeSpan.Zero until RequestedAt is called.
        /// </summary>
        public TimeSpan ResponseTime { get; private set; }
        public Response(MessageDef definition, IEnumerable<KeyValuePair<string, object>> payload, IEnumerable<KeyValuePair<string, object>> packetData, ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef) :
            base(definition, MessageType.Response, payload, packetData, ownerChannel, ref protocolInfoRef)
        {
            Initialize();
        }
        public Response(MessageDef definition, IEnumerable<object> payload, IEnumerable<KeyValuePair<string, object>> packetData, ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef) :
            base(definition, MessageType.Response, payload, packetData, ownerChannel, ref protocolInfoRef)
        {
            Initialize();
        }

        public Response(MessageDef definition, ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef) :
            this(definition, Enumerable.Empty<KeyValuePair<string, object>>(), Enumerable.Empty<KeyValuePair<string, object>>(), ownerChannel, ref protocolInfoRef)
        {
        }

        private void Initialize()
        {
        }

        public void RequestedAt(DateTime requestTime)
        {
            // ReceivedAt is taken at construction. A response built at 12:00:00.350 for a request
            // sent at 12:00:00.200 gives 150 ms, and a request time later than construction gives
            // a negative span.
            ResponseTime = ReceivedAt - requestTime;
        }
    }
}
