/*
 * Frames packets that are delimited by a start marker and an end marker, then splits each packet
 * into one fragment per recipe chunk. GetPacketFragments resets the per-packet offsets and
 * LastFailure. GetPacketBytes then scans the shared pipe reader for the start marker and, after
 * it, the end marker, and returns both markers with everything between them. GetNextFragment
 * deserializes each chunk's units in order, checks sync validators and records the values in the
 * shared structure-value table; failures surface as LastFailure and a null fragment.
 */
using System.Buffers;
using System.IO.Pipelines;
using System.Runtime.CompilerServices;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.ParserStructures.PacketParser;

namespace QuariTix.Toolbox.Messenger.PacketManager;

public class PacketParserSessionStartEnd : PacketParserSession
{
    private readonly byte[] MessageStartSequence;
    private readonly byte[] MessageEndSequence;

    public PacketParserSessionStartEnd(PacketParserRecipe recipe,
        DataLink dataLink,
        byte[] startSequence,
        byte[] endSequence) : base(recipe, dataLink)
    {
        MessageStartSequence = startSequence;
        MessageEndSequence = endSequence;
    }

    public PacketParserSessionStartEnd(PacketParserRecipe recipe,
        byte[] startSequence,
        byte[] endSequence) : base(recipe)
    {
        MessageStartSequence = startSequence;
        MessageEndSequence = endSequence;
    }

    /// <summary>
    /// Unit ranges are stored relative to the chunk, while slicing uses the absolute offset within
    /// the packet.
    /// </summary>
    private async Task<PacketFragment?> GetNextFragment(PacketParserChunk chunk, int chunkStartOffset, ReadOnlyMemory<byte> packetData, CancellationToken cancellationToken)
    {
        try
        {
            var unitValues = new List<PacketParserUnitValue>();
            var offset = 0;
            foreach (var unit in chunk)
            {
                if (unit.Structure.Name == "__PACKETLENGTH__")
                {
                    _packetStructureValues.Add(unit.Structure, packetData.Length);
                    // The length placeholder takes the whole packet length as its value, gets an
                    // empty range and consumes no bytes.
                    unitValues.Add(new PacketParserUnitValue(unit.Structure, packetData.Length, 0..0));
                    continue;
                }

                var unitLength = Calculate(unit.Length);
                var fragmentRangeInData = (chunkStartOffset + offset)..(chunkStartOffset + offset + unitLength);
                var unitRange = offset..(offset + unitLength);
                // The offset grows by what the deserializer reports rather than by unitLength, so
                // the next unit starts where this one really ended. Slicing past the end of the
                // packet throws and lands in the catch below.
                offset += unit.Deserializer(packetData[fragmentRangeInData].Span, out var deserializedData);

                if (!SyncValidatorUnitValueCheck(unit, deserializedData))
                {
                    LastFailure = DeserializerError.Sync;
                    return null;
                }

                _packetStructureValues.Add(unit.Structure, deserializedData);
                unitValues.Add(new PacketParserUnitValue(unit.Structure, deserializedData, unitRange));
            }

            // The fragment spans only the bytes this chunk consumed, and the caller adds its
            // length to find where the next chunk starts.
            return new PacketFragment(unitValues, packetData[chunkStartOffset..(chunkStartOffset + offset)]);
        }
        catch
        {
            // Keeps a failure already recorded, such as Cancelled or Timeout from an empty
            // packet, instead of overwriting it.
            if (LastFailure == DeserializerError.None)
                LastFailure = DeserializerError.Unknown;
            return null;
        }
    }

    /// <summary>
    /// Reads the next raw packet data.
    /// </summary>
    private async Task<ReadOnlyMemory<byte>> GetPacketBytes(CancellationToken cancellationToken)
    {
        var timeout = CalculateTimeoutForLength(1);
        CancellationTokenSource? fragmentTimeoutSource = null;
        CancellationTokenRegistration fragmentTimeout = default;
        long lastScannedBytesConsumed = -1;

        // When no read is outstanding, this makes the first ReadAsync return at once with whatever
        // is already buffered. That cancelled result is not taken as a timeout, because no timer
        // exists yet.
        _dataLinkPipeReader.CancelPendingRead();

        try
        {
            while (true)
            {
                ReadResult result;
                try
                {
                    result = await _dataLinkPipeReader.ReadAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    LastFailure = DeserializerError.Cancelled;
                    return default;
                }

                var buffer = result.Buffer;
                // Only a cancel raised by this method's own timer counts as a timeout, and the
                // last offset is set back to the first to show that no packet was taken.
                if (result.IsCanceled && fragmentTimeoutSource is { IsCancellationRequested: true })
                {
                    _currentPacketLastOffset = _currentPacketFirstOffset;
                    AdvanceReader(in buffer, _currentPacketFirstOffset);
                    LastFailure = DeserializerError.Timeout;
                    return default;
                }

                // This is the absolute byte count up to the end of the buffer, and the timer
                // restarts only when it grows, so the timeout measures silence between arrivals.
                // For example, 100 bytes consumed plus a 20-byte buffer gives 120, and a later
                // read that still ends at 120 leaves the timer running.
                var bytesConsumedTotal = _bytesConsumedTotal + buffer.Length;
                if (timeout is not -1 && buffer.Length > 0 && bytesConsumedTotal != lastScannedBytesConsumed)
                {
                    lastScannedBytesConsumed = bytesConsumedTotal;
                    fragmentTimeout.Dispose();
                    fragmentTimeoutSource?.Dispose();
                    fragmentTimeoutSource = new CancellationTokenSource(timeout);
                    // The reader is passed as state so the callback captures nothing; on expiry it
                    // cancels the pending read, which shows up above as IsCanceled.
                    fragmentTimeout = fragmentTimeoutSource.Token.UnsafeRegister(state =>
                        ((PipeReader)state!).CancelPendingRead(), _dataLinkPipeReader);
                }

                if (!buffer.IsEmpty)
                {
                    var startOffset = FindNthSequence(buffer, MessageStartSequence);
                    if (startOffset is not null)
                    {
                        // This is the absolute count of bytes before the start marker. With 100
                        // consumed, a 20-byte buffer and the marker at index 5, it is 120 - (20 -
                        // 5) = 105, so the packet's first offset is 106.
                        var dataBeforeFrame = bytesConsumedTotal - (buffer.Length - buffer.Slice(buffer.Start, startOffset.Value).Length);
                        _currentPacketFirstOffset = dataBeforeFrame + 1;

                        // The end is searched after the start marker, which may be the same bytes.
                        var remainingBuffer = buffer.Slice(startOffset.Value).Slice(MessageStartSequence.Length);
                        var endOffset = FindNthSequence(remainingBuffer, MessageEndSequence);
                        if (endOffset is not null)
                        {
                            var packetEndPosition = buffer.GetPosition(MessageEndSequence.Length, endOffset.Value);
                            var packetSlice = buffer.Slice(startOffset.Value, packetEndPosition);

                            // Continuing the example, a 12-byte packet, both markers included,
                            // gives a last offset of 117, covering bytes 106 to 117.
                            _currentPacketLastOffset = dataBeforeFrame + packetSlice.Length;

                            var packet = packetSlice.IsSingleSegment 
                                ? (ReadOnlyMemory<byte>) packetSlice.First 
                                : packetSlice.ToArray();
                            AdvanceReader(in buffer, _bytesConsumedTotal);

                            return packet;
                        }

                        // The start was found but not the end yet: the last offset equals the
                        // first, the consumed total stays unchanged, and the loop reads again with
                        // examineAll set.
                        _currentPacketLastOffset = _currentPacketFirstOffset;
                        AdvanceReader(in buffer, _bytesConsumedTotal, examineAll: true);
                    }
                    else
                    {
                        // Every position that could begin a full marker has been checked, so only
                        // the last (marker length - 1) bytes could still hold a split marker. With
                        // 10 bytes and a 3-byte marker this gives 8, keeping 2 bytes; Math.Max
                        // clamps a negative result to 0 for very short buffers.
                        var possibleStartOffset = buffer.Length - MessageStartSequence.Length + 1;
                        var keepBytes = _bytesConsumedTotal + Math.Max(possibleStartOffset, 0);
                        _currentPacketFirstOffset = _bytesConsumedTotal + 1;
                        _currentPacketLastOffset = _currentPacketFirstOffset;

                        AdvanceReader(in buffer, keepBytes, examineAll: true);
                    }
                }
                else
                {
                    // An empty buffer from a completed writer ends the read as Cancelled; any
                    // other empty buffer, such as the one after the initial CancelPendingRead,
                    // just loops.
                    if (result.IsCompleted)
                    {
                        _currentPacketLastOffset = _currentPacketFirstOffset;
                        AdvanceReader(in buffer, _bytesConsumedTotal);
                        LastFailure = DeserializerError.Cancelled;
                        return default;
                    }

                    AdvanceReader(in buffer, _bytesConsumedTotal, examineAll: true);
                }
            }
        }
        finally
        {
            // This runs on every return, so the timer never outlives the call, and disposing the
            // default registration does nothing.
            fragmentTimeout.Dispose();
            fragmentTimeoutSource?.Dispose();
        }
    }

    public override async IAsyncEnumerable<PacketFragment> GetPacketFragments([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // One frame per enumeration: the caller consumes it (or one byte) and asks again.
        // The first offset is 1-based. The last offset sitting below it means no packet bytes
        // have been taken yet.
        _currentPacketFirstOffset = _bytesConsumedTotal + 1;
        _currentPacketLastOffset = _bytesConsumedTotal;
        LastFailure = DeserializerError.None;

        PacketFragment? fragment = null;

        // On failure this is empty and LastFailure is already set, yet every chunk is still walked
        // against the empty data.
        var packetBytes = await GetPacketBytes(cancellationToken);
        // Cleared after the read and before any chunk is parsed, so the table holds only this
        // packet's values.
        _packetStructureValues.Clear();
        var dataOffset = 0;
        foreach (var chunk in Recipe)
        {
            fragment = await GetNextFragment(chunk, dataOffset, packetBytes, cancellationToken);
            // A null fragment leaves dataOffset unchanged but is still yielded, so the caller gets
            // one item per chunk.
            if(fragment is not null)
                dataOffset += fragment.Length;
            yield return fragment;
        }
    }
}
