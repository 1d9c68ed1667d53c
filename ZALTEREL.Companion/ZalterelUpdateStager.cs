/*
 * Extracts a downloaded package into a fresh staging folder. It accepts the package only if it
 * contains ZALTEREL.Companion.exe and that file's product version equals the expected version. On
 * any failure the error is logged, the staging folder is removed and false is returned.
 */
using System.IO.Compression;
using System.Diagnostics;

namespace ZALTEREL.Companion;

internal sealed class ZalterelUpdateStager
{
    private readonly ZalterelLogger _logger;

    public ZalterelUpdateStager(ZalterelLogger logger)
    {
        _logger = logger;
    }

    public bool Stage(
        string packagePath,
        string stagingPath,
        string expectedVersion)
    {
        try
        {
            _logger.Info(
                "Staging Companion update " +
                $"{expectedVersion}.");

            // Extraction throws if a target file already exists, so earlier contents are cleared
            // first.
            if (Directory.Exists(stagingPath))
            {
                Directory.Delete(
                    stagingPath,
                    recursive: true);
            }

            Directory.CreateDirectory(stagingPath);

            ZipFile.ExtractToDirectory(
                packagePath,
                stagingPath);

            // The executable must sit at the archive root; a package that nests it in a subfolder
            // is rejected.
            string stagedExecutablePath =
                Path.Combine(
                    stagingPath,
                    "ZALTEREL.Companion.exe");

            if (!File.Exists(stagedExecutablePath))
            {
                throw new InvalidOperationException(
                    "Staged package does not " +
                    "contain ZALTEREL.Companion.exe.");
            }

            FileVersionInfo versionInfo =
                FileVersionInfo.GetVersionInfo(
                    stagedExecutablePath);

            // A missing version resource gives an empty string. It fails the comparison below
            // because the coordinator rejects a blank expected version.
            string stagedVersion =
                versionInfo.ProductVersion
                ?? string.Empty;

            // This compares exact text apart from case, so a build stamped "2.1" does not match an
            // expected "2.1.0".
            if (
                !string.Equals(
                    stagedVersion,
                    expectedVersion,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Staged Companion version " +
                    $"'{stagedVersion}' does not " +
                    $"match expected version " +
                    $"'{expectedVersion}'.");
            }

            _logger.Info(
                "Companion update " +
                $"{expectedVersion} staged " +
                "successfully.");

            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(
                "Failed to stage Companion update: " +
                ex.Message);

            if (Directory.Exists(stagingPath))
            {
                Directory.Delete(
                    stagingPath,
                    recursive: true);
            }

            return false;
        }
    }
}
