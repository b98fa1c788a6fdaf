namespace QuariTix.Toolbox.Messenger.PacketManager.Serializers;

/// <summary>Структурный тип раздела <see cref="PacketPart"/> фрейма.</summary>
public enum PacketPartKind
{
    /// <summary>
    /// Field before the payload.
    /// </summary>
    Header,

    /// <summary>
    /// Data Section in the Packet
    /// </summary>
    Payload,

    /// <summary>
    /// Checksum field, wherever it sits.
    /// </summary>
    Checksum,

    /// <summary>
    /// Field after the payload.
    /// </summary>
    Trailer,
}
