using System.Runtime.CompilerServices;

namespace BrariDor.Toolbox;

/// <summary>
/// Immutable CommTraceEntry that represents a single traced communication event.
/// </summary>
public readonly struct CommTraceEntry
{
    /// <summary>Unique, monotonically increasing index of the event.</summary>
    public readonly long Index;

    /// <summary>High-precision timestamp of Stopwatch.GetTimestamp().</summary>
    public readonly long Timestamp;

    /// <summary>Managed ID of the thread that logged the event.</summary>
    public readonly int ThreadId;

    /// <summary>Type of trace event.</summary>
    public readonly CommTraceEventId EventId;

    /// <summary>Number of bytes directly associated with the event (e.g. SEND/RECV).</summary>
    public readonly int ByteCount;

    /// <summary>Sequence value (e.g. sequential counter, frame index, etc.)</summary>
    public readonly long Sequence;

    /// <summary>Generic Value 1 (ex. ErrorCode, RTT ticks, destination ID).</summary>
    public readonly long Value1;

    /// <summary>Generic Value 2 (ex. Flags, CRC32).</summary>
    public readonly long Value2;

    /// <summary>
    /// CommTraceLog treats Index 0 as an empty slot, so real entries must start at 1. Timestamp is
    /// in Stopwatch ticks; divide deltas by Stopwatch.Frequency to get seconds.
    /// </summary>
    public CommTraceEntry(long index, long timestamp, int threadId, CommTraceEventId eventId, int byteCount, long sequence, long value1, long value2)
    {
        Index = index;
        Timestamp = timestamp;
        ThreadId = threadId;
        EventId = eventId;
        ByteCount = byteCount;
        Sequence = sequence;
        Value1 = value1;
        Value2 = value2;
    }
}
