using System.Text;

using QuariTix.Toolbox.PacketStructures.PacketUtilities;

namespace QuariTix.Toolbox.PacketStructures.Metrics
{
    /// <summary>
    /// A length taken from the sub range Start to End of a referenced structure. It is always
    /// definite and never constant, because its value comes from that structure.
    /// </summary>
    public sealed record StructureLengthReference : StructureLength
    {
        private readonly StructureReference _reference;
        private readonly StructureIndex     _end;
        private readonly StructureIndex     _start;

        /// <inheritdoc/>
        protected override Type EqualityContract => typeof(StructureLengthReference);

        /// <inheritdoc/>
        public override bool IsReference => true;

        /// <inheritdoc/>
        public override bool IsDefinite => true;

        /// <inheritdoc/>
        public override bool IsConstant => false;

        public StructureReference Reference => _reference;

        public StructureIndex Start => _start;

        public StructureIndex End => _end;

        /// <summary>
        /// Initializes a new instance of the <see cref="StructureLengthReference"/> class.
        /// </summary>
        /// <param name="reference">The structure with which to compute this length.</param>
        /// <param name="start">The start element of the sub range of the given structure to be evaluated.</param>
        /// <param name="end">The end element of the sub range of the given structure to be evaluated.</param>
        public StructureLengthReference(StructureReference reference, StructureIndex start, StructureIndex end)
        {
            // The arguments are stored as given. None is checked for null, and Start may come
            // after End.
            _start     = start;
            _end       = end;
            _reference = reference;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("StructureLengthReference");
            stringBuilder.Append(" { ");
            // This PrintMembers always returns true, so a space always comes before the closing
            // brace.
            if(PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <inheritdoc/>
        protected override bool PrintMembers(StringBuilder builder)
        {
            // The comma is added only when the base record actually printed members.
            if(base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append("Reference = "); builder.Append(Reference.ToString());
            builder.Append(", ");
            builder.Append("Start = "); builder.Append(Start);
            builder.Append(", ");
            builder.Append("End = "); builder.Append(End);
            return true;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // The members are folded in a fixed order with the multiplier -1521134295. Equals
            // compares the same three members, so equal instances hash alike. Overflow wraps in
            // the default unchecked context.
            int hashCode = base.GetHashCode();
            hashCode = (hashCode * -1521134295) + System.Collections.Generic.EqualityComparer<StructureReference>.Default.GetHashCode(_reference);
            hashCode = (hashCode * -1521134295) + System.Collections.Generic.EqualityComparer<StructureIndex>.Default.GetHashCode(_start);
            hashCode = (hashCode * -1521134295) + System.Collections.Generic.EqualityComparer<StructureIndex>.Default.GetHashCode(_end);
            return hashCode;
        }

        /// <inheritdoc/>
        public bool Equals(StructureLengthReference? other) =>
            (object)this == other || ((base.Equals(other) && System.Collections.Generic.EqualityComparer<StructureReference>.Default.Equals(_reference, other._reference)) && System.Collections.Generic.EqualityComparer<StructureIndex>.Default.Equals(_start, other._start)) && System.Collections.Generic.EqualityComparer<StructureIndex>.Default.Equals(_end, other._end);

        /// <remarks>
        /// Initializes a new instance of the <see cref="StructureLengthReference"/> class.
        /// </remarks>
        /// <param name="original">The instance being copied.</param>
        private StructureLengthReference(StructureLengthReference original) : base(original)
        {
            // The copy constructor behind with-expressions. It assigns the same three fields that
            // Equals and GetHashCode read.
            _reference = original._reference;
            _start     = original._start;
            _end       = original._end;
        }
    }
}
