/*
 * Runs one self-update pass. It fetches the manifest and rejects it if a required field is blank
 * or its version isn't newer than the running build. It then downloads and hash-checks the
 * package, extracts and version-checks it, and hands the install, staged and backup paths to a
 * separate updater process. Each step logs its own failure and returns false, so the pass stops at
 * the first failed step. True means only that the updater process was started.
 */
namespace ZALTEREL.Companion;

internal sealed class ZalterelSelfUpdateCoordinator
{
    private readonly ZalterelLogger _logger;
    private readonly ZalterelUpdateService _updateService;
    private readonly ZalterelUpdateDownloader _downloader;
    private readonly ZalterelUpdateStager _stager;
    private readonly ZalterelUpdaterLauncher _launcher;

    /// <summary>
    /// All four helpers share this logger, so their entries land in the same daily log.
    /// </summary>
    public ZalterelSelfUpdateCoordinator(
        ZalterelLogger logger)
    {
        _logger = logger;
        _updateService = new ZalterelUpdateService(logger);
        _downloader = new ZalterelUpdateDownloader(logger);
        _stager = new ZalterelUpdateStager(logger);
        _launcher = new ZalterelUpdaterLauncher(logger);
    }

    public async Task<bool> CheckAndPrepareUpdateAsync(
        string manifestUrl,
        string updaterSourcePath,
           CancellationToken cancellationToken = default)
    {
        ZalterelUpdateManifest? manifest =
            await _updateService.GetManifestAsync(
                manifestUrl,
                cancellationToken);

        if (manifest == null)
        {
            return false;
        }

        // A blank field would hand an empty folder name, URL or hash to the steps below, so any of
        // them stops the pass here.
        if (
            string.IsNullOrWhiteSpace(
                manifest.Version)
            || string.IsNullOrWhiteSpace(
                manifest.DownloadUrl)
            || string.IsNullOrWhiteSpace(
                manifest.Sha256))
        {
            _logger.Warning(
                "Companion update manifest " +
                "is missing required fields.");

            return false;
        }

        string installedVersion =
            Application.ProductVersion;

        // IsNewer also returns false when either version fails to parse, so a malformed manifest
        // version never starts an update.
        if (
            !ZalterelVersionComparer.IsNewer(
                manifest.Version,
                installedVersion))
        {
            _logger.Info(
                $"No newer Companion update available. " +
                $"Installed={installedVersion}, " +
                $"Available={manifest.Version}.");

            return false;
        }

        _logger.Info(
            $"Companion update available: " +
            $"{installedVersion} -> " +
            $"{manifest.Version}.");

        // Update folders are keyed by version, e.g. updates\2.1.0\ZALTEREL.Companion.zip and
        // updates\2.1.0\staged, under the same root as the logs and the state file.
        string updateRoot =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment
                        .SpecialFolder
                        .LocalApplicationData),
                "ZALTEREL",
                "updates",
                manifest.Version);

        string packagePath =
            Path.Combine(
                updateRoot,
                "ZALTEREL.Companion.zip");

        string stagingPath =
            Path.Combine(
                updateRoot,
                "staged");

        // The UTC timestamp gives each attempt its own backup folder name, so earlier backups are
        // not reused.
        string backupPath =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment
                        .SpecialFolder
                        .LocalApplicationData),
                "ZALTEREL",
                "backups",
                $"ZALTEREL.Companion-" +
                $"{DateTime.UtcNow:yyyyMMddHHmmss}");

        try
        {
            // Leftovers from an earlier attempt at the same version are wiped, so the download and
            // extraction start from an empty folder.
            if (Directory.Exists(updateRoot))
            {
                Directory.Delete(
                    updateRoot,
                    recursive: true);
            }

            Directory.CreateDirectory(
                updateRoot);
        }
        catch (Exception ex)
        {
            _logger.Error(
                "Could not prepare the update " +
                "folder: " +
                ex.Message);

            return false;
        }

        bool downloaded =
            await _downloader.DownloadAsync(
                manifest.DownloadUrl,
                packagePath,
                manifest.Sha256,
                cancellationToken);

        if (!downloaded)
        {
            return false;
        }

        bool staged =
            _stager.Stage(
                packagePath,
                stagingPath,
                manifest.Version);

        if (!staged)
        {
            return false;
        }

        // AppContext.BaseDirectory ends with a separator. Trimming it passes the install folder as
        // a plain path such as C:\Apps\Companion.
        string installPath =
            AppContext.BaseDirectory
                .TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);

        // The hand-off needs a staged folder that already holds a version-checked build, which is
        // why it comes after staging.
        bool launched =
            _launcher.Launch(
                updaterSourcePath,
                installPath,
                stagedPath: stagingPath,
                backupPath,
                manifest.Version);

        if (!launched)
        {
            return false;
        }

        _logger.Info(
            "Companion update " +
            $"{manifest.Version} " +
            "handed off to updater.");

        return true;
    }
}
