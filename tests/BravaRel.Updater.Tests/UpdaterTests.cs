/*
 * These xUnit tests cover the updater against a throwaway install root. UpdateService is run end
 * to end for success, rollback and a bad hash, and ZipExtractor, CommandLineParser and FileLogger
 * are each tested on their own. xUnit creates a new instance for every test, so each test gets its
 * own temp root, and Dispose deletes that root recursively. The update zips are built on the fly
 * and sit inside the same root.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BravaRel.Updater;
using BravaRel.Updater.Models;
using BravaRel.Updater.Services;
using Xunit;

namespace BravaRel.Updater.Tests;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The folder is created when the instance is built, so every test starts from an empty root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("updater-test-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string MakeZip(params (string Name, string Content)[] entries)
    {
        // A GUID in the file name keeps two zips made in the same test from colliding.
        var path = Path.Combine(_root, $"update-{Guid.NewGuid():N}.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                // Disposing the writer flushes the entry's content before the next entry is
                // created. Closing the archive at the end of the outer using writes the zip's
                // directory before the path is returned.
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(content);
            }
        }
        return path;
    }

    /// <summary>
    /// Convert.ToHexString produces uppercase hex, 64 characters for SHA-256.
    /// </summary>
    private static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// Without an explicit hash, the zip's true hash is expected. The random process name matches
    /// no running process, so the wait-for-exit phase has nothing to wait on.
    /// </summary>
    private UpdateOptions Options(string zip, string? hash = null) => new()
    {
        InstallRoot = _root,
        UpdateZipPath = zip,
        ExpectedSha256 = hash ?? Sha(zip),
        MainProcessName = "no-such-process-" + Guid.NewGuid().ToString("N"),
    };

    private string LiveDir => Path.Combine(_root, "app");

    /// <summary>
    /// The old install marks its files with "old", so any file the update fails to replace or
    /// restore shows up in the assertions.
    /// </summary>
    private void InstallOld()
    {
        Directory.CreateDirectory(LiveDir);
        File.WriteAllText(Path.Combine(LiveDir, "BravaRel.exe"), "old");
        File.WriteAllText(Path.Combine(LiveDir, "keep.txt"), "old-only");
    }

    /// <summary>
    /// Backups are siblings of the live folder named app.backup-*, so an empty result means no
    /// backup was left behind.
    /// </summary>
    private string[] Backups() => Directory.GetDirectories(_root, "app.backup-*");

    // The loggers of update runs stay open, as in the app: Progress reports still arrive on the
    // thread pool after RunAsync returns.

    [Fact]
    public async Task RunAsync_InstallsUpdate_AndReportsPhasesInOrder()
    {
        InstallOld();
        var zip = MakeZip(("BravaRel/BravaRel.exe", "new"), ("BravaRel/lib/a.dll", "dll"));
        var log = new FileLogger(_root);
        // The expected hash is passed lowercase and padded with spaces, so the run succeeds only
        // if the service trims it and compares without regard to case.
        var service = new UpdateService(Options(zip, " " + Sha(zip).ToLowerInvariant() + " "), log);
        var phases = new List<UpdatePhase>();
        // Only reports with a null Percent are kept, giving one entry per phase rather than every
        // progress step. The lock is needed because reports arrive on pool threads.
        service.Progress += p => { if (p.Percent is null) lock (phases) phases.Add(p.Phase); };

        await service.RunAsync(CancellationToken.None);

        Assert.Equal("new", File.ReadAllText(Path.Combine(LiveDir, "BravaRel.exe")));
        Assert.Equal("dll", File.ReadAllText(Path.Combine(LiveDir, "lib", "a.dll")));
        // On success the backup is removed, and the zip is deleted because DeleteZipOnSuccess is
        // true by default.
        Assert.Empty(Backups());
        Assert.False(File.Exists(zip));
        Assert.Equal(new[]
        {
            UpdatePhase.ValidatingArguments, UpdatePhase.WaitingForApplicationExit, UpdatePhase.VerifyingIntegrity,
            UpdatePhase.BackingUpInstallation, UpdatePhase.ExtractingUpdate, UpdatePhase.ValidatingExtraction,
            UpdatePhase.CleaningUpBackup, UpdatePhase.Completed,
        }, phases);
    }

    [Fact]
    public async Task RunAsync_WithoutMainExe_RollsBackAndRestoresOldFiles()
    {
        InstallOld();
        // The zip has no BravaRel.exe at any level, so the post-extraction check fails and
        // triggers rollback.
        var zip = MakeZip(("other.exe", "new"));
        var log = new FileLogger(_root);
        var service = new UpdateService(Options(zip), log);
        var phases = new List<UpdatePhase>();
        service.Progress += p => { lock (phases) phases.Add(p.Phase); };

        await Assert.ThrowsAsync<FileNotFoundException>(() => service.RunAsync(CancellationToken.None));

        // After rollback the old exe is back, the file extracted from the update is gone, the
        // backup has been used up and the zip is kept.
        Assert.Equal("old", File.ReadAllText(Path.Combine(LiveDir, "BravaRel.exe")));
        Assert.False(File.Exists(Path.Combine(LiveDir, "other.exe")));
        Assert.Empty(Backups());
        Assert.True(File.Exists(zip));
        // Only phases at or after RollingBack in enum order are compared, so earlier phases do not
        // affect this check.
        Assert.Equal(new[] { UpdatePhase.RollingBack, UpdatePhase.RolledBack }, phases.Where(p => p >= UpdatePhase.RollingBack));
    }

    [Fact]
    public async Task RunAsync_WrongHash_ThrowsAndLeavesInstallUntouched()
    {
        InstallOld();
        var zip = MakeZip(("BravaRel.exe", "new"));
        var log = new FileLogger(_root);
        // The 64 zeros have the length of a SHA-256 hex string but do not match. The run fails at
        // integrity checking, before any backup is made.
        var service = new UpdateService(Options(zip, new string('0', 64)), log);

        await Assert.ThrowsAsync<InvalidDataException>(() => service.RunAsync(CancellationToken.None));

        Assert.Equal("old", File.ReadAllText(Path.Combine(LiveDir, "BravaRel.exe")));
        Assert.Empty(Backups());
        Assert.True(File.Exists(zip));
    }

    [Fact]
    public async Task ZipExtractor_StripsWrapper_HandlesFlat_OverwritesAndRefusesZipSlip()
    {
        var dest = Path.Combine(_root, "dest");
        // Every entry sits under one folder, "top", and that wrapper is stripped, so a.txt lands
        // directly in dest.
        await ZipExtractor.ExtractAsync(MakeZip(("top/a.txt", "wrapped"), ("top/sub/b.txt", "b")), dest);
        Assert.Equal("wrapped", File.ReadAllText(Path.Combine(dest, "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(dest, "sub", "b.txt")));

        // A flat zip is extracted as it is, and extracting again into the same dest overwrites
        // a.txt.
        await ZipExtractor.ExtractAsync(MakeZip(("a.txt", "flat"), ("c.txt", "c")), dest);
        Assert.Equal("flat", File.ReadAllText(Path.Combine(dest, "a.txt")));
        Assert.True(File.Exists(Path.Combine(dest, "c.txt")));

        // The "../" entry would resolve to _root/evil.txt, outside dest. The whole extraction is
        // refused, and the assertion below shows that file was never written.
        var slip = MakeZip(("../evil.txt", "x"), ("ok.txt", "y"));
        await Assert.ThrowsAsync<InvalidDataException>(() => ZipExtractor.ExtractAsync(slip, dest));
        Assert.False(File.Exists(Path.Combine(_root, "evil.txt")));
    }

    [Fact]
    public void Parse_ReadsRequiredAndOptions()
    {
        // --launch-after and --keep-zip take no value. --keep-zip turns DeleteZipOnSuccess off.
        var o = CommandLineParser.Parse(["--zip", "u.zip", "--hash", "ab", "--root", _root, "--folder", "f",
            "--process-name", "P", "--wait-pid", "42", "--exe-name", "P.exe", "--launch-after", "--keep-zip"]);
        Assert.Equal(("u.zip", "ab", 42, "P", "P.exe", true, false), (o.UpdateZipPath, o.ExpectedSha256, o.WaitForPid,
            o.MainProcessName, o.MainExecutableName, o.LaunchAfterUpdate, o.DeleteZipOnSuccess));
        // InstallationPath is the root combined with the folder name.
        Assert.Equal(Path.Combine(_root, "f"), o.InstallationPath);

        // With only the two required options, the defaults apply.
        var d = CommandLineParser.Parse(["--zip", "u.zip", "--hash", "ab"]);
        Assert.Equal(("app", "BravaRel", "BravaRel.exe", null, true), (d.InstallationFolderName, d.MainProcessName,
            d.MainExecutableName, d.WaitForPid, d.DeleteZipOnSuccess));
    }

    [Fact]
    public void Parse_Errors()
    {
        // A whitespace-only --zip counts as missing, and both missing options are reported in one
        // message.
        var missing = Assert.Throws<ArgumentException>(() => CommandLineParser.Parse(["--zip", "  "]));
        Assert.Contains("--zip is required", missing.Message);
        Assert.Contains("--hash is required", missing.Message);
        Assert.Contains("Unknown argument: --bogus", Assert.Throws<ArgumentException>(() => CommandLineParser.Parse(["--bogus"])).Message);
        Assert.Contains("--hash requires a value", Assert.Throws<ArgumentException>(() => CommandLineParser.Parse(["--zip", "a", "--hash"])).Message);
        // A non-numeric pid surfaces as FormatException rather than ArgumentException.
        Assert.Throws<FormatException>(() => CommandLineParser.Parse(["--wait-pid", "x"]));
        // -h ends parsing with ShowHelpException before the later unknown --bogus is reported.
        Assert.Throws<CommandLineParser.ShowHelpException>(() => CommandLineParser.Parse(["--zip", "a", "-h", "--bogus"]));
    }

    [Fact]
    public void FileLogger_WritesUnderLogsUpdater()
    {
        string path;
        // Disposing the logger before the file is read ensures the log is closed.
        using (var log = new FileLogger(_root))
        {
            log.Info("hello");
            log.Error("bad", new InvalidOperationException("boom"));
            path = log.LogPath;
        }
        Assert.Equal(Path.Combine(_root, "logs", "updater"), Path.GetDirectoryName(path));
        // The file name carries an eight-digit and a six-digit group, e.g.
        // updater-12345678-123456.log.
        Assert.Matches(@"^updater-\d{8}-\d{6}\.log$", Path.GetFileName(path));
        var text = File.ReadAllText(path);
        Assert.Contains("INFO hello", text);
        Assert.Contains("ERROR bad", text);
        Assert.Contains("boom", text);
    }
}
