using System;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.BaseStructures.DataTypes;

namespace QuariTix.Toolbox.PacketStructures;

public readonly struct StructureTypeDescriptor
{
    public DataType Type { get; }
    
    public StructureLength Length { get; }

    /// <summary>
    /// A null length is indefinite (as in <c>u8[]</c>), and a number n an absolute length of n.
    /// </summary>
    public StructureTypeDescriptor(DataType type, int? length)
    {
        Type = type;
        Length = length is null ? StructureLength.Null : new StructureLengthAbsolute(length.Value);
    }

    public override string ToString()
    {
        // An indefinite length prints as Name[], and any other length as Name[length], for example
        // Name[4].
        return Length is StructureLengthIndefinite ? $"{Type.Name}[]" : $"{Type.Name}[{Length}]";
    }
}
