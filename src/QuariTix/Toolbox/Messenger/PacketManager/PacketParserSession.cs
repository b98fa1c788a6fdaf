/*
 * Reads bytes from a data link through a System.IO.Pipelines pipe and turns them into packet
 * fragments, one per chunk of a PacketParserRecipe. GetPacketFragments resets per-packet state and
 * walks the recipe. For each chunk, ReceiveParseChunk waits until enough bytes are buffered, with
 * a timeout derived from the link's symbol figure. ParseChunk then runs each unit's deserializer
 * and sync validator and records the values. The session keeps absolute consumed and examined byte
 * counts so that AdvanceReader can convert them into pipe positions. Recorded structure values
 * feed later length calculations, so units must be parsed in recipe order.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Pipelines;
using System.Runtime.CompilerServices;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.ParserStructures.PacketParser;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using BrariDor.Toolbox;

namespace QuariTix.Toolbox.Messenger.PacketManager;

public class PacketParserSession : IDisposable
{
    public PacketParserRecipe Recipe { get; }
    public DataLink DataLink { get; }
    /// <summary>
    /// Absolute number of bytes consumed from the pipe since the session began; pipe buffer
    /// positions are relative, so this turns them into stream offsets.
    /// </summary>
    protected long _bytesConsumedTotal;
    /// <summary>
    /// Highest absolute offset reported to the pipe as examined. It never decreases, so a later
    /// AdvanceTo cannot mark fewer bytes as examined than before.
    /// </summary>
    long _bytesExaminedTotal;

    /// <summary>Typically set at the start of packet deserialization.</summary>
    protected readonly Dictionary<PacketStructure, object> _packetStructureValues = new ();

    /// <summary>Do not even try to deserialize or parse unless you have received at least the whole packet.</summary>
    readonly TimeSpan _parserTimeoutOffset = TimeSpan.FromMilliseconds(5);

    readonly Stopwatch _stopwatchUnit = new ();
    readonly Stopwatch _stopwatchPacket = new ();

    /// <remarks>Per unit</remarks>
    TimeSpan _elapsedTimeDeserialization = TimeSpan.Zero;
    TimeSpan _elapsedTimeValidation = TimeSpan.Zero;
    /// <summary>
    /// Absolute offset one past the consumed start; AdvancePipeReaderOne consumes up to here, which
    /// drops a single byte.
    /// </summary>
    protected long _currentPacketFirstOffset;
    protected long _currentPacketLastOffset;
    PacketSegment _packetSegmentFirst;
    PacketSegment _packetSegmentLast;

    /// <summary>
    /// A value of -1 makes CalculateTimeoutForLength return -1, which means no timeout.
    /// </summary>
    readonly float _dataLinkSymbolPeriod;
    readonly int _datalinkBufferFillTimeout;

    /// <summary>
    /// The data link writes into this pipe's writer and the session reads from its reader; the
    /// in-memory constructor leaves both unset.
    /// </summary>
    readonly Pipe _dataLinkPipe;
    protected readonly PipeReader _dataLinkPipeReader;

    bool _disposedValue;

    /// <summary>This constructor is used for data-link packet parsing.</summary>
    public PacketParserSession(PacketParserRecipe recipe, DataLink dataLink)
    {
        Recipe = recipe;
        DataLink = dataLink;

        if (!Recipe.Any())
            throw new ArgumentException("Packet parser recipe is empty.", nameof(recipe));

        _dataLinkSymbolPeriod = DataLink.GetSymbolRate();
        // Twice the link's expected fill timeout; used unchanged for bandwidth-optimized recipes.
        _datalinkBufferFillTimeout = DataLink.ExpectedBufferFillTimeout * 2;

        _dataLinkPipe = new Pipe();
        _dataLinkPipeReader = _dataLinkPipe.Reader;

        // Dispose unregisters this writer, which keeps the link from writing into a pipe that
        // nobody reads.
        DataLink.RegisterOutput(_dataLinkPipe.Writer);
    }

    /// <summary>This constructor is used for in-memory packet parsing.</summary>
    public PacketParserSession(PacketParserRecipe recipe)
    {
        // Leaves DataLink, the pipe and its reader unset, so Dispose skips unregistering.
        Recipe = recipe;

        if (!Recipe.Any())
            throw new ArgumentException("Packet parser recipe is empty.", nameof(recipe));
    }

    public DeserializerError LastFailure { get; protected set; }

    /// <summary>Reset the state left by a previous frame so this session can process
    /// the next one. Callers that parse multiple frames from a single in-memory buffer
    /// must invoke this between frames.</summary>
    internal void ResetForFrame()
    {
        // Clearing is required because ParseChunk uses Dictionary.Add, which throws when a
        // structure from the previous frame is still present.
        _packetStructureValues.Clear();
    }

    public object GetStructureValue(PacketStructure packetStructure)
    {
        if (!_packetStructureValues.TryGetValue(packetStructure, out var result))
        {
            throw new ArgumentException($"Packet structure {packetStructure} is not yet deserialized.");
        }
        return result;
    }

    public byte[] GetPayload()
    {
        // SingleOrDefault throws if more than one payload section has a value; when there is none,
        // or the value is not a byte array, an empty array is returned.
        var payloadPair = _packetStructureValues.SingleOrDefault(pair =>
            pair.Key is QuariTix.Toolbox.PacketStructures.Sections.PacketPayloadSection);
        var payload = payloadPair.Value as byte[];
        return payload ?? Array.Empty<byte>();
    }

    protected int CalculateTimeoutForLength(int length)
    {
        // Returns -1, which callers treat as "wait without timeout".
        if (_dataLinkSymbolPeriod == -1)
        {
            return -1; // wait forever
        }

        if (Recipe.IsBandwidthOptimized)
        {
            return _datalinkBufferFillTimeout;
        }

        // The modulo tests length, not timeoutMs, and rounds up to a multiple of 16. With a symbol
        // figure of 1000: length 20 gives timeoutMs 20, so (20/16 + 2) * 16 = 48; length 32 gives
        // timeoutMs 32, so (32/16 + 1) * 16 = 48.
        var timeoutMs = (int) (length * 1000 / _dataLinkSymbolPeriod);
        return (length % 16 == 0 ? timeoutMs / 16 + 1 : timeoutMs / 16 + 2) * 16; // Extend to multiple of hardware USB CDC bandwidth polling interval granularity
    }

    TimeSpan CalculateTimeoutSpanForLength(int length)
    {
        // Multiplies length by the symbol figure in seconds and adds the fixed 5 ms offset.
        return TimeSpan.FromSeconds(length * _dataLinkSymbolPeriod) + _parserTimeoutOffset;
    }

    internal bool ParseChunk(
        out List<PacketParserUnitValue> chunkValuesList,
        PacketParserChunk chunk,
        ReadOnlyMemory<byte> chunkData,
        int packetOffset,
        int? packetLength = null)
    {
        object value = null;
        var unitOffset = 0;
        chunkValuesList = new List<PacketParserUnitValue>();
        foreach (var unit in chunk)
        {
            // This pseudo-unit reads no bytes; it records the caller's packetLength, which may be
            // null.
            if (unit.Structure.Name == "__PACKETLENGTH__")
            {
                _packetStructureValues.Add(unit.Structure, packetLength);
                chunkValuesList.Add(new(unit.Structure, packetLength, default));
                continue;
            }

            var unitLength = Calculate(unit.Length);
            if (!GenericUtils.IsValidLength(unitLength))
            {
                LastFailure = DeserializerError.Length;
                return false;
            }

            // The range starts where the previous unit's deserializer stopped. unitOffset advances
            // by the count the deserializer returns, not by unitLength.
            var unitAreaRange = unitOffset..(unitOffset + unitLength);
            _stopwatchUnit.Start();
            if (!GenericUtils.IsValidRange(chunkData, unitAreaRange))
            {
                LastFailure = DeserializerError.Length;
                return false;
            }
            // The stopwatch time from Start to Stop is added to the deserialization total.
            unitOffset += unit.Deserializer(chunkData[unitAreaRange].Span, out value);
            _stopwatchUnit.Stop();
            _elapsedTimeDeserialization += _stopwatchUnit.Elapsed;
            if (!SyncValidatorUnitValueCheck(unit, value))
            {
                LastFailure = DeserializerError.Sync;
                return false;
            }
            // Add throws on a duplicate structure, so values from an earlier packet must be
            // cleared first (see ResetForFrame and GetPacketFragments).
            _packetStructureValues.Add(unit.Structure, value);
            chunkValuesList.Add(new(unit.Structure, value, unitAreaRange));
        }
        return true;
    }

    internal bool SyncValidatorUnitValueCheck(PacketParserUnit parserUnit, object value)
    {
        // A null unit, a unit without a validator, or a validator that is not the sync kind all
        // pass.
        if (parserUnit != null && parserUnit.HasValidator)
        {
            if (parserUnit.Validator is PacketParserUnitValidatorSync syncValidator)
            {
                // Validation
                if (!syncValidator.Check(value))
                {
                    return false;
                }
            }
        }
        return true;
    }

    internal PacketValidatorSync CheckIfSyncValidator(string name)
    {
        // Returns null if no sync validator has this name; SingleOrDefault throws if several do.
        return Recipe._PacketValidators
            .OfType<PacketValidatorSync>()
            .SingleOrDefault(x => x.Name == name);
    }

    public void AdvancePipeReaderOne()
    {
        debugflags.wrongpacketbytemovedcount++;
        ConsumeTo(_currentPacketFirstOffset);
    }

    public void AdvancePipeReaderFull()
    {
        ConsumeTo(_currentPacketLastOffset);
    }

    void ConsumeTo(long consumeToOffset)
    {
        // Offsets at or behind the consumed total are ignored, so repeated calls do not move the
        // reader.
        if (consumeToOffset <= _bytesConsumedTotal)
        {
            return;
        }

        // Cancel a pending ReadAsync so a fresh non-blocking TryRead is valid
        // (e.g. when resolving a validator sync lock on in-memory input).
        _dataLinkPipeReader.CancelPendingRead();
        // TryRead returns false when no data is buffered; in that case nothing is consumed.
        if (_dataLinkPipeReader.TryRead(out var readResult))
        {
            AdvanceReader(readResult.Buffer, consumeToOffset, false);
        }
    }

    protected void AdvanceReader(in ReadOnlySequence<byte> buffer, long consumeToOffset, bool examineAll = false)
    {
        var consumedStart = _bytesConsumedTotal;
        var consumedEnd = consumedStart + buffer.Length;
        // Clamps the target into the current buffer. Example: consumed 100, buffer length 50,
        // target 120, examined 110 gives consumePos 20 and examinePos max(110, 120) - 100 = 20;
        // with examineAll, examinePos is 50.
        consumeToOffset = Math.Clamp(consumeToOffset, consumedStart, consumedEnd);
        var examinedOffset = examineAll ? consumedEnd : Math.Min(Math.Max(_bytesExaminedTotal, consumeToOffset), consumedEnd);
        var consumePos = buffer.GetPosition(consumeToOffset -consumedStart, buffer.Start);
        var examinePos = buffer.GetPosition(examinedOffset -consumedStart, buffer.Start);
        _dataLinkPipeReader.AdvanceTo(consumePos, examinePos);
        _bytesConsumedTotal = consumeToOffset;
        _bytesExaminedTotal = Math.Max(_bytesExaminedTotal, examinedOffset);
    }

    /// <remarks>This returns only a packet fragment i.e. just the payload without Start and/or Sync. Descendant classes override this to return a whole packet.</remarks>
    protected virtual async Task<PacketFragment?> ReceiveParseChunk(
        PacketParserChunk chunk,
        int packetOffset,
        CancellationToken cancellationToken)
    {
        // Chunk lengths can depend on values from earlier chunks, so those chunks must already be
        // parsed.
        int? substrLen = Calculate(chunk.Length);
        if (substrLen < 0)
        {
            debugflags.wrongpacketlengthcount++;
            LastFailure = DeserializerError.Length;
            return null;
        }
        // Rejects chunks that would push the packet past the recipe's maximum length.
        if (substrLen > Recipe.MaxPacketLength - packetOffset)
        {
            LastFailure = DeserializerError.MaxLength;
            return null;
        }
        var chunklength = (int)substrLen + packetOffset;

        CancellationTokenSource cts = null;
        CancellationTokenRegistration ctr = default;

        // The first chunk (packetOffset 0) waits without a timeout; later chunks time out because
        // the packet has already started.
        var timeout = packetOffset == 0 ? -1 : CalculateTimeoutForLength(substrLen.Value);
        if (timeout != -1)
        {
            cts = new CancellationTokenSource(timeout);
            // When the timer fires, the pending ReadAsync returns with IsCanceled set instead of
            // throwing, so timeout is told apart from caller cancellation.
            ctr = cts.Token.UnsafeRegister(static state => ((PipeReader)state).CancelPendingRead(), _dataLinkPipeReader);
        }

        // Cancel any prior Pipe read so a subsequent AdvanceTo call is not stale
        _dataLinkPipeReader.CancelPendingRead();

        try {
        while (true)
        {
            ReadResult result;
            ReadOnlySequence<byte> buffer;
            try
            {
                result = await _dataLinkPipeReader.ReadAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                LastFailure = DeserializerError.Cancelled;
                return null;
            }
            buffer = result.Buffer;
            // An IsCanceled result without the timer having fired, such as one caused by the
            // CancelPendingRead above, falls through to the length check.
            if (result.IsCanceled && cts is { IsCancellationRequested: true })
            {
                _currentPacketLastOffset = _currentPacketFirstOffset;
                // Consumes up to the first-byte offset, which discards one byte before the next
                // attempt.
                AdvanceReader(buffer, _currentPacketFirstOffset, false);
                LastFailure = DeserializerError.Timeout;
                return null;
            }

            // The buffer still holds the whole packet from its start, because earlier chunks only
            // examine and never consume; the chunk is sliced at packetOffset.
            if (buffer.Length >= chunklength)
            {
                _currentPacketFirstOffset = _bytesConsumedTotal + 1; // offset should point to the first byte of the packet
                _currentPacketLastOffset = _bytesConsumedTotal + chunklength;
                // Multi-segment data is copied to an array so deserializers receive contiguous
                // memory.
                var packetChunk = buffer.Slice(packetOffset, chunklength - packetOffset);
                var chunkMemory = packetChunk.IsSingleSegment ? packetChunk.First : packetChunk.ToArray();

                if (!ParseChunk(out var fragment, chunk, chunkMemory, packetOffset))
                {
                    // Consumes nothing and leaves the unexamined bytes for a later retry or an
                    // explicit AdvancePipeReaderOne or AdvancePipeReaderFull call.
                    AdvanceReader(buffer, _bytesConsumedTotal, false);
                    return null;
                }

                var packetFragment = new PacketFragment(fragment, chunkMemory);
                AdvanceReader(buffer, _bytesConsumedTotal, false);
                return packetFragment;
            }
            // The writer has completed and the chunk can never fill, so this is reported as a
            // timeout.
            if (result.IsCompleted)
            {
                _currentPacketLastOffset = _currentPacketFirstOffset; // offset should point to the first byte of the packet
                AdvanceReader(buffer, _bytesConsumedTotal, false);
                LastFailure = DeserializerError.Timeout;
                return null; // end of data
            }
            // Marks everything as examined, so the next ReadAsync waits for new bytes instead of
            // returning the same buffer.
            AdvanceReader(buffer, _bytesConsumedTotal, true);
        }
        }
        finally
        {
            ctr.Dispose();
            cts?.Dispose();
        }
    }

    public int Calculate(PacketParserUnitLength unit)
    {
        if (unit is PacketParserUnitLengthConstant)
        {
            return unit.Constant;
        }
        // Sums the already-parsed values of the positive structures, subtracts the negative ones
        // and adds the constant. Example: positive [length field = 10], negative [], constant 2
        // gives 12. A structure that has not been parsed yet throws ArgumentException.
        var positive = unit._positive.Select(GetStructureValue).Select(Convert.ToInt32).Sum();
        var negative = unit._negative.Select(GetStructureValue).Select(Convert.ToInt32).Sum();
        return positive - negative + unit.Constant;
    }

    protected SequencePosition? FindByte(ReadOnlySequence<byte> buffer, byte value)
    {
        // Bytes of the segments already searched, so a segment's index counts from the buffer start.
        long segmentStart = 0;
        foreach (var memory in buffer)
        {
            var index = memory.Span.IndexOf(value);
            if (index != -1)
            {
                // segmentStart turns the segment-local index into a buffer index. Example:
                // segments of length 4 and 6 with the byte at index 2 of the second give position
                // 6.
                return buffer.GetPosition(segmentStart + index, buffer.Start);
            }
            segmentStart += memory.Length;
        }
        return null;
    }

    protected SequencePosition? FindNthSequence(ReadOnlySequence<byte> buffer, ReadOnlySpan<byte> sequence, int skipCount = 0)
    {
        // Copies the whole sequence to one array so that matches spanning segments are found.
        var buffArr = buffer.ToArray();
        var index = IndexNthOfSequence(buffArr, sequence, skipCount);
        if (index >= 0)
        {
            return buffer.GetPosition(index, buffer.Start);
        }
        return null;
    }

    protected int IndexNthOfSequence(byte[] data, ReadOnlySpan<byte> sequence, int skipCount = 0)
    {
        var index = 0;
        // Matches may overlap: data [1,1,1], sequence [1,1] and skipCount 1 return 1. Data shorter
        // than the sequence returns -1.
        for (int i = 0; i <= data.Length - sequence.Length; i++)
        {
            if (data.AsSpan(i, sequence.Length).SequenceEqual(sequence))
            {
                if (index == skipCount)
                {
                    return i;
                }
                index += 1;
            }
        }
        return -1; // Sequence not found
    }

    /// <summary>Async iterator version</summary>
    public virtual async IAsyncEnumerable<PacketFragment> GetPacketFragments([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Sanity check that must match config
        if (!Recipe.Any())
        {
            throw new ArgumentException("Packet parser recipe is empty.");
        }

        _stopwatchUnit.Reset();
        _stopwatchPacket.Reset();

        _elapsedTimeDeserialization = TimeSpan.Zero;
        _elapsedTimeValidation = TimeSpan.Zero;

        // Clearing per packet lets ParseChunk Add values again without duplicate-key exceptions.
        _packetStructureValues.Clear();

        LastFailure = DeserializerError.None;
        _currentPacketFirstOffset = _bytesConsumedTotal + 1; // offset should point to the first byte of the packet
        _currentPacketLastOffset = _bytesConsumedTotal;

        var packetOffset = 0;

        foreach (var chunk in Recipe)
        {
            // A null fragment means failure (see LastFailure). It is still yielded, packetOffset
            // does not advance, and the remaining chunks are still attempted.
            var packetFragment = await ReceiveParseChunk(chunk, packetOffset, cancellationToken);
            if (packetFragment is not null)
            {
                packetOffset += packetFragment.Length;
            }
            yield return packetFragment;
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                _packetStructureValues.Clear();
                // Only the data-link constructor creates a pipe, so this unregisters only when a
                // writer was registered.
                if (_dataLinkPipe != null)
                {
                    DataLink.UnRegisterOutput(_dataLinkPipe.Writer);
                }
            }
            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
