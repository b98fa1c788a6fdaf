using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipelines;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.DataPacket;
using QuariTix.Toolbox.DataPacket.PacketDefinition;
using static QuariTix.Toolbox.DataPacket.PayloadFormat;
using QuariTix.Toolbox.Extensions;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using QuariTix.Toolbox.ParserStructures;
using QuariTix.Toolbox.ParserStructures.PacketParser;
using static QuariTix.Toolbox.ParserStructures.PacketParser.PacketParserChunk;

namespace QuariTix.Toolbox.Messenger.PacketManager
{
    public class PacketParser
    {
        private int count = 0;

        public PacketParserRecipe Recipe { get; }

        private readonly Pipe _pipe;

        private Task _parserTask;

        private CancellationTokenSource _parserCancelSource;

        private readonly Func<Packet, Task> _packethandler;

        public DataLink DataLink { get; }
        public PayloadParser PayloadParser { get; }
        public ProtocolConfig ProtocolConfig { get; }

        public bool IsRunning { get { return _parserTask.IsCompleted == false; } }

        private readonly Stopwatch _stopwatchParser = new Stopwatch();

        private Dictionary<string, RawDataQueue> registered_raw_data_queues = new Dictionary<string, RawDataQueue>();

        /// <summary>
        /// Cumulative diagnostics for malformed bytes this parser has dropped while
        /// resynchronising. Counts per failure category plus the resync-waste figures.
        /// </summary>
        public DeserializerStats Stats { get; } = new DeserializerStats();

        /// <summary>
        /// This constructor leaves PayloadParser and ProtocolConfig null, and the raw-data tap
        /// methods read both.
        /// </summary>
        public PacketParser(PacketParserRecipe recipe, DataLink dataLink, Func<Packet, Task> packethandler)
        {
            Recipe = recipe;
            DataLink = dataLink;
            _parserCancelSource = new CancellationTokenSource();
            // The task is created unstarted so that constructing the parser reads nothing; Start
            // runs it.
            _parserTask = new Task<Task>(ParserTask, _parserCancelSource.Token, TaskCreationOptions.LongRunning);
            _packethandler = packethandler;
        }

        public PacketParser(PacketFormat packetFormat, ProtocolConfig protocolConfig, PayloadParser payloadParser, DataLink dataLink, Func<Packet, Task> packethandler) :
            this(new PacketParserRecipe(packetFormat), protocolConfig, payloadParser, dataLink, packethandler)
        {
        }

        public PacketParser(PacketParserRecipe packetRecipe, ProtocolConfig protocolConfig, PayloadParser payloadParser, DataLink dataLink, Func<Packet, Task> packethandler) :
            this(packetRecipe, dataLink, packethandler)
        {
            PayloadParser = payloadParser;
            ProtocolConfig = protocolConfig;
        }

        public void Start()
        {
            // A Task runs only once and a cancelled token stays cancelled, so a restart after Stop
            // needs a fresh source and task. Calling Start again with no Stop in between reaches
            // Task.Start on a task already started, which throws.
            if (_parserCancelSource.IsCancellationRequested)
            {
                _parserCancelSource.Dispose();
                _parserCancelSource = new CancellationTokenSource();
                _parserTask = new Task<Task>(ParserTask, _parserCancelSource.Token, TaskCreationOptions.LongRunning);
            }
            // A datagram link drops what it publishes while no reader is open, so the reader is
            // opened here, before the caller starts the link, not later on the parser's thread.
            _datagramReader = (DataLink as IDatagramDataLink)?.OpenDatagramReader();
            _parserTask.Start();
            // The started task only launches the async loop; from here on _parserTask is the loop
            // itself, so IsRunning stays true while it parses and a fault stays in the task.
            _parserTask = ((Task<Task>)_parserTask).Unwrap();
        }

        public void Stop()
        {
            // This only requests cancellation; it does not wait for the loop to end.
            _parserCancelSource?.Cancel();
        }

        private async Task ParserTask()
        {
            // Taken before the first await, so after a Stop and a new Start this loop still sees
            // its own cancelled token, not the new source.
            var cancel = _parserCancelSource.Token;
            // Datagram encapsulations (fixed, one message per datagram — e.g. NTP) take
            // the datagram path: the link's own inbound reader is consumed directly, with
            // no Pipe, no synchronisation search and no framing-sequence search. The other
            // half of the dual path is the Pipe-fed loop below, which serves every
            // stream link and the variable-length datagrams.
            if (DataLink is IDatagramDataLink datagramLink)
            {
                await DatagramParserTask(datagramLink);
                return;
            }

            // The session's state machine drives the whole cycle: register the region,
            // decode it field by field (pulling exactly the bytes each one needs), assemble
            // — validators and all — then commit or abort. Promoted out of the method
            // so the RX, TX and replay paths all drive one mechanism.
            using var session = PacketParserSessionFactory.CreateSession(Recipe, DataLink);

            while (true)
            {
                var fragments = new List<PacketFragment>();

                // Decode the region field by field — pulling exactly the bytes each field
                // needs — so a variable group's count can be read and the run it governs
                // pulled before the run is decoded.
                bool IsFragmentsOk = true;
                // A null fragment is the session's signal that no complete region is available at
                // the current position. The fragments gathered so far are then discarded.
                await foreach (var fragment in session.GetPacketFragments(cancel))
                {
                    if (fragment == null)
                    {
                        IsFragmentsOk = false;
                        break;
                    }
                    fragments.Add(fragment);
                }

                if (!IsFragmentsOk)
                {
                    // Synchronisation search: no complete region at the parse
                    // position can be found — discard exactly one byte and continue from the
                    // new position. Each discard is bounded by transport ingest; memory stays
                    // constant. Below the attached transport model this
                    // shifts by one byte at a time, so an UART framing error — which desyncs
                    // the link by less than a character — self-heals with no reconnect.
                    // Cancellation is transport termination, not corruption: a
                    // shutdown ends the loop without discarding.
                    if (cancel.IsCancellationRequested)
                        break;
                    // Cancellation was checked first so that a shutdown is not counted as rejected
                    // bytes.
                    Stats.CountRejected(session.LastFailure);
                    session.AdvancePipeReaderOne();
                    continue;
                }

                if (count == 0)
                {
                    _stopwatchParser.Start();
                }
                // The fragments have been read but not yet consumed, so a rejection here can still
                // advance by one byte instead of losing the whole region.
                var packet = GetPacket(fragments, out var parseFailure, tapInvalid: true);
                if (packet == null)
                {
                    // A validator (sync or structural checksum) rejected the region — drop one
                    // byte and re-scan. Bounded by transport ingest; memory stays constant.
                    Stats.CountRejected(parseFailure);
                    session.AdvancePipeReaderOne();
                    continue;
                }

                // Commit — only now are the framing bytes consumed. (Tapping the accepted
                // frame to the raw-data queue occurs in the handler.)
                session.AdvancePipeReaderFull();
                // The handler is awaited before the next region is read, so a slow handler holds
                // back parsing.
                await _packethandler(packet);

                if (count == 10000)
                {
                    _stopwatchParser.Stop();
                }

                // GetPacketFragments also observes cancellation through the token; this check ends
                // the loop after a delivered packet.
                if (cancel.IsCancellationRequested)
                {
                    break;
                }
            } // while
        }

        /// <summary>
        /// The datagram receive path: each transport datagram carries exactly one
        /// complete message, so the bytes are handed to the <b>existing</b> deserializer —
        /// <see cref="TryParseFrame(byte[], out Packet, out DeserializerError)"/> — directly. No Pipe feeds it, and neither the
        /// synchronisation search nor the framing-sequence search runs; an undecodable
        /// datagram is dropped whole and its rejection counted — there is no stream to
        /// resynchronise on. Repeat datagrams produce identical
        /// packet streams.
        /// </summary>
        private async Task DatagramParserTask(IDatagramDataLink link)
        {
            var cancel = _parserCancelSource.Token;
            // Acquired through the DataLink contract, not the concrete type, in Start.
            var reader = _datagramReader!;
            // one frame-scoped session for the loop — same byte-identical decode output
            using var session = PacketParserSessionFactory.CreateSession(Recipe);
            try
            {
                await foreach (var datagram in reader.ReadAllAsync(cancel))
                {
                    // The filter lets cancellation raised inside the handler reach the outer catch
                    // and end the loop. Any other exception costs only this datagram.
                    try
                    {
                        if (TryParseFrame(session, datagram, out var packet, out var reason))
                            await _packethandler(packet);
                        else
                            Stats.CountRejected(reason);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Defence in depth: a datagram another transport user pointed
                        // here, or an engine edge case, can defeat the bounds planted in
                        // the parsers — never let one datagram kill the receive loop.
                        Stats.CountRejected(DeserializerError.Invalid);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // normal shutdown path
            }
            finally
            {
                // This runs on every exit, including cancellation and faults from the reader
                // itself, so the reader is always handed back to the link.
                link.CloseDatagramReader(reader);
            }
        }

        /// <summary>
        /// Decodes one received datagram — a complete frame — into a packet. Returns <c>false</c>
        /// (with a typed <paramref name="reason"/>) when the frame is structurally invalid.
        /// Public so a consumer's own link layer
        /// (e.g. a UDP <c>IDataLink</c>) can hand each datagram to the parser.
        /// <para>This entry takes no session, so the region state machine reaches its
        /// documented decode seam through a frame session created on first use and reused
        /// afterwards. The IDatagramDataLink loop above drives a per-task session through
        /// the private overload below instead.</para>
        /// </summary>
        public bool TryParseFrame(byte[] frame, out Packet packet, out DeserializerError reason)
        {
            // One lazily created session serves every call of this overload, and TryParseAt resets
            // it at the start of each call.
            return TryParseAt(_frameSession ??= PacketParserSessionFactory.CreateSession(Recipe),
                               frame, 0, frame.Length, exact: true, out packet, out _, out reason);
        }

        /// <summary>
        /// The per-datagram decode against a loop-scoped session: the datagram
        /// receive path reuses one session for the whole loop instead of allocating one
        /// per datagram. TryParseAt resets it before use, so sharing it across sequential
        /// datagrams is safe — the single-threaded receive loop is the only caller.
        /// </summary>
        private bool TryParseFrame(PacketParserSession session, byte[] frame, out Packet packet, out DeserializerError reason)
        {
            // The datagram loop taps invalid frames; the public overload above leaves tapInvalid
            // at its default of false.
            return TryParseAt(session, frame, 0, frame.Length, exact: true, out packet, out _, out reason,
                              tapInvalid: true);
        }

        /// <summary>
        /// Shared, buffer-position-based decode of one framed region: resets the session, then
        /// walks the recipe — reading any count header, pulling exactly what each field needs
        /// from <paramref name="data"/>, and dispatching the run any count governs — and
        /// finally enforces the whole-frame invariants through <see cref="GetPacket(List{PacketFragment}, out DeserializerError, bool)"/>
        /// (which evaluates every validator). Because it never
        /// copies a frame out of a buffer, the per-datagram receive path passes the
        /// transport's own datagram bytes here at <paramref name="start"/> 0, while the
        /// pipe-fed packet parser passes a slice of the pipe buffer mid-stream; both share this
        /// one engine, so a given byte sequence decodes identically regardless of source.
        /// <para><paramref name="exact"/> — the receive path: the region must consume the whole
        /// datagram (<c>available</c>) or it is rejected, so a too-short and a too-long
        /// datagram are dropped whole — there is no stream to resynchronise on, and a length
        /// mismatch always means two messages fused or a junk datagram.</para>
        /// <para><paramref name="consumed"/> receives the bytes the accepted region used, so a
        /// caller can measure a trial before committing the pipe. <paramref name="tapInvalid"/>
        /// is <c>false</c> for the tail-aware pipe scan, where a trial-rejected candidate is
        /// the expected, non-malicious case and tapping it would flood the malicious-activity
        /// tap.</para>
        /// </summary>
        private bool TryParseAt(PacketParserSession session, byte[] data, int start, int available, bool exact,
                                out Packet packet, out int consumed, out DeserializerError reason,
                                bool tapInvalid = false)
        {
            packet = null;
            consumed = 0;
            // Reset first so that counts or state from a previous frame on a reused session cannot
            // affect this one.
            session.ResetForFrame();
            var fragments = new List<PacketFragment>();
            int position = 0;
            try
            {
                foreach (var chunk in Recipe)
                {
                    int length = session.Calculate(chunk.Length);
                    // Written as length > available - position rather than position + length >
                    // available, so a huge length cannot overflow the sum. Every accepted field
                    // keeps position within available, so the subtraction never goes negative.
                    // Example: available 20, position 16, length 8 gives 8 > 4, which is a framing
                    // error before any slice is taken.
                    if (length < 0 || length > available - position)
                    {
                        reason = DeserializerError.Length;
                        return false;
                    }
                    var raw = new ReadOnlyMemory<byte>(data.GetSlice(start + position, length));
                    if (!session.ParseChunk(out var fragmentValue, chunk, raw, position,
                                            exact ? available : (int?)null))
                    {
                        reason = session.LastFailure;
                        return false;
                    }
                    fragments.Add(new PacketFragment(fragmentValue, raw));
                    position += length;
                }
            }
            catch (Exception ex) when (
                ex is ArgumentException or InvalidCastException or FormatException or OverflowException
                  or InvalidOperationException or IndexOutOfRangeException or NullReferenceException)
            {
                // A malformed or junk region must never escape and kill a receive loop —
                // untrusted datagrams arrive on the datagram paths and
                // foreign datagrams on fixed ports. (Short regions surface as an
                // OverflowException from any length arithmetic a hostile size source
                // defeats, or an InvalidOperationException from the readers' empty-slice
                // peeks.)
                reason = DeserializerError.Length;
                return false;
            }
            // The length check above catches regions that are too short; this one catches regions
            // that are too long. Example: a recipe totalling 12 bytes against a 14-byte datagram
            // leaves position at 12, not 14, so the datagram is rejected whole.
            if (exact && position != available)
            {
                reason = DeserializerError.Length;
                return false;
            }
            packet = GetPacket(fragments, out reason, tapInvalid);
            // consumed is set even when a validator rejects the packet, but callers only read it
            // when the result is true.
            consumed = position;
            return packet != null;
        }

        /// <summary>
        /// Tail-aware scan of a captured buffer: walks the framing
        /// sequences in <paramref name="data"/>, and for each candidate trials the
        /// region decode with the <b>same</b> session engine core and acceptance gates the
        /// live receive path uses (<see cref="TryParseAt"/> → <see cref="GetPacket(List{PacketFragment}, out DeserializerError, bool)"/>).
        /// A candidate is adopted once trial-accepted; for start/end framed recipes the
        /// end sequence is required too (<paramref name="data"/> is a complete
        /// set of bytes — missing or malformed end framing rejects the candidate).
        /// Scanning resumes after an adopted region and one byte past a rejected
        /// candidate; unconsumed tail bytes are left out. Returns
        /// <c>(offset, length)</c> spans relative to <paramref name="data"/>.
        /// </summary>
        public List<(long offset, int length)> ScanFrames(byte[] data,
            System.Threading.CancellationToken cancellationToken = default)
        {
            var frames = new List<(long offset, int length)>();

            using var probe = PacketParserSessionFactory.CreateSession(Recipe);
            // Only a start/end session requires a closing sequence. Otherwise regions are
            // delimited by size or count and are trialled against whatever bytes follow.
            bool hasEndSequence = probe is PacketParserSessionStartEnd;
            PacketParserSessionFactory.TryGetFramingSequences(Recipe, out var start, out var end);
            // One engine-stage tentative slice is MaxPacketLength bytes (Recipe)
            int window = Math.Max(1, Recipe.MaxPacketLength);

            int position = 0;
            while (position < data.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // With a start sequence, the scan jumps straight to its next occurrence and stops
                // when there is none, because no later byte can begin a region. Without one, every
                // byte position is a candidate.
                if (start.Length > 0)
                {
                    int located = data.AsSpan(position).IndexOf(start);
                    if (located < 0)
                        break;
                    position += located;
                }

                int span = 0;
                if (hasEndSequence && end.Length > 0)
                {
                    // the next occurrence of the end sequence that closes a trial-accepted region
                    int probeAt = position + start.Length;
                    int tried = 0;
                    // At most 64 end-sequence occurrences are trialled per candidate. This bounds
                    // the decode work that a buffer dense with end sequences can cause at one
                    // position.
                    while (probeAt < data.Length && tried++ < 64)
                    {
                        int located = data.AsSpan(probeAt).IndexOf(end);
                        if (located < 0)
                            break;
                        // The candidate runs from position through the end of this end-sequence
                        // occurrence. Example: position 10, a 2-byte start, probeAt 12, and a
                        // 2-byte end found 5 bytes later give 12 + 5 + 2 - 10 = 9 bytes, covering
                        // offsets 10 to 18.
                        int candidateLength = probeAt + located + end.Length - position;
                        // Later end occurrences only make the candidate longer, so once one
                        // exceeds the window none of the rest can fit.
                        if (candidateLength > window)
                            break;
                        if (TryParseAt(probe, data, position, candidateLength, exact: true,
                                       out _, out _, out _))
                        {
                            span = candidateLength;
                            break;
                        }
                        // Moving one byte past this occurrence lets an end sequence that appears
                        // inside the payload be skipped in favour of the next one.
                        probeAt = probeAt + located + 1;
                    }
                }
                else
                {
                    // size- or count-delimited: trial what is there; a short read (incomplete
                    // region) consumes nothing and simply fails
                    int available = Math.Min(window, data.Length - position);
                    if (TryParseAt(probe, data, position, available, exact: false,
                                   out _, out int consumed, out _) && consumed > 0)
                    {
                        span = consumed;
                    }
                }

                if (span > 0)
                {
                    frames.Add((position, span));
                    // Resuming after the adopted region means overlapping candidates inside it are
                    // never reported.
                    position += span;
                }
                else
                {
                    // Stepping one byte past a rejected candidate is required. With a start
                    // sequence, IndexOf at the same position would find it again at offset 0, and
                    // the loop would never advance.
                    position++;
                }
            }
            return frames;
        }

        /// <summary>
        /// Assembles and validates a packet from already-read fragments (the
        /// data pull, validation and error discard now run in the state machine; this is the
        /// region's whole-frame invariant check, separated from per-frame state so it can
        /// run at additional points of a frame's lifecycle). A failing validator taps the
        /// frame, named after the validator, to the main raw-data queue when requested.
        /// </summary>
        private Packet GetPacket(List<PacketFragment> fragments) => GetPacket(fragments, out _, tapInvalid: true);

        private Packet GetPacket(List<PacketFragment> fragments, out DeserializerError reason, bool tapInvalid = true)
        {
            reason = DeserializerError.None;
            // Each decoded value is paired with the index of the fragment it came from.
            var packet = new Packet(
                 fragments.SelectMany((fragment, index) => fragment.GetValues().Select(unit => (value: unit, fragmentIndex: index))),
                 fragments.Select(fragment => fragment.Bytes));

            // Validators run in recipe order, and the first failure decides the reason; later
            // validators are not evaluated. A frame failing both a checksum and a sync check
            // reports whichever is listed first.
            foreach (var validator in Recipe._PacketValidators)
            {
                switch (validator)
                {
                    case PacketValidatorChecksum checksumValidator:
                        var range = packet.GetRawInRange(checksumValidator.Start, checksumValidator.End);
                        // The checksum field is looked up by the validator's own name, so the
                        // recipe field holding the checksum has to carry that name.
                        var checksum = packet.GetRawDataWithName(validator.Name);

                        if (!checksumValidator.ValidateChecksum(range, checksum))
                        {
                            // parse level, misrouted: the rejection is an element of the
                            // classification — real malformed frames tap uniformly
                            if (tapInvalid)
                                pushInvalidFrame(packet, checksumValidator.Name, DeserializerError.Checksum);
                            reason = DeserializerError.Checksum;
                            return null;
                        }
                        break;
                    case PacketValidatorSync syncValidator:
                        // validator registry lookup
                        if (!syncValidator.ValidateSync(packet[validator.Name])) // value null if MissingFields is true
                        {
                            if (tapInvalid)
                                pushInvalidFrame(packet, syncValidator.Name, DeserializerError.Sync);
                            reason = DeserializerError.Sync;
                            return null;
                        }
                        break;
                    // Unknown validator types are not tapped as invalid frames, since the bytes
                    // were not shown to be bad.
                    default:
                        // Engine defect, not bad bytes: an unknown validator class must not
                        // masquerade as a SyncError in the diagnostics.
                        reason = DeserializerError.Invalid;
                        return null;
                }
            }

            return packet;
        }

        /// <summary>
        /// Deserialize a frame directly without start sequence
        /// </summary>
        /// <exception cref="PacketDefinitionValidatorException"></exception>
        public Packet ParseDirect(byte[] rawData)
        {
            using var session = PacketParserSessionFactory.CreateSession(Recipe);
            var fragments = new List<PacketFragment>();

            // The whole buffer is the region; groups draw their counts from the same
            // buffer through a per-field pull (ParseChunk bounds the read at rawData.Length).
            int position = 0;
            foreach (var chunk in Recipe)
            {
                int length = session.Calculate(chunk.Length);
                var raw = new ReadOnlyMemory<byte>(rawData.GetSlice(position, length));
                // A failed chunk throws here, but a failed validator makes this method return null
                // rather than throw. This path taps invalid frames when tapping is enabled.
                if (!session.ParseChunk(out var fragmentValue, chunk, raw, position, rawData.Length))
                    throw new PacketDefinitionValidatorException("Packet parsing failed, Possibly Sync value mismatch");
                fragments.Add(new PacketFragment(fragmentValue, raw));
                position += length;
            }

            return GetPacket(fragments);
        }

        /// <summary>
        /// Pushes packets to raw data queue for further processing
        /// </summary>
        private void pushRawDataToExpectedQueues(Packet packetToSave)
        {
            var messageTag = packetToSave.GetFieldValue(ProtocolConfig.MessageIdentifier);
            MessageTag element = PayloadParser.GetMessageTag(messageTag);
            // Frames whose identifier matches no message tag are not queued.
            if (element == null)
            {
                return;
            }
            string commandname = element.Name;
            if (registered_raw_data_queues.Keys.Contains(commandname))
            {
                registered_raw_data_queues[commandname].Enqueue(commandname, DateTime.Now, CommandTypeEnum.Response, packetToSave.GetRaw());
            }
        }

        /// <summary>
        /// Pushes packets to the diagnostics raw-data taps: the expected-message queues and the
        /// main tap if registered.
        /// </summary>
        public void PushRawTaps(Packet packetToSave)
        {
            // The main queue receives every named frame. The expected-message queues receive only
            // frames whose command name they were registered under.
            if (mainRawDataQueue != null)
            {
                pushRawDataToMainQueue(packetToSave);
            }
            if (registered_raw_data_queues.Count > 0)
            {
                pushRawDataToExpectedQueues(packetToSave);
            }
        }

        /// <summary>
        /// Detect and Send the malformed frames captured to the Core, for malicious traffic analysis.
        /// Taps frames whose validation fails, BEFORE they are discarded in the process, as
        /// events on the main raw queue.
        /// </summary>
        public bool TapInvalidFrames { get; set; }

        private void pushInvalidFrame(Packet packetToSave, string validatorName, DeserializerError reason)
        {
            // Tapping needs both the flag and a main queue; if either is missing, the tap is
            // dropped silently.
            if (!TapInvalidFrames || mainRawDataQueue == null)
            {
                return;
            }
            // "?" stays as the name when the identifier cannot be read or matches no message tag.
            string frameName = "?";
            try
            {
                // The engine never hard-codes message identifiers (validator registry),
                // so the tap works for protocols addressing their messages by numeric id too.
                var messageTag = packetToSave.GetFieldValue(ProtocolConfig.MessageIdentifier);
                MessageTag element = PayloadParser.GetMessageTag(messageTag);
                if (element != null)
                {
                    frameName = element.Name;
                }
            }
            catch
            {
                // SyncError frames may not carry a readable id; tap them unnamed.
            }

            mainRawDataQueue.Enqueue(frameName, DateTime.Now, CommandTypeEnum.Response, packetToSave.GetRaw(),
                                     validatorName, reason);
        }

        /// <summary>
        /// For SniffProtect in client application: taps frames whose message-identifier
        /// matched no known spec — a foreign or corrupted message cannot be
        /// named, but still elements of classification and tapped uniformly.
        /// </summary>
        public void PushForeignFrame(Packet packet)
        {
            if (TapInvalidFrames)
            {
                // No validator failed for a foreign frame, so no validator name is passed.
                pushInvalidFrame(packet, null, DeserializerError.Unknown);
            }
        }

        /// <summary>
        /// Pushes the Packet to the Main Data Queue irrespective of Command.
        /// </summary>
        private void pushRawDataToMainQueue(Packet packetToSave)
        {
            var messageTag = packetToSave.GetFieldValue(ProtocolConfig.MessageIdentifier);
            MessageTag element = PayloadParser.GetMessageTag(messageTag);
            if (element == null)
            {
                return;
            }
            string commandname = element.Name;
            if (mainRawDataQueue != null)
            {
                mainRawDataQueue.Enqueue(commandname, DateTime.Now, CommandTypeEnum.Response, packetToSave.GetRaw());
            }

        }

        public bool registerRawDataQueue(string commandName, RawDataQueue rawQueue)
        {
            // There is one queue per command name. A duplicate registration returns false and
            // keeps the existing queue.
            if (registered_raw_data_queues.Keys.Contains(commandName))
            {
                return false;
            }
            registered_raw_data_queues.Add(commandName, rawQueue);
            return true;
        }

        public bool unRegisterRawDataQueue(string commandName)
        {
            if (registered_raw_data_queues.Keys.Contains(commandName))
            {
                registered_raw_data_queues.Remove(commandName);
                return true;
            }
            return false;
        }

        public bool RegisterMainRawDataQueue(RawDataQueue rawQueue)
        {
            // The first registration wins; a different queue can only be set after
            // UnRegisterMainRawDataQueue.
            if (mainRawDataQueue == null)
            {
                mainRawDataQueue = rawQueue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the main raw-data tap queue and stops the malformed-frame tap.
        /// Used by consumers whose diagnostics are gated per session, eg per SnifferSession.
        /// </summary>
        public bool UnRegisterMainRawDataQueue()
        {
            if (mainRawDataQueue != null)
            {
                mainRawDataQueue = null;
                // Clearing the flag means that registering a new main queue does not resume
                // invalid-frame tapping until TapInvalidFrames is set again.
                TapInvalidFrames = false;
                return true;
            }

            return false;
        }

        public RawDataQueue GetMainRawDataQueue()
        {
            return mainRawDataQueue;
        }

        private RawDataQueue mainRawDataQueue;
        private PacketParserSession _frameSession;  // session reused by the public TryParseFrame
        private System.Threading.Channels.ChannelReader<byte[]>? _datagramReader;
    }
}
