/*
 * Wraps a PacketFormat in a new PacketParserRecipe; no start or end byte sequences are attached
 * here.
 */
using System.Linq.Expressions;
using QuariTix.Toolbox.DataPacket;

// ReSharper disable once CheckNamespace
namespace QuariTix.Toolbox.Messenger.PacketManager;

public static class PacketParserRecipeFactory
{
  #region Methods

  public static PacketParserRecipe CreateRecipe(PacketFormat format)
  {
    return new PacketParserRecipe(format);
  }

  #endregion
}
