/*
 * Blocking FIFO of parsed messages; each queued message gets a rising numeric id, and consumers
 * may block, poll, or wait with timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace QuariTix.Toolbox.Messenger.PacketManager.Messages
{
  public class ParsedMessageQueue
  {
    private ulong _nextId;
    private readonly BlockingCollection<MessageRecord> _queue;

    public ParsedMessageQueue() => _queue = new(new ConcurrentQueue<MessageRecord>());

    /// <summary>
    /// Interlocked increment keeps ids unique across threads; the first id handed out is 1.
    /// </summary>
    public ulong GetNextId() => Interlocked.Increment(ref _nextId);

    public void Enqueue(Message msg)
    {
      MessageRecord msgRecord = new(GetNextId(), msg);
      _queue.Add(msgRecord);
    }

    /// <summary>
    /// Keeps the record's own id; the counter is not advanced.
    /// </summary>
    public void Enqueue(MessageRecord msgRecord) => _queue.Add(msgRecord);

    public bool TryDequeue(out MessageRecord item, int timeout = 0, CancellationToken cancelToken = default) => _queue.TryTake(out item, timeout, cancelToken);
    public MessageRecord Dequeue(CancellationToken cancellationToken) => _queue.Take(cancellationToken);
    public bool TryDequeue(out MessageRecord item, TimeSpan timeout) => _queue.TryTake(out item, timeout);
  }
}
