using System;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.PacketStructures.FieldBase;

namespace QuariTix.Toolbox.PacketStructures.Fields
{
    /// <summary>
    /// One value of a DataType that can be split into named bits through BitList.
    /// </summary>
    public class SingleField : FieldBaseClass
    {
        private DataClass data;

        public List<BitDef> BitList;

        /// <summary>
        /// Reads 0 when no bit list has been assigned.
        /// </summary>
        public int BitCount
        {
            get
            {
                if (BitList != null)
                {
                    return BitList.Count;
                }
                else
                {
                    return 0;
                }
            }
        }

        public override Span<byte> Serialize(object value) => data.Serialize(value, ByteOrder);

        public override object Deserialize(ReadOnlySpan<byte> bytes)
        {
            // The returned record carries the raw value and its decoded bits. The bits are empty
            // when no bit definitions exist.
            var result = data.Deserialize(bytes, ByteOrder);
            return new MessageDataRecord(Name,
                                        data.type.BaseType,
                                        result,
                                        DeserializeBits(result));
        }

        // Constructor
        public SingleField(string name, ByteOrder payloadByteOrder, DataType _datatype) : base(name, payloadByteOrder)
        {
            data = new DataClass(_datatype);
            Size = new SizeAbsolute(_datatype.Size);
            DataType = data.type;
        }

        //bits
        public void AssignBitDefList(IEnumerable<BitDef> bitDefs)
        {
            // ToList takes a snapshot, so later changes to the source do not reach BitList.
            BitList = bitDefs.ToList();
        }

        /// <summary>
        /// Same as AssignBitDefList but returns this, so it can be chained after construction.
        /// </summary>
        public SingleField AssignBitDefinations(IEnumerable<BitDef> bitDefs)
        {
            AssignBitDefList(bitDefs);
            return this;
        }

        /// <summary>
        /// Using the bit defination present in BitList, all the bits are deserialized
        /// </summary>
        /// <param name="value"> Bigger value with all the bits for this particular field</param>
        public Dictionary<BitDef, object> DeserializeBits(object value)
        {
            var bitRecord = new Dictionary<BitDef, object>();

            // if no bit defination, then return empty dictionary
            if (BitList == null || BitList.Count == 0)
            {
                return bitRecord;
            }

            // The value becomes a 64-bit pattern before masking. Signed types are sign-extended,
            // so a short -1 sets all 64 bits. Float and double are reinterpreted as their IEEE 754
            // bits, not converted numerically, and a negative float's 32-bit pattern is
            // sign-extended too. Any other type leaves 0, so every bit reads 0.
            ulong uLongValue = 0;
            switch (value)
            {
                case sbyte:
                case short:
                case int:
                case long:
                    uLongValue = (ulong)Convert.ToInt64(value);
                    break;

                case byte:
                case ushort:
                case uint:
                case ulong:
                    uLongValue = Convert.ToUInt64(value);
                    break;

                case double:
                    uLongValue = (ulong)BitConverter.DoubleToInt64Bits(Convert.ToDouble(value));
                    break;

                case float:
                    uLongValue = (ulong)BitConverter.SingleToInt32Bits(Convert.ToSingle(value));
                    break;
            }

            // retreving indivisial bits based on defination
            foreach (var bitDef in BitList)
            {
                // Add throws on a duplicate BitDef key.
                bitRecord.Add(bitDef, BitCollection.MaskBits(uLongValue, bitDef.Offset, bitDef.Mask));
            }
            return bitRecord;
        }

        /// <summary>
        /// Returns the bit value of the specific bit from the sample paramter.
        /// The value paramater should be of the same type as this field's data type.
        /// It will be used to extract the specified bit
        /// </summary>
        /// <param name="bitname"></param>
        /// <param name="value"> Value is where the bit will be indentified.</param>
        public object GetBitValue(string bitname, object value)
        {
            // First throws when no bit has that name, and it throws as well when BitList was never
            // assigned. The value is masked before shifting: with mask 0x30 and offset 4, a value
            // of 0x35 gives 3, converted to the field's base type. Convert.ToUInt64 throws on a
            // negative signed value.
            var bit = BitList.First(x => x.Name == bitname);
            return Convert.ChangeType((Convert.ToUInt64(value) & bit.Mask) >> bit.Offset, DataType.BaseType);
        }

        public object GetBitValue(int bitIndex, object value)
        {
            // Throws when bitIndex is outside BitList or BitList is unassigned.
            var bit = BitList[bitIndex];
            return Convert.ChangeType((Convert.ToUInt64(value) & bit.Mask) >> bit.Offset, DataType.BaseType);
        }

        private static DataClass u128Data = new DataClass(DataType.UInt128);
    }
}
