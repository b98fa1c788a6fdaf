namespace QuariTix.Toolbox.Messenger.PacketManager.Serializers
{
    /// <summary>
    /// For accessing <see cref="Parsed"/> packet's structures.
    /// </summary>
    /// <param name="Name">Name of the structural field.</param>
    /// <param name="Kind">Type of structure or field</param>
    /// <param name="Offset">Positions of struture or field on packet</param>
    /// <param name="Length">Length of the structure or field</param>
    public readonly record struct PacketPart(string Name, PacketPartKind Kind, int Offset, int Length);
}
