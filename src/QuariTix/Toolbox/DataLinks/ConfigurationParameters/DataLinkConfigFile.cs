using System.IO;
using QuariTix.Toolbox.DataLinks.Replay;

namespace QuariTix.Toolbox.DataLinks.ConfigurationParameters
{
    /// <summary>
    /// Configuration of the frame-based replay: the recorded frames (<c>DATA=</c> lines)
    /// are played back one after the other, at a freely choosable rate. This is the
    /// counterpart to <see cref="DataLinkConfigFileStream"/> (raw bytes at a fixed
    /// bytes/s rate).
    /// </summary>
    public sealed class DataLinkConfigFile : DataLinkConfig
    {
        /// <summary>
        /// Lower bound of the rate: one frame per 1000 s.
        /// </summary>
        public const double MinPacketsPerSecond = 0.001;

        /// <summary>Path of the recording — identity of the link (study duplicate detection).</summary>
        [DataLinkConfigParameter]
        public string Path { get; }

        /// <summary>
        /// Opens the recording.
        /// </summary>
        public Func<IReplaySource> OpenSource { get; }

        /// <summary>Playback rate in frames per second.</summary>
        [DataLinkConfigParameter]
        public double PacketsPerSecond { get; }

        /// <summary>Repeats the recording from the start after the end is reached.</summary>
        [DataLinkConfigParameter]
        public bool Loop { get; }

        public DataLinkConfigFile(string path, Func<IReplaySource> openSource,
            double packetsPerSecond = 100.0, bool loop = false)
        {
            // The constructor accepts anything; limits are enforced only in DoVerifyParameters.
            Path = path;
            OpenSource = openSource;
            PacketsPerSecond = packetsPerSecond;
            Loop = loop;
        }

        public override string ToString()
            => $"Replay of <{System.IO.Path.GetFileName(Path)}>";

        /// <summary>
        /// OpenSource is not compared; two configs with the same path, rate and loop are equal
        /// whatever opens the file.
        /// </summary>
        public override bool Equals(DataLinkConfig other)
         => other is DataLinkConfigFile o
            && string.Equals(o.Path, Path, StringComparison.OrdinalIgnoreCase)
            && o.PacketsPerSecond.Equals(PacketsPerSecond)
            && o.Loop == Loop;

        public override int GetHashCode()
            => HashCode.Combine(Path.ToUpperInvariant(), PacketsPerSecond, Loop);

        protected override void DoVerifyParameters()
        {
            if (string.IsNullOrWhiteSpace(Path))
                throw new DataLinkConfigException("No recording file is set for the replay.");
            if (OpenSource == null)
                throw new DataLinkConfigException("The replay has no way to open its recording.");
            // The negated comparison also rejects NaN, and infinity is refused explicitly. 0.001
            // means one frame every 1000 s.
            if (!(PacketsPerSecond >= MinPacketsPerSecond) || double.IsInfinity(PacketsPerSecond))
                throw new DataLinkConfigException("Packets per second must be at least 0.001.");
        }

        protected override void DoVerifyConnection()
        {
            if (!File.Exists(Path))
                throw new DataLinkConfigException("The recording file was not found: " + System.IO.Path.GetFileName(Path));
        }
    }
}
