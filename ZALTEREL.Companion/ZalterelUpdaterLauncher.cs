/*
 * Starts the standalone updater from a temporary copy and does not wait for it. The updater
 * receives this process's ID plus the install, staged and backup paths and the expected version as
 * quoted command-line arguments. The method logs and returns false if the source updater is
 * missing or if copying or starting fails.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZALTEREL.Companion;

internal sealed class ZalterelUpdaterLauncher
{
    private readonly ZalterelLogger _logger;

    public ZalterelUpdaterLauncher(
        ZalterelLogger logger)
    {
        _logger = logger;
    }

    public bool Launch(
        string updaterSourcePath,
        string installPath,
        string stagedPath,
        string backupPath,
        string expectedVersion)
    {
        try
        {
            if (!File.Exists(updaterSourcePath))
            {
                throw new FileNotFoundException(
                    "ZALTEREL Updater executable " +
                    "could not be found.",
                    updaterSourcePath);
            }

            // Each launch gets a new GUID folder, so the copy's path is unique and overwrite:
            // false cannot collide. Running from the copy keeps the source executable free of the
            // lock a running program holds on its own file.
            string temporaryUpdaterDirectory =
                Path.Combine(
                    Path.GetTempPath(),
                    "ZALTEREL",
                    "updater",
                    Guid.NewGuid()
                        .ToString("N"));

            Directory.CreateDirectory(
                temporaryUpdaterDirectory);

            string temporaryUpdaterPath =
                Path.Combine(
                    temporaryUpdaterDirectory,
                    "ZALTEREL.Updater.exe");

            File.Copy(
                updaterSourcePath,
                temporaryUpdaterPath,
                overwrite: false);

            int processId =
                Environment.ProcessId;

            string arguments =
                $"--pid {processId} " +
                $"--install {QuoteArgument(installPath)} " +
                $"--staged {QuoteArgument(stagedPath)} " +
                $"--backup {QuoteArgument(backupPath)} " +
                $"--version {QuoteArgument(expectedVersion)}";

            _logger.Info(
                "Launching updater for " +
                "Companion " +
                $"{expectedVersion}.");

            // Process.Start may return null. The handle is disposed at once without waiting for
            // the process to exit.
            Process.Start(
                new ProcessStartInfo
                {
                    FileName =
                        temporaryUpdaterPath,

                    Arguments =
                        arguments,

                    UseShellExecute = true
                })?.Dispose();

            _logger.Info(
                "Standalone updater launched " +
                "successfully.");

            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(
                "Failed to launch standalone " +
                "updater: " +
                ex.Message);

            return false;
        }
    }

    /// <summary>
    /// Quotes a value by Windows command-line rules. Backslashes before a quote are doubled and the
    /// quote is escaped, and trailing backslashes are doubled so they don't escape the closing
    /// quote. For example, C:\a\ becomes "C:\a\\" and say"x" becomes "say\"x\"". A null value
    /// becomes "".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        string escaped =
            Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");

        escaped =
            Regex.Replace(escaped, @"(\\+)$", "$1$1");

        return "\"" + escaped + "\"";
    }
}
