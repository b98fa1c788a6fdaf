namespace BravaRel.Updater.Models;

/// <summary>
/// Parsed command-line options for the updater.
/// </summary>
public sealed class UpdateOptions
{
    /// <summary>Install root: the parent of the installation folder.</summary>
    public required string InstallRoot { get; init; }

    /// <summary>Path to the downloaded update zip.</summary>
    public required string UpdateZipPath { get; init; }

    /// <summary>Expected hex-encoded SHA-256 of the update zip.</summary>
    public required string ExpectedSha256 { get; init; }

    /// <summary>PID of the running main application, if supplied.</summary>
    public int? WaitForPid { get; init; }

    /// <summary>Executable base name of the main application (without <c>.exe</c>). Default <c>BravaRel</c>.</summary>
    public string MainProcessName { get; init; } = "BravaRel";

    /// <summary>Executable filename within the installation directory. Default <c>BravaRel.exe</c>.</summary>
    public string MainExecutableName { get; init; } = "BravaRel.exe";

    /// <summary>Name of the target installation folder. Default <c>app</c>.</summary>
    public string InstallationFolderName { get; init; } = "app";

    /// <summary>When true, relaunch the main application after a successful install.</summary>
    public bool LaunchAfterUpdate { get; init; }

    /// <summary>When true, delete the downloaded update zip after a successful install.</summary>
    public bool DeleteZipOnSuccess { get; init; } = true;

    /// <summary>
    /// Computed on every read from InstallRoot and InstallationFolderName; with the defaults it is
    /// "&lt;root&gt;\app".
    /// </summary>
    public string InstallationPath => Path.Combine(InstallRoot, InstallationFolderName);
    /// <summary>
    /// With the defaults this is "&lt;root&gt;\app\BravaRel.exe", which the updater requires after
    /// extraction.
    /// </summary>
    public string MainExecutablePath => Path.Combine(InstallationPath, MainExecutableName);
}
