using System.Buffers;
using System.IO.Pipelines;
using QuariTix.Toolbox.Messenger.PacketManager;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using DataLinks = QuariTix.Toolbox.DataLinks;
using ParserStructures = QuariTix.Toolbox.ParserStructures;

namespace BrariDor.Toolbox.Messenger.PacketManager;

/// <summary>
/// Session for packets that begin with a fixed start sequence and whose length is computed per
/// chunk; a packet is parsed in chunks, each read from the packet start at growing offsets.
/// </summary>
public class PacketParserSessionStartLength : PacketParserSession
{
    // Start sequence of the message.
    private readonly byte[] MessageStartSequence;

    // CONSTRUCTORS ========
    public PacketParserSessionStartLength(
        PacketParserRecipe recipe,
        DataLinks.DataLink dataLink,
        byte[] startSequence)
        : base(recipe, dataLink)
    {
        // The sequence length is also the minimum buffered size before a search is attempted.
        MessageStartSequence = startSequence;
    }

    public PacketParserSessionStartLength(
        PacketParserRecipe recipe,
        byte[] startSequence)
        : base(recipe)
    {
        MessageStartSequence = startSequence;
    }

    // RECEIVE AND PARSE ===
    #region Receive and Parse

    protected override async Task<ParserStructures.PacketParser.PacketFragment?> ReceiveParseChunk(
        ParserStructures.PacketParser.PacketParserChunk chunk,
        int packetOffset,
        CancellationToken cancellationToken
    )
    {
        // Calculate the total packet length
        var totalPacketLength = Calculate(chunk.Length);
        // A negative result from Calculate marks a length that cannot be used.
        if (totalPacketLength < 0)
        {
            LastFailure = DeserializerError.Length;
            return null;
        }

        // Check against the maximum limit
        if (totalPacketLength > Recipe.MaxPacketLength - packetOffset)
        {
            LastFailure = DeserializerError.MaxLength;
            return null;
        }

        // The check above keeps this at or below MaxPacketLength; with offset 4 and length 20 the
        // buffer must hold 24 bytes from the packet start.
        var totalExpectedLength = totalPacketLength + packetOffset;

        // Timeout for reading each packet chunk
        var timeout = packetOffset != 0
            ? CalculateTimeoutForLength(totalPacketLength)
            : -1;

        CancellationTokenSource? timeoutCancellation = null;
        var timeoutRegistration = new CancellationTokenRegistration();

        // A timeout of -1 means none, so the first chunk (offset 0) waits for the start sequence
        // without a time limit.
        if (timeout != -1)
        {
            timeoutCancellation = new(timeout);
            // The timer cancels the pending read instead of throwing, so ReadAsync returns with
            // IsCanceled set; the reader is passed as state to keep the callback static.
            timeoutRegistration = timeoutCancellation.Token.UnsafeRegister(
                static state => ((PipeReader)state!).CancelPendingRead(),
                _dataLinkPipeReader
            );
        }

        _dataLinkPipeReader.CancelPendingRead();

        try
        {
            /* Periodically check to see if there's a complete packet in the buffer.
             * While checking is important to find the last position to examine, if
             * the last position examined doesn't catch the entire packet, then the whole
             * buffer is examined again which is an O(N^2) operation.
             */
            while (true)
            {
                ReadResult readResult;

                try
                {
                    // Only the caller's token throws here; the timer never does.
                    readResult = await _dataLinkPipeReader.ReadAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancel by Level Cancellation (not timeout) usually caused by Pipe invoke CancelPendingRead()
                    LastFailure = DeserializerError.Length;
                    return null;
                }

                // A canceled read counts as a timeout only when this session's timer fired; any
                // other cancellation falls through and the buffer is processed.
                if (readResult.IsCanceled && timeoutCancellation is not null && timeoutCancellation.IsCancellationRequested)
                {
                    // Cancel by Timeout after Pipe invoke CancelPendingRead()
                    // (this because Pipe is already in the Cancellation State)
                    _currentPacketLastOffset = _currentPacketFirstOffset;
                    // Nothing past the packet start is consumed, so the buffered bytes stay
                    // available.
                    AdvanceReader(readResult.Buffer, _currentPacketFirstOffset, examineAll: false);
                    LastFailure = DeserializerError.Timeout;
                    return null;
                }

                var buffer = readResult.Buffer;

                // The packet is at least as long as the lower limit.
                if (buffer.Length < MessageStartSequence.Length)
                {
                    // The lowest packet length doesn't fit yet.

                    if (readResult.IsCompleted)
                    {
                        /* The End Stream was reached before the packet start sequence was found,
                         * so it returns a failure.
                         */
                        AdvanceReader(buffer, _bytesConsumedTotal, examineAll: false);
                        LastFailure = DeserializerError.Length;
                        return null;
                    }

                    // Packet start sequence not found, continuing listening.
                    AdvanceReader(buffer, _bytesConsumedTotal, examineAll: true);
                    continue;
                }

                var offsetSearch = 0L;
                ReadOnlySequence<byte> packetBuffer;

                if (packetOffset == 0)
                {
                    // Searching the starting sequence of the packet.
                    var sequencePosition = FindNthSequence(readResult.Buffer, MessageStartSequence);
                    if (sequencePosition is null)
                    {
                        // The start sequence has not been found.

                        // Continuing listening.
                        AdvanceReader(buffer, _bytesConsumedTotal, examineAll: true);

                        // Listening again...
                        continue;
                    }

                    // Found the packet start sequence.

                    // The packet buffer is positioned at the beginning of the start sequence
                    packetBuffer = readResult.Buffer.Slice(readResult.Buffer.Start, sequencePosition.Value);

                    // Bytes before the start sequence are skipped; a sequence found at index 3
                    // gives an offset of 3.
                    offsetSearch = packetBuffer.Length;

                    // From here the buffer begins at the start sequence, the same position later
                    // chunks expect.
                    packetBuffer = readResult.Buffer.Slice(sequencePosition.Value);
                }
                else
                {
                    // Later chunks rely on the earlier advance having stopped at the packet start.
                    packetBuffer = readResult.Buffer;
                }

                // The total number of bytes consumed after the new reading operation
                var bytesCommittedReader = _bytesConsumedTotal + offsetSearch;

                if (packetBuffer.Length >= totalExpectedLength)
                {
                    // The Packet Length has already been reached

                    // The first byte position of the packet, without counting the packet start sequence
                    _currentPacketFirstOffset = bytesCommittedReader + 1;

                    // The last byte position of the packet
                    _currentPacketLastOffset = bytesCommittedReader + totalExpectedLength;

                    // Find the final limit offset position for the packet.
                    var finalPacketPosition = packetBuffer.GetPosition(totalExpectedLength, packetBuffer.Start);

                    // Find the initial offset position for the packet.
                    var firstPacketPosition = packetBuffer.GetPosition(packetOffset, packetBuffer.Start);

                    // Slice Packet Buffer
                    var packetFragmentSlice = packetBuffer.Slice(
                        firstPacketPosition,
                        finalPacketPosition
                    );

                    // A single segment is used directly; a split slice is copied into one
                    // contiguous array.
                    ReadOnlyMemory<byte> packetMemory = packetFragmentSlice.IsSingleSegment
                        ? packetFragmentSlice.First
                        : packetFragmentSlice.ToArray();

                    if (!ParseChunk(out var unitValues, chunk, packetMemory, packetOffset))
                    {
                        // A parse failure consumes nothing beyond what was already committed.
                        AdvanceReader(readResult.Buffer, _bytesConsumedTotal, examineAll: false);
                        return null;
                    }

                    var packetFragment = new ParserStructures.PacketParser.PacketFragment(unitValues, packetMemory);

                    // Moving reader to the next position
                    AdvanceReader(readResult.Buffer, bytesCommittedReader, examineAll: false);

                    return packetFragment;
                }

                // The stream ended before the expected length arrived.
                if (readResult.IsCompleted)
                {
                    /* The End Stream was reached before the packet end,
                     * so it returns a failure.
                     */
                    _currentPacketLastOffset = _currentPacketFirstOffset;
                    AdvanceReader(readResult.Buffer, _bytesConsumedTotal, examineAll: false);
                    LastFailure = DeserializerError.Length;
                    return null;
                }

                // Continuing listening.
                AdvanceReader(buffer, _bytesConsumedTotal, examineAll: true);
            }
        }
        finally
        {
            // The registration is disposed before its source so the callback cannot run on a
            // disposed timer.
            timeoutRegistration.Dispose();
            timeoutCancellation?.Dispose();
        }
    }

    #endregion Receive and Parse
}
