namespace QuariTix.Toolbox.Messenger.PacketManager.Deserializers;

/// <summary>Снимок счётчиков фреймов с value-семантикой.
/// `Empty` — сброшенное состояние: ничего не принято и не отклонено.</summary>
public readonly record struct FrameStatsSnapshot(long Accepted, long Sync, long Checksum, long Length, long Timeout, long MaxLength, long Unknown, long Foreign, long Sent = 0) {
    /// <summary>
    /// Sent is not a rejection; every other counter except Accepted is a reason a frame was
    /// refused.
    /// </summary>
    public long Rejected => Sync + Checksum + Length + Timeout + MaxLength + Unknown + Foreign;

    public static readonly FrameStatsSnapshot Empty = new(0, 0, 0, 0, 0, 0, 0, 0);
}
