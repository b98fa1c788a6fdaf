using System.Collections.Concurrent;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;

namespace QuariTix.Toolbox.Messenger.PacketManager.MailBox
{
  /// <summary>
  /// A mailbox collects values from potentially different sources,
  /// to make those available (in a serial manner) to those parties using the mailbox.
  /// </summary>
  /// <typeparam name="T">
  /// The type of message the mailbox stores, in slots identified by name.
  /// </typeparam>
  public sealed class MessageMailBox<T> : MailBox<string, T, ConcurrentQueue<T>>
      where T : Message
  {
  }
}
