using System.Linq;
using System.Collections.Generic;

using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketFieldValues;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.Fields;

namespace QuariTix.Toolbox.ParserStructures.PacketParser
{
    /// <summary>
    /// Base for checks attached to a parser unit. It carries no behaviour of its own.
    /// </summary>
    public abstract class PacketParserUnitValidator
    {

        protected PacketParserUnitValidator()
        {

        }
    }


    public class PacketParserUnitValidatorSync : PacketParserUnitValidator
    {
        public PacketStructure Structure { get; }
        public PacketFieldValue Sync { get; }
        public PacketBitField? BitField { get; }

        public PacketParserUnitValidatorSync(PacketStructure structure, PacketFieldValue syncValue)
        {
            Sync = syncValue;

            // A sync on a bit field is stored against the bit field's DataField, whose unit gives
            // the value, and the bit field is kept to mask that value.
            if (structure is PacketBitField bitField)
            {
                Structure = bitField.DataField;
                BitField = bitField;
            }
            else
            {
                Structure = structure;
            }
        }

        /// <summary>
        /// Checks the unit's value, reduced to the bit field's bits when the sync is on a bit field.
        /// </summary>
        public bool Check(object value) => Sync.Check(BitField is null ? value : BitField.GetMaskedShiftedValue(value));
    }


    public class PacketParserUnitValidatorChecksum : PacketParserUnitValidator
    {
        public PacketParserUnitValidatorChecksum()
        {

        }
    }

    public class PacketParserUnitValidatorCollection : PacketParserUnitValidator
    {

        private readonly IReadOnlyCollection<PacketParserUnitValidator> _validators;
        public PacketParserUnitValidatorCollection(IEnumerable<PacketParserUnitValidator> validators)
        {
            // ToArray takes a copy, so later changes to the source sequence are not seen.
            _validators = validators.ToArray();
        }


        /// <summary>
        /// Adding to an existing collection flattens it rather than nesting. A new array is built,
        /// so old keeps its own validators.
        /// </summary>
        public PacketParserUnitValidatorCollection(PacketParserUnitValidator old, PacketParserUnitValidator validator)
        {
            if (old is PacketParserUnitValidatorCollection o)
            {
                _validators = o.GetValidators()
                    .Append(validator)
                    .ToArray();
            }
            else
            {
                _validators = new PacketParserUnitValidator[] { old, validator };
            }
        }


        public IEnumerable<PacketParserUnitValidator> GetValidators()
        {
            return _validators;
        }
    }
}
