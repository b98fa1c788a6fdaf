/*
 * Provides the shared binary reading and writing for numeric data types, leaving each concrete
 * subclass to declare only its value range through MinimumValue and MaximumValue. The constructor
 * looks up the base type in two static tables, each holding a pair of raw delegates with the
 * little-endian one at index 0 and the big-endian one at index 1. It wraps each raw delegate in
 * the public BinarySerializer or BinaryDeserializer shape, and every wrapper reports Size as the
 * byte count. The static tables are filled by field initializers, which C# runs before any
 * instance constructor, so they are ready when the lookups happen.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace QuariTix.Toolbox.BaseStructures.DataTypes;

/// <summary>
/// Base <see cref="DataType"/> implementation for numeric types.
/// <para>
/// This class is abstract, and its main purpose is to allow the creation of classes that behave the
/// same as <see cref="DataTypeNumeric"/>, but have different <see cref="MinimumValue"/> and <see cref="MaximumValue"/> values.
/// This is crucial in some use cases, since a specific app or framework should be able to use a numeric type
/// limited to the specific range of values that are of interest, and to exclude other illegal or undesirable values. 
/// </para>
/// </summary>
public abstract class DataTypeNumeric : DataType
{
    #region Constructors

    /// <summary>
    /// Being private protected, this can only be called by derived classes in the same assembly.
    /// Every wrapper it builds keeps a reference to the looked-up delegate pair, and the base type
    /// is fixed at construction, so later changes to the static tables do not alter an existing
    /// instance.
    /// </summary>
    private protected DataTypeNumeric(Type baseType, IEnumerable<string> names) : base(baseType, names)
    {
        // The fallback pair writes Size zero bytes whatever the value. Copying a Size-long array
        // into a shorter span throws rather than truncating.
        if (!_numericSerializers.TryGetValue(baseType, out var serializerPair))
        {
            // Fallback (this should never happen)
            serializerPair = new[]
            {
                new BinarySerializerInternal((bytes, _) => new byte[Size].CopyTo(bytes)),
                new BinarySerializerInternal((bytes, _) => new byte[Size].CopyTo(bytes))
            };
        }

        // The raw delegates return nothing, so the wrapper supplies the byte count itself. A
        // caller that advances a buffer by the returned value relies on Size equalling the width
        // actually written, for example 4 bytes for int.
        SerializerLittleEndian = new BinarySerializer(((span, value) =>
        {
            // The raw writer unboxes the value to the exact base type. A boxed int passed to a
            // long-based type therefore throws InvalidCastException instead of being widened, so
            // callers must convert values before serializing.
            serializerPair[0](span, value);
            return Size;
        }));
        // Built the same way as the little-endian wrapper, except that it uses index 1 of the same
        // pair.
        SerializerBigEndian = new BinarySerializer(((span, value) =>
        {
            serializerPair[1](span, value);
            return Size;
        }));

        // The fallback ignores the input bytes and yields Default, so a type without a table entry
        // still deserializes without throwing.
        if (!_numericDeserializers.TryGetValue(baseType, out var deserializerPair))
        {
            // Fallback: this should never happen
            deserializerPair = new[] {new BinaryDeserializerInternal(bytes => Default), new BinaryDeserializerInternal(bytes => Default)};
        }

        // The result is boxed as the base type, for example a short for a 16-bit type. The
        // BinaryPrimitives readers throw if the span is shorter than the width. The byte and sbyte
        // entries read bytes[0], so an empty span throws IndexOutOfRangeException.
        DeserializerLittleEndian = new BinaryDeserializer(((ReadOnlySpan<byte> bytes, out object value) =>
        {
            value = deserializerPair[0](bytes);
            // Exactly Size bytes are reported as consumed, even when the span is longer. Trailing
            // bytes are left for the caller, so values can be read one after another from a single
            // buffer.
            return Size;
        }));
        DeserializerBigEndian = new BinaryDeserializer(((ReadOnlySpan<byte> bytes, out object value) =>
        {
            // Index 1 reads the bytes most-significant first. For a 16-bit type the bytes 0x01
            // 0x02 give 258 here, while the little-endian deserializer gives 513 from the same
            // span.
            value = deserializerPair[1](bytes);
            return Size;
        }));
    }

    #endregion

    #region Methods and properties

    /// <summary>
    /// Delegate for internal deserialization methods
    /// </summary>
    protected delegate object BinaryDeserializerInternal(ReadOnlySpan<byte> bytes);

    /// <summary>
    /// Delegate for internal serialization methods
    /// </summary>
    protected delegate void BinarySerializerInternal(Span<byte> bytes, object value);

    /// <summary>
    /// Dictionary for numeric types deserializers
    /// </summary>
    protected static readonly Dictionary<Type, BinaryDeserializerInternal[]> _numericDeserializers = new()
    {
        {typeof(sbyte), new BinaryDeserializerInternal[] {bytes => (sbyte)bytes[0], bytes => (sbyte)bytes[0]}},
        {typeof(short), new BinaryDeserializerInternal[] {bytes => BinaryPrimitives.ReadInt16LittleEndian(bytes), bytes => BinaryPrimitives.ReadInt16BigEndian(bytes)}},
        {typeof(int), new BinaryDeserializerInternal[] {bytes => BinaryPrimitives.ReadInt32LittleEndian(bytes), bytes => BinaryPrimitives.ReadInt32BigEndian(bytes)}},
        {typeof(long), new BinaryDeserializerInternal[] {bytes => BinaryPrimitives.ReadInt64LittleEndian(bytes), bytes => BinaryPrimitives.ReadInt64BigEndian(bytes)}},
        {typeof(byte), new BinaryDeserializerInternal[] {bytes => bytes[0], bytes => bytes[0]}},
        {typeof(ushort), new BinaryDeserializerInternal[] {bytes => BinaryPrimitives.ReadUInt16LittleEndian(bytes), bytes => BinaryPrimitives.ReadUInt16BigEndian(bytes)}},
        {typeof(uint), new BinaryDeserializerInternal[] {bytes => BinaryPrimitives.ReadUInt32LittleEndian(bytes), bytes => BinaryPrimitives.ReadUInt32BigEndian(bytes)}},
        {typeof(ulong), new BinaryDeserializerInternal[] {bytes => BinaryPrimitives.ReadUInt64LittleEndian(bytes), bytes => BinaryPrimitives.ReadUInt64BigEndian(bytes)}},
        {typeof(float), new BinaryDeserializerInternal[] {bytes => BinaryPrimitives.ReadSingleLittleEndian(bytes), bytes => BinaryPrimitives.ReadSingleBigEndian(bytes)}},
        {typeof(double), new BinaryDeserializerInternal[] {bytes => BinaryPrimitives.ReadDoubleLittleEndian(bytes), bytes => BinaryPrimitives.ReadDoubleBigEndian(bytes)}},
        {typeof(Int128), new BinaryDeserializerInternal[] {bytes => BinaryPrimitives.ReadInt128LittleEndian(bytes), bytes => BinaryPrimitives.ReadInt128BigEndian(bytes)}},
        {typeof(UInt128), new BinaryDeserializerInternal[] {bytes => BinaryPrimitives.ReadUInt128LittleEndian(bytes), bytes => BinaryPrimitives.ReadUInt128BigEndian(bytes)}},
    };

    /// <summary>
    /// Dictionary for numeric types serializers
    /// </summary>
    protected static readonly Dictionary<Type, BinarySerializerInternal[]> _numericSerializers =
        new()
        {
            {typeof(sbyte), new BinarySerializerInternal[] {(bytes, value) => bytes[0] = (byte)(sbyte)value, (bytes, value) => bytes[0] = (byte)(sbyte)value}},
            {typeof(short), new BinarySerializerInternal[] {(bytes, value) => BinaryPrimitives.WriteInt16LittleEndian(bytes, (short)value), (bytes, value) => BinaryPrimitives.WriteInt16BigEndian(bytes, (short)value)}},
            {typeof(int), new BinarySerializerInternal[] {(bytes, value) => BinaryPrimitives.WriteInt32LittleEndian(bytes, (int)value), (bytes, value) => BinaryPrimitives.WriteInt32BigEndian(bytes, (int)value)}},
            {typeof(long), new BinarySerializerInternal[] {(bytes, value) => BinaryPrimitives.WriteInt64LittleEndian(bytes, (long)value), (bytes, value) => BinaryPrimitives.WriteInt64BigEndian(bytes, (long)value)}},
            {typeof(byte), new BinarySerializerInternal[] {(bytes, value) => bytes[0] = (byte)value, (bytes, value) => bytes[0] = (byte)value}},
            {typeof(ushort), new BinarySerializerInternal[] {(bytes, value) => BinaryPrimitives.WriteUInt16LittleEndian(bytes, (ushort)value), (bytes, value) => BinaryPrimitives.WriteUInt16BigEndian(bytes, (ushort)value)}},
            {typeof(uint), new BinarySerializerInternal[] {(bytes, value) => BinaryPrimitives.WriteUInt32LittleEndian(bytes, (uint)value), (bytes, value) => BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)value)}},
            {typeof(ulong), new BinarySerializerInternal[] {(bytes, value) => BinaryPrimitives.WriteUInt64LittleEndian(bytes, (ulong)value), (bytes, value) => BinaryPrimitives.WriteUInt64BigEndian(bytes, (ulong)value)}},
            {typeof(float), new BinarySerializerInternal[] {(bytes, value) => BinaryPrimitives.WriteSingleLittleEndian(bytes, (float)value), (bytes, value) => BinaryPrimitives.WriteSingleBigEndian(bytes, (float)value)}},
            {typeof(double), new BinarySerializerInternal[] {(bytes, value) => BinaryPrimitives.WriteDoubleLittleEndian(bytes, (double)value), (bytes, value) => BinaryPrimitives.TryWriteDoubleBigEndian(bytes, (double)value)}},
            {typeof(Int128), new BinarySerializerInternal[] {(bytes, value) => BinaryPrimitives.WriteInt128LittleEndian(bytes, (Int128)value), (bytes, value) => BinaryPrimitives.WriteInt128BigEndian(bytes, (Int128)value)}},
            {typeof(UInt128), new BinarySerializerInternal[] {(bytes, value) => BinaryPrimitives.WriteUInt128LittleEndian(bytes, (UInt128)value), (bytes, value) => BinaryPrimitives.WriteUInt128BigEndian(bytes, (UInt128)value)}}
        };

    /// <inheritdoc cref="DataType.SerializerLittleEndian" />
    public override BinarySerializer SerializerLittleEndian { get; }

    /// <inheritdoc cref="DataType.SerializerBigEndian" />
    public override BinarySerializer SerializerBigEndian { get; }

    /// <inheritdoc cref="DataType.DeserializerLittleEndian" />
    public override BinaryDeserializer DeserializerLittleEndian { get; }

    /// <inheritdoc cref="DataType.DeserializerBigEndian" />
    public override BinaryDeserializer DeserializerBigEndian { get; }

    /// <inheritdoc cref="DataType.MinimumValue"/>
    public abstract IComparable MinimumValue { get; }

    /// <inheritdoc cref="DataType.MaximumValue"/>
    public abstract IComparable MaximumValue { get; }
    #endregion
}
