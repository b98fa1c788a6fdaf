/*
 * Converts values of primitive types, strings and byte arrays to and from byte buffers and text.
 * DataConverters holds one converter instance per supported type and picks one by matching its
 * type. Each DataConverter<T> serializes through Marshal or an override, swaps the whole buffer
 * when the requested byte order differs from the host, and rebuilds integers from a little-endian
 * buffer. DataParser does similar byte work through a switch on the Type and can return a typed
 * delegate for a DataType. DataGenerator produces random values and has only byte registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.Extensions;
using QuariTix.Toolbox.Random;
using QuariTix.Toolbox.Utilities;

namespace QuariTix.Toolbox
{
    #region Converters

    public static class DataConverters
    {
        /// <summary>
        /// Registry searched by GetConverter. Each entry's CanConvert must claim types no other
        /// entry claims, because lookup uses SingleOrDefault, which throws when two converters
        /// match and returns null when none does.
        /// </summary>
        private static readonly ICollection<IDataConverter> Converters = new List<IDataConverter>
        {
            new ConverterU8(),
            new ConverterU16(),
            new ConverterU32(),
            new ConverterU64(),
            new ConverterS8(),
            new ConverterS16(),
            new ConverterS32(),
            new ConverterS64(),
            new ConverterSingle(),
            new ConverterDouble(),
            new ConverterString(),
            new ConverterBoolean(),
            new ConverterBytes()
        };

        /// <summary>
        /// Example: typeof(char[]) is claimed only by ConverterString, so that instance is
        /// returned, while typeof(decimal) matches nothing and gives null.
        /// </summary>
        public static IDataConverter GetConverter(Type type) => Converters.SingleOrDefault(c => c.CanConvert(type));
        public static IDataConverter GetConverter(DataType dataType) => GetConverter(dataType.BaseType);
        public static IEnumerable<IDataConverter> GetConverters() => Converters;
    }

    /// <summary>
    /// Base for the per-type converters. The explicit IDataConverter members box and unbox around
    /// the typed methods, Serialize and Deserialize handle byte order, and subclasses supply the
    /// byte layout and any special text parsing.
    /// </summary>
    public abstract class DataConverter<T> : IDataConverter<T>
    {
        public DataConverter()
        {
            // Looks up the Convert.To method named after the base type that takes (string, int),
            // the overload that parses text in a given number base. Where Convert has no such
            // overload, StringParser stays null, and converters for those types override
            // ParseString instead of using it.
            StringParser = typeof(Convert).GetMethod($"To{BaseType?.Name}", BindingFlags.Public | BindingFlags.Static, null, [typeof(string), typeof(int)], null);
        }

        /// <summary>
        /// Invariant culture with '.' as the decimal separator, used by the float and double
        /// parsers so that text like 1.5 parses the same under any machine locale.
        /// </summary>
        protected static readonly System.Globalization.CultureInfo CustomCulture = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.InvariantCulture.LCID)
        {
            NumberFormat = { NumberDecimalSeparator = "." }
        };

        public virtual Type BaseType => typeof(T).GetUnderlyingType();
        public MethodInfo StringParser { get; private set; }

        public virtual bool CanConvert(Type type) => typeof(T) == type;

        public bool CanConvert(DataType type) => CanConvert(type.BaseType);

        /// <summary>
        /// Convert.ChangeType lets callers pass any convertible value, e.g. an int to the ushort
        /// converter; out-of-range values throw OverflowException. A char array is taken as its
        /// string.
        /// </summary>
        byte[] IDataConverter.Serialize(object value, ByteOrder encoding) => Serialize((T)Convert.ChangeType(value is char[] chars ? new string(chars) : value, typeof(T)), encoding);
        /// <summary>
        /// Native resolves to the host order, so IsByteSwapRequired is false and the bytes come out
        /// in host layout.
        /// </summary>
        byte[] IDataConverter.Serialize(object value) => Serialize((T)Convert.ChangeType(value is char[] chars ? new string(chars) : value, typeof(T)), ByteOrder.Native);
        object IDataConverter.Deserialize(byte[] buffer, ByteOrder encoding) => Deserialize(buffer, encoding);
        object IDataConverter.Deserialize(byte[] buffer) => Deserialize(buffer, ByteOrder.Native);

        object IDataConverter.ParseString(string text) => ParseString(text);
        /// <summary>
        /// When parsing fails, value holds default(T) boxed, which is null for string or byte[] and
        /// 0 for the numeric types.
        /// </summary>
        bool IDataConverter.TryParseString(string text, out object value)
        {
            bool parsed = TryParseString(text, out T result);
            value = result;
            return parsed;
        }

        /// <summary>
        /// SerializeImplementation builds the bytes in host layout, and the whole buffer is
        /// reversed only for value types whose requested order differs from the host. Example: on a
        /// little-endian host, ushort 0x1234 with BigEndian is marshaled as {0x34,0x12} and
        /// reversed to {0x12,0x34}. Strings and byte arrays are never reversed.
        /// </summary>
        public virtual byte[] Serialize(T value, ByteOrder encoding)
        {
            var buffer = SerializeImplementation(value);
            if (typeof(T).IsValueType && encoding.IsByteSwapRequired()) Array.Reverse(buffer);
            return buffer;
        }

        /// <summary>
        /// Default layout for value types: the value is marshaled into Marshal.SizeOf(T) bytes of
        /// unmanaged memory and copied back into a managed array. The finally block frees that
        /// memory even if marshaling throws. Types without a fixed marshaled layout override this
        /// method.
        /// </summary>
        protected virtual byte[] SerializeImplementation(T value)
        {
            int dataSize = Marshal.SizeOf(typeof(T));
            var data = new byte[dataSize];
            IntPtr ptr = Marshal.AllocHGlobal(dataSize);

            try
            {
                Marshal.StructureToPtr(value, ptr, false);
                Marshal.Copy(ptr, data, 0, dataSize);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return data;
        }

        /// <summary>
        /// Value types are first reversed if the source order differs from the host, then
        /// zero-padded at the end up to Marshal.SizeOf(T), so the high bytes of a short buffer read
        /// as zero. Example: a uint from BigEndian {0x12,0x34} on a little-endian host becomes
        /// {0x34,0x12,0,0} and reads 0x1234. Reference types pass through untouched.
        /// </summary>
        public virtual T Deserialize(byte[] buffer, ByteOrder encoding)
        {
            Type type = typeof(T);
            if (type.IsValueType)
            {
                if (encoding.IsByteSwapRequired())
                    buffer = buffer.Reverse().ToArray();

                int requiredSize = Marshal.SizeOf(type);
                // Longer buffers are passed on whole; the integer readers look only at their first
                // Marshal.SizeOf bytes.
                if (buffer.Length < requiredSize)
                {
                    var paddedBuffer = new byte[requiredSize];
                    Buffer.BlockCopy(buffer, 0, paddedBuffer, 0, buffer.Length);
                    buffer = paddedBuffer;
                }
            }

            return DeserializeImplementation(buffer);
        }

        /// <summary>
        /// Receives a buffer already put in host order by any swap; for value types it is at least
        /// Marshal.SizeOf(T) long.
        /// </summary>
        protected abstract T DeserializeImplementation(byte[] buffer);

        /// <summary>
        /// Text that IsHexadecimal accepts is parsed in base 16 and any other text in base 10,
        /// through the Convert method found in the constructor.
        /// </summary>
        public virtual T ParseString(string text)
        {
            int numberBase = 10;
            if (text.IsHexadecimal()) numberBase = 16;
            // DoNotWrapExceptions lets FormatException and OverflowException from Convert surface
            // as themselves instead of as TargetInvocationException, which is what allows
            // TryParseString to catch FormatException.
            return (T)StringParser.Invoke(null, BindingFlags.DoNotWrapExceptions, null, [text, numberBase], null);
        }

        public bool TryParseString(string text, out T value)
        {
            // Null, empty or malformed text returns false. Out-of-range text reaches ParseString,
            // which may throw.
            if (string.IsNullOrEmpty(text))
            {
                value = default;
                return false;
            }
            try { value = ParseString(text); }
            catch (FormatException) { value = default; return false; }
            return true;
        }

        /// <summary>
        /// Returns default(T), such as 0 for int or null for string, unless a subclass overrides
        /// it.
        /// </summary>
        public virtual T GenerateRandom() => default;
        public virtual IEqualityComparer<T> GetComparer() => EqualityComparer<T>.Default;
        /// <summary>
        /// Casts the typed comparer to the non-generic interface; EqualityComparer&lt;T&gt;.Default
        /// implements that interface, so the base case succeeds.
        /// </summary>
        System.Collections.IEqualityComparer IDataConverter.GetComparer() => (System.Collections.IEqualityComparer)GetComparer();
        /// <summary>
        /// Hex text defaults to big-endian, so the bytes from StringUtils.HexToBytes are treated as
        /// most significant first and are reversed before assembly on a little-endian host.
        /// </summary>
        public T ParseHex(string hex) => ParseHex(hex, ByteOrder.BigEndian);
        object IDataConverter.ParseHex(string hex) => ParseHex(hex);
        public T ParseHex(string hex, ByteOrder byteOrder)
        {
            return Deserialize(StringUtils.HexToBytes(hex), byteOrder);
        }
        object IDataConverter.ParseHex(string hex, ByteOrder byteOrder) => ParseHex(hex, byteOrder);
    }

    #endregion

    #region Specialized Converters
    public class ConverterU8 : DataConverter<byte>
    {
        /// <summary>
        /// Takes the first byte; Deserialize has already zero-padded an empty buffer, so empty
        /// input gives 0.
        /// </summary>
        protected override byte DeserializeImplementation(byte[] buffer) => buffer[0];
    }

    public class ConverterU16 : DataConverter<ushort>
    {
        protected override ushort DeserializeImplementation(byte[] buffer)
        {
            // Assembles the value little-endian with buffer[0] as the low byte, so {0x34,0x12}
            // gives 0x1234. Big-endian input has already been reversed by Deserialize.
            return (ushort)(buffer[1] << 8 | buffer[0]);
        }
    }

    public class ConverterU32 : DataConverter<uint>
    {
        protected override uint DeserializeImplementation(byte[] buffer)
        {
            // Same little-endian assembly over four bytes: {0x78,0x56,0x34,0x12} gives 0x12345678.
            return (uint)buffer[3] << 24 | (uint)buffer[2] << 16 | (uint)buffer[1] << 8 | (uint)buffer[0];
        }
    }

    public class ConverterU64 : DataConverter<ulong>
    {
        protected override ulong DeserializeImplementation(byte[] buffer)
        {
            // Reads eight bytes with buffer[0] least significant; each byte is widened to ulong
            // before shifting, so shifts of 32 and more keep their bits.
            return (ulong)buffer[7] << 56 | (ulong)buffer[6] << 48 | (ulong)buffer[5] << 40 | (ulong)buffer[4] << 32 | (ulong)buffer[3] << 24 | (ulong)buffer[2] << 16 | (ulong)buffer[1] << 8 | (ulong)buffer[0];
        }
    }

    public class ConverterS8 : DataConverter<sbyte>
    {
        protected override sbyte DeserializeImplementation(byte[] buffer)
        {
            // Reinterprets the byte as two's complement, so 0xFF gives -1.
            return (sbyte)buffer[0];
        }
    }

    public class ConverterS16 : DataConverter<short>
    {
        protected override short DeserializeImplementation(byte[] buffer)
        {
            // The int result of the shift is truncated to 16 bits, so {0xFF,0xFF} gives -1.
            return (short)((buffer[1] << 8) | buffer[0]);
        }
    }

    public class ConverterS32 : DataConverter<int>
    {
        protected override int DeserializeImplementation(byte[] buffer)
        {
            // buffer[3] << 24 sets the sign bit directly, so {0,0,0,0x80} gives int.MinValue.
            return (buffer[3] << 24) | (buffer[2] << 16) | (buffer[1] << 8) | buffer[0];
        }
    }

    public class ConverterS64 : DataConverter<Int64>
    {
        protected override long DeserializeImplementation(byte[] buffer)
        {
            // Each byte is widened to long before shifting, so 0x80 in buffer[7] gives a negative
            // result.
            return (long)buffer[7] << 56 | (long)buffer[6] << 48 | (long)buffer[5] << 40 | (long)buffer[4] << 32 | (long)buffer[3] << 24 | (long)buffer[2] << 16 | (long)buffer[1] << 8 | (long)buffer[0];
        }
    }

    public class ConverterSingle : DataConverter<float>
    {
        protected override float DeserializeImplementation(byte[] buffer)
        {
            // BitConverter reads in host byte order, which is the order Deserialize has produced
            // by swapping relative to the host.
            return BitConverter.ToSingle(buffer, 0);
        }

        /// <summary>
        /// Hex text is taken as the raw IEEE 754 bit pattern rather than as a number: 0x3F800000
        /// parses to the int 0x3F800000 and reinterprets as 1.0f. Any other text is parsed as a
        /// decimal with the '.' separator.
        /// </summary>
        public override float ParseString(string text)
        {
            if (text.IsHexadecimal())
            {
                if (text.StartsWith("0x"))
                {
                    text = text.Substring(2);
                }
                // HexNumber accepts up to eight hex digits and treats them as two's complement
                // bits, so FFFFFFFF becomes -1 before it is reinterpreted.
                int val = int.Parse(text, System.Globalization.NumberStyles.HexNumber);
                // GetBytes and ToSingle both use host order, so the bit pattern passes through
                // unchanged.
                byte[] floatBytes = BitConverter.GetBytes(val);
                return BitConverter.ToSingle(floatBytes, 0);
            }

            // Unparseable decimal text throws FormatException.
            if (!float.TryParse(text, System.Globalization.NumberStyles.Float, CustomCulture, out float result))
            {
                throw new FormatException($"'{text}' is not a number.");
            }
            return result;
        }
    }

    public class ConverterDouble : DataConverter<double>
    {
        protected override double DeserializeImplementation(byte[] buffer)
        {
            return BitConverter.ToDouble(buffer, 0);
        }

        /// <summary>
        /// As with float, hex text is a raw bit pattern, so 3FF0000000000000 reinterprets as 1.0.
        /// Decimal text is parsed with the '.' separator and throws FormatException when it can't
        /// be parsed.
        /// </summary>
        public override double ParseString(string text)
        {
            if (text.IsHexadecimal())
            {
                if (text.StartsWith("0x"))
                {
                    text = text.Substring(2);
                }
                long val = long.Parse(text, System.Globalization.NumberStyles.HexNumber);
                byte[] doubleBytes = BitConverter.GetBytes(val);
                return BitConverter.ToDouble(doubleBytes, 0);
            }

            if (!double.TryParse(text, System.Globalization.NumberStyles.Float, CustomCulture, out double result))
            {
                throw new FormatException($"'{text}' is not a number.");
            }
            return result;
        }
    }

    public class ConverterBytes : DataConverter<byte[]>
    {
        /// <summary>
        /// Returns a new array holding every byte. Because byte[] is a reference type, Serialize
        /// never reverses it, whatever order is requested.
        /// </summary>
        protected override byte[] SerializeImplementation(byte[] value)
        {
            int offset = 0;
            return [.. value.Skip(offset)];
        }

        /// <summary>
        /// Copies the whole buffer; Deserialize applies no swap or padding to reference types.
        /// </summary>
        protected override byte[] DeserializeImplementation(byte[] buffer)
        {
            int offset = 0;
            return [.. buffer.Skip(offset)];
        }

        public override byte[] ParseString(string text) => StringUtils.StringToBytes(text);

        public override IEqualityComparer<byte[]> GetComparer() => new DataComparer<byte[]>();
    }

    public class ConverterString : DataConverter<string>
    {
        public override Type BaseType => typeof(string);

        /// <summary>
        /// Also claims char[], so GetConverter(typeof(char[])) returns this converter; the object
        /// Serialize overloads turn a char[] into a string first.
        /// </summary>
        public override bool CanConvert(Type type) => type == typeof(string) || type == typeof(char[]);

        /// <summary>
        /// Uses ASCII encoding, so each char becomes one byte and characters outside ASCII are
        /// written as '?'.
        /// </summary>
        protected override byte[] SerializeImplementation(string value) => Encoding.ASCII.GetBytes(value);

        protected override string DeserializeImplementation(byte[] buffer)
        {
            return Encoding.ASCII.GetString(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Hex text is decoded into characters two digits at a time, so 0x4142 gives "AB". Other
        /// text is returned unchanged, and null or empty text gives an empty string.
        /// </summary>
        public override string ParseString(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            if (text.IsHexadecimal())
            {
                int prefixLength = text.StartsWith("0x") ? 2 : 0;
                var result = new StringBuilder((text.Length - prefixLength) / 2);
                for (int i = prefixLength; i < text.Length; i += 2)
                {
                    var str = text.Substring(i, 2);
                    result.Append(Convert.ToChar(Convert.ToUInt32(str, 16)));
                }
                return result.ToString();
            }
            return text;
        }
    }

    public class ConverterBoolean : DataConverter<bool>
    {
        /// <summary>
        /// Writes a single byte, 1 for true and 0 for false, instead of the marshaled layout.
        /// </summary>
        protected override byte[] SerializeImplementation(bool value) => [Convert.ToByte(value)];

        protected override bool DeserializeImplementation(byte[] buffer)
        {
            // Any nonzero first byte reads as true.
            return BitConverter.ToBoolean(buffer, 0);
        }

        /// <summary>
        /// Hex text is read as a ulong, and only the first byte in host order decides the result:
        /// on a little-endian host 0x01 gives true and 0x100 gives false. Any other text goes to
        /// StringUtils.StringToBool.
        /// </summary>
        public override bool ParseString(string text)
        {
            if (text.IsHexadecimal())
            {
                if (text.StartsWith("0x"))
                {
                    text = text.Substring(2);
                }
                ulong val = ulong.Parse(text, System.Globalization.NumberStyles.HexNumber);
                byte[] boolBytes = BitConverter.GetBytes(val);
                return BitConverter.ToBoolean(boolBytes, 0);
            }
            return StringUtils.StringToBool(text);
        }
    }

    #endregion

    /// <summary>
    /// Random value factory keyed by Type. Only byte is registered, so Generate throws
    /// ArgumentException for every other type.
    /// </summary>
    public static class DataGenerator
    {
        private static readonly IDictionary<Type, Func<object, object, object>> Factories = 
            new Dictionary<Type, Func<object, object, object>>
            {
                { typeof(byte), GenerateU8 }
            };

        public static object Generate(Type type, object min, object max)
        {
            if (!Factories.TryGetValue(type, out Func<object, object, object> func))
                throw new ArgumentException("no", nameof(type));

            return func(min, max);
        }

        /// <summary>
        /// These overloads pass null for the missing bounds, and GenerateU8 replaces null with its
        /// defaults.
        /// </summary>
        public static object Generate(Type type, object max) => Generate(type, null, max);
        public static object Generate(Type type) => Generate(type, null, null);

        /// <summary>
        /// Scales NextDouble across the span and floors the result. If NextDouble returns values in
        /// [0,1), min 0 and max 256 give 0 to 255, so max is exclusive.
        /// </summary>
        private static int GenerateInteger(int min, int max) => Convert.ToInt32(Math.Floor((max - min) * StaticRandom.NextDouble())) + min;

        /// <summary>
        /// min and max must be boxed int values, because the unboxing cast rejects other numeric
        /// types. A missing min is 0 and a missing max is 256.
        /// </summary>
        private static object GenerateU8(object min, object max) => Convert.ToByte(GenerateInteger((int)(min ?? 0), (int)(max ?? 256)));
        private static object GenerateU16(object min, object max) => Convert.ToUInt16(GenerateInteger((int)min, (int)max));
    }

    /// <summary>
    /// Serializes and deserializes by switching on the Type: scalars, strings, byte arrays and
    /// ICollection&lt;T&gt; of fixed-size elements. Integers are read little-endian by explicit
    /// shifts, while writes go through Marshal.
    /// </summary>
    public static class DataParser
    {
        public static object FromByteArray(Type type, byte[] buffer, int offset = 0)
        {
            object resultValue = null;
            // string and byte[] implement IEnumerable but are handled as scalars; every other
            // IEnumerable type counts as a collection.
            var isArray = type != typeof(string) && type != typeof(byte[]) && type.GetInterface(typeof(System.Collections.IEnumerable).FullName) != null;
            if (isArray)
            {
                // Only the closed interface ICollection<T> itself is accepted; requesting List<T>
                // or T[] throws InvalidOperationException.
                if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(ICollection<>))
                    throw new InvalidOperationException("Olmadi gülüm dönmedi sansin!");
                type = type.GetGenericArguments()[0];
            }

            // The result is a T[] of the element type, which is an ICollection<T>, so the generic
            // overload's cast succeeds.
            if (isArray)
            {
                var length = Utilities.ByteUtils.SizeOf(type);
                // Element count is the bytes after offset divided by the element size, so trailing
                // bytes are dropped: 10 bytes of int give 2 items.
                resultValue = Array.CreateInstance(type, (buffer.Length - offset) / length);

                for (int i = 0; i < (buffer.Length - offset) / length; i++)
                {
                    // Each element is copied into its own buffer and decoded recursively at offset
                    // 0, so element decoding never sees the bytes around it.
                    var itemBuffer = new byte[length];
                    Buffer.BlockCopy(buffer, offset + length * i, itemBuffer, 0, length);
                    var item = FromByteArray(type, itemBuffer);
                    ((Array)resultValue).SetValue(item, i);
                }
            }
            else
            {
                // Integer types are assembled little-endian from offset whatever the host order,
                // while char, float, double and bool go through BitConverter in host order. string
                // and byte[] take every byte from offset to the end, and any other type throws
                // NotImplementedException.
                if (type == typeof(char)) { return BitConverter.ToChar(buffer, offset); }
                else if (type == typeof(byte)) { return buffer[offset]; }
                else if (type == typeof(ushort)) { return (ushort)(buffer[offset + 1] << 8 | buffer[offset]); }
                else if (type == typeof(uint)) { return (uint)buffer[offset + 3] << 24 | (uint)buffer[offset + 2] << 16 | (uint)buffer[offset + 1] << 8 | (uint)buffer[offset]; }
                else if (type == typeof(ulong)) { return (ulong)buffer[offset + 7] << 56 | (ulong)buffer[offset + 6] << 48 | (ulong)buffer[offset + 5] << 40 | (ulong)buffer[offset + 4] << 32 | (ulong)buffer[offset + 3] << 24 | (ulong)buffer[offset + 2] << 16 | (ulong)buffer[offset + 1] << 8 | (ulong)buffer[offset]; }
                else if (type == typeof(sbyte)) { return (sbyte)buffer[offset]; }
                else if (type == typeof(short)) { return (short)(buffer[offset + 1] << 8 | buffer[offset]); }
                else if (type == typeof(int)) { return (buffer[offset + 3] << 24) | (buffer[offset + 2] << 16) | (buffer[offset + 1] << 8) | buffer[offset]; }
                else if (type == typeof(long)) { return (long)buffer[offset + 7] << 56 | (long)buffer[offset + 6] << 48 | (long)buffer[offset + 5] << 40 | (long)buffer[offset + 4] << 32 | (long)buffer[offset + 3] << 24 | (long)buffer[offset + 2] << 16 | (long)buffer[offset + 1] << 8 | (long)buffer[offset]; }
                else if(type == typeof(float)) { return BitConverter.ToSingle(buffer, offset); }
                else if (type == typeof(double)) { return BitConverter.ToDouble(buffer, offset); }
                else if (type == typeof(bool)) { return BitConverter.ToBoolean(buffer, offset); }
                else if (type == typeof(string)) { return Encoding.ASCII.GetString(buffer, offset, buffer.Length - offset); }
                else if (type == typeof(byte[])) { return buffer.Skip(offset).ToArray(); }
                else throw new NotImplementedException("Unsupported data type: " + type);
            }

            return resultValue;
        }

        public static T FromByteArray<T>(byte[] buffer, int offset = 0) => (T)FromByteArray(typeof(T), buffer, offset);

        /// <summary>
        /// Reverses the entire buffer before decoding, so offset counts in the reversed bytes, that
        /// is, from the end of the original. Example: a ushort from {0x12,0x34} is read from
        /// {0x34,0x12} as 0x1234. For a collection, the element order is reversed as well.
        /// </summary>
        public static T FromByteArrayBigEndian<T>(byte[] buffer, int offset = 0)
        {
            buffer = buffer.Reverse().ToArray();
            return (T)FromByteArray(typeof(T), buffer, offset);
        }

        /// <summary>
        /// Scalars are written in host memory layout through Marshal. Collections are written
        /// element by element with a stride of Marshal.SizeOf(element).
        /// </summary>
        public static byte[] ToByteArray(Type type, object value)
        {
            // string and byte[] are written whole, as FromByteArray reads them.
            if (type == typeof(string)) return Encoding.ASCII.GetBytes((string)value);
            if (type == typeof(byte[])) return [.. (byte[])value];
            var isArray = type.GetInterface(typeof(System.Collections.IEnumerable).FullName) != null;
            
            if (isArray)
            {
                // Same ICollection<T> rule as FromByteArray; string and byte[] have already
                // returned, so they never reach this check.
                if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(ICollection<>))
                    throw new InvalidOperationException("Olmadi gülüm dönmedi sansin!");
                
                type = type.GetGenericArguments()[0];
            }
            int length = Marshal.SizeOf(type);

            if (isArray)
            {
                // The value is read through the non-generic IList, which arrays and List<T>
                // implement. Each element's bytes are placed at i * length.
                var array = value as System.Collections.IList;
                var count = array.Count;
                var result = new byte[length * count];

                for (int i = 0; i < count; i++)
                {
                    Buffer.BlockCopy(ToByteArray(type, array[i]), 0, result, i * length, length);
                }

                return result;
            }
            else
            {
                // StructureToPtr writes the boxed value in host memory layout, so on a
                // little-endian host the int 1 becomes {1,0,0,0}. The finally block frees the
                // unmanaged memory whatever the outcome.
                var data = new byte[length];
                IntPtr ptr = Marshal.AllocHGlobal(length);

                try
                {
                    Marshal.StructureToPtr(value, ptr, false);
                    Marshal.Copy(ptr, data, 0, length);
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }

                return data;
            }
        }

        public static byte[] ToByteArray<T>(T value)
        {
            return ToByteArray(typeof(T), value);
        }

        public static byte[] ToByteArrayBigEndian<T>(T value)
        {
            // Reverses the whole output; for a collection this also reverses the element order,
            // mirroring FromByteArrayBigEndian.
            return [.. ToByteArray(typeof(T), value).Reverse()];
        }

        /// <summary>
        /// Closes the named generic method over dataType.BaseType and wraps it in a Func delegate
        /// whose type is built from its parameter types plus its return type. Example:
        /// FromByteArray over int gives Func&lt;byte[], int, int&gt;, and ToByteArray gives
        /// Func&lt;int, byte[]&gt;. The optional offset must be passed explicitly through the
        /// delegate.
        /// </summary>
        private static Delegate GetMethod(string methodName, DataType dataType, ByteOrder encoding)
        {
            var type = dataType.BaseType;
            // Only the generic overload passes IsGenericMethod, so SingleOrDefault skips the
            // Type-taking overload of the same name.
            var method = typeof(DataParser).GetMethods().SingleOrDefault(m => m.Name == methodName && m.IsGenericMethod).MakeGenericMethod([type]);
            var funcType = Expression.GetFuncType(method.GetParameters().Select(p => p.ParameterType).Concat(new[] { method.ReturnType }).ToArray());
            return method.IsStatic ?
            Delegate.CreateDelegate(funcType, method) :
            Delegate.CreateDelegate(funcType, null, method);
        }

        /// <summary>
        /// Orders that resolve to little-endian, including Native on a little-endian host, map to
        /// ToByteArray, and the rest map to ToByteArrayBigEndian. Callers invoke the result with
        /// the matching Func signature.
        /// </summary>
        public static Delegate GetDataSerializer(this DataType dataType, ByteOrder encoding)
        {
            string methodName = "ToByteArray";
            if (!encoding.IsLittleEndian()) methodName = "ToByteArrayBigEndian";
            return GetMethod(methodName, dataType, encoding);
        }

        /// <summary>
        /// Makes the same choice for reading: FromByteArray for little-endian orders and
        /// FromByteArrayBigEndian otherwise.
        /// </summary>
        public static Delegate GetDataDeserializer(this DataType dataType, ByteOrder encoding)
        {
            string methodName = "FromByteArray";
            if (!encoding.IsLittleEndian()) methodName = "FromByteArrayBigEndian";
            return GetMethod(methodName, dataType, encoding);
        }
    }
}
