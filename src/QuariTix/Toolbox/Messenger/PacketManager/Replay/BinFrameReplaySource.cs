using System.IO;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.DataLinks.Replay;
using System.Threading;
using System.Threading.Tasks;
using QuariTix.Toolbox.ParserStructures;

namespace QuariTix.Toolbox.Messenger.PacketManager.Replay
{
    /// <summary>
    /// Replays a <c>.bin</c> capture of a configured protocol as complete frames, re-cut with the
    /// protocol's own parser <see cref="PacketParserRecipe">recipe</see> offline (nothing is sent
    /// to a link). Each chunk the recipe completes is one frame, already in its native stream
    /// encoding, so the replay step writes it verbatim with <c>TestWritePrepared</c>; the result
    /// is byte-identical to the capture.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is the protocol-agnostic counterpart of the telemetry-specific
    /// <see cref="Telemetry.Replay.TelemetryReplay"/>: a device capture is a raw byte stream with
    /// no reliable per-packet timestamps, so frames are paced at an assumed packets per second
    /// instead (unlike <see cref="RecordedFrameReplaySource"/>, which keeps the recorded times).
    /// </para>
    /// <para>
    /// <b>Scanning is eager, parsing is lazy.</b> The capture is decoded by a real
    /// <see cref="PacketParser"/> over one in-memory buffer on the first step, but only as
    /// <i>(offset, length)</i> boundaries, exactly like the telemetry entity index
    /// (<c>LordarelPacketSource</c>): the reader file positions are recorded, the bytes are
    /// discarded, and each <see cref="TryReadNext(out ReplayFrame)"/> seeks back and parses one frame. Holding a
    /// parsed frame per recorded packet instead would result in an out-of-memory error.
    /// </para>
    /// <para>
    /// The capture must fit in memory for the scan: larger files are refused up front with a
    /// clear error, and replaying them at bytes per second (which never scans) stays available.
    /// </para>
    /// </remarks>
    public sealed class BinFrameReplaySource : IReplaySource
    {
        /// <summary>Largest capture (bytes) the boundary scan is allowed to load in memory.</summary>
        public const long MaxScanBytes = 512L * 1024 * 1024;
        private readonly string _path;
        private readonly PacketParserRecipe _recipe;
        private FileStream? _file;
        private List<(long Offset, int Length)>? _index;
        private int _next;

        /// <param name="path">Path of the <c>.bin</c> capture.</param>
        /// <param name="recipe">The protocol's packet-parser recipe.</param>
        public BinFrameReplaySource(string path, Func<PacketParserRecipe> recipe)
        {
            _path = path;
            // The factory is called only here, so every scan uses this one recipe instance.
            _recipe = recipe();
        }

        /// <summary>Number of frames in the capture; <c>null</c> until the first step has scanned the file.</summary>
        public long? FrameCount => _index?.Count;

        /// <summary>
        /// The boundary index: file offset and byte count of every re-cut frame, in file order.
        /// The <c>.bin</c> counterpart of the tagged telemetry index
        /// (<c>LordarelPacketSource.Index</c>): materialised on the first
        /// <see cref="TryReadNext(out ReplayFrame)"/>.
        /// </summary>
        public IReadOnlyList<(long Offset, int Length)>? Index => _index;

        /// <summary>
        /// Scans the capture once (kept lazy so construction stays cheap and a large file is
        /// refused on the first actual use).
        /// </summary>
        /// <exception cref="InvalidOperationException">The capture is larger than <see cref="MaxScanBytes"/>.</exception>
        private void EnsureScanned(CancellationToken cancellationToken)
        {
            // The index doubles as the scanned flag. If the scan throws, it stays null and the
            // next step scans again.
            if (_index is not null)
                return;
            var size = new FileInfo(_path).Length;
            // The size is checked before ReadAllBytes, so an oversized capture is never allocated.
            // 512 MB is 536,870,912 bytes, and the message rounds both sizes down to whole MB.
            if (size > MaxScanBytes)
                throw new InvalidOperationException(
                    $"The capture is too large to index for a packets-per-second replay ({size / (1024 * 1024)} MB, at most {MaxScanBytes / (1024 * 1024)} MB). Replay it at bytes per second instead.");
            var bytes = File.ReadAllBytes(_path);
            // The callback does nothing and returns a completed task, so only the boundaries that
            // ScanFrames returns are kept.
            var parser = new PacketParser(_recipe, DatalinkVirtual.GetInstance(), _ => Task.CompletedTask);
            // The parse exists only to find the packet boundaries; the payloads
            // are not kept (re-read lazily per step, see class docs)
            _index = parser.ScanFrames(bytes, cancellationToken);
            // The file is opened once, after a successful scan, and held for all later seeks.
            // FileShare.ReadWrite lets another process keep the capture open for writing.
            _file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <inheritdoc />
        public bool TryReadNext(out ReplayFrame frame) => TryReadNext(out frame, CancellationToken.None);

        /// <inheritdoc />
        public bool TryReadNext(out ReplayFrame frame, CancellationToken cancellationToken)
        {
            EnsureScanned(cancellationToken);
            // An empty capture returns false on the first step. Once past the end, every call
            // returns false until Rewind.
            if (_next >= _index!.Count)
            {
                frame = default;
                return false;
            }
            var (offset, length) = _index[_next++];
            // Each frame gets a fresh buffer, so a returned payload is not overwritten by the next
            // step.
            var payload = new byte[length];
            // The offsets come from the scan. If the file has shrunk since then, ReadExactly
            // throws EndOfStreamException.
            _file!.Seek(offset, SeekOrigin.Begin);
            _file.ReadExactly(payload);
            // The device clock is not on the host: pace by packets per second
            frame = new ReplayFrame(payload, null);
            return true;
        }

        /// <inheritdoc />
        public void Rewind() => _next = 0;

        /// <inheritdoc />
        public void Dispose()
        {
            _file?.Dispose();
            // Cleared so that a second Dispose does nothing further.
            _file = null;
        }
    }
}
