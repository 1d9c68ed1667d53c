/*
 * Command-line entry point that checks the update arguments and then hands them to
 * UpdateService.Run. Arguments are read as "--key value" pairs into a dictionary that ignores
 * case. The pid must be a positive integer, the three paths are made absolute, and the version
 * must not be blank. Before any file is touched, the install and staged directories must exist and
 * the backup directory must not. The exit code is 0 only when Run returns normally, and 1 for any
 * failed check or any exception thrown by Run.
 */
namespace ZALTEREL.Updater;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.WriteLine("ZALTEREL Updater");

        if (args.Length == 0)
        {
            Console.Error.WriteLine("No update arguments were provided.");
            return 1;
        }

        var arguments = ParseArguments(args);

        if (!TryGetPositiveInt(arguments, "pid", out var companionProcessId))
        {
            Console.Error.WriteLine("A valid --pid argument is required.");
            return 1;
        }

        if (!TryGetPath(arguments, "install", out var installPath))
        {
            Console.Error.WriteLine("A valid --install argument is required.");
            return 1;
        }

        if (!TryGetPath(arguments, "staged", out var stagedPath))
        {
            Console.Error.WriteLine("A valid --staged argument is required.");
            return 1;
        }

        if (!TryGetPath(arguments, "backup", out var backupPath))
        {
            Console.Error.WriteLine("A valid --backup argument is required.");
            return 1;
        }

        if (!arguments.TryGetValue("version", out var expectedVersion) || string.IsNullOrWhiteSpace(expectedVersion))
        {
            Console.Error.WriteLine("A valid --version argument is required.");
            return 1;
        }

        if (!Directory.Exists(installPath))
        {
            Console.Error.WriteLine("Install directory does not exist: " + installPath);
            return 1;
        }

        if (!Directory.Exists(stagedPath))
        {
            Console.Error.WriteLine("Staged update directory does not exist: " + stagedPath);
            return 1;
        }

        // The backup path must not exist because CopyDirectory copies without overwriting, so any
        // file already there would make the backup copy throw. That copy runs before the install
        // directory is changed.
        if (Directory.Exists(backupPath))
        {
            Console.Error.WriteLine("Backup directory already exists: " + backupPath);
            return 1;
        }

        try
        {
            var updateService = new UpdateService();

            updateService.Run(
                companionProcessId,
                installPath,
                stagedPath,
                backupPath,
                expectedVersion);

            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Update failed: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// The value is set to 0 up front because the short-circuit leaves TryParse uncalled when the
    /// key is missing. For example, "0", "-5" or "abc" all return false.
    /// </summary>
    private static bool TryGetPositiveInt(
        Dictionary<string, string> arguments,
        string key,
        out int value)
    {
        value = 0;

        return arguments.TryGetValue(key, out var rawValue) &&
            int.TryParse(rawValue, out value) &&
            value > 0;
    }

    private static bool TryGetPath(
        Dictionary<string, string> arguments,
        string key,
        out string path)
    {
        if (!arguments.TryGetValue(key, out var rawPath) || string.IsNullOrWhiteSpace(rawPath))
        {
            path = string.Empty;
            return false;
        }

        // Relative paths are resolved against the current working directory, so the later
        // existence checks, deletes and copies work on absolute paths.
        path = Path.GetFullPath(rawPath);
        return true;
    }

    private static Dictionary<string, string> ParseArguments(string[] args)
    {
        var arguments = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);

        // The loop stops before the last element, so args[index + 1] is always in range and a lone
        // trailing token is ignored. For example, [--pid, 42, --install] yields only pid=42.
        for (var index = 0; index < args.Length - 1; index += 2)
        {
            var key = args[index];

            // A pair whose first token lacks the "--" prefix is skipped whole, so later keys are
            // still read from even indexes only.
            if (!key.StartsWith("--"))
            {
                continue;
            }

            var value = args[index + 1];
            // The "--" prefix is stripped, and a repeated key keeps its last value.
            arguments[key[2..]] = value;
        }

        return arguments;
    }
}
