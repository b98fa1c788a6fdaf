/*
 * Implements a Boolean data type that stores a bool as a fixed Size-byte integer; the byte order
 * only decides which end holds the 0 or 1.
 */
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
        /// This constructor is public, but an instance created with it directly is not added to
        /// DataType's registry.
        /// </summary>
        public DataTypeLogical(IEnumerable<string> names) : base(typeof(bool), names) 
        {
            Default = false;
            // A bool takes Size bytes (4, its marshalled size) like the other fixed-size types:
            // 0 or 1 as an integer in the given byte order; any set bit reads as true.
            SerializerLittleEndian = (bytes, value) => Serialize(bytes, value, 0);
            // Big-endian puts the flag in the last byte, so true becomes 00 00 00 01 instead of 01
            // 00 00 00.
            SerializerBigEndian = (bytes, value) => Serialize(bytes, value, Size - 1);
            // One delegate serves both byte orders because the result does not depend on which
            // byte is set.
            DeserializerLittleEndian = DeserializerBigEndian = (ReadOnlySpan<byte> bytes, out object value) =>
            {
                value = bytes[..Size].IndexOfAnyExcept((byte)0) >= 0;
                return Size;
            };
        }
        #endregion
        #region Methods
        private int Serialize(Span<byte> bytes, object value, int index)
        {
            // Clearing first zeroes the other bytes even if the span held old data. A span shorter
            // than Size throws, and a non-bool value fails the cast.
            bytes[..Size].Clear();
            bytes[index] = (bool)value ? (byte)1 : (byte)0;
            return Size;
        }
        #endregion
    }
}
