/*
 * Pairs a packet structure with its parsed value and the byte range it was read from; as a record,
 * instances compare equal by these three properties.
 */
using System;

using QuariTix.Toolbox.PacketStructures.PacketUtilities;

namespace QuariTix.Toolbox.ParserStructures.PacketParser
{
    public record PacketParserUnitValue
    {
        public PacketStructure Structure { get; }
        public object Value { get; }
        public Range Range { get; }


        public PacketParserUnitValue(PacketStructure structure, object value, Range range)
        {
            Structure = structure;
            Value = value;
            Range = range;
        }
    }
}
