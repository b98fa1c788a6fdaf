/*
 * Installs an update package over the current installation and puts the old one back if the
 * install fails. RunAsync runs the steps in order: check inputs, wait for the main process, hash
 * the zip, rename the live folder to a backup, extract, check for the main executable, remove the
 * backup and zip, then optionally launch. BackupPath is shared by RunAsync and RollbackAsync. It
 * is set only once the rename succeeds and cleared once the backup is deleted or restored. Only
 * extraction and the executable check are rolled back; earlier failures change nothing on disk,
 * and later ones leave the new install in place. Report both logs each step and raises Progress.
 */
using BravaRel.Updater.Models;

namespace BravaRel.Updater.Services;

/// <summary>
/// Operations runner for the updater. Performs the full update mechanism:
/// wait for main app exit, verify the package, back up existing install,
/// extract, validate, and optionally launch the new app. Rolls back on failure.
/// </summary>
public sealed class UpdateService
{
    private readonly UpdateOptions _options;
    private readonly FileLogger _log;
    private readonly ProcessWaiter _waiter;

    /// <summary>Path to the backup created during this run, if any.</summary>
    public string? BackupPath { get; private set; }

    public UpdateService(UpdateOptions options, FileLogger log)
    {
        _options = options;
        _log = log;
        _waiter = new ProcessWaiter(options.MainProcessName, options.WaitForPid, log);
    }

    /// <summary>Raised after each phase with progress details (Phase, Message, Percent).</summary>
    public event Action<UpdateProgress>? Progress;

    /// <summary>The waiter used to wait for the main application to exit.</summary>
    public ProcessWaiter ProcessWaiter => _waiter;

    public async Task RunAsync(CancellationToken ct)
    {
        Report(UpdatePhase.ValidatingArguments, "Validating arguments...");
        ValidateInputs();

        // 1. Wait for main application to exit.
        Report(UpdatePhase.WaitingForApplicationExit,
            $"Waiting for {_options.MainProcessName}.exe to exit...");
        // The callback receives a count, which it reports as the number of instances still
        // running. The 500 is passed through unchanged.
        await _waiter.WaitForExitAsync(
            remaining => Report(UpdatePhase.WaitingForApplicationExit,
                $"Waiting for {_options.MainProcessName}.exe to exit ({remaining} instance(s) still running)..."),
            500, ct).ConfigureAwait(false);

        // A cancel while waiting stops the run here, before the hash step. Nothing on disk has
        // been touched yet.
        ct.ThrowIfCancellationRequested();

        // 2. Verify SHA-256 before touching anything.
        Report(UpdatePhase.VerifyingIntegrity, "Verifying update package integrity...");
        // Progress<double> runs its callback on the context captured here, or on the thread pool
        // if there is none. Percent reports can therefore arrive after later Report calls.
        var shaProgress = new Progress<double>(p =>
            Report(UpdatePhase.VerifyingIntegrity, $"Verifying update package integrity - {p:P0}", p));
        var actualSha = await IntegrityVerifier.ComputeSha256Async(
            _options.UpdateZipPath, shaProgress, ct).ConfigureAwait(false);
        // The hash is checked before the live folder is moved. A mismatch ends the run with the
        // installation untouched.
        IntegrityVerifier.EnsureMatch(_options.ExpectedSha256, actualSha);

        // 3. Back up current installation (if it exists).
        var liveDir = _options.InstallationPath;
        // The backup sits next to the live folder under the same root, so Directory.Move is a
        // rename within one parent. The name is the folder name plus ".backup-" and the local time
        // to the second.
        var backupDir = Path.Combine(
            _options.InstallRoot,
            $"{_options.InstallationFolderName}.backup-{DateTime.Now:yyyyMMdd-HHmmss}");

        if (Directory.Exists(liveDir))
        {
            Report(UpdatePhase.BackingUpInstallation, $"Backing up current installation to {Path.GetFileName(backupDir)}...");
            _log.Info($"Renaming '{liveDir}' -> '{backupDir}'");
            // Retried: handles on the install directory may still be held for a moment,
            // making the rename fail.
            await MoveDirectoryWithRetryAsync(liveDir, backupDir, "back up the current installation", ct)
                .ConfigureAwait(false);
            // BackupPath is set only after the rename succeeds. Rollback relies on this to know
            // there is something to restore.
            BackupPath = backupDir;
        }
        else
        {
            // Without a backup, a failed extraction later just deletes the live folder. RolledBack
            // is still reported in that case.
            _log.Warn($"No existing installation at '{liveDir}' — skipping backup.");
        }

        // 4. Extract update into the live installation directory.
        try
        {
            Report(UpdatePhase.ExtractingUpdate, "Extracting update...");
            var extractProgress = new Progress<double>(p =>
                Report(UpdatePhase.ExtractingUpdate, $"Extracting update - {p:P0}", p));
            // The live folder was renamed away, so extraction normally writes into a fresh, empty
            // folder.
            await ZipExtractor.ExtractAsync(
                _options.UpdateZipPath, liveDir, extractProgress, ct).ConfigureAwait(false);

            // 5. Validate extraction.
            Report(UpdatePhase.ValidatingExtraction, "Validating extraction...");
            if (!File.Exists(_options.MainExecutablePath))
            {
                throw new FileNotFoundException(
                    $"Extracted package does not contain '{_options.MainExecutableName}' at '{_options.MainExecutablePath}'.",
                    _options.MainExecutablePath);
            }
        }
        catch
        {
            // This catches every exception, cancellation included, so a cancelled extraction also
            // restores the old install before rethrowing.
            await RollbackAsync(liveDir, backupDir).ConfigureAwait(false);
            throw;
        }

        // 6. Cleanup backup.
        if (BackupPath is not null)
        {
            Report(UpdatePhase.CleaningUpBackup, "Cleaning up backup...");
            // A failed delete is only logged and BackupPath is cleared anyway. The stale backup
            // folder stays on disk, but the update still succeeds.
            TryDeleteDirectory(BackupPath, "backup");
            BackupPath = null;
        }

        // 7. Delete downloaded zip.
        if (_options.DeleteZipOnSuccess)
        {
            try
            {
                // Failure here is only a warning; the installed update is not affected.
                File.Delete(_options.UpdateZipPath);
                _log.Info($"Deleted update zip '{_options.UpdateZipPath}'.");
            }
            catch (Exception ex)
            {
                _log.Warn($"Could not delete update zip '{_options.UpdateZipPath}': {ex.Message}");
            }
        }

        // 8. Launch.
        if (_options.LaunchAfterUpdate)
        {
            Report(UpdatePhase.LaunchingApplication, "Launching updated application...");
            // A launch failure is rethrown after the install is complete. The run then fails
            // without Completed being reported, and nothing is rolled back.
            LaunchApplication();
        }

        Report(UpdatePhase.Completed, "Update completed successfully.");
    }

    /// <summary>
    /// Only presence and existence are checked here. The format of the expected hash is left to
    /// IntegrityVerifier.
    /// </summary>
    private void ValidateInputs()
    {
        if (string.IsNullOrWhiteSpace(_options.InstallRoot))
        {
            throw new ArgumentException("Install root is required.");
        }
        if (!Directory.Exists(_options.InstallRoot))
        {
            throw new DirectoryNotFoundException($"Install root '{_options.InstallRoot}' does not exist.");
        }
        if (!File.Exists(_options.UpdateZipPath))
        {
            throw new FileNotFoundException($"Update zip '{_options.UpdateZipPath}' not found.");
        }
        if (string.IsNullOrWhiteSpace(_options.ExpectedSha256))
        {
            throw new ArgumentException("Expected SHA-256 is required.");
        }
    }

    /// <summary>
    /// Restores the previous installation if extraction or validation failed.
    /// Removes any partially extracted files in the live directory first.
    /// </summary>
    private async Task RollbackAsync(string liveDir, string backupDir)
    {
        Report(UpdatePhase.RollingBack, "Rolling back to previous installation...");
        _log.Warn("Rollback started.");

        // Partial output is removed first, because the backup cannot be renamed onto an existing
        // folder.
        TryDeleteDirectory(liveDir, "partially-extracted install");

        if (BackupPath is not null && Directory.Exists(backupDir))
        {
            try
            {
                // CancellationToken.None is used so that a cancel which triggered the rollback
                // cannot also stop the restore.
                await MoveDirectoryWithRetryAsync(backupDir, liveDir, "restore the previous installation", CancellationToken.None)
                    .ConfigureAwait(false);
                _log.Info($"Restored backup '{backupDir}' -> '{liveDir}'.");
                BackupPath = null;
            }
            catch (Exception ex)
            {
                _log.Error("Rollback failed: could not restore backup.", ex);
                // If the restore fails, the exception thrown here replaces the original extraction
                // error at the caller.
                throw;
            }
        }

        Report(UpdatePhase.RolledBack, "Rolled back to previous installation.");
        await Task.CompletedTask;
    }

    private void TryDeleteDirectory(string dir, string label)
    {
        if (!Directory.Exists(dir))
        {
            return;
        }

        try
        {
            Directory.Delete(dir, recursive: true);
            _log.Info($"Deleted {label}: '{dir}'.");
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not delete {label} '{dir}': {ex.Message}");
        }
    }

    /// <summary>
    /// <see cref="Directory.Move"/> with retries, logging which processes hold the directory
    /// open on the final failure.
    /// </summary>
    private async Task MoveDirectoryWithRetryAsync(
        string source, string dest, string action, CancellationToken ct)
    {
        // Waits grow by 500 ms per attempt, from 500 ms after the first failure to 4500 ms after
        // the ninth. That is 22.5 s in total before the tenth and last attempt.
        const int maxAttempts = 10;
        int attempt = 1;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                Directory.Move(source, dest);
                if (attempt > 1)
                {
                    _log.Info($"Succeeded on attempt {attempt} to {action}.");
                }
                break;
            }
            catch (Exception ex) when (
                (ex is IOException || ex is UnauthorizedAccessException) && attempt < maxAttempts)
            {
                _log.Warn($"Could not {action} (attempt {attempt}/{maxAttempts}): {ex.Message}. Retrying...");
                // A cancel during the delay throws out of the catch block and ends the move
                // without the lock report.
                await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Lock inspection catches its own errors, so the move's exception is always the
                // one rethrown.
                LogLockingProcesses(source);
                _log.Error($"Failed to {action} after {attempt} attempt(s).", ex);
                throw;
            }
            attempt++;
        }
    }

    /// <summary>
    /// Best-effort logging of which processes hold <paramref name="dir"/> (or the main executable) open.
    /// </summary>
    private void LogLockingProcesses(string dir)
    {
        try
        {
            var targets = new List<string> { dir };
            // The main executable is added as a target only if it exists, since it may already
            // have been moved with its folder.
            if (File.Exists(_options.MainExecutablePath))
            {
                targets.Add(_options.MainExecutablePath);
            }

            var locking = FileLockInspector.GetLockingProcesses(targets.ToArray());
            if (locking.Count == 0)
            {
                _log.Warn($"Could not identify any process holding '{dir}'. The lock may be a current-directory handle held by a process whose exe is elsewhere, or a transient antivirus/indexer scan.");
            }
            else
            {
                _log.Warn($"'{dir}' is currently held by: {string.Join(", ", locking)}");
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not inspect locks on '{dir}': {ex.Message}");
        }
    }

    private void LaunchApplication()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = _options.MainExecutablePath,
                WorkingDirectory = _options.InstallationPath,
                UseShellExecute = true
            };
            // UseShellExecute starts the program through the shell, as a double-click would. The
            // updater does not wait for it.
            System.Diagnostics.Process.Start(psi);
            _log.Info($"Launched '{_options.MainExecutablePath}'.");
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to launch updated application at '{_options.MainExecutablePath}'.", ex);
            throw;
        }
    }

    private void Report(UpdatePhase phase, string message, double? percent = null)
    {
        _log.Info($"[{phase}] {message}");
        // A subscriber that throws makes the exception propagate out of the step that reported.
        Progress?.Invoke(new UpdateProgress(phase, message, percent));
    }
}
