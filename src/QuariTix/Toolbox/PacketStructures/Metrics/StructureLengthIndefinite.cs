/*
 * Length with no definite value, where all three flags read false. It adds no members, so equality
 * and hashing rest on the base record and EqualityContract, and ToString prints only the type name
 * and base members.
 */
using System.Text;

namespace QuariTix.Toolbox.PacketStructures.Metrics
{
    public sealed record StructureLengthIndefinite : StructureLength
    {
        /// <inheritdoc/>
        protected override Type EqualityContract => typeof(StructureLengthIndefinite);

        /// <inheritdoc/>
        public override bool IsReference => false;

        /// <inheritdoc/>
        public override bool IsDefinite => false;

        /// <inheritdoc/>
        public override bool IsConstant => false;

        /// <inheritdoc/>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("StructureLengthIndefinite");
            stringBuilder.Append(" { ");
            // The trailing space goes in only when PrintMembers reports it wrote something, giving
            // "StructureLengthIndefinite { }" when it did not.
            if(PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <inheritdoc/>
        protected override bool PrintMembers(StringBuilder builder) => base.PrintMembers(builder);

        /// <inheritdoc/>
        public override int GetHashCode() => base.GetHashCode();

        /// <inheritdoc/>
        public bool Equals(StructureLengthIndefinite? other) => (object)this == other || base.Equals(other);

        /// <remarks>
        /// Initializes a new instance of the <see cref="StructureLengthIndefinite"/> class.
        /// </remarks>
        /// <param name="original">The instance being copied.</param>
        private StructureLengthIndefinite(StructureLengthIndefinite original) : base(original)
            {}

        /// <summary>
        /// Takes no arguments because this kind of length carries no reference, range or
        /// expression.
        /// </summary>
        public StructureLengthIndefinite()
        { }
    }
}
