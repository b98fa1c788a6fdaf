/*
 * Defines the allowed values of a packet field for one DataType. The four kinds are: sets of
 * arrays, an inclusive range, sets of single values and sets of strings. Constructors reject any
 * given value whose element type differs from the DataType's BaseType. Check tests a candidate
 * against the allowed values. GetValue serializes the allowed value at an index into a new byte
 * buffer, using the DataType's serializers in the chosen byte order; a range has no indexed
 * values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;

using QuariTix.Toolbox.BaseStructures;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using Type = System.Type;

namespace QuariTix.Toolbox.PacketStructures.PacketFieldValues;

public abstract class PacketFieldValue
{
    public DataType Type { get; }

    public PacketFieldValue(DataType dataType)
    {
        // Each subclass relies on Type for serializers and comparisons, so a null type is refused
        // here.
        ArgumentNullException.ThrowIfNull(dataType, nameof(dataType));

        Type = dataType;
    }

    public abstract bool Check(object value);

    /// <summary>
    /// Gets value at index.
    /// </summary>
    /// <param name="index">Element index.</param>
    /// <param name="isBigEndian">True for MSB, false for LSB.</param>
    /// <returns>Returns expected value at index.</returns>
    public abstract byte[] GetValue(int index, bool isBigEndian = false);

    /// <summary>
    /// Returns true when the value's element type matches the DataType's BaseType exactly. A
    /// subclass of BaseType does not match. Null is rejected.
    /// </summary>
    protected bool CheckValueType(object value)
    {
        if (value == null) return false;

        Type valueType = value.GetType();

        // A collection is judged by its element type. For example, an int?[] implements
        // IEnumerable<int?>, giving int? and then int. A string is IEnumerable<char>, so it is
        // judged as char.
        if (value is IEnumerable)
        {
            // SingleOrDefault throws InvalidOperationException if the type implements
            // IEnumerable<> more than once. It yields null if the type only implements the
            // non-generic interface, and then the collection's own type is compared.
            var enumerable = valueType.GetInterfaces()
                .SingleOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            
            if (enumerable != null)
            {
                valueType = enumerable.GetGenericArguments()[0];
                
                if (valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    valueType = valueType.GetGenericArguments()[0];
                }
            }
        }

        return Type.BaseType == valueType;
    }
}


public class PacketFieldValueArray : PacketFieldValue
{
    public PacketFieldValueArray(
        DataType dataType,
        IEnumerable<System.Array> valueSet)
        : base(dataType)
    {
        // The arrays are flattened and each boxed element is checked on its own, so every element
        // must match BaseType. The check reads valueSet once and ToList reads it again.
        if (valueSet.SelectMany(array => array.Cast<object>()).Any(value => !CheckValueType(value)))
            throw new ArgumentException(string.Empty, nameof(valueSet));

        _valueSet = valueSet.ToList();
    }

    public override bool Check(
        [MaybeNullWhen(false)][NotNullWhen(true)] object value)
    {
        if (value is not IEnumerable)
            return false;

        // Matching is structural: a candidate must have the same length and equal elements as an
        // allowed array, not be the same instance. For example, an allowed {1, 2} matches a new
        // array {1, 2} of the same element type.
        return _valueSet.Any(array => array.Equals(value, StructuralComparisons.StructuralEqualityComparer));
    }

    public override byte[] GetValue(
        int index,
        bool isBigEndian = false)
    {
        var serializer = Type.GetArraySerializer(isBigEndian);

        // The index picks an array in the order the set was given; an index outside the list
        // throws ArgumentOutOfRangeException. The buffer is sized to its elements, which go to
        // the serializer as objects, since a typed array such as ushort[] is no IEnumerable<object>.
        Array array = (Array)_valueSet.ToList()[index];
        Span<byte> bytes = new byte[Type.Size * array.Length];
        serializer(bytes, array.Cast<object>());

        return bytes.ToArray();
    }

    /// <summary>
    /// Kept in the order given, which is the order GetValue indexes.
    /// </summary>
    private readonly IReadOnlyCollection<IStructuralEquatable> _valueSet;
}


public class PacketFieldValueRange : PacketFieldValue
{
    public object LimitLower { get; }
    public object LimitUpper { get; }

    public PacketFieldValueRange(
        DataType dataType,
        object limitLower,
        object limitUpper)
        : base(dataType)
    {
        // Both limits are required because CheckValueType and Compare need real values.
        ArgumentNullException.ThrowIfNull(limitLower, nameof(limitLower));
        ArgumentNullException.ThrowIfNull(limitUpper, nameof(limitUpper));

        if (!CheckValueType(limitLower))
            throw new ArgumentException(string.Empty, nameof(limitLower));
        if (!CheckValueType(limitUpper))
            throw new ArgumentException(string.Empty, nameof(limitUpper));

        LimitLower = limitLower;
        LimitUpper = limitUpper;
    }

    public override bool Check(
        object value)
    {
        // Both bounds are inclusive. With limits 10 and 20, the values 10 and 20 pass and 21
        // fails.
        return Type.Compare(value, LimitLower) >= 0 && 
            Type.Compare(value, LimitUpper) <= 0;
    }

    public override byte[] GetValue(
        int index,
        bool isBigEndian = false)
    {
        // A range has no list of values to pick by index.
        throw new NotSupportedException();
    }
}


public class PacketFieldValueSingle : PacketFieldValue
{
    public PacketFieldValueSingle(
        DataType dataType,
        IEnumerable<object> valueSet)
        : base(dataType)
    {
        // Every allowed value must match BaseType exactly, or ArgumentException is thrown with an
        // empty message.
        if (valueSet.Any(value => !CheckValueType(value)))
            throw new ArgumentException(string.Empty, nameof(valueSet));

        _valueSet = valueSet.ToList();
    }

    public override bool Check(
        [MaybeNullWhen(false)][NotNullWhen(true)] object value)
    {
        if (value is null)
            return false;

        // Equality is left to the DataType's CompareEquality, not to object.Equals.
        return _valueSet.Any(allowedValue => Type.CompareEquality(allowedValue, value));
    }

    public override byte[] GetValue(
        int index,
        bool isBigEndian = false)
    {
        var serializer = Type.GetSerializer(isBigEndian);

        // One element of Type.Size bytes is serialized.
        Span<byte> bytes = new byte[Type.Size];
        // An index outside the list throws ArgumentOutOfRangeException.
        serializer(bytes, _valueSet.ToList()[index]);

        return bytes.ToArray();
    }

    private readonly IReadOnlyCollection<object> _valueSet;
}


public class PacketFieldValueString : PacketFieldValue
{
    public PacketFieldValueString(
        DataType dataType,
        IEnumerable<string> valueSet)
        : base(dataType)
    {
        // Unlike the other kinds, these strings are stored without a CheckValueType check.
        _valueSet = valueSet.ToList();
    }

    public override bool Check(
        [MaybeNullWhen(false)][NotNullWhen(true)] object value)
    {
        if (value is null)
            return false;

        return _valueSet.Any(allowedValue => Type.CompareEquality(allowedValue, value));
    }

    public override byte[] GetValue(
        int index,
        bool isBigEndian = false)
    {
        var serializer = Type.GetSerializer(isBigEndian);

        // The buffer is sized to the string's bytes in the encoding of the byte order.
        var stringType = (DataTypeString)Type;
        string value = _valueSet.ToList()[index];
        Span<byte> bytes = new byte[(isBigEndian ? stringType.EncodingBigEndian : stringType.EncodingLittleEndian).GetByteCount(value)];
        serializer(bytes, value);

        return bytes.ToArray();
    }

    private readonly IReadOnlyCollection<string> _valueSet;
}
