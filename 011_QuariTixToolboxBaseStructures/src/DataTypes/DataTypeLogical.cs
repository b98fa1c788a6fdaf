using System.Collections.Generic;
using System.Numerics;

namespace QuariTix.Toolbox.BaseStructures.DataTypes
{
    public sealed class DataTypeLogical : DataType
    {
        #region Properties
        public override object Default { get; }
        public override BinarySerializer SerializerLittleEndian { get; }
        public override BinarySerializer SerializerBigEndian { get; }
        public override BinaryDeserializer DeserializerLittleEndian { get; }
        public override BinaryDeserializer DeserializerBigEndian { get; }
        #endregion
        #region Constructors
        /// <summary>
        /// Constructing directly does not register the instance; only CreateLogicalDataType does.
        /// </summary>
        public DataTypeLogical(IEnumerable<string> names) : base(typeof(bool), names) 
        {
            // Booleans join no size-lookup list.
            Default = false;
            // One byte in either byte order: 0 is false, anything else true.
            SerializerLittleEndian = SerializerBigEndian = (bytes, value) =>
            {
                bytes[0] = (bool)value ? (byte)1 : (byte)0;
                return 1;
            };
            DeserializerLittleEndian = DeserializerBigEndian = (ReadOnlySpan<byte> bytes, out object value) =>
            {
                value = bytes[0] != 0;
                return 1;
            };
        }
        #endregion
    }
}
