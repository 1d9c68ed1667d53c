/*
 * Startup loads the persisted state, stamps it with the running product version and saves it
 * before the main form opens. The exit entry is logged once Application.Run returns after that
 * form closes.
 */
namespace ZALTEREL.Companion;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        ZalterelLogger logger = new ZalterelLogger();
        logger.Info("ZALTEREL Companion starting.");

        ZalterelStateService stateService = new ZalterelStateService();

        ZalterelState state = stateService.Load();

        state.CompanionVersion =
            Application.ProductVersion;

        stateService.Save(state);

        logger.Info(
            "Companion version: " +
            state.CompanionVersion);

        Application.Run(new Form1());

        logger.Info("ZALTEREL Companion exited.");
    }
}
