namespace BravaRel.Updater.Models;

/// <summary>
/// Current phase reported by <see cref="Services.UpdateService"/> during an update run.
/// </summary>
public enum UpdatePhase
{
    /// <summary>
    /// Idle and Failed are never reported by UpdateService. Any Percent it sends is a 0–1 fraction,
    /// not 0–100.
    /// </summary>
    Idle,
    ValidatingArguments,
    WaitingForApplicationExit,
    VerifyingIntegrity,
    BackingUpInstallation,
    ExtractingUpdate,
    ValidatingExtraction,
    CleaningUpBackup,
    LaunchingApplication,
    Completed,
    Failed,
    RollingBack,
    RolledBack,
}

/// <summary>
/// Point-in-time snapshot of progress.
/// </summary>
public sealed record UpdateProgress(
    UpdatePhase Phase,
    string Message,
    double? Percent = null);
