using System.Collections;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.Extensions;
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

            // Children are numbered from 0 in order, which is the column each reads in a row.
            int index = 0;
            foreach (var item in Fields)
            {
                item.Index = index++;
                item.IsInFieldGroup = true;
                item.ParentFieldGroup = this;
            }

            // initialize size property
            Size = new SizeAbsolute(Fields.Sum(f => f.Size * f.Length));
        }

        /// <summary>
        /// Writes one row: an object[] whose element at each child's Index is that child's value.
        /// </summary>
        public override Span<byte> Serialize(object value)
        {
            object[] row = (object[])value;
            return Fields.Select(f => f.Serialize(row[f.Index]).ToArray()).Combine();
        }

        /// <summary>
        /// Reads one row into a dictionary keyed by child name, each child taking its Size times
        /// Length bytes in order.
        /// </summary>
        public override object Deserialize(ReadOnlySpan<byte> bytes)
        {
            var row = new Dictionary<string, object?>(Count);
            int offset = 0;
            foreach (var field in Fields)
            {
                int size = field.Size * field.Length;
                row.Add(field.Name, field.Deserialize(bytes.Slice(offset, size)));
                offset += size;
            }
            return row;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public IEnumerator<FieldBaseClass> GetEnumerator() => Fields.GetEnumerator();

        /// <summary>
        /// Enumerates Fields on every call.
        /// </summary>
        public int Count => Fields.Count();
    }
}
