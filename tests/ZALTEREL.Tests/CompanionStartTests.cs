/*
 * Starts the built Companion as a separate process with mono and checks that at startup it logs
 * its version and writes that version to state.json. The old state file and logs are removed
 * first, so everything read afterwards comes from this run. The process is always killed, even
 * when the wait fails.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ZALTEREL.Tests;

/// <summary>C1: the Companion started as its users start it.</summary>
public class CompanionStartTests
{
    [Fact]
    public async Task StartRecordsTheRunningVersionAndLogsIt()
    {
        string statePath = Path.Combine(TestSupport.LocalData, "state.json");
        string logs = Path.Combine(TestSupport.LocalData, "logs");
        File.Delete(statePath);

        if (Directory.Exists(logs))
        {
            Directory.Delete(logs, recursive: true);
        }

        // The expected version is the ProductVersion stamped on the exe under test.
        string version = FileVersionInfo.GetVersionInfo(TestSupport.CompanionExe).ProductVersion!;

        using Process companion = TestSupport.StartCompanion(TestSupport.CompanionFolder);

        try
        {
            // The wait polls the shared log files until the version line appears, allowing up to
            // 60 seconds for mono to start.
            await TestSupport.WaitFor(
                () => TestSupport.ReadLogs().Contains("Companion version: " + version),
                "the Companion's start",
                60);
        }
        finally
        {
            companion.Kill();
            companion.WaitForExit();
        }

        Assert.Contains("ZALTEREL Companion starting.", TestSupport.ReadLogs());
        using JsonDocument state = JsonDocument.Parse(File.ReadAllText(statePath));
        Assert.Equal(version, state.RootElement.GetProperty("CompanionVersion").GetString());
    }
}
