/*
 * Models a request that a host sends, as a Message built with the Request type, and adds retry and
 * timeout settings and a way to answer the request. Each constructor lets the base Message build
 * the identifiers and the payload first. Initialize then checks that the definition has a request
 * part and copies its retry and timeout values. The Response overloads build a Response from the
 * same definition, channel and protocol info and pass it to the owning channel's communicator.
 */
#nullable enable
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.Messenger.PacketManager.Devices;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.ParserStructures;
using QuariTix.Toolbox.ParserStructures.MessageStructures;
using static QuariTix.Toolbox.Messenger.PacketManager.Messages.Message;

namespace QuariTix.Toolbox.Messenger.PacketManager.Messages
{
    /// <summary>
    /// Class <c>Request</c> represents requests a host issues to a peripherial device.
    /// </summary>
    public class Request : Message
    {
        public bool isExpecting { get; set; }

        /// <summary>
        /// Total sends allowed, which is the retry count plus one for the first attempt, so a retry
        /// of 2 gives 3.
        /// </summary>
        public int MaxTrials { get; private set; }
        /// <summary>
        /// Count of attempts so far; this class never increments it and never compares it with
        /// MaxTrials.
        /// </summary>
        public int Trials { get; set; }
        public int Timeout { get; private set; }

        public Request(MessageDef definition, IEnumerable<KeyValuePair<string, object>> payload,
            IEnumerable<KeyValuePair<string, object>> packetData,
            ICommunicatingChannel ownerChannel, 
            ref MessageProtocolInfo protocolInfoRef) : 
            base(definition, MessageType.Request, payload, packetData, ownerChannel, ref protocolInfoRef)
        {
            Initialize();
        }

        public Request(MessageDef definition, IEnumerable<object> payload, IEnumerable<KeyValuePair<string, object>> packetData,
            ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef) : 
            base(definition, MessageType.Request, payload, packetData, ownerChannel, ref protocolInfoRef)
        {
            Initialize();
        }

        public Request(MessageDef definition, ICommunicatingChannel ownerChannel, ref MessageProtocolInfo protocolInfoRef) :
            this(definition, Enumerable.Empty<KeyValuePair<string, object>>(), Enumerable.Empty<KeyValuePair<string, object>>(), ownerChannel, ref protocolInfoRef)
        {
        }

        private void Initialize()
        {
            // Runs after the base constructor, so Name and Definition are already set when the
            // error message is built.
            if (!Definition.HasRequest)
            {
                throw new InvalidOperationException($"Given message {Name} has no request defined.");
            }
            MaxTrials = Definition.Retry + 1;
            Timeout = Definition.Timeout;
        }

        public void SetTimeout(int timeout)
        {
            Timeout = timeout;
        }

        public void SetRetryCount(int retry)
        {
            MaxTrials = retry + 1;
        }

        public void Response()
        {
            Response(Enumerable.Empty<object>());
        }
        public void Response(IEnumerable<object> payload)
        {
            // Reuses this request's definition, channel and protocol info and attaches no packet
            // data; the cast holds because Create returns a Response for MessageType.Response.
            var response = (Response)Message.Create(Definition, MessageType.Response, payload, Enumerable.Empty<KeyValuePair<string, object>>(),
                OwnerChannel, ref this.ProtocolInfo);
            OwnerChannel.Communicator.SendMessage(response);
        }
        public void Response(IEnumerable<KeyValuePair<string,object>> payload)
        {
            var response = (Response)Message.Create(Definition, MessageType.Response, payload, Enumerable.Empty<KeyValuePair<string, object>>(),
                OwnerChannel, ref this.ProtocolInfo);
            OwnerChannel.Communicator.SendMessage(response);
        }
    }
}
