/*
 * Tests run the updater's Main in the same process through reflection, capture what it writes to
 * standard error, and build release folders whose companion executable is a copy of the updater
 * itself. One test performs a real swap while a short-lived process stands in for the running
 * companion, then checks the install, the backup and the staged folder. Another gives a version
 * that the copied files do not carry, so the install must end with its old contents. The theory
 * breaks one argument at a time and checks for exit code 1, the message, and untouched folders.
 */
using System.Diagnostics;
using System.Reflection;

namespace ZALTEREL.Tests;

/// <summary>U1 and U2: ZALTEREL.Updater's Main, called with the arguments the Companion passes.</summary>
public class UpdaterTests
{
    private static (int Code, string Error) RunUpdater(params string[] args)
    {
        // The type and method are looked up by name; if either is absent, the following call or
        // the Invoke fails with an exception rather than returning a code.
        MethodInfo main = Assembly.LoadFrom(TestSupport.UpdaterExe)
            .GetType("ZALTEREL.Updater.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;

        // Console.Error is swapped so the returned text holds only what this Main call wrote, and
        // the finally block restores it even when Invoke throws.
        TextWriter oldError = Console.Error;
        StringWriter error = new();
        Console.SetError(error);

        try
        {
            // The string array is wrapped in an object array so it reaches Main as its single args
            // parameter rather than being spread across parameters.
            return ((int)main.Invoke(null, new object[] { args })!, error.ToString());
        }
        finally
        {
            Console.SetError(oldError);
        }
    }

    /// <summary>
    /// A release folder whose ZALTEREL.Companion.exe is a copy of the Updater: it has the same
    /// product version, and started with no arguments it prints a line and exits.
    /// </summary>
    private static string MakeRelease(string root, string name, string marker)
    {
        // The marker file (old.txt or new.txt) shows which release ended up in which folder after
        // the run.
        string folder = Path.Combine(root, name);
        Directory.CreateDirectory(folder);
        File.Copy(TestSupport.UpdaterExe, Path.Combine(folder, "ZALTEREL.Companion.exe"));
        File.WriteAllText(Path.Combine(folder, marker), name);
        return folder;
    }

    /// <summary>
    /// Both release folders hold copies of this executable, so this is the version their companion
    /// reports.
    /// </summary>
    private static string UpdaterVersion => FileVersionInfo.GetVersionInfo(TestSupport.UpdaterExe).ProductVersion!;

    [Fact]
    public void StagedReleaseReplacesInstallAfterTheCompanionExits()
    {
        string root = TestSupport.NewFolder();
        string install = MakeRelease(root, "install", "old.txt");
        string staged = MakeRelease(root, "staged", "new.txt");
        string backup = Path.Combine(root, "backup");
        using Process companion = Process.Start("sleep", "1")!;

        // The pid belongs to a process that exits after about one second, so HasExited below shows
        // the updater waited for it.
        var (code, error) = RunUpdater(
            "--pid", companion.Id.ToString(), "--install", install, "--staged", staged,
            "--backup", backup, "--version", UpdaterVersion);

        // The captured error text is the assertion message, so a failure shows why the updater
        // refused.
        Assert.True(code == 0, error);
        Assert.True(companion.HasExited);
        Assert.True(File.Exists(Path.Combine(install, "new.txt")));
        Assert.False(File.Exists(Path.Combine(install, "old.txt")));
        Assert.True(File.Exists(Path.Combine(backup, "old.txt")));
        Assert.False(Directory.Exists(staged));
    }

    [Fact]
    public void WrongStagedVersionRestoresTheInstallFromBackup()
    {
        string root = TestSupport.NewFolder();
        string install = MakeRelease(root, "install", "old.txt");
        string staged = MakeRelease(root, "staged", "new.txt");

        // Version 9.9.9 differs from the copied executables' version, so the check fails; install
        // must still hold old.txt and staged must still hold new.txt.
        var (code, error) = RunUpdater(
            "--pid", "999999", "--install", install, "--staged", staged,
            "--backup", Path.Combine(root, "backup"), "--version", "9.9.9");

        Assert.Equal(1, code);
        Assert.Contains("does not match expected version '9.9.9'", error);
        Assert.True(File.Exists(Path.Combine(install, "old.txt")));
        Assert.False(File.Exists(Path.Combine(install, "new.txt")));
        Assert.True(File.Exists(Path.Combine(staged, "new.txt")));
    }

    [Theory]
    [InlineData(null, null, "No update arguments were provided.")]
    [InlineData("pid", null, "A valid --pid argument is required.")]
    [InlineData("pid", "0", "A valid --pid argument is required.")]
    [InlineData("install", null, "A valid --install argument is required.")]
    [InlineData("staged", null, "A valid --staged argument is required.")]
    [InlineData("backup", null, "A valid --backup argument is required.")]
    [InlineData("version", null, "A valid --version argument is required.")]
    [InlineData("install", "missing", "Install directory does not exist: ")]
    [InlineData("staged", "missing", "Staged update directory does not exist: ")]
    [InlineData("backup", "existing", "Backup directory already exists: ")]
    public void BadInputIsRefusedAndNothingIsTouched(string? key, string? value, string message)
    {
        string root = TestSupport.NewFolder();
        // Every case starts from a complete, valid argument set and breaks exactly one piece of
        // it.
        Dictionary<string, string> arguments = new()
        {
            ["pid"] = "999999",
            ["install"] = MakeRelease(root, "install", "old.txt"),
            ["staged"] = MakeRelease(root, "staged", "new.txt"),
            ["backup"] = Path.Combine(root, "backup"),
            ["version"] = UpdaterVersion
        };

        // A null key clears all arguments, a null value drops one, "missing" points at a folder
        // that was never created, "existing" creates the backup folder beforehand, and any other
        // value (such as pid "0") replaces the entry.
        if (key is null)
        {
            arguments.Clear();
        }
        else if (value is null)
        {
            arguments.Remove(key);
        }
        else if (value == "missing")
        {
            arguments[key] = Path.Combine(root, "missing");
        }
        else if (value == "existing")
        {
            Directory.CreateDirectory(arguments[key]);
        }
        else
        {
            arguments[key] = value;
        }

        // Each pair becomes two arguments, for example "--pid" followed by "999999".
        var (code, error) = RunUpdater(arguments.SelectMany(pair => new[] { "--" + pair.Key, pair.Value }).ToArray());

        Assert.Equal(1, code);
        Assert.Contains(message, error);
        Assert.True(File.Exists(Path.Combine(root, "install", "old.txt")));
        Assert.True(File.Exists(Path.Combine(root, "staged", "new.txt")));
        // The backup folder may exist only in the "existing" case, where the test created it;
        // otherwise the updater must not have made it.
        Assert.Equal(value == "existing", Directory.Exists(Path.Combine(root, "backup")));
    }
}
