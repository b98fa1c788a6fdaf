/*
 * Hashes a file with SHA-256 in streamed 64 KiB chunks while reporting progress, and compares that
 * digest with an expected hex string, throwing on any mismatch.
 */
using System.IO;
using System.Security.Cryptography;

namespace BravaRel.Updater.Services;

public static class IntegrityVerifier
{
    private const int BufferSize = 64 * 1024;

    public static async Task<string> ComputeSha256Async(string filePath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        using var sha = SHA256.Create();
        var total = stream.Length;
        long read = 0;
        var buffer = new byte[BufferSize];
        int n;
        while ((n = await stream.ReadAsync(buffer.AsMemory(0, BufferSize), ct).ConfigureAwait(false)) > 0)
        {
            sha.TransformBlock(buffer, 0, n, null, 0);
            read += n;
            // Progress is a fraction from 0 to 1; for example, 3 chunks of a 256 KiB file report
            // 0.75. An empty file reports nothing.
            if (total > 0) progress?.Report((double)read / total);
        }
        sha.TransformFinalBlock([], 0, 0);
        // Lowercase hex of 64 characters, the form EnsureMatch compares against.
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    public static void EnsureMatch(string expectedHex, string actualHex)
    {
        if (string.IsNullOrWhiteSpace(expectedHex))
            throw new ArgumentException("Expected hash is empty.", nameof(expectedHex));

        // Both sides are trimmed and lowercased, so "AB12 " and "ab12" count as equal. A length
        // difference throws before the character loop runs.
        var expected = expectedHex.Trim().ToLowerInvariant();
        var actual = actualHex.Trim().ToLowerInvariant();
        if (expected.Length != actual.Length)
            throw new InvalidDataException($"Hash length mismatch (expected {expected.Length} chars, got {actual.Length}).");

        // Constant-time comparison over the fixed-length hex strings.
        var diff = 0;
        for (var i = 0; i < expected.Length; i++) diff |= expected[i] ^ actual[i];
        if (diff != 0)
            throw new InvalidDataException($"SHA-256 mismatch. Expected {expected}, computed {actual}. Update aborted.");
    }
}
