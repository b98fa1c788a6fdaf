/*
 * Turns the updater's argument array into an UpdateOptions value. Parse walks the arguments once,
 * and NextArg consumes the value that follows each option that takes one. Flags set booleans, help
 * throws ShowHelpException, and any unknown token throws ArgumentException. After the loop, Parse
 * fills in the default install root and checks that the zip path and hash were given, reporting
 * every missing one in a single exception. Usage holds the help text that the caller displays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BravaRel.Updater.Models;

namespace BravaRel.Updater;

public static class CommandLineParser
{
    public const string Usage =
        """
        BravaRel Updater

        Usage:
          updater.exe --zip <path> --hash <sha256-hex> [options]

        Required:
          --zip <path>                 Full path to the downloaded update .zip.
          --hash <sha256-hex>          Expected SHA-256 of the zip (64 hex chars).

        Optional:
          --root <path>                Install root. Default: %LocalAppData%\Welrolin\BravaRel
          --folder <name>              Installation folder name under root. Default: app
          --process-name <name>        Process to wait for (without .exe). Default: BravaRel
          --wait-pid <pid>             Additional PID to wait on alongside --process-name.
          --exe-name <name>            Expected main exe in the installation folder. Default: BravaRel.exe
          --launch-after               Launch the app once the update succeeds.
          --keep-zip                   Keep the downloaded zip after a successful update (default: delete).
          -h | --help                  Show this help.
        """;

    /// <summary>
    /// Thrown only for -h or --help, so the caller can tell a help request from a bad command line
    /// and exit successfully.
    /// </summary>
    public sealed class ShowHelpException : Exception
    {
        public ShowHelpException() { }
    }

    public static UpdateOptions Parse(string[] args)
    {
        string? zip = null;
        string? hash = null;
        string? root = null;
        // These defaults apply when an option is omitted. A repeated option overwrites its earlier
        // value, so "--folder a --folder b" yields b.
        string folder = "app";
        string processName = "BravaRel";
        string exeName = "BravaRel.exe";
        int? waitPid = null;
        bool launchAfter = false;
        bool keepZip = false;

        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            switch (arg)
            {
                case "--zip":
                    zip = NextArg(args, ref i, "--zip");
                    break;
                case "--hash":
                    hash = NextArg(args, ref i, "--hash");
                    break;
                case "--root":
                    root = NextArg(args, ref i, "--root");
                    break;
                case "--folder":
                    folder = NextArg(args, ref i, "--folder");
                    break;
                case "--process-name":
                    processName = NextArg(args, ref i, "--process-name");
                    break;
                case "--exe-name":
                    exeName = NextArg(args, ref i, "--exe-name");
                    break;
                case "--wait-pid":
                    // int.Parse throws on a value that is not numeric or is out of range, and the
                    // caller handles that like any other parse failure.
                    waitPid = int.Parse(NextArg(args, ref i, "--wait-pid"));
                    break;
                case "--launch-after":
                    launchAfter = true;
                    break;
                case "--keep-zip":
                    keepZip = true;
                    break;
                case "--help":
                case "-h":
                    throw new ShowHelpException();
                default:
                    throw new ArgumentException($"Unknown argument: {arg}");
            }
        }

        // The root is resolved after the loop so that an explicit --root always wins. Without it,
        // the root is a fixed path under the user's local application data folder.
        root ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Welrolin", "BravaRel");

        // Both checks run before anything is thrown, so a call that lacks both --zip and --hash
        // gets one message with two lines. Whitespace-only values count as missing.
        var missing = new StringBuilder();
        if (string.IsNullOrWhiteSpace(zip))
        {
            missing.AppendLine(" - --zip is required");
        }

        if (string.IsNullOrWhiteSpace(hash))
        {
            missing.AppendLine(" - --hash is required");
        }

        if (missing.Length > 0)
        {
            throw new ArgumentException("Missing required arguments:\n" + missing);
        }

        // The null-forgiving operators depend on the check above. DeleteZipOnSuccess is the
        // inverse of --keep-zip, so deleting the zip is the default.
        return new UpdateOptions
        {
            InstallRoot = root,
            InstallationFolderName = folder,
            UpdateZipPath = zip!,
            ExpectedSha256 = hash!,
            MainProcessName = processName,
            MainExecutableName = exeName,
            WaitForPid = waitPid,
            LaunchAfterUpdate = launchAfter,
            DeleteZipOnSuccess = !keepZip,
        };
    }

    /// <summary>
    /// Moves i onto the option's value and returns it, so the loop's own increment then skips past
    /// that value. Any next token is accepted, even one that looks like an option, so "--zip
    /// --hash" sets zip to "--hash". For args ["--zip"] with i = 0, the check 1 &gt;= 1 fails the
    /// call.
    /// </summary>
    private static string NextArg(IReadOnlyList<string> args, ref int i, string name)
    {
        if (i + 1 >= args.Count)
        {
            throw new ArgumentException($"{name} requires a value.");
        }
        return args[++i];
    }
}
