using System.Collections.Concurrent;

namespace QuariTix.Toolbox.Messenger.PacketManager.MailBox
{
  /// <summary>
  /// Represents a single slot of a mailbox.
  /// </summary>
  /// <typeparam name="TValue">
  /// The type of value the slot stores.
  /// </typeparam>
  public class MailBoxSlot<TValue> : BlockingCollection<TValue>
  {
    /// <summary>
    /// Gets or sets the state of this mailbox slot.
    /// </summary>
    public MailBoxSlotState State { get; set; }

    /// <summary>
    /// Overlaying to add the knowledge of the state.
    /// </summary>
    public bool IsExpectingMail => State == MailBoxSlotState.ExpectingMail;

    /// <summary>
    /// A field rather than a property, so Statistics.Received++ updates this slot in place instead
    /// of a temporary copy.
    /// </summary>
    internal MailBoxStats Statistics;

    // Constructors

    public MailBoxSlot()
    {
    }

    public MailBoxSlot(int boundedCapacity) : base(boundedCapacity)
    {
    }

    /// <summary>
    /// The constructor GetMailBoxSlot uses; no capacity bound is set, so adds never wait for room.
    /// </summary>
    public MailBoxSlot(IProducerConsumerCollection<TValue> collection) : base(collection)
    {
    }

    public MailBoxSlot(IProducerConsumerCollection<TValue> collection, int boundedCapacity) : base(collection, boundedCapacity)
    {
    }
  }
}
