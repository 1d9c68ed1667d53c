/*
 * Swaps an installed companion for a staged copy. It waits for the running companion process to
 * end, copies the install directory to the backup path, then deletes the install directory and
 * copies the staged directory into its place. The new executable's ProductVersion must match the
 * expected version, or the replacement counts as failed. Any failure during replace, launch or
 * cleanup restores from the backup, relaunches the companion and rethrows the error to the caller.
 * On success the companion is started and the staged directory is removed.
 */
using System.Diagnostics;

namespace ZALTEREL.Updater;

internal sealed class UpdateService
{
    public void Run(
        int companionProcessId,
        string installPath,
        string stagedPath,
        string backupPath,
        string expectedVersion)
    {
        Console.WriteLine($"Companion process ID: {companionProcessId}");
        Console.WriteLine("Install path: " + installPath);
        Console.WriteLine("Staged path: " + stagedPath);
        Console.WriteLine("Backup path: " + backupPath);

        WaitForCompanionExit(companionProcessId);
        // Backup runs outside the try block. If the backup copy fails, the install directory is
        // still untouched, no rollback is attempted, and the exception goes straight to the
        // caller.
        CreateBackup(installPath, backupPath);

        try
        {
            ReplaceInstallation(installPath, stagedPath, expectedVersion);
            LaunchCompanion(installPath);
            CleanupStagedUpdate(stagedPath);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Failed to replace Companion installation: " + ex.Message);

            // If Rollback itself fails, it throws a wrapped InvalidOperationException. That error
            // then propagates in place of the original one, and the relaunch below does not run.
            Rollback(
                backupPath,
                installPath);

            LaunchCompanion(installPath);

            // Rethrows the original exception so that Main reports failure even after a successful
            // restore.
            throw;
        }
    }

    private static void WaitForCompanionExit(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);

            Console.WriteLine("Waiting for ZALTEREL Companion to exit...");
            process.WaitForExit();
            Console.WriteLine("ZALTEREL Companion has exited.");
        }
        catch (ArgumentException)
        {
            Console.WriteLine("ZALTEREL Companion is already closed. Continuing.");
        }
    }

    private static void CreateBackup(
        string installPath,
        string backupPath)
    {
        Console.WriteLine("Creating Companion backup...");
        CopyDirectory(installPath, backupPath);
        Console.WriteLine("Companion backup created successfully.");
    }

    private static void ReplaceInstallation(
        string installPath,
        string stagedPath,
        string expectedVersion)
    {
        Console.WriteLine("Replacing Companion installation...");

        // The whole install directory is removed first, so files missing from the staged copy do
        // not survive. Until the copy finishes, the install path is missing or only partly filled.
        Directory.Delete(
            installPath,
            recursive: true);

        CopyDirectory(stagedPath, installPath);

        var installedExecutable = Path.Combine(
            installPath,
            "ZALTEREL.Companion.exe");

        if (!File.Exists(installedExecutable))
        {
            throw new InvalidOperationException(
                "Installed Companion executable could not be found.");
        }

        // ProductVersion is read from the executable's version resource and may be null. In that
        // case the comparison with the non-blank expected version fails, and the update is treated
        // as failed.
        var versionInfo = FileVersionInfo.GetVersionInfo(installedExecutable);
        var installedVersion = versionInfo.ProductVersion;

        if (!string.Equals(
            installedVersion,
            expectedVersion,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Installed Companion version '{installedVersion}' does not match expected version '{expectedVersion}'.");
        }

        Console.WriteLine("Companion installation replaced successfully.");
    }

    private static void Rollback(
        string backupPath,
        string installPath)
    {
        try
        {
            Console.WriteLine("Attempting to restore previous Companion version...");

            // Depending on where ReplaceInstallation stopped, the install directory may be absent
            // or half-copied. It is deleted only if it exists, which leaves an empty target for
            // the no-overwrite copy.
            if (Directory.Exists(installPath))
            {
                Directory.Delete(
                    installPath,
                    recursive: true);
            }

            // The backup is copied rather than moved, so it stays on disk after the restore.
            CopyDirectory(backupPath, installPath);

            Console.WriteLine("Previous Companion version restored successfully.");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "CRITICAL: Failed to restore previous Companion version: " + ex.Message,
                ex);
        }
    }

    private static void LaunchCompanion(string installPath)
    {
        var companionExecutable = Path.Combine(
            installPath,
            "ZALTEREL.Companion.exe");

        Console.WriteLine("Launching ZALTEREL Companion...");

        var startInfo = new ProcessStartInfo
        {
            FileName = companionExecutable,
            UseShellExecute = true
        };

        // Process.Start does not wait for the companion, and the returned Process is not kept, so
        // the updater can exit while the companion runs.
        Process.Start(startInfo);

        Console.WriteLine("ZALTEREL Companion launched successfully.");
    }

    /// <summary>
    /// Errors here are caught and only logged. As a result, a leftover staged directory never
    /// reaches the catch in Run, and a finished update is not rolled back.
    /// </summary>
    private static void CleanupStagedUpdate(string stagedPath)
    {
        try
        {
            if (!Directory.Exists(stagedPath))
            {
                return;
            }

            Console.WriteLine("Cleaning up staged update...");

            Directory.Delete(
                stagedPath,
                recursive: true);

            Console.WriteLine("Staged update cleaned up successfully.");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(
                "Warning: Failed to clean up staged update: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies files first, then recurses into each subdirectory. Because overwrite is false, any
    /// existing destination file makes File.Copy throw, so every caller first ensures the
    /// destination is absent or freshly deleted.
    /// </summary>
    private static void CopyDirectory(
        string sourcePath,
        string destinationPath)
    {
        // CreateDirectory also creates any missing parents, so empty source folders are reproduced
        // as empty folders.
        Directory.CreateDirectory(destinationPath);

        foreach (var sourceFile in Directory.GetFiles(sourcePath))
        {
            var fileName = Path.GetFileName(sourceFile);
            var destinationFile = Path.Combine(
                destinationPath,
                fileName);

            File.Copy(
                sourceFile,
                destinationFile,
                overwrite: false);
        }

        foreach (var sourceDirectory in Directory.GetDirectories(sourcePath))
        {
            var directoryName = Path.GetFileName(sourceDirectory);
            var destinationDirectory = Path.Combine(
                destinationPath,
                directoryName);

            CopyDirectory(
                sourceDirectory,
                destinationDirectory);
        }
    }
}
