/*
 * Describes a bit field packed inside a data field's value. BitOffset and BitLength select the
 * bits, and the generic subclass derives the mask and the maximum from them. Its serializer and
 * deserializer wrap those of the data field's type: they read the whole value, then clear, insert
 * or extract the selected bits. A bit field therefore shares the data field's type, length and
 * byte buffer. FromDataField picks the generic argument from the data field's base type at run
 * time.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.BaseStructures.DataTypes;


namespace QuariTix.Toolbox.PacketStructures.PacketFields
{
    public abstract class PacketBitField : PacketField
    {
        public PacketDataField DataField { get; }
        public int BitOffset { get; }
        public int BitLength { get; }

        public abstract object MaximumValue { get; }
        public abstract object Mask { get; }

        public abstract override DataType.BinarySerializer Serializer { get; }
        public abstract override DataType.BinaryDeserializer Deserializer { get; }
        public abstract override DataType.StringParser StringParser { get; }

        private protected PacketBitField(
            PacketDataField dataField,
            string name,
            int bitLength,
            int offset,
            bool isBigEndian)
            : base(name, dataField.Type, dataField.Length, isBigEndian)
        {
            DataField = dataField;
            BitLength = bitLength;
            BitOffset = offset;

            // The container is copied once, here; a later change to the data field's container is
            // not followed.
            SetContainer(dataField.Container);
        }

        public static PacketBitField FromDataField(
            PacketDataField dataField,
            string name,
            int bitLength,
            int bitOffset,
            bool isBigEndian)
        {
            var type = typeof(PacketBitField<>).MakeGenericType(dataField.Type.BaseType);
            if (type is null)
                throw new ArgumentException("It is not possible to create bit field for a field of this type.", nameof(dataField));

            // Any exception from CreateInstance, including one thrown by the constructor, is
            // replaced by a bare InvalidOperationException.
            try
            {
                var instance = (PacketBitField?)Activator.CreateInstance(type, dataField, name, bitLength, bitOffset, isBigEndian);
                if (instance is null)
                    throw new InvalidOperationException();

                return instance;
            }
            catch
            {
                throw new InvalidOperationException();
            }
        }

        public abstract object GetMaskedValue(
            object value);

        public abstract object GetMaskedShiftedValue(
            object value);

        /// <summary>
        /// Binary text needs a lowercase 0b prefix, hexadecimal text takes 0x or 0X, and the whole
        /// text must match.
        /// </summary>
        protected static readonly Regex RegexPatternBitfieldValue = new(
            @"^(?:(?<binary>0[b][0-1]+)|(?<nonbinary>0[xX][a-fA-F0-9]+|\d+))$",
            RegexOptions.Compiled | RegexOptions.NonBacktracking);

    }


    public sealed partial class PacketBitField<T> : PacketBitField
        where T : IUnsignedNumber<T>, IBinaryInteger<T>, IMinMaxValue<T>, IBitwiseOperators<T, T, T>, IShiftOperators<T, int, T>
    {
        public override object MaximumValue { get; }
        public override object Mask { get; }

        public override DataType.BinarySerializer Serializer { get; }
        public override DataType.BinaryDeserializer Deserializer { get; }
        public override DataType.StringParser StringParser { get; }

        /// <summary>
        /// The bits sit in the data field's value: 3 bits at offset 4 of a byte give the mask 0x70
        /// and the maximum value 7.
        /// </summary>
        public PacketBitField(
            PacketDataField dataField,
            string name,
            int bitLength,
            int bitOffset,
            bool isBigEndian)
            : base(dataField, name, bitLength, bitOffset, isBigEndian)
        {
            // Shifting all ones right by the type's bit width minus bitLength leaves bitLength low
            // ones. For a ushort with bitLength 10 and offset 2, this gives 0xFFFF >>> 6 = 0x03FF
            // and a mask of 0x0FFC. Bits shifted past the top are lost, so bitOffset plus
            // bitLength must fit within the width.
            T maximum = T.AllBitsSet >>> (T.AllBitsSet.GetByteCount() * 8 - bitLength);
            T mask = maximum << bitOffset;
            MaximumValue = maximum;
            Mask = mask;

            var serializer = Type.GetSerializer(isBigEndian);
            var deserializer = Type.GetDeserializer(isBigEndian);

            // Writing keeps the other bits of the value already in the buffer.
            Serializer = (bytes, value) =>
            {
                deserializer(bytes, out object current);
                // With a current byte of 0xFF, mask 0x70 and value 2, this gives (0xFF & 0x8F) |
                // (0x20 & 0x70) = 0xAF. Value bits beyond BitLength fall outside the mask and are
                // dropped, and the value must be a boxed T for the cast to succeed.
                return serializer(bytes, ((T)current & ~mask) | (((T)value << bitOffset) & mask));
            };
            Deserializer = (ReadOnlySpan<byte> bytes, out object value) =>
            {
                // The returned length is the whole data field's length, and 0xAF yields (0xAF &
                // 0x70) >>> 4 = 2.
                int length = deserializer(bytes, out object current);
                value = GetMaskedShiftedValue(current);
                return length;
            };
            StringParser = text =>
            {
                // Binary text such as 0b101 is parsed without its prefix and gives 5. No parsed
                // result is compared with MaximumValue here.
                Match match = RegexPatternBitfieldValue.Match(text);
                if (!match.Success)
                    throw new FormatException();

                // Hexadecimal and decimal text go through the type's converter.
                return match.Groups["binary"].Success
                    ? T.Parse(text[2..], NumberStyles.BinaryNumber, CultureInfo.InvariantCulture)
                    : Type.Parser(text);
            };
        }

        public override object GetMaskedValue(
            object value)
        {
            // Keeps the field's bits where they sit in the value, so 0xAF with mask 0x70 gives
            // 0x20.
            return (T)value & (T)Mask;
        }

        public override object GetMaskedShiftedValue(
            object value)
        {
            // Moves the field's bits down to bit 0, so 0xAF gives 2; Deserializer relies on this.
            return ((T)value & (T)Mask) >>> BitOffset;
        }
    }
}
