using System.Collections.Concurrent;
using System;
using System.Threading;
using System.Threading.Tasks;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
namespace QuariTix.Toolbox;

public class RawDataQueue
{
    private ulong _nextId;

    /// <summary>
    /// Interlocked.Increment keeps ids unique across threads. The first id handed out is 1, since
    /// _nextId starts at 0.
    /// </summary>
    public ulong GetNextId() => Interlocked.Increment(ref _nextId);

    /// <summary>
    /// BlockingCollection defaults to a ConcurrentQueue, so records come out in the order they were
    /// added. There is no capacity bound.
    /// </summary>
    private readonly BlockingCollection<RawDataRecord> _queue = [];

    /// <summary>
    /// Kuyruğa veri ekler.
    /// </summary>
    public void Enqueue(string commandName, DateTime receivedAt, CommandTypeEnum direction, byte[] data, string? validationError = null, DeserializerError frameError = DeserializerError.None)
    {
        // 🔹 Yeni bir RawDataRecord örneği oluşturulur.
        var record = new RawDataRecord(GetNextId(), commandName, receivedAt, direction, data)
        {
            ValidationError = validationError,
            FrameError = frameError
        };

        // 🔹 RawDataRecord oluşturulup kuyruğa ekleniyor.
        _queue.Add(record);
    }

    /// <summary>
    /// The record is added with the Id the caller gave it. Use GetNextId to stay in the same
    /// sequence as the other overload.
    /// </summary>
    public void Enqueue(RawDataRecord item) => _queue.Add(item);

    /// <summary>
    /// Kuyruktan asenkron veri okur. Eğer kuyrukta veri yoksa bekler ve veri eklenince işlem tamamlanır.
    /// </summary>
    public async Task<RawDataRecord?> TryDequeueAsync(CancellationToken cancellationToken)
    {
        // The taken record is returned; null means none was taken.
        while (!cancellationToken.IsCancellationRequested)
        {
            // Waits up to 10 ms. A cancel during the wait throws OperationCanceledException
            // instead of returning null.
            if (_queue.TryTake(out var record, 10, cancellationToken))
                return record;

            await Task.Delay(10, cancellationToken);
        }

        // Reached only when the token is already cancelled at the loop check.
        return null;
    }

    /// <summary>
    /// Kuyruktan veri okur.
    /// </summary>
    public RawDataRecord Dequeue(CancellationToken cancellationToken) => _queue.Take(cancellationToken);

    /// <summary>
    /// Kuyruktan veri okur. Eğer veri bulunursa <see cref="RawDataRecord"/> döndürür, aksi takdirde false döndürür.
    /// Bu metot, kuyruk boşsa bekler ve belirli bir zaman aşımından sonra false döndürür.
    /// </summary>
    /// <param name="item">Result.</param>
    /// <param name="timeout"></param>
    /// <param name="cancellationToken"></param>
    /// <returns>TryTake result.</returns>
    public bool TryDequeue(out RawDataRecord item, int timeout = 0, CancellationToken cancellationToken = default) => _queue.TryTake(out item, timeout, cancellationToken);

    /// <summary>
    /// Kuyruktan veri okur. Eğer veri bulunursa <see cref="RawDataRecord"/> döndürür, aksi takdirde false döndürür.
    /// Bu metot, kuyruk boşsa bekler ve belirli bir zaman aşımından sonra false döndürür.
    /// </summary>
    /// <param name="item">Result.</param>
    /// <param name="timeout"></param>
    /// <returns>TryTake result.</returns>
    public bool TryDequeue(out RawDataRecord item, TimeSpan timeout) => _queue.TryTake(out item, timeout);
}
