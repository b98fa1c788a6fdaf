using System.Diagnostics;
using System.Threading;

namespace QuariTix.Toolbox.DataLinks.Replay
{
    /// <summary>
    /// Shared replay state between the controlling thread and the replay link's reading
    /// task: the speed and the pause/step control. Speed and flags are written by the
    /// controlling thread and re-read by the reading task; a change takes effect at the
    /// next wait, not with a link restart.
    /// </summary>
    /// <remarks>
    /// Timing runs on a session clock advancing in real-time milliseconds: a frame
    /// recorded with gap g is due g milliseconds (divided by the speed) after the
    /// previous one, and no-data fillers between frames are interleaved the same
    /// way.
    ///
    /// Due times are absolute, so sleep overshoot never drifts the pace: oversleep
    /// makes the next wait shorter.
    /// </remarks>
    public sealed class ReplayPacer
    {
        /// <summary>Speed meaning "as fast as possible": frames are sent without pacing.</summary>
        public const double MaxSpeed = double.PositiveInfinity;

        /// <summary>
        /// Starts at zero. Every Wake adds one count, and counts pile up while nobody waits, so a
        /// later wait may return at once. WaitAsync then just recomputes its remaining time.
        /// </summary>
        private readonly SemaphoreSlim _wake = new(0);
        /// <summary>
        /// All due times are offsets on this clock, which runs from construction.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _speed = 1.0;
        /// <summary>
        /// Starts unequal to _timingVersion (0), so the first WaitAsync drops any pacing position
        /// and sends at once.
        /// </summary>
        private int _seenTimingVersion = -1;
        private volatile bool _paused;
        private volatile bool _restartRequested;
        /// <summary>
        /// Changed by Step on the controlling thread and by Sent on the reading task, hence
        /// Interlocked.
        /// </summary>
        private int _stepsRequested;
        private int _timingVersion;

        // Absolute due time of the last sent action (frame or filler);
        // null = the next wait paces from "now".
        private TimeSpan? _lastDue;

        /// <summary>True while replay is paused — shown by the connection view.</summary>
        public bool IsPaused => _paused;

        /// <summary>Replay speed as a factor, 1.0 = real time. Must be positive.</summary>
        public double Speed
        {
            get => Volatile.Read(ref _speed);
            set
            {
                // The negated comparison also rejects NaN. Positive infinity passes and means
                // MaxSpeed.
                if (!(value > 0))
                    throw new ArgumentOutOfRangeException(nameof(value), "Speed must be greater than 0.");
                Volatile.Write(ref _speed, value);
                // A wait in progress sees the new version and returns false; the next wait
                // restarts the timeline at the new speed.
                Retime();
            }
        }

        /// <summary>Pauses the replay; a running <see cref="WaitAsync"/> is woken and
        /// returns false, so nothing is sent until resumed or stepped.</summary>
        public void Pause()
        {
            _paused = true;
            Wake();
        }

        /// <summary>Ends the pause and retimes the pacing (see <see cref="WaitAsync"/>).</summary>
        public void Resume()
        {
            _paused = false;
            Retime();
        }

        /// <summary>
        /// While paused: releases exactly one more frame of the recording (steps stack up
        /// if the button is pressed again before the wait has consumed them) — the basis
        /// of frame-wise replay.
        /// </summary>
        public void Step()
        {
            // Sets the pause as well, so the replay stays paused after the stepped frame.
            _paused = true;
            Interlocked.Increment(ref _stepsRequested);
            Wake();
        }

        /// <summary>
        /// Rewinds the whole recording to the first frame and restarts it. Takes effect at
        /// the next frame boundary (see <see cref="TakeRestart"/>), not immediately — the
        /// reading task would otherwise still hold the last frame it slept on and ignore
        /// the rewind.
        /// </summary>
        public void Restart()
        {
            _restartRequested = true;
            Retime();
        }

        /// <summary>
        /// Called by the reading task before each frame. Returns true exactly once per
        /// request — the task then rewinds its source before reading the next frame.
        /// Consuming it here (on the reading task) keeps the rewind race-free: the task
        /// cannot be inside a frame sleep while it rewinds.
        /// </summary>
        public bool TakeRestart()
        {
            if (!_restartRequested)
                return false;
            _restartRequested = false;
            // The first frame after the rewind is due immediately, and steps still pending are
            // dropped.
            _lastDue = null;
            Interlocked.Exchange(ref _stepsRequested, 0);
            return true;
        }

        /// <summary>
        /// False while paused (and no step outstanding): the reading task may still
        /// advance its source — it waits for the signal — but must not send yet.
        /// </summary>
        public bool CanSend => !_paused || Volatile.Read(ref _stepsRequested) > 0;

        /// <summary>
        /// True when <see cref="CanSend"/> is true only because a step is outstanding —
        /// the reading task releases exactly one frame then and reports it via
        /// <see cref="Sent"/>.
        /// </summary>
        public bool IsStepping => _paused && Volatile.Read(ref _stepsRequested) > 0;

        /// <summary>
        /// Waits for the next signal (step/resume/speed/restart), at most
        /// <see cref="WaitSlice"/>.
        /// </summary>
        public Task IdleAsync(CancellationToken cancellationToken)
            => _wake.WaitAsync(WaitSlice, cancellationToken);

        /// <summary>
        /// Forgets the pacing position, so the next wait paces from zero. Call it
        /// before a replay link restarts – otherwise its first wait sleeps off the
        /// gap since the last frame of the previous (stopped) link.
        /// </summary>
        public void ResetTiming() => _lastDue = null;

        /// <summary>Called after each sent frame or filler. A stepped frame consumes
        /// its step and resets the pacing position, so the next wait paces from
        /// "now".</summary>
        public void Sent(bool stepped)
        {
            if (stepped)
            {
                // Only a stepped frame uses up a step; normal sends leave the counter untouched.
                Interlocked.Decrement(ref _stepsRequested);
                _lastDue = null;
            }
        }

        /// <summary>
        /// Waits until the next action is due. <paramref name="recordedGap"/> is the
        /// gap recorded before the next frame or no-data filler (time since the
        /// previous one, filler ranges interleaved). Repeated small gaps thus
        /// produce a continuous pace instead of individual sleeps per filler.
        /// </summary>
        /// <returns>
        /// True when due — send, then report it via <see cref="Sent"/>. False when a
        /// retime came in while waiting (speed change, pause, resume) or a restart is
        /// requested: do not send, re-check at the top of the loop.
        /// </returns>
        public async Task<bool> WaitAsync(TimeSpan recordedGap, CancellationToken cancellationToken)
        {
            // Read once per wait; a later change is caught by the version check in the loop.
            double speed = Speed;
            int version = Volatile.Read(ref _timingVersion);
            if (version != _seenTimingVersion)
            {
                _seenTimingVersion = version;
                _lastDue = null;   // The timeline shifts with the new speed.
            }

            // Unpaced: no sleep at all. The position is still kept so a switch back to a finite
            // speed continues from now.
            if (double.IsPositiveInfinity(speed))
            {
                _lastDue = _clock.Elapsed;  // The next wait paces from "now".
                return true;
            }

            // Example: last due 1000 ms, gap 200 ms, speed 2, so due at 1100 ms. With no position
            // yet, the action is due now.
            TimeSpan due = _lastDue.HasValue ? _lastDue.Value + recordedGap / speed : _clock.Elapsed;
            while (true)
            {
                TimeSpan remaining = due - _clock.Elapsed;
                if (remaining <= TimeSpan.Zero)
                    break;
                // Each sleep is capped at WaitSlice; a Wake ends it early. Cancellation surfaces
                // as OperationCanceledException.
                await _wake.WaitAsync(remaining < WaitSlice ? remaining : WaitSlice, cancellationToken).ConfigureAwait(false);
                if (_paused || _restartRequested || Volatile.Read(ref _timingVersion) != version)
                    return false;
            }

            // Stores the planned time, not the clock. Waking at 1103 ms for 1100 ms still paces
            // the next action from 1100 ms, so oversleep does not add up.
            _lastDue = due;
            return true;
        }

        private void Retime()
        {
            Interlocked.Increment(ref _timingVersion);
            Wake();
        }

        private void Wake() => _wake.Release();

        // Small enough to be imperceptible for the user, large enough that the
        // resulting refill loop in the caller stays a rare event.
        private static readonly TimeSpan WaitSlice = TimeSpan.FromMilliseconds(50);
    }
}
