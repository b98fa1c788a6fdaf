using System.Collections.Concurrent;

namespace QuariTix.Toolbox.Messenger.PacketManager.MailBox
{
  /// <summary>
  /// A mailbox collects values from potentially different sources,
  /// to make those more readily available (in a serial manner)
  /// to those parties using the mailbox.
  /// </summary>
  public class MailBox<Tkey, Tvalue> : MailBox<Tkey, Tvalue, ConcurrentQueue<Tvalue>>
  {
  }
}
