/*
 * Replays a file's bytes as a read-only data link, handing them out in chunks timed to the
 * configured byte rate. Each ReadBytes call first takes a pending restart, then idles while paused
 * or finished, then waits the chunk's share of time through the ReplayPacer, waits for consumers
 * and reads one chunk from the file. Position counts bytes delivered since the last rewind. At end
 * of file the replay either rewinds, when looping is on, or is marked finished and reports that
 * its data is exhausted. InitializeResources must run first, since it opens the file and rewinds.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuariTix.Toolbox.DataLinks.ConfigurationParameters;
using QuariTix.Toolbox.DataLinks.Replay;

namespace QuariTix.Toolbox.DataLinks
{
    /// <summary>
    /// Replays a captured byte stream at a fixed rate, for serial devices.
    /// </summary>
    public sealed class DataLinkFileStream : DataLink, IReplayControl
    {
        public DataLinkFileStream(string name, DataLinkConfigFileStream config) : base(name, config, DefaultBufferLength) { }

        /// <summary>
        /// Opened in InitializeResources and released in FinalizeResources; while it is null,
        /// ReadBytes throws.
        /// </summary>
        private FileStream _file;
        private readonly ReplayPacer _pacer = new ReplayPacer();
        /// <summary>
        /// Bytes delivered since the last rewind, changed through Interlocked so that Position can
        /// read it from another thread.
        /// </summary>
        private long _position;
        private volatile bool _finished;
        private volatile string _error;

        private const int ChunksPerSecond = 50;
        private const int MaxChunk = 4096;

        public override bool IsReadable => true;
        public override bool IsWritable => false;

        public DataLinkConfigFileStream FileConfig => Config as DataLinkConfigFileStream;

        public bool IsPaused => _pacer.IsPaused;
        public bool IsFinished => _finished;
        public string Error => _error;
        public long Position => Interlocked.Read(ref _position);
        public long? Length => _file?.Length;

        public double Speed
        {
            get => _pacer.Speed;
            set => _pacer.Speed = value;
        }

        public void Pause() => _pacer.Pause();
        public void Resume() => _pacer.Resume();
        public void Step() => _pacer.Step();
        public void Restart() => _pacer.Restart();

        public override string ToString() => Config?.ToString() ?? "Replay";

        protected override void InitializeResources()
        {
            if (!(Config is DataLinkConfigFileStream cfg))
            {
                throw new DataLinkConfigException("The data link configuration does not match a byte-rate replay.");
            }

            // FileShare.ReadWrite lets other handles keep the file open for writing while it is
            // replayed.
            _file = new FileStream(cfg.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Rewind();
        }

        protected override void FinalizeResources()
        {
            _file?.Dispose();
            _file = null;
        }

        /// <summary>
        /// Called on start, on a Restart and when a looping replay reaches the end; it clears the
        /// finished state and error and restarts pacing from offset 0.
        /// </summary>
        private void Rewind()
        {
            _finished = false;
            _error = null;
            _file.Seek(0, SeekOrigin.Begin);
            _pacer.ResetTiming();
            Interlocked.Exchange(ref _position, 0L);
        }

        /// <summary>A fiftieth of a second's worth, bounded not to crawl at very low rates.</summary>
        private int ChunkSize(int bufferLength)
        {
            // Example: 9600 bytes per second gives 9600 / 50 = 192 bytes; 100 gives 2; 20 gives 0,
            // raised to 1; 1,000,000 gives 20000, cut to 4096 or the buffer length if that is
            // smaller. With no matching config the rate counts as 1.
            return Math.Clamp((FileConfig?.BytesPerSecond ?? 1) / ChunksPerSecond, 1, Math.Min(MaxChunk, bufferLength));
        }

        protected override async Task<int> ReadBytes(Memory<byte> memory, CancellationToken cancellationToken)
        {
            var file = _file ?? throw new InvalidOperationException("The replay is not started.");

            // A Restart asks for the beginning again.
            if (_pacer.TakeRestart())
            {
                try
                {
                    // A failed seek stops the replay and keeps its message in Error.
                    Rewind();
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    _error = e.Message;
                    _finished = true;
                    return 0;
                }
            }

            // Paused (or finished): idle without reading.
            if (_finished || !_pacer.CanSend)
            {
                // Returns 0 without reading, so nothing is buffered ahead while paused.
                await _pacer.IdleAsync(cancellationToken).ConfigureAwait(false);
                return 0;
            }

            var chunk = ChunkSize(memory.Length);

            // How long a chunk of this size takes at the configured rate.
            var stepping = _pacer.IsStepping;
            // Example: a 192-byte chunk at 9600 bytes per second waits 0.02 s. Math.Max keeps the
            // divisor at least 1.
            var wait = TimeSpan.FromSeconds((double)chunk / Math.Max(1, FileConfig?.BytesPerSecond ?? 1));
            // In step mode the wait is skipped so one chunk goes out at once; when WaitAsync
            // returns false, nothing is read.
            if (!stepping && !await _pacer.WaitAsync(wait, cancellationToken).ConfigureAwait(false))
            {
                return 0;
            }

            // The file is read only after this wait, so its position does not run ahead of the
            // consumers.
            await WaitForConsumersAsync(cancellationToken).ConfigureAwait(false);

            int read;
            try
            {
                // Reads at most one chunk; the file may return fewer bytes.
                read = await file.ReadAsync(memory.Slice(0, chunk), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    // Looping needs a non-empty file, so an empty one does not rewind on every
                    // call.
                    if (FileConfig?.Loop == true && file.Length > 0)
                    {
                        Rewind();
                        return 0;
                    }
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                _error = e.Message;
                _finished = true;
                OnDataExhausted();
                return 0;
            }

            // End of file without looping ends the replay.
            if (read == 0)
            {
                _finished = true;
                OnDataExhausted();
                return 0;
            }

            // Position grows by the bytes actually read; Sent tells the pacer one chunk went out
            // and whether it was a single step.
            Interlocked.Add(ref _position, read);
            _pacer.Sent(stepping);
            return read;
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
