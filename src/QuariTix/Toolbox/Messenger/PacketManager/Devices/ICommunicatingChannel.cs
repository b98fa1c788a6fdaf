/*
 * Declares what a channel offers its callers: the communicator it uses, a protocol taken from that
 * communicator, its agent, mailbox and message extras, and blocking calls to send requests and to
 * listen for incoming messages.
 */
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.Messenger.PacketManager.MailBox;
using QuariTix.Toolbox.Messenger.PacketManager.Communication;
using QuariTix.Toolbox.Messenger.PacketManager.Protocols;

namespace QuariTix.Toolbox.Messenger.PacketManager.Devices
{
	public interface ICommunicatingChannel : IChannel
	{
		public Communicator Communicator { get; }

		public Protocol Protocol
        {
			// By default the protocol is read from the communicator on each access, so a change to
			// the communicator's protocol shows up here too.
			get => Communicator.Protocol;
        }

		public ChannelAgent ChannelAgent { get; }

		public MessageMailBox<Message> MailBox { get; }
		public IDictionary<string, object> MessageExtras { get; }

		public void RegisterNode(ICommunicatingChannel channel);

		// Request is actual message-sending method
		public Response Request(string messageName, CancellationToken? ct);
		public Response Request(string messageName, IEnumerable<object> payload, CancellationToken? ct);

		bool Listen(out Message message, string messageName, int? timeout, CancellationToken cancellationToken);
		bool Listen(out Message message, string messageName, int? timeout);
		bool Listen(out Message message, string messageName, CancellationToken cancellationToken);

		/// <summary>
		/// Unlike Listen, ListenAny takes no message name and a timeout that cannot be null.
		/// </summary>
		bool ListenAny(out Message message, int timeout, CancellationToken cancellationToken);
		bool ListenAny(out Message message, int timeout);
		bool ListenAny(out Message message, CancellationToken cancellationToken);

	}
}
