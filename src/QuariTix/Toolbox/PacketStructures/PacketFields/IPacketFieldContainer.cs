namespace QuariTix.Toolbox.PacketStructures.PacketFields;

/// <summary>
/// Interface for a type that contains packet fields.
/// </summary>
public interface IPacketFieldContainer
{  
   /// <summary>
   /// Gets a packet field in the container by name.
   /// </summary>
   /// <param name="name">The name of the field to get, relative to this container.</param>
   /// <returns>The field, or <c>null</c> if not found.</returns>
   PacketField? GetField(string name);
   
   /// <summary>
   /// Gets all of the fields in the packet.
   /// </summary>
   /// <param name="includeBitFields"><c>true</c> to include bit-field fields in the results.</param>
   /// <returns>An enumeration of all of the packet fields.</returns>
   IEnumerable<PacketField> GetFields(bool includeBitFields = false);
}
