using System.Linq;
using System.Text;

using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;

namespace QuariTix.Toolbox.PacketStructures.Metrics
{
    /// <summary>
    /// A definite length described by a StructureExpression. IsConstant follows the expression, so
    /// an instance is constant only while its expression is.
    /// </summary>
    public record StructureLengthValue : StructureLength
    {
        /// <summary>
        /// This is not readonly because Expression has a setter. Assigning a new expression changes
        /// the result of Equals and GetHashCode, so do not do it while an instance is used as a
        /// dictionary key or set member.
        /// </summary>
        private StructureExpression _expression;

        #region Overrides

        /// <inheritdoc/>
        protected override Type EqualityContract => typeof(StructureLengthValue);

        /// <inheritdoc/>
        public override bool IsReference => false;

        /// <inheritdoc/>
        public override bool IsDefinite => true;

        /// <inheritdoc/>
        public override bool IsConstant => Expression.IsConstant;
        #endregion

        public StructureExpression Expression
        {
            get => _expression;
            set => _expression = value;
        }

        #region Operators
        /// <summary>
        /// Each operator returns a new StructureLengthValue built from the combined expressions.
        /// The result is never a StructureLengthAbsolute, even when both operands are. Call
        /// Simplify to fold a constant result back.
        /// </summary>
        public static StructureLengthValue operator + (StructureLengthValue length) => new StructureLengthValue(+length.Expression);
        public static StructureLengthValue operator - (StructureLengthValue length) => new StructureLengthValue(-length.Expression);
        public static StructureLengthValue operator + (StructureLengthValue left, StructureLengthValue right) => new StructureLengthValue(left.Expression + right.Expression);
        public static StructureLengthValue operator - (StructureLengthValue left, StructureLengthValue right) => new StructureLengthValue(left.Expression - right.Expression);
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="StructureLengthValue"/> class.
        /// </summary>
        /// <param name="expression">An expression that resolves to an integral value.</param>
        protected StructureLengthValue(StructureExpression expression)
        {
            // The constructor is protected, so instances come only from derived records or the
            // operators above.
            Expression = expression;
        }

        /// <summary>
        /// Returns this when the length is not constant (a relative length never is, whatever its
        /// expression) or the instance is already absolute.
        /// Otherwise it wraps the constant in a new StructureLengthAbsolute. For example, if the
        /// sum of absolute 4 and absolute 6 yields a constant expression of 10, Simplify gives an
        /// absolute length with Value 10.
        /// </summary>
        public StructureLengthValue Simplify()
        {
            if(!IsConstant || this is StructureLengthAbsolute)
                return this;

            return new StructureLengthAbsolute(Expression.Constant);
        }

        /// <summary>
        /// Determines if this expression depends (in either its positive or its negative side) on the given structure.
        /// </summary>
        /// <param name="structure">The structure to check for dependency.</param>
        /// <returns>
        /// True, if this expression depends on the given structure; otherwise, false.
        /// </returns>
        public bool DependsOn(PacketStructure structure) => Expression.DependsOn(structure);

        /// <summary>
        /// Determines if this expression depends (in either its positive or its negative side) on any 
        /// one of the given structures.
        /// </summary>
        /// <param name="structures">The structures to check for dependency.</param>
        /// <returns>
        /// True, if this expression depends on any one of the given structures; otherwise, false.
        /// </returns>
        public bool DependsOn(System.Collections.Generic.IEnumerable<PacketStructure> structures) => Expression.DependsOn(structures);

        #region Overrides
        /// <inheritdoc/>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("StructureLengthValue");
            stringBuilder.Append(" { ");
            if(PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <inheritdoc/>
        protected override bool PrintMembers(StringBuilder builder)
        {
            if(base.PrintMembers(builder))
                builder.Append(", ");
            // The Append(object) overload writes the expression's ToString.
            builder.Append("Expression = "); builder.Append(Expression);
            return true;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            int hashCode = base.GetHashCode();
            // Only the expression is hashed here. Derived records fold their own fields in on top
            // of this value.
            hashCode = (hashCode * -1521134295) + System.Collections.Generic.EqualityComparer<StructureExpression>.Default.GetHashCode(_expression);
            return hashCode;
        }

        /// <inheritdoc/>
        public virtual bool Equals(StructureLengthValue? other) => (object)this == other || (base.Equals(other) && System.Collections.Generic.EqualityComparer<StructureExpression>.Default.Equals(_expression, other._expression));

        /// <remarks>
        /// Initializes a new instance of the <see cref="StructureLengthValue"/> class.
        /// </remarks>
        /// <param name="original">The instance being copied.</param>
        protected StructureLengthValue(StructureLengthValue original) : base(original)
        {
            // The copy assigns the same expression reference. It does not build a new expression.
            _expression = original._expression;
        }
        #endregion Overrides
    }

    /// <summary>
    /// A fixed byte count. The base expression is a constant made from the same number, so the
    /// instance is definite and constant, and _length mirrors that constant.
    /// </summary>
    public sealed record StructureLengthAbsolute : StructureLengthValue
    {
        private readonly int _length;

        /// <inheritdoc/>
        protected override Type EqualityContract => typeof(StructureLengthAbsolute);

        /// <summary>
        /// Gets the length of the structure.
        /// </summary>
        /// <value>The absoluted value of the length of the structure.</value>
        public int Value => _length;

        /// <summary>
        /// Initializes a new instance of the <see cref="StructureLengthAbsolute"/> class.
        /// </summary>
        /// <param name="length">The length in bytes.</param>
        public StructureLengthAbsolute(int length) : base(StructureExpression.CreateConstant(length))
        {
            // Both _length and the base expression take part in equality, so they agree only as
            // long as Expression is not reassigned.
            _length = length;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("StructureLengthAbsolute");
            stringBuilder.Append(" { ");
            if(PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <inheritdoc/>
        protected override bool PrintMembers(StringBuilder builder)
        {
            if(base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append("Value = "); builder.Append(Value.ToString());
            return true;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            int hashCode = base.GetHashCode();
            // Adds the length on top of the base hash, in the same order that Equals checks.
            hashCode = (hashCode * -1521134295) + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_length);
            return hashCode;
        }

        /// <inheritdoc/>
        public bool Equals(StructureLengthAbsolute? other) => (object)this == other || (base.Equals(other) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(_length, other.Value));

        /// <remarks>
        /// Initializes a new instance of the <see cref="StructureLengthAbsolute"/> class.
        /// </remarks>
        /// <param name="original">The instance being copied.</param>
        private StructureLengthAbsolute(StructureLengthAbsolute original) : base(original)
        {
            // Copies the mirrored length alongside the base copy of the expression.
            _length = original._length;
        }
    }

    /// <summary>
    /// A length measured over the sub range Start to End of a PacketField. Its base expression
    /// starts as CreateNull, so DependsOn and GetRelatedStructures see only what is later assigned
    /// to Expression, not Structure, Start or End.
    /// </summary>
    public sealed record StructureLengthRelative : StructureLengthValue
    {
        private readonly PacketField _structure;
        private readonly StructureIndex _end;
        private readonly StructureIndex _start;

        /// <inheritdoc/>
        protected override Type EqualityContract => typeof(StructureLengthRelative);

        /// <summary>
        /// Never constant: the expression holds only a delta to the referenced field's value.
        /// </summary>
        public override bool IsConstant => false;

        /// <summary>
        /// Gets the structure with which to compute the length.
        /// </summary>
        public PacketField Structure => _structure;

        public StructureIndex Start => _start;

        public StructureIndex End => _end;

        /// <summary>
        /// Initializes a new instance of the <see cref="StructureLengthRelative"/> class.
        /// </summary>
        /// <param name="field">The structure with which to compute this length.</param>
        /// <param name="start">The start element of the sub range of the given structure to be evaluated.</param>
        /// <param name="end">The end element of the sub range of the given structure to be evaluated.</param>
        public StructureLengthRelative(PacketField field, StructureIndex start, StructureIndex end) : base(StructureExpression.CreateNull())
        {
            // The arguments are stored unchecked. A null field or an inverted range is accepted.
            _start     = start;
            _end       = end;
            _structure = field;
        }

        /// <summary>
        /// Retrieves all structures the current instance evaluates.
        /// </summary>
        /// <returns>
        /// An enumerable collection of related structures.
        /// </returns>
        public System.Collections.Generic.IEnumerable<PacketStructure> GetRelatedStructures() => Expression.GetPositiveSide().Union(Expression.GetNegativeSide());

        /// <inheritdoc/>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("StructureLengthRelative");
            stringBuilder.Append(" { ");
            if(PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <inheritdoc/>
        protected override bool PrintMembers(StringBuilder builder)
        {
            if(base.PrintMembers(builder))
                builder.Append(", ");
            // The structure is printed through its own ToString.
            builder.Append("Structure = "); builder.Append(Structure);
            builder.Append(", ");
            builder.Append("Start = "); builder.Append(Start);
            builder.Append(", ");
            builder.Append("End = "); builder.Append(End);
            return true;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            int hashCode = base.GetHashCode();
            // The field, start and end are folded in the same order that Equals compares them.
            hashCode = (hashCode * -1521134295) + System.Collections.Generic.EqualityComparer<PacketField>.Default.GetHashCode(_structure);
            hashCode = (hashCode * -1521134295) + System.Collections.Generic.EqualityComparer<StructureIndex>.Default.GetHashCode(_start);
            hashCode = (hashCode * -1521134295) + System.Collections.Generic.EqualityComparer<StructureIndex>.Default.GetHashCode(_end);
            return hashCode;
        }

        /// <inheritdoc/>
        public bool Equals(StructureLengthRelative? other) =>
            (object)this == other || ((base.Equals(other) && System.Collections.Generic.EqualityComparer<PacketField>.Default.Equals(_structure, other._structure)) && System.Collections.Generic.EqualityComparer<StructureIndex>.Default.Equals(_start, other._start)) && System.Collections.Generic.EqualityComparer<StructureIndex>.Default.Equals(_end, other._end);

        /// <remarks>
        /// Initializes a new instance of the <see cref="StructureLengthRelative"/> class.
        /// </remarks>
        /// <param name="original">The instance being copied.</param>
        private StructureLengthRelative(StructureLengthRelative original) : base(original)
        {
            // Copies the three fields used by Equals, keeping the same referenced field.
            _structure = original._structure;
            _start     = original._start;
            _end       = original._end;
        }
    }
}
