/*
 * Keeps a static registry of built-in data types. Each type knows its .NET base type, its
 * marshalled byte size, its search keywords, and its little- and big-endian binary
 * (de)serializers. During static initialization, each public type field except the Byte alias is
 * built by a Create helper. That helper hands the instance to RegisterInstance, which adds it to
 * the main list and to a per-kind list used by the size lookups. Name lookups search the main
 * list, and ParseLength reads an optional array suffix from a type name. The array (de)serializers
 * wrap a subclass's single-value delegates and move through one span by the byte counts each call
 * returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace QuariTix.Toolbox.BaseStructures.DataTypes
{
    public abstract class DataType : IEquatable<DataType>
    {
        #region Fields
        /// <summary>
        /// Static initializers run in textual order, so these lists must stay declared above the
        /// type fields below; otherwise RegisterInstance would find them still null during type
        /// initialization.
        /// </summary>
        private static readonly ICollection<DataType> _registeredTypes = new List<DataType>();
        /// <summary>
        /// The per-kind lists are filled by RegisterInstance, and the sizeBits lookups search only
        /// these. The logical type goes into none of them.
        /// </summary>
        private static readonly ICollection<DataTypeInteger> _unsignedIntegerTypes = new List<DataTypeInteger>();
        private static readonly ICollection<DataTypeInteger> _signedIntegerTypes = new List<DataTypeInteger>();
        private static readonly ICollection<DataTypeFloat> _floatingPointTypes = new List<DataTypeFloat>();
        private static readonly ICollection<DataTypeString> _stringTypes = new List<DataTypeString>();

        /// <summary>
        /// The first string becomes Name, and every string becomes a lowercase search keyword for
        /// GetDataType. If two types share a keyword, that lookup throws.
        /// </summary>
        public static readonly DataType UInt8     = CreateIntegerDataType<byte>("uint8", "u8");
        public static readonly DataType UInt16    = CreateIntegerDataType<ushort>("uint16", "u16", "ushort");
        public static readonly DataType UInt32    = CreateIntegerDataType<uint>("uint32", "u32", "uint");
        public static readonly DataType UInt64    = CreateIntegerDataType<ulong>("uint64", "u64", "ulong");
        public static readonly DataType UInt128   = CreateIntegerDataType<UInt128>("uint128", "u128");
        public static readonly DataType Int8      = CreateIntegerDataType<sbyte>("int8", "s8");
        public static readonly DataType Int16     = CreateIntegerDataType<short>("int16", "s16");
        public static readonly DataType Int32     = CreateIntegerDataType<int>("int32", "s32");
        public static readonly DataType Int64     = CreateIntegerDataType<long>("int64", "s64");
        public static readonly DataType Int128    = CreateIntegerDataType<Int128>("int128", "s128");
        public static readonly DataType Single    = CreateFloatDataType<float>("single", "float", "float32", "f32", "binary32");
        public static readonly DataType Double    = CreateFloatDataType<double>("double", "float64", "f64", "binary64");
        public static readonly DataType ASCII     = CreateStringDataType(Encoding.ASCII, "ascii", "string");
        public static readonly DataType Latin1    = CreateStringDataType(Encoding.Latin1, "latin1", "iso-8859-1");
        public static readonly DataType UTF8      = CreateStringDataType(Encoding.UTF8, "utf8");
        public static readonly DataType UTF16     = CreateStringDataType(Encoding.Unicode, "utf16", "unicode");
        public static readonly DataType UTF32     = CreateStringDataType(Encoding.UTF32, "utf32");
        //-- Boolean type
        public static readonly DataType Boolean   = CreateLogicalDataType("boolean", "bool");
        // JAVA-Like Data types
        public static readonly DataType Byte      = UInt8;
        
        /// <summary>
        /// length caps how many items are written; null writes every item of the sequence.
        /// </summary>
        protected delegate int BinarySerializerGeneric(BinarySerializer serializerFunc, Span<byte> bytes, object value, int? length);
        public delegate object StringParser(string text);
        #endregion
        #region Properties
        public abstract object Default { get; }
        public string Name { get; }
        public Type BaseType { get; }
        public int Size { get; }
        public int SizeBits => Size * 8;
        public TypeConverter Converter { get; }
        public virtual StringParser Parser => Converter.ConvertFromString;
        /// <summary>
        /// DefaultInvariant compares strings with the invariant culture and orders null first.
        /// Otherwise it calls value1's IComparable.CompareTo, which for built-in numbers throws
        /// ArgumentException when value2 has another type.
        /// </summary>
        protected virtual System.Collections.Comparer Comparer => System.Collections.Comparer.DefaultInvariant;
        public bool IsInteger => this is DataTypeInteger;
        public bool IsNumeric => this is DataTypeNumeric;
        public bool IsFloatingPoint => this is DataTypeFloat;
        public bool IsString => this is DataTypeString;
        public bool IsBoolean => this is DataTypeLogical;
        #endregion
        #region Constructors
        /// <summary>
        /// Size is 0 for reference types such as string. The two collection delegates are built
        /// once per instance and are captured by the GetArray methods.
        /// </summary>
        private protected DataType(Type baseType, IEnumerable<string> names)
        {
            Name = names.First();
            BaseType = baseType;
            Size = BaseType.IsValueType ? Marshal.SizeOf(BaseType) : 0;
            Converter = TypeDescriptor.GetConverter(BaseType);
            _searchKeywords = new HashSet<string>(names);
            _collectionSerializerGeneric = (serializerFunc, bytes, value, length) => {
                // Any sequence is accepted; the items of a value-type array, such as an int[], are
                // boxed one by one.
                if (value is not System.Collections.IEnumerable enumerableValue)
                    throw new ArgumentException("Value must be enumerable.", nameof(value));

                int n = 0;
                // A length of 3 writes at most three items, and fewer if the sequence ends first.
                var range = length.HasValue ? ..length.Value : ..;
                foreach (var item in enumerableValue.Cast<object>().Take(range))
                    n += serializerFunc(bytes[n..], item);
                return n;
            };
            _collectionDeserializerGeneric = (BinaryDeserializer deserializerFunc, ReadOnlySpan<byte> bytes, out object value, int length) => {
                int n = 0;
                // Exactly length items are read, and the result is an object[] of boxed values,
                // not a typed array.
                object[] values = new object[length];
                for (int i = 0; i < length; i++)
                {
                    n += deserializerFunc(bytes[n..], out object item);
                    values[i] = item;
                }
                value = values;
                return n;
            };
        }
        #endregion
        #region Methods
        public abstract BinarySerializer SerializerLittleEndian { get; }
        public abstract BinarySerializer SerializerBigEndian { get; }
        /// <summary>
        /// Little-endian is used when no order is given.
        /// </summary>
        public BinarySerializer GetSerializer(bool isBigEndian = false)
        {
            if (!isBigEndian) return SerializerLittleEndian;
            return SerializerBigEndian;
        }

        public abstract BinaryDeserializer DeserializerLittleEndian { get; }
        public abstract BinaryDeserializer DeserializerBigEndian { get; }
        public BinaryDeserializer GetDeserializer(bool isBigEndian = false)
        {
            if (!isBigEndian) return DeserializerLittleEndian;
            return DeserializerBigEndian;
        }
        public BinarySerializer GetArraySerializer(bool isBigEndian)
        {
            var serializerFunc = GetSerializer(isBigEndian);
            return (bytes, value) => _collectionSerializerGeneric(serializerFunc, bytes, value, null);
        }
        public BinarySerializer GetArraySerializer(bool isBigEndian, int arrayLength)
        {
            var serializerFunc = GetSerializer(isBigEndian);
            return (bytes, value) => _collectionSerializerGeneric(serializerFunc, bytes, value, arrayLength);
        }
        public BinaryDeserializer GetArrayDeserializer(bool isBigEndian)
        {
            var deserializerFunc = GetDeserializer(isBigEndian);
            // The count is derived from the span: 10 bytes of int32 (Size 4) give 10 / 4 = 2
            // items, and the trailing 2 bytes stay unread.
            return (ReadOnlySpan<byte> bytes, out object value) => _collectionDeserializerGeneric(deserializerFunc, bytes, out value, bytes.Length / Size);
        }
        public BinaryDeserializer GetArrayDeserializer(bool isBigEndian, int arrayLength)
        {
            var deserializerFunc = GetDeserializer(isBigEndian);
            return (ReadOnlySpan<byte> bytes, out object value) => _collectionDeserializerGeneric(deserializerFunc, bytes, out value, arrayLength);
        }
        /// <summary>
        /// A null DataType converts to a null Type.
        /// </summary>
        public static explicit operator Type(DataType? dataType) => dataType?.BaseType;
        public static DataType? GetDataType(string typeName)
        {
            ArgumentNullException.ThrowIfNull(typeName);
            // The input is lowercased with the current culture, and no match returns null. A
            // suffixed name such as "u8[4]" matches no keyword; ParseLength reads that suffix
            // separately.
            return _registeredTypes.SingleOrDefault(d => d._searchKeywords.Contains(typeName.ToLower()));
        }
        /// <summary>
        /// Every candidate is at least sizeBits wide, so the closest is the narrowest: 12 gives
        /// int16 and 33 gives int64. When none is wide enough, Aggregate on the empty sequence
        /// throws InvalidOperationException.
        /// </summary>
        public static DataTypeInteger GetSignedIntegerType(int sizeBits)
        {
            // Find a datatype that at least contains the specified bit size and is the closest match
            return _signedIntegerTypes
                .Where(type => type.SizeBits >= sizeBits)
                .Aggregate((closest, next) => Math.Abs(next.SizeBits - sizeBits) < Math.Abs(closest.SizeBits - sizeBits) ? next : closest);
        }
        /// <summary>
        /// Same rule as the signed lookup: 12 bits gives uint16. Above 128 nothing qualifies and it
        /// returns null.
        /// </summary>
        public static DataTypeInteger? GetUnsignedIntegerType(int sizeBits)
        {
            // Find a datatype that at least contains the specified bit size and is the closest match
            return _unsignedIntegerTypes
                .Where(type => type.SizeBits >= sizeBits)
                .MinBy(type => type.SizeBits);
        }
        /// <summary>
        /// The same narrowest-fit rule applies over single (32 bits) and double (64 bits): 16 gives
        /// single, 40 gives double, and anything above 64 throws InvalidOperationException.
        /// </summary>
        public static DataTypeFloat GetFloatingPointType(int sizeBits)
        {
            // Find a datatype that at least contains the specified bit size and is the closest match
            return _floatingPointTypes
                .Where(type => type.SizeBits >= sizeBits)
                .Aggregate((closest, next) => Math.Abs(next.SizeBits - sizeBits) < Math.Abs(closest.SizeBits - sizeBits) ? next : closest);
        
        }
        /// <summary>
        /// Throws InvalidOperationException unless exactly one registered type has that base type.
        /// Aliases such as Byte are not registered a second time.
        /// </summary>
        public static DataType OfType(Type type) => _registeredTypes.Single(rt => rt.BaseType == type);
        public static DataType OfType<T>() => OfType(typeof(T));
        /// <summary>
        /// Equal values compare equal, also when boxed separately.
        /// </summary>
        public virtual bool CompareEquality(object value1, object value2) => object.Equals(value1, value2);
        public int Compare(object value1, object value2) => Comparer.Compare(value1, value2);
        #endregion
        #region HelperMethods
        /// <summary>
        /// Duplicates are detected by Name alone, using an ordinal comparison; the other keywords
        /// are not checked here. A throw here during static initialization surfaces as a
        /// TypeInitializationException on the first use of DataType.
        /// </summary>
        private static T RegisterInstance<T>(T instance) where T : DataType
        {
            // Perform sanity check before adding the instance
            if (_registeredTypes.Any(type => string.Equals(type.Name, instance.Name)))
                throw new InvalidOperationException("The DataType instance \"" + instance.Name + "\" is already registered.");

            // Register new instance
            _registeredTypes.Add(instance);

            // Any other kind, such as the logical type, stays only in the main registry, so the
            // size lookups never return it.
            switch (instance)
            {
                case DataTypeInteger type:
                    // IsSigned is set by DataTypeInteger from the base type's interfaces.
                    if (type.IsSigned)
                        _signedIntegerTypes.Add(type);
                    else
                        _unsignedIntegerTypes.Add(type);
                    break;
                case DataTypeFloat type:
                    _floatingPointTypes.Add(type);
                    break;
                case DataTypeString type:
                    _stringTypes.Add(type);
                    break;
            }

            return instance;
        }
        private static DataTypeInteger<T> CreateIntegerDataType<T>(params string[] names) where T : IBinaryInteger<T>, IMinMaxValue<T> => RegisterInstance(new DataTypeInteger<T>(names));
        private static DataTypeFloat<T> CreateFloatDataType<T>(params string[] names) where T : IFloatingPoint<T>, IMinMaxValue<T> => RegisterInstance(new DataTypeFloat<T>(names));
        private static DataTypeString CreateStringDataType(Encoding encoding, params string[] names) => RegisterInstance(new DataTypeString(encoding, names));
        private static DataTypeDateTime CreateDateTimeDataType(params string[] names) => RegisterInstance(new DataTypeDateTime(names));
        private static DataTypeLogical CreateLogicalDataType(params string[] names) => RegisterInstance(new DataTypeLogical(names));
        #endregion
        #region Overloads
        public bool Equals(DataType? other)
        {
            if (other is null) return false;
            // Equality requires both the base type and the Name (ordinal) to match.
            return BaseType.Equals(other.BaseType) 
                && string.Equals(Name, other.Name);
        }
        public override bool Equals(object? obj) => Equals(obj as DataType);
        public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), BaseType.GetHashCode(), Name.GetHashCode());
        #endregion
        #region RegEx
        private readonly HashSet<string> _searchKeywords;
        /// <summary>
        /// Matches a run of word characters, optionally followed by square brackets that hold zero
        /// or more digits.
        /// </summary>
        private static readonly Regex dataTypePattern = new Regex("^(?<name>[\\w]+)(\\[(?<length>[\\d]*)\\])?$", RegexOptions.Compiled);
        private readonly BinarySerializerGeneric _collectionSerializerGeneric;
        private readonly BinaryDeserializerGeneric _collectionDeserializerGeneric;
        /// <summary>
        /// Returns 1 when there are no brackets, -1 for empty brackets, and the bracketed number
        /// otherwise. Null or non-matching text gives 0: "u16[8]" gives 8, "u16[]" gives -1 and
        /// "u16[x]" gives 0.
        /// </summary>
        public static int ParseLength(string name)
        {
            Match match = dataTypePattern.Match(name ?? string.Empty);
            int length = 0;
            if (match.Success)
            {
                // A digit string too long for int makes int.Parse throw OverflowException.
                Group lengthGroup = match.Groups["length"];
                if (!lengthGroup.Success)
                    length = 1;
                else if (string.IsNullOrEmpty(lengthGroup.Value))
                    length = -1;
                else
                    length = int.Parse(lengthGroup.Value);
            }
            return length;
        }
        #endregion
        #region Delegates
        /// <summary>
        /// Both delegates return the number of bytes written or read, which the array wrappers use
        /// to advance through the span.
        /// </summary>
        public delegate int BinarySerializer(Span<byte> bytes, object value);
        public delegate int BinaryDeserializer(ReadOnlySpan<byte> bytes, out object value);
        protected delegate int BinaryDeserializerGeneric(BinaryDeserializer deserializerFunc, ReadOnlySpan<byte> bytes, out object value, int length);
        #endregion
    }
}
