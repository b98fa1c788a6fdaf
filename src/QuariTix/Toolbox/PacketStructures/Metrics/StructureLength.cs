/*
 * Base record for lengths. It holds shared Zero and Null instances and a conversion to int that
 * reads only constant value lengths. Parse turns length text into either an absolute length or a
 * named reference with optional start and end indices.
 */
using System;
using System.Text.RegularExpressions;

using QuariTix.Toolbox.Utilities;


namespace QuariTix.Toolbox.PacketStructures.Metrics
{
    public abstract record StructureLength
    {
        public static readonly StructureLengthValue Zero = new StructureLengthAbsolute(0);
        public static readonly StructureLengthIndefinite Null = new StructureLengthIndefinite();


        /// <summary>
        /// Any length that is not a constant value, including Null or a reference, converts to 0.
        /// </summary>
        public static explicit operator int(
            StructureLength length)
        {
            if (length is StructureLengthValue valueLength && valueLength.IsConstant)
                return valueLength.Expression.Constant;

            return 0;
        }

        public static explicit operator StructureLength(
            int length)
        {
            return new StructureLengthAbsolute(length);
        }

        public static StructureLength? Parse(
            string input)
        {
            if (string.IsNullOrEmpty(input))
                return null;

            var match = RegexPatternLength.Match(input);

            var absoluteGroup = match.Groups[@"absolute"];
            if (absoluteGroup.Success)
            {
                var value = StringParsers.Parse<int>(absoluteGroup.Value);
                if (value is not null)
                    return new StructureLengthAbsolute(value.Value);
            }

            var relativeGroup = match.Groups[@"relative"];
            // Reached when the regex did not match at all or when the absolute text failed to
            // parse; both cases end in FormatException.
            if (!relativeGroup.Success)
                throw new FormatException();

            // A bound missing from the text leaves an empty group, which StructureIndex.Parse
            // turns into null: Payload[2..] gives start index 2 and end null, and Payload alone
            // gives null for both.
            var startIndex = StructureIndex.Parse(match.Groups[@"start"].Value);
            var endIndex = StructureIndex.Parse(match.Groups[@"end"].Value);

            return new StructureLengthReference(new StructureReference(relativeGroup.Value), startIndex, endIndex);
        }

        protected static readonly Regex RegexPatternLength = new(
            @"^(?:(?<absolute>0[xX][a-fA-F0-9]+|\d+)|(?:(?<relative>[a-zA-Z_][a-zA-Z0-9_]*)(?:\[(?<start>@?\w+)?\.\.(?<end>\w+)?\])?))$");

        public abstract bool IsReference { get; }
        public abstract bool IsDefinite { get; }
        public abstract bool IsConstant { get; }


        protected StructureLength()
        {
        }
    }
}
