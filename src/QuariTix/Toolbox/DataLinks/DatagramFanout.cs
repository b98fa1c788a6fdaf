using System.Collections.Concurrent;
using System.Threading.Channels;

namespace QuariTix.Toolbox.DataLinks;

/// <summary>
/// A DataLink-level observation surface for datagram links.
/// 
/// Each reader receives a copy of every datagram published to the fanout.
/// Backpressure is applied independently per reader.
/// </summary>
public sealed class DatagramFanout
{
    /// <summary>
    /// Gets a value indicating whether any observers are currently active.
    /// </summary>
    public bool HasReaders => _readers.Length > 0;

    // Per-observer queue depth. When an observer falls 1024 datagrams behind,
    // further publishes to that observer are dropped rather than blocking the
    // other observers. At the DataLink's 4096-byte default per-datagram buffer, a
    // full observer queue is about 4 MB, which bounds memory cost per registered
    // observer.
    private const int ReaderCapacity = 1024;
    /// <summary>
    /// Serializes Open and Close so that concurrent registrations do not overwrite each other's new
    /// array.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The array is replaced as a whole and never mutated in place. Publish and WaitForRoomAsync
    /// can therefore enumerate it without the lock and always see a complete snapshot.
    /// </summary>
    private volatile Channel<byte[]>[] _readers = Array.Empty<Channel<byte[]>>();

    /// <summary>
    /// Opens a one-datagram-at-a-time observer.
    ///
    /// Each datagram received after registration is delivered independently to the
    /// returned reader. The DataLink must be started before packets can be observed.
    /// </summary>
    /// <returns>
    /// A channel reader that yields one complete received datagram per entry until the
    /// observer is closed or the DataLink is stopped.
    /// </returns>
    public ChannelReader<byte[]> Open()
    {
        // SingleWriter = true means Publish must not be called from more than one thread at a
        // time. DropWrite discards new datagrams for this observer only while its queue holds 1024
        // entries.
        var channel = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(ReaderCapacity)
            {
                FullMode = BoundedChannelFullMode.DropWrite,
                SingleReader = true,
                SingleWriter = true,
            });

        lock (_lock)
        {
            // Builds a new array with one more entry. A Publish already running keeps iterating
            // the old array and skips this observer.
            _readers = _readers.Append(channel).ToArray();
        }

        return channel.Reader;
    }

    /// <summary>
    /// Closes a previously opened datagram observer.
    ///
    /// Closing the observer completes only the associated channel. Other observers and
    /// the normal output stream are unaffected.
    /// </summary>
    /// <param name="reader">The observer reader returned by Open().</param>
    public void Close(ChannelReader<byte[]> reader)
    {
        Channel<byte[]>? removed;

        lock (_lock)
        {
            // The observer is found by its reader reference. An unknown reader, or one already
            // closed, returns without effect, so a second Close is harmless.
            removed = _readers.FirstOrDefault(c => c.Reader == reader);
            if (removed is null) return;
            // Removal also happens as a copy, so a Publish in progress may still write to the
            // removed channel once before it is completed.
            _readers = _readers.Where(c => c != removed).ToArray();
        }

        // Complete the channel so any observer awaiting ReadAsync wakes
        // and sees close, rather than blocking forever. Close() is therefore
        // the single owner of this channel's writer — call exactly once per observer.
        removed.Writer.TryComplete();
    }

    /// <summary>
    /// Publishes one received datagram to all observers.
    ///
    /// Backpressure is per-observer: an observer that falls behind does not block others.
    /// </summary>
    public void Publish(byte[] datagram)
    {
        // Every observer receives the same array instance, not a copy. An observer that modifies
        // it changes what the others see.
        foreach (var ch in _readers)
            ch.Writer.TryWrite(datagram);
    }

    /// <summary>
    /// Waits until no observer channel is near capacity, so a forward does not
    /// overrun the observer's bounded buffer.
    ///
    /// This is forwarding-specific: generic observers keep the drop-when-full
    /// behavior of Publish and never pass through this path. Waiting on the
    /// slowest observer stalls the caller for the duration.
    /// </summary>
    public async Task WaitForRoomAsync(CancellationToken cancellationToken)
    {
        // The threshold is 1024 / 2 = 512 queued datagrams, checked every 1 ms. With no observers
        // it returns at once. Cancellation throws from Task.Delay.
        while (_readers.Any(r => r.Reader.Count >= ReaderCapacity / 2))
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
    }
}
