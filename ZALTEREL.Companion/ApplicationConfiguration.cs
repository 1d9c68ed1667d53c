namespace ZALTEREL.Companion;

/// <summary>
/// The Windows Forms SDK generates this class for .NET 6 and later only; for net48 it is written
/// here with the same start-up settings.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
