using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using QuariTix.Toolbox.DataLinks.ConfigurationParameters;
using QuariTix.Toolbox.DataLinks.Replay;

namespace QuariTix.Toolbox.DataLinks
{
    /// <summary>
    /// Replays captured datagrams from a log as a data link.
    /// </summary>
    public sealed class DataLinkFile : DataLink, IDatagramDataLink, IReplayControl
    {
        /// <summary>
        /// Each replayed frame goes out whole, as its own array, to every reader opened with
        /// OpenDatagramReader.
        /// </summary>
        private readonly DatagramFanout _fanout = new DatagramFanout();
        private readonly ReplayPacer _pacer = new ReplayPacer();

        private IReplaySource _source;
        /// <summary>
        /// A frame read from the source but not yet published. If the gap wait is cut short, it
        /// stays here and is sent on a later call instead of being lost.
        /// </summary>
        private ReplayFrame? _pending;
        /// <summary>
        /// Moved only by frames that carry a timestamp, so gaps are always measured from the last
        /// timed frame.
        /// </summary>
        private DateTime? _lastTimestamp;
        private long _position;
        private volatile bool _finished;
        private volatile string _error;

        /// <summary>
        /// ReadBytes always returns 0, so the base buffer carries no replay data. Frames reach
        /// readers only through the fanout.
        /// </summary>
        public DataLinkFile(string name) : base(name, null, 16) { }

        public DataLinkFile(string name, DataLinkConfigFile config) : base(name, config, 16) { }

        public const double MaxSpeed = double.PositiveInfinity;

        public override bool IsReadable => true;
        public override bool IsWritable => false;

        public DataLinkConfigFile FileConfig => Config as DataLinkConfigFile;

        public bool IsPaused => _pacer.IsPaused;
        public bool IsFinished => _finished;
        public string Error => _error;
        public long Position => Interlocked.Read(ref _position);
        public long? FrameCount => _source?.FrameCount;
        /// <summary>
        /// Counted in frames, not bytes, matching Position.
        /// </summary>
        public long? Length => FrameCount;

        public double Speed
        {
            get => _pacer.Speed;
            set => _pacer.Speed = value;
        }

        public void Pause() => _pacer.Pause();
        public void Resume() => _pacer.Resume();
        public void Step() => _pacer.Step();
        public void Restart() => _pacer.Restart();

        public ChannelReader<byte[]> OpenDatagramReader() => _fanout.Open();
        public void CloseDatagramReader(ChannelReader<byte[]> reader) => _fanout.Close(reader);

        // --------------------------------------------------------- identity

        public override string ToString() => Config?.ToString() ?? "Replay";

        // ----------------------------------------------------------- resources

        protected override void InitializeResources()
        {
            if (!(Config is DataLinkConfigFile cfg))
            {
                throw new DataLinkConfigException("The data link configuration does not match a replay data link.");
            }

            _source = cfg.OpenSource();
            ResetReplayState();
        }

        protected override void FinalizeResources()
        {
            _source?.Dispose();
            _source = null;
        }

        private void ResetReplayState()
        {
            _pending = null;
            _lastTimestamp = null;
            _finished = false;
            _error = null;
            _pacer.ResetTiming();
            Interlocked.Exchange(ref _position, 0L);
        }

        /// <summary>
        /// Records the message, stops the replay and drops any half-sent frame, so a later Resume
        /// does not publish stale data.
        /// </summary>
        private void Fail(Exception e)
        {
            _error = e.Message;
            _finished = true;
            _pending = null;
            OnDataExhausted();
        }

        // ------------------------------------------------------------- ingress

        protected override async Task<int> ReadBytes(Memory<byte> memory, CancellationToken cancellationToken)
        {
            var source = _source;
            if (source == null) throw new InvalidOperationException("The replay is not started.");

            try
            {
                // A Restart asks for the beginning again. It is taken here, on the read
                // path, because nothing else is reading the file now.
                if (_pacer.TakeRestart())
                {
                    ResetReplayState();
                    source.Rewind();
                }

                // Paused (or finished): do not read the whole file into the channel --
                // that would buffer it all and make a later seek useless.
                if (_finished || !_pacer.CanSend)
                {
                    await _pacer.IdleAsync(cancellationToken).ConfigureAwait(false);
                    return 0;
                }

                if (!_pending.HasValue)
                {
                    if (!source.TryReadNext(out var frame, cancellationToken))
                    {
                        // Position counts frames sent since the last reset. Requiring it to be
                        // above zero stops an empty log from rewinding forever.
                        if (FileConfig?.Loop == true && Position > 0)
                        {
                            source.Rewind();
                            ResetReplayState();
                            // Returns at once so the next call starts pacing from the first frame.
                            return 0;
                        }
                        _finished = true;
                        OnDataExhausted();
                        return 0;
                    }

                    _pending = frame;
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Fail(e);
                return 0;
            }

            // Past the catch, _pending always holds a frame: it was either carried over or just
            // read.
            var pending = _pending.Value;
            var stepping = _pacer.IsStepping;

            // A step publishes one frame with no gap wait. When the wait returns false, the frame
            // stays pending.
            if (!stepping && !await _pacer.WaitAsync(GapBefore(pending), cancellationToken).ConfigureAwait(false))
            {
                return 0;
            }

            // Back-pressure: wait until every reader has room before publishing, so a slow reader paces the replay.
            await _fanout.WaitForRoomAsync(cancellationToken).ConfigureAwait(false);
            _fanout.Publish(pending.Data);

            _pending = null;
            // A frame without a timestamp leaves the reference time alone, so the next timed
            // frame's gap spans back to the last timed one.
            if (pending.Timestamp.HasValue) _lastTimestamp = pending.Timestamp;
            Interlocked.Increment(ref _position);

            _pacer.Sent(stepping);

            // Always 0, because the data has already gone to datagram readers.
            return 0;
        }

        /// <summary>
        /// How long to wait before this frame. A record without a captured time is
        /// spaced by the configured rate, so such a file still replays at a
        /// reasonable pace. A stale timestamp waits not at all.
        /// </summary>
        private TimeSpan GapBefore(ReplayFrame frame)
        {
            if (frame.Timestamp is { } ts)
            {
                // The first timed frame has no reference, so ts > ts is false and the gap is zero;
                // .Value is never read while the reference is null. Example: last 10.000 s, this
                // 10.250 s gives 250 ms. An earlier or equal time gives zero.
                return ts > (_lastTimestamp ?? ts) ? ts - _lastTimestamp.Value : TimeSpan.Zero;
            }

            // Example: with no config, 100 per second gives 10 ms; a rate of 20 gives 50 ms.
            return TimeSpan.FromSeconds(1.0 / (FileConfig?.PacketsPerSecond ?? 100.0));
        }

        protected override Task WriteBytes(ReadOnlyMemory<byte> memory, CancellationToken cancellationToken)
        {
            // A replay has nothing to send to.
            return Task.CompletedTask;
        }

        protected override void TestConnection()
        {
        }

        public override float GetSymbolRate() => -1;
    }
}
