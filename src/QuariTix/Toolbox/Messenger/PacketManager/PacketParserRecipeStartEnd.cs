/*
 * Adds message start and end byte sequences to a PacketParserRecipe whose format goes to the base
 * constructor.
 */
using QuariTix.Toolbox.DataPacket;

// ReSharper disable once CheckNamespace
namespace QuariTix.Toolbox.Messenger.PacketManager;

public class PacketParserRecipeStartEnd : PacketParserRecipe
{
  #region Fields

public readonly byte[] MessageStartSequence;

public readonly byte[] MessageEndSequence;

  #endregion

  #region Constructors

   public PacketParserRecipeStartEnd(PacketFormat format, byte[] startSequence, byte[] endSequence) : base(format)
   {
     // Arrays are kept by reference, so caller edits after construction show through these fields.
     MessageStartSequence = startSequence;
     MessageEndSequence = endSequence;
   }

  #endregion

}
