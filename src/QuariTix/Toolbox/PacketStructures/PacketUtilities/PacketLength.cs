/*
 * Describes a length field by its name, CLR base type and serializer, and by the start and end
 * indices of the span it covers.
 */
using System;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.PacketStructures.Metrics;

namespace QuariTix.Toolbox.PacketStructures.PacketUtilities;

public class PacketLength(string _name, Type _baseType, DataType.BinarySerializer serializer, StructureIndex _start, StructureIndex _end)
{
    /// <summary>
    /// A plain mutable field that defaults to false; the constructor does not set it.
    /// </summary>
    public bool IsIncludePayload;

    public string Name { get; } = _name;

    public Type BaseType { get; } = _baseType;

    public DataType.BinarySerializer LengthSerializer { get; } = serializer;

    public StructureIndex Start { get; } = _start;
    
    public StructureIndex End { get; } = _end;
}
