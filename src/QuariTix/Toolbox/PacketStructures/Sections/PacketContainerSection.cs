/*
 * Keeps an ordered list of fields owned by a section. Registering or inserting a field first calls
 * SetContainer on it with this section. Lookups match names exactly under the invariant culture.
 * GetFields can place each data field's bit fields after it. Clones pass the same field instances
 * to the new section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuariTix.Toolbox.Extensions;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFields;

namespace QuariTix.Toolbox.PacketStructures.Sections;

/// <summary>
/// A data container section with multiple packet fields.
/// </summary>
public class PacketContainerSection : PacketSection
{
    private readonly IList<PacketField> _fields = new List<PacketField>();
    
    public override bool HasFields => _fields.Any();
    
    public PacketContainerSection(string name, StructureLength length, IEnumerable<PacketField> fields, bool isBigEndian) : base(name, length, isBigEndian)
    {
        RegisterFields(fields);
    }
    
    public override string ToString() => $"PacketSection::{GetType().Name}::{Name}";

    public void RegisterFields(IEnumerable<PacketField> fields)
    {
        foreach (PacketField field in fields)
        {
            // The container is set before the field joins the list.
            field.SetContainer(this);
            
            _fields.Add(field);
        }
    }

    /// <summary>
    /// This returns null when no field has the name. SingleOrDefault throws
    /// InvalidOperationException when two fields share it.
    /// </summary>
    public PacketField? GetField(string name) => _fields.SingleOrDefault((field) => string.Equals(field.Name, name, StringComparison.InvariantCulture));
    
    /// <summary>
    /// The flattened order puts each data field before its bit fields. For example, a data field A
    /// with bits b1 and b2, followed by a field C, yields A, b1, b2, C.
    /// </summary>
    public IEnumerable<PacketField> GetFields(bool includeBitFields = false) =>
        !includeBitFields
            ? _fields
            : _fields.SelectMany((f) => (f is PacketDataField field)
                ? field.GetBitFields().Prepend(f)
                : f.Yield());

    /// <summary>
    /// Only PacketDataField entries count, and the result is null when there are none.
    /// </summary>
    public PacketDataField? GetFirstField() => _fields.OfType<PacketDataField>().FirstOrDefault();
    
    public PacketDataField? GetLastField() => _fields.OfType<PacketDataField>().LastOrDefault();
    
    /// <summary>
    /// The clone's constructor calls SetContainer on these same field instances, so they then point
    /// at the clone.
    /// </summary>
    public override PacketContainerSection Clone(StructureLength? sectionLength = null) => new(Name, sectionLength ?? Length, _fields, IsBigEndian);

    public PacketContainerSection Clone(StructureLength? sectionLength = null, IEnumerable<PacketField>? fields = null) => new(Name, sectionLength ?? Length, fields ?? _fields, IsBigEndian);

    public void InsertMacroField(PacketField field)
    {
        field.SetContainer(this);

        // Macro fields go to the front, ahead of every registered field.
        _fields.Insert(0, field);
    }
}
