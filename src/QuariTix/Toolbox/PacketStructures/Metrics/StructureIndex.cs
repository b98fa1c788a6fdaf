/*
 * Describes where a structure starts, either as a value that carries a StructureExpression or as a
 * named reference that is left unresolved. An absolute index holds an integer offset as a constant
 * expression. A relative index holds a structure, with that structure's expression and constant 0.
 * Parse turns text into one of these, and IsReference tells callers whether the index still needs
 * resolving.
 */
using QuariTix.Toolbox.Utilities;
using PacketStructure = QuariTix.Toolbox.PacketStructures.PacketUtilities.PacketStructure;


namespace QuariTix.Toolbox.PacketStructures.Metrics
{
    public abstract class StructureIndex
    {
        public static readonly StructureIndex Begin = new StructureIndexAbsolute(0);


        public static explicit operator StructureIndex(
            int index)
        {
            return new StructureIndexAbsolute(index);
        }

        public static explicit operator StructureIndex(
            PacketStructure structure)
        {
            return new StructureIndexRelative(structure);
        }

        /// <summary>
        /// Null or empty text gives null. Text that int.TryParse accepts gives an absolute index,
        /// so 12 yields offset 12. Any other text, such as Header, becomes a reference by that
        /// name.
        /// </summary>
        public static StructureIndex? Parse(
            string input)
        {
            if (string.IsNullOrEmpty(input))
                return null;

            if (int.TryParse(input, out var index))
                return new StructureIndexAbsolute(index);

            return new StructureIndexReference(new StructureReference(input));
        }

        public abstract bool IsReference { get; }
    }

    public sealed class StructureIndexReference : StructureIndex
    {
        public StructureReference Reference { get; }

        public StructureIndexReference(
            StructureReference reference)
        {
            Reference = reference;
        }

        public override bool IsReference => true;
    }

    public abstract class StructureIndexValue : StructureIndex
    {
        public StructureExpression Expression { get; }

        public StructureIndexValue(
            StructureExpression expression)
        {
            Expression = expression;
        }

        public override bool IsReference => false;
    }

    public sealed class StructureIndexAbsolute : StructureIndexValue
    {
        public int Value { get; }

        public StructureIndexAbsolute(
            int index)
            : base(StructureExpression.CreateConstant(index))
        {
            Value = index;
        }
    }

    public sealed class StructureIndexRelative : StructureIndexValue
    {
        public PacketStructure Structure { get; }

        public static explicit operator PacketStructure(
            StructureIndexRelative index)
        {
            return index.Structure;
        }

        /// <summary>
        /// The structure is kept both directly and inside Expression, so DependsOn on the
        /// expression finds it.
        /// </summary>
        public StructureIndexRelative(
            PacketStructure structure)
            : base(StructureExpression.CreateSimple(structure))
        {
            Structure = structure;
        }
    }
}
