namespace QuariTix.Toolbox.PacketStructures.FieldBase;

/// <summary>
/// Base interface for a collection of field structures.
/// </summary>
public interface IFieldBaseCollection : IReadOnlyCollection<FieldBaseClass>
{
   /// <summary>
   /// Gets the parent field base collection.
   /// </summary>
   IFieldBaseCollection? Parent { get; }
   
   /// <summary>
   /// Gets the size of the field collection.
   /// </summary>
   FieldSize Size { get; set; }

   /// <summary>
   /// Uses the fully qualified field name to find a structure within the set of fields.
   /// </summary>
   /// <param name="name">
   /// The name of the fields to retrieve, in hierarchical order. For example, passing in 'External.Options.Option'
   /// will find the 'Option' field in the 'Options' structure in the 'External' structure. If structure names do not
   /// have the '[]' suffix, then only a single structure will be searched for a specific name in any specific level of
   /// nesting. See <c>FieldBaseStructureFactory</c>
   /// for more information on standard structure name behavior.
   /// </param>
   /// <returns>The field if found, or <c>null</c> if it could not be found.</returns>
   FieldBaseClass? GetStructureByName(string name);
}
