using System.Diagnostics;

// The tests share HOME, the registry and Console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALTEREL.Tests;

internal static class TestSupport
{
    /// <summary>
    /// The Companion's own output folder, with ZALTEREL.Updater.exe beside it, built in the same
    /// configuration as these tests (tests/ZALTEREL.Tests/bin/Configuration/net48).
    /// </summary>
    public static string CompanionFolder { get; } = FindCompanionFolder();

    /// <summary>What stubs/start.sh makes: the browser stand-in's saved page, the cloud's data.</summary>
    public static string StubRun => Path.Combine(CompanionFolder, "..", "..", "..", "..", "stubs", "run");

    public static string CompanionExe => Path.Combine(CompanionFolder, "ZALTEREL.Companion.exe");

    public static string UpdaterExe => Path.Combine(CompanionFolder, "ZALTEREL.Updater.exe");

    public static string LocalData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALTEREL");

    public static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "zalterel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Starts the Companion the way its users do: mono ZALTEREL.Companion.exe.</summary>
    public static Process StartCompanion(string folder) =>
        Process.Start(new ProcessStartInfo("mono", "ZALTEREL.Companion.exe")
        {
            WorkingDirectory = folder,
            UseShellExecute = false
        })!;

    public static async Task WaitFor(Func<bool> condition, string what, int seconds = 30)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);

        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Timed out waiting for " + what);
            }

            await Task.Delay(100);
        }
    }

    public static string ReadLogs()
    {
        string logs = Path.Combine(LocalData, "logs");
        return Directory.Exists(logs)
            ? string.Concat(Directory.GetFiles(logs).Select(ReadShared))
            : string.Empty;
    }

    public static string ReadShared(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    private static string FindCompanionFolder()
    {
        DirectoryInfo output = new(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string configuration = output.Parent!.Name;
        DirectoryInfo root = output.Parent.Parent!.Parent!.Parent!.Parent!;
        return Path.Combine(root.FullName, "ZALTEREL.Companion", "bin", configuration, "net48");
    }
}
