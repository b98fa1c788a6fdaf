using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using QuariTix.Toolbox.BaseStructures;

namespace QuariTix.Toolbox.DataLinks
{
    /// <summary>
    /// Defines the base class for data links with the ability to monitor data activities and read and write byte streams asynchrously.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public abstract class DataLink : IDisposable
    {
        #region Public Members

        /// <summary>
        /// The default value for the buffer length used by data links.
        /// </summary>
        public static readonly int DefaultBufferLength = 4096;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DataLink"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="config">The <see cref="DataLinkConfig"/>.</param>
        /// <param name="bufferLen">The receive buffer length.</param>
        public DataLink(string name, DataLinkConfig config, int? bufferLen)
        {
            // Name is set before Configure runs, because Configure uses it in its error message.
            Name = name;

            // Null falls back to 4096. The pool may hand out a larger block than requested, and
            // BufferSize reports that larger length.
            _receiveBufferOwner = MemoryPool<byte>.Shared.Rent(bufferLen ?? DefaultBufferLength);
            _receiveBuffer = _receiveBufferOwner.Memory;

            // SyncRoot must exist before the Configure call below, which locks on it.
            SyncRoot = new object();

            // This runs before the derived constructor body. Virtual members reached from
            // Configure must not depend on derived fields, which are not yet set. No restart
            // happens here because IsStarted is still false.
            if (config != null)
            {
                // Set configuration if exist.
                Configure(config);
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs when the configuration of the datalink is changed.
        /// </summary>
        public event DataLinkConfigChangedEvent ConfigChanged;

        /// <summary>
        /// A handler can cancel the config change by setting "Cancel" = true;
        /// </summary>
        public event DataLinkConfigChangingEvent ConfigChanging;

        /// <summary>
        /// Occurs when the config change has been applied.
        /// </summary>
        public event DataLinkConfigChangeAppliedEvent ConfigChangeApplied;

        /// <summary>
        /// Occurs when this DataLink indicates that it is no longer able to process traffic.
        /// </summary>
        public event DataLinkExhaustedEvent Exhausted;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the size of the buffer used by read and write functions.
        /// </summary>
        public int BufferSize => _receiveBufferOwner.Memory.Length;

        /// <summary>
        /// Returns the amount of time (in milliseconds) that must be spent looking for new received data for the data link's
        /// buffer to be considered "filled".  A response value of -1 indicates that responding is immediate.
        /// </summary>
        public virtual int ExpectedBufferFillTimeout => -1;

        /// <summary>
        /// Returns true if the datalink is able to read data from the target; otherwise returns false.
        /// </summary>
        public abstract bool IsReadable { get; }

        /// <summary>
        /// Returns true if the datalink is able to write to the target; otherwise returns false.
        /// </summary>
        public abstract bool IsWritable { get; }

        /// <summary>
        /// Returns the name of this datalink.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the value used as a synchronization locking object.
        /// It is recommended that all "public property accessors, public methods and event handlers"
        /// enter a lock on this object at their start and then leave the lock at their end.
        /// </summary>
        protected object SyncRoot { get; private set; }

        /// <summary>
        /// Returns the configuration used by this datalink.
        /// </summary>
        public DataLinkConfig Config { get; private set; }

        /// <summary>
        /// Returns true when the datalink has been properly initialized and is ready to read and/or write data; otherwise returns false.
        /// </summary>
        public bool IsStarted 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Returns a value indicating whether this datalink must be restarted after its configuration changes while started.
        /// </summary>
        protected virtual bool RequiresRestartOnConfigChanged => true;

        /// <summary>
        /// Returns a value indicating whether any changes to this datalink configuration should be disallowed unless it is verified to be valid.
        /// </summary>
        protected virtual bool RequiresVerificationOnConfigChanging => true;

        #endregion

        #region Public Functions

        /// <summary>
        /// Registers a Pipe to receive data from this datalink.  If no outputs, or 'sinks', are registered then incoming data is simply discarded.
        /// </summary>
        /// <param name="pipeWriter">The pipe writer to write to.</param>
        /// <exception cref="System.InvalidOperationException">If the pipe has already been registered.</exception>
        public void RegisterOutput(PipeWriter pipeWriter)
        {
            // A null pipe is rejected here.
            if (pipeWriter == null)
            {
                throw new ArgumentNullException(nameof(pipeWriter));
            }

            // Registering the same writer twice throws an InvalidOperationException with no
            // message.
            if (_outputPipes.Contains(pipeWriter))
            {
                throw new InvalidOperationException();
            }

            lock (_outputPipes)
            {
                // Registration alone does not start a pump. The pump is created when the first
                // datagram arrives for this pipe.
                _outputPipes.Add(pipeWriter);
            }
        }

        /// <summary>
        /// Unregisters a Pipe such that it will no longer receive data from the DataLink.
        /// This will end the DataLink if it was the last pipe tied to the DataLink.
        /// </summary>
        /// <param name="pipeWriter">The pipe to be unregistered.</param>
        public void UnRegisterOutput(PipeWriter pipeWriter)
        {
            // A null or unregistered pipe is ignored without error.
            if (pipeWriter == null)
                return;

            bool wasLastPipe;
            lock (_outputPipes)
            {
                if (!_outputPipes.Contains(pipeWriter))
                    return;

                _outputPipes.Remove(pipeWriter);
                // The last-pipe decision is taken under the same lock as the removal, so two
                // concurrent unregistrations cannot both see a remaining pipe.
                wasLastPipe = _outputPipes.Count == 0;
            }

            // Tear down the pump for this pipe before calling Stop().
            if (_pumpChannels.TryRemove(pipeWriter, out var pumpChannel))
            {
                // Completing the channel lets PumpLoop drain what is already queued and then leave
                // ReadAllAsync. The PipeWriter itself is not completed here.
                pumpChannel.Writer.TryComplete();
            }
            _pumpTasks.TryRemove(pipeWriter, out _);

            // If we removed the last pipe, we need to stop the datalink.
            if (wasLastPipe)
                Stop();
        }

        /// <summary>
        /// Starts the datalink.  Called on receipt of the first Pipe in RegisterInputPipe.
        /// </summary>
        public void Start()
        {
            // Start, Stop and Configure all share SyncRoot, so they never interleave. A second
            // Start is a no-op.
            lock (SyncRoot)
            {
                if (IsStarted)
                {
                    return;  // datalink is already started.
                }

                // With a null Config, verification is skipped and the failure, if any, comes from
                // InitializeResources instead.
                if (Config != null)
                {
                    // for backward compatibility we must skip verification when the Config is null.

                    Config.VerifyParametersForConnection();
                }

                try
                {
                    // IUserFacingException types pass through unchanged, and everything else is
                    // wrapped. If this throws, IsStarted stays false and no reader is started.
                    InitializeResources();
                }
                catch (Exception x) when (!(x is IUserFacingException))
                {
                    // Surface transport/safety failures with the datalink API's normal wrapper
                    // while preserving typed user-facing exceptions.
                    throw new DataLinkException(
                        $"Datalink Start Failed: {x.Message}",
                        x);
                }

                // The reader starts only once the transport is ready. IsStarted is set last, so a
                // failure here leaves the link reported as stopped.
                InitializeInternals();

                IsStarted = true;
            }
        }

        /// <summary>
        /// Changes the name.
        /// </summary>
        /// <param name="newName">The new name.</param>
        public void UpdateName(string newName)
        {
            Name = newName;
        }

        /// <summary>
        /// Configures the specified instance.
        /// </summary>
        /// <param name="config">The config to be used.</param>
        /// <exception cref="System.InvalidOperationException">
        /// If the given config does not match the underlying datalink.
        /// or
        /// If the given config is invalid.
        /// </exception>
        /// <exception cref="OperationCanceledException">If the client rejected the operation.</exception>
        public void Configure(DataLinkConfig config)
        {
            lock (SyncRoot)
            {
                // Captured before Config is replaced, because a first configuration never triggers
                // a restart.
                bool firstConfiguration = Config == null;

                if (config == null)
                {
                    throw new ArgumentNullException(nameof(config));
                }

                // A config already marked valid skips re-verification. VerifyParameters sets
                // IsValid when it succeeds.
                if (!config.IsValid)
                {
                    try
                    {
                        config.VerifyParameters();
                    }
                    catch (DataLinkConfigException x)
                    {
                        throw new InvalidOperationException(
                            $"Given {nameof(DataLinkConfig)}, Named \"{Name}\" instance cannot be verified.",
                            x);
                    }
                }

                if (RequiresVerificationOnConfigChanging)
                {
                    // The handlers run before anything changes, so cancelling leaves the old
                    // Config and the running state untouched. The OperationCanceledException
                    // carries an empty message.
                    DataLinkConfigChangingEventArgs changeEventArgs = new();
                    ConfigChanging?.Invoke(this, changeEventArgs);
                    if (changeEventArgs.Cancel)
                    {
                        throw new OperationCanceledException("");
                    }
                }

                // A restart happens only when a previous Config exists, the link is running, and
                // the subclass asks for it.
                bool restartNeeded = !firstConfiguration &&
                                     IsStarted &&
                                     RequiresRestartOnConfigChanged;

                if (restartNeeded)
                {
                    // Stop and Start take SyncRoot again on the same thread, which Monitor allows
                    // because it is reentrant.
                    Stop();
                }

                // Config is swapped between Stop and Start, so InitializeResources reads the new
                // values. If Start throws, the link stays stopped with the new Config and
                // ConfigChangeApplied is not raised.
                Config = config;
                OnConfigChanged();

                if (restartNeeded)
                {
                    Start();
                }

                OnConfigChangeApplied();
            }
        }

        /// <summary>
        /// Stops the datalink.  Called on unregistration of last Pipe.
        /// </summary>
        public void Stop()
        {
            lock (SyncRoot)
            {
                if (!IsStarted) return;  // Nothing to do (we are already stopped).

                // The reader's token is cancelled before FinalizeResources closes the transport. A
                // read that fails because of the close therefore sees cancellation already
                // requested, and is not reported as DatalinkForciblyClosed. FinalizeInternals waits
                // for the reader after the close, which also ends a read that ignores the token.
                _cancelSource.Cancel();
                FinalizeResources();
                FinalizeInternals();

                // Cleared last, so IsStarted stays true until both teardown steps have returned.
                IsStarted = false;
            }
        }

        /// <summary>
        /// Writes the specified byte array to the data link using the specified position and number of bytes.
        /// </summary>
        /// <param name="buffer">An array of bytes. This method copies <paramref name="length" /> bytes from <paramref name="buffer" /> to the underlying medium.</param>
        /// <exception cref="System.NullReferenceException">If <paramref name="buffer" /> is null.</exception>
        /// <exception cref="System.InvalidOperationException">If this operation is unable to complete.</exception>
        public void Write(ReadOnlyMemory<byte> buffer)
        {
            // This blocks the caller. Failures arrive wrapped in AggregateException, because the
            // task is waited on rather than awaited.
            WriteBytes(buffer, CancellationToken.None).Wait();
        }

        /// <summary>
        /// Writes bytes to the data link using the specified position and number of bytes.
        /// </summary>
        /// <param name="buffer">An array of bytes. This method copies <paramref name="length" /> bytes from <paramref name="buffer" /> to the underlying medium.</param>
        /// <exception cref="System.NullReferenceException">If <paramref name="buffer" /> is null.</exception>
        /// <exception cref="System.InvalidOperationException">If this operation is unable to complete.</exception>
        public async Task WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
        {
            await WriteBytes(buffer, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes bytes to the data link using the specified position and number of bytes.
        /// </summary>
        /// <param name="buffer">An array of bytes. This method copies <paramref name="length" /> bytes from <paramref name="buffer" /> to the underlying medium.</param>
        /// <exception cref="System.NullReferenceException">If <paramref name="buffer" /> is null.</exception>
        /// <exception cref="System.InvalidOperationException">If this operation is unable to complete.</exception>
        public async Task WriteAsync(ReadOnlyMemory<byte> buffer)
        {
            await WriteAsync(buffer, CancellationToken.None);
        }

        /// <summary>
        /// Writes bytes to the data link using the specified position and number of bytes.
        /// </summary>
        /// <param name="buffer">An array of bytes. This method copies <paramref name="length" /> bytes from <paramref name="buffer" /> to the underlying medium.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the underlying medium.</param>
        /// <param name="length">The number of bytes to write.</param>
        /// <exception cref="System.NullReferenceException">If <paramref name="buffer" /> is null.</exception>
        /// <exception cref="System.InvalidOperationException">If this operation is unable to complete.</exception>
        public async Task WriteAsync(ReadOnlyMemory<byte> buffer, int offset, int length, CancellationToken cancellationToken)
        {
            // Slice throws ArgumentOutOfRangeException when offset + length exceeds buffer.Length,
            // for example offset 10 with length 8 on a 16-byte buffer.
            await WriteAsync(buffer.Slice(offset, length), cancellationToken);
        }

        /// <summary>
        /// Writes bytes to the data link using the specified position and number of bytes.
        /// </summary>
        /// <param name="buffer">An array of bytes. This method copies <paramref name="length" /> bytes from <paramref name="buffer" /> to the underlying medium.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the underlying medium.</param>
        /// <param name="length">The number of bytes to write.</param>
        /// <exception cref="System.NullReferenceException">If <paramref name="buffer" /> is null.</exception>
        /// <exception cref="System.InvalidOperationException">If this operation is unable to complete.</exception>
        public async Task WriteAsync(ReadOnlyMemory<byte> buffer, int offset, int length)
        {
            await WriteAsync(buffer, offset, length, CancellationToken.None);
        }

        /// <summary>
        /// Tries to create instance from configuration. Because DataLink implementations are heterogeneous and
        /// currently do not implement a single constructor signature that accepts a config, the function attempts
        /// a sequence of safe fallbacks:
        ///  1. Try invoking a constructor taking (name, config).
        ///  2. Try invoking a parameterless constructor and then calling Configure(config) on the created instance.
        /// Returns true and the created instance on success, false on failure.
        /// </summary>
        /// <typeparam name="T">Datalink implementation type.</typeparam>
        /// <param name="config">Configuration to use.</param>
        /// <param name="instance">Out param: the created instance when successful.</param>
        /// <returns>True if instance was created and configured; otherwise false.</returns>
        private static bool TryCreateInstanceFromConfig<T>(DataLinkConfig config, out T instance)
            where T : DataLink
        {
            // Preferred: attempt to construct using a (name, config) constructor
            try
            {
                // The link only lives for the test, so it is named after its type.
                instance = (T)Activator.CreateInstance(typeof(T), typeof(T).Name, config);
                // Any constructor mismatch or constructor exception is swallowed here, and the
                // next attempt is tried.
                if (instance != null)
                    return true;
            }
            catch
            {
                // ignore and continue to other attempts
            }

            // Fallback 1: try parameterless constructor and then call Configure (instance-level)
            try
            {
                // This attempt needs a public parameterless constructor. If Configure throws, the
                // whole attempt counts as failed.
                instance = (T)Activator.CreateInstance(typeof(T));
                if (instance != null)
                {
                    // Call instance Configure method.
                    instance.Configure(config);
                    return true;
                }
            }
            catch
            {
                // ignore and fail
            }

            instance = default;
            return false;
        }

        /// <summary>
        /// Used during IBit in BitManager to determine if the DataLink is properly set up.
        /// </summary>
        public static bool TestConnection<T>(DataLinkConfig config) where T : DataLink
        {
            try
            {
                // A config that fails verification returns false rather than throwing.
                config.VerifyParametersForConnection();
            }
            catch
            {
                return false;
            }

            // Create and initialize physical link.
            if (!TryCreateInstanceFromConfig<T>(config, out var link) ||
                link == null)
            {
                // Unlike the other failures, being unable to construct the link throws instead of
                // returning false.
                throw new InvalidOperationException();
            }

            try
            {
                // Attempt to start the physical transport.
                // If VerifyParametersForConnection passed, this should be valid, but keeping guarded.
                link.Start();
            }
            catch
            {
                // Start did not complete, so there is nothing to Stop here.
                return false;
            }

            try
            {
                // Only DataLinkTestException means "not reachable". Any other exception
                // propagates, after Stop has run in the finally block.
                link.TestConnection();
            }
            catch (DataLinkTestException)
            {
                return false;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs after both success and failure of TestConnection, so the link is always
                // stopped on return.
                link.Stop();
            }

            return true;
        }
        #endregion

        #region Private Implementation

        /// <summary>
        /// Called when a property of the current config is changed.
        /// </summary>
        private void OnConfigChanged()
        {
            ConfigChanged?.Invoke(this, new DataLinkConfigChangedEventArgs());
        }

        /// <summary>
        /// Called when a requested config change has been applied.
        /// </summary>
        private void OnConfigChangeApplied()
        {
            ConfigChangeApplied?.Invoke(this, new DataLinkConfigChangeAppliedEventArgs());
        }

        /// <summary>
        /// Called when data is received (untranslated) from the underlying communication medium.
        /// </summary>
        /// <param name="received">Memory block containing data received.</param>
        private Task OnDataReceived(ReadOnlyMemory<byte> received, CancellationToken cancellationToken)
        {
            PipeWriter[] targets;
            // A snapshot is taken under the lock, so pipes registered or removed during the
            // fan-out do not disturb the enumeration.
            lock (_outputPipes)
                {
                if (_outputPipes.Count == 0)
                {
                    // With no outputs, received data is discarded without being copied.
                    return Task.CompletedTask;
                }

                // Enumerate snapshot of registered pipes.
                targets = _outputPipes.ToArray();
            }

            // Copy once - one allocation shared across all pumps.
            var datagram = received.ToArray();

            // Every pipe gets the same array instance. The copy is required because _receiveBuffer
            // is overwritten by the next read.
            foreach (var pipe in targets)
            {
                // Hand off to this pipe's pump.
                // We do NOT await here - ReadWorker returns immediately.
                var channel = GetOrStartPump(pipe);
                // TryWrite never waits, so one slow pipe cannot stall the read loop or the other
                // pipes.
                channel.Writer.TryWrite(datagram);
                // If TryWrite fails (channel full = slow consumer under backlog),
                // we drop that datagram to THIS pipe only.
                // Other pipes are unaffected.
            }
            // Always completes synchronously, so ReadWorker's await does not delay the next read.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Non-destructive bounded slowdown for consumers that drop on full.
        ///
        /// This waits until no pump buffer is near capacity or until
        /// cancellation is requested. It is intended for transport-native
        /// send paths that would otherwise throw while the peer briefly catches up.
        /// </summary>
        protected async Task WaitForConsumersAsync(CancellationToken cancellationToken)
        {
            // The threshold of 512 is half of the 1024-entry pump capacity. The loop polls every 1
            // ms until cancelled.
            while (_pumpChannels.Values.Any(ch => ch.Reader.Count >= 512))
                await Task.Delay(1, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a channel bound to a given pipe.
        /// We start a pump for it if we do not already have one.
        /// </summary>
        private Channel<byte[]> GetOrStartPump(System.IO.Pipelines.PipeWriter pipe)
        {
            // One channel per pipe. It is created lazily on the first datagram, not when the pipe
            // is registered.
            return _pumpChannels.GetOrAdd(pipe, p =>
            {
                // One pump per pipe, so there is a single reader per channel.
                var ch = Channel.CreateBounded<byte[]>(
                    new BoundedChannelOptions(1024)
                    {
                        FullMode = BoundedChannelFullMode.DropWrite,
                        SingleReader = true,
                        SingleWriter = false
                    });

                // The pump keeps the token from its creation time, so the Stop that cancels that
                // source also ends the pump.
                _pumpTasks[p] = Task.Run(() => PumpLoop(p, ch.Reader, _cancelSource.Token));
                return ch;
            });
        }

        /// <summary>
        /// Continuously read datagram copies and write each one to one pipe.
        ///
        /// WriteAsync blocks when this pipe is full, while other pipes continue
        /// receiving through their own pumps.
        /// </summary>
        private static async Task PumpLoop(
            PipeWriter pipe,
            ChannelReader<byte[]> reader,
            CancellationToken ct)
        {
            try
            {
                // The loop ends normally when UnRegisterOutput completes the channel, and with
                // OperationCanceledException when Stop cancels the token.
                await foreach (var datagram in reader.ReadAllAsync(ct))
                {
                    // Each datagram is written and flushed on its own. The flush waits when this
                    // pipe's reader falls behind, which throttles only this pump.
                    await pipe.WriteAsync(datagram, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal.  DataLink is stopping; writer channel completion either way.
            }
            catch (Exception)
            {
                // Other exceptions here are pipe-reader problems — end the pump.
            }
        }

        /// <summary>
        /// Called when data has been exhausted.
        /// </summary>
        protected void OnDataExhausted()
        {
            // The statistics passed to handlers are always DataLinkStats.Empty. Raised off the read
            // loop, so a handler may stop the link, which waits for that loop.
            _ = Task.Run(() => Exhausted?.Invoke(this, new DataLinkExhaustedEventArgs(DataLinkStats.Empty)));
        }

        /// <summary>
        /// Continuously reads bytes from the transport until Stop() cancels the read.
        ///
        /// Transport-specific disconnect behavior belongs in the overriding DataLink implementation.
        /// </summary>
        protected async Task ReadWorker()
        {
            // Stop waits for this task, so every exception is caught inside this method.
            // The loop keeps to the source of its own run, which Start replaces on each run.
            var cancelSource = _cancelSource;
            var cancellationToken = cancelSource.Token;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // _receiveBuffer is shared by all reads. OnDataReceived copies the received
                    // bytes before the next read overwrites them.
                    var bytesReceived = await ReadBytes(_receiveBuffer, cancellationToken);

                    // A zero-length read is skipped and the loop calls ReadBytes again straight
                    // away.
                    if (bytesReceived == 0) continue;

                    await OnDataReceived(_receiveBuffer.Slice(0, bytesReceived), cancellationToken);

                    BrariDor.Toolbox.debugflags.udppacketcount++;
                }
            }
            catch (Exception)
            {
                // If Stop cancelled the token, this is a normal shutdown. Otherwise the transport
                // ended the read, and subscribers are notified.
                if (!cancelSource.IsCancellationRequested)
                {
                    // Transport-initiated cancellation or I/O error (for example, remote socket
                    // close surfaced as OperationCanceledException). Raised off this loop, so a
                    // handler may stop the link, which waits for this loop. A handler's exception
                    // stays in that task and is ignored.
                    _ = Task.Run(() => DatalinkForciblyClosed?.Invoke());
                }
            }
        }

        /// <summary>
        /// Initialize internal used objects.
        /// </summary>
        private void InitializeInternals()
        {
            // A fresh source is needed on every start, because FinalizeInternals disposes the
            // previous one.
            _cancelSource = new CancellationTokenSource();

            // ReadWorker always runs, even after an early Stop, so the task Stop waits on ends with
            // the loop and never as cancelled.
            _readerTask = Task.Factory.StartNew(() => ReadWorker(),
                                               CancellationToken.None,
                                               TaskCreationOptions.LongRunning,
                                               TaskScheduler.Default).Unwrap();
        }

        /// <summary>
        /// Finalize internal used objects.
        /// </summary>
        private void FinalizeInternals()
        {
            // Cancel before disposing. Disposing first would make the later Cancel call throw
            // ObjectDisposedException.
            _cancelSource.Cancel();
            _readerTask.Wait();

            _cancelSource.Dispose();
            _readerTask.Dispose();

            // The pumps end with the cancelled token; dropping them lets the next Start create
            // live pumps for the pipes that stay registered.
            _pumpChannels.Clear();
            _pumpTasks.Clear();
        }

        /// <summary>
        /// Called to dispose the object.
        /// Part of the standard dispose pattern.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Registered pipes are forgotten here, not completed.
                    _outputPipes.Clear();
                    _readerTask.Dispose();
                    _cancelSource.Dispose();
                    // The buffer goes back to the pool. After this point _receiveBuffer must not
                    // be read or written.
                    _receiveBufferOwner.Dispose();
                    // Dispose managed state (managed objects).
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Explicit implementation, so Dispose is reachable only through IDisposable, for example
        /// from a using statement.
        /// </summary>
        void IDisposable.Dispose()
        {
            // A started link is stopped first, before any subclass releases its transport or the
            // receive buffer. Put other cleanup code in Dispose(bool disposing) above.
            Stop();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Protected Abstract Methods

        /// <summary>
        /// Initializes the resources internally used by the given datalink implementation.
        /// </summary>
        protected abstract void InitializeResources();

        /// <summary>
        /// Reads bytes from the underlying stream or communication medium with awaitable support.
        /// </summary>
        /// <param name="memory">Where the bytes will be read into.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        protected abstract Task<int> ReadBytes(Memory<byte> memory, CancellationToken cancellationToken);

        /// <summary>
        /// Writes bytes to the underlying stream or communication medium with awaitable support.
        /// </summary>
        /// <param name="memory">Where the bytes will be written from.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        protected abstract Task WriteBytes(ReadOnlyMemory<byte> memory, CancellationToken cancellationToken);

        /// <summary>
        /// Discards all resources used in either Read or Write operations.
        /// </summary>
        protected abstract void FinalizeResources();

        /// <summary>
        /// Tests whether the datalink is able to connect to its target.  (Used by TestConnection).
        /// </summary>
        /// <exception cref="System.InvalidOperationException">If we are not connected.</exception>
        protected abstract void TestConnection();

        /// <summary>
        /// Returns the symbol rate.
        /// </summary>
        /// <returns>The symbol rate for this kind of datalink.</returns>
        public abstract float GetSymbolRate();

        #endregion

        #region Private Members

        private bool _disposed;
        /// <summary>
        /// This list is guarded by locking on itself, not on SyncRoot.
        /// </summary>
        private readonly List<PipeWriter> _outputPipes = new List<PipeWriter>();

        // Added to pipes from _outputPipes, order of element in both lists are not related.
        // _pumpChannels: Like wires to route output packets in _outputPipes.
        private readonly ConcurrentDictionary<PipeWriter, Channel<byte[]>> _pumpChannels =
            new ConcurrentDictionary<PipeWriter, Channel<byte[]>>();

        // To close all pumpt tasks (_pumpTasks).
        private readonly ConcurrentDictionary<PipeWriter, Task> _pumpTasks =
                    new ConcurrentDictionary<PipeWriter, Task>();

        /// <summary>
        /// Starts as a completed task, so FinalizeInternals and Dispose have something to wait on
        /// and dispose.
        /// </summary>
        private Task _readerTask = Task.CompletedTask;
        /// <summary>
        /// Created up front so that Dispose before any Start still has a source to dispose.
        /// </summary>
        private CancellationTokenSource _cancelSource = new CancellationTokenSource();

        private readonly IMemoryOwner<byte> _receiveBufferOwner;
        private readonly Memory<byte> _receiveBuffer;

        /// <summary>
        /// This action will be invoked if the physical transport fails.
        /// </summary>
        public Action DatalinkForciblyClosed;

        #endregion
    }
}
