namespace QuariTix.Toolbox.DataLinks.Replay;

/// <summary>
/// Represents the control of a replay session.
/// </summary>
public interface IReplayControl
{
    /// <summary>
    /// Gets whether the replay is paused.
    /// </summary>
    bool IsPaused { get; }

    /// <summary>
    /// Gets whether the replay has finished.
    /// </summary>
    bool IsFinished { get; }

    /// <summary>
    /// Gets the error message if the replay has failed, otherwise null.
    /// </summary>
    string? Error { get; }

    /// <summary>
    /// Gets or sets the replay speed multiplier.
    /// 1.0 means normal speed, 2.0 means twice as fast, 0.5 means half speed.
    /// </summary>
    double Speed { get; set; }

    /// <summary>
    /// Gets the current position in the replay (for progress tracking).
    /// </summary>
    long Position { get; }

    /// <summary>
    /// Gets the total length of the replay (if known).
    /// </summary>
    long? Length { get; }

    /// <summary>
    /// Pauses the replay.
    /// </summary>
    void Pause();

    /// <summary>
    /// Resumes the paused replay.
    /// </summary>
    void Resume();

    /// <summary>
    /// Makes one step forward (one datagram).
    /// Works only when paused.
    /// </summary>
    void Step();

    /// <summary>
    /// Restarts the replay from the beginning.
    /// </summary>
    void Restart();
}
