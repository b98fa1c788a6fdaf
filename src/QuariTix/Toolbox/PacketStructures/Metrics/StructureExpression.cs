/*
 * Models a length or offset as a signed sum: the structures in the positive set, minus those in
 * the negative set, plus an integer constant. The constructor keeps each structure on at most one
 * side and cancels any that appear on both. Every operator rebuilds its result through that
 * constructor, so cancellation happens on each combination. The factory methods create the three
 * subclasses, whose behaviour differs from the base only in IsConstant. ToString renders the sum
 * as text such as A-(B+C)-2.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using PacketStructure = QuariTix.Toolbox.PacketStructures.PacketUtilities.PacketStructure;

using QuariTix.Toolbox.Extensions;


namespace QuariTix.Toolbox.PacketStructures.Metrics
{
    public class StructureExpression
    {
        protected ICollection<PacketStructure> _positive;
        protected ICollection<PacketStructure> _negative;

        public int Constant { get; }
        /// <summary>
        /// True when neither side holds a structure. Subclasses override it, and
        /// StructureExpressionNull reports false even though it holds none.
        /// </summary>
        public virtual bool IsConstant => !_positive.Any() && !_negative.Any();


        public StructureExpression(
            IEnumerable<PacketStructure> positive,
            IEnumerable<PacketStructure> negative,
            int constant)
        {
            // Except returns the distinct elements that are not in the other sequence, so a
            // structure on both sides drops out of both: positive {A,B} with negative {B,C} leaves
            // {A} and {C}. ToArray fixes the result, so later changes to the caller's sequences do
            // not show through.
            _positive = positive.Except(negative).ToArray();
            _negative = negative.Except(positive).ToArray();

            Constant = constant;
        }

        public static StructureExpressionSimple CreateSimple(
            PacketStructure structure)
        {
            return new StructureExpressionSimple(structure);
        }

        public static StructureExpressionSimple CreateSimple(
            PacketStructure structure,
            int constant)
        {
            return new StructureExpressionSimple(structure, constant);
        }

        public static StructureExpressionConstant CreateConstant(
            int constant)
        {
            return new StructureExpressionConstant(constant);
        }

        public static StructureExpressionNull CreateNull()
        {
            return new StructureExpressionNull();
        }


        public override string ToString()
        {
            if (!_positive.Any() && !_negative.Any())
                return $"{Constant}";

            var builder = new StringBuilder();

            // Several structures on one side are grouped in parentheses, so positive {A,B} with
            // negative {C} renders as (A+B)-C.
            if (_positive.HaveMultipleItems())
                builder.Append($"({string.Join('+', _positive.Select(structure => structure.Name))})");
            else if (_positive.Any())
                builder.Append(_positive.First().Name);

            if (_negative.HaveMultipleItems())
                builder.Append($"-({string.Join('+', _negative.Select(structure => structure.Name))})");
            else if (_negative.Any())
                builder.Append($"-{_negative.First().Name}");

            // The format +#;-#;+0 always prints a sign, and a zero constant is skipped after
            // structure names: A with constant 0 renders as A, and A with constant -2 as A-2.
            if (Constant != 0 || (!_positive.Any() && !_negative.Any()))
                builder.Append($"{Constant:+#;-#;+0}");

            return builder.ToString();
        }

        public static StructureExpression operator -(
            StructureExpression a)
        {
            // Negation swaps the sides and negates the constant. Like every operator here, it
            // returns a plain StructureExpression, so a subclass's IsConstant override is not
            // carried over.
            return new(a.GetNegativeSide(), a.GetPositiveSide(), -a.Constant);
        }

        public static StructureExpression operator +(
            StructureExpression a)
        {
            return new(a.GetPositiveSide(), a.GetNegativeSide(), a.Constant);
        }

        public static StructureExpression operator +(
            StructureExpression a,
            StructureExpression b)
        {
            return new(
                a.GetPositiveSide().Union(b.GetPositiveSide()),
                a.GetNegativeSide().Union(b.GetNegativeSide()),
                a.Constant + b.Constant);
        }

        public static StructureExpression operator -(
            StructureExpression a,
            StructureExpression b)
        {
            // Subtraction joins b's negative side to a's positive side and b's positive side to
            // a's negative side, and then the constructor cancels the overlap: (A-B+1)-(A+2) gives
            // positive {A} and negative {B,A}, which reduces to -B with constant -1.
            return new(
                a.GetPositiveSide().Union(b.GetNegativeSide()),
                a.GetNegativeSide().Union(b.GetPositiveSide()),
                a.Constant - b.Constant);
        }

        public IEnumerable<PacketStructure> GetPositiveSide()
        {
            return _positive;
        }

        public IEnumerable<PacketStructure> GetNegativeSide()
        {
            return _negative;
        }

        public bool DependsOn(
            PacketStructure structure)
        {
            return _positive.Contains(structure) ||
                _negative.Contains(structure);
        }

        /// <summary>
        /// True if any given structure occurs on either side; a structure removed by cancellation
        /// does not count.
        /// </summary>
        public bool DependsOn(
            IEnumerable<PacketStructure> structures)
        {
            return _positive.Intersect(structures).Any() ||
                _negative.Intersect(structures).Any();
        }


        public static readonly StructureExpression Zero = CreateConstant(0);
    }


    public class StructureExpressionSimple : StructureExpression
    {
        /// <summary>
        /// Gives the same answer as the base test, because both constructors leave the negative
        /// side empty.
        /// </summary>
        public override bool IsConstant => !_positive.Any();


        public StructureExpressionSimple(
            PacketStructure structure,
            int constant)
            : base(structure.Yield(), Enumerable.Empty<PacketStructure>(), constant)
        {
        }

        public StructureExpressionSimple(
            PacketStructure structure)
            : base(structure.Yield(), Enumerable.Empty<PacketStructure>(), 0)
        {
        }
    }

    public class StructureExpressionConstant : StructureExpression
    {
        public override bool IsConstant => true;


        public StructureExpressionConstant(int constant)
            : base(Enumerable.Empty<PacketStructure>(), Enumerable.Empty<PacketStructure>(), constant)
        {
        }
    }

    public class StructureExpressionNull : StructureExpression
    {
        public override bool IsConstant => false;


        public StructureExpressionNull()
            : base(Enumerable.Empty<PacketStructure>(), Enumerable.Empty<PacketStructure>(), 0)
        {
        }
    }
}
