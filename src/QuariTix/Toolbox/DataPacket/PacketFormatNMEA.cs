/*
 * Defines the NMEA framing variant of the start/end-delimited packet format: every packet begins
 * with '$' and ends with carriage return and line feed, and all other settings pass unchanged to
 * the base constructor.
 */
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using QuariTix.Toolbox.PacketStructures.Sections;

namespace QuariTix.Toolbox.DataPacket
{
    public sealed class PacketFormatNMEA : PacketFormatStartEnd
    {

        /// <summary>
        /// Static, so every NMEA format is handed the same two array instances, which the base
        /// class stores as they are.
        /// </summary>
        private readonly static byte[] NMEAStartSequence = new byte[] { (byte)'$' };
        private readonly static byte[] NMEAEndSequence = new byte[] { (byte)'\r', (byte)'\n' };

        public PacketFormatNMEA(
            PacketFormatParameters parameters,
            System.Collections.Generic.IEnumerable<PacketSection> sections,
            System.Collections.Generic.IEnumerable<PacketLength> lengths,
            System.Collections.Generic.IEnumerable<PacketValidator> validators,
            System.Collections.Generic.IEnumerable<PacketValidatorChecksum> checksumOrderList)
            : base(
                parameters,
                sections,
                lengths,
                validators,
                checksumOrderList,
                NMEAStartSequence,
                NMEAEndSequence)
        {
        }
    }
}
