using System.Threading;

namespace QuariTix.Toolbox.DataLinks.Replay
{
    /// <summary>
    /// The file side of a replay — sequential access to the recorded frames. Deliberately
    /// not IReaderWriterStream: random access and read-back would be pure overhead here,
    /// and a truncated recording ends as a clean end-of-data instead of an exception
    /// inside the reading task.
    /// </summary>
    public interface IReplaySource : IDisposable
    {
        /// <summary>Number of frames, when cheaply known (used for the progress display).</summary>
        long? FrameCount { get; }

        /// <summary>
        /// Blocks until the next frame is available.
        /// </summary>
        /// <returns>
        /// <c>false</c> on the clean end of the data (then nothing may follow);
        /// <c>true</c> with the frame in <paramref name="frame"/> otherwise. Corrupt
        /// lines are skipped transparently and counted — the caller only ever sees
        /// delivered frames and the end of the data.
        /// </returns>
        bool TryReadNext(out ReplayFrame frame);

        /// <summary>Jumps back to the first frame. Afterwards
        /// <see cref="TryReadNext(out ReplayFrame)"/> delivers the first frame again.</summary>
        void Rewind();

        /// <summary>
        /// Like <see cref="TryReadNext(out ReplayFrame)"/>, with cancellation support.
        /// </summary>
        /// <remarks>
        /// Single-shot recordings have no useful blocking operation, so overriding is
        /// optional — the default ignores the token and delegates. Live sources must
        /// override this: without the token the reading task would outlive its link.
        /// </remarks>
        public bool TryReadNext(out ReplayFrame frame, CancellationToken cancellationToken)
            => TryReadNext(out frame);
    }
}
