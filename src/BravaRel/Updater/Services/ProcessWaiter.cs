/*
 * Tracks the processes of one program, found by name and optionally by a known process id, so
 * callers can poll until they all exit or kill them. Each FindRunning call returns fresh Process
 * objects, which WaitForExitAsync and TryKillAll dispose after use.
 */
using System.Diagnostics;

namespace BravaRel.Updater.Services;

public sealed class ProcessWaiter
{
    private readonly string _processName;
    private readonly int? _pid;
    private readonly FileLogger _log;

    public ProcessWaiter(string processName, int? pid, FileLogger log)
    {
        _processName = processName;
        _pid = pid;
        _log = log;
    }

    public Process[] FindRunning()
    {
        var byName = Process.GetProcessesByName(_processName);
        if (_pid is null) return byName;

        try
        {
            // GetProcessById throws ArgumentException once that id is gone, which falls back to
            // the name matches alone. DistinctBy drops the duplicate when the id was also found by
            // name.
            var byId = Process.GetProcessById(_pid.Value);
            return byName.Append(byId).DistinctBy(p => p.Id).ToArray();
        }
        catch (ArgumentException)
        {
            return byName;
        }
    }

    /// <summary>
    /// Returns true as soon as a poll finds no process and false once the token is cancelled.
    /// onStillRunning receives the count found on each poll.
    /// </summary>
    public async Task<bool> WaitForExitAsync(Action<int>? onStillRunning = null, int pollIntervalMs = 500, CancellationToken ct = default)
    {
        while (!ct.IsCancellationRequested)
        {
            var running = FindRunning();
            if (running.Length == 0)
            {
                _log.Info($"No '{_processName}' processes remain.");
                return true;
            }

            onStillRunning?.Invoke(running.Length);
            foreach (var p in running) { p.Dispose(); }

            try { await Task.Delay(pollIntervalMs, ct).ConfigureAwait(false); }
            catch (TaskCanceledException) { return false; }
        }
        return false;
    }

    public void TryKillAll()
    {
        foreach (var p in FindRunning())
        {
            try
            {
                _log.Warn($"Killing PID {p.Id} ('{p.ProcessName}').");
                // Kills the whole process tree, then waits up to 5 seconds. A failure is logged
                // and the loop moves on to the next process.
                p.Kill(entireProcessTree: true);
                p.WaitForExit(5000);
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to kill PID {p.Id}.", ex);
            }
            finally
            {
                p.Dispose();
            }
        }
    }
}
