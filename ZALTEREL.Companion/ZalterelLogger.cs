/*
 * Appends timestamped lines to one log file per local calendar day under the local application
 * data folder. Each call opens, appends to and closes the file, so nothing stays held between
 * writes.
 */
namespace ZALTEREL.Companion;

internal sealed class ZalterelLogger
{
    private readonly string _logDirectory;

    public ZalterelLogger()
    {
        _logDirectory = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "ZALTEREL",
            "logs");
    }

    public void Info(string message)
    {
        Write("INFO", message);
    }

    public void Warning(string message)
    {
        Write("WARN", message);
    }

    public void Error(string message)
    {
        Write("ERROR", message);
    }

    private void Write(string level, string message)
    {
        // The folder is created on every write, so logging keeps working if it is removed while
        // the program runs.
        Directory.CreateDirectory(_logDirectory);

        string logPath =
            Path.Combine(
                _logDirectory,
                $"zalterel-{DateTime.Now:yyyy-MM-dd}.log");

        string line =
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " +
            $"{level} " +
            $"{message}";

        File.AppendAllText(
            logPath,
            line + Environment.NewLine);
    }
}
