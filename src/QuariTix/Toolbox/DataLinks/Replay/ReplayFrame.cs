namespace QuariTix.Toolbox.DataLinks.Replay
{
    /// <summary>One recorded data line.</summary>
    /// <param name="Data">The bytes of the line, without terminator.</param>
    /// <param name="Timestamp">
    /// When the line was recorded (<c>TS=</c> CSV column), or <c>null</c> for lines
    /// without a timestamp.
    /// </param>
    public readonly record struct ReplayFrame(byte[] Data, DateTime? Timestamp);
}
