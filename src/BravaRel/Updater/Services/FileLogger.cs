/*
 * Writes timestamped, level-tagged lines to a per-run log file under the install root's
 * logs/updater folder, serialising all writes and Dispose through one lock.
 */
namespace BravaRel.Updater.Services;

public sealed class FileLogger : IDisposable
{
    private readonly StreamWriter _writer;
    public string LogPath { get; }

    public FileLogger(string installRoot)
    {
        var dir = Path.Combine(installRoot, "logs", "updater");
        Directory.CreateDirectory(dir);
        LogPath = Path.Combine(dir, $"updater-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        // The file name is unique only to the second, so append mode adds to an existing file from
        // the same second. AutoFlush pushes each line to disk as soon as it is written.
        _writer = new StreamWriter(LogPath, append: true) { AutoFlush = true };
    }

    private readonly object _gate = new();

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : $"{message}{Environment.NewLine}{ex}");

    private void Write(string level, string message)
    {
        lock (_gate) { _writer.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {level} {message}"); }
    }

    public void Dispose()
    {
        lock (_gate) { _writer.Dispose(); }
    }
}
