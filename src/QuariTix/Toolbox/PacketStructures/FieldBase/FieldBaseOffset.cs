/*
 * Offset that is either a fixed number or a name reference to another field, resolved later by
 * Realize. Parse picks the kind from text, and the implicit conversions let an offset be used
 * directly as an int or long.
 */
using System;

namespace QuariTix.Toolbox.PacketStructures.FieldBase
{
    public abstract class FieldBaseOffset : FieldBaseMetric
    {
        public static readonly FieldBaseOffset Empty = new OffsetAbsolute(0);

        public abstract int Value { get; }

        public static implicit operator int(FieldBaseOffset offset) => offset.Value;

        public static implicit operator long(FieldBaseOffset offset) => Convert.ToInt64(offset.Value);

        public static FieldBaseOffset Parse(string? input)
        {
            // Null or empty text yields the shared Empty instance, an absolute offset of 0.
            if (string.IsNullOrEmpty(input))
                return Empty;

            if (int.TryParse(input, out int value))
                return new OffsetAbsolute(value);
            else
                return new OffsetRelative(new Metrics.StructureRef(name: input));
        }
    }
}
