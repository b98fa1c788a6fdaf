/*
 * Splits a data type string such as INT32[1000] into its DataType and element count for XML
 * definition parsing.
 */
using System;
using System.Text.RegularExpressions;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.ParserStructures.MessageStructures;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
namespace QuariTix.Toolbox.DataPacket
{
    public class XmlUtils
    {
        #region REGEX DEFINITION
        /* Incoming string examples
        BOOL
        CHAR
        BYTE
        BYTE[]
        BYTE[10]
        INT32
        INT32[]
        INT32[1000]
        DOUBLE
        DOUBLE[]
        DOUBLE[2]
        MASK
        MASK[]
        MASK[8]
        CALENDAR
        CALENDAR[]
        CALENDAR[5]
        */
        protected static readonly Regex RegexPatternDataType = new(
            @"^(?<name>\w+)(?:\[\s*(?<length>(?:0[xX][a-fA-F0-9]+|[\+|-]?\d+)?)\s*\])?$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
        #endregion

        #region Protected Methods
        /// <summary>
        /// The name must be word characters, optionally followed by brackets holding a hex or
        /// signed decimal length, with spaces allowed inside the brackets and case ignored. Without
        /// brackets the length group fails and the count is 1, so DOUBLE gives the DOUBLE data type
        /// with length 1, while DOUBLE[2] passes "2" to StringParsers.Parse&lt;int&gt;. A pattern
        /// mismatch throws FormatException and an unknown name throws ArgumentOutOfRangeException.
        /// </summary>
        public static (DataType Type, int? Length) ParseTypeandLength(string datatypeStr, string nodeName)
        {
            var match = RegexPatternDataType.Match(datatypeStr);

            if (!match.Success)
                throw new FormatException("DataType of the given XML node does not have a valid format.");

            var elementType = DataType.GetDataType(match.Groups["name"].Value);

            if (elementType == null)
                throw new ArgumentOutOfRangeException(nameof(nodeName), "DataType of the given XML node does not correspond to an actual data type.");

            var lengthGroup = match.Groups["length"];

            int? length = lengthGroup.Success ? StringParsers.Parse<int>(lengthGroup.Value) : 1;

            return (elementType, length);
        }

        #endregion
    }
}
