using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace BrariDor.Toolbox;

/// <summary>
/// In-memory ring buffer for detailed communication tracing (ETW-like).
/// Lock-free, fixed-size, retains the most recent events.
/// Captures communication events with high-precision timestamps.
/// </summary>
public static class CommTraceLog
{
    /// <summary>
    /// Must stay a power of two because slots are picked by masking the write index, e.g. 65536
    /// gives mask 0xFFFF.
    /// </summary>
    private const int DefaultCapacity = 65536;
    private static CommTraceEntry[] _buffer = new CommTraceEntry[DefaultCapacity];
    private static int _mask = DefaultCapacity - 1;
    /// <summary>
    /// Volatile so a change made on one thread is seen by logging threads without a lock.
    /// </summary>
    private static volatile bool _enabled = true;
    private static long _writeIndex;

    /// <summary>Enabled state.</summary>
    public static bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    /// <summary>Stopwatch frequency for timestamp conversion.</summary>
    public static long Frequency => Stopwatch.Frequency;

    /// <summary>
    /// Configura la capacidad del ring buffer. Debe ser potencia de 2.
    /// Solo llamar al inicio, sin logs concurrentes.
    /// </summary>
    public static void ConfigureCapacityPowerOfTwo(int capacity)
    {
        if (capacity < 1024) throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity should be at least 1024.");
        // A power of two has exactly one bit set, so capacity & (capacity - 1) is zero, e.g. 4096
        // & 4095.
        if ((capacity & (capacity - 1)) != 0) throw new ArgumentException("Capacity must be a power of two.", nameof(capacity));

        // Replacing the buffer drops all earlier entries, and numbering restarts at 1.
        _buffer = new CommTraceEntry[capacity];
        _mask = capacity - 1;
        Interlocked.Exchange(ref _writeIndex, 0);
    }

    /// <summary>
    /// Log sin coste en Release. Debug agrega eventos detallados.
    /// </summary>
    [Conditional("DEBUG")]
    public static void LogDebug(CommTraceEventId eventId, int byteCount = 0, long sequence = 0, long value1 = 0, long value2 = 0)
        => Log(eventId, byteCount, sequence, value1, value2);

    /// <summary>Low overhead log: no allocations, just slot assignment.</summary>
    public static void Log(CommTraceEventId eventId, int byteCount = 0, long sequence = 0, long value1 = 0, long value2 = 0)
    {
        // Checked before claiming an index, so disabled logging uses no slot.
        if (!_enabled) return;

        // Incremented before use, so the first entry gets index 1 and index 0 marks an empty slot.
        // Past capacity, slots wrap: with 1024 slots, index 1025 overwrites slot 1.
        long idx = Interlocked.Increment(ref _writeIndex);
        int slotIndex = (int)(idx & _mask);
        _buffer[slotIndex] = new CommTraceEntry(
            index: idx,
            timestamp: Stopwatch.GetTimestamp(),
            threadId: Environment.CurrentManagedThreadId,
            eventId: eventId,
            byteCount: byteCount,
            sequence: sequence,
            value1: value1,
            value2: value2
        );
    }

    /// <summary>Returns a snapshot of all valid entries, ordered by write index.</summary>
    public static CommTraceEntry[] Snapshot()
    {
        // Copies the array first. Index 0 means the slot has not been written since the last
        // clear.
        return _buffer.ToArray()
            .Where(x => x.Index != 0)
            .OrderBy(x => x.Index)
            .ToArray();
    }

    /// <summary>Clears the buffer.</summary>
    public static void Clear()
    {
        // Slots are zeroed so they read as empty (Index 0) in Snapshot.
        Array.Clear(_buffer, 0, _buffer.Length);
        Interlocked.Exchange(ref _writeIndex, 0);
    }

    /// <summary>Exports trace to CSV suitable for Excel/Performance analysis.</summary>
    public static string ToCsv()
    {
        var entries = Snapshot();
        var sb = new StringBuilder();
        sb.AppendLine("Index,Timestamp,MillisecondsFromStart,ThreadId,EventId,ByteCount,Sequence,Value1,Value2");

        if (entries.Length == 0) return sb.ToString();

        // Times are relative to the oldest retained entry, e.g. 10,000 ticks at a 10 MHz frequency
        // print 1.000.
        long firstTimestamp = entries[0].Timestamp;

        foreach (var entry in entries)
        {
            double msFromStart = (entry.Timestamp - firstTimestamp) * 1000.0 / Stopwatch.Frequency;
            
            sb.Append(entry.Index).Append(',');
            sb.Append(entry.Timestamp).Append(',');
            // Invariant culture keeps a dot as the decimal separator, so commas only separate
            // fields.
            sb.Append(msFromStart.ToString("F3", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(entry.ThreadId).Append(',');
            sb.Append(entry.EventId).Append(',');
            sb.Append(entry.ByteCount).Append(',');
            sb.Append(entry.Sequence).Append(',');
            sb.Append(entry.Value1).Append(',');
            sb.Append(entry.Value2);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>Exports trace to a CSV file.</summary>
    public static void SaveCsv(string path)
    {
        // Encoding.UTF8 writes a byte-order mark ahead of the text.
        File.WriteAllText(path, ToCsv(), Encoding.UTF8);
    }

    /// <summary>Converts timestamp delta to milliseconds (for performance analysis).</summary>
    public static double TicksToMilliseconds(long timestampDelta)
        => timestampDelta * 1000.0 / Stopwatch.Frequency;
}
