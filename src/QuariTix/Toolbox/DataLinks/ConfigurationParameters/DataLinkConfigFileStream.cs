using System.IO;

namespace QuariTix.Toolbox.DataLinks.ConfigurationParameters
{
    /// <summary>
    /// Configuration of the file-based replay target: raw bytes of a file streamed at a
    /// fixed rate, aimed at the device under test.
    /// </summary>
    public sealed class DataLinkConfigFileStream : DataLinkConfig
    {
        /// <summary>Path of the replay data — identity of the link (study duplicate detection).</summary>
        [DataLinkConfigParameter]
        public string Path { get; }

        /// <summary>Rate in bytes per second, > 0.</summary>
        [DataLinkConfigParameter]
        public int BytesPerSecond { get; }

        [DataLinkConfigParameter]
        public bool Loop { get; }

        public DataLinkConfigFileStream(string path, int bytesPerSecond, bool loop = false)
        {
            Path = path;
            BytesPerSecond = bytesPerSecond;
            Loop = loop;
        }

        public override string ToString()
            => $"Replay of <{System.IO.Path.GetFileName(Path)}> at {BytesPerSecond} B/s";

        /// <summary>
        /// Unlike the Ethernet config, rate and Loop are part of the identity here.
        /// </summary>
        public override bool Equals(DataLinkConfig other)
         => other is DataLinkConfigFileStream o
            && string.Equals(o.Path, Path, StringComparison.OrdinalIgnoreCase)
            && o.BytesPerSecond == BytesPerSecond
            && o.Loop == Loop;

        public override int GetHashCode()
            => HashCode.Combine(Path.ToUpperInvariant(), BytesPerSecond, Loop);

        protected override void DoVerifyParameters()
        {
            if (string.IsNullOrWhiteSpace(Path))
                throw new DataLinkConfigException("No recording file is set for the replay.");

            // An int rate cannot be NaN or fractional, so the lowest valid rate is 1 B/s.
            if (BytesPerSecond <= 0)
                throw new DataLinkConfigException("Bytes per second must be greater than 0.");
        }

        protected override void DoVerifyConnection()
        {
            // Checked only at verification time.
            if (!File.Exists(Path))
                throw new DataLinkConfigException("The recording file was not found: " + System.IO.Path.GetFileName(Path));
        }
    }
}
