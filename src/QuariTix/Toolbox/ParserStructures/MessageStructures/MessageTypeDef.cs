/*
 * Defines one message type as an ordered list of fields, each tagged with its position. The
 * constructor numbers the fields, Size and IsVariableSize total over them, and
 * GetStructuresFlatten opens field groups one level deep.
 */
namespace QuariTix.Toolbox.ParserStructures.MessageStructures;

using System.Collections.Generic;
using System.Linq;
using BaseStructures.MessengerUtilities;
using PacketStructures.FieldBase;
using PacketStructures.Fields;

public class MessageTypeDef
{

    private readonly ICollection<FieldBaseClass> typeStructures;

    public MessageType TypeId { get; }
    public object Identifier { get; }
    /// <summary>
    /// Each field adds its Size cast to int times its Length, so a field with Size 2 and Length 3
    /// adds 6.
    /// </summary>
    public int Size => typeStructures.Sum(s => (int)s.Size * s.Length);

    public bool IsVariableSize => typeStructures.Any(s => s.IsVariableSize);
    public MessageTypeDef(object identifier, MessageType typeId,
        IEnumerable<FieldBaseClass> structures)
    {
        typeStructures = new List<FieldBaseClass>();
        var i = 0;
        foreach (var f in structures)
        {
            // Sets Index on the caller's own field objects, counting from 0 in enumeration order.
            f.Index = i++;
            typeStructures.Add(f);
        }
        Identifier = identifier;
        TypeId = typeId;
    }

    public IEnumerable<FieldBaseClass> GetStructures()
    {
        return typeStructures;
    }

    public IEnumerable<FieldBaseClass> GetStructuresFlatten()
    {
        var structures = new List<FieldBaseClass>();
        foreach (var f in typeStructures)
        {
            // Group members are added without new indexes, and groups nested inside a group stay
            // closed.
            if (f is FieldGroup group) structures.AddRange(group.Fields);
            else structures.Add(f);
        }

        return structures;
    }
}
