/*
 * Models a packet length symbolically as a fixed byte count plus the lengths of some structures
 * minus the lengths of others, so lengths known only at parse time can still be added, negated and
 * compared. Operators build new instances instead of changing one, and every construction goes
 * through the three-argument constructor, which cancels structures found on both sides. Simplify
 * and the explicit int conversion yield the PacketParserUnitLengthConstant subtype for lengths
 * with no structure terms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using QuariTix.Toolbox.Extensions;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;


namespace QuariTix.Toolbox.ParserStructures.PacketParser
{
    public record PacketParserUnitLength
    {
        /// <summary>
        /// An instance of the base type, not of the Constant subtype; Simplify on it returns a
        /// PacketParserUnitLengthConstant.
        /// </summary>
        public readonly static PacketParserUnitLength Zero = new PacketParserUnitLength(0);

        public readonly IReadOnlyCollection<PacketStructure> _positive;
        public readonly IReadOnlyCollection<PacketStructure> _negative;
        private readonly int _constant;
        public int Constant => _constant;
        /// <summary>
        /// True only when a structure term survives cancellation; a nonzero constant alone never
        /// makes a length variable.
        /// </summary>
        public bool IsVariable => _positive.Any() || _negative.Any();


        /// <summary>
        /// Except yields distinct elements, so a structure on both sides is removed from both and
        /// repeats on one side collapse to one; e.g. positive [X, X, Y] with negative [X] leaves
        /// positive [Y] and negative empty.
        /// </summary>
        public PacketParserUnitLength(IEnumerable<PacketStructure> positive, IEnumerable<PacketStructure> negative, int constant)
        {
            _positive = positive.Except(negative).ToList();
            _negative = negative.Except(positive).ToList();
            _constant = constant;
        }



        public PacketParserUnitLength(IEnumerable<PacketStructure> positive, IEnumerable<PacketStructure> negative)
            : this(positive, negative, 0) { }


        public PacketParserUnitLength(IEnumerable<PacketStructure> positive, int constant)
            : this(positive, Enumerable.Empty<PacketStructure>(), constant) { }


        public PacketParserUnitLength(PacketStructure structure, int constant)
            : this(structure.Yield(), constant) { }


        public PacketParserUnitLength(IEnumerable<PacketStructure> positive)
            : this(positive, Enumerable.Empty<PacketStructure>(), 0) { }


        public PacketParserUnitLength(PacketStructure structure)
            : this(structure.Yield()) { }


        public PacketParserUnitLength(int constant)
            : this(Enumerable.Empty<PacketStructure>(), Enumerable.Empty<PacketStructure>(), constant) { }


        public override string ToString()
        {
            if (_positive.Any() is false && _negative.Any() is false)
            {
                return Constant.ToString();
            }

            var builder = new StringBuilder();

            if (_positive.Any())
            {
                builder.Append($"({string.Join<string>('+', _positive.Select(structure => structure.Name))})");
            }

            if (_negative.Any())
            {
                builder.Append($"-({string.Join<string>('+', _negative.Select(structure => structure.Name))})");
            }

            // The sign is always printed and zero shows as +0; e.g. positive [A, B], negative [C],
            // constant 4 gives (A+B)-(C)+4.
            builder.Append($"{Constant:+#;-#;+0}");

            return builder.ToString();
        }



        /// <summary>
        /// Drops every structure term and returns only the constant.
        /// </summary>
        public static explicit operator int(PacketParserUnitLength length) => length.Constant;
        public static explicit operator PacketParserUnitLength(int length) => new PacketParserUnitLengthConstant(length);
        /// <summary>
        /// Negation swaps the two sides and negates the constant.
        /// </summary>
        public static PacketParserUnitLength operator -(PacketParserUnitLength a) => new PacketParserUnitLength(a.GetNegativeSide(), a.GetPositiveSide(), -a.Constant);
        public static PacketParserUnitLength operator +(PacketParserUnitLength a) => new PacketParserUnitLength(a.GetPositiveSide(), a.GetNegativeSide(), a.Constant);
        /// <summary>
        /// Union keeps each structure once per side, so a structure on both operands' positive
        /// sides counts once while the two constants still add.
        /// </summary>
        public static PacketParserUnitLength operator +(PacketParserUnitLength a, PacketParserUnitLength b) => new PacketParserUnitLength(a.GetPositiveSide().Union(b.GetPositiveSide()), a.GetNegativeSide().Union(b.GetNegativeSide()), a.Constant + b.Constant);
        /// <summary>
        /// Subtraction joins b's negative terms to a's positive ones and vice versa; e.g. a = (X)+2
        /// and b = (X)+5 put X on both sides, which the constructor cancels, leaving constant -3.
        /// </summary>
        public static PacketParserUnitLength operator -(PacketParserUnitLength a, PacketParserUnitLength b) => new PacketParserUnitLength(a.GetPositiveSide().Union(b.GetNegativeSide()), a.GetNegativeSide().Union(b.GetPositiveSide()), a.Constant - b.Constant);


        public IEnumerable<PacketStructure> GetPositiveSide() => _positive;
        public IEnumerable<PacketStructure> GetNegativeSide() => _negative;


        /// <summary>
        /// Looks at the sides after cancellation, so a structure that cancelled out is not reported
        /// as a dependency.
        /// </summary>
        public bool DependsOn(PacketStructure structure)
            => _positive.Contains(structure) || _negative.Contains(structure);


        public bool DependsOn(IEnumerable<PacketStructure> structures)
            => _positive.Intersect(structures).Any() || _negative.Intersect(structures).Any();


        /// <summary>
        /// Returns this while a structure term remains; otherwise a PacketParserUnitLengthConstant
        /// carrying the same constant.
        /// </summary>
        public PacketParserUnitLength Simplify()
        {
            if (IsVariable)
            {
                return this;
            }
            else
            {
                return new PacketParserUnitLengthConstant(Constant);
            }
        }


        /// <summary>
        /// Absolute entries fold into the constant, subtracted on the negative side, and relative
        /// entries become structure terms; other StructureLength kinds are skipped. E.g. positive
        /// [absolute 4, relative H] with negative [absolute 1] gives (H)+3.
        /// </summary>
        public static PacketParserUnitLength FromPacketLengths(IEnumerable<StructureLength> positive, IEnumerable<StructureLength> negative)
        {
            var positiveStructResults = new List<PacketStructure>();
            var negativeStructResults = new List<PacketStructure>();

            int constant = 0;

            foreach (var length in positive)
            {
                if (length is StructureLengthAbsolute la)
                {
                    constant += la.Value;
                }
                else if (length is StructureLengthRelative lr)
                {
                    positiveStructResults.Add(lr.Structure);
                }
            }

            foreach (var length in negative)
            {
                if (length is StructureLengthAbsolute la)
                {
                    constant -= la.Value;
                }
                else if (length is StructureLengthRelative lr)
                {
                    negativeStructResults.Add(lr.Structure);
                }
            }

            return new PacketParserUnitLength(positiveStructResults, negativeStructResults, constant);
        }
    }



    public record PacketParserUnitLengthConstant : PacketParserUnitLength
    {
        public PacketParserUnitLengthConstant(int constant)
            : base(constant) { }

    }
}
