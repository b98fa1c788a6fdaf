/*
 * Presents the updater's progress in the WPF window. StartAsync runs UpdateService.RunAsync on the
 * thread pool, the service's Progress event feeds OnProgress, and any failure ends in SetFailure.
 * Bound state changes go through the application Dispatcher, so they reach the UI thread whichever
 * thread raised them. The commands let the user kill the main app, cancel through the shared token
 * source, or shut the application down.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BravaRel.Updater.Models;
using BravaRel.Updater.Services;
using WpfApplication = System.Windows.Application;

namespace BravaRel.Updater.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly UpdateService _service;
    private readonly FileLogger _logger;
    /// <summary>
    /// Single token source shared by RunAsync and the Cancel command.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public ObservableCollection<string> LogLines { get; } = new();

    [ObservableProperty]
    private string _phaseTitle = "Preparing update...";

    [ObservableProperty]
    private string _statusMessage = "Starting...";

    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private bool _isIndeterminate = true;

    [ObservableProperty]
    private bool _isWaitingForExit;

    [ObservableProperty]
    private bool _isFinished;

    [ObservableProperty]
    private bool _isFailure;

    [ObservableProperty]
    private string? _errorDetails;

    [ObservableProperty]
    private string _logPath;

    public MainWindowViewModel(UpdateService service, FileLogger logger)
    {
        _service = service;
        _logger = logger;
        _logPath = logger.LogPath;

        _service.Progress += OnProgress;
    }

    public async Task StartAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context. A successful run then ends the
            // whole process with code 0 through Environment.Exit.
            await Task.Run(() => _service.RunAsync(_cts.Token), _cts.Token).ConfigureAwait(true);

            Environment.Exit(0);
        }
        catch (OperationCanceledException)
        {
            SetFailure("Update was cancelled.", null);
        }
        catch (Exception ex)
        {
            _logger.Error("Update failed.", ex);
            SetFailure(ex.Message, ex.ToString());
        }
    }

    private void OnProgress(UpdateProgress p)
    {
        // Invoke is synchronous, so the service thread waits until the UI has applied each update.
        // Without a current Application, nothing is updated.
        WpfApplication.Current?.Dispatcher?.Invoke(() =>
        {
            PhaseTitle = HumanizePhase(p.Phase);
            StatusMessage = p.Message;
            IsWaitingForExit = p.Phase == UpdatePhase.WaitingForApplicationExit;
            if (p.Percent is { } pct)
            {
                IsIndeterminate = false;
                // Percent is a fraction, so 0.42 shows 42. Values outside 0..1, such as 1.3, clamp
                // to 100.
                ProgressValue = Math.Clamp(pct * 100.0, 0, 100);
            }
            else
            {
                IsIndeterminate = true;
            }

            LogLines.Add($"{DateTime.Now:HH:mm:ss}  {p.Message}");
            while (LogLines.Count > 200) LogLines.RemoveAt(0);

            switch (p.Phase)
            {
                // Completed forces a full, determinate bar. Failed and RolledBack only mark the
                // run finished and leave IsFailure false, which only SetFailure sets.
                case UpdatePhase.Completed:
                    IsFinished = true;
                    IsIndeterminate = false;
                    ProgressValue = 100;
                    break;
                case UpdatePhase.Failed:
                case UpdatePhase.RolledBack:
                    IsFinished = true;
                    break;
            }
        });
    }

    private void SetFailure(string message, string? details)
    {
        WpfApplication.Current?.Dispatcher?.Invoke(() =>
        {
            IsFailure = true;
            IsFinished = true;
            IsIndeterminate = false;
            PhaseTitle = "Update failed";
            StatusMessage = message;
            ErrorDetails = details;
            LogLines.Add($"{DateTime.Now:HH:mm:ss}  FAILED: {message}");
        });
    }

    [RelayCommand]
    private void ForceCloseApp()
    {
        _logger.Warn("User clicked 'Force close'. Killing main app processes.");
        _service.ProcessWaiter.TryKillAll();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Ignored once the run has finished.
        if (IsFinished) return;
        _cts.Cancel();
    }

    [RelayCommand]
    private void Close()
    {
        // Exit code 1 when the run ended through SetFailure, otherwise 0.
        System.Windows.Application.Current?.Shutdown(IsFailure ? 1 : 0);
    }

    /// <summary>
    /// Phases without a mapping show "Working...".
    /// </summary>
    private static string HumanizePhase(UpdatePhase phase) => phase switch
    {
        UpdatePhase.ValidatingArguments => "Preparing update",
        UpdatePhase.WaitingForApplicationExit => "Waiting for application to close",
        UpdatePhase.VerifyingIntegrity => "Verifying package integrity",
        UpdatePhase.BackingUpInstallation => "Backing up current installation",
        UpdatePhase.ExtractingUpdate => "Installing update",
        UpdatePhase.ValidatingExtraction => "Validating installation",
        UpdatePhase.CleaningUpBackup => "Cleaning up",
        UpdatePhase.LaunchingApplication => "Launching application",
        UpdatePhase.Completed => "Update complete",
        UpdatePhase.RollingBack => "Rolling back",
        UpdatePhase.RolledBack => "Rolled back to previous version",
        UpdatePhase.Failed => "Update failed",
        _ => "Working...",
    };
}
