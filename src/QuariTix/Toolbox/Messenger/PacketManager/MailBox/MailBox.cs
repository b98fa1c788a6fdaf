using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;

namespace QuariTix.Toolbox.Messenger.PacketManager.MailBox
{
  /// <summary>
  /// A mailbox collects values from potentially different sources,
  /// to make those available (in a serial manner) to those parties using the mailbox.
  /// </summary>
  /// <typeparam name="TKey">
  /// The type of slot id.
  /// </typeparam>
  /// <typeparam name="TValue">
  /// The type of value the mailbox stores.
  /// </typeparam>
  /// <typeparam name="Tcollection">
  /// The type of the collection which shall be used as a mailbox slot.
  /// </typeparam>
  public class MailBox<TKey, TValue, Tcollection>
      where Tcollection : IProducerConsumerCollection<TValue>, new()
  {
    /// <summary>
    /// Created lazily through SyncRoot; read it only through that property.
    /// </summary>
    [NonSerialized]
    private object mailBoxLock;

    /// <summary>
    /// Gets the locking object of this instance.
    /// </summary>
    public object SyncRoot
    {
      get
      {
        // Two threads may both see null; CompareExchange keeps only the first object stored, so
        // every caller locks the same instance.
        if (mailBoxLock is null)
          Interlocked.CompareExchange(ref mailBoxLock, new object(), null);
        return mailBoxLock;
      }
    }

    /// <summary>
    /// Gets the contents of this mailbox.
    /// </summary>
    protected ConcurrentDictionary<TKey, MailBoxSlot<TValue>> Slots { get; }

    /// <summary>
    /// Per-slot count of mail added and not yet taken; it drives mailAvailable and the slot choice
    /// in TryTakeFromAny.
    /// </summary>
    protected ConcurrentDictionary<TKey, int> Counters { get; }

    /// <summary>
    /// Manual reset: stays signalled while mail is counted, for any number of waiters.
    /// </summary>
    private EventWaitHandle mailAvailable = new ManualResetEvent(false);

    // Constructors

    public MailBox()
    {
      Slots = new ConcurrentDictionary<TKey, MailBoxSlot<TValue>>();
      Counters = new ConcurrentDictionary<TKey, int>();
    }

    /// <summary>
    /// Sets the state of the specified mailbox slot to expecting mail.
    /// This means, the mailbox expects some mail to be sent into the specified slot.
    /// </summary>
    /// <param name="slotId">
    /// The slot which is subject to inquiry.
    /// </param>
    public void SetExpectingMail(TKey slotId)
    {
      // The lock orders state changes and reads only; TryAdd and TryTake do not look at the state,
      // so callers check it before adding.
      lock (SyncRoot)
        GetMailBoxSlot(slotId).State = MailBoxSlotState.ExpectingMail;
    }

    /// <summary>
    /// Resets the state of the specified mailbox slot to be non-active.
    /// This means, the mailbox do not expect any mail to be sent into the specified slot.
    /// </summary>
    /// <param name="slotId">
    /// The slot which is subject to inquiry.
    /// </param>
    public void ResetExpectingMail(TKey slotId)
    {
      lock (SyncRoot)
        GetMailBoxSlot(slotId).State = MailBoxSlotState.Idle;
    }

    /// <summary>
    /// Resets the state of all defined mailbox slots to be non-active.
    /// This means, the mailbox do not expect any mail ot be sent into the specified slots.
    /// </summary>
    public void ResetEveryMailState()
    {
      lock (SyncRoot)
        foreach (var slot in Slots)
          slot.Value.State = MailBoxSlotState.Idle;
    }

    /// <summary>
    /// Sets the state of the specified mailbox slot to timeout mail
    /// This means, the mailbox will not accept and add any new mail as the delivery process has expired.
    /// </summary>
    /// <param name="slotId">
    /// The slot which is subject to inquiry.
    /// </param>
    public void SetTimeoutMail(TKey slotId)
    {
      lock (SyncRoot)
        GetMailBoxSlot(slotId).State = MailBoxSlotState.Timeout;
    }

    /// <summary>
    /// Gets a value indicating whether the specified mailbox slot expects any mail.
    /// </summary>
    /// <param name="slotId">
    /// The slot which is subject to inquiry.
    /// </param>
    public bool IsExpectingMail(TKey slotId)
    {
      lock (SyncRoot)
        return GetMailBoxSlot(slotId).State == MailBoxSlotState.ExpectingMail;
    }

    public bool IsTimeoutMail(TKey slotId)
    {
      lock (SyncRoot)
        return GetMailBoxSlot(slotId).State == MailBoxSlotState.Timeout;
    }

    /// <summary>
    /// Statistics is a struct, so this returns a copy that does not follow later changes.
    /// </summary>
    public MailBoxStats GetStats(TKey slotId)
    {
      lock (SyncRoot)
        return GetMailBoxSlot(slotId).Statistics;
    }

    /// <summary>
    /// Adds the specified value to the mailbox slot. If the slot already is full, the specified timeout applies.
    /// </summary>
    /// <param name="slotId">
    /// The slot to which to add the specified value.
    /// </param>
    /// <param name="mail">
    /// The mail to be added into the slot.
    /// </param>
    /// <param name="timeout">
    /// The time in milliseconds to wait before a time out occurs. If the
    /// value is <c>-1</c>, no timeout applies.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken"/> which can be used to cancel
    /// the operation.
    /// </param>
    /// <returns>
    /// <c>true</c> if the specified value has been added to the specified
    /// slot successfully.
    /// </returns>
    public bool TryAdd(TKey slotId, TValue mail, int timeout, CancellationToken cancellationToken)
    {
      // Any key, known or not, gets a slot here on first use.
      var Slot = GetMailBoxSlot(slotId);
      try
      {
        // Slots made by GetMailBoxSlot have no capacity bound, so the timeout matters only for a
        // bounded slot.
        if (Slot.TryAdd(mail, timeout, cancellationToken))
        {
          // The counter rises before the event is set, so a taker woken by the event finds a
          // positive counter. The lock keeps a taker's check and reset from falling between them.
          lock (SyncRoot)
          {
            Counters.AddOrUpdate(slotId, 1, (key, counter) => ++counter);
            mailAvailable.Set();
          }
          // Statistics is a field, so the increment changes the slot's own value rather than a
          // copy.
          Slot.Statistics.Received++;
          return true;
        }
      }
      catch (OperationCanceledException)
      {
        // this will be returned as false at the end of this method
      }
      return false;
    }

    /// <summary>
    /// Adds the specified value to the mailbox slot.
    /// </summary>
    /// <param name="slotId">
    /// The slot to which to add the specified value.
    /// </param>
    /// <param name="mail">
    /// The mail to be added into the slot.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken"/> which can be used to cancel
    /// the operation.
    /// </param>
    /// <returns>
    /// <c>true</c> if the specified value has been added to the specified
    /// slot successfully.
    /// </returns>
    public bool TryAdd(TKey slotId, TValue mail, CancellationToken cancellationToken) => TryAdd(slotId, mail, -1, cancellationToken);

    /// <summary>
    /// Adds the specified value to the mailbox slot. If the slot already is full, the specified timeout applies.
    /// </summary>
    /// <param name="slotId">
    /// The slot to which to add the specified value.
    /// </param>
    /// <param name="mail">
    /// The mail to be added into the slot.
    /// </param>
    /// <param name="timeout">
    /// The time in milliseconds to wait before a time out occurs. If the
    /// value is <c>-1</c>, no timeout applies.
    /// </param>
    /// <returns>
    /// <c>true</c> if the specified value has been added to the specified
    /// slot successfully.
    /// </returns>
    public bool TryAdd(TKey slotId, TValue mail, int timeout) => TryAdd(slotId, mail, timeout, default);

    /// <summary>
    /// Adds the specified value to the mailbox slot.
    /// </summary>
    /// <param name="mailboxSlot">
    /// The slot to which to add the specified value.
    /// </param>
    /// <param name="mail">
    /// The mail to be added into the slot.
    /// </param>
    /// <returns>
    /// <c>true</c> if the specified value has been added to the specified
    /// slot successfully.
    /// </returns>
    public bool TryAdd(TKey mailboxSlot, TValue mail) => TryAdd(mailboxSlot, mail, -1, default);

    /// <summary>
    /// Attempts to take an item from the mailbox slot.
    /// </summary>
    /// <param name="mailboxSlot">
    /// The slot from which to take an item.
    /// </param>
    /// <param name="mail">
    /// The mail to be taken from the slot.
    /// </param>
    /// <param name="timeout">
    /// The time in milliseconds to wait before a time out occurs. If the
    /// value is <c>-1</c>, no timeout applies.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken"/> which can be used to cancel
    /// the operation.
    /// </param>
    /// <returns>
    /// <c>true</c> if an item has been taken from the specified slot successfully.
    /// </returns>
    /// <exception cref="OperationCanceledException">The token is cancelled while waiting.</exception>
    public bool TryTake(out TValue mail, TKey mailboxSlot, int timeout, CancellationToken cancellationToken)
    {
      var Slot = GetMailBoxSlot(mailboxSlot);
      if (Slot.TryTake(out mail, timeout, cancellationToken))
      {
        // The add value 0 covers a slot that has no counter yet.
        Counters.AddOrUpdate(mailboxSlot, 0, (key, counter) => --counter);
        // The event is cleared only when no slot still holds counted mail.
        lock (SyncRoot)
          if (!Counters.Values.Any(counter => counter > 0))
            mailAvailable.Reset();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Attempts to take an item from the mailbox slot.
    /// </summary>
    /// <param name="mailboxSlot">
    /// The slot from which to take an item.
    /// </param>
    /// <param name="mail">
    /// The mail to be taken from the slot.
    /// </param>
    /// <param name="timeout">
    /// The time in milliseconds to wait before a time out occurs. If the
    /// value is <c>-1</c>, no timeout applies.
    /// </param>
    /// <returns>
    /// <c>true</c> if an item has been taken from the specified slot successfully.
    /// </returns>
    public bool TryTake(out TValue mail, TKey mailboxSlot, int timeout) => TryTake(out mail, mailboxSlot, timeout, default);

    /// <summary>
    /// Attempts to take an item from the mailbox slot.
    /// </summary>
    /// <param name="mailboxSlot">
    /// The slot from which to take an item.
    /// </param>
    /// <param name="mail">
    /// The mail to be taken from the slot.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken"/> which can be used to cancel
    /// the operation.
    /// </param>
    /// <returns>
    /// <c>true</c> if an item has been taken from the specified slot successfully.
    /// </returns>
    public bool TryTake(out TValue mail, TKey mailboxSlot, CancellationToken cancellationToken) => TryTake(out mail, mailboxSlot, -1, cancellationToken);

    /// <summary>
    /// Attempts to take an item from the mailbox slot.
    /// </summary>
    /// <param name="mailboxSlot">
    /// The slot from which to take an item.
    /// </param>
    /// <param name="mail">
    /// The mail to be taken from the slot.
    /// </param>
    /// <returns>
    /// <c>true</c> if an item has been taken from the specified slot successfully.
    /// </returns>
    public bool TryTake(out TValue mail, TKey mailboxSlot) => TryTake(out mail, mailboxSlot, -1, default);

    public bool TryTakeFromAny(out TValue mail, out TKey slot, int timeout, CancellationToken cancellationToken)
    {
      // Index 0 means mail is signalled; cancellation, or WaitHandle.WaitTimeout after the
      // timeout, ends with false. If both handles are signalled, WaitAny reports the lower index,
      // so mail wins over cancellation.
      if (WaitHandle.WaitAny([mailAvailable, cancellationToken.WaitHandle], timeout) == 0)
      {
        // With no positive counter, FirstOrDefault yields a default pair; for reference-type keys
        // its null Key ends the attempt.
        if ((slot = Counters.FirstOrDefault(pair => pair.Value > 0).Key) is not null)
          return TryTake(out mail, slot, timeout, cancellationToken);
      }
      slot = default;
      mail = default;
      return false;
    }

    public bool TryTakeFromAny(out TValue mail, out TKey mailboxSlot, int timeout) => TryTakeFromAny(out mail, out mailboxSlot, timeout, default);

    public bool TryTakeFromAny(out TValue mail, out TKey mailboxSlot, CancellationToken cancellationToken) => TryTakeFromAny(out mail, out mailboxSlot, -1, cancellationToken);

    public bool TryTakeFromAny(out TValue mail, out TKey mailboxSlot) => TryTakeFromAny(out mail, out mailboxSlot, -1, default);


    #region Private Methods
    /// <summary>
    /// Gets the specified mailbox slot.
    /// </summary>
    /// <param name="slotId">
    /// The slot which is subject to inquiry.
    /// </param>
    /// <returns>
    /// The <see cref="MailBoxSlot{TValue}"/> matching the specified index.
    /// </returns>
    private MailBoxSlot<TValue> GetMailBoxSlot(TKey slotId) => Slots.GetOrAdd(slotId, x => new MailBoxSlot<TValue>(new Tcollection()));

    #endregion
  }

  /// <summary>
  /// A mailbox collects values from potentially different sources,
  /// to make those more readily available (in a serial manner)
  /// to those parties using the mailbox.
  /// </summary>
  public class MailBox<Tkey, Tvalue> : MailBox<Tkey, Tvalue, ConcurrentQueue<Tvalue>>
  {
  }
}
