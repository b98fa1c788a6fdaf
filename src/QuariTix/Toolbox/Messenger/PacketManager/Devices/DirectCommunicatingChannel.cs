/*
 * Names a CommunicatingChannel and registers each new instance with its communicator while it is
 * being constructed.
 */
using System.Security.Principal;
using QuariTix.Toolbox.Messenger.PacketManager.Communication;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.Messenger.PacketManager.MailBox;

namespace QuariTix.Toolbox.Messenger.PacketManager.Devices
{
    public class DirectCommunicatingChannel : CommunicatingChannel
    {
        public string Name { get; set; }

        public DirectCommunicatingChannel(string name, object identifier,
            Communicator communicator) : base( identifier, communicator)
        {
            Name = name;
            // Name is assigned before registration, so the communicator already sees the channel's
            // name when it receives it.
            Communicator.RegisterChannel(this);
        }
    }
}
