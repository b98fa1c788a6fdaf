/*
 * Field size that is either a fixed number or another field's size found by name. Parse builds it
 * from text, and the int and long conversions read Value.
 */
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.PacketStructures.Metrics;

namespace QuariTix.Toolbox.PacketStructures.FieldBase
{
    public abstract class FieldSize : FieldBaseMetric
    {
        public static readonly FieldSize Empty = new SizeAbsolute(0);

        public abstract int Value { get; }

        public int Overhead { get; protected set; }

        public static implicit operator int(FieldSize size) => size.Value;

        public static implicit operator long(FieldSize size) => Convert.ToInt64(size.Value);

        public static FieldSize? Parse(string? input)
        {
            // Unlike offsets, empty text gives null rather than Empty, and a null Size is what
            // makes IsVariableSize true.
            if (string.IsNullOrEmpty(input))
                return null;

            if (int.TryParse(input, out int value))
                return new SizeAbsolute(value);
            else
                return new SizeRelative(new StructureRef(name: input));
        }

        public abstract FieldSize Copy();
    }
}
