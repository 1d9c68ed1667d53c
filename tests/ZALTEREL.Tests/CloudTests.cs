/*
 * Tests pairing, the cloud status line and snapshot upload in Form1 against the cloud server that
 * the Cloud client points at. Each test drives Form1 through FormSupport.Run, which answers each
 * modal dialog through a callback and returns the message boxes in the order shown. The Command
 * Center page serves two purposes: the tests scrape pairing codes from it and follow its approve
 * links. Every request for that page issues a new single-use code, so the helpers fetch it again
 * each time rather than keeping one. Each test rewrites the shared config file before the steps
 * that depend on it.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZALTEREL.Companion;

namespace ZALTEREL.Tests;

/// <summary>C4 to C8 against the cloud and browser stand-ins that stubs/start.sh starts.</summary>
public class CloudTests
{
    private static readonly HttpClient Cloud = new() { BaseAddress = new Uri("https://companion-cloud.example") };

    /// <summary>
    /// Each call has a side effect: the server creates and stores a new pairing code, valid for ten
    /// minutes, every time /app.html is viewed.
    /// </summary>
    private static string Page() => Cloud.GetStringAsync("/app.html").Result;

    /// <summary>
    /// The server shows the 8 uppercase hex characters as two halves joined by a dash, for example
    /// "1A2B-3C4D". If the pattern does not match, this returns an empty string.
    /// </summary>
    private static string PageCode() => Regex.Match(Page(), "id=\"code\">([A-Z0-9-]+)<").Groups[1].Value;

    /// <summary>A device paired with a fresh code from the Command Center, as another Companion would.</summary>
    private static string PairedToken()
    {
        // The dash is removed because the server stores codes without it: "1A2B-3C4D" is sent as
        // "1A2B3C4D". A claim uses up its code, so this token costs one fresh code from the page.
        string body = $"{{\"code\":\"{PageCode().Replace("-", "")}\",\"deviceName\":\"test\"}}";
        HttpResponseMessage response = Cloud.PostAsync("/api/companion/claim", new StringContent(body, Encoding.UTF8, "application/json")).Result;
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.GetProperty("deviceToken").GetString()!;
    }

    /// <summary>
    /// A successful pairing ends with the success box as the last message and leaves both DeviceId
    /// and DeviceToken filled in the config.
    /// </summary>
    private static void AssertPaired(List<string> boxes)
    {
        Assert.Equal("ZALTEREL Companion: ZALTEREL Companion paired successfully.", boxes.Last());
        JsonElement config = FormSupport.ReadConfig();
        Assert.False(string.IsNullOrEmpty(config.GetProperty("DeviceId").GetString()));
        Assert.False(string.IsNullOrEmpty(config.GetProperty("DeviceToken").GetString()));
    }

    [Fact]
    public void OpenCommandCenterOpensThePageInTheBrowser()
    {
        string saved = Path.Combine(TestSupport.StubRun, "browser-page.html");
        // Deleting the saved page first means the wait below is satisfied only by a page the
        // browser wrote after this press.
        File.Delete(saved);

        FormSupport.Run(async (form, _) =>
        {
            form.Button("Open Command Center").Press();
            await TestSupport.WaitFor(() => File.Exists(saved), "the browser stand-in");
        });

        Assert.Contains("<h1>ZALTEREL Command Center</h1>", File.ReadAllText(saved));
    }

    [Fact]
    public void BrowserPairingSavesTheDeviceOnceApproved()
    {
        // The config has no DeviceToken, so pressing the status label starts a pairing instead of
        // doing anything else.
        FormSupport.WriteConfig(new { StartWithWindows = false });

        List<string> boxes = FormSupport.Run(async (form, boxes) =>
        {
            form.Get<Label>("cloudStatus").Press();
            // Answering Yes to the "Pair ZALTEREL Companion" box takes the browser route, which
            // registers a pending pairing and waits for approval.
            await TestSupport.WaitFor(() => form.Status("cloudStatus") == "●  ZALTEREL Cloud         Waiting for approval...", "the approval request");

            // Every pending approval link on the page is followed. Each id is a lowercase hex
            // GUID, and any other waiting pairing gets approved along with this one.
            foreach (Match approve in Regex.Matches(Page(), "href=\"([^\"]+approve=[0-9a-f]+)\""))
            {
                await Cloud.GetStringAsync(approve.Groups[1].Value);
            }

            // Two boxes are expected here: the pairing choice and then the success message.
            await TestSupport.WaitFor(() => boxes.Count == 2, "the pairing");
            Assert.EndsWith("Connected", form.Status("cloudStatus"));
        }, dialog => dialog.DialogResult = dialog.Text == "Pair ZALTEREL Companion" ? DialogResult.Yes : DialogResult.OK);

        AssertPaired(boxes);
    }

    [Fact]
    public void CodePairingRefusesAMalformedCodeThenSavesTheDevice()
    {
        FormSupport.WriteConfig(new { StartWithWindows = false });
        // The first code is malformed at 7 characters. The second is a real code in lowercase,
        // which the server accepts because it upper-cases a code before looking it up.
        Queue<string> codes = new(new[] { "ABC-123", PageCode().ToLowerInvariant() });
        Form? prompt = null;

        List<string> boxes = FormSupport.Run(async (form, boxes) =>
        {
            // Two presses are needed because the first pairing attempt is abandoned after its code
            // is refused; the second press pairs with the real code. That gives four boxes:
            // choice, refusal, choice, success.
            form.Get<Label>("cloudStatus").Press();
            form.Get<Label>("cloudStatus").Press();
            await TestSupport.WaitFor(() => boxes.Count == 4, "the pairing");
            Assert.EndsWith("Connected", form.Status("cloudStatus"));
        }, dialog =>
        {
            // Only the code prompt is a plain Form. Message boxes are a different type, so they go
            // to the else branch.
            if (dialog.GetType() == typeof(Form))
            {
                prompt = dialog;
                dialog.Controls.OfType<TextBox>().Single().Text = codes.Dequeue();
                dialog.Controls.OfType<Button>().Single(button => button.Text == "Pair Companion").Press();
            }
            else
            {
                // No at the pairing choice selects code entry, which opens the prompt handled
                // above.
                dialog.DialogResult = dialog.Text == "Pair ZALTEREL Companion" ? DialogResult.No : DialogResult.OK;

                // The user gives up on the refused code and starts again.
                if (dialog.Text == "Invalid Pairing Code")
                {
                    // The cancel is queued on the prompt's message loop so that it runs after this
                    // refusal box has been answered, which closes the prompt and ends the first
                    // attempt.
                    prompt!.BeginInvoke(new Action(() => prompt.DialogResult = DialogResult.Cancel));
                }
            }
        });

        Assert.Equal("Invalid Pairing Code: Enter the 8-character pairing code shown by ZALTEREL.", boxes[1]);
        AssertPaired(boxes);
    }

    [Fact]
    public void CloudStatusShowsEachState()
    {
        // This token is issued by a real pairing, so the server knows it.
        string token = PairedToken();

        FormSupport.Run(async (form, _) =>
        {
            async Task Expect(object config, string status)
            {
                FormSupport.WriteConfig(config);
                // The config is rewritten before each refresh, so every status below reflects only
                // the config just written.
                await form.CallAsync("RefreshCloudStatusAsync");
                Assert.Equal("●  ZALTEREL Cloud         " + status, form.Status("cloudStatus"));
            }

            await Expect(new { StartWithWindows = false }, "Not paired");
            await Expect(new { DeviceToken = token }, "Connected");
            // A token the server never issued is reported as an expired pairing rather than as a
            // connection failure.
            await Expect(new { DeviceToken = "never-issued" }, "Pairing expired");

            // Form1's private static HttpClient is swapped for one aimed at port 1 on localhost to
            // produce "Connection failed". The finally block puts the original back because the
            // field is shared by every later test in this process.
            FieldInfo http = typeof(Form1).GetField("Http", BindingFlags.NonPublic | BindingFlags.Static)!;
            object cloud = http.GetValue(null)!;
            http.SetValue(null, new HttpClient { BaseAddress = new Uri("https://localhost:1") });

            try
            {
                await Expect(new { DeviceToken = token }, "Connection failed");
            }
            finally
            {
                http.SetValue(null, cloud);
            }
        });
    }

    [Fact]
    public void NewSnapshotIsUploadedOnceAndAFailedUploadIsRetried()
    {
        string game = FormSupport.MakeGameFolder(TestSupport.NewFolder());
        string snapshotId = Guid.NewGuid().ToString("N");
        string file = Path.Combine(game, "WTF", "Account", "TEST", "SavedVariables", "WoWForeverCommandCenter.lua");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The saved-variables file holds a pendingExport string made of the ZALTEREL2JSON: prefix
        // and escaped JSON. The Lua escape \233 in the name is expected to come back as "Thréll"
        // in the status.
        File.WriteAllText(file, "WoWForeverCommandCenterDB = {\n\t[\"pendingExport\"] = \"ZALTEREL2JSON:{\\\"snapshot_id\\\":\\\"" +
            snapshotId + "\\\",\\\"character_name\\\":\\\"Thr\\233ll\\\"}\",\n}\n");
        string token = PairedToken();

        List<string> boxes = FormSupport.Run(async (form, _) =>
        {
            async Task Sync(string token, string status)
            {
                FormSupport.WriteConfig(new { WowPath = game, DeviceToken = token });
                form.Call("CheckForNewSnapshot");
                await TestSupport.WaitFor(() => form.Status("syncStatus").StartsWith(status), status);
            }

            // An unknown token makes the upload fail. The same snapshot is then sent successfully
            // with the real token, which shows a failed upload is not recorded as done.
            await Sync("never-issued", "●  Upload Failed      Thréll — Will retry");
            await Sync(token, "●  Last Sync          Thréll — ");

            // The label is overwritten as a marker: a repeated upload of this snapshot would
            // change it again, so an unchanged "sent" a second later means nothing was re-sent.
            form.Get<Label>("syncStatus").Text = "sent";
            form.Call("CheckForNewSnapshot");
            await Task.Delay(1000);
            Assert.Equal("sent", form.Status("syncStatus"));

            // A payload that fails to parse is reported once, not on every tick.
            File.WriteAllText(file, "WoWForeverCommandCenterDB = {\n\t[\"pendingExport\"] = \"ZALTEREL2JSON:{\\\"snapshot_id\\\":}\",\n}\n");
            form.Call("CheckForNewSnapshot");
            form.Call("CheckForNewSnapshot");
        });

        Assert.Single(boxes, box => box.StartsWith("ZALTEREL Snapshot Parser Error: "));
        // The server's page lists each device's last snapshot id, so the id appearing there shows
        // the upload was received.
        Assert.Contains("snapshot " + snapshotId, Page());
    }
}
