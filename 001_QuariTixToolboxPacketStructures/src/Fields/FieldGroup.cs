using System.Collections;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.PacketStructures.FieldBase;

namespace QuariTix.Toolbox.PacketStructures.Fields
{
    /// <summary>
    /// A named sequence of child fields, treated as one field whose size is the sum of its
    /// children.
    /// </summary>
    public class FieldGroup : FieldBaseClass, IReadOnlyCollection<FieldBaseClass>
    {
        public IEnumerable<FieldBaseClass> Fields;

        public FieldGroup(string name, ByteOrder payloadByteOrder, IEnumerable<FieldBaseClass> _fields) : base(name, payloadByteOrder)
        {
            // Fields is kept as given and enumerated again for the size sum and for Count. The
            // size is each child's Size times its Length: two 2-byte fields and a 4-byte field
            // with Length 3 give 16. A child with a null Size throws in the implicit int
            // conversion.
            Fields = _fields;

            foreach (var item in Fields)
            {
                item.IsInFieldGroup = true;
                item.ParentFieldGroup = this;
            }

            // initialize size property
            Size = new SizeAbsolute(Fields.Sum(f => f.Size * f.Length));
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public IEnumerator<FieldBaseClass> GetEnumerator() => Fields.GetEnumerator();

        /// <summary>
        /// Enumerates Fields on every call.
        /// </summary>
        public int Count => Fields.Count();
    }
}
