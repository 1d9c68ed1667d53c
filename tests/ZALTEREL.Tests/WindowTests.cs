/*
 * Tests the companion form's Start with Windows setting against the current user's Run registry
 * value and the config file, and its tray icon behaviour. Both tests work on the real registry and
 * config path, run through FormSupport.Run, and reach private members through Get.
 */
using Microsoft.Win32;
using ZALTEREL.Companion;

namespace ZALTEREL.Tests;

/// <summary>C11 Start with Windows and C12 the tray.</summary>
public class WindowTests
{
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

    private static object? RunValue()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Null means either the Run key or the named value is absent.
        return key?.GetValue("ZALTEREL Companion");
    }

    [Fact]
    public void FirstRunTurnsStartWithWindowsOnAndTheBoxTurnsItOff()
    {
        // Removing the config and the Run value makes the form start as on a first run; passing
        // false keeps DeleteValue from throwing when the value is absent.
        File.Delete(FormSupport.ConfigPath);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            key.DeleteValue("ZALTEREL Companion", false);
        }

        FormSupport.Run((form, _) =>
        {
            // The registered command is the executable path in double quotes.
            Assert.Equal($"\"{Application.ExecutablePath}\"", RunValue());
            Assert.True(FormSupport.ReadConfig().GetProperty("StartWithWindows").GetBoolean());
            CheckBox box = form.Get<CheckBox>("startWithWindows");
            Assert.True(box.Checked);

            // Unchecking the box must both remove the Run value and write false to the config,
            // without any further call.
            box.Checked = false;
            Assert.Null(RunValue());
            Assert.False(FormSupport.ReadConfig().GetProperty("StartWithWindows").GetBoolean());
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void ClosingHidesToTheTrayAndTrayExitEndsTheProgram()
    {
        // The setting is off, so this test leaves the Run value alone.
        FormSupport.WriteConfig(new { StartWithWindows = false });

        FormSupport.Run(async (form, _) =>
        {
            NotifyIcon tray = form.Get<NotifyIcon>("trayIcon");
            ToolStripItem Item(string text) => tray.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == text);
            form.Show();
            // The form is closed only after the update timer is enabled and no update check is
            // running, so closing does not overlap the start-up work.
            await TestSupport.WaitFor(
                () => form.Get<System.Windows.Forms.Timer>("updateTimer").Enabled && !form.Get<bool>("updateCheckInProgress"),
                "the start-up work");

            // Closing hides the form to the tray; it stays undisposed.
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);

            Item("Open ZALTEREL Companion").PerformClick();
            Assert.True(form.Visible);

            // Exit ends the program: the form is disposed and the tray icon is hidden.
            Item("Exit").PerformClick();
            Assert.True(form.IsDisposed);
            Assert.False(tray.Visible);
        });
    }
}
