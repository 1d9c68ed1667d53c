/*
 * Tests the addon update and the Companion's self-update end to end. The tests write zips into the
 * cloud's packages folder, and the server reads that folder again on every manifest request, so a
 * new zip is offered at once and a deleted one disappears. Other tests call the downloader,
 * stager, installer and version comparer directly. Every test removes the zips and hash side files
 * it created, so later tests get a manifest without them.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using ZALTEREL.Companion;

namespace ZALTEREL.Tests;

/// <summary>C9 the addon update and C10 the Companion's self-update, against the cloud stand-in's packages.</summary>
public class UpdateTests
{
    private static string Packages => Path.Combine(TestSupport.StubRun, "data", "packages");

    private static string AddonZip => Path.Combine(Packages, "WoWForeverCommandCenter.zip");

    private static string ReleaseZip => Path.Combine(Packages, "ZALTEREL.Companion.zip");

    private static string Backups => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALTEREL", "backups");

    private static string Core(string game) =>
        File.ReadAllText(Path.Combine(game, "Interface", "AddOns", "WoWForeverCommandCenter", "Core.lua"));

    /// <summary>
    /// The cloud takes the addon's version from the "## Version:" line of the .toc inside the
    /// WoWForeverCommandCenter folder of the zip.
    /// </summary>
    private static List<(string Name, string Content)> Addon(string version) => new()
    {
        ("WoWForeverCommandCenter/WoWForeverCommandCenter.toc", "## Version: " + version + "\n"),
        ("WoWForeverCommandCenter/Core.lua", "-- core " + version)
    };

    private static void Zip(string path, IEnumerable<(string Name, string Content)> entries)
    {
        // The old zip is deleted first because opening an existing path in ZipArchiveMode.Create
        // throws.
        File.Delete(path);
        using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);

        foreach (var (name, content) in entries)
        {
            using StreamWriter writer = new(zip.CreateEntry(name).Open());
            writer.Write(content);
        }
    }

    /// <summary>
    /// This produces uppercase hex with the dashes removed; callers lowercase it where a lowercase
    /// hash is expected.
    /// </summary>
    private static string Sha256(string path) =>
        BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(path))).Replace("-", "");

    /// <summary>Presses Check for Updates once for each expected message box, each after the last ends.</summary>
    private static List<string> CheckForUpdates(int presses) => FormSupport.Run(async (form, boxes) =>
    {
        Button button = form.Button("Check for Updates");

        for (int press = 1; press <= presses; press++)
        {
            button.Press();
            // Each press waits for both its own box and the button becoming enabled again, so the
            // next press starts a new check.
            await TestSupport.WaitFor(() => boxes.Count == press && button.Enabled, "the update check");
        }
    });

    [Fact]
    public void CheckForUpdatesInstallsTheAddonAndKeepsFiveBackups()
    {
        string game = FormSupport.MakeGameFolder(TestSupport.NewFolder(), "1.0.0");
        FormSupport.WriteConfig(new { WowPath = game, StartWithWindows = false });

        if (Directory.Exists(Backups))
        {
            Directory.Delete(Backups, recursive: true);
        }

        // Five older backups, aged 1 to 5 days, are created. After one update there are six, and
        // keeping five should remove only old5, the oldest.
        for (int day = 1; day <= 5; day++)
        {
            string old = Directory.CreateDirectory(Path.Combine(Backups, "WoWForeverCommandCenter-old" + day)).FullName;
            Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-day));
        }

        // There is no .sha256 side file, so the cloud publishes the zip's own hash and
        // verification passes.
        Zip(AddonZip, Addon("2.0.0"));

        try
        {
            // The first press installs 2.0.0; the second finds it already installed.
            List<string> boxes = CheckForUpdates(2);

            string updated = "ZALTEREL Companion: ZALTEREL Addon updated successfully.\n\nPrevious version: 1.0.0\nNew version: 2.0.0\n\nBackup: ";
            Assert.StartsWith(updated, boxes[0]);
            Assert.Equal("ZALTEREL Companion: ZALTEREL Addon is already up to date.\n\nVersion: 2.0.0", boxes[1]);
            Assert.Equal("-- core 2.0.0", Core(game));
            // The backup path is whatever follows the fixed message prefix, and that backup should
            // still hold the 1.0.0 Core.lua.
            Assert.Equal("-- core 1.0.0", File.ReadAllText(Path.Combine(boxes[0].Substring(updated.Length), "Core.lua")));
            Assert.Equal(5, Directory.GetDirectories(Backups).Length);
            Assert.False(Directory.Exists(Path.Combine(Backups, "WoWForeverCommandCenter-old5")));
        }
        finally
        {
            File.Delete(AddonZip);
        }
    }

    [Theory]
    [InlineData("hash", "ZALTEREL downloaded the addon package, but SHA-256 verification failed.")]
    [InlineData("outside", "ZALTEREL verified the package hash, but the addon ZIP structure is invalid.")]
    [InlineData("no core", "ZALTEREL verified the package hash, but the addon ZIP structure is invalid.")]
    [InlineData("game running", "ZALTEREL Addon update is ready, but WoW Forever is currently running.")]
    public void AFaultyPackageOrARunningGameLeavesTheAddonAlone(string fault, string message)
    {
        string game = FormSupport.MakeGameFolder(TestSupport.NewFolder(), "1.0.0");
        FormSupport.WriteConfig(new { WowPath = game, StartWithWindows = false });
        List<(string Name, string Content)> entries = Addon("2.0.0");
        Process? wow = null;

        if (fault == "outside")
        {
            // An entry outside the WoWForeverCommandCenter folder makes the zip structure invalid.
            entries.Add(("Other/Core.lua", "-- elsewhere"));
        }
        else if (fault == "no core")
        {
            // Index 1 is Core.lua, so only the .toc remains.
            entries.RemoveAt(1);
        }
        else if (fault == "hash")
        {
            // The published hash is 64 characters that do not match the zip, so the download fails
            // verification.
            File.WriteAllText(AddonZip + ".sha256", new string('0', 64));
        }
        else
        {
            // A copy of /bin/sleep named Wow runs for 60 seconds, so a process named Wow is
            // running while the update is checked.
            string wowExe = Path.Combine(TestSupport.NewFolder(), "Wow");
            File.Copy("/bin/sleep", wowExe);
            wow = Process.Start(wowExe, "60");
        }

        Zip(AddonZip, entries);

        try
        {
            Assert.StartsWith("ZALTEREL Companion: " + message, CheckForUpdates(1).Single());
            // In every case the installed addon is left untouched.
            Assert.Equal("-- core 1.0.0", Core(game));
        }
        finally
        {
            wow?.Kill();
            File.Delete(AddonZip);
            // The side file is removed so later tests get the hash from the zip itself.
            File.Delete(AddonZip + ".sha256");
        }
    }

    [Fact]
    public void AFailedInstallIsRestoredFromTheBackup()
    {
        string game = FormSupport.MakeGameFolder(TestSupport.NewFolder(), "1.0.0");
        // The staged folder holds only a .toc, which is the staged content this install is given.
        string staged = Directory.CreateDirectory(Path.Combine(TestSupport.NewFolder(), "WoWForeverCommandCenter")).FullName;
        File.WriteAllText(Path.Combine(staged, "WoWForeverCommandCenter.toc"), "## Version: 2.0.0");
        // Passing a null form makes Call invoke Form1's static methods.
        Form1? statics = null;

        string backup = (string)statics.Call("BackupInstalledAddon", game)!;

        // The installer returns a result whose name is compared here, and the original Core.lua
        // must still be in place afterwards.
        Assert.Equal("FailedRolledBack", statics.Call("InstallStagedAddon", game, staged, backup)!.ToString());
        Assert.Equal("-- core 1.0.0", Core(game));
    }

    [Fact]
    public async Task ANewerReleaseIsInstalledThroughTheUpdaterAndStarted()
    {
        // Built by tests/run.sh with -p:Version=1.1.0.
        string release = Path.Combine(AppContext.BaseDirectory, "..", "..", "release");
        // The expected version is read from the separately built release exe.
        string version = FileVersionInfo.GetVersionInfo(Path.Combine(release, "ZALTEREL.Companion.exe")).ProductVersion!;
        string install = TestSupport.NewFolder();
        string statePath = Path.Combine(TestSupport.LocalData, "state.json");

        // The Companion is copied into a fresh folder so the updater replaces files there and not
        // in the build output that other tests use.
        foreach (string file in Directory.GetFiles(TestSupport.CompanionFolder))
        {
            File.Copy(file, Path.Combine(install, Path.GetFileName(file)));
        }

        // Removing state.json means only a state written after the update can satisfy the wait
        // below.
        File.Delete(statePath);
        // The cloud reports this zip with the ProductVersion of the exe inside it, which makes it
        // the newer release offered to the Companion.
        ZipFile.CreateFromDirectory(release, ReleaseZip);

        try
        {
            using Process companion = TestSupport.StartCompanion(install);
            // The first wait passes once the original Companion exits, which happens after it
            // hands the update to the updater.
            await TestSupport.WaitFor(() => companion.HasExited, "the Companion to hand over to the updater", 60);
            await TestSupport.WaitFor(
                () => File.Exists(statePath) && TestSupport.ReadShared(statePath).Contains("\"" + version + "\""),
                "the new version to start",
                60);
        }
        finally
        {
            File.Delete(ReleaseZip);
            // pkill -f matches any process whose command line contains the install folder, which
            // stops the restarted Companion.
            Process.Start("pkill", "-f " + install)!.WaitForExit();
        }

        Assert.Equal(version, FileVersionInfo.GetVersionInfo(Path.Combine(install, "ZALTEREL.Companion.exe")).ProductVersion);
        Assert.Contains("Companion update " + version + " handed off to updater.", TestSupport.ReadLogs());
    }

    [Theory]
    [InlineData("1.1.0", "1.0.0", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("0.9.9", "1.0.0", false)]
    [InlineData("1.0.0", "1.0.0-beta", true)]
    [InlineData("1.0.0-rc2", "1.0.0-rc1", true)]
    [InlineData("v2", "1.0.0", false)]
    public void OnlyAStrictlyNewerVersionCounts(string candidate, string current, bool newer)
    {
        Assert.Equal(newer, ZalterelVersionComparer.IsNewer(candidate, current));
    }

    [Fact]
    public async Task ABadHashOrAMislabelledReleaseIsNeverStaged()
    {
        ZalterelLogger logger = new();
        string folder = TestSupport.NewFolder();
        string package = Path.Combine(folder, "ZALTEREL.Companion.zip");
        string staged = Path.Combine(folder, "staged");
        string url = "https://companion-cloud.example/api/packages/ZALTEREL.Companion.zip";
        // The zip is built from the current Companion output and served at the url above.
        ZipFile.CreateFromDirectory(TestSupport.CompanionFolder, ReleaseZip);

        try
        {
            // An unmatched hash makes the download fail, and no package file is left behind.
            Assert.False(await new ZalterelUpdateDownloader(logger).DownloadAsync(url, package, new string('0', 64)));
            Assert.False(File.Exists(package));

            // The hash is lowercased to match the correct hash of the served zip, so this download
            // succeeds.
            Assert.True(await new ZalterelUpdateDownloader(logger).DownloadAsync(url, package, Sha256(ReleaseZip).ToLowerInvariant()));
            // Staging with 9.9.9 given as the release version fails and creates no staged folder.
            Assert.False(new ZalterelUpdateStager(logger).Stage(package, staged, "9.9.9"));
            Assert.False(Directory.Exists(staged));
        }
        finally
        {
            File.Delete(ReleaseZip);
        }
    }
}
