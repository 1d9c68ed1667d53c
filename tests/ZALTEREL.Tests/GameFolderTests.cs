/*
 * Tests how Form1 finds the game folder and addon, and the Browse WoW Folder button, using real
 * folders created for each test. A saved WowPath wins while it is still valid; once it is not, a
 * scan finds a folder at the drive root and saves it. Browsing checks the chosen folder, warns if
 * it is invalid, saves it if valid, and refreshes the status lines.
 */
using ZALTEREL.Companion;

namespace ZALTEREL.Tests;

/// <summary>C2 and C3: finding the game folder and its addon, and Browse WoW Folder.</summary>
public class GameFolderTests
{
    [Fact]
    public void SavedFolderWinsThenADriveScanFindsAndSavesOne()
    {
        // The scan is expected to find a "World of Warcraft" folder at the root of the temp path's
        // drive. The test stops if that folder already exists, because the finally block deletes
        // it recursively.
        string scanned = Path.Combine(Path.GetPathRoot(Path.GetTempPath())!, "World of Warcraft");
        Assert.False(Directory.Exists(scanned), scanned + " belongs to someone else");
        FormSupport.MakeGameFolder(scanned, "2.3.4");
        string saved = FormSupport.MakeGameFolder(TestSupport.NewFolder());
        FormSupport.WriteConfig(new { WowPath = saved, StartWithWindows = false });

        try
        {
            FormSupport.Run((form, _) =>
            {
                form.Call("RefreshLocalStatus");
                // The saved folder takes priority even though the scanned one also exists and has
                // the addon.
                Assert.EndsWith("Connected — " + saved, form.Status("wowStatus"));
                Assert.EndsWith("Not installed", form.Status("addonStatus"));

                // Removing WTF makes the saved folder invalid, so the next refresh falls back to
                // the scan and writes the folder it finds into the config.
                Directory.Delete(Path.Combine(saved, "WTF"));
                form.Call("RefreshLocalStatus");
                Assert.EndsWith("Connected — " + scanned, form.Status("wowStatus"));
                Assert.EndsWith("ZALTEREL Addon         2.3.4", form.Status("addonStatus"));
                Assert.Equal(scanned, FormSupport.ReadConfig().GetProperty("WowPath").GetString());
                return Task.CompletedTask;
            });
        }
        finally
        {
            Directory.Delete(scanned, recursive: true);
        }
    }

    [Fact]
    public void BrowseSavesAValidFolderAndWarnsOfAnInvalidOne()
    {
        string valid = FormSupport.MakeGameFolder(TestSupport.NewFolder(), "1.0.0");
        string invalid = TestSupport.NewFolder();
        string chosen = invalid;
        FormSupport.WriteConfig(new { StartWithWindows = false });

        // The folder browser is recognised by its OK button and tree view. Its SelectedPath is set
        // through the tree's private parentDialog field before OK is clicked. Any other dialog,
        // such as a message box, is simply closed with OK.
        void Answer(Form dialog)
        {
            if (dialog.Controls.OfType<Button>().FirstOrDefault(button => button.Text == "OK") is { } ok &&
                dialog.Controls.OfType<TreeView>().FirstOrDefault() is { } tree)
            {
                ((FolderBrowserDialog)tree.GetType().GetField("parentDialog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(tree)!).SelectedPath = chosen;
                ok.PerformClick();
            }
            else
            {
                dialog.DialogResult = DialogResult.OK;
            }
        }

        List<string> boxes = FormSupport.Run(async (form, boxes) =>
        {
            form.Button("Browse WoW Folder").Press();
            await TestSupport.WaitFor(() => boxes.Count == 1, "the invalid folder warning");
            // An invalid choice must not be saved: WowPath is either absent from the config or
            // null.
            Assert.False(FormSupport.ReadConfig().TryGetProperty("WowPath", out var none) && none.GetString() is not null);

            chosen = valid;
            form.Button("Browse WoW Folder").Press();
            await TestSupport.WaitFor(() => boxes.Count == 2, "the saved folder message");
            Assert.Equal(valid, FormSupport.ReadConfig().GetProperty("WowPath").GetString());
            Assert.EndsWith("Connected — " + valid, form.Status("wowStatus"));
            // The config was written without a DeviceToken, so the cloud line stays "Not paired"
            // after browsing.
            Assert.EndsWith("Not paired", form.Status("cloudStatus"));
        }, Answer);

        // StartsWith is used here because the warning may continue past this sentence.
        Assert.StartsWith("Invalid WoW Folder: That folder does not appear to be a valid WoW installation.", boxes[0]);
        Assert.Equal("ZALTEREL Companion: WoW Forever installation saved:\n\n" + valid, boxes[1]);
    }
}
