namespace QuariTix.Toolbox.Messenger.PacketManager.Serializers
{
    /// <summary>
    /// For creating <see cref="PacketPart"/> type.
    /// </summary>
    public enum PacketPartKind
    {
        /// <summary>
        /// Data Field in the Packet
        /// </summary>
        Field,

        /// <summary>
        /// Data Section in the Packet
        /// </summary>
        Section,
    }
}
