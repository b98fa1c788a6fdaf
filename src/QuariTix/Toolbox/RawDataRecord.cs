/*
 * Describes one raw data frame with its id, direction and bytes, plus text forms for display.
 */
using System;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
namespace QuariTix.Toolbox;

public record RawDataRecord(ulong Id, string CommandName, DateTime ReceivedAt, CommandTypeEnum Direction, byte[] Data)
{
    private string? _dataAsString;

    public string? DeviceName { get; set; }
    public string ChannelName { get; set; }

    /// <summary>
    /// Built once and cached, so later changes to Data do not show; bytes {0x0A, 0xFF} become
    /// "0A\tFF".
    /// </summary>
    public string DataAsString => _dataAsString ??= BitConverter.ToString(Data).Replace("-", "\t");

    public string ReceiveAtString => ReceivedAt.ToString("dd.MM.yyyy HH:mm:ss.fff");

    public string? ValidationError { get; init; } = null;
    public DeserializerError FrameError { get; init; } = DeserializerError.None;
}
