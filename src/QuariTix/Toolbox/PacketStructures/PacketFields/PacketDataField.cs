/*
 * A plain data field that can carry bit fields defined over its value and can be cloned with a
 * different length.
 */
using System;
using System.Collections.Generic;

using QuariTix.Toolbox.Utilities;

using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.BaseStructures.DataTypes;


namespace QuariTix.Toolbox.PacketStructures.PacketFields
{
    public class PacketDataField : PacketField
    {
        public PacketDataField(
            string name,
            DataType type,
            StructureLength length,
            bool isBigEndian = false)
            : base(name, type, length, isBigEndian)
        {
        }

        public PacketDataField(
            string name,
            StructureTypeDescriptor typeDescriptor,
            bool isBigEndian)
            : this(name, typeDescriptor.Type, typeDescriptor.Length, isBigEndian)
        {
        }

        public PacketDataField DefineBitFields(
            IEnumerable<PacketBitField> bitFields)
        {
            // Replaces the bit fields rather than adding to them, so an empty sequence removes
            // them all; the field is returned for chaining.
            _bitFields.Clear();

            foreach (var bitField in bitFields)
                _bitFields.Add(bitField);

            return this;
        }

        public IEnumerable<PacketBitField> GetBitFields()
        {
            // Returns the collection itself, so a later DefineBitFields call shows through to
            // results taken earlier.
            return _bitFields;
        }

        public PacketDataField Clone(
            StructureLengthValue? length = null)
        {
            // The byte order goes to the constructor, which picks the serializers by it.
            var clone = new PacketDataField(Name, Type, length ?? Length, IsBigEndian);

            // The clone keeps the container but starts with no bit fields and no attributes, since
            // neither is copied.
            clone.SetContainer(Container);

            return clone;
        }

        private readonly ICollection<PacketBitField> _bitFields = new List<PacketBitField>();
    }
}
