/*
 * Immutable pair of counts of bytes received and sent, with Empty as a shared all-zero instance.
 */
namespace QuariTix.Toolbox.DataLinks
{
    public class DataLinkStats
    {
        public ulong BytesReceived { get; }
        public ulong BytesSent { get; }
        public static readonly DataLinkStats Empty = new DataLinkStats(0, 0);
        public DataLinkStats(ulong received, ulong sent)
        {
            BytesReceived = received;
            BytesSent = sent;
        }
    }
}
