/*
 * A section with no field structure. A null or empty name becomes "PacketPayloadSection", and
 * HasFields is always false.
 */
using QuariTix.Toolbox.PacketStructures.Metrics;

namespace QuariTix.Toolbox.PacketStructures.Sections;

/// <summary>
/// A payload section without any known structure.
/// </summary>
public sealed class PacketPayloadSection(string name, StructureLength length, bool isBigEndian) 
    : PacketSection(string.IsNullOrEmpty(name) ? nameof(PacketPayloadSection) : name, length, isBigEndian)
{
    public override bool HasFields => false;
    
    public override PacketPayloadSection Clone(StructureLength? sectionLength = null) => new(Name, sectionLength ?? Length, IsBigEndian);
}
