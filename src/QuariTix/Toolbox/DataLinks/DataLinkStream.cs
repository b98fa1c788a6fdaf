/*
 * Wraps a caller-supplied Stream as a data link, reading and writing through DataLinkStreamBase.
 * Each start seeks to Offset, so every start begins at the same point; readability and writability
 * follow the stream's own CanRead and CanWrite, and disposing the link disposes the stream.
 */
using System.IO;

namespace QuariTix.Toolbox.DataLinks
{
    public sealed class DataLinkStream : DataLinkStreamBase
    {
        private bool _disposed = false;

        public override Stream Stream { get; }

        public override bool IsReadable => Stream.CanRead;

        public override bool IsWritable => Stream.CanWrite;

        public long Offset { get; }

        public DataLinkStream(string name, Stream stream, long offset = 0) : base(name, null, null)
        {
            Stream = stream;
            Offset = offset;
        }

        protected override void InitializeResources()
        {
            // Needs a seekable stream; Seek throws on one that is not.
            Stream.Seek(Offset, SeekOrigin.Begin);
        }

        protected override void FinalizeResources()
        {

        }

        protected override void TestConnection()
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Stream.Dispose();
                }

                _disposed = true;

                base.Dispose(disposing);
            }
        }

        public override float GetSymbolRate() => -1;
    }
}
