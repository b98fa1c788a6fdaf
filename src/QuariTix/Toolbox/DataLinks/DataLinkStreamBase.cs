/*
 * Base for data links backed by one Stream that a subclass supplies: reads and writes go straight
 * to it, so one ReadBytes call returns whatever one ReadAsync yields, which may be fewer bytes
 * than the buffer holds, or 0 at end of stream.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QuariTix.Toolbox.DataLinks
{
    public abstract class DataLinkStreamBase : DataLink
    {
        public abstract Stream Stream { get; }

        protected DataLinkStreamBase(string name, DataLinkConfig config, int? bufferLen)
            : base(name, config, bufferLen)
        {

        }

        protected override async Task<int> ReadBytes(System.Memory<byte> memory, CancellationToken cancellationToken)
        {
            return await Stream.ReadAsync(memory, cancellationToken).ConfigureAwait(false);
        }

        protected override async Task WriteBytes(System.ReadOnlyMemory<byte> memory, CancellationToken cancellationToken)
        {
            await Stream.WriteAsync(memory, cancellationToken);
        }
    }
}
