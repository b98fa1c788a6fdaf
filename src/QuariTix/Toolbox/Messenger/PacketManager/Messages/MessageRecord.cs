using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace QuariTix.Toolbox.Messenger.PacketManager.Messages
{
  /// <summary>
  /// Represents a record for a message, containing a unique identifier and the message itself.
  /// </summary>
  public record MessageRecord(ulong Id, Message Message);
}
