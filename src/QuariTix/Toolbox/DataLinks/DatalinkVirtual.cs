/*
 * A process-wide singleton data link that never yields data: reads wait until cancelled and writes
 * finish at once. GetInstance creates it lazily with double-checked locking, so concurrent first
 * callers share one instance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuariTix.Toolbox.DataLinks
{
    public class DatalinkVirtual : DataLink
    {
        private static DatalinkVirtual _instance;
        private static readonly object locker = new object();

        public static DatalinkVirtual GetInstance()
        {
            if (_instance == null)
            {
                lock (locker)
                {
                    if (_instance == null)
                    {
                        _instance = new DatalinkVirtual("_DatalinkVirtual_", null, null);
                    }
                }
            }
            return _instance;
        }

        private DatalinkVirtual(string name, DataLinkConfig config, int? bufferLen) : base(name, config, bufferLen)
        {
        }

        protected override void InitializeResources()
        {
        }

        protected override async Task<int> ReadBytes(Memory<byte> memory, CancellationToken cancellationToken)
        {
            // Delay with Timeout.Infinite ends only through cancellation, which throws, so a read
            // never returns.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return 0;
        }
        protected override async Task WriteBytes(ReadOnlyMemory<byte> memory, CancellationToken cancellationToken)
        {

        }

        protected override void FinalizeResources()
        {
        }

        protected override void TestConnection()
        {
        }

        /// <summary>
        /// No setter or initializer, so both stay false.
        /// </summary>
        public override bool IsReadable { get; }

        public override bool IsWritable { get; }

        public override float GetSymbolRate() => 1;
    }
}
