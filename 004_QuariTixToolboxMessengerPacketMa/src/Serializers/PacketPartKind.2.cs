namespace QuariTix.Toolbox.Messenger.PacketManager.Serializers;

/// <summary>Структурный тип раздела <see cref="PacketPart"/> фрейма.</summary>
public enum PacketPartKind { Header, Payload, Footer, Checksum }
