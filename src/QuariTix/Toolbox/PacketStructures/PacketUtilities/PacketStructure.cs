/*
 * A named packet element made of a DataType repeated by a StructureLength, in a fixed byte order.
 * The constructor chooses the serializer and deserializer once. Arrays that are not strings get
 * array delegates, bound to a fixed count when the length is constant. Everything else gets scalar
 * delegates. Deserialize, Serialize and Parse only forward to those delegates.
 */
using System;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.BaseStructures.DataTypes;

namespace QuariTix.Toolbox.PacketStructures.PacketUtilities;

public abstract class PacketStructure
{
    public string Name { get; }

    /// <summary>
    /// Setting Length later does not rebuild Serializer or Deserializer, which were chosen from the
    /// length given to the constructor.
    /// </summary>
    public virtual StructureLength Length { get; set; }
    
    public bool IsIndefiniteLength => Length is StructureLengthIndefinite;
    
    public bool IsDefiniteLength => Length is StructureLengthValue;
    
    public bool IsFixedLength => Length.IsConstant;
    
    /// <summary>
    /// This is true for any non-constant length or a constant above one. For example, a constant 4
    /// is an array and a constant 1 is a scalar.
    /// </summary>
    public bool IsArray => !IsFixedLength || (int)Length > 1;

    /// <summary>
    /// Size is in bytes, for example a length of 4 times a 2-byte type gives 8.
    /// </summary>
    public int Size => (int)Length * Type.Size;

    public DataType Type { get; }

    public bool IsBigEndian { get; init; }
    
    public virtual DataType.BinarySerializer Serializer { get; }

    public virtual DataType.BinaryDeserializer Deserializer { get; }

    public virtual DataType.StringParser StringParser { get; }

    public PacketStructure(string name, DataType type, StructureLength length, bool isBigEndian)
    {
        ArgumentNullException.ThrowIfNull(name, nameof(name));
        ArgumentNullException.ThrowIfNull(length, nameof(length));
        ArgumentNullException.ThrowIfNull(type, nameof(type));

        Name = name;
        Length = length;
        Type = type;

        IsBigEndian = isBigEndian;

        // A DataTypeString keeps the scalar serializer even when its length is above one.
        if (IsArray && Type is not DataTypeString)
        {
            Serializer = IsFixedLength
                ? Type.GetArraySerializer(IsBigEndian, (int)Length)
                : Type.GetArraySerializer(IsBigEndian);

            Deserializer = IsFixedLength
                ? Type.GetArrayDeserializer(IsBigEndian, (int)Length)
                : Type.GetArrayDeserializer(IsBigEndian);
        }
        else
        {
            Serializer = Type.GetSerializer(IsBigEndian);

            Deserializer = Type.GetDeserializer(IsBigEndian);
        }

        StringParser = type.Parser;
    }

    public override string ToString() => $"{GetType().Name}:{Name}";

    public virtual object Deserialize(ReadOnlySpan<byte> bytes)
    {
        Deserializer(bytes, out object data);
        
        return data;
    }
    
    public virtual void Serialize(Span<byte> bytes, object value) => Serializer(bytes, value);

    public virtual object Parse(string text) => StringParser(text);
}
