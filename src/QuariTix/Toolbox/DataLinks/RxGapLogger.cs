using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace QuariTix.Toolbox.DataLinks
{
    /// <summary>
    /// DIAGNOSTIC: measures gaps between successful <b>Receive</b> calls per data link.
    ///
    /// <para>Enabled only when the environment variable <c>PROTOLITH_RXLOG=1</c> is set before
    /// the studio starts (otherwise <see cref="Record"/> is a single bool check — zero
    /// cost). Every Receive is stamped with the QPC timer (<see cref="Stopwatch"/>),
    /// the gap to the previous Receive of the same link is stored, and every minute the
    /// gaps of that minute are dumped to a file:
    /// <code>%TEMP%\BravaRel\rxgaps\rxgaps-summary-&lt;session&gt;.csv</code>
    /// (count, mean/P50/P95/P99/max per minute and link) plus
    /// <code>rxgaps-peaks-&lt;session&gt;.csv</code> (individual gaps above
    /// max(25 ms, 3×P50) with wall-clock time — to correlate with events).</para>
    /// </summary>
    public static class RxGapLogger
    {
        /// <summary>Master switch, read once at class load.</summary>
        public static readonly bool Enabled =
            Environment.GetEnvironmentVariable("PROTOLITH_RXLOG") == "1";

        /// <summary>Output directory; when <c>null</c>, %TEMP%\BravaRel\rxgaps.</summary>
        public static string? OutputDirectory;

        private sealed class ChannelState
        {
            public long LastTimestamp;  // 0 = no previous Receive in the current minute
            public List<(DateTime wall, double gapMs)> Gaps = new(4096);
        }

        private static readonly ConcurrentDictionary<string, ChannelState> _channels = new();

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. At a 10 MHz frequency one tick is 0.0001 ms,
        /// so a 50,000-tick gap is 5 ms.
        /// </summary>
        private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Fixed once per process, so every dump and event of one run goes to the same three files.
        /// </summary>
        private static readonly string SessionStamp =
            DateTime.Now.ToString("yyyyMMdd-HHmmss");

        private const int DumpPeriodSeconds = 60;

        /// <summary>Peaks must also exceed this absolute floor so a link running
        /// fast everywhere does not produce noise peaks.</summary>
        private const double PeakFloorMs = 25.0;

        private static Timer? _dumpTimer;
        private static readonly object _initLock = new();

        /// <summary>Records one successful Receive gap for the given link.</summary>
        public static void Record(string channelKey)
        {
            // Checked before EnsureStarted so a disabled logger never creates the timer or the
            // exit hook.
            if (!Enabled) return;
            EnsureStarted();

            // Stamped before the dictionary lookup and the lock, so waiting on Dump's lock does
            // not inflate the measured gap.
            long now = Stopwatch.GetTimestamp();
            ChannelState state = _channels.GetOrAdd(channelKey, _ => new ChannelState());
            lock (state)
            {
                // The first Receive of a link only sets the reference point and records no gap.
                if (state.LastTimestamp != 0)
                {
                    double gapMs = (now - state.LastTimestamp) * TicksToMs;
                    state.Gaps.Add((DateTime.Now, gapMs));
                }
                state.LastTimestamp = now;
            }
        }

        private static void EnsureStarted()
        {
            // Double-checked so the timer and the ProcessExit handler are installed exactly once.
            if (_dumpTimer != null) return;
            lock (_initLock)
            {
                if (_dumpTimer != null) return;
                _dumpTimer = new Timer(_ => Dump(), null,
                    TimeSpan.FromSeconds(DumpPeriodSeconds),
                    TimeSpan.FromSeconds(DumpPeriodSeconds));
                // Flushes the last, partial window on exit; without it up to a minute of gaps
                // would be lost.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Dump();
            }
        }

        /// <summary>Swaps out and analyses the accumulated gaps, appends them to the CSV.</summary>
        public static void Dump()
        {
            try
            {
                var summary = new StringBuilder();
                var peaks = new StringBuilder();
                string windowEnd = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

                // Enumerating a ConcurrentDictionary does not throw while Record adds new links.
                foreach (var (channel, state) in _channels)
                {
                    (DateTime wall, double gapMs)[] gaps;
                    lock (state)
                    {
                        if (state.Gaps.Count == 0) continue;
                        // Copied and cleared under the same lock Record uses, so no gap is lost or
                        // counted twice.
                        gaps = state.Gaps.ToArray();
                        state.Gaps.Clear();   // LastTimestamp stays -> first gap
                                              // of the next minute covers the seam
                    }
                    // Never empty here, so Average and sorted[^1] cannot throw.
                    var sorted = gaps.Select(g => g.gapMs).OrderBy(g => g).ToArray();
                    double p50 = Percentile(sorted, 50);
                    // With P50 = 4 ms the threshold is max(12, 25) = 25 ms; with P50 = 10 ms it is
                    // 30 ms.
                    double threshold = Math.Max(3 * p50, PeakFloorMs);

                    summary.AppendLine(string.Join(',',
                        windowEnd,
                        Csv(channel),
                        sorted.Length.ToString(CultureInfo.InvariantCulture),
                        Ms(sorted.Average()),
                        Ms(p50),
                        Ms(Percentile(sorted, 95)),
                        Ms(Percentile(sorted, 99)),
                        Ms(sorted[^1]),
                        gaps.Count(g => g.gapMs > threshold).ToString(CultureInfo.InvariantCulture),
                        Ms(threshold)));

                    foreach (var g in gaps)
                        if (g.gapMs > threshold)
                            peaks.AppendLine(string.Join(',',
                                g.wall.ToString("yyyy-MM-dd HH:mm:ss.fff"), Csv(channel), Ms(g.gapMs)));
                }

                // Nothing recorded this window, so no directory or file is created.
                if (summary.Length == 0 && peaks.Length == 0) return;

                string directory = OutputDirectory
                    ?? Path.Combine(Path.GetTempPath(), "BravaRel", "rxgaps");
                Directory.CreateDirectory(directory);
                if (summary.Length > 0)
                    AppendCsv(Path.Combine(directory, $"rxgaps-summary-{SessionStamp}.csv"),
                        "window_end,channel,count,mean_ms,p50_ms,p95_ms,p99_ms,max_ms,peaks,peak_threshold_ms", summary);
                if (peaks.Length > 0)
                    AppendCsv(Path.Combine(directory, $"rxgaps-peaks-{SessionStamp}.csv"),
                        "wall_clock,channel,gap_ms", peaks);
            }
            catch (Exception)
            {
                // Diagnostics must never take down the app.
            }
        }

        private static readonly object _eventLock = new();

        /// <summary>Appends a wall-clock-stamped event to rxgaps-events-&lt;session&gt;.csv,
        /// so phases of a recording can be lined up with the gap peaks.
        /// No-op when diagnostics are disabled.</summary>
        public static void MarkEvent(string name)
        {
            if (!Enabled) return;
            try
            {
                string directory = OutputDirectory
                    ?? Path.Combine(Path.GetTempPath(), "BravaRel", "rxgaps");
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, $"rxgaps-events-{SessionStamp}.csv");
                lock (_eventLock)
                {
                    if (!File.Exists(path))
                        File.AppendAllText(path, "wall_clock,event" + Environment.NewLine);
                    File.AppendAllText(path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "," + Csv(name) + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        private static void AppendCsv(string path, string header, StringBuilder rows)
        {
            if (!File.Exists(path))
                File.AppendAllText(path, header + Environment.NewLine);
            File.AppendAllText(path, rows.ToString());
        }

        private static double Percentile(double[] sortedAscending, int p)
        {
            // Nearest-rank percentile. For 10 values P50 gives index 4 (5th smallest) and P95
            // gives index 9 (the maximum). The clamp keeps p = 0 at index 0.
            int idx = (int)Math.Ceiling(p / 100.0 * sortedAscending.Length) - 1;
            return sortedAscending[Math.Clamp(idx, 0, sortedAscending.Length - 1)];
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point, so no decimal comma can split a CSV
        /// field.
        /// </summary>
        private static string Ms(double value) => value.ToString("F3", CultureInfo.InvariantCulture);

        /// <summary>
        /// Quotes a value only when it contains a comma, doubling any quotes inside it.
        /// </summary>
        private static string Csv(string value) => value.Contains(',') ? $"\"{value.Replace("\"", "\"\"")}\"" : value;
    }
}
