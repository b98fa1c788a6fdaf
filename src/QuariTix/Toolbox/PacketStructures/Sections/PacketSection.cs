/*
 * Base for packet sections. Every section is a PacketStructure of DataType.Byte, so its Length
 * counts byte elements. Subclasses report whether they hold fields and can clone themselves with a
 * new length.
 */
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.BaseStructures.DataTypes;

namespace QuariTix.Toolbox.PacketStructures.Sections;

/// <summary>
/// Packet section base class.
/// </summary>
public abstract class PacketSection : PacketStructure
{
    public abstract bool HasFields { get; }
    
    protected PacketSection(string name, StructureLength length, bool isBigEndian) 
        : base(name, DataType.Byte, length, isBigEndian)
    {
        
    }

    public override string ToString() => $"PacketSection::{GetType().Name}::{Name}";

    /// <summary>
    /// A null length keeps the current Length in the clone.
    /// </summary>
    public abstract PacketSection Clone(StructureLength? sectionLength = null);
}
