/*
 * Unpacks a zip into a destination folder and reports progress as the fraction of uncompressed
 * bytes written. A single top-level folder shared by every entry is stripped first. For example,
 * "pkg/bin/a.dll" is written as "bin/a.dll". Each entry's resolved path must stay under the
 * destination or extraction stops. Files are overwritten, and folders already present but not in
 * the zip are left alone.
 */
using System.IO.Compression;

namespace BravaRel.Updater.Services;

/// <summary>
/// Extracts the update zip into the installation directory.
/// Skips a wrapping top-level directory if the package contains one
/// (so wrapped and flat layouts both work).
/// </summary>
public static class ZipExtractor
{
    public static async Task ExtractAsync(
        string zipPath,
        string destinationDir,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(destinationDir);
        using var archive = ZipFile.OpenRead(zipPath);

        // Detect a single top-level directory wrapper ("app/", "BravaRel/", etc.).
        string? topLevel = DetectSingleTopLevelDirectory(archive);

        var totalBytes = archive.Entries.Sum(e => e.Length);
        long writtenBytes = 0;
        // Clamping to 1 avoids dividing by zero when all entries are empty.
        if (totalBytes <= 0)
        {
            totalBytes = 1;
        }

        // The trailing separator makes the prefix check match whole folder names. Otherwise
        // "C:\r\app" would also accept "C:\r\app2\x".
        var fullDestination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationDir)) + Path.DirectorySeparatorChar;

        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();

            var relative = entry.FullName.Replace('\\', '/');

            if (topLevel is not null && relative.StartsWith(topLevel, StringComparison.OrdinalIgnoreCase))
            {
                relative = relative[topLevel.Length..];
            }

            // The wrapper folder's own entry, such as "pkg/", becomes empty after stripping and is
            // skipped.
            if (string.IsNullOrEmpty(relative))
            {
                continue;
            }

            var destPath = Path.GetFullPath(Path.Combine(destinationDir, relative));

            // Guard against zip-slip: ensure the resolved path is inside the destination.
            if (!destPath.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Zip entry '{entry.FullName}' escapes the destination directory.");
            }

            // Entries ending in '/' are folders and add nothing to progress.
            if (relative.EndsWith('/'))
            {
                Directory.CreateDirectory(destPath);
                continue;
            }

            // Parent folders are created for archives that list files without separate folder
            // entries.
            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

            await using (var src = entry.Open())
            await using (var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                await src.CopyToAsync(dst, ct).ConfigureAwait(false);
            }

            // Preserve the original file timestamp (best-effort).
            try
            {
                File.SetLastWriteTime(destPath, entry.LastWriteTime.LocalDateTime);
            }
            catch
            {
                // Non-fatal.
            }

            writtenBytes += entry.Length;
            // For example, files of 300 and 700 bytes report 0.3 and then 1.0.
            progress?.Report((double)writtenBytes / totalBytes);
        }
    }

    private static string? DetectSingleTopLevelDirectory(ZipArchive archive)
    {
        string? common = null;
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            if (name.Length == 0)
            {
                continue;
            }
            var idx = name.IndexOf('/');
            // An index of -1 means a root-level file. An index of 0 means a name starting with
            // '/'. Either way no wrapper is used.
            if (idx <= 0)
            {
                return null; // Root-level file found — no wrapper directory.
            }
            var top = name[..(idx + 1)];
            if (common is null)
            {
                common = top;
            }
            else if (!string.Equals(common, top, StringComparison.OrdinalIgnoreCase))
            {
                return null; // Multiple top-level directories — no single wrapper.
            }
        }
        // An archive with no named entries also returns null.
        return common;
    }
}
