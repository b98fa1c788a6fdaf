using QuariTix.Toolbox.BaseStructures.DataTypes;

namespace QuariTix.Toolbox.PacketStructures.Fields
{
    /// <summary>
    /// Pairs a DataType with serialization that respects byte order.
    /// </summary>
    internal class DataClass
    {
        public DataType type;

        public Span<byte> Serialize(object value, ByteOrder byteOrder)
        {
            // The buffer is always exactly type.Size bytes. The serializer flag is true only for
            // ByteOrder.BigEndian, and the deserializer below uses the same test.
            Span<byte> bytes = new byte[type.Size];
            type.GetSerializer(byteOrder == ByteOrder.BigEndian).Invoke(bytes, value);
            return bytes;
        }

        public object Deserialize(ReadOnlySpan<byte> bytes, ByteOrder byteOrder)
        {
            type.GetDeserializer(byteOrder == ByteOrder.BigEndian).Invoke(bytes, out var result);
            return result;
        }

        public DataClass(DataType type)
        {
            this.type = type;
        }
    }
}
