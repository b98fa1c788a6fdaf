/*
 * Repeats one data type Length times, or any number of times when Length is -1, writing elements
 * back to back and reading them into records named after the field and position.
 */
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.PacketStructures.FieldBase;

namespace QuariTix.Toolbox.PacketStructures.Fields
{
    public class ArrayField : FieldBaseClass
    {
        private readonly DataClass _data;

        public ArrayField(string name, ByteOrder payloadByteOrder, DataType dataType, int length)
            : base(name, payloadByteOrder)
        {
            _data = new DataClass(dataType);
            Length = length;
            // Length -1 marks a variable count; Size is then null, so IsVariableSize is true,
            // TotalSize returns 0 and item width falls back to DataType.Size.
            if (IsVariableLength)
                Size = null;
            else
                Size = new SizeAbsolute(dataType.Size);
            DataType = _data.type;
        }

        public override Span<byte> Serialize(object value)
        {
            Span<byte> bytes;
            if (value is System.Collections.IEnumerable array)
            {
                IEnumerable<object> castedArray = array.Cast<object>();

                int itemSize = IsVariableSize ? DataType.Size : Size.Value;
                int arrayLength = IsVariableLength ? castedArray.Count() : Length;
                // Example: Length 3 of a 2-byte type gives a 6-byte buffer with elements at
                // offsets 0, 2 and 4; in variable mode five given elements give 10 bytes.
                bytes = new byte[itemSize * arrayLength];

                int offset = 0;
                int elementCount = 0;
                // Take stops at arrayLength; if fewer elements are supplied, their slots in the
                // buffer stay zero.
                foreach (object element in castedArray.Take(arrayLength))
                {
                    if (elementCount == Length)
                        throw new ArgumentException("given array does not have enuf elements");
                    _data.Serialize(element, ByteOrder).CopyTo(bytes.Slice(offset));
                    offset += itemSize;
                    ++elementCount;
                }
            }
            else
                throw new ArgumentException("Input is not an array");

            return bytes;
        }

        public override object Deserialize(ReadOnlySpan<byte> bytes)
        {
            int itemSize = IsVariableSize ? DataType.Size : Size.Value;
            int arrayLength = Length;
            // The count comes from the input: 7 bytes of 2-byte items gives 3 records and the last
            // byte is not read.
            if (IsVariableLength)
                arrayLength = bytes.Length / itemSize;

            object[] records = new object[arrayLength];
            for (int i = 0; i < arrayLength; i++)
            {
                ReadOnlySpan<byte> itembytes = bytes.Slice(i * itemSize, itemSize);
                // Each record is named like "Name - 2" for the element at position 2.
                records[i] = new MessageDataRecord($"{Name} - {i}",
                                                _data.type.BaseType,
                                                _data.Deserialize(itembytes, ByteOrder));
            }
            return records;
        }
    }
}
