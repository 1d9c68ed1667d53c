using System.Reflection;
using System.Text.Json;
using ZALTEREL.Companion;

namespace ZALTEREL.Tests;

/// <summary>
/// Drives Form1 the way the program does: created on a UI thread with a message loop, its private
/// members reached by reflection, and each modal dialog answered from the test.
/// </summary>
internal static class FormSupport
{
    private const BindingFlags Members =
        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALTEREL", "companion.json");

    /// <summary>
    /// One UI thread for all tests: Mono's Windows Forms serves one message loop thread. The loop
    /// starts again after a test ends it with Application.Exit.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> UiThread = new(() =>
    {
        SynchronizationContext? context = null;
        using ManualResetEventSlim ready = new();

        Thread thread = new(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();

            while (true)
            {
                Application.Run();
            }
        })
        {
            IsBackground = true
        };

        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    /// <summary>
    /// Creates Form1 on the UI thread and runs body there. Every 100 ms each newly opened modal
    /// dialog is handed to answer (by default closed with OK); the caption and text of every
    /// message box are returned in order.
    /// </summary>
    public static List<string> Run(Func<Form1, List<string>, Task> body, Action<Form>? answer = null, int seconds = 60)
    {
        List<string> boxes = new();
        TaskCompletionSource<bool> done = new();

        UiThread.Value.Post(async _ =>
        {
            Form1? form = null;
            HashSet<Form> answered = new();
            System.Windows.Forms.Timer timer = new() { Interval = 100 };

            timer.Tick += (_, _) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && answered.Add(f)).ToList())
                {
                    if (dialog.GetType().GetField("msgbox_text", Members)?.GetValue(dialog) is string text)
                    {
                        boxes.Add(dialog.Text + ": " + text);
                    }

                    // Answered from the message loop, not inside the tick: Mono fires timers under
                    // a lock that a dialog opened from the tick would hold for as long as it is open.
                    dialog.BeginInvoke(new Action(() => (answer ?? (d => d.DialogResult = DialogResult.OK))(dialog)));
                }
            };

            try
            {
                timer.Start();
                form = new Form1();
                await body(form, boxes);
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
            finally
            {
                timer.Dispose();

                // A shown Form1 starts its own timers, which would outlive it in this process.
                form?.Get<System.Windows.Forms.Timer>("snapshotTimer").Dispose();
                form?.Get<System.Windows.Forms.Timer>("updateTimer").Dispose();
                form?.Dispose();
            }
        }, null);

        if (Task.WhenAny(done.Task, Task.Delay(seconds * 1000)).Result != done.Task)
        {
            throw new TimeoutException("Form1 did not finish within " + seconds + " s.");
        }

        done.Task.GetAwaiter().GetResult();
        return boxes;
    }

    public static T Get<T>(this Form1 form, string field) =>
        (T)typeof(Form1).GetField(field, Members)!.GetValue(form)!;

    /// <summary>Calls a private method of Form1; a null form calls a static one.</summary>
    public static object? Call(this Form1? form, string method, params object?[] args) =>
        typeof(Form1).GetMethod(method, Members)!.Invoke(form, args);

    public static Task CallAsync(this Form1 form, string method, params object?[] args) =>
        (Task)form.Call(method, args)!;

    public static string Status(this Form1 form, string label) => form.Get<Label>(label).Text;

    public static Button Button(this Form1 form, string text) =>
        form.Controls.OfType<Button>().Single(button => button.Text == text);

    /// <summary>Clicks a control as the user does, whether or not the window is shown.</summary>
    public static void Press(this Control control) =>
        typeof(Control).GetMethod("OnClick", Members)!.Invoke(control, new object[] { EventArgs.Empty });

    public static void WriteConfig(object config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config));
    }

    public static JsonElement ReadConfig() => JsonDocument.Parse(File.ReadAllText(ConfigPath)).RootElement;

    /// <summary>A game folder with WTF, Interface and Interface/AddOns, and the addon when a version is given.</summary>
    public static string MakeGameFolder(string path, string? addonVersion = null)
    {
        Directory.CreateDirectory(Path.Combine(path, "WTF"));
        string addon = Path.Combine(path, "Interface", "AddOns", "WoWForeverCommandCenter");
        Directory.CreateDirectory(Path.GetDirectoryName(addon)!);

        if (addonVersion is not null)
        {
            Directory.CreateDirectory(addon);
            File.WriteAllText(Path.Combine(addon, "WoWForeverCommandCenter.toc"), "## Title: Command Center\n## Version: " + addonVersion + "\n");
            File.WriteAllText(Path.Combine(addon, "Core.lua"), "-- core " + addonVersion);
        }

        return path;
    }
}
